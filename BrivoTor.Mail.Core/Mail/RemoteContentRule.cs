/*  RemoteContentRule — what both quote lines say about a message's images,
 *  and what the pane does: the same answer, not two opinions.
 */
using System;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.Core.Mail;

public static class RemoteContentRule
{
    public static bool Allows( bool loadAll, IRemoteContentStore store,
        string account, MessageSummary message, MessageContent content)
    {
        // A per-message allowance or the load-all setting wins without any authentication check.
        if (loadAll || store.IsAllowed(account, MessageKey.Of(message))) return true;
        // The sender allow-list is used only after DMARC passes, because an unauthenticated From
        // could name anyone.
        if (!content.Authentication.DmarcPassed) return false;
        var sender = Sender(content);
        return sender is not null && store.IsSenderAllowed(account, sender);
    }

    /// <summary>The one sender a message may be trusted for: a message
    /// with none, or more than one, is not *from somebody*, and gets no
    /// sender to allow its images by.</summary>
    public static string? Sender(MessageContent content) =>
        content.From is [var from] ? from.Address.ToLowerInvariant() : null;
}
