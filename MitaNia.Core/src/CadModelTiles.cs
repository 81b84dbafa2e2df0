using System.Globalization;

namespace MitaNia.Core;

/// <summary>The model-space drawing area split into tiles, all peers of ONE shared
/// model space: splitting a tile into 2/3/4, joining two adjacent tiles back into
/// one, collapsing to a single tile and toggling back, named configurations,
/// storage in the document's variables and a text report of the configurations.
///
/// Consumers go through <see cref="Active"/> and are notified by
/// <see cref="Revision"/>.</summary>
public sealed class CadModelTiles
{
    /// <summary>
    /// Names compare case-insensitively, so "Plan" and "PLAN" refer to the same saved
    /// configuration.
    /// </summary>
    private readonly Dictionary<string, (List<CadModelTile> Tiles, int Active)> _named =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the multi-tile stack that Single left behind. Every split, join, restore or load
    /// clears it, so Toggle cannot bring back a stale layout.
    /// </summary>
    private (List<CadModelTile> Tiles, int Active)? _toggled;
    /// <summary>
    /// Id 0 belongs to the initial tile, so allocation begins at 1.
    /// </summary>
    private int _nextId = 1;
    private const string Saved106 = "MODELTILES106:";

    /// <summary>
    /// Never empty: every path that replaces the stack installs at least one tile, which Current
    /// and the clamps rely on.
    /// </summary>
    public List<CadModelTile> Tiles { get; private set; } = new() { new CadModelTile { X1 = 1, Y1 = 1 } };
    public int Active { get; private set; }

    /// <summary>When set, a split divides a full-screen copy of the current tile
    /// and replaces the whole stack; otherwise only the active tile is divided.</summary>
    public bool SplitDisplay { get; set; }
    /// <summary>
    /// Bumped on every visible change, so consumers compare it against their last seen value rather
    /// than subscribing to events.
    /// </summary>
    public int Revision { get; private set; }

    public int? PickedTile { get; set; }

    public bool IsSingle => Tiles.Count == 1;
    public CadModelTile Current => Tiles[Active];

    /// <summary>Switching the active tile moves no tiles and repartitions nothing,
    /// so it stays a plain consumer notification.</summary>
    public void SetActive(int index)
    {
        // Picking the tile that is already active is a no-op and does not bump Revision.
        if (index < 0 || index >= Tiles.Count || index == Active) return;
        Active = index;
        Revision++;
    }

    public int IndexAt(double x, double y)
    {
        for (var i = 0; i < Tiles.Count; i++)
            if (Tiles[i].Contains(x, y)) return i;
        // A point outside every tile falls back to the active tile instead of returning a "none"
        // value.
        return Active;
    }

    /// <summary>Divides the current tile into 2, 3 or 4 tiles in the given
    /// arrangement; the new tiles get fresh ids and keep the current view.</summary>
    public void Split(int count, string arrangement = "")
    {
        if (count < 2 || count > 4) throw new ArgumentOutOfRangeException(nameof(count));
        // With SplitDisplay set, the split works on a full-screen copy, so the result fills the
        // whole area whatever size the current tile had.
        var source = SplitDisplay ? Current.With(0, 0, 1, 1) : Current;
        // Each call takes the next id, so the tiles in one split get consecutive ids in the order
        // they are listed.
        CadModelTile T(double a, double o, double s, double t) =>
            source.With(a, o, s, t, _nextId++);
        var x0 = source.X0; var y0 = source.Y0; var x1 = source.X1; var y1 = source.Y1;
        var mx = (x0 + x1) / 2; var my = (y0 + y1) / 2;
        // Third lines for three-way splits: across 0..1 these are 1/3 and 2/3.
        var mx1 = x0 + (x1 - x0) / 3; var mx2 = x0 + 2 * (x1 - x0) / 3;
        var my1 = y0 + (y1 - y0) / 3; var my2 = y0 + 2 * (y1 - y0) / 3;
        // Arrangement matching ignores case, and an unknown word falls through to the default
        // layout for that count. Tiles are listed top before bottom, left before right.
        var (split, activeIndex) = (count, arrangement.ToUpperInvariant()) switch
        {
            (2, "HORIZONTAL") => (new[] { T(x0, my, x1, y1), T(x0, y0, x1, my) }, 0),
            (2, _) => (new[] { T(x0, y0, mx, y1), T(mx, y0, x1, y1) }, 0),
            (3, "HORIZONTAL") => (new[] { T(x0, my2, x1, y1), T(x0, my1, x1, my2), T(x0, y0, x1, my1) }, 0),
            (3, "VERTICAL") => (new[] { T(x0, y0, mx1, y1), T(mx1, y0, mx2, y1), T(mx2, y0, x1, y1) }, 0),
            (3, "ABOVE") => (new[] { T(x0, my, x1, y1), T(x0, y0, mx, my), T(mx, y0, x1, my) }, 0),
            (3, "BELOW") => (new[] { T(x0, my, mx, y1), T(mx, my, x1, y1), T(x0, y0, x1, my) }, 2),
            (3, "LEFT") => (new[] { T(x0, y0, mx, y1), T(mx, my, x1, y1), T(mx, y0, x1, my) }, 0),
            (3, _) => (new[] { T(x0, my, mx, y1), T(x0, y0, mx, my), T(mx, y0, x1, y1) }, 2),
            (_, _) => (new[] { T(x0, my, mx, y1), T(mx, my, x1, y1), T(x0, y0, mx, my), T(mx, y0, x1, my) }, 0),
        };

        // The split replaces the whole stack here; in the other branch it replaces only the active
        // tile.
        if (SplitDisplay)
        {
            Tiles = split.ToList();
            Active = activeIndex;
        }
        else
        {
            var at = Active;
            Tiles.RemoveAt(at);
            Tiles.InsertRange(at, split);
            // Active is an offset into the inserted tiles, so the chosen tile of the split becomes
            // active.
            Active = at + activeIndex;
        }
        _toggled = null;
        Revision++;
    }

