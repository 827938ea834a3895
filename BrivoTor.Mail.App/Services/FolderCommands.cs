using System.Windows;
using System.Windows.Input;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The folder context menu's vocabulary: each command asks what it needs to, does the work, and reports a failure
/// in a dialog. The menu items are one line each, which keeps the menu in XAML and everything that can go wrong in
/// one place.
/// </summary>
public sealed class FolderCommands(
    IFolderActions folders,
    IMailActions actions,
    IMailCache mail,
    ISyncEngine sync,
    IAccountStore accounts,
    FolderPaneViewModel pane,
    ReminderService reminders,
    Func<TextPromptDialog> prompts,
    Func<TypedConfirmDialog> confirms,
    Func<FolderPickerDialog> pickers)
{
    public Task NewFolderAsync(string accountId, MailFolder? parent)
    {
        var name = Prompt(parent == null ? "New folder" : $"New folder in {parent.Name}", "Folder name", "",
            "Create", NameProblem(accountId, parent?.Path, except: null));
        return name == null ? Task.CompletedTask : RunAsync("Create folder", () => folders.CreateAsync(accountId, parent, name));
    }

    public Task RenameAsync(MailFolder folder)
    {
        var name = Prompt($"Rename \"{folder.Name}\"", "New name", folder.Name, "Rename",
            NameProblem(folder.AccountId, folder.ParentPath, folder));
        // An unchanged name makes no call at all. The test is exact, so a change of case alone
        // still goes through; NameProblem leaves this folder out of its clash check.
        return name == null || name == folder.Name ? Task.CompletedTask : RunAsync("Rename folder", async () =>
        {
            // The old path is read before the rename, so the pane can find the entry it had under
            // that path.
            var path = folder.Path;
            var renamed = await folders.RenameAsync(folder, name);
            pane.OnFolderRenamed(folder.AccountId, path, renamed);
        });
    }

    public Task MoveAsync(MailFolder folder)
    {
        var dialog = Owned(pickers());
        // Only this account's folders are offered, so a folder is moved within its own account
        // only.
        var candidates = mail.GetFolders().Where(f => f.AccountId == folder.AccountId).ToList();
        var target = dialog.Ask(AccountAddress(folder.AccountId), folder, candidates);
        if (target == null) return Task.CompletedTask;

        // The moved folder keeps its name, so it must not clash with a folder already under the
        // new parent. Because except is null, choosing the folder's own current parent counts as a
        // clash too.
        var problem = NameProblem(folder.AccountId, target.Folder?.Path, except: null)(folder.Name);
        if (problem != null) { Show("Move folder", problem); return Task.CompletedTask; }

        return RunAsync("Move folder", async () =>
        {
            // Read before the move for the same reason as in RenameAsync: the pane is told the
            // path it knew the folder by.
            var path = folder.Path;
            var moved = await folders.MoveAsync(folder, target.Folder);
            pane.OnFolderRenamed(folder.AccountId, path, moved);
        });
    }

    /// <summary>A folder to move a message into, across every account: the Messages tab's "Move to folder".</summary>
    public MailFolder? PickMoveTarget(string title, string subtitle, MailFolder? current)
    {
        var folders = mail.GetFolders();
        var byAccount = accounts.GetAll().Select(a => (a.EmailAddress, (IReadOnlyList<MailFolder>)folders.Where(f => f.AccountId == a.Id).ToList())).ToList();
        return Owned(pickers()).AskMessageTarget(title, subtitle, current, byAccount);
    }

    public Task DeleteAsync(MailFolder folder)
    {
        var confirmed = System.Windows.MessageBox.Show(Owner(),
            $"Delete the folder \"{folder.Name}\"? It's empty, so no mail is lost.",
            "Delete folder", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        return confirmed == MessageBoxResult.OK ? RunAsync("Delete folder", () => folders.DeleteAsync(folder)) : Task.CompletedTask;
    }

    /// <summary>Every unread message in these folders, as read.</summary>
    public Task MarkAllRead(IEnumerable<MailFolder> targets)
    {
        // The list is built here, on the calling thread, before the work moves to the pool.
        // Folders that cannot be selected, or have no unread mail, are skipped.
        var folders = targets.Where(f => f.Selectable && f.UnreadCount > 0).ToList();
        return RunAsync("Mark all as read", () => Task.Run(() =>
        {
            foreach (var folder in folders)
            {
                // Every unread message, whichever view is showing, marked in one call rather than one at a time.
                var unread = mail.GetMessages(folder, MessageSortField.Date, descending: true, unreadOnly: true);
                actions.SetRead(unread, read: true);
            }
        }));
    }

    /// <summary>
    /// Every message in the folder, gone: permanently where the account's Delete is permanent, into Trash
    /// everywhere else. The folder is kept, and nothing happens until the confirmation word has been typed.
    /// </summary>
    public Task DeleteAll(MailFolder folder)
    {
        return RunAsync("Delete all", async () =>
        {
            // Loading can be slow, so it runs on the pool under RunAsync's wait cursor. The cursor
            // is cleared before any dialog, so the user is not asked a question under a wait
            // cursor.
            var messages = await Task.Run(() => mail.GetMessages(folder, MessageSortField.Date, descending: true));
            Mouse.OverrideCursor = null;
            if (messages.Count == 0) { Show("Delete all", $"\"{folder.Name}\" is already empty."); return; }

            // Whether the delete is permanent is decided from the messages themselves, and that
            // sets the dialog's title, wording and confirmation word.
            var permanent = actions.DeletesPermanently(messages);
            var count = messages.Count == 1 ? "the 1 message" : $"all {messages.Count:N0} messages";
            var (title, prompt, word) = permanent
                ? (folder.Role == FolderRole.Trash ? "Empty Trash" : "Delete all messages",
                    $"This permanently deletes {count} in \"{folder.Name}\". They can't be recovered.", "Delete forever")
                : ("Delete all messages", $"This moves {count} in \"{folder.Name}\" to Trash.", "Delete all");
            var important = reminders.ImportantAmong(messages);
            if (important.Count > 0)
                prompt += important.Count == 1
                    ? " 1 of them has an important reminder, dismissed with it."
                    : $" {important.Count} of them have important reminders, dismissed with them.";
            if (!Owned(confirms()).Ask(title, prompt, word, "DELETE")) return;

            // The wait cursor comes back only once the user has confirmed. RunAsync's finally
            // clears it again.
            Mouse.OverrideCursor = Cursors.Wait;
            await Task.Run(() => actions.Delete(messages));
            // Reminders are dismissed only after the delete has returned. If it throws a
            // MailException, they stay as they were.
            if (important.Count > 0) reminders.Dismiss(important, true);
        });
    }

    /// <summary>Looks over every folder again, at once (the account's Sync now, and the toolbar's Check for mail).</summary>
    public void SyncAccount(string accountId)
    {
        sync.RefreshFolders(accountId);
        // Folders that cannot be selected are left out.
        foreach (var folder in mail.GetFolders().Where(f => f.AccountId == accountId && f.Selectable)) sync.RequestSync(folder);
    }

    /// <summary>Throws away every downloaded copy of the account's messages, then downloads them all again: the blunt repair when the mail on disk and the mail on the server do not agree.</summary>
    public async Task ClearCacheAsync(string accountId)
    {
        var confirmed = System.Windows.MessageBox.Show(Owner(),
            $"Clear the mail downloaded for \"{AccountAddress(accountId)}\"?\n\nEvery folder is downloaded again from the server, which can take a while for a big account. Nothing on the server changes, and changes not yet sent (read, flagged, moved) are kept.",
            "Clear downloaded mail", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirmed != MessageBoxResult.OK) return;

        // There is no catch here, unlike RunAsync, so a failure goes to the caller. The finally
        // still resets the cursor.
        Mouse.OverrideCursor = Cursors.Wait;
        try { await sync.ClearCacheAsync(accountId); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>One account's folders, as the dialogs want them.</summary>
    public IEnumerable<MailFolder> FoldersOf(string accountId) => mail.GetFolders().Where(f => f.AccountId == accountId);

    /// <summary>Why this name will not do, in that one folder, or null when it will.</summary>
    private Func<string, string?> NameProblem(string accountId, string? parentPath, MailFolder? except) =>
        name => mail.GetFolders().Any(f => f.AccountId == accountId && f.ParentPath == parentPath
                && f.Id != except?.Id && string.Equals(f.Name, name, StringComparison.CurrentCultureIgnoreCase))
                ? $"There's already a folder called \"{name}\" there."
                : null;

    private string? Prompt(string title, string label, string initial, string ok, Func<string, string?> problem) =>
        Owned(prompts()).Ask(title, label, initial, ok, problem);

    /// <summary>
    /// Only MailException becomes a dialog; any other exception reaches the caller. Whatever
    /// happens, the cursor is reset.
    /// </summary>
    private static async Task RunAsync(string title, Func<Task> operation)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try { await operation(); }
        catch (MailException ex) { Show(title, ex.Message, MessageBoxImage.Error); }
        finally { Mouse.OverrideCursor = null; }
    }

    private string AccountAddress(string accountId) =>
        accounts.GetAll().FirstOrDefault(a => a.Id == accountId)?.EmailAddress ?? "Account";

    private static void Show(string title, string message, MessageBoxImage icon = MessageBoxImage.Information) =>
        MessageBox.Show(Owner(), message, title, MessageBoxButton.OK, icon);

    private static T Owned<T>(T window) where T : Window { window.Owner = Owner(); return window; }

    /// <summary>
    /// The active window owns the dialog, so it opens over whatever dialog is in front. With none
    /// active, the main window owns it, and that can be null.
    /// </summary>
    private static Window? Owner() =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
}
