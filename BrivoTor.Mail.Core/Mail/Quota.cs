namespace BrivoTor.Mail.Core.Mail;

/// <summary>How close a room is to full, for picking the indicator's colour.</summary>
// Declared from least to most alarming so the fuller of two rooms is a max().
public enum QuotaLevel { Ok, Warning, Full }

/// <summary>One limit on the room in an account's mailbox.</summary>
public sealed record QuotaUse(long Used, long Limit)
{
    /// <summary>How much of it is in use, rounded; an unlimited count reads as full.</summary>
    public int Percent => Limit > 0
        ? (int)Math.Min(100, Math.Round(Used * 100.0 / Limit)) : 100;

    /// <summary>The colour the indicator suggests it wants.</summary>
    public QuotaLevel Level => Percent switch
    {
        >= 95 => QuotaLevel.Full,
        >= 80 => QuotaLevel.Warning,
        _ => QuotaLevel.Ok,
    };
}

/// <summary>
/// The room left in an account's mailbox, if the server reports one (RFC 9208).
/// The indicator shows the fuller of the two unless a roaming setting prefers
/// one, so both limits are kept rather than only the worse.
/// </summary>
public sealed record MailboxQuota(QuotaUse? Storage, QuotaUse? Messages)
{
    /// <summary>The room the server will run out of first.</summary>
    public QuotaUse? Fullest =>
        Storage is null ? Messages
        : Messages is null ? Storage
        : Messages.Percent > Storage.Percent ? Messages : Storage;
}
