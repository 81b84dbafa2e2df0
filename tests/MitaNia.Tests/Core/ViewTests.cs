using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Sections and views of a 3D model: drawing views, SOLVIEW/SOLDRAW on a layout, section
/// blocks and surface analysis.</summary>
public class ViewTests
{
    static readonly string[] Box = ["BOX", "0,0,0", "20,10,5"];

    /// <summary>The width and height of a view block's lines.</summary>
    static (double Width, double Height) Size(CadEditor editor, string block)
    {
        var bounds = Geometry.Bounds(CadBlocks.Find(editor.Document, block)!.Definition.Parts.Where(p => p.Kind == EntityKind.Line));
        return (Math.Round(bounds.Width, 6), Math.Round(bounds.Height, 6));
    }

    [Fact]
    public void BaseViewAndProjectedViewShowTheBoxFromTheFrontAndTheSide()
    {
        var editor = Run([.. Box, "VIEWBASE", "Front", "Visible", "1", "100,0", "", "VIEWPROJ", "100,0", "140,0", ""]);
        // From the front the box is 20 wide and 5 high; from the side 10 deep and 5 high.
        Assert.Equal((20, 5), Size(editor, "VIEW-1"));
        Assert.Equal((10, 5), Size(editor, "VIEW-2"));
        Assert.Equal(2, editor.Document.Entities.Count(e => CadBlocks.IsReference(e) && e.Native!.Definition.Name.StartsWith("VIEW-")));
    }

    [Fact]
    public void IsometricViewOfABoxHasNineVisibleAndThreeHiddenEdges()
    {
        // The rays from the hidden edges cross the box's faces exactly on the lines that split
        // them into triangles and grid cells; those crossings still hide the edge.
        var parts = CadBlocks.Find(Run([.. Box, "VIEWBASE", "SEiso", "Hidden", "1", "100,0", ""]).Document, "VIEW-1")!.Definition.Parts;
        Assert.Equal(9, parts.Count(p => p.Layer == "MD_Visible"));
        Assert.Equal(3, parts.Count(p => p.Layer == "MD_Hidden"));
    }

    [Fact]
    public void FirstSectionViewIsLabelledAAndHatchesTheCut()
    {
        var editor = Run([.. Box, "VIEWBASE", "Front", "Visible", "1", "100,0", "", "VIEWSECTION", "100,0", "90,0", "110,0", "100,-40"]);
        Assert.Equal(2, editor.Document.Entities.Count(e => e.Kind == EntityKind.Text && e.Text == "A"));
        Assert.Contains(CadBlocks.Find(editor.Document, "VIEW-2")!.Definition.Parts, p => p.Kind == EntityKind.Hatch);
    }

    [Fact]
    public void SolviewOnALayoutThenSoldrawDrawsEachViewOnItsOwnLayers()
    {
        var editor = Run(Box);
        // The host switches to the layout tab, as a click on it does.
        Assert.True(editor.TrySetActiveLayout(editor.Document.Layouts[0].Id, out _));
        // A top view, then an ortho view projected from its right edge (picked on paper).
        Messages(editor, "SOLVIEW", "Ucs", "World", "1", "100,100", "80,80", "120,120", "TOP",
            "SOLVIEW", "Ortho", "120,100", "160,100", "140,80", "180,120", "SIDE", "SOLDRAW", "ALL");
        CadBounds Drawn(string layer) => Geometry.Bounds(editor.Document.Entities.Where(e => e.Layer == layer));
        Assert.Equal((20, 10), (Drawn("TOP-VIS").Width, Drawn("TOP-VIS").Height));
        Assert.Equal((5, 10), (Drawn("SIDE-VIS").Width, Drawn("SIDE-VIS").Height));
        Assert.Contains("TOP-VIS", editor.Document.Layouts[0].Viewports[1].FrozenLayers);
    }

    [Fact]
    public void SolviewFromANamedUcsLooksAlongThatUcs()
    {
        // A UCS turned 90 degrees about X looks at the box from the front.
        var editor = Run([.. Box, "UCS", "X", "90", "UCS", "NA", "S", "FRONT", "UCS", "W"]);
        Assert.True(editor.TrySetActiveLayout(editor.Document.Layouts[0].Id, out _));
        Messages(editor, "SOLVIEW", "Ucs", "Named", "FRONT", "1", "100,100", "80,80", "120,120", "F", "SOLDRAW", "ALL");
        var drawn = Geometry.Bounds(editor.Document.Entities.Where(e => e.Layer == "F-VIS"));
        Assert.Equal((20, 5), (drawn.Width, drawn.Height));
    }

