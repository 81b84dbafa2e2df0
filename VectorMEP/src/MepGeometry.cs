using System;
using System.Collections.Generic;
using System.Linq;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Solid rules as native <see cref="CadNativeDefinition"/> data - reusable by any entry point that
/// needs a production piece. All geometry is generated here rather than hand-entered.
/// </summary>
public static class MepGeometry
{
    /// <summary>Cross-section divisions for round ducts and fitting bodies.</summary>
    public const int Sides = 24;

    /// <summary>Stations per quarter turn on a swept bend.</summary>
    public const int BendSteps = 8;

    /// <summary>Pipe bend factor (radius as a multiple of the largest size); zero for ducts.</summary>
    [ThreadStatic] static double _pipe;

    /// <summary>Carrier active for the current traversal.</summary>
    [ThreadStatic] static MepCarrier _carrier;

    /// <summary>Nominal carrier-channel wall thickness in mm.</summary>
    public const double CarrierWall = 2;

    /// <summary>Nominal rung spacing in mm.</summary>
    public const double RungPitch = 300;

    /// <summary>Nominal rung width in mm.</summary>
    public const double RungWidth = 30;

    /// <summary>Nominal rung depth in mm.</summary>
    public const double RungDepth = 15;

    /// <summary>Series bend factor for ducts; zero uses the default.</summary>
    [ThreadStatic] static double _ductBend;
    /// <summary>Turn construction for the active route.</summary>
    [ThreadStatic] static MepBendType _bend;

    /// <summary>Branch fitting construction for the active route.</summary>
    [ThreadStatic] static MepTeeType _tee;

    /// <summary>Inner-radius-bend setting: the round radius as a fraction of the turn's size.</summary>
    public const double InnerRadiusFactor = 0.25;

    /// <summary>Reducer construction for the active route.</summary>
    [ThreadStatic] static MepReducerType _reducer;

    /// <summary>Mitred setting: outward margin past the geometric corner per turn, in model units.</summary>
    public const double MitreCheek = 50;

    /// <summary>Route multiplier on round duct bend radii.</summary>
    [ThreadStatic] static double _bendScale;

    /// <summary>Fitting termination for the active route.</summary>
    [ThreadStatic] static bool _outlets;

    /// <summary>Branch rise angle above horizontal, in degrees (zero = level).</summary>
    [ThreadStatic] static double _riserAngle;

    [ThreadStatic] static MepReducerType? _reducerRect;
    [ThreadStatic] static MepReducerType? _reducerMixed;
    [ThreadStatic] static MepTeeType? _teeRect;
    [ThreadStatic] static MepTeeType? _teeRoundOnRect;
    [ThreadStatic] static MepTeeType? _teeRectOnRound;

    /// <summary>Catalogue selections active for the traversal in progress.</summary>
    [ThreadStatic] static MepRealFittings? _real;

    [ThreadStatic] static MepTrayFittings? _tray;

    /// <summary>mm past each tee branch open end, where the three-piece fitting meets the branch duct.</summary>
    public const double OutletCollar = 100;

    private static Run RunOf(IEnumerable<Station> stations, CadPoint? arcCenter = null, bool counterClockwise = true) =>
        new([.. stations.Select(s => new RunPoint(
            s.Center,
            MepGeometry.PlanSide(s.T) ?? s.U,
            HalfExtent(s.Section, s.U, s.V, MepGeometry.PlanSide(s.T) ?? s.U)))],
            arcCenter, counterClockwise);

    /// <summary>
    /// Builds bends as pipe bends with the given radius factor until the returned scope is disposed.
    /// </summary>
    /// <remarks>The setting is per worker thread, so concurrent callers cannot race on shared state.</remarks>
    public static IDisposable PipeMode(double bendFactor = 1.5)
    {
        var previous = _pipe;
        // A zero or negative factor falls back to 1.5 instead of turning pipe mode off, because
        // _pipe > 0 is what marks pipe mode.
        _pipe = bendFactor > 0 ? bendFactor : 1.5;
        return new Scope(() => _pipe = previous);
    }

    /// <summary>The carrier active for the current traversal.</summary>
    public static MepCarrier Carrier => _carrier;
    static bool OpenCarrier => _carrier is MepCarrier.Tray or MepCarrier.Ladder;
    /// <summary>The tee construction active for this thread.</summary>
    public static MepTeeType Tees => _tee;
    static bool Mitred => _bend == MepBendType.Mitred;
    static bool InnerRadius => _bend == MepBendType.InnerRadius;
    static bool OuterRadius => _bend == MepBendType.OuterRadius;
    /// <summary>The reducer construction active for this thread.</summary>
    public static MepReducerType Reducers => _reducer;

    /// <summary>Vertical angle, in degrees, that a fitting branch rises above horizontal.</summary>
    public static double RiserAngle => _riserAngle;

    /// <summary>True when fittings terminate in three-piece branch outlets.</summary>
    public static bool Outlets => _outlets;

    /// <summary>The real products selected for the active traversal, if any.</summary>
    internal static MepRealFittings? Real => _real;

    /// <summary>
    /// The reducer construction for a pair of sections: the route's rectangular or mixed override
    /// where set, otherwise the active construction.
    /// </summary>
    public static MepReducerType ReducerFor(MepSection a, MepSection b) =>
        a.Rectangular && b.Rectangular ? _reducerRect ?? _reducer :
        a.Rectangular != b.Rectangular ? _reducerMixed ?? _reducer : _reducer;

    /// <summary>As <see cref="ReducerFor"/>, for tee constructions selected independently for each combination.</summary>
    public static MepTeeType TeeFor(MepSection main, MepSection branch) =>
        (main.Rectangular, branch.Rectangular) switch
        {
            (true, true) => _teeRect ?? _tee,
            (true, false) => _teeRoundOnRect ?? _tee,
            (false, true) => _teeRectOnRound ?? _tee,
            _ => _tee,
        };

    /// <summary>
    /// Applies a duct series' bend, reducer and tee constructions, with optional overrides, until the
    /// returned scope is disposed; null when there is no series.
    /// </summary>
    public static IDisposable? ModeFor(MepDuctSeries? series, MepBendType? bend = null,
        MepReducerType? reducer = null, MepTeeType? tee = null)
    {
        if (series is null)
            return null;
        var pipe = _pipe;
        var bendValue = _ductBend;
        var bends = _bend;
        var reducers = _reducer;
        var tees = _tee;
        var carrier = _carrier;
        // _carrier is set before the series checks because the Mesh calls below and the
        // OpenCarrier tests read it.
        _carrier = series.Carrier;
        var rect = _reducerRect; var mixed = _reducerMixed;
        var teeRect = _teeRect; var roundOnRect = _teeRoundOnRect; var rectOnRound = _teeRectOnRound;
        var outlets = _outlets;
        var riser = _riserAngle;
        var scale = _bendScale;
        var real = _real;
        var tray = _tray;
        // Real products are cleared for a bare series. Only the route overload turns them back on.
        _real = null;
        if (series.Pipe)
        {
            _pipe = series.Bend;
            _bend = MepBendType.Radius;
            _ductBend = 0;
        }
        else
        {
            _pipe = 0;
            _ductBend = series.BendFactor;
            _bend = bend ?? series.BendType;
        }
        _reducer = reducer ?? series.ReducerType;
        _tee = tee ?? series.TeeType;
        // A tray or ladder series brings its own fittings, and its branch kind always overrides
        // any tee argument.
        _tray = series.Carrier != MepCarrier.None ? series.Fittings : null;
        if (_tray is not null) _tee = _tray.Branch;
        _bendScale = 1;
        // Route overrides are reset so an outer route's rect or mixed choices don't leak into a
        // nested series.
        _reducerRect = _reducerMixed = null;
        _teeRect = _teeRoundOnRect = _teeRectOnRound = null;
        _outlets = false;
        _riserAngle = 0;
        // The disposer restores every field saved above, so scopes must be disposed in reverse
        // order of creation.
        return new Scope(() =>
        {
            _pipe = pipe; _ductBend = bendValue; _bend = bends; _reducer = reducers;
            _tee = tees; _carrier = carrier;
            var kept = scale;
            _bendScale = kept;
            _reducerRect = rect; _reducerMixed = mixed;
            _teeRect = teeRect; _teeRoundOnRect = roundOnRect; _teeRectOnRound = rectOnRound;
            _outlets = outlets;
            var keptRiser = riser;
            _riserAngle = keptRiser;
            var keptReal = real;
            var keptTray = tray;
            _real = keptReal;
            _tray = keptTray;
        });
    }

    /// <summary>The carrier fittings active for this traversal, if any.</summary>
    public static MepTrayFittings? Tray => _tray;

    static (MepTrayBend Kind, double Radius)? TrayBend(MepSection section, CadPoint incoming, CadPoint outgoing)
    {
        // Tray bends apply only to rectangular sections outside pipe mode.
        if (_tray is null || section.Rectangular == false || _pipe > 0)
            return null;
        var plane = CadVector.Cross(incoming, outgoing);
        // Only a turn whose plane normal is nearly vertical, meaning a turn in plan, uses the
        // horizontal bend. Every other turn, including a straight or reversed one with a zero
        // cross product, uses the vertical settings.
        return plane.Length3D > 1e-9 && Math.Abs(CadVector.Normalize(plane).Z) > .999
            ? (_tray.HorizontalBend, _tray.HorizontalRadius)
            : (_tray.VerticalBend, _tray.VerticalRadius);
    }

