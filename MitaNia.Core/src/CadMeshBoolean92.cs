using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MitaNia.Core;

/// <summary>Boolean operations between watertight triangle solids. Every triangle of each operand
/// that reaches the other solid is split along that solid's faces, until each resulting piece lies
/// wholly inside, wholly outside, or exactly on the surface of the other one; the pieces that survive
/// are re-welded into one closed shell.
/// <para>
/// A piece's fate is decided at its centroid: first by whether it lies on a coplanar face of the
/// other solid, otherwise by a ray cast from it.
/// </para>
/// <para>
/// Per-triangle work is independent, so each triangle is cut and its pieces classified in parallel.
/// Candidate triangles come from a bounding-volume tree rather than a scan of the whole shell.
/// </para></summary>
internal static class CadMeshBoolean92
{
   private const double Epsilon = 1e-7;

   public enum Operation { Union, Subtract, Intersect }

   public static CadMeshData Run(CadMeshData a, CadMeshData b, Operation operation)
   {
      Solid first = new Solid(a), second = new Solid(b);
      if (first.Triangles.Length == 0 || second.Triangles.Length == 0)
         return null;

      List<List<CadPoint>> pieces = new List<List<CadPoint>>();
      // Pieces of the first solid that lie on a shared face are kept once from here: same-facing
      // faces for union and intersection, opposed faces for subtraction. The second solid never
      // keeps its coplanar pieces, so no face is emitted twice.
      pieces.AddRange(Pieces(first, second, side => operation switch
      {
         Operation.Union      => side == Side.Outside || side == Side.SameDirection,
         Operation.Subtract   => side == Side.Outside || side == Side.Opposite,
         _                    => side == Side.Inside || side == Side.SameDirection,
      }, flip: false));
      // For subtraction the kept inside pieces of the second solid become the wall of the cavity,
      // so they are reversed to face outward.
      pieces.AddRange(Pieces(second, first, side => operation == Operation.Union ? side == Side.Outside
                                                                                 : side == Side.Inside, operation == Operation.Subtract));

      CadMeshData result = new CadMeshData { Kind = "SOLID" };
      foreach (List<CadPoint> piece in pieces)
      {
         // Each piece gets its own copy of its vertices; the weld below merges copies that lie
         // within Epsilon of each other.
         int at = result.Vertices.Count;
         result.Vertices.AddRange(piece);
         result.Faces.Add(Enumerable.Range(at, piece.Count).ToArray());
      }

      // A non-empty result that is not a closed shell is discarded.
      CadMeshData cleaned = ConstructiveSolidGeometry.FixTJunctions(CadMeshes.Weld(result, Epsilon));
      return cleaned.Faces.Count == 0 || ConstructiveSolidGeometry.IsClosed(cleaned) ? cleaned : null;
   }

   /// <summary>The pieces of one solid's triangles that survive a given side's disposition.</summary>
   private static List<List<CadPoint>> Pieces(Solid solid, Solid other,
      Func<Side, bool> keep, bool flip)
   {
      List<List<CadPoint>>[] results = new List<List<CadPoint>>[solid.Triangles.Length];
      Parallel.For(0, solid.Triangles.Length, index =>
      {
         Triangle triangle = solid.Triangles[index];
         List<List<CadPoint>> cut = new List<List<CadPoint>>();
         Cut(new List<CadPoint> { triangle.A, triangle.B, triangle.C }, triangle,
            other.Near(triangle.Box), cut);

         List<List<CadPoint>> kept = new List<List<CadPoint>>(cut.Count);
         foreach (List<CadPoint> piece in cut)
         {
            if (!keep(Classify(piece, triangle.Normal, other)))
               continue;
            if (flip)
               piece.Reverse();
            kept.Add(piece);
         }
         results[index] = kept;
      });

      List<List<CadPoint>> pieces = new List<List<CadPoint>>();
      foreach (List<List<CadPoint>> kept in results)
         pieces.AddRange(kept);
      return pieces;
   }

