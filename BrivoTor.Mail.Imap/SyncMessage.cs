using System.Globalization;
using System.IO.Compression;
using System.Text;
using BrivoTor.Mail.Core.SettingsSync;
using MimeKit;
using MimeKit.Utils;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// The wire the settings ride over. A NORMAL MESSAGE, not a folder:
/// every host, including Proton Bridge, takes a standards-track message
/// as given, and the others refuse a folder that was the wrong kind.
/// The sync address is the user's own account, and delivery must never
/// count on the host rerouting it.
///
/// THE HEADERS ARE THE GATE. Every scan asks one header parameter of the
/// ordinary mail to rank a thousand messages at a time, and the mail everyone
/// sends carries none of these. O(matched), never O(scanned).
/// </summary>
internal static class SyncMessage
{
    public const string SyncHeader = "X-BrivoTorMail-Sync";
    public const string DeviceHeader = "X-BrivoTorMail-Device";
    public const string MachineHeader = "X-BrivoTorMail-Machine";
    public const string WrittenHeader = "X-BrivoTorMail-Written";
    public const string FormatHeader = "X-BrivoTorMail-Format";

    /// <summary>
    /// Received is fetched with the sync headers because ReadEnvelope refuses any copy that carries
    /// it.
    /// </summary>
    public static readonly string[] Headers =
    [
        SyncHeader, DeviceHeader, MachineHeader, WrittenHeader, FormatHeader, "Received"
    ];

    public const string AttachmentName = "brivotor-mail-sync.json.gz";

    /// <summary>
    /// No legitimate document gets near this; anything that big is not one of ours.
    /// The message's REAL SIZE is capped too, BEFORE it is fetched: its document
    /// part is the only part that is decoded, so a folder is never walked in
    /// pieces at all, and capping the decode alone left the fetching of one
    /// 300-megabyte message as the thing that did the damage.
    /// </summary>
    public const long MaxMessageBytes = 32 * 1024 * 1024;

    public const int MaxDocumentBytes = 64 * 1024 * 1024;

    public static MimeMessage Build(string productName, string address, SyncDocument wire)
    {
        // The same date fills both Date and WrittenHeader, and falls back to now when wire.Written
        // does not parse.
        var date = Stamp(wire.Written) ?? DateTimeOffset.UtcNow;
        // The domain is whatever follows the last '@'. An address without one uses "localhost".
        var domain = address.Contains('@') ? address[(address.LastIndexOf('@') + 1)..] : "localhost";
        var message = new MimeMessage
        {
            Subject = productName + " settings from " + wire.Machine,
            Date = date,
            MessageId = MimeUtils.GenerateMessageId(domain),
            From = { new MailboxAddress(productName, address) },
            To = { new MailboxAddress(productName, address) },
            Headers =
            {
                { SyncHeader, "1" },
                { DeviceHeader, wire.Device },
                { MachineHeader, wire.Machine },
                { WrittenHeader, date.ToString("O") },
            },
        };
        // Written in invariant culture to match how ReadEnvelope parses it.
        message.Headers.Add(FormatHeader,
            wire.Format.ToString(CultureInfo.InvariantCulture));
        var body = new BodyBuilder
        {
            TextBody = "This message holds the " + productName + " settings of the PC " +
                "named " + wire.Machine + ": its pins, reminders, " +
                "favorite folders, picture choices and the people written to, so your " +
                "other PCs can pick them up.\r\n\r\nPlease leave it where it is. " +
                productName + " replaces it by itself whenever something changes.",
        };
        body.Attachments.Add(AttachmentName,
            Gzip(SyncJson.Serialize(wire)), ContentType.Parse("application/gzip"));
        message.Body = body.ToMessageBody();
        return message;
    }

    public static SyncEnvelope? ReadEnvelope(HeaderList headers)
    {
        // The sync header only has to be present, whatever its value; a missing or empty device id
        // means the message is not treated as a sync copy.
        if (headers[SyncHeader] == null || !(headers[DeviceHeader] is { Length: > 0 } device))
        {
            return null;
        }
        // A forwarded or redelivered copy is not from the machine that sent the original.
        if (headers[HeaderId.Received] != null)
        {
            return null;
        }
        // A missing or unparsable format reads as 1.
        var format = int.TryParse(headers[FormatHeader], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var f) ? f : 1;
        // A missing or unparsable written stamp becomes MinValue, so that copy sorts earliest.
        return new SyncEnvelope(device.Trim(), headers[MachineHeader]?.Trim() ?? "",
            Stamp(headers[WrittenHeader]) ?? DateTimeOffset.MinValue, format);
    }

    public static SyncDocument? ReadDocument(MimeMessage message)
    {
        // Only the first part with this file name is read.
        var part = message.BodyParts.OfType<MimePart>()
            .FirstOrDefault(p => p.FileName == AttachmentName);
        if (part is null)
        {
            return null;
        }
        try
        {
            using var raw = new MemoryStream();
            // Content is nullable; a part without it holds no document.
            if (part.Content is null)
            {
                return null;
            }
            part.Content.DecodeTo(raw);
            raw.Position = 0;
            using var gz = new GZipStream(raw, CompressionMode.Decompress);
            using var plainStream = new MemoryStream();
            var chunk = new byte[80 * 1024];
            int read;
            while ((read = gz.Read(chunk, 0, chunk.Length)) > 0)
            {
                // The check runs before each write, so the plain document is at most
                // MaxDocumentBytes, and that bound fits in an int for the cast below. Exactly 64
                // MiB is accepted; one byte more returns null.
                if (plainStream.Length + read > MaxDocumentBytes)
                {
                    return null;
                }
                plainStream.Write(chunk, 0, read);
            }
            // One buffer contiguous as it is, with no second copy of it.
            return SyncJson.TryParse(Encoding.UTF8.GetString(
                plainStream.GetBuffer(), 0, (int)plainStream.Length));
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            return null;
        }
    }

    private static byte[] Gzip(string text)
    {
        using var memory = new MemoryStream();
        // The GZipStream must be disposed before ToArray so the gzip trailer is flushed; leaveOpen
        // keeps the memory stream readable afterwards.
        using (var gz = new GZipStream(memory, CompressionLevel.Optimal, leaveOpen: true))
        {
            gz.Write(Encoding.UTF8.GetBytes(text));
        }
        return memory.ToArray();
    }

    /// <summary>
    /// RoundtripKind keeps the offset written by the "O" format.
    /// </summary>
    private static DateTimeOffset? Stamp(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var date) ? date : null;
}
