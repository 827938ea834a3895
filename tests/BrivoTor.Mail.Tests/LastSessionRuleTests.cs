/*
 * Checks how LastSessionRule.Judge classifies a leftover session marker against the current boot
 * time. No marker means a clean exit, and the same boot four minutes later, even given in UTC,
 * means a crash. Six minutes earlier or later means a restart, and an unreadable marker gives
 * Unknown.
 */
using BrivoTor.Mail.Core.Diagnostics;

namespace BrivoTor.Mail.Tests;

public class LastSessionRuleTests
{
    private static readonly DateTimeOffset Boot = new(2024, 5, 1, 8, 0, 0, TimeSpan.FromHours(2));

    [Fact]
    public void A_surviving_marker_from_this_boot_is_a_crash_and_one_from_an_earlier_boot_a_restart()
    {
        var marker = LastSessionRule.Marker(Boot);

        Assert.Equal(LastSession.Clean, LastSessionRule.Judge(null, Boot));
        Assert.Equal(LastSession.Crashed, LastSessionRule.Judge(marker, Boot.ToUniversalTime().AddMinutes(4)));
        // Whitespace around the marker is expected to be ignored.
        Assert.Equal(LastSession.PcRestarted, LastSessionRule.Judge(" " + marker + "\n", Boot.AddMinutes(-6)));
        Assert.Equal(LastSession.PcRestarted, LastSessionRule.Judge(marker, Boot.AddMinutes(6)));
        Assert.Equal(LastSession.Unknown, LastSessionRule.Judge("garbled", Boot));
    }
}
