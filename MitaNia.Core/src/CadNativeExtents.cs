/*
 * Computes and caches 3D bounding boxes for native CAD definitions and the object instances that
 * reference them. Each instance's world box is built by mapping its definition's cached local box
 * through the world matrix, with array instances and attached entities merged in. Nested instances
 * recurse through PartBox, WorldBox and LocalBox with a depth counter. Rotated single instances
 * get a tighter XY envelope from a cached 2D convex hull of the definition, and each recomputed
 * local box drops that definition's hull.
 */
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

public static class CadNativeExtents
{
	/// <summary>
	/// Nested single instances whose definition has at most this many parts take their XY extent
	/// from Geometry.Bounds; larger ones keep the box derived from the local box.
	/// </summary>
	public const int ExactPartLimit = 64;

	/// <summary>
	/// Nesting depth past which a definition's parts and mesh are not visited, so cyclic or very
	/// deep references end with an empty local box.
	/// </summary>
	private const int MaxDepth = 64;

	/// <summary>
	/// Once the collected hull points pass this count, hull building stops and an empty hull is
	/// cached.
	/// </summary>
	private const int HullPointLimit = 2_000_000;

	/// <summary>
	/// Weak keys: an entry lives only as long as its definition and does not keep it alive.
	/// </summary>
	private static readonly ConditionalWeakTable<CadNativeDefinition, Entry> Boxes = new();

	private static readonly ConditionalWeakTable<CadNativeDefinition, HullEntry> Hulls = new();

	/// <summary>
	/// Entry point for a definition at depth zero; throws on null before any cache lookup.
	/// </summary>
	public static CadBounds3D LocalBox(CadNativeDefinition definition)
	{
		ArgumentNullException.ThrowIfNull(definition);
		return LocalBox(definition, 0);
	}

	public static CadBounds3D WorldBox(CadNativeObject native)
	{
		ArgumentNullException.ThrowIfNull(native);
		return WorldBox(native, 0);
	}

