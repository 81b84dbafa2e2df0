/*
 * Converts one parsed drawing entity into MitaNia CadEntity items by testing its runtime type, and
 * recurses through block references. Convert first enforces the nesting and work limits, then
 * resolves the layer and colour it inherits, and opens a scope that the helper methods share. It
 * tries the annotation conversion before the type switch. Each case either builds an item and
 * passes it to Add, or hands points to AddPath and the mesh and text helpers. Results accumulate
 * in _target, and lossy conversions are reported through Issue. Entities that match no case, or
 * that leave the switch by break, fall back to proxy geometry, then to BoxDisplay, and are
 * otherwise reported as unsupported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using CSMath;
using CadColors = MitaNia.Core.CadColors;
using CadCurves = MitaNia.Core.CadCurves;
using CadEntity = MitaNia.Core.CadEntity;
using CadImages = MitaNia.Core.CadImages;
using CadPoint = MitaNia.Core.CadPoint;
using CadPolylineWidths = MitaNia.Core.CadPolylineWidths;
using CadRender = MitaNia.Core.CadRender;
using EntityKind = MitaNia.Core.EntityKind;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        /// <summary>
        /// Maps the entity through frame into the target. Inside a block, inheritedLayer replaces
        /// layer "0" and inheritedColor resolves BYBLOCK colours. Each nested insert increases
        /// depth by one.
        /// </summary>
        private void Convert(Entity entity, Frame frame, string? inheritedLayer = null, string? inheritedColor = null, int depth = 0)
        {
            // Depth is checked before any work, so a deeply nested block chain throws and aborts
            // the whole import instead of recursing without bound.
            if (depth > MaxBlockNesting)
                throw new InvalidDataException($"Blocks are nested deeper than {MaxBlockNesting} levels.");
            // _visited is incremented on every call, including recursive calls and entities that
            // are later skipped as invisible. The limit therefore bounds total work even when a
            // small block is expanded many times through arrays.
            if (++_visited > MaxImportWork)
                throw new InvalidDataException("The import exceeds the limit of 50,000,000 converted objects.");

            // A missing layer counts as "0". Only layer-0 entities inside a block take the
            // insert's layer; entities at top level keep "0" because inheritedLayer is null there.
            string layer = entity.Layer?.Name ?? "0";
            if (layer == "0" && inheritedLayer != null)
                layer = inheritedLayer;
            // A null colour means "follow the layer". BYBLOCK takes the inherited colour. At top
            // level there is nothing to inherit, so the literal "BYBLOCK" is kept. A nested entity
            // with no inherited colour falls back to null.
            string? color;
            if (entity.Color.IsByLayer)
                color = null;
            else if (entity.Color.IsByBlock)
                color = inheritedColor ?? (depth == 0 ? "BYBLOCK" : null);
            else
                color = ColorText(entity.Color);

            // This test comes after the limit checks, so invisible entities still count toward
            // _visited. The return happens before a scope is opened.
            if (entity.IsInvisible)
            {
                Issue("Invisible objects skipped");
                return;
            }

            // The helpers below share this entity's state until Convert returns.
            using var scope = Enter(entity, frame, layer, color, depth, inheritedColor);
            // Annotation42 gets a factory for this entity's items and a point mapper. When it
            // produces an item, that item wins and none of the type cases below run.
            CadEntity? annotation = Annotation42(entity, frame, kind => Create(entity, layer, color, kind), point => ToPoint(frame, point));
            if (annotation is not null)
            {
                Add(annotation);
                return;
            }

            // The closure binds this entity, frame, layer and colour, so the mesh, face and box
            // helpers can emit paths without those arguments.
            Action<IEnumerable<XYZ>, bool, string?> addPath = (points, closed, issue) => AddPath(entity, frame, layer, color, points, closed, issue);

            // The first matching case wins, so case order matters for related types. A case that
            // fails its when guard lets later cases or the fallback after the switch handle the
            // entity.
            switch (entity)
            {
                case Insert insert:
                {
                    // Without a definition nothing can be expanded, and the reference is skipped
                    // without adding any item.
                    if (insert.Block is null)
                    {
                        Issue("Block references without a definition skipped");
                        return;
                    }
                    // _blockPath holds the handles of the blocks being expanded on the current
                    // recursion path. Add returns false when the block already contains itself
                    // directly or through other blocks.
                    if (!_blockPath.Add(insert.Block.Handle))
                    {
                        Issue("Self-referencing block references skipped");
                        return;
                    }
                    try
                    {
                        // Row and column counts below 1 are clamped to 1, so a plain insert is
                        // treated as a 1×1 array.
                        int rows = Math.Max(1, (int)insert.RowCount);
                        int columns = Math.Max(1, (int)insert.ColumnCount);
                        // The product is taken in long to avoid int overflow. For example, 2000 ×
                        // 1000 = 2,000,000 exceeds the limit and throws.
                        if ((long)rows * columns > 1000000L)
                            throw new InvalidDataException("The block array exceeds the import limit.");
                        Frame ocs = Frame.Ocs(insert.Normal);
                        XYZ basePoint = insert.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
                        for (int row = 0; row < rows; row++)
                        {
                            for (int column = 0; column < columns; column++)
                            {
                                // The rotation and scale frame is rebuilt for each cell because
                                // its origin is replaced below.
                                Frame local = Frame.RotationScale(insert.Rotation, insert.XScale, insert.YScale, insert.ZScale);
                                XYZ offset = new XYZ(column * insert.ColumnSpacing, row * insert.RowSpacing, 0);
                                // The cell offset is rotated but not scaled, so array spacing is
                                // not multiplied by the insert's scale. The scaled base point is
                                // subtracted so that it lands on the insertion point. Example:
                                // base point (1,0), scale 2, rotation 0, insert at (10,0), cell
                                // (0,0) gives an origin of 10 − 2 = 8, and the base point maps to
                                // 8 + 2 = 10.
                                local = local with { Origin = insert.InsertPoint + Frame.RotationScale(insert.Rotation, 1, 1, 1).Apply(offset) - local.Apply(basePoint) };
                                // Block coordinates pass through the local frame, the insert's OCS
                                // and the parent frame in one composed frame.
                                Frame blockFrame = frame.Compose(ocs.Compose(local));
                                // Attribute definitions inside the block are not drawn here.
                                // Visible attribute values come from the insert's own attributes
                                // below.
                                foreach (Entity child in InDrawOrder56(insert.Block))
                                {
                                    if (child is not AttributeDefinition)
                                        Convert(child, blockFrame, layer, color ?? LayerColor(layer), depth + 1);
                                }
                            }
                        }
                        // Attributes are converted once, not once per array cell. They use the
                        // parent frame, and their colour is passed through without the LayerColor
                        // fallback.
                        foreach (AttributeEntity attribute in insert.Attributes)
                            Convert(attribute, frame, layer, color, depth + 1);
                        if (insert.Block.IsDynamic || insert.SpatialFilter is not null)
                            Issue("Dynamic or clipped blocks imported as static geometry");
                        // This issue is recorded for every expanded insert, including ones that
                        // produced no items.
                        Issue("INSERT references expanded into 2D objects");
                    }
                    finally
                    {
                        // The finally block removes the handle even when a child throws. This lets
                        // sibling inserts of the same block expand again, because only true
                        // self-reference is rejected.
                        _blockPath.Remove(insert.Block.Handle);
                    }
                    return;
                }

                case Line line:
                {
                    // A line keeps its two mapped endpoints. Thickness is extruded along the OCS Z
                    // axis, transformed as a vector so that it ignores translation.
                    CadEntity item = Create(entity, layer, color, EntityKind.Line);
                    item.Points = [ToPoint(frame, line.StartPoint), ToPoint(frame, line.EndPoint)];
                    Add(item);
                    if (line.Thickness != 0)
                        Extrude(item, frame.Vector(Frame.Ocs(line.Normal).Z * line.Thickness));
                    return;
                }

                case Arc arc:
                    AddArc(entity, frame, layer, color, arc.Center, arc.Normal, arc.Radius, arc.StartAngle, arc.EndAngle, false, arc.Thickness);
                    return;

                case Circle circle:
                    // A circle is handled as a closed arc sweeping 0 to 2π.
                    AddArc(entity, frame, layer, color, circle.Center, circle.Normal, circle.Radius, 0, 2 * Math.PI, true, circle.Thickness);
                    return;

                case LwPolyline lw:
                {
                    // The native bulged form is kept only when the frame is a similarity (so arcs
                    // stay arcs), the normal is world Z and there are at least two vertices.
                    // Elevation supplies the Z value.
                    if (frame.IsSimilarity && lw.Normal.Equals(XYZ.AxisZ) && lw.Vertices.Count >= 2)
                    {
                        CadEntity item = Create(entity, layer, color, EntityKind.Polyline);
                        item.Points = lw.Vertices.Select(v => ToPoint(frame, new XYZ(v.Location.X, v.Location.Y, lw.Elevation))).ToList();
                        item.Closed = lw.IsClosed;
                        // A mirroring frame reverses the turning direction of arcs, so bulge signs
                        // are negated when the orientation is negative.
                        double flip = frame.Orientation2D < 0 ? -1 : 1;
                        List<double> bulges = lw.Vertices.Select(v => v.Bulge * flip).ToList();
                        // Bulges are stored only if at least one is non-zero, within 1e-12.
                        // Otherwise the polyline is treated as straight.
                        item.Bulges = bulges.Any(b => Math.Abs(b) > 1e-12) ? bulges : null;
                        // Widths scale by the length of the transformed X axis. For a similarity
                        // that equals the uniform scale; for example, scale 2 rotated 90° gives X
                        // = (0,2) and a factor of 2.
                        double widthScale = double.Hypot(frame.X.X, frame.X.Y);
                        if (UniformWidth(lw))
                        {
                            // With a uniform width, the first vertex's start width is used, or the
                            // constant width if that start width is zero.
                            item.Width = lw.Vertices[0].StartWidth != 0 ? lw.Vertices[0].StartWidth * widthScale : lw.ConstantWidth * widthScale;
                        }
                        else
                        {
                            // With varying widths, the constant width is the base, and
                            // CadPolylineWidths.Normalize receives the scaled per-vertex start and
                            // end widths.
                            item.Width = lw.ConstantWidth * widthScale;
                            CadPolylineWidths.Normalize(item,
                                lw.Vertices.Select(v => v.StartWidth * widthScale).ToList(),
                                lw.Vertices.Select(v => v.EndWidth * widthScale).ToList());
                        }
                        Add(item);
                        if (lw.Thickness != 0)
                            Extrude(item, frame.Vector(new XYZ(0, 0, lw.Thickness)));
                        return;
                    }

                    // On the general path, the target count is recorded so that thickness is
                    // applied only if AddPath actually added an item. Bulges are expanded into
                    // points in OCS and then mapped to world space before AddPath applies the
                    // frame.
                    int before = _target.Count;
                    Frame ocs = Frame.Ocs(lw.Normal);
                    AddPath(entity, frame, layer, color,
                        Bulges(lw.Vertices.Select(v => (new XYZ(v.Location.X, v.Location.Y, lw.Elevation), v.Bulge)).ToList(), lw.IsClosed).Select(p => ocs.Apply(p)),
                        lw.IsClosed,
                        lw.Vertices.Any(v => Math.Abs(v.Bulge) > 1e-12) ? "Polyline arcs approximated by segments" : null);
                    // Widths cannot be kept on this path, so any non-zero width is only reported.
                    if (lw.ConstantWidth != 0 || lw.Vertices.Any(v => v.StartWidth != 0 || v.EndWidth != 0))
                        Issue("Polyline widths skipped");
                    // The extrusion applies to the last item appended, which relies on AddPath
                    // adding at most one item for this path.
                    if (lw.Thickness != 0 && _target.Count > before)
                        Extrude(_target[_target.Count - 1], frame.Vector(Frame.Ocs(lw.Normal).Z * lw.Thickness));
                    return;
                }

                case Polyline2D polyline:
                {
                    // 2D polylines always take the segment path; their widths are neither kept nor
                    // reported here.
                    int before = _target.Count;
                    Frame ocs = Frame.Ocs(polyline.Normal);
                    AddPath(entity, frame, layer, color,
                        Bulges(polyline.Vertices.Select(v => (new XYZ(v.Location.X, v.Location.Y, polyline.Elevation), v.Bulge)).ToList(), polyline.IsClosed).Select(p => ocs.Apply(p)),
                        polyline.IsClosed,
                        polyline.Vertices.Any(v => Math.Abs(v.Bulge) > 1e-12) ? "Polyline arcs approximated by segments" : null);
                    if (polyline.Thickness != 0 && _target.Count > before)
                        Extrude(_target[_target.Count - 1], frame.Vector(Frame.Ocs(polyline.Normal).Z * polyline.Thickness));
                    return;
                }

                case Polyline3D polyline3D:
                    // 3D vertex locations are used directly, without any OCS mapping, and no issue
                    // is reported.
                    AddPath(entity, frame, layer, color, polyline3D.Vertices.Select(v => v.Location), polyline3D.IsClosed, null);
                    return;

                case PolyfaceMesh polyface:
                    // Mesh-like entities are drawn by helpers that emit their own paths through
                    // the shared closure.
                    PolyfaceDisplay(polyface, frame, addPath);
                    return;

                case PolygonMesh polygonMesh:
                    PolygonMeshDisplay(polygonMesh, frame, addPath);
                    return;

                case Mesh mesh:
                    MeshDisplay(mesh, frame, addPath);
                    return;

                case ModelerGeometry modeler:
                    ModelerDisplay(modeler, frame, addPath);
                    return;

                // A light is stored as a text item of key=value properties. When DataRead is
                // false, the entity falls through to the fallback display.
                case CadLight light when light.DataRead:
                {
                    string type = LightType99(light);
                    CultureInfo invariant = CultureInfo.InvariantCulture;
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["type"] = type,
                        ["name"] = light.Name,
                        ["intensity"] = light.Intensity.ToString("R", invariant),
                        ["status"] = light.IsOn ? "on" : "off",
                        ["plotglyph"] = light.PlotGlyph ? "yes" : "no",
                    };
                    if (type == "spot" || type == "freespot" || type == "web" || type == "freeweb")
                    {
                        // Angles are converted from radians to degrees with at most three
                        // decimals; for example, π/4 becomes "45".
                        values["hotspot"] = (light.HotspotAngle * 180 / Math.PI).ToString("0.###", invariant);
                        values["falloff"] = (light.FalloffAngle * 180 / Math.PI).ToString("0.###", invariant);
                    }
                    // True colour is packed as 0xRRGGBB. Index colours 1 to 255 go through the
                    // palette, and any other index writes no colour key.
                    if (light.FilterColor.IsTrueColor || (light.FilterColor.Index > 0 && light.FilterColor.Index < 256))
                    {
                        int rgb = light.FilterColor.IsTrueColor
                            ? (light.FilterColor.R << 16) | (light.FilterColor.G << 8) | light.FilterColor.B
                            : CadColors.IndexRgb(light.FilterColor.Index);
                        values["color"] = CadColors.ToHex(rgb);
                    }
                    if (!light.CastShadows)
                    {
                        values["shadow"] = "off";
                    }
                    else
                    {
                        // Shadow types 1 and 2 have names. Every other value is written as sharp.
                        values["shadow"] = light.ShadowType switch
                        {
                            1 => "softmapped",
                            2 => "softsampled",
                            _ => "sharp",
                        };
                    }
                    // Attenuation keys are written for every light type except distant.
                    if (type != "distant")
                    {
                        values["attenuation"] = light.AttenuationType switch
                        {
                            1 => "linear",
                            2 => "squared",
                            _ => "none",
                        };
                        values["limits"] = light.UseAttenuationLimits ? "on" : "off";
                        values["start"] = light.AttenuationStart.ToString("R", invariant);
                        values["end"] = light.AttenuationEnd.ToString("R", invariant);
                    }
                    CadEntity item = Create(entity, layer, color, EntityKind.Text);
                    item.TextKind = "LIGHT";
                    item.Text = CadRender.Format(values);
                    // The height is twice the drawing's default text height, floored at 1e-6, so a
                    // zero header value still gives a positive size.
                    item.Height = Math.Max(_source.Header.TextHeightDefault, 1e-06) * 2;
                    // A point light stores only its position; all other types store position and
                    // target.
                    if (type == "point")
                        item.Points = [ToPoint(frame, light.Position)];
                    else
                        item.Points = [ToPoint(frame, light.Position), ToPoint(frame, light.Target)];
                    Add(item);
                    return;
                }

                // A section plane is stored as text with semicolon-separated properties. When
                // DataRead is false, it goes to the fallback.
                case CadSectionObject section when section.DataRead:
                {
                    CadEntity item = Create(entity, layer, color, EntityKind.Text);
                    CultureInfo invariant = CultureInfo.InvariantCulture;
                    // A true-colour indicator is written as hex, and an index colour as its
                    // number.
                    string indicator = section.IndicatorColor.IsTrueColor
                        ? CadColors.ToHex((section.IndicatorColor.R << 16) | (section.IndicatorColor.G << 8) | section.IndicatorColor.B)
                        : section.IndicatorColor.Index.ToString(invariant);
                    item.TextKind = "SECTIONPLANE";
                    // State 2 maps to boundary and 4 to volume; every other value is written as
                    // plane.
                    string state = section.State switch
                    {
                        2 => "boundary",
                        4 => "volume",
                        _ => "plane",
                    };
                    // The name is written last, except that a depth key may be appended after it.
                    item.Text = "state=" + state
                        + ";top=" + section.TopHeight.ToString("R", invariant)
                        + ";bottom=" + section.BottomHeight.ToString("R", invariant)
                        + ";transparency=" + section.IndicatorTransparency.ToString(invariant)
                        + ";indicator=" + indicator
                        + ";live=on;name=" + section.Name;
                    // Section text uses three times the default height, with the same 1e-6 floor
                    // as lights.
                    item.Height = Math.Max(_source.Header.TextHeightDefault, 1e-06) * 3;
                    item.Points = section.Vertices.Select(p => ToPoint(frame, p)).ToList();
                    if (section.Vertices.Count > 0 && section.BackLineVertices.Count > 0)
                    {
                        XYZ back = section.BackLineVertices[0];
                        XYZ front = section.Vertices[0];
                        // Depth is the planar distance between the first back-line vertex and the
                        // first vertex, in unmapped coordinates. For example, (0,0) and (3,4) give
                        // 5.
                        double sectionDepth = Math.Sqrt(Math.Pow(back.X - front.X, 2) + Math.Pow(back.Y - front.Y, 2));
                        item.Text = item.Text + ";depth=" + sectionDepth.ToString("R", CultureInfo.InvariantCulture);
                    }
                    Add(item);
                    return;
                }

                case Spline spline:
                {
                    // A spline defined only by fit points is rebuilt as a degree-3 curve through
                    // the mapped fit points.
                    if (FitOnlySpline98(spline))
                    {
                        CadEntity fitted = CadCurves.SplineThrough(spline.FitPoints.Select(p => ToPoint(frame, p)).ToList(), spline.IsClosed, 3);
                        CadEntity item = Create(entity, layer, color, EntityKind.Spline);
                        item.Points = fitted.Points;
                        item.Knots = fitted.Knots;
                        item.Degree = fitted.Degree;
                        item.FitPoints = fitted.FitPoints;
                        item.Closed = spline.IsClosed;
                        Add(item);
                        return;
                    }
                    if (EditableSpline(spline))
                    {
                        CadEntity item = Create(entity, layer, color, EntityKind.Spline);
                        item.Points = spline.ControlPoints.Select(p => ToPoint(frame, p)).ToList();
                        // Degree is clamped to the control-point count minus one; for example, 3
                        // control points with degree 3 give degree 2.
                        item.Degree = Math.Min(spline.Degree, spline.ControlPoints.Count - 1);
                        item.Knots = spline.Knots.ToList();
                        // Weights are kept only when there is one per control point and at least
                        // one differs from 1. Otherwise the curve is stored as non-rational.
                        item.Weights = spline.Weights.Count != spline.ControlPoints.Count || !spline.Weights.Any(w => w != 1)
                            ? null
                            : spline.Weights.ToList();
                        item.FitPoints = spline.FitPoints.Count >= 2 ? spline.FitPoints.Select(p => ToPoint(frame, p)).ToList() : null;
                        item.Closed = spline.IsClosed;
                        Add(item);
                        return;
                    }
                    // Splines that cannot stay editable are sampled into a path.
                    AddPath(entity, frame, layer, color, SplinePoints(spline), spline.IsClosed, null);
                    return;
                }

                case Leader leader:
                    // Leader vertices become an open polyline, and arrowheads and annotations are
                    // not drawn here.
                    AddPath(entity, frame, layer, color, leader.Vertices, false, null);
                    return;

                case MultiLeader multiLeader:
                    MultiLeaderDisplay(multiLeader, frame, addPath,
                        (position, height, rotation, text) => AddLabel(entity, frame, layer, color, position, height, rotation, text));
                    return;

                // A native multiline is kept only when it has at least two vertices, its normal is
                // within about 1e-6 of +Z, and the frame is a similarity. Otherwise it goes to the
                // fallback.
                case MLine mline when mline.Vertices.Count >= 2 && Frame.Ocs(mline.Normal).Z.Z > 0.999999 && frame.IsSimilarity:
                {
                    CadEntity item = Create(entity, layer, color, EntityKind.MLine);
                    item.Points = mline.Vertices.Select(v => ToPoint(frame, v.Position)).ToList();
                    item.Closed = mline.Flags.HasFlag(MLineFlags.Closed);
                    item.MLineStyle = mline.Style?.Name ?? "STANDARD";
                    List<double> offsets = mline.Style?.Elements.Select(e => e.Offset).ToList() ?? new List<double>();
                    // When there is no style, or the style has no elements, the offsets default to
                    // ±0.5.
                    item.MLineOffsets = offsets.Count > 0 ? offsets : [0.5, -0.5];
                    double scale = double.Hypot(frame.X.X, frame.X.Y);
                    item.MLineScale = mline.ScaleFactor * scale;
                    item.MLineJustification = (int)mline.Justification;
                    // Mirroring negates the offsets, and the justification maps through 2 − j,
                    // which swaps 0 and 2 and leaves 1 unchanged.
                    if (frame.Orientation2D < 0)
                    {
                        item.MLineOffsets = item.MLineOffsets.Select(o => -o).ToList();
                        item.MLineJustification = 2 - item.MLineJustification;
                    }
                    // Breaks are read after the offsets and scale are final, because they receive
                    // the finished item and the scale.
                    item.MLineBreaks = ReadMLineBreaks56(mline, item, scale);
                    Add(item);
                    return;
                }

                // Infinite lines and rays are stored as a base point and base + direction. A zero
                // direction fails the guard and goes to the fallback.
                case XLine xline when Length(xline.Direction) > 0:
                {
                    CadEntity item = Create(entity, layer, color, EntityKind.XLine);
                    item.Points = [ToPoint(frame, xline.FirstPoint), ToPoint(frame, xline.FirstPoint + xline.Direction)];
                    Add(item);
                    return;
                }

                case Ray ray when Length(ray.Direction) > 0:
                {
                    CadEntity item = Create(entity, layer, color, EntityKind.Ray);
                    item.Points = [ToPoint(frame, ray.StartPoint), ToPoint(frame, ray.StartPoint + ray.Direction)];
                    Add(item);
                    return;
                }

                case CadWipeoutBase wipeout:
                    // Wipeouts become the closed outline returned by ImageFrame.
                    AddPath(entity, frame, layer, color, ImageFrame(wipeout), true, null);
                    return;

                case Ellipse ellipse:
                {
                    XYZ axis = ellipse.MajorAxisEndPoint;
                    // The minor axis is normal × major, rescaled to |major| · ratio. Example:
                    // major (2,0,0), normal Z, ratio 0.5 gives cross (0,2,0), scaled by 2 · 0.5 /
                    // 2 = 0.5, so (0,1,0). A major axis parallel to the normal yields a zero minor
                    // axis.
                    XYZ perpendicular = Cross(ellipse.Normal, axis);
                    double perpendicularLength = Length(perpendicular);
                    XYZ minor = perpendicularLength > 0
                        ? perpendicular * (Length(axis) * ellipse.RadiusRatio / perpendicularLength)
                        : XYZ.Zero;
                    // Axes are mapped as vectors and the centre as a point, so translation affects
                    // only the centre.
                    XYZ majorAxis = frame.Vector(axis);
                    XYZ minorAxis = frame.Vector(minor);
                    XYZ center = frame.Apply(ellipse.Center);
                    double sweep = Sweep(ellipse.StartParameter, ellipse.EndParameter);
                    // A native ellipse is kept only if the mapped axes are still planar and
                    // orthogonal. The sign of the orientation tells whether the frame mirrors.
                    if (TryPlanarOrthogonalAxes(majorAxis, minorAxis, out double radiusX, out double radiusY, out double orientation))
                    {
                        CadEntity item = Create(entity, layer, color, EntityKind.Ellipse);
                        item.Center = new CadPoint(center.X, center.Y, center.Z);
                        item.Radius = radiusX;
                        item.RadiusY = radiusY;
                        item.Rotation = Math.Atan2(majorAxis.Y, majorAxis.X);
                        // A sweep within about 1e-9 of a full turn counts as a full ellipse, and
                        // no start or end angle is set.
                        if (!ellipse.IsFullEllipse && sweep < 6.283185306179586)
                        {
                            if (orientation > 0)
                            {
                                item.StartAngle = ellipse.StartParameter;
                                item.EndAngle = ellipse.StartParameter + sweep;
                            }
                            else
                            {
                                // For a mirrored ellipse the parameter range is negated and
                                // reversed; for example, start 0 with sweep π/2 becomes −π/2 to 0.
                                item.StartAngle = -(ellipse.StartParameter + sweep);
                                item.EndAngle = -ellipse.StartParameter;
                            }
                        }
                        Add(item);
                        return;
                    }
                    // The fallback samples the ellipse in its own coordinates. AddPath then maps
                    // the samples and closes the path only for a full ellipse.
                    string issue = Length(majorAxis) == 0 || Length(minorAxis) == 0
                        ? "Ellipses with zero axes imported as degenerate polylines"
                        : "Ellipses approximated by segments";
                    AddPath(entity, frame, layer, color,
                        Sample(t => ellipse.Center + axis * Math.Cos(t) + minor * Math.Sin(t), ellipse.StartParameter, sweep),
                        ellipse.IsFullEllipse, issue);
                    return;
                }

                case Hatch hatch:
                    AddHatch(entity, frame, layer, color, hatch);
                    return;

                case MText mtext:
                    AddMText(entity, frame, layer, color, mtext);
                    // This issue is recorded for every MTEXT, whether or not it has formatting.
                    Issue("MTEXT imported as single-line text; formatting and complex alignment skipped");
                    return;

                case AttributeBase attribute:
                {
                    // Every item AddText appends from this index onward receives the attribute
                    // marking.
                    int first = _target.Count;
                    int horizontal = (int)attribute.HorizontalAlignment;
                    int vertical = (int)attribute.VerticalAlignment;
                    // The alignment point is used only for horizontal values 1, 2 and 4, or for 0
                    // with a non-zero vertical value. Every other combination uses the insertion
                    // point.
                    bool aligned = horizontal >= 0 && horizontal <= 5 && horizontal != 3 && horizontal != 5 && (horizontal != 0 || vertical != 0);
                    AddText(entity, frame, layer, color, aligned ? attribute.AlignmentPoint : attribute.InsertPoint, attribute.Height, attribute.Rotation, attribute.Value, attribute.Normal);
                    for (int index = first; index < _target.Count; index++)
                    {
                        CadEntity item = _target[index];
                        MarkAttribute(item, attribute, attribute is AttributeDefinition);
                        if (aligned)
                        {
                            item.TextHAlign = horizontal;
                            item.TextVAlign = vertical;
                        }
                        // A width factor is stored only when it is positive and differs from 1.
                        if (Math.Abs(attribute.WidthFactor - 1) > 1e-12 && attribute.WidthFactor > 0)
                            item.TextWidthFactor = attribute.WidthFactor;
                        item.TextOblique = attribute.ObliqueAngle;
                        var style = attribute.Style;
                        // The style name is stored unless it is Standard, compared
                        // case-insensitively.
                        if (style is not null && !style.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                            item.TextStyle = style.Name;
                    }
                    return;
                }

                case TextEntity text:
                    AddText(entity, frame, layer, color, text.InsertPoint, text.Height, text.Rotation, text.Value, text.Normal);
                    return;

                case Point point:
                {
                    CadEntity item = Create(entity, layer, color, EntityKind.Point);
                    item.Center = ToPoint(frame, point.Location);
                    Add(item);
                    return;
                }

                case Solid solid:
                {
                    Frame ocs = Frame.Ocs(solid.Normal);
                    // The third and fourth corners are swapped so that the four points run around
                    // the outline. They are mapped from OCS before both the fill and the closed
                    // outline use them.
                    XYZ[] corners = new[] { solid.FirstCorner, solid.SecondCorner, solid.FourthCorner, solid.ThirdCorner }
                        .Select(p => ocs.Apply(p))
                        .ToArray();
                    Fill(frame, corners);
                    AddPath(entity, frame, layer, color, corners, true, null);
                    return;
                }

                case Face3D face:
                    Face3DDisplay(face, frame, addPath);
                    return;

                case DimensionLinear linear:
                    AddAlignedDimension(entity, frame, layer, color, linear, true);
                    return;

                case DimensionAligned alignedDimension:
                    AddAlignedDimension(entity, frame, layer, color, alignedDimension, false);
                    return;

                case Dimension dimension:
                    AddDimension(entity, frame, layer, color, dimension, null);
                    return;

                case Ole2Frame ole:
                {
                    // Without data, or with a zero-width or zero-height frame, break leaves the
                    // switch and the fallback display handles the OLE frame.
                    byte[]? data = OleOf(ole).Item1;
                    XYZ upperLeft = ole.UpperLeftCorner;
                    XYZ lowerRight = ole.LowerRightCorner;
                    if (data is null || lowerRight.X == upperLeft.X || lowerRight.Y == upperLeft.Y)
                        break;
                    CadEntity item = Create(entity, layer, color, EntityKind.Image);
                    // The embedded image is registered under a name built from the entity handle
                    // in hex.
                    item.ImagePath = CadImages.AddEmbedded($"OLE {ole.Handle:X}", data);
                    // The three points are lower-left, lower-right and upper-left, all at the
                    // upper-left corner's Z value.
                    item.Points =
                    [
                        ToPoint(frame, new XYZ(upperLeft.X, lowerRight.Y, upperLeft.Z)),
                        ToPoint(frame, new XYZ(lowerRight.X, lowerRight.Y, upperLeft.Z)),
                        ToPoint(frame, upperLeft),
                    ];
                    Add(item);
                    return;
                }
            }

            // Proxy graphics are tried first, and only count as handled when the helper reports
            // success. BoxDisplay comes next; if both fail, the object name is reported as
            // unsupported.
            if (entity.ProxyGeometries.Count > 0 && ProxyGeometryDisplay(entity, frame, layer, color))
                return;
            if (!BoxDisplay(entity, addPath))
                Issue("Unsupported object type skipped: " + entity.ObjectName);
        }
    }
}
