/*
 * Builds block-style definitions for schematic drawings. Rounded replaces flat polyline corners
 * with arc points, and Cable draws a route as centreline segments plus a tube mesh. Circuit draws
 * an offset leader with an open arrowhead and a label, and Area draws a closed outline with its
 * board name at the vertex average. Every part goes on layer 0 with BYBLOCK colour, and each shape
 * is returned with an empty connector list.
 */
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Schematic shapes: a cable body, a circuit endpoint with its label,
/// and a coverage area outline.
/// </summary>
public static class MepCableShapes
{
    /// <summary>Rounded version of a cable route. Straight, degenerate and sloped corners stay sharp.</summary>
    public static List<CadPoint> Rounded(IReadOnlyList<CadPoint> points, double radius)
    {
        // With no radius or no interior corner, a plain copy is returned.
        if (radius <= 0 || points.Count < 3)
        {
            return points.ToList();
        }

        List<CadPoint> result = new() { points[0] };
        for (int i = 1; i + 1 < points.Count; i++)
        {
            CadPoint corner = points[i];
            CadPoint inLeg = points[i - 1] - corner, outLeg = points[i + 1] - corner;
            // Rounding works in the horizontal plane only,
            // keep anything with a level change sharp.
            bool flat = Math.Abs(inLeg.Z) < 1e-6 && Math.Abs(outLeg.Z) < 1e-6;
            double lin = inLeg.Length3D, lout = outLeg.Length3D;
            // Zero-length legs would divide by zero in the normalization below.
            if (!flat || lin < 1e-6 || lout < 1e-6)
            {
                result.Add(corner);
                continue;
            }

            CadPoint dIn = inLeg * (1 / lin), dOut = outLeg * (1 / lout);
            // The angle is measured between the two legs pointing away from the corner, so a
            // straight run gives π and a fold-back gives 0. The clamp keeps rounding error from
            // pushing Acos past ±1.
            double angle = Math.Acos(Math.Clamp(CadVector.Dot(dIn, dOut), -1, 1));
            if (angle > Math.PI - 1e-3 || angle < 1e-3)
            {
                result.Add(corner);
                continue;
            }

            // This is the distance from the corner to where the arc touches each leg. A 90° corner
            // with radius 10 gives 10/tan 45° = 10.
            double tangent = radius / Math.Tan(angle / 2);
            // Using only half the shorter leg leaves room for an arc at the neighbouring corner on
            // the same leg.
            if (tangent > Math.Min(lin, lout) / 2) // arc does not fit on the legs
            {
                result.Add(corner);
                continue;
            }

            CadPoint t1 = corner + dIn * tangent, t2 = corner + dOut * tangent;
            CadPoint from = CadVector.Normalize(dIn + dOut);
            // The centre lies on the bisector, r/sin(θ/2) from the corner. For 90° and r = 10 that
            // is about 14.14, which is 10 from both tangent points.
            CadPoint center = corner + from * (radius / Math.Sin(angle / 2));
            CadPoint vs = t1 - center, ve = t2 - center;
            // The arc sweeps π − θ, so a right-angle corner turns 90°.
            double turn = Math.PI - angle;
            // The sign of the 2D cross product chooses the rotation direction from t1 toward t2,
            // and collinear vectors default to counter-clockwise.
            double cross = Math.Sign(vs.X * ve.Y - vs.Y * ve.X);
            if (cross == 0)
            {
                cross = 1;
            }

            // The arc gets one segment per 15° of turn, with at least two. A 90° turn gives 6
            // segments, or 7 points including both tangent points.
            int sides = Math.Max(2, (int)Math.Ceiling(turn / (Math.PI / 12)));
            for (int s = 0; s <= sides; s++)
            {
                double a = cross * turn * s / sides;
                // This rotates vs by a in XY. Z is taken from the centre, which matches the corner
                // because both legs are flat.
                result.Add(center + new CadPoint(vs.X * Math.Cos(a) - vs.Y * Math.Sin(a), vs.X * Math.Sin(a) + vs.Y * Math.Cos(a), 0));
            }
        }

        result.Add(points[^1]);
        return result;
    }

