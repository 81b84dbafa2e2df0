/*
 * A WPF dialog for running indexes. It builds three tabs: choosing a format and numbering mode for
 * placing indexes, editing a working list of index formats, and choosing existing index rows to
 * renumber or remove. All three tabs share `_formats`. After the list of formats or their groups
 * changes, `RefreshFormats` rebuilds every control that depends on it. Numbers shown as free come
 * from the caller's `_next` callback. The rows listed come from `_rows`. No button edits the
 * drawing: each one builds a `MepIndexRequest` and passes it to `Finish`, which checks the format
 * names before setting `Request` and `DialogResult`.
 */
namespace VectorMEP.Ui;

using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>The running index dialog: the ordered numbers that MEP pieces get in a drawing.</summary>
internal sealed class MepIndexWindow : Window
{
    /// <summary>
    /// The working list of formats that every tab reads and edits. It is a new list, so adding or
    /// removing formats here never changes `project.IndexFormats`. Every request also carries this
    /// list.
    /// </summary>
    readonly List<MepIndexFormat> _formats;
    readonly List<MepIndexRow> _rows;
    /// <summary>
    /// Caller's callback that takes a format and a starting number and returns an int. The Place
    /// tab shows that int as the first free number.
    /// </summary>
    readonly Func<MepIndexFormat, int, int> _next;
    readonly TextBlock _status = MepTheme.Hint("");

