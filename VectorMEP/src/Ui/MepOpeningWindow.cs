using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MitaNia.Core;

namespace VectorMEP.Ui;

/// <summary>
/// One opening through a wall or slab: its shape and size, length, recess and fire rating, who
/// needs it, its note and, when editing, its status and the answer to it. A new opening is then
/// sized from a picked part or drawn on screen; an edited one is kept where it is.
/// </summary>
internal sealed class MepOpeningWindow : Window
{
    private readonly MepOpening _opening;
    private readonly RadioButton _rect = new() { Content = "Rectangular", Margin = new Thickness(0, 0, 12, 0) };
    private readonly RadioButton _round = new() { Content = "Round" };
    private readonly TextBox _width = new(), _height = new(), _length = new(), _additional = new(), _owners = new(), _note = new(), _feedback = new();
    private readonly CheckBox _recess = new() { Content = "Recess (open on one side only)" };
    private readonly CheckBox _fire = new() { Content = "Fire rated" };
    private readonly CheckBox _existing = new() { Content = "Existing opening" };
    private readonly ComboBox _status = new();
    private readonly TextBlock _error = new() { Foreground = MepTheme.Error, TextWrapping = TextWrapping.Wrap };

    /// <summary>The opening and how it is placed; null until a button other than Cancel closes the window.</summary>
    public MepOpeningRequest? Request { get; private set; }

    public MepOpeningWindow(MepProject project, MepOpening? suggested, bool editing)
    {
        // A new opening starts rectangular and through, 300 wide, high and long.
        _opening = suggested?.Clone() ?? new MepOpening { Width = 300, Height = 300, Length = 300, Axis = CadVector.UnitZ, Up = CadVector.UnitY };
        Title = "Vector MEP – " + (editing ? "Edit opening" : "Opening");
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);

        _rect.IsChecked = !_opening.Round; _round.IsChecked = _opening.Round;
        _round.Checked += (_, _) => _height.IsEnabled = false;
        _rect.Checked += (_, _) => _height.IsEnabled = true;
        _height.IsEnabled = !_opening.Round;
        _width.Text = N(_opening.Width); _height.Text = N(_opening.Height); _length.Text = N(_opening.Length);
        _additional.Text = N(_opening.AdditionalLength);
        _recess.IsChecked = _opening.Recess; _fire.IsChecked = _opening.FireRated; _existing.IsChecked = _opening.Existing;
        _owners.Text = _opening.Owners; _note.Text = _opening.Note; _feedback.Text = _opening.Feedback;
        foreach (var s in Enum.GetValues<MepOpeningStatus>()) _status.Items.Add(s);
        _status.SelectedItem = _opening.Status;

        var shape = new StackPanel { Orientation = Orientation.Horizontal };
        shape.Children.Add(_rect); shape.Children.Add(_round);
        var form = MepTheme.Form();
        MepTheme.FormRow(form, "Shape", shape);
        MepTheme.FormRow(form, "Width or diameter [mm]", _width);
        MepTheme.FormRow(form, "Height [mm]", _height);
        MepTheme.FormRow(form, "Length [mm]", _length);
        MepTheme.FormRow(form, "Additional length [mm]", _additional);
        MepTheme.FormRow(form, "", _recess);
        MepTheme.FormRow(form, "", _fire);
        MepTheme.FormRow(form, "", _existing);
        MepTheme.FormRow(form, "Needed by", _owners);
        MepTheme.FormRow(form, "Note", _note);
        if (editing)
        {
            MepTheme.FormRow(form, "Status", _status);
            MepTheme.FormRow(form, "Feedback", _feedback);
        }

        var body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        body.Children.Add(MepTheme.Section("Opening", form));
        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        if (editing)
        {
            var ok = MepTheme.Button("OK", 88, primary: true);
            ok.Click += (_, _) => Accept(false, false);
            buttons.Children.Add(ok);
        }
        else
        {
            // The size can come from the part the opening is for, or the opening is drawn on
            // screen at the size typed here.
            var part = MepTheme.Button("From part…", 100, primary: true);
            part.Click += (_, _) => Accept(true, false);
            var screen = MepTheme.Button("On screen…", 100);
            screen.Click += (_, _) => Accept(false, true);
            buttons.Children.Add(part);
            buttons.Children.Add(screen);
        }
        buttons.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_error);
        body.Children.Add(foot);
        Content = body;
    }

    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static bool Number(TextBox box, out double value) =>
        double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void Accept(bool fromPart, bool onScreen)
    {
        bool round = _round.IsChecked == true;
        // Taken from a part, the size may be left as it is; drawn or edited, it must be given.
        if (!Number(_width, out var width) || width <= 0 || !round && (!Number(_height, out var h) || h <= 0)
            || !Number(_length, out var length) || length < 0 || !Number(_additional, out var additional) || additional < 0)
        {
            _error.Text = "The sizes are numbers above 0, and the lengths 0 or more.";
            return;
        }
        Number(_height, out var height);
        _opening.Round = round;
        _opening.Width = width;
        _opening.Height = round ? width : height;
        _opening.Length = length;
        _opening.AdditionalLength = additional;
        _opening.Recess = _recess.IsChecked == true;
        _opening.FireRated = _fire.IsChecked == true;
        _opening.Existing = _existing.IsChecked == true;
        _opening.Owners = _owners.Text.Trim();
        _opening.Note = _note.Text.Trim();
        _opening.Feedback = _feedback.Text.Trim();
        if (_status.SelectedItem is MepOpeningStatus status) _opening.Status = status;
        Request = new MepOpeningRequest(_opening, fromPart, onScreen);
        DialogResult = true;
    }
}
