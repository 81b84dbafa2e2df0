/*
 * Removes or explodes entities in the current space, and builds drawing views from the model's 3D
 * meshes as named blocks. Explosion first estimates the resulting object count and asks for
 * confirmation above a threshold. It then explodes references into pieces without changing the
 * document and swaps sources for pieces in one Exchange call. Drawing views are projected from
 * world-space meshes around the meshes' bounding-box centre and stored as blocks. Each view's
 * parameters are kept in a "DVIEW:" document variable so PickView and RebuildView can recover the
 * view from a block reference. Layout-aware helpers send new references to the active layout when
 * one exists, otherwise to model space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core
{
    public static partial class CadCommands
    {
        /// <summary>
        /// Only matching entities that pass IsEditable are removed, and Remove is skipped entirely
        /// when none are. The remainder are reported as locked: with 5 matching and 3 editable, the
        /// message says 3 were deleted and 2 were left on locked layers.
        /// </summary>
        private static Task CleanSpace133(CadCommandContext c, CleanupKinds133 kinds)
        {
            var matching = c.Space.Where(entity => Matches133(entity, kinds)).ToList();
            var editable = matching.Where(c.IsEditable).ToList();
            int removed = editable.Count > 0 ? c.Remove(editable) : 0;
            // A non-null PaperSpaceLayout names the layout in the message; otherwise the target is
            // reported as model space.
            string where = c.Editor.PaperSpaceLayout is { } layout ? $"layout {layout.Name}" : "model space";
            c.Message($"{removed} {Describe133(kinds)} deleted from {where}." +
                (matching.Count > editable.Count ? $" {matching.Count - editable.Count} on locked layers left." : string.Empty));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Names of at least two characters that start with '*' followed by D or T in either case
        /// match, so "*d4" and "*T1" are true and "*" or "*U2" are false.
        /// </summary>
        private static bool IsAnnotationBlock133(string name) =>
            name.Length > 1 && name[0] == '*' && char.ToUpperInvariant(name[1]) is 'D' or 'T';

        private static async Task ExplodeSpaceBlocks133(CadCommandContext c, bool nested)
        {
            // Only editable references are exploded; references on locked layers stay and are
            // counted separately in the final message.
            var references = c.Space.Where(entity => CadBlocks.IsReference(entity) && c.IsEditable(entity)).ToList();
            if (references.Count == 0)
            {
                c.Message("The current space has no block references to explode.");
                return;
            }
            long estimate = EstimatePieces133(references, nested);
            // The prompt is shown only when the estimate exceeds ExplodeAskAbove133, and its
            // default is No. Any answer other than the Yes keyword, including a cancelled prompt,
            // leaves the space unchanged.
            if (estimate > ExplodeAskAbove133 && !(await c.GetKeyword(
                    $"Exploding makes about {estimate:N0} objects (the space has {c.Space.Count:N0}); the drawing will be much slower. Explode anyway? [Yes/No]", "Yes No", "No")).IsKeyword("Yes"))
            {
                c.Message($"Nothing exploded (about {estimate:N0} objects).");
                return;
            }
            var blasted = ExplodeBlocks133(c, references, nested);
            // Sources are swapped for pieces only when at least one reference exploded; skipped
            // references stay where they were.
            if (blasted.Exploded > 0)
                c.Exchange(blasted.Sources, blasted.Pieces);
            c.Message($"{blasted.Exploded} block reference(s) exploded{(nested ? $", {blasted.Levels} level(s) deep" : string.Empty)}." +
                      (blasted.Skipped > 0 ? $" {blasted.Skipped} could not be exploded (external references, blocks that do not allow it, or pieces that are not valid objects, such as hatches with crossing boundaries)." : string.Empty) +
                      (c.Space.Count(entity => CadBlocks.IsReference(entity) && !c.IsEditable(entity)) is > 0 and var locked ? $" {locked} on locked layers left." : string.Empty));
        }

        /// <summary>
        /// Each reference counts the parts of its definition, times rows×columns (at least 1), plus
        /// its attached objects. With nested set, parts that are references are counted
        /// recursively; otherwise each counts as one piece. For example, a definition of 3 lines in
        /// a 2×4 array with 2 attached objects gives 3×8+2 = 26.
        /// </summary>
        public static long EstimatePieces133(IEnumerable<CadEntity> references, bool nested)
        {
            // The memo is keyed by definition identity, so a definition shared by many references
            // or parts is counted only once.
            var memo = new Dictionary<CadNativeDefinition, long>(ReferenceEqualityComparer.Instance);
            long Inside(CadNativeDefinition definition)
            {
                if (memo.TryGetValue(definition, out var cached)) return cached;
                // Seeding the memo with 1 before walking the parts makes a definition that reaches
                // itself count as a single piece instead of recursing without end.
                memo[definition] = 1;   // recursion guard
                long total = 0;
                foreach (var part in definition.Parts)
                    total += nested && CadBlocks.IsReference(part) ? Of(part) : 1;
                return memo[definition] = total;
            }
            long Of(CadEntity reference)
            {
                var native = reference.Native;
                // Max(1, …) makes a reference whose rows×columns is 0 still count its definition
                // once.
                return Inside(native.Definition) * Math.Max(1, native.Rows * native.Columns) + native.Attached.Count;
            }
            long estimate = 0;
            foreach (var entity in references)
                if (CadBlocks.IsReference(entity)) estimate += Of(entity);
            return estimate;
        }

        /// <summary>
        /// Explodes references into their pieces, returning pieces themselves exploded again
        /// while <paramref name="nested"/> (up to 64 levels). Mutates nothing; the caller
        /// performs the Exchange(). External references, non-explodable blocks and references
        /// whose pieces are not all valid objects (e.g. hatches with crossing boundaries) are
        /// skipped and counted in <see cref="ExplodedBlocks133.Skipped"/>.
        /// </summary>
        internal static ExplodedBlocks133 ExplodeBlocks133(CadCommandContext c, IReadOnlyList<CadEntity> references, bool nested)
        {
            // A reference is explodable unless it is an external reference or its definition is
            // marked non-explodable. A definition that cannot be found by name is treated as
            // explodable.
            bool Explodable(CadEntity entity) => CadBlocks.IsReference(entity) && XrefOf(c, entity) is null &&
                (CadBlocks.Find(c.Document, entity.Native.Definition.Name)?.Explodable ?? true);
            var sources = new List<CadEntity>();
            var pieces = new List<CadEntity>();
            int exploded = 0, skipped = 0;
            foreach (var entity in references)
            {
                if (Explodable(entity))
                {
                    var parts = ExplodePieces(entity, c.Document);
                    // A reference counts as exploded only if it yields at least one piece and
                    // every piece passes validation. Otherwise it is counted in skipped and left
                    // for the caller to keep.
                    if (parts is { Count: > 0 } && CadValidation.TryValidateEntities(parts, out _))
                    {
                        sources.Add(entity);
                        pieces.AddRange(parts);
                        exploded++;
                        continue;
                    }
                }
                skipped++;
            }
            // levels counts passes that exploded something: 1 for the top pass if it succeeded,
            // and 0 if nothing exploded.
            int levels = exploded > 0 ? 1 : 0;
            // Each pass re-explodes every explodable piece from the previous pass and carries
            // failures through unchanged; failures here are not added to skipped. A reference
            // holding a reference holding lines gives levels 1, then 2, then a pass that explodes
            // nothing and breaks.
            while (nested && levels < MostNestedLevels133)
            {
                var next = new List<CadEntity>(pieces.Count);
                bool any = false;
                foreach (var entity in pieces)
                {
                    if (Explodable(entity))
                    {
                        var parts = ExplodePieces(entity, c.Document);
                        if (parts is { Count: > 0 } && CadValidation.TryValidateEntities(parts, out _))
                        {
                            next.AddRange(parts);
                            any = true;
                            continue;
                        }
                    }
                    next.Add(entity);
                }
                if (!any) break;
                pieces = next;
                levels++;
            }
            return new ExplodedBlocks133(sources, pieces, exploded, skipped, levels);
        }

        private static List<CadMeshData> ModelMeshes(CadCommandContext c, IEnumerable<CadEntity> only = null)
        {
            // By default, meshes come from every visible document entity; callers can pass their
            // own set instead.
            var source = only ?? c.Document.Entities.Where(c.IsVisible);
            return source
                .Where(CadMeshes.IsMesh)
                .Select(e => CadMeshes.World(e))
                .Select(m =>
                {
                    // Polyface grids of kind "PMESH" that carry no faces get grid faces built from
                    // their M×N vertex counts and closed flags, so later projection and cutting
                    // have faces to use.
                    if (m.Kind == "PMESH" && m.Faces.Count == 0)
                        m.Faces = CadMeshes.GridFaces(m.M, m.N, m.ClosedM, m.ClosedN);
                    return m;
                })
                .ToList();
        }

        /// <summary>
        /// Returns the centre of the axis-aligned box around all vertices, not their average. X
        /// values from -2 to 6 give X = 2, and no vertices gives the default point.
        /// </summary>
        private static CadPoint ModelCenter(List<CadMeshData> meshes)
        {
            var points = meshes.SelectMany(m => m.Vertices).ToList();
            if (points.Count == 0) return default;
            return new CadPoint(
                (points.Min(p => p.X) + points.Max(p => p.X)) / 2,
                (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2,
                (points.Min(p => p.Z) + points.Max(p => p.Z)) / 2);
        }

        private static CadBlock BuildViewBlock(CadCommandContext c, CadDrawingViews.Definition view, List<CadMeshData> meshes)
        {
            var center = ModelCenter(meshes);
            var parts = new List<CadEntity>();
            // The three view layers are created together, under BeginChange, only when no layer
            // named MD_Visible exists (case-insensitively).
            if (!c.Document.Layers.Any(l => l.Name.Equals("MD_Visible", StringComparison.OrdinalIgnoreCase)))
            {
                c.BeginChange();
                c.Document.Layers.Add(new CadLayer { Name = "MD_Visible", Color = "7", LineWeight = 50 });
                c.Document.Layers.Add(new CadLayer { Name = "MD_Hidden", Color = "8", LineType = "HIDDEN" });
                c.Document.Layers.Add(new CadLayer { Name = "MD_Annotation", Color = "2" });
            }
            var shown = meshes;
            // A section needs both cut points set, but only CutA positions the plane. The kept
            // half-space lies opposite the view direction from CutA. Its size is four times the
            // farthest vertex distance from the centre plus 10 (10 when there are no vertices), so
            // it covers the whole model.
            if (view.Type == "section" && view.CutA is { } cutA && view.CutB is not null)
            {
                var normal = CadVector.Normalize(view.Direction);
                var vertices = shown.SelectMany(m => m.Vertices).ToList();
                double size = vertices.Count == 0 ? 10 : vertices.Max(p => (p - center).Length3D) * 4 + 10;
                var keep = CadSolids.HalfSpace(cutA, normal * -1, size);
                // Meshes that lose all faces in the cut are dropped from projection, while the
                // section loops below still come from the uncut meshes.
                shown = meshes.Select(m => ConstructiveSolidGeometry.Intersect(m, keep)).Where(m => m.Faces.Count > 0).ToList();
                var (right, up) = CadDrawingViews.Axes(view.Direction, view.Up);
                foreach (var mesh in meshes)
                {
                    foreach (var loop in CadSolids.Section(mesh, cutA, normal))
                    {
                        // Loop points are converted to view coordinates: the offset from the model
                        // centre is dotted with the view's right and up axes and multiplied by the
                        // scale. This matches the frame of the projected lines.
                        var outline = loop.Select(p =>
                        {
                            var offset = p - center;
                            return new CadPoint(CadVector.Dot(offset, right) * view.Scale, CadVector.Dot(offset, up) * view.Scale, 0);
                        }).ToList();
                        var hatch = new CadEntity
                        {
                            Kind = EntityKind.Hatch,
                            HatchLoops = [outline],
                            HatchPattern = c.Variables.Get("SECTIONHATCH"),
                            HatchScale = 1,
                            Layer = "MD_Annotation"
                        };
                        // If the SECTIONHATCH pattern cannot be rebuilt, the hatch falls back to
                        // SOLID with its pattern lines cleared.
                        if (!CadHatchPatterns.Rebuild(hatch, true))
                        {
                            hatch.HatchPattern = "SOLID";
                            hatch.HatchLines = null;
                        }
                        parts.Add(hatch);
                    }
                }
            }
            var (visible, hidden) = CadDrawingViews.Project(shown, view.Direction, view.Up, center, view.Scale);
            // A detail view keeps only segments with at least one endpoint inside the circle, so a
            // segment crossing the circle with both ends outside is dropped. The drawn radius is
            // DetailRadius×Scale, so radius 5 at scale 2 becomes 10.
            if (view.Type == "detail" && view.DetailCenter is { } detail && view.DetailRadius > 0)
            {
                var (right, up) = CadDrawingViews.Axes(view.Direction, view.Up);
                var circleCenter = new CadPoint(CadVector.Dot(detail - center, right) * view.Scale, CadVector.Dot(detail - center, up) * view.Scale, 0);
                double radius = view.DetailRadius * view.Scale;
                visible = visible.Where(s => (s.Item1 - circleCenter).Length <= radius || (s.Item2 - circleCenter).Length <= radius).ToList();
                hidden = hidden.Where(s => (s.Item1 - circleCenter).Length <= radius || (s.Item2 - circleCenter).Length <= radius).ToList();
                // The boundary is drawn as a closed 96-vertex polyline.
                var circle = Enumerable.Range(0, 96)
                    .Select(i => circleCenter + new CadPoint(Math.Cos(FullTurn * i / 96), Math.Sin(FullTurn * i / 96), 0) * radius)
                    .ToList();
                parts.Add(new CadEntity { Kind = EntityKind.Polyline, Points = circle, Closed = true, Layer = "MD_Annotation" });
            }
            parts.AddRange(visible.Select(s => new CadEntity { Kind = EntityKind.Line, Points = [s.Item1, s.Item2], Layer = "MD_Visible" }));
            if (view.Hidden)
                parts.AddRange(hidden.Select(s => new CadEntity { Kind = EntityKind.Line, Points = [s.Item1, s.Item2], Layer = "MD_Hidden" }));
            // The block's base point is the origin, which in view coordinates is the model centre.
            // Inserting the block therefore puts the model centre at the picked point.
            return CadBlocks.Create(view.Name, default(CadPoint), parts, "Drawing view (" + view.Type + ")");
        }

        /// <summary>
        /// If the active layout id matches no layout, the entity goes through c.Add into model
        /// space instead.
        /// </summary>
        private static void PlaceInCurrentSpace(CadCommandContext c, CadEntity entity)
        {
            if (c.Document.ActiveLayoutId is { } id && c.Document.Layouts.FirstOrDefault(l => l.Id == id) is { } layout)
            {
                c.Editor.ApplyCurrentProperties(entity);
                c.BeginChange();
                layout.Entities.Add(entity);
                c.Editor.MarkModified();
                return;
            }
            c.Add(entity, true);
        }

        private static CadEntity CreateView(CadCommandContext c, CadDrawingViews.Definition view, CadPoint at, List<CadMeshData> meshes)
        {
            var block = BuildViewBlock(c, view, meshes);
            c.BeginChange();
            // Any existing block with the view's name, compared case-insensitively, is replaced
            // rather than duplicated.
            c.Document.Blocks.RemoveAll(b => b.Name.Equals(view.Name, StringComparison.OrdinalIgnoreCase));
            c.Document.Blocks.Add(block);
            // Storing the formatted definition under "DVIEW:"+name lets PickView parse the view
            // back and RebuildView update it.
            c.Document.Variables["DVIEW:" + view.Name] = CadDrawingViews.Format(view);
            var reference = CadBlocks.Reference(block, at, 1, 1, 1, 0, null);
            reference.Layer = "MD_Visible";
            PlaceInCurrentSpace(c, reference);
            return reference;
        }

        private static IEnumerable<CadEntity> CurrentSpace(CadCommandContext c)
        {
            // Uses the same layout test as PlaceInCurrentSpace, so views are searched where they
            // were placed.
            if (c.Document.ActiveLayoutId is { } id && c.Document.Layouts.FirstOrDefault(l => l.Id == id) is { } layout)
                return layout.Entities;
            return c.Document.Entities;
        }

        private static (CadEntity View, CadDrawingViews.Definition Definition)? PickView(CadCommandContext c, CadPoint point)
        {
            // Returns the first view reference whose bounds, widened by 1 unit on every side,
            // contain the point in X and Y; Z is ignored.
            foreach (var reference in CurrentSpace(c).Where(CadBlocks.IsReference))
            {
                string name = reference.Native.Definition.Name;
                var view = CadDrawingViews.Parse(name, c.Document.Variables.GetValueOrDefault("DVIEW:" + name));
                if (view is not null)
                {
                    var bounds = Geometry.Bounds([reference]);
                    if (point.X >= bounds.MinX - 1 && point.X <= bounds.MaxX + 1 && point.Y >= bounds.MinY - 1 && point.Y <= bounds.MaxY + 1)
                        return (reference, view);
                }
            }
            return null;
        }

        /// <summary>
        /// Stops without changes when there are no visible meshes or the location prompt is
        /// cancelled. The scale is saved to VIEWBASESCALE in round-trip invariant form, so 0.5
        /// becomes "0.5".
        /// </summary>
        public static async Task CreateBaseView56(CadCommandContext c, string orientation, bool hidden, double scale, bool project)
        {
            var meshes = ModelMeshes(c);
            if (meshes.Count == 0)
            {
                c.Message("There are no 3D objects (solids or meshes) in model space.");
                return;
            }
            var location = await c.GetPoint("Specify location of base view", null, "", false, null, null);
            if (!location.Ok) return;
            var (direction, up) = CadDrawingViews.Orientation(orientation);
            string name = CadBlocks.UniqueName(c.Document, "VIEW-");
            var view = new CadDrawingViews.Definition(name, "base", direction, up, scale, hidden, null, null, null, null, 0);
            CreateView(c, view, location.Point, meshes);
            c.Variables.Set("VIEWBASESCALE", scale.ToString("R", CultureInfo.InvariantCulture));
            c.Message("Base view " + name + " created.");
            if (project)
                await ProjectViews(c, view, location.Point, meshes);
        }

        private static void RebuildView(CadCommandContext c, CadDrawingViews.Definition view)
        {
            // The view is rebuilt from the meshes currently visible, so model edits since creation
            // appear in the result.
            var block = BuildViewBlock(c, view, ModelCenterMeshes(c));
            c.BeginChange();
            var existing = CadBlocks.Find(c.Document, view.Name);
            if (existing != null)
            {
                // Replacing the parts of the existing block, rather than the block object, keeps
                // every existing reference bound to it.
                existing.Definition.Parts = block.Definition.Parts;
                existing.Modified = true;
            }
            else
            {
                c.Document.Blocks.Add(block);
            }
            c.Document.Variables["DVIEW:" + view.Name] = CadDrawingViews.Format(view);
            // References are invalidated so they redraw from the new parts before REGEN runs.
            foreach (var reference in CurrentSpace(c).Concat(c.Document.Entities).Where(e => CadBlocks.IsReferenceTo(e, view.Name)))
                reference.Native.Invalidate();
            c.Editor.MarkModified();
            c.Ui("REGEN");
        }

        /// <summary>
        /// Passes the same visible-entity filter that ModelMeshes uses by default.
        /// </summary>
        private static List<CadMeshData> ModelCenterMeshes(CadCommandContext c) =>
            ModelMeshes(c, c.Document.Entities.Where(c.IsVisible));

        private static async Task ProjectViews(CadCommandContext c, CadDrawingViews.Definition parent, CadPoint parentAt, List<CadMeshData> meshes)
        {
            // A nonzero VIEWPROJANGLE selects third-angle projection, which flips the sign of the
            // side, top and bottom directions.
            bool thirdAngle = c.Variables.GetInt("VIEWPROJANGLE") != 0;
            // Each picked point creates one projected view, until the prompt is cancelled.
            while (true)
            {
                var location = await c.GetPoint("Specify location of projected view or <exit>", parentAt, "", true, null, null);
                if (!location.Ok) return;
                var offset = location.Point - parentAt;
                var (right, up) = CadDrawingViews.Axes(parent.Direction, parent.Up);
                var forward = CadVector.Normalize(parent.Direction);
                CadPoint direction, viewUp;
                // Both offset components must be nonzero with |X|/|Y| between 0.5 and 1.5. An
                // offset of (10, 8) gives a ratio of 1.25, so it produces an isometric view along
                // forward±right±up; such views never show hidden lines.
                bool isometric = Math.Abs(offset.X) > 1e-9 && Math.Abs(offset.Y) > 1e-9 &&
                                 Math.Abs(Math.Abs(offset.X) / Math.Abs(offset.Y) - 1) < 0.5;
                if (isometric)
                {
                    direction = CadVector.Normalize(forward + right * (double)Math.Sign(offset.X) + up * (double)Math.Sign(offset.Y));
                    viewUp = up;
                }
                else if (Math.Abs(offset.X) >= Math.Abs(offset.Y))
                {
                    direction = right * (double)(Math.Sign(offset.X) * (thirdAngle ? 1 : -1));
                    viewUp = up;
                }
                else
                {
                    // Mostly vertical offsets look along ±up, so the view's up axis switches to
                    // ±forward.
                    direction = up * (double)(Math.Sign(offset.Y) * (thirdAngle ? 1 : -1));
                    viewUp = forward * (double)(Math.Sign(offset.Y) * (thirdAngle ? -1 : 1));
                }
                string name = CadBlocks.UniqueName(c.Document, "VIEW-");
                CreateView(c, new CadDrawingViews.Definition(name, "projected", direction, viewUp, parent.Scale, parent.Hidden && !isometric, parent.Name, null, null, null, 0),
                    location.Point, meshes);
            }
        }

        /// <summary>
        /// Returns the dynamic block session only while the Block Editor is open. Otherwise it
        /// shows a message and returns null, which callers must check.
        /// </summary>
        private static CadDynamicBlock Authoring(CadCommandContext c)
        {
            var session = c.Editor.DynamicSession;
            if (session != null && c.Editor.InBlockEditor)
                return session;
            c.Message("This command is available in the Block Editor only (BEDIT).");
            return null;
        }
    }
}
