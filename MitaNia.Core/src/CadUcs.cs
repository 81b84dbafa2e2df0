/*
 * Keeps a document's current user coordinate system (UCS) in its string variables. Current reads
 * UCSORG, UCSXDIR and UCSYDIR and rebuilds an orthonormal frame from them, falling back to world.
 * SetCurrent pushes the old frame onto a '|'-separated UCS_PREVIOUS list before Store writes the
 * new frame, and Previous pops that list. Named frames live under keys "UCS:" plus the name.
 */
namespace MitaNia.Core;

public static class CadUcs
{
    public readonly record struct Frame(CadPoint Origin, CadPoint XAxis, CadPoint YAxis)
    {
        public static Frame World => new(default, CadVector.UnitX, CadVector.UnitY);
        public CadPoint ZAxis => CadVector.Cross(XAxis, YAxis);
        public bool IsWorld => Origin == default && XAxis == CadVector.UnitX && YAxis == CadVector.UnitY;
        public CadMatrix3D ToWorld => CadMatrix3D.FromFrame(Origin, XAxis, YAxis, ZAxis);
        /// <summary>
        /// If the world matrix cannot be inverted, identity is returned, so converting to UCS
        /// coordinates then leaves points unchanged.
        /// </summary>
        public CadMatrix3D ToUcs => ToWorld.TryInvert(out var inv) ? inv : CadMatrix3D.Identity;
        /// <summary>
        /// Points are joined with ';' and coordinates with ','. This is the shape Parse splits on,
        /// and "R" keeps the doubles round-trippable.
        /// </summary>
        public string Format() => string.Join(";", new[] { Origin, XAxis, YAxis }.Select(p => FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}")));
        public static Frame? Parse(string? text)
        {
            var parts = text?.Split(';');
            if (parts is not { Length: 3 }) return null;
            var values = parts.Select(p => CadSystemVariables.ParsePoint(p)).ToArray();
            // Any point that fails to parse yields null. Good points go through Normalized again,
            // so a parsed frame comes back orthonormal.
            return values.Any(p => p is null) ? null : Normalized(values[0]!.Value, values[1]!.Value, values[2]!.Value);
        }
    }

    public static Frame? Normalized(CadPoint origin, CadPoint xDirection, CadPoint inPlane)
    {
        static CadPoint Clean(CadPoint v) => new(Math.Abs(v.X) < 1e-12 ? 0 : v.X, Math.Abs(v.Y) < 1e-12 ? 0 : v.Y, Math.Abs(v.Z) < 1e-12 ? 0 : v.Z);
        if (xDirection.Length3D < 1e-12) return null;
        // Here z = x × inPlane, so inPlane only needs to lie in the plane. For example, xDirection
        // (2,0,0) and inPlane (1,1,0) give x (1,0,0), z (0,0,1) and y = z × x = (0,1,0).
        var x = CadVector.Normalize(xDirection); var z = CadVector.Cross(x, inPlane);
        // A zero z means inPlane is parallel to x, so no plane is defined and null is returned.
        if (z.Length3D < 1e-12) return null; z = CadVector.Normalize(z);
        return new Frame(origin, Clean(x), Clean(CadVector.Cross(z, x)));
    }

    public static Frame Current(CadDocument document)
    {
        var vars = document.Variables;
        CadPoint P(string name, CadPoint fallback) => vars.TryGetValue(name, out var text) && CadSystemVariables.ParsePoint(text) is { } p ? p : fallback;
        // If the stored axes cannot form a frame, Current falls back to world.
        return Normalized(P("UCSORG", default), P("UCSXDIR", CadVector.UnitX), P("UCSYDIR", CadVector.UnitY)) ?? Frame.World;
    }

    public static void SetCurrent(CadDocument document, Frame frame, string name = "")
    {
        var old = Current(document);
        var previous = document.Variables.TryGetValue("UCS_PREVIOUS", out var stack)
            ? stack.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : [];
        // The list keeps at most ten entries: an eleventh push drops the oldest.
        previous.Add(old.Format()); if (previous.Count > 10) previous.RemoveAt(0);
        document.Variables["UCS_PREVIOUS"] = string.Join("|", previous);
        Store(document, frame, name);
    }

    private static void Store(CadDocument document, Frame frame, string name)
    {
        string F(CadPoint p) => CadSystemVariables.FormatPoint(p, true);
        // A world frame is stored by removing the variables, which Current then reads back as the
        // defaults.
        if (frame.IsWorld) { document.Variables.Remove("UCSORG"); document.Variables.Remove("UCSXDIR"); document.Variables.Remove("UCSYDIR"); }
        else { document.Variables["UCSORG"] = F(frame.Origin); document.Variables["UCSXDIR"] = F(frame.XAxis); document.Variables["UCSYDIR"] = F(frame.YAxis); }
        if (name.Length == 0) document.Variables.Remove("UCSNAME"); else document.Variables["UCSNAME"] = name;
    }

    public static bool Previous(CadDocument document)
    {
        var stack = document.Variables.TryGetValue("UCS_PREVIOUS", out var text)
            ? text.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : [];
        // An unparsable top entry returns false without popping, so the stack stays unchanged.
        if (stack.Count == 0 || Frame.Parse(stack[^1]) is not { } frame) return false;
        stack.RemoveAt(stack.Count - 1);
        if (stack.Count == 0) document.Variables.Remove("UCS_PREVIOUS"); else document.Variables["UCS_PREVIOUS"] = string.Join("|", stack);
        Store(document, frame, "");
        return true;
    }

    /// <summary>
    /// Keys match "UCS:" in any case. Entries whose value fails to parse are skipped.
    /// </summary>
    public static IEnumerable<(string Name, Frame Frame)> Named(CadDocument document)
        => document.Variables.Where(p => p.Key.StartsWith("UCS:", StringComparison.OrdinalIgnoreCase)).Select(p => (p.Key[4..], Frame.Parse(p.Value))).Where(p => p.Item2 is not null).Select(p => (p.Item1, p.Item2!.Value));
    /// <summary>
    /// The name is upper-cased, and saving an existing name overwrites it.
    /// </summary>
    public static void SaveNamed(CadDocument document, string name, Frame frame) => document.Variables["UCS:" + name.ToUpperInvariant()] = frame.Format();
}
