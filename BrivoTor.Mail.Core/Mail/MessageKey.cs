using System.Security.Cryptography;
using System.Text;

namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Picks one stable identifier per message, used to key stored
/// read/flag/assignment state.
///
/// A message with no Message-ID header is legal, so every message gets SOME
/// stable key instead — the Message-ID when present, otherwise a hash over
/// sender, date and subject.
/// </summary>
public static class MessageKey
{
    private const string HashPrefix = "hash:";

    public static string Of(MessageSummary m)
    {
        // A Message-ID of only whitespace falls back to the hash. Trimming makes IDs that differ
        // only by surrounding whitespace share one key.
        if (!string.IsNullOrWhiteSpace(m.MessageId))
            return m.MessageId.Trim();

        // Unix seconds don't depend on the offset, so the same message seen by
        // two machines in different time zones hashes to the same key.
        string input = m.FromAddress + "\n"
            + m.Date.ToUnixTimeSeconds().ToString() + "\n" + m.Subject;
        // A null FromAddress or Subject concatenates as empty. SHA-256 gives 64 hex characters,
        // and keeping the first 32 keeps 16 bytes.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // 128 bits is plenty to avoid collisions within one folder.
        return HashPrefix + Convert.ToHexString(bytes)[..32];
    }

    /// <summary>True for a hash-computed key from <see cref="Of"/> — i.e. a message
    /// with no usable Message-ID.</summary>
    public static bool IsHash(string key) => key.StartsWith(HashPrefix, StringComparison.Ordinal);
}
