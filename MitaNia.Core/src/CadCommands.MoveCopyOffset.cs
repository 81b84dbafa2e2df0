/*
 * Implements the interactive Move/Copy displacement command and the OFFSET command. Both work
 * through prompts on the CadCommandContext and preview translated or offset shapes while the user
 * picks points. EditDisplacement loops on a base point, then either applies one translation or, in
 * copy mode, keeps making copies and arrays, each recorded as a group so Undo can remove it.
 * Offset first settles the distance or Through mode, then loops over picked objects, keeping a
 * stack of original/created pairs that Undo unwinds newest first.
 */
namespace MitaNia.Core;

/// <summary>Built-in command implementations.</summary>
public static partial class CadCommands
{
    /// <summary>Moves or copies selected objects by relative displacement.</summary>
    private static async Task EditDisplacement(CadCommandContext c, bool copy)
    {
        // Selection comes first, so every later branch translates this same list of objects.
        IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select objects");
        // COPYMODE 1 sets multiple, and the message and keyword default both report that state as
        // Single.
        bool multiple = copy && c.Variables.GetInt("COPYMODE") == 1;
        if (copy)
            c.Message($"Current settings:  Copy mode = {(multiple ? "Single" : "Multiple")}");
        // The loop repeats only after the mOde option; every other branch ends in a return.
        while (true)
        {
            CadInputResult pick = await c.GetPoint("Specify base point or", null, copy ? "Displacement mOde" : "Displacement", false, null, "Displacement");
            if (pick.IsKeyword("mOde"))
            {
                CadInputResult mode = await c.GetKeyword("Enter a copy mode option", "Single Multiple", multiple ? "Single" : "Multiple");
                if (mode.Status == CadInputStatus.Keyword)
                {
                    // Choosing Single sets multiple and stores COPYMODE 1; Multiple stores 0.
                    multiple = mode.IsKeyword("Single");
                    c.Variables.Set("COPYMODE", multiple ? 1 : 0);
                }
                continue;
            }
            if (pick.IsKeyword("Displacement"))
            {
                // The preview treats the cursor point as a vector from the origin, and the picked
                // point is then applied directly as the translation.
                CadInputResult vector = await c.GetPoint("Specify displacement", default, "", false,
                    p => objects.Select(o => Geometry.Translate(o, p - CadPoint.Origin)), "0,0,0");
                if (vector.Ok)
                    ApplyTransform(c, objects, o => Geometry.Translate(o, vector.Point), copy);
                // The command ends after the displacement branch, whether or not a vector was
                // entered.
                return;
            }
            if (!pick.Ok)
                return;
            CadPoint origin = pick.Point;
            List<List<CadEntity>> arrays = new();
            while (true)
            {
                // Once a copy or array has been recorded, Enter means Exit and the Exit and Undo
                // keywords are offered.
                bool useDefault = arrays.Count > 0;
                CadInputResult next = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Point, BasePoint = origin,
                    Prompt = "Specify second point or",
                    Keywords = copy ? (useDefault ? new[] { "Array", "Exit", "Undo" } : new[] { "Array" }) : Array.Empty<string>(),
                    Default = useDefault ? "Exit" : "use first point as displacement",
                    AllowNone = true,
                    Preview = p => objects.Select(o => Geometry.Translate(o, p - origin)),
                });
                if (next.IsKeyword("Exit"))
                    break;
                if (next.IsKeyword("Undo"))
                {
                    if (arrays.Count <= 0)
                        continue;
                    // Undo deletes the whole newest group, either one copy set or one full array,
                    // then drops its record.
                    c.Remove(c.FindAll(arrays[^1]));
                    arrays.RemoveAt(arrays.Count - 1);
                    continue;
                }
                if (next.IsKeyword("Array"))
                {
                    // An item count of n makes n-1 new copies, because the source objects count as
                    // the first item.
                    CadInputResult items = await c.GetInteger("Enter number of items to array", 3, "", 2, 32767);
                    if (!items.Ok)
                        return;
                    bool fit = false;
                    CadInputResult second = await c.GetPoint("Specify second point or", origin, "Fit", false,
                        p => objects.Select(o => Geometry.Translate(o, p - origin)));
                    if (second.IsKeyword("Fit"))
                    {
                        fit = true;
                        second = await c.GetPoint("Specify second point", origin, "", false,
                            p => objects.Select(o => Geometry.Translate(o, (p - origin) * (1d / (items.Integer - 1)))));
                    }
                    if (!second.Ok)
                        return;
                    // With Fit the span is divided among the items. For 3 items and a second point
                    // (10,0) from the base, the copies land at (5,0) and (10,0). Without Fit they
                    // land at (10,0) and (20,0).
                    CadPoint step = fit ? (CadPoint)((second.Point - origin) * (1d / (items.Integer - 1))) : (CadPoint)(second.Point - origin);
                    List<CadEntity> array = new();
                    for (int i = 1; i < items.Integer; ++i)
                    {
                        CadPoint amount = step * i;
                        var created = ApplyTransform(c, objects, o => Geometry.Translate(o, amount), true);
                        if (created != null)
                            array.AddRange(created);
                    }
                    arrays.Add(array);
                    // When multiple is set, one array ends the command. Otherwise more copies may
                    // follow.
                    if (multiple)
                        break;
                    continue;
                }

                // A picked point gives second minus base. Enter at the first prompt uses the base
                // point itself as the vector, so base (5,2) moves the objects by (5,2). Other
                // results give a zero vector that is never applied.
                CadPoint displacement = next.Ok ? (CadPoint)(next.Point - origin) : ((useDefault || !next.None) ? default : origin);
                // Enter after a copy was recorded, or any other non-point result, falls to the
                // break below.
                if (next.Ok || (next.None && !useDefault))
                {
                    List<CadEntity>? created = ApplyTransform(c, objects, o => Geometry.Translate(o, displacement), copy);
                    if (created != null)
                    {
                        // LastPoint becomes the moved base point, or stays at the base point when
                        // ApplyTransform returns null.
                        c.LastPoint = origin + displacement;
                        // Only point picks in copy mode with multiple unset keep the loop going,
                        // and each pick is recorded as its own undo group.
                        if (copy && !multiple && next.Ok)
                            arrays.Add(created);
                        else
                            break;
                    }
                    else
                        c.LastPoint = origin;
                }
                else
                    break;
            }
            return;
        }
    }

    [CadCommand("OFFSET", "O", Name = "Offset", Summary = "Creates a parallel copy.", Flags = CadCommandFlags.NoUndoMarker)]
    public static async Task Offset(CadCommandContext c)
    {
        bool erase = c.Variables.GetFlag("OFFSETERASE");
        // The Layer choice is read from the editor's session defaults rather than from the
        // variables used for the other settings.
        bool currentLayer = c.Editor.SessionDefaults.GetValueOrDefault("OFFSETLAYER") == 1;
        c.Message($"Current settings: Erase source={(erase ? "Yes" : "No")}  Layer={(currentLayer ? "Current" : "Source")}  OFFSETGAPTYPE={c.Variables.GetInt("OFFSETGAPTYPE")}");
        // A stored distance of zero or less makes Through the default, which is why choosing
        // Through stores -1.
        double g = c.Variables.GetReal("OFFSETDIST");
        double distance = 0d;
        bool through;
        while (true)
        {
            CadInputResult d = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Distance, Prompt = "Specify offset distance or",
                Keywords = new[] { "Through", "Erase", "Layer" },
                Default = g > 0.0 ? CadCommandContext.Format(g) : "Through",
                AllowZero = false, AllowNegative = false,
            });
            if (d.IsKeyword("Erase"))
            {
                var er = await c.GetKeyword("Erase source object after offsetting?", "Yes No", erase ? "Yes" : "No");
                // Cancelling the sub-prompt returns to the distance prompt without changing the
                // setting.
                if (er.Status != CadInputStatus.Keyword)
                    continue;
                erase = er.IsKeyword("Yes");
                c.Variables.Set("OFFSETERASE", erase ? 1 : 0);
                continue;
            }
            if (d.IsKeyword("Layer"))
            {
                var la = await c.GetKeyword("Enter layer option for offset objects", "Current Source", currentLayer ? "Current" : "Source");
                if (la.Status != CadInputStatus.Keyword)
                    continue;
                currentLayer = la.IsKeyword("Current");
                c.Editor.SessionDefaults["OFFSETLAYER"] = currentLayer ? 1 : 0;
                continue;
            }
            if (d.IsKeyword("Through"))
            {
                through = true;
                c.Variables.Set("OFFSETDIST", -1);
            }
            else if (d.Ok)
            {
                through = false;
                distance = d.Number;
                c.Variables.Set("OFFSETDIST", distance);
            } else
            {
                // Any result other than a keyword or a valid distance ends the command before any
                // object is chosen.
                return;
            }

            break;
        }

        // Each pair records the offset and its source, so Undo can delete the offset and, in erase
        // mode, restore the source.
        List<(CadEntity Original, CadEntity Created)> history = new();
        while (true)
        {
            CadInputResult pick = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Entity, Prompt = "Select object to offset or", Filter = CadOffsetCurves.CanOffset,
                Keywords = new[] { "Exit", "Undo" }, Default = "Exit", AllowNone = true,
            });
            if (pick.IsKeyword("Undo"))
            {
                Remove(c, history);
                continue;
            }
            // Exit, Enter or cancel at the object prompt end the command.
            if (!pick.Ok)
                return;
            CadEntity source = pick.Entity!;
            bool multiple = false;
            while (true)
            {
                CadInputResult side = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Point,
                    Prompt = multiple ? (through ? "Specify through point or" : "Specify point on side to offset or") : (through ? "Specify through point or" : "Specify point on side to offset or"),
                    Keywords = multiple ? new[] { "Exit", "Undo" } : new[] { "Exit", "Multiple", "Undo" },
                    Default = multiple ? "next object" : "Exit", AllowNone = true,
                    Preview = p => Execute(source, p, true) is CadEntity shape ? new[] { shape } : Array.Empty<CadEntity>(),
                });
                if (side.IsKeyword("Exit"))
                    return;
                if (side.IsKeyword("Undo"))
                {
                    // The source is stepped back before Remove drops the newest pair, so the next
                    // offset starts again from that pair's original.
                    if (multiple && history.Count > 0)
                        source = history[^1].Original;
                    Remove(c, history);
                    continue;
                }
                if (side.IsKeyword("Multiple"))
                {
                    multiple = true;
                    continue;
                }
                if (!side.Ok)
                {
                    // In multiple mode a non-point result returns to object selection. Otherwise
                    // it ends the command.
                    if (multiple)
                        break;
                    return;
                }
                CadEntity? created = Execute(source, side.Point, false);
                // A failed offset, or one the document did not add, prompts again with the same
                // source.
                if (created == null || !Add(source, created))
                    continue;
                // In multiple mode each new offset becomes the source, so repeated picks build
                // outward from the last curve.
                if (multiple)
                    source = created;
                else
                    break;
            }
        }

        CadEntity? Execute(CadEntity source, CadPoint side, bool preview)
        {
            // In Through mode the amount is the distance from the picked point to its closest
            // point on the source. A point 3 units from the curve gives an offset of 3.
            double amount = through ? side.DistanceTo(CadCurves.ClosestPoint(source, side)) : distance;
            if (!CadOffsetCurves.TryOffset(source, amount, side, out CadEntity? created, out _) || created == null)
                return null;
            // The offset goes on the current layer or keeps the source's, as the Layer option says.
            created.Layer = currentLayer ? c.Document.CurrentLayer : source.Layer;
            return created;
        }

        bool Add(CadEntity original, CadEntity created)
        {
            // The created entity counts as added only when AddRange reports exactly one entity
            // added, and only then is it recorded and the source erased.
            bool added = c.AddRange(new[] { created }) == 1;
            if (added)
                history.Add((original, created));
            if (added && erase)
            {
                c.Erase(new[] { original });
            }
            return added;
        }

        void Remove(CadCommandContext context, List<(CadEntity Original, CadEntity Created)> created)
        {
            // Only the newest recorded offset is removed, and in erase mode its original is put
            // back. Nothing is removed when the list is empty.
            if (created.Count > 0)
            {
                context.Remove(context.FindAll(new[] { created[^1].Created }));
                // The erased source is added back so the document matches its state before that
                // offset.
                if (erase) context.AddRange(new[] { created[^1].Original }, false);
                created.RemoveAt(created.Count - 1);
            }
        }
    }
}
