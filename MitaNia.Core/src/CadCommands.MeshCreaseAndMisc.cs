/*
 * Runs a set of interactive drawing commands that prompt through the command context and stop
 * quietly when a prompt is cancelled or gives no usable answer. Results go to one of three places:
 * system variables, the entity list of the current space (reordered in place), or layout,
 * selection and edit calls on the context. The mesh and break commands hand their picks to shared
 * edit helpers. Filtered selection relies on MatchesWildcard, which turns `*` and `?` patterns
 * into anchored, case-insensitive regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task CreaseMesh(CadCommandContext c)
    {
        List<(CadEntity, List<(int, int)>)> picked = await PickMeshEdges(c, "Select mesh subobjects to crease");
        // An empty pick ends the command before the crease value is asked for.
        if (picked.Count == 0)
            return;
        CadInputResult r = await c.GetReal("Specify crease value", -1d, "Always", true, true, true);
        if (!r.Ok && !r.IsKeyword("Always"))
            return;
        // Choosing Always gives -1, and cancelling ends the command. The same value is offered as the default, so
        // -1 stands for the Always crease.
        double crease = r.IsKeyword("Always") || !r.Ok ? -1d : r.Number;
        EditMeshes(c, picked, (mesh, edges) => SetEdgeCrease(mesh, edges, crease));
    }

    private static async Task ConvertMeshes(CadCommandContext c)
    {
        // The default keyword comes from FACETERMESHTYPE: 1 gives Quad, 2 gives Triangle, and any
        // other value gives Smooth.
        switch ((await c.GetKeyword("Mesh type for conversions", "Smooth Quad Triangle", c.Variables.GetInt("FACETERMESHTYPE") == 1 ? "Quad" : c.Variables.GetInt("FACETERMESHTYPE") == 2 ? "Triangle" : "Smooth", false)))
        {
            case { Status: CadInputStatus.Keyword } r:
                // Writes the mapping back the other way, so Smooth is stored as 0.
                c.Variables.Set("FACETERMESHTYPE", r.IsKeyword("Quad") ? "1" : r.IsKeyword("Triangle") ? "2" : "0");
                // The smoothness level is only asked for after a mesh type keyword is chosen, so
                // cancelling the first prompt leaves both variables unchanged.
                switch ((await c.GetInteger("Smoothness level after conversion (0 = none)", c.Variables.GetInt("FACETERSMOOTHLEV"), "", 0, 4, true)))
                {
                    case { Ok:true} n:
                        c.Variables.Set("FACETERSMOOTHLEV", n.Integer.ToString(CultureInfo.InvariantCulture));
                        break;
                }
                break;
        }
    }

    private static async Task SetTileMode(CadCommandContext c)
    {
        // The default is 0 while a layout is active and 1 otherwise.
        CadInputResult r = await c.GetInteger("Enter new value for TILEMODE", c.Document.ActiveLayoutId.HasValue ? 0 : 1, "", 0, 1, false);
        if (!r.Ok)
            return;
        if (r.Integer == 1)
        {
            c.Ui("LAYOUTCMD LAYOUT SET Model");
            return;
        }
        // With TILEMODE 0, the layout with the lowest TabOrder is made current.
        CadLayout? first = c.Document.Layouts.OrderBy(l => l.TabOrder).FirstOrDefault();
        if (first is not null)
            c.Ui("LAYOUTCMD LAYOUT SET " + first.Name);
        else
            c.Message("There is no layout.");
    }

    private static async Task SetWorkspace(CadCommandContext c)
    {
        CadInputResult r = await c.GetString("Enter new value for WSCURRENT", c.Variables.Get("WSCURRENT"), true);
        // A blank or whitespace-only answer keeps the current workspace, and any stored value is
        // trimmed.
        if (!r.Ok || r.Text.Trim().Length == 0)
            return;
        c.Variables.Set("WSCURRENT", r.Text.Trim());
    }

    private static async Task ViewTransitions(CadCommandContext c)
    {
        // VTENABLE is a sum of flags, so for example 3 means pan/zoom (1) plus rotation (2). Each
        // prompt is saved on its own, so cancelling this one still leads to the duration prompt.
        CadInputResult enable = await c.GetInteger("Enter VTENABLE (0 off, 1 pan/zoom, 2 rotation, 4 scripts; sum)", c.Variables.GetInt("VTENABLE"), "", 0, 7, true);
        if (enable.Ok)
            c.Variables.Set("VTENABLE", enable.Integer.ToString(CultureInfo.InvariantCulture));
        CadInputResult duration = await c.GetInteger("Enter VTDURATION (milliseconds)", c.Variables.GetInt("VTDURATION"), "", 0, 5000, true);
        if (duration.Ok)
            c.Variables.Set("VTDURATION", duration.Integer.ToString(CultureInfo.InvariantCulture));
    }

    private static async Task ConvertObjects(CadCommandContext c)
    {
        switch ((await c.GetKeyword("Enter type of objects to convert", "Hatch Polyline All", "All", false)).Status)
        {
            // Only reports a message and changes no entity. Any non-keyword answer ends the
            // command silently.
            case CadInputStatus.Keyword: c.Message("0 objects converted: polylines and hatches are already in the optimized format."); break;
        }
    }

    private async static Task ArrangeByColor(CadCommandContext c)
    {
        IReadOnlyList<CadEntity> selected = await c.SelectRequired("Select objects", null, false);
        CadInputResult o = await c.GetKeyword("Arrange by color [Front/Back]", "Front Back", "Front", false);
        if (o.Status != CadInputStatus.Keyword)
            return;
        HashSet<Guid> chosen = selected.Select(e => e.Id).ToHashSet();
        // Ranks hatches 0, text 1, images 4 and everything else 2. OrderBy is stable, so ties keep
        // their selection order.
        List<CadEntity> ordered = selected.OrderBy(e =>
        e.Kind == EntityKind.Hatch ? 0 : e.Kind is EntityKind.Text ? 1 :
 e.Kind is EntityKind.Image ? 4 : 2).ToList();
        // Example: a hatch, a line and an image rank 0, 2 and 4. Front reverses them to image,
        // line, hatch, so the hatch ends up last in the list.
        if (o.IsKeyword("Front"))
            ordered.Reverse();
        // The undo point is opened before the space list is changed.
        c.BeginChange();
        List<CadEntity> space = c.Space;
        // Unselected entities keep their relative order.
        List<CadEntity> unselected = [.. space.Where(e => !chosen.Contains(e.Id))];
        // Front appends the arranged objects after the rest, and Back puts them before the rest.
        List<CadEntity> result = o.IsKeyword("Front") ? [..unselected, ..ordered] : [..ordered, ..unselected];
        // Clear and AddRange act on the same list returned by c.Space, so the space is rewritten
        // in place.
        space.Clear();
        space.AddRange(result);
        c.Editor.MarkModified();
        c.Message($"{ordered.Count} object(s) arranged by color.");
    }

    private static async Task SelectByFilter(CadCommandContext c)
    {
        CadInputResult kind = await c.GetString("Object type (* for any)", "*", true);
        if (!kind.Ok)
            return;
        CadInputResult layer = await c.GetString("Layer (wildcards allowed)", "*", true);
        if (!layer.Ok)
            return;
        CadInputResult color = await c.GetString("Color (ACI, BYLAYER or *)", "*", true);
        if (!color.Ok)
            return;
        // An empty answer counts as `*`, which matches everything.
        string k = kind.Text.Trim().Length == 0 ? "*" : kind.Text.Trim();
        string l = layer.Text.Trim().Length == 0 ? "*" : layer.Text.Trim();
        string co = color.Text.Trim().Length == 0 ? "*" : color.Text.Trim();
        // Types are matched by their enum name, for example `Hatch`.
        List<CadEntity> matches = c.Space.Where(e => MatchesWildcard(e.Kind.ToString(), k) && MatchesWildcard(e.Layer, l) && MatchesWildcard(e.Color, co)).ToList();
        c.Select(matches);
        c.Message($"{matches.Count} object(s) found and selected.");
    }

    private static bool MatchesWildcard(string? value, string pattern)
    {
        // Returning here for `*` also accepts null values without building a regular expression.
        if (pattern == "*")
            return true;
        // Regex.Escape turns `*` into `\*` and `?` into `\?`, which are then widened. For example,
        // `WALL*` becomes `^WALL.*$`, which matches `wall-2` without regard to case.
        string expression = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(value ?? "", expression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static async Task BreakObject(CadCommandContext c)
    {
        // Only curves, rays and xlines can be picked.
        CadInputResult picked = await c.GetEntity("Select object", e => CadCurves.IsCurve(e) || e.Kind is EntityKind.Ray or EntityKind.XLine, "", false, false);
        if (!picked.Ok)
            return;
        CadEntity target = picked.Entity;
        // The pick point is moved onto the object and serves as the first break point.
        CadPoint first = CadCurves.ClosestPoint(target, picked.Point);
        CadInputResult second = await c.GetPoint("Specify second break point or", null, "First", false, null, null);
        // The First keyword replaces the pick point with an explicitly chosen first point, and
        // that point then becomes the base of the second prompt.
        if (second.IsKeyword("First"))
        {
            CadInputResult p = await c.GetPoint("Specify first break point", null, "", false, null, null);
            if (!p.Ok)
                return;
            first = CadCurves.ClosestPoint(target, p.Point);
            second = await c.GetPoint("Specify second break point", first, "", false, null, null);
        }
        // Cancelling on either path ends the command without breaking anything.
        if (!second.Ok)
            return;
        // The second point is moved onto the object as well before the curve is split.
        BreakCurve(c, target, first, CadCurves.ClosestPoint(target, second.Point));
    }
}
