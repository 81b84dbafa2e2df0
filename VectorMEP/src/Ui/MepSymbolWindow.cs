/*
 * A modal WPF dialog for choosing the plan symbol of one product group. The group list on the
 * left, the series check boxes and the Select and Cancel buttons all lead into one loop: changing
 * the group or a series box calls Fill to rebuild the tiles, and clicking a tile sets _current and
 * calls Mark to highlight it and enable Select. Accept copies _current into Chosen and closes with
 * DialogResult true. Other groups can be browsed, but their tiles are dimmed and cannot be picked.
 * Paint is static so other views can draw a symbol too.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VectorMEP.Ui;

/// <summary>
/// Chooses the plan symbol of one product, with a picture rather than a list,
/// filtered by series.
/// </summary>
internal sealed class MepSymbolWindow : Window
{
    /// <summary>
    /// The project supplies SymbolSeries, which Fill uses to find the series default tile.
    /// </summary>
    private readonly MepProject _project;
    /// <summary>
    /// _group is the product's own group and never changes; _shown follows the group list and only
    /// decides which tiles are listed.
    /// </summary>
    private readonly MepSymbolGroup _group;
    private readonly ListBox _groups = new() { BorderThickness = new Thickness(0) };
    private readonly WrapPanel _tiles = new();
    /// <summary>
    /// Maps each series code to its filter box; a symbol whose series has no box here is never
    /// listed.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _series = [];
    private readonly TextBlock _hint = MepTheme.Hint("");
    private readonly Button _select;
    /// <summary>
    /// The id of the highlighted choice: null means nothing is chosen, and an empty id means the
    /// series default tile.
    /// </summary>
    private string? _current;
    private MepSymbolGroup _shown;

    public string? Chosen { get; private set; }

    public MepSymbolWindow(MepProject project, MepSymbolGroup group, string? current)
    {
        _project = project;
        _group = group;
        _shown = group;
        _current = current;
        Title = "Vector MEP – Plan Symbol";
        Width = 860;
        Height = 560;
        MinWidth = 640;
        MinHeight = 400;
        MepTheme.Apply(this);
        // _select must exist before Build runs, because Build wires its Click handler.
        _select = MepTheme.Button("Select", 100, accent: true);
        Content = Build();

        // every group with its symbol count; the chosen one opens straight away
        foreach (var g in Enum.GetValues<MepSymbolGroup>())
            _groups.Items.Add(new ListBoxItem
            {
                Content = MepTheme.Item(MepSymbols.Title(g),
                    MepSymbols.All.Count(s => s.Group == g).ToString(CultureInfo.InvariantCulture)),
                Tag = g,
                Padding = new Thickness(10, 3, 4, 3),
            });
        // Build has already attached SelectionChanged, so setting the selection here triggers the
        // first Fill.
        _groups.SelectedItem = _groups.Items.Cast<ListBoxItem>()
            .First(i => (MepSymbolGroup)i.Tag! == group);
    }

    private FrameworkElement Build()
    {
        var grid = new Grid { Margin = new Thickness(14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        grid.Children.Add(new Border
        {
            BorderBrush = MepTheme.Line,
            BorderThickness = new Thickness(1),
            Child = _groups,
        });
        // Only an item tagged with a group switches the view; the chosen tile in _current is kept
        // across group changes.
        _groups.SelectionChanged += (_, _) =>
        {
            if (_groups.SelectedItem is ListBoxItem { Tag: MepSymbolGroup g })
            {
                _shown = g;
                Fill();
            }
        };

        var right = new DockPanel();
        var filter = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        filter.Children.Add(new TextBlock
        {
            Text = "Series",
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        foreach (var s in MepSymbols.Series)
        {
            // Every series starts checked, so nothing is filtered out at first.
            var box = new CheckBox { Content = s == "GEN" ? "GEN (generic)" : s, IsChecked = true,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            box.Checked += (_, _) => Fill();
            box.Unchecked += (_, _) => Fill();
            _series[s] = box;
            filter.Children.Add(box);
        }
        DockPanel.SetDock(filter, Dock.Top);
        right.Children.Add(filter);

        var scroller = new ScrollViewer
        {
            Content = _tiles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        right.Children.Add(new Border
        {
            BorderBrush = MepTheme.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Child = scroller,
        });
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        _select.Click += (_, _) => Accept();
        buttons.Children.Add(_select);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.Margin = new Thickness(0);
        bottom.Children.Add(_hint);
        Grid.SetRow(bottom, 1);
        Grid.SetColumnSpan(bottom, 3);
        grid.Children.Add(bottom);

        return grid;
    }

    private void Fill()
    {
        _tiles.Children.Clear();
        // The default tile and the selectable hint appear only while the product's own group is
        // shown.
        var own = _shown == _group;
        if (own)
        {
            // the series default first
            var def = MepSymbols.Default(_group, _project.SymbolSeries);
            // If there is no default for this group and series, no default tile is added and only
            // the listed symbols remain.
            if (def is not null)
                _tiles.Children.Add(Tile("", def,
                    "Series default (" + _project.SymbolSeries + ")", def.Name));
        }
        // A symbol is listed when it belongs to the shown group and its series box is checked.
        foreach (var s in MepSymbols.All.Where(s => s.Group == _shown
            && _series.TryGetValue(s.Series, out var chk) && chk.IsChecked == true))
            _tiles.Children.Add(Tile(s.Id, s, s.Name, s.Id));
        _hint.Text = own
            ? "Parts drawn from now on show the symbol; components already drawn follow when it is saved."
            : "Only a symbol of " + MepSymbols.Title(_group).ToLowerInvariant()
                + " can be chosen for this product.";
        // The tiles were just recreated, so the highlight must be applied to them again.
        Mark();
    }

    /// <summary>
    /// The id goes into the tile's Tag, where Mark compares it with _current; the default tile
    /// passes an empty id.
    /// </summary>
    private Border Tile(string? id, MepSymbol symbol, string title, string caption)
    {
        var canvas = new Canvas { Width = 128, Height = 80, ClipToBounds = true };
        Paint(canvas, symbol, 128, 80);
        var stack = new StackPanel();
        stack.Children.Add(canvas);
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = caption,
            Foreground = MepTheme.Muted,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Tiles from another group are drawn at 55% opacity with an arrow cursor, and their clicks
        // are ignored below.
        var own = symbol.Group == _group;
        var tile = new Border
        {
            Width = 148,
            Margin = new Thickness(4),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            BorderBrush = MepTheme.Line,
            Background = MepTheme.Panel,
            Child = stack,
            Tag = id,
            Opacity = own ? 1 : 0.55,
            Cursor = own ? Cursors.Hand : Cursors.Arrow,
            ToolTip = title + " (" + (symbol.Series == "GEN" ? "generic" : symbol.Series) + ")",
        };
        tile.MouseLeftButtonDown += (_, e) =>
        {
            if (!own) return;
            _current = id;
            Mark();
            // A double click selects and confirms in one go, and Accept still checks that Select
            // is enabled.
            if (e.ClickCount == 2) Accept();
        };
        return tile;
    }

    private void Mark()
    {
        foreach (var tile in _tiles.Children.OfType<Border>())
        {
            // The highlight is shown only while the product's own group is on screen.
            var lit = (string?)tile.Tag == _current && _shown == _group;
            tile.BorderBrush = lit ? MepTheme.Accent : MepTheme.Line;
            tile.BorderThickness = new Thickness(lit ? 2 : 1);
        }
        // Select is enabled for the default (empty id) or for an id that Find resolves to the
        // product's group. A null or unknown starting id, or one from another group, leaves it
        // disabled until a tile is clicked.
        _select.IsEnabled = _current is not null
            && (_current.Length == 0 || MepSymbols.Find(_current)?.Group == _group);
    }

    private void Accept()
    {
        // This guard covers the double-click path, which bypasses the button.
        if (!_select.IsEnabled) return;
        Chosen = _current;
        DialogResult = true;
    }

    /// <summary>
    /// Draws a symbol into a canvas of the given size.
    /// </summary>
    internal static void Paint(Canvas canvas, MepSymbol symbol, double width, double height)
    {
        const double Inset = 4;
        var valve = symbol.Group is MepSymbolGroup.Valves;
        var cx = width / 2;
        var cy = height / 2;
        // Valves get a square box and other symbols a wide one. At 128×80 a valve gets half =
        // min(128, 80) × 0.38 = 30.4, making a 60.8 square. Any other symbol gets half = 46.08 and
        // hh = 17.6, making a 92.16×35.2 box.
        var half = valve ? Math.Min(width, height) * 0.38 : width * 0.36;
        var hh = valve ? half : height * 0.22;
        var brush = MepTheme.Brush("Ui56.Text");
        var muted = MepTheme.Muted;
        var accent = MepTheme.Accent;

        Add(new Rectangle { Width = 2 * half, Height = 2 * hh, Stroke = muted, StrokeThickness = 1 },
            cx - half, cy - hh);
        if (!valve)
        {
            // Non-valves get lead lines from each side inset out to the box edges, where their
            // ports sit.
            Seg(Inset, cy, cx - half, cy, muted, 1);
            Seg(cx + half, cy, width - Inset, cy, muted, 1);
        }
        // Stroke coordinates are in units of the half-sizes, centred on the box. A square symbol
        // uses the smaller half-size on both axes to keep its shape; in the 128×80 non-valve case
        // both scales become 17.6.
        var scaleX = symbol.Square ? Math.Min(half, hh) : half;
        var scaleY = symbol.Square ? scaleX : hh;
        foreach (var stroke in symbol.Strokes)
        {
            if (stroke is MepSymbolLine line)
            {
                // Y is subtracted because symbol coordinates point up while canvas coordinates
                // point down.
                Seg(cx + line.X1 * scaleX, cy - line.Y1 * scaleY,
                    cx + line.X2 * scaleX, cy - line.Y2 * scaleY, brush);
                continue;
            }
            // Any stroke kind other than a line or circle is skipped.
            if (stroke is not MepSymbolCircle dot) continue;
            // The radius follows the vertical scale, so a circle stays round even when scaleX and
            // scaleY differ.
            var r = dot.R * scaleY;
            Add(new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = brush, StrokeThickness = 1.3 },
                cx + dot.X * scaleX - r, cy - dot.Y * scaleY - r);
        }
        // a valve gets one port in the middle, everything else one at each end
        if (valve) Port(cx, cy);
        else { Port(cx - half, cy); Port(cx + half, cy); }

        void Seg(double x1, double y1, double x2, double y2, Brush stroke, double thickness = 1.3)
            => canvas.Children.Add(new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thickness,
            });
        // Each port is a 7-pixel accent dot centred on the point, which is why the offsets are
        // 3.5.
        void Port(double x, double y)
            => canvas.Children.Add(Set(
                new Ellipse { Width = 7, Height = 7, Fill = accent }, x - 3.5, y - 3.5));
        void Add(UIElement child, double left, double top) => canvas.Children.Add(Set(child, left, top));
        // Set returns the element it positioned, so the placement can be written inline with the
        // Add call.
        static UIElement Set(UIElement child, double left, double top)
        {
            Canvas.SetLeft(child, left);
            Canvas.SetTop(child, top);
            return child;
        }
    }
}
