namespace BrivoTor.Mail.Core.Mail;

/// <summary>What draft to put back in the editor, and where it was.</summary>
public sealed record DraftSource(long? FolderId = null, uint? UidValidity = null,
                                 uint? ServerUid = null, long? LocalId = null)
{
    /// <summary>
    /// The folder's UidValidity is kept with the uid because an IMAP uid names the same message
    /// only while UIDVALIDITY is unchanged. LocalId stays null.
    /// </summary>
    public static DraftSource OnServer(MailFolder folder, uint uid) =>
        new(folder.Id, folder.UidValidity, uid);

    /// <summary>Just the server half: no <see cref="LocalId"/>.</summary>
    public DraftSource ServerPart => this with { LocalId = null };

    /// <summary>Nothing is known; send as a new message.</summary>
    public static readonly DraftSource None = new();

    // ServerPart is itself a DraftSource, so printing it would never end.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Any positional field added to the record must also be added here, or ToString will leave
        // it out.
        builder.Append($"FolderId = {FolderId}, UidValidity = {UidValidity}, ServerUid = {ServerUid}, LocalId = {LocalId}");
        // Returning true tells the record's ToString that members were written.
        return true;
    }
}

/// <summary>How far a move has got; updated as the server confirms each message.</summary>
public sealed record TransferProgress(int Done, int Total,
                                      IReadOnlyList<MessageSummary> Moved);
