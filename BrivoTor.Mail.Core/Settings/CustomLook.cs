namespace BrivoTor.Mail.Core.Settings;

/// <summary>A user-named bundle of colors.</summary>
public sealed record CustomLook(
    string Id,
    string Name,
    uint Background,
    uint Text,
    uint Highlight);
