/*
 * Runs the interactive PLINE vertex loop, which adds straight or arc segments to a PlineDraft56
 * and handles each arc option by turning its input into an endpoint plus a bulge (tan of a quarter
 * of the sweep). It also finds, checks and loads linetypes, parses lineweights, and registers the
 * property and publish/viewport commands. Each pline step reads the draft's last point and end
 * tangent and then goes through AddVertex56. ChangeProperties repeats its keyword prompt and
 * applies every accepted value with c.Modify, then re-reads the object list before the next
 * prompt.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>
/// The .NET command layer. Every command is a plain C# method that leans on
/// named capabilities of the context (select, pick, file dialog, dragged
/// input), so the host UI needs no hand-tuned state machines.
/// </summary>
public static partial class CadCommands
{
    // ==================== PLINE ====================

    private static async Task PlineLoop56(CadCommandContext c, PlineDraft56 draft)
    {
        // Mode flag that persists across iterations: false draws straight segments, true draws
        // arcs, until the "Arc" or "Line" keyword flips it.
        var arc = false;

        // The loop only ends through a return: a None input, or a successful Close/CLose that
        // marks the draft closed.
        while (true)
        {
            var start = draft.Last;
            string text;
            if (!arc)
            {
                // Close is offered only once the draft has three points, which means two segments.
                var options = (draft.Points.Count >= 3 ? "Arc Close Halfwidth Length Undo Width" : "Arc Halfwidth Length Undo Width");
                // The rubber band previews the draft with a straight trial segment (bulge 0) from
                // the current end to the cursor.
                var input = await c.GetPoint("Specify next point or", start, options, true, rubber: p => [draft.Entity(p, 0)]);
                if (input.None)
                {
                    return;
                }

                if (input.Ok)
                {
                    AddVertex56(c, draft, input.Point, 0);
                    continue;
                }

                // Arc, Close and Length are fully handled here and return to the loop; any other
                // keyword (Undo, Width, Halfwidth) falls through to the shared handling after the
                // mode branches.
                switch (input.Text)
                {
                    case "Arc":
                        arc = true;
                        continue;
                    case "Close":
                        if (draft.Points.Count < 3)
                        {
                            c.Message("Close needs at least two segments.");
                            continue;
                        }

                        // The bulge on the last vertex governs the segment that leaves it, so
                        // zeroing it makes the closing segment back to the first point straight.
                        draft.Bulges[^1] = 0;
                        draft.Closed = true;
                        return;
                    case "Length":
                        var length = await c.GetDistance("Specify length of line", start);
                        if (!length.Ok)
                        {
                            continue;
                        }

                        // Continues along the draft's end tangent, scaled by the typed length;
                        // with start (2,3), tangent (1,0) and length 5, the new vertex is (7,3).
                        AddVertex56(c, draft, start + draft.EndTangent * length.Number, 0);
                        continue;
                }

                text = input.Text;
            }
            else
            {
                // Captured once per iteration, so the preview and the committed tangent arc both
                // use the same start direction.
                var tangent = draft.EndTangent;
                // In arc mode CLose needs only two points, because a tangent arc can close a
                // single segment back to the first vertex.
                var options = "Angle CEnter " + (draft.Points.Count >= 2 ? "CLose " : "") +
                              "Direction Halfwidth Line Radius Second_pt Undo Width";
                // The preview bends through a point beside the chord midpoint, on the left normal
                // of the tangent, at 0.3 of the half-chord. For start (0,0), cursor (4,0) and
                // tangent (1,0) that point is (2,0.6). The vertex that is committed takes its
                // bulge from TangentBulge56 instead.
                var input = await c.GetPoint("Specify endpoint of arc or", start, options, true, rubber: p => [draft.Entity(p,
                    CadCurves.BulgeThrough(start, p, (start + p) * 0.5 + CadVector.Normalize(new CadPoint(-tangent.Y, tangent.X)) *
                        (Geometry.Distance(start, p) / 2.0 * 0.3)))]);
                if (input.None)
                {
                    return;
                }

                if (input.Ok)
                {
                    var bulge = TangentBulge56(start, tangent, input.Point);
                    // A null bulge adds no vertex and only reports the problem; the loop stays in
                    // arc mode.
                    if (bulge is { } tangentBulge)
                    {
                        AddVertex56(c, draft, input.Point, tangentBulge);
                    }
                    else
                    {
                        c.Message("The arc cannot end there: the point is behind the start direction or at the start point.");
                    }

                    continue;
                }

                switch (input.Text)
                {
                    case "Line":
                        arc = false;
                        continue;
                    case "CLose":
                        // Tries a tangent-continuing arc from the current end back to the first
                        // vertex.
                        var close = TangentBulge56(start, tangent, draft.Points[0]);
                        if (close is not { } closeBulge)
                        {
                            c.Message("The arc cannot close the polyline here.");
                            continue;
                        }

                        // Stored on the last vertex, the bulge bends the closing segment.
                        draft.Bulges[^1] = closeBulge;
                        draft.Closed = true;
                        return;
                    case "Angle":
                        // The Angle, CEnter and Radius sub-prompts return here whether or not they
                        // added a vertex, and arc mode stays on.
                        await ArcByAngle56(c, draft, tangent);
                        continue;
                    case "CEnter":
                        await ArcByCenter56(c, draft);
                        continue;
                    case "Radius":
                        await ArcByRadius56(c, draft, tangent);
                        continue;
                    case "Direction":
                        var dir = await c.GetAngle("Specify the tangent direction for the start point of arc", start);
                        if (!dir.Ok)
                        {
                            continue;
                        }

                        // Turns the entered direction angle (radians) into a unit vector in the XY
                        // plane.
                        var t = new CadPoint(
                            Math.Cos(dir.Number), Math.Sin(dir.Number), 0);
                        var end = await c.GetPoint("Specify endpoint of the arc", start, rubber:
                            q => [draft.Entity(q, CadCurves.BulgeThrough(start, q, (start + q) * 0.5 +
                                                                                  CadVector.Normalize(new CadPoint(-t.Y, t.X)) *
                                                                                  (Geometry.Distance(start, q) / 2.0 *
                                                                                  0.3)))]);
                        if (!end.Ok)
                        {
                            continue;
                        }

                        // The arc here is tangent to the user's direction t rather than to the
                        // draft's end tangent.
                        if (TangentBulge56(start, t, end.Point) is not { } between)
                        {
                            c.Message("The arc cannot end there.");
                            continue;
                        }

                        AddVertex56(c, draft, end.Point, between);
                        continue;
                    case "Second pt":
                        // A three-point arc: it starts at the current end, passes through this
                        // point and ends at the next one.
                        var through = await c.GetPoint("Specify second point on arc", start);
                        if (!through.Ok)
                        {
                            continue;
                        }

                        var third = await c.GetPoint("Specify end point of arc", through.Point, rubber: q =>
                            [draft.Entity(q, CadCurves.BulgeThrough(start, through.Point, q))]);

                        if (!third.Ok)
                        {
                            continue;
                        }

                        var middle = CadCurves.BulgeThrough(start, through.Point, third.Point);

                        // A zero or non-finite bulge means the three points are collinear, so no
                        // circle passes through them.
                        if (Math.Abs(middle) > 1e-12 && double.IsFinite(middle))
                        {
                            AddVertex56(c, draft, third.Point, middle);
                        }
                        else
                        {
                            c.Message("The three points are on a line; no arc passes through them.");
                        }

                        continue;
                }

                text = input.Text;
            }

            // Undo and width handling are shared by both modes.
            if (text == "Undo")
            {
                // A single remaining point is the start vertex, so there is no segment to remove.
                if (draft.Points.Count <= 1)
                {
                    c.Message("All segments have been undone.");
                }
                else
                {
                    draft.RemoveLast();
                    // The vertex that is now last loses its outgoing bulge because its segment was
                    // removed. The next line restores the current start and end widths from the
                    // widths stored for that vertex.
                    draft.Bulges[^1] = 0;
                    (draft.Width, draft.EndWidth) = (draft.StartWidths[^1], draft.EndWidths[^1]);
                    // Keeps the context's last point on the draft's new end.
                    c.LastPoint = draft.Last;
                }
            }
            else if (text is "Width" or "Halfwidth")
            {
                // The flag makes PlineWidth56 prompt and scale in half-widths.
                await PlineWidth56(c, draft, text == "Halfwidth");
            }
        }
    }

    /// <summary>
    /// Prompts for a starting width and then an ending width; the ending prompt defaults to the
    /// starting value. Cancelling either prompt leaves the draft unchanged.
    /// </summary>
    private static async Task PlineWidth56(CadCommandContext c, PlineDraft56 draft,
        bool half)
    {
        // Half-widths are entered in half units but stored as full widths: a half-width of 0.5 is
        // stored as width 1.0, and the default offered is EndWidth × 0.5.
        double factor = half ? .5 : 1;
        var word = half ? "half-width" : "width";
        var starting =
            await c.GetDistance("Specify starting " + word, draft.Last, draft.EndWidth * factor, "", true);
        if (!starting.Ok)
        {
            return;
        }

        var ending = await c.GetDistance("Specify ending " + word, draft.Last, starting.Number, "", true);
        if (!ending.Ok)
        {
            return;
        }

        draft.Width = starting.Number / factor;
        draft.EndWidth = ending.Number / factor;
        // PLINEWID records the ending width as a full width.
        c.Variables.Set("PLINEWID", draft.EndWidth);
    }

    /// <summary>
    /// Builds an arc from an included angle, then fixes its size with an endpoint, a center or a
    /// radius plus chord direction. The sign of the angle sets which way the arc turns.
    /// </summary>
    private static async Task ArcByAngle56( CadCommandContext c, PlineDraft56 draft, CadPoint tangent)
    {
        var start = draft.Last;
        var angle = await c.GetAngle("Specify included angle", start);
        if (!angle.Ok)
        {
            return;
        }

        // A picked angle is folded into [-π, π]; a typed angle is used as entered, so its sign and
        // size are kept.
        var sweep = angle.Picked ? NormalizeSigned56(angle.Number) : angle.Number;
        // Zero and full-turn sweeps are rejected because they give a degenerate or full-circle
        // bulge.
        if (Math.Abs(sweep) <= 1e-9 || Math.Abs(sweep) >= FullTurn - 1e-9)
        {
            c.Message("The included angle must be between 0 and 360 degrees.");
            return;
        }

        // Bulge is tan(sweep/4): 90° gives about 0.4142 and 180° gives 1.
        var bulge = Math.Tan(sweep / 4);
        var input = await c.GetPoint("Specify endpoint of arc or", start, "CEnter Radius", rubber: p =>
            new[] { draft.Entity(p, bulge) });
        if (input.Ok)
        {
            AddVertex56(c, draft, input.Point, bulge);
        }
        else if (input.IsKeyword("CEnter"))
        {
            var center = await c.GetPoint("Specify center point of arc", start);
            if (!center.Ok)
            {
                return;
            }

            if (Geometry.Distance(center.Point, start) <= 1e-9)
            {
                c.Message("The center must differ from the start point.");
                return;
            }

            // The endpoint comes from rotating the start about the center by the sweep, and the
            // radius follows from that center.
            AddVertex56(c, draft, Geometry.RotatePoint(start, center.Point, sweep), bulge);
        }
        else if (input.IsKeyword("Radius"))
        {
            var radius = await c.GetDistance("Specify radius of arc", start);
            if (!radius.Ok)
            {
                return;
            }

            // The default chord direction is the tangent angle plus half the sweep, in degrees for
            // the prompt. A tangent of 0° with a 90° sweep proposes 45°.
            var inTangent = (Math.Atan2(tangent.Y, tangent.X) + sweep / 2.0) * 180.0 / Math.PI;
            var direction =
                await c.GetAngle("Specify direction of chord for arc", start, degrees: Math.Round(inTangent, 4));
            if (!direction.Ok)
            {
                return;
            }

            // Chord = 2r·sin(|sweep|/2); radius 10 with 90° gives about 14.14.
            var chord = 2.0 * radius.Number * Math.Sin(Math.Abs(sweep) / 2.0);
            AddVertex56(c, draft,
                start + new CadPoint(Math.Cos(direction.Number),
                    Math.Sin(direction.Number), 0) * chord, bulge);
        }
    }

    /// <summary>
    /// Builds an arc around a picked center, with the radius fixed by the center-to-start distance.
    /// The sweep comes from an endpoint direction, an included angle or a chord length.
    /// </summary>
    private static async Task ArcByCenter56( CadCommandContext c, PlineDraft56 draft)
    {
        var start = draft.Last;
        var centerInput = await c.GetPoint("Specify center point of arc", start);
        if (!centerInput.Ok)
        {
            return;
        }

        var center = centerInput.Point;
        var radius = Geometry.Distance(center, start);
        if (radius <= 1e-9)
        {
            c.Message("The center must differ from the start point.");
            return;
        }

        // Angle of the start point about the center; every sweep here is measured from it.
        var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        // Signed sweep from the start direction to the direction of a point, folded into [-π, π].
        // Only the direction of the point matters, not its distance.
        double ArcTo(CadPoint to) => NormalizeSigned56(Math.Atan2(to.Y - center.Y, to.X -
            center.X) - startAngle);
        // Besides the trial arc, the preview draws the two radius lines on the Defpoints layer.
        var input = await c.GetPoint("Specify endpoint of arc or", center, "Angle Length", rubber:
            p =>
            [
                draft.Entity(Geometry.RotatePoint(start, center, ArcTo(p)), Math.Tan(Math.Abs(ArcTo(p)) / 4)),
                new CadEntity { Kind = EntityKind.Line, Layer = "Defpoints", Points = [center, start] },
                new CadEntity { Kind = EntityKind.Line, Layer = "Defpoints", Points = [center, p] }
            ]);
        double included;
        if (input.Ok)
        {
            // With the start at 0° about the center and the pick at 90°, the sweep is π/2.
            included = ArcTo(input.Point);
        }
        else if (input.IsKeyword("Angle"))
        {
            var angle = await c.GetAngle("Specify included angle", center);
            if (!angle.Ok)
            {
                return;
            }

            // A picked angle is taken as an absolute direction and made relative to the start; a
            // typed one is the sweep itself.
            included = angle.Picked ? NormalizeSigned56(angle.Number - startAngle) : angle.Number;
        }
        else if (input.IsKeyword("Length"))
        {
            var chord = await c.GetDistance("Specify length of chord", start, null, "", false, true);
            if (!chord.Ok)
            {
                return;
            }

            if (Math.Abs(chord.Number) > 2.0 * radius + 1e-9)
            {
                c.Message("The chord is longer than the diameter.");
                return;
            }

            // Chord to sweep is 2·asin(chord/2r); radius 5 with chord 5 gives 60°. Min(1, …) keeps
            // asin in range when the chord exceeds the diameter only within tolerance.
            included = 2.0 * Math.Asin(Math.Min(1, Math.Abs(chord.Number) / (2.0 * radius)));
            if (chord.Number < 0)
            {
                // A negative chord selects the major arc: 360° − 60° = 300°.
                included = FullTurn - included;
            }
        }
        else
        {
            return;
        }

        // Rejects zero and full-turn sweeps, whichever way the sweep was obtained.
        if (Math.Abs(included) <= 1e-9 || Math.Abs(included) >= FullTurn - 1e-9)
        {
            c.Message("The arc must have a positive sweep below 360 degrees.");
            return;
        }

        AddVertex56(c, draft,
            Geometry.RotatePoint(start, center, included), Math.Tan(included / 4));
    }

    /// <summary>
    /// Builds an arc of a given radius, either to a picked endpoint or from an included angle plus
    /// a chord direction.
    /// </summary>
    private static async Task ArcByRadius56( CadCommandContext c, PlineDraft56 draft, CadPoint tangent)
    {
        var start = draft.Last;
        var radiusInput = await c.GetDistance("Specify radius of arc", start);
        if (!radiusInput.Ok)
        {
            return;
        }

        var r = radiusInput.Number;
        // Returns null when the endpoint coincides with the start or lies beyond the diameter.
        // Otherwise it returns the minor-arc bulge, signed by the side of the tangent that the
        // point is on.
        double? BulgeTo(CadPoint p)
        {
            var d = Geometry.Distance(start, p);
            if (d <= 1e-9 || d > 2.0 * r + 1e-9)
            {
                return null;
            }

            // Sweep is at most π here, so this path only produces minor arcs.
            var sweep = 2.0 * Math.Asin(Math.Min(1, d / (2.0 * r)));
            // Cross product of the tangent and the start-to-point vector. With tangent (1,0),
            // start (0,0), p (0,2) and r = 1, d = 2 gives sweep π, side = 2 > 0, and the bulge is
            // +1.
            var side = tangent.X * (p.Y - start.Y) - tangent.Y * (p.X - start.X);
            return Math.Tan(sweep / 4) * (side < 0 ? -1 : 1);
        }

        // The preview falls back to a straight segment wherever BulgeTo gives null.
        var input = await c.GetPoint("Specify endpoint of arc or", start, "Angle", rubber: q => new[] { draft.Entity(q, BulgeTo(q) ?? 0) });
        if (input.Ok)
        {
            if (BulgeTo(input.Point) is { } bulge)
            {
                AddVertex56(c, draft, input.Point, bulge);
            }
            else
            {
                c.Message("The endpoint is farther than the diameter from the start point.");
            }

            return;
        }

        if (!input.IsKeyword("Angle"))
        {
            return;
        }

        var angle = await c.GetAngle("Specify included angle", start);
        if (!angle.Ok)
        {
            return;
        }

        // Same picked/typed handling as ArcByAngle56.
        var included = angle.Picked ? NormalizeSigned56(angle.Number) : angle.Number;
        if (Math.Abs(included) <= 1e-9 || Math.Abs(included) >= FullTurn - 1e-9)
        {
            c.Message("The included angle must be between 0 and 360 degrees.");
            return;
        }

        // The default chord direction is the tangent angle plus half the included angle, in
        // degrees.
        var inTangent = (Math.Atan2(tangent.Y, tangent.X) + included / 2.0) * 180.0 / Math.PI;
        var direction =
            await c.GetAngle("Specify direction of chord for arc", start, degrees: Math.Round(inTangent, 4));
        if (!direction.Ok)
        {
            return;
        }

        // The chord for this radius and sweep; the sign of the bulge, not the chord, sets the
        // turning side.
        var chord = 2.0 * r * Math.Sin(Math.Abs(included) / 2.0);
        AddVertex56(c, draft,
            start + new CadPoint(Math.Cos(direction.Number),
                Math.Sin(direction.Number), 0) *
            chord, Math.Tan(included / 4));
    }

    // Radians of sweep normalized into [-pi, pi].
    private static double NormalizeSigned56(double angle)
    {
        // C# % keeps the sign of the dividend, so both ends are folded below. With a 360° full
        // turn, 270° becomes −90°, −450° becomes −90°, and 190° becomes −170°.
        angle %= FullTurn;
        if (angle > Math.PI)
        {
            angle -= FullTurn;
        }

        if (angle < -Math.PI)
        {
            angle += FullTurn;
        }

        return angle;
    }

    /// <summary>
    /// Case-insensitive; the first matching entry in the document's list wins.
    /// </summary>
    public static CadLineType? FindLineType(CadDocument document, string name) =>
        document.LineTypes.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// BYLAYER, BYBLOCK and CONTINUOUS count as present even when the document has no entry for
    /// them.
    /// </summary>
    public static bool LineTypeExists(CadDocument document, string name) => name.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) || name.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) || name.Equals("CONTINUOUS", StringComparison.OrdinalIgnoreCase) || FindLineType(document, name) is not null;

    /// <summary>
    /// Loads one linetype from the standard set; <paramref name="metric"/>
    /// is MEASUREMENT == 1.
    /// </summary>
    public static bool LoadLineType(CadDocument document, string name, bool metric)
    {
        // Existing or built-in names succeed without adding anything, so repeated loads add no
        // duplicate.
        if (LineTypeExists(document, name))
        {
            return true;
        }

        // Names not found in StandardLineTypes fail with false.
        var standard = StandardLineTypes.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (standard is null)
        {
            return false;
        }

        // The document receives the clone, not the StandardLineTypes entry itself.
        var loaded = standard.Clone();
        if (!metric) // inch drawing: the standard patterns are metric
        {
            // Pattern values are divided by 25.4, so a 12.7 dash becomes 0.5.
            loaded.Pattern = loaded.Pattern.Select(v => v / 25.4).ToList();
        }

        document.LineTypes.Add(loaded);
        return true;
    }

    // ==================== Commands ====================
    private static void RegisterProperties(CadCommandRegistry r)
    {
        // Runs ChangeProperties on a required selection.
        r.Add("CHPROP", async c =>
        {
            var ss = await c.SelectRequired("Select objects");
            await ChangeProperties(c, ss);
        }, group: true);
        // The plain COLOR, LWEIGHT, LINETYPE and TRANSPARENCY names hand off to the host UI
        // through c.Ui with a PROPS page argument.
        r.Add("COLOR", c => c.Ui("PROPS color"));
        r.Alias("COL", "COLOR");
        r.Alias("COLOUR", "COLOR");
        r.Alias("DDCOLOR", "COLOR");
        r.Alias("-COLOR", "COLOR");
        r.Add("-COLOR", CElColor);
        r.Add("LWEIGHT", c => c.Ui("PROPS lw"));
        r.Alias("LW", "LWEIGHT");
        r.Alias("LINEWEIGHT", "LWEIGHT");
        r.Alias("-LWEIGHT", "LWEIGHT");
        r.Add("-LWEIGHT", CElweight);
        r.Add("-LINETYPE", c => c.Ui("PROPS lt"));
        r.Alias("LINETYPE", "-LINETYPE");
        r.Alias("LT", "-LINETYPE");
        r.Alias("LTYPE", "-LINETYPE");
        r.Alias("DDLTYPE", "-LINETYPE");
        r.Add("-LINETYPE", LineType);
        // SETBYLAYER and COPYTOLAYER map directly to their command methods.
        r.Add("SETBYLAYER", ChangeToLayer);
        r.Add("COPYTOLAYER", CopyToLayer);
        r.Add("TRANSPARENCY", c => c.Ui("PROPS transparency"));
    }

    /// <summary>
    /// Returns -1 for BYLAYER, -2 for BYBLOCK and -3 for DEFAULT, and null for anything else that
    /// is not a number. A number is snapped to the nearest standard weight in hundredths of a
    /// millimetre.
    /// </summary>
    internal static int? ParseLineweight(string text)
    {
        // Case and an "MM" suffix are dropped, so "0.25mm" becomes "0.25".
        text = text.Trim().ToUpperInvariant().Replace("MM", "").Trim();
        if (text is "BYLAYER" or "BYL")
        {
            return -1;
        }

        if (text is "BYBLOCK" or "BYB")
        {
            return -2;
        }

        if (text is "DEFAULT" or "D")
        {
            return -3;
        }

        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
        {
            return null;
        }

        // 0.25 becomes 25. OrderBy is stable, so on a tie the weight listed first in
        // StandardLineWeights wins.
        var hundredths = (int)Math.Round(mm * 100);
        return CadLayers.StandardLineWeights.OrderBy(v => Math.Abs(v - hundredths)).First();
    }

    /// <summary>
    /// Repeats the property prompt until the input is not a keyword. Each accepted value is applied
    /// to every object through c.Modify, and invalid input only prints a message.
    /// </summary>
    internal static async Task ChangeProperties(CadCommandContext c,
        IReadOnlyList<CadEntity> objects)
    {
        while (true)
        {
            var sub = await c.GetKeyword("Enter property to change",
                "Color LAyer LType ltScale LWeight Thickness TRansparency", null, true);
            if (sub.Status != CadInputStatus.Keyword)
            {
                break;
            }

            switch (sub.Text)
            {
                case "Color":
                    var colorIn = await c.GetString("New color [Truecolor/COlorbook]", "BYLAYER");
                    if (!CadColorText.TryParse(colorIn.Text, out var color))
                    {
                        c.Message("Invalid color.");
                    }
                    else
                    {
                        c.Modify(objects, e =>
                        {
                            e.Color = color;
                            return true;
                        });
                    }

                    break;
                case "LAyer":
                    // Defaults to the first object's layer; the lookup is case-insensitive and
                    // assigns the layer's stored name.
                    var layerInput = await c.GetString("Enter new layer name", objects[0].Layer);
                    var level = c.Document.Layers.FirstOrDefault(l => l.Name.Equals(layerInput.Text, StringComparison.OrdinalIgnoreCase));

                    if (level is null)
                    {
                        c.Message($"Cannot find layer \"{layerInput.Text}\".");
                    }
                    else
                    {
                        c.Modify(objects, e =>
                        {
                            e.Layer = level.Name;
                            return true;
                        });
                    }

                    break;
                case "LType":
                    var lineTypeInput = await c.GetString("Enter new linetype name",
                                       "BYLAYER");
                    // The linetype is accepted if it exists or can be loaded from the standard
                    // set; the MEASUREMENT value 1 loads the metric patterns.
                    if (!LineTypeExists(c.Document, lineTypeInput.Text) &&
                        !LoadLineType(c.Document, lineTypeInput.Text, c.Variables.GetInt("MEASUREMENT") == 1))
                    {
                        c.Message($"Linetype {lineTypeInput.Text} not found.");
                    }
                    else
                    {
                        c.Modify(objects, e =>
                        {
                            // Assigns the name exactly as typed, not the stored casing.
                            e.LineType = lineTypeInput.Text;
                            return true;
                        });
                    }

                    break;
                case "ltScale":
                    var scaleInput = await c.GetReal("Specify new linetype scale", 1.0);
                    if (scaleInput.Ok)
                    {
                        c.Modify(objects, e =>
                        {
                            e.LineTypeScale = scaleInput.Number;
                            return true;
                        });
                    }

                    break;
                case "LWeight":
                    var lineIn = await c.GetString("Enter new lineweight", "BYLAYER");
                    var weight = ParseLineweight(lineIn.Text);
                    if (!weight.HasValue)
                    {
                        c.Message("Invalid lineweight.");
                    }
                    else
                    {
                        c.Modify(objects, e =>
                        {
                            e.LineWeight = weight.Value;
                            return true;
                        });
                    }

                    break;
                case "Thickness":
                    var thicknessInput = await c.GetDistance("Specify new thickness", null, 0, "", true, true);
                    if (thicknessInput.Ok)
                    {
                        c.Modify(objects, e =>
                        {
                            e.Thickness = thicknessInput.Number;
                            return true;
                        });
                    }

                    break;
                case "TRansparency":
                    var text = await c.GetString("Enter transparency value (0-90) or [ByLayer/ByBlock]", "ByLayer");
                    var tr = text.Text.Trim().ToUpperInvariant();
                    // ByLayer maps to null and ByBlock to -2. An integer from 0 to 90 is kept, and
                    // anything else becomes int.MinValue, which serves as the rejection marker.
                    int? transparency = tr is "BYLAYER" or "BYL"
                        ? (int?)null
                        : (tr is "BYBLOCK" or "BYB" ? -2 : (int.TryParse(tr, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var tp) && tp is >= 0 and <= 90
                            ? tp
                            : int.MinValue));
                    if (transparency == int.MinValue)
                    {
                        c.Message("Requires a value 0-90, ByLayer or ByBlock.");
                    }
                    else
                    {
                        c.Modify(objects, e =>
                        {
                            e.Transparency = transparency;
                            return true;
                        });
                    }

                    break;
            }

            // The list is refreshed through c.FindAll92 after each property, so the next change
            // acts on what that call returns.
            objects = c.FindAll92(objects);
        }
    }

    // ==================== Publish ====================
    private static void RegisterPublish(CadCommandRegistry r)
    {
        r.Add("PUBLISH", PublishCommand);
        r.Alias("-PUBLISH", "PUBLISH");
        r.Alias("+PUBLISH", "PUBLISH");
        AddVariableCommand(r, "AUTOPUBLISH", "Enter new value for AUTOPUBLISH");
        // Scale of the single selected paper viewport (PS:MS)
        r.Add("VPSCALE", async c =>
        {
            // Reports PS:MS as 1:(1/Scale); a Scale of 0.02 prints 1:50.
            var vp = await PickPaperViewport(c, "Select the viewport to list its scale");
            if (vp is null)
            {
                return;
            }

            c.Message("PS:MS == 1:" + c.Number(1.0 / vp.Scale));
            c.Message($"Viewport scale: {CadSystemVariables.FormatPoint(vp.ViewCenter, false)}, " +
                $"height {c.Number(vp.ViewHeight)}");
        });
        // Match the other viewports in a multiple selection to the master
        r.Add("VPSYNC", async c =>
        {
            var master = await PickPaperViewport(c, "Select master viewport");
            if (master is null)
            {
                return;
            }

            // Collects viewports until the pick returns null, skipping the master and any viewport
            // already chosen.
            var targets = new List<CadPaperViewport>();
            while (true)
            {
                var pick = await PickPaperViewport(c, "Select viewports to be synchronized", true);
                if (pick is null)
                {
                    break;
                }

                if (pick.Id != master.Id && !targets.Contains(pick))
                {
                    targets.Add(pick);
                }
            }

            if (targets.Count == 0)
            {
                return;
            }

            // Touch is called before any viewport is changed.
            c.Touch();
            foreach (var vp in targets)
            {
                // Each target gets the master's scale, measured against the target's own paper
                // height: a height of 100 at scale 0.02 gives a view height of 5000.
                vp.ViewHeight = vp.Height / master.Scale;
                vp.TwistAngle = master.TwistAngle;
                // The target's paper center is mapped through the master's paper-to-model
                // transform, so the views line up with the master.
                vp.ViewCenter = master.PaperToModel(vp.Center);
            }

            c.Message($"{targets.Count} viewport(s) synchronized.");
            c.Ui("REGEN");
        });
        r.Add("VPCLIP", Clipview);
        // Without an active layout this runs the model-space tiling; with one it runs Vports.
        r.Add("-VPORTS", c => ActiveLayout(c) is null ? ModelViewports56(c) : Vports(c), "Divides model space into several tiled viewports.");
        r.Alias("VPORTS", "-VPORTS");
        r.Add("MVSETUP", MvSetup);
        r.Add("PSETUPIN", Import);
        r.Add("PLOTSTYLE", Currentpstyle);
        r.Add("CONVERTPSTYLES", Convertpstyles);
        r.Add("PLOTTERMANAGER", c => c.Ui("PLOTTERMANAGER"));
        r.Add("PLOTSTAMP", Plotstamp);
        r.Alias("-PLOTSTAMP", "PLOTSTAMP");
        r.Add("QVLAYOUT", c => c.Ui("LAYOUTCMD LAYOUT"), group: false);
        r.Alias("QVDRAWING", "QVLAYOUT");
        r.Add("QVLAYOUTCLOSE", c => c.Message("Quick View closed."));
        r.Alias("QVDRAWINGCLOSE", "QVLAYOUTCLOSE");
    }

    /// <summary>
    /// Null when no layout's Id equals ActiveLayoutId.
    /// </summary>
    private static CadLayout? ActiveLayout(CadCommandContext c) =>
        c.Document.Layouts.FirstOrDefault(l => l.Id == c.Document.ActiveLayoutId);
}
