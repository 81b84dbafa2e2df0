using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>Underfloor heating by the standard curve method.
/// A zone is a polyline carrying its design data, a manifold is a block reference,
/// and a loop is a polyline drawn for a zone.</summary>
public static class MepFloorHeating
{
    public const string ZoneApp = "VECTORMEPFH", ManifoldApp = "VECTORMEPFHMAN", LoopApp = "VECTORMEPFHLOOP";
    public const string ZoneLayer = "VM-FH-ZONE", LoopLayer = "VM-FH-LOOP", ManifoldLayer = "VM-FH-MANIFOLD";
    /// <summary>Longest loop in metres; surface temperature limits in degrees C.</summary>
    public const double MaxLoop = 120, MaxSurface = 29, MaxSurfaceEdge = 35;

    static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    public static void Write(CadDocument document, CadEntity outline, MepFhZone z) => CadXData.Set(document, outline.Id, ZoneApp,
        [(1000, "VMFH1"), (1000, z.Name), (1040, N(z.Spacing)), (1000, z.Pattern.ToString()),
         (1040, N(z.RoomTemperature)), (1040, N(z.Demand)), (1040, N(z.CoverResistance)), (1040, N(z.Screed)),
         (1040, N(z.PipeOuter)), (1040, N(z.PipeWall)), (1000, z.Manifold),
         (1070, z.Outlet.ToString(CultureInfo.InvariantCulture)), (1000, z.Kind.ToString()),
         (1040, N(z.Below)), (1040, N(z.InsulationResistance))]);

    public static MepFhZone? Zone(CadDocument document, CadEntity e)
    {
        if (e.Kind != EntityKind.Polyline) return null;
        var d = CadXData.Get(document, e.Id, ZoneApp);
        if (d is null || d.Count < 12 || d[0].Value != "VMFH1") return null;
        // Missing or unparsable fields fall back to zero. The trailing fields, when absent,
        // default to kind 0, 20 °C below and 0.75 m²K/W insulation.
        return new(d[1].Value, [.. e.Points], D(d[2].Value), System.Enum.TryParse<MepFhPattern>(d[3].Value, out var p) ? p : 0,
            D(d[4].Value), D(d[5].Value), D(d[6].Value), D(d[7].Value), D(d[8].Value), D(d[9].Value),
            d[10].Value, int.TryParse(d[11].Value, out var o) ? o : 0,
            d.Count >= 13 && System.Enum.TryParse<MepFhArea>(d[12].Value, out var a) ? a : 0,
            d.Count >= 14 ? D(d[13].Value) : 20, d.Count >= 15 ? D(d[14].Value) : .75);
    }

    public static MepFhManifold? Manifold(CadDocument document, CadEntity e)
    {
        var d = CadXData.Get(document, e.Id, ManifoldApp);
        if (d is null || d.Count < 6 || d[0].Value != "VMFHM1") return null;
        var at = CadSystemVariables.ParsePoint(d[2].Value) ?? default;
        // The stored point is in block coordinates, so it is moved through the reference's
        // transform into world space.
        if (e.Native is { } native) at = native.WorldMatrix.Transform(at);
        return new(d[1].Value, at, D(d[3].Value), D(d[4].Value),
            int.TryParse(d[5].Value, out var o) ? o : 0);
    }

    /// <summary>Reads every floor heating object from the model space.</summary>
    public static Drawing Of(CadDocument document, IEnumerable<CadEntity> space)
    {
        var zones = new List<(CadEntity, MepFhZone)>();
        var manifolds = new List<(CadEntity, MepFhManifold)>();
        var loops = new List<CadEntity>();
        foreach (var e in space)
        {
            // A zone is tested before a manifold, which is tested before a loop. An entity is
            // listed once, under the first match.
            if (Zone(document, e) is { } z) zones.Add((e, z));
            else if (Manifold(document, e) is { } m) manifolds.Add((e, m));
            else if (CadXData.Get(document, e.Id, LoopApp) is not null) loops.Add(e);
        }
        return new(zones, manifolds, loops);
    }

    /// <summary>The loop drawn for a zone, if any.</summary>
    public static CadEntity? LoopOf(CadDocument document, Drawing drawing, MepFhZone zone)
        => drawing.Loops.FirstOrDefault(l => { var d = CadXData.Get(document, l.Id, LoopApp); return d is not null && d.Count >= 2 && d[1].Value == zone.Name; });

