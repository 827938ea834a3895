using System.Reflection;

using Dapper;

using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

/// <summary>
/// Brings a database up to date by running the embedded <c>Migrations/*.sql</c> scripts - every one with a
/// version above the database's <c>PRAGMA user_version</c> - in version order, each in a transaction with
/// the new version. A database without a version number (<c>user_version = 0</c>) runs every script.
/// </summary>
internal static class Migrator
{
	/// <summary>Applies what's missing, so a database at the maximum version is untouched. Throws if the
	/// database's version lies outside the range of this build's scripts, older or newer.</summary>
	public static void Apply(SqliteConnection connection, string database)
	{
		// Version 0 passes whatever scripts exist, and then every script runs.
		var scripts = Scripts(database).ToList();
		int current = connection.ExecuteScalar<int>("PRAGMA user_version");
		if (Fit(current, scripts) != SchemaFit.Usable)
		{
			throw new InvalidOperationException($"{database} database is at schema version {current}; this build carries {scripts[0].Version} to {scripts[^1].Version}.");
		}
		// At version 3 with scripts 1 to 5, scripts 4 and 5 run, each committed before the next,
		// so a failure leaves the database at the last committed version.
		foreach (var (version, resource) in scripts.Where(s => s.Version > current))
		{
			using var t = connection.BeginTransaction();
			connection.Execute(Read(resource), transaction: t);
			// Set inside the script's transaction, so a version is recorded only if its script
			// committed.
			connection.Execute($"PRAGMA user_version = {version}", transaction: t);
			t.Commit();
		}
	}

	/// <summary>How an existing database file relates to this build's migrations - <see cref="SchemaFit.Usable"/> is
	/// "no file yet", "no version yet" and "within our range" alike.</summary>
	public static SchemaFit Fit(string path, string database)
	{
		if (!File.Exists(path)) return SchemaFit.Usable;
		// Read-only and unpooled: the probe never creates the file and keeps no handle open
		// afterwards.
		var cs = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
		using var probe = new SqliteConnection(cs.ToString());
		probe.Open();
		return Fit(probe.ExecuteScalar<int>("PRAGMA user_version"), Scripts(database).ToList());
	}

	private static SchemaFit Fit(int current, List<(int Version, string Resource)> scripts)
		=> current == 0 || (current >= scripts[0].Version && current <= scripts[^1].Version) ? SchemaFit.Usable
		: current < scripts[0].Version ? SchemaFit.Older : SchemaFit.Newer;

	internal static IEnumerable<(int Version, string Resource)> Scripts(string database)
	{
		var prefix = "Migrations/" + database + "/";
		return Assembly.GetExecutingAssembly().GetManifestResourceNames()
			.Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
			.Select(n => (Version: int.Parse(n[prefix.Length..].Split('_')[0]), Resource: n))
			.OrderBy(s => s.Version);
	}

	private static string Read(string resource)
	{
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}
}
