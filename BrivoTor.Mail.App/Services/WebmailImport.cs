using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The outcome of one import of a provider's webmail address book.
/// </summary>
public sealed record WebmailImportResult(
    ImportPlan Plan,

    /// <summary>
    /// Whether the book held any cards at all — false is what tells "there
    /// was nothing to import" apart from "there were cards and all were
    /// skipped".
    /// </summary>
    bool AnyCards,

    IReadOnlyList<string> Problems,
    string ProviderName)
{
    public string Summary
    {
        get
        {
            string text = AnyCards
                ? $"{Plan.Summary} from {ProviderName} webmail."
                : $"Your {ProviderName} webmail address book is empty, so there was nothing to import.";
            // Problems follow the summary, joined with spaces.
            return Problems.Count == 0 ? text : $"{text} {string.Join(" ", Problems)}";
        }
    }
}

public sealed class WebmailImport
{
    private readonly Provider _provider;
    private readonly IAccountStore _accounts;
    private readonly ICredentialStore _credentials;
    private readonly IContactStore _contacts;
    private readonly WebmailContacts _webmail;

    public WebmailImport(Provider provider, IAccountStore accounts, ICredentialStore credentials,
        IContactStore contacts, WebmailContacts webmail)
    {
        _provider = provider;
        _accounts = accounts;
        _credentials = credentials;
        _contacts = contacts;
        _webmail = webmail;
    }

    /// <summary>
    /// The fallback is worded to read as "your provider's webmail" inside Summary.
    /// </summary>
    public string ProviderName => _provider.Defaults?.Name ?? "your provider's";

    public IReadOnlyList<WebmailSource> Offered => WebmailImportRule.Offered(_provider.Defaults?.Webmail);

    /// <summary>
    /// The accounts whose log-in works against this provider's pages —
    /// empty when none of them can.
    /// </summary>
    public IReadOnlyList<Account> EligibleAccounts =>
        WebmailImportRule.EligibleAccounts(_accounts.GetAll(), _provider.Defaults?.EmailDomain);

    /// <summary>
    /// Whether the page is offered at all: something to import and somewhere to
    /// get it from.
    /// </summary>
    public bool IsAvailable => Offered.Count > 0 && EligibleAccounts.Count > 0;

    public async Task<WebmailImportResult> RunAsync(Account account, CancellationToken ct)
    {
        // A blank or whitespace-only email address falls back to the username.
        string address = account.EmailAddress.Trim().Length > 0 ? account.EmailAddress.Trim() : account.Username;

        // An account can be signed in without its password having been
        // saved — that's a state to explain, not a stack trace.
        string password = _credentials.GetPassword(account.Id, CredentialKind.Imap)
            ?? throw new WebmailImportException(
                $"No password is saved for {address}. Open Settings › Accounts and enter it.");

        var incoming = new List<Contact>();
        var problems = new List<string>();
        int fetched = 0;
        // One source failing doesn't stop the rest; only a refused log-in ends the loop.
        foreach (WebmailSource source in Offered)
        {
            try
            {
                string vcard = await _webmail.FetchAsync(source, ProviderName, account.Username, password, address, ct);

                // The token stops the parse only before it starts; once running, it finishes.
                var parsed = await Task.Run(() => ContactVCards.ToContacts(vcard, source.Source), ct);
                incoming.AddRange(parsed);
                fetched++;
            }
            catch (WebmailImportException ex) when (ex.Refused)
            {
                // Refused is about the log-in, not about this folder.
                throw;
            }
            catch (WebmailImportException ex)
            {
                problems.Add(ex.Message);
            }
        }

        // fetched counts successful fetches only. Distinct drops the same message repeated by
        // several sources.
        if (fetched == 0)
        {
            // Every folder failing is what a retired endpoint looks like.
            // Saying "nothing to import" would be wrong about a provider that
            // has contacts.
            throw new WebmailImportException(string.Join(" ", problems.Distinct()));
        }

        // The plan is worked out in full before anything is written.
        var plan = _contacts.Plan(incoming);
        _contacts.Apply(plan);

        Log.Info($"Webmail import ({account.Imap.Host}): {plan.Summary}{(problems.Count > 0 ? "; " + string.Join(" ", problems) : "")}");

        // AnyCards counts parsed contacts from every source, even when the plan skips them all.
        return new WebmailImportResult(plan, incoming.Count > 0, problems, ProviderName);
    }
}
