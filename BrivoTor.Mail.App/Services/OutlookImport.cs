using System.Diagnostics;
using System.Runtime.InteropServices;

using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Reads contacts out of the classic Outlook desktop, which BrivoTor mail shares the
/// machine with.
///
/// <para>
/// This is a one-time addition of whatever they have there. After that the
/// addresses live in BrivoTor's own contact list and Outlook isn't consulted again.
/// </para>
///
/// <para>
/// Classic Outlook is driven late-bound through COM, so we don't take a dependency
/// on the Microsoft Office interop assemblies.
/// </para>
/// </summary>
public sealed class OutlookImport
{
    private readonly IContactStore _contacts;

    public OutlookImport(IContactStore contacts)
    {
        _contacts = contacts;
    }

    public const string NotAvailable =
        "Outlook isn't installed on this PC, or it's the new Outlook, which doesn't let other " +
        "programs read its contacts. You can still import a .vcf file.";

    /// <summary>
    /// True where the classic Outlook is registered. The new Outlook doesn't register one,
    /// so this is the honest answer to "can I get my contacts out of it".
    /// </summary>
    public static bool IsAvailable => Type.GetTypeFromProgID(ProgId) is not null;

    public async Task<ImportPlan> RunAsync(CancellationToken ct)
    {
        // Outlook's COM objects want an STA thread, which the thread pool doesn't give.
        var found = await OnStaThread(() => Read(ct));

        // The plan is applied before it is returned, so callers get a record of what was added.
        var plan = _contacts.Plan(found);
        _contacts.Apply(plan);
        Log.Info("Outlook import: " + plan.Summary);
        return plan;
    }

    private static IReadOnlyList<Contact> Read(CancellationToken ct)
    {
        // Checked again here because Read can be reached without IsAvailable being asked first.
        var type = Type.GetTypeFromProgID(ProgId) ?? throw new OutlookImportException(NotAvailable);

        // Checked before CreateInstance, because once that call starts Outlook an OUTLOOK process
        // always exists and we could no longer tell whether the user had it open.
        var wasRunning = Process.GetProcessesByName("OUTLOOK").Length > 0;

        dynamic app;
        try
        {
            app = Activator.CreateInstance(type)!;
        }
        catch (COMException e)
        {
            Log.Warn("Outlook couldn't be opened", e);
            throw new OutlookImportException(
                "Outlook couldn't be opened. Start Outlook yourself, then try again.");
        }

        try
        {
            var @namespace = app.GetNamespace("MAPI");

            var found = new List<Contact>();

            var stores = @namespace.Stores;

            int count = stores.Count;

            // Outlook's collections are 1-based. A store without a contacts folder throws,
            // and is skipped.
            for (var i = 1; i <= count; i++)
            {
                dynamic folder;
                try
                {
                    folder = stores.Item(i).GetDefaultFolder(OlFolderContacts);
                }
                catch (COMException)
                {
                    continue;
                }

                ReadFolder(folder, found, ct);
            }

            return found;
        }
        catch (COMException e) when (e.HResult == E_ABORT || e.HResult == E_ACCESSDENIED)
        {
            // The "a program is trying to access your Outlook data" prompt, refused or
            // timed out.
            throw new OutlookImportException(
                "Outlook didn't allow it. Try again, and choose Allow when Outlook asks.");
        }
        finally
        {
            // Quit only if we were the ones to start it. A user's Outlook, with their
            // inbox open and unsent mail in a compose window, must not be closed for them.
            if (!wasRunning)
            {
                // A failing Quit is swallowed so it can't replace the exception already leaving
                // the try block.
                try { app.Quit(); }
                catch (COMException) { }
            }

            // Released whether or not we quit, so this process holds no reference to a user's
            // Outlook.
            Marshal.FinalReleaseComObject(app);
        }
    }

    private static void ReadFolder(dynamic folder, List<Contact> found, CancellationToken ct)
    {
        var items = folder.Items;

        // GetFirst and GetNext walk the cursor of this one Items object, so it is fetched once and
        // reused.
        var item = items.GetFirst();

        while (item is not null)
        {
            // Checked per item; cancelling still runs the finally in Read, which quits an Outlook
            // we started.
            ct.ThrowIfCancellationRequested();

            // A contacts folder can also hold distribution lists; only contacts are taken.
            if ((int)item.Class == OlContact)
            {
                found.Add(OutlookContacts.ToContact(new OutlookContactFields(
                    EntryId: (string)item.EntryID,
                    FullName: (string)item.FullName,
                    Emails: new[]
                    {
                        (string)item.Email1Address,
                        (string)item.Email2Address,
                        (string)item.Email3Address,
                    },
                    Company: (string)item.CompanyName,
                    Phone: FirstOf(
                        (string)item.MobileTelephoneNumber,
                        (string)item.HomeTelephoneNumber,
                        (string)item.BusinessTelephoneNumber),
                    Notes: (string)item.Body)));
            }

            item = items.GetNext();
        }

        // A folder's subfolders are nested rather than listed.
        var subfolders = folder.Folders;

        int count = subfolders.Count;

        for (var i = 1; i <= count; i++)
        {
            var sub = subfolders.Item(i);

            // Only contact folders, and none that Outlook hides.
            if ((int)sub.DefaultItemType == OlContactItem && !IsHidden(sub))
            {
                ReadFolder(sub, found, ct);
            }
        }
    }

    /// <summary>
    /// Whether Outlook marks the folder as hidden. A folder that can't answer counts
    /// as not hidden.
    /// </summary>
    private static bool IsHidden(dynamic folder)
    {
        try
        {
            return (bool)folder.PropertyAccessor.GetProperty(HiddenProperty);
        }
        catch (COMException)
        {
            // A folder that can't answer is read rather than skipped.
            return false;
        }
    }

    /// <summary>
    /// Null when every value is null, empty or whitespace.
    /// </summary>
    private static string? FirstOf(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static Task<T> OnStaThread<T>(Func<T> work)
    {
        // Continuations run asynchronously so the awaiting code in RunAsync doesn't resume on this
        // STA thread, which ends right after setting the result.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            // Any exception, cancellation included, is carried to the awaiting caller instead of
            // being lost on this thread.
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        })
        {
            // A background thread, so an Outlook call that never returns can't keep the app from
            // exiting.
            IsBackground = true,
            Name = "Outlook import"
        };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return done.Task;
    }

    private const string ProgId = "Outlook.Application";

    // Outlook's enumeration values. Late-bound, so they have to be named here.
    private const int OlFolderContacts = 10;
    private const int OlContactItem = 2;
    private const int OlContact = 40;

    private const string HiddenProperty = "http://schemas.microsoft.com/mapi/proptag/0x10F4000B";

    private const int E_ABORT = -2147467260;        // 0x80004004, the prompt was refused
    private const int E_ACCESSDENIED = -2147024891; // 0x80070005
}
