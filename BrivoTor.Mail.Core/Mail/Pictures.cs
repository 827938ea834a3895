/*  Pictures — keeping a message's embedded pictures.
 *
 *  A picture already sits inside the message, and saving it needs nothing
 *  from a server: save what the mail carried.
 */
namespace BrivoTor.Mail.Core.Mail;

public static class Pictures
{
    /// <summary>The name for a saved picture: "picture" and an extension for
    /// its type, or none at all where it is unknown rather than guessed.</summary>
    public static string FileName(string contentType)
    {
        // Parameters after ';' are dropped and the lookup ignores case, so "image/PNG; name=a"
        // gives "picture.png".
        var type = contentType.Split(';')[0].Trim();
        return Extensions.TryGetValue(type, out var e) ? "picture" + e : "picture";
    }

    /// <summary>Decodes a picture's own address: <c>data:&lt;type&gt;;&lt;encoding&gt;,&lt;data&gt;</c>.</summary>
    /// <param name="contentType">Taken from the address where it says one, and text
    /// where it does not, because that is the media type's own default.</param>
    public static bool TryParseDataUri(string uri, out string contentType, out byte[] data)
    {
        // Both outs are set before any check, so every false return leaves an empty type and no
        // data.
        contentType = "";
        data = System.Array.Empty<byte>();
        if (!uri.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase))
            return false;
        var comma = uri.IndexOf(',');
        if (comma < 0)
            return false;
        // Index 5 skips "data:". The header ends at the first comma, so the data itself may
        // contain commas.
        var header = uri[5..comma].Split(';');
        var body = uri[(comma + 1)..];
        // Only the parameters after the type are searched, so a type that happens to read "base64"
        // does not switch the decoding.
        var base64 = System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(header, 1),
            p => p.Trim().Equals("base64", System.StringComparison.OrdinalIgnoreCase));
        // Percent-escapes are undone before base64 decoding as well, so an escaped '+' or '/'
        // decodes correctly.
        body = System.Uri.UnescapeDataString(body);
        try
        {
            data = base64 ? System.Convert.FromBase64String(body) : System.Text.Encoding.UTF8.GetBytes(body);
        }
        catch (System.FormatException)
        {
            // Malformed base64 fails the whole parse rather than giving partial data.
            return false;
        }
        var type = header[0].Trim();
        contentType = type.Length == 0 ? "text/plain" : type;
        return true;
    }

    // Adding a type adds a case, never the logic.
    static readonly System.Collections.Generic.Dictionary<string, string> Extensions =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["image/png"] = ".png",
            ["image/jpeg"] = ".jpg",
            ["image/gif"] = ".gif",
            ["image/webp"] = ".webp",
            ["image/bmp"] = ".bmp",
            ["image/svg+xml"] = ".svg",
            ["image/x-icon"] = ".ico",
            ["image/vnd.microsoft.icon"] = ".ico",
            ["image/tiff"] = ".tif",
            ["image/avif"] = ".avif",
            ["image/heic"] = ".heic",
        };
}
