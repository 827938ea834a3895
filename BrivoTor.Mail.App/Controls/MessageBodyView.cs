using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DrawingPoint = System.Drawing.Point;

namespace BrivoTor.Mail.App.Controls;

/// <summary>
/// Renders a message's HTML with scripts off: every navigation is pinned to
/// the message, links go to the browser or the composer, and remote content
/// is refused unless it was allowed.
/// </summary>
public sealed partial class MessageBodyView : Border
{
    private const string Origin = "http://message.invalid";

    /// <summary>
    /// A second lock behind the resource filter: anything that still manages
    /// to run script gets no source to run from and no form to post.
    /// </summary>
    private const string ContentSecurityPolicy =
        "default-src 'none'; " +
        "img-src http://message.invalid data: http: https:; " +
        "style-src 'unsafe-inline' http: https:; " +
        "font-src data: http: https:; " +
        "media-src http: https:; " +
        "form-action 'none'; " +
        "base-uri 'none'";

    private static readonly Thickness Offscreen = new(-30_000, 0, 30_000, 0);

    /// <summary>
    /// How long the page stays parked after DOMContentLoaded, so images that
    /// grow when their decode lands have settled before it is shown.
    /// </summary>
    private static readonly TimeSpan FirstPaint = TimeSpan.FromMilliseconds(50);

