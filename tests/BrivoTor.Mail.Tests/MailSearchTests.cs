/*
 * Checks how MailSearch.Parse turns a search string into terms tagged with the field they search.
 */
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Tests;

public class MailSearchTests
{
    [Fact]
    public void The_query_splits_into_field_terms_quoted_phrases_and_bare_words()
    {
        // Field prefixes match in any case, the unknown cc: prefix stays one bare word, the empty
        // quoted phrase is dropped and the unclosed quote runs to the end.
        var terms = MailSearch.Parse("FROM:Sam to:\"lunch plan\" subject:budget cc:ann \"\" notes \"roger that");

        SearchTerm[] expected =
        [
            new(SearchField.From, "Sam"), new(SearchField.To, "lunch plan"), new(SearchField.Subject, "budget"),
            new(SearchField.Anywhere, "cc:ann"), new(SearchField.Anywhere, "notes"), new(SearchField.Anywhere, "roger that"),
        ];

        Assert.Equal(expected, terms);
    }

    [Fact]
    public void A_blank_query_has_no_terms() => Assert.Empty(MailSearch.Parse("  \"  \"  "));
}
