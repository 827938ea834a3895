using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>List of accounts with a form for editing the selected one (or adding a new one).</summary>
public sealed partial class AccountsViewModel : ObservableObject
{
    public ObservableCollection<Account> Accounts { get; }
    public static IReadOnlyList<Option<TransportSecurity>> SecurityOptions { get; } =
    [
        new (TransportSecurity.SslOnConnect, "SSL/TLS"),
        new (TransportSecurity.StartTls, "STARTTLS"),
    ];

    /// <summary>The choices in the server dropdown. A new account starts on the one whose servers
    /// it already has; at the end is a choice that clears the boxes so the user can type their own.</summary>
    public IReadOnlyList<Option<ProviderDefaults?>> ServerChoices { get; }

    /// <summary>How often the whole account is looked over — new mail and changes made elsewhere.</summary>
    public static IReadOnlyList<Option<int>> SyncIntervalOptions { get; } =
        [.. from m in new[] { 5, 10, 15, 30, 60 } select new Option<int>(m, $"{m} minutes")];

    private readonly IAccountStore _store;
    private readonly ICredentialStore _credentials;
    private readonly AccountRemoval _removal;
    private readonly IAccountVerifier _verifier;
    private readonly Provider _provider;
    private readonly Func<AddressDialog> _addressDialogs;
    private readonly ConnectionDetails _details;
    private Account? _editing;
    private ServerSettings? _loadedServers;
    private ServerSettings? _testedServers;
    /// Everything the form showed when it was last (re)loaded, fully defaulted — what
    /// ConfirmDiscard compares the boxes against, so moving the box highlight around doesn't count as a change.
    private Account? _loadedForm;
    /// <summary>
    /// Set while OnSelectedChanged puts back the previous selection, so that change skips the
    /// prompt and the Load.
    /// </summary>
    private bool _reverting;

    public AccountsViewModel(IAccountStore store, ICredentialStore credentials,
                              IAccountVerifier verifier, Provider provider, AccountRemoval removal,
                              Func<AddressDialog> addressDialogs, ConnectionDetails details)
    {
        _provider = provider;
        _details = details;
        _addressDialogs = addressDialogs;
        _store = store;
        _credentials = credentials;
        _removal = removal;
        _verifier = verifier;
        // The last entry must stay the null "Other" choice, because Load falls back to
        // ServerChoices[^1].
        ServerChoices =
        [
            .. provider.Defaults is { } own ? new[] { new Option<ProviderDefaults?>(own, own.Name) } : [],
            new(KnownProviders.Gmail, "Gmail"),
            new(KnownProviders.Yahoo, "Yahoo Mail"),
            new(null, "Other (enter the servers)"),
        ];
        Accounts = new ObservableCollection<Account>(store.GetAll());
        Selected = Accounts.FirstOrDefault();
        // A null selection doesn't reach Load through OnSelectedChanged. With no accounts, the
        // blank form is loaded here.
        if (Selected is null) Load(_provider.NewAccount());
    }

    /// <summary>Whatever the user has typed here — deliberately not the account's own password,
    /// which is never loaded back out of the credential store to be shown in a PasswordBox.</summary>
    public string ImapPassword { get; set; } = "";

    /// <summary>Empty under the same convention as <see cref="ImapPassword"/> — a separate password
    /// for sending, or empty to use the same one.</summary>
    public string SmtpPassword { get; set; } = "";

    [ObservableProperty] private Option<ProviderDefaults?> serverChoice = null!;

    public bool IsNew => _editing is null;

    public bool IsGmail => KnownProviders.IsGmail(ImapHost);
    public bool IsYahoo => KnownProviders.IsYahoo(ImapHost);

    public bool HasChanges { get; private set; }

    public string? AddedAccountId { get; private set; }

