/*
 * Builds a modal find-and-replace dialog that gathers the words to find, an optional replacement,
 * matching options, scope, systems, a selection-set filter and the fields to search, then hands
 * them back as a MepTextReplaceRequest. Current() reads every control into a request, or returns
 * null and shows an error in the status line. The Find button passes that request to the caller's
 * delegate and lists the lines it returns, without closing the window or setting Request. OK sets
 * Request only when Current() succeeds and then closes the dialog, so the caller reads Request
 * after a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

/// <summary>Find what / replace with over the chosen fields. The reply is the request; the caller applies it.</summary>
internal sealed class MepTextReplaceWindow : Window
{
    private readonly ComboBox _find = new() { IsEditable = true, Width = 330 };
    private readonly CheckBox _replaceOn = new() { Content = "Replace with", Margin = new Thickness(0, 10, 0, 4) };
    /// <summary>
    /// Editable only while the "Replace with" box is ticked, which the handlers in the constructor
    /// toggle.
    /// </summary>
    private readonly ComboBox _replace = new() { IsEditable = true, Width = 330, IsEnabled = false };
    private readonly CheckBox _case = new() { Content = "Match case", Margin = new Thickness(0, 0, 0, 4) };
    private readonly CheckBox _whole = new() { Content = "Find whole words only" };
    private readonly ComboBox _filter = new() { Width = 330 };
    /// <summary>
    /// Pairs each field checkbox with its field name, in ReplaceGroups order, so Current() can
    /// collect the ticked names without walking the tree.
    /// </summary>
    private readonly List<(CheckBox Box, string Field)> _fields = new();
    private readonly ListBox _results = new() { Height = 150 };        // the elements the words were found in
    private readonly TextBlock _status = MepTheme.Hint("Find lists what the words are found in; nothing changes until OK.");
    private readonly MepScopePanel _scope;
    /// <summary>
    /// Caller-supplied search that takes the current request and returns one line per hit; only
    /// FindNow calls it.
    /// </summary>
    private readonly Func<MepTextReplaceRequest, List<string>> _findNow;

    /// <summary>
    /// Stays null unless OK produced a valid request.
    /// </summary>
    public MepTextReplaceRequest? Request { get; private set; }

    public MepTextReplaceWindow(MepProject project, IReadOnlyList<string> systems, bool hasSelection,
                                Func<MepTextReplaceRequest, List<string>> findNow)
    {
        _findNow = findNow;
        Title = "Vector MEP – Find and Replace Text";
        Width = 920; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);
        // The scope starts at Selection when the caller reports a selection, otherwise at Project.
        _scope = new MepScopePanel(project, systems, hasSelection ? MepScope.Selection : MepScope.Project, []);

        _replaceOn.Checked += (_, _) => _replace.IsEnabled = true;
        _replaceOn.Unchecked += (_, _) => _replace.IsEnabled = false;

        // The empty Tag is what Current() reports as "no filter", and index 0 makes it the
        // default.
        _filter.Items.Add(new ComboBoxItem { Content = "(no filter)", Tag = "" });
        foreach (var s in project.SelectionSets)
            _filter.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Name });
        _filter.SelectedIndex = 0;

        var words = new StackPanel { Width = 380, Margin = new Thickness(0, 0, 14, 0) };
        var inner = new StackPanel();
        inner.Children.Add(MepTheme.Label("Find what"));
        inner.Children.Add(_find);
        inner.Children.Add(_replaceOn);
        inner.Children.Add(_replace);
        var opts = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        opts.Children.Add(_case); opts.Children.Add(_whole);
        inner.Children.Add(opts);
        words.Children.Add(MepTheme.Section("Words", inner));
        words.Children.Add(MepTheme.Section("Where", _scope.Scope));
        var filterPanel = new StackPanel();
        filterPanel.Children.Add(_filter);
        filterPanel.Children.Add(MepTheme.Hint("The parts must pass it too (texts and openings are not filtered)."));
        words.Children.Add(MepTheme.Section("Filter", filterPanel));

        var tree = new TreeView { Height = 260 };
        foreach (var (group, fields) in MepCommands.ReplaceGroups)
        {
            var all = new CheckBox { Content = group, IsChecked = true, FontWeight = FontWeights.SemiBold };
            var item = new TreeViewItem { Header = all, IsExpanded = true };
            var children = new List<CheckBox>();
            foreach (var f in fields)
            {
                var cb = new CheckBox { Content = f, IsChecked = true };
                children.Add(cb);
                _fields.Add((cb, f));
                item.Items.Add(new TreeViewItem { Header = cb });
            }
            // These handlers only push the group state down: ticking or unticking a single field
            // leaves the group box as it is.
            all.Checked += (_, _) => children.ForEach(c => c.IsChecked = true);
            all.Unchecked += (_, _) => children.ForEach(c => c.IsChecked = false);
            tree.Items.Add(item);
        }

        var right = new StackPanel { Width = 470 };
        right.Children.Add(MepTheme.Section("Fields to change", tree));
        right.Children.Add(MepTheme.Section("Systems", _scope.Systems));

        var middle = new StackPanel { Orientation = Orientation.Horizontal };
        middle.Children.Add(words);
        middle.Children.Add(right);

        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(middle);

        var findButton = MepTheme.Button("Find", 90, false);
        findButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        findButton.Click += (_, _) => FindNow();
        var log = new StackPanel();
        log.Children.Add(findButton);
        log.Children.Add(new Border { Height = 6 });
        log.Children.Add(_results);
        body.Children.Add(MepTheme.Section("Found", log));

        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, true);
        // When Current() returns null, the window stays open with the reason in the status line;
        // otherwise setting DialogResult closes it.
        ok.Click += (_, _) =>
        {
            var r = Current();
            if (r is null) return;
            Request = r;
            DialogResult = true;
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, false, isCancel: true));
        // The buttons are docked right before _status is added, so _status, as the last child,
        // fills the space that is left.
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_status);
        body.Children.Add(foot);

        Content = body;
    }

    private MepTextReplaceRequest? Current()
    {
        // The text is not trimmed, so only an empty box is refused; a single space is searched as
        // typed.
        var find = _find.Text;
        if (find.Length == 0) { _status.Text = "Type the words to find."; _status.Foreground = MepTheme.Error; return null; }
        // IsChecked is a nullable bool, so comparing with true counts only ticked boxes.
        var fields = _fields.Where(f => f.Box.IsChecked == true).Select(f => f.Field).ToList();
        if (fields.Count == 0) { _status.Text = "Tick at least one field to change."; _status.Foreground = MepTheme.Error; return null; }
        // Only the colour is reset here; the error text stays until FindNow writes a new message.
        _status.Foreground = MepTheme.Muted;
        return new MepTextReplaceRequest(
            Find: find,
            Replace: _replaceOn.IsChecked == true ? _replace.Text : "",
            MatchCase: _case.IsChecked == true,
            Whole: _whole.IsChecked == true,
            Fields: fields,
            Scope: _scope.ChosenScope,
            Systems: _scope.ChosenSystems,
            Filter: (_filter.SelectedItem as ComboBoxItem)?.Tag as string ?? "");
    }

    /// <summary>Lists what the words are found in, so there is something to check before committing.</summary>
    private void FindNow()
    {
        var request = Current();
        if (request is null) return;
        var lines = _findNow(request);
        _results.Items.Clear();
        // Lines are trimmed only for display; the count below uses the list as returned.
        foreach (var line in lines) _results.Items.Add(line.Trim());
        // For example, three lines for "DUCT" with "PIPE" as the replacement read: 3 field(s) with
        // "DUCT"; OK puts "PIPE" instead. With no hits in Project scope, a note says the other
        // drawings are searched only on OK.
        _status.Text = lines.Count > 0
            ? $"{lines.Count} field(s) with \"{request.Find}\"{(request.Replace.Length > 0 ? $"; OK puts \"{request.Replace}\" instead" : "")}."
            : $"\"{request.Find}\" is not found{(request.Scope == MepScope.Project ? " in this drawing (the other drawings are searched on OK)" : "")}.";
        // Keeps each distinct search term once, with the newest at the top of the drop-down; OK
        // alone does not add to this list.
        if (!_find.Items.Contains(request.Find)) _find.Items.Insert(0, request.Find);
    }
}
