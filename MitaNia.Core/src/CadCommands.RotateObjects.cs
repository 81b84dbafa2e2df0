/*
 * Runs an interactive rotate command about a base point in the XY plane, and provides a helper
 * that reads a plane as an origin and a normal using one of several input methods. RotateObjects
 * asks for a selection and a base point. It then loops, reading either an angle, a Copy toggle or
 * a reference/new angle pair, and applies a Z rotation through ApplyTransform. The accepted angle
 * is stored in session defaults and becomes the next default. PlaneInput is not used by
 * RotateObjects.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Returns null on a cancelled required point or on collinear points. Normals are not
    /// normalised, so their length depends on the input.
    /// </summary>
    private static async Task<(CadPoint Origin, CadPoint Normal)?> PlaneInput(CadCommandContext c, string prompt)
    {
        var method = await c.GetPoint(prompt, null, "Object Zaxis View XY YZ ZX 3points", false, null, "3points");
        if (method.IsKeyword("XY") || method.IsKeyword("YZ") || method.IsKeyword("ZX"))
        {
            // A cancelled point here does not abort; the origin falls back to the default point,
            // and the normal is the fixed axis that is perpendicular to the named plane.
            var p = await c.GetPoint($"Specify a point on the {method.Text}-plane", default(CadPoint), "", true, null, "0,0,0");
            return (p.Ok ? p.Point : default, method.IsKeyword("XY") ? CadVector.UnitZ : method.IsKeyword("YZ") ? CadVector.UnitX : CadVector.UnitY);
        }
        if (method.IsKeyword("Zaxis"))
        {
            var origin = await c.GetPoint("Specify a point on the section plane");
            if (!origin.Ok) return null;
            var normal = await c.GetPoint("Specify a point on the Z-axis (normal) of the plane", origin.Point);
            // The normal is the vector from the origin to the second point, so its length is the
            // distance between the two picks.
            return normal.Ok ? (origin.Point, normal.Point - origin.Point) : null;
        }
        if (method.IsKeyword("View"))
        {
            var origin = await c.GetPoint("Specify a point on the current view plane", default(CadPoint), "", true, null, "0,0,0");
            return (origin.Ok ? origin.Point : default, CadVector.UnitZ);
        }
        if (method.IsKeyword("Object"))
        {
            var entity = await c.GetEntity("Select a circle, ellipse, arc, 2D-spline, or 2D-polyline", null, "", false, false);
            if (!entity.Ok) return null;
            var pts = Geometry.Vertices(entity.Entity, 16).ToList();
            // Three or more sampled vertices are needed for a mesh normal. A zero-length result
            // also falls back to UnitZ, and the first vertex serves as the origin.
            var normal = pts.Count >= 3 ? CadMeshes.Normal(pts) : CadVector.UnitZ;
            return (pts.Count > 0 ? pts[0] : default, normal.Length3D == 0 ? CadVector.UnitZ : normal);
        }
        CadPoint first;
        // A point typed at the first prompt counts as the first point. Otherwise, for example when
        // the 3points default is taken, the first point is asked for again.
        if (method.Ok) first = method.Point;
        else
        {
            var firstInput = await c.GetPoint("Specify first point on plane");
            if (!firstInput.Ok) return null;
            first = firstInput.Point;
        }
        var second = await c.GetPoint("Specify second point on plane", first);
        if (!second.Ok) return null;
        var third = await c.GetPoint("Specify third point on plane", second.Point);
        if (!third.Ok) return null;
        // Example: points (0,0,0), (1,0,0) and (0,1,0) give a normal of (0,0,1), which follows the
        // right-hand order of the picks.
        var normalValue = CadVector.Cross(second.Point - first, third.Point - first);
        if (normalValue.Length3D < 1e-12) { c.Message("The three points are collinear."); return null; }
        return (first, normalValue);
    }

    public static async Task RotateObjects(CadCommandContext c)
    {
        // ANGBASE is held in degrees and converted to radians for AngleText.
        c.Message($"Current positive angle in UCS:  ANGDIR={(c.Variables.GetFlag("ANGDIR") ? "clockwise" : "counterclockwise")}  ANGBASE={c.AngleText(c.Variables.GetReal("ANGBASE") * Math.PI / 180)}");
        var objects = await c.SelectRequired();
        var center = await c.GetPoint("Specify base point");
        if (!center.Ok) return;
        // previous is in radians, which is why the prompt default multiplies it by 180/π. Once
        // Copy has set repeat, it stays set for the rest of the command.
        var repeat = false; var previous = c.Editor.SessionDefaults.GetValueOrDefault("ROTATE");
        while (true)
        {
            double rotation;
            var answer = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Angle,
                BasePoint = center.Point,
                Prompt = "Specify rotation angle or",
                Keywords = ["Copy", "Reference"],
                Default = CadCommandContext.Format(previous * 180 / Math.PI) ?? "0",
                Preview = p => objects.Select(e => Geometry.Transform(e, CadMatrix3D.RotationZ(center.Point, Direction(center.Point, p)))!)
            });
            if (answer.IsKeyword("Copy")) { repeat = true; c.Message("Rotating a copy of the selected objects."); continue; }
            if (answer.IsKeyword("Reference"))
            {
                // Example: a reference of 30° and a new angle of 90° give a rotation of 60°,
                // because the reference is subtracted on the line that computes rotation.
                var reference = await c.GetAngle("Specify the reference angle", null, 0);
                if (!reference.Ok) return;
                var target = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Angle, BasePoint = center.Point,
                    Prompt = "Specify the new angle or", Keywords = ["Points"], Default = "0",
                    Preview = p => objects.Select(e => Geometry.Transform(e, CadMatrix3D.RotationZ(center.Point, Direction(center.Point, p) - reference.Number))!)
                });
                if (target.IsKeyword("Points"))
                {
                    var first = await c.GetPoint("Specify first point");
                    if (!first.Ok) return;
                    var second = await c.GetPoint("Specify second point", first.Point);
                    if (!second.Ok) return;
                    // Points replaces the keyword result with an Ok answer whose angle is the
                    // direction from the first point to the second.
                    target = target with { Status = CadInputStatus.Ok, Number = Direction(first.Point, second.Point) };
                }
                if (!target.Ok) return;
                rotation = target.Number - reference.Number;
            }
            else if (answer.Ok) rotation = answer.Number;
            else return;
            var created = ApplyTransform(c, objects, e => Geometry.Transform(e, CadMatrix3D.RotationZ(center.Point, rotation))!, repeat);
            // A null result re-prompts for the angle without saving it as the new default.
            if (created == null) continue;
            c.Editor.SessionDefaults["ROTATE"] = rotation;
            return;
        }
    }
}
