/*
 * Builds a fixed parts catalogue as an MepLibrary from tables held inline as tuple arrays, one
 * table per product family. Library turns each table row into an MepProductVariant through LINQ
 * projections and wraps each family in an MepProduct through a local helper. N formats every size
 * label, and AWeighted reduces each silencer's octave-band insertion loss to one A-weighted
 * figure. No state is kept between calls, so each call to Library builds new objects.
 */
using System.Globalization;

namespace VectorMEP;

/// <summary>
/// Parts catalogue taken from manufacturer datasheets, each row entered from its
/// datasheet.
/// </summary>
public static class MepManufacturers
{
    /// <summary>
    /// Writes at most two decimals with a '.' separator whatever the current culture, and drops
    /// trailing zeros, so 112 gives "112" and 96.5 gives "96.5".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Single A-weighted attenuation figure from octave-band insertion loss:
    /// LWA = L − ΔA, the logarithmic sum of level minus A-weighting corrections.</summary>
    internal static double AWeighted(IReadOnlyList<double> insertionLoss)
    {
        // A-weighting corrections for the eight octave bands, 63 Hz first; insertionLoss must use
        // the same band order.
        double[] corrections = [-26.2, -16.1, -8.6, -3.2, 0, 1.2, 1.0, -1.1];
        // Both sums are in energy terms, 10^(dB/10), so bands add the way sound levels do.
        double total = 0, weighted = 0;
        // The band count is fixed at eight, so a shorter list throws IndexOutOfRangeException and
        // any entries past the eighth are ignored.
        for (int i = 0; i < 8; i++)
        {
            // total is the A-weighted energy of a source with 0 dB in every band, so the result
            // does not depend on the source level.
            total += Math.Pow(10, corrections[i] / 10);
            // weighted is that same source after the silencer has taken each band's insertion
            // loss.
            weighted += Math.Pow(10, (corrections[i] - insertionLoss[i]) / 10);
        }
        // The ratio of energy before to energy after, in dB, is the A-weighted attenuation. With
        // all zeros both sums are equal and the result is 0. With 10 dB in every band, weighted is
        // total/10 and the result is 10. Math.Round here rounds to one decimal with midpoints to
        // even.
        return Math.Round(10 * Math.Log10(total / weighted), 1);
    }

