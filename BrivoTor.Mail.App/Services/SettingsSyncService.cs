using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;
using BrivoTor.Mail.Imap;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Settings sync as the UI sees it: one on/off switch, one address field, and an account marked as
/// the sync account. Syncing runs in the background; this class settles whose account it uses, so
/// nobody has to.
/// </summary>
public sealed partial class SettingsSyncService : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly IAccountStore _accounts;
    private readonly SettingsSyncer _syncer;
    private readonly Provider _provider;

    private string? _accountId;
    private SettingsSyncStatus? _status;
    private bool _applying;

    public SettingsSyncService(ISettingsStore settings, IAccountStore accounts, SettingsSyncer syncer, Provider provider)
    {
        _settings = settings;
        _accounts = accounts;
        _syncer = syncer;
        _provider = provider;

        // Loading is expected to give back a value even when nothing was saved, since it is read
        // without a null check; AccountId may still be null.
        var saved = settings.Load<SyncSettings>(SettingKeys.Sync);
        _accountId = saved.AccountId;

        var account = accounts.GetAll().FirstOrDefault(a => a.Id == saved.AccountId);
        // Shows the account's email address, or its username if it has none, or nothing if the
        // saved account no longer exists.
        Address = account is null ? "" : account.EmailAddress.Length > 0 ? account.EmailAddress : account.Username;

        // The flag and the address are one fact. If they disagree, the account they named is gone.
        Set(saved.Enabled && account is not null);
        // Writes the off state back at once, so the next launch doesn't find the same missing
        // account and report it again.
        if (saved.Enabled && account is null)
        {
            _accountId = null;
            Save();
            Error = "Sync was turned off: the account it used is no longer set up.";
        }

        // Set skips OnIsEnabledChanged, which is what would otherwise fill in StatusText.
        Refresh();

        // The syncer reports from a thread pool thread; the UI is bound to this.
        syncer.StatusChanged += status => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            _status = status;
            if (status.Exception is { } faulted)
            {
                Log.Warn("Settings sync failed", faulted);
            }
            Refresh();
        });
        syncer.BusyChanged += busy => Application.Current.Dispatcher.BeginInvoke(() => IsBusy = busy);
    }

    /// <summary>
    /// Starts background syncing, if it is on. Call once, after the stores are open.
    /// </summary>
    public void Start()
    {
        if (IsEnabled && _accountId is { } id)
        {
            _syncer.Start(id);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAddress))]
    [NotifyCanExecuteChangedFor(nameof(SyncNowCommand))]
    public partial bool IsEnabled { get; set; }

    [ObservableProperty]
    public partial string Address { get; set; } = "";

    /// <summary>The address is fixed while sync is on: the sync account can't move underneath it.</summary>
    public bool CanEditAddress => !IsEnabled;

    [ObservableProperty]
    public partial string? Error { get; private set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SyncNowCommand))]
    public partial bool IsBusy { get; private set; }

    public bool CanSyncNow => IsEnabled && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSyncNow))]
    private async Task SyncNowAsync()
    {
        try
        {
            await _syncer.SyncNowAsync();
        }
        catch (MailException exception)
        {
            // Keeps the time of the last good sync. Refresh shows the error before anything else,
            // so the message is what appears.
            _status = new SettingsSyncStatus(_status?.LastSync, exception.Message, null, []);
            Refresh();
        }
    }

    /// <summary>
    /// <para>
    /// Whether this account is the right one to put sync on: the one the sync rule would pick for
    /// its address, so turning sync on with it doesn't fail straight away.
    /// </para>
    /// <para>
    /// Nothing is offered while sync already has an account.
    /// </para>
    /// </summary>
    public bool CanOffer(Account account)
    {
        if (_accountId is not null)
        {
            return false;
        }
        // Validate returns null on success. Comparing Ids means an account is offered only when
        // the rule would choose that same account for its own address.
        return SyncAccountRule.Validate(_accounts.GetAll(), account.EmailAddress, _provider.Defaults?.EmailDomain, out var chosen) is null
            && chosen.Id == account.Id;
    }

    /// <summary>
    /// Waits for the first sync to report, for up to `limit`.
    /// <para>
    /// What was changed on another computer should be settled before the mailbox's lists are drawn,
    /// or they're drawn wrong and shift when corrected. Past the limit, sync finishes on its own and
    /// the page loads rather than waiting. If sync is off, or it has already reported, there's
    /// nothing to wait for.
    /// </para>
    /// </summary>
    public async Task FirstSyncAsync(TimeSpan limit)
    {
        if (!IsEnabled || _status is not null)
        {
            return;
        }

        // Runs continuations asynchronously, so the caller's code doesn't run on the syncer's
        // thread while the syncer is raising the event.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed to the syncer directly rather than through the dispatcher, so the wait ends
        // as soon as the report is raised.
        void Landed(SettingsSyncStatus status) => done.TrySetResult();

        _syncer.StatusChanged += Landed;
        try
        {
            // Whichever finishes first ends the wait. The delay is never cancelled; its timer just
            // runs out.
            await Task.WhenAny(done.Task, Task.Delay(limit));
        }
        finally
        {
            _syncer.StatusChanged -= Landed;
        }
    }

    /// <summary>
    /// Turns sync on for this account. Used for the first account, which there's no settings page
    /// to turn it on from yet.
    /// </summary>
    public void TurnOn(Account account)
    {
        // Set first: changing IsEnabled runs Enable, which checks Address. If sync is already on,
        // setting true again changes nothing and runs nothing.
        Address = account.EmailAddress;
        IsEnabled = true;
    }

    private void Enable()
    {
        var error = SyncAccountRule.Validate(_accounts.GetAll(), Address, _provider.Defaults?.EmailDomain, out var account);
        if (error is not null)
        {
            Error = error;
            // Set rather than a plain assignment, so a failed turn-on doesn't go through Disable,
            // which would save and stop.
            Set(false);
            return;
        }
        Error = null;

        _accountId = account.Id;
        // Stores the account's own address. A trimmed copy of what was typed is used only when the
        // account has no email address.
        Address = account.EmailAddress.Length > 0 ? account.EmailAddress : Address.Trim();
        Save();
        // Cleared so FirstSyncAsync waits again and the status reads "Not synced yet." until the
        // new account reports.
        _status = null;
        Refresh();

        _syncer.Start(account.Id);
    }

    private void Disable()
    {
        // State first, so the next start knows sync is off whatever happens to the stop.
        Save();
        // Not awaited: the switch shouldn't wait on the network, and any failure goes to the log.
        _syncer.StopAsync().LogFaults("Stopping settings sync failed");
        _status = null;
        Refresh();
    }

    /// <summary>
    /// Sets the switch without running its turn-on or turn-off behaviour: this is being loaded, not asked.
    /// </summary>
    private void Set(bool enabled)
    {
        _applying = true;
        IsEnabled = enabled;
        _applying = false;
    }

    private void Save()
    {
        _settings.Save(SettingKeys.Sync, new SyncSettings { Enabled = IsEnabled, AccountId = _accountId });
    }

    private void Refresh()
    {
        // Checked in order: off, no report yet, error, newer machines, last sync time. A report
        // with no error and no time still reads as not synced.
        StatusText = !IsEnabled
            ? "Off."
            : _status is null
                ? "Not synced yet."
                : _status.Error is { } error
                    ? "Couldn't sync: " + error
                    : _status.NewerMachines.Count > 0
                        ? $"Update {Branding.ProductName} on this PC to sync with {string.Join(", ", _status.NewerMachines)}."
                        : _status.LastSync is { } at ? "Last synced " + When(at) + "." : "Not synced yet.";
    }

    private static string When(DateTimeOffset at)
    {
        var local = at.LocalDateTime;
        // A time from today shows as the time alone, for example "at 14:05". Any other day gets
        // its date in front.
        return local.Date == DateTime.Today ? $"at {local:t}" : $"{local:d} at {local:t}";
    }

    partial void OnIsEnabledChanged(bool value)
    {
        // True only while Set is running, which is changing the switch without asking for it.
        if (_applying)
        {
            return;
        }
        if (value)
        {
            Enable();
        }
        else
        {
            Disable();
        }
    }

    partial void OnAddressChanged(string value)
    {
        Error = null;
    }
}
