/*
 * MEP height dialog.
 *
 * The height of a duct or pipe is given above the floor of its storey or as
 * an absolute level, to its bottom, axis or top. It can also be set above or
 * below a part the user picks afterwards, with the requested clearance kept
 * between the outsides (insulation included), or be taken from a picked part.
 * The angle to the horizontal is a menu (free for inclined pipes).
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VectorMEP.Ui;

/// <summary>The height dialog for a new duct or pipe.</summary>
internal sealed class MepHeightWindow : Window
{
    /// <summary>
    /// The storey supplies the floor level and name for the floor option and for the axis hint in
    /// Update.
    /// </summary>
    private readonly MepStorey _storey;
    /// <summary>
    /// The section supplies half its height (rectangular) or half its diameter (round), which
    /// Update uses to move from the bottom or top to the axis.
    /// </summary>
    private readonly MepSection _section;
    private readonly TextBox _height = new TextBox { Width = 90, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _clearance = new TextBox { Width = 70, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// These are filled by Build in the order Bottom, Axis, Top, and the Reference property casts
    /// the checked index straight to MepHeightReference.
    /// </summary>
    private readonly RadioButton[] _reference = new RadioButton[3];
    private readonly RadioButton _floor = new RadioButton { Margin = new Thickness(0, 0, 14, 0) };
    private readonly RadioButton _absolute = new RadioButton { Content = "Absolute" };
    /// <summary>
    /// There is one button per entry of MepCommands.RiseAngles, in the same order, so an index here
    /// is also an index into that array.
    /// </summary>
    private readonly RadioButton[] _angles = new RadioButton[MepCommands.RiseAngles.Length];
    private readonly TextBlock _axis = MepTheme.Hint("");
    private readonly TextBlock _error = new TextBlock
    { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// A suffix unique to this instance, appended to the ref-, coord- and angle- prefixes. This
    /// keeps the three radio groups apart from each other and from those of any other dialog
    /// instance.
    /// </summary>
    private readonly string _group = Guid.NewGuid().ToString("N");
    private MepHeightMode _mode = MepHeightMode.Value;

    /// <summary>The pick mode chosen: the value below, or a part to pick first.</summary>
    public MepHeightChoice Choice { get; private set; }

    public MepHeightWindow(MepHeightChoice suggested, MepStorey storey, MepSection section)
    {
        _storey = storey;
        _section = section;
        Title = "Vector MEP – Height";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        MepTheme.Apply(this);
        _error.Foreground = MepTheme.Error;

        Content = Build();
        _height.Text = N(suggested.Absolute ? suggested.Elevation : suggested.Elevation);
        _clearance.Text = N(suggested.Tolerance);
        // Checking these buttons fires their Checked handlers, which call Update while the
        // constructor is still running.
        _reference[(int)suggested.Reference].IsChecked = true;
        (suggested.Absolute ? (RadioButton)_absolute : _floor).IsChecked = true;
        // This finds the suggested angle in the menu within 0.01 degrees. If there is no match it
        // returns -1, and Math.Max below falls back to the first menu entry.
        int suggestedAngle = Array.FindIndex(MepCommands.RiseAngles,
            (Predicate<double>)(a => Math.Abs(a - suggested.Angle) < 0.01));
        _angles[Math.Max(0, suggestedAngle)].IsChecked = true;
        Update();
    }

    private FrameworkElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = MepTheme.Button("OK", 88, true, false);
        // OK accepts the typed height. The three pick buttons built further down call Accept with
        // their own modes instead.
        ok.Click += (_, _) => Accept(MepHeightMode.Value);
        buttons.Children.Add(ok);
        buttons.Children.Add(MepTheme.Button("Cancel", 88, false, true));
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_error);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var main = new StackPanel { Width = 480 };
        root.Children.Add(main);

        // The height, above the storey floor.
        var level = new StackPanel();
        var value = new StackPanel { Orientation = Orientation.Horizontal };
        value.Children.Add(_height);
        value.Children.Add(new TextBlock
        {
            Text = " mm",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        });
        string[] sides = { "Bottom", "Axis", "Top" };
        // The loop order fixes which enum value each index means, so a reordered sides array
        // changes what Reference returns.
        for (int i = 0; i < 3; i++)
        {
            var radio = new RadioButton
            {
                Content = sides[i],
                GroupName = "ref-" + _group,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "The height is to the " + sides[i].ToLowerInvariant() + " of the duct or pipe"
            };
            radio.Checked += (_, _) => Update();
            _reference[i] = radio;
            value.Children.Add(radio);
        }
        level.Children.Add(value);
        var coordinate = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        _floor.Content = "Above the floor of " + _storey.Name;
        _floor.GroupName = _absolute.GroupName = "coord-" + _group;
        _floor.Checked += (_, _) => Update();
        _absolute.Checked += (_, _) => Update();
        coordinate.Children.Add(_floor);
        coordinate.Children.Add(_absolute);
        level.Children.Add(coordinate);
        level.Children.Add(_axis);
        // Update runs on every keystroke, so the axis hint follows the typed height.
        _height.TextChanged += (_, _) => Update();
        main.Children.Add(MepTheme.Section("Height level", level));

        // Relative to another duct / pipe.
        var relative = new StackPanel();
        var clear = new StackPanel { Orientation = Orientation.Horizontal };
        clear.Children.Add(new TextBlock
        { Text = "Clearance", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        clear.Children.Add(_clearance);
        clear.Children.Add(new TextBlock { Text = " mm", VerticalAlignment = VerticalAlignment.Center });
        relative.Children.Add(clear);
        var picks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // This is a local helper; each button it makes closes the dialog through Accept with its
        // own pick mode.
        Button Pick(string text, MepHeightMode mode, string tip)
        {
            var b = new Button
            {
                Content = text,
                Height = 26,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = tip
            };
            b.Click += (_, _) => Accept(mode);
            return b;
        }
        picks.Children.Add(Pick("Over the top…", MepHeightMode.Over,
            "Pick a duct or pipe after: the new one passes over it, the clearance between them"));
        picks.Children.Add(Pick("Below the bottom…", MepHeightMode.Under,
            "Pick a duct or pipe after: the new one passes under it, the clearance between them"));
        picks.Children.Add(Pick("From a part…", MepHeightMode.FromPart,
            "Pick a duct or pipe after: the new one takes its axis height"));
        relative.Children.Add(picks);
        relative.Children.Add(MepTheme.Hint("The clearance is between the outsides (with the insulation)."));
        main.Children.Add(MepTheme.Section("Over or under a part", relative));

        // The angle to the horizontal, with a picture of each.
        var angle = new UniformGrid { Rows = 1 };
        // The labels come from the angle value itself: 0 or less reads Free, and anything else is
        // shown as whole degrees.
        for (int i = 0; i < MepCommands.RiseAngles.Length; i++)
        {
            double degrees = MepCommands.RiseAngles[i];
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(Slope(degrees));
            cell.Children.Add(new TextBlock
            {
                Text = degrees <= 0 ? "Free" : $"{degrees:0}°",
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var radio = new RadioButton
            {
                Content = cell,
                GroupName = "angle-" + _group,
                Margin = new Thickness(0, 0, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Top,
                ToolTip = degrees >= 90 ? "Straight up or down"
                    : degrees <= 0 ? "To a point you show: the angle follows"
                    : $"At {degrees:0}° along a direction you show"
            };
            _angles[i] = radio;
            angle.Children.Add(radio);
        }
        main.Children.Add(MepTheme.Section("Angle to the horizontal", angle));

        return root;
    }

    /// <summary>A little duct/pipe drawn at the angle, in the menu label.</summary>
    private static FrameworkElement Slope(double degrees)
    {
        var canvas = new Canvas { Width = 44, Height = 34 };
        var ink = MepTheme.Brush("Ui56.Text");
        // Free (0 or less) is drawn at 40 degrees with a dashed line. The sloped segment starts at
        // (12,30), goes across by rise and up by run, then a flat tail runs to x=42.
        double angle = (degrees <= 0 ? 40 : degrees) * Math.PI / 180;
        double run = 22, rise = degrees >= 90 ? 0 : Math.Min(run / Math.Tan(angle), 24);
        // The shape is capped at 24 px across. At 45 degrees, 22/tan = 22, so the slope ends at
        // (34,8). At 30 degrees, 22/tan ≈ 38 exceeds 24, so rise = 24 and run = 24·tan ≈ 13.9. At
        // 90 degrees, rise = 0, which gives a vertical stroke.
        if (degrees < 90 && degrees > 0 && run / Math.Tan(angle) > 24)
            run = 24 * Math.Tan(angle);
        canvas.Children.Add(new Line { X1 = 2, Y1 = 30, X2 = 12, Y2 = 30, Stroke = ink, StrokeThickness = 2 });
        canvas.Children.Add(new Line
        {
            X1 = 12,
            Y1 = 30,
            X2 = 12 + rise,
            Y2 = 30 - run,
            Stroke = ink,
            StrokeThickness = 2,
            StrokeDashArray = degrees <= 0 ? new DoubleCollection { 2, 1.5 } : null
        });
        canvas.Children.Add(new Line
        {
            X1 = 12 + rise,
            Y1 = 30 - run,
            X2 = 42,
            Y2 = 30 - run,
            Stroke = ink,
            StrokeThickness = 2
        });
        return canvas;
    }

    /// <summary>
    /// If no button is checked, FindIndex gives -1, which is clamped to 0, the first (Bottom)
    /// button.
    /// </summary>
    private MepHeightReference Reference => (MepHeightReference)Math.Max(0,
        Array.FindIndex(_reference, r => r.IsChecked == true));

    /// <summary>
    /// This is the rise angle in degrees of the checked menu entry, or of the first entry when none
    /// is checked.
    /// </summary>
    private double Angle => MepCommands.RiseAngles[Math.Max(0,
        Array.FindIndex(_angles, r => r.IsChecked == true))];

    private void Update()
    {
        // This returns early while the dialog is still being built, since Checked handlers can
        // fire before all reference buttons exist.
        if (!IsInitialized || _reference.Any(r => r is null)) return;
        // If the height does not parse, the hint is cleared instead of showing a stale axis.
        if (!Number(_height.Text, out double value)) { _axis.Text = ""; return; }
        double half = (_section.Rectangular ? _section.Height : _section.Diameter) / 2;
        // An absolute height is measured from level 0, not from the storey floor.
        double floor = _absolute.IsChecked == true ? 0 : _storey.Elevation;
        // The axis is worked out from the floor, the typed value and the reference. Example: a
        // storey at 3000, a 200 high rectangular duct, 2500 to its bottom above the floor gives
        // 3000 + 2500 + 100 = 5600. The hint then shows 2600 above the floor and 5600 absolute.
        double axis = floor + value + Reference switch
        {
            MepHeightReference.Bottom => half,
            MepHeightReference.Top => -half,
            _ => 0
        };
        _axis.Text = $"Axis at {MepCommands.LevelText(axis - _storey.Elevation)} above the floor of {_storey.Name} " +
                     $"({MepCommands.LevelText(axis)} absolute).";
    }

    // Checks the input and closes the dialog with the choice.
    private void Accept(MepHeightMode mode)
    {
        _error.Text = "";
        // The clearance is checked in every mode, including plain OK, and negative values are
        // refused.
        if (!Number(_clearance.Text, out double tolerance) || tolerance < 0)
        {
            _error.Text = "The clearance is not a positive number.";
            return;
        }
        // The height is parsed only for the typed-value mode. The pick modes send 0, because their
        // height comes from the part picked afterwards.
        double value = 0;
        if (mode == MepHeightMode.Value && !Number(_height.Text, out value))
        {
            _error.Text = "The height is not a number.";
            return;
        }
        _mode = mode;
        // Choice must be set before DialogResult, because setting DialogResult to true closes a
        // dialog shown with ShowDialog.
        Choice = new MepHeightChoice(value, Reference, _absolute.IsChecked == true, Angle, _mode, tolerance);
        DialogResult = true;
    }

    /// <summary>
    /// This prints up to two decimals with a dot, for example 2500 as "2500" and 12.345 as "12.35".
    /// </summary>
    private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null text becomes empty, the text is trimmed, and commas become dots before an invariant
    /// parse. So "2,5" reads as 2.5, and "1,500" also reads as 1.5.
    /// </summary>
    private static bool Number(string text, out double value) => double.TryParse(
        (text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
