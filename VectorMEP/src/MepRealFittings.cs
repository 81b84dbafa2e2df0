using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// The real product behind each generated fitting.
///
/// Resolves the bend, reducer and tee products a ductwork series names, and
/// the real variants among them. A matching fitting then carries a product
/// stamp, so the workspace reads it back as that exact fitting of the
/// supplier's list.
/// </summary>
internal sealed class MepRealFittings
{
    /// <summary>Variants are matched on connection diameters.</summary>
    private const double Tolerance = 0.5;

    public MepDuctSeries Series { get; }
    public MepProduct? Bend { get; }
    public MepProduct? Reducer { get; }
    public MepProduct? Tee { get; }

    /// <summary>What the series names but the products do not carry — left
    /// generic, and reported, so a fitting drawn unrecorded does not look like
    /// one taken from the list.</summary>
    public List<string> Missing { get; } = new();

    MepRealFittings(MepDuctSeries series, MepProduct? bend, MepProduct? reducer, MepProduct? tee)
    {
        Series = series;
        Bend = bend;
        Reducer = reducer;
        Tee = tee;
    }

    /// <param name="series">The ductwork series, or null when the project has
    /// none and the drawing keeps the generic rule.</param>
    public static MepRealFittings? Of(MepProject project, MepDuctSeries? series)
    {
        if (series == null) return null;

        // An empty product code means the series names no such fitting. Matching also requires the
        // fitting class of the series' pipe or duct kind.
        MepProduct? Named(string code, MepPartKind kind) => code.Length == 0
            ? null
            : project.Products.FirstOrDefault(p =>
                p.UserCode.Equals(code, StringComparison.OrdinalIgnoreCase)
                && p.Class == MepProductClasses.FittingOf(kind, series.Pipe));

        var fittings = new MepRealFittings(series,
            Named(series.BendProduct, MepPartKind.Bend),
            Named(series.ReducerProduct, MepPartKind.Reduction),
            Named(series.TeeProduct, MepPartKind.Tee));

        // A series with none of the three products resolved yields null, so callers keep the
        // generic rule.
        return fittings.Bend != null || fittings.Reducer != null || fittings.Tee != null
            ? fittings : null;
    }

    /// <summary>The catalogue size, or null where the section is not of the
    /// series — a rectangular section has none.</summary>
    double? Size(MepSection section)
    {
        if (section.Rectangular) return null;
        if (!Series.Pipe) return section.Diameter;

        // On a pipe series the drawn diameter is an outside diameter. It maps to a nominal DN only
        // within 0.05, and otherwise there is no size, so no variant is looked up.
        var size = Series.PipeSizes
            .FirstOrDefault(p => Math.Abs(p.Outer - section.Diameter) < 0.05);
        return size?.Dn;
    }

    string Text(MepSection section) => Series.Pipe && Size(section) is double size
        ? "DN" + size.ToString("0.##", CultureInfo.InvariantCulture)
        : section.Text;

    void Miss(string what)
    {
        // Each missing size is listed once however often it recurs.
        if (!Missing.Contains(what)) Missing.Add(what);
    }

    static bool Same(double a, double b) => Math.Abs(a - b) <= Tolerance;

    /// <summary>The real bend turning at a given duct size, or null if the
    /// catalogue does not carry that turn.</summary>
    public MepProductVariant? BendFor(MepSection section)
    {
        // A variant with zero length is never chosen, so it counts as missing.
        if (Bend == null || Size(section) is not double size) return null;

        var variant = Bend.Variants.FirstOrDefault(v =>
            Same(v.Connection, size) && v.Length > 0);
        if (variant == null) Miss("bend " + Text(section));
        return variant;
    }

    /// <param name="a">One end.</param>
    /// <param name="b">The other end.</param>
    public MepProductVariant? ReducerFor(MepSection a, MepSection b)
    {
        // Equal ends within tolerance are no reduction, so they return null without being logged
        // as missing.
        if (Reducer == null
            || Size(a) is not double x || Size(b) is not double y || Same(x, y)) return null;

        var (large, small) = x > y ? (x, y) : (y, x);
        var variant = Reducer.Variants.FirstOrDefault(v =>
            Same(v.Connection, large) && Same(v.Connection2, small) && v.Length > 0);
        // Reducer variants are keyed large end first, so the names are swapped to match. Dropping
        // "Ø" or "DN" from the second size gives entries like "DN100/80".
        if (variant == null) Miss("reducer " + Text(x > y ? a : b) + "/" + Text(x > y ? b : a).TrimStart('Ø').Replace("DN", ""));
        return variant;
    }

