using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// A graphical image entity (ACAD_IMAGE): a RASTERIMAGE whose definition (IMAGEDEF) points at
    /// the file and whose three corners place it. The entity's corners are the bottom-left, the image's
    /// right along U and its up along V; the native UVector and VVector are those sides per pixel.
    // The native Flags: show image (1) and show when not aligned (2), transparency (8) when set,
    // and the clipping boundary (4) when a boundary is written.
    // Native clipping boundary vertices come from the frame using the corner transform.
    static Entity WriteImage42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        string path = entity.ImagePath ?? "";
        // When the file can't be read, a 1000×1000 pixel size still gives finite per-pixel vectors
        // and a usable boundary.
        int w = 1000, h = 1000;
        if (CadImages.TryReadInfo(path, out var info)) { w = info.Width; h = info.Height; }

        // One IMAGEDEF per file; the entities that share it keep it linked.
        var definition = context.Native.ImageDefinitions
            .FirstOrDefault(d => string.Equals(d.FileName, path, StringComparison.OrdinalIgnoreCase));
        if (definition == null)
        {
            // a name that is free in the dictionary
            string stem = Path.GetFileNameWithoutExtension(path); if (stem.Length == 0) stem = "image";
            string iName = stem; int iDup = 1;
            while (context.Native.ImageDefinitions.ContainsKey(iName)) iName = stem + "_" + iDup++;
            definition = new ImageDefinition
            {
                Name = iName,
                FileName = path,
                Size = new XY(w, h),
                DefaultSize = new XY(1.0, 1.0),
                IsLoaded = File.Exists(path)
            };
        }

        Core.CadPoint origin = entity.Points[0];
        Core.CadPoint u = entity.Points[1] - origin, v = entity.Points[2] - origin;
        var image = new RasterImage(definition)
        {
            InsertPoint = V42(origin),
            UVector = V42(u * (1.0 / w)),
            VVector = V42(v * (1.0 / h)),
            Size = new XY(w, h),
            Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage
                | (entity.ImageTransparent ? ImageDisplayFlags.TransparencyOn : ImageDisplayFlags.None),
            Brightness = (byte)(entity.ImageBrightness ?? 50),
            Contrast = (byte)(entity.ImageContrast ?? 50),
            Fade = (byte)(entity.ImageFade ?? 0)
        };
        image.ClipBoundaryVertices.Clear();
        var clipBoundary = entity.ClipBoundary;
        if (clipBoundary != null && clipBoundary.Count >= 3)
        {
            // the boundary in image pixels: each point decomposed along the corners, with its
            // V share counted from the top as (1-t)h
            double det = u.X * v.Y - u.Y * v.X;
            foreach (var point in clipBoundary)
            {
                var relative = point - origin;
                // This solves origin + s·U + t·V = point by Cramer's rule, so s and t are the
                // point's shares of the right and up sides (0 to 1 inside the frame).
                double s = (relative.X * v.Y - relative.Y * v.X) / det;
                double t = (u.X * relative.Y - u.Y * relative.X) / det;
                // Pixel rows count downward, so V is flipped to (1-t)h, and the 0.5 shift puts the
                // frame's edges on pixel edges. For example, with U=(200,0), V=(0,100), w=h=100,
                // the point (100,50) gives s=t=0.5 and the vertex (49.5, 49.5).
                image.ClipBoundaryVertices.Add(new XY(s * w - 0.5, (1.0 - t) * h - 0.5));
            }
            // The boundary is closed by repeating its first vertex.
            image.ClipBoundaryVertices.Add(image.ClipBoundaryVertices[0]);
            image.ClippingState = !entity.ClipDisabled;
            image.Flags |= ImageDisplayFlags.UseClippingBoundary;
            image.ClipMode = entity.ClipInverted ? ClipMode.Inside : ClipMode.Outside;
        }
        else
        {
            // Without a frame, the two opposite corners give a rectangular boundary that covers
            // the whole image, from -0.5 to size-0.5 on each axis.
            image.ClipBoundaryVertices.Add(new XY(-0.5, -0.5));
            image.ClipBoundaryVertices.Add(new XY(w - 0.5, h - 0.5));   // the full pixel extent
        }
        return image;
    }

    // An ACAD_PDFDEFINITION plus its PDFUNDERLAY entity. The entity's scales are its drawn
    // sides over the page's size in drawing units. The entity's corners are bottom-left,
    // right (along the width) and up; the native InsertPoint is bottom-left.
    static Entity WritePdfUnderlay42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        string path = entity.ImagePath ?? "", page = entity.ImagePage ?? "1";
        var (pw, ph) = PdfPageSize(path, entity.ImagePage);
        double inch = UnderlayInch(context.Document?.Units ?? "mm");
        Core.CadPoint origin = entity.Points[0];
        Core.CadPoint u = entity.Points[1] - origin, v = entity.Points[2] - origin;
        // The page size is in millimetres. It is converted to inches and then to drawing units by
        // UnderlayInch, so the scale is the drawn side over the page side in the same units. For
        // example, if one inch is 25.4 units, a 210 mm page drawn 420 units wide gives an XScale
        // of 2.
        double xScale = u.Length / (pw / 25.4 * inch);
        double yScale = v.Length / (ph / 25.4 * inch);

        // One definition per file AND PAGE: the entities that share one keep it linked;
        // different pages are different definitions (a distinct name each - a dictionary key)
        string dName = Path.GetFileNameWithoutExtension(path) + " - " + page;
        var definition = context.Native.PdfDefinitions.FirstOrDefault(
            d => string.Equals(d.File, path, StringComparison.OrdinalIgnoreCase) && d.Page == page);
        if (definition == null)
        {
            // a name that is free in the dictionary
            string dStem = dName; int dDup = 1;
            while (context.Native.PdfDefinitions.ContainsKey(dName)) dName = dStem + "_" + dDup++;
            definition = new PdfUnderlayDefinition { Name = dName, File = path, Page = page };
        }

        var underlay = new PdfUnderlay(definition)
        {
            InsertPoint = V42(origin),
            Rotation = Math.Atan2(u.Y, u.X),
            XScale = xScale, YScale = yScale, ZScale = 1.0,
            Normal = XYZ.AxisZ,
            // shown; clipping is switched on below together with a boundary
            Flags = UnderlayDisplayFlags.ShowUnderlay,
            Contrast = (byte)(entity.ImageContrast ?? 100),
            Fade = (byte)(entity.ImageFade ?? 0)
        };
        // boundary: the frame relative to the insert point, rotated back out of the drawing
        // rotation, divided by the entity's own scales
        var underlayClip = entity.ClipBoundary;
        if (underlayClip != null && underlayClip.Count >= 3)
        {
            foreach (var point in underlayClip)
            {
                // Clip vertices are in the underlay's unrotated, unscaled space, so each point is
                // moved to the insert point, turned back by the rotation and then divided by the
                // scales below.
                var relative = CadTextLayout.Rotate(point - origin, -underlay.Rotation);
                underlay.ClipBoundaryVertices.Add(new XY(relative.X / xScale, relative.Y / yScale));
            }
            // A boundary is still written when clipping is disabled, so it can be turned on again
            // later.
            if (!entity.ClipDisabled) underlay.Flags |= UnderlayDisplayFlags.ClippingOn;
        }
        return underlay;
    }

    // A wipeout entity (WIPEOUT): the frame gives its corner A and its U and V sides; the
    // boundary is each corner of the loop decomposed along U and V, moved by half a unit with
    // V flipped, and closed.
    static Wipeout WriteWipeout42(MitaNia.Core.CadEntity entity)
    {
        var loop = entity.HatchLoops[0];
        // The frame's U and V sides are the wipeout's full extent, not its per-pixel sides, which
        // matches the Size of 1×1.
        var (A, u, v) = CadCommands.WipeoutFrame(entity);
        double det = u.X * v.Y - u.Y * v.X;
        var wipeout = new Wipeout
        {
            InsertPoint = V42(A),
            UVector = new XYZ(u.X, u.Y, u.Z),
            VVector = new XYZ(v.X, v.Y, v.Z),
            Size = new XY(1, 1),
            ClippingState = true,
            Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage
                  | ImageDisplayFlags.UseClippingBoundary
        };
        wipeout.ClipBoundaryVertices.Clear();
        foreach (var corner in loop)
        {
            var r = corner - A;
            wipeout.ClipBoundaryVertices.Add(new XY(
                (r.X * v.Y - r.Y * v.X) / det - 0.5,
                0.5 - (u.X * r.Y - u.Y * r.X) / det));
        }
        wipeout.ClipBoundaryVertices.Add(wipeout.ClipBoundaryVertices[0]);   // the boundary, closed
        return wipeout;
    }

    // A dimension (DIMENSION) of the entity's kind; after UpdateBlock its block is refilled
    // with the entity's own drawn graphics.
    static Entity WriteDimension42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        var points = entity.Points;
        Dimension dimension = entity.DimensionMode switch
        {
            CadDimensionMode.Radial or CadDimensionMode.Jogged => new DimensionRadius
            {
                DefinitionPoint = V42(points[0]),
                AngleVertex = V42(points[1]),
                LeaderLength = points.Count > 2 ? Geometry.Distance(points[1], points[2]) : 0.0
            },
            CadDimensionMode.Diameter => new DimensionDiameter
            {
                DefinitionPoint = V42(points[0]),
                AngleVertex = V42(points[1]),
                LeaderLength = points.Count > 2 ? Geometry.Distance(points[1], points[2]) : 0.0
            },
            CadDimensionMode.Angular => new DimensionAngular3Pt
            {
                AngleVertex = V42(points[0]),
                FirstPoint = V42(points[1]),
                SecondPoint = V42(points[2]),
                DefinitionPoint = V42(points[3])
            },
            CadDimensionMode.ArcLength => new DimensionArc
            {
                Center = V42(points[0]),
                FirstPoint = V42(points[1]),
                SecondPoint = V42(points[2]),
                DefinitionPoint = V42(points[3]),
                StartAngle = CadAnnotationGraphics.Angle(points[1] - points[0]),
                EndAngle = CadAnnotationGraphics.Angle(points[2] - points[0]),
                LeaderPoint1 = V42(points[1]),
                LeaderPoint2 = V42(points[2])
            },
            _ => new DimensionOrdinate
            {
                FeatureLocation = V42(points[0]),
                LeaderEndpoint = V42(points[1]),
                DefinitionPoint = V42(points.Count > 2 ? points[2] : default),
                IsOrdinateTypeX = !CadAnnotationGraphics.IsYDatum(entity)
            }
        };
        dimension.Style = NativeDimStyle(context, entity.DimensionStyle);
        dimension.Text = entity.Text;
        // the native entity's TextMiddlePoint is the centre of the measurement text's box
        var graphics = CadAnnotationGraphics.Build(context.Document!, entity);
        var measurement = graphics.Texts.FirstOrDefault();
        // This gives UpdateBlock a text point before it runs. It is overridden again after the
        // block is built.
        dimension.TextMiddlePoint = measurement == null ? V42(points[points.Count - 1]) : V42(MiddleOf(measurement));
        if (entity.DimensionTextPosition != null) dimension.IsTextUserDefinedLocation = true;
        if (entity.DimensionTextRotation != 0.0) dimension.TextRotation = entity.DimensionTextRotation;
        if (entity.DimensionHorizontal != 0.0) dimension.HorizontalDirection = entity.DimensionHorizontal;
        // Failures from the library's block generation are swallowed, because the block's contents
        // are replaced below anyway.
        try { dimension.UpdateBlock(); }
        catch (Exception ex) when (ex is NotImplementedException or NullReferenceException or ArgumentException or InvalidOperationException) { }
        var block = dimension.Block;
        if (block != null)
        {
            // Whatever UpdateBlock generated is discarded, so the block shows exactly what this
            // program draws.
            block.Entities.Clear();
            foreach (var shape in GraphicsEntities(graphics, context)) block.Entities.Add(shape);
        }

        // after UpdateBlock, whose placement is its own: OVERRIDE the measurement point to the
        // edited position the entity recorded, so a moved dimension keeps it.
        bool hasNumeric = entity.DimensionMode is CadDimensionMode.Radial or CadDimensionMode.Jogged or CadDimensionMode.Diameter;
        // Radius and diameter dimensions keep their text at the third point when one exists. The
        // other kinds use the centre of the measurement text, or the last point when there is no
        // text.
        var middle = hasNumeric && points.Count > 2 ? points[2]
            : measurement == null ? points[points.Count - 1] : MiddleOf(measurement);
        dimension.TextMiddlePoint = V42(entity.DimensionTextPosition ?? middle);
        return dimension;
    }

    static Core.CadPoint MiddleOf(CadTextRun run)
    {
        var box = CadTextLayout.RunBox(run);
        return (box[0] + box[2]) * 0.5;
    }

    // A QLEADER: the native Leader carries the route (the entity's points, plus the landing's end
    // when a leader style is set); the text is written as a separate MText at the side of the
    // first text run, and each further branch as a Leader of its own.
    static Entity WriteLeader42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        string? routeBlock = null;
        var leader = new Leader
        {
            PathType = entity.Degree > 0 || (entity.LeaderStyle != null
                && CadAnnotationGraphics.MLeaderStyle(context.Document!, entity.LeaderStyle).LeaderType == 1)
                ? LeaderPathType.Spline : LeaderPathType.StraightLineSegments,
            ArrowHeadEnabled = !(entity.DimensionOverrides?.TryGetValue("DIMLDRBLK", out routeBlock) ?? false)
                || !routeBlock.Equals("_NONE", StringComparison.OrdinalIgnoreCase),
            Style = NativeDimStyle(context, entity.DimensionStyle),
            CreationType = LeaderCreationType.CreatedWithoutAnnotation
        };
        foreach (var point in entity.Points) leader.Vertices.Add(V42(point));
        if (entity.LeaderStyle != null)
        {
            // In the built graphics, the first line is the route and the next ones are the
            // branches, so the line after them is taken as the landing. Its end is added only when
            // it has exactly two points.
            var anchor = CadAnnotationGraphics.Build(context.Document!, entity).Lines.Skip(1 + (entity.LeaderLines?.Count ?? 0)).FirstOrDefault();
            if (anchor != null && anchor.Count == 2) leader.Vertices.Add(V42(anchor[1]));
        }
        if (entity.Text.Length > 0)
        {
            // the text as its own MText, attached at the middle of the first run's side
            var texts = CadAnnotationGraphics.Build(context.Document!, entity).Texts;
            if (texts.Count > 0)
            {
                var first = texts[0];
                short attach = first.HAlign == 2 ? (short)AttachmentPointType.MiddleRight : (short)AttachmentPointType.MiddleLeft;
                var box = CadTextLayout.RunBox(first);
                // Right-aligned text (HAlign 2) is attached at the middle of its right side
                // (corners 1 and 2), and all other text at the middle of its left side (corners 0
                // and 3). This matches the MiddleRight/MiddleLeft attachment above.
                var anchorPoint = first.HAlign == 2 ? (box[1] + box[2]) * 0.5 : (box[0] + box[3]) * 0.5;   // side middle by attachment
                // The text and the branches go into Pending tied to this entity instead of being
                // returned, because one entity becomes several native objects.
                context.Pending.Add((entity, new MText
                {
                    InsertPoint = V42(anchorPoint),   // centre Y so the middle attachments match
                    Value = entity.Text, Height = first.Height,
                    AlignmentPoint = XYZ.AxisX, AttachmentPoint = (AttachmentPointType)attach,
                    Layer = context.Layer(entity.Layer)
                }));
            }
        }
        // the entity's further branches, each its own Leader
        foreach (var line in entity.LeaderLines ?? [])
        {
            var branch = new Leader { PathType = leader.PathType, ArrowHeadEnabled = leader.ArrowHeadEnabled, Style = leader.Style,
                CreationType = LeaderCreationType.CreatedWithoutAnnotation };
            foreach (var point in line) branch.Vertices.Add(V42(point));
            context.Pending.Add((entity, branch));
        }
        return leader;
    }

    // A leader style as a native MULTILEADERSTYLE, one per name and cached in the native
    // collection. An existing one is left as it is when the name is neither a style of this
    // drawing nor Standard.
    static MultiLeaderStyle NativeMLeaderStyle(WriteContext context, string? name)
    {
        name ??= "Standard";
        var style = CadAnnotationGraphics.MLeaderStyle(context.Document, name);
        if (!context.Native.MLeaderStyles.TryGet(name, out var native))
        {
            native = new MultiLeaderStyle(name);
            context.Native.MLeaderStyles.Add(native);
        }
        else if ((context.Document == null || !context.Document.MLeaderStyles.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                 && !name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
            return native;
        native.ArrowheadSize = style.ArrowSize;
        native.TextHeight = style.TextHeight;
        native.LandingDistance = style.LandingLength;
        native.LandingGap = style.LandingGap;
        native.EnableLanding = style.Landing;
        // Both landing and dogleg follow the single Landing setting of the program's style.
        native.EnableDogleg = style.Landing;
        native.PathType = style.LeaderType switch { 1 => MultiLeaderPathType.Spline, 2 => MultiLeaderPathType.Invisible, _ => MultiLeaderPathType.StraightLineSegments };
        native.MaxLeaderSegmentsPoints = style.MaxPoints;
        // A zero or negative scale is written as 1.0.
        native.ScaleFactor = style.Scale <= 0 ? 1.0 : style.Scale;
        native.ContentType = style.Content switch { 1 => LeaderContentType.Block, 2 => LeaderContentType.None, _ => LeaderContentType.MText };
        native.TextLeftAttachment = (TextAttachmentType)style.LeftAttachment;
        native.TextRightAttachment = (TextAttachmentType)style.RightAttachment;
        if (context.Native.TextStyles.TryGetValue(style.TextStyle, out var ts))
            native.TextStyle = ts;
        return native;
    }

    // A MLEADER from the entity's route: one leader line per route (index 0 the entity's own
    // points, then each further branch, each without its last point) under a single leader
    // root at the route's last vertex, and the MText content placed past the landing and its gap.
    static Entity WriteMultiLeader42(MitaNia.Core.CadEntity entity, WriteContext context)
    {
        // the landing runs horizontally from the last vertex toward the side the route points
        // to; the text sits past the landing and the gap
        var style = CadAnnotationGraphics.MLeaderStyle(context.Document, entity.LeaderStyle);
        // Style lengths are multiplied by the style scale. An explicit entity height is used as
        // given, without scaling.
        double scale = style.Scale <= 0 ? 1.0 : style.Scale;
        double text = entity.Height > 0 ? entity.Height : style.TextHeight * scale, landing = style.Landing ? style.LandingLength * scale : 0.0, gap = style.LandingGap * scale, arrow = style.ArrowSize * scale;
        var points = entity.Points;
        var last = points[points.Count - 1];
        // The route needs at least two points, because the landing's side is taken from its last
        // segment.
        var previous = points[points.Count - 2];
        // A vertical last segment (equal X) counts as pointing right.
        double side = last.X >= previous.X ? 1 : -1;
        var normal = new XYZ(side, 0, 0);
        var connection = V42(last + new Core.CadPoint(side * landing, 0, 0));
        // The text's base sits past the landing plus the gap, raised by half the text height.
        var contentBase = V42(last + new Core.CadPoint(side * (landing + gap), text / 2, 0));
        var pathType = entity.Degree > 0 || style.LeaderType == 1
            ? MultiLeaderPathType.Spline : MultiLeaderPathType.StraightLineSegments;
        // the style's text style where it exists, else Standard
        var textStyle = context.Native.TextStyles.TryGetValue(style.TextStyle, out var found)
            ? found : context.Native.TextStyles["Standard"];
        // Text to the right of the route is attached by its left side, and text to the left by its
        // right side.
        var attachment = side > 0 ? TextAttachmentPointType.Left : TextAttachmentPointType.Right;
        var alignment = side > 0 ? TextAlignmentType.Left : TextAlignmentType.Right;
        var multi = new MultiLeader();
        var mctx = multi.ContextData;
        mctx.ArrowheadSize = arrow; mctx.BaseDirection = XYZ.AxisX; mctx.BaseVertical = XYZ.AxisY;
        mctx.BasePoint = CSMath.XYZ.Zero; mctx.ContentBasePoint = connection;
        mctx.Direction = normal; mctx.LandingGap = gap; mctx.HasTextContents = true;
        // Line breaks become the MText paragraph code \P. CRLF is replaced first so that no stray
        // CR is left.
        mctx.TextLabel = entity.Text.Replace("\r\n", "\\P").Replace("\n", "\\P"); mctx.TextLocation = contentBase;
        mctx.TextNormal = XYZ.AxisZ; mctx.TextHeight = text; mctx.TextStyle = textStyle;
        mctx.TextAttachmentPoint = attachment; mctx.TextAlignment = alignment;
        mctx.TextLeftAttachment = (TextAttachmentType)style.LeftAttachment;
        mctx.TextRightAttachment = (TextAttachmentType)style.RightAttachment;
        mctx.TextTopAttachment = TextAttachmentType.CenterOfText;
        mctx.TextBottomAttachment = TextAttachmentType.CenterOfText;
        mctx.LineSpacing = LineSpacingStyle.AtLeast; mctx.LineSpacingFactor = 1.0; mctx.ScaleFactor = 1.0;
        mctx.TextColor = ACadSharp.Color.ByLayer; mctx.BlockContentColor = ACadSharp.Color.ByBlock;
        mctx.BlockContentConnection = BlockContentConnectionType.BlockExtents;
        mctx.FlowDirection = FlowDirectionType.ByStyle;
        // The 1:1 annotation scale is linked only when the drawing already has it.
        var scale1 = context.Native.Scales.FirstOrDefault(s => s.Name == "1:1");
        if (scale1 != null) mctx.Scale = scale1;
        // All lines hang from this one root at the route's last vertex. Its landing distance is
        // zero when the style has no landing.
        var root = new MultiLeaderObjectContextData.LeaderRoot
        {
            ConnectionPoint = V42(last), Direction = normal, LandingDistance = landing,
            ContentValid = true, Unknown = true, LeaderIndex = 0,
            TextAttachmentDirection = TextAttachmentDirectionType.Horizontal
        };
        var allLeaderLines = new List<IReadOnlyList<Core.CadPoint>> { entity.Points };
        // A null branch list leaves only the entity's own route at index 0.
        allLeaderLines.AddRange(entity.LeaderLines ?? new());
        for (int i = 0; i < allLeaderLines.Count; i++)
        {
            var obj = new MultiLeaderObjectContextData.LeaderLine
            {
                Index = i, PathType = pathType, LineColor = ACadSharp.Color.ByBlock, LineWeight = LineWeightType.ByBlock
            };
            // The last point of each route is left out. A route of one point adds no vertices.
            foreach (var point in allLeaderLines[i].Take(allLeaderLines[i].Count - 1)) obj.Points.Add(V42(point));
            root.Lines.Add(obj);
        }
        mctx.LeaderRoots.Add(root);
        multi.Style = NativeMLeaderStyle(context, entity.LeaderStyle);
        multi.ContentType = LeaderContentType.MText;
        multi.ArrowheadSize = arrow; multi.LandingDistance = landing; multi.EnableLanding = style.Landing;
        multi.EnableDogleg = style.Landing; multi.PathType = pathType;
        multi.TextAttachmentPoint = attachment; multi.TextAlignment = alignment;
        multi.TextAngle = TextAngleType.Horizontal;
        multi.TextAttachmentDirection = TextAttachmentDirectionType.Horizontal;
        multi.TextLeftAttachment = (TextAttachmentType)style.LeftAttachment;
        multi.TextRightAttachment = (TextAttachmentType)style.RightAttachment;
        multi.TextTopAttachment = TextAttachmentType.CenterOfText;
        multi.TextBottomAttachment = TextAttachmentType.CenterOfText;
        multi.TextStyle = textStyle;
        multi.TextColor = ACadSharp.Color.ByBlock; multi.LineColor = ACadSharp.Color.ByBlock;
        multi.LeaderLineWeight = LineWeightType.ByBlock;
        multi.BlockContentColor = ACadSharp.Color.ByBlock;
        multi.BlockContentConnection = BlockContentConnectionType.BlockExtents;
        multi.BlockContentScale = new XYZ(1, 1, 1);
        // The scale written here is the clamped style scale, while the context data above keeps a
        // factor of 1.0.
        multi.ScaleFactor = scale;
        multi.TextFrame = entity.TextFrame;
        // the property override bits written with an MText multileader
        multi.PropertyOverrideFlags = (MultiLeaderPropertyOverrideFlags)279552;
        return multi;
    }
}
