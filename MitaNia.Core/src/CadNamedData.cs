/*
 * Keeps per-dictionary text values inside a document's variable map, and models a placed object
 * whose world geometry is built from a shared definition, a placement, a transform and an optional
 * rows-by-columns grid. CadNamedData builds one composite key so that Get, Set and All read and
 * write the same entries. CadNativeObject caches world parts, the world mesh and snap features.
 * Most setters call Invalidate to drop these caches, and the snap cache is also checked against a
 * key of its inputs before it is reused.
 */
namespace MitaNia.Core;

public static class CadNamedData
{
    private static readonly HashSet<string> _dictionaries = new(StringComparer.OrdinalIgnoreCase);
    private const string Prefix = "NOD:";
    public static IReadOnlyCollection<string> Dictionaries => _dictionaries;
    /// <summary>
    /// Names are stored upper-cased in a case-insensitive set, so registering "acad" and then
    /// "ACAD" keeps a single entry.
    /// </summary>
    public static void Register(string dictionary) { lock(_dictionaries) _dictionaries.Add(dictionary.ToUpperInvariant()); }
    /// <summary>
    /// Only the dictionary part is upper-cased. For example, dictionary "acad" with key "Width"
    /// becomes "NOD:ACAD:Width".
    /// </summary>
    private static string Key(string dictionary, string key) => Prefix + dictionary.ToUpperInvariant() + ':' + key;
    public static string? Get(CadDocument document, string dictionary, string key) => document.Variables.TryGetValue(Key(dictionary,key),out var v)?v:null;
    /// <summary>
    /// Null or empty text deletes the entry rather than storing it, so Get returns null for such a
    /// value.
    /// </summary>
    public static void Set(CadDocument document, string dictionary, string key, string text) { if(string.IsNullOrEmpty(text)) document.Variables.Remove(Key(dictionary,key)); else document.Variables[Key(dictionary,key)]=text; }
    /// <summary>
    /// The entry is split at the first colon after the prefix, and the dictionary part must not be
    /// empty. For example, "NOD:ACAD:a:b" yields ("ACAD", "a:b"), so keys may contain colons.
    /// </summary>
    public static IEnumerable<(string Dictionary,string Key,string Value)> All(CadDocument document){foreach(var(k,v)in document.Variables){if(k.StartsWith(Prefix,StringComparison.OrdinalIgnoreCase)){int split=k.IndexOf(':',Prefix.Length);if(split>Prefix.Length)yield return (k[Prefix.Length..split],k[(split+1)..],v);}}}
    /// <summary>
    /// For example, 500 characters with size 240 yield pieces of 240, 240 and 20. Empty text yields
    /// nothing.
    /// </summary>
    public static IEnumerable<string> Chunks(string text,int size=240){for(int i=0;i<text.Length;i+=size)yield return text.Substring(i,Math.Min(size,text.Length-i));}
}

