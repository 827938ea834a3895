namespace BrivoTor.Mail.Core.Sync;

/// <summary>
/// Why an account could not connect the last time it was tried: a short
/// message and its details.
/// </summary>
public sealed record AccountProblem(string Message, string Details);
