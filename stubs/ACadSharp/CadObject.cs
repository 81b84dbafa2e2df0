// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: only the members IO uses, with the behaviour IO relies on.
using System.Collections;
using System.Reflection;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace ACadSharp;

public enum ACadVersion { Unknown = -1, MC0_0, AC1_2, AC1_4, AC1_50, AC2_10, AC1001, AC1002, AC1003, AC1004, AC1006, AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }

public interface IHandledCadObject { ulong Handle { get; } }

/// <summary>Any object of a drawing: a handle, an owner, extended data, an extension dictionary and reactors.</summary>
public abstract class CadObject : IHandledCadObject
{
    public ulong Handle { get; internal set; }
    public IHandledCadObject? Owner { get; internal set; }
    public CadDocument? Document { get; internal set; }
    public abstract string ObjectName { get; }
    public ExtendedDataDictionary ExtendedData { get; private set; }
    public CadDictionary? XDictionary { get; private set; }
    internal readonly List<CadObject> reactors = [];
    /// <summary>The group codes of an object of a type not modelled here, kept to write it back.</summary>
    internal List<(int Code, string Value)>? Raw;
    public IEnumerable<CadObject> Reactors => reactors;

    protected CadObject() => ExtendedData = new ExtendedDataDictionary(this);

    public void AddReactor(CadObject reactor) { if (!reactors.Contains(reactor)) reactors.Add(reactor); }
    public bool RemoveReactor(CadObject reactor) => reactors.Remove(reactor);

    public CadDictionary CreateExtendedDictionary()
    {
        if (XDictionary is null)
        {
            XDictionary = new CadDictionary { Owner = this };
            Document?.Register(XDictionary);
        }
        return XDictionary;
    }
    internal void SetXDictionary(CadDictionary dictionary) { XDictionary = dictionary; dictionary.Owner = this; Document?.Register(dictionary); }

    /// <summary>Points references to table entries at this document's entries of the same name.</summary>
    internal virtual void Bind(CadDocument document) { }

    /// <summary>The objects this one owns (registered with the document together with it).</summary>
    internal virtual IEnumerable<CadObject> Children() => XDictionary is null ? [] : [XDictionary];

