using System.Collections.Frozen;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Decides Promotions versus Social from the one distinction a header can make.
/// </summary>
public static class MessageCategoryRule
{
    /// <summary>What the fetch has to ask for so the decision can be made.</summary>
    public static readonly IReadOnlyList<string> Headers = ["List-Unsubscribe", "Precedence"];

    /// <summary>
    /// Networks a person connects with, so a bulk notification from one of them
    /// is a social notification rather than a promotion.
    /// </summary>
    /// <remarks>
    /// Domains, not <c>From:</c> substrings — that is spoofable, and
    /// <c>noreply@notfacebook.com</c> is not Facebook.
    /// </remarks>
    static readonly FrozenSet<string> SocialDomains = FrozenSet.ToFrozenSet<string>(
    [
        "facebook.com", "facebookmail.com", "instagram.com", "threads.net",
        "linkedin.com", "twitter.com", "x.com", "pinterest.com", "nextdoor.com",
        "tiktok.com", "snapchat.com", "reddit.com", "redditmail.com",
        "youtube.com", "discord.com", "tumblr.com", "quora.com", "meetup.com",
    ]);

    /// <summary>
    /// Primary when the message carries neither <c>List-Unsubscribe</c> nor
    /// <c>Precedence: bulk</c>; otherwise Social when the sender's base domain
    /// is a known network, and Promotions for the rest.
    /// </summary>
    public static MessageCategory Decide(
        string? fromAddress, string? listUnsubscribe, string? precedence)
    {
        // Any List-Unsubscribe header counts, even an empty one. Precedence must be exactly "bulk"
        // after trimming, in any case, so values such as "list" or "junk" alone leave the message
        // Primary.
        if (listUnsubscribe is null
            && !string.Equals(precedence?.Trim(), "bulk", StringComparison.OrdinalIgnoreCase))
            return MessageCategory.Primary;

        // No sender to be social about means a broadcast list, not a person's
        // network.
        var domain = fromAddress is null ? null : MailDomains.DomainOf(fromAddress);
        // The set uses the default case-sensitive comparer and holds only lowercase entries, so a
        // mixed-case domain would not match. A sender whose domain cannot be read also lands in
        // Promotions.
        return domain is not null && SocialDomains.Contains(MailDomains.BaseDomain(domain))
            ? MessageCategory.Social
            : MessageCategory.Promotions;
    }
}
