/*
 * Registers the shape-file commands and implements loading a shape file as a text style and
 * turning a SHAPE entity into strokes. LOAD, COMPILE and DUMPSHX each ask for a file path and
 * report a missing file, or the read and format errors they catch, as messages. Compiling or
 * loading clears CadShx's cache so later lookups read the new file. ShapeStrokes resolves the
 * entity's style to a font and its text to a shape number, then maps that glyph's strokes into
 * drawing coordinates.
 */
using System.Text;

namespace MitaNia.Core;

/// <summary>The SHAPE command and the three shape-file utilities: LOAD, COMPILE and
/// DUMPSHX.</summary>
public static partial class CadCommands
{
    /// <summary>Installs the shape-file commands.</summary>
    private static void RegisterShapes(CadCommandRegistry r)
    {
        r.Add("LOAD", async c =>
        {
            string? path = await AskFile(c, false, "Select Shape File", "Shape (*.shx)|*.shx");
            if (path == null) return;
            await LoadShapeFile(c, path);
        }, browse: true);
        r.Add("SHAPE", ShapeText, browse: true);
        r.Add("COMPILE", async c =>
        {
            string? path = await AskFile(c, false, "Select Shape or Font File", "Shape source (*.shp)|*.shp");
            if (path == null) return;
            if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
            try
            {
                // Latin1 maps each byte to one character, so any byte in the source survives
                // reading.
                byte[] bytes = CadShp.Compile(File.ReadAllText(path, Encoding.Latin1));
                // The output sits beside the source with a .shx extension and replaces any file
                // already there.
                string output = Path.ChangeExtension(path, ".shx");
                File.WriteAllBytes(output, bytes);
                CadShx.ClearCache();
                c.Message($"Compilation successful. Output file {output} contains {bytes.Length} bytes.");
            }
            catch (Exception error) when (error is InvalidDataException or FormatException or OverflowException)
            { c.Message(error.Message); }
        }, browse: true);
        r.Add("DUMPSHX", async c =>
        {
            string? path = await AskFile(c, false, "Select SHX File", "Shape (*.shx)|*.shx");
            if (path == null) return;
            if (!File.Exists(path)) { c.Message("File not found: " + path); return; }
            byte[] bytes = File.ReadAllBytes(path);
            CadShxFont font;
            try { font = CadShxFont.Read(bytes, path); }
            catch (InvalidDataException error) { c.Message(error.Message); return; }
            string output = Path.ChangeExtension(path, ".shp");
            // An existing .shp is never replaced; the dump goes to a "-dump.shp" sibling instead.
            if (File.Exists(output))
                output = Path.Combine(Path.GetDirectoryName(output) ?? "",
                                      Path.GetFileNameWithoutExtension(output) + "-dump.shp");
            File.WriteAllText(output, CadShp.Decompile(font, bytes));
            c.Message($"{font.Numbers.Count} shape(s) written to {output}.");
        }, browse: true);
        r.Add("MKSHAPE", PurgeShapes, browse: true);
        r.Add("MKLTYPE", MakeLineType, browse: true);
    }

    /// <summary>Registers a shape file's shapes as a style named after the shape file. The
    /// file is referenced by its name when it lies in the drawing folder or
    /// <see cref="CadShx.Find"/> locates it, and by its full path otherwise.</summary>
    private static Task LoadShapeFile(CadCommandContext c, string path)
    {
        if (!File.Exists(path)) { c.Message("File not found: " + path); return Task.CompletedTask; }
        CadShxFont font;
        try { font = CadShxFont.Read(File.ReadAllBytes(path), path); }
        catch (InvalidDataException error) { c.Message(error.Message); return Task.CompletedTask; }

        string file = Path.GetFileName(path);
        string styleName = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
        string? folder = c.Editor.DrawingFolder;
        // Because && binds tighter than ||, the bare file name is used when the file lies in the
        // drawing folder or when CadShx.Find locates it; otherwise the full path is used.
        string reference = folder != null
            && Path.GetDirectoryName(Path.GetFullPath(path))!.Equals(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase)
            || CadShx.Find(file) != null ? file : Path.GetFullPath(path);
        c.Touch();
        CadTextStyle? registered = c.Document.TextStyles.FirstOrDefault(
            s => s.IsShapeFile && s.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase));
        // An existing shape-file style with the same name, compared case-insensitively, is
        // repointed rather than duplicated.
        if (registered == null) c.Document.TextStyles.Add(new CadTextStyle { Name = styleName, Font = reference, IsShapeFile = true });
        else registered.Font = reference;
        CadShx.ClearCache();
        c.Message($"{file}: {font.Numbers.Count} shape(s) loaded.");
        return Task.CompletedTask;
    }

    /// <summary>Strokes for a SHAPE reference, transformed the way <see cref="TextGlyphs"/>
    /// transforms a glyph: the shape-file units are scaled by the height, width factor and
    /// oblique angle, then rotated into place.</summary>
    public static List<List<CadPoint>> ShapeStrokes(CadEntity entity)
    {
        CadShxFont? font = CadShx.Find(entity.TextStyle, CadShx.DrawingFolder);
        // The text is first looked up as a shape name, then parsed as a shape number; if neither
        // works, there are no strokes.
        if (font == null || (font.Number(entity.Text) ?? (int.TryParse(entity.Text, out int number) ? number : (int?)null)) is not { } shapeNumber)
            return [];
        CadShxGlyph? glyph = font.Glyph(shapeNumber);
        if (glyph == null) return [];

        // Shape units are scaled so the font's Above height equals the entity height. For example,
        // a height of 2.5 with Above 10 gives 0.25, and a zero Above counts as 1.
        double scale = entity.Height / (font.Above > 0 ? font.Above : 1);
        double width = entity.TextWidthFactor > 0 ? entity.TextWidthFactor : 1;
        double tan = Math.Tan(entity.TextOblique);
        double cos = Math.Cos(entity.Rotation), sin = Math.Sin(entity.Rotation);
        CadPoint at = entity.Points.Count > 0 ? entity.Points[0] : default;
        return glyph.Strokes.Select(s => s.Select(p =>
        {
            // Shear and width are applied in shape units, then everything is scaled, rotated about
            // the insertion point and flattened to Z = 0.
            double x = (p.X * width + p.Y * tan) * scale, y = p.Y * scale;
            return new CadPoint(at.X + x * cos - y * sin, at.Y + x * sin + y * cos, 0);
        }).ToList()).ToList();
    }
}
