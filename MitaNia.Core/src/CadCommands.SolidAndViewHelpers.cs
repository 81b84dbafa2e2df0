/*
 * Helpers for solid, layout-view, loft, surface, table, text and audit commands. Each holds values
 * an interactive sequence has already collected and offers small methods the sequence calls as
 * previews, filters, geometry steps or edits. Previews return nothing while a size is still zero.
 * Some classes read others, such as OrthoParentSpec through ViewportCenterSpec and ViewplusBasis
 * through ViewplusHiddenPart, so those fields must be set first. AuditState keeps counts and
 * report lines across calls.
 */
namespace MitaNia.Core;

/// <summary>The catalogue of CAD commands and their interactive sequences.</summary>
public static partial class CadCommands
{
    private sealed partial class BoxSpec
    {
        public CadEntity[] Preview(CadPoint cursor)
        {
            // Height runs from b toward the cursor along Z. A non-positive footprint, or a height
            // within 1e-12 of zero, gives an empty preview.
            var h = CadCommandContext.HeightOf(this.b, cursor, CadVector.UnitZ);
            if (bx <= 0 || by <= 0 || Math.Abs(h) <= 1e-12) return Array.Empty<CadEntity>();
            var corner = this.baseCorner;
            var height = h;
            // A centred box spans h on either side of start.a: with a.Z = 0 and h = 5, the corner
            // moves to Z = -5 and the height becomes 10.
            if (start.centered)
            {
                corner = new CadPoint(corner.X, corner.Y, start.a.Z - h);
                height = 2 * h;
            }
            // A negative height moves the corner down and flips the sign, so the mesh always gets
            // a positive height: corner Z 0 with height -4 becomes corner Z -4 with height 4.
            if (height < 0)
            {
                corner += new CadPoint(0, 0, height);
                height = -height;
            }
            return SolidPreview(start.wedge
                ? CadMeshes.Wedge(corner, bx, by, height, 1, 1, 1)
                : CadMeshes.Box(corner, bx, by, height, 1, 1, 1));
        }
    }

    // BoxSpec's other half: the fields Preview reads, declared from that use.
    private sealed partial class BoxSpec
    {
        public CadPoint b;
        public double bx;
        public double by;
        public CadPoint baseCorner;
        public BoxStart start;
    }

    // The box command's first answers that BoxSpec.Preview reads through start.
    private sealed class BoxStart
    {
        public bool centered;
        public CadPoint a;
        public bool wedge;
    }

    private sealed class RoundSpec
    {
        public bool pyramid;
        public int sides;
        public CadPoint basePoint;
        public double r;
        public double top;

        public CadEntity[] BaseShape(double radiusValue)
        {
            // A radius within 1e-12 of zero draws nothing. Otherwise the base is a circle, or a
            // closed polygon for a pyramid.
            if (radiusValue <= 1e-12) return Array.Empty<CadEntity>();
            if (!pyramid) return new[] { new CadEntity { Kind = EntityKind.Circle, Center = basePoint, Radius = radiusValue } };
            return new[]
            {
                new CadEntity
                {
                    // Vertices lie on a circle of the given radius. The first sits at angle
                    // π/sides (π/4 for four sides), and each next one is FullTurn/sides further
                    // on.
                    Kind = EntityKind.Polyline,
                    Closed = true,
                    Points = Enumerable.Range(0, sides).Select(i => basePoint + new CadPoint(radiusValue * Math.Cos(Math.PI / sides + FullTurn * i / sides), radiusValue * Math.Sin(Math.PI / sides + FullTurn * i / sides), 0)).ToList()
                }
            };
        }
        public IEnumerable<CadEntity> BaseFromRadius(CadPoint cursor) => BaseShape(Geometry.Distance(basePoint, cursor));
        /// <summary>
        /// Here the cursor distance is a diameter, so it is halved: a cursor 10 units away gives
        /// radius 5.
        /// </summary>
        public IEnumerable<CadEntity> BaseFromDiameter(CadPoint cursor) => BaseShape(Geometry.Distance(basePoint, cursor) / 2);

        public CadEntity[] SolidPreviewAt(CadPoint cursor)
        {
            // The sign of the height picks +Z or -Z as the growth direction; the mesh gets its
            // absolute value.
            var h = CadCommandContext.HeightOf(basePoint, cursor, CadVector.UnitZ);
            if (Math.Abs(h) <= 1e-12) return Array.Empty<CadEntity>();
            var direction = h < 0 ? CadVector.UnitZ * -1 : CadVector.UnitZ;
            return SolidPreview(RoundMesh(basePoint, direction, r, top, Math.Abs(h), sides, pyramid));
        }
    }

