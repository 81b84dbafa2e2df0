/*
 * Implements the Sphere and Torus commands. Both gather a center and radii through point and
 * distance prompts, then pass a faceted mesh together with a primitive record to AddSolid. Sphere
 * offers several ways to get its center and radius: two diameter ends, three points on a great
 * circle, two tangent objects plus a radius, or a center with a radius or diameter. Mesh density
 * comes from SolidSides, and the second division count is half of it, with a floor.
 */
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    #region Sphere and torus

    public static async Task Sphere(CadCommandContext c)
    {
        CadInputResult first = await c.GetPoint("Specify center point or [3P/2P/Ttr]", null, "3P 2P Ttr");
        CadPoint center;
        double radius;
        if (first.IsKeyword("2P"))
        {
            CadInputResult end1 = await c.GetPoint("Specify first end point of diameter", null);
            if (!end1.Ok) return;
            CadInputResult end2 = await c.GetPoint("Specify second end point of diameter", end1.Point);
            if (!end2.Ok) return;
            // The center is the midpoint of the two ends, and the radius is half their distance.
            // (0,0,0) and (4,0,0) give center (2,0,0) and radius 2.
            center = (end1.Point + end2.Point) * 0.5;
            radius = (end2.Point - end1.Point).Length3D / 2;
        }
        else if (first.IsKeyword("3P"))
        {
            CadInputResult p1 = await c.GetPoint("Specify first point", null);
            if (!p1.Ok) return;
            CadInputResult p2 = await c.GetPoint("Specify second point", p1.Point);
            if (!p2.Ok) return;
            CadInputResult p3 = await c.GetPoint("Specify third point", p2.Point);
            if (!p3.Ok) return;
            // The three points lie on a great circle, so the center is the center of the circle
            // through them: with u = p1 - p3, v = p2 - p3 and n = u x v it is
            // p3 + ((|u|²v - |v|²u) x n) / (2|n|²). (0,0,0), (4,0,0) and (0,4,0) give center
            // (2,2,0), radius 2.83.
            CadPoint u = p1.Point - p3.Point, v = p2.Point - p3.Point, n = CadVector.Cross(u, v);
            double nn = CadVector.Dot(n, n);
            // The test compares |n|² with |u|²|v|², so it does not depend on scale. The negated
            // form also rejects NaN.
            if (!(nn > 1e-20 * CadVector.Dot(u, u) * CadVector.Dot(v, v)))
            {
                c.Message("The three points are collinear.");
                return;
            }
            center = p3.Point + CadVector.Cross(v * CadVector.Dot(u, u) - u * CadVector.Dot(v, v), n) * (1 / (2 * nn));
            radius = (p1.Point - center).Length3D;
        }
        else if (first.IsKeyword("Ttr"))
        {
            // As CIRCLE Ttr: the center lies where a circle of the radius touches both objects.
            if (await AskTangent(c, "Specify point on object for first tangent") is not { } tangent1) return;
            if (await AskTangent(c, "Specify point on object for second tangent") is not { } tangent2) return;
            // The radius rubber band starts at the second tangent pick.
            CadInputResult size = await c.GetDistance("Specify radius", rubberBand: tangent2.Pick);
            if (!size.Ok) return;
            // If no circle of that radius touches both objects, no sphere is made.
            if (!CadTangentCircles.TryTangentTangentRadius(tangent1, tangent2, size.Number, out center))
            {
                c.Message("Sphere does not exist.");
                return;
            }
            radius = size.Number;
        }
        else
        {
            if (!first.Ok) return;
            center = first.Point;
            int previewSides = SolidSides(c);
            CadPoint previewCenter = center;
            // The preview draws a sphere whose radius is the cursor's distance from the center,
            // using the same ring rule as the final mesh.
            CadInputResult size = await c.GetDistance("Specify radius or [Diameter]", center, null, "Diameter", false, false, false,
                p => new[] { CadMeshes.ToEntity(CadMeshes.Sphere(previewCenter, (p - previewCenter).Length3D, previewSides, Math.Max(4, previewSides / 2)), null) }, null);
            if (size.IsKeyword("Diameter"))
            {
                CadInputResult diameter = await c.GetDistance("Specify diameter", center);
                if (!diameter.Ok) return;
                // A diameter answer is halved.
                radius = diameter.Number / 2;
            }
            else if (size.Ok)
            {
                radius = size.Number;
            }
            else
            {
                return;
            }
        }
        // SolidSides 16 gives 8 rings, while 6 gives the floor of 4.
        int sides = SolidSides(c);
        // The primitive record stores the center, a Z axis and the radius alongside the mesh.
        AddSolid(c, CadMeshes.Sphere(center, radius, sides, Math.Max(4, sides / 2)), null,
            CadPrimitives96.Make(CadPrimitiveType.Sphere, center, CadVector.UnitZ, 0, 0, 0, radius, 0, 0, 0, null));
    }

    public static async Task Torus(CadCommandContext c)
    {
        CadInputResult center = await c.GetPoint("Specify center point", null);
        if (!center.Ok) return;
        CadInputResult radius = await c.GetDistance("Specify radius", center.Point);
        if (!radius.Ok) return;
        // The tube radius is also measured from the center point.
        CadInputResult tube = await c.GetDistance("Specify tube radius", center.Point);
        if (!tube.Ok) return;
        int sides = SolidSides(c);
        // The tube gets half as many divisions as the main ring, but at least 8. For example, 24
        // sides give 12.
        AddSolid(c, CadMeshes.Torus(center.Point, radius.Number, tube.Number, sides, Math.Max(8, sides / 2)), null,
            CadPrimitives96.Make(CadPrimitiveType.Torus, center.Point, CadVector.UnitZ, 0, 0, 0, radius.Number, 0, tube.Number, 0, null));
    }

    #endregion
}
