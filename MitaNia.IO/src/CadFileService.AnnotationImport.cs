/*
 * Converts annotation entities read through ACadSharp (dimensions, leaders, multileaders, shapes,
 * tolerances, raster images, PDF underlays, wipeouts, multiline and single-line text) into the
 * app's CadEntity model. It also turns an insert that carries the app's own serialized entity back
 * into that entity. Annotation42 receives the source entity, a Frame, a baseOf factory that makes
 * an empty CadEntity of a given kind, and a point function that maps a source coordinate through
 * the frame. It first rejects any frame that is not a proper similarity. It then takes a uniform
 * scale and a rotation from the frame's X axis, and every case uses them to scale heights and turn
 * angles. A null result means the entity was not mapped here.
 */
using System.Globalization;
using System.Numerics;
using System.Collections.Concurrent;
using System.Text.Json;
using CSMath;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        /// <summary>
        /// Distance tolerance used when deciding whether an angular dimension's leg point sits on
        /// the recovered vertex.
        /// </summary>
        private const double Eps = 1e-12;
        // ---- Dimensions, leaders and shapes ----------------------------------------

        /// <summary>Maps annotation entities (dimensions, leaders, multileaders, shapes, tolerances, raster images,
        /// PDF underlays, wipeouts and text) to native entities. Returns null for a frame that is not a proper
        /// similarity, and for anything left to the fallback.</summary>
        private CadEntity? Annotation42(Entity entity, Frame frame, Func<EntityKind, CadEntity> baseOf, Func<XYZ, CadPoint> point)
        {
            // Only a normal exactly along +Z passes, so a tilted or downward-facing entity matches
            // no case and ends in null.
            bool Planar(XYZ normal) => normal.X == 0 && normal.Y == 0 && normal.Z > 0;
            bool properSimilarity = frame.IsSimilarity && frame.Orientation2D > 0;   // an improper frame reflects
            // Text heights carry the frame scale, and text angles its rotation.
            double scale = double.Hypot(frame.X.X, frame.X.Y);
            double turn = Math.Atan2(frame.X.Y, frame.X.X);
            if (!properSimilarity)
            {
                // Reflected, skewed or non-uniform frames cannot be expressed by scaling heights
                // and adding to angles, so nothing is mapped.
                return null;
            }
            switch (entity)
            {
                // An insert carrying the app's serialized entity round-trips as is, in the identity frame only.
                case Insert native when native.ExtendedData.ContainsKeyName(VectorCadApp) && frame.Equals(Frame.Identity):
                {
                    // The serialized entity is read from every string record under the app's XDATA
                    // name, joined in order, as one JSON text.
                    string id = string.Concat(native.ExtendedData.Get(VectorCadApp).Records.OfType<ExtendedDataString>().Select(r => r.Value));
                    CadEntity clone;
                    try
                    {
                        // Malformed JSON or a null result both give null instead of an entity.
                        clone = JsonSerializer.Deserialize<CadEntity>(id);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                    if (clone == null)
                    {
                        return null;
                    }
                    // Each import gets a fresh Guid rather than the serialized one, and the
                    // insert's layer replaces the stored layer when the insert has one.
                    clone.Id = Guid.NewGuid();
                    clone.Layer = native.Layer?.Name ?? clone.Layer;
                    return clone;
                }
                // Only these dimension subtypes with a +Z normal are mapped here; any other
                // dimension falls past the switch to null.
                case Dimension dmn when Planar(dmn.Normal) && dmn is DimensionRadius or DimensionDiameter or DimensionAngular3Pt or DimensionAngular2Line or DimensionArc or DimensionOrdinate:
                {
                    CadEntity entityResult = baseOf(EntityKind.Dimension);
                    switch (dmn)
                    {
                        // Radial and diameter keep definition point, angle vertex and text middle
                        // point, so the text point ends up last and becomes the placement.
                        case DimensionRadius radius:
                            entityResult.DimensionMode = CadDimensionMode.Radial;
                            entityResult.Points =
                            [
                                point(radius.DefinitionPoint),
                                point(radius.AngleVertex),
                                point(radius.TextMiddlePoint)
                            ];
                            break;
                        case DimensionDiameter diameter:
                            entityResult.DimensionMode = CadDimensionMode.Diameter;
                            entityResult.Points =
                            [
                                point(diameter.DefinitionPoint),
                                point(diameter.AngleVertex),
                                point(diameter.TextMiddlePoint)
                            ];
                            break;
                        case DimensionAngular3Pt angular:
                            entityResult.DimensionMode = CadDimensionMode.Angular;
                            // vertex, leg end, leg end, arc placement
                            entityResult.Points =
                            [
                                point(angular.AngleVertex), point(angular.FirstPoint), point(angular.SecondPoint),
                                point(angular.DefinitionPoint)
                            ];
                            break;
                        case DimensionAngular2Line angular:
                        {
                            // The first line runs through FirstPoint and SecondPoint, the second
                            // through AngleVertex and DefinitionPoint, and the two are intersected
                            // below.
                            CadPoint a = point(angular.FirstPoint), b2 = point(angular.SecondPoint);
                            CadPoint vertex = point(angular.AngleVertex), dim = point(angular.DefinitionPoint), arc = point(angular.DimensionArc);
                            // The angle vertex is where the two lines meet: recover the crossing and take the last
                            // leg pair whose span through the arc point is under half a turn.
                            if (!Intersect(a, b2, vertex, dim, out CadPoint crossing))
                            {
                                return null;      // parallel lines: no vertex to derive
                            }
                            (CadPoint p, CadPoint q) = (b2, dim);
                            // The double loop tries every pair of one point from each line; a
                            // later qualifying pair overwrites an earlier one, so the pairing (b2,
                            // dim) survives only when no pair qualifies.
                            CadPoint[] order = [a, b2];
                            foreach (CadPoint first in order)
                            {
                                foreach (CadPoint second in new[] { vertex, dim })
                                {
                                    // A point lying on the crossing cannot define a leg direction,
                                    // so pairs with a point within Eps of it are skipped.
                                    if (Geometry.Distance(first, crossing) >= Eps && Geometry.Distance(second, crossing) >= Eps
                                     && CadAnnotationGraphics.AngularSpan(crossing, first, second, arc).Sweep < Math.PI + 1e-9)
                                    {
                                        (p, q) = (first, second);
                                    }
                                }
                            }
                            entityResult.DimensionMode = CadDimensionMode.Angular;
                            // vertex, leg end, leg end, arc placement: the same ordering the 3-point mode reads
                            entityResult.Points = [crossing, p, q, arc];
                            break;
                        }
                        case DimensionArc arc:
                        {
                            // Arc length keeps centre, both arc ends and the placement point, with
                            // the placement last as in the other modes.
                            entityResult.DimensionMode = CadDimensionMode.ArcLength;
                            CadPoint centre = point(arc.Center), first = point(arc.FirstPoint);
                            CadPoint second = point(arc.SecondPoint), placement = point(arc.DefinitionPoint);
                            entityResult.Points = [centre, first, second, placement];
                            break;
                        }
                        case DimensionOrdinate ordinate:
                            entityResult.DimensionMode = CadDimensionMode.Ordinate;
                            // X-type ordinates measure along angle 0 and Y-type along π/2.
                            entityResult.DimensionAngle = ordinate.IsOrdinateTypeX ? 0 : Math.PI / 2;
                            // feature, leader end, label
                            entityResult.Points =
                            [
                                point(ordinate.FeatureLocation), point(ordinate.LeaderEndpoint),
                                point(ordinate.DefinitionPoint)
                            ];
                            break;
                    }
                    entityResult.Text = dmn.Text ?? "";
                    DimensionStyle dimStyle = dmn.Style;
                    entityResult.DimensionStyle = dimStyle?.Name;
                    // Height is the style's text height (2.5 with no style) times the style's
                    // scale factor when positive, times the frame scale; for example 2.5 × 4 × 0.5
                    // = 5.
                    entityResult.Height = (dimStyle?.TextHeight ?? 2.5) * (dimStyle is { ScaleFactor: > 0 } ? dimStyle.ScaleFactor : 1) * scale;
                    // The last point of each mode is the placement point, so the centre follows
                    // whichever point the chosen mode put last.
                    entityResult.Center = entityResult.Points[^1];   // the placement point: frame-transformed above
                    if (dmn.IsTextUserDefinedLocation)
                    {
                        // The text position is stored only when the text was moved by the user,
                        // otherwise it is left unset.
                        entityResult.DimensionTextPosition = point(dmn.TextMiddlePoint);
                    }
                    if (dmn.TextRotation != 0)
                    {
                        entityResult.DimensionTextRotation = dmn.TextRotation;
                    }
                    // A dimension that fails validation is dropped as null rather than returned
                    // half-formed.
                    return CadValidation.TryValidateEntity(entityResult, out _) ? entityResult : null;
                }
                // A leader needs at least two vertices and a +Z normal; each vertex is mapped
                // through the frame in order.
                case Leader ldr when Planar(ldr.Normal) && ldr.Vertices.Count >= 2:
                {
                    CadEntity entityResult = baseOf(EntityKind.Leader);
                    entityResult.Points = ldr.Vertices.Select(point).ToList();
                    // Degree 3 marks a spline path and 0 a straight polyline path.
                    entityResult.Degree = ldr.PathType == LeaderPathType.Spline ? 3 : 0;
                    entityResult.DimensionStyle = ldr.Style?.Name;
                    entityResult.Height = (ldr.Style?.TextHeight ?? 2.5) * (ldr.Style is { ScaleFactor: > 0 } ? ldr.Style.ScaleFactor : 1) * scale;
                    if (!ldr.ArrowHeadEnabled)
                    {
                        // A leader with its arrowhead turned off records this as a DIMLDRBLK
                        // override of _NONE, with keys compared without case.
                        entityResult.DimensionOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["DIMLDRBLK"] = "_NONE" };
                    }
                    return entityResult;
                }
                case MultiLeader mlr when IsAnnotation42(mlr):
                {
                    MultiLeaderObjectContextData context = mlr.ContextData;
                    // Only the first leader root is read; its lines become the leader's first path
                    // and extra lines.
                    MultiLeaderObjectContextData.LeaderRoot root = context.LeaderRoots[0];
                    CadEntity entityResult = baseOf(EntityKind.Leader);
                    CadPoint connection = point(root.ConnectionPoint);
                    List<List<CadPoint>> lines = root.Lines.Select(line =>
                    {
                        List<CadPoint> points = line.Points.Select(point).ToList();
                        // close the elbow at the connection point
                        points.Add(connection);
                        return points;
                    }).ToList();
                    entityResult.Points = lines[0];                    // the first leader line
                    // Extra lines are stored only when there is more than one line; a single-line
                    // multileader leaves LeaderLines null.
                    entityResult.LeaderLines = lines.Count > 1 ? lines.Skip(1).ToList() : null;
                    entityResult.LeaderStyle = mlr.Style?.Name ?? "Standard";
                    MultiLeaderStyle landing = mlr.Style;
                    // The landing distance is scaled like the other heights and stays 0 when there
                    // is no style or landing is disabled.
                    entityResult.TextDefinedHeight = landing is { EnableLanding: true }
                        ? landing.LandingDistance * (landing.ScaleFactor > 0 ? landing.ScaleFactor : 1) * scale : 0;
                    entityResult.Degree = mlr.PathType == MultiLeaderPathType.SplineCurve ? 3 : 0;
                    entityResult.Text = CadFileService.MTextParagraphs(context.TextLabel ?? "");   // \P in one string: DXF MTEXT newlines
                    // A non-positive context text height falls back to 2.5 before the frame scale
                    // is applied.
                    entityResult.Height = (context.TextHeight > 0 ? context.TextHeight : 2.5) * scale;
                    entityResult.TextFrame = mlr.TextFrame;
                    return entityResult;
                }
                case Shape shapeEntity when Planar(shapeEntity.Normal) && shapeEntity.ShapeStyle is { } sh:
                {
                    CadEntity entityResult = baseOf(EntityKind.Text);
                    entityResult.TextKind = "SHAPE";
                    entityResult.TextStyle = sh.Filename;   // the .shx name
                    // The shape is named through the found .shx file when that gives a non-empty
                    // name, otherwise by its index in invariant digits, such as "132".
                    entityResult.Text = CadShx.Find(sh.Filename, CadShx.DrawingFolder)?.ShapeName(shapeEntity.ShapeIndex) is { Length: > 0 } name
                        ? name : shapeEntity.ShapeIndex.ToString(CultureInfo.InvariantCulture);
                    entityResult.Points = [point(shapeEntity.InsertionPoint)];
                    entityResult.Height = shapeEntity.Size * scale;
                    entityResult.Rotation = shapeEntity.Rotation + turn;
                    // An exact width factor of 1 is stored as 0, any other factor as is.
                    entityResult.TextWidthFactor = shapeEntity.RelativeXScale == 1 ? 0 : shapeEntity.RelativeXScale;
                    entityResult.TextOblique = shapeEntity.ObliqueAngle;
                    return entityResult;
                }
                case Tolerance tol when Planar(tol.Normal):
                {
                    CadEntity entityResult = baseOf(EntityKind.Text);
                    entityResult.TextKind = "TOLERANCE";
                    entityResult.Text = tol.Text ?? "";
                    entityResult.Points = [point(tol.InsertionPoint)];
                    // The tolerance angle comes from its direction vector plus the frame rotation;
                    // a direction of (0, 1) with no frame turn gives π/2.
                    entityResult.Rotation = Math.Atan2(tol.Direction.Y, tol.Direction.X) + turn;
                    entityResult.Height = (tol.Style?.TextHeight ?? 2.5) * (tol.Style is { ScaleFactor: > 0 } ? tol.Style.ScaleFactor : 1) * scale;
                    string tolStyle = tol.Style?.Name;
                    if (!string.IsNullOrEmpty(tolStyle))
                    {
                        entityResult.DimensionStyle = tolStyle;
                    }
                    // A tolerance with empty text is dropped.
                    return entityResult.Text.Length > 0 ? entityResult : null;
                }
                // The definition must exist and both sides of the size must be positive.
                case RasterImage wo when wo.Definition is { } def && wo.Size.X > 0 && wo.Size.Y > 0:
                {
                    // the image's corner points over its definition's path
                    CSMath.XYZ ins = wo.InsertPoint, corner = wo.UVector * wo.Size.X, far = wo.VVector * wo.Size.Y;
                    CadEntity entityResult = baseOf(EntityKind.Image);
                    entityResult.ImagePath = def.FileName;
                    // The three points are the insert corner and the ends of the U and V sides,
                    // each mapped through the frame.
                    entityResult.Points = [point(ins), point(ins + corner), point(ins + far)];
                    if (wo.ClippingState && wo.ClipBoundaryVertices.Count >= 2)
                    {
                        // A clip is taken only when clipping is on and there are at least two
                        // boundary vertices; ClipInverted records the Inside clip mode.
                        entityResult.ClipBoundary = WipeoutRing(wo).Select(point).ToList();
                        entityResult.ClipInverted = wo.ClipMode == ClipMode.Inside;
                    }
                    // Brightness and contrast are stored only when they differ from 50, and fade
                    // only when non-zero.
                    if (wo.Brightness != 50)
                    {
                        entityResult.ImageBrightness = wo.Brightness;
                    }

                    if (wo.Contrast != 50)
                    {
                        entityResult.ImageContrast = wo.Contrast;
                    }

                    if (wo.Fade != 0)
                    {
                        entityResult.ImageFade = wo.Fade;
                    }
                    // The transparency flag is stored as a plain true or false for every image.
                    entityResult.ImageTransparent = wo.Flags.HasFlag(ImageDisplayFlags.TransparencyOn);
                    return entityResult;
                }
                case PdfUnderlay pdf when pdf.Definition is { } def && Planar(pdf.Normal):
                {
                    CadEntity entityResult = baseOf(EntityKind.Image);
                    entityResult.ImageKind = "PDF";
                    entityResult.ImagePath = def.File;
                    // An empty page string is stored as null, and that null page is what the page
                    // size lookup receives.
                    entityResult.ImagePage = string.IsNullOrEmpty(def.Page) ? null : def.Page;
                    (double widthMm, double heightMm) = CadFileService.PdfPageSize(def.File, entityResult.ImagePage);   // the page size in millimetres
                    double blockInch = CadFileService.UnderlayInch(_document.Units);   // block units per inch
                    // Millimetres become inches, then block units, then the underlay's own scale;
                    // if blockInch were 25.4, a 210 mm wide page at XScale 1 would span 210 units.
                    double width = widthMm / 25.4 * blockInch * pdf.XScale, height = heightMm / 25.4 * blockInch * pdf.YScale;
                    // The sides are taken in the underlay's own frame and then placed through the
                    // block frame, as the image corners are, so its scale and rotation apply too.
                    XYZ origin = pdf.InsertPoint;
                    // The width and height sides are turned by the underlay rotation before being
                    // added to the insert point.
                    CadPoint across = CadTextLayout.Rotate(new CadPoint(width, 0, 0), pdf.Rotation), up = CadTextLayout.Rotate(new CadPoint(0, height, 0), pdf.Rotation);
                    entityResult.Points =
                    [
                        point(origin),
                        point(origin + new XYZ(across.X, across.Y, 0)),
                        point(origin + new XYZ(up.X, up.Y, 0))
                    ];
                    // a two-point clip holds a rectangle's opposite corners
                    if (pdf.ClipBoundaryVertices.Count >= 2 && pdf.Flags.HasFlag(UnderlayDisplayFlags.ClippingOn))
                    {
                        // A two-vertex clip is expanded to four corners; (0, 0) and (4, 3) become
                        // (0, 0), (4, 0), (4, 3), (0, 3).
                        List<XY> path = pdf.ClipBoundaryVertices.Count == 2
                            ? [pdf.ClipBoundaryVertices[0], new XY(pdf.ClipBoundaryVertices[1].X, pdf.ClipBoundaryVertices[0].Y),
                                pdf.ClipBoundaryVertices[1], new XY(pdf.ClipBoundaryVertices[0].X, pdf.ClipBoundaryVertices[1].Y)]
                            : pdf.ClipBoundaryVertices;
                        // The vertices are underlay-local (unrotated, unscaled, from the insert
                        // point), so they are scaled, rotated and moved to the insert point first.
                        entityResult.ClipBoundary = path.Select(c => CadTextLayout.Rotate(new CadPoint(c.X * pdf.XScale, c.Y * pdf.YScale, 0), pdf.Rotation))
                            .Select(c => point(origin + new XYZ(c.X, c.Y, 0))).ToList();
                    }
                    // Contrast is stored only when it is neither 100 nor 0, and fade only when
                    // non-zero.
                    if (pdf.Contrast != 100 && pdf.Contrast != 0)
                    {
                        entityResult.ImageContrast = pdf.Contrast;
                    }

                    if (pdf.Fade != 0)
                    {
                        entityResult.ImageFade = pdf.Fade;
                    }
                    return entityResult;
                }
                case Wipeout ret:
                {
                    // A wipeout whose ring has fewer than three points cannot enclose an area and
                    // is dropped.
                    List<CadPoint> ring = WipeoutRing(ret).Select(point).ToList();
                    if (ring.Count < 3)
                    {
                        return null;
                    }
                    CadEntity entityResult = baseOf(EntityKind.Hatch);   // a mask is an un-boundaried fill
                    // The mask flag and solid pattern mark the fill as a wipeout mask rather than
                    // a visible hatch.
                    entityResult.TextMask = true;
                    entityResult.HatchPattern = "SOLID";
                    entityResult.HatchLoops = [ring];
                    // The frame corners are built the same way as for raster images: insert point
                    // plus the U and V sides times the size.
                    CSMath.XYZ ins = ret.InsertPoint, corner = ret.UVector * ret.Size.X, far = ret.VVector * ret.Size.Y;
                    entityResult.Points = [point(ins), point(ins + corner), point(ins + far)];
                    return entityResult;
                }
                // Multiline text needs a +Z normal and a positive height.
                case ACadSharp.Entities.MText mt when Planar(mt.Normal) && mt.Height > 0:
                {
                    CadEntity entityResult = baseOf(EntityKind.Text);
                    entityResult.IsMText = true;
                    entityResult.Text = CadFileService.MTextParagraphs(mt.Value ?? "");   // \P in one string: DXF MTEXT newlines
                    entityResult.Center = point(mt.InsertPoint);
                    // A non-zero alignment point is used as the direction vector for the angle;
                    // only when it is zero does the stored rotation apply, and the frame turn is
                    // added either way.
                    entityResult.Rotation = (mt.AlignmentPoint.X == 0 && mt.AlignmentPoint.Y == 0
                        ? mt.Rotation : Math.Atan2(mt.AlignmentPoint.Y, mt.AlignmentPoint.X)) + turn;
                    entityResult.Height = mt.Height * scale;
                    // A negative reference width is clamped to 0 before scaling.
                    entityResult.TextWidth = Math.Max(0, mt.RectangleWidth) * scale;
                    if (double.IsFinite(mt.RectangleHeight) && mt.RectangleHeight > 0)
                    {
                        entityResult.TextDefinedHeight = mt.RectangleHeight * scale;
                    }
                    // Attachments 1 to 9 run left to right in rows from top to bottom; attachment
                    // 5 gives ap = 4, so horizontal 1 and vertical 3 − 1 = 2, and attachment 9
                    // gives horizontal 2 and vertical 1.
                    int ap = Math.Clamp((int)mt.AttachmentPoint, 1, 9) - 1;   // attachment 1..9, top-left first
                    entityResult.TextHAlign = ap % 3;
                    entityResult.TextVAlign = 3 - ap / 3;
                    // Only a positive line spacing other than 1 is stored.
                    if (Math.Abs(mt.LineSpacing - 1) > 1e-9 && mt.LineSpacing > 0)
                    {
                        entityResult.LineSpacing = mt.LineSpacing;
                    }
                    // The Standard style, compared without case, is stored as null, like a missing
                    // style.
                    entityResult.TextStyle = mt.Style is { } ms && !ms.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase) ? ms.Name : null;
                    // Either of the two low background fill bits turns the mask on.
                    entityResult.TextMask = ((int)mt.BackgroundFillFlags & 3) != 0;
                    if (entityResult.TextMask && !mt.BackgroundFillFlags.HasFlag(BackgroundFillFlags.UseDrawingWindowColor)
                     && !mt.BackgroundColor.IsByLayer)
                    {
                        // A mask colour is stored only when the mask is on, the window colour flag
                        // is off and the colour is not ByLayer.
                        entityResult.TextMaskColor = CadFileService.ColorText(mt.BackgroundColor);   // ByLayer falls back to the default
                    }

                    // A background scale is stored only for a masked text, and only when it is
                    // positive and not 1.5.
                    if (entityResult.TextMask && Math.Abs(mt.BackgroundScale - 1.5) > 1e-9 && mt.BackgroundScale > 0)
                    {
                        entityResult.TextMaskScale = mt.BackgroundScale;
                    }

                    if (mt.ColumnData is { ColumnType: not ColumnType.NoColumns } cd)
                    {
                        // The column height is the text's defined height when positive, otherwise
                        // the tallest listed column, otherwise 0.
                        double defH = mt.RectangleHeight > 0 ? mt.RectangleHeight
                            : cd.Heights is { Count: > 0 } h ? h.Max() : 0;   // else the tallest column
                        int count = cd.ColumnCount > 0 ? cd.ColumnCount : cd.Heights.Count;
                        // with no count stored, the app's own XDATA record carries it
                        if (count <= 0 && mt.ExtendedData.ContainsKeyName(VectorCadApp))
                        {
                            // Every matching record is parsed, so the last one that parses sets
                            // the count; the 13 characters of the prefix are skipped before
                            // parsing.
                            foreach (ExtendedDataString parent in mt.ExtendedData.Get(VectorCadApp).Records.OfType<ExtendedDataString>())
                            {
                                if (parent.Value.StartsWith("MTEXTCOLUMNS=", StringComparison.Ordinal)
                                    && int.TryParse(parent.Value.Substring(13), NumberStyles.Integer, CultureInfo.InvariantCulture, out int xc))
                                {
                                    count = xc;
                                }
                            }
                        }

                        // Static columns map to type 1 and any other column type to 2; the count
                        // is at least 1, and widths, gutter and height are clamped to non-negative
                        // and scaled.
                        entityResult.MTextColumns = new CadMTextColumns(
                            cd.ColumnType == ColumnType.StaticColumns ? 1 : 2,
                            Math.Max(1, count),
                            Math.Max(0, cd.Width) * scale, Math.Max(0, cd.Gutter) * scale, defH * scale,
                            cd.AutoHeight, cd.FlowReversed);
                    }
                    return entityResult;
                }
                // Attributes and attribute definitions are excluded even though they are text
                // entities.
                case TextEntity te when entity is not ACadSharp.Entities.AttributeBase && Planar(te.Normal) && te.Height > 0:
                {
                    // plain left/baseline text in the standard style is left to the fallback
                    TextStyle ts0 = te.Style;
                    // Plain means left and baseline alignment, width factor 1, no oblique angle,
                    // neither mirror bit set, and no style or the Standard style.
                    bool plain = te.HorizontalAlignment == TextHorizontalAlignment.Left && te.VerticalAlignment == TextVerticalAlignmentType.Baseline
                        && Math.Abs(te.WidthFactor - 1) <= 1e-12 && te.ObliqueAngle == 0 && ((int)te.Mirror & 6) == 0
                        && (ts0 == null || ts0.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase));
                    if (!plain)
                    {
                        CadEntity entityResult = baseOf(EntityKind.Text);
                        entityResult.Text = te.Value ?? "";
                        entityResult.Height = te.Height * scale;
                        entityResult.Rotation = te.Rotation + turn;
                        entityResult.TextHAlign = (int)te.HorizontalAlignment;
                        entityResult.TextVAlign = (int)te.VerticalAlignment;
                        // A horizontal alignment beyond Fit is treated as Left.
                        if (entityResult.TextHAlign > (int)TextHorizontalAlignment.Fit)
                        {
                            entityResult.TextHAlign = (int)TextHorizontalAlignment.Left;
                        }

                        // Left and baseline text is anchored at its insert point; aligned and fit
                        // text keep both the insert and alignment points; every other alignment
                        // uses the alignment point alone.
                        if (entityResult.TextHAlign == (int)TextHorizontalAlignment.Left && entityResult.TextVAlign == (int)TextVerticalAlignmentType.Baseline)
                        {
                            entityResult.Points = [point(te.InsertPoint)];
                        }
                        else
                        {
                            entityResult.Points = entityResult.TextHAlign is (int)TextHorizontalAlignment.Aligned or (int)TextHorizontalAlignment.Fit
                                ? [point(te.InsertPoint), point(te.AlignmentPoint)]
                                : [point(te.AlignmentPoint)];
                        }
                        // Only a positive width factor other than 1 is stored.
                        if (Math.Abs(te.WidthFactor - 1) > 1e-12 && te.WidthFactor > 0)
                        {
                            entityResult.TextWidthFactor = te.WidthFactor;
                        }

                        entityResult.TextOblique = te.ObliqueAngle;
                        entityResult.TextMirror = (int)te.Mirror & 6;   // the backward and upside-down flags
                        TextStyle ts = te.Style;
                        entityResult.TextStyle = ts != null && !ts.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase) ? ts.Name : null;
                        return entityResult;
                    }
                    // Plain text leaves the switch and ends in the null below.
                    break;
                }
            }
            // Reached for plain text and for any entity or condition no case matched.
            return null;
        }
    }
}
