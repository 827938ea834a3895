using System.Net.Http;
using System.Net.Http.Headers;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using BrivoTor.Mail.Core.Updates;

namespace BrivoTor.Mail.App.Services;

/// The usage line this install sends when it has looked for an update.
///
/// One plain HTTPS GET to the usage address, carrying the values as query parameters. The
/// request carries no cookies and follows no redirects. A failed send is written to the log
/// and otherwise ignored.
public sealed class UsageReporter
{
    // Only an absolute HTTPS address counts; a build without one sends nothing.
    private static readonly Uri? Url = Uri.TryCreate(Branding.UsageUrl, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps ? u : null;
    private static readonly HttpClient Http = Create();
    private readonly ISettingsStore _settings;
    private readonly Health _health;

    public UsageReporter(ISettingsStore settings, Health health)
    {
        _settings = settings;
        _health = health;
    }

    public bool IsAvailable => Url is not null;

    /// What the next line carries. Exposed so the log—and any test—can be shown exactly what
    /// would go.
    public UsageReport Current()
    {
        var update = _settings.Load<UpdateSettings>(SettingKeys.Updates);
        var appearance = _settings.Load<AppearanceSettings>(SettingKeys.Appearance);
        var view = _settings.Load<ViewSettings>(SettingKeys.View);
        var health = _health.Counts;
        var (due, previous) = UsageReport.EventFor(update.ReportedVersion, Branding.Version);
        return new(Branding.Version,
            DefaultMailAppRule.IsWindows11(Environment.OSVersion.Version.Build) ? "11" : "10",
            UsageReport.ThemeId(appearance.Theme, Themes.All.Select(t => t.Id)), view.Preset, UsageReport.ModeOf(update.Mode), due,
            previous, health.BadExits, health.Errors);
    }

    /// Notes the version it reported, so an event is sent once; then forgets the failure counts
    /// it reported. A line that doesn't get through is not retried, and the counts sent with it
    /// aren't added to the next one.
    public async Task SendAsync()
    {
        if (Url is null) return;   // no usage feed for this build
        var report = Current();
        // Loaded again and saved before the send, so the version counts as reported even if the
        // line then fails, and the event goes only once.
        var update = _settings.Load<UpdateSettings>(SettingKeys.Updates);
        if (update.ReportedVersion != Branding.Version)
            _settings.Save(SettingKeys.Updates, update with { ReportedVersion = Branding.Version });
        // Cleared before the send too, so counts on a failed line are lost rather than carried
        // into the next one.
        _health.ResetCounts();
        try
        {
            // Only the status matters: reading stops at the headers and the response is disposed
            // at once.
            using var response = await Http!.GetAsync(Url + report.ToQuery(), HttpCompletionOption.ResponseHeadersRead);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // The 15-second timeout surfaces as TaskCanceledException; any other exception type
            // reaches the caller.
            Log.Info($"Usage line not sent: {ex.Message}");
        }
    }

    private static HttpClient Create()
    {
        HttpClient client = new(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        // ProductInfoHeaderValue rejects an empty version, so "0" goes when the build has none.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LorveVia", Branding.Version is { Length: > 0 } v ? v : "0"));
        return client;
    }
}
