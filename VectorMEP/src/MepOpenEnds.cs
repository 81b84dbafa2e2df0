/*
 * Keeps open-end marker blocks in the drawing space in step with the open ends of the MEP network.
 * Refresh reads each existing marker's xdata and pairs it with at most one current open end by
 * position, direction, size and system. Markers left unpaired are removed, and ends left unpaired
 * get a new marker unless their layer is frozen. Create builds a uniquely named block from Shape's
 * lines and tags the reference with xdata that Read later parses back. RemoveBlock drops a
 * marker's block definition once nothing else uses it.
 */
using System.Globalization;
using MitaNia.Core;

namespace VectorMEP;

public static class MepOpenEnds
{
    public const string App = "VECTORMEPEND";
    public const string BlockTag = "OPENEND";

    public static bool IsMarker(CadDocument document, CadEntity entity) =>
        CadBlocks.IsReference(entity) && CadXData.Get(document, entity.Id, App) != null;

    public static (int Added, int Removed) Refresh(CadCommandContext context)
    {
        var document = context.Document;
        var space = context.Space;
        List<CadEntity> old = space.Where(e => IsMarker(document, e)).ToList();
        // With no markers and no MEP parts there is nothing to sync, so the network is never
        // built.
        if (old.Count == 0 && !space.Any(e => MepPart.IsMep(document, e))) return (0, 0);

        MepProject project = MepProject.Of(document);
        // When the project turns markers off, ends is empty, so every existing marker becomes
        // stale and is removed.
        List<MepEnd> ends = project.OpenEndMarkers ? MepNetwork.Of(document, space).OpenEnds.ToList() : [];
        // Holds indices of ends already claimed, so two identical markers cannot both match one
        // end; the second is removed as a duplicate.
        var used = new HashSet<int>();
        List<CadEntity> stale = new();
        foreach (CadEntity marker in old)
        {
            int match = -1;
            (CadPoint Point, CadPoint Direction, double Size, string System)? marked = Read(document, marker);
            if (marked is { } key)
            {
                for (int i = 0; i < ends.Count && match < 0; i++)
                    if (!used.Contains(i) && Same(ends[i], key)) match = i;
            }
            if (match >= 0) used.Add(match);
            else stale.Add(marker);
        }

        List<CadEntity> added = new();
        for (int i = 0; i < ends.Count; i++)
        {
            if (used.Contains(i)) continue;
            MepEnd end = ends[i];
            MepSystemDefinition system = MepSystems.Resolve(project, end.System);
            string layer = MepSystems.EnsureLayer(document, project, system, MepLayerClass.OpenEnd);
            // Ends on a frozen open-end layer get no new marker.
            if (!document.Layers.Any(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase) && l.Frozen))
                added.Add(Create(document, end, layer));
        }
        // Returning here, before BeginChange, means an unchanged drawing records no change.
        if (stale.Count == 0 && added.Count == 0) return (0, 0);

