namespace MitaNia.Core;

/// <summary>POLYSOLID, HELIX and EXTRUDE; 3DMOVE; LIVESECTION; the drawing-view commands (VIEWBASE ...); and the small helpers the
/// solid, mesh and surface commands call (RoundPreview, IsClosedBoundary, SetEdgeCrease,
/// InsideFacePlane).</summary>
public static partial class CadCommands
{
    /// <summary>POLYSOLID: a wall of PSOLWIDTH by PSOLHEIGHT along picked points or an object.</summary>
    private static async Task PolySolid(CadCommandContext c)
    {
        var points = new List<CadPoint>();
        CadEntity source = null;
        while (true)
        {
            double height = c.Variables.GetReal("PSOLHEIGHT"), width = c.Variables.GetReal("PSOLWIDTH");
            c.Message($"Height = {c.Number(height)}, Width = {c.Number(width)}, Justification = Center");
            var start = await c.GetPoint("Specify start point or", null, "Object Height Width");
            if (start.IsKeyword("Height") || start.IsKeyword("Width"))
            {
                var value = await c.GetDistance(start.IsKeyword("Height") ? "Specify height" : "Specify width", null, start.IsKeyword("Height") ? height : width);
                if (value.Ok) c.Variables.Set(start.IsKeyword("Height") ? "PSOLHEIGHT" : "PSOLWIDTH", value.Number);
                continue;
            }
            if (start.IsKeyword("Object"))
            {
                var picked = await c.GetEntity("Select object", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Circle);
                if (!picked.Ok) return;
                source = picked.Entity;
                points.AddRange(Geometry.Vertices(source));
                break;
            }
            if (!start.Ok) return;
            points.Add(start.Point);
            while (true)
            {
                var next = await c.GetPoint("Specify next point or", points[^1],
                    points.Count < 3 ? "Undo" : "Close Undo", true,
                    p => SolidPreview(Concatenate(PolysolidWalls([.. points, p], width, height))));
                if (next.IsKeyword("Undo")) { if (points.Count > 1) points.RemoveAt(points.Count - 1); continue; }
                if (next.IsKeyword("Close")) { points.Add(points[0]); break; }
                if (!next.Ok) break;
                points.Add(next.Point);
            }
            break;
        }
        var walls = PolysolidWalls(points, c.Variables.GetReal("PSOLWIDTH"), c.Variables.GetReal("PSOLHEIGHT"));
        if (walls.Count == 0) return;
        // The overlapping segment prisms are merged into one body.
        var solid = ConstructiveSolidGeometry.UnionAll(walls);
        if (source != null && c.Variables.GetInt("DELOBJ") != 0) AddSolid(c, solid, source);
        else AddSolid(c, solid);
    }

    /// <summary>HELIX: base center, base and top radius, then height, axis endpoint, turns or
    /// twist. The helix is kept as its shape and drawn as one polyline.</summary>
    private static async Task Helix(CadCommandContext c)
    {
        double turns = 3;
        var counterClockwise = true;
        c.Message($"Number of turns = {c.Number(turns)}     Twist=CCW");
        var center = await c.GetPoint("Specify center point of base");
        if (!center.Ok) return;
        var baseRadius = await c.GetDistance("Specify base radius or", center.Point, 1, "Diameter");
        if (baseRadius.IsKeyword("Diameter"))
        {
            baseRadius = await c.GetDistance("Specify diameter", center.Point, 2);
            if (baseRadius.Ok) baseRadius = baseRadius with { Number = baseRadius.Number / 2 };
        }
        if (!baseRadius.Ok) return;
        var topRadius = await c.GetDistance("Specify top radius or", center.Point, baseRadius.Number, "Diameter", true);
        if (topRadius.IsKeyword("Diameter"))
        {
            topRadius = await c.GetDistance("Specify diameter", center.Point, baseRadius.Number * 2, "", true);
            if (topRadius.Ok) topRadius = topRadius with { Number = topRadius.Number / 2 };
        }
        if (!topRadius.Ok) return;
        var axis = CadVector.UnitZ;
        double height;
        while (true)
        {
            var answer = await c.GetDistance("Specify helix height or", center.Point, 1, "Axis Turns tWist", false, true, false, null, CadVector.UnitZ);
            if (answer.IsKeyword("Turns"))
            {
                var count = await c.GetReal("Enter number of turns", turns, "", false, false);
                if (count.Ok) turns = count.Number;
                continue;
            }
            if (answer.IsKeyword("tWist"))
            {
                var twist = await c.GetKeyword("Enter twist direction of helix", "CW CCW", counterClockwise ? "CCW" : "CW");
                if (twist.Status == CadInputStatus.Keyword) counterClockwise = twist.IsKeyword("CCW");
                continue;
            }
            if (answer.IsKeyword("Axis"))
            {
                var end = await c.GetPoint("Specify axis endpoint", center.Point);
                if (!end.Ok) return;
                axis = end.Point - center.Point;
                height = axis.Length3D;
                axis = CadVector.Normalize(axis);
                break;
            }
            if (!answer.Ok) return;
            height = answer.Number;
            break;
        }
        if (Math.Abs(height) < 1e-12 || baseRadius.Number + topRadius.Number <= 1e-12)
        {
            c.Message("The helix needs a radius and a height.");
            return;
        }
        // The shape is built about the local origin on +Z and placed by the native transform, so
        // an axis other than Z tilts it as a whole.
        var shape = new CadHelixShape98(default, baseRadius.Number, topRadius.Number, height, turns, 0, counterClockwise);
        var (x, y) = CadVector.ArbitraryAxes(axis);
        var frame = axis == CadVector.UnitZ ? CadMatrix3D.Translation(center.Point) : CadMatrix3D.FromFrame(center.Point, x, y, axis);
        c.Add(new CadEntity
        {
            Kind = EntityKind.Native,
            Native = new CadNativeObject
            {
                Type = "HELIX",
                Description = "Helix",
                Helix98 = shape,
                Definition = new CadNativeDefinition { Name = "HELIX", Parts = [new CadEntity { Kind = EntityKind.Polyline, Layer = "0", Points = shape.Curve() }] },
                Transform = frame.ToArray(),
                BasePoint = center.Point
            }
        });
    }

