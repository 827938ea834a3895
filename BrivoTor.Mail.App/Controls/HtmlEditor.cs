using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.Core.Mail;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrivoTor.Mail.App.Controls;

// A rich-text message body editor over WebView2's contenteditable document. The markup is loaded
// as text and read back as HTML or plain text. The signature is set in place rather than through
// the whole body, so the caret stays where the person is working.
//
// The document around the body is built here: a policy that permits only data: and http(s)
// images and inline styles, the editing script, images sized down to fit, and the theme's colours.
//
// Script dialogs, the web-message bridge, host objects, the developer tools, password autosave,
// autofill and the browser's accelerator keys are off. Navigation away from the document,
// external schemes and new windows are cancelled.
public sealed class HtmlEditor : Border, IHtmlEditor
{
    /// <summary>
    /// The .invalid name never resolves, so nothing here reaches a network. Every request to this
    /// origin is answered in WebResourceRequested with the held document.
    /// </summary>
    private const string Origin = "http://editor.invalid";

    /// <summary>
    /// No script source is listed, so scripts in a message never run. The editing script is added
    /// afterwards through ExecuteScriptAsync. Remote images stay permitted here so that their
    /// requests reach WebResourceRequested, which blocks or allows them.
    /// </summary>
    private const string ContentSecurityPolicy =
        "default-src 'none'; img-src data: http: https:; style-src 'unsafe-inline'; " +
        "form-action 'none'; base-uri 'none'";

    // The document's closing tags, appended after the body's markup.
    private const string PageEnd = "</body></html>";