    /// <summary>
    /// Offset that keeps a tray reducer flush with its left or right edge; zero for centred,
    /// non-tray or steep runs.
    /// </summary>
    public static CadPoint TrayReducerShift(MepSection from, MepSection to, CadPoint axis, CadPoint up)
    {
        if (_tray is null || _tray.Reducer == MepTrayReducer.Centred || !from.Rectangular || !to.Rectangular
            || Math.Abs(axis.Z) > .1)
            return default;
        var across = Frame(axis, up).T;
        var offset = (from.Width - to.Width) / 2;
        // Half the width change shifts the narrow end so one edge stays in line. A 600 to 400
        // reducer moves 100 toward the kept side.
        return across * (_tray.Reducer == MepTrayReducer.Left ? offset : -offset);
    }

    /// <summary>
    /// Applies a series together with a route's construction overrides and, where requested, the
    /// project's real products.
    /// </summary>
    public static IDisposable? ModeFor(MepDuctSeries? series, MepRouteOptions route, bool pipe,
        MepProject? project = null)
    {
        // Pipes keep the series' radius bend, so the route's bend kind is not passed for them.
        var outer = ModeFor(series, pipe ? null : route.Bend, route.Reducer, route.Tee);
        if (outer is null)
            return null;

        // The route fields are set after the inner ModeFor has reset them. The returned scope
        // still restores the values saved before this call.
        _bendScale = pipe ? 1 : route.BendScale;
        _reducerRect = route.ReducerRect;
        _reducerMixed = route.ReducerMixed;
        _teeRect = route.TeeRect;
        _teeRoundOnRect = route.TeeRoundOnRect;
        _teeRectOnRound = route.TeeRectOnRound;
        _outlets = !route.TeeCuts;
        _riserAngle = route.BranchAngle;
        if (route.RealProducts && project is not null)
            _real = MepRealFittings.Of(project, series!);
        if (_tray is not null && route.Tray is not null)
        {
            // The route's tray choice is cloned so its Items can be replaced by the series'
            // catalogue without changing the route object.
            var selected = route.Tray.Clone();
            selected.Items = _tray.Items;
            _tray = selected;
        }
        // Tray routes ignore the route's reducer, tee and bend-scale overrides. Branches, reducers
        // and radii come only from the series and tray fittings.
        if (_tray is not null) { _tee = _tray.Branch; _reducer = series!.ReducerType; _bendScale = 1; _reducerRect = _reducerMixed = null;
            _teeRect = _teeRoundOnRect = _teeRectOnRound = null; }
        return outer;
    }

    /// <summary>Default up vector for an arbitrary axis.</summary>
    public static CadPoint DefaultUp(CadPoint axis)
    {
        // Z is the reference unless the axis is near vertical (|Z| >= .9), where UnitY is used so
        // the cross product doesn't vanish.
        var side = CadVector.Normalize(CadVector.Cross(Math.Abs(axis.Z) < .9 ? CadVector.UnitZ : CadVector.UnitY, axis));
        return CadVector.Normalize(CadVector.Cross(axis, side));
    }

    private static (CadPoint T, CadPoint U) Frame(CadPoint t, CadPoint up)
    {
        var cross = CadVector.Cross(up, t);
        // An up parallel to the axis gives no frame, so a default up is used in its place.
        if (cross.Length3D < 1e-9)
            up = DefaultUp(t);
        var u = CadVector.Normalize(CadVector.Cross(up, t));
        // Returns (side, up). Up is rebuilt so it is exactly perpendicular to the axis even when
        // the given up was not.
        return (u, CadVector.Cross(t, u));
    }

    /// <summary>
    /// A straight duct between two points, open at both ends, with a connector at each.
    /// </summary>
    public static Shape Duct(CadPoint a, CadPoint b, MepSection section, CadPoint up)
    {
        var t = CadVector.Normalize(b - a);
        var (u, v) = Frame(t, up);
        var stations = new List<Station> { new(a, t, u, v, section), new(b, t, u, v, section) };
        var definition = Build(stations, caps: false);
        var connectors = new List<MepConnector>
        {
            MepConnector.Of(a, -t, section, v),
            MepConnector.Of(b, t, section, v),
        };
        return new Shape(definition, connectors) { Runs = [RunOf(stations)] };
    }

    /// <summary>Round convenience wrapper for <see cref="Duct(CadPoint, CadPoint, MepSection, CadPoint)"/>.</summary>
    public static Shape Duct(CadPoint a, CadPoint b, double diameter) =>
        Duct(a, b, MepSection.Round(diameter), DefaultUp(CadVector.Normalize(b - a)));

    /// <summary>
    /// A turn from <paramref name="incoming"/> to <paramref name="outgoing"/> about a shared
    /// <paramref name="corner"/>; the connectors meet the tangent points so the route through a
    /// bend is continuous, even off-plane.
    /// </summary>
    /// <remarks>
    /// Rectangular ducts with a mitred, inner-radius or outer-radius construction are built as those
    /// elbows instead of a swept bend.
    /// </remarks>
    public static Shape Bend(CadPoint corner, CadPoint incoming, CadPoint outgoing,
        MepSection section, CadPoint up, double radius)
    {
        // A mitred tray bend is built as a mitre whatever the route's bend kind.
        if (TrayBend(section, incoming, outgoing) is { Kind: MepTrayBend.Mitred })
            return MitredBend(corner, incoming, outgoing, section, up, radius);
        // Tray rectangular sections skip the duct elbow kinds and fall through to the swept bend
        // unless the tray bend is mitred.
        var flat = _tray is null || section.Rectangular == false;
        if (flat && Mitred && section.Rectangular && _pipe <= 0 && !OpenCarrier)
            return MitredBend(corner, incoming, outgoing, section, up, radius);
        if (flat && InnerRadius && section.Rectangular && _pipe <= 0 && !OpenCarrier)
            return InnerRadiusBend(corner, incoming, outgoing, section, up, radius);
        if (flat && OuterRadius && section.Rectangular && _pipe <= 0 && !OpenCarrier)
            return InnerRadiusBend(corner, incoming, outgoing, section, up, radius, roundOutside: true);

        // Tangent points: pull the corner back along each leg by the setback.
        var angle = Math.Acos(Math.Clamp(CadVector.Dot(incoming, outgoing), -1, 1));
        // The setback is R·tan(θ/2). For a 90° turn with R 300, the tangent points sit 300 from
        // the corner.
        var setback = Setback(incoming, outgoing, radius);
        var start = corner - incoming * setback;
        // The part of outgoing perpendicular to incoming points toward the bend centre. For a
        // reversal it is zero and normalising fails, so callers must not pass 180° turns.
        var normalOut = CadVector.Normalize(outgoing - incoming * CadVector.Dot(incoming, outgoing));
        var center = start + normalOut * radius;

        // At least two segments, and eight per quarter turn. A 90° bend gets 8 segments, a 30°
        // bend gets 3.
        var steps = Math.Max(2, (int)Math.Ceiling(angle * BendSteps / (Math.PI / 2)));
        var stations = new List<Station>();
        var (u, _) = Frame(incoming, up);
        for (var k = 0; k <= steps; k++)
        {
            var phi = angle * k / steps;
            var tk = CadVector.Normalize(incoming * Math.Cos(phi) + normalOut * Math.Sin(phi));
            // The side vector is re-projected at each station so the section turns with the
            // tangent without twisting, even off-plane.
            u = CadVector.Normalize(u - tk * CadVector.Dot(u, tk));
            var vk = CadVector.Cross(tk, u);
            stations.Add(new Station(center - normalOut * (radius * Math.Cos(phi)) + incoming * (radius * Math.Sin(phi)),
                tk, u, vk, section));
        }

        var definition = Build(stations, caps: false);
        var axis = CadVector.Cross(incoming, outgoing);
        // Only plan turns carry an arc centre for the run. Sloped bends are drawn as polylines.
        var plan = axis.Length3D > 1e-9 && Math.Abs(CadVector.Normalize(axis).Z) > .999;
        var connectors = new List<MepConnector>
        {
            MepConnector.Of(stations[0].Center, -stations[0].T, section, stations[0].V),
            MepConnector.Of(stations[^1].Center, stations[^1].T, section, stations[^1].V),
        };
        return new Shape(definition, connectors)
        {
            Runs = [RunOf(stations,
                plan ? center : null,
                counterClockwise: axis.Z > 0)],
        };
    }

    /// <summary>Round convenience wrapper for <see cref="Bend(CadPoint, CadPoint, CadPoint, MepSection, CadPoint, double)"/>.</summary>
    public static Shape Bend(CadPoint corner, CadPoint incoming, CadPoint outgoing, double diameter, double radius) =>
        Bend(corner, incoming, outgoing, MepSection.Round(diameter), DefaultUp(incoming), radius);

