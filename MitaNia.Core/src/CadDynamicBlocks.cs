using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// The interactive half of dynamic blocks: the session XDATA, the properties of a block
/// reference and the evaluation of its effective geometry.
/// </summary>
public static class CadDynamicBlocks
{
    public const string App = "VECTORCAD_DYN";

    /// <summary>
    /// A part is stored as its construction INDEX, which stays stable where part ids do not.
    /// On load the stored ids are remapped onto the session part ids.
    /// The index is the guid’s leading 32 bits and the rest are zero.
    /// </summary>
    public static Guid IndexId(int index) => new(index, 0, 0, new byte[8]);

    public static int? IndexOf(Guid id)
    {
        var b = id.ToByteArray();
        // A guid is read as an index only when its trailing 12 bytes are all zero, the form
        // IndexId writes. Any other guid is not an index and gives null. Example: IndexId(3) gives
        // bytes 03 00 00 00 followed by zeros, which reads back as 3.
        return b.Skip(4).Any(x => x != 0) ? null : BitConverter.ToInt32(b, 0);
    }

    public static CadDynamicBlock ToStored(CadDynamicBlock session, IReadOnlyList<Guid> partIds)
    {
        var index = partIds.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
        // Ids not found in partIds map to null in the remap.
        return session.Remap(id => index.TryGetValue(id, out var i) ? IndexId(i) : null);
    }

    public static CadDynamicBlock ToSession(CadDynamicBlock stored, IReadOnlyList<Guid> partIds)
    {
        // A stored index outside the range of partIds maps to null in the remap.
        return stored.Remap(id => IndexOf(id) is { } i && i >= 0 && i < partIds.Count ? partIds[i] : null);
    }

    /// <summary>
    /// The dynamic definition behind a reference, or null when the reference is an ordinary
    /// block. A definition without dynamics behaves exactly as before.
    /// </summary>
    public static CadBlock? SourceBlock(CadDocument document, CadEntity reference)
    {
        if (!CadBlocks.IsReference(reference))
        {
            return null;
        }

        // A stored "Block" value takes precedence over the current definition name. After Apply,
        // the reference points at an anonymous *U variant, so the stored name is the only way back
        // to the source block.
        var name = Values(document, reference).TryGetValue("Block", out var stored)
            ? stored : reference.Native!.Definition.Name;

        var block = CadBlocks.Find(document, name);
        // Blocks with empty dynamics count as ordinary blocks, so the reference gets null here.
        return block?.Dynamic is { IsEmpty: false } ? block : null;
    }

