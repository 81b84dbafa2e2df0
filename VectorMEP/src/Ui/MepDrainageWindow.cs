/*
 * Shows drainage results in a read-only grid with one row per pipe, and marks in the error colour
 * any row whose Problems text is not empty. Selecting a row writes a sentence about that pipe into
 * a note beside the list of fixtures on drainage. The footer's Save button asks for a file name
 * and hands it to the caller's save function, then shows that function's message, or a default
 * one, in the status line. The DockPanel adds the footer and the notes docked at the bottom before
 * the grid section, so the grid takes the space that is left above them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace VectorMEP.Ui;

/// <summary>
/// The drainage calculation, every pipe with its figures, with a Save that writes them to CSV.
/// </summary>
internal sealed class MepDrainageWindow : Window
{
    public MepDrainageWindow(List<MepDrainRow> rows, string summary, IReadOnlyList<string> fixtures,
        Func<string, string> save)
    {
        Title = "Vector MEP – Drainage calculation (EN 12056-2)";
        // At most 1240 wide and at least 40 narrower than the work area; height follows the
        // content up to the work area less 24.
        Width = Math.Min(1240, SystemParameters.WorkArea.Width - 40);
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        MepTheme.Apply(this);

        DockPanel page = new() { Margin = new Thickness(16, 14, 16, 14) };
        TextBlock status = MepTheme.Hint(summary);
        status.Margin = new Thickness(0);
        status.VerticalAlignment = VerticalAlignment.Center;
        DockPanel foot = new() { Margin = new Thickness(0, 12, 0, 0) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        Button saveBtn = MepTheme.Button("Save CSV…", 100);
        saveBtn.Click += (_, _) =>
        {
            SaveFileDialog dialog = new()
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = "drainage.csv",
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The save callback returns a message to show, such as an error; null means it
                // succeeded, and the default text names the file.
                status.Text = save(dialog.FileName) ?? $"Written to {dialog.FileName}.";
            }
        };
        buttons.Children.Add(saveBtn);
        buttons.Children.Add(MepTheme.Button("Close", 88, primary: true, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(status);
        DockPanel.SetDock(foot, Dock.Bottom);
        // Added first with bottom docking, so it sits lowest; the notes docked next go just above
        // it.
        page.Children.Add(foot);

        // The highlighted pipe's figures beside the fixtures on drainage.
        TextBlock chosenText = new()
        {
            TextWrapping = TextWrapping.Wrap, MinHeight = 36,
            Foreground = MepTheme.Muted,
        };
        Grid notes = new();
        notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FrameworkElement chosen = MepTheme.Section("The pipe chosen", chosenText);
        chosen.Margin = new Thickness(0, 0, 6, 0);
        // With no fixtures, a hint is shown instead of an empty list.
        FrameworkElement connected = MepTheme.Section("Fixtures on drainage", new TextBlock
        {
            Text = fixtures.Count > 0 ? string.Join("\n", fixtures)
                : "None: VMINSTALL places them (Sanitary fixtures).",
            TextWrapping = TextWrapping.Wrap, LineHeight = 18,
        });
        connected.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(connected, 1);
        notes.Children.Add(chosen);
        notes.Children.Add(connected);
        DockPanel.SetDock(notes, Dock.Bottom);
        page.Children.Add(notes);

        DataGrid grid = new()
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 26, MaxHeight = 420, CanUserAddRows = false,
            ItemsSource = rows,
            SelectionMode = DataGridSelectionMode.Single,
        };
        Column("Pipe", "Pipe", 170);
        Column("Size", "Size", 70);
        Column("Kind", "Kind", 95);
        Column("Fall [%]", "Slope", 75, "0.##");
        Column("Fixtures", "Fixtures", 75, "0");
        Column("ΣDU [l/s]", "Units", 85, "0.0");
        Column("Q [l/s]", "Flow", 75, "0.00");
        Column("Carries [l/s]", "Capacity", 95, "0.00");
        Column("Filling [%]", "Filling", 85, "0");
        Column("v [m/s]", "Velocity", 70, "0.00");
        Column("Advised", "Recommended", 80);
        Style rowStyle = new(typeof(DataGridRow));
        // HasText turns the Problems string into true when it is not empty, so only those rows
        // take the error foreground.
        DataTrigger problems = new() { Binding = new Binding("Problems") { Converter = new HasText() }, Value = true };
        problems.Setters.Add(new Setter(Control.ForegroundProperty, MepTheme.Error));
        rowStyle.Triggers.Add(problems);
        grid.RowStyle = rowStyle;
        grid.SelectionChanged += (_, _) =>
        {
            // The filling clause appears only when Filling is above 0, and an advised size is
            // added only when it is not empty and differs from Size; for example, a Size of DN100
            // with a Recommended of DN110 ends in " DN110 advised."
            chosenText.Text = grid.SelectedItem is MepDrainRow row
                ? $"{row.Pipe} {row.Size} ({row.Kind.ToLowerInvariant()}): {row.Fixtures} fixture(s), ΣDU {row.Units:0.0} l/s, Q {row.Flow:0.00} l/s of the {row.Capacity:0.00} it carries{(row.Filling > 0 ? $", {row.Filling:0} % full at {row.Velocity:0.00} m/s" : "")}. {(row.Problems.Length > 0 ? row.Problems : "Passes.")}{(row.Recommended.Length > 0 && row.Recommended != row.Size ? " " + row.Recommended + " advised." : "")}"
                : "";
        };
        FrameworkElement calc = MepTheme.Section("Drainage pipes (EN 12056-2, system I)", grid);
        calc.Margin = new Thickness(0, 0, 0, 12);
        page.Children.Add(calc);
        Content = page;
        // Selecting the first row after the handler is attached fills the chosen-pipe note at
        // once.
        if (rows.Count > 0)
        {
            grid.SelectedIndex = 0;
        }

        // Adds a fixed-width bound column; a column given a format is treated as numeric and gets
        // right-aligned, padded, vertically centred text.
        void Column(string header, string path, double width, string format = null)
        {
            DataGridTextColumn column = new()
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = format },
                Width = new DataGridLength(width),
            };
            if (format != null)
            {
                column.ElementStyle = new Style(typeof(TextBlock));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 10, 0)));
                column.ElementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            }
            grid.Columns.Add(column);
        }
    }

    /// <summary>
    /// A one-way converter: a non-empty string gives true, and null or any other value gives false.
    /// </summary>
    sealed class HasText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is string s && s.Length > 0;

        /// <summary>
        /// Returns Binding.DoNothing, so nothing is written back from the row style.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
