/*
 * Builds and edits associative arrays, which are stored as native entities whose block definition
 * holds copies of the source objects. ItemMatrices is the core: it turns the CadArray parameters
 * into one block-space matrix per item for rectangular, polar or path layouts. BuildParts, Grips,
 * GripDirection, ItemAt, ItemWorldObjects and ItemWorldMatrix all recompute those matrices from
 * the parameters rather than caching them. An edit clones the CadArray, changes it, passes
 * TryCheck and goes through WithParameters, which rebuilds the parts. Register is what places a
 * definition in the document's block table. Item indexes run level, then row, then column, with
 * the column varying fastest, and removed indexes keep their slots.
 */
namespace MitaNia.Core;

public static class CadArrays
{
    /// <summary>
    /// Item and object budgets enforced by TryCheck, MaximumPathItems and Count.
    /// </summary>
    public const int MaximumItems = 100_000;
    public const int MaximumParts = 1_000_000;
    private const double Tau = Math.PI * 2;
    /// <summary>
    /// Grip indexes stored in CadGrip.Index and dispatched by MoveGrip and GripDirection: 0 is the
    /// base grip for every type, 1–5 are rectangular, 11–13 are polar and 21–22 are path grips.
    /// </summary>
    public const int GripBase = 0, GripColumnSpacing = 1, GripColumnCount = 2, GripRowSpacing = 3;
    public const int GripRowCount = 4, GripRowColumnCount = 5, GripRadius = 11, GripAngleBetween = 12, GripFillAngle = 13;
    public const int GripItemSpacing = 21, GripItemCount = 22;

    public static bool IsArray(CadEntity entity) => entity != null && entity.Kind == EntityKind.Native && entity.Native?.Array != null;
    /// <summary>
    /// With a full turn or more, items split FillAngle without repeating the start, so 2π over 6
    /// items gives 60°. Otherwise the first and last items sit on the ends, so π over 5 items gives
    /// π/4. A single item gives 0, and the Math.Max guard avoids division by zero.
    /// </summary>
    public static double AngleBetween(CadArray array)
    {
        int items = Math.Max(1, array.Items);
        if (Math.Abs(Math.Abs(array.FillAngle) - Tau) < 1e-9 || Math.Abs(array.FillAngle) > Tau) return array.FillAngle / items;
        return items <= 1 ? 0 : array.FillAngle / (items - 1);
    }
    public static double PathLength(CadArray array) => array.Path == null ? 0 : CadCurves.Length(array.Path);
    /// <summary>
    /// Measure mode uses the stored ItemSpacing. Divide mode spreads the items over the path
    /// length: a closed path uses length/n so the last item does not land on the first, and an open
    /// path uses length/(n−1), so length 10 with 5 items gives 2.5.
    /// </summary>
    public static double PathSpacing(CadArray array)
    {
        if (array.Measure) return array.ItemSpacing;
        double distance = PathLength(array);
        int n = Math.Max(1, array.Items);
        if (array.Path is { } path && IsClosed(path)) return distance / n;
        return n <= 1 ? 0 : distance / (n - 1);
    }
    // The largest item count whose last item still lies on the path; on closed paths one more item
    // would only retrace the first.
    public static int MaximumPathItems(CadArray array, double spacing)
    {
        double distance = PathLength(array);
        // Zero or tiny spacing, or a ratio that is not finite, allows just one item.
        if (spacing <= 1e-12 || !double.IsFinite(distance / spacing)) return 1;
        bool closedPath = array.Path is { } p && IsClosed(p);
        // Open length 10 with spacing 3 gives floor(3.33)+1 = 4 items at 0, 3, 6 and 9. The 1e-9
        // keeps a ratio such as 2.9999999 from flooring down a step, and closed paths omit the +1.
        return (int)Math.Clamp(Math.Floor(distance / spacing + 1e-9) + (closedPath ? 0 : 1), 1, MaximumItems);
    }
    /// <summary>
    /// Circles always count as closed; ellipses only when EndAngle−StartAngle is a full turn;
    /// polylines and splines by their Closed flag. Every other kind counts as open.
    /// </summary>
    private static bool IsClosed(CadEntity path) =>
        path.Kind == EntityKind.Circle || (path.Kind == EntityKind.Ellipse && Math.Abs(path.EndAngle - path.StartAngle - Tau) < 1e-9)
        || (path.Closed && (path.Kind == EntityKind.Polyline || path.Kind == EntityKind.Spline));

