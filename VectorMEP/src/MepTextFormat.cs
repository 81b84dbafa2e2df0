namespace VectorMEP;

using System.Collections.Generic;
using System.Linq;
using MitaNia.Core;

/// <summary>One step of a text line's template: a named value, a constant text
/// or a line break. Constants carry their text in <c>Name</c>.</summary>
public sealed class MepTextField
{
    /// <summary>"Variable", "Constant" or "NewLine".</summary>
    public string Kind { get; set; } = "Variable";
    /// <summary>
    /// For a Constant this holds the literal text; for a NewLine it is unused.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>Decimals for a numeric value; -1 lets the drawing's format decide.</summary>
    public int Decimals { get; set; } = -1;
    /// <summary>
    /// Zero is the default for every new field.
    /// </summary>
    public int Length { get; set; }
    public string Unit { get; set; } = "";
    /// <summary>Show the unit even when the drawing hides units.</summary>
    public bool ShowUnit { get; set; }
    /// <summary>Drop trailing zeros: 200 not 200.0, 1.5 not 1.50.</summary>
    public bool NoTrailingZeros { get; set; }
    public bool Plus { get; set; }
    public double A { get; set; } = 1;
    public double B { get; set; }

    public static MepTextField Variable(string name, int decimals = -1,
        string unit = "", bool showUnit = false) =>
        new() { Name = name, Decimals = decimals, Unit = unit, ShowUnit = showUnit };

    public static MepTextField Constant(string text) =>
        new() { Kind = "Constant", Name = text };

    public static MepTextField NewLine() => new() { Kind = "NewLine" };

    /// <summary>
    /// A shallow copy suffices here since every member is a value type or a string.
    /// </summary>
    public MepTextField Clone() => (MepTextField)MemberwiseClone();
}

/// <summary>A text format: its template fields, group, colour, height,
/// alignment, symbol and placement.</summary>
public sealed class MepTextFormat
{
    public string Name { get; set; } = "";
    public List<MepTextField> Fields { get; set; } = [];
    public MepTextGroup Group { get; set; }
    public string Color { get; set; } = "";
    public double Height { get; set; }
    public int Align { get; set; }
    public MepTextSymbol Symbol { get; set; }
    public MepTextReference Reference { get; set; } = MepTextReference.First;
    public double SymbolScale { get; set; } = 1;
    public MepTextBaseline Baseline { get; set; } = MepTextBaseline.FirstRow;
    public bool ShowChanges { get; set; }
    public double MinD { get; set; }
    public double MaxD { get; set; }
    public double MinL { get; set; }
    /// <summary>Default line direction.</summary>
    public MepTextDirection Direction { get; set; } = MepTextDirection.ParallelEdge;
    /// <summary>Offset of the first line from the placing point, along the
    /// sheet (x) and up it (y).</summary>
    public double Dx { get; set; }
    public double Dy { get; set; }

    /// <summary>The fields written as one template text; setting it parses the
    /// fields anew.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Template
    {
        // The template text is built from Fields on every read, so it always reflects the current
        // list.
        get => MepTextValues.ToTemplate(Fields);
        // Assigning replaces Fields outright with a fresh parsed list; earlier field objects are
        // not kept.
        set => Fields = MepTextValues.FromTemplate(value);
    }

    public MepTextFormat Clone()
    {
        var copy = (MepTextFormat)MemberwiseClone(); 
        // Fields are cloned one by one because MemberwiseClone would leave both formats sharing
        // the same list and field objects.
        copy.Fields = Fields.Select(f => f.Clone()).ToList(); 
        return copy; 
    }
}
