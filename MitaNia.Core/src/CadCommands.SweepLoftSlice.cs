/*
 * Implements interactive solid-modelling commands that prompt through the command context, build
 * meshes with CadSolids and ConstructiveSolidGeometry, and add the results as entities. Sweep and
 * Loft build solids from profiles moved along a path or from closed sections joined in pick order.
 * Interfere intersects distinct pairs of solids, and Slice cuts solids with a large half-space.
 * MassProperties measures solids and regions into a text report. Each command awaits its prompts
 * in sequence and stops early when the path, enough sections or the plane are not given; DELOBJ
 * decides how Sweep and Loft treat their inputs.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task Sweep(CadCommandContext c)
    {
        WireDensity102(c);
        // The filter accepts entities that give a profile at 8 sides; the profile actually swept
        // is rebuilt below with SolidSides(c).
        var targets = await c.SelectRequired("Select objects to sweep", e => CadSolids.Profile(e, 8) != null);
        var path = await c.GetEntity("Select sweep path", e => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc
            or EntityKind.Circle or EntityKind.Spline || e.Native?.Helix98 is CadHelixShape98, "", false, false);
        if (!path.Ok) return;
        // A helix path is sampled through Curve() and moved into world space by its native world
        // matrix; any other path uses its vertices as the rail points.
        var rails = path.Entity.Native is { Helix98: { } helix }
            ? helix.Curve().Select(path.Entity.Native.WorldMatrix.Transform).ToList()
            : Geometry.Vertices(path.Entity).ToList();
        bool deleteTargets = c.Variables.GetInt("DELOBJ") != 0;
        // The path is skipped if it was also selected as a target. With DELOBJ nonzero, AddSolid
        // also receives the target.
        foreach (var target in targets.Where(t => t.Id != path.Entity.Id))
        {
            var profile = CadSolids.Profile(target, SolidSides(c))!;
            var solid = CadSolids.Sweep(profile, rails);
            if (deleteTargets) AddSolid(c, solid, target); else AddSolid(c, solid);
        }
    }

    public static async Task Loft(CadCommandContext c)
    {
        WireDensity102(c);
        var sections = new List<CadEntity>();
        while (true)
        {
            // The loop ends on the first unsuccessful pick; with fewer than two sections
            // collected, the command then ends without a solid.
            var result = await c.GetEntity("Select cross sections in lofting order",
                e => CadPlanarRegions.IsRegion(e) || CadCurveOps.IsClosed(e), "", sections.Count >= 2, false);
            if (!result.Ok) break;
            sections.Add(result.Entity!);
        }
        if (sections.Count < 2) return;
        int count = SolidSides(c);
        // Each section becomes exactly count points, from its profile if one exists or else from
        // its world mesh vertices. This gives every section the same point count.
        var profiles = sections.Select(s => CadSolids.Resample(CadSolids.Profile(s, count) ?? CadMeshes.World(s)!.Vertices, count)).ToList();
        var normal = CadMeshes.Normal(profiles[0]);
        // A section whose normal points against the first one (negative dot product) is reversed
        // and resampled, so all profiles wind the same way as the first.
        for (int i = 1; i < profiles.Count; i++)
            if (CadVector.Dot(CadMeshes.Normal(profiles[i]), normal) < 0)
            {
                profiles[i].Reverse();
                profiles[i] = CadSolids.Resample(profiles[i], count);
            }
        AddSolid(c, CadSolids.Loft(profiles));
        if (c.Variables.GetInt("DELOBJ") != 0) c.Remove(sections);
    }

    public static async Task Interfere(CadCommandContext c)
    {
        var first = await c.SelectRequired("Select first set of objects", CadSolids.IsSolid);
        var secondInput = await c.GetSelection("Select second set of objects or <check first set>",
            CadSolids.IsSolid, true, false, "");
        var pairs = new List<(CadEntity First, CadEntity Second)>();
        // An empty second selection checks the first set against itself.
        var second = secondInput.Objects.Count > 0 ? secondInput.Objects : first;
        foreach (var a in first)
            foreach (var b in second)
                if (a.Id != b.Id && !pairs.Contains((b, a))) pairs.Add((a, b));
        var solids = new List<CadMeshData>();
        foreach (var (a, b) in pairs)
        {
            var solid = ConstructiveSolidGeometry.Intersect(CadMeshes.World(a), CadMeshes.World(b));
            // An intersection counts only if it has faces and a volume above 1e-12, so zero-volume
            // contacts are dropped.
            if (solid.Faces.Count > 0 && ConstructiveSolidGeometry.Measure(solid).Volume > 1e-12) solids.Add(solid);
        }
        c.Message($"Interfering pairs: {solids.Count} of {pairs.Count}.");
        if (solids.Count == 0) return;
        var answer = await c.GetKeyword("Create interference objects?", "Yes No", "Yes");
        if (answer.IsKeyword("Yes"))
            foreach (var solid in solids) AddSolid(c, solid);
    }

    public static async Task Slice(CadCommandContext c)
    {
        var targets = await c.SelectRequired("Select objects to slice", CadSolids.IsSolid);
        var plane = await PlaneInput(c, "Specify start point of slicing plane or");
        if (plane == null) return;
        var side = await c.GetPoint("Specify a point on desired side or [keep Both sides]", null, "Both", true);
        foreach (var target in targets)
        {
            var solid = CadMeshes.World(target);
            var bounds = Geometry.Bounds([target]);
            // The half-space size adds the larger planar extent, the plane origin's distance from
            // the bounds centre and the largest absolute vertex Z, floors the sum at 1 and
            // multiplies by four. For example, width 10, height 6, distance 5 and max |Z| 2 give
            // (10+5+2)*4 = 68.
            double extent = Math.Max(1d, Math.Max(bounds.Width, bounds.Height) + (plane.Value.Origin - bounds.Center).Length3D +
                solid.Vertices.Max(v => Math.Abs(v.Z))) * 4d;
            var half = CadSolids.HalfSpace(plane.Value.Origin, plane.Value.Normal, extent);
            var kept = ConstructiveSolidGeometry.Intersect(solid, half);
            var discarded = ConstructiveSolidGeometry.Subtract(solid, half);
            // With no side point, both halves are kept. Otherwise the sign of the side point's
            // offset along the plane normal picks the intersected half or the subtracted one.
            bool keepPositive = !side.Ok || CadVector.Dot(side.Point - plane.Value.Origin, plane.Value.Normal) > 0;
            bool keepNegative = !side.Ok || !keepPositive;
            var results = new List<CadMeshData>();
            if (keepPositive && kept.Faces.Count > 0) results.Add(kept);
            if (keepNegative && discarded.Faces.Count > 0) results.Add(discarded);
            if (results.Count == 0) continue;
            // The first surviving piece goes through AddSolid with the target. Any further piece
            // becomes a new entity that copies the target's layer and color.
            AddSolid(c, results[0], target);
            foreach (var result in results.Skip(1))
            {
                var entity = CadMeshes.ToEntity(CadSolids.Orient(CadSolids.Solid(result)));
                entity.Layer = target.Layer;
                entity.Color = target.Color;
                c.Add(entity);
            }
        }
    }

    public static async Task MassProperties(CadCommandContext c)
    {
        // Numbers use LUPREC decimal places clamped to 0..8 in the invariant culture; with LUPREC
        // 3, the value 2.5 prints as 2.500.
        string f(double value) =>
            value.ToString("F" + Math.Clamp(c.Variables.GetInt("LUPREC"), 0, 8), CultureInfo.InvariantCulture);

        var targets = await c.SelectRequired("Select objects", e => CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e));
        var report = new StringBuilder();
        foreach (var target in targets)
        {
            // Regions are reported by RegionReport and skip the solid measurements.
            if (CadPlanarRegions.IsRegion(target))
            {
                RegionReport(c, target, report);
                continue;
            }
            var solid = CadMeshes.World(target);
            var (mass, area, centroid) = ConstructiveSolidGeometry.Measure(solid);
            // Moments and products of inertia are taken about the centroid returned by Measure.
            var (ix, iy, iz, pxy, pyz, pzx) = ConstructiveSolidGeometry.Inertia(solid, centroid);
            var bounds = Geometry.Bounds([target]);
            // The Z range comes from the mesh vertices, while X and Y come from Geometry.Bounds.
            double minZ = solid.Vertices.Min(v => v.Z), maxZ = solid.Vertices.Max(v => v.Z);
            report.AppendLine($"----------------   SOLIDS   ----------------");
            report.AppendLine($"Mass:                    {f(mass)}");
            report.AppendLine($"Volume:                  {f(mass)}");
            report.AppendLine($"Surface area:            {f(area)}");
            report.AppendLine($"Bounding box:         X: {f(bounds.MinX)}  --  {f(bounds.MaxX)}");
            report.AppendLine($"                      Y: {f(bounds.MinY)}  --  {f(bounds.MaxY)}");
            report.AppendLine($"                      Z: {f(minZ)}  --  {f(maxZ)}");
            report.AppendLine($"Centroid:             X: {f(centroid.X)}");
            report.AppendLine($"                      Y: {f(centroid.Y)}");
            report.AppendLine($"                      Z: {f(centroid.Z)}");
            report.AppendLine($"Moments of inertia about centroid: X: {f(ix)}  Y: {f(iy)}  Z: {f(iz)}");
            report.AppendLine($"Products of inertia:  XY: {f(pxy)}  YZ: {f(pyz)}  ZX: {f(pzx)}");
            // Radii of gyration are sqrt(I/mass), printed only when mass is positive; ix 50 with
            // mass 2 gives 5.
            if (mass > 0)
                report.AppendLine($"Radii of gyration:    X: {f(Math.Sqrt(ix / mass))}  Y: {f(Math.Sqrt(iy / mass))}  Z: {f(Math.Sqrt(iz / mass))}");
            report.AppendLine(ConstructiveSolidGeometry.IsClosed(solid) ? "Closed solid." : "Warning: the mesh is not closed; values are approximate.");
        }
        // The report is echoed line by line without blank lines, while the file receives the full
        // text unchanged.
        foreach (string line in report.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
            c.Message(line);
        var toFile = await c.GetKeyword("Write analysis to a file?", "Yes No", "No");
        if (toFile.IsKeyword("Yes"))
        {
            string? file = await AskFile(c, true, "Create Mass and Area Properties File",
                "Mass properties (*.mpr)|*.mpr", DefaultName(c, ".mpr"));
            // A null result from AskFile writes nothing; otherwise the name passes through
            // EnsureExtension with .mpr.
            if (file != null) File.WriteAllText(EnsureExtension(file, ".mpr"), report.ToString());
        }
    }
}
