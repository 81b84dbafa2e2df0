/*
 * Builds a fixed catalogue of schematic symbols and draws them onto plan parts. Each symbol is a
 * list of line and circle strokes in unit space, mostly within −1..1. Resolve works out a symbol
 * group from the part's kind and its system or subtype, then reads the entity's product tag. For
 * then prefers the product's own symbol when its group matches; otherwise Default takes the
 * project's series and falls back to the generic series. Draw scales the strokes about a middle
 * point along two direction vectors and returns line and circle entities.
 */
using MitaNia.Core;
using MitaNia.IO;

namespace VectorMEP;

// Standard HVAC symbology. A symbol is a set of unit-space strokes; Draw maps them onto a rotated
// terminal or damper footprint, so one definition serves every size and angle. Two series ship:
// a generic one and a Russian one, selected per project
public static class MepSymbols
{
    /// <summary>
    /// The fallback series in Default. S takes a symbol's series from its id prefix, so every
    /// "GEN-…" id belongs here.
    /// </summary>
    public const string Generic = "GEN";

    /// <summary>
    /// These names are the id prefixes used by the HVAC symbols in Build.
    /// </summary>
    public static readonly IReadOnlyList<string> Series = [Generic, "RO"];

    /// <summary>
    /// Built once when the type initialises. Generic is a constant, so Build and Default can rely
    /// on it already having its value.
    /// </summary>
    public static readonly IReadOnlyList<MepSymbol> All = Build();

    /// <summary>
    /// L and C are short constructors. They are also handed to MepElectricalSymbols.All, so the
    /// electrical symbols are built the same way.
    /// </summary>
    private static MepSymbolLine L(double x1, double y1, double x2, double y2) => new(x1, y1, x2, y2);

    private static MepSymbolCircle C(double x, double y, double r) => new(x, y, r);

    /// <summary>
    /// Yields one segment per neighbouring pair, so n points give n−1 lines and fewer than two
    /// points give none. A closed shape must repeat its first point, as Bowtie and the pump
    /// triangle do.
    /// </summary>
    private static IEnumerable<MepSymbolStroke> Polyline(params (double X, double Y)[] p)
    {
        for (int i = 0; i + 1 < p.Length; i++) yield return L(p[i].X, p[i].Y, p[i + 1].X, p[i + 1].Y);
    }

    /// <summary>
    /// Four segments: a diagonal, the right edge, the other diagonal and the left edge. Together
    /// they form two triangles meeting at the origin.
    /// </summary>
    private static IEnumerable<MepSymbolStroke> Bowtie() => Polyline((-1, -1), (1, 1), (1, -1), (-1, 1), (-1, -1));

    /// <summary>
    /// Gives 12 strokes: a shaft and two head lines for each axis direction.
    /// </summary>
    private static IEnumerable<MepSymbolStroke> Arrows(bool outward)
    {
        foreach (var (dx, dy) in new (double X, double Y)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            // For direction (1,0) outward, the shaft runs (0.35,0)–(0.85,0) and the heads run from
            // the tip back to (0.62,±0.15). Inward, the shaft runs 0.85→0.35, so the head sits
            // near the centre and its back lines open outward to 0.58.
            double tip = outward ? 0.85 : 0.35, d = outward ? 0.35 : 0.85, back = outward ? 0.62 : 0.58;
            yield return L(dx * d, dy * d, dx * tip, dy * tip);
            yield return L(dx * tip, dy * tip, dx * back - dy * 0.15, dy * back + dx * 0.15);
            yield return L(dx * tip, dy * tip, dx * back + dy * 0.15, dy * back - dx * 0.15);
        }
    }

    /// <summary>
    /// Series is the text before the first '-', e.g. "RO-VALVE-CHECK" gives "RO". The strokes are
    /// materialised with ToList so lazy sources like Arrows are enumerated once.
    /// </summary>
    private static MepSymbol S(string id, MepSymbolGroup group, string name,
        IEnumerable<MepSymbolStroke> strokes, bool square = false) =>
        new(id, id.Split('-')[0], group, name, square, strokes.ToList());

