/*
 * Edits the attributes on one block reference, redefines a block's attribute list, and for the
 * block open in the block editor builds property rows and applies point, stretch-frame and
 * label-offset edits. Each edit refuses while a command is active and checks its input before
 * calling Capture. It then changes state and calls MarkModified, and the authoring edits also
 * raise Changed. Attribute edits swap the matching slots in the top-level and layout entity lists
 * for copies instead of changing the old entities. The authoring methods read DynamicSession and
 * return empty rows or false while the block editor is closed.
 */
using System.Globalization;

namespace MitaNia.Core;

// Block attributes:
//
//   ATTEDIT          — values, height, rotation, style and layer per occurrence;
//   BATTMAN, ATTSYNC — the block's attribute list, changed once and copied out.
//
// And the property rows and edits of a block under authoring.
public sealed partial class CadEditor
{
    // ----------------------------------------------------- ATTRIBUTES

    /// <summary>Edits the chosen reference's attributes — one object, one undo step.</summary>
    public bool TryEditAttributes56(Guid referenceId, IReadOnlyList<CadAttributeEdit56> edits,
        out string reason)
    {
        // The reason is set before the check so the early return carries it; later exits overwrite
        // it.
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0) return false;
        // The search walks the top-level list and then each layout's list, and stops at the first
        // entity whose Id matches.
        foreach (var list in EntityLists56())
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id != referenceId) continue;
                // The layer check runs before any copy is made, so a refused edit leaves nothing
                // behind.
                if (!IsEditable(list[i])) { reason = "The block is on a locked or frozen layer."; return false; }
                var block = Geometry.Copy(list[i], true);
                var native = block.Native;
                if (native is null) { reason = "The object is not a block reference."; return false; }
                // Copy each attribute too — copying the block alone shares them.
                var attrs = native.Attached.ToList();
                // This stays false when every edit matches the current values, so an edit that
                // changes nothing records no Capture and leaves the list slot alone.
                bool changed = false;
                foreach (var edit in edits)
                {
                    // Tags match without regard to case, and only the first attribute with that
                    // tag is edited. An edit whose tag is on no attribute is skipped without error
                    // (next line).
                    int k = attrs.FindIndex(a => string.Equals(a.AttributeTag, edit.Tag,
                        StringComparison.OrdinalIgnoreCase));
                    if (k < 0) continue;
                    // The attribute is copied even when nothing in it differs; the copied list is
                    // only committed if some other edit set changed.
                    var copy = Geometry.Copy(attrs[k]);
                    if (copy.Text != edit.Value) { copy.Text = edit.Value; changed = true; }
                    // A null or non-positive height is ignored. The 1e-12 tolerance keeps rounding
                    // noise from counting as a change; rotation below uses the same tolerance.
                    if (edit.Height is { } h && h > 0 && Math.Abs(copy.Height - h) > 1e-12) { copy.Height = h; changed = true; }
                    if (edit.Rotation is { } r && Math.Abs(copy.Rotation - r) > 1e-12) { copy.Rotation = r; changed = true; }
                    if (edit.TextStyle is { } ts && copy.TextStyle != ts) { copy.TextStyle = ts; changed = true; }
                    if (edit.Layer is { } ly && copy.Layer != ly) { copy.Layer = ly; changed = true; }
                    // "BYLAYER" is stored as a null colour. For example, "BYLAYER" on an attribute
                    // whose colour is already null changes nothing. The match is case-sensitive,
                    // so "ByLayer" is stored as written.
                    if (edit.Color is not null && copy.Color != (edit.Color == "BYLAYER" ? null : edit.Color))
                    { copy.Color = edit.Color == "BYLAYER" ? null : edit.Color; changed = true; }
                    attrs[k] = copy;
                }
                // No change still counts as success, with an empty reason.
                if (!changed) { reason = ""; return true; }
                // The new attributes are set on the copy, and the copy goes into the list only
                // after Capture.
                native.Attached = attrs;
                Capture();
                list[i] = block;
                MarkModified();
                reason = "";
                return true;
            }
        // Reached only when no list holds the id.
        reason = "The block reference was not found.";
        return false;
    }

    /// <summary>Redefines a block's attribute list — atomically, so a bad list leaves it alone.</summary>
    public bool TryRedefineAttributes56(string blockName, IReadOnlyList<CadEntity> definitions,
        bool synchronize, out int synced, out string reason)
    {
        // synced stays 0 on every failure path.
        synced = 0;
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0) return false;
        var block = CadBlocks.Find(Document, blockName);
        if (block is null) { reason = "Block not found."; return false; }
        // A null tag becomes "", so a null or an empty tag both fail here.
        if (definitions.Select(d => d.AttributeTag ?? "").Any(t => t.Length == 0))
        { reason = "Every attribute needs a tag."; return false; }
        // Duplicates are found without regard to case: "Part" and "PART" in one list are rejected.
        if (definitions.GroupBy(d => d.AttributeTag, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        { reason = "Attribute tags must be unique in a block."; return false; }
        // Capture comes after both checks, so a rejected list leaves the block unchanged and
        // records nothing.
        Capture();
        block.AttributeDefinitions = definitions.Select(d =>
        {
            // Each definition goes through Geometry.Copy, and the result, not the caller's entity,
            // is flagged as a definition.
            var c = Geometry.Copy(d);
            c.IsAttributeDefinition = true;
            return c;
        }).ToList();
        block.Modified = true;
        // Without synchronize, references keep their current attributes. With it, each reference
        // to the block in any list is replaced by a synchronized copy, and synced counts them.
        if (synchronize)
            foreach (var list in EntityLists56())
                for (int i = 0; i < list.Count; i++)
                {
                    if (!CadBlocks.IsReferenceTo(list[i], block.Name)) continue;
                    var copy = Geometry.Copy(list[i], true);
                    CadBlocks.Synchronize(copy, block);
                    list[i] = copy;
                    synced++;
                }
        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>
    /// The top-level entity list comes first, then each layout's list in layout order.
    /// </summary>
    private IEnumerable<List<CadEntity>> EntityLists56() => new[] { Document.Entities }
        .Concat(Document.Layouts.Select(l => l.Entities));

    // ------------------------------------------------- AUTHORING EDITS

    /// <summary>The property rows of a named parameter of the block under authoring, or else of a
    /// named action.</summary>
    public IReadOnlyList<CadPropertyRow> AuthoringRows79(string? parameter, string? action)
    {
        // Outside the block editor, or with no session, there are no rows.
        if (!InBlockEditor || DynamicSession is not { } block) return System.Array.Empty<CadPropertyRow>();
        // A parameter name takes precedence; if it names no parameter, the action name is tried
        // next.
        if (parameter is not null)
        {
            var p = block.Parameter(parameter);
            if (p is not null)
            {
                string word = ValueWord79(p);
                var rows = new System.Collections.Generic.List<CadPropertyRow>
                {
                    // The parameter's name, label and description. A line-like parameter's base
                    // and end are Start and End, not positions.
                    PropertyRow("Property Labels", word + " name", p.Name),
                    PropertyRow("Property Labels", word + " label", p.Label),
                    PropertyRow("Property Labels", word + " description", p.Description),
                    PropertyRow("Property Labels", "Parameter type", p.Type, false),
                };
                // These types have two defining points, so they show Start and End rows where
                // other types show one Position.
                bool line = p.Type is "Linear" or "Polar" or "XY" or "Rotation" or "Flip" or "Alignment";
                rows.Add(PropertyRow("Geometry", line ? "Start X" : "Position X", N(p.Base.X)));
                rows.Add(PropertyRow("Geometry", line ? "Start Y" : "Position Y", N(p.Base.Y)));
                if (line) { rows.Add(PropertyRow("Geometry", "End X", N(p.End.X))); rows.Add(PropertyRow("Geometry", "End Y", N(p.End.Y))); }
                if (p.Type is "Linear" or "Polar")
                {
                    rows.Add(PropertyRow("Geometry", "Label offset", N(p.Offset)));
                    rows.Add(PropertyRow("Geometry", "Distance", N(p.Length)));
                    // Direction is turned from radians into degrees for display: π/2 shows as
                    // "90".
                    rows.Add(PropertyRow("Geometry", "Angle", N(p.Direction * 180 / Math.PI)));
                }
                if (p.Type == "Rotation")
                {
                    rows.Add(PropertyRow("Geometry", "Radius", N(p.Length)));
                    rows.Add(PropertyRow("Geometry", "Default angle", N(p.Angle * 180 / Math.PI)));
                }
                // "Ang" labels a rotation's value set and "Dist" labels the others. The increment
                // and list rows appear only for the matching ValueSet.
                if (p.Type is "Linear" or "Polar" or "XY" or "Rotation")
                {
                    string pre = p.Type == "Rotation" ? "Ang" : "Dist";
                    rows.Add(PropertyRow("Value Set", pre + " type", p.ValueSet, choices: ["None", "List", "Increment"]));
                    if (p.ValueSet == "Increment")
                    {
                        rows.Add(PropertyRow("Value Set", pre + " increment", N(p.Increment)));
                        rows.Add(PropertyRow("Value Set", pre + " minimum", N(p.Minimum)));
                        rows.Add(PropertyRow("Value Set", pre + " maximum", N(p.Maximum)));
                    }
                    if (p.ValueSet == "List")
                        rows.Add(PropertyRow("Value Set", pre + " value list", string.Join(", ", p.Values.Select(N))));
                }
                if (p.Type is "Linear" or "Polar")
                    // Whether the label sits at the parameter's middle or at its start.
                    rows.Add(PropertyRow("Misc", "Base location", p.Grips >= 2 ? "Midpoint" : "Startpoint", false));
                rows.Add(PropertyRow("Misc", "Show properties", p.ShowProperties ? "Yes" : "No", choices: ["Yes", "No"]));
                // Visibility, lookup and base-point parameters get no chaining row.
                if (p.Type is not ("Visibility" or "Lookup" or "BasePoint"))
                    rows.Add(PropertyRow("Misc", "Chain actions", p.Chain ? "Yes" : "No", choices: ["Yes", "No"]));
                // The grip count is written with the invariant culture and offered as 0, 1 or 2.
                if (p.Type is "Linear" or "Polar" or "XY" or "Point" or "Rotation" or "Flip")
                    rows.Add(PropertyRow("Misc", "Number of grips", p.Grips.ToString(CultureInfo.InvariantCulture), choices: ["0", "1", "2"]));
                return rows;
            }
        }
        if (action is not null)
        {
            // Action names match without regard to case, and the first match wins.
            var a = block.Actions.FirstOrDefault(x => x.Name.Equals(action, System.StringComparison.OrdinalIgnoreCase));
            if (a is not null)
            {
                var rows = new System.Collections.Generic.List<CadPropertyRow>
                {
                    PropertyRow("Action", "Action name", a.Name),
                    PropertyRow("Action", "Action type", a.Type, false),
                    // The Parameter row is an editable list.
                    PropertyRow("Action", "Parameter", a.Parameter, choices:
                    [
                        .. block.Parameters.Where(x => x.Type is not ("Visibility" or "Alignment" or "BasePoint")).Select(x => x.Name),
                    ]),
                    PropertyRow("Action", "Selection set", $"{a.Objects.Count} objects", false),
                };
                // The parameter point a move or stretch follows.
                if (a.Type is "Move" or "Stretch" or "PolarStretch" or "Scale"
                    && block.Parameter(a.Parameter) is { Type: "Linear" or "Polar" })
                    rows.Add(PropertyRow("Action", "Parameter point", a.Point == "Base" ? "Start" : "Second", choices: ["Start", "Second"]));
                // Only stretch actions have a frame, shown as its stored min and max corners.
                if (a.Type is "Stretch" or "PolarStretch")
                {
                    rows.Add(PropertyRow("Stretch frame", "First corner X", N(a.FrameMin.X)));
                    rows.Add(PropertyRow("Stretch frame", "First corner Y", N(a.FrameMin.Y)));
                    rows.Add(PropertyRow("Stretch frame", "Opposite corner X", N(a.FrameMax.X)));
                    rows.Add(PropertyRow("Stretch frame", "Opposite corner Y", N(a.FrameMax.Y)));
                }
                // Move and Stretch get both override rows, Scale gets only the multiplier, and
                // PolarStretch gets neither.
                if (a.Type is "Move" or "Stretch" or "Scale")
                    rows.Add(PropertyRow("Overrides", "Distance multiplier", N(a.Multiplier)));
                if (a.Type is "Move" or "Stretch")
                    rows.Add(PropertyRow("Overrides", "Angle offset", N(a.AngleOffset * 180 / Math.PI)));
                // Array actions show their column and row spacing.
                if (a.Type == "Array")
                {
                    rows.Add(PropertyRow("Misc", "Column offset", N(a.ColumnSpacing)));
                    rows.Add(PropertyRow("Misc", "Row offset", N(a.RowSpacing)));
                }
                return rows;
            }
        }
        // Reached when neither name is given or neither name matches.
        return System.Array.Empty<CadPropertyRow>();
    }

    /// <summary>
    /// Sets a stretch action's frame in the block under authoring from two opposite corners, in
    /// either order.
    /// </summary>
    public bool TrySetActionFrame56(string action, CadPoint first, CadPoint second,
        out string reason)
    {
        reason = "";
        if (ActiveCommand.Length > 0) { reason = "Finish the active command first."; return false; }
        if (!InBlockEditor || DynamicSession is not { } block) { reason = "The block editor is not open."; return false; }
        var a = block.Actions.FirstOrDefault(x => x.Name.Equals(action, StringComparison.OrdinalIgnoreCase));
        // A null action also fails this pattern, so an unknown name gets the same message.
        if (a is not ({ Type: "Stretch" } or { Type: "PolarStretch" }))
        { reason = $"\"{action}\" is not a stretch action."; return false; }
        // Both points must be valid and differ by at least 1e-9 on each axis: (0,0) and (5,0) are
        // rejected for having no height.
        if (!CadValidation.IsCoordinate(first) || !CadValidation.IsCoordinate(second)
            || Math.Abs(first.X - second.X) < 1e-9 || Math.Abs(first.Y - second.Y) < 1e-9)
        { reason = "The stretch frame needs a width and a height."; return false; }
        Capture();
        // The corners are sorted: first (4,1) and second (2,3) give a min of (2,1) and a max of
        // (4,3).
        a.FrameMin = new CadPoint(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y));
        a.FrameMax = new CadPoint(Math.Max(first.X, second.X), Math.Max(first.Y, second.Y));
        MarkModified();
        Changed?.Invoke();
        // On success the reason carries a status message, not an empty string.
        reason = $"Stretch frame of \"{a.Name}\" changed.";
        return true;
    }

    /// <summary>Moves a parameter's base or end point of a block under authoring — the property
    /// editor's point coordinates.</summary>
    public bool TryMoveParameterPoint56(string parameter, bool end, CadPoint to, out string reason)
    {
        reason = "";
        if (ActiveCommand.Length > 0) { reason = "Finish the active command first."; return false; }
        if (!InBlockEditor || DynamicSession is not { } block) { reason = "The block editor is not open."; return false; }
        var p = block.Parameter(parameter);
        if (p is null) { reason = $"No parameter \"{parameter}\"."; return false; }
        if (!CadValidation.IsCoordinate(to)) { reason = "The point is not valid."; return false; }
        // These types move as a whole: both points shift by the same step. With base (1,1), end
        // (3,1) and to (2,2), the step is (1,1), so end becomes (4,2).
        bool whole = p.Type is "Point" or "Visibility" or "Lookup" or "BasePoint";
        // For the other types, the moved point may not land within 1e-9 of the point that stays.
        if (!whole && Geometry.Distance(end ? p.Base : p.End, to) < 1e-9)
        { reason = "The parameter's points cannot meet."; return false; }
        Capture();
        if (whole) { var d = to - p.Base; p.Base = to; p.End += d; }
        else if (end) p.End = to;
        else p.Base = to;
        MarkModified();
        Changed?.Invoke();
        reason = $"Parameter \"{p.Name}\" changed.";
        return true;
    }

    /// <summary>The perpendicular offset that puts the label through a chosen point.</summary>
    public static double ParameterOffsetThrough56(CadBlockParameter p, CadPoint through)
    {
        // A near-zero length has no direction, so the current offset is kept.
        if (p.Length < 1e-12) return p.Offset;
        // Dividing by Length turns the base-to-end vector into a unit vector.
        double ux = (p.End.X - p.Base.X) / p.Length, uy = (p.End.Y - p.Base.Y) / p.Length;
        // The projection is onto the left-hand normal (-uy, ux). With base (0,0), end (10,0) and
        // length 10, u is (1,0), so through (3,4) gives 4, and a point below the line gives a
        // negative offset.
        return (through.X - p.Base.X) * -uy + (through.Y - p.Base.Y) * ux;
    }

    /// <summary>Moves a parameter's label to pass through a point — the property editor's parameter
    /// label coordinates. The offset is the perpendicular distance that puts the
    /// label there.</summary>
    public bool TrySetParameterOffset56(string parameter, CadPoint through, out string reason)
    {
        reason = "";
        if (ActiveCommand.Length > 0) { reason = "Finish the active command first."; return false; }
        if (!InBlockEditor || DynamicSession is not { } block) { reason = "The block editor is not open."; return false; }
        var p = block.Parameter(parameter);
        if (p is not ({ Type: "Linear" or "Polar" }))
        { reason = $"\"{parameter}\" is not a linear or polar parameter."; return false; }
        // A zero-length parameter is rejected here, so the helper's fallback is never reached from
        // this path.
        if (!CadValidation.IsCoordinate(through) || p.Length < 1e-12) { reason = "The point is not valid."; return false; }
        double offset = ParameterOffsetThrough56(p, through);
        // An unchanged offset returns false with an empty reason and records no Capture.
        if (Math.Abs(offset - p.Offset) < 1e-12) return false;
        Capture();
        p.Offset = offset;
        MarkModified();
        Changed?.Invoke();
        reason = $"Parameter \"{p.Name}\" label moved.";
        return true;
    }

    /// <summary>
    /// Formats with at most four decimals and no trailing zeros, using the invariant culture: 2.5
    /// shows as "2.5" and 1/3 as "0.3333".
    /// </summary>
    private static string N(double value) =>
        value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The name a parameter type shows in its own property rows: Linear is "Distance",
    /// Rotation is "Angle", Point is "Position".</summary>
    private static string ValueWord79(CadBlockParameter p) => p.Type switch
    {
        "Linear" or "Polar" => "Distance",
        "Rotation" => "Angle",
        "Point" or "BasePoint" => "Position",
        "XY" => "Horizontal",
        "Flip" => "Flip",
        "Visibility" => "Visibility",
        "Lookup" => "Lookup",
        "Alignment" => "Alignment",
        _ => p.Type,
    };
}
