/*
 * Holds a set of schedule templates and shows the current one as a table whose rows come from a
 * caller-supplied callback. The constructor takes each project template through Clone, picks the
 * current one and builds the header bar, tabs and buttons. Every edit in the tabs changes the
 * current template and calls Refresh, which fetches rows (cached per key), builds the schedule and
 * rebuilds the ListView's columns and row styles. Place moves that one ListView between the first
 * tab and the section below the tabs. The project's template list and chosen name change only in
 * Keep, which runs on Close or on any other closing.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace VectorMEP.Ui;

// A schedule defined by a template: its fields, filter, sorting and grouping, formatting
// and appearance, shown in a ListView's GridView and exported to CSV or Excel.
internal sealed class MepScheduleWindow : Window
{
    /// <summary>
    /// Read for its lookup lists and name; Keep writes the edited template list and the current
    /// template's name back into it.
    /// </summary>
    private readonly MepProject _project;
    /// <summary>
    /// The working list every tab edits; Keep assigns this list itself to the project, not a copy
    /// of it.
    /// </summary>
    private readonly List<MepBomTemplate> _templates;
    /// <summary>
    /// Called only from Refresh, and only when the cache has no rows for the current key.
    /// </summary>
    private readonly Func<MepBomTemplate, MepScope, bool, List<MepBomRow>> _rows;
    /// <summary>
    /// Drawing path; gives the fallback project name, the file name filled into titles and the
    /// default export name.
    /// </summary>
    private readonly string _drawing;

    private readonly ComboBox _templateList = new() { Width = 220 };
    private readonly TextBox _name = new() { Width = 180, VerticalAlignment = VerticalAlignment.Center };
    private readonly RadioButton _selection = new() { Content = "Selected parts", Margin = new(0, 0, 12, 0) };
    private readonly RadioButton _drawingScope = new() { Content = "This drawing", Margin = new(0, 0, 12, 0), IsChecked = true };
    private readonly RadioButton _projectScope = new() { Content = "Project drawings", Margin = new(0, 0, 18, 0) };
    private readonly CheckBox _bySystem = new() { Content = "By system", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly TabControl _tabs = new() { Height = 300 };
    private readonly ListView _table = new() { Height = 300 };
    private readonly TextBlock _status = MepTheme.Hint("");
    /// <summary>
    /// Keyed by scope, by-system, the template's extra fields and Itemize; it is never cleared, so
    /// each key's rows are fetched once for the window's life.
    /// </summary>
    private readonly Dictionary<string, List<MepBomRow>> _cache = new();
    private readonly Border _tabHost = new() { Margin = new(6) };
    private readonly Border _belowHost = new();
    private FrameworkElement _below;      // the schedule – shown beneath the tabs when they hold settings, inline with them when the tab is the schedule
    /// <summary>
    /// Current template; every assignment takes it from _templates, so it is always one of them.
    /// </summary>
    private MepBomTemplate _t;
    /// <summary>
    /// Null until the first Refresh; Export does nothing while it is null.
    /// </summary>
    private MepSchedule _schedule;
    /// <summary>
    /// Set while FillTemplates repopulates the combo box, so the SelectionChanged events it raises
    /// neither switch templates nor refresh.
    /// </summary>
    private bool _filling;

    // `rows` gathers the parts for a template, a scope and whether they are split by system;
    // what it returns is kept per scope and fields, so the schedule is rebuilt from it.
    public MepScheduleWindow(MepProject project, Func<MepBomTemplate, MepScope, bool, List<MepBomRow>> rows,
                             bool hasSelection, string drawing)
    {
        _project = project;
        _rows = rows;
        _drawing = drawing;
        // Edits go to the results of Clone; the project's own list is replaced only in Keep.
        _templates = project.BomTemplates.Select(t => t.Clone()).ToList();
        // Matches the project's saved name ignoring case and falls back to the first template;
        // First throws if the project has no templates.
        _t = _templates.FirstOrDefault(t => t.Name.Equals(project.BomTemplateName, StringComparison.OrdinalIgnoreCase))
             ?? _templates.First();

        Title = "Vector MEP – Bill of Materials";
        Width = 1260;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanResize;
        MepTheme.Apply(this);

        // The three scope buttons get a group name made from this window's hash code, so they form
        // one group of their own.
        var scopeGroup = "scope" + GetHashCode();
        _selection.GroupName = _drawingScope.GroupName = _projectScope.GroupName = scopeGroup;
        _selection.IsEnabled = hasSelection;
        // With a selection the scope starts on Selected parts; without one that choice is disabled
        // and This drawing stays checked.
        if (hasSelection) _selection.IsChecked = true;
        // Only Checked is handled: checking one radio unchecks the others, so each scope change
        // refreshes once.
        foreach (var r in new[] { _selection, _drawingScope, _projectScope })
            r.Checked += (_, _) => Refresh();
        _bySystem.Checked += (_, _) => Refresh();
        _bySystem.Unchecked += (_, _) => Refresh();
        // Ignored while FillTemplates is running; a user choice makes the tagged template current
        // and rebuilds all tabs for it.
        _templateList.SelectionChanged += (_, _) =>
        {
            if (_filling) return;
            if (_templateList.SelectedItem is ComboBoxItem { Tag: MepBomTemplate t })
            {
                _t = t;
                ShowTemplate();
            }
        };
        // A rename is applied on losing focus. Blank text, or a name another template already has
        // (ignoring case), is dropped without a message and the box keeps the typed text.
        _name.LostFocus += (_, _) =>
        {
            var n = _name.Text.Trim();
            if (n.Length > 0 && !_templates.Any(x => x != _t && x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
            {
                _t.Name = n;
                FillTemplates();
            }
        };

        // Template bar, scope row, the tabbed settings and their preview below.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
        bar.Children.Add(Label("Template"));
        bar.Children.Add(_templateList);
        bar.Children.Add(Button("New", () =>
        {
            // A new template with the columns a person reads first.
            AddTemplate(new() { Name = Unique("Schedule"),
                                Columns = new() { "Item", "Size", "Quantity", "Unit" } });
        }, 70));
        // Copies the current template under a free name: copying "Pipes" while "Pipes" exists
        // gives "Pipes (2)".
        bar.Children.Add(Button("Copy", () => { var c = _t.Clone(); c.Name = Unique(_t.Name); AddTemplate(c); }, 70));
        bar.Children.Add(Button("Delete", () =>
        {
            // The last template can't be deleted, because the constructor and Keep need a current
            // one.
            if (_templates.Count <= 1) return;
            _templates.Remove(_t);
            // After a delete the first remaining template becomes current.
            _t = _templates[0];
            FillTemplates();
            ShowTemplate();
        }, 70));
        bar.Children.Add(Label("   Name"));
        bar.Children.Add(_name);
        var scope = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        scope.Children.Add(_selection);
        scope.Children.Add(_drawingScope);
        scope.Children.Add(_projectScope);
        scope.Children.Add(_bySystem);

        // The scope sits at the right of the bar.
        var head = new DockPanel { Margin = bar.Margin };
        // The header row takes the bar's margin and the bar's own is cleared, so the gap below the
        // header isn't applied twice.
        bar.Margin = new(0);
        // Docked right and added first; the bar, added last, fills what is left of the DockPanel.
        DockPanel.SetDock(scope, Dock.Right);
        head.Children.Add(scope);
        head.Children.Add(bar);

        var host = new StackPanel { Margin = new(16, 14, 16, 14) };
        host.Children.Add(head);
        host.Children.Add(_tabs);
        // The section wraps _belowHost; Place collapses it while the schedule sits in the first
        // tab.
        _below = MepTheme.Section("Schedule", _belowHost);
        host.Children.Add(_below);

        var bottom = new DockPanel { Margin = new(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var csv = MepTheme.Button("CSV…", 80, hero: false, ghost: false);
        csv.Click += (_, _) => Export(excel: false);
        var xlsx = MepTheme.Button("Excel…", 80, hero: false, ghost: false);
        xlsx.Click += (_, _) => Export(excel: true);
        var close = MepTheme.Button("Close", 88, hero: true, ghost: false);
        // Keep runs before DialogResult is set; setting it closes the window, and the Closing
        // handler then sees true and doesn't call Keep a second time.
        close.Click += (_, _) => { Keep(); DialogResult = true; };
        buttons.Children.Add(csv);
        buttons.Children.Add(xlsx);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_status);
        host.Children.Add(bottom);

        _tabs.SelectionChanged += (_, e) =>
        {
            // Only a tab being switched moves the schedule, not a selection bubbling up from a list inside a tab.
            if (e.OriginalSource == _tabs) Place();
        };
        Content = host;

        // Closing any other way keeps whatever was edited.
        Closing += (_, _) => { if (DialogResult != true) Keep(); };

        // Order matters: FillTemplates selects the current template in the combo, then
        // ShowTemplate builds the tabs and runs the first Refresh.
        FillTemplates();
        ShowTemplate();
    }

    // A copy with a free name: "Schedule (2)", "Schedule (3)", … while that one is taken.
    private string Unique(string name)
    {
        // Tries the name itself, then adds " (2)", " (3)", … to the base; copying "Schedule (2)"
        // while that name is taken gives "Schedule (2) (2)".
        var n = name; var i = 2;
        while (_templates.Any(t => t.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) n = $"{name} ({i++})";
        return n;
    }

    /// <summary>
    /// Appends the template, makes it current and rebuilds both the combo box and the tabs.
    /// </summary>
    private void AddTemplate(MepBomTemplate t)
    {
        _templates.Add(t);
        _t = t;
        FillTemplates();
        ShowTemplate();
    }

    /// <summary>
    /// Writes the working list and the current template's name into the project; nothing is written
    /// back before this.
    /// </summary>
    private void Keep()
    {
        _project.BomTemplates = _templates;
        _project.BomTemplateName = _t.Name;
    }

    /// <summary>
    /// Selection wins if checked, then Project; otherwise the scope is Drawing.
    /// </summary>
    private MepScope Scope =>
        _selection.IsChecked == true ? MepScope.Selection
        : _projectScope.IsChecked == true ? MepScope.Project
        : MepScope.Drawing;

    /// <summary>
    /// Rebuilds the combo box items from _templates and selects _t's position, with _filling raised
    /// so the selection handler stays quiet.
    /// </summary>
    private void FillTemplates()
    {
        _filling = true;
        _templateList.Items.Clear();
        foreach (var t in _templates)
            _templateList.Items.Add(new ComboBoxItem { Content = t.Name, Tag = t });
        _templateList.SelectedIndex = _templates.IndexOf(_t);
        _filling = false;
    }

    private void ShowTemplate()
    {
        _name.Text = _t.Name;
        // _tabHost is reused as the new Schedule tab's content; a WPF element can have only one
        // parent, so it is detached from the old tab items first.
        foreach (TabItem old in _tabs.Items) old.Content = null;
        _tabs.Items.Clear();
        _tabs.Items.Add(new TabItem { Header = "Schedule", Content = _tabHost });
        _tabs.Items.Add(new TabItem { Header = "Fields", Content = FieldsTab() });
        _tabs.Items.Add(new TabItem { Header = "Filter", Content = FilterTab() });
        _tabs.Items.Add(new TabItem { Header = "Sorting / Grouping", Content = SortTab() });
        _tabs.Items.Add(new TabItem { Header = "Formatting", Content = FormatTab() });
        _tabs.Items.Add(new TabItem { Header = "Appearance", Content = LookTab() });
        // Opening on the Schedule tab puts the table inline; Place is called here as well, then
        // Refresh fills the new view.
        _tabs.SelectedIndex = 0;
        Place();
        Refresh();
    }

    // The schedule fills the first tab; with any other tab open it shows beneath the tabs.
    private void Place()
    {
        // The table is detached from both hosts before it is attached to one, since it can't sit
        // in two places. Inline it gets 560 high in tabs 610 high; below the tabs both are 300.
        var inline = _tabs.SelectedIndex == 0;
        _tabHost.Child = null;
        _belowHost.Child = null;
        _table.Height = inline ? 560 : 300;
        _tabs.Height = inline ? 610 : 300;
        if (inline) _tabHost.Child = _table;
        else _belowHost.Child = _table;
        if (_below != null) _below.Visibility = inline ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Puts a small muted caption above the given content.
    /// </summary>
    private static FrameworkElement Labelled(string title, UIElement content)
    {
        var panel = new StackPanel { Margin = new(0, 0, 14, 0) };
        panel.Children.Add(new TextBlock { Text = title, Foreground = MepTheme.Muted, FontSize = 11.5, Margin = new(0, 0, 0, 3) });
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>
    /// Builds the field picker. Available shows AllColumns minus those in the template; Shown lists
    /// the template's columns in their order. The category boxes on the right edit the template's
    /// category list.
    /// </summary>
    private UIElement FieldsTab()
    {
        var available = new ListBox { Width = 220, Height = 220 };
        var shown = new ListBox { Width = 220, Height = 220 };

        void Fill()
        {
            available.Items.Clear();
            shown.Items.Clear();
            foreach (var f in MepBomTemplate.AllColumns.Where(c => !_t.Columns.Contains(c)))
                available.Items.Add(f);
            foreach (var f in _t.Columns)
                shown.Items.Add(f);
        }
        Fill();

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 14, 0) };
        void AddButton(string text, Action action)
        {
            var b = MepTheme.Button(text, 100, hero: false, ghost: false);
            b.Margin = new(0, 0, 0, 6);
            // After each action both lists are refilled, which also clears their selection, and
            // the schedule is rebuilt.
            b.Click += (_, _) => { action(); Fill(); Refresh(); };
            middle.Children.Add(b);
        }
        AddButton("Add →", () =>
        {
            // The chosen field is appended after the last shown column.
            if (available.SelectedItem is string f) _t.Columns.Add(f);
        });
        AddButton("← Remove", () =>
        {
            // At least one column always stays in the template.
            if (shown.SelectedItem is string f && _t.Columns.Count > 1) _t.Columns.Remove(f);
        });
        AddButton("Move up", () =>
        {
            var i = shown.SelectedIndex;
            // Shown mirrors _t.Columns index for index, so selecting index 2 swaps columns 1 and
            // 2.
            if (i > 0) (_t.Columns[i - 1], _t.Columns[i]) = (_t.Columns[i], _t.Columns[i - 1]);
        });
        AddButton("Move down", () =>
        {
            var i = shown.SelectedIndex;
            // Does nothing with no selection (-1) or on the last column.
            if (i >= 0 && i + 1 < _t.Columns.Count) (_t.Columns[i + 1], _t.Columns[i]) = (_t.Columns[i], _t.Columns[i + 1]);
        });
        // A double-click adds the field just like the Add button.
        available.MouseDoubleClick += (_, _) =>
        {
            if (available.SelectedItem is string f)
            {
                _t.Columns.Add(f);
                Fill();
                Refresh();
            }
        };

        // No categories listed means all of them.
        var categories = new StackPanel();
        // The initial IsChecked is set before the handlers are attached, so building the boxes
        // changes nothing.
        foreach (var cat in MepBomTemplate.AllCategories)
        {
            var box = new CheckBox
            {
                Content = cat,
                IsChecked = _t.Categories.Count == 0 || _t.Categories.Contains(cat),
                Margin = new(0, 0, 0, 4),
            };
            // Ticking adds the category to a partial list; once the list holds every category it
            // is cleared back to empty. With four categories and three ticked, ticking the fourth
            // gives a count of four, so the list is emptied.
            box.Checked += (_, _) =>
            {
                if (_t.Categories.Count > 0 && !_t.Categories.Contains(cat)) _t.Categories.Add(cat);
                if (_t.Categories.Count == MepBomTemplate.AllCategories.Length) _t.Categories.Clear();
                Refresh();
            };
            box.Unchecked += (_, _) =>
            {
                // Unticking from the empty (all) state first spells out every category, so
                // removing one leaves all the others.
                if (_t.Categories.Count == 0) _t.Categories.AddRange(MepBomTemplate.AllCategories);
                // The last ticked category stays ticked, since an empty list would stand for all.
                if (_t.Categories.Count == 1 && _t.Categories.Contains(cat)) { box.IsChecked = true; return; }
                _t.Categories.Remove(cat);
                Refresh();
            };
            categories.Children.Add(box);
        }

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10) };
        panel.Children.Add(Labelled("Available fields", available));
        panel.Children.Add(middle);
        panel.Children.Add(Labelled("Fields in the schedule, in order", shown));
        panel.Children.Add(Labelled("Categories", categories));
        return panel;
    }

    private UIElement FilterTab()
    {
        // The editor gets the template's rule list and match mode; the lambda offers known values
        // per field from the project's lists, and an empty array for fields it doesn't know.
        var editor = new MepRuleEditor(_t.Rules, _t.RulesAny, MepBomTemplate.AllColumns, field => field switch
        {
            "Category" => MepBomTemplate.AllCategories,
            "System" => _project.Systems.Select(s => s.Code).ToList(),
            "Status" => _project.Statuses.Select(s => s.Code).ToList(),
            "Series" => _project.DuctSeries.Select(s => s.Code).ToList(),
            "Insulation" => _project.Insulation.Select(s => s.Code).ToList(),
            "Unit" => new[] { "m", "pc" },
            _ => Array.Empty<string>(),
        });
        // Only the match mode is copied back here; the rule list is the same one handed to the
        // editor.
        editor.Changed += () =>
        {
            _t.RulesAny = editor.Any;
            Refresh();
        };
        return new ScrollViewer
        {
            Content = new Border { Child = editor, Margin = new(10) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    private UIElement SortTab()
    {
        while (_t.Sort.Count < 3) _t.Sort.Add(new MepBomSort());
        var panel = new StackPanel { Margin = new(10) };
        var captions = new[] { "Sort by", "Then by", "Then by" };
        // "(none)" heads the choices and stands for an empty Column.
        var choices = new[] { "(none)" }.Concat(MepBomTemplate.AllColumns).ToList();
        for (var h = 0; h < 3; h++)
        {
            var level = _t.Sort[h];
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
            // A stored empty column shows as "(none)".
            var column = new ComboBox
            {
                Width = 200,
                ItemsSource = choices,
                SelectedItem = level.Column.Length > 0 ? level.Column : "(none)",
            };
            // Each level's pair gets its own group name from the level number and the window's
            // hash code, so the three pairs don't uncheck each other.
            var ascending = new RadioButton
            {
                Content = "Ascending",
                GroupName = "o" + h + GetHashCode(),
                IsChecked = !level.Descending,
                Margin = new(12, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var descending = new RadioButton
            {
                Content = "Descending",
                GroupName = "o" + h + GetHashCode(),
                IsChecked = level.Descending,
                VerticalAlignment = VerticalAlignment.Center,
            };
            column.SelectionChanged += (_, _) =>
            {
                // "(none)" or no selection stores an empty column.
                level.Column = column.SelectedItem is string c && c != "(none)" ? c : "";
                Refresh();
            };
            // Only Checked is handled; the radio pair makes the two cases exclusive.
            ascending.Checked += (_, _) => { level.Descending = false; Refresh(); };
            descending.Checked += (_, _) => { level.Descending = true; Refresh(); };
            row.Children.Add(new TextBlock { Text = captions[h], Width = 70, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(column);
            row.Children.Add(ascending);
            row.Children.Add(descending);
            // Only the first level gets header and subtotal boxes, matching the hint below.
            if (h == 0)
            {
                var header = new CheckBox
                {
                    Content = "Header row",
                    IsChecked = level.Header,
                    Margin = new(20, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var footer = new CheckBox
                {
                    Content = "Subtotal row",
                    IsChecked = level.Footer,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                header.Checked += (_, _) => { level.Header = true; Refresh(); };
                header.Unchecked += (_, _) => { level.Header = false; Refresh(); };
                footer.Checked += (_, _) => { level.Footer = true; Refresh(); };
                footer.Unchecked += (_, _) => { level.Footer = false; Refresh(); };
                row.Children.Add(header);
                row.Children.Add(footer);
            }
            panel.Children.Add(row);
        }

        // Each box writes its flag straight into the template and rebuilds the schedule.
        var grand = new CheckBox { Content = "Grand total", IsChecked = _t.GrandTotals, Margin = new(0, 6, 0, 6) };
        grand.Checked += (_, _) => { _t.GrandTotals = true; Refresh(); };
        grand.Unchecked += (_, _) => { _t.GrandTotals = false; Refresh(); };
        // Itemize is part of the cache key in Refresh, so changing it fetches rows anew.
        var itemize = new CheckBox { Content = "A line for every part (not like parts added up)", IsChecked = _t.Itemize };
        itemize.Checked += (_, _) => { _t.Itemize = true; Refresh(); };
        itemize.Unchecked += (_, _) => { _t.Itemize = false; Refresh(); };
        panel.Children.Add(grand);
        panel.Children.Add(itemize);
        panel.Children.Add(MepTheme.Hint("The first level groups the lines: a header row with its value before each group, a subtotal of the quantities after it."));
        return panel;
    }

    /// <summary>
    /// Lists the template's fields with an editor for the chosen field's heading, alignment and
    /// hidden flag. The list is refilled whenever it becomes visible, because the Fields tab may
    /// have changed the columns since this tab was built.
    /// </summary>
    private UIElement FormatTab()
    {
        var columns = new ListBox { Width = 220, Height = 220 };
        foreach (var c in _t.Columns) columns.Items.Add(c);
        columns.IsVisibleChanged += (_, _) =>
        {
            if (!columns.IsVisible) return;
            columns.Items.Clear();
            foreach (var c in _t.Columns) columns.Items.Add(c);
        };
        var heading = new TextBox { Width = 240 };
        var align = new ComboBox { Width = 140, ItemsSource = new[] { "Left", "Centre", "Right" } };
        var hidden = new CheckBox { Content = "Hidden (used to filter or sort only)", Margin = new(0, 8, 0, 0) };
        var details = new StackPanel { IsEnabled = false };
        // True while the editors are loaded from the template, so their change handlers return
        // without writing those values back.
        var showing = false;
        details.Children.Add(Labelled("Heading", heading));
        details.Children.Add(Labelled("Alignment", align));
        details.Children.Add(hidden);

        columns.SelectionChanged += (_, _) =>
        {
            // With no field selected the editors are disabled.
            if (columns.SelectedItem is not string c)
            {
                details.IsEnabled = false;
                return;
            }
            showing = true;
            details.IsEnabled = true;
            heading.Text = _t.HeadingOf(c);
            align.SelectedIndex = _t.AlignOf(c);
            hidden.IsChecked = _t.Hidden.Contains(c);
            showing = false;
        };
        heading.TextChanged += (_, _) =>
        {
            if (showing || columns.SelectedItem is not string c) return;
            // A blank heading or one equal to the field name removes the custom entry; any other
            // text is stored as the heading.
            if (heading.Text.Trim().Length == 0 || heading.Text == c) _t.Headings.Remove(c);
            else _t.Headings[c] = heading.Text;
            Refresh();
        };
        align.SelectionChanged += (_, _) =>
        {
            if (showing || columns.SelectedItem is not string c) return;
            // Max turns -1 (nothing chosen) into 0, which is Left.
            _t.Align[c] = Math.Max(align.SelectedIndex, 0);
            Refresh();
        };
        hidden.Checked += (_, _) =>
        {
            // The Contains check keeps a field from being listed as hidden twice.
            if (showing || columns.SelectedItem is not string c || _t.Hidden.Contains(c)) return;
            _t.Hidden.Add(c);
            Refresh();
        };
        hidden.Unchecked += (_, _) =>
        {
            if (showing || columns.SelectedItem is not string c) return;
            _t.Hidden.Remove(c);
            Refresh();
        };

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10) };
        panel.Children.Add(Labelled("Fields", columns));
        panel.Children.Add(details);
        return panel;
    }

    /// <summary>
    /// Edits the title, display flags and header lines; each change is written to the template and
    /// refreshes.
    /// </summary>
    private UIElement LookTab()
    {
        var title = new TextBox { Text = _t.Title, Width = 380 };
        title.TextChanged += (_, _) => { _t.Title = title.Text; Refresh(); };
        var header = new TextBox
        {
            Text = string.Join("\n", _t.Header),
            Width = 380,
            Height = 90,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        header.TextChanged += (_, _) =>
        {
            // Carriage returns are dropped and empty lines removed: "A\r\n\r\nB" becomes
            // ["A","B"]. The box itself still shows the blank line.
            _t.Header = header.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
            Refresh();
        };

        // Makes a checkbox that passes its state to the setter and rebuilds the schedule on either
        // change.
        CheckBox Check(string text, bool value, Action<bool> set)
        {
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new(0, 6, 0, 0) };
            box.Checked += (_, _) => { set(true); Refresh(); };
            box.Unchecked += (_, _) => { set(false); Refresh(); };
            return box;
        }

        var left = new StackPanel { Margin = new(0, 0, 20, 0) };
        left.Children.Add(Labelled("Title ({project}, {drawing}, {date} are filled in)", title));
        left.Children.Add(Check("Show the title", _t.ShowTitle, v => _t.ShowTitle = v));
        left.Children.Add(Check("Show the headings", _t.ShowHeadings, v => _t.ShowHeadings = v));
        left.Children.Add(Check("Stripe the rows", _t.Stripes, v => _t.Stripes = v));
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10) };
        panel.Children.Add(left);
        panel.Children.Add(Labelled("Header lines over the table (one a line)", header));
        return panel;
    }

    /// <summary>
    /// Only scope, by-system, the extra fields and Itemize form the key, so edits to filter,
    /// sorting, formatting or appearance reuse the cached rows and only Build runs again.
    /// </summary>
    private void Refresh()
    {
        if (_filling || _tabs == null) return;
        var key = $"{Scope}|{_bySystem.IsChecked == true}|{string.Join(",", MepSchedules.ExtraFields(_t))}|{_t.Itemize}";
        if (!_cache.TryGetValue(key, out var rows))
            _cache[key] = rows = _rows(_t, Scope, _bySystem.IsChecked == true);
        // The schedule is built from the cached rows on every call, so it reflects every template
        // setting.
        _schedule = MepSchedules.Build(_project, rows, _t, _bySystem.IsChecked == true);

        // A new GridView is made per refresh, one column per schedule column; column k's cells
        // bind to the row's Cells[k].
        var view = new GridView();
        for (var k = 0; k < _schedule.Columns.Count; k++)
        {
            var cell = new FrameworkElementFactory(typeof(TextBlock));
            cell.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{k}]"));
            // Alignment 1 centres, 2 right-aligns and any other value aligns left; the header uses
            // the same mapping.
            cell.SetValue(TextBlock.TextAlignmentProperty, _schedule.Aligns[k] switch
            {
                1 => TextAlignment.Center,
                2 => TextAlignment.Right,
                _ => TextAlignment.Left,
            });
            cell.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            var headerAlign = _schedule.Aligns[k] switch
            {
                1 => HorizontalAlignment.Center,
                2 => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Left,
            };
            // Based on the header style found in resources, so the theme's look stays while
            // alignment and padding are added.
            var headerStyle = new Style(typeof(GridViewColumnHeader), TryFindResource(typeof(GridViewColumnHeader)) as Style);
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, headerAlign));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            // The Item column is 300 wide and the others 110; with headings off every header is
            // blank.
            view.Columns.Add(new GridViewColumn
            {
                Header = _t.ShowHeadings ? _schedule.Headings[k] : "",
                CellTemplate = new DataTemplate { VisualTree = cell },
                Width = _schedule.Columns[k] == "Item" ? 300 : 110,
                HeaderContainerStyle = headerStyle,
            });
        }
        _table.View = view;

        // Rows are styled by their Kind: Header in semibold, Footer in italic, Total in bold.
        var itemStyle = new Style(typeof(ListViewItem));
        itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        var headerRow = new DataTrigger { Binding = new Binding("Kind"), Value = "Header" };
        headerRow.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        var footerRow = new DataTrigger { Binding = new Binding("Kind"), Value = "Footer" };
        footerRow.Setters.Add(new Setter(Control.FontStyleProperty, FontStyles.Italic));
        var totalRow = new DataTrigger { Binding = new Binding("Kind"), Value = "Total" };
        totalRow.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        itemStyle.Triggers.Add(headerRow);
        itemStyle.Triggers.Add(footerRow);
        itemStyle.Triggers.Add(totalRow);
        if (_t.Stripes)
        {
            // With AlternationCount 2 every second row (index 1) gets a translucent tint; 0 turns
            // alternation off.
            _table.AlternationCount = 2;
            var stripe = new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1 };
            stripe.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(34, 128, 160, 192))));
            itemStyle.Triggers.Add(stripe);
        }
        else _table.AlternationCount = 0;
        _table.ItemContainerStyle = itemStyle;
        // Rows are bound last, after the view and the item style are in place.
        _table.ItemsSource = _schedule.Rows;

        // Without a project name the drawing's file name without its extension is used.
        var projectName = _project.Name.Length > 0 ? _project.Name : Path.GetFileNameWithoutExtension(_drawing);
        // The filled title and a dash come first when shown, then the built line count against the
        // fetched row count and the scope, e.g. "12 line(s) of 40 (this drawing)."
        _status.Text =
            $"{(_t.ShowTitle && _t.Title.Length > 0 ? MepBomTemplate.Fill(_t.Title, projectName, Path.GetFileName(_drawing)) + " – " : "")}{_schedule.Lines} line(s) of {rows.Count}"
            + (Scope == MepScope.Selection ? " (the parts selected)"
               : Scope == MepScope.Project ? " (the project's drawings)"
               : " (this drawing)")
            + ".";
    }

    /// <summary>
    /// Writes the last built schedule as CSV or xlsx to a file the user picks, reporting the
    /// outcome in the status line.
    /// </summary>
    private void Export(bool excel)
    {
        if (_schedule == null) return;
        var dialog = new SaveFileDialog
        {
            Filter = excel ? "Excel workbooks (*.xlsx)|*.xlsx" : "CSV files (*.csv)|*.csv",
            FileName = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(_drawing) ? "Drawing" : _drawing)
                       + ".bom" + (excel ? ".xlsx" : ".csv"),
        };
        if (dialog.ShowDialog(this) != true) return;

        var projectName = _project.Name.Length > 0 ? _project.Name : Path.GetFileNameWithoutExtension(_drawing);
        // The table's first row is used as the head and the rest as data lines.
        var table = MepSchedules.Table(_schedule, _t, projectName, Path.GetFileName(_drawing));
        try
        {
            if (excel)
            {
                // An existing file is deleted before the workbook is written.
                if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);
                // The head is padded to the widest row: a 2-cell head with a widest row of 5 gets
                // three empty strings appended.
                var width = table.Max(r => r.Length);
                var head = table[0].Length != width
                    ? table[0].Concat(Enumerable.Repeat("", width - table[0].Length)).ToArray()
                    : table[0];
                MepCommands.WriteXlsx(dialog.FileName, head, table.Skip(1));
            }
            else
            {
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(dialog.FileName, MepSchedules.Csv(table), new UTF8Encoding(true));
            }
            _status.Text = "Written to " + dialog.FileName + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and shown in the status line; any other
            // exception propagates.
            _status.Text = "Not written: " + ex.Message;
        }
    }

    /// <summary>
    /// A centred caption with a gap on its right, used in the template bar.
    /// </summary>
    internal static TextBlock Label(string text) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) };

    /// <summary>
    /// A themed button with a small left margin that runs the given action on each click.
    /// </summary>
    internal static Button Button(string text, Action action, double width = 70)
    {
        var button = MepTheme.Button(text, width, hero: false, ghost: false);
        button.Margin = new(4, 0, 0, 0);
        button.Click += (_, _) => action();
        return button;
    }
}