   /// <summary>Splits one piece against the planes of the faces it reaches, iteratively, until no
   /// remaining candidate plane crosses a piece; the resulting pieces are added to the list.</summary>
   private static void Cut(List<CadPoint> piece, Triangle own, List<Triangle> near,
      List<List<CadPoint>> pieces)
   {
      Stack<(List<CadPoint> Piece, List<Triangle> Near)> work = new Stack<(List<CadPoint>,
         List<Triangle>)>();
      work.Push((piece, near));
      while (work.Count > 0)
      {
         (List<CadPoint> loop, List<Triangle> candidates) = work.Pop();

         Box box = Box.Of(loop);
         List<Triangle> pending = new List<Triangle>();
         foreach (Triangle candidate in candidates)
            if (candidate.Box.Overlaps(box) && Spans(loop, candidate))
               pending.Add(candidate);
         if (pending.Count == 0)
         {
            pieces.Add(loop);
            continue;
         }

         // Cut by the middle candidate; both halves carry the remaining candidates on.
         Triangle chosen = pending[pending.Count / 2];
         (List<CadPoint> low, List<CadPoint> high) = Split(loop, chosen);
         // Both halves share the same pending list; it is only read after this, so sharing it is
         // sound. A half with fewer than three vertices has no area and is dropped.
         pending.Remove(chosen);

         if (low.Count >= 3) work.Push((low, pending));
         if (high.Count >= 3) work.Push((high, pending));
      }

   }

   /// <summary>Whether a piece's extremes fall on either side of a triangle's plane, so that cutting
   /// along it produces an edge rather than selecting the whole piece for one side or the other.</summary>
   private static bool Spans(List<CadPoint> piece, Triangle plane)
   {
      bool below = false, above = false;
      foreach (CadPoint point in piece)
      {
         double distance = CadVector.Dot(plane.Normal, point) - plane.W;
         if (distance > Epsilon) above = true;
         else if (distance < -Epsilon) below = true;
         if (above && below) return true;
      }
      return false;
   }

   /// <summary>The two halves a plane leaves of a polygon, each capped where the plane crosses its
   /// boundary. Either half may keep only on-plane vertices and no area.</summary>
   private static (List<CadPoint> Low, List<CadPoint> High) Split(List<CadPoint> piece, Triangle plane)
   {
      List<CadPoint> low = new List<CadPoint>(piece.Count + 1), high = new List<CadPoint>(piece.Count + 1);
      for (int index = 0; index < piece.Count; index++)
      {
         CadPoint point = piece[index], next = piece[(index + 1) % piece.Count];
         double deviation = CadVector.Dot(plane.Normal, point) - plane.W;
         double next2 = CadVector.Dot(plane.Normal, next) - plane.W;
         // A vertex within Epsilon of the plane goes to both halves, so the two halves share the
         // cut edge exactly.
         if (deviation >= -Epsilon) low.Add(point);
         if (deviation <= Epsilon) high.Add(point);
         // Only a strict crossing, beyond Epsilon on both ends, adds a new vertex; an edge that
         // merely touches the plane adds none.
         if ((deviation > Epsilon && next2 < -Epsilon) || (deviation < -Epsilon && next2 > Epsilon))
         {
            // The fraction is the share of the way from point to next at which the signed distance
            // reaches zero, e.g. distances 2 and -6 give 2 / 8 = 0.25.
            CadPoint crossing = point + (next - point) * (deviation / (deviation - next2));
            low.Add(crossing);
            high.Add(crossing);
         }
      }
      return (low, high);
   }

