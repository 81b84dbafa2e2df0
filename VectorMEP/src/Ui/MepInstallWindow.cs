/*
 * Lets the user pick a product from the project or from any of the given libraries and set how it
 * is placed, and returns the result as Choice. Each product row's Tag holds the product with a
 * flag for library origin, and Selected reads that pair back. Chosen refills the size, system and
 * mounting lists whenever the selection changes. Accept checks the two number fields before
 * building the MepInstallChoice. Selecting the first product at the end of the constructor runs
 * Chosen once, so the combo boxes start filled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

/// <summary>
/// Install Product: the product (the project's own, or one from a library, which joins the
/// project), its size, the system it goes on, its mounting, height and turn. A generic choice
/// places the kind of part without a product.
/// </summary>
internal sealed class MepInstallWindow : Window
{
    /// <summary>
    /// Read by Chosen to list the project's systems.
    /// </summary>
    private readonly MepProject _project;
    private readonly ListBox _products = new() { Height = 320, Width = 360 };
    private readonly ComboBox _size = new() { Width = 240 };
    private readonly ComboBox _system = new() { Width = 240 };
    private readonly ComboBox _mounting = new() { Width = 240 };
    private readonly TextBox _height = new() { Width = 240 };
    /// <summary>
    /// Starts at 0 so an untouched turn parses, while the height starts empty.
    /// </summary>
    private readonly TextBox _angle = new() { Width = 240, Text = "0" };
    /// <summary>
    /// Shows why Accept refused to close the window.
    /// </summary>
    private readonly TextBlock _error = new() { Foreground = MepTheme.Error, TextWrapping = TextWrapping.Wrap };

    /// <summary>The product, size and placing chosen; null until OK.</summary>
    public MepInstallChoice? Choice { get; private set; }

    public MepInstallWindow(MepProject project, List<MepLibrary> libraries)
    {
        _project = project;
        Title = "Vector MEP – Install Product";
        Width = 760; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        // The project's products first, then each library's under its name; the tag keeps
        // whether the product comes from a library.
        foreach (var p in project.Products)
            _products.Items.Add(new ListBoxItem { Content = MepTheme.Item(p.UserCode, p.Name), Tag = (p, false) });
        // A library product is shown under the library's name where a project product shows its
        // user code, and its Tag flag is true.
        foreach (var library in libraries)
            foreach (var p in library.Products)
                _products.Items.Add(new ListBoxItem { Content = MepTheme.Item(library.Name, p.Name), Tag = (p, true) });
        // Subscribed before the index is set at the end of the constructor, so that assignment
        // already fills the combo boxes.
        _products.SelectionChanged += (_, _) => Chosen();

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MepTheme.FormRow(form, "Size", _size);
        MepTheme.FormRow(form, "System", _system);
        MepTheme.FormRow(form, "Mounting", _mounting);
        MepTheme.FormRow(form, "Height [mm]", _height);
        MepTheme.FormRow(form, "Turn [°]", _angle);
        var hint = MepTheme.Hint("An empty height takes the mounting's own above the storey floor.");
        // The row index is read before the new row is added, so it is the index of that new row,
        // below the form rows.
        Grid.SetRow(hint, form.RowDefinitions.Count);
        Grid.SetColumnSpan(hint, 2);
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        form.Children.Add(hint);

        var middle = new StackPanel { Orientation = Orientation.Horizontal };
        var list = MepTheme.Section("Products", _products);
        list.Margin = new Thickness(0, 0, 14, 0);
        middle.Children.Add(list);
        middle.Children.Add(MepTheme.Section("Placing", form));

        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("Install", 88, primary: true);
        ok.Click += (_, _) => Accept();
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_error);

        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(middle);
        body.Children.Add(foot);
        Content = body;
        // Setting the index raises SelectionChanged, so Chosen fills the lists before the window
        // shows; with no products they stay empty and Install reports "Choose a product."
        if (_products.Items.Count > 0) _products.SelectedIndex = 0;
    }

    /// <summary>
    /// Null when nothing is selected; the pattern also unpacks the (product, fromLibrary) pair
    /// stored in the constructor.
    /// </summary>
    private (MepProduct Product, bool FromLibrary)? Selected =>
        _products.SelectedItem is ListBoxItem { Tag: (MepProduct product, bool library) } ? (product, library) : null;

    // The sizes, systems and mountings follow the product.
    private void Chosen()
    {
        // Cleared first so a newly picked product never shows the previous one's entries; with no
        // selection all three stay empty.
        _size.Items.Clear(); _system.Items.Clear(); _mounting.Items.Clear();
        if (Selected is not { } chosen) return;
        var product = chosen.Product;
        foreach (var v in product.Variants) _size.Items.Add(new ComboBoxItem { Content = v.Size, Tag = v });
        if (_size.Items.Count > 0) _size.SelectedIndex = 0;
        // Electrical devices go on the electrical systems, the rest on the project's systems of
        // the product's kind when it has one.
        if (product.Info.Electrical)
            foreach (var s in _project.Electrical.Systems.Where(s => s.InUse))
                _system.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name, s.Color), Tag = s.Code });
        else
            foreach (var s in _project.Systems.Where(s => MepMountings.SystemType(product.Class) is not { } type || s.Type == type || s.Type.IsWater() == product.Info.Piping))
                _system.Items.Add(new ComboBoxItem { Content = MepTheme.Item(s.Code, s.Name, s.Color), Tag = s.Code });
        // The first system is preselected. For other products, every project system is listed when
        // the product class maps to no system type; otherwise a system is listed when its type
        // matches, or when its water flag equals the product's piping flag.
        if (_system.Items.Count > 0) _system.SelectedIndex = 0;
        // Distinct drops repeated mountings, and each item's Tag keeps the mounting itself for
        // Accept.
        foreach (var m in product.Info.Mountings.Distinct()) _mounting.Items.Add(new ComboBoxItem { Content = MepMountings.Title(m), Tag = m });
        if (_mounting.Items.Count > 0) _mounting.SelectedIndex = 0;
    }

    private void Accept()
    {
        if (Selected is not { } chosen)
        {
            _error.Text = "Choose a product.";
            return;
        }
        // NaN marks an empty height, which the hint says takes the mounting's own height.
        double height = double.NaN;
        // A comma is turned into a point and the text is parsed invariantly, so "1,5" and "1.5"
        // both give 1.5.
        if (_height.Text.Trim().Length > 0 && !double.TryParse(_height.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out height))
        {
            _error.Text = "The height is a number, or empty.";
            return;
        }
        // Unlike the height, the turn must be given: an empty box fails to parse and is refused.
        if (!double.TryParse(_angle.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var angle))
        {
            _error.Text = "The turn is a number of degrees.";
            return;
        }
        // A product with no sizes gives a null variant, no system gives an empty code, and no
        // mounting falls back to OnEnd.
        Choice = new MepInstallChoice(chosen.Product, (_size.SelectedItem as ComboBoxItem)?.Tag as MepProductVariant, chosen.FromLibrary,
            (_system.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            _mounting.SelectedItem is ComboBoxItem { Tag: MepMounting mounting } ? mounting : MepMounting.OnEnd,
            height, angle);
        // Choice is set only on this path, so it stays null after Cancel or a refused entry.
        DialogResult = true;
    }
}