    /// <summary>The page's own menu items that survive the trim.</summary>
    private static readonly HashSet<string> MenuItemsKept = new()
    {
        "copy", "selectAll", "copyLinkLocation", "copyLinkText", "copyImage", "copyImageLocation"
    };

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message), typeof(MessageContent), typeof(MessageBodyView),
            new PropertyMetadata(null, (d, _) => ((MessageBodyView)d).Render()));

    public static readonly DependencyProperty AllowRemoteContentProperty =
        DependencyProperty.Register(
            nameof(AllowRemoteContent), typeof(bool), typeof(MessageBodyView),
            new PropertyMetadata(false, (d, _) => ((MessageBodyView)d).Render()));

    public static readonly DependencyProperty RemoteContentBlockedProperty =
        DependencyProperty.Register(
            nameof(RemoteContentBlocked), typeof(bool), typeof(MessageBodyView));

    public static readonly DependencyProperty ForPrintProperty =
        DependencyProperty.Register(
            nameof(ForPrint), typeof(bool), typeof(MessageBodyView),
            new PropertyMetadata(false, (d, _) => ((MessageBodyView)d).Render()));

    /// <summary>
    /// Run from the "View source" item of the right-click menu.
    /// </summary>
    public static readonly DependencyProperty ViewSourceCommandProperty =
        DependencyProperty.Register(
            nameof(ViewSourceCommand), typeof(ICommand), typeof(MessageBodyView));

    public static readonly DependencyProperty ComposeCommandProperty =
        DependencyProperty.Register(
            nameof(ComposeCommand), typeof(ICommand), typeof(MessageBodyView));

    /// <summary>
    /// Trims the page's menu to its copy and select items, then adds ours:
    /// save the picture when one can be found, and view the source of the
    /// message. Looking up the picture under the pointer is asynchronous, so
    /// it runs under a deferral.
    /// </summary>
    private async void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var trimmed = false;
        try
        {
            var kept = e.MenuItems
                .Where(i => i.Kind != CoreWebView2ContextMenuItemKind.Separator
                    && MenuItemsKept.Contains(i.Name)).ToList();

            e.MenuItems.Clear();
            foreach (var item in kept)
            {
                e.MenuItems.Add(item);
            }
            trimmed = true;

            var environment = _web.CoreWebView2!.Environment;
            if (_viewSource is null)
            {
                _viewSource = environment.CreateContextMenuItem("View source", null,
                    CoreWebView2ContextMenuItemKind.Command);
                _viewSource.CustomItemSelected += (_, _) => ViewSourceCommand?.Execute(null);
                _savePicture = environment.CreateContextMenuItem("Save picture as…", null,
                    CoreWebView2ContextMenuItemKind.Command);
                _savePicture.CustomItemSelected += (_, _) =>
                {
                    if (_picture is { } picture)
                    {
                        Tasks.LogFaults(AttachmentFiles.SavePictureAsync(picture.ContentType, picture.Bytes),
                            "Saving a picture failed");
                    }
                    else if (_remotePicture is { } remote)
                    {
                        Tasks.LogFaults(AttachmentFiles.SavePictureAsync(remote),
                            "Saving a picture failed");
                    }
                };
                _separator = environment.CreateContextMenuItem("", null,
                    CoreWebView2ContextMenuItemKind.Separator);
            }

            var target = e.ContextMenuTarget;

            _picture = null;
            _remotePicture = null;
            /// A picture the page reports, or anything the page would offer
            /// to copy as an image, is worth looking up.
            var needs = target.Kind == CoreWebView2ContextMenuTargetKind.Image
                || kept.Any(i => i.Name == "copyImage");
            if (needs)
            {
                using var _ = e.GetDeferral();
                string? source = target.HasSourceUri
                    ? target.SourceUri
                    : await PictureSourceAtAsync(e.Location);
                if (source is not null)
                {
                    (_picture, _remotePicture) = FindPicture(source);
                }

                AddOurItems(e, kept.Count > 0);
                if (_picture is null && _remotePicture is null)
                {
                    Log.Info(
                        $"Right-click on a picture gave no Save item: " +
                        $"has source {target.HasSourceUri}, " +
                        $"found {(source is null ? "none" : source.Split(':')[0] + ":")}, " +
                        $"pictures allowed {AllowRemoteContent}");
                }
                return;
            }

            AddOurItems(e, kept.Count > 0);
        }
        catch (Exception ex)
        {
            Log.Error("The right-click menu failed", ex);
            /// Only while the page's menu is still untouched is it dropped.
            if (!trimmed) e.Handled = true;
        }
    }

    /// <summary>
    /// Ours go after the page's own: save picture when there is one, a
    /// separator when anything comes before it, then view source.
    /// </summary>
    private void AddOurItems(
        CoreWebView2ContextMenuRequestedEventArgs e, bool keptAny)
    {
        var savable = _picture is not null || _remotePicture is not null;
        if (savable)
        {
            e.MenuItems.Add(_savePicture);
        }

        if (keptAny || savable)
        {
            e.MenuItems.Add(_separator);
        }

        e.MenuItems.Add(_viewSource);
    }

    /// <param name="location">The click position, in client pixels.</param>
    /// <returns>The source of the &lt;img&gt; painted under it, or null if
    /// nothing there is an image or the page won't say.</returns>
    private async Task<string?> PictureSourceAtAsync(DrawingPoint location)
    {
        if (_web.CoreWebView2 is not { } core)
        {
            return null;
        }

        var zoom = _web.ZoomFactor;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        /// Client pixels become page CSS pixels through the DPI, the zoom and
        /// the pinch scale, offset by the visual viewport's scroll position.
        var metrics = "no metrics";
        try
        {
            var layout = await core.CallDevToolsProtocolMethodAsync(
                "Page.getLayoutMetrics", "{}");
            using var layoutDocument = JsonDocument.Parse(layout);
            var visual = layoutDocument.RootElement.GetProperty("cssVisualViewport");
            var pageX = visual.GetProperty("pageX").GetDouble();
            var pageY = visual.GetProperty("pageY").GetDouble();
            var pinch = visual.GetProperty("scale").GetDouble();
            metrics = $"scroll {pageX:0},{pageY:0}, pinch {pinch}";
            var scale = dpi * zoom * pinch;
            var cssX = (int)(pageX + location.X / scale);
            var cssY = (int)(pageY + location.Y / scale);

            var hit = await core.CallDevToolsProtocolMethodAsync(
                "DOM.getNodeForLocation",
                $"{{\"x\":{cssX},\"y\":{cssY},\"includeUserAgentShadowDOM\":false}}");
            using var hitDocument = JsonDocument.Parse(hit);
            var backendNodeId = hitDocument.RootElement.GetProperty("backendNodeId").GetInt32();
            using var described = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
                "DOM.describeNode", $"{{\"backendNodeId\":{backendNodeId}}}"));
            var node = described.RootElement.GetProperty("node");
            if (node.GetProperty("nodeName").GetString() != "IMG"
                || !node.TryGetProperty("attributes", out var attributes))
            {
                return null;
            }

            /// The attribute list comes back flat: name, value, repeated.
            var list = attributes.EnumerateArray().Select(a => a.GetString() ?? "").ToList();
            for (var i = 0; i + 1 < list.Count; i += 2)
            {
                if (list[i].Equals("src", StringComparison.OrdinalIgnoreCase))
                {
                    return list[i + 1];
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            Log.Info($"Couldn't find the picture under the pointer at " +
                $"{location.X},{location.Y} (DPI {dpi}, zoom {zoom}, {metrics}): {ex.Message}");
            return null;
        }
    }

    /// <param name="source">A picture's source as the page gave it: a data
    /// URI, one of our inline images, or a remote URL we may have let
    /// through.</param>
    /// <returns>The picture's bytes, or failing that a remote address that
    /// was already allowed through.</returns>
    private (
        (string ContentType, byte[] Bytes)? Bytes,
        Uri? Remote
    ) FindPicture(string source)
    {
        if (Pictures.TryParseDataUri(source, out var contentType, out var bytes))
        {
            return ((contentType, bytes), null);
        }

        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return (null, null);
        }

        if (uri.GetLeftPart(UriPartial.Authority) == Origin)
        {
            var image = uri.AbsolutePath.StartsWith("/cid/")
                ? FindImage(uri.AbsolutePath["/cid/".Length..])
                : null;
            return (image is null ? null : (image.ContentType, image.Data), null);
        }

        return (null, uri.Scheme is "http" or "https" && AllowRemoteContent ? uri : null);
    }

    public MessageContent? Message
    {
        get => (MessageContent?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool AllowRemoteContent
    {
        get => (bool)GetValue(AllowRemoteContentProperty);
        set => SetValue(AllowRemoteContentProperty, value);
    }

    /// <summary>Whether this render refused remote content.</summary>
    public bool RemoteContentBlocked
    {
        get => (bool)GetValue(RemoteContentBlockedProperty);
        set => SetValue(RemoteContentBlockedProperty, value);
    }

    /// <summary>
    /// Lays the message out for paper instead of for the screen: light
    /// colours without the themed background, at 100% zoom, and without the
    /// right-click menu.
    /// </summary>
    public bool ForPrint
    {
        get => (bool)GetValue(ForPrintProperty);
        set => SetValue(ForPrintProperty, value);
    }

    public ICommand? ViewSourceCommand
    {
        get => (ICommand?)GetValue(ViewSourceCommandProperty);
        set => SetValue(ViewSourceCommandProperty, value);
    }

    public ICommand? ComposeCommand
    {
        get => (ICommand?)GetValue(ComposeCommandProperty);
        set => SetValue(ComposeCommandProperty, value);
    }

    private readonly WebView2 _web = new() { AllowExternalDrop = false };
    private Task? _initialized;
    private int _navigation;
    private byte[] _document = [];
    private IReadOnlyDictionary<string, InlineImage> _images = new Dictionary<string, InlineImage>();
    private ulong _rendering;
    private bool _rendered;
    private bool _blocked;

    /// <summary>
    /// Set by NavigationCompleted; together with <see cref="_onScreen"/> it
    /// is what <see cref="PageLoaded"/> waits for.
    /// </summary>
    private bool _loaded;
    private bool _onScreen;
    public event Action? PageLoaded;
    private CoreWebView2ContextMenuItem? _viewSource;
    /// <summary>
    /// What a right-click on a picture can offer when the page itself won't.
    /// </summary>
    private CoreWebView2ContextMenuItem? _savePicture;
    private CoreWebView2ContextMenuItem? _separator;

    /// <summary>
    /// Set while a render is queued, so several changes in one pass render
    /// only once.
    /// </summary>
    private bool _renderQueued;
    private (string ContentType, byte[] Bytes)? _picture;
    private Uri? _remotePicture;

    public MessageBodyView()
    {
        Child = _web;
        Loaded += (_, _) =>
        {
            Themes.Changed += Render;
            _initialized ??= InitializeAsync();
        };
        Unloaded += (_, _) => Themes.Changed -= Render;
    }

    public void ShowPrintUI()
    {
        /// On screen for what Chromium paginates against: parked at x -30000
        /// its @page area is empty, and it answers with no pages at all.
        _web.Margin = default;
        _web.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }

    private async Task InitializeAsync()
    {
        try
        {
            await _web.EnsureCoreWebView2Async(await WebViews.EnvironmentAsync());
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't start WebView2 for the message view", ex);
            return;
        }

        var core = _web.CoreWebView2;
        await WebViews.ClearBrowsingDataOnceAsync(core);
        /// A renderer that went away is brought back with the message; a
        /// browser process that exited can't be.
        core.ProcessFailed += (_, e) =>
        {
            Log.Error(
                $"The message view's browser process failed: " +
                $"{e.ProcessFailedKind}, {e.Reason}, exit code {e.ExitCode}");
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                RenderNow();
            }
        };
        var settings = core.Settings;
        settings.IsScriptEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDevToolsEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        /// Shows where a link points before it is clicked.
        settings.IsStatusBarEnabled = true;
        /// Reputation checking would look up addresses with an outside
        /// service as a message opens.
        settings.IsReputationCheckingRequired = false;

        /// One filter for every URL, context and source, so every request
        /// passes through the handler.
        core.AddWebResourceRequestedFilter("*",
            CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += OnResourceRequested;

        core.NavigationStarting += OnNavigationStarting;
        core.LaunchingExternalUriScheme += (_, e) =>
        {
            /// A message never launches another application.
            e.Cancel = true;
        };
        core.DOMContentLoaded += OnDomContentLoaded;
        core.NavigationCompleted += (_, e) =>
        {
            if (e.NavigationId != _rendering)
            {
                return;
            }
            _loaded = true;
            RaisePageLoaded();
        };

        core.NewWindowRequested += (_, e) =>
        {
            /// No new windows; a link that asks for one opens like any other.
            e.Handled = true;
            /// window.open can arrive without a UserGesture, which is not a
            /// reason to act on it.
            if (e.IsUserInitiated)
            {
                OpenLink(e.Uri);
            }
        };

        /// No menu on a page laid out for paper.
        if (!ForPrint)
        {
            core.ContextMenuRequested += OnContextMenuRequested;
        }
        Render();
    }

    private void Render()
    {
        if (_renderQueued)
        {
            return;
        }
        _renderQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _renderQueued = false;
            RenderNow();
        });
    }

    private void RenderNow()
    {
        if (_web.CoreWebView2 is null)
        {
            return;
        }

        _rendered = _blocked = _loaded = _onScreen = false;
        /// Parked out of sight until the new page has painted.
        _web.Margin = Offscreen;
        var colours = Themes.Web();
        if (ForPrint)
        {
            colours = colours with { IsDark = false, UseBackground = false };
        }

        _web.ZoomFactor = ForPrint ? 1 : TextScale.Current;
        var background = WebViews.Background(colours);
        _web.DefaultBackgroundColor = background;
        Background = new SolidColorBrush(Color.FromRgb(background.R, background.G, background.B));

        _document = Encoding.UTF8.GetBytes(Message is null ? "" : PrepareHtml(Message.Html, colours));
        _images = Message?.InlineImages ?? new Dictionary<string, InlineImage>();
        /// A fresh query string per render, so no cache can hand one render
        /// the bytes of another.
        _web.CoreWebView2.Navigate(
            $"{Origin}/?n={++_navigation}");
    }

    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = new Uri(e.Request.Uri);

        if (uri.GetLeftPart(UriPartial.Authority) == Origin)
        {
            e.Response = uri.AbsolutePath == "/"
                ? Respond(200, "text/html; charset=utf-8", _document)
                : uri.AbsolutePath.StartsWith("/cid/")
                    ? FindImage(uri.AbsolutePath["/cid/".Length..]) is { } image
                        ? Respond(200, image.ContentType, image.Data)
                        : Respond(404, "text/plain", [])
                    : Respond(404, "text/plain", []);
            return;
        }

        /// Remote content is stylesheets, images, media and fonts; those go
        /// through when allowed, and everything else is refused.
        var remote = uri.Scheme is "http" or "https";
        var subresource = e.ResourceContext is
            CoreWebView2WebResourceContext.Stylesheet or CoreWebView2WebResourceContext.Image
            or CoreWebView2WebResourceContext.Media or CoreWebView2WebResourceContext.Font;

        if (remote && subresource && AllowRemoteContent)
        {
            return;
        }

        if (remote && subresource)
        {
            _blocked = true;
            if (_rendered)
            {
                /// Set again once the page is down too, so the status doesn't
                /// depend on winning a race with DOMContentLoaded.
                SetCurrentValue(RemoteContentBlockedProperty, true);
            }
        }

        e.Response = Respond(403, "text/plain", []);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal))
        {
            _rendering = e.NavigationId;
            return;
        }

        e.Cancel = true;
        if (e.IsUserInitiated)
        {
            OpenLink(e.Uri);
        }
    }

    private async void OnDomContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        if (e.NavigationId != _rendering)
        {
            return;
        }

        /// Seeded before the page becomes visible at all.
        /// SetCurrentValue because a TwoWay binding must not be clobbered.
        SetCurrentValue(RemoteContentBlockedProperty, _blocked);
        _rendered = true;
        /// The pause on FirstPaint: images the page didn't declare with width
        /// and height grow when their decode lands.
        await Task.Delay(FirstPaint);
        if (e.NavigationId == _rendering)
        {
            /// Revealed only if no other render started meanwhile.
            _web.Margin = default;
            _onScreen = true;
            RaisePageLoaded();
        }
    }

    private void RaisePageLoaded()
    {
        if (_loaded && _onScreen)
        {
            /// Raised after WPF has laid out the page's new position.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                () =>
                {
                    /// A new render may have started since this was queued.
                    if (_loaded && _onScreen)
                    {
                        PageLoaded?.Invoke();
                    }
                });
        }
    }

    private void OpenLink(string uri)
    {
        if (MailtoLink.Parse(uri) is { } mailto)
        {
            ComposeCommand?.Execute(mailto);
            return;
        }

        Browser.Open(uri);
    }

    private CoreWebView2WebResourceResponse Respond(int status, string contentType, byte[] body)
    {
        var headers = $"Content-Type: {contentType}\n" +
            $"Content-Security-Policy: {ContentSecurityPolicy}\n" +
            "Referrer-Policy: no-referrer";

        return _web.CoreWebView2.Environment.CreateWebResourceResponse(
            new MemoryStream(body), status, status == 200 ? "OK" : "Blocked", headers);
    }

    private InlineImage? FindImage(string escapedId)
    {
        var id = Uri.UnescapeDataString(escapedId);

        /// Tried once more unescaped, for content IDs that were escaped twice.
        return _images.GetValueOrDefault(id) ?? _images.GetValueOrDefault(Uri.UnescapeDataString(id));
    }

    /// <summary>
    /// Points content IDs at our own origin, makes frames inert, and adds the
    /// base style in the head.
    /// </summary>
    private static string PrepareHtml(string html, WebColors colors)
    {
        html = CidReference().Replace(html, match =>
            Origin + "/cid/" + Uri.EscapeDataString(match.Groups[1].Value));

        /// A frame would load another document; renamed, it is an unknown
        /// element that loads nothing.
        html = FrameTag().Replace(html, "<x-frame");

        var style = BaseStyle(colors, EmailColors.SetsOwnColors(html));
        var head = HeadTag().Match(html);
        html = head.Success ? html.Insert(head.Index + head.Length, style) : style + html;

        return Doctype().IsMatch(html) ? html : "<!DOCTYPE html>" + html;
    }

    private static string BaseStyle(WebColors colors, bool ownColors)
    {
        /// A message without colours of its own takes the theme's; one with
        /// its own colours sits on a white card over the theme's background;
        /// without a background it is plain white.
        (string HtmlBackground, string BodySkin, string Links) style = colors.UseBackground && !ownColors
            ? ("background: " + WebColors.Css(colors.Background) + ";",
               "color: " + WebColors.Css(colors.Text) + ";",
               "a { color: " + WebColors.Css(colors.Link) + "; } ")
            : colors.UseBackground ? ("background: " + WebColors.Css(colors.Background) + ";",
                  "background: #fff; color: #1a1a1a; padding: 16px; border-radius: 8px;", "")
              : ("background: #fff;", "color: #1a1a1a;", "");
        var (htmlBackground, bodySkin, links) = style;

        return "<meta charset=\"utf-8\">" +
               $"<style>html {{ {htmlBackground} }} body {{ margin: 16px; font: 14px 'Segoe UI', sans-serif; " +
               $"overflow-wrap: anywhere; {bodySkin} }} {links}img {{ max-width: 100%; height: auto; }}</style>";
    }

    [GeneratedRegex(@"cid:([^""'\s>)]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CidReference();

    [GeneratedRegex(@"<head[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex HeadTag();

    /// <summary>
    /// The opening tags of the frame elements.
    /// </summary>
    [GeneratedRegex(@"<(?:iframe|frameset|frame)(?=[\s/>])", RegexOptions.IgnoreCase)]
    private static partial Regex FrameTag();

    [GeneratedRegex(@"^\s*(<!--.*?-->\s*)*<!DOCTYPE\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Doctype();
}
