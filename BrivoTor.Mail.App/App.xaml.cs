/*
 * Starts and stops the mail app. On startup it installs crash handlers, checks for the WebView2
 * runtime, checks or restores the settings database, opens or rebuilds the cache, builds the
 * dependency-injection container, and then shows the shell window and starts the background
 * services. A daily timer purges old message bodies, backs up user.db and checks the cache. When
 * the cache check fails, it leaves a marker that OpenCache acts on at the next start. Session end
 * sets a flag and saves open drafts, and OnExit reads that flag before tearing services down with
 * bounded waits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.SettingsSync;
using BrivoTor.Mail.Core.Sync;
using BrivoTor.Mail.Data;
using BrivoTor.Mail.Imap;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

namespace BrivoTor.Mail.App;

public partial class App : Application
{
    /// <summary>
    /// Null until Start builds the container. OnExit tests for null because startup can shut down
    /// before this point, for example when WebView2 is missing or the settings database is refused.
    /// </summary>
    ServiceProvider _services = null!;
    /// <summary>
    /// Held in a field so the timer stays reachable. A System.Threading.Timer that nothing
    /// references can be collected and stop firing.
    /// </summary>
    Timer _dailyChores = null!;
    /// <summary>
    /// Set only by the SessionEnding handler. OnExit reads it to skip installing a waiting update
    /// at sign-out or restart.
    /// </summary>
    bool _sessionEnding;

    /// <summary>
    /// Beside a cache that failed its integrity check while open, a marker that has it deleted
    /// and refilled from the server at the next start.
    /// </summary>
    const string RebuildMarker = ".rebuild";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The handlers and the start log line come first, so anything Start sets off is logged,
        // including background work that fails later.
        HandleCrashes();
        try
        {
            Start();
        }
        catch (Exception ex)
        {
            // Every exception thrown out of Start ends here. A wrapped InvalidOperationException
            // from PrepareDatabases reaches the user through ex.Message in the box below.
            Log.Error("Starting failed", ex);
            MessageBox.Show($"{Branding.ProductName} couldn't start.\n\n{ex.Message}\n\nDetails are in the log: {Log.Folder}",
                Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start. Start's own early returns use the same code.
            Shutdown(1);
        }
    }

    void Start()
    {
        // Makes the default Language of every element the user's UI culture, so WPF bindings
        // format dates and numbers in that culture instead of WPF's en-US default.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));

        // Without the WebView2 Runtime the mail list and message body render blank, with nothing to explain it.
        if (!WebView2IsInstalled())
        {
            // WebView2IsInstalled has already shown its message. Nothing else has been created, so
            // _services stays null for OnExit.
            Shutdown(1);
            return;
        }

        var dataDir = AppPaths.Data;
        Directory.CreateDirectory(dataDir);
        AttachmentFiles.CleanUpOpened(); // before anything new is opened
        var cachePath = Path.Combine(dataDir, "cache.db");

        // Runs before the container exists, so nothing has opened user.db yet. A restore or
        // start-afresh notice is held until the shell window is up.
        var (started, restoreNotice) = PrepareDatabases(dataDir);
        if (!started)
        {
            Shutdown(1);
            return;
        }

        // The cache is opened here and registered as a ready instance, so a damaged or mismatched
        // cache is deleted before any service can use it.
        var cache = OpenCache(cachePath);

        // Stores and services are singletons. Windows and their view models are transient, each
        // with a singleton Func that yields a new window per call. Interface registrations that
        // forward to one concrete type share that single instance. For example, MailCache serves
        // IMailCache, ISyncCache and IKnownSenders. Nothing is built until it is first resolved,
        // so the order of registration doesn't matter. Provider's defaults are read at resolve
        // time for the email domain and for account discovery.
        _services = new ServiceCollection()
            .AddSingleton(TimeProvider.System)
            .AddSingleton(_ => new UserDatabase(Path.Combine(dataDir, "user.db"), TimeProvider.System))
            .AddSingleton(cache)
            .AddSingleton<IUserDataChanges>(sp => sp.GetRequiredService<UserDatabase>())
            .AddSingleton<ISettingsStore, SettingsStore>()
            .AddSingleton<IAccountStore, AccountStore>()
            .AddSingleton<ICredentialStore>(_ => new WindowsCredentialStore(Branding.ProductName))
            .AddSingleton<IUserDataSync, UserDataSync>()
            .AddSingleton<SettingsSyncer>(sp => new SettingsSyncer(
                sp.GetRequiredService<ImapSessions>(), sp.GetRequiredService<IUserDataSync>(), sp.GetRequiredService<IUserDataChanges>(),
                sp.GetRequiredService<IAccountStore>(), sp.GetRequiredService<IReachability>(), sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<Provider>().Defaults?.EmailDomain, Environment.MachineName, Branding.ProductName))
            .AddSingleton<SettingsSyncService>()
            .AddSingleton<MailCache>()
            .AddSingleton<IMailCache>(sp => sp.GetRequiredService<MailCache>())
            .AddSingleton<ISyncCache>(sp => sp.GetRequiredService<MailCache>())
            .AddSingleton<IKnownSenders>(sp => sp.GetRequiredService<MailCache>())
            .AddSingleton<IReminderStore, ReminderStore>()
            .AddSingleton<IPrimarySenderStore, PrimarySenderStore>()
            .AddSingleton<IRecipientStore, RecipientStore>()
            .AddSingleton<IRemoteContentStore, RemoteContentStore>()
            .AddSingleton<IPinStore, PinStore>()
            .AddSingleton<IContactStore, ContactStore>()
            .AddSingleton<IAddressSuggestions>(sp => new AddressSuggestionSources(new IAddressSuggestions[]
            {
                sp.GetRequiredService<IContactStore>(), sp.GetRequiredService<IRecipientStore>()
            }))
            .AddSingleton<Reachability>()
            .AddSingleton<IReachability>(sp => sp.GetRequiredService<Reachability>())
            .AddSingleton<KnownSenders>()
            .AddSingleton<ISyncEngine, SyncEngine>()
            .AddSingleton<ImapSessions>()
            .AddSingleton<IAccountVerifier, AccountVerifier>()
            .AddSingleton<IFolderActions, FolderActions>()
            .AddSingleton<IMailActions, MailActions>()
            .AddSingleton<AttachmentFiles>()
            .AddSingleton<IMessageReader>(sp => new MessageReader(
                sp.GetRequiredService<ImapSessions>(), sp.GetRequiredService<IMailCache>(),
                sp.GetRequiredService<ISyncCache>(), sp.GetRequiredService<ILocalMail>(),
                sp.GetRequiredService<Provider>().Defaults?.EmailDomain))
            .AddSingleton<IServerSearch, ServerSearch>()
            .AddSingleton<MailSender>()
            .AddSingleton<IMailSender>(sp => sp.GetRequiredService<MailSender>())
            .AddSingleton<IOutboxSender, OutboxSender>()
            .AddSingleton<ILocalMail, LocalMailStore>()
            .AddSingleton<IMailTransfer, MailTransfer>()
            .AddSingleton<Transfers>()
            .AddSingleton<Func<TransferWindow>>(sp => () => sp.GetRequiredService<TransferWindow>())
            .AddTransient<TransferWindow>()
            .AddTransient<AboutWindow>()
            .AddSingleton<Func<AboutWindow>>(sp => () => sp.GetRequiredService<AboutWindow>())
            .AddTransient<MailboxSpaceWindow>()
            .AddSingleton<Func<MailboxSpaceWindow>>(sp => () => sp.GetRequiredService<MailboxSpaceWindow>())
            .AddTransient<MoreSpaceWindow>()
            .AddSingleton<Func<MoreSpaceWindow>>(sp => () => sp.GetRequiredService<MoreSpaceWindow>())
            .AddTransient<UpdateCheckWindow>()
            .AddSingleton<Func<UpdateCheckWindow>>(sp => () => sp.GetRequiredService<UpdateCheckWindow>())
            .AddSingleton<UsageReporter>()
            .AddTransient<PrivacyWindow>()
            .AddSingleton<Func<PrivacyWindow>>(sp => () => sp.GetRequiredService<PrivacyWindow>())
            .AddTransient<LicenseWindow>()
            .AddSingleton<Func<LicenseWindow>>(sp => () => sp.GetRequiredService<LicenseWindow>())
            .AddSingleton<DefaultMailApp>()
            .AddSingleton<LookTip>()
            .AddTransient<FeedbackWindow>()
            .AddSingleton<Func<FeedbackWindow>>(sp => () => sp.GetRequiredService<FeedbackWindow>())
            .AddSingleton<HeaderViewer>()
            .AddSingleton<ConnectionDetails>()
            .AddTransient<HeadersWindow>()
            .AddSingleton<Func<HeadersWindow>>(sp => () => sp.GetRequiredService<HeadersWindow>())
            .AddSingleton<AuthenticationViewer>()
            .AddTransient<AuthenticationWindow>()
            .AddSingleton<Func<AuthenticationWindow>>(sp => () => sp.GetRequiredService<AuthenticationWindow>())
            .AddSingleton<Printer>()
            .AddTransient<PrintWindow>()
            .AddSingleton<Func<PrintWindow>>(sp => () => sp.GetRequiredService<PrintWindow>())
            .AddSingleton<ReminderService>()
            .AddSingleton<ReminderScheduler>()
            .AddTransient<ReminderDialog>()
            .AddSingleton<Func<ReminderDialog>>(sp => () => sp.GetRequiredService<ReminderDialog>())
            .AddTransient<RemindersViewModel>()
            .AddTransient<RemindersWindow>()
            .AddSingleton<Func<RemindersWindow>>(sp => () => sp.GetRequiredService<RemindersWindow>())
            .AddSingleton<NewMailAlerts>()
            .AddSingleton<Health>()
            .AddSingleton<FolderCommands>()
            .AddSingleton<Prefetcher>()
            .AddSingleton<PreviewFiller>()
            .AddTransient<TextPromptDialog>()
            .AddSingleton<Func<TextPromptDialog>>(sp => () => sp.GetRequiredService<TextPromptDialog>())
            .AddTransient<AddressDialog>()
            .AddSingleton<Func<AddressDialog>>(sp => () => sp.GetRequiredService<AddressDialog>())
            .AddTransient<TypedConfirmDialog>()
            .AddSingleton<Func<TypedConfirmDialog>>(sp => () => sp.GetRequiredService<TypedConfirmDialog>())
            .AddTransient<FolderPickerDialog>()
            .AddSingleton<Func<FolderPickerDialog>>(sp => () => sp.GetRequiredService<FolderPickerDialog>())
            .AddSingleton<ViewState>()
            .AddSingleton<AppearanceState>()
            .AddSingleton<FolderPaneViewModel>()
            .AddSingleton<MessageListViewModel>()
            .AddSingleton<ShellViewModel>()
            .AddSingleton<ShellWindow>()
            .AddSingleton<Composer>()
            .AddSingleton<SupportOpener>()
            .AddTransient<ComposeViewModel>()
            .AddTransient<ComposeWindow>()
            .AddSingleton<Func<ComposeWindow>>(sp => () => sp.GetRequiredService<ComposeWindow>())
            .AddTransient<MessageViewModel>()
            .AddTransient<MessageWindow>()
            .AddSingleton<Func<MessageWindow>>(sp => () => sp.GetRequiredService<MessageWindow>())
            .AddSingleton<UpdateService>()
            .AddSingleton<Provider>()
            .AddSingleton<IAccountDiscovery>(sp => new AccountDiscovery(sp.GetRequiredService<Provider>().Defaults))
            .AddTransient<AccountSetupViewModel>()
            .AddTransient<AccountSetupWindow>()
            .AddSingleton<Func<AccountSetupWindow>>(sp => () => sp.GetRequiredService<AccountSetupWindow>())
            .AddSingleton<AccountRemoval>()
            .AddTransient<SettingsViewModel>()
            .AddTransient<SettingsWindow>()
            .AddSingleton<Func<SettingsWindow>>(sp => () => sp.GetRequiredService<SettingsWindow>())
            .AddTransient<AccountsViewModel>()
            .AddTransient<AccountsWindow>()
            .AddSingleton<Func<AccountsWindow>>(sp => () => sp.GetRequiredService<AccountsWindow>())
            .AddSingleton<PeopleOpener>()
            .AddTransient<PeopleViewModel>()
            .AddTransient<PeopleWindow>()
            .AddSingleton<Func<PeopleWindow>>(sp => () => sp.GetRequiredService<PeopleWindow>())
            .AddSingleton<WebmailContacts>()
            .AddSingleton<WebmailImport>()
            .AddTransient<WebmailImportViewModel>()
            .AddTransient<WebmailImportDialog>()
            .AddSingleton<Func<WebmailImportDialog>>(sp => () => sp.GetRequiredService<WebmailImportDialog>())
            .AddSingleton<OutlookImport>()
            .AddTransient<OutlookImportViewModel>()
            .AddTransient<OutlookImportDialog>()
            .AddSingleton<Func<OutlookImportDialog>>(sp => () => sp.GetRequiredService<OutlookImportDialog>())
            .AddTransient<ContactPickerDialog>()
            .AddSingleton<Func<ContactPickerDialog>>(sp => () => sp.GetRequiredService<ContactPickerDialog>())
            .BuildServiceProvider();

        // The result is discarded. The call only builds the account store and reads it once here,
        // before Health and the update service start.
        _services.GetRequiredService<IAccountStore>().GetAll();
        // Paired with CleanExit in OnExit.
        _services.GetRequiredService<Health>().Start();
        var updates = _services.GetRequiredService<UpdateService>();

        // If an update is waiting, this run restarts at once into the new version and the rest of
        // the startup (stores, cache, the window) belongs to that run instead.
        if (updates.TryApplyAtStartup())
        {
            // This exits with code 0. OnExit still runs its full teardown, because _services is
            // already set.
            Shutdown();
            return;
        }

        // Applied before the shell window is resolved, so the window opens with it.
        _services.GetRequiredService<AppearanceState>().Apply();

        var syncCache = _services.GetRequiredService<ISyncCache>();
        // The callback runs on a thread-pool thread, first one minute after start and then once a
        // day. Each of its three steps catches its own exceptions, so one failure neither skips
        // the others nor escapes the timer thread.
        _dailyChores = new Timer(_ =>
        {
            try
            {
                // The cutoff is thirty days before the moment the timer fires. A run at noon UTC
                // on one day removes bodies last viewed before noon UTC thirty days earlier.
                syncCache.DeleteBodiesViewedBefore(DateTimeOffset.UtcNow.AddDays(-30));
            }
            catch (Exception ex)
            {
                Log.Error("Purging old bodies failed", ex);
            }

            // This is the same call made at startup. In a session left running for days, it takes
            // each new day's copy, and it logs only when a copy was actually taken.
            BackUpUserDatabase(Path.Combine(dataDir, "user.db"));
            // Only writes the rebuild marker. The open cache keeps being used until the next start
            // deletes it.
            CheckCache(cachePath);
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromDays(1));

        _services.GetRequiredService<KnownSenders>().Start();
        // The shell is a singleton, so this resolves the one window that the Dispatcher handlers
        // below bring to the front.
        var shell = _services.GetRequiredService<ShellWindow>();
        shell.Show();

        // Shown only after the shell appears, so the dialog has a window behind it.
        if (restoreNotice != null)
            Dialogs.Show(restoreNotice, Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);

        // Arriving mailto links (a single instance forwards any a second launch was given), and one this run was given.
        var composer = _services.GetRequiredService<Composer>();
        // The request is handled through InvokeAsync so the shell and composer are touched on the
        // UI thread. A request that doesn't parse as a mailto link brings the window forward
        // instead, as with a plain second launch.
        SingleInstance.Listen(request => Dispatcher.InvokeAsync(() =>
        {
            var link = MailtoLink.Parse(request);
            if (link == null)
                shell.BringToFront();
            else
                composer.NewFromLink(link);
        }));
        // This run's own link is composed only after listening has begun, and only when the link
        // exists and parses.
        if (Program.StartupLink is { } startup && MailtoLink.Parse(startup) is { } link)
            composer.NewFromLink(link);

        _services.GetRequiredService<DefaultMailApp>().Start();
        _services.GetRequiredService<LookTip>().Start();
        _services.GetRequiredService<ReminderScheduler>().Start();
        _services.GetRequiredService<NewMailAlerts>().Start();
        _services.GetRequiredService<Prefetcher>().Start();
        var outbox = _services.GetRequiredService<IOutboxSender>();
        // Subscribed before Start, so a failure on the first sending attempt is already logged.
        outbox.Failed += ex => Log.Error("Sending from the Outbox failed", ex);
        outbox.Start();
        updates.Start();
        _services.GetRequiredService<SettingsSyncService>().Start();
        // The flag is set before the drafts are saved. The SessionEnding handler does both, and
        // OnExit later reads the flag.
        SessionEnding += (_, _) =>
        {
            _sessionEnding = true;
            KeepDraftsAtSessionEnd();
        };
    }

    /// <summary>
    /// Checking the databases before they are used, and keeping a dated copy of the settings.
    /// Returns the notice shown after the window appears, and whether to go on starting.
    /// </summary>
    static (bool Started, string? Notice) PrepareDatabases(string dataDir)
    {
        var userDbPath = Path.Combine(dataDir, "user.db");

        // Put the newest healthy copy back if the file is damaged, and say so afterwards.
        string? notice = null;
        try
        {
            // A healthy file skips this whole block, and notice stays null unless the schema check
            // below sets it.
            if (!DatabaseBackups.IsHealthy(userDbPath))
            {
                // A null result means no backup was found. The second wording below covers that
                // case.
                var restoredOn = DatabaseBackups.RestoreNewest(userDbPath, AppPaths.Backups, TimeProvider.System);
                notice = restoredOn is { } date
                    ? $"Your settings file was damaged, so the copy saved on {date.ToString("D", CultureInfo.CurrentCulture)} has been put back. Anything changed since then may be missing, and mail that was waiting to be sent or saved is not carried over. The damaged file is kept in the data folder (Help › About) in case support can recover it."
                    : $"Your settings file was damaged and there was no saved copy to put back, so the app has started afresh. Mail that was waiting to be sent or saved went with it. The damaged file is kept in the data folder (Help › About) in case support can recover it.";
                Log.Info(restoredOn is { } d
                    ? $"user.db was damaged; restored the copy from {d:yyyy-MM-dd}"
                    : "user.db was damaged and no backup existed; started afresh");
            }
        }
        catch (Exception ex)
        {
            // A failed check or restore stops startup. The message and data folder reach the user
            // through OnStartup's catch.
            throw new InvalidOperationException(
                "Your settings file was damaged and the saved copy couldn't be put back. The damaged file is still in the data folder, " + dataDir + ".", ex);
        }

        // A copy of the settings, once a day, before they are opened and changed this run: the source of a later restore.
        BackUpUserDatabase(userDbPath);

        // Newer refuses to start. Older sets the file aside and starts afresh. Any other fit falls
        // through and starts normally.
        switch (UserDatabase.Fit(userDbPath))
        {
            case SchemaFit.Newer:
                Log.Info("user.db was written by a newer version; not starting");
                MessageBox.Show($"The settings on this PC were saved by a newer version of {Branding.ProductName}, which this one can't read.\n\nInstall the newest version of {Branding.ProductName} from {Branding.Website}.",
                    Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                // The message is already shown, so Start only shuts down with code 1 and no second
                // notice.
                return (false, null);
            case SchemaFit.Older:
                // Returns the path the old file was moved to, and only its file name is logged.
                var set = DatabaseBackups.SetAside(userDbPath, "old", TimeProvider.System);
                Log.Info("user.db was from before 0.99; set aside as " + Path.GetFileName(set) + " and started afresh");
                // This replaces any restore notice set above, so at most one notice is shown.
                notice = $"Your settings on this PC were saved by a version of {Branding.ProductName} too old to carry over, so it has started afresh. Set up your email account again; your mail is still on the server, but mail that was waiting to be sent or saved is not carried over. The old settings file is kept in the data folder (Help › About).";
                break;
        }

        return (true, notice);
    }

    /// <summary>
    /// The cache, rebuildable from the server, so a damaged one is noted and deleted rather than opened.
    /// </summary>
    static CacheDatabase OpenCache(string path)
    {
        // A marker from CheckCache forces deletion even when the file now opens cleanly.
        if (File.Exists(path + RebuildMarker))
            DeleteCache(path, "was found damaged last time");

        try
        {
            // A cache that isn't this version's is dropped rather than migrated, and the
            // constructor below creates an empty one.
            if (CacheDatabase.Fit(path) != SchemaFit.Usable)
                DeleteCache(path, "wasn't this version's"); // nothing in it that isn't on the server
            return new CacheDatabase(path);
        }
        catch (SqliteException ex) when (DatabaseBackups.IsDamage(ex))
        {
            DeleteCache(path, "was damaged");
            // This second open has no handler of its own. If it fails, the start fails.
            return new CacheDatabase(path);
        }
    }

    /// <summary>
    /// An integrity check of the cache, while it is open: a damaged cache is rebuildable, deleted at
    /// the next start, so the whole app need not come down over it.
    /// </summary>
    static void CheckCache(string path)
    {
        try
        {
            // Runs on the timer thread while the cache is open. A healthy result writes nothing.
            if (DatabaseBackups.IsHealthy(path))
                return;
            // The text is for anyone who opens the folder. OpenCache only tests whether the marker
            // file exists.
            File.WriteAllText(path + RebuildMarker, $"cache.db failed its integrity check; {Branding.ProductName} deletes and refills it at the next start.");
            Log.Info("cache.db failed its integrity check; it will be deleted and refilled at the next start");
        }
        catch (Exception ex)
        {
            // A failed check is logged and the cache is left as it is, so the timer and the app
            // carry on.
            Log.Warn("Checking cache.db failed", ex);
        }
    }

    /// <summary>
    /// Removing a cache and its files, saying how many unsent changes went with it, if any.
    /// A marker left by an integrity check is consumed here too, whatever reason is given.
    /// </summary>
    static void DeleteCache(string path, string why)
    {
        // Counted before the files go, since the count can't be read afterwards. A null result and
        // a zero count both leave the log line without a count. For example, 3 pending gives "
        // with 3 unsent changes".
        var pending = CacheDatabase.PendingOpsIn(path);

        // The WAL and shared-memory sidecars are removed with the database, so a stale journal
        // isn't replayed into the fresh file. File.Delete doesn't fail on a file that doesn't
        // exist.
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + RebuildMarker })
            File.Delete(file);

        Log.Info($"cache.db {why}; deleted"
            + (pending is > 0 ? $" with {pending} unsent changes" : "")
            + ", the server refills it");
    }

    /// <summary>
    /// A dated copy of the settings, once a day.
    /// </summary>
    static void BackUpUserDatabase(string path)
    {
        try
        {
            // A null result means no copy was made this time, and then nothing is logged.
            if (DatabaseBackups.Daily(path, AppPaths.Backups, TimeProvider.System) is { } taken)
                Log.Info("Backed up user.db to " + Path.GetFileName(taken));
        }
        catch (Exception ex)
        {
            // Used both at startup and by the timer, so a failed backup is only logged and never
            // stops either one.
            Log.Warn("Backing up user.db failed", ex);
        }
    }

    /// <summary>
    /// On session end (sign-out, restart) there's no second to render a prompt, but a draft in an
    /// open compose window is saved without it the way closing the window would.
    /// </summary>
    internal void KeepDraftsAtSessionEnd()
    {
        // With no compose windows open, WhenAll over the empty set is already complete and the
        // method returns at once.
        var saves = Task.WhenAll(Windows.OfType<ComposeWindow>().Select(w => w.SaveForShutdownAsync()));
        if (saves.IsCompleted) return;

        // Pump the dispatcher while the saves run, with a ceiling, so the session can end regardless.
        var frame = new DispatcherFrame();
        // Both continuations run on the UI context, so frame.Continue is set on the dispatcher
        // thread. Whichever finishes first, the saves or the four-second delay, ends the frame.
        saves.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
        Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(
            _ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
        // A nested message loop keeps the dispatcher running, so saves that resume on the UI
        // thread can finish while this handler blocks.
        Dispatcher.PushFrame(frame);
    }

    void HandleCrashes()
    {
        Log.DeleteOld();
        // Builds from 22000 upward are reported as Windows 11 by DefaultMailAppRule, and every
        // other build as Windows 10.
        Log.Info($"Started {typeof(App).Assembly.GetName().Version} on Windows {(DefaultMailAppRule.IsWindows11(Environment.OSVersion.Version.Build) ? "11" : "10")}");

        DispatcherUnhandledException += (_, e) =>
        {
            Log.Error("Unexpected error", e.Exception);
            MessageBox.Show($"Something went wrong, but {Branding.ProductName} will keep running.\n\n{e.Exception.Message}\n\nDetails are in the log: {Log.Folder}",
                Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the box is closed.
            e.Handled = true;
        };

        // A background task must observe its own exceptions, and this is the safety net.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("Unobserved task error", e.Exception);
            // Marking it observed keeps the unobserved exception from being rethrown under an
            // escalation policy.
            e.SetObserved();
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // This handler can only log, because the process terminates afterwards. A
            // non-Exception object is ignored.
            if (e.ExceptionObject is Exception ex)
                Log.Fatal("Fatal error", ex);
        };
    }

    /// <summary>
    /// Shows the WebView2 Runtime's absence once, with where to get it.
    /// </summary>
    static bool WebView2IsInstalled()
    {
        try
        {
            // The call throws when no runtime is found, and any exception here is taken as the
            // runtime being absent.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("WebView2 runtime not found", ex);
            MessageBox.Show(Branding.ProductName + " needs the Microsoft Edge WebView2 Runtime to show mail, and this PC doesn't have it.\n\nInstall it from https://developer.microsoft.com/microsoft-edge/webview2/ (choose the Evergreen Bootstrapper), or run " + Branding.ProductName + "'s Setup.exe again, which installs it.",
                Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null when startup stopped before the container was built. In that case only the base
        // handler runs.
        if (_services != null)
        {
            _services.GetRequiredService<Health>().CleanExit();
            if (!_sessionEnding)
                _services.GetRequiredService<UpdateService>().TryApplyOnExit(); // an ordinary quit installs a waiting update; not at sign-out or restart
            (_services.GetRequiredService<IOutboxSender>() as IDisposable)?.Dispose(); // sending attempts stop
            AttachmentFiles.CleanUpOpened(); // nothing is open any more
            // The token cancels the flush after two seconds, and the Wait below gives flush and
            // stop together the same ceiling.
            using var flush = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var settingsSync = _services.GetRequiredService<SettingsSyncer>();
            // StopAsync runs after the flush whether it completed, failed or was cancelled. Unwrap
            // waits on the stop itself.
            settingsSync.FlushAsync(flush.Token).ContinueWith(_ => settingsSync.StopAsync()).Unwrap()
                .Wait(TimeSpan.FromSeconds(2));
            // Sync engine and IMAP sessions are disposed in parallel, with at most three more
            // seconds before exit goes on.
            Task.WhenAll(_services.GetRequiredService<ISyncEngine>().DisposeAsync().AsTask(),
                _services.GetRequiredService<ImapSessions>().DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(3));
        }
        base.OnExit(e);
    }
}
