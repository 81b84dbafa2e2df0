/*
 * Converts the app's CadEntity model into ACadSharp entities for a DWG write, and repairs the
 * standard tables and header of the target ACadSharp document. CreateEntity first tries the helix,
 * annotation, multiline and curve creators, then picks a case by entity kind. After the switch,
 * BaseProperties applies layer, color, line type scale and style. Shared state flows through
 * WriteContext: the native document, layer lookup and a cache of dimension styles by text height.
 * NativeFallback handles leftover native objects by building a uniquely named block, converting
 * its parts through CreateEntity and returning an Insert of it. RepairStandardEntries and
 * PromoteDependentLayers work directly on the ACadSharp document.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using MitaNia.Core;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CadEntity = MitaNia.Core.CadEntity;
using CadDocument = ACadSharp.CadDocument;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>
    /// Each check is independent and only adds an entry when its name is absent, so existing
    /// entries are left as they are; the defaults are added before the header checks below so the
    /// fallback names there can resolve.
    /// </summary>
    private static void RepairStandardEntries(CadDocument db)
    {
        if (!db.Layers.Contains(Layer.DefaultName))
            db.Layers.Add(new Layer(Layer.DefaultName));

        if (!db.LineTypes.Contains("ByLayer"))
            db.LineTypes.Add(LineType.ByLayer);
        if (!db.LineTypes.Contains("ByBlock"))
            db.LineTypes.Add(LineType.ByBlock);
        if (!db.LineTypes.Contains("Continuous"))
            db.LineTypes.Add(LineType.Continuous);

        if (!db.AppIds.Contains(AppId.DefaultName))
            db.AppIds.Add(AppId.Default);

        // With no paper space block record, a layout is added under the first free name: if
        // Layout1 and Layout2 exist, the loop stops at 3 and Layout3 is used.
        if (!db.BlockRecords.Contains(BlockRecord.PaperSpaceName))
        {
            int number = 1;
            while (db.Layouts.ContainsKey("Layout" + number.ToString(CultureInfo.InvariantCulture)))
                number++;

            db.Layouts.Add(new ACadSharp.Objects.Layout(
                "Layout" + number.ToString(CultureInfo.InvariantCulture),
                BlockRecord.PaperSpaceName));
        }

        if (!db.TextStyles.Contains(TextStyle.DefaultName))
            db.TextStyles.Add(new TextStyle(TextStyle.DefaultName));
        if (!db.DimensionStyles.Contains(DimensionStyle.DefaultName))
            db.DimensionStyles.Add(new DimensionStyle(DimensionStyle.DefaultName));
        if (!db.MLineStyles.ContainsKey(ACadSharp.Objects.MLineStyle.DefaultName))
            db.MLineStyles.Add(ACadSharp.Objects.MLineStyle.Default);
        if (!db.MLeaderStyles.ContainsKey(ACadSharp.Objects.MultiLeaderStyle.DefaultName))
            db.MLeaderStyles.Add(ACadSharp.Objects.MultiLeaderStyle.Default);

        // A null current name is replaced by "" so the lookup misses and the header falls back to
        // the default entry ensured above.
        ACadSharp.Header.CadHeader? header = db.Header;
        if (!db.Layers.Contains(header.CurrentLayerName ?? ""))
            header.CurrentLayerName = Layer.DefaultName;
        if (!db.TextStyles.Contains(header.CurrentTextStyleName ?? ""))
            header.CurrentTextStyleName = TextStyle.DefaultName;
        if (!db.DimensionStyles.Contains(header.CurrentDimensionStyleName ?? ""))
            header.CurrentDimensionStyleName = DimensionStyle.DefaultName;
        if (!db.MLineStyles.ContainsKey(header.CurrentMLineStyleName ?? ""))
            header.CurrentMLineStyleName = ACadSharp.Objects.MLineStyle.DefaultName;
        if (!db.LineTypes.Contains(header.CurrentLineTypeName ?? ""))
            header.CurrentLineTypeName = LineType.ByLayerName;

        // Looked up after the Standard text style is guaranteed to exist, so every reassigned cell
        // style gets a real entry.
        TextStyle? standardTextStyle = db.TextStyles[TextStyle.DefaultName];
        foreach (ACadSharp.Objects.TableStyle? tableStyle in db.TableStyles)
        {
            // The named cell styles are scanned together with the four built-in ones; any of these
            // may be null and is then skipped.
            foreach (ACadSharp.Objects.TableStyle.CellStyle? cellStyle in tableStyle.CellStyles.Concat(
                new[] { tableStyle.TableCellStyle, tableStyle.TitleCellStyle, tableStyle.HeaderCellStyle, tableStyle.DataCellStyle }))
            {
                if (cellStyle is null) continue;
                // A text style that is null, or whose Document is a different object than db, is
                // replaced by Standard from this document.
                if (cellStyle.TextStyle is null || !ReferenceEquals(cellStyle.TextStyle.Document, db))
                    cellStyle.TextStyle = standardTextStyle;
            }
        }
    }

    /// <summary>
    /// Each layer whose name passes IsDependentLayerName37 and is not already a DependentLayer37 is
    /// replaced by a DependentLayer37 of the same name, and every reference to the old object is
    /// moved to the new one.
    /// </summary>
    private static void PromoteDependentLayers(CadDocument db)
    {
        // ToArray takes a snapshot because the loop body removes and adds entries in db.Layers.
        foreach (Layer? layer in db.Layers
            .Where(item => item is not DependentLayer37 && IsDependentLayerName37(item.Name))
            .ToArray())
        {
            DependentLayer37 promoted = new(layer.Name)
            {
                Color = layer.Color,
                Flags = layer.Flags,
                LineType = layer.LineType,
                LineWeight = layer.LineWeight,
                PlotFlag = layer.PlotFlag,
                IsOn = layer.IsOn,
                Material = layer.Material
            };
            // The old entry is removed by name before the replacement is added under that same
            // name.
            db.Layers.Remove(layer.Name);
            db.Layers.Add(promoted);
            // Entities are matched by object identity, not by name, so the scan covers the Layer
            // of every entity in every block record, plus each Viewport's frozen layer list.
            foreach (BlockRecord? block in db.BlockRecords)
            foreach (Entity? entity in block.Entities)
            {
                if (ReferenceEquals(entity.Layer, layer))
                    entity.Layer = promoted;
                if (entity is Viewport viewport)
                    for (int i = 0; i < viewport.FrozenLayers.Count; i++)
                        if (ReferenceEquals(viewport.FrozenLayers[i], layer))
                            viewport.FrozenLayers[i] = promoted;
            }
        }
    }

    /// <summary>
    /// Copies the three stored rows in order and appends the affine row 0, 0, 0, 1.
    /// </summary>
    internal static CSMath.Matrix4 ToMatrix4(CadMatrix3D m) =>
        new(m.M00, m.M01, m.M02, m.M03, m.M10, m.M11, m.M12, m.M13,
            m.M20, m.M21, m.M22, m.M23, 0, 0, 0, 1);

    /// <summary>
    /// The transformed Z axis supplies the normal and a single scale used for X, Y and Z. Rotation
    /// is the angle of the transformed X axis inside the axes that ArbitraryAxes returns for that
    /// normal. For example, if that X axis projects to (0, 2) on those axes, Atan2(2, 0) gives π/2.
    /// </summary>
    private static Insert InsertFromMatrix(BlockRecord block, CadMatrix3D matrix, Layer layer)
    {
        CadPoint xAxis = matrix.TransformVector(CadVector.UnitX);
        CadPoint zAxis = matrix.TransformVector(CadVector.UnitZ);
        double scale = zAxis.Length3D;
        CadPoint normal = CadVector.Normalize(zAxis);
        var (worldX, worldY) = CadVector.ArbitraryAxes(normal);
        double rotation = Math.Atan2(CadVector.Dot(xAxis, worldY), CadVector.Dot(xAxis, worldX));
        // The image of the zero point is projected onto the same axes and the normal, giving
        // InsertPoint in the insert's own coordinate system.
        CadPoint origin = matrix.Transform(default);
        // A negative determinant means the matrix reflects, which is stored as a negated Y scale.
        bool mirrored = matrix.Determinant < 0;
        return new Insert(block)
        {
            Normal = new CSMath.XYZ(normal.X, normal.Y, normal.Z),
            InsertPoint = new CSMath.XYZ(CadVector.Dot(origin, worldX), CadVector.Dot(origin, worldY), CadVector.Dot(origin, normal)),
            Rotation = rotation,
            XScale = scale,
            YScale = mirrored ? -scale : scale,
            ZScale = scale,
            Layer = layer
        };
    }

    /// <summary>
    /// Tries prefix_1, prefix_2 and so on, returning the first name absent from the block records;
    /// if VC_MESH_1 is taken, the result is VC_MESH_2.
    /// </summary>
    private static string UniqueBlockName(CadDocument native, string prefix)
    {
        int number = 1;
        while (true)
        {
            string candidate = prefix + "_" + number.ToString(CultureInfo.InvariantCulture);
            if (!native.BlockRecords.Contains(candidate))
                return candidate;
            number++;
        }
    }

    /// <summary>
    /// The order of checks decides precedence: helix, annotation, multiline and curve creators win
    /// over the kind switch. Each switch case has a guard on its geometry; an entity that fails its
    /// guard reaches the default case and throws.
    /// </summary>
    private static Entity CreateEntity(CadEntity entity, WriteContext context)
    {
        // The helix base is moved into world coordinates by the native world matrix; all other
        // shape values are kept by the with expression.
        if (entity.Native is { Type: "HELIX", Helix98: { } sourceHelix } helixNative)
        {
            CadHelixShape98 shape = sourceHelix with { Base = helixNative.WorldMatrix.Transform(sourceHelix.Base) };
            CadHelix helix = new()
            {
                HasHelixData = true,
                CounterClockwise = sourceHelix.CounterClockwise,
                Constraint = 1
            };
            UpdateHelix98(helix, shape);
            return helix;
        }
        // These early returns skip BaseProperties below, so their results get no layer or color
        // from this method.
        if (CreateAnnotation42(entity, context) is { } annotation)
            return annotation;
        if (entity.Kind == EntityKind.MLine && entity.Points.Count >= 2)
            return WriteMLine39(entity, context);
        if (CreateCurve39(entity) is { } curve)
            return curve;

        Entity? output;
        switch (entity.Kind)
        {
            case EntityKind.Line when entity.Points.Count >= 2:
                output = new Line
                {
                    StartPoint = V(entity.Points[0]),
                    EndPoint = V(entity.Points[1]),
                    Thickness = entity.Thickness
                };
                break;

            // A LwPolyline is used only when every Z exactly equals the first point's Z, which
            // becomes the elevation. Z values 0 and 1e-12 already give a Polyline3D.
            case EntityKind.Polyline when entity.Points.Count >= 2:
                var startPoint = entity.Points[0];
                double elevation = startPoint.Z;
                bool planarOnly = entity.Points.All(point => point.Z == elevation);
                if (planarOnly)
                {
                    LwPolyline pl = new()
                    {
                        IsClosed = entity.Closed,
                        Elevation = elevation,
                        Thickness = entity.Thickness
                    };
                    foreach (CadPoint p in entity.Points)
                        pl.Vertices.Add(new LwPolyline.Vertex { Location = new CSMath.XY(p.X, p.Y) });
                    output = pl;
                }
                else
                {
                    Polyline3D pl = new() { IsClosed = entity.Closed };
                    foreach (CadPoint p in entity.Points)
                        pl.Vertices.Add(new Vertex3D(V(p)));
                    output = pl;
                }
                break;

            case EntityKind.Circle when entity.Radius > 0:
                output = new Circle
                {
                    Center = V(entity.Center),
                    Radius = entity.Radius,
                    Thickness = entity.Thickness
                };
                break;

            case EntityKind.Arc when entity.Radius > 0:
                output = ExportArc(entity);
                // The pattern matches any Circle-derived result from ExportArc, and an Arc derives
                // from Circle in ACadSharp.
                if (output is Circle cl)
                    cl.Thickness = entity.Thickness;
                break;

            case EntityKind.Ellipse when entity.Radius > 0 && entity.RadiusY > 0:
            {
                // The major axis takes the longer radius. With Radius 2, RadiusY 5 and rotation 0:
                // a = 5, b = 2, the major axis is (0, 5, 0) and RadiusRatio is 0.4.
                double a = Math.Max(entity.Radius, entity.RadiusY), b = Math.Min(entity.Radius, entity.RadiusY);
                double c = Math.Cos(entity.Rotation), s = Math.Sin(entity.Rotation);
                CSMath.XYZ major = entity.RadiusY > entity.Radius
                    ? new CSMath.XYZ(-a * s, a * c, 0)
                    : new CSMath.XYZ(a * c, a * s, 0);
                Ellipse ellipse = new() { Center = V(entity.Center), MajorAxisEndPoint = major, RadiusRatio = b / a };
                if (!CadCurves.IsFullEllipse(entity))
                {
                    // When the Y radius is the major one, parameters are counted from an axis
                    // turned by π/2, so the start angle is shifted by -π/2. A start of π/2 then
                    // becomes parameter 0.
                    double canonicalMajorOffset = entity.RadiusY > entity.Radius ? -Math.PI / 2 : 0;
                    double canonicalStart = CadCurves.Normalize(entity.StartAngle + canonicalMajorOffset);
                    ellipse.StartParameter = canonicalStart;
                    ellipse.EndParameter = CadCurves.Normalize(canonicalStart + CadCurves.EllipseSweep(entity));
                }
                output = ellipse;
                break;
            }

            case EntityKind.Text when entity.Height > 0:
                CadPoint p0 = entity.Points.Count > 0 ? entity.Points[0] : entity.Center;
                string plain = NormalizePlainText(entity.Text);
                // Text with a line break becomes MText, whose AlignmentPoint is given as the unit
                // direction (cos, sin, 0) of the rotation. Attribute definitions are written only
                // for single-line text.
                if (plain.Contains('\n'))
                {
                    output = new MText
                    {
                        InsertPoint = V(p0),
                        Value = EncodeMText(plain),
                        Height = entity.Height,
                        AlignmentPoint = new CSMath.XYZ(Math.Cos(entity.Rotation), Math.Sin(entity.Rotation), 0)
                    };
                }
                else if (entity.IsAttributeDefinition)
                {
                    output = WriteAttributeDefinition39(entity);
                }
                else
                {
                    output = new TextEntity
                    {
                        InsertPoint = V(p0),
                        Value = plain,
                        Height = entity.Height,
                        Rotation = entity.Rotation
                    };
                }
                break;

            // Uses the first point when one exists, otherwise the center.
            case EntityKind.Point:
                output = new ACadSharp.Entities.Point
                {
                    Location = V(entity.Points.Count > 0 ? entity.Points[0] : entity.Center)
                };
                break;

            case EntityKind.Hatch:
            {
                // An invalid loop nesting stops the export with the reason from TryGetDepths.
                if (!CadHatch.TryGetDepths(entity, out var depths, out string hatchError))
                    throw new InvalidDataException(
                        "The HATCH fill cannot be exported: " + hatchError);
                Hatch hatch = new()
                {
                    IsSolid = true,
                    IsAssociative = false,
                    Style = entity.HatchStyle switch
                    {
                        1 => HatchStyleType.Outer,
                        2 => HatchStyleType.Ignore,
                        _ => HatchStyleType.Normal
                    },
                    Pattern = HatchPattern.Solid,
                    PatternType = HatchPatternType.PreDefined,
                    Normal = CSMath.XYZ.AxisZ,
                    Elevation = entity.HatchLoops[0].Count > 0 ? entity.HatchLoops[0][0].Z : 0
                };
                // Loops are written from the shallowest depth outward, with ties kept in original
                // index order; only depth-0 loops are flagged Outermost.
                foreach (int hatchIndex in Enumerable.Range(0, entity.HatchLoops.Count)
                    .OrderBy(index => depths[index]).ThenBy(index => index))
                {
                    Hatch.BoundaryPath path = new([new Hatch.BoundaryPath.Polyline(
                        entity.HatchLoops[hatchIndex].Select(V2), true)])
                    { Flags = depths[hatchIndex] == 0 ? BoundaryPathFlags.Outermost : BoundaryPathFlags.Default };
                    hatch.Paths.Add(path);
                }
                // A gradient replaces the solid fill. The first color comes from the entity color,
                // or "7" when that is null. The second color falls back to the same value, and a
                // missing second color marks the gradient as single-color.
                if (entity.GradientName is { } gradient)
                {
                    hatch.GradientColor = new HatchGradientPattern(GradientStoredName(gradient))
                    {
                        Enabled = true,
                        Angle = entity.GradientAngle,
                        Shift = entity.GradientShifted ? 1.0 : 0.0,
                        IsSingleColorGradient = entity.GradientColor2 is null,
                        Colors =
                        [
                            new GradientColor
                            {
                                Color = ParseColor(entity.Color ?? "7"),
                                Value = 0
                            },
                            new GradientColor
                            {
                                Color = ParseColor(entity.GradientColor2 ?? entity.Color ?? "7"),
                                Value = 1
                            }
                        ]
                    };
                }
                else if (!CadHatchPatterns.IsSolid(entity) &&
                    entity.HatchLines is { Count: > 0 } patternLines)
                {
                    hatch.IsSolid = false;
                    hatch.PatternType = HatchPatternType.PreDefined;
                    hatch.PatternAngle = entity.HatchAngle;
                    hatch.PatternScale = entity.HatchScale <= 0 ? 1 : entity.HatchScale;
                    hatch.IsDouble = entity.HatchDouble;
                    hatch.Pattern = new HatchPattern(entity.HatchPattern ?? "USER")
                    {
                        Lines = patternLines.Select(line => new HatchPattern.Line
                        {
                            Angle = line.Angle,
                            BasePoint = new CSMath.XY(line.Base.X, line.Base.Y),
                            Offset = new CSMath.XY(line.Offset.X, line.Offset.Y),
                            DashLengths = [.. line.Dashes]
                        }).ToList()
                    };
                }
                output = hatch;
                break;
            }

            case EntityKind.Dimension when entity.Points.Count >= 2:
            {
                // Both checks throw rather than write a dimension with no usable text height or
                // measured segment.
                if (entity.Height <= 0)
                    throw new InvalidDataException(
                        "The dimension text height must be positive to export.");
                CadDimensionLayout layout = default;
                if (!CadDimension.TryLayout(entity, out layout))
                    throw new InvalidDataException("The dimension has no valid measured segment to export.");

                // Rotated mode gives a DimensionLinear with its angle; every other mode gives an
                // aligned dimension.
                DimensionAligned aligned = entity.DimensionMode switch
                {
                    CadDimensionMode.Rotated => new DimensionLinear { Rotation = entity.DimensionAngle },
                    _ => new DimensionAligned()
                };
                aligned.FirstPoint = V(layout.FirstPoint);
                aligned.SecondPoint = V(layout.SecondPoint);
                aligned.DefinitionPoint = V(layout.SecondDimensionPoint);
                aligned.Text = entity.Text;
                // Styles are cached per text height. The lookup tries the context cache, then a
                // document style named from the height, and only then clones the new dimension's
                // current style. The "R" format gives a distinct name per height, so 2.5 becomes
                // VF_DIM_H_2.5.
                if (!context.DimensionStyles.TryGetValue(entity.Height, out var style))
                {
                    string styleName = "VF_DIM_H_" +
                        entity.Height.ToString("R", CultureInfo.InvariantCulture);
                    if (!context.Native.DimensionStyles.TryGetValue(styleName, out style!))
                    {
                        style = (DimensionStyle)aligned.Style.Clone();
                        style.Name = styleName;
                        style.TextHeight = entity.Height;
                        context.Native.DimensionStyles.Add(style);
                    }
                    context.DimensionStyles.Add(entity.Height, style);
                }
                aligned.Style = style;
                output = aligned;
                break;
            }

            // This case needs a named definition matching an existing block record that has no
            // layout; other native objects fall to the next case.
            case EntityKind.Native when entity.Native is
                { Type: "INSERT", Definition: { Name.Length: > 0 } definition } &&
                context.Native.BlockRecords.TryGetValue(definition.Name, out BlockRecord? blockRecord) &&
                blockRecord.Layout is null:
                output = WriteInsert39(entity.Native!, context, blockRecord);
                break;

            case EntityKind.Native when entity.Native is not null:
                output = NativeFallback(entity.Native, context);
                break;

            default:
                throw new InvalidDataException(
                    $"The {entity.Kind} object lacks the geometry needed to save. The DWG was not saved; the open drawing and the existing file are unchanged.");
        }

        BaseProperties(context, output, entity);
        return output;
    }

    /// <summary>
    /// Polyline3D vertices are entities of their own, so each one gets the polyline's layer and
    /// color.
    /// </summary>
    private static void BaseProperties(WriteContext context, Entity output, CadEntity entity)
    {
        output.Layer = context.Layer(entity.Layer);
        output.Color = ParseColor(entity.Color);
        output.LineTypeScale = entity.LineTypeScale;
        WriteStyle(context, output, entity, context.Document);
        if (output is Polyline3D polyline)
            foreach (Vertex3D vertex in polyline.Vertices)
            {
                Entity entityVertex = vertex;
                entityVertex.Layer = output.Layer;
                entityVertex.Color = output.Color;
            }
    }

    /// <summary>
    /// Mesh definitions go to CreateMesh44; everything else becomes an Insert of a new block named
    /// VC_ plus the letters and digits of the native type.
    /// </summary>
    private static Entity NativeFallback(CadNativeObject native, WriteContext context)
    {
        if (native.Definition.Mesh is { } definitionMesh)
            return CreateMesh44(native, definitionMesh, context);
        BlockRecord block = new(
            UniqueBlockName(context.Native, "VC_" + new string([.. native.Type.Where(char.IsLetterOrDigit)])));
        // The block is registered before its parts are converted, so a nested fallback calling
        // UniqueBlockName sees this name as taken.
        context.Native.BlockRecords.Add(block);
        foreach (CadEntity part in native.WorldParts())
            block.Entities.Add(CreateEntity(part, context));
        IReadOnlyList<CadPoint> vertices = native.WorldMesh();
        List<int> triangles = native.Definition.MeshTriangles;
        // Indices are read in groups of three, and a trailing incomplete group is ignored: 7
        // indices give two faces.
        for (int i = 0; i + 2 < triangles.Count; i += 3)
        {
            CSMath.XYZ a = V(vertices[triangles[i]]);
            CSMath.XYZ b = V(vertices[triangles[i + 1]]);
            CSMath.XYZ c = V(vertices[triangles[i + 2]]);
            // Each triangle is a Face3D whose fourth corner repeats the third. It uses ByBlock
            // color so it follows the Insert's color, and it is placed on the default layer.
            block.Entities.Add(new Face3D
            { FirstCorner = a, SecondCorner = b, ThirdCorner = c, FourthCorner = c, Color = ACadSharp.Color.ByBlock, Layer = context.Layer(Layer.DefaultName) });
        }
        return new Insert(block);
    }
}
