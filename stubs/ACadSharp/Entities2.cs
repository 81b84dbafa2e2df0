// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: hatches, dimensions, multileaders, images, underlays,
// tables, blocks and proxy graphics.
using System.Collections.ObjectModel;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    /// <summary>
    /// Defines the drawing entities for hatches, dimensions, multileaders, images and wipeouts,
    /// underlays, tables, block markers and proxy graphics, several of them supplying bounding
    /// points and a geometry transform. Hatch.ApplyTransform maps boundary edges and seed points
    /// into the transformed plane, adds the turn of the x axis to arc and pattern angles, and
    /// multiplies arc radii and the pattern scale by the transform's scale. Each dimension derives
    /// Measurement and its line segments from its points. UpdateBlock needs the dimension to be in
    /// a document, reuses its block or adds one under the first free *D name, and fills it with
    /// those lines and the text, with &lt;&gt; replaced by the value.
    /// </summary>
    public enum HatchPatternType : short { UserDefined, PreDefined, Custom }
    public enum HatchStyleType : short { Normal, Outer, Ignore }
    [Flags]
    public enum BoundaryPathFlags
    {
        Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256,
    }

    public class HatchPattern
    {
        public HatchPattern(string name) => Name = name;
        public static HatchPattern Solid => new("SOLID");
        public string Name { get; }
        public string Description { get; set; } = "";
        public List<Line> Lines { get; set; } = [];
        public class Line
        {
            public double Angle { get; set; }
            public XY BasePoint { get; set; }
            public XY Offset { get; set; }
            public List<double> DashLengths { get; set; } = [];
        }
    }

    public class GradientColor
    {
        public double Value { get; set; }
        public Color Color { get; set; }
    }

    public class HatchGradientPattern
    {
        public HatchGradientPattern() : this("") { }
        public HatchGradientPattern(string name) => Name = name;
        public string Name { get; }
        public bool Enabled { get; set; }
        public bool IsSingleColorGradient { get; set; }
        public double Angle { get; set; }
        public double Shift { get; set; }
        public double ColorTint { get; set; }
        public List<GradientColor> Colors { get; set; } = [];
    }

    public partial class Hatch : Entity
    {
        public override string ObjectName => "HATCH";
        public double Elevation { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public HatchPattern Pattern { get; set; } = HatchPattern.Solid;
        public bool IsSolid { get; set; }
        public bool IsAssociative { get; set; }
        public HatchPatternType PatternType { get; set; } = HatchPatternType.PreDefined;
        public double PatternAngle { get; set; }
        public double PatternScale { get; set; } = 1;
        public bool IsDouble { get; set; }
        public HatchStyleType Style { get; set; }
        public HatchGradientPattern GradientColor { get; set; } = new();
        public List<BoundaryPath> Paths { get; } = [];
        public List<XY> SeedPoints { get; set; } = [];
        internal double PixelSize;

        internal override IEnumerable<XYZ> BoundingPoints() => Paths.SelectMany(p => p.Points()).Select(p => Ocs(Normal, p.X, p.Y, Elevation));
        public override void ApplyTransform(Transform transform)
        {
            XYZ normal = transform.Normal(Normal);
            XY Map(XY p) { var w = XYZ.ToOcs(normal, transform.ApplyTransform(Ocs(Normal, p.X, p.Y, Elevation))); return new(w.X, w.Y); }
            XY Rotate(XY v) { var w = XYZ.ToOcs(normal, transform.ApplyRotation(Ocs(Normal, v.X, v.Y))); return new(w.X, w.Y); }
            double scale = transform.Scale;
            XY xAxis = Rotate(new XY(1, 0));
            double turn = Math.Atan2(xAxis.Y, xAxis.X);
            foreach (var path in Paths)
                for (int i = 0; i < path.Edges.Count; i++)
                    path.Edges[i] = path.Edges[i] switch
                    {
                        BoundaryPath.Line l => new BoundaryPath.Line { Start = Map(l.Start), End = Map(l.End) },
                        BoundaryPath.Polyline p => new BoundaryPath.Polyline(p.Vertices.Select(v => { var m = Map(new XY(v.X, v.Y)); return new XYZ(m.X, m.Y, v.Z); }), p.IsClosed),
                        BoundaryPath.Arc a => new BoundaryPath.Arc { Center = Map(a.Center), Radius = a.Radius * scale, StartAngle = a.StartAngle + turn, EndAngle = a.EndAngle + turn, CounterClockWise = a.CounterClockWise },
                        BoundaryPath.Ellipse e => new BoundaryPath.Ellipse { Center = Map(e.Center), MajorAxisEndPoint = Rotate(e.MajorAxisEndPoint), RadiusRatio = e.RadiusRatio, StartAngle = e.StartAngle, EndAngle = e.EndAngle, CounterClockWise = e.CounterClockWise },
                        BoundaryPath.Spline s => s.Mapped(Map),
                        var other => other,
                    };
            SeedPoints = SeedPoints.Select(Map).ToList();
            var origin = XYZ.ToOcs(normal, transform.ApplyTransform(Ocs(Normal, 0, 0, Elevation)));
            Elevation = origin.Z;
            PatternAngle += turn;
            PatternScale *= scale;
            Normal = normal;
        }

        /// <summary>A loop of the hatch boundary, made of edges (or one polyline).</summary>
        public class BoundaryPath
        {
            public BoundaryPath() => Edges = [];
            public BoundaryPath(IEnumerable<Edge> edges) => Edges = new ObservableCollection<Edge>(edges);
            public BoundaryPathFlags Flags { get; set; }
            public ObservableCollection<Edge> Edges { get; }
            /// <summary>The boundary objects the loop is associated with.</summary>
            public List<Entity> Entities { get; } = [];
            internal IEnumerable<XY> Points() => Edges.SelectMany(e => e.Points());

            public abstract class Edge { internal abstract IEnumerable<XY> Points(); }
            public class Line : Edge
            {
                public XY Start { get; set; }
                public XY End { get; set; }
                internal override IEnumerable<XY> Points() => [Start, End];
            }
            public class Polyline : Edge
            {
                public Polyline() { }
                /// <summary>Vertices with the bulge in Z.</summary>
                public Polyline(IEnumerable<XYZ> vertices, bool closed) { Vertices.AddRange(vertices); IsClosed = closed; }
                public bool IsClosed { get; set; }
                public bool HasBulge => Vertices.Any(v => v.Z != 0);
                public List<XYZ> Vertices { get; } = [];
                internal override IEnumerable<XY> Points() => Vertices.Select(v => new XY(v.X, v.Y));
            }
            /// <summary>A circular arc; angles in radians.</summary>
            public class Arc : Edge
            {
                public XY Center { get; set; }
                public double Radius { get; set; }
                public double StartAngle { get; set; }
                public double EndAngle { get; set; }
                public bool CounterClockWise { get; set; } = true;
                internal override IEnumerable<XY> Points() => [new(Center.X - Radius, Center.Y - Radius), new(Center.X + Radius, Center.Y + Radius)];
            }
            /// <summary>An elliptic arc; the major axis end point is relative to the centre, angles in radians.</summary>
            public class Ellipse : Edge
            {
                public XY Center { get; set; }
                public XY MajorAxisEndPoint { get; set; }
                public double RadiusRatio { get; set; } = 1;
                public double StartAngle { get; set; }
                public double EndAngle { get; set; } = 2 * Math.PI;
                public bool CounterClockWise { get; set; } = true;
                internal override IEnumerable<XY> Points()
                {
                    double r = Math.Sqrt(MajorAxisEndPoint.X * MajorAxisEndPoint.X + MajorAxisEndPoint.Y * MajorAxisEndPoint.Y);
                    return [new(Center.X - r, Center.Y - r), new(Center.X + r, Center.Y + r)];
                }
            }
            /// <summary>A spline edge; the Z of a control point is its weight.</summary>
            public class Spline : Edge
            {
                public int Degree { get; set; } = 3;
                public bool IsRational { get; set; }
                public bool IsPeriodic { get; set; }
                public List<double> Knots { get; } = [];
                public List<XYZ> ControlPoints { get; } = [];
                public List<XY> FitPoints { get; } = [];
                internal Spline Mapped(Func<XY, XY> map)
                {
                    var s = new Spline { Degree = Degree, IsRational = IsRational, IsPeriodic = IsPeriodic };
                    s.Knots.AddRange(Knots);
                    s.ControlPoints.AddRange(ControlPoints.Select(c => { var m = map(new XY(c.X, c.Y)); return new XYZ(m.X, m.Y, c.Z); }));
                    s.FitPoints.AddRange(FitPoints.Select(map));
                    return s;
                }
                internal override IEnumerable<XY> Points() => ControlPoints.Count > 0 ? ControlPoints.Select(c => new XY(c.X, c.Y)) : FitPoints;
            }
        }
    }

    /// <summary>The base of the dimension entities: the definition points, the style and the block that draws it.</summary>
    public abstract class Dimension : Entity
    {
        public override string ObjectName => "DIMENSION";
        public DimensionStyle Style { get; set; } = DimensionStyle.Default;
        public BlockRecord? Block { get; internal set; }
        public XYZ DefinitionPoint { get; set; }
        public XYZ TextMiddlePoint { get; set; }
        public XYZ InsertionPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public string Text { get; set; } = "";
        public double TextRotation { get; set; }
        public double HorizontalDirection { get; set; }
        public bool IsTextUserDefinedLocation { get; set; }
        internal short AttachmentPoint = 5;
        internal double LineSpacingFactor = 1;
        internal abstract short DimensionType { get; }
        /// <summary>The measured value: a length, or an angle in radians.</summary>
        public abstract double Measurement { get; }
        public DimensionStyle GetActiveDimensionStyle() => Style;
        internal override void Bind(CadDocument document)
        {
            base.Bind(document);
            Style = document.Import(document.DimensionStyles, Style);
            if (Block is not null) Block = document.Import(document.BlockRecords, Block);
        }
        internal abstract IEnumerable<(XYZ, XYZ)> Lines();
        internal override IEnumerable<XYZ> BoundingPoints() => Lines().SelectMany(l => new[] { l.Item1, l.Item2 }).Append(TextMiddlePoint);

        /// <summary>Builds the anonymous block that draws the dimension: its lines and the measurement text.</summary>
        public void UpdateBlock()
        {
            var document = Document ?? throw new InvalidOperationException("The dimension is not in a document.");
            if (Block is null)
            {
                int n = 1;
                while (document.BlockRecords.Contains("*D" + n)) n++;
                Block = new BlockRecord("*D" + n) { IsAnonymous = true };
                document.BlockRecords.Add(Block);
            }
            Block.Entities.Clear();
            foreach (var (a, b) in Lines()) Block.Entities.Add(new Line(a, b) { Color = Color.ByBlock, Layer = Layer });
            var style = GetActiveDimensionStyle();
            string value = this is DimensionAngular2Line or DimensionAngular3Pt
                ? (Measurement * 180 / Math.PI).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "°"
                : Math.Round(Measurement * style.MeasurementScaleFactor, style.LinearPrecision).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string text = string.IsNullOrEmpty(Text) ? value : Text.Replace("<>", value);
            if (text != " ")
                Block.Entities.Add(new MText { Value = text, InsertPoint = TextMiddlePoint, Height = style.TextHeight * style.ScaleFactor, AttachmentPoint = AttachmentPointType.MiddleCenter, Rotation = TextRotation, Color = Color.ByBlock });
        }
    }

    public class DimensionAligned : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public double ExtLineRotation { get; internal set; }
        internal override short DimensionType => 1;
        public override double Measurement => (SecondPoint - FirstPoint).Length;
        internal override IEnumerable<(XYZ, XYZ)> Lines()
        {
            XYZ along = SecondPoint - FirstPoint, offset = DefinitionPoint - SecondPoint;
            return [(FirstPoint, FirstPoint + offset), (SecondPoint, DefinitionPoint), (FirstPoint + offset, DefinitionPoint)];
        }
    }

    public class DimensionLinear : DimensionAligned
    {
        public double Rotation { get; set; }
        internal override short DimensionType => 0;
        public override double Measurement => Math.Abs(XYZ.Dot(SecondPoint - FirstPoint, new XYZ(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
        internal override IEnumerable<(XYZ, XYZ)> Lines()
        {
            XYZ dir = new(Math.Cos(Rotation), Math.Sin(Rotation), 0);
            XYZ first = DefinitionPoint + dir * XYZ.Dot(FirstPoint - DefinitionPoint, dir);
            return [(FirstPoint, first), (SecondPoint, DefinitionPoint), (first, DefinitionPoint)];
        }
    }

    public class DimensionAngular2Line : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public XYZ AngleVertex { get; set; }
        public XYZ DimensionArc { get; set; }
        internal override short DimensionType => 2;
        public override double Measurement
        {
            get
            {
                double a = Math.Atan2(SecondPoint.Y - FirstPoint.Y, SecondPoint.X - FirstPoint.X), b = Math.Atan2(DefinitionPoint.Y - AngleVertex.Y, DefinitionPoint.X - AngleVertex.X);
                double d = Math.Abs(b - a) % (2 * Math.PI);
                return d > Math.PI ? 2 * Math.PI - d : d;
            }
        }
        internal override IEnumerable<(XYZ, XYZ)> Lines() => [(FirstPoint, SecondPoint), (AngleVertex, DefinitionPoint)];
    }

    public class DimensionAngular3Pt : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public XYZ AngleVertex { get; set; }
        internal override short DimensionType => 5;
        public override double Measurement
        {
            get
            {
                XYZ a = FirstPoint - AngleVertex, b = SecondPoint - AngleVertex;
                double d = a.Length * b.Length;
                return d == 0 ? 0 : Math.Acos(Math.Clamp(XYZ.Dot(a, b) / d, -1, 1));
            }
        }
        internal override IEnumerable<(XYZ, XYZ)> Lines() => [(AngleVertex, FirstPoint), (AngleVertex, SecondPoint)];
    }

    /// <summary>An arc-length dimension (ARC_DIMENSION).</summary>
    public class DimensionArc : Dimension
    {
        public override string ObjectName => "ARC_DIMENSION";
        public XYZ Center { get; set; }
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public XYZ LeaderPoint1 { get; set; }
        public XYZ LeaderPoint2 { get; set; }
        internal bool IsPartial, HasLeader;
        internal override short DimensionType => 5;
        public override double Measurement
        {
            get
            {
                XYZ a = FirstPoint - Center, b = SecondPoint - Center;
                double d = a.Length * b.Length;
                return d == 0 ? 0 : a.Length * Math.Acos(Math.Clamp(XYZ.Dot(a, b) / d, -1, 1));
            }
        }
        internal override IEnumerable<(XYZ, XYZ)> Lines() => [(Center, FirstPoint), (Center, SecondPoint)];
    }

    public class DimensionDiameter : Dimension
    {
        public XYZ AngleVertex { get; set; }
        public double LeaderLength { get; set; }
        internal override short DimensionType => 3;
        public override double Measurement => (AngleVertex - DefinitionPoint).Length;
        internal override IEnumerable<(XYZ, XYZ)> Lines() => [(DefinitionPoint, AngleVertex)];
    }

    public class DimensionRadius : Dimension
    {
        public XYZ AngleVertex { get; set; }
        public double LeaderLength { get; set; }
        internal override short DimensionType => 4;
        public override double Measurement => (AngleVertex - DefinitionPoint).Length;
        internal override IEnumerable<(XYZ, XYZ)> Lines() => [(DefinitionPoint, AngleVertex)];
    }

    public class DimensionOrdinate : Dimension
    {
        public XYZ FeatureLocation { get; set; }
        public XYZ LeaderEndpoint { get; set; }
        public bool IsOrdinateTypeX { get; set; }
        internal override short DimensionType => (short)(6 | (IsOrdinateTypeX ? 64 : 0));
        public override double Measurement => Math.Abs(IsOrdinateTypeX ? FeatureLocation.X - DefinitionPoint.X : FeatureLocation.Y - DefinitionPoint.Y);
        internal override IEnumerable<(XYZ, XYZ)> Lines() => [(FeatureLocation, LeaderEndpoint)];
    }

    public enum BlockContentConnectionType : short { BlockExtents, BasePoint }
    [Flags] public enum MultiLeaderPropertyOverrideFlags { None = 0, PathType = 1, LineColor = 2, LeaderLineType = 4, LeaderLineWeight = 8, EnableLanding = 16, LandingGap = 32, EnableDogleg = 64, LandingDistance = 128, Arrowhead = 256, ArrowheadSize = 512, ContentType = 1024, TextStyle = 2048, TextLeftAttachment = 4096, TextAngle = 8192, TextAlignment = 16384, TextColor = 32768, TextHeight = 65536, TextFrame = 131072, EnableUseDefaultMText = 262144, BlockContent = 524288, BlockContentColor = 1048576, BlockContentScale = 2097152, BlockContentRotation = 4194304, BlockContentConnection = 8388608, ScaleFactor = 16777216, TextRightAttachment = 33554432, TextSwitchAlignmentType = 67108864, TextAttachmentDirection = 134217728, TextTopAttachment = 268435456, TextBottomAttachment = 536870912 }

    public class MultiLeader : Entity
    {
        public override string ObjectName => "MULTILEADER";
        public MultiLeaderStyle? Style { get; set; }
        public MultiLeaderObjectContextData ContextData { get; private set; }
        public MultiLeader() => ContextData = new MultiLeaderObjectContextData { Owner = this };
        public LeaderContentType ContentType { get; set; } = LeaderContentType.MText;
        public MultiLeaderPathType PathType { get; set; } = MultiLeaderPathType.StraightLineSegments;
        public MultiLeaderPropertyOverrideFlags PropertyOverrideFlags { get; set; }
        public BlockContentConnectionType BlockContentConnection { get; set; }
        public bool EnableDogleg { get; set; } = true;
        public bool EnableLanding { get; set; } = true;
        public bool TextFrame { get; set; }
        public Color BlockContentColor { get; set; } = Color.ByBlock;
        public Color LineColor { get; set; } = Color.ByBlock;
        public Color TextColor { get; set; } = Color.ByBlock;
        public double ArrowheadSize { get; set; } = 0.18;
        public double LandingDistance { get; set; } = 0.36;
        public double ScaleFactor { get; set; } = 1;
        public LineWeightType LeaderLineWeight { get; set; } = LineWeightType.ByBlock;
        public TextAlignmentType TextAlignment { get; set; }
        public TextAngleType TextAngle { get; set; } = TextAngleType.Horizontal;
        public TextAttachmentDirectionType TextAttachmentDirection { get; set; }
        public TextAttachmentPointType TextAttachmentPoint { get; set; } = TextAttachmentPointType.Left;
        public TextAttachmentType TextBottomAttachment { get; set; }
        public TextAttachmentType TextLeftAttachment { get; set; }
        public TextAttachmentType TextRightAttachment { get; set; }
        public TextAttachmentType TextTopAttachment { get; set; }
        public TextStyle? TextStyle { get; set; }
        public XYZ BlockContentScale { get; set; } = new(1, 1, 1);
        internal override void Bind(CadDocument document)
        {
            base.Bind(document);
            if (TextStyle is not null) TextStyle = document.Import(document.TextStyles, TextStyle);
            if (ContextData.TextStyle is not null) ContextData.TextStyle = document.Import(document.TextStyles, ContextData.TextStyle);
            if (Style is not null && Style.Document != document && document.MLeaderStyles.TryGet(Style.Name, out var existing)) Style = existing;
        }
        internal override IEnumerable<XYZ> BoundingPoints() =>
            ContextData.LeaderRoots.SelectMany(r => r.Lines.SelectMany(l => l.Points).Append(r.ConnectionPoint)).Append(ContextData.TextLocation);
        public override void ApplyTransform(Transform transform)
        {
            var c = ContextData;
            c.TextLocation = transform.ApplyTransform(c.TextLocation);
            c.BasePoint = transform.ApplyTransform(c.BasePoint);
            c.ContentBasePoint = transform.ApplyTransform(c.ContentBasePoint);
            c.TextHeight *= transform.Scale;
            foreach (var root in c.LeaderRoots)
            {
                root.ConnectionPoint = transform.ApplyTransform(root.ConnectionPoint);
                foreach (var line in root.Lines) for (int i = 0; i < line.Points.Count; i++) line.Points[i] = transform.ApplyTransform(line.Points[i]);
            }
        }
    }

    public enum ClipMode : byte { Outside, Inside }
    [Flags] public enum ImageDisplayFlags : short { None = 0, ShowImage = 1, ShowNotAlignedImage = 2, UseClippingBoundary = 4, TransparencyOn = 8 }

    /// <summary>The base of raster images and wipeouts: a placement in pixels and a clip boundary.</summary>
    public abstract class CadWipeoutBase : Entity
    {
        public XYZ InsertPoint { get; set; }
        public XYZ UVector { get; set; } = XYZ.AxisX;
        public XYZ VVector { get; set; } = XYZ.AxisY;
        public XY Size { get; set; } = new(1, 1);
        public ImageDisplayFlags Flags { get; set; } = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage | ImageDisplayFlags.UseClippingBoundary;
        public bool ClippingState { get; set; }
        public byte Brightness { get; set; } = 50;
        public byte Contrast { get; set; } = 50;
        public byte Fade { get; set; }
        public ClipMode ClipMode { get; set; }
        public List<XY> ClipBoundaryVertices { get; } = [];
        internal override IEnumerable<XYZ> BoundingPoints() =>
            [InsertPoint, InsertPoint + UVector * Size.X, InsertPoint + VVector * Size.Y, InsertPoint + UVector * Size.X + VVector * Size.Y];
        public override void ApplyTransform(Transform transform)
        {
            InsertPoint = transform.ApplyTransform(InsertPoint);
            UVector = transform.ApplyRotation(UVector);
            VVector = transform.ApplyRotation(VVector);
        }
    }

    public class RasterImage : CadWipeoutBase
    {
        public RasterImage() { }
        public RasterImage(ImageDefinition definition) => Definition = definition;
        public override string ObjectName => "IMAGE";
        public ImageDefinition? Definition { get; set; }
    }

    public class Wipeout : CadWipeoutBase { public override string ObjectName => "WIPEOUT"; }

    [Flags] public enum UnderlayDisplayFlags : byte { None = 0, ClippingOn = 1, ShowUnderlay = 2, Monochrome = 4, AdjustForBackground = 8, ClipInsideMode = 16 }

    public abstract class UnderlayEntity<T> : Entity where T : UnderlayDefinition
    {
        public T? Definition { get; set; }
        public XYZ InsertPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        public double Rotation { get; set; }
        public UnderlayDisplayFlags Flags { get; set; } = UnderlayDisplayFlags.ShowUnderlay;
        public byte Contrast { get; set; } = 100;
        public byte Fade { get; set; }
        public List<XY> ClipBoundaryVertices { get; } = [];
        internal override IEnumerable<XYZ> BoundingPoints() => [InsertPoint];
    }

    public class PdfUnderlay : UnderlayEntity<PdfUnderlayDefinition>
    {
        public PdfUnderlay() { }
        public PdfUnderlay(PdfUnderlayDefinition definition) => Definition = definition;
        public override string ObjectName => "PDFUNDERLAY";
    }

    /// <summary>A table (ACAD_TABLE): rows of cells drawn by an anonymous block.</summary>
    public class TableEntity : Insert
    {
        public TableEntity() : base(null!) { }
        public override string ObjectName => "ACAD_TABLE";
        public TableStyle? Style { get; internal set; }
        public XYZ HorizontalDirection { get; set; } = XYZ.AxisX;
        public List<Row> Rows { get; } = [];
        public List<Column> Columns { get; } = [];
        public List<CellRange> MergedCellRanges { get; } = [];
        public void SetBlock98(BlockRecord block) => Block = block;
        public class Row { public double Height { get; set; } public List<Cell> Cells { get; } = []; }
        public class Column { public double Width { get; set; } }
        public class Cell { public CellContent Content { get; set; } = new(); internal short Type = 1; }
        public class CellContent { public CadValue CadValue { get; set; } = new(); }
        public class CellRange
        {
            public int TopRowIndex { get; set; }
            public int LeftColumnIndex { get; set; }
            public int BottomRowIndex { get; set; }
            public int RightColumnIndex { get; set; }
        }
    }
}

