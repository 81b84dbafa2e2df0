// Replaces the outside DWG/DXF library (ACadSharp.IO), which no registry here serves.
// The group codes of each type IO uses, shared by DxfReader and DxfWriter so both agree.
using System.Globalization;
using System.Reflection;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

/// <summary>One group of a type's layout: a subclass marker, a member with its first code, or a constant.</summary>
internal sealed record DxfField(int Code, string? Marker, MemberInfo? Member, bool Degrees, string? Constant)
{
    public Type? Type => Member switch { PropertyInfo p => p.PropertyType, FieldInfo f => f.FieldType, _ => null };
    public object? Get(object target) => Member switch { PropertyInfo p => p.GetValue(target), FieldInfo f => f.GetValue(target), _ => null };
    public void Set(object target, object? value)
    {
        if (Member is PropertyInfo p && p.GetSetMethod(true) is { } setter) setter.Invoke(target, [value]);
        else if (Member is FieldInfo f) f.SetValue(target, value);
    }
}

internal static class DxfSpec
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Text = "AcDbText|39 Thickness|10 InsertPoint|40 Height|1 Value|50 Rotation@|41 WidthFactor|51 ObliqueAngle@|7 Style|71 Mirror|72 HorizontalAlignment|11 AlignmentPoint|210 Normal|*";
    private const string Attribute = "|2 Tag|70 Flags|73 FieldLength|74 VerticalAlignment|280 IsLocked";

    // "Marker|code Member|code Member@ (degrees)|code =constant"; a type's fields follow those of its base types.
    private static readonly Dictionary<Type, string> Specs = new()
    {
        [typeof(Line)] = "AcDbLine|39 Thickness|10 StartPoint|11 EndPoint|210 Normal",
        [typeof(Point)] = "AcDbPoint|10 Location|39 Thickness|210 Normal|50 Rotation@",
        [typeof(Circle)] = "AcDbCircle|39 Thickness|10 Center|40 Radius|210 Normal",
        [typeof(Arc)] = "AcDbArc|50 StartAngle@|51 EndAngle@",
        [typeof(Ellipse)] = "AcDbEllipse|10 Center|11 MajorAxisEndPoint|210 Normal|40 RadiusRatio|41 StartParameter|42 EndParameter",
        [typeof(LwPolyline)] = "AcDbPolyline|*|210 Normal",
        [typeof(Vertex)] = "AcDbVertex",
        [typeof(Vertex2D)] = "AcDb2dVertex|10 Location|40 StartWidth|41 EndWidth|42 Bulge|70 VertexFlags|50 CurveTangent@",
        [typeof(Vertex3D)] = "AcDb3dPolylineVertex|10 Location|70 VertexFlags",
        [typeof(PolygonMeshVertex)] = "AcDbPolygonMeshVertex|10 Location|70 VertexFlags",
        [typeof(VertexFaceMesh)] = "AcDbPolyFaceMeshVertex|10 Location|70 VertexFlags",
        [typeof(VertexFaceRecord)] = "AcDbFaceRecord|10 Location|70 VertexFlags|71 Index1|72 Index2|73 Index3|74 Index4",
        [typeof(Polyline2D)] = "AcDb2dPolyline|66 =1|*|39 Thickness|40 StartWidth|41 EndWidth|210 Normal",
        [typeof(Polyline3D)] = "AcDb3dPolyline|66 =1|*",
        [typeof(PolyfaceMesh)] = "AcDbPolyFaceMesh|66 =1|*",
        [typeof(PolygonMesh)] = "AcDbPolygonMesh|66 =1|*|71 MVertexCount|72 NVertexCount",
        [typeof(Spline)] = "AcDbSpline|210 Normal|70 Flags|71 Degree|*",
        [typeof(CadHelix)] = "AcDbHelix|90 =29|91 =63|10 AxisBasePoint|11 HelixStartPoint|12 AxisVector|40 Radius|41 Turns|42 TurnHeight|290 CounterClockwise|280 Constraint",
        [typeof(TextEntity)] = Text,
        [typeof(AttributeEntity)] = "AcDbAttribute" + Attribute,
        [typeof(AttributeDefinition)] = "AcDbAttributeDefinition|3 Prompt" + Attribute,
        [typeof(MText)] = "AcDbMText|10 InsertPoint|40 Height|41 RectangleWidth|46 RectangleHeight|71 AttachmentPoint|72 DrawingDirection|*|7 Style|210 Normal|11 AlignmentPoint|44 LineSpacing|73 LineSpacingStyle|*",
        [typeof(Insert)] = "AcDbBlockReference|*|2 Block|10 InsertPoint|41 XScale|42 YScale|43 ZScale|50 Rotation@|70 ColumnCount|71 RowCount|44 ColumnSpacing|45 RowSpacing|210 Normal",
        [typeof(TableEntity)] = "AcDbTable|342 Style|11 HorizontalDirection|*",
        [typeof(Solid)] = "AcDbTrace|10 FirstCorner|11 SecondCorner|12 ThirdCorner|13 FourthCorner|39 Thickness|210 Normal",
        [typeof(Face3D)] = "AcDbFace|10 FirstCorner|11 SecondCorner|12 ThirdCorner|13 FourthCorner|70 Flags",
        [typeof(Ray)] = "AcDbRay|10 StartPoint|11 Direction",
        [typeof(XLine)] = "AcDbXline|10 FirstPoint|11 Direction",
        [typeof(Shape)] = "AcDbShape|39 Thickness|10 InsertionPoint|40 Size|2 ShapeName|50 Rotation@|41 RelativeXScale|51 ObliqueAngle@|210 Normal",
        [typeof(Tolerance)] = "AcDbFcf|3 Style|10 InsertionPoint|1 Text|210 Normal|11 Direction",
        [typeof(Viewport)] = "AcDbViewport|10 Center|40 Width|41 Height|68 ActiveStatus|69 Id|12 ViewCenter|16 ViewDirection|17 ViewTarget|42 LensLength|45 ViewHeight|51 TwistAngle@|*|90 Status|340 Boundary",
        [typeof(MLine)] = "AcDbMline|*|340 Style|40 ScaleFactor|70 Justification|71 Flags|*|10 StartPoint|210 Normal|*",
        [typeof(Mesh)] = "AcDbSubDMesh|71 Version|72 BlendCrease|91 SubdivisionLevel|*",
        [typeof(Leader)] = "AcDbLeader|3 Style|71 ArrowHeadEnabled|72 PathType|73 CreationType|40 TextHeight|41 TextWidth|*|210 Normal|211 HorizontalDirection",
        [typeof(Hatch)] = "AcDbHatch|*",
        [typeof(Dimension)] = "AcDbDimension|2 Block|10 DefinitionPoint|11 TextMiddlePoint|*|71 AttachmentPoint|41 LineSpacingFactor|1 Text|53 TextRotation@|51 HorizontalDirection@|210 Normal|3 Style",
        [typeof(DimensionAligned)] = "AcDbAlignedDimension|13 FirstPoint|14 SecondPoint",
        [typeof(DimensionLinear)] = "50 Rotation@|AcDbRotatedDimension",
        [typeof(DimensionAngular2Line)] = "AcDb2LineAngularDimension|13 FirstPoint|14 SecondPoint|15 AngleVertex|16 DimensionArc",
        [typeof(DimensionAngular3Pt)] = "AcDb3PointAngularDimension|13 FirstPoint|14 SecondPoint|15 AngleVertex",
        [typeof(DimensionArc)] = "AcDbArcDimension|13 FirstPoint|14 SecondPoint|15 Center|40 StartAngle|41 EndAngle|70 IsPartial|16 LeaderPoint1|17 LeaderPoint2|71 HasLeader",
        [typeof(DimensionDiameter)] = "AcDbDiametricDimension|15 AngleVertex|40 LeaderLength",
        [typeof(DimensionRadius)] = "AcDbRadialDimension|15 AngleVertex|40 LeaderLength",
        [typeof(DimensionOrdinate)] = "AcDbOrdinateDimension|13 FeatureLocation|14 LeaderEndpoint",
        [typeof(CadWipeoutBase)] = "AcDbRasterImage|90 =0|10 InsertPoint|11 UVector|12 VVector|13 Size|*|70 Flags|280 ClippingState|281 Brightness|282 Contrast|283 Fade|*|290 ClipMode",
        [typeof(RasterImage)] = "340 Definition",
        [typeof(Wipeout)] = "AcDbWipeout",
        [typeof(PdfUnderlay)] = "AcDbUnderlayReference|340 Definition|10 InsertPoint|41 XScale|42 YScale|43 ZScale|50 Rotation@|210 Normal|280 Flags|281 Contrast|282 Fade|*",
        [typeof(Ole2Frame)] = "AcDbOle2Frame|70 =2|3 =Paintbrush Picture|10 UpperLeftCorner|11 LowerRightCorner|71 =2|72 =0|*",
        [typeof(ModelerGeometry)] = "AcDbModelerGeometry|70 =1|*",
        [typeof(CadLight)] = "AcDbLight|90 =1|1 Name|70 LightType|290 IsOn|63 FilterColor|291 PlotGlyph|40 Intensity|10 Position|11 Target|72 AttenuationType|292 UseAttenuationLimits|41 AttenuationStart|42 AttenuationEnd|50 HotspotAngle@|51 FalloffAngle@|293 CastShadows|73 ShadowType",
        [typeof(CadSectionObject)] = "AcDbSection|90 State|91 =0|1 Name|10 VerticalDirection|40 TopHeight|41 BottomHeight|70 IndicatorTransparency|63 IndicatorColor|*",
        [typeof(MultiLeader)] = "AcDbMLeader|270 =2|*|340 Style|90 PropertyOverrideFlags|170 PathType|91 LineColor|171 LeaderLineWeight|290 EnableLanding|291 EnableDogleg|41 LandingDistance|42 ArrowheadSize|172 ContentType|343 TextStyle|173 TextLeftAttachment|95 TextRightAttachment|174 TextAngle|175 TextAlignment|92 TextColor|292 TextFrame|93 BlockContentColor|10 BlockContentScale|176 BlockContentConnection|45 ScaleFactor|271 TextAttachmentDirection|272 TextBottomAttachment|273 TextTopAttachment",
        // Objects
        [typeof(DictionaryVariable)] = "DictionaryVariables|280 SchemaNumber|1 Value",
        [typeof(PlotSettings)] = "AcDbPlotSettings|1 PageName|2 SystemPrinterName|4 PaperSize|6 =|40 UnprintableMargin|44 PaperWidth|45 PaperHeight|46 PlotOriginX|47 PlotOriginY|48 WindowLowerLeftX|49 WindowLowerLeftY|140 WindowUpperLeftX|141 WindowUpperLeftY|142 NumeratorScale|143 DenominatorScale|70 Flags|72 PaperUnits|73 PaperRotation|74 PlotType|7 StyleSheet|75 StandardScaleType|147 StandardScale|76 =0|77 =2|78 =300|148 =0|149 =0",
        [typeof(Layout)] = "AcDbLayout|1 Name|70 LayoutFlags|71 TabOrder|10 MinLimits|11 MaxLimits|12 InsertionBasePoint|14 MinExtents|15 MaxExtents|146 Elevation|13 Origin|16 XAxis|17 YAxis|76 =0|330 AssociatedBlock",
        [typeof(Group)] = "AcDbGroup|300 Description|70 IsUnnamed|71 Selectable|*",
        [typeof(MLineStyle)] = "AcDbMlineStyle|2 Name|70 Flags|3 Description|62 FillColor|51 StartAngle@|52 EndAngle@|*",
        [typeof(MultiLeaderStyle)] = "AcDbMLeaderStyle|179 =2|170 ContentType|171 =1|172 =0|90 MaxLeaderSegmentsPoints|40 =0|41 =0|173 PathType|91 =-1056964608|92 =-2|290 EnableLanding|42 LandingGap|291 EnableDogleg|43 LandingDistance|3 =|341 Arrowhead|44 ArrowheadSize|300 =|342 TextStyle|174 TextLeftAttachment|178 TextRightAttachment|175 =1|176 =0|93 =-1056964608|45 TextHeight|292 =0|297 =0|46 =4|343 BlockContent|94 =-1056964608|47 =1|49 =1|140 =1|294 =1|141 =0|177 =0|142 ScaleFactor|295 =0|296 IsAnnotative|143 =3.75|271 =0|272 =9|273 =9",
        [typeof(Material)] = "AcDbMaterial|1 Name|2 Description|71 DiffuseColorMethod|91 DiffuseColor|3 DiffuseMapFileName",
        [typeof(ImageDefinition)] = "AcDbRasterImageDef|90 =0|1 FileName|10 Size|11 DefaultSize|280 IsLoaded|281 =0",
        [typeof(PdfUnderlayDefinition)] = "AcDbUnderlayDefinition|1 File|2 Page",
        [typeof(Scale)] = "AcDbScale|70 =0|300 Name|140 PaperUnits|141 DrawingUnits|290 IsUnitScale",
        [typeof(TableStyle)] = "AcDbTableStyle|3 Description|70 =0|71 =0|40 HorizontalCellMargin|41 VerticalCellMargin|280 =0|281 =0|*",
        [typeof(WipeoutVariables)] = "AcDbWipeoutVariables|70 DisplayImageFrame",
        [typeof(XRecord)] = "AcDbXrecord|280 CloningFlags|*",
        [typeof(CadDictionary)] = "AcDbDictionary|280 HardOwnerFlag|281 ClonningFlags|*",
        [typeof(CadDictionaryWithDefault)] = "AcDbDictionaryWithDefault|340 DefaultEntry",
        [typeof(SortEntitiesTable)] = "AcDbSortentsTable|330 BlockOwner|*",
        // Table entries
        [typeof(AppId)] = "AcDbRegAppTableRecord|2 Name|70 StandardFlags",
        [typeof(Layer)] = "AcDbLayerTableRecord|2 Name|70 StandardFlags|*|6 LineType|290 PlotFlag|370 LineWeight|390 PlotStyleHandle|347 Material",
        [typeof(LineType)] = "AcDbLinetypeTableRecord|2 Name|70 StandardFlags|3 Description|72 =65|*",
        [typeof(TextStyle)] = "AcDbTextStyleTableRecord|2 Name|70 StandardFlags|40 Height|41 Width|50 ObliqueAngle@|71 MirrorFlag|42 LastHeight|3 Filename|4 BigFontFilename",
        [typeof(DimensionStyle)] = "AcDbDimStyleTableRecord|2 Name|70 StandardFlags|3 Suffix|40 ScaleFactor|41 ArrowheadSize|42 ExtensionLineOffset|43 DimensionLineIncrement|44 ExtensionLineExtension|45 Roundoff|140 TextHeight|141 CenterMarkSize|142 TickSize|144 MeasurementScaleFactor|147 DimensionLineGap|73 InsideTextHorizontal|74 OutsideTextHorizontal|75 SuppressFirstExtension|76 SuppressSecondExtension|77 VerticalTextPosition|78 ZeroSuppression|79 AngularUnitFormat|173 SeparateArrows|179 AngularPrecision|271 LinearPrecision|275 AngleFormat|277 LinearUnitFormat|278 DecimalSeparator|279 TextMove|281 SuppressFistArrow|282 SuppressSecondArrow|340 Style|341 LeaderArrowBlock|342 ArrowBlock|343 ArrowBlock1|344 ArrowBlock2|90 ArcSymbol",
        [typeof(BlockRecord)] = "AcDbBlockTableRecord|2 Name|340 Layout|70 Units|280 IsExplodable|281 CanScale",
        [typeof(UCS)] = "AcDbUCSTableRecord|2 Name|70 StandardFlags|10 Origin|11 XAxis|12 YAxis|79 =0|146 =0",
        [typeof(VPort)] = "AcDbViewportTableRecord|2 Name|70 StandardFlags|10 BottomLeft|11 TopRight|12 Center|13 =0,0|14 =0.5,0.5|15 =0.5,0.5|16 Direction|17 Target|40 ViewHeight|41 AspectRatio|42 =50|43 =0|44 =0|50 =0|51 TwistAngle@|71 =0|72 =1000|73 =1|74 =3|75 =0|76 =0|77 =0|78 =0|281 RenderMode|65 =1|110 =0,0,0|111 =1,0,0|112 =0,1,0|79 =0|146 =0|348 VisualStyle",
        [typeof(View)] = "AcDbViewTableRecord|2 Name|70 StandardFlags|40 Height|10 Center|41 Width|11 Direction|12 Target|42 LensLength|43 FrontClipping|44 BackClipping|50 Angle@|71 ViewMode|281 =0|72 =0",
    };

    private static readonly Dictionary<Type, List<DxfField>> cache = [];

    /// <summary>The fields of a type: those of its base types first.</summary>
    public static List<DxfField> For(Type type)
    {
        lock (cache)
        {
            if (cache.TryGetValue(type, out var known)) return known;
            var result = type.BaseType is { } b && b != typeof(object) ? [.. For(b)] : new List<DxfField>();
            var generic = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            if (Specs.TryGetValue(type, out var spec) || Specs.TryGetValue(generic, out spec))
                foreach (var token in spec.Split('|'))
                {
                    if (token.StartsWith("AcDb") || token == "DictionaryVariables") { result.Add(new(100, token, null, false, null)); continue; }
                    if (token == "*") { result.Add(new(-1, result.LastOrDefault(f => f.Marker is not null)?.Marker, null, false, null)); continue; }
                    int space = token.IndexOf(' ');
                    int code = int.Parse(token[..space], Inv);
                    string name = token[(space + 1)..];
                    if (name.StartsWith('=')) { result.Add(new(code, null, null, false, name[1..])); continue; }
                    bool degrees = name.EndsWith('@');
                    name = name.TrimEnd('@');
                    var member = (MemberInfo?)type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidOperationException($"{type.Name}.{name} has no member for code {code}.");
                    result.Add(new(code, null, member, degrees, null));
                }
            return cache[type] = result;
        }
    }

    public static string Number(double value) =>
        double.IsFinite(value) ? value.ToString(Math.Abs(value) is > 1e15 or < 1e-10 and > 0 ? "E16" : "0.0###############", Inv) : "0.0";
    public static double ToDouble(string value) => double.TryParse(value.Trim(), NumberStyles.Float, Inv, out var d) ? d : 0;
    public static long ToLong(string value) => long.TryParse(value.Trim(), NumberStyles.Integer, Inv, out var l) ? l : (long)ToDouble(value);
    public static ulong ToHandle(string value) => ulong.TryParse(value.Trim(), NumberStyles.HexNumber, Inv, out var h) ? h : 0;

    /// <summary>The value type of a group code (for XRecord entries and raw groups).</summary>
    public static object Typed(int code, string value) => code switch
    {
        >= 10 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 460 and <= 469 or >= 1010 and <= 1059 => ToDouble(value),
        >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or >= 370 and <= 389 or >= 400 and <= 409 or >= 1060 and <= 1070 => (short)ToLong(value),
        >= 90 and <= 99 or >= 420 and <= 429 or >= 440 and <= 449 or 1071 => (int)ToLong(value),
        >= 160 and <= 169 or >= 450 and <= 459 => ToLong(value),
        >= 290 and <= 299 => ToLong(value) != 0,
        >= 320 and <= 369 or >= 390 and <= 399 or >= 480 and <= 481 or 105 or 5 or 1005 => ToHandle(value),
        _ => value,
    };

    public static string Format(object? value) => value switch
    {
        null => "",
        double d => Number(d),
        float f => Number(f),
        bool b => b ? "1" : "0",
        ulong h => h.ToString("X", Inv),
        byte[] bytes => Convert.ToHexString(bytes),
        Enum e => Convert.ToInt64(e, Inv).ToString(Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => value.ToString() ?? "",
    };
}
