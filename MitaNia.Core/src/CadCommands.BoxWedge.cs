using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

/// <summary>The drawing commands. Each is a small coroutine that reads like the steps a person follows at
/// the command line: the points, the distances, or the selection, asked for through the command context.</summary>
public static partial class CadCommands
{
    /// <summary>The base of the box being dragged: the rectangle from the first corner (or from
    /// the corner mirrored through the centre) to the cursor.</summary>
    static IEnumerable<CadEntity> Preview(bool wedge, bool centered, CadPoint a, CadPoint p)
    {
        CadPoint from = centered ? a - (p - a) : a;
        return [new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = [from, new(p.X, from.Y, from.Z), new(p.X, p.Y, from.Z), new(from.X, p.Y, from.Z)] }];
    }

    /// <summary>The solid on its base at the height the cursor gives from the base point.</summary>
    static IEnumerable<CadEntity> Preview(bool wedge, CadPoint corner, double x, double y, CadPoint b, CadPoint cursor)
    {
        double z = Geometry.Distance(b, cursor);
        if (z <= 1e-12) return [];
        return [CadMeshes.ToEntity(wedge ? CadMeshes.Wedge(corner, x, y, z) : CadMeshes.Box(corner, x, y, z))];
    }

    /// <summary>BOX or WEDGE: a solid from two corners and a height, either entered or dragged.</summary>
    public static async Task Box(CadCommandContext c, bool wedge)
    {
        var first = await c.GetPoint($"Specify first corner or", null, "Center");
        // The Center keyword changes the next pick into a center point. Every size found
        // afterwards is then spread evenly around that center.
        bool centered = first.IsKeyword("Center");
        CadPoint a;
        if (centered)
        {
            var cen = await c.GetPoint("Specify center");
            if (!cen.Ok) return;
            a = cen.Point;
        }
        else
        {
            if (!first.Ok) return;
            a = first.Point;
        }
        var second = await c.GetPoint("Specify other corner or", a, "Cube Length", false, p => Preview(wedge, centered, a, p));
        double x, y, z;
        CadPoint placed;
        if (second.IsKeyword("Cube"))
        {
            var left = await c.GetDistance("Specify length", a);
            if (!left.Ok) return;
            z = x = y = left.Number;
            placed = centered ? a - new CadPoint(x / 2, y / 2, z / 2) : a;
        }
        else if (second.IsKeyword("Length"))
        {
            var len = await c.GetDistance("Specify length", a);
            if (!len.Ok) return;
            var width = await c.GetDistance("Specify width", a);
            if (!width.Ok) return;
            // Height is the only length that may be negative, which puts the solid below the base.
            var depth = await c.GetDistance("Specify height", a, null, "", false, true);
            if (!depth.Ok) return;
            x = len.Number; y = width.Number; z = depth.Number;
            placed = centered ? a - new CadPoint(x / 2, y / 2, z / 2) : a;
        }
        else
        {
            CadPoint b;
            if (!second.Ok) return;
            b = second.Point;
            if (centered) b = a + (b - a);

            // In centered mode the pick is mirrored through the center to get the opposite corner,
            // so the base spans from a - (b - a) to b. For a = (5,5) and b = (8,7), it runs from
            // (2,3) to (8,7).
            CadPoint cen0 = centered ? a - (b - a) : a; // the far corner
            x = Math.Abs(b.X - cen0.X); y = Math.Abs(b.Y - cen0.Y);
            placed = new CadPoint(Math.Min(cen0.X, b.X), Math.Min(cen0.Y, b.Y), cen0.Z);
            // A pick that differs in Z already gives the height, so no further prompt is needed.
            if (Math.Abs(b.Z - cen0.Z) > 1e-12)
                z = b.Z - cen0.Z; // the second pick already fixed the height
            else
            {
                // Otherwise the height is asked for along the Z axis.
                double bx = x, by = y; var baseCorner = placed;
                var height = await c.GetDistance("Specify height or [2Point]", b, null, "", false, true, false, hypo => Preview(wedge, baseCorner, bx, by, b, hypo), CadVector.UnitZ);
                if (!height.Ok) return;
                z = height.Number;
            }
            // A centered box with an entered height reaches the same height below the center as above it. The base drops
            // by z and the height doubles: a center at Z 10 with z 4 gives a base at Z 6 and a
            // height of 8.
            if (centered && Math.Abs(b.Z - cen0.Z) <= 1e-12) { placed = new CadPoint(placed.X, placed.Y, a.Z - z); z *= 2; }
        }
        // The Cube and Length options take the entered numbers as they come, so a zero or negative
        // length or width is caught here before any mesh is built.
        if (x <= 0 || y <= 0 || Math.Abs(z) <= 0) { c.Message("Value must be nonzero."); return; }
        // A negative height moves the base down by that amount, so the solid always gets a
        // positive z and its base at the lower face.
        if (z < 0) { placed += new CadPoint(0, 0, z); z = -z; } // a drag below the base is still a box
        var mesh = wedge ? CadMeshes.Wedge(placed, x, y, z) : CadMeshes.Box(placed, x, y, z);
        // The primitive is anchored at the center of the base face, not at its corner.
        AddSolid(c, mesh, null, CadPrimitives96.Make(wedge ? CadPrimitiveType.Wedge : CadPrimitiveType.Box, placed + new CadPoint(x / 2, y / 2, 0), CadVector.UnitZ, x, y, z));
    }

    // --------------- Moving objects in and out of paper space ---------------

    /// <summary>CHSPACE: move the selected objects between paper space and the model through a layout's
    /// viewport. A selection made in paper space goes into the model: turned by the viewport's twist, scaled
    /// by the inverse of its scale and shifted from the view center to the model point the viewport shows.
    /// A selection made in the model comes out onto the layout: shifted, scaled and turned back the other way.</summary>
    public static async Task ChangeSpace(CadCommandContext c)
    {
        // The viewport is the paper end of the model: objects move through its view center, its center,
        // its scale, and its twist angle.
        Guid? activeId = c.Document.ActiveLayoutId;
        // The active layout is used when there is one. Otherwise the first layout in tab order
        // that has a viewport is used.
        CadLayout layout = activeId.HasValue
            ? c.Document.Layouts.FirstOrDefault(l => l.Id == activeId.Value)
            : c.Document.Layouts.OrderBy(l => l.TabOrder).FirstOrDefault(l => l.Viewports.Count > 0);
        // Only a viewport that is on can carry objects across.
        CadPaperViewport view = layout?.Viewports.FirstOrDefault(v => v.On);
        if (view == null) { c.Message("CHSPACE needs a layout with a viewport."); return; }
        bool fromPaper = c.Editor.IsPaperSpace;
        IReadOnlyList<CadEntity> picked = await c.SelectRequired("Select objects");
        // The copies and the removal of the originals are made as one change.
        c.BeginChange();
        int copies = 0;
        foreach (CadEntity original in picked)
        {
            // The command works on a copy, and the originals are removed only after every copy has
            // been placed.
            CadEntity e = Geometry.Copy(original, true);
            if (fromPaper) // paper space into the model: the twist applied, scaled up, re-seated
            {
                // The order here is twist, then scale, then shift. The model-to-paper branch
                // undoes these steps in reverse with the opposite values, so a round trip puts an
                // object back where it started.
                if (view.TwistAngle != 0) Geometry.Rotate(e, view.Center, view.TwistAngle);
                // Paper sizes are divided by the viewport scale: at a scale of 0.5, 10 paper units
                // become 20 model units.
                Geometry.Scale(e, view.Center, 1 / view.Scale);
                Geometry.Translate(e, view.ViewCenter - view.Center);
                c.Document.Entities.Add(e);
            }
            else // the model onto the paper: back to paper size, about the viewport's center
            {
                CadPoint paperViewCenter = view.ViewCenter;
                // The model point the viewport shows moves onto the viewport's center on the
                // paper, and the scaling and turning that follow are both about that point.
                Geometry.Translate(e, view.Center - paperViewCenter);
                Geometry.Scale(e, view.Center, view.Scale);
                if (view.TwistAngle != 0) Geometry.Rotate(e, view.Center, -view.TwistAngle);
                layout.Entities.Add(e);
            }
            copies++;
        }
        c.Remove(picked);
        c.Message(fromPaper ? $"{copies} object(s) changed from PAPER space ({layout.Name}) to MODEL space." : $"{copies} object(s) changed from MODEL space to PAPER space ({layout.Name}).");
    }

    // --------------- Dimensions into constraints ---------------

    /// <summary>Turns associative dimensions into constraints. The measurement, under a fresh name, becomes
    /// the constraint, and the dimension's text shows that name.</summary>
    public static async Task ConstraintFromDimension(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> dims = await c.SelectRequired("Select associative dimensions to convert",
            e => e.Kind == EntityKind.Dimension && e.Constraint == null && e.Associations != null && e.Associations.Count > 0);
        int done = 0;
        foreach (CadEntity e in dims)
        {
            var fresh = Geometry.Copy(e, true);
            string letter = fresh.DimensionMode == CadDimensionMode.Radial ? "rad"
                          : fresh.DimensionMode == CadDimensionMode.Diameter ? "dia"
                          : fresh.DimensionMode == CadDimensionMode.Angular ? "ang" : "d";
            string name = CadConstraints.NextName(c.Document, letter);
            // Measure gives angles in radians and the constraint stores degrees, so π/2 becomes
            // 90.
            double measured = CadConstraints.Measure(fresh) * (fresh.DimensionMode == CadDimensionMode.Angular ? 57.29577951308232 : 1);
            fresh.Constraint = name + "=" + measured.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            fresh.Text = name + "=<>";
            if (fresh.ConstraintVertices == null)
            {
                CadEntity tracker = c.Find(fresh.Associations[0]);
                bool roundTrim = tracker?.Kind is EntityKind.Circle or EntityKind.Arc;
                // Circles and arcs are constrained through the single vertex index -1. Other
                // entities use their vertices 0 and 1.
                fresh.ConstraintVertices = roundTrim ? new List<int> { -1 } : new List<int> { 0, 1 };
                // With only one associated entity, it is listed twice so that each of the two
                // vertex indices has an entry to refer to.
                if (fresh.Associations.Count == 1 && fresh.ConstraintVertices.Count == 2)
                    fresh.Associations = new List<Guid> { fresh.Associations[0], fresh.Associations[0] };
            }
            // Only replacements that succeed count towards the reported total.
            if (c.Replace(e, fresh)) done++;
        }
        c.Message($"{done} dimension(s) converted to constraints.");
    }

    /// <summary>
    /// VERTEX EDIT: change a spline's control points, one option at a time, until eXit.
    ///
    /// Move: move the control point nearest a pick.
    /// Weight: give the control point nearest a pick a new weight.
    /// Add, Delete: rebuild the spline through evenly spaced points along it, with one control point more
    /// or less; it keeps at least degree + 1 control points.
    /// Elevate: rebuild the spline at a new order.
    /// </summary>
    public static async Task VertexEdit(CadCommandContext c, CadEntity target)
    {
        while (true)
        {
            // The entity is looked up again on every pass, so each option works on the entity as
            // it now stands in the document after the last change.
            target = c.Find(target.Id);

            var controls = target.Points.ToList();
            int degree = CadCurves.SplineDegree(target);
            var weights = target.Weights?.ToList();

            var pick = await c.GetKeyword("Enter a vertex editing option", "Add Delete Elevate Move Weight eXit", "eXit");
            // Cancel, Enter, or anything other than a keyword ends the loop, the same as eXit.
            if (pick.Status != CadInputStatus.Keyword || pick.IsKeyword("eXit")) break;
            switch (pick.Text)
            {
                case "Move":
                    {
                        var hit = await c.GetPoint("Specify control point to move");
                        if (!hit.Ok) break;
                        int n = Nearest(controls, hit.Point);
                        var to = await c.GetPoint("Specify new location", controls[n]);
                        if (!to.Ok) break;
                        controls[n] = to.Point;
                        c.Modify(target, new SplineControlEdit { controls = controls }.ApplyControls);
                    }
                    break;
                case "Weight":
                    {
                        var hit = await c.GetPoint("Specify control point");
                        if (!hit.Ok) break;
                        int n = Nearest(controls, hit.Point);
                        var value = await c.GetReal("Enter new weight", weights?[n] ?? 1);
                        if (!value.Ok) break;
                        // Weights are created only when first needed. Every control point starts
                        // at 1, and only the picked one changes.
                        if (weights == null) weights = controls.Select(_ => 1.0).ToList();
                        weights[n] = value.Number;
                        c.Modify(target, new SplineControlEdit { weights = weights }.ApplyWeights);
                    }
                    break;
                case "Add":
                case "Delete":
                    {
                        var samples = CadCurves.SplinePath(target, 8);
                        int size = controls.Count + (pick.IsKeyword("Add") ? 1 : -1);
                        // A spline needs at least degree + 1 control points, so a cubic cannot
                        // drop below 4.
                        if (size < degree + 1) { c.Message("The spline cannot have fewer control points."); break; }
                        // The new points are spread evenly over the sampled path from 0 to 1. With
                        // size 5 they sit at 0, 0.25, 0.5, 0.75 and 1.
                        var through = Enumerable.Range(0, size).Select(i => CadCurves.PathPoint(samples, i / (double)(size - 1))).ToList();
                        var rebuilt = CadCurves.SplineThrough(through, false, degree);
                        c.Modify(target, e => { e.Points = rebuilt.Points; e.Knots = rebuilt.Knots; e.Degree = rebuilt.Degree; e.Weights = rebuilt.Weights; e.FitPoints = null; return true; });
                    }
                    break;
                case "Elevate":
                    {
                        // Order is degree + 1, so the smallest accepted order, degree + 2, raises
                        // the degree by one.
                        var more = await c.GetInteger("Enter new order", degree + 2, min: degree + 2, max: 26);
                        if (more.Ok)
                        {
                            var samples = CadCurves.SplinePath(target, 16);
                            // The new spline gets at least one more control point than before, and
                            // never fewer than its order.
                            int size = Math.Max(controls.Count + 1, more.Integer);
                            var through = Enumerable.Range(0, size).Select(i => CadCurves.PathPoint(samples, i / (double)(size - 1))).ToList();
                            // The rebuild takes a degree, which is the entered order minus 1.
                            var rebuilt = CadCurves.SplineThrough(through, false, more.Integer - 1);
                            c.Modify(target, e => { e.Points = rebuilt.Points; e.Knots = rebuilt.Knots; e.Degree = rebuilt.Degree; e.Weights = rebuilt.Weights; e.FitPoints = null; return true; });
                        }
                    }
                    break;
            }
        }
    }
}
