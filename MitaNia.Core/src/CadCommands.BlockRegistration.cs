/*
 * Registers the block and attribute commands and implements block definition (BLOCK), block
 * insertion (INSERT and MINSERT), loading a drawing file as a block, and a small landscape item
 * library kept in a text file. Most registered names either call a handler directly or build a
 * command string and pass it to SubmitHeldCommand. BlockCommand and InsertCommand each read a
 * one-shot preset from the editor and clear it at once, so a preset affects a single run.
 * InsertCommand falls back to LoadFileBlock for names that look like paths; that method copies
 * missing layers and blocks into the document before defining the new block. ReferenceCycle stops
 * BlockCommand from creating a definition that would contain a reference to itself.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Builds a POLYFACE mesh of one or two upright rectangles centred on at, each 0.6 times height
    /// wide and height tall. Crossing adds a second rectangle at right angles to the first. For
    /// height 10 at the origin, the first face runs from (-3,0,0) to (3,0,0) and rises to z 10.
    /// </summary>
    static CadMeshData LandscapeMesh(CadPoint at, double height, bool crossing)
    {
        var half = height * 0.3;
        var mesh = new CadMeshData { Kind = "POLYFACE" };
        void Face(CadPoint axis)
        {
            // Face indices are offsets into the shared vertex list, so the second face refers to
            // vertices 4 to 7 rather than 0 to 3.
            var i = mesh.Vertices.Count;
            // Vertices are listed bottom-left, bottom-right, top-right, top-left, and the face
            // uses them in that order.
            mesh.Vertices.AddRange([
                at - axis * half,
                at + axis * half,
                at + axis * half + new CadPoint(0, 0, height),
                at - axis * half + new CadPoint(0, 0, height)]);
            mesh.Faces.Add([i, i + 1, i + 2, i + 3]);
        }

        Face(CadVector.UnitX);
        if (crossing) Face(CadVector.UnitY);
        return mesh;
    }

    /// <summary>
    /// The library file lives in the macro folder, and SaveLandscapeLibrary creates that folder
    /// before writing.
    /// </summary>
    static string LandscapeFile => Path.Combine(CadMacros.Folder, "landscape.lli");

    /// <summary>
    /// Reads one item per line in the form Name|Height|Crossing, parsing Height with the invariant
    /// culture. Lines with fewer than three fields or an unparsable height are skipped, and
    /// Crossing is true only for the exact text "1". A line "Pine|12.5|1" yields ("Pine", 12.5,
    /// true).
    /// </summary>
    static List<(string Name, double Height, bool Crossing)> LandscapeLibrary()
    {
        var items = new List<(string, double, bool)>();
        try
        {
            if (File.Exists(LandscapeFile))
                foreach (var line in File.ReadAllLines(LandscapeFile))
                {
                    var f = line.Split('|');
                    if (f.Length >= 3 && double.TryParse(f[1],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var h))
                        items.Add((f[0], h, f[2] == "1"));
                }
        }
        catch (IOException) { }
        // The six built-in items are returned when the file is absent, fails with an IOException,
        // or yields no valid line, so callers never receive an empty list.
        if (items.Count == 0)
            items.AddRange([
                ("Bush #1", 1.5, true), ("Quaking Aspen", 8, true),
                ("Eastern Palm", 10, true), ("Cactus", 2.5, false),
                ("People #1", 1.8, false), ("People #2", 1.75, false)]);
        return items;
    }

    /// <summary>
    /// Writes the same Name|Height|Crossing layout that LandscapeLibrary parses. It uses the
    /// round-trip "R" format and the invariant culture so heights read back unchanged. I/O and
    /// access failures are swallowed without any message.
    /// </summary>
    static void SaveLandscapeLibrary(List<(string Name, double Height, bool Crossing)> items)
    {
        try
        {
            Directory.CreateDirectory(CadMacros.Folder);
            File.WriteAllLines(LandscapeFile, items.Select(i =>
                $"{i.Name}|{i.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}|{(i.Crossing ? 1 : 0)}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Lists only non-anonymous blocks, ordered by name without regard to case; the "?" listings of
    /// BLOCK and INSERT use it.
    /// </summary>
    static IEnumerable<CadBlock> NamedBlocks(CadDocument document)
        => document.Blocks.Where(b => !b.Anonymous).OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each Add call passes a command name, its handler, an empty string and true, and Alias maps
    /// another name onto an already named command. Several names are passed to Add twice, first
    /// with a lambda that builds a command line for SubmitHeldCommand and then with an async
    /// handler.
    /// </summary>
    static void RegisterBlocks(CadCommandRegistry r)
    {
        r.Add("-BLOCK", c => BlockCommand(c, false), "", true);
        r.Add("BLOCK", c => BlockCommand(c, true), "", true);
        r.Alias("B", "BLOCK");
        r.Alias("-B", "-BLOCK");
        r.Alias("BMAKE", "BLOCK");

        r.Add("-INSERT", c => InsertCommand(c, false), "", true);
        r.Alias("INSERT", "-INSERT");
        r.Alias("I", "-INSERT");
        r.Alias("-I", "-INSERT");
        r.Alias("CLASSICINSERT", "-INSERT");
        r.Alias("DDINSERT", "-INSERT");
        r.Add("MINSERT", c => InsertCommand(c, true), "", true);

        r.Add("-ATTDEF", AttributeDefinition, "", true);
        r.Alias("ATTDEF", "-ATTDEF");
        r.Alias("ATT", "-ATTDEF");
        r.Alias("DDATTDEF", "-ATTDEF");

        // Passes the current ATTDISP value when it is ON or OFF, and Normal for any other value; a
        // stored "ON" produces "+ATTDISP ON".
        r.Add("ATTDISP", c => c.Editor.SubmitHeldCommand(c, "+ATTDISP "
            + (c.Variables.Get("ATTDISP") is "ON" or "OFF" ? c.Variables.Get("ATTDISP") : "Normal")), "", true);
        r.Add("ATTDISP", AttDisplayAsync, "", true);
        r.Add("ATTEDIT", EditAttributes, "", true);
        r.Alias("EATTEDIT", "ATTEDIT");
        r.Alias("ATTIPEDIT", "ATTEDIT");
        r.Alias("DDATTE", "ATTEDIT");
        r.Alias("ATE", "ATTEDIT");
        r.Add("-ATTEDIT", GlobalAttributeEdit, "", true);
        r.Add("GATTE", EditAttributeAsync, "", true);
        r.Add("ATTSYNC", c => c.Editor.SubmitHeldCommand(c, "-ATTSYNC"), "", true);
        r.Add("-ATTSYNC", AttSyncAsync, "", true);
        // Blank input submits an empty string rather than a bare "-ATTREDEF ".
        r.Add("ATTREDEF", c => c.Editor.SubmitHeldCommand(c,
            c.Input.Trim().Length != 0 ? "-ATTREDEF " + c.Input : ""), "", true);
        r.Add("-ATTREDEF", BlockRedefineAsync, "", true);
        r.Add("BATTMAN", c => c.Editor.SubmitHeldCommand(c, "-BATTMAN"), "", true);
        r.Alias("-BATTMAN", "BATTMAN");
        r.Add("-BATTMAN", BlockInfoAsync, "", true);
        r.Add("BCOUNT", c => c.Editor.SubmitHeldCommand(c, "-BCOUNT"), "", true);
        r.Add("-BCOUNT", BlockCount, "", true);
        // Blank input becomes "-BLOCK ?"; any other input is appended to "-BLOCK ".
        r.Add("BLOCKREPLACE", c => c.Editor.SubmitHeldCommand(c,
            c.Input.Trim().Length == 0 ? "-BLOCK ?" : "-BLOCK " + c.Input), "", true);
        r.Add("BLOCKREPLACE", BlockReplaceAsync, "", true);
        r.Add("BSEARCH", c => c.Editor.SubmitHeldCommand(c,
            c.Input.Trim().Length == 0 ? "-BSEARCH *" : "-BSEARCH " + c.Input), "", true);
        r.Alias("-BSEARCH", "BSEARCH");
        r.Add("-BSEARCH", BlockCountAsync, "", true);
        // Chooses the text to submit. Trimmed input of length 0, 54 or 55 gives a bare "-BEDIT".
        // The phrase "Zoom Object", in any case, is passed on to -BEDIT. Anything else is appended
        // to "-BLOCK ".
        r.Add("-BEDIT", c => c.Editor.SubmitHeldCommand(c,
            c.Input.Trim().Length is 0 or 54 or 55 ? "-BEDIT"
                : StringComparer.OrdinalIgnoreCase.Equals(c.Input.Trim(), "Zoom Object") ? "-BEDIT " + c.Input
                : "-BLOCK " + c.Input), "", true);
        r.Alias("BEDIT", "-BEDIT");
        r.Alias("BE", "-BEDIT");
        r.Add("-BEDIT", BlockEditAsync, "", true);
        r.Add("BCLOSE", c => c.Editor.SubmitHeldCommand(c, "-BCLOSE Yes"), "", true);
        r.Alias("-BCLOSE", "BCLOSE");
        r.Add("-BCLOSE", BlockEditCloseAsync, "", true);
        // Saving requires InBlockEditor; when the editor is closed only a message is shown.
        r.Add("BSAVE", c =>
        {
            if (!c.Editor.InBlockEditor)
                c.Message("The block editor is not open.");
            else
                c.Editor.SaveBlockEdit(null);
        }, "", true);
        // With the block editor open, input whose trimmed length is 0, 54 or 55 submits -BEDIT.
        // Any other input is passed as the name after "-BCLOSE Save".
        r.Add("BSAVEAS", c =>
        {
            if (!c.Editor.InBlockEditor)
                c.Message("The block editor is not open.");
            else if (c.Input.Trim().Length is 0 or 54 or 55)
                c.Editor.SubmitHeldCommand(c, "-BEDIT");
            else
                c.Editor.SubmitHeldCommand(c, "-BCLOSE Save " + c.Input);
        }, "", true);
        r.Add("BSAVEAS", BlockEditSaveAsAsync, "", true);
        // Resets each selected block reference. A reference with a dynamic source block has its
        // VECTORCAD_DYN extended data pointed back at that source, is re-evaluated with
        // CadDynamicBlocks.Apply, and is synchronized. Any other reference has its definition
        // replaced by the document's current block of the same name. If that name no longer
        // resolves, the callback returns false and the reference is left as it is.
        r.Add("RESETBLOCK", async c =>
        {
            var refs = await c.SelectRequired("Select block references to reset", CadBlocks.IsReference);
            c.BeginChange();
            var n = c.Modify(refs, entity =>
            {
                var source = CadDynamicBlocks.SourceBlock(c.Document, entity);
                if (source != null)
                {
                    CadXData.Set(c.Document, entity.Id, "VECTORCAD_DYN",
                        [(1000, "Block=" + source.Name)]);
                    CadDynamicBlocks.Apply(c.Document, entity);
                    CadBlocks.Synchronize(entity, source);
                    return true;
                }
                var block = CadBlocks.Find(c.Document, entity.Native.Definition.Name);
                if (block == null)
                    return false;
                entity.Native.Definition = block.Definition;
                CadBlocks.Synchronize(entity, block);
                return true;
            });
            // PurgeVariants runs once, after the whole selection has been handled, rather than
            // once per reference; the message then reports the count that Modify returned.
            CadDynamicBlocks.PurgeVariants(c.Document);
            c.Message($"{n} block reference(s) reset.");
        }, "", true);
        r.Add("BLOCKICON", c => c.Editor.SubmitHeldCommand(c, c.Input.Trim().Length == 0
            ? "-BLOCK ? (Preview) *" : "-BLOCK ? (Preview) " + c.Input), "", true);
        r.Add("BLOCKICON", BlockIconAsync, "", true);
        r.Add("UNDEFINE", c => c.Editor.SubmitHeldCommand(c, c.Input.Trim().Length == 0
            ? "-BLOCK UNDEFINE ?" : "-BLOCK UNDEFINE " + c.Input), "", true);
        r.Add("UNDEFINE", CommandUndefineAsync, "", true);
        r.Add("REDEFINE", c => c.Editor.SubmitHeldCommand(c, c.Input.Trim().Length == 0
            ? "-BLOCK REDEFINE ?" : "-BLOCK REDEFINE " + c.Input), "", true);
        r.Add("REDEFINE", CommandRedefineAsync, "", true);

        r.Add("-WBLOCK", WriteBlock, "", true);
        r.Alias("WBLOCK", "-WBLOCK");
        r.Alias("W", "-WBLOCK");
        r.Alias("-W", "-WBLOCK");
        r.Add("ATTOUT", c => c.Editor.SubmitHeldCommand(c, c.Input.Trim().Length == 0
            ? "-WBLOCK Drawing" : "-WBLOCK Drawing " + c.Input), "", true);
        r.Add("ATTOUT", AttributeExportAsync, "", true);
        r.Add("ATTIN", c => c.Editor.SubmitHeldCommand(c, c.Input.Trim().Length == 0
            ? "-INSERT Drawing" : "-INSERT Drawing " + c.Input), "", true);
        r.Add("ATTIN", AttReferenceAsync, "", true);
        // Builds one line from ATTEXTTYPE, ATTEXTFORMAT and ATTEXTWIDTH, then adds Y or N from the
        // ATTEXTUPDATE flag and the fixed tail "0,0,0 1 0".
        r.Add("ATTEXT", c => c.Editor.SubmitHeldCommand(c, "ATEXT "
            + c.Variables.Get("ATTEXTTYPE") + " " + c.Variables.Get("ATTEXTFORMAT")
            + " " + c.Variables.Get("ATTEXTWIDTH")
            + (c.Variables.GetFlag("ATTEXTUPDATE") ? " Y" : " N") + " 0,0,0 1 0"), "", true);
        r.Add("ATTEXT", AttExtractAsync, "", true);
    }

    /// <summary>
    /// Maps the low five flag bits to letters in a fixed order and joins them. Flags 0x05 give
    /// "IV", 0x18 give "PL", and 0 gives "-". Higher bits are ignored.
    /// </summary>
    static string Modes(int flags)
    {
        var modes = new List<string>();
        if ((flags & 0x01) != 0) modes.Add("I");
        if ((flags & 0x02) != 0) modes.Add("C");
        if ((flags & 0x04) != 0) modes.Add("V");
        if ((flags & 0x08) != 0) modes.Add("P");
        if ((flags & 0x10) != 0) modes.Add("L");
        return modes.Count == 0 ? "-" : string.Join("", modes);
    }

    /// <summary>
    /// Sets every attribute on the reference whose tag matches without regard to case, and returns
    /// true only when at least one value actually changed. It edits the results of Geometry.Copy
    /// and assigns them to Attached only on a change, so an unchanged value or an unknown tag
    /// leaves Attached as it was. A null Native gives false.
    /// </summary>
    internal static bool SetAttribute(CadEntity reference, string tag, string value)
    {
        var native = reference.Native;
        if (native == null)
            return false;
        var changed = false;
        var copies = native.Attached.Select(part =>
        {
            var copy = Geometry.Copy(part, true);
            return copy;
        }).ToList();
        foreach (var attrib in copies)
            if (attrib.AttributeTag is { } name && name.Equals(tag, StringComparison.OrdinalIgnoreCase)
                && attrib.Text != value)
            {
                attrib.Text = value;
                changed = true;
            }
        if (changed)
            native.Attached = copies;
        return changed;
    }

    /// <summary>
    /// Defines or redefines a block from selected objects. convert decides whether a reference to
    /// the new block is added at the base point; a preset overrides it with Objects == 1.
    /// </summary>
    static async Task BlockCommand(CadCommandContext c, bool convert)
    {
        // The preset is read and cleared before any await, so it cannot carry over into a later
        // BLOCK run, even when this one is cancelled.
        var preset = c.Editor.BlockPreset;
        c.Editor.BlockPreset = null;
        var blockName = preset?.Name ?? (await c.GetString("Enter block name or [?]")).Text.Trim();
        if (preset != null) convert = preset.Objects == 1;
        // "?" lists the named blocks that match a wildcard (default "*"), each with its reference
        // count; a block with no entry in CadBlocks.Count shows 0.
        if (blockName == "?")
        {
            var pattern = await c.GetString("Enter block(s) to list", "*");
            var counts = CadBlocks.Count(c.Document);
            c.Message("Defined blocks.");
            foreach (var listed in NamedBlocks(c.Document)
                .Where(b => Wildcard(b.Name, pattern.Text)))
                c.Message($"  \"{listed.Name}\"   {counts.GetValueOrDefault(listed.Name)} reference(s)");
            return;
        }
        if (!CadBlocks.IsValidName(blockName, out var reason))
        {
            c.Message(reason);
            return;
        }
        var existing = CadBlocks.Find(c.Document, blockName);
        // With a preset, an existing block is redefined without asking; interactive use must
        // answer Yes.
        if (existing != null && preset == null)
        {
            var replace = await c.GetKeyword($"Block \"{existing.Name}\" already exists. Redefine it?",
                "Yes No", "No");
            if (!replace.IsKeyword("Yes"))
                return;
        }
        // A preset base point skips the prompt by building an Ok result directly.
        var basePoint = preset?.BasePoint is { } p
            ? new CadInputResult(CadInputStatus.Ok, p, 0, "")
            : await c.GetPoint("Specify insertion base point or", extraKeywordChoices: "Annotative");
        // The annotative answer is asked but not used, and the base point is then asked again
        // without the keyword.
        if (basePoint.IsKeyword("Annotative"))
        {
            await c.GetKeyword("Create annotative block?", "Yes No", "No");
            basePoint = await c.GetPoint("Specify insertion base point");
        }
        if (!basePoint.Ok)
            return;
        var selected = await c.SelectRequired("Select objects");
        // Checks the selection against the final block name, so redefining block A from objects
        // that reach A through nested references is refused before anything changes.
        if (selected.Any(e => ReferenceCycle(c.Document, e, existing?.Name ?? blockName)))
        {
            c.Message("Block references itself; the definition was not created.");
            return;
        }
        // On redefinition the existing block's name spelling is kept. The description comes from
        // the preset, then the existing block, and otherwise is empty.
        var block = CadBlocks.Create(existing?.Name ?? blockName, basePoint.Point, selected,
            preset?.Description ?? existing?.Description ?? "");
        // All document changes come after BeginChange; every earlier step can return without
        // touching the document.
        c.BeginChange();
        var updated = CadBlocks.Define(c.Document, block);
        // With no preset this compares null with 0, which is true, so interactive runs always
        // remove the selected objects. A preset with Objects 0 keeps them.
        if (preset?.Objects != 0)
            c.Remove(selected);
        // The new reference gets unit scale and no rotation at the chosen base point, on the
        // current layer.
        if (convert)
        {
            var reference = CadBlocks.Reference(block, basePoint.Point, 1, 1, 1, 0);
            reference.Layer = c.Document.CurrentLayer;
            c.Add(reference, true);
        }
        c.Message(existing == null
            ? $"Block \"{block.Name}\" created."
            : $"Block \"{block.Name}\" redefined; {updated} reference(s) updated.");
    }

    /// <summary>
    /// Inserts one block reference, or, when multiple is true, a reference carrying row and column
    /// counts and spacing. The name comes from the preset, or from a prompt whose default is
    /// INSNAME when that is set.
    /// </summary>
    static async Task InsertCommand(CadCommandContext c, bool multiple)
    {
        var preset = c.Editor.InsertPreset;
        c.Editor.InsertPreset = null;
        var previousInsertName = c.Variables.Get("INSNAME");
        var nameInput = preset != null ? preset.Name
            : previousInsertName.Length > 0
                ? (await c.GetString("Enter block name or [?]", previousInsertName)).Text.Trim()
                : (await c.GetString("Enter block name or [?]")).Text.Trim();
        if (nameInput == "?")
        {
            foreach (var listed in NamedBlocks(c.Document))
                c.Message("  " + listed.Name);
            return;
        }
        if (nameInput.Length == 0)
            return;
        CadBlock? block = CadBlocks.Find(c.Document, nameInput);
        // A name is loaded from a file only when it matches no block and looks like a path (a
        // slash, a backslash, or a .dwg or .dxf ending), so an existing block named "x.dwg" is
        // used before any file of that name.
        if (block == null && (nameInput.Contains('\\') || nameInput.Contains('/')
                              || nameInput.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                              || nameInput.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)))
        {
            block = LoadFileBlock(c, nameInput);
        }
        if (block == null)
        {
            c.Message($"Unknown block name \"{nameInput}\".");
            return;
        }
        // INSNAME stores the resolved block name, which for a loaded drawing is the file name
        // without extension, and it becomes the next prompt's default.
        c.Variables.Set("INSNAME", block.Name);
        var xScale = preset?.XScale ?? 1.0;
        var yScale = preset?.YScale ?? 1.0;
        var zScale = preset?.ZScale ?? 1.0;
        var rotation = preset?.Rotation ?? 0.0;
        // cycle holds the points the pick can be attached to: the block base point at index 0,
        // then the bases of dynamic parameters with a positive CycleOrder, in ascending order.
        var cycle = new List<CadPoint> { block.BasePoint };
        if (block.Dynamic is { } dynamicDefinition)
        {
            cycle.AddRange(dynamicDefinition.Parameters.Where(p => p.CycleOrder > 0)
                .OrderBy(p => p.CycleOrder).Select(p => p.Base));
        }
        // The insertion point that puts the chosen cycle point on the picked point; the index wraps.
        CadPoint BlockLocation(CadBlock target, CadPoint at, int index) => at - (cycle[(index % cycle.Count + cycle.Count) % cycle.Count] - target.BasePoint);
        // InsertCycle56 is reset so each insertion starts on the base point. The preview lambda
        // reads it live while the point prompt runs, and its value at the pick is kept in
        // cycleIndex. With base (0,0), cycle point (2,1) and pick (10,10), the insertion is (8,9).
        // Index -1 with three points wraps to (-1 % 3 + 3) % 3 = 2.
        c.Editor.InsertCycle56 = 0;
        var cycleIndex = 0;
        // Repeating is allowed only when the preset has no fixed point. A fixed point involves no
        // prompt that could be cancelled, so the loop could never end.
        var repeat = preset?.Repeat == true && preset.At is null;
        do
        {
            CadPoint insertion;
            if (preset?.At is { } presetPoint)
                insertion = presetPoint;
            else
            while (true)
            {
                // Keywords adjust scale or rotation and then prompt again; a cancelled or failed
                // value prompt keeps the previous value. Any other non-point result, such as a
                // cancel, leaves the whole command, which also ends a repeating run.
                var point = await c.GetPoint("Specify insertion point or", null,
                        "Basepoint Scale X Y Z Rotate", repeat,
                        at => [CadBlocks.Reference(block, BlockLocation(block, at, c.Editor.InsertCycle56),
                            xScale, yScale, zScale, rotation)]);
                if (point.Ok)
                {
                    insertion = point.Point;
                    cycleIndex = c.Editor.InsertCycle56;
                    break;
                }
                if (point.IsKeyword("Scale"))
                {
                    var factor = await c.GetReal("Specify scale factor for XYZ axes", 1.0, allowNegative: true);
                    if (factor.Ok)
                        xScale = yScale = zScale = factor.Number;
                    continue;
                }
                if (point.IsKeyword("X"))
                {
                    var factor = await c.GetReal("Specify X scale factor", 1.0, allowNegative: true);
                    if (factor.Ok)
                        xScale = factor.Number;
                    continue;
                }
                if (point.IsKeyword("Y"))
                {
                    var factor = await c.GetReal("Specify Y scale factor", 1.0, allowNegative: true);
                    if (factor.Ok)
                        yScale = factor.Number;
                    continue;
                }
                if (point.IsKeyword("Z"))
                {
                    var factor = await c.GetReal("Specify Z scale factor", 1.0, allowNegative: true);
                    if (factor.Ok)
                        zScale = factor.Number;
                    continue;
                }
                if (point.IsKeyword("Rotate"))
                {
                    var angle = await c.GetAngle("Specify rotation angle", startDefault: 0);
                    if (angle.Ok)
                        rotation = angle.Number;
                    continue;
                }
                if (point.IsKeyword("Basepoint"))
                {
                    // Basepoint only shows a hint; the block's base point cannot be changed from
                    // here.
                    c.Message("Specify the base point when defining the block (BLOCK/BASE).");
                    continue;
                }
                return;
            }

            // && binds tighter than ||. So with a preset the scale prompt appears only when
            // PickScale is set, and without one only while the X and Y scales are still 1; Z is
            // not checked. Setting X through the keyword beforehand therefore skips this prompt.
            if (preset == null && xScale == 1.0 && yScale == 1.0 || preset?.PickScale == true)
            {
                var scale = await c.GetReal("Enter X scale factor, specify opposite corner, or",
                    xScale, "Corner XYZ", allowNegative: true);
                // XYZ asks for all three scales, with Y and Z defaulting to the X answer; any
                // cancel ends the command.
                if (scale.IsKeyword("XYZ"))
                {
                    var x = await c.GetReal("Specify X scale factor", 1.0, allowNegative: true);
                    if (!x.Ok)
                        return;
                    var y = await c.GetReal("Specify Y scale factor", x.Number, allowNegative: true);
                    if (!y.Ok)
                        return;
                    var z = await c.GetReal("Specify Z scale factor", x.Number, allowNegative: true);
                    if (!z.Ok)
                        return;
                    xScale = x.Number;
                    yScale = y.Number;
                    zScale = z.Number;
                }
                else if (scale.IsKeyword("Corner"))
                {
                    // Corner takes signed X and Y extents from the insertion point and sets Z to
                    // the size of X. Insertion (0,0) with corner (2,-3) gives scales 2, -3 and 2.
                    var corner = await c.GetPoint("Specify opposite corner", insertion);
                    if (!corner.Ok)
                        return;
                    xScale = corner.Point.X - insertion.X;
                    yScale = corner.Point.Y - insertion.Y;
                    zScale = System.Math.Abs(xScale);
                    // A zero extent on either axis is rejected and ends the command instead of
                    // placing a flat reference.
                    if (xScale == 0 || yScale == 0)
                    {
                        c.Message("Scale factor cannot be zero.");
                        return;
                    }
                }
                else if (scale.Ok)
                {
                    // A typed X scale becomes the default for Y, giving no Y input reuses X, and Z
                    // always follows X. If the prompt returns neither a keyword nor a number, the
                    // earlier scales stay.
                    xScale = scale.Number;
                    var yScaleInput = await c.GetReal("Enter Y scale factor", xScale, allowNegative: true, allowNoInput: true);
                    yScale = yScaleInput.Ok ? yScaleInput.Number : xScale;
                    zScale = xScale;
                }
                // A block marked ScaleUniformly forces Y and Z to equal X, whichever path set the
                // scales.
                if (block.ScaleUniformly)
                    yScale = zScale = xScale;
            }
            // The default passed is the current rotation converted from radians to degrees, so
            // 0.5π is offered as 90.
            if (preset == null || preset.PickRotation)
            {
                var angle = await c.GetAngle("Specify rotation angle", insertion, rotation * 180 / System.Math.PI);
                if (angle.Ok)
                    rotation = angle.Number;
            }
            var rows = 1;
            var columns = 1;
            var rowSpacing = 0.0;
            var columnSpacing = 0.0;
            if (multiple)
            {
                // Rows and columns accept 1 to 32767 and default to 1. Spacing is asked only when
                // there is more than one row or column, otherwise it stays 0, and any cancel ends
                // the command.
                var rowsInput = await c.GetInteger("Enter number of rows (---)", 1, "", 1, 32767);
                if (!rowsInput.Ok)
                    return;
                rows = rowsInput.Integer;
                var columnsInput = await c.GetInteger("Enter number of columns (|||)", 1, "", 1, 32767);
                if (!columnsInput.Ok)
                    return;
                columns = columnsInput.Integer;
                if (rows > 1)
                {
                    var spacing = await c.GetDistance("Enter distance between rows or specify unit cell (---)",
                        null, null, "", false, true);
                    if (!spacing.Ok)
                        return;
                    rowSpacing = spacing.Number;
                }
                if (columns > 1)
                {
                    var spacing = await c.GetDistance("Specify distance between columns (|||)",
                        null, null, "", false, true);
                    if (!spacing.Ok)
                        return;
                    columnSpacing = spacing.Number;
                }
            }
            // Attribute values are keyed by tag without regard to case, and are asked for only
            // when ATTREQ is set. Definitions with flag bit 2 or 8 set, or with no tag, get no
            // prompt.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (c.Variables.GetFlag("ATTREQ"))
            foreach (var definition in block.AttributeDefinitions.Where(a =>
                         (a.AttributeFlags & 2) == 0 && (a.AttributeFlags & 8) == 0 && a.AttributeTag != null))
            {
                var input = await c.GetString(
                    definition.AttributePrompt is { Length: > 0 } prompt ? prompt : "Enter " + definition.AttributeTag,
                    definition.Text);
                values[definition.AttributeTag!] = input.Text;
                // Flag bit 4 asks a second time with the first answer as the default, and the
                // second answer is the one kept.
                if ((definition.AttributeFlags & 4) != 0)
                {
                    var verify = await c.GetString("Verify attribute values: " + definition.AttributeTag, input.Text);
                    values[definition.AttributeTag!] = verify.Text;
                }
            }
            // The location uses the cycle index captured at the pick, so the placed reference
            // matches the preview that was clicked.
            var reference = CadBlocks.Reference(block, BlockLocation(block, insertion, cycleIndex), xScale, yScale,
                                                zScale, rotation, values);
            reference.Native.Rows = rows;
            reference.Native.Columns = columns;
            reference.Native.RowSpacing = rowSpacing;
            reference.Native.ColumnSpacing = columnSpacing;
            // Only a dynamic definition that is not empty is applied, and BeginChange is called
            // before it.
            if (block.Dynamic is { IsEmpty: false })
            {
                c.BeginChange();
                CadDynamicBlocks.Apply(c.Document, reference);
            }
            // An exploded insert adds the parts instead of the reference, each passed through
            // ApplyCurrentPropertiesIfInherited first.
            if (preset?.Explode == true)
            {
                var exploded = CadExplode.Native(reference).ToList();
                foreach (var entity in exploded)
                    c.Editor.ApplyCurrentPropertiesIfInherited(entity);
                c.AddRange(exploded, false);
            }
            else
                c.Add(reference, true);
        } while (repeat);
    }

    /// <summary>
    /// Opens a drawing through the editor's FileHost and defines a block, named after the file,
    /// from all of its entities. It returns null with a message when there is no host or when
    /// opening throws one of the listed exceptions. For "parts/bolt.dwg" the block is named "bolt".
    /// </summary>
    static CadBlock? LoadFileBlock(CadCommandContext c, string path)
    {
        var host = c.Editor.FileHost;
        if (host == null)
        {
            c.Message("Inserting drawing files requires file access.");
            return null;
        }
        CadDocument source;
        try { source = host.Open(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                          or NotSupportedException or ArgumentException)
        {
            c.Message(ex.Message);
            return null;
        }
        var name = Path.GetFileNameWithoutExtension(path);
        // The base point is the source drawing's INSBASE when it is present and parsable, and
        // otherwise a default CadPoint.
        var basePoint = source.Variables.TryGetValue("INSBASE", out var raw)
                        && CadSystemVariables.ParsePoint(raw) is { } inserted
            ? inserted : new CadPoint();
        c.BeginChange();
        // Layers and blocks are copied before the block is defined, so the layers and nested
        // blocks its entities name are already in the document.
        AddMissingLayersAndBlocks(c.Document, source);
        var block = CadBlocks.Create(name, basePoint, source.Entities, "");
        CadBlocks.Define(c.Document, block);
        c.Editor.MarkModified();
        return block;
    }

    /// <summary>
    /// Copies into document each layer and block from source whose name is not yet there. A name
    /// that is already present keeps the document's own version unchanged. Added blocks are clones
    /// with Modified set.
    /// </summary>
    public static void AddMissingLayersAndBlocks(CadDocument document, CadDocument source)
    {
        foreach (var layer in source.Layers)
            if (CadLayers.Find(document, layer.Name) == null)
                document.Layers.Add(layer.Clone());
        foreach (var sourceBlock in source.Blocks)
            if (CadBlocks.Find(document, sourceBlock.Name) == null)
                document.Blocks.Add(sourceBlock.Clone().WithModified());
    }

    /// <summary>
    /// Sets Modified on the same instance and returns it, so it can be used inside an expression.
    /// </summary>
    static CadBlock WithModified(this CadBlock block)
    {
        block.Modified = true;
        return block;
    }

    /// <summary>
    /// Whether an object references the named block, directly or through the blocks it references
    /// (their current definitions, else the reference's own copy).
    /// </summary>
    private static bool ReferenceCycle(CadDocument document, CadEntity entity, string name, HashSet<string>? seen = null)
    {
        // Only block references can lead to a cycle; any other entity ends its branch of the
        // search with false.
        if (!CadBlocks.IsReference(entity)) return false;
        var referenced = entity.Native!.Definition.Name;
        if (referenced.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        // seen records each block name visited. Reaching a name again returns false because its
        // parts were already searched on the first visit, which also stops definitions that loop
        // among themselves. For example, if A holds a reference to B and B holds a reference to A,
        // defining A from a reference to B finds A inside B and returns true.
        if (!(seen ??= new(StringComparer.OrdinalIgnoreCase)).Add(referenced)) return false;
        var parts = CadBlocks.Find(document, referenced)?.Definition.Parts ?? entity.Native.Definition.Parts;
        return parts.Any(part => ReferenceCycle(document, part, name, seen));
    }
}
