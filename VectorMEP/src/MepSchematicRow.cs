using System.Collections.Generic;

namespace VectorMEP;

/// One printable row of the riser diagram. Both the drawing and its
/// schedule pivot the same rows. <see cref="Spare"/> rows only show their
/// identifying columns; <see cref="Control"/> carries contactor/timer
/// entries verbatim.
public sealed record MepSchematicRow(string Circuit, string Description,
    string Phases, string Protection, MepProtectionKind? Kind, string Cable,
    double Length, double Installed, double Demand, double Current,
    double Drop, double TotalDrop, double Ik1, int Warnings, int Count = 1,
    string Feeds = "", bool Spare = false, string Control = "")
{
    /// <summary>Text for a schedule column; numeric columns use the
    /// drawing's own formats so both always agree.</summary>
    public string Value(string field)
    {
        // A spare row has no engineered values: only circuit, description,
        // phases and protection are shown, every other column is blank.
        if (Spare)
            return field switch
            {
                "Circuit" => Circuit,
                "Description" => Description,
                "Phases" => Phases,
                "Protection" => Protection,
                _ => "",
            };

        // Formatting always uses the invariant culture, so the decimal separator is a dot whatever
        // the machine's locale and the schedule text stays identical across systems. For example,
        // 1234.5 with "0.00" gives "1234.50".
        static string N(double v, string f) => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
        // Installed and Demand are divided by 1000 before formatting, so 12500 prints as "12.50".
        // Length and Ik1 print blank when zero or negative. Any field name not matched here,
        // including misspelled ones, falls through to the warnings column and yields "OK" or "!
        // n".
        return field switch
        {
            "Control" => Control,
            "Circuit" => Circuit,
            "Description" => (Feeds.Length > 0 ? "→ " + Feeds + (Description.Length > 0 ? " " + Description : "") : Description)
                + (Count > 1 ? $" ({Count}×)" : ""),
            "Phases" => Phases,
            "Protection" => Protection,
            "Cable" => Cable,
            "Length" => Length > 0 ? N(Length, "0.#") : "",
            "Installed" => N(Installed / 1000d, "0.00"),
            "Demand" => N(Demand / 1000d, "0.00"),
            "Current" => N(Current, "0.0"),
            "Drop" => N(Drop, "0.00"),
            "TotalDrop" => N(TotalDrop, "0.00"),
            "Ik1" => Ik1 > 0 ? N(Ik1, "0.00") : "",
            _ => Warnings == 0 ? "OK" : $"! {Warnings}",
        };
    }
}

/// All schematic data for one board, pivoted once so the diagram and its
/// schedule never duplicate lookups or disagree.
public sealed record MepSchematicData(string Board, string Title,
    List<string> Info, MepSchematicRow Incoming, List<MepSchematicRow> Rows);