   /// <summary>Which side of a solid a triangle's interior lies on - inside, outside, or on a face,
   /// and if on a face then whether the two faces point the same way or oppose.</summary>
   private static Side Classify(List<CadPoint> piece, CadPoint normal, Solid other)
   {
      double x = 0, y = 0, z = 0;
      foreach (CadPoint point in piece) { x += point.X; y += point.Y; z += point.Z; }
      CadPoint centroid = new CadPoint(x / piece.Count, y / piece.Count, z / piece.Count);

      // On the shell: the interior test below cannot be trusted when the two surfaces coincide.
      foreach (Triangle candidate in other.Near(new Box(centroid, centroid)))
      {
         // The tolerance here is wider than the cutting tolerance, so a centroid left slightly off
         // the plane by splitting still counts as on it.
         if (Math.Abs(CadVector.Dot(candidate.Normal, centroid) - candidate.W) > 4 * Epsilon)
            continue;
         // The absolute value admits both facing the same way and facing opposite; the sign picks
         // between them below.
         if (Math.Abs(CadVector.Dot(candidate.Normal, normal)) < 1 - 1e-9)
            continue;                                // not parallel, so not coplanar
         if (!OnTriangle(centroid, candidate))
            continue;
         return CadVector.Dot(candidate.Normal, normal) > 0 ? Side.SameDirection : Side.Opposite;
      }

      return other.Contains(centroid) ? Side.Inside : Side.Outside;
   }

   private static bool OnTriangle(CadPoint point, Triangle t)
   {
      // Signed area of the point against each edge, measured along the triangle's normal; all
      // three non-negative means inside or on the boundary.
      double Edge(CadPoint from, CadPoint to)
         => CadVector.Dot(CadVector.Cross(to - from, point - from), t.Normal);
      return Edge(t.A, t.B) >= -Epsilon && Edge(t.B, t.C) >= -Epsilon && Edge(t.C, t.A) >= -Epsilon;
   }

   /// <summary>One shell's faces, arranged so candidates for a piece can be found without walking them
   /// all: a bounding-volume tree over the faces.</summary>
   private sealed class Solid
   {
      private const int LeafSize = 4;
      private const double RayTolerance = 1e-9;

      private readonly List<(Box Box, int Left, int Right, int Start, int Count)> _nodes = new
         List<(Box, int, int, int, int)>();

      public Solid(CadMeshData mesh)
      {
         List<Triangle> built = new List<Triangle>();
         foreach (int[] face in mesh.Faces)
         {
            CadPoint root = mesh.Vertices[CadMeshData.Vertex(face[0])];
            // Each face is fanned from its first corner, so a face of n corners yields n - 2
            // triangles.
            for (int corner = 1; corner + 1 < face.Length; corner++)
            {
               CadPoint second = mesh.Vertices[CadMeshData.Vertex(face[corner])];
               CadPoint third = mesh.Vertices[CadMeshData.Vertex(face[corner + 1])];
               CadPoint normal = CadVector.Cross(second - root, third - root);
               double length = normal.Length3D;
               // Degenerate fan triangles have no usable normal and are left out.
               if (length < 1e-15) continue;
               normal *= 1 / length;
               built.Add(new Triangle(root, second, third, normal, CadVector.Dot(normal, root)));
            }
         }
         Triangles = built.ToArray();
         _order = Enumerable.Range(0, Triangles.Length).ToArray();
         if (Triangles.Length > 0)
            Build(0, Triangles.Length);
      }

      public readonly Triangle[] Triangles;
      private readonly int[] _order;

