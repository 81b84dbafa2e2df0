namespace MitaNia.Core;

using System.Globalization;

/// <summary>
/// A live DCL dialog made by new_dialog from a parsed definition. It holds each keyed tile's
/// value, list items, image drawing and mode while the LISP program and the host dialog (see
/// <see cref="CadLispHost.ShowDclDialog"/>) work on it. The host reports control events through
/// <see cref="Raise"/>, which runs <see cref="Action"/>.
/// </summary>
public sealed class CadDclSession
{
    private readonly Dictionary<string, TileState> _tiles = new(StringComparer.Ordinal);
    private (TileState Tile, int Operation, int Index)? _list;
    private TileState? _image;

    public CadDclSession(CadDclTile definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition;
        Collect(definition, null);
        // A radio cluster's value is the key of its chosen button, so a button declared with
        // value "1" selects itself in its cluster.
        foreach (var tile in _tiles.Values)
            if (tile.Cluster is { } cluster && tile.Value == "1") cluster.Value = tile.Key;
    }

    /// <summary>One keyed tile of the dialog and its current state.</summary>
    public sealed class TileState
    {
        internal TileState(string key, CadDclTile definition, TileState? cluster)
        {
            Key = key;
            Definition = definition;
            Cluster = cluster;
            Value = definition.Attributes.GetValueOrDefault("value") ?? "";
            Enabled = definition.Attributes.GetValueOrDefault("is_enabled") != "false";
            // Image sizes are virtual pixels: 16 per character height and 8 per character width;
            // a missing width follows the height through aspect_ratio.
            double height = Number(definition.Attributes.GetValueOrDefault("height"), 10);
            double ratio = Number(definition.Attributes.GetValueOrDefault("aspect_ratio"), 0);
            double width = definition.Attributes.ContainsKey("width") || ratio <= 0
                ? Number(definition.Attributes.GetValueOrDefault("width"), 20) * 8
                : height * 16 * ratio;
            ImageWidth = Math.Max(1, (int)Math.Round(width));
            ImageHeight = Math.Max(1, (int)Math.Round(height * 16));
        }

        public string Key { get; }
        public CadDclTile Definition { get; }
        /// <summary>The radio cluster a radio button belongs to; null for other tiles.</summary>
        public TileState? Cluster { get; }
        public string Value { get; internal set; }
        public bool Enabled { get; internal set; }
        /// <summary>Flipped by mode_tile 4 (image highlight).</summary>
        public bool Highlighted { get; internal set; }
        public int ImageWidth { get; }
        public int ImageHeight { get; }
        /// <summary>The items of a list_box or popup_list.</summary>
        public List<string> Items { get; } = [];
        /// <summary>The drawing of an image or image_button, in drawing order.</summary>
        public List<CadDclImageCommand> Image { get; } = [];

        private static double Number(string? text, double fallback) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : fallback;
    }

    public CadDclTile Definition { get; }
    public IReadOnlyDictionary<string, TileState> Tiles => _tiles;
    public bool IsDone { get; private set; }
    /// <summary>The status given to done_dialog (or by the host when it closed the dialog).</summary>
    public int Result { get; private set; }
    /// <summary>The tile key that mode_tile 2 or 3 gave the focus to.</summary>
    public string? Focus { get; private set; }
    /// <summary>Runs the LISP side of a control event: key, value and reason.</summary>
    public Action<string, string, int>? Action { get; set; }
    /// <summary>The exception a callback raised, kept for start_dialog to rethrow.</summary>
    public Exception? Failure { get; private set; }
    public string? Error { get; private set; }

    public TileState Tile(string key) =>
        _tiles.TryGetValue(key, out var tile) ? tile : throw new CadLispException($"The dialog has no tile \"{key}\".");

    public void Done(int status)
    {
        IsDone = true;
        Result = status;
    }

    /// <summary>A list or image must be closed (end_list, end_image) before the dialog goes on.</summary>
    public void RequireBalanced()
    {
        if (_list is not null) throw new CadLispException("start_list needs end_list first.");
        if (_image is not null) throw new CadLispException("start_image needs end_image first.");
    }

