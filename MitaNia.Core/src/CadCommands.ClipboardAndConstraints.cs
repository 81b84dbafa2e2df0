/*
 * Runs interactive drawing commands: defining and editing block attributes, writing a block, a
 * selection or the whole drawing to a new file, copying or cutting to the clipboard with a base
 * point, and creating dimensional constraints. Each command is an async method over a
 * CadCommandContext that prompts step by step and usually returns early when a point, entity or
 * keyword prompt is not answered. The constraint commands share one path: they pick vertices or an
 * object, build a dimension with NewDimension and show a live preview while it is placed.
 * SetConstraintValue then names and evaluates the value, and DriveConstraint moves the geometry
 * and refreshes every other constraint tied to the moved entities. The Register methods map
 * command names and aliases to these handlers.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task AttributeDefinition(CadCommandContext c)
    {
        int flags = 0;
        // Repeats until the user answers with something other than a keyword, such as Enter, so
        // several modes can be toggled in one pass.
        while (true)
        {
            c.Message($"Current attribute modes: Invisible={((flags & 1) != 0 ? "Y" : "N")} Constant={((flags & 2) != 0 ? "Y" : "N")} Verify={((flags & 4) != 0 ? "Y" : "N")} Preset={((flags & 8) != 0 ? "Y" : "N")} Lock position={((flags & 16) != 0 ? "Y" : "N")}");
            CadInputResult mode = await c.GetKeyword("Enter an option to change", "Invisible Constant Verify Preset Lock Annotative Multiple", null, true);
            if (mode.Status != CadInputStatus.Keyword) break;
            // XOR toggles one bit per keyword: Invisible=1, Constant=2, Verify=4, Preset=8,
            // Lock=16. Annotative and Multiple map to 0 and leave the flags unchanged. For
            // example, picking Invisible then Verify gives 5, and picking Invisible again gives 4.
            flags ^= mode.Text switch { "Invisible" => 1, "Constant" => 2, "Verify" => 4, "Preset" => 8, "Lock" => 16, _ => 0 };
        }

        CadInputResult tag = await c.GetString("Enter attribute tag name");
        // Trims the input, then replaces inner spaces and upper-cases it, so " part no " becomes
        // "PART_NO". Input that is only spaces ends up empty and is rejected below.
        string tagName = tag.Text.Trim().Replace(' ', '_').ToUpperInvariant();
        if (tagName.Length == 0) { c.Message("Attribute tag cannot be empty."); return; }

        string prompt = "";
        string defaultValue;
        // In Constant mode (bit 2) only a value is asked for and the prompt stays empty. Otherwise
        // both a prompt and a default are collected.
        if ((flags & 2) != 0)
            defaultValue = (await c.GetString("Enter attribute value")).Text;
        else
        {
            prompt = (await c.GetString("Enter attribute prompt")).Text;
            defaultValue = (await c.GetString("Enter default attribute value")).Text;
        }

        CadInputResult start = await c.GetPoint("Specify start point of text or", null, "Justify Style");
        // The Justify and Style keywords only print a notice. The prompt is then repeated without
        // keywords until a point or a cancel is returned.
        while (start.Status == CadInputStatus.Keyword)
        {
            c.Message("Left justified with the Standard style.");
            start = await c.GetPoint("Specify start point of text");
        }
        if (!start.Ok) return;
        CadInputResult height = await c.GetDistance("Specify text height", start.Point, c.Variables.GetReal("TEXTSIZE"));
        if (!height.Ok) return;
        CadInputResult rotation = await c.GetAngle("Specify rotation angle of text", start.Point, 0);
        if (!rotation.Ok) return;
        // TEXTSIZE is stored only after the point, height and rotation have all succeeded, so the
        // next call offers this height as its default.
        c.Variables.Set("TEXTSIZE", height.Number);
        c.Add(new CadEntity
        {
            Kind = EntityKind.Text, Center = start.Point, Points = [start.Point], Height = height.Number,
            Rotation = rotation.Number, Text = defaultValue, AttributeTag = tagName, AttributePrompt = prompt,
            IsAttributeDefinition = true, AttributeFlags = flags
        }, true);
    }

    private static async Task EditAttributes(CadCommandContext c)
    {
        // Only block references with at least one attached entity that carries an attribute tag
        // can be picked.
        CadInputResult picked = await c.GetEntity("Select a block", e => CadBlocks.IsReference(e) &&
            e.Native!.Attached.Any(a => a.AttributeTag is not null));
        if (!picked.Ok) return;
        CadEntity reference = picked.Entity!;
        Dictionary<string, string> values = CadBlocks.Values(reference);
        if (values.Count == 0) { c.Message("That block has no editable attributes."); return; }
        // Only values the user actually changed are kept. Cancelling any prompt returns before
        // anything is modified.
        Dictionary<string, string> updates = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string tag, string value) in values)
        {
            CadInputResult r = await c.GetString("Enter value for " + tag, value);
            if (!r.Ok) return;
            if (r.Text != value) updates[tag] = r.Text;
        }
        // SetAttribute is placed before "|| any", so it runs for every pair instead of stopping
        // after the first success. The lambda reports true if at least one attribute was set.
        int count = c.Modify([reference], e => updates.Aggregate(false, (any, pair) => SetAttribute(e, pair.Key, pair.Value) || any));
        c.Message(count > 0 ? $"{updates.Count} attribute(s) changed." : "No attributes changed.");
    }

    private static async Task WriteBlock(CadCommandContext c)
    {
        ICadFileHost? files = c.Editor.FileHost;
        if (files is null) { c.Message("WBLOCK requires file access."); return; }
        // With FILEDIA on, a save dialog is offered. A null result from it, or FILEDIA off, falls
        // back to a typed file name with surrounding quotes removed.
        string? path = c.Variables.GetFlag("FILEDIA") ? files.Choose(true, "Create Drawing File", "AutoCAD Drawing (*.dwg)|*.dwg", "new block.dwg") : null;
        if (path is null)
        {
            CadInputResult file = await c.GetString("Enter name of output file");
            path = file.Text.Trim().Trim('"');
        }
        if (string.IsNullOrWhiteSpace(path)) return;
        // A name without an extension gets ".dwg", so "parts" is saved as "parts.dwg".
        if (!Path.HasExtension(path)) path += ".dwg";
        CadInputResult block = await c.GetString("Enter name of existing block or [= (block=output file)/* (whole drawing)] <define new drawing>");
        // Every mode starts from the same shell: the current units plus cloned layers, line types
        // and text styles.
        CadDocument output = new()
        {
            Name = Path.GetFileNameWithoutExtension(path), Units = c.Document.Units,
            Layers = c.Document.Layers.Select(l => l.Clone()).ToList(),
            LineTypes = c.Document.LineTypes.Select(t => t.Clone()).ToList(),
            TextStyles = c.Document.TextStyles.Select(s => s.Clone()).ToList()
        };
        string selection = block.Text.Trim();
        // "*" copies every entity, block and variable. "=" looks up a block with the same name as
        // the output file. Any other text is taken as a block name. An empty answer builds the new
        // drawing from a selection.
        if (selection == "*")
        {
            // Source is cleared on each copy so the written entities carry no link back to this
            // drawing.
            output.Entities = c.Document.Entities.Select(e => { CadEntity copy = Geometry.Copy(e, true); copy.Source = null; return copy; }).ToList();
            output.Blocks = c.Document.Blocks.Select(b => WithModified(b.Clone())).ToList();
            output.Variables = new(c.Document.Variables, StringComparer.OrdinalIgnoreCase);
        }
        else if (selection.Length > 0)
        {
            CadBlock? source = CadBlocks.Find(c.Document, selection == "=" ? Path.GetFileNameWithoutExtension(path) : selection);
            if (source is null) { c.Message($"Block \"{selection}\" not found."); return; }
            output.Entities = source.Definition.Parts.Concat(source.AttributeDefinitions).Select(e => { CadEntity copy = Geometry.Copy(e, false); copy.Source = null; return copy; }).ToList();
            // The block's base point becomes INSBASE in the output file.
            output.Variables["INSBASE"] = CadSystemVariables.FormatPoint(source.BasePoint, true);
            output.Blocks = UsedBlocks(c.Document, output.Entities).Select(b => WithModified(b.Clone())).ToList();
        }
        else
        {
            CadInputResult basePoint = await c.GetPoint("Specify insertion base point");
            if (!basePoint.Ok) return;
            IReadOnlyList<CadEntity> selected = await c.SelectRequired("Select objects");
            output.Entities = selected.Select(e => { CadEntity copy = Geometry.Copy(e, false); copy.Source = null; return copy; }).ToList();
            output.Variables["INSBASE"] = CadSystemVariables.FormatPoint(basePoint.Point, true);
            output.Blocks = UsedBlocks(c.Document, output.Entities).Select(b => WithModified(b.Clone())).ToList();
            // The default is No, so selected objects are removed from this drawing unless Yes is
            // chosen.
            CadInputResult retain = await c.GetKeyword("Retain the selected objects in this drawing?", "Yes No", "No", false);
            if (!retain.IsKeyword("Yes")) c.Remove(selected);
        }
        // Only the listed I/O and argument exceptions are reported as a message. Any other
        // exception propagates to the caller.
        try { files.Save(output, path); c.Message($"{output.Entities.Count} object(s) written to {path}."); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        { c.Message("WBLOCK failed: " + ex.Message); }
    }

    /// <summary>
    /// Collects the block definitions reached through INSERT entities, recursing into the parts of
    /// nested definitions. The depth limit of 32 stops self-referencing or very deep nesting. The
    /// case-insensitive seen set means each block name is looked up at most once, even when it is
    /// not found.
    /// </summary>
    private static List<CadBlock> UsedBlocks(CadDocument document, IEnumerable<CadEntity> entities)
    {
        List<CadBlock> result = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        void Visit(CadEntity entity, int depth)
        {
            if (depth > 32 || entity.Native is not { } native) return;
            if (native.Type == "INSERT" && native.Definition.Name.Length > 0 && seen.Add(native.Definition.Name))
                if (CadBlocks.Find(document, native.Definition.Name) is { } block) result.Add(block);
            foreach (CadEntity part in native.Definition.Parts) Visit(part, depth + 1);
        }
        foreach (CadEntity entity in entities) Visit(entity, 0);
        return result;
    }

    /// <summary>
    /// PASTEASBLOCK is an alias and runs the same handler as PASTEBLOCK.
    /// </summary>
    private static void RegisterClipboard(CadCommandRegistry r)
    {
        r.Add("COPYBASE", c => CopyWithBase(c, false), "", true);
        r.Add("CUTBASE", c => CopyWithBase(c, true), "", true);
        r.Add("PASTEBLOCK", PasteBlock, "", true);
        r.Alias("PASTEASBLOCK", "PASTEBLOCK");
    }

    private static async Task CopyWithBase(CadCommandContext c, bool cut)
    {
        Action<string>? set = c.Editor.SetClipboardText;
        if (set is null) { c.Message("The Clipboard is not available."); return; }
        CadInputResult basePoint = await c.GetPoint("Specify base point");
        if (!basePoint.Ok) return;
        IReadOnlyList<CadEntity> items = await c.SelectRequired("Select objects");
        // A selection larger than MaximumCloudArcs is rejected before anything is written to the
        // clipboard.
        if (items.Count > MaximumCloudArcs) { c.Message("Select up to 10,000 objects."); return; }
        set(CadClipboard.Encode(items.Select(e => Geometry.Clone(e)).ToList(), basePoint.Point));
        // A cut removes only the editable items, but the message counts every selected object.
        if (cut) c.Remove(items.Where(c.IsEditable));
        c.Message($"{items.Count} object(s) {(cut ? "cut" : "copied")} with base point {CadSystemVariables.FormatPoint(basePoint.Point, false)}.");
    }

    private static void RegisterConstraints(CadCommandRegistry r)
    {
        r.Add("DCLINEAR", c => LinearConstraint(c, "Linear"), "", true); r.Alias("DCL", "DCLINEAR");
        r.Add("DCHORIZONTAL", c => LinearConstraint(c, "Horizontal"), "", true); r.Alias("DCH", "DCHORIZONTAL");
        r.Add("DCVERTICAL", c => LinearConstraint(c, "Vertical"), "", true); r.Alias("DCV", "DCVERTICAL");
        r.Add("DCALIGNED", c => LinearConstraint(c, "Aligned"), "", true); r.Alias("DCA", "DCALIGNED");
        r.Add("DCRADIUS", c => RadialConstraint(c, false), "", true); r.Alias("DCR", "DCRADIUS");
        r.Add("DCDIAMETER", c => RadialConstraint(c, true), "", true); r.Alias("DCD", "DCDIAMETER");
        r.Add("DCANGULAR", AngularConstraint, "", true); r.Alias("DCAN", "DCANGULAR");
        r.Add("DIMCONSTRAINT", DimensionConstraint, "", true);
        r.Add("DCCONVERT", ConvertConstraints, "", true);
        r.Add("DCDISPLAY", ConstraintDisplay, "", true);
    }

    /// <summary>
    /// Candidate pointers depend on kind: -1 for circles; -1, 0 and 1 for arcs; and each point
    /// index for lines, polylines and points, with at least index 0. Constraint entities themselves
    /// are skipped. The nearest vertex counts only within four times the pick tolerance, with a
    /// floor of 1e-6. For example, a tolerance of 0.5 accepts a distance up to 2.0.
    /// </summary>
    private static (CadEntity Entity, int Pointer)? NearestVertex(CadCommandContext c, CadPoint point)
    {
        (CadEntity, int)? nearest = null;
        double best = double.PositiveInfinity;
        foreach (CadEntity entity in c.Document.Entities.Where(e => c.IsVisible(e) && !CadConstraints.IsConstraint(e)))
        {
            IEnumerable<int> pointers = entity.Kind switch
            { EntityKind.Circle => [-1], EntityKind.Arc => [-1, 0, 1], EntityKind.Line or EntityKind.Polyline or EntityKind.Point => Enumerable.Range(0, Math.Max(1, entity.Points.Count)), _ => [] };
            foreach (int pointer in pointers) if (CadConstraints.Vertex(entity, pointer) is { } vertex &&
                Geometry.Distance(vertex, point) < best)
            { best = Geometry.Distance(vertex, point); nearest = (entity, pointer); }
        }
        return best <= Math.Max(c.Editor.PickTolerance * 4, .000001) ? nearest : null;
    }

    private static async Task<bool> SetConstraintValue(CadCommandContext c, CadEntity dimension, string prefix)
    {
        // Angular measurements are in radians and are shown in degrees, so π/2 is offered as 90.
        double value = CadConstraints.Measure(dimension);
        if (dimension.DimensionMode == CadDimensionMode.Angular) value *= 180.0 / Math.PI;
        string name = CadConstraints.NextName(c.Document, prefix), shown = value.ToString("0.####", CultureInfo.InvariantCulture);
        CadInputResult result = await c.GetString($"Dimension text = {name}={shown}. Enter value or expression <{shown}>", shown);
        // A cancelled or blank reply keeps the measured value as the expression, so accepting the
        // default still creates a constraint.
        string expression = result.Ok && result.Text.Trim().Length > 0 ? result.Text.Trim() : shown;
        // Input such as "width=2*d1" replaces the generated name with "width" and keeps "2*d1" as
        // the expression.
        if (expression.Contains('=')) (name, expression) = CadConstraints.Split(expression);
        if (!CadConstraints.TryEvaluate(c.Document, expression, out double target)) { c.Message("Invalid expression."); return false; }
        dimension.Constraint = name + "=" + expression;
        dimension.Text = name + "=<>";
        // The dimension is added first and only then driven. The result is true only if both steps
        // succeed.
        return c.Add(dimension, false) && DriveConstraint(c, dimension, target);
    }

    /// <summary>
    /// Apply returns changed copies of the entities. Each copy replaces the current entity with the
    /// same Id, if that entity still exists. Then every constraint associated with any changed Id
    /// is refreshed so its displayed geometry follows. Returns false only when Apply fails.
    /// </summary>
    internal static bool DriveConstraint(CadCommandContext c, CadEntity dimension, double target)
    {
        if (!CadConstraints.Apply(c.Document, dimension, target, out List<CadEntity> changed, out string error))
        { c.Message(error); return false; }
        foreach (CadEntity entity in changed) if (c.Find(entity.Id) is { } current) c.Replace(current, entity);
        HashSet<Guid> touched = [.. changed.Select(e => e.Id)];
        c.Modify(c.Document.Entities.Where(e => CadConstraints.IsConstraint(e) && (e.Associations?.Any(touched.Contains) ?? false)).ToList(),
            e => { CadConstraints.Refresh(c.Document, e); return true; });
        return true;
    }

    private static async Task LinearConstraint(CadCommandContext c, string type)
    {
        CadInputResult first = await c.GetPoint("Specify first constraint point or", null, "Object", true, null, "Object");
        (CadEntity Entity, int Pointer) a, b;
        // The Object keyword or an empty reply switches to picking a line or polyline segment
        // instead of two points.
        if (first.IsKeyword("Object") || first.None)
        {
            CadInputResult picked = await c.GetEntity("Select object", e => e.Kind is EntityKind.Line or EntityKind.Polyline);
            if (!picked.Ok) return;
            int index = picked.Entity!.Kind is not EntityKind.Line ? NearestSegmentIndex(picked.Entity, picked.Point) : 0;
            // A line always uses its points 0 and 1. For a polyline, the end index wraps with
            // modulo, so on a closed four-point shape segment 3 pairs point 3 with point 0.
            a = (picked.Entity, index); b = (picked.Entity, (index + 1) % picked.Entity.Points.Count);
        }
        else
        {
            if (!first.Ok) return;
            if (NearestVertex(c, first.Point) is not { } p1) { c.Message("No object point found there."); return; }
            CadInputResult second = await c.GetPoint("Specify second constraint point", first.Point);
            if (!second.Ok) return;
            if (NearestVertex(c, second.Point) is not { } p2) { c.Message("No object point found there."); return; }
            a = p1; b = p2;
        }
        CadPoint pa = CadConstraints.Vertex(a.Entity, a.Pointer)!.Value, pb = CadConstraints.Vertex(b.Entity, b.Pointer)!.Value;
        CadEntity dimension = NewDimension(c, type == "Aligned" ? CadDimensionMode.Aligned : CadDimensionMode.Rotated, [pa, pb, pb]);
        dimension.Associations = [a.Entity.Id, b.Entity.Id];
        dimension.ConstraintVertices = [a.Pointer, b.Pointer];
        // For DCLINEAR the direction follows the larger extent. From (0,0) to (3,4), |dx|=3 is
        // less than |dy|=4, so the result is π/2. Aligned dimensions ignore this and use 0.
        double angle = type switch { "Horizontal" => 0, "Vertical" => Math.PI / 2, _ => Math.Abs(pb.X - pa.X) >= Math.Abs(pb.Y - pa.Y) ? 0 : Math.PI / 2 };
        dimension.DimensionAngle = type == "Aligned" ? 0 : angle;
        CadInputResult location = await c.GetPoint("Specify dimension line location", null, "", false, cursor =>
        {
            CadEntity preview = Geometry.Clone(dimension);
            preview.Points = [pa, pb, cursor];
            // A DCLINEAR preview flips with the cursor. With midpoint (1.5,2) and cursor (2,8),
            // the vertical offset 6 exceeds the horizontal 0.5, so the dimension becomes
            // horizontal (0).
            if (type == "Linear") preview.DimensionAngle = Math.Abs(cursor.Y - (pa.Y + pb.Y) / 2) > Math.Abs(cursor.X - (pa.X + pb.X) / 2) ? 0 : Math.PI / 2;
            return [preview];
        });
        if (!location.Ok) return;
        dimension.Points = [pa, pb, location.Point];
        // The same rule as the preview is applied to the final location, so the placed dimension
        // matches what was last shown.
        if (type == "Linear") dimension.DimensionAngle = Math.Abs(location.Point.Y - (pa.Y + pb.Y) / 2) > Math.Abs(location.Point.X - (pa.X + pb.X) / 2) ? 0 : Math.PI / 2;
        await SetConstraintValue(c, dimension, "d");
    }

    /// <summary>
    /// An open polyline with n points has n-1 segments. A closed one also tests the wrapping
    /// segment back to point 0. A polyline with one or zero points yields 0.
    /// </summary>
    private static int NearestSegmentIndex(CadEntity polyline, CadPoint pick)
    {
        List<CadPoint> points = polyline.Points; int result = 0; double best = double.PositiveInfinity;
        for (int i = 0, count = polyline.Closed ? points.Count : points.Count - 1; i < count; i++)
        { double d = Geometry.SegmentDistance(pick, points[i], points[(i + 1) % points.Count]); if (d < best) { best = d; result = i; } }
        return result;
    }

    private static async Task RadialConstraint(CadCommandContext c, bool diameter)
    {
        CadInputResult picked = await c.GetEntity("Select arc or circle", e => e.Kind is EntityKind.Arc or EntityKind.Circle);
        if (!picked.Ok) return;
        CadEntity circle = picked.Entity!;
        // The direction runs from the center toward the pick point. The absolute radius keeps a
        // negative stored radius from flipping the points. The third point, 1.5 radii out, is only
        // a provisional text location until the user places it.
        CadPoint direction = Unit(picked.Point - circle.Center);
        double radius = Math.Abs(circle.Radius);
        CadEntity dimension = diameter
            ? NewDimension(c, CadDimensionMode.Diameter, [circle.Center - direction * radius, circle.Center + direction * radius, circle.Center + direction * radius * 1.5])
            : NewDimension(c, CadDimensionMode.Radial, [circle.Center, circle.Center + direction * radius, circle.Center + direction * radius * 1.5]);
        dimension.Associations = [circle.Id];
        dimension.ConstraintVertices = [-1];
        CadInputResult location = await c.GetPoint("Specify dimension line location", null, "", false, cursor =>
        {
            CadEntity preview = Geometry.Clone(dimension);
            CadPoint d = Unit(cursor - circle.Center);
            preview.Points = diameter
                ? [circle.Center - d * radius, circle.Center + d * radius, cursor]
                : [circle.Center, circle.Center + d * radius, cursor];
            return [preview];
        });
        if (!location.Ok) return;
        CadPoint cursorDirection = Unit(location.Point - circle.Center);
        // The points are rebuilt along the final cursor direction. A diameter spans both sides
        // through the center, while a radius runs from the center to the rim.
        dimension.Points = diameter
            ? [circle.Center - cursorDirection * radius, circle.Center + cursorDirection * radius, location.Point]
            : [circle.Center, circle.Center + cursorDirection * radius, location.Point];
        // The prefixes "dia" and "rad" keep the generated names of diameter and radius constraints
        // apart.
        await SetConstraintValue(c, dimension, diameter ? "dia" : "rad");
    }
}
