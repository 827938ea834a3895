/*
 * An immutable record holding two integer counts, each starting at zero.
 */
namespace BrivoTor.Mail.Core.Settings;

public sealed record HealthSettings
{
    public int BadExits { get; init; }

    public int Errors { get; init; }
}
