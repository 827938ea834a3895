using Dapper;

using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

/// <summary>Shared bones of the per-user SQLite databases (settings, mail index): a connection pinned to
/// one file, and a migration history embedded in the assembly (<c>Migrations/*.sql</c>). Every connection
/// applies <c>secure_delete=ON</c>, so deleted content is overwritten with zeros, and a <c>busy_timeout</c>
/// that waits out another process's concurrent writes instead of throwing <c>SQLITE_BUSY</c>.</summary>
public abstract class SqliteDatabase
{
	static SqliteDatabase()
	{
		// Lets Dapper map snake_case columns such as due_utc to DueUtc. This is process-wide and
		// runs before any instance can query.
		Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
	}

	private readonly string _connectionString;
	private readonly string _openPragmas;

	protected SqliteDatabase(string path, string migrations, string? openPragma = null)
	{
		_connectionString = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString();
		// secure_delete and busy_timeout are per connection, so every connection this class opens
		// carries them. Foreign keys go through the connection string.
		_openPragmas = "PRAGMA secure_delete = ON; PRAGMA busy_timeout = 5000"
			+ (openPragma is null ? "" : "; " + openPragma);
		using var c = Open();
		Migrator.Apply(c, migrations);
	}

	/// <summary>
	/// The caller owns the returned connection and must dispose it.
	/// </summary>
	public SqliteConnection Open()
	{
		var c = new SqliteConnection(_connectionString);
		c.Open();
		using var cmd = c.CreateCommand();
		cmd.CommandText = _openPragmas;
		cmd.ExecuteNonQuery();
		return c;
	}
}
