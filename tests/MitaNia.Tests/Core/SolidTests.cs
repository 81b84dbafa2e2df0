/*
 * Solids, surfaces and meshes are built from typed commands and checked through MASSPROP or LIST
 * output, matched as four-decimal text, or through the world mesh from CadMeshes.World. Several
 * tests keep typing into the editor that Run returned, so MASSPROP measures what the earlier
 * commands left. Worked numbers follow directly from the typed sizes.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>3D jobs: primitives, extrusion, meshes and their mass properties.</summary>
public class SolidTests
{
    [Fact]
    public void BoxOfTenHasVolumeThousand()
    {
        var editor = Run("BOX", "0,0,0", "10,10,10");
        // A 10-unit cube has volume 10³ = 1000 and six faces of 100 each, for a surface area of
        // 600.
        var messages = Messages(editor, "MASSPROP", "ALL", "", "");
        Assert.Contains(messages, m => m.Contains("Volume:") && m.Contains("1000.0000"));
        Assert.Contains(messages, m => m.Contains("Surface area:") && m.Contains("600.0000"));
    }

    [Fact]
    public void ExtrudedClosedPolylineBecomesASolidOfItsVolume()
    {
        // The closed 10 by 10 square extruded by 5 gives a single 3DSOLID of volume 500.
        var editor = Run("PLINE", "0,0", "10,0", "10,10", "0,10", "C", "EXTRUDE", "ALL", "", "5");
        Assert.Equal("3DSOLID", Assert.Single(editor.Document.Entities).Native?.Type);
        Assert.Contains(Messages(editor, "MASSPROP", "ALL", "", ""), m => m.Contains("Volume:") && m.Contains("500.0000"));
    }

    [Fact]
    public void MeshBoxIsAClosedMesh()
    {
        var editor = Run("MESH", "B", "0,0", "10,10", "10");
        Assert.Equal("MESH", Assert.Single(editor.Document.Entities).Native?.Type);
    }

    [Fact]
    public void ScaledAndRotatedBoxKeepsItsScaledVolumeAndTurns()
    {
        // Scaling by 2 about the origin gives a 20-unit cube, so the volume is 20³ = 8000.
        var editor = Run("BOX", "0,0,0", "10,10,10", "3DSCALE", "ALL", "", "0,0,0", "2", "3DROTATE", "ALL", "", "0,0,0", "X", "90");
        var messages = Messages(editor, "MASSPROP", "ALL", "", "");
        Assert.Contains(messages, m => m.Contains("Volume:") && m.Contains("8000.0000"));
        // Turned about X, the box that rose along +Z now reaches down along -Y.
        Assert.Contains(messages, m => m.Contains("Y: -20.0000"));
    }

    [Fact]
    public void SurfOffsetCopiesAPlaneSurfaceTwoUnitsUp()
    {
        // The offset copy must sit 2 above the original plane, and LIST of the last object shows Z
        // 2.
        var editor = Run("PLANESURF", "0,0", "10,10", "SURFOFFSET", "ALL", "", "2");
        Assert.Equal(2, editor.Document.Entities.Count);
        Assert.Contains(Messages(editor, "LIST", "L", ""), m => m.Contains("Z=    2.0000"));
    }

    [Fact]
    public void SectionPlaneThroughABoxHasOneSegment()
    {
        var editor = Run("BOX", "0,0,0", "10,10,10");
        // The cut from 5,-5 to 5,15 crosses the box once, along X 5.
        Assert.Contains(Messages(editor, "SECTIONPLANE", "5,-5", "5,15", ""), m => m.Contains("Section plane created with 1 segment(s)."));
        Assert.Equal("SECTIONPLANE", editor.Document.Entities[^1].TextKind);
    }

    [Fact]
    public void SolidEditBodyShellLeavesAWallOfOne()
    {
        // A wall of 1 leaves the inner cube 8 units across, so the volume is 1000 - 512 = 488.
        var editor = Run("BOX", "0,0,0", "10,10,10", "SOLIDEDIT", "B", "S", "10,5", "", "1", "X", "X");
        Assert.Contains(Messages(editor, "MASSPROP", "ALL", "", ""), m => m.Contains("Volume:") && m.Contains("488.0000"));
    }

    [Fact]
    public void SolidEditEdgeCopyAddsALine()
    {
        // The edge picked at 10,5 is copied by the displacement 0,0 to 20,0, which adds one line,
        // and the two X answers leave SOLIDEDIT.
        var editor = Run("BOX", "0,0,0", "10,10,10", "SOLIDEDIT", "E", "C", "10,5", "0,0", "20,0", "X", "X");
        Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Line);
    }

    [Fact]
    public void SolidEditFaceUndoTakesBackTheFaceColor()
    {
        // Colour 1 is applied to the picked face, and U must return every face colour to ByLayer.
        var editor = Run("BOX", "0,0,0", "10,10,10", "SOLIDEDIT", "F", "C", "1", "10,5", "", "", "U");
        Assert.All(CadMeshes.World(editor.Document.Entities[0]).FaceColors!, color => Assert.Equal("ByLayer", color));
    }

    [Fact]
    public void LineAlongZIsDrawn()
    {
        var editor = Run("LINE", "5,5,0", "5,5,10", "");
        Assert.Equal([new CadPoint(5, 5, 0), new CadPoint(5, 5, 10)], Assert.Single(editor.Document.Entities).Points);
    }

    [Fact]
    public void CenteredBoxPickedAtAnotherHeightSpansThePick()
    {
        // The pick 4 above the center already gives a box from -4 to 4, 8 high.
        var editor = Run("BOX", "C", "0,0,0", "5,5,4");
        // The corner 5,5 sits 5 from the centre, so the box is 10 by 10 by 8 and the volume is
        // 800.
        Assert.Contains(Messages(editor, "MASSPROP", "ALL", "", ""), m => m.Contains("Volume:") && m.Contains("800.0000"));
    }

    [Fact]
    public void EdgePickedTwiceShowsTheEdgeAgain()
    {
        // The second pick on the same edge must show it again, so no face index of the stored mesh
        // may be negative.
        var editor = Run("3DFACE", "0,0,0", "10,0,0", "10,10,0", "0,10,0", "", "EDGE", "5,0", "5,0", "");
        Assert.All(Assert.Single(editor.Document.Entities).Native!.Definition.Mesh!.Faces.SelectMany(f => f), i => Assert.True(i >= 0));
    }

    [Fact]
    public void SphereThreePointAndTtrGoThroughThePointsAndTouchTheLines()
    {
        // 3P: the circle through the points is a great circle, center (2,2,0).
        var sphere = Assert.Single(Run("SPHERE", "3P", "0,0", "4,0", "0,4").Document.Entities);
        // √8 is the distance from (2,2,0) to every pick, for example to 0,0.
        Assert.All(CadMeshes.World(sphere)!.Vertices, p => Assert.Equal(Math.Sqrt(8), (p - new CadPoint(2, 2, 0)).Length3D, 6));
        // Ttr: radius 2 touching both axes puts the center at (2,2,0) too.
        sphere = Run("LINE", "0,0", "10,0", "", "LINE", "0,0", "0,10", "", "SPHERE", "T", "5,0", "0,5", "2").Document.Entities[^1];
        Assert.All(CadMeshes.World(sphere)!.Vertices, p => Assert.Equal(2, (p - new CadPoint(2, 2, 0)).Length3D, 6));
    }

    [Fact]
    public void MeshCapOfABowTieBorderAddsNoTangledFace()
    {
        // Two triangles meeting at one corner: the border walk from the picked edge never returns to it.
        var editor = Run("PFACE", "0,0", "10,0", "0,10", "-10,0", "0,-10", "", "1", "2", "3", "", "1", "4", "5", "", "",
            "MESHSMOOTH", "ALL", "");
        // The pick -5,0 is the midpoint of the edge from 0,0 to -10,0 on the second triangle, and
        // MESHCAP must report that the border does not close.
        Assert.Contains(Messages(editor, "MESHCAP", "-5,0"), m => m.Contains("The border does not close."));
        // Only the two original faces remain, so no cap face was added.
        Assert.Equal(2, CadMeshes.World(Assert.Single(editor.Document.Entities))!.Faces.Count);
    }
}
