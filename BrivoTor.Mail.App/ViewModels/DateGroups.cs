using System.Globalization;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>The message list's headings when grouped by date, newest first: the days of this week and
/// last, then month by month.</summary>
public static class DateGroups
{
    public static string Of(DateTime local, DateTime now, CultureInfo culture)
    {
        var day = local.Date;
        var today = now.Date;
        if (day >= today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";

        // Days since the culture's first day of the week. The +7 keeps the remainder non-negative:
        // Wednesday (3) with a Monday start (1) gives 2.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
        if (day >= weekStart) return "This week";
        if (day >= weekStart.AddDays(-7)) return "Last week";
        return local.ToString("Y", culture);
    }
}

/// <summary>The reminder list's headings, by when each comes due.</summary>
public static class DueGroups
{
    public static string Of(DateTime local, DateTime now, CultureInfo culture)
    {
        var day = local.Date;
        var today = now.Date;
        // Any time already past is Due, whatever its day.
        if (local <= now) return "Due";
        if (day == today) return "Later today";
        if (day == today.AddDays(1)) return "Tomorrow";
        if (day < today.AddDays(7)) return local.ToString("dddd", culture);
        return "Later";
    }
}