    /// <summary>
    /// Each matrix maps source objects in block coordinates to one item, at index (level·rows +
    /// row)·perRow + column. Rows and levels are raised to at least 1 while perRow is used as
    /// given, and the first item is always exact identity.
    /// </summary>
    public static List<CadMatrix3D> ItemMatrices(CadArray array)
    {
        int perRow = array.PerRow, rows = Math.Max(1, array.Rows), levels = Math.Max(1, array.Levels);
        List<CadMatrix3D> matrices = new(perRow * rows * levels);
        switch (array.Type)
        {
            case CadArrayType.Rectangular:
                {
                    // u runs along AxisAngle and v is u turned 90° counter-clockwise; columns step
                    // along u and rows along v.
                    var u = new CadPoint(Math.Cos(array.AxisAngle), Math.Sin(array.AxisAngle), 0);
                    var v = new CadPoint(-Math.Sin(array.AxisAngle), Math.Cos(array.AxisAngle), 0);
                    for (int level = 0; level < levels; level++)
                    for (int row = 0; row < rows; row++)
                    for (int column = 0; column < perRow; column++)
                    {
                        // With AxisAngle 0, ColumnSpacing 10 and RowSpacing 5, column 2 of row 1
                        // moves by (20, 5, 0). Z then adds level·LevelSpacing plus
                        // row·RowElevation, so each row can also rise.
                        var offset = u * (column * array.ColumnSpacing) + v * (row * array.RowSpacing) + new CadPoint(0, 0, level * array.LevelSpacing + row * array.RowElevation);
                        matrices.Add(column == 0 && row == 0 && level == 0 ? CadMatrix3D.Identity : CadMatrix3D.Translation(offset));
                    }
                    break;
                }
            case CadArrayType.Polar:
                {
                    // Radial direction from the center to the base point, flattened to XY; if the
                    // base point sits on the center, +X is used so rings still have a direction.
                    var baseVector = (array.BasePoint - array.Center) with { Z = 0 };
                    double radius = baseVector.Length;
                    var outward = radius > 1e-12 ? baseVector * (1 / radius) : new CadPoint(1, 0, 0);
                    double stepAngle = AngleBetween(array);
                    for (int level = 0; level < levels; level++)
                    for (int ring = 0; ring < rows; ring++)
                    for (int column = 0; column < perRow; column++)
                    {
                        // The first item stays exactly on the source objects.
                        if (column == 0 && ring == 0 && level == 0) { matrices.Add(CadMatrix3D.Identity); continue; }
                        double angle = column * stepAngle;
                        // Rings push items outward along the base direction by RowSpacing each.
                        var ringOffset = CadMatrix3D.Translation(outward * (ring * array.RowSpacing));
                        var lift = CadMatrix3D.Translation(new CadPoint(0, 0, level * array.LevelSpacing + ring * array.RowElevation));
                        // Read right to left: push the item outward, rotate it about the center by
                        // the item's angle, then lift it, so the item turns with the array.
                        if (array.RotateItems) matrices.Add(lift * CadMatrix3D.RotationZ(array.Center, angle) * ringOffset);
                        else
                        {
                            // Without rotation, only the base point is carried around the circle
                            // and the item is translated to it, keeping its original orientation.
                            var moved = Geometry.RotatePoint(array.BasePoint + outward * (ring * array.RowSpacing), array.Center, angle);
                            matrices.Add(lift * CadMatrix3D.Translation(new CadPoint(moved.X - array.BasePoint.X, moved.Y - array.BasePoint.Y, 0)));
                        }
                    }
                    break;
                }
            case CadArrayType.Path:
                {
                    // One item per spacing along the path; items rotated to follow the tangent if aligned.
                    var stations = PathStations(array, perRow);
                    // TangentAngle, when set, is the reference orientation; otherwise the first
                    // station's tangent is, so a first item on the path start is not turned.
                    double baseAngle = array.TangentAngle ?? (stations.Count > 0 ? stations[0].Angle : 0d);
                    for (int level = 0; level < levels; level++)
                    for (int lane = 0; lane < rows; lane++)
                    foreach (var (basePoint, angle) in stations)
                    {
                        // Left-hand normal of the tangent; lanes (rows) are offset along it, so
                        // they follow curves.
                        var normal = new CadPoint(-Math.Sin(angle), Math.Cos(angle), 0);
                        var target = basePoint + normal * (lane * array.RowSpacing) + new CadPoint(0, 0, level * array.LevelSpacing + lane * array.RowElevation);
                        // Aligned items are moved so the base point sits at the origin, turned by
                        // the tangent change from baseAngle, then placed at the station; unaligned
                        // items are only translated.
                        CadMatrix3D matrix = array.AlignItems
                            ? CadMatrix3D.Translation(target) * CadMatrix3D.RotationZ(default, angle - baseAngle) * CadMatrix3D.Translation(-array.BasePoint)
                            : CadMatrix3D.Translation(target - array.BasePoint);
                        // Trigonometric rounding leaves tiny residues; snapping to exact identity
                        // lets the IsIdentity and pure-translation checks in BuildParts recognise
                        // such items.
                        matrices.Add(IsNearIdentity(matrix) ? CadMatrix3D.Identity : matrix);
                    }
                    break;
                }
        }
        return matrices;
    }
    private static bool IsNearIdentity(CadMatrix3D m)
    {
        // The rotation part must match identity within 1e-14, and the translation must be within
        // about 1e-12 (scaled slightly by its own size).
        double tolerance = 1e-12 * (1 + Math.Abs(m.M03) + Math.Abs(m.M13) + Math.Abs(m.M23));
        return Math.Abs(m.M00 - 1) < 1e-14 && Math.Abs(m.M11 - 1) < 1e-14 && Math.Abs(m.M22 - 1) < 1e-14
            && Math.Abs(m.M01) < 1e-14 && Math.Abs(m.M10) < 1e-14 && Math.Abs(m.M02) < 1e-14
            && Math.Abs(m.M12) < 1e-14 && Math.Abs(m.M20) < 1e-14 && Math.Abs(m.M21) < 1e-14
            && Math.Abs(m.M03) < tolerance && Math.Abs(m.M13) < tolerance && Math.Abs(m.M23) < tolerance;
    }
    // The path stations at which the source objects sit: each station is the point and the tangent angle there.
    private static List<(CadPoint Point, double Angle)> PathStations(CadArray array, int items)
    {
        // Distances are n·spacing clamped to the path length, so an overshoot lands on the end
        // point.
        var stations = new List<(CadPoint, double)>(items);
        if (array.Path is not { } path) return stations;
        double spacing = PathSpacing(array);
        double total = CadCurves.Length(path);
        if (path.Kind is EntityKind.Line or EntityKind.Arc)
            for (int n = 0; n < items; n++)
            {
                double distance = Math.Min(n * spacing, total);
                // Lines and arcs are evaluated exactly; a failed lookup adds no station, so the
                // list can hold fewer than items entries.
                if (CadCurves.TryPointAt(path, distance, out var point, out double angle)) stations.Add((point, angle));
            }
        else
        {
            // Other curves are flattened to a vertex list and walked by arc length; fewer than two
            // vertices gives no stations.
            var vertices = CadCurves.Path(path, 720);
            if (vertices.Count < 2) return stations;
            // segment and travelled persist across stations because distances only grow, so the
            // whole walk is one linear pass.
            int segment = 1; double travelled = 0;
            double Step(int i) => (vertices[i] - vertices[i - 1]).Length3D;
            for (int n = 0; n < items; n++)
            {
                double distance = Math.Min(n * spacing, total);
                while (segment < vertices.Count - 1 && travelled + Step(segment) < distance - 1e-12) travelled += Step(segment++);
                double step = Step(segment);
                // A zero-length segment gives t = 0. The angle is the segment's XY direction, so
                // it is constant along each flattened segment.
                double t = step > 0 ? Math.Clamp((distance - travelled) / step, 0, 1) : 0;
                var a = vertices[segment - 1]; var b = vertices[segment];
                stations.Add((a + (b - a) * t, Math.Atan2(b.Y - a.Y, b.X - a.X)));
            }
        }
        return stations;
    }

