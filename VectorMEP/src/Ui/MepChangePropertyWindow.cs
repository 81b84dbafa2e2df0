/*
 * Builds the Change Properties dialog: a property list, a value editor with an optional list of
 * several changes, a part-group filter, and a card for scope and systems. MepScopePanel creates
 * the scope radio buttons and system check boxes and reads the choices back; it also supplies the
 * two layout helpers the window uses to arrange its three cards. The window refills value
 * suggestions whenever the property selection changes and collects MepPropertyValue entries in
 * _listed. On OK it packs the first change and the rest into a MepChangeRequest, exposes it
 * through Request, then sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

/// <summary>
/// Where to apply a change, and the systems to apply it to.
/// </summary>
internal sealed class MepScopePanel
{
    /// <summary>
    /// The radio buttons are kept by position, and ChosenScope reads positions 1 and 2, so the
    /// order of the sources array below must stay in step with it.
    /// </summary>
    private readonly RadioButton[] _scopes = new RadioButton[3];
    /// <summary>
    /// Each check box is paired with the system code it represents, so ChosenSystems returns codes
    /// without reading back the box content.
    /// </summary>
    private readonly List<(CheckBox Box, string Name)> _systems = [];

    /// <summary>The scope choice as a UI element.</summary>
    public FrameworkElement Scope { get; }

    /// <summary>The system choice as a UI element.</summary>
    public FrameworkElement Systems { get; }

    /// <summary>Where to apply, and the systems to apply it to, as two UI elements.</summary>
    public MepScopePanel(MepProject project, IReadOnlyList<string> systems, MepScope scope, IReadOnlyList<string> chosen)
    {
        var where = new StackPanel();
        // The group name includes this instance's hash code so that the radio buttons of separate
        // panels form separate groups instead of unchecking each other.
        string group = "scope-" + GetHashCode();
        (string Label, string Hint)[] sources =
        [
            ("Selected parts", "The parts selected before the command (or selected after OK)."),
            ("This drawing", "Every part of the drawing."),
            ("Project drawings", "This drawing and the project's other drawings, which are changed and saved."),
        ];
        for (int index = 0; index < 3; index++)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = sources[index].Label, FontWeight = FontWeights.SemiBold });
            content.Children.Add(new TextBlock { Text = sources[index].Hint, Foreground = MepTheme.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            // The button at position (int)scope starts checked; a scope value outside 0–2 leaves
            // none checked, and ChosenScope then reads that as Selection.
            _scopes[index] = new RadioButton { Content = content, GroupName = group, Margin = new Thickness(0, 0, 0, 6), IsChecked = (int)scope == index };
            where.Children.Add(_scopes[index]);
        }
        Scope = where;

        var systemsPanel = new StackPanel();
        foreach (string code in systems)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            MepSystemDefinition? system = project.System(code);
            // A code that the project does not define still gets a row, using a default swatch
            // value and, further down, an empty name.
            content.Children.Add(MepTheme.Swatch(system?.Color ?? "7"));
            content.Children.Add(new TextBlock { Text = code, FontWeight = FontWeights.SemiBold, MinWidth = 44 });
            content.Children.Add(new TextBlock { Text = system?.Name ?? "", Foreground = MepTheme.Muted, Margin = new Thickness(6, 0, 0, 0) });
            // Preselection compares codes case-insensitively, so a chosen "sa" ticks the row for
            // "SA".
            var box = new CheckBox { Content = content, Margin = new Thickness(0, 2, 0, 2), IsChecked = chosen.Contains(code, StringComparer.OrdinalIgnoreCase) };
            _systems.Add((box, code));
            systemsPanel.Children.Add(box);
        }
        var list = new StackPanel();
        // A long system list scrolls once it reaches 170 units of height, so it does not grow the
        // dialog.
        list.Children.Add(new ScrollViewer { Content = systemsPanel, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // ChosenSystems returns an empty list when nothing is ticked, and this hint states that
        // this means every system.
        list.Children.Add(MepTheme.Hint(systems.Count == 0 ? "The drawing has no ductwork or piping yet." : "None ticked: every system."));
        Systems = list;
    }

    /// <summary>The ticked scope of work.</summary>
    public MepScope ChosenScope => _scopes[1].IsChecked == true ? MepScope.Drawing : _scopes[2].IsChecked == true ? MepScope.Project : MepScope.Selection;

    /// <summary>The systems ticked (none ticked = every system).</summary>
    public List<string> ChosenSystems => [.. _systems.Where(s => s.Box.IsChecked == true).Select(s => s.Name)];

    /// <summary>Stacks cards from the top; the last one fills the rest.</summary>
    public static DockPanel Stack(params FrameworkElement[] cards)
    {
        // Only the last card is left undocked, so LastChildFill gives it all the remaining height;
        // with a single card, that card fills the whole panel.
        var panel = new DockPanel { LastChildFill = true };
        for (int index = 0; index < cards.Length; index++)
        {
            if (index < cards.Length - 1) DockPanel.SetDock(cards[index], Dock.Top);
            panel.Children.Add(cards[index]);
        }
        return panel;
    }

    /// <summary>Lays out columns of equal width side by side, with a gap between them.</summary>
    public static Grid Columns(params FrameworkElement[] columns)
    {
        var grid = new Grid();
        for (int index = 0; index < columns.Length; index++)
        {
            // Gap columns are placed between star columns, so three cards produce the definitions
            // star, 12, star, 12, star.
            if (index > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Content sits at every second column: for three cards, at columns 0, 2 and 4,
            // skipping the gaps.
            Grid.SetColumn(columns[index], index * 2);
            grid.Children.Add(columns[index]);
        }
        return grid;
    }
}

/// <summary>
/// Change Properties: several properties can be listed and changed together, in one UNDO step,
/// whatever the scope.
/// </summary>
internal sealed class MepChangePropertyWindow : Window
{
    /// <summary>
    /// FillValues looks up these hints by the selected property string, so the keys must match the
    /// property names exactly; a property with no key gets an empty hint.
    /// </summary>
    private static readonly Dictionary<string, string> Hints = new()
    {
        ["System"] = "The whole connected network of the part moves to the system (a system does not stop half way along a joint).",
        ["Size"] = "The ducts, pipes and bends take the size; their runs are rebuilt with reducers where neighbours keep theirs.",
        ["Insulation"] = "Ducts, pipes, fittings and dampers; terminals and equipment have none.",
        ["Status"] = "New, existing, to be removed… (the project's statuses).",
        ["Installation code"] = "Where the part is mounted (the project's installation codes).",
        ["Classification code"] = "A code of the designer's classification (free text).",
        ["Size locked"] = "Straight ducts and pipes: Sizing leaves a locked part as it is.",
        ["Design flow [m³/h]"] = "Air terminals (not radiators).",
        ["Name"] = "Equipment, dampers and valves.",
        ["Tag"] = "A tag of the designer's own; empty clears it.",
        ["Notes"] = "Notes of the designer's own; empty clears them.",
        ["Heat output [W]"] = "Radiators: the output, and the flow from it and the systems' temperatures.",
    };

    private readonly MepProject _project;
    private readonly ListBox _properties = new() { MinHeight = 300 };
    private readonly ComboBox _value = new() { IsEditable = true, Width = 250, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// While this box is checked, the value box is disabled; Current still passes along the typed
    /// text together with the from-a-part flag.
    /// </summary>
    private readonly CheckBox _from = new() { Content = "Take it from a part (picked after OK)", Margin = new Thickness(0, 8, 0, 0) };
    private readonly ComboBox _group = new() { Width = 250, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _applies = MepTheme.Hint("");
    private readonly MepScopePanel _scope;
    private readonly ListBox _changes = new() { Height = 110, Width = 250, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// This list holds at most one entry per property (see AddListed), and its order matches the
    /// rows of _changes, so a row index is also an index into this list.
    /// </summary>
    private readonly List<MepPropertyValue> _listed = [];

    /// <summary>The chosen request (null while the dialog is open).</summary>
    public MepChangeRequest? Request { get; private set; }

    public MepChangePropertyWindow(MepProject project, IReadOnlyList<string> systems, MepChangeRequest suggested)
    {
        _project = project;
        Title = "Vector MEP – Change Properties";
        Width = 900;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);
        // The panel is built before the layout code below, because that code places its Scope and
        // Systems elements.
        _scope = new MepScopePanel(project, systems, suggested.Scope, suggested.Systems);

        // Each row's Tag holds the property string, which the Property getter reads back; the
        // tuple's Label is not used here.
        foreach ((string Label, string Property) in MepCommands.ChangeableProperties)
            _properties.Items.Add(new ListBoxItem { Content = new TextBlock { Text = Property, Margin = new Thickness(2) }, Tag = Property });
        // The handler is attached before SelectedIndex is set below, so the initial selection also
        // fills the value suggestions.
        _properties.SelectionChanged += (_, _) => FillValues();
        foreach ((string Label, MepPartGroup Group) in new (string, MepPartGroup)[]
        {
            ("All parts", MepPartGroup.All),
            ("Straight ducts and pipes", MepPartGroup.Runs),
            ("Fittings", MepPartGroup.Fittings),
            ("Products (terminals, equipment, dampers)", MepPartGroup.Products),
        })
            _group.Items.Add(new ComboBoxItem { Content = Label, Tag = Group });
        // This assumes the items were added in the same order as the MepPartGroup values; Accept
        // reads the group back from the item's Tag.
        _group.SelectedIndex = (int)suggested.Group;

        _from.Checked += (_, _) => _value.IsEnabled = false;
        _from.Unchecked += (_, _) => _value.IsEnabled = true;

        var root = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };

        var footer = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, primary: true);
        // The OK button does not close the dialog itself; Accept returns early and keeps the
        // dialog open when the shown value is missing.
        ok.Click += (_, _) => Accept();
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(MepTheme.Hint("One UNDO step in this drawing; the project's other drawings are saved changed."));
        // The footer is docked to the bottom before the columns are added, so the columns, added
        // last, fill the space above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var value = new StackPanel();
        value.Children.Add(MepTheme.Label("New value", 0));
        value.Children.Add(_value);
        value.Children.Add(_from);
        value.Children.Add(_applies);

        var listHost = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
        var add = MepTheme.Button("Add to list", 88);
        add.Click += (_, _) => AddListed();
        var remove = MepTheme.Button("Remove", 88);
        remove.Click += (_, _) =>
        {
            // Removal uses the selected row index directly in _listed, which is valid because
            // ShowListed rebuilds the rows in the same order.
            if (_changes.SelectedIndex >= 0) { _listed.RemoveAt(_changes.SelectedIndex); ShowListed(); }
        };
        listHost.Children.Add(add);
        listHost.Children.Add(remove);
        value.Children.Add(MepTheme.Label("Properties changed together", 12));
        value.Children.Add(listHost);
        value.Children.Add(_changes);
        value.Children.Add(MepTheme.Hint("Empty: only the property shown."));
        value.Children.Add(MepTheme.Label("Change", 12));
        value.Children.Add(_group);

        FrameworkElement propertyCard = MepTheme.Section("Property", _properties);
        FrameworkElement valueCard = MepTheme.Section("Value", value);
        DockPanel scopeCard = MepScopePanel.Stack(MepTheme.Section("Where", _scope.Scope), MepTheme.Section("Systems", _scope.Systems));
        root.Children.Add(MepScopePanel.Columns(propertyCard, valueCard, scopeCard));

        Content = root;
        // If the suggested property is not in the list, FindIndex returns -1 and the first
        // property is selected; the selection change runs FillValues, which resets the value text.
        _properties.SelectedIndex = Math.Max(0, Array.FindIndex(MepCommands.ChangeableProperties, p => p.Property == suggested.Property));
        // This runs after FillValues has been triggered, so a non-empty suggested value replaces
        // the default first item.
        if (suggested.Value.Length > 0) _value.Text = suggested.Value;
        if (suggested.Also is { Count: > 0 })
        {
            // The suggested changes are preloaded into the list, so OK applies them unless the
            // user removes them.
            _listed.AddRange(suggested.Changes);
            ShowListed();
        }
    }

    private void AddListed()
    {
        MepPropertyValue? change = Current();
        if (change is null) return;
        // Properties are matched with ordinal, case-sensitive string equality.
        int at = _listed.FindIndex(l => l.Property == change.Property);
        // Adding a property that is already listed replaces that entry in place, keeping its
        // position, instead of adding a duplicate.
        if (at >= 0) _listed[at] = change; else _listed.Add(change);
        ShowListed();
    }

    private void ShowListed()
    {
        _changes.Items.Clear();
        // Each row shows a value taken from a part, the typed value, or "(cleared)" when the value
        // is empty.
        foreach (MepPropertyValue change in _listed)
            _changes.Items.Add(new ListBoxItem { Content = change.Property + " = " + (change.FromObject ? "(from a part)" : change.Value.Length > 0 ? change.Value : "(cleared)") });
    }

    private MepPropertyValue? Current()
    {
        // The value is trimmed, so text made only of spaces counts as empty.
        string text = _value.Text.Trim();
        // An empty value is accepted only when taking the value from a part, or for Tag, Notes and
        // Classification code, where empty means clear; otherwise the hint line turns into an
        // error and null is returned.
        if (!(_from.IsChecked == true) && text.Length == 0 && Property is not ("Tag" or "Notes" or "Classification code"))
        { _applies.Text = Property + " needs a value."; _applies.Foreground = MepTheme.Error; return null; }
        return new MepPropertyValue(Property, text, _from.IsChecked == true);
    }

    /// <summary>The chosen property.</summary>
    private string Property => (_properties.SelectedItem as ListBoxItem)?.Tag as string ?? "Status";

    /// <summary>The possible values for the chosen property.</summary>
    private void FillValues()
    {
        _value.Items.Clear();
        // Properties with a fixed set of choices get suggestions, and Insulation, Status and
        // Installation code also offer "None"; other properties get no items, so the box stays
        // free text.
        IEnumerable<string> values = Property switch
        {
            "System" => _project.Systems.Select(s => s.Code),
            "Insulation" => new[] { "None" }.Concat(_project.Insulation.Select(s => s.Code)),
            "Status" => new[] { "None" }.Concat(_project.Statuses.Select(s => s.Code)),
            "Installation code" => new[] { "None" }.Concat(_project.InstallationCodes.Select(s => s.Code)),
            "Size locked" => new[] { "Yes", "No" },
            _ => [],
        };
        foreach (string value in values) _value.Items.Add(value);
        // The text defaults to the first suggestion, for example "Yes" for Size locked, or is
        // cleared when there are no suggestions.
        _value.Text = _value.Items.Count > 0 ? (string)_value.Items[0]! : "";
        _applies.Text = Hints.TryGetValue(Property, out string? hint) ? hint : "";
    }

    /// <summary>Apply: the listed changes, or the one shown.</summary>
    private void Accept()
    {
        // When changes are listed, only the list is applied and the value currently shown is
        // ignored; the shown value is used only when the list is empty.
        var changes = _listed.ToList();
        if (changes.Count == 0)
        {
            MepPropertyValue? change = Current();
            if (change is null) return;
            changes.Add(change);
        }
        // If no part group is selected, the request falls back to all parts.
        var group = (_group.SelectedItem as ComboBoxItem)?.Tag is MepPartGroup selected ? selected : MepPartGroup.All;
        // The first change fills the request's main property, value and from-part fields, and any
        // further changes are passed as the extra list.
        Request = new MepChangeRequest(changes[0].Property, changes[0].Value, changes[0].FromObject, _scope.ChosenScope, _scope.ChosenSystems, group, changes.Skip(1).ToList());
        // Request is set before DialogResult, so a caller that sees a true result can read the
        // request; when the window is shown with ShowDialog, setting DialogResult closes it.
        DialogResult = true;
    }
}
