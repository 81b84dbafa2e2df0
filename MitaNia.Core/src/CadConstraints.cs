/*
 * Treats dimension entities that carry a Constraint string of the form "name = expression" as
 * driving constraints. Their names and the document's PARAM: variables can appear in each other's
 * expressions, and TryEvaluate resolves them. Vertex and MoveVertex map an entity plus an index to
 * a point, where a negative index means the center. Refresh rebuilds a dimension's points from the
 * entities it is associated with. Apply works the other way: it computes edited copies of those
 * entities that would give the dimension a new value, and returns them in changed.
 */
using System.Text.RegularExpressions;

namespace MitaNia.Core;

public static class CadConstraints
{
	public static bool IsConstraint(CadEntity e) => e.Kind == EntityKind.Dimension && e.Constraint != null;

	public static (string Name, string Expression) Split(string constraint)
	{
		int i = constraint.IndexOf('=');
		// Only the first '=' splits the string: "d1 = w = 2" gives ("d1", "w = 2"). Without any
		// '=', the name is empty.
		return i >= 0 ? (constraint[..i].Trim(), constraint[(i + 1)..].Trim()) : ("", constraint.Trim());
	}

	/// <summary>
	/// Names compare case-insensitively. With prefix "d" and existing names d1 and D2, the result
	/// is "d3".
	/// </summary>
	public static string NextName(CadDocument document, string prefix)
	{
		HashSet<string> used = document.Entities.Where(IsConstraint).Select(e => Split(e.Constraint!).Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		for (int index = 1;; index++)
		{
			string name = prefix + index;
			if (!used.Contains(name))
				return name;
		}
	}

	public static bool TryEvaluate(CadDocument document, string expression, out double value, string? self = null)
	{
		// The constraint being evaluated is excluded through self, so it cannot substitute itself.
		// If a name repeats, the first constraint wins. Because PARAM: entries are added with
		// TryAdd, constraint names take precedence over them.
		Dictionary<string, string> values = document.Entities.Where(IsConstraint).Select(e => Split(e.Constraint!))
			.Where(p => p.Name.Length > 0 && !p.Name.Equals(self, StringComparison.OrdinalIgnoreCase))
			.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, string> p in document.Variables.Where(p => p.Key.StartsWith("PARAM:", StringComparison.OrdinalIgnoreCase)))
		{
			string name = p.Key[6..];
			if (name.Length > 0 && !name.Equals(self, StringComparison.OrdinalIgnoreCase))
				values.TryAdd(name, p.Value);
		}
		string text = expression;
		for (int pass = 0; pass < 16; pass++)
		{
			// Each known name is replaced by its expression in parentheses to keep operator
			// precedence: with w = "a+b", "2*w" becomes "2*(a+b)". PI becomes Math.PI in invariant
			// round-trip form. Unknown names stay as they are.
			string next = Regex.Replace(text, "[A-Za-z_][A-Za-z0-9_]*", m =>
				m.Value.Equals("PI", StringComparison.OrdinalIgnoreCase) ? Math.PI.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
				: values.TryGetValue(m.Value, out string? constant) ? "(" + constant + ")" : m.Value);
			// Substitution repeats until nothing changes or 16 passes have run, so names that
			// refer to each other in a cycle can still be left in the text handed to the
			// calculator.
			if (next == text)
				break;
			text = next;
		}
		return CadCalculator37.TryEvaluate(text, out value, out _);
	}

	public static CadPoint? Vertex(CadEntity e, int index)
	{
		switch (e.Kind)
		{
			case EntityKind.Arc:
				// For an arc, a negative index gives the center, 0 gives the start point and 1
				// gives the end point, each at the absolute radius.
				if (index < 0) return e.Center;
				if (index == 0) return e.Center + CadTextLayout.Unit(e.StartAngle) * Math.Abs(e.Radius);
				if (index == 1) return e.Center + CadTextLayout.Unit(e.EndAngle) * Math.Abs(e.Radius);
				break;
			case EntityKind.Circle or EntityKind.Ellipse:
				if (index < 0) return e.Center;
				break;
			case EntityKind.Point:
				// A point entity returns its first point, or its center if it has none, whatever
				// the index. A text entity returns its anchor.
				return e.Points.Count > 0 ? e.Points[0] : e.Center;
			case EntityKind.Text:
				return CadTextLayout.Anchor(e);
			default:
				break;
		}
		// Any other case uses Points[index], or null when the index is out of range.
		return index >= 0 && index < e.Points.Count ? e.Points[index] : null;
	}

	public static bool MoveVertex(CadEntity e, int index, CadPoint to)
	{
		switch (e.Kind)
		{
			case EntityKind.Arc:
				// On an arc only the center can move. Its endpoints follow from the angles, so
				// they cannot be moved directly.
				if (index >= 0) return false;
				e.Center = to;
				return true;
			case EntityKind.Circle or EntityKind.Ellipse:
				if (index >= 0) break;
				e.Center = to;
				return true;
			case EntityKind.Point:
				if (e.Points.Count > 0) e.Points = new List<CadPoint> { to };
				e.Center = to;
				return true;
			case EntityKind.Text:
				// The whole text entity is translated so that its anchor lands on the target.
				Geometry.Translate(e, to - CadTextLayout.Anchor(e));
				return true;
		}
		if (index < 0 || index >= e.Points.Count) return false;
		List<CadPoint> points = e.Points.ToList();
		points[index] = to;
		e.Points = points;
		return true;
	}

	public static double Measure(CadEntity dimension) => CadAnnotationGraphics.Measurement(dimension);

