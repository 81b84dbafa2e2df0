/*
 * Converts a string of braces and backslash codes into paragraphs of formatted text spans, writes
 * such paragraphs back to that form, and flattens them to plain text. Parse reads the string once.
 * It keeps a current format that braces save and restore on a stack, and it starts a new span
 * whenever a code changes that format. Paragraph settings from a \p code carry on into later
 * paragraphs until the next \p. Both Parse and Write pass spans through Merge, so neighbouring
 * runs with identical formatting become one. Write emits codes only for values that differ from
 * the defaults Parse starts with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// One run of text with its formatting. A positive Height is absolute, a negative one is a
/// multiplier of an unknown base (-2 means twice), and 0 means inherited. Decoration holds bit 1
/// from \L, bit 2 from \O and bit 4 from \K. A span with StackUpper set is a stacked pair, and its
/// Text is empty.
/// </summary>
public sealed record CadMTextSpan56(string Text, string? Font = null, bool Bold = false, bool Italic = false,
    double Height = 0, string? Color = null, int Decoration = 0, double Width = 1, double Oblique = 0, double Tracking = 1,
    string? StackUpper = null, string? StackLower = null, char StackKind = '/')
{
    public bool IsStack => StackUpper is not null;
    /// <summary>
    /// Compares every formatting field but ignores Text and the stack fields. It is false whenever
    /// either span is a stack, so Merge never joins a stack with another span.
    /// </summary>
    public bool SameFormat(CadMTextSpan56 other) => !IsStack && !other.IsStack &&
        Font == other.Font && Bold == other.Bold && Italic == other.Italic && Height == other.Height &&
        Color == other.Color && Decoration == other.Decoration && Width == other.Width && Oblique == other.Oblique &&
        Tracking == other.Tracking;
}

/// <summary>
/// ColumnBreak is true when the paragraph ended at \N rather than at \P, \X or a raw newline. Write
/// reads it to choose the separator before the next paragraph.
/// </summary>
public sealed record CadMTextRichParagraph56(CadMTextParagraph Settings, IReadOnlyList<CadMTextSpan56> Spans, bool ColumnBreak = false);
public static class CadMTextRich56
{
    /// <summary>
    /// Builds paragraphs in one left-to-right pass. Unknown letter codes are dropped, an unmatched
    /// } is ignored, and a code argument without a closing ';' runs to the end of the string.
    /// </summary>
    public static List<CadMTextRichParagraph56> Parse(string contents)
    {
        var paragraphs = new List<CadMTextRichParagraph56>();
        var spans = new List<CadMTextSpan56>();
        // These are the same default settings that Write treats as needing no \p code. They are
        // not reset per paragraph, so a \p code applies to every later paragraph too.
        var settings = new CadMTextParagraph(-1, 0, 0, 0, 0, 0);
        // Every code below replaces the current format with a modified copy. FlushText runs first
        // so that earlier text keeps the old format.
        var format = new CadMTextSpan56("");
        var stack = new Stack<CadMTextSpan56>();
        var text = new StringBuilder();
        // Does nothing when no text is pending, so changes that only touch formatting never create
        // empty spans.
        void FlushText() { if (text.Length > 0) { spans.Add(format with { Text = text.ToString() }); text.Clear(); } }
        void FlushParagraph(bool column)
        {
            FlushText();
            // Spans are merged per paragraph, so runs never join across a paragraph break.
            paragraphs.Add(new CadMTextRichParagraph56(settings, Merge(spans), column));
            spans = new();
        }
        // Reads a code argument from just after the code letter up to the next ';' and leaves i on
        // that ';', so the loop's increment steps past it. With no ';' it takes the rest of the
        // string. For "\H2.5;x", starting at the H, it returns "2.5".
        string Group(ref int i)
        {
            var end = contents.IndexOf(';', i + 1);
            var value = end < 0 ? contents[(i + 1)..] : contents.Substring(i + 1, end - i - 1);
            i = end < 0 ? contents.Length : end;
            return value;
        }
        double Number(string value, double fallback) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        for (int i = 0; i < contents.Length; i++)
        {
            var c = contents[i];
            // The { saves the format so that the matching } restores it, undoing every code set
            // inside the group.
            if (c == '{') { FlushText(); stack.Push(format); continue; }
            if (c == '}') { FlushText(); if (stack.Count > 0) format = stack.Pop(); continue; }
            if (c == '\n') { FlushParagraph(false); continue; }
            if (c == '\r') continue;
            // A backslash as the last character is kept as literal text.
            if (c != '\\' || i + 1 >= contents.Length) { text.Append(c); continue; }
            var code = contents[++i];
            switch (code)
            {
                case 'P': case 'X': FlushParagraph(false); break;
                case 'N': FlushParagraph(true); break;
                case '\\': case '{': case '}': text.Append(code); break;
                case '~': text.Append('\u00A0'); break;
                // Upper-case codes set one decoration bit and lower-case codes clear it, leaving
                // the other bits as they are.
                case 'L': FlushText(); format = format with { Decoration = format.Decoration | 1 }; break;
                case 'l': FlushText(); format = format with { Decoration = format.Decoration & ~1 }; break;
                case 'O': FlushText(); format = format with { Decoration = format.Decoration | 2 }; break;
                case 'o': FlushText(); format = format with { Decoration = format.Decoration & ~2 }; break;
                case 'K': FlushText(); format = format with { Decoration = format.Decoration | 4 }; break;
                case 'k': FlushText(); format = format with { Decoration = format.Decoration & ~4 }; break;
                case 'U': case 'u':
                    // Needs a '+' and exactly four hex digits; \U+00B0, for example, appends the
                    // character with code 0xB0 and moves i onto its last digit. Anything else
                    // falls to default, which drops the code letter and leaves the characters
                    // after it as text.
                    if (i + 5 < contents.Length && contents[i + 1] == '+' && int.TryParse(contents.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var unicode))
                    { text.Append((char)unicode); i += 5; break; }
                    goto default;
                case 'F': case 'f':
                {
                    FlushText();
                    // The argument is the font name followed by '|'-separated flags. Only flags
                    // that start with b or i are read, and each sets its style true only when it
                    // ends in 1. Bold and italic keep their current values when their flag is
                    // absent, and an empty name clears Font to null.
                    var group = Group(ref i).Split('|');
                    var bold = format.Bold; var italic = format.Italic;
                    foreach (var flag in group.Skip(1))
                    {
                        if (flag.StartsWith('b')) bold = flag.EndsWith('1');
                        if (flag.StartsWith('i')) italic = flag.EndsWith('1');
                    }
                    format = format with { Font = group[0].Length > 0 ? group[0] : null, Bold = bold, Italic = italic };
                    break;
                }
                case 'H':
                {
                    FlushText();
                    var token = Group(ref i);
                    double height;
                    if (token.EndsWith('x') || token.EndsWith('X'))
                    {
                        var value = Number(token[..^1], 1);
                        // An x suffix scales the current height. With a known height of 2.5, "2x"
                        // gives 5. With no height (0), "2x" gives -2, a pending multiplier. A
                        // further "0.5x" then gives -(2)*0.5 = -1, which is reset to 0 because a
                        // factor of 1 is the same as inheriting.
                        height = format.Height > 0 ? format.Height * value : -(format.Height < 0 ? -format.Height : 1) * value;
                        if (Math.Abs(height + 1) < 1e-12) height = 0;
                    }
                    else height = Math.Abs(Number(token, format.Height));
                    format = format with { Height = height };
                    break;
                }
                // Width and tracking accept an optional x suffix and are floored at 0.01 and 0.1.
                // An unparsable width keeps the current value, while an unparsable tracking resets
                // to 1.
                case 'W': FlushText(); format = format with { Width = Math.Max(.01, Number(Group(ref i).TrimEnd('x', 'X'), format.Width)) }; break;
                case 'Q': FlushText(); format = format with { Oblique = Number(Group(ref i), 0) }; break;
                case 'T': FlushText(); format = format with { Tracking = Math.Max(.1, Number(Group(ref i).TrimEnd('x', 'X'), 1)) }; break;
                // An index color keeps 1-255 as its digits and maps 256 and 0 to the BYLAYER and
                // BYBLOCK names, which Write turns back into numbers. Any other value clears the
                // color.
                case 'C': { FlushText(); var value = Group(ref i); format = format with { Color = int.TryParse(value, out var n) ? n switch { >= 1 and <= 255 => value, 256 => "BYLAYER", 0 => "BYBLOCK", _ => null } : null }; break; }
                // A true color keeps only the low 24 bits of the integer before it is converted.
                case 'c': { FlushText(); var value = Group(ref i); format = format with { Color = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? CadColors.ToHex(n & 0xFFFFFF) : null }; break; }
                // The \A argument is read and discarded, so it changes no format.
                case 'A': Group(ref i); break;
                case 'S':
                {
                    FlushText();
                    var stackEnd = i + 1;
                    // Unlike Group, this scan steps over an escaped \; so a stack part may contain
                    // semicolons. For "\S1/2;" the value is "1/2".
                    while (stackEnd < contents.Length && contents[stackEnd] != ';')
                        stackEnd += contents[stackEnd] == '\\' && stackEnd + 1 < contents.Length && contents[stackEnd + 1] == ';' ? 2 : 1;
                    var value = contents.Substring(i + 1, stackEnd - i - 1);
                    i = stackEnd;
                    // The first of ^, / or # splits the upper part from the lower and is kept as
                    // StackKind. With no separator, the raw value is added as ordinary text.
                    var separator = value.IndexOfAny(['^', '/', '#']);
                    if (separator < 0) { text.Append(value); break; }
                    // The stack becomes its own span with empty Text. It is added directly, so it
                    // sits between the text flushed before it and the text that follows.
                    spans.Add(format with { Text = "", StackUpper = value[..separator].Replace("\\;", ";"), StackLower = value[(separator + 1)..].Replace("\\;", ";"), StackKind = value[separator] });
                    break;
                }
                case 'p':
                {
                    FlushText();
                    var value = Group(ref i);
                    // Settings start from the current ones, so a \p code changes only the parts it
                    // names. For example, "\pxqc,i-1;" sets alignment 1 and first indent -1, and
                    // an unknown q letter sets alignment -1.
                    if (value.StartsWith('x')) value = value[1..];
                    var alignment = settings.Alignment; var first = settings.FirstIndent; var left = settings.LeftIndent; var right = settings.RightIndent; var spacing = settings.LineSpacing;
                    foreach (var part in value.Split(','))
                    {
                        if (part.Length == 0) continue;
                        switch (part[0])
                        {
                            case 'i': first = Number(part[1..], first); break;
                            case 'l': left = Number(part[1..], left); break;
                            case 'r': right = Number(part[1..], right); break;
                            case 'q': alignment = part.Length > 1 ? part[1] switch { 'l' => 0, 'c' => 1, 'r' => 2, 'j' => 3, 'd' => 4, _ => -1 } : -1; break;
                            case 's' when part.Length > 1 && part[1] == 'm': spacing = Number(part[2..], spacing); break;
                        }
                    }
                    // The sixth value is always 0 here, whatever the earlier settings held.
                    settings = new(alignment, first, left, right, spacing, 0);
                    break;
                }
                default:
                    // Unknown letter codes are dropped without their arguments, while a backslash
                    // before a non-letter is kept together with that character as text.
                    if (!char.IsLetter(code)) text.Append('\\').Append(code);
                    break;
            }
        }
        // This final call always adds a paragraph, so an empty string yields one empty paragraph
        // and a trailing \P yields an empty final one.
        FlushParagraph(false);
        return paragraphs;
    }

    /// <summary>
    /// Appends a span's text to the previous span when their formats match, and drops empty
    /// non-stack spans. For example, bold "a", bold "b", a stack, bold "c" gives bold "ab", the
    /// stack, bold "c".
    /// </summary>
    private static List<CadMTextSpan56> Merge(List<CadMTextSpan56> spans)
    {
        var result = new List<CadMTextSpan56>();
        foreach (var span in spans)
        {
            if (result.Count > 0 && result[^1].SameFormat(span)) result[^1] = result[^1] with { Text = result[^1].Text + span.Text };
            else if (span.IsStack || span.Text.Length > 0) result.Add(span);
        }
        return result;
    }

    /// <summary>
    /// Serializes paragraphs back to the form Parse reads, merging spans first so that equal
    /// neighbours share one group.
    /// </summary>
    public static string Write(IReadOnlyList<CadMTextRichParagraph56> paragraphs)
    {
        string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
        var result = new StringBuilder();
        for (int p = 0; p < paragraphs.Count; p++)
        {
            var paragraph = paragraphs[p];
            // The separator depends on the previous paragraph, because Parse records \N on the
            // paragraph that it ends.
            if (p > 0) result.Append(paragraphs[p - 1].ColumnBreak ? "\\N" : "\\P");
            // Only non-default settings get a code, matching the starting settings in Parse.
            if (paragraph.Settings != new CadMTextParagraph(-1, 0, 0, 0, 0, 0))
                result.Append(CadMTextLayout56.ParagraphCode(paragraph.Settings, false));
            foreach (var span in Merge(paragraph.Spans.ToList()))
            {
                var text = new StringBuilder();
                // The font code always writes both flags, so inside the group bold and italic are
                // replaced rather than inherited.
                if (span.Font is not null || span.Bold || span.Italic)
                    text.Append("\\f").Append(span.Font ?? "").Append("|b").Append(span.Bold ? '1':'0').Append("|i").Append(span.Italic ? '1':'0').Append(';');
                if (span.Height > 0) text.Append("\\H").Append(Number(span.Height)).Append(';');
                else if (span.Height < 0) text.Append("\\H").Append(Number(-span.Height)).Append("x;");
                if (span.Color is not null)
                    if (span.Color.StartsWith('#') && int.TryParse(span.Color[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                        text.Append("\\c").Append(rgb).Append(';');
                    else text.Append("\\C").Append(span.Color.ToUpperInvariant() switch { "BYLAYER" => "256", "BYBLOCK" => "0", _ => span.Color }).Append(';');
                if (span.Width != 1) text.Append("\\W").Append(Number(span.Width)).Append(';');
                if (span.Oblique != 0) text.Append("\\Q").Append(Number(span.Oblique)).Append(';');
                if (span.Tracking != 1) text.Append("\\T").Append(Number(span.Tracking)).Append(';');
                // Decorations are only switched on here. The closing brace ends their scope, so no
                // lower-case codes are needed.
                if ((span.Decoration & 1) != 0) text.Append("\\L");
                if ((span.Decoration & 2) != 0) text.Append("\\O");
                if ((span.Decoration & 4) != 0) text.Append("\\K");
                // Semicolons inside stack parts are escaped so that the stack scan in Parse does
                // not end early.
                var body = span.IsStack ? "\\S" + span.StackUpper!.Replace(";", "\\;") + span.StackKind + span.StackLower!.Replace(";", "\\;") + ";" : Escape(span.Text);
                // Spans with no formatting codes are written bare. Any codes are wrapped in braces
                // so they cannot carry over into the next span.
                if (text.Length == 0) result.Append(body); else result.Append('{').Append(text).Append(body).Append('}');
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Escapes the characters that Parse treats as syntax. Carriage returns are dropped and a
    /// newline becomes \P, matching Parse, which skips \r and breaks paragraphs at \n.
    /// </summary>
    private static string Escape(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c == '\r') continue;
            if (c == '\\') result.Append("\\\\"); else if (c == '{') result.Append("\\{"); else if (c == '}') result.Append("\\}"); else if (c == '\u00A0') result.Append("\\~"); else if (c == '\n') result.Append("\\P"); else result.Append(c);
        }
        return result.ToString();
    }

    /// <summary>
    /// Joins paragraphs with newlines whether they ended in \P or \N, and writes a stack as upper
    /// part, separator, lower part, such as "1/2".
    /// </summary>
    public static string Plain(IReadOnlyList<CadMTextRichParagraph56> paragraphs) => string.Join(
        "\n",
        paragraphs.Select(p => string.Concat(p.Spans.Select(s => s.IsStack ? s.StackUpper + s.StackKind + s.StackLower : s.Text))));
}
