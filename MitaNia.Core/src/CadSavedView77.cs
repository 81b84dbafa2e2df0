/*
 * Persists camera state as strings in a document's variable table and reads it back with
 * validation, under three separate key groups: a full saved view with an optional style, a plan
 * viewport state, and a set of exact extents. Each store method writes invariant-culture
 * round-trip text. Each read method returns null, or falls back field by field, when keys are
 * absent or the text does not parse. OpeningExtents107 compares the stored extents with freshly
 * computed ones, and ToView3D and VisualStyle turn a read view into a camera basis and a style
 * value.
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>A saved camera with the presentation style captured when the view was created.</summary>
public sealed record CadSavedView77(
    CadPoint Direction,
    CadPoint Center,
    double Height,
    double Twist,
    string? Style)
{
    /// <summary>
    /// Key prefixes that the store and read methods must share; the three groups use distinct keys,
    /// so they never overwrite one another.
    /// </summary>
    private const string Prefix = "SAVEDVIEW:";
    private const string Plan107 = "SAVEDPLAN107:";
    private const string Extents107 = "SAVEDEXTENTS107";

    /// <summary>Stores <paramref name="view"/> in the document's variables.</summary>
    public static void Store(CadDocument document, CadSavedView77 view)
    {
        document.Variables[Prefix + "DIR"] = CadSystemVariables.FormatPoint(view.Direction, true);
        document.Variables[Prefix + "CENTER"] = CadSystemVariables.FormatPoint(view.Center, true);
        // The "R" format with the invariant culture keeps values round-trippable whatever the
        // current locale.
        document.Variables[Prefix + "HEIGHT"] = view.Height.ToString("R", CultureInfo.InvariantCulture);
        document.Variables[Prefix + "TWIST"] = view.Twist.ToString("R", CultureInfo.InvariantCulture);
        // A null style removes any earlier style key, so Read returns a null Style instead of a
        // stale one.
        if (view.Style is null)
        {
            document.Variables.Remove(Prefix + "STYLE");
        }
        else
        {
            document.Variables[Prefix + "STYLE"] = view.Style;
        }
    }

    /// <summary>Reads a valid saved view, or <see langword="null"/> when it is absent or malformed.</summary>
    public static CadSavedView77? Read(CadDocument document)
    {
        // Direction, center and height are required; if any one is missing or unparsable, the
        // whole view is discarded.
        if (!document.Variables.TryGetValue(Prefix + "DIR", out string? directionText) || !TryPoint(directionText, out CadPoint direction))
        {
            return null;
        }
        if (!document.Variables.TryGetValue(Prefix + "CENTER", out string? centerText) || !TryPoint(centerText, out CadPoint center))
        {
            return null;
        }
        // Written as !(height > 0) so that NaN, which fails every comparison, is rejected along
        // with zero and negative values.
        if (!document.Variables.TryGetValue(Prefix + "HEIGHT", out string? heightText)
            || !double.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
            || !(height > 0))
        {
            return null;
        }
        // Twist is optional: absent, unparsable or non-finite text yields 0.
        double twist = document.Variables.TryGetValue(Prefix + "TWIST", out string? twistText)
            && double.TryParse(twistText, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedTwist)
            && double.IsFinite(parsedTwist) ? parsedTwist : 0;
        return new CadSavedView77(
            direction,
            center,
            height,
            twist,
            document.Variables.GetValueOrDefault(Prefix + "STYLE"));
    }

    /// <summary>Stores the exact viewport state of a camera restore, including twist.</summary>
    public static void StorePlan107(CadDocument document, CadPoint center, double height, double twist = 0)
    {
        // The sum of X and Y is non-finite if either one is, so one check covers both. Invalid
        // input stores nothing and leaves any earlier values in place.
        if (!double.IsFinite(center.X + center.Y) || height <= 0 || !double.IsFinite(height))
        {
            return;
        }

        document.Variables[Plan107 + "CENTER"] = CadSystemVariables.FormatPoint(center, true);
        document.Variables[Plan107 + "HEIGHT"] = height.ToString("R", CultureInfo.InvariantCulture);
        // A non-finite twist is stored as 0 instead of skipping the whole write.
        document.Variables[Plan107 + "TWIST"] = (double.IsFinite(twist) ? twist : 0).ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Reads the exact state stored by <see cref="StorePlan107"/>; twist is zero for legacy entries.</summary>
    public static (CadPoint Center, double Height, double Twist)? ReadPlan107(CadDocument document)
    {
        if (!document.Variables.TryGetValue(Plan107 + "CENTER", out string? centerText) || !TryPoint(centerText, out CadPoint center)
            || !document.Variables.TryGetValue(Plan107 + "HEIGHT", out string? heightText)
            || !double.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
            || height <= 0 || !double.IsFinite(height))
        {
            return null;
        }
        // Entries written without a twist key read as zero twist.
        double twist = document.Variables.TryGetValue(Plan107 + "TWIST", out string? twistText)
            && double.TryParse(twistText, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedTwist)
            && double.IsFinite(parsedTwist) ? parsedTwist : 0;
        return (center, height, twist);
    }

    /// <summary>Stores the exact computed extents before ZOOM E stretches the camera.</summary>
    public static void StoreExtents107(CadDocument document, CadBounds bounds)
        => document.Variables[Extents107] = string.Join(",", new[]
        {
            bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY
        }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>Reads an exact stored bound set, or null when absent or malformed.</summary>
    public static CadBounds? ReadExtents107(CadDocument document)
    {
        if (!document.Variables.TryGetValue(Extents107, out string? text))
        {
            return null;
        }

        // Accepts exactly four finite parts in MinX,MinY,MaxX,MaxY order, with min not above max
        // on either axis.
        string[] parts = text.Split(',');
        if (parts.Length != 4)
        {
            return null;
        }
        var values = new double[4];
        for (int i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || !double.IsFinite(values[i]))
            {
                return null;
            }
        }
        if (values[2] < values[0] || values[3] < values[1])
        {
            return null;
        }
        return new CadBounds(values[0], values[1], values[2], values[3]);
    }

    /// <summary>Returns the stored exact extents when <paramref name="computed"/> is a ZOOM E stretch.</summary>
    /// <param name="stretched">True when the stored bounds replaced a stretched computation.</param>
    public static CadBounds OpeningExtents107(CadDocument document, CadBounds computed, out bool stretched)
    {
        stretched = false;
        CadBounds? stored = ReadExtents107(document);
        // Empty computed bounds are passed back unchanged, even when extents were stored.
        if (stored is null || computed.IsEmpty)
        {
            return computed;
        }

        CadBounds exact = stored.Value;
        // Tolerance is twenty times the larger side of the stored extents, floored at 1e-6 so that
        // degenerate extents still get one. Drift is how far the computed box reaches past the
        // stored box on any side, and it is negative when the computed box lies inside. Example:
        // stored 0..10 by 0..5 gives margin 10. A computed MaxX of 300 gives drift 290 > 200, so
        // the stored box is returned with stretched set to true. A MaxX of 150 (drift 140) keeps
        // the computed box.
        double margin = Math.Max(Math.Max(exact.MaxX - exact.MinX, exact.MaxY - exact.MinY), 1e-6);
        double drift = Math.Max(Math.Max(exact.MinX - computed.MinX, computed.MaxX - exact.MaxX),
            Math.Max(exact.MinY - computed.MinY, computed.MaxY - exact.MaxY));
        if (drift <= margin * 20)
        {
            return computed;
        }

        stretched = true;
        return exact;
    }

    /// <summary>
    /// Accepts two or more comma-separated parts, each trimmed; a missing Z becomes 0 and any parts
    /// after the third are ignored.
    /// </summary>
    private static bool TryPoint(string text, out CadPoint point)
    {
        point = default;
        string[] parts = text.Split(',');
        if (parts.Length < 2)
        {
            return false;
        }
        var values = new double[3];
        for (int i = 0; i < Math.Min(3, parts.Length); i++)
        {
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || !double.IsFinite(values[i]))
            {
                return false;
            }
        }
        point = new CadPoint(values[0], values[1], values[2]);
        return true;
    }

    /// <summary>True for an untwisted, exactly top-down view direction.</summary>
    public bool IsPlan => Math.Abs(Direction.X) < 1e-12 && Math.Abs(Direction.Y) < 1e-12 && Direction.Z > 0 && Math.Abs(Twist) < 1e-12;

    /// <summary>Constructs the camera basis for this view.</summary>
    public CadView3D ToView3D()
    {
        CadPoint forward = CadVector.Normalize(Direction);
        // Near the Z axis, UnitZ is almost parallel to forward and their cross product would
        // collapse, so UnitY serves as the reference instead.
        CadPoint reference = Math.Abs(forward.Z) > 0.999999 ? CadVector.UnitY : CadVector.UnitZ;
        CadPoint right = CadVector.Normalize(CadVector.Cross(reference, forward));
        // Forward and right are perpendicular unit vectors, so up comes out unit length without
        // normalizing.
        CadPoint up = CadVector.Cross(forward, right);
        if (Twist != 0)
        {
            // Rotates up toward right by Twist radians; for example, Twist = π/2 gives up = right.
            up = up * Math.Cos(Twist) + right * Math.Sin(Twist);
        }
        return new CadView3D
        {
            Direction = forward,
            Target = Center,
            Up = up,
            Height = Height
        };
    }

    /// <summary>The visual style named by <see cref="Style"/>, or null when absent or unknown.</summary>
    public CadVisualStyle? VisualStyle
    {
        get
        {
            if (Style is null)
            {
                return null;
            }
            // Spaces and a case-insensitive "(Fast)" are removed before upper-casing, so "Gouraud
            // Shaded (Fast)" becomes GOURAUDSHADED and maps to Shaded.
            string normalized = Style.Replace(" ", "").Replace("(Fast)", "", StringComparison.OrdinalIgnoreCase)
                .ToUpperInvariant();
            // Names not listed here fall back to CadVisualStyle.TryParse on the original,
            // unnormalized text, and the result is null when that fails.
            return normalized switch
            {
                "2DWIREFRAME" => CadVisualStyle.Wireframe2D,
                "3DWIREFRAME" or "WIREFRAME" => CadVisualStyle.Wireframe,
                "HIDDEN" or "3DHIDDEN" => CadVisualStyle.Hidden,
                "REALISTIC" => CadVisualStyle.Realistic,
                "CONCEPTUAL" => CadVisualStyle.Conceptual,
                "SHADED" or "FLATSHADED" or "GOURAUDSHADED" => CadVisualStyle.Shaded,
                "FLATWITHEDGES" or "SHADEDWITHEDGES" or "GOURAUDWITHEDGES" => CadVisualStyle.ShadedWithEdges,
                "SHADESOFGRAY" => CadVisualStyle.ShadesOfGray,
                "X-RAY" or "XRAY" => CadVisualStyle.XRay,
                _ => CadVisualStyle.TryParse(Style, out CadVisualStyle style) ? style : null
            };
        }
    }
}
