namespace BrivoTor.Mail.App.ViewModels;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;

/// <summary>The People page: your contacts, and the form for the one you're working on.</summary>
/// <remarks>
/// Every edit is written through shortly after you make it — there is no Save button. The store raises
/// <see cref="IContactStore.Changed"/> after every write; the handler ignores the ones raised while
/// <see cref="_writing"/>, which are this page's own, and reloads on the UI thread for the rest.
/// </remarks>
public sealed partial class PeopleViewModel : ObservableObject
{
    private const string VcfFilter = "vCard files (*.vcf)|*.vcf|All files (*.*)|*.*";

    /// <summary>
    /// Edits are written half a second after the last change, not on every keystroke.
    /// </summary>
    private static readonly TimeSpan SaveAfter = TimeSpan.FromMilliseconds(500);

    private readonly IContactStore _contacts;
    private readonly Composer _composer;
    private readonly ShellViewModel _shell;
    private readonly WebmailImport _webmail;
    private readonly Func<WebmailImportDialog> _webmailDialogs;
    private readonly Func<OutlookImportDialog> _outlookDialogs;
    private readonly Debouncer _save;

    private List<Contact> _all = [];
    private Contact? _editing;
    private bool _isNew;
    private bool _loading;
    private bool _pending;              // Draft differs from what's on disk

    // Every contact behind a multi-selection, as this page's grid hands it in through SetSelection.
    private IReadOnlyList<string> _selectedIds = [];
    private bool _reloading;            // PeopleList is being refilled — the selection it shows then isn't a pick

    /// <summary>Who's shown — every contact that matches the search.</summary>
    public ObservableCollection<Contact> People { get; } = [];

    public ObservableCollection<AddressEntry> Addresses { get; } = [];

    /// <summary>Which contact the form below is open on. Null means nothing is selected.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDetail), nameof(ShowNothing)),
     NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    public partial Contact? Selected { get; set; }

    /// <summary>How many contacts are selected in the grid. Two or more, and the page shows
    /// <see cref="ShowMany"/> instead of the form.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(ShowDetail), nameof(ShowNothing), nameof(ShowMany), nameof(DeleteLabel)),
     NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    public partial int SelectionCount { get; private set; }

    [ObservableProperty] public partial string SearchText { get; set; } = "";

    /// <summary>There's no one here <i>at all</i>, rather than just none matching the search.</summary>
    [ObservableProperty] public partial bool IsEmpty { get; private set; }

    /// <summary>
    /// This is only true when there are contacts but the search hides all of them.
    /// </summary>
    [ObservableProperty] public partial bool NoMatch { get; private set; }

    // What the last import or export had to say.
    [ObservableProperty] public partial string? Status { get; private set; }

    /// <summary>What the status line means, not just its wording.</summary>
    [ObservableProperty] public partial bool StatusIsError { get; private set; }

