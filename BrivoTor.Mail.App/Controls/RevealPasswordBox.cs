using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// A <see cref="PasswordBox"/> with an eye button that shows the password as plain text.
/// The button sits on the right edge inside the field, and the box pads itself for it.
/// <see cref="Password"/> is the source. Changes from either copy are raised as this
/// control's own bubbling <see cref="PasswordChanged"/>.
/// </summary>
public sealed class RevealPasswordBox : UserControl
{
    private const string ShowGlyph = "\uE7B3", HideGlyph = "\uED1A";
    private const double ButtonRoom = 30;
    /// <summary>
    /// PasswordBox has no public way to place the caret, so its non-public Select(start, length) is
    /// looked up once. If it is not found, the caret stays wherever focus puts it.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? SelectPassword =
        typeof(PasswordBox).GetMethod("Select", System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic, [typeof(int), typeof(int)]);

    /// <summary>
    /// Bubbles so that handlers on any ancestor see changes from either copy.
    /// </summary>
    public static readonly RoutedEvent PasswordChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(PasswordChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RevealPasswordBox));

    private readonly PasswordBox _hidden = new();
    private readonly TextBox _shown = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Not focusable, so a click on the eye leaves keyboard focus in the field.
    /// </summary>
    private readonly Button _eye = new()
    {
        Focusable = false, HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(0, 3, 3, 3),
        Padding = new Thickness(7, 0, 7, 0),
        MinHeight = 0, MinWidth = 0, Cursor = Cursors.Arrow
    };
    private bool _syncing;     // one copy mirrors another, so the second copy's event must not copy back
    private bool _padded;      // exactly once, or every load pads a little more

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    public RevealPasswordBox()
    {
        IsTabStop = false;                // the two copies are the tab stops
        Focusable = false;
        _eye.SetResourceReference(StyleProperty, "IconButton");
        _eye.Click += (_, _) => SetRevealed(_shown.Visibility != Visibility.Visible);
        UpdateEye(false);
        _hidden.PasswordChanged += (_, e) =>
        {
            e.Handled = true;      // re-raised below as the wrapper's own
            if (_syncing) return;
            // Setting the text raises TextChanged at once. The guard stops it copying back, so one
            // edit raises exactly one PasswordChanged.
            Sync(() => _shown.Text = _hidden.Password);
            RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
        };
        _shown.TextChanged += (_, _) =>
        {
            if (_syncing) return;
            Sync(() => _hidden.Password = _shown.Text);
            RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
        };
        Loaded += (_, _) =>
        {
            if (_padded) return;
            _padded = true;
            foreach (var box in new Control[] { _hidden, _shown })
            {
                var p = box.Padding;
                box.Padding = new Thickness(p.Left, p.Top, p.Right + ButtonRoom, p.Bottom);
            }
        };
        // All three share one cell. The eye is added last so it draws on top of both boxes.
        var grid = new Grid();
        grid.Children.Add(_hidden);
        grid.Children.Add(_shown);
        grid.Children.Add(_eye);
        Content = grid;
    }

    public string Password
    {
        get => _hidden.Password;
        // Goes through the hidden copy, whose handler mirrors the value and raises
        // PasswordChanged.
        set => _hidden.Password = value;
    }

    /// <summary>
    /// Empties the field and hides the plain-text copy.
    /// </summary>
    public void Clear()
    {
        Password = "";
        SetRevealed(false);
    }

    private void SetRevealed(bool revealed)
    {
        // Asking for the current state does nothing, so focus is not moved.
        if ((_shown.Visibility == Visibility.Visible) == revealed) return;
        // Read before the swap, because collapsing the focused copy drops its focus.
        var wasFocused = IsKeyboardFocusWithin;
        _shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        _hidden.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        UpdateEye(revealed);
        // Focus follows the swap only when the box had it or the eye was clicked.
        if (!wasFocused && !_eye.IsMouseOver) return;
        if (revealed)
        {
            _shown.Focus();
            _shown.CaretIndex = _shown.Text.Length;           // focusing it cannot say where the hidden copy left off
        }
        else
        {
            _hidden.Focus();
            // Start at the end with length 0 puts the caret after the last character, with nothing
            // selected.
            SelectPassword?.Invoke(_hidden, [_hidden.Password.Length, 0]);
        }
    }

    private void UpdateEye(bool revealed)
    {
        var tip = revealed ? "Hide password" : "Show password";
        _eye.Content = revealed ? HideGlyph : ShowGlyph;     // the glyph for what the button will do next
        _eye.ToolTip = tip;
        AutomationProperties.SetName(_eye, tip);
    }

    private void Sync(Action copy)
    {
        _syncing = true;
        // The finally block resets the flag even if the copy throws. Otherwise later edits would
        // never be mirrored.
        try { copy(); } finally { _syncing = false; }
    }
}