namespace ACadSharp.Entities.Dimensions
{
    [Flags] public enum ZeroSuppression : short { SuppressZeroFeetAndInches = 0, SuppressZeroFeetAndZeroInches = 1, IncludeZeroFeetAndZeroInches = 2, IncludeZeroFeetAndSuppressZeroInches = 3, SuppressLeadingZeros = 4, SuppressTrailingZeros = 8 }
    public enum AngularZeroSuppression : short { None, SuppressLeading, SuppressTrailing, SuppressBoth }
    public enum ArcSymbol : short { Preceding, Above, None }
    public enum TextVerticalAlignment : short { Centered, Above, Outside, JIS, Below }
}

namespace ACadSharp.Blocks
{
    [Flags]
    public enum BlockTypeFlags : short
    {
        None = 0, Anonymous = 1, NonConstantAttributeDefinitions = 2, XRef = 4, XRefOverlay = 8, XRefDependent = 16, XRefResolved = 32, Referenced = 64,
    }

    /// <summary>The BLOCK entity that opens a block definition.</summary>
    public class Block : Entities.Entity
    {
        public Block(Tables.BlockRecord record) { Owner = record; }
        public override string ObjectName => "BLOCK";
        public Tables.BlockRecord? BlockOwner => Owner as Tables.BlockRecord;
        public string Name => BlockOwner?.Name ?? "";
        public BlockTypeFlags Flags { get; set; }
        public XYZ BasePoint { get; set; }
        public string XRefPath { get; set; } = "";
        public string Comments { get; set; } = "";
    }

