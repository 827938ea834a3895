using System.Globalization;

namespace BrivoTor.Mail.Core.Diagnostics;

/// <summary>
/// What a session leaves for the next one to find.
///
/// The marker holds the boot time of the session that wrote it, and a clean exit removes it. A surviving marker
/// from the same boot means the process died; one from an earlier boot means the machine restarted under it.
/// </summary>
public static class LastSessionRule
{
    /// <summary>
    /// How close to the reported boot the marker must sit to be called this boot's own. The boot clock is read
    /// at different moments, so an exact comparison would misjudge.
    /// </summary>
    public static readonly TimeSpan BootTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// UTC in the round-trip format, so Judge's RoundtripKind parse reads back the exact instant.
    /// </summary>
    public static string Marker(DateTimeOffset bootNow) => bootNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    public static LastSession Judge(string? marker, DateTimeOffset bootNow)
    {
        // A missing marker means the last session removed it on a clean exit.
        if (marker is null) return LastSession.Clean;
        if (!DateTimeOffset.TryParse(marker.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var written))
            return LastSession.Unknown;
        // A marker written at boot 08:00 with a boot time now of 08:03 is within tolerance and
        // reads as Crashed; at 09:00 it reads as PcRestarted.
        return (bootNow - written).Duration() > BootTolerance ? LastSession.PcRestarted : LastSession.Crashed;
    }
}
