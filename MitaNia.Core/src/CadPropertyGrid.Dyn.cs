/*
 * Builds the property-grid rows for the drawing's current settings and writes edits back, and
 * supplies per-entity property definitions for dimension styles and multileaders. CurrentRows
 * reads system variables such as CECOLOR, CELTYPE and UCSICON, plus the view center and size
 * passed in, into a fixed, grouped list of rows. TrySetCurrent takes a row label and the edited
 * text and writes the matching system variable or the current layer, returning false with a reason
 * on failure. The definition sequences pair a getter that reads through a Ctx with an optional
 * setter that changes the entity through a ref parameter; most of them are read-only. The small
 * helpers turn color indexes, lineweights and decimal counts into display text.
 */
namespace MitaNia.Core;

using System.Globalization;

public static partial class CadPropertyGrid
{
    public static IReadOnlyList<CadPropertyRow> CurrentRows(CadDocument document, CadSystemVariables v, CadPoint viewCenter, double viewHeight, double viewWidth)
    {
        // Every length-like row, including the linetype scale, is formatted through Linear104 with
        // the same variables.
        string L(double x) => Linear104(x, v);
        // Matches the two special values in any case and returns them in mixed case, so "bylayer"
        // becomes "ByLayer"; any other text is returned unchanged.
        static string Named(string text) =>
            text.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) ? "ByLayer"
            : text.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) ? "ByBlock"
            : text;

        // The context is used here only to build the layer, linetype and lineweight choice lists.
        var ctx = new Ctx(document, v, new CadPropertyContext());
        var currentColor = v.Get("CECOLOR");
        var ucsIcon = v.GetInt("UCSICON");
        // When CECOLOR does not parse, the displayed name falls back to BYLAYER; the swatch RGB
        // resolves the color against the current layer's color, and uses "7" when CadLayers.Find
        // returns null.
        var colorRow = CreatePropertyRow("General", "Color",
            CadColors.DisplayName(CadColorText.ToEntity(CadColorText.TryParse(currentColor, out var parsedColor) ? parsedColor : "BYLAYER")),
            CadPropertyEditor.Color, ColorChoices,
            CadColors.ResolveDisplayRgb(CadColorText.ToEntity(parsedColor), CadLayers.Find(document, document.CurrentLayer)?.Color ?? "7", 0));
        var layerRow = CreatePropertyRow("General", "Layer", document.CurrentLayer, CadPropertyEditor.Choice, LayerNames(ctx), null);
        var lineTypeRow = CreatePropertyRow("General", "Linetype", Named(v.Get("CELTYPE")), CadPropertyEditor.Choice, LineTypeNames(ctx), null);
        var lineTypeScaleRow = CreatePropertyRow("General", "Linetype scale", L(v.GetReal("CELTSCALE")), CadPropertyEditor.Number, null, null);
        var lineWeight = v.GetInt("CELWEIGHT");
        // Only -1 is special-cased here; every other value, including other negatives, goes to
        // CadLayers.FormatLineWeight.
        var lineWeightText = lineWeight == -1 ? "ByLayer" : CadLayers.FormatLineWeight(lineWeight);

        // Row order in this array is the order the rows are returned in. Several rows hold fixed
        // text rather than document data, Center Z is always 0, and the annotation scale choices
        // fall back to a single "1:1" when the document has no scales. UCSICON bit 1 drives "UCS
        // icon On" and bit 2 drives "at origin": a value of 3 gives Yes/Yes, and 1 gives Yes/No.
        var rows = new[]
        {
            colorRow,
            layerRow,
            lineTypeRow,
            lineTypeScaleRow,
            CreatePropertyRow("General", "Lineweight", lineWeightText, CadPropertyEditor.Choice, LineWeightNames(ctx), null),
            CreatePropertyRow("General", "Transparency", Named(v.Get("CETRANSPARENCY")), CadPropertyEditor.Choice,
                new List<string>(new[] { "ByLayer", "ByBlock", "0", "10", "20", "30", "40", "50", "60", "70", "80", "90" }), null),
            CreatePropertyRow("General", "Thickness", L(v.GetReal("THICKNESS")), CadPropertyEditor.Number, null, null),
            CreatePropertyRow("3D Visualization", "Material", "ByLayer", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("3D Visualization", "Shadow display", "Casts and Receives shadows", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Plot style", "Plot style", "ByColor", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Plot style", "Plot style table", "None", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Plot style", "Plot table attached to", document.ActiveLayoutId.HasValue ? "Layout" : "Model", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Plot style", "Plot table type", "Not available", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("View", "Center X", L(viewCenter.X), CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("View", "Center Y", L(viewCenter.Y), CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("View", "Center Z", L(0), CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("View", "Height", L(viewHeight), CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("View", "Width", L(viewWidth), CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Misc", "Annotation scale", v.Get("CANNOSCALE"), CadPropertyEditor.Choice,
                document.Scales.Select(s => s.Name).DefaultIfEmpty("1:1").ToList(), null),
            CreatePropertyRow("Misc", "Default lighting", "On", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Misc", "Lighting quality", "Per Pixel", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Misc", "UCS icon On", YN((ucsIcon & 1) != 0), CadPropertyEditor.Choice, Yes, null),
            CreatePropertyRow("Misc", "UCS icon at origin", YN((ucsIcon & 2) != 0), CadPropertyEditor.Choice, Yes, null),
            CreatePropertyRow("Misc", "UCS per viewport", YN(v.GetInt("UCSVP") != 0), CadPropertyEditor.Choice, Yes, null),
            CreatePropertyRow("Misc", "UCS Name", "", CadPropertyEditor.ReadOnly, null, null),
            CreatePropertyRow("Misc", "Visual Style", "2D Wireframe", CadPropertyEditor.ReadOnly, null, null),
        };
        // Copies the array into a new list.
        return new List<CadPropertyRow>(rows);
    }

    /// <summary>
    /// The name must be one of the row labels from CurrentRows. The value is trimmed before use.
    /// Any label without a case here, including every fixed-text row, falls through to the
    /// read-only reason. On success, reason is whatever TrySet leaves, or the empty string set at
    /// the start.
    /// </summary>
    public static bool TrySetCurrent(CadDocument document, CadSystemVariables v, string name, string value, out string reason)
    {
        reason = "";
        value = value.Trim();
        switch (name)
        {
            case "Color":
                // Removes the six-character "Color " prefix that the grid shows, so "Color 12" is
                // stored as "12".
                return v.TrySet("CECOLOR", value.StartsWith("Color ", StringComparison.OrdinalIgnoreCase) ? value[6..] : value, out reason);
            case "Layer":
            {
                var layer = CadLayers.Find(document, value);
                if (layer is null)
                {
                    reason = "Layer " + value + " not found.";
                    return false;
                }
                // Passes the stored layer name rather than the typed text, so the lookup's own
                // spelling is used.
                var result = CadLayers.SetCurrent(document, layer.Name);
                // When nothing changed, the edit still counts as success if SetCurrent reported no
                // messages; any messages become the reason.
                if (result.Changed) { return true; }
                reason = string.Join(" ", result.Messages);
                return result.Messages.Count == 0;
            }
            case "Linetype":
                // ByLayer, ByBlock and defined linetypes are accepted as typed. Because of
                // short-circuiting, LoadLineType runs only for a linetype that is missing, and it
                // is passed whether MEASUREMENT equals 1.
                if (!value.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                    && !value.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
                    && !CadCommands.LineTypeExists(document, value)
                    && !CadCommands.LoadLineType(document, value, v.GetInt("MEASUREMENT") == 1))
                {
                    reason = "Linetype " + value + " not found.";
                    return false;
                }
                return v.TrySet("CELTYPE", value, out reason);
            case "Linetype scale":
                return v.TrySet("CELTSCALE", value, out reason);
            case "Lineweight":
            {
                var weight = CadCommands.ParseLineweight(value);
                if (weight is null)
                {
                    reason = "Invalid lineweight.";
                    return false;
                }
                // Stores the parsed weight as invariant integer text.
                return v.TrySet("CELWEIGHT", weight.Value.ToString(CultureInfo.InvariantCulture), out reason);
            }
            case "Transparency":
                return v.TrySet("CETRANSPARENCY", value, out reason);
            case "Thickness":
                return v.TrySet("THICKNESS", value, out reason);
            case "Annotation scale":
                return v.TrySet("CANNOSCALE", value, out reason);
            case "UCS icon On":
            case "UCS icon at origin":
            {
                var bit = name == "UCS icon On" ? 1 : 2;
                var icon = v.GetInt("UCSICON");
                // Only the exact, case-sensitive "Yes" or "No" is accepted.
                if (value is not ("Yes" or "No"))
                {
                    reason = "Requires Yes or No.";
                    return false;
                }
                // Sets or clears one bit and keeps the other; for example, icon 3 with "No" for
                // "at origin" gives 3 & ~2 = 1.
                var updated = value == "Yes" ? icon | bit : icon & ~bit;
                return v.TrySet("UCSICON", updated.ToString(CultureInfo.InvariantCulture), out reason);
            }
            case "UCS per viewport":
                // Any value other than the exact "Yes" writes "0"; unlike the icon rows, this row
                // rejects nothing.
                return v.TrySet("UCSVP", value == "Yes" ? "1" : "0", out reason);
        }

        reason = name + " is read-only.";
        return false;
    }

    /// <summary>
    /// Indexes 0–7 use AciNames56, 256 is ByLayer, and everything else is numbered, so 12 becomes
    /// "Color 12".
    /// </summary>
    private static string AciText56(int aci) => aci switch
    {
        >= 0 and <= 7 => AciNames56[aci],
        256 => "ByLayer",
        _ => "Color " + aci.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Reverses AciText56: "ByLayer" gives 256, a name gives its index in AciNames56, and "Color
    /// 12" or "12" gives 12. Text that is not numeric, or a number outside 0–256, gives null.
    /// </summary>
    private static int? AciValue56(string text)
    {
        text = text.Trim();
        if (text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) { return 256; }

        var index = Array.FindIndex(AciNames56, n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) { return index; }

        if (text.StartsWith("Color ", StringComparison.OrdinalIgnoreCase)) { text = text[6..]; }
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value is >= 0 and <= 256 ? value : null;
    }

    /// <summary>
    /// Values other than the three special codes are hundredths of a millimetre, so 25 becomes
    /// "0.25 mm".
    /// </summary>
    private static string Lineweight56(int value) => value switch
    {
        -2 => "ByBlock",
        -1 => "ByLayer",
        -3 => "Default",
        _ => (value / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm"
    };

    /// <summary>
    /// Returns a number format pattern: 3 gives "0.000", anything above 8 is capped at eight zeros,
    /// and zero or less gives "0".
    /// </summary>
    private static string Precision56(int decimals) => decimals <= 0 ? "0" : "0." + new string('0', Math.Min(decimals, 8));

    private static IEnumerable<PropertyDefinition> DimensionStyleDefs56(Func<CadEntity, bool> dim)
    {
        // The style is looked up again on every getter call; nothing is cached. Values are the
        // style's dimension variables with the entity's overrides applied.
        var style = new Func<Ctx, CadEntity, CadDimValues>((c, e) => CadDimStyles.Resolve(c.Document, e));
        yield return ReadOnly("Dimension", "Text style", dim, (c, e) => style(c, e).Text("DIMTXSTY"));
        // Any DIMTFILL value other than 1 or 2 shows as None.
        yield return ReadOnly("Dimension", "Text Fill", dim, (c, e) => style(c, e).Int("DIMTFILL") switch { 1 => "Background", 2 => "Color", _ => "None" });
        yield return ReadOnly("Dimension", "Text Fill Color", dim, (c, e) => AciText56(style(c, e).Int("DIMTFILLCLR")));
        yield return ReadOnly("Dimension", "Text height", dim, (c, e) => c.FormatLength(style(c, e).TextHeight));
        yield return ReadOnly("Dimension", "Text Gap", dim, (c, e) => c.FormatLength(style(c, e).Gap));
        // Limits win over plus/minus tolerances; neither is Basic.
        yield return ReadOnly("Dimension", "Tolerance method", dim, (c, e) => style(c, e).Flag("DIMLIM") ? "Limits" : style(c, e).Flag("DIMTOL") ? "Plus/Minus" : "Basic");
        yield return ReadOnly("Dimension", "Precision", dim, (c, e) => Precision56(style(c, e).Int("DIMDEC")));
        // DIMZIN bit 8 suppresses trailing zeros.
        yield return ReadOnly("Dimension", "Suppress trailing zeros", dim, (c, e) => YN((style(c, e).Int("DIMZIN") & 8) != 0));
        yield return ReadOnly("Dimension", "Alternate Units", dim, (c, e) => YN(style(c, e).Flag("DIMALT")));
        // A linear factor of 0 is shown as the neutral multiplier 1.
        yield return ReadOnly("Dimension", "Multiplier", dim, (c, e) => style(c, e).Real("DIMLFAC") is var f && f != 0 ? f.ToString("0.####", CultureInfo.InvariantCulture) : "1");
        // Multiplies the spacing by the style's Scale before formatting; for example, 0.38 with
        // Scale 10 shows 3.8.
        yield return ReadOnly("Dimension", "Baseline spacing", dim, (c, e) => c.FormatLength(style(c, e).Real("DIMDLI") * style(c, e).Scale));
        // These two extension-line rows are the only editable ones in this set. The setter copies
        // the ref parameter into a local because a lambda cannot capture a ref parameter, and it
        // creates the case-insensitive override dictionary on first use.
        foreach (var (name, variable) in new[] { ("Extension Line I Off", "DIMSE1"), ("Extension Line II Off", "DIMSE2") })
        {
            // Each definition captures its own variable; the setter writes an override on the
            // entity.
            yield return new PropertyDefinition("Dimension", name, dim, (c, e) => YN(style(c, e).Flag(variable)),
                (Ctx c, ref CadEntity e, string v) => { var entity = e; return YesNo(v, b => (entity.DimensionOverrides ??= new(StringComparer.OrdinalIgnoreCase))[variable] = b ? "1" : "0"); },
                CadPropertyEditor.Choice, _ => Yes);
        }
        yield return ReadOnly("Dimension", "Upper Tolerance", dim, (c, e) => c.FormatLength(style(c, e).Real("DIMTP")));
        // The lower tolerance is shown negated.
        yield return ReadOnly("Dimension", "Lower Tolerance", dim, (c, e) => c.FormatLength(-style(c, e).Real("DIMTM")));
        yield return ReadOnly("Dimension", "Arrow size", dim, (c, e) => c.FormatLength(style(c, e).ArrowSize));
        // Any nonzero DIMTAD shows as Above.
        yield return ReadOnly("Dimension", "Text Position", dim, (c, e) => style(c, e).Int("DIMTAD") == 0 ? "Centered" : "Above");
    }

    /// <summary>
    /// The two leader kinds differ only in whether LeaderStyle is set.
    /// </summary>
    private static bool IsMLeader104(CadEntity e) => e.Kind == EntityKind.Leader && e.LeaderStyle is not null;
    private static bool IsOldLeader104(CadEntity e) => e.Kind == EntityKind.Leader && e.LeaderStyle is null;
    private static CadMLeaderStyle MLeaderStyle104(Ctx c, CadEntity e) => CadAnnotationGraphics.MLeaderStyle(c.Document, e.LeaderStyle);
    /// <summary>
    /// A zero or negative style scale is treated as 1, which also keeps the landing-distance
    /// division below from dividing by zero.
    /// </summary>
    private static double MLeaderScale104(CadMLeaderStyle style) => style.Scale > 0 ? style.Scale : 1;
    /// <summary>
    /// The text counts as on the right when the last segment runs rightward, or when there are
    /// fewer than two points; the Justify row then shows "Left".
    /// </summary>
    private static bool TextOnRight104(CadEntity e) => e.Points.Count < 2 || e.Points[^1].X >= e.Points[^2].X;

    /// <summary>
    /// The rows use the IsMultiLeader predicate. Only the style, leader type, text height and text
    /// frame rows have setters.
    /// </summary>
    private static IEnumerable<PropertyDefinition> LeaderDefinitions104()
    {
        yield return ReadOnly("Misc", "Overall scale", IsMultiLeader, (c, e) => c.FormatLength(MLeaderScale104(MLeaderStyle104(c, e))));
        // The setter assigns the chosen style name without checking it.
        yield return new PropertyDefinition("Misc", "Multileader style", IsMultiLeader, (_, e) => e.LeaderStyle, (Ctx c, ref CadEntity e, string v) => { e.LeaderStyle = v; return null; },
            CadPropertyEditor.Choice, c => MLeaderStyleNames104(c));
        // The leader is shown as annotative when the entity carries any annotation scales or its
        // style is annotative.
        yield return ReadOnly("Misc", "Annotative", IsMultiLeader, (c, e) => YN((e.AnnotationScales?.Count ?? 0) > 0 || MLeaderStyle104(c, e).Annotative));

        // A positive Degree forces Spline before the style is consulted. The setter stores Degree
        // 2 for "Spline" and 0 for anything else, and "None" is not offered as a choice.
        yield return new PropertyDefinition("Leaders", "Leader type", IsMultiLeader, (c, e) => e.Degree > 0 ? "Spline" : MLeaderStyle104(c, e).LeaderType switch { 1 => "Spline", 2 => "None", _ => "Straight" },
            (Ctx c, ref CadEntity e, string v) => { e.Degree = v == "Spline" ? 2 : 0; return null; }, CadPropertyEditor.Choice, _ => new List<string>(new[] { "Straight", "Spline" }));
        yield return ReadOnly("Leaders", "Leader color", IsMultiLeader, (_, _) => "ByBlock");
        yield return ReadOnly("Leaders", "Leader linetype", IsMultiLeader, (_, _) => "ByBlock");
        yield return ReadOnly("Leaders", "Leader lineweight", IsMultiLeader, (_, _) => "ByBlock");
        // Finds the arrow case-insensitively by the tuple's second item and shows the first item;
        // when nothing matches, the default tuple's null first item falls back to the raw arrow
        // name.
        yield return ReadOnly("Leaders", "Arrowhead", IsMultiLeader, (c, e) => { var arrow = MLeaderStyle104(c, e).Arrow; return Arrows56.FirstOrDefault(a => a.Item2.Equals(arrow, StringComparison.OrdinalIgnoreCase)).Item1 ?? arrow; });
        yield return ReadOnly("Leaders", "Arrowhead Size", IsMultiLeader, (c, e) => c.FormatLength(MLeaderStyle104(c, e).ArrowSize));
        yield return ReadOnly("Leaders", "Horizontal Landing", IsMultiLeader, (c, e) => YN(MLeaderStyle104(c, e).Landing));
        // An explicit TextDefinedHeight is divided by the style scale, so 5 with scale 2 shows
        // 2.5. Otherwise the row shows the landing length when landing is on, and 0 when it is
        // off.
        yield return ReadOnly("Leaders", "Landing distance", IsMultiLeader, (c, e) => { var st = MLeaderStyle104(c, e); return c.FormatLength(e.TextDefinedHeight > 0 ? e.TextDefinedHeight / MLeaderScale104(st) : st.Landing ? st.LandingLength : 0); });
        yield return ReadOnly("Leaders", "Leader extension", IsMultiLeader, (_, _) => "Yes");

        yield return ReadOnly("Text", "Text style", IsMultiLeader, (c, e) => MLeaderStyle104(c, e).TextStyle);
        yield return ReadOnly("Text", "Justify", IsMultiLeader, (_, e) => TextOnRight104(e) ? "Left" : "Right");
        yield return ReadOnly("Text", "Direction", IsMultiLeader, (_, _) => "By style");
        // A negative text width shows as 0.
        yield return ReadOnly("Text", "Width", IsMultiLeader, (c, e) => c.FormatLength(Math.Max(0, e.TextWidth)));
        // Number must accept only positive, nonzero heights before it assigns to the copied
        // entity.
        yield return new PropertyDefinition("Text", "Height", IsMultiLeader, (c, e) => c.FormatLength(e.Height), (Ctx c, ref CadEntity e, string v) => { var entity = e; return Number(v, n => entity.Height = n, positive: true, allowZero: false); }, CadPropertyEditor.Number);
        yield return ReadOnly("Text", "Rotation", IsMultiLeader, (c, _) => c.FormatAngle(0));
        yield return ReadOnly("Text", "Line space factor", IsMultiLeader, (c, e) => c.FormatLength(e.LineSpacing == 0 ? 1 : e.LineSpacing));
        // A stored factor of 0 counts as 1, and the distance is factor × height × 5/3; for
        // example, height 3 with factor 0 shows 5.
        yield return ReadOnly("Text", "Line space distance", IsMultiLeader, (c, e) => c.FormatLength((e.LineSpacing == 0 ? 1 : e.LineSpacing) * e.Height * 5.0 / 3.0));
        yield return ReadOnly("Text", "Line space style", IsMultiLeader, (_, _) => "At least");
        yield return ReadOnly("Text", "Background mask", IsMultiLeader, (_, e) => YN(e.TextMask));
        yield return ReadOnly("Text", "Attachment type", IsMultiLeader, (_, _) => "Horizontal");
        // Clamping to 0–8 maps out-of-range style values to the first or last entry of
        // Attachments104.
        yield return ReadOnly("Text", "Left Attachment", IsMultiLeader, (c, e) => Attachments104[Math.Clamp(MLeaderStyle104(c, e).LeftAttachment, 0, 8)]);
        yield return ReadOnly("Text", "Right Attachment", IsMultiLeader, (c, e) => Attachments104[Math.Clamp(MLeaderStyle104(c, e).RightAttachment, 0, 8)]);
        yield return ReadOnly("Text", "Landing gap", IsMultiLeader, (c, e) => c.FormatLength(MLeaderStyle104(c, e).LandingGap));
        // The frame is turned on only by the exact text "Yes"; any other value turns it off.
        yield return new PropertyDefinition("Text", "Text frame", IsMultiLeader, (_, e) => YN(e.TextFrame), (Ctx c, ref CadEntity e, string v) => { e.TextFrame = v == "Yes"; return null; }, CadPropertyEditor.Choice, _ => Yes);
    }
}
