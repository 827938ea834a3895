namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// The setup wizard's steps.
/// </summary>
public enum SetupStep { SignIn, Name, Sync }

/// <summary>
/// How the setup wizard ended.
/// </summary>
public enum SetupOutcome { Cancelled, SignedIn, Advanced }

/// <summary>
/// What the setup wizard hands back: how it ended, the account, and the typed password for Advanced setup to carry on with.
/// </summary>
public sealed record AccountSetupResult(SetupOutcome Outcome, Core.Accounts.Account? Account, string Password);
