/*
 * Lets the user edit the device and conductor rows of a circuit page in two grids bound directly
 * to the lists passed in. Two-way bindings write each edit into the row objects themselves, so the
 * caller reads the edited values from its own lists after OK. The OK handler commits any cell
 * still open in either grid before setting DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VectorMEP.Ui;

/// <summary>
/// Edit Circuit Designer: every device of the page with its tag and pins, and every conductor
/// with its section and colour. The rows are edited in place; OK keeps the edits.
/// </summary>
internal sealed class MepCircuitDesignerWindow : Window
{
    /// <summary>
    /// Kept as fields so the OK handler can commit their pending edits.
    /// </summary>
    private readonly DataGrid _devices;
    private readonly DataGrid _wires;

    /// <summary>
    /// The grids bind to these lists rather than to copies, so edits land in the caller's rows; the
    /// tab headers show the counts at construction time.
    /// </summary>
    public MepCircuitDesignerWindow(List<MepCdDeviceRow> devices, List<MepCdWireRow> wires)
    {
        Title = "Vector MEP – Edit Circuit Designer";
        Width = 880; Height = 620; ResizeMode = ResizeMode.CanResize;
        MepTheme.Apply(this);

        // Of the device columns, only Tag and Pins are editable; the rest are display only.
        _devices = Grid(devices,
            Column("Device", nameof(MepCdDeviceRow.What), true, 170),
            Column("Tag", nameof(MepCdDeviceRow.Tag), false, 100),
            Column("Pins", nameof(MepCdDeviceRow.Pins), false, 160),
            Column("Place", nameof(MepCdDeviceRow.Place), true, 120),
            Column("Location", nameof(MepCdDeviceRow.Location), true, 120));
        // Of the conductor columns, only Section and Colour are editable.
        _wires = Grid(wires,
            Column("Number", nameof(MepCdWireRow.Number), true, 90),
            Column("From", nameof(MepCdWireRow.From), true, 150),
            Column("To", nameof(MepCdWireRow.To), true, 150),
            Column("Section [mm²]", nameof(MepCdWireRow.Section), false, 110),
            Column("Colour", nameof(MepCdWireRow.Colour), false, 110));

        var pages = new TabControl();
        pages.Items.Add(new TabItem { Header = $"Devices ({devices.Count})", Content = _devices });
        pages.Items.Add(new TabItem { Header = $"Conductors ({wires.Count})", Content = _wires });

        var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, primary: true);
        ok.Click += (_, _) =>
        {
            // A cell still being typed in is committed before the window closes.
            _devices.CommitEdit(DataGridEditingUnit.Row, true);
            // Both grids are committed whichever tab is showing, since an edit may be open in
            // either.
            _wires.CommitEdit(DataGridEditingUnit.Row, true);
            DialogResult = true;
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(MepTheme.Hint("Only the tag and pins of a device, and the section and colour of a conductor, can change."));
        // Docked to the bottom and added before the tab control, the foot keeps its place while
        // the tabs, the last child, fill the rest as the window is resized.
        DockPanel.SetDock(foot, Dock.Bottom);

        var layout = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        layout.Children.Add(foot);
        layout.Children.Add(pages);
        Content = layout;
    }

    /// <summary>
    /// Read-only columns bind one way, so the grid never writes back to them; editable ones write
    /// to the row when the cell loses focus.
    /// </summary>
    private static DataGridTextColumn Column(string header, string path, bool readOnly, double width) => new()
    {
        Header = header,
        Binding = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        IsReadOnly = readOnly,
        Width = new DataGridLength(width),
    };

    /// <summary>
    /// Rows are taken untyped so both row lists fit; users can neither add nor delete rows, so the
    /// lists keep their count.
    /// </summary>
    private static DataGrid Grid(System.Collections.IEnumerable rows, params DataGridTextColumn[] columns)
    {
        var grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single,
        };
        // Columns are added in the order given, which is their left-to-right order in the grid.
        foreach (var column in columns) grid.Columns.Add(column);
        return grid;
    }
}
