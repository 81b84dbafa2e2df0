/*
 * Builds a modal dialog for placing or editing free text and, when its confirm button is clicked,
 * turns the controls into a MepFreeTextRequest held in Request. The left column holds the words,
 * their height, and the project's text templates. Templates are stored with line breaks written as
 * a literal backslash-n, and they are unescaped whenever they are shown. The right column holds
 * radio groups for the reference line, symbol, baseline and alignment. The constructor wires every
 * control's handlers, so nothing has to be called afterwards except showing the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;
// The free-text dialog: template picker, the words, the paper height,
// the reference line, the symbol, the baseline and the alignment.

internal sealed class MepFreeTextWindow : Window
{
    /// <summary>
    /// Stays null unless the confirm button was clicked, so a caller can treat null as a cancel.
    /// </summary>
    public MepFreeTextRequest? Request { get; private set; }

    public MepFreeTextWindow(MepProject project, MepFreeTextRequest suggested,
        bool editing)
    {
        Title = "Vector MEP – Free Text";
        Width = 780;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        // Left: the words, with the template picker above them.
        var templates = new ComboBox { Width = 260 };
        // The null Tag makes "Not selected" fail the string pattern in the selection handler, so
        // choosing it leaves the words untouched.
        templates.Items.Add(new ComboBoxItem { Content = "Not selected", Tag = null });
        foreach (var template in project.TextTemplates)
            templates.Items.Add(new ComboBoxItem { Content = template.Code, Tag = template.Name });
        templates.SelectedIndex = 0;

        // A height of zero or less in the suggestion falls back to the project's default text
        // height.
        var height = new TextBox
        {
            Text = F(suggested.Text.Height > 0
                ? suggested.Text.Height : project.Texts.Height),
            Width = 70
        };
        var words = new TextBox
        {
            Text = suggested.Text.Text.Replace("\\n", "\n"),
            MinHeight = 170,
            Margin = new Thickness(0, 4, 0, 6),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        templates.SelectionChanged += (_, _) =>
        {
            if (templates.SelectedItem is ComboBoxItem { Tag: string body })
                words.Text = body.Replace("\\n", "\n");
        };
        var templateName = new TextBox { Width = 160 };
        var save = MepTheme.Button("Save as template", 140);
        var status = MepTheme.Hint("");
        // Saving replaces any template whose code matches the name ignoring case, then appends the
        // new one. The words are normalised to a bare \n and escaped again, so "a\r\nb" is stored
        // as a, backslash-n, b.
        save.Click += (_, _) =>
        {
            var name = templateName.Text.Trim();
            if (name.Length == 0 || words.Text.Trim().Length == 0)
            {
                status.Text = "A template needs a name and words.";
                return;
            }
            project.TextTemplates.RemoveAll(x => x.Code.Equals(name,
                StringComparison.OrdinalIgnoreCase));
            project.TextTemplates.Add(new MepCodeValue
            {
                Code = name,
                Name = words.Text.Replace("\r\n", "\n").Replace("\n", @"\n")
            });
            templates.Items.Add(new ComboBoxItem
            {
                Content = name,
                Tag = project.TextTemplates[^1].Name
            });
            status.Text = "Template " + name + " saved in the project.";
        };
        var fromPart = new CheckBox
        {
            Content = "Layer after the system of a part picked (VM-TEXT-system)",
            IsChecked = suggested.SystemFromPart,
            IsEnabled = !editing,
            Margin = new Thickness(0, 4, 0, 4)
        };
        var wipeout = new CheckBox
        {
            Content = "Allow a wipeout under the text",
            IsChecked = suggested.Wipeout,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Underline and overline can only be changed while editing; when placing, they keep the
        // suggested values.
        var under = new CheckBox { Content = "Underline",
            IsChecked = suggested.Underline, IsEnabled = editing,
            Margin = new Thickness(0, 0, 14, 0) };
        var over = new CheckBox { Content = "Overline",
            IsChecked = suggested.Overline, IsEnabled = editing };

        var wordsPanel = new StackPanel();
        wordsPanel.Children.Add(Row(Caption("Template", 90), templates));
        wordsPanel.Children.Add(Row(Caption("Height", 90), height, Caption(" mm")));
        wordsPanel.Children.Add(Caption("Text (each line a row)"));
        var lowerWords = new StackPanel();
        lowerWords.Children.Add(Row(fromPart));
        lowerWords.Children.Add(wipeout);
        lowerWords.Children.Add(Row(under, over,
            Caption(editing ? "" : "  (when edited)")));
        lowerWords.Children.Add(Row(Caption("Template name", 90), templateName, save));
        lowerWords.Children.Add(status);
        // Words is added last so the DockPanel's last-child fill gives it the space left between
        // the top and bottom panels.
        var text = new DockPanel();
        DockPanel.SetDock(wordsPanel, Dock.Top);
        DockPanel.SetDock(lowerWords, Dock.Bottom);
        text.Children.Add(wordsPanel);
        text.Children.Add(lowerWords);
        text.Children.Add(words);
        var textSection = MepTheme.Section("Text", text);
        textSection.Margin = new Thickness(0, 0, 12, 12);

        // Right: the reference line, the symbol, the baseline and the alignment.
        var reference = new StackPanel();
        var noReference = new RadioButton { Content = "No",
            GroupName = "ref" + GetHashCode(),
            IsChecked = !suggested.Text.Reference,
            Margin = new Thickness(0, 0, 0, 3) };
        var refYes = new RadioButton { Content = "Yes",
            GroupName = "ref" + GetHashCode(),
            IsChecked = suggested.Text.Reference };
        reference.Children.Add(noReference);
        reference.Children.Add(refYes);

        var symbolPanel = RadioGroup(suggested.Text.Symbol, out var symbol);
        var scale = new TextBox
        {
            Text = F(suggested.Text.SymbolScale <= 0 ? 1
                : suggested.Text.SymbolScale),
            Width = 60, Margin = new Thickness(0, 4, 0, 0)
        };
        var basePanel = RadioGroup(suggested.Text.Baseline, out var baseline);

        var alignPanel = new StackPanel();
        var alignGroup = "al" + GetHashCode();
        // Each button's index is the alignment value, so 0 is left, 1 is centre and 2 is right.
        var alignButtons = new[] { "Left", "Centre", "Right" }.Select((name, i) =>
            new RadioButton { Content = name, GroupName = alignGroup,
                IsChecked = suggested.Text.Align == i,
                Margin = new Thickness(0, 0, 0, 3) }).ToList();
        foreach (var b in alignButtons) alignPanel.Children.Add(b);

        var decorPanel = new StackPanel();
        decorPanel.Children.Add(symbolPanel);
        decorPanel.Children.Add(Row(Caption("Scale"), scale));

        var column = MepScopePanel.Stack(
            MepTheme.Section("Reference line", reference),
            MepTheme.Section("Symbol", decorPanel),
            MepTheme.Section("Baseline", basePanel),
            MepTheme.Section("Alignment", alignPanel));
        column.Width = 230;

        var grid = new Grid();
        // The text section takes the remaining width (star) and the right column sizes to its
        // content.
        grid.ColumnDefinitions.Add(new ColumnDefinition
        { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(textSection);
        Grid.SetColumn(column, 1);
        grid.Children.Add(column);

        var root = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        root.Children.Add(grid);
        var actions = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0) };
        var ok = MepTheme.Button(editing ? "OK" : "Place", 88, primary: true);
        ok.Click += (_, _) =>
        {
            // Decimal commas become dots before an invariant parse, so "2,5" gives 2.5. An
            // unparsable height, or one of zero or less, falls back to the project height. If no
            // alignment is checked, FindIndex's -1 becomes 0. A parsed symbol scale is clamped to
            // 0.2–4, so "10" gives 4, and an unparsable scale gives 1.
            var freeText = new MepFreeText(words.Text.Replace("\r\n", "\n"),
                double.TryParse(height.Text.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var h) && h > 0 ? h : project.Texts.Height,
                Math.Max(alignButtons.FindIndex(b => b.IsChecked == true), 0),
                refYes.IsChecked == true,
                symbol(),
                double.TryParse(scale.Text.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var s) ? Math.Clamp(s, 0.2, 4) : 1d,
                baseline());
            Request = new MepFreeTextRequest(freeText, fromPart.IsChecked == true,
                wipeout.IsChecked == true, under.IsChecked == true,
                over.IsChecked == true);
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        };
        actions.Children.Add(ok);
        actions.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        root.Children.Add(actions);
        Content = root;
    }

    /// <summary>
    /// Builds one radio button for each enum value and returns through read a closure that reports
    /// the checked value. If none is checked, read returns the value the group started with.
    /// </summary>
    private StackPanel RadioGroup<TEnum>(TEnum value, out Func<TEnum> read)
        where TEnum : struct, Enum
    {
        var box = new StackPanel();
        var group = typeof(TEnum).Name + GetHashCode();
        var buttons = Enum.GetValues<TEnum>().Select(v =>
        {
            // Splits camel case at each lower-to-upper boundary and lowercases the result, then
            // capitalises the first letter, so "TopCentre" is shown as "Top centre".
            var text = System.Text.RegularExpressions.Regex.Replace(v.ToString(),
                "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
            return new RadioButton
            {
                Content = text.Length > 0
                    ? char.ToUpperInvariant(text[0]) + text[1..] : "",
                GroupName = group,
                IsChecked = v.Equals(value),
                Tag = v,
                Margin = new Thickness(0, 0, 0, 3)
            };
        }).ToList();
        foreach (var b in buttons) box.Children.Add(b);
        read = () => buttons.FirstOrDefault(b => b.IsChecked == true)?.Tag is TEnum v ? v : value;
        return box;
    }

    /// <summary>
    /// Keeps at most two decimals with a dot separator: 2.5 gives "2.5", 3.0 gives "3" and 1.236
    /// gives "1.24".
    /// </summary>
    internal static string F(double v) =>
        v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lays the items out left to right and centres each framework element vertically, so captions
    /// line up with text boxes and buttons.
    /// </summary>
    internal static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6) };
        foreach (var item in items)
        {
            if (item is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>
    /// A width of zero or less becomes NaN, which lets WPF size the caption to its text.
    /// </summary>
    internal static TextBlock Caption(string text, double width = 0) => new()
    {
        Text = text,
        Width = width > 0 ? width : double.NaN,
        Margin = new Thickness(0, 0, 8, 0)
    };
}
