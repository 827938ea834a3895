namespace BrivoTor.Mail.Core.Settings;

/// <summary>How the application handles its own releases, local to the current device.</summary>
public sealed record UpdateSettings
{
	/// <summary>The current, explicit choice between manual release checking and automated installation.</summary>
	public UpdateMode Mode { get; init; }
		= OperatingSystem.IsWindows() ? UpdateMode.AutoInstall : UpdateMode.None;

	/// <summary>The last release for which an install at startup was tried.</summary>
	public string StartupInstallTried { get; init; } = "";

	/// <summary>
	/// Whether this install sends its version number back to the release server.
	/// On by default; it can be switched off in Settings.
	/// </summary>
	public bool ReportUsage { get; init; } = true;

	/// <summary>The version last reported to the release server.</summary>
	public string ReportedVersion { get; init; }
}
