using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Dapper;
using BrivoTor.Mail.Core.SettingsSync;
using Microsoft.Data.Sqlite;

namespace BrivoTor.Mail.Data;

// The per-user store. It is device-scoped: it holds the id of this device. It stamps synced
// documents and publishes a change when one is reported.
public sealed class UserDatabase : SqliteDatabase, IUserDataChanges
{
    // Which tables a sync document captures.
    private static readonly string[] SyncedTables =
        ["settings", "pins", "reminders", "remote_content", "remote_content_senders",
         "recipients", "contacts", "primary_senders"];

    private readonly TimeProvider _clock;
    private readonly Lock _stampLock = new();

    // The newest stamp this store has minted or witnessed. A reported write never publishes a
    // document older than this, so a slipped clock while the app is closed cannot sink a real write
    // under the tombstones of a peer that had caught up. Null until the first stamp or observation.
    private DateTimeOffset? _highWater;

    public UserDatabase(string path, TimeProvider clock) : base(path, "User", null)
    {
        _clock = clock;
        using SqliteConnection connection = Open();
        // Created once per database file and read back on every later open.
        DeviceId = connection.QuerySingleOrDefault<string>("SELECT id FROM device") ?? CreateDevice(connection);
    }

    public event Action<UserDataChange>? Changed;

    public static SchemaFit Fit(string path) => Migrator.Fit(path, "User");

    public string DeviceId { get; }

    // Strictly increasing round trip ISO-8601. Strictly, not merely non-decreasing: a later local
    // change carrying an earlier stamp than an earlier one would hide it from any peer already
    // synced past the earlier one. The stamps are monotonic by construction; the device clock is not.
    public string Stamp()
    {
        using var _ = _stampLock.EnterScope();
        DateTimeOffset now = _clock.GetUtcNow();
        // Seeded lazily from the newest stored stamp, so a restarted process continues past stamps
        // written before it.
        _highWater ??= NewestStored(now);
        // A clock at or behind the floor is moved one tick past it: a floor ending .0000005 gives
        // .0000006. At MaxValue the stamp repeats instead of overflowing.
        if (_highWater is { } floor && now <= floor)
            now = floor < DateTimeOffset.MaxValue ? floor.AddTicks(1) : floor;
        _highWater = now;
        return now.ToString("O");
    }

    // Let a stamp arriving from the server witness the clock, so a change made afterwards stamps
    // past it. Without this a device whose clock has got behind mints stamps the server already
    // settled on, and every such edit loses to one nobody made.
    public void Observe(string updatedUtc)
    {
        // An unparseable stamp is ignored.
        if (!DateTimeOffset.TryParse(updatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out DateTimeOffset stamp))
            return;
        DateTimeOffset now = _clock.GetUtcNow();
        // A stamp more than ClockMargin ahead of this clock is not adopted, the same limit
        // NewestStored applies.
        if (TooFarAhead(stamp, now))
            return;

        using var _ = _stampLock.EnterScope();
        _highWater ??= NewestStored(now);
        // The floor only rises; an older stamp leaves it as it is.
        if (_highWater is not { } floor || stamp > floor)
            _highWater = stamp;
    }

    internal void NotifyChanged(UserDataKinds kinds, ChangeOrigin origin = ChangeOrigin.Local)
    {
        // A change with no kinds is not published.
        if (kinds != UserDataKinds.None)
            Changed?.Invoke(new UserDataChange(kinds, origin));
    }

    private static bool TooFarAhead(DateTimeOffset stamp, DateTimeOffset now) =>
        stamp - now > SyncDocumentCheck.ClockMargin;

    // The newest stamp anything in the store carries, so a fresh process continues past stamps
    // adopted otherwise. A stamp beyond the margin is one a peer minted on a clock running ahead of
    // this one, and folding it into the highest water would run every later honest change into its
    // tombstone forever.
    private DateTimeOffset? NewestStored(DateTimeOffset now)
    {
        using SqliteConnection connection = Open();
        DateTimeOffset? newest = null;
        // Table names come only from the fixed list, since they are spliced into the SQL.
        foreach (string table in SyncedTables)
        foreach (string? text in connection.Query<string?>($"SELECT DISTINCT updated_utc FROM {table}"))
            if (text != null
                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                    out DateTimeOffset stamp)
                && !TooFarAhead(stamp, now)
                && (newest is null || stamp > newest))
                newest = stamp;
        // Null when no table holds a usable stamp; Stamp then uses the clock unchanged.
        return newest;
    }

    private static string CreateDevice(SqliteConnection connection)
    {
        // No wall-clock component, so this id does not fingerprint the hardware.
        string id = Guid.NewGuid().ToString();
        connection.Execute("INSERT INTO device (id) VALUES (@id)", new { id });
        return id;
    }
}
