using System.Runtime.InteropServices;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Data;

/// <summary>
///     Windows keeps the secret: <c>CredWriteW</c> writes one credential per account, stored in the user's protected
///     store and never in the database or a file. The API is advapi32 rather than a wrapper package because credential
///     manager is all it does and the surface is ten lines of <c>DllImport</c>.
/// </summary>
public sealed class WindowsCredentialStore(string productName) : ICredentialStore
{
    private const uint CredTypeGeneric = 1;
    /// <summary>
    /// Local-machine persistence keeps the secret across logons on this machine only; it does not
    /// roam with the user profile.
    /// </summary>
    private const uint CredPersistLocalMachine = 2;

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    public string? GetPassword(string accountId, CredentialKind kind = CredentialKind.Imap)
    {
        // Any read failure, including no stored credential, comes back as null rather than an
        // exception.
        if (!CredRead(Target(accountId, kind), CredTypeGeneric, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // The blob size is in bytes and holds UTF-16 without a terminator, so 20 bytes read
            // back as 10 characters.
            return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // The buffer belongs to the API and must be released with CredFree, after the string
            // has been copied out.
            CredFree(pointer);
        }
    }

    public void SetPassword(string accountId, string password, CredentialKind kind = CredentialKind.Imap)
    {
        var blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = Target(accountId, kind),
                UserName = productName,
                CredentialBlob = blob,
                CredentialBlobSize = (uint)(password.Length * 2),
                Persist = CredPersistLocalMachine
            };
            // This constructor picks up the last Win32 error, which SetLastError makes available.
            if (!CredWrite(ref credential, 0)) throw new System.ComponentModel.Win32Exception();
        }
        finally
        {
            // Wipes the plaintext copy even when the write throws.
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    /// <summary>
    /// The result is ignored, so deleting an absent credential neither fails nor throws.
    /// </summary>
    public void DeletePassword(string accountId, CredentialKind kind = CredentialKind.Imap) =>
        CredDelete(Target(accountId, kind), CredTypeGeneric, 0);

    /// <summary>
    ///     The IMAP password keeps the account's bare name; SMTP's carries a suffix. Changing the IMAP form would orphan
    ///     every stored password, so the suffix goes on the new one rather than either being "normalised".
    /// </summary>
    private static string Target(string accountId, CredentialKind kind) =>
        kind == CredentialKind.Smtp ? $"BrivoTorMail:{accountId}:smtp" : $"BrivoTorMail:{accountId}";

    /// <summary>
    /// Field order and types must mirror the native credential layout; reordering them breaks
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }
}
