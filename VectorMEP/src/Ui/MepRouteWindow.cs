/*
 * Builds a fixed-width window that lists the parts of a route in a read-only grid. When at least
 * eight octave-band levels are given, it also shows a ten-column table of those bands plus the
 * A-weighted level and the NR value. Saving is left to the caller's callback: the window only
 * picks a file name through a dialog. Its status line then shows the callback's returned text, or
 * a written-to confirmation when the callback returns null.
 */
namespace VectorMEP.Ui;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

/// <summary>Shows the route to the chosen terminal, part by part from the root, and the sound in the room at the terminal.</summary>
internal sealed class MepRouteWindow : Window
{
    /// <summary>
    /// The rows list is bound directly as the grid's items source; bands, level and nr are used
    /// only in the sound table; save receives the chosen path and returns a message to show, with
    /// null giving the written-to message.
    /// </summary>
    public MepRouteWindow(string title, List<MepRouteRow> rows, string summary, IReadOnlyList<double>? bands, double level, double nr, Func<string, string?> save)
    {
        Title = "Vector MEP – " + title;
        Width = 900;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        // The footer is added first and docked to the bottom so that the content, added last,
        // fills the remaining space of the dock panel.
        var panel = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        TextBlock status = MepTheme.Hint(summary);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Button saveButton = MepTheme.Button("Save CSV…", 100.0);
        saveButton.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "route.csv" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            status.Text = save(dialog.FileName) ?? $"Written to {dialog.FileName}.";
        };

        buttons.Children.Add(saveButton);
        buttons.Children.Add(MepTheme.Button("Close", 88.0, @default: true, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        // The buttons are docked right and added before the status text, which as the last child
        // takes the rest of the footer width.
        footer.Children.Add(buttons);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        // MaxHeight caps the grid at 360 units so a long route scrolls inside it while the window
        // height follows its content.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 26.0,
            MaxHeight = 360.0,
            CanUserAddRows = false,
            ItemsSource = rows
        };

        // Columns given no width share the leftover width as star columns; formatted ones are
        // right-aligned, so a Flow of 12.5 shows 12.5 and a Velocity of 3 shows 3.00.
        Column("Part", "Part");
        Column("Size", "Size", 110.0);
        Column("Flow [m³/h]", "Flow", 110.0, "0.###");
        Column("Velocity [m/s]", "Velocity", 110.0, "0.00");
        Column("Drop [Pa]", "Drop", 100.0, "0.0");
        Column("Total [Pa]", "Total", 100.0, "0.0");
        MepTheme.CenterCells(grid);

        var content = new StackPanel();
        content.Children.Add(MepTheme.Section($"Route, {rows.Count} part(s), from the root", grid));

        // Null or fewer than eight bands omits the sound section entirely; entries beyond the
        // eighth are not shown.
        if (bands is not null && bands.Count >= 8)
        {
            var sound = new Grid();
            string[] headers = { "63", "125", "250", "500", "1k", "2k", "4k", "8k", "dB(A)", "NR" };
            for (int i = 0; i < headers.Length; i++)
            {
                sound.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            sound.RowDefinitions.Add(new RowDefinition());
            sound.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < headers.Length; i++)
            {
                // Columns 0 to 7 show the bands rounded to whole numbers, column 8 the level with
                // one decimal and column 9 nr rounded, all in invariant culture so the decimal
                // mark is a dot.
                string value = i < 8 ? bands[i].ToString("0", CultureInfo.InvariantCulture) : i == 8 ? level.ToString("0.0", CultureInfo.InvariantCulture) : nr.ToString("0", CultureInfo.InvariantCulture);
                // Only the eight band headers get a Hz suffix, so 1k reads as 1k Hz; the dB(A) and
                // NR values are set semibold.
                var head = new TextBlock { Text = headers[i] + (i < 8 ? " Hz" : ""), Foreground = MepTheme.Muted, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center };
                var cell = new TextBlock { Text = value, FontWeight = i >= 8 ? FontWeights.SemiBold : FontWeights.Normal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
                Grid.SetColumn(head, i);
                Grid.SetColumn(cell, i);
                Grid.SetRow(cell, 1);
                sound.Children.Add(head);
                sound.Children.Add(cell);
            }

            content.Children.Add(MepTheme.Section("Sound in the room at the terminal (octave bands, dB)", sound));
        }

        panel.Children.Add(content);
        Content = panel;

        // Local helper that appends a text column bound to the named row property; it uses grid,
        // so it is only called after grid is assigned.
        void Column(string header, string path, double width = 0, string? format = null)
        {
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(path) { StringFormat = format },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            };

            // Only formatted, numeric columns get right alignment and extra right padding; text
            // columns keep the default style.
            if (format is not null)
            {
                column.ElementStyle = new Style(typeof(TextBlock));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 10, 0)));
                column.ElementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            }

            grid.Columns.Add(column);
        }
    }
}
