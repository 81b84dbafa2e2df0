/*
 * Shows the result of a check as a row of count tiles above a list of findings, and lets the user
 * hand the drawing objects of some or all findings back to the caller. The constructor builds
 * everything from the tiles and items it is given, and each list row carries its MepCheckItem in
 * its Tag for Finish to read back. Both Select buttons go through Finish, which keeps the distinct
 * non-null entities, stores them in ToSelect and sets DialogResult. When no entity remains, the
 * window stays open and ToSelect stays null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MitaNia.Core;

namespace VectorMEP.Ui;

/// <summary>
/// The Check summary: a tile per checked category with its count, red where something is wrong,
/// over the list of what was found. The objects of the chosen findings can be selected in the
/// drawing.
/// </summary>
internal sealed class MepCheckWindow : Window
{
    /// <summary>
    /// Extended lets the user pick several findings with Ctrl or Shift; Select passes every picked
    /// row to Finish.
    /// </summary>
    private readonly ListBox _list = new() { Height = 320, SelectionMode = SelectionMode.Extended };

    /// <summary>The objects to select when the window closes; null when nothing is to be selected.</summary>
    public List<CadEntity>? ToSelect { get; private set; }

    /// <summary>
    /// Each tile is a label, a count already formatted as text and whether it is shown as a fault;
    /// an empty items list gives an empty list headed "Found (0)".
    /// </summary>
    public MepCheckWindow(IReadOnlyList<(string Label, string Count, bool Bad)> tiles, List<MepCheckItem> items)
    {
        Title = "Vector MEP – Check";
        Width = 820; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        var wrap = new WrapPanel();
        foreach (var (label, count, bad) in tiles)
        {
            var tile = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
            // A bad tile gets the error colour on both its count and its border, so it stands out
            // among the others.
            tile.Children.Add(new TextBlock { Text = count, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = bad ? MepTheme.Error : MepTheme.Accent });
            tile.Children.Add(new TextBlock { Text = label, Foreground = MepTheme.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 150 });
            wrap.Children.Add(new Border
            {
                Child = tile, Margin = new Thickness(0, 0, 8, 8), MinWidth = 120, CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1), BorderBrush = bad ? MepTheme.Error : MepTheme.Line, Background = MepTheme.Panel,
            });
        }

        // Severe findings first, each row its kind and text; the row keeps its item.
        foreach (var item in items.OrderByDescending(i => i.Severe))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = item.Kind, Width = 120, FontWeight = FontWeights.SemiBold, Foreground = item.Severe ? MepTheme.Error : MepTheme.Muted });
            row.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 620 });
            _list.Items.Add(new ListBoxItem { Content = row, Tag = item });
        }

        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(MepTheme.Section("Summary", wrap));
        body.Children.Add(MepTheme.Section($"Found ({items.Count})", _list));

        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var select = MepTheme.Button("Select", 88, primary: true);
        // The Tag set on each row is cast back to its finding; with no row selected, Finish gets
        // an empty sequence and the window stays open.
        select.Click += (_, _) => Finish(_list.SelectedItems.OfType<ListBoxItem>().Select(i => (MepCheckItem)i.Tag));
        var all = MepTheme.Button("Select all", 96);
        // Select all ignores the list's selection and passes every finding, in the order the
        // caller gave them.
        all.Click += (_, _) => Finish(items);
        buttons.Children.Add(select);
        buttons.Children.Add(all);
        buttons.Children.Add(MepTheme.Button("Close", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(MepTheme.Hint("Select puts the objects of the chosen findings into the drawing's selection."));
        body.Children.Add(foot);
        Content = body;
    }

    private void Finish(IEnumerable<MepCheckItem> chosen)
    {
        // Findings without an object are skipped, and an object named by several findings is kept
        // once.
        var entities = chosen.Where(i => i.Entity is not null).Select(i => i.Entity!).Distinct().ToList();
        // With no object to select, nothing changes: the window stays open and ToSelect stays
        // null.
        if (entities.Count == 0) return;
        ToSelect = entities;
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
