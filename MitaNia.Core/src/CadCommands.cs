/*
 * Implements interactive multileader commands (edit, align, collect, style), revision clouds and
 * wipeouts as async commands driven by CadCommandContext prompts. Each command gathers input first
 * and then changes the drawing through c.Modify, c.Add, c.Remove or c.Replace, storing settings in
 * c.Variables. Cloud and WipeoutFrom build entities from a point outline and are also called from
 * cursor callbacks to draw previews while points are being picked. CloudArcLength limits the arc
 * count, and both Cloud and SayLongerArcs use it. WipeoutFrame recovers a parallelogram frame from
 * a wipeout hatch.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
	/// <summary>
	/// Picks one multileader, then either adds leader lines running from each picked arrowhead
	/// point to the leader's last point, or, after the Remove keyword, removes the leader nearest
	/// each picked point until the point prompt fails.
	/// </summary>
	private static async Task MLeaderEdit(CadCommandContext c)
	{
		var pick = await c.GetEntity("Select a multileader", IsMLeader);
		if (!pick.Ok) return;
		var leader = pick.Entity!;
		var verb = await c.GetPoint("Specify leader arrowhead location or", keywords: "Remove");
		if (verb.IsKeyword("Remove"))
		{
			while (true)
			{
				var remove = await c.GetPoint("Specify leaders to remove");
				if (!remove.Ok) return;
				// The callback returns false when there are no extra leader lines to remove.
				c.Modify([c.Find(leader.Id)!], e =>
				{
					var leaders = e.LeaderLines;
					if (leaders == null || leaders.Count == 0) return false;
					// Finds the extra leader whose arrowhead (its first point) is nearest the
					// picked point.
					var line = leaders.OrderBy(l => Geometry.Distance(l[0], remove.Point)).First();
					// The main leader lives in e.Points. If its arrowhead is the nearer one, the
					// first extra leader is promoted to replace it, keeping the entity's own last
					// point. For example, leaders[0] = [A, B, P] and Points = [X, Y, Q] give
					// Points = [A, B, Q].
					if (Geometry.Distance(e.Points[0], remove.Point) < Geometry.Distance(line[0], remove.Point)) { e.Points = [.. leaders[0].Take(leaders[0].Count - 1), e.Points[^1]]; leaders.RemoveAt(0); }
					else leaders.Remove(line);
					// An empty leader list is stored as null, not as an empty list.
					e.LeaderLines = leaders.Count > 0 ? leaders : null;
					return true;
				});
			}
		}
		var point = verb;
		// Adding continues until a point prompt is cancelled or ends without a point.
		while (point.Ok)
		{
			var at = point.Point;
			// The point is copied into `at` first so that the callback uses this pick and not a
			// later one.
			c.Modify([c.Find(leader.Id)!], e => { e.LeaderLines = [.. e.LeaderLines ?? [], new() { at, e.Points[^1] }]; return true; });
			point = await c.GetPoint("Specify leader arrowhead location");
		}
	}

	/// <summary>
	/// Moves each selected multileader, apart from the reference, so that its last point lies on
	/// the line through the reference's last point in the picked direction. The arrowhead stays
	/// where it is.
	/// </summary>
	private static async Task MLeaderAlign(CadCommandContext c)
	{
		var leaders = await c.SelectRequired("Select multileaders", IsMLeader);
		var reference = await c.GetEntity("Select multileader to align to or", IsMLeader, "Options");
		if (!reference.Ok) return;
		var anchor = reference.Entity!.Points[^1];
		var direction = await c.GetPoint("Specify direction", anchor, "", false);
		if (!direction.Ok) return;
		var v = Unit(direction.Point - anchor);
		int count = c.Modify(leaders.Where(l => l.Id != reference.Entity!.Id), e =>
		{
			var attachment = e.Points[^1];
			// Offset is the projection of the attachment point onto the line, minus the attachment
			// point. With anchor (0,0), v = (1,0) and attachment (5,3): Dot gives 5, the
			// projection is (5,0) and the offset is (0,-3).
			var offset = anchor + v * Dot(attachment - anchor, v) - attachment;
			var points = e.Points.ToList();
			// The loop starts at 1, so the first point (the arrowhead) stays fixed while every
			// later point moves by the offset.
			for (int i = 1; i < points.Count; i++) points[i] += offset;
			e.Points = points;
			// Each extra leader line gets a new last point matching the moved attachment point.
			if (e.LeaderLines is { } lines) e.LeaderLines = lines.Select(line => line.Take(line.Count - 1).Append(points[^1]).ToList()).ToList();
			return true;
		});
		c.Message($"{count} multileader(s) aligned.");
	}

	/// <summary>
	/// Merges the text of all selected multileaders into the first one, in selection order, and
	/// then removes the rest.
	/// </summary>
	private static async Task MLeaderCollect(CadCommandContext c)
	{
		var leaders = (await c.SelectRequired("Select multileaders", IsMLeader)).ToList();
		if (leaders.Count < 2) { c.Message("Select at least two multileaders."); return; }
		var option = await c.GetPoint("Specify collected multileader location or", keywords: "Vertical Horizontal Wrap");
		// Horizontal joins the texts with a space. Vertical, Wrap or a picked point use "\\P", the
		// MTEXT paragraph break.
		string separator = option.IsKeyword("Horizontal") ? " " : "\\P";
		var first = leaders[0];
		// Empty texts are skipped, so the joined text contains no blank paragraphs.
		var combined = string.Join(separator, leaders.Select(l => l.Text).Where(t => t.Length > 0));
		// If a point was given, only the last point (the attachment) moves. The arrowhead stays
		// where it is.
		c.Modify([first], e => { e.Text = combined; if (option.Ok) { var points = e.Points.ToList(); points[^1] = option.Point; e.Points = points; } return true; });
		c.Remove(leaders.Skip(1));
	}

	/// <summary>
	/// "?" or empty input lists the style names. The other options act on one named style, and
	/// names are always compared without regard to case.
	/// </summary>
	private static async Task MLeaderStyleCommand(CadCommandContext c)
	{
		var document = c.Document;
		c.Message("Current multileader style: \"" + c.Variables.Get("CMLEADERSTYLE") + "\"");
		var option = await c.GetKeyword("Enter an option", "Set_current New Modify Delete ?", "?");
		if (option.IsKeyword("?") || option.None)
		{
			// "Standard" is always listed exactly once, whether or not it is stored.
			foreach (var name in document.MLeaderStyles.Select(s => s.Name).Append("Standard").Distinct(StringComparer.OrdinalIgnoreCase))
				c.Message("  " + name);
			return;
		}
		var name_ = await c.GetString("Enter multileader style name", required: true);
		// A name that is blank after trimming ends the command without doing anything.
		if (!name_.Ok || name_.Text.Trim().Length == 0) return;
		string styleName = name_.Text.Trim();
		var style = document.MLeaderStyles.FirstOrDefault(s => s.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase));
		if (option.IsKeyword("Set current"))
		{
			// "Standard" can be made current even when no stored style has that name.
			if (style == null && !styleName.Equals("Standard", StringComparison.OrdinalIgnoreCase)) { c.Message($"Multileader style {styleName} not found."); return; }
			c.Variables.Set("CMLEADERSTYLE", style?.Name ?? "Standard");
			return;
		}
		if (option.IsKeyword("Delete"))
		{
			if (style == null || styleName.Equals("Standard", StringComparison.OrdinalIgnoreCase)) { c.Message("The style cannot be deleted."); return; }
			// Deleting is refused while any entity in c.Everywhere refers to the style by name.
			if (c.Everywhere.Any(e => styleName.Equals(e.LeaderStyle, StringComparison.OrdinalIgnoreCase))) { c.Message("The style is in use."); return; }
			c.Touch();
			document.MLeaderStyles.Remove(style);
			return;
		}
		// New, and Modify, fall through to this point. New with an existing name edits that style
		// in place.
		c.Touch();
		if (style == null)
		{
			// Modify creates a style only for "Standard". Any other missing name is reported as
			// not found.
			if (option.IsKeyword("Modify") && !styleName.Equals("Standard", StringComparison.OrdinalIgnoreCase)) { c.Message($"Multileader style {styleName} not found."); return; }
			// A new style starts as a clone of the current style and is then renamed. "Standard"
			// keeps its canonical casing.
			style = CurrentMLeaderStyle(c).Clone();
			style.Name = styleName.Equals("Standard", StringComparison.OrdinalIgnoreCase) ? "Standard" : styleName;
			document.MLeaderStyles.Add(style);
		}
		while (true)
		{
			// Every change is written straight to the style object. Leader type maps Straight to
			// 0, sPline to 1 and None to 2. Content maps Mtext to 0, Block to 1 and None to 2. A
			// landing distance of 0 also clears Landing, and Maxpoints must be between 2 and 99.
			var prompt = await c.GetKeyword("Enter property to change", "Arrowhead arrowSize Text_height Landing landingGap Type Maxpoints Content Scale eXit", "eXit");
			if (prompt.IsKeyword("eXit") || prompt.None) break;
			if (prompt.IsKeyword("Arrowhead"))
			{
				// An empty Arrow is shown as ".", and entering "." stores the empty string.
				var arrow = await c.GetString($"Enter arrowhead block name (. for closed filled) <{(style.Arrow.Length == 0 ? "." : style.Arrow)}>", required: true);
				if (arrow.Ok && arrow.Text.Length > 0) style.Arrow = arrow.Text == "." ? "" : arrow.Text;
			}
			else if (prompt.IsKeyword("arrowSize")) { var size = await c.GetDistance("Specify arrowhead size", default, style.ArrowSize); if (size.Ok) style.ArrowSize = size.Number; }
			else if (prompt.IsKeyword("Text height")) { var height = await c.GetDistance("Specify text height", default, style.TextHeight); if (height.Ok) style.TextHeight = height.Number; }
			else if (prompt.IsKeyword("Landing")) { var length = await c.GetDistance("Specify landing distance (0 for no landing)", default, style.LandingLength, "", true); if (length.Ok) { style.LandingLength = length.Number; style.Landing = length.Number > 0; } }
			else if (prompt.IsKeyword("landingGap")) { var gap = await c.GetDistance("Specify landing gap", default, style.LandingGap, "", true); if (gap.Ok) style.LandingGap = gap.Number; }
			else if (prompt.IsKeyword("Type")) { var type = await c.GetKeyword("Leader type", "Straight sPline None", "Straight"); style.LeaderType = type.IsKeyword("sPline") ? 1 : type.IsKeyword("None") ? 2 : 0; }
			else if (prompt.IsKeyword("Maxpoints")) { var max = await c.GetInteger("Maximum leader points", style.MaxPoints, "", 2, 99, false); if (max.Ok) style.MaxPoints = max.Integer; }
			else if (prompt.IsKeyword("Content")) { var content = await c.GetKeyword("Content type", "Mtext Block None", "Mtext"); style.Content = content.IsKeyword("Block") ? 1 : content.IsKeyword("None") ? 2 : 0; }
			else if (prompt.IsKeyword("Scale")) { var scale = await c.GetReal("Overall scale", style.Scale); if (scale.Ok) style.Scale = scale.Number; }
		}
	}

	/// <summary>
	/// Sums the perimeter of the closed outline, including the edge from the last point back to the
	/// first. If the requested length would need more than MaximumCloudArcs arcs, it returns the
	/// longer length perimeter / MaximumCloudArcs. Example: a 10×10 square has perimeter 40, so arc
	/// length 2 gives 20 arcs and is returned unchanged unless the cap is below 20.
	/// </summary>
	public static double CloudArcLength(IReadOnlyList<CadPoint> outline, double arcLength)
	{
		double perimeter = 0;
		for (int i = 0; i < outline.Count; i++) perimeter += Geometry.Distance(outline[i], outline[(i + 1) % outline.Count]);
		arcLength = Math.Max(arcLength, 1e-9);
		// The negated comparison also returns arcLength when the ratio is NaN.
		if (!double.IsFinite(perimeter) || !(perimeter / arcLength > MaximumCloudArcs)) return arcLength;
		return perimeter / MaximumCloudArcs;
	}

	/// <summary>
	/// Divides each edge into equal pieces, one vertex per piece start, and gives every vertex the
	/// same bulge, forming a closed polyline of arcs.
	/// </summary>
	public static CadEntity Cloud(IReadOnlyList<CadPoint> outline, double arcLength, bool reverse = false)
	{
		var corners = outline.ToList();
		// A repeated closing point is dropped so that it does not create a zero-length edge.
		if (corners.Count > 2 && corners[0] == corners[^1]) corners.RemoveAt(corners.Count - 1);
		arcLength = CloudArcLength(corners, arcLength);
		// Corners are put into one winding first, so a fixed bulge sign always bulges the same
		// side. Reverse then flips the order, so the arcs bulge the other side.
		if (SignedArea(corners) < 0) corners.Reverse();
		if (reverse) corners.Reverse();
		var vertices = new List<CadPoint>();
		for (int i = 0; i < corners.Count; i++)
		{
			var from = corners[i];
			var to = corners[(i + 1) % corners.Count];
			double length = Geometry.Distance(from, to);
			// Example: an edge of length 10 with arc length 3 gives round(3.33) = 3 arcs, with
			// vertices at 0, 1/3 and 2/3 along the edge. Any edge gets at least one arc.
			int arcs = Math.Max(1, (int)Math.Round(length / Math.Max(arcLength, 1e-9)));
			for (int j = 0; j < arcs; j++) vertices.Add(from + (to - from) * ((double)j / arcs));
		}
		double bulge = 0.52;
		return new CadEntity { Kind = EntityKind.Polyline, Points = vertices, Closed = true, Bulges = vertices.Select(_ => bulge).ToList() };
	}

	/// <summary>
	/// When the drawing has no stored minimum arc length, a first value is derived from the view
	/// diagonal. Option keywords then change settings and prompt again until a point, Object, empty
	/// input or cancel is received.
	/// </summary>
	private static async Task RevisionCloud(CadCommandContext c)
	{
		double arcLength = c.Variables.GetReal("REVCLOUDMINARCLENGTH");
		if (!c.Document.Variables.ContainsKey("REVCLOUDMINARCLENGTH"))
		{
			double viewSize = c.Variables.GetReal("VIEWSIZE");
			var screen = c.Variables.GetPoint("SCREENSIZE");
			double aspect = screen.Y > 0 && screen.X > 0 ? screen.X / screen.Y : 16.0 / 9;
			// VIEWSIZE × sqrt(1 + aspect²) is the view diagonal. For example, 90 × sqrt(1 +
			// (16/9)²) ≈ 183.6, and that is then scaled by FirstCloudViewShare.
			double initial = viewSize * Math.Sqrt(1 + aspect * aspect) * FirstCloudViewShare;
			if (double.IsFinite(initial) && initial > 0)
			{
				arcLength = initial;
				c.Variables.Set("REVCLOUDMINARCLENGTH", arcLength);
				// The minimum and maximum arc lengths are always set to the same value.
				c.Variables.Set("REVCLOUDMAXARCLENGTH", arcLength);
			}
		}
		int mode = c.Variables.GetInt("REVCLOUDCREATEMODE");
		CadInputResult first;
		while (true)
		{
			c.Message($"Minimum arc length: {c.Number(arcLength)}   Maximum arc length: {c.Number(c.Variables.GetReal("REVCLOUDMAXARCLENGTH"))}   Style: Normal   Type: {(mode == 1 ? "Rectangular" : mode == 2 ? "Polygonal" : "Freehand")}");
			first = await c.GetPoint(mode == 1 ? "Specify first corner point or" : "Specify start point or", default, "Arc_length Object Rectangular Polygonal Freehand Style Modify", true, null, "Object");
			if (first.IsKeyword("Arc length"))
			{
				var length = await c.GetDistance("Specify approximate length of arc", default, arcLength);
				if (length.Ok)
				{
					arcLength = length.Number;
					c.Variables.Set("REVCLOUDMINARCLENGTH", arcLength);
					c.Variables.Set("REVCLOUDMAXARCLENGTH", arcLength);
				}
			}
			else if (first.IsKeyword("Rectangular")) { mode = 1; c.Variables.Set("REVCLOUDCREATEMODE", "1"); }
			else if (first.IsKeyword("Polygonal")) { mode = 2; c.Variables.Set("REVCLOUDCREATEMODE", "2"); }
			else if (first.IsKeyword("Freehand")) { mode = 0; c.Variables.Set("REVCLOUDCREATEMODE", "0"); }
			else if (first.IsKeyword("Style")) await c.GetKeyword("Select arc style", "Normal Calligraphy", "Normal");
			else if (first.IsKeyword("Modify")) c.Message("Modify: erase the cloud and draw it again, or stretch its vertices with grips.");
			else break;
		}
		// Empty input is handled like Object. The cloud replaces the chosen closed curve and takes
		// its layer and color.
		if (first.IsKeyword("Object") || first.None)
		{
			var pick = await c.GetEntity("Select object", e => (CadCurveOps.IsClosed(e) && e.Kind is EntityKind.Polyline or EntityKind.Circle or EntityKind.Ellipse) || (e.Kind == EntityKind.Spline && e.Closed));
			if (!pick.Ok) return;
			var reverse = await c.GetKeyword("Reverse direction", "Yes No", "No");
			var path = CadCurves.Path(pick.Entity!, MostNestedLevels133);
			SayLongerArcs(c, path, arcLength);
			var cloud = Cloud(path, arcLength, reverse.IsKeyword("Yes"));
			cloud.Layer = pick.Entity!.Layer;
			cloud.Color = pick.Entity.Color;
			if (c.Replace(pick.Entity, cloud)) c.Message("Revision cloud finished.");
			return;
		}
		if (!first.Ok) return;
		var outline = new List<CadPoint> { first.Point };
		if (mode == 1)
		{
			// The cursor callback previews the cloud for the rectangle being dragged.
			var corner = await c.GetPoint("Specify opposite corner", first.Point, "", false, cursor => [Cloud(Rectangle(first.Point, cursor), arcLength)]);
			if (!corner.Ok) return;
			outline = Rectangle(first.Point, corner.Point);
		}
		else
		{
			while (true)
			{
				// Freehand and Polygonal both collect picked points. The preview closes the
				// outline through the cursor.
				var next = await c.GetPoint(mode == 2 ? "Specify next point" : "Guide crosshairs along cloud path", outline[^1], "", outline.Count >= 3, cursor => [Cloud([.. outline, cursor], arcLength)]);
				if (!next.Ok) break;
				outline.Add(next.Point);
			}
			// Fewer than three points draws nothing.
			if (outline.Count < 3) return;
		}
		SayLongerArcs(c, outline, arcLength);
		if (c.Add(Cloud(outline, arcLength), true)) c.Message("Revision cloud finished.");
	}

	/// <summary>
	/// Warns only when CloudArcLength had to lengthen the arcs to stay within the arc cap.
	/// </summary>
	private static void SayLongerArcs(CadCommandContext c, IReadOnlyList<CadPoint> outline, double arcLength)
	{
		double longer = CloudArcLength(outline, arcLength);
		if (longer > arcLength)
			c.Message($"The arc length is too small for a cloud this large: its arcs are {c.Number(longer)} long, so it has at most {MaximumCloudArcs.ToString("N0", CultureInfo.InvariantCulture)} arcs.");
	}

	/// <summary>
	/// Corners come in order a, (b.X, a.Y), b, (a.X, b.Y). The two generated corners have Z = 0.
	/// </summary>
	private static List<CadPoint> Rectangle(CadPoint a, CadPoint b) => [a, new CadPoint(b.X, a.Y, 0), b, new CadPoint(a.X, b.Y, 0)];

	/// <summary>
	/// Frames sets WIPEOUTFRAME to 0 (OFF), 1 (ON) or 2 (display but not plot). Polyline, or empty
	/// input, converts a closed polyline. Otherwise the outline is built from picked points.
	/// </summary>
	private static async Task Wipeout(CadCommandContext c)
	{
		var points = new List<CadPoint>();
		var first = await c.GetPoint("Specify first point or", default, "Frames Polyline", true, null, "Polyline");
		if (first.IsKeyword("Frames"))
		{
			var frames = await c.GetKeyword("Enter mode", "ON OFF Display_but_not_plot", c.Variables.GetInt("WIPEOUTFRAME") == 0 ? "OFF" : "ON");
			c.Variables.Set("WIPEOUTFRAME", frames.IsKeyword("OFF") ? "0" : frames.IsKeyword("Display but not plot") ? "2" : "1");
			return;
		}
		if (first.IsKeyword("Polyline") || first.None)
		{
			var pick = await c.GetEntity("Select a closed polyline", e => e.Kind == EntityKind.Polyline && e.Closed);
			if (!pick.Ok) return;
			var erase = await c.GetKeyword("Erase polyline", "Yes No", "No");
			var wipeout = WipeoutFrom(CadCurves.Path(pick.Entity!, MostNestedLevels133));
			// The source polyline is erased only when the wipeout was added and the answer was
			// Yes.
			if (c.Add(wipeout, true) && erase.IsKeyword("Yes")) c.Remove([pick.Entity!]);
			return;
		}
		if (!first.Ok) return;
		points.Add(first.Point);
		while (true)
		{
			var next = await c.GetPoint("Specify next point or", points[^1], "Undo", points.Count >= 3, cursor =>
			{
				// With a single point the preview is a line. After that it is the filled wipeout
				// outline.
				if (points.Count < 2) return [Line(points[^1], cursor)];
				return [WipeoutFrom([.. points, cursor])];
			});
			if (next.IsKeyword("Undo"))
			{
				// Undo never removes the first point.
				if (points.Count > 1) points.RemoveAt(points.Count - 1);
			}
			else if (!next.Ok) break;
			else points.Add(next.Point);
		}
		if (points.Count >= 3) c.Add(WipeoutFrom(points), true);
	}

	/// <summary>
	/// A wipeout is a SOLID hatch with TextMask set and a single loop, with any repeated closing
	/// point removed.
	/// </summary>
	public static CadEntity WipeoutFrom(IReadOnlyList<CadPoint> outline)
	{
		var loop = outline.ToList();
		if (loop.Count > 2 && loop[0] == loop[^1]) loop.RemoveAt(loop.Count - 1);
		return new CadEntity { Kind = EntityKind.Hatch, TextMask = true, HatchLoops = [loop], HatchPattern = "SOLID" };
	}

	/// <summary>
	/// Returns an origin and two edge vectors. It uses the stored three points when they form a
	/// non-degenerate parallelogram that contains every loop point. Otherwise it returns a square
	/// at the loop's lower-left bounding corner.
	/// </summary>
	public static (CadPoint, CadPoint, CadPoint) WipeoutFrame(CadEntity wipeout)
	{
		var loop = wipeout.HatchLoops!.FirstOrDefault() ?? [];
		if (wipeout.Points.Count == 3)
		{
			var origin = wipeout.Points[0];
			var u = wipeout.Points[1] - origin;
			var v = wipeout.Points[2] - origin;
			// det is the cross product of u and v. Near zero means the edges are parallel, and the
			// tolerance scales with size².
			double det = u.X * v.Y - u.Y * v.X;
			double size = Math.Max(u.Length, v.Length);
			if (Math.Abs(det) > 1e-12 * Math.Max(1, size * size) && loop.All(p =>
			{
				var d = p - origin;
				// These formulas solve d = s·u + t·v by Cramer's rule. Example: u = (2,0), v =
				// (0,1), d = (1,0.5) gives det = 2, s = 0.5 and t = 0.5, which is inside the
				// frame.
				double s = (d.X * v.Y - d.Y * v.X) / det;
				double t = (u.X * d.Y - u.Y * d.X) / det;
				return s > -1e-6 && s < 1.000001 && t > -1e-6 && t < 1.000001;
			}))
				return (origin, u, v);
		}
		// An empty loop yields a unit frame at the origin.
		if (loop.Count == 0) return (default, CadVector.UnitX, new CadPoint(0, 1, 0));
		double minX = loop.Min(p => p.X), minY = loop.Min(p => p.Y);
		// The larger of the two extents is used for both sides. For example, a 4×2 bounding box
		// gives a 4×4 square whose Z comes from the first loop point.
		double extent = Math.Max(Math.Max(loop.Max(p => p.X) - minX, loop.Max(p => p.Y) - minY), 1e-9);
		return (new CadPoint(minX, minY, loop[0].Z), new CadPoint(extent, 0, 0), new CadPoint(0, extent, 0));
	}
}
