using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>The look tip — one small, skippable offer to choose a look in Settings.</summary>
public sealed partial class LookTip : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly IAccountStore _accounts;
    private readonly IMailCache _mail;
    private readonly ViewState _view;
    private readonly AppearanceState _appearance;
    private readonly UpdateService _updates;
    private readonly DefaultMailApp _defaultMailApp;
    private readonly DispatcherTimer _timer = new() { Interval = LookTipRule.Delay };

    public LookTip(ISettingsStore settings, IAccountStore accounts, IMailCache mail, ViewState view,
                   AppearanceState appearance, UpdateService updates, DefaultMailApp defaultMailApp)
    {
        _settings = settings;
        _accounts = accounts;
        _mail = mail;
        _view = view;
        _appearance = appearance;
        _updates = updates;
        _defaultMailApp = defaultMailApp;
        _timer.Tick += (_, _) => Decide();
    }

    [ObservableProperty] public partial bool IsShowing { get; private set; }

    /// <summary>"Choose a look" was clicked — open Settings where the look is chosen.</summary>
    public event Action? OpenRequested;

    /// <summary>
    /// Start listening for a quiet moment. Called once the first view is up: the offer must never
    /// slow the first paint or compete with the messages filing in.
    /// </summary>
    public void Start() => _timer.Start();

    private void Decide()
    {
        var decision = LookTipRule.Decide(
            dismissed: _settings.Load<LookTipSettings>(SettingKeys.LookTip).Dismissed,
            lookChanged: _appearance.Settings.Theme is not null || _view.Settings.Preset != Presets.All[0].Id,
            hasAccounts: _accounts.GetAll().Count > 0,
            inboxHasMail: _mail.GetFolders().Any(f => f.Role == FolderRole.Inbox && f.MessageCount > 0),
            anotherBarShowing: _updates.IsReady || _defaultMailApp.IsOffering);

        // Unlike an update prompt, this one waits for a moment that's already quiet.
        if (decision == LookTipDecision.Wait) return;
        _timer.Stop();
        if (decision == LookTipDecision.Show) IsShowing = true;
    }

    [RelayCommand]
    private void Open()
    {
        OpenRequested?.Invoke();
        Dismiss();
    }

    /// <summary>Remember the answer for good. "Not now" for this launch is just Dismiss without saving.</summary>
    [RelayCommand]
    public void Dismiss()
    {
        if (!_settings.Load<LookTipSettings>(SettingKeys.LookTip).Dismissed)
            _settings.Save(SettingKeys.LookTip, new LookTipSettings { Dismissed = true });
        _timer.Stop();
        IsShowing = false;
    }
}