      /// <summary>Builds a node over a run of the order array and returns its index. Nodes are created
      /// before their children, so a node always has a lower index than anything below it.</summary>
      private int Build(int start, int count)
      {
         CadPoint lower = Triangles[_order[start]].Box.Min, upper = Triangles[_order[start]].Box.Max;
         for (int index = start + 1; index < start + count; index++)
         {
            Box box = Triangles[_order[index]].Box;
            lower = new CadPoint(Math.Min(lower.X, box.Min.X), Math.Min(lower.Y, box.Min.Y),
               Math.Min(lower.Z, box.Min.Z));
            upper = new CadPoint(Math.Max(upper.X, box.Max.X), Math.Max(upper.Y, box.Max.Y),
               Math.Max(upper.Z, box.Max.Z));
         }

         int node = _nodes.Count;
         _nodes.Add((new Box(lower, upper), -1, -1, start, count));
         if (count <= LeafSize)
            return node;

         // Split along the longest axis at the median.
         double sx = upper.X - lower.X, sy = upper.Y - lower.Y, sz = upper.Z - lower.Z;
         // The sum of the three coordinates stands in for the centroid; dividing by three would
         // not change the order.
         Func<Triangle, double> centre = sx >= sy && sx >= sz ? t => t.A.X + t.B.X + t.C.X
            : sy >= sz ? t => t.A.Y + t.B.Y + t.C.Y : t => t.A.Z + t.B.Z + t.C.Z;
         Span<int> run = _order.AsSpan(start, count);
         double[] keys = new double[count];
         for (int index = 0; index < count; index++)
            keys[index] = centre(Triangles[run[index]]);
         // Sorting the keys carries the order entries with them, so only this node's run of the
         // order array is reordered.
         MemoryExtensions.Sort(keys.AsSpan(), run);

         int half = count / 2;
         // Children are built after the parent is recorded, so the parent entry is rewritten once
         // its child indices are known.
         int left = Build(start, half), right = Build(start + half, count - half);
         _nodes[node] = (new Box(lower, upper), left, right, start, count);
         return node;
      }

      /// <summary>The triangles whose boxes reach a box, in no particular order.</summary>
      public List<Triangle> Near(in Box box)
      {
         List<Triangle> result = new List<Triangle>();
         // An empty solid has no root node.
         if (_nodes.Count == 0)
            return result;

         Stack<int> pending = new Stack<int>();
         pending.Push(0);
         while (pending.Count > 0)
         {
            (Box bounds, int left, int right, int start, int count) = _nodes[pending.Pop()];
            if (!bounds.Overlaps(box))
               continue;
            if (left < 0)
            {
               for (int index = start; index < start + count; index++)
                  if (Triangles[_order[index]].Box.Overlaps(box))
                     result.Add(Triangles[_order[index]]);
               continue;
            }
            pending.Push(left);
            pending.Push(right);
         }
         return result;
      }

      /// <summary>Whether a point lies inside a watertight shell: count where a ray crosses the
      /// shell. A ray whose count is spoiled by a strike near an edge is discarded and the next one
      /// is tried; a point that no ray settles is treated as outside.</summary>
      public bool Contains(CadPoint point)
      {
         // A ray returns null when it strikes near an edge; only a ray with a settled count
         // decides. An odd count means inside.
         foreach (CadPoint ray in Rays)
            if (Crossings(point, ray) is { } count)
               return count % 2 == 1;
         return false;
      }

      /// <summary>The ray directions tried in order. Each is a different unit vector, so a face or an
      /// edge that happens to be parallel to one is unlikely to be parallel to all of them.</summary>
      private static readonly CadPoint[] Rays =
      {
         CadVector.Normalize(new CadPoint(0.5773, 0.6123, 0.5403)),
         CadVector.Normalize(new CadPoint(-0.3119, 0.7741, 0.5509)),
         CadVector.Normalize(new CadPoint(0.8167, -0.2213, 0.5329)),
         CadVector.Normalize(new CadPoint(-0.6421, -0.5233, 0.5603)),
         CadVector.Normalize(new CadPoint(0.1277, 0.3391, -0.9321)),
         CadVector.Normalize(new CadPoint(-0.4639, 0.1973, -0.8637)),
      };