        context.BeginChange();
        if (stale.Count > 0)
        {
            context.Remove(stale);
            foreach (CadEntity marker in stale) RemoveBlock(document, marker);
        }
        if (added.Count > 0) context.AddRange(added, currentProperties: false);
        return (added.Count, stale.Count);
    }

    /// <summary>
    /// Point within 0.5 units in 3D, direction dot product above 0.999 (under about 2.6 degrees
    /// apart for unit vectors), largest section size within 0.01, and system name compared
    /// case-insensitively.
    /// </summary>
    private static bool Same(MepEnd end, (CadPoint Point, CadPoint Direction, double Size, string System) marker) =>
        (end.Point - marker.Point).Length3D <= 0.5 &&
        CadVector.Dot(end.Direction, marker.Direction) > 0.999 &&
        Math.Abs(end.Section.Largest - marker.Size) < 0.01 &&
        end.System.Equals(marker.System, StringComparison.OrdinalIgnoreCase);

    private static (CadPoint Point, CadPoint Direction, double Size, string System)? Read(CadDocument document, CadEntity marker)
    {
        CadPoint P(string text)
        {
            string[] n = text.Split(',');
            return new CadPoint(double.Parse(n[0], CultureInfo.InvariantCulture), double.Parse(n[1], CultureInfo.InvariantCulture),
                double.Parse(n[2], CultureInfo.InvariantCulture));
        }
        var data = CadXData.Get(document, marker.Id, App);
        // Needs the VMEND1 tag and at least five items in the order Create writes them: point,
        // direction, size, system.
        if (data == null || data.Count < 5 || data[0].Item2 != "VMEND1") return null;
        try
        {
            // The reference's world matrix, or identity when it has no native object, is applied
            // to the stored point and direction before they are compared.
            CadMatrix3D world = marker.Native?.WorldMatrix ?? CadMatrix3D.Identity;
            return (world.Transform(P(data[1].Item2)), CadVector.Normalize(world.TransformVector(P(data[2].Item2))),
                double.Parse(data[3].Item2, CultureInfo.InvariantCulture), data[4].Item2);
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException) { return null; }
    }

    internal static CadEntity Create(CadDocument document, MepEnd end, string layer)
    {
        var definition = new CadNativeDefinition();
        foreach (CadEntity part in Shape(end.Point, end.Direction, end.Section.Largest)) definition.Parts.Add(part);
        // The VM$ prefix is what lets RemoveBlock recognise this block as one it may delete; the
        // 12 GUID hex digits keep each name distinct.
        string name = "VM$" + BlockTag + "$" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        definition.Name = name;
        var block = new CadBlock { Name = name, Description = "Vector MEP open end", Definition = definition,
            BasePoint = end.Point, Modified = true, Explodable = true };
        document.Blocks.Add(block);
        CadEntity reference = CadBlocks.Reference(block, end.Point, 1, 1, 1, 0);
        reference.Native!.Description = $"Vector MEP Open End · {end.Section.Text} · {end.System}";
        var entity = new CadEntity { Kind = EntityKind.Native, Native = reference.Native, Layer = layer, Color = null };
        // This item order must match the indices Read parses.
        CadXData.Set(document, entity.Id, App, new[]
        {
            (1000, "VMEND1"), (1010, MepPart.Point(end.Point)), (1010, MepPart.Point(end.Direction)),
            (1040, MepPart.Real(end.Section.Largest)), (1000, end.System)
        });
        return entity;
    }

    public static List<CadEntity> Shape(CadPoint point, CadPoint direction, double size)
    {
        // Arrow length is half the section size clamped to 60..400: size 200 gives 100, size 1000
        // gives 400; the head width is 35% of that.
        double length = Math.Clamp(size * 0.5, 60, 400);
        double width = length * 0.35;
        CadPoint axis = CadVector.Normalize(direction);
        // The axis turned 90 degrees in the XY plane; for a vertical axis this is near zero, so
        // UnitX is used as the side instead.
        CadPoint normal = new(-axis.Y, axis.X, 0);
        CadPoint side = normal.Length > 1e-6 ? normal * (1 / normal.Length) : CadVector.UnitX;
        CadPoint tip = point + axis * length, back = tip - axis * width;
        List<CadEntity> parts = new();
        void Line(CadPoint a, CadPoint b) => parts.Add(new CadEntity
            { Kind = EntityKind.Line, Points = new List<CadPoint> { a, b }, Layer = "0", Color = "BYBLOCK" });
        // A shaft from the end point to the tip, then a triangular head whose base lies width back
        // from the tip.
        Line(point, tip);
        Line(tip, back + side * (width * 0.45));
        Line(tip, back - side * (width * 0.45));
        Line(back + side * (width * 0.45), back - side * (width * 0.45));
        // Mostly vertical ends also get a circle at the end point, radius size/3 clamped to
        // 20..250.
        if (Math.Abs(axis.Z) > 0.9)
            parts.Add(new CadEntity { Kind = EntityKind.Circle, Center = point, Radius = Math.Clamp(size / 3, 20, 250),
                Layer = "0", Color = "BYBLOCK" });
        return parts;
    }

    private static void RemoveBlock(CadDocument document, CadEntity marker)
    {
        string? name = marker.Native?.Definition.Name;
        // Deletes only VM$-prefixed definitions, and only when no other entity still references
        // the same one.
        if (name is { } owner && owner.StartsWith("VM$", StringComparison.Ordinal) &&
            !CadBlocks.AllEntities(document).Any(e => e != marker && e.Native?.Definition.Name == name))
            document.Blocks.RemoveAll(block => block.Name == name);
        CadXData.Set(document, marker.Id, App, null);
    }
}