    /// <summary>
    /// The up vector a bend hands the onward leg: the incoming frame rotated about the turn axis, so a
    /// rectangular duct keeps its orientation through the turn instead of twisting.
    /// </summary>
    public static CadPoint UpAfter(CadPoint incoming, CadPoint outgoing, CadPoint up)
    {
        var across = Frame(incoming, up).U;
        var axis = CadVector.Cross(incoming, outgoing);
        if (axis.Length3D < 1e-12) // A reversal admits no single rotation plane.
            return across;
        var angle = Math.Acos(Math.Clamp(CadVector.Dot(incoming, outgoing), -1, 1));
        // The incoming side vector is rotated by the turn angle about the turn axis, then
        // projected off the outgoing direction to remove drift.
        var swept = CadMatrix3D.Rotation(default, CadVector.Normalize(axis), angle).TransformVector(across);
        return CadVector.Normalize(swept - outgoing * CadVector.Dot(swept, outgoing));
    }

    /// <summary>Distance (setback) from a bend's corner to each tangent point.</summary>
    public static double Setback(CadPoint incoming, CadPoint outgoing, double radius)
    {
        var angle = Math.Acos(Math.Clamp(CadVector.Dot(incoming, outgoing), -1, 1));
        return radius * Math.Tan(angle / 2);
    }

    /// <summary>
    /// The centreline radius of a bend: a real product's length, the pipe factor, the tray or mitre
    /// geometry, or the series bend factor times the turn size.
    /// </summary>
    public static double BendRadius(MepSection section, CadPoint incoming, CadPoint outgoing, CadPoint up)
    {
        var product = _real?.BendFor(section);
        // A catalogue product's length replaces the computed radius outright.
        if (product is not null) return product.Length;

        if (_pipe > 0) return _pipe * section.Largest;
        var size = TurnSize(section, incoming, outgoing, up);
        if (TrayBend(section, incoming, outgoing) is { } tray)
            return tray.Kind == MepTrayBend.Mitred
                ? MitreSetback(size, incoming, outgoing, MitreCheek) / Math.Tan(HalfTurn(incoming, outgoing))
                : size / 2 + (tray.Radius > 0 ? tray.Radius : size / 2);
        if (Mitred && section.Rectangular)
            return MitreSetback(size, incoming, outgoing, MitreCheek) / Math.Tan(HalfTurn(incoming, outgoing));
        if (InnerRadius && section.Rectangular)
            return size / 2 + size * (_ductBend > 0 ? _ductBend : InnerRadiusFactor);
        return size * (_ductBend > 0 ? _ductBend : 1)
            * (!section.Rectangular && _bendScale > 0 ? _bendScale : 1);
    }

    /// <summary>The edge a turn's driven corner measures off of - the diameter of a round duct.</summary>
    private static double TurnSize(MepSection section, CadPoint incoming, CadPoint outgoing, CadPoint up)
    {
        if (!section.Rectangular)
            return section.Diameter;
        var width = Frame(incoming, up).T;
        // The turn measures off the width when the turn's direction lies mostly along the frame
        // side (|cos| > .7), and off the height otherwise.
        var across = Math.Abs(CadVector.Dot(CadVector.Normalize(outgoing - incoming * CadVector.Dot(incoming, outgoing)), width)) > .7;
        return across ? section.Width : section.Height;
    }

    /// <summary>Half the turning angle between two unit directions (equals the mitre plane's half-angle).</summary>
    private static double HalfTurn(CadPoint incoming, CadPoint outgoing) =>
        Math.Acos(Math.Clamp(CadVector.Dot(incoming, outgoing), -1, 1)) / 2;

    /// <summary>Spigot offset of a coplanar mitre turn: <c>size / 2 * tan(theta) + cheek</c>.</summary>
    private static double MitreSetback(double size, CadPoint incoming, CadPoint outgoing, double cheek) =>
        size / 2 * Math.Tan(HalfTurn(incoming, outgoing)) + cheek;

    /// <summary>The smallest centreline radius a turn of this shape can take.</summary>
    public static double TightestBendRadius(MepSection section, CadPoint incoming, CadPoint outgoing, CadPoint up)
    {
        var size = TurnSize(section, incoming, outgoing, up);
        if (TrayBend(section, incoming, outgoing) is { } tray)
            return tray.Kind == MepTrayBend.Mitred
                ? MitreSetback(size, incoming, outgoing, 1) / Math.Tan(HalfTurn(incoming, outgoing))
                : size / 2;
        if (Mitred && section.Rectangular && _pipe <= 0)
            return MitreSetback(size, incoming, outgoing, 1) / Math.Tan(HalfTurn(incoming, outgoing));
        // Radiused elbows need the centreline just outside the inner corner, so the radius is half
        // the size plus 1.
        if ((InnerRadius || OuterRadius) && section.Rectangular && _pipe <= 0)
            return size / 2 + 1;
        return size / 2;
    }

    /// <summary>Half the vertical extent of a section on the given axis.</summary>
    public static double HalfHeight(MepSection section, CadPoint axis, CadPoint up)
    {
        var (u, v) = Frame(axis, up);
        return HalfExtent(section, u, v, CadVector.UnitZ);
    }

    /// <summary>
    /// A rectangular elbow with a radiused inner corner or, with <paramref name="roundOutside"/>, a
    /// radiused outer corner. The corner station carries the section widened across the mitre plane.
    /// </summary>
    private static Shape InnerRadiusBend(CadPoint corner, CadPoint a, CadPoint b,
        MepSection section, CadPoint up, double radius, bool roundOutside = false)
    {
        static int Edge(int vertex, bool visible) => visible ? vertex : ~vertex;

        var half = HalfTurn(a, b);
        var (u, v) = Frame(a, up);
        var width = CadVector.Normalize(b - a * CadVector.Dot(a, b));
        var duct = CadVector.Normalize(a * CadVector.Dot(a, b) - a);
        duct = CadVector.Normalize(duct - b * CadVector.Dot(duct, b));
        var across = Math.Abs(CadVector.Dot(width, u)) > .7;
        var wall = across ? section.Width : section.Height;
        var facing = across ? section.Height : section.Width;
        // Drop is how far the inner-corner round reaches in past the duct wall. At zero the inner
        // corner stays sharp.
        var drop = Math.Max(radius - wall / 2, 0);
        var setback = radius * Math.Tan(half);
        var normal = CadVector.Normalize(CadVector.Cross(a, b));
        // Scaling the sum of two unit vectors by 1/(1+cosα) puts the point on the mitre line at
        // unit distance from each wall. For 90° the factor is 1, giving (1,1).
        var bisector = (width + duct) * (1 / (1 + CadVector.Dot(width, duct)));
        var innerInner = corner - bisector * (wall / 2);
        var innerOuter = corner + bisector * (wall / 2);
        var outerInner = corner - a * setback - width * (wall / 2);
        var outerOuter = corner - a * setback + width * (wall / 2);
        var innerNext = corner + b * setback - duct * (wall / 2);
        var outerNext = corner + b * setback + duct * (wall / 2);
        var rim = roundOutside ? new List<CadPoint> { outerOuter, innerOuter, outerNext }
            : new List<CadPoint> { outerInner, innerInner, innerNext, outerNext };
        var arcStart = rim.Count;
        if (roundOutside)
        {
            // The outer arc centre sits along the bisector at R/cos(θ/2), so the arc touches both
            // outer walls.
            var center = corner + CadVector.Normalize(bisector) * (radius / Math.Cos(half));
            var start = innerNext - center;
            var finish = outerInner - center;
            var turn = Math.Acos(Math.Clamp(CadVector.Dot(CadVector.Normalize(start), CadVector.Normalize(finish)), -1, 1));
            var cross = CadVector.Cross(start, finish);
            cross = cross.Length3D < 1e-9 ? normal : CadVector.Normalize(cross);
            var splits = Math.Max(2, (int)Math.Ceiling(turn * BendSteps / (Math.PI / 2)));
            for (var i = 0; i <= splits; i++)
                rim.Add(center + CadMatrix3D.Rotation(default, cross, turn * i / splits).TransformVector(start));
        }
        else if (drop > 1e-6)
        {
            var dropped = drop * Math.Tan(half);
            var shoulder = innerOuter - a * dropped;
            var hollow = innerOuter + b * dropped;
            var center = innerOuter + CadVector.Normalize(bisector) * (drop / Math.Cos(half));
            var start = hollow - center;
            var finish = shoulder - center;
            var turn = Math.Acos(Math.Clamp(CadVector.Dot(CadVector.Normalize(start), CadVector.Normalize(finish)), -1, 1));
            var cross = CadVector.Cross(start, finish);
            cross = cross.Length3D < 1e-9 ? normal : CadVector.Normalize(cross);
            var splits = Math.Max(2, (int)Math.Ceiling(turn * BendSteps / (Math.PI / 2)));
            for (var i = 0; i <= splits; i++)
                rim.Add(center + CadMatrix3D.Rotation(default, cross, turn * i / splits).TransformVector(start));
        }
        else rim.Add(innerOuter);
        var arcEnd = rim.Count - 1;
        // Only the ends of the arc and the straight rim points count as corners. Inner arc points
        // get hidden edges so the curve reads smooth.
        bool Corner(int k) => k < arcStart || k > arcEnd || k == arcStart || k == arcEnd;
        if (!roundOutside) rim.Add(outerOuter);
        var count = rim.Count;
        var mesh = new CadMeshData { Kind = "POLYFACE" };
        foreach (var mid in rim)
            mesh.Vertices.Add(mid - normal * (facing / 2));
        foreach (var mid in rim)
            mesh.Vertices.Add(mid + normal * (facing / 2));
        for (var i = 0; i < count; i++)
        {
            var j = (i + 1) % count;
            // Skips the side faces that would bridge the open duct ends. These depend on the rim
            // order built above, so changing that order breaks the skips.
            if (i == 2 && j == 3) continue;
            if (i == count - 1 && j == 0) continue;
            var gable = i is 0 or 3;
            mesh.Faces.Add([~i, Edge(j, Corner(j)), ~(j + count), Edge(i + count, gable && Corner(i))]);
        }
        // End faces, fanned from vertex 1 on both sides of the elbow.
        for (var last = 2; last < count; last++)
        {
            var next = (last + 1) % count;
            mesh.Faces.Add([Edge(1 + count, last == 2), Edge(last + count, visible: true),
                Edge(next + count, next == 0)]);
            mesh.Faces.Add([Edge(1, next == 0), Edge(next, visible: true), Edge(last, last == 2)]);
        }
        var definition = new CadNativeDefinition();
        definition.Parts.Add(Body(mesh));

        var nextUp = UpAfter(a, b, v);
        var outward = corner - a * setback;
        var inward = corner + b * setback;
        var twist = CadMatrix3D.Rotation(default, normal, half);
        var altered = 1 / Math.Cos(half);
        // The corner section is stretched by 1/cos(θ/2) across the turn so the mitre cut meets
        // both legs' full width. At 90° that is about 1.414.
        var aligned = across ? MepSection.Rect(section.Width * altered, section.Height) : MepSection.Rect(section.Width, section.Height * altered);
        var stations = new List<Station> { new(outward, a, u, v, section),
            new(corner, CadVector.Normalize(a + b), CadVector.Normalize(twist.TransformVector(u)), CadVector.Normalize(twist.TransformVector(v)), aligned),
            new(inward, b, CadVector.Normalize(CadMatrix3D.Rotation(default, normal, 2 * half).TransformVector(u)), nextUp, section) };
        var run = RunOf(stations);
        var points = run.Points;
        // Scale records that stretch on the run's middle point. Points is the run's own list, so
        // assigning into it changes the returned run.
        points[1] = run.Points[1] with { Scale = altered };
        var definition2 = definition;
        var connectors = new List<MepConnector> { MepConnector.Of(outward, -a, section, v), MepConnector.Of(inward, b, section, nextUp) };
        return new Shape(definition2, connectors) { Runs = [run] };
    }

