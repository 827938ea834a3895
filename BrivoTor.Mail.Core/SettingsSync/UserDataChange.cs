namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>
/// Which kinds of user data a change reached, and where it came from.
/// </summary>
public sealed record UserDataChange(UserDataKinds Kinds, ChangeOrigin Origin);
