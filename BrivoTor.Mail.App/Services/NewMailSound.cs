using System.Runtime.InteropServices;

namespace BrivoTor.Mail.App.Services;

/// <summary>The system's mail chime, through winmm so it follows the user's sound scheme.</summary>
internal static partial class NewMailSound
{
    private const uint SndAlias = 0x00010000;
    private const uint SndAsync = 0x00000001;
    private const uint SndNoDefault = 0x00000002;

    [LibraryImport("winmm.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PlaySound(string? name, nint module, uint flags);

    /// <summary>
    /// No-default keeps it silent when the scheme has no mail sound, and async returns without
    /// waiting for playback.
    /// </summary>
    public static void Play() => PlaySound("MailBeep", 0, SndAlias | SndAsync | SndNoDefault);
}
