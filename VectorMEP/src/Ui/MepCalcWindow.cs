/*
 * Builds the whole Calculate window in code: a left column of four mutually exclusive operation
 * buttons with the sizing options, and a right column with system check boxes in three columns, a
 * results grid and a problems list. Calculate reads the ticked systems and the checked operation,
 * packs them into an MepCalcRequest and hands it to the caller's run delegate. The summaries it
 * returns are kept in _last and shown in the grid, and ShowProblems reads them again whenever the
 * grid selection changes. The caller's report delegate runs from the Report button and, if that
 * option is ticked, after each calculation.
 */
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

/// <summary>
/// The "Calculate" window: pick what to calculate — the flows, the sizing, the pressure drop,
/// the balancing — the systems, and the sizing method and options that go with sizing, then
/// calculate and see each system's summary: a row per system with its flow, its fan or pump,
/// its terminals, what was resized and what was throttled.
/// </summary>
internal sealed class MepCalcWindow : Window
{
    // What each operation is called and what it means.
    private static readonly (string Name, string Why)[] Operations =
    [
        ("Flow summation", "The flows only: summed from the terminals up to the fan or the pump. Nothing is resized."),
        ("Sizing", "The flows, then the size the system's sizing method gives every duct and pipe (with reducers where sizes change)."),
        ("Pressure drop", "The flows and the pressure drop of every part: the index route and the fan or pump pressure."),
        ("Balancing", "All of that and the throttling every terminal and damper needs for its design flow.")
    ];

