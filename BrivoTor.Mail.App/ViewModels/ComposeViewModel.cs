/*
 * Backs the compose window: it loads a draft, reply or outbox message into an HTML editor, tracks
 * sender, signature, recipients and attachments, and saves or sends through the mail services.
 * LoadAsync fills the properties and the editor, then snapshots the result as _saved. CurrentAsync
 * builds a Draft from the properties and the editor's body, and HasUnsavedChangesAsync compares
 * that Draft with _saved to decide whether the three-minute autosave timer should save. The
 * _loading flag keeps property handlers from rewriting the editor's signature while state is
 * filled in programmatically. Editor must be assigned before LoadAsync, and Closed detaches the
 * timer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using Microsoft.Win32;

namespace BrivoTor.Mail.App.ViewModels;

public sealed partial class ComposeViewModel(
    IAccountStore accounts,
    IMailSender sender,
    IOutboxSender outbox,
    IAddressSuggestions suggestions,
    Func<AddressDialog> addressDialogs,
    Func<ContactPickerDialog> contactPickers,
    IRemoteContentStore remoteContent,
    ViewState view,
    AttachmentFiles attachmentFiles) : ObservableObject {
    private readonly IAccountStore accounts = accounts;
    private readonly IMailSender sender = sender;
    private readonly IOutboxSender outbox = outbox;
    private readonly Func<AddressDialog> addressDialogs = addressDialogs;
    private readonly Func<ContactPickerDialog> contactPickers = contactPickers;
    private readonly IRemoteContentStore remoteContent = remoteContent;
    private readonly ViewState view = view;
    private readonly AttachmentFiles attachmentFiles = attachmentFiles;
    /// <summary>
    /// Where the draft currently lives; replaced by the result of each save and handed back to the
    /// sender on every later save and on send.
    /// </summary>
    private DraftSource _source = DraftSource.None;
    private MessageSummary? _replyingTo;
    private OriginalMessage? _original;
    private string? _inReplyTo;
    private IReadOnlyList<string>? _references;
    /// <summary>
    /// Snapshot of the last loaded or saved content, in the editor's own serialisation; it is the
    /// baseline for HasUnsavedChangesAsync and the restore point for RecoverEditorAsync.
    /// </summary>
    private Draft? _saved;
    private bool _fromOutbox;
    private bool _loaded;
    /// <summary>
    /// Last HTML passed to LoadEditorAsync, used by RecoverEditorAsync when there is no saved
    /// snapshot yet.
    /// </summary>
    private string? _lastLoaded;
    private bool _recovering;
    private bool _autosavePaused;
    private bool _sent;
    private string _signature = "";
    /// <summary>
    /// True while LoadAsync or AddAddress sets properties, so OnFromChanged and
    /// OnSelectedSignatureChanged leave the editor's signature alone.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// A DispatcherTimer, so ticks run on the UI thread, where the editor can be read; the static
    /// AutosaveEvery is initialised before any instance field.
    /// </summary>
    private readonly DispatcherTimer _autosave = new() { Interval = AutosaveEvery };
    /// <summary>
    /// Kept so Closed can unsubscribe it; ResumeAutosave also treats null as closed or not yet
    /// loaded.
    /// </summary>
    private EventHandler? _autosaveTick;

    private static readonly TimeSpan AutosaveEvery = TimeSpan.FromMinutes(3);

    /// <summary>
    /// One entry per address of every account, taken from the store at construction; AddAddress
    /// rebuilds it.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<Sender> FromChoices { get; private set; } = AllSenders(accounts.GetAll());
    public IAddressSuggestions Suggestions { get; } = suggestions;

    [RelayCommand]
    private void PickRecipients() {
        ContactPickerDialog dialog = contactPickers();
        dialog.Owner = Dialogs.ActiveWindow();
        IReadOnlyList<EmailAddress>? picked = dialog.Ask();
        // A cancelled or empty pick leaves To untouched.
        if (picked is { Count: > 0 })
            To = AddressTokens.Append(To, picked);
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowSignaturePicker))] public partial IReadOnlyList<Signature> SignatureChoices { get; private set; } = [NoSignature];

    /// <summary>
    /// The list always starts with NoSignature, so more than two entries means the account has at
    /// least two real signatures; with one, there is nothing to choose.
    /// </summary>
    public bool ShowSignaturePicker => SignatureChoices.Count > 2;

    [ObservableProperty] private Signature? selectedSignature;

    partial void OnSelectedSignatureChanged(Signature? value) {
        // Fire-and-forget, with faults logged; skipped during load because the loaded body already
        // carries its signature.
        if (value is not null && !_loading)
            Tasks.LogFaults(ApplySignatureAsync(value.Body), "Changing the signature failed");
    }

    public ObservableCollection<ComposeAttachment> Attachments { get; } = [];

    /// <summary>The editor's own surface; the view hosts it.</summary>
    public IHtmlEditor? Editor { get; set; }

    public event Action? Sent;
    public event Action? Saved;
    public event Action? SubjectWanted;

    [ObservableProperty] private Sender? from;

    partial void OnFromChanged(Sender? value) {
        // Choices are rebuilt for every sender change; outside loading, the sender's own signature
        // (or NoSignature) is selected, which in turn swaps it into the editor.
        IReadOnlyList<Signature> signatures = value?.Account.Signatures ?? [];
        SignatureChoices = [NoSignature, .. signatures];
        if (!_loading)
            SelectedSignature = (value is null ? null : Senders.SignatureOf(value.Account, value.Address)) ?? NoSignature;
    }
    [ObservableProperty] private string to = "";
    [ObservableProperty] private string cc = "";
    [ObservableProperty] private string bcc = "";
    [ObservableProperty] private bool showBcc;
    [ObservableProperty] public partial string Status { get; private set; } = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowRemoteContentBar))] public partial bool AllowRemoteContent { get; private set; }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowRemoteContentBar))] private bool remoteContentBlocked;
    public bool ShowRemoteContentBar => RemoteContentBlocked && !AllowRemoteContent;

    /// <summary>Only worth offering when DMARC ties the sender to the sending server.</summary>
    public bool CanAlwaysAllowSender =>
        _original?.Content is { Authentication.DmarcPassed: true } content
        && RemoteContentRule.Sender(content) is not null;

    /// <summary>
    /// With no original message, the text ends after "from ".
    /// </summary>
    public string AlwaysAllowText => "Always load pictures from " + (_original is null ? "" : RemoteContentRule.Sender(_original.Content));

    [RelayCommand]
    private async Task LoadRemoteContent() {
        // Records the permission for this one message before reloading.
        if (_original is not null)
            remoteContent.Allow(_original.AccountId, MessageKey.Of(_original.Message));
        await ShowPicturesAsync();
    }

    [RelayCommand]
    private async Task AllowSenderRemoteContent() {
        if (_original is { } content) {
            string? address = RemoteContentRule.Sender(content.Content);
            if (address is not null)
                remoteContent.AllowSender(content.AccountId, address);
        }
        await ShowPicturesAsync();
    }

    private async Task ShowPicturesAsync() {
        // The current HTML, not the original, is reloaded, so anything already typed survives
        // showing pictures.
        AllowRemoteContent = true;
        string html = await Editor!.GetHtmlAsync();
        await LoadEditorAsync(html);    // also clears the remote-content block
    }

    /// <summary>Loads a document into the editor and records it, so Retry knows where to start from.</summary>
    private async Task LoadEditorAsync(string html) {
        // Flags are set before loading because the editor reads AllowRemoteContent when the
        // document loads.
        RemoteContentBlocked = false;
        Editor!.AllowRemoteContent = AllowRemoteContent;
        _lastLoaded = html;
        await Editor.LoadAsync(html);
    }

    /// <summary>
    /// The editor's renderer restarted; whatever it held is gone. Puts it back where it started —
    /// the message, or the saved draft — so nothing typed is lost and sending uses what the
    /// recipient will get, not whatever the control last managed to say.
    /// </summary>
    public async Task RecoverEditorAsync() {
        // _recovering stops a second reset from starting a parallel reload.
        if (Editor is null || _lastLoaded is null || _recovering)
            return;
        _recovering = true;
        try {
            // A reset usually arrives while a scan or a save holds the reply disabled;
            // reloading then would throw against a control nothing can use.
            for (int waited = 0; IsBusy && waited < 100; waited++)
                await Task.Delay(100);

            if (_saved is not { } saved) {
                // Without a snapshot, the last loaded document is all there is to restore.
                await LoadEditorAsync(_lastLoaded);
                return;
            }
            // Plain snapshots are normalised to \n and rebuilt with signature markup, as LoadAsync
            // does.
            await LoadEditorAsync(saved.IsHtml ? saved.Body : PlainAsHtml(saved.Body.Replace("\r\n", "\n")));
            (string body, bool isHtml) = await BodyAsync();
            _saved = saved with { Body = body, IsHtml = isHtml };
            Status = "The editor restarted. This is the message as last saved.";
        } finally {
            _recovering = false;
        }
    }

    public void PauseAutosave() {
        _autosavePaused = true;
        _autosave.Stop();
    }

    public void ResumeAutosave() {
        _autosavePaused = false;
        // Restarts only for a loaded, unsent, still-open window.
        if (_loaded && !_sent && _autosaveTick is not null)
            _autosave.Start();
    }

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveDraftCommand))] public partial bool IsBusy { get; private set; }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WindowTitle))] private string subject = "";
    public string WindowTitle => !string.IsNullOrWhiteSpace(Subject) ? Subject : "New message";

    public async Task LoadAsync(Draft draft, MessageSummary? replyingTo, DraftSource source, bool fromOutbox,
                                OriginalMessage? original = null) {
        _loading = true;
        _original = original;    // before the editor loads
        _fromOutbox = fromOutbox;
        // The setting to always load pictures wins, then the reader's choice for this message if
        // there was one. Fresh messages have no original to offer remote content.
        AllowRemoteContent = view.Settings.AlwaysLoadPictures
            || (original is not null && RemoteContentRule.Allows(false, remoteContent, original.AccountId, original.Message, original.Content));
        // These computed properties depend on _original, which raises no notifications itself.
        OnPropertyChanged(nameof(CanAlwaysAllowSender));
        OnPropertyChanged(nameof(AlwaysAllowText));

        Sender? sending = SenderOf(draft);
        // Set while _loading is true, so OnFromChanged rebuilds SignatureChoices but picks no
        // signature.
        From = sending;
        (To, Cc, Bcc, Subject) = (draft.To, draft.Cc, draft.Bcc, draft.Subject);
        // Bcc is shown only when the draft has one; CurrentAsync drops Bcc while it is hidden.
        ShowBcc = draft.Bcc.Length > 0;
        foreach (ComposeAttachment attachment in draft.Attachments)
            Attachments.Add(attachment);
        (_replyingTo, _inReplyTo, _references, _source) = (replyingTo, draft.InReplyTo, draft.References, source);

        // Plain-text view of the body used to detect the signature; for HTML drafts it is replaced
        // by the editor's text.
        string wanted = draft.Body.Replace("\r\n", "\n");
        if (draft.IsHtml) await LoadEditorAsync(draft.Body);
        if (draft.IsHtml) wanted = await Editor!.GetTextAsync();    // what a plain reader sees today
        // Takes the first account signature whose body appears verbatim, for example a signature
        // "Jo" in "Hi\n\nJo"; with no match it is "".
        _signature = sending?.Account.Signatures.FirstOrDefault(s => wanted.Contains(s.Body, StringComparison.Ordinal))?.Body ?? "";
        // The plain body carries the signature as its own text, so it needs the same marking.
        if (!draft.IsHtml) await LoadEditorAsync(PlainAsHtml(wanted));
        // Chosen while _loading is still true, so the editor is not rewritten; an unknown
        // signature shows as NoSignature.
        SelectedSignature = SignatureChoices.FirstOrDefault(s => s.Body == _signature) ?? NoSignature;
        _loading = false;

        // Stored exactly as the editor produced it, so the first autosave tick can
        // recognise a draft that nobody has as much as touched.
        (string body, bool isHtml) = await BodyAsync();
        // Account and From come from the resolved sender, and From is kept only for non-own
        // addresses, matching what CurrentAsync builds, so an untouched draft compares equal.
        _saved = draft with { AccountId = sending?.Account.Id ?? "", From = sending is { IsOwn: false } own ? own.Address : null,
                              Body = body, IsHtml = isHtml, Attachments = [.. draft.Attachments] };
        _loaded = true;
        _autosaveTick = async (_, _) => await AutosaveAsync();
        _autosave.Tick += _autosaveTick;
        _autosave.Start();
    }

    public void Closed() {
        _autosave.Stop();
        _autosave.Tick -= _autosaveTick;
        _autosaveTick = null;
    }

    private async Task AutosaveAsync() {
        try {
            if (!IsBusy && !_sent && !_recovering && !_autosavePaused && await HasUnsavedChangesAsync()
                && !_autosavePaused && !_recovering)    // it can change while we were reading it
                await SaveDraftAsync();
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            Log.Error("Autosave failed", ex);
        }
    }

    /// <summary>For the prompt that asks whether to save before closing.</summary>
    public async Task SaveDraftLocallyAsync() {
        _autosave.Stop();
        Draft draft = await CurrentAsync();
        // Synchronous local save; the returned source replaces _source like an online save.
        _source = sender.SaveDraftLocally(draft, _source);
        _saved = draft;
    }

    private Sender? SenderOf(Draft draft) =>
        FromChoices.FirstOrDefault(s => s.Account.Id == draft.AccountId
                                        && (draft.From is null ? s.IsOwn
                                                               : string.Equals(s.Address.Address, draft.From.Address, StringComparison.OrdinalIgnoreCase)))
        ?? FromChoices.FirstOrDefault(s => s.Account.Id == draft.AccountId)
        ?? FromChoices.FirstOrDefault();

    private static IReadOnlyList<Sender> AllSenders(IEnumerable<Account> accounts) {
        var senders = new List<Sender>();
        senders.AddRange(accounts.SelectMany(a => Senders.Of(a).Select(address => new Sender(a, address))));
        return senders;
    }

    [RelayCommand]
    private void AddAddress() {
        if (From is not { } from) return;
        // The account as stored now, not as it was when the window opened.
        Account account = accounts.GetAll().FirstOrDefault(a => a.Id == from.Account.Id) ?? from.Account;
        AddressDialog dialog = addressDialogs();
        dialog.Owner = Dialogs.ActiveWindow();
        // The validator returns an error message, or null to accept the entry.
        Identity? identity = dialog.Ask(
            "Add an address", "Add", new Identity("", ""),
            account.Signatures.Select(s => s.Name).ToList(),
            l => Senders.LooksLikeAddress(l)
                ? (Senders.IsOwn(account, l) ? "This account already sends from that address." : null)
                : "Enter an email address, like sales@yourcompany.com.");
        if (identity is null) return;
        string address = identity.Address;
        // An empty name falls back to the account's display name.
        identity = identity with { Name = identity.Name.Length > 0 ? identity.Name : account.DisplayName };
        Account saved = account with { Identities = [.. account.Identities, identity] };
        accounts.Save(saved);

        _loading = true;    // an address is not a reason to change the signature
        FromChoices = AllSenders(accounts.GetAll());
        _loading = false;
        // _loading is false again here, so OnFromChanged selects the new address's signature; if
        // the address is not found, the account's own address is used.
        From = FromChoices.FirstOrDefault(s => s.Account.Id == saved.Id && string.Equals(s.Address.Address, address, StringComparison.OrdinalIgnoreCase))
               ?? FromChoices.FirstOrDefault(s => s.Account.Id == saved.Id && s.IsOwn);
    }

    private async Task ApplySignatureAsync(string next) {
        await Editor!.SetSignatureAsync(Replies.PlainToHtml(next));
        // Recording the new signature keeps PlainAsHtml and later recovery marking the right text.
        _signature = next;    // so the next autosave does not count this as a change
    }

    public async Task<bool> HasUnsavedChangesAsync() {
        // Nothing counts as unsaved before loading finishes or after sending.
        if (!_loaded || _sent) return false;
        if (_saved is null) return true;    // typed before the first save ever ran
        Draft current = await CurrentAsync();
        // For a fresh message not from the outbox, the saved sender is copied onto the current
        // draft before comparing, so only switching sender does not count as a change.
        if (_source == DraftSource.None && !_fromOutbox)
            return !SameContent(current with { AccountId = _saved.AccountId, From = _saved.From }, _saved);    // the sender alone is no work
        return !SameContent(current, _saved);
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task SendAsync() {
        // The dialog defaults to No; any answer but Yes raises SubjectWanted and cancels the send.
        if (string.IsNullOrWhiteSpace(Subject)
            && Dialogs.Show("Send this message without a subject?", "No subject",
                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) {
            SubjectWanted?.Invoke();
            return;
        }
        IsBusy = true;
        try {
            Draft current = await CurrentAsync();
            // _replyingTo goes with the draft so the sender can relate the message to the one
            // being answered.
            sender.Send(current, _source, _replyingTo);
            _sent = true;
            _autosave.Stop();
            outbox.Send(current.AccountId);
            Sent?.Invoke();
        } catch (MailException ex) {
            // MailException messages are shown as they are; other failures are logged as well, and
            // cancellations propagate.
            Status = "Not sent. " + ex.Message;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            Log.Error("Send failed unexpectedly", ex);
            Status = "Not sent. " + ex.Message;
        } finally {
            IsBusy = false;
        }
    }

    /// <summary>Saves and reports back whether it worked.</summary>
    public async Task<bool> SaveDraftAsync() {
        // IsBusy disables Send and Save Draft until the finally clause; failures other than
        // MailException propagate to the caller, and autosave logs them.
        IsBusy = true;
        Status = "Saving draft…";
        try {
            Draft draft = await CurrentAsync();
            _source = await sender.SaveDraftAsync(draft, _source);
            _saved = draft;
            Saved?.Invoke();
            // A LocalId means the draft was kept on this machine instead of reaching the server.
            Status = _source.LocalId is null
                ? $"Draft saved at {DateTime.Now:t}."
                : "Draft kept on this computer; it goes to Drafts when you're back online.";
            return true;
        } catch (MailException ex) {
            Status = "Draft not saved. " + ex.Message;
            return false;
        } finally {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private Task SaveDraft() => SaveDraftAsync();

    /// <summary>
    /// Both Send and SaveDraft use this, so neither can start while the other runs.
    /// </summary>
    private bool CanWork() => !IsBusy;

    [RelayCommand]
    private void AddBcc() => ShowBcc = true;

    [RelayCommand]
    private void Attach() {
        OpenFileDialog dialog = new() { Title = "Attach files", Multiselect = true };
        if (dialog.ShowDialog() == true) {
            AttachFiles(dialog.FileNames);
        }
    }

    /// <summary>From the paperclip or from a drag onto the window; paths that are not files are skipped.</summary>
    public void AttachFiles(IEnumerable<string> paths) {
        // File.Exists skips folders and missing paths; bytes are read immediately, so the
        // attachment does not depend on the file later.
        foreach (string path in paths.Where(File.Exists)) {
            Attachments.Add(new ComposeAttachment(Path.GetFileName(path), File.ReadAllBytes(path)));
        }
    }

    [RelayCommand]
    private void RemoveAttachment(ComposeAttachment attachment) => Attachments.Remove(attachment);

    /// <summary>Writes the attachment's own bytes out and opens them — the one on disk may be gone already.</summary>
    [RelayCommand]
    private Task OpenAttachment(ComposeAttachment attachment) => attachmentFiles.OpenAsync(attachment.FileName, attachment.Data);

    [RelayCommand]
    private Task Format(string command) => Editor!.ExecAsync(command);

    /// <summary>For the size dropdown; <c>fontSize</c> takes 1–7, not points.</summary>
    public static IReadOnlyList<FontSizeOption> FontSizes { get; } = [
        new("Small", "2"), new("Normal", "3"), new("Large", "5"), new("Huge", "6"),
    ];

    [RelayCommand]
    private Task SetFontSize(FontSizeOption? size) => size is null ? Task.CompletedTask : Editor!.ExecAsync("fontSize", size.Value);

    [RelayCommand]
    private async Task InsertPicture() {
        OpenFileDialog dialog = new() { Title = "Insert picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp" };
        if (dialog.ShowDialog() != true) return;
        // Maps the extension to a MIME type; anything else, including .jpg and .jpeg, becomes
        // image/jpeg.
        string type = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };
        await Editor!.InsertImageAsync(await File.ReadAllBytesAsync(dialog.FileName), type);
    }

    /// <summary>
    /// An empty body, so selecting it removes any signature from the editor.
    /// </summary>
    public static Signature NoSignature { get; } = new("(No signature)", "");

    private async Task<Draft> CurrentAsync() {
        (string html, bool isHtml) = await BodyAsync();
        // An empty AccountId means no sender; Bcc is left out while hidden, and From is set only
        // for a non-own address.
        return new Draft(From?.Account.Id ?? "", To, Cc, ShowBcc ? Bcc : "", Subject, html, isHtml, [.. Attachments],
                         _inReplyTo, _references,
                         From is { IsOwn: false } own ? own.Address : null);
    }

    /// <summary>What gets saved and sent: the document as HTML, unless it is plain enough to be plain.</summary>
    private async Task<(string body, bool isHtml)> BodyAsync() {
        string html = await Editor!.GetHtmlAsync();
        // The editor's text is sent as plain text whenever SendFormat judges the HTML plain;
        // otherwise the HTML is kept.
        return SendFormat.IsPlain(html) ? (SendFormat.PlainText(await Editor.GetTextAsync()), false) : (html, true);
    }

    /// <summary>
    /// Attachments must match element by element, in order, using their own equality.
    /// </summary>
    private static bool SameContent(Draft a, Draft b) =>
        a.AccountId == b.AccountId && a.From == b.From && a.To == b.To && a.Cc == b.Cc && a.Bcc == b.Bcc
        && a.Subject == b.Subject && a.Body == b.Body && a.IsHtml == b.IsHtml
        && a.Attachments.SequenceEqual(b.Attachments);

    /// <summary>The editor showed this as plain text, so restore its markup and its signature where it was.</summary>
    private string PlainAsHtml(string plain) {
        // Example: plain "Hi\n\nJo" with signature "Jo" gives at 4; the two preceding characters
        // are "\n\n", so start is 2, "Hi" becomes the body, "Jo" is wrapped as the signature, and
        // the empty remainder follows.
        int at = _signature.Length > 0 ? plain.IndexOf(_signature, StringComparison.Ordinal) : -1;
        if (at < 0)
            return Replies.PlainToHtml(plain);
        int start = at >= 2 && plain[(at - 2)..at] == "\n\n" ? at - 2 : at;
        return Replies.PlainToHtml(plain[..start])
               + Replies.SignatureMarkup(Replies.PlainToHtml(_signature))
               + Replies.PlainToHtml(plain[(at + _signature.Length)..]);
    }
}
