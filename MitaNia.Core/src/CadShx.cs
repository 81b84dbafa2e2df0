using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// Resolves SHX font files and positions their glyphs. Loaded fonts are cached
/// per drawing folder and file name; a text style whose .shx can't be found
/// falls back to FONTALT, or simplex.shx when FONTALT is unset, and a glyph
/// missing from the font is drawn as a 0.8×height gap.
/// </summary>
public static class CadShx
{
    /// <summary>Active document's folder.</summary>
    public static string DrawingFolder { get; set; }

    /// <summary>
    /// Font search folders in the order Find hunts them: the install tree
    /// next to the executable, then AutoCAD's own SHX folders
    /// (Autodesk\AutoCAD*\Fonts — every installed AutoCAD vintage, newest
    /// first).
    /// </summary>
    public static List<string> SearchPaths { get; } =
        [
            Path.Combine(AppContext.BaseDirectory, "Fonts"),
            .. DefaultSearchPaths(),
        ];

    /// <summary>
    /// Enumerated once, when SearchPaths is first initialised, so an AutoCAD installed later is
    /// only seen after a restart.
    /// </summary>
    private static List<string> DefaultSearchPaths()
    {
        var paths = new List<string>();
        try
        {
            var installRoot =
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Autodesk");
            if (Directory.Exists(installRoot))
            {
                // Descending ordinal order makes the newest-named install win when several ship
                // the same font file name.
                foreach (var dir in Directory.EnumerateDirectories(installRoot, "AutoCAD*")
                             .OrderByDescending(d => d, System.StringComparer.OrdinalIgnoreCase))
                {
                    paths.Add(Path.Combine(dir, "Fonts"));
                }
            }
        }
        catch (System.Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // ProgramFiles unreadable: the install tree's Fonts folder stands alone.
        }

        return paths;
    }

