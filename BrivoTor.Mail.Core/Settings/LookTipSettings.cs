namespace BrivoTor.Mail.Core.Settings;

/// <summary>Remembers that the one‑time "feel free to play about" nudge has been shown.</summary>
public sealed record LookTipSettings
{
	/// <summary>False until the app has pointed the user at the custom look once.</summary>
	public bool Dismissed { get; init; }
}
