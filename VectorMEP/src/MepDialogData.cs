namespace VectorMEP;

/// <summary>One part in the Replace dialog's test grid: what it is now, what it becomes, and how
/// the test went ("OK", "Adjusted" or "Problem") with a note why.</summary>
public sealed record MepReplaceRow(Guid Id, string Part, string Before, string After, string Status, string Note);

/// <summary>
/// Parallel pipes into a chamber (spec 25.2): the series, each pipe's system and nominal size, the
/// distance between neighbours, the height, which side the bundle lies on and what follows a
/// vertical. <see cref="Last"/> marks the answer that ends the run of pipes.
/// </summary>
public sealed record MepParallelChoice(string Series, List<(string System, double Dn)> Pipes, double Distance, double Elevation)
{
    /// <summary>The distance between pipe i and pipe i + 1, one per gap; empty when all are <see cref="Distance"/>.</summary>
    public List<double> Distances { get; init; } = [];
    public MepBundleSide Side { get; init; }
    public MepAfterVertical AfterVertical { get; init; }
    public bool Last { get; init; }

    /// <summary>The distance between pipe i and pipe i + 1.</summary>
    public double Gap(int index) => index < Distances.Count ? Distances[index] : Distance;
}

/// <summary>A question card: a heading over choices (each optionally with a picture key such as
/// "fh:Spiral", "angle:45" or "split:Insert"), named fields, and the OK text.</summary>
public sealed class MepAsk
{
    public string Title { get; init; } = "";
    public string Heading { get; init; } = "";
    public string Hint { get; init; } = "";
    public string FieldsHeading { get; init; } = "";
    public string OkText { get; init; } = "OK";
    /// <summary>The key of the choice ticked when the card opens.</summary>
    public string Chosen { get; init; } = "";
    public List<MepAskChoice> Choices { get; init; } = [];
    public List<MepAskField> Fields { get; init; } = [];
}

/// <summary>One choice of a question card.</summary>
public sealed record MepAskChoice(string Key, string Title, string Hint = "", string? Picture = null);

/// <summary>One field of a question card. A unit makes it a number of 0 or more; a file filter
/// gives it a browse button.</summary>
public sealed record MepAskField(string Key, string Label, string Value = "", string Unit = "", string? File = null, bool Required = false);
