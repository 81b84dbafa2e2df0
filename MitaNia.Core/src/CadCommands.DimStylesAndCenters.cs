/*
 * Commands for dimension inspection data, dimension variable overrides, named dimension styles,
 * reassociating dimensions, center marks and centerlines, tolerance frames, and linear or aligned
 * dimensions. Each command is an async method on CadCommandContext that prompts with the Get*
 * calls and then changes the drawing through c.Modify or c.Add. The style commands share the
 * document's DIMSTYLE variable and the current overrides, both read and cleared through
 * CadDimStyles. Center marks and centerlines store the ids of their source geometry in
 * Associations, which ReassociateCenter later uses to rebuild their points. RegisterDims56 routes
 * DIMLINEAR and DIMALIGNED to LinearDimension56.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Writes one packed inspection string to every selected dimension, or sets it to null when
    /// Remove is chosen. The string has the form shape|label|rate. For example, Angular with label
    /// A and the default rate gives "1|A|100%".
    /// </summary>
    private static async Task DimInspect(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> targets = await c.SelectRequired("Select dimensions", IsDimension);
        CadInputResult option = await c.GetKeyword("Enter option", "Add Remove", "Add");
        if (option.IsKeyword("Remove"))
        {
            c.Modify(targets, entity => { entity.DimensionInspect = null; return true; });
            return;
        }
        CadInputResult shape = await c.GetKeyword("Specify inspection shape", "Round Angular None", "Round");
        // Round is 0, Angular is 1 and None is 2. Any other result, including the default, falls
        // through to 0.
        int shapeCode = shape.IsKeyword("Angular") ? 1 : shape.IsKeyword("None") ? 2 : 0;
        CadInputResult label = await c.GetString("Enter label value (or press ENTER for none)", null, true);
        CadInputResult rate = await c.GetString("Enter inspection rate <100%>", "100%", true);
        // A cancelled label prompt gives an empty middle field. A cancelled rate prompt gives
        // 100%.
        string value = $"{shapeCode}|{(label.Ok ? label.Text : "")}|{(rate.Ok ? rate.Text : "100%")}";
        int applied = c.Modify(targets, entity => { entity.DimensionInspect = value; return true; });
        c.Message($"{applied} inspection dimension(s).");
    }

    /// <summary>
    /// Collects variable and value pairs until the user enters an empty name or C/CLEAR, then
    /// applies them to the selected dimensions and leaders. When Clear is chosen, pairs entered
    /// before it are not applied, because the clear branch returns before the merge.
    /// </summary>
    private static async Task DimOverride(CadCommandContext c)
    {
        // Case-insensitive, so entering dimtxt and then DIMTXT leaves one entry, and the later
        // value wins.
        Dictionary<string, string> overrides = new(StringComparer.OrdinalIgnoreCase);
        bool clear = false;
        while (true)
        {
            CadInputResult variable = await c.GetString("Enter dimension variable name to override or [Clear overrides]", null, true);
            string name = variable.Ok ? variable.Text.Trim() : "";
            if (name.Length == 0)
            {
                break;
            }
            if (name.Equals("C", StringComparison.OrdinalIgnoreCase) || name.Equals("CLEAR", StringComparison.OrdinalIgnoreCase))
            {
                clear = true;
                break;
            }
            await OverrideValue(c, name, overrides);
        }
        // Objects are selected only after the variable loop ends, so every pair applies to the
        // same set of objects.
        IReadOnlyList<CadEntity> targets = await c.SelectRequired("Select objects", e => e.Kind == EntityKind.Dimension || e.Kind == EntityKind.Leader);
        int applied = c.Modify(targets, entity =>
        {
            if (clear)
            {
                entity.DimensionOverrides = null;
                return true;
            }
            // Builds a new dictionary from the entity's existing overrides. Keys the entity
            // already had are kept unless an entered pair replaces them.
            Dictionary<string, string> merged = new(entity.DimensionOverrides ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            foreach ((string key, string value) in overrides)
            {
                merged[key] = value;
            }
            // An empty result is stored as null. This happens when the entity had no overrides and
            // nothing valid was entered.
            entity.DimensionOverrides = merged.Count > 0 ? merged : null;
            // Text height depends on DIMTXT and DIMSCALE, so it is recomputed with Resolve after
            // the merged overrides are stored. Resolving before the assignment would read the old
            // values.
            if (overrides.ContainsKey("DIMTXT") || overrides.ContainsKey("DIMSCALE"))
            {
                entity.Height = CadDimStyles.Resolve(c.Document, entity).TextHeight;
            }
            return true;
        });
        c.Message($"{applied} object(s) modified.");
    }

    /// <summary>
    /// Adds one pair to the caller's dictionary. An unknown name, an empty or cancelled value, or a
    /// value that TryNormalize rejects leaves the dictionary unchanged.
    /// </summary>
    private static async Task OverrideValue(CadCommandContext c, string name, Dictionary<string, string> overrides)
    {
        if (!CadDimStyles.IsStyleVariable(name))
        {
            c.Message("Unknown dimension variable: " + name.ToUpperInvariant());
            return;
        }
        // The prompt shows the variable's current value from c.Variables as the bracketed default,
        // but an empty answer stores nothing.
        CadInputResult value = await c.GetString("Enter new value for dimension variable <" + c.Variables.Get(name) + ">", null, true);
        if (!value.Ok || value.Text.Length == 0)
        {
            return;
        }
        if (!CadDimStyles.TryNormalize(name, value.Text, out string key, out string error))
        {
            c.Message(error);
            return;
        }
        // Stores the normalized text returned by TryNormalize, not the raw input.
        overrides[name] = key;
    }

    /// <summary>
    /// Prints the current style and its overrides, then runs one branch for the chosen option.
    /// Pressing Enter goes to the Restore branch, the same as the default keyword.
    /// </summary>
    private static async Task DimStyleCommand(CadCommandContext c)
    {
        CadDocument document = c.Document;
        string current = CadDimStyles.CurrentName(document);
        int overrideCount = CadDimStyles.CurrentOverrides(document).Count;
        c.Message("Current dimension style: " + current + "  Annotative: No");
        if (overrideCount > 0)
        {
            c.Message("Current dimension overrides:");
        }
        foreach ((string variable, string value) in CadDimStyles.CurrentOverrides(document))
        {
            c.Message($"  {variable,-10}{value}");
        }
        CadInputResult option = await c.GetKeyword("Enter a dimension style option", "ANnotative Save Restore STatus Variables Apply ?", "Restore");
        if (option.IsKeyword("Save"))
        {
            CadInputResult name = await c.GetString("Enter name for new dimension style or [?]", null, true);
            if (!name.Ok || name.Text.Length == 0)
            {
                return;
            }
            if (!CadBlocks.IsValidName(name.Text, out string error))
            {
                c.Message(error);
                return;
            }
            c.Touch();
            CadDimStyle style = CadDimStyles.Ensure(document, name.Text.Trim());
            _ = CadDimStyles.Find(document, current);
            // Save snapshots the effective value of every known variable, meaning the style plus
            // the current overrides, into the new style. Values equal to the table default are
            // removed, so the style keeps only its differences.
            foreach (string variable in CadDimStyles.Table.Keys)
            {
                string value = CadDimStyles.Current(document, variable);
                if (value == CadDimStyles.Table[variable].Default)
                {
                    style.Values.Remove(variable);
                }
                else
                {
                    style.Values[variable] = value;
                }
            }
            // The overrides now live in the saved style, so they are cleared before the new style
            // is made current.
            CadDimStyles.ClearOverrides(document);
            document.Variables["DIMSTYLE"] = style.Name;
            c.Message("Current dimension style: " + style.Name);
        }
        else if (option.IsKeyword("Restore") || option.Status == CadInputStatus.None)
        {
            // An empty answer means pick a dimension, and "?" lists the styles. A cancelled prompt
            // ends the command.
            CadInputResult name = await c.GetString("Enter dimension style name, [?] or <select dimension>", null, true);
            if (!name.Ok)
            {
                return;
            }
            string target = name.Text.Trim();
            if (target.Length == 0)
            {
                CadInputResult pick = await c.GetEntity("Select dimension", IsDimension, "", false, false);
                if (!pick.Ok)
                {
                    return;
                }
                // A picked dimension with no style of its own is treated as ISO-25.
                target = pick.Entity.DimensionStyle ?? "ISO-25";
            }
            if (target == "?")
            {
                foreach (string existing in CadDimStyles.Names(document))
                {
                    c.Message("  " + existing);
                }
                return;
            }
            CadDimStyle? found = CadDimStyles.Find(document, target);
            if (found is null)
            {
                c.Message("Dimension style " + target + " not found.");
                return;
            }
            c.Touch();
            // Restoring a style always discards the current overrides. ISO-25 is made current by
            // removing DIMSTYLE rather than storing its name, which matches how this method treats
            // a missing style as ISO-25.
            CadDimStyles.ClearOverrides(document);
            if (found.Name.Equals("ISO-25", StringComparison.OrdinalIgnoreCase))
            {
                document.Variables.Remove("DIMSTYLE");
            }
            else
            {
                document.Variables["DIMSTYLE"] = found.Name;
            }
            c.Message("Current dimension style: " + found.Name);
        }
        else if (option.IsKeyword("STatus"))
        {
            // Lists the effective value of every known variable in sorted key order.
            foreach (string key in CadDimStyles.Table.Keys.OrderBy(k => k))
            {
                c.Message($"{key,-12}{CadDimStyles.Current(document, key),-14}");
            }
        }
        else if (option.IsKeyword("Variables"))
        {
            CadInputResult name = await c.GetString("Enter dimension style name(s) to list or <select dimension>", null, true);
            if (!name.Ok)
            {
                return;
            }
            // A picked dimension resolves with its own overrides. A named style is shown without
            // any, because the second argument is null.
            CadDimValues values;
            if (name.Text.Trim().Length == 0)
            {
                CadInputResult pick = await c.GetEntity("Select dimension", IsDimension, "", false, false);
                if (!pick.Ok)
                {
                    return;
                }
                values = CadDimStyles.Resolve(document, pick.Entity);
            }
            else
            {
                CadDimStyle? style = CadDimStyles.Find(document, name.Text.Trim());
                if (style is null)
                {
                    c.Message("Dimension style not found.");
                    return;
                }
                values = new CadDimValues(style, null);
            }
            foreach (string key in CadDimStyles.Table.Keys.OrderBy(k => k))
            {
                c.Message($"{key,-12}{values.Text(key)}");
            }
        }
        else if (option.IsKeyword("Apply"))
        {
            IReadOnlyList<CadEntity> targets = await c.SelectRequired("Select objects", IsDimension);
            // Each entity gets its own copy of the current overrides, so later edits to one
            // entity's dictionary do not reach the others.
            Dictionary<string, string> currentOverrides = CadDimStyles.CurrentOverrides(document);
            int applied = c.Modify(targets, entity =>
            {
                // The style is left null only when the current style is ISO-25 and the document
                // defines no styles. Otherwise the current name is stored explicitly.
                entity.DimensionStyle = current.Equals("ISO-25", StringComparison.OrdinalIgnoreCase) && document.DimStyles.Count == 0 ? null : current;
                entity.DimensionOverrides = currentOverrides.Count > 0 ? new Dictionary<string, string>(currentOverrides, StringComparer.OrdinalIgnoreCase) : null;
                // Height is recomputed after the style and overrides are set, because it is
                // resolved from both.
                entity.Height = CadDimStyles.Resolve(document, entity).TextHeight;
                return true;
            });
            c.Message($"{applied} dimension(s) updated.");
        }
        else if (option.IsKeyword("?"))
        {
            c.Message("Named dimension styles:");
            foreach (string existing in CadDimStyles.Names(document))
            {
                c.Message("  " + existing);
            }
        }
        else if (option.IsKeyword("ANnotative"))
        {
            CadInputResult create = await c.GetKeyword("Create annotative dimension style", "Yes No", "Yes");
            // This option only prints a message and does not create or change any style.
            c.Message(create.IsKeyword("Yes") ? "Annotative dimension styles scale with the annotation scale (CANNOSCALE)." : "");
        }
    }

    /// <summary>
    /// Handles each selected dimension in turn. Linear ones get new extension line origins, either
    /// as typed points or from a picked line. Any other dimension is moved onto a picked arc or
    /// circle.
    /// </summary>
    private static async Task DimReassociate(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> dimensions = await c.SelectRequired("Select dimensions to reassociate", IsDimension);
        foreach (CadEntity dimension in dimensions)
        {
            if (IsLinearDimension(dimension))
            {
                // The Select keyword switches to picking a line instead of typing points.
                CadInputResult first = await c.GetPoint("Specify first extension line origin or", null, "Select object");
                if (first.IsKeyword("Select"))
                {
                    // Reassociate an extension line origin to the line picked.
                    CadInputResult line = await c.GetEntity("Select object", e => e.Kind == EntityKind.Line, "", false, true);
                    if (line.Ok)
                    {
                        c.Modify([dimension], entity =>
                        {
                            // The line's two endpoints replace the first two points, and any later
                            // points, such as the dimension line location, are kept.
                            entity.Points = [line.Entity.Points[0], line.Entity.Points[1], .. entity.Points.Skip(2)];
                            entity.Associations = [line.Entity.Id];
                            return true;
                        });
                    }
                    continue;
                }
                // The second origin is asked even if the first prompt was cancelled. Each origin
                // is replaced only when its own prompt returned a point.
                CadInputResult second = await c.GetPoint("Specify second extension line origin <next>", null, "");
                c.Modify([dimension], entity =>
                {
                    List<CadPoint> points = entity.Points.ToList();
                    // The extra point is added before points[0] and points[1] are changed, so the
                    // layout is computed from the old origins.
                    if (points.Count == 2 && CadDimension.TryLayout(entity, out CadDimensionLayout layout))
                    {
                        // The hidden point lifts the dimension line, keeping it in place.
                        points.Add(layout.SecondDimensionPoint);
                    }
                    if (first.Ok)
                    {
                        points[0] = first.Point;
                    }
                    if (second.Ok)
                    {
                        points[1] = second.Point;
                    }
                    entity.Points = points;
                    return true;
                });
                continue;
            }
            CadInputResult pick = await c.GetEntity("Select arc or circle", IsArcLike, "", true, true);
            if (!pick.Ok)
            {
                continue;
            }
            // A pick that PickedArc cannot resolve to a center and radius skips this dimension.
            if (PickedArc(pick.Entity, pick.Point) is not (CadPoint center, double radius, _, _, _))
            {
                continue;
            }
            c.Modify([dimension], entity =>
            {
                List<CadPoint> points = entity.Points.ToList();
                // The leader keeps its direction but is moved onto the new arc. With center (0,0),
                // radius 5 and an old leader pointing along +X, points become (0,0) and (5,0). For
                // a diameter dimension they become (-5,0) and (5,0).
                if (entity.DimensionMode is CadDimensionMode.Radial or CadDimensionMode.Jogged)
                {
                    CadPoint direction = Unit(points[1] - points[0]);
                    points[0] = center;
                    points[1] = center + direction * radius;
                }
                else if (entity.DimensionMode == CadDimensionMode.Diameter)
                {
                    CadPoint direction = Unit(points[1] - points[0]);
                    points[0] = center - direction * radius;
                    points[1] = center + direction * radius;
                }
                else if (entity.DimensionMode is CadDimensionMode.Angular)
                {
                    // Angular dims keep their explicit arc geometry; re-locate the center only.
                    points[0] = center;
                }
                entity.Points = points;
                // The association is replaced by the picked arc or circle for every mode,
                // including modes whose points are left unchanged.
                entity.Associations = [pick.Entity.Id];
                return true;
            });
        }
    }

    /// <summary>
    /// Builds an unsaved center-mark or centerline dimension. CENTERLAYER, CENTERLTYPE and
    /// CENTERLTSCALE override the current properties when they are set.
    /// </summary>
    private static CadEntity CenterEntity(CadCommandContext c, CadDimensionMode mode, params CadPoint[] points)
    {
        CadEntity entity = new()
        {
            Kind = EntityKind.Dimension,
            DimensionMode = mode,
            Points = [.. points],
            Height = 2.5
        };
        // Current properties are applied first, so the CENTER* variables that follow can replace
        // the layer and line type.
        c.Editor.ApplyCurrentProperties(entity);
        string layer = c.Variables.Get("CENTERLAYER");
        // The layer is used only if it is non-empty, not ".", and already exists in the document.
        // Otherwise the current layer stays.
        if (layer.Length > 0 && !layer.Equals(".", StringComparison.OrdinalIgnoreCase) && c.Document.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
        {
            entity.Layer = layer;
        }
        string lineType = c.Variables.Get("CENTERLTYPE");
        if (lineType.Length > 0 && !lineType.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            if (!LineTypeExists(c.Document, lineType))
            {
                c.Touch();
                // A missing line type is loaded into the document first. MEASUREMENT equal to 1 is
                // passed as the flag.
                LoadLineType(c.Document, lineType, c.Variables.GetInt("MEASUREMENT") == 1);
            }
            entity.LineType = lineType;
        }
        // Zero, a negative value or any other non-positive scale falls back to 1.
        entity.LineTypeScale = c.Variables.GetReal("CENTERLTSCALE") is > 0 and var scale ? scale : 1;
        return entity;
    }

    private static async Task CenterMark(CadCommandContext c)
    {
        while (true)
        {
            // The loop keeps adding marks until a pick is cancelled or fails.
            CadInputResult pick = await c.GetEntity("Select circle or arc to add center mark", IsArcLike, "", true, true);
            if (!pick.Ok)
            {
                break;
            }
            if (PickedArc(pick.Entity, pick.Point) is (CadPoint center, double radius, _, _, _))
            {
                // The second point lies one radius along +X from the center, so the mark carries
                // the radius in its geometry.
                CadEntity mark = CenterEntity(c, CadDimensionMode.CenterMark, center, center + new CadPoint(radius, 0, 0));
                mark.Associations = [pick.Entity.Id];
                c.Add(mark, false);
            }
        }
    }

    /// The two lines' middle lines, chained endpoint to endpoint.
    private static (CadPoint First, CadPoint Second) CenterLineBetween(CadEntity first, CadEntity second)
    {
        // The endpoints of the second line are paired with those of the first so that the total
        // pairing distance is smallest.
        CadPoint a = first.Points[0], b = first.Points[1];
        CadPoint c = second.Points[0], d = second.Points[1];
        // For example, (0,0)-(10,0) and (10,2)-(0,2) pair crosswise at about 20.4 against 4
        // directly, so c and d are swapped. The result is (0,1) to (10,1).
        if (Geometry.Distance(a, c) + Geometry.Distance(b, d) > Geometry.Distance(a, d) + Geometry.Distance(b, c))
        {
            (c, d) = (d, c);
        }
        return ((a + c) * 0.5, (b + d) * 0.5);
    }

    /// Moves a center mark/centerline with its associated geometry.
    private static void ReassociateCenter(CadCommandContext c, CadEntity mark)
    {
        List<Guid> associations = mark.Associations;
        if (associations is null || associations.Count == 0)
        {
            return;
        }
        // Only the first source is checked for a center mark, and only the first two for a
        // centerline. If their kinds do not match, the points stay as they were.
        List<CadEntity> source = associations.Select(c.Find).ToList();
        if (mark.DimensionMode == CadDimensionMode.CenterMark
            && source[0] is { Kind: EntityKind.Arc or EntityKind.Circle } arc)
        {
            // The absolute radius is used, so a negative radius still places the second point at
            // +X.
            mark.Points = [arc.Center, arc.Center + new CadPoint(Math.Abs(arc.Radius), 0, 0)];
        }
        else if (mark.DimensionMode == CadDimensionMode.CenterLine && source.Count >= 2
            && source[0] is { Kind: EntityKind.Line } first && source[1] is { Kind: EntityKind.Line } second)
        {
            (CadPoint a, CadPoint b) = CenterLineBetween(first, second);
            mark.Points = [a, b];
        }
    }

    private static async Task CenterLine(CadCommandContext c)
    {
        // Both picks take only lines, and the second excludes the first line's id so the same line
        // cannot be used twice.
        CadInputResult first = await c.GetEntity("Select first line", e => e.Kind == EntityKind.Line, "", false, true);
        if (!first.Ok)
        {
            return;
        }
        CadInputResult second = await c.GetEntity("Select second line", e => e.Kind == EntityKind.Line && e.Id != first.Entity.Id, "", false, true);
        if (!second.Ok)
        {
            return;
        }
        (CadPoint a, CadPoint b) = CenterLineBetween(first.Entity, second.Entity);
        // Lines whose paired midpoints coincide within 1e-9 give no centerline, and nothing is
        // added.
        if (Geometry.Distance(a, b) <= 1e-9)
        {
            c.Message("The lines do not define a centerline.");
            return;
        }
        CadEntity centerLine = CenterEntity(c, CadDimensionMode.CenterLine, a, b);
        centerLine.Associations = [first.Entity.Id, second.Entity.Id];
        c.Add(centerLine, false);
    }

    private static async Task ToleranceFrame(CadCommandContext c)
    {
        // The help text lists the GD&T codes accepted inside the frame string.
        c.Message("Feature control frame: separate boxes with %%v and rows with \\n; GD&T symbols as {\\Fgdt;j} (j position, n diameter, r concentricity, f parallelism, b perpendicularity, a angularity, c flatness, e circularity, u straightness, g cylindricity, k profile of a line, d profile of a surface, h circular runout, t total runout, i symmetry; m MMC, l LMC, s RFS, p projected tolerance).");
        CadInputResult frame = await c.GetString("Enter tolerance", "{\\Fgdt;j}%%v{\\Fgdt;n}0.1{\\Fgdt;m}%%vA%%vB%%vC", true);
        if (!frame.Ok || frame.Text.Trim().Length == 0)
        {
            return;
        }
        // The frame's text height is taken from the current effective dimension style.
        CadDimValues dim = CadDimStyles.CurrentValues(c.Document);
        CadEntity tolerance = new()
        {
            Kind = EntityKind.Text,
            TextKind = "TOLERANCE",
            Text = frame.Text,
            Height = dim.TextHeight
        };
        CadInputResult location = await c.GetPoint("Enter tolerance location", null, "", false, cursor =>
        {
            // Preview at the cursor on a copy.
            CadEntity preview = Geometry.Clone(tolerance);
            preview.Points = [cursor];
            return [preview];
        });
        if (!location.Ok)
        {
            return;
        }
        // The location is set only after a point is given. A cancelled placement adds nothing.
        tolerance.Points = [location.Point];
        c.Add(tolerance, true);
    }

    private static void RegisterDims56(CadCommandRegistry r)
    {
        r.Add("DIMLINEAR", c => LinearDimension56(c, aligned: false), "Creates a horizontal, vertical or rotated linear dimension.", true);
        r.Add("DIMALIGNED", c => LinearDimension56(c, aligned: true), "Creates a linear dimension aligned with the extension line origins.", true);
    }

    /// <summary>
    /// Gets the two origins either from two typed points or, when Enter is pressed at the first
    /// prompt, from a picked line, circle, arc or polyline. It then loops over placement and option
    /// keywords until a dimension is added or the prompt ends.
    /// </summary>
    private static async Task LinearDimension56(CadCommandContext c, bool aligned)
    {
        CadInputResult first = await c.GetPoint("Specify first extension line origin or <select object>");
        CadPoint origin1;
        CadPoint origin2;
        if (first.Ok)
        {
            origin1 = first.Point;
            // The editor's pending points are updated with the origins picked so far, and are set
            // again once both are known.
            c.Editor.ScriptPendingPoints = [origin1];
            while (true)
            {
                CadInputResult second = await c.GetPoint("Specify second extension line origin", origin1, "", false);
                if (!second.Ok)
                {
                    return;
                }
                // Coincident origins cannot be measured, so the second prompt repeats. Cancelling
                // it ends the command.
                if (Geometry.Distance(origin1, second.Point) > 1e-10)
                {
                    origin2 = second.Point;
                    break;
                }
                c.Message("The extension line origins must be distinct.");
            }
        }
        else if (first.None)
        {
            CadInputResult pick = await c.GetEntity("Select object to dimension", e => e.Kind == EntityKind.Line || e.Kind is EntityKind.Circle or EntityKind.Arc || (e.Kind == EntityKind.Polyline && e.Points.Count >= 2), "", false, true);
            if (!pick.Ok || pick.Entity is not { } entity)
            {
                return;
            }
            // An object that DimensionOrigins56 cannot resolve stops the command with an exception
            // rather than a message.
            if (!DimensionOrigins56(entity, pick.Point, out origin1, out origin2))
            {
                throw new CadCommandException("The object cannot be dimensioned.");
            }
        }
        else
        {
            return;
        }
        c.Editor.ScriptPendingPoints = [origin1, origin2];
        // A null angle means AutomaticDimensionAngle56 chooses it from each location. Aligned
        // dimensions start at 0, and Horizontal, Vertical and Rotated set the angle explicitly.
        double? angle = aligned ? 0 : null;
        string text = "";
        double textRotation = 0;
        string keywords = aligned ? "Mtext Text Angle" : "Mtext Text Angle Horizontal Vertical Rotated";
        while (true)
        {
            CadInputResult location = await c.GetPoint("Specify dimension line location or", null, keywords, false, cursor =>
            {
                CadEntity preview = CreateDimension56(cursor);
                // Locations where the layout fails show no preview.
                return CadDimension.TryLayout(preview, out _) ? [preview] : [];
            });
            if (location.Ok)
            {
                CadEntity created = CreateDimension56(location.Point);
                // The style is applied before the layout check and before Add, so both see the
                // final style values.
                CadDimStyles.Apply(c.Document, created);
                if (!CadDimension.TryLayout(created, out _))
                {
                    c.Message("The dimension needs a positive measurement; choose another orientation or other points.");
                    continue;
                }
                // If Add rejects the dimension, the location prompt repeats.
                if (!c.Add(created, true))
                {
                    continue;
                }
                c.Message("Dimension text = " + CadAnnotationGraphics.Label(c.Document, created));
                break;
            }
            // Any result that is neither a point nor a keyword, such as a cancel, ends the command
            // without adding anything.
            if (location.Status != CadInputStatus.Keyword)
            {
                break;
            }
            switch (location.Text)
            {
                case "Mtext":
                case "Text":
                    // The text is cleared for a moment so Label returns the measured value rather
                    // than the override, then it is restored. For origins (0,0) and (10,4), the
                    // probe location is (5,5,0).
                    string nominal = text;
                    text = "";
                    CadPoint horizontalLocation = new((origin1.X + origin2.X) / 2, Math.Max(origin1.Y, origin2.Y) + 1, 0);
                    string measured = CadAnnotationGraphics.Label(c.Document, CreateDimension56(horizontalLocation));
                    text = nominal;
                    if (location.Text == "Mtext" && c.Editor.TextHost is { } host)
                    {
                        CadEntity measurement = CreateDimension56(horizontalLocation);
                        CadDimValues values = CadDimStyles.Resolve(c.Document, measurement);
                        (string Text, CadMTextColumns? Columns)? edited = host.EditText56(new CadTextEditRequest56(
                            CadTextEditKind56.MText,
                            string.IsNullOrEmpty(text) ? "<>" : text,
                            values.TextHeight,
                            measurement.TextStyle ?? "Standard",
                            (origin1 + origin2) * 0.5 + new CadPoint(0, values.TextHeight * 2, 0),
                            0,
                            4,
                            0,
                            null,
                            null,
                            measured));
                        if (edited.HasValue)
                        {
                            // "<>" stands for the measured value, so an edit that leaves only "<>"
                            // is stored as empty text.
                            text = edited.Value.Text.Trim() == "<>" ? "" : edited.Value.Text;
                        }
                    }
                    else
                    {
                        CadInputResult input = await c.GetString("Enter dimension text", measured, true);
                        if (input.Ok)
                        {
                            // Entering the measured value unchanged stores empty text, so the
                            // label keeps following the measurement.
                            text = input.Text == measured ? "" : input.Text;
                        }
                    }
                    break;
                case "Angle":
                    CadInputResult dimensionAngle = await c.GetAngle("Specify angle of dimension text", null, null, "", false);
                    if (dimensionAngle.Ok)
                    {
                        textRotation = dimensionAngle.Number;
                    }
                    break;
                case "Horizontal":
                    angle = 0;
                    break;
                case "Vertical":
                    angle = Math.PI / 2;
                    break;
                case "Rotated":
                    CadInputResult rotation = await c.GetAngle("Specify angle of dimension line", null, 0, "", false);
                    if (rotation.Ok)
                    {
                        angle = rotation.Number;
                    }
                    break;
            }
        }
        return;

        // The local function reads origin1, origin2, text, textRotation and angle when it is
        // called, so every preview and the final entity reflect the options chosen so far.
        CadEntity CreateDimension56(CadPoint location) => new()
        {
            Kind = EntityKind.Dimension,
            Points = [origin1, origin2, location],
            Text = text,
            DimensionTextRotation = textRotation,
            DimensionMode = aligned ? CadDimensionMode.Aligned : CadDimensionMode.Rotated,
            DimensionAngle = angle ?? AutomaticDimensionAngle56(origin1, origin2, location)
        };
    }
}
