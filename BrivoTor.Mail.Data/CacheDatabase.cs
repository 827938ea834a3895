using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

// The local mail cache, kept in a file of its own apart from the user's own data.
public sealed class CacheDatabase : SqliteDatabase
{
    /// <summary>
    /// In SQLite, synchronous is a per-connection setting, unlike journal_mode, so it is handed to
    /// the base for each connection. Under WAL, NORMAL keeps the file consistent, but a power cut
    /// can lose the last commits.
    /// </summary>
    private const string Synchronous = "PRAGMA synchronous = NORMAL";

    // Whether `path` holds a mail cache this version can use.
    public static SchemaFit Fit(string path) => Migrator.Fit(path, "Cache");

    public CacheDatabase(string path) : base(path, "Cache", Synchronous)
    {
        // The journal mode belongs to the file rather than to a connection, so it is set once, up front.
        // WAL, because reading a thread must not wait on the sync writing the next page of it.
        using var connection = Open();
        connection.Execute("PRAGMA journal_mode = WAL");
    }

    // How many changes are waiting to be sent. Null when there is no file; zero when there is one and
    // nothing is waiting.
    //
    // Counted over a read-only, unpooled connection of its own, apart from the app's Open()ed ones. Null
    // on *any* SqliteException — including opening or reading a file that is not this cache — so the
    // caller can say "unknown rather than zero".
    public static int? PendingOpsIn(string path)
    {
        if (!File.Exists(path)) { return null; }
        try
        {
            // ReadOnly, so counting never creates or writes the file. Unpooled, so no pooled
            // handle keeps the file open afterwards.
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // A file without a pending_ops table raises SqliteException, so it counts as unknown
            // rather than zero.
            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM pending_ops");
        }
        catch (SqliteException) { return null; }
    }
}
