/*
 * Builds a modal WPF dialog from a MepAsk description and turns what the user picks and types into
 * a MepAnswer. The constructor docks the button bar at the bottom, then stacks the hint, a
 * radio-button list of choices and a two-column grid of fields. Each field stores a delegate in
 * _fields that reads its control's current text. Accept and TakeAsShown both run these delegates,
 * trim the results and pair them with the Tag of the checked radio button; only Accept validates
 * and sets DialogResult. Picture and FloorHeatingPicture draw the small vector sketches beside
 * choices from kind strings such as "angle:45", "split:Insert" or "fh:Spiral".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VectorMEP.Ui;

/// <summary>
/// A modal question: a column of choices, each with an optional sketch, then a grid of fields.
/// Required fields must be filled, and a field with a unit must hold a number of 0 or more.
///
/// <para>Choices read in a column. When any choice carries an <c>fh:</c> floor-heating pattern,
/// every picture tile is drawn larger and framed so the layouts can be compared at a glance.</para>
/// </summary>
internal sealed class MepAskWindow : Window
{
    /// <summary>
    /// Kept so Accept can check each field's Required flag and Unit against the text that was
    /// entered.
    /// </summary>
    private readonly MepAsk _ask;
    /// <summary>
    /// Radio buttons in the order of ask.Choices; each Tag holds the choice key, and the checked
    /// one becomes the answer's key.
    /// </summary>
    private readonly List<RadioButton> _choices = [];
    /// <summary>
    /// Keyed by field key; values are read only when a delegate runs, so the answer reflects the
    /// controls at the moment Accept or TakeAsShown is called. A repeated key keeps the last
    /// field's delegate.
    /// </summary>
    private readonly Dictionary<string, Func<string>> _fields = [];
    /// <summary>
    /// Shows the first failing check found by Accept; cleared at the start of every Accept.
    /// </summary>
    private readonly TextBlock _error = new() { Foreground = MepTheme.Error, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Stays null until Accept passes its checks or TakeAsShown runs.
    /// </summary>
    public MepAnswer? Answer { get; private set; }

    public MepAskWindow(MepAsk ask)
    {
        _ask = ask;
        Title = "Vector MEP – " + ask.Title;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // Height follows the content but is capped at the work area minus 24, so a long form stays
        // on screen.
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        MepTheme.Apply(this);

        // The button bar is added to root before the body, so it takes the bottom edge and the
        // body, added last, fills what remains.
        var root = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button(ask.OkText, 90, accent: true);
        ok.Click += (_, _) => Accept();
        strip.Children.Add(ok);
        strip.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(strip, Dock.Right);
        buttons.Children.Add(strip);
        // As the last child, the error text fills the space to the left of the button strip.
        buttons.Children.Add(_error);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var body = new StackPanel();
        if (ask.Hint.Length > 0)
        {
            var hint = MepTheme.Hint(ask.Hint);
            hint.Margin = new Thickness(0, 0, 0, 10);
            body.Children.Add(hint);
        }

        if (ask.Choices.Count > 0)
        {
            // If any choice has a picture, every row gets a picture column so the titles line up;
            // rows without one get an empty Border of the same size.
            bool anyPicture = ask.Choices.Any(c => c.Picture is not null);
            // Comparing with true is needed because a null Picture makes the StartsWith call yield
            // null.
            bool floorHeating = ask.Choices.Any(c => c.Picture?.StartsWith("fh:", StringComparison.Ordinal) == true);
            var cardHolder = new StackPanel();
            foreach (var choice in ask.Choices)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });

                if (anyPicture)
                {
                    // The 96×68 framed tile fits the 94×66 floor-heating canvas inside its 1-pixel
                    // border; the 54×40 tile matches the size Picture draws.
                    row.Children.Add(new Border
                    {
                        Child = choice.Picture is { } k ? Picture(k) : null,
                        Width = floorHeating ? 96 : 54, Height = floorHeating ? 68 : 40,
                        Margin = new Thickness(0, 2, 12, 2),
                        BorderBrush = floorHeating ? MepTheme.Line : null,
                        BorderThickness = new(floorHeating ? 1 : 0),
                        CornerRadius = new(4),
                        Background = floorHeating ? MepTheme.Brush("Ui56.Window") : null,
                    });
                }

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = choice.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                if (choice.Hint.Length > 0)
                    text.Children.Add(new TextBlock { Text = choice.Hint, Foreground = MepTheme.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
                Grid.SetColumn(text, 1);
                row.Children.Add(text);

                // All radios of this window share one group name built from the window's hash
                // code, so only one choice is checked at a time.
                var radio = new RadioButton
                {
                    Content = row, Tag = choice.Key,
                    GroupName = "ask-" + GetHashCode(),
                    Margin = new Thickness(0, 0, 0, 10),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    IsChecked = choice.Key == ask.Chosen,
                };
                _choices.Add(radio);
                cardHolder.Children.Add(radio);
            }
            // When ask.Chosen matches no key, the first choice is checked, so an answer from a
            // dialog with choices carries a key; the list is not empty because ask.Choices.Count
            // was above zero.
            if (_choices.All(r => r.IsChecked != true)) _choices[0].IsChecked = true;
            body.Children.Add(MepTheme.Section(ask.Heading, cardHolder));
        }

        if (ask.Fields.Count > 0)
        {
            var grid = new Grid();
            // The label column widens from 140 to 220 when any label is longer than 22 characters.
            grid.ColumnDefinitions.Add(new() { Width = new(ask.Fields.Any(f => f.Label.Length > 22) ? 220 : 140) });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            for (int n = 0; n < ask.Fields.Count; n++)
            {
                var field = ask.Fields[n];
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto, MinHeight = 34 });
                // A label ending in "(a / b / c)" offers those options in a drop-down; the rest of
                // the label is shown on its own.
                var choice = field.File is null ? System.Text.RegularExpressions.Regex.Match(field.Label, "^(.*?)\\s*\\(([^()/]+(?:\\s/\\s[^()/]+)+)\\)\\s*$") : System.Text.RegularExpressions.Match.Empty;
                // For "Pipe size (DN15 / DN20)" group 1 is "Pipe size" and group 2 is "DN15 /
                // DN20"; options need spaces around each slash and at least two of them, and
                // fields with a File filter never match.
                var label = MepTheme.Label(choice.Success ? choice.Groups[1].Value : field.Label);
                label.TextWrapping = TextWrapping.Wrap;
                label.Margin = new Thickness(0, 4, 10, 4);
                Grid.SetRow(label, n);
                grid.Children.Add(label);

                var cell = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
                if (choice.Success)
                {
                    // Pieces are trimmed and empty ones dropped, so "a /  / b" would give two
                    // options.
                    var options = choice.Groups[2].Value.Split('/').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
                    // If every option parses as an invariant number, as in "10 / 12.5 / 16", the
                    // box is 90 wide instead of 160.
                    bool numeric = options.All(o => double.TryParse(o, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _));
                    var combo = new ComboBox { ItemsSource = options, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Width = numeric ? 90 : 160 };
                    // A value matching an option, ignoring case, is selected; any other value
                    // makes the box editable and shows it as text.
                    if (options.FirstOrDefault(o => o.Equals(field.Value.Trim(), StringComparison.OrdinalIgnoreCase)) is { } preset) combo.SelectedItem = preset;
                    else { combo.IsEditable = true; combo.Text = field.Value; }
                    DockPanel.SetDock(combo, Dock.Left);
                    cell.Children.Add(combo);
                    if (field.Unit.Length > 0) cell.Children.Add(new TextBlock { Text = "  " + field.Unit, Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center });
                    else cell.Children.Add(new Border());
                    Grid.SetRow(cell, n); Grid.SetColumn(cell, 1);
                    grid.Children.Add(cell);
                    // An editable box reports its typed text; otherwise the selected option, or ""
                    // when none is selected.
                    _fields[field.Key] = () => (combo.IsEditable ? combo.Text : combo.SelectedItem as string ?? "");
                }
                else
                {
                    var box = new TextBox { Text = field.Value, VerticalContentAlignment = VerticalAlignment.Center, Height = 26 };
                    // A file field gets a Browse button docked right; the text box, added later as
                    // the last child, fills the rest.
                    if (field.File is { } filter)
                    {
                        var browse = MepTheme.Button("Browse…", 80);
                        browse.Click += (_, _) =>
                        {
                            // The save dialog starts from the current text and is owned by this
                            // window; the box changes only when the user confirms.
                            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = box.Text, OverwritePrompt = true };
                            if (dialog.ShowDialog(this) == true) box.Text = dialog.FileName;
                        };
                        DockPanel.SetDock(browse, Dock.Right);
                        cell.Children.Add(browse);
                    }
                    else if (field.Unit.Length > 0 || double.TryParse(field.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                    {
                        // Fields with a unit, or whose value parses as a number after commas
                        // become dots (so "2,5" counts), get a narrow box with the unit beside it.
                        box.Width = 90;                                 // a measurement is a few characters, not a couch
                        box.HorizontalAlignment = HorizontalAlignment.Left;
                        // With no unit the text block shows only the two spaces.
                        var unit = new TextBlock { Text = "  " + field.Unit, Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center };
                        DockPanel.SetDock(box, Dock.Left);
                        cell.Children.Add(box);
                        cell.Children.Add(unit);
                        Grid.SetRow(cell, n); Grid.SetColumn(cell, 1);
                        grid.Children.Add(cell);
                        _fields[field.Key] = () => box.Text;
                        // Skips the general placement below, which would add the box a second
                        // time.
                        continue;
                    }
                    cell.Children.Add(box);
                    Grid.SetRow(cell, n); Grid.SetColumn(cell, 1);
                    grid.Children.Add(cell);
                    _fields[field.Key] = () => box.Text;
                }
            }
            body.Children.Add(MepTheme.Section(ask.FieldsHeading, grid));
        }

        root.Children.Add(body);
        Content = root;
    }

    /// <summary>A 94×66 picture of a floor-heating layout: the flow pipe in red, the return in
    /// blue, and the turn that joins return to flow.</summary>
    private static FrameworkElement FloorHeatingPicture(string pattern)
    {
        // Pipes run inside the 8..86 by 8..58 area, spaced 6 apart.
        var canvas = new Canvas { Width = 94, Height = 66 };
        var red = new SolidColorBrush(Color.FromRgb(226, 74, 60));
        var blue = new SolidColorBrush(Color.FromRgb(64, 140, 230));
        const double left = 8, right = 86, top = 8, bottom = 58;
        double step = 6;

        switch (pattern)
        {
            case "Spiral":                                            // outside → in, every lap offset inwards
                var points = new List<Point> { new(left, bottom) };
                // Each lap steps in by 2×step so the return can run between laps. Trace: (8,58),
                // (8,8), (86,8), (86,58), (20,58), (20,20), (74,20), (74,46), (32,46), then
                // (32,32), where 32+12 exceeds h=34 and the loop ends.
                double x = left, y = top, w = right, h = bottom, span = 2 * step;
                do
                {
                    points.Add(new(x, y)); x += 0;
                    if (y + span > h) break; points.Add(new(w, y)); y += span;
                    if (x + span > w) break; points.Add(new(w, h)); w -= span;
                    if (y > h) break; points.Add(new(x + span, h)); h -= span;
                    x += span;
                } while (x <= w);
                // the return runs one step towards the centre, back to the start
                double cx = (left + right) / 2, cy = (top + bottom) / 2;
                // Each flow point moves 6 towards the centre (47,33) on both axes, so (8,8)
                // becomes (14,14); reversing makes the return start near the innermost flow point.
                // A coordinate exactly on the centre line does not move.
                var back = points.Select(p => new Point(p.X + step * Math.Sign(cx - p.X), p.Y + step * Math.Sign(cy - p.Y))).Reverse().ToList();
                // Flow is drawn red, then the red link from the last flow point to the first
                // return point, then the return in blue.
                Pipe(points, red); Pipe(new[] { points[^1], back[0] }, red); Pipe(back, blue);   // the joining turn
                return canvas;
            case "DoubleMeander":
                var rungs = new List<double>();
                // The 0.1 tolerance keeps the last rung despite floating sums; rows fall at 8, 14,
                // … 56, nine in all.
                for (double yy = top; yy <= bottom + .1; yy += step) rungs.Add(yy);
                // Even rows (8, 20, 32, 44, 56) carry the flow; odd rows (50, 38, 26, 14) carry
                // the return, walked bottom to top.
                var runs = rungs.Where((_, i) => i % 2 == 0).ToList();
                var back2 = rungs.Where((_, i) => i % 2 == 1).Reverse().ToList();
                var outPts = new List<Point>();
                for (int i = 0; i < runs.Count; i++)
                {
                    bool leftX = i % 2 == 0;
                    outPts.Add(new(leftX ? left : right, runs[i])); outPts.Add(new(leftX ? right : left, runs[i]));
                }
                var backPts = new List<Point>();
                // With five flow rows the flow ends on the right at (86,56), startedLeft is false,
                // and the first return row runs from (86,50) leftwards.
                bool startedLeft = runs.Count % 2 == 0;                // the turn happens at the side the run ended on
                for (int i = 0; i < back2.Count; i++)
                {
                    bool leftX = (i % 2 == 0) == startedLeft;
                    backPts.Add(new(leftX ? left : right, back2[i])); backPts.Add(new(leftX ? right : left, back2[i]));
                }
                Pipe(outPts, red); Pipe(new[] { outPts[^1], backPts[0] }, red); Pipe(backPts, blue);
                return canvas;
            default:                                               // Meander
                var rowsM = new List<Point>();
                // Rows alternate direction; with nine rows there are 18 points.
                for (double yy = top, k = 0; yy <= bottom + .1; yy += step, k++)
                {
                    bool leftX = k % 2 == 0;
                    rowsM.Add(new(leftX ? left : right, yy)); rowsM.Add(new(leftX ? right : left, yy));
                }
                // half out, half home
                int half = rowsM.Count / 2;
                // Red takes points 0–9 and blue starts at point 9, (86,32), so the colours meet at
                // a shared point.
                Pipe(rowsM.Take(half + 1).ToList(), red);
                Pipe(rowsM.Skip(half).ToList(), blue);
                return canvas;
        }

        void Pipe(IReadOnlyList<Point> pts, Brush brush)
        {
            // Fewer than two points draws nothing, which also keeps the path text valid.
            if (pts.Count < 2) return;
            // Builds path markup such as "M8,58 L8,8 L86,8"; invariant culture keeps the decimal
            // point, and "0.#" keeps one decimal at most.
            string Data() => "M" + string.Join(" L", pts.Select(p => F(p.X) + "," + F(p.Y)));
            static string F(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            canvas.Children.Add(new Path { Data = Geometry.Parse(Data()), Stroke = brush, StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round });
        }
    }

    /// <summary>A small 54×40 sketch for a choice: a pipe rising at an angle, a split main with
    /// its branches, or a floor-heating layout.</summary>
    private static FrameworkElement Picture(string kind)
    {
        var c = new Canvas { Width = 54, Height = 40 };
        var brush = MepTheme.Brush("Ui56.Text");
        // Floor-heating kinds return their own 94×66 canvas instead of this 54×40 one.
        if (kind.StartsWith("fh:", StringComparison.Ordinal)) return FloorHeatingPicture(kind[3..]);
        if (kind.StartsWith("angle:", StringComparison.Ordinal) && double.TryParse(kind[6..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var angle))
        {
            // The rise is 20 and the run is the horizontal length for that rise, capped at 30; 90°
            // or more gives a vertical rise.
            double rad = angle * Math.PI / 180, rise = 20, run = angle >= 90 ? 0 : Math.Min(rise / Math.Tan(rad), 30);
            // When the run would exceed 30 the rise shrinks: at 30° the run stays 30 and the rise
            // becomes about 17.32.
            if (angle < 90 && rise / Math.Tan(rad) > 30) rise = 30 * Math.Tan(rad);
            // At 45° run and rise are both 20, half is 15, and the path is M2,30 H15 L35,10 H52,
            // centred on y=20.
            double half = (54 - run) / 2 - 2, y = 20 + rise / 2, y2 = 20 - rise / 2;
            Line($"M2,{F(y)} H{F(half)} L{F(half + run)},{F(y2)} H52", brush, 1.6);
            // Short accent ticks of ±4 mark both ends of the pipe.
            Line($"M2,{F(y - 4)} V{F(y + 4)} M52,{F(y2 - 4)} V{F(y2 + 4)}", MepTheme.Accent, 2);
        }
        else if (kind.StartsWith("split:", StringComparison.Ordinal))
        {
            Line("M2,14 H52 M2,26 H52", brush, 1.3);                                 // the existing main
            // Only the exact suffixes "Insert" and "Leave" draw branches, so "split:LeaveErase"
            // draws the main and the erase strokes only.
            string branch = kind[6..] switch { "Insert" => "M14,12 V28 M26,12 V28 M38,12 V28", "Leave" => "M20,12 V28 M38,12 V28", _ => "" };
            if (branch.Length > 0) Line(branch, MepTheme.Accent, 1.8);
            if (kind.EndsWith("Erase", StringComparison.Ordinal)) Line("M16,8 L22,4 M38,8 L32,4", MepTheme.Muted, 1.2);
        }
        // Kinds matching no prefix, or an angle that does not parse, return an empty canvas.
        return c;

        void Line(string data, Brush b, double width = 1.6) => c.Children.Add(new Path { Data = Geometry.Parse(data), Stroke = b, StrokeThickness = width, StrokeLineJoin = PenLineJoin.Round });
        static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Takes every choice and field exactly as shown, without checking or confirmation.</summary>
    internal bool TakeAsShown()
    {
        // Values are trimmed but not checked; with no checked choice the key is "".
        var fields = _fields.ToDictionary(p => p.Key, p => p.Value().Trim());
        Answer = new(_choices.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "", fields);
        // Leaves DialogResult unset, so the window is not closed here.
        return true;
    }

    private void Accept()
    {
        _error.Text = "";
        var fields = _fields.ToDictionary(p => p.Key, p => p.Value().Trim());
        // Stops at the first required field left empty; the message uses the full label, including
        // any option list.
        foreach (var f in _ask.Fields.Where(f => f.Required))
            if (fields[f.Key].Length == 0) { _error.Text = f.Label + " is needed."; return; }
        // Only fields with a unit and some text are checked; commas become dots, so "2,5" is read
        // as 2.5, and negatives are rejected.
        foreach (var f in _ask.Fields.Where(f => f.Unit.Length > 0 && fields[f.Key].Length > 0))
            if (!double.TryParse(fields[f.Key].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0)
                { _error.Text = f.Label + " is a number (0 or more)."; return; }
        Answer = new(_choices.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "", fields);
        // Setting DialogResult closes a window opened with ShowDialog and reports true to the
        // caller.
        DialogResult = true;
    }
}
