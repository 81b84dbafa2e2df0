/*
 * Builds the electrical part of a symbol catalogue as a lazy sequence. All yields each symbol in a
 * fixed order by calling the constructor delegates it receives, so the caller decides what a
 * symbol and its line, circle or polyline strokes become. Local helpers build arcs, rectangles,
 * socket bodies and switch levers, which the symbol bodies combine with collection spreads.
 * Because All is an iterator, each enumeration calls the delegates again and produces new strokes.
 */
namespace VectorMEP;

/// <summary>
/// Parametric electrical symbols (distribution boards, racks and panels,
/// luminaires, sockets, switches, power consumers, detectors and data
/// outlets) drawn from lines, circles and polylines in a unit box.
/// </summary>
internal static class MepElectricalSymbols
{
    /// <summary>
    /// The last argument to s is false for the board, rack and panel symbols and for GEN-LUM,
    /// GEN-LUM-LINEAR, GEN-LUM-EMERGENCY and RO-LUM-LINEAR, and true for all others.
    /// </summary>
    public static IEnumerable<MepSymbol> All(
        Func<string, MepSymbolGroup, string, IEnumerable<MepSymbolStroke>, bool, MepSymbol> s,
        Func<double, double, double, double, MepSymbolLine> l,
        Func<double, double, double, MepSymbolCircle> c,
        Func<(double, double)[], IEnumerable<MepSymbolStroke>> polyline)
    {
        // Samples an arc into steps + 1 points, so both end angles are included, and passes them
        // to polyline as one open path. Angles are in degrees, counter-clockwise from the positive
        // x axis.
        IEnumerable<MepSymbolStroke> Arc(double cx, double cy, double r, double from, double to, int steps = 10)
            => polyline(Enumerable.Range(0, steps + 1).Select(k =>
            {
                // Because (to - from) is a double, the product with k is divided as a double and
                // is not truncated. For example, -90 to 90 with 10 steps gives 18° per point,
                // starting at (cx, cy - r).
                double a = (from + (to - from) * k / steps) * Math.PI / 180.0;
                return (cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            }).ToArray());

        // The first corner is repeated as the fifth point so that the outline closes.
        IEnumerable<MepSymbolStroke> Rect(double x0, double y0, double x1, double y1)
            => polyline(new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1), (x0, y0) });

        // Draws a socket body: a lead from x = -1, then a bar at x = -0.5 with the arc's half
        // height of 0.75, so the ends of the semicircle meet the bar and its apex reaches x =
        // 0.25. The earth option adds a bar at x = 0.38, just past the apex. When it is false, the
        // spread adds nothing.
        IEnumerable<MepSymbolStroke> Earth(bool earth = true) =>
        [
            l(-1, 0, -0.5, 0), l(-0.5, -0.75, -0.5, 0.75),
            .. Arc(-0.5, 0, 0.75, -90, 90),
            .. earth ? new MepSymbolStroke[] { l(0.38, -0.55, 0.38, 0.55) } : Array.Empty<MepSymbolStroke>(),
        ];

        // The lead stops at x = -0.5, which is the left edge of the circle centred at -0.2 with
        // radius 0.3. The twoWay option adds one mirrored lever pointing down and to the left.
        IEnumerable<MepSymbolStroke> Switch(int levers, bool twoWay = false)
        {
            yield return l(-1, 0, -0.5, 0);
            yield return c(-0.2, 0, 0.3);
            for (int i = 0; i < levers; i++)
            {
                // Each further lever starts 0.075 further right and ends 0.25 lower, so the gangs
                // do not overlap. For i = 1, the lever runs from (0.075, 0.22) to (0.65, 0.6),
                // with a tick to (0.85, 0.4).
                double off = i * 0.25;
                yield return l(0 + off * 0.3, 0.22, 0.65, 0.85 - off);
                yield return l(0.65, 0.85 - off, 0.85, 0.65 - off);
            }
            if (twoWay)
            {
                yield return l(-0.42, -0.22, -0.95, -0.85);
                yield return l(-0.95, -0.85, -0.75, -1);
            }
        }

