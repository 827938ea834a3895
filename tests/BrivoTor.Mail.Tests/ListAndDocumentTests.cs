/*
 * Checks the MergeFrom extension, which brings an ObservableCollection in line with a new list by
 * key using fine-grained change events, and checks SimpleMarkdown.Parse.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using BrivoTor.Mail.Core;

namespace BrivoTor.Mail.Tests;

public class ListAndDocumentTests
{
    private sealed record Row(int Id, string Text);

    [Fact]
    public void Merging_a_list_moves_and_replaces_rows_in_place_instead_of_resetting()
    {
        var target = new ObservableCollection<Row>([new(1, "a"), new(2, "b"), new(3, "c")]);
        var actions = new List<NotifyCollectionChangedAction>();
        target.CollectionChanged += (_, e) => actions.Add(e.Action);

        // Row 2 is removed, 3 moves to the front, 1 is replaced with its new text and 4 is added.
        target.MergeFrom([new(3, "c"), new(1, "a!"), new(4, "d")], r => r.Id);

        Assert.Equal([new Row(3, "c"), new(1, "a!"), new(4, "d")], target);
        Assert.DoesNotContain(NotifyCollectionChangedAction.Reset, actions);
        Assert.Contains(NotifyCollectionChangedAction.Move, actions);
    }

    [Fact]
    public void Only_rows_the_caller_lets_in_are_added_and_it_is_told_which_come_after_every_known_row()
    {
        var target = new ObservableCollection<Row>([new(2, "b"), new(4, "d")]);
        var asked = new List<(int, bool)>();

        // The filter is asked only about rows not yet held, and isAppend is true only for a row
        // after the last held one, here row 5 after row 4; returning isAppend admits only that
        // row.
        target.MergeFrom([new(1, "new on top"), new(2, "b"), new(3, "between"), new(4, "d"), new(5, "older")], r => r.Id,
            (r, isAppend) => { asked.Add((r.Id, isAppend)); return isAppend; });

        Assert.Equal([2, 4, 5], target.Select(r => r.Id));
        Assert.Equal([(1, false), (3, false), (5, true)], asked);
    }

    [Fact]
    public void A_short_markdown_document_becomes_a_title_headings_bullets_and_joined_paragraphs_with_bold_runs()
    {
        // The first level-one heading becomes the title, wrapped lines join with a space, and the
        // later level-one heading yields no block.
        var doc = SimpleMarkdown.Parse("# Licence\r\n\r\nSome **bold** text\nwrapped on.\n## Terms\n- one\n- two **b**\n\n# Second title");

        Assert.Equal("Licence", doc.Title);
        Assert.Equal([SimpleMarkdown.Kind.Paragraph, SimpleMarkdown.Kind.Heading, SimpleMarkdown.Kind.Bullet, SimpleMarkdown.Kind.Bullet],
            doc.Blocks.Select(b => b.Kind));
        Assert.Equal([new("Some ", false), new("bold", true), new SimpleMarkdown.Run(" text wrapped on.", false)], doc.Blocks[0].Runs);
        Assert.Equal([new("two ", false), new SimpleMarkdown.Run("b", true)], doc.Blocks[3].Runs);
    }
}
