using MailKit;
using MailKit.Net.Imap;

using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Sync;
using MailFolder = BrivoTor.Mail.Core.Mail.MailFolder;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Folder management on the server, over IMAP. (The cache work is a
/// detail; this is a verb.)
/// </summary>
public sealed class FolderActions : IFolderActions
{
    private readonly ImapSessions _sessions;
    private readonly IMailCache _mail;
    private readonly ISyncCache _cache;
    private readonly ISyncEngine _sync;

    public FolderActions(
        ImapSessions sessions, IMailCache mail, ISyncCache cache, ISyncEngine sync)
    {
        _sessions = sessions;
        _mail = mail;
        _cache = cache;
        _sync = sync;
    }

    public async Task<string> CreateAsync(
        string accountId, MailFolder? parent, string name, CancellationToken ct)
    {
        var path = await _sessions.WithClientAsync(accountId, async client =>
        {
            // A null parent creates the folder at the top of the first personal namespace.
            var holder = await FolderOrRootAsync(client, parent?.Path, ct);
            var created = await holder.CreateAsync(CheckName(name, holder.DirectorySeparator), true, ct)
                ?? throw new MailException($"\"{name}\" couldn't be created.");
            return created.FullName;
        }, ct);

        // It goes up; the refresh makes it appear where it belongs.
        _sync.RefreshFolders(accountId);

        return path;
    }

    public Task<string> RenameAsync(MailFolder folder, string newName, CancellationToken ct) =>
        RenameAsync(folder, newName, folder.ParentPath, ct);

    public Task<string> MoveAsync(MailFolder folder, MailFolder? newParent, CancellationToken ct)
    {
        // A null newParent means the top of the folder's own account, so only a named parent can
        // belong to another account.
        if (newParent is not null && newParent.AccountId != folder.AccountId)
        {
            throw new MailException("Folders can only be moved within their own account.");
        }

        // A move keeps the name and changes only the parent.
        return RenameAsync(folder, folder.Name, newParent?.Path, ct);
    }

    public async Task DeleteAsync(MailFolder folder, CancellationToken ct)
    {
        // Special folders are refused before any cache lookup or server round-trip.
        RefuseSpecial(folder, "deleted");

        // Ask the cache first where it can be decided cheaply -- and the
        // same way the harder case below is: the cache already knows this
        // folder's children (`ParentPath` is its own materialised column),
        // so a folder with folders inside it is answered without one
        // round-trip. The IMAP count further down is the belt to these
        // braces.
        if (_mail.GetFolders().Any(others =>
            others.AccountId == folder.AccountId && others.ParentPath == folder.Path))
        {
            throw new MailException(
                $"\"{folder.Name}\" has folders inside it. Delete or move those first.");
        }

        await _sessions.WithClientAsync(folder.AccountId, async client =>
        {
            var target = await client.GetFolderAsync(folder.Path, ct);

            // `/NoInferiors`, said the other way: the servers that don't
            // announce it still refuse to delete a folder with folders inside,
            // and a refusal located is worth more than one we can't read.
            if ((await target.GetSubfoldersAsync(subscribedOnly: false, ct)).Count > 0)
            {
                throw new MailException(
                    $"\"{folder.Name}\" has folders inside it. Delete or move those first.");
            }

            // Some servers refuse to delete a folder with anything in it.
            // Better to say so than to leave the server to throw a
            // less friendly message. The count needs the folder open, because
            // that is what `Count` counts.
            if (folder.Selectable)
            {
                // Opened read-only, so reading Count expunges nothing. The folder is closed
                // without expunging before the delete, whatever the count.
                await target.OpenAsync(FolderAccess.ReadOnly, ct);
                var remaining = target.Count;

                await target.CloseAsync(expunge: false, ct);

                if (remaining > 0)
                {
                    throw new MailException(
                        $"\"{folder.Name}\" still has {remaining} message(s) on the server. " +
                        "Use Delete all first; if you just did, wait a moment for it to finish and try again.");
                }
            }

            await target.DeleteAsync(ct);
            return true;
        }, ct);

        // The server's next folder listing drops it out of the tree (and
        // out of the cache) on its own.
        _sync.RefreshFolders(folder.AccountId);
    }

    // ------------------------------------------------------------------
    // The shared body of rename and move
    // ------------------------------------------------------------------

    /// <summary>
    /// IMAP has no rename verb at all: a folder is moved, part of its name or
    /// both with the same command, so these two are one operation.
    ///
    /// <paramref name="newParentPath"/> is where it ends up -- deliberately a
    /// different parameter from <c>folder.ParentPath</c>, because a rename on a
    /// server with a namespace prefix keeps the one the server chose.
    /// </summary>
    private async Task<string> RenameAsync(
        MailFolder folder, string newName, string? newParentPath, CancellationToken ct)
    {
        // The verb only shapes the message: an unchanged parent reads as a rename, and that
        // includes two top-level paths that are both null.
        RefuseSpecial(folder, newParentPath == folder.ParentPath ? "renamed" : "moved");

        // One connection for all of it: the folder has to be fetched from the
        // server that owns it, and "where can it go" depends on that server's
        // own hierarchy delimiter.
        var (newPath, separator) = await _sessions.WithClientAsync(folder.AccountId, async client =>
        {
            var target = await client.GetFolderAsync(folder.Path, ct);

            // "Tag" into "Tag/Work" would make a folder its own ancestor --
            // refused locally, because the harm here is writing a state the
            // UI can't render or undo.
            if (newParentPath is not null &&
                (newParentPath == folder.Path ||
                 newParentPath.StartsWith(folder.Path + target.DirectorySeparator, StringComparison.Ordinal)))
            {
                // The separator is appended so a sibling sharing the prefix is allowed: moving
                // "Tag" under "Tags/x" passes, while "Tag" and "Tag/x" are refused.
                throw new MailException("A folder can't be moved into itself.");
            }

            var newParent = await FolderOrRootAsync(client, newParentPath, ct);

            // The new name is checked against the delimiter of the server that holds the folder.
            await target.RenameAsync(newParent, CheckName(newName, target.DirectorySeparator), ct);

            // Read after the rename, so FullName is the new path.
            return (target.FullName, target.DirectorySeparator);
        }, ct);

        // The cache follows ahead of the next folder sync, which will confirm
        // it rather than having to converge two trees the user saw differ.
        _cache.RenameFolder(folder.AccountId, folder.Path, newPath, separator);

        // The refresh runs after the cache rename, so the listing it fetches should match what the
        // cache already shows.
        _sync.RefreshFolders(folder.AccountId);

        return newPath;
    }

    private static async Task<IMailFolder> FolderOrRootAsync(
        ImapClient client, string? path, CancellationToken ct) =>
        path is null ? client.GetFolder(client.PersonalNamespaces[0]) : await client.GetFolderAsync(path, ct);

    /// <summary>
    /// Returns the trimmed name, and that is what reaches the server: "  Work " becomes "Work". A
    /// blank or all-space name is refused.
    /// </summary>
    private static string CheckName(string name, char separator)
    {
        name = name.Trim();

        if (name.Length == 0)
        {
            throw new MailException("Enter a folder name.");
        }

        // Clean error instead of whatever the server says about a delimiter
        // in a folder name. Some servers treat it as a wish; the rest would
        // quietly create a nested pair of folders under whatever the user
        // typed, which is worse than a refusal.
        if (name.Contains(separator))
        {
            throw new MailException(
                $"Folder names can't contain \"{separator}\" on this server.");
        }

        return name;
    }

    private static void RefuseSpecial(MailFolder folder, string what)
    {
        // Any folder with a Role counts as special, whatever that role is.
        if (folder.Role is not null)
        {
            throw new MailException($"{folder.Name} is a special folder and can't be {what}.");
        }
    }
}
