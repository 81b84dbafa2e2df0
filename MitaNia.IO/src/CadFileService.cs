/*
 * Converts between the workspace document model and ACadSharp native documents for dimension and
 * multileader styles, annotation entities, multiline text and the active view. On read,
 * ReadDimStyles42 and ReadMLeaderStyles42 copy native style records into the workspace document,
 * skipping any name it already holds. On write, WriteDimStyles42 creates or updates native
 * DIMSTYLE records through NativeDimStyle; both go through the read/write delegate pairs of
 * DimStyleMap. CreateAnnotation42 sends each entity to a native builder or to a GRAPHICS insert,
 * and returns null when no branch applies. WriteActiveView137 stores the saved view in the
 * "*Active" viewport.
 */
using CSMath;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>
/// DWG/DXF via ACadSharp.
/// </summary>
public static partial class CadFileService
{
    /// <summary>
    /// Registered application name for VectorCAD extended data; IsAnnotation42 checks for it on
    /// inserts, and WriteMText42 writes under it for static columns.
    /// </summary>
    private const string VectorCadApp = "VECTORCAD";
    internal const string ArrayRecord56 = "VECTORCAD_ARRAY";
    private const int ArrayChunk56 = 2000;
    private const string PathHandlePrefix56 = "PATH:";
    private const string EvaluationGraphEntry45 = "ACAD_ENHANCEDBLOCK";

    // Limits that keep untrusted .dwg/.dxf input from expanding into unbounded
    // memory or recursion.
    private const int MaxEntities = 1_000_000;
    private const int MaxImportWork = 50_000_000;
    private const int MaxBlockNesting = 64;
    private const int MaxHatchPaths = 4096;
    private const int MaxHatchEdges = 10_000;
    private const int MaxHatchPoints = 100_000;
    private const int MaxTotalHatchPoints = 1_000_000;
    internal static long[] AcisTimes96 = new long[129];

    private const string HatchBackgroundApp = "HATCHBACKGROUNDCOLOR";

    private const string HyperlinkApp = "PE_URL";

    // Layer descriptions (37) are kept as VectorCAD metadata; the native
    // Description field is not written.
    private const string LayerMetadata37Key = "VECTORCAD_LAYER37";
    private const int MaximumLayerDescriptionCharacters37 = 4096;
    private const int MaximumLayerMetadataCharacters37 = 32_768;
    private const string LayerDescription37Notice =
        "Layer descriptions: kept as VectorCAD metadata; the native Description field is not written.";

    // 56: layer state masks and transparency.
    private const string LayerStatesDictionary56 = "ACAD_LAYERSTATES";
    private const int StateLayerOff56 = 0x1;
    private const int StateLayerFrozen56 = 0x2;
    private const int StateLayerLocked56 = 0x4;
    private const int StateLayerPlots56 = 0x8;
    /// <summary>
    /// 0xEF sets every bit of the low byte except 0x10.
    /// </summary>
    private const int LayerStateKnownMask56 = 0xEF;
    private const string LayerTransparencyApp56 = "AcCmTransparency";

    // Paper sheet/viewport attributes (36).
    private const string PlotExtrasKey = "VECTORCAD_PLOT36";
    private const string ViewportIdentityKey = "VECTORCAD_VIEWPORT36";

    private const double UnboundedLength = 100_000.0;

    private const int MaxNativeMeshVertices = 2_000_000;

