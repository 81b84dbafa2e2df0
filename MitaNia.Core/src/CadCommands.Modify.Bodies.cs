namespace MitaNia.Core;

/// <summary>COPYM, NCOPY and XPLODE: the copy and explode tools of RegisterModify.</summary>
public static partial class CadCommands
{
    /// <summary>COPYM: copies the selection again and again from one base point. Repeat copies by the last
    /// step once more; Divide and Measure fill a span from the last copy with evenly spaced copies.</summary>
    private static async Task CopyMultiple(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects to copy");
        var basePoint = await c.GetPoint("Base point");
        if (!basePoint.Ok) return;
        CadPoint origin = basePoint.Point, reached = origin, step = default;
        int count = 0;
        List<CadEntity> Copies(IEnumerable<CadPoint> offsets)
            => [.. offsets.SelectMany(offset => objects.Select(e => Geometry.Translate(Geometry.Clone(e), offset)))];
        void Place(List<CadPoint> offsets)
        {
            if (offsets.Count == 0) return;
            // The step is measured from the copy before the last one, so Repeat continues the same
            // spacing.
            step = offsets[^1] - (offsets.Count > 1 ? offsets[^2] : reached - origin);
            count += c.AddRange(Copies(offsets), false);
            reached = origin + offsets[^1];
        }
        while (true)
        {
            var next = await c.GetPoint("Second point or", reached, "Repeat Divide Measure", true, p => Copies([p - origin]));
            if (next.Ok) Place([next.Point - origin]);
            else if (next.IsKeyword("Repeat"))
            {
                if (count == 0) c.Message("No copy to repeat yet.");
                else Place([reached - origin + step]);
            }
            else if (next.IsKeyword("Divide") || next.IsKeyword("Measure"))
            {
                var end = await c.GetPoint("Second point", reached);
                if (!end.Ok) continue;
                var span = end.Point - reached;
                double length = span.Length;
                var offsets = new List<CadPoint>();
                if (next.IsKeyword("Divide"))
                {
                    var number = await c.GetInteger("Number of copies", 1, "", 1);
                    if (!number.Ok) continue;
                    for (int k = 1; k <= number.Integer; k++) offsets.Add(reached - origin + span * ((double)k / number.Integer));
                }
                else
                {
                    var distance = await c.GetDistance("Step distance", reached);
                    if (!distance.Ok || length <= 0) continue;
                    // Copies are placed only while they stay within the span.
                    for (int k = 1; k * distance.Number <= length + 1e-9; k++) offsets.Add(reached - origin + span * (k * distance.Number / length));
                }
                Place(offsets);
            }
            else break;
        }
        c.Message($"{count} object(s) copied.");
    }

    /// <summary>NCOPY: copies objects nested in block references and xrefs into the current space, in place
    /// or moved by a displacement.</summary>
    private static async Task NestedCopy(CadCommandContext c)
    {
        var picked = new List<CadEntity>();
        while (true)
        {
            var pick = await c.GetEntity("Select nested objects to copy", CadBlocks.IsReference, "", true, true);
            if (!pick.Ok) break;
            // The nested object is the part of the reference lying nearest the pick.
            var part = pick.Entity!.Native!.WorldParts().MinBy(e => Geometry.HitDistance(e, pick.Point));
            if (part is null) continue;
            picked.Add(part);
            c.Message(KindName(part) + " found.");
        }
        if (picked.Count == 0) return;
        var basePoint = await c.GetPoint("Specify base point or displacement <copy in place>", null, "", true);
        CadPoint delta = default;
        if (basePoint.Ok)
        {
            var second = await c.GetPoint("Specify second point of displacement or <use first point as displacement>", basePoint.Point, "", true);
            delta = second.Ok ? second.Point - basePoint.Point : basePoint.Point;
        }
        var copies = picked.Select(part =>
        {
            var copy = Geometry.Translate(Geometry.Clone(part), delta);
            // The copy stands on its own in the current space, detached from the block's source.
            copy.Source = null;
            return copy;
        }).ToList();
        c.Message($"{c.AddRange(copies, false)} object(s) copied.");
    }

    /// <summary>XPLODE: explodes the selection and gives the pieces a chosen color, layer or linetype, all
    /// three, or those of the exploded parent.</summary>
    private static async Task ExplodeWithProperties(CadCommandContext c)
    {
        var selected = await c.SelectRequired("Select objects to XPlode");
        var option = await c.GetKeyword("Enter an option", "All Color LAyer LType Inherit Explode", "Explode");
        if (option.Status != CadInputStatus.Keyword && !option.None) return;
        bool all = option.IsKeyword("All"), setColor = all || option.IsKeyword("Color"), setLayer = all || option.IsKeyword("LAyer"), setType = all || option.IsKeyword("LType");
        string? color = null, layer = null, lineType = null;
        if (setColor)
        {
            var answer = await c.GetString("Enter new color for exploded objects", "BYLAYER");
            if (!answer.Ok || !CadColorText.TryParse(answer.Text, out string parsed)) { c.Message("Invalid color."); return; }
            color = CadColorText.ToEntity(parsed);
        }
        if (setLayer)
        {
            var answer = await c.GetString("Enter new layer name for exploded objects", c.Variables.Get("CLAYER"));
            if (!answer.Ok) return;
            layer = c.Document.Layers.FirstOrDefault(l => l.Name.Equals(answer.Text.Trim(), StringComparison.OrdinalIgnoreCase))?.Name;
            if (layer is null) { c.Message("Layer " + answer.Text.Trim() + " not found."); return; }
        }
        if (setType)
        {
            var answer = await c.GetString("Enter new linetype name for exploded objects", "BYLAYER");
            if (!answer.Ok) return;
            // BYLAYER is stored as no linetype of the object's own.
            lineType = answer.Text.Trim().Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) ? null : answer.Text.Trim();
        }
        var originals = new List<CadEntity>();
        var pieces = new List<CadEntity>();
        foreach (var entity in selected)
        {
            var parts = ExplodePieces(entity, c.Document);
            if (parts is not { Count: > 0 }) continue;
            foreach (var part in parts)
            {
                part.Source = null;
                if (option.IsKeyword("Inherit")) { part.Layer = entity.Layer; part.Color = entity.Color; part.LineType = entity.LineType; }
                if (setColor) part.Color = color;
                if (setLayer) part.Layer = layer!;
                if (setType) part.LineType = lineType;
            }
            originals.Add(entity);
            pieces.AddRange(parts);
        }
        if (originals.Count > 0 && c.Exchange(originals, pieces, false))
            c.Message($"{originals.Count} object(s) exploded into {pieces.Count}.");
        else c.Message("0 objects exploded.");
    }
}
