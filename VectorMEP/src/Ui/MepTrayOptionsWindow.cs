/*
 * Lets the user edit the cable route tool's options: a carrier system, a carrier series with its
 * offered widths, the size, and the placing. The caller's options are cloned and the clone is
 * loaded into the controls. Accept validates the input, writes the clone and copies it back only
 * on success. Choosing a series refills the width list from that series' sizes, and accepting also
 * takes that series' fittings into the options.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

/// <summary>
/// The Options of the cable route tool: the carrier system and series (tray, ladder, trunking,
/// conduit), its width and height, where it runs and its bends. Edited on a copy, written back on OK.
/// </summary>
internal sealed class MepTrayOptionsWindow : Window
{
    /// <summary>
    /// Kept to look up a series' sizes and fittings by code after construction.
    /// </summary>
    private readonly MepProject _project;
    private readonly MepRouteOptions _options;
    private readonly MepRouteOptions _edit;
    private readonly ComboBox _system = new() { Width = 260 };
    private readonly ComboBox _series = new() { Width = 260 };
    /// <summary>
    /// Editable, so a width that is not in the series list can be typed; Accept reads its text, not
    /// its selected item.
    /// </summary>
    private readonly ComboBox _size = new() { Width = 260, IsEditable = true };
    private readonly TextBox _depth = new(), _elevation = new(), _offset = new();
    private readonly ComboBox _reference = new(), _align = new(), _bend = new();
    private readonly CheckBox _real = new() { Content = "Fittings from the supplier's blocks" };
    private readonly TextBlock _error = new() { Foreground = MepTheme.Error, TextWrapping = TextWrapping.Wrap };

    public MepTrayOptionsWindow(MepProject project, MepRouteOptions options)
    {
        _project = project;
        _options = options;
        _edit = options.Clone();
        Title = "Vector MEP – Cable route options";
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        // Only carrier systems are offered, the reverse of the pipe and duct form's filter.
        foreach (var s in project.Systems.Where(s => MepSystemTypes.IsCarrier(s.Type)))
            _system.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name, s.Color), Tag = s.Code });
        // No fallback: a stored system that is not in the list leaves nothing selected, and OK
        // then asks for one.
        _system.SelectedItem = _system.Items.Cast<ComboBoxItem>().FirstOrDefault(i => ((string)i.Tag).Equals(_edit.System, StringComparison.OrdinalIgnoreCase));
        foreach (var s in project.DuctSeries.Where(s => s.Carrier != MepCarrier.None))
            _series.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name), Tag = s.Code });
        // Hooked before the series is selected, so the selection below already fills the size
        // list.
        _series.SelectionChanged += (_, _) => FillSizes();
        // A stored series that is not offered falls back to the first carrier series, or to none
        // if the project has no carrier series.
        _series.SelectedItem = _series.Items.Cast<ComboBoxItem>().FirstOrDefault(i => ((string)i.Tag).Equals(_edit.Series, StringComparison.OrdinalIgnoreCase))
            ?? _series.Items.Cast<ComboBoxItem>().FirstOrDefault();
        // Runs again in case the selection above raised no change, for example when there is no
        // series to select.
        FillSizes();
        // Set after the list is filled, so the stored width shows even if the series is not made
        // in that width.
        _size.Text = N(_edit.Width);
        foreach (var v in Enum.GetValues<MepHeightReference>()) _reference.Items.Add(v);
        _reference.SelectedItem = _edit.Reference;
        foreach (var v in Enum.GetValues<MepSideAlignment>()) _align.Items.Add(v);
        _align.SelectedItem = _edit.Align;
        foreach (var v in Enum.GetValues<MepBendLength>()) _bend.Items.Add(v);
        _bend.SelectedItem = _edit.BendLength;
        _depth.Text = N(_edit.Depth); _elevation.Text = N(_edit.Elevation); _offset.Text = N(_edit.ExtraOffset);
        _real.IsChecked = _edit.RealProducts;

        var run = MepTheme.Form();
        MepTheme.FormRow(run, "System", _system);
        MepTheme.FormRow(run, "Carrier series", _series);
        MepTheme.FormRow(run, "Width [mm]", _size);
        MepTheme.FormRow(run, "Height [mm]", _depth);
        var place = MepTheme.Form();
        MepTheme.FormRow(place, "Height [mm]", _elevation);
        MepTheme.FormRow(place, "Measured to", _reference);
        MepTheme.FormRow(place, "Side of the line", _align);
        MepTheme.FormRow(place, "Extra offset [mm]", _offset);
        MepTheme.FormRow(place, "Bend radius", _bend);
        MepTheme.FormRow(place, "", _real);

        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(MepTheme.Section("Carrier", run));
        body.Children.Add(MepTheme.Section("Placing", place));
        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, primary: true);
        ok.Click += (_, _) => Accept();
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_error);
        body.Children.Add(foot);
        Content = body;
    }

    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    // The widths the chosen series is made in.
    private void FillSizes()
    {
        // Clearing the items can clear the typed text, so the text is saved and put back; the list
        // changes but the width the user typed stays.
        var text = _size.Text;
        _size.Items.Clear();
        // A series code the project does not know leaves the list empty.
        if (_series.SelectedItem is ComboBoxItem { Tag: string code } && _project.Series(code) is { } series)
            foreach (var width in series.Sizes)
                _size.Items.Add(N(width));
        _size.Text = text;
    }

    private static bool Number(string text, out double value) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void Accept()
    {
        // Both the system and the series must be chosen; unlike the pipe and duct form, this
        // series list has no empty entry.
        if (_system.SelectedItem is not ComboBoxItem { Tag: string system } || _series.SelectedItem is not ComboBoxItem { Tag: string series })
        {
            _error.Text = "Choose the system and the carrier series.";
            return;
        }
        // The width is parsed from the combo box text, so a typed 300 and a 300 picked from the
        // list read the same.
        if (!Number(_size.Text, out var width) || width <= 0 || !Number(_depth.Text, out var depth) || depth <= 0)
        {
            _error.Text = "The width and height are numbers above 0.";
            return;
        }
        // Height and offset may be 0 or negative.
        if (!Number(_elevation.Text, out var elevation) || !Number(_offset.Text, out var offset))
        {
            _error.Text = "The height and offset are numbers.";
            return;
        }
        _edit.System = system; _edit.Series = series;
        _edit.Width = width; _edit.Depth = depth; _edit.Elevation = elevation; _edit.ExtraOffset = offset;
        _edit.Reference = (MepHeightReference)_reference.SelectedItem;
        _edit.Align = (MepSideAlignment)_align.SelectedItem;
        _edit.BendLength = (MepBendLength)_bend.SelectedItem;
        _edit.RealProducts = _real.IsChecked == true;
        // A series change brings its own fittings vocabulary.
        _edit.Tray = _project.Series(series)?.Fittings?.Clone() ?? _edit.Tray;
        // Only here does the caller's object change.
        _options.CopyFrom(_edit);
        DialogResult = true;
    }
}
