/*
 * Interactive commands, each an async method that prompts through CadCommandContext, returns early
 * when a prompt is not Ok, and then changes the document or a system variable. Section planes are
 * Text entities with TextKind "SECTIONPLANE", a "state=...;live=..." text and a polyline in
 * Points. SectionLineEdit, SectionPlaneMove and SectionUpdate pick them through IsSectionPlane and
 * either edit them with c.Modify or cut visible entities into a new block. The remaining commands
 * store settings such as SECTIONHATCH, SECTIONOFFSETINC, OSMODE, DYNMODE and AUTOSNAP, or send a
 * pan request through c.Ui.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;


namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>Create a section plane from an orthographic alignment, drawn points or a picked point.</summary>
    public static async Task SectionPlane(CadCommandContext c)
    {
        CadInputResult input = await c.GetPoint("Select face or any point to locate section line or", null, "Draw Orthographic Type");
        // Type sets the section object's state, the choices its Type property offers, then asks again.
        var state = "plane";
        // Type can be chosen any number of times before a point is given, and state keeps "plane"
        // unless the keyword prompt returns Keyword status.
        while (input.IsKeyword("Type"))
        {
            CadInputResult type = await c.GetKeyword("Enter section object type", "Plane Boundary Volume", "Plane");
            // Lowercased, so "Boundary" is stored as "boundary" in the entity text.
            if (type.Status == CadInputStatus.Keyword) state = type.Text.ToLowerInvariant();
            input = await c.GetPoint("Select face or any point to locate section line or", null, "Draw Orthographic Type");
        }
        var points = new List<CadPoint>();
        if (input.IsKeyword("Orthographic"))
        {
            CadInputResult alignment = await c.GetKeyword("Align section to", "Front bAck Top Bottom Left Right", "Front");
            // With no entities a fixed 0,0 to 10,10 box is used; otherwise the bounds cover the
            // meshes, or only the first entity when there are no meshes.
            var bounds = c.Document.Entities.Count == 0 ? new CadBounds(0, 0, 10, 10) : Geometry.Bounds(c.Document.Entities.Where(CadMeshes.IsMesh).DefaultIfEmpty(c.Document.Entities[0]));
            // The +1 keeps a zero-size box from giving a zero-length line; a box 10 wide and 4
            // high gives span 8.5, so the line is 17 units long.
            CadPoint center = bounds.Center; double span = Math.Max(bounds.Width, bounds.Height) * 0.75 + 1;
            // Left and Right run the line along Y through the center; every other choice runs it
            // along X.
            points = alignment.Text is "Left" or "Right" ? [center - new CadPoint(0, span, 0), center + new CadPoint(0, span, 0)] : [center - new CadPoint(span, 0, 0), center + new CadPoint(span, 0, 0)];
            // bAck and Right reuse the Front and Left lines with the two points swapped.
            if (alignment.Text is "bAck" or "Right") points.Reverse();
        }
        else
        {
            CadPoint start;
            if (input.IsKeyword("Draw"))
            {
                CadInputResult first = await c.GetPoint("Specify start point");
                if (!first.Ok) return;
                start = first.Point;
            }
            else if (input.Ok) start = input.Point;
            else return;
            points.Add(start);
            while (true)
            {
                // Enter is accepted only once two points exist, and each prompt rubber-bands from
                // the last point added.
                CadInputResult next = await c.GetPoint(points.Count == 1 ? "Specify through point" : "Specify next point or Enter to complete", points[^1], allowFinish: points.Count >= 2);
                // A non-Ok result finishes the line when it has at least one segment; with only
                // the start point it cancels.
                if (next.Ok) points.Add(next.Point);
                else if (points.Count >= 2) break;
                else return;
            }
        }
        // Height is three times TEXTSIZE, floored at 1e-6 so a zero or negative TEXTSIZE still
        // gives a positive height; TEXTSIZE 2.5 gives 7.5.
        var entity = new CadEntity { Kind = EntityKind.Text, TextKind = "SECTIONPLANE", Text = "state=" + state + ";live=" + (c.Variables.GetFlag("LIVESECTION") ? "on" : "off"), Points = points, Height = Math.Max(c.Variables.GetReal("TEXTSIZE"), 1e-6) * 3 };
        c.Add(entity);
        c.Message($"Section plane created with {points.Count - 1} segment(s).");
    }

    /// <summary>Add a jog of a given depth to a selected section plane.</summary>
    public static async Task SectionLineEdit(CadCommandContext c)
    {
        var selected = await c.GetEntity("Select section object", IsSectionPlane);
        if (!selected.Ok) return;
        CadInputResult point = await c.GetPoint("Specify a point on the section line to add jog");
        if (!point.Ok) return;
        CadInputResult depth = await c.GetDistance("Specify jog depth", point.Point, 1, "", false, true);
        if (!depth.Ok) return;
        c.Modify(selected.Entity!, entity =>
        {
            CadPoint[] pts = [.. entity.Points];
            // index is the end vertex of the segment nearest the picked point, found by scanning
            // segments 1 to Length-1.
            int index = Math.Max(0, Enumerable.Range(1, pts.Length - 1).MinBy(i =>
            {
                return Geometry.SegmentDistance(point.Point, pts[i - 1], pts[i]);
            }));
            // The picked point is projected onto the nearest segment, and the line steps sideways
            // there by depth.Number; the vertices after it are offset by the same amount. With
            // points A,B,C and index 1 the array becomes A,P,P+o,B+o,C+o.
            var dir = pts[index] - pts[index - 1];
            // The projection factor is clamped to 0..1 so proj stays on the segment; A=(0,0),
            // B=(10,0) and a pick at (4,3) give 0.4 and proj (4,0).
            var proj = pts[index - 1] + dir * Math.Clamp((point.Point - pts[index - 1]).Dot(dir) / dir.Dot(dir), 0, 1);
            // The offset is perpendicular to dir with length depth.Number; with dir (10,0) and
            // depth 2 it is (0,2).
            var jog = new CadPoint(-dir.Y * depth.Number / dir.Length, dir.X * depth.Number / dir.Length, 0);
            // Continuing the example, A,B becomes (0,0),(4,0),(4,2),(10,2).
            pts = [.. pts[..index], proj, proj + jog, .. pts[index..].Select(p => p + jog)];
            entity.Points = [.. pts];
            return true;
        });
    }

    public static async Task SectionHatchSettings(CadCommandContext c)
    {
        CadInputResult hatch = await c.GetString("Cut face hatch pattern", c.Variables.Get("SECTIONHATCH"), true);
        // A blank or whitespace answer leaves SECTIONHATCH unchanged; otherwise it is stored
        // trimmed and uppercased.
        if (hatch.Ok && hatch.Text.Trim().Length > 0) c.Variables.Set("SECTIONHATCH", hatch.Text.Trim().ToUpperInvariant());
        CadInputResult colour = await c.GetString("Cut face color", c.Variables.Get("SECTIONCOLOR"), true);
        // The colour is stored only when CadColorText.TryParse accepts it, and in its normalised
        // form.
        if (colour.Ok && CadColorText.TryParse(colour.Text, out var normalised)) c.Variables.Set("SECTIONCOLOR", normalised);
    }

    public static async Task SectionOffsetSettings(CadCommandContext c)
    {
        CadInputResult amount = await c.GetDistance("Specify the move increment for section planes", null, c.Variables.GetReal("SECTIONOFFSETINC"), "", false, false);
        // The "R" format with invariant culture writes a string that parses back to the same
        // double, with '.' as the decimal mark.
        if (amount.Ok) c.Variables.Set("SECTIONOFFSETINC", amount.Number.ToString("R", CultureInfo.InvariantCulture));
    }

    public static async Task SectionPlaneMove(CadCommandContext c)
    {
        CadInputResult selected = await c.GetEntity("Select section object", IsSectionPlane);
        if (!selected.Ok) return;
        // The increment is read from SECTIONOFFSETINC when the edit runs, so the last value set by
        // SectionOffsetSettings is used.
        c.Modify(selected.Entity!, entity => MoveSection(entity, c.Variables.GetReal("SECTIONOFFSETINC")));
    }

    public static async Task SectionUpdate(CadCommandContext c)
    {
        CadInputResult sk = await c.GetEntity("Select section object", IsSectionPlane);
        if (!sk.Ok) return;
        CadInputResult mode = await c.GetKeyword("Section type", "2D 3D", "2D");
        // Visible entities are only checked for emptiness here; SectionParts applies c.IsVisible
        // again itself.
        var targets = c.Document.Entities.Where(c.IsVisible).ToList();
        if (targets.Count == 0) { c.Message("No solids are cut by the section plane."); return; }
        bool three = mode.IsKeyword("3D");
        var parts = CadBatch9_56.SectionParts(c.Document, sk.Entity!, three, c.IsVisible, CadBatch9_56.SectionSettings(c.Document, c.Variables));
        if (parts.Count == 0) { c.Message("The section plane does not cut the solids."); return; }
        CadInputResult name = await c.GetString("Enter block name", CadBlocks.UniqueName(c.Document, "SECTION"), true);
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        CadBounds bounds = Geometry.Bounds(parts);
        // The block's base point is the lower-left corner of the cut parts' bounds.
        var block = CadBlocks.Create(name.Text.Trim(), new CadPoint(bounds.MinX, bounds.MinY, 0), parts);
        c.BeginChange(); c.Document.Blocks.Add(block);
        CadInputResult where = await c.GetPoint("Specify insertion point");
        // A reference is inserted at scale 1 and rotation 0 only when a point is given; the block
        // was already added to Blocks after BeginChange.
        if (where.Ok) c.Add(CadBlocks.Reference(block, where.Point, 1, 1, 1, 0));
    }

    public static async Task CopyOffset(CadCommandContext c)
    {
        // Only selects the chosen objects and reports how many there are.
        var selection = await c.GetSelection("Select objects");
        c.Select(selection.Objects);
        c.Message($"{selection.Objects.Count} object(s) selected.");
    }

    public static async Task PanBy(CadCommandContext c)
    {
        CadInputResult first = await c.GetPoint("Specify base point or displacement");
        if (!first.Ok) return;
        CadInputResult second = await c.GetPoint("Specify second point", first.Point, allowFinish: true);
        // Pressing Enter at the second prompt treats the first point as the displacement: (3,4)
        // pans by 3 4, while a second point (5,9) pans by 2 5.
        CadPoint delta = second.Ok ? second.Point - first.Point : first.Point;
        // Invariant formatting keeps '.' as the decimal mark in the command text.
        c.Ui(FormattableString.Invariant($"PANBY {delta.X} {delta.Y}"));
    }

    public static async Task ObjectSnapSettings(CadCommandContext c)
    {
        CadInputResult input = await c.GetString("Enter list of object snap modes", OsnapText(c.Variables.GetInt("OSMODE")), true);
        int bits = ParseOsnap(input.Text, out bool valid);
        // An invalid list leaves OSMODE as it was.
        if (!valid) { c.Message("Invalid object snap modes."); return; }
        c.Variables.Set("OSMODE", bits);
    }

    public static async Task DynamicInput(CadCommandContext c)
    {
        // Values outside -3 to 3 are rejected by the prompt itself.
        CadInputResult value = await c.GetInteger("Enter new value for DYNMODE", c.Variables.GetInt("DYNMODE"), "", -3, 3);
        if (value.Ok) c.Variables.Set("DYNMODE", value.Number);
    }

    public static async Task AutoSnapSettings(CadCommandContext c)
    {
        // The prompt limits AUTOSNAP to 0 through 63.
        CadInputResult value = await c.GetInteger("Enter new value for AUTOSNAP", c.Variables.GetInt("AUTOSNAP"), "", 0, 63);
        if (value.Ok) c.Variables.Set("AUTOSNAP", value.Number);
    }
}
