namespace BrivoTor.Mail.Core.Sync;

/// <summary>How one queued change turned out once it actually ran against the server.</summary>
public sealed record ChangeOutcome(
    long OpId,
    bool Applied,
    uint TargetUidValidity,
    IReadOnlyList<(uint OldUid, uint NewUid)> Moved)
{
    /// <summary>
    /// Not applied, so HasMap is always false.
    /// </summary>
    public static ChangeOutcome Dropped(long opId) => new(opId, false, 0, []);
    /// <summary>
    /// Applied, but zero validity and no pairs keep HasMap false.
    /// </summary>
    public static ChangeOutcome Done(long opId) => new(opId, true, 0, []);

    /// <summary>True when the server reported where a moved message landed.</summary>
    public bool HasMap => Applied && TargetUidValidity != 0 && Moved.Count > 0;
}