      private int? Crossings(CadPoint origin, CadPoint ray)
      {
         int crossings = 0;
         Stack<int> pending = new Stack<int>();
         pending.Push(0);
         while (pending.Count > 0)
         {
            (Box bounds, int left, int right, int start, int count) = _nodes[pending.Pop()];
            // With no box crossed, a whole subtree is skipped.
            if (!Crosses(bounds, origin, ray))
               continue;
            if (left >= 0)
            {
               pending.Push(left);
               pending.Push(right);
               continue;
            }
            for (int index = start; index < start + count; index++)
            {
               Triangle t = Triangles[_order[index]];
               // Möller-Trumbore test: u and v are barycentric coordinates of the strike and hit
               // is the distance along the ray.
               CadPoint s = t.B - t.A, e = t.C - t.A;
               CadPoint hl = CadVector.Cross(ray, e);
               double determinant = CadVector.Dot(s, hl);
               if (Math.Abs(determinant) < 1e-14)
                  continue;
               CadPoint td = origin - t.A;
               double u = CadVector.Dot(td, hl) / determinant;
               if (u < -RayTolerance || u > 1 + RayTolerance)
                  continue;
               CadPoint ql = CadVector.Cross(td, s);
               double v = CadVector.Dot(ray, ql) / determinant;
               if (v < -RayTolerance || u + v > 1 + RayTolerance)
                  continue;
               double hit = CadVector.Dot(e, ql) / determinant;
               // Strikes at or behind the origin are not counted, so a point on the shell does not
               // cross its own face.
               if (hit <= RayTolerance)
                  continue;
               // A strike within roundoff of an edge or a vertex may be counted twice, which changes an
               // even count to an odd one. Refuse it, so the caller tries another ray.
               if (u < RayTolerance || v < RayTolerance || u + v > 1 - RayTolerance)
                  return null;
               crossings++;
            }
         }
         return crossings;
      }

      /// <summary>Whether a ray, moving forward only, reaches a box at all.</summary>
      private static bool Crosses(in Box box, CadPoint origin, CadPoint ray)
      {
         // near starts at zero, so only the forward half of the ray counts.
         double near = 0, far = double.PositiveInfinity;
         return Slab(origin.X, ray.X, box.Min.X, box.Max.X, ref near, ref far)
            && Slab(origin.Y, ray.Y, box.Min.Y, box.Max.Y, ref near, ref far)
            && Slab(origin.Z, ray.Z, box.Min.Z, box.Max.Z, ref near, ref far);
      }

      internal static bool Slab(double from, double step, double low, double high,
         ref double near, ref double far)
      {
         // A ray parallel to this slab reaches the box only if its origin already lies between the
         // planes.
         if (Math.Abs(step) < 1e-300)
            return from >= low - Epsilon && from <= high + Epsilon;
         // Both slab bounds are widened by Epsilon, matching the padding in Box.Overlaps.
         double a = (low - Epsilon - from) / step, b = (high + Epsilon - from) / step;
         if (a > b) (a, b) = (b, a);
         near = Math.Max(near, a);
         far = Math.Min(far, b);
         return near <= far;
      }
   }

   private readonly record struct Box(CadPoint Min, CadPoint Max)
   {
      public bool Overlaps(in Box other)
         => Min.X <= other.Max.X + Epsilon && other.Min.X <= Max.X + Epsilon
            && Min.Y <= other.Max.Y + Epsilon && other.Min.Y <= Max.Y + Epsilon
            && Min.Z <= other.Max.Z + Epsilon && other.Min.Z <= Max.Z + Epsilon;

      public static Box Of(IReadOnlyList<CadPoint> points)
      {
         // Requires at least one point.
         CadPoint lower = points[0], upper = points[0];
         for (int index = 1; index < points.Count; index++)
         {
            CadPoint point = points[index];
            lower = new CadPoint(Math.Min(lower.X, point.X), Math.Min(lower.Y, point.Y),
               Math.Min(lower.Z, point.Z));
            upper = new CadPoint(Math.Max(upper.X, point.X), Math.Max(upper.Y, point.Y),
               Math.Max(upper.Z, point.Z));
         }
         return new Box(lower, upper);
      }
   }

   private sealed class Triangle
   {
      public readonly CadPoint A, B, C, Normal;
      public readonly double W;
      public readonly Box Box;

      public Triangle(CadPoint a, CadPoint b, CadPoint c, CadPoint normal, double w)
      {
         A = a;
         B = b;
         C = c;
         Normal = normal;
         W = w;
         Box = Box.Of(new[] { a, b, c });
      }
   }

   private enum Side { Outside, Inside, SameDirection, Opposite }
}