    private static IReadOnlyList<MepSymbol> Build()
    {
        // List order matters: Default returns the first symbol of a group and series, so
        // GEN-DAMPER is the default over GEN-DAMPER-ACTUATOR. The terminals, louvres and pumps are
        // marked square so their circles keep their proportions on long footprints.
        var symbols = new List<MepSymbol>
        {
            S("GEN-DAMPER", MepSymbolGroup.Dampers, "Damper, blade", [L(-0.3, -1, 0.3, 1)]),
            S("GEN-DAMPER-ACTUATOR", MepSymbolGroup.Dampers, "Damper with actuator",
                [L(-0.3, -1, 0.3, 1), L(0, 0, 0, 1.4), C(0, 1.65, 0.25)]),
            S("GEN-FIREDAMPER", MepSymbolGroup.FireDampers, "Fire damper, cross",
                [L(-1, 1, 1, -1), L(-1, -1, 1, 1)]),
            S("GEN-FIREDAMPER-ACTUATOR", MepSymbolGroup.FireDampers, "Fire damper with actuator",
                [L(-1, 1, 1, -1), L(-1, -1, 1, 1), L(0, 1, 0, 1.4), C(0, 1.65, 0.25)]),
            S("GEN-SILENCER", MepSymbolGroup.Silencers, "Silencer, cross lines",
                [L(-0.5, -1, -0.5, 1), L(0, -1, 0, 1), L(0.5, -1, 0.5, 1)]),
            S("GEN-SILENCER-BAFFLES", MepSymbolGroup.Silencers, "Silencer, baffles",
                [L(-0.8, -0.5, 0.8, -0.5), L(-0.8, 0, 0.8, 0), L(-0.8, 0.5, 0.8, 0.5)]),
            S("GEN-FILTER", MepSymbolGroup.Filters, "Filter, zigzag",
                Polyline((-0.3, -1), (0.3, -0.5), (-0.3, 0), (0.3, 0.5), (-0.3, 1))),
            S("GEN-FILTER-DIAGONAL", MepSymbolGroup.Filters, "Filter, diagonal",
                [L(-1, -1, 1, 1), L(0, -1, 0, 1)]),
            S("GEN-SUPPLY", MepSymbolGroup.SupplyTerminals, "Supply, four ways", Arrows(true), true),
            S("GEN-SUPPLY-RINGS", MepSymbolGroup.SupplyTerminals, "Supply, rings",
                [C(0, 0, 0.35), C(0, 0, 0.7)], true),
            S("GEN-EXTRACT", MepSymbolGroup.ExtractTerminals, "Extract, four ways", Arrows(false), true),
            S("GEN-EXTRACT-CROSS", MepSymbolGroup.ExtractTerminals, "Extract, cross",
                [L(-0.7, -0.7, 0.7, 0.7), L(-0.7, 0.7, 0.7, -0.7)], true),
            S("GEN-LOUVRE", MepSymbolGroup.Louvres, "Louvre, blades",
                [L(-0.8, -0.5, 0.8, -0.5), L(-0.8, 0, 0.8, 0), L(-0.8, 0.5, 0.8, 0.5)], true),
            S("GEN-VALVE", MepSymbolGroup.Valves, "Valve", Bowtie()),
            S("GEN-VALVE-BALANCING", MepSymbolGroup.Valves, "Balancing valve",
                [.. Bowtie(), L(-0.7, -1.4, 0.7, 1.4), L(0.7, 1.4, 0.35, 1.25), L(0.7, 1.4, 0.72, 1)]),
            S("GEN-PUMP", MepSymbolGroup.Pumps, "Pump, triangle",
                [C(0, 0, 1), .. Polyline((-0.5, -0.87), (1, 0), (-0.5, 0.87), (-0.5, -0.87))], true),

            S("RO-DAMPER", MepSymbolGroup.Dampers, "Balancing damper, pivot", [L(0, -1, 0, 1), C(0, 0, 0.18)]),
            S("RO-FIREDAMPER", MepSymbolGroup.FireDampers, "Fire damper, cross and bar",
                [L(-1, 1, 1, -1), L(-1, -1, 1, 1), L(0, -1, 0, 1)]),
            S("RO-SILENCER", MepSymbolGroup.Silencers, "Silencer, slanted lines",
                [L(-0.8, -1, -0.4, 1), L(-0.2, -1, 0.2, 1), L(0.4, -1, 0.8, 1)]),
            S("RO-FILTER", MepSymbolGroup.Filters, "Filter, W",
                Polyline((-0.6, 1), (-0.3, -1), (0, 1), (0.3, -1), (0.6, 1))),
            S("RO-SUPPLY", MepSymbolGroup.SupplyTerminals, "Supply, circle and cross",
                [C(0, 0, 0.7), L(-0.5, -0.5, 0.5, 0.5), L(-0.5, 0.5, 0.5, -0.5)], true),
            S("RO-EXTRACT", MepSymbolGroup.ExtractTerminals, "Extract, circle and diagonal",
                [C(0, 0, 0.7), L(-0.5, -0.5, 0.5, 0.5)], true),
            S("RO-LOUVRE", MepSymbolGroup.Louvres, "Louvre, slanted blades",
                [L(-0.8, -0.65, 0.8, -0.35), L(-0.8, -0.15, 0.8, 0.15), L(-0.8, 0.35, 0.8, 0.65)], true),
            S("RO-VALVE", MepSymbolGroup.Valves, "Ball valve", [.. Bowtie(), C(0, 0, 0.3)]),
            S("RO-VALVE-CHECK", MepSymbolGroup.Valves, "Check valve",
                [.. Polyline((-1, -1), (1, 0), (-1, 1), (-1, -1)), L(1, -1, 1, 1)]),
            S("RO-PUMP", MepSymbolGroup.Pumps, "Pump, arrow lines",
                [C(0, 0, 1), L(-0.71, 0.71, 1, 0), L(-0.71, -0.71, 1, 0)], true)
        };

        // The electrical symbols are appended after the HVAC ones. They are built with these same
        // helpers, S included, so their series also come from their id prefixes.
        symbols.AddRange(MepElectricalSymbols.All(S, L, C, Polyline));
        return [.. symbols];
    }

