using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>The user's appearance choices, with the routing and write-back the appearance
/// settings page does, shared so the other pages follow the theme too.</summary>
public sealed partial class AppearanceState : ObservableObject
{
    /// <summary>
    /// Settings is assigned once in the constructor and afterwards only through Update and Reload,
    /// so every later change goes through OnSettingsChanged.
    /// </summary>
    private readonly ISettingsStore _store;
    private bool _loading;

    public AppearanceState(ISettingsStore store, IUserDataChanges changes)
    {
        _store = store;
        Settings = store.Load<AppearanceSettings>(SettingKeys.Appearance);
        changes.Changed += change =>
        {
            // Local changes have already been saved and applied by the property itself, so only
            // changes that arrived by sync need a reload.
            if (change.Origin == ChangeOrigin.Sync && change.Kinds.HasFlag(UserDataKinds.Appearance))
                Application.Current.Dispatcher.BeginInvoke(Reload);
        };
    }

    [ObservableProperty]
    private AppearanceSettings settings = null!;

    /// <summary>
    /// A missing theme falls back to the default theme's id.
    /// </summary>
    public string Theme => Settings.Theme ?? Services.Themes.Default.Id;

    /// <summary>Puts the theme on the window and the text scale on every open page.</summary>
    public void Apply()
    {
        Themes.Apply(Themes.Resolve(Theme, Settings));
        TextScale.Apply(Settings.TextSize);
    }

    /// <summary>Changes a copy and lets <see cref="OnSettingsChanged"/> save and apply it.
    /// The theme in effect is filled in before the transform.</summary>
    public void Update(Func<AppearanceSettings, AppearanceSettings> change)
        => Settings = change(Settings with { Theme = Theme });

    // Another device wrote the settings: take them and apply them without saving them back.
    private void Reload()
    {
        // Keeps OnSettingsChanged from writing synced settings back as a local change; finally
        // clears it even if Load throws.
        _loading = true;
        try { Settings = _store.Load<AppearanceSettings>(SettingKeys.Appearance); }
        finally { _loading = false; }
    }

    // Saving here rather than on every page: a change is written whichever page made it.
    partial void OnSettingsChanged(AppearanceSettings? oldValue, AppearanceSettings newValue)
    {
        // oldValue is null only for the constructor's assignment, so loading neither saves nor
        // applies.
        if (oldValue != null && !_loading)
            _store.Save(SettingKeys.Appearance, newValue);
        if (oldValue != null)
            Apply();
    }
}
