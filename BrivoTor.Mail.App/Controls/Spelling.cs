using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// Spell check for a plain text box: a context menu with suggestions for the word
/// under the mouse or the caret, Ignore All, and the editing commands. Off by default.
/// </summary>
public static class Spelling
{
    /// <summary>
    /// Defaults to false, so a box gets neither spell checking nor the custom menu until this is
    /// set.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(Spelling),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(TextBox box) => (bool)box.GetValue(EnabledProperty);

    public static void SetEnabled(TextBox box, bool value) => box.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        var on = (bool)e.NewValue;
        SpellCheck.SetIsEnabled(box, on);
        // An empty menu replaces the box's own. OnOpening refills it on every opening, and turning
        // the property off sets it to null.
        box.ContextMenu = on ? new ContextMenu() : null;
        // Removing the handler first keeps at most one subscription, however often the value
        // flips. Removing one that isn't attached does nothing.
        box.ContextMenuOpening -= OnOpening;
        if (on) box.ContextMenuOpening += OnOpening;
    }

    private static void OnOpening(object sender, ContextMenuEventArgs e)
    {
        var box = (TextBox)sender;
        var items = box.ContextMenu!.Items;
        // Cleared each time so suggestions for an earlier word never stay in the menu.
        items.Clear();
        // From the keyboard the menu opens without a cursor position, so the word at the caret is used.
        var atMouse = e.CursorLeft >= 0;
        // With snapToText false this returns -1 when the mouse isn't over a character, which the
        // next line treats as "no spelling error".
        var index = atMouse ? box.GetCharacterIndexFromPoint(Mouse.GetPosition(box), false) : box.CaretIndex;
        var error = index >= 0 ? box.GetSpellingError(index) : null;
        if (error != null)
        {
            var any = false;
            foreach (var suggestion in error.Suggestions)
            {
                any = true;
                items.Add(new MenuItem
                {
                    Header = suggestion, FontWeight = FontWeights.SemiBold,
                    Command = EditingCommands.CorrectSpellingError, CommandParameter = suggestion,
                    CommandTarget = box
                });
            }
            // A misspelled word can have no suggestions. The disabled entry still shows that the
            // word was flagged.
            if (!any) items.Add(new MenuItem { Header = "No suggestions", IsEnabled = false });
            items.Add(new MenuItem
            {
                Header = "Ignore All", Command = EditingCommands.IgnoreSpellingError,
                CommandTarget = box
            });
            items.Add(new Separator());
            // Moving the caret inserts the correction where the offer was made
            if (atMouse) box.CaretIndex = index;
        }
        // With no Header set, each item takes its text from its command. CommandTarget sends the
        // command to this box rather than to whatever holds focus.
        items.Add(new MenuItem
        {
            Command = ApplicationCommands.Cut, CommandTarget = box
        });
        items.Add(new MenuItem
        {
            Command = ApplicationCommands.Copy, CommandTarget = box
        });
        items.Add(new MenuItem
        {
            Command = ApplicationCommands.Paste, CommandTarget = box
        });
    }
}
