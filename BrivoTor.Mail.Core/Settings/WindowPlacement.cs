namespace BrivoTor.Mail.Core.Settings;

/// <summary>
/// Where the window was when the user last closed it.
/// </summary>
public sealed record WindowPlacement
{
    /// <summary>
    /// Absent on first launch.
    /// </summary>
    public double? Left { get; init; }

    public double? Top { get; init; }

    /// <summary>
    /// Default size when no placement has been saved: 1280 by 800.
    /// </summary>
    public double Width { get; init; } = 1280;

    public double Height { get; init; } = 800;

    public bool Maximized { get; init; }
}
