using System.Windows.Threading;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Runs an action once a value has stopped changing for a moment.
/// </summary>
public sealed class Debouncer
{
    private readonly DispatcherTimer _timer;
    private readonly TimeSpan _delay;

    public Debouncer(TimeSpan delay, Action action)
    {
        _delay = delay;
        _timer = new DispatcherTimer { Interval = delay };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            action();
        };
    }

    /// <summary>Resets how long it waits, so a burst of changes gives one.</summary>
    public void Trigger()
    {
        Trigger(_delay);
    }

    /// <summary>
    /// Waits out this wait instead of the one it was given, for when what
    /// caught it needs longer than the usual beat.
    /// </summary>
    /// <remarks>Through the dispatcher, so it can be called from any thread.</remarks>
    public void Trigger(TimeSpan delay) =>
        _timer.Dispatcher.BeginInvoke(() =>
        {
            _timer.Stop();
            _timer.Interval = delay;
            _timer.Start();
        });
}
