using System.Windows;
using System.Windows.Controls;
using BrivoTor.Mail.App.Views;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Opens the People window, creating it on first use and keeping it over the main window afterwards.
/// </summary>
public sealed class PeopleOpener
{
    private readonly Func<PeopleWindow> _windows;
    private PeopleWindow? _window;

    public PeopleOpener(Func<PeopleWindow> windows)
    {
        _windows = windows;
    }

    /// <summary>Opens the window, or brings it to the front if it's already open.</summary>
    public void Open()
    {
        Window();
    }

    /// <summary>"Save as contact…" - shows the window with a draft for a new contact.</summary>
    public void AddNew(string name, string address)
    {
        Window().ShowNew(name, address);
    }

    /// <summary>Opens the window and selects one contact.</summary>
    public void Open(string contactId)
    {
        // Window() shows or activates the window first, so the selection lands in a window already
        // on screen.
        Window().Select(contactId);
    }

    private PeopleWindow Window()
    {
        if (_window is null)
        {
            _window = _windows();
            _window.Owner = Application.Current.MainWindow;
            // A closed WPF window can't be shown again, so forgetting it here makes the next call
            // build a fresh one.
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }
        else
        {
            _window.Activate();
        }
        return _window;
    }
}
