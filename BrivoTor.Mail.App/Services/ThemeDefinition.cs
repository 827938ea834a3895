using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// One complete look for the interface: an id to save, a face to show, and the window theme that
/// goes with it. An entry may also name a palette or carry a custom look.
/// </summary>
public sealed record ThemeDefinition(string Id, string Name, System.Windows.ThemeMode Mode, string? Palette = null, CustomLook? Look = null);
