namespace BrivoTor.Mail.Core.Settings;

/// <summary>
/// Offered starts false on a new instance, so the question is still due.
/// </summary>
public sealed record DefaultMailAppSettings
{
    /// <see langword="true" /> once the user has been asked whether Marrow
    /// should be the default mail and calendar app. Asked exactly once;
    /// whatever they answered, the question is not repeated.
    public bool Offered { get; init; }
}