    /// <summary>
    /// An empty id returns null without scanning. Matching ignores case, and with duplicate ids the
    /// first listed wins.
    /// </summary>
    public static MepSymbol? Find(string id) =>
        id.Length == 0 ? null : All.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Groups not listed fall through to the enum name, e.g. Dampers gives "Dampers".
    /// </summary>
    public static string Title(MepSymbolGroup group) => group switch
    {
        MepSymbolGroup.FireDampers => "Fire dampers",
        MepSymbolGroup.SupplyTerminals => "Supply air terminals",
        MepSymbolGroup.ExtractTerminals => "Extract air terminals",
        MepSymbolGroup.Louvres => "Outdoor and exhaust louvres",
        MepSymbolGroup.Sockets => "Socket outlets",
        MepSymbolGroup.PowerDevices => "Power consumers",
        MepSymbolGroup.Detectors => "Detectors and sensors",
        MepSymbolGroup.DataOutlets => "Data and communication outlets",
        MepSymbolGroup.Hosts => "Racks and control panels",
        _ => group.ToString()
    };

    /// <summary>
    /// Outdoor and exhaust terminals share the louvre symbols. Every class not listed is passed to
    /// MepElectricalParts.SymbolGroup, whose answer, null included, is returned as is.
    /// </summary>
    public static MepSymbolGroup? GroupOf(MepProductClass c) => c switch
    {
        MepProductClass.SupplyTerminal => MepSymbolGroup.SupplyTerminals,
        MepProductClass.ExtractTerminal => MepSymbolGroup.ExtractTerminals,
        MepProductClass.OutdoorTerminal or MepProductClass.ExhaustTerminal => MepSymbolGroup.Louvres,
        MepProductClass.Damper => MepSymbolGroup.Dampers,
        MepProductClass.FireDamper => MepSymbolGroup.FireDampers,
        MepProductClass.Silencer => MepSymbolGroup.Silencers,
        MepProductClass.Filter => MepSymbolGroup.Filters,
        MepProductClass.Valve => MepSymbolGroup.Valves,
        MepProductClass.Pump => MepSymbolGroup.Pumps,
        _ => MepElectricalParts.SymbolGroup(c)
    };

    /// <summary>
    /// Upper-casing makes "damper" and "Damper" both map to Dampers. Unknown or empty subtypes give
    /// null, and with it no symbol.
    /// </summary>
    public static MepSymbolGroup? GroupOfSubtype(string subtype) => subtype.ToUpperInvariant() switch
    {
        "DAMPER" => MepSymbolGroup.Dampers,
        "FIREDAMPER" => MepSymbolGroup.FireDampers,
        "SILENCER" => MepSymbolGroup.Silencers,
        "FILTER" => MepSymbolGroup.Filters,
        "VALVE" => MepSymbolGroup.Valves,
        "PUMP" => MepSymbolGroup.Pumps,
        _ => null
    };

