using MitaNia.Core;

namespace VectorMEP;

/// <summary>Clash hit between two objects.</summary>
public sealed record MepClashHit(CadEntity A, CadEntity B, CadPoint Point, string Description);

/// <summary>
/// Clash detection: physical collision of object boundaries.
///
/// Objects are reduced to world triangle meshes (native mesh and standard solids). Axis-aligned bounding boxes pre-filter
/// the candidates; exact triangle-triangle intersection (separating axis) confirms the collision. Joint-connected
/// parts are skipped, so pipes running into their fittings do not create false clashes.
/// </summary>
public static class MepClash
{
    /// <summary>Clash detection over space (Clash); <paramref name="withOtherObjects"/> adds the other objects of the space.</summary>
    public static List<MepClashHit> Find(CadDocument document, IEnumerable<CadEntity> space, bool withOtherObjects = true)
    {
        var entities = space.ToList();
        var network = MepNetwork.Of(document, entities);
        var jointPairs = new HashSet<(CadEntity, CadEntity)>();
        foreach (var (a, b) in network.Joints)
        {
            jointPairs.Add((a.Owner, b.Owner));
            jointPairs.Add((b.Owner, a.Owner));
        }

        var bodies = new List<Body>();
        var project = MepProject.Of(document);
        foreach (var (entity, part) in network.AllParts)
        {
            if (MepCommonParts.IsMark(part))
                continue; // slash/mark markers have no physically occupied volume
            var name = part.Kind == MepPartKind.Electrical ? MepCommonParts.Title(part)
                : (MepCommonParts.CarrierName(project, part) ?? MepCalc.KindName(part)) + " " + part.Section.Text + " " + part.System;
            var body = BodyOf(entity, name, mepPart: true);
            if (body is null)
                continue;
            body.Part = part;
            // A part counts as a carrier only when its system is defined in the project and that
            // definition's type is a carrier type.
            body.Carrier = project.System(part.System) is { } systemDefinition && MepSystemTypes.IsCarrier(systemDefinition.Type);
            // A run object carries its route, used by the connection rule.
            if (MepCommonParts.IsCable(part) && MepCableData.Read(document, entity) is { } cableData)
                body.Route = cableData.World(entity);
            else if (MepCommonParts.IsPacket(part))
            {
                var data = MepPacketData.Read(document, entity);
                if (data is not null) body.Route = data.World(entity);
            }
            bodies.Add(body);
        }

        var obstacles = new List<Body>();
        if (withOtherObjects)
        {
            foreach (var entity in entities)
            {
                if (!IsObstacle(document, entity)) continue;
                // A native object with an empty description is named by its type instead.
                var body = BodyOf(entity, entity.Native!.Description.Length > 0 ? entity.Native!.Description : entity.Native!.Type, mepPart: false);
                if (body is not null) obstacles.Add(body);
            }
        }

        var results = new List<MepClashHit>();
        for (var i = 0; i < bodies.Count; i++)
        {
            for (var j = i + 1; j < bodies.Count; j++)
            {
                // jointPairs holds both orders of every joint, so a single lookup covers the pair
                // however i and j are arranged.
                if (jointPairs.Contains((bodies[i].Entity, bodies[j].Entity))) continue;
                // Each pair is tested once (j > i), and the cheap skip rules run before the costly
                // triangle test.
                if (Touch(bodies[i], bodies[j], network)) continue; // parts touching at their ends - no clash then
                if (Connected(bodies[i], bodies[j])) continue; // run objects on carriers or entering devices
                var cross = Cross(bodies[i], bodies[j]);
                if (cross is not null) results.Add(new MepClashHit(bodies[i].Entity, bodies[j].Entity, cross.Value, bodies[i].Name + " × " + bodies[j].Name));
            }
            // Obstacles are only tested against MEP bodies, never against each other, and the
            // joint, touch and connection rules do not apply to them.
            foreach (var obstacle in obstacles)
            {
                var cross = Cross(bodies[i], obstacle);
                if (cross is not null) results.Add(new MepClashHit(bodies[i].Entity, obstacle.Entity, cross.Value, bodies[i].Name + " × " + obstacle.Name));
            }
        }
        return results;
    }

    /// <summary>Whether an object counts as an "object" for clash detection (native, not an MEP part, not a label, not text, not an opening).</summary>
    internal static bool IsObstacle(CadDocument document, CadEntity entity) =>
        entity.Kind == EntityKind.Native && !MepPart.IsMep(document, entity) && CadXData.Get(document, entity.Id, "VECTORMEPLABEL") is null
        && !MepTextObjects.IsText(document, entity) && !MepOpening.Is(document, entity);