    private sealed class ViewportCenterSpec
    {
        public CadLayout layout;
        public string viewName;
        public Func<CadCommands.SolView, bool> namedFilter;
        public Func<string, string> layerNamer;
        /// <summary>
        /// View names are matched ignoring case. LayerName joins viewName and the suffix with a
        /// hyphen, so A and VIS give A-VIS.
        /// </summary>
        public bool IsNamed(SolView v) => v.Name.Equals(viewName, StringComparison.OrdinalIgnoreCase);
        public bool IsOnLayout(SolView v) => v.Layout == layout.Id;
        public string LayerName(string s) => viewName + "-" + s;
    }

    private sealed class OrthoParentSpec
    {
        public CadInputResult side;
        public SolView parent;
        public ViewportCenterSpec spec;

        /// <summary>
        /// True only when the view is on the spec's layout, its viewport is found there, and that
        /// viewport's paper bounds, passed through Grown with 1, contain the picked side point.
        /// </summary>
        public bool IsUnderPick(SolView v)
        {
            if (v.Layout != spec.layout.Id) return false;
            var p = spec.layout.Viewports.FirstOrDefault(q => q.Id == v.Viewport);
            return p != null && CadCommands.Grown(p.PaperBounds, 1).Contains(side.Point);
        }
        public bool IsParentViewport(CadPaperViewport p) => p.Id == parent.Viewport;
    }

    private sealed class ViewplusBasis
    {
        public CadPoint right;
        public CadPoint upAxis;
        public CadCommands.ViewplusHiddenPart part;
        public CadPoint ToPaper(CadPoint p)
        {
            // Projects the offset from the reference origin onto the right and up axes, then adds
            // the region's X and Y. An offset of (2, 3, 0) with right (1, 0, 0), up (0, 1, 0) and
            // region (10, 20) gives (12, 23, 0).
            var d = p - part.reference.origin;
            return new CadPoint(part.view.Region.X + CadVector.Dot(d, right), part.view.Region.Y + CadVector.Dot(d, upAxis), 0);
        }
    }

    private sealed class ViewplusRef
    {
        public CadLayout layout;
        public CadPoint origin;
    }

    private sealed class ViewplusCutRef
    {
        public CadInputResult pick;
        public CadCommands.ViewplusRef reference;
        public bool IsPicked(SolView v)
        {
            // With no layout nothing is picked. Unlike OrthoParentSpec, the viewport bounds are
            // used as they are, without Grown.
            if (reference.layout is null || v.Layout != reference.layout.Id) return false;
            var vp = reference.layout.Viewports.FirstOrDefault(p => p.Id == v.Viewport);
            return vp != null && vp.PaperBounds.Contains(pick.Point);
        }
    }

    private sealed class ViewplusHiddenPart
    {
        public string LayerName(string suffix) => view.Name + "-" + suffix;
        /// <summary>
        /// A view's own entities are those on its VIS, HID or HAT layers, matched ignoring case.
        /// </summary>
        public bool IsViewLayer(CadEntity e) => e.Layer.Equals(LayerName("VIS"), StringComparison.OrdinalIgnoreCase) || e.Layer.Equals(LayerName("HID"), StringComparison.OrdinalIgnoreCase) || e.Layer.Equals(LayerName("HAT"), StringComparison.OrdinalIgnoreCase);
        public double CutDistance(CadPoint v) => (v - view.CutOrigin).Length3D;
        public CadCommands.ViewplusRef reference;
        public SolView view;
    }

    private sealed class NestingTileTarget
    {
        public CadCommandContext c;
        public bool IsOtherEditable(CadEntity e) => c.IsEditable(e) && e.Id != tile.Id;
        public CadEntity tile;
    }

    private sealed class RegionHit
    {
        public CadRegion region;
        /// <summary>
        /// A point counts only if it is inside the outer loop and inside none of the islands, so a
        /// point in a hole is outside.
        /// </summary>
        public bool Contains(CadPoint p) => CadRegions.Inside(p, region.Outer) && !region.Islands.Any(i => CadRegions.Inside(p, i));
    }

    private sealed class LoftGrid
    {
        public int n;
        public CadPoint[,] g;
        public int m;
        public CadPoint pick;

        /// <summary>
        /// g holds m rows of n points: a row collects n points, and a column collects m points.
        /// </summary>
        public List<CadPoint> Row(int i) => Enumerable.Range(0, n).Select(j => g[i, j]).ToList();
        public List<CadPoint> Column(int j) => Enumerable.Range(0, m).Select(i => g[i, j]).ToList();
        /// <summary>
        /// The path is flattened with Flat2 and the pick's Z is dropped, so the measure is taken in
        /// the XY plane.
        /// </summary>
        public double DistanceToPick((List<CadPoint> path, List<CadPoint> profile, int bits) s) => CadSurfaces.Closest(CadCommands.Flat2(s.path), new CadPoint(pick.X, pick.Y, 0)).Item2;
    }

