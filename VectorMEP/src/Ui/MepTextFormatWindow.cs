/*
 * Edits one MepTextFormat in place. The constructor builds the General, Fields, Lines, Automatic
 * Text and Preview sections. Field-list actions (Insert, Move, Remove) change _format.Fields
 * directly, and Refresh then rebuilds the list box from those fields and redraws the preview.
 * ShowParameters builds the editor for the selected variable, and its Apply writes every parameter
 * change into that field at once. The general, line and automatic-text controls reach the format
 * only through Commit, which runs on OK and whenever one of the four combo boxes changes, so the
 * passed object can already hold edits before OK is pressed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

// ONE format, edited: the variables, the lines, the size rules, the
// direction. The order of the variables is the order of the writing.
internal sealed class MepTextFormatWindow : Window
{
    /// <summary>
    /// The format being edited; every action and the preview read and write this same object.
    /// </summary>
    readonly MepTextFormat _format;
    /// <summary>
    /// Variable names offered for the format's group, filled once in the constructor.
    /// </summary>
    readonly ListBox _available = new() { Height = 210, Width = 210 };
    /// <summary>
    /// Display strings mirroring _format.Fields index for index; Refresh rebuilds them, so its
    /// SelectedIndex is also the index into the fields.
    /// </summary>
    readonly ListBox _fields = new() { Height = 210, Width = 240 };
    readonly ContentControl _preview = new();
    /// <summary>
    /// Rebuilt by ShowParameters for whichever field is selected.
    /// </summary>
    readonly StackPanel _parameters = new();
    /// <summary>
    /// Index to select on the next Refresh, set by Insert and Move; -1 means keep the list box's
    /// own selection, which clearing the items would otherwise lose.
    /// </summary>
    int _pendingSelection = -1;

    /// <summary>
    /// projectHeight is only shown in the height hint, as the value a blank height stands for.
    /// </summary>
    public MepTextFormatWindow(MepTextFormat format, double projectHeight)
    {
        _format = format;
        Title = "Vector MEP – Dimension Text Format";
        Width = 1080;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        static TextBox Box(string text, double width = 80) => new()
        {
            Text = text, Width = width, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // General: name, height, colour, alignment.
        var name = Box(format.Name, 260);
        // A height of 0 or less shows as blank, and Commit reads blank back as 0, so zero means
        // "use the project height"; 1.256 would show as "1.26".
        var height = Box(format.Height > 0 ? N(format.Height) : "", 60);
        var colour = Box(format.Color, 60);
        // The index is the stored value: 0 Left, 1 Centre, 2 Right.
        var align = new ComboBox
        {
            Width = 90,
            ItemsSource = new[] { "Left", "Centre", "Right" },
            SelectedIndex = format.Align
        };
        var general = new StackPanel();
        general.Children.Add(Row(Text("Name"), name, Text("Height"), height,
            Text($"mm (blank: {N(projectHeight)})"), Text("Colour"), colour,
            Text("Alignment"), align));
        general.Children.Add(MepTheme.Hint("Colour: an index (1 red, 2 yellow, 3 " +
            "green, 4 cyan, 5 blue, 6 magenta, 7 white) or blank for the layer's."));

        // Fields: every variable of the object, plus a constant, a new row,
        // and ordering.
        foreach (var variable in MepTextValues.Variables(format.Group))
            _available.Items.Add(variable);
        var fieldButtons = new StackPanel
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Every button runs its action and then Refresh, so actions only change _format and
        // _pendingSelection and leave redrawing to Refresh.
        Button AddButton(string text, Action action)
        {
            var button = MepTheme.Button(text, 110);
            button.Margin = new Thickness(0, 0, 0, 6);
            button.Click += (_, _) =>
            {
                action();
                Refresh();
            };
            fieldButtons.Children.Add(button);
            return button;
        }
        // The default keeps its leading space, and Add constant passes the text untrimmed, so the
        // space is written before the unit.
        var constant = Box(" m³/h", 110);
        AddButton("Add →", () =>
        {
            if (_available.SelectedItem is string variable)
                Insert(MepTextField.Variable(variable));
        });
        fieldButtons.Children.Add(constant);
        AddButton("Add constant", () => Insert(MepTextField.Constant(constant.Text)));
        AddButton("New row", () => Insert(MepTextField.NewLine()));
        // Remove sets no pending selection, so Refresh reselects the same index, now the next
        // field; after removing the last field that index is out of range and nothing is selected.
        AddButton("Remove", () =>
        {
            var i = _fields.SelectedIndex;
            if (i >= 0)
                _format.Fields.RemoveAt(i);
        });
        AddButton("Up", () => Move(-1));
        AddButton("Down", () => Move(1));
        // Double-click does not go through AddButton, so it calls Refresh itself.
        _available.MouseDoubleClick += (_, _) =>
        {
            if (_available.SelectedItem is string variable)
            {
                Insert(MepTextField.Variable(variable));
                Refresh();
            }
        };
        // Refresh also calls ShowParameters directly, so the panel is rebuilt even when the
        // selected index stays the same.
        _fields.SelectionChanged += (_, _) => ShowParameters();

        var fields = Row(Labelled($"Variables of {format.Group}", _available),
            fieldButtons,
            Labelled("The format, in order", _fields),
            Labelled("Parameters of the variable", _parameters));

        // Lines: around the text.
        var reference = new ComboBox
        {
            Width = 110,
            ItemsSource = Enum.GetNames<MepTextReference>(),
            SelectedItem = format.Reference.ToString()
        };
        var symbol = new ComboBox
        {
            Width = 90,
            ItemsSource = Enum.GetNames<MepTextSymbol>(),
            SelectedItem = format.Symbol.ToString()
        };
        // Scale is only clamped to 0.2–4 in Commit; the text box accepts anything.
        var scale = Box(N(format.SymbolScale), 50);
        var baseline = new ComboBox
        {
            Width = 110,
            ItemsSource = Enum.GetNames<MepTextBaseline>(),
            SelectedItem = format.Baseline.ToString()
        };
        var lines = new StackPanel();
        lines.Children.Add(Row(Text("Reference line"), reference, Text("Symbol"),
            symbol, Text("Scale"), scale, Text("(0.2 – 4)"), Text("Baseline"),
            baseline));
        lines.Children.Add(MepTheme.Hint("Reference line: None, to the First part, " +
            "or to All the parts of the text. First / All rows: a line under the " +
            "first row or each row."));

        // Automatic Text: size rules and direction.
        var changes = new CheckBox
        {
            Content = "A text at each size change (one per run of a size)",
            IsChecked = format.ShowChanges,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var minD = Box(format.MinD > 0 ? N(format.MinD) : "", 60);
        var maxD = Box(format.MaxD > 0 ? N(format.MaxD) : "", 60);
        var minL = Box(format.MinL > 0 ? N(format.MinL) : "", 60);
        var direction = new ComboBox
        {
            Width = 200,
            ItemsSource = new[]
            {
                "Along X (UCS)", "Parallel, beside the edge", "Parallel, beside the axis"
            },
            SelectedIndex = (int)format.Direction
        };
        var dx = Box(N(format.Dx), 60);
        var dy = Box(N(format.Dy), 60);
        var auto = new StackPanel();
        auto.Children.Add(Row(changes, Text("Min D"), minD, Text("Max D"), maxD,
            Text("Min L"), minL, Text("mm")));
        auto.Children.Add(Row(Text("Direction"), direction, Text("Dx"), dx,
            Text("Dy"), dy, Text("mm")));

        var panel = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        panel.Children.Add(MepTheme.Section("General", general));
        panel.Children.Add(MepTheme.Section("Fields", fields));
        panel.Children.Add(MepTheme.Section("Lines", lines));
        panel.Children.Add(MepTheme.Section("Automatic Text", auto));
        panel.Children.Add(MepTheme.Section("Preview", _preview));
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var ok = MepTheme.Button("OK", 88, primary: true);
        // Only these combo boxes commit live; text and check box edits in these sections reach the
        // format and the preview only at OK or at the next combo change.
        foreach (var box in new[] { reference, symbol, baseline, align })
            box.SelectionChanged += (_, _) =>
            {
                // Commit must come first so that Refresh draws the preview from the new choice.
                Commit(name, height, colour, align, reference, symbol, scale,
                    baseline, changes, minD, maxD, minL, direction, dx, dy);
                Refresh();
            };
        ok.Click += (_, _) =>
        {
            Commit(name, height, colour, align, reference, symbol, scale, baseline,
                changes, minD, maxD, minL, direction, dx, dy);
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, isCancel: true));
        panel.Children.Add(buttons);
        Content = panel;
        // First fill of the field list, the preview and the parameter panel.
        Refresh();
    }

    /// <summary>
    /// Stacks a small muted caption above a control.
    /// </summary>
    static StackPanel Labelled(string title, UIElement content)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = title, Foreground = MepTheme.Muted, FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 3)
        });
        panel.Children.Add(content);
        return panel;
    }

    void Insert(MepTextField field)
    {
        // Inserts just after the selected field, or at the end when none is selected: with field 2
        // of 5 selected the new field goes to index 3, with none it goes to 5.
        var index = _fields.SelectedIndex >= 0
            ? _fields.SelectedIndex + 1 : _format.Fields.Count;
        _format.Fields.Insert(index, field);
        // The new field is selected after the Refresh that follows.
        _pendingSelection = index;
    }

    void Move(int by)
    {
        var i = _fields.SelectedIndex;
        // Swaps the selected field with its neighbour; by is -1 for up and 1 for down.
        var target = i + by;
        // Ends without change at either end: moving index 0 up gives target -1 and returns.
        if (i < 0 || target < 0 || target >= _format.Fields.Count)
            return;
        (_format.Fields[i], _format.Fields[target]) =
            (_format.Fields[target], _format.Fields[i]);
        // The selection follows the moved field.
        _pendingSelection = target;
    }

    void Refresh()
    {
        // Read before Clear, which drops the list box selection.
        var selected = _pendingSelection >= 0 ? _pendingSelection : _fields.SelectedIndex;
        _pendingSelection = -1;
        _fields.Items.Clear();
        // Constants show quoted, new rows as an arrow, and every other kind as {name}.
        foreach (var field in _format.Fields)
            _fields.Items.Add(field.Kind switch
            {
                "NewLine" => "↵  (new row)",
                "Constant" => $"\"{field.Name}\"",
                _ => "{" + field.Name + "}"
            });
        // The old selection is restored only while it is still in range.
        if (selected >= 0 && selected < _fields.Items.Count)
            _fields.SelectedIndex = selected;
        _preview.Content = MepTextFormatsWindow.Preview(_format, 420, 90);
        ShowParameters();
    }

    // The parameters of the chosen variable: how its number is written, and
    // the test of the formula A·x + B.
    void ShowParameters()
    {
        static TextBlock Label(string text) => new()
        {
            Text = text, Width = 70, VerticalAlignment = VerticalAlignment.Center
        };

        // The panel is cleared first so each call shows the controls for one field only.
        _parameters.Children.Clear();
        MepTextField? field = null;
        // Checked against the fields too, since the list box can briefly hold a different count.
        if (_fields.SelectedIndex >= 0 && _fields.SelectedIndex < _format.Fields.Count)
            field = _format.Fields[_fields.SelectedIndex];
        // Constants and new rows have no number to format, so only a hint is shown.
        if (field is not { Kind: "Variable" })
        {
            _parameters.Children.Add(MepTheme.Hint("Select a variable of the format " +
                "to set how its number is written."));
            return;
        }
        // The unit of the value, to keep with the unit chosen.
        var unit = field.Name.Contains('[')
            ? field.Name[(field.Name.IndexOf('[') + 1)..field.Name.IndexOf(']')]
            : field.Name is "Axis height" or "Length" or "Top of part"
                or "Bottom of part" ? "mm" : "";
        // unit above is the text between the brackets of the name, so "Flow [m³/h]" gives "m³/h";
        // the four listed names without brackets count as mm. Decimals is stored as -1 for "as
        // is", hence the +1 here: Decimals 2 selects "2".
        var decimals = new ComboBox
        {
            Width = 90,
            ItemsSource = new[] { "as is", "0", "1", "2", "3", "4" },
            SelectedIndex = field.Decimals + 1
        };
        // A stored unit overrides the value's own unit; an empty stored unit selects that own
        // unit.
        var units = new ComboBox
        {
            Width = 90,
            ItemsSource = MepTextValues.UnitsFor(unit),
            SelectedItem = field.Unit.Length > 0 ? field.Unit : unit
        };
        // Apply clamps a negative length to 0 and reads text that is not a number as 0.
        var length = new TextBox
        {
            Text = field.Length.ToString(CultureInfo.InvariantCulture), Width = 40
        };
        var show = new CheckBox { Content = "Write the unit", IsChecked = field.ShowUnit };
        var trim = new CheckBox { Content = "No trailing zeros", IsChecked = field.NoTrailingZeros };
        var plus = new CheckBox { Content = "+ for positive values", IsChecked = field.Plus };
        // A and B fall back to 1 and 0 when unreadable, which leaves the value unchanged.
        var a = new TextBox { Text = field.A.ToString(CultureInfo.InvariantCulture), Width = 50 };
        var b = new TextBox { Text = field.B.ToString(CultureInfo.InvariantCulture), Width = 50 };
        // A sample value for the result line only; it is never stored in the field.
        var test = new TextBox { Text = "123.456", Width = 70 };
        var result = new TextBlock
        {
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Writes every control into the field on each change, then shows the test result and
        // redraws only the preview; a full Refresh would rebuild this panel and replace the text
        // box being typed in.
        void Apply()
        {
            field.Decimals = decimals.SelectedIndex - 1;
            // Choosing the value's own unit stores "", so the field keeps following that unit
            // instead of a fixed copy of it.
            field.Unit = units.SelectedItem as string == unit
                ? "" : units.SelectedItem as string ?? "";
            field.Length = int.TryParse(length.Text, out var l) ? Math.Max(l, 0) : 0;
            field.ShowUnit = show.IsChecked == true;
            field.NoTrailingZeros = trim.IsChecked == true;
            field.Plus = plus.IsChecked == true;
            // A comma is read as a decimal point, so "1,5" gives 1.5.
            field.A = double.TryParse(a.Text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var fa) ? fa : 1;
            field.B = double.TryParse(b.Text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var fb) ? fb : 0;
            // The result is shown only when the test text reads as a number; Format gets the raw
            // text, the number and the value's own unit.
            result.Text = double.TryParse(test.Text.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                ? "→ " + MepTextValues.Format(field, (test.Text, x, unit)) : "";
            _preview.Content = MepTextFormatsWindow.Preview(_format, 420, 90);
        }
        decimals.SelectionChanged += (_, _) => Apply();
        units.SelectionChanged += (_, _) => Apply();
        foreach (var box in new[] { length, a, b, test })
            box.TextChanged += (_, _) => Apply();
        foreach (var box in new[] { show, trim, plus })
        {
            box.Checked += (_, _) => Apply();
            box.Unchecked += (_, _) => Apply();
        }
        _parameters.Children.Add(new TextBlock
        {
            Text = "{" + field.Name + "}", FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        _parameters.Children.Add(H(Label("Decimals"), decimals));
        _parameters.Children.Add(H(Label("Unit"), units));
        _parameters.Children.Add(H(Label("Length"), length,
            new TextBlock { Text = " (leading zeros)", Foreground = MepTheme.Muted,
                VerticalAlignment = VerticalAlignment.Center }));
        _parameters.Children.Add(show);
        _parameters.Children.Add(trim);
        _parameters.Children.Add(plus);
        _parameters.Children.Add(H(new TextBlock { Text = "A·x + B   A ",
            VerticalAlignment = VerticalAlignment.Center }, a,
            new TextBlock { Text = "  B ", VerticalAlignment = VerticalAlignment.Center }, b));
        _parameters.Children.Add(H(Label("Test"), test, result));
        // Runs once so the result shows at once; it also writes the controls back into the field.
        Apply();
    }

    /// <summary>
    /// Like H, except for a bottom margin of 6 instead of 5.
    /// </summary>
    static StackPanel Row(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    static StackPanel H(params UIElement[] items)
    {
        // Horizontal row.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Up to two decimals with a point in every culture: 2 gives "2", 1.5 gives "1.5".
    /// </summary>
    static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    static TextBlock Text(string text) => new()
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
    };

    /// <summary>
    /// The text with commas turned into points, or the fallback when it does not parse: "2,5" gives
    /// 2.5, "abc" gives fallback.
    /// </summary>
    static double Number(TextBox box, double fallback)
        => double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : fallback;

    // Writes the controls back into the format.
    void Commit(TextBox name, TextBox height, TextBox colour, ComboBox align,
        ComboBox reference, ComboBox symbol, TextBox scale, ComboBox baseline,
        CheckBox changes, TextBox minD, TextBox maxD, TextBox minL,
        ComboBox direction, TextBox dx, TextBox dy)
    {
        // A blank name keeps the old one, so a format never loses its name here.
        _format.Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : _format.Name;
        // Blank or negative height becomes 0, the "use the project height" value.
        _format.Height = Math.Max(Number(height, 0), 0);
        _format.Color = colour.Text.Trim();
        _format.Align = Math.Max(align.SelectedIndex, 0);
        // Each combo box holds the names of its enum, so Parse gets back the member that was
        // shown.
        _format.Reference = Enum.Parse<MepTextReference>((string)reference.SelectedItem!);
        _format.Symbol = Enum.Parse<MepTextSymbol>((string)symbol.SelectedItem!);
        // Blank scale gives 1, and values outside 0.2–4 are pulled to the nearer end: "10" gives
        // 4.
        _format.SymbolScale = Math.Clamp(Number(scale, 1), 0.2, 4);
        _format.Baseline = Enum.Parse<MepTextBaseline>((string)baseline.SelectedItem!);
        _format.ShowChanges = changes.IsChecked == true;
        // These limits are not clamped, and blank gives 0, which the constructor shows as blank
        // again.
        _format.MinD = Number(minD, 0);
        _format.MaxD = Number(maxD, 0);
        _format.MinL = Number(minL, 0);
        // The index follows the order of the direction list built in the constructor.
        _format.Direction = (MepTextDirection)Math.Max(direction.SelectedIndex, 0);
        _format.Dx = Number(dx, 0);
        _format.Dy = Number(dy, 0);
    }
}