    // The parts: what pressing Place will do.
    readonly ComboBox _group = new() { Width = 220 };
    readonly ListBox _placeList = new() { Height = 250 };
    readonly RadioButton _firstFree = new() { Content = "Use the first free number", IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };
    readonly RadioButton _given = new() { Content = "Use the number given, or the next free after it", Margin = new Thickness(0, 0, 0, 6) };
    readonly RadioButton _same = new() { Content = "Use the same number for every part", Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// Starts disabled to match `_firstFree`, which starts checked. The radios' `Checked` handlers
    /// are attached later and do not run for that initial state.
    /// </summary>
    readonly TextBox _number = new() { Width = 80, IsEnabled = false };
    readonly TextBlock _placePreview = new() { FontFamily = new FontFamily("Consolas"), FontSize = 16, Margin = new Thickness(0, 10, 0, 0) };

    // The formats.
    readonly ListBox _formatList = new() { Height = 330, Width = 230 };
    readonly TextBox _name = new(), _description = new(), _prefix = new(), _suffix = new(), _first = new(), _digits = new();
    readonly ComboBox _formatGroup = new() { IsEditable = true };
    readonly CheckBox _perSystem = new() { Content = "Same index allowed in different systems" };
    /// <summary>
    /// One check box per `MepTextGroup` value, filled in by `FormatsTab`. `LoadFormat` sets them
    /// from a format, and `StoreFormat` turns the ticked ones back into `Validity`.
    /// </summary>
    readonly Dictionary<MepTextGroup, CheckBox> _validity = new();
    readonly TextBlock _formatPreview = new() { FontFamily = new FontFamily("Consolas"), FontSize = 16, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// True while `LoadFormat` copies a format into the controls, so the change events those
    /// assignments raise do not reach `StoreFormat`.
    /// </summary>
    bool _loading;

    // The indexes in the drawing.
    readonly ComboBox _filter = new() { Width = 220 };
    readonly ListView _indexes = new() { SelectionMode = SelectionMode.Extended, Height = 300 };
    readonly TextBlock _current = MepTheme.Hint("");
    readonly TextBox _newFirst = new() { Width = 80, Text = "1" };
    readonly CheckBox _compact = new() { Content = "Remove gaps and duplicates", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Set only by `Finish`, just before the dialog result becomes true. It stays null when the
    /// window closes any other way.
    /// </summary>
    public MepIndexRequest Request { get; private set; }

    public MepIndexWindow(MepProject project, List<MepIndexRow> rows, Func<MepIndexFormat, int, int> next)
    {
        // Each format is passed through `Clone` before the window works on it. Names, groups and
        // the Place list are all drawn from these objects.
        _formats = project.IndexFormats.Select(f => f.Clone()).ToList();
        _rows = rows;
        _next = next;
        Title = "Vector MEP – Running Index";
        Width = 1050;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        var pages = new TabControl();
        pages.Items.Add(new TabItem { Header = "Place", Content = PlaceTab() });
        pages.Items.Add(new TabItem { Header = "Formats", Content = FormatsTab() });
        pages.Items.Add(new TabItem { Header = "Indexes", Content = IndexesTab() });

        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        var save = MepTheme.Button("Save formats", width: 110);
        save.Click += (_, _) => Finish(new(MepIndexAction.Formats, _formats, ""));
        left.Children.Add(save);
        left.Children.Add(MepTheme.Button("Cancel", width: 88, cancel: true));
        DockPanel.SetDock(left, Dock.Right);
        buttons.Children.Add(left);
        buttons.Children.Add(_status);
        DockPanel.SetDock(buttons, Dock.Bottom);

        var layout = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        layout.Children.Add(buttons);
        layout.Children.Add(pages);
        Content = layout;

        // Runs after all three tabs are built, because it fills `_formatList`, `_group` and
        // `_filter`. Through their selection events it also fills the Place list and the index
        // list.
        RefreshFormats();
        pages.SelectedIndex = 0;
    }

    /// <summary>Close with a result. The window's buttons ask; they never change the drawing themselves.</summary>
    void Finish(MepIndexRequest request)
    {
        // Every action passes through this check, not only saving formats, because every request
        // carries `_formats`. Names are compared trimmed and without case, so "Pipes" and " pipes"
        // count as the same name. Nothing is returned while the check fails.
        var names = _formats.Select(f => f.Name.Trim()).ToList();
        if (names.Any(n => n.Length == 0))
        {
            Say("Every format needs a name.", problem: true);
            return;
        }
        if (names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            Say("Two formats have the same name.", problem: true);
            return;
        }
        // `Request` is assigned before `DialogResult`, so it is already set when the dialog
        // closes.
        Request = request;
        DialogResult = true;
    }

    void Say(string text, bool problem = false)
    {
        _status.Text = text;
        _status.Foreground = problem ? MepTheme.Error : MepTheme.Muted;
    }

    // ------------------------------------------------------------------ Place

    MepIndexFormat Placing => (_placeList.SelectedItem as ListBoxItem)?.Tag as MepIndexFormat;

    UIElement PlaceTab()
    {
        _group.SelectionChanged += (_, _) => FillPlaceList();
        _placeList.SelectionChanged += (_, _) => PlacePreview();
        foreach (var radio in new[] { _firstFree, _given, _same })
        {
            radio.GroupName = "numbering";
            // Every radio enables the number box unless "first free" is the checked one. The
            // preview is then redrawn, and while the box is disabled the preview also refills it.
            radio.Checked += (_, _) => { _number.IsEnabled = _firstFree.IsChecked != true; PlacePreview(); };
        }
        _number.TextChanged += (_, _) => PlacePreview();

        var format = new StackPanel();
        var pick = new StackPanel();
        var groupRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        groupRow.Children.Add(new TextBlock { Text = "Group  ", VerticalAlignment = VerticalAlignment.Center });
        groupRow.Children.Add(_group);
        pick.Children.Add(groupRow);
        pick.Children.Add(_placeList);
        format.Children.Add(MepTheme.Section("Format", pick));

        var numbering = new StackPanel();
        numbering.Children.Add(_firstFree);
        numbering.Children.Add(_given);
        numbering.Children.Add(_same);
        var numberRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        numberRow.Children.Add(new TextBlock { Text = "Number  ", VerticalAlignment = VerticalAlignment.Center });
        numberRow.Children.Add(_number);
        var next = MepTheme.Button("Next free", width: 90);
        next.Click += (_, _) =>
        {
            if (Placing is not { } format)
                return;
            // Outside first-free mode, a number that parses is the start. Otherwise the format's
            // `First` is used, so with first-free checked the box text is ignored. Example:
            // `_given` checked, box "12": `_next` is asked from 12. Box "abc": it is asked from
            // `format.First`.
            var from = int.TryParse(_number.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var given) && _firstFree.IsChecked != true
                ? given : format.First;
            // The callback's result goes into the number box. The box's `TextChanged` handler then
            // redraws the preview from it.
            var number = _next(format, from);
            _number.Text = number.ToString(CultureInfo.InvariantCulture);
            Say($"{format.Text(number)} is the first free index of {format.Name}{(_firstFree.IsChecked == true ? "" : $" from {from}")}.");
        };
        numberRow.Children.Add(next);
        numbering.Children.Add(numberRow);
        numbering.Children.Add(_placePreview);
        numbering.Children.Add(MepTheme.Hint(
            "Place closes the window: pick the parts one after another in the drawing (or Select a set); each gets the next number. Enter ends."));
        var place = MepTheme.Button("Place", primary: true, width: 100);
        place.HorizontalAlignment = HorizontalAlignment.Right;
        place.VerticalAlignment = VerticalAlignment.Bottom;
        place.Margin = new Thickness(0, 10, 0, 0);
        place.Click += (_, _) =>
        {
            if (Placing is not { } format)
            {
                Say("Choose a format.", problem: true);
                return;
            }
            // This parse ignores the radios. In first-free mode the box still holds a value,
            // because `PlacePreview` keeps it set to `_next(format, First)` while the box is
            // disabled.
            var from = int.TryParse(_number.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var given) ? given : format.First;
            // Modes are checked in the order Same, then Given; anything else becomes FirstFree.
            // The request carries the format by name, so `Finish` must accept the names.
            var numbering = _same.IsChecked == true ? MepIndexNumbering.Same : _given.IsChecked == true ? MepIndexNumbering.Given : MepIndexNumbering.FirstFree;
            Finish(new(MepIndexAction.Place, _formats, format.Name, numbering, from));
        };
        var page = new DockPanel();
        DockPanel.SetDock(place, Dock.Bottom);
        page.Children.Add(place);
        page.Children.Add(numbering);

        var columns = MepScopePanel.Columns(format, MepTheme.Section("Numbering", page));
        columns.Margin = new Thickness(0, 10, 0, 0);
        return columns;
    }

    void FillPlaceList()
    {
        // A null selection and the "(all groups)" item both give "", which lets every format
        // through the filter below.
        var group = (_group.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // The selection is remembered by name because the list items are rebuilt from scratch. The
        // comparison below is exact, including case.
        var keep = Placing?.Name;
        _placeList.Items.Clear();
        foreach (var format in _formats.Where(f => group.Length == 0 || f.Group.Equals(group, StringComparison.OrdinalIgnoreCase)))
        {
            var row = new DockPanel();
            var index = new TextBlock
            {
                Text = format.Text(format.First),
                FontFamily = new FontFamily("Consolas"),
                Foreground = MepTheme.Accent,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(index, Dock.Right);
            row.Children.Add(index);
            row.Children.Add(MepTheme.Item(format.Name, format.Description));
            _placeList.Items.Add(new ListBoxItem
            {
                Content = row,
                Tag = format,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 4, 6, 4),
            });
            // If several formats share the name, the last one listed stays selected. The
            // comparison is case-sensitive.
            if (format.Name == keep)
                _placeList.SelectedIndex = _placeList.Items.Count - 1;
        }
        // If the old choice is gone, for example it was deleted or filtered out by group, the
        // first visible format is selected instead.
        if (_placeList.SelectedIndex < 0 && _placeList.Items.Count > 0)
            _placeList.SelectedIndex = 0;
        PlacePreview();
    }

    void PlacePreview()
    {
        if (Placing is not { } format)
        {
            _placePreview.Text = "";
            return;
        }
        // In first-free mode the box is always overwritten with the callback's number. An emptied
        // box is refilled in the other modes too, so the parse below usually has text to read.
        if (!_number.IsEnabled || _number.Text.Length == 0)
            _number.Text = _next(format, format.First).ToString(CultureInfo.InvariantCulture);
        var from = int.TryParse(_number.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var given) ? given : format.First;
        // With Same the preview repeats one index, from 7 giving Text(7), Text(7), …. Otherwise it
        // shows the starting index and notes that later parts take the next free numbers.
        _placePreview.Text = _same.IsChecked == true
            ? $"{format.Text(from)}, {format.Text(from)}, …"
            : $"{format.Text(from)}, then the next free numbers";
        _placePreview.Foreground = MepTheme.Accent;
    }

    // ---------------------------------------------------------------- Formats

    MepIndexFormat Editing => (_formatList.SelectedItem as ListBoxItem)?.Tag as MepIndexFormat;

    UIElement FormatsTab()
    {
        _formatList.SelectionChanged += (_, _) => LoadFormat();
        var listPanel = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        listPanel.Children.Add(_formatList);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 8, 0, 0) };
        var add = MepTheme.Button("New", width: 60);
        var copy = MepTheme.Button("Copy", width: 60);
        var delete = MepTheme.Button("Delete", width: 60);
        add.Click += (_, _) =>
        {
            // New formats get a unique name and the prefix "X-". Passing the new object to
            // `RefreshFormats` selects it, which loads it into the fields.
            _formats.Add(new MepIndexFormat { Name = Unique("New format"), Prefix = "X-" });
            RefreshFormats(_formats[^1]);
        };
        copy.Click += (_, _) =>
        {
            if (Editing is not { } format)
                return;
            var copy = format.Clone();
            copy.Name = Unique(format.Name + " copy");
            _formats.Add(copy);
            RefreshFormats(copy);
        };
        delete.Click += (_, _) =>
        {
            if (Editing is not { } format)
                return;
            // The format leaves only the working list. Rows that used it keep its name, so
            // `FillFilter` still offers that name as a filter.
            _formats.Remove(format);
            RefreshFormats();
            Say($"{format.Name} deleted (the parts keep their numbers).");
        };
        buttons.Children.Add(add);
        buttons.Children.Add(copy);
        buttons.Children.Add(delete);
        listPanel.Children.Add(buttons);

        var fields = new Grid();
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        // Each call adds one grid row below the previous ones. The order of the calls that follow
        // is therefore the order of the fields on screen.
        void Field(string label, FrameworkElement box)
        {
            var row = fields.RowDefinitions.Count;
            fields.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            fields.Children.Add(text);
            box.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            fields.Children.Add(box);
        }
        Field("Name", _name);
        Field("Description", _description);
        Field("Prefix", _prefix);
        Field("Suffix", _suffix);
        Field("First number", _first);
        Field("Digits", _digits);
        Field("Group", _formatGroup);
        // Any edit in these boxes is written straight into the selected format. There is no
        // separate Apply step.
        foreach (var box in new[] { _name, _description, _prefix, _suffix, _first, _digits })
            box.TextChanged += (_, _) => StoreFormat();
        // The combo box is editable. Typing raises `TextChanged` on its inner text box, and that
        // event bubbles up here.
        _formatGroup.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => StoreFormat()));
        // Deferred through the dispatcher. When `SelectionChanged` fires, an editable `ComboBox`
        // has not yet updated its `Text`, so reading it then would store the previous group.
        _formatGroup.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(StoreFormat);
        _perSystem.Checked += (_, _) => StoreFormat();
        _perSystem.Unchecked += (_, _) => StoreFormat();

        var left = new StackPanel();
        left.Children.Add(fields);
        left.Children.Add(new Border { Height = 6 });
        left.Children.Add(_perSystem);
        left.Children.Add(_formatPreview);

        var middle = new StackPanel { Width = 360, Margin = new Thickness(0, 0, 14, 0) };
        middle.Children.Add(MepTheme.Section("Format", left));

        var valid = new WrapPanel { Width = 300 };
        // One check box for each value of the enum, in declaration order, labelled with the
        // value's name split into words by `Spaced`.
        foreach (var group in Enum.GetValues<MepTextGroup>())
        {
            var check = new CheckBox { Content = Spaced(group.ToString()), Width = 145, Margin = new Thickness(0, 0, 0, 6) };
            check.Checked += (_, _) => StoreFormat();
            check.Unchecked += (_, _) => StoreFormat();
            _validity[group] = check;
            valid.Children.Add(check);
        }
        var validBox = new StackPanel();
        validBox.Children.Add(valid);
        validBox.Children.Add(MepTheme.Hint("None ticked: every kind of part may take it."));
        var right = new StackPanel { Width = 330 };
        right.Children.Add(MepTheme.Section("Validity", validBox));

        var page = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        page.Children.Add(listPanel);
        page.Children.Add(middle);
        page.Children.Add(right);
        return page;
    }