    public static MepGeometry.Shape Cable(IReadOnlyList<CadPoint> route, double diameter)
    {
        CadNativeDefinition definition = new();
        for (int i = 0; i + 1 < route.Count; i++)
        {
            // Zero-length segments are skipped so no degenerate lines are emitted.
            if ((route[i + 1] - route[i]).Length3D < 1e-6)
            {
                continue;
            }

            definition.Parts.Add(new CadEntity
            {
                Kind = EntityKind.Line,
                Points = new List<CadPoint> { route[i], route[i + 1] },
                Layer = "0",
                Color = "BYBLOCK"
            });
        }

        MepDetailKit kit = new() { Round = 8 };
        // The tube radius is half the diameter but never below 2.
        kit.Pipe(route.ToList(), Math.Max(diameter / 2, 2), caps: true);
        foreach ((string _, CadMeshData mesh) in kit.Meshes())
        {
            foreach (int[] face in mesh.Faces)
            {
                for (int i = 0; i < face.Length; i++)
                {
                    // Each non-negative vertex index is replaced by its bitwise complement, so 0
                    // becomes -1 and 5 becomes -6, while negative indices are left unchanged.
                    if (face[i] >= 0)
                    {
                        face[i] = ~face[i];
                    }
                }
            }

            // The null-forgiving operator assumes ToEntity yields an entity for every mesh.
            CadEntity solid = CadMeshes.ToEntity(mesh)!;
            solid.Layer = "0";
            solid.Color = "BYBLOCK";
            definition.Parts.Add(solid);
        }

        return new MepGeometry.Shape(definition, new List<MepConnector>());
    }

    public static MepGeometry.Shape Circuit(CadPoint at, CadPoint towards, string label, double size)
    {
        CadPoint heading = new(towards.X - at.X, towards.Y - at.Y, 0);
        // When towards coincides with at, the X axis is used as the heading.
        heading = heading.Length3D < 1e-9 ? CadVector.UnitX : CadVector.Normalize(heading);
        CadPoint perpendicular = new(-heading.Y, heading.X, 0);
        // The end point sits one size ahead and half a size to the left. With at at the origin,
        // heading +X and size 10, end is (10,5).
        CadPoint end = at + heading * size + perpendicular * (size * 0.5);

        CadNativeDefinition definition = new();
        void Line(CadPoint a, CadPoint b) => definition.Parts.Add(new CadEntity
        {
            Kind = EntityKind.Line,
            Points = [a, b],
            Layer = "0",
            Color = "BYBLOCK"
        });
        Line(at, end);
        // Open arrow head at the endpoint, pointing back at the start.
        CadPoint back = CadVector.Normalize(at - end);
        CadPoint wing = new(-back.Y, back.X, 0);
        // Each wing reaches 0.3 size back toward the start and 0.12 size to one side.
        Line(end, end + back * (size * 0.3) + wing * (size * 0.12));
        Line(end, end + back * (size * 0.3) - wing * (size * 0.12));

        double rotation = Math.Atan2(heading.Y, heading.X);
        // A heading pointing left would give upside-down text, so it is turned by π. A heading of
        // 180° becomes 360°, which reads like 0°.
        if (rotation > Math.PI / 2 || rotation < -Math.PI / 2) // keep it readable
        {
            rotation += Math.PI;
        }

        definition.Parts.Add(new CadEntity
        {
            Kind = EntityKind.Text,
            Points = new List<CadPoint> { end + perpendicular * (size * 0.15) },
            Text = label,
            Height = size * 0.35,
            Rotation = rotation,
            TextHAlign = 1,
            TextVAlign = 1,
            Layer = "0",
            Color = "BYBLOCK"
        });

        return new MepGeometry.Shape(definition, new List<MepConnector>());
    }

    public static MepGeometry.Shape Area(IReadOnlyList<CadPoint> outline, string board, double textHeight)
    {
        CadNativeDefinition definition = new();
        // The modulo closes the loop with an edge from the last vertex back to the first.
        for (int i = 0; i < outline.Count; i++)
        {
            definition.Parts.Add(new CadEntity
            {
                Kind = EntityKind.Line,
                Points = new List<CadPoint> { outline[i], outline[(i + 1) % outline.Count] },
                Layer = "0",
                Color = "BYBLOCK"
            });
        }

        // The label anchor is the plain average of the vertices, which can differ from the area
        // centroid for non-convex or unevenly sampled outlines.
        CadPoint centroid = outline.Aggregate(new CadPoint(), (sum, p) => sum + p) * (1d / outline.Count);
        definition.Parts.Add(new CadEntity
        {
            Kind = EntityKind.Text,
            Points = new List<CadPoint> { centroid },
            Text = board,
            Height = textHeight,
            TextHAlign = 1,
            TextVAlign = 2,
            Layer = "0",
            Color = "BYBLOCK"
        });
        return new MepGeometry.Shape(definition, new List<MepConnector>());
    }
}