    /// <summary>Merges the dominant tile with another that shares a whole edge,
    /// and returns null on success, otherwise a user-facing error message.</summary>
    public string? Join(int dominant, int other)
    {
        if (dominant < 0 || other < 0 || dominant >= Tiles.Count || other >= Tiles.Count)
            return "Select a viewport.";
        if (dominant == other) return "Select a different viewport to join.";
        var a = Tiles[dominant];
        var b = Tiles[other];
        const double eps = 1e-9;
        bool Same(double p, double q) => Math.Abs(p - q) < eps;
        // The two tiles must have the same bottom and top and touch on the left or right, so the
        // union is still a rectangle.
        var sameBand = Same(a.Y0, b.Y0) && Same(a.Y1, b.Y1) && (Same(a.X1, b.X0) || Same(b.X1, a.X0));
        var sameColumn = Same(a.X0, b.X0) && Same(a.X1, b.X1) && (Same(a.Y1, b.Y0) || Same(b.Y1, a.Y0));
        if (!sameBand && !sameColumn)
            return "The joined viewport must be rectangular: select two viewports that share a whole edge.";

        // The dominant tile keeps its id and view; the other tile's view is dropped.
        var merged = a.With(
            Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0),
            Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));
        Tiles[dominant] = merged;
        Tiles.RemoveAt(other);
        // Active is looked up after the removal, since dropping a lower index shifts the merged
        // tile down by one.
        Active = Tiles.IndexOf(merged);
        _toggled = null;
        Revision++;
        return null;
    }

    /// <summary>Collapses the stack to one full-screen tile showing the current
    /// view; a multi-tile stack is remembered so <see cref="Toggle"/> can bring
    /// it back.</summary>
    public void Single()
    {
        // A single stack is not remembered, so collapsing twice keeps the first remembered layout.
        if (!IsSingle)
            _toggled = (Copy(Tiles), Active);
        var current = Current.With(0, 0, 1, 1);
        Tiles = new List<CadModelTile> { current };
        Active = 0; Revision++;
    }

    public bool Toggle()
    {
        if (!IsSingle) { Single(); return true; }
        // Returns false when there is no remembered layout to go back to.
        if (_toggled is not var (tiles, index)) return false;
        var current = Current;
        Tiles = Copy(tiles);
        Active = Math.Clamp(index, 0, Tiles.Count - 1);
        // The restored active tile takes on the view the single tile was zoomed to, so zooming
        // done while collapsed carries over.
        Tiles[Active].Center = current.Center;
        Tiles[Active].Height = current.Height;
        _toggled = null;
        Revision++;
        return true;
    }

    /// <summary>A name already present means <see cref="Save"/> will overwrite the
    /// existing configuration rather than add one.</summary>
    public bool HasName(string name) => _named.ContainsKey(name.Trim());

    /// <summary>
    /// Stores a copy, so later edits to the live tiles leave the saved configuration unchanged.
    /// </summary>
    public void Save(string name) =>
        _named[name.Trim()] = (Copy(Tiles), Active);

    public bool Restore(string name)
    {
        if (!_named.TryGetValue(name.Trim(), out var set)) return false;
        Tiles = Copy(set.Tiles);
        Active = Math.Clamp(set.Active, 0, Tiles.Count - 1);
        // Pushes the id counter past the restored ids so later splits cannot produce duplicates.
        _nextId = Math.Max(_nextId, Tiles.Max(t => t.Id) + 1);
        _toggled = null;
        Revision++;
        return true;
    }

    public bool Delete(string name) => _named.Remove(name.Trim());

    /// <summary>Writes a tile stack into the document's variables: the count, and
    /// per tile its corners, view center/height and saved view. Single stacks
    /// write no tile records at all.</summary>
    public static void Store106(CadDocument document, IReadOnlyList<CadModelTile> tiles)
    {
        // The "R" format round-trips a double exactly, so a reload returns the same corners.
        static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        // Every old key is removed first, so a smaller stack leaves no stale tile records behind.
        foreach (var key in document.Variables.Keys.Where(k =>
            k.StartsWith(Saved106, StringComparison.OrdinalIgnoreCase)).ToList())
            document.Variables.Remove(key);
        if (tiles.Count < 2) return;

        document.Variables["MODELTILES106:COUNT"] =
            tiles.Count.ToString(CultureInfo.InvariantCulture);
        for (var i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            var view = tile.View106;
            document.Variables[Saved106 + i] = string.Join(";",
                F(tile.X0), F(tile.Y0), F(tile.X1), F(tile.Y1),
                F(tile.Center.X), F(tile.Center.Y), F(tile.Center.Z), F(tile.Height),
                view is null ? "" : string.Join("|",
                    F(view.Direction.X), F(view.Direction.Y), F(view.Direction.Z),
                    F(view.Center.X), F(view.Center.Y), F(view.Center.Z),
                    F(view.Height), F(view.Twist), view.Style ?? ""));
        }
    }

    public bool Restore106(CadDocument document)
    {
        static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // Counts above 64 are refused, which also caps how many keys the loop below will read.
        if (!document.Variables.TryGetValue("MODELTILES106:COUNT", out var raw) ||
            !int.TryParse(raw, out var count) || count < 2 || count > 64)
            return false;
        var loaded = new List<CadModelTile>();
        try
        {
            for (var i = 0; i < count; i++)
            {
                var v = document.Variables[Saved106 + i].Split(';');
                CadSavedView77? view = null;
                // An empty ninth field means the tile has no saved 3D view; an empty style field
                // loads as null.
                if (v.Length > 8 && v[8].Length > 0)
                {
                    var p = v[8].Split('|');
                    if (p is { Length: >= 8 })
                        view = new CadSavedView77(
                            new CadPoint(D(p[0]), D(p[1]), D(p[2])),
                            new CadPoint(D(p[3]), D(p[4]), D(p[5])),
                            D(p[6]), D(p[7]), p.Length > 8 && p[8].Length > 0 ? p[8] : null);
                }
                // Stored ids are not kept: loaded tiles get fresh ids from the counter.
                loaded.Add(new CadModelTile
                {
                    Id = _nextId++,
                    X0 = D(v[0]), Y0 = D(v[1]), X1 = D(v[2]), Y1 = D(v[3]),
                    Center = new CadPoint(D(v[4]), D(v[5]), D(v[6])),
                    Height = D(v[7]), View106 = view,
                });
            }
        }
        catch (Exception exception) when (
            exception is FormatException or KeyNotFoundException or IndexOutOfRangeException)
        {
            // Any missing key, short record or unparsable number rejects the whole load and leaves
            // the current tiles untouched.
            return false;
        }
        // The negated comparisons also reject NaN corners, which would fail X1 > X0.
        if (loaded.Any(t => !(t.X1 > t.X0) || !(t.Y1 > t.Y0))) return false;
        Tiles = loaded;
        Active = 0;
        _toggled = null;
        Revision++;
        return true;
    }

    /// <summary>Reports the current tile configuration and the named ones whose
    /// names match the pattern: each tile's id and corners.</summary>
    public string Describe(string pattern = "*")
    {
        var text = new System.Text.StringBuilder("Current configuration:");
        void Dump(List<CadModelTile> tiles, int active)
        {
            for (var i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];
                text.Append("\n  id# ").Append(tile.Id.ToString(CultureInfo.InvariantCulture)).Append(i == active ? " (current)" : "");
                text.Append("\n   corners: ").Append(Fmt(tile.X0)).Append(',').Append(Fmt(tile.Y0))
                    .Append("   ").Append(Fmt(tile.X1)).Append(',').Append(Fmt(tile.Y1));
            }
        }
        Dump(Tiles, Active);
        // The listing is in case-insensitive name order, matched against the wildcard pattern.
        foreach (var name in Names.Where(n => CadCommands.Wildcard(n, pattern)))
        {
            text.Append("\n").Append("Configuration ").Append(name).Append(':');
            Dump(_named[name].Tiles, _named[name].Active);
        }
        return text.ToString();
    }

    public IEnumerable<string> Names => _named.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

    private static List<CadModelTile> Copy(List<CadModelTile> tiles) =>
        tiles.Select(t => t.With(t.X0, t.Y0, t.X1, t.Y1)).ToList();

    internal static double DD(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    internal static string Fmt(double v) => v.ToString("0.0000", CultureInfo.InvariantCulture);
}
