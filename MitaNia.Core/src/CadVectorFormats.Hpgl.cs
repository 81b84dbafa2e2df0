/*
 * Parses HPGL text by tracking plotter state: pen up or down, absolute or relative mode, current
 * position, pen number, text height and direction. Pen-down moves are buffered in path. Commit
 * flushes that buffer as a Line or Polyline whenever the pen lifts, a pen is selected, or another
 * shape or label is emitted, so each entity keeps the pen it was drawn with and its place in
 * order. Positions stay in plotter units throughout and are divided by 40 only when an entity is
 * built, giving millimetres.
 */
using System.Globalization;

namespace MitaNia.Core;

// HPGL plot files: text of two-letter commands. IN/DF reset, SP picks a pen, SI sets text
// size, DI a text direction, PU/PD/PA/PR drive the pen (coordinates in 0.025 mm plotter
// units, i.e. 40 to the millimetre), CI, AA/AR and EA/RA draw circles, arcs and boxes, LB
// writes a label.
static partial class CadVectorFormats
{
    public static List<CadEntity> ReadHpgl(string text)
    {
        // Pen-down travel becomes a polyline in the pen's own colour.
        const double PlotterUnitsPerMillimetre = 40;
        List<CadEntity> parts = [];
        bool down = false, absolute = true;
        CadPoint position = default;
        // Pen 7 until SP picks another; the pen number becomes each entity's colour index string.
        int pen = 7;
        double textHeight = 3.75, textAngle = 0;
        List<CadPoint>? path = null;

        // Fewer than two buffered points draw nothing and are dropped; two make a Line, more a
        // Polyline. path is always reset, so the next pen-down starts a fresh run.
        void Commit()
        {
            if (path != null && path.Count >= 2)
                parts.Add(new CadEntity
                {
                    Kind = path.Count == 2 ? EntityKind.Line : EntityKind.Polyline,
                    Points = path,
                    Color = pen.ToString(CultureInfo.InvariantCulture),
                });
            path = null;
        }

        void MoveTo(CadPoint target)
        {
            if (down)
            {
                // The first pen-down move seeds the buffer with the starting position, so PD 100,0
                // from the origin gives [(0,0), (2.5,0)] in millimetres.
                path ??= [position * (1 / PlotterUnitsPerMillimetre)];
                path.Add(target * (1 / PlotterUnitsPerMillimetre));
            }
            else
                Commit();
            // position stays in raw plotter units because relative moves and arc centres are
            // computed from it.
            position = target;
        }

        int at = 0;
        while (at < text.Length)
        {
            while (at < text.Length && (char.IsWhiteSpace(text[at]) || text[at] == ';')) at++;
            if (at + 2 > text.Length) break;
            if (text[at] == 27) { at++; continue; }   // a bare ESC byte
            string code = text.Substring(at, 2).ToUpperInvariant();
            at += 2;

            // Label text runs to the ETX (0x03).
            if (code == "LB")
            {
                // A label with no ETX takes the rest of the text, and at then reaches text.Length,
                // which ends the loop.
                int end = text.IndexOf('\u0003', at);
                if (end < 0) end = text.Length;
                string label = text.Substring(at, end - at);
                at = Math.Min(text.Length, end + 1);
                Commit();
                parts.Add(new CadEntity
                {
                    Kind = EntityKind.Text,
                    Text = label.Replace("\r", "").Replace("\n", " "),
                    Points = [position * (1 / PlotterUnitsPerMillimetre)],
                    Height = textHeight, Rotation = textAngle,
                    Color = pen.ToString(CultureInfo.InvariantCulture),
                });
                continue;
            }

            // Everything else takes a comma/space separated number list.
            int end2 = at;
            while (end2 < text.Length && text[end2] != ';' && !char.IsLetter(text[end2])) end2++;
            // Parameters stop at the next ';' or letter, so "PD10,20PU" gives PD the numbers 10
            // and 20. A token that fails to parse becomes 0 rather than being dropped, keeping the
            // x/y pairs aligned.
            List<double> numbers = [.. text[at..end2].Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0)];
            at = end2;

            switch (code)
            {
                case "IN" or "DF":
                    Commit();
                    absolute = true;
                    down = false;
                    break;
                case "SP":
                    Commit();
                    // Pen numbers are clamped to 1–255; SP with no number goes back to pen 7.
                    pen = numbers.Count > 0 ? Math.Clamp((int)numbers[0], 1, 255) : 7;
                    break;
                // PU lifts the pen and flushes before moving, so its pairs only update position.
                // In relative mode each pair is added to the point reached by the previous pair.
                case "PU": { down = false; Commit(); for (int i = 0; i + 1 < numbers.Count; i += 2) MoveTo(absolute ? new CadPoint(numbers[i], numbers[i + 1], 0) : position + new CadPoint(numbers[i], numbers[i + 1], 0)); break; }
                // An odd trailing number is ignored, because the loop needs both i and i + 1.
                case "PD": { down = true; for (int i = 0; i + 1 < numbers.Count; i += 2) MoveTo(absolute ? new CadPoint(numbers[i], numbers[i + 1], 0) : position + new CadPoint(numbers[i], numbers[i + 1], 0)); break; }
                case "PA": { absolute = true; for (int i = 0; i + 1 < numbers.Count; i += 2) MoveTo(new CadPoint(numbers[i], numbers[i + 1], 0)); break; }
                case "PR": { absolute = false; for (int i = 0; i + 1 < numbers.Count; i += 2) MoveTo(position + new CadPoint(numbers[i], numbers[i + 1], 0)); break; }
                case "CI":
                    // The circle is centred on the current position, which it does not move; a
                    // negative radius is taken as its magnitude.
                    if (numbers.Count > 0)
                    {
                        Commit();
                        parts.Add(new CadEntity
                        {
                            Kind = EntityKind.Circle, Center = position * (1 / PlotterUnitsPerMillimetre),
                            Radius = Math.Abs(numbers[0]) * (1 / PlotterUnitsPerMillimetre),
                            Color = pen.ToString(CultureInfo.InvariantCulture),
                        });
                    }
                    break;
                case "AA" or "AR":     // arc of some degrees about an absolute or
                {                      // relative centre
                    if (numbers.Count < 3) break;
                    Commit();
                    CadPoint c = code == "AA"
                        ? new CadPoint(numbers[0], numbers[1], 0)
                        : position + new CadPoint(numbers[0], numbers[1], 0);
                    // Radius and start angle come from the pen position relative to the centre, so
                    // the arc begins where the pen stands.
                    double radius = Geometry.Distance(c, position);
                    double startAngle = Math.Atan2(position.Y - c.Y, position.X - c.X);
                    double sweep = numbers[2] * Math.PI / 180;
                    // Arcs are stored counter-clockwise, so a negative sweep swaps the ends. From
                    // (1000,0), AA 0,0,-90 gives a start of -π/2 and an end of 0.
                    double from = sweep >= 0 ? startAngle : startAngle + sweep;
                    double to = sweep >= 0 ? startAngle + sweep : startAngle;
                    parts.Add(new CadEntity
                    {
                        Kind = EntityKind.Arc, Center = c * (1 / PlotterUnitsPerMillimetre),
                        Radius = radius * (1 / PlotterUnitsPerMillimetre), StartAngle = from, EndAngle = to,
                        Color = pen.ToString(CultureInfo.InvariantCulture),
                    });
                    // The pen moves to start + sweep whichever way the arc turned; in the example
                    // above it ends at (0,-1000).
                    position = c + new CadPoint(Math.Cos(startAngle + sweep),
                        Math.Sin(startAngle + sweep), 0) * radius;
                    break;
                }
                case "EA" or "RA":     // rectangle to an absolute opposite corner
                {                      // (RA is a filled HATCH rectangle)
                    if (numbers.Count < 2) break;
                    Commit();
                    // The corner is read as absolute even in PR mode. The box runs from the
                    // current position through both mixed corners, and position is left unchanged.
                    CadPoint corner = new(numbers[0], numbers[1], 0);
                    List<CadPoint> box =
                    [
                        position * (1 / PlotterUnitsPerMillimetre),
                        new CadPoint(corner.X, position.Y, 0) * (1 / PlotterUnitsPerMillimetre),
                        corner * (1 / PlotterUnitsPerMillimetre),
                        new CadPoint(position.X, corner.Y, 0) * (1 / PlotterUnitsPerMillimetre),
                    ];
                    parts.Add(code == "RA"
                        ? new CadEntity
                        {
                            Kind = EntityKind.Hatch, HatchLoops = [box],
                            HatchPattern = "SOLID", Color = pen.ToString(CultureInfo.InvariantCulture),
                        }
                        : new CadEntity
                        {
                            Kind = EntityKind.Polyline, Points = box, Closed = true,
                            Color = pen.ToString(CultureInfo.InvariantCulture),
                        });
                    break;
                }
                case "SI":             // absolute text width × height (centimetres)
                    // The second number is the height in centimetres, so SI 0.19,0.27 sets 2.7 mm;
                    // the width is ignored.
                    if (numbers.Count >= 2) textHeight = numbers[1] * 10;
                    break;
                case "DI":             // text direction: run, rise
                    // DI run, rise becomes an angle through Atan2: DI 0,1 gives π/2 (text going
                    // up), DI 1,0 gives 0.
                    if (numbers.Count >= 2) textAngle = Math.Atan2(numbers[1], numbers[0]);
                    break;
                default:
                    break;     // other commands draw nothing
            }
        }
        // A path still pending when the input ends is flushed here.
        Commit();
        return parts;
    }
}
