/*
 * Keeps duct joints together across an editing command. Before records, per editor, every joint of
 * the current space's network as owner ids, connector indexes and positions, but only when some
 * document variable name ends in ":VECTORMEP". After reads that snapshot and, for each recorded
 * joint whose ends drifted apart, moves the unmoved partner duct: first by rerouting it through an
 * adjoining bend and second duct, then by a plain stretch. Otherwise the joint is counted as
 * opened. Before must run ahead of the command for After to find anything. MepFreeText stores
 * free-text formatting as eight extended-data pairs and reads them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MitaNia.Core;

namespace VectorMEP;

// Keeps joints intact across an edit: `Before` records every joint of the network, `After`
// compares against it and either carries the partner duct along or reports the joint as opened.
internal static class MepFollow
{
    /// <summary>
    /// A weak table, so each snapshot lives only as long as its editor; it is created on first use
    /// and reused afterwards.
    /// </summary>
    private static readonly ConditionalWeakTable<CadEditor, Snapshot> Snapshots = new();

    public static void Before(CadEditor editor)
    {
        var snapshot = Snapshots.GetOrCreateValue(editor);
        // Cleared before the variable check, so a document without Vector MEP data leaves an empty
        // snapshot and After returns at once instead of reusing stale joints.
        snapshot.Joints.Clear();
        var document = editor.Document;
        if (!document.Variables.Keys.Any(key => key.EndsWith(":VECTORMEP", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        foreach (var (a, b) in MepNetwork.Of(document, editor.Space).Joints)
        {
            // Ids are stored rather than entities so After can look the parts up again once the
            // edit has rebuilt them.
            snapshot.Joints.Add(new Joint(a.Owner.Id, a.Index, b.Owner.Id, b.Index, a.Point, b.Point));
        }
    }

    // ---- After --------------------------------------------------------------------------------
    public static void After(CadCommandContext context)
    {
        if (!Snapshots.TryGetValue(context.Editor, out var snapshot) || snapshot.Joints.Count == 0)
        {
            return;
        }

        var document = context.Document;
        // Keyed by id to match the ids recorded in Before; only block references are considered.
        var ducts = context.Space.Where(entity => CadBlocks.IsReference(entity))
            .ToDictionary(entity => entity.Id);
        var stretched = 0;
        var opened = 0;
        // Filled lazily by Joined, at most once per call, from the network as it stands after the
        // edit.
        var pointsNow = default(List<CadPoint>?);
        foreach (var joint in snapshot.Joints)
        {
            if (!ducts.TryGetValue(joint.A, out var entityA) || !ducts.TryGetValue(joint.B, out var entityB))
            {
                // A deleted or no longer referenced part is skipped silently and not counted as
                // opened.
                continue;
            }

            var partA = MepPart.Read(document, entityA);
            var partB = MepPart.Read(document, entityB);
            if (partA is null || partB is null || joint.EndA >= partA.Connectors.Count || joint.EndB >= partB.Connectors.Count)
            {
                continue;
            }

            var endA = partA.Ends(entityA).ElementAt(joint.EndA);
            var endB = partB.Ends(entityB).ElementAt(joint.EndB);
            // 0.5 is the joint tolerance used throughout; ends still within it need nothing.
            if ((endA.Point - endB.Point).Length3D <= 0.5)
            {
                continue;
            }

            // Both recorded positions still coincide with some current joint, so the network is
            // joined there without help.
            if (Joined(joint.PointA) && Joined(joint.PointB))
            {
                continue;
            }

            // Only one side may have moved. For example, if A's end went from (0,0,0) to (10,0,0)
            // while B stayed put, B (if a duct) is made to reach (10,0,0).
            var aMoved = (endA.Point - joint.PointA).Length3D > 0.5;
            var bMoved = (endB.Point - joint.PointB).Length3D > 0.5;
            // Reroute is tried first; Stretch runs only when Reroute returns false, because ||
            // short-circuits.
            if (aMoved && !bMoved && partB.Kind == MepPartKind.Duct && (Reroute(context, entityB, partB, joint.EndB, endA.Point) || Stretch(document, entityB, partB, joint.EndB, endA.Point)))
            {
                stretched++;
            }
            else if (bMoved && !aMoved && partA.Kind == MepPartKind.Duct && (Reroute(context, entityA, partA, joint.EndA, endB.Point) || Stretch(document, entityA, partA, joint.EndA, endB.Point)))
            {
                stretched++;
            }
            else if (!Joined(joint.PointA) || !Joined(joint.PointB))
            {
                // Counted as opened only when a recorded position no longer matches any current
                // joint.
                opened++;
            }
        }

        if (stretched > 0)
        {
            context.Message($"Vector MEP: {stretched} duct(s) stretched to stay joined.");
        }

        if (opened > 0)
        {
            context.Message($"Vector MEP: {opened} joint(s) came apart (VMCHECK lists the open ends).");
        }

        bool Joined(CadPoint p)
        {
            // Collects only the first end of each current joint pair.
            pointsNow ??= MepNetwork.Of(document, context.Space).Joints.Select(j => j.Item1.Point).ToList();
            return pointsNow.Any(q => (q - p).Length3D <= 0.5);
        }
    }

    // ---- the reroute construction -------------------------------------------------------------
    // The duct's kept end must meet a bend whose other end meets a second duct. The bend's corner
    // slides with the sideways part of the drag, as long as that drag runs along the second duct.
    private static bool Reroute(CadCommandContext context, CadEntity duct, MepPart part, int index, CadPoint target)
    {
        var document = context.Document;
        var ends = part.Ends(duct).ToList();
        if (ends.Count != 2)
        {
            return false;
        }

        // For a two-end duct, index picks the dragged end and 1 - index the kept one.
        var keep = ends[1 - index];
        var grip = ends[index].Point;
        var direction = CadVector.Normalize(grip - keep.Point);
        // The part of target minus kept end that lies off the duct's axis. With the axis along x,
        // keep at the origin and target (12,3,0), motion is (0,3,0) and the reroute goes on.
        var motion = (target - keep.Point) - (direction * CadVector.Dot(target - keep.Point, direction));
        if (motion.Length3D < 1)
        {
            // A grip that did not lift off the duct's own axis.
            return false;
        }

        var network = MepNetwork.Of(document, context.Space);
        MepEnd? Partner(CadEntity owner, int end)
        {
            foreach (var (a, b) in network.Joints)
            {
                if (ReferenceEquals(a.Owner, owner) && a.Index == end)
                {
                    return b;
                }

                if (ReferenceEquals(b.Owner, owner) && b.Index == end)
                {
                    return a;
                }
            }

            return null;
        }

        // The kept end must join a bend.
        if (Partner(duct, keep.Index) is not { Part.Kind: MepPartKind.Bend } joint1)
        {
            return false;
        }

        var ends1 = joint1.Part.Ends(joint1.Owner).ToList();
        if (ends1.Count != 2)
        {
            return false;
        }

        var far1 = ends1[1 - joint1.Index];
        // The bend's other end must in turn join a duct, dg. That duct's far end becomes the fixed
        // start of the new run.
        if (Partner(joint1.Owner, far1.Index) is not { Part.Kind: MepPartKind.Duct } dg)
        {
            return false;
        }

        var ends2 = dg.Part.Ends(dg.Owner).ToList();
        var gripEnd = ends2[1 - dg.Index];
        var second = gripEnd.Point;
        // The difference of the bend's two end directions; a near-zero length leaves no corner to
        // compute.
        var secondF = ends1[0].Direction - ends1[1].Direction;
        if (CadVector.Dot(secondF, secondF) < 1e-12)
        {
            return false;
        }

        // The corner n starts from the first bend end. It is shifted along that end's direction by
        // the end-to-end offset projected on secondF, divided by secondF's squared length.
        var n = ends1[0].Point - (ends1[0].Direction * (CadVector.Dot(ends1[0].Point - ends1[1].Point, secondF) / CadVector.Dot(secondF, secondF)));
        var delta = target - ends[index].Point;
        // Only the grip's sideways movement, perpendicular to the duct axis, is carried over.
        var drag = delta - (direction * CadVector.Dot(delta, direction));
        var follow = CadVector.Normalize(n - second);
        // The share of the drag that leaves the line from the second duct's far end to the corner;
        // more than 1 unit refuses the reroute.
        var residual = drag - (follow * CadVector.Dot(drag, follow));
        if (residual.Length3D > 1)
        {
            return false;
        }

        n += drag;

        // The three vertices of the changed run, laid out the same way as a manual bend.
        var profile = MepProject.Of(document);
        var duct1 = part.Like(MepPartKind.Duct);
        using var _ = MepGeometry.ModeFor(profile.Series(part.Series));
        // Lays out second, corner and target as one run; rectangular sections carry over the
        // second duct's up vector.
        var layout = MepCommands.Layout(profile, new List<CadPoint> { second, n, target }, new MepCommands.Start(second, null, null, ends2[0].Rectangular ? ends2[0].Up : null, null), duct1, out var _);
        if (layout is null || layout.Points.Count != 3 || layout.Radii[1] == 0)
        {
            return false;
        }

        var points = layout.Points;
        var unit1 = CadVector.Normalize(points[1] - points[0]);
        var unit2 = CadVector.Normalize(points[2] - points[1]);
        // The second duct is rebuilt to stop one setback short of the corner, and the bend is
        // rebuilt at the corner.
        MepObjects.Rebuild(document, dg.Owner, dg.Part, MepGeometry.Duct(points[0], points[1] - (unit1 * layout.Setbacks[1]), part.Section, layout.Ups[0]));
        MepObjects.Rebuild(document, joint1.Owner, joint1.Part, MepGeometry.Bend(points[1], unit1, unit2, part.Section, layout.Ups[0], layout.Radii[1]));

        // Keeps the dragged duct's connector order: index 1 runs from just past the bend to
        // target, and index 0 runs the other way.
        var (first, end) = index switch
        {
            1 => (points[1] + (unit2 * layout.Setbacks[1]), points[2]),
            _ => (points[2], points[1] + (unit2 * layout.Setbacks[1])),
        };

        MepObjects.Rebuild(document, duct, part, MepGeometry.Duct(first, end, part.Section, layout.Ups[1]));
        return true;
    }

    // ---- the straight answer ------------------------------------------------------------------
    // Only the dragged duct's grip end moves; its other end stays put and the profile is swept again.
    private static bool Stretch(CadDocument document, CadEntity duct, MepPart part, int index, CadPoint target)
    {
        var ends = part.Ends(duct).ToList();
        if (ends.Count != 2)
        {
            return false;
        }

        var far = ends[1 - index].Point;
        var delta = target - far;
        // A target within 1 unit of the kept end would leave a degenerate duct.
        if (delta.Length3D < 1)
        {
            return false;
        }

        // Keeps connector order. With index 0 the duct runs from target to the kept end.
        var from = index == 1 ? far : target;
        var to = index == 1 ? target : far;

        // Rectangular sections keep their up vector; other sections take the default for the new
        // direction.
        var up = ends[0].Rectangular ? ends[0].Up : MepGeometry.DefaultUp(CadVector.Normalize(to - from));

        // The mode scope is disposed when the method returns, after the rebuild.
        using var _ = MepGeometry.ModeFor(MepProject.Of(document).Series(part.Series));
        MepObjects.Rebuild(document, duct, part, MepGeometry.Duct(from, to, part.Section, up));
        return true;
    }

    private sealed record Joint(Guid A, int EndA, Guid B, int EndB, CadPoint PointA, CadPoint PointB);

    private sealed class Snapshot
    {
        public List<Joint> Joints = new();
    }
}

// One free text entity's format, stored as extended data under `App`.
public sealed record MepFreeText(string Text, double Height, int Align, bool Reference, MepTextSymbol Symbol, double SymbolScale, MepTextBaseline Baseline)
{
    public const string App = "VECTORMEPFREE";

    /// <summary>
    /// Reference true maps to MepTextReference.All, false to None.
    /// </summary>
    public MepTextFormat Format() => new() { Name = "Free text", Height = Height, Align = Align, Reference = Reference ? MepTextReference.All : MepTextReference.None, Symbol = Symbol, SymbolScale = SymbolScale, Baseline = Baseline };

    public List<(int, string)> ToXData()
    {
        var xd = new List<(int, string)>(8);
        // SetCount sizes the list to eight so the span can fill it in place.
        CollectionsMarshal.SetCount(xd, 8);
        var span = CollectionsMarshal.AsSpan(xd);
        // Group codes follow the DXF extended-data convention: 1000 strings, 1040 reals, 1070
        // integers.
        span[0] = (1000, "VMFREE1");
        span[1] = (1000, Text);
        // "R" with invariant culture round-trips, so reading it back yields the same double.
        span[2] = (1040, Height.ToString("R", CultureInfo.InvariantCulture));
        span[3] = (1070, Align.ToString(CultureInfo.InvariantCulture));
        span[4] = (1070, Reference ? "1" : "0");
        span[5] = (1000, Symbol.ToString());
        span[6] = (1040, SymbolScale.ToString("R", CultureInfo.InvariantCulture));
        span[7] = (1000, Baseline.ToString());
        return xd;
    }

    public static MepFreeText? Read(CadDocument document, CadEntity entity)
    {
        // Unparseable numbers read as 0.
        static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        var x = CadXData.Get(document, entity.Id, App);
        // Anything shorter than eight items or not tagged VMFREE1 is not free text.
        if (x is null || x.Count < 8 || x[0].Item2 != "VMFREE1")
        {
            return null;
        }

        // Align is parsed as a double and truncated; unknown enum names fall back to Off and
        // Rectangle.
        return new(x[1].Item2, D(x[2].Item2), (int)D(x[3].Item2), x[4].Item2 == "1", Enum.TryParse<MepTextSymbol>(x[5].Item2, out var s) ? s : MepTextSymbol.Off, D(x[6].Item2), Enum.TryParse<MepTextBaseline>(x[7].Item2, out var b) ? b : MepTextBaseline.Rectangle);
    }

    /// <summary>
    /// Both CRLF and a literal backslash-n become line breaks, so "A\nB" typed as text yields rows
    /// A and B.
    /// </summary>
    public List<string> Rows() => Text.Replace("\r\n", "\n").Replace(@"\n", "\n").Split('\n').ToList();
}
