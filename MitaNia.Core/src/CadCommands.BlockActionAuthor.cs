/*
 * Creates one dynamic-block action through prompts and attaches it to the block definition
 * returned by Authoring. First a parameter is taken from the caller or picked; Visibility,
 * Alignment and BasePoint parameters cannot be picked. Then the action type is checked against the
 * types listed for that parameter, and prompts gather the end point, stretch frame, objects, array
 * spacing and multiplier that the type needs. The action is added to dyn.Actions only after every
 * prompt has run, so a cancel that returns leaves the block unchanged.
 */
namespace MitaNia.Core;
public static partial class CadCommands
{
    public static async Task BAUTHOR(CadCommandContext c, CadBlockParameter? given, string? preset, string? end)
    {
        var dyn = Authoring(c); if (dyn == null) return;
        var parameter = given ?? await PickParameter(c, dyn, "Select parameter", x => x.Type is not "Visibility" and not "Alignment" and not "BasePoint");
        if (parameter == null) return;
        string actions = CadBlockPalette56.ActionsFor(parameter.Type);
        string kind;
        if (preset != null)
        {
            // The preset is matched case-insensitively against the space-separated list of allowed
            // types; an unlisted type gets a message and nothing is added.
            if (!actions.Split(' ').Contains(preset, StringComparer.OrdinalIgnoreCase)) { c.Message($"A {preset} action cannot be associated with a {parameter.Type} parameter."); return; }
            kind = preset;
        }
        else
        {
            // The first listed type is the default, and any result other than a keyword, such as a
            // cancel, ends the command.
            var kindPick = await c.GetKeyword("Enter action type", actions, actions.Split(' ')[0]);
            if (kindPick.Status != CadInputStatus.Keyword) return;
            kind = kindPick.Text!;
        }
        // Later checks compare exact case, so the type is normalised first: "stretch" becomes
        // "Stretch" and "POLARSTRETCH" becomes "PolarStretch".
        kind = kind.ToUpperInvariant() == "POLARSTRETCH" ? "PolarStretch" : char.ToUpperInvariant(kind[0]) + kind[1..].ToLowerInvariant();
        var action = new CadBlockAction { Type = kind, Parameter = parameter.Name, Name = dyn.UniqueName(kind) };
        // A supplied end is used only for Linear or Polar parameters; otherwise only Move,
        // Stretch, PolarStretch and Scale prompt for one.
        if (end != null && parameter.Type is "Linear" or "Polar")
        {
            action.Point = end;
        }
        else if (kind is "Move" or "Stretch" or "PolarStretch" or "Scale" && parameter.Type is "Linear" or "Polar")
        {
            action.Point = await PickParameterEnd(c, parameter);
        }
        if (kind is "Stretch" or "PolarStretch")
        {
            var stretchFrame = c.GetPoint("Specify first corner of stretch frame");
            var first = await stretchFrame;
            if (!first.Ok) return;
            var second = await c.GetPoint("Specify opposite corner", first.Point, "", false, p => new[] { new CadEntity { Kind = EntityKind.Polyline, Points = new List<CadPoint> {
                new CadPoint(first.Point.X, first.Point.Y, first.Point.Z), new CadPoint(p.X, first.Point.Y, first.Point.Z),
                new CadPoint(p.X, p.Y, first.Point.Z), new CadPoint(first.Point.X, p.Y, first.Point.Z),
                new CadPoint(first.Point.X, first.Point.Y, first.Point.Z)
            } } }, null);
            if (!second.Ok) return;
            // The frame is stored as min/max corners with Z set to 0, so corners (5,1) and (2,4)
            // give (2,1) and (5,4).
            action.FrameMin = new CadPoint(Math.Min(first.Point.X, second.Point.X), Math.Min(first.Point.Y, second.Point.Y), 0);
            action.FrameMax = new CadPoint(Math.Max(first.Point.X, second.Point.X), Math.Max(first.Point.Y, second.Point.Y), 0);
        }
        // Lookup actions act on no objects, so no selection is asked for.
        if (kind != "Lookup")
        {
            var objects = await c.SelectRequired(kind is "Stretch" or "PolarStretch" ? "Specify objects to stretch" : "Select objects");
            action.Objects = objects.Select(e => e.Id).ToList();
        }
        if (kind == "Array")
        {
            if (parameter.Type == "XY")
            {
                // For XY arrays a cancelled distance gives 0 spacing rather than ending the
                // command.
                var row = await c.GetDistance("Enter the distance between rows", default, 1);
                var col = await c.GetDistance("Enter the distance between columns", default, 1);
                action.RowSpacing = row.Ok ? row.Number : 0;
                action.ColumnSpacing = col.Ok ? col.Number : 0;
            }
            else
            {
                var spacing = await c.GetDistance("Enter the distance between columns", default, 1);
                if (!spacing.Ok) return;
                action.ColumnSpacing = spacing.Number;
            }
        }
        // This reads as Scale, or Move on a Linear or Polar parameter; a cancelled multiplier
        // keeps the action's default.
        if (kind == "Scale" || kind == "Move" && parameter.Type is "Linear" or "Polar")
        {
            var multiplier = await c.GetReal("Enter distance multiplier", 1, "", true, true, true);
            if (multiplier.Ok) action.Multiplier = multiplier.Number;
        }
        c.Touch();
        dyn.Actions.Add(action);
        c.Message($"{kind} action \"{action.Name}\" associated with {parameter.Name}.");
    }
}
