namespace BrivoTor.Mail.App.Services;

/// <summary>An import that couldn't run, with a sentence worth putting in front of the user.</summary>
public sealed class OutlookImportException : Exception
{
    /// <summary>
    /// The message reaches the user as it stands, so phrase it for them.
    /// </summary>
    public OutlookImportException(string message) : base(message) { }
}
