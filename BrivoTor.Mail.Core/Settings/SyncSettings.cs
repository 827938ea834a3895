namespace BrivoTor.Mail.Core.Settings;

/// <summary>Background-synchronization preferences, scoped to this device.</summary>
public sealed record SyncSettings
{
	/// <summary>Whether the background timer is engaged. Off until the person turns it on.</summary>
	public bool Enabled { get; init; }

	/// <summary>Which account is mirrored.</summary>
	public string AccountId { get; init; }
}
