/*
 * Pins down the rules that decide which account, if any, a provider feature uses. These cover
 * address syntax, known-provider matching, the support and feedback senders, the filtering sign-in
 * page, webmail imports, the more-space offer and its request draft, and moving accounts in the
 * list. Each test builds accounts with the local helper and checks the result, most often by Id.
 * The order and contents of the returned lists are part of what is asserted.
 */
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class AccountRulesTests
{
    /// <summary>
    /// Builds a minimal account. The username defaults to the address, and IMAP is always port 993
    /// with SSL on connect, so only the host, order and username vary between tests.
    /// </summary>
    private static Account Account(string id, string address, string host, int order = 0, string? user = null) =>
        new() { Id = id, EmailAddress = address, Username = user ?? address, Imap = new(host, 993, TransportSecurity.SslOnConnect), SortOrder = order };

    /// <summary>
    /// Storage is priced at 0.5 per GB, shown as $0.50 in the request test. The same test shows 5
    /// GB more adding 100,000 messages, which is 20,000 per GB.
    /// </summary>
    private static readonly ProviderDefaults Brivo = new() { EmailDomain = "brivo.net", Storage = new(0.5m, 20000) };

    /// <summary>
    /// A trimmed address is accepted. Rejected are a domain without a dot, a domain starting with a
    /// dot, two @ signs, the display-name form, and an empty local part.
    /// </summary>
    [Theory]
    [InlineData("sam@x.com", true)]
    [InlineData(" sam.lee@mail.x.co.uk ", true)]
    [InlineData("sam@x", false)]
    [InlineData("sam@.x.com", false)]
    [InlineData("a@b@x.com", false)]
    [InlineData("Sam <sam@x.com>", false)]
    [InlineData("@x.com", false)]
    public void Only_a_bare_address_with_a_dotted_domain_looks_like_one(string text, bool looks) =>
        Assert.Equal(looks, Senders.LooksLikeAddress(text));

    [Fact]
    public void Known_providers_are_found_by_address_domain_and_by_host()
    {
        // Lookup by address domain ignores case and leading spaces. IsGmail accepts a trailing dot
        // on the host. IsYahoo rejects a host where a Yahoo domain is only the start of a longer
        // name.
        Assert.Same(KnownProviders.Gmail, KnownProviders.ByAddressDomain(" GoogleMail.com"));
        Assert.Same(KnownProviders.Yahoo, KnownProviders.ByAddressDomain("yahoo.co.uk"));
        Assert.Null(KnownProviders.ByAddressDomain("notyahoo.com"));
        Assert.True(KnownProviders.IsGmail("imap.gmail.com."));
        Assert.False(KnownProviders.IsYahoo("yahoo.com.evil.net"));
    }

    [Fact]
    public void Support_writes_from_the_first_account_at_the_providers_domain_and_feedback_falls_back_to_the_first()
    {
        // Both late and early are at the provider's domain. Early has the lower SortOrder, 1
        // against 5, so it is chosen. The domain match ignores case, spaces and a trailing dot.
        Account[] accounts = [Account("other", "sam@gmail.com", "imap.gmail.com", 0), Account("late", "b@brivo.net", "imap.brivo.net", 5),
            Account("early", "a@Brivo.net", "imap.brivo.net", 1)];

        Assert.Equal("early", SupportRule.AccountFor(accounts, " Brivo.NET.")!.Id);
        // With no provider domain there is no support account. Feedback instead falls back to the
        // first account, other, at SortOrder 0.
        Assert.Null(SupportRule.AccountFor(accounts, null));
        Assert.Equal("other", FeedbackRule.AccountFor(accounts, "else.org")!.Id);
    }

    [Fact]
    public void The_filtering_page_signs_in_only_an_account_wholly_at_the_provider_over_https()
    {
        var folder = new MailFolder(1, "a", "INBOX", "Inbox", "", FolderRole.Inbox, 0);
        const string url = "https://mail.brivo.net/filters";

        // Only this first case passes: the folder's account a has a brivo.net address and IMAP
        // host, a bare username, and an https page. The later cases fail in turn on an http page,
        // a foreign IMAP host, a username at another domain, and an account whose Id is not the
        // folder's.
        Assert.Equal("a", FilteringRule.AccountFor(folder, [Account("a", "sam@brivo.net", "imap.brivo.net", user: "sam")], "brivo.net", url)!.Id);
        Assert.Null(FilteringRule.AccountFor(folder, [Account("a", "sam@brivo.net", "imap.brivo.net")], "brivo.net", "http://mail.brivo.net/filters"));
        Assert.Null(FilteringRule.AccountFor(folder, [Account("a", "sam@brivo.net", "imap.other.net")], "brivo.net", url));
        Assert.Null(FilteringRule.AccountFor(folder, [Account("a", "sam@brivo.net", "imap.brivo.net", user: "sam@other.net")], "brivo.net", url));
        Assert.Null(FilteringRule.AccountFor(folder, [Account("b", "sam@brivo.net", "imap.brivo.net")], "brivo.net", url));
    }

    [Fact]
    public void The_filtering_sign_in_is_done_only_back_on_its_own_https_page_with_done()
    {
        var signIn = new Uri("https://mail.brivo.net/filters?x=1");

        // The host is compared without regard to case, but the path must be the sign-in page's and
        // the query must carry done=1.
        Assert.True(FilteringRule.IsDone(signIn, new Uri("https://MAIL.brivo.net/filters?done=1")));
        Assert.False(FilteringRule.IsDone(signIn, new Uri("https://mail.brivo.net/other?done=1")));
        Assert.False(FilteringRule.IsDone(signIn, new Uri("https://mail.brivo.net/filters?done=0")));
    }

    [Fact]
    public void Webmail_imports_are_offered_over_https_only_to_accounts_hosted_at_the_provider()
    {
        // The second page is plain http, so it is listed as rejected rather than offered.
        var imports = new WebmailImports("https://mail.brivo.net/rc", "http://mail.brivo.net/sq");
        Account[] accounts = [Account("b", "b@x.com", "imap.brivo.net", 2), Account("c", "c@brivo.net", "imap.other.net", 0),
            Account("a", "a@x.com", "BRIVO.net", 1)];

        // Eligibility goes by IMAP host, not by address. Account c has a brivo.net address but
        // another host, while a qualifies with host BRIVO.net. Results come back in SortOrder. A
        // blank domain makes no account eligible.
        Assert.Equal(["a", "b"], WebmailImportRule.EligibleAccounts(accounts, "brivo.net").Select(a => a.Id));
        Assert.Empty(WebmailImportRule.EligibleAccounts(accounts, " "));
        Assert.Equal([("roundcube", "Roundcube")], WebmailImportRule.Offered(imports).Select(s => (s.Source, s.Label)));
        Assert.Equal(["http://mail.brivo.net/sq"], WebmailImportRule.Rejected(imports));
    }

    [Fact]
    public void More_space_is_offered_only_at_the_providers_own_domain_with_prices_and_a_reported_limit()
    {
        // A 10 GB storage limit with no message quota. The offer is withdrawn when the quota has
        // no storage part or the price is zero.
        var quota = new MailboxQuota(new QuotaUse(1, 10 * MoreSpaceRule.Gigabyte), null);
        var sam = Account("a", "sam@brivo.net", "imap.brivo.net");

        Assert.True(MoreSpaceRule.Offered(sam, Brivo, quota));
        Assert.False(MoreSpaceRule.Offered(sam with { EmailAddress = "sam@gmail.com" }, Brivo, quota));
        Assert.False(MoreSpaceRule.Offered(sam, Brivo, new MailboxQuota(null, new QuotaUse(1, 100))));
        Assert.False(MoreSpaceRule.Offered(sam, Brivo with { Storage = new(0, 1) }, quota));
    }

    [Fact]
    public void The_more_space_request_states_the_grant_its_price_and_where_the_mailbox_stands()
    {
        var quota = new MailboxQuota(new QuotaUse(1, 10 * MoreSpaceRule.Gigabyte), new QuotaUse(5, 100000));
        var sam = Account("a", "sam@brivo.net", "imap.brivo.net") with { DisplayName = "Sam" };

        // Worked case: the mailbox holds 10 GB and 100,000 messages, and 5 GB more is asked for at
        // 0.5 per GB. That gives 15 GB, 200,000 messages and $2.50 a month. Without a message
        // quota, NewMessageLimit gives null.
        var draft = MoreSpaceRule.Request(sam, quota, Brivo.Storage!, 5, "support@brivo.net", "Mail", "1.2");

        Assert.Equal(("support@brivo.net", "More mailbox space for sam@brivo.net"), (draft.To, draft.Subject));
        Assert.Contains("Now:        10 GB, 100,000 messages\n", draft.Body);
        Assert.Contains("Requested:  15 GB, 200,000 messages (5 GB more)\n", draft.Body);
        Assert.Contains("Price:      $2.50 a month ($0.50 per GB)\n", draft.Body);
        Assert.Null(MoreSpaceRule.NewMessageLimit(null, Brivo.Storage!, 5));
    }

    [Fact]
    public void Moving_an_account_renumbers_only_the_ones_that_changed_place()
    {
        // Moving c up two places gives c, a, b, d. Only the three accounts that changed place come
        // back, with new SortOrder values. Moving the last account down, or an unknown Id, returns
        // nothing.
        Account[] ordered = [Account("a", "", "", 0), Account("b", "", "", 1), Account("c", "", "", 2), Account("d", "", "", 3)];

        var changed = AccountOrder.Move(ordered, "c", -2);

        Assert.Equal([("c", 0), ("a", 1), ("b", 2)], changed.Select(a => (a.Id, a.SortOrder)));
        Assert.Empty(AccountOrder.Move(ordered, "d", 1));
        Assert.Empty(AccountOrder.Move(ordered, "zz", -1));
    }
}
