/*
 * Builds the property rows a CAD property panel shows for selected Vector MEP parts, and applies
 * edits made to those rows. Rows reads each entity's part record, its user record (tag, notes,
 * labels) and its calculation record, then merges each row across the selection into one value or
 * "*VARIES*". Set parses and checks an edited value against the project's lists, writes the part
 * back through Save, and for System and Size walks the joined network. Electrical parts go to
 * MepElectricalProperties, with only the shared rows handled here. Rows and Set must use the same
 * row names, because Set switches on the name string.
 */
using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

internal static class MepProperties
{
    /// <summary>
    /// Group name put on every row built here, so all of them appear together in the panel.
    /// </summary>
    public const string Category = "Vector MEP";

    /// <summary>
    /// Application name of the user record. Its entries are the marker "VMUSER1" at 0, the tag at
    /// 1, the notes at 2 and the labels at 3.
    /// </summary>
    public const string UserApp = "VECTORMEPUSER";

    /// <summary>
    /// Choices offered for the "Size locked" row.
    /// </summary>
    static readonly string[] YesNo = ["Yes", "No"];

    /// <summary>
    /// Rows shown for electrical parts next to MepElectricalProperties' own rows; Set sends these
    /// names to SetShared instead of the electrical setter.
    /// </summary>
    internal static readonly string[] Shared = ["Classification code", "Tag", "Notes", "Labels"];

    /// <summary>
    /// One text row per shared name. The values of all entities are reduced to their distinct set,
    /// so tags "A","A" give "A" and "A","B" give "*VARIES*".
    /// </summary>
    static IEnumerable<CadPropertyRow> SharedRows(CadDocument document, IReadOnlyList<CadEntity> entities)
    {
        foreach (var name in Shared)
        {
            var values = entities.Select(e => SharedValue(document, e, name)).Distinct().ToList();
            yield return new CadPropertyRow(Category, name, values.Count == 1 ? values[0] : "*VARIES*",
                CadPropertyEditor.Text, []);
        }
    }

    /// <summary>
    /// The classification comes from the part record, with "" for an entity without a part. The
    /// other names are read from the user record, and "" is returned when that record is missing or
    /// too short to hold the entry.
    /// </summary>
    static string SharedValue(CadDocument document, CadEntity entity, string name)
    {
        if (name == "Classification code")
        {
            return MepPart.Read(document, entity)?.Classification ?? "";
        }
        // Any name other than Tag or Notes falls to entry 3, the labels.
        var index = name == "Tag" ? 1 : name == "Notes" ? 2 : 3;
        var data = CadXData.Get(document, entity.Id, UserApp);
        return data is null || data.Count <= index ? "" : data[index].Item2;
    }

    /// <summary>
    /// Entities without a part are skipped. The classification is written straight into the
    /// "VECTORMEP" record, without Save's description update; the other names go through SetUser.
    /// It has no error path and returns null every time.
    /// </summary>
    static string? SetShared(CadDocument document, IReadOnlyList<CadEntity> entities, string name, string value)
    {
        foreach (var entity in entities)
        {
            var part = MepPart.Read(document, entity);
            if (part is null)
            {
                continue;
            }
            if (name == "Classification code")
            {
                part.Classification = value;
                CadXData.Set(document, entity.Id, "VECTORMEP", part.ToXData());
            }
            else
            {
                SetUser(document, entity, name, value);
            }
        }
        return null;
    }

    /// <summary>
    /// Lets other code write the Tag entry without going through the property panel.
    /// </summary>
    internal static void SetTag(CadDocument document, CadEntity entity, string value)
    {
        SetUser(document, entity, "Tag", value);
    }

    /// <summary>
    /// Reads the Tag entry through the same lookup as the shared row.
    /// </summary>
    internal static string Tag(CadDocument document, CadEntity entity)
    {
        return SharedValue(document, entity, "Tag");
    }

    /// <summary>
    /// Rebuilds the user record as four entries. A missing record, or one with fewer than 3
    /// entries, starts from the marker and two empty strings; otherwise all stored values are
    /// copied, and the list is padded up to four. Only entries 0 to 3 are written back.
    /// </summary>
    static void SetUser(CadDocument document, CadEntity entity, string name, string value)
    {
        var data = CadXData.Get(document, entity.Id, UserApp);
        List<string> values;
        if (data is null || data.Count < 3)
        {
            values = ["VMUSER1", "", ""];
        }
        else
        {
            values = [.. data.Select(r => r.Item2)];
        }
        while (values.Count < 4)
        {
            values.Add("");
        }
        // Labels are normalised: " a; ;b " is split into "a" and "b" with the empty and blank
        // pieces dropped, and stored as "a;b". Tag and Notes are stored as given.
        values[name == "Tag" ? 1 : name == "Notes" ? 2 : 3] =
            name == "Labels" ? string.Join(';', value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) : value;
        // The record is written only once one of the entries has text
        CadXData.Set(document, entity.Id, UserApp, values.Skip(1).All(v => v.Length == 0)
            ? null
            : [(1000, "VMUSER1"), (1000, values[1]), (1000, values[2]), (1000, values[3])]);
    }

