using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>One recipient in a header line: an address pill, separator, and its context menu.</summary>
public sealed partial class AddressItem : ObservableObject
{
    private readonly EmailAddress address;
    private readonly bool last;
    private readonly IContactStore contacts;
    private readonly PeopleOpener people;
    private Contact? _contact;

    public AddressItem(EmailAddress address, bool last, IContactStore contacts, PeopleOpener people)
    {
        this.address = address;
        this.last = last;
        this.contacts = contacts;
        this.people = people;
    }

    public string Address => address.Address;
    public string Display => address.Display;
    /// <summary>
    /// The last address in the line gets no trailing semicolon.
    /// </summary>
    public string Separator => last ? "" : ";";

    /// <summary>The context-menu labels, escaped so an underscore in the data is not an
    /// access key.</summary>
    public string CopyText => $"_Copy {Escape(Address)}";
    /// <summary>
    /// Only Refresh sets _contact, so this offers Add until then. A blank name falls back to the
    /// address. Only the data is escaped, so the fixed labels keep their access keys.
    /// </summary>
    public string PeopleText => _contact != null ? "Open in _People" : $"Add {Escape(string.IsNullOrWhiteSpace(address.Name) ? Address : address.Name)} to _People…";

    /// <summary>Re-asks People, for when the page opens or a contact changes.</summary>
    public void Refresh()
    {
        _contact = contacts.FindByAddress(Address);
        // PeopleText is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(PeopleText));
    }

    [RelayCommand]
    private void Copy() => Clipboard.SetText(Address);

    /// <summary>Opens the matching contact, or opens a new one seeded from the header.</summary>
    [RelayCommand]
    private void OpenPeople()
    {
        // _contact may be unset before Refresh, so the store is asked again rather than adding a
        // duplicate contact.
        var contact = _contact ?? contacts.FindByAddress(Address);
        if (contact != null)
            people.Open(contact.Id);
        else
            people.AddNew(address.Name ?? "", Address);
    }

    /// <summary>
    /// Doubling makes WPF show a literal underscore, e.g. "a_b" becomes "a__b".
    /// </summary>
    private static string Escape(string text) => text.Replace("_", "__");
}
