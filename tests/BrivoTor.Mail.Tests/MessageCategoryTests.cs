/*
 * Checks how MessageCategoryRule.Decide sorts mail by its sender, List-Unsubscribe and Precedence
 * values.
 */
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class MessageCategoryTests
{
    /// <summary>
    /// Precedence list stays primary while bulk, trimmed and in any case, is promotions;
    /// unsubscribable mail is social only from a known network's domain, not a lookalike or a
    /// missing sender.
    /// </summary>
    [Theory]
    [InlineData("friend@example.com", null, "list", MessageCategory.Primary)]
    [InlineData("deals@shop.com", null, " Bulk ", MessageCategory.Promotions)]
    [InlineData("notification@mail.facebookmail.com", "<https://facebook.com/u>", null, MessageCategory.Social)]
    [InlineData("noreply@notfacebook.com", "<mailto:u@notfacebook.com>", null, MessageCategory.Promotions)]
    [InlineData(null, "<mailto:u@x.com>", null, MessageCategory.Promotions)]
    public void Bulk_mail_is_social_only_from_a_known_networks_domain(string? from, string? unsubscribe, string? precedence, MessageCategory expected) =>
        Assert.Equal(expected, MessageCategoryRule.Decide(from, unsubscribe, precedence));
}
