/*
 * Runs an interactive loop that edits solid meshes one face at a time. Each pass asks for an
 * option, picks a face of a solid, collects the coplanar region around it and that region's outer
 * loop, then applies the edit. Move, Rotate, Offset, Taper and Delete change the picked mesh's
 * vertex or face list in place and hand it to AddSolid with the original entity. Extrude builds a
 * prism on the loop and joins or cuts it by CSG, Copy adds a separate region entity, and coLor and
 * mAterial change the whole solid and record their own undo. A small helper at the end builds a
 * closed rectangle polyline from two corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task PressPull(CadCommandContext c)
    {
        // Each pass performs at most one edit; the loop ends on eXit, a reply that is not a
        // keyword, or a cancelled face pick.
        for (; ; )
        {
            CadInputResult op = await c.GetKeyword("Enter a face editing option",
                "Extrude Move Rotate Offset Taper Delete Copy coLor mAterial Undo eXit", "eXit");
            if (op.Status != CadInputStatus.Keyword || op.IsKeyword("eXit")) break;
            // Undo is handled before the face prompt, so undoing needs no selection.
            if (op.IsKeyword("Undo")) { c.Undo(); continue; }

            CadInputResult pick = await c.GetPoint("Select faces");
            if (!pick.Ok) break;
            // Only entities accepted by CadSolids.IsSolid can be hit; the result is null when
            // nothing is hit, otherwise the entity, its mesh and the face index.
            var hit = PickMeshFace(c, pick.Point, CadSolids.IsSolid);
            if (hit == null) { c.Message("No solid face found."); continue; }
            var (ent, world, f)     = hit.Value;
            int[] ring              = world.Faces[f].Select(CadMeshData.Vertex).ToArray();
            // The normal comes from the picked face alone and is reused for the whole coplanar
            // region.
            CadPoint normal         = CadMeshes.Normal(ring.Select(i => world.Vertices[i]).ToList());
            HashSet<int> region     = CoplanarRegion(world, f);
            // Despite the name, this holds every distinct vertex of every region face, not just
            // the outer ones; vertices shared with neighbouring faces are included, so those faces
            // stretch when these move.
            var boundaryVertices    = region.SelectMany(f2 => world.Faces[f2].Select(CadMeshData.Vertex)).Distinct().ToList();
            // A null loop is treated below as a region with holes.
            List<int> loop          = BoundaryLoop(region.Select(f2 => world.Faces[f2].Select(CadMeshData.Vertex).ToArray()));

            switch (op.Text)
            {
                case "Extrude":
                {
                    CadInputResult height = await c.GetDistance("Specify height of extrusion or [Path]");
                    // Cancelling any prompt inside an option returns from the whole command, not
                    // just this option.
                    if (!height.Ok) return;
                    CadInputResult angle = await c.GetAngle("Specify angle of taper for extrusion", baseAngle: 0);
                    if (!angle.Ok) return;
                    // The hole check runs only after both prompts, so the user enters height and
                    // angle before learning the face cannot be extruded.
                    if (loop == null) { c.Message("The face has holes; use PRESSPULL."); break; }
                    var boundary = loop.Select(i => world.Vertices[i]).ToList();
                    CadMeshData block = CadSolids.Extrude(boundary, normal * height.Number, 0);
                    // Tapering is applied only for a nonzero angle and when the prism has exactly
                    // twice the loop's vertex count; the code then treats the vertices from index
                    // boundary.Count on as the far cap.
                    if (Math.Abs(angle.Number) > 1e-12 && block.Vertices.Count == boundary.Count * 2)
                    {
                        // The apex is the loop's centroid pushed out by the extrusion height, so
                        // far-cap vertices lean toward the middle of the cap.
                        CadPoint apex = new CadPoint(boundary.Average(p => p.X), boundary.Average(p => p.Y), boundary.Average(p => p.Z)) + normal * height.Number;
                        // The angle goes through Math.Tan, which takes radians. Height 10 and
                        // angle 0.1 give rise = 10 * 0.1003 = 1.003.
                        double rise = Math.Abs(height.Number) * Math.Tan(angle.Number);
                        for (int i = boundary.Count; i < block.Vertices.Count; i++)
                        {
                            CadPoint p = block.Vertices[i];
                            CadPoint dir = apex - p;
                            double len = dir.Length3D;
                            // Each cap vertex moves toward the apex by rise, capped at 99.9% of
                            // its distance, so no vertex reaches the apex and the cap never
                            // collapses; the length guard avoids dividing by zero.
                            if (len > 1e-12) block.Vertices[i] = p + dir * (Math.Min(rise, len * 0.999) / len);
                        }
                    }
                    // A positive height adds material; a negative one removes it.
                    AddSolid(c, height.Number >= 0 ? ConstructiveSolidGeometry.Union(world, block) : ConstructiveSolidGeometry.Subtract(world, block), ent);
                    break;
                }
                case "Move":
                {
                    CadInputResult basePoint = await c.GetPoint("Specify a base point or displacement");
                    if (!basePoint.Ok) return;
                    CadInputResult offset = await c.GetPoint("Specify a second point of displacement", start: basePoint.Point);
                    if (!offset.Ok) return;
                    CadPoint delta = offset.Point - basePoint.Point;
                    // The same delta is added to every region vertex, so the face translates
                    // rigidly.
                    foreach (int i in boundaryVertices) world.Vertices[i] += delta;
                    AddSolid(c, world, ent);
                    break;
                }
                case "Rotate":
                {
                    CadInputResult first = await c.GetPoint("Specify an axis point or [Xaxis/Yaxis/Zaxis] <2points>", keywords: "Xaxis Yaxis Zaxis", allowEmpty: true);
                    CadPoint axisOrigin, axisDir;
                    if (first.Status == CadInputStatus.Keyword)
                    {
                        // Any keyword other than Xaxis or Yaxis falls through to the Z axis.
                        axisDir    = first.IsKeyword("Xaxis") ? CadVector.UnitX : first.IsKeyword("Yaxis") ? CadVector.UnitY : CadVector.UnitZ;
                        CadInputResult where = await c.GetPoint("Specify the origin of the rotation <0,0,0>", null, "", allowEmpty: true);
                        // A reply that is not Ok, including an empty one, uses default for the
                        // origin.
                        axisOrigin = where.Ok ? where.Point : default;
                    }
                    else
                    {
                        // If the first reply was already a point it becomes the first axis point;
                        // an empty reply leads to an explicit prompt.
                        CadInputResult onAxis = first.Ok ? first : await c.GetPoint("Specify the first point on a rotation axis");
                        if (!onAxis.Ok) return;
                        CadInputResult second = await c.GetPoint("Specify the second point on a rotation axis", start: onAxis.Point);
                        if (!second.Ok) return;
                        // Coincident points would give a zero direction to normalise; break leaves
                        // the option and the loop asks again.
                        if ((second.Point - onAxis.Point).Length3D < 1e-12) { c.Message("The axis points coincide."); break; }
                        axisOrigin  = onAxis.Point;
                        axisDir     = CadVector.Normalize(second.Point - onAxis.Point);
                    }
                    CadInputResult ang = await c.GetAngle("Specify a rotation angle");
                    if (!ang.Ok) return;
                    // The rotation is about the line through axisOrigin along axisDir.
                    var matrix = CadMatrix3D.Rotation(axisOrigin, axisDir, ang.Number);
                    foreach (int i in boundaryVertices) world.Vertices[i] = matrix.Transform(world.Vertices[i]);
                    AddSolid(c, world, ent);
                    break;
                }
                case "Offset":
                {
                    // The face's vertices move along its normal by the given distance;
                    // a negative distance moves them the other way.
                    CadInputResult offset = await c.GetDistance("Specify the offset distance");
                    if (!offset.Ok) return;
                    // Every region vertex moves by the same normal step, so the face stays
                    // parallel to where it was.
                    foreach (int i in boundaryVertices) world.Vertices[i] += normal * offset.Number;
                    AddSolid(c, world, ent);
                    break;
                }
                case "Taper":
                {
                    // Each vertex of the face shifts across the taper axis in proportion
                    // to its distance along that axis from the base point.
                    CadInputResult baseCorner = await c.GetPoint("Specify the base point");
                    if (!baseCorner.Ok) return;
                    CadInputResult along = await c.GetPoint("Specify another point along the axis of tapering", start: baseCorner.Point);
                    if (!along.Ok) return;
                    CadInputResult angle = await c.GetAngle("Specify the taper angle");
                    if (!angle.Ok) return;
                    CadPoint axis = along.Point - baseCorner.Point;
                    if (axis.Length3D < 1e-12) { c.Message("The axis points coincide."); break; }
                    CadPoint axisDir = CadVector.Normalize(along.Point - baseCorner.Point);
                    // Only the part of the face normal perpendicular to the taper axis is kept.
                    // With normal (0,0,1) and axis (1,0,0) the dot product is 0 and radial stays
                    // (0,0,1).
                    CadPoint radial = normal - axisDir * CadVector.Dot(normal, axisDir);
                    if (radial.Length3D < 1e-9) { c.Message("The face is perpendicular to the taper axis."); break; }
                    radial = CadVector.Normalize(radial);
                    double shift = Math.Tan(angle.Number);
                    foreach (int i in boundaryVertices)
                    {
                        CadPoint p = world.Vertices[i];
                        double along2 = CadVector.Dot(p - baseCorner.Point, axisDir);
                        // A vertex 5 units along the axis with angle 0.1 moves about 5 * 0.1003 =
                        // 0.50 against radial; one at the base point stays, and one behind it
                        // moves the other way.
                        world.Vertices[i] = p - radial * (along2 * shift);
                    }
                    AddSolid(c, world, ent);
                    break;
                }
                case "Delete":
                {
                    // Removing the face leaves the opening. A face with holes has no single
                    // boundary loop and is not removed.
                    if (loop == null) { c.Message("The face cannot be removed."); break; }
                    // Only the faces are dropped; their vertices stay in the table, unreferenced
                    // where no other face uses them.
                    world.Faces = world.Faces.Where((_, i) => !region.Contains(i)).ToList();
                    c.Message("The face was removed; the opening stays (the result is a surface-like solid).");
                    AddSolid(c, world, ent);
                    break;
                }
                case "Copy":
                {
                    CadInputResult basePoint = await c.GetPoint("Specify a base point or displacement");
                    if (!basePoint.Ok) return;
                    CadInputResult offset = await c.GetPoint("Specify a second point of displacement", start: basePoint.Point);
                    if (!offset.Ok) return;
                    CadPoint delta = offset.Point - basePoint.Point;

                    // A solid's faces are loops into its own vertex table, so the face's
                    // vertices are copied along, displaced by the given offset.
                    var index = new Dictionary<int, int>();
                    var copy = new CadMeshData { Kind = "REGION" };
                    // Maps a source vertex index to its index in the copy, adding the displaced
                    // vertex on first use, so a vertex shared by several region faces is copied
                    // once.
                    int Copied(int v)
                    {
                        if (!index.TryGetValue(v, out int i)) { index[v] = i = copy.Vertices.Count; copy.Vertices.Add(world.Vertices[v] + delta); }
                        return i;
                    }
                    // Each region face is rebuilt with remapped indices, keeping its vertex order.
                    foreach (int fi in region) copy.Faces.Add(world.Faces[fi].Select(CadMeshData.Vertex).Select(Copied).ToArray());
                    var made = CadMeshes.ToEntity(copy);
                    made.Layer = ent.Layer;
                    made.Color = ent.Color;
                    // The copy is added as a new entity; the source solid is not passed to
                    // AddSolid and keeps its geometry.
                    c.AdoptEntity(made);
                    break;
                }
                case "coLor":
                case "mAterial":
                {
                    // Both options share one prompt and differ only in text, default and storage.
                    bool color = op.IsKeyword("coLor");
                    CadInputResult value = await c.GetString(
                        color ? "Enter new color [Truecolor/COlorbook]" : "Enter new material name <ByLayer>",
                        color ? "BYLAYER" : "ByLayer", allowEmpty: true);
                    if (!value.Ok) return;
                    // The property is set on the whole solid, not just the face.
                    CadEntity before = ent;
                    if (color)
                    {
                        // Unparsable text leaves the solid unchanged and returns to the option
                        // prompt.
                        if (!CadColorText.TryParse(value.Text, out string parsed)) { c.Message("Invalid color."); break; }
                        // Undo is recorded only when Modify reports a change; it finds the entity
                        // currently holding the same Id and replaces it with before.
                        if (c.Modify(new[] { before }, e => { e.Color = CadColorText.ToEntity(parsed); return true; }) > 0)
                            c.RecordUndo(() => { var current = c.Space.FirstOrDefault(e => e.Id == before.Id); if (current != null) c.Replace(current, before); });
                    }
                    else
                    {
                        // The material is kept in the document's variables under a key built from
                        // the entity's Id, not on the entity itself.
                        var key = "MAT:" + before.Id.ToString("N");
                        // previous is null when the solid had no material entry, which undo reads
                        // as "remove the key".
                        string previous = c.Document.Variables.GetValueOrDefault(key);
                        c.BeginChange();
                        // An empty reply or BYLAYER in any letter case clears the entry instead of
                        // storing a name.
                        if (value.Text.Trim().Length == 0 || value.Text.Trim().Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) c.Document.Variables.Remove(key);
                        else c.Document.Variables[key] = value.Text.Trim();
                        c.Editor.MarkModified();
                        // Undo restores the captured previous value, or removes the key when none
                        // existed.
                        c.RecordUndo(() => { if (previous == null) c.Document.Variables.Remove(key); else c.Document.Variables[key] = previous; c.Editor.MarkModified(); });
                    }
                    c.Message("The whole solid takes the face's new " + (color ? "color." : "material."));
                    break;
                }
                default: break; // "Undo" was consumed above; anything else cannot be chosen
            }
        }
    }

    /// <summary>
    /// Builds one closed polyline at a's Z with corners a, (b.X, a.Y), (b.X, b.Y), (a.X, b.Y); b.Z
    /// is ignored. For a = (0,0,5) and b = (2,3,9) the corners are (0,0,5), (2,0,5), (2,3,5),
    /// (0,3,5).
    /// </summary>
    static IEnumerable<CadEntity> ExtrudeRectangle(CadPoint a, CadPoint b)
    {
        var entity = new CadEntity { Kind = EntityKind.Polyline, Closed = true };
        CadPoint[] points = [a, new(b.X, a.Y, a.Z), new(b.X, b.Y, a.Z), new(a.X, b.Y, a.Z)];
        entity.Points = [.. points];
        return [entity];
    }
}