	/// <summary>
	/// Flattens the world box to 2D by dropping Z; an empty box maps to CadBounds.Empty.
	/// </summary>
	public static CadBounds Bounds(CadNativeObject native)
	{
		CadBounds3D box = WorldBox(native);
		return box.IsEmpty ? CadBounds.Empty : new CadBounds(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
	}

	/// <summary>
	/// Maps all eight corners and re-bounds them, so rotation can only grow the box; bit 0 picks X,
	/// bit 1 Y and bit 2 Z, e.g. bits = 5 gives (Max.X, Min.Y, Max.Z).
	/// </summary>
	public static CadBounds3D Transform(CadBounds3D box, CadMatrix3D matrix)
	{
		if (box.IsEmpty)
			return box;
		CadBounds3D result = CadBounds3D.Empty;
		for (int bits = 0; bits < 8; bits++)
			result = result.Include(matrix.Transform(new CadPoint((bits & 1) == 0 ? box.Min.X : box.Max.X, (bits & 2) == 0 ? box.Min.Y : box.Max.Y, (bits & 4) == 0 ? box.Min.Z : box.Max.Z)));
		return result;
	}

	// Definition-local box, cached per definition; recomputed when Parts or MeshVertices is replaced.
	private static CadBounds3D LocalBox(CadNativeDefinition definition, int depth)
	{
		// A cache hit needs the same Parts and MeshVertices instances with unchanged counts.
		if (Boxes.TryGetValue(definition, out Entry? entry) && ReferenceEquals(entry.Parts, definition.Parts) && entry.Count == definition.Parts.Count && ReferenceEquals(entry.Mesh, definition.MeshVertices) && entry.MeshCount == definition.MeshVertices.Count)
			return entry.Box;
		CadBounds3D box = CadBounds3D.Empty;
		if (depth <= MaxDepth)
		{
			var parts = definition.Parts;
			// With 100,000 parts this splits into seven ranges of up to 16,384; each worker unions
			// its range into a local slice, and only the final merge of slices is locked.
			if (parts.Count >= 65_536)
			{
				object gate = new();
				Parallel.ForEach(System.Collections.Concurrent.Partitioner.Create(0, parts.Count, 16_384), () => CadBounds3D.Empty, (range, _, slice) =>
				{
					for (int i = range.Item1; i < range.Item2; i++)
						slice = Union(slice, PartBox(parts[i], depth));
					return slice;
				}, slice => { lock (gate) box = Union(box, slice); });
			}
			else foreach (CadEntity part in parts)
					box = Union(box, PartBox(part, depth));
			foreach (CadPoint vertex in definition.MeshVertices)
				box = box.Include(vertex);
		}
		// The depth-cutoff result is cached too, and the stale hull is dropped so Hull107 rebuilds
		// it.
		Boxes.AddOrUpdate(definition, new Entry { Parts = definition.Parts, Count = definition.Parts.Count, Mesh = definition.MeshVertices, MeshCount = definition.MeshVertices.Count, Box = box });
		Hulls.Remove(definition);
		return box;
	}

	/// <summary>
	/// Builds a 2D hull at Z = 0: nested natives add their box corners, curves add widened
	/// 32-segment tessellations, other parts their finite vertices, plus all mesh vertices.
	/// </summary>
	private static List<CadPoint> Hull107(CadNativeDefinition definition, int depth)
	{
		// The hull cache is keyed on the Parts instance and its count; LocalBox clears it whenever
		// it recomputes, so a replaced mesh list is hulled again too.
		if (Hulls.TryGetValue(definition, out HullEntry? cached) && ReferenceEquals(cached.Parts, definition.Parts) && cached.Count == definition.Parts.Count)
			return cached.Hull;
		var points = new List<CadPoint>();
		bool degenerate = false;
		foreach (CadEntity part in definition.Parts)
		{
			if (part.Kind == EntityKind.Native)
			{
				CadBounds3D box = PartBox(part, depth);
				if (!box.IsEmpty)
				{
					points.Add(new CadPoint(box.Min.X, box.Min.Y, 0));
					points.Add(new CadPoint(box.Max.X, box.Min.Y, 0));
					points.Add(new CadPoint(box.Max.X, box.Max.Y, 0));
					points.Add(new CadPoint(box.Min.X, box.Max.Y, 0));
				}
			}
			else if (part.Kind is EntityKind.Circle or EntityKind.Ellipse)
			{
				// Pull the 32-segment tessellation out so that it encloses the true curve.
				double scale = 1.0 / Math.Cos(Math.PI / 32);
				foreach (CadPoint local in Geometry.Vertices(part, 32))
				{
					if (!double.IsFinite(local.X) || !double.IsFinite(local.Y))
						continue;
					points.Add(new CadPoint(part.Center.X + (local.X - part.Center.X) * scale, part.Center.Y + (local.Y - part.Center.Y) * scale, 0));
				}
			}
			else
				foreach (CadPoint local in Geometry.Vertices(part, 32))
				{
					if (!double.IsFinite(local.X) || !double.IsFinite(local.Y))
						continue;
					points.Add(new CadPoint(local.X, local.Y, 0));
				}
			// Checked after each whole part, so the list can exceed the limit by one part's points
			// before stopping.
			if (points.Count > HullPointLimit)
			{
				degenerate = true;
				break;
			}
		}
		foreach (CadPoint vertex in definition.MeshVertices)
			points.Add(new CadPoint(vertex.X, vertex.Y, 0));
		// An empty hull makes WorldBox keep the plain transformed box.
		List<CadPoint> result = degenerate ? [] : ConvexHull(points);
		Hulls.AddOrUpdate(definition, new HullEntry(definition.Parts, definition.Parts.Count, result));
		return result;
	}

	/// <summary>
	/// Monotone chain: sorts the caller's list in place, builds the lower then upper chain, and
	/// drops collinear points because a zero cross product pops; two or fewer points return the
	/// input list itself.
	/// </summary>
	private static List<CadPoint> ConvexHull(List<CadPoint> points)
	{
		if (points.Count <= 2)
			return points;
		points.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
		static double Cross(CadPoint o, CadPoint a, CadPoint b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
		var hull = new List<CadPoint>(64);
		foreach (CadPoint p in points)
		{
			while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0)
				hull.RemoveAt(hull.Count - 1);
			hull.Add(p);
		}
		// The upper chain may not pop below this size, which protects the finished lower chain.
		int lower = hull.Count + 1;
		for (int i = points.Count - 2; i >= 0; i--)
		{
			CadPoint p = points[i];
			while (hull.Count >= lower && Cross(hull[^2], hull[^1], p) <= 0)
				hull.RemoveAt(hull.Count - 1);
			hull.Add(p);
		}
		// The final point repeats the first point of the lower chain.
		hull.RemoveAt(hull.Count - 1);
		return hull;
	}

	private static CadBounds3D WorldBox(CadNativeObject native, int depth)
	{
		// An unbounded object counts only as its base point.
		if (native.Unbounded)
			return CadBounds3D.Empty.Include(native.BasePoint);
		CadBounds3D box = CadBounds3D.Empty;
		CadBounds3D local = LocalBox(native.Definition, depth);
		if (!local.IsEmpty)
		{
			CadMatrix3D matrix = native.WorldMatrix;
			// Both counts are clamped to 1..32767, so the product stays within int and
			// non-positive counts act as one.
			int rows = Math.Clamp(native.Rows, 1, 32767);
			int columns = Math.Clamp(native.Columns, 1, 32767);
			if (rows * columns <= 1)
			{
				box = Transform(local, matrix);
				CadPoint cpTilt = matrix.TransformVector(CadVector.UnitX);
				// Only when the mapped X axis has both X and Y components, i.e. a rotation that is
				// not a multiple of 90 degrees or a shear, is the hull used.
				if (Math.Abs(cpTilt.X) > 1e-9 && Math.Abs(cpTilt.Y) > 1e-9)
				{
					// Tighter envelope for rotated or sheared references: map the definition's convex hull and take its bounds.
					List<CadPoint>? hull = Hull107(native.Definition, depth);
					if (hull != null && hull.Count > 0)
					{
						double tightMinX = double.PositiveInfinity, tightMinY = double.PositiveInfinity, tightMaxX = double.NegativeInfinity, tightMaxY = double.NegativeInfinity;
						foreach (CadPoint p in hull)
							foreach (double z in new[] { local.Min.Z, local.Max.Z })
							{
								CadPoint m = matrix.Transform(new CadPoint(p.X, p.Y, z));
								tightMinX = Math.Min(tightMinX, m.X);
								tightMinY = Math.Min(tightMinY, m.Y);
								tightMaxX = Math.Max(tightMaxX, m.X);
								tightMaxY = Math.Max(tightMaxY, m.Y);
							}
						// Keep the AABB rectangle when the hull bounds are non-finite.
						if (double.IsFinite(tightMinX + tightMinY + tightMaxX + tightMaxY))
							box = new CadBounds3D(new CadPoint(tightMinX, tightMinY, box.Min.Z), new CadPoint(tightMaxX, tightMaxY, box.Max.Z));
					}
				}
			}
			else
			{
				// Array offsets follow the instance's world rotation angle only; ux and uy are
				// unit vectors, so the matrix's scale does not stretch the spacing.
				CadPoint xAxis = matrix.TransformVector(CadVector.UnitX);
				double angle = Math.Atan2(xAxis.Y, xAxis.X);
				CadPoint ux = new(Math.Cos(angle), Math.Sin(angle), 0), uy = new(-Math.Sin(angle), Math.Cos(angle), 0);
				// Only the four corner instances are bounded; with rows = 3 and columns = 1 that
				// is offsets 0 and 2 × RowSpacing along uy, counted twice.
				foreach (int row in new[] { 0, rows - 1 })
					foreach (int column in new[] { 0, columns - 1 })
						box = Union(box, Transform(local, CadMatrix3D.Translation(ux * (column * native.ColumnSpacing) + uy * (row * native.RowSpacing)) * matrix));
			}
		}
		if (native.Attached.Count > 0)
		{
			// Attached entities use Matrix, not WorldMatrix.
			CadMatrix3D matrix = native.Matrix;
			foreach (CadEntity item in native.Attached)
				box = Union(box, Transform(PartBox(item, depth), matrix));
		}
		return box;
	}

	private static CadBounds3D PartBox(CadEntity part, int depth)
	{
		if (part.Kind == EntityKind.Native)
		{
			CadNativeObject? native = part.Native;
			if (native is null)
				return CadBounds3D.Empty;
			CadBounds3D nested = WorldBox(native, depth + 1);
			// For nested instances with at most ExactPartLimit parts and no array, XY comes from
			// Geometry.Bounds of the entity while Z stays from the nested box.
			if (nested.IsEmpty || native.Definition.Parts.Count > ExactPartLimit || native.Rows * native.Columns > 1)
				return nested;
			CadBounds flat = Geometry.Bounds(new[] { part });
			return flat.IsEmpty ? nested : new CadBounds3D(new CadPoint(flat.MinX, flat.MinY, nested.Min.Z), new CadPoint(flat.MaxX, flat.MaxY, nested.Max.Z));
		}
		CadBounds bounds = Geometry.Bounds(new[] { part });
		if (bounds.IsEmpty)
			return CadBounds3D.Empty;
		// A part's Z range: its center's Z combined with the finite Z of every control point.
		double minZ = part.Center.Z, maxZ = part.Center.Z;
		foreach (CadPoint point in part.Points)
		{
			if (!double.IsFinite(point.Z))
				continue;
			minZ = Math.Min(minZ, point.Z);
			maxZ = Math.Max(maxZ, point.Z);
		}
		// A non-finite center Z poisons Min and Max, so the Z range then falls back to zero.
		if (!double.IsFinite(minZ) || !double.IsFinite(maxZ))
			minZ = maxZ = 0;
		return new CadBounds3D(new CadPoint(bounds.MinX, bounds.MinY, minZ), new CadPoint(bounds.MaxX, bounds.MaxY, maxZ));
	}

	/// <summary>
	/// Empty boxes are skipped rather than merged, so their placeholder coordinates never leak into
	/// the result.
	/// </summary>
	private static CadBounds3D Union(CadBounds3D a, CadBounds3D b)
	{
		if (a.IsEmpty) return b;
		if (b.IsEmpty) return a;
		return new CadBounds3D(
			new CadPoint(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
			new CadPoint(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
	}

	/// <summary>
	/// Hull cache entry, checked against the Parts instance and count only.
	/// </summary>
	private sealed record HullEntry(List<CadEntity> Parts, int Count, List<CadPoint> Hull);

	/// <summary>
	/// Local-box cache entry: the list instances and counts it was computed from, plus the
	/// resulting box.
	/// </summary>
	private sealed class Entry
	{
		public required List<CadEntity> Parts { get; init; }
		public required int Count { get; init; }

		// Invalidate the cache when MeshVertices is replaced.
		public required List<CadPoint> Mesh { get; init; }
		public required int MeshCount { get; init; }
		public required CadBounds3D Box { get; init; }
	}
}
