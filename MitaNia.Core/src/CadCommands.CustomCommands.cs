/*
 * Runs six interactive commands, each an async method that prompts through a CadCommandContext and
 * stops early when a prompt is cancelled. Four of them move, merge or translate entities between
 * layers, one walks through layers one at a time, and one saves a named layer state. The last
 * draws a multiline and keeps its settings in the CMLSTYLE, CMLSCALE and CMLJUST variables. In the
 * layer commands a null result from ChooseLayers56 makes the command ask for a typed name instead,
 * while an empty list ends or restarts the step.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Moves the selected entities onto one layer, taken either from a picked entity or, after the
    /// Name keyword, from a chooser or a typed name.
    /// </summary>
    private static async Task CommandCHANGE(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> sel = await c.SelectRequired("Select objects to be changed");
        CadInputResult input = await c.GetEntity("Select object on destination layer or", null, "Name");
        string? layer = null;
        if (input.IsKeyword("Name"))
        {
            // The chooser lists only layers that are not frozen; an empty list ends the command
            // without changing anything.
            IReadOnlyList<string>? layers = c.Editor.ChooseLayers56("Change to Layer", c.Document.Layers.Where(l => !l.Frozen).Select(l => l.Name));
            if (layers != null)
            {
                if (layers.Count == 0)
                {
                    return;
                }
                layer = layers[0];
            }
            else
            {
                CadInputResult name = await c.GetString("Enter layer name");
                // The layer is stored as the Name that Find returns for the typed text, and an
                // unmatched name ends the command with a message.
                layer = CadLayers.Find(c.Document, name.Text)?.Name;
                if (layer == null)
                {
                    c.Message("Layer \"" + name.Text + "\" not found.");
                    return;
                }
            }
        }
        else if (!input.Ok)
        {
            return;
        }
        else
        {
            layer = input.Entity.Layer;
        }
        // Every branch that leaves layer null has already returned, so the null-forgiving operator
        // holds here; n is the count that Modify returns and is reported.
        int n = c.Modify(sel, e =>
        {
            e.Layer = layer!;
            return true;
        });
        c.Message($"{n} object(s) changed to layer \"{layer}\".");
    }

    /// <summary>
    /// Gathers source layers, then a target, drops the target from the sources and merges only
    /// after a Yes answer.
    /// </summary>
    private static async Task CommandLAYMRG(CadCommandContext c)
    {
        List<string> sources = new List<string>();
        while (true)
        {
            CadInputResult input = await c.GetEntity("Select object on layer to merge or", null, "Name", true);
            if (input.IsKeyword("Name"))
            {
                // The source chooser leaves out layer "0" and any name containing '|'; an empty
                // choice restarts the prompt, and a real choice ends gathering.
                IReadOnlyList<string>? chosen = c.Editor.ChooseLayers56("Merge Layers", c.Document.Layers.Select(l => l.Name).Where(n => n != "0" && !n.Contains('|')), multi: true);
                if (chosen != null)
                {
                    if (chosen.Count == 0)
                    {
                        continue;
                    }
                    sources.AddRange(chosen);
                    break;
                }
                CadInputResult names = await c.GetString("Enter layer name(s)");
                // Typed names may match several layers through Match, and the loop then prompts
                // again, so picks and typed names can be combined.
                sources.AddRange(CadLayers.Match(c.Document, names.Text).Select(l => l.Name));
            }
            else if (input.Ok)
            {
                // A picked entity adds its layer only once, compared ignoring case, and the
                // running list is echoed back.
                if (!sources.Contains(input.Entity.Layer, StringComparer.OrdinalIgnoreCase))
                {
                    sources.Add(input.Entity.Layer);
                }
                c.Message("Selected layers: " + string.Join(", ", sources));
            }
            else
            {
                // Any other result, such as Enter or cancel, ends gathering with what has been
                // collected so far.
                break;
            }
        }
        if (sources.Count == 0)
        {
            return;
        }
        CadInputResult dest = await c.GetEntity("Select object on target layer or", null, "Name");
        string? destination;
        if (dest.IsKeyword("Name"))
        {
            // Unlike the source chooser, the target chooser still lists names containing '|' and
            // allows one choice only.
            IReadOnlyList<string>? chosen2 = c.Editor.ChooseLayers56("Merge to Layer", c.Document.Layers.Select(l => l.Name).Where(n => n != "0"), multi: false);
            if (chosen2 != null)
            {
                if (chosen2.Count == 0)
                {
                    return;
                }
                destination = chosen2[0];
            }
            else
            {
                CadInputResult name = await c.GetString("Enter target layer name");
                destination = CadLayers.Find(c.Document, name.Text)?.Name;
            }
        }
        else
        {
            // A cancelled pick leaves destination null, which ends the command with the "not
            // found" message below.
            destination = dest.Ok ? dest.Entity.Layer : null;
        }
        if (destination == null)
        {
            c.Message("Target layer not found.");
            return;
        }
        // Keeps a layer from being merged into itself; for example, sources {A, b} with target "B"
        // leave {A}, and a list left empty ends the command.
        sources.RemoveAll((string layer) => string.Compare(layer, destination, StringComparison.OrdinalIgnoreCase) == 0);
        if (sources.Count == 0)
        {
            return;
        }
        // The default answer is "No", so only an explicit Yes goes on to the merge.
        CadInputResult proceed = await c.GetKeyword($"You are about to merge {sources.Count} layer(s) into layer \"{destination}\". Do you want to continue?", "Yes No", "No");
        if (!proceed.IsKeyword("Yes"))
        {
            return;
        }
        // BeginChange is reached only after confirmation, so the earlier exits never call it.
        c.BeginChange();
        // The merge reports failure through its return value and an error text that is shown; the
        // first out value is discarded.
        if (!c.Editor.MergeLayersInCommand56(sources, destination, out var _, out var error))
        {
            c.Message(error);
        }
        else
        {
            c.Message($"{sources.Count} layer(s) merged into \"{destination}\".");
        }
    }

    private static async Task CommandLAYWALK(CadCommandContext c)
    {
        IEnumerable<string> names = c.Document.Layers.Select(l => l.Name);
        List<string> layers = names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // Clones taken before any change supply the visibility that is put back when the walk
        // ends.
        List<CadLayer> saved = c.Document.Layers.Select((CadLayer l) => l.Clone()).ToList();
        int index = 0;
        while (true)
        {
            string current = layers[index];
            foreach (CadLayer l in c.Document.Layers)
            {
                // Only the current layer stays visible, matched ignoring case, so layers differing
                // only in case all show.
                l.Visible = l.Name.Equals(current, StringComparison.OrdinalIgnoreCase);
            }
            c.Ui("REGEN");
            CadInputResult input = await c.GetKeyword($"Layer walk: \"{current}\" ({index + 1} of {layers.Count})", "Next Previous Filter eXit", "Next");
            if (input.IsKeyword("Next"))
            {
                // Wraps around; with 5 layers, Next from index 4 gives 0, and Previous from index
                // 0 gives (0 - 1 + 5) % 5 = 4.
                index = (index + 1) % layers.Count;
                continue;
            }
            if (input.IsKeyword("Previous"))
            {
                index = (index - 1 + layers.Count) % layers.Count;
                continue;
            }
            if (input.IsKeyword("Filter"))
            {
                CadInputResult filter = await c.GetString("Enter layer filter", "*");
                // The filtered list keeps document order, not the sorted order of the first list;
                // a filter with no match keeps the current list and position.
                List<string> filtered = (from l in c.Document.Layers
                                         where Wildcard(l.Name, filter.Text)
                                         select l.Name).ToList();
                if (filtered.Count > 0)
                {
                    layers = filtered;
                    index = 0;
                }
                continue;
            }
            // Any other answer, eXit or a cancel, ends the walk.
            break;
        }
        // Visibility is restored by pairing clones and layers by index, limited to the smaller
        // count, and only Visible is copied back.
        for (int i = 0; i < saved.Count && i < c.Document.Layers.Count; i++)
        {
            c.Document.Layers[i].Visible = saved[i].Visible;
        }
        c.Ui("REGEN");
    }

    private static async Task CommandLAYTRANS(CadCommandContext c)
    {
        while (true)
        {
            // Repeats source and target pairs until a blank source is entered.
            CadInputResult source = await c.GetString("Translate from layer (wildcards allowed, Enter to finish)");
            if (source.Text.Trim().Length == 0)
            {
                break;
            }
            CadInputResult dest = await c.GetString("Translate to layer");
            CadLayer? target = CadLayers.Find(c.Document, dest.Text);
            if (target == null)
            {
                // A missing target layer is created and looked up again; if it still cannot be
                // found, this pair is skipped and the next one is asked for.
                CadLayers.Create(c.Document, dest.Text);
                target = CadLayers.Find(c.Document, dest.Text);
                if (target == null)
                {
                    c.Message("Invalid target layer.");
                    continue;
                }
                c.Touch();
            }
            // The target is removed from the matched sources so its own entities are not counted
            // as translated.
            List<string> sources = CadLayers.Match(c.Document, source.Text).Where((CadLayer l) => !string.Equals(l.Name, target.Name, StringComparison.OrdinalIgnoreCase)).Select(l => l.Name).ToList();
            // CadLayerState entities return false and keep their layer; every other entity on a
            // source layer gets the target's Name.
            int changed = c.ModifyEverywhere(c.Everywhere.Where((CadEntity e) => sources.Contains(e.Layer, StringComparer.OrdinalIgnoreCase)).ToList(), delegate (CadEntity e)
            {
                if (e is CadLayerState)
                {
                    return false;
                }
                e.Layer = target.Name;
                return true;
            });
            c.Message($"{changed} object(s) translated to layer \"{target.Name}\".");
        }
    }

    private static async Task CommandLAYSTATE(CadCommandContext c)
    {
        CadInputResult input = await c.GetString("Enter new layer state name");
        // The name is trimmed before saving, and a blank name saves nothing.
        if (input.Text.Trim().Length != 0)
        {
            SaveLayerState(c, input.Text.Trim(), "");
        }
    }

    private static async Task CommandMLINE(CadCommandContext c)
    {
        string style = c.Variables.Get("CMLSTYLE");
        double scale = c.Variables.GetReal("CMLSCALE");
        int justification = c.Variables.GetInt("CMLJUST");
        // CMLJUST is used as an index into these names, so 0, 1 and 2 mean Top, Zero and Bottom.
        var names = new string[3] { "Top", "Zero", "Bottom" };
        while (true)
        {
            c.Message($"Current settings: Justification = {names[justification]}, Scale = {F(scale)}, Style = {style.ToUpperInvariant()}");
            CadInputResult input = await c.GetPoint("Specify start point or", null, "Justification Scale STyle");
            if (input.IsKeyword("Justification"))
            {
                CadInputResult j = await c.GetKeyword("Enter justification type", "Top Zero Bottom", names[justification]);
                if (j.Status == CadInputStatus.Keyword)
                {
                    // The index is found by an exact match of the keyword text and is written back
                    // to CMLJUST at once.
                    justification = Array.FindIndex(names, (string s) => s == j.Text);
                    c.Variables.Set("CMLJUST", justification);
                }
                continue;
            }
            if (input.IsKeyword("Scale"))
            {
                // Negative scales are accepted but zero is not; the new value is stored in
                // CMLSCALE.
                CadInputResult s = await c.GetReal("Enter mline scale", scale, "", allowEnter: true, allowNegative: true, allowZero: false);
                if (s.Ok)
                {
                    scale = s.Number;
                    c.Variables.Set("CMLSCALE", scale);
                }
                continue;
            }
            if (input.IsKeyword("STyle"))
            {
                CadInputResult s2 = await c.GetString("Enter mline style name or [?]", style);
                if (s2.Text == "?")
                {
                    // STANDARD is listed first, and names repeated ignoring case are shown once.
                    foreach (string name in c.Document.MLineStyles.Select((CadMLineStyle m) => m.Name).Prepend("STANDARD")
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        c.Message("  " + name);
                    }
                }
                else if (!s2.Text.Equals("STANDARD", StringComparison.OrdinalIgnoreCase) && c.Document.MLineStyles.All((CadMLineStyle m) => !string.Equals(m.Name, s2.Text, StringComparison.OrdinalIgnoreCase)))
                {
                    c.Message("Cannot find a multiline style named \"" + s2.Text + "\".");
                }
                else
                {
                    // STANDARD or any existing style name is accepted and stored in upper case.
                    style = s2.Text.ToUpperInvariant();
                    c.Variables.Set("CMLSTYLE", style);
                }
                continue;
            }
            if (!input.Ok)
            {
                break;
            }
            // The style definition is resolved once and used for the preview and for the final
            // entity.
            CadMLineStyle styleDefinition = CadMLines.Style(c.Document, style);
            List<CadPoint> points = new List<CadPoint> { input.Point };
            while (true)
            {
                // The preview draws the open multiline and, from three points on, the closed one
                // as well; Close is offered only from three points.
                CadInputResult pt = await c.GetPoint("Specify next point or", points[points.Count - 1], points.Count >= 3 ? "Close Undo" : "Undo", allowNone: true, delegate
                {
                    List<CadEntity> list = new List<CadEntity> { CadMLines.MLine(c, points, closed: false, style, scale, justification, styleDefinition) };
                    if (points.Count >= 3)
                    {
                        list.Add(CadMLines.MLine(c, points, closed: true, style, scale, justification, styleDefinition));
                    }
                    return list;
                });
                if (pt.IsKeyword("Undo"))
                {
                    // Undo never removes the start point.
                    if (points.Count > 1)
                    {
                        points.RemoveAt(points.Count - 1);
                    }
                    continue;
                }
                if (pt.IsKeyword("Close"))
                {
                    c.Add(CadMLines.MLine(c, points, closed: true, style, scale, justification, styleDefinition), undoable: true);
                    break;
                }
                if (pt.Ok)
                {
                    CadPoint cadPoint = pt.Point;
                    List<CadPoint> obj = points;
                    // A point at zero distance from the last one is ignored, so no zero-length
                    // segment is added.
                    if (!(Geometry.Distance(cadPoint, obj[obj.Count - 1]) <= 0.0))
                    {
                        points.Add(pt.Point);
                    }
                    continue;
                }
                // Ending with fewer than two points adds nothing.
                if (points.Count >= 2)
                {
                    c.Add(CadMLines.MLine(c, points, closed: false, style, scale, justification, styleDefinition), undoable: true);
                }
                break;
            }
            // One multiline is drawn per run of the command.
            break;
        }
    }
}