    [Fact]
    public void SolviewSectionIsDrawnWithTheSectionHatchPattern()
    {
        var editor = Run(Box);
        Assert.True(editor.TrySetActiveLayout(editor.Document.Layouts[0].Id, out _));
        // A top view, then a section cut across it through the middle, seen from the front.
        Messages(editor, "SOLVIEW", "Ucs", "World", "1", "100,100", "80,80", "120,120", "TOP",
            "SOLVIEW", "Section", "80,100", "120,100", "100,90", "100,150", "80,130", "120,170", "CUT", "SOLDRAW", "ALL");
        var hatch = Assert.Single(editor.Document.Entities, e => e.Layer == "CUT-HAT");
        Assert.Equal("ANSI31", hatch.HatchPattern);
        Assert.NotEmpty(hatch.HatchLines!);
        // The cut through the middle of the box is 20 wide and 5 high.
        Assert.Equal((20, 5), (Geometry.Bounds([hatch]).Width, Geometry.Bounds([hatch]).Height));
    }

    [Fact]
    public void SectionPlaneTypeVolumeMakesAVolumeSection()
    {
        var editor = Run([.. Box, "SECTIONPLANE", "T", "V", "5,-5", "5,15", ""]);
        Assert.StartsWith("state=volume;", editor.Document.Entities[^1].Text);
    }

    [Fact]
    public void SectionPlaneJogStepsTheLineSidewaysAtThePick()
    {
        var editor = Run("SECTIONPLANE", "0,0", "10,0", "", "SECTIONPLANEJOG", "5,0", "4,0", "2");
        Assert.Equal([new CadPoint(0, 0), new CadPoint(4, 0), new CadPoint(4, 2), new CadPoint(10, 2)], editor.Document.Entities[^1].Points);
    }

    [Fact]
    public void SectionPlaneToBlockMakesABlockOfTheCut()
    {
        var editor = Run([.. Box, "SECTIONPLANE", "5,-5", "5,15", "", "SECTIONPLANETOBLOCK", "5,0", "2D", "", "50,0"]);
        var parts = CadBlocks.Find(editor.Document, "SECTION1")!.Definition.Parts;
        // The cut across the box is 10 deep and 5 high, outlined and hatched.
        var outline = Assert.Single(parts, p => p.Kind == EntityKind.Polyline);
        Assert.Equal((10, 5), (Geometry.Bounds([outline]).Width, Geometry.Bounds([outline]).Height));
        Assert.Contains(parts, p => p.Kind == EntityKind.Hatch);
    }

    [Fact]
    public void AnalysisOffTurnsTheAnalysisOff()
    {
        var editor = Run([.. Box, "ANALYSISZEBRA", "", "ALL", ""]);
        var box = editor.Document.Entities[0];
        Assert.Equal("ZEBRA", CadSurfaceAnalysis.ModeOf(editor.Document, box.Id));
        Messages(editor, "ANALYSISZEBRA", "Off");
        Assert.Null(CadSurfaceAnalysis.ModeOf(editor.Document, box.Id));
    }

    [Fact]
    public void DeletedNamedUcsIsGone()
    {
        var editor = Run("UCS", "NA", "S", "U1", "UCS", "NA", "D", "U1");
        Assert.Empty(CadUcs.Named(editor.Document));
    }

    /// <summary>The view actions raised while the lines run.</summary>
    static List<string> Actions(CadEditor editor, params string[] lines)
    {
        List<string> actions = [];
        editor.UiAction += actions.Add;
        foreach (string line in lines) editor.Submit(line);
        return actions;
    }

    [Fact]
    public void VpointRTakesTwoAngles()
    {
        Assert.StartsWith("VIEW3D VPOINT 0.61", Assert.Single(Actions(Run(), "VPOINT", "R", "45", "30")));
    }

    [Fact]
    public void VpointDirectionIsNotMovedByTheUcsOrigin()
    {
        Assert.Equal(["VIEW3D VPOINT 1,-1,1"], Actions(Run("UCS", "10,20,0", ""), "VPOINT", "1,-1,1"));
    }
}
