using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;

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

    /// <summary>
    /// Every change is reported. The owner ignores changes made while it rebuilds the tree, so
    /// restoring remembered expansion doesn't write the state back.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => _owner.OnExpandedChanged(this);

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a row becoming selected is reported; losing the selection tells the owner nothing.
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

    /// <summary>
    /// The prefix keeps account keys apart from folder keys, which are the account id, a bar and
    /// the path.
    /// </summary>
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
        : base(KeyOf(folder), folder.Name, owner)
    {
        Folder = folder;
    }

    /// <summary>
    /// Favorites and the saved pane state are keyed by this string, so a rename or move has to
    /// rekey them (see OnFolderRenamed). Account "a1" with path "Work/Tax" gives "a1|Work/Tax".
    /// </summary>
    public static string KeyOf(MailFolder f) => f.AccountId + "|" + f.Path;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph), nameof(IsSpecial),
        nameof(IsVirtual), nameof(CanDelete), nameof(DeleteHint),
        nameof(DeleteAllHeader), nameof(HasUnreadCount))]
    public partial MailFolder Folder { get; set; }

    public override bool IsVirtual => Folder.IsVirtual;

    /// <summary>A folder with a role (Inbox, Trash, …) or a virtual one.</summary>
    public bool IsSpecial => Folder.Role is not null;

    /// <summary>
    /// Deletable only with no role, no messages and no child rows in the tree.
    /// </summary>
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
    public bool HasUnreadCount => Folder.Role != FolderRole.AllMail;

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
        FolderRole.AllMail => "\uE8F1",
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
        : base(KeyOf(folder), folder.Name, owner)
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

    public bool HasUnreadCount => Folder.Role != FolderRole.AllMail;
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
/// One folder's share of the mailbox, from the sizes of the messages downloaded from it.
/// </summary>
public sealed record FolderUsage(string Name, string Glyph, long Size, int MessageCount);

/// <summary>
/// One labeled choice for the app's picker dropdowns. The value is
/// what gets stored; the label is what is shown.
/// </summary>
public sealed record Option<T>(T Value, string Label);

/// <summary>
/// The sidebar: Favorites, then every account in account order with its folders, its Outbox while
/// anything waits there, and its reminders while it has any. The tree is rebuilt from the stores on
/// each <see cref="Refresh"/>, keeping the node of every row still there, so selection and expansion
/// stay put. What it remembers (selection, collapsed rows, hidden counts) is a key, never a node.
/// </summary>
public sealed partial class FolderPaneViewModel : ObservableObject
{
    /// <summary>
    /// The all-accounts reminders row keeps the same key on every build.
    /// </summary>
    private static readonly string AllRemindersKey = FolderNode.KeyOf(ReminderFolder.All);

    private readonly IAccountStore _accounts;
    private readonly IMailCache _mail;
    private readonly ILocalMail _localMail;
    private readonly IReminderStore _reminders;
    private readonly ISettingsStore _settings;
    private readonly ViewState _view;
    private readonly Provider _provider;
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, string?> _errors = [];
    private readonly Dictionary<string, MailboxQuota?> _quotas = [];
    private Dictionary<string, TreeNode> _nodes = [];
    private FolderPaneState _state;
    private FavoriteFolders _favorites = new();
    private TreeNode? _selectedNode;
    private string? _openInbox;
    private bool _building;

    public FolderPaneViewModel(IAccountStore accounts, IMailCache mail, ILocalMail localMail, IReminderStore reminders,
        ISettingsStore settings, ViewState view, Provider provider, TimeProvider clock)
    {
        _accounts = accounts;
        _mail = mail;
        _localMail = localMail;
        _reminders = reminders;
        _settings = settings;
        _view = view;
        _provider = provider;
        _clock = clock;
        _state = settings.Load(SettingKeys.FolderPane);
        LoadFavorites();
    }

    /// <summary>The tree's top level.</summary>
    public ObservableCollection<TreeNode> Roots { get; } = [];

