using System.Security.Cryptography;
using System.Windows;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using BrivoTor.Mail.Core.Mail;
using Velopack.Locators;
using static System.Security.SecurityElement;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Desktop notifications, for mail that arrived while the person was not looking.
///
/// Windows only shows a toast for a process that has an app user model id, which the
/// installed copy gets from Velopack. A copy run straight from the build output has none,
/// and shows no notifications.
/// </summary>
internal static class Toasts
{
    /// <summary>Null when this copy cannot have notifications (no identity, unpackaged build).</summary>
    private static readonly Lazy<ToastNotifier?> Notifier = new(Create);

    /// <summary>
    /// The group every new-mail toast is filed under.
    /// </summary>
    private const string Group = "newmail";

    /// <summary>
    /// Runs once through Lazy; a null result stays for the life of the process, so there is no
    /// retry.
    /// </summary>
    private static ToastNotifier? Create()
    {
        try
        {
            var id = VelopackLocator.Current.AppUserModelId;
            if (string.IsNullOrEmpty(id))
            {
                Log.Info("Notifications off: this copy has no app id (they come with the installed version).");
                return null;
            }
            return ToastNotificationManager.CreateToastNotifier(id);
        }
        catch (Exception ex)
        {
            Log.Warn("Notifications off", ex);
            return null;
        }
    }

    public static void Show(NewMailAlert alert, string tag, Action onClick)
    {
        var notifier = Notifier.Value;
        if (notifier is null) return;

        var doc = new XmlDocument();
        // Every caller-supplied string is escaped so it stays text inside the toast XML.
        doc.LoadXml(Xml(alert));

        var toast = new ToastNotification(doc)
        {
            // Windows limits a tag's length, so it gets a short hash of the caller's.
            Tag = ShortTag(tag),
            Group = Group,
        };
        // Activation can arrive off the UI thread, so the click is handed to the dispatcher.
        toast.Activated += (_, _) => Application.Current.Dispatcher.BeginInvoke(onClick);
        try
        {
            notifier.Show(toast);
        }
        catch (Exception ex)
        {
            // A refused notification is logged and otherwise ignored.
            Log.Warn("Notification", ex);
        }
    }

    private static string Xml(NewMailAlert alert)
    {
        var lines = new System.Text.StringBuilder()
            .Append("<toast><visual><binding template=\"ToastGeneric\">")
            .Append("<text>").Append(Escape(alert.Title)).Append("</text>");
        foreach (var line in alert.Lines)
        {
            lines.Append("<text>").Append(Escape(line)).Append("</text>");
        }
        if (alert.Attribution is { } where)
        {
            lines.Append("<text placement=\"attribution\">").Append(Escape(where)).Append("</text>");
        }
        return lines.Append("</binding></visual><audio silent=\"true\"/></toast>").ToString();
    }

    private static string ShortTag(string tag) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tag))).Substring(0, 16);
}
