/*
 * Edits a caller-owned list of filter rules in place, one row per rule with a field box, an
 * operator list and a value box, plus an and/or choice exposed through Any. Every edit writes
 * straight into the rule objects and raises Changed, so a listener re-reads the list and Any after
 * each event. Adding or removing a rule rebuilds all rows through Fill.
 */
namespace VectorMEP.Ui;

using System.Windows;
using System.Windows.Controls;

/// <summary>A list of rules over a part's properties, joined by and or by or.</summary>
internal sealed class MepRuleEditor : StackPanel
{
    /// <summary>
    /// The same list the caller passed in; rules are added, removed and changed here without
    /// copying.
    /// </summary>
    private readonly List<MepFilterRule> _rules;
    private readonly IReadOnlyList<string> _fields;
    private readonly StackPanel _rows = new();
    private readonly RadioButton _all;
    private readonly RadioButton _any;
    /// <summary>
    /// Optional source of suggested values for a field name; when null the value boxes get an empty
    /// suggestion list.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>>? _values;

    public event Action? Changed;

    public bool Any => _any.IsChecked == true;

    public MepRuleEditor(List<MepFilterRule> rules, bool any, IReadOnlyList<string> fields, Func<string, IReadOnlyList<string>>? values = null)
    {
        _rules = rules;
        _fields = fields;
        _values = values;
        _all = new RadioButton { Content = "All the rules (and)", Margin = new Thickness(0, 0, 16, 0) };
        _any = new RadioButton { Content = "Any rule (or)" };
        // The group name includes this instance's hash code, so this and/or pair does not share a
        // fixed group name with another editor's pair, unless their hash codes collide.
        string group = "logic" + GetHashCode();
        _all.GroupName = _any.GroupName = group;
        (any ? _any : _all).IsChecked = true;
        // Handlers are attached after the initial check, so building the editor raises no Changed;
        // only the newly checked button fires, so a switch raises one event.
        _all.Checked += (_, _) => Changed?.Invoke();
        _any.Checked += (_, _) => Changed?.Invoke();

        var logic = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        logic.Children.Add(new TextBlock { Text = "Take the parts that meet  ", VerticalAlignment = VerticalAlignment.Center });
        logic.Children.Add(_all);
        logic.Children.Add(_any);
        Children.Add(logic);
        Children.Add(_rows);

        Button add = MepTheme.Button("Add rule", 100.0);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 6, 0, 0);
        add.Click += (_, _) =>
        {
            // A new rule takes the first field, or an empty field when the list is empty, with
            // Equals as its operator and no value.
            _rules.Add(new MepFilterRule { Field = _fields.FirstOrDefault() ?? "", Operator = MepFilterOperator.Equals });
            Fill();
            Changed?.Invoke();
        };
        Children.Add(add);
        Children.Add(MepTheme.Hint("Numbers compare as numbers (Ø250 is 250), texts without regard to case. Is filled / is empty need no value."));
        Fill();
    }

    private void Fill()
    {
        // Rebuilds every row from scratch, so controls for removed rules disappear and each row's
        // texts are read back from the rule objects.
        _rows.Children.Clear();
        if (_rules.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "No rules: every part of the kinds and systems chosen.", Foreground = MepTheme.Muted, Margin = new Thickness(0, 2, 0, 2) });
        }

        // Loops over a copy, so the rule list can change without disturbing the loop.
        foreach (MepFilterRule rule in _rules.ToList())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };

            var field = new ComboBox { Width = 230, IsEditable = true, ItemsSource = _fields, Text = rule.Field };
            // SelectedIndex is the operator's numeric value, so the enum's values must run 0, 1, 2
            // and so on, in the order Enum.GetValues returns them.
            var op = new ComboBox { Width = 150, ItemsSource = Enum.GetValues<MepFilterOperator>().Select(MepFilterRules.Text).ToList(), SelectedIndex = (int)rule.Operator, Margin = new Thickness(6, 0, 6, 0) };
            var value = new ComboBox { Width = 170, IsEditable = true, Text = rule.Value, IsEnabled = MepFilterRules.NeedsValue(rule.Operator) };

            void FillValues()
            {
                // Replacing the suggestions can disturb the editable text, so the rule's value is
                // written back afterwards.
                value.ItemsSource = _values?.Invoke(rule.Field) ?? Array.Empty<string>();
                value.Text = rule.Value;
            }

            FillValues();
            // Typed field names are trimmed on leaving the box, while picked ones are taken as
            // listed; either way the value suggestions are reloaded for the new field.
            field.LostFocus += (_, _) => { rule.Field = field.Text.Trim(); FillValues(); Changed?.Invoke(); };
            field.SelectionChanged += (_, _) => { if (field.SelectedItem is string chosen) { rule.Field = chosen; FillValues(); Changed?.Invoke(); } };
            op.SelectionChanged += (_, _) =>
            {
                // A SelectedIndex of -1, meaning nothing selected, falls back to the operator
                // whose value is 0.
                rule.Operator = (MepFilterOperator)Math.Max(op.SelectedIndex, 0);
                value.IsEnabled = MepFilterRules.NeedsValue(rule.Operator);
                Changed?.Invoke();
            };
            // Typed values are stored untrimmed, unlike field names.
            value.LostFocus += (_, _) => { rule.Value = value.Text; Changed?.Invoke(); };
            value.SelectionChanged += (_, _) => { if (value.SelectedItem is string chosen) { rule.Value = chosen; Changed?.Invoke(); } };

            Button remove = MepTheme.Button("Remove", 80.0);
            remove.Click += (_, _) => { _rules.Remove(rule); Fill(); Changed?.Invoke(); };

            row.Children.Add(field);
            row.Children.Add(op);
            row.Children.Add(value);
            row.Children.Add(new Border { Width = 6 });
            row.Children.Add(remove);
            _rows.Children.Add(row);
        }
    }
}