    /// <summary>EXTRUDE: closed profiles and regions pulled along their normal by a height, along
    /// a direction given by two points, or along a path, with an optional taper.</summary>
    private static async Task ExtrudeSolid(CadCommandContext c)
    {
        WireDensity102(c);
        var profiles = await c.SelectRequired("Select objects to extrude", e => CadSolids.Profile(e, 8) != null || CadPlanarRegions.IsRegion(e));
        double taper = 0;
        CadPoint? direction = null;
        double height = 0;
        IReadOnlyList<CadPoint> path = null;
        CadEntity pathEntity = null;
        while (true)
        {
            var answer = await c.GetDistance("Specify height of extrusion or", null, null, "Direction Path Taper", false, true, false, null, CadVector.UnitZ);
            if (answer.IsKeyword("Taper"))
            {
                var angle = await c.GetAngle("Specify angle of taper for extrusion", null, 0);
                if (angle.Ok) taper = angle.Number;
                continue;
            }
            if (answer.IsKeyword("Direction"))
            {
                var from = await c.GetPoint("Specify start point of direction");
                if (!from.Ok) return;
                var to = await c.GetPoint("Specify end point of direction", from.Point);
                if (!to.Ok) return;
                direction = to.Point - from.Point;
                break;
            }
            if (answer.IsKeyword("Path"))
            {
                var picked = await c.GetEntity("Select extrusion path", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Spline || e.Native?.Helix98 != null);
                if (!picked.Ok) return;
                pathEntity = picked.Entity;
                // A helix path is its curve placed by the helix's own matrix.
                path = picked.Entity.Native is { Helix98: { } helix }
                    ? [.. helix.Curve().Select(picked.Entity.Native.WorldMatrix.Transform)]
                    : Geometry.Vertices(picked.Entity);
                break;
            }
            if (!answer.Ok) return;
            height = answer.Number;
            break;
        }
        var delete = c.Variables.GetInt("DELOBJ") != 0;
        foreach (var profile in profiles.Where(p => pathEntity == null || p.Id != pathEntity.Id))
        {
            CadMeshData solid;
            if (CadPlanarRegions.IsRegion(profile))
            {
                var region = CadMeshes.World(profile);
                var normal = CadMeshes.Normal(region.Vertices);
                if (normal.Z < 0) normal = normal * -1.0;
                solid = CadPlanarRegions.Extrude(region, direction ?? normal * height);
            }
            else
            {
                var ring = CadSolids.Profile(profile, SolidSides(c))!;
                var normal = CadMeshes.Normal(ring);
                // A positive height goes toward +Z whichever way the profile was drawn.
                if (normal.Z < 0 || normal.Z == 0 && normal.X + normal.Y < 0) normal = normal * -1.0;
                solid = path != null ? CadSolids.Sweep(ring, path) : CadSolids.Extrude(ring, direction ?? normal * height, taper);
            }
            if (delete) AddSolid(c, solid, profile);
            else AddSolid(c, solid);
        }
    }

