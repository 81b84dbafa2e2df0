/*
 * Shared helpers and data shapes for the command partial class: invariant-culture number
 * formatting, flattening points to the XY plane, linear and round entity tests passed through to
 * CadGeometricConstraints, and the angle of an entity's first segment. The records carry
 * exploded-block, transmittal and hatch-area results, HatchSettings bundles hatch options with a
 * Key string, and HatchSession holds picked seeds, selected objects, drawn loops and fields for
 * region, preview and hover state.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;
namespace MitaNia.Core;
public static partial class CadCommands
{
    /// <summary>
    /// The "R" round-trip format lets the text parse back to the same double, and the invariant
    /// culture keeps '.' as the decimal separator in any locale.
    /// </summary>
    internal static string Inv(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounds to six decimals, then drops trailing zeros, so 1.2300004 gives "1.23" and 2.0 gives
    /// "2".
    /// </summary>
    internal static string Round6(double v) => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds new points with Z set to 0 and leaves the input list unchanged.
    /// </summary>
    internal static List<CadPoint> Flat2(List<CadPoint> p) => p.Select(q => new CadPoint(q.X, q.Y, 0)).ToList();
    internal static bool Line2(CadEntity e) => CadGeometricConstraints.IsLinear(e);
    internal static bool Round(CadEntity e) => CadGeometricConstraints.IsRound(e);
    /// <summary>
    /// Needs at least two points. The result is in radians, so (0,0) to (0,1) gives π/2.
    /// </summary>
    internal static double Ang(CadEntity e) => Math.Atan2(e.Points[1].Y - e.Points[0].Y, e.Points[1].X - e.Points[0].X);

    internal readonly record struct ExplodedBlocks133(List<CadEntity> Sources, List<CadEntity> Pieces, int Exploded, int Skipped, int Levels);

    public sealed record TransmittalResult(string Output, int Copied, int Missing, string Report);

    private sealed record HatchArea(List<List<CadPoint>> Loops, List<CadEntity> Objects, List<CadPoint> Seeds);

    private sealed class HatchSettings
    {
        public string Pattern = "ANSI31"; public double Angle, Scale = 1;
        public bool Double, Shifted; public int Style = 1, DrawOrder = 3;
        public string? Gradient, Color2; public double GradientAngle;
        public CadPoint? Origin; public int OriginMode;
        public string? Layer, Color; public int? Transparency;
        public string? Background; public bool Associative = true, Separate, Annotative;
        public double GapTolerance; public bool Retain;
        /// <summary>
        /// DrawOrder, GapTolerance and Retain are left out, so settings that differ only in those
        /// give the same key. Null fields join as empty text.
        /// </summary>
        public string Key => string.Join("|", new object?[] { Pattern, Scale.ToString("R", CultureInfo.InvariantCulture), Angle.ToString("R", CultureInfo.InvariantCulture), Double, Style, Gradient, Color2, Shifted, GradientAngle.ToString("R", CultureInfo.InvariantCulture), Origin, OriginMode, Layer, Color, Transparency, Background, Associative, Separate, Annotative });
    }

    private sealed partial class HatchSession(CadCommandContext c)
    {
        private readonly CadCommandContext _context = c;
        public readonly List<CadPoint> Seeds = [];
        public readonly List<CadEntity> Selected = [];
        public readonly List<(List<CadPoint>, CadEntity)> Drawn = [];
        private readonly List<(char, int)> _history = [];
        public HashSet<Guid>? BoundarySet;
        public bool SelectMode;
        /// <summary>
        /// Hatches and invisible entities never qualify. With no BoundarySet every other entity in
        /// the space does, and the filter runs again on each enumeration.
        /// </summary>
        public IEnumerable<CadEntity> Candidates => c.Space.Where(e => e.Kind != EntityKind.Hatch && c.IsVisible(e) && (BoundarySet == null || BoundarySet.Contains(e.Id)));
        /// <summary>
        /// Only the three input lists count, so history and BoundarySet don't affect emptiness.
        /// </summary>
        public bool IsEmpty => Seeds.Count == 0 && Selected.Count == 0 && Drawn.Count == 0;
        private int _version;
        private List<CadRegion>? _regions;
        private string _regionsKey = "";
        private string _previewKey = "";
        private List<CadEntity> _preview = [];
        private CadRegion? _hover;
        private string _hoverKey = "";
        private CadEntity? _hoverHatch;
        private long _hoverRevision = -1;
        private double _hoverCost;
        private long _hoverAttempt;
        private bool _hoverOff;
    }
}
