/*
 * Lets the user edit the routing options of the pipe or the duct tool, on a form whose fields
 * depend on the pipe flag. The constructor clones the caller's options, fills the lists from the
 * project's systems and series, fills the boxes from the clone, and lays out the sections. Accept
 * checks every box, writes the values into the clone, and only then copies the clone into the
 * caller's object and closes with true. Cancel, or any failed check, leaves the caller's options
 * untouched.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

/// <summary>
/// The Options of the duct and pipe tools: the system and series a new run is drawn in, its size,
/// height and side, how its bends and branches come out, and a pipe's fall. The options are edited
/// on a copy and written back only on OK.
/// </summary>
internal sealed class MepRouteOptionsWindow : Window
{
    private readonly MepRouteOptions _options;
    /// <summary>
    /// The working copy that every field is loaded from and written to; it reaches _options only
    /// through CopyFrom in Accept.
    /// </summary>
    private readonly MepRouteOptions _edit;
    /// <summary>
    /// Decides which systems and series are listed, which rows are shown, and whether Accept writes
    /// the fall.
    /// </summary>
    private readonly bool _pipe;
    private readonly ComboBox _system = new() { Width = 260 };
    private readonly ComboBox _series = new() { Width = 260 };
    private readonly TextBox _diameter = new(), _width = new(), _depth = new(), _elevation = new(), _offset = new(), _angle = new(), _slope = new(), _flow = new();
    private readonly ComboBox _reference = new(), _align = new(), _bend = new();
    private readonly CheckBox _direct = new() { Content = "One bend for a change of direction" };
    private readonly CheckBox _locked = new() { Content = "New sections come locked" };
    private readonly CheckBox _tees = new() { Content = "Tees cut the run they branch from" };
    private readonly CheckBox _up = new() { Content = "Rises towards the route's end" };
    private readonly TextBlock _error = new() { Foreground = MepTheme.Error, TextWrapping = TextWrapping.Wrap };

    public MepRouteOptionsWindow(MepProject project, MepRouteOptions options, bool pipe)
    {
        _options = options;
        _edit = options.Clone();
        _pipe = pipe;
        Title = "Vector MEP – " + (pipe ? "Pipe" : "Duct") + " options";
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        // Pipes are drawn on water systems and in pipe series, ducts on the others.
        foreach (var s in project.Systems.Where(s => s.Type.IsWater() == pipe && !MepSystemTypes.IsCarrier(s.Type)))
            _system.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name, s.Color), Tag = s.Code });
        // Matched by code, ignoring case; if the stored system is not in the list, nothing is
        // selected and OK reports that a system must be chosen.
        _system.SelectedItem = _system.Items.Cast<ComboBoxItem>().FirstOrDefault(i => ((string)i.Tag).Equals(_edit.System, StringComparison.OrdinalIgnoreCase));
        // The first entry has an empty code, which Accept stores as the series when this entry is
        // chosen.
        _series.Items.Add(new ComboBoxItem { Content = "(the system's own)", Tag = "" });
        foreach (var s in project.DuctSeries.Where(s => s.Pipe == pipe && s.Carrier == MepCarrier.None))
            _series.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name), Tag = s.Code });
        // A stored series that is not in the list falls back to the first entry, the system's own.
        _series.SelectedItem = _series.Items.Cast<ComboBoxItem>().FirstOrDefault(i => ((string)i.Tag).Equals(_edit.Series, StringComparison.OrdinalIgnoreCase)) ?? _series.Items[0];
        Fill(_reference, Enum.GetValues<MepHeightReference>(), _edit.Reference);
        Fill(_align, Enum.GetValues<MepSideAlignment>(), _edit.Align);
        Fill(_bend, Enum.GetValues<MepBendLength>(), _edit.BendLength);
        // Values are shown with at most two decimals, so a stored 2.456 appears as 2.46 and is
        // saved back as 2.46 on OK.
        _diameter.Text = N(_edit.Diameter); _width.Text = N(_edit.Width); _depth.Text = N(_edit.Depth);
        _elevation.Text = N(_edit.Elevation); _offset.Text = N(_edit.ExtraOffset); _angle.Text = N(_edit.BranchAngle);
        _slope.Text = N(_edit.Slope); _flow.Text = N(_edit.PreliminaryFlow);
        _direct.IsChecked = _edit.Direct; _locked.IsChecked = _edit.Locked; _tees.IsChecked = _edit.TeeCuts; _up.IsChecked = _edit.SlopeUp;

        var run = MepTheme.Form();
        MepTheme.FormRow(run, "System", _system);
        MepTheme.FormRow(run, "Series", _series);
        MepTheme.FormRow(run, pipe ? "Nominal size (DN)" : "Round diameter [mm]", _diameter);
        // Ducts get a rectangular width and height besides the round diameter; a pipe shows only
        // its nominal size.
        if (!pipe)
        {
            MepTheme.FormRow(run, "Rectangular width [mm]", _width);
            MepTheme.FormRow(run, "Rectangular height [mm]", _depth);
        }
        MepTheme.FormRow(run, pipe ? "Design flow [l/s]" : "Design flow [m³/h]", _flow);
        var place = MepTheme.Form();
        MepTheme.FormRow(place, "Height [mm]", _elevation);
        MepTheme.FormRow(place, "Measured to", _reference);
        MepTheme.FormRow(place, "Side of the line", _align);
        MepTheme.FormRow(place, "Extra offset [mm]", _offset);
        var shape = MepTheme.Form();
        MepTheme.FormRow(shape, "Bend radius", _bend);
        MepTheme.FormRow(shape, "Branch angle [°]", _angle);
        MepTheme.FormRow(shape, "", _direct);
        MepTheme.FormRow(shape, "", _tees);
        MepTheme.FormRow(shape, "", _locked);

        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(MepTheme.Section("Run", run));
        body.Children.Add(MepTheme.Section("Placing", place));
        body.Children.Add(MepTheme.Section("Fittings", shape));
        // The fall section, and with it the slope and its direction, appears only on the pipe
        // form.
        if (pipe)
        {
            var fall = MepTheme.Form();
            MepTheme.FormRow(fall, "Fall [%] (drainage)", _slope);
            MepTheme.FormRow(fall, "", _up);
            body.Children.Add(MepTheme.Section("Fall", fall));
        }
        body.Children.Add(Buttons());
        Content = body;
    }

    /// <summary>
    /// Invariant culture always writes a dot as the decimal separator, which matches what Number
    /// reads back.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The items are the enum values themselves, so Accept can cast SelectedItem straight back; the
    /// current value is selected by equality of the boxed values.
    /// </summary>
    private static void Fill<T>(ComboBox box, IEnumerable<T> values, T current)
    {
        foreach (var v in values) box.Items.Add(v);
        box.SelectedItem = current;
    }

    private FrameworkElement Buttons()
    {
        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, primary: true);
        ok.Click += (_, _) => Accept();
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_error);
        return foot;
    }

    /// <summary>
    /// Commas become dots before parsing with invariant culture, so 12,5 and 12.5 both read as
    /// 12.5; a text with both, such as 1,200.5, becomes 1.200.5 and fails.
    /// </summary>
    private static bool Number(TextBox box, out double value) =>
        double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void Accept()
    {
        // The system is checked first, so when there are several errors only the first one found
        // is shown.
        if (_system.SelectedItem is not ComboBoxItem { Tag: string system })
        {
            _error.Text = "Choose the system.";
            return;
        }
        // Sizes must be above 0; the offset, angle, fall and flow may be 0.
        if (!Number(_diameter, out var diameter) || diameter <= 0 || !Number(_width, out var width) || width <= 0
            || !Number(_depth, out var depth) || depth <= 0)
        {
            // All three size boxes are checked for both tools; on the pipe form the width and
            // height boxes are not shown and keep the values loaded from the copy.
            _error.Text = "The sizes are numbers above 0.";
            return;
        }
        if (!Number(_elevation, out var elevation) || !Number(_offset, out var offset) || !Number(_angle, out var angle)
            || !Number(_slope, out var slope) || slope < 0 || !Number(_flow, out var flow) || flow < 0)
        {
            // Height, offset and angle may be negative; a negative fall or flow also ends here.
            _error.Text = "The height, offset, angle, fall and flow are numbers.";
            return;
        }
        _edit.System = system;
        // No selection also gives an empty series.
        _edit.Series = (_series.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _edit.Diameter = diameter; _edit.Width = width; _edit.Depth = depth;
        _edit.Elevation = elevation; _edit.ExtraOffset = offset; _edit.BranchAngle = angle;
        // A duct keeps its stored fall, because its fall box is not shown; the rise checkbox is
        // read for both tools, and for a duct it still holds its loaded value.
        _edit.Slope = _pipe ? slope : _edit.Slope; _edit.SlopeUp = _up.IsChecked == true; _edit.PreliminaryFlow = flow;
        _edit.Reference = (MepHeightReference)_reference.SelectedItem;
        _edit.Align = (MepSideAlignment)_align.SelectedItem;
        _edit.BendLength = (MepBendLength)_bend.SelectedItem;
        _edit.Direct = _direct.IsChecked == true; _edit.Locked = _locked.IsChecked == true; _edit.TeeCuts = _tees.IsChecked == true;
        // Only at this point does the caller's object change; any earlier return leaves it as it
        // was.
        _options.CopyFrom(_edit);
        DialogResult = true;
    }
}