    private const string PhotometricRecord99 = "ADSK_XREC_PHOTOMETRICLIGHTINFO";
    /// <summary>
    /// Leaves the native document untouched unless the saved view has a finite center and
    /// direction, a non-zero direction and a positive height; the "*Active" viewport is matched
    /// case-insensitively and created when absent.
    /// </summary>
    private static void WriteActiveView137(ACadSharp.CadDocument db, MitaNia.Core.CadDocument document)
    {
        var view = MitaNia.Core.CadSavedView77.Read(document);
        if (view == null) return;
        var target = view.Direction;
        var center = view.Center;
        // A single sum is non-finite when any component is NaN or infinite, so one check covers
        // all six values; !(Height > 0) also rejects a NaN height.
        if (!double.IsFinite(target.X + target.Y + target.Z + center.X + center.Y + center.Z)
            || !(view.Height > 0) || target.X == 0 && target.Y == 0 && target.Z == 0) return;
        VPort? active = null;
        foreach (VPort q in db.VPorts)
            if (q.Name.Equals("*Active", StringComparison.OrdinalIgnoreCase)) { active = q; break; }
        if (active == null) { active = new VPort("*Active"); db.VPorts.Add(active); }
        active.Direction = new CSMath.XYZ(target.X, target.Y, target.Z);
        active.Target = new CSMath.XYZ(center.X, center.Y, center.Z);
        // The workspace stores the view in eye/target form, so its center becomes
        // ACadSharp's explicit view target.
        active.Center = CSMath.XY.Zero;
        active.ViewHeight = view.Height;
        // A non-finite twist is written as zero instead of failing the viewport.
        active.TwistAngle = double.IsFinite(view.Twist) ? view.Twist : 0;
        // Spaces are removed and the style upper-cased, so "Shaded with edges" matches
        // SHADEDWITHEDGES; a null or unknown style gives Optimized2D.
        active.RenderMode = (view.Style ?? "").Replace(" ", "").ToUpperInvariant() switch
        {
            "WIREFRAME" or "3DWIREFRAME" => ACadSharp.RenderMode.Wireframe,
            "HIDDEN" or "3DHIDDEN" => ACadSharp.RenderMode.HiddenLine,
            "SHADEDWITHEDGES" or "SHADESOFGRAY" or "CONCEPTUAL" or "SKETCHY" => ACadSharp.RenderMode.GouraudShadedWithWireframe,
            "REALISTIC" or "SHADED" or "X-RAY" or "XRAY" => ACadSharp.RenderMode.GouraudShaded,
            _ => ACadSharp.RenderMode.Optimized2D
        };
        // An existing native visual style is kept only when its name matches the
        // view's style; a style naming a different value is cleared.
        var nativeStyle = active.VisualStyle;
        // Both names are compared without spaces and ignoring case, so a native "Shades of Gray"
        // survives a view style of "ShadesOfGray".
        if (nativeStyle != null && !string.Equals(nativeStyle.Name.Replace(" ", ""),
            (view.Style ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
            active.VisualStyle = null;
    }
    /// <summary>
    /// Formats with the invariant culture so text written to extended data, such as MTEXTCOLUMNS=3,
    /// does not change with the current culture.
    /// </summary>
    private static string I(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string B(bool value) => value ? "1" : "0";

    // Dimension and multileader style tables (42), read from and written to the
    // native DIMSTYLE and MLEADERSTYLE records.
    internal static void ReadDimStyles42(ACadSharp.CadDocument source, MitaNia.Core.CadDocument document)
    {
        // Styles already in the workspace document win: a native style whose name matches one
        // there, ignoring case, is skipped rather than merged.
        foreach (ACadSharp.Tables.DimensionStyle style in source.DimensionStyles)
        {
            if (document.DimStyles.Any(s => s.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            var copy = new MitaNia.Core.CadDimStyle { Name = style.Name };
            foreach (var (key, read, _) in DimStyleMap)
            {
                string value;
                // A delegate that throws a cast or argument error skips only that key, and the
                // other keys of the style are still read; a null result is dropped on the next
                // test.
                try { value = read(style)!; }
                catch (Exception ex) when (ex is InvalidCastException or ArgumentException) { continue; }
                // Keep only deviations from the standard defaults: a style that
                // mirrors them must not launder its missing native fields into
                // authored values on the next save.
                if (value is null || !CadDimStyles.TryNormalize(key, value, out string normalized, out _)) continue;
                if (normalized != CadDimStyles.Table[key].Default) copy.Values[key] = normalized;
            }
            document.DimStyles.Add(copy);
        }
        string? currentDimStyle;
        // A header that cannot resolve its current style is treated as having none.
        try { currentDimStyle = source.Header.CurrentDimensionStyle is ACadSharp.Tables.TableEntry current ? current.Name : null; }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or NullReferenceException)
        { currentDimStyle = null; }
        // A non-default current style is stored as the DIMSTYLE variable, ISO-25 removes any
        // earlier value, and an empty or missing name leaves the variables unchanged.
        if (!string.IsNullOrEmpty(currentDimStyle) && !currentDimStyle.Equals("ISO-25", StringComparison.OrdinalIgnoreCase))
        {
            document.Variables["DIMSTYLE"] = currentDimStyle!;
        }
        else if (!string.IsNullOrEmpty(currentDimStyle))
        {
            // ISO-25 is the native default, so it is not recorded as a variable.
            document.Variables.Remove("DIMSTYLE");
        }
    }

    /// <summary>
    /// Copies each native multileader style not already present by name, ignoring case: Invisible
    /// paths become 2, splines 1 and others 0; no content becomes 2, block 1 and others 0; max
    /// points is at least 2, a non-positive scale becomes 1, and attachments are clamped to 0–8.
    /// </summary>
    internal static void ReadMLeaderStyles42(ACadSharp.CadDocument source, MitaNia.Core.CadDocument document)
    {
        foreach (MultiLeaderStyle style in source.MLeaderStyles)
        {
            if (document.MLeaderStyles.Any(s => s.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            document.MLeaderStyles.Add(new MitaNia.Core.CadMLeaderStyle
            {
                Name = style.Name,
                ArrowSize = style.ArrowheadSize,
                Arrow = style.Arrowhead?.Name ?? "",
                TextHeight = style.TextHeight,
                TextStyle = style.TextStyle?.Name ?? "Standard",
                Landing = style.EnableLanding,
                LandingLength = style.LandingDistance,
                LandingGap = style.LandingGap,
                LeaderType = style.PathType switch
                {
                    MultiLeaderPathType.Invisible => 2,
                    MultiLeaderPathType.Spline => 1,
                    _ => 0
                },
                MaxPoints = Math.Max(2, style.MaxLeaderSegmentsPoints),
                Content = style.ContentType switch
                {
                    LeaderContentType.None => 2,
                    LeaderContentType.Block => 1,
                    _ => 0
                },
                Block = style.BlockContent?.Name ?? "",
                Scale = style.ScaleFactor > 0 ? style.ScaleFactor : 1,
                Annotative = style.IsAnnotative,
                LeftAttachment = Math.Clamp((int)style.TextLeftAttachment, 0, 8),
                RightAttachment = Math.Clamp((int)style.TextRightAttachment, 0, 8),
            });
        }
    }

    // Find or create the named native DIMSTYLE, seeded from the document's style
    // of that name.
    private static DimensionStyle NativeDimStyle(WriteContext context, string? name)
    {
        // A null name resolves to the native default ISO-25.
        name ??= "ISO-25";
        // An existing record is returned as it is; document values are not reapplied here.
        if (context.Native.DimensionStyles.TryGetValue(name, out DimensionStyle existing))
            return existing;
        var created = new DimensionStyle(name);
        // The values come from the workspace style of that name, or from none when the context has
        // no document.
        var values = new MitaNia.Core.CadDimValues(context.Document is { } doc
            ? MitaNia.Core.CadDimStyles.Find(doc, name) : null, null);
        foreach (var (key, _, write) in DimStyleMap)
        {
            // Keys without a write delegate are read-only in the map.
            if (write is null) continue;
            // A value the native record rejects skips that key and keeps the record's own value.
            try { write(created, values.Text(key)); }
            catch (Exception ex) when (ex is ArgumentException or InvalidCastException) { }
        }
        // The text style named by DIMTXSTY is linked only when the native table already holds it.
        if (context.Native.TextStyles.TryGetValue(values.Text("DIMTXSTY"), out TextStyle? textStyle))
            created.Style = textStyle;
        // Adding to the table before returning lets later calls with the same name take the reuse
        // branch.
        context.Native.DimensionStyles.Add(created);
        return created;
    }

    // Write authored dimension/multileader styles as native DIMSTYLE and
    // MLEADERSTYLE records. NativeMLeaderStyle and NativeDimStyle reuse an
    // existing record by name, so interop that already provides a Standard
    // leader/dimension style is respected rather than overwritten.
    private static void WriteDimStyles42(WriteContext context, MitaNia.Core.CadDocument document)
    {
        // The Standard leader style is ensured before the authored ones.
        NativeMLeaderStyle(context, "Standard");
        foreach (MitaNia.Core.CadMLeaderStyle style in document.MLeaderStyles)
            NativeMLeaderStyle(context, style.Name);
        foreach (MitaNia.Core.CadDimStyle style in document.DimStyles)
        {
            // A newly created record has already been seeded from the same style, so the
            // comparison below leaves most of its keys alone.
            DimensionStyle native = context.Native.DimensionStyles.TryGetValue(style.Name, out DimensionStyle existing)
                ? existing : NativeDimStyle(context, style.Name);
            var values = new MitaNia.Core.CadDimValues(style, null);
            foreach (var (key, read, write) in DimStyleMap)
            {
                if (write is null) continue;
                string current, wanted;
                // A key whose native value cannot be read is not written.
                try { current = read(native)!; }
                catch (Exception ex) when (ex is ArgumentException or InvalidCastException) { continue; }
                wanted = values.Text(key);
                // Compare normalized values so an equivalent spelling is not rewritten.
                if (current is not null && MitaNia.Core.CadDimStyles.TryNormalize(key, current, out string normalized, out _)
                    && normalized == wanted) continue;
                try { write(native, wanted); }
                catch (Exception ex) when (ex is ArgumentException or InvalidCastException) { }
            }
        }
    }

    /// <summary>
    /// Only the shown shapes qualify: inserts carrying VECTORCAD data, the listed dimension kinds,
    /// leaders with two or more vertices, tolerances and styled shapes whose normal is exactly +Z
    /// (0,0,2 matches, 0,0,-1 does not), single-root MText multileaders whose lines all have
    /// points, every wipeout, sized images with a definition, and +Z PDF underlays with a
    /// definition.
    /// </summary>
    private static bool IsAnnotation42(Entity entity) => entity switch
    {
        Insert i => i.ExtendedData.ContainsKeyName(VectorCadApp),
        DimensionRadius or DimensionDiameter or DimensionAngular3Pt or DimensionAngular2Line or DimensionArc or DimensionOrdinate => ((Dimension)entity).Normal is { X: 0, Y: 0, Z: > 0 },
        ACadSharp.Entities.Leader l => l.Normal is { X: 0, Y: 0, Z: > 0 } && l.Vertices.Count >= 2,
        Tolerance t => t.Normal is { X: 0, Y: 0, Z: > 0 },
        Shape s => s.Normal is { X: 0, Y: 0, Z: > 0 } && s.ShapeStyle is not null,
        MultiLeader ml when ml.ContentType == LeaderContentType.MText && ml.ContextData is { LeaderRoots: { Count: 1 } roots }
            => roots[0].Lines.Count >= 1 && roots[0].Lines.All(line => line.Points.Count >= 1),
        Wipeout => true,
        RasterImage i => i.Definition is not null && i.Size.X > 0 && i.Size.Y > 0,
        PdfUnderlay p => p.Definition is not null && p.Normal is { X: 0, Y: 0, Z: > 0 },
        _ => false
    };

    // MitaNia carries CAD-world coordinates in CadPoint; ACadSharp's boundary
    // CSMath types (XYZ/XY) are confined to this conversion seam.
    private static XYZ V42(CadPoint p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Returns null for entity kinds, dimension modes and text kinds that no branch handles.
    /// </summary>
    private static Entity? CreateAnnotation42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        switch (entity.Kind)
        {
            case MitaNia.Core.EntityKind.Dimension:
                if (entity.DimensionMode is MitaNia.Core.CadDimensionMode.CenterMark or MitaNia.Core.CadDimensionMode.CenterLine)   // centermark
                    return GraphicsInsert(entity, context, "CENTER");
                // Aligned and rotated dimensions break out and return null; the remaining modes
                // get a native dimension.
                if (entity.DimensionMode is not MitaNia.Core.CadDimensionMode.CenterMark and not MitaNia.Core.CadDimensionMode.Aligned and not MitaNia.Core.CadDimensionMode.Rotated)
                    return WriteDimension42(entity, context);
                break;
            case MitaNia.Core.EntityKind.Leader:
                // A leader gets a multileader only when it has both a style and non-empty text.
                return entity.LeaderStyle != null && entity.Text.Length > 0
                    ? WriteMultiLeader42(entity, context)
                    : WriteLeader42(entity, context);
            case MitaNia.Core.EntityKind.Table:
                // When no native table can be built, the table is kept as a TABLE graphics insert.
                return WriteNativeTable98(entity, context)
                    ?? GraphicsInsert(entity, context, "TABLE");
            case MitaNia.Core.EntityKind.Text:
                if (entity.TextKind == "ARCTEXT")
                    return GraphicsInsert(entity, context, "ARCTEXT");
                if (entity.TextKind == "SECTIONPLANE")
                    return WriteSectionObject98(entity, context);
                // The order matters: a light with points becomes a native light, and one without
                // points falls through to the graphics insert below.
                if (entity.TextKind == "LIGHT" && entity.Points.Count > 0)
                    return WriteLight99(entity, context);
                if (entity.TextKind is "LIGHT" or "CAMERA")
                    return GraphicsInsert(entity, context, entity.TextKind);
                if (entity.TextKind == "SHAPE")
                    return WriteShape44(entity, context);
                // The direction comes from the rotation, e.g. 0 gives (1,0,0) and π/2 gives
                // (0,1,0).
                if (entity.TextKind == "TOLERANCE")
                    return new Tolerance { InsertionPoint = V42(CadTextLayout.Anchor(entity)), Direction = new(Math.Cos(entity.Rotation), Math.Sin(entity.Rotation), 0), Text = entity.Text, Style = NativeDimStyle(context, entity.DimensionStyle) };
                if (entity.IsMText)
                    return WriteMText42(entity, context);
                // Plain text with default formatting falls through to null; attribute definitions
                // never take this path.
                if (!entity.IsAttributeDefinition
                    && (entity.TextHAlign != 0 || entity.TextVAlign != 0 || entity.TextWidthFactor != 0
                        || entity.TextOblique != 0 || entity.TextStyle != null || entity.TextMirror != 0))
                {
                    CadPoint native = CadTextLayout.Anchor(entity);
                    // A non-positive width factor becomes 1, and the alignments are clamped to the
                    // native ranges 0–5 and 0–3.
                    var text = new TextEntity { Value = entity.Text, Height = entity.Height, Rotation = entity.Rotation,
                        InsertPoint = V42(native),
                        WidthFactor = entity.TextWidthFactor is > 0 ? entity.TextWidthFactor : 1,
                        ObliqueAngle = entity.TextOblique,
                        HorizontalAlignment = (TextHorizontalAlignment)(int)(short)Math.Clamp(entity.TextHAlign, 0, 5),
                        VerticalAlignment = (TextVerticalAlignmentType)(int)(short)Math.Clamp(entity.TextVAlign, 0, 3),
                        // Only the backwards (2) and upside-down (4) bits carry over.
                        Mirror = (TextMirrorFlag)(int)(short)(entity.TextMirror & 2 | entity.TextMirror & 4) };
                    // Horizontal alignments 3 and 5 are defined by two points, so the entity's
                    // first two points are used as they are.
                    if (entity.TextHAlign is 3 or 5 && entity.Points.Count >= 2)
                    {
                        text.InsertPoint = V42(entity.Points[0]);
                        text.AlignmentPoint = V42(entity.Points[1]);
                    }
                    else if (entity.TextHAlign != 0 || entity.TextVAlign != 0)
                    {
                        // Other alignments put the insert point at the first point of the first
                        // run's box and the alignment point at the anchor.
                        CadPoint[] main = CadTextLayout.RunBox(CadTextLayout.Runs(entity)[0]);
                        text.InsertPoint = V42(main[0]);
                        text.AlignmentPoint = V42(native);
                    }
                    if (entity.TextStyle is string styleName && context.Native.TextStyles.TryGetValue(styleName, out TextStyle? style))
                        text.Style = style;
                    return text;
                }
                break;
            case MitaNia.Core.EntityKind.Hatch:  // (37)
                // A masked hatch becomes a wipeout only when its first loop has at least three
                // points.
                if (entity.TextMask && entity.HatchLoops.Count > 0 && entity.HatchLoops[0].Count >= 3)
                    return WriteWipeout42(entity);
                break;
            case MitaNia.Core.EntityKind.Image:
                // A 3-point image maps to the native image or PDF underlay entity;
                // any other kind keeps the GRAPHICS marker.
                if (entity.ImageKind == null && entity.Points.Count == 3)
                    return WriteImage42(entity, context);
                if (entity.ImageKind == "PDF" && entity.Points.Count == 3)
                    return WritePdfUnderlay42(entity, context);
                // Image kinds without a native branch, and images without exactly three points,
                // keep a GRAPHICS insert named by their kind, or IMAGE when none is set.
                return GraphicsInsert(entity, context, entity.ImageKind ?? "IMAGE");
        }
        return null;
    }

    // Native MTEXT paragraphs (\P) become line breaks, lone line breaks become
    // U+2028, and a CR before LF is dropped; other escapes pass through.
    private static string MTextParagraphs(string value)
    {
        var escaped = new System.Text.StringBuilder(value.Length);
        // Each backslash pair is consumed whole, so an escaped backslash before a P stays as it
        // is; for example "a\Pb" + LF + "c" becomes "a" + LF + "b" + U+2028 + "c". A trailing lone
        // backslash and a lone CR are copied as they are.
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                if (value[i + 1] == 'P') { escaped.Append('\n'); i++; }
                else { escaped.Append(value[i]).Append(value[i + 1]); i++; }
            }
            else if (value[i] == '\n')
                escaped.Append('\u2028');
            else if (value[i] == '\r' && i + 1 < value.Length && value[i + 1] == '\n') { }
            else escaped.Append(value[i]);
        }
        return escaped.ToString();
    }

    private static MText WriteMText42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        // Horizontal alignment is clamped to 0–2; vertical values other than 1 or 2 become 3.
        int horizontal = Math.Clamp(entity.TextHAlign, 0, 2);
        int vertical = entity.TextVAlign is 1 or 2 ? entity.TextVAlign : 3;
        // Replacing CRLF before LF avoids a stray CR, and U+2028 is mapped to a raw LF last so it
        // is not turned into \P; this reverses MTextParagraphs.
        var native = new MText
        {
            InsertPoint = V42(CadTextLayout.Anchor(entity)),
            Value = entity.Text.Replace("\r\n", "\\P").Replace("\n", "\\P")
                .Replace("\u2028", "\n"),
            Height = entity.Height,
            AlignmentPoint = new XYZ(Math.Cos(entity.Rotation), Math.Sin(entity.Rotation), 0),
            RectangleWidth = entity.TextWidth,
            AttachmentPoint = (AttachmentPointType)(int)(short)((3 - vertical) * 3 + horizontal + 1)
        };
        // A non-positive spacing keeps the native default.
        if (entity.LineSpacing > 0)
            native.LineSpacing = entity.LineSpacing;
        if (entity.TextStyle is string styleName && context.Native.TextStyles.TryGetValue(styleName, out TextStyle? style))
            native.Style = style;
        if (entity.TextMask)
        {
            // Without a mask colour the native mask uses the drawing window colour.
            native.BackgroundFillFlags = entity.TextMaskColor is null
                ? BackgroundFillFlags.UseDrawingWindowColor
                : BackgroundFillFlags.UseBackgroundFillColor;
            if (entity.TextMaskColor is { } h) native.BackgroundColor = ParseColor(h);
            // Mask border scale; unset means the default 1.5.
            native.BackgroundScale = entity.TextMaskScale > 0 ? entity.TextMaskScale : 1.5;
        }
        var columns = entity.MTextColumns;
        if (columns is { Type: > 0 })
        {
            // Type 1 means static columns; any other positive type is written as dynamic.
            native.ColumnData.ColumnType = columns.Type == 1 ? ColumnType.StaticColumns : ColumnType.DynamicColumns;
            native.ColumnData.ColumnCount = Math.Max(1, columns.Count);
            // The column width falls back to the text's own width when it is unset or
            // non-positive.
            native.ColumnData.Width = columns.Width is > 0 ? columns.Width : entity.TextWidth;
            native.ColumnData.Gutter = columns.Gutter;
            native.ColumnData.AutoHeight = columns.AutoHeight;
            native.ColumnData.FlowReversed = columns.FlowReversed;
            if (columns.Height is > 0)
                native.RectangleHeight = columns.Height;
            if (columns.Type == 1)
            {
                // Static columns also record their count as VECTORCAD extended data.
                ACadSharp.CadDocument? document = context.Native;
                if (document != null)
                {
                    // The VECTORCAD application is registered once per document and reused
                    // afterwards.
                    if (!document.AppIds.TryGetValue(VectorCadApp, out AppId? vectorCad))
                    {
                        vectorCad = new AppId(VectorCadApp);
                        document.AppIds.Add(vectorCad);
                    }
                    native.ExtendedData.Add(vectorCad, [new ExtendedDataString("MTEXTCOLUMNS=" + I(native.ColumnData.ColumnCount))]);
                }
            }
        }
        // The defined height fills the rectangle height only when the columns did not already set
        // a positive one.
        if (entity.TextDefinedHeight > 0 && native.RectangleHeight <= 0)
            native.RectangleHeight = entity.TextDefinedHeight;
        return native;
    }

    // Units per inch for an underlay scale unit name; unknown names count as millimetres.
    private static double UnderlayInch(string units) => units.ToLowerInvariant() switch
    {
        "mm" => 25.4, "cm" => 2.54, "m" => 0.0254, "km" => 2.54e-5, "in" or "inch" or "inches" => 1,
        "ft" or "feet" => 1 / 12.0, _ => 25.4
    };

    // Placed PDF page size in millimetres, A4 (210 x 297) when the page cannot be read.
    private static (double Width, double Height) PdfPageSize(string path, string page)
    {
        CadUnderlayContent? content = CadImages.Underlay(path, "PDF", page);
        return content == null ? (210, 297) : (content.Width, content.Height);
    }
}
