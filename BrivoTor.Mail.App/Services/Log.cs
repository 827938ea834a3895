namespace BrivoTor.Mail.App.Services;

/// <summary>
/// What went wrong, written to a file a person can be asked for rather than printed somewhere nobody reads. One file
/// per day, kept for a month and then taken away by <see cref="DeleteOld"/>, so a log left running cannot grow forever.
///
/// Writes are locked, and a failure to write is itself swallowed, because a logger that can crash the app is one
/// that gets deleted.
/// </summary>
public static class Log
{
    /// <summary>The most characters <see cref="Recent"/> returns.</summary>
    private const int RecentLimit = 1_000_000;

    private static readonly object Gate = new();
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

    public static string Folder => Path.Combine(AppPaths.Data, "logs");

    /// <summary>
    /// Fires after every Error line, from whichever thread wrote it. Health hangs off this rather than off every
    /// handler and sweep in the app, which already end up here one way or another.
    /// </summary>
    public static event Action? ErrorWritten;

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);

    public static void Warn(string what, Exception ex) => Write("WARN ", $"{what}: {ex}");

    public static void Error(string message)
    {
        Write("ERROR", message);
        // This fires even when the write itself failed and was swallowed. It is raised outside the
        // lock, on the writer's thread.
        ErrorWritten?.Invoke();
    }
    public static void Error(string what, Exception ex) => Error($"{what}: {ex}");

    /// <summary>
    /// Fatal lines do not raise ErrorWritten.
    /// </summary>
    public static void Fatal(string what, Exception ex) => Write("FATAL", $"{what}: {ex}");

    /// <summary>The last days of the log, cut to the newest <see cref="RecentLimit"/> characters at a line boundary.</summary>
    public static string Recent(int days)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // Holding the same lock as Write keeps this process from appending to a file while it
            // is being read.
            lock (Gate)
            {
                // FileShare.ReadWrite, so a file still being appended to can be read.
                var today = DateTime.Now.Date;
                // Files are read oldest first, so the newest lines sit at the end, and those are
                // what the trim keeps. A days of zero or less reads nothing and returns an empty
                // string.
                for (var i = days - 1; i >= 0; i--)
                {
                    var path = Path.Combine(Folder, $"{today.AddDays(-i):yyyy-MM-dd}.log");
                    if (!File.Exists(path)) continue;
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                    sb.Append(reader.ReadToEnd());
                }
            }
        }
        catch (IOException) { } // a log that cannot be read is reported as an empty one, which is more help than a second failure
        catch (UnauthorizedAccessException) { }
        if (sb.Length <= RecentLimit) return sb.ToString();

        var tail = sb.ToString(sb.Length - RecentLimit, RecentLimit);
        // The cut usually lands mid-line, so everything up to the first newline is dropped. If the
        // tail has no newline, IndexOf gives -1, the slice starts at 0, and the whole tail is
        // kept.
        return "(earlier lines left out)" + Environment.NewLine + tail[(tail.IndexOf('\n') + 1)..];
    }

    public static void DeleteOld()
    {
        try
        {
            // Age is judged by last write time, not by the date in the file name.
            foreach (var file in new DirectoryInfo(Folder).EnumerateFiles("*.log")
                                                          .Where(f => f.LastWriteTime < DateTime.Now - KeepFor))
                file.Delete();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Write(string level, string text)
    {
        try
        {
            lock (Gate)
            {
                // The folder is created on every write, so logging still works after the folder
                // has been removed.
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
