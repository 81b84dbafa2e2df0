/*
 * Each test types a whole command script through Run, then finds the resulting entity with a
 * filter such as CadSurfaces.IsGrid or IsSurface. It checks that entity's world mesh, by vertex
 * positions or by the area from ConstructiveSolidGeometry.Measure, or checks the length of a
 * curve. The picks in each script are points chosen to lie on a known line, surface edge or
 * region.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Surface jobs: network, trim and untrim, fillet, isolines and projection.</summary>
public class SurfaceTests
{
    /// <summary>
    /// Goes through CadMeshes.World, so every assertion compares points in world coordinates.
    /// </summary>
    static CadMeshData Mesh(CadEntity e) => CadMeshes.World(e);

    [Fact]
    public void SurfNetworkOverFourLinesPassesThroughTheirCorners()
    {
        // The line along y=10 runs from (0,10,0) to (10,10,2). The picks 5,0 and 5,10 hit the two
        // lines along X and are ended by Enter; 0,5 and 10,5 hit the two lines along Y.
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "0,10", "10,10,2", "", "LINE", "0,0", "0,10", "", "LINE", "10,0", "10,10,2", "",
            "SURFNETWORK", "5,0", "5,10", "", "0,5", "10,5", "");
        var surface = Assert.Single(editor.Document.Entities, CadSurfaces.IsGrid);
        var vertices = Mesh(surface).Vertices;
        Assert.Contains(vertices, p => Geometry.Distance(p, new CadPoint(0, 0, 0)) < 1e-9);
        Assert.Contains(vertices, p => Geometry.Distance(p, new CadPoint(10, 10, 2)) < 1e-9);
        // The far edge rises with its line: halfway along it, the surface is 1 unit up.
        Assert.Contains(vertices, p => Math.Abs(p.Y - 10) < 1e-9 && Math.Abs(p.X - 5) < 1e-9 && Math.Abs(p.Z - 1) < 1e-6);
    }

    [Fact]
    public void SurfPatchOfASurfaceTakesTheEdgeAtThePick()
    {
        // ERASE removes the four lines by picking them. After that, the point 5,0 can only hit the
        // surface's edge along y=0, so every vertex of the patch must have Y=0.
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "0,10", "10,10,2", "", "LINE", "0,0", "0,10", "", "LINE", "10,0", "10,10,2", "",
            "SURFNETWORK", "5,0", "5,10", "", "0,5", "10,5", "", "ERASE", "5,0", "5,10", "0,5", "10,5", "", "SURFPATCH", "5,0", "", "");
        var patch = editor.Document.Entities[^1];
        Assert.Equal("POLYFACE", Mesh(patch).Kind);
        Assert.All(Mesh(patch).Vertices, p => Assert.Equal(0, p.Y, 9));
    }

    [Fact]
    public void SurfTrimCutsTheCircleOutAndSurfUntrimRestoresIt()
    {
        // The plane is 10 by 10, area 100, and the circle's area is 4π, about 12.57. The pick 0,5
        // lands on the surface's edge, 7,5 on the circle and 5,5 inside it, in the region that is
        // cut away.
        var editor = Run("PLANESURF", "0,0", "10,10", "CIRCLE", "5,5", "2", "SURFTRIM", "0,5", "", "7,5", "", "5,5");
        var trimmed = Assert.Single(editor.Document.Entities, CadSurfaces.IsSurface);
        // The hole is the circle's polygon, a little smaller than the circle.
        Assert.InRange(ConstructiveSolidGeometry.Measure(Mesh(trimmed)).Area, 100 - Math.PI * 4, 100 - Math.PI * 4 + 0.5);
        editor.Submit("SURFUNTRIM"); editor.Submit("0,5"); editor.Submit("");
        // Removing the trim brings back the full area of 100, to six decimals.
        Assert.Equal(100, ConstructiveSolidGeometry.Measure(Mesh(Assert.Single(editor.Document.Entities, CadSurfaces.IsSurface))).Area, 6);
    }

    [Fact]
    public void SurfTrimByAnOpenLineRemovesThePickedSide()
    {
        // The line crosses the whole square at x=5. The surface is picked at 2,5, the line at 5,3,
        // and the side to remove at 8,5, so the half from x=0 to 5 stays: area 50, with no vertex
        // beyond x=5.
        var editor = Run("LINE", "5,-1", "5,11", "", "PLANESURF", "0,0", "10,10", "SURFTRIM", "2,5", "", "5,3", "", "8,5");
        var kept = Mesh(Assert.Single(editor.Document.Entities, CadSurfaces.IsSurface));
        Assert.Equal(50, ConstructiveSolidGeometry.Measure(kept).Area, 6);
        Assert.Equal(5, kept.Vertices.Max(p => p.X), 6);
    }

    [Fact]
    public void SurfFilletSecondPickSkipsALineAndFilletsTheSurface()
    {
        // The plane lies in z=0 and the 3DFACE lies in x=0. The second pick, 25,0, lands on the
        // line from 20,0 to 30,0 and is passed over, so 0,5 on the wall becomes the second
        // surface.
        var editor = Run("PLANESURF", "0,0", "10,10", "3DFACE", "0,0,0", "0,10,0", "0,10,10", "0,0,10", "", "LINE", "20,0", "30,0", "",
            "SURFFILLET", "R", "2", "5,5", "25,0", "0,5");
        // An empty ActiveCommand means the command finished after the wall pick, with no Enter
        // needed.
        Assert.Equal("", editor.ActiveCommand);
        // The fillet runs from the floor at x=2 up the wall to z=2.
        var fillet = Assert.Single(editor.Document.Entities, CadSurfaces.IsGrid);
        var vertices = Mesh(fillet).Vertices;
        Assert.Contains(vertices, p => Geometry.Distance(p, new CadPoint(2, 0, 0)) < 1e-6);
        Assert.Contains(vertices, p => Geometry.Distance(p, new CadPoint(0, 0, 2)) < 1e-6);
    }

    [Fact]
    public void SurfExtractCurveEndsOnEnter()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "0,10", "10,10", "", "LINE", "0,0", "0,10", "", "LINE", "10,0", "10,10", "",
            "SURFNETWORK", "5,0", "5,10", "", "0,5", "10,5", "", "SURFEXTRACTCURVE", "5,5", "5,5", "");
        // The final Enter ends the command. The extracted curve is a polyline that is not itself a
        // surface.
        Assert.Equal("", editor.ActiveCommand);
        Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Polyline && !CadSurfaces.IsSurface(e));
    }

    [Fact]
    public void SurfExtractCurveOnABoxGivesTheWholeSectionRing()
    {
        var editor = Run("BOX", "0,0,0", "10,10,10", "SURFEXTRACTCURVE", "5,5", "5,5", "");
        var ring = editor.Document.Entities[^1];
        Assert.True(ring.Closed);
        // The cube has 10-unit sides, so the closed section through 5,5 has a perimeter of 4 × 10
        // = 40.
        Assert.Equal(40, CadCurves.Length(ring), 9);
    }

    [Fact]
    public void ProjectGeometryKeepsTheWholeLengthOfTheCurveAndProjectsAPoint()
    {
        // The plane lies at z=5. The line from 2,2 to 8,8 has length 6√2, about 8.485, and the
        // point sits at z=9.
        var editor = Run("PLANESURF", "0,0,5", "10,10,5", "LINE", "2,2", "8,8", "", "POINT", "6,2,9",
            "PROJECTGEOMETRY", "5,5", "6,2", "", "0,0", "");
        var projected = Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Polyline);
        // Projection keeps X and Y and moves Z onto the plane: (2,2,0) becomes (2,2,5), and later
        // (6,2,9) becomes (6,2,5).
        Assert.Equal(new CadPoint(2, 2, 5), projected.Points[0]);
        Assert.Equal(6 * Math.Sqrt(2), CadCurves.Length(projected), 9);
        Assert.Contains(editor.Document.Entities, e => e.Kind == EntityKind.Point && e.Points.SequenceEqual([new CadPoint(6, 2, 5)]));
    }
}