    static bool Inside(CadPoint p, List<CadPoint> poly)
    {
        bool inside = false;
        // Even-odd ray test. j trails i so every edge, including the closing one, is visited once.
        // Only edges crossing the horizontal through p can divide, and those have different Y.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }

    /// <summary>Horizontal edge crossings of a polygon at height <paramref name="y"/>, sorted.</summary>
    static List<double> Crossings(double y, List<CadPoint> poly)
    {
        var x = new List<double>();
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[j]; var b = poly[i];
            // The test uses strict > on both ends, so a vertex exactly at y counts for one edge
            // only and the crossings stay paired.
            if ((a.Y > y) != (b.Y > y)) x.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
        }
        x.Sort();
        return x;
    }

    /// <summary>Pipe points of one zone. The meander follows the widest interior
    /// stretch at every row, so the same code works for regular rooms and for L or U
    /// shaped ones where a row can cross the outline more than twice. The spiral runs
    /// inward around the bounding rectangle at double spacing and comes back outward
    /// between its own runs, offset by one spacing towards the centre. Meander rows are
    /// one spacing apart.</summary>
    public static List<CadPoint> Path(MepFhZone z, CadPoint? manifold = null)
    {
        var poly = z.Outline;
        // Spacing and margin are held at 50 mm or more, so a zero or missing spacing cannot loop
        // forever.
        var s = System.Math.Max(z.Spacing, 50);
        var margin = System.Math.Max(s / 2, 50);
        var y0 = poly.Min(p => p.Y) + margin; var y1 = poly.Max(p => p.Y) - margin;
        var x0 = poly.Min(p => p.X) + margin; var x1 = poly.Max(p => p.X) - margin;
        // A zone narrower than twice the margin has no room for pipe.
        if (y0 >= y1 || x0 >= x1) return [];
        var z0 = poly[0].Z;
        if (z.Pattern == MepFhPattern.Spiral)
        {
            // Inward run at 2 × spacing; the return path fills the gaps between its rings.
            var w = 2.0 * s;
            double rx0 = x0, ry0 = y0, rx1 = x1, ry1 = y1;
            var r = new List<CadPoint> { new(rx0, ry0, z0) };
            for (; ; )
            {
                // Each side is laid, then that side of the rectangle is pulled inward by 2s. The
                // loop stops once the rectangle collapses, so it always ends.
                r.Add(new CadPoint(rx1, ry0, z0)); ry0 += w; if (ry0 > ry1) break;
                r.Add(new CadPoint(rx1, ry1, z0)); rx1 -= w; if (rx0 > rx1) break;
                r.Add(new CadPoint(rx0, ry1, z0)); ry1 -= w; if (ry0 > ry1) break;
                r.Add(new CadPoint(rx0, ry0, z0)); rx0 += w; if (rx0 > rx1) break;
            }
            var cx = (x0 + x1) / 2; var cy = (y0 + y1) / 2;
            // The return path runs the same corners in reverse, shifted one spacing towards the
            // centre on each axis. It lands midway between the inward rings, which are 2s apart.
            var back = r.AsEnumerable().Reverse().Select(p => new CadPoint(p.X + s * System.Math.Sign(cx - p.X), p.Y + s * System.Math.Sign(cy - p.Y), z0)).ToList();
            var all = r.Concat(back).ToList();
            // Points less than 1 mm apart are dropped where the return starts on the last inward
            // corner.
            return all.Where((p, i) => i == 0 || (p - all[i - 1]).Length3D > 1).ToList();
        }
        var rows = new List<(double Y, double L, double R)>();
        for (var y = y0; y <= y1 + 1e-6; y += s)
        {
            var xs = Crossings(y, poly);
            if (xs.Count >= 2)
            {
                // The widest interior run. A filleted or notched outline shortens rows
                // near its ends, so using the first and last crossing would draw the
                // pipe through the wall there.
                var gap = 0.0; var best = (0.0, 0.0);
                // Crossings pair up as inside intervals (0–1, 2–3, …), since the sort keeps entry
                // and exit alternating.
                for (int i = 0; i + 1 < xs.Count; i += 2) if (xs[i + 1] - xs[i] > gap) { gap = xs[i + 1] - xs[i]; best = (xs[i] + margin, xs[i + 1] - margin); }
                // A row too short for at least one spacing after the margins is skipped.
                if (best.Item2 - best.Item1 > s) rows.Add((y, best.Item1, best.Item2));
            }
        }
        if (rows.Count == 0) return [];
        // Double meander: out along the even rows, back along the odd ones.
        var run = z.Pattern == MepFhPattern.DoubleMeander
            ? rows.Where((_, i) => i % 2 == 0).Concat(rows.Where((_, i) => i % 2 == 1).Reverse()).ToList()
            : rows;
        var path = new List<CadPoint>();
        for (int i = 0; i < run.Count; i++)
        {
            var (y, l, r) = run[i];
            // Rows alternate direction so consecutive rows join at the same side.
            var go = i % 2 == 0;
            path.Add(new CadPoint(go ? l : r, y, z0));
            path.Add(new CadPoint(go ? r : l, y, z0));
        }
        return path;
    }

