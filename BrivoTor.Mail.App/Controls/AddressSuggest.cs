using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// The suggestion dropdown under a recipient box.
///
/// An attached property rather than a TextBox subclass so that To, Cc, and
/// Bcc on the compose window can share it by being bound to the same source.
/// </summary>
public static class AddressSuggest
{
    /// <summary>
    /// Passed to the source before addresses already in the box are filtered out, so fewer than
    /// this may be shown.
    /// </summary>
    private const int MaxSuggestions = 8;

    public static readonly DependencyProperty SourceProperty = DependencyProperty.RegisterAttached(
        "Source", typeof(IAddressSuggestions), typeof(AddressSuggest),
        new PropertyMetadata(null, OnSourceChanged));

    public static IAddressSuggestions? GetSource(TextBox box) =>
        (IAddressSuggestions?)box.GetValue(SourceProperty);

    public static void SetSource(TextBox box, IAddressSuggestions? value) =>
        box.SetValue(SourceProperty, value);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only one DropDown per box, however often Source changes. Refresh reads the current
        // Source each time, and a null Source just keeps the list closed.
        if (d is TextBox box && box.GetValue(DropDownProperty) is null)
        {
            box.SetValue(DropDownProperty, new DropDown(box));
        }
    }

    private static readonly DependencyProperty DropDownProperty =
        DependencyProperty.RegisterAttached("DropDown", typeof(DropDown), typeof(AddressSuggest));

    private sealed class DropDown
    {
        private readonly TextBox _box;
        private readonly ListBox _list;

        /// <summary>
        /// A popup rather than an element in the form's own layout — it floats
        /// above the rows beneath the box.
        /// </summary>
        private readonly Popup _popup;

        /// <summary>
        /// Set while this TextBox's own contents are being rewritten, so the
        /// rewrite — which looks exactly like typing to TextBox — doesn't
        /// just bring the drop-down straight back.
        /// </summary>
        private bool _replacing;

        public DropDown(TextBox box)
        {
            _box = box;

            _list = new ListBox
            {
                Focusable = false,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                ItemTemplate = (DataTemplate)box.FindResource("AddressSuggestion")
            };
            // The list and its rows can't take focus, so a click on a row leaves keyboard focus in
            // the box. Otherwise LostKeyboardFocus would close and clear the list before
            // List_MouseUp could accept the row.
            _list.ItemContainerStyle = new Style(typeof(ListBoxItem), (Style?)box.TryFindResource(typeof(ListBoxItem)))
            {
                Setters =
                {
                    new Setter(UIElement.FocusableProperty, false),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
                }
            };
            _list.PreviewMouseLeftButtonUp += List_MouseUp;

            // The forget mark inside each row is a button; its click is
            // handled by Forget_Click.
            _list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Forget_Click));

            _popup = new Popup
            {
                PlacementTarget = box,
                Placement = PlacementMode.Bottom,
                AllowsTransparency = true,
                StaysOpen = true,
                Child = new Border
                {
                    Style = (Style)box.FindResource("AddressSuggestions"),
                    Child = _list
                }
            };

            box.TextChanged += (_, _) => Refresh(asked: false);

            // Placing the cursor inside a recipient asks for suggestions there.
            // Deferred so the caret has already moved to the click point by the
            // time we ask which token it's in.
            box.PreviewMouseLeftButtonUp += (_, _) => box.Dispatcher.BeginInvoke(
                () => Refresh(asked: true), DispatcherPriority.Input);

            box.PreviewKeyDown += Box_PreviewKeyDown;

            box.LostKeyboardFocus += (_, _) => Close();

            // A suggestion list has no business staying open once the window
            // it belongs to has moved or deactivated, or a click has landed
            // elsewhere in it: left behind, the list keeps its own position on
            // screen while the box has moved.
            box.Loaded += (_, _) =>
            {
                if (Window.GetWindow(box) is { } window)
                {
                    window.LocationChanged += (_, _) => Close();
                    window.Deactivated += (_, _) => Close();
                    window.PreviewMouseDown += (_, e) =>
                    {
                        // Clicks on the box or the list leave it open. The box's own mouse-up
                        // handler asks for suggestions again.
                        if (!_box.IsMouseOver && !_list.IsMouseOver) Close();
                    };

                    // Clicks on the window's frame never reach PreviewMouseDown.
                    (PresentationSource.FromVisual(window) as HwndSource)?.AddHook(OwnerHook);
                }
            };
        }

        /// <summary>
        /// Opens on typed text, closes on none — unless a click asks for the
        /// list explicitly.
        /// </summary>
        private void Refresh(bool asked)
        {
            // Text changed while the box isn't focused, for example by a binding, never opens the
            // list.
            if (_replacing || !_box.IsKeyboardFocused || GetSource(_box) is not { } source)
            {
                Close();
                return;
            }

            string token = AddressTokens.TokenAt(_box.Text, _box.CaretIndex).Text;
            if (token.Length == 0 && !asked)
            {
                Close();
                return;
            }

            // Addresses already in this box aren't suggested again.
            HashSet<string> present = new(AddressTokens.Addresses(_box.Text), StringComparer.OrdinalIgnoreCase);

            // A complete "Name <address>" needs no suggestions.
            List<AddressSuggestion> items = token.Contains('<')
                ? []
                : source.Suggest(token, MaxSuggestions)
                    .Where(s => !present.Contains(s.Address))
                    .ToList();
            if (items.Count == 0)
            {
                Close();
                return;
            }

            _list.ItemsSource = items;

            // Nothing has been typed when the list opens on an empty token, so
            // nothing is highlighted.
            _list.SelectedIndex = token.Length == 0 ? -1 : 0;

            ((FrameworkElement)_popup.Child).MinWidth = _box.ActualWidth;
            _popup.IsOpen = true;
        }

        private void Close()
        {
            _popup.IsOpen = false;
            // Cleared on close so that Move, which counts _list.Items, never works on rows from an
            // earlier search.
            _list.ItemsSource = null;
        }

        private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // No suggestion list open: the keys belong to the TextBox.
            if (!_popup.IsOpen || Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Shift)) return;

            switch (e.Key)
            {
                case Key.Down:
                    Move(1);
                    break;
                case Key.Up:
                    Move(-1);
                    break;
                case Key.Escape:
                    Close();
                    break;

                // Shift+Tab keeps moving focus backwards.
                case Key.Tab when Keyboard.Modifiers != ModifierKeys.None:
                    return;

                // Tab and Enter accept the highlighted suggestion; with none
                // highlighted they keep their usual meaning.
                case Key.Tab:
                case Key.Enter:
                    // Returning here leaves e.Handled false, so the TextBox or focus navigation
                    // still sees the key. When the list opens on an empty token nothing is
                    // highlighted, so Enter and Tab there never accept by surprise.
                    if (_list.SelectedItem is not AddressSuggestion picked) return;
                    Accept(picked);
                    break;

                default:
                    return;
            }

            e.Handled = true;
        }

        private void Move(int by)
        {
            int count = _list.Items.Count;
            // Wraps in both directions. With 5 rows, Down from index 4 gives (4 + 1 + 5) % 5 = 0,
            // and Up from 0 gives (0 - 1 + 5) % 5 = 4. Adding count keeps the left side
            // non-negative, because C#'s % keeps the sign of a negative dividend. With nothing
            // highlighted, Down starts at the first row and Up at the last. Count is at least 1
            // here, because Refresh never leaves the popup open on an empty list.
            _list.SelectedIndex = _list.SelectedIndex < 0
                ? (by > 0 ? 0 : count - 1)
                : (_list.SelectedIndex + by + count) % count;
            _list.ScrollIntoView(_list.SelectedItem);
        }

        private void Accept(AddressSuggestion picked)
        {
            (string text, int caret) = AddressTokens.Replace(_box.Text, _box.CaretIndex, picked.ToEmailAddress());

            // TextChanged fires synchronously inside the Text assignment, so the flag has to be up
            // before it. The finally matters because a flag left set would keep every later
            // Refresh closing the list.
            _replacing = true;
            try
            {
                _box.Text = text;
                _box.CaretIndex = caret;
            }
            finally
            {
                _replacing = false;
            }

            Close();
        }

        private void List_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The forget mark is its own button inside the row, handled by
            // Forget_Click — a click on it shouldn't accept the recipient
            // under that row.
            if ((e.OriginalSource as DependencyObject)?.FindAncestor<ButtonBase>() is not null) return;

            if ((e.OriginalSource as DependencyObject)?.FindAncestor<ListBoxItem>()?.DataContext
                is AddressSuggestion picked)
            {
                Accept(picked);
                e.Handled = true;
            }
        }

        private void Forget_Click(object sender, RoutedEventArgs e)
        {
            // Always — the click shouldn't bubble any further than the list.
            e.Handled = true;

            if ((e.OriginalSource as FrameworkElement)?.DataContext is not AddressSuggestion picked
                || !picked.CanForget)
            {
                return;
            }

            // By the stored address, not the text shown in the row.
            if (Dialogs.Show($"Stop suggesting {picked.Address}? You can still type it, and it comes back the next time you send to it.",
                    "Stop suggesting", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)
                == MessageBoxResult.OK)
            {
                GetSource(_box)?.Forget(picked.Address);
            }

            // Whatever the dialog's answer, it took focus away and closed the
            // list, so the list is put back afterwards.
            _box.Dispatcher.BeginInvoke(() =>
            {
                _box.Focus();
                Refresh(asked: true);
            }, DispatcherPriority.Input);
        }

        private nint OwnerHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // Any mouse button pressed on the window's frame.
            switch (msg)
            {
                case 0x00A1 /* WM_NCLBUTTONDOWN */:
                case 0x00A4 /* WM_NCRBUTTONDOWN */:
                case 0x00A7 /* WM_NCMBUTTONDOWN */:
                    Close();
                    break;
            }

            // Returns zero with handled left false, so the window still gets the frame click and
            // can move, resize or close as usual.
            return IntPtr.Zero;
        }
    }
}
