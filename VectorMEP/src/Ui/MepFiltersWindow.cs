/*
 * Edits the project's selection-set filters in a modal window and reports how many parts of the
 * drawing each filter matches. The constructor clones every project set into _sets, so the list,
 * the Show editor panel and the rule editor all change only these copies; Save is the one step
 * that writes them back to the project. Fill rebuilds the list, and each change of selection
 * triggers Show, which builds the editor controls bound to the selected copy. Every edit in those
 * controls calls Count, which runs the supplied counting delegate and refreshes the status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VectorMEP.Ui;

internal sealed class MepFiltersWindow : Window
{
    /// <summary>
    /// Receives the edited sets only when Save runs, so leaving the window any other way leaves the
    /// project unchanged.
    /// </summary>
    private readonly MepProject _project;
    private readonly List<MepSelectionSet> _sets;
    /// <summary>
    /// Supplied by the caller and run once for each Count call, which happens on every edit made in
    /// the editor panel.
    /// </summary>
    private readonly Func<MepSelectionSet, int> _count;
    private readonly ListBox _list;
    private readonly ContentControl _body;
    private readonly TextBlock _found;

    /// <summary>
    /// Set to the selected filter's name by Select and to an empty string by OK or Save; it stays
    /// unset if neither button is used.
    /// </summary>
    public string Chosen { get; private set; }

    public MepFiltersWindow(MepProject project, Func<MepSelectionSet, int> count, bool choose)
    {
        _project = project;
        _count = count;
        // Cloning each set keeps in-place edits such as name typing and checkbox ticks off the
        // project's own objects until Save.
        _sets = project.SelectionSets.Select(s => s.Clone()).ToList();
        _list = new ListBox { Width = 200, Height = 380 };
        _body = new ContentControl();
        _found = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Title = "Vector MEP – Filters";
        Width = 1320;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);
        var listButtons = new UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
        Button(listButtons, "New", () => Add(new MepSelectionSet { Name = UniqueName("Filter") }));
        Button(listButtons, "Copy", () => { var s = Selected(); if (s != null) { var copy = s.Clone(); copy.Name = UniqueName(s.Name); Add(copy); } });
        Button(listButtons, "Delete", () => { var s = Selected(); if (s != null) { _sets.Remove(s); Fill(); } });
        var left = new DockPanel();
        DockPanel.SetDock(listButtons, Dock.Bottom);
        left.Children.Add(listButtons);
        left.Children.Add(_list);
        // Each DockPanel here must get its docked children before its last child, because the last
        // child fills what is left; _list and _body are added last for this reason.
        var box = MepTheme.Section("Filters", left);
        box.Margin = new Thickness(0, 0, 12, 0);
        _body.VerticalContentAlignment = VerticalAlignment.Stretch;
        _body.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _list.SelectionChanged += (_, _) => Show();
        var root = new DockPanel { Margin = new Thickness(16, 14, 16, 14) };
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // In choose mode a Select button is added, and OK is relabelled Save and loses its default
        // role, so Select becomes the main action.
        if (choose)
        {
            var select = MepTheme.Button("Select", 88, true);
            select.Click += (_, _) =>
            {
                var s = Selected();
                if (s == null)
                    return;
                // Saving first means the returned name refers to a set that is already in the
                // project.
                Save();
                Chosen = s.Name;
                DialogResult = true;
            };
            buttons.Children.Add(select);
        }
        var ok = MepTheme.Button(choose ? "Save" : "OK", 88, !choose);
        ok.Click += (_, _) =>
        {
            Save();
            Chosen = "";
            DialogResult = true;
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_found);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        DockPanel.SetDock(box, Dock.Left);
        root.Children.Add(box);
        root.Children.Add(_body);
        Content = root;
        // Fill selects the first set, and that raises SelectionChanged, which builds the first
        // editor panel through Show.
        Fill();
    }

    /// <summary>
    /// Comparison ignores case, and the suffix is always added to the original name: with "Filter"
    /// and "filter (2)" present, "Filter" gives "Filter (3)", and copying "Filter (2)" gives
    /// "Filter (2) (2)".
    /// </summary>
    private string UniqueName(string name)
    {
        var candidate = name;
        var n = 2;
        while (_sets.Any(s => s.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{name} ({n++})";
        return candidate;
    }

    private MepSelectionSet? Selected() => (_list.SelectedItem as ListBoxItem)?.Tag as MepSelectionSet;

    private void Add(MepSelectionSet set)
    {
        _sets.Add(set);
        Fill();
        _list.SelectedIndex = _list.Items.Count - 1;
    }

    /// <summary>
    /// Sets whose name is empty or only whitespace are dropped here rather than saved.
    /// </summary>
    private void Save()
    {
        _project.SelectionSets.Clear();
        _project.SelectionSets.AddRange(_sets.Where(s => s.Name.Trim().Length > 0));
    }

    /// <summary>
    /// Clearing the items raises SelectionChanged with nothing selected, so Show returns early; the
    /// selection is then restored by object reference, or falls back to the first item, and that
    /// raises Show again.
    /// </summary>
    private void Fill()
    {
        var current = Selected();
        _list.Items.Clear();
        foreach (var set in _sets)
            _list.Items.Add(new ListBoxItem { Content = set.Name, Tag = set, Padding = new Thickness(4, 3, 4, 3) });
        if (current != null)
            foreach (ListBoxItem item in _list.Items)
                if (ReferenceEquals(item.Tag, current))
                    _list.SelectedItem = item;
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0)
            _list.SelectedIndex = 0;
        // With no sets left, no selection change happens, so the old editor panel and count text
        // are replaced here by hand.
        if (_list.Items.Count == 0)
        {
            var empty = MepTheme.Section("Filter", new Grid
            {
                MinHeight = 340,
                Children = { new TextBlock { Text = "No filters yet: New makes one.", Foreground = MepTheme.Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }
            });
            empty.Margin = new Thickness(0);
            _body.Content = empty;
            _found.Text = "";
        }
    }

    /// <summary>
    /// Gives the rule editor its list of suggested values for each field name; any field not named
    /// here gets an empty list.
    /// </summary>
    private IReadOnlyList<string> Values(string field) => field switch
    {
        "System" => _project.Systems.Select(s => s.Code).ToList(),
        "Status" => _project.Statuses.Select(s => s.Code).ToList(),
        "Installation code" => _project.InstallationCodes.Select(s => s.Code).ToList(),
        "Series" => _project.DuctSeries.Select(s => s.Code).ToList(),
        "Insulation" => _project.Insulation.Select(s => s.Code).ToList(),
        "Labels" => _project.Labels.ToList(),
        "Size locked" => new List<string> { "Yes", "No" },
        _ => new List<string>()
    };

    private void Show()
    {
        var set = Selected();
        if (set == null)
            return;
        // Typing renames the set and its list item directly instead of calling Fill, so the text
        // box keeps focus and is not rebuilt.
        var name = new TextBox { Text = set.Name, Width = 260 };
        name.TextChanged += (_, _) =>
        {
            set.Name = name.Text;
            if (_list.SelectedItem is ListBoxItem item)
                item.Content = name.Text;
        };
        var kinds = new WrapPanel { Width = 300 };
        // Opening is not offered as a kind. IsChecked is set in the initialiser before the
        // handlers are attached, so building the panel does not raise Checked or call Count.
        foreach (var group in Enum.GetValues<MepTextGroup>().Where(g => g != MepTextGroup.Opening))
        {
            var item = new CheckBox { Content = group.ToString(), IsChecked = set.Kinds.Contains(group), Width = 140, Margin = new Thickness(0, 0, 0, 4) };
            // Copied into a local so each handler keeps its own group.
            var value = group;
            item.Checked += (_, _) =>
            {
                if (!set.Kinds.Contains(value))
                    set.Kinds.Add(value);
                Count();
            };
            item.Unchecked += (_, _) =>
            {
                set.Kinds.Remove(value);
                Count();
            };
            kinds.Children.Add(item);
        }
        var partGroup = new ComboBox
        {
            Width = 260,
            ItemsSource = new[] { "All parts", "Straight ducts and pipes", "Fittings", "Products" },
            SelectedIndex = (int)set.Group,
            Margin = new Thickness(0, 6, 0, 0)
        };
        partGroup.SelectionChanged += (_, _) =>
        {
            // Math.Max maps an index of -1, meaning no selection, to the first group, All parts.
            set.Group = (MepPartGroup)Math.Max(partGroup.SelectedIndex, 0);
            Count();
        };
        var systems = new WrapPanel { Width = 300 };
        foreach (var system in _project.Systems)
        {
            var item = new CheckBox
            {
                Content = system.Code,
                ToolTip = system.Name,
                IsChecked = set.Systems.Contains(system.Code, StringComparer.OrdinalIgnoreCase),
                Width = 70,
                Margin = new Thickness(0, 0, 0, 4)
            };
            var code = system.Code;
            item.Checked += (_, _) =>
            {
                if (!set.Systems.Contains(code))
                    set.Systems.Add(code);
                Count();
            };
            item.Unchecked += (_, _) =>
            {
                // Removes every case-insensitive match of the code, so a code stored with
                // different casing is cleared too.
                set.Systems.RemoveAll(s => s.Equals(code, StringComparison.OrdinalIgnoreCase));
                Count();
            };
            systems.Children.Add(item);
        }
        var head = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        head.Children.Add(MepTheme.Label("Name"));
        head.Children.Add(name);
        head.Children.Add(MepTheme.Label("Kinds of part (none ticked: all)", 10));
        head.Children.Add(kinds);
        head.Children.Add(partGroup);
        head.Children.Add(MepTheme.Label("Systems (none ticked: all)", 10));
        head.Children.Add(systems);
        // The editor works on set.Rules directly; only the Any flag is copied back, when the
        // editor raises Changed.
        var rules = new MepRuleEditor(set.Rules, set.Any, MepFilterRules.PartFields(), Values);
        rules.Changed += () =>
        {
            set.Any = rules.Any;
            Count();
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = MepTheme.Section("Takes", head);
        left.Margin = new Thickness(0, 0, 12, 0);
        var right = MepTheme.Section("Rules", rules);
        right.Margin = new Thickness(0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        _body.Content = grid;
        // Shows the count for the newly selected set as soon as its panel is built.
        Count();
    }

    private void Count()
    {
        var set = Selected();
        if (set != null)
            _found.Text = $"{set.Name}: {_count(set)} part(s) of this drawing.";
    }

/// <summary>
/// The first button in a panel gets no left margin and later buttons get 6, which spaces the New,
/// Copy and Delete buttons evenly.
/// </summary>
private static void Button(Panel panel, string text, Action action)
{
    var button = MepTheme.Button(text);
    button.Margin = new Thickness(panel.Children.Count == 0 ? 0 : 6, 0, 0, 0);
    button.Click += (_, _) => action();
    panel.Children.Add(button);
}
}
