/*
 * Holds the per-command state objects that shape and solid commands use. Each preview class keeps
 * fixed inputs in fields and rebuilds a candidate entity from the live cursor point, so its
 * Preview method can be passed on as a callback. The preview classes cover rectangles, polygons by
 * center or by edge, spheres and polysolids. Smaller scope classes carry shared values that helper
 * lambdas read when called, such as a radius, a thickness and the sections chosen so far.
 * SolidEditSession runs the interactive body and edge edit loops, and each successful change
 * pushes an undo closure onto one shared list.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Captures the fixed first corner, rotation and optional length and width, so only the cursor
    /// point changes between preview frames.
    /// </summary>
    private sealed class RectanglePreview
    {
        public CadCommandContext c;
        public CadPoint first;
        public double rotation;
        public double? length;
        public double? width;
        public Func<CadPoint, IEnumerable<CadEntity>> preview;
        /// <summary>
        /// Prefixes the key with "RECTANG." and falls back to 0, so Setting("X") reads "RECTANG.X".
        /// </summary>
        internal double Setting(string key) { return CadCommands.Setting56(c, "RECTANG." + key, 0); }

        internal IEnumerable<CadEntity> Preview(CadPoint p)
        {
            CadEntity r = CadCommands.RectangleOf56(c, first, p, rotation, length, width);
            // A failed rectangle becomes an empty sequence, so preview callers always get
            // something to enumerate.
            return r == null ? [] : [r];
        }
    }

    private sealed class PolygonPreview
    {
        public int n;
        public CadPoint o;
        public bool circumscribed;
        public double width;
        internal CadEntity Create(CadPoint p)
        {
            // The cursor offset from the center gives both the radius and the start angle; for
            // o=(0,0) and p=(3,4) the radius is 5 and the angle is atan2(4,3), about 0.927 rad.
            CadPoint d = p - o;
            return CadPolygon.TryCreate(n, o, d.Length, circumscribed, Math.Atan2(d.Y, d.X), out CadEntity pg, out _) ? ApplyWidth(pg) : null;
        }

        internal IEnumerable<CadEntity> Preview(CadPoint p)
        {
            CadEntity e = Create(p);
            return e == null ? [] : [e];
        }

        /// <summary>
        /// Mutates the given polygon and returns it, so it can be chained inside a conditional
        /// expression.
        /// </summary>
        internal CadEntity ApplyWidth(CadEntity polygon) { polygon.Width = width; return polygon; }
    }

    /// <summary>
    /// Builds a regular polygon from one edge, using the stored first pick and the sides and width
    /// of the wrapped PolygonPreview.
    /// </summary>
    private sealed class EdgePolygonPreview
    {
        public CadInputResult a;
        public CadCommands.PolygonPreview polygon;
        internal CadEntity Create(CadPoint b)
        {
            CadPoint d = b - a.Point;
            double l = d.Length;
            // A near-zero edge is rejected before l is used as a divisor below.
            if (l <= 1e-09)
                return null;
            // The midpoint takes the Z of the first point, and u has Z 0, so the construction
            // happens in a plane parallel to XY.
            CadPoint m = new((a.Point.X + b.X) / 2, (a.Point.Y + b.Y) / 2, a.Point.Z);
            // u is d rotated 90° counterclockwise and made unit length, so the center lies to the
            // left of the direction a→b.
            CadPoint u = new(-d.Y / l, d.X / l, 0);
            // Moves from the edge midpoint by the apothem l/(2·tan(π/n)); for n=4 and l=2 the
            // apothem is 1.
            CadPoint o = m + u * (l / (2 * Math.Tan(Math.PI / polygon.n)));
            // Circumradius l/(2·sin(π/n)); for n=4 and l=2 it is √2, about 1.414.
            double r = l / (2 * Math.Sin(Math.PI / polygon.n));
            // Starts the rotation at the angle from the center to the first point, so a vertex
            // falls on that point, and uses the non-circumscribed mode with r.
            return !CadPolygon.TryCreate(polygon.n, o, r, false, Math.Atan2(a.Point.Y - o.Y, a.Point.X - o.X), out CadEntity pg, out _) ? null : polygon.ApplyWidth(pg);
        }

        internal IEnumerable<CadEntity> Preview(CadPoint p)
        {
            CadEntity e = Create(p);
            return e == null ? [] : [e];
        }
    }

    /// <summary>
    /// A shared mutable box, so every CirclePoints holding it sees radius changes made after it was
    /// created.
    /// </summary>
    private sealed class RadiusScope
    {
        public double radius;
    }

    private sealed class CirclePoints
    {
        public CadPoint center;
        public CadPoint ax;
        public int sides;
        public CadPoint ay;
        public CadCommands.RadiusScope radiusScope;
        /// <summary>
        /// Places point i at angle FullTurn·i/sides in the plane spanned by ax and ay, and reads
        /// the radius on each call.
        /// </summary>
        internal CadPoint PointAt(int i) { return center + ax * (radiusScope.radius * Math.Cos((FullTurn * i) / sides)) + ay * (radiusScope.radius * Math.Sin((FullTurn * i) / sides)); }
    }

    private sealed class MeshFaceHit
    {
        public (CadEntity Entity, CadMeshData Mesh, int Face) hit;
        /// <summary>
        /// Face entries pass through CadMeshData.Vertex to turn them into plain vertex indices.
        /// </summary>
        internal int[] FaceVertices(int f) { return [.. hit.Mesh.Faces[f].Select(CadMeshData.Vertex)]; }

        internal CadPoint VertexAt(int i) { return hit.Mesh.Vertices[i]; }
    }

    private sealed class SpherePreview
    {
        public CadPoint at;
        public int previewSides;
        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // The distance from the center to the cursor is the radius; at 1e-12 or less the
            // preview is empty.
            double r = Geometry.Distance(at, cursor);
            // Latitude bands are half the side count but at least 4: 16 sides gives 8, and 6 sides
            // gives 4.
            return r > 1e-12 ? CadCommands.SolidPreview(CadMeshes.Sphere(at, r, previewSides, Math.Max(4, previewSides / 2))) : [];
        }
    }

    private sealed class PolysolidPreview
    {
        public List<CadPoint> points;
        public double width;
        public double height;
        public Func<CadPoint, IEnumerable<CadEntity>> preview;
        /// <summary>
        /// The cursor is appended to a new list as a temporary last vertex, so the stored points
        /// stay unchanged between frames.
        /// </summary>
        internal IEnumerable<CadEntity> Preview(CadPoint cursor) { return CadCommands.SolidPreview(CadCommands.Concatenate(CadCommands.PolysolidWalls([.. points, cursor], width, height))); }
    }

    private sealed class ThicknessScope
    {
        public CadInputResult thickness;
    }

    /// <summary>
    /// Holds the inputs for offsetting mesh vertices along their normals to thicken a mesh.
    /// </summary>
    private sealed class ThickenScope
    {
        public CadMeshData mesh;
        public CadPoint[] normals;
        public int count;
        public CadCommands.ThicknessScope thicknessScope;
        public Func<int, CadPoint> vertexSelector;
        public Func<int, int> indexSelector;
        internal CadPoint VertexAt(int i) { return mesh.Vertices[i]; }

        /// <summary>
        /// The normal is normalized on each call and the thickness is read from the shared scope,
        /// so a changed thickness applies without rebuilding.
        /// </summary>
        internal CadPoint Offset(CadPoint v, int i) { return v + CadVector.Normalize(normals[i]) * thicknessScope.thickness.Number; }

        /// <summary>
        /// Offset copies are indexed after the originals; with count 10, vertex 3 maps to 13.
        /// </summary>
        internal int OffsetIndex(int v) { return v + count; }
    }

    private sealed class RadiusPrompt
    {
        public CadCommandContext c;
        public CadInputResult center;
        /// <summary>
        /// Returns null when either prompt does not succeed.
        /// </summary>
        internal async Task<double?> GetRadius(string prompt, double fallback)
        {
            CadInputResult r = await c.GetDistance(prompt + " or", center.Point, fallback, "Diameter");
            // With the Diameter keyword a second prompt offers twice the fallback and its answer
            // is halved, so a diameter of 10 gives a radius of 5.
            if (r.IsKeyword("Diameter"))
            {
                CadInputResult d = await c.GetDistance("Specify diameter", center.Point, fallback * 2);
                return d.Ok ? d.Number / 2 : null;
            }

            return r.Ok ? r.Number : null;
        }
    }

    private sealed class ProfilePick
    {
        public CadCommandContext c;
        public CadInputResult pick;
        /// <summary>
        /// True only for editable entities that yield a profile and whose profile polygon contains
        /// the picked point.
        /// </summary>
        internal bool Contains(CadEntity e) { return c.IsEditable(e) && CadSolids.Profile(e, 8) is { } pr && CadCommands.InsidePolygon(pr, pick.Point); }
    }

    private sealed class SweepProfileFilter
    {
        public CadInputResult path;
        public Func<CadEntity, bool> filter;
        /// <summary>
        /// Compares by Id, so the entity chosen as the path cannot also be picked as the profile.
        /// </summary>
        internal bool IsNotPath(CadEntity e) { return e.Id != path.Entity.Id; }
    }

    private sealed class LoftSections
    {
        public List<CadEntity> sections;
        public int count;
        public Func<CadEntity, bool> filter;
        /// <summary>
        /// Requires a profile and excludes entities already in sections by Id; the check scans the
        /// whole list each time.
        /// </summary>
        internal bool IsCandidate(CadEntity e) { return CadSolids.Profile(e, 8) != null && sections.All(s => s.Id != e.Id); }

        /// <summary>
        /// Every section is profiled and resampled with the same count, so all sections come back
        /// with matching point counts.
        /// </summary>
        internal List<CadPoint> Resampled(CadEntity s) { return CadSolids.Resample(CadSolids.Profile(s, count), count); }
    }

    private sealed class VisibleMeshFilter
    {
        public CadCommandContext c;
        internal bool IsVisibleMesh(CadEntity e) { return CadMeshes.IsMesh(e) && c.IsVisible(e); }
    }

    private sealed partial class SolidEditSession
    {
        /// <summary>
        /// Undo stack of closures; the last one added is undone first.
        /// </summary>
        public List<Action> done;
        public CadCommandContext c;
        internal void Undo()
        {
            if (done.Count == 0)
                c.Message("Nothing to undo.");
            else
            {
                // Runs the closure before removing it.
                done[^1]();
                done.RemoveAt(done.Count - 1);
            }
        }

        internal bool ReplaceSolid(CadEntity before, CadMeshData mesh)
        {
            // After a successful replace, undo looks up the live entity by the original Id and
            // puts the captured original back; if that entity is gone, undo does nothing.
            if (!CadCommands.AddSolid(c, mesh, before, null))
                return false;
            done.Add(() =>
            {
                CadEntity e = c.Space.FirstOrDefault(x => x.Id == before.Id);
                if (e != null)
                    c.Replace(e, before);
            });
            return true;
        }

        internal void AddTracked(CadEntity entity)
        {
            // Only an entity that was added gets an undo entry.
            if (c.Add(entity, false))
                done.Add(() => c.Remove([entity]));
        }

        internal async Task EditBodies()
        {
            while (true)
            {
                CadInputResult j = await c.GetKeyword("Enter a body editing option", "Imprint seParate_solids Shell cLean Check Undo eXit", "eXit");
                // A status other than Keyword, such as a cancel, ends the loop just as eXit does.
                if (j.Status != CadInputStatus.Keyword || j.IsKeyword("eXit"))
                    break;
                if (j.IsKeyword("Undo"))
                    Undo();
                else
                {
                    CadInputResult r = await c.GetEntity("Select a 3D solid", CadSolids.IsSolid);
                    if (r.Ok)
                    {
                        CadEntity b = r.Entity;
                        // All body options work on the selected solid's world-space mesh.
                        CadMeshData m = CadMeshes.World(b);
                        switch (j.Text)
                        {
                            case "Check":
                                {
                                    c.Message(ConstructiveSolidGeometry.IsClosed(m) ? "This object is a valid ShapeManager solid." : "The solid is not closed (watertight).");
                                    break;
                                }

                            case "cLean":
                                {
                                    if (ReplaceSolid(b, CadMeshes.Weld(m)))
                                        c.Message("Redundant edges and vertices removed.");
                                    break;
                                }

                            case "seParate solids":
                                {
                                    List<CadMeshData> d = CadSolids.Separate(m);
                                    if (d.Count < 2)
                                        c.Message("The solid has one lump and cannot be separated.");
                                    else
                                    {
                                        // The first lump replaces the original, and the others are
                                        // added as new solids that keep its layer and color. Each
                                        // change is tracked on its own, so undo removes the parts
                                        // last to first and restores the original last.
                                        ReplaceSolid(b, d[0]);
                                        foreach (CadMeshData part in d.Skip(1))
                                        {
                                            CadEntity e = CadMeshes.ToEntity(CadSolids.Orient(CadSolids.Solid(part)));
                                            e.Layer = b.Layer;
                                            e.Color = b.Color;
                                            AddTracked(e);
                                        }

                                        c.Message($"Separated into {d.Count} solids.");
                                    }

                                    break;
                                }

                            case "Imprint":
                                {
                                    // Undo removes the entity that the imprint returned.
                                    if (await CadCommands.ImprintOn(c, b) is { } im)
                                        done.Add(() => c.Remove([im]));
                                    break;
                                }

                            case "Shell":
                                {
                                    // A successful shell gets an undo that restores the pre-shell
                                    // entity by Id.
                                    if (await CadCommands.ShellSolid(c, b))
                                        done.Add(() =>
                                        {
                                            CadEntity e = c.Space.FirstOrDefault(x => x.Id == b.Id);
                                            if (e != null)
                                                c.Replace(e, b);
                                        });
                                    break;
                                }
                        }
                    }
                }
            }
        }

        internal async Task EditEdges()
        {
            while (true)
            {
                CadInputResult j = await c.GetKeyword("Enter an edge editing option", "Copy coLor Undo eXit", "eXit");
                if (j.Status != CadInputStatus.Keyword || j.IsKeyword("eXit"))
                    break;
                if (j.IsKeyword("Undo"))
                    Undo();
                else
                {
                    CadInputResult r = await c.GetPoint("Select edges");
                    if (r.Ok)
                    {
                        (CadEntity Entity, CadMeshData Mesh, int Face, int Edge)? hit = CadCommands.NearestMeshEdge(c, r.Point, CadSolids.IsSolid);
                        if (!hit.HasValue)
                            c.Message("No edge found.");
                        else
                        {
                            int[] face = hit.Value.Mesh.Faces[hit.Value.Face];
                            // The edge runs from face vertex Edge to the next one, wrapping
                            // around; in a 4-vertex face, Edge 3 pairs with index 0.
                            CadPoint a = hit.Value.Mesh.Vertices[CadMeshData.Vertex(face[hit.Value.Edge])], b = hit.Value.Mesh.Vertices[CadMeshData.Vertex(face[(hit.Value.Edge + 1) % face.Length])];
                            if (j.IsKeyword("Copy"))
                            {
                                CadInputResult b1 = await c.GetPoint("Specify a base point or displacement");
                                if (b1.Ok)
                                {
                                    CadInputResult b2 = await c.GetPoint("Specify a second point of displacement", b1.Point);
                                    if (b2.Ok)
                                    {
                                        // The same displacement moves both endpoints, so the
                                        // copied line keeps the edge's length and direction and
                                        // takes the solid's layer.
                                        CadPoint d = b2.Point - b1.Point;
                                        AddTracked(new CadEntity { Kind = EntityKind.Line, Layer = hit.Value.Entity.Layer, Points = [a + d, b + d] });
                                    }
                                }
                            }
                            else
                            {
                                if (!CadColorText.TryParse((await c.GetString("Enter new color [Truecolor/COlorbook]", "BYLAYER", true)).Text, out string parsed))
                                    c.Message("Invalid color.");
                                else
                                {
                                    CadEntity before = hit.Value.Entity;
                                    string? oldColor = before.Color;
                                    // The callback sets the color and reports whether the Id
                                    // matched; undo is recorded only when the count is positive,
                                    // and it reapplies the color captured beforehand.
                                    if (c.Modify([before], e2 =>
                                    {
                                        bool z = e2.Id == before.Id;
                                        e2.Color = parsed;
                                        return z;
                                    }) > 0)
                                        done.Add(() => { if (c.Find(before.Id) is { } live) c.Modify([live], e3 => { e3.Color = oldColor; return true; }); });
                                    // Shown after any parsed color, because the color belongs to
                                    // the whole solid entity and not to one edge.
                                    c.Message("The whole solid takes the edge's new color.");
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
