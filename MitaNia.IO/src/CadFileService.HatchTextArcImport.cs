/*
 * Converts DXF/DWG hatches, multi-line and single-line text, and arcs or circles read by ACadSharp
 * into the importer's CadEntity model, mapping each through its object coordinate system (OCS) and
 * the current placement frame. ImportHatch turns every boundary path into a closed polyline, then
 * tries to keep a real fill: first the hatch as a whole, then split into touching parts, then into
 * even-odd parts, and otherwise only the outlines. Hatch sampling draws on a point budget per
 * hatch and on one shared across the import through importer._hatchPoints. Text and curves fall
 * back to approximations when the frame is not a similarity, and each loss is reported through
 * importer.Issue.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        internal sealed partial class ConversionState
        {
            /// <summary>
            /// Builds outline contours first, because every fill strategy below and the
            /// outline-only fallback start from them; it returns early once any fill is stored, and
            /// otherwise stores the contours.
            /// </summary>
            internal void ImportHatch(Hatch hatch)
            {
                // A hatch with no boundary paths yields nothing and raises no issue.
                if (hatch.Paths == null || hatch.Paths.Count == 0) return;
                // The shared counter is checked before any sampling, so once an earlier hatch has
                // used up the total budget, every later hatch is skipped.
                if (hatch.Paths.Count > MaxHatchPaths || importer._hatchPoints >= MaxTotalHatchPoints) { importer.Issue("HATCH exceeding the boundary or sampling limits skipped"); return; }
                Frame ocs;
                // Frame.Ocs signals an unusable normal by throwing InvalidDataException, which is
                // caught here and turned into a skip.
                try { ocs = Frame.Ocs(hatch.Normal); }
                catch (InvalidDataException) { importer.Issue("HATCH with an invalid normal skipped"); return; }
                if (!double.IsFinite(hatch.Elevation)) { importer.Issue("HATCH with an invalid elevation skipped"); return; }
                var contours = new List<CadEntity>();
                var rejected = new HashSet<string>();
                // Only these three island styles count as fillable; any other style leads to the
                // "unknown island style" outline path further down.
                bool filled = hatch.Style is HatchStyleType.Normal or HatchStyleType.Outer or HatchStyleType.Ignore;
                bool solidFill = hatch.IsSolid && filled;
                bool gradient = hatch.GradientColor?.Enabled == true;
                // Text islands end fill import for the whole hatch, even when only one path
                // carries the flag.
                bool textIslands = hatch.Paths.Any(path => path != null && (path.Flags & BoundaryPathFlags.TextIsland) != 0);
                // Passed to ReadHatchBoundary so that it knows whether the sampled boundary is
                // meant to be filled.
                bool fillableContours = solidFill && !gradient && !textIslands;
                bool approximated = false;
                int localSampled = 0;
                foreach (var path in hatch.Paths)
                {
                    // The budget is the smaller of what this hatch and the whole import have left;
                    // for example, 900 points already used here against a hatch limit of 1000
                    // leaves at most 100.
                    int remainingSamples = Math.Min(MaxHatchPoints - localSampled, MaxTotalHatchPoints - importer._hatchPoints);
                    var boundary = ReadHatchBoundary(path, hatch.Elevation, remainingSamples, fillableContours);
                    localSampled += boundary.Generated;
                    importer._hatchPoints += boundary.Generated;
                    // Reaching the budget drops the whole hatch, including any contours already
                    // built, and its points stay counted against the shared budget.
                    if (boundary.Limited) { importer.Issue("HATCH exceeding the boundary or sampling limits skipped"); return; }
                    // A path that cannot be read is recorded by reason and skipped, so the other
                    // paths still produce outlines.
                    if (boundary.Points == null) { rejected.Add(boundary.Reason); continue; }
                    var contour = importer.Entity(EntityKind.Polyline);
                    // Boundary points are OCS coordinates at the hatch elevation; they go to world
                    // space via ocs.Apply and then through the importer's placement transform.
                    contour.Points = boundary.Points.Select(ocs.Apply).Select(point => importer.Transform(point)).ToList();
                    contour.Closed = true;
                    if (contour.Points.Any(point => !Finite(point))) { rejected.Add("HATCH boundaries with an invalid 2D projection skipped"); continue; }
                    var projection = contour.Points.Select(V).ToList();
                    // Exact boundaries skip the area test; approximated ones must still enclose
                    // area once projected to 2D.
                    if (!boundary.Exact && !HasHatchArea(projection)) { rejected.Add("HATCH boundaries with a degenerate 2D projection skipped"); continue; }
                    contours.Add(contour);
                    approximated |= boundary.Approximated;
                }

                // The HashSet reports each rejection reason once, however many paths hit it.
                foreach (string reason in rejected) importer.Issue(reason);
                if (contours.Count == 0) return;

                // When importer._solidHatchesOnly is set, only solid, non-gradient fills are kept
                // as fills; patterns and gradients then fall to the outline path.
                if (filled && !textIslands && (!importer._solidHatchesOnly || solidFill && !gradient))
                {
                    // A fill is attempted only when every path produced a contour, so a partly
                    // read hatch never becomes a fill missing some of its loops.
                    if (contours.Count == hatch.Paths.Count && rejected.Count == 0)
                    {
                        var block = importer.Entity(EntityKind.Hatch);
                        block.HatchLoops = contours.Select(contour => contour.Points).ToList();
                        // Maps the island style to 0 for Normal (and any other value), 1 for Outer
                        // and 2 for Ignore.
                        block.HatchStyle = hatch.Style switch { HatchStyleType.Outer => 1, HatchStyleType.Ignore => 2, _ => 0 };
                        // With Outer or Ignore, loops deeper than the style allows are dropped;
                        // for Outer, loops at depth 0 and 1 remain, and for Ignore only depth 0
                        // remains.
                        if (block.HatchStyle != 0 && CadHatch.TryGetDepths(block, out var depths, out _))
                        {
                            int deepest = block.HatchStyle == 1 ? 1 : 0;
                            block.HatchLoops = block.HatchLoops.Where((_, index) => depths[index] <= deepest).ToList();
                        }

                        if (hatch.GradientColor?.Enabled == true)
                        {
                            block.GradientName = GradientCommandName(hatch.GradientColor.Name);
                            block.GradientAngle = hatch.GradientColor.Angle;
                            block.GradientShifted = hatch.GradientColor.Shift != 0;
                            // The first gradient stop sets the entity colour; a second colour is
                            // copied only for a two-colour gradient.
                            if (hatch.GradientColor.Colors.Count > 0) block.Color = GradientColorText(hatch.GradientColor.Colors[0].Color);
                            if (hatch.GradientColor.Colors.Count > 1 && !hatch.GradientColor.IsSingleColorGradient)
                                block.GradientColor2 = GradientColorText(hatch.GradientColor.Colors[1].Color);
                        }
                        else if (!hatch.IsSolid && hatch.Pattern is { } pattern)
                        {
                            // A pattern without a name is stored as USER; other names are
                            // upper-cased.
                            block.HatchPattern = string.IsNullOrEmpty(pattern.Name) ? "USER" : pattern.Name.ToUpperInvariant();
                            block.HatchScale = hatch.PatternScale;
                            block.HatchAngle = hatch.PatternAngle;
                            block.HatchDouble = hatch.IsDouble;
                            var source = pattern.Lines.Select(line => new CadHatchLine
                            {
                                Angle = line.Angle,
                                Base = new CadPoint(line.BasePoint.X, line.BasePoint.Y, 0),
                                Offset = new CadPoint(line.Offset.X, line.Offset.Y, 0),
                                Dashes = line.DashLengths.ToList()
                            });
                            // Pattern line bases and offsets are taken in the OCS plane at the
                            // hatch elevation and mapped with the same transform as the boundary,
                            // so the pattern stays aligned with the loops.
                            block.HatchLines = CadHatchPatterns.Transform(source, point => importer.Transform(ocs.Apply(new XYZ(point.X, point.Y, hatch.Elevation))));
                            // The first transformed pattern line base is used as the hatch origin;
                            // with no lines the origin is left at its default.
                            block.HatchOrigin = block.HatchLines.Count > 0 ? block.HatchLines[0].Base : default;
                        }

                        if (CadHatch.TryValidate(block, out string blockFailure))
                        {
                            importer.Store(block);
                            // Associativity is recorded only when this hatch is not nested inside
                            // an insert (depth 0) and some path references source entities; the
                            // distinct handles and the transformed seed points are kept with the
                            // entity.
                            if (hatch.IsAssociative && depth == 0 && hatch.Paths.Any(path => path.Entities.Count > 0))
                                importer._associativeHatches.Add((block,
                                    hatch.Paths.SelectMany(path => path.Entities).Select(entity => entity.Handle).Distinct().ToList(),
                                    hatch.SeedPoints.Select(seed => importer.Transform(ocs.Apply(new XYZ(seed.X, seed.Y, hatch.Elevation)))).ToList(),
                                    hatch));
                            if (approximated) importer.Issue("Curves in HATCH boundaries approximated by segments");
                            return;
                        }

                        // Splitting loops that touch is tried first; it is accepted here only when
                        // the split was not truncated.
                        var touchingParts = SplitTouchingHatch56(block, out bool truncatedTouchingParts);
                        if (touchingParts != null && touchingParts.Count > 0 && !truncatedTouchingParts)
                        {
                            foreach (CadEntity part in touchingParts) importer.Store(part);
                            if (approximated) importer.Issue("Curves in HATCH boundaries approximated by segments");
                            return;
                        }

                        // Falls back to even-odd decomposition of the loops, capped by the 20000
                        // argument.
                        var evenOddParts = CadHatchFill106.EvenOddParts(block.HatchLoops, 20000);
                        if (evenOddParts != null)
                        {
                            var safeParts = new List<CadEntity>();
                            foreach (var polygons in evenOddParts)
                            {
                                // Each part is a clone of the full hatch with a new Id, so it
                                // keeps the pattern and gradient settings but is stored as a
                                // separate entity.
                                var part = Geometry.Clone(block);
                                part.Id = Guid.NewGuid();
                                part.HatchLoops = polygons;
                                if (!CadHatch.TryValidate(part, out _))
                                {
                                    // A part that fails validation is retried with its first
                                    // polygon alone; if that also fails, the part is dropped.
                                    part.HatchLoops = new List<List<CadPoint>> { polygons[0] };
                                    if (!CadHatch.TryValidate(part, out _)) continue;
                                }

                                safeParts.Add(part);
                            }

                            if (safeParts.Count > 0)
                            {
                                foreach (CadEntity part in safeParts) importer.Store(part);
                                if (approximated) importer.Issue("Curves in HATCH boundaries approximated by segments");
                                return;
                            }
                        }

                        // A truncated touching split is used only as a last resort, and the lost
                        // island detail is reported.
                        if (touchingParts != null && touchingParts.Count > 0)
                        {
                            foreach (CadEntity part in touchingParts) importer.Store(part);
                            importer.Issue("HATCH islands crossing their boundary filled with the boundary");
                            if (approximated) importer.Issue("Curves in HATCH boundaries approximated by segments");
                            return;
                        }

                        // Reaching this point means no fill could be kept; execution falls through
                        // to store the contours as outlines.
                        importer.Issue($"Solid HATCH with unsupported topology or limits imported as boundary only: {blockFailure}");
                    }
                    else
                    {
                        importer.Issue("Solid HATCH with incomplete or invalid loops imported as boundary only");
                    }
                }
                else if (gradient)
                {
                    importer.Issue("Gradient HATCH imported as boundary only; the gradient is skipped");
                }
                else if (textIslands)
                {
                    importer.Issue("HATCH with special text islands imported as boundary only");
                }
                else if (!filled)
                {
                    importer.Issue("HATCH with an unknown island style imported as boundary only");
                }

                // Every route that did not return above ends here with outlines only, including
                // when the fill was refused.
                foreach (CadEntity contour in contours)
                    importer.Store(contour);
                importer.Issue("HATCH imported as boundary only; fill, pattern and associativity skipped");
                if (approximated) importer.Issue("Curves in HATCH boundaries approximated by segments");
            }

            /// <summary>
            /// Builds the text axes from the MTEXT normal and its direction vector. For example,
            /// with direction (2,0,0) and normal (0,0,1), the length is 2, the unit direction is
            /// (1,0,0), the dot product is 0, and the second axis is (0,1,0).
            /// </summary>
            internal void ImportMText(MText text)
            {
                XYZ normal = Frame.Ocs(text.Normal).Z;
                // AlignmentPoint is read here as a direction vector, so it must have finite,
                // non-zero length.
                double alignmentLength = Length(text.AlignmentPoint);
                if (!double.IsFinite(alignmentLength) || alignmentLength <= 0)
                {
                    importer.Issue("MTEXT with an invalid direction skipped");
                    return;
                }
                XYZ alignment = new XYZ(text.AlignmentPoint.X / alignmentLength, text.AlignmentPoint.Y / alignmentLength, text.AlignmentPoint.Z / alignmentLength);
                // The direction must lie in the text plane; a dot product with the normal above
                // 1e-8 rejects the entity.
                double alignmentDot = normal.X * alignment.X + normal.Y * alignment.Y + normal.Z * alignment.Z;
                XYZ secondAxis = Cross(normal, alignment);
                double secondLength = Length(secondAxis);
                if (!double.IsFinite(alignmentDot) || Math.Abs(alignmentDot) > 1e-8
                    || !double.IsFinite(secondLength) || secondLength <= 0)
                {
                    importer.Issue("MTEXT with a direction outside its plane skipped");
                    return;
                }
                secondAxis = new XYZ(secondAxis.X / secondLength, secondAxis.Y / secondLength, secondAxis.Z / secondLength);
                // Both axes pass through the placement frame; their XY lengths give the projected
                // width and height scale factors used below.
                XYZ xAxis = frame.Vector(alignment), yAxis = frame.Vector(secondAxis);
                double xLength = Math.Sqrt(xAxis.X * xAxis.X + xAxis.Y * xAxis.Y);
                double yLength = Math.Sqrt(yAxis.X * yAxis.X + yAxis.Y * yAxis.Y);
                CadEntity entity = importer.Entity(EntityKind.Text);
                entity.Center = importer.Transform(text.InsertPoint);
                entity.Text = NormalizePlainText(text.PlainText ?? text.Value ?? "");
                // Height scales by how much the frame stretches the vertical text axis in 2D; a
                // frame squashing that axis to zero gives height 0, which the check below rejects.
                entity.Height = text.Height * yLength;
                entity.Rotation = Math.Atan2(xAxis.Y, xAxis.X);
                if (!double.IsFinite(xLength) || xLength <= 0 || !double.IsFinite(entity.Height) || entity.Height <= 0)
                { importer.Issue("MTEXT with a degenerate projection or invalid height skipped"); return; }
                importer.Store(entity);
                // This frame tells whether the placement distorts the text axes non-uniformly, in
                // which case a single height value can only approximate the result.
                Frame flattened = new Frame(xAxis, yAxis, frame.Vector(normal), XYZ.Zero);
                if (!flattened.IsSimilarity) importer.Issue("Non-uniformly scaled text imported with an approximate height");
                // The 2D cross product of the unit projected axes is negative when the placement
                // mirrors the text.
                double cross = xAxis.X / xLength * (yAxis.Y / yLength) - xAxis.Y / xLength * (yAxis.X / yLength);
                if (cross < 0) importer.Issue("Mirrored MTEXT imported as single-line text; glyph mirroring skipped");
            }

            /// <summary>
            /// Maps single-line text through the OCS of its normal composed with the current frame,
            /// taking height and rotation from the mapped text axes.
            /// </summary>
            internal void ImportText(XYZ location, double height, double rotation, string text, XYZ normal)
            {
                // The composition maps OCS coordinates through the current frame, so location and
                // vectors below come out in target coordinates in one step.
                Frame ocs = frame.Compose(Frame.Ocs(normal));
                XYZ point = ocs.Apply(location);
                // Unit vectors along and across the baseline; for a rotation of π/2 the x axis is
                // (0,1), giving a stored rotation of π/2 under an identity frame.
                XYZ xAxis = ocs.Vector(new XYZ(Math.Cos(rotation), Math.Sin(rotation), 0));
                XYZ yAxis = ocs.Vector(new XYZ(-Math.Sin(rotation), Math.Cos(rotation), 0));
                CadEntity entity = importer.Entity(EntityKind.Text);
                entity.Center = new CadPoint(point.X, point.Y, point.Z);
                entity.Text = text ?? "";
                entity.Height = height * Math.Sqrt(yAxis.X * yAxis.X + yAxis.Y * yAxis.Y);
                entity.Rotation = Math.Atan2(xAxis.Y, xAxis.X);
                // Text whose projected height is zero, negative or NaN is not stored, and no issue
                // is raised for it.
                if (entity.Height > 0) importer.Store(entity);
                if (!ocs.IsSimilarity) importer.Issue("Non-uniformly scaled text imported with an approximate height");
            }

            /// <summary>
            /// Angles are in radians in the OCS of the normal; thickness extrudes the curve along
            /// the OCS Z axis.
            /// </summary>
            internal void ImportArc(XYZ center, XYZ normal, double radius, double start, double end, bool circle, double thickness)
            {
                Frame ocs = frame.Compose(Frame.Ocs(normal));
                XYZ offset = ocs.Vector(new XYZ(0, 0, thickness));
                // A similarity keeps a circle round; any other frame turns it into an ellipse, so
                // the curve is sampled as a polyline instead.
                if (!ocs.IsSimilarity)
                {
                    Frame planar = Frame.Ocs(normal);
                    bool degenerate = Length(ocs.X) == 0 || Length(ocs.Y) == 0;
                    string reason = degenerate ? "Curves with zero transform axes imported as degenerate polylines" : "Non-uniformly scaled or skewed curves approximated by segments";
                    // The target count before and after importer.Line shows whether a polyline was
                    // added, so extrusion only ever applies to a curve this call created.
                    int firstPath = importer._target.Count;
                    // A circle sweeps a full 2π; an arc uses Sweep from start to end. Points are
                    // built in the OCS plane around the center.
                    importer.Line(Sample(t => planar.Apply(center + new XYZ(radius * Math.Cos(t), radius * Math.Sin(t), 0)), start, circle ? Math.PI * 2 : Sweep(start, end)), circle, reason);
                    if (thickness != 0 && importer._target.Count > firstPath) importer.DrawMesh(importer._target[^1], offset);
                    return;
                }

                XYZ point = ocs.Apply(center);
                XYZ direction = ocs.Vector(new XYZ(1, 0, 0));
                CadEntity entity = importer.Entity(circle ? EntityKind.Circle : EntityKind.Arc);
                entity.Center = new CadPoint(point.X, point.Y, point.Z);
                // Radius scales by the projected length of the mapped x axis, which under a
                // similarity is the same in every direction.
                entity.Radius = radius * Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
                XYZ startDir = ocs.Vector(new XYZ(Math.Cos(start), Math.Sin(start), 0));
                XYZ endDir = ocs.Vector(new XYZ(Math.Cos(end), Math.Sin(end), 0));
                entity.StartAngle = Math.Atan2(startDir.Y, startDir.X);
                entity.EndAngle = Math.Atan2(endDir.Y, endDir.X);
                // A mirroring frame reverses the direction of travel, so the mapped angles are
                // swapped to keep a counter-clockwise arc over the same points. For example, under
                // x→-x, start 0 and end π/2 map to π and π/2, and after the swap the arc runs from
                // π/2 to π.
                if (ocs.Orientation2D < 0) (entity.StartAngle, entity.EndAngle) = (entity.EndAngle, entity.StartAngle);
                // A zero or NaN radius fails this test, so nothing is stored or extruded for it.
                if (!(entity.Radius > 0)) return;
                importer.Store(entity);
                if (thickness != 0) importer.DrawMesh(entity, offset);
            }
        }
    }
}
