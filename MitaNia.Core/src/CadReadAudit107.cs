/*
 * Audits a read drawing and returns notes, each starting with Prefix, for three cases. The first
 * is MTEXT whose set width is over a thousand times its laid-out text height. The second is native
 * objects whose definition has no parts and no mesh vertices and is not unbounded. The third is
 * objects lying far outside the saved extents, checked only when saved extents can be read and
 * OpeningExtents107 sets its out flag. Each note gives a count and up to Listed handles, built by
 * List and More.
 */
namespace MitaNia.Core;

/// <summary>
/// Checks each read against what AutoCAD would show, and reports the ones that would differ.
/// Kept as separate notes because the causes need different handling.
/// </summary>
public static class CadReadAudit107
{
    public const string Prefix = "Reader: audit: ";

    /// <summary>
    /// Caps the handles printed per note; eleven objects give eight handles, then " and 3 more".
    /// </summary>
    const int Listed = 8;

    public static List<string> Notes(CadDocument document)
    {
        List<string> notes = new();

        List<CadEntity> wide = new();
        List<CadEntity> empty = new();
        // Width-to-height ratio; a width of 5000 on text 4 high passes 4 × 1000 = 4000 and is
        // flagged.
        double limit = 1000;
        foreach (CadEntity entity in document.Entities)
        {
            if (entity.Kind == EntityKind.Text && entity.IsMText && entity.TextWidth > 0)
            {
                (CadPoint _, double _, double _, double y, double _, double yy) = CadTextLayout.Box(entity, false);
                double height = yy - y;
                // The height > 0 guard stops zero-height text from flagging any positive width.
                if (height > 0 && entity.TextWidth > height * limit)
                {
                    wide.Add(entity);
                }
            }
            else if (entity.Kind == EntityKind.Native)
            {
                CadNativeObject? native = entity.Native;
                // A Native kind with no native object is skipped rather than reported.
                if (native is not null && native.Definition.Parts.Count == 0
                    && native.Definition.MeshVertices.Count == 0 && !native.Unbounded)
                {
                    empty.Add(entity);
                }
            }
        }

        if (wide.Count > 0)
        {
            notes.Add($"{Prefix}{wide.Count} MTEXT object(s) have a defined width over {limit:0} times their "
                + $"text (handles {List(wide)}{More(wide.Count)}); the extents take their text, as AutoCAD does. "
                + "Select one to see its column.");
        }

        if (empty.Count > 0)
        {
            // One summary rather than an entry per object, since a drawing full of stray
            // unrecorded blocks would otherwise bury everything else.
            string groups = string.Join(", ", empty
                .GroupBy(e => e.Native!.Type)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Count()} {g.Key}"));
            // Groups come largest first, so three of one type and one of another list the three
            // first.
            notes.Add($"{Prefix}{empty.Count} object(s) draw nothing ({groups}; handles {List(empty)}{More(empty.Count)}): "
                + "kept as read, with no extents, as in AutoCAD.");
        }

        // A drawing whose objects reach well outside the saved extents opens off-centre: the
        // opening zoom fits the extents saved with the drawing, not the whole of its objects.
        if (CadSavedView77.ReadExtents107(document) is { } saved)
        {
            // VIEWPORT and VIEW objects are left out of the bounds passed in; only the out flag is
            // used, and the return value is discarded.
            CadSavedView77.OpeningExtents107(document, Geometry.Bounds(
                document.Entities.Where(e => e.Native?.Type is not ("VIEWPORT" or "VIEW"))), out bool excluded);
            if (excluded)
            {
                CadBounds bounds = saved;
                // The margin is twenty times the larger side of the saved extents, floored at 1e-6
                // so zero-size extents still give a positive margin; 100 by 40 extents give a
                // reach of 2000.
                double reach = Math.Max(Math.Max(bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY), 1e-6) * 20;
                List<CadEntity> beyond = new();
                foreach (CadEntity entity in document.Entities)
                {
                    if (entity.Native?.Type is "VIEWPORT" or "VIEW")
                    {
                        continue;
                    }

                    CadBounds b = Geometry.Bounds(new[] { entity });
                    // Objects with no extents cannot lie beyond the margin, so they are passed
                    // over.
                    if (b.IsEmpty)
                    {
                        continue;
                    }

                    // Crossing the margin on any one side is enough.
                    if (b.MinX < bounds.MinX - reach || b.MaxX > bounds.MaxX + reach
                        || b.MinY < bounds.MinY - reach || b.MaxY > bounds.MaxY + reach)
                    {
                        beyond.Add(entity);
                    }
                }

                if (beyond.Count > 0)
                {
                    notes.Add($"{Prefix}{beyond.Count} object(s) reach over 20 times "
                        + $"the drawing's size outside the extents saved with it (handles {List(beyond)}{More(beyond.Count)}); "
                        + "the drawing opens on the saved extents.");
                }
            }
        }

        return notes;
    }

    static string Handle(CadEntity entity)
    {
        // Tries the source handle, then the native source handle, and falls back to 0, which
        // prints as "?"; a handle of 255 prints as "FF".
        ulong handle = entity.Source?.Handle ?? entity.Native?.SourceHandle ?? 0;
        return handle > 0 ? handle.ToString("X") : "?";
    }

    static string List(IEnumerable<CadEntity> items) => string.Join(", ", items.Take(Listed).Select(Handle));
    /// <summary>
    /// Gives an empty string when every handle fits in the list.
    /// </summary>
    static string More(int count) => count > Listed ? $" and {count - Listed} more" : "";
}
