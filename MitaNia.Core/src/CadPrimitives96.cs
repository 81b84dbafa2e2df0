/*
 * Builds, places and edits parametric solid primitives such as boxes, wedges, cylinders, cones,
 * spheres, tori and pyramids, each defined by an origin, axes and size values. Make sets up the
 * frame, and Build turns the parameters into an oriented solid mesh, then calls Anchored to record
 * four reference vertices on it. Placed later compares those stored anchor points with the same
 * vertices taken through an entity's world matrix. From that it recovers a uniform scale, a
 * rotation and a possible mirror, and rewrites the primitive in world terms. Grips lists the
 * handles, and Moved turns a dragged handle into new parameters, using the shared index codes
 * below.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;

public static class CadPrimitives96
    {
        /// <summary>
        /// Absolute tolerance used to reject zero or negative sizes and degenerate anchor edges.
        /// </summary>
        const double Tolerance = 1E-9;

        /// <summary>
        /// Corner and Size are bases to which a corner or side number is added (Corner gives 10–19,
        /// Size gives 20–39), while Height, Top and Tube are single handles.
        /// </summary>
        public const int Center = 0, Corner = 10, Size = 20, Height = 40, Top = 41, Tube = 42;

        /// <summary>
        /// Picks four well-spread vertices as a reference frame: vertex 0, the vertex farthest from
        /// it, the vertex farthest from the line through those two, and the vertex farthest from
        /// the plane through all three. It stores both the indices and the current positions so
        /// that Placed can compare them with transformed positions later.
        /// </summary>
        public static CadSolidPrimitive Anchored(CadSolidPrimitive primitive, CadMeshData mesh)
        {
            var vertices = mesh.Vertices;
            // With fewer than three vertices no frame can be formed, so the anchors are cleared
            // and Placed returns null for this primitive.
            if (vertices.Count < 3) return primitive with { Anchors = Array.Empty<int>(), AnchorPoints = Array.Empty<CadPoint>() };
            int first = 0, second = 0, third = 0;
            double best = -1;
            for (int i = 0; i < vertices.Count; i++)
            {
                double distance = (vertices[i] - vertices[first]).Length3D;
                if (distance > best) { best = distance; second = i; }
            }
            best = -1;
            CadPoint firstEdge = vertices[second] - vertices[first];
            for (int i = 0; i < vertices.Count; i++)
            {
                // The cross-product length is proportional to the distance from the line through
                // first and second, so the maximum picks the least collinear vertex.
                double distance = CadVector.Cross(vertices[i] - vertices[first], firstEdge).Length3D;
                if (distance > best) { best = distance; third = i; }
            }
            var normal = CadVector.Cross(vertices[second] - vertices[first], vertices[third] - vertices[first]);
            // If all vertices are coplanar, height stays equal to third, because best starts at 0
            // and only a vertex strictly off the plane replaces it.
            int height = third;
            best = 0;
            if (normal.Length3D > 0)
            {
                normal = CadVector.Normalize(normal);
                for (int i = 0; i < vertices.Count; i++)
                {
                    double distance = Math.Abs(CadVector.Dot(vertices[i] - vertices[first], normal));
                    if (distance > best) { best = distance; height = i; }
                }
            }
            return primitive with
            {
                Anchors = new[] { first, second, third, height },
                AnchorPoints = new[] { vertices[first], vertices[second], vertices[third], vertices[height] },
            };
        }

        /// <summary>
        /// Returns the primitive expressed in world space for an entity. It returns null when the
        /// mesh has no primitive with four valid anchors, or when the world matrix is not a uniform
        /// scale plus rotation, optionally mirrored.
        /// </summary>
        public static CadSolidPrimitive? Placed(CadEntity entity)
        {
            var mesh = entity.Native?.Definition.Mesh;
            if (mesh?.Primitive is not { Anchors: { Length: 4 } an } primitive || mesh.Vertices.Count <= an.Max()) return null;
            var matrix = entity.Native.WorldMatrix;
            CadPoint W(int index) => matrix.Transform(mesh.Vertices[index]);
            // left and top are the stored anchor edges, and right and far are the same edges after
            // the world matrix, so comparing them reveals the transform.
            var left = primitive.AnchorPoints[1] - primitive.AnchorPoints[0];
            var top = primitive.AnchorPoints[2] - primitive.AnchorPoints[0];
            CadPoint right = W(primitive.Anchors[1]) - W(primitive.Anchors[0]), far = W(primitive.Anchors[2]) - W(primitive.Anchors[0]);
            double leftLength = left.Length3D;
            if (leftLength < Tolerance) return null;
            double scale = right.Length3D / leftLength;
            // Rejects non-uniform scale or shear: the second edge must scale by the same factor,
            // and the dot product must scale by scale², both within a relative 1e-6. For example,
            // if left has length 2 and right has length 6, scale is 3, so a top of length 1 must
            // map to a far of length 3.
            if (scale <= Tolerance || Math.Abs(far.Length3D - top.Length3D * scale) > 1E-6 * Math.Max(1, far.Length3D) || Math.Abs(CadVector.Dot(right, far) - CadVector.Dot(left, top) * scale * scale) > 1E-6 * Math.Max(1, right.Length3D * far.Length3D)) return null;
            var leftNormal = CadVector.Cross(left, top);
            var rightNormal = CadVector.Cross(right, far);
            if (leftNormal.Length3D < Tolerance) return null;
            bool reflected = false;
            // Signed height of the fourth anchor above the stored anchor plane; a sign change
            // after transformation means the matrix mirrors. For a flat solid with height near
            // zero, no mirror can be detected and reflected stays false.
            double height = CadVector.Dot(primitive.AnchorPoints[3] - primitive.AnchorPoints[0], CadVector.Normalize(leftNormal));
            if (Math.Abs(height) > Tolerance * leftLength)
            {
                double projected = CadVector.Dot(W(primitive.Anchors[3]) - W(primitive.Anchors[0]), CadVector.Normalize(rightNormal));
                if (Math.Abs(Math.Abs(projected) - Math.Abs(height) * scale) > 1E-6 * Math.Max(1, Math.Abs(projected))) return null;
                reflected = Math.Sign(projected) != Math.Sign(height);
            }
            // Solves vector = l·left + t·top + h·leftNormal with triple products (Cramer's rule),
            // then applies the same coefficients to right, far and the world normal. rightNormal
            // is scale² times as long as leftNormal, so dividing h by scale leaves the normal part
            // scaled by exactly scale.
            CadPoint Map(CadPoint vector)
            {
                double denominator = CadVector.Dot(left, CadVector.Cross(top, leftNormal));
                double l = CadVector.Dot(vector, CadVector.Cross(top, leftNormal)) / denominator;
                double t = CadVector.Dot(left, CadVector.Cross(vector, leftNormal)) / denominator;
                double h = CadVector.Dot(left, CadVector.Cross(top, vector)) / denominator;
                return right * l + far * t + (reflected ? rightNormal * -1 : rightNormal) * (h / scale);
            }
            var xAxis = CadVector.Normalize(Map(primitive.XAxis));
            // YAxis is rebuilt as mapped Z × mapped X, matching how Make derives Y from Z and X.
            var yAxis = CadVector.Cross(CadVector.Normalize(Map(primitive.ZAxis)), xAxis);
            return primitive with
            {
                Origin = W(primitive.Anchors[0]) + Map(primitive.Origin - primitive.AnchorPoints[0]), XAxis = xAxis, YAxis = yAxis,
                Length = primitive.Length * scale, Width = primitive.Width * scale, Height = primitive.Height * scale,
                Radius = primitive.Radius * scale, TopRadius = primitive.TopRadius * scale, TubeRadius = primitive.TubeRadius * scale,
                AnchorPoints = new[] { W(primitive.Anchors[0]), W(primitive.Anchors[1]), W(primitive.Anchors[2]), W(primitive.Anchors[3]) },
            };
        }

        /// <summary>
        /// Square handles, whose arrow is left as default, move points; arrow handles carry the
        /// outward direction they stretch along. The origin is the base centre, so height handles
        /// sit at origin + Z·Height.
        /// </summary>
        public static List<(int Index, CadPoint At, CadPoint Arrow)> Grips(CadSolidPrimitive p)
        {
            var grips = new List<(int, CadPoint, CadPoint)>();
            var x = p.XAxis; var y = p.YAxis; var z = p.ZAxis; var o = p.Origin;
            void Square(int index, CadPoint at) => grips.Add((index, at, default));
            void Arrow(int index, CadPoint at, CadPoint direction) => grips.Add((index, at, direction));
            switch (p.Type)
            {
                case CadPrimitiveType.Box:
                case CadPrimitiveType.Wedge:
                    double halfLength = p.Length / 2, halfWidth = p.Width / 2;
                    Square(Center, o);
                    Square(Corner + 0, o - x * halfLength - y * halfWidth);
                    Square(Corner + 1, o + x * halfLength - y * halfWidth);
                    Square(Corner + 2, o + x * halfLength + y * halfWidth);
                    Square(Corner + 3, o - x * halfLength + y * halfWidth);
                    Arrow(Size + 0, o + x * halfLength, x);
                    Arrow(Size + 1, o - x * halfLength, x * -1);
                    Arrow(Size + 2, o + y * halfWidth, y);
                    Arrow(Size + 3, o - y * halfWidth, y * -1);
                    // The wedge height handle sits at the −X end of the base rather than over the
                    // centre.
                    Arrow(Height, p.Type == CadPrimitiveType.Wedge ? o - x * halfLength + z * p.Height : o + z * p.Height, z);
                    break;
                case CadPrimitiveType.Cylinder:
                case CadPrimitiveType.Cone:
                    Square(Center, o);
                    Arrow(Size + 0, o + x * p.Radius, x);
                    Arrow(Size + 1, o - x * p.Radius, x * -1);
                    Arrow(Size + 2, o + y * p.Radius, y);
                    Arrow(Size + 3, o - y * p.Radius, y * -1);
                    Arrow(Height, o + z * p.Height, z);
                    if (p.Type == CadPrimitiveType.Cone) Arrow(Top, o + z * p.Height + x * p.TopRadius, x);
                    break;
                case CadPrimitiveType.Sphere:
                    Square(Center, o);
                    Arrow(Size + 0, o + x * p.Radius, x);
                    Arrow(Size + 1, o - x * p.Radius, x * -1);
                    Arrow(Size + 2, o + y * p.Radius, y);
                    Arrow(Size + 3, o - y * p.Radius, y * -1);
                    break;
                case CadPrimitiveType.Torus:
                    Square(Center, o);
                    Arrow(Size + 0, o + x * p.Radius, x);
                    Arrow(Size + 1, o - x * p.Radius, x * -1);
                    Arrow(Size + 2, o + y * p.Radius, y);
                    Arrow(Size + 3, o - y * p.Radius, y * -1);
                    // The tube handle lies on the outer edge of the tube, Radius + TubeRadius from
                    // the centre along +X.
                    Arrow(Tube, o + x * (p.Radius + p.TubeRadius), x);
                    break;
                case CadPrimitiveType.Pyramid:
                    Square(Center, o);
                    // At least three sides are used, with vertices on a circle of radius Radius
                    // starting on +X.
                    int sides = Math.Max(3, p.Sides);
                    CadPoint Vertex(int k)
                    {
                        double angle = 2 * Math.PI * k / sides;
                        return o + (x * Math.Cos(angle) + y * Math.Sin(angle)) * p.Radius;
                    }
                    for (int k = 0; k < sides; k++)
                    {
                        // Corner handles use index 10 + k % 10 and edge midpoints use 20 + k % 20,
                        // so with more than 10 sides several corner handles share an index.
                        // Vertex(sides) lands back on vertex 0, which closes the last edge.
                        Square(Corner + k % (Size - Corner), Vertex(k));
                        var midpoint = (Vertex(k) + Vertex(k + 1)) * 0.5;
                        Arrow(Size + k % (Height - Size), midpoint, CadVector.Normalize(midpoint - o));
                    }
                    Arrow(Height, o + z * p.Height, z);
                    Arrow(Top, o + z * p.Height + x * p.TopRadius, x);
                    break;
            }
            return grips;
        }

        /// <summary>
        /// Returns a copy with the handle at index dragged to the point to, or null if the result
        /// would be degenerate. Along projects onto one axis; Radial measures the distance
        /// perpendicular to Z.
        /// </summary>
        public static CadSolidPrimitive? Moved(CadSolidPrimitive p, int index, CadPoint to)
        {
            var x = p.XAxis; var y = p.YAxis; var z = p.ZAxis;
            double Along(CadPoint axis, CadPoint from) => CadVector.Dot(to - from, axis);
            double Radial(CadPoint from) { var d2 = to - from; return (d2 - z * CadVector.Dot(d2, z)).Length3D; }
            var center = p.Origin;
            // The centre handle sits at Origin, so this moves Origin to the point to and leaves
            // sizes unchanged.
            if (index == Center) return p with { Origin = center + (to - Grips(p).First(g => g.Index == Center).At) };
            if (index == Height) { double along = Along(z, center); return along <= Tolerance ? null : p with { Height = along }; }
            // Radial is never negative, so TopRadius can reach 0.
            if (index == Top) { double radius = Radial(center + z * p.Height); return p with { TopRadius = radius }; }
            // The tube must stay thicker than Tolerance and thinner than Radius.
            if (index == Tube) { double tube = Radial(center) - p.Radius; return tube <= Tolerance || tube >= p.Radius ? null : p with { TubeRadius = tube }; }
            switch (p.Type)
            {
                case CadPrimitiveType.Box:
                case CadPrimitiveType.Wedge:
                    double halfLength = p.Length / 2, halfWidth = p.Width / 2;
                    // A corner drag keeps the diagonally opposite corner fixed. Example: for a 4×2
                    // box at the origin, dragging corner 1 (+X, −Y) to (6, −3) gives opposite (−2,
                    // 1), length 8, and width −4 flipped to 4, so the new Origin is (2, −1).
                    if (index >= Corner && index < Corner + 4)
                    {
                        int corner = index - Corner;
                        var opposite = center + x * (corner is 0 or 3 ? halfLength : -halfLength) + y * (corner is 0 or 1 ? halfWidth : -halfWidth);
                        double length = Along(x, opposite), width = Along(y, opposite);
                        double newLength = corner is 0 or 3 ? -length : length, newWidth = corner is 0 or 1 ? -width : width;
                        return newLength <= Tolerance || newWidth <= Tolerance ? null : p with { Origin = opposite + x * (length / 2) + y * (width / 2), Length = newLength, Width = newWidth };
                    }
                    // A side drag keeps the opposite face fixed: sides 0 and 1 are +X and −X, 2
                    // and 3 are +Y and −Y, and sign makes the projected size positive. Example:
                    // with length 4, dragging side 0 to x = 5 gives size 7 and centre x = 1.5.
                    int side = index - Size;
                    var axis = side < 2 ? x : y;
                    double half = side < 2 ? halfLength : halfWidth;
                    int sign = side % 2 == 0 ? 1 : -1;
                    var oppositeFace = center - axis * (half * sign);
                    double size = Along(axis, oppositeFace) * sign;
                    if (size <= Tolerance) return null;
                    var centerMoved = oppositeFace + axis * (size / 2 * sign);
                    return side < 2 ? p with { Origin = centerMoved, Length = size } : p with { Origin = centerMoved, Width = size };
                case CadPrimitiveType.Cylinder:
                case CadPrimitiveType.Cone:
                case CadPrimitiveType.Sphere:
                case CadPrimitiveType.Torus:
                default:
                {
                    // The radius is the distance from the Z axis, and a torus radius must stay
                    // above its tube radius.
                    double radius = Radial(center);
                    if (p.Type == CadPrimitiveType.Torus && radius <= p.TubeRadius) return null;
                    return radius <= Tolerance ? null : p with { Radius = radius };
                }
                case CadPrimitiveType.Pyramid:
                {
                    double corrected = Radial(center);
                    // Edge handles sit at edge midpoints, which are Radius·cos(π/n) from the
                    // centre, so dividing converts back to the vertex radius. For a square, an
                    // edge dragged to distance 1 gives Radius ≈ 1.414.
                    if (index >= Size) corrected /= Math.Cos(Math.PI / Math.Max(3, p.Sides));
                    return corrected <= Tolerance ? null : p with { Radius = corrected };
                }
            }
        }

        /// <summary>
        /// Meshes the primitive in a local frame with the base centred on the origin and Z up, then
        /// moves it into place with the primitive's frame. Anchors are recorded on the final
        /// oriented mesh so that their indices match the vertices Placed reads.
        /// </summary>
        public static CadMeshData? Build(CadSolidPrimitive p, int sides)
        {
            // Curved types use between 8 and 1024 segments; a pyramid ignores this and uses its
            // own Sides, at least 3.
            sides = Math.Clamp(sides, 8, 1024);
            CadMeshData mesh = p.Type switch
            {
                CadPrimitiveType.Box => CadMeshes.Box(new CadPoint(-p.Length / 2, -p.Width / 2, 0), p.Length, p.Width, p.Height, 1, 1, 1),
                CadPrimitiveType.Wedge => CadMeshes.Wedge(new CadPoint(-p.Length / 2, -p.Width / 2, 0), p.Length, p.Width, p.Height, 1, 1, 1),
                CadPrimitiveType.Cylinder => CadMeshes.Frustum(default, p.Radius, p.Radius, p.Height, sides, 1, 1, 0),
                CadPrimitiveType.Cone => CadMeshes.Frustum(default, p.Radius, p.TopRadius, p.Height, sides, 1, 1, 0),
                CadPrimitiveType.Sphere => CadMeshes.Sphere(default, p.Radius, sides, Math.Max(4, sides / 2)),
                CadPrimitiveType.Torus => CadMeshes.Torus(default, p.Radius, p.TubeRadius, sides, Math.Max(8, sides / 2)),
                _ => CadMeshes.Frustum(default, p.Radius, p.TopRadius, p.Height, Math.Max(3, p.Sides), 1, 1, 0),
            };
            var frame = CadMatrix3D.FromFrame(p.Origin, p.XAxis, p.YAxis, p.ZAxis);
            mesh.Vertices = mesh.Vertices.Select(frame.Transform).ToList();
            var oriented = CadSolids.Orient(CadSolids.Solid(mesh)); oriented.Primitive = Anchored(p, oriented);
            return oriented;
        }

        /// <summary>
        /// Z is normalized and Y is Z × X. A supplied xAxis is used after removing its Z component
        /// unless it is parallel to Z. Otherwise X is UnitX when Z is almost ±Z, or else the first
        /// axis from ArbitraryAxes. Anchors start empty until Build fills them.
        /// </summary>
        public static CadSolidPrimitive Make(CadPrimitiveType type, CadPoint origin, CadPoint zAxis, double length = 0, double width = 0, double height = 0,
            double radius = 0, double top = 0, double tube = 0, int sides = 0, CadPoint? xAxis = null)
        {
            var z = CadVector.Normalize(zAxis);
            CadPoint a;
            if (xAxis is CadPoint xa && CadVector.Cross(xa, z).Length3D > 1E-12) a = CadVector.Normalize(xa - z * CadVector.Dot(xa, z));
            else a = Math.Abs(z.Z) > 0.999999999999 ? CadVector.UnitX : CadVector.ArbitraryAxes(z).Item1;
            return new CadSolidPrimitive(type, origin, a, CadVector.Cross(z, a), length, width, height, radius, top, tube, sides,
                Array.Empty<int>(), Array.Empty<CadPoint>());
        }
    }
