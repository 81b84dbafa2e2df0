/*
 * Helpers the Importer uses to turn ACadSharp entities into CadEntity records. They rely on shared
 * per-conversion state: the current entity, frame, layer, color and depth, plus the _target list
 * that every record is added to through Store. DrawMesh turns an extrusion into either a plain
 * thickness or extra faces and edges. Aligned converts linear and aligned dimensions only after a
 * chain of geometric checks, and sends every rejected case to Immersive, which explodes the
 * dimension's block into static geometry.
 */
using System.Diagnostics;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Objects;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        /// <summary>
        /// Adds the ticks and bytes since checkpoint a to the two totals, then moves the checkpoint
        /// forward so the next call measures only the following interval. Interlocked keeps the
        /// totals correct when several threads add to the same counters.
        /// </summary>
        private static void Mark(ref long into, ref long intoBytes, ref Checkpoint a)
        {
            // Allocation is counted for the current thread only, so the checkpoint must be taken
            // on the same thread as this call.
            long ticks = Stopwatch.GetTimestamp(), bytes = GC.GetAllocatedBytesForCurrentThread();
            Interlocked.Add(ref into, ticks - a.ticks);
            Interlocked.Add(ref intoBytes, bytes - a.bytes);
            a.ticks = ticks;
            a.bytes = bytes;
        }

        private void Stage(string name)
        {
            // Copying the delegate into a local means a handler removed after the null check is
            // never invoked as null.
            Action<string>? sink = ProfileStage;
            if (sink != null) sink($"{name}: {stage.ElapsedMilliseconds} ms, {GC.GetTotalAllocatedBytes(false) / (1024 * 1024)} MB allocated so far");
            // Restarting after the report makes each stage time cover only the work since the
            // previous Stage call.
            stage.Restart();
        }

        private void ConvertPaperSpace(IEnumerable<Entity> paperEntities, List<CadEntity> target)
        {
            // Output is redirected by swapping _target; the finally block restores the previous
            // list even if conversion throws, so nested calls unwind correctly.
            List<CadEntity>? previous = _target;
            _target = target;
            try
            {
                foreach (Entity entity in paperEntities)
                    ConvertTopLevel(entity);
            }
            finally { _target = previous; }
        }

        /// <summary>
        /// Layer and color come from the inherited context fields, while line type, weight, scale
        /// and transparency come from the entity currently being converted.
        /// </summary>
        private CadEntity Entity(EntityKind kind)
        {
            return new CadEntity
            {
                Kind = kind,
                Layer = layer,
                Color = color,
                LineTypeScale = entity.LineTypeScale,
                LineType = ReadLineTypeName(entity),
                LineWeight = ReadLineWeight(entity.LineWeight),
                Transparency = ReadTransparency(entity.Transparency)
            };
        }

        private CadPoint Transform(CSMath.XYZ p)
        {
            CSMath.XYZ t = frame.Apply(p);
            return new CadPoint(t.X, t.Y, t.Z);
        }

        private void Store(CadEntity output)
        {
            // Every stored record passes this check, so a single NaN or infinity in the center or
            // any point rejects the whole import.
            if (!Finite(output.Center) || output.Points.Any(p => !Finite(p)))
                throw new System.IO.InvalidDataException("Coordonate CAD nefinite.");
            // The limit counts records in the current _target only, so paper-space lists are
            // counted separately from model space.
            if (_target.Count >= MaxEntities)
                throw new System.IO.InvalidDataException("The import exceeds the limit of 1,000,000 resulting objects.");
            _target.Add(output);
        }

        private void Line(IEnumerable<CSMath.XYZ> points, bool closed, string? reason = null)
        {
            CadEntity output = Entity(EntityKind.Polyline);
            output.Points = points.Select(Transform).ToList();
            output.Closed = closed;
            // Records with fewer than two points are dropped, but the reason is still reported.
            if (output.Points.Count >= 2)
                Store(output);
            if (reason != null)
                Issue(reason);
        }

        private void DrawMesh(CadEntity output, CSMath.XYZ extrusion)
        {
            double length = Length(extrusion);
            // A zero or non-finite extrusion leaves the record without thickness.
            if (!double.IsFinite(length) || length == 0)
                return;
            // Example: extrusion (0, 0, 5) has no horizontal part, so it becomes a thickness of 5.
            // (0, 0, -5) keeps its sign.
            if (double.Hypot(extrusion.X, extrusion.Y) <= 1e-12 * length)
            {
                output.Thickness = extrusion.Z;
                return;
            }
            // Tilted extrusions need _meshVertices to receive faces; without it only a notice is
            // issued.
            if (_meshVertices == null)
            {
                Issue("Thickness on tilted planes kept only in the file; the 3D extrusion is not shown");
                return;
            }
            // The record's outline is sampled into vertices, and each consecutive pair is joined
            // with its lifted copy to form one side quad.
            IReadOnlyList<CadPoint> v = Geometry.Vertices(output, 72);
            if (v.Count < 2)
                return;
            CadPoint lift = new(extrusion.X, extrusion.Y, extrusion.Z);
            for (int j = 1; j < v.Count; j++)
                Fill(Frame.Identity, [V(v[j - 1]), V(v[j]), V(v[j] + lift), V(v[j - 1] + lift)]);
            // Closed contour as seen from above: base ring, full ring lifted
            if (output.Kind == EntityKind.Circle)
            {
                // Only circles get caps, filled at the base and at the lifted top.
                Fill(Frame.Identity, v.Select(V).ToList());
                Fill(Frame.Identity, v.Select(p => V(p + lift)).ToList());
            }
            // The lifted outline is stored as an extra polyline so the top edge is drawn.
            CadEntity side = Entity(EntityKind.Polyline);
            side.Points = v.Select(p => p + lift).ToList();
            Store(side);
            // Vertical edges go at every original point of lines and polylines, at the first and
            // last sampled vertex of other open shapes, and nowhere on circles.
            foreach (CadPoint start in output.Kind == EntityKind.Circle ? new List<CadPoint>() : ((output.Kind is EntityKind.Line or EntityKind.Polyline) ? output.Points : [v[0], v[^1]]))
            {
                CadEntity edge = Entity(EntityKind.Line);
                edge.Points = [start, start + lift];
                Store(edge);
            }
        }

        private void Text(CSMath.XYZ at, double height, double rotation, string value)
            => Text(at, height, rotation, value, CSMath.XYZ.AxisZ);

        private CadPoint Transform(MLine.Vertex v) => Transform(v.Position);

        private void Immersive(Dimension dimension, string reason)
        {
            // A reason is optional here; the generic notices below are issued either way.
            if (reason != null)
                Issue(reason);
            if (dimension.Block != null && dimension.Block.Entities.Count > 0)
            {
                foreach (Entity child in dimension.Block.Entities)
                    Convert(child, frame, layer, color, depth + 1);
                Issue("Dimensions imported as static geometry");
            }
            else
                Issue("Dimensions without geometry skipped");
        }

        private void Aligned(DimensionAligned dimension, bool rotated)
        {
            // Only extension lines perpendicular to the measured direction can be represented; any
            // nonzero or non-finite oblique angle falls back.
            if (!double.IsFinite(dimension.ExtLineRotation) || Math.Abs(dimension.ExtLineRotation) > 1e-12)
            {
                Immersive(dimension, "Dimensions with oblique extension lines that cannot be represented");
                return;
            }
            Frame basis;
            try
            {
                // Frame.Ocs signals an unusable normal by throwing InvalidDataException, which is
                // turned into the fallback here.
                basis = Frame.Ocs(dimension.Normal);
            }
            catch (System.IO.InvalidDataException)
            {
                Immersive(dimension, "Dimensions with an invalid normal that cannot be represented");
                return;
            }
            foreach (CSMath.XYZ point in new[] { dimension.SecondPoint, dimension.DefinitionPoint })
            {
                CSMath.XYZ o = point - dimension.FirstPoint;
                double dn = Length(o), outside = o.X * basis.Z.X + o.Y * basis.Z.Y + o.Z * basis.Z.Z;
                // Each point must lie in the plane through FirstPoint; the tolerance is relative
                // to the point's distance, with a floor of 1.
                if (!double.IsFinite(dn) || !double.IsFinite(outside) || Math.Abs(outside) > 1e-8 * Math.Max(1, dn))
                {
                    Immersive(dimension, "Dimensions with points outside their plane that cannot be represented");
                    return;
                }
            }
            // Measured dimension: along the stored angle (LINEAR), or along the segment (ALIGNED)
            CSMath.XYZ along;
            if (rotated)
            {
                double angle = ((DimensionLinear)dimension).Rotation;
                if (!double.IsFinite(angle))
                {
                    Immersive(dimension, "Dimensions with an invalid angle that cannot be represented");
                    return;
                }
                // The stored angle is measured in the object's own plane, so it is mapped through
                // the OCS basis into world space.
                along = basis.Vector(new CSMath.XYZ(Math.Cos(angle), Math.Sin(angle), 0));
            }
            else
            {
                CSMath.XYZ chord = dimension.SecondPoint - dimension.FirstPoint;
                double cn = Length(chord);
                // Coincident first and second points give no direction to measure along.
                if (!double.IsFinite(cn) || cn < 1e-10)
                {
                    Immersive(dimension, "Cote degenerate nereprezentabile semantic");
                    return;
                }
                along = chord * (1 / cn);
            }
            // The offset direction is the normal crossed with the measured direction; a near-zero
            // result or a direction leaving the plane falls back.
            CSMath.XYZ across = Cross(basis.Z, along);
            double across_length = Length(across);
            if (!double.IsFinite(across_length) || across_length < 1e-10 || Math.Abs(along.X * basis.Z.X + along.Y * basis.Z.Y + along.Z * basis.Z.Z) > 1e-8)
            {
                Immersive(dimension, "Dimensions with points outside their plane that cannot be represented");
                return;
            }
            across *= 1 / across_length;
            // The canvas is first mapped through the parent frame, which may mirror. The dimension itself must then remain uniform.
            CSMath.XYZ du = frame.Vector(along), dv = frame.Vector(across);
            // Both directions are projected onto the canvas XY plane and must keep equal length
            // and stay perpendicular. Example: a parent frame scaling X by 2 and Y by 1 gives dx =
            // 2 and dy = 1, so the dimension falls back. A mirror keeps lengths and right angles,
            // so it passes.
            double dx = double.Hypot(du.X, du.Y), dy = double.Hypot(dv.X, dv.Y),
                orthogonality = dx > 0 && dy > 0 ? (du.X / dx) * (dv.X / dy) + (du.Y / dx) * (dv.Y / dy) : double.NaN;
            if (!double.IsFinite(dx) || !double.IsFinite(dy) || dx <= 0 || dy <= 0 || Math.Abs(dx - dy) > 1e-8 * Math.Max(dx, dy) || !double.IsFinite(orthogonality) || Math.Abs(orthogonality) > 1e-8)
            {
                Immersive(dimension, "Non-uniformly scaled or skewed dimensions that cannot be represented");
                return;
            }

            CadEntity output = Entity(EntityKind.Dimension);
            output.Points = [Transform(dimension.FirstPoint), Transform(dimension.SecondPoint), Transform(dimension.DefinitionPoint)];
            // The definition point serves as the record's center.
            output.Center = output.Points[2];
            output.DimensionMode = rotated ? CadDimensionMode.Rotated : CadDimensionMode.Aligned;
            // Through the normal derived from the stored direction, to remain true after mirroring
            output.DimensionAngle = rotated ? Math.Atan2(du.Y, du.X) : 0;
            // Legend: default the measured length, or the DXF override
            output.Text = dimension.Text ?? "";
            // Text height is scaled by how the parent frame stretches the offset direction.
            output.Height = dimension.GetActiveDimensionStyle().TextHeight * dy;
            CadDimensionLayout dimensionLayout = default;
            // The height must be positive and finite, and CadDimension.TryLayout must accept the
            // record before it is stored.
            if (!double.IsFinite(output.Height) || output.Height <= 0 || !CadDimension.TryLayout(output, out dimensionLayout))
            {
                Immersive(dimension, "Degenerate dimensions or dimensions with an invalid height that cannot be represented");
                return;
            }
            Store(output);
            Issue("Dimension styles imported with a simplified representation");
            // A user-placed text position is kept only when FiniteHatch accepts the stored middle
            // point.
            if (dimension.IsTextUserDefinedLocation && FiniteHatch(dimension.TextMiddlePoint))
                output.DimensionTextPosition = Transform(dimension.TextMiddlePoint);
            // A zero or non-finite text rotation leaves the default rotation in place.
            if (dimension.TextRotation != 0 && double.IsFinite(dimension.TextRotation))
                output.DimensionTextRotation = dimension.TextRotation;
            if (double.IsFinite(dimension.HorizontalDirection))
                output.DimensionHorizontal = dimension.HorizontalDirection;
        }
    }
}