    /// <summary>The folder whose messages the list shows.</summary>
    [ObservableProperty]
    public partial MailFolder? SelectedFolder { get; private set; }

    /// <summary>The Inboxes' unread mail as their rows count it, for the taskbar.</summary>
    [ObservableProperty]
    public partial int InboxUnread { get; private set; }

    /// <summary>Builds the tree again from the stores, with fresh counts.</summary>
    public void Refresh()
    {
        var accounts = _accounts.GetAll().OrderBy(a => a.SortOrder).ToList();
        var folders = _mail.GetFolders();
        var outbox = _localMail.List(LocalMailKind.Outbox);
        var reminders = _reminders.GetAll();
        var now = _clock.GetUtcNow();
        // Drops what is remembered about accounts no longer there, and writes the state only when
        // that changed it.
        var kept = _state.ForAccounts(accounts.Select(a => a.Id).ToHashSet());
        if (kept != _state) SaveState(kept);

        // The last build's rows are looked up by key, so surviving rows keep their node. _building
        // stops the expansion given to new rows from being saved as a user's change.
        var old = _nodes;
        _nodes = [];
        _building = true;
        try
        {
            var byKey = new Dictionary<string, (MailFolder Folder, string Address)>();
            var accountNodes = new List<TreeNode>();
            foreach (var account in accounts)
            {
                // Inbox counts are adjusted first (see Counted), so the rows and InboxUnread
                // agree.
                var mine = folders.Where(f => f.AccountId == account.Id).Select(Counted).ToList();
                var outgoing = outbox.Count(m => m.AccountId == account.Id);
                // The Outbox and reminder rows exist only while they have something in them.
                if (outgoing > 0) mine.Add(LocalMail.OutboxFolder(account.Id, outgoing));
                var pending = reminders.Where(r => r.AccountId == account.Id).ToList();
                // The second count is the reminders already due at this build's time.
                if (pending.Count > 0) mine.Add(ReminderFolder.Of(account.Id, pending.Count, pending.Count(r => r.Due <= now)));
                // Every account folder by key, with its account's address, for finding the pinned
                // favorites.
                foreach (var folder in mine) byKey[FolderNode.KeyOf(folder)] = (folder, account.EmailAddress);

                var node = Node(old, AccountNode.KeyOf(account.Id), () => new AccountNode(account.Id, account.EmailAddress, this),
                    n => n.Name == account.EmailAddress);
                // Taken from _errors, so a row created on this build still shows an error reported
                // earlier.
                node.Error = _errors.GetValueOrDefault(account.Id);
                node.Children.MergeFrom(FolderNodes(mine, old), n => n.Key);
                accountNodes.Add(node);
            }

            var roots = new List<TreeNode>();
            // Favorites in their saved order. A pinned folder that isn't there now is skipped, not
            // unpinned.
            var favorites = _favorites.Keys.Where(byKey.ContainsKey).Select(k => byKey[k]).ToList();
            if (favorites.Count > 0)
            {
                var section = Node(old, FavoritesNode.SectionKey, () => new FavoritesNode(this), _ => true);
                section.Children.MergeFrom(favorites.Select(f => (TreeNode)Node(old, FavoriteNode.KeyOf(f.Folder),
                    () => new FavoriteNode(f.Folder, f.Address, this),
                    n => n.Name == f.Folder.Name && n.AccountAddress == f.Address, n => n.Folder = f.Folder)).ToList(), n => n.Key);
                roots.Add(section);
            }
            // The all-accounts row appears only when reminders span two or more accounts. With
            // one, that account's row is enough.
            if (reminders.Select(r => r.AccountId).Distinct().Count() > 1)
                roots.Add(Node(old, AllRemindersKey, () => new FolderNode(ReminderFolder.All, this), _ => true));
            roots.AddRange(accountNodes);
            Roots.MergeFrom(roots, n => n.Key);
            // Summed over the account folders only, so an Inbox that is also a favorite is counted
            // once.
            InboxUnread = byKey.Values.Where(f => f.Folder.Role == FolderRole.Inbox).Sum(f => f.Folder.UnreadCount);
        }
        finally
        {
            _building = false;
        }
        // This runs after the build, with _building off and _nodes complete, so lookups by key see
        // every row.
        RestoreSelection();
    }

