/*  The moments a reminder is offered at.
 *
 *  Morning means eight: "remind me tomorrow" is never asking for
 *  tomorrow this evening.
 */
using System;

namespace BrivoTor.Mail.Core.Mail;

public static class ReminderTimes
{
    /// <summary>Eight in the morning.</summary>
    static readonly TimeSpan Morning = TimeSpan.FromHours(8);

    /// <summary>Five in the evening.</summary>
    static readonly TimeSpan Evening = TimeSpan.FromHours(17);

    /// <summary>Five this evening, where that is still at least an hour
    /// away; null where it is not.</summary>
    public static DateTime? LaterToday(DateTime now) =>
        now.TimeOfDay > Evening - TimeSpan.FromHours(1) ? null : now.Date + Evening;

    /// <summary>Eight tomorrow morning.</summary>
    public static DateTime Tomorrow(DateTime now) => now.Date.AddDays(1) + Morning;

    /// <summary>Eight on the next Monday; a week on where today is already
    /// Monday.</summary>
    public static DateTime NextWeek(DateTime now)
    {
        // Adding 7 keeps the remainder non-negative. On a Saturday, (1 - 6 + 7) % 7 = 2 days
        // ahead.
        var ahead = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
        return now.Date.AddDays(ahead == 0 ? 7 : ahead) + Morning;
    }

    /// <summary>The instant a reminder is set for, under the zone the
    /// user is in now.
    /// 
    /// A local clock the zone does not have moves on by half hours until
    /// it exists, and an ambiguous one takes its later reading.</summary>
    public static DateTimeOffset ToMoment(DateTime local, TimeZoneInfo zone)
    {
        // With the kind cleared, the zone reads the value as its own wall clock and does not
        // convert it from machine-local or UTC.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(local)) local = local.AddMinutes(30);
        return new(local, zone.GetUtcOffset(local));
    }
}
