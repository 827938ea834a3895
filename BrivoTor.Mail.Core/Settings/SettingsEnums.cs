namespace BrivoTor.Mail.Core.Settings;

// All of these are stored by name in the settings documents.

public enum TextSize { Medium, Large, Larger, Largest }

/// <summary>
/// All of these are read back by member name, so renaming a member loses the saved choice.
/// Reordering or adding members does not.
/// </summary>
public enum UpdateMode { AutoInstall, Notify, ManualOnly, None }

public enum ReadingPanePosition { Right, Bottom, Off, FullPage }

public enum MessageGrouping { None, Date, Sender }

/// <summary>Pinned messages: in a section of their own at the top, or where they fall.</summary>
public enum PinnedPlacement { Top, InPlace }

/// <summary>
/// The message list: stacked rows, columns, or classic (columns when the list is wide,
/// stacked with preview lines when it is narrow).
/// </summary>
public enum ListLayout { Classic, Stacked, Columns }

public enum Density { Compact, Normal, Roomy }

/// <summary>The buttons a row shows on hover.</summary>
public enum MessageAction { Pin, Flag, Remind, ToggleRead, Delete }

/// <summary>The cells of a row in the columns layout.</summary>
public enum MessageColumn { Status, Correspondent, Recipients, Subject, Date, Size }

/// <summary>
/// The new() constraint on Load and Save means every settings type must have a parameterless
/// constructor.
/// </summary>
public interface ISettingsStore
{
    T Load<T>(SettingKey<T> key) where T : new();
    void Save<T>(SettingKey<T> key, T value) where T : new();
}
