/*
 * Builds a replace request from two pickers of one kind (products or duct and pipe series), a size
 * filter and a scope, and lists what each found part would become. The listing comes from the
 * caller's test function, and the window hands back the request with the Ids of the parts left
 * unticked. Switching the kind refills From and To, and each change of From refills the sizes.
 * Test rebuilds the list and _checks together in the same order, so a list index picks its row,
 * and Accept later reads the ticks. When a plan is given, the preview is coloured by status after
 * each Test and marks the picked part.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VectorMEP.Ui;

/// <summary>
/// Swap one product for another. Pick the new one by series or product, choose
/// which sizes to take, then Test: every part found is listed against what it
/// becomes before anything in the drawings changes.
/// </summary>
internal sealed class MepReplaceWindow : Window
{
    private readonly MepProject _project;
    /// <summary>
    /// Called only from Test with the current request; the window just shows the rows it returns.
    /// </summary>
    private readonly Func<MepReplaceRequest, List<MepReplaceRow>> _test;

    private readonly RadioButton _products = new() { Content = "Products", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
    private readonly RadioButton _series = new() { Content = "Duct and pipe series" };
    private readonly ComboBox _from = new() { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _to = new() { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _size = new() { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ListBox _rows = new() { Height = 180 };
    /// <summary>
    /// One entry per list item, in list order, so _rows.SelectedIndex indexes it directly; it is
    /// cleared and refilled together with _rows.
    /// </summary>
    private readonly List<(CheckBox Check, MepReplaceRow Row)> _checks = [];
    private readonly TextBlock _status = MepTheme.Hint("Choose what to replace, then Test to see what each part becomes.");
    private readonly MepScopePanel _scope;
    /// <summary>
    /// Null when no plan, or an empty one, was passed; every use goes through ?. so the window
    /// works without it.
    /// </summary>
    private readonly MepPlanCanvas? _preview;

    /// <summary>
    /// Null until OK passes its check. The set then holds the Id of every row whose box is not
    /// ticked, and it is empty if Test was never run.
    /// </summary>
    public (MepReplaceRequest Request, HashSet<Guid> Unticked)? Answer { get; private set; }

    public MepReplaceWindow(MepProject project, IReadOnlyList<string> systems,
        Func<MepReplaceRequest, List<MepReplaceRow>> test,
        IReadOnlyDictionary<Guid, IReadOnlyList<MepPlanLine>>? plan = null)
    {
        _project = project;
        _test = test;
        Title = "Vector MEP – Find and Replace";
        // The extra width makes room for the preview card docked on the right.
        Width = plan is { Count: > 0 } ? 1340 : 1000;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        if (plan is { Count: > 0 })
            _preview = new MepPlanCanvas(plan, 320, 360);

        // Picking a finding shows where it is on the drawing.
        _rows.SelectionChanged += (_, _) => _preview?.Mark(
            _rows.SelectedIndex >= 0 && _rows.SelectedIndex < _checks.Count
                ? _checks[_rows.SelectedIndex].Row.Id : null);

        MepTheme.Apply(this);

        // The scope panel opens on MepScope.Drawing.
        _scope = new MepScopePanel(project, systems, MepScope.Drawing, []);

        // A name built from this window's hash code puts just these two radios in one group.
        _products.GroupName = _series.GroupName = "kind-" + GetHashCode();
        // Checked fires only for the radio being turned on, so each switch of kind refills the
        // choices once.
        _products.Checked += (_, _) => FillChoices();
        _series.Checked += (_, _) => FillChoices();
        _from.SelectionChanged += (_, _) => FillSizes();

        var root = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };

        var bottom = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var testButton = MepTheme.Button("Test", 90, primary: false);
        testButton.Click += (_, _) => Test();
        var ok = MepTheme.Button("OK", 88);
        ok.Click += (_, _) => Accept();
        buttons.Children.Add(testButton);
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, false, true));
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_status);
        // Bottom is added first so it spans the full width; the card then docks right, and
        // `right`, added last, fills the rest.
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var what = new StackPanel();
        var kind = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        kind.Children.Add(_products);
        kind.Children.Add(_series);
        what.Children.Add(kind);
        what.Children.Add(MepTheme.Label("Replace", 0));
        what.Children.Add(_from);
        what.Children.Add(MepTheme.Label("With", 8));
        what.Children.Add(_to);
        what.Children.Add(MepTheme.Label("Sizes", 8));
        what.Children.Add(_size);
        what.Children.Add(MepTheme.Hint("A size the new one lacks takes its nearest (Adjusted). Radiators and equipment are replaced with Install Product."));

        var where = new StackPanel();
        where.Children.Add(MepTheme.Section("Where", _scope.Scope));
        where.Children.Add(MepTheme.Section("Systems", _scope.Systems));

        var right = new StackPanel();
        right.Children.Add(MepScopePanel.Columns(MepTheme.Section("Find", what), where));
        right.Children.Add(MepTheme.Section("Results (untick a part to leave it out)", _rows));

        // The result is seen where it will be, beside what it does.
        if (_preview != null)
        {
            var card = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
            card.Children.Add(MepTheme.Section("Preview", _preview));
            var legend = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var (text, color) in new[]
            {
                ("OK", MepTheme.Accent),
                ("Adjusted", (Brush)Brushes.DarkGoldenrod),
                ("Problem", MepTheme.Error),
                ("Not found", MepTheme.Muted),
            })
            {
                legend.Children.Add(new Border { Width = 14, Height = 4, Background = color,
                    Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                legend.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 0, 12, 0),
                    Foreground = MepTheme.Muted, FontSize = 11 });
            }
            card.Children.Add(legend);
            DockPanel.SetDock(card, Dock.Right);
            root.Children.Add(card);
        }
        root.Children.Add(right);

        Content = root;
        // Called once the layout is built; Products is already checked from its initialiser, so
        // the first fill lists products.
        FillChoices();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true counts as series.
    /// </summary>
    private bool Series => _series.IsChecked == true;

    private void FillChoices()
    {
        _from.Items.Clear();
        _to.Items.Clear();

        // Series mode lists every duct series; product mode keeps only products placed OnEnd or as
        // a Device.
        if (Series)
            foreach (var s in _project.DuctSeries)
            {
                // Tag holds the code that Code reads back; Content is only what is shown.
                _from.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name), Tag = s.Code });
                _to.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name), Tag = s.Code });
            }
        else
            foreach (var p in _project.Products.Where(p =>
                p.Info.Placement is MepPlacement.OnEnd or MepPlacement.Device))
            {
                _from.Items.Add(new ComboBoxItem { Content = MepTheme.Item(p.UserCode, p.Name), Tag = p.UserCode });
                _to.Items.Add(new ComboBoxItem { Content = MepTheme.Item(p.UserCode, p.Name), Tag = p.UserCode });
            }

        _from.SelectedIndex = _from.Items.Count > 0 ? 0 : -1;
        // Second item when there is one, so From and To do not start the same.
        _to.SelectedIndex = _to.Items.Count > 1 ? 1 : _to.Items.Count - 1;
        FillSizes();
    }

    private void FillSizes()
    {
        _size.Items.Clear();
        // "All sizes" always comes first, with the same "All" tag that Request falls back to.
        _size.Items.Add(new ComboBoxItem { Content = "All sizes", Tag = "All" });

        var code = Code(_from);
        IEnumerable<string> sizes;
        if (!Series)
        {
            // Sizes come from the variants of the first product with that code; if none matches,
            // only "All sizes" is offered.
            sizes = _project.Products.FirstOrDefault(p => p.UserCode == code)
                        ?.Variants.Select(v => v.Size) ?? [];
        }
        else
        {
            // A pipe series names its pipe sizes, a rectangular duct series offers none, and a
            // round one shows diameters with no decimals, so 125.4 becomes "Ø125".
            var series = _project.Series(code);
            sizes = series == null ? [] :
                series.Pipe ? series.PipeSizes.Select(series.SizeName) :
                series.Shape == MepSectionShape.Rectangular ? []
                    : series.Sizes.Select(d => "Ø" + d.ToString("0"));
        }
        foreach (var size in sizes)
            _size.Items.Add(new ComboBoxItem { Content = size, Tag = size });
        // Any refill resets the choice to "All sizes".
        _size.SelectedIndex = 0;
    }

    /// <summary>
    /// Gives an empty string when nothing is picked, which Accept refuses.
    /// </summary>
    private static string Code(ComboBox box)
        => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Read afresh from the controls each time, so OK sends whatever is picked now, while the ticks
    /// still come from the last Test.
    /// </summary>
    private MepReplaceRequest Request() => new(
        Series,
        Code(_from),
        Code(_to),
        (_size.SelectedItem as ComboBoxItem)?.Tag as string ?? "All",
        _scope.ChosenScope,
        _scope.ChosenSystems);

    private void Test()
    {
        var rows = _test(Request());

        // Both are cleared together to keep list index and _checks index in step.
        _rows.Items.Clear();
        _checks.Clear();
        foreach (var row in rows)
        {
            var line = new Grid();
            void Cell(UIElement element, int column)
            {
                Grid.SetColumn(element, column);
                line.Children.Add(element);
            }
            // Six fixed columns for tick, part, before, arrow, after and status; the star column
            // takes the note and whatever width is left.
            foreach (var width in new double[] { 30, 210, 170, 24, 170, 90 })
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Problem rows start unticked and cannot be ticked, so their Ids always end up in the
            // Unticked set.
            var bad = row.Status == "Problem";
            var check = new CheckBox { IsChecked = !bad, IsEnabled = !bad, VerticalAlignment = VerticalAlignment.Center };
            _checks.Add((check, row));

            Cell(check, 0);
            Cell(new TextBlock { Text = row.Part, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }, 1);
            Cell(new TextBlock { Text = row.Before, VerticalAlignment = VerticalAlignment.Center }, 2);
            Cell(new TextBlock { Text = "→", Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center }, 3);
            Cell(new TextBlock { Text = row.After, VerticalAlignment = VerticalAlignment.Center }, 4);
            Cell(new Border
            {
                Background = bad ? MepTheme.Error : row.Status == "Adjusted" ? Brushes.DarkGoldenrod : MepTheme.Accent,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = row.Status,
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                },
            }, 5);
            Cell(new TextBlock { Text = row.Note, Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }, 6);
            _rows.Items.Add(new ListBoxItem { Content = line });
        }

        // Where each finding will land: replaced, adjusted as near as
        // possible, or left alone when there is a problem.
        _preview?.Colour(rows.GroupBy(r => r.Id).ToDictionary(
            g => g.Key,
            g => g.First().Status switch
            {
                "Problem" => MepTheme.Error,
                "Adjusted" => Brushes.DarkGoldenrod,
                _ => MepTheme.Accent,
            }));
        // The list was rebuilt and its selection lost, so the old mark is cleared.
        _preview?.Mark(null);

        // A row with any other status counts in rows.Count but in none of these three.
        var ok = rows.Count(r => r.Status == "OK");
        var adjusted = rows.Count(r => r.Status == "Adjusted");
        var problems = rows.Count(r => r.Status == "Problem");
        _status.Foreground = problems > 0 ? MepTheme.Error : MepTheme.Muted;
        // An empty result on the Drawing scope says the search covered only the parts selected
        // before the command. On the Project scope a note is added that the other drawings are
        // tested at replace time.
        _status.Text = rows.Count == 0
            ? _scope.ChosenScope == MepScope.Drawing
                ? "Nothing found among the parts selected before the command."
                : "Nothing found."
            : $"{rows.Count} part(s): {ok} OK, {adjusted} adjusted, {problems} with problems (left as they are)."
              + (_scope.ChosenScope == MepScope.Project ? " The project's other drawings are tested when replaced." : "");
    }

    private void Accept()
    {
        var request = Request();
        // Blocks an empty pick on either side, or From and To with the same code.
        if (request.From.Length == 0 || request.To.Length == 0 || request.From == request.To)
        {
            _status.Text = "Choose two different ones to replace.";
            _status.Foreground = MepTheme.Error;
            return;
        }
        // IsChecked != true also counts an unset, null state as unticked.
        Answer = (request, _checks.Where(c => c.Check.IsChecked != true).Select(c => c.Row.Id).ToHashSet());
        // Setting DialogResult closes the window when it was shown with ShowDialog.
        DialogResult = true;
    }
}
