namespace MitaNia.Core;

/// <summary>The HATCH prompt loop, -ATTEDIT and AUTOCONSTRAIN.</summary>
public static partial class CadCommands
{
    /// <summary>The HATCH prompt loop: points pick areas, or in select mode objects are selected, until
    /// Enter; the options go to <see cref="HatchOption"/>. The caller commits the session.</summary>
    private static async Task HatchLoop47(CadCommandContext c, HatchSession session)
    {
        while (true)
        {
            if (session.SelectMode)
            {
                var selected = await c.GetSelection("Select objects or", e => e.Kind != EntityKind.Hatch, false, false,
                    "picK_internal_point Undo seTtings Remove_boundaries ORigin MAtch_properties");
                if (selected.Status == CadInputStatus.Keyword) { await HatchOption(c, session, selected.Text); continue; }
                if (selected.Objects.Count == 0) return;
                session.Select(selected.Objects);
                continue;
            }
            var input = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Point, Prompt = "Pick internal point or", AllowNone = true, Preview = session.Preview,
                Keywords = ["Select objects", "Undo", "seTtings", "Remove boundaries", "ORigin", "MAtch properties"]
            });
            if (input.Ok)
            {
                if (!session.Pick(input.Point, CurrentHatch(c))) c.Message("Valid hatch boundary not found.");
                continue;
            }
            // Enter ends the loop; the hatch is committed by the caller.
            if (input.Status != CadInputStatus.Keyword) return;
            await HatchOption(c, session, input.Text);
        }
    }

    /// <summary>-ATTEDIT: edits the attribute values of block references matching block name, tag and value
    /// specifications, one at a time (Value/Next), or all at once by replacing a string.</summary>
    private static async Task GlobalAttributeEdit(CadCommandContext c)
    {
        bool oneAtATime = !(await c.GetKeyword("Edit attributes one at a time?", "Yes No", "Yes")).IsKeyword("No");
        var blockSpec = await c.GetString("Enter block name specification", "*");
        var tagSpec = await c.GetString("Enter attribute tag specification", "*");
        var valueSpec = await c.GetString("Enter attribute value specification", "*");
        if (!blockSpec.Ok || !tagSpec.Ok || !valueSpec.Ok) return;
        // A blank specification matches everything, as * does.
        static string Spec(CadInputResult r) => string.IsNullOrWhiteSpace(r.Text) ? "*" : r.Text.Trim();
        List<KeyValuePair<string, string>> Pairs(CadEntity reference) => [.. CadBlocks.Values(reference)
            .Where(p => MatchesWildcard(p.Key, Spec(tagSpec)) && MatchesWildcard(p.Value, Spec(valueSpec)))];
        bool Matches(CadEntity e) => CadBlocks.IsReference(e) && MatchesWildcard(e.Native!.Definition.Name, Spec(blockSpec)) && Pairs(e).Count > 0;
        IReadOnlyList<CadEntity> references;
        if (oneAtATime || !(await c.GetKeyword("Edit only attributes visible on screen?", "Yes No", "Yes")).IsKeyword("No"))
            references = await c.SelectRequired("Select Attributes", Matches);
        else references = [.. c.Space.Where(Matches)];
        c.Message($"{references.Count} attribute block(s) selected.");
        int changed = 0;
        if (oneAtATime)
        {
            foreach (var reference in references)
                foreach (var (tag, value) in Pairs(reference))
                {
                    var action = await c.GetKeyword($"{tag} = {value}. Enter an option", "Value Next", "Next");
                    if (!action.IsKeyword("Value")) continue;
                    var mode = await c.GetKeyword("Enter type of value modification", "Change Replace", "Replace");
                    string updated;
                    if (mode.IsKeyword("Change"))
                    {
                        var old = await c.GetString("Enter string to change", null, false);
                        var replacement = await c.GetString("Enter new string");
                        // An empty search string changes nothing; matching is case-sensitive.
                        updated = string.IsNullOrEmpty(old.Text) ? value : value.Replace(old.Text, replacement.Text ?? "", StringComparison.Ordinal);
                    }
                    else updated = (await c.GetString("Enter new attribute value")).Text ?? "";
                    // The reference is found again, because an earlier tag may already have replaced it.
                    if (c.Find(reference.Id) is { } current) changed += c.Modify([current], e => SetAttribute(e, tag, updated));
                }
        }
        else
        {
            var old = await c.GetString("Enter string to change", null, false);
            var replacement = await c.GetString("Enter new string");
            if (string.IsNullOrEmpty(old.Text)) return;
            // The accumulator stays on the right of || so every matching tag is set.
            changed = c.Modify(references, e => Pairs(e).Aggregate(false, (any, pair) =>
                SetAttribute(e, pair.Key, pair.Value.Replace(old.Text, replacement.Text ?? "", StringComparison.Ordinal)) || any));
        }
        c.Message($"{changed} block reference(s) changed.");
    }

    /// <summary>The constraint commands that share one entry: GEOMCONSTRAINT asks for the constraint type,
    /// CONSTRAINTBAR shows or hides the bars, CONSTRAINTSETTINGS sets inference and the name format,
    /// -PARAMETERS manages the dimensional constraints' parameters.</summary>
    private static Task GeometricConstraint(this CadCommandContext c, string mode) => mode switch
    {
        "Settings" => c.ConstraintInferenceAsync(),
        "OpenParameters" => c.ParametersAsync(),
        _ => c.Name == "CONSTRAINTBAR" ? c.ConstraintSettingsAsync() : c.ConstraintTypeAsync(),
    };

    /// <summary>AUTOCONSTRAIN: applies the constraints the selected geometry already meets within tolerance:
    /// horizontal and vertical segments, coincident ends of different objects, and concentric circles
    /// and arcs. A constraint already present is not added again.</summary>
    private static async Task AutoConstrain(CadCommandContext c)
    {
        var selected = await c.SelectRequired("Select objects", e => CadGeometricConstraints.IsLinear(e) || CadGeometricConstraints.IsRound(e));
        // Distances count as equal within a millionth of the drawing's extent; directions within one
        // degree.
        double tolerance = Tolerance(c) * 1000, angleTolerance = Math.Sin(Math.PI / 180);
        static string Key(string type, IEnumerable<CadGeometricConstraints.Ref> refs)
            => type + ";" + string.Join(";", refs.Select(r => r.Id.ToString("N") + ":" + r.Part).Order());
        var existing = CadGeometricConstraints.All(c.Document).Select(k => Key(k.Type, k.Refs)).ToHashSet();
        int added = 0;
        void Add(string type, params CadGeometricConstraints.Ref[] refs)
        {
            if (!existing.Add(Key(type, refs))) return;
            if (added++ == 0) c.Touch();
            CadGeometricConstraints.Add(c.Document, type, refs);
        }
        foreach (var e in selected.Where(CadGeometricConstraints.IsLinear))
        {
            int segments = e.Closed ? e.Points.Count : e.Points.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                var (a, b) = CadGeometricConstraints.Segment(e, i);
                double angle = Math.Atan2(e.Points[b].Y - e.Points[a].Y, e.Points[b].X - e.Points[a].X);
                if (Math.Abs(Math.Sin(angle)) <= angleTolerance) Add("Horizontal", new CadGeometricConstraints.Ref(e.Id, i));
                else if (Math.Abs(Math.Cos(angle)) <= angleTolerance) Add("Vertical", new CadGeometricConstraints.Ref(e.Id, i));
            }
        }
        var ends = selected.Where(e => e.Kind != EntityKind.Circle)
            .SelectMany(e => (e.Kind == EntityKind.Arc ? [0, 1] : Enumerable.Range(0, e.Points.Count))
                .Select(p => (Ref: new CadGeometricConstraints.Ref(e.Id, p), Point: CadConstraints.Vertex(e, p))))
            .Where(x => x.Point is not null).ToList();
        for (int i = 0; i < ends.Count; i++)
            for (int j = i + 1; j < ends.Count; j++)
                if (ends[i].Ref.Id != ends[j].Ref.Id && Geometry.Distance(ends[i].Point!.Value, ends[j].Point!.Value) <= tolerance)
                    Add("Coincident", ends[i].Ref, ends[j].Ref);
        var round = selected.Where(CadGeometricConstraints.IsRound).ToList();
        for (int i = 0; i < round.Count; i++)
            for (int j = i + 1; j < round.Count; j++)
                if (Geometry.Distance(round[i].Center, round[j].Center) <= tolerance)
                    Add("Concentric", new CadGeometricConstraints.Ref(round[i].Id, -1), new CadGeometricConstraints.Ref(round[j].Id, -1));
        if (added > 0) ApplyGeometricConstraints(c);
        c.Message($"{added} constraint(s) applied to {selected.Count} object(s).");
    }
}
