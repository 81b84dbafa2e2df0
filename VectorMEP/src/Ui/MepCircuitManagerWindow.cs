/*
 * A WPF dialog that lists every circuit returned by a calculation and lets the user change each
 * one's electrical choices in a grid, recalculating all circuits after each edit. The constructor
 * runs the supplied calculate delegate with no edits to get baseline results and builds one
 * CircuitRow per circuit entity; the switchboard picker then limits the grid to that board's rows.
 * Grid edits reach CircuitRow properties through two-way bindings, and edit events queue
 * Recalculate. Recalculate sends only the changed rows to the delegate and pushes the new results
 * back into every row. Accept keeps the dialog open while a changed row names a rating its
 * protection lacks; otherwise it stores the edits in Answer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using MitaNia.Core;

namespace VectorMEP.Ui;

/// <summary>
/// The circuits the project already has, each displayed and edited in MEP terms
/// (phases, protection with its rating, conductors, install method, correction
/// factors, RCD). Every change is calculated as it is made, so the table is
/// always the project as it is.
/// </summary>
internal sealed class MepCircuitManagerWindow : Window
{
    private readonly MepProject _project;
    /// <summary>
    /// Runs the calculation for a set of edits keyed by entity; the constructor passes an empty
    /// dictionary to get the unedited results.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<CadEntity, MepCircuitEdit>, MepElectricalCalc> _calculate;
    /// <summary>
    /// Holds the rows of all boards, not only the shown ones, so edits survive switching boards;
    /// keyed by reference identity, so entities that compare equal still get separate rows.
    /// </summary>
    private readonly Dictionary<CadEntity, CircuitRow> _rows = new((IEqualityComparer<CadEntity>)ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The current board's subset of _rows, bound as the grid's ItemsSource and rebuilt by Refresh.
    /// </summary>
    private readonly ObservableCollection<CircuitRow> _shown = [];
    private readonly ComboBox _board = new() { Width = 220 };
    private readonly TextBlock _totals = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(16, 0, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        CanUserSortColumns = false,
        CanUserReorderColumns = false,
        SelectionMode = DataGridSelectionMode.Extended,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        RowHeight = 28,
        Height = 380
    };
    private readonly TextBlock _warnings = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 54 };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    /// <summary>
    /// Latest calculation result, replaced on each Recalculate; Totals reads its board figures from
    /// here.
    /// </summary>
    private MepElectricalCalc _calc;
    /// <summary>
    /// Re-entrancy guard: Recalculate commits the pending edit, which can raise events that queue
    /// or call Recalculate again.
    /// </summary>
    private bool _busy;

    /// <summary>What the user decided; null when cancelled.</summary>
    public MepCircuitManagerAnswer Answer { get; private set; }

    public MepCircuitManagerWindow(
        MepProject project,
        string board,
        Func<IReadOnlyDictionary<CadEntity, MepCircuitEdit>, MepElectricalCalc> calculate)
    {
        _project = project;
        _calculate = calculate;
        Title = "Vector MEP – Cable Sizing & Circuit Management";
        Width = Math.Min(1500, SystemParameters.WorkArea.Width - 40);
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        MepTheme.Apply(this);

        // Baseline pass with no edits; each result becomes a row holding both its original data
        // and its computed figures.
        _calc = calculate(new Dictionary<CadEntity, MepCircuitEdit>());
        foreach (var result in _calc.Circuits)
            _rows[result.Info.Entity] = new CircuitRow(result, project.Electrical);

        Content = Build();

        // Board names are deduplicated and sorted ignoring case; circuits with an empty board
        // share one "" entry, added after the sorted names.
        var names = _calc.Circuits
            .Select(r => r.Info.Data.Board)
            .Where(b => b.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(b => b, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (_calc.Circuits.Any(r => r.Info.Data.Board.Length == 0))
            names.Add("");
        foreach (var name in names)
            _board.Items.Add(new ComboBoxItem { Content = name.Length > 0 ? name : "(no switchboard)", Tag = name });
        // Preselects the requested board, ignoring case, or else the first one; with no circuits
        // nothing is selected and Board yields "".
        _board.SelectedItem = _board.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string)i.Tag, board, StringComparison.OrdinalIgnoreCase))
            ?? _board.Items.OfType<ComboBoxItem>().FirstOrDefault();
        // Build has already attached the SelectionChanged handler, so selecting a board above may
        // have refreshed; this call still fills the grid when no selection event fires.
        Refresh();
    }

    /// <summary>
    /// The Tag holds the raw board name, so the "(no switchboard)" entry maps back to "".
    /// </summary>
    private string Board => (_board.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Builds the window layout; DockPanel fills its last child, so the top header, bottom commands
    /// and checks are added first and the grid last takes the remaining height.
    /// </summary>
    private FrameworkElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(18, 12, 18, 14) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = "Switchboard", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        header.Children.Add(_board);
        header.Children.Add(_totals);
        var headings = new StackPanel();
        headings.Children.Add(header);
        headings.Children.Add(MepTheme.Hint(
            "Change a circuit's phases, protection, rating, cable, method, correction or RCD: it is calculated at once, nothing is written until OK. "
            + "Red: a check fails; Recommended is the smallest rating and cable that pass overload, voltage drop and disconnection."));
        DockPanel.SetDock(headings, Dock.Top);
        root.Children.Add(headings);

        var commands = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var group = new StackPanel { Orientation = Orientation.Horizontal };
        var recommended = MepTheme.Button("Apply recommended", 150, false, false);
        recommended.Click += (_, _) => ApplyRecommended();
        var open = MepTheme.Button("OK and select", 120, false, false);
        open.ToolTip = "Write the changes and select the circuit's cable, devices and symbol on the plan";
        open.Click += (_, _) => Accept(true);
        var ok = MepTheme.Button("OK", 88, true, false);
        ok.Click += (_, _) => Accept(false);
        group.Children.Add(recommended);
        group.Children.Add(open);
        group.Children.Add(ok);
        group.Children.Add(MepTheme.Button("Cancel", 88, false, true));
        DockPanel.SetDock(group, Dock.Right);
        commands.Children.Add(group);
        commands.Children.Add(_status);
        DockPanel.SetDock(commands, Dock.Bottom);
        root.Children.Add(commands);

        var checks = MepTheme.Section("Checks of the circuit selected", _warnings);
        DockPanel.SetDock(checks, Dock.Bottom);
        root.Children.Add(checks);

        Columns();
        _grid.ItemsSource = _shown;
        _grid.Margin = new Thickness(0, 0, 0, 10);
        root.Children.Add(_grid);

        _board.SelectionChanged += (_, _) => Refresh();
        _grid.SelectionChanged += (_, _) => ShowWarnings();
        // CellEditEnding fires before the edited value reaches the row, so recalculation is queued
        // at Background priority to run after the binding has updated.
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recalculate), DispatcherPriority.Background);
        return root;
    }

    private void Columns()
    {
        var e = _project.Electrical;
        // Only protections marked in use are offered in the Protection column.
        var protection = e.Protections.Where(p => p.InUse).Select(p => p.Code).ToList();
        // Only in-use power cables are offered, ordered by core count and then by section.
        var checkCables = e.Cables.Where(k => k.InUse && k.Kind == MepCableKind.Power)
            .OrderBy(k => k.Cores).ThenBy(k => k.Section).Select(k => k.Code).ToList();

        // PropertyChanged update trigger pushes a pick into the row as soon as it is chosen, not
        // only when the row is left.
        static DataGridComboBoxColumn Pick(string header, string path, IEnumerable<string> items, double width)
        {
            var column = new DataGridComboBoxColumn
            {
                Header = header,
                ItemsSource = items.ToList(),
                SelectedItemBinding = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(width)
            };
            return column;
        }

        _grid.Columns.Add(ReadOnlyColumn("Circuit", "Label", 80));
        _grid.Columns.Add(ReadOnlyColumn("Description", "Description", 150));
        _grid.Columns.Add(Pick("Phase", "Phases", new[] { "L1", "L2", "L3", "L1L2L3" }, 76));
        _grid.Columns.Add(Pick("Protection", "Protection", protection, 100));

        // The rating list depends on each row's protection, so this column uses a template
        // ComboBox bound to the row's own Ratings rather than a single shared ItemsSource.
        var ratingCell = new FrameworkElementFactory(typeof(ComboBox));
        ratingCell.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Ratings"));
        ratingCell.SetBinding(Selector.SelectedItemProperty, new Binding("Rated") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        ratingCell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // This ComboBox is not in grid edit mode, so CellEditEnding does not cover it; its own
        // SelectionChanged queues the recalculation.
        ratingCell.AddHandler(Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler((_, _) => Dispatcher.BeginInvoke(new Action(Recalculate), DispatcherPriority.Background)));
        _grid.Columns.Add(new DataGridTemplateColumn { Header = "In [A]", CellTemplate = new DataTemplate { VisualTree = ratingCell }, Width = new DataGridLength(76) });

        _grid.Columns.Add(Pick("Cable", "Cable", checkCables, 130));
        _grid.Columns.Add(Pick("Method", "Method", Enum.GetNames<MepInstallMethod>(), 70));
        // Correction is typed as text and converted with the invariant culture, so a decimal point
        // is expected; the row's setter ignores values outside (0, 1.5].
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Corr.",
            Binding = new Binding("Correction") { Mode = BindingMode.TwoWay, ConverterCulture = CultureInfo.InvariantCulture },
            Width = new DataGridLength(56)
        });
        _grid.Columns.Add(Pick("RCD [mA]", "Residual", new[] { "0", "10", "30", "100", "300", "500" }, 78));
        _grid.Columns.Add(ReadOnlyColumn("IΔn [mA]", "Acting", 64));
        _grid.Columns.Add(ReadOnlyColumn("I__B [A]", "Current", 64));
        // Flagged columns turn red and semibold when the row's matching ...Bad property is true.
        _grid.Columns.Add(ReadOnlyColumn("I__z [A]", "Capacity", 64, flagged: true));
        _grid.Columns.Add(ReadOnlyColumn("ΔU [%]", "Drop", 84, flagged: true));
        _grid.Columns.Add(ReadOnlyColumn("Ik1 end [kA]", "Ik1", 84, flagged: true));
        _grid.Columns.Add(ReadOnlyColumn("Checks", "Checks", 70, flagged: true));
        _grid.Columns.Add(ReadOnlyColumn("Recommended", "Recommended", 200));
        MepTheme.CenterCells(_grid);
    }

    /// <summary>
    /// Only rows whose values differ from their originals are sent; unchanged circuits are left out
    /// of the dictionary.
    /// </summary>
    private Dictionary<CadEntity, MepCircuitEdit> Edits() =>
        _rows.Where(x => x.Value.Changed).ToDictionary(x => x.Key, x => x.Value.Edit(), (IEqualityComparer<CadEntity>)ReferenceEqualityComparer.Instance);

    private void Recalculate()
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            // Commits any open cell first so the row properties hold the edited value before Edits
            // reads them.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            _calc = _calculate(Edits());
            // Results are matched back to rows by entity; a result with no row is ignored, and
            // each Take refreshes every bound cell of its row.
            foreach (var result in _calc.Circuits)
                if (_rows.TryGetValue(result.Info.Entity, out var row))
                    row.Take(result);
            Totals();
            ShowWarnings();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Rebuilds the shown list for the selected board, ordered by the circuit type's sort order and
    /// then by label, ignoring case.
    /// </summary>
    private void Refresh()
    {
        _shown.Clear();
        foreach (var row in _rows.Values.Where(r => r.Board.Equals(Board, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.SortKey).ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase))
            _shown.Add(row);
        Totals();
        ShowWarnings();
    }

    /// <summary>
    /// Writes the selected board's totals line and the status counts.
    /// </summary>
    private void Totals()
    {
        // Installed and S are divided by 1000 for display in kW and kVA; an unmatched board leaves
        // the line empty.
        var board = _calc.Boards.FirstOrDefault(x => x.Code.Equals(Board, StringComparison.OrdinalIgnoreCase));
        _totals.Text = board == null
            ? ""
            : $"{(board.Parent.Length > 0 ? "from " + board.Parent : "main switchboard")} · installed {Format(board.Installed / 1000)} kW · peak {Format(board.S / 1000)} kVA · I_B {Format(board.Current, "0.0")} A · ΔU {Format(board.Drop)} % · Ik3 {Format(board.Ik3)} kA · Ik1 {Format(board.Ik1)} kA";
        // The counts cover every board, not only the one shown, e.g. 3 changed rows on one board
        // and 1 warned row on another give "3 circuit(s) changed · 1 with warnings".
        var changed = _rows.Values.Count(r => r.Changed);
        var warned = _rows.Values.Count(r => r.Warnings.Count > 0);
        _status.Text = $"{changed} circuit(s) changed · {warned} with warnings";
    }

    private void ShowWarnings()
    {
        // With several rows selected, SelectedItem is the first of them, so only its checks are
        // shown.
        if (_grid.SelectedItem is not CircuitRow row)
        {
            _warnings.Text = "Select a circuit to see its checks.";
            _warnings.Foreground = MepTheme.Muted;
            return;
        }
        _warnings.Foreground = row.Warnings.Count > 0 ? MepTheme.Error : MepTheme.Brush("Ui56.Text");
        _warnings.Text = row.Warnings.Count == 0
            ? row.Label + ": every check passes."
            : row.Label + ":\n" + string.Join("\n", row.Warnings.Select(w => "• " + w));
    }

    /// <summary>
    /// Copies the recommended rating and cable into the selected rows, or into every shown row when
    /// none is selected.
    /// </summary>
    private void ApplyRecommended()
    {
        var rows = _grid.SelectedItems.OfType<CircuitRow>().ToList();
        if (rows.Count == 0)
            rows = [.. _shown];
        var taken = 0;
        // Rows without both a recommended rating and a recommended cable are skipped and not
        // counted.
        foreach (var row in rows.Where(r => r.RecommendedRating > 0 && r.RecommendedCable.Length > 0))
        {
            // Formatted like the Ratings entries so the rating ComboBox finds a match, e.g. 16.0
            // becomes "16" and 12.5 stays "12.5".
            row.Rated = row.RecommendedRating.ToString("0.##", CultureInfo.InvariantCulture);
            row.Cable = row.RecommendedCable;
            taken++;
        }
        // Setting properties in code raises no grid edit event, so one recalculation runs after
        // all rows are set.
        Recalculate();
        // Prefixed after Recalculate, because Totals rewrites the status text.
        _status.Text = $"{taken} recommendation(s) taken · " + _status.Text;
    }

    /// <summary>
    /// Validates and closes; select asks the caller to also select the chosen circuit on the plan.
    /// </summary>
    private void Accept(bool select)
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Checks rows of all boards, and reports only the first problem found, leaving the dialog
        // open.
        var bad = _rows.Values.FirstOrDefault(r => r.Problem() is not null);
        if (bad is not null)
        {
            _status.Text = bad.Label + ": " + bad.Problem();
            _status.Foreground = MepTheme.Error;
            return;
        }
        var edits = Edits();
        // The entity to select is null when not requested or when no row is selected.
        CadEntity open = select ? (_grid.SelectedItem as CircuitRow)?.Entity : null;
        Answer = new MepCircuitManagerAnswer(edits, open);
        // Setting DialogResult closes the dialog; Answer is set first so the caller sees the
        // edits.
        DialogResult = true;
    }

    /// <summary>
    /// Builds a read-only text column; with flagged, a trigger binds to path + "Bad", e.g. "Drop"
    /// reads DropBad, so the row must expose that bool.
    /// </summary>
    internal static DataGridTextColumn ReadOnlyColumn(string header, string path, double width, bool flagged = false)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = new DataGridLength(width),
            IsReadOnly = true
        };
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
        if (flagged)
        {
            var trigger = new DataTrigger { Binding = new Binding(path + "Bad"), Value = true };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, MepTheme.Error));
            trigger.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            style.Triggers.Add(trigger);
        }
        column.ElementStyle = style;
        return column;
    }

    /// <summary>
    /// Formats with the invariant culture and at most two decimals by default, e.g. 3.456 gives
    /// "3.46".
    /// </summary>
    internal static string Format(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>
    /// Bindable view of one circuit: editable selections held as display strings, computed figures
    /// refreshed by Take, and the original data kept to detect changes and build edits.
    /// </summary>
    internal sealed class CircuitRow : INotifyPropertyChanged
    {
        private readonly MepElectricalSettings _e;
        private readonly MepCircuitData _original;
        private readonly string _originalCable;
        private string _phases, _protection, _rated, _cable, _method, _residual;
        private double _correction;

        public CadEntity Entity { get; }
        public string Board { get; }
        public string Label { get; }
        public string Description { get; }
        public int SortKey { get; }
        public string Acting { get; private set; } = "";
        public string Current { get; private set; } = "";
        public string Capacity { get; private set; } = "";
        public string Drop { get; private set; } = "";
        public string Ik1 { get; private set; } = "";
        public string Checks { get; private set; } = "";
        public string Recommended { get; private set; } = "";
        public string RecommendedCable { get; private set; } = "";
        public List<string> Warnings { get; private set; } = [];

        public CircuitRow(MepCircuitResult r, MepElectricalSettings e)
        {
            _e = e;
            var d = r.Info.Data;
            // Kept as the baseline for Changed and as the starting point of every Edit.
            _original = d.Clone();
            _originalCable = r.Info.CableType;
            Entity = r.Info.Entity;
            Board = d.Board;
            Label = d.Label;
            // Falls back to the codes of what the circuit feeds, e.g. "→ DB1, DB2", and when it
            // feeds nothing to a device count such as "3 device(s)".
            Description = d.Description.Length > 0
                ? d.Description
                : r.Info.Feeds.Count > 0 ? "→ " + string.Join(", ", r.Info.Feeds.Select(f => f.Item1.Data.Code)) : $"{r.Info.Devices.Count} device(s)";
            // A circuit type that is not found sorts as 0.
            SortKey = e.CircuitType(d.Type)?.SortOrder ?? 0;

            _phases = d.Phases;
            _protection = d.Protection;
            _rated = N(d.Rated);
            _cable = r.Info.CableType;
            _method = d.Method.ToString();
            _correction = d.Correction;
            _residual = N(d.Residual);
            Take(r);
        }

        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        public string Phases { get => _phases; set => Set(ref _phases, value); }
        /// <summary>
        /// Changing protection changes the rating list, so the current rating is moved to one the
        /// new protection offers.
        /// </summary>
        public string Protection
        {
            get => _protection;
            set
            {
                if (!Set(ref _protection, value))
                    return;
                Changed2(nameof(Ratings));
                if (!Ratings.Contains(Rated))
                    Rated = Ratings.FirstOrDefault(x => double.Parse(x, CultureInfo.InvariantCulture) >= double.Parse(Rated.Length > 0 ? Rated : "0", CultureInfo.InvariantCulture)) ?? Ratings.LastOrDefault() ?? "";
            }
        }
        public string Rated { get => _rated; set => Set(ref _rated, value ?? ""); }
        public string Cable { get => _cable; set => Set(ref _cable, value ?? ""); }
        public string Method { get => _method; set => Set(ref _method, value); }
        /// <summary>
        /// Out-of-range values keep the previous correction, e.g. 0 or 1.8 are ignored while 0.87
        /// is taken.
        /// </summary>
        public double Correction { get => _correction; set => Set(ref _correction, value > 0 && value <= 1.5 ? value : _correction); }
        public string Residual { get => _residual; set => Set(ref _residual, value ?? "0"); }

        /// <summary>
        /// Ratings of the selected protection, formatted like N; an unknown protection gives an
        /// empty list.
        /// </summary>
        public List<string> Ratings => _e.Protection(_protection)?.Sizes.Select(s => N(s.Rated)).ToList() ?? [];

        public bool CapacityBad { get; private set; }
        public bool DropBad { get; private set; }
        public bool Ik1Bad { get; private set; }
        public bool ChecksBad { get; private set; }
        public double RecommendedRating { get; private set; }

        /// <summary>
        /// Copies a calculation result into the display strings and red flags.
        /// </summary>
        public void Take(MepCircuitResult r)
        {
            Current = r.Current.ToString("0.0", CultureInfo.InvariantCulture);
            Acting = r.Residual > 0 ? N(r.Residual) : "–";
            Capacity = r.Capacity > 0 ? r.Capacity.ToString("0.#", CultureInfo.InvariantCulture) : "";
            // Capacity is flagged only when a capacity was computed and the result is not
            // coordinated.
            CapacityBad = r.Capacity > 0 && !r.Coordinated;
            Drop = r.TotalDrop.ToString("0.00", CultureInfo.InvariantCulture) + " / " + N(r.Limit);
            // The 1e-9 tolerance lets a drop equal to the limit pass.
            DropBad = r.TotalDrop > r.Limit + 1e-9;
            Ik1 = r.Ik1End > 0 ? r.Ik1End.ToString("0.000", CultureInfo.InvariantCulture) : "";
            // The Ik1 cell is flagged when disconnection is among the reasons a recommendation was
            // made.
            Ik1Bad = r.RecommendedFor.Contains("disconnection");
            Warnings = [.. r.Warnings];
            Checks = Warnings.Count == 0 ? "OK" : $"{Warnings.Count} !";
            ChecksBad = Warnings.Count > 0;
            Recommended = r.Recommended.Length > 0
                ? r.Recommended + " (" + string.Join(", ", r.RecommendedFor) + ")"
                : r.RecommendedFor.Count > 0 ? "none fits" : "";
            RecommendedRating = r.RecommendedRating;
            RecommendedCable = r.RecommendedCable;
            // An empty property name tells bindings that every property changed, so all cells of
            // the row refresh at once.
            Changed2(string.Empty);
        }

        /// <summary>
        /// Text that does not parse as an invariant-culture number counts as 0.
        /// </summary>
        private double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Protection and cable compare ignoring case, numbers within 1e-9, phases and method
        /// exactly; the cable is compared to the entity's cable type, not to the circuit data.
        /// </summary>
        public bool Changed =>
            Phases != _original.Phases
            || !Protection.Equals(_original.Protection, StringComparison.OrdinalIgnoreCase)
            || Math.Abs(Number(Rated) - _original.Rated) > 1e-9
            || !Cable.Equals(_originalCable, StringComparison.OrdinalIgnoreCase)
            || Method != _original.Method.ToString()
            || Math.Abs(Correction - _original.Correction) > 1e-9
            || Math.Abs(Number(Residual) - _original.Residual) > 1e-9;

        /// <summary>
        /// Applies the row's values to a fresh clone of the original data; the cable travels
        /// separately beside it.
        /// </summary>
        public MepCircuitEdit Edit()
        {
            var data = _original.Clone();
            data.Phases = Phases;
            data.Protection = Protection;
            data.Rated = Number(Rated);
            // A method name that does not parse keeps the original method.
            data.Method = Enum.TryParse<MepInstallMethod>(Method, out var m) ? m : _original.Method;
            data.Correction = Correction;
            data.Residual = Number(Residual);
            return new MepCircuitEdit(data, Cable);
        }

        /// <summary>
        /// Returns a message when a changed row's rating is not a size of its protection, e.g. "X
        /// has no 20 A rating."; unchanged rows and unknown protections pass.
        /// </summary>
        public string Problem()
        {
            if (!Changed)
                return null;
            var protection = _e.Protection(Protection);
            return protection != null && protection.Size(Number(Rated)) == null ? protection.Code + " has no " + Rated + " A rating." : null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name; Take passes an empty name to refresh all.
        /// </summary>
        private void Changed2(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns whether the value changed, letting the Protection setter skip rating adjustment
        /// when the same protection is picked again.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            Changed2(name);
            return true;
        }
    }
}
