using System.Globalization;
using System.Runtime.InteropServices;

#pragma warning disable IDE0060

namespace MitaNia.Core;

/// <summary>
/// Tessellation of the 3D bodies in an ACIS SAT file, and recognition of a body that is one simple
/// solid primitive.</summary>
public static class CadAcisModel
{
    public static List<CadMeshData> Tessellate(CadAcisFile file, double tolerance = 0)
        => Tessellate(file, tolerance, null);

    /// <summary>Tessellate, offering each face's own mesh, with the type of its surface record, to a
    /// caller before it is added to the body's mesh.</summary>
    public static List<CadMeshData> Tessellate(CadAcisFile file, double tolerance, Action<int, string, CadMeshData>? onFace)
    {
        var bodies = file.Records.Select((r, i) => (r, i)).Where(p => p.r.Type == "body").ToList();
        var meshes = new List<CadMeshData>();
        foreach (var (body, _) in bodies)
        {
            double size = BodySize(file, body);
            // With no tolerance given, the default is a thousandth of the body's size, floored at
            // 1e-6; a body 200 units across gets 0.2.
            var c = new Context(file, tolerance > 0 ? tolerance : Math.Max(size * 0.001, 1e-6));
            var part = new CadMeshData { Kind = "SOLID" };
            var head = c.Read(body);
            int lump = head.Ptr(), wire = head.Ptr(), transform = head.Ptr();
            int next = -1;
            // The visit counters cap every linked-list walk, so a pointer cycle in a malformed
            // file ends the loop instead of hanging it.
            for (int visits = 0, l = lump; l >= 0 && visits < 100000; l = next, visits++)
            {
                var lr = c.At(l);
                if (lr == null) break;
                var lh = c.Read(lr);
                next = lh.Ptr();
                int shell = lh.Ptr();
                int nextShell = -1;
                for (int sv = 0, s = shell; s >= 0 && sv < 100000; s = nextShell, sv++)
                {
                    var sr = c.At(s);
                    if (sr == null) break;
                    var sh = c.Read(sr);
                    nextShell = sh.Ptr();
                    sh.Ptr();
                    int face = sh.Ptr();
                    int nextFace = -1;
                    for (int fv = 0, f = face; f >= 0 && fv < 1000000; f = nextFace, fv++)
                    {
                        var fr = c.At(f);
                        if (fr == null) break;
                        nextFace = c.Read(fr).Ptr();
                        try
                        {
                            if (onFace == null)
                                AddFace(c, fr, part);
                            else
                            {
                                var isolated = new CadMeshData { Kind = "SOLID" };
                                AddFace(c, fr, isolated);
                                // The face index passed is the number of body meshes already
                                // produced, so it is the same for every face of one body.
                                onFace(meshes.Count, c.At(c.Read(fr).Skip(5))?.Type ?? "?", isolated);
                                // The face's mesh also goes into the body's mesh, its indices offset
                                // past the vertices already there.
                                int start = part.Vertices.Count;
                                // Vertices are appended before the faces that point at them, so
                                // start is the count taken before the append.
                                part.Vertices.AddRange(isolated.Vertices);
                                part.Faces.AddRange(isolated.Faces.Select(x => x.Select(i => i + start).ToArray()));
                            }
                        }
                        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidCastException or InvalidOperationException)
                        {
                            // A face that fails is skipped; the rest of the body is still tessellated.
                        }
                    }
                }
            }
            var tr = c.At(transform);
            if (tr is { Type: "transform" }) Apply(c, tr, part);
            // Vertices closer than a thousandth of the tolerance are welded, so faces that share
            // an edge also share its vertices.
            if (part.Faces.Count > 0) meshes.Add(CadMeshes.Weld(part, c.Tolerance * 1e-3));
        }
        return meshes;
    }

    /// <summary>The body as one solid primitive (sphere, torus, cylinder, cone, box, wedge or
    /// pyramid) when the file holds exactly one body, its surfaces are of the primitive's kinds and
    /// its mesh vertices measure out as one; otherwise null.</summary>
    public static CadSolidPrimitive? Primitive(CadAcisFile file, CadMeshData mesh)
    {
        var bodies = file.Records.Where(r => r.Type == "body").ToList();
        if (bodies.Count != 1 || mesh.Vertices.Count < 4) return null;
        var c = new Context(file, 1);
        var head = c.Read(bodies[0]);
        int lump = head.Ptr(), wire = head.Ptr(), transform = head.Ptr();
        // A `transform` maps points as (point*R)*scale + t and directions through R alone.
        Func<CadPoint, CadPoint> toPoint = q => q, toDirection = q => q;
        var tr = c.At(transform);
        if (tr != null && tr.Type == "transform")
        {
            var rd = c.Read(tr);
            CadPoint a, b, d, o;
            if (rd.Peek is CadPoint)
            {
                a = rd.Point();
                b = rd.Point();
                d = rd.Point();
                o = rd.Point();
            }
            else
            {
                a = new CadPoint(rd.Num(), rd.Num(), rd.Num());
                b = new CadPoint(rd.Num(), rd.Num(), rd.Num());
                d = new CadPoint(rd.Num(), rd.Num(), rd.Num());
                o = new CadPoint(rd.Num(), rd.Num(), rd.Num());
            }
            // The scale is optional; a missing or zero scale is taken as 1, so a zero scale can
            // never collapse the body.
            double scale = rd.More ? rd.Num() : 1;
            if (scale == 0) scale = 1;
            CadPoint Rotate(CadPoint q) =>
                new CadPoint(q.X * a.X + q.Y * b.X + q.Z * d.X, q.X * a.Y + q.Y * b.Y + q.Z * d.Y,
                    q.X * a.Z + q.Y * b.Z + q.Z * d.Z);
            // Rotate multiplies a row vector by the matrix whose rows are a, b and d, which
            // matches the way Apply moves the mesh.
            toPoint = q => Rotate(q) * scale + o;
            toDirection = q => CadVector.Normalize(Rotate(q));
        }
        var surfaces = new List<AcisRecord>();
        int nextLump = -1;
        for (int lv = 0, l = lump; l >= 0 && lv < 1000; l = nextLump, lv++)
        {
            var lr = c.At(l);
            if (lr == null) break;
            var lh = c.Read(lr);
            nextLump = lh.Ptr();
            int shell = lh.Ptr();
            int nextShell = -1;
            for (int sv = 0, s = shell; s >= 0 && sv < 1000; s = nextShell, sv++)
            {
                var sr = c.At(s);
                if (sr == null) break;
                var sh = c.Read(sr);
                nextShell = sh.Ptr();
                sh.Ptr();
                int face = sh.Ptr();
                int nextFace = -1;
                for (int fv = 0, f = face; f >= 0 && fv < 100; f = nextFace, fv++)
                {
                    var fr = c.At(f);
                    if (fr == null) break;
                    var fh = c.Read(fr);
                    nextFace = fh.Ptr();
                    fh.Ptr();
                    fh.Ptr();
                    fh.Ptr();
                    int so = fh.Ptr();
                    var surface = c.At(so);
                    if (surface == null) return null;
                    surfaces.Add(surface);
                }
            }
        }
        // A body with no faces, or with more than 40 faces, is never treated as a primitive.
        if (surfaces.Count == 0 || surfaces.Count > 40) return null;
        var v = mesh.Vertices;
        double span = 0;
        foreach (var p in v) span = Math.Max(span, (p - v[0]).Length3D);
        // The measuring tolerance is a millionth of the vertices' largest distance from the first
        // vertex, floored at 1e-9.
        double eps = Math.Max(span * 1e-6, 1e-9);
        int planes = surfaces.Count(s => s.Type == "plane-surface");
        // One sphere-surface makes the ball: centre, radius, uv origin and pole are stored, and the
        // radius is measured as the vertices' mean distance from the centre.
        CadSolidPrimitive? solid = null;
        if (surfaces.Count == 1 && surfaces[0].Type == "sphere-surface")
        {
            var rd = c.Read(surfaces[0]);
            var center = toPoint(rd.Point()); rd.Num();
            rd.Point(); var pole = toDirection(rd.Point());
            // The radius is taken from the mesh, not from the stored radius, so the vertices
            // decide the ball's size.
            double radius = v.Average(p => (p - center).Length3D);
            solid = CadPrimitives96.Make(CadPrimitiveType.Sphere, center, pole.Length3D > .5 ? pole : CadVector.UnitZ, 0, 0, 0, radius);
        }
        else if (surfaces.Count == 1 && surfaces[0].Type == "torus-surface")
        {
            // The radii are measured from the vertices' distances to the axis: the tube radius is
            // half their spread and the ring radius its middle.
            var rd = c.Read(surfaces[0]);
            var center = toPoint(rd.Point());
            var axis = toDirection(rd.Point());
            double max = 0, min = double.MaxValue;
            foreach (var p in v)
            {
                var w = p - center;
                double a = CadVector.Dot(w, axis);
                max = Math.Max(max, (w - axis * a).Length3D);
                min = Math.Min(min, (w - axis * a).Length3D);
            }
            // The ring radius is min + major, the middle of the distances; with distances 3 and 7,
            // the tube radius is 2 and the ring radius 5.
            double major = (max - min) / 2;
            if (major > eps) solid = CadPrimitives96.Make(CadPrimitiveType.Torus, center, axis, 0, 0, 0, min + major, 0, major);
        }
        else
        {
            // One cone-surface with one or two planes is a cylinder or a cone; its height and end
            // radii are measured from the vertices along the stored axis.
            bool conical = surfaces.Count(s => s.Type == "cone-surface") == 1
                && planes == surfaces.Count - 1 && planes is >= 1 and <= 2;
            if (conical)
            {
            var rd = c.Read(surfaces.First(s => s.Type == "cone-surface"));
            var apex = toPoint(rd.Point());
            var axis = toDirection(rd.Point());
            // The radius at a height along the axis is that of the widest vertex within ten
            // tolerances of the height.
            double Radius(double level)
            {
                double r = 0;
                foreach (var p in v)
                {
                    var w = p - apex;
                    double h = CadVector.Dot(w, axis);
                    // A vertex counts for a level when it lies within ten measuring tolerances of
                    // it along the axis.
                    if (Math.Abs(h - level) <= eps * 10) r = Math.Max(r, (w - axis * h).Length3D);
                }
                return r;
            }
            double low = double.MaxValue, high = double.MinValue;
            foreach (var p in v)
            {
                double h = CadVector.Dot(p - apex, axis);
                low = Math.Min(low, h);
                high = Math.Max(high, h);
            }
            double radiusLow = Radius(low);
            double radiusHigh = Radius(high);
            double height = high - low;
            if (height > eps && Math.Max(radiusLow, radiusHigh) > eps)
            {
                // The end radii must agree within a hundred tolerances, and both end planes must
                // be present, for a cylinder.
                if (Math.Abs(radiusLow - radiusHigh) <= eps * 100 && planes == 2)
                    solid = CadPrimitives96.Make(CadPrimitiveType.Cylinder, apex + axis * low, axis, 0, 0, height, radiusLow);
                else if (radiusLow >= radiusHigh)
                    solid = CadPrimitives96.Make(CadPrimitiveType.Cone, apex + axis * low, axis, 0, 0, height, radiusLow, radiusHigh);
                else
                    solid = CadPrimitives96.Make(CadPrimitiveType.Cone, apex + axis * high, axis * -1, 0, 0, height, radiusHigh, radiusLow);
            }
            }
            // Four or more planes and nothing else: a box, a wedge or a pyramid.
            else if (planes == surfaces.Count && surfaces.Count >= 4)
            {
                solid = PlanarPrimitive(surfaces.Select(s => { var rd = c.Read(s); return (toPoint(rd.Point()), toDirection(rd.Point())); }).ToList(), v, eps);
            }
        }
        // A primitive that is found is handed on together with the mesh; when none is found the
        // result is null.
        return solid == null ? null : CadPrimitives96.Anchored(solid, mesh);
    }

    // A body bounded only by planes (each given by a point and its normal): a box of six planes and
    // eight vertices, a wedge of five planes and six vertices, or a pyramid whose base plane holds
    // every vertex but the apex.
    private static CadSolidPrimitive? PlanarPrimitive(List<(CadPoint, CadPoint)> planes, List<CadPoint> v, double tolerance)
    {
        CadPoint Upward(CadPoint axis, CadPoint world) => CadVector.Dot(axis, world) < 0 ? axis * -1 : axis;
        (double low, double high) Fit(CadPoint axis)
        {
            double low = double.MaxValue, high = double.MinValue;
            foreach (var p in v)
            {
                double d = CadVector.Dot(p, axis);
                low = Math.Min(low, d);
                high = Math.Max(high, d);
            }
            return (low, high);
        }
        // A normal whose low end holds four vertices is kept; otherwise it is turned around.
        CadPoint Oriented(CadPoint normal)
        {
            var (low, _) = Fit(normal);
            // The comparison uses the absolute tolerance passed in, so the low end must hold
            // exactly four vertices for the normal to stay as it is.
            return v.Count(p => Math.Abs(CadVector.Dot(p, normal) - low) <= tolerance) != 4 ? normal * -1 : normal;
        }
        bool Square(CadPoint dx, CadPoint dy) => Math.Abs(CadVector.Dot(dx, dy)) < 1e-6;
        if (planes.Count == 6 && v.Count == 8)
        {
            // A box has three mutually square normal directions.
            var normals = new List<CadPoint>();
            foreach (var (_, n) in planes)
                if (!normals.Any(d => Parallel(d, n))) normals.Add(n);
            if (normals.Count != 3 || !Square(normals[0], normals[1]) || !Square(normals[0], normals[2]) || !Square(normals[1], normals[2]))
                return null;
            // The normal nearest the world Z axis becomes the box's up direction, turned to point
            // up; the one nearest X among the rest becomes its length.
            CadPoint z = Upward(normals.MaxBy(d => Math.Abs(d.Z)), CadVector.UnitZ);
            var x = Upward(normals.Where(d => !Parallel(d, z)).MaxBy(d => Math.Abs(d.X)), CadVector.UnitX);
            CadPoint y = CadVector.Cross(z, x);
            var (x0, x1) = Fit(x);
            var (y0, y1) = Fit(y);
            var (z0, z1) = Fit(z);
            // The centre is the middle of the box in X and Y but sits on its lowest Z level, the
            // base.
            var center = x * ((x0 + x1) / 2) + y * ((y0 + y1) / 2) + z * z0;
            return CadPrimitives96.Make(CadPrimitiveType.Box, center, z, x1 - x0, y1 - y0, z1 - z0, 0, 0, 0, 0, x);
        }
        if (planes.Count == 5 && v.Count == 6)
        {
            // The wedge: its two parallel planes are the triangular ends, and of the other three
            // normals the two square to each other and to the ends give its base and its back.
            int i0 = -1, i1 = -1;
            for (int i = 0; i < 5 && i0 < 0; i++)
            {
                for (int j = i + 1; j < 5; j++)
                {
                    if (!Parallel(planes[i].Item2, planes[j].Item2)) continue;
                    i0 = i; i1 = j;
                    break;
                }
            }
            if (i0 < 0) return null;
            var normal = planes[i0].Item2;
            var direct = planes.Where((_, k) => k != i0 && k != i1).Select(p => p.Item2).ToList();
            var pair = new List<CadPoint>();
            for (int i = 0; i < 3; i++)
            {
                for (int j = i + 1; j < 3; j++)
                {
                    if (!Square(direct[i], direct[j]) || !Square(direct[i], normal) || !Square(direct[j], normal)) continue;
                    pair.Add(direct[i]);
                    pair.Add(direct[j]);
                }
            }
            // Exactly one of the three pairs must be square to each other and to the end normal;
            // anything else is not a wedge.
            if (pair.Count != 2) return null;
            var baseNormal = pair.MaxBy(d => Math.Abs(d.Z));
            var side = pair.First(d => !d.Equals(baseNormal));
            var z = Oriented(baseNormal);
            var x = Oriented(side);
            // The end direction is rebuilt from the oriented base and back, so the three axes form
            // a right-handed frame.
            normal = CadVector.Cross(z, x);
            var (x0, x1) = Fit(x);
            var (y0, y1) = Fit(normal);
            var (z0, z1) = Fit(z);
            // The sloped face leaves exactly two vertices at the top of the low x end.
            if (v.Count(p => Math.Abs(CadVector.Dot(p, z) - z1) <= tolerance && Math.Abs(CadVector.Dot(p, x) - x0) <= tolerance) != 2) return null;
            var center = x * ((x0 + x1) / 2) + normal * ((y0 + y1) / 2) + z * z0;
            return CadPrimitives96.Make(CadPrimitiveType.Wedge, center, z, x1 - x0, y1 - y0, z1 - z0, 0, 0, 0, 0, x);
        }
        if (planes.Count == v.Count && v.Count >= 4)
        {
            // A pyramid: one plane holds every vertex but the apex, those base vertices lie on a
            // circle about their centre, and the apex stands straight above that centre.
            foreach (var (o, n) in planes)
            {
                bool Owned(CadPoint p) => Math.Abs(CadVector.Dot(p - o, n)) <= tolerance;
                var onPlane = v.Where(Owned).ToList();
                // Only a plane that holds every vertex but one makes a pyramid, and the first such
                // plane decides it.
                if (onPlane.Count == v.Count - 1)
                {
                    var extreme = v.First(p => !Owned(p));
                    var center = new CadPoint(onPlane.Average(p => p.X), onPlane.Average(p => p.Y), onPlane.Average(p => p.Z));
                    var outward = CadVector.Dot(extreme - center, n) > 0 ? n : n * -1;
                    double height = CadVector.Dot(extreme - center, outward);
                    double radius = (onPlane[0] - center).Length3D;
                    // The base vertices must lie on one circle, and the apex over its centre,
                    // within a hundred tolerances each.
                    if (onPlane.Any(p => Math.Abs((p - center).Length3D - radius) > tolerance * 100) || (extreme - center - outward * height).Length3D > tolerance * 100)
                        return null;
                    return CadPrimitives96.Make(CadPrimitiveType.Pyramid, center, outward, 0, 0, height, radius, 0, 0, onPlane.Count, onPlane[0] - center);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Both vectors must be unit length: parallel means |a·b| is within 1e-6 of 1, in either
    /// direction.
    /// </summary>
    private static bool Parallel(CadPoint a, CadPoint b) => Math.Abs(Math.Abs(CadVector.Dot(a, b)) - 1) < 1e-6;

    // The largest extent of the file's points and of its spheres' and tori's bounds, used to scale
    // the default tolerance; 1 when there is none.
    private static double BodySize(CadAcisFile file, AcisRecord body)
    {
        // Every point record in the file counts toward the size, not only those of this body.
        var points = file.Records.Where(r => r.Type == "point").Select(r => new Reader(r.Fields, file.FieldOffset).Point()).ToList();
        foreach (var r in file.Records)
        {
            var read = new Reader(r.Fields, file.FieldOffset);
            switch (r.Type)
            {
                case "sphere-surface":
                {
                    var center = read.Point();
                    double radius = Math.Abs(read.Num());
                    points.Add(center - new CadPoint(radius, radius, radius));
                    points.Add(center + new CadPoint(radius, radius, radius));
                    break;
                }
                case "torus-surface":
                {
                    var center = read.Point();
                    read.Point();
                    // A torus reaches its ring radius plus its tube radius from the centre in
                    // every direction.
                    double reach = Math.Abs(read.Num()) + Math.Abs(read.Num());
                    points.Add(center - new CadPoint(reach, reach, reach));
                    points.Add(center + new CadPoint(reach, reach, reach));
                    break;
                }
            }
        }
        // With fewer than two points, or no extent at all, the size is 1, which gives a default
        // tolerance of 0.001.
        if (points.Count < 2) return 1;
        double size = Math.Max(points.Max(p => p.X) - points.Min(p => p.X), Math.Max(points.Max(p => p.Y) - points.Min(p => p.Y), points.Max(p => p.Z) - points.Min(p => p.Z)));
        return size > 0 ? size : 1;
    }

    private static void Apply(Context c, AcisRecord t, CadMeshData mesh)
    {
        var read = c.Read(t);
        CadPoint a, b, d, origin;
        // The matrix rows and the translation are stored as points or as separate numbers; an
        // optional scale follows.
        if (read.Peek is CadPoint)
        {
            a = read.Point();
            b = read.Point();
            d = read.Point();
            origin = read.Point();
        }
        else
        {
            a = new CadPoint(read.Num(), read.Num(), read.Num());
            b = new CadPoint(read.Num(), read.Num(), read.Num());
            d = new CadPoint(read.Num(), read.Num(), read.Num());
            origin = new CadPoint(read.Num(), read.Num(), read.Num());
        }
        double scale = read.More ? read.Num() : 1;
        if (scale == 0) scale = 1;
        mesh.Vertices = mesh.Vertices.Select(p => new CadPoint(p.X * a.X + p.Y * b.X + p.Z * d.X, p.X * a.Y + p.Y * b.Y + p.Z * d.Y, p.X * a.Z + p.Y * b.Z + p.Z * d.Z) * scale + origin).ToList();
        // A matrix with a negative determinant mirrors the mesh, so every triangle's winding is
        // reversed to keep the normals pointing outward.
        if (CadVector.Dot(CadVector.Cross(a, b), d) < 0) mesh.Faces = mesh.Faces.Select(f => f.Reverse().ToArray()).ToList();
    }

    // --- Geometry -------------------------------------------------------------

    private static Surface? MakeSurface(Context c, AcisRecord record)
    {
        var r = c.Read(record);
        switch (record.Type)
        {
            case "plane-surface":
            {
                var origin = r.Point();
                var normal = r.Point();
                var uAxis = r.Point();
                r.Flag("reverse_v");  // v = normal × u: always consistent
                return new PlaneSurface(origin, normal, uAxis) { Curved = false };
            }
            case "cone-surface":
            {
                var center = r.Point();
                var axis = r.Point();
                var major = r.Point();
                // The number skipped here is the radius ratio, which ConeSurface does not use.
                r.Num();
                // The parameter range is read past and not used.
                Interval(r);
                double sine = r.Num();
                double cosine = r.Num();
                // An optional number before the reversal flag is skipped when it is present.
                if (r.Peek is double) r.Num();
                bool reversed = r.Flag("reversed");
                // A negative cosine means the stored normal points inwards, so the face is flipped.
                return new ConeSurface(center, axis, major, sine, cosine) { Reversed = reversed ^ cosine < 0 };
            }
            case "sphere-surface":
            {
                var center = r.Point();
                double radius = r.Num();
                var uvOrigin = r.Point();
                var pole = r.Point();
                return new SphereSurface(center, radius, uvOrigin, pole);
            }
            case "torus-surface":
            {
                var center = r.Point();
                var normal = r.Point();
                double major = r.Num();
                double minor = r.Num();
                var uvOrigin = r.Point();
                return new TorusSurface(center, normal, major, minor, uvOrigin);
            }
            case "spline-surface":
            {
                bool reversed = r.Flag("reversed");
                var spline = FindSurface(c, record.Fields);
                return spline == null ? null : new SplineSurface(spline) { Reversed = reversed };
            }
        }
        return null;
    }

    // Skips the two optional bounds of a parameter range: each is `F` followed by its value, or a
    // word for an infinite bound.
    private static void Interval(Reader r)
    {
        if (r.Flag("F")) r.Num();
        if (r.Flag("F")) r.Num();
    }

    // The B-spline data of a spline record is found by searching its fields, and the subtypes they
    // hold or refer to, for a `nubs`/`nurbs` word followed by numbers.
    private static AcisBSplineSurface? FindSurface(Context c, List<object> fields, int depth = 0)
    {
        // The search stops twelve subtypes deep, so reference cycles between subtypes cannot
        // recurse without end.
        if (depth > 12) return null;
        for (int i = 0; i < fields.Count; i++)
        {
            // At least eight fields must follow the word, so a stray nubs or nurbs in text is not
            // parsed as surface data.
            if (fields[i] is string word && word is "nubs" or "nurbs" && i + 8 < fields.Count && fields[i + 1] is double && fields[i + 2] is double)
            {
                var here = ParseSurface(fields, i);
                if (here != null) return here;
            }
            if (fields[i] is AcisSubtype sub)
            {
                // A ref subtype is followed through the file's shared subtype table; an index out
                // of range is searched in place instead.
                var inner = sub.Fields.Count >= 2 && sub.Fields[0] is "ref" && sub.Fields[1] is double x
                    && x >= 0 && x < c.File.Subtypes.Count
                    ? c.File.Subtypes[(int)x].Fields
                    : sub.Fields;
                var found = FindSurface(c, inner, depth + 1);
                if (found != null) return found;
            }
        }
        return null;
    }

    private static int Closure(object token) => token switch
    {
        string word => word.ToLowerInvariant() switch
        {
            "periodic" => 2,
            "closed" => 1,
            "open" => 0,
            _ => throw new FormatException()
        },
        double d when d is 0d or 1d or 2d => (int)d,
        _ => throw new FormatException()
    };

    // Knots are stored as value/multiplicity pairs in ascending order; the expanded list gets one
    // more copy of its first and of its last knot.
    private static List<double> Knots(List<object> f, ref int i, int distinct)
    {
        var knots = new List<double>();
        for (int k = 0; k < distinct; k++)
        {
            double value = (double)f[i++];
            double multiplicity = (double)f[i++];
            // A multiplicity that is fractional or below 1, or a value lower than the previous
            // knot, rejects the whole spline.
            if (multiplicity < 1 || multiplicity != Math.Floor(multiplicity) || knots.Count > 0 && value < knots[^1])
                throw new FormatException();
            for (int m = 0; m < (int)multiplicity; m++) knots.Add(value);
        }
        // Two values 0 and 1, each with multiplicity 3, give 0,0,0,0,1,1,1,1: the repeated end
        // knots the full knot vector needs.
        knots.Insert(0, knots[0]);
        knots.Add(knots[^1]);
        return knots;
    }

    private static CadPoint ReadPoint(List<object> f, ref int i)
    {
        if (f[i] is CadPoint point)
        {
            i++;
            return point;
        }
        // Coordinates given as separate fields take three slots, while a point field takes one.
        var p = new CadPoint(Convert.ToDouble(f[i], CultureInfo.InvariantCulture), Convert.ToDouble(f[i + 1], CultureInfo.InvariantCulture), Convert.ToDouble(f[i + 2], CultureInfo.InvariantCulture));
        i += 3;
        return p;
    }

    // `nubs`/`nurbs`, the U and V degrees, the U and V closures, two further values (no more than
    // 3 when numbers), the U and V knot counts, the two knot lists, then the control points in
    // V-major order, each followed by its weight when rational.
    private static AcisBSplineSurface? ParseSurface(List<object> f, int i)
    {
        try
        {
            bool rational = (string)f[i] == "nurbs";
            i++;
            int degreeU = (int)(double)f[i++];
            int degreeV = (int)(double)f[i++];
            // Degrees outside 1..25 reject the surface before any knots are read.
            if (degreeU < 1 || degreeV < 1 || degreeU > 25 || degreeV > 25) return null;
            int closureU = Closure(f[i++]);
            int closureV = Closure(f[i++]);
            // Either of the two values that exceeds 3 rejects the surface; values that are not
            // numbers are allowed.
            if (f[i] is double extraU && extraU > 3 || f[i + 1] is double extraV && extraV > 3) return null;
            i += 2;
            int countU = (int)Convert.ToDouble(f[i++], CultureInfo.InvariantCulture);
            int countV = (int)Convert.ToDouble(f[i++], CultureInfo.InvariantCulture);
            var knotsU = Knots(f, ref i, countU);
            var knotsV = Knots(f, ref i, countV);
            // The number of control points per direction is knots - degree - 1: eight knots at
            // degree 3 give four.
            int nu = knotsU.Count - degreeU - 1;
            int nv = knotsV.Count - degreeV - 1;
            // At least two control points per direction and at most a million in all are accepted.
            if (nu < 2 || nv < 2 || nu * nv > 1000000) return null;
            var surface = new AcisBSplineSurface
            {
                DegreeU = degreeU,
                DegreeV = degreeV,
                KnotsU = knotsU.ToArray(),
                KnotsV = knotsV.ToArray(),
                Points = new CadPoint[nu, nv],
                PeriodicU = closureU >= 1,
                PeriodicV = closureV >= 1
            };
            if (rational) surface.Weights = new double[nu, nv];
            for (int s = 0; s < nv; s++)
            {
                for (int t = 0; t < nu; t++)
                {
                    // The U index changes fastest, so the control points are read V-major into
                    // Points[u, v].
                    surface.Points[t, s] = ReadPoint(f, ref i);
                    if (rational) surface.Weights[t, s] = Convert.ToDouble(f[i++], CultureInfo.InvariantCulture);
                }
            }
            return surface;
        }
        catch (Exception ex) when (ex is InvalidCastException or ArgumentOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    private static AcisBSplineCurve? FindCurve(Context c, List<object> fields, int depth = 0)
    {
        if (depth > 12) return null;
        for (int i = 0; i < fields.Count; i++)
        {
            if (fields[i] is string word && word is "nubs" or "nurbs" && i + 3 < fields.Count && fields[i + 1] is double)
            {
                var here = ParseCurve(fields, i);
                if (here != null) return here;
            }
            if (fields[i] is AcisSubtype sub)
            {
                var inner = sub.Fields.Count >= 2 && sub.Fields[0] is "ref" && sub.Fields[1] is double x
                    && x >= 0 && x < c.File.Subtypes.Count
                    ? c.File.Subtypes[(int)x].Fields
                    : sub.Fields;
                var found = FindCurve(c, inner, depth + 1);
                if (found != null) return found;
            }
        }
        return null;
    }

    // `nubs`/`nurbs`, the degree, the closure, the knot count, the knot list, then the control
    // points, each followed by its weight when rational.
    private static AcisBSplineCurve? ParseCurve(List<object> f, int i)
    {
        try
        {
            bool rational = (string)f[i] == "nurbs";
            i++;
            int degree = (int)(double)f[i++];
            // The curve's closure is checked for validity but not kept.
            Closure(f[i++]);
            int count = (int)Convert.ToDouble(f[i++], CultureInfo.InvariantCulture);
            var knots = Knots(f, ref i, count);
            int n = knots.Count - degree - 1;
            if (n < 2) return null;
            var curve = new AcisBSplineCurve
            {
                Degree = degree,
                Knots = knots.ToArray(),
                Points = new CadPoint[n],
                Weights = rational ? new double[n] : null
            };
            for (int j = 0; j < n; j++)
            {
                curve.Points[j] = ReadPoint(f, ref i);
                if (rational) curve.Weights[j] = Convert.ToDouble(f[i++], CultureInfo.InvariantCulture);
            }
            return curve;
        }
        catch (Exception ex) when (ex is InvalidCastException or ArgumentOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    // --- Topology -------------------------------------------------------------

    private static CadPoint VertexPoint(Context c, int vertex)
    {
        var v = c.At(vertex);
        if (v == null) return default;
        // The vertex's last pointer field is its point record; with no pointer the default index 0
        // is used.
        int point = v.Fields.Skip(c.File.FieldOffset).OfType<AcisPointer>().LastOrDefault().Index;
        var record = c.At(point);
        if (record == null) return default;
        return c.Read(record).Point();
    }

    // Sample points along an edge's curve from its first vertex to its second, cached per edge; the
    // caller reverses them for a reversed coedge.
    private static List<CadPoint> EdgePoints(Context c, int edgeIndex)
    {
        // Each edge is sampled once per body, so faces that share an edge meet at the same points.
        if (c.EdgePoints.TryGetValue(edgeIndex, out var cached)) return cached;
        var edge = c.At(edgeIndex)!;
        var er = c.Read(edge);
        int vertex1 = er.Ptr();
        double s1 = er.Peek is double ? er.Num() : double.NaN;
        int vertex2 = er.Ptr();
        double s2 = er.Peek is double ? er.Num() : double.NaN;
        er.Ptr();
        int curve = er.Ptr();
        bool reversed = er.Flag("reversed");
        var a = VertexPoint(c, vertex1);
        var b = VertexPoint(c, vertex2);
        var pts = new List<CadPoint> { a };
        var cv = c.At(curve);
        if (cv != null && cv.Type != "straight-curve")
        {
            var cr = c.Read(cv);
            if (cv.Type == "ellipse-curve")
            {
                var center = cr.Point();
                var normal = CadVector.Normalize(cr.Point());
                var major = cr.Point();
                double ratio = cr.Num();
                double radius = major.Length3D;
                var xa = CadVector.Normalize(major);
                var yb = CadVector.Cross(normal, xa);
                double Angle(CadPoint p)
                {
                    var w = p - center;
                    // The angle is measured on the ellipse's own scale, the minor direction
                    // divided by the ratio, so it is the parameter angle and not the polar angle.
                    return Math.Atan2(CadVector.Dot(w, yb) / Math.Max(ratio, 1e-12), CadVector.Dot(w, xa));
                }
                double beginning = Angle(a), ending = Angle(b);
                // A forward edge sweeps counter-clockwise and a reversed one clockwise; equal ends
                // give a full turn.
                if (!reversed) { while (ending <= beginning + 1e-12) ending += 2 * Math.PI; }
                else while (ending >= beginning - 1e-12) ending -= 2 * Math.PI;
                // A closed edge whose parameters also coincide is degenerate and gets no sweep.
                if ((a - b).Length3D < c.Tolerance * 1e-3 && !double.IsNaN(s1) && !double.IsNaN(s2) && Math.Abs(s2 - s1) < 1e-9)
                    ending = beginning;
                double sweep = ending - beginning;
                // The step is the angle whose chord stays within the tolerance of the arc,
                // 2*acos(1 - tol/r), but at least 0.001 radians.
                double maxStep = Math.Max(1e-3, 2 * Math.Acos(Math.Clamp(1 - c.Tolerance / Math.Max(radius, 1e-12), -1, 1)));
                // Steps are at most 7.5 degrees each and between 1 and 4096 in number; a half
                // circle needs at least 24.
                int steps = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / Math.Min(maxStep, Math.PI / 24)), 1, 4096);
                for (int j = 1; j < steps; j++)
                {
                    double t = beginning + sweep * j / steps;
                    pts.Add(center + xa * (radius * Math.Cos(t)) + yb * (radius * ratio * Math.Sin(t)));
                }
            }
            else
            {
                var spline = FindCurve(c, cv.Fields);
                if (spline != null)
                {
                    // The edge's stored parameters bound the curve, negated for a reversed edge or
                    // curve; when they fall outside the curve's domain, the parameters nearest the
                    // vertices are used instead.
                    double first = double.IsNaN(s1) ? spline.Start : reversed ? -s1 : s1;
                    double last = double.IsNaN(s2) ? spline.End : reversed ? -s2 : s2;
                    var declared = cv.Fields.Skip(c.File.FieldOffset).FirstOrDefault();
                    if (declared is string sense && sense == "reversed" || declared is AcisBool { Value: true })
                    {
                        first = -first;
                        last = -last;
                    }
                    if (first < spline.Start - 1e-9 || first > spline.End + 1e-9
                        || last < spline.Start - 1e-9 || last > spline.End + 1e-9)
                    {
                        first = Nearest(spline, a);
                        last = Nearest(spline, b);
                        // When both vertices map to the same parameter, the edge is taken as the
                        // whole curve from that point.
                        if (Math.Abs(last - first) < 1e-12) last = first + (spline.End - spline.Start);
                    }
                    // Six samples per control point, at least sixteen.
                    int steps = Math.Clamp(Math.Max(16, spline.Points.Length * 6), 2, 4096);
                    // Interior samples only; the exact vertex positions are added at both ends.
                    for (int j = 1; j < steps; j++) pts.Add(spline.Eval(first + (last - first) * j / steps));
                }
            }
        }
        pts.Add(b);
        c.EdgePoints[edgeIndex] = pts;
        return pts;
    }

    // The curve parameter nearest a point, among 401 evenly spaced samples.
    private static double Nearest(AcisBSplineCurve curve, CadPoint p)
    {
        double best = double.MaxValue, where = curve.Start;
        const int n = 400;
        for (int i = 0; i <= n; i++)
        {
            double t = curve.Start + (curve.End - curve.Start) * i / n;
            double d = (curve.Eval(t) - p).Length3D;
            if (d < best) { best = d; where = t; }
        }
        return where;
    }

    // A face: its loops of coedges are sampled into 3D rings and triangulated on its surface, or as
    // flat polygons when its surface is not supported.
    private static void AddFace(Context c, AcisRecord face, CadMeshData mesh)
    {
        var fr = c.Read(face);
        fr.Ptr();             // next face
        int loop = fr.Ptr();  // loop
        fr.Ptr();             // shell
        fr.Ptr();             // subshell
        int surfacePtr = fr.Ptr();
        // The face's own flag is combined with the surface's sense to decide how triangles are
        // wound.
        bool reversed = fr.Flag("reversed");     // reversed (orientation flipped in the shell)
        fr.Flag("double");    // double-sided surface
        var surfaceRecord = c.At(surfacePtr);
        var surface = surfaceRecord == null ? null : MakeSurface(c, surfaceRecord);

        // Each loop's coedges are walked from its first one, with an edge's samples reversed when
        // its coedge is, and repeated points dropped.
        var loops = new List<List<CadPoint>>();
        int nl = -1;
        for (int lv = 0, l = loop; l >= 0 && lv < 100000; l = nl, lv++)
        {
            var lr = c.At(l);
            if (lr == null) break;
            var lh = c.Read(lr);
            nl = lh.Ptr();
            int coedge = lh.Ptr();
            var pts = new List<CadPoint>();
            int current = coedge;
            for (int ce = 0; ce < 100000; ce++)
            {
                var cr = c.At(current);
                if (cr == null) break;
                var ch = c.Read(cr);
                int nextCe = ch.Ptr();
                ch.Ptr();  // previous
                ch.Ptr();  // partner
                int edge = ch.Ptr();
                bool backward = ch.Flag("reversed");
                if (edge >= 0)
                {
                    var edgePts = EdgePoints(c, edge);
                    IEnumerable<CadPoint> seg = backward ? edgePts.AsEnumerable().Reverse() : edgePts;
                    foreach (var p in seg)
                    {
                        // Consecutive points within a ten-thousandth of the tolerance are merged,
                        // so shared edge ends are not repeated.
                        if (pts.Count != 0 && (pts[^1] - p).Length3D <= c.Tolerance * 1e-4) continue;
                        pts.Add(p);
                    }
                }
                current = nextCe;
                // A loop ends when it returns to its first coedge or reaches a null pointer.
                if (current == coedge || current < 0) break;
            }
            // A closing point that repeats the first one is dropped, so the ring is not closed
            // twice.
            if (pts.Count > 1 && (pts[0] - pts[^1]).Length3D <= c.Tolerance * 1e-4) pts.RemoveAt(pts.Count - 1);
            if (pts.Count >= 1) loops.Add(pts);
        }
        bool flip = reversed ^ (surface?.Reversed ?? false);
        if (surface == null) { AddFlat(loops, mesh, flip); return; }
        Triangulate(c, surface, loops, flip, mesh);
    }

    // Each ring of a face without a supported surface is triangulated as a flat polygon.
    private static void AddFlat(List<List<CadPoint>> loops, CadMeshData mesh, bool flip)
    {
        foreach (var ring in loops.Where(l => l.Count >= 3))
        {
            int baseIndex = mesh.Vertices.Count;
            mesh.Vertices.AddRange(ring);
            foreach (int[] t in CadSolids.Triangulate(ring))
            {
                mesh.Faces.Add(flip
                    ? new[] { baseIndex + t[0], baseIndex + t[2], baseIndex + t[1] }
                    : new[] { baseIndex + t[0], baseIndex + t[1], baseIndex + t[2] });
            }
        }
    }

    // Triangulates a face in its surface's parameter space: the loops are mapped to (u, v) and
    // unwrapped across periodic seams, scaled to the unit square, triangulated (on a grid of cells
    // sized to the surface's bending when it is curved), refined where a triangle edge strays from
    // the surface, and mapped back to 3D.
    private static void Triangulate(Context c, Surface surface, List<List<CadPoint>> loops, bool flip, CadMeshData mesh)
    {
        var uvLoops = new List<List<(double u, double v)>>();
        foreach (var ring in loops)
        {
            var uv = new List<(double u, double v)>();
            foreach (var p in ring)
            {
                var q = surface.Param(p);
                double u = q.u, v = q.v;
                if (uv.Count > 0)
                {
                    // Each sample is unwrapped next to the previous one, so a loop crossing the
                    // seam runs on past pi instead of jumping.
                    if (surface.PeriodU > 0) u = Unwrap(u, uv[^1].u, surface.PeriodU);
                    if (surface.PeriodV > 0) v = Unwrap(v, uv[^1].v, surface.PeriodV);
                }
                uv.Add((u, v));
            }
            uvLoops.Add(uv);
        }
        // A loop that goes around the V period while none goes around U is handled with U and V
        // exchanged.
        if (surface is not SwappedSurface && uvLoops.Any(uv => surface.PeriodV > 0 && uv.Count > 1 && Math.Abs(Unwrap(uv[0].v, uv[^1].v, surface.PeriodV) - uv[0].v) > surface.PeriodV * 0.5)
            && !uvLoops.Any(uv => surface.PeriodU > 0 && uv.Count > 1 && Math.Abs(Unwrap(uv[0].u, uv[^1].u, surface.PeriodU) - uv[0].u) > surface.PeriodU * 0.5))
        {
            Triangulate(c, new SwappedSurface(surface), loops, flip, mesh);
            return;
        }
        // Loops that close in parameter space are used as they are; those that go around the U
        // period are opened at the seam below.
        var simple = new List<List<(double u, double v, CadPoint? point)>>();
        var open = new List<(List<(double u, double v)> uv, List<CadPoint> points)>();
        for (int k = 0; k < uvLoops.Count; k++)
        {
            var uv = uvLoops[k];
            // The span is how far the loop's last sample lies from its first once unwrapped; more
            // than half a period means the loop goes around the surface.
            double span = surface.PeriodU > 0 && uv.Count > 1 ? Unwrap(uv[0].u, uv[^1].u, surface.PeriodU) - uv[0].u : 0;
            if (Math.Abs(span) > surface.PeriodU * 0.5 && surface.PeriodU > 0)
                open.Add((uv, loops[k]));
            else
            {
                var ring = loops[k];
                simple.Add(uv.Select((q, i) => (q.u, q.v, (CadPoint?)ring[i])).ToList());
            }
        }
        // Any swap has already happened by now, so the U period is the one that wraps.
        double period = surface.PeriodU;
        // A face without loops covers its whole sphere or torus.
        if (loops.Count == 0)
        {
            if (surface is SphereSurface)
                simple.Add(new List<(double u, double v, CadPoint? point)>
                {
                    (-Math.PI, -Math.PI / 2, null), (Math.PI, -Math.PI / 2, null), (Math.PI, Math.PI / 2, null), (-Math.PI, Math.PI / 2, null)
                });
            else if (surface is TorusSurface)
                simple.Add(new List<(double u, double v, CadPoint? point)>
                {
                    (-Math.PI, -Math.PI, null), (Math.PI, -Math.PI, null), (Math.PI, Math.PI, null), (-Math.PI, Math.PI, null)
                });
            else return;
        }
        if (open.Count > 0)
        {
            double u0 = open[0].uv[0].u;
            var runs = open.Select(w => SeamPath(w.uv, w.points, u0, period)).ToList();
            if (runs.Count >= 2)
            {
                // Two loops around the seam, such as the two ends of a band: one runs forward and
                // the other backward, joined into one ring.
                var first = runs[0];
                var second = runs[1];
                // The first run is set to rise in u and the second to fall, so joined end to end
                // they bound one band.
                if (first[^1].u < first[0].u) first.Reverse();
                if (second[^1].u > second[0].u) second.Reverse();
                // The second run is shifted by whole periods to start next to where the first
                // ends.
                double shift = Math.Round((first[^1].u - second[0].u) / period) * period;
                if (shift != 0) second = second.Select(p => (p.u + shift, p.v, p.point)).ToList();
                simple.Add([.. first, .. second]);
            }
            else
            {
                // One loop around the seam, such as the rim of a dome: it is closed by a cap at the
                // surface's V limit on the face's side, or one period beyond it.
                var run = runs[0];
                if (run[^1].u < run[0].u) run.Reverse();
                double middle = run.Average(p => p.v);
                double side = InteriorSide(surface, open[0].points, flip, open[0].uv);
                // A sphere's cap is always its pole on the face's side; for other surfaces a
                // missing V limit puts the cap one period from the loop's mean V.
                double cap = surface.VLimits is { } limits
                    ? side > 0 ? Math.Max(limits.t0, limits.t1) : Math.Min(limits.t0, limits.t1)
                    : middle + side * period;
                if (surface is SphereSurface) cap = side > 0 ? Math.PI / 2 : -Math.PI / 2;
                run.Add((run[^1].u, cap, null));
                run.Add((run[0].u, cap, null));
                simple.Add(run);
            }
        }
        if (simple.Count == 0) return;
        // All rings are moved by whole periods next to the first.
        if (period > 0 && simple.Count > 1)
        {
            double seam = simple[0].Average(p => p.u);
            for (int k = 1; k < simple.Count; k++)
            {
                // Each later ring is moved to within half a period of the first ring's mean u, so
                // holes sit inside their outer ring.
                double shift = Math.Round((seam - simple[k].Average(p => p.u)) / period) * period;
                if (shift != 0) simple[k] = simple[k].Select(p => (p.u + shift, p.v, p.point)).ToList();
            }
        }
        var us = simple.SelectMany(r => r).Select(p => p.u).ToList();
        var vs = simple.SelectMany(r => r).Select(p => p.v).ToList();
        // U and V are scaled to a unit span, so the triangulator and key rounding work on ranges
        // near 0..1.
        double su = Math.Max(1e-12, us.Max() - us.Min());
        double sv = Math.Max(1e-12, vs.Max() - vs.Min());
        var grown = simple.Select(r => (IReadOnlyList<CadPoint>)r.Select(p => new CadPoint(p.u / su, p.v / sv, 0)).ToList()).ToList();
        var at = new Dictionary<(long, long), CadPoint>();
        foreach (var ring in simple)
            foreach (var p in ring)
                if (p.point is { } point) at[Key(p.u / su, p.v / sv)] = point;
        // A sampled point keeps its exact 3D position; any other point is evaluated on the surface.
        CadPoint Seed(CadPoint q) => at.TryGetValue(Key(q.X, q.Y), out var known) ? known : surface.Eval(q.X * su, q.Y * sv);

        // A flat face is triangulated whole; a curved one cell by cell of a grid sized to how much
        // the surface bends in each direction.
        var lines = new List<CadPoint>();
        try
        {
            if (!surface.Curved)
            {
                lines = CadTriangulator.Triangulate(grown);
            }
            else
            {
                double x0 = grown.SelectMany(l => l).Min(p => p.X), x1 = grown.SelectMany(l => l).Max(p => p.X);
                double y0 = grown.SelectMany(l => l).Min(p => p.Y), y1 = grown.SelectMany(l => l).Max(p => p.Y);
                // Cell counts depend on bending, up to 256 by 256 cells on a strongly curved face.
                int xParts = Divisions(c, surface, x0, x1, y0, y1, su, sv, true);
                int yParts = Divisions(c, surface, x0, x1, y0, y1, su, sv, false);
                var band = new List<(List<CadPoint> ring, double min, double max)>();
                for (int s = 0; s < xParts; s++)
                {
                    double left = x0 + (x1 - x0) * s / xParts, right = x0 + (x1 - x0) * (s + 1) / xParts;
                    band.Clear();
                    foreach (var whole in grown)
                    {
                        var part = ClipRange(whole, true, left, right);
                        if (part.Count == 0) continue;
                        double low = double.PositiveInfinity, high = double.NegativeInfinity;
                        foreach (var p in part) { low = Math.Min(low, p.Y); high = Math.Max(high, p.Y); }
                        band.Add((part, low, high));
                    }
                    if (band.Count == 0) continue;
                    for (int t = 0; t < yParts; t++)
                    {
                        double bottom = y0 + (y1 - y0) * t / yParts, top = y0 + (y1 - y0) * (t + 1) / yParts;
                        List<IReadOnlyList<CadPoint>>? rings = null;
                        foreach (var (ring, min, max) in band)
                        {
                            // Pieces that miss the row in V are skipped before they are clipped.
                            if (max < bottom || min > top) continue;
                            var tile = ClipRange(ring, false, bottom, top);
                            if (tile.Count >= 3) (rings ??= []).Add(tile);
                        }
                        if (rings != null) lines.AddRange(CadTriangulator.Triangulate(rings));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // If the triangulator rejects the rings, the face gets no triangles, and the rest of
            // the body goes on.
            return;
        }
        var triangles = new List<(CadPoint a, CadPoint b, CadPoint d)>();
        for (int i = 0; i + 2 < lines.Count; i += 3) triangles.Add((lines[i], lines[i + 1], lines[i + 2]));

        // Edges between two sampled boundary points are never split.
        var boundary = new HashSet<((long, long), (long, long))>();
        for (int k = 0; k < simple.Count; k++)
            for (int i = 0; i < simple[k].Count; i++)
            {
                int j = (i + 1) % simple[k].Count;
                if (simple[k][i].point == null || simple[k][j].point == null) continue;
                boundary.Add(EdgeKey(grown[k][i], grown[k][j]));
            }
        // Refinement runs only for curved faces with fewer than 64 triangles; denser grids are
        // taken as fine enough.
        if (surface.Curved && triangles.Count < 64)
        {
            // An edge whose midpoint on the surface is farther than the tolerance from the middle of
            // its ends is halved, in up to four passes.
            for (int pass = 0; pass < 4; pass++)
            {
                var next = new HashSet<((long, long), (long, long))>();
                foreach (var (a, b, d) in triangles)
                {
                    foreach (var (p, q) in new[] { (a, b), (b, d), (d, a) })
                    {
                        var key = EdgeKey(p, q);
                        // An edge that is marked once is not measured again in the same pass.
                        if (boundary.Contains(key) || next.Contains(key)) continue;
                        var halfway = new CadPoint((p.X + q.X) / 2, (p.Y + q.Y) / 2, 0);
                        if ((surface.Eval(halfway.X * su, halfway.Y * sv) - (Seed(p) + Seed(q)) * 0.5).Length3D > c.Tolerance)
                            next.Add(key);
                    }
                }
                // Refinement stops when nothing needs splitting, or once there are more than
                // 200000 triangles.
                if (next.Count == 0 || triangles.Count > 200000) break;
                var done = new List<(CadPoint a, CadPoint b, CadPoint d)>();
                foreach (var t in triangles) Split(t, next, done);
                triangles = done;
            }
        }
        // Each triangle is wound to agree with the surface normal, turned around when flipped.
        foreach (var (a, b, d) in triangles)
        {
            var pa = Seed(a);
            var pb = Seed(b);
            var pd = Seed(d);
            var cross = CadVector.Cross(pb - pa, pd - pa);
            // Triangles with almost no 3D area are dropped, for example at a sphere's pole.
            if (cross.Length3D < 1e-20) continue;
            var centroid = new CadPoint((a.X + b.X + d.X) / 3, (a.Y + b.Y + d.Y) / 3, 0);
            var normal = surface.Normal(centroid.X * su, centroid.Y * sv) * (flip ? -1 : 1);
            int start = mesh.Vertices.Count;
            mesh.Vertices.Add(pa);
            mesh.Vertices.Add(pb);
            mesh.Vertices.Add(pd);
            // Each triangle gets three vertices of its own; Weld later merges the ones that
            // coincide.
            mesh.Faces.Add(CadVector.Dot(cross, normal) >= 0 ? new[] { start, start + 1, start + 2 } : new[] { start, start + 2, start + 1 });
        }
    }

    // How many equal parts a scaled parameter range needs along U (or V) so that, at three
    // stations across the other direction, each part's midpoint lies within the tolerance of its
    // chord and its end normals turn by less than ten degrees; doubling from 1 up to 256.
    private static int Divisions(Context c, Surface surface, double uMin, double uMax, double vMin, double vMax, double su, double sv, bool alongU)
    {
        int need = 1;
        foreach (double fraction in new[] { 0.1, 0.5, 0.9 })
        {
            CadPoint Probe(double t) => alongU
                ? surface.Eval((uMin + (uMax - uMin) * t) * su, (vMin + (vMax - vMin) * fraction) * sv)
                : surface.Eval((uMin + (uMax - uMin) * fraction) * su, (vMin + (vMax - vMin) * t) * sv);
            CadPoint Normal(double t) => alongU
                ? surface.Normal((uMin + (uMax - uMin) * t) * su, (vMin + (vMax - vMin) * fraction) * sv)
                : surface.Normal((uMin + (uMax - uMin) * fraction) * su, (vMin + (vMax - vMin) * t) * sv);
            int count = 1;
            // The count doubles 1, 2, 4 ... and stops at 256 even if that is still not fine
            // enough.
            for (; count < 256; count *= 2)
            {
                bool fine = true;
                for (int s = 0; s < count && fine; s++)
                {
                    double low = s / (double)count, high = (s + 1) / (double)count;
                    var midpoint = Probe((low + high) / 2);
                    var chord = (Probe(low) + Probe(high)) * 0.5;
                    if ((midpoint - chord).Length3D > c.Tolerance
                        || CadVector.Dot(Normal(low), Normal(high)) < Math.Cos(10 * Math.PI / 180)) fine = false;
                }
                if (fine) break;
            }
            need = Math.Max(need, count);
        }
        return Math.Clamp(need, 1, 256);
    }

    // Clips a ring to the band min..max along X (or Y).
    public static List<CadPoint> ClipRange(IReadOnlyList<CadPoint> ring, bool alongX, double min, double max)
    {
        var low = ClipSide(ring, alongX, min, keepAbove: true);
        // The low side is clipped first; an empty result skips the second clip.
        return low.Count == 0 ? low : ClipSide(low, alongX, max, keepAbove: false);
    }

    private static List<CadPoint> ClipSide(IReadOnlyList<CadPoint> input, bool alongX, double limit, bool keepAbove)
    {
        var output = new List<CadPoint>(input.Count + 4);
        for (int i = 0; i < input.Count; i++)
        {
            var p = input[i];
            var q = input[(i + input.Count - 1) % input.Count];
            double a = alongX ? p.X : p.Y;
            double b = alongX ? q.X : q.Y;
            bool pIn = keepAbove ? a >= limit : a <= limit;
            bool qIn = keepAbove ? b >= limit : b <= limit;
            if (pIn)
            {
                // Where a side crosses the limit, the crossing point is added at the limit, so the
                // clipped ring stays closed.
                if (!qIn) output.Add(Cut(q, p, b, a));
                output.Add(p);
            }
            else if (qIn)
            {
                output.Add(Cut(q, p, b, a));
            }
        }
        return output;

        CadPoint Cut(CadPoint a, CadPoint b, double ca, double cb)
        {
            // The crossing is the fraction of the way from a to b at which the coordinate reaches
            // the limit.
            double t = (limit - ca) / (cb - ca);
            return new CadPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0);
        }
    }

    // Clips a ring to the rectangle x0..x1, y0..y1, one side at a time.
    public static List<CadPoint> ClipToCell(IReadOnlyList<CadPoint> ring, double x0, double x1, double y0, double y1)
    {
        var output = ring.ToList();
        var sides = new (Func<CadPoint, bool> inside, Func<CadPoint, CadPoint, CadPoint> cut)[]
        {
            (p => p.X >= x0, (a, b) => Lerp(a, b, (x0 - a.X) / (b.X - a.X))),
            (p => p.X <= x1, (a, b) => Lerp(a, b, (x1 - a.X) / (b.X - a.X))),
            (p => p.Y >= y0, (a, b) => Lerp(a, b, (y0 - a.Y) / (b.Y - a.Y))),
            (p => p.Y <= y1, (a, b) => Lerp(a, b, (y1 - a.Y) / (b.Y - a.Y)))
        };
        foreach (var (inside, cut) in sides)
        {
            if (output.Count == 0) break;
            var input = output;
            output = [];
            for (int i = 0; i < input.Count; i++)
            {
                var p = input[i];
                var prev = input[(i + input.Count - 1) % input.Count];
                bool pIn = inside(p), prevIn = inside(prev);
                if (pIn)
                {
                    if (!prevIn) output.Add(cut(prev, p));
                    output.Add(p);
                }
                else if (prevIn)
                {
                    output.Add(cut(prev, p));
                }
            }
        }
        return output;
    }

    private static CadPoint Lerp(CadPoint a, CadPoint b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0);
    private static (long, long) Key(double u, double v) => ((long)Math.Round(u * 1e9), (long)Math.Round(v * 1e9));

    private static ((long, long), (long, long)) EdgeKey(CadPoint a, CadPoint b)
    {
        var k1 = Key(a.X, a.Y);
        var k2 = Key(b.X, b.Y);
        // Both ends are put in order, so an edge has the same key whichever way it is walked.
        return k1.CompareTo(k2) < 0 ? (k1, k2) : (k2, k1);
    }

    // Splits a triangle at the midpoints of its marked edges: one marked edge gives two triangles,
    // two give three and all three give four.
    private static void Split(
        (CadPoint a, CadPoint b, CadPoint d) t,
        HashSet<((long, long), (long, long))> split,
        List<(CadPoint a, CadPoint b, CadPoint d)> output)
    {
        CadPoint M(CadPoint x, CadPoint y) => new((x.X + y.X) / 2, (x.Y + y.Y) / 2, 0);
        var (a, b, d) = t;
        bool ab = split.Contains(EdgeKey(a, b));
        bool bd = split.Contains(EdgeKey(b, d));
        bool da = split.Contains(EdgeKey(d, a));
        int count = (ab ? 1 : 0) + (bd ? 1 : 0) + (da ? 1 : 0);
        if (count == 0) { output.Add(t); return; }
        if (count == 3)
        {
            var i = M(a, b);
            var j = M(b, d);
            var m = M(d, a);
            output.Add((a, i, m));
            output.Add((i, b, j));
            output.Add((m, j, d));
            output.Add((i, j, m));
            return;
        }
        if (count == 1)
        {
            // The points are turned so the marked edge is always a to b.
            if (bd) { var tmp = a; a = b; b = d; d = tmp; }
            else if (da) { var tmp = d; d = b; b = a; a = tmp; }
            var i = M(a, b);
            output.Add((a, i, d));
            output.Add((i, b, d));
            return;
        }
        // The points are turned so the two marked edges are always a-b and b-d.
        if (!ab) { var tmp = b; b = d; d = a; a = tmp; }
        else if (!bd) { var tmp = d; d = b; b = a; a = tmp; }
        var cut = M(a, b);
        var bot = M(b, d);
        output.Add((cut, b, bot));
        output.Add((a, cut, bot));
        output.Add((a, bot, d));
    }

    // Shifts a parameter by whole periods into continuity with the previous sample, so a loop
    // that crosses the seam tessellates as one continuous band instead of jumping.
    private static double Unwrap(double value, double previous, double period)
    {
        while (value - previous > period / 2) value -= period;
        while (previous - value > period / 2) value += period;
        return value;
    }

    // A loop that goes around the seam, started at the sample nearest u0, unwrapped into one
    // continuous run and closed by its first sample one period on.
    private static List<(double u, double v, CadPoint? point)> SeamPath(List<(double u, double v)> uv, List<CadPoint> points, double u0, double period)
    {
        var path = uv.Select((q, i) => (q.u, q.v, new CadPoint?(points[i]))).ToList();
        int nearest = 0;
        double best = double.MaxValue;
        for (int i = 0; i < path.Count; i++)
        {
            double d = Math.Abs(Math.IEEERemainder(path[i].u - u0, period));
            if (d < best) { best = d; nearest = i; }
        }
        var a = path.Skip(nearest).Concat(path.Take(nearest)).ToList();
        var walk = new List<(double u, double v, CadPoint? point)> { a[0] };
        for (int i = 1; i < a.Count; i++)
            walk.Add((Unwrap(a[i].u, walk[^1].u, period), a[i].v, a[i].Item3));
        var line = walk[0];
        double closing = Unwrap(line.u, walk[^1].u, period);
        // If the walk comes back within half a period of its start, it is closed one full period
        // on, in the direction it travelled.
        if (Math.Abs(closing - line.u) < period * 0.5) closing = line.u + Math.Sign(walk[^1].u - line.u) * period;
        walk.Add((closing, line.v, line.point));
        return walk;
    }

    // The side of a seam-crossing loop on which the face lies: 1 when a step from the loop's middle
    // toward the face's inside (the oriented surface normal crossed with the loop's direction)
    // raises V, otherwise -1.
    private static double InteriorSide(Surface surface, List<CadPoint> loop, bool flip, List<(double, double)> uv)
    {
        int i = loop.Count / 2;
        int j = (i + 1) % loop.Count;
        var edit = loop[j] - loop[i];
        var e = uv[i];
        var along = CadVector.Cross(surface.Normal(e.Item1, e.Item2) * (flip ? -1 : 1), edit);
        // A degenerate step gives side 1.
        if (along.Length3D < 1e-15) return 1;
        double step = Math.Max(1e-9, edit.Length3D);
        return surface.Param(loop[i] + CadVector.Normalize(along) * step).Item2 >= e.Item2 ? 1 : -1;
    }

    // --- Surfaces ---------------------------------------------------------------

    // A surface's parameterisation: the point at (u, v), the (u, v) of a point, and the normal.
    private abstract class Surface
    {
        public double PeriodU, PeriodV;
        public abstract CadPoint Eval(double u, double v);
        public abstract (double u, double v) Param(CadPoint p);
        public virtual CadPoint Normal(double u, double v)
        {
            // Central differences use a step of 1e-5, scaled up for large parameters; a zero cross
            // product gives UnitZ.
            double step = 1e-5 * Math.Max(1, Math.Max(Math.Abs(u), Math.Abs(v)));
            var du = Eval(u + step, v) - Eval(u - step, v);
            var dv = Eval(u, v + step) - Eval(u, v - step);
            var n = CadVector.Cross(du, dv);
            return n.Length3D < 1e-18 ? CadVector.UnitZ : CadVector.Normalize(n);
        }
        public virtual (double t0, double t1)? VLimits => null;
        public bool Curved = true;
        public bool Reversed;
    }

    private sealed class PlaneSurface : Surface
    {
        private readonly CadPoint _origin;
        private readonly CadPoint _u;
        private readonly CadPoint _n;
        public PlaneSurface(CadPoint origin, CadPoint normal, CadPoint uAxis)
        {
            _origin = origin;
            _u = CadVector.Normalize(uAxis);
            _n = CadVector.Normalize(normal);
        }
        private CadPoint V => CadVector.Cross(_n, _u);
        public override CadPoint Eval(double u, double v) => _origin + _u * u + V * v;
        public override (double u, double v) Param(CadPoint p) => (CadVector.Dot(p - _origin, _u), CadVector.Dot(p - _origin, V));
        public override CadPoint Normal(double u, double v) => _n;
    }

    // A cone, or with a zero slope a cylinder: u is the angle around the axis and v the height
    // along it, at radius + v * sine/cosine.
    private sealed class ConeSurface : Surface
    {
        private readonly CadPoint _c, _a, _x, _y;
        private readonly double _r, _slope;
        public ConeSurface(CadPoint center, CadPoint axis, CadPoint major, double sine, double cosine)
        {
            _c = center;
            _a = CadVector.Normalize(axis);
            _r = major.Length3D;
            _x = CadVector.Normalize(major);
            _y = CadVector.Cross(_a, _x);
            _slope = cosine == 0 ? 0 : sine / cosine;
            PeriodU = 2 * Math.PI;
        }
        private double Radius(double h) => _r + h * _slope;
        public override CadPoint Eval(double u, double v)
            => _c + _a * v + (_x * Math.Cos(u) + _y * Math.Sin(u)) * Radius(v);
        public override (double u, double v) Param(CadPoint p)
        {
            var w = p - _c;
            double h = CadVector.Dot(w, _a);
            var radial = w - _a * h;
            return (Math.Atan2(CadVector.Dot(radial, _y), CadVector.Dot(radial, _x)), h);
        }
        public override CadPoint Normal(double u, double v)
        {
            // The normal leans against the axis by the slope, and turns around past the apex.
            var n = CadVector.Normalize(_x * Math.Cos(u) + _y * Math.Sin(u) - _a * _slope);
            return Radius(v) < 0 ? n * -1 : n;
        }
        /// <summary>
        /// Both cone limits are the apex height, -r/slope; a cylinder has none.
        /// </summary>
        public override (double t0, double t1)? VLimits => _slope == 0 ? null : (-_r / _slope, -_r / _slope);
    }

    private sealed class SphereSurface : Surface
    {
        private readonly CadPoint _c, _x, _y, _p;
        private readonly double _r;
        public SphereSurface(CadPoint center, double radius, CadPoint uvOrigin, CadPoint pole)
        {
            _c = center;
            _r = Math.Abs(radius);
            Reversed = radius < 0;  // a negative radius marks an inward-facing sphere
            _p = CadVector.Normalize(pole);
            // The uv origin is projected off the pole, so the zero angle lies in the equator
            // plane.
            _x = CadVector.Normalize(uvOrigin - _p * CadVector.Dot(uvOrigin, _p));
            _y = CadVector.Cross(_p, _x);
            PeriodU = 2 * Math.PI;
        }
        public override CadPoint Eval(double u, double v)
            => _c + ((_x * Math.Cos(u) + _y * Math.Sin(u)) * Math.Cos(v) + _p * Math.Sin(v)) * _r;
        public override (double u, double v) Param(CadPoint p)
        {
            var w = p - _c;
            return (Math.Atan2(CadVector.Dot(w, _y), CadVector.Dot(w, _x)), Math.Asin(Math.Clamp(CadVector.Dot(w, _p) / _r, -1, 1)));
        }
        public override CadPoint Normal(double u, double v)
        {
            return (_x * Math.Cos(u) + _y * Math.Sin(u)) * Math.Cos(v) + _p * Math.Sin(v);
        }
        public override (double t0, double t1)? VLimits => (-Math.PI / 2, Math.PI / 2);
    }

    // A torus about its normal: u runs around the ring and v around the tube.
    private sealed class TorusSurface : Surface
    {
        private readonly CadPoint _c, _n, _x, _y;
        private readonly double _major, _minor;
        public TorusSurface(CadPoint center, CadPoint normal, double major, double minor, CadPoint uvOrigin)
        {
            _c = center;
            _n = CadVector.Normalize(normal);
            _major = major;
            _minor = Math.Abs(minor);
            Reversed = minor < 0;  // sense only, as for the sphere above
            _x = CadVector.Normalize(uvOrigin - _n * CadVector.Dot(uvOrigin, _n));
            _y = CadVector.Cross(_n, _x);
            PeriodU = PeriodV = 2 * Math.PI;
        }
        public override CadPoint Eval(double u, double v)
        {
            var radial = _x * Math.Cos(u) + _y * Math.Sin(u);
            return _c + radial * (_major + _minor * Math.Cos(v)) + _n * (_minor * Math.Sin(v));
        }
        public override (double u, double v) Param(CadPoint p)
        {
            var w = p - _c;
            double h = CadVector.Dot(w, _n);
            var axial = w - _n * h;
            return (Math.Atan2(CadVector.Dot(axial, _y), CadVector.Dot(axial, _x)), Math.Atan2(h, axial.Length3D - _major));
        }
        public override CadPoint Normal(double u, double v)
        {
            var radial = _x * Math.Cos(u) + _y * Math.Sin(u);
            return radial * Math.Cos(v) + _n * Math.Sin(v);
        }
    }

    // A surface with its U and V parameters exchanged.
    private sealed class SwappedSurface : Surface
    {
        private readonly Surface _s;
        public SwappedSurface(Surface s)
        {
            _s = s;
            PeriodU = s.PeriodV;
            PeriodV = s.PeriodU;
            Curved = s.Curved;
            Reversed = s.Reversed;
        }
        public override CadPoint Eval(double u, double v) => _s.Eval(v, u);
        public override (double u, double v) Param(CadPoint p)
        {
            var q = _s.Param(p);
            return (q.v, q.u);
        }
        public override CadPoint Normal(double u, double v) => _s.Normal(v, u);
    }

    // A B-spline surface. Param starts from the nearest point of a 25 by 25 grid of samples and
    // refines it with up to twenty Newton steps.
    private sealed class SplineSurface : Surface
    {
        private readonly AcisBSplineSurface _s;
        private readonly CadPoint[,] _grid;
        private readonly double[] _gu, _gv;
        public SplineSurface(AcisBSplineSurface s)
        {
            _s = s;
            if (s.PeriodicU) PeriodU = s.EndU - s.StartU;
            if (s.PeriodicV) PeriodV = s.EndV - s.StartV;
            const int n = 24;
            _gu = Enumerable.Range(0, n + 1).Select(i => s.StartU + (s.EndU - s.StartU) * i / n).ToArray();
            _gv = Enumerable.Range(0, n + 1).Select(j => s.StartV + (s.EndV - s.StartV) * j / n).ToArray();
            _grid = new CadPoint[n + 1, n + 1];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                    _grid[i, j] = s.Eval(_gu[i], _gv[j]);
        }
        public override CadPoint Eval(double u, double v)
            => _s.Eval(Wrap(u, _s.StartU, PeriodU), Wrap(v, _s.StartV, PeriodV));
        private static double Wrap(double x, double start, double period)
            => period > 0 ? start + ((x - start) % period + period) % period : x;
        public override (double u, double v) Param(CadPoint p)
        {
            int bi = 0, bj = 0;
            double best = double.MaxValue;
            for (int i = 0; i < _gu.Length; i++)
                for (int j = 0; j < _gv.Length; j++)
                {
                    double d = (_grid[i, j] - p).Length3D;
                    if (d < best) { best = d; bi = i; bj = j; }
                }
            double u = _gu[bi], v = _gv[bj];
            double hu = (_s.EndU - _s.StartU) * 1e-5, hv = (_s.EndV - _s.StartV) * 1e-5;
            for (int iter = 0; iter < 20; iter++)
            {
                var su = _s.Eval(u, v);
                // Differences are clamped to the domain, so at an edge the step is one-sided.
                var du = (_s.Eval(Math.Min(u + hu, _s.EndU), v) - _s.Eval(Math.Max(u - hu, _s.StartU), v)) * (1 / (2 * hu));
                var dv = (_s.Eval(u, Math.Min(v + hv, _s.EndV)) - _s.Eval(u, Math.Max(v - hv, _s.StartV))) * (1 / (2 * hv));
                var w = su - p;
                double a = CadVector.Dot(du, du), b = CadVector.Dot(du, dv), c = CadVector.Dot(dv, dv);
                double r1 = -CadVector.Dot(w, du), r2 = -CadVector.Dot(w, dv);
                double det = a * c - b * b;
                if (Math.Abs(det) < 1e-30) break;
                double du2 = (r1 * c - r2 * b) / det;
                double dv2 = (a * r2 - b * r1) / det;
                // Steps are clamped to the domain; a step smaller than a thousandth of the
                // difference width ends the search.
                u = Math.Clamp(u + du2, _s.StartU, _s.EndU);
                v = Math.Clamp(v + dv2, _s.StartV, _s.EndV);
                if (Math.Abs(du2) < hu * 1e-3 && Math.Abs(dv2) < hv * 1e-3) break;
            }
            return (u, v);
        }
    }

    // --- Reading ---------------------------------------------------------------

    // Reads a record's fields in order: pointers, numbers, points and flags.
    private sealed class Reader
    {
        private readonly List<object> _fields;
        private int _i;
        public Reader(List<object> fields, int start)
        {
            _fields = fields;
            _i = start;
        }
        public bool More => _i < _fields.Count;
        public object? Peek => _i >= _fields.Count ? null : _fields[_i];
        public object? Next() => _i >= _fields.Count ? null : _fields[_i++];
        public int Ptr() => Next() is AcisPointer pointer ? pointer.Index : -1;
        public double Num() => Next() switch
        {
            double d => d,
            AcisBool b => b.Value ? 1 : 0,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        };
        public CadPoint Point() => Peek is CadPoint ? (CadPoint)Next()! : new CadPoint(Num(), Num(), Num());
        public bool Flag(string trueWord) => Next() switch
        {
            AcisBool b => b.Value,
            string s => s.Equals(trueWord, StringComparison.OrdinalIgnoreCase),
            double d => d != 0,
            _ => false
        };
        // Skips count - 1 fields and reads the next as a pointer.
        public int Skip(int count)
        {
            for (int k = 0; k < count - 1; k++) Next();
            return Ptr();
        }
        public string Word() => Next() switch
        {
            string s => s,
            AcisBool b => b.Value ? "T" : "F",
            double d => d.ToString(CultureInfo.InvariantCulture),
            _ => ""
        };
    }

    private sealed class Context
    {
        public CadAcisFile File;
        public double Tolerance;
        public Dictionary<int, List<CadPoint>> EdgePoints;
        public Context(CadAcisFile file, double tolerance)
        {
            File = file;
            Tolerance = tolerance;
            EdgePoints = new Dictionary<int, List<CadPoint>>();
        }
        public AcisRecord? At(int index) => index < 0 || index >= File.Records.Count ? null : File.Records[index];
        // From version 700 on, a transform record's own fields start one place earlier.
        public Reader Read(AcisRecord r) => new(r.Fields, r.Type == "transform" && File.Version >= 700 ? File.FieldOffset - 1 : File.FieldOffset);
    }
}