    private sealed class LoftReference
    {
        public CadInputResult first;
        public int count;
        public bool IsOtherCurveOrGrid(CadEntity e) => (CadCommands.IsCurve(e) || CadSurfaces.IsGrid(e)) && e.Id != first.Entity.Id;

        public (List<CadPoint> samples, List<CadPoint> inner) SampleBoundary(CadEntity e, CadPoint pick)
        {
            // A curve is sampled directly and has no inner row, so the second item is null.
            if (CadCommands.IsCurve(e)) return (CadSurfaces.Sample(e, count), null);
            var grid = CadSurfaces.Grid(CadMeshes.World(e));
            // For a grid, both lines from NearestBoundary are resampled to count points. The
            // second item is then the vectors samples[i] - inner[i], taken index by index.
            var b = CadCommands.NearestBoundary(grid, pick);
            var samples = CadSurfaces.Resample(b.Item1, count);
            var inner = CadSurfaces.Resample(b.Item2, count);
            return (samples, samples.Select((p, i) => p - inner[i]).ToList());
        }
    }

    // The piece being gathered that ProjectionPolylines.FlushPiece turns into a polyline.
    private struct GatheredPiece
    {
        public List<CadPoint> piece;
    }

    private sealed class ProjectionPolylines
    {
        public CadCommandContext c;
        public CadPoint? direction;
        public int created;

        public async Task<bool> AskDirection()
        {
            // Offers View, Ucs or Points, with View as the default; the View and Ucs branches
            // always return true.
            var kind = await c.GetKeyword("Specify projection direction", "View Ucs Points", "View", false);
            if (kind.IsKeyword("Points"))
            {
                var start = await c.GetPoint("Specify first point", null, "", false, null, null);
                if (!start.Ok) return false;
                var end = await c.GetPoint("Specify second point", start.Point, "", false, null, null);
                if (!end.Ok) return false;
                // If either point is cancelled, or the two points are within 1e-12 of each other,
                // the method returns false and leaves direction unchanged. Otherwise direction is
                // the unnormalised vector from the first point to the second.
                if ((end.Point - start.Point).Length3D < 1e-12) return false;
                direction = end.Point - start.Point;
                return true;
            }
            if (kind.IsKeyword("Ucs"))
            {
                direction = CadVector.UnitZ;
            }
            else
            {
                var view = c.Variables.GetPoint("VIEWDIR");
                // A VIEWDIR of near-zero length falls back to the Z axis.
                direction = view.Length3D > 1e-12 ? view : CadVector.UnitZ;
            }
            return true;
        }

