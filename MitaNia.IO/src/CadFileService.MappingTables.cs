/*
 * Holds the lookup tables that translate drawing settings between ACadSharp objects and the string
 * or enum forms on the JSON side. Most tables pair a name with a reader that turns a property into
 * a string through CadJson and a writer that parses a string back into it. Others map enums to bit
 * values or label strings, or hold shared JsonSerializerOptions instances. All fields are static
 * readonly and built once when the type initializes, so any table that derives from another must
 * keep its declaration order.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Entities.Dimensions;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Objects.TableContentColumns;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using ACadSharp.XData;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>
    /// Dimension style variables, each pairing a name with a reader that renders a DimensionStyle
    /// property as text and a writer that parses text back with the matching CadJson helper (Dbl,
    /// Short, B, Chars or an enum S&lt;T&gt;). The last five entries have a null writer, so they
    /// are read-only and a caller must test Write before invoking it. DIMPOST is assigned the raw
    /// string without parsing.
    /// </summary>
    private static readonly (string Name, Func<DimensionStyle, string> Read, Action<DimensionStyle, string>? Write)[] DimStyleMap =
    [
        ("DIMASZ", d => CadJson.S(d.ArrowheadSize), (d, v) => d.ArrowheadSize = CadJson.Dbl(v)),
        ("DIMTXT", d => CadJson.S(d.TextHeight), (d, v) => d.TextHeight = CadJson.Dbl(v)),
        ("DIMEXO", d => CadJson.S(d.ExtensionLineOffset), (d, v) => d.ExtensionLineOffset = CadJson.Dbl(v)),
        ("DIMEXE", d => CadJson.S(d.ExtensionLineExtension), (d, v) => d.ExtensionLineExtension = CadJson.Dbl(v)),
        ("DIMGAP", d => CadJson.S(d.DimensionLineGap), (d, v) => d.DimensionLineGap = CadJson.Dbl(v)),
        ("DIMCEN", d => CadJson.S(d.CenterMarkSize), (d, v) => d.CenterMarkSize = CadJson.Dbl(v)),
        ("DIMDEC", d => CadJson.S(d.LinearPrecision), (d, v) => d.LinearPrecision = CadJson.Short(v)),
        ("DIMADEC", d => CadJson.S(d.AngularPrecision), (d, v) => d.AngularPrecision = CadJson.Short(v)),
        ("DIMDSEP", d => CadJson.Chars(d.DecimalSeparator), (d, v) => d.DecimalSeparator = CadJson.Chars(v)),
        ("DIMSCALE", d => CadJson.S(d.ScaleFactor), (d, v) => d.ScaleFactor = CadJson.Dbl(v)),
        ("DIMLFAC", d => CadJson.S(d.MeasurementScaleFactor), (d, v) => d.MeasurementScaleFactor = CadJson.Dbl(v)),
        ("DIMTAD", d => CadJson.S(d.VerticalTextPosition), (d, v) => d.VerticalTextPosition = CadJson.S<TextVerticalAlignment>(v)),
        ("DIMZIN", d => CadJson.S(d.ZeroSuppression), (d, v) => d.ZeroSuppression = CadJson.S<ZeroSuppression>(v)),
        ("DIMAZIN", d => CadJson.S(d.AngularUnitFormat), (d, v) => d.AngularUnitFormat = CadJson.S<AngularZeroSuppression>(v)),
        ("DIMPOST", d => CadJson.S(d.Suffix), (d, v) => d.Suffix = v),
        ("DIMTIH", d => CadJson.S(d.InsideTextHorizontal), (d, v) => d.InsideTextHorizontal = CadJson.B(v)),
        ("DIMTOH", d => CadJson.S(d.OutsideTextHorizontal), (d, v) => d.OutsideTextHorizontal = CadJson.B(v)),
        ("DIMDLI", d => CadJson.S(d.DimensionLineIncrement), (d, v) => d.DimensionLineIncrement = CadJson.Dbl(v)),
        ("DIMDLE", d => CadJson.S(d.ExtensionLineOffsetBaseline), (d, v) => d.ExtensionLineOffsetBaseline = CadJson.Dbl(v)),
        ("DIMRND", d => CadJson.S(d.Roundoff), (d, v) => d.Roundoff = CadJson.Dbl(v)),
        ("DIMLUNIT", d => CadJson.S(d.LinearUnitFormat), (d, v) => d.LinearUnitFormat = CadJson.S<LinearUnitFormat>(v)),
        ("DIMAUNIT", d => CadJson.S(d.AngleFormat), (d, v) => d.AngleFormat = CadJson.S<AngularUnitFormat>(v)),
        ("DIMTSZ", d => CadJson.S(d.TickSize), (d, v) => d.TickSize = CadJson.Dbl(v)),
        ("DIMSE1", d => CadJson.S(d.SuppressFirstExtension), (d, v) => d.SuppressFirstExtension = CadJson.B(v)),
        ("DIMSE2", d => CadJson.S(d.SuppressSecondExtension), (d, v) => d.SuppressSecondExtension = CadJson.B(v)),
        ("DIMSD1", d => CadJson.S(d.SuppressFistArrow), (d, v) => d.SuppressFistArrow = CadJson.B(v)),
        ("DIMSD2", d => CadJson.S(d.SuppressSecondArrow), (d, v) => d.SuppressSecondArrow = CadJson.B(v)),
        ("DIMSAH", d => CadJson.S(d.SeparateArrows), (d, v) => d.SeparateArrows = CadJson.B(v)),
        ("DIMARCSYM", d => CadJson.S(d.ArcSymbol), (d, v) => d.ArcSymbol = CadJson.S<ArcSymbol>(v)),
        ("DIMTMOVE", d => CadJson.S(d.TextMove), (d, v) => d.TextMove = CadJson.S<TextMovement>(v)),
        ("DIMBLK", d => CadJson.S(d.ArrowBlock), null),
        ("DIMBLK1", d => CadJson.S(d.ArrowBlock1), null),
        ("DIMBLK2", d => CadJson.S(d.ArrowBlock2), null),
        ("DIMLDRBLK", d => CadJson.S(d.LeaderArrowBlock), null),
        ("DIMTXSTY", d => CadJson.S(d.TextStyleName), null),
    ];

    /// <summary>
    /// Compact, unindented options, kept as one shared instance; after a JsonSerializerOptions
    /// instance has been used for serialization it can no longer be changed, so settings belong in
    /// this initializer.
    /// </summary>
    private static readonly JsonSerializerOptions ArrayJson56 = new() { WriteIndented = false };
    /// <summary>
    /// Indented output, and on reading, property names match whatever their casing, so a key "name"
    /// fills a property Name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Short text label for each drawing unit; a unit missing from this dictionary has no label,
    /// and an indexer lookup for it throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<UnitsType, string> UnitLabels = new()
    {
        [UnitsType.Unitless] = "unitless", [UnitsType.Inches] = "in", [UnitsType.Feet] = "ft", [UnitsType.Miles] = "mi",
        [UnitsType.Millimeters] = "mm", [UnitsType.Centimeters] = "cm", [UnitsType.Meters] = "m", [UnitsType.Kilometers] = "km",
        [UnitsType.Microinches] = "uin", [UnitsType.Mils] = "mil", [UnitsType.Yards] = "yd", [UnitsType.Angstroms] = "angstrom",
        [UnitsType.Nanometers] = "nm", [UnitsType.Microns] = "um", [UnitsType.Decimeters] = "dm", [UnitsType.Decameters] = "dam", [UnitsType.Hectometers] = "hm",
        [UnitsType.Gigameters] = "Gm", [UnitsType.AstronomicalUnits] = "au", [UnitsType.LightYears] = "ly", [UnitsType.Parsecs] = "pc",
        [UnitsType.USSurveyFeet] = "usft", [UnitsType.USSurveyInch] = "usin", [UnitsType.USSurveyYard] = "usyd", [UnitsType.USSurveyMile] = "usmi",
    };

    /// <summary>
    /// Reverse of UnitLabels, matched ignoring case, so "MM" and "mm" both give Millimeters. It
    /// must stay declared after UnitLabels in this file, because static initializers run in textual
    /// order and UnitLabels would still be null otherwise. Two labels that are equal ignoring case
    /// would make ToDictionary throw and the whole type fail to initialize.
    /// </summary>
    private static readonly Dictionary<string, UnitsType> UnitsByLabel =
        UnitLabels.ToDictionary(p => p.Value, p => p.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs each JSON gradient name with its ACAD counterpart. It is stored as an array of pairs
    /// instead of a dictionary, so either column can be searched, and no comparer is attached, so
    /// matches depend on exact case.
    /// </summary>
    private static readonly (string Json, string Acad)[] GradientNames =
    [
        ("LINEAR", "GR_LINEAR"), ("CYLINDER", "GR_CYLIN"), ("INVCYLINDER", "GR_INVCYL"),
        ("SPHERICAL", "GR_SPHER"), ("HEMISPHERICAL", "GR_HEMISP"), ("CURVED", "GR_CURVED"),
        ("INVSPHERICAL", "GR_INVSPH"), ("INVHEMISPHERICAL", "GR_INVHEM"), ("INVCURVED", "GR_INVCUR"),
    ];

    /// <summary>
    /// Element arrays for a few named line patterns, looked up ignoring case, so "dashed" finds the
    /// DASHED entry. The arrays are shared instances, so altering one changes it for every later
    /// lookup.
    /// </summary>
    private static readonly Dictionary<string, double[]> BuiltInLinePatterns37 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DASHED"] = new[] { 6.0, -3.0 }, ["HIDDEN"] = new[] { 3.0, -1.5 }, ["CENTER"] = new[] { 12.0, -3.0, 3.0, -3.0 }, ["DOT"] = new[] { 0.0, -3.0 },
    };

    /// <summary>
    /// Associates each layer state property with one bit of an integer mask. Combining flags sums
    /// their bits, for example OnOff plus Locked gives 1 + 4 = 5, and a mask of 5 sets exactly
    /// those two. No property here uses the value 16, so that bit maps to nothing.
    /// </summary>
    private static readonly (CadLayerStateProperties56 Json, int Acad)[] LayerStateMask56 =
    [
        (CadLayerStateProperties56.OnOff, 1), (CadLayerStateProperties56.Frozen, 2), (CadLayerStateProperties56.Locked, 4), (CadLayerStateProperties56.Plot, 8),
        (CadLayerStateProperties56.Color, 32), (CadLayerStateProperties56.LineType, 64), (CadLayerStateProperties56.LineWeight, 128),
    ];

    /// <summary>
    /// One bit per multiline cap flag, from 1 up to 32. A value of 0b00101 carries the bits 1 and
    /// 4, which give StartSquareCap and StartRoundCap.
    /// </summary>
    private static readonly (int Bits, MLineStyleFlags Flag)[] MLineCaps56 =
    [
        (0b00001, MLineStyleFlags.StartSquareCap), (0b00010, MLineStyleFlags.EndSquareCap), (0b00100, MLineStyleFlags.StartRoundCap),
        (0b01000, MLineStyleFlags.EndRoundCap), (0b10000, MLineStyleFlags.StartInnerArcsCap), (0b100000, MLineStyleFlags.EndInnerArcsCap),
    ];

    /// <summary>
    /// Header variables, each with a name, a reader producing text and a writer parsing text into
    /// the CadHeader property. Unlike DimStyleMap, every writer here is non-null, so every entry
    /// can be both read and written. The point entries parse through P2 for two-dimensional limits
    /// and P3 for the insertion base point, and the USERI entries are stored as short values.
    /// </summary>
    private static readonly (string Name, Func<CadHeader, string> Read, Action<CadHeader, string> Write)[] HeaderVariables =
    [
        ("LTSCALE", h => CadJson.S(h.LinetypeScale), (h, v) => h.LinetypeScale = CadJson.Dbl(v)),
        ("CELTSCALE", h => CadJson.S(h.CurrentEntityLinetypeScale), (h, v) => h.CurrentEntityLinetypeScale = CadJson.Dbl(v)),
        ("PDMODE", h => CadJson.S(h.PointDisplayMode), (h, v) => h.PointDisplayMode = CadJson.Short(v)),
        ("PDSIZE", h => CadJson.S(h.PointDisplaySize), (h, v) => h.PointDisplaySize = CadJson.Dbl(v)),
        ("LUNITS", h => CadJson.S(h.LinearUnitFormat), (h, v) => h.LinearUnitFormat = CadJson.S<LinearUnitFormat>(v)),
        ("AUNITS", h => CadJson.S(h.AngularUnit), (h, v) => h.AngularUnit = CadJson.S<AngularUnitFormat>(v)),
        ("ANGBASE", h => CadJson.S(h.AngleZero), (h, v) => h.AngleZero = CadJson.Dbl(v)),
        ("FILLETRAD", h => CadJson.S(h.FilletRadius), (h, v) => h.FilletRadius = CadJson.Dbl(v)),
        ("CHAMFERA", h => CadJson.S(h.ChamferDist1), (h, v) => h.ChamferDist1 = CadJson.Dbl(v)),
        ("CHAMFERB", h => CadJson.S(h.ChamferDist2), (h, v) => h.ChamferDist2 = CadJson.Dbl(v)),
        ("MIRRTEXT", h => CadJson.S(h.MirrorText), (h, v) => h.MirrorText = CadJson.B(v)),
        ("FILLMODE", h => CadJson.S(h.FillMode), (h, v) => h.FillMode = CadJson.B(v)),
        ("LWDISPLAY", h => CadJson.S(h.ShowLineWeight), (h, v) => h.ShowLineWeight = CadJson.B(v)),
        ("LIMCHECK", h => CadJson.S(h.LimitCheckingEnabled), (h, v) => h.LimitCheckingEnabled = CadJson.B(v)),
        ("QTEXTMODE", h => CadJson.S(h.QuickTextEnabled), (h, v) => h.QuickTextEnabled = CadJson.B(v)),
        ("REGENMODE", h => CadJson.S(h.RegenerationEnabled), (h, v) => h.RegenerationEnabled = CadJson.B(v)),
        ("PLINEGEN", h => CadJson.S(h.PolylineLinetypePatternGenerated), (h, v) => h.PolylineLinetypePatternGenerated = CadJson.B(v)),
        ("PLINEWID", h => CadJson.S(h.DefaultPolylineWidth), (h, v) => h.DefaultPolylineWidth = CadJson.Dbl(v)),
        ("SKETCHINC", h => CadJson.S(h.SketchIncrement), (h, v) => h.SketchIncrement = CadJson.Dbl(v)),
        ("TEXTSIZE", h => CadJson.S(h.TextHeight), (h, v) => h.TextHeight = CadJson.Dbl(v)),
        ("THICKNESS", h => CadJson.S(h.Thickness), (h, v) => h.Thickness = CadJson.Dbl(v)),
        ("LATITUDE", h => CadJson.S(h.Latitude), (h, v) => h.Latitude = CadJson.Dbl(v)),
        ("LONGITUDE", h => CadJson.S(h.Longitude), (h, v) => h.Longitude = CadJson.Dbl(v)),
        ("NORTHDIRECTION", h => CadJson.S(h.NorthDirection), (h, v) => h.NorthDirection = CadJson.Dbl(v)),
        ("SURFU", h => CadJson.S(h.SurfaceResolutionM), (h, v) => h.SurfaceResolutionM = CadJson.I(v)),
        ("SURFV", h => CadJson.S(h.SurfaceResolutionN), (h, v) => h.SurfaceResolutionN = CadJson.I(v)),
        ("MEASUREMENT", h => CadJson.S(h.DrwgMeasurement), (h, v) => h.DrwgMeasurement = CadJson.S<DrawingMeasurement>(v)),
        ("USERI1", h => CadJson.S(h.I1), (h, v) => h.I1 = CadJson.Short(v)),
        ("USERI2", h => CadJson.S(h.I2), (h, v) => h.I2 = CadJson.Short(v)),
        ("USERI3", h => CadJson.S(h.I3), (h, v) => h.I3 = CadJson.Short(v)),
        ("USERI4", h => CadJson.S(h.I4), (h, v) => h.I4 = CadJson.Short(v)),
        ("USERI5", h => CadJson.S(h.I5), (h, v) => h.I5 = CadJson.Short(v)),
        ("LIMMIN", h => CadJson.S(h.MinimumDrawingBoundaries), (h, v) => h.MinimumDrawingBoundaries = CadJson.P2(v)),
        ("LIMMAX", h => CadJson.S(h.MaximumDrawingBoundaries), (h, v) => h.MaximumDrawingBoundaries = CadJson.P2(v)),
        ("INSBASE", h => CadJson.S(h.PsInsertionBasePoint), (h, v) => h.PsInsertionBasePoint = CadJson.P3(v)),
    ];

    /// <summary>
    /// Drawing summary fields by name. Readers pass through CadJson.S, while writers assign the
    /// incoming string unchanged, so no parsing can fail on this side.
    /// </summary>
    private static readonly (string Name, Func<CadSummaryInfo, string> Read, Action<CadSummaryInfo, string> Write)[] SummaryFields44 =
    [
        ("TITLE", s => CadJson.S(s.Title), (s, v) => s.Title = v),
        ("SUBJECT", s => CadJson.S(s.Subject), (s, v) => s.Subject = v),
        ("AUTHOR", s => CadJson.S(s.Author), (s, v) => s.Author = v),
        ("KEYWORDS", s => CadJson.S(s.Keywords), (s, v) => s.Keywords = v),
        ("COMMENTS", s => CadJson.S(s.Comments), (s, v) => s.Comments = v),
        ("LASTSAVEDBY", s => CadJson.S(s.LastSavedBy), (s, v) => s.LastSavedBy = v),
        ("REVISIONNUMBER", s => CadJson.S(s.RevisionNumber), (s, v) => s.RevisionNumber = v),
        ("HYPERLINKBASE", s => CadJson.S(s.HyperlinkBase), (s, v) => s.HyperlinkBase = v),
    ];

    /// <summary>
    /// Another compact serializer options instance, separate from ArrayJson56, so settings for one
    /// output can change without affecting the other.
    /// </summary>
    private static readonly JsonSerializerOptions StateOptions = new() { WriteIndented = false };
    /// <summary>
    /// Application names kept in one set, matched ignoring case, so a membership test needs only a
    /// single lookup.
    /// </summary>
    private static readonly HashSet<string> OwnApps = new(StringComparer.OrdinalIgnoreCase) { VectorCadApp, HyperlinkApp, HatchBackgroundApp };

    /// <summary>
    /// Material names treated as built in, matched ignoring case, so "bylayer" counts the same as
    /// "ByLayer".
    /// </summary>
    private static readonly HashSet<string> BuiltInMaterials = new(StringComparer.OrdinalIgnoreCase) { "ByLayer", "ByBlock", "Global" };
}
