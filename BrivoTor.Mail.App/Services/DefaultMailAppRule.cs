namespace BrivoTor.Mail.App.Services;

/// <summary>
/// When to offer to become the default email app, and how Windows lets the user choose it: the
/// app can only ask, since Windows takes that choice in its own settings and nowhere else.
/// </summary>
public static class DefaultMailAppRule
{
    /// <summary>Windows 11 still reports itself as version 10; its builds start at 22000.</summary>
    public static bool IsWindows11(int build) => build >= 22000;

    /// <summary>Offered once, to someone with an account, and only while the choice is still open to make.</summary>
    public static bool ShouldOffer(bool isWindows, bool registered, bool alreadyDefault, bool hasAccounts, bool offeredBefore) =>
        isWindows && registered && !alreadyDefault && hasAccounts && !offeredBefore;

    /// <summary>The steps in Windows' own settings, which differ between the two versions.</summary>
    public static string HowToChoose(bool windows11, string product) => windows11
        ? $"In Windows Settings, under Apps › Default apps, choose {product}, then choose it for MAILTO."
        : $"In Windows Settings, under Apps › Default apps › Email, choose {product}.";

    /// <summary>The Default apps page; Windows 11 opens it at the app registered under this name.</summary>
    public static string SettingsUri(string clientName) =>
        "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(clientName);
}
