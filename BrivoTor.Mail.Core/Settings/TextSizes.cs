namespace BrivoTor.Mail.Core.Settings;

/// <summary>How each <see cref="TextSize"/> bends the reader's text.</summary>
public static class TextSizes
{
    /// <summary>
    /// The reader's share of that scale — Medium is the comfortable default, the rest open up.
    /// A factor only; the platform turns it into glyph sizes and line spacing.
    /// </summary>
    public static double Scale(TextSize size) => size switch
    {
        TextSize.Large => 1.15,
        TextSize.Larger => 1.30,
        TextSize.Largest => 1.50,
        _ => 1.0,
    };
}
