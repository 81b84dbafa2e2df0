/*
 * Implements interactive drawing commands that prompt through the command context, stop early when
 * an input is cancelled or rejected, and add the new entities in one AddRange call. DIVIDE and
 * MEASURE place point entities along a picked curve by arc length through CadCurves. BREAKLINE
 * loops over option keywords that change settings stored on c.Editor, so they carry over to later
 * runs, and then asks for two points and a symbol location with a preview. BASEVIEW and
 * VIEWPROJECTION build drawing views from model-space meshes and pass them to ProjectViews for
 * further views.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task DivideAsync(CadCommandContext c)
    {
        CadInputResult result = await c.GetEntity("Select object to divide", CadCurves.IsCurve);
        if (!result.Ok)
            return;

        // The 2 to 32767 range bounds the loop below; answering Block only prints a message and
        // ends the command.
        CadInputResult count = await c.GetInteger("Enter the number of segments or", null, "Block", minimum: 2, maximum: 32767);
        if (count.IsKeyword("Block"))
        {
            c.Message("DIVIDE Block: insert blocks with MEASURE/DIVIDE after defining the block with BLOCK.");
            return;
        }

        if (!count.Ok)
            return;

        CadEntity curve = result.Entity!;
        double length = CadCurves.Length(curve);
        bool closed = curve.Kind is EntityKind.Circle or EntityKind.Ellipse
            || (curve.Kind == EntityKind.Polyline && curve.Closed);
        List<CadEntity> points = [];
        // Open curves start at i=1 so no point lands on the start point; closed curves start at 0
        // because start and end coincide. Example: count 4 on an open line of length 8 gives
        // points at 2, 4 and 6, while a circle of circumference 8 gives 0, 2, 4 and 6. Distances
        // where TryPointAt fails add no point.
        for (int i = closed ? 0 : 1; i < count.Integer; i++)
        {
            if (CadCurves.TryPointAt(curve, length * i / count.Integer, out CadPoint point, out _))
                points.Add(PointEntity(point));
        }

        c.AddRange(points);
    }

    public static async Task MeasureAsync(CadCommandContext c)
    {
        CadInputResult result = await c.GetEntity("Select object to measure", CadCurves.IsCurve);
        if (!result.Ok)
            return;

        CadInputResult segment = await c.GetDistance("Specify length of segment or", null, null, "Block");
        if (segment.IsKeyword("Block"))
        {
            c.Message("MEASURE Block: define the block with BLOCK first.");
            return;
        }

        if (!segment.Ok)
            return;

        CadEntity curve = result.Entity!;
        double length = CadCurves.Length(curve);
        bool closed = curve.Kind is EntityKind.Circle or EntityKind.Ellipse
            || (curve.Kind == EntityKind.Polyline && curve.Closed);
        // For open curves picked nearer the end, distances are measured back from the end, so any
        // leftover partial segment falls at the start instead.
        bool reversed = !closed && Geometry.Distance(result.Point, CadCurves.EndPoint(curve))
            < Geometry.Distance(result.Point, CadCurves.StartPoint(curve));
        List<CadEntity> points = [];
        int count = 0;
        // The tolerance scales with the curve length, so a point that would land on the end up to
        // rounding is not placed. Example: length 10 and segment 3 give distances 3, 6 and 9.
        // count grows on every step, including failed TryPointAt calls, and caps the loop at
        // 32767.
        for (double distance = segment.Number; distance < length - 1e-9 * Math.Max(1, length) && count < 32767; count++)
        {
            if (CadCurves.TryPointAt(curve, reversed ? length - distance : distance, out CadPoint point, out _))
                points.Add(PointEntity(point));
            distance += segment.Number;
        }

        if (count >= 32767)
            c.Message("Measurement limited to 32767 points.");

        c.AddRange(points);
    }

    public static async Task BreaklineAsync(CadCommandContext c)
    {
        // A size of 1 is used when the editor has no stored size.
        double size = c.Editor.BreaklineSize ?? 1;

        c.Message(BreaklinePrompt(c, size));
        CadInputResult first = await c.GetPoint("Specify first point for breakline or", null, "Block Size Extension");
        // Each keyword answer updates a setting and then re-prompts; the loop ends on a point, a
        // cancel or any other status.
        while (first.Status == CadInputStatus.Keyword)
        {
            if (first.IsKeyword("Size"))
            {
                CadInputResult value = await c.GetDistance("Breakline symbol size", null, size);
                // Non-positive sizes are ignored; the chained assignment updates both the local
                // size and the stored one.
                if (value.Ok && value.Number > 0)
                    c.Editor.BreaklineSize = size = value.Number;
            }
            else if (first.IsKeyword("Extension"))
            {
                CadInputResult value = await c.GetDistance("Breakline extension distance", null, c.Editor.BreaklineExtension, allowZero: true);
                if (value.Ok)
                    c.Editor.BreaklineExtension = value.Number;
            }
            else
            {
                // An empty answer leaves the current block setting unchanged.
                CadInputResult block = await c.GetString("Enter block name <" + (c.Editor.BreaklineBlock ?? "BRKLINE.DWG") + ">", allowEmpty: true);
                if (block.Ok && block.Text.Trim().Length > 0)
                {
                    string name = block.Text.Trim();
                    // Naming the default block in either form clears BreaklineBlock to null.
                    if (name.Equals("BRKLINE", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("BRKLINE.DWG", StringComparison.OrdinalIgnoreCase))
                    {
                        c.Editor.BreaklineBlock = null;
                    }
                    else
                    {
                        // Only a block that already exists in the document is accepted.
                        CadBlock? found = CadBlocks.Find(c.Document, name);
                        if (found is not null)
                            c.Editor.BreaklineBlock = found.Name;
                        else
                            c.Message("Block \"" + name + "\" not found in this drawing; BRKLINE.DWG is kept.");
                    }
                }
            }

            c.Message(BreaklinePrompt(c, size));
            first = await c.GetPoint("Specify first point for breakline or", null, "Block Size Extension");
        }

        if (!first.Ok)
            return;

        CadInputResult second = await c.GetPoint("Specify second point for breakline", first.Point);
        if (!second.Ok)
            return;
        if (Geometry.Distance(first.Point, second.Point) < 1e-9)
        {
            c.Message("The breakline needs two different points.");
            return;
        }

        CadPoint middle = (first.Point + second.Point) * 0.5;
        string? blockName = c.Editor.BreaklineBlock;
        // block2 is null when no block name is stored or when the stored name no longer resolves
        // in the document.
        CadBlock? block2 = blockName is null ? null : CadBlocks.Find(c.Document, blockName);
        CadInputResult where = await c.Request(new CadInputRequest
        {
            Kind = CadInputKind.Point,
            Prompt = "Specify location for break symbol",
            Default = "Midpoint",
            HiddenKeywords = ["Midpoint"],
            Preview = BreaklinePreview(c, block2, first, second, size),
            AllowNone = true
        });

        // Pressing Enter or giving the hidden Midpoint keyword places the symbol midway between
        // the two points.
        if (where.None || where.Status == CadInputStatus.Keyword)
            where = new CadInputResult(CadInputStatus.Ok, middle);

        if (where.Ok)
            c.AddRange(BreaklineAt(c, block2, first, second, size, where.Point));
    }

    public static async Task BaseViewAsync(CadCommandContext c)
    {
        // The meshes are collected once and reused for the base view and its projections.
        List<CadMeshData> meshes = ModelMeshes(c);
        if (meshes.Count == 0)
        {
            c.Message("There are no 3D objects (solids or meshes) in model space.");
            return;
        }

        CadInputResult orientation = await c.GetKeyword("Select orientation", "Current Top Bottom Left Right Front Back SEiso SWiso NEiso NWiso", defaultKeyword: "Front");
        // Only a keyword answer continues. "Current" is then treated as Front.
        if (orientation.Status != CadInputStatus.Keyword)
            return;

        (CadPoint direction, CadPoint up) = CadDrawingViews.Orientation(orientation.Text == "Current" ? "Front" : orientation.Text);
        CadInputResult style = await c.GetKeyword("Select style", "Visible Hidden", defaultKeyword: "Hidden");
        // VIEWBASESCALE is the default only when it is positive, otherwise 1. The style answer is
        // not checked, so any answer other than Hidden gives the visible style.
        CadInputResult scale = await c.GetReal("Enter scale", c.Variables.GetReal("VIEWBASESCALE") > 0 ? c.Variables.GetReal("VIEWBASESCALE") : 1);
        if (!scale.Ok)
            return;

        CadInputResult point = await c.GetPoint("Specify location of base view");
        if (!point.Ok)
            return;

        string name = CadBlocks.UniqueName(c.Document, "VIEW-");
        CadDrawingViews.Definition definition = new(name, "base", direction, up, scale.Number, style.IsKeyword("Hidden"));
        CreateView(c, definition, point.Point, meshes);
        c.Message("Base view " + name + " created.");
        // After the base view exists, ProjectViews continues with views projected from it at the
        // same location.
        await ProjectViews(c, definition, point.Point, meshes);
    }

    public static async Task ViewProjectionAsync(CadCommandContext c)
    {
        CadInputResult parent = await c.GetPoint("Select parent view");
        if (!parent.Ok)
            return;

        (CadEntity reference, CadDrawingViews.Definition parentDefinition)? view = PickView(c, parent.Point);
        // PickView yields null when the picked point hits no drawing view.
        if (view is null)
        {
            c.Message("Select a drawing view.");
            return;
        }

        // Projections are placed relative to the selected view's own BasePoint, not the clicked
        // point, and the meshes are collected from model space again.
        CadPoint viewLocation = view.Value.reference.Native!.BasePoint;
        await ProjectViews(c, view.Value.parentDefinition, viewLocation, ModelMeshes(c));
    }

}