    /// <summary>
    /// Puts a space before every capital letter after the first and lowers that letter. Example:
    /// "HotWater" becomes "Hot water". A lone capital at the start is kept as it is.
    /// </summary>
    static string Spaced(string name) => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));

    /// <summary>A name nobody uses yet, by adding a number; names are unique.</summary>
    string Unique(string name)
    {
        var taken = name;
        var n = 2;
        // Tries the name as given, then adds numbers from 2 upward, ignoring case. If "New format"
        // and "new format 2" exist, the result is "New format 3".
        while (_formats.Any(f => f.Name.Equals(taken, StringComparison.OrdinalIgnoreCase)))
            taken = $"{name} {n++}";
        return taken;
    }

    /// <summary>Rebuild the lists of formats (and groups, and the filter on indexes), keeping the selection.</summary>
    void RefreshFormats(MepIndexFormat select = null)
    {
        // With no argument, the format being edited stays selected, matched by reference rather
        // than by name.
        select ??= Editing;
        // Clearing the list drops the selection. `LoadFormat` then finds nothing to edit and
        // returns, so the fields keep their text until a new item is selected.
        _formatList.Items.Clear();
        foreach (var format in _formats)
        {
            _formatList.Items.Add(new ListBoxItem { Content = format.Name, Tag = format, Padding = new Thickness(6, 4, 6, 4) });
            if (format == select)
                _formatList.SelectedIndex = _formatList.Items.Count - 1;
        }
        if (_formatList.SelectedIndex < 0 && _formatList.Items.Count > 0)
            _formatList.SelectedIndex = 0;
        // The distinct non-empty groups, compared without case, in sorted order. They feed both
        // the Place tab's group filter and the suggestions in the editable group box.
        var groups = _formats.Select(f => f.Group).Where(g => g.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList();
        var keep = (_group.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _group.Items.Clear();
        _group.Items.Add(new ComboBoxItem { Content = "(all groups)", Tag = "" });
        foreach (var group in groups)
            _group.Items.Add(new ComboBoxItem { Content = group, Tag = group });
        // Item 0 is "(all groups)", so a group found at position i is shown at i + 1. If the
        // previous group is gone, `FindIndex` returns -1, giving 0, which is "(all groups)".
        _group.SelectedIndex = Math.Max(0, groups.FindIndex(g => g.Equals(keep, StringComparison.OrdinalIgnoreCase)) + 1);
        _formatGroup.ItemsSource = groups;
        // Both lists depend on the names and groups of the formats, so they are rebuilt after
        // every refresh.
        FillPlaceList();
        FillFilter();
    }

    void LoadFormat()
    {
        if (Editing is not { } format)
            return;
        // Without this flag, setting `_name` first would make `StoreFormat` copy the other fields,
        // which still show the previous format, into this one.
        _loading = true;
        _name.Text = format.Name;
        _description.Text = format.Description;
        _prefix.Text = format.Prefix;
        _suffix.Text = format.Suffix;
        _first.Text = format.First.ToString(CultureInfo.InvariantCulture);
        _digits.Text = format.Digits.ToString(CultureInfo.InvariantCulture);
        _formatGroup.Text = format.Group;
        _perSystem.IsChecked = format.PerSystem;
        foreach (var (group, check) in _validity)
            check.IsChecked = format.Validity.Contains(group);
        _loading = false;
        FormatPreview(format);
    }

    /// <summary>Write what the controls show back into the format being edited.</summary>
    void StoreFormat()
    {
        if (_loading || Editing is not { } format)
            return;
        // The name is stored untrimmed. `Finish` trims names only to check them.
        format.Name = _name.Text;
        format.Description = _description.Text;
        format.Prefix = _prefix.Text;
        format.Suffix = _suffix.Text;
        // An empty group stays "". That is why the group list in `RefreshFormats` skips empty
        // groups.
        format.Group = _formatGroup.Text.Trim();
        // Text that does not parse leaves the old number in place. The box keeps showing what was
        // typed.
        if (int.TryParse(_first.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var first))
            format.First = first;
        // The digit count is held between 1 and 9: "0" stores 1 and "12" stores 9. Text that does
        // not parse changes nothing.
        if (int.TryParse(_digits.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var digits))
            format.Digits = Math.Clamp(digits, 1, 9);
        format.PerSystem = _perSystem.IsChecked == true;
        format.Validity = _validity.Where(v => v.Value.IsChecked == true).Select(v => v.Key).ToList();
        // Only the list entry's caption follows the new name. The group lists and the Place list
        // keep their old contents until the next `RefreshFormats`.
        if (_formatList.SelectedItem is ListBoxItem item)
            item.Content = format.Name;
        FormatPreview(format);
    }

    void FormatPreview(MepIndexFormat f)
    {
        // Shows the first three indexes the format would produce: `First`, `First + 1` and `First
        // + 2`.
        _formatPreview.Text = $"{f.Text(f.First)}, {f.Text(f.First + 1)}, {f.Text(f.First + 2)} …";
        _formatPreview.Foreground = MepTheme.Accent;
    }

    // ---------------------------------------------------------------- Indexes

    UIElement IndexesTab()
    {
        var columns = new GridView();
        // Each column binds to a property of `MepIndexRow` by name: Text, Format, Number, Part,
        // System and Group.
        foreach (var (header, binding, width) in new (string, string, double)[]
        {
            ("Index", "Text", 100), ("Format", "Format", 140), ("Number", "Number", 65),
            ("Part", "Part", 170), ("System", "System", 70), ("Group", "Group", 100),
        })
            columns.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(binding), Width = width });
        _indexes.View = columns;
        // The summary under "Edit the indexes chosen" follows the selection. Changing the filter
        // reloads the rows, which also refreshes the summary.
        _indexes.SelectionChanged += (_, _) => Current();
        _filter.SelectionChanged += (_, _) => FillIndexes();

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        toolbar.Children.Add(new TextBlock { Text = "Format  ", VerticalAlignment = VerticalAlignment.Center });
        toolbar.Children.Add(_filter);
        var all = MepTheme.Button("Select all", width: 90);
        all.Click += (_, _) => _indexes.SelectAll();
        toolbar.Children.Add(all);
        var left = new StackPanel { Width = 700, Margin = new Thickness(0, 0, 14, 0) };
        var list = new StackPanel();
        list.Children.Add(toolbar);
        list.Children.Add(_indexes);
        left.Children.Add(MepTheme.Section("Indexes in this drawing", list));

        var right = new StackPanel();
        right.Children.Add(_current);
        var first = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        first.Children.Add(new TextBlock { Text = "New first number  ", VerticalAlignment = VerticalAlignment.Center });
        first.Children.Add(_newFirst);
        right.Children.Add(first);
        right.Children.Add(_compact);
        right.Children.Add(MepTheme.Hint(
            "Without it, the numbers move together and keep their gaps. A format counting per system renumbers each system on its own."));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 12, 0, 0) };
        var renumber = MepTheme.Button("Renumber", width: 100);
        var remove = MepTheme.Button("Remove", width: 90);
        renumber.Click += (_, _) =>
        {
            // The rows chosen are sent as their entity ids, not as index numbers.
            var ids = Chosen();
            if (ids.Count == 0)
            {
                Say("Choose the indexes to renumber.", problem: true);
                return;
            }
            if (!int.TryParse(_newFirst.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var first))
            {
                Say("Type the new first number.", problem: true);
                return;
            }
            // Renumbering ignores the Place tab's settings. The request always gets FirstFree and
            // 1 for those, plus the ids, the new first number and the compact flag.
            Finish(new(MepIndexAction.Renumber, _formats, "", MepIndexNumbering.FirstFree, 1, ids, first, _compact.IsChecked == true));
        };
        remove.Click += (_, _) =>
        {
            var ids = Chosen();
            if (ids.Count == 0)
            {
                Say("Choose the indexes to remove.", problem: true);
                return;
            }
            Finish(new(MepIndexAction.Remove, _formats, "", MepIndexNumbering.FirstFree, 1, ids));
        };
        buttons.Children.Add(renumber);
        buttons.Children.Add(remove);
        right.Children.Add(buttons);
        var right2 = new StackPanel { Width = 270 };
        right2.Children.Add(MepTheme.Section("Edit the indexes chosen", right));

        var page = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        page.Children.Add(left);
        page.Children.Add(right2);
        return page;
    }

    /// <summary>The indexes ticked in the list.</summary>
    List<Guid> Chosen() => _indexes.SelectedItems.Cast<MepIndexRow>().Select(r => r.Entity).ToList();

    /// <summary>Rebuild the filter by format; keep the chosen when it is still there.</summary>
    void FillFilter()
    {
        var keep = (_filter.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _filter.Items.Clear();
        _filter.Items.Add(new ComboBoxItem { Content = "(all formats)", Tag = "" });
        // Names come from the rows as well as the formats. A format that has been deleted or
        // renamed still appears while indexes use it.
        foreach (var name in _rows.Select(r => r.Format).Concat(_formats.Select(f => f.Name)).Distinct(StringComparer.OrdinalIgnoreCase).Order())
            _filter.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        var items = _filter.Items.Cast<ComboBoxItem>().ToList();
        // The old choice is matched by its exact tag. If it is no longer there, `FindIndex` gives
        // -1, and `Math.Max` turns that into 0, "(all formats)".
        _filter.SelectedIndex = Math.Max(0, items.FindIndex(i => (string)i.Tag == keep));
    }

    /// <summary>The list shows every index, or those of the format chosen.</summary>
    void FillIndexes()
    {
        var filter = (_filter.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // The filter ignores case. "" shows every row. A new list is assigned each time, so
        // `Current` reads the rows now shown.
        _indexes.ItemsSource = _rows.Where(r => filter.Length == 0 || r.Format.Equals(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Current();
    }

    void Current()
    {
        var chosen = _indexes.SelectedItems.Cast<MepIndexRow>().ToList();
        var all = _indexes.ItemsSource as IEnumerable<MepIndexRow> is { } rows ? rows.ToList() : new();
        // Only the rows now shown are counted. A duplicate is a group sharing format, number and
        // system, ignoring case, so three rows with the same key count as one duplicate.
        var duplicates = all.GroupBy(r => (r.Format.ToUpperInvariant(), r.Number, r.System.ToUpperInvariant())).Count(g => g.Count() > 1);
        _current.Text = chosen.Count > 0
            ? $"{chosen.Count} chosen: numbers {MepRunningIndex.Ranges(chosen.Select(r => r.Number))}."
            : $"{all.Count} index(es) shown{(duplicates > 0 ? $", {duplicates} duplicate(s)" : "")}. Choose rows (Ctrl, Shift or Select all).";
        // Choosing rows fills "New first number" with their lowest number. Choosing numbers 4, 7
        // and 9 sets it to 4.
        if (chosen.Count > 0)
            _newFirst.Text = chosen.Min(r => r.Number).ToString(CultureInfo.InvariantCulture);
    }
}
