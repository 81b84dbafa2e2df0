using System.Globalization;
using System.Security.Cryptography;
using MitaNia.Core;
using MitaNia.IO;

namespace VectorMEP;

public readonly record struct MepEnd(
    CadEntity Owner,
    MepPart Part,
    int Index,
    CadPoint Point,
    CadPoint Direction, // normalized outward vector
    double Diameter,
    double Width = 0,
    double Height = 0,
    CadPoint Up = default, // actual world-space rectangular Y axis
    string ConnectorSystem = "")
{
    /// <summary>
    /// A connector's own system overrides the part's; an empty string means it inherits.
    /// </summary>
    public string System => ConnectorSystem.Length > 0 ? ConnectorSystem : Part.System;
    public bool Rectangular => Width > 0 && Height > 0;
    public MepSection Section => Rectangular ? MepSection.Rect(Width, Height) : MepSection.Round(Diameter);
}


/// <summary>Typed MEP data: XData records: application VECTORMEP, format VM6.</summary>
public sealed class MepPart
{
    public const string App = "VECTORMEP";
    public const string Format = "VM6";
    public string System { get; set; } = "SA";
    public MepPartKind Kind { get; set; }
    public double Diameter { get; set; }
    public string Series { get; set; } = "";
    public string Insulation { get; set; } = "";
    public string Name { get; set; } = "";
    public string Subtype { get; set; } = "";
    public double Width { get; set; } // rectangular duct width; Width > 0 && Height > 0 marks a true rectangular duct
    public double Height { get; set; }
    public double Flow { get; set; }
    public double FlowMin { get; set; } // branch "lo"; 0 = same as Flow
    public double FlowBoost { get; set; } // branch "hi" (booster schedule); 0 = same as Flow
    /// <summary>
    /// A zero FlowMin or FlowBoost falls back to Flow, so zero cannot stand for a real minimum or
    /// boost of zero.
    /// </summary>
    public double MinimumFlow => FlowMin > 0 ? FlowMin : Flow;
    public double BoostFlow => FlowBoost > 0 ? FlowBoost : Flow;
    public bool Locked { get; set; }
    public string Status { get; set; } = "";
    public string InstallationCode { get; set; } = "";
    public string Classification { get; set; } = "";
    public List<MepConnector> Connectors { get; set; } = [];

    /// <summary>This run's duct as a <see cref="MepSection"/> (round, or a true rectangular duct when <see cref="Width"/> and <see cref="Height"/> are both set) - the unit two endpoints are compared in.</summary>
    public MepSection Section => Width > 0 && Height > 0
        ? MepSection.Rect(Width, Height)
        : MepSection.Round(Diameter);

    /// <summary>A new part of this one's technology and sizing but a different kind, e.g. to derive a duct and a duct fitting from one selected piece.</summary>
    public MepPart Like(MepPartKind kind) => new()
    {
        Kind = kind, System = System, Diameter = Diameter,
        Series = Series, Insulation = Insulation,
        Width = Width, Height = Height, Locked = Locked, Status = Status,
        InstallationCode = InstallationCode, Classification = Classification
    };

    /// <summary>A new duct of this one's technology and sizing, for part placement from such a piece; it keeps <see cref="Subtype"/> when this piece is a duct, a fitting or a reduction.</summary>
    public MepPart Piece()
    {
        var piece = Like(MepPartKind.Duct);
        // Other kinds lose their subtype, since it describes a different kind of piece and would
        // not apply to a duct.
        piece.Subtype = Kind is MepPartKind.Duct or MepPartKind.Fitting or MepPartKind.Reduction
            ? Subtype : "";
        return piece;
    }

    /// <summary>Keeps this part's <see cref="Diameter"/> in step with a <see cref="Section"/> change, which would otherwise only replace <see cref="Width"/>/<see cref="Height"/> and leave a stale <see cref="Diameter"/>.</summary>
    public MepPart WithSection(MepSection section)
    {
        // Diameter takes the section's equivalent value, so a rectangular duct still has a round
        // size to compare against round ends.
        Diameter = section.Equivalent;
        Width = section.Width;
        Height = section.Height;
        return this;
    }

