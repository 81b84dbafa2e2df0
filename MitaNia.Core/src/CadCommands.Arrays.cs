/*
 * Interactive editing of associative arrays. ArrayEdit56 picks one array and loops over
 * type-specific options. On each pass it clones the array's parameters, lets ArrayOption56 prompt
 * for and change the clone, validates it with CadArrays.TryCheck and commits it through
 * ArrayApply56, which replaces the entity and re-registers its definition. Editing the source
 * spans two commands: the Source option places world-space copies of the source at a chosen item
 * and records EditingArraySource, and ArrayClose56 later maps the edited objects back through the
 * inverse item matrix. The count, distance and expression helpers return null when input is
 * cancelled, and callers then leave the parameter unchanged.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Changes array in place for the chosen option. Distances are shown in world units (block
    /// value times scale) and stored back divided by scale. toBlock maps picked world points into
    /// block space. An option text that matches no case changes nothing.
    /// </summary>
    private static async Task ArrayOption56(CadCommandContext c, CadArray array, string option, IReadOnlyList<CadEntity>? objects, Func<CadPoint, CadPoint> toBlock, double scale)
    {
        switch (option)
        {
            case "Base point":
                await ArrayBasePoint56(c, array, objects!, toBlock);
                return;
            case "COUnt":
                // Both counts are asked before either is stored, so cancelling the row prompt also
                // leaves the column count unchanged.
                var columns = await ArrayCount56(c, "Enter the number of columns", array.Columns); if (columns is null) return;
                var rows = await ArrayCount56(c, "Enter the number of rows", array.Rows); if (rows is null) return;
                array.Columns = columns.Value; array.Rows = rows.Value;
                return;
            case "Spacing":
                // Example with scale 2: a stored spacing of 5 is offered as 10, and typing 12
                // stores 6.
                var spacing = await c.GetDistance("Specify the distance between columns or", current: array.ColumnSpacing * scale, keywords: "Unit_cell");
                if (spacing.IsKeyword("Unit cell"))
                {
                    var first = await c.GetPoint("Specify first corner of unit cell"); if (!first.Ok) return;
                    var second = await c.GetPoint("Specify other corner", base1: first.Point, preview: p => [Rectangle56(first.Point, p)]); if (!second.Ok) return;
                    // Unit cell corners are converted by toBlock, so these values need no division
                    // by scale.
                    var origin = toBlock(first.Point); var corner = toBlock(second.Point);
                    var u = new CadPoint(Math.Cos(array.AxisAngle), Math.Sin(array.AxisAngle), 0); var v = new CadPoint(-Math.Sin(array.AxisAngle), Math.Cos(array.AxisAngle), 0);
                    // The corner offset is projected onto the array axis u and its perpendicular
                    // v. With AxisAngle 0 and corners (0,0) and (3,-2), du is 3 and dv is -2,
                    // which gives a negative row spacing.
                    var delta = corner - origin; var du = delta.X * u.X + delta.Y * u.Y; var dv = delta.X * v.X + delta.Y * v.Y;
                    // A component of about zero keeps the previous spacing instead of collapsing
                    // the columns or rows.
                    if (Math.Abs(du) > 1e-12) array.ColumnSpacing = du;
                    if (Math.Abs(dv) > 1e-12) array.RowSpacing = dv;
                }
                else if (spacing.Ok)
                {
                    // Column spacing is stored even if this row prompt is cancelled.
                    var rowSpacing = await c.GetDistance("Specify the distance between rows", current: array.RowSpacing * scale);
                    array.ColumnSpacing = spacing.Number / scale;
                    if (rowSpacing.Ok) array.RowSpacing = rowSpacing.Number / scale;
                }
                return;
            case "COLumns":
                var cols = await ArrayCount56(c, "Enter the number of columns", array.Columns); if (cols is null) return; array.Columns = cols.Value;
                // intervals is columns minus one, at least 1, so a Total answer is split evenly.
                // For example, 5 columns spanning 20 gives a spacing of 5.
                var distance = await ArrayDistance56(c, "Specify the distance between columns", array.ColumnSpacing * scale, true, "Specify the distance between the first and last column", Math.Max(1, array.Columns - 1));
                if (distance is { } width) array.ColumnSpacing = width / scale;
                return;
            case "Rows":
            case "ROWs":
                var count = await ArrayCount56(c, "Enter the number of rows", array.Rows); if (count is null) return; array.Rows = count.Value;
                var height = await ArrayDistance56(c, "Specify the distance between rows", array.RowSpacing * scale, true, "Specify the distance between the first and last row", Math.Max(1, array.Rows - 1));
                if (height is { } length) array.RowSpacing = length / scale;
                // Negative values are allowed, so rows can step downward in Z.
                var elevation = await c.GetDistance("Specify the incrementing elevation between rows or", current: array.RowElevation * scale, keywords: "Expression", allowNegative: true);
                if (elevation.IsKeyword("Expression")) { if (await ArrayExpression56(c) is { } z) array.RowElevation = z / scale; }
                else if (elevation.Ok) array.RowElevation = elevation.Number / scale;
                return;
            case "Levels":
                var levels = await ArrayCount56(c, "Enter the number of levels", array.Levels); if (levels is null) return; array.Levels = levels.Value;
                var levelGap = await ArrayDistance56(c, "Specify the distance between levels", array.LevelSpacing * scale, true, "Specify the total distance between the first and last levels", Math.Max(1, array.Levels - 1));
                if (levelGap is { } elevationGap) array.LevelSpacing = elevationGap / scale;
                return;
            // The guard sends path arrays on to the later plain "Items" case, which works because
            // the first matching case wins.
            case "Items" when array.Type == CadArrayType.Polar:
                var items = await ArrayCount56(c, "Enter number of items in array", array.Items); if (items is null) return;
                // The current angle between items is read before Items changes, so it can be
                // preserved.
                var between = CadArrays.AngleBetween(array);
                array.Items = items.Value;
                // A fill that is not a full turn is kept at the same angle between items unless
                // that would pass 360°. Example: 30° between items and 20 items gives 570°, so the
                // fill becomes a full turn. With 6 items the fill becomes 150°.
                if (Math.Abs(Math.Abs(array.FillAngle) - FullTurn) > 1e-9 && array.Items > 1 && Math.Abs(between * (array.Items - 1)) > FullTurn + 1e-9)
                    array.FillAngle = Math.Sign(array.FillAngle) * FullTurn;
                else if (Math.Abs(Math.Abs(array.FillAngle) - FullTurn) > 1e-9 && array.Items > 1 && Math.Abs(between) > 1e-12)
                    array.FillAngle = between * (array.Items - 1);
                return;
            case "Angle between":
            {
                // Expressions and typed numbers are in degrees and are converted to radians below.
                var angle = await c.GetReal("Specify the angle between items or", CadArrays.AngleBetween(array) * 180 / Math.PI, "EXpression", allowNegative: false, allowZero: true);
                double? degrees = angle.IsKeyword("EXpression") ? await ArrayExpression56(c) : angle.Ok ? angle.Number : null;
                if (degrees is null) return;
                var angleBetween = degrees.Value * Math.PI / 180;
                // At least two items are assumed, so a single-item array still gets a meaningful
                // fill.
                var counts = Math.Max(2, array.Items);
                // The whole condition reduces to (items−1)×angle exceeding 360°. With 4 items,
                // 150° (450°) is rejected, while 120° (360°) is accepted.
                if (Math.Abs(angleBetween * counts) - FullTurn > 1e-9 && Math.Abs(angleBetween * (counts - 1)) > FullTurn + 1e-9)
                {
                    c.Message("The angle between items times the number of items exceeds 360°.");
                    return;
                }
                // When items×angle is exactly one turn, the fill becomes a full 360° so items
                // close the circle. With 4 items, 90° gives a full turn, and 30° gives a 90° fill.
                // A zero angle gives a zero fill.
                array.FillAngle = Math.Abs(Math.Abs(angleBetween * counts) - FullTurn) < 1e-9 ? Math.Sign(angleBetween) * FullTurn : angleBetween * (counts - 1);
                return;
            }
            case "Fill angle":
            {
                var fill = await c.GetReal("Specify the angle to fill (+=ccw, -=cw) or", array.FillAngle * 180 / Math.PI, "EXpression", allowNegative: true, allowZero: true);
                double? degrees = fill.IsKeyword("EXpression") ? await ArrayExpression56(c) : fill.Ok ? fill.Number : null;
                if (degrees is null) return;
                // The range is checked in degrees before conversion to radians.
                if (Math.Abs(degrees.Value) > 360 + 1e-9) { c.Message("The fill angle must be between -360 and 360."); return; }
                array.FillAngle = degrees.Value * Math.PI / 180;
                return;
            }
            case "ROTate items":
                var rotate = await c.GetKeyword("Rotate arrayed items?", "Yes No", array.RotateItems ? "Yes" : "No");
                if (rotate.IsKeyword("Yes")) array.RotateItems = true; else if (rotate.IsKeyword("No")) array.RotateItems = false;
                return;
            case "Method":
                // Picking the method already in use changes nothing.
                var method = await c.GetKeyword("Enter path method", "Divide Measure", array.Measure ? "Measure" : "Divide");
                if (method.IsKeyword("Divide") && array.Measure) array.Measure = false;
                else if (method.IsKeyword("Measure") && !array.Measure) { array.ItemSpacing = CadArrays.PathSpacing(array); array.Measure = true; array.Items = Math.Min(array.Items, CadArrays.MaximumPathItems(array, array.ItemSpacing)); }
                return;
            case "Tangent direction":
                var tangent = await c.GetPoint("Specify first point of tangent vector or", keywords: "Normal");
                // Normal adds 90° to the stored tangent angle, or to the path's starting tangent
                // when none is stored. Repeating it keeps adding 90°.
                if (tangent.IsKeyword("Normal")) { array.TangentAngle = (array.TangentAngle ?? StartTangent56(array)) + Math.PI / 2; return; }
                if (!tangent.Ok) return;
                var end = await c.GetPoint("Specify second point of tangent vector", base1: tangent.Point); if (!end.Ok) return;
                // Both points are mapped into block space, so the angle is measured against the
                // block's own axes.
                var vector = toBlock(end.Point) - toBlock(tangent.Point);
                if (vector.Length < 1e-12) { c.Message("The tangent vector needs two different points."); return; }
                array.TangentAngle = Math.Atan2(vector.Y, vector.X);
                return;
            case "Align items":
                var align = await c.GetKeyword("Align arrayed items to the path?", "Yes No", array.AlignItems ? "Yes" : "No");
                if (align.IsKeyword("Yes")) array.AlignItems = true; else if (align.IsKeyword("No")) array.AlignItems = false;
                return;
            case "Z direction":
                var zDirection = await c.GetKeyword("Maintain Z direction of items?", "Yes No", array.ZDirection ? "Yes" : "No");
                if (zDirection.IsKeyword("Yes")) array.ZDirection = true; else if (zDirection.IsKeyword("No")) array.ZDirection = false;
                return;
            case "Items":
                if (!array.Measure) { var fixedItems = await ArrayCount56(c, "Enter number of items along path", array.Items); if (fixedItems is null) return; array.Items = fixedItems.Value; return; }
                // In Measure mode the spacing is asked first, then the count is limited by that
                // spacing.
                var gapInput = await c.GetDistance("Specify the distance between items along path or", current: array.ItemSpacing * scale, keywords: "Expression", allowZero: false, allowNegative: false);
                double? gap = gapInput.IsKeyword("Expression") ? await ArrayExpression56(c) : gapInput.Ok ? gapInput.Number : null;
                // Only a positive gap is stored. On cancel the old spacing stays and the count
                // prompt still follows.
                if (gap is > 0) array.ItemSpacing = gap.Value / scale;
                var maximumItems = CadArrays.MaximumPathItems(array, array.ItemSpacing);
                c.Message("Maximum items = " + maximumItems.ToString(CultureInfo.InvariantCulture));
                // The default count is clamped to the new maximum, and the input range is 1 to
                // that maximum.
                var itemInput = await c.GetInteger("Specify number of items or", Math.Min(array.Items, maximumItems), "Fill_entire_path Expression", 1, maximumItems);
                if (itemInput.IsKeyword("Fill entire path")) array.Items = maximumItems;
                else if (itemInput.IsKeyword("Expression")) { if (await ArrayExpression56(c) is { } value) array.Items = Math.Clamp((int)Math.Round(value), 1, maximumItems); }
                else if (itemInput.Ok) array.Items = itemInput.Integer;
                return;
        }
    }

    /// <summary>
    /// Returns the path's tangent angle at parameter 0, or 0 when there is no path or no point can
    /// be found there.
    /// </summary>
    private static double StartTangent56(CadArray array)
    {
        var path = array.Path;
        return path is not null && CadCurves.TryPointAt(path, 0, out _, out var angle) ? angle : 0;
    }

    /// <summary>
    /// Builds a closed, axis-aligned rectangle preview from two opposite corners, using the Z of
    /// the first corner for all four points.
    /// </summary>
    private static CadEntity Rectangle56(CadPoint a, CadPoint b) => new() { Kind = EntityKind.Polyline, Closed = true, Points = [a, new(b.X, a.Y, a.Z), b, new(a.X, b.Y, a.Z)] };

    private static async Task ArrayBasePoint56(CadCommandContext c, CadArray array, IReadOnlyList<CadEntity> objects, Func<CadPoint, CadPoint> toBlock)
    {
        var fallback = array.Type == CadArrayType.Path ? "end point of path" : "centroid";
        // Enter (None) uses the fallback below. A cancelled Key point prompt leaves the base point
        // unchanged.
        var input = await c.GetPoint("Specify base point or [Key point] <" + fallback + ">", keywords: "Key_point", allowNone: true);
        if (input.IsKeyword("Key point")) input = await c.GetPoint("Specify a key point on the source objects to use as the base point");
        // The base point is stored in block space, while LastPoint keeps the world-space pick.
        if (input.Ok) { array.BasePoint = toBlock(input.Point); c.LastPoint = input.Point; }
        else if (input.None) array.BasePoint = array.Type == CadArrayType.Path && array.Path is { } path ? CadCurves.StartPoint(path) : Geometry.Bounds(array.Source).Center;
    }

    private static async Task<int?> ArrayCount56(CadCommandContext c, string prompt, int current)
    {
        // The default is raised to at least 1 even when the current count is 0. The accepted range
        // is 1 to 100000.
        var input = await c.GetInteger(prompt + " or", Math.Max(1, current), "Expression", 1, 100000);
        if (input.IsKeyword("Expression"))
        {
            if (await ArrayExpression56(c) is not { } value) return null;
            // Math.Round rounds halves to even, so an expression giving 2.5 yields 2 and 3.5
            // yields 4.
            var count = (int)Math.Round(value);
            if (count is < 1 or > 100000) { c.Message($"The count must be between 1 and {100000:N0}."); return null; }
            return count;
        }
        // Enter returns the current count as is, and cancel returns null.
        return input.Ok ? input.Integer : input.None ? current : null;
    }

    private static async Task<double?> ArrayDistance56(CadCommandContext c, string prompt, double current, bool total, string totalPrompt, int intervals)
    {
        // The Total keyword is offered only when total is true.
        var input = await c.GetDistance(prompt + " or", current: current, keywords: total ? "Total Expression" : "Expression");
        if (input.IsKeyword("Expression")) return await ArrayExpression56(c);
        // The total prompt defaults to current×intervals, and the answer is divided back. For
        // example, 3 intervals and a total of 12 give 4. The result stays in the caller's display
        // units.
        if (input.IsKeyword("Total")) { var until = await c.GetDistance(totalPrompt, current: current * intervals); return until.Ok ? until.Number / intervals : null; }
        return input.Ok ? input.Number : null;
    }

    private static async Task<double?> ArrayExpression56(CadCommandContext c)
    {
        // Returns null on cancel, on an evaluation error or on a non-finite result such as
        // division by zero.
        var text = await c.GetString("Enter an expression");
        if (!text.Ok) return null;
        if (CadCalculator37.TryEvaluate(text.Text, out var value, out var error) && double.IsFinite(value)) return value;
        c.Message(error.Length > 0 ? error : "Invalid expression.");
        return null;
    }

    private static async Task ArrayEdit56(CadCommandContext c)
    {
        // Only one source edit can be open at a time, because the open edit's state lives on the
        // editor.
        if (c.Editor.EditingArraySource is not null) { c.Message("An array source is being edited; use ARRAYCLOSE first."); return; }
        var selected = c.Editor.SelectedEntities();
        // A preselection is used only when it is exactly one array. Otherwise the user is
        // prompted.
        CadEntity? entity = selected?.Count == 1 && CadArrays.IsArray(selected[0]) ? selected[0] : null;
        if (entity is null)
        {
            var picked = await c.GetEntity("Select array", CadArrays.IsArray, required: false);
            if (!picked.Ok) return;
            entity = picked.Entity;
        }
        if (!c.IsEditable(entity)) { c.Message("The array is on a locked layer."); return; }
        // The keyword set depends on the array type. Only rectangular arrays offer Columns, and
        // only path arrays offer Method.
        var keywords = entity.Native.Array!.Type switch
        {
            CadArrayType.Polar => "Source REPlace Base_point Items Angle_between Fill_angle ROWs Levels ROTate_items RESet eXit",
            CadArrayType.Path => "Source REPlace Method Base_point Items Rows Levels Align_items Z_direction RESet eXit",
            _ => "Source REPlace Base_point Rows Columns Levels RESet eXit"
        };
        while (true)
        {
            var option = await c.GetKeyword("Enter an option", keywords, "eXit", true);
            // Enter, cancel or eXit ends the command, and changes already applied stay in place.
            if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit")) return;
            // The block mapping is rebuilt on each pass because ArrayApply56 may have replaced
            // entity.
            if (!CadArrays.TryToBlock(entity, out var toBlock)) { c.Message("The array cannot be edited in its current position."); return; }
            // scale falls back to 1 when the uniform scale is not positive or not finite, so
            // distance conversions never divide by zero.
            var worldToBlock = entity.Native.WorldMatrix; var scale = worldToBlock.UniformScale is > 1e-12 and var s && double.IsFinite(s) ? s : 1;
            // A fresh clone on each pass means a cancelled or rejected option leaves the live
            // array untouched.
            var array = entity.Native.Array!.Clone();
            switch (option.Text)
            {
                case "Source":
                    var source = await c.GetPoint("Select item in array"); if (!source.Ok) continue;
                    var itemIndex = CadArrays.ItemAt(entity, source.Point); if (itemIndex < 0) { c.Message("No item there."); continue; }
                    var worldMatrix = CadArrays.ItemWorldMatrix(entity, itemIndex);
                    // Ids present before the copies are added let ArrayClose56 treat anything
                    // created later as part of the edited source.
                    var existing = c.Space.Select(e => e.Id).ToHashSet();
                    var editable = array.Source.Select(o => Geometry.TransformedCopy(o, worldMatrix)).ToList();
                    // If no copy could be added, the command ends without entering source editing.
                    if (c.AddRange(editable, false) == 0) return;
                    c.Editor.EditingArraySource = new(entity.Id, worldMatrix, existing, editable.Select(o => o.Id).ToHashSet());
                    c.Select(editable);
                    c.Message("Edit the source objects; ARRAYCLOSE saves or discards the changes.");
                    // The command returns here. The user edits freely, and ARRAYCLOSE completes or
                    // discards the edit.
                    return;
                case "REPlace":
                    var replacement = await c.SelectRequired("Select replacement objects", e => e.Id != entity.Id, false);
                    var keyInput = await c.GetPoint("Select base point of replacement objects or [Key point] <centroid>", keywords: "Key_point", allowNone: true);
                    if (keyInput.IsKeyword("Key point")) keyInput = await c.GetPoint("Specify a key point on the replacement objects");
                    var basePoint = keyInput.Ok ? keyInput.Point : Geometry.Bounds(replacement).Center;
                    // Replacements are copied into block space with their Source link cleared, so
                    // they are independent of the originals.
                    var local = replacement.Select(o => { var copy = Geometry.TransformedCopy(o, toBlock); copy.Source = null; return copy; }).ToList();
                    var localPoint = toBlock.Transform(basePoint);
                    while (true)
                    {
                        var target = await c.GetPoint("Select an item in the array to replace or", keywords: "Source_objects", allowNone: true);
                        if (target.IsKeyword("Source objects"))
                        {
                            // The new source is shifted so the replacement base point lands on the
                            // array's base point.
                            array.Source = local.Select(o => Geometry.Translate(Geometry.Copy(o, false), array.BasePoint - localPoint)).ToList();
                            ArrayApply56(c, ref entity, array); array = entity.Native.Array!.Clone(); break;
                        }
                        if (!target.Ok) break;
                        var index = CadArrays.ItemAt(entity, target.Point);
                        if (index < 0) { c.Message("No item there."); continue; }
                        (array.Replaced ??= []).RemoveAll(r => r.Index == index);
                        array.Replaced.Add(new() { Index = index, BasePoint = localPoint, Objects = local.Select(o => Geometry.Copy(o, false)).ToList() });
                        // Each replacement is applied at once and the array re-cloned, so the next
                        // ItemAt sees the updated array.
                        ArrayApply56(c, ref entity, array); array = entity.Native.Array!.Clone();
                    }
                    // This continues past the shared check and apply, because every change here
                    // was already applied.
                    continue;
                case "RESet":
                    // Reset clears both replaced and erased items together.
                    if (array.Replaced is null && array.Removed is null) { c.Message("The array has no replaced or erased items."); continue; }
                    array.Replaced = null; array.Removed = null;
                    break;
                case "Columns":
                    // The rectangular keyword "Columns" is routed to the "COLumns" case text.
                    await ArrayOption56(c, array, "COLumns", null, toBlock.Transform, scale);
                    break;
                default:
                    await ArrayOption56(c, array, option.Text!, null, toBlock.Transform, scale);
                    break;
            }
            // A failed check discards this pass's changes, since the next pass clones the live
            // array again.
            if (!CadArrays.TryCheck(array, out var message)) { c.Message(message); continue; }
            ArrayApply56(c, ref entity, array);
        }
    }

    /// <summary>
    /// Removes each array's selected item indices. Entries that are missing, not arrays or on
    /// locked layers are skipped. When WithoutItems returns null, the whole array entity is removed
    /// instead.
    /// </summary>
    private static void EraseArrayItems56(CadCommandContext c)
    {
        var erased = 0; var whole = 0;
        // The selection is copied with ToList before iterating, and it is cleared once after the
        // loop.
        foreach (var (id, indices) in c.Editor.ArrayItemSelection.ToList())
        {
            var array = c.Space.FirstOrDefault(e => e.Id == id);
            if (!CadArrays.IsArray(array) || !c.IsEditable(array!)) continue;
            var updated = CadArrays.WithoutItems(array!, indices);
            if (updated is null) { c.Remove(new CadEntity[] { array! }); whole++; continue; }
            // The definition name is read before Replace so the updated entity can be registered
            // under it.
            var definition = array!.Native.Definition.Name;
            if (c.Replace(array!, updated)) { CadArrays.Register(c.Document, updated, definition); erased += indices.Count; }
        }
        c.Editor.ArrayItemSelection.Clear();
        c.Message(whole > 0 ? $"{erased} item(s) erased; {whole} array(s) erased whole." : $"{erased} array item(s) erased.");
    }

    private static void ArrayApply56(CadCommandContext c, ref CadEntity entity, CadArray array)
    {
        // WithParameters builds the new entity and the old definition name is kept for
        // registration. The caller's entity is reassigned only when Replace succeeds, otherwise it
        // still refers to the old entity.
        var updated = CadArrays.WithParameters(entity, array);
        var definition = entity.Native.Definition.Name;
        if (c.Replace(entity, updated)) { CadArrays.Register(c.Document, updated, definition); entity = updated; }
    }

    private static async Task ArrayClose56(CadCommandContext c)
    {
        var state = c.Editor.EditingArraySource;
        if (state is null) { c.Message("No array is being edited."); return; }
        // Any answer other than Yes or No, such as cancel, leaves source editing open.
        var answer = await c.GetKeyword("Save changes to array", "Yes No", "Yes");
        if (!answer.IsKeyword("Yes") && !answer.IsKeyword("No")) return;
        // State is cleared before the outcome is known, so every path below ends the edit.
        c.Editor.EditingArraySource = null;
        // The edited set holds the tracked copies plus anything not present when editing began, so
        // objects drawn during the edit join the source.
        var edited = c.Space.Where(e => state.Objects.Contains(e.Id) || !state.Existing.Contains(e.Id)).ToList();
        var array = c.Find(state.Array);
        // For No, or when the array has since been deleted, the edited objects are simply removed.
        if (answer.IsKeyword("No") || array?.Native?.Array is not { } parameters)
        {
            c.Remove(edited);
            if (array?.Native?.Array is null && answer.IsKeyword("Yes")) c.Message("The array no longer exists; the changes are discarded.");
            return;
        }
        // An empty source is refused. Since the state is already cleared, the edit simply ends.
        if (edited.Count == 0) { c.Message("The array needs at least one source object; the changes are discarded."); return; }
        // The inverse item matrix maps world geometry back into source coordinates. A singular
        // matrix discards the edit.
        if (!state.ItemMatrix.TryInvert(out var worldToSource)) { c.Remove(edited); return; }
        var updated = parameters.Clone();
        // Copies get new ids and no Source link, so they do not share identity with the world
        // objects removed below.
        updated.Source = edited.Select(o => { var copy = Geometry.TransformedCopy(o, worldToSource); copy.Id = Guid.NewGuid(); copy.Source = null; return copy; }).ToList();
        if (!CadArrays.TryCheck(updated, out var error)) { c.Message(error); c.Remove(edited); return; }
        // The edited objects are removed whether or not the check above passed.
        c.Remove(edited);
        var entity = array;
        ArrayApply56(c, ref entity, updated);
    }
}
