// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: the entities IO reads and writes, their transforms,
// polygonal vertices and bounding boxes.
using System.Collections.ObjectModel;
using System.Reflection;
using ACadSharp.Entities.ProxyGraphics;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    /// <summary>A graphical object with its common properties.</summary>
    public abstract class Entity : CadObject
    {
        public Layer Layer { get; set; } = Layer.Default;
        public Color Color { get; set; } = Color.ByLayer;
        public LineType LineType { get; set; } = LineType.ByLayer;
        public double LineTypeScale { get; set; } = 1;
        public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
        public Transparency Transparency { get; set; } = Transparency.ByLayer;
        public Material? Material { get; set; }
        public bool IsInvisible { get; set; }
        public List<IProxyGeometry> ProxyGeometries { get; } = [];

        internal override void Bind(CadDocument document)
        {
            Layer = document.Import(document.Layers, Layer);
            LineType = document.Import(document.LineTypes, LineType);
            if (Material is not null && Material.Document != document)
                Material = document.Materials.TryGet(Material.Name, out var existing) ? existing : Material;
        }

        public void MatchProperties(Entity entity)
        {
            Layer = entity.Layer; Color = entity.Color; LineType = entity.LineType; LineTypeScale = entity.LineTypeScale;
            LineWeight = entity.LineWeight; Transparency = entity.Transparency; Material = entity.Material; IsInvisible = entity.IsInvisible;
        }

        /// <summary>The points that bound the entity (world coordinates).</summary>
        internal virtual IEnumerable<XYZ> BoundingPoints() => [];
        public virtual BoundingBox GetBoundingBox() => BoundingBox.FromPoints(BoundingPoints());

        /// <summary>
        /// This stub picks what to transform by each property's name and type: XYZ points are
        /// moved, named directions are rotated, listed lengths are scaled and listed angles are
        /// turned. ACadSharp instead has each entity class override ApplyTransform with its own
        /// code.
        /// </summary>
        private static readonly string[] ScaledNames = ["Radius", "Height", "Size", "ConstantWidth", "RectangleWidth", "RectangleHeight", "LeaderLength", "ScaleFactor", "Width", "ViewHeight", "StartWidth", "EndWidth", "TurnHeight", "XScale", "YScale", "ZScale"];
        private static readonly string[] AngleNames = ["Rotation", "TwistAngle", "TextRotation", "HorizontalDirection"];

        /// <summary>Moves, rotates and scales the entity: points are transformed, directions rotated,
        /// normals kept perpendicular, lengths scaled and rotation angles turned.</summary>
        public virtual void ApplyTransform(Transform transform)
        {
            double scale = transform.Scale;
            XYZ x = transform.ApplyRotation(XYZ.AxisX);
            double turn = Math.Atan2(x.Y, x.X);
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetSetMethod() is null || property.GetIndexParameters().Length > 0 || property.DeclaringType == typeof(Entity)) continue;
                string name = property.Name;
                if (property.PropertyType == typeof(XYZ))
                {
                    var value = (XYZ)property.GetValue(this)!;
                    property.SetValue(this, name == "Normal" ? transform.Normal(value)
                        : name.Contains("Direction") || name.Contains("Axis") || name.Contains("Vector") || name.Contains("Tangent") || name == "MajorAxisEndPoint" ? transform.ApplyRotation(value)
                        : transform.ApplyTransform(value));
                }
                else if (property.PropertyType == typeof(double) && ScaledNames.Contains(name))
                    property.SetValue(this, (double)property.GetValue(this)! * scale);
                else if (property.PropertyType == typeof(double) && AngleNames.Contains(name))
                    property.SetValue(this, (double)property.GetValue(this)! + turn);
            }
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (property.PropertyType == typeof(List<XYZ>) && property.GetValue(this) is List<XYZ> points)
                    for (int i = 0; i < points.Count; i++) points[i] = transform.ApplyTransform(points[i]);
        }

        internal static XYZ Ocs(XYZ normal, double x, double y, double z = 0) => XYZ.FromOcs(normal, new XYZ(x, y, z));
        internal static double Angle(XYZ normal, XYZ world, XYZ center)
        {
            XYZ p = XYZ.ToOcs(normal, world) - XYZ.ToOcs(normal, center);
            return Math.Atan2(p.Y, p.X);
        }
    }

    public interface IVertex { IVector Location { get; } }
    public interface IPolyline { IEnumerable<IVertex> Vertices { get; } bool IsClosed { get; } }

    public class Line : Entity
    {
        public Line() { }
        public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
        public override string ObjectName => "LINE";
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public double Thickness { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal override IEnumerable<XYZ> BoundingPoints() => [StartPoint, EndPoint];
    }

    public class Point : Entity
    {
        public Point() { }
        public Point(XYZ location) => Location = location;
        public override string ObjectName => "POINT";
        public XYZ Location { get; set; }
        public double Thickness { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Rotation { get; set; }
        internal override IEnumerable<XYZ> BoundingPoints() => [Location];
    }

    public class Circle : Entity
    {
        public override string ObjectName => "CIRCLE";
        public XYZ Center { get; set; }
        public double Radius { get; set; } = 1;
        public double Thickness { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal virtual (double Start, double End) Range => (0, 2 * Math.PI);
        /// <summary>Points along the curve (world coordinates), the first and last included.</summary>
        public List<XYZ> PolygonalVertexes(int precision)
        {
            var (start, end) = Range;
            while (end <= start) end += 2 * Math.PI;
            int n = Math.Max(2, precision);
            return [.. Enumerable.Range(0, n).Select(i => start + (end - start) * i / (n - 1))
                .Select(t => Ocs(Normal, Center.X + Radius * Math.Cos(t), Center.Y + Radius * Math.Sin(t), Center.Z))];
        }
        internal override IEnumerable<XYZ> BoundingPoints() => PolygonalVertexes(72);
        public override void ApplyTransform(Transform transform)
        {
            XYZ start = Ocs(Normal, Center.X + Radius * Math.Cos(Range.Start), Center.Y + Radius * Math.Sin(Range.Start), Center.Z);
            XYZ end = Ocs(Normal, Center.X + Radius * Math.Cos(Range.End), Center.Y + Radius * Math.Sin(Range.End), Center.Z);
            XYZ normal = transform.Normal(Normal);
            XYZ center = transform.ApplyTransform(XYZ.FromOcs(Normal, Center));
            Center = XYZ.ToOcs(normal, center);
            Radius *= transform.Scale;
            Normal = normal;
            if (this is Arc arc)
            {
                arc.StartAngle = Angle(normal, transform.ApplyTransform(start), center);
                arc.EndAngle = Angle(normal, transform.ApplyTransform(end), center);
            }
        }
    }

    public class Arc : Circle
    {
        public override string ObjectName => "ARC";
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = Math.PI;
        internal override (double Start, double End) Range => (StartAngle, EndAngle);
    }

    public class Ellipse : Entity
    {
        public override string ObjectName => "ELLIPSE";
        public XYZ Center { get; set; }
        public XYZ MajorAxisEndPoint { get; set; } = XYZ.AxisX;
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double RadiusRatio { get; set; } = 1;
        public double StartParameter { get; set; }
        public double EndParameter { get; set; } = 2 * Math.PI;
        public double Thickness { get; set; }
        public bool IsFullEllipse => Math.Abs(EndParameter - StartParameter - 2 * Math.PI) < 1e-9 || (StartParameter == 0 && EndParameter == 0);
        public List<XYZ> PolygonalVertexes(int precision)
        {
            double start = StartParameter, end = EndParameter;
            while (end <= start) end += 2 * Math.PI;
            XYZ major = MajorAxisEndPoint, minor = XYZ.Cross(Normal.Normalize(), major) * RadiusRatio;
            int n = Math.Max(2, precision);
            return [.. Enumerable.Range(0, n).Select(i => start + (end - start) * i / (n - 1)).Select(t => Center + major * Math.Cos(t) + minor * Math.Sin(t))];
        }
        internal override IEnumerable<XYZ> BoundingPoints() => PolygonalVertexes(72);
        public override void ApplyTransform(Transform transform)
        {
            XYZ minor = XYZ.Cross(Normal.Normalize(), MajorAxisEndPoint) * RadiusRatio;
            XYZ major = transform.ApplyRotation(MajorAxisEndPoint), newMinor = transform.ApplyRotation(minor);
            Center = transform.ApplyTransform(Center);
            Normal = XYZ.Cross(major, newMinor).Normalize();
            MajorAxisEndPoint = major;
        }
    }

    public class LwPolyline : Entity, IPolyline
    {
        public override string ObjectName => "LWPOLYLINE";
        public List<Vertex> Vertices { get; } = [];
        IEnumerable<IVertex> IPolyline.Vertices => Vertices;
        public bool IsClosed { get; set; }
        public double ConstantWidth { get; set; }
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices.Select(v => Ocs(Normal, v.Location.X, v.Location.Y, Elevation));
        public override void ApplyTransform(Transform transform)
        {
            XYZ normal = transform.Normal(Normal);
            var points = Vertices.Select(v => XYZ.ToOcs(normal, transform.ApplyTransform(Ocs(Normal, v.Location.X, v.Location.Y, Elevation)))).ToList();
            for (int i = 0; i < points.Count; i++)
            {
                Vertices[i].Location = new XY(points[i].X, points[i].Y);
                Vertices[i].StartWidth *= transform.Scale; Vertices[i].EndWidth *= transform.Scale;
            }
            if (points.Count > 0) Elevation = points[0].Z;
            ConstantWidth *= transform.Scale;
            Normal = normal;
        }
        public class Vertex : IVertex
        {
            public Vertex() { }
            public Vertex(XY location) => Location = location;
            public XY Location { get; set; }
            IVector IVertex.Location => Location;
            public double Bulge { get; set; }
            public double StartWidth { get; set; }
            public double EndWidth { get; set; }
            internal int Id;
        }
    }

    /// <summary>A vertex of an old-style polyline.</summary>
    public abstract class Vertex : Entity, IVertex
    {
        protected Vertex() { }
        protected Vertex(XYZ location) => Location = location;
        public override string ObjectName => "VERTEX";
        public XYZ Location { get; set; }
        IVector IVertex.Location => Location;
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        public double CurveTangent { get; set; }
        internal virtual short VertexFlags => 0;
        internal override IEnumerable<XYZ> BoundingPoints() => [Location];
    }
    public class Vertex2D : Vertex { public Vertex2D() { } public Vertex2D(XYZ location) : base(location) { } }
    public class Vertex3D : Vertex { public Vertex3D() { } public Vertex3D(XYZ location) : base(location) { } internal override short VertexFlags => 32; }
    public class PolygonMeshVertex : Vertex { public PolygonMeshVertex() { } public PolygonMeshVertex(XYZ location) : base(location) { } internal override short VertexFlags => 64; }
    public class VertexFaceMesh : Vertex { public VertexFaceMesh() { } public VertexFaceMesh(XYZ location) : base(location) { } internal override short VertexFlags => 192; }
    public class VertexFaceRecord : Vertex
    {
        public short Index1 { get; set; }
        public short Index2 { get; set; }
        public short Index3 { get; set; }
        public short Index4 { get; set; }
        internal override short VertexFlags => 128;
    }

    public class Seqend : Entity { public override string ObjectName => "SEQEND"; }

    [Flags]
    public enum PolylineFlags : short
    {
        Default = 0, ClosedPolylineOrClosedPolygonMeshInM = 1, CurveFit = 2, SplineFit = 4, Polyline3D = 8, PolygonMesh = 16,
        ClosedPolygonMeshInN = 32, PolyfaceMesh = 64, ContinuousLinetypePattern = 128,
    }

    /// <summary>An old-style polyline (POLYLINE with VERTEX entities and a SEQEND).</summary>
    internal interface IOldPolyline
    {
        PolylineFlags Flags { get; set; }
        short TypeFlags { get; }
        int VertexCount { get; }
        int FaceCount { get; }
    }

    public abstract class Polyline<T> : Entity, IPolyline, IOldPolyline where T : Vertex
    {
        int IOldPolyline.VertexCount => Vertices.Count;
        int IOldPolyline.FaceCount => this is PolyfaceMesh mesh ? mesh.Faces.Count : 0;
        short IOldPolyline.TypeFlags => TypeFlags;
        protected Polyline() => Vertices = new SeqendCollection<T>(this);
        public override string ObjectName => "POLYLINE";
        public SeqendCollection<T> Vertices { get; private set; }
        IEnumerable<IVertex> IPolyline.Vertices => Vertices;
        public PolylineFlags Flags { get; set; }
        public bool IsClosed
        {
            get => Flags.HasFlag(PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM);
            set => Flags = value ? Flags | PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM : Flags & ~PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM;
        }
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal virtual short TypeFlags => 0;
        internal Seqend Seqend = new();
        internal override IEnumerable<CadObject> Children() => base.Children().Concat(Vertices).Append(Seqend);
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices.Select(v => v.Location);
        public override void ApplyTransform(Transform transform) { foreach (var v in Vertices) v.Location = transform.ApplyTransform(v.Location); Normal = transform.Normal(Normal); }
    }
    public class Polyline2D : Polyline<Vertex2D>
    {
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices.Select(v => Ocs(Normal, v.Location.X, v.Location.Y, Elevation));
    }
    public class Polyline3D : Polyline<Vertex3D> { internal override short TypeFlags => 8; }
    public class PolyfaceMesh : Polyline<VertexFaceMesh>
    {
        public PolyfaceMesh() => Faces = new CadObjectCollection<VertexFaceRecord>(this);
        public CadObjectCollection<VertexFaceRecord> Faces { get; private set; }
        internal override short TypeFlags => 64;
        internal override IEnumerable<CadObject> Children() => base.Children().Concat(Faces);
    }
    public class PolygonMesh : Polyline<PolygonMeshVertex>
    {
        public short MVertexCount { get; set; }
        public short NVertexCount { get; set; }
        internal override short TypeFlags => 16;
    }

    [Flags] public enum SplineFlags : short { None = 0, Closed = 1, Periodic = 2, Rational = 4, Planar = 8, Linear = 16 }

    public class Spline : Entity
    {
        public override string ObjectName => "SPLINE";
        public SplineFlags Flags { get; set; }
        public bool IsClosed => Flags.HasFlag(SplineFlags.Closed);
        public int Degree { get; set; } = 3;
        public List<double> Knots { get; set; } = [];
        public List<double> Weights { get; set; } = [];
        public List<XYZ> ControlPoints { get; set; } = [];
        public List<XYZ> FitPoints { get; set; } = [];
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public XYZ StartTangent { get; set; }
        public XYZ EndTangent { get; set; }
        internal double KnotTolerance = 1e-7, ControlPointTolerance = 1e-7, FitTolerance = 1e-10;

        /// <summary>Points along the curve by de Boor's algorithm; false when the knots do not fit the control points.</summary>
        public bool TryPolygonalVertexes(int precision, out List<XYZ>? points)
        {
            points = null;
            int n = ControlPoints.Count, p = Degree;
            if (n == 0) { if (FitPoints.Count > 1) { points = [.. FitPoints]; return true; } return false; }
            if (p < 1 || Knots.Count != n + p + 1) return false;
            bool rational = Weights.Count == n;
            double t0 = Knots[p], t1 = Knots[n];
            if (!(t1 > t0)) return false;
            points = [];
            int samples = Math.Max(2, precision);
            for (int s = 0; s < samples; s++)
            {
                double t = t0 + (t1 - t0) * s / (samples - 1);
                int k = p;
                while (k < n - 1 && t >= Knots[k + 1]) k++;
                var d = new (XYZ P, double W)[p + 1];
                for (int j = 0; j <= p; j++)
                {
                    double w = rational ? Weights[j + k - p] : 1;
                    d[j] = (ControlPoints[j + k - p] * w, w);
                }
                for (int r = 1; r <= p; r++)
                    for (int j = p; j >= r; j--)
                    {
                        double denominator = Knots[j + 1 + k - r] - Knots[j + k - p];
                        double alpha = denominator == 0 ? 0 : (t - Knots[j + k - p]) / denominator;
                        d[j] = (d[j - 1].P * (1 - alpha) + d[j].P * alpha, d[j - 1].W * (1 - alpha) + d[j].W * alpha);
                    }
                points.Add(d[p].W == 0 ? d[p].P : d[p].P / d[p].W);
            }
            return true;
        }
        internal override IEnumerable<XYZ> BoundingPoints() => ControlPoints.Count > 0 ? ControlPoints : FitPoints;
    }

    public enum TextHorizontalAlignment : short { Left, Center, Right, Aligned, Middle, Fit }
    public enum TextVerticalAlignmentType : short { Baseline, Bottom, Middle, Top }
    [Flags] public enum TextMirrorFlag : short { None = 0, Backward = 2, UpsideDown = 4 }

    public class TextEntity : Entity
    {
        public override string ObjectName => "TEXT";
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Height { get; set; } = 1;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public double Thickness { get; set; }
        public string Value { get; set; } = "";
        public TextStyle Style { get; set; } = TextStyle.Default;
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public virtual TextVerticalAlignmentType VerticalAlignment { get; set; }
        public TextMirrorFlag Mirror { get; set; }
        internal override void Bind(CadDocument document) { base.Bind(document); Style = document.Import(document.TextStyles, Style); }
        internal override IEnumerable<XYZ> BoundingPoints()
        {
            double w = Height * WidthFactor * 0.8 * Value.Length;
            XYZ dir = new(Math.Cos(Rotation), Math.Sin(Rotation), 0), up = new(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
            return [InsertPoint, InsertPoint + dir * w, InsertPoint + up * Height, InsertPoint + dir * w + up * Height];
        }
        public override void ApplyTransform(Transform transform)
        {
            XYZ dir = transform.ApplyRotation(Ocs(Normal, Math.Cos(Rotation), Math.Sin(Rotation)));
            XYZ normal = transform.Normal(Normal);
            XYZ local = XYZ.ToOcs(normal, dir);
            InsertPoint = transform.ApplyTransform(InsertPoint);
            AlignmentPoint = transform.ApplyTransform(AlignmentPoint);
            Height *= transform.Scale;
            Rotation = Math.Atan2(local.Y, local.X);
            Normal = normal;
        }
    }

    [Flags] public enum AttributeFlags : short { None = 0, Hidden = 1, Constant = 2, Verify = 4, Preset = 8 }

    public abstract class AttributeBase : TextEntity
    {
        public string Tag { get; set; } = "";
        public AttributeFlags Flags { get; set; }
        public bool IsLocked { get; set; }
        internal short FieldLength;
    }
    public class AttributeEntity : AttributeBase { public override string ObjectName => "ATTRIB"; }
    public class AttributeDefinition : AttributeBase
    {
        public override string ObjectName => "ATTDEF";
        public string Prompt { get; set; } = "";
    }

    public enum AttachmentPointType : short { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    [Flags] public enum BackgroundFillFlags : short { None = 0, UseBackgroundFillColor = 1, UseDrawingWindowColor = 2, TextFrame = 16 }
    public enum ColumnType : short { NoColumns, StaticColumns, DynamicColumns }

    public class MText : Entity
    {
        public override string ObjectName => "MTEXT";
        public XYZ InsertPoint { get; set; }
        /// <summary>The X-axis direction of the text (code 11).</summary>
        public XYZ AlignmentPoint { get; set; } = XYZ.AxisX;
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Height { get; set; } = 1;
        public double RectangleWidth { get; set; }
        public double RectangleHeight { get; set; }
        public double LineSpacing { get; set; } = 1;
        public double Rotation { get => Math.Atan2(AlignmentPoint.Y, AlignmentPoint.X); set => AlignmentPoint = new(Math.Cos(value), Math.Sin(value), 0); }
        public string Value { get; set; } = "";
        public TextStyle Style { get; set; } = TextStyle.Default;
        public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
        public BackgroundFillFlags BackgroundFillFlags { get; set; }
        public Color BackgroundColor { get; set; } = new(7);
        public double BackgroundScale { get; set; } = 1.5;
        public TextColumnData ColumnData { get; private set; } = new();
        internal short DrawingDirection = 5, LineSpacingStyle = 1;
        /// <summary>The text without formatting codes.</summary>
        public string PlainText
        {
            get
            {
                var text = new System.Text.StringBuilder();
                string v = Value;
                for (int i = 0; i < v.Length; i++)
                {
                    char c = v[i];
                    if (c is '{' or '}') continue;
                    if (c != '\\' || i + 1 >= v.Length) { text.Append(c); continue; }
                    char code = v[++i];
                    switch (code)
                    {
                        case 'P': text.Append('\n'); break;
                        case '~': text.Append('\u00A0'); break;
                        case '\\' or '{' or '}': text.Append(code); break;
                        case 'S':
                            int end = v.IndexOf(';', i);
                            if (end < 0) end = v.Length;
                            text.Append(v[(i + 1)..end].Replace('^', '/').Replace('#', '/'));
                            i = end; break;
                        case 'L' or 'l' or 'O' or 'o' or 'K' or 'k' or 'N': break;
                        default:
                            int semicolon = v.IndexOf(';', i);
                            i = semicolon < 0 ? v.Length : semicolon; break;
                    }
                }
                return text.ToString();
            }
        }
        internal override void Bind(CadDocument document) { base.Bind(document); Style = document.Import(document.TextStyles, Style); }
        internal override IEnumerable<XYZ> BoundingPoints()
        {
            double w = RectangleWidth > 0 ? RectangleWidth : Height * 0.8 * PlainText.Split('\n').Max(l => l.Length);
            double h = RectangleHeight > 0 ? RectangleHeight : Height * 1.667 * PlainText.Split('\n').Length;
            XYZ dir = AlignmentPoint.Normalize(), up = XYZ.Cross(Normal.Normalize(), dir);
            int column = ((int)AttachmentPoint - 1) % 3, row = ((int)AttachmentPoint - 1) / 3;
            XYZ topLeft = InsertPoint - dir * (w * column / 2) + up * (h * row / 2);
            return [topLeft, topLeft + dir * w, topLeft - up * h, topLeft + dir * w - up * h];
        }
        public override void ApplyTransform(Transform transform)
        {
            InsertPoint = transform.ApplyTransform(InsertPoint);
            AlignmentPoint = transform.ApplyRotation(AlignmentPoint).Normalize();
            Normal = transform.Normal(Normal);
            Height *= transform.Scale; RectangleWidth *= transform.Scale; RectangleHeight *= transform.Scale;
        }
        public class TextColumnData
        {
            public ColumnType ColumnType { get; set; }
            public int ColumnCount { get; set; }
            public bool FlowReversed { get; set; }
            public bool AutoHeight { get; set; }
            public double Width { get; set; }
            public double Gutter { get; set; }
            public List<double> Heights { get; } = [];
        }
    }

    public class Insert : Entity
    {
        public Insert(BlockRecord block) { Block = block; Attributes = new SeqendCollection<AttributeEntity>(this); }
        internal Insert() : this(null!) { }
        public override string ObjectName => IsMultiple ? "INSERT" : "INSERT";
        public BlockRecord Block { get; internal set; }
        public XYZ InsertPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        public double Rotation { get; set; }
        public int ColumnCount { get; set; } = 1;
        public int RowCount { get; set; } = 1;
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }
        public bool IsMultiple => ColumnCount > 1 || RowCount > 1;
        public SeqendCollection<AttributeEntity> Attributes { get; private set; }
        public SpatialFilter? SpatialFilter => XDictionary is not null && XDictionary.TryGetEntry("ACAD_FILTER", out CadDictionary? filter) && filter!.TryGetEntry("SPATIAL", out SpatialFilter? spatial) ? spatial : null;
        internal Seqend Seqend = new();
        internal override void Bind(CadDocument document) { base.Bind(document); if (Block is not null) Block = document.Import(document.BlockRecords, Block); }
        internal override IEnumerable<CadObject> Children() => Attributes.Count > 0 ? base.Children().Concat(Attributes).Append(Seqend) : base.Children();
        internal Transform BlockTransform()
        {
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            var (ax, ay) = XYZ.Ocs(Normal);
            XYZ n = Normal.Normalize(), bp = Block?.BlockEntity.BasePoint ?? XYZ.Zero;
            XYZ x = (ax * c + ay * s) * XScale, y = (ay * c - ax * s) * YScale, z = n * ZScale;
            XYZ o = XYZ.FromOcs(Normal, InsertPoint) - (x * bp.X + y * bp.Y + z * bp.Z);
            return new Transform(new Matrix4(x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1));
        }
        public override BoundingBox GetBoundingBox()
        {
            if (Block is null) return BoundingBox.FromPoints([InsertPoint]);
            var t = BlockTransform();
            var box = BoundingBox.Null;
            foreach (var entity in Block.Entities)
            {
                if (entity is AttributeDefinition) continue;
                var b = entity.GetBoundingBox();
                if (b.Extent != BoundingBoxExtent.Finite) continue;
                box = box.Merge(BoundingBox.FromPoints([.. Corners(b).Select(t.ApplyTransform)]));
            }
            foreach (var attribute in Attributes) box = box.Merge(attribute.GetBoundingBox());
            return box.Extent == BoundingBoxExtent.Finite ? box : BoundingBox.FromPoints([InsertPoint]);
        }
        internal static IEnumerable<XYZ> Corners(BoundingBox b) =>
            from x in new[] { b.Min.X, b.Max.X } from y in new[] { b.Min.Y, b.Max.Y } from z in new[] { b.Min.Z, b.Max.Z } select new XYZ(x, y, z);
        public override void ApplyTransform(Transform transform)
        {
            XYZ normal = transform.Normal(Normal);
            XYZ dir = transform.ApplyRotation(Ocs(Normal, Math.Cos(Rotation), Math.Sin(Rotation)));
            XYZ local = XYZ.ToOcs(normal, dir);
            double scale = transform.Scale;
            InsertPoint = XYZ.ToOcs(normal, transform.ApplyTransform(XYZ.FromOcs(Normal, InsertPoint)));
            Rotation = Math.Atan2(local.Y, local.X);
            XScale *= scale; YScale *= scale; ZScale *= scale;
            ColumnSpacing *= scale; RowSpacing *= scale;
            Normal = normal;
            foreach (var attribute in Attributes) attribute.ApplyTransform(transform);
            if (this is TableEntity table) table.HorizontalDirection = transform.ApplyRotation(table.HorizontalDirection).Normalize();
        }
    }

    /// <summary>A clip boundary of an insert (from its ACAD_FILTER dictionary).</summary>
    public class SpatialFilter : NonGraphicalObject
    {
        public override string ObjectName => "SPATIAL_FILTER";
        public List<XY> BoundaryPoints { get; } = [];
        public bool ClipFrontPlane { get; set; }
        public bool ClipBackPlane { get; set; }
    }

    public class Solid : Entity
    {
        public override string ObjectName => "SOLID";
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Thickness { get; set; }
        internal override IEnumerable<XYZ> BoundingPoints() => [FirstCorner, SecondCorner, ThirdCorner, FourthCorner];
    }

    [Flags] public enum Face3DEdgeFlags : short { None = 0, First = 1, Second = 2, Third = 4, Fourth = 8 }

    /// <summary>The invisible-edge bits of a 3D face, as IO builds them from an integer; they are the face's Face3DEdgeFlags.</summary>
    public readonly struct InvisibleEdgeFlags(short value)
    {
        public short Value { get; } = value;
        public static explicit operator InvisibleEdgeFlags(int value) => new((short)value);
        public static implicit operator Face3DEdgeFlags(InvisibleEdgeFlags flags) => (Face3DEdgeFlags)flags.Value;
        public static implicit operator InvisibleEdgeFlags(Face3DEdgeFlags flags) => new((short)flags);
    }

    public class Face3D : Entity
    {
        public override string ObjectName => "3DFACE";
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
        public Face3DEdgeFlags Flags { get; set; }
        internal override IEnumerable<XYZ> BoundingPoints() => [FirstCorner, SecondCorner, ThirdCorner, FourthCorner];
    }

    public class Ray : Entity
    {
        public override string ObjectName => "RAY";
        public XYZ StartPoint { get; set; }
        public XYZ Direction { get; set; } = XYZ.AxisX;
        public override BoundingBox GetBoundingBox() => new(BoundingBoxExtent.Infinite);
    }

    public class XLine : Entity
    {
        public override string ObjectName => "XLINE";
        public XYZ FirstPoint { get; set; }
        public XYZ Direction { get; set; } = XYZ.AxisX;
        public override BoundingBox GetBoundingBox() => new(BoundingBoxExtent.Infinite);
    }

    public class Shape : Entity
    {
        public Shape() { }
        public Shape(TextStyle style) => ShapeStyle = style;
        public override string ObjectName => "SHAPE";
        public XYZ InsertionPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Size { get; set; } = 1;
        public double Rotation { get; set; }
        public double RelativeXScale { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public double Thickness { get; set; }
        public ushort ShapeIndex { get; set; }
        public TextStyle? ShapeStyle { get; set; }
        internal string ShapeName = "";
        internal override IEnumerable<XYZ> BoundingPoints() => [InsertionPoint, InsertionPoint + new XYZ(Size, Size, 0)];
    }

    public class Tolerance : Entity
    {
        public override string ObjectName => "TOLERANCE";
        public DimensionStyle Style { get; set; } = DimensionStyle.Default;
        public XYZ InsertionPoint { get; set; }
        public XYZ Direction { get; set; } = XYZ.AxisX;
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public string Text { get; set; } = "";
        internal override void Bind(CadDocument document) { base.Bind(document); Style = document.Import(document.DimensionStyles, Style); }
        internal override IEnumerable<XYZ> BoundingPoints() => [InsertionPoint];
    }

    [Flags]
    public enum ViewportStatusFlags
    {
        None = 0, PerspectiveMode = 1, FrontClipping = 2, BackClipping = 4, UcsFollow = 8, FrontClippingZ = 16, UcsIconVisibility = 32,
        UcsIconAtOrigin = 64, FastZoom = 128, SnapMode = 256, GridMode = 512, IsometricSnapStyle = 1024, HidePlotMode = 2048,
        KIsoPairTop = 4096, KIsoPairRight = 8192, ViewportZoomLocking = 16384, CurrentlyAlwaysEnabled = 32768,
        NonRectangularClipping = 65536, ViewportOff = 131072, GridBeyondDrawingLimits = 262144, AdaptiveGridDisplay = 524288,
        SubdivisionGridBelowSpacing = 1048576, GridFollowsWorkplane = 2097152,
    }

    public class Viewport : Entity
    {
        public override string ObjectName => "VIEWPORT";
        public XYZ Center { get; set; }
        public double Width { get; set; } = 1;
        public double Height { get; set; } = 1;
        public XY ViewCenter { get; set; }
        public XYZ ViewDirection { get; set; } = XYZ.AxisZ;
        public XYZ ViewTarget { get; set; }
        public double ViewHeight { get; set; } = 1;
        public double TwistAngle { get; set; }
        public double LensLength { get; set; } = 50;
        public short ActiveStatus { get; set; } = -1;
        public short Id { get; internal set; }
        public ViewportStatusFlags Status { get; set; } = ViewportStatusFlags.CurrentlyAlwaysEnabled | ViewportStatusFlags.UcsIconVisibility;
        public Entity? Boundary { get; set; }
        public List<Layer> FrozenLayers { get; } = [];
        /// <summary>True for the viewport of the sheet itself (id 1).</summary>
        public bool RepresentsPaper => Id == 1;
        internal override IEnumerable<XYZ> BoundingPoints() => [Center - new XYZ(Width / 2, Height / 2, 0), Center + new XYZ(Width / 2, Height / 2, 0)];
    }

    [Flags] public enum MLineFlags : short { None = 0, Has = 1, Closed = 2, NoStartCaps = 4, NoEndCaps = 8 }
    public enum MLineJustification : short { Top, Zero, Bottom }

    public class MLine : Entity
    {
        public override string ObjectName => "MLINE";
        public MLineStyle? Style { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public MLineJustification Justification { get; set; }
        public MLineFlags Flags { get; set; } = MLineFlags.Has;
        public XYZ StartPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public List<Vertex> Vertices { get; } = [];
        internal override void Bind(CadDocument document)
        {
            base.Bind(document);
            if (Style is not null && Style.Document != document)
                Style = document.MLineStyles.TryGet(Style.Name, out var existing) ? existing : Style;
        }
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices.Select(v => v.Position);
        public override void ApplyTransform(Transform transform)
        {
            StartPoint = transform.ApplyTransform(StartPoint);
            Normal = transform.Normal(Normal);
            ScaleFactor *= transform.Scale;
            foreach (var v in Vertices)
            {
                v.Position = transform.ApplyTransform(v.Position);
                v.Direction = transform.ApplyRotation(v.Direction).Normalize();
                v.Miter = transform.ApplyRotation(v.Miter).Normalize();
                foreach (var segment in v.Segments) for (int i = 0; i < segment.Parameters.Count; i++) segment.Parameters[i] *= transform.Scale;
            }
        }
        public class Vertex
        {
            public XYZ Position { get; set; }
            public XYZ Direction { get; set; } = XYZ.AxisX;
            public XYZ Miter { get; set; } = XYZ.AxisY;
            public List<Segment> Segments { get; } = [];
            public class Segment
            {
                public List<double> Parameters { get; set; } = [];
                public List<double> AreaFillParameters { get; set; } = [];
            }
        }
    }

    public class Mesh : Entity
    {
        public override string ObjectName => "MESH";
        public int Version { get; set; } = 2;
        public bool BlendCrease { get; set; }
        public int SubdivisionLevel { get; set; }
        public List<XYZ> Vertices { get; } = [];
        public List<int[]> Faces { get; } = [];
        public List<Edge> Edges { get; } = [];
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices;
        public class Edge
        {
            public Edge(int start, int end) { Start = start; End = end; }
            public int Start { get; }
            public int End { get; }
            public double? Crease { get; set; }
        }
    }

    public enum LeaderPathType : short { StraightLineSegments, Spline }
    public enum LeaderCreationType : short { CreatedWithTextAnnotation, CreatedWithToleranceAnnotation, CreatedWithBlockReferenceAnnotation, CreatedWithoutAnnotation }

    public class Leader : Entity
    {
        public override string ObjectName => "LEADER";
        public DimensionStyle Style { get; set; } = DimensionStyle.Default;
        public bool ArrowHeadEnabled { get; set; } = true;
        public LeaderPathType PathType { get; set; }
        public LeaderCreationType CreationType { get; set; } = LeaderCreationType.CreatedWithoutAnnotation;
        public List<XYZ> Vertices { get; } = [];
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public XYZ HorizontalDirection { get; set; } = XYZ.AxisX;
        internal double TextHeight, TextWidth;
        internal override void Bind(CadDocument document) { base.Bind(document); Style = document.Import(document.DimensionStyles, Style); }
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices;
    }

    public class Ole2Frame : Entity
    {
        public override string ObjectName => "OLE2FRAME";
        public XYZ UpperLeftCorner { get; set; }
        public XYZ LowerRightCorner { get; set; }
        public byte[] BinaryData { get; set; } = [];
        internal override IEnumerable<XYZ> BoundingPoints() => [UpperLeftCorner, LowerRightCorner];
    }

    /// <summary>ACIS bodies (3DSOLID, REGION, BODY): the ACIS data is kept as read, and written back as is.</summary>
    public abstract class ModelerGeometry : Entity
    {
        public byte[] AcisData { get; set; } = [];
        internal List<string> AcisLines = [];
        public List<Wire> Wires { get; } = [];
        public class Wire
        {
            public bool ApplyTransformPresent { get; set; }
            public double Scale { get; set; } = 1;
            public XYZ Translation { get; set; }
            public XYZ XAxis { get; set; } = XYZ.AxisX;
            public XYZ YAxis { get; set; } = XYZ.AxisY;
            public XYZ ZAxis { get; set; } = XYZ.AxisZ;
            public List<XYZ> Points { get; } = [];
        }
    }
    public class Solid3D : ModelerGeometry { public override string ObjectName => "3DSOLID"; }
    public class Region : ModelerGeometry { public override string ObjectName => "REGION"; }
    public class Body : ModelerGeometry { public override string ObjectName => "BODY"; }

    /// <summary>An entity of a type this library does not model; kept with its raw group codes.</summary>
    public class UnknownEntity : Entity
    {
        internal string DxfName = "";
        internal List<(int Code, string Value)> Codes = [];
        public override string ObjectName => DxfName;
    }
    public class ProxyEntity : UnknownEntity { public ProxyEntity() => DxfName = "ACAD_PROXY_ENTITY"; }

    public class CadLight : Entity
    {
        public override string ObjectName => "LIGHT";
        public string Name { get; set; } = "";
        public int LightType { get; set; } = 2;
        public bool IsOn { get; set; } = true;
        public bool PlotGlyph { get; set; }
        public bool CastShadows { get; set; } = true;
        public bool UseAttenuationLimits { get; set; }
        public bool DataRead { get; internal set; }
        public Color FilterColor { get; set; } = new(7);
        public double Intensity { get; set; } = 1;
        public double AttenuationStart { get; set; }
        public double AttenuationEnd { get; set; }
        public double HotspotAngle { get; set; } = 0.785398;
        public double FalloffAngle { get; set; } = 0.872665;
        public int AttenuationType { get; set; }
        public int ShadowType { get; set; }
        public XYZ Position { get; set; }
        public XYZ Target { get; set; } = -XYZ.AxisZ;
        internal override IEnumerable<XYZ> BoundingPoints() => [Position];
    }

    public class CadHelix : Spline
    {
        public override string ObjectName => "HELIX";
        public XYZ AxisBasePoint { get; set; }
        public XYZ HelixStartPoint { get; set; } = XYZ.AxisX;
        public XYZ AxisVector { get; set; } = XYZ.AxisZ;
        public double Radius { get; set; } = 1;
        public double Turns { get; set; } = 3;
        public double TurnHeight { get; set; } = 1;
        public bool CounterClockwise { get; set; } = true;
        public int Constraint { get; set; }
        public bool HasHelixData { get; set; } = true;
    }

    public class CadSectionObject : Entity
    {
        public override string ObjectName => "SECTIONOBJECT";
        public string Name { get; set; } = "";
        public int State { get; set; }
        public Color IndicatorColor { get; set; } = new(1);
        public short IndicatorTransparency { get; set; }
        public double TopHeight { get; set; }
        public double BottomHeight { get; set; }
        public XYZ VerticalDirection { get; set; } = XYZ.AxisZ;
        public List<XYZ> Vertices { get; } = [];
        public List<XYZ> BackLineVertices { get; } = [];
        public bool DataRead { get; internal set; }
        internal override IEnumerable<XYZ> BoundingPoints() => Vertices;
    }

    /// <summary>A procedural surface; its ACIS data is kept, the parameters are what the file gave.</summary>
    public class CadSurface : ModelerGeometry
    {
        internal string Name = "SURFACE";
        public override string ObjectName => Name;
        public bool ParametersRead { get; internal set; }
        public string SurfaceName => Name;
        public int UIsolines { get; internal set; }
        public int VIsolines { get; internal set; }
        public int CrossSections { get; internal set; }
        public int Guides { get; internal set; }
        public double DraftAngle { get; internal set; }
        public double StartAngle { get; internal set; }
        public double RevolveAngle { get; internal set; }
        public double TwistAngle { get; internal set; }
        public double ScaleFactor { get; internal set; } = 1;
        public double AlignAngle { get; internal set; }
        public XYZ AxisPoint { get; internal set; }
        public XYZ AxisVector { get; internal set; } = XYZ.AxisZ;
        public XYZ SweepVector { get; internal set; } = XYZ.AxisZ;
    }
}