    // The item objects at their transformed positions, in block coordinates; removed items skipped.
    public static List<CadEntity> BuildParts(CadArray array, bool skipIdentityFirst = false)
    {
        // Matrix index equals item index, which removal and replacement lookups rely on.
        var matrices = ItemMatrices(array);
        // Last replacement wins.
        Dictionary<int, CadArrayItem>? replaced = array.Replaced?.GroupBy(item => item.Index).ToDictionary(g => g.Key, g => g.Last());
        var parts = new List<CadEntity>(matrices.Count * Math.Max(1, array.Source.Count));
        // Removed items produce no preview part, but the index is kept, so pick (CadArrayItem.Index) stays stable.
        HashSet<int>? removed = array.Removed is { Count: > 0 } r ? r.ToHashSet() : null;
        for (int index = 0; index < matrices.Count; index++)
        {
            if (removed?.Contains(index) == true) continue;
            var matrix = matrices[index];
            // Lets a caller omit the item that coincides with the source objects; a replaced first
            // item is still built because its objects differ from the source.
            if (skipIdentityFirst && index == 0 && matrix.IsIdentity && replaced?.ContainsKey(0) != true) continue;
            IEnumerable<CadEntity> source = array.Source;
            if (replaced != null && replaced.TryGetValue(index, out CadArrayItem? edited))
            {
                source = edited.Objects;
                // Replacement objects are positioned relative to their own base point, so they are
                // first shifted onto the array base point: an edited base of (5,0) with an array
                // base of (0,0) shifts them by (−5,0) before the item matrix applies.
                matrix = matrix * CadMatrix3D.Translation(array.BasePoint - edited.BasePoint);
            }
            // Exact comparisons detect a pure translation, which is done as a deep copy plus
            // translate instead of a general transformed copy.
            bool translation = matrix.M00 == 1 && matrix.M11 == 1 && matrix.M22 == 1
                && matrix.M01 == 0 && matrix.M02 == 0 && matrix.M10 == 0
                && matrix.M12 == 0 && matrix.M20 == 0 && matrix.M21 == 0;
            foreach (var item in source)
            {
                CadEntity part;
                try { part = translation ? Geometry.Translate(Geometry.Copy(item, deep: true), new CadPoint(matrix.M03, matrix.M13, matrix.M23)) : Geometry.TransformedCopy(item, matrix); }
                catch (CadArcTransformPrecisionException) { continue; }
                // Each part gets a fresh Id, and its Source link is cleared.
                part.Id = Guid.NewGuid();
                part.Source = null;
                parts.Add(part);
            }
        }
        return parts;
    }

