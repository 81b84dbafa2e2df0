/*
 * Keeps drawing entities that are not converted into editable geometry as native objects, which
 * are displayed from converted parts but saved unchanged. RecordSource copies document-level state
 * into the shared native source unless the import explodes everything. NativeEntity wraps one
 * entity with any helix, surface or table data, a display definition and a base point.
 * BlockDefinition builds each block's definition once per handle, reusing prebuilt parts,
 * converting simple entities as editable parts and sending the rest back through NativeEntity.
 * Capture redirects the converter's output into fresh part and mesh lists, which Fill and the face
 * display methods fill with fanned triangles.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CSMath;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Blocks;
using ACadSharp.Objects;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Objects.Evaluations;
using ACadSharp.XData;
using MitaNia.Core;
using Layout = ACadSharp.Objects.Layout;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
    /// <summary>
    /// Copies units, current layer, per-layer states, model plot state and page setups, then
    /// per-layout block handle, paper-unit factor, layout state and viewport state. A layout with
    /// no paper-space layout of the same name in the source, or no block, gets no entry in any of
    /// the four layout maps.
    /// </summary>
    private void RecordSource()
    {
        if (_explode)
        {
            return;
        }

        _nativeSource.Units = _document.Units;
        _nativeSource.CurrentLayer = _document.CurrentLayer;
        foreach (var sourceLayer in _document.Layers)
        {
            _nativeSource.LayerStates[sourceLayer.Name] = LayerState(sourceLayer);
        }
        _nativeSource.ModelPlotState = PlotState(_document.ModelPlotSettings);
        _nativeSource.PageSetupState = PageSetupsState(_document);
        foreach (var sourceLayout in _document.Layouts)
        {
            var block = _source.Layouts.FirstOrDefault(item => item.IsPaperSpace && item.Name == sourceLayout.Name)?.AssociatedBlock;
            if (block is null)
            {
                continue;
            }

            _nativeSource.LayoutBlocks[sourceLayout.Id] = block.Handle;
            if (block.Layout?.PaperUnits == ACadSharp.Objects.PlotPaperUnits.Inches)
            {
                // Inch paper is recorded with 25.4 millimetres per inch; a layout with any other
                // paper unit gets no factor entry.
                _nativeSource.LayoutFactors[sourceLayout.Id] = 25.4;
            }
            _nativeSource.LayoutStates[sourceLayout.Id] = LayoutState(sourceLayout);
            _nativeSource.ViewportStates[sourceLayout.Id] = ViewportsState(sourceLayout);
        }
        _document.NativeSource = _nativeSource;
        // The warning is added only when at least one native object was counted.
        if (_nativeSource.NativeObjectCount > 0)
        {
            _warnings.Add($"Objects kept exactly as in the file ({_nativeSource.NativeObjectCount}): blocks, 3D solids, meshes, splines, tables and other types are displayed and can be moved, rotated, scaled, mirrored, copied or erased; otherwise they are saved unchanged.");
        }
    }

    /// <summary>
    /// XLine and Ray are marked unbounded because both extend without end, so they have no finite
    /// extent.
    /// </summary>
    private CadEntity NativeEntity(ACadSharp.Entities.Entity entity, string layer, string color)
    {
        var native = new CadNativeObject
        {
            Type = entity.ObjectName ?? "UNKNOWN",
            SourceHandle = entity.Handle,
            Description = Describe(entity),
            Unbounded = entity is XLine or Ray
        };

        // A helix about a vertical axis keeps its base, start radius, end
        // radius, signed height, turns, start angle and direction.
        if (entity is CadHelix cadHelix
            && cadHelix.HasHelixData
            && Math.Abs(Math.Abs(cadHelix.AxisVector.Z) - 1) < 1e-9)
        {
            // The start point's offset from the axis base gives the start radius and start angle.
            // Example: base (0,0), start (0,5) gives radius 5 and angle π/2. The height is turns
            // times turn height, signed by the axis: 3 turns of 2 with the axis pointing down give
            // -6.
            var dx = cadHelix.HelixStartPoint.X - cadHelix.AxisBasePoint.X;
            var dy = cadHelix.HelixStartPoint.Y - cadHelix.AxisBasePoint.Y;
            native.Helix98 = new CadHelixShape98(
                new CadPoint(
                    cadHelix.AxisBasePoint.X,
                    cadHelix.AxisBasePoint.Y,
                    cadHelix.AxisBasePoint.Z),
                Math.Sqrt(dx * dx + dy * dy),
                cadHelix.Radius,
                cadHelix.Turns * cadHelix.TurnHeight
                    * Math.Sign(cadHelix.AxisVector.Z),
                cadHelix.Turns,
                Math.Atan2(dy, dx),
                cadHelix.CounterClockwise);
        }

        // A surface keeps its construction parameters; an extruded, revolved
        // or swept surface whose parameters were not read keeps none.
        if (entity is CadSurface cadSurface)
        {
            // When the parameters were not read, the sweep vector is left at its default, while
            // every other value is copied as it stands.
            native.Surface104 = new CadSurfaceParameters104(
                cadSurface.UIsolines, cadSurface.VIsolines,
                !cadSurface.ParametersRead ? default
                    : ToCadPoint(cadSurface.SweepVector),
                cadSurface.DraftAngle, cadSurface.AlignAngle,
                cadSurface.ScaleFactor, cadSurface.TwistAngle,
                ToCadPoint(cadSurface.AxisPoint), ToCadPoint(cadSurface.AxisVector),
                cadSurface.RevolveAngle, cadSurface.StartAngle,
                cadSurface.CrossSections, cadSurface.Guides);
            // Surfaces of other kinds keep the parameter record even when their parameters were
            // not read.
            if (!cadSurface.ParametersRead && cadSurface.SurfaceName
                    is "EXTRUDEDSURFACE" or "REVOLVEDSURFACE" or "SWEPTSURFACE")
            {
                native.Surface104 = null;
            }
        }

        // A table entity carries its grid, origin and rotation. A row with
        // fewer cells than columns is padded with empty cells.
        var table = entity as TableEntity;
        var columns = table?.Columns;
        // The grid is built only when the table has at least one column and at least one row.
        if (table is not null
            && columns is { Count: > 0 }
            && table.Rows is { Count: > 0 })
        {
            // Column widths and row heights come from the table; each cell
            // keeps its formatted text.
            var grid = new CadTable
            {
                SourceHandle98 = table.Handle,
                Style = table.Style?.Name ?? "Standard",
                Columns = table.Columns.Select(column => column.Width).ToList(),
                Rows = table.Rows.Select(row => row.Height).ToList(),
                TitleRows = 0,
                HeaderRows = 0
            };
            foreach (var row in table.Rows)
            {
                for (var column = 0; column < table.Columns.Count; column++)
                {
                    // Each row contributes exactly one cell per column, so cells are added row by
                    // row. Text falls back from the formatted value to the raw value's string,
                    // then to an empty string.
                    var content = column < row.Cells.Count
                        ? row.Cells[column].Content : null;
                    grid.Cells.Add(new CadTableCell
                    {
                        Text = content?.CadValue?.FormattedValue
                            ?? content?.CadValue?.Value?.ToString() ?? ""
                    });
                }
            }
            // Any merged range that starts inside the grid's rows and ends inside its columns
            // marks the first row as a title. The second row becomes a header only if there is
            // more than one row. Example: a 3-row table with a merge gets one title row and one
            // header row; a 1-row table gets one title row and none.
            if (table.MergedCellRanges.Any(range
                    => range.TopRowIndex < grid.Rows.Count
                    && range.RightColumnIndex < grid.Columns.Count))
            {
                grid.TitleRows = 1;
                grid.HeaderRows = table.Rows.Count > 1 ? 1 : 0;
            }
            // Loops stop at the grid edge, but spans come from the unclipped range. Example: rows
            // 2–3 and columns 0–2 give the top-left cell RowSpan 2 and ColumnSpan 3, and mark the
            // other five cells covered.
            foreach (var range in table.MergedCellRanges)
            {
                for (var row = range.TopRowIndex;
                     row <= range.BottomRowIndex && row < grid.Rows.Count; row++)
                {
                    for (var column = range.LeftColumnIndex;
                         column <= range.RightColumnIndex && column < grid.Columns.Count; column++)
                    {
                        var cell = grid.Cell(row, column);
                        if (row == range.TopRowIndex
                            && column == range.LeftColumnIndex)
                        {
                            cell.RowSpan = range.BottomRowIndex - range.TopRowIndex + 1;
                            cell.ColumnSpan = range.RightColumnIndex - range.LeftColumnIndex + 1;
                        }
                        else
                        {
                            cell.Covered = true;
                        }
                    }
                }
            }
            native.TableGrid98 = grid;
            native.TableOrigin98 = new CadPoint(
                table.InsertPoint.X, table.InsertPoint.Y, table.InsertPoint.Z);
            // The rotation is the angle of the horizontal direction. Example: direction (0,1)
            // gives π/2.
            native.TableRotation98 = Math.Atan2(table.HorizontalDirection.Y,
                table.HorizontalDirection.X);
        }
        switch (entity)
        {
            // A block reference keeps its definition and first placement; an
            // array also keeps its rows, columns and spacing.
            case Insert { Block: { } block } insert:
                // Only the first placement is stored as a matrix. The row and column counts,
                // clamped to at least 1, and their spacings are stored only when the array yields
                // more than one placement.
                native.Definition = Profiled("block definition", () => BlockDefinition(block));
                var placements = InsertPlacements(insert);
                native.Placement = placements[0].ToArray();
                if (placements.Count > 1)
                {
                    native.Rows = Math.Max(1, insert.RowCount);
                    native.Columns = Math.Max(1, insert.ColumnCount);
                    native.RowSpacing = insert.RowSpacing;
                    native.ColumnSpacing = insert.ColumnSpacing;
                }
                native.Attached = Profiled("attributes", () => AttributeParts(insert));
                break;
            case Dimension { Block: { } dimensionBlock }:
                native.Definition = BlockDefinition(dimensionBlock);
                break;
            // Decoding is memoised at the first insert; a later one finds
            // the faceted geometry already computed.
            case ModelerGeometry or PolyfaceMesh when _prepared92.TryGetValue(entity, out var prepared):
                native.Definition = prepared;
                break;
            // When decoding yields no mesh, the pattern fails and the geometry falls through to
            // the default case.
            case ModelerGeometry geometry when AcisMesh45(geometry) is { } acis:
                // A 3D solid is displayed by the mesh decoded from its data.
                native.Definition = CadMeshes.Definition(acis);
                native.Definition.Mesh = acis;
                break;
            default:
                // The default case keeps the converted display parts and any mesh data. A mesh
                // whose kind is "MESH" then replaces the whole definition with one built from that
                // mesh.
                native.Definition = DisplayDefinition(entity);
                native.Definition.Mesh = MeshData44(entity);
                // A mesh is displayed from its own vertices and faces.
                if (native.Definition.Mesh is { Kind: "MESH" } mesh)
                {
                    native.Definition = CadMeshes.Definition(mesh);
                }
                break;
        }

        // BasePointOf may throw InvalidDataException. The anchor then stays null and the base
        // point is computed from the definition's parts.
        CadPoint? anchor = null;
        try
        {
            anchor = BasePointOf(entity);
        }
        catch (InvalidDataException)
        {
            // Without a readable base point, one is taken from the parts.
        }

        native.BasePoint = anchor
            ?? Profiled("base point from world parts", () => BasePointFromWorldGeometry(native));

        return new CadEntity
        {
            Kind = EntityKind.Native,
            Layer = layer,
            Color = color,
            LineTypeScale = entity.LineTypeScale,
            Native = native
        };
    }

    /// <summary>
    /// Definitions are cached by block handle. A null entry means the block is still being built,
    /// so a recursive reference gets a fresh, uncached definition holding only the name. The
    /// finished definition replaces the marker at the end.
    /// </summary>
    private CadNativeDefinition BlockDefinition(ACadSharp.Tables.BlockRecord block)
    {
        if (_definitions.TryGetValue(block.Handle, out var existing))
        {
            return existing ?? new CadNativeDefinition { Name = block.Name };
        }

        // A definition under construction is marked, so a block that refers
        // to itself receives an empty one.
        _definitions[block.Handle] = null;
        var definition = new CadNativeDefinition { Name = block.Name };
        // Parts already built for this block are taken over once.
        _fastParts56.TryRemove(block.Handle, out var tagged);
        // The index advances for every entity, skipped ones included, so it addresses the
        // taken-over parts by draw-order position.
        var index = -1;
        foreach (var entity in InDrawOrder56(block))
        {
            index++;
            if (entity is AttributeDefinition || entity.IsInvisible)
            {
                continue;
            }
            // Each entity that is not skipped counts toward the import work limit; exceeding it
            // aborts the import with InvalidDataException.
            if (++_visited > MaxImportWork)
            {
                throw new InvalidDataException("The import exceeds the limit of 50,000,000 converted objects.");
            }

            var layer = entity.Layer?.Name ?? "0";
            // A prebuilt part at this position is used first; otherwise FastBlockPart56 is tried,
            // and null means neither produced a part.
            var native = tagged is not null && index < tagged.Length
                ? tagged[index] : FastBlockPart56(entity, layer);
            if (native is not null)
            {
                // A fast part counts once more toward the limit. It is added only while still
                // within the limit and when it is not the DroppedPart56 marker.
                if (++_visited <= MaxImportWork && native != DroppedPart56)
                {
                    definition.Parts.Add(native);
                }
                continue;
            }

            // An entity with no native reason is converted in block coordinates with colour
            // BYBLOCK. Exactly one result is kept as an editable part linked to the entity's
            // handle. No result drops the entity, and several results fall through to native
            // wrapping.
            if (NativeReason(entity) is null)
            {
                var editable = Profiled(
                    "editable block parts",
                    () => Capture(() => Convert(entity, Frame.Identity, null, "BYBLOCK"), out _, out _));
                if (editable.Count == 1)
                {
                    var part = editable[0];
                    part.Source = new CadSourceLink(entity.Handle, "", "", null);
                    definition.Parts.Add(part);
                    continue;
                }
                if (editable.Count == 0)
                {
                    continue;
                }
            }
            // Native wrapping can call BlockDefinition again for nested inserts, which is where
            // the under-construction marker matters.
            definition.Parts.Add(Profiled(
                "native block parts",
                () => NativeEntity(entity, layer, ColorOf(entity, "BYBLOCK"))));
        }
        _definitions[block.Handle] = definition;
        return definition;
    }

    /// <summary>
    /// Converts the entity through Capture, so the definition gets both line parts and any filled
    /// triangles in its own mesh lists.
    /// </summary>
    private CadNativeDefinition DisplayDefinition(ACadSharp.Entities.Entity entity)
    {
        var parts = Capture(() => Convert(entity, Frame.Identity, null, "BYBLOCK"),
            out var vertices, out var triangles);
        // Display parts belong to layer 0 and, unless they carry a gradient,
        // take the colour of the block.
        foreach (var part in parts)
        {
            part.Layer = "0";
            if (part.GradientName is null)
            {
                part.Color = "BYBLOCK";
            }
        }
        return new CadNativeDefinition { Parts = parts, MeshVertices = vertices, MeshTriangles = triangles };
    }

    /// <summary>
    /// Each visible attribute goes through its own Capture, so an attribute that fails to convert
    /// drops only its own parts.
    /// </summary>
    private List<CadEntity> AttributeParts(Insert insert)
    {
        var parts = new List<CadEntity>();
        foreach (var attribute in insert.Attributes)
        {
            if (attribute.IsInvisible)
            {
                continue;
            }
            parts.AddRange(Capture(() => Convert(attribute, Frame.Identity), out _, out _));
        }
        return parts;
    }

    /// <summary>Runs a conversion into fresh part and mesh lists and
    /// restores the current targets afterwards.</summary>
    private List<CadEntity> Capture(
        System.Action convert,
        out List<CadPoint> vertices,
        out List<int> triangles)
    {
        // The previous targets are restored in finally. This lets nested captures, such as a block
        // definition built during another conversion, leave the outer lists intact, even when an
        // exception other than InvalidDataException propagates.
        var saved = (_target, _displayOnly, _meshVertices, _meshTriangles);
        var parts = new List<CadEntity>();
        vertices = new List<CadPoint>();
        triangles = new List<int>();
        _target = parts;
        _displayOnly = true;
        _meshVertices = vertices;
        _meshTriangles = triangles;
        try
        {
            convert();
        }
        catch (InvalidDataException)
        {
            // An entity that cannot be converted yields no parts.
            parts.Clear();
            vertices.Clear();
            triangles.Clear();
        }
        finally
        {
            (_target, _displayOnly, _meshVertices, _meshTriangles) = saved;
        }
        return parts;
    }

    /// <summary>
    /// Placements are produced row by row, so the first is row 0, column 0. A row or column count
    /// below 1 is treated as 1.
    /// </summary>
    private static List<CadMatrix3D> InsertPlacements(Insert insert)
    {
        var result = new List<CadMatrix3D>();
        // The product is taken in long so that two large counts cannot overflow before the
        // 1,000,000 check.
        if ((long)Math.Max(1, insert.RowCount) * Math.Max(1, insert.ColumnCount) > 1_000_000L)
        {
            throw new InvalidDataException("The block array exceeds the import limit.");
        }
        var normal = Frame.Ocs(insert.Normal);
        var basePoint = (insert.Block?.BlockEntity?.BasePoint).GetValueOrDefault();
        for (var row = 0; row < Math.Max(1, insert.RowCount); row++)
        {
            for (var column = 0; column < Math.Max(1, insert.ColumnCount); column++)
            {
                var scaled = Frame.RotationScale(insert.Rotation, insert.XScale, insert.YScale, insert.ZScale);
                var relative = new XYZ(
                    column * insert.ColumnSpacing, row * insert.RowSpacing, 0);
                // The origin is the insert point plus the array offset, rotated but not scaled,
                // minus the rotated and scaled block base point. Example: rotation 0, column
                // spacing 10, column 2 gives an offset of (20,0,0). The design frame is then
                // placed in the insert's normal-based OCS.
                var design = scaled with
                {
                    Origin = insert.InsertPoint
                        + Frame.RotationScale(insert.Rotation, 1, 1, 1).Apply(relative)
                        - scaled.Apply(basePoint)
                };
                result.Add(Matrix(normal.Compose(design)));
            }
        }
        return result;
    }

    /// <summary>
    /// Copies the frame's origin and three axes into a matrix.
    /// </summary>
    private static CadMatrix3D Matrix(Frame frame) => CadMatrix3D.FromFrame(
        new CadPoint(frame.Origin.X, frame.Origin.Y, frame.Origin.Z),
        new CadPoint(frame.X.X, frame.X.Y, frame.X.Z),
        new CadPoint(frame.Y.X, frame.Y.Y, frame.Y.Z),
        new CadPoint(frame.Z.X, frame.Z.Y, frame.Z.Z));

    /// <summary>
    /// Does nothing when no mesh target is set, so faces are collected only while a capture
    /// provides mesh lists.
    /// </summary>
    private void Fill(Frame frame, IReadOnlyList<XYZ> corners)
    {
        if (_meshVertices is null || _meshTriangles is null)
        {
            return;
        }
        FillInto92(_meshVertices, _meshTriangles, frame, corners);
    }

    /// <summary>
    /// Rejects the whole polygon if the current vertices plus the raw corner count would exceed
    /// MaxNativeMeshVertices, or if any transformed corner is not finite. Only consecutive
    /// duplicates are removed, so repeated corners that are not adjacent remain.
    /// </summary>
    private static void FillInto92(
        List<CadPoint> meshVertices,
        List<int> meshTriangles,
        Frame frame,
        IReadOnlyList<XYZ> corners)
    {
        // Consecutive duplicate corners and a closing corner are dropped;
        // the rest is fanned into triangles.
        if (meshVertices.Count + corners.Count > MaxNativeMeshVertices)
        {
            return;
        }
        var points = new List<CadPoint>(corners.Count);
        foreach (var corner in corners)
        {
            var value = frame.Apply(corner);
            var point = new CadPoint(value.X, value.Y, value.Z);
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
            {
                return;
            }
            if (points.Count == 0 || points[^1] != point)
            {
                points.Add(point);
            }
        }
        // Example: a Face3D whose fourth corner equals its third loses that repeat above, and a
        // last corner equal to the first is removed here, leaving a triangle.
        if (points.Count > 1 && points[0] == points[^1])
        {
            points.RemoveAt(points.Count - 1);
        }
        if (points.Count < 3)
        {
            return;
        }
        // Fanning from the first point: four points stored from index 10 give triangles (10,11,12)
        // and (10,12,13).
        var first = meshVertices.Count;
        meshVertices.AddRange(points);
        for (var i = 1; i + 1 < points.Count; i++)
        {
            meshTriangles.Add(first);
            meshTriangles.Add(first + i);
            meshTriangles.Add(first + i + 1);
        }
    }

    /// <summary>
    /// Bit i of the flags hides the edge from corner i to corner i+1; edge 3 closes from the fourth
    /// corner back to the first. Example: flags 2 hide the edge from the second to the third
    /// corner.
    /// </summary>
    private void Face3DDisplay(Face3D face, Frame frame, Action<IEnumerable<XYZ>, bool, string> poly)
    {
        var corners = new[] { face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner };
        Fill(frame, corners);
        for (var i = 0; i < 4; i++)
        {
            // Consecutive corners that merge into one carry no edge.
            if ((face.Flags & (Face3DEdgeFlags)(1 << i)) == 0 && corners[i] != corners[(i + 1) % 4])
            {
                poly(new[] { corners[i], corners[(i + 1) % 4] }, false, null);
            }
        }
    }

    /// <summary>
    /// Face indices are 1-based into the vertex list, and a negative sign only affects edge
    /// visibility. Zero and out-of-range indices are removed before corners are built, so edges
    /// join the remaining corners. A face with two valid indices draws edges but no triangles,
    /// because Fill needs three distinct points.
    /// </summary>
    private void PolyfaceDisplay(PolyfaceMesh mesh, Frame frame, Action<IEnumerable<XYZ>, bool, string> poly)
    {
        var vertices = mesh.Vertices.Select(vertex => vertex.Location).ToArray();
        foreach (var record in mesh.Faces)
        {
            var indices = new[] { record.Index1, record.Index2, record.Index3, record.Index4 }
                .Where(index => index != 0 && Math.Abs(index) <= vertices.Length).ToArray();
            if (indices.Length < 2)
            {
                continue;
            }
            var corners = indices.Select(index => vertices[Math.Abs(index) - 1]).ToArray();
            Fill(frame, corners);
            for (var i = 0; i < indices.Length; i++)
            {
                // A negative index hides the polygon edge that follows it.
                if (indices[i] > 0)
                {
                    poly(new[]
                    {
                        corners[i], corners[(i + 1) % indices.Length]
                    }, false, null);
                }
            }
        }
    }

    }
}