    /// <summary>Pipe length in metres.</summary>
    public static double Length(List<CadPoint> path)
    {
        double len = 0;
        for (int i = 1; i < path.Count; i++) len += (path[i] - path[i - 1]).Length3D;
        return len / 1000;
    }

    /// <summary>Heat flux to the room, W/m², by the standard curve method.
    /// <paramref name="flow"/> and <paramref name="back"/> are the supply and return
    /// water temperatures; the mean driving temperature uses the logarithmic rule.</summary>
    public static double Flux(MepFhZone z, double flow, double back)
    {
        var ti = z.RoomTemperature;
        // No heat flows when supply or return is at or below room temperature. This also keeps the
        // log argument positive.
        if (flow <= ti + .1 || back <= ti + .05) return 0;
        static double Lerp(double[] table, double r)
        {
            // Linear interpolation over covering resistance 0, 0.05, 0.10 and 0.15. The index is
            // capped at 2, so r = 0.15 uses the last interval at its end and never reads past the
            // table.
            var x = r / .05; var i = System.Math.Min((int)x, 2);
            return table[i] + (table[i + 1] - table[i]) * (x - i);
        }
        // Log mean excess over room temperature. With supply and return nearly equal the log form
        // turns 0/0, so the arithmetic mean is used. Example: 35/30 °C at 20 °C gives 5/ln(15/10)
        // ≈ 12.3 K.
        var dlm = System.Math.Abs(flow - back) < .01 ? (flow + back) / 2 - ti : (flow - back) / System.Math.Log((flow - ti) / (back - ti));
        // The clamps keep the curve inside the spacing, screed and pipe ranges its factors were
        // fitted for.
        var a = System.Math.Clamp(z.Spacing / 1000, .05, .45);
        var d = System.Math.Clamp(z.Screed / 1000, .01, .15);
        var da = System.Math.Clamp(z.PipeOuter / 1000, .008, .03);
        // Floor covering resistance, capped at 0.15 m²K/W.
        var rl = System.Math.Clamp(z.CoverResistance, 0, .15);
        // The same up resistance as UpResistance, with 1/10.8 ≈ 0.0926 for the surface. The
        // numerator is 1.486 times that surface term.
        var b0 = .1375925925925926 / (.09259259259259259 + d / 1.2 + rl);
        // The exponents are zero at spacing 75 mm, screed 45 mm and pipe 20 mm. The z factors then
        // equal 1 and only b0 and the driving temperature remain.
        var s1 = 1 - a / 0.075;
        var s2 = 100 * (.045 - d);
        var s3 = 250 * (da - .02);
        var z1 = Lerp([1.230, 1.188, 1.156, 1.134], rl);
        var z2 = Lerp([1.069, 1.056, 1.043, 1.037], rl);
        var z3 = Lerp([1.035, 1.028, 1.022, 1.018], rl);
        return 6.7 * b0 * System.Math.Pow(z1, s1) * System.Math.Pow(z2, s2) * System.Math.Pow(z3, s3) * dlm;
    }

    /// <summary>Surface temperature from the heat flux above the screed.</summary>
    public static double Surface(double flux, double room) => room + System.Math.Pow(System.Math.Max(flux, 0) / 8.92, 1 / 1.1);

