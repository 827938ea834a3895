using System.Security.Cryptography;
using System.Text;

namespace BrivoTor.Mail.Core.Contacts;

/// <summary>
/// The stable identifier of an imported contact.
///
/// Derived from the source and its key rather than generated, so importing the same file twice yields the same
/// identifier. A generated identifier would make the second import look like a different contact.
/// </summary>
public static class ContactIds
{
    /// <summary>
    /// Never change this value: every stored identifier was derived from it, so a new one would
    /// turn each re-import into a new contact.
    /// </summary>
    private static readonly Guid Namespace = new("6f0f3a1e-5a9b-4d7e-9a2c-1d8b4e3c7f20");

    /// <summary>A version-5 identifier: a SHA-1 of the namespace and the key, formatted as a GUID.</summary>
    public static string For(string source, string key)
    {
        // The source ignores case and surrounding space, but the key ignores only surrounding
        // space, so keys "A" and "a" give different identifiers.
        byte[] name = Encoding.UTF8.GetBytes(source.Trim().ToLowerInvariant() + ":" + key.Trim());
        byte[] hash = SHA1.HashData([.. Namespace.ToByteArray(bigEndian: true), .. name]);

        var guid = new byte[16];
        // Only the first 16 of SHA-1's 20 bytes are used.
        Array.Copy(hash, guid, 16);
        guid[6] = (byte)((guid[6] & 0x0F) | 0x50);    // version 5
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80);    // RFC 4122 variant
        return new Guid(guid, bigEndian: true).ToString();
    }
}
