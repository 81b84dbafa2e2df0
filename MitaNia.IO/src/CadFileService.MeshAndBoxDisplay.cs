/*
 * Turns ACadSharp mesh, solid, leader, spline and image entities into open or closed polylines,
 * filled faces and text, passing them to `poly` and `text` callbacks and to `Fill`. When an entity
 * has no drawable geometry, its bounding box is drawn as a wire box instead. The importer also
 * picks a base point and a display name for each entity, and caches decoded OLE payloads per
 * frame. Before import, `PrepareSolids92` facets ACIS bodies and polyface meshes in parallel into
 * `_prepared92`, and reports per-stage thread time and allocation when `ProfileStage` is set.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ACadSharp;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        private static readonly CadEntity DroppedPart56 = new();
        /// <summary>
        /// The table holds its keys weakly, so each frame's decoded payload is computed once and
        /// released along with the frame. A `Tuple` wraps the pair because the table's values must
        /// be reference types.
        /// </summary>
        private static readonly ConditionalWeakTable<Ole2Frame, Tuple<byte[], string>> OleContents = new();

        #region Polygonize count-grid vertices along their two families.

        /// <summary>
        /// Vertices are stored row by row, as M rows of N vertices. Each row and each column is
        /// drawn as a polyline, and then every grid cell is filled as a quad. For example, with m=3
        /// and n=4, vertex (1,2) is at index 1*4+2=6.
        /// </summary>
        private void PolygonMeshDisplay(PolygonMesh mesh, Frame frame,
            Action<IEnumerable<XYZ>, bool, string?> poly)
        {
            var m = mesh.MVertexCount;
            var n = mesh.NVertexCount;

            var vertices = mesh.Vertices.Select(vertex => vertex.Location).ToArray();

            // If the counts are invalid or there are too few vertices to fill the grid, all
            // vertices are drawn as one open polyline and nothing is filled.
            if (m <= 0 || n <= 0 || vertices.Length < m * n)
            {
                poly(vertices, false, null);

                return;
            }

            var closedM = mesh.Flags.HasFlag(PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM);
            var closedN = mesh.Flags.HasFlag(PolylineFlags.ClosedPolygonMeshInN);
            // The indices wrap, so that on a closed mesh i+1=m or j+1=n reuses row or column 0.
            // The expression parses as (i%m)*n + j%n; with m=3 and n=4, at(3,5) reads index 1.
            XYZ at(int i, int j) => vertices[i % m * n + j % n];

            for (var i = 0; i < m; ++i)
            {
                // A row runs along N, so it is closed only when the mesh is closed in N; the
                // columns below use the M flag.
                poly(Enumerable.Range(0, n).Select(j => at(i, j)), closedN, null);
            }

            for (var j = 0; j < n; ++j)
            {
                poly(Enumerable.Range(0, m).Select(i => at(i, j)), closedM, null);
            }

            // An open direction has one cell fewer than it has vertices, while a closed one adds a
            // cell that joins the last vertex back to the first. With m=3 open, the cells span
            // rows 0–1 and 1–2.
            for (var i = 0; i < (closedM ? m : m - 1); ++i)

            for (var j = 0; j < (closedN ? n : n - 1); ++j)
            {
                Fill(frame, [at(i, j), at(i + 1, j), at(i + 1, j + 1), at(i, j + 1)]);
            }
        }

        #endregion

        #region Faceted.

        /// <summary>
        /// Each face is a list of vertex indices. A face is skipped if it is null, has fewer than
        /// three corners, or has any index outside the vertex list. Each kept face is filled and
        /// also outlined as a closed polyline.
        /// </summary>
        private void MeshDisplay(Mesh mesh, Frame frame,
            Action<IEnumerable<XYZ>, bool, string?> poly)
        {
            foreach (var face in mesh.Faces)
            {
                if (face is null || face.Length < 3 || face.Any(index => index < 0 || (index >= mesh.Vertices.Count))) continue;

                var points = face.Select(index => mesh.Vertices[index]).ToArray();

                Fill(frame, points);

                poly(points, true, null);
            }
        }

        /// <summary>
        /// Each wire with at least two points becomes an open polyline. When the wire carries a
        /// transform, a point p maps to (XAxis*p.X + YAxis*p.Y + ZAxis*p.Z)*Scale + Translation.
        /// For example, p=(1,0,0) with XAxis=(0,1,0), Scale 2 and Translation (5,0,0) gives
        /// (5,2,0).
        /// </summary>
        private static void ModelerDisplay(ModelerGeometry body, Frame frame,
            Action<IEnumerable<XYZ>, bool, string?> poly)
        {
            var wires = false;

            foreach (var wire in body.Wires)
            {
                IEnumerable<XYZ> points;

                if (wire.Points is { Count: > 1 } WirePoints)
                {
                    points = WirePoints;

                    if (wire.ApplyTransformPresent)
                    {
                        // The projection is deferred and runs only when `poly` enumerates the
                        // points.
                        points = points
                            .Select(p =>
                                (
                                    wire.XAxis * p.X + wire.YAxis * p.Y + wire.ZAxis * p.Z
                                ) * wire.Scale + wire.Translation
                            );
                    }

                    poly(points, false, null);

                    wires = true;
                }
            }

            // A body with no drawable wire falls back to its bounding box, which is drawn only
            // when that box is finite.
            if (!wires)
            {
                BoxDisplay(body, poly);
            }
        }

        #endregion

        #region Multileader.

        /// <summary>
        /// Nothing is drawn if the leader has no context data.
        /// </summary>
        private static void MultiLeaderDisplay(MultiLeader leader, Frame frame,
            Action<IEnumerable<XYZ>, bool, string?> poly, Action<XYZ, double, double, string> text)
        {
            var context = leader.ContextData;

            if (context is null)
            {
                return;
            }

            foreach (var root in context.LeaderRoots)
            {
                foreach (var line in root.Lines)
                {
                    var points = line.Points;

                    if (points is not null && points.Count > 0)
                    {
                        // The root's connection point is appended, so each leader line ends at the
                        // landing.
                        poly([.. points, root.ConnectionPoint], false, null);
                    }
                }
            }

            if (context.HasTextContents && !string.IsNullOrEmpty(context.TextLabel))
            {
                // A height of zero or less falls back to 2.5. The label passes through
                // `PlainMText` before it is emitted.
                text(
                    context.TextLocation,
                    context.TextHeight > 0d ? context.TextHeight : 2.5,
                    context.TextRotation,
                    PlainMText(context.TextLabel)
                );
            }
        }

        #endregion

        #region Splines.

        private static IEnumerable<XYZ> SplinePoints(Spline spline)
        {
            // The code takes sixteen samples per control or fit point (whichever count is larger),
            // clamped to 64–4096. Ten control points give 160 samples, two give 64, and 300 give
            // 4096.
            var samples = Math.Clamp(Math.Max(spline.ControlPoints.Count, spline.FitPoints.Count) * 16, 64, 4096);

            try
            {
                // A sampling that throws one of the listed exceptions, or that returns fewer than
                // two points, falls through to the raw point lists.
                if (spline.TryPolygonalVertexes(samples, out var sampled) && sampled is not null && sampled.Count > 1)
                {
                    return sampled;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            {
            }

            // Fit points are preferred when there are at least two; otherwise the control polygon
            // is returned as it is.
            return spline.FitPoints.Count > 1 ? spline.FitPoints : spline.ControlPoints;
        }

        #endregion

        #region Image.

        /// <summary>
        /// The corners run from the insert point, along U by Size.X, then up V by Size.Y, and back
        /// along U.
        /// </summary>
        private static IEnumerable<XYZ> ImageFrame(CadWipeoutBase image)
        {
            var right = image.UVector * image.Size.X;
            var up = image.VVector * image.Size.Y;

            return [image.InsertPoint, image.InsertPoint + right, image.InsertPoint + right + up, image.InsertPoint + up];
        }

        #endregion

        #region Bounding boxes.

        /// <summary>
        /// Returns false without drawing when the box cannot be computed, is not finite, or has a
        /// non-finite coordinate. Otherwise it draws the bottom rectangle and, when the box has
        /// height, the top rectangle and four vertical edges.
        /// </summary>
        private static bool BoxDisplay(Entity entity,
            Action<IEnumerable<XYZ>, bool, string?> poly)
        {
            BoundingBox box;

            try
            {
                box = entity.GetBoundingBox();
            }
            catch (Exception ex) when (ex is NotImplementedException or NotSupportedException or InvalidOperationException or NullReferenceException or ArgumentException)
            {
                return false;
            }

            if (box.Extent != BoundingBoxExtent.Finite)
            {
                return false;
            }

            var min = box.Min;
            var max = box.Max;

            // The sum is not finite if any coordinate is NaN or infinite. Sums of very large
            // finite values can also overflow to infinity and are rejected.
            if (!double.IsFinite(min.X + min.Y + min.Z + max.X + max.Y + max.Z))
            {
                return false;
            }

            poly([
                new(min.X, min.Y, min.Z),
                new(max.X, min.Y, min.Z),
                new(max.X, max.Y, min.Z),
                new(min.X, max.Y, min.Z)
            ], true, null);

            // A flat box, where max.Z equals min.Z, is drawn as a single rectangle.
            if (max.Z != min.Z)
            {
                poly([
                    new(min.X, min.Y, max.Z),
                    new(max.X, min.Y, max.Z),
                    new(max.X, max.Y, max.Z),
                    new(min.X, max.Y, max.Z)
                ], true, null);

                foreach (var (x, y) in new[] { (min.X, min.Y), (max.X, min.Y), (max.X, max.Y), (min.X, max.Y) })
                {
                    poly([new(x, y, min.Z), new(x, y, max.Z)], false, null);
                }
            }

            return true;
        }

        #endregion

        #region Base points.

        private static CadPoint? BasePointOf(Entity entity)
        {
            // Inserts, text, solids and circles store their points in object coordinates, so those
            // points are mapped through the OCS built from the normal. The other cases are used as
            // stored. The first matching case wins.
            XYZ? p = entity switch
            {
                Insert i => Frame.Ocs(i.Normal).Apply(i.InsertPoint),
                TextEntity text => Frame.Ocs(text.Normal).Apply(text.InsertPoint),
                MText mtext => mtext.InsertPoint,
                Dimension dimension => dimension.DefinitionPoint,
                Spline spline => spline.ControlPoints.Count > 0 ? spline.ControlPoints[0] : (spline.FitPoints.Count > 0 ? spline.FitPoints[0] : null),
                Leader leader => leader.Vertices.Count > 0 ? leader.Vertices[0] : null,
                MultiLeader multileader => multileader.ContextData?.TextLocation,
                XLine xline => xline.FirstPoint,
                Ray ray => ray.StartPoint,
                CadWipeoutBase wipeout => wipeout.InsertPoint,
                Face3D face => face.FirstCorner,
                Solid solid => Frame.Ocs(solid.Normal).Apply(solid.FirstCorner),
                Mesh mesh => mesh.Vertices.Count > 0 ? mesh.Vertices[0] : null,
                Circle circle => Frame.Ocs(circle.Normal).Apply(circle.Center),
                Ellipse ellipse => ellipse.Center,
                _ => null
            };

            // Uses the same finite-sum test as the box check; a missing or non-finite point yields
            // null.
            return p is { X: var x, Y: var y, Z: var z } && double.IsFinite(x + y + z) ? new(x, y, z) : null;
        }

        #endregion

        #region Embedded objects.

        private static (byte[]? Data, string? Name) OleOf(Ole2Frame ole)
        {
            // `GetValue` runs `CadOle79.Read` only when the frame has no cached entry yet.
            var contents = OleContents.GetValue(ole, o =>
            {
                var (data, name) = CadOle79.Read(o.BinaryData);
                return Tuple.Create(data, name);
            });

            return (contents.Item1, contents.Item2);
        }

        #endregion

        #region Stable entity names.

        /// <summary>
        /// Tables are excluded from the block-name form and fall through to their object name. A
        /// missing block name gives empty quotes. Measurements are written with at most four
        /// decimals in invariant culture, so 12.34567 becomes 12.3457.
        /// </summary>
        private static string Describe(Entity entity) => entity switch
        {
            Insert insert when insert is not TableEntity => entity.ObjectName + " „" + insert.Block?.Name + "”",
            Ole2Frame frame => "OLE Object „" + (OleOf(frame).Name ?? "Embedded object") + "”",
            Dimension dimension => entity.ObjectName + " " + dimension.Measurement.ToString("0.####", CultureInfo.InvariantCulture),
            _ => entity.ObjectName ?? "UNKNOWN"
        };

        #endregion

        #region Solids.

        /// <summary>
        /// Does nothing when exploding, or when all block records together hold fewer than
        /// `FewestSolidsPrepared92` visible bodies and polyfaces. Workers write `_prepared92` and
        /// the shared counters at the same time; the counters are updated only through
        /// `Interlocked`.
        /// </summary>
        private void PrepareSolids92()
        {
            if (_explode)
            {
                return;
            }

            var solids = _source.BlockRecords
                .SelectMany(block => block.Entities)
                .Where(entity => entity is ModelerGeometry or PolyfaceMesh && !entity.IsInvisible)
                .ToArray();

            if (solids.Length < FewestSolidsPrepared92)
            {
                return;
            }

            long acisTicks = 0, acisBytes = 0, definitionTicks = 0, definitionBytes = 0, polyfaceTicks = 0, polyfaceBytes = 0;

            if (ProfileStage != null)
            {
                // Seven slots are used, per the report below: read ticks, read bytes, faceting
                // ticks, faceting bytes, data bytes, body count and record count.
                AcisTimes96 = new long[7];
            }

            Parallel.ForEach(solids, solid =>
            {
                var stopwatch = Stopwatch.GetTimestamp();
                // The allocation counter is per thread, so the difference covers only this
                // worker's allocations for this solid.
                var bytes = GC.GetAllocatedBytesForCurrentThread();

                if (solid is ModelerGeometry body)
                {
                    var faceted = AcisMesh45(body);

                    Record(ref acisTicks, ref acisBytes, stopwatch);

                    // A body that fails to facet stores nothing and adds no definition time.
                    if (faceted is not { } mesh)

                        return;

                    var definition = CadMeshes.Definition(mesh);

                    definition.Mesh = mesh;

                    _prepared92[body] = definition;

                    // Both records are measured from the same start, so the display figure also
                    // includes the faceting time.
                    Record(ref definitionTicks, ref definitionBytes, stopwatch);
                }
                else
                {
                    // A null definition, caused by a non-finite edge, is not stored.
                    var definition = PolyfaceDefinition92((PolyfaceMesh)solid);

                    if (definition is not null)
                    {
                        _prepared92[solid] = definition;
                    }

                    Record(ref polyfaceTicks, ref polyfaceBytes, stopwatch);
                }

                return;

                // Per worker, so the durations add up across the threads.
                void Record(ref long ticks, ref long allocated, long stopwatch)
                {
                    Interlocked.Add(ref ticks, Stopwatch.GetTimestamp() - stopwatch);
                    Interlocked.Add(ref allocated, GC.GetAllocatedBytesForCurrentThread() - bytes);
                }
            });

            // Multiplying before dividing keeps whole-millisecond precision. At a frequency of
            // 10,000,000, 25,000,000 ticks give 2500 ms.
            long Ms(long ticks) => ticks * 1000 / Stopwatch.Frequency;

            if (ProfileStage is { } report)
            {
                // Shifting right by 20 truncates bytes to whole mebibytes, so 3,500,000 bytes
                // reports as 3 MB.
                report($"  ACIS read and faceted, thread time {Ms(acisTicks)} ms, {acisBytes >> 20} MB; its display {Ms(definitionTicks)} ms, {definitionBytes >> 20} MB; polyfaces {Ms(polyfaceTicks)} ms, {polyfaceBytes >> 20} MB");

                if (AcisTimes96 is { } detail)
                {
                    report($"  ACIS: {detail[5]} bodies, {detail[4] >> 20} MB of data, {detail[6]:N0} records; read {Ms(detail[0])} ms, {detail[1] >> 20} MB; faceted {Ms(detail[2])} ms, {detail[3] >> 20} MB");
                }

                // Cleared so that a later run does not report stale detail.
                AcisTimes96 = null;
            }
        }

        /// <summary>
        /// Polyface face indices are one-based, and a negative index hides the edge that starts at
        /// that vertex. Faces are triangulated into the vertex and triangle lists, and each visible
        /// edge becomes one line part.
        /// </summary>
        private static CadNativeDefinition? PolyfaceDefinition92(PolyfaceMesh mesh)
        {
            var parts = new List<CadEntity>();
            var vertices = new List<CadPoint>();
            var triangles = new List<int>();
            var points = mesh.Vertices.Select(vertex => vertex.Location).ToArray();
            var seen = new HashSet<(int, int)>();
            var lineType = ReadLineTypeName(mesh);
            var lineWeight = ReadLineWeight(mesh.LineWeight);
            var transparency = ReadTransparency(mesh.Transparency);

            foreach (var face in mesh.Faces)
            {
                // Zero and out-of-range indices are dropped. Each remaining edge then runs to the
                // next kept index, not to the original neighbour.
                var indices = new[]
                    {
                        face.Index1,
                        face.Index2,
                        face.Index3,
                        face.Index4
                    }
                    .Where(index => index != 0 && Math.Abs(index) <= points.Length)
                    .ToArray();

                // A face with two indices still yields one line; its reverse edge is removed by
                // the duplicate check.
                if (indices.Length < 2)
                {
                    continue;
                }

                var facePoints = indices
                    .Select(index => points[Math.Abs(index) - 1])
                    .ToArray();

                FillInto92(vertices, triangles, Frame.Identity, facePoints);

                for (var i = 0; i < indices.Length; i++)
                {
                    if (indices[i] <= 0)
                    {
                        continue;
                    }

                    var a = Math.Abs(indices[i]);
                    var b = Math.Abs(indices[(i + 1) % indices.Length]);

                    // The pair is ordered, so (3,7) and (7,3) match; an edge shared by adjacent
                    // faces is emitted once.
                    if (!seen.Add(a < b ? (a, b) : (b, a)))
                    {
                        continue;
                    }

                    var first = P44(facePoints[i]);
                    var second = P44(facePoints[(i + 1) % indices.Length]);

                    // One non-finite endpoint discards the whole definition.
                    if (!Finite(first) || !Finite(second))
                    {
                        return null;
                    }

                    // In DXF, layer "0" with BYBLOCK colour makes each edge take the colour of
                    // whatever references the definition.
                    parts.Add(new()
                    {
                        Kind = EntityKind.Line,
                        Layer = "0",
                        Color = "BYBLOCK",
                        LineTypeScale = mesh.LineTypeScale,
                        LineType = lineType,
                        LineWeight = lineWeight,
                        Transparency = transparency,
                        Points = [first, second]
                    });
                }
            }

            return new()
            {
                Parts = parts,
                MeshVertices = vertices,
                MeshTriangles = triangles,
                Mesh = MeshData44(mesh)
            };
        }

        #endregion

        #region Functions to load.

        /// <summary>
        /// True only for an exactly +Z normal, with no tolerance; (0,0,-1) returns false.
        /// </summary>
        internal static bool Vertical(XYZ normal) => normal.X == 0 && normal.Y == 0 && normal.Z > 0;

        internal static XYZ V3(CadPoint p) => new(p.X, p.Y, p.Z);

        /// <summary>
        /// Projects the point onto the frame's three axes, which gives its coordinates in that
        /// frame when the axes are orthonormal.
        /// </summary>
        internal static XYZ To(XYZ point, Frame ocs) => new(
            Dot(point, ocs.X), Dot(point, ocs.Y), Dot(point, ocs.Z));

        internal static double Dot(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        // Circumcentre, radius and normal of the three points, or false when
        // they are collinear.
        internal static bool Circumcircle(XYZ a, XYZ b, XYZ c, out XYZ center, out XYZ normal, out double radius)
        {
            var ab = b - a;
            var ac = c - a;
            normal = Cross(ab, ac);
            double n2 = Dot(normal, normal);
            center = default;
            radius = 0;

            // The test requires |ab×ac| > 1e-12. Written negated, it also rejects a NaN.
            if (!(n2 > 1e-24))
            {
                return false;
            }

            // Computes center = a + ((n×ab)|ac|² + (ac×n)|ab|²)/(2|n|²), using the unnormalized
            // normal. For a=(0,0,0), b=(2,0,0) and c=(0,2,0), n=(0,0,4), n2=16, and the center is
            // (32,32,0)/32=(1,1,0) with radius √2.
            center = a + (Cross(normal, ab) * Dot(ac, ac) + Cross(ac, normal) * Dot(ab, ab)) * (1 / (2 * n2));
            radius = Length(center - a);
            normal = normal * (1 / Math.Sqrt(n2));

            return double.IsFinite(radius) && radius > 0;
        }

        #endregion

        #region Block parameters.

        internal static CadPoint Pp(XYZ v) => new(v.X, v.Y, v.Z);

        /// <summary>
        /// When both flags are set, the allowed-value list wins over the increment, and the list is
        /// sorted ascending. An increment needs a positive, finite step, and its minimum and
        /// maximum are copied as they are. If neither case applies, p is left unchanged.
        /// </summary>
        internal static void ApplyValueSet(CadBlockParameter p, ParameterValueSet? set)
        {
            if (set == null)
            {
                return;
            }

            if (set.Type.HasFlag(ParameterValueSetType.AllowedValues) && set.AllowedValues.Count > 0)
            {
                p.ValueSet = "List";
                p.Values = set.AllowedValues.Order().ToList();
            }
            else if (set.Type.HasFlag(ParameterValueSetType.Increment) && set.Increment > 0 && double.IsFinite(set.Increment))
            {
                p.ValueSet = "Increment";
                p.Increment = set.Increment;
                p.Minimum = set.Minimum;
                p.Maximum = set.Maximum;
            }
        }

        internal static string stretchAxis(BlockLookupAction.ColumnData column, CadBlockParameter p)
        {
            var action = column.ConnectionName ?? "";

            // The character test is case-sensitive. "Y" selects ".Y", while "XY" or a null name
            // selects ".X". For polar parameters, "Angle" matches in any case.
            return p.Type switch
            {
                "XY" or "Point" => p.Name + (action.Contains('Y') && !action.Contains('X') ? ".Y" : ".X"),
                "Polar" when action.Contains("Angle", StringComparison.OrdinalIgnoreCase) => p.Name + ".Angle",
                _ => p.Name
            };
        }

        internal static CadPoint ToCadPoint(XYZ v) => new(v.X, v.Y, v.Z);

        #endregion
    }
}
