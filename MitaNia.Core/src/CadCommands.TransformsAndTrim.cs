/*
 * Runs the interactive editing commands: a polyline vertex editor, move, copy, rotate, scale,
 * mirror, offset, erase and explode, and trim and extend. The transform commands gather a
 * selection and their points, angles or distances, draw previews from transformed copies built by
 * Transformed, and commit through ApplyTransform. ApplyTransform keeps only objects still in the
 * space and editable, transforms and validates each one against its source, and then either adds
 * the copies or swaps the results in place. Trim and extend keep a per-run stack of whole-space
 * snapshots for their Undo option. Offset and trim write their choices back to OFFSETDIST,
 * OFFSETERASE, OFFSETLAYER and TRIMEXTENDMODE, so the next run starts from them.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace MitaNia.Core;

/// <summary>Editing and construction commands.</summary>
public static partial class CadCommands
{
    /// <summary>
    /// Runs a keyword loop over one polyline's vertices with a marked index. Each pass fetches the
    /// entity again by Id so that edits made through Modify are seen. The loop ends on eXit, on any
    /// non-keyword input, when the polyline is gone or has no points, and after Break.
    /// </summary>
    private static async Task EditVertices(CadCommandContext c, CadEntity polyline)
    {
        int index = 0;
        while (true)
        {
            var p = c.Find(polyline.Id);
            if (p is null || p.Points.Count == 0) break;
            // Keeps the marker valid after the vertex count changes; for example, index 5 on a
            // four-point list becomes 3.
            index = Math.Clamp(index, 0, p.Points.Count - 1);
            CadPoint marker = p.Points[index];
            CadInputResult r = await c.GetKeyword("Enter a vertex editing option", "Next Previous Break Insert Move Regen Straighten Tangent Width eXit", "N", false);
            if (r.Status != CadInputStatus.Keyword || r.IsKeyword("eXit")) break;
            switch (r.Text)
            {
                case "Next": index = (index + 1) % p.Points.Count; break;
                // Adding Count before the modulo wraps backwards: with 4 points, Previous from 0
                // gives (0 - 1 + 4) % 4 = 3.
                case "Previous": index = (index - 1 + p.Points.Count) % p.Points.Count; break;
                case "Move":
                    {
                        CadInputResult to = await c.GetPoint("Specify new location for marked vertex", marker);
                        if (to.Ok)
                        {
                            // The index is copied into a local so the edit lambda uses the vertex
                            // that was marked when the point was asked for.
                            int captured = index;
                            c.Modify([p], entity =>
                            {
                                var list = entity.Points.ToList();
                                list[captured] = to.Point;
                                entity.Points = list;
                                return true;
                            });
                        }
                        break;
                    }
                case "Insert":
                    {
                        CadInputResult at = await c.GetPoint("Specify location for new vertex", marker);
                        if (at.Ok)
                        {
                            int captured = index;
                            c.Modify([p], entity =>
                            {
                                var list = entity.Points.ToList();
                                // The new vertex goes after the marked one, and the index++ below
                                // moves the marker onto it.
                                list.Insert(captured + 1, at.Point);
                                entity.Points = list;
                                return true;
                            });
                            index++;
                        }
                        break;
                    }
                case "Straighten":
                    {
                        int captured = index;
                        c.Modify([p], entity =>
                        {
                            // Only interior vertices can be straightened. On an open polyline the
                            // first and last vertex are refused; on a closed one only index 0 is.
                            // Returning false leaves the entity unchanged.
                            if (captured <= 0 || captured >= entity.Points.Count - (entity.Closed ? 0 : 1)) return false;
                            var list = entity.Points.ToList();
                            double z = list[captured].Z;
                            // The vertex is replaced by the midpoint of the curve points one unit
                            // before and after it, keeping its own Z. For example, a vertex at
                            // distance 10 uses the points at 9 and 11, with both distances clamped
                            // to the curve's length range.
                            double distance = CadCurves.DistanceAt(entity, list[captured]);
                            CadCurves.TryPointAt(entity, Math.Max(0d, distance - 1d), out CadPoint p0, out _);
                            CadCurves.TryPointAt(entity, Math.Min(CadCurves.Length(entity), distance + 1d), out CadPoint p1, out _);
                            list[captured] = new CadPoint(p0.X + (p1.X - p0.X) * .5, p0.Y + (p1.Y - p0.Y) * .5, z);
                            entity.Points = list;
                            return true;
                        });
                        break;
                    }
                case "Break":
                    {
                        // The polyline is split at the marker's distance along it. The first piece
                        // replaces the polyline and the rest are added, and the editor returns
                        // because the original entity no longer exists.
                        var pieces = CadCurveOps.SplitAt(p, [CadCurves.DistanceAt(p, marker)]);
                        if (pieces.Count >= 2) { c.Replace(p, pieces[0]); c.AddRange(pieces.Skip(1), false); }
                        return;
                    }
                case "Width":
                    c.Message("Per-vertex widths are written as the polyline global width; use PEDIT Width.");
                    break;
                case "Tangent":
                    await c.GetAngle("Specify direction of vertex tangent", marker);
                    break;
                case "Regen":
                    c.Ui("REGEN");
                    break;
            }
        }
    }
}
/// <summary>Selection, transform, erase and edit command registrations.</summary>
public static partial class CadCommands
{
    /// <summary>
    /// Maps the modify command names to their handlers.
    /// </summary>
    private static void RegisterModify47(CadCommandRegistry r)
    {
        r.Add("MOVE", c => EditDisplacement(c, false));
        r.Add("COPY", c => EditDisplacement(c, true));
        r.Add("ROTATE", RotateObjects);
        r.Add("SCALE", Scale47);
        r.Add("MIRROR", Mirror47);
        r.Add("GRIPEDIT", GripEdit);
        r.Add("OFFSET", Offset47);
        r.Add("ERASE", async c =>
        {
            // When array items are selected and there is no ordinary selection, those items are
            // erased and no selection prompt is shown.
            if (c.Editor.ArrayItemSelection.Count > 0 && c.Editor.Selection.Count == 0)
            {
                EraseArrayItems56(c);
                return;
            }
            var selected = await c.SelectRequired("Select objects");
            int count = c.Remove(Current(c, selected));
            c.Message($"{count} object(s) erased.");
        });
        r.Add("EXPLODE", Explode47);
    }
    /// <summary>
    /// Keeps, in input order, the objects that are still in the current space (compared by
    /// reference) and are editable. Objects removed since they were selected drop out here.
    /// </summary>
    private static List<CadEntity> Current(CadCommandContext c, IEnumerable<CadEntity> objects)
    {
        var present = new HashSet<CadEntity>(c.Space, ReferenceEqualityComparer.Instance);
        return objects.Where(o => present.Contains(o) && c.IsEditable(o)).ToList();
    }
    /// <summary>
    /// Transforms a clone of each object (newObjects) or a copy of it, and validates each result
    /// against its source. The first object that throws one of the two caught exception types, or
    /// fails validation, makes the whole batch return null, so a partial result is never applied.
    /// report = false silences the messages for previews.
    /// </summary>
    private static List<CadEntity>? Transformed(CadCommandContext c, IReadOnlyList<CadEntity> objects, Func<CadEntity, CadEntity> transform, bool newObjects, bool report = true)
    {
        var results = new List<CadEntity>(objects.Count);
        foreach (var source in objects)
        {
            var item = newObjects ? Geometry.Clone(source) : Geometry.Copy(source, true);
            try { item = transform(item); }
            catch (Exception exception) when (exception is CadArcTransformPrecisionException or ArgumentException)
            {
                if (report) c.Message(exception.Message);
                return null;
            }
            if (!CadEditor.TryValidateTransform(source, item, out var validation))
            {
                if (report) c.Message(validation);
                return null;
            }
            results.Add(item);
        }
        return results;
    }
    /// <summary>
    /// Commits a transform. With copy, the new objects are relinked to their sources, given the
    /// sources' xdata when the document has any, and added; null is returned if nothing was added.
    /// Without copy, TransformInPlace gets the originals and results in matching order, and the
    /// originals list is returned on success.
    /// </summary>
    private static List<CadEntity>? ApplyTransform(CadCommandContext c, IReadOnlyList<CadEntity> objects, Func<CadEntity, CadEntity> transform, bool copy)
    {
        var current = Current(c, objects);
        if (current.Count == 0) { c.Message("There are no editable objects for this operation."); return null; }
        var results = Transformed(c, current, transform, copy);
        if (results is null) return null;
        if (copy)
        {
            RelinkCopies(current, results);
            if (results.Count > 0 && CadXData.Any(c.Document))
            {
                // A change is begun before the xdata copy writes to the document.
                c.BeginChange();
                CadXData.CopyAll(c.Document, current, results);
            }
            return c.AddRange(results, false) != 0 ? results : null;
        }
        return c.TransformInPlace(current, results) ? current : null;
    }
    /// <summary>
    /// Up to MostObjectsPreviewed92 selected objects, the preview shows the real transformed
    /// copies. Larger selections preview only one transformed box around them all. The count is
    /// taken before non-current objects are filtered out.
    /// </summary>
    private static IEnumerable<CadEntity> PreviewOf(CadCommandContext c, IReadOnlyList<CadEntity> objects, Func<CadEntity, CadEntity> transform)
    {
        if (objects.Count <= MostObjectsPreviewed92) return Transformed(c, Current(c, objects), transform, true, false) ?? [];
        return Outline92(objects, transform);
    }
    private static IEnumerable<CadEntity> Outline92(IReadOnlyList<CadEntity> objects, Func<CadEntity, CadEntity> transform)
    {
        // The cached bounds are reused only while the same list instance is passed, as happens
        // across mouse moves in one prompt. A different list with the same contents is recomputed.
        if (_outlined92 is not { } outlined || !ReferenceEquals(outlined.Item1, objects))
        {
            // Unions each object's bounds, using native extents for native objects and skipping
            // empty bounds; for example, (0,0)-(2,1) and (1,-1)-(3,0) give (0,-1)-(3,1).
            outlined = (objects, objects.Select(o => o.Native is CadNativeObject native ? CadNativeExtents.Bounds(native) : Geometry.Bounds([o])).Where(b => !b.IsEmpty)
                .Aggregate(CadBounds.Empty, (total, b) => total.IsEmpty ? b : new CadBounds(Math.Min(total.MinX, b.MinX), Math.Min(total.MinY, b.MinY), Math.Max(total.MaxX, b.MaxX), Math.Max(total.MaxY, b.MaxY))));
            _outlined92 = outlined;
        }
        var bounds = outlined.Item2;
        if (bounds.IsEmpty) return [];
        var box = new CadEntity { Kind = EntityKind.Polyline, Closed = true };
        box.Points = [new(bounds.MinX, bounds.MinY), new(bounds.MaxX, bounds.MinY), new(bounds.MaxX, bounds.MaxY), new(bounds.MinX, bounds.MaxY)];
        // A transform that fails on the box gives an empty preview instead of an error.
        try { return [transform(box)]; }
        catch (Exception exception) when (exception is CadArcTransformPrecisionException or ArgumentException) { return []; }
    }
    /// <summary>
    /// Asks for a base point and a second point, with a live preview, and moves or copies by their
    /// difference; for example, start (1,2) and end (4,6) give a displacement of (3,4).
    /// </summary>
    private static async Task MoveCopy47(CadCommandContext c, bool copy)
    {
        var objects = await c.SelectRequired("Select objects");
        CadInputResult start = await c.GetPoint("Specify base point or displacement");
        if (!start.Ok) return;
        CadInputResult end = await c.GetPoint("Specify second point", start.Point, "", false, m =>
        {
            var result = Transformed(c, Current(c, objects), e => Geometry.Translate(e, m - start.Point), copy, false);
            // Preview copies get an empty Id, so they carry no drawing object's Id.
            return result is null ? [] : result.Select(e => Geometry.Copy(e, false, copy => copy.Id = Guid.Empty));
        });
        if (!end.Ok) return;
        CadPoint delta = end.Point - start.Point;
        ApplyTransform(c, objects, e => Geometry.Translate(e, delta), copy);
    }
    private static async Task Rotate47(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects");
        CadInputResult center = await c.GetPoint("Specify base point");
        if (!center.Ok) return;
        // With the Reference option, the rotation is the new angle minus the reference angle; for
        // example, a reference of 30 and a new angle of 90 rotate by 60 in GetAngle's units.
        CadInputResult full = await c.GetAngle("Specify rotation angle", center.Point, null, "Reference", false);
        double angle;
        if (full.IsKeyword("Reference"))
        {
            CadInputResult from = await c.GetAngle("Specify reference angle", center.Point);
            CadInputResult to = await c.GetAngle("Specify new angle", center.Point);
            if (!from.Ok || !to.Ok) return;
            angle = to.Angle - from.Angle;
        }
        else if (!full.Ok) return;
        else angle = full.Angle;
        CadInputResult keep = await c.GetKeyword("Keep original objects?", "Yes No", "No", false);
        if (keep.Status != CadInputStatus.Keyword) return;
        // Answering Yes to keeping the originals makes the rotation apply to copies.
        ApplyTransform(c, objects, e => Geometry.Rotate(e, center.Point, angle), keep.IsKeyword("Yes"));
    }
    private static async Task Scale47(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects");
        CadInputResult center = await c.GetPoint("Specify base point");
        if (!center.Ok) return;
        // The factor comes either from a typed value or from new length divided by reference
        // length; for example, a reference of 4 and a new length of 10 scale by 2.5. A factor or
        // reference length of zero or less ends the command without a change.
        CadInputResult reference = await c.GetDistance("Specify scale factor or", center.Point, null, "Reference");
        double factor;
        if (reference.IsKeyword("Reference"))
        {
            CadInputResult from = await c.GetDistance("Specify reference length");
            CadInputResult to = await c.GetDistance("Specify new length");
            if (!from.Ok || !to.Ok || from.Distance <= 0d) return;
            factor = to.Distance / from.Distance;
        }
        else if (!reference.Ok || reference.Value <= 0d) return;
        else factor = reference.Value;
        CadInputResult copy = await c.GetKeyword("Keep original objects?", "Yes No", "No", false);
        if (copy.Status != CadInputStatus.Keyword) return;
        ApplyTransform(c, objects, e => Geometry.Scale(e, center.Point, factor), copy.IsKeyword("Yes"));
    }
    /// <summary>
    /// When MIRRTEXT is off, plain text (Text kind with no TextKind) is not reflected. Only the
    /// centre of its layout box is reflected across the line a-b, and the text is moved there so it
    /// keeps its reading direction. Points a and b must differ, because length is divided by.
    /// </summary>
    private static CadEntity MirrorEntity(CadEntity entity, CadPoint a, CadPoint b, bool mirrorText)
    {
        if (entity.Kind != EntityKind.Text || mirrorText || entity.TextKind is not null) return Geometry.Mirror(entity, a, b);
        var box = CadTextLayout.Box(entity, true);
        // The box centre is in the text's local frame, so it is rotated by the box angle and added
        // to the insertion point.
        CadPoint center = box.Insert + CadTextLayout.Rotate(new((box.Left + box.Right) / 2d, (box.Bottom + box.Top) / 2d), box.Angle);
        CadPoint axis = b - a; double length = axis.X * axis.X + axis.Y * axis.Y;
        CadPoint source = center - a; double unit = (source.X * axis.X + source.Y * axis.Y) / length;
        // This reflects the centre across the line: the point becomes a + 2·t·axis − source, where
        // t is the projection parameter. For a = (0,0), b = (1,0) and centre (2,3), t = 2 and the
        // result is (2,−3).
        CadPoint mirrored = new(a.X + axis.X * 2 * unit - source.X, a.Y + axis.Y * 2 * unit - source.Y, center.Z);
        return Geometry.Translate(entity, mirrored - center);
    }
    private static async Task Mirror47(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects");
        bool mirrorText = c.Variables.GetFlag("MIRRTEXT");
        CadInputResult firstResult = await c.GetPoint("Specify first point of mirror line");
        if (!firstResult.Ok) return;
        CadPoint a = firstResult.Point;
        CadPoint b;
        // The second point is asked for again until it differs from the first and a trial mirror
        // of every object succeeds. After a failure, LastPoint goes back to a so the next prompt
        // starts from the first point.
        while (true)
        {
            CadInputResult secondResult = await c.GetPoint("Specify second point of mirror line", a, "", false, m =>
            {
                if (Geometry.Distance(m, a) <= 0d) return [];
                var result = Transformed(c, Current(c, objects), e => MirrorEntity(e, a, m, mirrorText), true, false);
                return result is null ? [] : result.Select(e => Geometry.Copy(e, false, copy => copy.Id = Guid.Empty));
            });
            if (!secondResult.Ok) return;
            if (Geometry.Distance(secondResult.Point, a) <= 0d)
            {
                c.Message("The mirror line needs two distinct points.");
                continue;
            }
            b = secondResult.Point;
            if (Transformed(c, Current(c, objects), e => MirrorEntity(e, a, b, mirrorText), true) is not null) break;
            c.LastPoint = a;
        }
        CadInputResult keep = await c.GetKeyword("Erase source objects?", "Yes No", "No", false);
        if (keep.Status != CadInputStatus.Keyword) return;
        // The question asks about erasing, so copy is the negation of Yes: answering No keeps the
        // sources and adds mirrored copies.
        ApplyTransform(c, objects, e => MirrorEntity(e, a, b, mirrorText), !keep.IsKeyword("Yes"));
    }
    /// <summary>
    /// The first loop handles the Erase and Layer options, each followed by the copy question. Any
    /// other input, such as a distance, Through or Enter, leaves the loop with that input in entry.
    /// </summary>
    private static async Task Offset47(CadCommandContext c)
    {
        double distance = c.Variables.GetDouble("OFFSETDIST");
        CadInputResult entry;
        while (true)
        {
            // A stored OFFSETDIST of double.MaxValue stands for Through and is shown as such in
            // the default.
            entry = await c.GetDistance($"Specify offset distance or [Through/Erase layer/Layer] <{(distance == double.MaxValue ? "Through" : distance.ToString(CultureInfo.InvariantCulture))}>", null, null, "Through Erase Layer", allowNone: true);
            if (entry.Status == CadInputStatus.Cancel) return;
            if (entry.IsKeyword("Erase")) c.Variables.Set("OFFSETERASE", c.Variables.GetDouble("OFFSETERASE") == 0 ? 1 : 0);
            else if (entry.IsKeyword("Layer"))
            {
                // A layer is asked for only when the stored OFFSETLAYER is missing or locked. The
                // offered names leave out 0, Defpoints and locked layers, and the default is 0.
                if (c.Document.Layers.FirstOrDefault(layer => layer.Name == c.Variables.GetText("OFFSETLAYER")) is not { Locked: false })
                {
                    CadInputResult name = await c.GetKeyword("Enter layer for offset objects", string.Concat(c.Document.Layers.Where(l => l.Name is not "0" and not "Defpoints" && !l.Locked).Select(l => l.Name + " ")), "0", false);
                    if (name.Status != CadInputStatus.Keyword) continue;
                    var layer = c.Document.Layers.FirstOrDefault(l => l.Name == name.Text);
                    if (layer?.Locked == false) c.Variables.Set("OFFSETLAYER", layer.Name);
                }
            }
            else break;
            // Answering Yes stores OFFSETERASE 0, which keeps the source objects.
            CadInputResult with = await c.GetKeyword($"Create copies of offset objects {(c.Variables.GetDouble("OFFSETERASE") == 0 ? "[Yes/No]" : "(No/Yes)")}", "Yes No", c.Variables.GetDouble("OFFSETERASE") == 0 ? "Yes" : "No", false);
            if (with.Status != CadInputStatus.Keyword) return;
            c.Variables.Set("OFFSETERASE", with.IsKeyword("Yes") ? 0 : 1);
        }
        CadPoint? through = null;
        if (entry.IsKeyword("Through"))
        {
            CadInputResult start = await c.GetPoint("Specify through point");
            if (!start.Ok) return;
            through = start.Point;
        }
        else if (entry.Ok) distance = entry.Value;
        // Enter keeps the stored distance; with Through stored, or the negative start value, the
        // through point is asked for.
        else if (distance is < 0 or double.MaxValue) { CadInputResult point = await c.GetPoint("Specify offset distance"); through = point.Ok ? point.Point : null; CadInputResult with = await c.GetKeyword($"Create copies of offset objects {(c.Variables.GetDouble("OFFSETERASE") == 0 ? "[Yes/No]" : "(No/Yes)")}", "Yes No", c.Variables.GetDouble("OFFSETERASE") == 0 ? "Yes" : "No", false); if (with.Status != CadInputStatus.Keyword) return; c.Variables.Set("OFFSETERASE", with.IsKeyword("Yes") ? 0 : 1); }
        // The erase setting is read only after every prompt that could change it.
        bool erase = c.Variables.GetDouble("OFFSETERASE") != 0;
        // A chosen through point stores double.MaxValue, so the next run's default shows Through.
        c.Variables.Set("OFFSETDIST", through is null ? distance : double.MaxValue);
        while (true)
        {
            // Each pass offsets one picked object; any input other than a pick ends the command.
            CadInputResult source = await c.GetEntity("Select object to offset or [Exit/Undo]:", e => CadOffsetCurves.CanOffset(e) && c.IsEditable(e), "", true);
            if (!source.Ok || source.Entity is null) return;
            CadEntity? offset;
            CadInputResult direction;
            // Multiple only asks for a side again, and a failed offset reports its error and asks
            // again. Exit or a cancelled side prompt ends the command.
            while (true)
            {
                double captured = distance;
                CadPoint? throughPoint = through;
                CadEntity? selected = source.Entity;
                direction = await c.GetPoint("Specify point on side to offset or [Exit/Multiple/Undo]:", source.Point, "Exit Multiple Undo", false, m =>
                {
                    if (selected is null) return [];
                    // In Through mode the distance is the through point's distance from the object.
                    double d = throughPoint is { } at ? at.DistanceTo(CadCurves.ClosestPoint(selected, at)) : captured;
                    return CadOffsetCurves.TryOffset(selected, d, m, out var o, out _) && o is not null ? [o] : [];
                });
                if (direction.IsKeyword("Exit")) return;
                if (direction.IsKeyword("Multiple")) continue;
                if (!direction.Ok) return;
                // In Through mode the offset equals the through point's distance to the closest
                // point on the source; a through point 5 units from the curve gives an offset of
                // 5.
                double d = through is { } at ? at.DistanceTo(CadCurves.ClosestPoint(source.Entity, at)) : captured;
                if (!CadOffsetCurves.TryOffset(source.Entity, d, direction.Point, out offset, out var error) || offset is null) { c.Message(error); offset = null; continue; }
                break;
            }
            int source_index = c.Space.IndexOf(source.Entity);
            // If the source has left the space during the prompts, the command ends.
            if (source_index < 0) return;
            // The pattern with var always matches, so the offset always moves to the stored
            // unlocked OFFSETLAYER, or to layer 0 when there is none.
            if (c.Document.Layers.FirstOrDefault(l => l.Name == c.Variables.GetText("OFFSETLAYER") && !l.Locked) is var offsetTarget)
                offset.Layer = offsetTarget?.Name ?? "0";
            // In Erase mode the offset takes the source's slot, and its xdata, in drawing order. A
            // reference to an xref block is not replaced, and like the non-erase case the offset
            // is inserted right after the source.
            if (erase && !(CadBlocks.IsReference(source.Entity) && CadBlocks.Find(c.Document, source.Entity.Native!.Definition.Name) is { } referenced && CadXrefs.IsXref(referenced)))
            {
                c.BeginChange();
                CadXData.CopyTo(c.Document, source.Entity.Id, offset.Id);
                c.Space[source_index] = offset;
                c.Select([offset]);
            }
            else
            {
                c.BeginChange();
                c.Space.Insert(source_index + 1, offset);
                c.Select([offset]);
            }
            c.Editor.MarkModified();
        }
    }
    /// <summary>
    /// Returns the pieces an entity breaks into, or null when its kind cannot be exploded. Native
    /// entities are exploded only when CadExplode allows it.
    /// </summary>
    internal static List<CadEntity>? ExplodePieces(CadEntity entity, CadDocument? document = null)
    {
        switch (entity.Kind)
        {
            case EntityKind.Native when CadExplode.CanExplode(entity):
                return CadExplode.Native(entity).ToList();
            case EntityKind.MLine: return CadMLines.Explode(entity, document);
            case EntityKind.Polyline:
                // Each segment becomes a two-point open polyline carrying the source's properties.
                // An arc segment's bulge is tan(sweep/4); a half circle with sweep π gets a bulge
                // of tan(π/4) = 1.
                return CadCurveOps.Pieces(entity).Select(p => new CadEntity { Kind = EntityKind.Polyline, Closed = false, Points = [p.Start, p.End], Bulges = p.IsArc ? [Math.Tan(p.Sweep / 4), 0] : null,
                    Layer = entity.Layer, Color = entity.Color, LineType = entity.LineType, LineWeight = entity.LineWeight, Thickness = entity.Thickness, LineTypeScale = entity.LineTypeScale }).ToList();
            case EntityKind.Hatch:
                // Each hatch loop becomes a closed polyline; no layer or colour is copied from the
                // hatch.
                return entity.HatchLoops.Select(loop => new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = loop }).ToList();
            case EntityKind.Dimension or EntityKind.Leader or EntityKind.Table:
                var geometry = CadAnnotationGraphics.Build(null, entity);
                // The pieces take their layer and colour from the annotation, and its place in the
                // drawing order through the order they are added in, so the exploded graphics keep its look.
                var pieces = geometry.Lines.Select(line => new CadEntity { Kind = EntityKind.Polyline, Closed = false, Points = line, Layer = entity.Layer, Color = entity.Color, LineTypeScale = entity.LineTypeScale }).ToList();
                // A filled area is a solid hatch in this model.
                pieces.AddRange(geometry.Fills.Select(p => new CadEntity { Kind = EntityKind.Hatch, HatchPattern = "SOLID", HatchLoops = [p], Layer = entity.Layer, Color = entity.Color }));
                pieces.AddRange(geometry.Texts.Select(text => new CadEntity { Kind = EntityKind.Text, Points = [text.Position], Text = text.Text, Height = text.Height, Rotation = text.Rotation, TextOblique = text.Oblique, TextStyle = text.Style, TextWidthFactor = text.WidthFactor, TextHAlign = text.HAlign, TextVAlign = text.VAlign, Layer = entity.Layer, Color = text.Color ?? entity.Color }));
                // An annotation that builds no graphics counts as not explodable.
                return pieces.Count > 0 ? pieces : null;
            case EntityKind.Text when entity.IsMText:
                // Each run becomes one single-line text on the MText's layer, in the run's own
                // position, height, angle, style and colour.
                CadEntity Text(CadTextRun t) => new() { Kind = EntityKind.Text, Points = [t.Position], Text = t.Text, Height = t.Height, Rotation = t.Rotation, TextOblique = t.Oblique, TextStyle = t.Style ?? entity.TextStyle, TextWidthFactor = t.WidthFactor, TextHAlign = t.HAlign, TextVAlign = t.VAlign, Layer = entity.Layer, Color = t.Color ?? entity.Color };
                return CadTextLayout.Runs(entity).Select(Text).ToList();
            default:
                return null;
        }
    }
    /// <summary>
    /// Each object is exploded and validated on its own, and the failures are counted. All
    /// successful pieces then replace their originals in one Exchange call.
    /// </summary>
    private static async Task Explode47(CadCommandContext c)
    {
        var selected = await c.SelectRequired("Select objects");
        int exploded = 0, failed = 0;
        var replacements = new List<CadEntity>();
        var originals = new List<CadEntity>();
        foreach (var entity in Current(c, selected))
        {
            var pieces = ExplodePieces(entity, c.Document);
            if (pieces is null || pieces.Count == 0) { failed++; continue; }
            if (!CadValidation.TryValidateEntities(pieces, out var validation)) { c.Message(validation); failed++; continue; }
            replacements.AddRange(pieces);
            originals.Add(entity);
            exploded++;
        }
        if (exploded > 0) c.Exchange(originals, replacements, false);
        if (failed > 0) c.Message($"{failed} object(s) could not be exploded.");
    }
}
/// <summary>Trim, extend and corner command registrations.</summary>
public static partial class CadCommands
{
    /// <summary>
    /// FILLET and CHAMFER share Corner56, with true selecting fillet.
    /// </summary>
    private static void RegisterModify56(CadCommandRegistry r)
    {
        r.Add("TRIM", c => TrimExtend56(c, true));
        r.Add("EXTEND", c => TrimExtend56(c, false));
        r.Add("FILLET", c => Corner56(c, true));
        r.Add("CHAMFER", c => Corner56(c, false));
    }
    /// <summary>
    /// Copies the list of entity references, not the entities. Restore56 clears the space and
    /// refills it from that list.
    /// </summary>
    private static List<CadEntity> Snapshot56(CadCommandContext c) => c.Space.ToList();
    private static void Restore56(CadCommandContext c, List<CadEntity> snapshot)
    {
        c.BeginChange();
        c.Space.Clear(); c.Space.AddRange(snapshot);
        c.Editor.MarkModified();
    }
    /// <summary>
    /// Quick mode (TRIMEXTENDMODE 1) uses every visible trimmable object as an edge; Standard mode
    /// asks for edges first. The undo stack lasts only for this run. Crossing and Fence push a
    /// snapshot before they work whenever they have targets, while a single pick pushes its
    /// snapshot only when the edit succeeds.
    /// </summary>
    private static async Task TrimExtend56(CadCommandContext c, bool trim)
    {
        string verb = trim ? "trim" : "extend";
        bool quick = c.Variables.GetInt("TRIMEXTENDMODE") == 1;
        List<CadEntity>? edges = null;
        var undo = new Stack<List<CadEntity>>();
        c.Message("Current settings: Projection=UCS, Edge=None, Mode=" + (quick ? "Quick" : "Standard"));
        if (!quick) edges = await Edges56(c, trim);
        while (true)
        {
            CadInputResult r = await c.GetEntity($"Select object to {verb} or shift-select to {(trim ? "extend" : "trim")} or", e => CadCurveOps.IsTrimmable(e) && c.IsEditable(e),
                quick ? "cuTting_edges Crossing Fence mOde eRase Undo" : "Crossing Fence mOde eRase Undo", true);
            // A shift pick swaps the operation for that one object, through trim != shiftPick
            // below.
            bool shiftPick = c.Editor.ShiftPick;
            if (r.IsKeyword("Undo"))
            {
                if (undo.Count == 0) c.Message("All operations have been undone.");
                else Restore56(c, undo.Pop());
            }
            else if (r.IsKeyword("cuTting edges"))
                edges = await Edges56(c, trim);
            else if (r.IsKeyword("mOde"))
            {
                CadInputResult mode = await c.GetKeyword($"Enter a {verb} mode option", "Quick Standard", quick ? "Quick" : "Standard", false);
                // Switching to Quick drops the chosen edges; switching to Standard asks for new
                // ones.
                if (mode.Status == CadInputStatus.Keyword) { quick = mode.IsKeyword("Quick"); c.Variables.Set("TRIMEXTENDMODE", quick ? 1 : 0); edges = quick ? null : await Edges56(c, trim); }
            }
            else if (r.IsKeyword("eRase"))
            {
                CadInputResult selection = await c.GetSelection("Select objects to erase");
                var erased = selection.Objects.Where(c.IsEditable).ToList();
                if (erased.Count > 0) { undo.Push(Snapshot56(c)); c.Message($"{c.Remove(erased)} object(s) erased."); }
            }
            else if (r.IsKeyword("Crossing") || r.IsKeyword("Fence"))
            {
                var targets = r.IsKeyword("Crossing") ? await CrossingTargets56(c) : await FenceTargets56(c);
                if (targets.Count > 0)
                {
                    undo.Push(Snapshot56(c));
                    int count = 0;
                    foreach (var (entity, point) in targets)
                        if (c.Space.Contains(entity) && TrimExtendOne56(c, trim, quick, entity, point, edges, false)) count++;
                    c.Message($"{count} object(s) {(trim ? "trimmed" : "extended")}.");
                }
            }
            else
            {
                // Any other input that is not a picked object ends the command.
                if (!r.Ok || r.Entity is null) return;
                var snapshot = Snapshot56(c);
                if (TrimExtendOne56(c, trim != shiftPick, quick, r.Entity, r.Point, edges, true)) undo.Push(snapshot);
            }
        }
    }
    /// <summary>
    /// Returns null when no usable edge was chosen, which TrimExtendOne56 treats as using every
    /// visible trimmable object.
    /// </summary>
    private static async Task<List<CadEntity>?> Edges56(CadCommandContext c, bool trim)
    {
        c.Message(trim ? "Select cutting edges ..." : "Select boundary edges ...");
        CadInputResult selection = await c.GetSelection("Select objects or <select all>", e => CadCurveOps.IsTrimmable(e) && c.IsVisible(e), true, true);
        var edges = selection.Objects.Where(e => CadCurveOps.IsTrimmable(e) && c.IsVisible(e)).ToList();
        return edges.Count == 0 ? null : edges;
    }
    /// <summary>
    /// The edges searched are the chosen edges, or all visible trimmable objects, without the
    /// target itself and without anything no longer in the space.
    /// </summary>
    private static bool TrimExtendOne56(CadCommandContext c, bool trim, bool quick, CadEntity target, CadPoint at, List<CadEntity>? edges, bool report)
    {
        var present = c.Space.ToHashSet();
        var search = (edges ?? c.Space.Where(e => CadCurveOps.IsTrimmable(e) && c.IsVisible(e))).Where(e => !ReferenceEquals(e, target) && present.Contains(e)).ToList();
        if (trim)
        {
            if (!CadCurveOps.TryTrimCurve(target, search, at, out var pieces, out var error))
            {
                // In Quick mode, when the trim fails and no edge crosses the target strictly
                // inside its ends, the whole target is deleted.
                if (quick && !CrossedInside56(target, search)) return c.Remove([target]) > 0;
                if (report) c.Message(error);
                return false;
            }
            if (pieces.Count == 0) return c.Remove([target]) > 0;
            foreach (var extra in pieces.Skip(1)) extra.Id = Guid.NewGuid();
            // The first piece takes the target's place and Id. The other pieces get new Ids and
            // are inserted after it.
            return ReplaceWith56(c, [target], [pieces[0]], pieces.Skip(1).ToList());
        }
        if (!CadCurveOps.TryExtendCurve(target, search, at, out var extended, out var extendError) || extended is null)
        {
            if (report) c.Message(extendError); return false;
        }
        return c.Replace(target, extended);
    }
    /// <summary>
    /// Validates every new entity first, and changes nothing if that fails or any original is
    /// missing from the space. Each replacement takes its original's Id and slot. Added entities go
    /// after the highest replaced index, or at the end when there are no originals.
    /// </summary>
    private static bool ReplaceWith56(CadCommandContext c, IReadOnlyList<CadEntity> originals, IReadOnlyList<CadEntity> replacements, IReadOnlyList<CadEntity> added)
    {
        if (!CadValidation.TryValidateEntities([.. replacements, .. added], out var validation)) { c.Message(validation); return false; }
        var indexes = originals.Select(o => c.Space.IndexOf(o)).ToArray();
        if (indexes.Any(i => i < 0)) return false;
        c.BeginChange();
        for (int i = 0; i < originals.Count; i++) { replacements[i].Id = originals[i].Id; c.Space[indexes[i]] = replacements[i]; }
        if (added.Count > 0) c.Space.InsertRange(indexes.Length == 0 ? c.Space.Count : indexes.Max() + 1, added);
        c.Editor.MarkModified();
        return true;
    }
    private static bool CrossedInside56(CadEntity target, IEnumerable<CadEntity> edges)
    {
        double length = CadCurves.Length(target);
        // The tolerance is relative with a floor; a length of 100 gives 1e-7. On an open curve,
        // hits within that distance of either end do not count, while on a closed curve any hit
        // counts.
        double tolerance = Math.Max(1e-9, length * 1e-9);
        bool closed = CadCurveOps.IsClosed(target);
        return edges.Any(edge => CadCurveOps.Intersect(target, edge)
            .Any(hit => closed || (hit.DistanceA > tolerance && hit.DistanceA < length - tolerance)));
    }
}
