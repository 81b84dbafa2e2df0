/*
 * Registers the dynamic-block authoring commands and the drawing export and import commands on a
 * CadCommandRegistry, plus the small helpers they share. The authoring commands mostly begin by
 * taking the dynamic block from Authoring and stop when it yields nothing. They then prompt
 * through CadCommandContext and change that block's Parameters, Actions, States,
 * ConstructionAttributes, LookupRules and tables in place, often calling RefreshBlock afterwards.
 * Some commands run others by name: BACTIONSET and BLOOKUPTABLE reach BTABLE through
 * EditLookupTable, and BATTORDER runs BULIST. The export commands share AskFile, DefaultName,
 * EnsureExtension and ExportObjects, and either hand the work to the editor's export host when one
 * exists or write the bytes themselves with File.WriteAllBytes.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Lets the user choose one of the block's parameters, optionally narrowed by filter. A picked
    /// point, or typed text that parses as a point, returns the candidate nearest by
    /// ParameterDistance. A typed name returns the candidate of that name, ignoring case. "?" lists
    /// the candidates and asks again. The result is null when nothing qualifies, when the prompt is
    /// cancelled, or when an empty text reply comes with more than one candidate.
    /// </summary>
    private static async Task<CadBlockParameter?> PickParameter(CadCommandContext c, CadDynamicBlock dynamic,
        string prompt = "Select parameter", Func<CadBlockParameter, bool>? filter = null)
    {
        // A null filter makes the null-coalescing fall back to true, so every parameter of the
        // block is a candidate.
        var candidates = dynamic.Parameters.Where(p => filter?.Invoke(p) ?? true).ToList();
        if (candidates.Count == 0)
        {
            c.Message("The block has no suitable parameter; add one with BPARAMETER.");
            return null;
        }

        // Only the "?" listing and an unknown name come back round this loop; every other reply
        // returns from the method.
        while (true)
        {
            // single is true only with exactly one candidate, so the prompt is told when there is
            // nothing to choose between.
            var input = await c.GetPointOrText(prompt, "", single: candidates.Count == 1);
            // An empty reply takes the first candidate, which is the only one whenever single was
            // set.
            if (input.None)
                return candidates[0];
            if (input.Ok)
                return candidates.MinBy(p => ParameterDistance(p, input.Point));
            // Any status other than a point or keyword text, such as a cancel, ends the pick with
            // null and no message.
            if (input.Status != CadInputStatus.Keyword)
                return null;
            var typed = input.Text.Trim();
            if (typed.Length == 0)
                return candidates.Count == 1 ? candidates[0] : null;
            if (typed == "?")
            {
                foreach (var p in candidates)
                    c.Message($"  {p.Name,-20}{p.Type}");
                continue;
            }
            // A name match wins over coordinate parsing, so a parameter whose name also reads as a
            // point is chosen by name.
            var named = candidates.FirstOrDefault(p => p.Name.Equals(typed, StringComparison.OrdinalIgnoreCase));
            if (named != null)
                return named;
            // Text that CadInput.TryPoint reads as a point, with the editor's last point as its
            // reference, is handled exactly like a picked point.
            if (CadInput.TryPoint(typed, c.Editor.LastPoint, out var at))
                return candidates.MinBy(p => ParameterDistance(p, at));
            c.Message($"No parameter \"{typed}\".");
        }
    }

    /// <summary>
    /// Builds the closed rubber-band rectangle on the "*PREVIEW" layer with first and cursor as
    /// opposite corners. The two derived corners get Z 0. Example: first (0,0) and cursor (4,3)
    /// give the vertices (0,0), (4,0), (4,3), (0,3).
    /// </summary>
    private static CadEntity StretchFrame79(CadPoint first, CadPoint cursor) =>
        new()
        {
            Kind = EntityKind.Polyline,
            Closed = true,
            Layer = "*PREVIEW",
            Points = [first, new(cursor.X, first.Y, 0), cursor, new(first.X, cursor.Y, 0)],
        };

    /// <summary>
    /// Scores how close a point lies to a parameter for picking. The score starts with the nearer
    /// 3D distance to Base or End. When Length is nonzero, it also takes the distance to the
    /// segment Base–End, and for Linear or Polar parameters with an offset, the distance to that
    /// segment shifted by Offset along its left-hand normal. Example: Base (0,0), End (10,0),
    /// Length 10, Offset 2 put the shifted segment at y = 2, so (5,2.5) scores 0.5 instead of 2.5.
    /// </summary>
    private static double ParameterDistance(CadBlockParameter p, CadPoint at)
    {
        var distance = Math.Min((p.Base - at).Length3D, (p.End - at).Length3D);
        // The 1e-12 guard keeps the normal's division by Length finite. A zero-length parameter is
        // scored only by its two end points.
        if (p.Length > 1e-12)
        {
            // Dividing (-dy, dx) by Length gives the unit direction turned 90 degrees
            // counterclockwise. This is the same normal that TransformPoint uses, so picks and
            // stored points agree on where the offset line lies.
            var normal = new CadPoint(-(p.End.Y - p.Base.Y) / p.Length, (p.End.X - p.Base.X) / p.Length);
            distance = Math.Min(distance, Geometry.SegmentDistance(at, p.Base, p.End));
            // The pattern binds "Linear" or "Polar" together before &&, so the offset line counts
            // only for those two types and only when Offset is nonzero.
            if (p.Type is "Linear" or "Polar" && p.Offset != 0)
                distance = Math.Min(distance,
                    Geometry.SegmentDistance(at, p.Base + normal * p.Offset, p.End + normal * p.Offset));
        }
        return distance;
    }

    /// <summary>Ask which point of the parameter a later pick attaches to.</summary>
    private static async Task<string> PickParameterEnd(CadCommandContext c, CadBlockParameter p)
    {
        var anchor = await c.GetPoint("Specify parameter point to associate with action or enter",
            keywords: "sTart Second");
        // A picked point chooses whichever of Base and End lies nearer in 3D. An exact tie goes to
        // End because the comparison is strict.
        if (anchor.Ok)
            return (p.Base - anchor.Point).Length3D < (p.End - anchor.Point).Length3D ? "Base" : "End";
        // Without a point, only the sTart keyword yields "Base". Second, a cancel or an empty
        // reply all yield "End".
        return anchor.IsKeyword("sTart") ? "Base" : "End";
    }

    /// <summary>Ask for the parameter's value set.</summary>
    private static async Task<bool> AskValueSet(CadCommandContext c, CadBlockParameter p)
    {
        // The default is None, and any reply that is neither List nor Increment, a cancel
        // included, ends in the final else. That still returns true.
        var input = await c.GetKeyword("Enter value set type", "None List Increment", "None", false);
        if (input.IsKeyword("List"))
        {
            var text = await c.GetString("Enter list of values (separated by commas)", null, allowEmpty: true);
            // The reply is split on commas, with entries trimmed and empties dropped. Each entry
            // is parsed with the invariant culture, so '.' is the decimal mark. Unparsable entries
            // become NaN and are removed by IsFinite together with infinities, and the rest is
            // sorted ascending with duplicates kept. Example: "3, 1.5, x,,2" becomes [1.5, 2, 3].
            p.Values = text.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    ? x : double.NaN)
                .Where(double.IsFinite)
                .Order()
                .ToList();
            // An empty result falls back to None, so a List value set here always has at least one
            // value.
            p.ValueSet = p.Values.Count > 0 ? "List" : "None";
        }
        else if (input.IsKeyword("Increment"))
        {
            var step = await c.GetDistance("Enter value increment", defaultValue: 1);
            // Only an unanswered increment makes the method return false. Callers take false as
            // the signal to end their command.
            if (!step.Ok)
                return false;
            // An unanswered minimum or maximum is stored as 0 by the assignments below.
            var min = await c.GetDistance("Enter minimum value", allowZero: true, defaultValue: 0);
            var max = await c.GetDistance("Enter maximum value", allowZero: true, defaultValue: 0);
            // The value set is marked Increment only after the step was answered, so a cancelled
            // step leaves the parameter's earlier value set untouched.
            p.ValueSet = "Increment";
            p.Increment = step.Number;
            p.Minimum = min.Ok ? min.Number : 0;
            p.Maximum = max.Ok ? max.Number : 0;
        }
        else
        {
            p.ValueSet = "None";
        }
        return true;
    }

    /// <summary>
    /// Adds the block-authoring commands. Commands that edit the block mutate the object Authoring
    /// returns, so changes land directly on the block being authored.
    /// </summary>
    private static void RegisterDynamicBlocks(CadCommandRegistry r)
    {
        r.Add("BPARAMETER", async c =>
        {
            // The property pattern binds the block and exits quietly when Authoring yields null.
            if (Authoring(c) is not { } dynamic)
                return;
            var type = await c.GetKeyword("Enter parameter type",
                "Point Linear Polar XY Rotation Flip Alignment Visibility Lookup BasePoint Distance User",
                "Linear");
            if (type.None)
                return;
            // Parameters are named after their type on creation (upper-cased), so this name check,
            // which ignores case, limits each type to one; a renamed parameter no longer blocks a
            // second of its type.
            if (dynamic.Parameter(type.Text) is not null)
            {
                c.Message($"A {type.Text} parameter already exists; only one of that type is supported.");
                return;
            }
            // The new parameter joins the block before any geometry is asked. A command that ends
            // at a later prompt therefore leaves it in the block with whatever was filled in so
            // far.
            var parameter = new CadBlockParameter { Type = type.Text, Name = type.Text.ToUpperInvariant() };
            dynamic.Parameters.Add(parameter);
            c.Message($"{type.Text} parameter created.");

            // Each pass asks for the geometry that type.Text calls for and writes it into
            // parameter, then asks for the value set and for the next type. An unanswered required
            // point or distance, or no reply to the closing type prompt, ends the command.
            while (true)
            {
                switch (type.Text)
                {
                    case "Point" or "BasePoint":
                    {
                        var place = await c.GetPoint("Specify parameter location");
                        if (!place.Ok)
                            return;
                        parameter.Base = place.Point;
                        if (type.Text == "Point")
                        {
                            // The suggested label is "Value" while the name is empty, otherwise
                            // the current name. The two strings are the prompt's keywords and its
                            // default.
                            var name = await c.GetDimensionValueText("Specify label or enter", "Distance X Y",
                                parameter.Name == "" ? "Value" : parameter.Name, parameter.Base);
                            // Spaces and double quotes are trimmed before the check, so a reply
                            // that is blank or only quotes keeps the current name.
                            if (name.Ok && name.Text.Trim(' ', '"').Length > 0)
                                parameter.Name = name.Text.Trim(' ', '"');
                        }
                        else
                        {
                            var label = await c.GetString("Enter base point label", parameter.Name, true);
                            if (label.Ok && label.Text.Trim(' ', '"').Length > 0)
                                parameter.Name = label.Text.Trim(' ', '"');
                            var description = await c.GetString("Enter description for parameter", allowEmpty: true);
                            if (description.Ok && description.Text.Trim('"').Length > 0)
                                parameter.Description = description.Text.Trim(' ', '"');
                        }
                        // The null-conditional assignment is skipped when the block has no
                        // parameter named "Base". Otherwise that parameter takes this Point
                        // parameter's name, or "Base" again for a BasePoint.
                        dynamic.Parameter("Base")?.Name = parameter.Type == "Point" ? parameter.Name : "Base";
                        break;
                    }
                    case "Linear" or "Polar":
                    {
                        var start = await c.GetPoint("Specify start point");
                        if (!start.Ok)
                            return;
                        parameter.Base = start.Point;
                        var end = await c.GetPoint("Specify start point", start.Point);
                        if (!end.Ok)
                            return;
                        parameter.End = end.Point;
                        // The angle is read before any label prompt, so the Angle option below
                        // shows the value the parameter had when this pass began.
                        var angle = parameter.Angle;
                        // Linear offers no keywords and Polar offers only Angle. The label prompt
                        // is placed at the parameter's CenterPoint and suggests its current name.
                        var label = await c.GetDimensionValueText(
                            type.Text == "Linear"
                                ? "Specify label location or enter"
                                : "Specify label location, enter Angle",
                            type.Text == "Polar" ? "Angle" : "",
                            parameter.Name, parameter.CenterPoint);
                        if (label.Ok && label.Text.Trim(' ', '"').Length > 0)
                            parameter.Name = label.Text.Trim(' ', '"');
                        if (label.Ok)
                        {
                            // Any answered label prompt is followed by one more point, starting
                            // from the label's point, that sets LabelPoint. An unanswered one
                            // leaves LabelPoint as it was.
                            var labelPoint = await c.GetPoint("", label.Point, "Angle", true);
                            if (labelPoint.Ok)
                                parameter.LabelPoint = labelPoint.Point;
                        }
                        if (type.Text == "Polar")
                        {
                            if (label.IsKeyword("Angle"))
                            {
                                // The new angle is taken only when the reply parses with the
                                // invariant culture. Any other reply keeps the old Angle.
                                var labelAngle = await c.GetString("Enter label angle", $"<{angle}>", true);
                                if (labelAngle.Ok && double.TryParse(labelAngle.Text, NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out var value))
                                    parameter.Angle = value;
                            }
                            // The suggested keyword mirrors the current flag, so an accepted
                            // default changes nothing and no reply leaves it as it is.
                            var chain = await c.GetKeyword("Specify angular chain assignment", "Counterclockwise Next",
                                parameter.IsCounterclockwiseChain ? "Counterclockwise" : "Next");
                            if (!chain.None)
                                parameter.IsCounterclockwiseChain = chain.IsKeyword("Counterclockwise");
                        }
                        break;
                    }
                    case "XY":
                    {
                        var corner = await c.GetPoint("Specify parameter location");
                        if (!corner.Ok)
                            return;
                        parameter.Base = corner.Point;
                        // The X length is stored on this parameter itself.
                        var length = await c.GetDistance("Enter length of parameter on X axis");
                        if (!length.Ok)
                            return;
                        parameter.Length = length.Number;
                        var height = await c.GetDistance("Enter height of parameter on Y axis");
                        if (!height.Ok)
                            return;
                        // The Y height is written to a parameter named "Distance2" when the block
                        // has one, and nowhere else.
                        dynamic.Parameter("Distance2")?.Length = height.Number;
                        c.Message("Grip at start point is now associated with x distance, grip at end point is "
                                  + "associated with y distance. For polar parameters, only the Base property can "
                                  + "be changed to point the polar tracking alignment path.");
                        break;
                    }
                    case "Rotation":
                    {
                        // The name is asked before the location here, unlike the other types. A
                        // blank reply keeps the upper-cased type name.
                        var label = await c.GetString("Enter base point label", "", true);
                        if (label.Ok && label.Text.Trim(' ', '"').Length > 0)
                            parameter.Name = label.Text.Trim(' ', '"');
                        var basePoint = await c.GetPoint("Specify parameter location");
                        if (!basePoint.Ok)
                            return;
                        parameter.Base = basePoint.Point;
                        var radius = await c.GetDistance("Enter rotation radius");
                        if (!radius.Ok)
                            return;
                        // The radius and default angle go to the block's parameters named "Radius"
                        // and "Angle". These must already exist when this branch runs, as the
                        // null-forgiving operator assumes.
                        dynamic.Parameter("Radius")!.Length = radius.Number;
                        var angle = await c.GetAngle("Enter default rotation angle", defaultDegrees: 0);
                        if (!angle.Ok)
                            return;
                        dynamic.Parameter("Angle")!.Angle = angle.Number;
                        c.Message("Grip at base point is associated with rotation handle, grip at x distance from "
                                  + "base point is associated with radius grip.");
                        break;
                    }
                    case "Flip":
                    {
                        var start = await c.GetPoint("Specify start point");
                        if (!start.Ok)
                            return;
                        parameter.Base = start.Point;
                        var end = await c.GetPoint("Specify end point", start.Point);
                        if (!end.Ok)
                            return;
                        parameter.End = end.Point;
                        // The suggested label is "Flip Distance1" while the name is empty. The
                        // label point follows the same two-step pattern as the Linear branch.
                        var label = await c.GetDimensionValueText("Specify label location or enter", "",
                            parameter.Name == "" ? "Flip Distance1" : parameter.Name, parameter.CenterPoint);
                        if (label.Ok && label.Text.Trim(' ', '"').Length > 0)
                            parameter.Name = label.Text.Trim(' ', '"');
                        if (label.Ok)
                        {
                            var labelPoint = await c.GetPoint("", label.Point, null, true);
                            if (labelPoint.Ok)
                                parameter.LabelPoint = labelPoint.Point;
                        }
                        // After a flip is placed, any parameters named "Distance2" and "Distance3"
                        // are hidden. Missing ones are skipped by the null-conditional assignment.
                        dynamic.Parameter("Distance2")?.Visible = false;
                        dynamic.Parameter("Distance3")?.Visible = false;
                        break;
                    }
                    case "Visibility":
                    {
                        var place = await c.GetPoint("Specify location for parameter");
                        if (!place.Ok)
                            return;
                        parameter.Base = place.Point;
                        var name = await c.GetString("Specify custom parameter name", "Visibility", true);
                        // Visibility, Alignment and User parameters keep their custom name in
                        // Label, so Name stays the upper-cased type name.
                        if (name.Ok && name.Text.Trim(' ', '"').Length > 0)
                            parameter.Label = name.Text.Trim(' ', '"');
                        break;
                    }
                    case "Alignment":
                    {
                        var place = await c.GetPoint("Specify location for parameter");
                        if (!place.Ok)
                            return;
                        parameter.Base = place.Point;
                        var name = await c.GetString("Specify custom parameter name", "Alignment", true);
                        if (name.Ok && name.Text.Trim(' ', '"').Length > 0)
                            parameter.Label = name.Text.Trim(' ', '"');
                        break;
                    }
                    case "Lookup":
                    {
                        var r2 = await c.GetPoint("Specify parameter location");
                        if (!r2.Ok)
                            return;
                        parameter.Base = r2.Point;
                        break;
                    }
                    case "Distance":
                    {
                        var start = await c.GetPoint("Specify first endpoint");
                        if (!start.Ok)
                            return;
                        parameter.Base = start.Point;
                        // Unlike the Linear and Flip branches, the second endpoint is asked
                        // without the start point.
                        var end = await c.GetPoint("Specify second endpoint");
                        if (!end.Ok)
                            return;
                        parameter.End = end.Point;
                        var label = await c.GetDimensionValueText("Specify label location or enter", "",
                            parameter.Name == "" ? "Distance" : parameter.Name, parameter.CenterPoint);
                        if (label.Ok && label.Text.Trim(' ', '"').Length > 0)
                            parameter.Name = label.Text.Trim(' ', '"');
                        if (label.Ok)
                        {
                            var labelPoint = await c.GetPoint("", label.Point, null, true);
                            if (labelPoint.Ok)
                                parameter.LabelPoint = labelPoint.Point;
                        }
                        break;
                    }
                    case "User":
                    {
                        var place = await c.GetPoint("Specify location for parameter");
                        if (!place.Ok)
                            return;
                        parameter.Base = place.Point;
                        var name = await c.GetString("Specify custom parameter name", "UserParameter", true);
                        if (name.Ok && name.Text.Trim(' ', '"').Length > 0)
                            parameter.Label = name.Text.Trim(' ', '"');
                        break;
                    }
                }
                // Every type is asked for a value set. A cancelled increment ends the whole
                // command, with the parameter already added.
                if (!await AskValueSet(c, parameter))
                    return;

                // Distance parameters skip the name, action, description and chain prompts. They
                // are announced, the block is refreshed, and the loop restarts with the next type,
                // which defaults to the same type.
                if (type.Text == "Distance")
                {
                    c.Message($"{type.Text} parameter \"{parameter.Name}\" created.");
                    RefreshBlock(c);
                    var again = await c.GetKeyword("Enter parameter type",
                        "Point Linear Polar XY Rotation Flip Alignment Visibility Lookup BasePoint Distance User",
                        type.Text);
                    if (again.None)
                        return;
                    type = again;
                    continue;
                }

                // A blank or quote-only reply keeps the current name.
                var nameInput = await c.GetString("Specify name for parameter", parameter.Name, true);
                if (nameInput.Ok && nameInput.Text.Trim(' ', '"').Length > 0)
                    parameter.Name = nameInput.Text.Trim(' ', '"');
                var start2 = await PickParameterEnd(c, parameter);
                // Actions are matched to this parameter by exact, case-sensitive name. BasePoint
                // parameters never get the warning.
                if (parameter.Type != "BasePoint" && !dynamic.Actions.Any(a => a.Parameter == parameter.Name))
                    c.Message("There are no associated actions for this parameter. "
                              + "Each parameter should have at least one associated action.");
                var label2 = await c.GetString("Enter parameter description", parameter.Description, true);
                if (label2.Ok)
                {
                    var text = label2.Text.Trim();
                    // An empty reply or a bare pair of quotes clears the description; otherwise
                    // the outer quotes are trimmed. Example: "Door width" with quotes is stored as
                    // Door width.
                    parameter.Description = text is "" or "\"\"" ? "" : text.Trim('"');
                }
                // Chain behaviour applies only to Linear, Polar and XY. No reply to the Yes/No
                // question leaves both Chain and the chain direction unchanged.
                if (parameter.Type is "Linear" or "Polar" or "XY")
                {
                    var chainAnswer = await c.GetKeyword("Specify chain behavior", "Yes No", "No");
                    if (!chainAnswer.None)
                    {
                        parameter.Chain = chainAnswer.IsKeyword("Yes");
                        // Any answered direction other than Clockwise, the default included, sets
                        // the counterclockwise flag.
                        var cw = await c.GetKeyword("Specify chain direction", "Clockwise Counterclockwise", "Counterclockwise");
                        if (!cw.None)
                            parameter.IsCounterclockwiseChain = !cw.IsKeyword("Clockwise");
                    }
                }
                c.Message($"{type.Text} parameter \"{parameter.Name}\" created.");
                RefreshBlock(c);
                var next = await c.GetKeyword("Enter parameter type",
                    "Point Linear Polar XY Rotation Flip Alignment Visibility Lookup BasePoint Distance User",
                    type.Text);
                if (next.None)
                    return;
                type = next;
            }
        });
        r.Alias("-BPARAMETER", "BPARAMETER");

        r.Add("BPARAMETERSET", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // The default is Exit, so an empty reply ends the command in the next check without
            // changing the block.
            var pick = await c.GetKeyword("Enter a set option", "Distance 2Points 4Points Angle "
                + "DistanceMultiple 2Points4 4Points4 AngleMulti Incremental MultiPoint Fit Clear Create New Exit", "Exit");
            if (pick.None || pick.IsKeyword("Exit"))
                return;
            // Clear asks first, with No as the default. When confirmed it empties Parameters,
            // States and LookupRules and turns every attribute definition in the document back
            // into plain text.
            if (pick.IsKeyword("Clear"))
            {
                if (await Confirm(c, "Clear this block of all of its constraint, value set, and dependency information? [Yes/No]?"))
                {
                    dynamic.Parameters.Clear();
                    dynamic.States.Clear();
                    dynamic.LookupRules.Clear();
                    foreach (var entity in c.Document.Entities.Where(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition))
                    {
                        entity.IsAttributeDefinition = false;
                    }
                    c.Message("Block reference cleared.");
                }
                return;
            }
            // The relay options are offered only when no script feeds the input. A scripted run
            // goes straight to mapping the first option.
            if (Interactive(c))
            {
                while (true)
                {
                    var relay = await c.GetKeyword("Enter a set option", default, "Insert Point Relay " +
                        "Multichoice Location Constraint Pattern Transfer Clear Create Excel Cancel Done New:");
                    if (relay.None || relay.IsKeyword("Done") || relay.IsKeyword("Cancel"))
                        break;
                    // Options without a case here, and those grouped at the end, leave the block
                    // unchanged and the loop asks again.
                    switch (relay.Text)
                    {
                        case "Insert":
                            if (ActionCommon(c, dynamic) is CadBlockParameter ip)
                            {
                                var at = await c.GetPoint("grip");
                                // The picked point is appended to the Points of the parameter
                                // chosen by ActionCommon. The list is cut to four and every Z is
                                // set to 0. Example: with four points already stored, the new
                                // point is dropped by Take(4).
                                if (at.Ok)
                                    ip.Points = ip.Points.Concat([at.Point]).Take(4).Select(p => p with { Z = 0 }).ToList();
                            }
                            break;
                        case "Point":
                            c.Message("Specify the grip to change.");
                            if (ActionCommon(c, dynamic) is CadBlockParameter pp)
                            {
                                var index = await c.GetKeyword("Enter grip index (1-4)", "1 2 3 4", "1");
                                var spot = await c.GetPoint("Specify point associated with selected grip");
                                // The index must be 1 to 4 and at most one past the current count,
                                // so the list never has gaps. With two points stored, index 3
                                // appends, index 4 is ignored, and index 1 replaces the first
                                // point, always with Z 0.
                                if (!index.None && spot.Ok && int.TryParse(index.Text, out var number)
                                    && number is >= 1 and <= 4 && number <= pp.Points.Count + 1)
                                    pp.Points = number > pp.Points.Count
                                        ? [.. pp.Points, spot.Point with { Z = 0 }]
                                        : pp.Points.Select((p, i) => i == number - 1 ? spot.Point with { Z = 0 } : p).ToList();
                            }
                            break;
                        case "Relay":
                        case "Next":
                            // Relay and Next copy the INSBASE variable into the block's insertion
                            // base point.
                            dynamic.InsertionBasePoint = c.Variables.GetPoint("INSBASE");
                            break;
                        case "Excel":
                            c.Message("Excel is not supported on this platform; use Lookup annotations instead.");
                            break;
                        case "New":
                        case "Location":
                        case "Constraint":
                        case "Pattern":
                        case "Transfer":
                        case "Multichoice":
                            break;
                    }
                }
            }
            // The first option picked decides the value-set kind. Options outside the four groups,
            // such as Fit, Create or New, give None; Clear and Exit never reach this point.
            dynamic.ValueSetKind = pick.Text switch
            {
                "Distance" or "2Points" or "4Points" or "Angle" => CadDynamicValueSetKind.Default,
                "DistanceMultiple" or "2Points4" or "4Points4" or "AngleMulti" => CadDynamicValueSetKind.DefaultX4,
                "MultiPoint" => CadDynamicValueSetKind.NoLabel,
                "Incremental" => CadDynamicValueSetKind.Increment,
                _ => CadDynamicValueSetKind.None,
            };
            c.Message($"Block parameter set created: {pick.Text}.");
        });

        // All three null arguments leave every choice in BuildAction to its own prompts.
        r.Add("BACTION", c => BuildAction(c, null, null, null));
        r.Alias("-BACTION", "BACTION");

        r.Add("BACTIONSET", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            var parameters = dynamic.Parameters;
            // Walks the parameters in order and takes the first action, looked up by parameter
            // name, that still lacks its selection. An action qualifies when its Status is
            // "Selection", or when it is not a Lookup action and has no objects yet.
            var action = parameters.Select(p => dynamic.Action(p.Name)).FirstOrDefault(a =>
                a != null && (a.Status == "Selection" || (a.Type != "Lookup" && a.Objects.Count == 0)));
            // The parameter is the one the pending action names. Without a pending action it is
            // asked for interactively, and a script gets null, which ends the command.
            var parameter = action?.Parameter is { } name
                ? dynamic.Parameter(name)
                : Interactive(c) ? await PickParameter(c, dynamic, "Select parameter") : null;
            if (parameter == null)
                return;
            // A chosen parameter with no pending action means its action was already given
            // objects.
            if (action == null)
            {
                c.Message("The action for this parameter already has a selection set.");
                return;
            }
            c.Message("Click on the associated parameter in the drawing area.");
            var show = await c.GetPoint("Specify parameter to associate with action");
            if (!show.Ok)
                return;
            // The associated parameter is picked from all the others; the filter excludes the
            // first one by reference.
            var related = await PickParameter(c, dynamic, "Select associated parameter", p => p != parameter);
            if (related == null)
                return;
            parameter = related;
            // An action whose Status is not empty offers Revise or New. Revise ends the command
            // and leaves the action as it is.
            if (action.Status != "")
            {
                var revise = await c.GetKeyword("Enter selected point option", "Revise New");
                if (!revise.None && revise.IsKeyword("Revise"))
                    return;
            }
            else
            {
                c.Message("One object is associated with this action.");
            }
            action.Status = "";
            // A cancelled selection or a null entity list ends the command. Status has already
            // been reset to empty at this point.
            var pick = await c.GetSelection();
            if (!pick.Ok || pick.Entities == null)
                return;
            action.Status = "";
            // Scale actions only switch on FactorPath and stop here, without storing the selected
            // objects.
            if (action.Type == "Scale")
            {
                action.FactorPath = true;
                c.Message("Select Scale Factor:");
                return;
            }
            // Stretch actions take their frame from the block's first Linear, Polar or XY
            // parameter.
            if (action.Type == "Stretch"
                && dynamic.Parameters.FirstOrDefault(p => p.Type is "Linear" or "Polar" or "XY") is { } dp)
            {
                // Both endpoints are shifted onto the offset line by TransformPoint, and Box
                // orders the corners. Example: Base (0,0), End (10,0), Length 10, Offset 2 give
                // FrameMin (0,2) and FrameMax (10,2).
                var frame = Box(TransformPoint(dp.Base, dp), TransformPoint(dp.End, dp));
                (action.FrameMin, action.FrameMax) = (new CadPoint(frame.MinX, frame.MinY, 0), new CadPoint(frame.MaxX, frame.MaxY, 0));
                c.Message("Click on the frame to stretch.");
                action.Objects.AddRange(pick.Entities.Select(e => e.Id));
            }
            else if (parameters.Count(p => p.Type != "BasePoint") == 1
                || action.Parameter is { } parameterName && parameterName == parameter.Name
                || !(action.Status is "3pointstretch" or "polarstretch" or "3pointmove" or "polarmove"))
            {
                // This branch runs when the block has exactly one parameter that is not BasePoint,
                // or when the action already names the chosen parameter, or when Status is not one
                // of the four movement kinds. Lookup actions open the lookup table instead of
                // taking objects.
                if (action.Type != "Lookup")
                {
                    foreach (var entity in pick.Entities)
                        action.Objects.Add(entity.Id);
                    // An action left with no objects is dropped from the session through
                    // AbortAction.
                    if (action.Objects.Count == 0)
                        AbortAction(c, action);
                    else
                        c.Message($"{action.Objects.Count} objects are associated with this action.");
                }
                else
                {
                    // EditLookupTable runs BTABLE, and the visibility display is refreshed once it
                    // returns.
                    await EditLookupTable(c);
                    c.Editor.ShowVisibilityState();
                }
            }
            else
            {
                // The other cases ask for a replacement action type until a valid one is given. No
                // reply removes the action and ends the command.
                c.Message("Error: Stretch actions associated with movement parameter");
                while (true)
                {
                    // allowEmpty is false, so an empty reply does not count as an answer here.
                    var typed = await c.GetKeyword("Enter another action type", "Move Stretch", allowEmpty: false);
                    if (typed.None)
                    {
                        AbortAction(c, action);
                        return;
                    }
                    // The typed name must match one of the tools in CadBlockPalette56.ActionTools,
                    // ignoring case, and must differ from the action's current type. A typo or the
                    // same type prompts again.
                    if (!CadBlockPalette56.ActionTools.Any(t => t.Name.Equals(typed.Text, StringComparison.OrdinalIgnoreCase)
                                                      && t.Name != action.Type))
                    {
                        c.Message("Invalid option keyword.");
                        continue;
                    }
                    // The failed action is removed before the chosen command runs, so that command
                    // starts without it.
                    AbortAction(c, action);
                    await c.RunCommand(typed.Text);
                    break;
                }
            }
        });

        r.Add("BACTIONTOOL", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            return;
        });

        r.Add("BASSOC", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            return;
        });
        r.Alias("BASSOCIATE", "BASSOC");

        r.Add("BVSTATE", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // The current state is matched ignoring case, so the suggested default uses the
            // spelling stored in States.
            var current = dynamic.States.FirstOrDefault(s => s.Name.Equals(dynamic.CurrentState, StringComparison.OrdinalIgnoreCase))?.Name;
            // The keywords are the existing state names plus "New". Names that differ only in case
            // are merged into one keyword.
            var known = string.Join(' ', dynamic.States.Select(s => s.Name).Append("New").Distinct(StringComparer.OrdinalIgnoreCase));
            // A name that is no keyword comes back as typed text.
            var choice = await c.Request(new CadInputRequest { Kind = CadInputKind.String, Prompt = "Enter visibility state name",
                Keywords = CadCommandContext.Split(known), Default = current ?? (dynamic.States.Count == 0 ? "New" : null) });
            // An empty reply ends the command. With no states at all, the default is "New".
            if (choice.Text.Length == 0)
                return;
            // Any name not yet among the states, "New" included, leads to a creation prompt. Yes,
            // the default, creates the state under the typed name, other text uses that text as
            // the name, and No or no reply ends the command.
            if (!dynamic.States.Any(s => string.Equals(s.Name, choice.Text, StringComparison.OrdinalIgnoreCase)))
            {
                var create = await c.Request(new CadInputRequest { Kind = CadInputKind.String, Prompt = "Enter new visibility state name",
                    Keywords = CadCommandContext.Split("Plane1 Yes No"), Default = "Yes" });
                if (create.None || create.IsKeyword("No"))
                    return;
                var name = create.IsKeyword("Yes") ? choice.Text : create.Text;
                dynamic.States.Add(new CadVisibilityState { Name = name });
                c.Message($"Visibility state {name} will be created when the block reference grip is clicked.");
            }
            // When the name came from the second prompt, the first reply finds no state. The
            // fallback then takes the last state, which is the one just added. Example: "New"
            // followed by "Closed" adds Closed and makes it current.
            var state = dynamic.States.FirstOrDefault(s =>
                string.Equals(s.Name, choice.Text, StringComparison.OrdinalIgnoreCase)) ?? dynamic.States[^1];
            dynamic.CurrentState = state.Name;
            RefreshBlock(c);
            c.Editor.ShowVisibilityState();
            c.Message($"Current visibility state is {state.Name}.");
        });
        r.Alias("-BVSTATE", "BVSTATE");

        // Both commands share ToggleVisibilitySelection, and the flag says whether the selection
        // is hidden or shown.
        r.Add("BVHIDE", c => ToggleVisibilitySelection(c, true));
        r.Add("BVSHOW", c => ToggleVisibilitySelection(c, false));

        r.Add("BVMODE", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // VisibilityState wraps the editor's DynamicSession and gives null when no session is
            // open.
            var state = VisibilityState(c);
            if (state == null)
                return;
            // The suggested mode is the current BVMODE, read through the wrapper's Mode getter.
            var mode = await c.GetKeyword("Enter visibility mode", "Normal All", noHistory: true,
                defaultValue: state.Mode);
            // Whatever the state count, the stored mode is All exactly when the All keyword was
            // chosen and Normal otherwise. The setter writes BVMODE and redraws.
            if (!mode.None)
                state.Mode = state.States.Count > 0 && mode.IsKeyword("All") == false ? "Normal"
                    : mode.IsKeyword("All") ? "All" : "Normal";
        });

        r.Add("BCONSTRUCTION", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;

            // Finds the object new constraints attach to. This is the block's recorded base object
            // while it is still in the document. Otherwise the HiddenParts entities are added to
            // the document, and the first attribute definition, or else the first entity, is used.
            // The result is null only for an empty document.
            CadEntity? BaseObject()
            {
                if (dynamic.BaseObjectId is { } id)
                {
                    var known = c.Document.Entities.FirstOrDefault(e => e.Id == id);
                    if (known != null)
                        return known;
                }
                foreach (var entity in dynamic.HiddenParts)
                    c.Add(entity);
                return c.Document.Entities.FirstOrDefault(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition)
                       ?? c.Document.Entities.FirstOrDefault();
            }
            var baseObject = BaseObject();
            if (baseObject == null)
            {
                c.Message("The block definition has no objects to attach the constraint to.");
                return;
            }

            // The default mode is Create. Clear asks first, with No as the default, and when
            // confirmed deletes every constraint record of the block.
            var mode = await c.GetKeyword("Enter constraint mode", "Add Clear Create New", "Create");
            if (mode.None)
                return;
            if (mode.IsKeyword("Clear"))
            {
                if (await Confirm(c, "Delete all block constraints in this block? [Yes/No]?"))
                {
                    dynamic.ConstructionAttributes.Clear();
                    c.Message("Block constraint definitions have been deleted.");
                }
                return;
            }

            CadBlockConstraintRecord? record = null;
            if (mode.IsKeyword("Add"))
            {
                // The keyword list names the records not yet marked associative, each as
                // "Value:Attribute". Entries of three characters or fewer are dropped, and
                // "Cancel" is offered when nothing is left.
                var which = await c.GetKeyword("Select constraint to edit", dynamic.ConstructionAttributes
                    .Where(r => r.IsAssociative == null)
                    .Select(r => $"{r.Value}:{r.Attribute}").Where(t => t.Length > 3).DefaultIfEmpty("Cancel").Aggregate((a, b) => a + " " + b));
                if (which.None || string.Equals(which.Text, "Cancel", StringComparison.OrdinalIgnoreCase))
                    return;
                // The value is the text before the colon, parsed with the invariant culture, and
                // the first record with that Value is taken. Example: the keyword "2:1" selects
                // the first record whose Value is 2.
                var value = double.Parse(which.Text[..which.Text.IndexOf(':')], CultureInfo.InvariantCulture);
                record = dynamic.ConstructionAttributes.FirstOrDefault(r => r.Value == value);
            }
            // The body ends in an unconditional break, so each run handles one constraint type.
            while (true)
            {
                var kind = await c.GetKeyword("Enter constraint type", "Parallel Perpendicular Tangent Equal "
                    + "CoIncident Concentric Collinear Symmetric Horizontal Vertical Fix Angular Distance Radius");
                if (kind.None)
                    break;
                // Horizontal is stored as type 1, Vertical as 2 and every other kind as 0.
                var type = kind.IsKeyword("Horizontal") ? 1 : kind.IsKeyword("Vertical") ? 2 : 0;

                // Counts a fix on one axis. The record for that attribute nearest the base
                // object's first point has its Value raised by one; if there is none, a new record
                // with Value 1 is added there. Example: fixing the horizontal axis twice leaves
                // one record with Value 2. It needs the base object to have at least one point.
                void Axis(int attribute, bool group = false)
                {
                    var which = dynamic.ConstructionAttributes.Where(r => r.Attribute == attribute)
                        .MinBy(r => (r.Point - baseObject.Points[0]).Length3D);
                    if (which == null)
                        dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord
                        { Value = 1, Type = type, Attribute = attribute, Group = group, Point = baseObject.Points[0] });
                    else
                        which.Value += 1;
                }
                // A cancelled object pick throws CadCommandException. The catch below ends the
                // loop without the count message.
                try
                {
                    switch (kind.Text)
                    {
                        case "Parallel" or "Equal" or "CoIncident" or "Concentric" or "Collinear" or "Tangent"
                            or "Perpendicular" or "Symmetric" or "Horizontal" or "Vertical":
                        {
                            var first = await PickObject(c, "Select first object") 
                                ?? throw new CadCommandException("");
                            var second = await PickObject(c, "Select second object") 
                                ?? throw new CadCommandException("");
                            // && binds tighter than || here, giving three independent tests.
                            // Parallel and Equal need a Line or Arc as the first object. The
                            // point-based kinds need both objects to be a Line, Polyline, Circle
                            // or Arc. Horizontal needs two Lines. Vertical, and the second object
                            // of Parallel or Equal, are not tested.
                            if (kind.Text is "Parallel" or "Equal" && first.Kind is not (EntityKind.Line or EntityKind.Arc)
                                || (first.Kind is not (EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc)
                                    || second.Kind is not (EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc))
                                   && kind.Text is "CoIncident" or "Concentric" or "Collinear" or "Tangent" or "Perpendicular" or "Symmetric"
                                || (first.Kind != EntityKind.Line || second.Kind != EntityKind.Line) && kind.Text == "Horizontal")
                            {
                                c.Message("Unsuitable objects, please select another one.");
                                break;
                            }
                            // Point-based kinds store the clicked point with Z 0, and an
                            // unanswered click adds nothing. The other kinds anchor at the base
                            // object's first point, or at the default point when no base object is
                            // found.
                            if (kind.Text is "CoIncident" or "Concentric" or "Collinear" or "Tangent" or "Perpendicular" or "Symmetric")
                            {
                                var start = await c.GetPoint("Click on the associated points");
                                if (start.Ok)
                                    dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord
                                    {
                                        Value = 1, Type = type, Attribute = 1, Object = first.Id,
                                        Object2 = second.Id, Point = TransformPoint(start.Point),
                                    });
                            }
                            else
                                dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = 1, Type = type,
                                    Attribute = 1, Object = first.Id, Object2 = second.Id,
                                    Point = TransformPoint(BaseObject()?.Points[0] ?? default) });
                            break;
                        }
                        case "Fix":
                        {
                            // axis remembers the last axis option. Object fixes both axes until an
                            // axis is chosen, then only that axis.
                            string? axis = null;
                            while (true)
                            {
                                var options = await c.GetKeyword("Select option", "Object HorizontalAxis VerticalAxis Group Cancel");
                                if (options.None || options.IsKeyword("Cancel"))
                                    break;
                                if (options.IsKeyword("Object"))
                                {
                                    var target = await PickObject(c, "Select constrained object");
                                    if (target == null)
                                        break;
                                    if (axis == null || string.Equals(axis, "HorizontalAxis", StringComparison.OrdinalIgnoreCase))
                                        Axis(1);
                                    if (axis == null || string.Equals(axis, "VerticalAxis", StringComparison.OrdinalIgnoreCase))
                                        Axis(2);
                                }
                                else if (options.IsKeyword("HorizontalAxis"))
                                {
                                    axis = options.Text;
                                    Axis(1);
                                }
                                else if (options.IsKeyword("VerticalAxis"))
                                {
                                    axis = options.Text;
                                    Axis(2);
                                }
                                else
                                {
                                    // Group counts both axes with group set on any record it
                                    // creates. An existing record for the axis only has its Value
                                    // raised.
                                    Axis(1, group: true);
                                    Axis(2, group: true);
                                }
                            }
                            break;
                        }
                        case "Angular":
                        {
                            var first = await PickObject(c, "Select first object") 
                                ?? throw new CadCommandException("");
                            var second = await PickObject(c, "Select second object") 
                                ?? throw new CadCommandException("");
                            // Text objects cannot take an angular constraint. The message ends
                            // this type without adding a record.
                            if (first.Kind == EntityKind.Text || second.Kind == EntityKind.Text)
                            {
                                c.Message("Invalid object.");
                                break;
                            }
                            var place = await c.GetPoint("Specify location for angular value");
                            if (!place.Ok)
                                break;
                            // The record's Value is the angle number and its Attribute is 3, and
                            // the location is stored with Z 0.
                            var angle = await c.GetAngle("Specify constraint angle", defaultDegrees: 0);
                            dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = angle.Number,
                                Attribute = 3, Object1 = first.Id, Object2 = second.Id, Point = TransformPoint(place.Point) });
                            c.Message($"{dynamic.ConstructionAttributes.Count(r => r.Attribute == 3)} angular constraint definitions.");
                            break;
                        }
                        case "Distance":
                        {
                            var first = await PickObject(c, "Select first object")
                                ?? throw new CadCommandException("");
                            var point = await c.GetPoint("Click on the associated points");
                            if (!point.Ok)
                                break;
                            var second = await PickObject(c, "Select second object")
                                ?? throw new CadCommandException("");
                            var another = await c.GetPoint("Click on the associated points");
                            if (!another.Ok)
                                break;
                            // The Value is the 3D distance between the two clicked points, with
                            // Attribute 2. Example: (0,0,0) and (3,4,0) store 5. Both points are
                            // stored with Z 0.
                            dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = (point.Point - another.Point).Length3D,
                                Type = type, Attribute = 2, Object1 = first.Id, Object2 = second.Id,
                                Point = TransformPoint(point.Point), Point2 = TransformPoint(another.Point) });
                            break;
                        }
                    }
                }
                catch (CadCommandException)
                {
                    break;
                }
                // A completed type marks the record chosen under Add as no longer pending. Because
                // the Add list only offers records whose IsAssociative is null, that record is not
                // offered again.
                record?.IsAssociative = false;
                c.Message($"{dynamic.ConstructionAttributes.Count} block constraint definitions.");
                break;
            }
            // This repeats the marking for the break paths that skip the line above, such as an
            // empty type reply or a cancelled pick.
            record?.IsAssociative = false;
        });
        r.Add("BCONSTRUCTION", BconstructionAsync);

        r.Add("BATTORDER", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // The block editor's name heads the list, followed by the stored attribute order one
            // tag per line.
            var title = c.Editor.BlockEditorName;
            c.Message($"Attribute order for block {title}:");
            foreach (var attribute in dynamic.AttributeOrder)
                c.Message($"  {attribute}");
            // The listing is followed by the BULIST command run by name.
            await c.RunCommand("BULIST");
        });
        r.Add("BATTORDER", BmoveAttributeAsync);

        r.Add("BLOOKUPTABLE", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // A lookup table follows the block's first Linear, Polar or XY parameter. Without one
            // the command stops.
            if (dynamic.Parameters.FirstOrDefault(p => p.Type is "Linear" or "Polar" or "XY") is not { } distance)
            {
                c.Message("You cannot insert a lookup table. There is no distance parameter in the block.");
                return;
            }
            if (Interactive(c))
            {
                // The attribute definitions are the candidates the first pick snaps to.
                var pick = c.Document.Entities.Where(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition).ToList();
                var first = await c.GetPoint("Select first attribute to associate with lookup table");
                if (first.Ok)
                {
                    // The definition nearest the flattened pick is chosen. The pick is then moved
                    // onto that definition's location.
                    var nearest = pick.MinBy(e => (e.Points[0] - TransformPoint(first.Point)).Length3D);
                    if (nearest != null)
                    {
                        first = first with { Point = TransformPoint(nearest.Points[0]) };
                        // The tag leaves the attribute order, and a Value 3 record ties the
                        // definition to the table at the snapped point.
                        dynamic.AttributeOrder.RemoveAll(r => r == nearest.AttributeTag);
                        dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = 3,
                            Object = nearest.Id, Point = new CadPoint(first.Point.X, first.Point.Y) });
                    }
                }
                var second = await c.GetPoint("Click on nearest distance parameter endpoint");
                if (second.Ok)
                {
                    var start = TransformPoint(distance.Base, distance);
                    var end = TransformPoint(distance.End, distance);
                    // A pick away from the origin, beyond 1e-9 on either axis, stores the
                    // parameter's endpoints shifted onto its offset line. A pick at the origin
                    // instead anchors the table to the first attribute definition, which must then
                    // exist.
                    if (!ApproximatelyEquals(second.Point.X, 0) || !ApproximatelyEquals(second.Point.Y, 0))
                    {
                        dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = 3,
                            Point = start, Point2 = end });
                        c.Message("AutoCAD ObjectDBX InsertLookupTable needs distance endpoints. "
                                  + "Adding lookup table to distance parameter at next available points.");
                    }
                    else
                    {
                        // The "Table" entry is removed from the attribute order before the
                        // anchored record is added.
                        dynamic.AttributeOrder.RemoveAll(r => r == "Table");
                        dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = 3,
                            Object = c.Document.Entities.First(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition).Id,
                            Point = CadPoint.Origin, Point2 = default });
                    }
                    // Clears any transient graphics the export host shows.
                    c.Editor.ExportHost?.ShowTransient([]);
                    // The lookup table itself is kept on the block, named after the distance parameter it follows.
                    if (!dynamic.Tables.Any(t => t.Kind == "Lookup"))
                        dynamic.Tables.Add(new CadBlockTable { Name = dynamic.UniqueName("Lookup"), Columns = [distance.Name] });
                    // The command continues in BTABLE, which fills the values row by row.
                    await EditLookupTable(c);
                }
            }
            else
            {
                // A scripted run reuses the newest record. It prefers one with Value 2, then a
                // Value 3 record whose Point2 lies at the XY origin, then any Value 3 record.
                var record = dynamic.ConstructionAttributes.LastOrDefault(r => r.Value == 2)
                           ?? dynamic.ConstructionAttributes.LastOrDefault(r => r.Value == 3 && r.Point2.X == 0 && r.Point2.Y == 0)
                           ?? dynamic.ConstructionAttributes.LastOrDefault(r => r.Value == 3);
                if (record != null)
                {
                    if (record.Value == 2)
                    {
                        // A Value 2 record leads to the same origin-anchored record as the
                        // interactive origin pick, and needs an attribute definition in the
                        // document.
                        dynamic.AttributeOrder.RemoveAll(r => r == "Table");
                        dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = 3,
                            Object = c.Document.Entities.First(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition).Id,
                            Point = CadPoint.Origin, Point2 = default });
                    }
                    else
                    {
                        // Otherwise the record is moved to the attribute definition nearest the
                        // parameter's End (flattened, without offset). Its Point becomes that End
                        // shifted onto the offset line.
                        var nearest = c.Document.Entities.Where(e => e.Kind == EntityKind.Text && e.IsAttributeDefinition)
                            .MinBy(e => (e.Points[0] - TransformPoint(distance.End)).Length3D);
                        if (nearest != null)
                        {
                            dynamic.AttributeOrder.RemoveAll(r => r == nearest.AttributeTag);
                            record.Value = 3;
                            record.Object = nearest.Id;
                            record.Point = TransformPoint(distance.End, distance);
                        }
                    }
                }
            }
            // The count covers every Value 3 record, including ones from earlier runs.
            c.Message($"{dynamic.ConstructionAttributes.Count(r => r.Value == 3)} lookup table definitions.");
        });
        r.Add("BLOOKUPTABLE", CreateLookupAsync);

        // ===== BTABLE =====
        r.Add("BTABLE", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // Without lookup rules there is nothing to define, and the command stops.
            if (dynamic.LookupRules.Count == 0)
            {
                c.Message("This block has no lookup parameters assigned to it.");
                return;
            }
            c.Message("This block behavior has the following lookup parameters to define:");
            foreach (var rule in dynamic.LookupRules)
                c.Message($"  {rule.Parameter}");
            if (Interactive(c))
            {
                // Only Yes continues. The suggested "Use Block Builder", No and no reply all stop.
                // A script skips this question and defines the values straight away.
                var values = await c.GetKeyword("Do you want to define the parameter values now? "
                                                + "<Use Block Builder> [Yes/No]", "Yes No", "Use Block Builder");
                if (!values.IsKeyword("Yes"))
                {
                    c.Message("You can enter the lookup values later by clicking the Lookup parameter on the block grip.");
                    return;
                }
            }
            foreach (var rule in dynamic.LookupRules)
            {
                // The header parameter is matched by exact name. It needs a List value set with
                // values; otherwise the rule is reported and skipped.
                var header = dynamic.Parameters.FirstOrDefault(p => p.Name == rule.Header);
                if (header is not { ValueSet: "List" } || header.Values.Count == 0)
                {
                    c.Message($"Warning: The parameter {rule.Parameter} has a header cell with an undefined value set "
                              + "or no value set was defined. The spreadsheet template will have an empty cell "
                              + $"with the defined parameter name followed by \"(Unspecified)\". "
                              + $"Define a value set by clicking the {rule.Header} parameter on the block grip.");
                    continue;
                }
                foreach (var value in header.Values)
                {
                    // Each header value adds a string property named after the rule's parameter,
                    // holding the value as c.Number formats it.
                    dynamic.LookupProperties.Add(new CadDynamicProperty
                    {
                        Name = rule.Parameter, Type = CadDynamicPropertyType.String, Value = c.Number(value),
                    });
                    var row = dynamic.LookupProperties.Count(p => p.Name == rule.Header) - 1;
                    var value2 = c.Number(value);
                    // ??= builds the instance properties only once per run. Later header values
                    // reuse them.
                    dynamic.InstanceProperties ??= dynamic.LookupDrivenProperties(row + 1);
                    var output = dynamic.Parameter(rule.Output);
                    // Only output parameters with an Increment or List value set ask for a value
                    // per header value. Other outputs just get the string properties above.
                    if (output?.ValueSet is "Increment" or "List")
                    {
                        var options = await c.GetKeyword($"{value2} needs a value for {rule.Output} parameter. "
                            + "Click on first attribute to associate with lookup table", "Yes No", "No");
                        // The value is asked only when the Yes/No question got a reply. Otherwise
                        // an empty result is used, whose text fails to parse below.
                        var values2 = !options.None ? await c.GetString("Enter value") : default(CadInputResult);
                        if (output.ValueSet == "Increment")
                        {
                            if (double.TryParse(values2.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                            {
                                // The step is floored at 1e-9 so the division stays finite. The
                                // entry is snapped to the nearest multiple of the step counted
                                // from Minimum. Math.Round rounds a midpoint to the even multiple.
                                // Example: Minimum 0, Increment 0.5 and an entry of 1.3 give 2.6
                                // steps, rounded to 3, so 1.5; an entry of 1.25 gives 2.5 steps,
                                // rounded to 2, so 1.0.
                                var snap = Math.Max(output.Increment, 1e-9);
                                var rounded = output.Minimum + Math.Round((number - output.Minimum) / snap) * snap;
                                // The note appears when snapping changed the value or the entry
                                // lies outside Minimum to Maximum, except for an entry of 0. The
                                // value is snapped but not clamped to the range.
                                if ((Math.Abs(rounded - number) > 1e-9 || number < output.Minimum
                                     || number > output.Maximum) && number != 0)
                                {
                                    c.Message("The value entered has been rounded to the closest "
                                              + $"{(rounded < output.Minimum || rounded > output.Maximum ? "value"
                                                  + $" not within the increment parameter range" : "value")}.");
                                    number = rounded;
                                }
                                var choice = await c.GetKeyword($"Specify attribute to associate with {value2}", null, "");
                                // A zero value adds nothing. Other values are kept as a Distance
                                // property sourced from the output parameter, holding the snapped
                                // value.
                                if (number != 0)
                                {
                                    var row2 = dynamic.InstanceProperties.Count(p => p.Source == rule.Output) - 1;
                                    var fields = dynamic.InstanceProperties.Where(p => p.Source == rule.Output).ToList();
                                    if (row2 >= fields.Count - 1)
                                        dynamic.InstanceProperties.Add(new CadDynamicProperty
                                        {
                                            Name = output.Name, Source = rule.Output,
                                            Type = CadDynamicPropertyType.Distance, Value = c.Number(rounded),
                                        });
                                    else
                                        dynamic.InstanceProperties.Single(p => p == fields[row2 + 1]).Value = c.Number(rounded);
                                }
                            }
                            else
                            {
                                c.Message("Invalid value.");
                            }
                        }
                        else if (output.Values.Contains(double.TryParse(values2.Text, NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out var listed) ? listed : double.NaN))
                        {
                            // A listed value adds a Value 3 record. It is anchored at the
                            // document's first entity and its first point, or at defaults when the
                            // document is empty. Point2 holds the attribute number typed next (0
                            // if unparsable) and the value itself.
                            var choice = await c.GetKeyword($"Specify attribute to associate with {value2}", null, "");
                            dynamic.ConstructionAttributes.Add(new CadBlockConstraintRecord { Value = 3,
                                Object = c.Document.Entities.FirstOrDefault()?.Id ?? default,
                                Point = c.Document.Entities.FirstOrDefault()?.Points.FirstOrDefault() ?? default,
                                Point2 = new CadPoint(double.TryParse(choice.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var attribute) ? attribute : 0,
                                    double.Parse(values2.Text, CultureInfo.InvariantCulture)) });
                        }
                        else
                        {
                            // An unparsable reply becomes NaN. A list never holds NaN because
                            // AskValueSet keeps only finite values, so such replies also reach
                            // this warning.
                            c.Message($"Warning: {value2} is not a defined value for {output.Name}.");
                        }
                    }
                }
                // The count is the number of header values, whether or not each one got an output
                // value.
                c.Message($"{header.Values.Count} records have been added to the {rule.Parameter} table.");
            }
            if (Interactive(c))
            {
                // The properties are rebuilt from scratch with the DYNPROPALLPROPS flag, listed,
                // and cleared again, so the next run starts without them.
                dynamic.InstanceProperties = null;
                dynamic.LoadInstanceProperties(c.Variables.GetFlag("DYNPROPALLPROPS"));
                if (dynamic.InstanceProperties is { } properties)
                    ShowValueSetDialog(c, properties, "", CadDynamicValueSetKind.None, skipEditor: false);
                dynamic.InstanceProperties = null;
            }
        });
        r.Add("BTABLE", BparameterTableAsync);

        r.Add("BTESTBLOCK", c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // Attribute definitions do not count as block objects in the visibility summary.
            var objects = c.Document.Entities.Count(e => e.Kind != EntityKind.Text || !e.IsAttributeDefinition);
            c.Message($"Test of the block: {dynamic.Parameters.Count} parameter(s), {dynamic.Actions.Count} action(s), "
                      + $"{dynamic.States.Count} visibility state(s).");
            // Hidden ids whose entity no longer exists are not subtracted. Example: 10 objects and
            // a state hiding 3 ids, one of them deleted, report 8 of 10 visible.
            foreach (var state in dynamic.States)
                c.Message($"  State {state.Name}: {objects - state.Hidden.Count(id => c.Document.Entities.Any(e => e.Id == id))} of {objects} object(s) visible.");
            // Visibility, Alignment, BasePoint and Lookup parameters need no action. For the rest,
            // actions are matched by parameter name ignoring case.
            foreach (var p in dynamic.Parameters.Where(p => p.Type is not ("Visibility" or "Alignment" or "BasePoint" or "Lookup")
                && !dynamic.Actions.Any(a => a.Parameter.Equals(p.Name, StringComparison.OrdinalIgnoreCase))))
                c.Message($"  Warning: parameter {p.Name} has no action.");
            foreach (var a in dynamic.Actions.Where(a => a.Type != "Lookup" && a.Objects.Count == 0))
                c.Message($"  Warning: action {a.Name} has no objects.");
            // An action whose named parameter cannot be found is reported as having none.
            foreach (var a in dynamic.Actions.Where(a => dynamic.Parameter(a.Parameter) == null))
                c.Message($"  Warning: action {a.Name} has no parameter.");
            // List value sets print their values; Increment sets print the range and step.
            foreach (var p in dynamic.Parameters.Where(p => p.ValueSet != "None"))
                c.Message($"  {p.Name}: values {(p.ValueSet == "List" ? string.Join(", ", p.Values.Select(c.Number)) : $"{c.Number(p.Minimum)} to {c.Number(p.Maximum)} by {c.Number(p.Increment)}")}.");
            // The test opens only when OpenTestBlock56 succeeds; otherwise its problem text is
            // shown.
            if (!c.Editor.OpenTestBlock56(out var problem))
                c.Message(problem);
        });

        r.Add("BCPARAMETER", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            var point = await c.GetPoint("Specify location for parameter");
            if (!point.Ok)
                return;
            // The parameter is always named "Base" and is added before the value set is asked. A
            // cancelled increment leaves it in the block without the closing message.
            dynamic.Parameters.Add(new CadBlockParameter { Type = "Point", Name = "Base", Base = point.Point });
            if (!await AskValueSet(c, dynamic.Parameters[^1]))
                return;
            c.Message($"Point parameter {dynamic.Parameters[^1].Name} is defined with a grip on the block.");
        });
        r.Add("BCPARAMETER", BeTemplateCommand);

        // ===== BCYCLEORDER =====
        r.Add("BCYCLEORDER", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // The command needs at least one Linear, Polar, Rotation, XY or Flip parameter to
            // cycle.
            if (!dynamic.Parameters.Any(p => p.Type is "Linear" or "Polar" or "Rotation" or "XY" or "Flip"))
            {
                c.Message("BCycleOrder Error: This block has no distance, rotation, or flip parameters.");
                return;
            }
            var toggle = dynamic.Parameters.FirstOrDefault(p => p.Type is "Linear" or "Polar" or "Rotation"
                                                                or "XY" or "Flip");
            while (true)
            {
                var option = await c.GetKeyword("Select option", toggle == null ? "Toggle Value" : "Toggle Value Next", "");
                // The loop runs while the reply is Toggle or Next. Any other reply, including
                // Value or no reply, ends the command.
                if (option.None || option.Text != "Toggle" && option.Text != "Next")
                    break;
                // The parameter of those types nearest the last point is chosen. The
                // null-forgiving operator rests on the check above, which guarantees one exists.
                toggle = dynamic.Parameters.Where(p => p.Type is "Linear" or "Polar" or "Rotation" or "XY" or "Flip")
                    .MinBy(p => ParameterDistance(p, c.LastPoint))!;
                // The parameter just before the chosen one moves to the end of the list, so the
                // chosen one steps one place forward. Example: [A, B, C] with C nearest becomes
                // [A, C, B]. A chosen parameter already first stays put.
                if (dynamic.Parameters.IndexOf(toggle) > 0)
                {
                    var picked = dynamic.Parameters[dynamic.Parameters.IndexOf(toggle) - 1];
                    dynamic.Parameters.Remove(picked);
                    dynamic.Parameters.Add(picked);
                }
            }
        });
        r.Add("BCYCLEORDER", BGripCycleCommand);

        r.Add("BGRIPSET", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // Each name is sent with a leading newline so every entry is printed on a line of its
            // own.
            c.Message("The block reference grip set has the following 79 elements:");
            for (var i = 1; i <= 44; i++)
                c.Message($"\nCustom1grip{i}");
            for (var i = 1; i <= 8; i++)
                c.Message($"\nCustom2grip{i}");
            c.Message("\nCustom3grip1");
            foreach (var loc2 in new[] { "grip0", "grip1", "grip2", "grip3", "grip4", "grip5", "grip6", "grip7", "grip8", "grip16" })
                c.Message($"\nloc2{loc2}");
            foreach (var ffc8 in new[] { "grip0", "grip1", "grip2", "grip3" })
                c.Message($"\nffc8{ffc8}");
            foreach (var ffc81 in new[] { "grip0", "grip1", "grip2" })
                c.Message($"\nffc81{ffc81}");
        });
        r.Add("BGRIPSET", BParameterCommand);

        // ===== BESETTINGS =====
        r.Add("BESETTINGS", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            // The default is No. Only Yes prints the note about saving a copy.
            var overwrite = await c.GetKeyword("Decide whether the block database should be overwritten (Yes/No)",
                "No Yes", "No");
            if (overwrite.IsKeyword("Yes"))
                c.Message("A copy of the original block is being saved in file.");
        });
        r.Add("BESETTINGS", BesettingsCommand);

        r.Add("BACTIONBAR", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
        });
        r.Add("BACTIONBAR", BactionsetCommand);

        r.Add("BAUTHORPALETTE", c =>
        {
            // Prints a one-line summary of the authoring commands and does not need an open block.
            c.Message("Block authoring: BPARAMETER (parameters), BACTION / BACTIONTOOL (actions), "
                      + "BVSTATE, BVHIDE, BVSHOW (visibility), BLOOKUPTABLE, BTABLE, BCONSTRUCTION, BTESTBLOCK.");
        });
        r.Add("BAUTHORPALETTE", BParampalCommand);
        r.Add("BAUTHORPALETTECLOSE", c => { });

        r.Add("DYNPROP", async c =>
        {
            if (Authoring(c) is not { } dynamic)
                return;
            return;
        });
        r.Add("DYNPROP", BGripeditCommand);
    }

    /// <summary>
    /// Adds the export and import commands. Each output command writes or hands off a file, and
    /// each input command reads one.
    /// </summary>
    private static void RegisterExchange(CadCommandRegistry r)
    {
        // ---- Image output ----
        foreach (var (name, format, filter) in new[] {
            ("PNGOUT", "PNG", "Portable Network Graphic (*.png)|*.png"),
            ("JPGOUT", "JPG", "JPEG (*.jpg)|*.jpg"),
            ("BMPOUT", "BMP", "Bitmap (*.bmp)|*.bmp"),
            ("TIFOUT", "TIF", "TIFF (*.tif)|*.tif"),
        })
        {
            // Each registration captures its own format and filter, because foreach tuple
            // variables are fresh on every iteration.
            r.Add(name, c => RasterOut(c, format, filter));
        }
        // The three plot exports share PlotExport and differ only in the format name.
        r.Add("EXPORTPDF", c => PlotExport(c, "PDF"));
        r.Add("EXPORTDWFX", c => PlotExport(c, "DWFX"));
        r.Add("EXPORTDWF", c => PlotExport(c, "DWF"));
        r.Alias("3DDWF", "EXPORTDWFX");
        r.Alias("3DDWFPUBLISH", "EXPORTDWFX");
        // demand: true makes EXPORTEPLOTFORMAT require a format and suggest the stored one.
        r.Add("EXPORTEPLOTFORMAT", c => EPlotFormats(c, demand: true));
        r.Add("EXPORTSETTINGS", async c =>
        {
            // EXPORTLAYOUT is read as a nullable flag. While it is unset and EXPORTDLGSTATE is
            // below 3, the format is asked first and the flag read again.
            var obey = c.Variables.GetFlag("EXPORTLAYOUT");
            if (obey == null && c.Variables.GetInt("EXPORTDLGSTATE", 0) < 3)
            {
                await EPlotFormats(c, false);
                obey = c.Variables.GetFlag("EXPORTLAYOUT");
            }
            // Only when the flag is on and there are at least two layouts does the user choose
            // one.
            if (obey == true)
            {
                var layouts = c.Document.Layouts.ToList();
                if (layouts.Count >= 2)
                {
                    c.Message(c.Variables.Get("CTAB") is { } current ? $"Active layout {current}" : "Active layout");
                    // Layout names become the keywords, and an empty reply keeps the current
                    // layout.
                    var selected = await c.GetKeyword("Select plot layout", string.Join(" ", layouts.Select(l => l.Name)), allowEmpty: true);
                    if (selected.Text.Trim('"').Length > 0)
                    {
                        // The name is matched ignoring case with quotes trimmed. An unknown name
                        // prints "Exit" and ends the command.
                        if (layouts.FirstOrDefault(l => string.Equals(l.Name, selected.Text.Trim('"'),
                            StringComparison.OrdinalIgnoreCase)) is not { } chosen)
                        {
                            c.Message("\"Exit\"");
                            return;
                        }
                        c.Editor.TrySetActiveLayout(chosen.Id, out _);
                    }
                }
            }
            // The prompt helper first sets EXPORTDLGSTATE to 4. Its keywords are offered only when
            // no script is running.
            var plotPrompt = new Func<string, CadInputAwaitable>(p =>
            {
                c.Variables.Set("EXPORTDLGSTATE", 4);
                return c.GetKeyword(p, Interactive(c) ? "Enter_command PDF Yes No" : default);
            });
            var reply = await plotPrompt("Plot the active layout");
            var answer = reply.Status == CadInputStatus.Keyword ? reply.Text : null;
            // Plotting goes on only for the PDF keyword or a reply that is not a keyword, such as
            // Enter. Yes, No and Enter_command end the command.
            if (answer is not ("PDF" or null))
                return;
            // EXPORTDLGSTATE is reset to 0 before plotting, and a plain Enter plots PDF.
            c.Variables.Set("EXPORTDLGSTATE", 0);
            await PlotExport(c, answer ?? "PDF");
        });
        r.Add("-EXPORT", async c =>
        {
            // EPlotFormats is asked with an empty reply allowed. Handled ends the command when no
            // format was given.
            if (Handled(c, await EPlotFormats(c, demand: false)))
                return;
            var kinds = new[] { ("WMF", "Windows Metafile (*.wmf)|*.wmf"),
                ("BMP", "Bitmap (*.bmp)|*.bmp"), ("JPG", "JPEG (*.jpg)|*.jpg"),
                ("PNG", "Portable Network Graphic (*.png)|*.png"),
                ("TIF", "TIFF (*.tif)|*.tif"), ("TGA", "Targa (*.tga)|*.tga") };
            var listed = string.Join(' ', kinds.Select(k => k.Item1));
            // The file types double as keywords, with WMF as the default.
            var pick = await c.GetKeyword($"Enter file type [{listed}]", listed, kinds[0].Item1);
            if (Handled(c, pick))
                return;
            // An unmatched type leaves the default tuple with null names, which the fallbacks to
            // WMF and the first filter cover.
            var kind = kinds.FirstOrDefault(k => k.Item1.Equals(pick.Text, StringComparison.OrdinalIgnoreCase));
            var filterKinds = (kind.Item1 ?? "WMF").ToLowerInvariant();
            c.Variables.Set("FILTERKINDS", filterKinds);
            // The extension comes from the typed type name. Example: PNG gives ".png".
            var ext = '.' + pick.Text.ToLowerInvariant();
            c.Variables.Set("EXPORTTYPE", 0);
            // The suggested file name is the drawing name without its extension, plus the chosen
            // extension.
            var defaultName = Path.GetFileNameWithoutExtension(c.Variables.Get("DWGNAME"));
            c.Variables.Set("FILTERKINDS", "");
            var name = await AskFile(c, true, "Create "
                + $"{pick.Text} File", kind.Item2 ?? kinds[0].Item2, defaultName + ext);
            // For a file name, Handled is true only when it is null, so a cancelled file prompt
            // ends here.
            if (Handled(c, name))
                return;
            // WMF is written from the chosen objects; the raster types go through RasterOut, which
            // asks for its own file name.
            switch (pick.Text)
            {
                case "WMF":
                    await WriteWmf79(c, name);
                    break;
                case "BMP" or "JPG" or "PNG" or "TIF" or "TGA":
                    await RasterOut(c, pick.Text, kind.Item2 ?? "");
                    break;
            }
        });
        r.Alias("EXPORTLAYOUT", "-EXPORT");
        r.Add("WMFOUT", async c =>
        {
            // A cancelled file prompt ends the command before any selection is asked.
            var path = await AskFile(c, true, "Create WMF File", "Windows Metafile (*.wmf)|*.wmf",
                DefaultName(c, ".wmf"));
            if (path == null)
                return;
            var objects = await c.SelectRequired("Select objects");
            // EnsureExtension adds ".wmf" only to a path without any extension, so "plan.txt" is
            // written as is. The background follows WMFBKGND.
            File.WriteAllBytes(EnsureExtension(path, ".wmf"),
                CadVectorFormats.WriteWmf(c.Document, objects, c.Variables.GetFlag("WMFBKGND")));
            c.Message($"{objects.Count} object(s) written to {EnsureExtension(path, ".wmf")}.");
        });
        // WMF import goes through ImportVectors with ReadWmf as its reader.
        r.Add("WMFIN", c => ImportVectors(c, "WMF", "Windows Metafile (*.wmf)|*.wmf",
            data => CadVectorFormats.ReadWmf(data), true));
        r.Alias("-WMFIN", "WMFIN");
        r.Add("WMFOPTS", c => WmfOption(c));
        r.Add("PSOUT", c => ExportPostScript(c));
        // PSQUALITY is a plain variable command with its own prompt.
        AddVariableCommand(r, "PSQUALITY", "Enter new value for PSQUALITY", false, true, false, null);

        // ---- Slides: vector files of the current view ----
        r.Add("MSLIDE", async c =>
        {
            var path = await AskFile(c, true, "Create Slide File", "Slide (*.sld)|*.sld",
                DefaultName(c, ".sld"));
            if (path == null)
                return;
            // Only visible entities can go into a slide.
            var objects = c.Document.Entities.Where(c.IsVisible).ToList();
            // The slide frame is the host's current view. Without a host it is the bounds of the
            // visible objects, or a unit box when there are none.
            var view = c.Editor.ExportHost?.CurrentView
                       ?? (objects.Count > 0
                           ? Geometry.Bounds(objects)
                           : new CadBounds(0, 0, 1, 1));
            // Keep only what the current view shows.
            objects = objects.Where(e =>
            {
                var bounds = Geometry.Bounds([e]);
                // The overlap test includes edges, so an object just touching the view is kept.
                return bounds.MaxX >= view.MinX && bounds.MinX <= view.MaxX
                    && bounds.MaxY >= view.MinY && bounds.MinY <= view.MaxY;
            }).ToList();
            var file = EnsureExtension(path, ".sld");
            // The slide is written in a fixed 2047 by 1535 coordinate space, the same size VSLIDE
            // scales back from.
            File.WriteAllBytes(file, CadVectorFormats.WriteSlide(c.Document, objects, view, 2047, 1535));
            c.Message($"Slide written: {file}");
        });
        r.Add("VSLIDE", async c =>
        {
            var path = await AskFile(c, false, "Select Slide File", "Slide (*.sld)|*.sld", null);
            if (path == null)
                return;
            // A missing file is reported instead of being read.
            if (!File.Exists(path))
            {
                c.Message($"File not found: {path}");
                return;
            }
            List<CadEntity> entities;
            try
            {
                // Malformed slide data raises InvalidDataException, which is reported as a
                // message.
                entities = CadVectorFormats.ReadSlide(File.ReadAllBytes(path));
            }
            catch (InvalidDataException e)
            {
                c.Message(e.Message);
                return;
            }
            // The target frame is the host's current view, else the drawing's bounds, else the
            // slide's own 2047 by 1535 space.
            var view = c.Editor.ExportHost?.CurrentView
                       ?? (c.Document.Entities.Count > 0
                           ? Geometry.Bounds(c.Document.Entities)
                           : new CadBounds(0, 0, 2047, 1535));
            // One uniform scale keeps the slide's proportions, and points are anchored at the
            // frame's lower-left corner with Z 0. Example: a frame 4094 wide and 1535 high gives
            // min(2, 1) = 1.
            var scale = Math.Min(view.Width / 2047.0, view.Height / 1535.0);
            foreach (var entity in entities)
                entity.Points = entity.Points
                    .Select(p => new CadPoint(view.MinX + p.X * scale, view.MinY + p.Y * scale, 0))
                    .ToList();
            // The vectors are shown only as transient graphics and never join the document.
            c.Editor.ExportHost?.ShowTransient(entities);
            c.Message($"Slide {Path.GetFileName(path)}: {entities.Count} vector(s). Type REDRAW to remove it.");
        });

        // ---- DXB: the binary DXF ----
        r.Add("DXBIN", c => ImportVectors(c, "DXB", "Drawing Interchange Binary (*.dxb)|*.dxb",
            data => CadVectorFormats.ReadDxb(data), false));
        // HP-GL bytes are decoded as Latin-1, so each byte becomes exactly one character for the
        // parser.
        r.Add("PLT2DWG", c => ImportVectors(c, "PLT",
            "HP-GL plot file (*.plt)|*.plt|All files (*.*)|*.*",
            data => CadVectorFormats.ReadHpgl(System.Text.Encoding.Latin1.GetString(data)), false));
        r.Add("DXFOUT", async c =>
        {
            // DXF output needs the editor's file host, and without one the command stops.
            if (c.Editor.FileHost is not { } files)
            {
                c.Message("Saving files is not available.");
                return;
            }
            var path = await AskFile(c, true, "Save Drawing As DXF", "AutoCAD 2018 DXF (*.dxf)|*.dxf",
                DefaultName(c, ".dxf"));
            if (path == null)
                return;
            var file = EnsureExtension(path, ".dxf");
            try
            {
                // Only the listed I/O and operation exceptions become messages; any other
                // exception propagates.
                files.Save(c.Document, file);
                c.Message($"DXF written: {file}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                          or NotSupportedException)
            {
                c.Message(e.Message);
            }
        });
        r.Add("DXFIN", async c =>
        {
            var path = await AskFile(c, false, "Select DXF File", "DXF (*.dxf)|*.dxf", null);
            if (path == null)
                return;
            if (!File.Exists(path))
            {
                c.Message($"File not found: {path}");
                return;
            }
            // The import is handed to the IMPORTFILE command with the full path.
            c.Ui($"IMPORTFILE {Path.GetFullPath(path)}");
        });
    }

    private static async Task TryGetAndRun(this CadCommandRegistry r, string name, CadCommandContext c)
    {
        // An unknown command name does nothing.
        if (r.TryGet(name, out var command))
            await command.Body(c);
    }

    private static string DefaultName(CadCommandContext c, string extension)
    {
        // A missing drawing folder gives a path relative to the current directory. Example:
        // DWGNAME "plan.dwg" with ".png" gives "plan.png" in that folder.
        return Path.Combine(c.Editor.DrawingFolder ?? "", Path.GetFileNameWithoutExtension(
            Path.GetFileName(c.Variables.Get("DWGNAME"))) + extension);
    }

    /// <summary>
    /// Orders two corners into a box whose Min values are never above its Max values.
    /// </summary>
    private static CadBounds Box(CadPoint a, CadPoint b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    /// <summary>
    /// An existing extension of any kind is kept; only a bare path gets the given one.
    /// </summary>
    private static string EnsureExtension(string path, string extension) =>
        Path.HasExtension(path) ? path : path + extension;

    /// <summary>Everything selected (or all visible objects) for export.</summary>
    private static async Task<List<CadEntity>> ExportObjects(CadCommandContext c)
    {
        var input = await c.GetSelection("Select objects or <all objects and viewports>", default, true, false, "");
        // Only an Ok selection with objects counts. An empty reply or any other status falls back
        // to all visible objects.
        if (input.Status == CadInputStatus.Ok && input.Objects.Count > 0)
            return input.Objects.ToList();
        return c.Document.Entities.Where(c.IsVisible).ToList();
    }

    private static async Task RasterOut(CadCommandContext c, string format, string filter)
    {
        // The format name gives the extension. Example: "TIF" gives ".tif".
        var extension = "." + format.ToLowerInvariant();
        var path = await AskFile(c, true, "Create Raster File", filter, DefaultName(c, extension));
        if (path == null)
            return;
        var objects = await ExportObjects(c);
        if (objects == null)
            return;
        var file = EnsureExtension(path, extension);
        // When the count equals all visible objects, the host gets null and saves the whole view;
        // otherwise it gets only the selected ids.
        var allVisible = objects.Count == c.Document.Entities.Count(c.IsVisible);
        if (c.Editor.ExportHost is { } host)
        {
            host.SaveViewImage(file, format, allVisible ? null : objects.Select(e => e.Id).ToHashSet());
            c.Message($"Image written: {file}");
            return;
        }
        // Headless fallback: rasterize the selection itself.
        var bounds = objects.Count > 0 ? Geometry.Bounds(objects) : new CadBounds(0, 0, 1, 1);
        // The padding is 2% of the longer side plus a tiny constant, so a single point still gets
        // a frame. Example: a 100 by 50 selection is padded by about 2 on every side.
        var pad = Math.Max(bounds.Width, bounds.Height) * 0.02 + 1e-6;
        bounds = new CadBounds(bounds.MinX - pad, bounds.MinY - pad, bounds.MaxX + pad, bounds.MaxY + pad);
        var width = 1600;
        // The width is fixed at 1600 pixels and the height follows the aspect ratio, clamped to
        // 1–4800. Example: a padded 104 by 54 frame gives 1600 × 54 / 104 ≈ 830.8, so 831.
        var height = (int)Math.Clamp(Math.Round(width * bounds.Height / Math.Max(bounds.Width, 1e-12)), 1, 4800);
        var pixels = CadExportWriters.Rasterize(c.Document, objects, bounds, width, height, 0xFFFFFF, c.Editor.TextHost);
        // JPG has no encoder in this fallback. The exception is thrown before any file is written.
        var data = format switch
        {
            "BMP" => CadExportWriters.EncodeBmp(pixels, width, height),
            "TIF" => CadExportWriters.EncodeTiff(pixels, width, height),
            "PNG" => CadExportWriters.EncodePng(pixels, width, height),
            _ => throw new CadCommandException("JPEG output needs the display; use PNGOUT."),
        };
        File.WriteAllBytes(file, data);
        c.Message($"Image written: {file} ({width} x {height})");
    }

    /// <summary>False while a script feeds the input, so prompts meant for a person are skipped.</summary>
    private static bool Interactive(CadCommandContext c) => !c.Editor.ScriptActive;

    /// <summary>A Yes/No question; only Yes answers true.</summary>
    private static async Task<bool> Confirm(CadCommandContext c, string prompt) =>
        (await c.GetKeyword(prompt, "Yes No", "No")).IsKeyword("Yes");

    /// <summary>One picked object, or null when none was picked.</summary>
    private static async Task<CadEntity?> PickObject(CadCommandContext c, string prompt) =>
        await c.GetEntity(prompt) is { Ok: true } picked ? picked.Entity : null;

    /// <summary>
    /// A point picked in the block editor on the block's plane (Z dropped); with a distance parameter it
    /// is moved by that parameter's offset onto the offset dimension line, as ParameterDistance tests it.
    /// </summary>
    private static CadPoint TransformPoint(CadPoint point, CadBlockParameter? offsetBy = null)
    {
        // Example: with Base (0,0), End (10,0), Length 10 and Offset 2, the point (5,0,7) becomes
        // (5,2,0).
        if (offsetBy is { Length: > 1e-12 } p && p.Offset != 0)
            point += new CadPoint(-(p.End.Y - p.Base.Y) / p.Length, (p.End.X - p.Base.X) / p.Length) * p.Offset;
        return point with { Z = 0 };
    }

    /// <summary>Records the changed block definition so undo and the display follow it.</summary>
    private static void RefreshBlock(CadCommandContext c) => c.TouchWithoutObjects();

    /// <summary>The parameter the newest action works on, or else the newest parameter.</summary>
    private static CadBlockParameter? ActionCommon(CadCommandContext c, CadDynamicBlock dynamic) =>
        dynamic.Actions.LastOrDefault() is { } action ? dynamic.Parameter(action.Parameter) : dynamic.Parameters.LastOrDefault();

    /// <summary>Drops an action that could not be completed from the block.</summary>
    private static void AbortAction(CadCommandContext c, CadBlockAction action)
    {
        // The action is removed from the editor's dynamic session. With no session open nothing is
        // removed, though the message still prints.
        c.Editor.DynamicSession?.Actions.Remove(action);
        c.Message($"Action {action.Name} removed.");
    }

    /// <summary>
    /// The lookup table is edited through the BTABLE command run by name.
    /// </summary>
    private static Task EditLookupTable(CadCommandContext c) => c.RunCommand("BTABLE");

    /// <summary>
    /// The tolerance is absolute, so it suits values near drawing units and not very large
    /// coordinates.
    /// </summary>
    private static bool ApproximatelyEquals(double a, double b) => Math.Abs(a - b) < 1e-9;

    /// <summary>BVMODE of the open block editor: Normal hides what the current state hides, All shows everything.</summary>
    private sealed class VisibilityMode(CadCommandContext c, CadDynamicBlock dynamic)
    {
        public List<CadVisibilityState> States => dynamic.States;
        public string Mode
        {
            // BVMODE 0 reads as Normal and any other value as All.
            get => c.Variables.GetInt("BVMODE") == 0 ? "Normal" : "All";
            set
            {
                // Setting the mode writes 1 for All and 0 for anything else, then redraws the
                // visibility state.
                c.Variables.Set("BVMODE", value == "All" ? 1 : 0);
                c.Editor.ShowVisibilityState();
            }
        }
    }

    /// <summary>
    /// A new wrapper is made on each call and holds no state of its own; all of it lives in the
    /// session and the BVMODE variable.
    /// </summary>
    private static VisibilityMode? VisibilityState(CadCommandContext c) =>
        c.Editor.DynamicSession is { } dynamic ? new VisibilityMode(c, dynamic) : null;

    /// <summary>Lists the block's property values, the value-set dialog in text.</summary>
    private static void ShowValueSetDialog(CadCommandContext c, List<CadDynamicProperty> properties, string title,
        CadDynamicValueSetKind kind, bool skipEditor)
    {
        if (title.Length > 0)
            c.Message(title);
        // Names are left-aligned and padded to 20 characters so the values line up.
        foreach (var property in properties)
            c.Message($"  {property.Name,-20}{property.Value}");
    }

    /// <summary>EXPORTEPLOTFORMAT: the ePlot format EXPORT uses, stored when a format is chosen.</summary>
    private static async Task<CadInputResult> EPlotFormats(CadCommandContext c, bool demand)
    {
        // With demand, the stored format is suggested and a reply is required. Without it, no
        // default is given and an empty reply is allowed.
        var format = await c.GetKeyword("Enter ePlot format", "PDF DWF DWFX",
            demand ? c.Variables.Get("EXPORTEPLOTFORMAT") : null, allowNone: !demand);
        // Only a keyword reply is stored, upper-cased, so an empty reply keeps the previous
        // format.
        if (format.Status == CadInputStatus.Keyword)
            c.Variables.Set("EXPORTEPLOTFORMAT", format.Text.ToUpperInvariant());
        return format;
    }

    /// <summary>True when a reply ends the command: a prompt answered with nothing, a declined step or no file name.</summary>
    private static bool Handled<T>(CadCommandContext c, T reply) => reply switch
    {
        CadInputResult input => input.None,
        bool done => done,
        null => true,
        _ => false,
    };

    /// <summary>Writes the objects to export (or all visible ones) as a Windows Metafile.</summary>
    private static async Task WriteWmf79(CadCommandContext c, string path)
    {
        // Unlike WMFOUT, the selection here is optional and falls back to all visible objects.
        var objects = await ExportObjects(c);
        File.WriteAllBytes(EnsureExtension(path, ".wmf"), CadVectorFormats.WriteWmf(c.Document, objects, c.Variables.GetFlag("WMFBKGND")));
        c.Message($"{objects.Count} object(s) written to {EnsureExtension(path, ".wmf")}.");
    }

    /// <summary>WMFOPTS: whether WMFOUT writes the background colour (WMFBKGND).</summary>
    private static async Task WmfOption(CadCommandContext c)
    {
        // The suggested answer reflects the current WMFBKGND flag.
        var background = await c.GetKeyword("Write background to WMF", "On Off", c.Variables.GetFlag("WMFBKGND") ? "On" : "Off");
        // Only a keyword reply changes the variable, to 1 for On and 0 for Off.
        if (background.Status == CadInputStatus.Keyword)
            c.Variables.Set("WMFBKGND", background.IsKeyword("On") ? 1 : 0);
    }
}
