using System.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    // SOLVIEW defines a view of the model's solids in a new viewport on the
    // current layout: from a UCS, or projected from a view SOLVIEW made before
    // (ortho, auxiliary or section). The view is kept as a record on the
    // document; SOLDRAW draws its profiles onto the view's own
    // VIS/HID/DIM/HAT layers.
    public static async Task Solview(CadCommandContext c)
    {
        var layout = ActiveLayout(c);
        if (layout == null)
        {
            c.Message("SOLVIEW works on a layout tab.");
            return;
        }
        var meshes = ModelMeshes(c.Document);
        if (meshes.Count == 0)
        {
            c.Message("The model has no solids.");
            return;
        }

        // UCS takes the view's frame from a UCS: the view looks along the
        // frame's Z axis with its Y axis as screen up.
        var opt = await c.GetKeyword("Enter an option", "Ucs Ortho Auxiliary Section", "Ucs");
        if (opt.Status != CadInputStatus.Keyword) return;

        var existingViews = SolViews(c.Document).ToList();
        var viewScale = 1.0;
        var section = false;
        var cutOrigin = new CadPoint();

        // The view direction and its screen-up axis.
        CadPoint axisZ, axisY;
        if (opt.IsKeyword("Ucs"))
        {
            var named = await c.GetKeyword(
                "Enter an option", "Named World Current", "Current");
            var frame = named.IsKeyword("World") ? CadUcs.Frame.World : CadUcs.Current(c.Document);
            if (named.IsKeyword("Named"))
            {
                // A named UCS is looked up as UCS Restore looks it up, ignoring case.
                var restore = await c.GetString("Enter name of UCS to restore", null, true);
                if (!restore.Ok) return;
                (string name, CadUcs.Frame frame) saved = CadUcs.Named(c.Document).FirstOrDefault(entry => entry.Item1.Equals(restore.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (saved.name == null) { c.Message("Could not find UCS \"" + restore.Text.Trim() + "\"."); return; }
                frame = saved.frame;
            }
            axisZ = frame.ZAxis;
            axisY = frame.YAxis;
            var scale = await c.GetReal("Enter view scale", 1);
            if (!scale.Ok) return;
            viewScale = scale.Number;
        }
        else
        {
        // ORTHO/AUXILIARY/SECTION are keywords of the first prompt, as
        // in AutoCAD, not options one level down.
        var side = await c.GetPoint(
                opt.IsKeyword("Ortho") ? "Specify side of viewport to project"
                : opt.IsKeyword("Section") ? "Specify first point of cutting plane"
                : "Specify first point of inclined plane");
        if (!side.Ok) return;
        // The parent is the first recorded view whose viewport on this layout contains the pick,
        // edges included: the pick is on paper, as the edge and sheet-centre tests below take it.
        var parent = existingViews.FirstOrDefault(v => layout.Viewports.FirstOrDefault(p => p.Id == v.Viewport)?.ContainsPaper(side.Point) == true);
        if (parent is null)
        {
            c.Message("Pick inside or on the edge of a viewport made by SOLVIEW.");
            return;
        }

        var sheet = layout.Viewports.First(p => p.Id == parent.Viewport);
        // The parent's screen frame.
        var (parentRight, parentUp) = CadDrawingViews.Axes(parent.Direction, parent.Up);
        // A projected view keeps the parent's scale.
        viewScale = parent.Scale;
        // Ortho derives the view direction instead of asking: the view
        // looks across the edge of the parent viewport nearest to the
        // picked side.
        if (opt.IsKeyword("Ortho"))
        {
            var paperView = sheet.PaperBounds;
            var picked = side.Point;
            double left = Math.Abs(picked.X - paperView.MinX), right = Math.Abs(picked.X - paperView.MaxX);
            double near = Math.Abs(picked.Y - paperView.MinY), far = Math.Abs(picked.Y - paperView.MaxY);
            // The picked point's distance to each edge of the parent's paper rectangle; the
            // smallest wins, and ties resolve right, then left, then far, then near.
            var nearest = new[] { left, right, near, far }.Min();
            (axisZ, axisY) = nearest == right ? (parentRight, parentUp)
                : nearest == left ? (parentRight * -1, parentUp)
                : nearest == far ? (parentUp, parent.Direction * -1)
                : (parentUp * -1, parent.Direction);
        }
        else
        {
            {
            var second = await c.GetPoint(
                opt.IsKeyword("Section") ? "Specify second point of cutting plane"
                    : "Specify second point of inclined plane", side.Point);
            if (!second.Ok) return;
            var toward = await c.GetPoint("Specify side to view from");
            if (!toward.Ok) return;
            var cut = second.Point - side.Point;
            if (cut.Length < 1e-9) return;
            // The in-plane normal of the picked line, turned toward the side point picked next;
            // e.g. a cut from (0,0) to (2,0) gives (0,2,0), flipped to (0,-2,0) if that side point
            // lies below the line.
            var normal = new CadPoint(-cut.Y, cut.X, 0);
            if (CadVector.Dot(toward.Point - side.Point, normal) < 0) normal *= -1;
            normal = CadVector.Normalize(normal);
            // The view looks along the plane's normal, with the parent's
            // view direction as screen up.
            axisZ = parentRight * normal.X + parentUp * normal.Y;
            axisY = parent.Direction;
            if (opt.IsKeyword("Section"))
            {
                section = true;
                // The side point mapped from paper to the parent's drawing: offset from the sheet
                // center, divided by the sheet scale, added to the view center. At scale 0.5 an
                // offset of 10 on paper is 20 in the drawing.
                var parentCenter = sheet.ViewCenter + (side.Point - sheet.Center) * (1 / sheet.Scale);
                // The picked point carried from the parent's drawing into
                // model space.
                var anchor = PlaneOrigin(meshes);
                // This inverts SOLDRAW's ToView: the drawing offset from the parent's region,
                // re-expanded along right and up from the same PlaneOrigin anchor.
                cutOrigin = anchor + parentRight * (parentCenter.X - parent.Region.X)
                    + parentUp * (parentCenter.Y - parent.Region.Y);
            }
            }
        }
        }
        var center = await c.GetPoint("Specify view center");
        if (!center.Ok) return;
        var corner1 = await c.GetPoint("Specify first corner of viewport", center.Point);
        if (!corner1.Ok) return;
        var corner2 = await c.GetPoint("Specify opposite corner of viewport", corner1.Point);
        if (!corner2.Ok) return;
        var name = await c.GetString("Enter view name");
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        var viewName = name.Text.Trim();

        // Checked only after all picks, so a clash with an existing view name discards the input;
        // the match ignores case, as layer names do.
        if (existingViews.Any(v => v.Name.Equals(viewName, StringComparison.OrdinalIgnoreCase)))
        {
            c.Message($"A view named {viewName} exists.");
            return;
        }

        var model = Geometry.Bounds(c.Document.Entities);
        // At least 1, so a flat or empty model still gives the views distinct places.
        var scaled = Math.Max(1.0, Math.Max(model.Width, model.Height));
        // Each new view's drawing goes beyond the right side of the model, three model sizes
        // further per existing view, so views drawn in model space don't overlap the model or each
        // other.
        var viewDrawn = new CadPoint(
            model.MaxX + scaled * 2 + scaled * 3 * existingViews.Count, model.MinY + model.Height / 2, 0);
        var paperWidth = Math.Abs(corner1.Point.X - corner2.Point.X);
        var paperHeight = Math.Abs(corner1.Point.Y - corner2.Point.Y);
        // A degenerate viewport rectangle is rejected before any document change begins.
        if (paperWidth < 1e-6 || paperHeight < 1e-6) return;

        var viewport = new CadPaperViewport
        {
            Center = new((corner1.Point.X + corner2.Point.X) / 2,
                (corner1.Point.Y + corner2.Point.Y) / 2, 0),
            Width = paperWidth, Height = paperHeight,
            ViewHeight = paperHeight / viewScale, Layer = "VPORTS", Locked = false
        };
        // Places the picked view center at the viewport's paper center: the paper offset from the
        // view center, divided by the scale, shifts the model-space view center.
        viewport.ViewCenter = viewDrawn + (viewport.Center - center.Point) * (1 / viewScale);

        // One layer set per view: the view's viewport freezes the other
        // views' layers, so a sheet shows one view.
        c.BeginChange();
        foreach (var role in new[] { "VIS", "HID", "DIM", "HAT" })
        {
            var layerName = $"{viewName}-{role}";
            if (!c.Document.Layers.Any(l => l.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase)))
                c.Document.Layers.Add(new CadLayer
                {
                    Name = layerName,
                    LineType = role == "HID"
                        && c.Document.LineTypes.Any(t => t.Name.Equals("HIDDEN", StringComparison.OrdinalIgnoreCase)) ? "HIDDEN" : "Continuous"
                });
        }
        if (!c.Document.Layers.Any(l => l.Name.Equals("VPORTS", StringComparison.OrdinalIgnoreCase)))
            c.Document.Layers.Add(new CadLayer { Name = "VPORTS" });
        // The new viewport hides every earlier view's layers, whatever layout they are on.
        viewport.FrozenLayers = existingViews.SelectMany(v => new[] { "VIS", "HID", "DIM", "HAT" }
            .Select(s => $"{v.Name}-{s}")).ToList();
        // Validation runs after the layers are added, so a rejected viewport leaves its new layers
        // in the document.
        if (!viewport.TryValidate(out var invalid))
        {
            c.Message(invalid!);
            return;
        }
        layout.Viewports.Add(viewport);

        // Every other view drawn on this layout also freezes the new view's
        // layers in its viewport.
        foreach (var other in existingViews.Where(v => v.Layout == layout.Id && v.Viewport != Guid.Empty))
        {
            var sv = layout.Viewports.FirstOrDefault(p => p.Id == other.Viewport);
            if (sv is null) continue;
            // The viewport is replaced by a changed clone rather than edited where it stands;
            // Union keeps each layer name once, ignoring case.
            var refreshed = sv.Clone(true);
            refreshed.FrozenLayers = refreshed.FrozenLayers
                .Union(new[] { "VIS", "HID", "DIM", "HAT" }.Select(s => $"{viewName}-{s}"),
                    StringComparer.OrdinalIgnoreCase).ToList();
            layout.Viewports[layout.Viewports.IndexOf(sv)] = refreshed;
        }

        // Only the direction is normalized; the up axis is stored as derived.
        SaveSolView(c.Document, new SolView(viewName, CadVector.Normalize(axisZ), axisY,
            viewport.Id, layout.Id, viewScale, viewDrawn, section, cutOrigin));
        c.Editor.MarkModified();
        c.Message($"View {viewName} created; SOLDRAW draws its profiles.");
    }

    // SOLDRAW draws the views SOLVIEW made: each chosen view's old profiles
    // are removed, then its visible and hidden edges are projected onto the
    // view's VIS and HID layers; a section view draws the solids behind the
    // cut and hatches the cut faces on its HAT layer.
    public static async Task Soldraw(CadCommandContext c)
    {
        var views = SolViews(c.Document).ToList();
        if (views.Count == 0)
        {
            c.Message("There are no views made by SOLVIEW.");
            return;
        }
        var chosen = new List<SolView>();
        var layout = ActiveLayout(c);
        while (true)
        {
            // ALL takes every SOLVIEW view, on any layout; any other input ends the picking.
            var pick = await c.GetPoint("Select viewports to draw", null, "ALL", true);
            if (pick.IsKeyword("ALL"))
            {
                chosen = views;
                break;
            }
            if (!pick.Ok) break;
            // A pick selects only a view whose viewport is on the active layout and whose paper
            // rectangle contains the point, edges included.
            var picked = views.FirstOrDefault(v => layout != null && v.Layout == layout.Id
                && layout.Viewports.Any(p => p.Id == v.Viewport
                    && pick.Point.X >= p.PaperBounds.MinX && pick.Point.X <= p.PaperBounds.MaxX
                    && pick.Point.Y >= p.PaperBounds.MinY && pick.Point.Y <= p.PaperBounds.MaxY));
            if (picked is null)
            {
                c.Message("That is not a SOLVIEW viewport.");
                continue;
            }
            // Picking the same viewport twice draws it once.
            if (!chosen.Contains(picked)) chosen.Add(picked);
        }
        if (chosen.Count == 0) return;

        using (c.InModelSpace())
        {
            var meshes = ModelMeshes(c.Document);
            // One origin for every view, the same anchor SOLVIEW used to place section cuts.
            var origin = PlaneOrigin(meshes);
            var count = 0;
            foreach (var view in chosen)
            {
                string LayerOf(string role) => $"{view.Name}-{role}";
                // The old VIS, HID and HAT entities go first so a redraw replaces them; DIM is
                // left untouched.
                c.Remove(c.Document.Entities.Where(e => new[] { "VIS", "HID", "HAT" }
                    .Any(role => string.Equals(e.Layer, LayerOf(role), StringComparison.OrdinalIgnoreCase))).ToList());

                var drawn = meshes;
                var (right, upAxis) = CadDrawingViews.Axes(view.Direction, view.Up);
                CadPoint ToView(CadPoint p) => view.Region
                    + new CadPoint(CadVector.Dot(p - origin, right), CadVector.Dot(p - origin, upAxis), 0);
                if (view.Section)
                {
                    // The half-space reaches past every vertex of the model.
                    var reach = meshes.SelectMany(m => m.Vertices).Max(p => (p - view.CutOrigin).Length) * 2 + 1;
                    var removed = CadSolids.HalfSpace(view.CutOrigin, view.Direction, reach);
                    // Solids fully removed by the cut are dropped so the projection sees only what
                    // lies behind it.
                    drawn = meshes.Select(m => ConstructiveSolidGeometry.Subtract(m, removed)).Where(m => m.Faces.Count > 0).ToList();
                    foreach (var mesh in meshes)
                    {
                        // The cut faces come from the uncut meshes, one hatch per closed section
                        // loop.
                        foreach (var loop in CadSolids.Section(mesh, view.CutOrigin, view.Direction))
                        {
                            var outline = loop.Select(ToView).ToList();
                            var hatch = new CadEntity
                            {
                                Kind = EntityKind.Hatch, HatchPattern = c.Variables.Get("SECTIONHATCH"), HatchScale = 1,
                                HatchLoops = new List<List<CadPoint>>(1) { outline }, Layer = LayerOf("HAT")
                            };
                            // The pattern's line families are built as the other section views build
                            // them; a pattern that cannot be built falls back to SOLID.
                            if (!CadHatchPatterns.Rebuild(hatch, c.Document.Units == "mm")) { hatch.HatchPattern = "SOLID"; hatch.HatchLines = null; }
                            if (c.Add(hatch, false))
                                count++;
                        }
                    }
                }

                // Projected at scale 1 relative to the origin, then shifted by the view's region,
                // matching ToView's placement of the hatches.
                var (visible, hidden) = CadDrawingViews.Project(drawn, view.Direction, view.Up, origin, 1);
                foreach (var (start, end) in visible)
                {
                    if (c.Add(new CadEntity
                        {
                            Kind = EntityKind.Line, Points = new List<CadPoint>(2) { view.Region + start, view.Region + end },
                            Layer = LayerOf("VIS")
                        }, false))
                        count++;
                }
                foreach (var (start, end) in hidden)
                {
                    if (c.Add(new CadEntity
                        {
                            Kind = EntityKind.Line, Points = new List<CadPoint>(2) { view.Region + start, view.Region + end },
                            Layer = LayerOf("HID")
                        }, false))
                        count++;
                }
            }
            c.Message($"{chosen.Count} view(s) drawn, {count} object(s).");
        }
    }
}