    private static Shape MitredBend(CadPoint corner, CadPoint incoming, CadPoint outgoing,
        MepSection section, CadPoint up, double radius)
    {
        var half = HalfTurn(incoming, outgoing);
        var setback = radius * Math.Tan(half);
        var start = corner - incoming * setback;
        var finish = corner + outgoing * setback;
        var (u, v) = Frame(incoming, up);
        var normal = CadVector.Normalize(CadVector.Cross(incoming, outgoing));
        var twist = CadMatrix3D.Rotation(default, normal, half);
        // Rotating by the full turn angle aligns the outgoing leg's frame.
        var double180 = CadMatrix3D.Rotation(default, normal, 2 * half);
        var firstWidth = CadVector.Normalize(twist.TransformVector(u));
        var firstHeight = CadVector.Normalize(twist.TransformVector(v));
        var secondWidth = CadVector.Normalize(double180.TransformVector(u));
        var secondHeight = CadVector.Normalize(double180.TransformVector(v));

        var across = Math.Abs(CadVector.Dot(CadVector.Normalize(
            outgoing - incoming * CadVector.Dot(incoming, outgoing)), u)) > .7;
        var altered = 1 / Math.Cos(half);
        var aligned = across ? MepSection.Rect(section.Width * altered, section.Height) : MepSection.Rect(section.Width, section.Height * altered);
        static Station At(CadPoint center, CadPoint along, CadPoint width, CadPoint depth, MepSection section) =>
            new(center, along, width, depth, section);
        var stations = new List<Station>
        {
            At(start, incoming, u, v, section),
            At(corner, CadVector.Normalize(incoming + outgoing), firstWidth, firstHeight, aligned),
            At(finish, outgoing, secondWidth, secondHeight, section),
        };
        var definition = Build(stations, caps: false);
        var run = RunOf(stations);
        var points = run.Points;
        points[1] = run.Points[1] with { Scale = altered };
        var connectors = new List<MepConnector> { MepConnector.Of(start, -incoming, section, v),
            MepConnector.Of(finish, outgoing, section, secondHeight) };
        return new Shape(definition, connectors) { Runs = [run] };
    }

    /// <summary>
    /// The length of a reducer between two sections: zero for a direct connection, a real product's
    /// length where one applies, otherwise a 15 degree taper rounded up to 10 mm and at least
    /// <see cref="OutletCollar"/>.
    /// </summary>
    public static double ReducerLength(MepSection a, MepSection b)
    {
        // A direct reducer has no length, so the sections join face to face.
        if (ReducerFor(a, b) == MepReducerType.Direct)
            return 0;
        var product = _real?.ReducerFor(a, b);
        if (product is not null)
            return product.Length;
        var step = Math.Max(Math.Abs(a.Largest - b.Largest),
            Math.Abs((a.Rectangular ? Math.Min(a.Width, a.Height) : a.Diameter)
                   - (b.Rectangular ? Math.Min(b.Width, b.Height) : b.Diameter)));
        // The length is the taper length for half the largest size step at 15°, rounded up to 10
        // mm and at least 100. A 200 step gives 100/tan15 ≈ 373.2, rounded to 380.
        return Math.Max(OutletCollar, Math.Ceiling(step / 2 / Math.Tan(15 * Math.PI / 180) / 10) * 10);
    }

    /// <summary>
    /// A concentric reduction between two arbitrarily oriented sections. <paramref name="along"/>
    /// gives the axis when the two points coincide; <paramref name="rise"/> and
    /// <paramref name="shift"/> offset the far end.
    /// </summary>
    public static Shape Reduction(CadPoint a, CadPoint b, MepSection from, MepSection to, CadPoint up,
        double rise = 0, CadPoint? along = null, CadPoint? shift = null)
    {
        var axis = b - a;
        // When both points coincide, along is used as the axis, or UnitX if along is absent.
        var t = axis.Length3D > 1e-6 ? CadVector.Normalize(b - a) : along is { } given ? CadVector.Normalize(given) : CadVector.UnitX;
        var (u, v) = Frame(t, up);
        var b2 = b + CadVector.UnitZ * rise + (shift ?? default);
        var stations = new List<Station> { new(a, t, u, v, from), new(b2, t, u, v, to) };
        var definition = Build(stations, caps: false);
        var connectors = new List<MepConnector> { MepConnector.Of(a, -t, from, v), MepConnector.Of(b2, t, to, v) };
        return new Shape(definition, connectors) { Runs = [RunOf(stations)] };
    }

    /// <summary>
    /// A straight main from <paramref name="a"/> to <paramref name="b"/> with a branch stub leaving
    /// its wall along <paramref name="branch"/>. An angled kind, or a square one with a
    /// <paramref name="lean"/>, tilts the branch along the run; <paramref name="reach"/> sets the
    /// branch's open end at that distance from the main's axis.
    /// </summary>
    public static Shape Tee(CadPoint a, CadPoint b, MepSection main, CadPoint up,
        CadPoint branch, MepSection branchSection, int lean = 0,
        MepTeeType kind = MepTeeType.Square, double? reach = null)
    {
        var t = CadVector.Normalize(b - a);
        var (u, v) = Frame(t, up);
        var node = (a + b) * .5;
        var skew = kind == MepTeeType.Angled || (kind == MepTeeType.Square && lean != 0);
        // The lean sign tips the branch along or against the run. With lean 0 an Angled tee uses
        // the bare normalised branch.
        var leans = skew ? CadVector.Normalize(branch + t * Math.Sign(lean)) : branch;
        // The stub starts on the main's wall in the branch direction.
        var rise = HalfExtent(main, u, v, branch);
        var duct = node + branch * rise;
        // A branch nearly parallel to v takes the run axis as its frame reference, so Frame never
        // gets a parallel up.
        var aid = Math.Abs(CadVector.Dot(leans, v)) > .9 ? t : v;
        var (branchU, branchV) = Frame(leans, aid);

        var mainStations = new List<Station> { new(a, t, u, v, main), new(b, t, u, v, main) };
        // Stub length past the main's wall; a reach fixes the open end of a straight branch.
        var outlet = skew ? branchSection.Largest * .75 + MitreCheek : MitreCheek;
        if (reach is { } along && !skew)
            outlet = Math.Max(along - HalfExtent(main, u, v, branch), 10);
        var (branchStations, mouth) = BranchStations(duct, leans, branchU, branchV,
            branchSection, skew ? MepTeeType.Angled : kind, t, lean, outlet);
        branch = leans;

        var definition = new CadNativeDefinition();
        definition.Parts.Add(Body(Mesh(mainStations, caps: false)));
        definition.Parts.Add(Body(Mesh(branchStations, caps: false)));

        var connectors = new List<MepConnector>
        {
            MepConnector.Of(a, -t, main, v),
            MepConnector.Of(b, t, main, v),
            MepConnector.Of(mouth, branch, branchSection, branchV)
        };
        return new Shape(definition, connectors) { Runs = [RunOf(mainStations), RunOf(branchStations)] };
    }

