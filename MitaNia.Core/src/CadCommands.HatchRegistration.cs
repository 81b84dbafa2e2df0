/*
 * Registers the hatch family of commands, their aliases and their editing options, then supplies
 * the prompt and settings helpers they share. HATCHEDIT and -HATCHEDIT find one hatch through
 * PickHatch and pass it to HatchEdit, which asks for a single option and applies it through
 * c.Modify, c.AddRange or c.Exchange. CurrentHatch turns the HP* and GF* system variables into a
 * HatchSettings object. HatchOriginFor then places the pattern origin, either from those settings
 * or from the bounding box of the hatch loops.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterHatch(CadCommandRegistry r)
    {
        // The dialog-based HATCH and GRADIENT commands are registered before the command-line
        // variants and aliases below.
        RegisterHatch47(r);
        r.Add("-HATCH", MinusHatch);
        r.Alias("-BHATCH", "-HATCH");
        r.Add("-GRADIENT", async c =>
        {
            // A name without the GR_ prefix is overwritten with GR_LINEAR, so the command always
            // starts from a gradient. The new HPNAME value is not restored afterwards.
            if (!c.Variables.Get("HPNAME").StartsWith("GR_", StringComparison.OrdinalIgnoreCase)) c.Variables.Set("HPNAME", "GR_LINEAR");
            await MinusHatch(c);
        });
        // The dash form goes straight to the command-line options and never offers the dialog.
        r.Add("-HATCHEDIT", async c => { if (await PickHatch(c) is { } h) await HatchEdit(c, h); });
        r.Add("HATCHEDIT", async c =>
        {
            if (await PickHatch(c) is not { } h) return;
            // The command-line options are used when no dialog handler is set or when the handler
            // returns false.
            if (c.Editor.HatchEditDialog?.Invoke(h) == true) return;
            await HatchEdit(c, h);
        });
        r.Alias("HE", "HATCHEDIT");
        r.Add("-BOUNDARY", c => BoundaryPick56(c, true, false, true, null));
        r.Alias("BOUNDARY", "-BOUNDARY");
        r.Alias("BPOLY", "-BOUNDARY");
        r.Add("HATCHGENERATEBOUNDARY", async c =>
        {
            // Each loop of each selected hatch becomes its own closed polyline that keeps the
            // hatch's layer and color. Two hatches with three loops each give six polylines.
            IReadOnlyList<CadEntity> hatches = await c.SelectRequired("Select hatch objects", entity => entity.Kind == EntityKind.Hatch);
            var polylines = hatches.SelectMany(h => h.HatchLoops.Select(loop => new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = [.. loop], Layer = h.Layer, Color = h.Color })).ToList();
            // The message reports the count that AddRange returns, not the number of polylines
            // built.
            int created = c.AddRange(polylines, false);
            c.Message($"{created} boundary polyline(s) created.");
        });
        r.Add("HATCHSETBOUNDARY", HatchSetBoundary);
        r.Add("HATCHSETORIGIN", HatchSetOrigin);
    }

    /// <summary>
    /// Any answer other than the Yes keyword, including a cancel, returns false. The current value
    /// only sets which keyword is the default.
    /// </summary>
    private static async Task<bool> YesNo(CadCommandContext c, string prompt, bool current = false) =>
        (await c.GetKeyword(prompt, "Yes No", current ? "Yes" : "No")).IsKeyword("Yes");

    /// <summary>
    /// Returns null to mean "leave unchanged". That covers empty input, input equal to the fallback
    /// text and input that cannot be parsed as a color. Returns "." unchanged. Otherwise returns
    /// the parsed color passed through ColorVariable.
    /// </summary>
    private static async Task<string?> HatchColor(CadCommandContext c, string prompt, string keywords, string fallback)
    {
        var result = await c.GetString($"{prompt} [{keywords}]", fallback);
        string text = result.Text.Trim();
        if (text.Length == 0 || text == fallback) return null;
        if (text == ".") return ".";
        // T or TRUECOLOR asks again for the color as red, green and blue.
        if (text.Equals("T", StringComparison.OrdinalIgnoreCase) || text.Equals("TRUECOLOR", StringComparison.OrdinalIgnoreCase))
            text = (await c.GetString("Red, Green, Blue")).Text;
        if (!CadColorText.TryParse(text, out string value)) { c.Message("Invalid color."); return null; }
        return ColorVariable(value);
    }

    private static async Task<CadEntity?> PickHatch(CadCommandContext c)
    {
        // A preselected hatch is used only if exactly one editable hatch is selected. In that case
        // the selection is cleared. With none or with two or more, the user is prompted instead.
        List<CadEntity> selected = c.Editor.Selection.Count == 0 ? [] : c.Space.Where(entity => c.Editor.Selection.Contains(entity.Id) && entity.Kind == EntityKind.Hatch && c.IsEditable(entity)).ToList();
        if (selected.Count == 1) { c.Editor.Selection.Clear(); return selected[0]; }
        var result = await c.GetEntity("Select hatch object", entity => entity.Kind == EntityKind.Hatch);
        return result.Ok ? result.Entity : null;
    }

    private static async Task HatchEdit(CadCommandContext c, CadEntity hatch)
    {
        string[] keywords = ["DIsassociate", "Style", "Properties", "DRaw order", "ADd boundaries", "Remove boundaries", "recreate Boundary", "ASsociate", "separate Hatches", "hatch COlor", "LAyer", "Transparency"];
        var option = await c.Request(new() { Kind = CadInputKind.Keyword, Prompt = "Enter hatch option", Keywords = keywords, Default = "Properties" });
        // A cancel, or any input that is not a keyword, ends the edit without changes.
        if (option.Status != CadInputStatus.Keyword) return;
        // Each case label must match the keyword text in the array exactly, because option.Text is
        // compared as given.
        switch (option.Text)
        {
            case "DIsassociate":
                // A null HatchAreas marks a hatch that is not associative. Disassociating clears
                // only that data and keeps the loops.
                if (hatch.HatchAreas == null) { c.Message("The hatch is not associative."); break; }
                c.Modify([hatch], entity => { entity.HatchAreas = null; return true; });
                break;
            case "Properties":
                var settings = new HatchSettings();
                // A missing pattern starts the dialog at SOLID, and a scale of zero or below
                // starts it at 1.
                settings.Pattern = hatch.HatchPattern ?? "SOLID"; settings.Scale = hatch.HatchScale <= 0 ? 1 : hatch.HatchScale; settings.Angle = hatch.HatchAngle; settings.Double = hatch.HatchDouble;
                settings.Gradient = hatch.GradientName; settings.Color2 = hatch.GradientColor2; settings.GradientAngle = hatch.GradientAngle; settings.Shifted = hatch.GradientShifted;
                // When HatchProperties returns false, the hatch is left as it was.
                if (!await HatchProperties(c, settings, false)) break;
                c.Modify([hatch], entity =>
                {
                    entity.GradientName = settings.Gradient;
                    entity.GradientColor2 = settings.Color2;
                    entity.GradientAngle = settings.GradientAngle;
                    entity.GradientShifted = settings.Shifted;
                    entity.HatchPattern = settings.Pattern;
                    entity.HatchScale = settings.Scale;
                    entity.HatchAngle = settings.Angle;
                    entity.HatchDouble = settings.Double;
                    return true;
                });
                break;
            case "Style":
                // Style codes are 0 for Normal, 2 for Ignore and any other value for Outer.
                string current = hatch.HatchStyle switch { 0 => "Normal", 2 => "Ignore", _ => "Outer" };
                var styleChoice = await c.GetKeyword("Enter hatch style", "Ignore Outer Normal", current);
                // Any answer other than Normal or Ignore, including a cancel, stores 1 (Outer).
                int styleValue = styleChoice.IsKeyword("Normal") ? 0 : styleChoice.IsKeyword("Ignore") ? 2 : 1;
                c.Modify([hatch], entity => { entity.HatchStyle = styleValue; return true; });
                break;
            case "recreate Boundary":
                await c.GetKeyword("Enter type of boundary object", "Region Polyline", "Polyline");
                bool reassociate = await YesNo(c, "Reassociate hatch with new boundary?", false);
                // These polylines copy only the loop points. Unlike HATCHGENERATEBOUNDARY, they do
                // not take the hatch's layer or color.
                var polylines = hatch.HatchLoops.Select(loop => new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = [.. loop] }).ToList();
                if (c.AddRange(polylines, true) == 0 || !reassociate) break;
                // Each new polyline becomes a separate associative area that refers only to its
                // own Id.
                c.Modify([hatch], entity => { entity.HatchAreas = polylines.Select(p => new CadHatchArea { Objects = [p.Id] }).ToList(); return true; });
                break;
            case "ADd boundaries":
            case "ASsociate":
                var session = new HatchSession(c);
                var style = CurrentHatch(c);
                // Island detection follows the edited hatch's own style rather than the HP
                // variables.
                style.Style = hatch.HatchStyle;
                for (;;)
                {
                    var prompt = await c.GetPoint("Specify internal point or", null, "Select objects", true);
                    // Each picked point is handed to the session. A failed pick only shows a
                    // message and the loop continues.
                    if (prompt.Ok) { if (!session.Pick(prompt.Point, style)) c.Message("Valid hatch boundary not found."); }
                    else if (prompt.IsKeyword("Select"))
                    {
                        var selection = await c.GetSelection("Select objects", entity => entity.Kind != EntityKind.Hatch, false, true);
                        session.Select(selection.Objects);
                    }
                    else
                    {
                        // Any other input, a cancel included, ends picking. Whatever the session
                        // has collected so far is still applied.
                        break;
                    }
                }
                var areas = session.Areas(style);
                if (areas.Count == 0) break;
                // ASsociate replaces all loops and areas. ADd boundaries appends to them.
                bool replace = option.Text == "ASsociate";
                c.Modify([hatch], entity =>
                {
                    var loops = areas.SelectMany(area => area.Loops).ToList();
                    // An area with no seeds gives one CadHatchArea listing its distinct object
                    // Ids. An area with three seeds gives three CadHatchAreas that share the same
                    // Id list.
                    var hatches = areas.SelectMany(area => area.Seeds.Count == 0 ? new List<CadHatchArea> { new() { Objects = area.Objects.Select(o => o.Id).Distinct().ToList() } } : area.Seeds.Select(seed => new CadHatchArea { Seed = seed, Objects = area.Objects.Select(o => o.Id).Distinct().ToList() })).ToList();
                    entity.HatchLoops = replace ? loops : [.. entity.HatchLoops, .. loops];
                    // When appending to a hatch that is not associative, HatchAreas stays null, so
                    // only the loops are added.
                    entity.HatchAreas = replace ? hatches : entity.HatchAreas != null ? [.. entity.HatchAreas, .. hatches] : null;
                    return true;
                });
                break;
            case "Remove boundaries":
                if (hatch.HatchAreas == null)
                {
                    var pickBoundary = await c.GetPoint("Pick a point inside the boundary to remove", null);
                    if (!pickBoundary.Ok) break;
                    c.Modify([hatch], entity => { entity.HatchAreas = null; return true; });
                    break;
                }
                var selectionResult = await c.GetSelection("Select Objects", c.IsEditable, false, true);
                var removed = selectionResult.Objects.Select(entity => entity.Id).ToHashSet();
                if (removed.Count == 0) break;
                // Every area that refers to any removed object is dropped. For example, with areas
                // {1,2} and {3}, removing object 2 leaves only {3}. The objects still referenced
                // are then found in c.Space, keyed by Id with the first match kept. That
                // dictionary is passed to FollowBoundary as both of its boundary arguments.
                c.Modify([hatch], entity => { if (removed.Count > 0 && entity.HatchAreas != null) { entity.HatchAreas = entity.HatchAreas.Where(area => !area.Objects.Any(id => removed.Contains(id))).ToList(); var boundary = c.Space.Where(o => entity.HatchAreas.Any(area => area.Objects.Contains(o.Id))).GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First()); FollowBoundary(entity, boundary, boundary); } return removed.Count > 0; });
                break;
            case "separate Hatches":
                // Loops with a signed area of zero are ignored. At least two loops with non-zero
                // area are needed to split the hatch.
                var areasToSeparate = hatch.HatchLoops.Where(loop => CadRegions.SignedArea(loop) != 0).ToList();
                if (areasToSeparate.Count < 2) { c.Message("The hatch has a single area."); break; }
                // Each copy keeps only its own loop and is not associative. Its pattern is rebuilt
                // using the unit setting from Metric(c).
                var separate = areasToSeparate.Select(loop => Geometry.Copy(hatch, false, e => { e.HatchLoops = [[.. loop]]; e.HatchAreas = null; CadHatchPatterns.Rebuild(e, Metric(c)); })).ToList();
                // The original hatch is exchanged for the copies.
                c.Exchange([hatch], separate);
                c.Message($"{separate.Count} hatch objects created.");
                break;
            case "hatch COlor":
                string? color = await HatchColor(c, "Enter new color for hatch", "Truecolor/COlorbook", CadColorText.Describe(hatch.Color));
                // A null or "." answer keeps the hatch's current color.
                if (color is not null and not "." && CadColorText.TryParse(color, out string parsed)) c.Modify([hatch], entity => { entity.Color = parsed; return true; });
                // The background color is asked for only when the hatch has a pattern name.
                if (hatch.HatchPattern == null) break;
                string? background = await HatchColor(c, "Enter new background color", "Truecolor/COlorbook/.", hatch.HatchBackground ?? "None");
                if (background is null) break;
                // The hatch is looked up again by Id here rather than through the earlier
                // reference. A "." clears the background. A value that cannot be parsed keeps the
                // current background.
                c.Modify([c.Find(hatch.Id)], entity => { entity.HatchBackground = background == "." ? null : CadColorText.TryParse(background, out string value) ? value : entity.HatchBackground; return true; });
                break;
            case "LAyer":
                var layerName = await c.GetString("Enter layer name", hatch.Layer);
                // An unknown layer name ends the option silently. When a match is found, the
                // layer's own stored name is written to the hatch.
                var target = CadLayers.Find(c.Document, layerName.Text);
                if (target == null) break;
                c.Modify([hatch], entity => { entity.Layer = target.Name; return true; });
                break;
            case "Transparency":
                // The default is the current transparency raised to at least 0. ByLayer (-1) and
                // ByBlock (-2) are therefore offered as 0.
                var value = await c.GetInteger("Enter transparency value (0-90)", Math.Max(hatch.Transparency ?? 0, 0), min: 0, max: 90);
                if (!value.Ok) break;
                c.Modify([hatch], entity => { entity.Transparency = value.Integer; return true; });
                break;
            case "DRaw order":
                var drawOrder = await c.GetKeyword("Enter draw order", "Front Back Above Under", "Back");
                // Front and Above bring the hatch to the front. Under, Back and a cancel all send
                // it to the back.
                Reorder(c, [hatch], drawOrder.IsKeyword("Front") || drawOrder.IsKeyword("Above") ? Order.Front : Order.Back);
                break;
        }
    }

    private static void RegisterHatch47(CadCommandRegistry r)
    {
        // HATCH and its aliases call Hatch47 with false, and GRADIENT calls it with true.
        r.Add("HATCH", c => Hatch47(c, false), "Fills an enclosed area or selected objects with a hatch pattern, solid fill or gradient fill.");
        r.Alias("BHATCH", "HATCH");
        r.Alias("BH", "HATCH");
        r.Add("GRADIENT", c => Hatch47(c, true), "Fills an enclosed area or selected objects with a gradient fill.");
    }
    private static CadCommands.HatchSettings CurrentHatch(CadCommandContext c)
    {
        var v = c.Variables;
        var s = new CadCommands.HatchSettings
        {
            Scale = v.GetReal("HPSCALE"),
            Angle = v.GetReal("HPANG"),
            Double = v.GetFlag("HPDOUBLE"),
            Style = v.GetFlag("HPISLANDDETECTIONMODE") ? Math.Clamp(v.GetInt("HPISLANDDETECTION"), 0, 2) : 2,
            Associative = v.GetFlag("HPASSOC"),
            Separate = v.GetFlag("HPSEPARATE"),
            Annotative = v.GetFlag("HPANNOTATIVE"),
            OriginMode = v.GetInt("HPORIGINMODE"),
            Origin = v.GetPoint("HPORIGIN"),
            DrawOrder = v.GetInt("HPDRAWORDER"),
            GapTolerance = v.GetReal("HPGAPTOL"),
            Retain = v.GetFlag("HPBOUNDRETAIN"),
            GradientAngle = v.GetReal("GFANG"),
            Shifted = v.GetFlag("GFSHIFT")
        };
        // The pattern name is trimmed and upper-cased, so every comparison below works on the
        // uppercase form.
        string name = v.Get("HPNAME").Trim().ToUpperInvariant();
        if (name.StartsWith("GR_", StringComparison.Ordinal))
        {
            // An unknown gradient name falls back to GR_LINEAR. The fill pattern is SOLID.
            s.Gradient = GradientNames.Contains(name) ? name : "GR_LINEAR";
            s.Pattern = "SOLID";
            s.Color = CadColorText.TryParse(v.Get("GFCLR1"), out string a) ? a : null;
            // When GFCLRSTATE is set, there is no second color. Otherwise GFCLR2 is parsed and
            // converted with CadColorText.ToEntity.
            s.Color2 = v.GetFlag("GFCLRSTATE") ? null : CadColorText.TryParse(v.Get("GFCLR2"), out string b) ? CadColorText.ToEntity(b) : null;
        }
        else if (name == "_USER")
        {
            s.Pattern = "LINE";
            // A _USER pattern becomes LINE with a scale taken from HPSPACE. For example, in
            // imperial units an HPSPACE of 0.25 gives 0.25 / 0.125 = 2.
            s.Scale = v.GetReal("HPSPACE") / (Metric(c) ? 3.175 : 0.125);
        }
        else s.Pattern = name is "" or "." || !CadHatchPatterns.Exists(name) ? "ANSI31" : name;
        // An HPLAYER value that matches no layer leaves Layer null.
        string layer = v.Get("HPLAYER").Trim(); s.Layer = layer is "" or "." ? null : CadLayers.Find(c.Document, layer)?.Name;
        // HPCOLOR is used only for pattern fills. For gradients, the first color has already been
        // taken from GFCLR1.
        string color = v.Get("HPCOLOR").Trim(); if (s.Gradient == null) s.Color = color is "" or "." ? null : CadColorText.TryParse(color, out string parsedColor) ? parsedColor : null;
        string alpha = v.Get("HPTRANSPARENCY").Trim();
        // HPTRANSPARENCY falls back to CETRANSPARENCY when it is empty, "." or USE CURRENT.
        if (alpha is "" or "." || alpha.Equals("USE CURRENT", StringComparison.OrdinalIgnoreCase)) alpha = v.Get("CETRANSPARENCY").Trim();
        // BYLAYER maps to -1 and BYBLOCK to -2. An integer is clamped to 0–90, so 120 becomes 90.
        // Anything else gives null.
        s.Transparency = alpha.ToUpperInvariant() is "" or "." or "USE CURRENT" ? null : alpha.ToUpperInvariant() == "BYLAYER" ? -1 : alpha.ToUpperInvariant() == "BYBLOCK" ? -2 : int.TryParse(alpha, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedAlpha) ? Math.Clamp(parsedAlpha, 0, 90) : null;
        string background = v.Get("HPBACKGROUNDCOLOR").Trim();
        // Empty, "." and NONE give no background. A parsed value of BYLAYER or BYBLOCK is also
        // rejected, because a background needs a concrete color.
        s.Background = background is "" or "." || background.Equals("NONE", StringComparison.OrdinalIgnoreCase) ? null : CadColorText.TryParse(background, out string parsedBackground) && parsedBackground is not ("BYLAYER" or "BYBLOCK") ? parsedBackground : null;
        return s;
    }

    private static CadPoint HatchOriginFor(CadCommands.HatchSettings s, IReadOnlyList<List<CadPoint>> loops)
    {
        // Origin mode 0, or an empty loop list, uses the stored origin, or a default point when no
        // origin is stored. Each loop must hold at least one point, because Min and Max throw on
        // an empty sequence.
        if (s.OriginMode == 0 || loops.Count == 0) return s.Origin ?? new();
        double minX = loops.Min(l => l.Min(p => p.X)), minY = loops.Min(l => l.Min(p => p.Y)), maxX = loops.Max(l => l.Max(p => p.X)), maxY = loops.Max(l => l.Max(p => p.Y));
        // Modes 1–4 pick the lower-left, lower-right, upper-right and upper-left corners of the
        // bounding box of all loop points. Any other mode picks the center. A box from (0,0) to
        // (10,4) with mode 5 gives (5,2,0).
        return s.OriginMode switch { 1 => new(minX, minY, 0), 2 => new(maxX, minY, 0), 3 => new(maxX, maxY, 0), 4 => new(minX, maxY, 0), _ => new((minX + maxX) / 2, (minY + maxY) / 2, 0) };
    }
}
