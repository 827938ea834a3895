using System.Text;
using System.Text.RegularExpressions;

using MimeKit;
using MimeKit.Encodings;

namespace BrivoTor.Mail.Imap;

/// <summary>
/// Splits inline attachments out of a fetched message body. Some senders inline a file
/// as part of the text/plain body, so one message arrives as text followed by uuencoded,
/// base64, or yEnc data; the data becomes a real attachment and the text keeps what
/// preceded it. The body is one character per byte, so embedded non-ASCII text survives
/// the scan intact.
/// </summary>
internal static partial class InlineAttachments
{
  /// <summary>
  /// An encoding the inline data can be written in.
  /// </summary>
  private sealed record Kind(
    Regex Begin,
    Func<string, bool> IsEnd,
    Func<List<string>, byte[]> Decode);

  /// <summary>
  /// The kinds, tried in order. uuencoded before the looser ones, and a block only
  /// counts once its closing marker appears, so prose that merely mentions "begin"
  /// and "end" stays prose.
  /// </summary>
  private static readonly Kind[] Kinds =
  [
    new(UuBegin(), line => line.TrimEnd() == "end", lines => Decode(new UUDecoder(), lines)),
    new(Base64Begin(),
      line => line.TrimEnd() == "====",
      lines => Convert.FromBase64String(string.Concat(lines[1..^1].Select(l => l.Trim())))),
    new(YBegin(), line => line.StartsWith("=yend", StringComparison.Ordinal), lines => Decode(new YDecoder(), lines))
  ];

  /// <summary>
  /// Moves any inline attachment data out of a text/plain body into attachment parts.
  /// </summary>
  /// <param name="message">The message to change</param>
  public static void Extract(MimeMessage message)
  {
    (TextPart? Text, Multipart? Container) = message.Body switch
    {
      TextPart {IsPlain: true, IsAttachment: false} plain => (plain, null),
      Multipart {ContentType.MediaSubtype: var subtype} multipart
        when subtype.Equals("mixed", StringComparison.OrdinalIgnoreCase)
          && multipart.Count > 0
          && multipart[0] is TextPart {IsPlain: true, IsAttachment: false} first => (first, multipart),
      _ => (null, null)
    };
    if (Text?.Content == null)
    {
      return;
    }

    using MemoryStream stream = new();
    Text.Content.DecodeTo(stream);
    // Latin1 maps every byte 0–255 to one char and back, so GetBytes on the prose restores the
    // original bytes exactly.
    string body = Encoding.Latin1.GetString(stream.ToArray());
    (string prose, List<MimePart> parts) = Split(body);
    if (parts.Count == 0)
    {
      return;
    }

    Text.Content = new MimeKit.MimeContent(new MemoryStream(Encoding.Latin1.GetBytes(prose)), ContentEncoding.Default);

    // Without a container, the text becomes the first part of a new mixed one.
    if (Container == null)
    {
      // The collection initializer makes the text the new container's first part.
      message.Body = new Multipart("mixed") {Text};
      Container = (Multipart)message.Body;
    }

    for (int index = 0; index < parts.Count; index++)
    {
      // Inserted right after the text and in the order found, ahead of whatever parts the mixed
      // body already had.
      Container.Insert(index + 1, parts[index]);
    }
  }

  /// <summary>
  /// Walks the body and splits it into the text that stays and the attachments that
  /// become parts. Any block that doesn't decode is left in the text rather than lost.
  /// </summary>
  /// <param name="body">The body to split</param>
  /// <returns>The prose, and the attachments cut out of it</returns>
  private static (string Prose, List<MimePart> Parts) Split(string body)
  {
    List<string> lines = Lines(body);

    // One table of begin/end positions per kind, so each block is found in a single pass
    // over the body rather than rescanning the rest of it at every begin line.
    Marks[] marks = [.. Kinds.Select(kind => Marks.Of(lines, kind))];

    StringBuilder prose = new();
    List<MimePart> parts = [];
    for (int index = 0; index < lines.Count; index++)
    {
      (MimePart Part, int End)? block = Block(lines, marks, index);
      if (block == null)
      {
        // Lines keep their endings, so appending them rebuilds the text as it was.
        prose.Append(lines[index]);
      }
      else
      {
        (MimePart part, int end) = block.Value;
        parts.Add(part);
        // The loop's increment then moves past the block's end line.
        index = end;

        // A blank line after the block is the wrapper's, not the prose's.
        while (index + 1 < lines.Count && lines[index + 1].Trim().Length == 0)
        {
          index += 1;
        }
      }
    }

    // With no block, the body is returned untouched. Otherwise trailing whitespace is cut to a
    // single CRLF.
    return (parts.Count == 0 ? body : prose.ToString().TrimEnd() + "\r\n", parts);
  }

