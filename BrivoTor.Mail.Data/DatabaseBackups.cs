using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

// The user's own database, copied aside once a day.
//
// What is in here is the user's own — saved searches, rules, signatures, where the windows were — and
// a backup costs one SQLite online backup into a second file and a few small ones to keep. Seven of them
// is a week: long enough that "couldn't you restore from last week?" always has an answer, short enough
// not to grow.
//
// The copy leaves the local mail out: it is the one large table, and the mail comes back off the server
// with a sync.
public static class DatabaseBackups
{
    // How many daily copies to keep. One a day, so it is a week.
    public const int Keep = 7;

    // sqlite's SQLITE_CORRUPT and SQLITE_NOTADB, as the engine reports them. Anything else (busy, locked,
    // I/O) is not damage.
    private const int SQLITE_CORRUPT = 11;
    /// <summary>
    /// These are compared with SqliteErrorCode, the primary result code, so extended variants of
    /// these two still match.
    /// </summary>
    private const int SQLITE_NOTADB = 26;

    // Whether the file at `path` is not damaged: it opens and the engine's integrity check says "ok". A
    // missing file, or one that fails for any reason other than damage, counts as healthy.
    public static bool IsHealthy(string path)
    {
        if (!File.Exists(path)) { return true; } // nothing there is not what makes it damaged
        try
        {
            using var connection = Connect(path, SqliteOpenMode.ReadWrite);
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            // integrity_check returns the single row "ok" only when healthy. Any other result,
            // including null, counts as damaged.
            return command.ExecuteScalar() is "ok";
        }
        catch (SqliteException ex) { return !IsDamage(ex); }
    }

    // Damage, as opposed to the file being busy or away: of the sqlite errors only these two mean these
    // bytes are wrong.
    public static bool IsDamage(SqliteException ex) => ex.SqliteErrorCode is SQLITE_CORRUPT or SQLITE_NOTADB;

    // The daily copy for today, if there isn't one yet, pruning anything past `keep`.
    // `backupDir` is the folder next to the database; created on first use.
    public static string? Daily(string path, string backupDir, TimeProvider clock, int keep = Keep)
    {
        if (!File.Exists(path)) { return null; }
        Directory.CreateDirectory(backupDir);
        // The name comes from the local date in DateFormat after Prefix. The day therefore follows
        // the machine's local clock.
        var destination = Path.Combine(backupDir, Prefix + clock.GetLocalNow().ToString(DateFormat, CultureInfo.InvariantCulture) + ".db");
        if (File.Exists(destination)) { return null; } // we already had one today
        // Copied under its own name first and moved into place once finished, so a copy that stops
        // partway — no space, power cut — cannot leave a "today" file that is a few empty pages, which
        // the test above would then accept as done and never replace until tomorrow.
        var partial = destination + ".partial";
        // A .partial file left by an interrupted run is simply written over, because the online
        // backup replaces the destination's content.
        using (var source = Connect(path, SqliteOpenMode.ReadOnly))
        using (var copy = Connect(partial, SqliteOpenMode.ReadWriteCreate))
        {
            // BackupDatabase is sqlite's online backup: the source is opened read-only and copied page by
            // page into the new file.
            source.BackupDatabase(copy);
            // VACUUM after the delete gives the freed pages back, so the copy shrinks. This runs
            // before the connections close.
            LeaveOutMail(copy);
        }
        // The move happens only after both unpooled connections are disposed, so nothing holds the
        // file open. Pruning then keeps the newest `keep` copies: with 8 copies and a keep of 7,
        // the oldest goes.
        File.Move(partial, destination, overwrite: true);
        // Whatever is older than the newest `keep`.
        foreach (var old in Backups(backupDir).Skip(keep)) { old.Delete(); }
        return destination;
    }

