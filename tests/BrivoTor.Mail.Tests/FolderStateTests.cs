/*
 * Checks the pure key-list operations of FavoriteFolders and FolderPaneState. Each operation
 * returns either a new value with rewritten lists or, when nothing changes, the very same
 * instance, which the tests check with Assert.Same. Keys hold an account id before the first bar,
 * and the whole key is compared when rekeying.
 */
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Tests;

public class FolderStateTests
{
    /// <summary>
    /// Shared by the tests, which rely on no operation changing it in place.
    /// </summary>
    private static readonly FavoriteFolders Pinned = new() { Keys = ["a|URL:inbox", "a|URL:work", "b|URL:inbox"] };

    [Fact]
    public void Pinning_appends_once_and_moving_past_either_end_changes_nothing()
    {
        Assert.Same(Pinned, Pinned.With("a|URL:work"));
        Assert.Equal(["a|URL:inbox", "a|URL:work", "b|URL:inbox", "c|URL:x"], Pinned.With("c|URL:x").Keys);
        // The number is an offset, not an index: the first key moves two places on, to the end.
        Assert.Equal(["a|URL:work", "b|URL:inbox", "a|URL:inbox"], Pinned.Move("a|URL:inbox", 2).Keys);
        // An offset of -1 from the first key, or +1 from the last, would go past an end and leaves
        // the list alone.
        Assert.Same(Pinned, Pinned.Move("a|URL:inbox", -1));
        Assert.Same(Pinned, Pinned.Move("b|URL:inbox", 1));
        Assert.Equal(["a|URL:inbox", "b|URL:inbox"], Pinned.Without("a|URL:work").Keys);
    }

    [Fact]
    public void Favorites_follow_a_renamed_folder_and_an_account_readded_under_a_new_id()
    {
        var keys = new FavoriteFolders { Keys = ["old|URL:inbox", "new|URL:inbox", "gone|URL:x", "bare"] };

        // Maps both old and new to new, and everything else to null.
        var healed = keys.Normalize(id => id == "old" ? "new" : id == "new" ? "new" : null);

        // The rekeyed entry duplicates one already present and is dropped, while a key whose
        // account maps to null, or one with no bar, is kept as written.
        Assert.Equal(["new|URL:inbox", "gone|URL:x", "bare"], healed.Keys);
        Assert.Same(Pinned, Pinned.Normalize(id => id));
        Assert.Equal(["a|URL:inbox", "a|URL:archive", "b|URL:inbox"], Pinned.Rekey("a|URL:work", "a|URL:archive").Keys);
    }

    [Fact]
    public void The_folder_pane_rekeys_a_folder_and_its_pin_but_nothing_else()
    {
        var state = new FolderPaneState
        {
            SelectedFolder = "fav:a|URL:work", Collapsed = ["a|URL:work", "a|URL:work/sub", "account:a"], UnreadHidden = ["a|URL:work"],
        };

        var moved = state.Rekey("a|URL:work", "a|URL:archive");

        Assert.Equal("fav:a|URL:archive", moved.SelectedFolder);
        // Only the exact key is rekeyed; the child path and the account entry stay.
        Assert.Equal(["a|URL:archive", "a|URL:work/sub", "account:a"], moved.Collapsed);
        Assert.Equal(["a|URL:archive"], moved.UnreadHidden);
    }

    [Fact]
    public void The_folder_pane_forgets_removed_accounts_and_keeps_keys_that_name_none()
    {
        var state = new FolderPaneState
        {
            SelectedFolder = "fav:b|URL:inbox", Collapsed = ["account:a", "account:b", "b|URL:x", "a|URL:y", "favorites"], UnreadHidden = ["b|URL:z"],
        };

        var pruned = state.ForAccounts(new HashSet<string> { "a" });

        Assert.Null(pruned.SelectedFolder);
        // Keys of the removed account go and the favorites key, which names no account, stays;
        // pruning again returns the same instance.
        Assert.Equal(["account:a", "a|URL:y", "favorites"], pruned.Collapsed);
        Assert.Empty(pruned.UnreadHidden);
        Assert.Same(pruned, pruned.ForAccounts(new HashSet<string> { "a" }));
    }
}