    public static Dictionary<string, string> Values(CadDocument document, CadEntity reference)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (CadXData.Get(document, reference.Id, App) is { } rows)
        {
            foreach (var (_, value) in rows)
            {
                // Rows are "key=value". Requiring an index above zero skips rows that have no key.
                // Only the first '=' splits, so a value may itself contain '='.
                var index = value.IndexOf('=');
                if (index > 0)
                {
                    result[value[..index]] = value[(index + 1)..];
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The visible property values of a reference: one entry per scalar parameter, and the
    /// axes of point and XY parameters, under the name the Properties grid shows.
    /// A value that has not been stored falls back to the parameter's own default.
    /// </summary>
    public static Dictionary<string, string> Properties(CadDocument document, CadEntity reference)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (SourceBlock(document, reference) is not { Dynamic: { } dynamic })
        {
            return values;
        }

        var stored = Values(document, reference);
        string Get(string key, string fallback) => stored.TryGetValue(key, out var value) ? value : fallback;

        foreach (var parameter in dynamic.Parameters)
        {
            switch (parameter.Type)
            {
                case "Polar":
                    values[parameter.Name] = Get(parameter.Name, parameter.DefaultValue);
                    // The angle falls back to the parameter's definition direction, written as
                    // text, so an unstored angle means no rotation.
                    values[parameter.Name + ".Angle"] = Get(parameter.Name + ".Angle", CadBlockParameter.Number(parameter.Direction));
                    break;
                case "Point":
                    values[parameter.Name + ".X"] = Get(parameter.Name + ".X", "0");
                    values[parameter.Name + ".Y"] = Get(parameter.Name + ".Y", "0");
                    break;
                case "XY":
                    values[parameter.Name + ".X"] = Get(parameter.Name + ".X",
                        CadBlockParameter.Number(parameter.End.X - parameter.Base.X));
                    values[parameter.Name + ".Y"] = Get(parameter.Name + ".Y",
                        CadBlockParameter.Number(parameter.End.Y - parameter.Base.Y));
                    break;
                case "Alignment":
                    break;
                case "BasePoint":
                    break;
                case "Visibility":
                    values[parameter.Name] = Get(parameter.Name,
                        dynamic.CurrentState.Length > 0 ? dynamic.CurrentState : dynamic.States.FirstOrDefault()?.Name ?? "");
                    break;
                case "Lookup":
                    values[parameter.Name] = Get(parameter.Name, "");
                    break;
                default:
                    values[parameter.Name] = Get(parameter.Name, parameter.DefaultValue);
                    break;
            }
        }

        foreach (var table in dynamic.Tables)
        {
            if (table.Kind == "Lookup" && table.Columns.Count > 0
                && dynamic.Parameter(table.Columns[^1]) is { } parameter)
            {
                // Every column except the last takes part in the match. The last column holds this
                // lookup parameter's output, which is derived here rather than stored. No matching
                // row reads "Custom".
                var matched = CadBlockTables56.MatchRow(dynamic, table, values, table.Columns.Count - 1);
                values[parameter.Name] = matched < 0 ? "Custom" : table.Rows[matched][^1];
            }
            else if (table.Kind == "Table")
            {
                var matched = CadBlockTables56.MatchRow(dynamic, table, values);
                // Table rows are shown starting at 1, the same numbering SetProperty parses back.
                values[table.Name] = matched < 0 ? "Custom" : (matched + 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        return values;
    }

    /// <summary>
    /// The values a reference evaluates with: its scalar properties, plus the starting
    /// position recorded per linear parameter by a placement or an action.
    /// </summary>
    public static Dictionary<string, string> EvaluationValues(CadDocument document, CadEntity reference)
    {
        var values = Properties(document, reference);
        foreach (var (key, value) in Values(document, reference))
        {
            // The ".Start" offsets are not grid properties, so they are copied in directly from
            // the raw XDATA.
            if (key.EndsWith(".Start", StringComparison.OrdinalIgnoreCase))
            {
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Sets one property of a reference. For a lookup or table property the values of the
    /// chosen row move as well.
    /// </summary>
    public static bool SetProperty(CadDocument document, CadEntity reference, string property, string value, out string reason)
    {
        reason = "";
        if (SourceBlock(document, reference) is not { Dynamic: { } dynamic } source)
        {
            reason = "The object is not a dynamic block reference.";
            return false;
        }

        var next = Values(document, reference);
        // The source name is written each time so that later loads still find the dynamic
        // definition after the reference has been switched to a variant.
        next["Block"] = source.Name;
        var name = property.Split('.')[0];
        var parameter = dynamic.Parameter(name);
        var table = dynamic.Tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (parameter == null && table == null)
        {
            reason = "Unknown property \"" + property + "\".";
            return false;
        }

        if (parameter?.Type == "Visibility")
        {
            var state = dynamic.States.FirstOrDefault(s => s.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (state == null)
            {
                reason = "Unknown visibility state \"" + value + "\".";
                return false;
            }

            next[parameter.Name] = state.Name;
        }
        else if (parameter?.Type == "Flip")
        {
            var flipped = value.Trim().ToUpperInvariant() is "1" or "FLIPPED" or "YES" or "ON" or "TRUE";
            next[parameter.Name] = flipped ? "1" : "0";
        }
        else if (parameter?.Type == "Lookup" || table != null)
        {
            var lookup = table ?? dynamic.Tables.FirstOrDefault(t => t.Kind == "Lookup" && t.Columns.Count > 0
                && t.Columns[^1].Equals(parameter!.Name, StringComparison.OrdinalIgnoreCase));
            if (lookup == null)
            {
                reason = "The lookup has no table.";
                return false;
            }

            if (lookup.Kind == "Lookup" && lookup.ReadOnly)
            {
                reason = "The lookup property is read only (the lookup table does not allow reverse lookup).";
                return false;
            }

            var reverse = lookup.Kind == "Lookup";
            // A forward "Table" lookup picks its row by a 1-based number, so there is no key
            // column to skip. A reverse lookup picks by the value in its last column.
            var keyColumn = reverse ? lookup.Columns.Count - 1 : -1;
            var row = reverse
                ? lookup.Rows.FirstOrDefault(r => r.Count > keyColumn && r[keyColumn].Equals(value, StringComparison.OrdinalIgnoreCase))
                : int.TryParse(value, CultureInfo.InvariantCulture, out var indexed)
                    && indexed >= 1 && indexed <= lookup.Rows.Count ? lookup.Rows[indexed - 1] : null;
            if (row == null)
            {
                reason = "No table row \"" + value + "\".";
                return false;
            }

            for (var c = 0; c < lookup.Columns.Count && c < row.Count; c++)
            {
                if (reverse && c == keyColumn)
                {
                    continue;
                }
                // Empty cells leave the existing value alone.
                if (row[c].Length == 0)
                {
                    continue;
                }
                var column = lookup.Columns[c];
                var target = dynamic.Parameter(column.Split('.')[0]);
                if (target == null)
                {
                    continue;
                }
                next[column] = target.Type == "Visibility" ? row[c]
                    : target.Type == "Flip" ? CadBlockTables56.IsFlipped(row[c]) ? "1" : "0"
                    : double.TryParse(row[c], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                        ? CadBlockParameter.Number(target.Snap(parsed)) : next.GetValueOrDefault(column, "");
            }

            // Reverse lookups store under the parameter name, and tables under their own name.
            next[reverse ? parameter?.Name ?? lookup.Name : lookup.Name] = value;
        }
        else
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            {
                reason = "A number is required.";
                return false;
            }

            var axis = property.Contains('.');
            // An axis value such as "Name.X" is stored as given. Only whole scalar values are
            // snapped.
            next[axis ? parameter!.Name + property[property.IndexOf('.')..] : parameter!.Name] =
                CadBlockParameter.Number(axis ? number : parameter.Snap(number));
        }

        if (table == null)
        {
            var must = dynamic.Tables.FirstOrDefault(t => t.Kind == "Table" && t.MustMatch && t.Rows.Count > 0);
            if (must != null && (parameter?.Type == "Lookup"
                || must.Columns.Any(c => c.Split('.')[0].Equals(name, StringComparison.OrdinalIgnoreCase))))
            {
                // The candidate values are merged over the current properties before the match
                // check, so a rejected edit never reaches the XDATA.
                var probe = Properties(document, reference);
                foreach (var (key, cell) in next)
                {
                    probe[key] = cell;
                }
                if (CadBlockTables56.MatchRow(dynamic, must, probe) < 0)
                {
                    reason = "The values must match a row of " + must.Name + ".";
                    return false;
                }
            }
        }

        // Group code 1000 is used for every row, each one a single "key=value" string.
        CadXData.Set(document, reference.Id, App, next.Select(p => (1000, p.Key + "=" + p.Value)).ToList());
        Apply(document, reference);
        return true;
    }

    /// <summary>
    /// Recomputes a reference’s own anonymous definition from its session values. An
    /// anonymous definition that other references still use is not written into; a new one
    /// is made instead.
    /// </summary>
    public static void Apply(CadDocument document, CadEntity reference)
    {
        if (SourceBlock(document, reference) is not { Dynamic: { } dynamic } source)
        {
            return;
        }

        var values = Values(document, reference);
        if (!values.ContainsKey("Block"))
        {
            values["Block"] = source.Name;
            CadXData.Set(document, reference.Id, App, values.Select(p => (1000, p.Key + "=" + p.Value)).ToList());
        }

        var evaluation = EvaluationValues(document, reference);
        var geometry = Evaluate(source, dynamic, evaluation, out var changed);

        var native = reference.Native!;
        var old = native.Definition.Name;
        if (!changed)
        {
            // Back at the drawn definition: leave no empty variant behind.
            native.Definition = source.Definition;
        }
        else
        {
            // The current *U definition is rewritten in place only when this reference is its sole
            // user. Otherwise a fresh name keeps the other references' geometry unchanged.
            var reused = old.StartsWith("*U", StringComparison.OrdinalIgnoreCase)
                && CadBlocks.AllEntities(document).Count(e => e.Native?.Definition.Name.Equals(old, StringComparison.OrdinalIgnoreCase) == true) == 1;
            var name = reused ? old : UniqueAnonymousName(document);
            var variant = new CadBlock
            {
                Name = name,
                BasePoint = source.BasePoint,
                Anonymous = true,
                Modified = true,
                Explodable = source.Explodable,
                ScaleUniformly = source.ScaleUniformly,
                Units = source.Units,
                Definition = new CadNativeDefinition { Name = name, Parts = geometry },
            };

            var existing = CadBlocks.Find(document, name);
            if (existing != null)
            {
                document.Blocks[document.Blocks.IndexOf(existing)] = variant;
            }
            else
            {
                document.Blocks.Add(variant);
            }

            native.Definition = variant.Definition;
        }

        native.Description = "Block Reference \"" + source.Name + "\"";
        // Switching definitions can leave the previous variant with no user, so a purge runs after
        // each apply.
        PurgeVariants(document);
    }

    /// <summary>
    /// Re-evaluates every reference of a block after the drawing changes the block under it
    /// in the normal way.
    /// </summary>
    public static void Refresh(CadDocument document, string blockName)
    {
        foreach (var reference in CadBlocks.AllEntities(document).Where(CadBlocks.IsReference).ToList())
        {
            if (SourceBlock(document, reference) is { } block
                && block.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
            {
                Apply(document, reference);
            }
        }
    }

    private static string UniqueAnonymousName(CadDocument document)
    {
        // The next number is one past the highest numeric *U suffix. Suffixes that do not parse
        // count as 0. Example: with *U2 and *U7 present, the result is *U8.
        var number = 1 + (document.Blocks.Select(b => b.Name)
            .Where(n => n.StartsWith("*U", StringComparison.OrdinalIgnoreCase))
            .Select(n => int.TryParse(n[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0)
            .DefaultIfEmpty(0).Max());
        return "*U" + number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes modified anonymous variants that no reference uses, so they do not stay
    /// behind in the symbol table.
    /// </summary>
    public static void PurgeVariants(CadDocument document)
    {
        var used = CadBlocks.Count(document);
        document.Blocks.RemoveAll(b => b.Anonymous && b.Modified && b.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)
            && used.GetValueOrDefault(b.Name) == 0 && b.Definition.Name == b.Name);
    }

    /// <summary>
    /// The displayed geometry of a definition for a set of values: every action moves the
    /// parts it selects, and parts hidden by the visibility state or by construction are
    /// left out.
    /// </summary>
    public static List<CadEntity> Evaluate(CadBlock block, CadDynamicBlock dynamic, IReadOnlyDictionary<string, string> values, out bool changed)
    {
        double Current(string key, double fallback) =>
            values.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number : fallback;

        // Points used by later actions follow the stretches already applied whose frames
        // hold them.
        var stretched = new List<(CadPoint Min, CadPoint Max, CadPoint Delta)>();
        CadPoint Reference(CadPoint at)
        {
            var point = at;
            foreach (var (min, max, delta) in stretched)
            {
                if (InFrame(at, min, max))
                {
                    point += delta;
                }
            }

            return point;
        }

        // The HiddenParts are appended after the drawn parts, so their indices continue past
        // block.Definition.Parts.Count. Array copies are then appended after both.
        var raw = block.Definition.Parts.Concat(dynamic.HiddenParts).ToList();
        var parts = raw.Select(p => Geometry.Copy(p, false)).ToList();
        changed = false;
        var duplicateOf = new Dictionary<int, int>();
        foreach (var action in dynamic.Actions)
        {
            if (dynamic.Parameter(action.Parameter) is not { } p)
            {
                continue;
            }

            // Stretch actions go on even with an empty selection, so their frame still adds an
            // entry to the stretched list for later base points.
            var selected = Enumerable.Range(0, parts.Count).Where(i => Membership(i, action.Objects)).ToList();
            if (selected.Count == 0 && action.Type != "Stretch")
            {
                continue;
            }

            // Where the parameter point is and what the parameter is now, in its own units.
            var (delta, scale, angle) = Motion(p, action, Current);

            switch (action.Type)
            {
                case "Move":
                    if (delta.Length3D < 1e-12)
                    {
                        continue;
                    }
                    foreach (var i in selected)
                    {
                        parts[i] = Geometry.TransformedCopy(parts[i], CadMatrix3D.Translation(delta));
                    }
                    changed = true;
                    break;
                case "Scale":
                    if (Math.Abs(scale - 1) < 1e-12)
                    {
                        continue;
                    }
                    foreach (var i in selected)
                    {
                        parts[i] = Geometry.TransformedCopy(parts[i], CadMatrix3D.Scaling(Reference(p.Base), scale));
                    }
                    changed = true;
                    break;
                case "Rotate":
                    if (Math.Abs(angle) < 1e-12)
                    {
                        continue;
                    }
                    foreach (var i in selected)
                    {
                        parts[i] = Geometry.TransformedCopy(parts[i], CadMatrix3D.Rotation(Reference(p.Base), CadVector.UnitZ, angle));
                    }
                    changed = true;
                    break;
                case "Flip":
                    if (p.Type != "Flip" || Current(p.Name, 0) < 0.5)
                    {
                        continue;
                    }
                    foreach (var i in selected)
                    {
                        parts[i] = Geometry.TransformedCopy(parts[i], CadMatrix3D.MirrorLine(Reference(p.Base), Reference(p.End)));
                    }
                    changed = true;
                    break;
                case "Stretch":
                case "PolarStretch":
                    if (delta.Length3D < 1e-12)
                    {
                        continue;
                    }
                    foreach (var i in selected)
                    {
                        // Stretch decides what moves from the untouched part as loaded, not from
                        // its already transformed copy, so earlier moves do not change the frame
                        // test. Array copies have no raw counterpart and are tested by their
                        // current shape.
                        parts[i] = Stretch(i < raw.Count ? raw[i] : parts[i], parts[i], action.FrameMin, action.FrameMax, delta);
                    }
                    // Later Scale, Rotate and Flip actions take their base points through
                    // Reference, so a base point inside this frame moves by this delta.
                    stretched.Add((action.FrameMin, action.FrameMax, delta));
                    changed = true;
                    break;
                case "Array":
                {
                    var columns = 1;
                    var rows = 1;
                    var xDirection = new CadPoint(1, 0, 0);
                    var yDirection = new CadPoint(0, 1, 0);
                    if (p.Type == "XY")
                    {
                        if (action.ColumnSpacing > 0)
                        {
                            // The count is the absolute distance divided by the spacing, rounded
                            // down. The 1e-9 keeps exact multiples from losing a column to
                            // rounding. Example: 30 / 10 gives 3 columns.
                            columns = Math.Max(1, (int)Math.Floor(Math.Abs(Current(p.Name + ".X", p.End.X - p.Base.X)) / action.ColumnSpacing + 1e-9));
                        }
                        if (action.RowSpacing > 0)
                        {
                            rows = Math.Max(1, (int)Math.Floor(Math.Abs(Current(p.Name + ".Y", p.End.Y - p.Base.Y)) / action.RowSpacing + 1e-9));
                        }
                        if (Current(p.Name + ".X", 1) < 0) xDirection = new CadPoint(-1, 0, 0);
                        if (Current(p.Name + ".Y", 1) < 0) yDirection = new CadPoint(0, -1, 0);
                    }
                    else if (action.ColumnSpacing > 0)
                    {
                        columns = Math.Max(1, (int)Math.Floor(Current(p.Name, p.Length) / action.ColumnSpacing + 1e-9));
                        if (p.Length > 0)
                        {
                            xDirection = (p.End - p.Base) * (1 / p.Length);
                        }
                    }

                    // Only a single cell, or a grid of more than 10000 cells, skips the array and
                    // leaves changed unset.
                    if (columns * rows <= 1 || columns * rows > 10000)
                    {
                        break;
                    }

                    foreach (var i in selected)
                    {
                        for (var c = 0; c < columns; c++)
                        {
                            for (var r = 0; r < rows; r++)
                            {
                                if (c == 0 && r == 0)
                                {
                                    continue;
                                }
                                var copy = Geometry.TransformedCopy(parts[i],
                                    CadMatrix3D.Translation(xDirection * (c * action.ColumnSpacing) + yDirection * (r * action.RowSpacing)));
                                copy.Id = Guid.NewGuid();
                                // Each copy records its source index so that visibility can later
                                // hide the copies of hidden parts.
                                duplicateOf[parts.Count] = i;
                                parts.Add(copy);
                            }
                        }
                    }
                    changed = true;
                    break;
                }
            }
        }

        // A spot named only in a base point parameter moves the whole reference itself, so
        // the redefinition gets the same origin and the insertion point stays on it.
        foreach (var p in dynamic.Parameters.Where(p => p.Type == "BasePoint"))
        {
            // Every part is moved by the gap between the block base point and the parameter's
            // base, which puts the marked spot on the insertion point.
            var delta = block.BasePoint - p.Base;
            if (delta.Length3D >= 1e-12)
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    parts[i] = Geometry.TransformedCopy(parts[i], CadMatrix3D.Translation(delta));
                }
                changed = true;
            }
        }

        // The parts hidden by the current visibility state, or by the first state when the
        // current one cannot be found, and the construction parts are not drawn.
        var hidden = new HashSet<int>();
        foreach (var p in dynamic.Parameters.Where(p => p.Type == "Visibility"))
        {
            // A state with no stored value falls back to the definition's current state. A state
            // name that cannot be found falls back to the first state.
            var state = values.TryGetValue(p.Name, out var named) ? named : dynamic.CurrentState;
            if ((dynamic.States.FirstOrDefault(x => x.Name.Equals(state, StringComparison.OrdinalIgnoreCase))
                ?? dynamic.States.FirstOrDefault()) is { } visibility)
            {
                foreach (var id in visibility.Hidden)
                {
                    if (IndexOf(id) is { } i)
                    {
                        hidden.Add(i);
                    }
                }
            }
        }

        foreach (var id in dynamic.Construction)
        {
            if (IndexOf(id) is { } i)
            {
                hidden.Add(i);
            }
        }

        // A copy of a stored part follows its definition, so a part that is hidden by the
        // current state is hidden in all its copies as well.
        for (var i = raw.Count; i < parts.Count; i++)
        {
            if (duplicateOf.TryGetValue(i, out var source) && hidden.Contains(source))
            {
                hidden.Add(i);
            }
        }

        var shown = block.Definition.Parts.Count;
        // Parts are matched by construction index, so action object lists must already be in
        // stored index form (see IndexId), not session ids.
        bool Membership(int i, List<Guid> ids) => ids.Contains(IndexId(i));

        if (!changed)
        {
            // Without a geometric action, the result still counts as changed when array copies
            // were added or when the hidden set differs from the drawn split. In that split,
            // stored parts up to the definition's own count are shown and the later ones come from
            // HiddenParts.
            changed = parts.Count != raw.Count || Enumerable.Range(0, raw.Count).Any(i => hidden.Contains(i) != i >= shown);
        }

        return parts.Where((_, i) => !hidden.Contains(i)).ToList();
    }

    private static bool InFrame(CadPoint p, CadPoint min, CadPoint max) =>
        p.X >= Math.Min(min.X, max.X) - 1e-9 && p.X <= Math.Max(min.X, max.X) + 1e-9
        && p.Y >= Math.Min(min.Y, max.Y) - 1e-9 && p.Y <= Math.Max(min.Y, max.Y) + 1e-9;

    /// <summary>
    /// Where a parameter is now, its displayed displacement from its definition point, and
    /// the linear scale and movement angle it amounts to. Shared by evaluation and Follow.
    /// </summary>
    internal static (CadPoint Delta, double Scale, double Angle) Motion(
        CadBlockParameter p, CadBlockAction action, Func<string, double, double> D)
    {
        CadPoint delta = default;
        double scale = 1;
        double angle = 0;
        switch (p.Type)
        {
            case "Linear":
                var along = p.Length > 0 ? (p.End - p.Base) * (1 / p.Length) : new CadPoint(1, 0, 0);
                delta = (action.Point == "Base"
                    ? along * D(p.Name + ".Start", 0)
                    : along * (D(p.Name + ".Start", 0) + D(p.Name, p.Length) - p.Length)) * action.Multiplier;
                scale = p.Length > 0 ? D(p.Name, p.Length) / p.Length : 1;
                break;
            case "Polar":
                var r = p.Length + (D(p.Name, p.Length) - p.Length) * action.Multiplier;
                var a = D(p.Name + ".Angle", p.Direction) + action.AngleOffset;
                // The delta is the new polar end point minus the definition end point. Radius and
                // angle use their stored values, or the definition ones when none are stored.
                delta = p.Base + new CadPoint(r * Math.Cos(a), r * Math.Sin(a), 0) - p.End;
                scale = p.Length > 0 ? D(p.Name, p.Length) / p.Length : 1;
                angle = a - p.Direction;
                break;
            case "XY":
                delta = new CadPoint(
                    D(p.Name + ".X", p.End.X - p.Base.X) - (p.End.X - p.Base.X),
                    D(p.Name + ".Y", p.End.Y - p.Base.Y) - (p.End.Y - p.Base.Y), 0) * action.Multiplier;
                break;
            case "Point":
                delta = new CadPoint(D(p.Name + ".X", 0), D(p.Name + ".Y", 0), 0) * action.Multiplier;
                break;
            case "Rotation":
                angle = D(p.Name, p.Angle) - p.Angle + action.AngleOffset;
                break;
        }

        return (delta, scale, angle);
    }

    /// <summary>
    /// Where a grip sits once the stretches of other parameters whose frames hold it have
    /// moved the geometry under it.
    /// </summary>
    public static CadPoint Follow(CadDynamicBlock dynamic, IReadOnlyDictionary<string, string> values, string parameter, CadPoint at)
    {
        double D(string key, double fallback) =>
            values.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number : fallback;
        var point = at;
        foreach (var action in dynamic.Actions)
        {
            // A parameter's own stretches are skipped, because its grip already sits at its own
            // value.
            if (action.Type is not ("Stretch" or "PolarStretch") || action.Parameter.Equals(parameter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (dynamic.Parameter(action.Parameter) is not { } p || !InFrame(at, action.FrameMin, action.FrameMax))
            {
                continue;
            }
            point += Motion(p, action, D).Delta;
        }

        return point;
    }

    /// <summary>
    /// A geometric stretch: what a single entity becomes when the points taken for that
    /// stretch move. Entities handed over verbatim are copied first, so a stretch never
    /// reaches back into the block definition being evaluated.
    /// </summary>
    private static CadEntity Stretch(CadEntity original, CadEntity current, CadPoint min, CadPoint max, CadPoint displacement)
    {
        bool In(CadPoint g) => InFrame(g, min, max);

        // The original's points decide what moves only while the point lists agree.
        var aligned = original.Points.Count == current.Points.Count;

        if (current.Kind is EntityKind.Line or EntityKind.Polyline &&
            current.Points.Count > 0)
        {
            var edited = Geometry.Copy(current, true);
            for (var i = 0; i < edited.Points.Count; i++)
            {
                // When the point counts match, the frame test is made on the original points, so a
                // point already moved by an earlier action is still judged at its defined
                // position.
                if (In(aligned ? original.Points[i] : edited.Points[i]))
                {
                    edited.Points[i] += displacement;
                }
            }

            return edited;
        }

        if (current.Kind == EntityKind.Hatch && current.HatchLoops.Count > 0)
        {
            var edited = Geometry.Copy(current, true);
            var alignedLoops = original.HatchLoops.Count == edited.HatchLoops.Count
                && original.HatchLoops.Zip(edited.HatchLoops).All(z => z.First.Count == z.Second.Count);
            for (var l = 0; l < edited.HatchLoops.Count; l++)
            {
                for (var i = 0; i < edited.HatchLoops[l].Count; i++)
                {
                    if (In(alignedLoops ? original.HatchLoops[l][i] : edited.HatchLoops[l][i]))
                    {
                        edited.HatchLoops[l][i] += displacement;
                    }
                }
            }

            for (var i = 0; i < edited.Points.Count; i++)
            {
                if (In(aligned ? original.Points[i] : edited.Points[i]))
                {
                    edited.Points[i] += displacement;
                }
            }

            return edited;
        }

        if (current.Kind is EntityKind.Arc or EntityKind.Dimension or EntityKind.Spline or EntityKind.MLine or EntityKind.Leader)
        {
            // These follow the stretch command's own rules, with the original selecting what
            // lies inside the frame.
            var window = new CadBounds(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
            if (CadStretch.TrySelectWindow(original, window, out var target, out _) && target != null
                && CadStretch.TryBuild(target with { Source = current }, displacement, out var replacement, out _)
                && replacement.Count == 1)
            {
                return replacement[0];
            }
        }

        var anchor = original.Kind switch
        {
            EntityKind.Circle or EntityKind.Arc or EntityKind.Ellipse => original.Center,
            _ => original.Points.Count > 0 ? original.Points[0] : Geometry.Bounds(original).Center,
        };
        // Entities not handled above move whole when their anchor lies in the frame. The anchor is
        // the centre for circular kinds, otherwise the first point, otherwise the centre of the
        // bounds.
        return In(anchor) ? Geometry.TransformedCopy(current, CadMatrix3D.Translation(displacement)) : current;
    }
}
