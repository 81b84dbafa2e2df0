/*
 * Maps 3D solid, view-section and pattern-hatch command names and aliases to handlers in a
 * CadCommandRegistry. The handlers select entities, read their world meshes and add, replace or
 * remove entities through the command context. Booleans combine world meshes with
 * ConstructiveSolidGeometry after region selections get a chance at RegionBoolean. SOLIDEDIT keeps
 * a list of undo closures that face colour edits push onto and the top-level Undo pops. SOLVIEW
 * records live in document variables as semicolon-separated key=value text: SaveSolView writes it
 * and SolViews reads it back.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>Registers 3D solid commands.</summary>
    private static void RegisterSolids(CadCommandRegistry r)
    {
        // BOX and WEDGE share one handler, and the flag is true only for WEDGE.
        r.Add("BOX", c => Box(c, false));
        r.Add("WEDGE", c => Box(c, true));
        r.Alias("WE", "WEDGE");
        // One handler builds CYLINDER, CONE and PYRAMID, branching on the kind string it is given.
        r.Add("CYLINDER", c => RoundSolid(c, "CYLINDER"));
        r.Alias("CYL", "CYLINDER");
        r.Add("CONE", c => RoundSolid(c, "CONE"));
        r.Add("PYRAMID", c => RoundSolid(c, "PYRAMID"));
        r.Alias("PYR", "PYRAMID");
        r.Add("SPHERE", Sphere);
        r.Add("TORUS", Torus);
        r.Alias("TOR", "TORUS");
        r.Add("POLYSOLID", PolySolid);
        r.Alias("PSOLID", "POLYSOLID");
        r.Add("HELIX", Helix);
        r.Add("EXTRUDE", ExtrudeSolid);
        r.Alias("EXT", "EXTRUDE");
        r.Add("PRESSPULL", PressPull);
        r.Add("REVOLVE", RevolveAsync);
        r.Alias("REV", "REVOLVE");
        r.Add("SWEEP", Sweep);
        r.Add("LOFT", Loft);
        r.Add("UNION", c => Boolean(c, "UNION"));
        r.Alias("UNI", "UNION");
        r.Add("SUBTRACT", c => Boolean(c, "SUBTRACT"));
        r.Alias("SU", "SUBTRACT");
        r.Add("INTERSECT", c => Boolean(c, "INTERSECT"));
        r.Alias("IN", "INTERSECT");
        r.Add("INTERFERE", Interfere);
        r.Add("SLICE", Slice);
        r.Alias("SL", "SLICE");
        r.Add("SECTION", async c =>
        {
            // Each selected solid's world mesh is cut by the plane, and every loop it yields
            // becomes a closed polyline.
            var objects = await c.SelectRequired("Select objects", CadSolids.IsSolid);
            var plane = await PlaneInput(c, "Specify first point on Section plane by");
            // A null plane ends the command before any outline is made.
            if (plane is null) return;
            var count = 0;
            foreach (var e in objects)
                foreach (var loop in CadSolids.Section(CadMeshes.World(e), plane.Value.Origin, plane.Value.Normal))
                    if (c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = loop, Closed = true })) count++;
            // The count includes only outlines that c.Add accepted, so zero can also mean every
            // add was refused.
            c.Message(count == 0 ? "The plane does not cross the selected solids." : $"{count} section outline(s) created.");
        });
        r.Alias("SEC", "SECTION");
        r.Add("MASSPROP", MassProperties);
        r.Add("XEDGES", async c =>
        {
            var picked = await c.SelectRequired("Select objects", CadMeshes.IsMesh);
            var created = new List<CadEntity>();
            foreach (var e in picked)
            {
                var world = CadMeshes.World(e);
                // Edges are index pairs into the display vertex list, so each edge maps straight
                // to a two-point line.
                var (vertices, _, edges) = CadMeshes.Display(world);
                created.AddRange(edges.Select(edge => new CadEntity
                {
                    Kind = EntityKind.Line,
                    Points = [vertices[edge.Item1], vertices[edge.Item2]],
                    Layer = e.Layer,
                    Color = e.Color
                }));
            }
            // All extracted lines are added in a single call after every source has been
            // processed.
            c.AddRange(created, false);
            c.Message($"{created.Count} edge(s) extracted.");
        });
        r.Add("FLATSHOT", Flatshot);
        r.Add("CONVTOSOLID", async c =>
        {
            // When this returns true, smoothing is forced to 0 before display faces are taken.
            var faceted = MeshConversion102(c);
            // Entities that are already solids are filtered out of the selection.
            var picked = await c.SelectRequired("Select objects", e => CadMeshes.IsMesh(e) && !CadSolids.IsSolid(e));
            var converted = 0;
            foreach (var e in picked)
            {
                var world = CadMeshes.World(e);
                // A PMESH with no explicit faces gets grid faces from its M×N counts and closure
                // flags, so Display has faces to return.
                if (world.Kind == "PMESH" && world.Faces.Count == 0)
                    world.Faces = CadMeshes.GridFaces(world.M, world.N, world.ClosedM, world.ClosedN);
                if (faceted) world.Smoothing = 0;
                var (vertices, faces, _) = CadMeshes.Display(world);
                var data = new CadMeshData { Kind = "SOLID", Vertices = vertices, Faces = faces };
                // Watertightness is judged on the welded mesh, but it is the unwelded data that
                // goes to AddSolid. Open meshes only produce a message, and the count includes
                // only AddSolid successes.
                if (!ConstructiveSolidGeometry.IsClosed(CadMeshes.Weld(data.Clone())))
                    c.Message("A mesh is not closed (watertight) and cannot become a solid.");
                else if (AddSolid(c, data, e))
                    converted++;
            }
            c.Message($"{converted} object(s) converted to solids.");
        });
        r.Add("CONVTOSURFACE", async c =>
        {
            var faceted = MeshConversion102(c);
            var picked = await c.SelectRequired("Select objects", CadMeshes.IsMesh);
            var converted = 0;
            foreach (var e in picked)
            {
                var world = CadMeshes.World(e);
                if (world.Kind == "PMESH" && world.Faces.Count == 0)
                    world.Faces = CadMeshes.GridFaces(world.M, world.N, world.ClosedM, world.ClosedN);
                // Only MESH goes through Display, optionally unsmoothed, and is rebuilt from its
                // display vertices and faces. Other kinds keep their geometry and are just
                // relabelled POLYFACE.
                if (world.Kind == "MESH")
                {
                    if (faceted) world.Smoothing = 0;
                    var (vertices, faces, _) = CadMeshes.Display(world);
                    world = new CadMeshData { Kind = "POLYFACE", Vertices = vertices, Faces = faces };
                }
                else world.Kind = "POLYFACE";
                // The count includes only replacements that succeeded.
                if (c.Replace(e, CadMeshes.ToEntity(world, e))) converted++;
            }
            c.Message($"{converted} object(s) converted to surfaces.");
        });
        r.Add("PLANESURF", PlaneSurface);
        r.Add("THICKEN", Thicken);
        r.Add("SOLIDEDIT", SolidEdit);
        // These two commands only print a fixed message.
        r.Add("AMECONVERT", c => c.Message("No AME solids found; AME regions and solids are converted on opening."));
        r.Add("SOLIDCHECKSETTING", c => c.Message("Solid validation is on."));
    }

    /// <summary>
    /// SUBTRACT takes two selection sets. UNION and INTERSECT take one set of at least two
    /// entities.
    /// </summary>
    private static async Task Boolean(CadCommandContext c, string operation)
    {
        if (operation == "SUBTRACT")
        {
            var from = await c.SelectRequired("Select solids, surfaces, and regions to subtract from", e => CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e));
            // Entities already chosen in the first set are excluded from the second, so no object
            // is subtracted from itself.
            var subtract = await c.SelectRequired("Select solids, surfaces, and regions to subtract", e => (CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e)) && from.All(f => f.Id != e.Id));
            // When RegionBoolean returns true it has handled the selection; otherwise only solids
            // go on.
            if (RegionBoolean(c, operation, from, subtract)) return;
            from = [.. from.Where(CadSolids.IsSolid)];
            subtract = [.. subtract.Where(CadSolids.IsSolid)];
            if (from.Count == 0 || subtract.Count == 0)
            {
                c.Message("Solids and regions cannot be combined.");
                return;
            }
            // All subtract solids are first unioned into one tool, which is then subtracted from
            // each target in turn.
            var tool = ConstructiveSolidGeometry.UnionAll([.. subtract.Select(CadMeshes.World)]);
            foreach (var target in from)
                AddSolid(c, ConstructiveSolidGeometry.Subtract(CadMeshes.World(target), tool), target);
            // Only the tools are removed; targets are passed to AddSolid, and AddSolid's result is
            // ignored here.
            c.Remove(subtract);
            return;
        }
        var selected = await c.SelectRequired("Select objects", e => CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e));
        if (selected.Count < 2)
        {
            c.Message("At least 2 solids or coplanar regions must be selected.");
            return;
        }
        if (RegionBoolean(c, operation, selected, null)) return;
        selected = [.. selected.Where(CadSolids.IsSolid)];
        if (selected.Count < 2)
        {
            c.Message("Solids and regions cannot be combined.");
            return;
        }
        // For INTERSECT this is the seed of a left fold: for A, B and C the result is (A∩B)∩C.
        // UNION overwrites it with one UnionAll over all the meshes.
        var result = CadMeshes.World(selected[0]);
        if (operation == "UNION") result = ConstructiveSolidGeometry.UnionAll([.. selected.Select(CadMeshes.World)]);
        else foreach (var entity in selected.Skip(1)) result = ConstructiveSolidGeometry.Intersect(result, CadMeshes.World(entity));
        // An empty result removes every selected solid and adds nothing.
        if (result.Faces.Count == 0)
        {
            c.Message("The solids do not intersect; null solid created and deleted.");
            c.Remove(selected);
            return;
        }
        // The result goes to AddSolid with the first selected solid, and the rest are removed.
        AddSolid(c, result, selected[0]);
        c.Remove(selected.Skip(1));
    }

    /// <summary>Interactive solid editing.</summary>
    private static async Task SolidEdit(CadCommandContext c)
    {
        // The done list holds undo closures and is shared with the session object, so edits from
        // either path can be popped by the top-level Undo.
        c.Message("Solids editing automatic checking:  SOLIDCHECK=1");
        var done = new List<Action>();
        var session = new SolidEditSession { c = c, done = done };
        while (true)
        {
            var next = await c.GetKeyword("Enter a solids editing option", "Face Edge Body Undo eXit", "eXit");
            if (next.Status != CadInputStatus.Keyword || next.IsKeyword("eXit")) break;
            if (next.IsKeyword("Undo"))
            {
                // Undo runs the newest closure and then drops it, reversing edits in last-in,
                // first-out order.
                if (done.Count == 0) c.Message("Nothing to undo.");
                else { done[^1](); done.RemoveAt(done.Count - 1); c.Message("Edit reversed."); }
            }
            else if (next.IsKeyword("Face"))
            {
                while (true)
                {
                    // The face menu loops until Exit, a non-keyword input or an unhandled option.
                    var option = await c.GetKeyword("Enter a face editing option", "eXtrude Move Rotate Taper Offset Color copY Undo Exit", "Exit");
                    if (option.Status != CadInputStatus.Keyword || option.IsKeyword("Exit")) break;
                    if (option.IsKeyword("Color"))
                    {
                        if (await c.GetString("Enter new color") is not { Ok: true, Text: var text }) break;
                        var color = Cad3dSettings.Parse(text, "ByLayer");
                        // ByLayer is shown as ACI 256, and any other colour as its ACI index.
                        c.Message($"Choose faces or [Undo/Remove] <Accept>:  ACI = {(color == "ByLayer" ? 256 : Cad3dSettings.AciIndex(color))}");
                        var continue_ = false;
                        while (true)
                        {
                            // The face-picking loop sets continue_ true on Accept, which returns
                            // to the face menu, and false on Cancel, which leaves it.
                            var select = await c.SelectObjectsKeyword("Select faces or [Undo/Remove]", "Undo Remove Accept", "Accept");
                            if (select.Status == CadInputStatus.Cancel) { continue_ = false; break; }
                            if (select.IsKeyword("Accept")) { continue_ = true; break; }
                            if (select.IsKeyword("Undo")) { c.Message("Point not found"); continue; }
                            if (select.IsKeyword("Remove"))
                            {
                                var removed = await c.GetKeyword("Select faces to be removed, or [Undo/Add]", "Undo Add");
                                if (removed.Status == CadInputStatus.Cancel) { continue_ = false; break; }
                                if (removed.IsKeyword("Undo")) { c.Message("Point not found"); continue; }
                                if (removed.IsKeyword("Add")) continue;
                                continue;
                            }
                            // The face is the one under the pick on the solid it selected.
                            if (select.Objects.FirstOrDefault() is not { } owner || PickMeshFace(c, c.LastPoint, e => e.Id == owner.Id) is not (_, var mesh, var picked)) break;
                            // The colour spreads to every face connected through shared edges on
                            // the same plane as the picked face.
                            var region = CoplanarRegion(mesh, picked);
                            // A mesh without per-face colours gets ByLayer for each face, so the
                            // indices in the region are valid.
                            mesh.FaceColors ??= Enumerable.Repeat("ByLayer", mesh.Faces.Count).ToList();
                            // The snapshot taken before recolouring is what undo restores.
                            var before = mesh.FaceColors.ToList();
                            // Find is used because earlier replacements may have put a new entity
                            // under the owner's id.
                            void undo() { mesh.FaceColors = before.ToList(); c.Replace(c.Find(owner.Id) ?? owner, CadMeshes.ToEntity(mesh, owner)); }
                            void redo() { foreach (var face in region) mesh.FaceColors[face] = color; c.Replace(c.Find(owner.Id) ?? owner, CadMeshes.ToEntity(mesh, owner)); }
                            redo();
                            // The edit is applied at once, and its inverse is pushed so the
                            // top-level Undo can reverse it.
                            done.Add(undo);
                            continue_ = true;
                        }
                        if (!continue_) break;
                        continue;
                    }
                    // Face-level Undo goes to the session rather than popping the done list
                    // directly.
                    if (option.IsKeyword("Undo")) { session.Undo(); continue; }
                    if ("eXtrude Move Rotate Taper Offset copY".Split().Any(o => option.IsKeyword(o))) continue;
                    break;
                }
            }
            else if (next.IsKeyword("Edge"))
                await session.EditEdges();
            else
                await session.EditBodies();
        }
    }

    /// <summary>
    /// Flood-fills from the start face across shared edges, returning face indices that include
    /// start.
    /// </summary>
    private static HashSet<int> CoplanarRegion(CadMeshData mesh, int start)
    {
        var faces = mesh.Faces.Select(f => f.Select(CadMeshData.Vertex).ToArray()).ToList();
        var normal = CadMeshes.Normal([.. faces[start].Select(i => mesh.Vertices[i])]);
        // The plane offset is n·p for the start face's first vertex.
        var plane = CadVector.Dot(normal, mesh.Vertices[faces[start][0]]);
        var links = new Dictionary<(int, int), List<int>>();
        for (var f = 0; f < faces.Count; f++)
            for (var i = 0; i < faces[f].Length; i++)
            {
                var a = faces[f][i];
                var b = faces[f][(i + 1) % faces[f].Length];
                // Edges are keyed with the smaller index first, so 5→2 and 2→5 both map to (2,5)
                // and neighbouring faces meet under one key.
                var key = a < b ? (a, b) : (b, a);
                if (!links.TryGetValue(key, out var used)) links[key] = used = [];
                used.Add(f);
            }
        var region = new HashSet<int> { start };
        var queue = new Queue<int>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var face = queue.Dequeue();
            for (var i = 0; i < faces[face].Length; i++)
            {
                var a = faces[face][i];
                var b = faces[face][(i + 1) % faces[face].Length];
                var key = a < b ? (a, b) : (b, a);
                // Every edge key was filled above from all faces, so this lookup always finds an
                // entry.
                foreach (var other in links[key])
                    if (!region.Contains(other) && CadVector.Dot(CadMeshes.Normal([.. faces[other].Select(v => mesh.Vertices[v])]), normal) > 0.9999 && Math.Abs(CadVector.Dot(normal, mesh.Vertices[faces[other][0]]) - plane) < 1e-6)
                    {
                        region.Add(other);
                        queue.Enqueue(other);
                    }
            }
        }
        return region;
    }

    /// <summary>Builds a frustum positioned on a world-space axis.</summary>
    private static CadMeshData RoundMesh(CadPoint center, CadPoint axis, double r, double top, double h, int sides, bool pyramid)
    {
        // A pyramid differs only in the last Frustum argument, π/sides (π/4 for four sides)
        // instead of 0.
        var local = pyramid
            ? CadMeshes.Frustum(default, r, top, h, sides, 1, 1, Math.PI / sides)
            : CadMeshes.Frustum(default, r, top, h, sides, 1, 1, 0);
        var (x, y) = CadVector.ArbitraryAxes(axis);
        // An axis exactly equal to UnitZ needs only a translation. Any other axis uses a frame
        // built from ArbitraryAxes with the axis as its third direction.
        var frame = axis == CadVector.UnitZ
            ? CadMatrix3D.Translation(center)
            : CadMatrix3D.FromFrame(center, x, y, axis);
        // Local vertices are moved to world space in place, and the same mesh object is returned.
        local.Vertices = [.. local.Vertices.Select(frame.Transform)];
        return local;
    }

    /// <summary>
    /// Round-trip "R" formatting in the invariant culture lets SolViews parse the text back
    /// exactly; for example (1.5,0,2) becomes "1.5,0,2".
    /// </summary>
    private static string Pt(CadPoint p) => FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}");

    /// <summary>The saved SOLVIEW records.</summary>
    private static IEnumerable<SolView> SolViews(CadDocument document)
    {
        // The prefix match ignores case, and the view name is the key after its 8-character
        // "SOLVIEW:" prefix.
        foreach (var (key, value) in document.Variables)
            if (key.StartsWith("SOLVIEW:", StringComparison.OrdinalIgnoreCase))
            {
                // Each entry is split at its first '=' only, and entries without one are dropped.
                // Repeated keys make ToDictionary throw.
                var f = value.Split(';').Select(s => s.Split('=', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
                CadPoint ReadPoint(string name)
                {
                    var xyz = (f.GetValueOrDefault(name) ?? "").Split(',');
                    // A missing entry, or one that does not have three comma-separated parts,
                    // yields the default point. A malformed number makes double.Parse throw.
                    return xyz.Length == 3
                        ? new CadPoint(double.Parse(xyz[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(xyz[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(xyz[2], System.Globalization.CultureInfo.InvariantCulture))
                        : default;
                }
                // A record is yielded only when both vp and layout parse as Guids. Scale defaults
                // to 1, and section is true only for the text "1".
                if (Guid.TryParse(f.GetValueOrDefault("vp"), out var vp) && Guid.TryParse(f.GetValueOrDefault("layout"), out var layout))
                    yield return new SolView(key[8..], ReadPoint("dir"), ReadPoint("up"), vp, layout,
                        double.Parse(f.GetValueOrDefault("scale", "1"), System.Globalization.CultureInfo.InvariantCulture), ReadPoint("region"), f.GetValueOrDefault("section") == "1", ReadPoint("cut"));
            }
    }

    /// <summary>
    /// Writes the same keys SolViews reads, so saving an existing name overwrites its record.
    /// </summary>
    private static void SaveSolView(CadDocument document, SolView v) => document.Variables[$"SOLVIEW:{v.Name}"] = FormattableString.Invariant($"dir={Pt(v.Direction)};up={Pt(v.Up)};vp={v.Viewport};layout={v.Layout};scale={v.Scale:R};region={Pt(v.Region)};section={(v.Section ? 1 : 0)};cut={Pt(v.CutOrigin)}");

    /// <summary>The document's solids as world meshes.</summary>
    private static List<CadMeshData> ModelMeshes(CadDocument document) =>
        [.. document.Entities.Where(e => CadSolids.IsSolid(e) || e.Native?.Definition.Mesh is { Kind: "MESH" or "POLYFACE" or "PMESH" }).Select(CadMeshes.World)];

    /// <summary>Registers view-section commands.</summary>
    private static void RegisterSolView(CadCommandRegistry r)
    {
        r.Add("SOLVIEW", Solview);
        r.Add("SOLDRAW", Soldraw);
    }

    /// <summary>A representative point of the solids.</summary>
    private static CadPoint PlaneOrigin(List<CadMeshData> meshes)
    {
        // Returns the centre of the axis-aligned box around all vertices; for example, x spanning
        // 0 to 10 gives 5. No vertices at all gives the default point.
        var all = meshes.SelectMany(m => m.Vertices).ToList();
        if (all.Count == 0) return default;
        return new CadPoint((all.Min(v => v.X) + all.Max(v => v.X)) / 2, (all.Min(v => v.Y) + all.Max(v => v.Y)) / 2, (all.Min(v => v.Z) + all.Max(v => v.Z)) / 2);
    }

    /// <summary>
    /// Pushes each X and Y edge outward by `by`, so a negative value shrinks the bounds.
    /// </summary>
    private static CadBounds Grown(CadBounds b, double by) => new(b.MinX - by, b.MinY - by, b.MaxX + by, b.MaxY + by);

    /// <summary>Registers the pattern-hatch command.</summary>
    private static void RegisterSuperHatch(CadCommandRegistry r) => r.Add("SUPERHATCH", SuperHatch);
}
