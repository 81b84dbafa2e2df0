namespace VectorMEP;

/// <summary>Per-drawing (per-tab) schematic properties: the columns to draw, the title and the styling (BOM §17 "Defaults for the next insertion / this tab").</summary>
public sealed class MepSchematicSettings
{
    /// <summary>Every optional column the schematic offers; "Circuit" is always drawn.</summary>
    public static readonly string[] AllFields = ["Circuit", "Description", "Phases", "Protection", "Cable", "Length", "Installed", "Demand", "Current", "Drop", "TotalDrop", "Ik1", "Check", "Control"];
    /// <summary>Default shown columns — every column but Control.</summary>
    public static readonly string[] DefaultFields = AllFields.Where(f => f != "Control").ToArray();

    /// <summary>The result behind this drawing, null until set.</summary>
    public MepSchematicLayout? Layout { get; set; }
    public double TextHeight { get; set; } = 2.5;
    public double Scale { get; set; } = 1;
    public string Title { get; set; } = "Switchboard {Board}";
    public List<string> Fields { get; set; } = [.. DefaultFields];
    /// <summary>Identical circuits of one board collapse into Qty × (BOM §17 "summarized").</summary>
    public bool SumSimilar { get; set; } = true;
    /// <summary>Breaker counts reserved but carrying no design (BOM §18).</summary>
    public List<MepSpareCircuits> Spares { get; set; } = [];

    /// <summary>Fills the defaults older saved settings lack and makes sure no list or string is null.</summary>
    public void Complete()
    {
        Fields ??= [];
        // Unknown names are dropped, known ones take their canonical case, and duplicates are
        // removed, so "cable;CABLE" becomes "Cable".
        Fields = Fields.Where(f => AllFields.Contains(f, StringComparer.OrdinalIgnoreCase)).Select(f => AllFields.First(a => a.Equals(f, StringComparison.OrdinalIgnoreCase))).Distinct().ToList();
        // An emptied list falls back to the defaults, since a schematic with no chosen columns is
        // not wanted.
        if (Fields.Count == 0)
            Fields = [.. DefaultFields];
        // The negated test also catches NaN, which a plain "<= 0" check would let through.
        if (!(TextHeight > 0))
            TextHeight = 2.5;
        if (!(Scale > 0))
            Scale = 1;
        // Older saved settings can deserialize these as null even with initializers.
        Title ??= "";
        Spares ??= [];
    }

    /// <summary>Display heading per column.</summary>
    public static string Heading(string field) => field switch
    {
        "Circuit" => "Circuit", "Description" => "Description", "Phases" => "Phase", "Protection" => "Protection",
        "Cable" => "Cable", "Length" => "Length [m]", "Installed" => "Installed [kW]", "Demand" => "Demand [kW]",
        "Current" => "I_B [A]", "Drop" => "ΔU [%]", "TotalDrop" => "ΔU total [%]", "Ik1" => "Ik1 end [kA]",
        "Control" => "Control", _ => "Check",
    };

    /// <summary>Parses a stored field list (`;`, `,` or space separated column keys, in their canonical case). Null when it names no known column.</summary>
    public static List<string>? ParseFields(string text)
    {
        // Entries are trimmed and blanks removed, so "Cable, Length;;Drop" yields three fields;
        // unknown names are dropped silently.
        List<string> fields = [.. text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => AllFields.FirstOrDefault(a => a.Equals(f, StringComparison.OrdinalIgnoreCase))).OfType<string>().Distinct()];
        return fields.Count > 0 ? fields : null;
    }
}
