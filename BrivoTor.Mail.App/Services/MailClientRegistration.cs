using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Registers the app as a mail client: once for the user, not the machine, since the installer
/// has nothing to do with it. Registering changes nothing about who the default is — Windows
/// keeps its own say in the matter.
/// </summary>
public static class MailClientRegistration
{
    public const string ClientName = "LorveVia";
    public const string ProgId = "LorveVia.mailto";

    /// <summary>
    /// Both keys live under the current user, so no elevation is needed and other accounts are
    /// untouched.
    /// </summary>
    private const string ClassKey = @"Software\Classes\" + ProgId;
    private const string ClientKey = @"Software\Clients\Mail\" + ClientName;
    private const string RegisteredApplications = @"Software\RegisteredApplications";
    private const string UserChoice =
        @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// Register every time the app starts: nothing matching is written when there's nothing to
    /// change, and it keeps the path to the exe current after an update. False if the registry
    /// couldn't be written.
    /// </summary>
    public static bool Register(string exePath, string productName, string description)
    {
        try
        {
            // Stays false when every value already matched, so a routine start writes nothing and
            // sends no notification.
            bool changed = false;

            using (var protocol = Registry.CurrentUser.CreateSubKey(ClassKey)!)
            {
                changed |= Set(protocol, "", $"URL:{productName} link");
                // An empty "URL Protocol" value is what marks this class as a URL scheme handler.
                changed |= Set(protocol, "URL Protocol", "");
                using (var icon = protocol.CreateSubKey("DefaultIcon")!)
                    changed |= Set(icon, "", $"\"{exePath}\",0");
                // "%1" is replaced by the clicked link, quoted so a link with spaces arrives as
                // one argument.
                using (var command = protocol.CreateSubKey(@"shell\open\command")!)
                    changed |= Set(command, "", $"\"{exePath}\" \"%1\"");
            }

            using (var client = Registry.CurrentUser.CreateSubKey(ClientKey)!)
            {
                changed |= Set(client, "", productName);
                using (var icon = client.CreateSubKey("DefaultIcon")!)
                    changed |= Set(icon, "", $"\"{exePath}\",0");
                using (var command = client.CreateSubKey(@"shell\open\command")!)
                    changed |= Set(command, "", $"\"{exePath}\"");
                using (var capabilities = client.CreateSubKey("Capabilities")!)
                {
                    changed |= Set(capabilities, "ApplicationName", productName);
                    changed |= Set(capabilities, "ApplicationDescription", description);
                    changed |= Set(capabilities, "ApplicationIcon", $"\"{exePath}\",0");
                    using var urls = capabilities.CreateSubKey("URLAssociations")!;
                    changed |= Set(urls, "mailto", ProgId);
                }
            }

            // The value is a path to Capabilities within the same hive, and Default Apps finds the
            // app through it.
            using (var registered = Registry.CurrentUser.CreateSubKey(RegisteredApplications)!)
                changed |= Set(registered, ClientName, $@"{ClientKey}\Capabilities");

            if (changed)
            {
                Log.Info("Registered as an email app");
                AssociationsChanged();
            }
            return true;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warn("Couldn't register as an email app", e);
            return false;
        }
    }

    /// <summary>Take the registration away. Windows keeps its own choice of default, so do that too if that's what it is.</summary>
    public static void Unregister()
    {
        try
        {
            // A missing key is not an error, so unregistering twice or before any registration
            // does nothing.
            Registry.CurrentUser.DeleteSubKeyTree(ClassKey, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(ClientKey, throwOnMissingSubKey: false);
            using (var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplications, true))
                registered?.DeleteValue(ClientName, throwOnMissingValue: false);
            // Sent every time, since nothing here tracks whether anything was actually removed.
            AssociationsChanged();
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warn("Couldn't remove the email app registration", e);
        }
    }

    /// <summary>True if the protocol handler Windows would use for mail links is this app's.</summary>
    public static bool IsDefault()
    {
        try
        {
            // Windows writes this key itself and it is only read here; an absent key or value
            // means not the default.
            using var choice = Registry.CurrentUser.OpenSubKey(UserChoice);
            return string.Equals(choice?.GetValue("ProgId") as string, ProgId, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warn("Couldn't read the default email app", e);
            return false;
        }
    }

    /// <summary>Where Windows records its own choice. The ms-settings pane is where the user takes it.</summary>
    public static void OpenWindowsSettings()
    {
        try
        {
            // UseShellExecute is needed to hand a URI to the shell instead of running it as a
            // file.
            Process.Start(new ProcessStartInfo(DefaultMailAppRule.SettingsUri(ClientName)) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception)
        {
            Log.Warn("Couldn't open Windows Settings", e);
        }
    }

    // What the registry held before is what tells rewriting apart from leaving alone.
    private static bool Set(RegistryKey key, string name, string value)
    {
        // A missing value, or one of another type, reads as null and so gets rewritten as a
        // string.
        if (key.GetValue(name) as string == value) return false;
        key.SetValue(name, value);
        return true;
    }

    // Tells Explorer and friends that the ways to open a link changed, without making them restart.
    private static void AssociationsChanged() => SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, 0, 0);
}
