/*
 * Tests the reminder helpers: preset times computed from a local clock reading, turning a clock
 * time into an instant in a zone with daylight saving, and the local reminder folders. The Zone
 * field is used by the ToMoment cases, so their results do not depend on the machine's own zone.
 */
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class RemindersTests
{
    // Five hours behind UTC, four in summer: clocks go forward at 2:00 on 10 March, back at 2:00 on 3 November.
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(-5), "Test", "Std", "Dst",
    [
        TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 10),
            TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 3)),
    ]);

    [Fact]
    public void Later_today_is_five_in_the_evening_only_while_that_is_an_hour_away()
    {
        // At 16:00 five o'clock is exactly an hour away and is offered; one minute later it is
        // not.
        Assert.Equal(new DateTime(2024, 5, 1, 17, 0, 0), ReminderTimes.LaterToday(new DateTime(2024, 5, 1, 16, 0, 0)));
        Assert.Null(ReminderTimes.LaterToday(new DateTime(2024, 5, 1, 16, 1, 0)));
    }

    [Fact]
    public void Tomorrow_and_next_week_are_eight_in_the_morning_and_next_week_from_a_monday_is_a_week_on()
    {
        // Tomorrow is 08:00 the next day even when asked late at night.
        Assert.Equal(new DateTime(2024, 5, 2, 8, 0, 0), ReminderTimes.Tomorrow(new DateTime(2024, 5, 1, 23, 30, 0)));
        // 1 May 2024 is a Wednesday and 5 May a Sunday, and both give Monday 6 May; from Monday 6
        // May itself next week is 13 May.
        Assert.Equal(new DateTime(2024, 5, 6, 8, 0, 0), ReminderTimes.NextWeek(new DateTime(2024, 5, 1, 9, 0, 0)));
        Assert.Equal(new DateTime(2024, 5, 6, 8, 0, 0), ReminderTimes.NextWeek(new DateTime(2024, 5, 5, 22, 0, 0)));
        Assert.Equal(new DateTime(2024, 5, 13, 8, 0, 0), ReminderTimes.NextWeek(new DateTime(2024, 5, 6, 7, 0, 0)));
    }

    [Fact]
    public void A_clock_time_the_zone_skips_moves_on_and_a_repeated_one_takes_its_later_reading()
    {
        // 2:30 on 10 March does not exist in the zone, so it becomes 3:00 at the summer offset of
        // minus four hours.
        Assert.Equal(new DateTimeOffset(2024, 3, 10, 3, 0, 0, TimeSpan.FromHours(-4)),
            ReminderTimes.ToMoment(new DateTime(2024, 3, 10, 2, 30, 0, DateTimeKind.Local), Zone));
        // 1:30 on 3 November occurs twice, and the expected result is the one at the standard
        // offset of minus five hours.
        Assert.Equal(new DateTimeOffset(2024, 11, 3, 1, 30, 0, TimeSpan.FromHours(-5)),
            ReminderTimes.ToMoment(new DateTime(2024, 11, 3, 1, 30, 0), Zone));
        // A value marked Utc is still read as a clock time in the zone, so 8:00 stays 8:00 at
        // minus four hours.
        Assert.Equal(new DateTimeOffset(2024, 7, 1, 8, 0, 0, TimeSpan.FromHours(-4)),
            ReminderTimes.ToMoment(new DateTime(2024, 7, 1, 8, 0, 0, DateTimeKind.Utc), Zone));
    }

    [Fact]
    public void The_reminder_folders_are_local_views_counting_pending_and_due()
    {
        // The pending count becomes the message count and the due count the unread count.
        var one = ReminderFolder.Of("acc", pending: 5, due: 2);

        Assert.Equal((FolderRole.Reminders, 5, 2, true), (one.Role, one.MessageCount, one.UnreadCount, one.IsVirtual));
        Assert.False(ReminderFolder.IsAll(one));
        Assert.True(ReminderFolder.IsAll(ReminderFolder.All));
        // The account folder's id differs from the All folder's, and IsAll recognises only the All
        // folder.
        Assert.NotEqual(one.Id, ReminderFolder.All.Id);
    }
}