	public static void Refresh(CadDocument document, CadEntity dimension)
	{
		List<CadEntity>? objects = dimension.Associations?.Select(id => document.Entities.FirstOrDefault(e => e.Id == id)).ToList();
		if (objects == null || objects.Count == 0 || objects.Any(o => o == null)) return;
		List<int> vertices = dimension.ConstraintVertices ?? new List<int>();
		switch (dimension.DimensionMode)
		{
			// The when clause covers both modes, so either one needs two vertex indices. With one
			// associated object, both vertices come from that object. The third point, which
			// places the dimension line, is kept; if it is missing, the second point is used.
			case CadDimensionMode.Aligned or CadDimensionMode.Rotated when vertices.Count >= 2:
				CadPoint? p = Vertex(objects[0], vertices[0]);
				CadPoint? q = Vertex(objects[Math.Min(1, objects.Count - 1)], vertices[1]);
				if (p is not { } one || q is not { } two) return;
				dimension.Points = new List<CadPoint> { one, two, dimension.Points.Count > 2 ? dimension.Points[2] : two };
				break;
			case CadDimensionMode.Radial or CadDimensionMode.Diameter:
				CadEntity c = objects[0];
				List<CadPoint> points = dimension.Points;
				// The rim direction comes from the current first two points, falling back to +X
				// when they coincide. Radial stores the center and one rim point, Diameter stores
				// two opposite rim points, and the label stays where it was or goes 1.5 radii out.
				CadPoint dir = points.Count >= 2 ? points[1] - points[0] : new CadPoint(1, 0, 0);
				double len = dir.Length;
				dir = len > 0 ? dir * (1 / len) : new CadPoint(1, 0, 0);
				double r = Math.Abs(c.Radius);
				CadPoint label = points.Count > 2 ? points[2] : c.Center + dir * r * 1.5;
				dimension.Points = dimension.DimensionMode == CadDimensionMode.Radial
					? new List<CadPoint> { c.Center, c.Center + dir * r, label }
					: new List<CadPoint> { c.Center - dir * r, c.Center + dir * r, label };
				break;
		}
	}

	public static bool Apply(CadDocument document, CadEntity dimension, double value, out List<CadEntity> changed, out string reason)
	{
		changed = new List<CadEntity>();
		reason = "";
		// Only angular constraints may take zero or negative values.
		if (!double.IsFinite(value) || (value <= 0 && dimension.DimensionMode != CadDimensionMode.Angular))
		{
			reason = "The constraint value must be positive.";
			return false;
		}
		List<CadEntity>? objects = dimension.Associations?.Select(id => document.Entities.FirstOrDefault(e => e.Id == id)).ToList();
		if (objects == null || objects.Count == 0 || objects.Any(o => o == null))
		{
			reason = objects == null || objects.Count == 0 ? "The constraint has no objects." : "An object of the constraint was erased.";
			return false;
		}
		List<int> vertices = dimension.ConstraintVertices ?? new List<int>();
		switch (dimension.DimensionMode)
		{
			case CadDimensionMode.Aligned or CadDimensionMode.Rotated:
				if (vertices.Count < 2)
				{
					reason = "The constraint has no points.";
					return false;
				}
				CadEntity a = objects[0];
				CadEntity copy = Geometry.Copy(objects[Math.Min(1, objects.Count - 1)], true);
				if (Vertex(a, vertices[0]) is not { } p0 || Vertex(copy, vertices[1]) is not { } p1)
				{
					reason = "Constraint point not found.";
					return false;
				}
				CadPoint delta = p1 - p0;
				CadPoint unit = dimension.DimensionMode == CadDimensionMode.Aligned
					? (delta.Length > 0 ? delta * (1 / delta.Length) : new CadPoint(1, 0, 0))
					: CadTextLayout.Unit(dimension.DimensionAngle);
				// The value is measured as the projection of p0→p1 onto the unit direction, and p1
				// moves along that direction so that the signed projection equals the value.
				// Example: for Aligned with p0=(0,0), p1=(3,4) and value 10, the unit is (0.6,0.8)
				// and current is 5, so p1 moves to (6,8). A negative current keeps p1 on its side.
				double current = delta.X * unit.X + delta.Y * unit.Y;
				double sign = current < 0 ? -1 : 1;
				CadPoint moved = p1 + unit * (sign * value - current);
				if (!MoveVertex(copy, vertices[1], moved))
				{
					reason = "That point cannot be moved.";
					return false;
				}
				changed.Add(copy);
				break;
			case CadDimensionMode.Radial or CadDimensionMode.Diameter:
				CadEntity circle = Geometry.Copy(objects[0], true);
				if (circle.Kind is not (EntityKind.Circle or EntityKind.Arc))
				{
					reason = "Radial constraints apply to circles and arcs.";
					return false;
				}
				// A diameter of 10 sets the radius to 5.
				circle.Radius = dimension.DimensionMode == CadDimensionMode.Diameter ? value / 2 : value;
				changed.Add(circle);
				break;
			case CadDimensionMode.Angular:
				if (objects.Count < 2 || objects[1].Kind != EntityKind.Line)
				{
					reason = "Angular constraints need two lines.";
					return false;
				}
				List<CadPoint> pts = dimension.Points;
				CadPoint vertex = pts[0];
				double desired = value * Math.PI / 180;
				(double start, double extent, bool forward) = CadAnnotationGraphics.AngularSpan(vertex, pts[1], pts[2], pts[3]);
				// The second line is rotated about the vertex by the difference between the
				// desired and current angles, with the sign depending on whether the span runs
				// forward. Example: a forward span of 60° with a value of 90 rotates the line by
				// +30°.
				double delta2 = (desired - extent) * (forward ? 1 : -1);
				CadEntity line = Geometry.Copy(objects[1], true);
				Geometry.Rotate(line, vertex, delta2);
				changed.Add(line);
				break;
			default:
				reason = "This dimension type cannot be a constraint.";
				return false;
		}
		return true;
	}
}