        public void FlushPiece(ref CadCommands.GatheredPiece a)
        {
            // Pieces with fewer than two points are dropped, and created counts only the pieces
            // Add accepts. ToList hands Add its own list, because the piece is cleared afterwards
            // in every case.
            if (a.piece.Count >= 2 && c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = a.piece.ToList() }, true))
            {
                created++;
            }
            a.piece.Clear();
        }
    }

    private sealed class ThickenSpec
    {
        public List<CadPoint> inner;
        public CadInputResult distance;
        /// <summary>
        /// Moves p by distance.Number along the unit vector from inner[i] to p, so each point needs
        /// an inner point at the same index.
        /// </summary>
        public CadPoint Offset(CadPoint p, int i) => p + CadVector.Normalize(p - inner[i]) * distance.Number;
    }

    private sealed class SliceFace
    {
        public CadInputResult first;
        public CadPoint axis;
        public CadPoint onLine;
        public double size;
        public CadCommandContext c;

        public bool IsOtherFace(CadEntity e) => (CadSurfaces.IsSurface(e) || CadPlanarRegions.IsRegion(e)) && e.Id != first.Entity.Id;

        public CadPoint TowardMesh(CadPoint normal, CadMeshData mesh)
        {
            // a is perpendicular to both the normal and the axis; its sign is chosen so it points
            // from onLine toward the mean of the mesh vertices.
            var a = CadVector.Normalize(CadVector.Cross(normal, axis));
            var center = mesh.Vertices.Aggregate(default(CadPoint), (s, p) => s + p) * (1.0 / mesh.Vertices.Count);
            var keep = CadVector.Dot(center - onLine, a) >= 0;
            return keep ? a : a * -1;
        }

        public double MinAlongAxis(CadMeshData mesh) => mesh.Vertices.Min(v => CadVector.Dot(v - onLine, axis));

        public double MaxAlongAxis(CadMeshData mesh) => mesh.Vertices.Max(v => CadVector.Dot(v - onLine, axis));

        public void CutAway(CadEntity e, CadMeshData mesh, CadPoint toward, CadPoint tangentPoint)
        {
            // The half-space sits at onLine + tangentPoint and faces away from toward. Item2 of
            // the split is kept, and the entity is replaced only if faces remain.
            var kept = ConstructiveSolidGeometry.Split(mesh, CadSolids.HalfSpace(onLine + tangentPoint, toward * -1, size)).Item2;
            if (kept.Faces.Count > 0) c.Replace(e, CadMeshes.ToEntity(kept, e));
        }
    }

    private sealed class SortBoundaries
    {
        public IReadOnlyList<CadEntity> surfaces;

        public bool IsBoundary(CadEntity e) => surfaces.All(s => s.Id != e.Id) && (CadCommands.IsCurve(e) || CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e));
    }

    private sealed class SurfaceTrimCheck
    {
        public CadCommandContext c;
        /// <summary>
        /// Trim state is a document variable whose key is SURFTRIM: followed by the entity id in N
        /// format.
        /// </summary>
        public bool HasTrim(CadEntity e) => c.Document.Variables.ContainsKey("SURFTRIM:" + e.Id.ToString("N"));
    }

    private sealed class MatrixCompose
    {
        public int m;
        public CadPoint[,] g;
        public List<double> rowKnots;
        public double fi;
        public int n;
        public List<double> colKnots;
        public double fj;

        /// <summary>
        /// ColumnAt interpolates column j's m points with rowKnots at fi; RowAt does the same for
        /// row i's n points with colKnots at fj.
        /// </summary>
        public CadPoint ColumnAt(int j) => CadSurfaces.Interpolate(Enumerable.Range(0, m).Select(i => g[i, j]).ToList(), rowKnots, fi);

        public CadPoint RowAt(int i) => CadSurfaces.Interpolate(Enumerable.Range(0, n).Select(j => g[i, j]).ToList(), colKnots, fj);
    }

    private sealed class NamedTableStyle
    {
        public CadInputResult name;
        /// <summary>
        /// Unlike the other name tests here, the typed name is not trimmed before comparing.
        /// </summary>
        public bool IsOtherStyle(CadTableStyle s) => !s.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class TableTarget
    {
        public CadCommandContext c;
        public ICadFileHost files;
        public Func<CadEntity, bool> reloadFilter;
        /// <summary>
        /// Reads the linked file, parses it as CSV and returns what LoadTable returns.
        /// </summary>
        public bool Reload(CadEntity e) => CadCommands.LoadTable(c, e, CadCommands.ParseCsv(files.ReadText(e.Table.Link)));
    }

    private sealed class MirroredText
    {
        public CadEntity text;
        public CadPoint start;
        public CadInputResult end;

        public IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // Built on Clone's result rather than on text. Alignment 5 with vertical 0 and two
            // points is the same pair JustifySpec sets for Fit.
            var p = Geometry.Clone(text);
            p.TextHAlign = 5;
            p.TextVAlign = 0;
            p.Points = new List<CadPoint> { start, cursor };
            yield return p;
        }
        public bool Apply(CadEntity e)
        {
            e.TextHAlign = 5;
            e.TextVAlign = 0;
            e.Points = new List<CadPoint> { start, end.Point };
            return true;
        }
    }

    private sealed class AuditState
    {
        public int found;
        public int fixedCount;
        public List<string> lines;
        public bool fix;
        public StringComparer comparer;
        public CadDocument document;
        public HashSet<Guid> ids;
        public Func<Guid, bool> missingFilter;
        public Predicate<Guid> missingPredicate;

        public void Report(string what, string value, string validation, string fixedTo, bool repaired)
        {
            // Every call is counted, and repairs are counted separately. Only the first 200 get a
            // line, and the 201st adds one note, so later errors show only in the totals. The
            // status reads Ignored when fix is off, otherwise "Fixed: " plus the value, or Not
            // fixed.
            found++;
            if (repaired) fixedCount++;
            if (found <= 200) lines.Add($"{what}  {value}  {validation}  {(fix ? repaired ? "Fixed: " + fixedTo : "Not fixed" : "Ignored")}");
            else if (found == 201) lines.Add("  … further errors are counted but not listed.");
        }
        public bool IsLayerZero(CadLayer l) => comparer.Equals(l.Name, "0");
        public bool IsCurrentLayer(CadLayer l) => comparer.Equals(l.Name, document.CurrentLayer);
        /// <summary>
        /// IsMissing and IsMissingId both flag an id that is not in ids.
        /// </summary>
        public bool IsMissing(Guid id) => !ids.Contains(id);
        public bool IsMissingId(Guid id) => !ids.Contains(id);
    }

    private sealed class AuditLayerType
    {
        public CadCommands.AuditState state;
        public CadLayer layer;

        /// <summary>
        /// Compares with the audit's comparer, so it uses the same case rules as the layer checks.
        /// </summary>
        public bool IsLayerLineType(CadLineType t) => state.comparer.Equals(t.Name, layer.LineType);
    }
}
