/*
 * Implements interactive 3D mirror, scale and rotate commands. Each command gets a selection,
 * builds a plane, base point or axis from the user's answers, and turns it into one CadMatrix3D.
 * That matrix goes to Transform3D, or to CopyTransformed when mirrored sources are kept. Most
 * cancelled prompts end the command with no change. Rotate gets its axis from AxisInput, which
 * returns a start and end point.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async System.Threading.Tasks.Task Mirror3D(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        CadInputResult input = await c.GetPoint("Specify first point of mirror plane (3 points) or", keywords: "Object Last Zaxis View XY YZ ZX 3points");
        CadPoint first;
        CadPoint normal;
        // For a named plane, the picked point places the plane, or the default point is used if
        // none is given. The normal is the axis that is missing from the name: XY uses Z, YZ uses
        // X and ZX uses Y.
        if (input.IsKeyword("XY", "YZ", "ZX"))
        {
            var point = await c.GetPoint("Specify point on " + input.Text + " plane", default(CadPoint), keywords: "", allowOrigin: true, defaultText: "0,0,0");
            first = point.Ok ? point.Point : default;
            normal = input.IsKeyword("XY") ? CadVector.UnitZ : input.IsKeyword("YZ") ? CadVector.UnitX : CadVector.UnitY;
        }
        else if (input.IsKeyword("Zaxis"))
        {
            CadInputResult o = await c.GetPoint("Specify point on mirror plane");
            if (!o.Ok) return;
            CadInputResult point = await c.GetPoint("Specify point on Z-axis (normal) of mirror plane", o.Point);
            if (!point.Ok) return;
            first = o.Point;
            // The normal is the offset from the plane point to the Z-axis point. If both points
            // are the same, the normal is zero and the length check below catches it.
            normal = point.Point - o.Point;
        }
        else if (input.IsKeyword("View"))
        {
            var point = await c.GetPoint("Specify point on view plane", default(CadPoint), keywords: "", allowOrigin: true, defaultText: "0,0,0");
            first = point.Ok ? point.Point : default;
            normal = CadVector.UnitZ;
        }
        else if (input.IsKeyword("Object", "Last"))
        {
            CadEntity? circle = null;
            // Last uses the editor's last created entity only if it can still be found. Otherwise
            // it falls through to the prompt, which accepts lines, polylines, circles and arcs.
            if (input.IsKeyword("Last") && c.Editor.LastCreated is { } last && c.Find(last) is { } previous) circle = previous;
            circle ??= (await c.GetEntity("Select a circle, arc, or 2D-polyline segment", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc)).Entity;
            if (circle is null) return;
            // The plane passes through the centre of a circle or arc, or through the first vertex
            // of a line or polyline.
            first = circle.Kind is EntityKind.Circle or EntityKind.Arc ? circle.Center : circle.Points[0];
            normal = CadVector.UnitZ;
            // With three or more points, CadMeshes.Normal gives the orientation. A zero result
            // keeps the Z normal.
            if (circle.Points.Count >= 3)
            {
                CadPoint discovered = CadMeshes.Normal(circle.Points);
                if (discovered.Length3D > 0) normal = discovered;
            }
        }
        else
        {
            // A point typed at the first prompt becomes the first plane point. Any other result,
            // such as the 3points keyword, asks for it again.
            CadInputResult o = input.Ok ? input : await c.GetPoint("Specify first point on mirror plane");
            if (!o.Ok) return;
            CadInputResult second = await c.GetPoint("Specify second point on mirror plane", o.Point);
            if (!second.Ok) return;
            CadInputResult third = await c.GetPoint("Specify third point on mirror plane", second.Point);
            if (!third.Ok) return;
            first = o.Point;
            // The normal is the cross product of the two edge vectors. For example, (0,0,0),
            // (1,0,0) and (0,1,0) give (0,0,1), which is the XY plane. Collinear points give a
            // zero vector.
            normal = CadVector.Cross(second.Point - o.Point, third.Point - o.Point);
        }
        // Zero-length normals are rejected here, before Normalize would have to divide by that
        // length.
        if (normal.Length3D < 1e-12) { c.Message("The mirror plane is not defined."); return; }
        CadInputResult delete = await c.GetKeyword("Delete source objects?", "Yes No", "No");
        CadMatrix3D matrix = CadMatrix3D.Mirror(first, CadVector.Normalize(normal));
        // Yes transforms the selection in place. Any other answer sends it to CopyTransformed with
        // a one-element matrix list.
        if (delete.IsKeyword("Yes")) Transform3D(c, entities, matrix); else CopyTransformed(c, entities, [matrix]);
    }
    public static async System.Threading.Tasks.Task Scale3D(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        CadInputResult point = await c.GetPoint("Specify base point");
        if (!point.Ok) return;
        CadInputResult factor = await c.GetReal("Specify scale factor", 1.0);
        if (!factor.Ok) return;
        // The scaling is centred on the base point, and the default factor of 1.0 leaves the
        // geometry unchanged.
        Transform3D(c, entities, CadMatrix3D.Scaling(point.Point, factor.Number));
    }
    public static async System.Threading.Tasks.Task Rotate3D(CadCommandContext c)
    {
        c.Message("Current positive angle in UCS:  ANGDIR=counterclockwise  ANGBASE=0");
        var entities = await c.SelectRequired("Select objects");
        CadInputResult point = await c.GetPoint("Specify base point");
        if (!point.Ok) return;
        CadInputResult axis = await c.GetPoint("Pick a rotation axis", point.Point, keywords: "X Y Z");
        // The X, Y or Z keywords use that unit axis as the direction. A picked point uses its
        // offset from the base point. A cancelled pick gives the default, which the length check
        // rejects.
        CadPoint axisPoint = axis.IsKeyword("X") ? CadVector.UnitX : axis.IsKeyword("Y") ? CadVector.UnitY : axis.IsKeyword("Z") ? CadVector.UnitZ : axis.Ok ? axis.Point - point.Point : default;
        if (axisPoint.Length3D < 1e-12) return;
        CadInputResult angle = await c.GetAngle("Specify angle start point or type an angle", point.Point);
        if (angle.Ok) Transform3D(c, entities, CadMatrix3D.Rotation(point.Point, axisPoint, angle.Number));
    }
    /// <summary>An axis by two points, or through a point parallel to X, Y or Z.</summary>
    private static async Task<(CadPoint Start, CadPoint End)?> AxisInput(CadCommandContext c, string prompt, IReadOnlyList<CadEntity> entities)
    {
        CadInputResult first = await c.GetPoint(prompt, null, "Xaxis Yaxis Zaxis 2points");
        if (first.IsKeyword("Xaxis") || first.IsKeyword("Yaxis") || first.IsKeyword("Zaxis"))
        {
            CadInputResult on = await c.GetPoint("Specify a point on the " + first.Text + " axis");
            if (!on.Ok) return null;
            CadPoint direction = first.IsKeyword("Xaxis") ? CadVector.UnitX : first.IsKeyword("Yaxis") ? CadVector.UnitY : CadVector.UnitZ;
            // The second point lies one unit along the chosen axis from the picked point, so that
            // End minus Start is the unit direction.
            return (on.Point, on.Point + direction);
        }
        if (first.IsKeyword("2points")) first = await c.GetPoint("Specify first point on axis");
        if (!first.Ok) return null;
        CadInputResult second = await c.GetPoint("Specify second point on axis", first.Point);
        // Null is returned on cancel or when both points are the same, since a zero-length axis
        // has no direction.
        return second.Ok && second.Point != first.Point ? (first.Point, second.Point) : null;
    }

    public static async System.Threading.Tasks.Task Rotate(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        var axis = await AxisInput(c, "Specify first point on axis or define axis by", entities);
        if (axis is null) return;
        CadInputResult first = await c.GetAngle("Specify rotation angle or [Reference]", axis.Value.Start, keywords: "Reference");
        double angle;
        if (first.IsKeyword("Reference"))
        {
            CadInputResult fromAngle = await c.GetAngle("Specify the reference angle", number: 0);
            if (!fromAngle.Ok) return;
            CadInputResult toAngle = await c.GetAngle("Specify the new angle");
            if (!toAngle.Ok) return;
            // Reference mode rotates by the difference between the two angles. For example, a
            // reference of 30 and a new angle of 90 rotate by 60.
            angle = toAngle.Number - fromAngle.Number;
        }
        else if (first.Ok) angle = first.Number;
        else return;
        // The rotation direction is End minus Start, and the rotation pivots on the axis start
        // point.
        Transform3D(c, entities, CadMatrix3D.Rotation(axis.Value.Start, axis.Value.End - axis.Value.Start, angle));
    }
}
