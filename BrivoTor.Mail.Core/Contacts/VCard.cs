using System.Text;

namespace BrivoTor.Mail.Core.Contacts;

/// <summary>
/// vCard 3.0 in, normalized vCard 3.0 out. Every property this client does not model
/// is carried on the stored card and written back unchanged, except photos and logos,
/// which are shed when a card is read.
/// </summary>
public static class VCard
{
    // RFC 6350 §3.2 asks for 75 octets per line including the continuation space.
    private const int FoldAt = 75;

    // Properties this client models. Anything else is kept verbatim for round-trip.
    private static readonly HashSet<string> Managed =
    [
        "BEGIN", "END", "VERSION", "PRODID", "REV", "FN", "N", "EMAIL", "TEL", "ORG", "NOTE", "UID"
    ];

    static VCard()
    {
        // Without this provider, .NET resolves only a few built-in encodings, so code page 1252
        // and most CHARSET names would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Decodes a card whose charset is unknown — webDAV carries none. UTF-8 is
    /// strict so that ANSI bytes are caught rather than rendered as U+FFFD;
    /// Windows-1252 is the fallback.
    /// </summary>
    public static string TextOf(byte[] bytes)
    {
        // A byte-order mark overrides the UTF-8 guess. throwOnInvalidBytes turns invalid UTF-8
        // into an exception instead of U+FFFD.
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
        try
        {
            return reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            // Decodes the whole array again rather than continuing the partly read stream.
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    public static IReadOnlyList<VCardEntry> Parse(string text)
    {
        var entries = new List<VCardEntry>();
        var lines = Lines(text);
        int? begin = null;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            // A second BEGIN before an END restarts the block, so the unfinished first card is
            // dropped.
            if (line.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
            {
                begin = i;
            }
            else if (line.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase) && begin is { } start)
            {
                // The range includes the END line. Read returns null for a card with nothing
                // beyond BEGIN, END and VERSION, and such a card is skipped.
                if (Read([.. lines[start..(i + 1)]]) is { } entry)
                {
                    entries.Add(entry);
                }
                begin = null;
            }
        }
        return entries;
    }

    public static string Write(Contact contact)
    {
        // Unfolded so that each stored property is one line for ParseLine and for copying back.
        var lines = contact.VCard is { } card
            ? Unfold(Lines(card))
            : [];
        var stored = lines.Select(ParseLine).OfType<Property>().ToList();

        var sb = new StringBuilder();
        Line(sb, "BEGIN:VCARD");
        // The name this client works with beats the displayed one.
        var formattedName = contact.Name.Length > 0 ? contact.Name : contact.Subtitle;
        Line(sb, "VERSION:3.0");
        Line(sb, "UID:" + Escape(contact.Id));
        // With no name, FN falls back to the primary address, then the organisation.
        Line(sb, "FN:" + Escape(formattedName));
        Line(sb, "N:" + string.Join(';',
            StructuredName(contact.Name, stored).Select(Escape)));
        foreach (var address in contact.Addresses)
        {
            Line(sb, "EMAIL;TYPE=INTERNET:" + Escape(address));
        }
        if (contact.Phone.Length > 0)
        {
            Line(sb, "TEL:" + Escape(contact.Phone));
        }
        if (contact.Company.Length > 0)
        {
            Line(sb, "ORG:" + Escape(contact.Company));
        }
        if (contact.Notes.Length > 0)
        {
            Line(sb, "NOTE:" + Escape(contact.Notes));
        }
        // Unmanaged properties follow the managed ones and are refolded by Line. Managed ones from
        // the stored card are not copied, so FN, EMAIL and the rest appear once. Lines that do not
        // parse are dropped.
        foreach (var line in lines)
        {
            var property = ParseLine(line);
            if (property is not null && !Managed.Contains(property.Name))
            {
                Line(sb, line);
            }
        }
        Line(sb, "END:VCARD");
        return sb.ToString();
    }

    public static string WriteAll(IEnumerable<Contact> contacts)
    {
        var sb = new StringBuilder();
        foreach (var contact in contacts)
        {
            sb.Append(Write(contact));
        }
        return sb.ToString();
    }

    private static VCardEntry? Read(List<string> block)
    {
        // Photo is ours to omit below; the saved card must not carry it back in.
        var raw = string.Join("\r\n", WithoutPictures(block)) + "\r\n";
        var properties = Unfold(block).Select(ParseLine).OfType<Property>().ToList();
        if (!properties.Any(p => p.Name is not "BEGIN" and not "END" and not "VERSION"))
        {
            return null;
        }

        var name = properties.FirstOrDefault(p => p.Name == "N");
        var components = name is not null ? Components(name) : [];
        var addresses = new List<(string Value, bool Preferred)>();
        foreach (var email in properties.Where(p => p.Name == "EMAIL"))
        {
            var value = StripScheme(Value(email), "mailto:");
            if (value.Length > 0)
            {
                // TYPE=PREF (3.0) or a PREF parameter (4.0) marks a preferred address. The
                // ordering below is stable, so preferred addresses come first in card order, then
                // the rest in card order.
                addresses.Add((value, email.Has("TYPE", "PREF") || email.Param("PREF") is not null));
            }
        }

        var org = properties.FirstOrDefault(p => p.Name == "ORG");
        return new VCardEntry(
            FormattedName: First("FN"),
            Family: components.Count > 0 && components[0].Length > 0 ? components[0] : null,
            Given: components.Count > 1 && components[1].Length > 0 ? components[1] : null,
            Emails: addresses.OrderByDescending(e => e.Preferred).Select(e => e.Value).ToList(),
            Tel: First("TEL") is { } tel ? StripScheme(tel, "tel:") : null,
            Org: org is not null ? Components(org).FirstOrDefault(c => c.Length > 0) : null,
            Note: First("NOTE"),
            Uid: First("UID"),
            Raw: raw);

        // The first non-empty value of the named property, or null.
        string? First(string key) =>
            properties.Where(p => p.Name == key).Select(Value).FirstOrDefault(v => v.Length > 0);
    }

    /// <summary>
    /// A copy of <paramref name="card"/> without its PHOTO or LOGO, continuation
    /// lines included.
    /// </summary>
    public static string? WithoutPictures(string? card) =>
        card is null ? null : string.Join("\r\n", WithoutPictures(Lines(card)));

    private static IEnumerable<string> WithoutPictures(List<string> physical)
    {
        var skipping = false;
        foreach (var line in physical)
        {
            // Only a line not starting with a space or tab begins a property. Continuation lines
            // keep the current skipping state, so a folded photo is dropped whole.
            if (line.Length > 0 && line[0] is not '\t' and not ' ')
            {
                if (ParseLine(line) is { } property)
                {
                    skipping = property.Name is "PHOTO" or "LOGO";
                }
            }
            if (!skipping)
            {
                yield return line;
            }
        }
    }

    // Cards may arrive with bare LF or CR line endings. Treating CRLF as the only
    // line ending would keep such a card as a single line.
    private static List<string> Lines(string text) =>
        [.. text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')];

    /// <summary>
    /// Rejoins folded content lines and quoted-printable soft line breaks.
    /// </summary>
    private static List<string> Unfold(List<string> physical)
    {
        var unfolded = new List<string>();
        foreach (var line in physical)
        {
            // Folding removes exactly one leading space or tab: "NOTE:ab" followed by " cd"
            // becomes "NOTE:abcd".
            if (unfolded.Count > 0 && line.Length > 0 && line[0] is '\t' or ' ')
            {
                unfolded[^1] += line[1..];
            }
            else if (unfolded.Count > 0 && unfolded[^1].EndsWith('=') && IsQuotedPrintable(unfolded[^1]))
            {
                // A soft line break under ENCODING=QUOTED-PRINTABLE (RFC 2045):
                // the lines are one value, joined exactly — no whitespace, no CRLF.
                unfolded[^1] = unfolded[^1][..^1] + line;
            }
            else
            {
                unfolded.Add(line);
            }
        }
        return unfolded;
    }

    private static bool IsQuotedPrintable(string line)
    {
        var colon = IndexOfColon(line);
        // Only the parameters before the colon are searched, so the words in a value do not count.
        return colon > 0 && line[..colon].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decodes a QUOTED-PRINTABLE value into text by its declared charset.
    /// </summary>
    private static string DecodeQuotedPrintable(string text, string? charset)
    {
        // One byte at a time, never text: encoding the whole value as UTF-8 would
        // re-encode the author's own CHARSET bytes and print them as mojibake.
        var bytes = new List<byte>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // Two hex digits after '=' make one byte ("=C3=A9" gives C3 A9). An '=' without them
            // is kept literally.
            if (text[i] == '=' && i + 2 < text.Length && IsHex(text[i + 1]) && IsHex(text[i + 2]))
            {
                bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                // A character above 255 cannot be a single byte and becomes '?'.
                bytes.Add(text[i] < 256 ? (byte)text[i] : (byte)'?');
            }
        }
        return BytesToText(bytes.ToArray(), charset);
    }

    private static bool IsHex(char c) => Uri.IsHexDigit(c);

    /// <summary>
    /// Decodes by the declared CHARSET. Without one, or with one this client cannot
    /// name, the bytes are read as strict UTF-8 and then as Windows-1252.
    /// </summary>
    private static string BytesToText(byte[] bytes, string? charset)
    {
        // A declared UTF-8 goes straight to the strict path. An unknown name makes GetEncoding
        // throw ArgumentException and falls through to the same path.
        if (charset is not null && !charset.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                return Encoding.GetEncoding(charset).GetString(bytes);
            }
            catch (ArgumentException)
            {
            }
        }
        try
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>The unfolded content line split into name, parameters and value.</summary>
    private static Property? ParseLine(string line)
    {
        var colon = IndexOfColon(line);
        // No colon, or a colon in first place, means there is no property name.
        if (colon <= 0)
        {
            return null;
        }
        // Split only outside quotes, so a quoted parameter value may hold ';'.
        var head = SplitOutsideQuotes(line[..colon], ';');
        var name = head[0];
        // A DAV server may emit a property group ("item1.EMAIL") — RFC 6350 3.3.
        var group = name.LastIndexOf('.');
        if (group >= 0)
        {
            // The group prefix is dropped: "item1.EMAIL" becomes "EMAIL".
            name = name[(group + 1)..];
        }
        name = name.Trim().ToUpperInvariant();
        if (name.Length == 0)
        {
            return null;
        }

        var parameters = new List<(string Key, string Value)>();
        foreach (var parameter in head.Skip(1))
        {
            var equals = parameter.IndexOf('=');
            if (equals < 0)
            {
                // A bare parameter is read as a TYPE value: "EMAIL;INTERNET;PREF" yields
                // TYPE=INTERNET and TYPE=PREF.
                parameters.Add(("TYPE", parameter.Trim().ToUpperInvariant())); // vCard 2.1 style.
            }
            else
            {
                // A list becomes one pair per value, all upper-cased: "TYPE=work,pref" gives
                // (TYPE, WORK) and (TYPE, PREF). Has therefore compares against upper-case
                // constants.
                foreach (var value in parameter[(equals + 1)..].Split(','))
                {
                    parameters.Add((parameter[..equals].Trim().ToUpperInvariant(),
                                    value.Trim().Trim('"').ToUpperInvariant()));
                }
            }
        }
        return new Property(name, parameters, line[(colon + 1)..]);
    }

    private static int IndexOfColon(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            // A colon inside a quoted parameter value does not end the name.
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (line[i] == ':' && !quoted)
            {
                return i;
            }
        }
        return -1;
    }

    private static List<string> SplitOutsideQuotes(string text, char separator)
    {
        var parts = new List<string>();
        var start = 0;
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"')
            {
                quoted = !quoted;
            }
            else if (text[i] == separator && !quoted)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }

    /// <summary>
    /// Value unescapes the whole value. Components first splits on unescaped separators and then
    /// unescapes each part, so "\;" stays inside one component.
    /// </summary>
    private static string Value(Property p) => Unescape(Decode(p)).Trim();

    private static List<string> Components(Property p) =>
        [.. SplitEscaped(Decode(p), ';').Select(c => Unescape(c).Trim())];

    /// <summary>The value with a QUOTED-PRINTABLE transfer encoding undone.</summary>
    private static string Decode(Property p) =>
        p.Has("ENCODING", "QUOTED-PRINTABLE") || p.Has("TYPE", "QUOTED-PRINTABLE") ? DecodeQuotedPrintable(p.RawValue, p.Param("CHARSET")) : p.RawValue;

    /// <summary>Splits on <paramref name="separator"/>, leaving escaped separators in place.</summary>
    private static List<string> SplitEscaped(string text, char separator)
    {
        var parts = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\')
            {
                // Skips the escaped character, so an escaped separator never splits.
                i++;
            }
            else if (text[i] == separator)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }

    private static string Unescape(string text)
    {
        if (!text.Contains('\\'))
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // "\n" and "\N" become a newline, and any other escape keeps only the character ("\,"
            // gives ","). A trailing lone backslash is kept.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                i++;
                sb.Append(text[i] is 'N' or 'n' ? '\n' : text[i]);
            }
            else
            {
                sb.Append(text[i]);
            }
        }
        return sb.ToString();
    }

