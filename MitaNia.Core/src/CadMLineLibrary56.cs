/*
 * Converts multiline styles to and from a text format of alternating group-code and value lines,
 * each style starting with an MLSTYLE marker. Write emits, per style, the name, a flag word,
 * description, fill color, start and end angles, the element count, then each element's offset,
 * color and line type. Read walks the lines, pairs each integer code with the line after it and
 * fills the most recent style. Both use CapFlags to map the style's Caps bits onto the code 70
 * flag word.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// Reads and writes AutoCAD's standard .mln multiline-style library format.
/// </summary>
public static class CadMLineLibrary56
{
    /// <summary>
    /// Each entry pairs a Caps bit with its flag-word bit; Caps 5 (1 and 4) is written as 16 | 64 =
    /// 80.
    /// </summary>
    private static readonly (int Code, int Flag)[] CapFlags =
    {
        (1, 16), (2, 256), (4, 64), (8, 1024), (16, 32), (32, 512)
    };

    /// <summary>Serialises styles using the standard MLSTYLE text format.</summary>
    public static string Write(IEnumerable<CadMLineStyle> styles)
    {
        // Invariant culture keeps the separator a period; the format always shows one decimal and
        // up to twelve more.
        string N(double value) => value.ToString("0.0###########", CultureInfo.InvariantCulture);
        // Null becomes 256 and BYBLOCK becomes 0; integer strings pass through, and any other
        // color name falls back to 256.
        static string Color(string? color) => color is null ? "256"
            : color.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) ? "0"
            : int.TryParse(color, out _) ? color : "256";

        var text = new StringBuilder();
        void Pair(int code, string value) => text.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n")
            .Append(value).Append("\r\n");

        foreach (var style in styles)
        {
            // Bit 1 marks a fill and bit 2 marks joints; a filled style with joints and Caps 2
            // gives 1 | 2 | 256 = 259.
            var flags = (style.Fill is null ? 0 : 1) | (style.ShowJoints ? 2 : 0);
            foreach (var (code, bit) in CapFlags)
            {
                if ((style.Caps & code) != 0)
                    flags |= bit;
            }

            text.Append("MLSTYLE\r\n");
            Pair(2, style.Name);
            Pair(70, flags.ToString(CultureInfo.InvariantCulture));
            Pair(3, style.Description);
            Pair(62, Color(style.Fill));
            Pair(51, N(style.StartAngle));
            Pair(52, N(style.EndAngle));
            Pair(71, style.Offsets.Count.ToString(CultureInfo.InvariantCulture));
            for (var i = 0; i < style.Offsets.Count; i++)
            {
                Pair(49, N(style.Offsets[i]));
                // Colors and LineTypes may be shorter than Offsets, and missing entries are
                // written as BYLAYER.
                Pair(62, Color(i < style.Colors.Count ? style.Colors[i] : null));
                Pair(6, i < style.LineTypes.Count ? style.LineTypes[i] ?? "BYLAYER" : "BYLAYER");
            }
        }

        return text.ToString();
    }

    /// <summary>Parses styles from an AutoCAD .mln file.</summary>
    public static List<CadMLineStyle> Read(string content)
    {
        // Normalising line endings and trimming lets both LF and CRLF files with padded lines
        // parse.
        var lines = content.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).ToList();
        var styles = new List<CadMLineStyle>();
        CadMLineStyle? current = null;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Equals("MLSTYLE", StringComparison.OrdinalIgnoreCase))
            {
                current = new CadMLineStyle { Offsets = new List<double>(), Colors = new List<string?>(), LineTypes = new List<string?>() };
                styles.Add(current);
                continue;
            }

            // Lines before the first MLSTYLE, non-integer lines and a final code with no value
            // line are skipped; otherwise ++i consumes the value line.
            if (current is null || i + 1 >= lines.Count ||
                !int.TryParse(lines[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                continue;
            var value = lines[++i];
            double Number() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            switch (code)
            {
                case 2:
                    current.Name = value.ToUpperInvariant();
                    break;
                case 3:
                    current.Description = value;
                    break;
                case 70:
                    var flags = (int)Number();
                    current.ShowJoints = (flags & 2) != 0;
                    current.Caps = CapFlags.Where(c => (flags & c.Flag) != 0).Sum(c => c.Code);
                    // Code 70 comes before code 62, so a BYLAYER placeholder is set here and a
                    // later fill color replaces it.
                    if ((flags & 1) == 0)
                        current.Fill = null;
                    else
                        current.Fill ??= "BYLAYER";
                    break;
                case 62:
                    // Before any offset, code 62 is the fill color and is dropped when the flags
                    // cleared the fill; after offsets it sets the last element's color.
                    if (current.Offsets.Count == 0)
                        current.Fill = current.Fill is null ? null : value == "256" ? "BYLAYER" : value == "0" ? "BYBLOCK" : value;
                    else
                        current.Colors[^1] = value == "256" ? null : value == "0" ? "BYBLOCK" : value;
                    break;
                case 51:
                    current.StartAngle = Number();
                    break;
                case 52:
                    current.EndAngle = Number();
                    break;
                // Each offset opens a new element with null color and line type, which later 62
                // and 6 pairs overwrite.
                case 49:
                    current.Offsets.Add(Number());
                    current.Colors.Add(null);
                    current.LineTypes.Add(null);
                    break;
                case 6:
                    if (current.Offsets.Count > 0)
                        current.LineTypes[^1] = value.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) ? null : value;
                    break;
            }
        }

        // Styles without a name or without any element are discarded.
        return styles.Where(s => s.Name.Length > 0 && s.Offsets.Count > 0).ToList();
    }
}
