/*
 * Implements interactive editing commands. Each one prompts through the CadCommandContext, passes
 * the chosen entities to shared helpers (Reorder, BreakCurve, Connected, CadCurveOps.Join and the
 * array builders) and often reports a count with c.Message. Prompts run one after another with
 * await. A failed or cancelled prompt usually ends the command before anything is changed.
 * Entities are edited through c.Modify, c.Replace and c.Remove rather than directly.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    #region Modify and arrange

    public static async Task ModifyProperties(CadCommandContext c)
    {
        var selection = await c.SelectRequired("Select objects");
        // Besides a point, this prompt accepts the Properties keyword, which hands the whole
        // selection to the general property editor instead.
        var point = await c.GetPoint("Specify change point or", null, "Properties", true);
        if (point.IsKeyword("Properties"))
            await ChangeProperties(c, selection);
        else if (point.Ok)
        {
            // Each entity is handled by its kind: a line has its first vertex moved to the point,
            // and a circle has its center moved there. Kinds other than line, circle and text are
            // left unchanged.
            foreach (var item in selection)
                if (item.Kind == EntityKind.Line) c.Modify([item], entity => { entity.Points[0] = point.Point; return true; });
                else if (item.Kind == EntityKind.Circle) c.Modify([item], entity => { entity.Center = point.Point; return true; });
                else if (item.Kind == EntityKind.Text)
                {
                    // These prompts are asked once per text entity. Cancelling the height or
                    // rotation skips only that entity and moves on to the next one.
                    var height = await c.GetDistance("Specify new height", null, item.Height);
                    if (!height.Ok) continue;
                    // The stored rotation is converted from radians to degrees for the default, so
                    // 1.5708 is offered as about 90.
                    var rotation = await c.GetAngle("Specify new rotation angle", null, item.Rotation * 180 / Math.PI);
                    if (!rotation.Ok) continue;
                    var text = await c.GetString("Enter new text", item.Text, true);
                    c.Modify([item], entity =>
                    {
                        // The whole point list is replaced by the single picked point, which
                        // becomes the text's new position.
                        entity.Points = [point.Point];
                        entity.Height = height.Distance;
                        entity.Rotation = rotation.Angle;
                        // A null answer clears the text to an empty string.
                        entity.Text = text.Text ?? "";
                        return true;
                    });
                }
        }
    }

    public static async Task ChangeOrder(CadCommandContext c)
    {
        var selection = await c.SelectRequired("Select objects", null, true);
        // Back is the default when the user just confirms.
        var option = await c.GetKeyword("Enter object ordering option", "Above Under Front Back", "Back");
        if (option.IsKeyword("Above") || option.IsKeyword("Under"))
        {
            // Above and Under need a second selection to order the first one against.
            var reference = await c.SelectRequired("Select reference objects", null, true);
            Reorder(c, selection, option.IsKeyword("Above") ? Order.Above : Order.Under, reference);
        }
        else
            Reorder(c, selection, option.IsKeyword("Front") ? Order.Front : Order.Back);
    }

    public static async Task BringToFront(CadCommandContext c)
    {
        var option = await c.GetKeyword("Bring to front", "Text Dimensions Leaders All", "All");
        // With All, every entity in the space is taken. Otherwise an entity qualifies when the
        // chosen keyword matches the category string derived from its kind, and unlisted kinds map
        // to an empty string.
        var selection = c.Space.Where(e => option.Text == "All" || option.IsKeyword(e.Kind == EntityKind.Text ? "Text" :
            e.Kind is EntityKind.Dimension or EntityKind.Leader ? "Dimensions" :
            e.Kind is EntityKind.Leader ? "Leaders" : "")).ToList();
        Reorder(c, selection, Order.Front);
        c.Message($"{selection.Count} object(s) brought to front.");
    }

    public static async Task Break(CadCommandContext c)
    {
        var target = await c.GetEntity("Select object", CadCurves.IsCurve);
        if (!target.Ok) return;
        var breakPoint = await c.GetPoint("Specify break point");
        if (!breakPoint.Ok) return;
        // The picked point is first projected onto the curve. Passing it as both break points
        // splits the curve at one spot.
        var point = CadCurves.ClosestPoint(target.Entity!, breakPoint.Point);
        BreakCurve(c, target.Entity!, point, point);
    }

    public static async Task SelectTouching(CadCommandContext c)
    {
        var target = await c.GetEntity("Select object", null, "", false, true);
        if (!target.Ok) return;
        var touching = Connected(c, target.Entity!);
        c.Select(touching);
        c.Message($"{touching.Count} touching object(s) selected.");
    }

    #endregion

    #region Converting objects

    public static async Task JoinObjects(CadCommandContext c)
    {
        // Only these kinds can act as a source.
        var source = await c.SelectRequired("Select source object or multiple objects to join at once",
            entity => entity.Kind is EntityKind.Line or EntityKind.Arc or EntityKind.Ellipse or EntityKind.Polyline or EntityKind.Spline);
        double tolerance = Tolerance(c);
        List<CadEntity> entities;
        // With a single source, a second prompt collects the objects to join to it. With several
        // sources, they are joined directly.
        if (source.Count == 1)
        {
            var single = source[0];
            var more = new List<CadEntity>();
            if (single.Kind == EntityKind.Arc)
                while (true)
                {
                    // Arcs are picked one at a time until a pick fails. The cLose keyword is
                    // offered only on the first pick.
                    var addition = await c.GetEntity(more.Count == 0 ? "Select arcs to join to source or" : "Select arcs to join to source",
                        item => item.Kind is EntityKind.Arc or EntityKind.Circle or EntityKind.Ellipse or EntityKind.Ellipse or EntityKind.Spline, more.Count == 0 ? "cLose" : "", true);
                    if (addition.IsKeyword("cLose"))
                    {
                        // Resetting the angles to 0 and FullTurn turns the source arc into a full
                        // circle, and the command ends without any join.
                        c.Modify([single], entity =>
                        {
                            entity.Kind = EntityKind.Circle;
                            entity.StartAngle = 0;
                            entity.EndAngle = FullTurn;
                            return true;
                        });
                        c.Message("Arc converted to a circle.");
                        return;
                    }
                    if (!addition.Ok || addition.Entity is null) break;
                    more.Add(addition.Entity);
                }
            else
            {
                var selection = await c.GetSelection("Select objects to join",
                    item => item.Kind is EntityKind.Line or EntityKind.Arc or EntityKind.Ellipse or EntityKind.Polyline or EntityKind.Spline, false, false);
                // The source is excluded so it is never joined to itself.
                more.AddRange(selection.Objects.Where(item => item != single));
            }
            if (more.Count == 0) { c.Message("0 objects joined."); return; }
            // The source goes first so that the joins grow from it.
            source = [single, .. more];
        }
        entities = source.ToList();
        int count = 0, removed = 0;
        // The head entity is joined with the rest. On success the result goes back to the head so
        // it can absorb more. On failure the head is dropped.
        while (entities.Count > 1)
        {
            var first = entities[0];
            var (joined, remove) = CadCurveOps.Join(first, entities.Skip(1).ToList(), tolerance);
            entities.RemoveAt(0);
            // If Replace fails, nothing is removed and the head is simply discarded.
            if (joined is null || remove.Count == 0 || !c.Replace(first, joined)) continue;
            c.Remove(remove);
            removed += remove.Count;
            count++;
            foreach (var entity in remove) entities.Remove(entity);
            entities.Insert(0, joined);
        }
        // For example, if three lines merge in one Join call, removed is 2 and count is 1, giving
        // "3 objects converted to 1 object(s)".
        c.Message(removed == 0 ? "0 objects joined." : $"{removed + count} objects converted to {count} object(s).");
    }

    #endregion

    #region Array

    public static async Task ArraySelection(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        var type = await c.GetKeyword("Enter the type of array", "Rectangular Polar", "Rectangular");
        // Only the Polar keyword picks the polar array; any other answer builds a rectangular one.
        await (type.IsKeyword("Polar") ? PolarArray(c, entities, true) : RectangularArray(c, entities, true));
    }

    #endregion
}