    // What the form holds, as it would be saved. Kept separate from Selected so the header
    // follows the edit. Null when nothing is selected.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeaderCompany), nameof(HeaderAddress)),
     NotifyCanExecuteChangedFor(nameof(WriteToCommand))]
    public partial Contact? Draft { get; private set; }

    [ObservableProperty] public partial string? Name { get; set; } = "";
    [ObservableProperty] public partial string? Phone { get; set; } = "";
    [ObservableProperty] public partial string? Company { get; set; } = "";
    [ObservableProperty] public partial string? Notes { get; set; } = "";

    /// <summary>One contact is selected, so the form shows.</summary>
    public bool ShowDetail => Selected != null && SelectionCount <= 1;

    /// <summary>Two or more ticked — what this page has nothing sensible to show of, so it shows less.</summary>
    public bool ShowMany => SelectionCount >= 2;

    /// <summary>
    /// Exactly one of ShowDetail, ShowMany and ShowNothing is true for any Selected and
    /// SelectionCount.
    /// </summary>
    public bool ShowNothing => Selected == null && SelectionCount < 2;

    // The delete command's label, counting the selection when there's more than one.
    public string DeleteLabel =>
        SelectionCount >= 2 ? $"Delete {SelectionCount} contacts…" : "Delete contact…";

    // A company or address under the name, so the header isn't the same string twice.
    // Null on a contact with no company, none, or one the same as the name.
    public string? HeaderCompany =>
        Draft?.Company is { Length: > 0 } company && company != Draft.DisplayName ? company : null;

    public string? HeaderAddress =>
        Draft?.PrimaryAddress is { } address && address != Draft.DisplayName ? address : null;

    /// <summary>Whether an address book is configured at all. Decides whether the import menu offers it.</summary>
    public bool CanImportWebmail => _webmail.IsAvailable;

    /// <summary>Says who.</summary>
    public string WebmailMenuLabel => $"From {_webmail.ProviderName} _webmail…";

    /// <summary>
    /// The centre column, before anyone has been added — the one empty state in the app that explains
    /// itself, because a fresh install of a program that reads mail has nobody in it to draft a reply to.
    /// </summary>
    public string EmptyHint => CanImportWebmail
        ? $"Add someone with New contact, or use Import to bring in your {_webmail.ProviderName} webmail address book, "
          + "your Outlook contacts or a .vcf file."
        : "Add someone with New contact, or use Import to bring in your Outlook contacts or a .vcf file saved from another program.";

    /// <summary>Raised when a new contact is ready for its first character.</summary>
    public event Action? FocusName;

    /// <summary>Raised after a blank address row is added, so the view can put the caret in it.</summary>
    public event Action? FocusLastAddress;

    /// <summary>Takes the grid's selected items, handed in by the view.</summary>
    public void SetSelection(IList selected) =>
        SelectionCount = (_selectedIds = selected.OfType<Contact>().Select(c => c.Id).ToList()).Count;

    public PeopleViewModel(IContactStore contacts, Composer composer, ShellViewModel shell,
                           WebmailImport webmail, Func<WebmailImportDialog> webmailDialogs,
                           Func<OutlookImportDialog> outlookDialogs)
    {
        _contacts = contacts;
        _composer = composer;
        _shell = shell;
        _webmail = webmail;
        _webmailDialogs = webmailDialogs;
        _outlookDialogs = outlookDialogs;
        // The debounced save never counts as leaving, so it waits out invalid addresses and blank
        // new contacts.
        _save = new Debouncer(SaveAfter, () => Save(leaving: false));

        contacts.Changed += OnStoreChanged;

        // Fill the list now, so the page opens with its people in it.
        Reload();
    }

    /// <summary>
    /// The store keeps this handler until it's removed, so a page that is done must call this.
    /// </summary>
    public void Detach() => _contacts.Changed -= OnStoreChanged;

    private void Reload()
    {
        _all = _contacts.GetAll().ToList();
        // A new contact isn't in the store until it has something in it, so it's added back by
        // hand or it would vanish from the list mid-edit.
        if (_isNew && _editing is { } draft)
            _all.Add(draft);   // show mine as it's typed, with nothing on disk for it
        Filter();
        // Only an existing contact that is still the one open is refreshed. A new one has nothing
        // on disk to merge with.
        if (Selected is { } chosen && !_isNew)
            if (_editing?.Id == chosen.Id)
                Refresh(chosen);   // same one, so a pending edit is kept, not overwritten
    }

    private void Filter()
    {
        // An empty or all-space query matches everyone.
        var query = SearchText.Trim();
        var shown = ContactOrder.Sort(_all.Where(c => query.Length == 0 || Matches(c, query)));
        var keep = Selected?.Id;

        _reloading = true;   // the grid empties and refills below; that isn't anyone picking anything
        try
        {
            People.Clear();
            foreach (var contact in shown) People.Add(contact);

            // Because _reloading is set, reselecting the kept contact neither saves nor reloads
            // the form. An id that is no longer shown leaves Selected null.
            Selected = shown.FirstOrDefault(c => c.Id == keep);
        }
        finally { _reloading = false; }

        IsEmpty = _all.Count == 0;
        NoMatch = !IsEmpty && shown.Count == 0;
    }

    // Name, company, phone and every address, the same as query — so an email address finds
    // its person the way a name does.
    private static bool Matches(Contact c, string query) =>
        c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || c.Company.Contains(query, StringComparison.OrdinalIgnoreCase)
        || c.Phone.Contains(query, StringComparison.OrdinalIgnoreCase)
        || c.Addresses.Any(a => a.Contains(query, StringComparison.OrdinalIgnoreCase));

    private void OnStoreChanged()
    {
        // This only skips events raised while Write's delegate is running. Anything raised after
        // that counts as someone else's change and reloads.
        if (_writing) return;   // our own write coming back
        // Reload refills bound collections, so it's queued on the UI dispatcher instead of running
        // wherever the event was raised.
        Application.Current.Dispatcher.BeginInvoke(new Action(Reload));
    }

    private void Load(Contact? contact)
    {
        // _loading keeps these assignments from counting as edits.
        _loading = true;
        try
        {
            _editing = contact;
            _isNew = false;

            Name = contact?.Name ?? "";
            Phone = contact?.Phone ?? "";
            Company = contact?.Company ?? "";
            Notes = contact?.Notes ?? "";

            Addresses.Clear();
            foreach (var address in contact?.Addresses ?? [])
                Addresses.Add(new AddressEntry(FieldChanged) { Text = address });

            Draft = contact;
        }
        finally { _loading = false; }
    }

    /// <summary>Re-reads the same contact once whatever was typed into it has been written.</summary>
    private void Refresh(Contact stored)
    {
        // The three versions are the one the form was opened on, what's typed now, and what's on
        // disk.
        var merged = Contact.Refresh(_editing ?? stored, Typed(), stored);

        _loading = true;
        try
        {
            Name = merged.Name;
            Phone = merged.Phone;
            Company = merged.Company;
            Notes = merged.Notes;

            // The rows are only rebuilt when the addresses differ, so rows being typed in aren't replaced needlessly.
            if (!Addresses.Select(a => a.Text).SequenceEqual(merged.Addresses))
            {
                Addresses.Clear();
                foreach (var address in merged.Addresses)
                    Addresses.Add(new AddressEntry(FieldChanged) { Text = address });
            }
        }
        finally { _loading = false; }

        // From here on the stored copy is the base, so the next merge compares against what's on
        // disk now and not what was first loaded.
        _editing = stored;
        Draft = Build();
    }

    /// <summary>What's in the form, taken as is — including an address still being typed.</summary>
    private Contact Typed() => (_editing ?? new Contact()) with
    {
        Name = Name!,
        Phone = Phone!,
        Company = Company!,
        Notes = Notes!,
        Addresses = Addresses.Select(a => a.Text).ToList(),
    };

    /// <summary>What's savable: the form with its addresses normalized.</summary>
    private Contact Build() => Typed() with
    {
        Addresses = Contact.NormalizeAddresses(Addresses.Select(a => a.Address).OfType<string>())
    };

    private void FieldChanged()
    {
        // Without this, filling the form in Load or Refresh would mark it as edited and schedule a
        // save.
        if (_loading || _editing is null) return;   // the form is being filled, or nothing is open
        _pending = true;
        Draft = Build();
        _save.Trigger();
    }

    /// <summary>Saves now rather than waiting out the debounce — before the form moves on.</summary>
    public void SaveNow() => Save(leaving: true);

    /// <summary>Commits what's pending. <paramref name="leaving"/> saves even with an invalid address and
    /// drops a new contact that's still blank; the debounced save waits instead.</summary>
    private void Save(bool leaving)
    {
        // A new contact gets past this even with nothing pending, so that leaving can drop it if
        // it's still blank.
        if (_editing is null || (!_pending && !_isNew)) return;
        // Only the debounced save gives up on an invalid address. Leaving saves regardless.
        if (!leaving && Addresses.Any(a => a.IsInvalid)) return;   // their mistake, not everything they've typed

        if (!_isNew)
        {
            var stored = _contacts.Get(_editing.Id);
            if (stored is null)
            {
                // Deleted underneath this form — there's nothing to write back to.
                _pending = false;
                _editing = null;
                return;
            }
            // The merge with disk goes first, so the Build below holds both this form's edits and
            // any change written elsewhere since it was loaded.
            Refresh(stored);   // latest on disk first, so this form is merged with it
        }

        var contact = Build().Normalize();

        // A new contact with nothing in it isn't saved; leaving drops it.
        if (_isNew && contact.IsBlank)
        {
            if (!leaving) return;          // wait for something to be typed
            _pending = false;
            _all.Remove(_editing);
            _editing = null;
            _isNew = false;
            // Save can run inside OnSelectedChanging, and Filter assigns Selected, so a
            // synchronous call here would set Selected from within its own setter.
            Application.Current.Dispatcher.BeginInvoke(new Action(Filter));   // can fire mid-setter — never re-enter Selected from one
            return;
        }

        // This is checked after the blank test so that a new contact nobody has typed into is
        // still dropped on leaving, even with nothing pending.
        if (!_pending) return;             // nothing new to write
        _pending = false;

        Write(() => _contacts.Save(contact));
        _isNew = false;
        // Later saves then take the saved copy as their base, and it is no longer treated as new.
        _editing = contact;                // mustn't keep pointing at a New that no longer applies
        Application.Current.Dispatcher.BeginInvoke(new Action(Reload));
    }

    private bool _writing;   // one of our own writes is running — OnStoreChanged ignores it

    private void Write(Action write)
    {
        _writing = true;
        try { write(); }
        finally { _writing = false; }
    }

    partial void OnSelectedChanging(Contact? oldValue, Contact? newValue)
    {
        // A grid refill moves Selected without anyone leaving the form, so nothing is saved then.
        if (!_reloading) SaveNow();
    }

    partial void OnSelectedChanged(Contact? value)
    {
        // During a refill the form stays on what it had, so a pending edit isn't reloaded over.
        if (!_reloading) Load(value);
    }

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnNameChanged(string? value) => FieldChanged();

    partial void OnPhoneChanged(string? value) => FieldChanged();

    partial void OnCompanyChanged(string? value) => FieldChanged();

    partial void OnNotesChanged(string? value) => FieldChanged();

    // ----------------------------------------------------------------- commands

    [RelayCommand]
    private void New()
    {
        // Saves whatever was open first.
        SaveNow();
        var contact = new Contact();
        _all.Add(contact);
        SearchText = "";   // so the new row is shown
        // This is called explicitly because clearing SearchText only filters when it actually
        // changes, and the new row must be in People before it can be selected.
        Filter();          // put it in the list before selecting it
        Selected = contact;
        // This has to come after Selected is set, because Load runs from the Selected setter and
        // resets _isNew to false.
        _isNew = true;
        FocusName?.Invoke();
    }

    /// <summary>
    /// A new contact with its name and an address already filled in. Reuses the same New flow and
    /// marks it as typed, so it's saved.
    /// </summary>
    public void NewFrom(string name, string address)
    {
        New();
        Name = name.Trim();
        Addresses.Add(new AddressEntry(FieldChanged) { Text = address });
        // Name's setter already marked the form as edited, but adding a row to Addresses doesn't,
        // so the address is counted here.
        FieldChanged();
    }

    /// <summary>Goes to the contact with this id — from a message's sender tile. Saves what it leaves behind
    /// first and clears the search, so there's actually a row to be in.</summary>
    public void Select(string contactId)
    {
        SaveNow();
        SearchText = "";
        Filter();
        // An id that isn't in the list leaves nothing selected.
        Selected = People.FirstOrDefault(c => c.Id == contactId);
    }

    private bool CanDelete() => SelectionCount >= 1 || Selected is not null;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        // The whole selection if there is one, the form's one contact otherwise.
        IReadOnlyList<string> ids = _selectedIds.Count > 0 ? _selectedIds : Selected is { } s ? [s.Id] : [];
        if (ids.Count == 0) return;

        if (Dialogs.Show(ids.Count == 1
                ? $"Delete {People.FirstOrDefault(c => c.Id == ids[0])?.DisplayName ?? "this contact"} from People? Mail from them is not affected."
                : $"Delete {ids.Count} contacts? Mail from them is not affected.",
                "Delete", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;

        // Before anything is thrown away, so the next one selected is the one now in the first deleted row's place.
        var anchor = People.Select((c, i) => (c, i)).FirstOrDefault(p => ids.Contains(p.c.Id)).i;
        var survivors = People.Where(c => !ids.Contains(c.Id)).ToList();
        var next = survivors.Count == 0 ? null : survivors[Math.Min(anchor, survivors.Count - 1)];

        // A pending edit to a contact being deleted must not be written back afterwards.
        _pending = false;   // there's nothing to save a contact that's been thrown away
        if (_editing?.Id is { } editing && ids.Contains(editing))
        {
            // A new contact exists only in _all, so it has to be taken out here as well as from
            // the store.
            _all.Remove(_editing);
            _editing = null;
            _isNew = false;
        }

        Write(() => _contacts.Delete(ids));
        Reload();

        // Reload refills People, so the next contact is looked up again by id rather than reusing
        // the old instance.
        Selected = next is null ? null : People.FirstOrDefault(c => c.Id == next.Id);
    }

    private bool CanWriteTo() => Draft?.PrimaryAddress != null;

    [RelayCommand(CanExecute = nameof(CanWriteTo))]
    private void WriteTo()
    {
        SaveNow();
        // Draft is normalized again so the recipient matches what the save above wrote.
        var contact = Draft?.Normalize();
        var primary = contact?.PrimaryAddress;
        if (contact is null || primary is null) return;
        // The trailing separator leaves the recipient box ready for another address.
        _composer.New(_shell.Folders.SelectedFolder?.AccountId, AddressTokens.Format(new EmailAddress(
            contact.Name.Length > 0 ? contact.Name : null, primary)) + "; ", "", "", "", "", null);
    }

    // ----------------------------------------------------------------- form

    [RelayCommand]
    private void AddAddress()
    {
        Addresses.Add(new AddressEntry(FieldChanged));
        FocusLastAddress?.Invoke();
    }

    [RelayCommand]
    private void RemoveAddress(AddressEntry entry)
    {
        Addresses.Remove(entry);
        FieldChanged();
    }

    // ----------------------------------------------------------------- search

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    // ----------------------------------------------------------------- import & export

    [RelayCommand]
    private void ImportFile()
    {
        SaveNow();   // this save goes first, so the import can't throw away a half-typed edit
        var dialog = new OpenFileDialog { Title = "Import contacts from a file", Filter = VcfFilter };
        if (Show(dialog) != true) return;

        var file = Path.GetFileName(dialog.FileName);
        string text;
        // Only read and permission failures are reported. Anything else propagates.
        try { text = BrivoTor.Mail.Core.Contacts.VCard.TextOf(File.ReadAllBytes(dialog.FileName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Report($"Couldn't read {file}. {ex.Message}", error: true); return; }

        var contacts = ContactVCards.ToContacts(text, "file");
        if (contacts.Count == 0) { Report($"{file} doesn't contain any contacts.", error: true); return; }

        var plan = _contacts.Plan(contacts);
        Write(() => _contacts.Apply(plan));
        Reload();

        Report($"{plan.Summary} from {file}", error: false);
        // Report has just set Status, so it isn't null here.
        if (!plan.IsEmpty) _shell.Notify(Status!);
    }

    [RelayCommand]
    private void ImportWebmail()
    {
        SaveNow();
        var dialog = _webmailDialogs();
        dialog.Owner = Dialogs.ActiveWindow();
        var result = dialog.Ask();
        if (result is null) return;

        Reload();
        // The status is shown as an error when any row had a problem, even though the rest was
        // imported.
        Report(result.Summary, result.Problems.Count > 0);
        if (!result.Plan.IsEmpty) _shell.Notify(result.Summary);
    }

    [RelayCommand]
    private void ImportOutlook()
    {
        SaveNow();
        if (!OutlookImport.IsAvailable)
        {
            Report("Outlook isn't installed on this PC, or it's the new Outlook, which doesn't let other programs read its contacts. You can still import a .vcf file.", error: true);
            return;
        }

        var dialog = _outlookDialogs();
        dialog.Owner = Dialogs.ActiveWindow();
        var plan = dialog.Ask();
        if (plan is null) return;

        Reload();
        Report($"{plan.Summary} from Outlook.", error: false);
        if (!plan.IsEmpty) _shell.Notify(Status!);
    }

    [RelayCommand]
    private void Export()
    {
        SaveNow();   // the file is everyone; don't cut a half-made contact out of it
        var people = _contacts.GetAll();
        if (people.Count == 0) { Report("There's no one to export yet.", error: true); return; }

        var dialog = new SaveFileDialog
        {
            Title = "Export contacts to a file",
            Filter = VcfFilter,
            FileName = "People.vcf",
            DefaultExt = ".vcf",
        };
        if (Show(dialog) != true) return;

        // The whole address book goes out as one file.
        try
        {
            SafeWrite.To(dialog.FileName,
                new System.Text.UTF8Encoding(false).GetBytes(VCard.WriteAll(people)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report($"Couldn't save the file. {ex.Message}", error: true);
            return;
        }

        // N0 adds thousands separators, for example 1,234 people.
        Report($"Exported {people.Count:N0} {(people.Count == 1 ? "person" : "people")} " +
               $"to {Path.GetFileName(dialog.FileName)}", error: false);
    }

    /// <summary>Shows a file dialog over the active window, or on its own when there is none.</summary>
    private static bool? Show(CommonDialog dialog)
    {
        var owner = Dialogs.ActiveWindow();
        return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }

    /// <summary>Sets the status line, and what it means.</summary>
    public void Report(string text, bool error)
    {
        Status = text;
        StatusIsError = error;
    }
}
