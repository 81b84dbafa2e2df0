/*
 * Builds a dialog for editing how a dimension's text is shown: a list of text formats with
 * previews for one group, four style check boxes, a rotation box and one text box per manual
 * field, plus a live preview of the result. Edit reads every control into a new
 * MepDimensionTextEdit, and Refresh passes it to the caller's rows callback and shows the rows it
 * returns. Most controls call Refresh when they change, so the preview follows each edit. OK
 * stores the Edit result in Result and closes with a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VectorMEP.Ui;

/// <summary>
/// What a dimension says, in the format a text note uses and with its own fields.
/// </summary>
internal sealed class MepDimensionTextWindow : Window
{
    /// <summary>
    /// Each item's Tag holds the format name, which Edit reads back as the chosen format.
    /// </summary>
    readonly ListBox _formats = new() { Width = 420, Height = 330 };
    readonly TextBlock _now = new()
    {
        FontFamily = new FontFamily("Consolas"),
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(6),
    };
    /// <summary>
    /// Caller-supplied function that turns an edit into the text rows the preview shows.
    /// </summary>
    readonly Func<MepDimensionTextEdit, List<string>> _rows;
    /// <summary>
    /// Keyed by manual field name, so Edit can copy every box's text into the edit's Manual
    /// dictionary.
    /// </summary>
    readonly Dictionary<string, TextBox> _manual = new();
    readonly CheckBox _under = new() { Content = "Underline", Margin = new Thickness(0, 0, 0, 4) };
    readonly CheckBox _over = new() { Content = "Overline", Margin = new Thickness(0, 0, 0, 4) };
    readonly CheckBox _byside = new() { Content = "Rows side by side", Margin = new Thickness(0, 0, 0, 4) };
    readonly CheckBox _wipeout = new() { Content = "Wipeout under the text", Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBox _angle = new() { Width = 70 };

    /// <summary>
    /// The incoming flags with their four lowest bits cleared, kept so that Edit can OR the check
    /// box bits back on top without losing the other bits.
    /// </summary>
    int _baseFlags;

    public MepDimensionTextEdit Result { get; private set; }

    public MepDimensionTextWindow(MepProject project, MepTextGroup group, MepDimensionTextEdit current,
        Func<MepDimensionTextEdit, List<string>> rows)
    {
        _rows = rows;
        // For example, flags 19 become 19 & ~15 = 16.
        _baseFlags = current.Flags & ~15;
        Title = "Vector MEP – Dimension Text";
        Width = 1130;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        foreach (MepTextFormat f in project.Texts.Of(group))
        {
            DockPanel face = new();
            FrameworkElement sample = MepTextFormatsWindow.Preview(f, 200, 54);
            DockPanel.SetDock(sample, Dock.Right);
            face.Children.Add(sample);
            face.Children.Add(new TextBlock { Text = f.Name, VerticalAlignment = VerticalAlignment.Center });
            _formats.Items.Add(new ListBoxItem
            {
                Content = face, Tag = f.Name,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(4, 2, 4, 2),
            });
            // Selects the format whose name matches the current one; if several match, the last
            // one wins.
            if (f.Name == current.Format)
            {
                _formats.SelectedIndex = _formats.Items.Count - 1;
            }
        }
        // With no match, the first format is chosen; with an empty list nothing is selected and
        // Edit falls back to an empty format name.
        if (_formats.SelectedIndex < 0 && _formats.Items.Count > 0)
        {
            _formats.SelectedIndex = 0;
        }
        // Hooked after the initial selection is set, so setting up the list does not call Refresh
        // before the other controls exist.
        _formats.SelectionChanged += (_, _) => Refresh();

        // The boxes are set before their handlers are attached below, so these assignments do not
        // call Refresh.
        _under.IsChecked = (current.Flags & MepTextObjects.Underline) != 0;
        _over.IsChecked = (current.Flags & MepTextObjects.Overline) != 0;
        _byside.IsChecked = (current.Flags & MepTextObjects.Byside) != 0;
        _wipeout.IsChecked = (current.Flags & MepTextObjects.Wipeout) != 0;
        foreach (CheckBox c in new[] { _under, _over, _byside, _wipeout })
        {
            c.Checked += (_, _) => Refresh();
            c.Unchecked += (_, _) => Refresh();
        }

        // Written with the invariant culture so that Edit's invariant parse reads it back
        // unchanged.
        _angle.Text = current.Rotation.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        StackPanel options = new();
        options.Children.Add(_under);
        options.Children.Add(_over);
        options.Children.Add(_byside);
        options.Children.Add(_wipeout);
        StackPanel angleRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        angleRow.Children.Add(new TextBlock { Text = "Angle ", VerticalAlignment = VerticalAlignment.Center });
        angleRow.Children.Add(_angle);
        angleRow.Children.Add(new TextBlock { Text = " °", VerticalAlignment = VerticalAlignment.Center });
        options.Children.Add(angleRow);

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        // One label and text box row per manual field, 30 units high, with the box in the second
        // column.
        for (int i = 0; i < MepTextValues.ManualFields.Length; i++)
        {
            string name = MepTextValues.ManualFields[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            TextBlock label = new()
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(label, i);
            grid.Children.Add(label);
            // A field missing from the current edit starts empty; the handler is attached after
            // the text is set.
            TextBox box = new() { Text = current.Manual.TryGetValue(name, out string v) ? v : "", VerticalAlignment = VerticalAlignment.Center };
            box.TextChanged += (_, _) => Refresh();
            Grid.SetRow(box, i);
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
            _manual[name] = box;
        }

        // Format, then options and own fields, then the text, side by side.
        StackPanel side = new() { Margin = new Thickness(14, 0, 14, 0), Width = 300 };
        side.Children.Add(MepTheme.Section("Options", options));
        StackPanel fields = new();
        fields.Children.Add(grid);
        fields.Children.Add(MepTheme.Hint("A format shows these where it has the variable Text "
            + "note or Manual 1–5 (Text Formats)."));
        side.Children.Add(MepTheme.Section("Its own fields", fields));

        Border shown = new()
        {
            Child = _now,
            Width = 260,
            MinHeight = 120,
            BorderBrush = MepTheme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
        StackPanel columns = new() { Orientation = Orientation.Horizontal };
        columns.Children.Add(MepTheme.Section($"Format ({group})", _formats));
        columns.Children.Add(side);
        columns.Children.Add(MepTheme.Section("The text", shown));

        StackPanel body = new() { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(columns);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0) };
        Button ok = MepTheme.Button("OK", 88, primary: true);
        // Result is set only here, so a cancelled dialog leaves it unassigned.
        ok.Click += (_, _) =>
        {
            Result = Edit();
            DialogResult = true;
        };
        actions.Children.Add(ok);
        actions.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        body.Children.Add(actions);
        Content = body;
        // Fills the preview once, after every control exists, because none of the handlers has run
        // during setup.
        Refresh();
    }

    /// <summary>
    /// Builds a new edit from the controls as they stand; Refresh and OK both call it.
    /// </summary>
    MepDimensionTextEdit Edit()
    {
        int flags = _baseFlags
            | (_under.IsChecked == true ? MepTextObjects.Underline : 0)
            | (_over.IsChecked == true ? MepTextObjects.Overline : 0)
            | (_byside.IsChecked == true ? MepTextObjects.Byside : 0)
            | (_wipeout.IsChecked == true ? MepTextObjects.Wipeout : 0);
        // A comma is taken as the decimal point, so "12,5" gives 12.5; text that fails to parse
        // gives an angle of 0.
        double angle = double.TryParse(_angle.Text.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double a) ? a : 0;
        // The format is the selected item's Tag, or an empty string when nothing is selected, and
        // Manual is copied into a new dictionary.
        return new MepDimensionTextEdit(
            (_formats.SelectedItem as ListBoxItem)?.Tag as string ?? "",
            flags,
            _manual.ToDictionary(m => m.Key, m => m.Value.Text),
            angle);
    }

    /// <summary>Shows the rows, side by side or stacked, underlined or else overlined.</summary>
    void Refresh()
    {
        MepDimensionTextEdit e = Edit();
        List<string> rows = _rows(e);
        // Side by side joins the rows with three spaces, otherwise each row goes on its own line.
        _now.Text = (e.Flags & MepTextObjects.Byside) != 0
            ? string.Join("   ", rows) : string.Join("\n", rows);
        // Underline wins when both underline and overline are set; with neither set, the
        // decoration is cleared.
        _now.TextDecorations = (e.Flags & MepTextObjects.Underline) != 0 ? TextDecorations.Underline
            : (e.Flags & MepTextObjects.Overline) != 0 ? TextDecorations.OverLine : null;
    }
}
