using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.Updates;
using Velopack;
using Velopack.Locators;

namespace BrivoTor.Mail.App.Services;

/// Checks quietly for a new version and installs it the way the user asked for: at start,
/// when the window closes, or only when they click Update. Nothing here runs until Start is
/// called, so the unit tests and a build that has no update address never touch the network.
public sealed partial class UpdateService : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly System.TimeProvider _clock;
    private readonly UsageReporter _usage;
    private readonly UpdateManager? _manager;
    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher of the thread that builds this service, so the
    /// checks it starts run there too.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new();
    private Task? _check;
    private bool _applyStarted;
    private string? _available, _error;
    private DateTimeOffset? _lastChecked;

    public UpdateService(ISettingsStore settings, System.TimeProvider clock, UsageReporter usage)
    {
        _settings = settings;
        _clock = clock;
        _usage = usage;
        var saved = settings.Load<UpdateSettings>(SettingKeys.Updates);
        // Mode is set while _manager is still null, so OnModeChanged saves the mode but schedules
        // nothing.
        Mode = saved.Mode;
        ReportUsage = saved.ReportUsage;
        // Each tick starts a check the user didn't ask for. Every check ends by calling Schedule,
        // which sets the next interval.
        _timer.Tick += async (_, _) => await CheckAsync(false);
        (_manager, Unavailable) = Create();
        if (Unavailable is not null) Log.Info($"Updates off: {Unavailable}");
        Refresh();
    }

    private static (UpdateManager? Manager, string? Unavailable) Create()
    {
        // No address for the feed means this build doesn't do updates.
        if (!Uri.TryCreate(Branding.UpdateUrl, UriKind.Absolute, out var feed) ||
            feed.Scheme != Uri.UriSchemeHttps || Branding.UpdateFeedPublicKey.Length == 0)
            return (null, "This build doesn't update itself.");
        var manager = new UpdateManager(new SignedWebSource(feed.ToString(),
            Branding.UpdateFeedPublicKey));
        // A manager for a copy that isn't installed is dropped, so Start, checks and Apply all do
        // nothing.
        return manager.IsInstalled ? (manager, null)
            : (null, "Updates come with the installed version.");
    }

    /// Why there are no updates, when there are none; null when there are.
    public string? Unavailable { get; }

    public bool IsAvailable => Unavailable is null;

    [ObservableProperty] public partial UpdateMode Mode { get; set; }
    /// Whether this install sends its version, settings and failure counts when it checks.
    [ObservableProperty] public partial bool ReportUsage { get; set; }
    public bool CanReportUsage => IsAvailable && _usage.IsAvailable;
    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady), nameof(ReadyText))]
    public partial string? ReadyVersion { get; private set; }
    public bool IsReady => ReadyVersion is not null;
    public string? ReadyText => ReadyVersion is { } v ? $"A new version of {Branding.ProductName} ({v}) is ready." : null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck)), NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    public partial bool IsBusy { get; private set; }
    public bool CanCheck => _manager is not null && !IsBusy;

    partial void OnModeChanged(UpdateMode oldValue, UpdateMode newValue)
    {
        _settings.Save(SettingKeys.Updates, _settings.Load<UpdateSettings>(SettingKeys.Updates) with { Mode = newValue });
        // The constructor sets Mode before the manager exists; Start schedules the first check.
        if (_manager is not null) Schedule(UpdatePolicy.FirstCheckDelay);
        Refresh();
    }

    partial void OnReportUsageChanged(bool value)
    {
        _settings.Save(SettingKeys.Updates, _settings.Load<UpdateSettings>(SettingKeys.Updates) with { ReportUsage = value });
    }

    /// Picks up a package downloaded earlier and schedules the first check.
    public void Start()
    {
        if (_manager is null) return;
        if (_manager.UpdatePendingRestart is { } pending)
        {
            // A package downloaded earlier is ready to install, unless installing it at
            // startup already failed.
            if (!UpdatePolicy.StartupInstallFailedBefore(
                    _settings.Load<UpdateSettings>(SettingKeys.Updates).StartupInstallTried,
                    pending.Version.ToString()))
                ReadyVersion = pending.Version.ToString();
        }
        else
        {
            // Nothing waits to be installed, so a marker left from an earlier attempt no
            // longer applies.
            var kept = _settings.Load<UpdateSettings>(SettingKeys.Updates);
            if (kept is not null && kept.StartupInstallTried is not null)
                _settings.Save(SettingKeys.Updates, kept with { StartupInstallTried = null });
        }
        Schedule(UpdatePolicy.FirstCheckDelay);
        Refresh();
    }

    private void Schedule(TimeSpan delay)
    {
        _timer.Stop();
        // The timer is stopped first, so a mode that doesn't check on a timer leaves none running.
        if (!UpdatePolicy.ChecksOnATimer(Mode)) return;
        _timer.Interval = delay;
        _timer.Start();
    }

    [RelayCommand(CanExecute = nameof(CanCheck))]
    public Task CheckAsync(bool userInitiated)
    {
        // Concurrent calls share the running check; the later caller's userInitiated is ignored.
        if (_check is { } running) return running;
        // A check that ends before its first await has already run its finally, so only a running one is kept.
        var check = RunCheckAsync(userInitiated);
        if (!check.IsCompleted) _check = check;
        return check;
    }

    private async Task RunCheckAsync(bool userInitiated)
    {
        if (_manager is null) return;
        var outcome = CheckOutcome.Failed;
        try
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                // No network is the normal situation for a laptop, and not a fault.
                outcome = CheckOutcome.Skipped;
                // A background check with no network clears any earlier error instead of showing
                // one.
                _error = userInitiated ? "No network connection." : null;
                return;
            }
            IsBusy = true;
            _error = null;
            StatusText = "Checking…";
            var update = await _manager.CheckForUpdatesAsync();
            _lastChecked = _clock.GetUtcNow();
            if (update is null)
            {
                _available = null;   // up to date, say so
                outcome = CheckOutcome.Ok;
                return;
            }
            _available = update.TargetFullRelease.Version.ToString();
            // A version that is already downloaded isn't fetched again; otherwise the mode decides
            // whether to download.
            if (_available == ReadyVersion || !UpdatePolicy.ShouldDownload(Mode, userInitiated))
            {
                outcome = CheckOutcome.Ok;
                return;
            }
            StatusText = $"Downloading version {_available}…";
            await DownloadVerifiedAsync(update);
            ReadyVersion = _available;
            Log.Info($"Update {_available} downloaded");
            outcome = CheckOutcome.Ok;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("Checking for updates failed", ex);
            _error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Clearing here lets the next call start a new check.
            _check = null;
            if (UpdatePolicy.ReportsUsage(ReportUsage, userInitiated, outcome))
                Tasks.LogFaults(_usage.SendAsync(), "Sending the usage line failed");
            // The normal cadence carries on whatever the outcome—a failed check is no reason to
            // stop trying.
            Schedule(UpdatePolicy.NextCheck(outcome));
            Refresh();
        }
    }

    /// A downloaded package is checked against the release list's size and hash before it
    /// counts as ready; a copy that doesn't match is damaged and is discarded rather than
    /// installed.
    private async Task DownloadVerifiedAsync(UpdateInfo update)
    {
        if (_manager is null) throw new InvalidOperationException("Updates are off.");
        var target = update.TargetFullRelease;
        var file = Path.Combine(PackagesDir, target.FileName);
        // Re-stating the target with no deltas downloads the full package.
        await _manager.DownloadUpdatesAsync(
            new UpdateInfo(target, update.IsDowngrade, null, []), p => StatusText = $"Downloading version {_available}… {p}%");
        var safe = await MatchesReleaseListAsync(target, file);
        // A copy that neither matches nor can be removed stays on disk, so it isn't installed
        // at all.
        var discarded = !safe && !Discard(file);
        var kept = _settings.Load<UpdateSettings>(SettingKeys.Updates);
        var marker = UpdatePolicy.MarkerAfterDownloadCheck(
            kept.StartupInstallTried, target.Version.ToString(), discarded);
        // Settings are written only when the marker actually changes.
        if (marker != kept.StartupInstallTried)
            _settings.Save(SettingKeys.Updates, kept with { StartupInstallTried = marker });
        // Throwing keeps ReadyVersion unset and leaves the outcome Failed in RunCheckAsync.
        if (safe) return;
        throw new InvalidOperationException(discarded
            ? $"The download of version {target.Version} was damaged and couldn't be removed, so it won't be installed. It'll be tried again later."
            : $"The download of version {target.Version} was damaged and has been discarded. It'll be tried again later.");
    }

    /// <summary>
    /// Throws when the locator reports no packages folder.
    /// </summary>
    private static string PackagesDir
        => VelopackLocator.Current.PackagesDir ?? throw new InvalidOperationException("This copy isn't installed.");

    /// What's on disk is what the release list says it should be. Older metadata that names
    /// only the SHA-1 is checked with that instead.
    private static async Task<bool> MatchesReleaseListAsync(VelopackAsset release, string file)
    {
        if (!File.Exists(file)) return false;
        await using var stream = File.OpenRead(file);
        // A size that doesn't match the release list is damage as much as a wrong hash.
        if (release.Size > 0 && stream.Length != release.Size)
        {
            Log.Info($"Package check failed: {stream.Length} bytes on disk, {release.Size} in the release list");
            return false;
        }
        // "[_, ..]" matches a non-empty SHA-256 string, which takes precedence over SHA-1. With
        // neither given, expected is empty and the check fails.
        var (expected, actual) = release.SHA256 is [_, ..] sha256
            ? (sha256, Convert.ToHexString(await SHA256.HashDataAsync(stream)))
            : (release.SHA1 ?? "", Convert.ToHexString(await SHA1.HashDataAsync(stream)));
        // Case is ignored because Convert.ToHexString yields uppercase digits.
        if (expected.Length > 0 && expected.Equals(actual, StringComparison.OrdinalIgnoreCase))
            return true;
        Log.Info("Package check failed: the hash on disk isn't the release list's");
        return false;
    }

    /// Deletes a damaged package. False when the file can't be deleted.
    private static bool Discard(string file)
    {
        // File.Delete doesn't throw for a file that's already gone, so a missing package counts as
        // discarded.
        try { File.Delete(file); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Couldn't discard the update package", ex);
            return false;
        }
    }

    /// An update that's waiting is applied as this app starts, so the new version is running
    /// before the first window opens, then started again. False when nothing is waiting, the
    /// mode doesn't install at start, or installing this version at start failed before.
    public bool TryApplyAtStartup()
    {
        var pending = _manager?.UpdatePendingRestart;
        if (pending is null || !UpdatePolicy.AppliesAtStartup(Mode)) return false;
        var kept = _settings.Load<UpdateSettings>(SettingKeys.Updates);
        var version = pending.Version.ToString();
        if (UpdatePolicy.StartupInstallFailedBefore(kept.StartupInstallTried, version))
        {
            // The last attempt at this version didn't finish, so its package is discarded to be
            // downloaded again; the marker is cleared only once it's gone.
            Log.Info($"Update {version} couldn't be installed at the last start; its package is discarded and will be downloaded again");
            if (Discard(Path.Combine(PackagesDir, pending.FileName)))
                _settings.Save(SettingKeys.Updates, kept with { StartupInstallTried = null });
            return false;
        }
        // The marker is saved before Apply, so a startup install that doesn't finish is seen at
        // the next start, and the package is discarded rather than installed again.
        _settings.Save(SettingKeys.Updates, kept with { StartupInstallTried = version });
        return Apply(restart: true);
    }

    /// On a normal exit the waiting version is installed once this process is gone. No
    /// restart—there's nothing to bring back.
    public void TryApplyOnExit()
    {
        // ReadyVersion is set only by a finished download or by Start finding a pending package.
        if (ReadyVersion is not null && UpdatePolicy.AppliesOnExit(Mode))
            Apply(restart: false);
    }

    private bool Apply(bool restart)
    {
        // Later calls return the first call's result and never start the updater a second time.
        if (_applyStarted || _manager is null) return _applyStarted;
        try
        {
            // The updater is started only once.
            _manager.WaitExitThenApplyUpdates((VelopackAsset?)null, silent: true, restart: restart);
            _applyStarted = true;
            Log.Info($"Installing update {ReadyVersion ?? _manager.UpdatePendingRestart?.Version.ToString()} on exit (restart: {restart})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("Couldn't start installing the update", ex);
            _error = ex.Message;
            Refresh();
        }
        return _applyStarted;
    }

    [RelayCommand]
    public void RestartToUpdate()
    {
        if (ReadyVersion is null || _manager is null) return;
        // Any open compose window blocks the restart, because Shutdown would close it.
        if (Application.Current.Windows.OfType<ComposeWindow>().Any())
        {
            Dialogs.Show("Send or save the messages you're writing, then click Update now.",
                "Update now", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }
        // Shutdown happens only once the updater has started.
        if (Apply(restart: true)) Application.Current.Shutdown();
    }

    private void Refresh()
    {
        // The order is the priority: unavailability first, then a running check keeps its progress
        // text, then error, ready, available, last checked.
        StatusText = Unavailable is not null ? Unavailable
            : IsBusy ? StatusText
            : _error is not null ? $"Couldn't check for updates: {_error}"
            : ReadyVersion is not null
                ? (Mode == UpdateMode.AutoInstall
                    ? $"Version {ReadyVersion} is downloaded. It installs when you close {Branding.ProductName}, or sooner with Update now."
                    : $"Version {ReadyVersion} is downloaded and ready.")
            : _available is { } v ? $"Version {v} is available."
            : _lastChecked is { } t ? $"You have the latest version (checked {t.ToLocalTime():t})."
            : Mode == UpdateMode.ManualOnly ? "Not checked yet."
            : "Checks in the background.";
    }
}
