// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: the drawing, its tables, named dictionaries and handle lookup.
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;

namespace ACadSharp;

/// <summary>A drawing. A new one has the standard entries: layer 0, the Standard styles, the
/// ByLayer/ByBlock/Continuous line types, model and paper space with their layouts.</summary>
public class CadDocument : IHandledCadObject
{
    private readonly Dictionary<ulong, CadObject> objects = [];
    private ulong nextHandle = 1;

    public ulong Handle => 0;
    public CadHeader Header { get; internal set; }
    public CadSummaryInfo? SummaryInfo { get; set; } = new();
    public DxfClassCollection Classes { get; internal set; } = new();
    public CadDictionary RootDictionary { get; private set; }
    public AppIdsTable AppIds { get; }
    public BlockRecordsTable BlockRecords { get; }
    public DimensionStylesTable DimensionStyles { get; }
    public LayersTable Layers { get; }
    public LineTypesTable LineTypes { get; }
    public TextStylesTable TextStyles { get; }
    public UCSTable UCSs { get; }
    public ViewsTable Views { get; }
    public VPortsTable VPorts { get; }
    public LayoutCollection Layouts { get; }
    public GroupCollection Groups { get; }
    public ScaleCollection Scales { get; }
    public MaterialCollection Materials { get; }
    public MLineStyleCollection MLineStyles { get; }
    public MLeaderStyleCollection MLeaderStyles { get; }
    public ImageDefinitionCollection ImageDefinitions { get; }
    public PdfDefinitionCollection PdfDefinitions { get; }
    public TableStyleCollection TableStyles { get; }
    public DictionaryVariableCollection DictionaryVariables { get; }
    public IEnumerable<CadAssociativeArray98> AssociativeArrays98 => [];
    public BlockRecord ModelSpace => BlockRecords[BlockRecord.ModelSpaceName];
    internal BlockRecord PaperSpace => BlockRecords[BlockRecord.PaperSpaceName];
    /// <summary>The entities of model space.</summary>
    public CadObjectCollection<Entity> Entities => ModelSpace.Entities;

    public CadDocument(ACadVersion version) : this(true) => Header.Version = version;
    internal CadDocument() : this(true) { }

    /// <summary>Handles given while a file is read, replaced by free ones afterwards (the file's own handles are kept).</summary>
    internal const ulong TemporaryHandles = 0x7FFF_0000_0000;

    internal CadDocument(bool createDefaults)
    {
        if (!createDefaults) nextHandle = TemporaryHandles;
        Header = new CadHeader { Document = this };
        RootDictionary = new CadDictionary { Owner = this };
        Register(RootDictionary);
        AppIds = new(this); BlockRecords = new(this); DimensionStyles = new(this); Layers = new(this); LineTypes = new(this);
        TextStyles = new(this); UCSs = new(this); Views = new(this); VPorts = new(this);
        foreach (CadObject table in new CadObject[] { BlockRecords, Layers, DimensionStyles, LineTypes, TextStyles, UCSs, Views, VPorts, AppIds }) Register(table);
        Layouts = new(this); Groups = new(this); Scales = new(this); Materials = new(this); MLineStyles = new(this);
        MLeaderStyles = new(this); ImageDefinitions = new(this); PdfDefinitions = new(this); TableStyles = new(this); DictionaryVariables = new(this);
        if (createDefaults) CreateDefaults();
    }

