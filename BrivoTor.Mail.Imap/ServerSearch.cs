/*
 * Turns a filter's terms into one MailKit query, all terms joined by AND, and runs it on the
 * folder opened read-only through the shared IMAP sessions, returning the matching UIDs as plain
 * numbers.
 */
using BrivoTor.Mail.Core.Mail;
using MailKit.Search;
using BrivoTor.Mail.Core;
using SearchTerm = BrivoTor.Mail.Core.Mail.SearchTerm;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Evaluates a filter's criteria on a folder's server; the UIDs of the matching messages.
/// </summary>
public sealed class ServerSearch : IServerSearch
{
    private ImapSessions _sessions;

    public ServerSearch(ImapSessions sessions) => _sessions = sessions;

    public Task<IReadOnlyList<uint>> SearchAsync(MailFolder folder, IReadOnlyList<SearchTerm> terms, CancellationToken ct) =>
        _sessions.WithFolderAsync<IReadOnlyList<uint>>(
            folder.AccountId, folder.Path, MailKit.FolderAccess.ReadOnly,
            async f =>
            {
                // Terms must not be empty, since Aggregate without a seed throws on an empty list;
                // for From "a" and Subject "b" the query is
                // FromContains("a").And(SubjectContains("b")).
                var query = terms.Select(ToQuery).Aggregate((a, b) => a.And(b));
                var uids = await f.SearchAsync(query, ct);
                return uids.Select(u => u.Id).ToList();
            }, ct);

    /// <summary>
    /// Any field other than From, To or Subject searches the whole message.
    /// </summary>
    private static SearchQuery ToQuery(SearchTerm term) =>
        term.Field switch
        {
            SearchField.From => SearchQuery.FromContains(term.Text),
            SearchField.To => SearchQuery.ToContains(term.Text),
            SearchField.Subject => SearchQuery.SubjectContains(term.Text),
            _ => SearchQuery.MessageContains(term.Text),
        };
}