    public List<(int Code, string Value)> ToXData()
    {
        // The record order is the read order: leading fields first, then FlowMin and FlowBoost,
        // then the connector count, then seven records per connector in the order below; adding a
        // field anywhere but its agreed place shifts every later value.
        var x = new List<(int, string)>
        {
            (1000, Format), (1000, Kind.ToString().ToUpperInvariant()), (1000, System),
            (1040, Real(Diameter)), (1000, Series), (1000, Insulation), (1000, Name),
            (1000, Subtype), (1040, Real(Width)), (1040, Real(Height)), (1040, Real(Flow)), (1070, Locked ? "1" : "0"),
            (1000, Status), (1000, InstallationCode), (1000, Classification),
            (1040, Real(FlowMin)), (1040, Real(FlowBoost)),
            (1070, Connectors.Count.ToString(CultureInfo.InvariantCulture))
        };
        foreach (var connector in Connectors)
        {
            x.Add((1010, Point(connector.Point)));
            x.Add((1010, Point(connector.Direction)));
            x.Add((1040, Real(connector.Diameter)));
            x.Add((1040, Real(connector.Width)));
            x.Add((1040, Real(connector.Height)));
            x.Add((1010, Point(connector.Up)));
            x.Add((1000, connector.System));
        }
        return x;
    }

    /// <summary>The part stored on an entity by <see cref="ToXData"/>, or null when it carries none of this format.</summary>
    public static MepPart? Read(CadDocument document, CadEntity entity)
    {
        var x = CadXData.Get(document, entity.Id, App);
        if (x is not { Count: >= 18 } || x[0].Value != Format) return null;
        var part = new MepPart
        {
            Kind = Enum.TryParse<MepPartKind>(x[1].Value, true, out var kind) ? kind : default,
            System = x[2].Value, Diameter = ParseReal(x[3].Value), Series = x[4].Value, Insulation = x[5].Value,
            Name = x[6].Value, Subtype = x[7].Value, Width = ParseReal(x[8].Value), Height = ParseReal(x[9].Value),
            Flow = ParseReal(x[10].Value), Locked = x[11].Value == "1", Status = x[12].Value,
            InstallationCode = x[13].Value, Classification = x[14].Value,
            FlowMin = ParseReal(x[15].Value), FlowBoost = ParseReal(x[16].Value)
        };
        var count = int.Parse(x[17].Value, CultureInfo.InvariantCulture);
        for (int i = 0, at = 18; i < count && at + 7 <= x.Count; i++, at += 7)
        {
            part.Connectors.Add(new MepConnector(ParsePoint(x[at].Value), ParsePoint(x[at + 1].Value),
                ParseReal(x[at + 2].Value), ParseReal(x[at + 3].Value), ParseReal(x[at + 4].Value),
                ParsePoint(x[at + 5].Value), x[at + 6].Value));
        }

        return part;
    }

    public static bool IsMep(CadDocument document, CadEntity entity) =>
        CadBlocks.IsReference(entity) && CadXData.Get(document, entity.Id, App) != null;

    /// <summary>World-space connection endpoints: the definition's endpoints carried through the insert's own transform, so piping installed at an angle still lines up - a Reduction's round/rectangular ends alike.</summary>
    public IEnumerable<MepEnd> Ends(CadEntity owner)
    {
        // An entity without a native object is treated as placed at the origin with no rotation or
        // scale.
        var matrix = owner.Native?.WorldMatrix ?? CadMatrix3D.Identity;
        // Sizes are multiplied by this single factor, so a non-uniform scale on the insert is not
        // reflected in widths or diameters.
        var scale = matrix.UniformScale;
        for (var i = 0; i < Connectors.Count; i++)
        {
            CadPoint point = Connectors[i].Point;
            // The up axis is only carried for rectangular connectors; a round connector gets a
            // zero vector, which has no direction to compare.
            var up = Connectors[i].Rectangular ? CadVector.Normalize(matrix.TransformVector(Connectors[i].Up)) : new CadPoint();
            // Directions are renormalized after the transform because a scaled matrix stretches
            // them; for example scale 2 turns (1,0,0) into (2,0,0).
            yield return new MepEnd(owner, this, i, matrix.Transform(point),
                CadVector.Normalize(matrix.TransformVector(Connectors[i].Direction)), Connectors[i].Diameter * scale,
                Connectors[i].Width * scale, Connectors[i].Height * scale, up, Connectors[i].System);
        }
    }

