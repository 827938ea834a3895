using Velopack.Logging;
using AppLog = BrivoTor.Mail.App.Services.Log;

namespace BrivoTor.Mail.App.Services;

/// Velopack's warnings and errors, written into this app's log.
public sealed class VelopackLog : IVelopackLogger
{
    public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
    {
        // Velopack's routine progress is left out; only warnings and errors reach the log.
        if (logLevel < VelopackLogLevel.Warning) return;
        // With an exception, the entry is a warning whatever the level; without one, it goes at
        // Info with the level named.
        if (exception is not null) AppLog.Warn($"Velopack: {message}", exception);
        else AppLog.Info($"Velopack {logLevel}: {message}");
    }
}