    /// <summary>World triangle mesh + bounds of every object (for batch interference checking).</summary>
    internal static List<(CadEntity Entity, List<(CadPoint A, CadPoint B, CadPoint C)> Triangles, CadPoint Min, CadPoint Max)> Obstacles(
        CadDocument document, IEnumerable<CadEntity> entities)
    {
        var result = new List<(CadEntity, List<(CadPoint, CadPoint, CadPoint)>, CadPoint, CadPoint)>();
        foreach (var entity in entities)
        {
            if (!IsObstacle(document, entity))
                continue;
            // Unlike Find, this passes the raw description even when it is empty; the name is not
            // part of the result.
            var body = BodyOf(entity, entity.Native!.Description, mepPart: false);
            if (body?.Triangles is { Count: > 0 })
                result.Add((entity, body.Triangles, body.Min, body.Max));
        }
        return result;
    }

    /// <summary>Whether two parts touch at their own ends - that is a connection, not a clash.</summary>
    private static bool Touch(Body a, Body b, MepNetwork network)
    {
        // Obstacles have no part and therefore no ends, so this rule never exempts a clash with an
        // obstacle.
        if (a.Part is null || b.Part is null) return false;
        var endsA = a.Part.Ends(a.Entity).ToList();
        var endsB = b.Part.Ends(b.Entity).ToList();
        foreach (var endA in endsA)
            foreach (var endB in endsB)
                if ((endA.Point - endB.Point).Length3D <= 1.5) return true; // ends meet - not a fault
        return false;
    }

    /// <summary>Whether two objects count as connected: two run objects (cable, cable packet), a run object meeting a carrier,
    /// or a run object whose route enters the bounds of a device.</summary>
    private static bool Connected(Body a, Body b)
    {
        Body? route, device;
        if (a.Route is not null && b.Route is not null) return true; // two run objects on their own routes
        // && binds tighter than ||, so this reads as (a run, b carrier) or (b run, a carrier).
        if (a.Route is not null && b.Carrier || b.Route is not null && a.Carrier) return true; // a run object meets a carrier - a 3D crossing is not a clash there
        (route, device) = a.Route is not null ? (a, b) : (b.Route is not null ? (b, a) : (null, null));
        // Only a device as the other part allows this rule; a run object against any other part
        // falls through to the geometric test.
        if (route is null || device?.Part is not { } endOwner || !MepCommonParts.IsDevice(endOwner)) return false;
        // A route point within 10 units of the device's box on every axis counts as entering it,
        // so a cable ending just short of a device still suppresses the clash.
        return route.Route!.Any(p => p.X >= device.Min.X - 10 && p.X <= device.Max.X + 10 && p.Y >= device.Min.Y - 10 && p.Y <= device.Max.Y + 10 && p.Z >= device.Min.Z - 10 && p.Z <= device.Max.Z + 10);
    }

    private sealed class Body
    {
        public required CadEntity Entity;
        public required string Name;
        public MepPart? Part;
        public List<CadPoint>? Route;
        public bool Carrier;
        public List<(CadPoint A, CadPoint B, CadPoint C)> Triangles = new();
        public CadPoint Min;
        public CadPoint Max;
    }

