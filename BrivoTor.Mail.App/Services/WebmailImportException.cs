/*
 * Exception whose message goes to the base class, with a Refused flag defaulting to false.
 */
namespace BrivoTor.Mail.App.Services;

public sealed class WebmailImportException(string message, bool refused = false) : Exception(message)
{
    public bool Refused { get; } = refused;
}
