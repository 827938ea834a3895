/*
 * Keeps a single WebView2 environment for all the app's browsers, created lazily in the app's
 * WebView2 folder with DNS prefetch turned off. It also clears the shared profile's browsing data
 * on the first request and turns the web colour settings into a drawing colour.
 */
using BrivoTor.Mail.App.Services;
using Microsoft.Web.WebView2.Core;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// The one WebView2 environment the app's browsers share, and the helpers around it.
/// </summary>
internal static class WebViews
{
    /// <summary>
    /// The first call starts creation, and every later call gets that same task.
    /// </summary>
    private static readonly Lazy<Task<CoreWebView2Environment>> Shared = new(() =>
        CoreWebView2Environment.CreateAsync(null, AppPaths.WebView2,
            new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--dns-prefetch-disable" }));

    private static bool _cleared;

    public static Task<CoreWebView2Environment> EnvironmentAsync() => Shared.Value;

    /// <summary>Clears the profile's cache, cookies and site storage, once per run.</summary>
    public static async Task ClearBrowsingDataOnceAsync(CoreWebView2 core)
    {
        if (_cleared) return;
        // Set before the await, so a call made while clearing runs returns at once, and a failed
        // clear is not retried.
        _cleared = true;
        try
        {
            await core.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.DiskCache
                | CoreWebView2BrowsingDataKinds.Cookies
                | CoreWebView2BrowsingDataKinds.AllDomStorage);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("Couldn't clear the browser profile", ex);
        }
    }

    public static System.Drawing.Color Background(WebColors colors)
    {
        if (!colors.UseBackground) return System.Drawing.Color.White;
        // Alpha is dropped, so the colour is always opaque.
        return System.Drawing.Color.FromArgb(colors.Background.R, colors.Background.G, colors.Background.B);
    }
}