    private static Body? BodyOf(CadEntity entity, string name, bool mepPart)
    {
        var native = entity.Native;
        if (native is null) return null;
        var body = new Body { Entity = entity, Name = name };
        void AddMesh(CadNativeObject obj)
        {
            var mesh = obj.WorldMesh();
            var tris = obj.Definition.MeshTriangles;
            // Triangles are read in threes; a trailing one or two indices that do not make a full
            // triangle are ignored.
            for (var i = 0; i + 2 < tris.Count; i += 3)
                body.Triangles.Add((mesh[tris[i]], mesh[tris[i + 1]], mesh[tris[i + 2]]));
        }
        AddMesh(native); // triangle mesh of the object itself
        foreach (var part in native.EnumerateWorldParts())
        {
            var partNative = part.Native;
            if (partNative is null) continue;
            var polymesh = partNative.Definition.Mesh; // standard-solid part
            // A standard solid without its own triangle list is fanned from its first vertex, so a
            // face with n vertices gives n - 2 triangles.
            if (polymesh is { Faces.Count: > 0 } && partNative.Definition.MeshTriangles.Count == 0)
            {
                var m = partNative.WorldMatrix;
                foreach (var face in polymesh.Faces)
                    for (var i = 1; i + 1 < face.Length; i++)
                        body.Triangles.Add((m.Transform(polymesh.Vertices[CadMeshData.Vertex(face[0])]), m.Transform(polymesh.Vertices[CadMeshData.Vertex(face[i])]), m.Transform(polymesh.Vertices[CadMeshData.Vertex(face[i + 1])])));
            }
            else AddMesh(partNative); // parts with their own triangle mesh
        }
        // An object with no triangles at all is left out, so every body has real bounds and
        // Min/Max never stay at the MaxValue/MinValue start values.
        if (body.Triangles.Count == 0) return null;
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var (a, b, c) in body.Triangles)
            foreach (var p in new[] { a, b, c })
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxZ = Math.Max(maxZ, p.Z);
            }
        body.Min = new CadPoint(minX, minY, minZ);
        body.Max = new CadPoint(maxX, maxY, maxZ);
        return body;
    }

    private static bool Overlap(CadPoint minA, CadPoint maxA, CadPoint minB, CadPoint maxB, double grow = 0) =>
        minA.X <= maxB.X + grow && maxA.X + grow >= minB.X
        && minA.Y <= maxB.Y + grow && maxA.Y + grow >= minB.Y
        && minA.Z <= maxB.Z + grow && maxA.Z + grow >= minB.Z;

    private static CadPoint? Cross(Body a, Body b)
    {
        // Disjoint bounding boxes end the test at once; touching boxes still pass, because Overlap
        // uses inclusive comparisons.
        if (!Overlap(a.Min, a.Max, b.Min, b.Max)) return null;
        var lo = new CadPoint(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
        var hi = new CadPoint(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
        // Only triangles whose box reaches the shared box of both bodies, widened by 0.01, go into
        // the pairwise loop; this keeps the quadratic triangle test small for long runs.
        var trisA = a.Triangles.Where(t => Overlap(Min(t), Max(t), lo, hi, 0.01)).ToList();
        var trisB = b.Triangles.Where(t => Overlap(Min(t), Max(t), lo, hi, 0.01)).ToList();
        foreach (var ta in trisA)
        {
            var aMin = Min(ta); var aMax = Max(ta);
            foreach (var tb in trisB)
            {
                if (!Overlap(aMin, aMax, Min(tb), Max(tb))) continue;
                if (!Intersect(ta, tb)) continue;
                var bMin = Min(tb); var bMax = Max(tb);
                var pLo = new CadPoint(Math.Max(aMin.X, bMin.X), Math.Max(aMin.Y, bMin.Y), Math.Max(aMin.Z, bMin.Z));
                var pHi = new CadPoint(Math.Min(aMax.X, bMax.X), Math.Min(aMax.Y, bMax.Y), Math.Min(aMax.Z, bMax.Z));
                // The reported point is the centre of the overlap of the two hit triangles' boxes,
                // not an exact contact point; it lies between them and is only as precise as the
                // triangle size allows.
                return (pLo + pHi) * 0.5;
            }
        }
        return null;
    }

    private static CadPoint Min((CadPoint A, CadPoint B, CadPoint C) t) => new(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)), Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)), Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));

    private static CadPoint Max((CadPoint A, CadPoint B, CadPoint C) t) => new(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)), Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)), Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));

    /// <summary>Exact test of two triangles by the separating axis theorem (in 3D): if at least one axis separates the triangles, they do not intersect.</summary>
    public static bool Intersect((CadPoint A, CadPoint B, CadPoint C) t, (CadPoint A, CadPoint B, CadPoint C) u)
    {
        var pointsA = new[] { t.A, t.B, t.C };
        var pointsB = new[] { u.A, u.B, u.C };
        var edgesA = new[] { t.B - t.A, t.C - t.B, t.A - t.C };
        var edgesB = new[] { u.B - u.A, u.C - u.B, u.A - u.C };

        var axes = new List<CadPoint>();
        axes.Add(CadVector.Cross(edgesA[0], edgesA[1])); // A plane
        axes.Add(CadVector.Cross(edgesB[0], edgesB[1])); // B plane
        foreach (var e in edgesA)
            foreach (var f in edgesB)
                axes.Add(CadVector.Cross(e, f)); // all edge pairs

        foreach (var axisRaw in axes)
        {
            var length = axisRaw.Length3D;
            // Near-zero cross products (parallel edges, or a degenerate triangle's own normal) are
            // skipped rather than normalised, which would divide by almost nothing.
            if (length < 1e-9) continue; // edges are parallel - this axis carries no information
            var axis = axisRaw * (1.0 / length);
            var projA = pointsA.Select(p => CadVector.Dot(p, axis)).ToArray();
            var projB = pointsB.Select(p => CadVector.Dot(p, axis)).ToArray();
            var minA = projA.Min(); var maxA = projA.Max();
            var minB = projB.Min(); var maxB = projB.Max();
            // The 1e-6 margin turns a shared face, edge or vertex into a separation, so touching
            // triangles are not reported; only a real overlap deeper than that tolerance survives
            // every axis.
            if (maxA <= minB + 1e-6 || maxB <= minA + 1e-6) return false; // separated by a gap - no clash then (a valid touch is not a clash)
        }

        // Coplanar and degenerate pairs are rejected here even when every axis overlapped: a
        // zero-area triangle A fails the first test, and two triangles with parallel normals fail
        // the second, so faces lying flat on each other never count as a clash.
        return CadVector.Cross(edgesA[0], edgesA[1]).Length3D > 1e-9 && CadVector.Cross(CadVector.Normalize(CadVector.Cross(edgesA[0], edgesA[1])), CadVector.Normalize(CadVector.Cross(edgesB[0], edgesB[1]))).Length3D > 1e-6;
    }
}