    /// <summary>Highest flux the surface limit allows, the edge limit when
    /// <paramref name="edge"/> is set; zero when the room temperature already reaches it.</summary>
    public static double LimitFlux(double room, bool edge = false) => LimitFlux(room, edge ? MaxSurfaceEdge : MaxSurface);

    /// <summary>Same for a stated surface limit in degrees C.</summary>
    public static double LimitFlux(double room, double surfaceLimit)
        => 8.92 * System.Math.Pow(System.Math.Max(surfaceLimit - room, 0), 1.1);

    /// <summary>Resistance between pipe plane and room, m²K/W.</summary>
    public static double UpResistance(MepFhZone z)
        => 0.09259259259259259 + z.CoverResistance + System.Math.Clamp(z.Screed / 1000, 0.01, 0.15) / 1.2;

    /// <summary>Resistance between pipe plane and the space below, m²K/W.</summary>
    public static double DownResistance(MepFhZone z)
        => System.Math.Max(z.InsulationResistance, 0.05) + 0.27;

    /// <summary>Heat flux lost to the floor below, W/m², from the temperature falling
    /// across the screed and the insulation.</summary>
    public static double DownFlux(MepFhZone z, double flux)
        => System.Math.Max((UpResistance(z) * flux + z.RoomTemperature - z.Below) / DownResistance(z), 0);

    /// <summary>Design flow temperature for the whole project, degrees C.
    /// For each zone the mean water temperature its flux needs, capped at the surface
    /// limit, is raised by the spread <paramref name="sigma"/>; the hottest zone decides.</summary>
    public static double DesignFlowTemperature(IEnumerable<MepFhZone> zones, double sigma)
    {
        double needed = 0;
        foreach (var z in zones)
        {
            var flux = z.Demand > 0 && z.Area > 0
                ? System.Math.Min(z.Demand / z.Area, LimitFlux(z.RoomTemperature, z.SurfaceLimit))
                : LimitFlux(z.RoomTemperature, z.SurfaceLimit) * 0.8;
            // Flux per kelvin of excess at 20 K. The curve is linear in the driving temperature,
            // so this is the zone's slope.
            var g = Flux(z, z.RoomTemperature + 20, z.RoomTemperature + 20) / 20;
            if (g <= 0) continue;
            var dt = flux / g;
            // supply temperature from the mean excess and the spread
            var supply = z.RoomTemperature + dt + sigma / 2 + sigma * sigma / (12 * dt);
            needed = System.Math.Max(needed, supply);
        }
        return System.Math.Round(needed, 1);
    }

    /// <summary>Widest spacing in steps of 50 mm from 300 down to 100 that covers the
    /// demand within the surface limit at the given flow temperature.</summary>
    public static double AutoSpacing(MepFhZone z, double flowTemperature)
    {
        if (z.Demand <= 0 || z.Area <= 0) return 200;
        var target = z.Demand / z.Area;
        var limit = LimitFlux(z.RoomTemperature, z.SurfaceLimit);
        foreach (var s in new[] { 300.0, 250, 200, 150, 100 })
            if (Flux(z with { Spacing = s }, flowTemperature, flowTemperature - .5) >= target && target <= limit) return s;
        return 100;
    }

    /// <summary>Splits a zone into equal strips across its longer side until every
    /// part's loop, with its runs to the manifold, fits the length cap. Each part takes
    /// the next outlet and a share of the demand in proportion to its area.</summary>
    public static List<MepFhZone> Split(MepFhZone z, double maxLength = MaxLoop, CadPoint? manifold = null)
    {
        double access(MepFhZone part)
        {
            var path = Path(part);
            if (path.Count < 2) return 0;
            // Manhattan distance from both ends of the loop to the manifold, matching the
            // right-angled feed runs drawn by MakeLoop.
            var a = manifold is { } m
                ? (Math.Abs(path[0].X - m.X) + Math.Abs(path[0].Y - m.Y)
                 + Math.Abs(path[^1].X - m.X) + Math.Abs(path[^1].Y - m.Y)) / 1000
                : 0;
            return Length(path) + a;
        }
        if (access(z) <= maxLength) return [z];
        for (int n = 2; n <= 40; n++)
        {
            var parts = Strips(z, n);
            // The smallest strip count whose parts all fit wins. At 40 strips the search stops and
            // the result is returned even if it is still too long.
            if (parts.Count > 0 && parts.All(p => access(p) <= maxLength)) return parts;
        }
        return Strips(z, 40);
    }

