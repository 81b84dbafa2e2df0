/*
 * Holds the in-memory model of a CAD drawing. CadDocument is the root and keeps lists of entities,
 * layers, layouts, blocks and style tables, plus a variable map keyed without regard to case. Most
 * child types offer a Clone that copies their lists, so edits to a copy leave the source lists
 * alone. System.Text.Json attributes decide what gets stored: derived values and runtime-only
 * state are skipped, and many optional members are written only when non-null or non-default.
 * CadLayer raises change notifications for its visibility, freeze and lock flags, and its
 * IsDisplayed and IsEditable are derived from those flags.
 */
namespace MitaNia.Core;

public sealed class CadDocument
{
    public string Name { get; set; }
    public List<CadEntity> Entities { get; set; } = [];
    public List<CadLayer> Layers { get; set; } = [];
    /// <summary>
    /// Defaults to "0", the same name a new CadLayer gets; nothing here checks that a layer with
    /// this name exists in Layers.
    /// </summary>
    public string CurrentLayer { get; set; } = "0";
    public string Units { get; set; }
    public List<CadLayout> Layouts { get; set; } = [];
    public List<CadNamedPageSetup> NamedPageSetups { get; set; } = [];
    public CadPlotSettings ModelPlotSettings { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid? ActiveLayoutId { get; set; }
    public List<CadLayerIsolation> LayerIsolation { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public object NativeSource { get; set; }
    /// <summary>
    /// Keys compare case-insensitively, so "UNITS" and "units" address the same entry.
    /// </summary>
    public Dictionary<string, string> Variables {get;set;} = new(StringComparer.OrdinalIgnoreCase);
    public List<CadGroup> Groups {get;set;} = [];
    /// <summary>The viewports of the active layout; empty (and not stored) in model space.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public List<CadPaperViewport> PaperViewports => Layouts?.FirstOrDefault(layout => layout.Id == ActiveLayoutId)?.Viewports ?? [];
    public List<CadNamedView> Views {get;set;} = [];
    public List<CadLineType> LineTypes {get;set;} = [];
    public List<CadTextStyle> TextStyles {get;set;} = [];
    public List<CadLayerState> LayerStates {get;set;} = [];
    public List<CadLayerFilter56> LayerFilters {get;set;} = [];
    public List<CadMLineStyle> MLineStyles {get;set;} = [];
    public List<CadBlock> Blocks {get;set;} = [];
    public List<CadDimStyle> DimStyles {get;set;} = [];
    public List<CadMLeaderStyle> MLeaderStyles {get;set;} = [];
    public List<CadTableStyle> TableStyles {get;set;} = [];
    public List<CadAnnotationScale> Scales {get;set;} = [];
    public List<CadDictionary56> Dictionaries {get;set;} = [];
    /// <summary>
    /// MemberwiseClone copies references only, so the copy shares every list and dictionary with
    /// the original: adding an entity through either one shows in both. Only assigning a new list
    /// to a property makes the two differ.
    /// </summary>
    internal CadDocument ShallowCopy133()=>(CadDocument)MemberwiseClone();
    /// <summary>
    /// Linear scan that returns the first entity with a matching Id, or null when none matches; if
    /// Ids repeat, the earliest one wins.
    /// </summary>
    public CadEntity? FindEntity(Guid id)=>Entities.FirstOrDefault(e=>e.Id==id);
}

public sealed class CadDictionary56
{
    public string Name {get;set;} = "";
    public List<CadXRecord56> Records {get;set;}=new();
    /// <summary>
    /// Each record is cloned through CadXRecord56.Clone, so the copy shares neither the record list
    /// nor the records' Codes and Values lists.
    /// </summary>
    public CadDictionary56 Clone()=>new(){Name=Name,Records=Records.Select(r=>r.Clone()).ToList()};
}

public sealed class CadXRecord56
{
    public string Name {get;set;}="";
    public List<int> Codes {get;set;}=new();
    public List<string> Values {get;set;}=new();
    public CadXRecord56 Clone()=>new(){Name=Name,Codes=Codes.ToList(),Values=Values.ToList()};
}

public sealed class CadDimStyle{
    public string Name{get;set;}="ISO-25";
    public Dictionary<string,string> Values{get;set;}=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The comparer is passed again on purpose: new Dictionary(Values) alone would produce a
    /// case-sensitive copy, and lookups such as "dimscale" would stop matching "DIMSCALE".
    /// </summary>
    public CadDimStyle Clone()=>new(){Name=Name,Values=new(Values,StringComparer.OrdinalIgnoreCase)};
}
public sealed class CadMLeaderStyle{
    public string Name{get;set;}="Standard";
    public double ArrowSize{get;set;}=4;
    public int LeaderType{get;set;}
    public int Content{get;set;}
    public string Arrow{get;set;}="";
    public double TextHeight{get;set;}=4;
    public string TextStyle{get;set;}="Standard";
    public bool Landing{get;set;}=true;
    public double LandingLength{get;set;}=8;
    public double LandingGap{get;set;}=2;
    public int MaxPoints{get;set;}=2;
    public string Block{get;set;}="";
    public double Scale{get;set;}=1;
    public int LeftAttachment{get;set;}=1;
    public int RightAttachment{get;set;}=1;
    public bool Annotative{get;set;}
    /// <summary>
    /// MemberwiseClone gives an independent copy here because every member is a string, number or
    /// bool.
    /// </summary>
    public CadMLeaderStyle Clone(){return (CadMLeaderStyle)MemberwiseClone();}
}
public sealed class CadTableStyle{
    public string Name{get;set;}="Standard";
    public string Description{get;set;}="";
    public double TitleHeight{get;set;}=6;
    public double HeaderHeight{get;set;}=4.5;
    public double DataHeight{get;set;}=4.5;
    public double Margin{get;set;}=1.5;
    public string TextStyle{get;set;}="Standard";
    public bool HasTitle{get;set;}=true;
    public bool HasHeader{get;set;}=true;
    public int TitleAlign{get;set;}=5;
    public int HeaderAlign{get;set;}=5;
    public int DataAlign{get;set;}=2;
    public bool Up{get;set;}
    public CadTableStyle Clone(){return (CadTableStyle)MemberwiseClone();}
}
public sealed class CadAnnotationScale{
    public string Name{get;set;}="1:1";
    public double PaperUnits{get;set;}=1;
    public double DrawingUnits{get;set;}=1;
    /// <summary>
    /// PaperUnits divided by DrawingUnits, falling back to 1 when DrawingUnits is zero. For
    /// example, PaperUnits 1 and DrawingUnits 50 give 0.02. It is derived, so it is not stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public double Factor=>DrawingUnits==0?1:PaperUnits/DrawingUnits;
    public CadAnnotationScale Clone(){return (CadAnnotationScale)MemberwiseClone();}
}
public sealed class CadTable
{
    /// <summary>
    /// Cells is read row by row: the index is row*Columns.Count+column, so in a 3-column table
    /// Cell(2,1) is Cells[7]. The column is not checked against Columns.Count, so Cell(0,3) in that
    /// table returns Cells[3], the first cell of row 1. An index past the end of Cells throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public string Style {get;set;}="Standard"; public List<double> Columns {get;set;}=new(); public List<double> Rows {get;set;}=new(); public List<CadTableCell> Cells {get;set;}=new(); public int TitleRows {get;set;}=1; public int HeaderRows {get;set;}=1; public CadTableCell Cell(int row,int column)=>Cells[row*Columns.Count+column];
    /// <summary>
    /// Omitted from JSON while zero, so a loaded table without it reads back as 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public ulong SourceHandle98 {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public double BreakHeight98 {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string Link {get;set;}
    /// <summary>
    /// Copies the size lists and clones each cell, so editing a cell's text in the copy leaves the
    /// source table unchanged.
    /// </summary>
    public CadTable Clone()=>new(){Style=Style,Columns=Columns.ToList(),Rows=Rows.ToList(),Cells=Cells.Select(c=>c.Clone()).ToList(),TitleRows=TitleRows,HeaderRows=HeaderRows,Link=Link,SourceHandle98=SourceHandle98,BreakHeight98=BreakHeight98};
}
public sealed class CadTableCell
{
    public string Text {get;set;}="";
    /// <summary>
    /// These members are written only when non-zero, non-false or non-null, so loading a cell
    /// without them gives 0, false or null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public int RowSpan {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public int ColumnSpan {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public int Align {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public double Height {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string Color {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public bool Covered {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string Block {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public double BlockScale {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public double BlockRotation {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string Format {get;set;}
    /// <summary>
    /// MemberwiseClone is enough because every member is a string, number or bool.
    /// </summary>
    public CadTableCell Clone()=>(CadTableCell)MemberwiseClone();
}
public sealed class CadBlock
{
    public string Name {get;set;}="";
    public string Description {get;set;}="";
    public CadNativeDefinition Definition {get;set;}=new();
    public CadPoint BasePoint {get;set;}
    public List<CadEntity> AttributeDefinitions {get;set;}=new();
    public bool Explodable {get;set;}=true;
    public bool ScaleUniformly {get;set;}
    public int Units {get;set;}
    public bool Anonymous {get;set;}
    public bool Modified {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public string XrefPath {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]public bool XrefOverlay {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]public bool XrefUnloaded {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public CadDynamicBlock Dynamic{get;set;}
    /// <summary>
    /// Dynamic is cloned only when present, and attribute definitions go through Geometry.Copy.
    /// Definition, however, is assigned as is rather than through a Clone call.
    /// </summary>
    public CadBlock Clone()=>new(){Dynamic=Dynamic?.Clone(),Name=Name,Description=Description,BasePoint=BasePoint,Definition=Definition,Explodable=Explodable,ScaleUniformly=ScaleUniformly,Units=Units,Anonymous=Anonymous,Modified=Modified,XrefPath=XrefPath,XrefOverlay=XrefOverlay,XrefUnloaded=XrefUnloaded,AttributeDefinitions=AttributeDefinitions.Select(e=>Geometry.Copy(e,true)).ToList()};
}
public sealed class CadMLineStyle{
    public string Name{get;set;}
    public string Description{get;set;}
    public List<double>Offsets{get;set;}
    public List<string>Colors{get;set;}
    public List<string>LineTypes{get;set;}
    public int Caps{get;set;}
    public double StartAngle{get;set;}
    public double EndAngle{get;set;}
    public string Fill{get;set;}
    public bool ShowJoints{get;set;}
    /// <summary>
    /// Offsets, Colors and LineTypes have no initial value, and Clone calls ToList on each one. All
    /// three must be set before cloning, or ArgumentNullException is thrown.
    /// </summary>
    public CadMLineStyle Clone()=>new(){Name=Name,Description=Description,Offsets=Offsets.ToList(),Colors=Colors.ToList(),LineTypes=LineTypes.ToList(),Caps=Caps,StartAngle=StartAngle,EndAngle=EndAngle,Fill=Fill,ShowJoints=ShowJoints};
}
/// <summary>
/// Record with value equality: two breaks are equal when all four values match.
/// </summary>
public sealed record CadMLineBreak(int Segment,int Element,double From,double To);
public sealed class CadGroup{
    public string Name{get;set;}="";
    public string Description{get;set;}="";
    public bool Selectable{get;set;}=true;
    public bool Unnamed{get;set;}
    public List<Guid>Members{get;set;}=new();
    /// <summary>
    /// Members is copied with ToList, so adding a Guid to the cloned group leaves the source
    /// group's member list unchanged.
    /// </summary>
    public CadGroup Clone()=>new(){Name=Name,Description=Description,Selectable=Selectable,Unnamed=Unnamed,Members=Members.ToList()};
}
public sealed class CadNamedView{
    public string Name{get;set;}="";
    public double Height{get;set;}=100;
    public double Width{get;set;}=100;
    public CadPoint Direction{get;set;}=new(0,0,1);
    public CadPoint Center{get;set;}
    public CadPoint Target{get;set;}
    public double Twist{get;set;}
    public string Layout{get;set;}
    public string Category{get;set;}="";
    /// <summary>
    /// MemberwiseClone is enough: CadPoint is a struct (CadHatchArea uses it with Nullable.Equals),
    /// and the remaining members are strings and doubles.
    /// </summary>
    public CadNamedView Clone()=>(CadNamedView)MemberwiseClone();
}
public sealed class CadLineType{
    public string Name{get;set;}="";
    public string Description{get;set;}="";
    public List<double>Pattern{get;set;}=new();
    /// <summary>
    /// The dash Pattern list is copied, so edits to the clone's pattern do not reach the source
    /// line type.
    /// </summary>
    public CadLineType Clone()=>new(){Name=Name,Description=Description,Pattern=Pattern.ToList()};
}
public sealed class CadTextStyle{
    public string Name{get;set;}="Standard";
    public string Font{get;set;}="arial.ttf";
    public double WidthFactor{get;set;}=1;
    public string BigFont{get;set;}
    public bool IsShapeFile{get;set;}
    public double Height{get;set;}
    public double Oblique{get;set;}
    public bool Backwards{get;set;}
    public bool UpsideDown{get;set;}
    public bool Annotative{get;set;}
    public CadTextStyle Clone()=>(CadTextStyle)MemberwiseClone();
}
public sealed class CadLayerState{
    public string Name{get;set;}="";
    public string Description{get;set;}="";
    public string CurrentLayer{get;set;}="0";
    public List<CadLayer>Layers{get;set;}=new();
    public CadLayerStateProperties56 Properties{get;set;}=CadLayerStateProperties56.All;
    /// <summary>
    /// Each saved layer is cloned through CadLayer.Clone, so later changes to a state's layers stay
    /// inside that state.
    /// </summary>
    public CadLayerState Clone()=>new(){Name=Name,Description=Description,CurrentLayer=CurrentLayer,Properties=Properties,Layers=Layers.Select(layer=>layer.Clone()).ToList()};
}
public sealed class CadLayer : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the three flags that raise PropertyChanged. Layers start visible,
    /// unfrozen and unlocked.
    /// </summary>
    bool _visible=true,_frozen,_locked;
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    public string Name { get; set; }="0"; public string Color { get; set; }="7";
    public bool Visible {
        get=>_visible;
        set {
            // The event fires only when the value actually changes; assigning the same value is
            // silent. Visible, Frozen and Locked are the only members that notify.
            if(_visible!=value) {_visible=value;PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(nameof(Visible)));}
        }
    }
    public bool Frozen {
        get=>_frozen;
        set {
            if(_frozen!=value) {_frozen=value;PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(nameof(Frozen)));}
        }
    }
    public bool Locked {
        get=>_locked;
        set {
            if(_locked!=value) {_locked=value;PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(nameof(Locked)));}
        }
    }
    public bool Plot { get; set; }=true;
    public string LineType { get; set; }="Continuous";
    public int LineWeight { get; set; }=-3;
    public string Description { get; set; }="";
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Transparency { get; set; }
    /// <summary>
    /// Derived and not stored, and setting Visible or Frozen raises no event for it. For example, a
    /// layer that is visible, unfrozen and locked is displayed but, by the next line, not editable.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]public bool IsDisplayed=>Visible&&!Frozen;
    [System.Text.Json.Serialization.JsonIgnore]public bool IsEditable=>IsDisplayed&&!Locked;
    /// <summary>
    /// Copies the values through the notifying setters but not the event subscribers, so the new
    /// layer starts with no PropertyChanged handlers.
    /// </summary>
    public CadLayer Clone()=>new(){Name=Name,Color=Color,Visible=Visible,Frozen=Frozen,Locked=Locked,Plot=Plot,LineType=LineType,LineWeight=LineWeight,Description=Description,Transparency=Transparency};
}

public sealed class CadLayerIsolation
{
    public string Layer { get; set; } = "";
    public bool WasVisible { get; set; }
    public bool WasLocked { get; set; }
    public bool IsolatedVisible { get; set; }
    public bool IsolatedLocked { get; set; }
}

/// <summary>
/// Record equality compares Placement by reference, so two links whose arrays hold the same numbers
/// are still unequal unless they share one array.
/// </summary>
public sealed record CadSourceLink(ulong Handle, string Geometry, string Properties, double[] Placement=null);
public sealed class CadHatchArea
{
    public List<Guid> Objects { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CadPoint? Seed { get; set; }
    public CadHatchArea Clone() => new()
    {
        Seed = Seed,
        Objects = Objects.ToList()
    };
    /// <summary>
    /// True when both seeds are null or equal and Objects holds the same Guids in the same order;
    /// the same Guids in a different order do not match. other must not be null.
    /// </summary>
    public bool SameAs(CadHatchArea other) => Nullable.Equals(Seed, other.Seed) && Objects.SequenceEqual(other.Objects);
}
