/*
 * Tests SyncMerge.Merge, which takes the local document and documents other machines wrote and
 * returns, in ToApply, the rows to apply here. For each row the newer Updated stamp wins and a tie
 * goes by device name. Deletes travel as tombstones, recipient counts combine, and documents of a
 * newer format are skipped with their machine reported.
 */
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.Tests;

public class SyncMergeTests
{
    /// <summary>
    /// Meta whose Updated stamp falls on the given day, so rows can be told apart by their day
    /// number.
    /// </summary>
    private static SyncMeta Meta(int day, string device = "A", bool deleted = false) =>
        new("2024-01-01T00:00:00Z", $"2024-05-{day:00}T10:00:00Z", device, 1, deleted);

    /// <summary>
    /// Format defaults to 1, the format these tests treat as current.
    /// </summary>
    private static SyncDocument Doc(string machine, int format = 1) =>
        new() { Format = format, Device = machine, Machine = machine, Written = "2024-05-20T00:00:00Z" };

    [Fact]
    public void The_newer_copy_of_each_row_wins_and_an_older_one_is_not_applied()
    {
        var local = Doc("here");
        local.Pins = [new("acc", "k1", Meta(5)), new("acc", "k2", Meta(1))];
        local.Favorites = new(["acc|Inbox"], Meta(5));
        var remote = Doc("there");
        // Remote k1 (day 2) is older than local (day 5) and is not applied. k2 appears twice
        // remotely, and the day-3 copy beats both the day-2 copy and local day 1. k3 exists only
        // remotely and is added. The older remote Favorites leaves Favorites null.
        remote.Pins = [new("acc", "k1", Meta(2)), new("acc", "k2", Meta(3)), new("acc", "k2", Meta(2)), new("acc", "k3", Meta(1))];
        remote.Favorites = new(["acc|Old"], Meta(4));

        var apply = SyncMerge.Merge(local, [remote]).ToApply!;

        Assert.Equal([("k2", 3), ("k3", 1)],
            apply.Pins.Select(p => (p.MessageKey, DateTimeOffset.Parse(p.Meta.Updated).Day)).OrderBy(p => p.MessageKey));
        Assert.Null(apply.Favorites);
    }

    [Fact]
    public void Equal_stamps_resolve_by_device_name_whatever_order_the_documents_arrive_in()
    {
        var a = Doc("a");
        a.Pins = [new("acc", "k", Meta(3, "A"))];
        var b = Doc("b");
        b.Pins = [new("acc", "k", Meta(3, "B"))];

        // Both remote copies carry day 3, so device "B" wins in either arrival order. When the
        // local document already holds B's copy, nothing is left to apply.
        Assert.Equal("B", SyncMerge.Merge(Doc("here"), [a, b]).ToApply!.Pins.Single().Meta.Device);
        Assert.Equal("B", SyncMerge.Merge(Doc("here"), [b, a]).ToApply!.Pins.Single().Meta.Device);
        Assert.Empty(SyncMerge.Merge(b, [a]).ToApply!.Pins);
    }

    [Fact]
    public void A_newer_delete_spreads_as_a_tombstone_but_an_older_one_does_not_kill_a_live_row()
    {
        var local = Doc("here");
        local.PrimarySenders = [new("old@x.com", Meta(1)), new("kept@x.com", Meta(5))];
        var remote = Doc("there");
        // The day-2 delete beats local day 1 and is applied as a deleted row. The day-4 delete is
        // older than local day 5 and is ignored.
        remote.PrimarySenders = [new("old@x.com", Meta(2, deleted: true)), new("kept@x.com", Meta(4, deleted: true))];

        var applied = SyncMerge.Merge(local, [remote]).ToApply!.PrimarySenders;

        Assert.Equal("old@x.com", Assert.Single(applied).Address);
        Assert.True(applied[0].Meta.Deleted);
    }

    [Fact]
    public void Recipient_counts_merge_to_the_largest_with_the_latest_send_even_when_the_local_row_is_newer()
    {
        var local = Doc("here");
        // The local rows are newer at day 9. For the first address the result takes the remote's
        // larger count and later send, and it keeps the local name and the local day-9 stamp. The
        // second address is the same on both sides, so nothing is applied for it.
        local.Recipients = [new("sam@x.com", "Sam", 5, "2024-05-01T00:00:00Z", Meta(9)),
            new("same@x.com", "", 2, "2024-05-01T00:00:00Z", Meta(9))];
        var remote = Doc("there");
        remote.Recipients = [new("sam@x.com", "", 9, "2024-05-07T00:00:00Z", Meta(2)),
            new("same@x.com", "", 2, "2024-05-01T00:00:00Z", Meta(2))];

        var row = Assert.Single(SyncMerge.Merge(local, [remote]).ToApply!.Recipients);

        Assert.Equal(("sam@x.com", "Sam", 9L, "2024-05-07T00:00:00Z", 9),
            (row.Address, row.Name, row.SendCount, row.LastSent, DateTimeOffset.Parse(row.Meta.Updated).Day));
    }

    [Fact]
    public void A_newer_remote_recipient_keeps_the_larger_local_count_and_a_newer_delete_stays_a_delete()
    {
        var local = Doc("here");
        // Here the remote rows are newer at day 5.
        local.Recipients = [new("sam@x.com", "Sam", 7, "2024-05-08T00:00:00Z", Meta(1)),
            new("gone@x.com", "Gone", 4, "2024-05-01T00:00:00Z", Meta(1))];
        var remote = Doc("there");
        remote.Recipients = [new("sam@x.com", "", 3, "2024-05-02T00:00:00Z", Meta(5)),
            new("gone@x.com", "Gone", 4, "2024-05-01T00:00:00Z", Meta(5, deleted: true))];

        var rows = SyncMerge.Merge(local, [remote]).ToApply!.Recipients.ToDictionary(r => r.Address);

        // The live row keeps the local larger count, the later send and the non-empty name over
        // the remote's values.
        Assert.Equal((7L, "2024-05-08T00:00:00Z", "Sam"), (rows["sam@x.com"].SendCount, rows["sam@x.com"].LastSent, rows["sam@x.com"].Name));
        // The newer delete stays a delete even though the local row holds a count.
        Assert.True(rows["gone@x.com"].Meta.Deleted);
    }

    [Fact]
    public void A_document_of_a_newer_format_is_skipped_and_its_machine_named()
    {
        // A format-2 document contributes nothing, and its Machine is listed. The ordinary empty
        // document is not listed.
        var future = Doc("laptop", format: 2);
        future.Pins = [new("acc", "k", Meta(9))];

        var result = SyncMerge.Merge(Doc("here"), [future, Doc("desk")]);

        Assert.Empty(result.ToApply!.Pins);
        Assert.Equal(["laptop"], result.NewerMachines);
    }
}
