/*
 * Handles the zoom-window and zoom-factor input that ends in VIEWZOOM UI commands, external
 * references attached as blocks, binding of xref-dependent symbols and the geometric constraint
 * commands. An xref is attached as a block by AttachXrefBlock56. DependentSymbols56 lists names of
 * the form "xref|symbol" that BindDependentSymbol56 can copy into the host as "xref$0$symbol".
 * Each GC* command collects references through PickConstraintRef and stores one constraint with
 * CadGeometricConstraints.Add. It then calls ApplyGeometricConstraints, which solves and writes
 * the corrected entities back.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task ZoomWindow(CadCommandContext c, CadPoint first)
    {
        // The preview is a closed four-vertex polyline from the first corner to the cursor, so the
        // rubber band stays an axis-aligned rectangle whichever way the cursor moves.
        var opposite = await c.GetPoint("Specify opposite corner", first, boxPreview: p =>
        [
            new CadEntity
            {
                Kind = EntityKind.Polyline,
                Closed = true,
                Points =
                [
                    first,
                    new CadPoint(p.X, first.Y),
                    p,
                    new CadPoint(first.X, p.Y)
                ]
            }
        ]);
        // A cancelled pick ends the command quietly, with no message.
        if (!opposite.Ok) return;
        // Only corners equal on both axes (within 1e-12) are rejected; a window with the same X
        // but a different Y still passes on to VIEWZOOM.
        if (Math.Abs(opposite.Point.X - first.X) < 1e-12 &&
            Math.Abs(opposite.Point.Y - first.Y) < 1e-12)
        {
            c.Message("The window corners must differ.");
            return;
        }
        // Min and Max sort the corners so the command always gets the lower-left corner, then the
        // upper-right: first (10,5) and opposite (2,8) give "2 5 10 8". Invariant formatting with
        // R keeps a culture-independent decimal point and round-trips each double.
        c.Ui(FormattableString.Invariant(
            $"VIEWZOOM WINDOW {Math.Min(first.X, opposite.Point.X):R} {Math.Min(first.Y, opposite.Point.Y):R} {Math.Max(first.X, opposite.Point.X):R} {Math.Max(first.Y, opposite.Point.Y):R}"));
    }

    private static void ApplyZoomFactor(CadCommandContext c, string text)
    {
        // Text that is neither a positive finite number nor one with an X/XP suffix ends here with
        // the prompt message.
        if (!TryZoomFactor(text, out var factor, out var relative))
        {
            c.Message("Requires a scale factor, a point or an option keyword.");
            return;
        }
        // Relative factors such as "2x" are passed straight to the UI, which scales the current
        // view.
        if (relative)
        {
            c.Ui(FormattableString.Invariant($"VIEWZOOM FACTOR {factor:R}"));
            return;
        }
        // An absolute factor is measured against the drawing limits: LIMMIN (0,0), LIMMAX (12,9)
        // and factor 2 give a view height of 9 / 2 = 4.5.
        var minimum = c.Variables.GetPoint("LIMMIN");
        var maximum = c.Variables.GetPoint("LIMMAX");
        // The 1e-9 floor keeps the height from being zero when both limits share the same Y.
        var height = Math.Max(Math.Abs(maximum.Y - minimum.Y), 1e-9) / factor;
        c.Ui(FormattableString.Invariant($"VIEWZOOM HEIGHT {height:R}"));
    }

    // "2x", "0.5xp"; a trailing x or xp marks a relative factor
    internal static bool TryZoomFactor(string text, out double factor, out bool relative)
    {
        // Trimming and upper-casing let "2x", " 2X " and "0.5xp" all match the suffix checks.
        text = text.Trim().ToUpperInvariant();
        // Both the XP and the X suffix give the same relative result; only the number of
        // characters stripped differs ("0.5XP" becomes "0.5", "2X" becomes "2").
        relative = text.EndsWith("XP", StringComparison.Ordinal) || text.EndsWith('X');
        if (relative)
            text = text.EndsWith("XP", StringComparison.Ordinal)
                ? text[..^2]
                : text[..^1];
        // Float style accepts forms such as "1e3". Zero, negatives, NaN, infinity, and a bare "X"
        // (which leaves an empty string) all return false.
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out factor)
               && factor > 0 && double.IsFinite(factor);
    }

    // External reference: a block referring to a drawing file
    public static CadBlock AttachXrefBlock56(CadDocument document, string path, bool overlay,
        CadXrefPathType56 pathType, ICadFileHost files, string? hostFolder, List<string> messages)
    {
        // When the file cannot be found, a message is added and null is returned behind null!, so
        // callers have to test the result even though the type is not nullable.
        var source = CadXrefs.FindFile(path, hostFolder);
        if (source == null)
        {
            messages.Add("File not found: " + path);
            return null!;
        }
        // The block name starts as the file name without its extension.
        var name = Path.GetFileNameWithoutExtension(source);
        var block = CadBlocks.Find(document, name);
        // If the name is taken by an ordinary block, or by an xref whose path resolves to a
        // different file (case-insensitive compare), a unique name is built from the name plus
        // "_". An xref of the same file keeps the name.
        if (block is { XrefPath: null } || (block is { XrefPath: not null } && !string.Equals(
                CadXrefs.FindFile(block.XrefPath, hostFolder), source, StringComparison.OrdinalIgnoreCase)))
            name = CadBlocks.UniqueName(document, name + "_");
        // After the rename check, finding an xref block under the final name means the same file
        // is already attached, so that block is returned and nothing new is added.
        block = CadBlocks.Find(document, name);
        if (block is { XrefPath: not null })
            return block;
        // Relative paths need a known host folder on the same root as the file. NoPath stores the
        // file name only, and every other case stores the full resolved path.
        var stored = pathType switch
        {
            CadXrefPathType56.Relative when hostFolder != null && string.Equals(
                Path.GetPathRoot(hostFolder), Path.GetPathRoot(source),
                StringComparison.OrdinalIgnoreCase) => Path.GetRelativePath(hostFolder, source),
            CadXrefPathType56.NoPath => Path.GetFileName(source),
            _ => source
        };
        // A Relative request that fell through to the full path is detected by the stored path
        // equal to the source, and the user is told.
        if (pathType == CadXrefPathType56.Relative && stored == source)
            messages.Add("A relative path needs a saved host drawing on the same drive; the full path is kept.");
        // The block is added to the document before Resolve runs, so resolution works on a block
        // that is already listed.
        block = new CadBlock { Name = name, XrefPath = stored, XrefOverlay = overlay };
        document.Blocks.Add(block);
        CadXrefs.Resolve(document, block, files, hostFolder, messages);
        messages.Add("Attach Xref \"" + name + "\": " + source);
        return block;
    }

    // Binds one dependent symbol from an xref as an own name "reference$0$symbol"
    public static bool BindDependentSymbol56(CadDocument document, CadXbindType56 type, string name)
    {
        // A missing '|' (-1) or one at index 0 leaves no reference name, so the call returns false
        // at once.
        var separator = name.IndexOf('|');
        if (separator <= 0) return false;
        // For "Site|Walls" the bound name is "Site$0$Walls" and the bare symbol is "Walls".
        var boundName = name[..separator] + "$0$" + name[(separator + 1)..];
        var symbol = name[(separator + 1)..];
        switch (type)
        {
            case CadXbindType56.Layer:
                // Layers are looked up by the full "xref|symbol" name, while the dim style, text
                // style and line type cases look up only the bare symbol.
                var layer = document.Layers.FirstOrDefault(l =>
                    l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (layer != null && !document.Layers.Any(l =>
                        l.Name.Equals(boundName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The clone only gets a new name, so every other layer setting is carried over
                    // from the xref layer.
                    var bound = layer.Clone();
                    bound.Name = boundName;
                    document.Layers.Add(bound);
                    return true;
                }
                break;
            case CadXbindType56.Block:
                // The part before '|' names the xref block. Its parts are searched for a nested
                // definition whose name equals the symbol, and the first match is used.
                var reference = CadBlocks.Find(document, name[..separator]);
                if (reference != null)
                {
                    var definition = reference.Definition.Parts
                        .Select(p => p.Native?.Definition)
                        .FirstOrDefault(d => d != null && d.Name.Equals(symbol, StringComparison.OrdinalIgnoreCase));
                    if (definition != null && CadBlocks.Find(document, boundName) == null)
                    {
                        // The new block gets copies of every part made with Geometry.Copy, so
                        // editing it does not change the xref's definition, and it is flagged
                        // Modified.
                        document.Blocks.Add(new CadBlock
                        {
                            Name = boundName,
                            Modified = true,
                            Definition = new CadNativeDefinition
                            {
                                Name = boundName,
                                Parts = definition.Parts.Select(p => Geometry.Copy(p)).ToList()
                            }
                        });
                        return true;
                    }
                }
                break;
            case CadXbindType56.DimStyle:
                var dimStyle = CadDimStyles.Find(document, symbol);
                if (dimStyle != null && CadDimStyles.Find(document, boundName) == null)
                {
                    var bound = dimStyle.Clone();
                    bound.Name = boundName;
                    document.DimStyles.Add(bound);
                    return true;
                }
                break;
            case CadXbindType56.TextStyle:
                var textStyle = FindTextStyle(document, symbol);
                if (textStyle != null && FindTextStyle(document, boundName) == null)
                {
                    var bound = textStyle.Clone();
                    bound.Name = boundName;
                    document.TextStyles.Add(bound);
                    return true;
                }
                break;
            case CadXbindType56.LineType:
                var lineType = FindLineType(document, symbol);
                if (lineType != null && FindLineType(document, boundName) == null)
                {
                    var bound = lineType.Clone();
                    bound.Name = boundName;
                    document.LineTypes.Add(bound);
                    return true;
                }
                break;
        }
        // False covers a source symbol that is not found, a bound name that already exists, or a
        // type not handled above.
        return false;
    }

    // Symbols an entity from an attached xref uses that do not exist in the host yet
    public static List<(CadXbindType56 Type, string Name)> DependentSymbols56(CadDocument document, CadBlock xref)
    {
        // Every name returned carries the xref name and '|' in front, the form
        // BindDependentSymbol56 splits again.
        var prefix = xref.Name + "|";
        var result = new List<(CadXbindType56, string)>();
        var parts = xref.Definition.Parts;
        // Nested block names are taken from the block references among the xref's parts. Empty
        // names and names starting with '*' are skipped, and duplicates are dropped
        // case-insensitively; they are not checked against the host.
        foreach (var block in parts.Where(CadBlocks.IsReference).Select(p => p.Native.Definition.Name)
                     .Where(n => n.Length > 0 && !n.StartsWith('*')).Distinct(StringComparer.OrdinalIgnoreCase))
            result.Add((CadXbindType56.Block, prefix + block));
        // A dimension style used by the xref is listed only when the host has a style with the
        // bare name, since binding clones that host style.
        foreach (var style in parts.Where(p => p.Kind == EntityKind.Dimension &&
                                               !string.IsNullOrEmpty(p.DimensionStyle))
                     .Select(p => p.DimensionStyle!).Distinct(StringComparer.OrdinalIgnoreCase))
            if (CadDimStyles.Find(document, style) != null)
                result.Add((CadXbindType56.DimStyle, prefix + style));
        // Layers come from the host's own layer table: every layer whose name starts with the
        // prefix is listed under its full name.
        foreach (var layer in document.Layers.Where(l => l.Name.StartsWith(prefix,
                     StringComparison.OrdinalIgnoreCase)))
            result.Add((CadXbindType56.Layer, layer.Name));
        // Line types skip BYLAYER and BYBLOCK and are listed only when the host already defines
        // the bare name.
        foreach (var line in parts.Select(p => p.LineType).OfType<string>().Where(n => n.Length > 0 &&
                 !n.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) &&
                 !n.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            if (FindLineType(document, line) != null)
                result.Add((CadXbindType56.LineType, prefix + line));
        foreach (var text in parts.Where(p => p.Kind == EntityKind.Text && !string.IsNullOrEmpty(p.TextStyle))
                     .Select(p => p.TextStyle!).Distinct(StringComparer.OrdinalIgnoreCase))
            if (FindTextStyle(document, text) != null)
                result.Add((CadXbindType56.TextStyle, prefix + text));
        // Results are grouped by kind: blocks, dim styles, layers, line types, then text styles.
        return result;
    }

    // Parameterised geometry

    private static void RegisterGeometricConstraints(CadCommandRegistry r)
    {
        // GEOMCONSTRAINT and CONSTRAINTBAR both open the same "Automatic" mode.
        r.Add("GEOMCONSTRAINT", c => c.GeometricConstraint("Automatic"));
        foreach (var type in CadGeometricConstraints.Types)
        {
            // Each lambda captures its own type name, so "Parallel" registers GCPARALLEL calling
            // AddGeometricConstraint with "Parallel".
            var local = type;
            r.Add("GC" + local.ToUpperInvariant(), c => AddGeometricConstraint(c, local));
        }

        r.Add("AUTOCONSTRAIN", AutoConstrain);
        r.Add("DELCONSTRAINT", async c =>
        {
            var selection = await c.SelectRequired("Select objects to remove all constraints from");
            var chosen = selection.Select(e => e.Id).ToHashSet();
            var removed = 0;
            // Touch is called before any constraint variable or entity is removed.
            c.Touch();
            // Constraints live as document variables under their Key, and any constraint that
            // references at least one selected entity is dropped. ToList takes the list before
            // Variables is changed.
            foreach (var constraint in CadGeometricConstraints.All(c.Document)
                         .Where(k => k.Refs.Any(x => chosen.Contains(x.Id))).ToList())
            {
                c.Document.Variables.Remove(constraint.Key);
                removed++;
            }
            // Constraint entities also go when they are selected themselves or are associated with
            // any selected entity; the count that Remove returns is added to the total.
            var constraintEntities = c.Document.Entities.Where(e => CadConstraints.IsConstraint(e) &&
                     (chosen.Contains(e.Id) || (e.Associations?.Any(chosen.Contains) ?? false))).ToList();
            removed += c.Remove(constraintEntities);
            c.Message($"{removed} constraint(s) removed.");
        });
        r.Add("CONSTRAINTBAR", c => c.GeometricConstraint("Automatic"));
        AddVariableCommand(r, "CONSTRAINTINFER", "Enter new value for CONSTRAINTINFER");
        AddVariableCommand(r, "CONSTRAINTNAMEFORMAT", "Enter new value for CONSTRAINTNAMEFORMAT");
        r.Add("CONSTRAINTSETTINGS", c => c.GeometricConstraint("Settings"));
        r.Alias("CSETTINGS", "CONSTRAINTSETTINGS");
        r.Add("-PARAMETERS", c => c.GeometricConstraint("OpenParameters"));
        r.Alias("PARAMETERS", "-PARAMETERS");
        r.Alias("PAR", "-PARAMETERS");
        r.Add("PARAMETERSCLOSE", c => c.Message("Parameters Manager closed."));
    }

    private static async Task<CadGeometricConstraints.Ref?> PickConstraintRef(CadCommandContext c,
        string prompt, bool point, Func<CadEntity, bool>? filter = null)
    {
        // In point mode the pick snaps to the nearest vertex, and the reference keeps that
        // vertex's pointer as its index.
        if (point)
        {
            var picked = await c.GetPoint(prompt);
            if (!picked.Ok) return null;
            var nearest = NearestVertex(c, picked.Point);
            if (nearest == null)
            {
                c.Message("No point found.");
                return null;
            }
            return new CadGeometricConstraints.Ref(nearest.Value.Entity.Id, nearest.Value.Pointer);
        }
        var entity = await c.GetEntity(prompt, filter);
        if (!entity.Ok) return null;
        // In object mode the index is the nearest segment (to c.LastPoint) for linear entities, -1
        // for round ones and 0 otherwise; Fix uses -2 for a whole object.
        var index = CadGeometricConstraints.IsLinear(entity.Entity)
            ? CadGeometricConstraints.NearestSegment(entity.Entity, c.LastPoint)
            : CadGeometricConstraints.IsRound(entity.Entity) ? -1 : 0;
        return new CadGeometricConstraints.Ref(entity.Entity.Id, index);
    }

    // AutoCAD-style GC* commands: select objects, add one constraint, solve right away
    private static async Task AddGeometricConstraint(this CadCommandContext c, string type)
    {
        var refs = new List<CadGeometricConstraints.Ref>();
        switch (type)
        {
            case "Horizontal":
            case "Vertical":
            {
                var option = await c.GetPoint("Select an object or", null, "2Points");
                // The keyword is tested before Ok, so a "2Points" answer is handled before a
                // failed point would end the command.
                if (option.IsKeyword("2Points"))
                {
                    var first = await PickConstraintRef(c, "Select first point", true);
                    if (first is not { } a) return;
                    var second = await PickConstraintRef(c, "Select second point", true);
                    if (second is not { } b) return;
                    refs.AddRange([a, b]);
                    break;
                }
                if (!option.Ok) return;
                // The pick takes the closest editable linear entity within the pick tolerance,
                // which is floored at 1e-9 so a zero tolerance still allows an exact hit.
                var segment = c.Document.Entities.Where(e => CadGeometricConstraints.IsLinear(e) && c.IsEditable(e))
                    .Select(e => (Entity: e, Distance: Geometry.HitDistance(e, option.Point)))
                    .Where(x => x.Distance <= Math.Max(c.Editor.PickTolerance, 1e-9))
                    .OrderBy(x => x.Distance).Select(x => x.Entity).FirstOrDefault();
                if (segment == null)
                {
                    c.Message("Select a line or polyline segment.");
                    return;
                }
                refs.Add(new CadGeometricConstraints.Ref(segment.Id,
                    CadGeometricConstraints.NearestSegment(segment, option.Point)));
                break;
            }
            case "Parallel":
            case "Perpendicular":
            case "Collinear":
            {
                var first = await PickConstraintRef(c, "Select first object", false,
                    CadGeometricConstraints.IsLinear);
                if (first is not { } a) return;
                // The second filter excludes the first entity's Id, so two different objects are
                // needed. The point-based cases below do not exclude this, so two vertices of one
                // entity are allowed.
                var second = await PickConstraintRef(c, "Select second object", false,
                    e => !e.Id.Equals(first.Value.Id) && CadGeometricConstraints.IsLinear(e));
                if (second is not { } b) return;
                refs.AddRange([a, b]);
                break;
            }
            case "Coincident":
            case "Smooth":
            {
                var first = await PickConstraintRef(c, "Select first point", true);
                if (first is not { } a) return;
                var second = await PickConstraintRef(c, "Select second point", true);
                if (second is not { } b) return;
                refs.AddRange([a, b]);
                break;
            }
            case "Concentric":
            {
                var first = await PickConstraintRef(c, "Select first circle, arc or ellipse", false,
                    CadGeometricConstraints.IsRound);
                if (first is not { } a) return;
                var second = await PickConstraintRef(c, "Select second circle, arc or ellipse", false,
                    e => !e.Id.Equals(first.Value.Id) && CadGeometricConstraints.IsRound(e));
                if (second is not { } b) return;
                refs.AddRange([a, b]);
                break;
            }
            case "Equal":
            case "Tangent":
            {
                var first = await PickConstraintRef(c, "Select first object", false,
                    e => CadGeometricConstraints.IsLinear(e) || CadGeometricConstraints.IsRound(e));
                if (first is not { } a) return;
                var second = await PickConstraintRef(c, "Select second object", false,
                    e => !e.Id.Equals(first.Value.Id) &&
                         (CadGeometricConstraints.IsLinear(e) || CadGeometricConstraints.IsRound(e)));
                if (second is not { } b) return;
                refs.AddRange([a, b]);
                break;
            }
            case "Fix":
            {
                // "Object" fixes a whole entity with index -2. A point fixes its nearest vertex,
                // and finding none ends the command without a message.
                var option = await c.GetPoint("Select point or", null, "Object");
                if (option.IsKeyword("Object"))
                {
                    var entity = await c.GetEntity("Select object");
                    if (!entity.Ok) return;
                    refs.Add(new CadGeometricConstraints.Ref(entity.Entity.Id, -2));
                    break;
                }
                if (!option.Ok) return;
                var vertex = NearestVertex(c, option.Point);
                if (vertex == null) return;
                refs.Add(new CadGeometricConstraints.Ref(vertex.Value.Entity.Id, vertex.Value.Pointer));
                break;
            }
            case "Symmetric":
            {
                var first = await PickConstraintRef(c, "Select first point", true);
                if (first is not { } a) return;
                var second = await PickConstraintRef(c, "Select second point", true);
                if (second is not { } b) return;
                var axis = await PickConstraintRef(c, "Select symmetry line", false,
                    CadGeometricConstraints.IsLinear);
                if (axis is not { } m) return;
                // Symmetric references are stored in the order first point, second point, then the
                // symmetry line.
                refs.AddRange([a, b, m]);
                break;
            }
            default:
                // An unknown type returns before Touch, so the document is left unchanged.
                return;
        }
        if (refs.Count == 0) return;
        // Touch, Add and the solve run in this order, so the new constraint takes effect on the
        // geometry at once.
        c.Touch();
        CadGeometricConstraints.Add(c.Document, type, refs);
        ApplyGeometricConstraints(c);
    }

    // Applies the current geometric constraints to the (moved) document and writes the corrected
    // geometry back into the entities
    internal static int ApplyGeometricConstraints(CadCommandContext c, IReadOnlyCollection<Guid>? moved = null)
    {
        // Solve gives pairs of entity Id and replacement; moved is passed on unchanged, null
        // included.
        var solved = CadGeometricConstraints.Solve(c.Document, moved);
        var changed = 0;
        // Only entities still found whose Replace succeeds are counted, and the count is returned
        // to the caller.
        foreach (var (id, replacement) in solved)
            if (c.Find(id) is { } entity && c.Replace(entity, replacement))
                changed++;
        return changed;
    }
}