    /// <summary>With Inbox tabs on, an Inbox counts only its unread Primary mail, as its first tab shows.</summary>
    private MailFolder Counted(MailFolder folder) =>
        folder.Role == FolderRole.Inbox && _view.Settings.InboxTabs
            ? folder with { UnreadCount = _mail.GetCategoryCounts(folder.Id)[MessageCategory.Primary].Unread }
            : folder;

    /// <summary>An account's folders as a tree: the special folders first, then by name; a folder whose
    /// parent isn't listed sits at the top.</summary>
    private List<TreeNode> FolderNodes(IReadOnlyList<MailFolder> folders, Dictionary<string, TreeNode> old)
    {
        var paths = folders.Select(f => f.Path).ToHashSet();
        // A folder whose parent isn't listed goes under "", the same as a top-level folder, so it
        // still shows.
        var byParent = folders.ToLookup(f => f.ParentPath is { } p && paths.Contains(p) ? p : "");
        return Under("");

        List<TreeNode> Under(string parentPath) => byParent[parentPath]
            .OrderBy(f => f.Role ?? (FolderRole)int.MaxValue)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(f =>
            {
                var inFavorites = _favorites.Keys.Contains(FolderNode.KeyOf(f));
                var node = Node(old, FolderNode.KeyOf(f), () => new FolderNode(f, this) { InFavorites = inFavorites },
                    n => n.Name == f.Name && n.InFavorites == inFavorites, n => n.Folder = f);
                node.Children.MergeFrom(Under(f.Path), n => n.Key);
                return (TreeNode)node;
            }).ToList();
    }

    /// <summary>The row from the last build when it still fits, brought up to date, or a new one with what
    /// is remembered about it.</summary>
    private T Node<T>(Dictionary<string, TreeNode> old, string key, Func<T> create, Func<T, bool> fits,
        Action<T>? update = null) where T : TreeNode
    {
        // The old row is reused only when it has the same type and still fits; otherwise a new one
        // is made.
        var node = old.GetValueOrDefault(key) is T same && fits(same) ? same : create();
        update?.Invoke(node);
        // Only a new row takes its expansion from the saved collapsed keys, and it defaults to
        // expanded. A reused row keeps its own expansion.
        if (!ReferenceEquals(node, old.GetValueOrDefault(key))) node.IsExpanded = !_state.Collapsed.Contains(key);
        // The hidden-count flag is applied to reused rows too, so a toggle takes effect on the
        // next build.
        var hidden = _state.UnreadHidden.Contains(key);
        if (node is FolderNode folder) folder.UnreadHidden = hidden;
        if (node is FavoriteNode favorite) favorite.UnreadHidden = hidden;
        // With a repeated key, only the last row stays in _nodes.
        _nodes[key] = node;
        return node;
    }

    /// <summary>The Inbox asked for, once it is there; otherwise the selection stays on its row, and when that
    /// row went, moves to the row remembered under its key (a renamed folder's), else to the first Inbox.</summary>
    private void RestoreSelection()
    {
        // A pending Inbox request survives rebuilds until the Inbox row exists. It then wins over
        // any other selection, once.
        if (_openInbox is { } id && Reveal(id, InboxKey(id)))
        {
            _openInbox = null;
            return;
        }
        // A selection whose row survived the rebuild stays.
        if (_selectedNode is not null && _nodes.ContainsValue(_selectedNode)) return;
        // The saved key finds a row rebuilt under the same key, including one rekeyed by
        // OnFolderRenamed.
        if (_state.SelectedFolder is { } key && _nodes.TryGetValue(key, out var remembered))
        {
            remembered.IsSelected = true;
            return;
        }
        // Falls back to the first account, in sidebar order, that has an Inbox row.
        if (Roots.OfType<AccountNode>().Select(a => InboxKey(a.AccountId)).FirstOrDefault(k => k is not null) is { } inbox)
            _nodes[inbox].IsSelected = true;
        else
        {
            // With no Inbox anywhere, the list shows nothing.
            _selectedNode = null;
            SelectedFolder = null;
        }
    }