    private readonly MepProject _project;
    /// <summary>
    /// Does the calculation itself; the window only builds the request and shows the list of
    /// summaries that comes back.
    /// </summary>
    private readonly Func<MepCalcRequest, List<MepCalcSummary>> _run;
    private readonly Action _report;
    /// <summary>
    /// Kept in the same order as Operations. Calculate casts the index of the checked button to
    /// MepCalcOperation and treats index 1 as Sizing, so the enum's values rely on this order.
    /// </summary>
    private readonly RadioButton[] _operations = new RadioButton[4];
    private readonly StackPanel _systems = new();
    private readonly CheckBox _lock = new() { Content = "Lock the sizes after sizing", Margin = new Thickness(0, 4, 0, 0), ToolTip = "Sizing leaves the ducts and pipes it sized as they are next time (Locked)" };
    private readonly CheckBox _showReport = new() { Content = "Open the report when done", Margin = new Thickness(0, 4, 0, 0) };
    private readonly ComboBox _method = new() { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 4, 0, 6) };
    private readonly CheckBox _selectedOnly = new() { Content = "Only the parts selected before VMCALC", Margin = new Thickness(0, 4, 0, 0), ToolTip = "Sizing gives new sizes to the selected ducts and pipes only; the others keep theirs" };
    private readonly DataGrid _results = new() { AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, RowHeight = 26, Height = 170, CanUserAddRows = false };
    private readonly ListBox _problems = new() { MinHeight = 90 };
    private readonly TextBlock _status = MepTheme.Hint("Choose what to calculate and the systems, then Calculate.");

    /// <summary>
    /// Summaries of the latest calculation. It is empty until Calculate first runs, and
    /// ShowProblems falls back to it when no grid row is selected.
    /// </summary>
    private List<MepCalcSummary> _last = [];

    public MepCalcWindow(MepProject project, IReadOnlyList<string> systems, Func<MepCalcRequest, List<MepCalcSummary>> run, Action report)
    {
        _project = project;
        _run = run;
        _report = report;

        Title = "Vector MEP – Calculate";
        Width = 1040;
        Height = 640;
        MinWidth = 860;
        MinHeight = 520;
        // Keeps the window 24 units shorter than the screen's work area, so the bottom buttons
        // stay reachable.
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        MepTheme.Apply(this);
        Content = Build(systems);
        // This must come after Build, which creates the radio buttons. Checking Balancing here
        // fires its Checked handler, which disables the sizing-only controls from the start.
        _operations[3].IsChecked = true;
    }

    private FrameworkElement Build(IReadOnlyList<string> systems)
    {
        DockPanel root = new() { Margin = new Thickness(16, 14, 16, 14) };

        DockPanel bottom = new() { Margin = new Thickness(0, 12, 0, 0) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        Button calculate = MepTheme.Button("Calculate", 100, true);
        calculate.Click += (_, _) => Calculate();
        Button report = MepTheme.Button("Report…", 90);
        report.Click += (_, _) => _report();
        Button close = MepTheme.Button("Close", 88, cancel: true);
        buttons.Children.Add(calculate);
        buttons.Children.Add(report);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Left);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        Grid layout = new();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        DockPanel left = new();

        // What to calculate.
        StackPanel operations = new();
        for (int i = 0; i < Operations.Length; i++)
        {
            var (name, why) = Operations[i];
            StackPanel entry = new();
            entry.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
            entry.Children.Add(new TextBlock { Text = why, Foreground = MepTheme.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Width = 236 });
            // The group name carries this window's hash code, so these four buttons exclude one
            // another under a name that other radio buttons are unlikely to share.
            _operations[i] = new RadioButton { Content = entry, GroupName = "op-" + GetHashCode(), Margin = new Thickness(0, 0, 0, 8), VerticalContentAlignment = VerticalAlignment.Top };
            // Each button's handler looks only at whether Sizing is the checked one. The method
            // list, the selected-only option and the lock are enabled for Sizing and disabled for
            // every other operation.
            _operations[i].Checked += (_, _) => { bool sizing = _operations[1].IsChecked == true; _method.IsEnabled = _selectedOnly.IsEnabled = _lock.IsEnabled = sizing; };
            operations.Children.Add(_operations[i]);
        }
        FrameworkElement whatBox = MepTheme.Section("What to calculate", operations);
        DockPanel.SetDock(whatBox, Dock.Top);
        left.Children.Add(whatBox);

        // The sizing method and the options that go with it.
        StackPanel options = new();
        options.Children.Add(new TextBlock { Text = "Sizing method", Foreground = MepTheme.Muted, FontSize = 11.5 });
        // This first entry's empty Tag is what Calculate sends as Method when the system's own
        // method is wanted. The entries added below carry the method's name instead.
        _method.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "System's own", ToolTip = "Each system its own sizing method", Tag = "" });
        foreach (MepSizingMethod method in _project.SizingMethods)
        {
            // An empty description gives a null ToolTip, so no blank tooltip appears.
            _method.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = method.Name, ToolTip = method.Description.Length > 0 ? method.Description : null, Tag = method.Name });
        }
        _method.SelectedIndex = 0;
        options.Children.Add(_method);
        options.Children.Add(_selectedOnly);
        options.Children.Add(_lock);
        options.Children.Add(_showReport);
        FrameworkElement optionsBox = MepTheme.Section("Options", options);
        optionsBox.Margin = new Thickness(0);
        left.Children.Add(optionsBox);

        layout.Children.Add(left);

        DockPanel right = new();

        // The systems in this drawing.
        foreach (string name in systems)
        {
            MepSystemDefinition? definition = _project.System(name);
            // The Tag holds the system name that Calculate reads back. If the project has no
            // definition for the name, the item shows an empty name and a null colour.
            CheckBox box = new() { IsChecked = true, Tag = name, Margin = new Thickness(0, 0, 18, 4), Content = MepTheme.Item(name, definition?.Name ?? "", definition?.Color) };
            _systems.Children.Add(box);
        }
        UniformGrid columns = new() { Columns = 3 };
        // The boxes are moved into a three-column grid after they are created. ToList takes a copy
        // first, because removing children while enumerating the live collection would throw.
        // SystemBoxes looks only inside this grid.
        foreach (UIElement child in _systems.Children.Cast<UIElement>().ToList())
        {
            _systems.Children.Remove(child);
            columns.Children.Add(child);
        }
        _systems.Children.Add(columns);

        StackPanel pick = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        Button all = MepTheme.Button("All", 60);
        all.Margin = new Thickness(0);
        all.Click += (_, _) => SetAll(true);
        Button none = MepTheme.Button("None", 60);
        none.Click += (_, _) => SetAll(false);
        pick.Children.Add(all);
        pick.Children.Add(none);
        _systems.Children.Add(pick);

        FrameworkElement systemsBox = MepTheme.Section("Systems in this drawing", _systems);
        DockPanel.SetDock(systemsBox, Dock.Top);
        right.Children.Add(systemsBox);

        // The results table and the problems below it.
        _results.Columns.Add(Column("System", nameof(MepCalcSummary.System), 80));
        // A format is given for every numeric column, which also makes Column centre and pad those
        // cells.
        _results.Columns.Add(Column("Flow", nameof(MepCalcSummary.Flow), 80, "0"));
        _results.Columns.Add(Column("Fan / pump [Pa]", nameof(MepCalcSummary.Pressure), 110, "0.0"));
        _results.Columns.Add(Column("Terminals", nameof(MepCalcSummary.Terminals), 80, "0"));
        _results.Columns.Add(Column("Resized", nameof(MepCalcSummary.Resized), 70, "0"));
        _results.Columns.Add(Column("Throttled", nameof(MepCalcSummary.Throttled), 80, "0"));
        // Star width lets this last column take whatever width the fixed columns leave.
        _results.Columns.Add(new DataGridTextColumn { Header = "Index route ends at", Binding = new System.Windows.Data.Binding(nameof(MepCalcSummary.Index)), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 160 });
        MepTheme.CenterCells(_results);
        // Selecting a row narrows the problems list to that system; with no row selected, the list
        // shows all systems.
        _results.SelectionChanged += (_, _) => ShowProblems();

        DockPanel down = new();
        TextBlock problemsTitle = new() { Text = "Problems (of the system selected above, or of all)", Foreground = MepTheme.Muted, FontSize = 11.5, Margin = new Thickness(0, 10, 0, 4) };
        DockPanel.SetDock(_results, Dock.Top);
        DockPanel.SetDock(problemsTitle, Dock.Top);
        down.Children.Add(_results);
        down.Children.Add(problemsTitle);
        down.Children.Add(_problems);
        FrameworkElement resultsBox = MepTheme.Section("Results", down);
        resultsBox.Margin = new Thickness(0);
        right.Children.Add(resultsBox);

        Grid.SetColumn(right, 2);
        layout.Children.Add(right);
        root.Children.Add(layout);
        return root;
    }

    /// <summary>
    /// The cell style is applied only when a format is given. The System column, which has no
    /// format, keeps the grid's default text style.
    /// </summary>
    private static DataGridTextColumn Column(string header, string path, double width, string? format = null) => new()
    {
        Header = header,
        Binding = new System.Windows.Data.Binding(path) { StringFormat = format },
        Width = new DataGridLength(width),
        ElementStyle = format is null ? null : new Style(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 10, 0)),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        }
    };

    /// <summary>
    /// Finds the check boxes only inside the UniformGrid children of _systems, which skips the
    /// All/None button row.
    /// </summary>
    private IEnumerable<CheckBox> SystemBoxes =>
        _systems.Children.OfType<UniformGrid>().SelectMany(p => p.Children.OfType<CheckBox>());

    private void SetAll(bool on)
    {
        foreach (CheckBox box in SystemBoxes)
        {
            box.IsChecked = on;
        }
    }

    private void Calculate()
    {
        // Every box's Tag was set to its system name in Build, so the cast holds.
        List<string> systems = SystemBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!).ToList();
        if (systems.Count == 0)
        {
            _status.Text = "Tick at least one system.";
            _status.Foreground = MepTheme.Error;
            return;
        }

        // FindIndex returns -1 when no button is checked, and Math.Max turns that into 0, which is
        // Flow summation. With Balancing checked, the index is 3.
        MepCalcOperation operation = (MepCalcOperation)Math.Max(0, Array.FindIndex(_operations, r => r.IsChecked == true));
        // The lock, the method and selected-only are passed only for Sizing. For any other
        // operation they become false, "" and false, even if their controls were left ticked or
        // set.
        _last = _run(new MepCalcRequest(operation, systems, _lock.IsChecked == true && operation == MepCalcOperation.Sizing)
        {
            Method = operation == MepCalcOperation.Sizing ? (_method.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "" : "",
            SelectedOnly = operation == MepCalcOperation.Sizing && _selectedOnly.IsChecked == true
        });
        _results.ItemsSource = _last;
        ShowProblems();

        // For example, two systems with 1 and 2 problems and 5 resized parts give "Sizing: 2
        // system(s) calculated, 5 part(s) resized, 3 problem(s)." in the error colour.
        int problems = _last.Sum(s => s.Problems.Count);
        int resized = _last.Sum(s => s.Resized);
        _status.Foreground = problems > 0 ? MepTheme.Error : MepTheme.Muted;
        _status.Text = $"{Operations[(int)operation].Name}: {_last.Count} system(s) calculated" +
                       (resized > 0 ? $", {resized} part(s) resized" : "") +
                       (problems > 0 ? $", {problems} problem(s)." : ", no problems.");

        // The report opens only after the results and status are updated.
        if (_showReport.IsChecked == true)
        {
            _report();
        }
    }

    private void ShowProblems()
    {
        IEnumerable<MepCalcSummary> systems = _results.SelectedItem is MepCalcSummary selected ? [selected] : _last;
        // Each problem is prefixed with its system's name. If there are none, the list shows "No
        // problems." after a calculation, or a single empty line before any has run.
        _problems.ItemsSource = systems.SelectMany(s => s.Problems.Select(p => $"{s.System}: {p}")).DefaultIfEmpty(_last.Count > 0 ? "No problems." : "").ToList();
    }
}