    /// <summary>3DMOVE: a displacement from a base point to a second point.</summary>
    private static async Task Move3D56(CadCommandContext c, bool copy)
    {
        var objects = await c.SelectRequired();
        var first = await c.GetPoint("Specify base point or", null, "Displacement");
        CadPoint delta;
        if (first.IsKeyword("Displacement"))
        {
            var typed = await c.GetPoint("Specify displacement", null, "", false, null, "0,0,0");
            if (!typed.Ok) return;
            delta = typed.Point;
        }
        else
        {
            if (!first.Ok) return;
            var second = await c.GetPoint("Specify second point or <use first point as displacement>", first.Point, "", true,
                p => objects.Select(e => Geometry.TransformedCopy(e, CadMatrix3D.Translation(p - first.Point))));
            if (second.None) delta = first.Point;
            else if (second.Ok) delta = second.Point - first.Point;
            else return;
        }
        if (copy) CopyTransformed(c, objects, [CadMatrix3D.Translation(delta)]);
        else Transform3D(c, objects, CadMatrix3D.Translation(delta));
    }

    /// <summary>LIVESECTION: turns live sectioning of a section object on or off.</summary>
    private static async Task LiveSection(CadCommandContext c)
    {
        var picked = await c.GetEntity("Select section object", IsSectionPlane);
        if (!picked.Ok) return;
        var on = false;
        c.Modify([picked.Entity], e =>
        {
            // The section object keeps its state as "key=value" pairs in its text.
            var pairs = (e.Text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Where(p => !p.StartsWith("live=", StringComparison.OrdinalIgnoreCase)).ToList();
            on = !(e.Text ?? "").Contains("live=on", StringComparison.OrdinalIgnoreCase);
            pairs.Add("live=" + (on ? "on" : "off"));
            e.Text = string.Join(";", pairs);
            return true;
        });
        c.Message("Live section " + (on ? "on." : "off."));
    }

    /// <summary>The preview of a cylinder, cone or pyramid while its size is picked.</summary>
    private static CadEntity[] RoundPreview(CadPoint center, CadPoint axis, double r, double top, double h, int sides, bool pyramid) =>
        SolidPreview(RoundMesh(center, axis, r, top, h, sides, pyramid));

    /// <summary>A closed planar curve that can bound an area to extrude.</summary>
    private static bool IsClosedBoundary(CadEntity e) => CadSolids.Profile(e, 8) != null;

    /// <summary>Sets the crease value of each edge, replacing any crease it had.</summary>
    static void SetEdgeCrease(CadMeshData mesh, List<(int, int)> edges, double crease)
    {
        foreach (var (a, b) in edges)
        {
            mesh.Creases.RemoveAll(x => SameEdge(x, a, b));
            mesh.Creases.Add(new CadMeshCrease(a, b, crease));
        }
    }

    /// <summary>Whether the point lies inside the polygon, both taken into the polygon's own plane.</summary>
    static bool InsideFacePlane(IReadOnlyList<CadPoint> polygon, CadPoint normal, CadPoint point)
    {
        var (x, y) = CadVector.ArbitraryAxes(normal);
        CadPoint Flat(CadPoint p) => new(CadVector.Dot(p, x), CadVector.Dot(p, y), 0);
        return InsidePolygon([.. polygon.Select(Flat)], Flat(point));
    }

    /// <summary>Moves a section object sideways by the distance, square to its first segment.</summary>
    private static bool MoveSection(CadEntity section, double distance)
    {
        if (section.Points.Count < 2 || (section.Points[1] - section.Points[0]).Length < 1e-12) return false;
        var along = section.Points[1] - section.Points[0];
        var offset = new CadPoint(-along.Y, along.X, 0) * (distance / along.Length);
        section.Points = [.. section.Points.Select(p => p + offset)];
        return true;
    }

    /// <summary>Model documentation: base, projected, section and detail views, their editing and
    /// updating, and the drafting standard's projection angle.</summary>
    private static void RegisterDrawingViews(CadCommandRegistry r)
    {
        r.Add("VIEWBASE", BaseViewAsync);
        r.Alias("-VIEWBASE", "VIEWBASE");
        r.Add("VIEWPROJ", ViewProjectionAsync);
        r.Add("VIEWSECTION", DraftingSectionViewAsync);
        r.Add("VIEWDETAIL", DraftingDetailViewAsync);
        r.Add("VIEWEDIT", DraftingViewEditAsync);
        r.Add("VIEWUPDATE", DraftingViewUpdateAsync);
        r.Add("VIEWSTD", DraftingViewProjAsync);
    }
}