public sealed class CadNativeObject
{
    private CadNativeDefinition _definition=new();
    private double[] _placement=[];
    private double[] _transform=[];
    private List<CadEntity> _attached=[];
    public string Type {get;set;}=""; public ulong SourceHandle {get;set;} public string Description {get;set;}=""; public bool Unbounded {get;set;}
    public CadNativeDefinition Definition {get=>_definition;set{_definition=value;Invalidate();}}
    public double[] Placement {get=>_placement;set{_placement=value;Invalidate();}}
    public double[] Transform {get=>_transform;set{_transform=value;Invalidate();}}
    public List<CadEntity> Attached {get=>_attached;set{_attached=value;Invalidate();}} private List<CadEntity>? _worldParts; private List<CadPoint>? _worldMesh; private SnapCache90? _snapFeatures90; public void Invalidate(){_worldParts=null;_worldMesh=null;_snapFeatures90=null;}
    /// <summary>
    /// Record equality compares the definition, lists and arrays by reference, and the counts by
    /// value. Replacing a list or adding to it misses the cache, but an in-place edit that keeps
    /// the count does not.
    /// </summary>
    internal CadSnapFeature[] SnapFeatures90Of(Guid entity,CadSnapModes modes,Func<CadSnapFeature[]> make){var key=new SnapKey90(entity,modes,_definition,_definition.Parts,_definition.Parts.Count,_placement,_transform,_attached,_attached.Count,BasePoint,Rows,Columns,RowSpacing,ColumnSpacing);var current=_snapFeatures90;if(current is not null&&current.Key.Equals(key))return current.Features;var computed=make();_snapFeatures90=new SnapCache90(key,computed);return computed;}
    private sealed record SnapKey90(Guid Entity,CadSnapModes Modes,CadNativeDefinition Definition,List<CadEntity> Parts,int Count,double[] Placement,double[] Transform,List<CadEntity> Attached,int AttachedCount,CadPoint BasePoint,int Rows,int Columns,double RowSpacing,double ColumnSpacing);
    private sealed class SnapCache90{public readonly SnapKey90 Key;public readonly CadSnapFeature[] Features;public SnapCache90(SnapKey90 key,CadSnapFeature[] features){Key=key;Features=features;}}
    public CadPoint BasePoint {get;set;} private int _rows=1,_columns=1; private double _rowSpacing,_columnSpacing; public int Rows {get=>_rows;set{_rows=value;Invalidate();}} public int Columns {get=>_columns;set{_columns=value;Invalidate();}} public double RowSpacing {get=>_rowSpacing;set{_rowSpacing=value;Invalidate();}} public double ColumnSpacing {get=>_columnSpacing;set{_columnSpacing=value;Invalidate();}}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public CadArray? Array {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public CadTable? TableGrid98 {get;set;} public CadPoint TableOrigin98 {get;set;} public double TableRotation98 {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public CadHelixShape98? Helix98 {get;set;} [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public CadSurfaceParameters104? Surface104 {get;set;}
    [System.Text.Json.Serialization.JsonIgnore] public CadMatrix3D Matrix=>CadMatrix3D.FromArray(Transform); [System.Text.Json.Serialization.JsonIgnore] public CadMatrix3D WorldMatrix=>Matrix*CadMatrix3D.FromArray(Placement);
    /// <summary>
    /// The result is cached until Invalidate runs. Setting Rows, Columns or the spacings clears it;
    /// setting BasePoint does not, and neither do edits made inside the existing lists or arrays.
    /// </summary>
    public IReadOnlyList<CadEntity> WorldParts(){if(_worldParts is not null)return _worldParts;var world=WorldMatrix;var local=Matrix;var result=new List<CadEntity>(Definition.Parts.Count+Attached.Count);int rows=Math.Clamp(Rows,1,32767),columns=Math.Clamp(Columns,1,32767);
        // Rows and columns are clamped to 1..32767. A single cell emits one copy of each
        // definition part under the world matrix.
        if(rows*columns<=1)foreach(var part in Definition.Parts)result.Add(MitaNia.Core.Geometry.TransformedCopy(part,world));
        else {var column=world.TransformVector(CadVector.UnitX);double a=Math.Atan2(column.Y,column.X);var along=new CadPoint(Math.Cos(a),Math.Sin(a),0);var across=new CadPoint(-Math.Sin(a),Math.Cos(a),0);for(int r=0;r<rows;r++)for(int c=0;c<columns;c++){var matrix=CadMatrix3D.Translation(along*(c*ColumnSpacing)+across*(r*RowSpacing))*world;foreach(var part in Definition.Parts)result.Add(MitaNia.Core.Geometry.TransformedCopy(part,matrix));}}
        // Attached parts use only the local Matrix, without Placement, and appear once rather than
        // once per grid cell.
        foreach(var part in Attached)result.Add(MitaNia.Core.Geometry.TransformedCopy(part,local));return _worldParts=result;}

    public IEnumerable<CadEntity> EnumerateWorldParts()
    {
        // A filled cache is replayed as is, even if the object has changed without Invalidate.
        if(_worldParts is not null){foreach(var part in _worldParts)yield return part;yield break;}
        // Small definitions go through WorldParts and fill the cache. Larger ones are streamed
        // below without caching, so each enumeration makes new copies.
        if(Definition.Parts.Count<=64){foreach(var part in WorldParts())yield return part;yield break;}
        var world=WorldMatrix;int rows=Math.Clamp(Rows,1,32767),columns=Math.Clamp(Columns,1,32767);
        if(rows*columns<=1)foreach(var part in Definition.Parts)yield return MitaNia.Core.Geometry.TransformedCopy(part,world);
        else {var column=world.TransformVector(CadVector.UnitX);var basis=Math.Atan2(column.Y,column.X);var along=new CadPoint(Math.Cos(basis),Math.Sin(basis),0);var across=new CadPoint(-Math.Sin(basis),Math.Cos(basis),0);for(int r=0;r<rows;r++)for(int c=0;c<columns;c++){var matrix=CadMatrix3D.Translation(along*(c*ColumnSpacing)+across*(r*RowSpacing))*world;foreach(var part in Definition.Parts)yield return MitaNia.Core.Geometry.TransformedCopy(part,matrix);}}
        var local=Matrix;foreach(var part in Attached)yield return MitaNia.Core.Geometry.TransformedCopy(part,local);
    }
    /// <summary>
    /// Returns the first vertex of the first definition part that has any, then falls back to
    /// attached parts. The grid is ignored, and null means no part produced vertices.
    /// </summary>
    public CadPoint? FirstWorldVertex92()
    {
        var world=WorldMatrix;
        foreach(var part in Definition.Parts){var vertices=MitaNia.Core.Geometry.Vertices(MitaNia.Core.Geometry.TransformedCopy(part,world),64);if(vertices is{Count:>0})return vertices[0];}
        var local=Matrix;
        foreach(var part in Attached){var vertices=MitaNia.Core.Geometry.Vertices(MitaNia.Core.Geometry.TransformedCopy(part,local),64);if(vertices is{Count:>0})return vertices[0];}
        return null;
    }
    /// <summary>
    /// Cached until Invalidate runs. Only the definition's mesh vertices are transformed; grid
    /// repetition is not applied.
    /// </summary>
    public IReadOnlyList<CadPoint> WorldMesh()=>_worldMesh??=Definition.MeshVertices.Select(WorldMatrix.Transform).ToList();

    /// <summary>
    /// The definition, array, table, helix and surface objects are shared with the clone. Placement
    /// and Transform get new arrays, and attached parts are copied through Geometry.Copy.
    /// </summary>
    public CadNativeObject Clone()=>new(){Type=Type,SourceHandle=SourceHandle,Description=Description,Unbounded=Unbounded,Definition=Definition,Placement=Placement.ToArray(),Transform=Transform.ToArray(),Attached=Attached.Select(part=>MitaNia.Core.Geometry.Copy(part,true)).ToList(),BasePoint=BasePoint,Rows=Rows,Columns=Columns,RowSpacing=RowSpacing,ColumnSpacing=ColumnSpacing,Array=Array,TableGrid98=TableGrid98,TableOrigin98=TableOrigin98,TableRotation98=TableRotation98,Helix98=Helix98,Surface104=Surface104};
    /// <summary>
    /// Only Transform is changed, by left-multiplying the matrix; Placement stays as it is. Setting
    /// Transform clears the caches, and BasePoint is moved by the same matrix.
    /// </summary>
    public void ApplyTransform(CadMatrix3D matrix){Transform=(matrix*Matrix).ToArray();BasePoint=matrix.Transform(BasePoint);}
}

public sealed class CadNativeDefinition
{
    public string Name {get;set;}=""; public List<CadEntity> Parts {get;set;}=[];
    /// <summary>
    /// WorldMesh transforms MeshVertices one by one, so their order is kept in the cached world
    /// mesh.
    /// </summary>
    public List<CadPoint> MeshVertices {get;set;}=[]; public List<int> MeshTriangles {get;set;}=[];
    public CadMeshData? Mesh {get;set;}
}
