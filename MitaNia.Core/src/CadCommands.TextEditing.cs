/*
 * Implements interactive text commands for a CAD editor. Each async method prompts the user
 * through the shared CadCommandContext, then writes its result back through c.Modify,
 * c.Add/AddRange or c.Remove, and reports a count with c.Message. EditText loops over single picks
 * and routes each one by its type: table cells, constraint expressions, attribute definitions, a
 * host text editor, or a plain string prompt. JustificationPoint turns a justification keyword
 * into a world point on the rotated text box, and both ScaleText and JustifyText rely on it. The
 * box tuple is read as origin (Item1), rotation (Item2), and local left, bottom, right and top
 * extents (Item3 to Item6).
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Each pass of the loop edits one picked object. The command ends only when the pick is
    /// neither Ok nor a recognised keyword.
    /// </summary>
    private static async Task EditText(CadCommandContext c)
    {
        while (true)
        {
            // The filter accepts text, dimensions, leaders, and any entity that carries a Table.
            var selected = await c.GetEntity(
                "Select an annotation object or",
                static entity => entity.Kind is EntityKind.Text or EntityKind.Dimension or EntityKind.Leader ||
                                 entity.Table is not null,
                "Undo Mode", true);
            if (selected.IsKeyword("Undo"))
            {
                // The Undo keyword only prints a hint and then prompts again, so nothing is undone
                // here.
                c.Message("Use UNDO after the command.");
                continue;
            }
            if (selected.IsKeyword("Mode"))
            {
                await c.GetKeyword("Enter a text edit mode option", "Single Multiple", "Multiple");
                continue;
            }
            // A cancelled or empty pick ends the whole command.
            if (!selected.Ok) return;
            var entity = selected.Entity!;
            if (entity.Kind == EntityKind.Table)
            {
                // The pick point is passed along with the table entity, and the loop then prompts
                // for the next object.
                await EditCell(c, entity, selected.Point);
                continue;
            }
            if (CadConstraints.IsConstraint(entity))
            {
                // The stored constraint is split into its name and current value, and the current
                // value is offered as the default.
                var (name, current) = CadConstraints.Split(entity.Constraint);
                var value = await c.GetString($"Enter value or expression for {name} <{current}>", current);
                if (!value.Ok || value.Text.Trim().Length == 0) continue;
                // If the user types "d1=5*2", only the part after "=" ("5*2") is kept as the
                // expression. Otherwise the whole trimmed input is used.
                string expression = value.Text.Contains('=') ? CadConstraints.Split(value.Text).Item2 : value.Text.Trim();
                // The expression must evaluate before anything is stored, so an invalid one leaves
                // the entity unchanged.
                if (!CadConstraints.TryEvaluate(c.Document, expression, out var evaluated, name))
                {
                    c.Message("Invalid expression.");
                    continue;
                }
                // The entity is stored as "name=expression". DriveConstraint then gets the entity
                // looked up again by Id, together with the evaluated number.
                c.Modify(entity, x => { x.Constraint = name + "=" + expression; return true; });
                DriveConstraint(c, c.Find(entity.Id), evaluated);
                continue;
            }
            if (entity.IsAttributeDefinition)
            {
                // All three answers are collected first and applied in a single Modify.
                var tag = await c.GetString($"Enter attribute tag <{entity.AttributeTag}>", entity.AttributeTag);
                var prompt = await c.GetString($"Enter attribute prompt <{entity.AttributePrompt}>", entity.AttributePrompt);
                var value = await c.GetString($"Enter default value <{entity.Text}>", entity.Text);
                c.Modify(entity, x =>
                {
                    // An empty or cancelled tag keeps the old tag, and new tags are upper-cased.
                    // Prompt and default value do accept an empty string.
                    if (tag.Ok && tag.Text.Length > 0) x.AttributeTag = tag.Text.ToUpperInvariant();
                    if (prompt.Ok) x.AttributePrompt = prompt.Text;
                    if (value.Ok) x.Text = value.Text;
                    return true;
                });
                continue;
            }
            // Leaders count as MText for the prompt-based fallback further down.
            bool mtext = entity.IsMText || entity.Kind == EntityKind.Leader;
            // The host editor handles dimensions, leaders, and text that is either MText or has no
            // TextKind.
            if (c.Editor.TextHost is { } editor &&
                (entity.Kind is EntityKind.Dimension or EntityKind.Leader ||
                 (entity.Kind == EntityKind.Text && (entity.IsMText || entity.TextKind is null))))
            {
                // A null result from the editor means the edit was cancelled and the entity is
                // left as it is.
                if (editor.EditText56(CadTextEditRequest56.For(c.Document, entity)) is { } edited56)
                {
                    var (text56, columns56) = edited56;
                    // For a dimension, "<>" is stored as empty text, the same form used for the
                    // prompt path below.
                    if (entity.Kind == EntityKind.Dimension && text56.Trim() == "<>")
                        text56 = "";
                    c.Modify(entity, x =>
                    {
                        // Single-line text is promoted to MText only when the edited contents
                        // contain MText formatting codes or braces.
                        if (!x.IsMText && x.Kind == EntityKind.Text && x.TextKind is null &&
                            System.Text.RegularExpressions.Regex.IsMatch(text56, @"\\[fFHCcLOKQWTApS]|[{}]"))
                        {
                            // The anchor is moved to the box corner at the left edge and the top
                            // (Item3 horizontally, Item6 vertically), rotated into place. This
                            // matches the left and top alignment values set below, so the promoted text
                            // keeps its position on the page.
                            var sourceBox = CadTextLayout.Box(x, true);
                            var anchor = sourceBox.Item1 + CadTextLayout.Rotate(new(sourceBox.Item3, sourceBox.Item6, 0), sourceBox.Item2);
                            x.IsMText = true;
                            x.Points = [anchor];
                            x.Center = anchor;
                            x.Rotation = sourceBox.Item2;
                            x.TextHAlign = 0;
                            x.TextVAlign = 3;
                            x.TextWidth = 0;
                            x.TextMirror = 0;
                        }
                        x.Text = text56;
                        if (x.IsMText)
                        {
                            // Column settings are kept only when their Type is positive. A
                            // positive column Width also replaces TextWidth.
                            x.MTextColumns = columns56 is { Type: > 0 } ? columns56 : null;
                            if (columns56 is { Width: > 0 })
                                x.TextWidth = columns56.Width;
                        }
                        // FieldCode holds the raw text whenever it contains fields, and Text holds
                        // the evaluated display string. Without fields, FieldCode is cleared.
                        x.FieldCode = CadFields.HasFields(text56) ? text56 : null;
                        if (x.FieldCode is not null) x.Text = CadFields.Evaluate(c.Editor, text56);
                        return true;
                    });
                }
                continue;
            }
            else if (entity.IsMText && c.Editor.TextHost is { } native)
            {
                // This branch only sees MText whose Kind is not Text, Dimension or Leader, because
                // those were taken by the branch above.
                if (native.EditMTextObject(entity.Text, entity.Height, entity.TextStyle ?? "Standard", entity.MTextColumns, entity.TextWidth) is { } result)
                {
                    var (contents, columns) = result;
                    c.Modify(entity, x =>
                    {
                        x.Text = contents;
                        x.MTextColumns = columns is { Type: > 0 } ? columns : null;
                        if (columns is { Width: > 0 }) x.TextWidth = columns.Width;
                        x.FieldCode = CadFields.HasFields(contents) ? contents : null;
                        if (x.FieldCode is not null) x.Text = CadFields.Evaluate(c.Editor, contents);
                        return true;
                    });
                }
                continue;
            }
            string? replacement;
            if (mtext && c.Editor.TextHost is { } host) replacement = host.EditMText(entity.Text, entity.Height, entity.TextStyle ?? "Standard");
            else
            {
                // The default shown is "<>" for a dimension with empty text, and MText shown as
                // plain text with line breaks written as \P.
                string prompt = entity.Kind == EntityKind.Dimension
                    ? entity.Text.Length == 0 ? "<>" : entity.Text
                    : mtext ? CadTextCodes.PlainMText(entity.Text).Replace("\n", @"\P") : entity.Text;
                var result = await c.GetString($"Enter new text <{prompt}>", prompt);
                replacement = result.Ok ? result.Text : null;
                // The answer is split on \P or real newlines, each line is MText-encoded, and the
                // lines are joined again with \P. For example, "A\PB" becomes the lines "A" and
                // "B".
                if (replacement is not null && mtext)
                    replacement = string.Join(@"\P", replacement.Replace(@"\P", "\n").Split('\n').Select(CadTextCodes.EncodeMText));
            }
            // Accepting "<>" on a dimension stores empty text.
            if (entity.Kind == EntityKind.Dimension && replacement == "<>") replacement = "";
            if (replacement is not null)
                c.Modify(entity, x => {
                    x.Text = replacement;
                    x.FieldCode = CadFields.HasFields(replacement) ? replacement : null;
                    if (x.FieldCode is not null) x.Text = CadFields.Evaluate(c.Editor, replacement);
                    return true;
                });
        }
    }

    /// <summary>
    /// Chooses x from the box's left edge, right edge or centre, and y from its top, middle, bottom
    /// or a default. The local point is then rotated and offset into world space. For example, with
    /// left 0, right 10, bottom -2 and top 3, "MC" gives the local point (5, 0.5).
    /// </summary>
    private static CadPoint JustificationPoint(CadEntity text, string option)
    {
        var box = CadTextLayout.Box(text, true);
        var x = option switch
        {
            "Left" or "TL" or "ML" or "BL" or "Align" or "Fit" => box.Item3,
            "TR" or "MR" or "BR" or "Right" => box.Item5,
            _ => (box.Item3 + box.Item5) / 2
        };
        var y = option switch
        {
            "TL" or "TC" or "TR" => box.Item6,
            "ML" or "MC" or "MR" or "Middle" => (box.Item4 + box.Item6) / 2,
            "BL" or "BC" or "BR" => box.Item4,
            _ => text.IsMText ? box.Item4 : 0
        };
        return box.Item1 + CadTextLayout.Rotate(new(x, y, 0), box.Item2);
    }

    private static async Task ScaleText(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects", static entity => entity.Kind == EntityKind.Text && entity.TextKind is null);
        var justify = await c.GetKeyword("Enter a base point option for scaling", string.Join(" ", JustifyOptions), "Existing");
        // Any answer that is not a keyword falls back to scaling about each text's existing
        // anchor.
        var option = justify.Status == CadInputStatus.Keyword ? justify.Text : "Existing";
        var option_result = await c.GetDistance("Specify new model height or", null, objects[0].Height,
            "Paper_height Match_object Scale_factor");
        // A typed distance becomes the new height directly. The keyword branches below replace
        // this value.
        double? newHeight = option_result.Ok ? option_result.Number : null;
        double? factor = null;
        if (option_result.IsKeyword("Paper height"))
        {
            var paper = await c.GetDistance("Specify new paper height", null, objects[0].Height);
            if (!paper.Ok) return;
            var view = FirstViewport(c);
            // The paper height is divided by the viewport scale when a viewport is found. For
            // example, 2.5 at scale 0.5 gives a model height of 5.
            newHeight = view is null ? paper.Number : paper.Number / view.Scale;
        }
        else if (option_result.IsKeyword("Match object"))
        {
            var source = await c.GetEntity("Select a text object with the desired height", static entity => entity.Kind == EntityKind.Text, "", false, true);
            if (!source.Ok) return;
            newHeight = source.Entity!.Height;
        }
        else if (option_result.IsKeyword("Scale factor"))
        {
            var value = await c.GetReal("Specify scale factor or [Reference]", 2);
            if (!value.Ok) return;
            factor = value.Number;
        }
        // If no height or factor was obtained, nothing is changed.
        if (newHeight is null && factor is null) return;
        var changed = c.Modify(objects, e =>
        {
            // A factor applies to every object as given. Otherwise each object gets its own ratio,
            // for example a new height of 5 over a current height of 2.5 gives 2.
            double scale = factor ?? newHeight!.Value / e.Height;
            // A zero current height yields an infinite ratio. Non-finite or non-positive scales
            // skip the object and do not count as changed.
            if (!double.IsFinite(scale) || scale <= 0) return false;
            // "Existing" scales about the current anchor. Any other keyword scales about that
            // justification point on the text box.
            var anchor = option == "Existing" ? CadTextLayout.Anchor(e) : JustificationPoint(e, option);
            Geometry.Scale(e, anchor, scale);
            return true;
        });
        c.Message($"{changed} object(s) changed.");
    }

    private static async Task JustifyText(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects", static entity => entity.Kind == EntityKind.Text && entity.TextKind is null);
        var option = await c.GetKeyword("Enter a justification option", "Left Align Fit Center Middle Right TL TC TR ML MC MR BL BC BR", "Left");
        // Anything other than a keyword ends the command without changes.
        if (option.Status != CadInputStatus.Keyword) return;
        var choice = option.Text;
        int changed = c.Modify(objects, e =>
        {
            var box = CadTextLayout.Box(e, true);
            // Both anchors are computed before the alignment fields change, because
            // JustificationPoint and Anchor read the current state.
            var oldAnchor = CadTextLayout.Anchor(e);
            var newAnchor = JustificationPoint(e, choice);
            // Every justified object becomes MText.
            e.IsMText = true;
            e.TextHAlign = choice switch
            {
                "Left" or "TL" or "ML" or "BL" or "Align" or "Fit" => 0,
                "Center" or "TC" or "MC" or "BC" => 1,
                "Right" or "TR" or "MR" or "BR" => 2,
                "Middle" => 1,
                _ => e.TextHAlign
            };
            // The vertical codes are 3 for top, 2 for middle and 1 for bottom. Left, Align, Fit,
            // Center and Right fall to 0.
            e.TextVAlign = choice switch { "TL" or "TC" or "TR" => 3, "ML" or "MC" or "MR" or "Middle" => 2, "BL" or "BC" or "BR" => 1, _ => 0 };
            if (choice is "Align" or "Fit")
            {
                // Align and Fit fix the wrap width to the current box width, with a floor of
                // 0.0001.
                double width = Math.Max(0.0001, box.Item5 - box.Item3);
                e.TextWidth = width;
            }
            // The new insertion point is newAnchor shifted by how far Anchor(e) moved once the
            // alignment fields were changed.
            e.Points = [CadTextLayout.Rotate(CadTextLayout.Rotate(CadTextLayout.Anchor(e) - oldAnchor, -box.Item2), box.Item2) + newAnchor];
            e.Center = e.Points[0]; return true;
        });
        c.Message($"{changed} object(s) justified.");
    }

    private static async Task TextAlign(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select text objects to align", static entity => entity.Kind == EntityKind.Text && entity.TextKind is null);
        var reference = await c.GetEntity("Select text to align to or", entity => entity.Kind == EntityKind.Text, options: "Options Points");
        if (!reference.Ok) return;
        // The reference text's anchor and the second point define the line that the other texts
        // are moved onto.
        var anchor = CadTextLayout.Anchor(reference.Entity!);
        var second = await c.GetPoint("Pick second point", anchor);
        if (!second.Ok) return;
        var orientation = Unit(second.Point - anchor);
        // The reference object itself is excluded, so it never moves.
        int changed = c.Modify(objects.Where(e => e.Id != reference.Entity!.Id), e =>
        {
            var position = CadTextLayout.Anchor(e);
            // Each anchor is projected onto the line. With anchor (0,0), direction (1,0) and a
            // text at (3,4), the text moves by (0,-4) to (3,0).
            var projected = anchor + orientation * Dot(position - anchor, orientation);
            Geometry.Translate(e, projected - position);
            // Both alignment codes are copied from the reference text.
            e.TextHAlign = reference.Entity!.TextHAlign;
            e.TextVAlign = reference.Entity.TextVAlign;
            return true;
        });
        c.Message($"{changed} text object(s) aligned.");
    }

    private static async Task ChangeCase(CadCommandContext c)
    {
        // Dimensions with empty text are left out of the selection.
        var objects = await c.SelectRequired("Select text-based objects", static entity => entity.Kind is EntityKind.Text or EntityKind.Leader ||
            (entity.Kind == EntityKind.Dimension && entity.Text.Length > 0));
        var opt = await c.GetKeyword("Select case", "Sentence lower UPPER Title tOGGLE", "Sentence");
        if (opt.Status != CadInputStatus.Keyword) return;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        Func<string, string> change = opt.Text switch
        {
            "lower" => s => s.ToLower(culture),
            "UPPER" => s => s.ToUpper(culture),
            "Title" => s => culture.TextInfo.ToTitleCase(s.ToLower(culture)),
            "tOGGLE" => s => new(s.Select(ch => char.IsUpper(ch) ? char.ToLower(ch, culture) : char.ToUpper(ch, culture)).ToArray()),
            _ => s => s.Length == 0 ? s : char.ToUpper(s[0], culture) + s[1..].ToLower(culture)
        };
        // The flag is true for MText and leaders.
        int changed = c.Modify(objects, entity => { entity.Text = MapMTextCharacters(entity.Text, entity.IsMText || entity.Kind == EntityKind.Leader, change); return true; });
        c.Message($"{changed} object(s) changed.");
    }

    private static async Task TextToMText(CadCommandContext c)
    {
        bool combine = true;
        IReadOnlyList<CadEntity> selected;
        // An empty selection opens the combine setting. Answering None ends the command, and any
        // other answer prompts for objects again.
        while (true)
        {
            var result = await c.GetSelection("Select objects or [SEttings]",
                static entity => entity is { Kind: EntityKind.Text, IsMText: false, TextKind: null, IsAttributeDefinition: false },
                includeNested: true, options: "");
            selected = result.Objects;
            if (selected.Count > 0) break;
            var setting = await c.GetKeyword("Combine text into a single MText object", "Yes No", combine ? "Yes" : "No", true);
            if (setting.None) return;
            combine = setting.IsKeyword("Yes");
        }
        // Texts are ordered top to bottom, then left to right, which gives the line order of the
        // combined MText.
        var source = selected.OrderByDescending(e => CadTextLayout.Anchor(e).Y).ThenBy(e => CadTextLayout.Anchor(e).X).ToList();
        // When combining, all texts form one group. Otherwise each text becomes its own group.
        var groups = !combine ? source.Select(e => new List<CadEntity> { e }).ToList() : [source];
        var produced = new List<CadEntity>();
        foreach (var group in groups)
        {
            var first = group[0];
            // Vertex 3 of the first text's box becomes the insertion point, paired with horizontal
            // 0 and vertical 3 alignment below.
            var anchor = Geometry.Vertices(first, MostNestedLevels133)[3];
            // When combining, the widest source box sets the wrap width. Separate conversions use
            // width 0.
            double maxWidth = group.Max(e => { var box = CadTextLayout.Box(e, true); return box.Item5 - box.Item3; });
            produced.Add(new() {
                Kind = EntityKind.Text, IsMText = true,
                Text = string.Join(@"\P", group.Select(e => CadTextCodes.EncodeMText(e.Text))),
                Height = first.Height, Rotation = first.Rotation, TextWidth = combine ? maxWidth : 0,
                TextHAlign = 0, TextVAlign = 3, Points = [anchor],
                Layer = first.Layer, Color = first.Color, TextStyle = first.TextStyle
            });
        }
        // The originals are removed only if at least one new MText object was added.
        if (c.AddRange(produced, false) > 0) c.Remove(selected);
        c.Message($"{selected.Count} text object(s) converted to {produced.Count} MText object(s).");
    }

    private static async Task TextOrient(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select TEXT, MTEXT, ATTRIB, ATTDEF or BLOCK objects",
            static entity => entity.Kind == EntityKind.Text && entity.TextKind is null);
        var angle = await c.GetAngle("New absolute rotation <Most Readable>", optional: true);
        int changed = c.Modify(objects, entity =>
        {
            // Without an angle, each text is turned to the rotation that Readable derives from its
            // current rotation.
            double target = angle.Ok ? angle.Number : CadAnnotationGraphics.Readable(entity.Rotation);
            // Rotations within 1e-12 are skipped and do not count as changed.
            if (Math.Abs(target - entity.Rotation) < 0.000000000001) return false;
            var box = Geometry.Vertices(entity, MostNestedLevels133);
            // The pivot is the midpoint of the box diagonal from vertex 0 to vertex 2.
            var pivot = (box[0] + box[2]) * .5;
            Geometry.Rotate(entity, pivot, target - entity.Rotation);
            return true;
        });
        c.Message($"{changed} object(s) rotated.");
    }

    private static async Task TextCount(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects", static e => e.Kind == EntityKind.Text && e.TextKind is null);
        var sort = await c.GetKeyword("Sort selected objects by", "X Y Select-order", "Y");
        var numbers = await c.GetString("Specify starting number and increment (Start,increment) <1,1>", "1,1");
        var placement = await c.GetKeyword("Placement of numbers in text", "Overwrite Prefix Suffix Find&replace..", "Prefix");
        string find = "";
        if (placement.IsKeyword("Find&replace..")) { var f = await c.GetString("Enter search string", null); find = f.Ok ? f.Text : ""; }
        // The input is read as "start,step", so "10,5" numbers the texts 10, 15, 20. Parts that
        // are missing or fail to parse default to 1, and the invariant culture means the decimal
        // separator is a dot.
        var parts = (numbers.Ok ? numbers.Text : "1,1").Split(',');
        double start = parts.Length > 0 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sv) ? sv : 1;
        double step = parts.Length > 1 && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var iv) ? iv : 1;
        // The default Y ordering runs top to bottom, and X runs left to right. Select-order keeps
        // the selection as given.
        var ordered = sort.IsKeyword("X") ? objects.OrderBy(static e => CadTextLayout.Anchor(e).X).ToList()
            : sort.IsKeyword("Select-order") ? objects.ToList()
            : objects.OrderByDescending(static e => CadTextLayout.Anchor(e).Y).ToList();
        // Numbers are keyed by entity Id for lookup inside Modify. ToDictionary throws if the same
        // Id appears twice.
        var order = ordered.Select((e, i) => (e.Id, (start + step * i).ToString(System.Globalization.CultureInfo.InvariantCulture))).ToDictionary(x => x.Id, x => x.Item2);
        int changed = c.Modify(ordered, e =>
        {
            string number = order[e.Id];
            // With number "3" and text "A", Prefix gives "3 A" and Suffix gives "A 3".
            // Find&replace with an empty search string falls through to Prefix.
            e.Text = placement.IsKeyword("Overwrite") ? number
                : placement.IsKeyword("Suffix") ? e.Text + " " + number
                : placement.IsKeyword("Find&replace..") && find.Length > 0 ? e.Text.Replace(find, number)
                : number + " " + e.Text;
            return true;
        });
        c.Message($"{changed} text object(s) numbered.");
    }

    private static async Task TextCircle(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects", static e => e.Kind == EntityKind.Text && e.TextKind is null);
        var offset = await c.GetReal("Enter distance offset factor", 0.35, optional: true);
        // A cancelled offset prompt ends the command before anything is created.
        if (!offset.Ok) return;
        var shape = await c.GetKeyword("Enclose text with", "Circles Slots Rectangles", "Circles");
        var size_mode = await c.GetKeyword("Create", "Variable Constant", "Variable");
        var bounds = objects.Select(e => (e, v: Geometry.Vertices(e, MostNestedLevels133))).ToList();
        // The largest half-diagonal in the selection becomes the shared radius for Constant
        // circles.
        double fixedSize = bounds.Max(b => Geometry.Distance(b.v[0], b.v[2]) / 2);
        var produced = new List<CadEntity>();
        foreach (var (entity, box) in bounds)
        {
            // The gap scales with text height. For example, 0.35 × 2.5 gives 0.875.
            double gap = offset.Number * Math.Abs(entity.Height);
            var center = (box[0] + box[2]) * .5;
            if (shape.IsKeyword("Circles"))
                produced.Add(new() { Kind = EntityKind.Circle, Center = center, Radius = (size_mode.IsKeyword("Constant") ? fixedSize : Geometry.Distance(box[0], box[2]) / 2) + gap });
            else
            {
                // u runs along the text direction and v is perpendicular to it, so the rectangle
                // follows the text's rotation.
                var u = CadTextLayout.Unit(entity.Rotation);
                var v = CadTextLayout.Unit(entity.Rotation + Math.PI / 2);
                // Rectangles and slots always take their own box size; the Constant option affects
                // circles only.
                double xLength = Geometry.Distance(box[0], box[1]) / 2 + gap, yLength = Geometry.Distance(box[1], box[2]) / 2 + gap;
                var points = new List<CadPoint> { center - u * xLength - v * yLength, center + u * xLength - v * yLength, center + u * xLength + v * yLength, center - u * xLength + v * yLength };
                var shape_entity = new CadEntity { Kind = EntityKind.Polyline, Closed = true, Points = points };
                // A bulge of 1 turns segments 1→2 and 3→0 into half-circles, which rounds the two
                // short ends.
                if (shape.IsKeyword("Slots")) shape_entity.Bulges = [0, 1, 0, 1];
                produced.Add(shape_entity);
            }
        }
        c.AddRange(produced, true);
        c.Message($"{produced.Count} object(s) created.");
    }

    private static async Task ArcText(CadCommandContext c)
    {
        var selected = await c.GetEntity("Select an Arc or an ArcAlignedText", static entity => entity.Kind == EntityKind.Arc || entity.TextKind == "ARCTEXT");
        if (!selected.Ok) return;
        var source = selected.Entity!;
        // An existing ARCTEXT offers its current text as the default. Picking an arc offers none.
        var text = await c.GetString("Enter text", source.TextKind == "ARCTEXT" ? source.Text : null);
        // Empty or cancelled text ends the command.
        if (!text.Ok || text.Text.Length == 0) return;
        // The default height is the existing ARCTEXT height, or the TEXTSIZE variable when an arc
        // was picked.
        var height = await c.GetDistance("Specify text height", null, source.TextKind == "ARCTEXT" ? source.Height : c.Variables.GetReal("TEXTSIZE"));
        if (!height.Ok) return;
        if (source.TextKind == "ARCTEXT")
            c.Modify(source, e => { e.Text = text.Text; e.Height = height.Number; return true; });
        else
        {
            // The new text sits a quarter of its height outside the arc. For example, radius 10
            // and height 2 give radius 10.5.
            var arcText = new CadEntity
            {
                Kind = EntityKind.Text, TextKind = "ARCTEXT", Text = text.Text, Height = height.Number,
                Center = source.Center, Radius = Math.Abs(source.Radius) + height.Number * .25,
                StartAngle = source.StartAngle, EndAngle = source.EndAngle,
                Points = [source.Center + CadTextLayout.Unit(source.StartAngle + CadCurves.ArcSweep(source) / 2) * Math.Abs(source.Radius)],
                Associations = [source.Id]
            };
            c.Add(arcText, true);
        }
    }
}
