namespace BrivoTor.Mail.Core.Updates;

/// <summary>How an update check ended. Ok is the default: a check that completed.</summary>
public enum CheckOutcome { Ok, Failed, Skipped }
