/*
 * Everyday modify commands are typed from an empty drawing, and each test checks the exact points,
 * variables or messages left behind. Most tests start from the shared Run helper and keep typing
 * through Messages. The WBLOCK test builds its own CadEditor with a FileHost and sets FILEDIA to 0
 * before typing the output path, then reads the written file back with CadFileService. Results are
 * compared after sorting wherever the entity order does not matter.
 */
using MitaNia.Core;
using MitaNia.IO;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Everyday modify commands typed from the start, one per fault they once had.</summary>
public class ModifyTests
{
    [Fact]
    public void CopyArrayOptionLaysOutTheCopies()
    {
        // The array option with 3 items and spacing point 20,0 counts the original as the first
        // item. That leaves three lines starting at X 0, 20 and 40.
        var editor = Run("LINE", "0,0", "10,0", "", "COPY", "ALL", "", "0,0", "A", "3", "20,0", "");
        Assert.Equal([0d, 20d, 40d], editor.Document.Entities.Select(e => e.Points[0].X).Order());
    }

    [Fact]
    public void TrimAndExtendEndOnEnter()
    {
        // TRIM removes the part of the first line picked at 8,0, past the vertical line at X 5,
        // leaving a maximum X of 5. EXTEND stretches 0,10–3,10 to the line at X 6. The last LINE,
        // ending at 30, is only drawn if both commands ended on Enter.
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "5,-5", "5,5", "", "TRIM", "8,0", "",
            "LINE", "0,10", "3,10", "", "LINE", "6,5", "6,15", "", "EXTEND", "2,10", "", "LINE", "20,0", "30,0", "");
        Assert.Equal([5d, 5d, 6d, 6d, 30d], editor.Document.Entities.Select(e => e.Points.Max(p => p.X)).Order());
    }

    [Fact]
    public void ChpropEndsOnEnter()
    {
        // Enter after the colour has to end CHPROP, otherwise the next LINE and its points would
        // be taken as property answers and the second line would not exist.
        var editor = Run("LINE", "0,0", "10,0", "", "CHPROP", "ALL", "", "C", "3", "", "LINE", "0,5", "10,5", "");
        Assert.Equal(2, editor.Document.Entities.Count);
    }

    [Fact]
    public void LayisoTakesATypedSelection()
    {
        // The line drawn after -LAYER lands on A1. Isolating that line's layer leaves layer 0
        // hidden.
        var editor = Run("-LAYER", "M", "A1", "", "LINE", "0,0", "10,0", "", "LAYISO", "L", "");
        Assert.False(editor.Document.Layers.Single(l => l.Name == "0").Visible);
    }

    [Fact]
    public void WblockWritesABlockToAFile()
    {
        // A fresh name in the temp folder; the DXF written by -WBLOCK is loaded back and must hold
        // only the circle.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
        var editor = new CadEditor(CadCore.EmptyDocument()) { FileHost = new MitaNia.FileHost() };
        editor.Variables.Set("FILEDIA", "0");
        Messages(editor, "CIRCLE", "0,0", "1", "-BLOCK", "B1", "0,0", "L", "", "-WBLOCK", path, "B1");
        Assert.Equal(EntityKind.Circle, Assert.Single(CadFileService.Load(path).Document.Entities).Kind);
    }

    [Fact]
    public void AreaAndDistMultipleEndOnEnter()
    {
        var editor = Run();
        // The 10 by 10 square gives area 100 and perimeter 40. DIST with M adds 0,0→3,4 (5) and
        // 3,4→6,8 (5), so DISTANCE holds the total 10.
        var messages = Messages(editor, "AREA", "0,0", "10,0", "10,10", "0,10", "", "DIST", "0,0", "M", "3,4", "6,8", "");
        Assert.Contains("Area = 100.0000, Perimeter = 40.0000", messages);
        Assert.Equal(10d, editor.Variables.GetReal("DISTANCE"), 6);
    }

    [Fact]
    public void PurgeAllKeepsTheStandardLinetypes()
    {
        // L9 is made and then 0 is set current again so that L9 can be purged. After purging
        // everything with *, the three standard linetypes must remain in the order ByBlock,
        // ByLayer, Continuous.
        var editor = Run("-LAYER", "M", "L9", "S", "0", "", "-PURGE", "A", "*", "N");
        Assert.DoesNotContain(editor.Document.Layers, l => l.Name == "L9");
        Assert.Equal(["ByBlock", "ByLayer", "Continuous"], editor.Document.LineTypes.Select(t => t.Name));
    }

    [Fact]
    public void SplineditMovingAControlPointDropsTheFitData()
    {
        // The spline is drawn through fit points. The E and M options move the point at 10,0 to
        // 12,0, and the two X answers leave the nested prompts. The last point ends at X 12 and
        // FitPoints is null, because the moved point no longer matches fit data.
        var editor = Run("SPLINE", "0,0", "5,5", "10,0", "", "SPLINEDIT", "5,5", "E", "M", "10,0", "12,0", "X", "X");
        var spline = Assert.Single(editor.Document.Entities);
        Assert.Equal(12d, spline.Points[^1].X);
        Assert.Null(spline.FitPoints);
    }

    [Fact]
    public void DashLinetypeSetChangesTheCurrentLinetype()
    {
        var editor = Run("-LINETYPE", "S", "DASHED", "");
        Assert.Equal("DASHED", editor.Variables.Get("CELTYPE"));
    }

    [Fact]
    public void XdataAddIsUndoneWhole()
    {
        // Add attaches two strings under MYAPP. One U must take back the whole attachment, so
        // XDLIST reports no extended data.
        var editor = Run("LINE", "0,0", "10,0", "", "XDATA", "L", "", "Add", "MYAPP", "first", "second", "", "U");
        Assert.Contains("No extended data attached.", Messages(editor, "XDLIST", "L", ""));
    }

    [Fact]
    public void HatchAreaLeavesOutTheIsland()
    {
        // The pick 5,0.5 is inside the 10 by 5 rectangle (area 50) but outside the radius-1 circle
        // at 5,2.5. That makes the circle an island, and 50 minus its stored area gives the
        // 46.8606 that LIST must show.
        var editor = Run("RECTANG", "0,0", "10,5", "CIRCLE", "5,2.5", "1", "-HATCH", "P", "ANSI31", "1", "0", "5,0.5", "");
        // The island is the circle as the hatch stores it: a 96-sided ring of area 3.1394.
        Assert.Contains(Messages(editor, "LIST", "L", ""), m => m.Contains("Area 46.8606"));
    }

    [Fact]
    public void ExtrimCutsACircleAtItsSeam()
    {
        // The rectangle's bottom edge lies on the X axis and crosses the circle at -5,0 and 5,0,
        // where 5,0 is the angle-zero seam. EXTRIM keeps a half circle, so the normalized sweep
        // from start to end angle is π.
        var editor = Run("CIRCLE", "0,0", "5", "RECTANG", "-10,0", "10,10", "EXTRIM", "10,5", "0,5");
        var arc = Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Arc);
        Assert.Equal(Math.PI, CadCurves.Normalize(arc.EndAngle - arc.StartAngle), 6);
    }

    [Fact]
    public void ExplodedPolylineKeepsItsProperties()
    {
        // The polyline is drawn on L9, and 0 is set current before EXPLODE. Each piece must
        // therefore take L9 from the polyline and not from the current layer.
        var editor = Run("-LAYER", "M", "L9", "", "PLINE", "0,0", "10,0", "10,10", "", "-LAYER", "S", "0", "");
        var polyline = Assert.Single(editor.Document.Entities);
        // Colour, linetype and weight are set on the entity directly, so that exploding has
        // non-default values to carry over.
        polyline.Color = "1"; polyline.LineType = "DASHED"; polyline.LineWeight = 50;
        editor.Submit("EXPLODE"); editor.Submit("L"); editor.Submit("");
        Assert.Equal(2, editor.Document.Entities.Count);
        Assert.All(editor.Document.Entities, e => Assert.Equal(("L9", "1", "DASHED", (int?)50), (e.Layer, e.Color, e.LineType, e.LineWeight)));
    }

    [Fact]
    public void MovedHatchKeepsItsPatternAngle()
    {
        // The 30 typed at the angle prompt is stored as π/6 radians, and a MOVE of 20 along X must
        // leave it unchanged.
        var editor = Run("RECTANG", "0,0", "10,5", "-HATCH", "P", "ANSI31", "1", "30", "5,0.5", "", "MOVE", "L", "", "0,0", "20,0");
        var hatch = Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Hatch);
        Assert.Equal(Math.PI / 6, hatch.HatchAngle, 9);
    }

    [Fact]
    public void OffsetThroughPassesThroughThePickedPoint()
    {
        // Through takes 5,3 as the point the copy passes through. The line is picked at 5,0 and
        // the side at 5,1, so the copy sits at Y 3.
        var editor = Run("LINE", "0,0", "10,0", "", "OFFSET", "Through", "5,3", "5,0", "5,1");
        Assert.Equal([0d, 3d], editor.Document.Entities.Select(e => e.Points[0].Y).Order());
    }

    [Fact]
    public void OffsetTakesADistancePickedAsTwoPoints()
    {
        // The two picks 0,0 and 2,0 give a distance of 2, and the side pick 5,1 puts the copy at Y
        // 2.
        var editor = Run("LINE", "0,0", "10,0", "", "OFFSET", "0,0", "2,0", "5,0", "5,1");
        Assert.Equal([0d, 2d], editor.Document.Entities.Select(e => e.Points[0].Y).Order());
    }

    [Fact]
    public void OffsetCopiesPromptDefaultsToTheCurrentEraseSetting()
    {
        // Only the offset copy at Y 2 remains, so the source was erased.
        var erased = Run("LINE", "0,0", "10,0", "", "OFFSET", "E", "", "2", "5,0", "5,1");
        Assert.Equal(2d, Assert.Single(erased.Document.Entities).Points[0].Y);
        // Here the Enter answers keep the setting that leaves the source in place, so lines at Y 0
        // and Y 3 both remain.
        var kept = Run("LINE", "0,0", "10,0", "", "OFFSET", "", "5,3", "", "5,0", "5,1");
        Assert.Equal([0d, 3d], kept.Document.Entities.Select(e => e.Points[0].Y).Order());
    }

    [Fact]
    public void OffsetEnterTakesTheShownDistance()
    {
        // The first OFFSET types 2 and offsets upward. The second answers Enter, taking the shown
        // 2, and offsets toward 5,-1. That gives Y values -2, 0 and 2, and OFFSETDIST still holds
        // 2.
        var editor = Run("LINE", "0,0", "10,0", "", "OFFSET", "2", "5,0", "5,1", "", "OFFSET", "", "5,0", "5,-1");
        Assert.Equal([-2d, 0d, 2d], editor.Document.Entities.Select(e => e.Points[0].Y).Order());
        Assert.Equal(2d, editor.Variables.GetReal("OFFSETDIST"));
    }

    [Fact]
    public void PsfillKeepsItsFillColourAtFullIntensity()
    {
        // RGB 100,0,0 reaches the hatch as #FF0000, and grayscale 50 as #808080, so each value
        // scales the full channel of 255.
        var editor = Run("CIRCLE", "0,0", "5", "PSFILL", "5,0", "RGBcolor", "100", "0", "0", "PSFILL", "5,0", "Grayscale", "50");
        Assert.Equal(["#FF0000", "#808080"], editor.Document.Entities.Where(e => e.Kind == EntityKind.Hatch).Select(e => e.Color));
    }

    [Fact]
    public void VpclipKeepsAFourPointBoundarySmallerThanTheFrame()
    {
        // The wizard is accepted with defaults, and Layout2 is made active so that its single
        // paper viewport can be clipped three times.
        var editor = Run("LAYOUTWIZARD", "", "", "", "");
        Assert.True(editor.TrySetActiveLayout(editor.Document.Layouts.Single(l => l.Name == "Layout2").Id, out _));
        var viewport = Assert.Single(editor.Document.PaperViewports);
        Messages(editor, "VPCLIP", "P", "10,10", "410,10", "410,148.5", "10,148.5", "");
        Assert.Equal(4, viewport.ClipBoundary?.Count);
        Messages(editor, "VPCLIP", "P", "210,10", "410,148.5", "210,287", "10,148.5", "");
        Assert.Equal(4, viewport.ClipBoundary?.Count);
        // This rectangle is not smaller than the frame, so no boundary is kept and ClipBoundary
        // goes back to null.
        Messages(editor, "VPCLIP", "P", "10,10", "410,10", "410,287", "10,287", "");
        Assert.Null(viewport.ClipBoundary);
    }
}