    [ObservableProperty] private Account? selected;
    [ObservableProperty] private string displayName = "";
    [ObservableProperty] private string emailAddress = "";
    [ObservableProperty] private string username = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGmail), nameof(IsYahoo))]
    private string imapHost = "";
    [ObservableProperty] private int imapPort = 993;
    [ObservableProperty] private TransportSecurity imapSecurity = TransportSecurity.SslOnConnect;
    [ObservableProperty] private string smtpHost = "";
    [ObservableProperty] private int smtpPort = 465;
    [ObservableProperty] private TransportSecurity smtpSecurity = TransportSecurity.SslOnConnect;
    [ObservableProperty] private string smtpUsername = "";
    [ObservableProperty] private int fullSyncMinutes = 10;
    [ObservableProperty] private string? status; // Also used by the Test button
    /// The full result of the last Test, for the Connection details window the link
    /// under Status opens; cleared whenever Status changes, since it judges the settings the
    /// form held when it was run, not the ones on screen now.
    [ObservableProperty] public partial AccountProblem? TestProblem { get; private set; }

    [RelayCommand]
    private void ShowTestDetails()
    {
        if (TestProblem is not null)
            _details.Show([(EmailAddress, TestProblem)]);
    }

    public ObservableCollection<SignatureEdit> Signatures { get; } = [];
    public ObservableCollection<Identity> Identities { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveSignatureCommand), nameof(MakeDefaultSignatureCommand))]
    private SignatureEdit? editingSignature;

    /// <summary>Selects the account with the given id; an unknown id leaves the selection as it is.</summary>
    public void Select(string accountId) =>
        Selected = Accounts.FirstOrDefault(a => a.Id == accountId) ?? Selected;

    /// One title for the account form.
    public string FormTitle => _editing is not null ? "Edit account" : "New account";

    /// <summary>The account snapshotted when the current form was loaded is what
    /// <see cref="ConfirmDiscard"/> compares the boxes against — an edit-in-progress elsewhere
    /// shouldn't have to be a saved account to count.</summary>
    public bool ConfirmDiscard()
    {
        if (!HasUnsavedEdits()) return true;
        string who = _loadedForm?.EmailAddress is { Length: > 0 } email ? email : "the new account";
        return Dialogs.Show($"Discard the changes to {who}?", "Accounts",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }

    /// <summary>
    /// A typed password always counts as an edit. Otherwise the form is normalised through
    /// ToAccount and compared with the snapshot taken by Load, so trimming or defaulting alone
    /// doesn't count. A null snapshot means there is nothing to lose.
    /// </summary>
    private bool HasUnsavedEdits() =>
        _loadedForm is { } loaded && (ImapPassword != "" || SmtpPassword != "" || ToAccount() is var draft && (
            draft.DisplayName != loaded.DisplayName || draft.EmailAddress != loaded.EmailAddress ||
            draft.Username != loaded.Username || draft.SmtpUsername != loaded.SmtpUsername ||
            draft.Imap != loaded.Imap || draft.Smtp != loaded.Smtp ||
            draft.FullSyncMinutes != loaded.FullSyncMinutes ||
            !draft.Signatures.SequenceEqual(loaded.Signatures) ||
            !draft.Identities.SequenceEqual(loaded.Identities)));

    /// <summary>The boxes' port when the transport changes — but only while it's still the other
    /// standard port, so a port typed on purpose survives.</summary>
    private static int SwapDefaultPort(int port, int sslPort, int startTlsPort, TransportSecurity security) => security switch
    {
        TransportSecurity.StartTls when port == sslPort => startTlsPort,
        TransportSecurity.SslOnConnect when port == startTlsPort => sslPort,
        _ => port,
    };

    /// <summary>Starts adding a new account, prefilled from the given draft.</summary>
    public void BeginAdd(Account draft)
    {
        // A null selection skips OnSelectedChanged's prompt and Load. The form is replaced without
        // asking.
        Selected = null;
        Load(draft);
    }

    /// <summary>Adds a verified account to the list without closing the dialog, so the user can
    /// add another. That's why <see cref="BeginAdd"/> can run again straight after this.</summary>
    public void Added(Account account)
    {
        Accounts.Add(account);
        HasChanges = true;
        AddedAccountId = account.Id;
        // Cleared before Selected changes, so switching to the new account doesn't ask about
        // discarding the form it replaces.
        _loadedForm = null;
        Selected = account;
        Status = $"Added {account.EmailAddress}.";
    }

    [RelayCommand]
    private void AddSignature()
    {
        // Numbers by count. With two signatures the next is "Signature 3", and names can repeat
        // after removals.
        string name = Signatures.Count == 0 ? "Signature" : $"Signature {Signatures.Count + 1}";
        var edit = new SignatureEdit { Name = name };
        Signatures.Add(edit);
        EditingSignature = edit;
    }

    /// Never leaves the list empty — removing the last one starts a fresh one.
    [RelayCommand(CanExecute = nameof(HasEditingSignature))]
    private void RemoveSignature()
    {
        int at = Signatures.IndexOf(EditingSignature!);
        Signatures.RemoveAt(at);
        if (Signatures.Count == 0) { AddSignature(); return; }
        // Stays at the same position, or moves to the new last one. Removing index 2 of 3 selects
        // index 1.
        EditingSignature = Signatures[Math.Min(at, Signatures.Count - 1)];
    }

    private bool HasEditingSignature() => EditingSignature is not null;

    /// Moves the signature being edited to the top of the list, where the default one is.
    [RelayCommand(CanExecute = nameof(CanMakeDefaultSignature))]
    private void MakeDefaultSignature()
    {
        Signatures.Move(Signatures.IndexOf(EditingSignature!), 0);
        // CanExecute depends on position, and moving doesn't change EditingSignature, so its own
        // notification never fires.
        MakeDefaultSignatureCommand.NotifyCanExecuteChanged();
    }

    private bool CanMakeDefaultSignature() => EditingSignature is not null && Signatures.IndexOf(EditingSignature) > 0;

    [RelayCommand]
    private void AddIdentity()
    {
        Identity? added = AskAddress("Add an address", "Add", new Identity("", "", null), except: null);
        if (added is not null) Identities.Add(added);
    }

    [RelayCommand] private void EditIdentity(Identity identity)
    {
        // Excludes the address being edited, so keeping its own address isn't refused as a
        // duplicate.
        Identity? changed = AskAddress("Edit address", "Save", identity, except: identity);
        if (changed is not null) Identities[Identities.IndexOf(identity)] = changed;
    }

    [RelayCommand]
    private void RemoveIdentity(Identity identity) => Identities.Remove(identity);

    /// <summary>The dialog, and what to do with its answer: a blank display name becomes the
    /// account's own.</summary>
    private Identity? AskAddress(string title, string okText, Identity initial, Identity? except)
    {
        // The account's own address is always taken. The identity list is read each time the
        // dialog validates, compared ignoring case.
        var taken = Identities.Where(i => i != except).Select(i => i.Address)
            .Prepend(EmailAddress.Trim());
        AddressDialog dialog = _addressDialogs();
        dialog.Owner = Dialogs.ActiveWindow();
        Identity? answer = dialog.Ask(title, okText, initial, SignatureNames(), address =>
            !Senders.LooksLikeAddress(address) ? "Enter an email address, like sales@yourcompany.com."
            : taken.Any(t => string.Equals(t, address, StringComparison.OrdinalIgnoreCase))
                ? "This account already sends from that address." : null);
        return answer is null ? null
            : answer with { Name = answer.Name.Length > 0 ? answer.Name : DisplayName.Trim() };
    }

    /// <summary>The account's signatures, as saved names — what the address dialog offers.</summary>
    private List<string> SignatureNames() =>
        [.. Signatures.Where(s => !string.IsNullOrWhiteSpace(s.Body)).Select(s => s.Name.Trim()).Where(n => n.Length > 0).Distinct()];

    [RelayCommand]
    private void Remove()
    {
        Account? account = Selected;
        if (account is null) return;
        // A non-null reason blocks removal outright, with no option to go ahead.
        if (_removal.Reason(account.Id) is { } reason)
        {
            Dialogs.Show(reason, "Remove account", MessageBoxButton.OK,
                MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }
        int unsent = _removal.UnsentCount(account.Id);
        string question = $"Remove {account.EmailAddress}? Its saved password, downloaded mail, pins, reminders and picture permissions are removed from this PC. Nothing on the server is touched.";
        // With unsent mail the warning icon is used, and Cancel becomes the default button.
        if (unsent > 0)
            question += $"\n\n{unsent} {(unsent == 1 ? "message" : "messages")} in its Outbox or Drafts, not yet on the server, will be deleted too. Send or save {(unsent == 1 ? "it" : "them")} first, or cancel.";
        if (Dialogs.Show(question, "Remove account", MessageBoxButton.OKCancel,
                unsent > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question,
                unsent > 0 ? MessageBoxResult.Cancel : MessageBoxResult.OK) != MessageBoxResult.OK)
            return;
        _removal.Remove(account.Id);
        Accounts.Remove(account);
        HasChanges = true;
        // Cleared before reselecting, so the removed account's form isn't offered for discard.
        _loadedForm = null;
        Selected = Accounts.FirstOrDefault();
        if (Selected is null) Load(_provider.NewAccount());
        Status = $"Removed {account.EmailAddress}.";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        string? err = Validate();
        if (err is not null) { Status = err; return; }

        // Compares trimmed boxes with the stored values. Other changes are still allowed while a
        // reason stands.
        if (_editing is { } wasEditing && _removal.Reason(wasEditing.Id) is not null
            && (ImapHost.Trim() != wasEditing.Imap.Host || Username.Trim() != wasEditing.Username))
        {
            Status = "This account keeps your settings in sync between your PCs. Turn sync off in Settings › Sync before changing its incoming server or username.";
            return;
        }

        ServerSettings servers = CurrentServers();
        // Record equality, passwords included. A new account has no loaded settings, so it always
        // counts as untested until tested. Yes runs the test and does not save; No saves anyway.
        if (servers != _loadedServers && servers != _testedServers)
        {
            MessageBoxResult answer = Dialogs.Show(
                "The mail server settings or login have changed and haven't been tested. Test the connection first?",
                "Save account", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (answer == MessageBoxResult.Cancel) return;
            if (answer == MessageBoxResult.Yes) { await TestAsync(); return; }
        }

        bool isNew = _editing is null;
        Account account = ToAccount();
        _store.Save(account);
        // An empty box leaves the stored password as it is.
        if (ImapPassword != "") _credentials.SetPassword(account.Id, ImapPassword, CredentialKind.Imap);
        if (SmtpPassword != "") _credentials.SetPassword(account.Id, SmtpPassword, CredentialKind.Smtp);
        HasChanges = true;
        if (isNew) AddedAccountId = account.Id;
        // IndexOf(null) is -1 when the account isn't in the list yet, so it gets added.
        int index = Accounts.IndexOf(Accounts.FirstOrDefault(a => a.Id == account.Id)!);
        if (index >= 0) Accounts[index] = account; else Accounts.Add(account);
        // Cleared before Selected changes, so saving doesn't prompt about the form just saved.
        _loadedForm = null;
        Selected = account;
        Status = "Saved.";
        Saved?.Invoke();
    }

    /// <summary>Fired after an account has been saved, new ones included.</summary>
    public event Action? Saved;

    [RelayCommand]
    private async Task TestAsync()
    {
        string? err = Validate();
        if (err is not null) { Status = err; return; }

        Account account = ToAccount();
        ServerSettings servers = CurrentServers();
        string imap = ImapPassword == "" ? _credentials.GetPassword(account.Id, CredentialKind.Imap) ?? "" : ImapPassword;
        // SMTP falls back to its own stored password, then to the IMAP one in use.
        string smtp = SmtpPassword == "" ? _credentials.GetPassword(account.Id, CredentialKind.Smtp) ?? imap : SmtpPassword;
        Status = "Testing connection…";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var progress = new Progress<string>(s => Status = s);
            VerifyProblem? failure = await _verifier.VerifyAsync(account, imap, timeout.Token, progress, smtp);
            Status = failure?.Message
                ?? (servers != _loadedServers
                    ? "Connection OK: incoming and outgoing both work. Click Save to keep these settings."
                    : "Connection OK: incoming and outgoing both work.");
            // Set after Status, because every Status change (progress reports included) clears
            // TestProblem.
            TestProblem = failure is null ? null : new AccountProblem(failure.Message, failure.Details);
        }
        catch (OperationCanceledException) { Status = "The server didn't respond within 30 seconds."; }
        // Recorded whether the test passed, failed or timed out, so Save won't ask to test these
        // same settings again.
        _testedServers = servers;
    }

    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(EmailAddress)) return "Enter the email address.";
        if (string.IsNullOrWhiteSpace(ImapHost)) return "Enter the incoming (IMAP) server.";
        if (string.IsNullOrWhiteSpace(Username)) return "Enter the incoming (IMAP) username.";
        if (string.IsNullOrWhiteSpace(SmtpHost)) return "Enter the outgoing (SMTP) server.";
        if (string.IsNullOrWhiteSpace(SmtpUsername)) return "Enter the outgoing (SMTP) username.";
        if (ImapPort is < 1 or > 65535 || SmtpPort is < 1 or > 65535) return "Ports must be between 1 and 65535.";
        if (Identities.Any(i => string.Equals(i.Address, EmailAddress.Trim(), StringComparison.OrdinalIgnoreCase)))
            return "The account's email address is also listed under Other addresses.";
        // Only a new account needs a password. An existing one keeps its stored password.
        if (_editing is null && ImapPassword == "") return "Enter the incoming (IMAP) password.";
        return null;
    }

    /// <summary>Everything about how the account is reached — edited on its own so a
    /// successful test isn't thrown away over an address or a display name.</summary>
    private ServerSettings CurrentServers() => new(
        ImapHost.Trim(), ImapPort, ImapSecurity, Username.Trim(), ImapPassword,
        SmtpHost.Trim(), SmtpPort, SmtpSecurity, SmtpUsername.Trim(), SmtpPassword);

    private void Load(Account account)
    {
        // A draft not in the list, such as one from setup, loads as a new account.
        _editing = Accounts.Any(a => a.Id == account.Id) ? account : null;
        // Set first, because its change handler fills in the server boxes. The lines below then
        // overwrite them with the account's own values.
        if (IsNew) ServerChoice = ServerChoices.FirstOrDefault(c =>
            c.Value?.Imap == account.Imap) ?? ServerChoices[^1];
        // Order matters. The email, IMAP host and security handlers rewrite the username, display
        // name, SMTP host and IMAP port, so those are all set after the field that triggers them.
        EmailAddress = account.EmailAddress;
        ImapHost = account.Imap.Host;
        DisplayName = account.DisplayName;
        Username = account.Username;
        SmtpUsername = account.SmtpUsername;
        ImapSecurity = account.Imap.Security;
        ImapPort = account.Imap.Port;
        SmtpHost = account.Smtp.Host;
        SmtpSecurity = account.Smtp.Security;
        SmtpPort = account.Smtp.Port;
        Signatures.Clear();
        foreach (Signature s in account.Signatures) Signatures.Add(new() { Name = s.Name, Body = s.Body });
        if (Signatures.Count == 0) AddSignature();
        EditingSignature = Signatures[0];
        Identities.Clear();
        foreach (Identity i in account.Identities) Identities.Add(i);
        // Rounds up to the next offered interval: 20 gives 30. Anything over 60 gives 60.
        FullSyncMinutes = SyncIntervalOptions.FirstOrDefault(o => o.Value >= account.FullSyncMinutes)?.Value
            ?? SyncIntervalOptions[^1].Value;
        ImapPassword = "";
        SmtpPassword = "";
        // A new account has no baseline, so any servers count as changed until tested.
        _loadedServers = _editing is null ? null : CurrentServers();
        _testedServers = null;
        // Also clears TestProblem via OnStatusChanged.
        Status = null;
        OnPropertyChanged(nameof(FormTitle)); OnPropertyChanged(nameof(IsNew));
        // Taken last, after every change handler has run, so the snapshot matches what ToAccount
        // rebuilds from the boxes.
        _loadedForm = ToAccount();
    }

    /// <summary>
    /// Signatures with blank bodies are dropped. Line endings become LF and trailing whitespace is
    /// trimmed, so HasUnsavedEdits compares the same normalised form.
    /// </summary>
    private Account ToAccount() => (_editing ?? new() { SortOrder = Accounts.Count }) with
    {
        DisplayName = DisplayName.Trim() is { Length: > 0 } name ? name : EmailAddress.Trim(),
        EmailAddress = EmailAddress.Trim(),
        Username = Username.Trim(),
        SmtpUsername = SmtpUsername.Trim(),
        Imap = new ServerEndpoint(ImapHost.Trim(), ImapPort, ImapSecurity),
        Smtp = new ServerEndpoint(SmtpHost.Trim(), SmtpPort, SmtpSecurity),
        Signatures = [.. Signatures.Where(s => !string.IsNullOrWhiteSpace(s.Body)).Select(s =>
            new Signature(s.Name.Trim() is { Length: > 0 } name ? name : "Signature",
                          s.Body.Replace("\r\n", "\n").TrimEnd()))],
        // A signature referenced by deleted name is dropped here, not when the name vanishes —
        // the direction doesn't matter once the list is saved.
        Identities = [.. Identities.Select(i => i is { SignatureName: { } name } && SignatureNames().Contains(name) ? i : i with { SignatureName = null })],
        FullSyncMinutes = FullSyncMinutes,
    };

    /// <summary>On first run (or when adding a new account) fills in whatever the user picked in
    /// the dropdown. The choice at the end of the list clears the boxes.</summary>
    partial void OnServerChoiceChanged(Option<ProviderDefaults?>? value)
    {
        // Only a new account's boxes are overwritten by the dropdown.
        if (!IsNew || value is null) return;
        ProviderDefaults? provider = value.Value;
        ImapHost = provider?.Imap.Host ?? "";
        ImapSecurity = provider?.Imap.Security ?? TransportSecurity.SslOnConnect;
        ImapPort = provider?.Imap.Port ?? 993;
        SmtpHost = provider?.Smtp.Host ?? "";
        SmtpSecurity = provider?.Smtp.Security ?? TransportSecurity.SslOnConnect;
        SmtpPort = provider?.Smtp.Port ?? 465;
    }

    /// <summary>Switches account; if <see cref="ConfirmDiscard"/> says the current form's
    /// unsaved, revert the Selected assignment and keep the current account showing.</summary>
    partial void OnSelectedChanged(Account? oldValue, Account? newValue)
    {
        // A null selection comes from BeginAdd or from removing the last account. Both of those
        // load the form themselves.
        if (newValue is null || _reverting) return;
        if (!ConfirmDiscard())
        {
            // The revert is queued rather than done here, so it runs after the current assignment
            // of Selected has finished.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                _reverting = true;
                try { Selected = oldValue; } finally { _reverting = false; }
            });
            return;
        }
        Load(newValue);
    }

    /// <summary>When the address changes and the user hasn't entered a username/display name of their
    /// own, pre-fill both with the address — hit Test and both directions work.</summary>
    partial void OnEmailAddressChanged(string oldValue, string newValue)
    {
        // Follows the address only while blank or still equal to the old address. Typing "a@x"
        // then "ab@x" carries a username of "a@x" along, but a username typed by hand stays.
        if (Username == "" || Username == oldValue) Username = newValue;
        if (DisplayName == "" || DisplayName == oldValue) DisplayName = newValue;
    }

    /// <summary>The outgoing username is only guessed while it's empty.</summary>
    partial void OnUsernameChanged(string oldValue, string newValue)
    {
        if (SmtpUsername == "" || SmtpUsername == oldValue) SmtpUsername = newValue;
    }

    /// <summary>When the incoming server changes and the outgoing host hasn't been typed over:
    /// most providers use the same host for both, so the follow-up Test costs nothing.</summary>
    partial void OnImapHostChanged(string oldValue, string newValue)
    {
        if (SmtpHost == "" || SmtpHost == oldValue) SmtpHost = newValue;
    }

    /// <summary>When the transport changes, the default ports follow it — unless the user has
    /// typed a port of their own (anything that isn't still the other default).</summary>
    partial void OnImapSecurityChanged(TransportSecurity value) =>
        ImapPort = SwapDefaultPort(ImapPort, 993, 143, value);

    /// <summary>
    /// The same swap for SMTP's standard ports: 465 for SSL/TLS, 587 for STARTTLS. A port of 2525
    /// stays as it is.
    /// </summary>
    partial void OnSmtpSecurityChanged(TransportSecurity value) =>
        SmtpPort = SwapDefaultPort(SmtpPort, 465, 587, value);

    /// <summary>Clears the Connection details link whenever Status is set.</summary>
    partial void OnStatusChanged(string? value) => TestProblem = null;

    /// <summary>
    /// The value equality here is what SaveAsync relies on. A typed password makes the settings
    /// differ from both the loaded and the tested ones.
    /// </summary>
    private sealed record ServerSettings(
        string ImapHost, int ImapPort, TransportSecurity ImapSecurity, string Username, string ImapPassword,
        string SmtpHost, int SmtpPort, TransportSecurity SmtpSecurity, string SmtpUsername, string SmtpPassword);
}
