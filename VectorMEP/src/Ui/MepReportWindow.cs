/*
 * Asks a caller-supplied calculation for part rows, terminal rows and system names, shows them in
 * a system list and two tabbed grids, and lets the user type sizes into the one editable column of
 * the parts grid. Take recommended fills that column from the recommendation, and Apply sends the
 * changed rows to the caller's apply delegate and then runs the calculation again. Both buttons
 * work on _rows, the same list the parts grid displays, so what they change is what the user sees.
 * The constructor calls the calculation once, so the delegate must already work when the window is
 * built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MitaNia.Core;

namespace VectorMEP.Ui;

/// <summary>
/// The calculation report: every part's dimension, flow, velocity, pressure drop and
/// cumulative drop, with the size the program recommends, and a New size column where
/// the user overrides that recommendation for parts that can be resized.
///
/// Apply hands the typed sizes to the caller and calculates the drawing again at once,
/// so the report shows the new drops straight away.
/// </summary>
internal sealed class MepReportWindow : Window
{
    /// <summary>
    /// Called once from the constructor and again after every successful Apply; each call replaces
    /// all three lists.
    /// </summary>
    private readonly Func<(List<MepReportRow> Parts, List<MepReportTerminal> Terminals, List<string> Systems)> _calculate;
    /// <summary>
    /// Receives entity and size pairs and returns a message that is placed into the status line
    /// after "Applied:".
    /// </summary>
    private readonly Func<IEnumerable<(CadEntity Entity, string Size)>, string> _apply;
    private readonly ListBox _systems;
    private readonly DataGrid _parts;
    private readonly DataGrid _terminals;
    private readonly TextBlock _status;
    /// <summary>
    /// Holds the very list bound to _parts.ItemsSource, so setting NewSize on its items changes the
    /// rows the grid shows.
    /// </summary>
    private List<MepReportRow> _rows = new();

    public MepReportWindow(
        Func<(List<MepReportRow> Parts, List<MepReportTerminal> Terminals, List<string> Systems)> calculate,
        Func<IEnumerable<(CadEntity Entity, string Size)>, string> apply)
    {
        _calculate = calculate;
        _apply = apply;
        Title = "Vector MEP – Calculation report";
        Width = 1100;
        Height = 720;
        MepTheme.Apply(this);

        // The controls are created before Build, which places them, and before Reload, which fills
        // them.
        _systems = new ListBox { MaxHeight = 90, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _parts = Grid();
        _terminals = Grid();
        _status = MepTheme.Hint("");

        Content = Build();
        Reload();
    }

    /// <summary>
    /// Columns are declared by hand and users cannot add or delete rows, so the grid always holds
    /// exactly the rows the calculation returned.
    /// </summary>
    private static DataGrid Grid() => new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        HorizontalGridLinesBrush = MepTheme.Line,
        BorderBrush = MepTheme.Line,
        BorderThickness = new Thickness(1),
        RowHeight = 26,
        AlternatingRowBackground = MepTheme.Panel
    };

    /// <param name="readOnly">Read-only cells are labels: they neither look editable
    /// nor steal the first click meant to start editing the size.</param>
    private static DataGridTextColumn Column(
        string header, string path, string? format = null, bool readOnly = true, double width = 90, bool star = false)
    {
        // A format string marks a numeric column: its cells are right-aligned with 12 units of
        // right padding, while text columns are left-aligned with 8; for example, Flow with
        // "0.###" lines up on the right.
        var elementStyle = new Style(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.TextAlignmentProperty,
                    format is null ? TextAlignment.Left : TextAlignment.Right),
                new Setter(TextBlock.PaddingProperty,
                    new Thickness(8, 0, format is null ? 8 : 12, 0)),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        };
        // Only editable columns get the accent colour, matching the pencil mark added to their
        // header.
        if (!readOnly) elementStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, MepTheme.Accent));

        // An editable column binds TwoWay with PropertyChanged, so each keystroke writes to the
        // row; a star column takes the remaining width, and its width argument becomes its
        // minimum, e.g. New size never narrower than 110.
        return new()
        {
            Header = readOnly ? header : header + "  ✎",
            Binding = new Binding(path)
            {
                StringFormat = format,
                Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            },
            IsReadOnly = readOnly,
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = star ? width : 20,
            HeaderStyle = new Style(
                typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
                Application.Current?.TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
                    as Style)
            {
                // The header style is based on the application's own column header style when one
                // is found, so only alignment and padding differ from it.
                Setters =
                {
                    new Setter(Control.HorizontalContentAlignmentProperty,
                        format is null ? HorizontalAlignment.Left : HorizontalAlignment.Right),
                    new Setter(Control.PaddingProperty, new Thickness(8, 4, format is null ? 8 : 12, 4))
                }
            },
            ElementStyle = elementStyle
        };
    }

    /// <summary>
    /// Same as an ordinary read-only column, except that rows whose Differs is true show the
    /// recommendation semi-bold in the accent colour.
    /// </summary>
    private static DataGridTextColumn Recommended()
    {
        var column = Column("Recommended", nameof(MepReportRow.Recommended), width: 110);
        column.ElementStyle.Triggers.Add(new DataTrigger
        {
            Binding = new Binding(nameof(MepReportRow.Differs)),
            Value = true,
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, MepTheme.Accent),
                new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold)
            }
        });
        return column;
    }

    private FrameworkElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };

        var top = new StackPanel();
        top.Children.Add(MepTheme.Section("Systems", _systems));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // Top and bottom bars are docked before the tabs are added last, so the tabs fill whatever
        // space the DockPanel has left.
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var takeButton = MepTheme.Button("Take recommended", 140);
        takeButton.Click += (_, _) => TakeRecommended();
        var applyButton = MepTheme.Button("Apply", 88, primary: true);
        applyButton.Click += (_, _) => Apply();
        var close = MepTheme.Button("Close", 88, cancel: true);
        buttons.Children.Add(takeButton);
        buttons.Children.Add(applyButton);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        // Added after the right-docked buttons, the status text takes the rest of the bottom bar.
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        _parts.Columns.Add(Column("System", nameof(MepReportRow.System), width: 70));
        _parts.Columns.Add(Column("Node", nameof(MepReportRow.Node), width: 55));
        _parts.Columns.Add(Column("Part", nameof(MepReportRow.Part), width: 130));
        _parts.Columns.Add(Column("Size", nameof(MepReportRow.Size), width: 90));
        _parts.Columns.Add(Column("Flow [m³/h]", nameof(MepReportRow.Flow), "0.###", width: 90));
        _parts.Columns.Add(Column("v [m/s]", nameof(MepReportRow.Velocity), "0.00", width: 70));
        _parts.Columns.Add(Column("R [Pa/m]", nameof(MepReportRow.Friction), "0.00", width: 70));
        _parts.Columns.Add(Column("Δp [Pa]", nameof(MepReportRow.PressureDrop), "0.0", width: 70));
        _parts.Columns.Add(Column("Cumulative [Pa]", nameof(MepReportRow.Cumulative), "0.0", width: 110));
        _parts.Columns.Add(Recommended());
        _parts.Columns.Add(Column("New size", nameof(MepReportRow.NewSize), readOnly: false, width: 110, star: true));
        // Only New size is editable, so cancelling here keeps users from typing a size for rows
        // that cannot be resized.
        _parts.BeginningEdit += (_, e) =>
        {
            if (e.Row.Item is MepReportRow row && !row.Resizable) e.Cancel = true;
        };
        _terminals.Columns.Add(Column("System", nameof(MepReportTerminal.System), width: 70));
        _terminals.Columns.Add(Column("Node", nameof(MepReportTerminal.Node), width: 55));
        _terminals.Columns.Add(Column("Terminal", nameof(MepReportTerminal.Terminal), width: 220));
        _terminals.Columns.Add(Column("Flow [m³/h]", nameof(MepReportTerminal.Flow), "0.###", width: 90));
        _terminals.Columns.Add(Column("Route [Pa]", nameof(MepReportTerminal.RoutePressure), "0.0", width: 90));
        _terminals.Columns.Add(Column("Throttle [Pa]", nameof(MepReportTerminal.Throttle), "0.0", width: 90));
        _terminals.Columns.Add(Column("Lw [dB(A)]", nameof(MepReportTerminal.SoundPower), "0.0", width: 90));
        _terminals.Columns.Add(Column("Room [dB(A)]", nameof(MepReportTerminal.RoomLevel), "0.0", width: 90));
        _terminals.Columns.Add(Column("Note", nameof(MepReportTerminal.Note), width: 200, star: true));

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Parts", Content = _parts });
        tabs.Items.Add(new TabItem { Header = "Terminals", Content = _terminals });
        root.Children.Add(tabs);
        return root;
    }

    private void Reload()
    {
        var (parts, terminals, systems) = _calculate();
        _rows = parts;
        _systems.ItemsSource = systems;
        _parts.ItemsSource = parts;
        _terminals.ItemsSource = terminals;
        // Same filter TakeRecommended uses: a resizable row with a non-empty recommendation that
        // differs from its current size, e.g. Size "Ø200" with Recommended "Ø250" counts, while an
        // empty recommendation does not.
        var outstanding = parts.Count(row => row.Resizable && row.Recommended.Length > 0
                                             && row.Recommended != row.Size);
        _status.Text = $"{parts.Count} part(s), {terminals.Count} terminal(s); {outstanding} duct(s) differ from the "
            + "recommended size. Type a New size (Ø250, 400×200, DN25) and Apply.";
    }

    private void TakeRecommended()
    {
        // Ends any open cell edit first; WPF refuses Items.Refresh while an edit transaction is
        // still open.
        _parts.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var row in _rows.Where(row => row.Resizable && row.Recommended.Length > 0
                                               && row.Recommended != row.Size))
        {
            // Overwrites whatever the user typed for these rows; rows outside the filter keep
            // their typed New size.
            row.NewSize = row.Recommended;
        }
        // Re-reads the rows so the copied sizes appear in the grid.
        _parts.Items.Refresh();
    }

    private void Apply()
    {
        _parts.CommitEdit(DataGridEditingUnit.Row, true);
        // Blank entries and entries equal to the current size after trimming are skipped, e.g.
        // "Ø200 " against Size "Ø200"; the pair still carries NewSize as typed, untrimmed.
        var edits = _rows
            .Where(row => row.Resizable && row.NewSize.Trim().Length > 0 && row.NewSize.Trim() != row.Size)
            .Select(row => (row.Entity, row.NewSize))
            .ToList();
        // With nothing to apply, the delegate is not called and the drawing is not calculated
        // again.
        if (edits.Count == 0)
        {
            _status.Text = "No new size to apply.";
            return;
        }
        var message = _apply(edits);
        // Reload fetches fresh rows, so New size values typed before Apply are replaced along with
        // the old list.
        Reload();
        // Set after Reload, this replaces the part and duct counts that Reload just wrote.
        _status.Text = $"Applied: {message} Calculated again.";
    }
}