    // Sanity limits: the item and object budgets, a path for path arrays, and all parameters valid numbers.
    public static bool TryCheck(CadArray array, out string reason)
    {
        reason = "";
        if (array.Source.Count == 0) { reason = "The array has no source objects."; return false; }
        // The product is taken in long so that large counts such as 100,000 × 100,000 cannot
        // overflow int before the comparison.
        long items = (long)array.PerRow * Math.Max(1, array.Rows) * Math.Max(1, array.Levels);
        if (items > MaximumItems) { reason = $"The array exceeds {MaximumItems:N0} items; reduce the counts."; return false; }
        // The per-item object count uses the largest of the source count and any replacement's
        // count, since any item may carry the biggest set.
        long maxSource = Math.Max(array.Source.Count, array.Replaced?.Select(item => item.Objects.Count).DefaultIfEmpty(0).Max() ?? 0);
        if (items * maxSource > MaximumParts) { reason = $"Array size exceeds {MaximumParts:N0} objects; reduce the counts."; return false; }
        if (array.Type == CadArrayType.Path && array.Path == null) { reason = "The path array has no path."; return false; }
        // Every spacing and the fill angle must pass CadValidation.IsNumber; the message reflects
        // that editing limit.
        foreach (double value in new[] { array.ColumnSpacing, array.RowSpacing, array.LevelSpacing, array.RowElevation, array.ItemSpacing, array.FillAngle })
            if (!CadValidation.IsNumber(value)) { reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value."; return false; }
        return true;
    }

    public static CadEntity Create(CadArray array, string layer = "0")
    {
        // The parts are built now; the definition gets its name in Register, which assigns one if
        // the name is empty.
        var native = new CadNativeObject
        {
            Type = "INSERT", Description = "Array (" + array.TypeName + ")", Array = array,
            Definition = new CadNativeDefinition { Parts = BuildParts(array) }, BasePoint = array.BasePoint,
        };
        return new CadEntity { Kind = EntityKind.Native, Layer = layer, Native = native };
    }

    // A copy with new parameters under the same id; the local->world transform stays as it is.
    public static CadEntity WithParameters(CadEntity entity, CadArray array)
    {
        // Deep copy, so the original entity and its definition are left untouched.
        var copy = Geometry.Copy(entity, true, deep: true);
        var native = copy.Native!;
        native.Array = array;
        native.Description = "Array (" + array.TypeName + ")";
        // A fresh definition object replaces the old one, so Register sees changed content and
        // adopts it.
        native.Definition = new CadNativeDefinition { Parts = BuildParts(array) };
        // The native BasePoint is kept in world coordinates, derived from the block base point
        // through the existing WorldMatrix.
        native.BasePoint = native.WorldMatrix.Transform(array.BasePoint);
        return copy;
    }

    // World -> block for the in-place editor; false if the local->world transform is singular.
    public static bool TryToBlock(CadEntity entity, out CadMatrix3D toBlock)
    {
        toBlock = CadMatrix3D.Identity;
        return entity.Native is { } native && native.WorldMatrix.TryInvert(out toBlock);
    }

    // Makes the definition name known to the document: new -> registers an anonymous block (*U<n>),
    // called (again) -> adopts changed content; with previousName the old anonymous definition is dropped if orphaned.
    public static void Register(CadDocument document, CadEntity entity, string? previousName = null)
    {
        if (entity.Native is not { Array: not null } native) return;
        var definition = native.Definition;
        // An unnamed definition receives the next free *U name before lookup.
        if (definition.Name.Length == 0) definition.Name = NextAnonymousName(document);
        var existing = CadBlocks.Find(document, definition.Name);
        // New names are added as anonymous, modified blocks; an existing block with a different
        // definition object is updated and flagged modified.
        if (existing == null)
            document.Blocks.Add(new CadBlock { Name = definition.Name, Definition = definition, Anonymous = true, Modified = true });
        else if (!ReferenceEquals(existing.Definition, definition))
        {
            existing.Definition = definition;
            existing.Modified = true;
        }
        // The old definition is dropped only when its name differs (ignoring case), the block is
        // anonymous, and no entity in the document still references it.
        if (previousName != null && previousName.Length > 0 && !previousName.Equals(definition.Name, StringComparison.OrdinalIgnoreCase))
        {
            var orphan = CadBlocks.Find(document, previousName);
            if (orphan is { Anonymous: true } && !CadBlocks.AllEntities(document).Any(e => CadBlocks.IsReferenceTo(e, previousName)))
                document.Blocks.Remove(orphan);
        }
    }
    private static string NextAnonymousName(CadDocument document)
    {
        // Scans block names and the definition names held by entities for *U<number> and returns
        // one more than the largest, so *U3 and *U7 give *U8. Entity definitions are included so a
        // name not yet in the block table is not reused.
        int highest = 0;
        void Consider(string name)
        { if (name.Length > 2 && name.StartsWith("*U", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.AsSpan(2), out int n)) highest = Math.Max(highest, n); }
        foreach (var block in document.Blocks) Consider(block.Name);
        foreach (var entity in CadBlocks.AllEntities(document)) Consider(entity.Native?.Definition.Name ?? "");
        return "*U" + (highest + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static IReadOnlyList<CadGrip> Grips(CadEntity entity)
    {
        if (entity.Native is not { Array: { } array } native) return Array.Empty<CadGrip>();
        var world = native.WorldMatrix;
        var result = new List<CadGrip>();
        // Grip positions are computed in block space and moved to world; positions that are not
        // valid coordinates are dropped.
        void Add(int index, CadPoint block) { var p = world.Transform(block); if (CadValidation.IsCoordinate(p)) result.Add(new CadGrip(entity.Id, CadGripKind.Array, index, p)); }
        var matrices = ItemMatrices(array);
        int perRow = array.PerRow, rows = Math.Max(1, array.Rows);
        // Looks up items in level 0 by row and column; an index past the matrix list falls back to
        // the base point.
        CadPoint Item(int item, int row) { int i = row * perRow + item; return i < matrices.Count ? matrices[i].Transform(array.BasePoint) : array.BasePoint; }
        switch (array.Type)
        {
            // Rectangular grips: the base, the second item (column spacing), the row's last item
            // (column count), the first item of row 1 (row spacing), the first item of the last
            // row (row count) and the far corner.
            case CadArrayType.Rectangular:
                Add(GripBase, array.BasePoint);
                if (perRow > 1) { Add(GripColumnSpacing, Item(1, 0)); if (perRow > 2) Add(GripColumnCount, Item(perRow - 1, 0)); }
                if (rows > 1) { Add(GripRowSpacing, Item(0, 1)); if (rows > 2) Add(GripRowCount, Item(0, rows - 1)); }
                if (perRow > 1 && rows > 1) Add(GripRowColumnCount, Item(perRow - 1, rows - 1));
                break;
            case CadArrayType.Polar:
                // For polar arrays the base grip is the center and the radius grip is the base
                // point.
                Add(GripBase, array.Center);
                Add(GripRadius, array.BasePoint);
                if (perRow > 1) Add(GripAngleBetween, Item(1, 0));
                if (perRow > 2) Add(GripFillAngle, Item(perRow - 1, 0));
                break;
            case CadArrayType.Path:
                // The path base grip sits where the first item actually lies on the path.
                Add(GripBase, matrices.Count > 0 ? matrices[0].Transform(array.BasePoint) : array.BasePoint);
                if (perRow > 1) Add(GripItemSpacing, Item(1, 0));
                if (perRow > 2) Add(GripItemCount, Item(perRow - 1, 0));
                break;
        }
        return result;
    }

    // For ortho correction while dragging a grip: the world direction in which the grip's parameter grows; null for grips without one.
    public static CadPoint? GripDirection(CadEntity entity, CadGrip grip)
    {
        if (entity.Native is not { Array: { } array } native) return null;
        var world = native.WorldMatrix;
        var u = new CadPoint(Math.Cos(array.AxisAngle), Math.Sin(array.AxisAngle), 0);
        var v = new CadPoint(-Math.Sin(array.AxisAngle), Math.Cos(array.AxisAngle), 0);
        var matrices = ItemMatrices(array);
        // Differencing the transformed origin removes the translation, leaving a direction through
        // the world matrix's rotation and scale.
        CadPoint? Toward(CadPoint block) => world.Transform(block) - world.Transform(new CadPoint());
        // The index is clamped, so short arrays reuse the first or last item.
        CadPoint Item(int index) => matrices[Math.Clamp(index, 0, matrices.Count - 1)].Transform(array.BasePoint);
        // Spacing and count grips follow the axis, flipped when the spacing is negative. Polar
        // grips use the tangent (−y, x) at the item, flipped for a negative fill angle. Path grips
        // use the chord between neighbouring items and give null with fewer than two items.
        return grip.Index switch
        {
            GripColumnSpacing or GripColumnCount => Toward(array.ColumnSpacing < 0 ? u * -1 : u),
            GripRowSpacing or GripRowCount => Toward(array.RowSpacing < 0 ? v * -1 : v),
            GripAngleBetween or GripFillAngle => Toward(new CadPoint(-(Item(grip.Index == CadArrays.GripAngleBetween ? 1 : array.PerRow - 1) - array.Center).Y * (array.FillAngle < 0 ? -1 : 1), (Item(grip.Index == CadArrays.GripAngleBetween ? 1 : array.PerRow - 1) - array.Center).X * (array.FillAngle < 0 ? -1 : 1), 0)),
            GripItemSpacing => matrices.Count > 1 ? Toward(Item(1) - Item(0)) : null,
            GripItemCount => matrices.Count > 1 ? Toward(Item(array.PerRow - 1) - Item(array.PerRow - 2)) : null,
            _ => null,
        };
    }

    public static CadEntity? MoveGrip(CadEntity entity, CadGrip grip, CadPoint destination, out string reason)
    {
        // Default reason, returned by the TryCheck step when validation fails.
        reason = "The move does not change the geometry.";
        if (entity.Native is not { Array: { } source } || !TryToBlock(entity, out var toBlock)) { reason = "The object is not an associative array."; return null; }
        // The destination is converted into block coordinates, where all the array parameters
        // live.
        var target = toBlock.Transform(destination);
        // For rectangular and polar arrays the base grip moves the whole array by the world delta;
        // for path arrays it moves the source objects along the path.
        if (grip.Index == CadArrays.GripBase && source.Type != CadArrayType.Path)
        {
            var moved = Geometry.Copy(entity, deep: true);
            moved.Native!.ApplyTransform(CadMatrix3D.Translation(destination - grip.Position));
            return moved;
        }
        var array = source.Clone();
        switch (grip.Index)
        {
            case CadArrays.GripBase:
            {
                // The block-space delta shifts the source and replacement objects while the base
                // point stays put.
                var delta = target - toBlock.Transform(grip.Position);
                array.Source = array.Source.Select(o => Geometry.Translate(Geometry.Copy(o, deep: true), delta)).ToList();
                array.Replaced?.ForEach(item => item.Objects = [.. item.Objects.Select(o => Geometry.Translate(o, delta))]);
                break;
            }
            case GripColumnSpacing or GripColumnCount or GripRowSpacing or GripRowCount or GripRowColumnCount:
            {
                var u = new CadPoint(Math.Cos(array.AxisAngle), Math.Sin(array.AxisAngle), 0);
                var v = new CadPoint(-Math.Sin(array.AxisAngle), Math.Cos(array.AxisAngle), 0);
                var rel = target - array.BasePoint;
                // du and dv are the target's offsets from the base point along the column and row
                // axes.
                double du = rel.X * u.X + rel.Y * u.Y, dv = rel.X * v.X + rel.Y * v.Y;
                // Spacing grips keep the sign of the projection, so dragging past the base flips
                // the direction.
                if (grip.Index == GripColumnSpacing) { if (Math.Abs(du) < 1e-12) { reason = "The spacing cannot be 0."; return null; } array.ColumnSpacing = du; }
                if (grip.Index == GripRowSpacing) { if (Math.Abs(dv) < 1e-12) { reason = "The spacing cannot be 0."; return null; } array.RowSpacing = dv; }
                // With one column, dragging sets the spacing; otherwise the count is
                // round(du/spacing)+1, so spacing 10 and du 47 give 6 columns.
                if (grip.Index is GripColumnCount or GripRowColumnCount)
                    { if (array.Columns <= 1) array.ColumnSpacing = du; else array.Columns = Count(du, array.ColumnSpacing); }
                if (grip.Index is GripRowCount or GripRowColumnCount)
                    { if (array.Rows <= 1) array.RowSpacing = dv; else array.Rows = Count(dv, array.RowSpacing); }
                // Checks the original counts: dragging a count grip away from a single column or
                // row also makes it two, so the drag distance becomes the gap.
                if (grip.Index == GripColumnCount && source.Columns <= 1 && Math.Abs(du) > 1e-12) array.Columns = 2;
                if (grip.Index == GripRowCount && source.Rows <= 1 && Math.Abs(dv) > 1e-12) array.Rows = 2;
                break;
            }
            case GripRadius:
            {
                var oldVector = array.BasePoint - array.Center; var newVector = target - array.Center;
                double oldRadius = new CadPoint(oldVector.X, oldVector.Y, 0).Length, newRadius = new CadPoint(newVector.X, newVector.Y, 0).Length;
                if (oldRadius < 1e-12 || newRadius < 1e-12) { reason = "The radius cannot be 0."; return null; }
                // Scales the base's radial vector: old radius 10 and new radius 15 give delta =
                // 0.5 × old vector, 5 units outward. The source and base point move by delta and
                // the center stays fixed.
                var delta = new CadPoint(oldVector.X, oldVector.Y, 0) * (newRadius / oldRadius - 1);
                array.Source = array.Source.Select(o => Geometry.Translate(Geometry.Copy(o, deep: true), delta)).ToList();
                array.BasePoint += delta;
                break;
            }
            case GripAngleBetween or GripFillAngle:
            {
                double a0 = Math.Atan2(array.BasePoint.Y - array.Center.Y, array.BasePoint.X - array.Center.X);
                // The angle is measured from the base direction.
                double a1 = Math.Atan2(target.Y - array.Center.Y, target.X - array.Center.X) - a0;
                // C# % keeps the sign, and the two adjustments then put a1 in (0, 2π] for a
                // non-negative fill angle or [−2π, 0) otherwise, preserving the sweep direction.
                a1 %= Tau;
                if (source.FillAngle >= 0) { if (a1 <= 1e-12) a1 += Tau; }
                else if (a1 >= -1e-12) a1 -= Tau;
                int items = Math.Max(2, source.Items);
                if (grip.Index == GripAngleBetween)
                {
                    if (Math.Abs(a1 * (items - 1)) > Tau + 1e-9) { reason = "The items would overlap: the angle between items times the items exceeds 360°."; return null; }
                    // If a1·items makes a full turn, ±2π is stored so AngleBetween uses its
                    // full-circle branch: 6 items at 60° give 360°, not 300°.
                    array.FillAngle = Math.Abs(Math.Abs(a1 * items) - Tau) < 1e-9 ? Math.Sign(a1) * Tau : a1 * (items - 1);
                }
                else array.FillAngle = a1;
                break;
            }
            case GripItemSpacing or GripItemCount:
            {
                if (source.Path is not { } path) return null;
                // The target is turned into a distance along the path.
                double distance = CadCurves.DistanceAt(path, target);
                if (grip.Index == GripItemSpacing)
                {
                    if (distance < 1e-9) { reason = "The spacing cannot be 0."; return null; }
                    // The spacing grip switches to measure mode and trims the count to what still
                    // fits on the path.
                    if (!array.Measure) array.Measure = true;
                    array.ItemSpacing = distance;
                    array.Items = Math.Min(array.Items, MaximumPathItems(array, distance));
                }
                else
                {
                    // The count grip keeps the current spacing, fixing it in measure mode, then
                    // sets the count: spacing 2.5 and a drag to 9 give round(3.6)+1 = 5 items.
                    double spacing = PathSpacing(array);
                    if (spacing < 1e-12) return null;
                    array.Measure = true; array.ItemSpacing = spacing;
                    array.Items = Math.Clamp((int)Math.Round(distance / spacing) + 1, 1, MaximumPathItems(array, spacing));
                }
                break;
            }
            default: reason = "The grip no longer matches the object; select it again."; return null;
        }
        // Every parameter edit is validated; on failure the reason comes from TryCheck.
        return TryCheck(array, out reason) ? WithParameters(entity, array) : null;
    }
    // Item count for the distance between the base and the grip: the base is item one, count = round(distance/spacing)+1.
    private static int Count(double distance, double spacing) => Math.Abs(spacing) < 1e-12 ? 1 : (int)Math.Clamp(Math.Round(distance / spacing) + 1, 1, CadArrays.MaximumItems);

    // The item whose source objects lie nearest to the point, or -1.
    public static int ItemAt(CadEntity entity, CadPoint world)
    {
        if (entity.Native is not { Array: { } array } native || !TryToBlock(entity, out var toBlock)) return -1;
        // The point goes into block space and then into each item's local frame, so hits are
        // measured against the untransformed source objects.
        var p = toBlock.Transform(world);
        var matrices = ItemMatrices(array);
        int best = -1; double bestDistance = double.PositiveInfinity;
        for (int index = 0; index < matrices.Count; index++)
        {
            if (array.Removed?.Contains(index) == true) continue;
            if (!matrices[index].TryInvert(out var back)) continue;
            var local = back.Transform(p);
            foreach (var part in array.Source)
            {
                double d = Geometry.HitDistance(part, local);
                // The nearest source object decides, even for replaced items; ties keep the
                // earlier index, and there is no distance cutoff.
                if (d < bestDistance) { bestDistance = d; best = index; }
            }
        }
        return best;
    }

    // Item index -> its objects in world coordinates, replacement included, for the in-place editor's overlay.
    public static List<CadEntity> ItemWorldObjects(CadEntity entity, int index)
    {
        if (entity.Native is not { Array: { } array } native) return [];
        var matrices = ItemMatrices(array);
        if (index < 0 || index >= matrices.Count || array.Removed?.Contains(index) == true) return [];
        var matrix = matrices[index];
        IEnumerable<CadEntity> objects = array.Source;
        // LastOrDefault matches BuildParts, where the last replacement for an index wins.
        var replacement = array.Replaced?.LastOrDefault(item => item.Index == index);
        if (replacement != null) { objects = replacement.Objects; matrix *= CadMatrix3D.Translation(array.BasePoint - replacement.BasePoint); }
        // Item matrix first, then the array's world transform.
        var world = native.WorldMatrix * matrix;
        var result = new List<CadEntity>();
        foreach (var obj in objects)
        { try { result.Add(Geometry.TransformedCopy(obj, world)); } catch (CadArcTransformPrecisionException) { } }
        return result;
    }

    // Copy with the items removed (pick -> erase); null if nothing remains.
    public static CadEntity? WithoutItems(CadEntity entity, IEnumerable<int> indexes)
    {
        var array = entity.Native!.Array!.Clone();
        // Merges the existing and new removals, drops indexes outside the item count, and removes
        // duplicates before sorting.
        var removed = (array.Removed ?? new List<int>()).Concat(indexes).Where(i => i >= 0 && i < array.Count).Distinct().Order().ToList();
        // Removing every item gives null instead of an empty array.
        if (removed.Count >= array.Count) return null;
        array.Removed = removed;
        return WithParameters(entity, array);
    }

    // World transform of an item; an out-of-range index gets the array's own transform.
    public static CadMatrix3D ItemWorldMatrix(CadEntity entity, int index)
    {
        var native = entity.Native!;
        var matrices = CadArrays.ItemMatrices(native.Array!);
        // The entity must have a native array; the item matrices are recomputed on each call.
        return native.WorldMatrix * (index >= 0 && index < matrices.Count ? matrices[index] : CadMatrix3D.Identity);
    }
}
