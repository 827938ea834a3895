using System.IO;

namespace BrivoTor.Mail.App.Services;

public static class AppPaths
{
    /// <summary>
    /// Local, not roaming, app data. Backups and WebView2 sit beneath it, so changing this moves
    /// them too.
    /// </summary>
    public static string Data { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorveVia");

    /// <summary>Backups of the settings, copied before an update replaces the app.</summary>
    public static string Backups => Path.Combine(Data, "backups");

    /// <summary>Attachments the user has opened, which Windows's shell needs on a real disk.</summary>
    public static string OpenedAttachments { get; } = Path.Combine(Path.GetTempPath(), "LorveVia");

    public static string WebView2 => Path.Combine(Data, "WebView2");
}