    /// <summary>A copy without handle, owner or document. What the object owns (vertices, attributes,
    /// boundary loops, its extension dictionary) is copied; table entries, styles and other entities are shared.</summary>
    public virtual CadObject Clone()
    {
        var clone = (CadObject)MemberwiseClone();
        clone.Handle = 0; clone.Owner = null; clone.Document = null;
        clone.ExtendedData = new ExtendedDataDictionary(clone);
        foreach (var (app, data) in ExtendedData.Entries) clone.ExtendedData.Add(app, data.Records);
        typeof(CadObject).GetField(nameof(reactors), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(clone, new List<CadObject>());
        clone.XDictionary = null;
        if (XDictionary is not null) { clone.XDictionary = (CadDictionary)XDictionary.Clone(); clone.XDictionary.Owner = clone; }
        for (var type = GetType(); type != typeof(CadObject) && type is not null; type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                field.SetValue(clone, Copy(field.GetValue(this), this, clone));
        return clone;
    }

    private static object? Copy(object? value, CadObject original, CadObject owner)
    {
        switch (value)
        {
            case null or string or ValueType or Delegate or CadDocument: return value;
            case Entities.Entity child when child.Owner is null || child.Owner == original:
                { var copy = child.Clone(); copy.Owner = owner; return copy; }
            case CadObject child when child.Owner == original:
                { var copy = child.Clone(); copy.Owner = owner; return copy; }
            case CadObject: return value;
            case Array array: { var a = (Array)array.Clone(); for (int i = 0; i < a.Length; i++) a.SetValue(Copy(a.GetValue(i), original, owner), i); return a; }
            case IList list when value.GetType().IsGenericType:
                {
                    var result = (IList)Activator.CreateInstance(value.GetType(), nonPublic: true)!;
                    foreach (var item in list) result.Add(Copy(item, original, owner));
                    return result;
                }
            case IOwnedCollection collection: return collection.CopyFor(owner, item => (CadObject)Copy(item, original, owner)!);
            default:
                if (value.GetType().Namespace?.StartsWith("ACadSharp") != true) return value;
                var memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null)!;
                foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(memberwise, Copy(field.GetValue(value), original, owner));
                return memberwise;
        }
    }

    public override string ToString() => $"{ObjectName}:{Handle:X}";
}

internal interface IOwnedCollection
{
    void SetOwner(CadObject owner);
    object CopyFor(CadObject owner, Func<object, CadObject> copy);
}

/// <summary>Objects owned by another (the entities of a block, the vertices of a polyline).</summary>
public class CadObjectCollection<T> : IEnumerable<T>, IOwnedCollection where T : CadObject
{
    protected readonly List<T> items = [];
    public CadObject? Owner { get; private set; }
    internal CadObjectCollection(CadObject? owner) => Owner = owner;
    public int Count => items.Count;
    public T this[int index] => items[index];
    public virtual void Add(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Owner is not null) throw new ArgumentException($"{item} already has an owner.");
        items.Add(item);
        item.Owner = Owner;
        Owner?.Document?.Register(item);
    }
    public void AddRange(IEnumerable<T> range) { foreach (var item in range) Add(item); }
    public virtual T? Remove(T item)
    {
        if (!items.Remove(item)) return null;
        item.Owner = null;
        item.Document?.Unregister(item);
        return item;
    }
    public void Clear() { foreach (var item in items.ToArray()) Remove(item); }
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    void IOwnedCollection.SetOwner(CadObject owner) => Owner = owner;
    object IOwnedCollection.CopyFor(CadObject owner, Func<object, CadObject> copy)
    {
        var result = (CadObjectCollection<T>)MemberwiseClone();
        typeof(CadObjectCollection<T>).GetField(nameof(items), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(result, new List<T>());
        result.Owner = owner;
        foreach (var item in items) { var c = (T)copy(item); c.Owner = null; result.Add(c); }
        return result;
    }
}

/// <summary>Sub-entities closed by a SEQEND (attributes of an insert, vertices of a polyline).</summary>
public class SeqendCollection<T> : CadObjectCollection<T> where T : Entities.Entity
{
    internal SeqendCollection(CadObject? owner) : base(owner) { }
}

public class CadSummaryInfo
{
    public string Title { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Author { get; set; } = "";
    public string Keywords { get; set; } = "";
    public string Comments { get; set; } = "";
    public string LastSavedBy { get; set; } = "";
    public string RevisionNumber { get; set; } = "";
    public string HyperlinkBase { get; set; } = "";
    public Dictionary<string, string> Properties { get; set; } = [];
}

/// <summary>A cell value of a table entity.</summary>
public class CadValue
{
    public object? Value { get; set; }
    public string? FormattedValue { get; set; }
}

/// <summary>An associative array action read from the file: its values and the handles it depends on.</summary>
public class CadAssociativeArray98
{
    public Dictionary<string, double> Values { get; } = [];
    public IEnumerable<ulong> DependsOn { get; } = new List<ulong>();
}

public enum LineWeightType : short
{
    Default = -3, ByBlock = -2, ByLayer = -1, W0 = 0, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30,
    W35 = 35, W40 = 40, W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90, W100 = 100, W106 = 106, W120 = 120, W140 = 140, W158 = 158, W200 = 200, W211 = 211,
}
public enum FlowDirectionType { Horizontal = 1, Vertical = 3, ByStyle = 5 }
public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }
public enum MultiLeaderPathType { Invisible = 0, StraightLineSegments = 1, Spline = 2, SplineCurve = 2 }
public enum RenderMode : byte { Optimized2D, Wireframe, HiddenLine, FlatShaded, GouraudShaded, FlatShadedWithWireframe, GouraudShadedWithWireframe }
public enum TextAlignmentType : short { Left, Center, Right }
public enum TextAngleType : short { ParallelToLastLeaderLine, Horizontal, Optimized }
public enum TextAttachmentDirectionType : short { Horizontal, Vertical }
public enum TextAttachmentPointType : short { Left = 1, Center = 2, Right = 3 }
public enum TextAttachmentType : short
{
    TopOfTopLine, MiddleOfTopLine, MiddleOfText, MiddleOfBottomLine, BottomOfBottomLine, BottomLine, BottomOfTopLineUnderlineBottomLine,
    BottomOfTopLineUnderlineTopLine, BottomOfTopLineUnderlineAll, CenterOfText, CenterOfTextOverline,
}