    /// <summary>
    /// Keys join the drawing folder and file name, ignoring case, so "Simplex.SHX" and
    /// "simplex.shx" for one drawing share an entry.
    /// </summary>
    private static readonly Dictionary<string, CadShxFont> Cache = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>
    /// Resolves a font filename to its glyph store: an absolute path first,
    /// then the drawing's own folder, then the search paths. null when nothing
    /// matches or the name is not a .shx file.
    /// </summary>
    public static CadShxFont Find(string name, string drawingFolder = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var file = name.Trim();
        var ext = Path.GetExtension(file);
        // An extension other than .shx means a face this engine can't draw, so it is refused
        // before any file probing.
        if (ext.Length > 0 && !ext.Equals(".shx", System.StringComparison.OrdinalIgnoreCase))
        {
            return null; // a TrueType face — outside the engine
        }

        if (ext.Length == 0)
        {
            file += ".shx";
        }

        // Cached per drawing folder and file name, misses included.
        var key = drawingFolder + "|" + file;
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var hit))
            {
                return hit;
            }

            CadShxFont font = null;
            var candidates = new List<string>();
            // A rooted name is tried as given first; later candidates still use only its file
            // name, so a moved drawing can find its fonts.
            if (Path.IsPathRooted(file))
            {
                candidates.Add(file);
            }
            if (drawingFolder is not null) // the drawing's folder is searched before the search paths
            {
                candidates.Add(Path.Combine(drawingFolder, Path.GetFileName(file)));
            }
            // Search paths are read while holding Gate, so callers changing SearchPaths should do
            // it before fonts are requested.
            candidates.AddRange(SearchPaths.Select(p => Path.Combine(p, Path.GetFileName(file))));
            foreach (var path in candidates)
            {
                using var _ = CadActivity.Begin($"looking for the font {path}");
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    font = CadShxFont.Read(File.ReadAllBytes(path), path);
                    break;
                }
                catch (System.Exception e) when (e is IOException or UnauthorizedAccessException or
                    InvalidDataException or ArgumentException or IndexOutOfRangeException)
                {
                    // An unreadable or broken file: try the next candidate.
                    continue;
                }
            }

            // A null font is stored too, so a missing font is searched for once per key until
            // ClearCache.
            Cache[key] = font;
            return font;
        }
    }

    /// <summary>Forget every loaded font (REGEN/APPLY reload fresh bytes).</summary>
    public static void ClearCache()
    {
        lock (Gate)
        {
            Cache.Clear();
        }
    }

    /// <summary>
    /// The font pair a text style renders with — the main font and the
    /// double-byte big font — or null when no style of that name exists, it is
    /// a shape file, or no main .shx font can be resolved.
    ///
    /// When the style names a .shx (or extensionless) font that can't be found,
    /// FONTALT — or simplex.shx when FONTALT is unset — is tried instead.
    /// </summary>
    public static (CadShxFont Font, CadShxFont BigFont)? ForStyle(
        CadDocument document, string style, string drawingFolder = null)
    {
        var name = style ?? "Standard";
        var found = document.TextStyles.FirstOrDefault(s => s.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        if (found is null || found.IsShapeFile)
        {
            return null;
        }

        var font = Find(found.Font, drawingFolder);
        if (font is null)
        {
            // A genuine TrueType face (.ttf/.otf) is not an unresolved .shx file
            // name: no fallback for it.
            var faceExt = Path.GetExtension(found.Font ?? "");
            // The fallback applies only to a non-empty .shx or extensionless name; a .ttf name or
            // a blank font yields null.
            if ((faceExt.Length == 0 || faceExt.Equals(".shx", System.StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(found.Font))
            {
                // An empty FONTALT counts as unset and falls back to simplex.shx.
                var alt = document.Variables.TryGetValue("FONTALT", out var fontAlt) && fontAlt.Length > 0
                    ? fontAlt
                    : "simplex.shx";
                font = Find(alt, drawingFolder);
            }
        }

        // A big font that can't be found is just null; only a missing main font makes the whole
        // result null.
        return font is null ? null : (font, string.IsNullOrWhiteSpace(found.BigFont) ? null : Find(found.BigFont, drawingFolder));
    }

    /// <summary>Glyph for the degree, plus/minus and diameter signs: codes 256–258, or 127–129 in a non-Unicode font.</summary>
    private static CadShxGlyph Special(CadShxFont font, char ch)
    {
        // Three characters map to the diameter slot, so different diameter symbols in text draw
        // the same glyph.
        var special = ch switch { '°' => 0, '±' => 1, 'Ø' or '∅' or '⌀' => 2, _ => -1 };
        if (special < 0)
        {
            return null;
        }

        // A Unicode font is only checked at 256+; 127+ is reserved to non-Unicode fonts.
        return font.Glyph(256 + special) ?? (font.IsUnicode ? null : font.Glyph(127 + special));
    }

    /// <summary>
    /// String layout — tracking, alignment, oblique, rotation — resolved to
    /// model space, one stroke path per glyph stroke. null when neither font
    /// declares an 'above' height: there is no cap height to scale the text to.
    /// </summary>
    public static List<List<CadPoint>> Layout(CadTextRun run, CadShxFont font, CadShxFont bigFont = null)
    {
        // The main font's cap height is preferred; the big font's is used only when the main one
        // has none.
        var above = font.Above > 0 ? font.Above : bigFont?.Above > 0 ? bigFont.Above : 0; // cap height in glyph units
        if (above <= 0)
        {
            return null;
        }

        var strokes = new List<List<CadPoint>>();
        // Pen position in glyph units.
        double x = 0, track = run.Tracking > 0 ? run.Tracking : 1;
        var text = run.Text;
        for (var i = 0; i < text.Length; i++)
        {
            int code = text[i];
            var glyphFont = font;
            CadShxGlyph glyph = null;
            // Only characters above 127 go to the big font; ASCII always comes from the main font.
            if (bigFont is not null && code > 127)
            {
                // Try the double-byte codepages a big font may be built for.
                foreach (var codepage in new[] { 936, 932, 949, 950 })
                {
                    try
                    {
                        var bytes = System.Text.Encoding.GetEncoding(codepage).GetBytes($"{text[i]}");
                        // A big-font glyph code is the lead byte shifted high plus the trail byte,
                        // e.g. 0xB0,0xA1 gives 0xB0A1.
                        if (bytes.Length == 2 && bigFont.IsLeadByte(bytes[0]) && (glyph = bigFont.Glyph(bytes[0] << 8 | bytes[1])) is not null)
                        {
                            glyphFont = bigFont;
                            break;
                        }
                    }
                    catch (System.Exception e) when (e is ArgumentException or NotSupportedException)
                    {
                        // No such codepage on this machine: try the next one.
                    }
                }
            }

            // A non-Unicode font holds only single-byte codes, so a character above 0xFF is mapped
            // to Latin-1 or becomes '?'.
            if (glyph is null && !font.IsUnicode && code > 0xFF)
            {
                try
                {
                    var bytes = System.Text.Encoding.Latin1.GetBytes($"{text[i]}");
                    code = bytes.Length == 1 ? bytes[0] : '?';
                }
                catch (ArgumentException)
                {
                    code = '?';
                }
            }

            glyph ??= Special(font, text[i]) ?? font.Glyph(code) ?? font.Glyph('?');
            if (glyph is null)
            {
                // A glyph missing even as '?' still advances the pen, e.g. cap height 21 and
                // tracking 1 give 16.8 units.
                x += above * 0.8 * track;
                continue;
            }

            // Big-font glyphs are scaled to the main font's cap height.
            var factor = ReferenceEquals(glyphFont, font) ? 1d : (double)above / System.Math.Max(1, glyphFont.Above);
            foreach (var stroke in glyph.Strokes)
            {
                strokes.Add(stroke.Select(p => new CadPoint(x + p.X * factor, p.Y * factor, 0)).ToList());
            }

            x += glyph.Advance.X * factor * track;
        }

        // A negative width factor mirrors the text; its absolute value still sets the stretch.
        var backing = run.WidthFactor < 0;
        // Scale from glyph units to model units, e.g. height 2.5 over above 21 gives about 0.119.
        var factorh = run.Height / above;
        var widthFactor = run.WidthFactor == 0 ? 1 : System.Math.Abs(run.WidthFactor);
        var lineWidth = x * factorh * widthFactor;
        var justX = run.HAlign switch
        {
            1 => -lineWidth / 2, // center
            2 => -lineWidth, // right
            _ => 0d
        };
        var justY = run.VAlign switch
        {
            2 => -run.Height / 2, // middle
            3 => -run.Height, // top
            1 => font.Below > 0 ? font.Below * factorh : 0d, // bottom: lift the descent above the insertion point
            _ => 0d
        };
        var tan = System.Math.Tan(run.Oblique);
        var cos = System.Math.Cos(run.Rotation);
        var sin = System.Math.Sin(run.Rotation);
        var laidOut = new List<List<CadPoint>>(strokes.Count);
        foreach (var stroke in strokes)
        {
            var transformed = new List<CadPoint>(stroke.Count);
            foreach (var p in stroke)
            {
                // Slant shears x by y·tan(oblique) after scaling, so taller points lean further.
                double localX = p.X * factorh * widthFactor + p.Y * factorh * tan + justX, localY = p.Y * factorh + justY;
                if (backing)
                {
                    // Mirroring and flipping are applied after justification and before rotation
                    // about the insertion point.
                    localX = -localX;
                }

                if (run.UpsideDown)
                {
                    localY = -localY;
                }

                transformed.Add(new CadPoint(
                    run.Position.X + localX * cos - localY * sin,
                    run.Position.Y + localX * sin + localY * cos, 0));
            }

            laidOut.Add(transformed);
        }
        return laidOut;
    }

    /// <summary>
    /// Horizontal width of a string in model units — glyph advances scaled by
    /// <c>height/above</c> and the width factor — for callers that need a
    /// measurement without building stroke geometry.
    /// </summary>
    public static double Width(string text, double height, double widthFactor, CadShxFont font)
    {
        // A font without cap height can't be scaled, so its width is reported as zero.
        if (font.Above <= 0)
        {
            return 0;
        }

        double x = 0;
        foreach (var ch in text)
        {
            // Unlike Layout, this uses no tracking, big font or special symbols, so its width can
            // differ from the drawn text.
            x += (font.Glyph(ch) ?? font.Glyph('?')) is { } glyph ? glyph.Advance.X : font.Above * 0.8;
        }

        // A width factor of zero or below counts as 1 here, while Layout uses the absolute value
        // of a negative one.
        return x * (height / font.Above) * (widthFactor <= 0 ? 1 : widthFactor);
    }
}
