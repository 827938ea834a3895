/*
 * Names settings documents with typed keys: each SettingKey pairs a document name with a PerDevice
 * flag, and its type parameter fixes the record stored under that name, which must have a
 * parameterless constructor. SettingKeys holds one static readonly key per document, created once
 * when the class is first used and shared by every caller that reads or writes that setting.
 */
namespace BrivoTor.Mail.Core.Settings;

/// <summary>Identifies one independently migratable JSON document in the settings folder.</summary>
public sealed record SettingKey<T>(string Name, bool PerDevice) where T : new();

/// <summary>The complete catalogue of settings.</summary>
public static class SettingKeys
{
	/// <summary>
	/// View, Favorites and Appearance are the only keys here with PerDevice set to false.
	/// </summary>
	public static readonly SettingKey<ViewSettings> View = new("view", PerDevice: false);
	/// <summary>
	/// Four keys share the WindowPlacement type, so only their Name tells their documents apart and
	/// each name must stay distinct.
	/// </summary>
	public static readonly SettingKey<WindowPlacement> Window = new("window", PerDevice: true);
	public static readonly SettingKey<WindowPlacement> MessageWindow = new("messageWindow", PerDevice: true);
	public static readonly SettingKey<WindowPlacement> ComposeWindow = new("composeWindow", PerDevice: true);
	public static readonly SettingKey<WindowPlacement> PeopleWindow = new("peopleWindow", PerDevice: true);
	public static readonly SettingKey<FolderPaneState> FolderPane = new("folderPane", PerDevice: true);
	public static readonly SettingKey<FavoriteFolders> Favorites = new("favorites", PerDevice: false);
	public static readonly SettingKey<AppearanceSettings> Appearance = new("appearance", PerDevice: false);
	public static readonly SettingKey<UpdateSettings> Updates = new("updates", PerDevice: true);
	public static readonly SettingKey<SyncSettings> Sync = new("sync", PerDevice: true);
	public static readonly SettingKey<DefaultMailAppSettings> DefaultMailApp = new("defaultMailApp", PerDevice: true);
	public static readonly SettingKey<LookTipSettings> LookTip = new("lookTip", PerDevice: true);
	public static readonly SettingKey<HealthSettings> Health = new("health", PerDevice: true);
}
