using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Keeps the known senders filled from the contacts, every address already written to, and the primary
/// addresses, and fills them again once a burst of changes to any of those has settled.
/// </summary>
public sealed class KnownSenders(
    IKnownSenders known,
    IContactStore contacts,
    IRecipientStore recipients,
    IPrimarySenderStore primary,
    IUserDataChanges changes)
{
    private const UserDataKinds Sources = UserDataKinds.Contacts | UserDataKinds.Recipients | UserDataKinds.PrimarySenders;

    /// <summary>Raised after a fill that set any addresses.</summary>
    public event Action? Moved;

    public void Start()
    {
        Tasks.LogFaults(RefreshAsync(), "Refreshing known senders failed");

        // The people list, the addresses already written to and the primary addresses all feed it, and each of them
        // is changed in bursts of writes: an import or an edit of many contacts arrives as one event per contact,
        // and a fill per event would rebuild the same store over and over.
        _refreshSoon = new Debouncer(Quiet, () => Tasks.LogFaults(RefreshAsync(), "Refreshing known senders failed"));
        changes.Changed += change =>
        {
            if ((change.Kinds & Sources) != 0) _refreshSoon.Trigger();
        };
    }

    /// <summary>Adds the address to the primary addresses, then fills the known senders again.</summary>
    public async Task MoveToPrimaryAsync(string address)
    {
        primary.Add(address);
        await RefreshAsync();
    }

    private Debouncer _refreshSoon = null!;

    /// <summary>How long the writes have to stop for before the fill happens.</summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

    /// <summary>How many addresses were set.</summary>
    private int Refresh() => known.Set(contacts.GetAll().SelectMany(c => c.Addresses).Concat(recipients.Addresses()).Concat(primary.Addresses()));

    private async Task RefreshAsync()
    {
        int done;
        try { done = await Task.Run(Refresh); }
        catch (Exception ex) { Log.Error("Refreshing known senders failed", ex); return; }

        if (done > 0) Moved?.Invoke();
    }
}
