/*
 * Builds the full list of property-grid rows as a lazy sequence, from general style rows through
 * geometry, text, hatch, dimension, insert, OLE, spline, table and image rows. Each row carries a
 * category, a label, a predicate that decides which entities show it, a getter, and for editable
 * rows a setter, an editor kind and sometimes a choice source. Some rows come from helpers such as
 * ReadOnly, Point3, Coordinate and the appended helper iterators. Small objects like PositionAxis,
 * DrawFlag and IntegerEditor capture a loop value so that one method can serve several rows.
 * Labels repeat across entity kinds and are told apart only by their predicates.
 */
namespace MitaNia.Core;

public static partial class CadPropertyGrid
{
    // The rows' getters, setters and choice lists are members of SetterCache, so the builder is one too.
    private sealed partial class SetterCache
    {
    /// <summary>
    /// An iterator, so no row is built until the result is enumerated, and each new enumeration
    /// builds fresh definitions. The order of the yields is the order in which rows come out of the
    /// sequence.
    /// </summary>
    internal IEnumerable<PropertyDefinition> BuildDefinitions()
    {
        // ---- General
        yield return new("General", "Color", Styled, GetColorName,
            SetColor2,
            CadPropertyEditor.Color, GetColorChoices, LayerRgb);
        yield return new("General", "Layer", Styled, GetLayerName,
            SetLayer, CadPropertyEditor.Choice, LayerNames);
        yield return new("General", "Linetype", Styled, GetLineTypeName,
            SetLineType2, CadPropertyEditor.Choice, LineTypeNames);
        yield return new("General", "Linetype scale", Styled, GetLineTypeScale,
            SetLineTypeScale, CadPropertyEditor.Number);
        // ReadOnly rows take only a category, a label, a predicate and a getter, with no setter,
        // editor kind or choices.
        yield return ReadOnly("General", "Plot style", Styled, GetDefaultLineWeightLabel);
        yield return new("General", "Lineweight", Styled, GetLineWeight,
            SetLineWeight2, CadPropertyEditor.Choice, LineWeightNames);
        yield return new("General", "Transparency", Styled, GetTransparency,
            SetTransparency2, CadPropertyEditor.Choice, GetLineWeightChoices);
        yield return new("General", "Hyperlink", Styled, GetHyperlink,
            SetHyperlink, CadPropertyEditor.Text);
        yield return new("General", "Thickness", Thick, GetThickness,
            SetThickness, CadPropertyEditor.Number);

        // ---- 3D Visualization
        yield return new("3D Visualization", "Material", Visualized, GetMaterial,
            SetMaterial, CadPropertyEditor.Choice, MaterialChoices);

        // ---- Geometry — line
        foreach (var d in Point3("Geometry", "Start", IsLine, GetStartPoint, SetStartPoint)) yield return d;
        foreach (var d in Point3("Geometry", "End", IsLine, GetEndPoint, SetEndPoint)) yield return d;
        yield return ReadOnly("Geometry", "Delta X", IsLine, GetDeltaX);
        yield return ReadOnly("Geometry", "Delta Y", IsLine, GetDeltaY);
        yield return ReadOnly("Geometry", "Delta Z", IsLine, GetDeltaZ);
        // Length is gated by IsLinearEntity rather than IsLine, so its visibility follows a
        // different predicate from the Start, End and Delta rows around it.
        yield return ReadOnly("Geometry", "Length", IsLinearEntity, GetLength);
        yield return ReadOnly("Geometry", "Angle", IsLine, GetAngle);

        // ---- Geometry — circle/arc
        foreach (var d in Point3("Geometry", "Center", IsRoundShape, GetCenter, SetCenter)) yield return d;
        yield return new("Geometry", "Radius", IsCircularPrimitive, GetRadius, SetRadius, CadPropertyEditor.Number);
        yield return new("Geometry", "Diameter", IsCircle, GetDiameter, SetDiameter, CadPropertyEditor.Number);
        yield return new("Geometry", "Circumference", IsCircle, GetCircumference, SetCircumference, CadPropertyEditor.Number);
        yield return new("Geometry", "Area", IsCircle, GetArea, SetArea, CadPropertyEditor.Number);
        yield return new("Geometry", "Start angle", HasRadiusKind, GetStartAngle, SetStartAngle, CadPropertyEditor.Number);
        yield return new("Geometry", "End angle", HasAngleRange, GetEndAngle, SetEndAngle, CadPropertyEditor.Number);
        yield return ReadOnly("Geometry", "Total angle", IsArc, GetSweepAngle);
        yield return ReadOnly("Geometry", "Arc length", IsArc, GetArcLength);
        // This is a second read-only Area row, separate from the editable circle Area row above
        // and selected by IsBoundaryEntity.
        yield return ReadOnly("Geometry", "Area", IsBoundaryEntity, GetAreaDisplay);
        // These rows are constant: the lambda ignores both arguments and formats 0, 0 and 1 with
        // "0.###", so they show "0", "0" and "1". Each foreach iteration has its own v0, so each
        // lambda keeps its own value.
        foreach (var (axis, v0) in new[] { ("X", 0D), ("Y", 0D), ("Z", 1D) })
            yield return ReadOnly("Geometry", $"Normal {axis}", IsCircularPrimitive, (_, _) => v0.ToString("0.###"));

        // ---- Geometry — ellipse
        yield return new("Geometry", "Major radius", IsEllipse, GetRadiusDisplay, SetMajorRadius, CadPropertyEditor.Number);
        yield return new("Geometry", "Minor radius", IsEllipse, GetMinorRadius, SetMinorRadius, CadPropertyEditor.Number);
        yield return ReadOnly("Geometry", "Radius ratio", IsEllipse, GetRadiusRatio);

        // ---- Geometry — polyline & misc
        yield return new("Geometry", "Current Vertex", IsPolyline, GetVertexNumber, SetVertexNumber, CadPropertyEditor.Choice, GetVertexChoices);
        // The with expression copies the row built by Coordinate and replaces its Get and Set. The
        // yielded row therefore reads and writes through GetVertexX and SetVertexX, not the
        // GetFirstPoint and SetFirstPoint handed to Coordinate.
        yield return Coordinate("Geometry", "Vertex X", IsPolyline, GetFirstPoint, SetFirstPoint, 0) with { Get = GetVertexX, Set = SetVertexX };
        yield return Coordinate("Geometry", "Vertex Y", IsPolyline, GetBasePoint, SetBasePoint, 1) with { Get = GetVertexY, Set = SetVertexY };
        yield return new("Geometry", "Global width", IsPolyline, GetWidth, SetWidth, CadPropertyEditor.Number);
        yield return new("Geometry", "Elevation", IsPolyline, GetElevation, SetElevation, CadPropertyEditor.Number);
        yield return new("Misc", "Closed", IsPolyline, GetClosed, SetClosed, CadPropertyEditor.Choice, GetYesNoChoices);
        yield return ReadOnly("Misc", "Linetype generation", IsPolyline, GetDisabledLabel);

        // ---- Position
        foreach (var (axis, label) in new[] { (0, "Position X"), (1, "Position Y"), (2, "Position Z") })
        {
            yield return new("Geometry", label, Positioned,
                new PositionAxis { axis = axis }.ReadPosition,
                MovePosition((p, nv) => axis == 0 ? p with { X = nv } : axis == 1 ? p with { Y = nv } : p with { Z = nv }),
                CadPropertyEditor.Number);
        }

        // ---- Text
        yield return new("Text", "Contents", HasTextContent, GetText, SetText, CadPropertyEditor.Text);
        yield return new("Text", "Style", IsText, GetTextStyle, SetTextStyle, CadPropertyEditor.Choice, TextStyleNames);
        yield return ReadOnly("Text", "Annotative", SupportsTextStyle, GetAnnotationScaleEnabled);
        yield return new("Text", "Justify", IsText, GetJustify, SetJustify2, CadPropertyEditor.Choice, GetJustifyChoices);
        yield return ReadOnly("Text", "Direction", IsMText, GetByStyleLabel);
        yield return new("Text", "Height", IsSingleText, GetCharHeight, SetCharHeight, CadPropertyEditor.Number);
        yield return new("Text", "Text height", IsMultilineText, GetTextHeight, SetTextHeight, CadPropertyEditor.Number);
        yield return new("Text", "Rotation", IsText, GetRotation, SetRotation, CadPropertyEditor.Number);
        yield return new("Text", "Width factor", IsSingleText, GetWidthFactor, SetWidthFactor, CadPropertyEditor.Number);
        yield return new("Text", "Obliquing", IsSingleText, GetObliqueAngle, SetObliqueAngle, CadPropertyEditor.Number);
        yield return new("Text", "Line space factor", IsMText, GetLineSpacingFactor, SetLineSpacingFactor, CadPropertyEditor.Number);
        yield return ReadOnly("Text", "Line space distance", IsMText, GetLineSpacingDistance);
        yield return ReadOnly("Text", "Line space style", IsMText, GetAtLeastLabel);
        yield return new("Text", "Background mask", IsMText, GetTextMask, SetTextMask, CadPropertyEditor.Choice, GetTextMaskChoices);
        yield return new("Text", "Defined width", IsMText, GetTextWidth, SetTextWidth, CadPropertyEditor.Number);
        yield return new("Text", "Defined height", IsMText, GetDefinedTextHeight, SetDefinedTextHeight, CadPropertyEditor.Number);
        yield return ReadOnly("Text", "Columns", IsMText, GetNoneLabel);
        yield return new("Text", "Text frame", IsMText, GetTextFrame, SetTextFrame, CadPropertyEditor.Choice, TextFrameChoices);
        // Reading and writing use two separate DrawFlag instances that are given the same bit, one
        // for each direction.
        foreach (var (label, bit) in new[] { ("Upside down", 4), ("Backward", 2) })
            yield return new("Misc", label, IsSingleText, new DrawFlag { bit = bit }.ReadFlag,
                new DrawFlag { bit = bit }.WriteFlag, CadPropertyEditor.Choice, YesNoChoices);

        // ---- Hatch pattern
        yield return ReadOnly("Pattern", "Type", IsNonTextHatch, GetFillKind);
        yield return new("Pattern", "Pattern name", IsNonTextHatch, GetFillName, SetHatchPattern, CadPropertyEditor.Text);
        yield return new("Pattern", "Angle", IsNonTextHatch, GetAngleText, SetHatchAngle, CadPropertyEditor.Number);
        yield return new("Pattern", "Scale", CanEditHatchAngle, GetScaleText, SetHatchScale, CadPropertyEditor.Number);
        yield return new("Pattern", "Double", CanEditHatchScale, GetDoubleHatchText, SetDoubleHatch, CadPropertyEditor.Choice, DoubleHatchChoices);
        yield return new("Pattern", "Origin X", CanEditDoubleHatch, GetOriginXText, SetOriginX, CadPropertyEditor.Number);
        yield return new("Pattern", "Origin Y", CanEditOrigin, GetOriginYText, SetOriginY, CadPropertyEditor.Number);
        yield return ReadOnly("Geometry", "Elevation", IsNonTextHatch, GetZText);
        yield return ReadOnly("Misc", "Associative", IsNonTextHatch, GetAssociationText);
        yield return new("Misc", "Island detection style", IsNonTextHatch, GetHatchStyleName, SetHatchStyle, CadPropertyEditor.Choice, HatchStyleChoices);

        // ---- Dimension
        yield return new("Misc", "Dim style", IsDimensionOfOtherMode, GetDimensionStyleName, SetDimensionStyle, CadPropertyEditor.Choice, DimensionStyleChoices);
        yield return ReadOnly("Misc", "Associative", IsDimensionOfOtherMode, GetHasAssociation);
        yield return ReadOnly("Text", "Measurement", IsDimensionOfOtherMode, Measurement);
        yield return new("Text", "Text override", IsDimensionOfOtherMode, GetText2, SetText2, CadPropertyEditor.Text);
        yield return new("Text", "Text rotation", IsDimensionOfOtherMode, GetDimTextRotationText, SetDimTextRotation, CadPropertyEditor.Number);
        // The helper iterators append their rows at this point and in this order, between the
        // dimension rows and the insert rows.
        foreach (var d in DimensionStyleDefs56(IsDimensionOfOtherMode)) yield return d;
        foreach (var d in LeaderDefinitions104()) yield return d;
        foreach (var d in AnnotationDefinitions104()) yield return d;
        foreach (var d in ArrayDefinitions98()) yield return d;
        foreach (var d in SpecialEntityDefinitions()) yield return d;

        // ---- Insert
        yield return ReadOnly("Misc", "Name", IsSingleInsert, GetNativeDefinitionName);
        yield return ReadOnly("Misc", "Rotation", IsSingleInsert, GetNativeRotationText);
        // Scale X, Y and Z each get a PlacementScaleReader with index 0, 1 or 2, so one read
        // method serves all three axes.
        foreach (var (axis, index) in new[] { ("X", 0), ("Y", 1), ("Z", 2) })
            yield return ReadOnly("Geometry", $"Scale {axis}", IsSingleInsert, new PlacementScaleReader { index = index }.ReadScale);
        yield return ReadOnly("Misc", "Description", CanEditNative, GetNativeDescription);

        // ---- OLE frame
        foreach (var (axis, get) in new[] { ("X", (System.Func<CadPoint, double>)(p => p.X)), ("Y", p => p.Y), ("Z", p => p.Z) })
            yield return ReadOnly("Geometry", $"Position {axis}", IsOleFrame, new PointValueReader { get = get }.ReadSelected);
        yield return ReadOnly("Geometry", "Width", IsOleFrame, GetBoundsWidthText);
        yield return ReadOnly("Geometry", "Height", IsOleFrame, GetBoundsHeightText);
        yield return ReadOnly("Geometry", "Lock aspect", IsOleFrame, GetYes);
        yield return ReadOnly("Misc", "Type", IsOleFrame, GetEmbeddedText);
        yield return ReadOnly("Misc", "Source application", IsOleFrame, GetQuotedDescription);
        yield return ReadOnly("Misc", "Plot quality", IsOleFrame, GetOleQualityText);

        // ---- Geometry — spline, leader, mline, table and image
        yield return ReadOnly("Data Points", "Degree", IsSpline, GetDegreeText);
        yield return ReadOnly("Data Points", "Number of control points", IsSpline, GetPointCountText);
        yield return ReadOnly("Data Points", "Number of fit points", IsSpline, GetFitPointCountText);
        yield return ReadOnly("Misc", "Closed", IsSpline, GetClosedText);
        foreach (var d in Point3("Geometry", "Basepoint", IsTextOrLeaderEntity, GetFirstPoint2, SetFirstPoint2)) yield return d;
        yield return ReadOnly("Misc", "Mline style", IsMLine, GetMLineStyleName);
        yield return ReadOnly("Misc", "Mline justification", IsMLine, GetMLineJustificationText);
        yield return ReadOnly("Misc", "Mline scale", IsMLine, GetMLineScaleText);
        // The five table rows are all read-only and all gated by HasTable.
        yield return ReadOnly("Table", "Table style", HasTable, GetTableStyleName); yield return ReadOnly("Table", "Rows", HasTable, GetTableRowCountText); yield return ReadOnly("Table", "Columns", HasTable, GetTableColumnCountText); yield return ReadOnly("Table", "Table width", HasTable, GetTableColumnWidthsText); yield return ReadOnly("Table", "Table height", HasTable, GetTableRowHeightsText);
        // The casts on the first tuple fix the element types so the later method groups convert to
        // them. The clamps are 0–100 for brightness and contrast and 0–80 for fade. The setter
        // lambda declares its parameter types explicitly because it takes the entity by ref, and
        // it builds a new IntegerEditor with min, max and set on each call. The reader instance
        // carries only get.
        foreach (var (label, min, max, get, set) in new[] {
            ("Brightness", 0, 100, (System.Func<CadEntity, int>)GetImageBrightness, (Action<CadEntity, int?>)SetImageBrightness),
            ("Contrast", 0, 100, GetImageContrast, SetImageContrast),
            ("Fade", 0, 80, GetImageFade, SetImageFade)
        }) yield return new("Image", label, IsUnresolvedImage, new IntegerEditor { get = get }.ReadText, (Ctx c, ref CadEntity e, string v) => new IntegerEditor { min = min, max = max, set = set }.ParseInput(c, ref e, v), CadPropertyEditor.Number);
        // Width, Height, Name, path and clip rows use IsImage, while the adjustment and
        // transparency rows use IsUnresolvedImage.
        yield return ReadOnly("Geometry", "Width", IsImage, GetFirstSegmentLengthText);
        yield return ReadOnly("Geometry", "Height", IsImage, GetSecondSegmentLengthText);
        yield return ReadOnly("Misc", "Name", IsImage, GetImageName);
        yield return ReadOnly("Misc", "Saved path", IsImage, GetImagePath);
        yield return new("Misc", "Show clipped", IsImage, GetClipText, SetClip, CadPropertyEditor.Choice, ClipChoices);
        // This Transparency row is listed under Misc and is separate from the General Transparency
        // row near the top.
        yield return new("Misc", "Transparency", IsUnresolvedImage, GetTransparentText, SetTransparent, CadPropertyEditor.Choice, TransparentChoices);
    }
    }
}
