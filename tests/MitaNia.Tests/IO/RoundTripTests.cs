/*
 * Writes DXF files into the system temp folder and loads them back through CadFileService. It
 * checks that multileader points and text, multiline style offsets, and block contents under a
 * scaled, rotated insert survive. Each test uses its own GUID-named file, and none deletes it. The
 * last test loads with ExplodeToEditable, so the insert's position, scale and rotation must be
 * carried onto the underlay and MText inside the block.
 */
using MitaNia.Core;
using MitaNia.IO;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.IO;

/// <summary>Drawings saved as DXF and read back through MitaNia.IO.</summary>
public class RoundTripTests
{
    [Fact]
    public void MultileaderSavedAsDxfKeepsBothPoints()
    {
        string path = Path.Combine(Path.GetTempPath(), "mitania-roundtrip-" + Guid.NewGuid().ToString("N") + ".dxf");
        // MLEADER gets two points, the text, and an empty line that ends the command.
        var editor = Run("MLEADER", "0,0", "10,10", "Hello", "");
        CadFileService.SaveWithReport(editor.Document, path);

        var leader = Assert.Single(CadFileService.Load(path).Document.Entities);
        // The points must keep their order as well as their values.
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 10)], leader.Points);
        Assert.Equal("Hello", leader.Text);
    }

    [Fact]
    public void EditedMultilineStyleOffsetsAreSaved()
    {
        string path = Path.Combine(Path.GetTempPath(), "mitania-roundtrip-" + Guid.NewGuid().ToString("N") + ".dxf");
        var editor = Run();
        // Each array holds one entry per line element, two here, and both colours are null.
        // Because the load-back uses Single by name, the saved file must yield exactly one
        // STANDARD style.
        editor.Document.MLineStyles.Add(new CadMLineStyle { Name = "STANDARD", Description = "", Offsets = [1, -1], Colors = [null!, null!], LineTypes = ["BYLAYER", "BYLAYER"] });
        CadFileService.SaveWithReport(editor.Document, path);

        var style = Assert.Single(CadFileService.Load(path).Document.MLineStyles, s => s.Name == "STANDARD");
        Assert.Equal([1.0, -1.0], style.Offsets);
    }

    [Fact]
    public void UnderlayAndMTextInAScaledTurnedBlockFollowTheInsertWhenExploded()
    {
        // Block PB holds an MText and a clipped PDF underlay at (5,5), scale 2; the insert puts PB at (100,100), scale 2, turned 90.
        string path = Path.Combine(Path.GetTempPath(), "mitania-roundtrip-" + Guid.NewGuid().ToString("N") + ".dxf");
        // In DXF the underlay's 340 handle refers to definition A1, which the OBJECTS section
        // lists under ACAD_PDFDEFINITIONS. Codes 41 to 43 are scale, 50 is rotation, and the four
        // 11/21 pairs give the clip outline in the underlay's own units. The INSERT uses 41 to 43
        // for scale 2 and 50 for 90 degrees.
        File.WriteAllText(path, string.Join("\n",
            "0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "PB", "70", "0", "10", "0", "20", "0", "30", "0",
            "0", "MTEXT", "100", "AcDbEntity", "8", "0", "100", "AcDbMText", "10", "0", "20", "0", "30", "0", "40", "2.5", "41", "50", "71", "1", "1", "x",
            "0", "PDFUNDERLAY", "100", "AcDbEntity", "8", "0", "100", "AcDbUnderlayReference", "340", "A1", "10", "5", "20", "5", "30", "0",
            "41", "2", "42", "2", "43", "1", "50", "0", "210", "0", "220", "0", "230", "1", "280", "3",
            "11", "2.5", "21", "2.5", "11", "22.5", "21", "2.5", "11", "22.5", "21", "27.5", "11", "2.5", "21", "27.5",
            "0", "ENDBLK", "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES",
            "0", "INSERT", "100", "AcDbEntity", "8", "0", "100", "AcDbBlockReference", "2", "PB", "10", "100", "20", "100", "30", "0",
            "41", "2", "42", "2", "43", "2", "50", "90", "0", "ENDSEC", "0", "SECTION", "2", "OBJECTS",
            "0", "DICTIONARY", "5", "C", "100", "AcDbDictionary", "3", "ACAD_PDFDEFINITIONS", "350", "D",
            "0", "DICTIONARY", "5", "D", "100", "AcDbDictionary", "3", "page - 1", "350", "A1",
            "0", "PDFDEFINITION", "5", "A1", "100", "AcDbUnderlayDefinition", "1", "page.pdf", "2", "1", "0", "ENDSEC", "0", "EOF", ""));

        // The underlay and MText are found among the top-level entities, which shows the insert
        // was replaced by its contents.
        var loaded = CadFileService.Load(path, new CadLoadOptions { ExplodeToEditable = true }).Document.Entities;
        // Rounding to 6 decimals removes the small error a 90-degree turn leaves in sine and
        // cosine, so exact numbers can be compared.
        static double[] Flat(IEnumerable<CadPoint> points) => points.SelectMany(p => new[] { Math.Round(p.X, 6), Math.Round(p.Y, 6) }).ToArray();
        var underlay = Assert.Single(loaded, e => e.Kind == EntityKind.Image);
        // Taking the first point as an example: the underlay origin (5,5) scaled by 2 gives
        // (10,10), turning by 90 degrees gives (-10,10), and adding (100,100) gives (90,110).
        Assert.Equal([90, 110, 90, 950, -1098, 110], Flat(underlay.Points));
        // Taking the first clip corner as an example: (2.5,2.5) scaled by 2 plus (5,5) is (10,10)
        // in the block. Scaled by 2 again it is (20,20), turned 90 degrees it is (-20,20), and
        // plus (100,100) it becomes (80,120).
        Assert.Equal([80, 120, 80, 200, -20, 200, -20, 120], Flat(underlay.ClipBoundary!));
        // The MText has no rotation code of its own, so its whole rotation is the insert's 90
        // degrees.
        Assert.Equal(Math.PI / 2, Assert.Single(loaded, e => e.IsMText).Rotation, 9);
    }
}