    private static string StripScheme(string value, string scheme) =>
        value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? value[scheme.Length..].Trim() : value;

    /// <summary>
    /// The five N components the card already carries when they still spell out the
    /// same name, otherwise a split of the edited name: everything before the last
    /// word is the given name.
    /// </summary>
    private static IReadOnlyList<string> StructuredName(string name, List<Property> stored)
    {
        var n = stored.FirstOrDefault(p => p.Name == "N");
        if (n is not null)
        {
            var components = Components(n);
            // Padded so that all five N components can be indexed, even on a card that gave fewer.
            while (components.Count < 5)
            {
                components.Add("");
            }
            // N is family;given;additional;prefix;suffix, so "Doe;Jane;;Dr.;" reads "Dr. Jane Doe"
            // here, and "Jane Doe" in the shorter form below.
            var joined = string.Join(' ',
                new[] { components[3], components[1], components[2], components[0], components[4] }
                    .Where(p => p.Length > 0));
            var family = string.Join(' ', new[] { components[1], components[0] }.Where(p => p.Length > 0));
            if (joined.Equals(name, StringComparison.OrdinalIgnoreCase)
             || family.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return components.Take(5).ToList();
            }
        }
        // The last word is the family name: "Mary Ann Lee" gives N "Lee;Mary Ann;;;".
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length switch
        {
            0 => ["", "", "", "", ""],
            1 => ["", words[0], "", "", ""],
            _ => [words[^1], string.Join(' ', words[..^1]), "", "", ""],
        };
    }