    /// <summary>
    /// Each call builds a new library with five products, in the order damper, silencer, radiator,
    /// valve, pump. The tables below are plain data, and only the projections in the return
    /// statement and the silencer and panel queries shape the variants.
    /// </summary>
    public static MepLibrary Library()
    {
        // The spread into Variants enumerates the lazy Select passed in. This happens once, here,
        // so the silencers and panels queries run when Product is called and not when the library
        // is read.
        MepProduct Product(string id, MepProductClass cls, string manufacturer, string code,
            string name, string description, IEnumerable<MepProductVariant> variants) => new()
            {
                Id = id, Class = cls, Name = name, Manufacturer = manufacturer, Code = code,
                Description = description, Variants = [.. variants],
            };

        // DRU damper: round connections Ø80–1000 and the damper length per size.
        var dru = new (double Ø, double Length)[]
        {
            (80, 100), (100, 100), (112, 100), (125, 100), (140, 100), (150, 100), (160, 100),
            (180, 100), (200, 100), (224, 100), (250, 100), (280, 100), (300, 100), (315, 100),
            (355, 100), (400, 100), (450, 100), (500, 115), (560, 115), (600, 115), (630, 115),
            (710, 230), (800, 230), (900, 230), (1000, 230),
        };

        // Lindab SLU attenuation, 50 mm. Second table of the SLU sheet (page 4), insertion
        // loss (dB) per octave 63–8000 Hz for a source with equal level in every band
        // ("White source"); one A-weighted number per variant.
        var slu50 = new (double Ø, double Length, double[] Db, double Casing, double Overall)[]
        {
            (63, 300,  [0, 6, 13, 21, 32, 44, 36, 26],                160,  378),
            (63, 600,  [0, 7, 20, 35, 50, 50, 50, 34],                160,  678),
            (80, 300,  [1, 5, 8, 15, 25, 25, 21, 15],                 180,  378),
            (80, 600,  [2, 8, 14, 28, 49, 50, 47, 24],                180,  678),
            (80, 900,  [3, 10, 21, 40, 50, 50, 50, 34],               180,  978),
            (80, 1200, [4, 13, 27, 50, 50, 50, 50, 43],               180, 1278),
            (100, 300, [1, 5, 7, 15, 25, 25, 21, 13],                 200,  432),
            (100, 600, [1, 7, 12, 25, 43, 48, 35, 20],                200,  732),
            (100, 900, [2, 10, 17, 34, 50, 50, 49, 28],               200, 1032),
            (100, 1200,[3, 12, 22, 44, 50, 50, 50, 35],               200, 1332),
            (125, 300, [0, 4, 5, 13, 23, 20, 16, 11],                 224,  448),
            (125, 600, [1, 5, 10, 22, 39, 37, 26, 16],                224,  748),
            (125, 900, [1, 7, 14, 30, 50, 50, 37, 21],                224, 1048),
            (125, 1200,[2, 9, 18, 39, 50, 50, 47, 26],                224, 1348),
            (160, 300, [0, 3, 5, 11, 22, 16, 11, 7],                  260,  454),
            (160, 600, [1, 4, 8, 19, 37, 28, 17, 11],                 260,  754),
            (160, 900, [1, 5, 12, 27, 50, 39, 24, 14],                260, 1054),
            (160, 1200,[2, 6, 15, 35, 50, 50, 30, 17],                260, 1354),
            (200, 300, [0, 2, 4, 9, 19, 11, 7, 5],                    300,  468),
            (200, 600, [1, 3, 8, 15, 28, 19, 12, 8],                  300,  768),
            (200, 900, [2, 4, 11, 21, 37, 28, 16, 10],                300, 1068),
            (200, 1200,[2, 5, 14, 27, 46, 36, 21, 13],                300, 1368),
            (250, 300, [0, 1, 3, 7, 15, 8, 5, 5],                     355,  418),
            (250, 600, [1, 2, 6, 14, 26, 14, 8, 7],                   355,  718),
            (250, 900, [1, 3, 9, 19, 38, 19, 11, 9],                  355, 1018),
            (250, 1200,[2, 4, 11, 24, 50, 24, 13, 11],                355, 1318),
            (315, 300, [0, 1, 2, 6, 12, 5, 4, 4],                     415,  430),
            (315, 600, [0, 2, 4, 10, 22, 9, 6, 7],                    415,  730),
            (315, 900, [2, 3, 7, 16, 31, 13, 8, 9],                   415, 1030),
            (315, 1200,[2, 3, 8, 20, 39, 16, 9, 10],                  415, 1330),
            (400, 300, [0, 1, 2, 3, 3, 2, 3, 1],                      500,  300),
            (400, 600, [0, 2, 4, 8, 10, 5, 4, 4],                     500,  600),
            (400, 900, [0, 2, 5, 12, 16, 7, 5, 6],                    500,  900),
            (400, 1200,[0, 2, 7, 16, 20, 9, 6, 7],                    500, 1200),
        };
        // Size is built from the connection diameter and the attenuating length, while Length
        // takes the overall length. The square casing supplies both Width and Height. Row (80,
        // 600) gives "Ø80×600" with Length 678 and Width and Height 180. AttenuationOctaves keeps
        // the eight raw bands next to the single A-weighted figure.
        var silencers = slu50.Select(x => new MepProductVariant
        {
            Size = $"Ø{N(x.Ø)}×{N(x.Length)}", Connection = x.Ø, Length = x.Overall,
            Width = x.Casing, Height = x.Casing,
            Attenuation = AWeighted(x.Db),
            AttenuationOctaves = [.. x.Db],
        });

        // Stelrad Vita Series catalogue, January 2024 (435, ΔT50). Output in W at DT50
        // (75/65/20 °C): ×1.000 at exactly 50 K, and the catalogue's correction factors
        // apply at other temperatures. H is the total height across the pair of panels.
        var radiators = new (double H, (double L, double W)[] Sizes)[]
        {
            (300, [(500, 449), (1000, 898), (1500, 1347)]),
            (450, [(400, 509), (600, 764), (700, 891), (800, 1018), (900, 1146), (1000, 1273), (1100, 1400), (1200, 1528), (1400, 1782), (1600, 2037), (1800, 2291)]),
            (600, [(400, 640), (600, 961), (700, 1121), (800, 1281), (900, 1441), (1000, 1601), (1100, 1761), (1200, 1921), (1400, 2241), (1600, 2562), (1800, 2882), (2000, 3202)]),
        };
        // One variant for each height and length pair, 3 + 11 + 12 = 26 in all. The connection is
        // 15 and the width is 100 on every panel, and Duty is the tabulated output in watts. (600,
        // (1000, 1601)) gives "K2-600×1000", Length 1000, Height 600, Duty 1601.
        var panels = radiators.SelectMany(h => h.Sizes.Select(s => new MepProductVariant
        {
            Size = $"K2-{N(h.H)}×{N(s.L)}", Connection = 15, Length = s.L, Width = 100, Height = h.H,
            Duty = s.W,
        }));

        // Danfoss LENO MSV-BD balancing valve specification (AI144986479776en,
        // 2023.09). Kvs fully open, and length, height and width per size.
        var valves = new (double DN, double Kvs, double Length, double Height, double Width)[]
        {
            (15,  3.0, 65, 92, 27), (20,  6.0, 75, 95, 32), (25,  9.5, 85, 98, 41),
            (32, 18.0, 96.5, 121, 50), (40, 26.0, 100, 125, 55), (50, 40.0, 130, 129, 67),
        };

        // Grundfos data sheet ALPHA2 (98712396 0618), speed 3 (second table, page 6).
        // Circulators: 180 mm port to port; maximum flow 3.8 m³/h; the size's last
        // number is its maximum head in decimetres.
        var pumps = new[] { "25-40", "25-50", "25-60", "25-80", "32-40", "32-50", "32-60", "32-80" };

        // Dampers use the diameter for width and height, so they are sized as a square of side Ø.
        // Valves carry Kvs as Kv. A pump's connection is 32 when its size starts with "32" and 25
        // otherwise, and all eight pumps share 180 × 108 × 140. Product ids are fixed strings and
        // stay as they are for each call.
        return new()
        {
            Name = "Manufacturers (datasheets)",
            Products =
            [
                Product("lindab-dru", MepProductClass.Damper, "Lindab", "DRU",
                    "Regulating damper DRU",
                    "Circular damper with a turning cut-off blade, set 0–90° (Lindab datasheet DRU). Pressure drop: not tabulated (LindQST).",
                    dru.Select(x => new MepProductVariant
                    {
                        Size = $"Ø{N(x.Ø)}", Connection = x.Ø, Length = x.Length,
                        Width = x.Ø, Height = x.Ø,
                    })),
                Product("lindab-slu50", MepProductClass.Silencer, "Lindab", "SLU 50",
                    "Circular silencer SLU, 50 mm",
                    "Circular straight silencer, 50 mm mineral wool (Lindab datasheet SLU, 2023-12-04). Attenuation: the datasheet's insertion loss per octave, A-weighted for a source equal in every band.",
                    silencers),
                Product("stelrad-vita-compact-k2", MepProductClass.Radiator, "Stelrad", "Vita Compact K2",
                    "Panel radiator Vita Compact K2",
                    "Steel panel radiator, double panel double convector, depth 100 mm (Stelrad Vita Series catalogue, January 2024). Output at ΔT50 (75/65/20 °C); at other temperatures the catalogue's correction factors apply.",
                    panels),
                Product("danfoss-msv-bd", MepProductClass.Valve, "Danfoss", "MSV-BD",
                    "Balancing valve LENO MSV-BD",
                    "Manual balancing valve with presetting, measuring and shut-off, internal thread (Danfoss datasheet AI144986479776en, 2023.09). Pressure drop from the flow and Kvs (fully open).",
                    valves.Select(x => new MepProductVariant
                    {
                        Size = $"DN{N(x.DN)}", Connection = x.DN, Length = x.Length, Width = x.Width, Height = x.Height,
                        Kv = x.Kvs,
                    })),
                Product("grundfos-alpha2", MepProductClass.Pump, "Grundfos", "ALPHA2",
                    "Circulator ALPHA2",
                    "Wet-rotor circulator for heating and cooling, 180 mm port to port (Grundfos data sheet ALPHA2, 98712396 0618). Maximum flow 3.8 m³/h; the size's last number is its maximum head in decimetres.",
                    pumps.Select(m => new MepProductVariant
                        {
                            Size = $"{m} 180", Connection = m.StartsWith("32") ? 32 : 25,
                            Length = 180, Width = 108, Height = 140,
                        })),
            ],
        };
    }
}
