namespace VectorMEP;

using System.Globalization;
using MitaNia.Core;

/// <summary>A request to the running index: what to do, under which formats, and to which rows.</summary>
public sealed record MepIndexRequest(
  MepIndexAction Action,
  List<MepIndexFormat> Formats,
  string Format = "",
  MepIndexNumbering Numbering = MepIndexNumbering.FirstFree,
  int Number = 1,
  IReadOnlyList<Guid>? Rows = null,
  int NewFirst = 1,
  bool Compact = true);

/// <summary>The "index" VectorMEP stamps on every product it places — a running number under a
/// named format, kept in the part's extended data.</summary>
public static class MepRunningIndex
{
  public const string App = "VECTORMEPINDEX";

  /// <summary>The index a part carries, or null where it has none.</summary>
  public static MepIndex? Of(CadDocument document, CadEntity entity)
  {
    var rows = CadXData.Get(document, entity.Id, App);
    // Fewer than three rows, or a number that does not parse with the invariant culture, counts as
    // no index rather than an error.
    return rows is null || rows.Count < 3 ||
      !int.TryParse(rows[2].Item2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
        ? null
        : new MepIndex(rows[1].Item2, value);
  }

  /// <summary>Stamps — or, given null, clears — a part's index.</summary>
  public static void Set(CadDocument document, CadEntity entity, MepIndex? index) =>
    CadXData.Set(document, entity.Id, App, index is { } v
      ? new[] { (1000, "VMINDEX1"), (1000, v.Format), (1070, v.Number.ToString(CultureInfo.InvariantCulture)) }
      : null);

  /// <summary>The text a part reads as — its number through its format's mask and, where the
  /// format is gone, just the number.</summary>
  public static string? Text(CadDocument document, CadEntity entity)
  {
    if (Of(document, entity) is not { } index) return null;
    var format = MepProject.Of(document).IndexFormats
      .FirstOrDefault(f => f.Name.Equals(index.Format, StringComparison.OrdinalIgnoreCase));
    // A part whose format was removed from the project still shows its bare number instead of
    // dropping out.
    return format?.Text(index.Number) ?? index.Number.ToString(CultureInfo.InvariantCulture);
  }

  /// <summary>The numbers in use under a format — passed over to find a free one. A per-system
  /// format only cares about the parts of its own system.</summary>
  public static HashSet<int> Used(CadDocument document,
    IEnumerable<(CadEntity Entity, MepPart Part)> parts, MepIndexFormat format, string? system)
  {
    var used = new HashSet<int>();
    foreach (var (entity, part) in parts)
    {
      if (Of(document, entity) is not { } index
        || !index.Format.Equals(format.Name, StringComparison.OrdinalIgnoreCase)) continue;
      // A null system matches no part here, so a per-system format with no system given finds
      // nothing in use.
      if (format.PerSystem && !part.System.Equals(system, StringComparison.OrdinalIgnoreCase)) continue;
      used.Add(index.Number);
    }
    return used;
  }

  /// <summary>The first number at or above the asked that nothing else carries.</summary>
  public static int NextFree(HashSet<int> used, int from)
  {
    var number = from;
    while (used.Contains(number)) number++;
    return number;
  }

  /// <summary>Every indexed part for one table, ordered by format, then number, then system.</summary>
  public static List<MepIndexRow> Rows(CadDocument document,
    IEnumerable<(CadEntity Entity, MepPart Part)> parts)
  {
    var project = MepProject.Of(document);
    var rows = new List<MepIndexRow>();
    foreach (var (entity, part) in parts)
    {
      if (Of(document, entity) is not { } index) continue;
      var format = project.IndexFormats
        .FirstOrDefault(f => f.Name.Equals(index.Format, StringComparison.OrdinalIgnoreCase));
      rows.Add(new MepIndexRow(entity.Id,
        format?.Text(index.Number) ?? index.Number.ToString(CultureInfo.InvariantCulture),
        index.Format, index.Number, MepCalc.KindName(part), part.System, format?.Group ?? ""));
    }
    // Format and system are sorted ignoring case, to match how formats are looked up.
    return rows.OrderBy(r => r.Format, StringComparer.OrdinalIgnoreCase)
      .ThenBy(r => r.Number).ThenBy(r => r.System, StringComparer.OrdinalIgnoreCase).ToList();
  }

  /// <summary>The numbers as comma separated ranges — 1, 2, 5, 7–9 — rather than listing each
  /// one.</summary>
  public static string Ranges(IEnumerable<int> numbers)
  {
    // Duplicates are removed first, otherwise a repeated number would break the run check and show
    // up twice.
    var sorted = numbers.Distinct().Order().ToList();
    var parts = new List<string>();
    for (var i = 0; i < sorted.Count;)
    {
      var last = i;
      while (last + 1 < sorted.Count && sorted[last + 1] == sorted[last] + 1) last++;
      parts.Add(last == i
        ? sorted[i].ToString(CultureInfo.InvariantCulture)
        : $"{sorted[i]}–{sorted[last]}");
      i = last + 1;
    }
    return string.Join(", ", parts);
  }

  /// <summary>What to write, part by part. Chosen parts that carry an index are taken per format;
  /// a per-system format runs each system apart. Compact closes ranks from the first number,
  /// otherwise the run is shifted so its lowest number becomes the first.</summary>
  public static Dictionary<CadEntity, int> Renumber(CadDocument document,
    IReadOnlyList<(CadEntity Entity, MepPart Part)> chosen, int first, bool compact)
  {
    var project = MepProject.Of(document);
    // Keyed by reference, so two entity objects that compare equal still get separate numbers.
    var numbers = new Dictionary<CadEntity, int>(ReferenceEqualityComparer.Instance);
    var annotated = chosen
      .Select((p, order) => (p.Entity, p.Part, Index: Of(document, p.Entity), order))
      .Where(a => a.Index is not null)
      .ToList();
    foreach (var byFormat in annotated.GroupBy(a => a.Index!.Value.Format,
      StringComparer.OrdinalIgnoreCase))
    {
      var format = project.IndexFormats
        .FirstOrDefault(f => f.Name.Equals(byFormat.Key, StringComparison.OrdinalIgnoreCase));
      var perSystem = format?.PerSystem ?? false;
      // System names are upper-cased with the invariant culture so that grouping matches the
      // case-insensitive comparisons used elsewhere. A format that is not per-system, or one no
      // longer in the project, puts all its parts in one group.
      foreach (var bySystem in byFormat.GroupBy(a => perSystem ? a.Part.System.ToUpperInvariant() : ""))
      {
        // Equal numbers keep the order in which the parts were chosen, so duplicates are
        // renumbered predictably rather than by hash order.
        var ordered = bySystem.OrderBy(a => a.Index!.Value.Number).ThenBy(a => a.order).ToList();
        // The lowest number in the group is the anchor for a shift; the group is never empty,
        // since GroupBy yields only groups with members. Example: numbers 4, 6, 9 with first 1
        // become 1, 3, 6.
        var firstWas = ordered[0].Index!.Value.Number;
        var next = first;
        foreach (var item in ordered)
        {
          numbers[item.Entity] = compact
            ? next++ // closing ranks: in their present order
            : item.Index!.Value.Number - firstWas + first; // shifting: gaps kept
        }
      }
    }
    return numbers;
  }
}
