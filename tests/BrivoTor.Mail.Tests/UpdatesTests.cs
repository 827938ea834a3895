/*
 * Exercises the update feed's signature check and the pure decision functions of UpdatePolicy and
 * UsageReport. Each test states inputs and expected outcomes directly, with no network or files
 * involved.
 */
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.Updates;

namespace BrivoTor.Mail.Tests;

public class UpdatesTests
{
    /// <summary>
    /// Only the bytes matter; the u8 literal is copied into an array so it can be spread into
    /// altered copies.
    /// </summary>
    private static readonly byte[] Feed = "{\"version\":\"2.0.0\"}"u8.ToArray();

    [Fact]
    public void A_feed_signed_by_any_key_of_the_set_verifies_and_any_change_breaks_it()
    {
        // Fresh key pairs are made on every run and disposed by using.
        using var key = FeedSignature.CreateKey();
        using var other = FeedSignature.CreateKey();
        // The signature is round-tripped through its text form so decoding is covered too. The
        // null-forgiving operator is needed because decoding returns null on bad text.
        var signature = FeedSignature.TryDecodeSignature(FeedSignature.EncodeSignature(FeedSignature.Sign(Feed, key)))!;
        // The key set is semicolon-separated with optional spaces. It holds an entry that is not
        // base64, a base64 blob that is no key, the other key, and finally the signing key, so
        // Verify must skip the unusable entries and keep looking.
        var keys = "not-base64!; " + Convert.ToBase64String([1, 2, 3]) + ";" + FeedSignature.ExportPublicKey(other) + "; " + FeedSignature.ExportPublicKey(key);

        Assert.True(FeedSignature.Verify(Feed, signature, keys));
        // One appended space byte must break verification.
        Assert.False(FeedSignature.Verify([.. Feed, (byte)' '], signature, keys));
        // Flipping only the lowest bit of the last signature byte must fail too.
        Assert.False(FeedSignature.Verify(Feed, [.. signature[..^1], (byte)(signature[^1] ^ 1)], keys));
        Assert.False(FeedSignature.Verify(Feed, signature, FeedSignature.ExportPublicKey(other)));
        // A trailing extra byte must fail, so the signature length has to match exactly.
        Assert.False(FeedSignature.Verify(Feed, [.. signature, 0], keys));
        Assert.Null(FeedSignature.TryDecodeSignature("%%"));
    }

    [Fact]
    public void Only_automatic_updates_install_unasked_and_manual_ones_download_only_when_asked()
    {
        // Notify checks on a timer and downloads unasked but never applies the update; ManualOnly
        // downloads only when the user asks.
        Assert.False(UpdatePolicy.ChecksOnATimer(UpdateMode.ManualOnly));
        Assert.True(UpdatePolicy.ChecksOnATimer(UpdateMode.Notify));
        Assert.False(UpdatePolicy.ShouldDownload(UpdateMode.ManualOnly, userInitiated: false));
        Assert.True(UpdatePolicy.ShouldDownload(UpdateMode.ManualOnly, userInitiated: true));
        Assert.True(UpdatePolicy.ShouldDownload(UpdateMode.Notify, userInitiated: false));
        Assert.True(UpdatePolicy.AppliesOnExit(UpdateMode.AutoInstall) && UpdatePolicy.AppliesAtStartup(UpdateMode.AutoInstall));
        Assert.False(UpdatePolicy.AppliesOnExit(UpdateMode.Notify) || UpdatePolicy.AppliesAtStartup(UpdateMode.Notify));
    }

    [Fact]
    public void Only_a_completed_check_waits_for_the_next_schedule()
    {
        // A successful check waits the full interval, while failed or skipped checks retry sooner.
        Assert.Equal(UpdatePolicy.CheckInterval, UpdatePolicy.NextCheck(CheckOutcome.Ok));
        Assert.Equal(UpdatePolicy.RetryInterval, UpdatePolicy.NextCheck(CheckOutcome.Failed));
        Assert.Equal(UpdatePolicy.RetryInterval, UpdatePolicy.NextCheck(CheckOutcome.Skipped));
        Assert.True(UpdatePolicy.RetryInterval < UpdatePolicy.CheckInterval);
    }

    [Fact]
    public void A_startup_install_that_failed_is_remembered_until_a_good_copy_replaces_it()
    {
        // A marker equal to the version means an earlier startup install of it failed; null means
        // none did.
        Assert.True(UpdatePolicy.StartupInstallFailedBefore("2.0.0", "2.0.0"));
        Assert.False(UpdatePolicy.StartupInstallFailedBefore(null, "2.0.0"));
        // If a bad copy remains, the marker becomes the second argument. If no bad copy remains,
        // an equal marker is cleared and a different one is left as it is.
        Assert.Equal("2.1.0", UpdatePolicy.MarkerAfterDownloadCheck("2.0.0", "2.1.0", badCopyRemains: true));
        Assert.Null(UpdatePolicy.MarkerAfterDownloadCheck("2.1.0", "2.1.0", badCopyRemains: false));
        Assert.Equal("2.0.0", UpdatePolicy.MarkerAfterDownloadCheck("2.0.0", "2.1.0", badCopyRemains: false));
    }

    [Fact]
    public void Usage_is_reported_only_by_enabled_timer_checks_that_were_not_skipped()
    {
        // Only (true, false) with a non-skipped outcome reports, even when the check failed.
        Assert.True(UpdatePolicy.ReportsUsage(true, false, CheckOutcome.Failed));
        Assert.False(UpdatePolicy.ReportsUsage(false, false, CheckOutcome.Ok));
        Assert.False(UpdatePolicy.ReportsUsage(true, true, CheckOutcome.Ok));
        Assert.False(UpdatePolicy.ReportsUsage(true, false, CheckOutcome.Skipped));
    }

    [Fact]
    public void An_untouched_install_reports_the_default_theme_not_a_custom_one() =>
        Assert.Equal("light", UsageReport.ThemeId(new AppearanceSettings().Theme, ["light", "system"]));
}
