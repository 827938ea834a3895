namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// The setup wizard's steps.
/// </summary>
public enum SetupStep { SignIn, Name, Sync }

/// <summary>
/// How the setup wizard ended.
/// </summary>
public enum SetupOutcome { Cancelled, SignedIn, Advanced }
