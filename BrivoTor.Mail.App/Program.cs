using System.IO;

using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

using Velopack;

namespace BrivoTor.Mail.App;

public static class Program
{
    /// Set when the process was restarted by an update.
    public static bool Updated { get; private set; }

    /// The `mailto:` address Windows launched us with, if any.
    public static string? StartupLink { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Relative paths then resolve from the user profile; if that fails, startup carries on in
        // the inherited directory.
        try { Directory.SetCurrentDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }

        // Velopack hooks run first, before any window exists; updates are never applied on their
        // own at startup.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .SetLogger(new VelopackLog()) // the applier's errors belong in our log, not in a void
            .OnRestarted(_ => Updated = true)
            .OnBeforeUninstallFastCallback(_ => MailClientRegistration.Unregister()) // let go of Default apps before the files go
            .Run();

        StartupLink = args.FirstOrDefault(MailtoLink.IsMailto);
        if (!SingleInstance.Claim(StartupLink)) return; // a window was raised or the link forwarded; nothing left for this instance

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
