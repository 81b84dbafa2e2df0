// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: the non-graphical objects (dictionaries, layouts, styles, records).
using System.Collections;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects
{
    /// <summary>An object of the OBJECTS section; the name is its key in the owning dictionary.</summary>
    public abstract class NonGraphicalObject : CadObject
    {
        private string name = "";
        protected NonGraphicalObject() { }
        protected NonGraphicalObject(string name) => this.name = name;
        public string Name
        {
            get => name;
            set { (Owner as CadDictionary)?.Rename(this, name, value); name = value; }
        }
        internal void SetNameQuiet(string value) => name = value;
    }

    public enum DictionaryCloningFlags : short { NotApplicable, KeepExisting, UseClone, XrefPrefixName, Name, UnmangleName }

    /// <summary>A dictionary of named objects, in insertion order.</summary>
    public class CadDictionary : NonGraphicalObject, IEnumerable<NonGraphicalObject>
    {
        private readonly OrderedDictionary<string, NonGraphicalObject> entries = new(StringComparer.OrdinalIgnoreCase);
        public CadDictionary() { }
        public CadDictionary(string name) : base(name) { }
        public override string ObjectName => "DICTIONARY";
        public bool HardOwnerFlag { get; set; }
        public DictionaryCloningFlags ClonningFlags { get; set; } = DictionaryCloningFlags.KeepExisting;
        public string[] EntryNames => [.. entries.Keys];
        public NonGraphicalObject this[string key] => entries[key];
        public bool ContainsKey(string key) => entries.ContainsKey(key);
        public void Add(NonGraphicalObject value) => Add(value.Name, value);
        public void Add(string key, NonGraphicalObject value)
        {
            ArgumentNullException.ThrowIfNull(value);
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A dictionary entry needs a name.");
            entries.Add(key, value);
            value.SetNameQuiet(key);
            value.Owner = this;
            Document?.Register(value);
        }
        public bool Remove(string key)
        {
            if (!entries.Remove(key, out var value)) return false;
            value.Owner = null;
            Document?.Unregister(value);
            return true;
        }
        public bool TryGetEntry<T>(string name, out T? value) where T : NonGraphicalObject
        {
            value = entries.TryGetValue(name, out var entry) ? entry as T : null;
            return value is not null;
        }
        internal void Rename(NonGraphicalObject value, string oldName, string newName)
        {
            int index = entries.IndexOf(oldName);
            if (index < 0 || !ReferenceEquals(entries.GetAt(index).Value, value)) return;
            entries.RemoveAt(index);
            entries.Insert(index, newName, value);
        }
        internal override IEnumerable<CadObject> Children() => base.Children().Concat(entries.Values);
        /// <summary>A copy with copies of the entries.</summary>
        public override CadObject Clone()
        {
            var clone = new CadDictionary(Name) { HardOwnerFlag = HardOwnerFlag, ClonningFlags = ClonningFlags };
            foreach (var (key, value) in entries) clone.Add(key, (NonGraphicalObject)value.Clone());
            return clone;
        }
        public IEnumerator<NonGraphicalObject> GetEnumerator() => entries.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A dictionary with a default entry (ACAD_PLOTSTYLENAME): its "Normal" placeholder.</summary>
    internal sealed class CadDictionaryWithDefault : CadDictionary
    {
        public CadDictionaryWithDefault() { }
        public CadDictionaryWithDefault(string name) : base(name) { }
        public override string ObjectName => "ACDBDICTIONARYWDFLT";
        internal NonGraphicalObject? DefaultEntry { get; set; }
    }

    /// <summary>The plot style placeholder that layers point at.</summary>
    internal sealed class PlaceHolder : NonGraphicalObject
    {
        public override string ObjectName => "ACDBPLACEHOLDER";
    }

    public class XRecord : NonGraphicalObject
    {
        public XRecord() { }
        public XRecord(string name) : base(name) { }
        public override string ObjectName => "XRECORD";
        public DictionaryCloningFlags CloningFlags { get; set; } = DictionaryCloningFlags.KeepExisting;
        public List<Entry> Entries { get; } = [];
        public void CreateEntry(int code, object? value) => Entries.Add(new Entry(code, value));
        public class Entry(int code, object? value)
        {
            public int Code { get; } = code;
            public object? Value { get; } = value;
        }
    }

    /// <summary>An entry of an XRecord.</summary>
    public class XRecordEntry(int code, object? value) : XRecord.Entry(code, value);

    public class DictionaryVariable : NonGraphicalObject
    {
        public DictionaryVariable() { }
        public DictionaryVariable(string name, string value) : base(name) => Value = value;
        public override string ObjectName => "DICTIONARYVAR";
        public string Value { get; set; } = "";
        internal int SchemaNumber;
    }

    public class WipeoutVariables : NonGraphicalObject
    {
        public override string ObjectName => "WIPEOUTVARIABLES";
        public bool DisplayImageFrame { get; set; }
    }

    /// <summary>An object of a type not modelled here, written back with its group codes.</summary>
    internal sealed class UnknownObject(string dxfName) : NonGraphicalObject
    {
        public override string ObjectName => dxfName;
    }

    public class VisualStyle : NonGraphicalObject
    {
        public override string ObjectName => "VISUALSTYLE";
    }

    public class Scale : NonGraphicalObject
    {
        public Scale() { }
        internal Scale(string name, double paperUnits, double drawingUnits) : base(name) { PaperUnits = paperUnits; DrawingUnits = drawingUnits; }
        public override string ObjectName => "SCALE";
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
        public bool IsUnitScale { get; set; }
    }

    public enum ColorMethod : byte { UseCurrent = 0, Override = 1 }

    public class Material : NonGraphicalObject
    {
        public Material(string name) : base(name) { }
        public override string ObjectName => "MATERIAL";
        public string Description { get; set; } = "";
        public Color DiffuseColor { get; set; } = new(7);
        public ColorMethod DiffuseColorMethod { get; set; }
        public string DiffuseMapFileName { get; set; } = "";
    }

    public class ImageDefinition : NonGraphicalObject
    {
        public override string ObjectName => "IMAGEDEF";
        public string FileName { get; set; } = "";
        public XY Size { get; set; }
        public XY DefaultSize { get; set; } = new(1, 1);
        public bool IsLoaded { get; set; }
    }

    public abstract class UnderlayDefinition : NonGraphicalObject
    {
        public string File { get; set; } = "";
    }

    public class PdfUnderlayDefinition : UnderlayDefinition
    {
        public override string ObjectName => "PDFDEFINITION";
        public string Page { get; set; } = "1";
    }

    public class Group : NonGraphicalObject
    {
        private readonly List<Entity> entities = [];
        public Group() { }
        public Group(string name) : base(name) { }
        public override string ObjectName => "GROUP";
        public string Description { get; set; } = "";
        public bool Selectable { get; set; } = true;
        public bool IsUnnamed => Name.StartsWith('*');
        public IEnumerable<Entity> Entities => entities;
        public void Add(Entity entity) { entities.Add(entity); entity.AddReactor(this); }
        public void AddRange(IEnumerable<Entity> range) { foreach (var entity in range) Add(entity); }
        public bool Remove(Entity entity) { entity.RemoveReactor(this); return entities.Remove(entity); }
        public void Clear() { foreach (var entity in entities.ToArray()) Remove(entity); }
    }

    public class SortEntitiesTable : NonGraphicalObject, IEnumerable<SortEntitiesTable.Sorter>
    {
        private readonly List<Sorter> sorters = [];
        public override string ObjectName => "SORTENTSTABLE";
        internal BlockRecord? BlockOwner;
        public void Add(Entity entity, ulong sortHandle) => sorters.Add(new Sorter(entity, sortHandle));
        public void Remove(Entity entity) => sorters.RemoveAll(s => s.Entity == entity);
        public IEnumerator<Sorter> GetEnumerator() => sorters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public class Sorter(Entity entity, ulong sortHandle)
        {
            public Entity Entity { get; } = entity;
            public ulong SortHandle { get; } = sortHandle;
        }
    }

    public enum MLineStyleFlags : short
    {
        None = 0, FillOn = 1, DisplayJoints = 2, StartSquareCap = 16, StartInnerArcsCap = 32, StartRoundCap = 64,
        EndSquareCap = 256, EndInnerArcsCap = 512, EndRoundCap = 1024,
    }

    public class MLineStyle : NonGraphicalObject
    {
        public const string DefaultName = "Standard";
        public static MLineStyle Default
        {
            get
            {
                var style = new MLineStyle(DefaultName);
                style.AddElement(new Element { Offset = 0.5 });
                style.AddElement(new Element { Offset = -0.5 });
                return style;
            }
        }
        public MLineStyle(string name) : base(name) { }
        public override string ObjectName => "MLINESTYLE";
        public string Description { get; set; } = "";
        public MLineStyleFlags Flags { get; set; }
        public Color FillColor { get; set; } = Color.ByLayer;
        public double StartAngle { get; set; } = Math.PI / 2;
        public double EndAngle { get; set; } = Math.PI / 2;
        private readonly List<Element> elements = [];
        public IEnumerable<Element> Elements => elements;
        public void AddElement(Element element) => elements.Add(element);
        public class Element
        {
            public double Offset { get; set; }
            public Color Color { get; set; } = Color.ByLayer;
            public LineType? LineType { get; set; }
        }
    }

    public enum LeaderContentType : short { None = 0, Block = 1, MText = 2, Tolerance = 3 }

    public class MultiLeaderStyle : NonGraphicalObject
    {
        public const string DefaultName = "Standard";
        public static MultiLeaderStyle Default => new(DefaultName);
        public MultiLeaderStyle(string name) : base(name) { }
        public override string ObjectName => "MLEADERSTYLE";
        public BlockRecord? Arrowhead { get; set; }
        public BlockRecord? BlockContent { get; set; }
        public bool EnableDogleg { get; set; } = true;
        public bool EnableLanding { get; set; } = true;
        public bool IsAnnotative { get; set; }
        public double ArrowheadSize { get; set; } = 0.18;
        public double LandingDistance { get; set; } = 0.36;
        public double LandingGap { get; set; } = 0.09;
        public double ScaleFactor { get; set; } = 1;
        public double TextHeight { get; set; } = 0.18;
        public int MaxLeaderSegmentsPoints { get; set; } = 2;
        public LeaderContentType ContentType { get; set; } = LeaderContentType.MText;
        public MultiLeaderPathType PathType { get; set; } = MultiLeaderPathType.StraightLineSegments;
        public TextAttachmentType TextLeftAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;
        public TextAttachmentType TextRightAttachment { get; set; } = TextAttachmentType.MiddleOfTopLine;
        public TextStyle? TextStyle { get; set; }
    }

    public class TableStyle : NonGraphicalObject
    {
        public override string ObjectName => "TABLESTYLE";
        public string Description { get; set; } = "";
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public CellStyle TableCellStyle { get; } = new();
        public CellStyle TitleCellStyle { get; } = new();
        public CellStyle HeaderCellStyle { get; } = new();
        public CellStyle DataCellStyle { get; } = new();
        public List<CellStyle> CellStyles { get; } = [];
        public enum CellAlignmentType { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
        public class ContentFormat
        {
            // unset (0) until a style or the file gives them
            public double Scale { get; set; }
            public double TextHeight { get; set; }
            public int Alignment { get; set; }
            public int ValueDataType { get; set; }
            public TextStyle? TextStyle { get; set; }
        }
        public class CellStyle : ContentFormat
        {
            public double HorizontalMargin { get; set; } = 0.06;
            public double VerticalMargin { get; set; } = 0.06;
            public CellAlignmentType CellAlignment { get; set; }
        }
    }

    [Flags]
    public enum PlotFlags : short
    {
        None = 0, PlotViewportBorders = 1, ShowPlotStyles = 2, PlotCentered = 4, PlotHidden = 8, UseStandardScale = 16, PlotPlotStyles = 32,
        ScaleLineweights = 64, PrintLineweights = 128, DrawViewportsFirst = 512, ModelType = 1024, UpdatePaper = 2048,
        ZoomToPaperOnUpdate = 4096, Initializing = 8192, PrevPlotInit = 16384,
    }
    public enum PlotPaperUnits : short { Inches, Millimeters, Pixels }
    public enum PlotRotation : short { NoRotation, Degrees90, Degrees180, Degrees270 }
    public enum PlotType : short { LastScreenDisplay, DrawingExtents, DrawingLimits, View, Window, Layout, Display = 0, Extents = 1 }
    public enum ScaledType : short { ScaleToFit = 0, CustomScale = 1, OneToOne = 16 }

    public class PaperMargin(double left, double bottom, double right, double top)
    {
        public double Left { get; } = left;
        public double Bottom { get; } = bottom;
        public double Right { get; } = right;
        public double Top { get; } = top;
    }

    public class PlotSettings : NonGraphicalObject
    {
        public PlotSettings() { }
        public PlotSettings(string name) : base(name) { }
        public override string ObjectName => "PLOTSETTINGS";
        public string PageName { get; set; } = "";
        public string SystemPrinterName { get; set; } = "none_device";
        public string PaperSize { get; set; } = "ISO_A4_(210.00_x_297.00_MM)";
        public string StyleSheet { get; set; } = "";
        public PaperMargin UnprintableMargin { get; set; } = new(0, 0, 0, 0);
        public double PaperWidth { get; set; } = 210;
        public double PaperHeight { get; set; } = 297;
        public double PlotOriginX { get; set; }
        public double PlotOriginY { get; set; }
        public double WindowLowerLeftX { get; set; }
        public double WindowLowerLeftY { get; set; }
        public double WindowUpperLeftX { get; set; }
        public double WindowUpperLeftY { get; set; }
        public double NumeratorScale { get; set; } = 1;
        public double DenominatorScale { get; set; } = 1;
        public double PrintScale => DenominatorScale == 0 ? 1 : NumeratorScale / DenominatorScale;
        public double StandardScale { get; set; } = 1;
        public PlotFlags Flags { get; set; } = PlotFlags.DrawViewportsFirst | PlotFlags.PrintLineweights | PlotFlags.PlotPlotStyles | PlotFlags.UseStandardScale;
        public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.Millimeters;
        public PlotRotation PaperRotation { get; set; }
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public ScaledType ScaledFit { get; set; } = ScaledType.OneToOne;
        internal short StandardScaleType;
    }

    /// <summary>A layout: plot settings plus the block that holds its entities.</summary>
    public class Layout : PlotSettings
    {
        internal const string ModelLayoutName = "Model";
        internal string? blockName;
        internal Layout() { }
        internal Layout(string name) : base(name) { }
        public Layout(string name, string blockName) : base(name) { this.blockName = blockName; AssociatedBlock = new BlockRecord(blockName) { Layout = this }; }
        public override string ObjectName => "LAYOUT";
        public BlockRecord? AssociatedBlock { get; internal set; }
        public bool IsPaperSpace => !string.Equals(Name, ModelLayoutName, StringComparison.OrdinalIgnoreCase);
        public int TabOrder { get; set; }
        public XY MinLimits { get; set; } = XY.Zero;
        public XY MaxLimits { get; set; } = new(12, 9);
        internal XYZ InsertionBasePoint, MinExtents = new(1e20, 1e20, 1e20), MaxExtents = new(-1e20, -1e20, -1e20), Origin, XAxis = XYZ.AxisX, YAxis = XYZ.AxisY;
        internal double Elevation;
        internal short LayoutFlags = 1;

        /// <summary>The viewport of the sheet itself (id 1), the first viewport of the paper-space block.</summary>
        public Viewport? PaperViewport => AssociatedBlock?.Entities.OfType<Viewport>().FirstOrDefault(v => v.RepresentsPaper);

        public void AddViewport(Viewport viewport)
        {
            if (AssociatedBlock is null) throw new InvalidOperationException("The layout has no block.");
            if (PaperViewport is null) UpdatePaperViewport();
            AssociatedBlock.Entities.Add(viewport);
            viewport.Id = (short)(AssociatedBlock.Entities.OfType<Viewport>().Count());
        }

        /// <summary>Creates or refits the sheet viewport to the paper size and limits.</summary>
        public void UpdatePaperViewport()
        {
            if (AssociatedBlock is null || !IsPaperSpace) return;
            var paper = PaperViewport;
            if (paper is null)
            {
                paper = new Viewport { Id = 1 };
                AssociatedBlock.Entities.Add(paper);
            }
            bool mm = PaperUnits == PlotPaperUnits.Millimeters;
            double w = PaperRotation is PlotRotation.Degrees90 or PlotRotation.Degrees270 ? PaperHeight : PaperWidth;
            double h = PaperRotation is PlotRotation.Degrees90 or PlotRotation.Degrees270 ? PaperWidth : PaperHeight;
            if (!mm) { w /= 25.4; h /= 25.4; }
            paper.Width = w; paper.Height = h; paper.ViewHeight = h;
            paper.Center = new XYZ(w / 2 - PlotOriginX, h / 2 - PlotOriginY, 0);
            paper.ViewCenter = new XY(paper.Center.X, paper.Center.Y);
        }
    }

    public class AnnotScaleObjectContextData : NonGraphicalObject
    {
        public override string ObjectName => "ACDB_ANNOTSCALEOBJECTCONTEXTDATA_CLASS";
        public Scale? Scale { get; set; }
    }

    /// <summary>The geometry of a multileader: its content and leader roots.</summary>
    public class MultiLeaderObjectContextData : AnnotScaleObjectContextData
    {
        public override string ObjectName => "CONTEXT_DATA";
        public BlockContentConnectionType BlockContentConnection { get; set; }
        public bool HasTextContents { get; set; }
        public Color BlockContentColor { get; set; } = Color.ByBlock;
        public Color TextColor { get; set; } = Color.ByBlock;
        public double ArrowheadSize { get; set; } = 0.18;
        public double LandingGap { get; set; } = 0.09;
        public double LineSpacingFactor { get; set; } = 1;
        public double ScaleFactor { get; set; } = 1;
        public double TextHeight { get; set; } = 0.18;
        public double TextRotation { get; set; }
        public double TextWidth, TextHeightBox, ColumnWidth, ColumnGutter;
        public FlowDirectionType FlowDirection { get; set; } = FlowDirectionType.Horizontal;
        public IList<LeaderRoot> LeaderRoots { get; } = new List<LeaderRoot>();
        public LineSpacingStyle LineSpacing { get; set; } = LineSpacingStyle.AtLeast;
        public string TextLabel { get; set; } = "";
        public TextAlignmentType TextAlignment { get; set; }
        public TextAttachmentPointType TextAttachmentPoint { get; set; } = TextAttachmentPointType.Left;
        public TextAttachmentType TextBottomAttachment { get; set; }
        public TextAttachmentType TextLeftAttachment { get; set; }
        public TextAttachmentType TextRightAttachment { get; set; }
        public TextAttachmentType TextTopAttachment { get; set; }
        public TextStyle? TextStyle { get; set; }
        public XYZ BaseDirection { get; set; } = XYZ.AxisX;
        public XYZ BasePoint { get; set; }
        public XYZ BaseVertical { get; set; } = XYZ.AxisY;
        public XYZ ContentBasePoint { get; set; }
        public XYZ Direction { get; set; } = XYZ.AxisX;
        public XYZ TextLocation { get; set; }
        public XYZ TextNormal { get; set; } = XYZ.AxisZ;

        public class LeaderRoot
        {
            public bool ContentValid { get; set; } = true;
            public bool Unknown { get; set; } = true;
            public double LandingDistance { get; set; }
            public IList<LeaderLine> Lines { get; } = new List<LeaderLine>();
            public int LeaderIndex { get; set; }
            public TextAttachmentDirectionType TextAttachmentDirection { get; set; }
            public XYZ ConnectionPoint { get; set; }
            public XYZ Direction { get; set; } = XYZ.AxisX;
        }
        public class LeaderLine
        {
            public Color LineColor { get; set; } = Color.ByBlock;
            public IList<XYZ> Points { get; } = new List<XYZ>();
            public int Index { get; set; }
            public LineWeightType LineWeight { get; set; } = LineWeightType.ByBlock;
            public MultiLeaderPathType PathType { get; set; } = MultiLeaderPathType.StraightLineSegments;
        }
    }
}

namespace ACadSharp.Objects.Collections
{
    /// <summary>The objects of one named dictionary of the root dictionary, looked up by name.</summary>
    public class ObjectDictionaryCollection<T> : IEnumerable<T> where T : NonGraphicalObject
    {
        protected readonly CadDocument document;
        internal readonly string key;
        internal ObjectDictionaryCollection(CadDocument document, string key) { this.document = document; this.key = key; }
        internal CadDictionary Dictionary
        {
            get
            {
                if (!document.RootDictionary.TryGetEntry(key, out CadDictionary? dictionary))
                    document.RootDictionary.Add(key, dictionary = new CadDictionary(key));
                return dictionary!;
            }
        }
        public T this[string key] => (T)Dictionary[key];
        public int Count => Dictionary.OfType<T>().Count();
        public bool ContainsKey(string key) => Dictionary.ContainsKey(key);
        public bool TryGet(string key, out T? value) => Dictionary.TryGetEntry(key, out value);
        public virtual void Add(T value) => Dictionary.Add(value);
        public bool Remove(string key) => Dictionary.Remove(key);
        public IEnumerator<T> GetEnumerator() => Dictionary.OfType<T>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayoutCollection : ObjectDictionaryCollection<Layout>
    {
        internal LayoutCollection(CadDocument document) : base(document, "ACAD_LAYOUT") { }
        public Layout GetEntry(string name) => this[name];
        /// <summary>Adds the layout and its block; a layout without a block gets a new paper-space block.</summary>
        public override void Add(Layout layout)
        {
            if (layout.AssociatedBlock is null)
            {
                string name = BlockRecord.PaperSpaceName;
                for (int i = 0; document.BlockRecords.Contains(name); i++) name = BlockRecord.PaperSpaceName + i;
                layout.AssociatedBlock = new BlockRecord(name) { Layout = layout };
            }
            var block = layout.AssociatedBlock;
            if (!document.BlockRecords.Contains(block.Name)) document.BlockRecords.Add(block);
            else if (!ReferenceEquals(document.BlockRecords[block.Name], block))
                throw new ArgumentException($"The block {block.Name} of layout {layout.Name} is already in the document.");
            block.Layout = layout;
            if (layout.TabOrder == 0 && layout.IsPaperSpace) layout.TabOrder = this.Count(l => l.IsPaperSpace) + 1;
            base.Add(layout);
        }
    }

    public sealed class GroupCollection : ObjectDictionaryCollection<Group>
    {
        internal GroupCollection(CadDocument document) : base(document, "ACAD_GROUP") { }
        public Group CreateGroup(IEnumerable<Entity> entities)
        {
            int n = 1;
            while (ContainsKey("*A" + n)) n++;
            return CreateGroup("*A" + n, entities);
        }
        public Group CreateGroup(string name, IEnumerable<Entity> entities)
        {
            var group = new Group(name);
            Add(group);
            group.AddRange(entities);
            return group;
        }
    }

    public sealed class DictionaryVariableCollection : ObjectDictionaryCollection<DictionaryVariable>
    {
        internal DictionaryVariableCollection(CadDocument document) : base(document, "AcDbVariableDictionary") { }
        public void AddOrUpdateVariable(string name, string value)
        {
            if (TryGet(name, out var variable)) variable!.Value = value;
            else Add(new DictionaryVariable(name, value));
        }
    }

    public sealed class ScaleCollection(CadDocument d) : ObjectDictionaryCollection<Scale>(d, "ACAD_SCALELIST");
    public sealed class MaterialCollection(CadDocument d) : ObjectDictionaryCollection<Material>(d, "ACAD_MATERIAL");
    public sealed class MLineStyleCollection(CadDocument d) : ObjectDictionaryCollection<MLineStyle>(d, "ACAD_MLINESTYLE");
    public sealed class MLeaderStyleCollection(CadDocument d) : ObjectDictionaryCollection<MultiLeaderStyle>(d, "ACAD_MLEADERSTYLE");
    public sealed class ImageDefinitionCollection(CadDocument d) : ObjectDictionaryCollection<ImageDefinition>(d, "ACAD_IMAGE_DICT");
    public sealed class PdfDefinitionCollection(CadDocument d) : ObjectDictionaryCollection<PdfUnderlayDefinition>(d, "ACAD_PDFDEFINITIONS");
    public sealed class TableStyleCollection(CadDocument d) : ObjectDictionaryCollection<TableStyle>(d, "ACAD_TABLESTYLE");
}

namespace ACadSharp.Objects.Evaluations
{
    // Dynamic-block data: read only from DWG, which this build does not read, so these stay empty.
    public class EvaluationExpression : NonGraphicalObject
    {
        public override string ObjectName => "ACDBEVALUATIONEXPRESSION";
        public int Id { get; set; }
    }
    public class BlockElement : EvaluationExpression { public string ElementName { get; set; } = ""; }
    public class BlockParameter : BlockElement { }
    public class Block1PtParameter : BlockParameter { public XYZ Location { get; set; } }
    public class Block2PtParameter : BlockParameter { public XYZ FirstPoint { get; set; } public XYZ SecondPoint { get; set; } }
    public class BlockBasePointParameter : Block1PtParameter { }
    public class BlockPointParameter : Block1PtParameter { public string Label { get; set; } = ""; }
    public class BlockLookupParameter : Block1PtParameter { }
    public class BlockVisibilityParameter : Block1PtParameter
    {
        public string Label { get; set; } = "";
        public string Description { get; set; } = "";
        public List<Entity> Entities { get; } = [];
        public IReadOnlyDictionary<string, State> States { get; } = new Dictionary<string, State>();
        public class State
        {
            public string Name { get; set; } = "";
            public List<Entity> Entities { get; } = [];
            public List<EvaluationExpression> Expressions { get; } = [];
        }
    }
    public class BlockAlignmentParameter : Block2PtParameter { }
    public class BlockFlipParameter : Block2PtParameter { public string Label { get; set; } = ""; }
    public class BlockXYParameter : Block2PtParameter { public string LabelX { get; set; } = ""; }
    public class BlockLinearParameter : Block2PtParameter
    {
        public string Label { get; set; } = "";
        public double LabelOffset { get; set; }
        public ParameterValueSet ValueSet { get; } = new();
    }
    public class BlockPolarParameter : Block2PtParameter
    {
        public string Label { get; set; } = "";
        public ParameterValueSet DistanceValueSet { get; } = new();
    }
    public class BlockRotationParameter : Block2PtParameter
    {
        public string Label { get; set; } = "";
        public ParameterValueSet ValueSet { get; } = new();
    }
    public enum ParameterValueSetType { None, Increment, AllowedValues }
    public class ParameterValueSet
    {
        public ParameterValueSetType Type { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Increment { get; set; }
        public List<double> AllowedValues { get; } = [];
    }
    public class BlockAction : BlockElement
    {
        public List<Entity> Entities { get; } = [];
        public XYZ LabelPosition { get; set; }
    }
    public class StretchActionBase : BlockAction { public List<XY> Boundary { get; } = []; }
    public class BlockStretchAction : StretchActionBase { }
    public class BlockPolarStretchAction : StretchActionBase { }
    public class BlockMoveAction : BlockAction { }
    public class BlockScaleAction : BlockAction { }
    public class BlockRotationAction : BlockAction { }
    public class BlockFlipAction : BlockAction { }
    public class BlockArrayAction : BlockAction { public double ColumnOffset { get; set; } public double RowOffset { get; set; } }
    public class BlockLookupAction : BlockAction
    {
        public List<ColumnData> Columns { get; } = [];
        public class ColumnData
        {
            public int NodeId { get; set; }
            public string ConnectionName { get; set; } = "";
            public bool IsLookupProperty { get; set; }
            public bool IsReadOnly { get; set; }
            public List<string> Rows { get; } = [];
        }
    }
    public class EvaluationGraph : NonGraphicalObject
    {
        public override string ObjectName => "ACAD_EVALUATION_GRAPH";
        private readonly List<Node> nodes = [];
        public IEnumerable<Node> Nodes => nodes;
        public IList<Edge> Edges { get; } = new List<Edge>();
        public class Node { public int Index { get; set; } public EvaluationExpression? Expression { get; set; } }
        public class Edge
        {
            public int FromNodeIndex { get; set; }
            public int ToNodeIndex { get; set; }
            public int Dependency { get; set; }
            public Node Target { get; set; } = new();
        }
    }
}
