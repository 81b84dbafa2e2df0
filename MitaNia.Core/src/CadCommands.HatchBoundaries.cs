/*
 * Builds hatch entities from boundary areas, derives boundary loops from selected objects, runs
 * the interactive hatch command, copies an existing hatch's settings into system variables, and
 * recomputes associative hatch loops after their boundary objects change. SelectionLoops turns
 * objects into loops, SelectionAreas groups those loops under their outermost enclosing loop, and
 * BuildHatches turns each group of areas into an entity. Hatch47 drives a HatchSession, and dialog
 * results reach HatchOption through HatchDialogAction. The session is committed at the end, and
 * also on cancel unless the editor discards pending drawing. FollowBoundary writes new loops and
 * areas back only after a copy passes validation.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static List<CadEntity> BuildHatches(CadCommandContext c, IReadOnlyList<HatchArea> areas, HatchSettings s)
    {
        // With Separate, each area becomes its own hatch. Otherwise all areas merge into a single
        // hatch, and an empty area list yields no groups at all.
        List<HatchArea[]> groups = s.Separate ? [.. areas.Select(area => new[] { area })] : areas.Count == 0 ? [] : [areas.ToArray()];
        List<CadEntity> hatches = [];
        foreach (HatchArea[] group in groups)
        {
            List<List<CadPoint>> loops = [.. group.SelectMany(area => area.Loops)];
            // A group whose areas carry no loops produces no hatch.
            if (loops.Count == 0)
            {
                continue;
            }

            // A gradient forces the pattern name "SOLID" and uses GradientAngle instead of Angle.
            // For example, with a gradient, Angle 30 and GradientAngle 45 give a SOLID hatch at
            // 45.
            CadEntity hatch = MakeHatch(loops, s.Gradient == null ? s.Pattern : "SOLID", s.Scale, s.Gradient == null ? s.Angle : s.GradientAngle, HatchOriginFor(s, loops), Metric(c), s.Double, s.Gradient, s.Color2);
            hatch.HatchStyle = s.Style;
            if (s.Gradient != null)
            {
                hatch.GradientShifted = s.Shifted;
            }

            // Current properties are applied first, so the explicit layer, color and transparency
            // overrides below take precedence over them.
            c.Editor.ApplyCurrentProperties(hatch);
            if (s.Layer != null)
            {
                hatch.Layer = s.Layer;
            }

            if (s.Color != null)
            {
                hatch.Color = CadColorText.ToEntity(s.Color);
            }

            if (s.Transparency is {} transparency)
            {
                // A transparency of -1 clears the value to null. Any other value is stored as
                // given.
                hatch.Transparency = transparency == -1 ? null : transparency;
            }

            // A background is set only for non-gradient hatches whose pattern is not SOLID,
            // compared case-insensitively.
            if (s.Background != null && s.Gradient == null && !s.Pattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase))
            {
                hatch.HatchBackground = s.Background;
            }

            if (s.Annotative)
            {
                hatch.AnnotationScales = [c.Variables.Get("CANNOSCALE")];
            }

            // Associativity is recorded only when every area in the group has boundary objects. An
            // area without seeds yields one CadHatchArea. An area with seeds yields one per seed,
            // each carrying the same deduplicated object ids.
            if (s.Associative && group.All(area => area.Objects.Count > 0))
            {
                hatch.HatchAreas = [.. group.SelectMany(area => area.Seeds.Count == 0
                    ? new[] { new CadHatchArea { Objects = [.. area.Objects.Select(o => o.Id).Distinct()] } }
                    : area.Seeds.Select(seed => new CadHatchArea
                    {
                        Seed = seed,
                        Objects = [.. area.Objects.Select(o => o.Id).Distinct()]
                    }))];
            }
            hatches.Add(hatch);
        }
        return hatches;
    }
    /// <summary>
    /// Turns a single entity into a closed point loop, or null when the entity cannot bound a hatch
    /// on its own.
    /// </summary>
    internal static List<CadPoint>? BoundaryLoop(CadEntity entity)
    {
        if (entity.Kind == EntityKind.Circle || (entity.Kind == EntityKind.Ellipse && CadCurves.IsFullEllipse(entity)))
        {
            // Circles and full ellipses are sampled as curves. A failed sample gives null.
            return CadHatchSources.TrySampleCurve(entity, out List<CadPoint>? sampled, out _, out _) ? sampled : null;
        }

        // A polyline whose bulges are all zero, or whose Bulges is null (the comparison with false
        // is then true), uses its vertices directly. Bulged polylines and splines are traced by
        // CadCurves.Path with 128. Every other kind gives null.
        IEnumerable<CadPoint>? raw = entity.Kind switch
        {
            EntityKind.Polyline when entity.Bulges?.All(b => b == 0) != false => entity.Points,
            EntityKind.Polyline or EntityKind.Spline => CadCurves.Path(entity, 128),
            _ => null,
        };
        if (raw == null)
        {
            return null;
        }

        List<CadPoint> loop = [];
        // Consecutive duplicate points are collapsed into one.
        foreach (CadPoint point in raw)
        {
            if (loop.Count == 0 || loop[^1] != point)
            {
                loop.Add(point);
            }
        }
        // Trailing points equal to the first are dropped, so the closing point is not repeated.
        // For example, A,B,C,A becomes A,B,C.
        while (loop.Count > 1 && loop[0] == loop[^1])
        {
            loop.RemoveAt(loop.Count - 1);
        }
        // Fewer than three distinct points, or zero signed area, rejects degenerate shapes such as
        // collinear points.
        return loop.Distinct().Count() >= 3 && Math.Abs(CadRegions.SignedArea(loop)) > 0 ? loop : null;
    }
    /// <summary>
    /// Splits the objects into ready-made loops, loose curves that may chain into outlines, and
    /// text. With style 2 it keeps only loops that no other loop encloses; otherwise
    /// inner loops are kept too.
    /// </summary>
    private static List<(List<CadPoint> Boundary, List<CadEntity> Objects)> SelectionLoops(IReadOnlyList<CadEntity> objects, int style)
    {
        List<(List<CadPoint>, List<CadEntity>)> loops = [];
        List<CadEntity> lines = [], texts = [];
        foreach (CadEntity entity in objects)
        {
            // Text is collected separately. Objects that are not text, cannot form a loop
            // themselves and are not one of the listed curve kinds are ignored.
            if (entity.Kind == EntityKind.Text)
            {
                texts.Add(entity);
                continue;
            }

            List<CadPoint>? loop = BoundaryLoop(entity);
            if (loop != null)
            {
                loops.Add((loop, [entity]));
            }
            else if (entity.Kind is EntityKind.Line or EntityKind.Arc or EntityKind.Polyline or EntityKind.Ellipse or EntityKind.Spline)
            {
                lines.Add(entity);
            }
        }
        // Chaining needs at least two loose curves, so a single open curve never produces an
        // outline.
        if (lines.Count > 1)
        {
            loops.AddRange(CadRegions.Outlines(lines));
        }
        List<(List<CadPoint>, List<CadEntity>)> kept = style == 2 ? [.. loops.Where(loop => !loops.Any(other => Encloses(other.Item1, loop.Item1)))] : [.. loops];
        // Text boxes are considered only when the style is not 2.
        if (style != 2)
        {
            foreach (CadEntity text in texts)
            {
                // A text box is added when its four corners are distinct and each one lies inside
                // some kept loop. The corners may fall in different loops. The text becomes the
                // loop's object.
                List<CadPoint> corners = [.. Geometry.TextCorners(text).Take(4)];
                if (corners.Distinct().Count() >= 4 && corners.All(corner => kept.Any(loop => CadRegions.Inside(corner, loop.Item1))))
                {
                    kept.Add((corners, [text]));
                }
            }
        }
        return kept;
    }
    /// <summary>
    /// Groups the selection loops into one HatchArea per top-level loop. Areas are ordered by the
    /// first loop that maps to each top-level entry.
    /// </summary>
    private static List<HatchArea> SelectionAreas(IReadOnlyList<CadEntity> objects, int style)
    {
        List<(List<CadPoint> Boundary, List<CadEntity> Objects)> loops = SelectionLoops(objects, style);
        // A top-level loop is one that no other loop encloses.
        List<(List<CadPoint> Boundary, List<CadEntity> Objects)> top = [.. loops.Where(loop => !loops.Any(other => Encloses(other.Item1, loop.Item1)))];
        // Areas are keyed by their index in top.
        Dictionary<int, HatchArea> areas = [];
        List<HatchArea> items = [];
        foreach ((List<CadPoint> Boundary, List<CadEntity> Objects) loop in loops)
        {
            // A loop matches its own top-level entry by reference. Inner loops match through Encloses,
            // and only the first matching top-level index is used.
            int index = top.FindIndex(candidate => candidate.Item1 == loop.Item1 || Encloses(candidate.Item1, loop.Item1));
            // Loops that match no top-level entry are dropped.
            if (index < 0)
            {
                continue;
            }

            if (!areas.TryGetValue(index, out HatchArea? area))
            {
                areas[index] = area = new HatchArea([], [], []);
                items.Add(area);
            }
            area.Loops.Add(loop.Boundary);
            area.Objects.AddRange(loop.Objects);
        }
        return items;
    }
    private static async Task Hatch47(CadCommandContext c, bool gradient)
    {
        // In gradient mode, a pattern name not starting with "GR_" is replaced by the name chosen
        // by GFNAME. GFNAME is clamped to 1..GradientNames.Length and then made zero-based. For
        // example, 0 picks the first name and 99 picks the last.
        if (gradient && !c.Variables.Get("HPNAME").StartsWith("GR_", StringComparison.OrdinalIgnoreCase))
        {
            c.Variables.Set("HPNAME", GradientNames[Math.Clamp(c.Variables.GetInt("GFNAME"), 1, GradientNames.Length) - 1]);
        }

        HatchSession session = new(c);
        if (c.Editor.HatchDialog is {} dialog)
        {
            int result = dialog(true);
            // A dialog result of -1 ends the command before any selection or commit.
            if (result == -1)
            {
                return;
            }
            await HatchDialogAction(c, session, result);
        }

        // When any visible entity in the space is already selected, GetSelection is called. A
        // non-empty result is fed to the session, which is switched to select mode.
        if (c.Editor.Selection.Count > 0 && c.Space.Any(e => c.Editor.Selection.Contains(e.Id) && c.IsVisible(e)))
        {
            CadInputResult selected = await c.GetSelection("Select objects", null, true, true, "");
            if (selected.Objects.Count > 0)
            {
                session.Select(selected.Objects);
                session.SelectMode = true;
            }
        }
        try
        {
            await HatchLoop47(c, session);
        }
        catch (CadCommandCanceledException)
        {
            // On cancel, seeds or drawn work already in the session are committed unless the
            // editor discards pending drawing. The exception is rethrown, so callers still see the
            // cancellation.
            if (!c.Editor.DiscardPendingDrawing && (session.Seeds.Count > 0 || session.Drawn.Count > 0))
            {
                session.Commit(CurrentHatch(c));
            }
            throw;
        }
        session.Commit(CurrentHatch(c));
    }
    private static async Task HatchOption(CadCommandContext c, HatchSession session, string option)
    {
        CadSystemVariables v = c.Variables;
        // Option strings must match the keyword text exactly. Unmatched options do nothing.
        switch (option)
        {
            case "Select objects":
                session.SelectMode = true;
                break;
            case "picK internal point":
                session.SelectMode = false;
                break;
            case "Undo":
                if (!session.Undo())
                {
                    c.Message("Nothing to undo.");
                }
                break;
            case "seTtings":
                if (c.Editor.HatchDialog is {} dialog)
                {
                    await HatchDialogAction(c, session, dialog(false));
                }
                else
                {
                    await HatchProperties(c, CurrentHatch(c), true);
                }
                // session.Touch follows each option that can change hatch settings: settings,
                // origin and match properties.
                session.Touch();
                break;
            case "Remove boundaries":
                CadInputResult removed = await c.GetSelection("Select Objects", null, false, true, "");
                if (removed.Objects.Count != 0)
                {
                    session.RemoveBoundaries(removed.Objects);
                }
                break;
            case "ORigin":
                CadInputResult origin = await c.GetPoint("Specify new origin point", null, "", false, null, null);
                // A canceled point prompt leaves the origin variables unchanged.
                if (!origin.Ok)
                {
                    break;
                }
                // The picked point becomes the stored origin, with HPORIGINMODE reset to 0.
                v.Set("HPORIGIN", origin.Point);
                v.Set("HPORIGINMODE", 0);
                session.Touch();
                break;
            case "MAtch properties":
                CadInputResult inherited = await c.GetEntity("Select hatch object", entity => entity.Kind == EntityKind.Hatch, "", false, true);
                if (inherited.Ok)
                {
                    InheritHatch(c, inherited.Entity!);
                    session.Touch();
                }
                break;
        }
    }
    private static async Task HatchDialogAction(CadCommandContext c, HatchSession session, int result)
    {
        // Dialog codes 1 and 2 switch between pick and select mode, and codes 3 to 5 reuse the
        // matching HatchOption branch. Any other code, such as 0, does nothing.
        switch (result)
        {
            case 1:
                session.SelectMode = false;
                break;
            case 2:
                session.SelectMode = true;
                break;
            case 3:
                await HatchOption(c, session, "MAtch properties");
                break;
            case 4:
                await HatchOption(c, session, "Remove boundaries");
                break;
            case 5:
                await HatchOption(c, session, "ORigin");
                break;
        }
    }
    /// <summary>
    /// Copies a hatch's properties into the hatch system variables. Gradient hatches set the
    /// gradient variables, and other hatches set the pattern variables.
    /// </summary>
    internal static void InheritHatch(CadCommandContext c, CadEntity hatch)
    {
        CadSystemVariables v = c.Variables;
        if (hatch.GradientName is { } gradient)
        {
            v.Set("HPNAME", gradient);
            v.Set("GFANG", hatch.GradientAngle);
            v.Set("GFSHIFT", hatch.GradientShifted ? 1 : 0);
            // The first gradient color is stored only when the entity color parses.
            if (hatch.Color is { } color && CadColorText.TryParse(color, out string first))
            {
                v.Set("GFCLR1", ColorVariable(first));
            }
            // GFCLRSTATE is 1 when there is no second color and 0 when there is one.
            v.Set("GFCLRSTATE", hatch.GradientColor2 == null ? 1 : 0);
            if (hatch.GradientColor2 is { } second)
            {
                v.Set("GFCLR2", ColorVariable(second));
            }
        }
        else
        {
            v.Set("HPNAME", hatch.HatchPattern ?? "SOLID");
            if (hatch.HatchPattern != null)
            {
                // A non-positive scale is stored as 1.
                v.Set("HPSCALE", hatch.HatchScale <= 0 ? 1 : hatch.HatchScale);
                v.Set("HPANG", hatch.HatchAngle);
                v.Set("HPDOUBLE", hatch.HatchDouble ? 1 : 0);
            }
            v.Set("HPCOLOR", hatch.Color == null ? "BYLAYER" : ColorVariable(hatch.Color));
            // A missing background is stored as ".".
            v.Set("HPBACKGROUNDCOLOR", hatch.HatchBackground == null ? "." : ColorVariable(hatch.HatchBackground));
        }
        // The island style is clamped into 0..2.
        v.Set("HPISLANDDETECTION", Math.Clamp(hatch.HatchStyle, 0, 2));
        v.Set("HPASSOC", hatch.HatchAreas != null ? 1 : 0);
        v.Set("HPANNOTATIVE", hatch.AnnotationScales is { Count: > 0 } ? 1 : 0);
        // A null transparency becomes "ByLayer" and -2 becomes "ByBlock". Any other value is
        // written in invariant culture, so 50 becomes "50".
        v.Set("HPTRANSPARENCY", hatch.Transparency is not { } value ? "ByLayer" : value == -2 ? "ByBlock" : value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The origin is copied only when the HPINHERIT flag is set.
        if (v.GetFlag("HPINHERIT"))
        {
            v.Set("HPORIGIN", hatch.HatchOrigin);
            v.Set("HPORIGINMODE", 0);
        }
        c.Message(hatch.GradientName != null
            ? $"Inherited Properties: Name <{hatch.GradientName}>"
            : $"Inherited Properties: Name <{hatch.HatchPattern ?? "SOLID"}>, Scale <{c.Number(hatch.HatchScale <= 0 ? 1 : hatch.HatchScale)}>, Angle <{c.AngleText(hatch.HatchAngle)}>");
    }
    /// <summary>
    /// Recomputes an associative hatch's loops from its current boundary objects. The before map
    /// holds earlier object states, and objects holds current ones. HatchAreas must be non-null,
    /// and every referenced id must be present in objects, since the indexer is used.
    /// </summary>
    internal static bool FollowBoundary(CadEntity hatch, IReadOnlyDictionary<Guid, CadEntity> before, IReadOnlyDictionary<Guid, CadEntity> objects)
    {
        List<CadHatchArea> source = hatch.HatchAreas!;
        List<List<CadPoint>> loops = [];
        List<CadHatchArea> items = [];
        List<CadHatchArea> seeded = [.. source.Where(area => area.Seed != null)];
        if (seeded.Count > 0)
        {
            List<Guid> ids = [.. seeded.SelectMany(area => area.Objects).Distinct()];
            List<CadEntity> sources = [.. ids.Select(id => objects[id])];
            List<CadPoint> seeds = [.. seeded.Select(area => area.Seed!.Value)];
            // Without earlier state, each seed's fuzz stays NaN.
            List<double> fuzz = [.. Enumerable.Repeat(double.NaN, seeds.Count)];
            // Only when every id has an earlier state is fuzz derived from the change. If a common
            // transform exists, seeds move with it and fuzz is scaled by how long the map makes a
            // unit x step. For example, a map that doubles sizes turns fuzz 0.5 into 1.0.
            if (ids.All(before.ContainsKey))
            {
                List<CadEntity> previous = [.. ids.Select(id => before[id])];
                fuzz = [.. seeds.Select(seed => CadRegions.TransformedFuzz(previous, sources, seed))];
                if (TryCommonTransform(previous, sources, out Func<CadPoint, CadPoint>? map))
                {
                    double scale = Geometry.Distance(map(new CadPoint(0, 0, 0)), map(new CadPoint(1, 0, 0)));
                    seeds = [.. seeds.Select(map)];
                    fuzz = [.. fuzz.Select(value => value * scale)];
                }
            }
            List<CadRegion> regions = CadRegions.FindMany(sources, seeds, hatch.HatchStyle, 0, out List<int> lost, fuzz);
            // Any lost seed, or no regions found, fails the update and leaves the hatch untouched.
            if (lost.Count > 0 || regions.Count == 0)
            {
                return false;
            }
            foreach (CadRegion region in regions)
            {
                loops.Add(region.Outer);
                loops.AddRange(region.Islands);
                foreach (int i in region.Picks)
                {
                    // A seed outside the outer loop, or inside an odd number of islands, lies in
                    // an unfilled spot. It is looked up alone and replaced by a filled point of
                    // its single region.
                    if (!CadRegions.Inside(seeds[i], region.Outer) || region.Islands.Count(island => CadRegions.Inside(seeds[i], island)) % 2 != 0)
                    {
                        List<CadRegion>? transformed = CadRegions.FindMany(sources, [seeds[i]], hatch.HatchStyle, 0, out List<int> pickLost, [fuzz[i]]);
                        if (transformed is [var pickRegion] && CadRegions.FilledPoint(pickRegion) is { } point)
                        {
                            seeds[i] = point;
                        }
                    }
                }
            }
            // seeded and seeds share one order, so i pairs each seeded area with its possibly
            // moved seed.
            items.AddRange(seeded.Select((area, i) => new CadHatchArea { Seed = area.Seed == null ? null : seeds[i], Objects = [.. area.Objects] }));
        }
        // Unseeded areas are rebuilt from their objects' selection loops. Any area yielding no
        // loops fails the whole update.
        foreach (CadHatchArea area in source.Where(area => area.Seed == null))
        {
            List<(List<CadPoint> Boundary, List<CadEntity> Objects)> selection = SelectionLoops([.. area.Objects.Select(id => objects[id])], hatch.HatchStyle);
            if (selection.Count == 0)
            {
                return false;
            }
            loops.AddRange(selection.Select(loop => loop.Boundary));
            items.Add(area.Clone());
        }
        // New loops and areas are applied to a copy and validated first. The original hatch
        // changes only when validation passes.
        CadEntity copy = Geometry.Copy(hatch, true);
        copy.HatchLoops = loops;
        copy.HatchAreas = items;
        if (!CadValidation.TryValidateEntity(copy, out _))
        {
            return false;
        }
        hatch.HatchLoops = copy.HatchLoops;
        hatch.HatchAreas = copy.HatchAreas;
        return true;
    }
}
