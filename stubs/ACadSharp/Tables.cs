// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: the symbol tables and their entries, looked up by name.
using System.Collections;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Tables
{
    /// <summary>A named entry of a symbol table.</summary>
    public abstract class TableEntry : CadObject
    {
        private string name;
        protected TableEntry(string name) => this.name = name;
        public string Name
        {
            get => name;
            set { (Owner as ITable)?.Rename(this, name, value); name = value; }
        }
        /// <summary>Standard flag bits (code 70) written for every entry; the typed Flags of each entry map onto these.</summary>
        internal virtual int StandardFlags { get => flags70; set => flags70 = value; }
        private int flags70;

        /// <summary>Checks the name for the target format: the characters no CAD program accepts, and '|' outside DWG.</summary>
        public virtual bool IsValid(CadFileFormat format, ACadVersion version, out IList<string> errors)
        {
            errors = new List<string>();
            if (string.IsNullOrEmpty(Name)) errors.Add($"{ObjectName}: the name is empty.");
            else if (Name.TrimStart('*').IndexOfAny("<>/\\\":;?*,=`".ToCharArray()) >= 0 || (format == CadFileFormat.Dxf && Name.Contains('|')))
                errors.Add($"{ObjectName} \"{Name}\": the name has characters not supported in {format}.");
            return errors.Count == 0;
        }
        public override string ToString() => $"{ObjectName}:{Name}";
    }

    public sealed class AppId : TableEntry
    {
        public const string DefaultName = "ACAD";
        public static AppId Default => new(DefaultName);
        public AppId(string name) : base(name) { }
        public override string ObjectName => "APPID";
    }

    public enum LayerFlags : short { None = 0, Frozen = 1, FrozenNewViewports = 2, Locked = 4, XrefDependent = 16, XrefResolved = 32, Referenced = 64 }

    public class Layer : TableEntry
    {
        public const string DefaultName = "0";
        internal static Layer Default => new(DefaultName);
        public Layer(string name) : base(name) { }
        public override string ObjectName => "LAYER";
        public LayerFlags Flags { get; set; }
        internal override int StandardFlags { get => (int)Flags; set => Flags = (LayerFlags)value; }
        public Color Color { get; set; } = new(7);
        public bool IsOn { get; set; } = true;
        public bool PlotFlag { get; set; } = true;
        public LineType LineType { get; set; } = LineType.Continuous;
        public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
        public Material? Material { get; set; }
        internal ulong PlotStyleHandle;
        internal override void Bind(CadDocument document) => LineType = document.Import(document.LineTypes, LineType);
    }

    public class LineType : TableEntry
    {
        public const string ByLayerName = "ByLayer";
        internal const string ByBlockName = "ByBlock";
        internal const string ContinuousName = "Continuous";
        public static LineType ByLayer => new(ByLayerName);
        public static LineType ByBlock => new(ByBlockName);
        public static LineType Continuous => new(ContinuousName) { Description = "Solid line" };
        public LineType(string name) : base(name) { }
        public override string ObjectName => "LTYPE";
        public string Description { get; set; } = "";
        internal readonly List<Segment> segments = [];
        public IEnumerable<Segment> Segments => segments;
        internal double PatternLength => segments.Sum(s => Math.Abs(s.Length));
        public void AddSegment(Segment segment) => segments.Add(segment);
        public class Segment
        {
            public double Length { get; set; }
            internal short Type;
            internal short ShapeNumber;
            internal TextStyle? Style;
            internal double Scale = 1, Rotation;
            internal XY Offset;
            internal string Text = "";
        }
    }

    [Flags] public enum StyleFlags : short { None = 0, IsShape = 1, VerticalText = 4, XrefDependent = 16 }

    public class TextStyle : TableEntry
    {
        public const string DefaultName = "Standard";
        internal static TextStyle Default => new(DefaultName);
        public TextStyle(string name) : base(name) { }
        public override string ObjectName => "STYLE";
        public StyleFlags Flags { get; set; }
        internal override int StandardFlags { get => (int)Flags; set => Flags = (StyleFlags)value; }
        public bool IsShapeFile => Flags.HasFlag(StyleFlags.IsShape);
        public double Height { get; set; }
        public double Width { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public TextMirrorFlag MirrorFlag { get; set; }
        public string Filename { get; set; } = "arial.ttf";
        public string BigFontFilename { get; set; } = "";
        internal double LastHeight = 2.5;
    }

    public enum TextMovement : short { MoveLineWithText, AddLeaderWhenTextMoved, AllowTextMoveFreely }

    public class DimensionStyle : TableEntry
    {
        public const string DefaultName = "Standard";
        internal static DimensionStyle Default => new(DefaultName);
        public DimensionStyle(string name) : base(name) { }
        public override string ObjectName => "DIMSTYLE";
        public TextStyle? Style { get; set; }
        public string TextStyleName => Style?.Name ?? TextStyle.DefaultName;
        internal override void Bind(CadDocument document) { if (Style is not null) Style = document.Import(document.TextStyles, Style); }
        public BlockRecord? ArrowBlock { get; set; }
        public BlockRecord? ArrowBlock1 { get; set; }
        public BlockRecord? ArrowBlock2 { get; set; }
        public BlockRecord? LeaderArrowBlock { get; set; }
        public AngularUnitFormat AngleFormat { get; set; }
        public Entities.Dimensions.AngularZeroSuppression AngularUnitFormat { get; set; }
        public Entities.Dimensions.ArcSymbol ArcSymbol { get; set; }
        public bool InsideTextHorizontal { get; set; } = true;
        public bool OutsideTextHorizontal { get; set; } = true;
        public bool SeparateArrows { get; set; }
        public bool SuppressFirstExtension { get; set; }
        public bool SuppressSecondExtension { get; set; }
        public bool SuppressFistArrow { get; set; }
        public bool SuppressSecondArrow { get; set; }
        public char DecimalSeparator { get; set; } = '.';
        public double ArrowheadSize { get; set; } = 0.18;
        public double CenterMarkSize { get; set; } = 0.09;
        public double DimensionLineGap { get; set; } = 0.09;
        public double DimensionLineIncrement { get; set; } = 0.38;
        public double ExtensionLineExtension { get; set; } = 0.18;
        public double ExtensionLineOffset { get; set; } = 0.0625;
        public double ExtensionLineOffsetBaseline { get; set; }
        public double MeasurementScaleFactor { get; set; } = 1;
        public double Roundoff { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public double TextHeight { get; set; } = 0.18;
        public double TickSize { get; set; }
        public LinearUnitFormat LinearUnitFormat { get; set; } = Types.Units.LinearUnitFormat.Decimal;
        public short AngularPrecision { get; set; }
        public short LinearPrecision { get; set; } = 4;
        public string Suffix { get; set; } = "";
        public TextMovement TextMove { get; set; }
        public Entities.Dimensions.TextVerticalAlignment VerticalTextPosition { get; set; } = Entities.Dimensions.TextVerticalAlignment.Centered;
        public Entities.Dimensions.ZeroSuppression ZeroSuppression { get; set; }
    }

    public class BlockRecord : TableEntry
    {
        internal const string ModelSpaceName = "*Model_Space";
        public const string PaperSpaceName = "*Paper_Space";
        public BlockRecord(string name) : base(name)
        {
            BlockEntity = new Block(this);
            BlockEnd = new BlockEnd(this);
            Entities = new CadObjectCollection<Entity>(this);
        }
        public override string ObjectName => "BLOCK_RECORD";
        public Block BlockEntity { get; private set; }
        internal BlockEnd BlockEnd { get; private set; }
        public CadObjectCollection<Entity> Entities { get; private set; }
        public BlockTypeFlags Flags => BlockEntity.Flags;
        public bool IsAnonymous
        {
            get => Flags.HasFlag(BlockTypeFlags.Anonymous);
            set => BlockEntity.Flags = value ? BlockEntity.Flags | BlockTypeFlags.Anonymous : BlockEntity.Flags & ~BlockTypeFlags.Anonymous;
        }
        public bool CanScale { get; set; } = true;
        public bool IsExplodable { get; set; } = true;
        public bool IsUnloaded => false;
        public bool IsDynamic => EvaluationGraph is not null;
        /// <summary>
        /// EvaluationGraph is fixed at null in this stub, so IsDynamic is always false and no block
        /// reads as dynamic; ACadSharp instead takes the evaluation graph from the block record's
        /// extension dictionary.
        /// </summary>
        public EvaluationGraph? EvaluationGraph => null;
        public Layout? Layout { get; internal set; }
        public UnitsType Units { get; set; }
        public SortEntitiesTable? SortEntitiesTable => XDictionary is not null && XDictionary.TryGetEntry("ACAD_SORTENTS", out SortEntitiesTable? table) ? table : null;
        internal override IEnumerable<CadObject> Children() => base.Children().Concat([BlockEntity, BlockEnd]).Concat(Entities);
        public override CadObject Clone()
        {
            var clone = (BlockRecord)base.Clone();
            clone.BlockEntity = (Block)BlockEntity.Clone(); clone.BlockEntity.Owner = clone;
            clone.BlockEnd = new BlockEnd(clone);
            clone.Layout = null;
            return clone;
        }
    }

    public class UCS : TableEntry
    {
        public UCS(string name) : base(name) { }
        public override string ObjectName => "UCS";
        public XYZ Origin { get; set; }
        public XYZ XAxis { get; set; } = XYZ.AxisX;
        public XYZ YAxis { get; set; } = XYZ.AxisY;
    }

    public class VPort : TableEntry
    {
        internal const string DefaultName = "*Active";
        public VPort(string name) : base(name) { }
        public override string ObjectName => "VPORT";
        public XY BottomLeft { get; internal set; } = XY.Zero;
        public XY TopRight { get; internal set; } = new(1, 1);
        public XY Center { get; set; }
        public XYZ Direction { get; set; } = XYZ.AxisZ;
        public XYZ Target { get; set; }
        public double ViewHeight { get; set; } = 10;
        public double AspectRatio { get; set; } = 1;
        public double TwistAngle { get; set; }
        public RenderMode RenderMode { get; set; }
        public VisualStyle? VisualStyle { get; set; }
    }

    [Flags] public enum ViewModeType : short { Off = 0, PerspectiveViewActive = 1, FrontClipping = 2, BackClipping = 4, Follow = 8, FrontClippingZ = 16, FrontClippingActive = 2, BackClippingActive = 4 }

    public class View : TableEntry
    {
        public View(string name) : base(name) { }
        public override string ObjectName => "VIEW";
        public double Height { get; set; } = 1;
        public double Width { get; set; } = 1;
        public XY Center { get; set; }
        public XYZ Direction { get; set; } = XYZ.AxisZ;
        public XYZ Target { get; set; }
        public double LensLength { get; set; } = 50;
        public double FrontClipping { get; set; }
        public double BackClipping { get; set; }
        public double Angle { get; set; }
        public ViewModeType ViewMode { get; set; }
        public XYZ UcsXAxis { get; set; } = XYZ.AxisX;
        public XYZ UcsYAxis { get; set; } = XYZ.AxisY;
    }
}

namespace ACadSharp.Tables.Collections
{
    internal interface ITable
    {
        void Rename(TableEntry entry, string oldName, string newName);
        void AddEntry(TableEntry entry);
        IEnumerable<TableEntry> Entries { get; }
        string TableName { get; }
    }

    /// <summary>A symbol table: entries looked up by name, without regard to case.</summary>
    public abstract class Table<T> : CadObject, IEnumerable<T>, ITable where T : TableEntry
    {
        private readonly Dictionary<string, T> entries = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<T> order = [];
        internal Table(CadDocument document) { Document = document; }
        public override string ObjectName => "TABLE";
        internal abstract string Name { get; }
        string ITable.TableName => Name;
        public int Count => entries.Count;
        public T this[string name] => entries[name];
        public bool Contains(string name) => entries.ContainsKey(name);
        public bool TryGetValue(string name, out T entry) => entries.TryGetValue(name, out entry!);
        public virtual void Add(T entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            if (entries.ContainsKey(entry.Name)) throw new ArgumentException($"{entry.ObjectName} \"{entry.Name}\" is already in the table.");
            entries[entry.Name] = entry;
            order.Add(entry);
            entry.Owner = this;
            Document?.Register(entry);
        }
        public T? Remove(string name)
        {
            if (!entries.Remove(name, out var entry)) return null;
            order.Remove(entry);
            entry.Owner = null;
            Document?.Unregister(entry);
            return entry;
        }
        void ITable.Rename(TableEntry entry, string oldName, string newName)
        {
            if (entries.TryGetValue(oldName, out var e) && ReferenceEquals(e, entry)) { entries.Remove(oldName); entries[newName] = e; }
        }
        void ITable.AddEntry(TableEntry entry) => Add((T)entry);
        IEnumerable<TableEntry> ITable.Entries => order;
        internal override IEnumerable<CadObject> Children() => base.Children().Concat(order);
        public IEnumerator<T> GetEnumerator() => order.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class AppIdsTable : Table<AppId> { internal AppIdsTable(CadDocument d) : base(d) { } internal override string Name => "APPID"; }
    public sealed class LayersTable : Table<Layer> { internal LayersTable(CadDocument d) : base(d) { } internal override string Name => "LAYER"; }
    public sealed class LineTypesTable : Table<LineType> { internal LineTypesTable(CadDocument d) : base(d) { } internal override string Name => "LTYPE"; }
    public sealed class TextStylesTable : Table<TextStyle> { internal TextStylesTable(CadDocument d) : base(d) { } internal override string Name => "STYLE"; }
    public sealed class DimensionStylesTable : Table<DimensionStyle> { internal DimensionStylesTable(CadDocument d) : base(d) { } internal override string Name => "DIMSTYLE"; }
    public sealed class UCSTable : Table<UCS> { internal UCSTable(CadDocument d) : base(d) { } internal override string Name => "UCS"; }
    public sealed class ViewsTable : Table<View> { internal ViewsTable(CadDocument d) : base(d) { } internal override string Name => "VIEW"; }
    public sealed class VPortsTable : Table<VPort>
    {
        internal VPortsTable(CadDocument d) : base(d) { }
        internal override string Name => "VPORT";
    }
    public sealed class BlockRecordsTable : Table<BlockRecord>
    {
        internal BlockRecordsTable(CadDocument d) : base(d) { }
        internal override string Name => "BLOCK_RECORD";
    }
}
