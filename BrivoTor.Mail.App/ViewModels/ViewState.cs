using CommunityToolkit.Mvvm.ComponentModel;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>The view's settings, saved whenever they change and restored each launch — except the sort
/// order, which starts fresh every launch.</summary>
public sealed partial class ViewState : ObservableObject
{
    private readonly ISettingsStore _store;

    public ViewState(ISettingsStore settings)
    {
        _store = settings;
        var fresh = new ViewSettings();
        var saved = settings.Load(SettingKeys.View);
        // Restores the saved view but takes the sort fields from a new ViewSettings.
        Settings = saved with { SortBy = fresh.SortBy, SortDescending = fresh.SortDescending };
    }

    [ObservableProperty]
    private ViewSettings _settings;

    partial void OnSettingsChanged(ViewSettings oldValue, ViewSettings newValue)
    {
        // The old value is null only on the constructor's first assignment, so restoring never
        // writes back.
        if (oldValue is not null)
            _store.Save(SettingKeys.View, newValue);
    }
}