    static List<MepFhZone> Strips(MepFhZone z, int n)
    {
        var minX = z.Outline.Min(p => p.X); var maxX = z.Outline.Max(p => p.X);
        var minY = z.Outline.Min(p => p.Y); var maxY = z.Outline.Max(p => p.Y);
        bool alongX = (maxX - minX) >= (maxY - minY);
        var parts = new List<MepFhZone>();
        for (int i = 0; i < n; i++)
        {
            var lo = (alongX ? minX : minY) + (alongX ? maxX - minX : maxY - minY) * i / n;
            var hi = (alongX ? minX : minY) + (alongX ? maxX - minX : maxY - minY) * (i + 1) / n;
            var poly = Clip(Clip(z.Outline, alongX, lo, true), alongX, hi, false);
            if (poly.Count < 3) continue;
            // Parts are numbered only for strips that survive clipping, so names and outlets stay
            // consecutive.
            var p = z with { Name = $"{z.Name}-{parts.Count + 1}", Outline = poly, Outlet = z.Outlet + parts.Count };
            // Demand is shared in proportion to area, so the parts sum to the original when the
            // strips cover the whole outline.
            parts.Add(p with { Demand = z.Area > 0 ? z.Demand * p.Area / z.Area : 0 });
        }
        return parts;
    }

