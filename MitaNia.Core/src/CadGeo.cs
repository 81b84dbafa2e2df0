/*
 * Converts between latitude/longitude and model-space drawing coordinates for a georeferenced
 * drawing. Frame reads the reference state from the document's variables: the design point,
 * reference latitude and longitude, and NORTHDIRECTION, with built-in fallbacks for any that are
 * missing. MetresPerUnit turns INSUNITS into a metre scale. ToDrawing and ToGeographic both use
 * these on each call and mirror each other's steps in reverse order.
 */
namespace MitaNia.Core;

/// <summary>Geographic location for a drawing (invariant: a location is
/// latitude/longitude plus a model-space design point).</summary>
public static class CadGeo {
    public static bool IsLocated(CadDocument document) =>
        document.Variables.ContainsKey("GEO_DESIGNPOINT");

    private static double MetresPerUnit(CadDocument document) {
        // A missing or non-integer INSUNITS falls back to code 4 before being passed to CadImages
        // for the millimetre factor.
        int code = document.Variables.TryGetValue("INSUNITS", out var text)
            && int.TryParse(text, out var parsed) ? parsed : 4;
        return CadImages.MillimetresPerUnit(code) / 1000.0;
    }

    private const double EarthRadius = 6378137;

    private static (CadPoint Design, double Lat, double Lon, double North) Frame(
        CadDocument document) {
        // A missing or unparsable design point yields the default CadPoint, so conversions still
        // run rather than fail.
        var design = document.Variables.TryGetValue("GEO_DESIGNPOINT", out var dp)
            && CadSystemVariables.ParsePoint(dp) is { } point ? point : default;
        return (design,
            Variable("LATITUDE", 37.7950),
            Variable("LONGITUDE", -122.3940),
            Variable("NORTHDIRECTION", 0));

        double Variable(string name, double fallback) =>
            document.Variables.TryGetValue(name, out var value)
            && double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
                ? number : fallback;
    }

    /// <summary>Geographic → drawing point, by the equirectangular
    /// approximation around the design point, rotated by NORTHDIRECTION.</summary>
    public static CadPoint ToDrawing(CadDocument document, double latitude, double longitude) {
        var (design, lat, lon, north) = Frame(document);
        // Equirectangular: a longitude difference shrinks by the cosine of the reference latitude.
        // Example: 0.001° of latitude north gives 6378137 × 0.001 × π/180 ≈ 111.32 m.
        double metresE = EarthRadius
            * (longitude - lon) * Math.PI / 180 * Math.Cos(lat * Math.PI / 180);
        double metresN = EarthRadius * (latitude - lat) * Math.PI / 180;
        double unitsPerMetre = 1 / MetresPerUnit(document);
        // NORTHDIRECTION is used directly as radians and rotates the east/north offset before
        // scaling to drawing units.
        double cos = Math.Cos(north), sin = Math.Sin(north);
        return design + new CadPoint(
            (metresE * cos - metresN * sin) * unitsPerMetre,
            (metresE * sin + metresN * cos) * unitsPerMetre, 0);
    }

    /// <summary>Drawing point → geographic latitude/longitude (the
    /// inverse of ToDrawing).</summary>
    public static (double Latitude, double Longitude) ToGeographic(
        CadDocument document, CadPoint point) {
        var (design, lat, lon, north) = Frame(document);
        // Despite the local's name, this value is metres per unit, so the products below are
        // metres.
        double unitsPerMetre = MetresPerUnit(document);
        var delta = point - design;
        // Rotating by the negated angle undoes the rotation applied in ToDrawing.
        double cos = Math.Cos(-north), sin = Math.Sin(-north);
        double metresE = (delta.X * cos - delta.Y * sin) * unitsPerMetre;
        double metresN = (delta.X * sin + delta.Y * cos) * unitsPerMetre;
        double latitude = lat + metresN / EarthRadius * 180 / Math.PI;
        double longitude = lon + metresE / (EarthRadius * Math.Cos(lat * Math.PI / 180))
            * 180 / Math.PI;
        return (latitude, longitude);
    }
}
