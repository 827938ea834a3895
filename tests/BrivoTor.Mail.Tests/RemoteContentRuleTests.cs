/*
 * Tests how RemoteContentRule decides whether remote pictures in a message may load. The Allowed
 * stub answers from fixed key and sender lists for the account acc only and ignores changes, and
 * Content builds a message with given From addresses and an optional DMARC check.
 */
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class RemoteContentRuleTests
{
    // The rule's inputs only: which message keys and senders this account allows.
    private sealed class Allowed(string[] keys, string[] senders) : IRemoteContentStore
    {
        public bool IsAllowed(string accountId, string messageKey) => accountId == "acc" && keys.Contains(messageKey);
        public bool IsSenderAllowed(string accountId, string address) => accountId == "acc" && senders.Contains(address);
        public void Allow(string accountId, string messageKey) { }
        public void AllowSender(string accountId, string address) { }
        public void RemoveAccount(string accountId) { }
    }

    private static readonly MessageSummary Summary =
        new(1, 1, 1, "<m@x>", "Hi", null, "bob@y.com", "", DateTimeOffset.UnixEpoch, 1, MessageFlags.None, false, null);

    private static MessageContent Content(string? dmarc, params string[] from) =>
        new("Hi", [.. from.Select(a => new EmailAddress("", a))], [], [], [], [], DateTimeOffset.UnixEpoch, "<img>", "",
            new Dictionary<string, InlineImage>(), [], "<m@x>", [], true,
            new(null, null, null, dmarc is null ? null : new AuthCheck(dmarc, "y.com", "")));

    [Theory]
    [InlineData(true, "", "", null, true)]
    [InlineData(false, "<m@x>", "", null, true)]
    [InlineData(false, "", "bob@y.com", "pass", true)]
    [InlineData(false, "", "bob@y.com", "fail", false)]
    [InlineData(false, "", "", "pass", false)]
    public void Pictures_load_for_everything_this_message_or_a_trusted_sender_that_passed_dmarc(
        bool loadAll, string key, string sender, string? dmarc, bool allowed) =>
        Assert.Equal(allowed, RemoteContentRule.Allows(loadAll, new Allowed([key], [sender]), "acc", Summary, Content(dmarc, "Bob@Y.com")));

    [Fact]
    public void A_message_from_several_senders_has_none_to_be_trusted_by()
    {
        // With two From addresses there is no single sender, so even an allowed one with a DMARC
        // pass does not let pictures load.
        Assert.Null(RemoteContentRule.Sender(Content("pass", "bob@y.com", "ann@y.com")));
        Assert.False(RemoteContentRule.Allows(false, new Allowed([], ["bob@y.com"]), "acc", Summary, Content("pass", "bob@y.com", "ann@y.com")));
    }
}
