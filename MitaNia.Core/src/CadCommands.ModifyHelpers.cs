/*
 * Holds the small state objects that the modify commands build step by step. Each captures picked
 * points, numbers, keywords or a command context in public fields, then exposes a method that
 * either edits a CadEntity in place (returning whether it applied) or returns translated, rotated,
 * scaled or mirrored copies and preview sequences. Several chain to an earlier step's object:
 * ArrayPreview through DisplacementCopy to CopyPreview, the rotate, scale and mirror
 * apply/reference classes to their preview, and OffsetPreview to OffsetSession. The earlier
 * object's fields must therefore be filled before the later one runs. OffsetSession keeps a
 * history list that its Undo consumes last-in, first-out.
 */
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private sealed partial class SplineCloseEdit
    {
        /// <summary>
        /// Target state: true closes the spline, false opens it.
        /// </summary>
        public bool close;

        /// <summary>
        /// A spline with at least two fit points is rebuilt through them as a degree-3 curve.
        /// Otherwise its control points are edited directly and its degree and knots are
        /// recomputed. Either way the Closed flag is set last and true is returned.
        /// </summary>
        internal bool Apply(CadEntity e)
        {
            List<CadPoint> points = e.FitPoints;
            if (points is not null && points.Count >= 2)
            {
                var fit = points.ToList();
                // When opening, a final fit point within 1e-9 of the first is a closing duplicate
                // and is dropped. For example, five fit points with fit[4] equal to fit[0] become
                // four. The Count > 2 guard keeps at least two.
                if (!close && fit.Count > 2 && Geometry.Distance(fit[0], fit[^1]) < 1e-9)
                {
                    fit.RemoveAt(fit.Count - 1);
                }
                // Points, knots, degree and fit points are all taken from the rebuilt curve so the
                // four stay consistent with each other.
                CadEntity rebuilt = CadCurves.SplineThrough(fit, close, 3);
                e.Points = rebuilt.Points;
                e.Knots = rebuilt.Knots;
                e.Degree = rebuilt.Degree;
                e.FitPoints = rebuilt.FitPoints;
            }
            else
            {
                var controls = e.Points.ToList();
                // Closing appends a copy of the first control point when the ends differ, so the
                // curve ends where it starts.
                if (close && Geometry.Distance(controls[0], controls[^1]) > 1e-9)
                {
                    controls.Add(controls[0]);
                }
                // Opening removes a coincident final control point, mirroring the fit-point branch
                // above.
                if (!close && controls.Count > 2 && Geometry.Distance(controls[0], controls[^1]) < 1e-9)
                {
                    controls.RemoveAt(controls.Count - 1);
                }
                // The desired degree is read while e still has its old points, before they are
                // replaced.
                int desired = CadCurves.SplineDegree(e);
                e.Points = controls;
                // Degree is capped at one less than the control count, so a desired degree of 3
                // with three controls gives degree 2. Knots are then regenerated to match the new
                // count.
                e.Degree = Math.Min(desired, controls.Count - 1);
                e.Knots = CadCurves.ClampedKnots(controls.Count, e.Degree);
                // Weights are dropped because the control count may have changed and they would no
                // longer line up.
                e.Weights = null;
            }
            e.Closed = close;
            return true;
        }
    }

    /// <summary>
    /// Copies the geometry of an already joined spline onto the existing entity, keeping e's
    /// identity and other properties.
    /// </summary>
    private sealed class SplineJoinEdit
    {
        public CadEntity joined;

        internal bool Apply(CadEntity e)
        {
            e.Points = joined.Points;
            e.Knots = joined.Knots;
            e.Degree = joined.Degree;
            e.FitPoints = joined.FitPoints;
            e.Weights = null;
            return true;
        }
    }

    private sealed class SplineControlEdit
    {
        public List<CadPoint> controls;
        public List<double> weights;

        /// <summary>
        /// Clearing FitPoints means a later SplineCloseEdit on this entity takes the control-point
        /// branch.
        /// </summary>
        internal bool ApplyControls(CadEntity e)
        {
            e.Points = controls;
            e.FitPoints = null;
            return true;
        }

        internal bool ApplyWeights(CadEntity e)
        {
            e.Weights = weights;
            e.FitPoints = null;
            return true;
        }
    }

    private sealed class SplineRefitEdit
    {
        public List<CadPoint> samples;
        public int count;
        public CadEntity rebuilt;

        /// <summary>
        /// Maps index i in 0..count-1 evenly onto the sample list, rounding to the nearest sample.
        /// With 101 samples and count 5, i = 2 gives 2*100/4 = 50, so samples[50]. i = 0 and i =
        /// count-1 give the first and last sample, which needs count of at least 2.
        /// </summary>
        internal CadPoint Sample(int i)
        {
            return samples[(int)Math.Round(i * (samples.Count - 1.0) / (count - 1))];
        }

        /// <summary>
        /// The rebuilt curve replaces the geometry, and weights and fit points are cleared, leaving
        /// a plain control-point spline.
        /// </summary>
        internal bool Apply(CadEntity e)
        {
            e.Points = rebuilt.Points;
            e.Knots = rebuilt.Knots;
            e.Degree = rebuilt.Degree;
            e.Weights = null;
            e.FitPoints = null;
            return true;
        }
    }

    private sealed class SplineSimplifyEdit
    {
        public List<CadPoint> samples;
        public int count;
        public CadEntity rebuilt;

        /// <summary>
        /// Same even index mapping as SplineRefitEdit.Sample; for example, i = 1 of count 3 over 11
        /// samples picks samples[5].
        /// </summary>
        internal CadPoint Sample(int i)
        {
            return samples[(int)Math.Round(i * (samples.Count - 1.0) / (count - 1))];
        }

        /// <summary>
        /// Replaces geometry with the rebuilt curve and clears weights and fit points, as the refit
        /// edit does.
        /// </summary>
        internal bool Apply(CadEntity e)
        {
            e.Points = rebuilt.Points;
            e.Knots = rebuilt.Knots;
            e.Degree = rebuilt.Degree;
            e.Weights = null;
            e.FitPoints = null;
            return true;
        }
    }

    private sealed class JoinCandidates
    {
        public CadCommandContext c;
        public CadEntity single;
        public List<CadEntity> more;

        /// <summary>
        /// Excludes the primary entity and arcs already gathered in more, so no arc is collected
        /// twice.
        /// </summary>
        internal bool IsJoinableArc(CadEntity e)
        {
            return e.Kind == EntityKind.Arc && c.IsEditable(e) && !ReferenceEquals(e, single) && !more.Contains(e);
        }

        /// <summary>
        /// The primary entity is compared by reference, so only that exact instance is excluded.
        /// </summary>
        internal bool IsOtherEditable(CadEntity e)
        {
            return !ReferenceEquals(e, single) && c.IsEditable(e);
        }
    }

    private sealed class MovePreview
    {
        public IReadOnlyList<CadEntity> objects;
        public CadInputResult origin;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // Each preview object is shifted by the vector from the origin pick to the cursor.
            return Transformed(objects, e => Geometry.Translate(e, cursor - origin.Point));
        }
    }

    private sealed class SelectionMove
    {
        public CadInputResult target;
        public SelectionDrag drag;

        internal CadEntity Apply(CadEntity e)
        {
            // Moves by the vector from the drag origin to the target point.
            return Geometry.Translate(e, target.Point - drag.origin.Point);
        }
    }

    private sealed class SelectionRotate
    {
        public CadInputResult angle;
        public SelectionDrag drag;

        internal bool Apply(CadEntity e)
        {
            // Rotates about the drag origin by the entered angle.
            Geometry.Rotate(e, drag.origin.Point, angle.Number);
            return true;
        }
    }

    private sealed class SelectionScale
    {
        public CadInputResult factor;
        public SelectionDrag drag;

        internal bool Apply(CadEntity e)
        {
            Geometry.Scale(e, drag.origin.Point, factor.Number);
            return true;
        }
    }

    private sealed class TrimEdit
    {
        public CadEntity cutter;
        public CadCommandContext c;
        public bool inside;
        public CadInputResult side;

        /// <summary>
        /// The cutter is excluded by Id, and only editable curves qualify.
        /// </summary>
        internal bool IsTrimTarget(CadEntity e)
        {
            return e.Id != cutter.Id && c.IsEditable(e) && CadCurves.IsCurve(e);
        }

        /// <summary>
        /// Decides from the piece's midpoint (half its length along the curve). If no midpoint can
        /// be computed, the piece is kept. Against a closed cutter a piece is kept when its
        /// midpoint's insideness differs from inside, so inside = true discards pieces lying
        /// inside. Against an open cutter, pieces on the same side as the picked side point are
        /// discarded.
        /// </summary>
        internal bool KeepPiece(CadEntity piece)
        {
            double length = CadCurves.Length(piece);
            if (!CadCurves.TryPointAt(piece, length / 2, out var mid, out var _))
            {
                return true;
            }
            return CadCurveOps.IsClosed(cutter) ? CadCommands.InsideClosed(cutter, mid) != inside : !CadCommands.SameSide(cutter, mid, side.Point);
        }
    }

    private sealed class StretchEdit
    {
        public CadInputResult point;

        internal bool StretchLine(CadEntity e)
        {
            // The endpoint nearer the picked point moves onto it; a tie moves the end point
            // because the comparison is strict.
            var nearStart = Geometry.Distance(e.Points[0], point.Point) < Geometry.Distance(e.Points[1], point.Point);
            e.Points = nearStart ? [point.Point, e.Points[1]] : [e.Points[0], point.Point];
            return true;
        }

        // The picked point's distance from the centre becomes the new radius.
        internal bool ResizeRadius(CadEntity e)
        {
            e.Radius = Geometry.Distance(e.Center, point.Point);
            // Radius is assigned before the check, so a pick exactly on the centre leaves radius 0
            // on the entity and returns false.
            return e.Radius > 0;
        }
    }

    private sealed class TextPlacementEdit
    {
        public CadInputResult height;
        public CadInputResult rotation;
        public CadInputResult text;
        public StretchEdit placement;

        /// <summary>
        /// Both Center and the single insertion point take the placement pick; an empty text answer
        /// keeps the existing string.
        /// </summary>
        internal bool Apply(CadEntity e)
        {
            e.Center = placement.point.Point;
            e.Points = [placement.point.Point];
            e.Height = height.Number;
            e.Rotation = rotation.Number;
            if (text.Text.Length > 0)
            {
                e.Text = text.Text;
            }
            return true;
        }
    }

    private sealed class AnnotationFilter
    {
        public CadInputResult option;

        /// <summary>
        /// The Text and Dimensions keywords select one kind each. Leaders matches native objects
        /// whose type name contains LEADER in any case. Any other option matches both text and
        /// dimensions.
        /// </summary>
        internal bool Matches(CadEntity e)
        {
            return option.IsKeyword("Text") ? e.Kind == EntityKind.Text
                : option.IsKeyword("Dimensions") ? e.Kind == EntityKind.Dimension
                : option.IsKeyword("Leaders") ? e.Kind == EntityKind.Native && e.Native.Type.Contains("LEADER", StringComparison.OrdinalIgnoreCase)
                : e.Kind is EntityKind.Text or EntityKind.Dimension;
        }
    }

    private sealed class MoveCopyTarget
    {
        public CadInputResult target;
        public MovePreview move;

        internal CadEntity Apply(CadEntity e)
        {
            return Geometry.Translate(e, target.Point - move.origin.Point);
        }
    }

    private sealed class RepeatCopy
    {
        public CadPoint delta;
        public int i;

        internal CadEntity Apply(CadEntity e)
        {
            // The i-th copy is offset by i whole deltas: delta (2,0) with i = 3 gives (6,0).
            return Geometry.Translate(e, delta * i);
        }
    }

    private sealed class DivideCopy
    {
        public CadPoint span;
        public int n;
        public int i;

        internal CadEntity Apply(CadEntity e)
        {
            // The cast makes i/n a fraction rather than integer division. Span (10,0) with n = 4
            // and i = 1 gives (2.5,0); without the cast 1/4 would be 0.
            return Geometry.Translate(e, span * (i / (double)n));
        }
    }

    private sealed class DeltaCopy
    {
        public CadPoint delta;

        internal CadEntity Apply(CadEntity e)
        {
            return Geometry.Translate(e, delta);
        }
    }

    private sealed partial class PickDistance
    {
        internal double Measure(CadEntity p)
        {
            // Geometry.HitDistance from p to the picked point.
            return Geometry.HitDistance(p, pick.Point);
        }
    }

    private sealed class LayerMatch
    {
        public CadInputResult v;

        internal bool Matches(CadLayer l)
        {
            // Layer names are matched ignoring case.
            return l.Name.Equals(v.Text, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SelectionDrag
    {
        public List<CadEntity> current;
        public CadInputResult origin;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // Same translation rule as MovePreview, over the drag's current entities.
            return Transformed(current, e => Geometry.Translate(e, cursor - origin.Point));
        }
    }

    private sealed class NativeScaleEdit
    {
        public double target;

        /// <summary>
        /// Treats the length of the transformed unit X vector as the object's current scale and
        /// scales about its base point by target/current. For example, current 2 and target 5 give
        /// factor 2.5. A non-positive current scale returns false before the division.
        /// </summary>
        internal bool Apply(CadEntity e)
        {
            CadNativeObject native = e.Native;
            CadMatrix3D transform = native.Matrix;
            double currentScale = transform.TransformVector(CadVector.UnitX).Length;
            if (currentScale <= 0)
            {
                return false;
            }
            Geometry.Scale(e, native.BasePoint, target / currentScale);
            return true;
        }
    }

    private sealed class ViewportTextHeight
    {
        public CadInputResult height;
        public CadPaperViewport viewport;

        internal bool Apply(CadEntity e)
        {
            // Converts a paper-space height to model units: height 2.5 in a viewport of scale 0.5
            // gives 5.
            e.Height = height.Number / viewport.Scale;
            return true;
        }
    }

    private sealed class PolylineWidthEdit
    {
        public CadInputResult width;

        internal bool Apply(CadEntity e)
        {
            e.Width = width.Number;
            // Per-vertex widths are cleared so only the uniform width applies.
            e.StartWidths = e.EndWidths = null;
            return true;
        }
    }

    private sealed class SplineFitEdit
    {
        public int degree;
        public int segments;

        internal bool Apply(CadEntity e)
        {
            // Delegates to SplineFitPolyline with the chosen degree and segment count, returning
            // its result.
            return SplineFitPolyline(e, degree, segments);
        }
    }

    private sealed class VertexMoveEdit
    {
        public int i;
        public CadInputResult to;

        internal bool Apply(CadEntity e)
        {
            // Edits a copy and reassigns the list rather than changing e.Points in place.
            var controls = e.Points.ToList();
            controls[i] = to.Point;
            e.Points = controls;
            return true;
        }
    }

    private sealed class VertexInsertEdit
    {
        public int i;
        public CadInputResult at;

        /// <summary>
        /// Inserts the new vertex after vertex i. Bulges are padded with zeros up to one fewer than
        /// the new point count, then a zero is inserted at i+1 and entry i is zeroed, so both
        /// segments touching the new vertex are straight. For example, 4 points with 3 bulges and i
        /// = 1 gives 5 points, bulges padded to 4, then 5 entries.
        /// </summary>
        internal bool Apply(CadEntity e)
        {
            var controls = e.Points.ToList();
            controls.Insert(i + 1, at.Point);
            e.Points = controls;
            List<double> bulges = e.Bulges;
            if (bulges is not null)
            {
                List<double> updated = bulges.ToList();
                while (updated.Count < controls.Count - 1)
                {
                    updated.Add(0);
                }
                updated.Insert(i + 1, 0);
                updated[i] = 0;
                e.Bulges = updated;
            }
            return true;
        }
    }

    private sealed class SegmentStraightenEdit
    {
        public int i;

        internal bool Apply(CadEntity e)
        {
            List<double> bulges = e.Bulges;
            // Null bulges or an index past the list leave the entity unchanged, but true is still
            // returned.
            if (bulges is not null && i < bulges.Count)
            {
                var updated = bulges.ToList();
                updated[i] = 0;
                e.Bulges = updated;
            }
            return true;
        }
    }

    private sealed class CopyPreview
    {
        public CadCommandContext c;
        public IReadOnlyList<CadEntity> objects;
        public CadPoint origin;

        internal IEnumerable<CadEntity> PreviewByVector(CadPoint cursor)
        {
            // Here the cursor itself is the displacement, whereas PreviewFromOrigin uses the
            // vector from origin to cursor.
            return PreviewOf(c, objects, e => Geometry.Translate(e, cursor));
        }

        internal IEnumerable<CadEntity> PreviewFromOrigin(CadPoint cursor)
        {
            return PreviewOf(c, objects, e => Geometry.Translate(e, cursor - origin));
        }
    }

    private sealed class VectorCopy
    {
        public CadInputResult vector;

        internal CadEntity Apply(CadEntity e)
        {
            return Geometry.Translate(e, vector.Point);
        }
    }

    private sealed class ArrayItemCopy
    {
        public int k;
        public ArrayPreview array;

        internal CadEntity Apply(CadEntity e)
        {
            // Copy k sits k array steps away.
            return Geometry.Translate(e, array.step * k);
        }
    }

    private sealed class DisplacementCopy
    {
        public CadPoint displacement;
        public CopyPreview copy;

        internal CadEntity Apply(CadEntity e)
        {
            return Geometry.Translate(e, displacement);
        }
    }

    private sealed class ArrayPreview
    {
        public CadInputResult items;
        public CadPoint step;
        public DisplacementCopy displacementCopy;

        internal IEnumerable<CadEntity> PreviewRepeat(CadPoint cursor)
        {
            // Previews items-1 copies at 1, 2, ... times the origin-to-cursor vector; items = 4
            // gives copies at 1x, 2x and 3x.
            return Enumerable.Range(1, items.Integer - 1).SelectMany(k => PreviewOf(displacementCopy.copy.c, displacementCopy.copy.objects, e => Geometry.Translate(e, (cursor - displacementCopy.copy.origin) * k)));
        }

        internal IEnumerable<CadEntity> PreviewSpread(CadPoint cursor)
        {
            // Spreads the copies at fractions k/(items-1) of the vector so the last lands on the
            // cursor; items = 4 gives 1/3, 2/3 and 1.
            return Enumerable.Range(1, items.Integer - 1).SelectMany(k => PreviewOf(displacementCopy.copy.c, displacementCopy.copy.objects, e => Geometry.Translate(e, (cursor - displacementCopy.copy.origin) * ((double)k / (items.Integer - 1)))));
        }
    }

    private sealed class RotatePreview
    {
        public CadPoint center;
        public CadCommandContext c;
        public IReadOnlyList<CadEntity> objects;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // The preview angle is the direction from the centre to the cursor; a cursor on the
            // centre has no direction and yields nothing.
            return Geometry.Distance(cursor, center) > 0
                ? PreviewOf(c, objects, e => Geometry.Rotate(e, center, Direction(center, cursor)))
                : [];
        }
    }

    private sealed class RotateApply
    {
        public double rotation;
        public RotatePreview rotate;

        internal CadEntity Apply(CadEntity e)
        {
            return Geometry.Rotate(e, rotate.center, rotation);
        }
    }

    private sealed class RotateReference
    {
        public CadInputResult reference;
        public RotateApply rotateApply;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // Subtracting the reference angle turns the reference direction onto the cursor
            // direction. A reference of 30 with the cursor at 90 rotates by 60 in the same units.
            return Geometry.Distance(cursor, rotateApply.rotate.center) > 0
                ? PreviewOf(rotateApply.rotate.c, rotateApply.rotate.objects, e => Geometry.Rotate(e, rotateApply.rotate.center, Direction(rotateApply.rotate.center, cursor) - reference.Number))
                : [];
        }
    }

    private sealed class ScalePreview
    {
        public CadPoint center;
        public CadCommandContext c;
        public IReadOnlyList<CadEntity> objects;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // The previewed factor is the cursor's distance from the centre, so a cursor 3 units
            // away shows a ×3 scale.
            return Geometry.Distance(cursor, center) > 0
                ? PreviewOf(c, objects, e => Geometry.Scale(e, center, Geometry.Distance(cursor, center)))
                : [];
        }
    }

    private sealed class ScaleApply
    {
        public double scale;
        public ScalePreview scalePreview;

        internal CadEntity Apply(CadEntity e)
        {
            return Geometry.Scale(e, scalePreview.center, scale);
        }
    }

    private sealed class ScaleReference
    {
        public CadInputResult reference;
        public ScaleApply scaleApply;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // Dividing by the reference length makes the cursor distance the new length: reference
            // 2 with the cursor 6 away previews ×3.
            return Geometry.Distance(cursor, scaleApply.scalePreview.center) > 0
                ? PreviewOf(scaleApply.scalePreview.c, scaleApply.scalePreview.objects, e => Geometry.Scale(e, scaleApply.scalePreview.center, Geometry.Distance(cursor, scaleApply.scalePreview.center) / reference.Number))
                : [];
        }
    }

    private sealed class MirrorPreview
    {
        public CadPoint a;
        public CadCommandContext c;
        public IReadOnlyList<CadEntity> objects;
        public bool mirrorText;

        /// <summary>
        /// The rubber-band mirror line from a to the cursor is always the first preview item, and
        /// coincident points show only that line. Objects are mirrored on clones so originals stay
        /// unchanged. A thrown argument or precision error empties the whole preview. Results
        /// failing entity validation are skipped, while a valid result failing transform validation
        /// empties the preview.
        /// </summary>
        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            if (!CadValidation.IsCoordinate(cursor))
            {
                return [];
            }
            var preview = new List<CadEntity>
            {
                new() { Kind = EntityKind.Line, Points = [a, cursor] }
            };
            if (Geometry.Distance(a, cursor) < 1e-9)
            {
                return preview;
            }

            foreach (CadEntity candidate in Current(c, objects))
            {
                CadEntity result;
                try
                {
                    result = MirrorEntity(Geometry.Clone(candidate), a, cursor, mirrorText);
                }
                catch (Exception ex) when (ex is ArgumentException or CadArcTransformPrecisionException)
                {
                    return [];
                }
                if (CadValidation.TryValidateEntity(result, out string? _))
                {
                    if (!CadEditor.TryValidateTransform(candidate, result, out string? _))
                    {
                        return [];
                    }
                    preview.Add(result);
                }
            }
            return preview;
        }
    }

    private sealed class MirrorApply
    {
        public CadPoint b;
        /// <summary>
        /// Mirrors across the line from the preview's first point a to the confirmed second point
        /// b.
        /// </summary>
        public MirrorPreview mirror;

        internal CadEntity Mirror(CadEntity e)
        {
            return MirrorEntity(e, mirror.a, b, mirror.mirrorText);
        }

        internal CadEntity MirrorCopy(CadEntity e)
        {
            return MirrorEntity(e, mirror.a, b, mirror.mirrorText);
        }
    }

    private sealed class OffsetSession
    {
        public bool through;
        public double distance;
        public CadCommandContext c;
        public bool currentLayer;
        public bool erase;
        public List<(CadEntity, CadEntity?)> history;

        /// <summary>
        /// In through mode the distance is measured from the picked point to the nearest point on
        /// the source; otherwise the fixed distance is used. The point also tells the offset
        /// routine which side to use. quiet suppresses the error message during previews.
        /// </summary>
        internal CadEntity? TryOffset(CadEntity source, CadPoint at, bool quiet = false)
        {
            double requested = through ? Geometry.Distance(at, CadCurves.ClosestPoint(source, at)) : distance;
            if (CadOffsetCurves.TryOffset(source, requested, at, out CadEntity? result, out string? error)) return result;
            if (!quiet) c.Message(error!);
            return null;
        }

        /// <summary>
        /// With erase set, the source currently in the document is swapped for the result in one
        /// exchange. The pair is recorded for Undo only when the exchange succeeds.
        /// </summary>
        internal bool Commit(CadEntity source, CadEntity result)
        {
            if (currentLayer) result.Layer = c.Document.CurrentLayer;
            CadEntity? oldSource = erase ? c.Find(source.Id) : null;
            if (!c.Exchange(oldSource is null ? [] : [oldSource], [result], false)) return false;
            history.Add((result, oldSource));
            return true;
        }

        /// <summary>
        /// Pops the most recent commit, removes the created entity if it still exists by Id, and
        /// re-adds the erased source if there was one.
        /// </summary>
        internal void Undo()
        {
            if (history.Count == 0) { c.Message("Nothing to undo."); return; }
            var (created, oldSource) = history[^1];
            history.RemoveAt(history.Count - 1);
            CadEntity? current = c.Find(created.Id);
            if (current is not null) c.Remove([current]);
            if (oldSource is not null) c.Add(oldSource, false);
        }
    }

    private sealed class OffsetPreview
    {
        public CadEntity source;
        public OffsetSession session;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // A failed offset yields an empty preview rather than a message, since quiet is set.
            CadEntity? preview = session.TryOffset(source, cursor, quiet: true);
            return preview is null ? [] : [preview];
        }
    }

    private sealed partial class PieceStyle
    {
        public CadEntity entity;

        /// <summary>
        /// Copies the style properties of the source entity onto piece and returns the same object.
        /// </summary>
        internal CadEntity CopyStyle(CadEntity piece)
        {
            piece.Layer = entity.Layer;
            piece.Color = entity.Color;
            piece.LineType = entity.LineType;
            piece.LineWeight = entity.LineWeight;
            piece.Thickness = entity.Thickness;
            piece.LineTypeScale = entity.LineTypeScale;
            piece.Transparency = entity.Transparency;
            return piece;
        }

        /// <summary>
        /// Arcs are stored counter-clockwise, so a negative sweep is reversed. Start 1.0 with sweep
        /// -0.5 becomes start 0.5 and end 1.0, both normalised.
        /// </summary>
        internal CadEntity FromPiece(CadCurvePiece piece)
        {
            CadEntity primitive;
            if (!piece.IsArc)
            {
                primitive = new CadEntity { Kind = EntityKind.Line, Points = [piece.Start, piece.End] };
            }
            else
            {
                primitive = new CadEntity
                {
                    Kind = EntityKind.Arc,
                    Center = piece.Center,
                    Radius = piece.Radius,
                    StartAngle = CadCurves.Normalize(piece.Sweep >= 0 ? piece.StartAngle : piece.StartAngle + piece.Sweep),
                    EndAngle = CadCurves.Normalize((piece.Sweep >= 0 ? piece.StartAngle : piece.StartAngle + piece.Sweep) + Math.Abs(piece.Sweep))
                };
            }
            return CopyStyle(primitive);
        }

        internal CadEntity FromLoop(List<CadPoint> loop)
        {
            // The loop is copied into a closed polyline, so later edits to loop do not reach the
            // entity.
            return CopyStyle(new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = loop.ToList() });
        }

        internal CadEntity FromLine(List<CadPoint> line)
        {
            // Exactly two points become a Line; any other count becomes an open Polyline.
            CadEntity geometry = line.Count == 2
                ? new CadEntity { Kind = EntityKind.Line, Points = [line[0], line[1]] }
                : new CadEntity { Kind = EntityKind.Polyline, Points = line.ToList() };
            return CopyStyle(geometry);
        }

        internal CadEntity FromFill(List<CadPoint> fill)
        {
            // Builds a solid hatch with the fill as its single boundary loop.
            CadEntity hatch = new() { Kind = EntityKind.Hatch, HatchPattern = "SOLID", HatchLoops = [fill.ToList()] };
            return CopyStyle(hatch);
        }
    }
}