    public string SetValue(string key, string value)
    {
        var tile = Tile(key);
        tile.Value = value;
        if (CadDclParser.RadioClusters.Contains(tile.Definition.Type))
        {
            // Setting a cluster chooses the button with that key and clears the others.
            foreach (var button in _tiles.Values.Where(t => t.Cluster == tile)) button.Value = button.Key == value ? "1" : "0";
        }
        else if (tile.Cluster is { } cluster && value == "1")
        {
            foreach (var button in _tiles.Values.Where(t => t.Cluster == cluster && t != tile)) button.Value = "0";
            cluster.Value = key;
        }
        return value;
    }

    /// <summary>mode_tile: 0 enable, 1 disable, 2 focus, 3 select the edit text, 4 flip the image
    /// highlight.</summary>
    public void Mode(string key, int mode)
    {
        var tile = Tile(key);
        switch (mode)
        {
            case 0: tile.Enabled = true; break;
            case 1: tile.Enabled = false; break;
            case 2 or 3: Focus = key; break;
            case 4: tile.Highlighted = !tile.Highlighted; break;
            default: throw new CadLispException("mode_tile needs a mode from 0 to 4.");
        }
    }

    /// <summary>start_list: operation 1 changes the item at index, 2 appends, 3 starts a new list.</summary>
    public string StartList(string key, int operation, int index)
    {
        RequireBalanced();
        var tile = Tile(key);
        if (tile.Definition.Type is not ("list_box" or "popup_list")) throw new CadLispException("start_list needs a list_box or popup_list.");
        if (operation is < 1 or > 3) throw new CadLispException("start_list needs operation 1, 2 or 3.");
        if (operation == 3) tile.Items.Clear();
        _list = (tile, operation, index);
        return key;
    }

    public string AddList(string item)
    {
        if (_list is not { } list) throw new CadLispException("add_list needs start_list first.");
        if (list.Operation == 1)
        {
            if (list.Index < 0 || list.Index >= list.Tile.Items.Count) throw new CadLispException("add_list: the list has no item at that index.");
            list.Tile.Items[list.Index] = item;
            _list = list with { Index = list.Index + 1 };
        }
        else list.Tile.Items.Add(item);
        return item;
    }

    public void EndList()
    {
        if (_list is null) throw new CadLispException("end_list needs start_list first.");
        _list = null;
    }

    public string StartImage(string key)
    {
        RequireBalanced();
        var tile = Tile(key);
        if (tile.Definition.Type is not ("image" or "image_button")) throw new CadLispException("start_image needs an image tile.");
        _image = tile;
        return key;
    }

    /// <summary>fill_image or vector_image; returns the colour as AutoLISP does.</summary>
    public int DrawImage(CadDclImageCommand command)
    {
        if (_image is null) throw new CadLispException("fill_image and vector_image need start_image first.");
        if (!IsColor(command.Color)) throw new CadLispException("Unsupported image color; use ACI 0–255 or -2/-15/-16/-18.");
        _image.Image.Add(command);
        return command.Color;
    }

    public void EndImage()
    {
        if (_image is null) throw new CadLispException("end_image needs start_image first.");
        _image = null;
    }

    /// <summary>The host reports a control event: the tile takes the value and the LISP action
    /// runs. A failing action closes the dialog and is kept for start_dialog.</summary>
    public void Raise(string key, string value, int reason)
    {
        if (IsDone) return;
        SetValue(key, value);
        try { Action?.Invoke(key, value, reason); }
        catch (Exception exception)
        {
            Failure = exception;
            Error = exception.Message;
            Done(0);
        }
    }

    /// <summary>Tiles that take input and so may carry an action.</summary>
    public static bool IsInteractive(string tileType) => tileType is "button" or "edit_box" or "toggle" or "list_box"
        or "popup_list" or "slider" or "image_button" or "radio_button" or "radio_row" or "radio_column"
        or "boxed_radio_row" or "boxed_radio_column";

    /// <summary>ACI 0–255 or one of the dialog colours -2, -15, -16 and -18.</summary>
    public static bool IsColor(int color) => color is >= 0 and <= 255 or -2 or -15 or -16 or -18;

    private void Collect(CadDclTile tile, TileState? cluster)
    {
        TileState? state = null;
        if (tile.Key is { Length: > 0 } key && !_tiles.ContainsKey(key))
            _tiles[key] = state = new TileState(key, tile, tile.Type == "radio_button" ? cluster : null);
        var inner = CadDclParser.RadioClusters.Contains(tile.Type) ? state : cluster;
        foreach (var child in tile.Children) Collect(child, inner);
    }
}
