/*
 * Holds every property a drawing object can carry in one flat, mutable class, whatever its kind.
 * Which members are meaningful depends on Kind. The nullable lists and strings stay null when a
 * kind does not use them. Bounds is the only computed member. It recomputes the plan extents on
 * every read by passing this single object to Geometry.Bounds, and JsonIgnore keeps it out of
 * System.Text.Json output.
 */
namespace MitaNia.Core;

/// <summary>One drawing object. Its kind says which of the members below carry its geometry;
/// <see cref="Geometry.Copy"/> copies every member and <c>CadEntityCompare</c> compares them.
/// A class, not a record: entities are told apart by reference.</summary>
public sealed class CadEntity
{
    /// <summary>
    /// Each new instance draws a fresh Guid. When System.Text.Json reads a stored object, the
    /// stored Id replaces it through the setter, so an id survives a save and load.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public EntityKind Kind { get; set; }
    /// <summary>
    /// Defaults to layer "0", so an object built without a layer still names one.
    /// </summary>
    public string Layer { get; set; } = "0";
    /// <summary>
    /// Null means no colour was set on the object itself.
    /// </summary>
    public string? Color { get; set; }
    public double Thickness { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, so an unset scale leaves line patterns at their natural size.
    /// </summary>
    public double LineTypeScale { get; set; } = 1;
    /// <summary>
    /// Never null by default, unlike the optional lists further down, so code can add points
    /// without creating the list first.
    /// </summary>
    public List<CadPoint> Points { get; set; } = new();
    public CadPoint Center { get; set; }
    public double Radius { get; set; }
    public double RadiusY { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public double Rotation { get; set; }
    public string Text { get; set; } = "";
    public double Height { get; set; }
    public bool Closed { get; set; }
    public CadDimensionMode DimensionMode { get; set; }
    public double DimensionAngle { get; set; }
    /// <summary>
    /// Starts as an empty list although the type is nullable, so a fresh object has no loops rather
    /// than null. A null value only appears when it is assigned or read back from storage.
    /// </summary>
    public List<List<CadPoint>>? HatchLoops { get; set; } = [];
    public CadNativeObject? Native { get; set; }
    public CadSourceLink? Source { get; set; }
    public string? LineType { get; set; }
    /// <summary>
    /// Nullable like Transparency below, so null can be told apart from an explicit 0.
    /// </summary>
    public int? LineWeight { get; set; }
    public int? Transparency { get; set; }
    public List<double>? Bulges { get; set; }
    public double Width { get; set; }
    public List<double>? StartWidths { get; set; }
    public List<double>? EndWidths { get; set; }
    public int Degree { get; set; }
    public List<double>? Knots { get; set; }
    public List<double>? Weights { get; set; }
    public List<CadPoint>? FitPoints { get; set; }
    public string? AttributeTag { get; set; }
    public string? AttributePrompt { get; set; }
    public bool IsAttributeDefinition { get; set; }
    /// <summary>
    /// Kept as a plain int bit set with no flag enum.
    /// </summary>
    public int AttributeFlags { get; set; }
    public string? HatchPattern { get; set; }
    public double HatchScale { get; set; }
    public double HatchAngle { get; set; }
    public CadPoint HatchOrigin { get; set; }
    public bool HatchDouble { get; set; }
    public int HatchStyle { get; set; }
    public List<CadHatchLine>? HatchLines { get; set; }
    public string? GradientName { get; set; }
    public string? GradientColor2 { get; set; }
    public double GradientAngle { get; set; }
    public bool GradientShifted { get; set; }
    public string? HatchBackground { get; set; }
    public List<CadHatchArea>? HatchAreas { get; set; }
    public string? MLineStyle { get; set; }
    public List<double>? MLineOffsets { get; set; }
    public double MLineScale { get; set; }
    public int MLineJustification { get; set; }
    public List<CadMLineBreak>? MLineBreaks { get; set; }
    public string? TextStyle { get; set; }
    public int TextHAlign { get; set; }
    public int TextVAlign { get; set; }
    public double TextWidthFactor { get; set; }
    public double TextOblique { get; set; }
    public int TextMirror { get; set; }
    public bool IsMText { get; set; }
    public double TextWidth { get; set; }
    public double TextDefinedHeight { get; set; }
    public double LineSpacing { get; set; }
    public string? TextKind { get; set; }
    public bool TextMask { get; set; }
    public bool TextFrame { get; set; }
    public string? TextMaskColor { get; set; }
    public double TextMaskScale { get; set; }
    public CadArcTextOptions? ArcText { get; set; }
    public CadMTextColumns? MTextColumns { get; set; }
    public string? DimensionStyle { get; set; }
    /// <summary>
    /// Keys and values are plain strings and are not interpreted by this class.
    /// </summary>
    public Dictionary<string, string>? DimensionOverrides { get; set; }
    public CadPoint? DimensionTextPosition { get; set; }
    public double DimensionTextRotation { get; set; }
    public double DimensionOblique { get; set; }
    public double DimensionHorizontal { get; set; }
    public string? DimensionInspect { get; set; }
    public CadPoint? DimensionJog { get; set; }
    public List<CadPoint>? DimensionBreaks { get; set; }
    /// <summary>
    /// Holds Guid values, the same type as Id.
    /// </summary>
    public List<Guid>? Associations { get; set; }
    public List<List<CadPoint>>? LeaderLines { get; set; }
    public string? LeaderStyle { get; set; }
    public List<string>? AnnotationScales { get; set; }
    public CadTable? Table { get; set; }
    public string? FieldCode { get; set; }
    public string? Constraint { get; set; }
    /// <summary>
    /// Integer indices paired with the Constraint text.
    /// </summary>
    public List<int>? ConstraintVertices { get; set; }
    public string? ImagePath { get; set; }
    public string? ImageKind { get; set; }
    public string? ImagePage { get; set; }
    public List<CadPoint>? ClipBoundary { get; set; }
    public bool ClipInverted { get; set; }
    public bool ClipDisabled { get; set; }
    /// <summary>
    /// These three stay null when unset, so 0 remains a real setting.
    /// </summary>
    public int? ImageBrightness { get; set; }
    public int? ImageContrast { get; set; }
    public int? ImageFade { get; set; }
    public bool ImageTransparent { get; set; }
    public List<string>? UnderlayHiddenLayers { get; set; }
    public string? Hyperlink { get; set; }

    /// <summary>The extents in plan; not stored.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public CadBounds Bounds => Geometry.Bounds([this]);
}