    /// <summary>
    /// Returns nothing for a selection that mixes electrical and other entities, or that holds any
    /// entity without a part, so the panel shows no partial set. An empty selection also gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<CadPropertyRow> Rows(CadDocument document, IReadOnlyList<CadEntity> entities)
    {
        if (entities.Count > 0 && entities.Any(e => MepPart.Read(document, e)?.Kind == MepPartKind.Electrical))
        {
            // An all-electrical selection gets the electrical rows followed by the shared rows.
            return entities.All(e => MepPart.Read(document, e)?.Kind == MepPartKind.Electrical)
                ? [.. MepElectricalProperties.Rows(document, entities), .. SharedRows(document, entities)]
                : [];
        }
        var items = new List<Item>();
        foreach (var entity in entities)
        {
            var part = MepPart.Read(document, entity);
            if (part is null)
            {
                return [];
            }
            items.Add(new Item(entity, part));
        }
        if (items.Count == 0)
        {
            return [];
        }
        // For a single part only the part and the inserted parts touching its ends go into the
        // network, which is enough for its Connections count. Larger selections use every entity
        // in the document.
        var project = MepProject.Of(document);
        var network = MepNetwork.Of(document, entities.Count == 1 ? AroundOne(document, entities[0]) : document.Entities);
        var first = items[0].Part;
        // Whether the selection is water is decided from the first part's system alone. It filters
        // the System choices and picks the flow format.
        var water = project.System(first.System) is { } firstSystem && MepSystemTypes.IsWater(firstSystem.Type);
        var series = project.Series(first.Series);
        // No series, or a rectangular one, leaves sizes null so the Size row becomes free text.
        // Pipe series list their sizes by SizeName; round duct series list "Ø" plus the diameter,
        // so 200 becomes "Ø200".
        var sizes = series is null || series.Shape == MepSectionShape.Rectangular
            ? null
            : series.Pipe ? series.PipeSizes.Select(series.SizeName).ToList()
                : series.Sizes.Select(s => "Ø" + Format(s, "0")).ToList();
        // Size is editable only when every part is a duct or a bend, which is the same check
        // SetSize makes before resizing.
        var all = items.All(i => i.Part.Kind is MepPartKind.Duct or MepPartKind.Bend);
        // Each Def gives a row name, a test of whether the row applies to a part, a getter that
        // turns the part into display text, an editor and optional choices. The rows are shown in
        // this order.
        var defs = new List<Def>
        {
            new("Object", _ => true, i => MepObjects.TypeTitle(MepObjects.TypeCode(i.Part, project), i.Part.Name), CadPropertyEditor.ReadOnly),
            new("Cables in it", i => i.Part.Kind == MepPartKind.Conduit,
                i => MepCableRoutes.Stored(document, i.Entity) is { } c ? c.Item1.ToString(CultureInfo.InvariantCulture) : "", CadPropertyEditor.ReadOnly),
            new("Cable fill [%]", i => i.Part.Kind == MepPartKind.Conduit, i =>
                MepCableRoutes.Stored(document, i.Entity) is { } c ? Format(c.Item2, "0.#") + " of " + Format(c.Item3, "0.#") : "", CadPropertyEditor.ReadOnly),
            new("Product", i => MepProductTag.Read(document, i.Entity) is not null,
                i => MepProductTag.Read(document, i.Entity) is { } product
                    ? $"{product.Item2} · {project.Product(product.Item1)?.Name ?? "(not in the project)"} · {product.Item3}" : "",
                CadPropertyEditor.ReadOnly),
            new("System", _ => true, i => i.Part.System,
                CadPropertyEditor.Choice, project.Systems.Where(s => MepSystemTypes.IsWater(s.Type) == water).Select(s => s.Code).ToList()),
            new("System name", _ => true, i => project.System(i.Part.System)?.Name ?? "(not in the project)", CadPropertyEditor.ReadOnly),
            new("Size", _ => true, i => project.SizeText(i.Part),
                all ? sizes is null ? CadPropertyEditor.Text : CadPropertyEditor.Choice : CadPropertyEditor.ReadOnly, sizes),
            new("Series", i => i.Part.Series.Length > 0, i => i.Part.Series, CadPropertyEditor.ReadOnly),
            new("Insulation", i => i.Part.Kind is not (MepPartKind.Terminal or MepPartKind.Device),
                i => i.Part.Insulation.Length > 0 ? i.Part.Insulation : "None",
                CadPropertyEditor.Choice, ["None", ..project.Insulation.Select(s => s.Code)]),
            new("Status", _ => true, i => i.Part.Status.Length > 0 ? i.Part.Status : "None",
                CadPropertyEditor.Choice, ["None", ..project.Statuses.Select(s => s.Code)]),
            new("Installation code", _ => true, i => i.Part.InstallationCode.Length > 0 ? i.Part.InstallationCode : "None",
                CadPropertyEditor.Choice, ["None", ..project.InstallationCodes.Select(s => s.Code)]),
            new("Classification code", _ => true, i => i.Part.Classification, CadPropertyEditor.Text),
            new("Size locked", i => i.Part.Kind == MepPartKind.Duct, i => i.Part.Locked ? "Yes" : "No", CadPropertyEditor.Choice, YesNo),
            new("Design flow [m³/h]", i => i.Part.Kind == MepPartKind.Terminal && i.Part.Subtype != "Radiator",
                i => Format(i.Part.Flow, "0.###"), CadPropertyEditor.Number),
            new("Minimum flow [m³/h]", i => AirTerminal(i.Part), i => Format(i.Part.FlowMin, "0.###"), CadPropertyEditor.Number),
            new("Boost flow [m³/h]", i => AirTerminal(i.Part), i => Format(i.Part.FlowBoost, "0.###"), CadPropertyEditor.Number),
            new("Heat output [W]", i => i.Part.Subtype == "Radiator", i => HeatOutput(i.Part) is { } w ? Format(w, "0") : "", CadPropertyEditor.Number),
            new("Name", i => i.Part.Kind is MepPartKind.Device or MepPartKind.Component, i => i.Part.Name, CadPropertyEditor.Text),
            new("Length", i => i.Part.Kind == MepPartKind.Duct,
                i => i.Part.Connectors.Count != 2 ? "" : Format((i.Part.Ends(i.Entity).Last().Point - i.Part.Ends(i.Entity).First().Point).Length3D, "0"),
                CadPropertyEditor.ReadOnly),
            new("Axis height", _ => true, i => Height(project, i) is { } h ? Format(h.Height, "0") : "", CadPropertyEditor.ReadOnly),
            new("Slope [%]", i => i.Part.Kind == MepPartKind.Duct && i.Part.Connectors.Count == 2 && project.System(i.Part.System) is { } system && MepSystemTypes.IsWater(system.Type),
                i => Slope(i.Part.Ends(i.Entity).First().Point, i.Part.Ends(i.Entity).Last().Point) is { } s ? Format(s, "0.##") : "vertical",
                CadPropertyEditor.ReadOnly),
            new("Storey", _ => true, i => Height(project, i)?.Storey ?? "", CadPropertyEditor.ReadOnly),
            new("Connections", _ => true, i => $"{network.Joints.Count(j => j.Item1.Owner == i.Entity || j.Item2.Owner == i.Entity)} of {i.Part.Connectors.Count} joined",
                CadPropertyEditor.ReadOnly),
            new("Calculated flow [m³/h]", _ => true, i => Calc(i, 1) is { } f
                ? Format(double.Parse(f, System.Globalization.CultureInfo.InvariantCulture), water ? "0.###" : "0") : "— (VMCALC)", CadPropertyEditor.ReadOnly),
            new("Velocity [m/s]", _ => true, i => Calc(i, 2) is { } v ? Format(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), "0.00") : "—",
                CadPropertyEditor.ReadOnly),
            new("Calculated flow min / boost [m³/h]", i => Dynamic(i) is not null,
                i => Dynamic(i) is { } d ? Format(d.Low, "0") + " / " + Format(d.Boost, "0") : "", CadPropertyEditor.ReadOnly),
            new("Velocity at boost [m/s]", i => Dynamic(i) is not null,
                i => Dynamic(i) is { } d ? Format(d.Velocity, "0.00") : "", CadPropertyEditor.ReadOnly),
            new("Throttling [Pa]", i => i.Part.Kind is MepPartKind.Terminal or MepPartKind.Component && CalcDetail(i, 9) is not null,
                i => CalcDetail(i, 9) is { } s ? Format(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture), "0.0") : "", CadPropertyEditor.ReadOnly),
            new("Pressure drop from", i => i.Part.Kind is MepPartKind.Terminal or MepPartKind.Component && CalcDetail(i, 10) is not null,
                i => CalcDetail(i, 10) is { Length: > 0 } source ? "product " + source : "project defaults", CadPropertyEditor.ReadOnly),
            new("Pressure drop [Pa]", _ => true, i => Calc(i, 3) is { } p ? Format(double.Parse(p, System.Globalization.CultureInfo.InvariantCulture), "0.0") : "—",
                CadPropertyEditor.ReadOnly),
            new("Total pressure [Pa]", _ => true, i => Calc(i, 4) is { } t ? Format(double.Parse(t, System.Globalization.CultureInfo.InvariantCulture), "0.0") : "—",
                CadPropertyEditor.ReadOnly),
            new("Recommended size", i => i.Part.Kind == MepPartKind.Duct, i => Calc(i, 5) is { } r && r.Length > 0 ? RecommendedText(project, i.Part, r) : "—",
                CadPropertyEditor.ReadOnly),
            new("Tag", _ => true, i => User(i, 1), CadPropertyEditor.Text),
            new("Notes", _ => true, i => User(i, 2), CadPropertyEditor.Text),
            new("Labels", _ => true, i => User(i, 3), CadPropertyEditor.Text)
        };
        var rows = new List<CadPropertyRow>();
        // A row is kept only when its test holds for every selected part, so a duct-only row
        // disappears as soon as a terminal is in the selection.
        foreach (var row in defs.Where(d => items.All(d.AppliesTo)))
        {
            // Identical texts merge into one shown value; any difference shows "*VARIES*". Rows
            // without choices get an empty array.
            var values = items.Select(row.Get).Distinct().ToList();
            rows.Add(new CadPropertyRow(Category, row.Name, values.Count == 1 ? values[0] : "*VARIES*",
                row.Editor, row.Choices ?? Array.Empty<string>()));
        }
        return rows;

        // Reads the calculation record, which must hold at least 6 entries, under any version
        // marker. The rows read entry 1 as flow, 2 as velocity, 3 as pressure drop, 4 as total
        // pressure and 5 as the recommended size.
        string? Calc(Item i, int index)
        {
            var calc = CadXData.Get(document, i.Entity.Id, "VECTORMEPCALC");
            return calc is null || calc.Count < 6 ? null : calc[index].Item2;
        }

        // Only a "VMCALC3" record with at least 11 entries has entry 9 (throttling) and entry 10
        // (the product the pressure drop came from, empty for project defaults).
        string? CalcDetail(Item i, int index)
        {
            var calc = CadXData.Get(document, i.Entity.Id, "VECTORMEPCALC");
            return calc is null || calc.Count < 11 || calc[0].Item2 != "VMCALC3" ? null : calc[index].Item2;
        }

        // The flows at minimum and boost, when they differ from the design flow
        (double Low, double Boost, double Velocity)? Dynamic(Item i)
        {
            // Needs a "VMCALC2" or "VMCALC3" record with at least 9 entries: entry 6 is the
            // minimum flow, entry 7 the boost flow and entry 8 the velocity at boost. With a
            // design flow of 100, a low of 100 and a boost of 100 it returns null; with a boost of
            // 150 it returns (100, 150, velocity).
            var calc = CadXData.Get(document, i.Entity.Id, "VECTORMEPCALC");
            if (calc is null || calc.Count < 9 || calc[0].Item2 is not ("VMCALC2" or "VMCALC3"))
            {
                return null;
            }
            double Value(int k) => double.Parse(calc[k].Item2, CultureInfo.InvariantCulture);
            var flow = Value(1);
            var low = Value(6);
            var boost = Value(7);
            return Math.Abs(low - flow) < 1e-06 && Math.Abs(boost - flow) < 1e-06 ? null : (low, boost, Value(8));
        }

        // Same lookup as SharedValue, but by entry number, for the Tag, Notes and Labels rows.
        string User(Item i, int index)
        {
            var data = CadXData.Get(document, i.Entity.Id, UserApp);
            return data is null || data.Count <= index ? "" : data[index].Item2;
        }
    }

    // The part and the inserted parts whose ends meet its ends
    static IEnumerable<CadEntity> AroundOne(CadDocument document, CadEntity entity)
    {
        // The part itself is always yielded first. An entity without a part yields nothing more.
        yield return entity;
        if (MepPart.Read(document, entity) is not { } part)
        {
            yield break;
        }
        // Another part counts as adjacent when it is a block reference and one of its ends lies
        // within 0.5 drawing units of one of this part's ends, measured in 3D.
        var ends = part.Ends(entity).Select(e => e.Point).ToList();
        foreach (var other in document.Entities)
        {
            if (other != entity && CadBlocks.IsReference(other) &&
                MepPart.Read(document, other) is { } p && p.Ends(other).Any(e => ends.Any(point => (point - e.Point).Length3D <= 0.5)))
            {
                yield return other;
            }
        }
    }

    // The storey at the duct's height and the height over the storey level
    static (double Height, string Storey)? Height(MepProject project, Item item)
    {
        // Parts without ends get no height, and the Axis height and Storey rows then show "".
        var ends = item.Part.Ends(item.Entity).ToList();
        if (ends.Count == 0)
        {
            return null;
        }
        // The axis height is the mean Z of the ends. With ends at 3200 and 3400, the mean is 3300;
        // on a storey at elevation 3000 the row shows 300.
        var height = ends.Average(e => e.Point.Z);
        // When no storey contains the height, the project's default storey is used.
        var storey = project.StoreyAt(height) ?? project.Storey;
        return (height - storey.Elevation, storey.Name);
    }

    /// <summary>
    /// Radiators count as terminals but carry a heat output instead of air flows.
    /// </summary>
    static bool AirTerminal(MepPart part) => part.Kind == MepPartKind.Terminal && part.Subtype != "Radiator";

    /// <summary>
    /// Takes the wattage from the part name by keeping only digits and dots, so "Radiator 1200 W"
    /// gives 1200. A name without digits leaves an empty string that fails to parse, and the row
    /// shows "".
    /// </summary>
    static double? HeatOutput(MepPart part)
    {
        var digits = new string([.. part.Name.Where(ch => char.IsDigit(ch) || ch == '.')]);
        return double.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var watts) ? watts : null;
    }

    /// <summary>
    /// A stored "Ø250" is turned into a round section of 250 on a part built by Like and shown
    /// through SizeText, so it reads like the Size row. Any other stored text is shown as it is.
    /// </summary>
    static string RecommendedText(MepProject project, MepPart part, string stored) =>
        stored.StartsWith('Ø') && double.TryParse(stored[1..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? project.SizeText(part.Like(part.Kind).WithSection(MepSection.Round(d)))
            : stored;

    /// <summary>
    /// Returns null on success, otherwise the message to show. If any selected part is electrical,
    /// the shared names go to SetShared and every other name goes to the electrical setter.
    /// </summary>
    public static string? Set(CadCommandContext c, IReadOnlyList<CadEntity> entities, string name, string value)
    {
        var document = c.Document;
        if (entities.Any(e => MepPart.Read(document, e)?.Kind == MepPartKind.Electrical))
        {
            return Shared.Contains(name)
                ? SetShared(document, entities, name, value)
                : MepElectricalProperties.Set(c, entities, name, value);
        }
        // Unlike Rows, entities without a part are dropped here, and the edit applies to the parts
        // that remain.
        var items = new List<Item>();
        foreach (var entity in entities)
        {
            var part = MepPart.Read(document, entity);
            if (part is not null)
            {
                items.Add(new Item(entity, part));
            }
        }
        if (items.Count == 0)
        {
            return "No Vector MEP part is selected.";
        }
        var project = MepProject.Of(document);
        // Trimmed once here, so every case below, including the user entries, sees the value
        // without outer spaces.
        value = value.Trim();
        switch (name)
        {
            case "System":
                return SetSystem(c, project, items, value);
            case "Size":
                return SetSize(c, project, items, value);
            case "Insulation":
                // "None" in any case clears the insulation. Other codes are matched ignoring case,
                // but the project's spelling is the one stored.
                var code = value.Equals("None", StringComparison.OrdinalIgnoreCase) ? "" : value;
                // The code is checked before the loop, so an unknown code changes no part at all.
                if (code.Length > 0 && !project.Insulation.Any(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
                {
                    return "No insulation " + value + " in the project.";
                }
                foreach (var item in items)
                {
                    item.Part.Insulation = project.Insulation.FirstOrDefault(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Code ?? "";
                    Save(document, item, project);
                    MepObjects.Reshape(document, item.Entity, item.Part);
                }
                return null;
            case "Size locked":
                foreach (var item in items)
                {
                    // Any value other than "Yes", in any case, unlocks the size.
                    item.Part.Locked = value.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                    Save(document, item, project);
                }
                return null;
            case "Status":
            case "Installation code":
                var codes = name == "Status" ? project.Statuses : project.InstallationCodes;
                // "?" marks a code that is not in the list; "None" clears the value to "".
                var found = value.Equals("None", StringComparison.OrdinalIgnoreCase) ? "" :
                    codes.FirstOrDefault(s => s.Code.Equals(value, StringComparison.OrdinalIgnoreCase))?.Code ?? "?";
                if (found == "?")
                {
                    return $"No {name.ToLowerInvariant()} {value} in the project.";
                }
                foreach (var item in items)
                {
                    if (name == "Status")
                    {
                        item.Part.Status = found;
                    }
                    else
                    {
                        item.Part.InstallationCode = found;
                    }
                    Save(document, item, project);
                }
                return null;
            case "Classification code":
                foreach (var item in items)
                {
                    item.Part.Classification = value;
                    Save(document, item, project);
                }
                return null;
            case "Design flow [m³/h]":
                // Zero, negative and unparsable flows are refused.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var flow) || flow <= 0)
                {
                    return "Requires a flow above 0.";
                }
                // Every part is checked before any is written. With a minimum of 50 and a boost of
                // 200, a design flow of 300 is refused; a boost of 0 is never compared.
                if (items.FirstOrDefault(i => i.Part.FlowMin > flow || i.Part.FlowBoost > 0 && i.Part.FlowBoost < flow) is { } clash)
                {
                    return $"The design flow lies between the minimum ({clash.Part.FlowMin.ToString("0.###", CultureInfo.InvariantCulture)}) and the boost flow ({clash.Part.FlowBoost.ToString("0.###", CultureInfo.InvariantCulture)}).";
                }
                foreach (var item in items)
                {
                    item.Part.Flow = flow;
                    Save(document, item, project);
                }
                return null;
            case "Boost flow [m³/h]":
            case "Minimum flow [m³/h]":
                // 0 is a constant flow, above it the flow runs between the two
                var minimum = name.StartsWith("Minimum", StringComparison.Ordinal);
                // A negative or unparsable bound is refused before any part is written.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var bound) || bound < 0)
                {
                    return "Requires a flow of 0 (constant flow) or more.";
                }
                // With a design flow of 100, a minimum of 120 or a boost of 80 is refused. A bound
                // of 0 passes the check on every part.
                if (items.FirstOrDefault(i => bound > 0 && (minimum ? bound > i.Part.Flow : bound < i.Part.Flow)) is { } out1)
                {
                    return (minimum ? "The minimum flow is at most" : "The boost flow is at least") + " the design flow (" + out1.Part.Flow.ToString("0.###", CultureInfo.InvariantCulture) + ").";
                }
                foreach (var item in items)
                {
                    if (minimum)
                    {
                        item.Part.FlowMin = bound;
                    }
                    else
                    {
                        item.Part.FlowBoost = bound;
                    }
                    Save(document, item, project);
                }
                return null;
            case "Heat output [W]":
                // Zero, negative and unparsable heat outputs are refused.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var watts) || watts <= 0)
                {
                    return "Requires a heat output above 0.";
                }
                foreach (var item in items)
                {
                    // The flow follows the pair's temperatures, and so does the wattage in the name
                    if (project.System(item.Part.System) is not { } feed || project.System(feed.Pair) is not { } ret ||
                        Math.Abs(feed.Temperature - ret.Temperature) < 0.1)
                    {
                        return "The system " + item.Part.System + " has no paired return of another temperature.";
                    }
                    // The water density is taken at the mean of the feed and return temperatures.
                    var mean = (feed.Temperature + ret.Temperature) / 2;
                    // Flow = watts / (density × specific heat × temperature difference), times
                    // 3600 to turn a per-second flow into the per-hour flow the row shows.
                    item.Part.Flow = watts / (MepWater.Density(mean) * MepWater.SpecificHeat * Math.Abs(feed.Temperature - ret.Temperature)) * 3600;
                    // The wattage is written into the name, which is where HeatOutput reads it
                    // back from.
                    item.Part.Name = "Radiator " + watts.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " W";
                    Save(document, item, project);
                }
                return null;
            case "Name":
                if (value.Length == 0)
                {
                    return "Requires a name.";
                }
                foreach (var item in items)
                {
                    item.Part.Name = value;
                    Save(document, item, project);
                }
                return null;
            // User entries take the trimmed text as it is; Labels are normalised in SetUser.
            case "Labels":
            case "Tag":
            case "Notes":
                foreach (var item in items)
                {
                    SetUser(document, item.Entity, name, value);
                }
                return null;
            default:
                // Every read-only row and every unknown name ends here.
                return name + " is read-only.";
        }
    }

    /// <summary>
    /// Writes the part record, then refreshes the native description only when it still starts with
    /// "Vector MEP ", so a description set by hand is left alone.
    /// </summary>
    static void Save(CadDocument document, Item item, MepProject project)
    {
        CadXData.Set(document, item.Entity.Id, "VECTORMEP", item.Part.ToXData());
        var native = item.Entity.Native;
        if (native is not null && native.Description.StartsWith("Vector MEP ", StringComparison.Ordinal))
        {
            native.Description = MepObjects.Describe(item.Part, project);
        }
    }

    // The selected parts and the parts joined to them on the same system move to the new system together
    static string? SetSystem(CadCommandContext c, MepProject project, List<Item> items, string code)
    {
        // An unknown system code stops the edit before anything is traversed or changed.
        var target = project.System(code);
        if (target is null)
        {
            return "No system " + code + " in the project.";
        }
        // Joints are taken from the current space, not from the selection.
        var network = MepNetwork.Of(c.Document, c.Space);
        var moved = new HashSet<CadEntity>();
        // Each queued part carries the system it is leaving. The walk crosses only joints whose
        // first side is on that system, so neighbours on other systems stay where they are.
        var queue = new Queue<(CadEntity Entity, string From)>();
        foreach (var item in items)
        {
            queue.Enqueue((item.Entity, item.Part.System));
        }
        var parts = new List<(CadEntity Entity, string From)>();
        while (queue.Count > 0)
        {
            var (entity, from) = queue.Dequeue();
            // The moved set keeps each part from being handled twice, which ends the walk on
            // looped networks and on parts selected more than once.
            if (!moved.Add(entity))
            {
                continue;
            }
            parts.Add((entity, from));
            foreach (var (a, b) in network.Joints)
            {
                if (a.System.Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    if (a.Owner == entity)
                    {
                        queue.Enqueue((b.Owner, from));
                    }
                    else if (b.Owner == entity)
                    {
                        queue.Enqueue((a.Owner, from));
                    }
                }
            }
        }
        // The water or air check covers every collected part before any change, so a refused move
        // leaves the whole network untouched.
        if (parts.Any(x => MepPart.Read(c.Document, x.Entity) is { } p && project.System(p.System) is { } system &&
            MepSystemTypes.IsWater(system.Type) != MepSystemTypes.IsWater(target.Type)))
        {
            return target.Code + " is a " + (MepSystemTypes.IsWater(target.Type) ? "water" : "air") + " system: ductwork and piping do not mix.";
        }
        foreach (var (entity, from) in parts)
        {
            var part = MepPart.Read(c.Document, entity);
            if (part is null)
            {
                continue;
            }
            // A part on another system, reached across a joint, keeps its own system, and only its
            // connectors on the old system are retargeted below.
            var own = part.System.Equals(from, StringComparison.OrdinalIgnoreCase);
            if (own)
            {
                part.System = target.Code;
                entity.Layer = MepSystems.EnsureLayer(c.Document, project, target, part);
            }
            // Connectors are copied out and written back by index, which is how the changed system
            // is stored in the list.
            for (var i = 0; i < part.Connectors.Count; i++)
            {
                var connector = part.Connectors[i];
                if (connector.System.Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    connector.System = target.Code;
                    part.Connectors[i] = connector;
                }
            }
            CadXData.Set(c.Document, entity.Id, "VECTORMEP", part.ToXData());
            var native = entity.Native;
            if (native is not null && native.Description.StartsWith("Vector MEP ", StringComparison.Ordinal))
            {
                // Describe gets no project here, where Save passes the project.
                native.Description = MepObjects.Describe(part, null);
            }
            if (own)
            {
                // Only parts whose own system changed are reshaped.
                MepObjects.Reshape(c.Document, entity, part);
            }
        }
        c.Message($"Vector MEP: {parts.Count} part(s) moved to system {target.Code}.");
        return null;
    }

    static string? SetSize(CadCommandContext c, MepProject project, List<Item> items, string value)
    {
        // Fittings and terminals are refused so they follow the resized runs instead of being
        // resized on their own.
        if (items.Any(i => i.Part.Kind is not (MepPartKind.Duct or MepPartKind.Bend)))
        {
            return "Only ducts, pipes and bends take a new size; the fittings and terminals follow them.";
        }
        // The series and the shape the text is parsed against both come from the first selected
        // part.
        var series = project.Series(items[0].Part.Series);
        if (ParseSize(value, items[0].Part, series) is not { } section)
        {
            return series?.Pipe == true
                ? "Requires a DN of the series (DN20)."
                : "Requires a diameter (Ø200) or width × height (600×300).";
        }
        // A round duct series accepts only its listed diameters, within 0.01; Ø210 in a series of
        // 200 and 250 is refused.
        if (series is not null && !series.Pipe && !section.Rectangular && !series.Sizes.Any(s => Math.Abs(s - section.Diameter) < 0.01))
        {
            return $"Ø{section.Diameter:0} is not a size of {series.Code}.";
        }
        // A chain is resized once, even when several of the selected parts lie on it.
        var done = new HashSet<CadEntity>();
        var runs = 0;
        var reducers = 0;
        foreach (var item in items)
        {
            if (done.Contains(item.Entity))
            {
                continue;
            }
            var part = MepPart.Read(c.Document, item.Entity);
            if (part is null || !c.Space.Contains(item.Entity))
            {
                continue;
            }
            // Partners are rebuilt for each chain because an earlier resize may already have
            // changed the network.
            var partners = MepCommands.Partners(MepNetwork.Of(c.Document, c.Space), false);
            var chain = MepCommands.ChainOf(partners, item.Entity, part);
            foreach (var (entity, _) in chain.Parts)
            {
                done.Add(entity);
            }
            // A chain whose first part already has the new section is skipped and not counted.
            if (MepCommands.SameSection(chain.Parts[0].Item2.Section, section))
            {
                continue;
            }
            var error = MepCommands.ResizeRun(c, project, partners, chain, section, out var added, false, null, 0, 0);
            if (error is not null)
            {
                return error;
            }
            runs++;
            // Reducers reported by ResizeRun are summed for the closing message.
            reducers += added;
        }
        c.Message($"Vector MEP: {runs} run(s) resized to {section.Text}{(reducers > 0 ? $", {reducers} reducer(s) added" : "")}.");
        return null;
    }

    // A DN or outer diameter of a pipe series, else a diameter or a width × height like the part's own shape
    internal static MepSection? ParseSize(string text, MepPart like, MepDuctSeries? series)
    {
        // Spaces are removed first, so "600 × 300" reads as "600×300".
        text = text.Trim().Replace(" ", "");
        if (series?.Pipe == true)
        {
            // For pipe series "DN20" gives 20, and a text like "25×2.3" gives 25, the part before
            // the ×.
            if (!double.TryParse(text.StartsWith("DN", StringComparison.OrdinalIgnoreCase) ? text[2..] : text.Split('×', 'x', 'X')[0],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var dn))
            {
                return null;
            }
            // The number is looked up as a DN first; if that fails and the text had × or x, it is
            // matched against the outer diameters within 0.01. The result is a round section of
            // that outer diameter.
            var size = series.PipeSize(dn) ??
                (text.Contains('×') || text.Contains('x') ? series.PipeSizes.FirstOrDefault(s => Math.Abs(s.Outer - dn) < 0.01) : null);
            return size is null ? null : MepSection.Round(size.Outer);
        }
        // Width × height is accepted only for a rectangular part and a diameter only for a round
        // one, so a size edit never changes the section shape.
        var parts = text.Split('×', 'x', 'X');
        if (parts.Length == 2 &&
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) &&
            width > 0 && height > 0)
        {
            return like.Section.Rectangular ? MepSection.Rect(width, height) : null;
        }
        // A leading Ø or ø is dropped, so "Ø200" and "200" both give a round 200.
        return double.TryParse(text.TrimStart('Ø', 'ø'), NumberStyles.Float, CultureInfo.InvariantCulture, out var diameter) &&
            diameter > 0 && !like.Section.Rectangular
            ? MepSection.Round(diameter)
            : null;
    }

    /// <summary>
    /// Uses the invariant culture so values always show a dot, like 1.5 rather than 1,5, whatever
    /// the user's locale.
    /// </summary>
    internal static string Format(double value, string format = "0.##") =>
        value.ToString(format, CultureInfo.InvariantCulture);

    // The slope in percent between two points, none for a (nearly) vertical run
    internal static double? Slope(CadPoint a, CadPoint b)
    {
        // Only the horizontal run counts. From (0,0,0) to (1000,0,10) the slope is 10 / 1000 × 100
        // = 1 %. Runs shorter than 1 unit give null, which the Slope row shows as "vertical".
        var run = new CadPoint(b.X - a.X, b.Y - a.Y, 0).Length;
        return run < 1 ? null : Math.Abs(b.Z - a.Z) / run * 100;
    }

    /// <summary>
    /// Pairs an entity with the part read from it once, so the row getters do not read it again.
    /// </summary>
    private sealed record Item(CadEntity Entity, MepPart Part);

    /// <summary>
    /// Choices are left null for rows without a list; Rows turns that into an empty array.
    /// </summary>
    private sealed record Def(string Name, Func<Item, bool> AppliesTo, Func<Item, string> Get, CadPropertyEditor Editor,
        IReadOnlyList<string>? Choices = null);
}