    private string? InboxKey(string accountId) =>
        _nodes.Values.OfType<FolderNode>().FirstOrDefault(n => n.Folder.AccountId == accountId && n.Folder.Role == FolderRole.Inbox)?.Key;

    /// <summary>Selects a row of the account, opening the account to show it; false when there is no such row.</summary>
    private bool Reveal(string accountId, string? key)
    {
        if (key is null || !_nodes.TryGetValue(key, out var node)) return false;
        // The account is opened so the selected row is visible.
        if (_nodes.GetValueOrDefault(AccountNode.KeyOf(accountId)) is { } account) account.IsExpanded = true;
        node.IsSelected = true;
        return true;
    }

    public void OnSelected(TreeNode node)
    {
        var folder = node switch
        {
            FolderNode f => f.Folder,
            FavoriteNode f => f.Folder,
            _ => null, // an account or the Favorites section is a container, not a place
        };
        // Clicking a container leaves the current folder and the saved selection as they were.
        if (folder is null) return;
        _selectedNode = node;
        // Saved only when the key differs, so selecting the same row again writes nothing.
        if (_state.SelectedFolder != node.Key) SaveState(_state with { SelectedFolder = node.Key });
        SelectedFolder = folder;
    }

    public void OnExpandedChanged(TreeNode node)
    {
        // Expansion set during a rebuild comes from the saved state and isn't a change to save.
        if (_building) return;
        var others = _state.Collapsed.Where(k => k != node.Key).ToList();
        // The key is removed, then added back only when the row is now collapsed, so it is never
        // listed twice.
        SaveState(_state with { Collapsed = node.IsExpanded ? others : [.. others, node.Key] });
    }

    /// <summary>Shows an account's Inbox, now or as soon as its folders have arrived (the first sync, a
    /// click on a new-mail notice).</summary>
    public void OpenInboxWhenReady(string accountId)
    {
        _openInbox = accountId;
        RestoreSelection();
    }

    /// <summary>The account's reminders.</summary>
    public void SelectReminders(string accountId) =>
        Reveal(accountId, FolderNode.KeyOf(ReminderFolder.Of(accountId, 0, 0)));

    /// <summary>Everyone's reminders; with them all in one account, that account's.</summary>
    public void ShowAllReminders()
    {
        // Without the all-accounts row, the reminders are in one account, so that account's row is
        // opened. With no reminders, nothing happens.
        if (_nodes.TryGetValue(AllRemindersKey, out var all))
            all.IsSelected = true;
        else if (_reminders.GetAll().FirstOrDefault() is { } reminder)
            SelectReminders(reminder.AccountId);
    }

    /// <summary>Why the account's folders can't be read, shown on its row; null once they can.</summary>
    public void SetAccountError(string accountId, string? message)
    {
        // Kept so that a row made on a later build still shows the error.
        _errors[accountId] = message;
        if (_nodes.GetValueOrDefault(AccountNode.KeyOf(accountId)) is AccountNode node) node.Error = message;
    }

    /// <summary>
    /// A null quota means the server reported none, and SpaceReport then returns null.
    /// </summary>
    public void SetQuota(string accountId, MailboxQuota? quota) => _quotas[accountId] = quota;

