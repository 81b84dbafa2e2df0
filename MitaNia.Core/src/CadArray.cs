/*
 * Holds the parameters of one array object and the item overrides stored with it. A rectangular
 * array is sized by columns, rows and levels. Every other type is sized by Items, rows and levels.
 * The type also carries the source objects, an optional path with its id, and lists of replaced
 * items and removed item indices. Clone gives each of these collections its own copy. PerRow and
 * Count derive the number of items from the size fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;
/// <summary>
/// One array item whose objects stand in for the generated copy at Index, placed by BasePoint.
/// </summary>
public sealed class CadArrayItem
{
    public int Index { get; set; }
    public CadPoint BasePoint { get; set; }
    public List<CadEntity> Objects { get; set; } = [];
    /// <summary>
    /// The new item gets a new Objects list, with each object passed through Geometry.Copy, so
    /// editing the clone's objects leaves this item's list alone.
    /// </summary>
    public CadArrayItem Clone() => new() { Index = Index, BasePoint = BasePoint, Objects = [.. Objects.Select(o => Geometry.Copy(o, true))] };
}

/// <summary>
/// Array parameters. Only the fields that match Type are read by PerRow: Columns for Rectangular,
/// Items for every other type.
/// </summary>
public sealed class CadArray
{
    public CadArrayType Type { get; set; }
    public List<CadEntity> Source { get; set; } = [];
    public CadPoint BasePoint { get; set; }
    public int Columns { get; set; } = 1;
    public double ColumnSpacing { get; set; }
    public int Rows { get; set; } = 1;
    public double RowSpacing { get; set; }
    public int Levels { get; set; } = 1;
    public double LevelSpacing { get; set; } = 1;
    public double RowElevation { get; set; }
    public double AxisAngle { get; set; }
    public CadPoint Center { get; set; }
    public int Items { get; set; } = 1;
    public double FillAngle { get; set; } = Math.PI * 2;
    public bool RotateItems { get; set; } = true;
    /// <summary>
    /// The JsonIgnore attributes on nullable members leave them out of serialized JSON while they
    /// are null, so arrays without a path or overrides carry no such keys.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CadEntity? Path { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? PathId { get; set; }
    public bool Measure { get; set; } = true;
    public bool AlignItems { get; set; } = true;
    public double ItemSpacing { get; set; }
    public bool ZDirection { get; set; } = true;
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? TangentAngle { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<CadArrayItem>? Replaced { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? Removed { get; set; }
    public CadArray Clone()
    {
        // MemberwiseClone copies every field, but the reference-type collections would still be
        // shared. The lines below replace Source, Path, Replaced and Removed with copies.
        CadArray c = (CadArray)MemberwiseClone();
        c.Source = [.. Source.Select(o => Geometry.Copy(o, true))];
        c.Path = Path is null ? null : Geometry.Copy(Path, true);
        c.Replaced = Replaced?.Select(item => item.Clone()).ToList();
        c.Removed = Removed is null ? null : [.. Removed];
        return c;
    }
    [System.Text.Json.Serialization.JsonIgnore] public string TypeName => Type.ToString();
    /// <summary>
    /// Each count below 1 is raised to 1, so a zero or negative setting still yields one item along
    /// that direction.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int PerRow => Math.Max(1, Type == CadArrayType.Rectangular ? Columns : Items);
    /// <summary>
    /// Rows and Levels are floored at 1 like PerRow. Example: a Rectangular array with Columns 4,
    /// Rows 3 and Levels 0 gives 4 * 3 * 1 = 12.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int Count => PerRow * Math.Max(1, Rows) * Math.Max(1, Levels);
}
