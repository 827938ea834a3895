using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// One row of the folder tree: an account group, a folder, the
/// favorites section, or a favorited folder. Nodes are selectable
/// and expandable.
/// </summary>
public abstract partial class TreeNode : ObservableObject
{
    private readonly FolderPaneViewModel _owner;

    protected TreeNode(string key, string name, FolderPaneViewModel owner)
    {
        _owner = owner;
        Key = key;
        Name = name;
        Children = new ObservableCollection<TreeNode>();
    }

    public string Key { get; }
    public string Name { get; }

    /// <summary>
    /// What the row announces and shows as its tooltip.
    /// </summary>
    public virtual string AccessibleName => Name;

    public ObservableCollection<TreeNode> Children { get; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial bool IsDropTarget { get; set; }

    private void OnIsExpandedChanged(bool value) => _owner.OnExpandedChanged(this);

    private void OnIsSelectedChanged(bool value)
    {
        if (value) _owner.OnSelected(this);
    }

    public virtual bool IsAccount => false;
    public virtual bool IsFavoritesSection => false;
    public virtual bool IsFavoriteEntry => false;

    /// <summary>True for aggregate folders.</summary>
    public virtual bool IsVirtual => false;
}

/// <summary>
/// An account group — the sidebar's top level. A group is a
/// container, not a place you open.
/// </summary>
public sealed partial class AccountNode : TreeNode
{
    public AccountNode(string accountId, string email, FolderPaneViewModel owner)
        : base(KeyOf(accountId), email, owner)
    {
        AccountId = accountId;
        EmailAddress = email;
    }

    public static string KeyOf(string accountId) => "account:" + accountId;

    public string AccountId { get; }
    public string EmailAddress { get; }
    public override bool IsAccount => true;

    /// <summary>
    /// Per-account error: the folder list couldn't be read (bad
    /// password, unreachable). Shown on the account row so a broken
    /// account is visible in the pane.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorToolTip))]
    public partial string? Error { get; set; }

    public string? ErrorToolTip =>
        Error == null ? null : Error + " Click for details.";
}

public sealed partial class FolderNode : TreeNode
{
    public FolderNode(MailFolder folder, FolderPaneViewModel owner)
        : base(KeyOf(folder), folder.ResolvedName, owner)
    {
        Folder = folder;
    }

    public static string KeyOf(MailFolder f) => f.AccountId + "|" + f.Path;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph), nameof(IsSpecial),
        nameof(IsVirtual), nameof(CanDelete), nameof(DeleteHint),
        nameof(DeleteAllHeader), nameof(HasUnreadCount))]
    public partial MailFolder Folder { get; set; }

    public override bool IsVirtual => Folder.IsVirtual;
    public bool CanDelete => !IsSpecial && Folder.MessageCount == 0 && Children.Count == 0;

    public string DeleteHint => IsSpecial
        ? "Special folders can't be deleted."
        : CanDelete
            ? "Delete this empty folder."
            : Children.Count > 0
                ? "Move or delete the folders inside it first."
                : "Only empty folders can be deleted. Use Delete all first.";

    public string DeleteAllHeader => Folder.Role == FolderRole.Trash
        ? "_Empty Trash…"
        : "Delete _all messages…";

    /// <summary>Favorite entries get the unfavorite header; a
    /// plain sidebar folder gets add.</summary>
    public bool InFavorites { get; init; }

    public string FavoriteHeader => InFavorites
        ? "Remove from F_avorites"
        : "Add to F_avorites";

    /// <summary>The per-folder unread-count privacy toggle.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnreadHeader))]
    public partial bool UnreadHidden { get; set; }

    public string UnreadHeader => UnreadHeaderFor(UnreadHidden);

    public static string UnreadHeaderFor(bool hidden) => hidden
        ? "Show unread _count"
        : "Hide unread _count";

    /// <summary>False for the aggregate All folder, which shows no
    /// unread count.</summary>
    public bool HasUnreadCount => Folder.Role != FolderRole.All;

    /// <summary>
    /// The folder's role icon, shared with every other surface that
    /// needs a folder icon so the same folder never gets two icons.
    /// </summary>
    public string Glyph => GlyphFor(Folder.Role);

    public static string GlyphFor(FolderRole? role) => role switch
    {
        FolderRole.Inbox => "\uE715",
        FolderRole.Flagged => "\uEA8F",
        FolderRole.Drafts => "\uE70F",
        FolderRole.Outbox => "\uE898",
        FolderRole.Sent => "\uE724",
        FolderRole.Archive => "\uE7B8",
        FolderRole.Junk => "\uE7BA",
        FolderRole.Trash => "\uE74D",
        FolderRole.All => "\uE8F1",
        _ => "\uE8B7"
    };
}

/// <summary>
/// The "Favorites" section row — a pure container for the
/// entries beneath it.
/// </summary>
public sealed class FavoritesNode : TreeNode
{
    public const string SectionKey = "favorites";
    public FavoritesNode(FolderPaneViewModel owner) : base(SectionKey, "Favorites", owner) { }
    public override bool IsFavoritesSection => true;
}

/// <summary>
/// One favorited folder in the favorites section. Its own Key is
/// prefixed, so the same folder can be both favorite and native
/// without the tree's selection logic confusing the two.
/// </summary>
public sealed partial class FavoriteNode : TreeNode
{
    public FavoriteNode(MailFolder folder, string accountEmail, FolderPaneViewModel owner)
        : base(KeyOf(folder), folder.ResolvedName, owner)
    {
        Folder = folder;
        AccountAddress = accountEmail;
    }

    public static string KeyOf(MailFolder f) => "fav:" + FolderNode.KeyOf(f);

    public override bool IsFavoriteEntry => true;

    /// <summary>The address of the account that owns the
    /// favorited folder.</summary>
    public string AccountAddress { get; }

    /// <summary>The folder name followed by the owning account's
    /// address.</summary>
    public override string AccessibleName =>
        Name + ", " + AccountAddress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph), nameof(HasUnreadCount))]
    public partial MailFolder Folder { get; set; }

    public string Glyph => FolderNode.GlyphFor(Folder.Role);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnreadHeader))]
    public partial bool UnreadHidden { get; set; }

    public string UnreadHeader => FolderNode.UnreadHeaderFor(UnreadHidden);

    public bool HasUnreadCount => Folder.Role != FolderRole.All;
}

/// <summary>
/// One account's quota and per-folder usage, as the usage dialog
/// shows it.
/// </summary>
public sealed record MailboxSpaceReport(
    Core.Accounts.Account Account,
    bool ShowAccountAddress,
    MailboxQuota Quota,
    IReadOnlyList<FolderUsage> Folders)
{
    public string AccountAddress => Account?.EmailAddress ?? "";
}

/// <summary>
/// One labeled choice for the app's picker dropdowns. The value is
/// what gets stored; the label is what is shown.
/// </summary>
public sealed record Option<T>(T Value, string Label);
