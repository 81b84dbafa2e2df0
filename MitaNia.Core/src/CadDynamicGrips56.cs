/*
 * Computes grips for a dynamic block reference and turns a grip drag back into parameter value
 * changes. Grips reads the source block's dynamic definition and current values. It skips
 * parameters hidden by the active visibility state. It then places each grip in block space,
 * shifted by the BasePoint parameter and the follow offset, and maps it to world through the
 * insert's matrix. Drag undoes that mapping to produce name/value pairs, which Preview evaluates
 * on a clone and Apply writes one by one. Values travel as invariant-culture round-trip strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MitaNia.Core;

/// <summary>Parameter-specific dynamic grip. The grip point is in world coordinates.</summary>
public readonly record struct CadDynamicGrip56(
    Guid ReferenceId,
    string Parameter,
    string Kind,
    CadPoint Position,
    CadPoint Origin,
    double Angle);

/// <summary>Kind-aware dynamic-block grip evaluation and drag write-back for reference inserts.</summary>
public static class CadDynamicGrips56
{
    /// <summary>
    /// Reads a stored value, returning the fallback when the key is missing, the text does not
    /// parse, or the result is NaN or infinite; for example, "abc" with fallback 4 gives 4.
    /// </summary>
    private static double D(IReadOnlyDictionary<string, string> values, string key, double fallback) => values.TryGetValue(key, out var text) &&
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) ? parsed : fallback;
    /// <summary>
    /// A zero-length parameter falls back to +X, so products with the direction stay finite.
    /// </summary>
    private static CadPoint Unit(CadBlockParameter p) => p.Length > 1e-12 ? (p.End - p.Base) * (1 / p.Length) : new CadPoint(1, 0, 0);
    public static List<CadDynamicGrip56> Grips(CadDocument document, CadEntity reference)
    {
        var grips = new List<CadDynamicGrip56>();
        if (CadDynamicBlocks.SourceBlock(document, reference) is not { Dynamic: { } @dynamic } block || reference.Native is not { } instance) return grips;
        var values = CadDynamicBlocks.EvaluationValues(document, reference);
        var world = instance.WorldMatrix;
        // The shift is zero when the definition has no BasePoint parameter.
        var shift = @dynamic.Parameters.FirstOrDefault(p => p.Type == "BasePoint") is { } baseParameter ? block.BasePoint - baseParameter.Base : default;
        var visibility = @dynamic.Parameters.FirstOrDefault(p => p.Type == "Visibility");
        // A non-empty state stored under the visibility parameter's name wins over the
        // definition's current state.
        var state = visibility is not null && values.TryGetValue(visibility.Name, out var selectedState) && selectedState.Length > 0 ? selectedState : @dynamic.CurrentState;
        // Hidden names compare case-insensitively, and an unknown state hides nothing.
        var hidden = @dynamic.States.FirstOrDefault(s => s.Name == state)?.HiddenElements.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        CadPoint W(CadPoint blockPoint) => world.Transform(blockPoint + shift);
        // Turns a block-space angle into a world angle by transforming its unit vector, so insert
        // rotation and mirroring are reflected.
        double A(double blockAngle) { var d = world.TransformVector(new CadPoint(Math.Cos(blockAngle), Math.Sin(blockAngle), 0)); return Math.Atan2(d.Y, d.X); }
        // A Flip grip sits between both ends, so it moves by the average of the base and end
        // follow offsets; other kinds use the base offset alone.
        CadPoint Offset(CadBlockParameter p) => p.Type == "Flip" ? (CadDynamicBlocks.Follow(@dynamic, values, p.Name, p.Base) - p.Base + CadDynamicBlocks.Follow(@dynamic, values, p.Name, p.End) - p.End) * .5 : CadDynamicBlocks.Follow(@dynamic, values, p.Name, p.Base) - p.Base;
        void Add(CadBlockParameter p, string kind, CadPoint at, double angle) { var off = Offset(p); grips.Add(new(reference.Id, p.Name, kind, W(at + off), W(p.Base + off), A(angle))); }
        foreach (var p in @dynamic.Parameters)
        {
            // Visibility, Lookup and Flip parameters get a grip even when their grip count is
            // zero.
            if (hidden.Contains(p.Name) || (p.Grips == 0 && p.Type is not ("Visibility" or "Lookup" or "Flip"))) continue;
            switch (p.Type)
            {
                // With base (0,0), direction +X, Start 2 and value 5, the main grip lands at
                // (7,0). A second grip at the start point faces the opposite way.
                case "Linear": { var unit = Unit(p); var offset = D(values, p.Name + ".Start", 0); Add(p, "Linear", p.Base + unit * (offset + D(values, p.Name, p.Length)), p.Direction); if (p.Grips >= 2) Add(p, "LinearBase", p.Base + unit * offset, p.Direction + Math.PI); break; }
                case "Polar": { var r = D(values, p.Name, p.Length); var angle = D(values, p.Name + ".Angle", p.Direction); Add(p, "Polar", p.Base + new CadPoint(r * Math.Cos(angle), r * Math.Sin(angle), 0), angle); break; }
                case "XY": Add(p, "XY", p.Base + new CadPoint(D(values, p.Name + ".X", p.End.X - p.Base.X), D(values, p.Name + ".Y", p.End.Y - p.Base.Y), 0), 0); break;
                case "Point": Add(p, "Point", p.Base + new CadPoint(D(values, p.Name + ".X", 0), D(values, p.Name + ".Y", 0), 0), 0); break;
                // The grip radius is the parameter length, or 1 when the length is zero.
                case "Rotation": { var r = p.Length > 1e-12 ? p.Length : 1; var a = D(values, p.Name, p.Angle); Add(p, "Rotation", p.Base + new CadPoint(r * Math.Cos(a), r * Math.Sin(a), 0), a); break; }
                case "Flip": Add(p, "Flip", (p.Base + p.End) * .5, p.Direction); break;
                case "Lookup": case "Visibility": Add(p, p.Type, p.Base, 0); break;
            }
        }
        return grips;
    }
    public static List<(string Parameter, string Value)> Drag(CadDocument document, CadEntity reference, CadDynamicGrip56 grip, CadPoint to)
    {
        var result = new List<(string, string)>();
        // The result is empty when the insert matrix cannot be inverted or the grip's parameter is
        // unknown.
        if (CadDynamicBlocks.SourceBlock(document, reference) is not { Dynamic: { } @dynamic } block || reference.Native is not { } instance || !instance.WorldMatrix.TryInvert(out var unworld) ||
            @dynamic.Parameter(grip.Parameter) is not { } p) return result;
        var baseParameter = @dynamic.Parameters.FirstOrDefault(x => x.Type == "BasePoint");
        var shift = baseParameter is null ? default : block.BasePoint - baseParameter.Base;
        // N applies the parameter's snapping, while Value writes the number unsnapped.
        string N(double value) => p.Snap(value).ToString("R", CultureInfo.InvariantCulture);
        string Value(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        var values = CadDynamicBlocks.EvaluationValues(document, reference);
        var offset = CadDynamicBlocks.Follow(@dynamic, values, p.Name, p.Base) - p.Base;
        // This mirrors W in Grips, taking the world point back to block space and removing the
        // BasePoint shift and follow offset.
        var blockTarget = unworld.Transform(to) - shift - offset;
        // Kinds without a case here (Flip, Lookup, Visibility) produce no changes.
        switch (grip.Kind)
        {
            // Projects the target onto the direction, measured from the start point, and clamps at
            // zero. With Start 2 and target (7,3) on a +X parameter, the value becomes 5.
            case "Linear": { var start = D(values, p.Name + ".Start", 0); result.Add((p.Name, N(Math.Max(0, CadVector.Dot(blockTarget - (p.Base + Unit(p) * start), Unit(p)))))); break; }
            // Keeps the far end fixed. With Start 2 and value 5, the end is 7; a target at x=3
            // gives distance 4 (after snapping) and Start 3.
            case "LinearBase": { var end = D(values, p.Name + ".Start", 0) + D(values, p.Name, p.Length); var start = p.Snap(Math.Max(0, end - CadVector.Dot(blockTarget - p.Base, Unit(p)))); result.Add((p.Name, start.ToString("R", CultureInfo.InvariantCulture))); result.Add((p.Name + ".Start", Value(end - start))); break; }
            // The radius is snapped, but the angle is stored unsnapped in radians.
            case "Polar": { var v = blockTarget - p.Base; result.Add((p.Name, N(Math.Sqrt(v.X * v.X + v.Y * v.Y)))); result.Add((p.Name + ".Angle", Value(Math.Atan2(v.Y, v.X)))); break; }
            case "XY": result.Add((p.Name + ".X", Value(blockTarget.X - p.Base.X))); result.Add((p.Name + ".Y", Value(blockTarget.Y - p.Base.Y))); break;
            case "Point": result.Add((p.Name + ".X", Value(blockTarget.X - p.Base.X))); result.Add((p.Name + ".Y", Value(blockTarget.Y - p.Base.Y))); break;
            case "Rotation": result.Add((p.Name, N(Math.Atan2(blockTarget.Y - p.Base.Y, blockTarget.X - p.Base.X)))); break;
        }
        return result;
    }
    public static CadEntity? Preview(CadDocument document, CadEntity reference, IReadOnlyList<(string Parameter, string Value)> changes)
    {
        if (CadDynamicBlocks.SourceBlock(document, reference) is not { Dynamic: { } @dynamic } block || reference.Native is null) return null;
        var values = CadDynamicBlocks.EvaluationValues(document, reference);
        // Changes override the evaluated values, and a later duplicate key wins.
        foreach (var (parameter, value) in changes) values[parameter] = value;
        var evaluated = CadDynamicBlocks.Evaluate(block, @dynamic, values, out _);
        var clone = Geometry.Clone(reference);
        // The clone keeps the original Id so the preview stands in for the same reference.
        clone.Id = reference.Id;
        // Only the clone receives the evaluated parts; the document and the original reference are
        // not modified.
        clone.Native!.Definition = new CadNativeDefinition { Name = "*PREVIEW", Parts = evaluated };
        return clone;
    }
    public static bool Apply(CadDocument document, CadEntity reference, IReadOnlyList<(string Parameter, string Value)> changes, out string reason)
    {
        reason = "";
        foreach (var (parameter, value) in changes)
            if (!CadDynamicBlocks.SetProperty(document, reference, parameter, value, out reason)) return false;
        // An empty change list reports false with an empty reason.
        return changes.Count > 0;
    }
}

/// <summary>Explicit attribute write intent.</summary>
public sealed record CadAttributeEdit56(string Tag, string Value, double? Height = null, double? Rotation = null,
    string? TextStyle = null, string? Layer = null, string? Color = null);