  /// <summary>
  /// Decodes the block that starts at a line, if there is one that completes.
  /// </summary>
  /// <param name="lines">The body, one entry per line</param>
  /// <param name="marks">Where each kind's begin and end lines are</param>
  /// <param name="start">The line the block starts on</param>
  /// <returns>The attachment and the last line of the block, or null for no block</returns>
  private static (MimePart Part, int End)? Block(List<string> lines, Marks[] marks, int start)
  {
    for (int index = 0; index < Kinds.Length; index++)
    {
      // True only when this very line is a begin line of this kind.
      if (marks[index].NextBegin[start] != start)
      {
        continue;
      }

      Kind kind = Kinds[index];
      Match begin = kind.Begin.Match(lines[start].TrimEnd('\r', '\n'));

      // The nearest end after the next begin is this block's, and with none there is no
      // block here at all.
      int end = marks[index].NextEnd[start + 1];
      // If another begin of the same kind comes before the nearest end, this begin is
      // unterminated. That later begin gets its own try when the loop reaches it.
      if (end == Marks.None || marks[index].NextBegin[start + 1] < end)
      {
        return null;
      }

      byte[] data;
      try
      {
        // The begin and end lines are passed too. The base64 kind slices them off itself with
        // [1..^1].
        data = kind.Decode(lines[start..(end + 1)]);
      }
      catch (FormatException)
      {
        // Only FormatException is caught. The lines then stay prose, and no later kind is tried
        // for this line.
        return null;
      }

      // Backslashes become slashes so GetFileName drops Windows-style folders on any platform:
      // "C:\dir\a.txt" gives "a.txt".
      string name = Path.GetFileName(begin.Groups[1].Value.Trim().Replace('\\', '/'));
      MimePart part = new(MimeTypes.GetMimeType(name))
      {
        Content = new MimeKit.MimeContent(new MemoryStream(data)),
        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment)
      };
      // An empty name leaves FileName unset rather than empty.
      if (name.Length > 0)
      {
        part.FileName = name;
      }

      return (part, end);
    }

    return null;
  }

  /// <summary>
  /// Decodes the block, its lines joined back together without their endings, since the
  /// decoders treat a newline as a byte that stayed in the input.
  /// </summary>
  /// <param name="decoder">The decoder for the encoding</param>
  /// <param name="lines">The block's lines, begin and end included</param>
  /// <returns>What the block decodes to</returns>
  private static byte[] Decode(IMimeDecoder decoder, List<string> lines)
  {
    byte[] input = Encoding.Latin1.GetBytes(string.Concat(lines));
    // The estimate only sizes the buffer. The result is cut to the length actually decoded.
    byte[] output = new byte[decoder.EstimateOutputLength(input.Length)];
    int length = decoder.Decode(input, 0, input.Length, output);
    return output[..length];
  }

  /// <summary>
  /// Where an encoding's begin and end lines are, at every position in the body, so a
  /// block is found with arithmetic rather than by rescanning the tail at each begin line:
  /// the next begin at or after each line, and the next end there is one.
  /// </summary>
  private sealed record Marks(int[] NextBegin, int[] NextEnd)
  {
    /// <summary>
    /// The position a mark isn't at.
    /// </summary>
    public const int None = int.MaxValue;

    public static Marks Of(List<string> lines, Kind kind)
    {
      // One entry past the last line holds None, so lookups at start + 1 stay in range even for
      // the final line.
      int[] nextBegin = new int[lines.Count + 1];
      int[] nextEnd = new int[lines.Count + 1];
      nextBegin[lines.Count] = nextEnd[lines.Count] = None;
      // Filled backwards, so each entry is either its own line or a copy of the entry after it.
      for (int index = lines.Count - 1; index >= 0; index--)
      {
        // Endings are stripped so the regex $ anchor and the end-line tests see only the line's
        // content.
        string line = lines[index].TrimEnd('\r', '\n');
        nextBegin[index] = kind.Begin.IsMatch(line) ? index : nextBegin[index + 1];
        nextEnd[index] = kind.IsEnd(line) ? index : nextEnd[index + 1];
      }

      return new Marks(nextBegin, nextEnd);
    }
  }

  /// <summary>
  /// The text lines, each keeping its own ending, since a block's data is everything
  /// between its begin and end lines.
  /// </summary>
  /// <param name="text">The text to split</param>
  /// <returns>The lines</returns>
  private static List<string> Lines(string text)
  {
    List<string> lines = [];
    // A last line without '\n' is kept as it is. Empty text gives no lines.
    for (int start = 0, end; start < text.Length; start = end)
    {
      int mark = text.IndexOf('\n', start);
      end = mark < 0 ? text.Length : mark + 1;
      lines.Add(text[start..end]);
    }

    return lines;
  }

  /// <summary>
  /// The three kinds' begin lines.
  /// </summary>
  [GeneratedRegex(@"^begin [0-7]{3,4} (.+)$")]
  private static partial Regex UuBegin();

  [GeneratedRegex(@"^begin-base64 [0-7]{3,4} (.+)$")]
  private static partial Regex Base64Begin();

  [GeneratedRegex(@"^=ybegin .*\bname=(.+)$")]
  private static partial Regex YBegin();
}