    /// <summary>
    /// Adds a branch stub to an existing tee shape, keeping its solid, connectors and runs and
    /// appending the branch's own.
    /// </summary>
    public static Shape WithBranch(Shape tee, CadPoint a, CadPoint b, MepSection main, CadPoint up,
        CadPoint branch, MepSection branchSection, MepTeeType kind = MepTeeType.Square, double? reach = null)
    {
        var t = CadVector.Normalize(b - a);
        var (u, v) = Frame(t, up);
        // Extra branches are always straight. Angled and shoe kinds drop to square, but conical is
        // kept.
        if (kind is MepTeeType.Angled or MepTeeType.Shoe) kind = MepTeeType.Square;

        var duct = (a + b) * .5 + branch * HalfExtent(main, u, v, branch);
        var aid = Math.Abs(CadVector.Dot(branch, v)) > .9 ? t : v;
        var (branchU, branchV) = Frame(branch, aid);
        // A reach here follows the same minimum-10 rule as in Tee.
        var outlet = reach is { } along ? Math.Max(along - HalfExtent(main, u, v, branch), 10) : MitreCheek;
        var (branchStations, mouth) = BranchStations(duct, branch, branchU, branchV,
            branchSection, kind, t, 0, outlet);
        tee.Definition.Parts.Add(Body(Mesh(branchStations, false)));
        var connectors = new List<MepConnector>(tee.Connectors.Count + 1);
        connectors.AddRange(tee.Connectors);
        connectors.Add(MepConnector.Of(mouth, branch, branchSection, branchV));
        var runs = new List<Run>(tee.Runs.Count + 1);
        runs.AddRange(tee.Runs);
        runs.Add(RunOf(branchStations));
        return new Shape(tee.Definition, connectors) { Runs = runs };
    }

    /// <summary>
    /// Adds a square flange collar at each connector of a rectangular section: <paramref name="width"/>
    /// widens the collar on every side and <paramref name="height"/> is its depth along the duct.
    /// </summary>
    public static void AddFlanges(CadNativeDefinition definition,
        IReadOnlyList<MepConnector> connectors, MepSection section, double width, double height)
    {
        if (!section.Rectangular || width <= 0 || height <= 0) return;
        // The collar is widened by width on every side. A 400×200 duct with width 30 gets a
        // 460×260 collar.
        var collar = MepSection.Rect(section.Width + 2 * width, section.Height + 2 * width);
        foreach (var end in connectors)
        {
            var away = -end.Direction;
            var (t, u) = Frame(away, end.Up == default ? DefaultUp(away) : end.Up);
            var stations = new List<Station> { new(end.Point, away, t, u, collar),
                new(end.Point + away * height, away, t, u, collar) };
            definition.Parts.Add(Body(Mesh(stations, caps: true)));
        }
    }

    /// <summary>A plenum plate: a box fed by <paramref name="inlet"/> with a row of outlet stubs on its far face.</summary>
    public static Shape Plate(CadPoint at, CadPoint facing, CadPoint up,
        MepSection inlet, int count, MepSection outlet)
        => PlateShape(at, facing, up, inlet, count, outlet);

    /// <summary>
    /// A distribution box: a rectangular body fed at <paramref name="at"/>, with <c>outlets[0]</c>
    /// stubs on its end face, <c>outlets[1]</c> and <c>outlets[2]</c> on its sides and the optional
    /// <c>outlets[3]</c> and <c>outlets[4]</c> on its top and bottom.
    /// </summary>
    public static Shape DistributionBox(CadPoint at, CadPoint facing, CadPoint up,
        MepSection inlet, double length, double width, double height, IReadOnlyList<int> outlets, MepSection outlet)
    {
        facing = CadVector.Normalize(facing);
        var (t, u) = Frame(facing, up);
        var across = CadVector.Normalize(CadVector.Cross(u, facing));
        var definition = new CadNativeDefinition();
        var body = MepSection.Rect(width, height);
        definition.Parts.Add(Body(Mesh([new Station(at, facing, t, u, body), new Station(at + facing * length, facing, t, u, body)], caps: true)));
        var connectors = new List<MepConnector> { MepConnector.Of(at, -facing, inlet, u) };
        void Stubs(int count, CadPoint centre, CadPoint along, double span, CadPoint outward, double reach)
        {
            for (var k = 1; k <= count; k++)
            {
                // Stubs are spaced evenly, at span·k/(count+1) from one edge. Three stubs on 600
                // sit at −150, 0 and 150.
                var onto = centre + along * (span * k / (count + 1) - span / 2) + outward * reach;
                var (otherT, otherU) = Frame(outward, Math.Abs(CadVector.Dot(outward, u)) > .9 ? facing : u);
                definition.Parts.Add(Body(Mesh([new Station(onto, outward, otherT, otherU, outlet),
                    new Station(onto + outward * MitreCheek, outward, otherT, otherU, outlet)], caps: false)));
                connectors.Add(MepConnector.Of(onto + outward * MitreCheek, outward, outlet, otherU));
            }
        }
        var mid = at + facing * (length / 2);
        Stubs(outlets[0], at + facing * length, across, width, facing, 0);
        Stubs(outlets[1], mid, facing, length, across, width / 2); Stubs(outlets[2], mid, facing, length, across * -1, width / 2);
        // Top and bottom counts are optional. Lists shorter than five give those faces no stubs,
        // but the list needs at least three entries.
        Stubs(outlets.Count > 3 ? outlets[3] : 0, mid, facing, length, u, height / 2);
        Stubs(outlets.Count > 4 ? outlets[4] : 0, mid, facing, length, u * -1, height / 2);
        return new Shape(definition, connectors);
    }

    /// <summary>
    /// A node marker: a short hub at <paramref name="at"/> with a stub tapering away along
    /// <paramref name="facing"/>, and a single connector facing back.
    /// </summary>
    public static Shape Node(CadPoint at, CadPoint facing, CadPoint up, MepSection section)
    {
        var (u, v) = Frame(facing, up);
        var hub = section.Rectangular
            ? MepSection.Rect(section.Width + 60, section.Height + 60)
            : MepSection.Round(section.Diameter + 60);
        // The 1 mm round end makes the stub taper almost to a point.
        var port = MepSection.Round(1);
        var stub = Math.Max(section.Largest * .5, RungDepth * 4);
        var definition = new CadNativeDefinition();
        definition.Parts.Add(Body(Mesh([new(at, facing, u, v, hub),
            new(at + facing * RungDepth, facing, u, v, hub)], caps: true)));
        definition.Parts.Add(Body(Mesh([new(at + facing * RungDepth, facing, u, v, section),
            new(at + facing * (RungDepth + stub), facing, u, v, port)], caps: false)));
        return new Shape(definition, [MepConnector.Of(at, -facing, section, v)]);
    }

    private static Shape PlateShape(CadPoint at, CadPoint facing, CadPoint up,
        MepSection inlet, int count, MepSection outlet)
    {
        var (t, u) = Frame(facing, up);
        var across = outlet.Largest + 60;
        // The plate is at least as wide as the inlet, and 60 wider than the row of stubs, each
        // taking the outlet size plus 60.
        var width = Math.Max(inlet.Rectangular ? inlet.Width : inlet.Diameter, count * across + 60);
        var body = Math.Max(inlet.Rectangular ? inlet.Height : inlet.Diameter, outlet.Largest) + OutletCollar;
        var section = MepSection.Rect(width, body);
        var far = at + facing * 150;
        var definition = new CadNativeDefinition();
        definition.Parts.Add(Body(Mesh([new Station(at, facing, t, u, section),
            new Station(far, facing, t, u, section)], caps: true)));
        var connectors = new List<MepConnector> { MepConnector.Of(at, -facing, inlet, u) };
        var stubs = new List<Run>();
        for (var k = 0; k < count; k++)
        {
            // Stubs are centred on the plate axis. For count 2 the offsets are ±0.5·across.
            var onto = far + t * ((k - (count - 1) / 2.0) * across);
            var pair = new List<Station> { new(onto, facing, t, u, outlet),
                new(onto + facing * MitreCheek, facing, t, u, outlet) };
            definition.Parts.Add(Body(Mesh(pair, false)));
            stubs.Add(RunOf(pair));
            connectors.Add(MepConnector.Of(onto + facing * MitreCheek, facing, outlet, u));
        }
        return new Shape(definition, connectors) { Runs = stubs };
    }

