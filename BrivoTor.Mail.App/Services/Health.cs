using BrivoTor.Mail.Core.Diagnostics;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Watches the app from the inside: whether the last session ended badly, and how often errors have been logged.
///
/// A bad exit is read from a file written while the app runs and taken away when it leaves properly, so the next
/// launch reads what was there: a file left from this boot is an app that did not exit cleanly, one left from an
/// earlier boot is a PC that was restarted around it, and a missing file is a clean exit.
/// </summary>
public sealed class Health(ISettingsStore settings)
{
    private bool _started;
    private readonly Lock _gate = new();
    private readonly string _marker = Path.Combine(AppPaths.Data, "running");

    public void Start()
    {
        var boot = BootTime();
        string? written = null;
        try { if (File.Exists(_marker)) written = File.ReadAllText(_marker); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        switch (LastSessionRule.Judge(written, boot))
        {
            case LastSession.Crashed:
                Log.Info("The last session ended unexpectedly");
                Change(h => h with { BadExits = h.BadExits + 1 });
                break;
            case LastSession.PcRestarted:
                Log.Info("The PC restarted while the app was open");
                break;
        }

        try { File.WriteAllText(_marker, LastSessionRule.Marker(boot)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        Log.ErrorWritten += OnError;
        _started = true;
    }

    /// <summary>Called from the one path that leaves the app on purpose, Quit, before the work that could itself throw.</summary>
    public void CleanExit()
    {
        if (!_started) return;
        Log.ErrorWritten -= OnError;
        try { File.Delete(_marker); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public HealthSettings Counts
    {
        get { using (_gate.EnterScope()) return settings.Load<HealthSettings>(SettingKeys.Health); }
    }

    public void ResetCounts() => Change(_ => new HealthSettings());

    /// <summary>An error that made it into the log. Called from whichever thread logged it.</summary>
    private void OnError() => Change(h => h with { Errors = h.Errors + 1 });

    private void Change(Func<HealthSettings, HealthSettings> change)
    {
        // A count that could not be saved is not worth a crash of its own, and a hot loop logging one failure would
        // turn into a hot loop in the settings file too.
        try { using (_gate.EnterScope()) settings.Save(SettingKeys.Health, change(settings.Load<HealthSettings>(SettingKeys.Health))); }
        catch (Exception) { }
    }

    /// <summary>Roughly the time this boot began: close enough for the marker check to tell two boots apart.</summary>
    private static DateTimeOffset BootTime() => DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
}
