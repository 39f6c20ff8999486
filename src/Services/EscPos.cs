using System.Text;

namespace GarmeTo.POS.Services;

/// <summary>
/// ESC/POS bytes for a receipt printer. A line starting with <c>\x02</c> is printed centred,
/// bold and tall; one starting with <c>\x03</c> centred, bold and double-size. They are control
/// characters, so they cannot collide with anything a cashier types; <see cref="PlainLines"/>
/// strips the framing and centres by hand for plain-text output.
/// </summary>
public static class EscPos
{
    private const byte ESC = 0x1B;
    private const byte GS = 0x1D;
    public const char TitleMarker = '\u0002';
    public const char BigMarker = '\u0003';

    /// <summary>
    /// Centring for plain output assumes a 40-column line; longer text is left as is rather than
    /// cut.
    /// </summary>
    private const int Width = 40;

    /// <summary>Strips the line markers, centring marked lines by hand.</summary>
    public static List<string> PlainLines(IEnumerable<string> lines) =>
        lines.Select(l => l.Length > 0 && (l[0] == TitleMarker || l[0] == BigMarker)
            ? Centre(l[1..].Trim()) : l).ToList();

    /// <summary>
    /// Odd leftovers round down, so for 7 characters the padding is (40 - 7) / 2 = 16 spaces.
    /// </summary>
    private static string Centre(string text) =>
        text.Length >= Width ? text : new string(' ', (Width - text.Length) / 2) + text;
    private static readonly byte[] Initialise = { ESC, 0x40 };
    /// <summary>
    /// Feeds four lines before the cut so the last printed line clears the blade.
    /// </summary>
    private static readonly byte[] FeedAndCut = { ESC, 0x64, 0x04, GS, 0x56, 0x00 };
    private static readonly byte[] AlignCentre = { ESC, 0x61, 0x01 };
    private static readonly byte[] AlignLeft = { ESC, 0x61, 0x00 };
    /// <summary>
    /// The high nibble sets width and the low nibble height, so 0x11 is double both ways and 0x01
    /// doubles height only.
    /// </summary>
    private static readonly byte[] SizeDouble = { GS, 0x21, 0x11 };
    private static readonly byte[] SizeTall = { GS, 0x21, 0x01 };
    private static readonly byte[] SizeNormal = { GS, 0x21, 0x00 };
    private static readonly byte[] BoldOn = { ESC, 0x45, 0x01 };
    private static readonly byte[] BoldOff = { ESC, 0x45, 0x00 };

    /// <summary>Code page 437 with '?' for anything it cannot hold, or ASCII where 437 is unavailable.</summary>
    private static Encoding ResolveEncoding()
    {
        try
        {
            // Code page 437 exists only once CodePagesEncodingProvider has been registered.
            return Encoding.GetEncoding(437, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        }
        catch (Exception)
        {
            // Falling back to ASCII still replaces anything it cannot hold with '?', so encoding
            // never throws on cashier text.
            return Encoding.GetEncoding("ASCII", EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        }
    }

    /// <summary>
    /// Resolved once when the class is first used; registering the code page provider afterwards
    /// has no effect here.
    /// </summary>
    private static readonly Encoding Codepage = ResolveEncoding();

    public static byte[] Receipt(IEnumerable<string> lines, string? header = null)
    {
        using var stream = new MemoryStream();
        stream.Write(Initialise);
        if (!string.IsNullOrWhiteSpace(header))
        {
            stream.Write(AlignCentre);
            stream.Write(SizeDouble);
            WriteLine(stream, header);
            // Size and alignment persist on the printer, so each enlarged block restores normal
            // left-aligned text before the next line.
            stream.Write(SizeNormal);
            stream.Write(AlignLeft);
            WriteLine(stream, "");
        }

        foreach (var line in lines)
        {
            if (line.Length > 0 && (line[0] == TitleMarker || line[0] == BigMarker))
            {
                // The double-size marker is the one used for warnings; the title marker only makes
                // text tall.
                var warning = line[0] == BigMarker;
                stream.Write(AlignCentre);
                stream.Write(warning ? SizeDouble : SizeTall);
                stream.Write(BoldOn);
                // The marker character is dropped and surrounding spaces trimmed so centring is
                // not thrown off by padding.
                WriteLine(stream, line[1..].Trim());
                stream.Write(BoldOff);
                stream.Write(SizeNormal);
                stream.Write(AlignLeft);
                continue;
            }
            WriteLine(stream, line);
        }
        stream.Write(FeedAndCut);
        return stream.ToArray();
    }

    /// <summary>ESC p opens a till drawer wired to the printer's kick port.</summary>
    public static byte[] OpenDrawer() => [ESC, 0x70, 0x00, 0x19, 0xFA];

    private static void WriteLine(Stream to, string text)
    {
        var bytes = Codepage.GetBytes(text ?? "");
        to.Write(bytes);
        to.WriteByte(0x0A);
    }
}
