using System;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.Core.Updates;

// The rules for when updates are checked, downloaded and applied — so they can be tested
// without a window, a network or a spawned process. UpdateService owns the timing; this
// owns the decisions.
public static class UpdatePolicy
{
    // The first check is not immediate: a launcher that dials the update server while the
    // person is still starting up has spent something there is no point spending. Sixty
    // seconds is long enough for start-up to finish and short enough that a session that
    // stays open that long still hears about an update.
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// NextCheck waits this long only after an Ok check. Failed and Skipped checks come back after
    /// RetryInterval instead. ManualOnly never reaches either, because its timer does not run.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    // Deliberately short: a check that did not complete is tried again within the same
    // session rather than hours later.
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(15);

    // Whether the background timer runs at all. Manual never checks on its own.
    public static bool ChecksOnATimer(UpdateMode mode) => mode != UpdateMode.ManualOnly;

    // When the next check should happen. Anything but a completed check comes back in
    // minutes rather than at the next scheduled check.
    public static TimeSpan NextCheck(CheckOutcome outcome) =>
        outcome == CheckOutcome.Ok ? CheckInterval : RetryInterval;

    // Whether a check is allowed to *take* the update rather than only learn of it.
    // Manual only downloads when the person asked for the check.
    public static bool ShouldDownload(UpdateMode mode, bool userInitiated) =>
        mode != UpdateMode.ManualOnly || userInitiated;

    // Whether a downloaded update is applied when the program closes. Only Automatic — the
    // mode that already takes updates unasked.
    public static bool AppliesOnExit(UpdateMode mode) => mode == UpdateMode.AutoInstall;

    // Whether a downloaded update is applied when the program starts. Only Automatic.
    public static bool AppliesAtStartup(UpdateMode mode) => mode == UpdateMode.AutoInstall;

    // True when the version tried at the last start is the one still pending.
    public static bool StartupInstallFailedBefore(string? triedAtLastStart, string pendingVersion) =>
        triedAtLastStart is not null && triedAtLastStart == pendingVersion;

    // What is recorded for the next start: the version when a bad copy remains, otherwise
    // the version tried, unless it is the one just checked.
    public static string? MarkerAfterDownloadCheck(string? tried, string version, bool badCopyRemains) =>
        badCopyRemains ? version : (tried == version ? null : tried);

    // Whether this check may report that the program is in use: only when enabled, only
    // for checks the timer started, and not for skipped checks.
    public static bool ReportsUsage(bool enabled, bool userInitiated, CheckOutcome outcome) =>
        enabled && !userInitiated && outcome is not CheckOutcome.Skipped;
}
