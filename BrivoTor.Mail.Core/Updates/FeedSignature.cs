using System;
using System.Linq;
using System.Security.Cryptography;

namespace BrivoTor.Mail.Core.Updates;

// The manifest is fetched over HTTPS, and this is what makes that a statement about where
// it came from rather than only about where it was carried: a feed that does not check out
// is refused outright, whatever URL it was fetched from.
//
// Raw r||s rather than DER: a fixed 64 bytes and no parser on whatever machine has to read
// it. And P-256.
//
// The verifying keys are a set separated by ';', so rotation is an addition rather than a
// race: a feed signed by any member of the set is accepted.
public static class FeedSignature
{
    public const int SignatureLength = 64; // r||s, P1363

    // The key size of P-256. Every member of the key set must be one, and anything else is
    // refused.
    const int KeySize = 256;

    public static ECDsa CreateKey() =>
        ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] Sign(byte[] feed, ECDsa key) =>
        key.SignData(feed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static string ExportPublicKey(ECDsa key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    // TRUE when any member of the key set accepts the signature written alongside the feed.
    public static bool Verify(byte[] feed, byte[] signature, string publicKeys)
    {
        if (signature.Length != SignatureLength) return false;
        foreach (string text in publicKeys.Split(';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(text), out _);
                if (key.KeySize != KeySize) continue;
                if (key.VerifyData(feed, signature, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (FormatException) { }
            catch (CryptographicException) { }
        }
        return false;
    }

    public static string EncodeSignature(byte[] signature) => Convert.ToBase64String(signature);

    public static byte[]? TryDecodeSignature(string text)
    {
        try { return Convert.FromBase64String(text.Trim()); }
        catch (FormatException) { return null; }
    }
}
