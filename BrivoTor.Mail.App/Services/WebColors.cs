using System.Buffers.Text;
using System.Collections.Frozen;
using System.Windows;
using System.Windows.Media;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The theme's text and background, for rendering other people's email: those messages carry
/// their own colours, which look nothing like the app around them, and there is no universal
/// way to adapt them.
/// </summary>
public sealed record WebColors(Color Background, Color Text, Color Link, bool IsDark, bool UseBackground)
{
    /// <summary>"#rrggbb".</summary>
    public static string Css(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
}
