/*
 * Runs six interactive commands, each as an async prompt sequence on a CadCommandContext.
 * SURFFILLET intersects the planes of two picked surfaces, sweeps a circular-arc grid between the
 * two fillet edges and can cut each input back to its edge with an extruded box. SURFTRIM unions
 * the cutters into a vertical knife and removes the part under the pick. Both trims split the
 * world mesh with ConstructiveSolidGeometry, save the untrimmed mesh as JSON under a "SURFTRIM:"
 * document variable keyed by entity id, and call BeginChange before Replace. The remaining
 * commands draw isolines through picked points, edit a table cell, or write a table to CSV through
 * the editor's file host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace MitaNia.Core
{
	public static partial class CadCommands
	{
		/// <summary>
		/// SURFFILLET. Joins two planar surfaces or regions with a fillet
		/// surface of the set radius and, when trimming is on, trims both
		/// inputs to the fillet edges.
		/// </summary>
		public static async Task SurfFilletAsync(CadCommandContext c)
		{
			// The radius persists in FILLETRAD3D, while trimming starts on at every run and is not
			// stored.
			var radius = c.Variables.GetReal("FILLETRAD3D");
			c.Message("Radius = " + c.Number(radius) + ", Trim Surface = yes");
			var trim = true;
			// These are declared outside the loop so the local functions after it can capture
			// them; they only hold meaningful values once a fillet has been computed.
			CadPoint axis = default, onLine = default;
			var span = 0.0;

			// Only the Radius and Trim keywords repeat the loop; every other path breaks, so one
			// run makes at most one fillet.
			while (true)
			{
				var first = await c.GetEntity( "Select first surface or region to fillet or [Radius/Trim surface]",
						e => CadSurfaces.IsSurface(e) || CadPlanarRegions.IsRegion(e), "Radius Trim");
				if (first.IsKeyword("Radius"))
				{
					var r = await c.GetDistance("Specify radius", null, radius);
					if (r.Ok)
					{
						radius = r.Number;
						// The "R" format with the invariant culture stores a round-trippable value
						// regardless of locale.
						c.Variables.Set("FILLETRAD3D", radius.ToString("R", CultureInfo.InvariantCulture));
					}
					continue;
				}
				if (first.IsKeyword("Trim"))
				{
					var t = await c.GetKeyword("Automatically trim surfaces to fillet edge", "Yes No", "Yes");
					trim = t.IsKeyword("Yes");
					continue;
				}
				if (!first.Ok) break;

				var second = await c.GetEntity("Select second surface or region to fillet", e => (CadSurfaces.IsSurface(e) || CadPlanarRegions.IsRegion(e)) && e.Id != first.Entity.Id);
				if (!second.Ok) break;

				var firstMesh = CadMeshes.World(first.Entity);
				var secondMesh = CadMeshes.World(second.Entity);
				var firstPlane = CadSurfaces.Plane(firstMesh);
				var secondPlane = CadSurfaces.Plane(secondMesh);

				// Only the first entity's bounds set the tolerance, and the +1 keeps it nonzero
				// for tiny entities; a 10 by 4 surface gives size 15 and tolerance 0.015.
				var size = Geometry.Bounds([first.Entity]).Width + Geometry.Bounds([first.Entity]).Height + 1;
				if (Math.Max(firstPlane.offset, secondPlane.offset) > size * 0.001)
				{
					c.Message("SURFFILLET fillets planar surfaces and regions.");
					break;
				}
				axis = CadVector.Cross(firstPlane.normal, secondPlane.normal);
				// Parallel normals give a zero cross product; rejecting them also keeps den below
				// away from zero.
				if (axis.Length3D < 1e-9) { c.Message("The surfaces are parallel."); break; }
				axis = CadVector.Normalize(axis);

				// Each fillet edge lies radius / tan (half the angle) from
				// the intersection line along the in-surface direction, and
				// the ball centre lies radius / sin (half the angle) along
				// the bisector of those directions.
				var a = CadVector.Dot(firstPlane.normal, firstPlane.point);
				var b = CadVector.Dot(secondPlane.normal, secondPlane.point);
				var cc = CadVector.Dot(firstPlane.normal, secondPlane.normal);
				var den = 1 - cc * cc;
				// Solves n1·x = a and n2·x = b with x a combination of the two normals, giving the
				// intersection-line point nearest the origin. Example: normals (0,0,1) and (1,0,0)
				// with a = 0 and b = 3 give cc = 0, den = 1, onLine = (3,0,0).
				onLine = firstPlane.normal * ((a - b * cc) / den) + secondPlane.normal * ((b - a * cc) / den);
				// Gives the in-surface direction at right angles to the intersection line, flipped
				// to point from the line toward the mesh centre.
				CadPoint inward(CadPoint normal, CadMeshData mesh)
				{
					var i = CadVector.Normalize(CadVector.Cross(axis, normal));
					return CadVector.Dot(i, mesh.Centre - onLine) >= 0 ? i : i * -1.0;
				}
				var first2 = inward(firstPlane.normal, firstMesh);
				var second2 = inward(secondPlane.normal, secondMesh);
				// The clamp keeps Acos defined when rounding pushes the dot product just outside
				// [-1, 1].
				var angle = Math.Acos(Math.Clamp(CadVector.Dot(first2, second2), -1, 1));
				if (angle < 1e-6 || angle > Math.PI - 1e-6) { c.Message("The surfaces do not meet at an angle."); break; }
				// Example: angle 90° and radius 2 give setback 2 and centre distance 2/sin 45° ≈
				// 2.83. Edges and centre are offsets from onLine, not absolute points.
				var setback = radius / Math.Tan(angle / 2);
				var firstEdge = first2 * setback;
				var secondEdge = second2 * setback;
				var centre = CadVector.Normalize(first2 + second2) * (radius / Math.Sin(angle / 2));

				// a0..a1 is the stretch of the intersection line both meshes cover; the fillet is
				// built only there.
				var a0 = Math.Max(alongLow(firstMesh), alongLow(secondMesh));
				var a1 = Math.Min(alongHigh(firstMesh), alongHigh(secondMesh));
				if (a1 - a0 < 1e-9) { c.Message("The surfaces do not overlap along their intersection."); break; }
				const int columns = 12;
				const int rows = 8;
				// 8 rows along the axis by 13 samples across the arc, columns + 1 so both edges
				// are included.
				var grid = new CadPoint[rows, columns + 1];
				var firstSpoke = firstEdge - centre;
				var secondSpoke = secondEdge - centre;
				// The arc between the edges spans π minus the angle between the surfaces, a
				// quarter circle at 90°.
				var sweep = Math.PI - angle;
				var turn = CadVector.Normalize(CadVector.Cross(firstSpoke, secondSpoke));
				for (var i = 0; i < rows; i++)
				{
					var along = onLine + axis * (a0 + (a1 - a0) * i / (rows - 1));
					for (var j = 0; j <= columns; j++)
					{
						var t = sweep * j / columns;
						// Rotates firstSpoke about turn by t; at j = columns t equals sweep, so
						// the last column lands on secondSpoke, the second fillet edge.
						var rotated = firstSpoke * Math.Cos(t) + CadVector.Cross(turn, firstSpoke) * Math.Sin(t)
							+ turn * (CadVector.Dot(turn, firstSpoke) * (1 - Math.Cos(t)));
						grid[i, j] = along + centre + rotated;
					}
				}
				AddMesh(c, CadSurfaces.FromGrid(grid));

				if (trim)
				{
					// span makes the knife reach well past both surfaces and the fillet.
					span = Math.Max(Geometry.Bounds([first.Entity, second.Entity]).Width,
						Geometry.Bounds([first.Entity, second.Entity]).Height) * 4 + radius * 4 + 1;
					trimToEdge(first.Entity, firstMesh, first2, firstEdge);
					trimToEdge(second.Entity, secondMesh, second2, secondEdge);
				}
				// Both trims run even when the first reports nothing would remain, because
				// trimToEdge only returns from itself.
				break;
			}
			// The intersection line runs through onLine along axis.
			double alongLow(CadMeshData m) => m.Vertices.Min(v => CadVector.Dot(v - onLine, axis));
			double alongHigh(CadMeshData m) => m.Vertices.Max(v => CadVector.Dot(v - onLine, axis));

			// Here normal is the inward direction and edge its setback offset from onLine.
			void trimToEdge(CadEntity entity, CadMeshData mesh, CadPoint normal, CadPoint edge)
			{
				// The knife is a box on the intersection side of the fillet edge.
				var plane = CadSurfaces.Plane(mesh).normal;
				// The box starts span before the mesh centre along the axis and is extruded
				// 2*span, covering the whole length.
				var corner = onLine + edge + axis * (CadVector.Dot(mesh.Centre - onLine, axis) - span);
				// The rectangle runs from the fillet edge back past the intersection line and span
				// either side of the surface plane.
				var profile = new List<CadPoint>
				{
					corner - plane * span,
					corner - normal * span - plane * span,
					corner - normal * span + plane * span,
					corner + plane * span,
				};
				if (CadVector.Dot(CadMeshes.Normal(profile), axis) < 0) profile.Reverse();
				var knife = CadSolids.Extrude(profile, axis * (span * 2));
				// The part outside the knife, beyond the fillet edge, is kept.
				var (_, outside) = ConstructiveSolidGeometry.Split(mesh, knife);
				if (outside.Faces.Count == 0) { c.Message("Nothing would remain of the surface."); return; }
				var result = CadMeshes.ToEntity(outside, entity);
				c.BeginChange();
				// The id in "N" format is 32 hex digits without hyphens; an earlier entry for the
				// same id is overwritten.
				c.Document.Variables["SURFTRIM:" + entity.Id.ToString("N")] = JsonSerializer.Serialize(mesh);
				c.Replace(entity, result);
			}
		}

		/// <summary>
		/// SURFTRIM. Trims surfaces with cutting curves, surfaces or regions,
		/// removing the picked area. The untrimmed mesh is kept in the
		/// document variables.
		/// </summary>
		public static async Task SurfTrimAsync(CadCommandContext c)
		{
			c.Message("Extend surfaces = Yes, Projection = Automatic");
			var surfaces = await c.SelectRequired("Select surfaces or regions to trim", e => CadSurfaces.IsSurface(e) || CadPlanarRegions.IsRegion(e));
			var cutters = await c.SelectRequired("Select cutting curves, surfaces or regions", e =>
				CadSolids.IsSolid(e) || CadPlanarRegions.IsRegion(e) || CadSolids.Profile(e, 8) is not null || IsCurve(e));
			var point = await c.GetPoint("Select area to trim");
			if (!point.Ok) return;

			foreach (var entity in surfaces)
			{
				var surface = CadMeshes.World(entity);
				var box = Geometry.Bounds([entity]);
				// Padding the Z range by 1 lets every vertical prism pass fully through the
				// surface.
				var low = surface.Vertices.Min(v => v.Z) - 1;
				var high = surface.Vertices.Max(v => v.Z) + 1;
				// span is only used when a curve cutter is handed to OpenCutter.
				var span = Math.Max(box.Width, box.Height) * 4 + 10;
				CadMeshData knife = null;
				foreach (var cutter in cutters)
				{
					CadMeshData k;
					// Solids cut as they are; regions and curves are flattened to low and extruded
					// straight up, so the cut is a projection along Z.
					if (CadSolids.IsSolid(cutter))
						k = CadMeshes.World(cutter);
					else if (CadPlanarRegions.IsRegion(cutter))
					{
						var region = CadMeshes.World(cutter);
						region.Vertices = [.. region.Vertices.Select(p => new CadPoint(p.X, p.Y, low))];
						k = CadPlanarRegions.Extrude(region, new CadPoint(0, 0, high - low));
					}
					else
					{
						var edges = CadSolids.Profile(cutter, MostNestedLevels133) ?? OpenCutter(cutter, span);
						// Fewer than three points cannot enclose an area, so such cutters are
						// skipped.
						if (edges is null || edges.Count < 3) continue;
						var cut = edges.Select(p => new CadPoint(p.X, p.Y, low)).ToList();
						// The profile is reversed when it faces down, so it faces the +Z
						// extrusion.
						if (CadMeshes.Normal(cut).Z < 0) cut.Reverse();
						k = CadSolids.Extrude(cut, new CadPoint(0, 0, high - low));
					}
					// Overlapping cutters merge into one knife region.
					knife = knife is null ? k : ConstructiveSolidGeometry.Union(knife, k);
				}
				// This ends the whole command, leaving later surfaces untouched, whereas an empty
				// result below skips only the current surface.
				if (knife is null) { c.Message("No usable cutting geometry."); return; }
				var (inside, outside) = ConstructiveSolidGeometry.Split(surface, knife);
				// The picked area is removed: when the pick projects onto
				// the inside part, the outside part is kept.
				var keep = CadSurfaces.Project(inside, point.Point, CadVector.UnitZ).HasValue ? outside : inside;
				if (keep.Faces.Count == 0) { c.Message("Nothing would remain of the surface."); continue; }
				var result = CadMeshes.ToEntity(keep, entity);
				c.BeginChange();
				c.Document.Variables["SURFTRIM:" + entity.Id.ToString("N")] = JsonSerializer.Serialize(surface);
				c.Replace(entity, result);
			}
		}

		/// <summary>
		/// SURFEXTRACTCURVE. Draws the isoline through a picked point.
		/// </summary>
		public static async Task SurfExtractCurveAsync(CadCommandContext c)
		{
			c.Message("Chain = No");
			var picked = await c.GetEntity("Select a surface, solid, or face", e => CadSurfaces.IsSurface(e) || CadSolids.IsSolid(e));
			if (!picked.Ok) return;
			// The direction persists across picks within one run.
			var direction = "U";
			while (true)
			{
				var point = await c.GetPoint("Select point on surface or", null, "Chain Direction Spline", true);
				if (point.IsKeyword("Direction"))
				{
					var dir = await c.GetKeyword("Extract isoline curve direction", "U V Both", direction);
					if (dir.Status == CadInputStatus.Keyword) direction = dir.Text;
					continue;
				}
				// Chain and Spline are accepted but change nothing.
				if (point.Status == CadInputStatus.Keyword) continue;
				// Any non-Ok pick ends the command; otherwise each point adds new curves.
				if (!point.Ok) break;

				var mesh = CadMeshes.World(picked.Entity);
				var curves = new List<List<CadPoint>>();
				if (CadSurfaces.IsGrid(picked.Entity))
				{
					var grid = CadSurfaces.Grid(mesh);
					int rows = grid.GetLength(0), columns = grid.GetLength(1);
					// The nearest grid node is found by XY distance only; its indices become the
					// isoline parameters.
					var best = double.MaxValue;
					double fi = 0, fj = 0;
					for (var i = 0; i < rows; i++)
					{
						for (var j = 0; j < columns; j++)
						{
							var d = Math.Pow(grid[i, j].X - point.Point.X, 2) + Math.Pow(grid[i, j].Y - point.Point.Y, 2);
							if (d < best) { best = d; fi = i; fj = j; }
						}
					}
					var rowKnots = Enumerable.Range(0, rows).Select(i => (double)i).ToList();
					var colKnots = Enumerable.Range(0, columns).Select(j => (double)j).ToList();
					CadPoint s(IEnumerable<double> u, IEnumerable<double> v, double a, double b)
						=> CadSurfaces.Sheet(grid, u.ToList(), v.ToList(), a, b);
					// U fixes row fi and walks every column; V fixes column fj and walks every
					// row, evaluated at integer knots.
					if (direction == "U" || direction == "Both")
						curves.Add(Enumerable.Range(0, columns).Select(j => s(rowKnots, colKnots, fi, j)).ToList());
					if (direction == "V" || direction == "Both")
						curves.Add(Enumerable.Range(0, rows).Select(i => s(rowKnots, colKnots, i, fj)).ToList());
				}
				else
				{
					// The U curve is the section by the plane through the point with normal Y, the
					// V curve with normal X.
					if (direction == "U" || direction == "Both") curves.AddRange(CadSolids.Section(mesh, point.Point, CadVector.UnitY));
					if (direction == "V" || direction == "Both") curves.AddRange(CadSolids.Section(mesh, point.Point, CadVector.UnitX));
				}
				foreach (var pts in curves.Where(p => p.Count > 1))
					c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = pts, Closed = !CadSurfaces.IsGrid(picked.Entity) }, true);
				// Curves dropped for having one point give no message, since only an empty list is
				// reported.
				if (curves.Count == 0) c.Message("No isoline passes through that point.");
			}
		}

		/// <summary>Opens an editor on the cell a table is picked at.</summary>
		public static async Task TableEditAsync(CadCommandContext c)
		{
			var pick = await c.GetEntity("Pick a table cell", e => e.Kind == EntityKind.Table);
			if (!pick.Ok) return;
			await EditCell(c, pick.Entity, pick.Point);
		}

		/// <summary>Writes a table's cell grid to a csv file.</summary>
		public static async Task TableExportAsync(CadCommandContext c)
		{
			var pick = await c.GetEntity("Select a table", e => e.Kind == EntityKind.Table, "", false, true);
			if (!pick.Ok) return;
			var host = c.Editor.FileHost;
			if (host is null)
			{
				c.Message("File access is not available.");
				return;
			}

			var path = host.Choose(true, "Export Data", "Comma Separated (*.csv)|*.csv", "Table.csv");
			// When Choose returns null, the name is asked for at the prompt instead.
			if (path is null)
			{
				var name = await c.GetString("Enter file name", null, true);
				path = name.Text;
			}
			// A blank name from either route ends the command without writing.
			if (string.IsNullOrWhiteSpace(path)) return;

			host.WriteText(path, ToCsv(pick.Entity.Table));
			c.Message("Table exported to " + path + ".");
		}
	}
}
