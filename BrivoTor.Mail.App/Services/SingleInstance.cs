using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// <para>
/// One running copy of the app per session.
/// </para>
/// <para>
/// Anything asked of the copy that got there first comes over a pipe rather than by a second
/// window: a later launch hands its request over and stops.
/// </para>
/// <para>
/// The mutex is local to the session and the pipe is named for the Windows account, so other
/// accounts on one PC don't get in its way.
/// </para>
/// </summary>
public static class SingleInstance
{
    public const string Activate = "activate";

    // Alive for the process's lifetime, so no other copy gets past the check.
    private static Mutex? _mutex;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// The "Local\" prefix keeps the mutex to the current session.
    /// </summary>
    private const string MutexName = "Local\\LorveVia";

    /// <summary>Who may ask: this account alone, even on a PC several people share.</summary>
    private static string PipeName => "LorveVia-" + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);

    /// <summary>
    /// <see langword="true"/> if this is the first copy. Otherwise, what was asked of it is
    /// handed over, and <see langword="false"/> means this one stops where it is.
    /// </summary>
    public static bool Claim(string request)
    {
        // The mutex is kept in a static field even when this isn't the first copy, so it stays
        // alive as long as the process does.
        _mutex = new Mutex(true, MutexName, out var first);
        if (first)
        {
            return true;
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            // If the first copy can't be reached within 10 seconds, this throws TimeoutException,
            // which is caught below.
            pipe.Connect(TimeSpan.FromSeconds(10));
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            // The running copy writes its process id before it reads anything. So this side has to
            // read that line before sending its own, or both sides wait on each other.
            if (int.TryParse(reader.ReadLine(), out var owner))
            {
                // This launch may bring a window forward; let the running copy do so instead, so
                // the window it opens lands in front rather than flashing in the taskbar.
                AllowSetForegroundWindow(owner);
            }
            // A null request is sent as Activate.
            writer.WriteLine(request ?? Activate);
            // Waits until the running copy has read the line, so this process can exit without the
            // request being lost.
            pipe.WaitForPipeDrain();
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Log.Warn("Couldn't reach the running copy", exception);
        }
        // False even when the handover failed: a second copy still stops.
        return false;
    }

    /// <summary>Acts on what other launches ask for. Call once, from the copy that claimed.</summary>
    public static void Listen(Action<string> handle)
    {
        // A background thread, so listening never keeps the process alive on exit.
        new Thread(() => Serve(handle)) { IsBackground = true, Name = "Single instance" }.Start();
    }

    private static void Serve(Action<string> handle)
    {
        // Only this account's copies may ask.
        var rights = new PipeSecurity();
        rights.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.ReadWrite, AccessControlType.Allow));

        // One instance: launches are served one at a time.
        while (true)
        {
            try
            {
                // Allows one server instance at a time. The zero buffer sizes leave the choice to
                // the system.
                using var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, rights);
                pipe.WaitForConnection();

                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                writer.WriteLine(Environment.ProcessId);

                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                // Empty requests are ignored. So is a client that closed without sending, which
                // gives null. Lines of 64K characters or more are dropped too.
                if (reader.ReadLine() is { Length: > 0 and < 64 * 1024 } request)
                {
                    // Runs on the listening thread: the next launch isn't served until this
                    // returns.
                    handle(request);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A half-dead client or a pipe failure must not end the loop. Logged and waited
                // out: leaving the loop would end listening for the rest of the app's life.
                Log.Warn("Listening for other launches", exception);
                Thread.Sleep(1000);
            }
        }
    }
}
