using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// Choose when a message should come due. Offers preset times (later today,
/// tomorrow, next week) before falling back to a date and time.
/// </summary>
public partial class ReminderDialog : Window
{
    private ReminderChoice? _choice;

    public ReminderDialog()
        => InitializeComponent();

    /// <summary>
    /// Ask for a due time. Returns null if the user cancels, in which case the
    /// caller should leave the message exactly as it is.
    /// </summary>
    public ReminderChoice? Ask(Reminder? current)
    {
        // Read the clock once so every preset and the default start come from the same instant.
        var now = DateTime.Now;
        var culture = CultureInfo.CurrentCulture;

        // "Later today" is offered only when there is a time left for it.
        var presets = new List<Preset>();
        if (ReminderTimes.LaterToday(now) is { } later)
        {
            presets.Add(new Preset("Later today", later));
        }

        presets.Add(new Preset("Tomorrow", ReminderTimes.Tomorrow(now)));
        presets.Add(new Preset("Next week", ReminderTimes.NextWeek(now)));

        Presets.ItemsSource = presets;

        if (current is not null)
        {
            Title = "Change reminder";
            Heading.Text = "Change this reminder";
            Heading.Margin = new Thickness(0, 0, 0, 4);

            Current.Text = $"Currently: {current.Due.LocalDateTime.ToString("f", culture)}"
                         + (current.Important ? " · Important" : "");
            Current.Visibility = Visibility.Visible;

            SetButton.Content = "Save";
        }

        // Start the custom picker somewhere sensible: the existing reminder's time,
        // or tomorrow morning for a new one.
        var start = current?.Due.LocalDateTime ?? ReminderTimes.Tomorrow(now);
        CustomDate.SelectedDate = start.Date;

        // 30-minute steps through the day.
        CustomTime.ItemsSource = Enumerable.Range(0, 48)
            .Select(i => (DateTime.Today + TimeSpan.FromMinutes(30 * i)).ToString("t", culture))
            .ToList();
        CustomTime.Text = start.ToString("t", culture);

        ImportantBox.IsChecked = current?.Important ?? false;
        NoteBox.Text = current?.Note ?? "";

        RemoveButton.Visibility = current is null ? Visibility.Collapsed : Visibility.Visible;
        RemoveButton.Content = current?.Important == true ? "Remove reminder…" : "Remove reminder";

        // Only Finish sets DialogResult to true, so closing the window any other way returns null.
        return ShowDialog() == true ? _choice : null;
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
        => Finish((DateTime)((Button)sender).Tag);

    private void Custom_Click(object sender, RoutedEventArgs e)
    {
        var culture = CultureInfo.CurrentCulture;

        if (CustomDate.SelectedDate is { } date
            && DateTime.TryParse(CustomTime.Text, culture, DateTimeStyles.NoCurrentDateDefault, out var time))
        {
            // NoCurrentDateDefault leaves the parsed date at its minimum, so only the time of day
            // is kept and joined to the picked date: 12 March plus "3:45 PM" gives 15:45 on 12
            // March.
            Finish(date.Date + time.TimeOfDay);
            return;
        }

        // Say what was wrong rather than silently ignoring the click — a dialog that
        // does nothing on "Set" reads as broken.
        var example = (DateTime.Today + new TimeSpan(15, 45, 0)).ToString("t", culture);
        TimeHint.Text = CustomDate.SelectedDate is null
            ? $"Enter a date, and a time such as {example}."
            : $"Enter a time such as {example}.";
        TimeHint.Visibility = Visibility.Visible;

        (CustomDate.SelectedDate is null ? (UIElement)CustomDate : CustomTime).Focus();
    }

    /// <summary>
    /// A null due time is how the caller is told to remove the reminder.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
        => Finish(null);

    private void Finish(DateTime? at)
    {
        // _choice must be set before DialogResult, because setting DialogResult closes the dialog
        // and lets ShowDialog return.
        _choice = new ReminderChoice(at, ImportantBox.IsChecked == true, NoteBox.Text.Trim());
        DialogResult = true;
    }

    private sealed record Preset(string Label, DateTime Time)
    {
        /// <summary>
        /// Today's times show only the time; any other day gets its short weekday name in front.
        /// </summary>
        public string When => Time.Date == DateTime.Today
            ? Time.ToString("t", CultureInfo.CurrentCulture)
            : $"{Time.ToString("ddd", CultureInfo.CurrentCulture)} {Time.ToString("t", CultureInfo.CurrentCulture)}";
    }
}