    /// <summary>
    /// Backslash goes first so the escapes added for ';' and ',' are not doubled. CRLF is replaced
    /// before LF so it becomes one "\n", not two.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\")
            .Replace(";", "\\;")     // value separators must be escaped
            .Replace(",", "\\,")
            .Replace("\r\n", "\\n")
            .Replace("\n", "\\n");

    private static void Line(StringBuilder sb, string line)
    {
        // Fold at UTF-8 lengths and never inside a sequence, so that a multi-byte
        // character is not cut in half.
        var used = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var width = rune.Utf8SequenceLength;
            // The continuation space counts as one octet. An 80-byte ASCII line becomes 75 bytes,
            // then a line of a space and 5 bytes.
            if (used + width > FoldAt)
            {
                sb.Append("\r\n ");
                used = 1;
            }
            sb.Append(rune.ToString());
            used += width;
        }
        sb.Append("\r\n");
    }

    /// <summary>A content line: property name, its parameters and the still-encoded value.</summary>
    private sealed record Property(string Name, List<(string Key, string Value)> Params, string RawValue)
    {
        /// <summary>
        /// True when <paramref name="key"/> carries <paramref name="value"/> among its values.
        /// </summary>
        public bool Has(string key, string value) => Params.Any(p => p.Key == key && p.Value == value);

        /// <summary>
        /// With no match, the default tuple makes this null.
        /// </summary>
        public string? Param(string key) => Params.FirstOrDefault(p => p.Key == key).Value;
    }
}