    /// <summary>A cover plate laid along a duct on <paramref name="side"/>, with a marker line across its face.</summary>
    public static Shape Cover(CadPoint at, CadPoint axis, CadPoint side, MepSection duct, CadPoint up,
        double length, double width)
    {
        axis = CadVector.Normalize(axis);
        side = CadVector.Normalize(side);
        var (t, u) = Frame(axis, up);
        var (across, v) = Frame(axis, side);
        // The plate is 25 thick and centred 12.5 off the duct surface. The marker line at 22.5
        // sits 2.5 below its outer face.
        var centre = at + side * (HalfExtent(duct, t, u, side) + 12.5);
        var section = MepSection.Rect(width, 25);
        var definition = Build(
            [new Station(centre - axis * (length / 2), axis, across, v, section),
             new Station(centre + axis * (length / 2), axis, across, v, section)], caps: true);
        var major = centre + side * 22.5;
        definition.Parts.Add(Part(Line(major - across * (width * .3), major + across * (width * .3))));
        return new Shape(definition, []);
    }

    /// <summary>A tray support: a cross member below the route and two rods up to <paramref name="ceiling"/>.</summary>
    public static Shape TraySupport(CadPoint at, CadPoint axis, CadPoint up, MepSection route, double ceiling)
    {
        axis = CadVector.Normalize(axis);
        var (across, lift) = Frame(axis, up);
        var halfWidth = (route.Rectangular ? route.Width : route.Diameter) / 2;
        var halfHeight = (route.Rectangular ? route.Height : route.Diameter) / 2;
        var centre = at - lift * (halfHeight + 2.5);
        var support = MepSection.Rect(40, 5);
        var definition = Build(
            [new Station(centre - across * (halfWidth + 40), across, axis, lift, support),
             new Station(centre + across * (halfWidth + 40), across, axis, lift, support)], caps: true);
        var rod = MepSection.Round(10);
        // Rods always reach at least the cap's margin above the duct top, even when the ceiling is
        // lower.
        var top = Math.Max(ceiling, at.Z + halfHeight + MitreCheek);
        foreach (var side in new[] { -1, 1 })
        {
            var wall = centre + across * (side * (halfWidth + 20));
            var rodStations = new List<Station>
            {
                new(wall, CadVector.UnitZ, CadVector.UnitX, CadVector.UnitY, rod),
                new(wall with { Z = top }, CadVector.UnitZ, CadVector.UnitX, CadVector.UnitY, rod),
            };
            definition.Parts.AddRange(Build(rodStations, caps: true).Parts);
        }
        return new Shape(definition, []);
    }

    /// <summary>The default cover length and width for a duct, rounded to 10 mm.</summary>
    public static (double Length, double Width) CoverSize(MepSection duct) =>
        (Math.Clamp(Math.Round(duct.Largest * .8 / 10) * 10, 150, 500),
         Math.Clamp(Math.Round(Math.Min(duct.Largest, duct.Rectangular ? Math.Min(duct.Width, duct.Height) : duct.Diameter) * .6 / 10) * 10,
             OutletCollar, RungPitch));

    /// <summary>A closed end cap on a duct end, pointing along <paramref name="outward"/>.</summary>
    public static Shape Cap(CadPoint at, CadPoint outward, MepSection section, CadPoint up)
    {
        var along = CadVector.Normalize(outward);
        var (u, v) = Frame(along, up);
        // Cap depth is a quarter of the largest size, clamped to between 15 and 40.
        var depth = Math.Clamp(section.Largest * InnerRadiusFactor, RungDepth, 40);
        var stations = new List<Station> { new(at, along, u, v, section), new(at + along * depth, along, u, v, section) };
        var definition = Build(stations, caps: true);
        return new Shape(definition, [MepConnector.Of(at, -along, section, v)]) { Runs = [RunOf(stations)] };
    }

    /// <summary>The length of a tee on the run: a real product's length where one applies, otherwise the branch size plus 200 mm.</summary>
    public static double TeeLength(MepSection branch, MepSection? main = null)
    {
        // Products are skipped when outlets are on, because the tee body is then only the run and
        // the branch becomes a separate outlet.
        if (main is { } host && !Outlets && _real?.TeeFor(host, branch) is { } product)
            return product.Length;
        return branch.Largest + 200;
    }

    /// <summary>A separate branch outlet leaving a main at <paramref name="host"/>.</summary>
    public static Shape Outlet(CadPoint host, CadPoint axis, MepSection main, CadPoint up,
        CadPoint branch, MepSection branchSection, int lean = 0, MepTeeType kind = MepTeeType.Square)
    {
        var (u, v) = Frame(axis, up);
        var skew = kind == MepTeeType.Angled || (kind == MepTeeType.Square && lean != 0);
        if (skew)
            kind = MepTeeType.Angled;
        var stub = skew ? CadVector.Normalize(branch + axis * Math.Sign(lean)) : branch;
        var wall = HalfExtent(main, u, v, branch);
        // The mouth is the wall distance measured along the tilted stub, plus the collar and any
        // flare.
        var mouth = host + stub * (wall / CadVector.Dot(stub, branch)) + stub * (OutletCollar + BranchFlare(kind, branchSection));
        return OutletFromMouth(host, mouth, stub, branchSection,
            Math.Abs(CadVector.Dot(stub, v)) > .9 ? axis : v, kind, axis, lean);
    }

    /// <summary>A branch outlet whose open end is at <paramref name="mouth"/>, connected back to <paramref name="host"/>.</summary>
    public static Shape OutletFromMouth(CadPoint host, CadPoint mouth, CadPoint stub, MepSection branchSection,
        CadPoint up, MepTeeType kind, CadPoint axis, int lean)
    {
        // The foot is found by backing off the same collar and flare that Outlet added, so the two
        // round-trip.
        var foot = mouth - stub * (OutletCollar + BranchFlare(kind, branchSection));
        var (u, v) = Frame(stub, up);
        var (stations, end) = BranchStations(foot, stub, u, v, branchSection, kind, axis, lean, OutletCollar);
        var definition = Build(stations, caps: false);
        var connectors = new List<MepConnector>
        {
            MepConnector.Of(host, -stub, branchSection, v),
            MepConnector.Of(end, stub, branchSection, v),
        };
        return new Shape(definition, connectors) { Runs = [RunOf(stations)] };
    }

    /// <summary>How far a shoe or conical branch flares out at its root; zero for other kinds.</summary>
    public static double BranchFlare(MepTeeType kind, MepSection branch) =>
        kind is MepTeeType.Shoe or MepTeeType.Conical ? branch.Largest * .5 : 0;

    private static (List<Station> Stations, CadPoint Mouth) BranchStations(CadPoint foot, CadPoint stub,
        CadPoint u, CadPoint v, MepSection section, MepTeeType kind, CadPoint axis, int lean, double beyond)
    {
        var flare = BranchFlare(kind, section);
        if (flare <= 0)
        {
            var end = foot + stub * beyond;
            return (new List<Station> { new(foot, stub, u, v, section), new(end, stub, u, v, section) }, end);
        }
        var width = section.Rectangular ? section.Width : section.Diameter;
        var height = section.Rectangular ? section.Height : section.Diameter;
        var root = foot;
        MepSection rootSection;
        if (kind == MepTeeType.Conical)
        {
            rootSection = section.Rectangular ? MepSection.Rect(width + flare, height + flare) : MepSection.Round(section.Diameter + flare);
        }
        else
        {
            // A shoe widens only on the side facing the run, and its root is shifted upstream or
            // downstream by the lean.
            rootSection = Math.Abs(CadVector.Dot(u, axis)) >= Math.Abs(CadVector.Dot(v, axis))
                ? MepSection.Rect(width + flare, height)
                : MepSection.Rect(width, height + flare);
            var along = CadVector.Normalize(axis - stub * CadVector.Dot(axis, stub));
            root = foot - along * ((lean < 0 ? -1 : 1) * flare / 2);
        }
        var neck = foot + stub * flare;
        var mouth = neck + stub * beyond;
        var stations = new List<Station>
        {
            new(root, stub, u, v, rootSection),
            new(neck, stub, u, v, section),
            new(mouth, stub, u, v, section),
        };
        return (stations, mouth);
    }

    /// <summary>The stored subtype text for a tee kind and lean.</summary>
    public static string TeeSubtype(MepTeeType kind, int lean) => kind switch
    {
        MepTeeType.Square => "",
        MepTeeType.Shoe => lean < 0 ? "Shoe-" : "Shoe+",
        _ => kind.ToString(),
    };

    /// <summary>Parses a stored tee subtype back into its kind and lean.</summary>
    public static MepTeeType TeeKindOf(string subtype, out int lean)
    {
        lean = 0;
        if (subtype.StartsWith("Shoe", StringComparison.OrdinalIgnoreCase))
        {
            // Anything starting with "Shoe" parses as a shoe. Only a trailing '-' gives lean −1,
            // and any other ending gives +1.
            lean = subtype.EndsWith('-') ? -1 : 1;
            return MepTeeType.Shoe;
        }
        // Unknown or empty text becomes Square, the reverse of TeeSubtype writing "" for Square.
        return Enum.TryParse<MepTeeType>(subtype, true, out var kind) ? kind : MepTeeType.Square;
    }