    /// <summary>The tee for a main and branch duct.</summary>
    public MepProductVariant? TeeFor(MepSection main, MepSection branch)
    {
        if (Tee == null
            || Size(main) is not double dm || Size(branch) is not double db) return null;

        var variant = Tee.Variants.FirstOrDefault(v =>
            Same(v.Connection, dm)
            && Same(v.Connection2 > 0 ? v.Connection2 : v.Connection, db)
            && v.Length > 0);
        if (variant == null) Miss("tee " + Text(main) + "/" + Text(branch).TrimStart('Ø').Replace("DN", ""));
        return variant;
    }

    /// <summary>Stamps every bend, reducer and tee in the conversion with its
    /// real product. Returns how many were tagged.</summary>
    public int Tag(CadDocument document, IEnumerable<CadEntity> entities)
    {
        // Missing is cleared here, so each Tag call reports only the shortfalls of its own
        // conversion.
        Missing.Clear();
        int tagged = 0;

        foreach (var entity in entities)
        {
            var part = MepPart.Read(document, entity);
            if (part == null || part.Connectors.Count < 2) continue;

            var (product, variant) = part.Kind switch
            {
                MepPartKind.Bend => (Bend, BendFor(part.Connectors[0].Section)),
                MepPartKind.Reduction => (Reducer, ReducerFor(part.Connectors[0].Section, part.Connectors[1].Section)),
                MepPartKind.Tee when part.Connectors.Count >= 3 =>
                    (Tee, TeeFor(part.Connectors[0].Section, part.Connectors[2].Section)),
                _ => (null, null),
            };
            if (product == null || variant == null) continue;

            // A bend whose radius differs from the catalogued one is not that
            // product; stamping it would misstate what was drawn.
            if (part.Kind == MepPartKind.Bend && Radius(part) is double r && Math.Abs(r - variant.Length) > 1)
            {
                Miss("bend " + Text(part.Connectors[0].Section) + " made tighter");
                continue;
            }

            MepProductTag.Write(document, entity, product, variant);
            tagged++;
        }

        return tagged;
    }

    /// <summary>The centreline radius a bend describes, from where the two
    /// axes come closest and the angle of the turn.</summary>
    static double? Radius(MepPart bend)
    {
        var a = bend.Connectors[0];
        var b = bend.Connectors[1];

        var offset = a.Direction - b.Direction;
        // Parallel directions mean the two connectors do not turn, so there is no crossing point
        // and no radius to compare.
        if (CadVector.Dot(offset, offset) < 1e-12) return null; // same way — a straight
        // Projects the gap between the two connector points onto the direction difference to find
        // where the two axes come closest.
        var t = CadVector.Dot(a.Point - b.Point, offset) / CadVector.Dot(offset, offset);
        var crossing = a.Point - a.Direction * t;

        // Connector directions point out of the bend, so a straight run gives a dot product of
        // minus one and an angle of zero, while a right-angle bend gives pi/2.
        double angle = Math.PI - Math.Acos(Math.Clamp(CadVector.Dot(a.Direction, b.Direction), -1.0, 1.0));
        if (angle < 1e-6) return null;

        // The tangent length divided by tan of half the turn gives the radius. For example, 100
        // from the crossing at a 90° turn gives 100 / tan 45° = 100.
        return (a.Point - crossing).Length3D / Math.Tan(angle / 2);
    }

    /// <summary>A sentence about what was tagged and what fell back to generic.</summary>
    public string Report(int tagged)
    {
        string which = string.Join(", ", new[] { Bend, Reducer, Tee }.Where(p => p != null).Select(p => p!.UserCode));
        string text = $"Vector MEP: real products of {Series.Code} ({which}): {tagged} fitting(s).";
        if (Missing.Count > 0) text += " Not in the products, drawn generic: " + string.Join(", ", Missing) + ".";
        return text;
    }
}
