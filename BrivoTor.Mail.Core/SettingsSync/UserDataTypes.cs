namespace BrivoTor.Mail.Core.SettingsSync;

/// <summary>The kinds of user data that sync between PCs.</summary>
[Flags]
public enum UserDataKinds
{
    /// <summary>
    /// These are bit flags, so one value can name several kinds at once. Each member must stay a
    /// distinct power of two.
    /// </summary>
    None = 0,
    Favorites = 1,
    Appearance = 2,
    Pins = 4,
    Reminders = 8,
    RemoteContentAllowlist = 16,
    Recipients = 32,
    Contacts = 64,
    PrimarySenders = 128,
}

/// <summary>Where a change came from: an edit on this PC, or another PC through sync.</summary>
public enum ChangeOrigin { Local, Sync }

public interface IUserDataChanges
{
    event Action<UserDataChange>? Changed;
}

public interface IUserDataSync
{
    string DeviceId { get; }
    SyncDocument Export(string machine, DateTimeOffset written);
    UserDataKinds Import(SyncDocument toApply);
}