    // A click on a picture shows a frame over it with a handle at the corner that drags the
    // picture's width, kept in step with changes. A click elsewhere or a key press clears it. The
    // frame and handle sit outside the body, so what is read back is only what the body holds.
    private const string EditorScript = """
        (() => {
            const body = document.body;
            const handle = document.createElement('div'), box = document.createElement('div');
            handle.id = 'resize-handle';
            box.id = 'resize-box';
            handle.hidden = box.hidden = true;
            document.documentElement.append(box, handle);
            let picture = null, drag = null;

            const place = () => {
                if (picture && !picture.isConnected) picture = null;
                handle.hidden = box.hidden = !picture;
                if (!picture) return;
                const r = picture.getBoundingClientRect();
                Object.assign(box.style, { left: r.left + scrollX + 'px', top: r.top + scrollY + 'px', width: r.width + 'px', height: r.height + 'px' });
                Object.assign(handle.style, { left: r.right + scrollX - 5 + 'px', top: r.bottom + scrollY - 5 + 'px' });
            };
            const select = p => { picture = p; place(); };

            document.addEventListener('mousedown', e => {
                if (e.target !== handle) select(e.target instanceof HTMLImageElement && body.contains(e.target) ? e.target : null);
            });
            document.addEventListener('keydown', () => select(null));
            addEventListener('scroll', place);
            addEventListener('resize', place);

            handle.addEventListener('pointerdown', e => {
                e.preventDefault();
                handle.setPointerCapture(e.pointerId);
                drag = { x: e.clientX, width: picture.offsetWidth };
            });
            handle.addEventListener('pointermove', e => {
                if (!drag || !picture) return;
                const width = Math.round(Math.min(Math.max(drag.width + e.clientX - drag.x, 20), body.clientWidth));
                picture.setAttribute('width', width);
                picture.removeAttribute('height');
                picture.style.width = picture.style.height = '';
                if (!picture.getAttribute('style')) picture.removeAttribute('style');
                place();
            });
            handle.addEventListener('pointerup', () => drag = null);

            // A picture on the clipboard (a screenshot, Copy image) is embedded as a data: URL, as Insert
            // picture does; Chromium's own paste makes a blob: URL, which the policy refuses and which couldn't be sent.
            // And a paste shows what the copy showed: a site's Copy button often copies a hidden element
            // (X's "Copy link" is the URL in a span with opacity 0 and position absolute), and Chromium's
            // paste keeps those styles on an empty line, so the link was invisible with the caret trapped
            // inside it. Hidden or out-of-flow elements are dropped from the clipboard's HTML, and when
            // nothing visible is left its plain text is pasted instead. Anything else is Chromium's paste as before.
            document.addEventListener('paste', e => {
                const files = [...e.clipboardData.files].filter(f => f.type.startsWith('image/'));
                if (files.length > 0) {
                    e.preventDefault();
                    for (const file of files) {
                        const reader = new FileReader();
                        reader.onload = () => document.execCommand('insertImage', false, reader.result);
                        reader.readAsDataURL(file);
                    }
                    return;
                }
                const html = e.clipboardData.getData('text/html');
                if (!html) return;
                const doc = new DOMParser().parseFromString(html, 'text/html');
                const hidden = [...doc.body.querySelectorAll('[style]')].filter(el => {
                    const s = el.style;
                    return s.display === 'none' || s.visibility === 'hidden' || parseFloat(s.opacity) === 0
                        || s.position === 'absolute' || s.position === 'fixed';
                });
                if (hidden.length === 0) return;
                e.preventDefault();
                hidden.forEach(el => el.remove());
                if (doc.body.textContent.trim() || doc.body.querySelector('img'))
                    document.execCommand('insertHTML', false, doc.body.innerHTML);
                else
                    document.execCommand('insertText', false, e.clipboardData.getData('text/plain'));
            });

            const fit = img => {
                const apply = () => {
                    if (!img.hasAttribute('width') && !img.style.width && img.naturalWidth > body.clientWidth)
                        img.setAttribute('width', body.clientWidth);
                    place();
                };
                if (img.complete) apply(); else img.addEventListener('load', apply, { once: true });
            };
            new MutationObserver(changes => changes.forEach(c => c.addedNodes.forEach(n => {
                if (n instanceof HTMLImageElement) fit(n);
                else if (n instanceof Element) n.querySelectorAll('img').forEach(fit);
            }))).observe(body, { childList: true, subtree: true });
        })();
        """;
    /// <summary>
    /// Set by the first caller only. Every public entry awaits it, so concurrent first calls share
    /// one initialization.
    /// </summary>
    private Task? _initialized;
    /// <summary>
    /// Kept so that a theme change applied later still leaves a message's own colours on white.
    /// </summary>
    private bool _ownColors;
    /// <summary>
    /// Reset by each LoadAsync, so RemoteContentBlocked fires at most once per loaded document.
    /// </summary>
    private bool _blocked;
    /// <summary>
    /// A one-shot token for the navigation to allow. It is set just before Navigate and cleared
    /// when that navigation starts. While it is null, every navigation is cancelled.
    /// </summary>
    private string? _showing;

    // Remote images are not fetched unless they are allowed. Blocked ones are reported once per
    // loaded document.
    public bool AllowRemoteContent { get; set; }
    public event Action? RemoteContentBlocked;
    public event Action? RendererFailed;

    private readonly WebView2 _web = new() { AllowExternalDrop = false };
    /// <summary>
    /// Served on every request for the origin, each time through a new MemoryStream, so each
    /// response reads from the start.
    /// </summary>
    private byte[] _document = [];

    public HtmlEditor()
    {
        Child = _web;
        _web.SetValue(
            FrameworkElement.FocusVisualStyleProperty,
            null!);

        // Focus arriving at the control is passed to the editable body, so typing lands in the
        // message.
        _web.GotKeyboardFocus += (_, _) => Tasks.LogFaults(FocusBodyAsync(), "Focusing the editor failed");

        // Themes.Changed is static. Unsubscribing on Unloaded keeps it from holding a removed
        // editor alive.
        Loaded += (_, _) => Themes.Changed += OnThemeChanged;
        Unloaded += (_, _) => Themes.Changed -= OnThemeChanged;
    }