    /// <summary>Adds the standard entries that are missing (also run after reading a file).</summary>
    internal void CreateDefaults()
    {
        foreach (var lineType in new[] { LineType.ByBlock, LineType.ByLayer, LineType.Continuous })
            if (!LineTypes.Contains(lineType.Name)) LineTypes.Add(lineType);
        if (!Layers.Contains(Layer.DefaultName)) Layers.Add(Layer.Default);
        if (!TextStyles.Contains(TextStyle.DefaultName)) TextStyles.Add(TextStyle.Default);
        if (!DimensionStyles.Contains(DimensionStyle.DefaultName)) DimensionStyles.Add(DimensionStyle.Default);
        if (!AppIds.Contains(AppId.DefaultName)) AppIds.Add(AppId.Default);
        if (!VPorts.Contains(VPort.DefaultName)) VPorts.Add(new VPort(VPort.DefaultName));
        if (!RootDictionary.ContainsKey("ACAD_PLOTSTYLENAME"))
        {
            var styles = new CadDictionaryWithDefault("ACAD_PLOTSTYLENAME");
            RootDictionary.Add(styles.Name, styles);
            var normal = new PlaceHolder();
            styles.Add("Normal", normal);
            styles.DefaultEntry = normal;
        }
        foreach (var key in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_MLINESTYLE", "ACAD_MLEADERSTYLE", "ACAD_PLOTSETTINGS", "ACAD_SCALELIST", "ACAD_TABLESTYLE", "ACAD_MATERIAL" })
            if (!RootDictionary.ContainsKey(key)) RootDictionary.Add(key, new CadDictionary(key));
        if (!MLineStyles.ContainsKey(MLineStyle.DefaultName)) MLineStyles.Add(MLineStyle.Default);
        if (!MLeaderStyles.ContainsKey(MultiLeaderStyle.DefaultName)) MLeaderStyles.Add(MultiLeaderStyle.Default);
        if (!TableStyles.ContainsKey("Standard")) TableStyles.Add(new TableStyle { Name = "Standard" });
        if (!Scales.ContainsKey("A0")) Scales.Add(new Scale("A0", 1, 1) { IsUnitScale = true });
        foreach (var name in new[] { "ByBlock", "ByLayer", "Global" })
            if (!Materials.ContainsKey(name)) Materials.Add(new Material(name));
        if (!BlockRecords.Contains(BlockRecord.ModelSpaceName))
        {
            if (Layouts.ContainsKey(Layout.ModelLayoutName)) Layouts.Remove(Layout.ModelLayoutName);
            Layouts.Add(new Layout(Layout.ModelLayoutName, BlockRecord.ModelSpaceName) { Flags = PlotFlags.ModelType | PlotFlags.DrawViewportsFirst | PlotFlags.PrintLineweights });
        }
        else if (!Layouts.ContainsKey(Layout.ModelLayoutName))
            Layouts.Add(new Layout(Layout.ModelLayoutName) { AssociatedBlock = ModelSpace, Flags = PlotFlags.ModelType });
        if (!BlockRecords.Contains(BlockRecord.PaperSpaceName) || !Layouts.Any(l => ReferenceEquals(l.AssociatedBlock, PaperSpace)))
        {
            string name = "Layout1";
            for (int n = 2; Layouts.ContainsKey(name); n++) name = "Layout" + n;
            Layouts.Add(BlockRecords.Contains(BlockRecord.PaperSpaceName)
                ? new Layout(name) { AssociatedBlock = PaperSpace, TabOrder = 1 }
                : new Layout(name, BlockRecord.PaperSpaceName) { TabOrder = 1 });
        }
        foreach (var block in BlockRecords)
            if (block.Layout is null && Layouts.FirstOrDefault(l => ReferenceEquals(l.AssociatedBlock, block)) is { } layout) block.Layout = layout;
    }

    public T? GetCadObject<T>(ulong handle) where T : CadObject => objects.TryGetValue(handle, out var value) ? value as T : null;
    internal CadObject? GetCadObject(ulong handle) => GetCadObject<CadObject>(handle);
    public bool TryGetCadObject<T>(ulong handle, out T? value) where T : CadObject
    {
        value = GetCadObject<T>(handle);
        return value is not null;
    }

    /// <summary>Gives the object (and what it owns) a handle in this document and binds its references to
    /// this document's table entries, by name.</summary>
    internal void Register(CadObject item)
    {
        // Moving an object registered in another document unregisters it there first; ACadSharp
        // instead throws when the object already belongs to a document.
        if (item.Document != this)
        {
            if (item.Document is not null) item.Document.Unregister(item);
            item.Document = this;
        }
        if (item.Handle == 0 || (objects.TryGetValue(item.Handle, out var other) && !ReferenceEquals(other, item))) item.Handle = nextHandle;
        objects[item.Handle] = item;
        if (item.Handle >= nextHandle) nextHandle = item.Handle + 1;
        foreach (var (app, _) in item.ExtendedData.Entries.ToList()) BindAppId(item.ExtendedData, app);
        item.Bind(this);
        foreach (var child in item.Children().ToList())
        {
            child.Owner ??= item;
            Register(child);
        }
    }

    internal void Unregister(CadObject item)
    {
        if (objects.TryGetValue(item.Handle, out var known) && ReferenceEquals(known, item)) objects.Remove(item.Handle);
        item.Document = null;
        foreach (var child in item.Children().ToList()) if (child.Document == this) Unregister(child);
    }

    internal ulong NextHandle => nextHandle;
    /// <summary>The "Normal" plot style placeholder layers refer to.</summary>
    internal ulong NormalPlotStyle => RootDictionary.TryGetEntry("ACAD_PLOTSTYLENAME", out CadDictionary? styles) && styles!.TryGetEntry("Normal", out NonGraphicalObject? normal) ? normal!.Handle : 0;

    /// <summary>Gives an object read from a file the file's handle.</summary>
    internal void SetHandle(CadObject item, ulong handle)
    {
        if (handle == 0 || item.Handle == handle || objects.ContainsKey(handle)) return;
        if (objects.TryGetValue(item.Handle, out var known) && ReferenceEquals(known, item)) objects.Remove(item.Handle);
        item.Handle = handle;
        if (item.Document == this) objects[handle] = item;
    }

    /// <summary>After reading: the objects that still have temporary handles get free ones above the file's.</summary>
    internal void EndRead()
    {
        nextHandle = objects.Keys.Where(h => h < TemporaryHandles).DefaultIfEmpty(0UL).Max() + 1;
        foreach (var item in objects.Values.Where(o => o.Handle >= TemporaryHandles).OrderBy(o => o.Handle).ToList())
        {
            objects.Remove(item.Handle);
            item.Handle = nextHandle++;
            objects[item.Handle] = item;
        }
    }
    internal void ReserveHandle(ulong handle) { if (handle >= nextHandle) nextHandle = handle + 1; }
    internal IEnumerable<CadObject> AllObjects => objects.Values;

    internal void BindAppId(ExtendedDataDictionary data, AppId app)
    {
        if (app.Document == this) return;
        if (AppIds.TryGetValue(app.Name, out var existing)) data.Replace(app, existing);
        else if (app.Document is null) AppIds.Add(app);
        else { var copy = new AppId(app.Name); AppIds.Add(copy); data.Replace(app, copy); }
    }

    /// <summary>This document's entry of the same name: the entry itself once added, a copy if it belongs elsewhere.</summary>
    internal T Import<T>(Table<T> table, T entry) where T : TableEntry
    {
        if (entry.Document == this) return entry;
        if (table.TryGetValue(entry.Name, out var existing)) return existing;
        if (entry.Document is not null) entry = (T)entry.Clone();
        table.Add(entry);
        return entry;
    }
}
