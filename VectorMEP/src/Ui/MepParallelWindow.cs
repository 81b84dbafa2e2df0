/*
 * A WPF dialog that collects the settings for a bundle of parallel pipes and returns them in
 * Choice, with DialogResult true. The constructor builds the form first, then fills it from the
 * suggested choice. Nearly every edit (series, system, size, distance text, side, canvas resize)
 * calls Draw, which rebuilds the cross-section sketch and the summary note. _pipes and _gaps, and
 * the _rows and _gapRows panels that show them, are kept in step: gap i is the axis distance
 * between pipe i and pipe i+1, so there is one gap fewer than pipes once a pipe exists. Accept
 * validates the form and builds Choice; the continue-last button sets a bare Choice with Last and
 * skips validation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VectorMEP.Ui;

/// <summary>
/// Drawing a bundle of parallel pipes on the cursor pipe: how many, of which series and
/// what size each, how far apart, on which side, and whether a riser keeps the order.
/// The distances run axis to axis.
/// </summary>
internal sealed class MepParallelWindow : Window
{
    /// <summary>
    /// Source of the pipe series, the system definitions, the storey name shown beside the height,
    /// and the insulation thickness used in Draw.
    /// </summary>
    private readonly MepProject _project;
    private readonly ComboBox _series = new() { MinWidth = 260 };
    private readonly StackPanel _rows = new();
    private readonly StackPanel _gapRows = new();
    /// <summary>
    /// Index i holds the axis-to-axis distance between pipe i and pipe i+1; the row that shows it
    /// sits at the same index in _gapRows.
    /// </summary>
    private readonly List<TextBox> _gaps = [];
    private readonly TextBox _height = new() { Width = 80, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _after = new() { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    /// <summary>
    /// The index of each button is the MepBundleSide value cast to int: left, right, above, below,
    /// in the order labelled in BuildPositioning.
    /// </summary>
    private readonly RadioButton[] _sides = new RadioButton[4];
    /// <summary>
    /// Draw changes Height when the pipes are stacked vertically; ClipToBounds hides anything drawn
    /// past the edges.
    /// </summary>
    private readonly Canvas _section = new() { Height = 168, ClipToBounds = true };
    private readonly TextBlock _sectionNote = MepTheme.Hint("");
    private readonly TextBlock _error = new() { Foreground = MepTheme.Error, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// One entry per pipe row, first to last; entry 0 is the cursor pipe and the axis all offsets
    /// are measured from.
    /// </summary>
    private readonly List<(ComboBox System, ComboBox Size)> _pipes = [];
    /// <summary>
    /// Default text for a new distance box when no earlier box holds a valid number.
    /// </summary>
    private double _lastGap = 100;

    /// <summary>
    /// Stays null until Accept or the continue-last button sets it, so read it only after the
    /// dialog returns true.
    /// </summary>
    public MepParallelChoice Choice { get; private set; } = null!;

    /// <summary>
    /// Build must run first, because it creates the _sides buttons and the panels the later lines
    /// fill. The series list is filled before any row is added, because FillSizes reads the
    /// selected series. The series handler is attached only after the initial selection, so that
    /// selection does not refill the sizes.
    /// </summary>
    public MepParallelWindow(MepProject project, MepParallelChoice suggested)
    {
        _project = project;
        Title = "Vector MEP – Parallel Pipes";
        Width = 700;
        SizeToContent = SizeToContent.Height;
        MinWidth = 600;
        // Keeps the window 24 px shorter than the work area; taller content scrolls inside the
        // ScrollViewer.
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        MepTheme.Apply(this);

        Content = Build();

        // Only series flagged Pipe are offered.
        foreach (var series in project.DuctSeries.Where(s => s.Pipe))
            _series.Items.Add(new ComboBoxItem { Content = MepTheme.Item(series.Code, series.Name), Tag = series });
        // The suggested series code is matched without regard to case. If nothing matches, the
        // first series is used; if the list is empty, nothing is selected.
        _series.SelectedItem = _series.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                               ((MepDuctSeries)i.Tag!).Code.Equals(suggested.Series, StringComparison.OrdinalIgnoreCase))
                               ?? _series.Items.Cast<ComboBoxItem>().FirstOrDefault();
        // A non-positive suggested distance falls back to 100.
        _lastGap = suggested.Distance > 0 ? suggested.Distance : 100;
        foreach (var (system, dn) in suggested.Pipes)
            AddRow(system, dn);
        // This overwrites the default each AddGap put in. Each TextChanged here already triggers
        // Draw.
        for (var i = 0; i < _gaps.Count; i++)
            _gaps[i].Text = N(suggested.Gap(i));
        _height.Text = N(suggested.Elevation);
        _sides[(int)suggested.Side].IsChecked = true;
        // Index 0 is Smart and 1 is Keep order, matching the items added in BuildPositioning.
        _after.SelectedIndex = (int)suggested.AfterVertical;
        // Changing series refills every size list. Each list keeps the size nearest its previous
        // DN, which is NaN when nothing was selected, so FillSizes falls back to 20.
        _series.SelectionChanged += (_, _) =>
        {
            foreach (var pipe in _pipes)
                FillSizes(pipe.Size, Value(pipe.Size));
            Draw();
        };
        _section.SizeChanged += (_, _) => Draw();
        Draw();
    }

    /// <summary>
    /// Up to two decimals, invariant culture: 100.456 gives "100.46" and 50.0 gives "50".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A comma is read as the decimal point, so "12,5" gives 12.5. A thousands separator makes the
    /// text fail: "1,000.5" becomes "1.000.5".
    /// </summary>
    private static bool Number(string text, out double value)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private MepDuctSeries? Series => (_series.SelectedItem as ComboBoxItem)?.Tag as MepDuctSeries;

    /// <summary>
    /// Returns NaN when no size is selected.
    /// </summary>
    private static double Value(ComboBox size) => ((size.SelectedItem as ComboBoxItem)?.Tag as MepPipeSize)?.Dn ?? double.NaN;

    /// <summary>
    /// If no button is checked, FindIndex returns -1 and Math.Max turns that into 0.
    /// </summary>
    private MepBundleSide Side => (MepBundleSide)Math.Max(0, Array.FindIndex(_sides, r => r.IsChecked == true));

    /// <summary>
    /// The bottom panel is docked before the ScrollViewer is added, so the ScrollViewer takes only
    /// the space that is left.
    /// </summary>
    private FrameworkElement Build()
    {
        var panel = new DockPanel { Margin = new Thickness(14) };

        // Buttons first, so they keep their place when the window is too short
        // for the whole form.
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var ok = MepTheme.Button("OK", 90, true);
        ok.Click += (_, _) => Accept();
        // Continue-last takes no pipes, series or distances from this form.
        var last = MepTheme.Button("↻  Continue last bundle", 170);
        last.ToolTip = "Go on from the ends of the bundle the last VMPIPES drew, with its pipes and distances";
        last.Click += (_, _) =>
        {
            Choice = new MepParallelChoice("", [], 0, 0) { Last = true };
            // Setting DialogResult closes the dialog.
            DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(last);
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        // _error fills the rest of the bottom row, to the left of the buttons.
        bottom.Children.Add(_error);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);

        var content = new StackPanel();

        var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        top.Children.Add(new TextBlock { Text = "Series", Width = 70, VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_series);
        content.Children.Add(MepTheme.Section("Pipe series", top));

        var pipes = new StackPanel();
        pipes.Children.Add(MepTheme.Hint("First to last. The first is the cursor pipe: it follows the points picked, the others run beside it as set below."));
        pipes.Children.Add(_rows);
        var add = MepTheme.Button("+  Add pipe", 110);
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 6, 0, 0);
        // The new row copies the last row's system and DN. With no rows, LastOrDefault gives a
        // tuple of nulls, which becomes "" and NaN: the first system and the size nearest 20.
        // AddRow does not draw, hence the Draw call.
        add.Click += (_, _) => { var last = _pipes.LastOrDefault(); AddRow((last.System?.SelectedItem as ComboBoxItem)?.Tag as string ?? "", last.Size is null ? double.NaN : Value(last.Size)); Draw(); };
        pipes.Children.Add(add);
        content.Children.Add(MepTheme.Section("Pipes", pipes));

        var geometry = new StackPanel();
        geometry.Children.Add(new Border
        {
            BorderBrush = MepTheme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Background = MepTheme.Brush("Ui56.Window"), Child = _section
        });
        geometry.Children.Add(_sectionNote);
        var fine = BuildPositioning();
        fine.Margin = new Thickness(0, 12, 0, 0);
        geometry.Children.Add(fine);
        content.Children.Add(MepTheme.Section("Positioning from the cursor pipe", geometry));

        panel.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return panel;
    }

    /// <summary>
    /// Column 0 holds the side compass, column 1 is a 24 px spacer, and column 2 holds the
    /// distances, height and riser option.
    /// </summary>
    private Grid BuildPositioning()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Where the other pipes go: seen along the direction the pipes are drawn.
        var wheel = new StackPanel();
        wheel.Children.Add(new TextBlock { Text = "The other pipes go", Foreground = MepTheme.Muted, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4) });
        var compass = new System.Windows.Controls.Primitives.UniformGrid { Rows = 3, Columns = 3, Width = 96, Height = 96, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var labels = new[] { "to the left", "to the right", "above", "below" };
        for (var i = 0; i < 4; i++)
        {
            // Adding the hash code to the group name gives this window's four buttons their own
            // group.
            _sides[i] = new RadioButton { GroupName = "side-" + GetHashCode(), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "The other pipes " + labels[i] + " of the cursor pipe (seen along the drawing direction)" };
            _sides[i].Checked += (_, _) => Draw();
        }
        var pipe = new Grid { Width = 26, Height = 26 };
        pipe.Children.Add(new System.Windows.Shapes.Ellipse { Width = 20, Height = 20, Stroke = MepTheme.Accent, StrokeThickness = 2 });
        pipe.Children.Add(new Path { Data = Geometry.Parse("M13,4 V22 M4,13 H22"), Stroke = MepTheme.Accent, StrokeThickness = 1 });
        // Fills the 3×3 grid row by row: above at top centre, left and right on either side of the
        // pipe symbol, below at bottom centre, and empty borders in the corners.
        foreach (UIElement cell in new UIElement[] { new Border(), _sides[2], new Border(),
                                                   _sides[0], pipe, _sides[1],
                                                   new Border(), _sides[3], new Border() })
            compass.Children.Add(cell);
        wheel.Children.Add(compass);
        grid.Children.Add(wheel);

        // The distances between the neighbours, and the height, in one row
        // each; what each distance spans is on the drawing above.
        var gaps = new StackPanel();
        gaps.Children.Add(new TextBlock { Text = "Distance c-c (axis to axis)", Foreground = MepTheme.Muted, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4) });
        gaps.Children.Add(_gapRows);
        var heightRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        heightRow.Children.Add(new TextBlock { Text = "Axis height", Width = 110, VerticalAlignment = VerticalAlignment.Center });
        heightRow.Children.Add(_height);
        // The storey name is read once, when the form is built.
        heightRow.Children.Add(new TextBlock { Text = "  mm above " + _project.Storey.Name, Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center });
        gaps.Children.Add(heightRow);

        var afterRow = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        afterRow.Children.Add(new TextBlock { Text = "After a riser", Foreground = MepTheme.Muted, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4) });
        // The order of these items is the MepAfterVertical value, read back by index in Accept and
        // set by index in the constructor.
        _after.Items.Add(new ComboBoxItem { Content = MepTheme.Item("Smart", "no crossing"), ToolTip = "The bundle turns about the riser as one: the pipes never cross" });
        _after.Items.Add(new ComboBoxItem { Content = MepTheme.Item("Keep order", "crossing on the riser"), ToolTip = "Each pipe stays on its side of the cursor pipe after the riser: they cross over on it" });
        afterRow.Children.Add(_after);
        gaps.Children.Add(afterRow);
        Grid.SetColumn(gaps, 2);
        grid.Children.Add(gaps);
        return grid;
    }

    /// <summary>
    /// Adds one pipe row and, from the second pipe on, one distance box. Only water systems are
    /// listed. The requested code is matched without regard to case, with the first system as the
    /// fallback.
    /// </summary>
    private void AddRow(string system, double dn)
    {
        var systems = new ComboBox { Width = 260, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var definition in _project.Systems.Where(s => MepSystemTypes.IsWater(s.Type)))
            systems.Items.Add(new ComboBoxItem { Content = MepTheme.Item(definition.Code, definition.Name, definition.Color), Tag = definition.Code });
        systems.SelectedItem = systems.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                               ((string)i.Tag!).Equals(system, StringComparison.OrdinalIgnoreCase))
                               ?? systems.Items.Cast<ComboBoxItem>().FirstOrDefault();
        var size = new ComboBox { Width = 120, Margin = new Thickness(0, 0, 8, 0) };
        FillSizes(size, dn);
        var remove = MepTheme.Glyph("✕", "Remove this pipe");
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var number = new TextBlock { Width = 26, VerticalAlignment = VerticalAlignment.Center, Foreground = MepTheme.Muted };
        row.Children.Add(number);
        row.Children.Add(systems);
        row.Children.Add(size);
        row.Children.Add(remove);
        var entry = (systems, size);
        _pipes.Add(entry);
        _rows.Children.Add(row);
        // Removing pipe `at` drops gap at−1, the one before it, or gap 0 for the first pipe. With
        // A, B, C and gaps A–B and B–C, removing B leaves the B–C value as the A–C distance, and
        // removing A leaves it as B–C.
        remove.Click += (_, _) =>
        {
            // Refuses to go below two pipes and shows the reason in the error line.
            if (_pipes.Count <= 2) { _error.Text = "Parallel pipes are two or more."; return; }
            var at = _pipes.IndexOf(entry);
            _pipes.Remove(entry);
            _rows.Children.Remove(row);
            RemoveGap(Math.Max(0, at - 1));
            Renumber();
            Draw();
        };
        // Renumber runs on a system change because the distance labels show the system codes.
        systems.SelectionChanged += (_, _) => { Renumber(); Draw(); };
        size.SelectionChanged += (_, _) => { Renumber(); Draw(); };
        if (_pipes.Count >= 2)
            AddGap();
        Renumber();
    }

    /// <summary>One distance, between two neighbours.</summary>
    private void AddGap()
    {
        var text = new TextBox { Width = 80, VerticalContentAlignment = VerticalAlignment.Center };
        // A new distance copies the previous box if it parses, otherwise _lastGap.
        text.Text = N(_gaps.Count > 0 && Number(_gaps[^1].Text, out var last) ? last : _lastGap);
        text.TextChanged += (_, _) => Draw();
        _gaps.Add(text);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        // This label stays empty until Renumber writes which two pipes the distance spans.
        row.Children.Add(new TextBlock { Width = 110, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(text);
        row.Children.Add(new TextBlock { Text = "  mm", Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center });
        _gapRows.Children.Add(row);
    }

    /// <summary>
    /// Clamps an index past the end to the last gap; does nothing when there are no gaps.
    /// </summary>
    private void RemoveGap(int index)
    {
        if (index >= _gaps.Count)
            index = _gaps.Count - 1;
        if (index < 0)
            return;
        _gaps.RemoveAt(index);
        _gapRows.Children.RemoveAt(index);
    }

    /// <summary>
    /// Numbers the rows "1.", "2." and so on, and labels each distance as "1 code – 2 code", where
    /// an unselected system shows as an empty code.
    /// </summary>
    private void Renumber()
    {
        string Code(int i) => i >= _pipes.Count ? "" : (_pipes[i].System.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var n = 1;
        foreach (StackPanel row in _rows.Children)
            ((TextBlock)row.Children[0]).Text = n++.ToString(CultureInfo.InvariantCulture) + ".";
        for (var i = 0; i < _gapRows.Children.Count; i++)
            ((TextBlock)((StackPanel)_gapRows.Children[i]).Children[0]).Text = $"{i + 1} {Code(i)} – {i + 2} {Code(i + 1)}";
    }

    /// <summary>
    /// Leaves the list empty when no series is selected. Otherwise it selects the size whose Dn is
    /// within 0.01 of series.Nearest(dn), using 20 when dn is NaN, and falls back to the first
    /// size.
    /// </summary>
    private void FillSizes(ComboBox size, double dn)
    {
        size.Items.Clear();
        var series = Series;
        if (series is null)
            return;
        foreach (var row in series.PipeSizes)
            size.Items.Add(new ComboBoxItem { Content = series.SizeName(row), Tag = row });
        size.SelectedItem = size.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                            Math.Abs(((MepPipeSize)i.Tag!).Dn - series.Nearest(double.IsNaN(dn) ? 20 : dn)) < 0.01)
                            ?? size.Items.Cast<ComboBoxItem>().FirstOrDefault();
    }

    /// <summary>Section of the bundle across the drawing direction.</summary>
    private void Draw()
    {
        // Everything is rebuilt from scratch on each call.
        _section.Children.Clear();
        _sectionNote.Text = "";
        // Returns early while the side buttons do not exist yet, or when there is no pipe to draw.
        if (_pipes.Count == 0 || _sides.Any(s => s is null))
            return;
        // Before the first layout ActualWidth is 0, so 620 is assumed.
        var width = _section.ActualWidth > 0 ? _section.ActualWidth : 620;
        var gaps = new List<double>();
        foreach (var text in _gaps)
        {
            // One bad distance stops the drawing and leaves only the note.
            if (!Number(text.Text, out var g) || g <= 0)
            {
                _sectionNote.Text = "Each distance is a number above 0.";
                return;
            }
            gaps.Add(g);
        }
        // A pipe with no size selected counts as outer diameter 0.
        var outer = _pipes.Select(p => (p.Size.SelectedItem as ComboBoxItem)?.Tag is MepPipeSize size ? size.Outer : 0).ToList();
        var names = _pipes.Select(p => (p.System.SelectedItem as ComboBoxItem)?.Tag as string ?? "").ToList();
        // Insulation comes from the pipe's system definition; an unknown code counts as 0.
        var insulation = names.Select(code => _project.System(code) is { } definition
            ? MepObjects.InsulationThickness(_project, new MepPart { Insulation = definition.Insulation }) : 0d).ToList();
        // at[i] is the axis offset of pipe i from the cursor pipe in mm. Distances 100 and 150
        // give at = 0, 100, 250. A missing distance adds 0.
        var at = new double[_pipes.Count];
        for (var i = 1; i < at.Length; i++)
            at[i] = at[i - 1] + (i - 1 < gaps.Count ? gaps[i - 1] : 0);
        var side = Side;
        var stacked = side is MepBundleSide.Above or MepBundleSide.Below;
        // Screen x grows to the right and y grows downward, so left and above step in the negative
        // direction.
        var sign = side is MepBundleSide.Left or MepBundleSide.Above ? -1 : 1;

        // reach is the largest radius including insulation; it sets the margin around the bundle
        // and caps the scale.
        var reach = Enumerable.Range(0, outer.Count).Max(i => outer[i] / 2 + insulation[i]);
        var overall = at[^1] + 2 * reach;
        // A stacked bundle sets the canvas height, clamped to 150–260 px. With at[^1]=250 and
        // reach=30, overall is 310 and 40+372 is clamped to 260.
        _section.Height = stacked ? Math.Max(150, Math.Min(260, 40 + overall * 1.2)) : 168;
        var height = _section.Height;
        // The scale fits the whole bundle in the canvas and also keeps the largest radius at 34 px
        // stacked or 30 px side by side. With width 620, overall 310 and reach 30, the limits are
        // 540/310≈1.74 and 30/30=1, so the scale is 1 px per mm.
        var scale = stacked ? Math.Min((height - 30) / Math.Max(overall, 1), 34 / Math.Max(reach, 1)) : Math.Min((width - 80) / Math.Max(overall, 1), 30 / Math.Max(reach, 1));
        var half = at[^1] * scale;
        var outerHalf = reach * scale;
        // The first axis is shifted back by half the axis span, so the middle of the bundle sits
        // at the canvas centre.
        var cx0 = stacked ? width / 2 - 20 : width / 2 - sign * half / 2;
        var cy0 = stacked ? height / 2 - sign * half / 2 : 88;
        var dim = MepTheme.Brush("Ui56.Text");

        (double X, double Y) Pipe(int i) => stacked ? (cx0, cy0 + sign * at[i] * scale) : (cx0 + sign * at[i] * scale, cy0);

        for (var i = 0; i < _pipes.Count; i++)
        {
            var cx = stacked ? cx0 : cx0 + sign * at[i] * scale;
            var cy = stacked ? cy0 + sign * at[i] * scale : cy0;
            // A system not found in the project falls back to swatch "7".
            var brush = MepTheme.Swatch(_project.System(names[i])?.Color ?? "7").Fill;
            if (insulation[i] > 0)
            {
                // This is the full insulated diameter, not a half; it is drawn dashed and at least
                // 6 px wide.
                var half2 = Math.Max((outer[i] + 2 * insulation[i]) * scale, 6);
                var outline = new System.Windows.Shapes.Ellipse { Width = half2, Height = half2, Stroke = MepTheme.Muted, StrokeThickness = 1, StrokeDashArray = [3, 2] };
                Canvas.SetLeft(outline, cx - half2 / 2);
                Canvas.SetTop(outline, cy - half2 / 2);
                _section.Children.Add(outline);
            }
            // At least 5 px, so pipes with no size or a tiny one stay visible.
            var size = Math.Max(outer[i] * scale, 5);
            var pipe = new System.Windows.Shapes.Ellipse { Width = size, Height = size, Stroke = brush, StrokeThickness = 2 };
            Canvas.SetLeft(pipe, cx - size / 2);
            Canvas.SetTop(pipe, cy - size / 2);
            _section.Children.Add(pipe);
            if (i == 0)
            {
                // The cursor pipe follows the drawing.
                _section.Children.Add(new Path { Data = Geometry.Parse(
                    $"M{F(cx - size / 2 - 5)},{F(cy)} H{F(cx + size / 2 + 5)} M{F(cx)},{F(cy - size / 2 - 5)} V{F(cy + size / 2 + 5)}"),
                    Stroke = MepTheme.Accent, StrokeThickness = 1 });
            }
            var tag = new TextBlock { Text = names[i], Foreground = MepTheme.Muted, FontSize = 10.5 };
            // The on-screen insulated radius, at least 5 px. The system label goes this far to the
            // right when stacked, or below when side by side.
            var clear = Math.Max((outer[i] / 2 + insulation[i]) * scale, 5);
            if (stacked)
            {
                Canvas.SetLeft(tag, cx + clear + 6);
                Canvas.SetTop(tag, cy - 7);
            }
            else
            {
                // The label is measured so it can be centred under its pipe.
                tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(tag, cx - tag.DesiredSize.Width / 2);
                Canvas.SetTop(tag, cy + clear + 3);
            }
            _section.Children.Add(tag);
        }

        // Overall, run and the distances measured on the drawing.
        var edge = outer[0] / 2 + insulation[0];
        var far = outer[^1] / 2 + insulation[^1];
        var span = at[^1] + edge + far;
        var (fx, fy) = Pipe(0);
        var (lx, ly) = Pipe(_pipes.Count - 1);
        if (!stacked)
        {
            // ox and oy are the left and right x ends, whichever way the bundle runs. The overall
            // dimension goes 40 px above the bundle, the axis distances 14 px above, and the clear
            // gaps 40 px below.
            var ox = Math.Min(fx - sign * edge * scale, lx + sign * far * scale);
            var oy = Math.Max(fx - sign * edge * scale, lx + sign * far * scale);
            DimH(ox, oy, cy0 - outerHalf - 40, N(Math.Round(span, 1)), dim);
            for (var i = 0; i + 1 < _pipes.Count; i++)
            {
                var a = Pipe(i).X;
                var b = Pipe(i + 1).X;
                DimH(Math.Min(a, b), Math.Max(a, b), cy0 - outerHalf - 14, N(gaps[i]), MepTheme.Muted);
                // The clear gap is the axis distance minus both insulated radii: 100 − 30 − 20 =
                // 50. Below zero, the dimension is drawn in the error brush.
                var clear = gaps[i] - (outer[i] / 2 + insulation[i]) - (outer[i + 1] / 2 + insulation[i + 1]);
                // p0 and p1 are the facing outer edges of the two neighbours.
                var p0 = a + sign * (outer[i] / 2 + insulation[i]) * scale;
                var p1 = b - sign * (outer[i + 1] / 2 + insulation[i + 1]) * scale;
                DimH(Math.Min(p0, p1), Math.Max(p0, p1), cy0 + outerHalf + 40, N(Math.Round(clear, 1)), clear < 0 ? MepTheme.Error : MepTheme.Accent);
            }
        }
        else
        {
            // The stacked case mirrors the one above on the y axis. The overall dimension sits 80
            // px and the axis distances 34 px left of the bundle; the clear gaps sit 50 px to the
            // right.
            var ox = Math.Min(fy - sign * edge * scale, ly + sign * far * scale);
            var oy = Math.Max(fy - sign * edge * scale, ly + sign * far * scale);
            DimV(ox, oy, cx0 - outerHalf - 80, N(Math.Round(span, 1)), dim);
            for (var i = 0; i + 1 < _pipes.Count; i++)
            {
                var a = Pipe(i).Y;
                var b = Pipe(i + 1).Y;
                DimV(Math.Min(a, b), Math.Max(a, b), cx0 - outerHalf - 34, N(gaps[i]), MepTheme.Muted);
                var clear = gaps[i] - (outer[i] / 2 + insulation[i]) - (outer[i + 1] / 2 + insulation[i + 1]);
                var p0 = a + sign * (outer[i] / 2 + insulation[i]) * scale;
                var p1 = b - sign * (outer[i + 1] / 2 + insulation[i + 1]) * scale;
                DimV(Math.Min(p0, p1), Math.Max(p0, p1), cx0 + outerHalf + 50, N(Math.Round(clear, 1)), clear < 0 ? MepTheme.Error : MepTheme.Accent);
            }
        }

        // The clear gaps, each on its line.
        var clears = Enumerable.Range(0, _pipes.Count - 1).Select(i =>
            gaps[i] - (outer[i] / 2 + insulation[i]) - (outer[i + 1] / 2 + insulation[i + 1])).ToList();
        // The note only warns about overlap; Accept runs its own overlap check before closing.
        _sectionNote.Text = $"Overall {N(Math.Round(span, 1))} mm outside to outside{(insulation.Any(t => t > 0) ? " (insulation included)" : "")}; " +
                            $"clear gaps {string.Join(" / ", clears.Select(g => N(Math.Round(g, 1))))} mm; outside Ø {string.Join(" / ", outer.Select(N))} mm." +
                            (clears.Any(g => g < 0) ? " The pipes overlap: give a larger distance." : "");
        _sectionNote.Foreground = clears.Any(g => g < 0) ? MepTheme.Error : MepTheme.Muted;
    }

    /// <summary>
    /// Same format as N; it writes coordinates with a dot decimal so Geometry.Parse reads them in
    /// any culture.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Draws a horizontal dimension from a to b at height y, with 8 px end ticks and the label
    /// centred 16 px above.
    /// </summary>
    private void DimH(double a, double b, double y, string text, System.Windows.Media.Brush brush)
    {
        _section.Children.Add(new Path { Data = Geometry.Parse($"M{F(a)},{F(y)} H{F(b)} M{F(a)},{F(y - 4)} V{F(y + 4)} M{F(b)},{F(y - 4)} V{F(y + 4)}"), Stroke = brush, StrokeThickness = 1 });
        var label = new TextBlock { Text = text, Foreground = brush, FontSize = 10.5 };
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(label, (a + b) / 2 - label.DesiredSize.Width / 2);
        Canvas.SetTop(label, y - 16);
        _section.Children.Add(label);
    }

    /// <summary>
    /// Draws a vertical dimension from a to b at x, with 8 px end ticks and the label placed 6 px
    /// to the right of its middle.
    /// </summary>
    private void DimV(double a, double b, double x, string text, System.Windows.Media.Brush brush)
    {
        _section.Children.Add(new Path { Data = Geometry.Parse($"M{F(x)},{F(a)} V{F(b)} M{F(x - 4)},{F(a)} H{F(x + 4)} M{F(x - 4)},{F(b)} H{F(x + 4)}"), Stroke = brush, StrokeThickness = 1 });
        var label = new TextBlock { Text = text, Foreground = brush, FontSize = 10.5 };
        Canvas.SetLeft(label, x + 6);
        Canvas.SetTop(label, (a + b) / 2 - 7);
        _section.Children.Add(label);
    }

    /// <summary>
    /// The checks run in order and the first failure is shown in the error line; the dialog stays
    /// open until every check passes.
    /// </summary>
    private void Accept()
    {
        _error.Text = "";
        var series = Series;
        if (series is null)
        {
            _error.Text = "Choose a pipe series.";
            return;
        }
        var pipes = new List<(string System, double Dn)>();
        foreach (var pipe in _pipes)
        {
            if ((pipe.System.SelectedItem as ComboBoxItem)?.Tag is not string code ||
                (pipe.Size.SelectedItem as ComboBoxItem)?.Tag is not MepPipeSize size)
            {
                _error.Text = "Every pipe needs its system and its size.";
                return;
            }
            pipes.Add((code, size.Dn));
        }
        if (pipes.Count < 2)
        {
            _error.Text = "Parallel pipes are two or more.";
            return;
        }
        var distances = new List<double>();
        foreach (var g in _gaps)
        {
            if (!Number(g.Text, out var d) || d <= 0)
            {
                _error.Text = "Each distance is a number above 0.";
                return;
            }
            distances.Add(d);
        }
        // Any number passes, zero and negative heights included.
        if (!Number(_height.Text, out var height))
        {
            _error.Text = "The height is not a number.";
            return;
        }
        // Two outsides can overlap; say so here rather than run once.
        for (var i = 0; i + 1 < pipes.Count; i++)
        {
            // Counts bare outside diameters only, without insulation; a size the series does not
            // find counts as 0. Outer diameters of 30 and 40 give a minimum of 35, so a distance
            // of 34 is refused.
            var minimum = ((series.PipeSize(pipes[i].Dn)?.Outer ?? 0) + (series.PipeSize(pipes[i + 1].Dn)?.Outer ?? 0)) / 2;
            if (distances[i] < minimum)
            {
                _error.Text = $"Pipes {i + 1} and {i + 2} would overlap: their distance is less than {N(minimum)} mm.";
                return;
            }
        }
        // The first distance is also passed on its own; the full list goes in Distances.
        Choice = new MepParallelChoice(series.Code, pipes, distances[0], height)
        {
            Distances = distances, Side = Side, AfterVertical = (MepAfterVertical)Math.Max(0, _after.SelectedIndex),
        };
        // Closes the dialog with Choice set.
        DialogResult = true;
    }
}