    /// <summary>An air terminal: a neck from <paramref name="point"/> ending in a wider face plate.</summary>
    public static Shape Terminal(CadPoint point, CadPoint facing, MepSection section, CadPoint up,
        double faceSize = 0, double depth = 0, CadPoint faceUp = default, MepSymbol? symbol = null)
    {
        // Depth over 20 includes the 20 plate. Otherwise the neck defaults to 60.
        var neckLength = depth > 20 ? depth - 20 : 60;
        var (u, v) = Frame(facing, up);
        var (faceU, faceV) = faceUp == default ? (u, v) : Frame(facing, faceUp);
        var neck = point + facing * neckLength;
        var face = neck + facing * 20;
        // The plate margin is the face size's excess over the duct, or 80 when the face size is
        // absent or not larger.
        var margin = faceSize > section.Largest ? faceSize - section.Largest : 80;
        var plate = section.Rectangular
            ? MepSection.Rect(section.Width + margin, section.Height + margin)
            : MepSection.Round(section.Diameter + margin);
        var neckStations = new List<Station> { new(point, facing, u, v, section), new(neck, facing, u, v, section) };
        var plateStations = new List<Station> { new(neck, facing, faceU, faceV, plate), new(face, facing, faceU, faceV, plate) };
        var definition = new CadNativeDefinition();
        definition.Parts.Add(Body(Mesh(neckStations, false)));
        definition.Parts.Add(Body(Mesh(plateStations, true)));
        // Symbols are drawn only on terminals facing nearly straight up or down.
        if (symbol is not null && Math.Abs(facing.Z) > .9)
            definition.Parts.AddRange(MepSymbols.Draw(symbol, face, faceU, faceV,
                (plate.Rectangular ? plate.Width : plate.Diameter) / 2,
                (plate.Rectangular ? plate.Height : plate.Diameter) / 2));
        return new Shape(definition, [MepConnector.Of(point, -facing, section, v)]);
    }

    /// <summary>Round convenience wrapper for <see cref="Terminal(CadPoint, CadPoint, MepSection, CadPoint, double, double, CadPoint, MepSymbol)"/>.</summary>
    public static Shape Terminal(CadPoint point, CadPoint facing, double diameter) =>
        Terminal(point, facing, MepSection.Round(diameter), DefaultUp(facing), 0, 0, default, null);

    /// <summary>
    /// A radiator standing in front of <paramref name="point"/>, with its flow connection at
    /// <paramref name="point"/> and its return at the far end on <paramref name="returnSystem"/>.
    /// </summary>
    public static Shape Radiator(CadPoint point, CadPoint facing, MepSection pipe, double length, double height,
        double depth, string returnSystem)
    {
        // The radiator always stands upright; only the plan part of facing is used.
        var front = CadVector.Normalize(new CadPoint(facing.X, facing.Y, 0));
        var side = PlanSide(front) ?? CadVector.UnitY;
        var centre = point + front * (RungWidth + depth / 2) + CadVector.UnitZ * (height / 2);
        var body = MepSection.Rect(depth, height);
        var (u, v) = Frame(side, CadVector.UnitZ);
        var definition = Build([new Station(centre, side, u, v, body), new Station(centre + side * length, side, u, v, body)], caps: true);
        var far = point + side * length;
        definition.Parts.Add(Part(Line(point, point + front * RungWidth)));
        definition.Parts.Add(Part(Line(far, far + front * RungWidth)));
        // Radiator connectors pass no up vector.
        var returnConnector = MepConnector.Of(far, -front, pipe, default);
        returnConnector.System = returnSystem;
        return new Shape(definition, [MepConnector.Of(point, -front, pipe, default), returnConnector]);
    }

    /// <summary>
    /// A box of equipment centred over <paramref name="origin"/>, with a short stub and connector for
    /// each connection given in the box's local axes.
    /// </summary>
    public static Shape Equipment(CadPoint origin, CadPoint axis, double length, double width, double height,
        IReadOnlyList<(CadPoint Position, CadPoint Direction, MepSection Section, string System)> connections)
    {
        var x = CadVector.Normalize(new CadPoint(axis.X, axis.Y, 0));
        // y is x turned 90° in plan, so the local axes form a right-handed set with Z up.
        var y = new CadPoint(-x.Y, x.X, 0);
        var z = CadVector.UnitZ;
        var middle = origin + z * (height / 2);
        CadPoint World(CadPoint local) => middle + x * local.X + y * local.Y + z * local.Z;
        CadPoint Direction(CadPoint local) => CadVector.Normalize(x * local.X + y * local.Y + z * local.Z);

        var (u, v) = Frame(x, z);
        var body = MepSection.Rect(width, height);
        var definition = Build([new Station(middle - x * (length / 2), x, u, v, body),
            new Station(middle + x * (length / 2), x, u, v, body)], caps: true);
        var connectors = new List<MepConnector>();
        foreach (var (position, direction, section, system) in connections)
        {
            var outward = Direction(direction);
            var foot = World(position);
            var end = foot + outward * OutletCollar;
            var (stubU, stubV) = Frame(outward, Math.Abs(outward.Z) > .9 ? x : z);
            var stub = new List<Station> { new(foot, outward, stubU, stubV, section), new(end, outward, stubU, stubV, section) };
            definition.Parts.Add(Body(Mesh(stub, false)));
            var connector = MepConnector.Of(end, outward, section, stubV);
            connector.System = system;
            connectors.Add(connector);
        }
        return new Shape(definition, connectors);
    }

    /// <summary>The default length of an inline component by subtype.</summary>
    public static double ComponentLength(string subtype) => subtype.ToUpperInvariant() switch
    {
        "SILENCER" => 900,
        "FIREDAMPER" => 300,
        "FILTER" => 400,
        _ => 200,
    };

    /// <summary>
    /// An inline component between <paramref name="a"/> and <paramref name="b"/>: a casing larger than
    /// the duct, with the subtype's symbol drawn on it in plan.
    /// </summary>
    public static Shape Component(CadPoint a, CadPoint b, MepSection section, CadPoint up, string subtype,
        MepSymbol? symbol = null)
    {
        // An explicit symbol wins. Otherwise the subtype group's default is used, or none.
        symbol ??= MepSymbols.GroupOfSubtype(subtype) is { } group ? MepSymbols.Default(group, "GEN") : null;
        var along = CadVector.Normalize(b - a);
        var (u, v) = Frame(along, up);
        double margin = subtype.Equals("Silencer", StringComparison.OrdinalIgnoreCase) ? 200 : 40;
        var casing = section.Rectangular
            ? MepSection.Rect(section.Width + margin, section.Height + margin)
            : MepSection.Round(section.Diameter + margin);
        var stations = new List<Station> { new(a, along, u, v, casing), new(b, along, u, v, casing) };
        var definition = new CadNativeDefinition();
        // Symbols are drawn only in plan. A vertical component has no plan side and gets no
        // symbol.
        if (PlanSide(along) is { } side)
        {
            var half = HalfExtent(casing, u, v, side);
            if (symbol is not null)
                definition.Parts.AddRange(MepSymbols.Draw(symbol, (a + b) * .5, along, side, (b - a).Length3D / 2, half));
        }
        definition.Parts.Add(Body(Mesh(stations, false)));
        var connectors = new List<MepConnector>
        {
            MepConnector.Of(a, -along, section, v),
            MepConnector.Of(b, along, section, v),
        };
        return new Shape(definition, connectors)
        {
            Runs = [RunOf([new Station(a, along, u, v, section), new Station(b, along, u, v, section)])],
        };
    }

    private static CadNativeDefinition Build(List<Station> stations, bool caps) =>
        new() { Parts = { Body(Mesh(stations, caps)) } };

    private static CadPoint[] Ring(Station s)
    {
        var ring = new CadPoint[Sides];
        if (!s.Section.Rectangular)
        {
            var r = s.Section.Diameter / 2;
            for (var k = 0; k < Sides; k++)
            {
                var angle = 2 * Math.PI * k / Sides;
                ring[k] = s.Center + s.U * (r * Math.Cos(angle)) + s.V * (r * Math.Sin(angle));
            }
            return ring;
        }
        var halfWidth = s.Section.Width / 2;
        var halfHeight = s.Section.Height / 2;
        (double X, double Y)[] corners = [(halfWidth, -halfHeight), (halfWidth, halfHeight), (-halfWidth, halfHeight), (-halfWidth, -halfHeight)];
        const int perSide = Sides / 4;
        var index = 0;
        for (var c = 0; c < 4; c++)
        {
            var (x0, y0) = corners[c];
            var (x1, y1) = corners[(c + 1) % 4];
            for (var step = 0; step < perSide; step++)
            {
                var t = (double)step / perSide;
                ring[index++] = s.Center + s.U * (x0 + (x1 - x0) * t) + s.V * (y0 + (y1 - y0) * t);
            }
        }
        // Rotate so that the corners land on CornerIndices.
        var shifted = new CadPoint[Sides];
        // Ring points start at a corner; shifting by half a side puts each corner at index 3, 9,
        // 15 or 21 (perSide 6, shift 3), which CornerIndices depends on. Changing Sides breaks
        // this unless CornerIndices changes with it.
        for (var k = 0; k < Sides; k++)
            shifted[k] = ring[(k + perSide / 2) % Sides];
        return shifted;
    }

