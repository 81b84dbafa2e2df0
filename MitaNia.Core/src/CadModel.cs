/*
 * Declares the shared vocabulary of the CAD core: enumerations for commands, prompts, grips,
 * snaps, dimensions, plotting, layers, Lisp values and entity kinds, plus an options record for
 * text laid along an arc and three host interfaces. None of it holds logic or state. Other code
 * supplies the host implementations, through which the core exchanges views and images, files and
 * documents, and Lisp session variables.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Numerics;
using System.IO.Compression;
using System.Text.Json;

namespace MitaNia.Core;

/// <summary>
/// Each member has its own bit, so a command can accept several kinds of input in one mask, for
/// example Point | Number gives 3, and a test such as (mask &amp; CadCommandInputs.Text) != 0
/// checks one kind.
/// </summary>
[Flags]
public enum CadCommandInputs
{
    None = 0, Point = 1, Number = 2, Text = 4, Option = 8, Selection = 16, EntityPick = 32, Confirm = 64,
    /// <summary>
    /// These aliases share bits with Text (4) and EntityPick (32), so masks built from either name
    /// are the same value.
    /// </summary>
    String = Text, Entity = EntityPick,
}

/// <summary>
/// As a positional record it compares by value, so two option sets with equal fields count as
/// equal; omitted arguments take the defaults shown, with Alignment as the only non-zero default.
/// </summary>
public sealed record CadArcTextOptions(
    int Alignment = 1,
    bool Concave = false,
    bool Inward = false,
    double Offset = 0,
    double LeftOffset = 0,
    double RightOffset = 0,
    double Spacing = 0);

public enum CadArrayType
{
    Rectangular = 0, Polar = 1, Path = 2,
}

public enum CadCellDataType56
{
    General = 0, Angle = 1, Currency = 2, Date = 3, Decimal = 4, Percentage = 5, Point = 6, Text = 7, Whole = 8,
}

public enum CadDclImageKind
{
    Fill = 0, Vector = 1,
}

public enum CadDimensionMode
{
    Aligned = 0, Rotated = 1, Radial = 2, Diameter = 3, Angular = 4, ArcLength = 5, Ordinate = 6, Jogged = 7, CenterMark = 8, CenterLine = 9,
}

public enum CadFindScope
{
    EntireDrawing = 0, CurrentSpace = 1, SelectedObjects = 2,
}

public enum CadGeometryErrorType
{
    Gap = 0, Overshoot = 1, Undershoot = 2, AbsoluteAngle = 3, RelativeAngle = 4,
}

public enum CadGripKind
{
    Vertex = 0, Midpoint = 1, Center = 2, Radius = 3, ArcStart = 4, ArcEnd = 5, MajorAxis = 6, MinorAxis = 7,
    Anchor = 8, DimensionFirst = 9, DimensionSecond = 10, DimensionOffset = 11, HatchVertex = 12, Array = 13,
    TextWidth = 14, Attribute = 15, TableCorner = 16, TableColumn = 17, ImageCorner = 18, ImageClip = 19,
    DimensionLine = 20, MeshVertex = 21, NativeVertex = 22, HatchEdge = 23, NativeEdge = 24, NativeCenter = 25,
    NativeRound = 26, PrimitivePoint = 27, PrimitiveArrow = 28, TextHeight = 29, EllipseArcEnd = 30,
    HelixPoint = 31, HelixArrow = 32, LeaderLanding = 33, SplineMethod = 34, SectionFlip = 35, SectionMenu = 36,
    LightCone = 37, LeaderText = 38, LightArrow = 39, Module = 40,
    /// <summary>
    /// These aliases reuse existing values, so formatting such a value with ToString may give
    /// either name, and a switch cannot list an alias beside the member it copies.
    /// </summary>
    StartGrip = ArcStart, Angle = ArcEnd, DimensionPoint = DimensionFirst, DimensionMeasurementPoint = DimensionSecond,
}

public enum CadInputKind
{
    Point = 0, Distance = 1, Angle = 2, Real = 3, Integer = 4, String = 5, Keyword = 6, Selection = 7, Entity = 8,
}

public enum CadInputStatus
{
    Ok = 0, Keyword = 1, None = 2,
    /// Other names callers give an answered prompt; Esc ends the command with CadCommandCanceledException, so no answer carries Cancel.
    String = Ok, Selection = Ok, Response = Ok, Cancel = 3,
}

public enum CadLargeHighlight
{
    Full = 0, Color = 1, GripsOnly = 2,
}

public enum CadLayerIsolationMode
{
    LockAndFade = 0, Off = 1,
}

/// <summary>
/// Only the power-of-two members name a single property; callers combine them to choose which layer
/// properties a layer state covers.
/// </summary>
[Flags]
public enum CadLayerStateProperties56
{
    /// <summary>
    /// All is 127, the sum 1 + 2 + 4 + 8 + 16 + 32 + 64 of the seven single bits, so it sets every
    /// property at once.
    /// </summary>
    None = 0, OnOff = 1, Frozen = 2, Locked = 4, Plot = 8, Color = 16, LineType = 32, LineWeight = 64, All = 127,
}

public enum CadLispInputKind
{
    Point = 0, Real = 1, Integer = 2, String = 3, Distance = 4, Angle = 5, Corner = 6,
}

public enum CadLispKind
{
    Nil = 0, Number = 1, String = 2, Symbol = 3, Cons = 4, Ename = 5, Pickset = 6, Object = 7,
}

public enum CadLispSelectionMode
{
    Database = 0, Implied = 1,
}

public enum CadLispSessionVariable
{
    GridMode = 0, SnapMode = 1, OrthoMode = 2, OsMode = 3, DynamicMode = 4, MenuBar = 5,
}

public enum CadMLineTool56
{
    ClosedCross = 0, OpenCross = 1, MergedCross = 2, ClosedTee = 3, OpenTee = 4, MergedTee = 5,
    CornerJoint = 6, AddVertex = 7, DeleteVertex = 8, CutSingle = 9, CutAll = 10, WeldAll = 11,
}

public enum CadPerformanceProfile
{
    Automatic = 0, Desktop = 1, Server = 2, Remote = 3,
}

public enum CadPlotArea
{
    Extents = 0, Display = 1, Window = 2, Layout = 3,
}

public enum CadPlotStyle
{
    Color = 0, Monochrome = 1, Grayscale = 2,
}

public enum CadPolarMethod56
{
    ItemsAndFill = 0, ItemsAndBetween = 1, FillAndBetween = 2,
}

public enum CadPrimitiveType
{
    Box = 0, Wedge = 1, Cylinder = 2, Cone = 3, Sphere = 4, Torus = 5, Pyramid = 6,
}

public enum CadPropertyEditor
{
    Text = 0, Number = 1, Choice = 2, Color = 3, ReadOnly = 4,
}

/// <summary>
/// Internal, so it stays inside this assembly and never appears in the public API.
/// </summary>
internal enum CadSnapFeatureType
{
    Point = 0, Segment = 1, Circle = 2, Ellipse = 3,
}

public enum CadSnapKind
{
    Endpoint = 0, Midpoint = 1, Center = 2, Quadrant = 3, Intersection = 4, Perpendicular = 5, Tangent = 6,
    Node = 7, Insertion = 8, GeometricCenter = 9, Nearest = 10, ApparentIntersection = 11, Extension = 12, Parallel = 13,
}

public enum CadSplitXrefs133
{
    Bind = 0, Insert = 1, Keep = 2,
}

public enum CadStandardView
{
    Top = 0, Bottom = 1, Left = 2, Right = 3, Front = 4, Back = 5, SouthWest = 6, SouthEast = 7, NorthEast = 8, NorthWest = 9,
}

public enum CadTextEditKind56
{
    MText = 0, Text = 1, Dimension = 2, Leader = 3, TableCell = 4,
}

public enum CadTheme37
{
    Dark = 0, Light = 1,
}

public enum CadVariableType
{
    Integer = 0, Real = 1, String = 2, Point2 = 3, Point3 = 4,
    /// <summary>
    /// Angle equals Real (1), so an angle variable is typed exactly as a real; code cannot tell the
    /// two apart from this value.
    /// </summary>
    Angle = Real,
}

public enum CadXbindType56
{
    Block = 0, DimStyle = 1, Layer = 2, LineType = 3, TextStyle = 4,
}

public enum CadXrefPathType56
{
    Full = 0, Relative = 1, NoPath = 2,
}

public enum EntityKind
{
    Line = 0, Polyline = 1, Circle = 2, Arc = 3, Ellipse = 4, Text = 5, Point = 6, Dimension = 7, Hatch = 8,
    Native = 9, Spline = 10, XLine = 11, Ray = 12, MLine = 13, Leader = 14, Table = 15, Image = 16,
}

/// <summary>
/// A host implements this so export code can read the current view bounds, write an image of chosen
/// objects by id and show transient graphics.
/// </summary>
public interface ICadExportHost
{
    CadBounds CurrentView { get; }
    void SaveViewImage(string path, string format, IReadOnlyCollection<Guid> objects);
    void ShowTransient(IReadOnlyList<CadEntity> graphics);
}

/// <summary>
/// The host does all file access here; Choose shows a file dialog for opening or saving, and its
/// suggested name may be left out.
/// </summary>
public interface ICadFileHost
{
    CadDocument Open(string path);
    void Save(CadDocument document, string path);
    string Choose(bool save, string title, string filter, string suggested = null);
    string ReadText(string path);
    void WriteText(string path, string text);
}

/// <summary>
/// Write takes a cancellation token so a long write can be stopped; Read takes none.
/// </summary>
public interface ICadLispSessionVariables
{
    int Read(CadLispSessionVariable variable);
    void Write(CadLispSessionVariable variable, int value, CancellationToken cancellationToken);
}

internal enum VlaSpace56
{
    Model = 0, Paper = 1, Definition = 2,
}