        // ---------- Boards and racks ----------
        yield return s("GEN-BOARD", MepSymbolGroup.Switchboards, "Distribution board, half hatched",
            [
                .. Rect(-1, -1, 1, 1), l(-1, -1, 1, 1), l(-1, -0.33, 0.33, 1), l(-1, 0.33, -0.33, 1),
            ], false);
        // Seven parallel lines of slope -1, spaced 0.5 apart in x + y, hatch the whole square.
        // GEN-BOARD above hatches only the upper-left half.
        yield return s("RO-BOARD", MepSymbolGroup.Switchboards, "Distribution board, hatched",
            [
                .. Rect(-1, -1, 1, 1),
                l(-1, -0.5, -0.5, -1), l(-1, 0, 0, -1), l(-1, 0.5, 0.5, -1),
                l(-1, 1, 1, -1), l(-0.5, 1, 1, -0.5), l(0, 1, 1, 0), l(0.5, 1, 1, 0.5),
            ], false);
        yield return s("GEN-HOST", MepSymbolGroup.Hosts, "Rack, shelves",
            [
                .. Rect(-1, -1, 1, 1),
                l(-0.8, -0.5, 0.8, -0.5), l(-0.8, 0, 0.8, 0), l(-0.8, 0.5, 0.8, 0.5),
            ], false);
        yield return s("RO-HOST", MepSymbolGroup.Hosts, "Rack or panel, crossed box",
            [
                .. Rect(-1, -1, 1, 1), l(-1, -1, 1, 1), l(-1, 1, 1, -1),
            ], false);
        yield return s("GEN-HOST-PANEL", MepSymbolGroup.Hosts, "Control panel, display",
            [
                .. Rect(-1, -1, 1, 1), .. Rect(-0.6, -0.2, 0.6, 0.6),
                c(0, -0.6, 0.18),
            ], false);