    private static double HalfExtent(MepSection section, CadPoint u, CadPoint v, CadPoint direction) =>
        !section.Rectangular
            ? section.Diameter / 2
            : Math.Abs(CadVector.Dot(direction, u)) * section.Width / 2 + Math.Abs(CadVector.Dot(direction, v)) * section.Height / 2;

    private static CadMeshData Mesh(IReadOnlyList<Station> stations, bool caps)
    {
        // Open trays and ladders replace the closed tube only when every station is rectangular
        // and there are no caps. Capped bodies such as flanges stay solid.
        if (!caps && OpenCarrier && stations.All(s => s.Section.Rectangular))
            return CarrierMesh(stations);

        static int Edge(int vertex, bool visible) => visible ? vertex : ~vertex;

        var mesh = new CadMeshData { Kind = "POLYFACE" };
        foreach (var station in stations)
            mesh.Vertices.AddRange(Ring(station));
        // One rectangular station makes the whole sweep use the corner set, so a round-to-rect
        // reducer shows the four corner lines.
        var hard = stations.Any(s => s.Section.Rectangular) ? CornerIndices : QuarterIndices;
        for (var i = 0; i + 1 < stations.Count; i++)
        {
            for (var k = 0; k < Sides; k++)
            {
                var a = i * Sides + k;
                var b = i * Sides + (k + 1) % Sides;
                // Each quad joins ring i to ring i+1. The first ring's edge shows only on the
                // first segment and the far edge only on the last, so inner station seams stay
                // hidden. Lengthwise edges show only at the hard indices.
                mesh.Faces.Add(new[] { Edge(a, i == 0), ~b, Edge(b + Sides, i + 2 == stations.Count), Edge(a + Sides, hard.Contains(k)) });
            }
        }
        if (caps)
        {
            foreach (var (index, first) in new[] { (0, true), (stations.Count - 1, false) })
            {
                var centre = mesh.Vertices.Count;
                mesh.Vertices.Add(stations[index].Center);
                for (var k = 0; k < Sides; k++)
                {
                    var a = index * Sides + k;
                    var b = index * Sides + (k + 1) % Sides;
                    // Cap fans run in opposite winding at the two ends so both faces point
                    // outward. Every edge is hidden so the cap shows only its rim.
                    mesh.Faces.Add(first ? new[] { ~centre, ~b, ~a } : new[] { ~centre, ~a, ~b });
                }
            }
        }
        return mesh;
    }

    private static CadMeshData CarrierMesh(IReadOnlyList<Station> stations)
    {
        var mesh = new CadMeshData { Kind = "POLYFACE" };
        if (_carrier == MepCarrier.Tray)
        {
            SweepProfile(mesh, stations, s =>
            {
                var w = s.Section.Width / 2;
                var h = s.Section.Height / 2;
                return [(-w, h), (-w, -h), (w, -h), (w, h), (w - CarrierWall, h), (w - CarrierWall, -h + CarrierWall),
                    (-w + CarrierWall, -h + CarrierWall), (-w + CarrierWall, h)];
            }, closeEnds: false);
            return mesh;
        }

        // A ladder: two side rails with rungs at a fixed pitch.
        SweepProfile(mesh, stations, s =>
        {
            var w = s.Section.Width / 2;
            var h = s.Section.Height / 2;
            return [(-w, -h), (-w + CarrierWall, -h), (-w + CarrierWall, h), (-w, h)];
        }, closeEnds: false);
        SweepProfile(mesh, stations, s =>
        {
            var w = s.Section.Width / 2;
            var h = s.Section.Height / 2;
            return [(w - CarrierWall, -h), (w, -h), (w, h), (w - CarrierWall, h)];
        }, closeEnds: false);

        var total = 0.0;
        for (var i = 0; i + 1 < stations.Count; i++)
            total += (stations[i + 1].Center - stations[i].Center).Length3D;
        var covered = 0.0;
        var segment = 0;
        // Rungs start half a pitch in and stop a rung depth short of the end. A run shorter than
        // RungPitch / 2 + RungDepth gets no rungs. With 300 pitch and 1000 mm total, rungs fall at
        // 150, 450 and 750.
        for (var at = RungPitch / 2; at <= total - RungDepth; at += RungPitch)
        {
            // Walks forward to the segment that holds this rung position. The walk never goes past
            // the last segment, so a position beyond the summed length is placed by extrapolating
            // along the final segment.
            while (segment + 1 < stations.Count - 1
                   && covered + (stations[segment + 1].Center - stations[segment].Center).Length3D < at)
            {
                covered += (stations[segment + 1].Center - stations[segment].Center).Length3D;
                segment++;
            }
            var first = stations[segment];
            var next = stations[segment + 1];
            var length = (next.Center - first.Center).Length3D;
            // A zero-length segment has no direction, so the rung there is skipped rather than
            // dividing by zero.
            if (length < 1e-9)
                continue;
            var along = (next.Center - first.Center) * (1 / length);
            var centre = first.Center + along * (at - covered);
            var (u, v) = Frame(along, first.V);
            var rung = new List<Station>
            {
                new(centre - along * RungDepth, along, u, v, first.Section),
                new(centre + along * RungDepth, along, u, v, first.Section),
            };
            SweepProfile(mesh, rung, s =>
            {
                var w = s.Section.Width / 2 - CarrierWall;
                var h = s.Section.Height / 2;
                // The rung is inset by the rail wall on each side and sits on the rails' bottom
                // face, RungDepth high.
                return [(-w, -h), (w, -h), (w, -h + RungDepth), (-w, -h + RungDepth)];
            }, closeEnds: true);
        }
        return mesh;
    }

    private static void SweepProfile(CadMeshData mesh, IReadOnlyList<Station> stations,
        Func<Station, (double X, double Y)[]> profile, bool closeEnds)
    {
        static int Edge(int vertex, bool visible) => visible ? vertex : ~vertex;

        var start = mesh.Vertices.Count;
        var size = 0;
        foreach (var station in stations)
        {
            var points = profile(station);
            size = points.Length;
            foreach (var (x, y) in points)
                mesh.Vertices.Add(station.Center + station.U * x + station.V * y);
        }
        for (var i = 0; i + 1 < stations.Count; i++)
        {
            for (var k = 0; k < size; k++)
            {
                var a = start + i * size + k;
                var b = start + i * size + (k + 1) % size;
                // The face's far edge (a + size) is always drawn, unlike Mesh, so every profile
                // vertex shows a lengthwise line.
                mesh.Faces.Add(new[] { Edge(a, i == 0), ~b, Edge(b + size, i + 2 == stations.Count), a + size });
            }
        }
        if (!closeEnds)
            return;
        var lastRing = start + (stations.Count - 1) * size;
        // The start ring is listed in reverse so the two end faces point opposite ways.
        mesh.Faces.Add(Enumerable.Range(0, size).Reverse().Select(k => ~(start + k)).ToArray());
        mesh.Faces.Add(Enumerable.Range(0, size).Select(k => ~(lastRing + k)).ToArray());
    }

    /// <summary>The horizontal unit vector to the left of <paramref name="along"/>; null for a vertical direction.</summary>
    public static CadPoint? PlanSideOf(CadPoint along) => PlanSide(along);

    private static CadPoint? PlanSide(CadPoint along)
    {
        // Rotating 90° counter-clockwise in plan gives the left side. A near-vertical direction
        // has no side.
        var side = new CadPoint(-along.Y, along.X, 0);
        var length = side.Length3D;
        return length < 1e-6 ? null : side * (1 / length);
    }

    private static MitaNia.Core.CadEntity Line(CadPoint a, CadPoint b) =>
        new()
        {
            Kind = EntityKind.Line,
            Points = [a, b]
        };

    private static CadEntity Part(CadEntity e)
    {
        e.Layer = "0";
        e.Color = "BYBLOCK";
        return e;
    }

    private static CadEntity Body(CadMeshData mesh) => Part(CadMeshes.ToEntity(mesh));

    // Ring indices whose lengthwise edges stay visible on round sections (the two sides).
    private static readonly HashSet<int> QuarterIndices = [0, 12];

    // Ring indices whose lengthwise edges stay visible on rectangular sections (the four corners).
    private static readonly HashSet<int> CornerIndices = [3, 9, 15, 21];

    /// <summary>A generated piece: its solid, its connectors and its centreline runs.</summary>
    public sealed record Shape(CadNativeDefinition Definition, List<MepConnector> Connectors)
    {
        public List<Run> Runs { get; init; } = new();
    }

    /// <summary>One point of a centreline run with its plan side, half width and width scale.</summary>
    public readonly record struct RunPoint(CadPoint Center, CadPoint Side, double Half, double Scale = 1);

    /// <summary>A centreline run; an arc centre marks a plan arc.</summary>
    public sealed record Run(List<RunPoint> Points, CadPoint? ArcCenter = null, bool CounterClockwise = true);

    private sealed class Scope(Action end) : IDisposable
    {
        /// <summary>
        /// Dispose runs the restore on each call, so a second Dispose restores the saved values
        /// again.
        /// </summary>
        public void Dispose() => end();
    }

    private readonly record struct Station(CadPoint Center, CadPoint T, CadPoint U, CadPoint V, MepSection Section);
}
