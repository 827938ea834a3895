/*
 * Shows one message in its own window and closes it once a delete or move requested by the view
 * model succeeds. Width, height and maximized state come from saved settings and are saved again
 * on closing with the position cleared, and Placement.OverMainWindow positions the window when it
 * is built. The view model is detached on close.
 */
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using System.ComponentModel;
using System.Windows;

namespace BrivoTor.Mail.App.Views;

/// <summary>
/// A message in its own window.
/// </summary>
public partial class MessageWindow : Window
{
    private readonly MessageViewModel vm;
    private readonly ISettingsStore settings;

    public MessageWindow(MessageViewModel vm, ISettingsStore settings, FolderCommands folderCommands,
        IMailCache mail)
    {
        InitializeComponent();
        DataContext = this.vm = vm;
        vm.DeleteRequested += _ =>
        {
            if (vm.DeleteOpenMessage())
                Close();
        };
        // The move picker is titled with the display subject and given the message's current
        // folder; a null folder or a failed move leaves the window open.
        vm.MoveRequested += async message =>
        {
            var folder = folderCommands.PickMoveTarget(
                $"Move \"{Subjects.Display(message.Subject)}\"", "Choose the folder to move it to.",
                mail.GetFolder(message.FolderId));
            if (folder is not null && await vm.MoveOpenMessageAsync(folder))
                Close();
        };
        this.settings = settings;
        var saved = settings.Load<WindowPlacement>(SettingKeys.MessageWindow);
        Width = saved.Width;
        Height = saved.Height;
        if (saved.Maximized)
            WindowState = WindowState.Maximized;
        Placement.OverMainWindow(this);
    }

    public void Show(MessageSummary message)
    {
        Show();
        // The window appears first, and the message then loads in the background, is marked read,
        // and has any failure only logged.
        Tasks.LogFaults(vm.ShowAsync(message, markRead: true), "Showing the message failed");
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Stop listening to cache and reader events, or the closed window stays reachable from
        // them.
        vm.Detach();
        base.OnClosed(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        settings.Save(SettingKeys.MessageWindow,
            Placement.Capture(this) with { Left = null, Top = null });
        base.OnClosing(e);
    }
}
