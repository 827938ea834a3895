using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.Updates;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>How the window looks, read and written straight through to the saved preferences.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ViewState _view;
    private readonly AppearanceState _appearance;
    private readonly UsageReporter _usage;
    private readonly Func<TextPromptDialog> _prompts;
    // The order of these never changes - only which of them are on - so only the on/off states are pushed.
    [ObservableProperty]
    public partial ChoiceList<MessageAction>? HoverButtons { get; private set; }
    [ObservableProperty]
    public partial ChoiceList<MessageColumn>? Columns { get; private set; }
    /// <summary>The preset choices: the built-ins, then a custom look added on top of one of them (Appearance's "Theme").</summary>
    [ObservableProperty]
    public partial IReadOnlyList<Option<string>>? ThemeChoices { get; private set; }
    /// <summary>
    /// Neither the update nor the appearance handler is removed, so they live as long as the
    /// services do.
    /// </summary>
    public SettingsViewModel(ViewState view, AppearanceState appearance, UpdateService updates,
        UsageReporter usage, SettingsSyncService sync, Func<TextPromptDialog> prompts, DefaultMailApp defaultMailApp)
    {
        _view = view; _appearance = appearance; _usage = usage; _prompts = prompts;
        Updates = updates;
        Sync = sync;
        DefaultMailApp = defaultMailApp;
        BuildLists();
        BuildThemes();
        // Anything that changes the preferences elsewhere - including undo, and the per-person file binding in once it arrives.
        view.PropertyChanged += (_, _) => NotifyAll(nameof(Preset), nameof(Theme), nameof(Layout), nameof(PreviewLines),
            nameof(PreviewApplies), nameof(Density), nameof(Pinned), nameof(ReadingPane), nameof(ConfirmHoverDelete), nameof(TaskbarBadge),
            nameof(NewMailNotification), nameof(NewMailSound), nameof(Checkboxes), nameof(ActionBar), nameof(PageSize),
            nameof(AlwaysLoadPictures), nameof(InboxTabs), nameof(FlagColumn), nameof(UsageExample));
        // The lists hold their own on/off states, so they are rebuilt when such a change leaves them showing others.
        view.PropertyChanged += (_, _) =>
        {
            // Toggling in a list writes settings that already match it, so the list isn't rebuilt
            // under the person's click. Only outside changes rebuild it.
            if (!On(HoverButtons).SequenceEqual(view.Settings.HoverActions)
                || !On(Columns).SequenceEqual(view.Settings.Columns.Select(c => c.Column))) BuildLists();
        };
        // Everything a custom look's colors and size drive refreshes together: the preview, the contrast note, the list sizes.
        appearance.PropertyChanged += (_, _) =>
        {
            BuildThemes();
            NotifyAll(nameof(Theme), nameof(IsLook), nameof(Background), nameof(Text), nameof(Highlight), nameof(HardToRead), nameof(TextSize), nameof(UsageExample));
        };
        updates.PropertyChanged += OnUpdatesChanged;
    }
    public UpdateService Updates { get; }
    /// <summary>The report behind the usage-reporting switch, describing this device and install - so the toggle can show it.</summary>
    public UsageReport? UsageExample => _usage.Current();
    public SettingsSyncService Sync { get; }
    public DefaultMailApp DefaultMailApp { get; }
    private void BuildLists()
    {
        HoverButtons = new ChoiceList<MessageAction>(
        [
            (MessageAction.Pin, "Pin"),
            (MessageAction.Flag, "Flag"),
            (MessageAction.Remind, "Remind me"),
            (MessageAction.ToggleRead, "Mark read / unread"),
            (MessageAction.Delete, "Delete"),
        ], _view.Settings.HoverActions, chosen => Update(s => s with { HoverActions = chosen }));
        // Every column is offered. Status gets its own label and the rest take the shell's column
        // names.
        Columns = new ChoiceList<MessageColumn>(
            Enum.GetValues<MessageColumn>().Select(c => (c, c == MessageColumn.Status ? "Status icons" : ShellWindow.ColumnName(c))),
            _view.Settings.Columns.Select(c => c.Column).ToList(), chosen =>
            {
                // Columns that stay on keep their width. A newly shown one takes the default
                // layout's width, or 120 when the defaults don't list it. For example, turning a
                // column back on drops its old custom width.
                var widths = _view.Settings.Columns.ToDictionary(c => c.Column, c => c.Width);
                Update(s => s with
                {
                    Columns = [.. chosen.Select(c => new ColumnSetting(c,
                        widths.GetValueOrDefault(c, DefaultWidths.GetValueOrDefault(c, 120))))],
                });
            });
    }
    /// <summary>
    /// Built once from a fresh ViewSettings, so it holds the default widths, not the current ones.
    /// </summary>
    private static readonly IReadOnlyDictionary<MessageColumn, double> DefaultWidths =
        new ViewSettings().Columns.ToDictionary(c => c.Column, c => c.Width);
    private void BuildThemes()
    {
        var choices = Themes.All.Select(t => new Option<string>(t.Id, t.Name))
            .Concat(_appearance.Settings.Looks.Select(l => new Option<string>(l.Id, l.Name))).ToList();
        // The list is only replaced when its contents differ, so most appearance changes raise no
        // ThemeChoices change.
        if (ThemeChoices is null || !ThemeChoices.SequenceEqual(choices)) ThemeChoices = choices;
    }
    // What the selector shows: a preset the person is on, or a name, or nothing while they're on a switch's own combination.
    public string? Preset { get => _view.Settings.Preset;
        set
        {
            // Null, the current preset, and ids Presets.Find doesn't know are ignored.
            if (value is not null && value != _view.Settings.Preset && Presets.Find(value) is { } preset)
            {
                // A preset moves the switches - and, with it, the colors - and writes one preference file once the moves are done.
                Update(s => preset.Apply(s with { Preset = value }));
                BuildLists(); // the lists show which switches are on, so they have to follow a preset onto its own switches
                // The colors follow the same: a custom look is a preset-shaped bundle, so picking one applies it now,
                // not the next time the person changes a switch.
                _appearance.Update(a => a with { Theme = preset.Theme });
            }
        } }
    /// <summary>
    /// Reports the resolved theme's id, which can differ from the stored _appearance.Theme.
    /// </summary>
    public string? Theme { get => Themes.Resolve(_appearance.Theme, _appearance.Settings).Id;
        set { if (value is not null && value != _appearance.Theme) _appearance.Update(a => a with { Theme = value }); } }
    // The editor for custom looks: what is on screen now (a look's colors, or - for a built-in - its palette), and four
    // actions on it. Changing any of the three colors of a built-in's look forks it into a new look first, so a built-in
    // stays exactly what it was; changing one of a custom look's edits it. The workbench and the message both follow:
    // every change publishes through AppearanceState, and that is what loads the look's size on the switch as well.
    public bool IsLook => CurrentLook is not null;
    private CustomLook? CurrentLook => _appearance.Settings.Look(_appearance.Theme);
    public Color Background { get => Current().Item1; set => ChangeColor(value, (l, c) => l with { Background = c }); }
    public Color Text { get => Current().Item2; set => ChangeColor(value, (l, c) => l with { Text = c }); }
    public Color Highlight { get => Current().Item3; set => ChangeColor(value, (l, c) => l with { Highlight = c }); }
    /// <summary>Whether the current colors fail the accessibility minimum for text — a heads-up, not a block.</summary>
    public bool HardToRead => LookPalette.Contrast(Rgb(Background), Rgb(Text)) < 4.5;
    public TextSize TextSize { get => _appearance.Settings.TextSize; set => _appearance.Update(a => a with { TextSize = value }); }
    private (Color, Color, Color) Current()
    {
        var look = CurrentLook;
        // A built-in has no look, so its colors come from the palette on screen now.
        var (bg, text, accent) = look is not null ? (look.Background, look.Text, look.Highlight) : Themes.CurrentColors();
        return (ColorOf(bg), ColorOf(text), ColorOf(accent));
    }
    private void ChangeColor(Color color, Func<CustomLook, uint, CustomLook> set)
    {
        var look = CurrentLook ?? NewLookFromCurrent(); // changing a built-in's color forks a look first, so it stays as it was
        var changed = set(look, Rgb(color));
        // An unchanged color writes nothing. A forked look is only stored when a color really
        // changed.
        if (changed == look) return;
        // Stores the look and selects it in one appearance update.
        _appearance.Update(a => a.With(changed) with { Theme = changed.Id });
    }
    /// <summary>A new look holding where the colors and size are now: every custom look is a preset-shaped bundle, so
    /// it takes all three and sets none back to a default - the line it was forked from is recorded once it's saved.</summary>
    private CustomLook NewLookFromCurrent()
    {
        var (background, text, highlight) = Themes.CurrentColors();
        // The id is a GUID in "N" form, 32 hex digits with no hyphens. The name comes from
        // NextLookName.
        return new CustomLook(Guid.NewGuid().ToString("N"), _appearance.Settings.NextLookName(), background, text, highlight);
    }
    [RelayCommand]
    private void NewLook()
    {
        var look = NewLookFromCurrent(); // exactly what's on screen now, so there's also nothing to lose
        _appearance.Update(a => a.With(look) with { Theme = look.Id });
    }
    [RelayCommand]
    private void RenameLook()
    {
        if (CurrentLook is not { } look) return;
        var dialog = _prompts(); dialog.Owner = Dialogs.ActiveWindow();
        // Another look with the same name, ignoring case, is refused. The look's own name is
        // exempt, so a change of case alone is allowed.
        var name = dialog.Ask("Rename look", "Name", look.Name, "Rename", text =>
            _appearance.Settings.Looks.Any(l => l.Id != look.Id && string.Equals(l.Name, text, StringComparison.OrdinalIgnoreCase))
                ? "You already have a look with that name." : null);
        // The id stays the same, so the look stays selected.
        if (name is not null && name != look.Name) _appearance.Update(a => a.With(look with { Name = name }));
    }
    [RelayCommand]
    private void DeleteLook()
    {
        if (CurrentLook is not { } look) return;
        if (Dialogs.Show($"Delete the look \"{look.Name}\"? Its colors can't be brought back.", "Delete look",
            MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        // After a delete the default theme is selected.
        _appearance.Update(a => a.Without(look.Id) with { Theme = Themes.Default.Id });
    }
    public ListLayout Layout { get => _view.Settings.Layout; set => Update(s => s with { Layout = value }); }
    /// <summary>A preview under a sender-and-subject line is what it adds; the columns don't have room for one.</summary>
    public bool PreviewApplies => Layout != ListLayout.Columns;
    public int PreviewLines { get => _view.Settings.PreviewLines; set => Update(s => s with { PreviewLines = value }); }
    public Density Density { get => _view.Settings.Density; set => Update(s => s with { Density = value }); }
    public PinnedPlacement Pinned { get => _view.Settings.Pinned; set => Update(s => s with { Pinned = value }); }
    public ReadingPanePosition ReadingPane { get => _view.Settings.ReadingPane; set => Update(s => s with { ReadingPane = value }); }
    public bool ConfirmHoverDelete { get => _view.Settings.ConfirmHoverDelete; set => Update(s => s with { ConfirmHoverDelete = value }); }
    public bool Checkboxes { get => _view.Settings.Checkboxes; set => Update(s => s with { Checkboxes = value }); }
    public bool FlagColumn { get => _view.Settings.FlagColumn; set => Update(s => s with { FlagColumn = value }); }
    public bool ActionBar { get => _view.Settings.ActionBar; set => Update(s => s with { ActionBar = value }); }
    public int PageSize { get => _view.Settings.PageSize; set => Update(s => s with { PageSize = value }); }
    public bool TaskbarBadge { get => _view.Settings.TaskbarBadge; set => Update(s => s with { TaskbarBadge = value }); }
    public bool NewMailNotification { get => _view.Settings.NewMailNotification; set => Update(s => s with { NewMailNotification = value }); }
    public bool NewMailSound { get => _view.Settings.NewMailSound; set => Update(s => s with { NewMailSound = value }); }
    public bool AlwaysLoadPictures { get => _view.Settings.AlwaysLoadPictures; set => Update(s => s with { AlwaysLoadPictures = value }); }
    public bool InboxTabs { get => _view.Settings.InboxTabs; set => Update(s => s with { InboxTabs = value }); }
    public bool UpdatesAutomatic { get => Updates.Mode == UpdateMode.AutoInstall; set => SetMode(UpdateMode.AutoInstall, value); }
    public bool UpdatesNotify { get => Updates.Mode == UpdateMode.Notify; set => SetMode(UpdateMode.Notify, value); }
    public bool UpdatesManual { get => Updates.Mode == UpdateMode.ManualOnly; set => SetMode(UpdateMode.ManualOnly, value); }
    // RadioButtons send `true` for the winner and `false` for the rest - ignore the `false`s, or the three become "turn every one off".
    private void SetMode(UpdateMode mode, bool chosen) { if (chosen) Updates.Mode = mode; }
    private void OnUpdatesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A mode change also re-reads UsageExample.
        if (e.PropertyName == nameof(UpdateService.Mode)) NotifyAll(nameof(UpdatesAutomatic), nameof(UpdatesNotify), nameof(UpdatesManual), nameof(UsageExample));
    }
    [RelayCommand]
    private void Reset()
    {
        // Replaces every view preference at once. BuildLists runs here directly, not only through
        // the change handler.
        _view.Settings = new ViewSettings();
        BuildLists();
        // Resetting also puts the look and the text size back to their defaults.
        _appearance.Update(a => a with { Theme = Themes.Default.Id, TextSize = new AppearanceSettings().TextSize });
    }
    private void Update(Func<ViewSettings, ViewSettings> change) => _view.Settings = change(_view.Settings);
    /// <summary>
    /// Each channel is cast to a byte for WPF's color.
    /// </summary>
    private static Color ColorOf(uint rgb) => Color.FromRgb((byte)LookPalette.R(rgb), (byte)LookPalette.G(rgb), (byte)LookPalette.B(rgb));
    private static uint Rgb(Color c) => LookPalette.Pack(c.R, c.G, c.B);
    private void NotifyAll(params string?[] names) { foreach (var n in names) OnPropertyChanged(n); }
    private static IEnumerable<T> On<T>(ChoiceList<T>? list) => list?.Items.Where(i => i.IsOn).Select(i => i.Value) ?? [];
    public static IReadOnlyList<Option<string>> PresetChoices { get; } = Presets.All.Select(p => new Option<string>(p.Id, p.Name)).ToList();
    /// <summary>The text-size choices.</summary>
    public static IReadOnlyList<Option<TextSize>> TextSizeChoices { get; } =
    [
        new(TextSize.Medium, "Normal"),
        new(TextSize.Large, "Large"),
        new(TextSize.Larger, "Larger"),
        new(TextSize.Largest, "Largest"),
    ];
    public static IReadOnlyList<Option<ListLayout>> Layouts { get; } =
    [
        new(ListLayout.Stacked, "Stacked (sender, subject, preview)"),
        new(ListLayout.Columns, "Columns"),
        new(ListLayout.Classic, "Automatic (columns when wide)"),
    ];
    /// <summary>
    /// 0 means no preview line.
    /// </summary>
    public static IReadOnlyList<Option<int>> PreviewLineChoices { get; } = [new(0, "None"), new(1, "1 line"), new(2, "2 lines"), new(3, "3 lines")];
    public static IReadOnlyList<Option<Density>> Densities { get; } = [new(Density.Compact, "Compact"), new(Density.Normal, "Normal"), new(Density.Roomy, "Roomy")];
    public static IReadOnlyList<Option<PinnedPlacement>> PinnedChoices { get; } =
        [new(PinnedPlacement.Top, "In a section at the top"), new(PinnedPlacement.InPlace, "In place, with a pin")];
    /// <summary>
    /// 0 means no pages and continuous scrolling.
    /// </summary>
    public static IReadOnlyList<Option<int>> PageSizeChoices { get; } =
        [new(0, "Scroll continuously"), new(15, "15"), new(25, "25"), new(50, "50"), new(100, "100"), new(200, "200")];
    public static IReadOnlyList<Option<ReadingPanePosition>> ReadingPaneChoices { get; } =
        [new(ReadingPanePosition.Right, "Right"), new(ReadingPanePosition.Bottom, "Bottom"), new(ReadingPanePosition.Off, "Off"),
         new(ReadingPanePosition.FullPage, "Full page (the message replaces the list)")];
}
