/*
 * Draws a cable-fill cross-section as a list of CAD entities, which it returns. The carrier of the
 * part picks the outline. The cables are read from the document, repeated once per parallel run,
 * sorted largest first and packed in rows from the bottom. A caption and a table of cable types
 * finish the drawing.
 */
using MitaNia.Core;

namespace VectorMEP;

/// <summary>Cross-sections for an electrical part: the carrier's outline, every cable to
/// scale, and the bundle and fill as text.</summary>
public static class MepTraySections
{
    /// <summary>
    /// The layer that every entity Draw returns is placed on.
    /// </summary>
    public const string Layer = "VM-SECTION";

    /// <summary>A drawn cross-section of <paramref name="fill"/> in <paramref name="part"/>:
    /// the section's outline, every cable drawn to scale in rows from the bottom, and the
    /// fill as text.</summary>
    public static List<CadEntity> Draw(MepProject project, MepRouteFill fill, MepPart part,
        CadPoint centre, double scale, CadDocument document)
    {
        // P offsets a local point from centre and keeps its Z; Poly adds a polyline with line
        // weight 50.
        var made = new List<CadEntity>();
        CadPoint P(double x, double y) => new(centre.X + x, centre.Y + y, centre.Z);
        void Poly(bool closed, params CadPoint[] points) => made.Add(new CadEntity
        { Kind = EntityKind.Polyline, Points = points.ToList(), Closed = closed, Layer = Layer, LineWeight = 50 });

        var section = part.Section;
        var carrier = MepCommonParts.CarrierOf(project, part);
        // A round section uses its diameter for both w and h.
        double w = (section.Rectangular ? section.Width : section.Diameter) * scale;
        double h = (section.Rectangular ? section.Height : section.Diameter) * scale;
        if (carrier == MepCarrier.Trunking)
        {
            Poly(true, P(-w / 2, -h / 2), P(w / 2, -h / 2), P(w / 2, h / 2), P(-w / 2, h / 2));
            // This line sits 3 units (scaled) below the top edge.
            Poly(false, P(-w / 2, h / 2 - 3 * scale), P(w / 2, h / 2 - 3 * scale));   // lid-screw line
        }
        else if (carrier == MepCarrier.Conduit)
            made.Add(new CadEntity { Kind = EntityKind.Circle, Center = centre, Radius = w / 2, Layer = Layer, LineWeight = 50 });
        else
        {
            // Tray, ladder and wire are drawn as an open U, with no top line.
            Poly(false, P(-w / 2, h / 2), P(-w / 2, -h / 2), P(w / 2, -h / 2), P(w / 2, h / 2));   // side rails
            if (carrier == MepCarrier.Ladder)
                Poly(false, P(-w / 2, -h / 2 + 2 * scale), P(w / 2, -h / 2 + 2 * scale));           // rung
        }
        var i = project.Electrical;
        var cables = new List<(string Type, double Dia)>();
        foreach (var c in fill.Cables)
        {
            // A cable whose data cannot be read is skipped. A Parallel of zero or less still draws
            // once, and a missing or non-positive diameter falls back to 10.
            var data = MepCableData.Read(document, c);
            if (data is not null)
                for (int n = 0; n < Math.Max(data.Parallel, 1); n++)
                    cables.Add((data.CableType, i.Cable(data.CableType)?.Diameter is > 0 and var d ? d : 10));
        }
        // Sorting largest first lets the widest cables fill the bottom row.
        cables.Sort((a, b) => b.Dia.CompareTo(a.Dia));
        string N(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        double runWidth = section.Rectangular ? section.Width : section.Diameter * 0.8;
        // Packing works in unscaled units and is scaled only when each circle is placed.
        double x0 = -runWidth / 2, rowY = 0, rowH = 0, y0 = section.Rectangular ? -section.Height / 2 : -section.Diameter / 2 * 0.6;
        const double gap = 1;
        foreach (var (_, dia) in cables)
        {
            // Wraps to a new row only if the cable overruns the right edge and is not first in its
            // row. Example: run width 100, gap 1, cables of 40: x0 goes -50, -9, then 32; 32+40 >
            // 50, so a new row starts 41 higher.
            if (x0 + dia > runWidth / 2 + 1e-6 && x0 > -runWidth / 2 + 1e-6) { x0 = -runWidth / 2; rowY += rowH + gap; rowH = 0; }
            var c = P((x0 + dia / 2) * scale, (y0 + rowY + dia / 2) * scale);
            made.Add(new CadEntity { Kind = EntityKind.Circle, Center = c, Radius = dia / 2 * scale, Layer = Layer, Color = "1" });
            x0 += dia + gap;
            rowH = Math.Max(rowH, dia);
        }
        // Text is 12% of the drawn height, but at least 2.5 scaled units.
        double textHeight = Math.Max(h * 0.12, 2.5 * scale);
        string caption = $"{MepCommonParts.CarrierName(project, part)} {section.Text}: {fill.Cables.Count} cable(s), fill {N(fill.Percent)} % of {N(fill.Limit)} %{(fill.Over ? " — OVER" : "")}";
        made.Add(new CadEntity { Kind = EntityKind.Text, Points = new() { P(-w / 2, h / 2 + textHeight * 1.5) }, Text = caption, Height = textHeight, Layer = Layer });
        double tableY = -h / 2 - textHeight * 2;
        // One line per cable type, widest first, each 1.4 text heights below the last.
        foreach (var group in cables.GroupBy(c => c.Type).OrderByDescending(g => g.First().Dia))
        {
            made.Add(new CadEntity { Kind = EntityKind.Text, Points = new() { P(-w / 2, tableY) }, Text = $"{group.Count()} × {group.Key} (Ø {N(group.First().Dia)})", Height = textHeight * 0.8, Layer = Layer });
            tableY -= textHeight * 1.4;
        }
        return made;
    }
}