        // ---------- Devices ----------
        yield return s("GEN-LUM", MepSymbolGroup.Luminaires, "Luminaire, crossed",
            new[] { l(-1, -1, 1, 1), l(-1, 1, 1, -1) }, false);
        // 0.71 is about 1/√2, so the ends of the diagonals lie on the unit circle at 45°.
        yield return s("GEN-LUM-ROUND", MepSymbolGroup.Luminaires, "Luminaire, round crossed", new MepSymbolStroke[]
            { c(0, 0, 1), l(-0.71, -0.71, 0.71, 0.71), l(-0.71, 0.71, 0.71, -0.71) }, true);
        yield return s("GEN-LUM-LINEAR", MepSymbolGroup.Luminaires, "Linear luminaire",
            new[] { l(-1, 0, 1, 0), l(-1, -0.8, -1, 0.8), l(1, -0.8, 1, 0.8) }, false);
        yield return s("GEN-LUM-EMERGENCY", MepSymbolGroup.Luminaires, "Emergency luminaire",
            [l(-1, -1, 1, 1), l(-1, 1, 1, -1), .. Rect(-0.35, -0.35, 0.35, 0.35)], false);
        yield return s("RO-LUM", MepSymbolGroup.Luminaires, "Luminaire, circle and cross", new MepSymbolStroke[]
            { c(0, 0, 0.8), l(-1, 0, 1, 0), l(0, -1, 0, 1) }, true);
        yield return s("RO-LUM-LINEAR", MepSymbolGroup.Luminaires, "Fluorescent / linear, bar", new MepSymbolStroke[]
            { l(-1, 0, 1, 0), c(-0.85, 0, 0.15), c(0.85, 0, 0.15) }, false);
        yield return s("GEN-SOCKET", MepSymbolGroup.Sockets, "Socket outlet, earthed", Earth(), true);
        yield return s("GEN-SOCKET-DOUBLE", MepSymbolGroup.Sockets, "Double socket outlet",
            [.. Earth(), l(0.25, 0.75, 0.65, 0.95), l(0.25, -0.75, 0.65, -0.95)], true);
        yield return s("GEN-SOCKET-3PH", MepSymbolGroup.Sockets, "Three-phase socket outlet",
            [.. Earth(), l(0.55, -0.5, 0.9, -0.3), l(0.55, 0, 0.95, 0), l(0.55, 0.5, 0.9, 0.3)], true);
        // With no earth bar, this bar at x = 0.25 touches the apex of the semicircle and spans
        // almost the full height.
        yield return s("RO-SOCKET", MepSymbolGroup.Sockets, "Socket outlet, bar across",
            [.. Earth(false), l(0.25, -0.95, 0.25, 0.95)], true);
        yield return s("GEN-SWITCH", MepSymbolGroup.Switches, "Switch, one way", Switch(1), true);
        yield return s("GEN-SWITCH-2", MepSymbolGroup.Switches, "Switch, two gangs", Switch(2), true);
        yield return s("GEN-SWITCH-2WAY", MepSymbolGroup.Switches, "Two-way switch", Switch(1, twoWay: true), true);
        // The extra stroke has its midpoint at (-0.2, 0), so it crosses the switch circle through
        // its centre.
        yield return s("GEN-DIMMER", MepSymbolGroup.Switches, "Dimmer",
        [.. Switch(1), l(-0.45, 0.45, 0.05, -0.45)], true);
        // Drawn inline instead of with Switch, so it adds a concentric circle of radius 0.15 and
        // the lever has no tick.
        yield return s("RO-SWITCH", MepSymbolGroup.Switches, "Switch, filled lever", new MepSymbolStroke[]
            { l(-1, 0, -0.5, 0), c(-0.2, 0, 0.3), c(-0.2, 0, 0.15), l(0, 0.22, 0.7, 0.9) }, true);
        yield return s("GEN-POWER", MepSymbolGroup.PowerDevices, "Power consumer, box",
            [.. Rect(-1, -1, 1, 1), c(0, 0, 0.55)], true);
        yield return s("GEN-HEATER", MepSymbolGroup.PowerDevices, "Heater, zigzag",
        [.. Rect(-1, -1, 1, 1), .. polyline(new[] { (-0.8, -0.4), (-0.4, 0.4), (0, -0.4), (0.4, 0.4), (0.8, -0.4) })], true);
        // The vertical stroke runs only from the bottom of the circle to its centre.
        yield return s("RO-POWER", MepSymbolGroup.PowerDevices, "Power consumer, circle and bar", new MepSymbolStroke[]
            { c(0, 0, 0.9), l(-0.9, 0, 0.9, 0), l(0, -0.9, 0, 0) }, true);
        yield return s("GEN-MOTOR", MepSymbolGroup.PowerDevices, "Motor",
        [c(0, 0, 1), .. polyline(new[] { (-0.45, -0.4), (-0.45, 0.4), (0, -0.05), (0.45, 0.4), (0.45, -0.4) })], true);
        yield return s("GEN-DET-SMOKE", MepSymbolGroup.Detectors, "Smoke detector",
            [.. Rect(-1, -1, 1, 1), c(0, 0, 0.5), l(-0.5, 0, 0.5, 0)], true);
        // Two 6-step arcs of 7 points each, about 16.7° apart, face right and left around the
        // inner circle. The range 130° to 230° mirrors -50° to 50°.
        yield return s("GEN-DET-PRESENCE", MepSymbolGroup.Detectors, "Presence detector",
            [c(0, 0, 0.45), .. Arc(0, 0, 0.75, -50, 50, 6), .. Arc(0, 0, 0.75, 130, 230, 6)], true);
        yield return s("GEN-CAMERA", MepSymbolGroup.Detectors, "Camera",
            [.. Rect(-0.8, -0.35, 0.3, 0.35), l(0.3, -0.2, 0.9, -0.55), l(0.3, 0.2, 0.9, 0.55), l(0.9, -0.55, 0.9, 0.55)], true);
        yield return s("RO-DET", MepSymbolGroup.Detectors, "Detector, circle and triangle",
        [c(0, 0, 0.9), .. polyline(new[] { (-0.5, -0.4), (0, 0.5), (0.5, -0.4), (-0.5, -0.4) })], true);
        yield return s("GEN-DATA", MepSymbolGroup.DataOutlets, "Data outlet, triangle",
            [l(-1, 0, -0.6, 0), .. polyline(new[] { (-0.6, -0.7), (0.7, 0), (-0.6, 0.7), (-0.6, -0.7) })], true);
        // Repeats the GEN-DATA outline and adds a line from the back edge of the triangle, through
        // its tip at x = 0.7, to x = 0.9.
        yield return s("GEN-TV", MepSymbolGroup.DataOutlets, "TV outlet",
            [l(-1, 0, -0.6, 0), .. polyline(new[] { (-0.6, -0.7), (0.7, 0), (-0.6, 0.7), (-0.6, -0.7) }), l(-0.6, 0, 0.9, 0)], true);
        yield return s("RO-DATA", MepSymbolGroup.DataOutlets, "Data outlet, box and triangle",
        [.. Rect(-1, -0.8, 0.8, 0.8), .. polyline(new[] { (-0.6, -0.5), (0.5, 0), (-0.6, 0.5), (-0.6, -0.5) })], true);
    }
}