    /// <summary>Clips a polygon to the half plane above (<paramref name="keepAbove"/>)
    /// or below <paramref name="c"/> along one axis.</summary>
    static List<CadPoint> Clip(List<CadPoint> poly, bool alongX, double c, bool keepAbove)
    {
        double V(CadPoint p) => alongX ? p.X : p.Y;
        // A 1e-9 tolerance keeps vertices lying exactly on the cut line in both halves.
        bool In(CadPoint p) => keepAbove ? V(p) >= c - 1e-9 : V(p) <= c + 1e-9;
        var output = new List<CadPoint>();
        for (int k = 0; k < poly.Count; k++)
        {
            var a = poly[(k + poly.Count - 1) % poly.Count];
            var b = poly[k];
            if (In(b) != In(a))
            {
                // Only reached when a and b lie on different sides, so V(b) − V(a) is never zero
                // here.
                var t = (c - V(a)) / (V(b) - V(a));
                output.Add(new CadPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z));
            }
            if (In(b)) output.Add(b);
        }
        return output;
    }

    /// <summary>Flow rate, velocity, pressure loss and presets for a drawing.</summary>
    public static List<MepFhResult> Calculate(CadDocument document, Drawing drawing)
    {
        var results = new List<MepFhResult>();
        foreach (var (e, z) in drawing.Zones)
        {
            var manifold = drawing.ManifoldOf(z);
            var tFlow = manifold?.FlowTemperature ?? 40;
            var drop = manifold?.TemperatureDrop ?? 5;
            var notes = new List<string>();
            if (manifold is null) notes.Add(z.Manifold.Length > 0 ? "manifold " + z.Manifold + " not drawn" : "no manifold");

            var area = z.Area;
            var back = tFlow - drop;
            // Find the return temperature at which the zone just covers its demand.
            if (z is { Demand: > 0 } && area > 0)
            {
                var target = z.Demand / area;
                var lo = tFlow - 15.0; var hi = tFlow - .5;
                // The return must stay above room temperature, or Flux returns zero and the search
                // has nothing to work with.
                lo = System.Math.Max(lo, z.RoomTemperature + .5);
                // If even the smallest spread cannot reach the demand, the return stays at flow
                // minus 0.5 K and the shortfall shows in the coverage note.
                if (Flux(z, tFlow, hi) < target) back = hi;
                else
                {
                    // Bisection on the return temperature. Flux rises with the return, so lo stays
                    // below the target and hi at or above it. Forty halvings of a range of at most
                    // 14.5 K are far below any useful precision.
                    for (int i = 0; i < 40; i++)
                    {
                        var m = (lo + hi) / 2;
                        if (Flux(z, tFlow, m) < target) lo = m; else hi = m;
                        back = (lo + hi) / 2;
                    }
                }
            }
            var flux = Flux(z, tFlow, back);
            var q = flux * area;
            var surface = Surface(flux, z.RoomTemperature);
            var limit = z.SurfaceLimit;
            if (surface > limit + .05) notes.Add($"surface {surface:0.0} °C over {limit:0} °C");
            var coverage = z.Demand > 0 ? q / z.Demand * 100 : 0;
            if (z.Demand > 0 && coverage < 99.5) notes.Add($"covers {coverage:0} % of the demand");

            var loop = LoopOf(document, drawing, z);
            var len = loop is not null
                ? Length(loop.Points.ToList())
                : area / System.Math.Max(z.Spacing / 1000, .05) + 2 * ((manifold is null ? 0 : Distance(manifold.At, z.Outline)) / 1000);
            if (len > MaxLoop) notes.Add($"loop {len:0} m over {MaxLoop:0} m");

            // Loop flow from the heat balance, velocity and Darcy pressure loss for the pipe.
            // Heat lost to the space below is added to the heat the loop carries.
            var dt = System.Math.Max(tFlow - back, .1);
            var df = DownFlux(z, flux);
            // Mass flow in kg/s: heat carried in W over c·ΔT with c = 4190 J/(kg·K). Example: 1500
            // W at 5 K gives 0.0716 kg/s, reported as about 258 kg/h.
            var v = (q + df * area) / (4190.0 * dt);
            var di = System.Math.Max(z.Inner, 5) / 1000;
            const double rho = 992, nu = 6.6e-7;
            // Velocity in m/s from mass flow, density and the inner bore area. Example: 0.0716
            // kg/s in a 12 mm bore gives about 0.64 m/s.
            var a = v / rho / (System.Math.PI * di * di / 4);
            var re = a * di / nu;
            // Laminar below Re 2300, Blasius above it. The lower bound of 1 on Re keeps a zero
            // flow from dividing by zero.
            var lambda = re < 2300 ? 64 / System.Math.Max(re, 1) : 0.3164 / System.Math.Pow(re, .25);
            // Darcy–Weisbach loss in kPa: λ·L/d·ρ·v²/2 in Pa, with 1.3 added for fittings and
            // bends along the loop, then divided by 1000.
            var dp = lambda * len / di * rho * a * a / 2 * 1.3 / 1000;
            if (a > .8) notes.Add($"velocity {a:0.00} m/s");

            results.Add(new(z, flux, q, surface, back, v * 3600, a, len, dp, 0, coverage, notes) { DownFlux = df });
        }
        // Loops on one manifold are balanced to the one with the highest pressure loss;
        // every other loop gets the difference as its preset.
        foreach (var group in results.GroupBy(r => r.Zone.Manifold, StringComparer.OrdinalIgnoreCase).ToList())
        {
            // The loop with the largest drop gets preset zero. Every other preset is non-negative
            // and tops that loop up to the same drop. Zones without a manifold tag are grouped
            // together under the empty tag.
            var lowest = group.Max(r => r.Drop);
            // Results are records, so each one is replaced in the list by value. IndexOf finds it
            // by record equality.
            foreach (var r in group.ToList()) results[results.IndexOf(r)] = r with { Preset = lowest - r.Drop };
        }
        return results;
    }

    static double Distance(CadPoint p, List<CadPoint> poly)
        => poly.Min(q => new CadPoint(q.X - p.X, q.Y - p.Y, 0).Length);

    internal static void Layer(CadDocument document, string name, string color)
    {
        if (document.Layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return;
        document.Layers.Add(new CadLayer { Name = name, Color = color, Description = "Vector MEP floor heating" });
    }

    /// <summary>Builds the pipe loop for a zone, aligned onto the serving outlet.</summary>
    public static CadEntity? MakeLoop(CadDocument document, MepFhZone z, MepFhManifold? manifold)
    {
        var path = Path(z, manifold?.At);
        if (path.Count < 2) return null;
        if (manifold is not null)
        {
            // Start at the end nearer the outlet, then join both ends to the outlet with
            // right-angled runs; the return port sits 25 mm beside the supply port.
            var channel = new CadPoint(manifold.At.X + (z.Outlet - 1) * 50, manifold.At.Y, path[0].Z);
            // The path is reversed when its far end is nearer, so the supply run is the shorter
            // one.
            if ((path[^1] - channel).Length3D < (path[0] - channel).Length3D) path.Reverse();
            const double setback = 25;
            var ret = new CadPoint(channel.X + setback, channel.Y, channel.Z);
            var joinIn = path[0];
            var joinOut = path[^1];
            path.InsertRange(0,
                [channel, new CadPoint(channel.X, joinIn.Y, joinIn.Z)]);
            path.AddRange(
                [new CadPoint(ret.X, joinOut.Y, joinOut.Z), ret]);
            // Doubled points (the return joins the far bend, or the supply starts on a
            // bend) would otherwise hide a corner from the vertex export.
            path = path.Where((p, i) => i == 0 || (p - path[i - 1]).Length3D > .5).ToList();
        }
        Layer(document, LoopLayer, "1");
        var line = new CadEntity { Kind = EntityKind.Polyline, Points = path, Layer = LoopLayer };
        CadXData.Set(document, line.Id, LoopApp, [(1000, "VMFHL1"), (1000, z.Name)]);
        return line;
    }

    /// <summary>Inserts a manifold as a block of its own: a frame, the tag above it and
    /// one connection circle per outlet.</summary>
    public static CadEntity MakeManifold(CadDocument document, MepFhManifold m)
    {
        Layer(document, ManifoldLayer, "6");
        // At least two outlets wide, plus 100 mm: the frame starts 75 mm left of the first outlet.
        double length = System.Math.Max(m.Outlets, 2) * 50 + 100;
        double x = m.At.X - 75, y = m.At.Y;
        var parts = new List<CadEntity>();
        parts.Add(new CadEntity
        {
            Kind = EntityKind.Polyline, Closed = true,
            Points =
            [
                new(x, y - 80, 0),
                new(x + length, y - 80, 0),
                new(x + length, y + 40, 0),
                new(x, y + 40, 0)
            ]
        });
        parts.Add(new CadEntity { Kind = EntityKind.Text, Text = m.Tag, Height = 100, Points = [new(x, y + 80, 0)] });
        for (int i = 0; i < m.Outlets; i++) parts.Add(new CadEntity
        {
            Kind = EntityKind.Circle,
            Center = new CadPoint(m.At.X + i * 50, y, 0),
            Radius = 10
        });
        // A unique name per insert gives each manifold its own definition, so they never share
        // geometry.
        var definition = new CadNativeDefinition { Name = "VM$FHMAN$" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant() };
        foreach (var entity in parts)
        {
            entity.Layer = "0";
            // Parts use BYBLOCK colour on layer 0, so they take the reference's colour and layer.
            entity.Color ??= "BYBLOCK";
        }
        definition.Parts.AddRange(parts);
        var block = new CadBlock
        {
            Name = definition.Name, Description = "Vector MEP floor heating manifold",
            Definition = definition, BasePoint = m.At, Modified = true, Explodable = true,
        };
        document.Blocks.Add(block);
        var entity_ = CadBlocks.Reference(block, m.At, 1, 1, 1, 0);
        entity_.Layer = ManifoldLayer;
        CadXData.Set(document, entity_.Id, ManifoldApp, [(1000, "VMFHM1"), (1000, m.Tag),
            (1010, MepPart.Point(m.At)), (1040, N(m.FlowTemperature)), (1040, N(m.TemperatureDrop)),
            (1070, m.Outlets.ToString(CultureInfo.InvariantCulture))]);
        return entity_;
    }

    /// <summary>Every floor heating object in the model.</summary>
    public sealed record Drawing(
        List<(CadEntity Entity, MepFhZone Zone)> Zones,
        List<(CadEntity Entity, MepFhManifold Manifold)> Manifolds,
        List<CadEntity> Loops)
    {
        public MepFhManifold? ManifoldOf(MepFhZone z)
            => Manifolds.Select(m => m.Manifold).FirstOrDefault(m => m.Tag.Equals(z.Manifold, StringComparison.OrdinalIgnoreCase));
    }
}