    /// <summary>
    /// Smoke extract draws with extract terminals. Water and other types give null, so Resolve
    /// finds no symbol for their terminals.
    /// </summary>
    public static MepSymbolGroup? GroupOfTerminal(MepSystemType type) => type switch
    {
        MepSystemType.SupplyAir => MepSymbolGroup.SupplyTerminals,
        MepSystemType.ExtractAir or MepSystemType.SmokeExtract => MepSymbolGroup.ExtractTerminals,
        MepSystemType.OutdoorAir or MepSystemType.ExhaustAir => MepSymbolGroup.Louvres,
        _ => null
    };

    /// <summary>
    /// The series match ignores case. The fallback compares exactly against "GEN". For example,
    /// Valves with "ro" gives RO-VALVE, while an unknown series "XX" gives GEN-VALVE. A group with
    /// symbols in neither series yields null.
    /// </summary>
    public static MepSymbol? Default(MepSymbolGroup group, string series) =>
        All.FirstOrDefault(s => s.Group == group &&
                                s.Series.Equals(series, StringComparison.OrdinalIgnoreCase))
        ?? All.FirstOrDefault(s => s.Group == group && s.Series == MepSymbols.Generic);

    // The symbol a part of this kind draws with: its own choice if the palette has it, otherwise
    // the palette's default for that group
    public static MepSymbol? For(MepProject project, MepProduct? product, MepSymbolGroup? group)
    {
        // No group means no symbol, even when the product names one.
        if (group is not { } g) return null;
        // A missing product or symbol becomes "", which Find turns into null.
        var own = Find(product?.Symbol ?? "");

        // A product's own symbol from another group is ignored. A valve whose product names
        // GEN-PUMP still gets the default valve symbol.
        if (own is not null && own.Group == g) return own;

        return Default(g, project.SymbolSeries);
    }

    // The palette symbol for an entity, from its product and what it is
    public static MepSymbol? Resolve(CadDocument document, CadEntity? entity, MepPart part)
    {
        var project = MepProject.Of(document);

        // Only terminals without a subtype and components get a group. A terminal whose system
        // code is not in the project gets null, as does a terminal carrying a subtype.
        var group = part.Kind switch
        {
            MepPartKind.Terminal when part.Subtype.Length == 0 =>
                project.System(part.System) is { } system ? GroupOfTerminal(system.Type) : null,
            MepPartKind.Component => GroupOfSubtype(part.Subtype),
            _ => null
        };

        // Without an entity or a readable tag, product stays null and For falls back to the series
        // default.
        var tag = entity is null ? null : MepProductTag.Read(document, entity);
        var product = tag is null ? null : project.Product(tag.Value.Code);
        return For(project, product, group);
    }

    // One symbol, mapped about `middle` onto the two directions the dressing uses. Square symbols
    // take their half-width from the smaller plan side, so a round outlet still reads round
    public static List<CadEntity> Draw(
        MepSymbol symbol, CadPoint middle, CadPoint along, CadPoint across,
        double halfLength, double halfWidth)
    {
        // With halfLength 2 and halfWidth 0.5, a square symbol gets ux = uy = 0.5, while a
        // non-square one gets ux = 2 and uy = 0.5.
        double ux = symbol.Square ? Math.Min(halfLength, halfWidth) : halfLength;
        double uy = symbol.Square ? ux : halfWidth;

        // along and across are used as given. The strokes' drawn size is therefore ux and uy times
        // those vectors' lengths.
        CadPoint P(double x, double y) => middle + along * (x * ux) + across * (y * uy);

        var entities = new List<CadEntity>();

        foreach (var stroke in symbol.Strokes)
        {
            // Circle radii scale by uy only, so on non-square symbols they follow the width. For
            // example, the actuator circle (r 0.25) on a footprint with halfWidth 0.4 gets radius
            // 0.1.
            var e = stroke switch
            {
                MepSymbolLine l => new CadEntity
                {
                    Kind = EntityKind.Line, Points = [P(l.X1, l.Y1), P(l.X2, l.Y2)]
                },

                MepSymbolCircle c => new CadEntity
                {
                    Kind = EntityKind.Circle, Center = P(c.X, c.Y), Radius = c.R * uy
                },

                _ => null
            };

            // Stroke types other than line and circle are dropped silently.
            if (e is null) continue;

            // Layer "0" with BYBLOCK colour follows the usual CAD convention: the strokes take
            // their colour from a block reference that contains them.
            e.Layer = "0";
            e.Color = "BYBLOCK";
            entities.Add(e);
        }

        return entities;
    }
}
