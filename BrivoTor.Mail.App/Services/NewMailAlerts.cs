using System.Media;
using System.Windows;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.Sync;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Turns new inbox mail into a notification and, optionally, the system mail sound.
/// Sync can report a burst at once (what came while offline); it becomes one heads-up per account, not fifty.
/// </summary>
public sealed class NewMailAlerts
{
    private static readonly TimeSpan Burst = TimeSpan.FromSeconds(1);

    private readonly ISyncEngine _sync;
    private readonly ViewState _viewState;
    private readonly IAccountStore _accounts;
    private readonly IMailCache _cache;
    private readonly Dictionary<string, List<NewMessage>> _pending = new();
    private Debouncer? _flush;

    public NewMailAlerts(ISyncEngine sync, ViewState view, IAccountStore accounts, IMailCache cache)
    {
        _sync = sync;
        _viewState = view;
        _accounts = accounts;
        _cache = cache;
    }

    /// <summary>A click on the toast: bring the window forward and open that account's inbox.</summary>
    public event Action<string>? OpenInboxRequested;

    public void Start()
    {
        _flush = new Debouncer(Burst, Flush);
        _sync.InboxMailArrived += (accountId, messages) => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            var settings = _viewState.Settings;
            if (!settings.NewMailNotification && !settings.NewMailSound)
                return;
            if (!_pending.TryGetValue(accountId, out var held)) _pending[accountId] = held = [];
            held.AddRange(messages);
            _flush.Trigger();
        });
    }

    private void Flush()
    {
        var settings = _viewState.Settings;
        var accounts = _accounts.GetAll();
        bool anything = false;

        foreach (var (accountId, messages) in _pending)
        {
            var account = accounts.FirstOrDefault(a => a.Id == accountId);
            if (account is null) continue;
            var notify = settings.InboxTabs ? PrimaryOnly(accountId, messages) : messages;
            var alert = NewMailAlert.For(notify, accounts.Count > 1 ? account.EmailAddress : null);
            if (alert is null) continue;
            anything = true;
            if (settings.NewMailNotification)
              Toasts.Show(alert, accountId, () => OpenInboxRequested?.Invoke(accountId));
        }
        _pending.Clear();
        if (anything && settings.NewMailSound) NewMailSound.Play();
    }

    // The Inbox tabs show only the inbox: a reel kept running by social media or a shop would
    // interrupt with mail that never appears where the user looks. When the classifier hasn't
    // run the cache reads as "other", so a mailbox it never saw still alerts as before.
    private List<NewMessage> PrimaryOnly(string accountId, List<NewMessage> messages)
    {
        var inbox = _cache.GetFolders().FirstOrDefault(f => f.AccountId == accountId && f.Role == FolderRole.Inbox);
        if (inbox is null) return messages;
        var primary = _cache.GetByUids(inbox.Id, messages.Select(m => m.Uid).ToList())
            .Where(m => m.Category is null or MessageCategory.Primary)
            .Select(m => m.Uid).ToHashSet();
        return messages.Where(m => primary.Contains(m.Uid)).ToList();
    }

}
