/*
 * Converts annotation graphics into native drawing entities, and carries array definitions to and
 * from the native drawing. GraphicsInsert puts the output of GraphicsEntities into a new block and
 * attaches the serialized source entity to the returned Insert as chunked extended data.
 * WriteArrays56 stores each array as chunked JSON in an XRecord on its written Insert, together
 * with the path entity's handle. ReadArrays56 reads that record back; when an insert has no such
 * record, it tries to rebuild the array from nested anonymous blocks and associative array values.
 * AutoCadRectangularArray96 recognizes a full, evenly spaced 3D grid of nested inserts.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using MitaNia.Core;
using LayoutObject = ACadSharp.Objects.Layout;
using CadDocument = MitaNia.Core.CadDocument;
using Color = ACadSharp.Color;
namespace MitaNia.IO;
public static partial class CadFileService
{
    /// <summary>
    /// Each polyline becomes separate Line segments, each fill a fan of triangles and each text a
    /// centered MText. Every entity uses ByBlock color, so the owning Insert's color shows through.
    /// </summary>
    private static IEnumerable<Entity> GraphicsEntities(CadGraphics graphics, WriteContext context)
    {
        // Zero-length segments between repeated points are skipped, so a polyline without two
        // distinct consecutive points yields no lines.
        foreach (var line in graphics.Lines)
            for (int i = 1; i < line.Count; i++)
                if (Geometry.Distance(line[i - 1], line[i]) > 0d)
                    yield return new Line
                    {
                        StartPoint = V42(line[i - 1]),
                        EndPoint = V42(line[i]),
                        Color = Color.ByBlock
                    };
        // Fan triangulation from the first vertex: a five-point fill yields triangles (0,1,2),
        // (0,2,3) and (0,3,4), and fills under three points yield nothing. Repeating the third
        // corner as the fourth makes each Solid a triangle.
        foreach (var fill in graphics.Fills)
            for (int i = 1; i + 1 < fill.Count; i++)
                yield return new Solid
                {
                    FirstCorner = V42(fill[0]),
                    SecondCorner = V42(fill[i]),
                    ThirdCorner = V42(fill[i + 1]),
                    FourthCorner = V42(fill[i + 1]),
                    Color = Color.ByBlock
                };
        // Rotation is taken in radians and becomes the unit direction (cos r, sin r, 0), so a
        // rotation of 0 runs the text along +X.
        foreach (var text in graphics.Texts)
            yield return new MText
            {
                InsertPoint = V42(MiddleOf(text)),
                Value = CadTextCodes.EncodeMText(text.Text),
                Height = text.Height,
                AttachmentPoint = AttachmentPointType.MiddleCenter,
                AlignmentPoint = new XYZ(
                    Math.Cos(text.Rotation),
                    Math.Sin(text.Rotation),
                    0d),
                Color = Color.ByBlock
            };
    }
    /// <summary>
    /// Each call adds a new block record, named from "VC_" plus kind and made unique in the native
    /// document, and returns an Insert of it at the origin, so the block geometry stays in drawing
    /// coordinates.
    /// </summary>
    private static Insert GraphicsInsert(CadEntity entity, WriteContext context, string kind)
    {
        var owner = new BlockRecord(UniqueBlockName(context.Native, "VC_" + kind));
        context.Native.BlockRecords.Add(owner);
        foreach (var child in GraphicsEntities(CadAnnotationGraphics.Build(context.Document, entity), context))
            owner.Entities.Add(child);
        var insert = new Insert(owner) { InsertPoint = XYZ.Zero };
        // The whole source entity is also kept as JSON in extended data when it fits in 15,000
        // characters; larger entities get only the block geometry.
        string json = JsonSerializer.Serialize(entity);
        if (json.Length <= 15_000)
        {
            // The application id is registered once per native document and reused on later calls.
            if (!context.Native.AppIds.TryGetValue(VectorCadApp, out var appId))
            {
                appId = new AppId(VectorCadApp);
                context.Native.AppIds.Add(appId);
            }
            var xdata = new List<ExtendedDataRecord>();
            // The JSON is split into 250-character strings: a 600-character payload becomes pieces
            // of 250, 250 and 100, in order, so concatenating them restores it.
            for (int index = 0; index < json.Length; index += 250)
                xdata.Add(new ExtendedDataString(json.Substring(index, Math.Min(250, json.Length - index))));
            insert.ExtendedData.Add(appId, xdata);
        }
        return insert;
    }
    /// <summary>
    /// written maps document entity ids to the entities already emitted; only entries that are
    /// Inserts receive array records.
    /// </summary>
    private static void WriteArrays56(
        CadDocument document,
        IReadOnlyDictionary<Guid, Entity> written)
    {
        foreach (var entity in CadBlocks.AllEntities(document))
        {
            if (entity.Native?.Array is not { } array)
                continue;
            if (!written.TryGetValue(entity.Id, out var source))
                continue;
            if (source is not Insert insert)
                continue;
            // Any earlier record of the same name is removed first, so repeated writes leave a
            // single record.
            var dictionary = insert.CreateExtendedDictionary();
            if (dictionary.ContainsKey(ArrayRecord56))
                dictionary.Remove(ArrayRecord56);
            string json = JsonSerializer.Serialize(array, ArrayJson56);
            var record = new XRecord(ArrayRecord56);
            // Code 300 entries hold the JSON in ArrayChunk56-sized pieces, which ReadArrays56
            // joins back in entry order.
            for (int index = 0; index < json.Length; index += ArrayChunk56)
                record.CreateEntry(300, json.Substring(index, Math.Min(ArrayChunk56, json.Length - index)));
            // The path link is stored as the path's handle in hex after PathHandlePrefix56. It is
            // written only when the path entity was written and has a nonzero handle; otherwise
            // the array is stored without a path.
            if (array.PathId is { } pathId
                && written.TryGetValue(pathId, out var pathSource)
                && pathSource.Handle != 0)
                record.CreateEntry(1, PathHandlePrefix56
                    + pathSource.Handle.ToString("X", CultureInfo.InvariantCulture));
            dictionary.Add(record);
        }
    }
    /// <summary>
    /// entities maps native handles to document ids. For each Insert, a stored XRecord is used when
    /// present; without one, the array is reconstructed from the drawing's own structure.
    /// </summary>
    private static void ReadArrays56(
        ACadSharp.CadDocument db,
        CadDocument document,
        IReadOnlyDictionary<ulong, Guid> entities)
    {
        // Both lookups are built at most once, on first need, and reused for later inserts.
        Dictionary<Guid, CadEntity>? byId = null;
        Dictionary<ulong, CadAssociativeArray98>? arraysByTarget = null;
        foreach (var pair in entities)
        {
            if (!db.TryGetCadObject<Insert>(pair.Key, out var insert)
                || insert is null)
            {
                continue;
            }

            CadDictionary? dictionary = insert.XDictionary;
            if (dictionary is null
                || !dictionary.TryGetEntry<XRecord>(
                    ArrayRecord56,
                    out var record)
                || record is null)
            {
                // When ids are duplicated, the first entity found is kept.
                byId ??= CadBlocks.AllEntities(document)
                    .GroupBy(entity => entity.Id)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First());
                // Maps each handle an associative array depends on to the first such array, so an
                // insert can find the array that refers to it.
                arraysByTarget ??= db.AssociativeArrays98
                    .SelectMany(array => array.DependsOn.Select(
                        target => (Target: target, Array: array)))
                    .GroupBy(item => item.Target)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First().Array);

                var associative = arraysByTarget
                    .GetValueOrDefault(pair.Key);
                // Value names classify the associative data: AlignItems without AxesAngle selects
                // path recovery first, and FillAngle selects polar recovery.
                bool avComponent96 = associative is not null
                    && associative.Values.ContainsKey("AlignItems")
                    && !associative.Values.ContainsKey("AxesAngle");
                bool polarComponent96 = associative is not null
                    && associative.Values.ContainsKey("FillAngle");
                var candidates96 = PathCandidates96(
                    insert, entities, byId, pair.Value);
                if (avComponent96)
                {
                    // In the path case, candidates are limited to entities the associative array
                    // depends on that also appear in entities.
                    var depended96 = associative!.DependsOn
                        .Where(entities.ContainsKey)
                        .Select(on => entities[on])
                        .ToHashSet();
                    candidates96 = at => PathCandidates96(
                            insert, entities, byId, pair.Value)(at)
                        .Where(c => depended96.Contains(c.Item2))
                        .ToList();
                }
                // Returns a saved associative value only when it is present and finite, so NaN or
                // infinite values fall back to derived defaults.
                double? Saved(string name) =>
                    associative is not null
                    && associative.Values.TryGetValue(name, out var value)
                    && double.IsFinite(value)
                        ? value
                        : null;

                (CadArray Array, int Count, int Template)? rectangular =
                    (avComponent96 || polarComponent96)
                        ? null
                        : AutoCadRectangularArray96(insert);
                (CadArray Array, int Count, int Template)? recovered =
                    avComponent96
                        ? AutoCadPathArray96(insert, candidates96)
                            ?? AutoCadRectangularArray96(insert)
                        : polarComponent96
                            ? AutoCadPolarArray96(insert)
                            : associative is null
                                && rectangular is { Array: { Levels: 1 } line96 }
                                && (line96.Columns == 1 || line96.Rows == 1)
                                ? AutoCadPathArray96(insert, candidates96)
                                    ?? rectangular
                                : rectangular
                                    ?? AutoCadPolarArray96(insert)
                                    ?? AutoCadPathArray96(
                                        insert, candidates96);

                // The order of attempts is: path then rectangular for the path case, polar alone
                // for the polar case, path first for a single-level one-row or one-column grid
                // without associative data, and otherwise rectangular, then polar, then path.
                if (recovered is not null)
                {
                    var (recoveredArray, count, template) = recovered.Value;
                    // The array is applied only when the receiving document entity is an INSERT
                    // whose definition has exactly as many parts as recovered items and whose
                    // template index is in range; otherwise the insert is left unchanged.
                    if (byId.TryGetValue(pair.Value, out var receiver)
                        && receiver.Native is { Type: "INSERT" } arrayRow
                        && arrayRow.Definition.Parts.Count == count
                        && template < arrayRow.Definition.Parts.Count)
                    {
                        // Only the template part, cloned, becomes the array's source.
                        recoveredArray.Source =
                        [
                            Geometry.Clone(
                                arrayRow.Definition.Parts[template])
                        ];
                        var sourceBounds =
                            Geometry.Bounds(recoveredArray.Source);
                        bool rectangular96 = recoveredArray.Type
                            == CadArrayType.Rectangular;
                        // A single-row array gets its row spacing from the saved RowSpacing.
                        // Failing that, it uses 1.5 times the source height for rectangular
                        // arrays, or 1.5 times the larger side for other types; a 4 wide by 2 high
                        // source gives 3 or 6. Empty bounds keep the current value.
                        if (recoveredArray.Rows <= 1)
                            recoveredArray.RowSpacing = Saved(
                                    "RowSpacing") ?? (sourceBounds.IsEmpty
                                ? recoveredArray.RowSpacing
                                : 1.5 * (rectangular96
                                    ? sourceBounds.Height
                                    : Math.Max(
                                        sourceBounds.Width,
                                        sourceBounds.Height)));
                        // Likewise, a single-column rectangular array uses the saved ItemSpacing
                        // or 1.5 times the width, which is 6 for a source 4 wide.
                        if (rectangular96 && recoveredArray.Columns <= 1)
                            recoveredArray.ColumnSpacing = Saved(
                                    "ItemSpacing")
                                ?? (sourceBounds.IsEmpty
                                ? recoveredArray.ColumnSpacing
                                : 1.5 * sourceBounds.Width);
                        // Level spacing and row elevation are taken only from saved values and are
                        // never derived.
                        if (recoveredArray.Levels <= 1
                            && Saved("LevelSpacing")
                            is { } levelSpacing96)
                            recoveredArray.LevelSpacing =
                                levelSpacing96;
                        if (recoveredArray.Rows <= 1
                            && Saved("RowElevation")
                            is { } rowElevation96)
                            recoveredArray.RowElevation = rowElevation96;
                        arrayRow.Array = recoveredArray;
                        arrayRow.Description =
                            "Array (" + recoveredArray.TypeName + ")";
                    }
                }
                // Inserts without a stored record stop here and never reach the JSON read below.
                continue;
            }

            // Entries that are not code 300 or not strings are ignored; the pieces join in entry
            // order.
            string payload = string.Concat(record.Entries
                .Where(entry => entry.Code == 300 && entry.Value is string)
                .Select(entry => (string)entry.Value!));
            CadArray array;
            try
            {
                array = JsonSerializer.Deserialize<CadArray>(payload, ArrayJson56)!;
            }
            catch (JsonException)
            {
                // A payload that is not valid JSON leaves that insert without an array.
                continue;
            }
            if (array is null || array.Source.Count == 0)
                continue;
            // The path id from the JSON is discarded. Only a code 1 entry whose hex handle maps to
            // an entity in entities restores it, and the last matching entry wins.
            array.PathId = null;
            foreach (var entry in record.Entries)
            {
                if (entry.Code != 1 || entry.Value is not string text)
                    continue;
                if (text.StartsWith(PathHandlePrefix56, StringComparison.Ordinal)
                    && ulong.TryParse(
                        text.AsSpan(PathHandlePrefix56.Length),
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out ulong pathHandle)
                    && entities.TryGetValue(pathHandle, out var path))
                {
                    array.PathId = path;
                }
            }

            byId ??= CadBlocks.AllEntities(document)
                .GroupBy(entity => entity.Id)
                .ToDictionary(group => group.Key, group => group.First());
            // Only an INSERT row receives the array.
            if (byId.TryGetValue(pair.Value, out var row)
                && row.Native is { Type: "INSERT" } instance)
            {
                instance.Array = array;
                instance.Description = "Array (" + array.TypeName + ")";
            }
        }
    }

    /// <summary>
    /// Recognizes an anonymous block whose entities are at least two inserts, the first of which
    /// references a block whose name starts with "*U", placed on a full, evenly spaced grid.
    /// Returns the grid with Count equal to the number of items and Template 0.
    /// </summary>
    private static (CadArray Array, int Count, int Template)?
        AutoCadRectangularArray96(Insert insert)
    {
        var (domain, first) = (insert.Block, insert);
        if (domain is null
            || !domain.Name.StartsWith(
                "*U", StringComparison.OrdinalIgnoreCase))
            return null;
        var parts = domain.Entities.ToList();
        // More than MaxHatchPoints parts, or any part that is not an Insert, rejects the layout.
        if (parts.Count < 2
            || parts.Count > MaxHatchPoints
            || parts.Any(part => part is not Insert))
            return null;
        var rows = parts.Cast<Insert>().ToList();
        first = rows[0];
        var member = first.Block;
        if (member is null
            || !member.Name.StartsWith(
                "*U", StringComparison.OrdinalIgnoreCase)
            || rows.Any(row => !double.IsFinite(row.InsertPoint.X)
                || !double.IsFinite(row.InsertPoint.Y)
                || !double.IsFinite(row.InsertPoint.Z)))
            return null;
        // span is the largest sum of absolute coordinates; items all at the origin give 0 and are
        // rejected. The tolerance scales with it, so a span of 1000 gives 0.001.
        double span = rows.Max(p => Math.Abs(p.InsertPoint.X)
            + Math.Abs(p.InsertPoint.Y) + Math.Abs(p.InsertPoint.Z));
        if (!double.IsFinite(span) || span <= 0)
            return null;
        double tol = span * 1e-6;
        // Sorts the coordinates, merges values within tolerance, and requires every distinct value
        // to sit a whole number of steps of one spacing from the smallest. For example, 0, 0, 5,
        // 10 gives count 3, spacing 5, origin 0, while 0, 5, 15 implies spacings 5 and 7.5 and
        // fails. A single distinct value gives count 1 with spacing 1.
        static (int Count, double Spacing, double Origin)? Axis(
            IReadOnlyList<Insert> source,
            Func<Insert, double> value,
            double tolerance)
        {
            var coordinates = source.Select(value)
                .OrderBy(v => v).ToList();
            var distinct = coordinates.Take(1).ToList();
            foreach (double v in coordinates.Skip(1))
                if (Math.Abs(v - distinct[^1]) > tolerance)
                    distinct.Add(v);
            if (distinct.Count == 1)
                return (1, 1d, distinct[0]);
            double origin = distinct[0];
            var implied = new List<double>(distinct.Count);
            for (int index = 1; index < distinct.Count; index++)
                implied.Add((distinct[index] - origin) / index);
            double spacing = implied[0];
            if (!double.IsFinite(spacing) || spacing <= tolerance
                || implied.Any(v =>
                    Math.Abs(v - spacing) > tolerance))
                return null;
            return (distinct.Count, spacing, origin);
        }
        (int Count, double Spacing, double Origin)? X(Insert p) =>
            Axis(rows, p => p.InsertPoint.X, tol);
        (int Count, double Spacing, double Origin)? Y(Insert p) =>
            Axis(rows, p => p.InsertPoint.Y, tol);
        (int Count, double Spacing, double Origin)? Z(Insert p) =>
            Axis(rows, p => p.InsertPoint.Z, tol);
        if (X(first) is not { } xa || Y(first) is not { } ya ||
            Z(first) is not { } za)
            return null;
        // The product is taken in long before comparing; fewer cells than items would force items
        // to share cells.
        long cellCount = (long)xa.Count * ya.Count * za.Count;
        if (cellCount > MaxHatchPoints || cellCount < rows.Count)
            return null;
        // Rounds an item's offset to the nearest grid step; a non-finite step or one outside the
        // int range gives -1, so the item is rejected.
        static int Index((int Count, double Spacing, double Origin) axis,
            double value)
        {
            if (axis.Count == 1)
                return 0;
            double step = (value - axis.Origin) / axis.Spacing;
            return double.IsFinite(step)
                && step >= int.MinValue && step <= int.MaxValue
                ? (int)Math.Round(step) : -1;
        }
        // Each item must land in its own in-range cell; a repeated cell index rejects the layout.
        var seen = new HashSet<long>();
        foreach (var row in rows)
        {
            int ix = Index(xa, row.InsertPoint.X);
            int iy = Index(ya, row.InsertPoint.Y);
            int iz = Index(za, row.InsertPoint.Z);
            if (ix < 0 || ix >= xa.Count
                || iy < 0 || iy >= ya.Count
                || iz < 0 || iz >= za.Count
                || !seen.Add((long)((iz * ya.Count + iy)
                    * xa.Count + ix)))
                return null;
        }
        // BasePoint is the insertion point of the first nested insert in block order; single-item
        // axes get spacing 1.
        var array = new CadArray
        {
            Type = CadArrayType.Rectangular,
            BasePoint = new CadPoint(
                first.InsertPoint.X, first.InsertPoint.Y,
                first.InsertPoint.Z),
            Columns = xa.Count,
            Rows = ya.Count,
            Levels = za.Count,
            ColumnSpacing = xa.Count > 1 ? xa.Spacing : 1d,
            RowSpacing = ya.Count > 1 ? ya.Spacing : 1d,
            LevelSpacing = za.Count > 1 ? za.Spacing : 1d,
        };

        // Only a fully occupied grid is accepted: six items filling a 2 by 3 grid pass, while five
        // leave a hole and return null.
        return seen.Count == cellCount
            ? (array, rows.Count, 0)
            : null;
    }
}
