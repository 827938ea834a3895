using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Views;

/// <summary>One node of the picker's tree; <see cref="Folder"/> is <c>null</c> for the account's top level,
/// a <see cref="MailFolder"/> otherwise. <see cref="Choosable"/> is what stops a move onto the current
/// place or onto the folder inside itself.</summary>
public sealed record PickerNode(
    string Name, MailFolder? Folder, IReadOnlyList<PickerNode> Children, bool Choosable)
{
    /// <summary>The node's Segoe Fluent icon: a network for the account's top level, a folder otherwise.</summary>
    public string Glyph => Folder is null ? "\uE77B" : "\uE8B7"; // e8b7 = folder, e77b = network
}

/// <summary>The folder picker, both the move one and the store-a-message one.</summary>
public partial class FolderPickerDialog : Window
{
    /// <summary>
    /// Set by selection or by double-click, but returned only when the dialog closes with a true
    /// result.
    /// </summary>
    PickerNode? _chosen;

    public FolderPickerDialog() => InitializeComponent();

    /// <summary>Asks where to put <paramref name="moving"/>; <paramref name="accountAddress"/> names the
    /// account's top level and <paramref name="accountFolders"/> is every folder there.</summary>
    public PickerNode? Ask(string accountAddress, MailFolder moving, IReadOnlyList<MailFolder> accountFolders)
    {
        Title = "Move \"" + moving.Name + "\"";
        Heading.Text = Title;
        Subtitle.Text = "Choose the folder to put it in.";

        // One root for the account. Excluding the moving folder also drops its whole subtree, so
        // it cannot go inside itself. The top level is choosable only when the folder is not
        // already there.
        IReadOnlyList<PickerNode> accounts =
        [
            new PickerNode(accountAddress + " (top level)", null,
                Build(accountFolders, f => f.Id != moving.Id,
                      f => f.Path != moving.ParentPath // a no-op move, so not choosable either
                  ), Choosable: moving.ParentPath is not null),
        ];
        Tree.ItemsSource = accounts;

        // Cancel or closing the window gives null, whatever was selected.
        return ShowDialog() == true ? _chosen : null;
    }

    /// <summary>Asks for a message's destination among the mailboxes of each account in <paramref name="accounts"/>, each account under its own
    /// heading. Only selectable, non-virtual mailboxes other than <paramref name="current"/> can be chosen; <paramref name="current"/> is
    /// <c>null</c> for a message not stored anywhere yet.</summary>
    public MailFolder? AskMessageTarget(string title, string subtitle, MailFolder? current,
        IReadOnlyList<(string Account, IReadOnlyList<MailFolder> Mailboxes)> accounts)
    {
        Title = title;
        Heading.Text = title;
        Subtitle.Text = subtitle;
        // Accounts with no mailboxes get no heading. Headings are never choosable, so a confirmed
        // pick is always a folder, never an account.
        Tree.ItemsSource = accounts
            .Where(a => a.Mailboxes.Count > 0)
            .Select(a => new PickerNode(a.Account, null, Build(a.Mailboxes, static _ => true,
                f => f is { Selectable: true, IsVirtual: false } && f.Id != current?.Id), Choosable: false))
            .ToList();

        return ShowDialog() != true ? null : _chosen?.Folder;
    }

    /// <summary>Builds the tree under one level of <paramref name="folders"/> (those passed in, their children a lookup away), keeping only what
    /// <paramref name="include"/> keeps; what it drops takes its subfolders with it, and a folder whose parent is not among
    /// <paramref name="folders"/> sits at the top.</summary>
    static IReadOnlyList<PickerNode> Build(IReadOnlyList<MailFolder> folders, Func<MailFolder, bool> include,
        Func<MailFolder, bool> choosable)
    {
        // Paths come from every folder, not just included ones. So a dropped folder's children are
        // keyed under a parent that NodesUnder never reaches.
        var paths = folders.Select(f => f.Path).ToHashSet();
        // Only a missing parent, or one outside folders, maps to the root key "".
        var byParent = folders.Where(include).ToLookup(f => f.ParentPath is { } p && paths.Contains(p) ? p : "");
        return NodesUnder("");

        // Folders with a role come first in role order, the rest after, each group by name
        // ignoring case.
        IReadOnlyList<PickerNode> NodesUnder(string parentPath) => byParent[parentPath].OrderBy(f => f.Role ?? (FolderRole)int.MaxValue)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new PickerNode(f.Name, f, NodesUnder(f.Path), choosable(f))).ToList();
    }

    void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        _chosen = e.NewValue as PickerNode;
        // Clearing the selection, or moving it to a non-choosable node, disables OK.
        OkButton.IsEnabled = _chosen?.Choosable == true;
    }

    /// <summary>Double-clicking a folder picks it too.</summary>
    void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the expander's toggle must not pick the folder.
        if (e.OriginalSource is DependencyObject source && source.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>() is not null)
            return; // those are the expander's, whose whole point is not to choose anything.
        // Double-clicking a non-choosable node picks nothing.
        if ((e.OriginalSource as DependencyObject)?.FindAncestor<TreeViewItem>()?.DataContext is PickerNode { Choosable: true } node)
        {
            _chosen = node;
            DialogResult = true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
