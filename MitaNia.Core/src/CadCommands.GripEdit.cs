/*
 * Implements grip editing and two hatch commands. GripEdit takes the editor's hot grip, then
 * either hands a named grip option to GripOption or runs a loop that cycles through the grip
 * modes, previewing each mode's transform of the selection until a point, number or keyword ends
 * the round. In copy mode each accepted result is added as new clones, which Undo can remove batch
 * by batch; otherwise the transformed entities replace the originals once. HatchSetBoundary
 * rebuilds one hatch from newly selected boundary objects, and HatchSetOrigin moves the pattern
 * origin of several hatches.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Xml.Linq;
using static MitaNia.Core.Geometry;

namespace MitaNia.Core
{
    public static partial class CadCommands
    {
        /// <summary>
        /// Space-separated keyword list passed to point prompts; the angle and distance prompts
        /// append " Reference" and split it on spaces.
        /// </summary>
        private const string GripKeywords = "Base Copy Undo eXit STretch MOve ROtate SCale MIrror";

        public static async Task GripEdit(CadCommandContext c)
        {
            if (c.Editor.HotGrip is not CadGrip grip)
            {
                c.Message("Select an object, then click one of its grips.");
                return;
            }
            // Normalised for comparison, so an option such as "Move with dim line" becomes
            // "MOVEWITHDIMLINE".
            string? option = c.Editor.HotGripOption?.ToUpperInvariant().Replace(" ", "");
            // The hot grip state is cleared before anything else, so each grip click drives at
            // most one run of the command.
            c.Editor.HotGrip = null;
            c.Editor.HotGripOption = null;
            CadEntity? gripped = c.Find(grip.EntityId);
            if (gripped == null || !c.IsEditable(gripped)) return;
            // Only a missing option, STRETCH or MOVEWITHDIMLINE enter the mode loop; every other
            // option goes to GripOption.
            if (!(option == null || option == "STRETCH" || option == "MOVEWITHDIMLINE"))
            {
                await GripOption(c, gripped, grip, option);
                return;
            }
            // The gripped entity is included even when it was not part of the current selection.
            List<CadEntity> selected = c.Space.Where(e => c.IsSelected(e)).ToList();
            if (!selected.Contains(gripped)) selected.Add(gripped);
            CadPoint basePoint = grip.Position;
            int modeIndex = 0;
            bool copy = false;
            List<List<CadEntity>> copies = new();
            while (true)
            {
                // Each pass rebuilds the preview function for the current mode; result is reused
                // below to produce the final entities for point-driven modes.
                string mode = GripModes[modeIndex];
                c.Message("** " + mode + (copy ? " (multiple)" : "") + " **");
                double? number = null;
                Func<CadPoint, List<CadEntity>> result;
                CadInputResult input;
                switch (mode)
                {
                case "STRETCH":
                    result = point => Keep(selected, e => CadGrips.TryMove(e, grip, point, out var edited, out _) ? edited : e).ToList();
                    input = await c.GetPoint("Specify stretch point or [Base point/Copy/Undo/eXit]", basePoint, GripKeywords, true, value => result(value));
                    break;
                case "MOVE":
                    result = point => Keep(selected, e => Geometry.Translate(e, new CadPoint(point.X - basePoint.X, point.Y - basePoint.Y))).ToList();
                    input = await c.GetPoint("Specify move point or [Base point/Copy/Undo/eXit]", basePoint, GripKeywords, true, value => result(value));
                    break;
                case "ROTATE":
                    // The preview angle is the direction from the base point to the cursor.
                    result = point => Keep(selected, e => Geometry.Rotate(e, basePoint, Math.Atan2(point.Y - basePoint.Y, point.X - basePoint.X))).ToList();
                    input = await c.Request(new CadInputRequest { Kind = CadInputKind.Angle, Prompt = "Specify rotation angle or [Base point/Copy/Undo/Reference/eXit]", BasePoint = basePoint, Keywords = (GripKeywords + " Reference").Split(' '), AllowNone = true, Preview = value => result(value) });
                    if (input.Ok) number = input.Number;
                    break;
                case "SCALE":
                    // The preview scale factor is the cursor's distance from the base point.
                    result = point => Keep(selected, e => Geometry.Scale(e, basePoint, basePoint.Distance(point))).ToList();
                    input = await c.Request(new CadInputRequest { Kind = CadInputKind.Distance, Prompt = "Specify scale factor or [Base point/Copy/Undo/Reference/eXit]", BasePoint = basePoint, Keywords = (GripKeywords + " Reference").Split(' '), AllowNone = true, Preview = value => result(value) });
                    if (input.Ok) number = input.Number;
                    break;
                default:
                    result = point => Keep(selected, e => Geometry.Mirror(e, basePoint, point)).ToList();
                    input = await c.GetPoint("Specify second point or [Base point/Copy/Undo/eXit]", basePoint, GripKeywords, true, value => result(value));
                    break;
                }
                // An empty answer ends the command in copy mode; otherwise it advances to the next
                // mode, wrapping past the last one to the first.
                if (input.None)
                {
                    if (copy) return;
                    modeIndex = (modeIndex + 1) % GripModes.Length;
                    continue;
                }
                // Anything other than a keyword or a valid value, such as a cancel, ends the
                // command without changes.
                if (input.Status != CadInputStatus.Keyword && !input.Ok) return;
                if (input.Status == CadInputStatus.Keyword)
                {
                    if (input.Text == "eXit") return;
                    if (input.Text == "Base")
                    {
                        CadInputResult basePick = await c.GetPoint("Specify base point", null, "", false);
                        if (basePick.Ok) basePoint = basePick.Point;
                        continue;
                    }
                    if (input.Text == "Copy")
                    {
                        copy = true;
                        continue;
                    }
                    if (input.Text == "Undo")
                    {
                        if (copies.Count > 0)
                        {
                            // Undo only affects clones made in copy mode, removing the most recent
                            // batch.
                            c.Remove(c.FindAll(copies[^1]));
                            copies.RemoveAt(copies.Count - 1);
                        }
                        continue;
                    }
                    // Any keyword other than a usable Reference is matched case-insensitively
                    // against the mode names, so "MOve" selects "MOVE"; unmatched keywords just
                    // repeat the prompt.
                    if (input.Text != "Reference" || (mode != "ROTATE" && mode != "SCALE"))
                    {
                        int index = Array.FindIndex(GripModes, m => string.Equals(m, input.Text, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0) modeIndex = index;
                        continue;
                    }
                    if (mode == "ROTATE")
                    {
                        CadInputResult reference = await c.GetAngle("Specify reference angle", basePoint, 0d, "", false);
                        if (!reference.Ok) continue;
                        CadInputResult angle = await c.GetAngle("Specify new angle", basePoint, null, "", false);
                        if (!angle.Ok) continue;
                        // The rotation is the difference of the two angles, e.g. a reference of 30
                        // and a new angle of 90 rotate by 60.
                        number = angle.Number - reference.Number;
                    }
                    else
                    {
                        CadInputResult reference = await c.GetDistance("Specify reference length", basePoint, 1, "", false);
                        // A non-positive reference length is rejected here, which keeps the
                        // division below from dividing by zero.
                        if (!reference.Ok || reference.Number <= 0) continue;
                        CadInputResult length = await c.GetDistance("Specify new length", basePoint, null, "", false);
                        if (!length.Ok) continue;
                        // The factor is new over reference length, e.g. reference 2 and new 5 give
                        // 2.5.
                        number = length.Number / reference.Number;
                    }
                }
                List<CadEntity> changed;
                switch (mode)
                {
                case "ROTATE":
                    changed = Keep(selected, e => Geometry.Rotate(e, basePoint, number ?? 0)).ToList();
                    break;
                case "SCALE":
                    // A missing or non-positive factor produces an empty list, which is reported
                    // below instead of scaling.
                    changed = number.GetValueOrDefault() <= 0 ? new List<CadEntity>() : Keep(selected, e => Geometry.Scale(e, basePoint, number!.Value)).ToList();
                    break;
                default:
                    // Stretch, move and mirror reuse the preview function with the picked point.
                    changed = result(input.Point);
                    break;
                }
                if (changed.Count == 0)
                {
                    c.Message(mode == "SCALE" ? "Value must be positive and nonzero." : "Nothing to change.");
                    continue;
                }
                if (copy)
                {
                    // Clones of the transformed entities are added while the originals stay as
                    // they are; the loop continues so further copies can be placed.
                    List<CadEntity> clones = changed.Select(e => Geometry.Clone(e)).ToList();
                    c.AddRange(clones, false);
                    copies.Add(clones);
                    continue;
                }
                foreach (CadEntity entity in changed)
                {
                    // Each result is matched back by Id to the entity currently in the document
                    // before replacing it.
                    CadEntity? current = c.Find(entity.Id);
                    if (current != null) c.Replace(current, entity);
                }
                return;
            }
        }

        public static async Task HatchSetBoundary(CadCommandContext c)
        {
            // Only a hatch can be picked, and the boundary selection below excludes hatches.
            CadInputResult selection = await c.GetEntity("Select a hatch object", e => e.Kind == EntityKind.Hatch, "", false, false);
            if (!selection.Ok) return;
            IReadOnlyList<CadEntity> boundary = await c.SelectRequired("Select objects to form the new hatch boundary", e => e.Kind != EntityKind.Hatch, true);
            // Areas are computed from the selected objects using the hatch's own style; no area
            // means the selection does not enclose a usable boundary.
            var areas = SelectionAreas(boundary, selection.Entity!.HatchStyle);
            if (areas.Count == 0)
            {
                c.Message("Valid hatch boundary not found.");
                return;
            }
            c.Modify([selection.Entity!], hatch =>
            {
                // The loops come from the new areas; a linked hatch keeps its links to them.
                hatch.HatchLoops = [.. areas.SelectMany(area => area.Loops)];
                // Each area's object ids are de-duplicated before they are stored as the hatch's
                // links.
                if (hatch.HatchAreas is not null) hatch.HatchAreas = [.. areas.Select(area => new CadHatchArea { Objects = [.. area.Objects.Select(o => o.Id).Distinct()] })];
                // The pattern is regenerated for the new loops, with the metric flag taken from
                // whether the document units are "mm".
                CadHatchPatterns.Rebuild(hatch, c.Document.Units == "mm");
                return true;
            });
        }

        public static async Task HatchSetOrigin(CadCommandContext c)
        {
            // Hatches without a pattern cannot be selected, since only a pattern has an origin to
            // move.
            IReadOnlyList<CadEntity> hatches = await c.SelectRequired("Select hatch objects", e => e.Kind == EntityKind.Hatch && e.HatchPattern != null, false);
            CadInputResult origin = await c.GetPoint("Specify new hatch origin point", null, "", false);
            if (!origin.Ok) return;
            // All selected hatches get the same origin and a rebuilt pattern; the count that
            // Modify returns is reported to the user.
            int count = c.Modify(hatches, hatch => { hatch.HatchOrigin = origin.Point; CadHatchPatterns.Rebuild(hatch, c.Document.Units == "mm"); return true; });
            c.Message($"{count} hatch origin(s) changed.");
        }
    }
}
