namespace BrivoTor.Mail.Core.Mail;

/// <summary>How a message's subject is shown.</summary>
public static class Subjects
{
    /// <summary>
    /// This text replaces a null, empty or whitespace-only subject on display only. The stored
    /// subject is left as it is.
    /// </summary>
    public const string None = "(no subject)";

    /// <summary>What to show: a blank or missing subject written out, so a blank space never reads as a layout fault.</summary>
    public static string Display(string? subject) =>
        string.IsNullOrWhiteSpace(subject) ? None : subject!;
}