    // Replace a damaged user database with the newest backup that still opens cleanly.
    // `path` is the live user database. Returns the date of the backup restored, or null if none was.
    public static DateOnly? RestoreNewest(string path, string backupDir, TimeProvider clock)
    {
        // One working file is reused, written over by each candidate in turn.
        var restoringPath = path + ".restoring";
        // Backups() is newest first; each is copied over the restoring file in turn until one checks
        // out healthy, or until there are no more to try.
        var restore = Backups(backupDir).FirstOrDefault(backup =>
        {
            // FirstOrDefault stops at the first healthy copy, so restoringPath then holds exactly
            // that backup. A copy failing for reasons other than damage also counts as healthy.
            File.Copy(backup.FullName, restoringPath, overwrite: true);
            return IsHealthy(restoringPath);
        });
        // When no candidate passed, the last unhealthy one written here is removed.
        if (restore is null && File.Exists(restoringPath)) { File.Delete(restoringPath); }
        if (restore is null)
        {
            // No backup was readable: the live file is set aside anyway, so it is not opened again as
            // though it were sound.
            SetAside(path, "damaged", clock);
            return null;
        }
        // The restored copy leaves the local mail out, like every daily copy; the damaged file and its
        // companions are kept aside under the "damaged" name.
        using (var connection = Connect(restoringPath, SqliteOpenMode.ReadWrite)) { LeaveOutMail(connection); }
        // The name is computed once, so the damaged file and its journal files share one aside
        // name.
        var restoreAside = AsideName(path, "damaged", clock);
        // The companions go first, so journal files belonging to the damaged file are not left
        // beside the restored one.
        MoveCompanions(path, restoreAside);
        // File.Replace keeps the damaged file under restoreAside. When there is no live file, the
        // restored copy is simply moved in.
        if (File.Exists(path)) { File.Replace(restoringPath, path, restoreAside); }
        else { File.Move(restoringPath, path); }
        // Null when the backup's name does not parse as Prefix followed by DateFormat.
        return DateOf(restore);
    }

    // Empties the local mail table in a copy. Asked for by table name rather than trusted to be there.
    private static void LeaveOutMail(SqliteConnection copy)
    {
        // The table is looked up first, so a copy whose schema lacks it is not an error.
        if (copy.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name",
                new { name = NotCopied }) > 0)
        {
            copy.Execute("DELETE FROM local_mail; VACUUM");
        }
    }

    // Sets `path` aside, with its journal files, under a name this class will not clean up: for a file
    // this build could not open at all, still on disk and still something the user can take back.
    // Returns where it went.
    public static string SetAside(string path, string tag, TimeProvider clock)
    {
        // The aside name is stamped to the second. Two set-asides within the same second write
        // over each other.
        var aside = AsideName(path, tag, clock);
        MoveCompanions(path, aside);
        // With no main file, only the companions move, but the aside name is still returned.
        if (File.Exists(path)) { File.Move(path, aside, overwrite: true); }
        return aside;
    }

    private static string AsideName(string path, string tag, TimeProvider clock) =>
        $"{path}.{tag}-{clock.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}";

    private static void MoveCompanions(string path, string aside)
    {
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
        {
            if (File.Exists(path + suffix)) { File.Move(path + suffix, aside + suffix, overwrite: true); }
        }
    }

    /// <summary>
    /// A .db.partial file does not end in .db, so an unfinished copy is neither counted nor
    /// restored from. Newest-first order relies on the zero-padded DateFormat.
    /// </summary>
    public static IReadOnlyList<FileInfo> Backups(string backupDir) =>
        !Directory.Exists(backupDir)
            ? Array.Empty<FileInfo>()
            // Ordinal comparison, so `user-2026-06-14.db` sorts after `user-2026-06-09.db` on every
            // platform and culture.
            : new DirectoryInfo(backupDir).EnumerateFiles($"{Prefix}*.db").Where(f => f.Name is not (NotCopied + ".db"))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Strips Prefix, then parses the rest with the same DateFormat that built the name.
    /// </summary>
    private static DateOnly? DateOf(FileInfo file) =>
        DateOnly.TryParseExact(
                Path.GetFileNameWithoutExtension(file.Name).Substring(Prefix.Length),
                DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;

    private static SqliteConnection Connect(string path, SqliteOpenMode mode)
    {
        // Pooling is off so disposing the connection really releases the file before Move, Replace
        // or Delete.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private const string NotCopied = "local_mail";
    /// <summary>
    /// Prefix and DateFormat together form each backup's name. Changing either hides existing
    /// backups from Backups and DateOf.
    /// </summary>
    private const string Prefix = "user-";
    private const string DateFormat = "yyyy-MM-dd";
}
