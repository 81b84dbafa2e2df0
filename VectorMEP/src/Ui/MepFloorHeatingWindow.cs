/*
 * Shows a floor-heating result as a read-only window that is built entirely in its constructor
 * from rows, a summary, notes and callbacks. Its outer DockPanel stacks the button bar and status
 * at the bottom, the chosen-loop and manifold sections above that, and the loop grid in the
 * remaining space. Saving and setting design temperatures are both passed to the caller's
 * functions, and the string each returns becomes the status text. Selecting a grid row fills the
 * chosen-loop text, and any row whose Problems has text is coloured with the error brush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace VectorMEP.Ui
{
    /// <summary>
    /// A floor-heating calculation: the grid of every loop — the problems, the
    /// flux next to the demand, the pressure loss next to the preset the valve
    /// should take —, the chosen loop and the manifolds below it, and
    /// "Save CSV" writes the results through the caller.
    /// </summary>
    internal sealed class MepFloorHeatingWindow : Window
    {
        public MepFloorHeatingWindow(List<MepFhRow> rows, string summary,
            Func<string, string?> save, IReadOnlyList<string>? notes = null,
            Func<string?>? design = null)
        {
            Title = "Vector MEP – Floor heating calculation";
            // Caps the width at 1280, or 40 less than the work area. The height follows the
            // content but cannot exceed the work area.
            Width = Math.Min(1280, SystemParameters.WorkArea.Width - 40);
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height - 24;
            MepTheme.Apply(this);
            var shell = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
            var status = MepTheme.Hint(summary);
            status.Margin = new Thickness(0);
            status.VerticalAlignment = VerticalAlignment.Center;
            var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var save_csv = MepTheme.Button("Save CSV…", 100, false, false);
            save_csv.Click += (_, _) =>
            {
                var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "floor-heating.csv" };
                if (dialog.ShowDialog(this) == true)
                    status.Text = save(dialog.FileName) ?? "Written to " + dialog.FileName + ".";
            };
            // The button exists only when a design callback is given. After one click it is
            // disabled, so the temperatures are set only once.
            if (design != null)
            {
                var set = MepTheme.Button("Set design flow temperatures", 200, false, false);
                set.ToolTip = "Each manifold's flow temperature set to its design one (EN 1264-3); calculate again to see the loops at them";
                set.Click += (_, _) =>
                {
                    status.Text = design();
                    set.IsEnabled = false;
                };
                buttons.Children.Add(set);
            }
            // Docked right, the buttons appear in the order set, save, close.
            buttons.Children.Add(save_csv);
            buttons.Children.Add(MepTheme.Button("Close", 88, true, true));
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            // Added last, the status fills whatever width the buttons leave, because a DockPanel's
            // last child fills by default.
            bottom.Children.Add(status);
            // Docking order matters: the bottom bar goes in first so it sits lowest, the sections
            // docked bottom later sit above it, and the grid section added last fills the rest.
            DockPanel.SetDock(bottom, Dock.Bottom);
            shell.Children.Add(bottom);

            // the chosen loop and the manifolds' notes, side by side
            var problems = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, MinHeight = 36,
                Foreground = MepTheme.Muted,
            };
            var top = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            // Two equal star columns split the width evenly between the loop and the manifolds.
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var loop_section = MepTheme.Section("The loop chosen", problems);
            loop_section.Margin = new Thickness(0, 0, 6, 0);
            var manifolds_section = MepTheme.Section("Manifolds",
                new TextBlock
                {
                    Text = string.Join("\n", notes ?? System.Array.Empty<string>()),
                    TextWrapping = TextWrapping.Wrap, LineHeight = 18,
                });
            manifolds_section.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(manifolds_section, 1);
            top.Children.Add(loop_section);
            top.Children.Add(manifolds_section);
            DockPanel.SetDock(top, Dock.Bottom);
            shell.Children.Add(top);

            // Only one row can be selected, so the chosen-loop text always describes a single
            // loop. The grid scrolls past 420 pixels.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                RowHeight = 26,
                MaxHeight = 420,
                CanUserAddRows = false,
                ItemsSource = rows,
                SelectionMode = DataGridSelectionMode.Single,
            };
            // Each call adds one column bound to a row property. A non-null format marks the
            // column as numeric.
            Column("Manifold", "Manifold", 80);
            Column("Outlet", "Outlet", 60, "0");
            Column("Zone", "Zone", 100);
            // The "Area" header binds Kind, while the "Area [m²]" header binds Area.
            Column("Area", "Kind", 80);
            Column("Area [m²]", "Area", 80, "0.0");
            Column("Spacing [mm]", "Spacing", 100, "0");
            Column("q [W/m²]", "Flux", 80, "0.0");
            Column("q↓ [W/m²]", "Down", 80, "0.0");
            Column("Output [W]", "Output", 85, "0");
            Column("Demand [W]", "Demand", 90, "0");
            Column("Floor [°C]", "Surface", 80, "0.0");
            Column("Return [°C]", "Return", 85, "0.0");
            Column("Flow [kg/h]", "Flow", 85, "0");
            Column("Length [m]", "Length", 85, "0.0");
            Column("Δp [kPa]", "Drop", 75, "0.00");
            Column("Preset [kPa]", "Preset", 90, "0.00");
            var row_style = new Style(typeof(DataGridRow));
            // Matches when Problems is a non-empty string, and the row's text then turns to the
            // error brush.
            var trigger = new DataTrigger
            {
                Binding = new Binding("Problems") { Converter = new HasText() }, Value = true,
            };
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, MepTheme.Error));
            row_style.Triggers.Add(trigger);
            grid.RowStyle = row_style;
            // the chosen loop's problem under the rows — colour is not enough
            // to read across a wide grid
            grid.SelectionChanged += (_, _) =>
            {
                // Shows an empty text when nothing is selected. Otherwise, for Manifold "M1" and
                // Outlet 3, the text starts "M1:3" and the zone, followed by the problems or the
                // passing note, and then the preset to two decimals.
                problems.Text = grid.SelectedItem is not MepFhRow row ? "" :
                    $"{row.Manifold}:{row.Outlet} {row.Zone} — {(row.Problems.Length > 0 ? row.Problems : "passes: the floor under its limit, the loop under 120 m, the demand covered.")} Preset the outlet's valve to throttle {row.Preset:0.00} kPa so every loop of {row.Manifold} gets its flow.";
            };
            var loops = MepTheme.Section("Loops (EN 1264-2, type A; q↓ the heat lost downward, EN 1264-3)", grid);
            loops.Margin = new Thickness(0, 0, 0, 12);
            shell.Children.Add(loops);
            Content = shell;
            // The handler is attached before this line, so selecting the first row fills the
            // chosen-loop text as soon as the window opens.
            if (rows.Count > 0)
                grid.SelectedIndex = 0;

            void Column(string header, string path, double width, string? format = null)
            {
                var column = new DataGridTextColumn
                {
                    Header = header,
                    Binding = new Binding(path) { StringFormat = format },
                    Width = new DataGridLength(width),
                };
                if (format != null)
                {
                    // the figures are numbers: right-aligned in their own columns,
                    // so magnitudes line up at the edge
                    column.ElementStyle = new Style(typeof(TextBlock));
                    column.ElementStyle.Setters.Add(new Setter(
                        TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    column.ElementStyle.Setters.Add(new Setter(
                        TextBlock.PaddingProperty, new Thickness(4, 0, 10, 0)));
                    column.ElementStyle.Setters.Add(new Setter(
                        FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                }
                grid.Columns.Add(column);
            }
        }

        private sealed class HasText : IValueConverter
        {
            public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
                => value is string text && text.Length > 0;

            public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
                => Binding.DoNothing;
        }
    }
}