    /// <summary>
    /// "R" with the invariant culture writes a double that parses back to the same value, so saved
    /// sizes do not drift and a comma decimal separator never appears inside a point.
    /// </summary>
    internal static string Real(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Points are saved as one comma-joined string, so ParsePoint splits on commas; this only works
    /// because Real never emits a comma.
    /// </summary>
    internal static string Point(CadPoint p) => $"{Real(p.X)},{Real(p.Y)},{Real(p.Z)}";

    private static double ParseReal(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    internal static CadPoint ParsePoint(string text)
    {
        var t = text.Split(',');
        // A two-value point is accepted and gets Z = 0; fewer than two values throws.
        return new CadPoint(ParseReal(t[0]), ParseReal(t[1]), t.Length > 2 ? ParseReal(t[2]) : 0);
    }
}

/// <summary>
/// <see cref="MepPlanPreview"/>'s output, one flat plan segment between two points, drawn
/// at the given width.
/// </summary>
public sealed record MepPlanLine(double X1, double Y1, double X2, double Y2, double Width);

/// <summary>
/// One piece's preview body: a triangle mesh plus its outline edges, with the bounding
/// corners over every vertex and edge point.
/// </summary>
public sealed record MepPreviewBody(
    List<CadPoint> Vertices,
    List<int> Triangles,
    List<(CadPoint A, CadPoint B)> Edges)
{
    public CadPoint Min => Fold(Math.Min);
    public CadPoint Max => Fold(Math.Max);

    private CadPoint Fold(Func<double, double, double> pick)
    {
        // Edge endpoints count too, so a body with edges but no mesh still gets bounds.
        var all = Vertices.Concat(Edges.SelectMany(e => new[] { e.A, e.B })).ToList();
        // An empty body reports both corners as the origin rather than throwing.
        if (all.Count == 0) return default;
        return all.Aggregate((a, b) => new CadPoint(pick(a.X, b.X), pick(a.Y, b.Y), pick(a.Z, b.Z)));
    }
}

internal static class MepPlanPreview
{
    /// <summary>
    /// The plan lines of every part in the network, keyed by the part's entity id. Empty,
    /// not an error, for a network with no parts.
    /// </summary>
    internal static Dictionary<Guid, IReadOnlyList<MepPlanLine>> Of(MepNetwork network)
    {
        var preview = new Dictionary<Guid, IReadOnlyList<MepPlanLine>>();
        foreach (var (entity, part) in network.Parts)
            preview[entity.Id] = Lines(entity, part);
        return preview;
    }

    /// <summary>A part's plan lines: a bar across a single end, a duct's own centre line, or a spoke to each connector of any other part.</summary>
    internal static List<MepPlanLine> Lines(CadEntity entity, MepPart part)
    {
        double Width(MepSection s) => s.Rectangular ? s.Width : s.Diameter;

        var ends = part.Ends(entity).ToList();
        var lines = new List<MepPlanLine>();
        if (ends.Count == 0)
            return lines;

        if (ends.Count == 1)
        {
            // A single-end part: a short bar across its one end, normal to the run's own
            // direction and at least 100 wide.
            var end = ends[0];
            // For example a 63 round end gives a 100 long bar with a 40 line width; a 400 wide
            // rectangular end gives a 400 bar drawn 100 wide.
            var run = Math.Max(Width(end.Section), 100);
            var dir = end.Direction;
            var stubHalfWidth = run / 2;
            // (-dir.Y, dir.X) is the end direction turned a quarter turn in plan, so the bar lies
            // across the run.
            lines.Add(new MepPlanLine(
                end.Point.X - dir.Y * stubHalfWidth, end.Point.Y + dir.X * stubHalfWidth,
                end.Point.X + dir.Y * stubHalfWidth, end.Point.Y - dir.X * stubHalfWidth,
                Math.Max(Width(end.Section) / 4, 40)));
            return lines;
        }

        // A duct with more than two ends falls through to the spoke drawing below.
        if (part.Kind == MepPartKind.Duct && ends.Count == 2)
        {
            // Ordinary case: the run's own outline, at its first end's width.
            lines.Add(new MepPlanLine(
                ends[0].Point.X, ends[0].Point.Y,
                ends[1].Point.X, ends[1].Point.Y,
                Width(ends[0].Section)));
            return lines;
        }

        // Any other part: a spoke from the centroid of its connector points to each
        // individual connector, at that connector's own width.
        var cx = ends.Average(e => e.Point.X);
        var cy = ends.Average(e => e.Point.Y);
        for (var i = 0; i < ends.Count; i++)
        {
            var ep = ends[i].Point;
            lines.Add(new MepPlanLine(cx, cy, ep.X, ep.Y, Width(ends[i].Section)));
        }
        return lines;
    }
}
