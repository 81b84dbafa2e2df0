/*
 * Shows the drawing's openings in a read-only grid and turns the user's choice into an answer for
 * the caller. The constructor binds the grid to the caller's row list and builds the buttons. Mark
 * and Unmark change the caller's marked set in place. Zoom to and Delete put an MepOpeningsAnswer
 * in Answer and close the dialog. Save hands the rows to the caller's save function and shows the
 * text it returns. Answer only holds a choice after ShowDialog returned true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace VectorMEP.Ui;

/// <summary>
/// The openings of the drawing in one list: each opening's size, level, who needs it and its
/// status. Openings can be marked (the marks stay with the caller's set), zoomed to, deleted,
/// and the list saved.
/// </summary>
internal sealed class MepOpeningsWindow : Window
{
    /// <summary>
    /// The caller's list, which is also the grid's ItemsSource; Save passes all of it, not only the
    /// selected rows.
    /// </summary>
    private readonly List<MepOpeningRow> _rows;
    /// <summary>
    /// The caller's own set, held by reference: Mark changes what the caller sees after the window
    /// closes, and MarkText reads this same set.
    /// </summary>
    private readonly HashSet<Guid> _marked;
    private readonly DataGrid _grid;
    /// <summary>
    /// Shows either the mark count or the line returned by the save function.
    /// </summary>
    private readonly TextBlock _status = MepTheme.Hint("");

    /// <summary>The opening to zoom to or the openings to delete; null when the window is closed.</summary>
    public MepOpeningsAnswer? Answer { get; private set; }

    /// <summary>
    /// save gets the chosen file path and the rows and returns a line for the status text; it runs
    /// while the window stays open.
    /// </summary>
    public MepOpeningsWindow(List<MepOpeningRow> rows, HashSet<Guid> marked, Func<string, IReadOnlyList<MepOpeningRow>, string> save)
    {
        _rows = rows;
        _marked = marked;
        Title = "Vector MEP – Openings";
        Width = 1100; Height = 600; ResizeMode = ResizeMode.CanResize;
        MepTheme.Apply(this);

        _grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Extended,
        };
        // Bound to Entity rather than to a flag, so this column only changes when the grid is
        // refreshed after the set changes; a row without an entity shows blank.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Marked", Binding = new Binding(nameof(MepOpeningRow.Entity)) { Converter = new MarkText(marked) } });
        foreach (var (header, path) in new[]
        {
            ("Drawing", nameof(MepOpeningRow.Drawing)), ("Id", nameof(MepOpeningRow.Id)), ("Shape", nameof(MepOpeningRow.Shape)),
            ("Size", nameof(MepOpeningRow.Size)), ("Length", nameof(MepOpeningRow.Length)), ("Level", nameof(MepOpeningRow.Level)),
            ("Needed by", nameof(MepOpeningRow.Owners)), ("Status", nameof(MepOpeningRow.Status)), ("Feedback", nameof(MepOpeningRow.Feedback)),
            ("Note", nameof(MepOpeningRow.Note)), ("Fire rated", nameof(MepOpeningRow.FireRatedText)), ("Recess", nameof(MepOpeningRow.RecessText)),
            ("Created", nameof(MepOpeningRow.Created)), ("Edited", nameof(MepOpeningRow.Edited)),
        })
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });

        var mark = MepTheme.Button("Mark", 80);
        mark.Click += (_, _) => Mark(true);
        var unmark = MepTheme.Button("Unmark", 80);
        unmark.Click += (_, _) => Mark(false);
        var zoom = MepTheme.Button("Zoom to", 88);
        zoom.Click += (_, _) =>
        {
            // Only the first selected row that has an entity is zoomed to; if no such row is
            // selected, the window stays open.
            if (Selected().FirstOrDefault() is { } id)
            {
                // A zoom answer carries an id and an empty delete list, and a delete answer
                // carries a null id, so the caller can tell them apart by either field.
                Answer = new MepOpeningsAnswer(id, Array.Empty<Guid>());
                // Setting DialogResult closes the window and makes ShowDialog return true; this
                // needs the window to have been opened with ShowDialog.
                DialogResult = true;
            }
        };
        var delete = MepTheme.Button("Delete", 88);
        delete.Click += (_, _) =>
        {
            var ids = Selected();
            if (ids.Count == 0) return;
            Answer = new MepOpeningsAnswer(null, ids);
            DialogResult = true;
        };
        var export = MepTheme.Button("Save…", 88);
        export.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "openings.csv" };
            // A cancelled file dialog returns false or null, and nothing is saved.
            if (dialog.ShowDialog(this) != true) return;
            _status.Text = save(dialog.FileName, _rows);
        };

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(mark); left.Children.Add(unmark); left.Children.Add(zoom); left.Children.Add(delete); left.Children.Add(export);
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(MepTheme.Button("Close", 88, cancel: true));
        var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(right, Dock.Right);
        foot.Children.Add(right);
        foot.Children.Add(left);
        var bottom = new StackPanel();
        bottom.Children.Add(foot);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);

        var layout = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        layout.Children.Add(bottom);
        // Added last, the grid fills whatever space the docked button area leaves, because a
        // DockPanel's last child takes the remaining space by default.
        layout.Children.Add(_grid);
        Content = layout;
    }

    // The entities of the selected rows that are in this drawing.
    private List<Guid> Selected() =>
        _grid.SelectedItems.OfType<MepOpeningRow>().Where(r => r.Entity.HasValue).Select(r => r.Entity!.Value).ToList();

    private void Mark(bool on)
    {
        foreach (var id in Selected())
            if (on) _marked.Add(id); else _marked.Remove(id);
        // The Marked column's converter reads the set, which the binding cannot watch, so the rows
        // are regenerated to show the new marks.
        _grid.Items.Refresh();
        // The count covers the whole set, including openings that were marked before the window
        // opened.
        _status.Text = $"{_marked.Count} opening(s) marked.";
    }

    /// <summary>Shows "Yes" for a row whose opening is in the marked set.</summary>
    private sealed class MarkText(HashSet<Guid> marked) : IValueConverter
    {
        /// <summary>
        /// Entity is a nullable Guid; a null one arrives as null and is not a Guid, so its cell
        /// stays empty.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is Guid id && marked.Contains(id) ? "Yes" : "";

        /// <summary>
        /// The grid is read-only, so nothing is written back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            Binding.DoNothing;
    }
}
