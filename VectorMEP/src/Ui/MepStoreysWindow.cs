/*
 * A modal dialog that edits the project's storeys as rows of text boxes, with a scaled section
 * drawing beside them. The constructor loads the storeys highest first, builds the layout and
 * draws once. After that, every text edit or radio check redraws from whatever the boxes currently
 * hold. Add, AddAbove and DeleteSelected keep _list and the row panel in the same order. OK calls
 * Accept, which validates every row, sorts the storeys by elevation and fills Storeys and Active;
 * these stay null until Accept succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using VectorMEP.Ui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VectorMEP.Ui;

/// <summary>
/// The project's levels: add, rename, re-level a storey, and see the building in section.
/// </summary>
internal sealed class MepStoreysWindow : Window
{
    /// <summary>
    /// Widths shared by the header and every row grid, so the labels line up with the boxes; column
    /// 0 holds the radio button.
    /// </summary>
    private static readonly double[] Columns = { 26, 150, 100, 90, 90, 90 };
    private readonly MepProject _project;
    private readonly StackPanel _rows;
    /// <summary>
    /// Indices here match _rows.Children one for one, because Add inserts at the same position in
    /// both.
    /// </summary>
    private readonly List<Row> _list = new();
    private readonly Canvas _building = new()
    {
        Width = 200, Height = 380, Background = MepTheme.Window, ClipToBounds = true
    };
    private readonly TextBlock _error = new()
    {
        Foreground = MepTheme.Brush("Ui56.Error"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// The row whose box last had focus; only DeleteSelected clears it.
    /// </summary>
    private Row? _selected;

    /// <summary>The storeys as typed in, and which one is active.</summary>
    public List<MepStorey>? Storeys { get; private set; }
    /// <summary>
    /// Name of the checked row, or the lowest storey's name when no row is checked.
    /// </summary>
    public string? Active { get; private set; }

    public MepStoreysWindow(MepProject project)
    {
        _project = project;
        _rows = new StackPanel();
        Title = "Vector MEP – Storeys";
        SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);
        // The uppermost storey is the first row, where AddAbove puts a new one.
        foreach (var storey in project.Storeys.OrderByDescending(s => s.Elevation))
        {
            Add(storey, storey.Name.Equals(project.ActiveStorey, StringComparison.OrdinalIgnoreCase));
        }
        Content = Build();
        Draw();
    }

    /// <summary>At most two decimals, in the invariant culture.</summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Commas become dots, so "2,5" parses as 2.5, but "1,000" becomes "1.000" and parses as 1.
    /// </summary>
    private static bool Number(string text, out double v) => double.TryParse(
        text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private FrameworkElement Build()
    {
        var page = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, isDefault: true);
        // Accept sets DialogResult only when validation passes, so a failed OK leaves the window
        // open with the error shown.
        ok.Click += (_, _) => Accept();
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, isCancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        // Added after the right-docked buttons, so the error text fills the remaining width to
        // their left.
        bottom.Children.Add(_error);
        DockPanel.SetDock(bottom, Dock.Bottom);
        page.Children.Add(bottom);

        // Star column for the storey rows and an auto-sized column for the drawing.
        var second = new Grid();
        second.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        second.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(Header());
        left.Children.Add(_rows);
        var buttons2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var add = MepTheme.Button("+  Add storey", 110);
        add.Margin = new Thickness(0, 0, 0, 0);
        add.Click += (_, _) => AddAbove();
        var remove = MepTheme.Button("Delete", 80);
        remove.Click += (_, _) => DeleteSelected();
        buttons2.Children.Add(add);
        buttons2.Children.Add(remove);
        left.Children.Add(buttons2);
        left.Children.Add(MepTheme.Hint("The active storey: heights of new ducts, pipes and products are measured from its floor. Floor levels and origins are in mm."));
        var levels = MepTheme.Section("Storeys", left);
        levels.Margin = new Thickness(0);
        second.Children.Add(levels);

        var drawing = new Border { BorderBrush = MepTheme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Background = MepTheme.Brush("Ui56.Window"), Child = _building, Margin = new Thickness(0) };
        var building = MepTheme.Section("Building", drawing);
        building.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(building, 1);
        second.Children.Add(building);

        page.Children.Add(second);
        return page;
    }

    /// <summary>
    /// Each call makes a new grid with the fixed Columns widths, so the header and each row get
    /// their own copy.
    /// </summary>
    private Grid Line()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        foreach (double w in Columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        }
        return grid;
    }

    private Grid Header()
    {
        var grid = Line();
        string[] names = { "", "Name", "Floor level", "Height", "Origin X", "Origin Y" };
        // Starts at 1, so the column above the radio buttons stays empty.
        for (int c = 1; c < names.Length; ++c)
        {
            var t = new TextBlock
            {
                Text = names[c], Foreground = MepTheme.Muted, FontSize = 11.5,
                Margin = c == 1 ? new Thickness(4, 0, 0, 2) : new Thickness(0, 0, 10, 2),
                HorizontalAlignment = c == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Right
            };
            Grid.SetColumn(t, c);
            grid.Children.Add(t);
        }
        return grid;
    }

    /// <summary>
    /// When at is negative the row is appended; otherwise it is inserted at that index in both
    /// _list and _rows.
    /// </summary>
    private void Add(MepStorey storey, bool active, int at = -1)
    {
        var row = new Row
        {
            Name = storey.Name,
            Elevation = N(storey.Elevation), Height = N(storey.Height),
            X = N(storey.X), Y = N(storey.Y)
        };
        row.Line = Line();

        // The group name is tied to this window instance, so all rows of one dialog form a single
        // exclusive group.
        row.Active = new RadioButton { GroupName = "active-" + GetHashCode(), IsChecked = active, VerticalAlignment = VerticalAlignment.Center, ToolTip = "The active storey" };
        // Only Checked is handled: checking one button unchecks the previous one, so one redraw
        // per change is enough.
        row.Active.Checked += (_, _) => Draw();
        row.Line.Children.Add(row.Active);

        // The box order is fixed at 0 name, 1 floor level, 2 height, 3 origin X, 4 origin Y; Draw,
        // AddAbove and Accept read the boxes by these indices.
        string[] texts = { row.Name, row.Elevation, row.Height, row.X, row.Y };
        row.Boxes = new TextBox[texts.Length];
        for (int c = 0; c < texts.Length; ++c)
        {
            var box = new TextBox
            {
                Text = texts[c], Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center, Height = 26,
                TextAlignment = c == 0 ? TextAlignment.Left : TextAlignment.Right
            };
            box.TextChanged += (_, _) => Draw();
            // Focusing any box in a row marks the row for Delete.
            box.GotFocus += (_, _) => _selected = row;
            Grid.SetColumn(box, c + 1);
            row.Line.Children.Add(box);
            row.Boxes[c] = box;
        }

        if (at < 0)
        {
            _list.Add(row);
            _rows.Children.Add(row.Line);
        }
        else
        {
            _list.Insert(at, row);
            _rows.Children.Insert(at, row.Line);
        }
    }

    private void AddAbove()
    {
        // If no row parses, the defaults apply: the new storey starts at 0 and is 3000 tall.
        double top = 0, height = 3000;
        foreach (var row in _list)
        {
            // This finds the highest storey top and takes that storey's height. With rows 0/3000
            // and 3000/2800, top becomes 5800 and height 2800. Because top starts at 0, storeys
            // lying wholly below 0 never count.
            if (Number(row.Boxes[1].Text, out double e) && Number(row.Boxes[2].Text, out double h) && e + h > top)
            {
                top = e + h;
                height = h;
            }
        }
        // Starts at the row count and counts up until no trimmed name matches, ignoring case. With
        // three rows, one already called "Level 3", the new name is "Level 4".
        int n = _list.Count;
        string name = $"Level {n}";
        while (_list.Any(r => r.Boxes[0].Text.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"Level {++n}";
        }
        // A new uppermost level goes into the first row.
        Add(new MepStorey { Name = name, Elevation = top, Height = height }, false, at: 0);
        Draw();
    }

    private void DeleteSelected()
    {
        _error.Text = "";
        var row = _selected;
        if (row == null)
        {
            _error.Text = "Click in a storey's row to delete it.";
            return;
        }
        // Keeping at least one row means a validated list is never empty, which Accept relies on
        // when it reads storeys[0].
        if (_list.Count == 1)
        {
            _error.Text = "The project needs at least one storey.";
            return;
        }
        bool was = row.Active.IsChecked == true;
        _list.Remove(row);
        _rows.Children.Remove(row.Line);
        _selected = null;
        if (was)
        {
            // When the deleted row was active, the bottom row in the list takes over.
            _list[_list.Count - 1].Active.IsChecked = true;
        }
        Draw();
    }

    private void Draw()
    {
        _building.Children.Clear();
        var rows = new List<(string Name, double Elevation, double Height, bool Active)>();
        foreach (var row in _list)
        {
            // Rows with an unparsable level or a height of 0 or less are left out of the drawing;
            // Accept reports them as errors.
            if (!Number(row.Boxes[1].Text, out double e) || !Number(row.Boxes[2].Text, out double h) || h <= 0)
            {
                continue;
            }
            rows.Add((row.Boxes[0].Text.Trim(), e, h, row.Active.IsChecked == true));
        }
        if (rows.Count == 0)
        {
            return;
        }

        // The ground sits near the bottom of the drawing, the top of the building near the top.
        double bottom = rows.Min(r => r.Elevation);
        double top = rows.Max(r => r.Elevation + r.Height);
        const double left = 12, right = 110, floor = 15;
        // This gives pixels per millimetre. For levels 0 to 6000: (380 − 30) / 6000 ≈ 0.058, so a
        // 3000 storey is about 175 px tall. Spans under 1 are scaled as if they were 1.
        double unit = (_building.Height - 2 * floor) / Math.Max(top - bottom, 1);
        // Falls back to SteelBlue when the accent brush is not a solid colour.
        var accent = (MepTheme.Accent as SolidColorBrush)?.Color ?? Colors.SteelBlue;

        foreach (var (name, elevation, height, active) in rows)
        {
            // Flips the axis so higher storeys sit nearer the top. With top 6000 and the scale
            // above, a storey at 3000 that is 3000 tall gets y = 15, and one at 0 gets y ≈ 190.
            double y = floor + (top - elevation - height) * unit;
            // At least 2 px, so very thin storeys stay visible.
            double h = Math.Max(height * unit, 2);
            var shell = new Rectangle
            {
                Width = right, Height = h,
                Stroke = active ? MepTheme.Accent : MepTheme.Line,
                StrokeThickness = active ? 2 : 1,
                Fill = active ? new SolidColorBrush(Color.FromArgb(60, accent.R, accent.G, accent.B)) : MepTheme.Panel
            };
            Canvas.SetLeft(shell, left);
            Canvas.SetTop(shell, y);
            _building.Children.Add(shell);

            var label = new TextBlock
            {
                Text = name, FontSize = 11, FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = active ? MepTheme.Brush("Ui56.Text") : MepTheme.Muted
            };
            Canvas.SetLeft(label, left + 6);
            // Roughly centres the label vertically in the storey's rectangle.
            Canvas.SetTop(label, y + h / 2 - 8);
            _building.Children.Add(label);

            var level = new TextBlock { Text = (elevation >= 0 ? "+" : "") + N(elevation), FontSize = 10.5, Foreground = MepTheme.Muted };
            Canvas.SetLeft(level, right + 20);
            Canvas.SetTop(level, y + h - 14);
            _building.Children.Add(level);
        }

        // The dashed zero line is drawn only when elevation 0 lies within the drawn range; it uses
        // the same mapping as y.
        if (bottom <= 0 && top >= 0)
        {
            double zero = floor + top * unit;
            _building.Children.Add(new Line { X1 = 4, X2 = 196, Y1 = zero, Y2 = zero, Stroke = MepTheme.Muted, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } });
        }
    }

    /// <summary>Read the grid into an ordered list of storeys, or report why it can't be one.</summary>
    private void Accept()
    {
        // Rows are checked in list order, and the first failure shows its message and returns,
        // leaving Storeys and Active unchanged.
        _error.Text = "";
        var storeys = new List<MepStorey>();
        string active = "";
        foreach (var row in _list)
        {
            string name = row.Boxes[0].Text.Trim();
            if (name.Length == 0)
            {
                _error.Text = "Every storey needs a name.";
                return;
            }
            // Compared against the rows already accepted, ignoring case.
            if (storeys.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                _error.Text = "Two storeys are called " + name + ".";
                return;
            }
            // Any unparsable level or origin, or a height of 0 or less, gives the same message.
            if (!Number(row.Boxes[1].Text, out double elevation) || !Number(row.Boxes[2].Text, out double height)
                || height <= 0 || !Number(row.Boxes[3].Text, out double x) || !Number(row.Boxes[4].Text, out double y))
            {
                _error.Text = name + ": the floor level, a height above 0 and the origin are numbers.";
                return;
            }
            storeys.Add(new MepStorey { Name = name, Elevation = elevation, Height = height, X = x, Y = y });
            if (row.Active.IsChecked == true)
            {
                active = name;
            }
        }
        // Sorted lowest first, the reverse of the row order. List.Sort is not stable, so storeys
        // with equal elevations may come out in any order.
        storeys.Sort((a, b) => a.Elevation.CompareTo(b.Elevation));
        Storeys = storeys;
        // When no row is checked, the lowest storey becomes active.
        Active = active.Length > 0 ? active : storeys[0].Name;
        DialogResult = true;
    }

    /// <summary>
    /// The string fields hold only the text the row started with; current values are always read
    /// from Boxes.
    /// </summary>
    private sealed class Row
    {
        public RadioButton Active = null!;
        public Grid Line = null!;
        public string Name = "", Elevation = "", Height = "", X = "", Y = "";
        public TextBox[] Boxes = Array.Empty<TextBox>();
    }
}
