/*
 * Saves, loads and reads drawing files and command-alias files, checking what comes back. Each
 * test builds a drawing with typed editor commands or writes a file by hand into its own temporary
 * folder. It then goes through CadFileService, CommandAliasStore or CadVectorFormats and checks
 * the entities, layers, blocks or messages that result. None of the tests deletes its folder
 * afterwards. In the alias tests, CommandAliasStore.Load runs first and its Aliases are then
 * handed to CadEditor.SetCommandAliases before any command is typed.
 */
using MitaNia.Core;
using MitaNia.IO;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.IO;

/// <summary>Saving, loading and the alias file, through MitaNia.IO.</summary>
public class FileTests
{
    /// <summary>
    /// Names the folder with a GUID in "N" format (32 hex digits, no dashes), so repeated or
    /// parallel runs never write into the same place.
    /// </summary>
    static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mitania-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Theory]
    [InlineData(".vfc")]
    [InlineData(".dxf")]
    public void SavedDrawingLoadsBackWithLineCircleLayerAndBlock(string extension)
    {
        // BLOCK B1 takes the first circle with ALL, and the empty line ends the selection. -LAYER
        // M WALLS then applies to the LINE and CIRCLE that follow. The later Assert.Single on
        // circles relies on the radius 2 circle no longer being a loose circle.
        var editor = Run("CIRCLE", "100,100", "2", "BLOCK", "B1", "100,100", "ALL", "",
            "-LAYER", "M", "WALLS", "", "LINE", "0,0", "10,0", "", "CIRCLE", "50,50", "5");
        string path = Path.Combine(TempFolder(), "drawing" + extension);
        // The extension in the path is the only thing that differs between the .vfc and .dxf
        // cases.
        CadFileService.SaveWithReport(editor.Document, path);

        var loaded = CadFileService.Load(path).Document;
        var line = Assert.Single(loaded.Entities, e => e.Kind == EntityKind.Line);
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 0)], line.Points);
        Assert.Equal("WALLS", line.Layer);
        // Compared to 9 decimal places rather than exactly, so a tiny difference from writing and
        // reading the number still passes.
        Assert.Equal(5, Assert.Single(loaded.Entities, e => e.Kind == EntityKind.Circle).Radius, 9);
        Assert.Contains(loaded.Layers, l => l.Name == "WALLS");
        Assert.Contains(loaded.Blocks, b => b.Name == "B1");
    }

    [Fact]
    public void HandWrittenAsciiDxfLineIsRead()
    {
        string path = Path.Combine(TempFolder(), "hand.dxf");
        // The file is DXF group-code/value line pairs. Code 0 opens a section or entity, 8 is the
        // layer, 10/20/30 is the start point and 11/21/31 is the end point. With no HEADER or
        // TABLES section, the test shows that an ENTITIES section alone is enough.
        File.WriteAllText(path, string.Join("\n",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "PIPES", "10", "1", "20", "2", "30", "0", "11", "4", "21", "6", "31", "0",
            "0", "ENDSEC", "0", "EOF", ""));
        // The Z values of 0 do not appear in the check, so the points compare as (1,2) and (4,6).
        var line = Assert.Single(CadFileService.Load(path).Document.Entities);
        Assert.Equal(EntityKind.Line, line.Kind);
        Assert.Equal("PIPES", line.Layer);
        Assert.Equal([new CadPoint(1, 2), new CadPoint(4, 6)], line.Points);
    }

    /// <summary>
    /// Each case pairs a file name with content the loader cannot use and a fragment expected in
    /// the error message: a .dwg holding a short text, a .vfc holding an empty JSON object, and an
    /// unsupported .txt extension.
    /// </summary>
    [Theory]
    [InlineData("drawing.dwg", "AC1032", "DWG")]
    [InlineData("drawing.vfc", "{}", "not a MitaNiaCAD drawing")]
    [InlineData("drawing.txt", "LINE", "Supported formats")]
    public void UnreadableFilesAreRefusedWithTheirReason(string name, string content, string reason)
    {
        string path = Path.Combine(TempFolder(), name);
        File.WriteAllText(path, content);
        // ThrowsAny accepts any exception type, so only the message is pinned, not the exception
        // class.
        var error = Assert.ThrowsAny<Exception>(() => CadFileService.Load(path));
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public void AliasFileMakesANewNameDrawALine()
    {
        string folder = TempFolder();
        // The raw string literal keeps the JSON quotes unescaped. Version 1 maps the single alias
        // ZZ to LINE.
        File.WriteAllText(Path.Combine(folder, "command-aliases.json"), """{ "Version": 1, "Aliases": { "ZZ": "LINE" } }""");
        var result = new CommandAliasStore(folder).Load();
        // A null Notice marks a clean load. The bad-file test below expects a non-empty one
        // instead.
        Assert.Null(result.Notice);
        var editor = Run();
        editor.SetCommandAliases(result.Aliases);
        // ZZ is followed by the same input LINE takes: two points and an empty line to finish.
        foreach (string line in new[] { "ZZ", "0,0", "10,0", "" }) editor.Submit(line);
        Assert.Equal(EntityKind.Line, Assert.Single(editor.Document.Entities).Kind);
    }

    [Theory]
    [InlineData("""{ "Version": 2, "Aliases": { "ZZ": "LINE" } }""")]
    [InlineData("not json")]
    public void BadAliasFileFallsBackToDefaultsWithANotice(string content)
    {
        string folder = TempFolder();
        File.WriteAllText(Path.Combine(folder, "command-aliases.json"), content);
        // Both a wrong Version and unparsable text must give a notice, keep the built-in L for
        // LINE, and drop the file's ZZ.
        var result = new CommandAliasStore(folder).Load();
        Assert.False(string.IsNullOrEmpty(result.Notice));
        Assert.Equal("LINE", result.Aliases.Resolve("L"));
        Assert.NotEqual("LINE", result.Aliases.Resolve("ZZ"));
    }
    [Fact]
    public void SplitLayoutsWritesALayoutToADwgThatReadsBackWithItsObjects()
    {
        string folder = TempFolder();
        // Built directly with a FileHost attached rather than through Run, because SPLITLAYOUTS
        // below writes files into the folder.
        var editor = new CadEditor(CadCore.EmptyDocument()) { FileHost = new MitaNia.FileHost() };
        // The wizard makes layouts PlanA and PlanB, then a line is drawn and CHSPACE runs with L.
        // SPLITLAYOUTS takes the folder and the {layout} name pattern, which the checks show
        // expands to PlanA.dwg and PlanB.dwg.
        Messages(editor, "LAYOUTWIZARD", "PlanA", "A3", "Landscape", "Single", "LAYOUTWIZARD", "PlanB", "A4", "Portrait", "None",
            "LINE", "0,0", "10,0", "", "CHSPACE", "L", "", "SPLITLAYOUTS", folder, "{layout}", "", "");
        var loaded = CadFileService.Load(Path.Combine(folder, "PlanA.dwg")).Document;
        var line = Assert.Single(editor.Document.Layouts.Single(l => l.Name == "PlanA").Entities);
        var layout = Assert.Single(loaded.Layouts, l => l.Name == "PlanA");
        var read = Assert.Single(layout.Entities, e => e.Kind == EntityKind.Line);
        // Only X and Y are compared, flattened into one sequence and matched within 1e-9 instead
        // of exactly.
        Assert.Equal(line.Points.SelectMany(p => new[] { p.X, p.Y }), read.Points.SelectMany(p => new[] { p.X, p.Y }), (a, b) => Math.Abs(a - b) < 1e-9);
        Assert.True(File.Exists(Path.Combine(folder, "PlanB.dwg")));
    }

    [Fact]
    public void DxbArcAnglesInIntegerModeAreNotScaled()
    {
        // header, scale factor 2, then an arc: centre (5,5), radius 3, 0 to 90 degrees in millionths
        byte[] data = [.. "AutoCAD DXB 1.0\r\n\u001a\0"u8, 0x80, .. BitConverter.GetBytes(2.0), 0x08,
            .. BitConverter.GetBytes((short)5), .. BitConverter.GetBytes((short)5), .. BitConverter.GetBytes((short)3),
            .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(90_000_000), 0x00];
        var arc = Assert.Single(CadVectorFormats.ReadDxb(data));
        // Centre and radius both come out multiplied by the scale factor 2: (5,5) becomes (10,10)
        // and 3 becomes 6.
        Assert.Equal((new CadPoint(10, 10), 6.0), (arc.Center, arc.Radius));
        Assert.Equal(0, arc.StartAngle, 12);
        // 90,000,000 millionths of a degree is 90 degrees, or π/2 radians. Had the factor 2 been
        // applied, the end angle would read π.
        Assert.Equal(Math.PI / 2, arc.EndAngle, 12);
    }
}