    /// <summary>The ENDBLK entity that closes a block definition.</summary>
    public class BlockEnd : Entities.Entity
    {
        public BlockEnd(Tables.BlockRecord record) { Owner = record; }
        public override string ObjectName => "ENDBLK";
    }
}

namespace ACadSharp.Entities.ProxyGraphics
{
    // The proxy graphics of custom objects are read from DWG, which this build does not read; the
    // types carry what IO draws from them.
    public interface IProxyGeometry { }
    public class ProxyCircle : IProxyGeometry { public XYZ Center { get; set; } public double Radius { get; set; } public XYZ Normal { get; set; } = XYZ.AxisZ; }
    public class ProxyCirclePt3 : IProxyGeometry { public XYZ Point1 { get; set; } public XYZ Point2 { get; set; } public XYZ Point3 { get; set; } }
    public class ProxyCircularArc : IProxyGeometry { public XYZ Center { get; set; } public double Radius { get; set; } public XYZ Normal { get; set; } = XYZ.AxisZ; public XYZ StartVectorDirection { get; set; } = XYZ.AxisX; public double SweepAngle { get; set; } }
    public class ProxyCircularArc3Pt : IProxyGeometry { public XYZ Point1 { get; set; } public XYZ Point2 { get; set; } public XYZ Point3 { get; set; } }
    public class ProxyLwPolyine : IProxyGeometry { public LwPolyline Entity { get; set; } = new(); }
    public class ProxyMeshBase : IProxyGeometry { public List<XYZ> Vertices { get; } = []; }
    public class ProxyMesh : ProxyMeshBase { public int RowCount { get; set; } public int ColumnCount { get; set; } }
    public class ProxyShell : ProxyMeshBase { public List<int[]> Faces { get; } = []; }
    public class ProxyPolygon : IProxyGeometry { public List<XYZ> Points { get; } = []; }
    public class ProxyPolyline : IProxyGeometry { public List<XYZ> Points { get; } = []; }
    public class ProxyPushModelTransform : IProxyGeometry { public Matrix4 TransformationMatrix { get; set; } = Matrix4.Identity; }
    public class ProxyPushModelTransform2 : IProxyGeometry { public Matrix4 TransformationMatrix { get; set; } = Matrix4.Identity; }
    public class ProxyPopModelTransform : IProxyGeometry { }
    public class ProxySubentColor : IProxyGeometry { public int ColorIndex { get; set; } }
    public class ProxySubentTrueColor : IProxyGeometry { public Color Color { get; set; } }
    public class ProxySubentLayer : IProxyGeometry { public int LayerIndex { get; set; } }
    public class ProxySubentLineWeight : IProxyGeometry { public LineWeightType LineWeight { get; set; } }
    public class ProxySubentFillon : IProxyGeometry { public bool IsOn { get; set; } }
    public abstract class ProxyTextBase : IProxyGeometry { public XYZ StartPoint { get; set; } public XYZ Normal { get; set; } = XYZ.AxisZ; public XYZ TextDirection { get; set; } = XYZ.AxisX; public double Height { get; set; } public string Text { get; set; } = ""; }
    public class ProxyText : ProxyTextBase { }
    public class ProxyText2 : ProxyTextBase { }
    public class ProxyUnicodeText : ProxyTextBase { }
    public class ProxyUnicodeText2 : ProxyTextBase { }
}


