/*
 * Converts page setups and mesh-like entities between ACadSharp objects and the MitaNia.Core
 * model, and builds multiline styles for export. ReadPlotSettings maps a PlotSettings object to
 * CadPlotSettings and adds a warning to the caller's list for each lossy mapping. MeshData44 and
 * CreateMesh44 form a round trip through CadMeshData: a face index stored as its bitwise
 * complement (~i) marks the edge that starts at that vertex as invisible. SOLID and REGION kinds
 * travel in VectorCadApp extended data, which CreateMesh44 writes and MeshData44 reads back.
 * ScalePaperEntity rescales geometry in place, recursing into native attachments.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using MitaNia.Core;
using System.Text.Json;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>
    /// Returns defaults when the paper is unset and fills id from the VectorCAD metadata. id stays
    /// Guid.Empty on the early return and whenever no valid metadata is found, but keeps the
    /// metadata id even if validation later replaces the settings.
    /// </summary>
    private static CadPlotSettings ReadPlotSettings(ACadSharp.Objects.PlotSettings input, List<string> warnings, out Guid id)
    {
        id = Guid.Empty;
        // Zero width, zero height and a blank size name mean no paper is set. Only the printer
        // name is kept, falling back to "None" when it is blank or longer than 256 characters.
        if (input.PaperWidth == 0 && input.PaperHeight == 0 && string.IsNullOrWhiteSpace(input.PaperSize))
            return new() { PrinterName = string.IsNullOrWhiteSpace(input.SystemPrinterName) || input.SystemPrinterName.Length > 256 ? "None" : input.SystemPrinterName };
        // Order is left, bottom, right, top. Only the largest value survives as MarginMm, so
        // margins of 5, 5, 10, 5 become a uniform 10.
        double[] margins = [input.UnprintableMargin.Left, input.UnprintableMargin.Bottom, input.UnprintableMargin.Right, input.UnprintableMargin.Top];
        // Landscape is the paper shape XOR an odd PaperRotation value. Inch scales are converted
        // to mm, so a numerator of 1 becomes 25.4. FitToPaper needs both the standard-scale flag
        // and ScaleToFit.
        var value = new CadPlotSettings { PrinterName = string.IsNullOrWhiteSpace(input.SystemPrinterName) ? "None" : input.SystemPrinterName, PaperName = string.IsNullOrWhiteSpace(input.PaperSize) ? "Custom" : input.PaperSize, PaperWidthMm = input.PaperWidth, PaperHeightMm = input.PaperHeight, Landscape = input.PaperWidth > input.PaperHeight != ((int)input.PaperRotation % 2 != 0), PlotUpsideDown = input.PaperRotation is ACadSharp.Objects.PlotRotation.Degrees180 or ACadSharp.Objects.PlotRotation.Degrees270, Area = input.PlotType switch { ACadSharp.Objects.PlotType.Window => CadPlotArea.Window, ACadSharp.Objects.PlotType.Layout => CadPlotArea.Layout, ACadSharp.Objects.PlotType.LastScreenDisplay => CadPlotArea.Display, _ => CadPlotArea.Extents }, FitToPaper = input.Flags.HasFlag(ACadSharp.Objects.PlotFlags.UseStandardScale) && input.ScaledFit == ACadSharp.Objects.ScaledType.ScaleToFit, ScaleNumerator = input.NumeratorScale * (input.PaperUnits == ACadSharp.Objects.PlotPaperUnits.Inches ? 25.4 : 1), ScaleDenominator = input.DenominatorScale, OffsetXmm = input.PlotOriginX, OffsetYmm = input.PlotOriginY, CenterPlot = input.Flags.HasFlag(ACadSharp.Objects.PlotFlags.PlotCentered), PlotLineweights = input.Flags.HasFlag(ACadSharp.Objects.PlotFlags.PrintLineweights), MarginMm = margins.Max(), WindowMin = new(input.WindowLowerLeftX, input.WindowLowerLeftY, 0), WindowMax = new(input.WindowUpperLeftX, input.WindowUpperLeftY, 0), PlotStyleTableName = input.StyleSheet ?? "" };
        // A Layout plot area keeps neither fit-to-paper nor centering, whatever the flags said.
        if (value.Area == CadPlotArea.Layout) { value.FitToPaper = false; value.CenterPlot = false; }
        if (input.PlotType is ACadSharp.Objects.PlotType.DrawingLimits or ACadSharp.Objects.PlotType.View)
            warnings.Add($"Page setup {input.Name}: the View/Limits plot area is represented by Extents.");
        if (input.PaperUnits == ACadSharp.Objects.PlotPaperUnits.Pixels)
            warnings.Add($"Page setup {input.Name}: pixel units have no physical size; values are read as mm.");
        if (margins.Distinct().Count() > 1)
            warnings.Add($"Page setup {input.Name}: asymmetric margins represented by the largest uniform margin.");
        if (!string.IsNullOrWhiteSpace(value.PlotStyleTableName))
            warnings.Add($"Page setup {input.Name}: the CTB/STB plot style table {value.PlotStyleTableName} is kept.");
        // The metadata is JSON in an XDictionary entry. It is only applied if every check passes;
        // otherwise nothing from it is copied.
        if (input.XDictionary != null && input.XDictionary.TryGetEntry(PlotExtrasKey, out ACadSharp.Objects.DictionaryVariable extras)) try
        {
            // A missing value or one over 2048 characters is routed to the same JsonException
            // handler as malformed JSON.
            if (extras.Value is null || extras.Value.Length > 2048) throw new JsonException("Missing or oversized metadata.");
            var metadata = JsonSerializer.Deserialize<PlotExtras36>(extras.Value);
            // Accepts only schema version 1, 1 to 999 copies and a defined style value.
            if (metadata is not { Version: 1 } || metadata.Copies is < 1 or > 999 || !Enum.IsDefined(metadata.Style)) throw new JsonException("Invalid schema.");
            value.Copies = metadata.Copies; value.PlotTransparency = metadata.Transparency; value.PlotStyle = metadata.Style; id = metadata.Id;
        }
        catch (JsonException) { warnings.Add($"Page setup {input.Name}: the VectorCAD metadata is invalid and was ignored."); }
        // A failed validation discards every mapped field except the printer name, which is kept
        // only if it is at most 256 characters.
        if (!value.TryValidate(out var error)) { warnings.Add($"Page setup {input.Name}: unsupported settings ({error}); defaults were used."); value = new() { PrinterName = value.PrinterName.Length <= 256 ? value.PrinterName : "None" }; }
        return value;
    }

    /// <summary>
    /// Multiplies all coordinates and lengths by factor about the origin, so factor 2 moves (1, 3,
    /// 0) to (2, 6, 0) and doubles radii.
    /// </summary>
    private static void ScalePaperEntity(CadEntity entity, double factor, bool imported = true)
    {
        if (entity.Kind == EntityKind.Native && entity.Native is { } native)
        {
            // A native object is scaled by prefixing a uniform scaling to its placement matrix.
            // Attached entities are scaled through recursion, and the base point is transformed by
            // the same matrix.
            CadPoint origin = default; var scale = CadMatrix3D.Scaling(origin, factor);
            native.Placement = (scale * CadMatrix3D.FromArray(native.Placement)).ToArray();
            foreach (CadEntity attached in native.Attached) ScalePaperEntity(attached, factor, imported);
            native.Invalidate(); native.BasePoint = scale.Transform(native.BasePoint);
            return;
        }
        entity.Points = entity.Points.Select(point => new CadPoint(point.X * factor, point.Y * factor, point.Z * factor)).ToList();
        entity.Center = new(entity.Center.X * factor, entity.Center.Y * factor, entity.Center.Z * factor);
        entity.Radius *= factor; entity.RadiusY *= factor; entity.Height *= factor; entity.Thickness *= factor;
        entity.HatchLoops = entity.HatchLoops.Select(loop => loop.Select(p => new CadPoint(p.X * factor, p.Y * factor, p.Z * factor)).ToList()).ToList();
        // Only imported entities with a source record get a geometry signature recomputed from the
        // scaled data.
        if (imported && entity.Source is { } source) entity.Source = source with { Geometry = CadSourceSignature.Geometry(entity) };
    }

    private static CadPoint P44(CSMath.XYZ p) => new(p.X, p.Y, p.Z);

    private static CSMath.XYZ X44(CadPoint p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Returns null for unsupported entities and for meshes that end up with no faces.
    /// </summary>
    internal static CadMeshData? MeshData44(ACadSharp.Entities.Entity entity)
    {
        // Bit i of the Face3D flags hides edge i, so flags 2 give the face [0, ~1, 2, 3], that is
        // [0, -2, 2, 3].
        if (entity is Face3D face) return new CadMeshData { Kind = "3DFACE", Vertices = new[] { face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner }.Select(P44).ToList(), Faces = { Enumerable.Range(0, 4).Select(i => ((int)face.Flags >> i & 1) == 0 ? i : ~i).ToArray() } };
        if (entity is PolyfaceMesh polyface)
        {
            // The kind is taken from the first VectorCadApp string that reads SOLID or REGION. Any
            // other polyface stays POLYFACE.
            string? kind = entity.ExtendedData.ContainsKeyName(VectorCadApp) ? entity.ExtendedData.Get(VectorCadApp).Records.OfType<ACadSharp.XData.ExtendedDataString>().Select(r => r.Value).FirstOrDefault(v => v is "SOLID" or "REGION") : null;
            var result = new CadMeshData { Kind = kind ?? "POLYFACE", Vertices = polyface.Vertices.Select(v => P44(v.Location)).ToList() };
            foreach (ACadSharp.Entities.VertexFaceRecord record in polyface.Faces)
            {
                // Records hold 1-based indices, negative for a hidden edge and 0 for an unused
                // slot. Zero and out-of-range indices are dropped. Index 3 becomes 2, and -3
                // becomes ~2, which is still -3.
                int[] indices = new short[] { record.Index1, record.Index2, record.Index3, record.Index4 }.Where(i => i != 0 && Math.Abs(i) <= result.Vertices.Count).Select(i => i > 0 ? i - 1 : ~(-i - 1)).ToArray();
                // Faces with fewer than two usable indices are skipped.
                if (indices.Length >= 2) result.Faces.Add(indices);
            }
            return result.Faces.Count > 0 ? result : null;
        }
        // Requires at least M×N vertices and takes exactly the first M×N. The faces come from the
        // grid layout and the two closed flags.
        if (entity is PolygonMesh polygon && polygon.MVertexCount > 0 && polygon.NVertexCount > 0 && polygon.Vertices.Count >= polygon.MVertexCount * polygon.NVertexCount)
            return new CadMeshData { Kind = "PMESH", M = polygon.MVertexCount, N = polygon.NVertexCount, Vertices = polygon.Vertices.Take(polygon.MVertexCount * polygon.NVertexCount).Select(v => P44(v.Location)).ToList(), ClosedM = polygon.Flags.HasFlag(PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM), ClosedN = polygon.Flags.HasFlag(PolylineFlags.ClosedPolygonMeshInN), Faces = CadMeshes.GridFaces(polygon.MVertexCount, polygon.NVertexCount, polygon.Flags.HasFlag(PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM), polygon.Flags.HasFlag(PolylineFlags.ClosedPolygonMeshInN)) };
        if (entity is Mesh mesh && mesh.Vertices.Count >= 3)
        {
            var result = new CadMeshData { Kind = "MESH", Vertices = mesh.Vertices.Select(P44).ToList(), Smoothing = mesh.SubdivisionLevel };
            // Faces are cloned so the result does not share arrays with the ACadSharp mesh. Faces
            // with fewer than three indices are skipped.
            result.Faces.AddRange(mesh.Faces.Where(f => f.Length >= 3).Select(f => (int[])f.Clone()));
            // Only edges with a nonzero crease are recorded.
            foreach (Mesh.Edge edge in mesh.Edges) if (edge.Crease is not (null or 0.0)) result.Creases.Add(new(edge.Start, edge.End, edge.Crease.Value));
            return result.Faces.Count > 0 ? result : null;
        }
        return null;
    }

    /// <summary>
    /// Vertices are moved into world space first, so every output entity carries absolute
    /// coordinates. Kinds not matched below, including PMESH with a zero dimension, fall through to
    /// a polyface.
    /// </summary>
    private static Entity? CreateMesh44(CadNativeObject native, CadMeshData mesh, WriteContext? context = null)
    {
        CadMatrix3D world = native.WorldMatrix;
        List<CadPoint> vertices = mesh.Vertices.Select(world.Transform).ToList();
        switch (mesh.Kind)
        {
            case "3DFACE":
                // Without faces the four vertices are used in order. The corner lookup repeats the
                // last index of a shorter face, so a triangle [0, 1, 2] gets vertex 2 as its
                // fourth corner.
                int[] face = mesh.Faces.FirstOrDefault() ?? new[] { 0, 1, 2, 3 };
                CSMath.XYZ C(int i) => X44(vertices[CadMeshData.Vertex(face[Math.Min(i, face.Length - 1)])]);
                int flags = 0;
                for (int i = 0; i < Math.Min(4, face.Length); i++) if (!CadMeshData.EdgeVisible(face[i])) flags |= 1 << i;
                return new Face3D { FirstCorner = C(0), SecondCorner = C(1), ThirdCorner = C(2), FourthCorner = C(3), Flags = (InvisibleEdgeFlags)flags };
            case "PMESH" when mesh.M > 0 && mesh.N > 0:
                var pmesh = new PolygonMesh { MVertexCount = (short)mesh.M, NVertexCount = (short)mesh.N };
                if (mesh.ClosedM) pmesh.Flags |= PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM;
                if (mesh.ClosedN) pmesh.Flags |= PolylineFlags.ClosedPolygonMeshInN;
                foreach (var vertex in vertices) pmesh.Vertices.Add(new(X44(vertex)));
                return pmesh;
            case "MESH":
                // Smoothing is clamped to the 0–255 subdivision range.
                var subd = new Mesh { SubdivisionLevel = Math.Clamp(mesh.Smoothing, 0, 255) };
                subd.Vertices.AddRange(vertices.Select(X44));
                foreach (int[] faceIndices in mesh.Faces) subd.Faces.Add(faceIndices.Select(CadMeshData.Vertex).ToArray());
                // Each undirected edge between consecutive face vertices is emitted once, keyed by
                // (low, high). A crease is matched in either direction, and an edge without one
                // gets 0. Edges whose two ends are the same vertex are skipped.
                var specified = new HashSet<(int, int)>();
                foreach (int[] faceIndices in mesh.Faces)
                    for (int j = 0; j < faceIndices.Length; j++)
                    {
                        int a0 = CadMeshData.Vertex(faceIndices[j]), b0 = CadMeshData.Vertex(faceIndices[(j + 1) % faceIndices.Length]);
                        if (a0 == b0) continue;
                        var key = a0 < b0 ? (a0, b0) : (b0, a0);
                        if (specified.Add(key))
                        {
                            CadMeshCrease? crease = mesh.Creases.FirstOrDefault(c => (c.A == key.Item1 && c.B == key.Item2) || (c.A == key.Item2 && c.B == key.Item1));
                            subd.Edges.Add(new Mesh.Edge(key.Item1, key.Item2) { Crease = crease?.Value ?? 0 });
                        }
                    }
                return subd;
            default:
                var polyface = new PolyfaceMesh();
                foreach (CadPoint vertex in vertices) polyface.Vertices.Add(new() { Location = X44(vertex) });
                List<int[]> faces = mesh.Faces;
                // For SOLID and REGION the stored visibility is replaced. An edge is visible only
                // if FeatureEdges, called with the argument 20, reports it. The marker sits on the
                // vertex where the edge starts.
                if (mesh.Kind is "SOLID" or "REGION")
                {
                    List<int[]> vertexFaces = mesh.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
                    var visible = CadMeshes.FeatureEdges(vertices, vertexFaces, 20).Select(e => e.A < e.B ? (e.A, e.B) : (e.B, e.A)).ToHashSet();
                    faces = vertexFaces.Select(f => f.Select((v, i) => { int next = f[(i + 1) % f.Length]; return visible.Contains(v < next ? (v, next) : (next, v)) ? v : ~v; }).ToArray()).ToList();
                }
                foreach (int[] faceIndices in faces)
                {
                    var pieces = new List<int[]>();
                    // Faces with more than four indices are fanned into triangles from the first
                    // vertex. Diagonals are hidden, so [a, b, c, d, e] becomes [a, b, ~c], [~a, c,
                    // ~d] and [~a, d, e].
                    if (faceIndices.Length <= 4) pieces.Add(faceIndices);
                    else for (int first = 1; first + 1 < faceIndices.Length; first++)
                            pieces.Add(new[] { first == 1 ? faceIndices[0] : ~CadMeshData.Vertex(faceIndices[0]), faceIndices[first], first + 2 < faceIndices.Length ? ~CadMeshData.Vertex(faceIndices[first + 1]) : faceIndices[first + 1] });
                    foreach (int[] piece in pieces)
                    {
                        // Converts back to 1-based record indices, negative when hidden and 0 for
                        // an empty fourth slot of a triangle.
                        short I(int slot) => slot >= piece.Length ? (short)0 : (short)(CadMeshData.EdgeVisible(piece[slot]) ? CadMeshData.Vertex(piece[slot]) + 1 : -(CadMeshData.Vertex(piece[slot]) + 1));
                        polyface.Faces.Add(new() { Index1 = I(0), Index2 = I(1), Index3 = I(2), Index4 = I(3) });
                    }
                }
                // Writes the kind as extended data so MeshData44 can restore SOLID or REGION. The
                // AppId is registered in the target document first if it is missing. Without a
                // context this tag is not written.
                if ((mesh.Kind is "SOLID" or "REGION") && context != null)
                {
                    if (!context.Native.AppIds.TryGetValue(VectorCadApp, out AppId? app)) { app = new(VectorCadApp); context.Native.AppIds.Add(app); }
                    polyface.ExtendedData.Add(app, new[] { new ACadSharp.XData.ExtendedDataString(mesh.Kind) });
                }
                return polyface;
        }
    }

    private static ACadSharp.Objects.MLineStyle AddMLineStyle56(ACadSharp.CadDocument db, MitaNia.Core.CadDocument document, CadMLineStyle definition)
    {
        ACadSharp.Objects.MLineStyleFlags flags = definition.Fill != null ? ACadSharp.Objects.MLineStyleFlags.FillOn : 0;
        if (definition.ShowJoints) flags |= ACadSharp.Objects.MLineStyleFlags.DisplayJoints;
        // Each cap bit set in definition.Caps adds its mapped style flag from MLineCaps56.
        foreach ((int mask, ACadSharp.Objects.MLineStyleFlags flag) in MLineCaps56) if ((definition.Caps & mask) != 0) flags |= flag;
        // Angles are converted from degrees to radians, so 90 becomes π/2. Without a fill the fill
        // color is ByLayer.
        var style = new ACadSharp.Objects.MLineStyle(definition.Name) { Description = definition.Description, Flags = flags, StartAngle = definition.StartAngle * Math.PI / 180.0, EndAngle = definition.EndAngle * Math.PI / 180.0, FillColor = definition.Fill == null ? ACadSharp.Color.ByLayer : ParseColor(definition.Fill) };
        // One element is added per offset. A missing or null color at that position gives ByLayer.
        for (int i = 0; i < definition.Offsets.Count; i++) style.AddElement(new() { Offset = definition.Offsets[i], Color = i < definition.Colors.Count && definition.Colors[i] is { } color ? ParseColor(color) : ACadSharp.Color.ByLayer });
        db.MLineStyles.Add(style);
        List<ACadSharp.Objects.MLineStyle.Element> elements = style.Elements.ToList();
        // Linetypes are set on the element list after the style has been added to db. Positions
        // with no entry in LineTypes, or a null one, keep their current linetype.
        for (int i = 0; i < elements.Count; i++) if (i < definition.LineTypes.Count && definition.LineTypes[i] is { } type) elements[i].LineType = ResolveLineType(db, document, type);
        return style;
    }
}