    /// <summary>What the Mailbox space window shows for the account, or null when its server reports no quota.</summary>
    public MailboxSpaceReport? SpaceReport(string accountId)
    {
        var accounts = _accounts.GetAll();
        if (_quotas.GetValueOrDefault(accountId) is not { } quota || accounts.FirstOrDefault(a => a.Id == accountId) is not { } account)
            return null;
        var sizes = _mail.GetFolderSizes(accountId);
        // Only folders with a known size are listed, largest first.
        var folders = _mail.GetFolders().Where(f => f.AccountId == accountId && sizes.ContainsKey(f.Id))
            .Select(f => new FolderUsage(f.Name, FolderNode.GlyphFor(f.Role), sizes[f.Id], f.MessageCount))
            .OrderByDescending(u => u.Size).ToList();
        // The address is shown only when there is more than one account to tell apart.
        return new MailboxSpaceReport(account, accounts.Count > 1, quota, folders);
    }

    /// <summary>Pins the folder to Favorites, or takes it off.</summary>
    public void ToggleFavorite(MailFolder folder)
    {
        var key = FolderNode.KeyOf(folder);
        SaveFavorites(_favorites.Keys.Contains(key) ? _favorites.Without(key) : _favorites.With(key));
        Refresh();
    }

    /// <summary>Hides the row's unread count, or shows it again.</summary>
    public void ToggleUnreadHidden(TreeNode node)
    {
        var others = _state.UnreadHidden.Where(k => k != node.Key).ToList();
        // A shorter list means the key was there and is now removed; otherwise the key is added.
        SaveState(_state with { UnreadHidden = others.Count < _state.UnreadHidden.Count ? others : [.. others, node.Key] });
        Refresh();
    }

    /// <summary>Favorites changed on another PC.</summary>
    public void ReloadFavorites()
    {
        LoadFavorites();
        Refresh();
    }

    /// <summary>A renamed or moved folder keeps its place in Favorites and what the pane remembers of it,
    /// and so do the folders inside it.</summary>
    public void OnFolderRenamed(string accountId, string oldPath, string newPath)
    {
        var prefix = accountId + "|";
        // The renamed folder's own path, then any descendants under it. Without a row for the
        // folder, only its own path is rekeyed.
        var paths = _nodes.GetValueOrDefault(prefix + oldPath) is FolderNode node
            ? Descendants(node).Select(n => n.Folder.Path).Where(p => p.StartsWith(oldPath, StringComparison.Ordinal)).Prepend(oldPath)
            : [oldPath];
        var favorites = _favorites;
        var state = _state;
        foreach (var path in paths.Distinct().ToList())
        {
            // The old prefix is replaced and the rest of the path kept: renaming "Work" to
            // "Old/Work" turns "Work/Tax" into "Old/Work/Tax".
            var renamed = prefix + newPath + path[oldPath.Length..];
            favorites = favorites.Rekey(prefix + path, renamed);
            state = state.Rekey(prefix + path, renamed);
        }
        SaveFavorites(favorites);
        SaveState(state);
        // The rebuild comes after the rekeyed state is saved, so the renamed rows are found under
        // their new keys and the selection follows them.
        Refresh();

        static IEnumerable<FolderNode> Descendants(TreeNode parent) =>
            parent.Children.OfType<FolderNode>().SelectMany(c => Descendants(c).Prepend(c));
    }

    /// <summary>The saved Favorites, with any pinned under an account's synced key (as removing the account
    /// leaves them) put back under the account's id here.</summary>
    private void LoadFavorites()
    {
        var map = new AccountKeyMap(_accounts.GetAll(), _provider.Defaults?.EmailDomain);
        var saved = _settings.Load(SettingKeys.Favorites);
        // Entries filed under a synced account key are moved to this PC's account id; the mapper
        // returns null for anything else.
        var healed = saved.Normalize(account => AccountKey.IsKey(account) ? map.IdOf(account) : null);
        // Written back only when something was healed, so a plain load writes nothing.
        if (healed != saved) _settings.Save(SettingKeys.Favorites, healed);
        _favorites = healed;
    }

    private void SaveFavorites(FavoriteFolders favorites)
    {
        _favorites = favorites;
        _settings.Save(SettingKeys.Favorites, favorites);
    }

    private void SaveState(FolderPaneState state)
    {
        _state = state;
        _settings.Save(SettingKeys.FolderPane, state);
    }
}