    public async Task LoadAsync(string html)
    {
        await (_initialized ??= InitializeAsync());
        _blocked = false;
        // Must be known before the theme style is built below.
        _ownColors = EmailColors.SetsOwnColors(html);
        var colors = Themes.Web();
        _web.DefaultBackgroundColor = WebViews.Background(colors);
        _web.ZoomFactor = TextScale.Current;
        _document = Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html lang=\"{CultureInfo.CurrentUICulture.IetfLanguageTag}\"><head>" +

            // The theme's colours, unless the message sets its own.
            $"<meta charset=\"utf-8\"><style id=\"theme\">{ThemeStyle(colors, _ownColors)}</style>" +

            // The editor's typeface and margins, images fitted to the width, and the resize frame.
            "<style>body { margin: 12px 16px; min-height: calc(100vh - 24px); outline: none; " +
            "font: 14px 'Segoe UI', sans-serif; overflow-wrap: anywhere; } img { max-width: 100%; height: auto; } " +
            "#resize-box { position: absolute; outline: 1px dashed #0067c0; pointer-events: none; } " +
            "#resize-handle { position: absolute; width: 9px; height: 9px; box-sizing: border-box; " +
            "background: #0067c0; border: 1px solid #fff; cursor: nwse-resize; }</style>" +
            $"</head><body contenteditable=\"true\">{html}{PageEnd}");
        await ShowDocumentAsync();
    }

    // Navigates to the document held and waits for the renderer to load it. Called again to reload
    // it when the renderer is lost and nobody else handles that.
    private async Task ShowDocumentAsync()
    {
        var loaded = new TaskCompletionSource();
        // Any completion ends the wait, whether or not it succeeded. The handler is attached
        // before Navigate, so a quick completion is not missed.
        void completed(object? sender, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult();
        _web.CoreWebView2.NavigationCompleted += completed;
        // A fresh token for each show means that a repeated or stale navigation to an earlier URL
        // does not match and is cancelled.
        _showing = Guid.NewGuid().ToString("N");
        _web.CoreWebView2.Navigate($"{Origin}/?n={_showing}");
        await loaded.Task;
        _web.CoreWebView2.NavigationCompleted -= completed;
        // Navigation discards the previous page's script, so it runs again after every load, once
        // the body exists.
        await _web.CoreWebView2.ExecuteScriptAsync(EditorScript);
    }

    /// <summary>
    /// A theme without a background, or a message with its own colours, gets a plain white page, so
    /// the message's colours read as they were written.
    /// </summary>
    private static string ThemeStyle(WebColors colors, bool ownColors) =>
        !colors.UseBackground || ownColors
            ? "html { background: #fff; color: #1a1a1a; }"
            : $"html {{ background: {WebColors.Css(colors.Background)}; color: {WebColors.Css(colors.Text)}; }} " +
              $"a {{ color: {WebColors.Css(colors.Link)}; }}";

    private async void OnThemeChanged()
    {
        // The editor isn't started by a theme change; the next load picks up the current colours.
        if (_web.CoreWebView2 is not { } core)
            return;
        var colors = Themes.Web();
        _web.DefaultBackgroundColor = WebViews.Background(colors);
        _web.ZoomFactor = TextScale.Current;
        // Serializing to JSON makes the style a quoted JavaScript string literal.
        await _web.CoreWebView2.ExecuteScriptAsync(
            "document.getElementById('theme').textContent = " +
            $"{JsonSerializer.Serialize(ThemeStyle(colors, _ownColors))};");
    }

    public Task<string> GetHtmlAsync() => EvaluateAsync("document.body.innerHTML");

    public Task<string> GetTextAsync() => EvaluateAsync("document.body.innerText");

    public async Task ExecAsync(string command, string? value = null)
    {
        await (_initialized ??= InitializeAsync());
        // Both arguments are JSON-encoded, so a null value reaches execCommand as null.
        await _web.CoreWebView2.ExecuteScriptAsync(
            $"document.body.focus(); " +
            $"document.execCommand({JsonSerializer.Serialize(command)}, false, {JsonSerializer.Serialize(value)});");
        // Gives keyboard focus back to the browser after a toolbar click took it.
        _web.Focus();
    }

    // A picture is inserted as a data: URL; a blob: one would be refused by the page's policy and
    // so could not be sent at all.
    public Task InsertImageAsync(byte[] data, string contentType) =>
        ExecAsync("insertImage", $"data:{contentType};base64,{Convert.ToBase64String(data)}");

    // The signature is one marked block, replaced in place and removed when emptied. A new one is
    // inserted at the caret.
    public async Task SetSignatureAsync(string html)
    {
        await (_initialized ??= InitializeAsync());
        // An empty signature removes an existing block and inserts nothing when there is none. A
        // replacement keeps the two blank lines in front of it.
        await _web.CoreWebView2.ExecuteScriptAsync(
            $$"""
              (() => {
                  const html = {{JsonSerializer.Serialize(html)}};
                  const current = document.querySelector('[data-signature]');
                  if (current && html === '') current.remove();
                  else if (current) current.innerHTML = '<br><br>' + html;
                  else if (html !== '') {
                      document.body.focus();
                      document.execCommand('insertHTML', false, {{JsonSerializer.Serialize(Replies.SignatureMarkup(html))}});
                  }
              })();
              """);
    }

    public void Focus() => _web.Focus();

    // Only once the browser exists; focusing does not start it.
    private async Task FocusBodyAsync()
    {
        if (_web.CoreWebView2 is not null)
            await _web.CoreWebView2.ExecuteScriptAsync("document.body.focus();");
    }

    private async Task<string> EvaluateAsync(string expression)
    {
        await (_initialized ??= InitializeAsync());
        var json = await _web.CoreWebView2.ExecuteScriptAsync(expression);
        // ExecuteScriptAsync returns JSON. A null result gives an empty string.
        return JsonSerializer.Deserialize<string>(json) ?? "";
    }

    private async Task InitializeAsync()
    {
        await _web.EnsureCoreWebView2Async(await WebViews.EnvironmentAsync());
        var core = _web.CoreWebView2;
        await WebViews.ClearBrowsingDataOnceAsync(core);
        core.ProcessFailed += (_, e) =>
        {
            Log.Error($"The editor's browser process failed: {e.ProcessFailedKind}, {e.Reason}, exit code {e.ExitCode}");
            // Only a renderer exit is handled; other failures are logged and nothing more.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited) return;

            // A lost renderer is reported to whoever listens; otherwise the document is shown again.
            if (RendererFailed is { } renderer) renderer();
            else Tasks.LogFaults(ShowDocumentAsync(), "Reloading the editor failed");
        };
        var settings = core.Settings;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDevToolsEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsReputationCheckingRequired = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;

        // Every request from every source passes through the handler below, so none bypasses the
        // origin check or image blocking.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = new Uri(e.Request.Uri);
            if (uri.GetLeftPart(UriPartial.Authority) == Origin)
            {
                e.Response = core.Environment.CreateWebResourceResponse(
                    new MemoryStream(_document), 200, "OK",
                    $"Content-Type: text/html; charset=utf-8\nContent-Security-Policy: {ContentSecurityPolicy}\n" +
                    "Referrer-Policy: no-referrer");
                return;
            }
            // Only http(s) images can be let through. Every other request outside the origin is
            // refused.
            bool remote = uri.Scheme is "http" or "https" && e.ResourceContext == CoreWebView2WebResourceContext.Image;
            // Leaving Response unset lets the request go to the network.
            if (remote && AllowRemoteContent) return;
            if (remote && !_blocked)
            {
                _blocked = true;
                RemoteContentBlocked?.Invoke();
            }
            // An empty 403 leaves the picture broken without fetching it.
            e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "");
        };

        // Only the navigation started here to the document being shown goes ahead, and only once;
        // a reload, a link or anything else the content tries is cancelled.
        core.NavigationStarting += (_, e) =>
        {
            // Goes ahead only when the URL is under Origin and carries the current token. A reload
            // is refused even then.
            e.Cancel = e.NavigationKind == CoreWebView2NavigationKind.Reload || _showing is null ||
                !e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal) || !e.Uri.Contains(_showing, StringComparison.Ordinal);
            // Clearing the token makes the allowance single-use.
            if (!e.Cancel)
                _showing = null;
        };

        // External schemes and new windows are refused.
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        // Marking the request handled without supplying a window means no window opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
    }
}
