/*
 * Shows a read-only grid of connection-node rows that the caller supplies through a function,
 * filtered by three checkboxes on each row's Given and Linked flags. The constructor builds the
 * layout and wires the buttons and checkboxes, then loads the rows once without updating. The
 * refresh button calls the function with true, and the optional disconnect button runs its action
 * and then reloads with false. Show replaces the row list and reapplies the filter, so the
 * checkboxes always act on the latest rows. The optional select action receives the entities of
 * the chosen or shown rows, and the button then sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MitaNia.Core;

namespace VectorMEP.Ui;

/// <summary>
/// Reviews the connection nodes of this drawing: which drawing holds each one's pair,
/// which are linked, not linked or given, and what flow and pressure VMCALC reads
/// across it.
/// </summary>
internal sealed class MepNodesWindow : Window
{
    /// <summary>
    /// Takes a flag saying whether to bring values in from the other drawings and returns the full
    /// row list; it is called on open, on refresh and after disconnect.
    /// </summary>
    private readonly Func<bool, List<MepNodeRow>> _link;
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    private readonly CheckBox _linked;
    private readonly CheckBox _waiting;
    private readonly CheckBox _given;
    /// <summary>
    /// Holds the unfiltered rows from the last load, which Filter reads on every checkbox change;
    /// it starts empty so the list is never null.
    /// </summary>
    private List<MepNodeRow> _rows = [];

    public MepNodesWindow(Func<bool, List<MepNodeRow>> link, Action? disconnect = null,
        Action<List<CadEntity>>? select = null)
    {
        _link = link;
        _grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, RowHeight = 26, Height = 280,
            CanUserAddRows = false
        };
        _status = MepTheme.Hint("");
        _linked = new CheckBox { Content = "Linked", IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
        _waiting = new CheckBox { Content = "Not linked", IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
        _given = new CheckBox { Content = "Given (None)", IsChecked = true };

        // Extended selection lets several nodes be chosen at once for the select button.
        _grid.SelectionMode = DataGridSelectionMode.Extended;

        Title = "Vector MEP – Connection nodes";
        Width = 980;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        var panel = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var refresh = MepTheme.Button("Update from the other drawings", 210, primary: true, cancel: false);
        refresh.Click += (_, _) => Show(update: true);
        if (disconnect != null)
        {
            var remove = MepTheme.Button("Disconnect", 100, primary: false, cancel: false);
            remove.ToolTip = "Clear the flows and pressures brought into the nodes " +
                             "(a drawing renamed or replaced); Update brings them again";
            // Reloads with update false after disconnecting, so the grid shows the cleared values
            // instead of bringing them straight back in.
            remove.Click += (_, _) => { disconnect(); Show(update: false); };
            buttons.Children.Add(remove);
        }

        if (select != null)
        {
            // Hands the chosen nodes to the drawing as its selection (nothing chosen = all shown)
            var pickerSelect = MepTheme.Button("Select in drawing", 130, primary: false, cancel: false);
            pickerSelect.ToolTip = "The nodes chosen in the list (all shown when none is) " +
                                   "become the drawing's selection";
            pickerSelect.Click += (_, _) =>
            {
                // The chosen rows, or every row currently shown when none is chosen
                var all = _grid.SelectedItems.Count > 0
                    ? _grid.SelectedItems.Cast<MepNodeRow>()
                    : _grid.Items.Cast<MepNodeRow>();
                // Rows without an entity are dropped, so the null-forgiving operator after the
                // Where cannot meet a null.
                var nodes = all.Where(r => r.Entity != null).Select(r => r.Entity!).ToList();
                select(nodes);
                // When the window was opened with ShowDialog, setting DialogResult closes it.
                DialogResult = true;
            };
            buttons.Children.Add(pickerSelect);
        }

        // Buttons sit left to right in the order added: Disconnect, Select in drawing, Update,
        // Close.
        buttons.Children.Add(refresh);
        buttons.Children.Add(MepTheme.Button("Close", 88, primary: false, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        Col("Node", "Name", 90);
        Col("System", "System", 70);
        Col("Size", "Size", 90);
        Col("Pair in", "Drawing", 170);
        Col("Flow beyond", "Flow", 100, "0.##");
        Col("Pressure beyond [Pa]", "Pressure", 140, "0.0");
        // Width 0 makes Col give State a star width, so it fills what the fixed columns leave.
        Col("State", "State", 0);
        MepTheme.CenterCells(_grid);

        var stack = new StackPanel();
        stack.Children.Add(MepTheme.Hint("A connection node joins this drawing's network to the same node " +
                                         "(same name, system and size) in another drawing of the project. " +
                                         "Update writes the flow and pressure beyond each node into it."));
        var filter = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        filter.Children.Add(new TextBlock { Text = "Show:", Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center });
        foreach (var box in new[] { _linked, _waiting, _given })
        {
            // A checkbox change only rebuilds the shown list from _rows and does not call the link
            // function.
            box.Checked += (_, _) => Filter();
            box.Unchecked += (_, _) => Filter();
            filter.Children.Add(box);
        }

        var grid = new StackPanel();
        grid.Children.Add(filter);
        grid.Children.Add(_grid);
        stack.Children.Add(MepTheme.Section("Nodes in this drawing", grid));
        panel.Children.Add(stack);

        Content = panel;
        // The first load passes false, so opening the window does not bring in values from the
        // other drawings.
        Show(update: false);
    }

    private void Show(bool update)
    {
        _rows = _link(update);
        Filter();
        // Linked excludes given rows, so a row that is both is counted only as given; for example,
        // 5 rows with 2 linked, 1 of them given, read "5 node(s), 1 linked, 1 given".
        var linked = _rows.Count(r => r.Linked && !r.Given);
        var given = _rows.Count(r => r.Given);
        _status.Text = $"{_rows.Count} node(s), {linked} linked, {given} given" +
                       (update ? "; flows and pressures brought in (VMCALC counts them)." : ".");
    }

    /// <summary>
    /// Given wins over Linked: a given row shows only while its box is checked, whatever its Linked
    /// flag; otherwise Linked picks between the other two boxes. IsChecked is nullable, hence the
    /// comparison with true.
    /// </summary>
    private void Filter() => _grid.ItemsSource = _rows.Where(r => r.Given
        ? _given.IsChecked == true
        : r.Linked ? _linked.IsChecked == true : _waiting.IsChecked == true).ToList();

    /// <summary>
    /// A width of 0 or less gives a star-sized column; a format string also right-aligns the cells,
    /// as with Flow's "0.##", which shows 12.50 as 12.5.
    /// </summary>
    private void Col(string header, string path, double width, string? format = null)
    {
        var column = new DataGridTextColumn { Header = header,
            Binding = new Binding(path) { StringFormat = format },
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star) };
        if (format != null)
            column.ElementStyle = new Style(typeof(TextBlock))
            {
                Setters =
                {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                    new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 10, 0)),
                    new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            };
        _grid.Columns.Add(column);
    }
}
