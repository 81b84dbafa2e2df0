/*
 * Registers the dimension, centre-mark and tolerance commands and holds the helpers they share.
 * NewDimension builds an entity carrying the current dimension style, the current properties and
 * an optional DIMLAYER. PickedArc reduces a circle, an arc or a polyline arc segment to a centre,
 * a radius and a counter-clockwise sweep. PlaceDimension runs the placement loop, which previews
 * the dimension at the cursor and handles text and angle keywords before adding it. Several
 * commands are inline lambdas that edit selected dimensions in place through Modify and report how
 * many changed.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Only rotated and aligned dimensions count as linear; DIMJOGLINE relies on this because it
    /// treats the first two definition points as the measured segment.
    /// </summary>
    private static bool IsLinearDimension(CadEntity e) => e.Kind == EntityKind.Dimension && e.DimensionMode is CadDimensionMode.Rotated or CadDimensionMode.Aligned;

    /// <summary>
    /// Any dimension other than a centre mark or centre line; DIMREASSOC uses this to choose
    /// dimensions whose text can be reset.
    /// </summary>
    private static bool IsDimension(CadEntity e) => e.Kind == EntityKind.Dimension && e.DimensionMode is not (CadDimensionMode.CenterMark or CadDimensionMode.CenterLine);

    /// <summary>
    /// A polyline qualifies only when it has at least one arc segment.
    /// </summary>
    private static bool IsArcLike(CadEntity e) => e.Kind is EntityKind.Circle or EntityKind.Arc || (e.Kind == EntityKind.Polyline && CadCurves.HasArcs(e));

    private static CadEntity NewDimension(CadCommandContext c, CadDimensionMode mode, params CadPoint[] points)
    {
        // The last point doubles as the centre, so a single-point dimension such as a centre mark
        // is centred on it; with no points the centre stays default.
        var dim = new CadEntity { Kind = EntityKind.Dimension, DimensionMode = mode, Points = new List<CadPoint>(points), Center = points.Length == 0 ? default : points[^1] };
        CadDimStyles.Apply(c.Document, dim);
        c.Editor.ApplyCurrentProperties(dim);
        // DIMLAYER is assigned after ApplyCurrentProperties, so a valid value overrides the layer
        // that call sets; ".", an empty value or a name no layer has (compared case-insensitively)
        // leaves it unchanged.
        string layer = c.Variables.Get("DIMLAYER");
        if (layer is not ("." or "") && c.Document.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
            dim.Layer = layer;
        return dim;
    }

    private static (CadPoint Center, double Radius, double Start, double Sweep, bool FullCircle)? PickedArc(CadEntity e, CadPoint pick)
    {
        // A circle is a full turn starting at angle 0, flagged FullCircle so callers can tell it
        // from an arc.
        if (e.Kind == EntityKind.Circle) return (e.Center, Math.Abs(e.Radius), 0, FullTurn, true);
        if (e.Kind == EntityKind.Arc) return (e.Center, Math.Abs(e.Radius), e.StartAngle, CadCurves.ArcSweep(e), false);
        if (e.Kind != EntityKind.Polyline) return null;
        // The arc segment chosen is the one whose circle passes closest to the pick, measured as
        // |distance from pick to centre − radius|; the nullable cast makes FirstOrDefault return
        // null when there is no arc segment.
        var found = CadCurveOps.Pieces(e).Where(p => p.IsArc).OrderBy(p => Math.Abs(Geometry.Distance(p.Center, pick) - p.Radius)).Cast<CadCurvePiece?>().FirstOrDefault();
        if (found is not { } selected) return null;
        // A clockwise segment becomes a counter-clockwise one over the same span: start 1.0 with
        // sweep -0.5 becomes start 0.5 with sweep 0.5.
        double start = selected.Sweep >= 0 ? selected.StartAngle : selected.StartAngle + selected.Sweep;
        return (selected.Center, selected.Radius, start, Math.Abs(selected.Sweep), false);
    }

    private static async Task<bool> PlaceDimension(CadCommandContext c, CadEntity d, string prompt,
        Action<CadEntity, CadPoint> place, string extraKeywords = "", Func<string, CadEntity, Task<bool>>? onKeyword = null)
    {
        while (true)
        {
            // The preview places a clone at the cursor, so d itself changes only when a point is
            // finally picked; the caller's extra keywords follow Mtext, Text and Angle.
            var r = await c.GetPoint(prompt, default, ("Mtext Text Angle " + extraKeywords).Trim(),
                preview: cursor =>
                {
                    var picked = Geometry.Clone(d);
                    place(picked, cursor);
                    return new[] { picked };
                });
            if (r.IsKeyword("Mtext"))
            {
                // The editor route needs a text host and at least one definition point for the
                // averaged location; without them Mtext falls through to the plain text prompt
                // below.
                if (c.Editor.TextHost is { } mtextHost && d.Points.Count > 0)
                {
                    var seed = CadAnnotationGraphics.Label(c.Document, ClearText56(Geometry.Clone(d)), null);
                    var location = new CadPoint(d.Points.Average(p => p.X), d.Points.Average(p => p.Y), 0);
                    var dimensionValues = CadDimStyles.Resolve(c.Document, d);
                    // Empty text is sent as "<>", and an edited result of just "<>" is stored back
                    // as empty so the label keeps following the measurement; a cancelled edit
                    // returns to the point prompt.
                    var result = mtextHost.EditText56(new CadTextEditRequest56(CadTextEditKind56.Dimension, d.Text.Length == 0 ? "<>" : d.Text,
                        d.Height > 0 ? d.Height : dimensionValues.TextHeight, d.TextStyle ?? "Standard", location, 0, 4, 0, null, null, seed));
                    if (result is null) continue;
                    d.Text = result.Value.Contents.Trim() == "<>" ? "" : result.Value.Contents;
                    continue;
                }
            }
            if (r.IsKeyword("Mtext") || r.IsKeyword("Text"))
            {
                var text = await c.GetString($"Enter dimension text <{CadAnnotationGraphics.Label(c.Document, d)}>", null, true);
                if (text.Ok)
                {
                    // Pressing Enter after TEXT accepts the generated value —
                    // a blank return must not erase the automatic measurement.
                    if (text.Text.Length > 0) d.Text = text.Text;
                    continue;
                }
                continue;
            }
            if (r.IsKeyword("Angle"))
            {
                var angle = await c.GetAngle("Specify angle of dimension text");
                // A zero angle is stored as 1e-12, so the stored rotation is never exactly zero
                // even when 0 is entered.
                if (angle.Ok) d.DimensionTextRotation = angle.Number == 0 ? 1e-12 : angle.Number;
                continue;
            }
            // Keywords other than the built-in three go to the caller's handler; when it returns
            // false, placement ends without adding the dimension.
            if (r.Status == CadInputStatus.Keyword && onKeyword is not null)
            {
                if (!await onKeyword(r.Text, d)) return false;
                continue;
            }
            // Any other non-point result, such as cancel, ends without adding; otherwise c.Add
            // decides whether the text message is shown and true returned.
            if (!r.Ok) return false;
            place(d, r.Point);
            if (c.Add(d))
            {
                c.Message("Dimension text = " + CadAnnotationGraphics.Label(c.Document, d));
                return true;
            }
            return false;
        }
    }

    // ---- dimension commands ------------------------------------------------

    private static void RegisterDimensions(CadCommandRegistry r)
    {
        r.Add("DIMRADIUS", c => RadialDimension(c, CadDimensionMode.Radial));
        r.Add("DIMDIAMETER", c => RadialDimension(c, CadDimensionMode.Diameter));
        r.Add("DIMJOGGED", DimJogged);
        r.Alias("JOG", "DIMJOGGED");
        r.Add("DIMANGULAR", DimAngular);
        r.Add("DIMARC", DimArc);
        r.Add("DIMORDINATE", DimOrdinate);
        r.Add("DIMCENTER", async c =>
        {
            var r = await c.GetSingleSelection("Select arc or circle", edge: e => IsArcLike(e));
            if (!r.Ok) return;
            var arc = PickedArc(r.SelectedEntity!, r.Point);
            if (arc is null) { c.Message("Nothing suitable to centre dimension."); return; }
            // This creates a center mark at the centre of the picked arc or circle.
            c.Add(NewDimension(c, CadDimensionMode.CenterMark, arc.Value.Center));
        });
        r.Add("DIMCENTER", CenterMarkAsync);
        // The angle fixes the dimension line direction: 0 for horizontal, π/2 for vertical.
        r.Add("DIMHORIZONTAL", c => FixedLinear(c, 0));
        r.Add("DIMVERTICAL", c => FixedLinear(c, Math.PI / 2));
        r.Add("DIMROTATED", async c =>
        {
            var a = await c.GetPoint("Specify first extension line origin");
            if (!a.Ok) return;
            var b = await c.GetPoint("Specify second extension line origin", a.Point);
            if (!b.Ok) return;
            var rotation = await c.GetAngle("Specify dimension line angle");
            if (!rotation.Ok) return;
            var dim = NewDimension(c, CadDimensionMode.Rotated, a.Point, b.Point);
            dim.DimensionAngle = rotation.Number;
            // The extension origins and the angle typed earlier stay fixed while the third point
            // and the centre follow the cursor.
            await PlaceDimension(c, dim, "Specify dimension line location",
                (e, cursor) => { e.Points = [a.Point, b.Point, cursor]; e.Center = cursor; });
        });
        r.Add("DIMBASELINE", c => BaselineContinue(c, true));
        r.Alias("DIMBASE", "DIMBASELINE");
        r.Add("DIMCONTINUE", c => BaselineContinue(c, false));
        r.Alias("DIMCONT", "DIMCONTINUE");

        r.Add("QDIM", QuickDimension);
        r.Add("DIM", SmartDimension);
        r.Add("DIMEDIT", DimEdit);
        r.Alias("DIMED", "DIMEDIT");
        r.Add("DIMTEDIT", DimTextEdit);
        r.Alias("DIMTED", "DIMTEDIT");
        r.Add("DIMSPACE", DimSpace);
        r.Add("DIMBREAK", DimBreak);
        r.Add("DIMJOGLINE", async c =>
        {
            var r = await c.GetSingleSelection("Select dimension", e => IsLinearDimension(e));
            if (!r.Ok) return;
            var dim = r.SelectedEntity!;
            // Picking within 3 view-scaled units of an existing jog removes it; otherwise a jog is
            // placed 6 view units along the dimension from the nearest point.
            // The view unit is the pick tolerance, which the view keeps in drawing units.
            var viewScale = c.Editor.PickTolerance;
            if (dim.DimensionJog != null && dim.DimensionJog.Value.DistanceTo(r.Point) <= 3 * viewScale)
            { dim.DimensionJog = null; c.Message("Jog removed."); return; }
            // The nearest point on the segment between the first two definition points is moved
            // along the measuring direction, with a 1e-12 floor so coincident points cause no
            // division by zero; with a pick tolerance of 0.5 the jog sits 3 units along, and a
            // pick within 1.5 units removes it.
            var on = CadCurves.ClosestPoint(new CadEntity { Kind = EntityKind.Line, Points = [dim.Points[0], dim.Points[1]] }, r.Point);
            // A rotated dimension measures along its angle, an aligned one along its two points.
            var along = dim.DimensionMode == CadDimensionMode.Rotated ? CadTextLayout.Unit(dim.DimensionAngle) : dim.Points[1] - dim.Points[0];
            dim.DimensionJog = on + along * (viewScale * 6 / Math.Max(along.Length3D, 1e-12));
            c.Message("Jog added.");
        });
        r.Add("DIMINSPECT", DimInspect);
        r.Add("DIMJOGLINE", DimJogAsync);
        r.Add("DIMOVERRIDE", DimOverride);
        r.Alias("DOV", "DIMOVERRIDE");
        r.Add("-DIMSTYLE", DimStyleCommand);
        r.Add("DIMSTYLE", DimStyleCommand);
        r.Alias("DST", "DIMSTYLE");
        r.Alias("DIMSTY", "DIMSTYLE");
        r.Alias("D", "DIMSTYLE");
        r.Add("DIMDISASSOCIATE", async c =>
        {
            var sel = await c.SelectRequired("Select objects", e => e.Kind == EntityKind.Dimension);
            // Only dimensions that still have associations are passed on, so the count covers just
            // those actually changed.
            int count = c.Modify(sel.Where(e => e.Associations is not null), e =>
            {
                e.Associations = null;
                return true;
            });
            c.Message($"{count} disassociated.");
        });
        r.Alias("DDA", "DIMDISASSOCIATE");
        r.Add("DIMUPDATE", async c =>
        {
            var sel = await c.SelectRequired("Select objects", e => e.Kind is EntityKind.Dimension or EntityKind.Leader);
            int count = c.Modify(sel, e =>
            {
                // Reapplies the current style to each selected dimension or leader; the message
                // names that style.
                CadDimStyles.Apply(c.Document, e);
                return true;
            });
            c.Message($"{count} updated to dimension style {CadDimStyles.CurrentName(c.Document)}.");
        });
        r.Alias("-DIMUPDATE", "DIMUPDATE");
        r.Add("DIMREGEN", c => c.Editor.RaiseUiAction("REGEN"));
        r.Add("DIMREASSOCIATE", DimReassociate);
        r.Alias("DRE", "DIMREASSOCIATE");
        r.Add("DIMREASSOC", async c =>
        {
            var sel = await c.SelectRequired("Select objects", IsDimension);
            // Clearing a non-empty text override makes the label fall back to the measured value;
            // dimensions with no override are neither touched nor counted.
            int count = c.Modify(sel.Where(e => e.Text.Length > 0), e =>
            {
                e.Text = "";
                return true;
            });
            c.Message($"{count} dimension text(s) restored to the measured value.");
        });
        r.Add("CENTERMARK", CenterMark);
        r.Alias("CM", "CENTERMARK");
        r.Add("CENTERLINE", CenterLine);
        r.Alias("CL", "CENTERLINE");
        r.Add("CENTERRESET", async c =>
        {
            var sel = await c.SelectRequired("Select center marks or centerlines to reset",
                e => e.Kind == EntityKind.Dimension && e.DimensionMode is CadDimensionMode.CenterMark or CadDimensionMode.CenterLine);
            int count = c.Modify(sel, e =>
            {
                ReassociateCenter(c, e);
                // Centre marks lose any rotation after reassociation, while centre lines keep
                // theirs.
                e.Rotation = e.DimensionMode == CadDimensionMode.CenterMark ? 0 : e.Rotation;
                return true;
            });
            c.Message($"{count} reset.");
        });
        r.Add("CENTERDISASSOCIATE", async c =>
        {
            var sel = await c.SelectRequired("Select center marks or centerlines",
                e => e.Kind == EntityKind.Dimension && e.DimensionMode is CadDimensionMode.CenterMark or CadDimensionMode.CenterLine);
            int count = c.Modify(sel.Where(e => e.Associations is not null), e =>
            {
                e.Associations = null;
                return true;
            });
            c.Message($"{count} disassociated.");
        });
        r.Add("CENTERREASSOCIATE", async c =>
        {
            var center = await c.GetPoint("Specify center point to associate");
            if (!center.Ok) return;
            var selection = await c.SelectRequired("Select center mark or centerline",
                e => e.Kind == EntityKind.Dimension && e.DimensionMode is CadDimensionMode.CenterMark or CadDimensionMode.CenterLine);
            // Only the first selected object is moved onto the point.
            Associate(center.Point, selection[0]);
            c.Message("Center reassociated.");
        });
        r.Add("CENTERREASSOCIATE", CenterReassociateAsync);
        r.Add("TOLERANCE", ToleranceFrame);
        r.Alias("TOL", "TOLERANCE");
    }

    /// <summary>Moves a centre mark or centre line so that its centre lies on the point, keeping its size.</summary>
    private static void Associate(CadPoint center, CadEntity mark)
    {
        // The reference is the first definition point, or the centre when there is none; every
        // point and the centre shift alike, so a mark whose first point is (2,3) associated to
        // (5,5) moves by (3,2).
        var shift = center - (mark.Points.Count > 0 ? mark.Points[0] : mark.Center);
        mark.Points = [.. mark.Points.Select(point => point + shift)];
        mark.Center += shift;
    }
}
