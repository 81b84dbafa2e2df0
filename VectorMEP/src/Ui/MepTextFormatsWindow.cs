/*
 * Shows and edits the dimension text settings for a project, working on a private copy. The
 * constructor copies the project's settings, builds the layout and finally selects a group, which
 * triggers Fill to build that group's format rows. Every button acts on the selected row of the
 * current group and then calls Fill so the list shows the changed copy. Only OK writes the copy
 * back to project.Texts, so Cancel leaves the project as it was. Preview draws a sample graphic of
 * a format and is static, so it needs no window state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MitaNia.IO;

namespace VectorMEP.Ui;

/// <summary>Dimension text formats: the list per kind of part, the active one, the default
/// text height, the Automatic Text tick boxes, and the import from another project.</summary>
internal sealed class MepTextFormatsWindow : Window
{
        /// <summary>
        /// The working copy every action edits; OK assigns this object to the project as a whole.
        /// </summary>
        readonly MepTextSettings _texts;
        readonly ListBox _groups = new() { Width = 170 };
        readonly ListBox _formats = new() { Height = 380 };
        readonly TextBlock _status = MepTheme.Hint("");

        public MepTextFormatsWindow(MepProject project, MepTextGroup group)
        {
            // Formats are cloned one by one, and Active and each Automatic list get new
            // containers, so nothing edited here reaches the project before OK; Options is
            // assigned as it stands and this window never changes it.
            _texts = new MepTextSettings
            {
                Formats = project.Texts.Formats.Select(f => f.Clone()).ToList(),
                Active = new Dictionary<MepTextGroup, string>(project.Texts.Active),
                Height = project.Texts.Height,
                Options = project.Texts.Options,
                Automatic = project.Texts.Automatic.ToDictionary(
                    k => k.Key, k => k.Value.ToList())
            };
            Title = "Vector MEP – Dimension Text Formats";
            Width = 900;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            MepTheme.Apply(this);
            // One row per enum value, in declaration order, with the value kept in Tag; the
            // closing SelectedIndex = (int)group relies on the enum values matching these row
            // positions.
            foreach (MepTextGroup g in Enum.GetValues<MepTextGroup>())
                _groups.Items.Add(new ListBoxItem
                    { Content = GroupTitle(g), Tag = g, Padding = new Thickness(4, 3, 4, 3) });
            // Wired before the initial selection at the end of the constructor, so that assignment
            // performs the first Fill.
            _groups.SelectionChanged += (_, _) => Fill();
            DockPanel side = new() { Margin = new Thickness(16, 14, 16, 14) };
            DockPanel bottom = new() { Margin = new Thickness(0, 8, 0, 0) };
            StackPanel done = new() { Orientation = Orientation.Horizontal };
            Button ok = MepTheme.Button("OK", 88, primary: true);
            ok.Click += (_, _) => { project.Texts = _texts; DialogResult = true; };
            done.Children.Add(ok);
            done.Children.Add(MepTheme.Button("Cancel", 88, cancel: true));
            DockPanel.SetDock(done, Dock.Right);
            bottom.Children.Add(done);
            bottom.Children.Add(_status);
            DockPanel.SetDock(bottom, Dock.Bottom);
            side.Children.Add(bottom);
            // Shown with at most two decimals in the invariant culture, so a dot separates them.
            TextBox height = new() { Text = _texts.Height.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), Width = 70 };
            height.LostFocus += (_, _) =>
            {
                // A comma becomes a dot, so "2,5" and "2.5" both give 2.5; text that does not
                // parse, zero or a negative value is ignored and the previous height is kept.
                if (double.TryParse(height.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double h) && h > 0)
                    _texts.Height = h;
            };
            StackPanel left = new();
            left.Children.Add(MepTheme.Section("Kind of part", _groups));
            StackPanel units = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            units.Children.Add(new TextBlock
                { Text = "Text height ", VerticalAlignment = VerticalAlignment.Center });
            units.Children.Add(height);
            units.Children.Add(new TextBlock
                { Text = " mm", VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(units);
            left.Children.Add(MepTheme.Hint("For formats with no height of their own."));
            DockPanel.SetDock(left, Dock.Left);
            side.Children.Add(left);
            WrapPanel buttons = new() { Margin = new Thickness(0, 8, 0, 0) };
            // Each button only runs its action on click; actions that need a selected format
            // return quietly when there is none.
            void Add(string text, Action action)
            {
                Button b = MepTheme.Button(text, 96);
                b.Click += (_, _) => action();
                b.Margin = new Thickness(0, 0, 6, 6);
                buttons.Children.Add(b);
            }
            Add("Set active", SetActive);
            Add("New…", () => Edit(null));
            Add("Edit…", () => { if (Selected() is { } f) Edit(f); });
            Add("Copy", Copy);
            Add("Delete", Delete);
            Add("Import…", Import);
            StackPanel right = new() { Margin = new Thickness(14, 0, 0, 0) };
            right.Children.Add(MepTheme.Section("Formats (* active; ticked: placed by Automatic Text)", _formats));
            right.Children.Add(buttons);
            _formats.MouseDoubleClick += (_, _) => { if (Selected() is { } f) Edit(f); };
            side.Children.Add(right);
            Content = side;
            _groups.SelectedIndex = (int)group;
        }

        /// <summary>
        /// Used for the group list and the status line; a value not listed falls back to its enum
        /// name.
        /// </summary>
        static string GroupTitle(MepTextGroup g) => g switch
        {
            MepTextGroup.AirTerminal => "Air terminals",
            MepTextGroup.FireDamper => "Fire dampers",
            MepTextGroup.Damper => "Dampers",
            MepTextGroup.Equipment => "Equipment",
            MepTextGroup.Duct => "Ducts",
            MepTextGroup.Pipe => "Pipes",
            MepTextGroup.Radiator => "Radiators",
            MepTextGroup.Silencer => "Silencers",
            MepTextGroup.Component => "Other components",
            MepTextGroup.Cover => "Cleaning covers",
            MepTextGroup.Node => "Connection nodes",
            MepTextGroup.Box => "Distribution boxes",
            MepTextGroup.Opening => "Openings",
            MepTextGroup.CableRoute => "Cable routes",
            MepTextGroup.Cable => "Cables",
            MepTextGroup.Switchboard => "Switchboards",
            MepTextGroup.Luminaire => "Luminaires",
            MepTextGroup.ElectricalDevice => "Electrical devices",
            MepTextGroup.LowCurrent => "Low-current devices",
            _ => g.ToString()
        };

        /// <summary>
        /// Duct is the fallback when no group row is selected.
        /// </summary>
        MepTextGroup Group => (_groups.SelectedItem as ListBoxItem)?.Tag is MepTextGroup g
            ? g : MepTextGroup.Duct;

        /// <summary>
        /// Returns the object held in the row's Tag, which is the very instance stored in
        /// _texts.Formats, so Remove and IndexOf in Delete and Edit find it.
        /// </summary>
        MepTextFormat? Selected() => (_formats.SelectedItem as ListBoxItem)?.Tag as MepTextFormat;

        /// <summary>
        /// Rebuilds all rows for the current group from _texts; called after every change, so the
        /// list never holds state of its own.
        /// </summary>
        void Fill()
        {
            // The selection is kept by name across the rebuild; after a delete or rename the old
            // name is gone and nothing stays selected.
            string? keep = Selected()?.Name;
            _formats.Items.Clear();
            MepTextFormat active = _texts.ActiveOf(Group);
            List<string> automatic = _texts.Automatic.TryGetValue(
                Group, out List<string>? a) ? a : [];
            foreach (MepTextFormat f in _texts.Of(Group))
            {
                MepTextFormat keepFormat = f;
                CheckBox tick = new()
                {
                    IsChecked = automatic.Contains(f.Name),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "Placed by Automatic Text"
                };
                // IsChecked is set before these handlers are attached, so building the row does
                // not call SetAutomatic; later clicks update the list at once.
                tick.Checked += (_, _) => SetAutomatic(keepFormat, true);
                tick.Unchecked += (_, _) => SetAutomatic(keepFormat, false);
                // The tick box docks left by default, the preview right, and the name, added last,
                // fills the space between.
                DockPanel row = new() { };
                row.Children.Add(tick);
                FrameworkElement shape = Preview(f, width: 260, height: 64);
                DockPanel.SetDock(shape, Dock.Right);
                row.Children.Add(shape);
                row.Children.Add(new TextBlock
                {
                    Text = (f == active ? "* " : "   ") + f.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = f == active ? FontWeights.SemiBold : FontWeights.Normal
                });
                _formats.Items.Add(new ListBoxItem
                    { Content = row, Tag = f, Padding = new Thickness(4, 2, 4, 2),
                      HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
            // If several rows share the name, the last match ends up selected.
            if (keep != null)
                foreach (ListBoxItem i in _formats.Items)
                    if ((i.Tag as MepTextFormat)?.Name == keep) _formats.SelectedItem = i;
            _status.Text = $"{_texts.Of(Group).Count()} format(s) for "
                + GroupTitle(Group).ToLowerInvariant() + ".";
        }

        /// <summary>
        /// Creates the group's list on first use, then removes every entry with this name before
        /// adding it back, so a name appears at most once; it keys by the format's own group.
        /// </summary>
        void SetAutomatic(MepTextFormat format, bool on)
        {
            if (!_texts.Automatic.TryGetValue(format.Group, out List<string>? list))
                _texts.Automatic[format.Group] = list = [];
            list.RemoveAll(n => n == format.Name);
            if (on) list.Add(format.Name);
        }

        /// <summary>
        /// Active is stored per group by name; Fill moves the asterisk and bold text to the new
        /// row.
        /// </summary>
        void SetActive()
        {
            if (Selected() is not { } f) return;
            _texts.Active[Group] = f.Name;
            Fill();
        }

        /// <summary>
        /// Names the clone with the first free suffix from (2): copying "Supply" while "Supply (2)"
        /// exists gives "Supply (3)"; copying "Supply (2)" gives "Supply (2) (2)".
        /// </summary>
        void Copy()
        {
            if (Selected() is not { } f) return;
            MepTextFormat copy = f.Clone();
            int n = 2;
            while (_texts.Find(Group, $"{f.Name} ({n})") != null) n++;
            copy.Name = $"{f.Name} ({n})";
            _texts.Formats.Add(copy);
            Fill();
        }

        /// <summary>
        /// Refuses to delete the last format of a group; when the deleted one was active its Active
        /// entry is removed, leaving ActiveOf to choose.
        /// </summary>
        void Delete()
        {
            if (Selected() is not { } f) return;
            if (_texts.Of(Group).Count() <= 1)
            {
                _status.Text = "A kind of part keeps at least one format.";
                return;
            }
            _texts.Formats.Remove(f);
            if (_texts.Active.TryGetValue(Group, out string? name) && name == f.Name)
                _texts.Active.Remove(Group);
            Fill();
        }

        void Edit(MepTextFormat? format)
        {
            // The starting template for a new format, a field suited to the group.
            string hint = Group switch
            {
                MepTextGroup.Opening => "{Opening size}",
                MepTextGroup.Cable => "{Cable type}",
                MepTextGroup.Switchboard => "{Switchboard code}",
                MepTextGroup.Luminaire or MepTextGroup.ElectricalDevice => "{Circuit}",
                MepTextGroup.LowCurrent => "{Host}",
                _ => "{Size}"
            };
            // The editor works on a clone, so cancelling it leaves the stored format unchanged.
            MepTextFormat work = format?.Clone()
                ?? new MepTextFormat { Group = Group, Name = "New format", Template = hint };
            // Anything other than true from the editor discards the work.
            if (MepTheme.Modal(new MepTextFormatWindow(work, _texts.Height) { Owner = this }) != true)
                return;
            if (format != null)
            {
                // Replaces the stored instance at its own index, so list order is kept.
                _texts.Formats[_texts.Formats.IndexOf(format)] = work;
                if (work.Name != format.Name)
                {
                    int m = 2;
                    string renamed = work.Name;
                    // Clashes are checked case-insensitively against every other format of the
                    // group: renaming to "supply" while "Supply" exists gives "supply (2)", then
                    // "supply (3)" if that is taken too.
                    while (_texts.Of(Group).Any(f => f != work && f.Name.Equals(work.Name, StringComparison.OrdinalIgnoreCase)))
                        work.Name = $"{renamed} ({m++})";
                    // Active and Automatic entries follow the rename, so the format stays active
                    // and ticked under its new name.
                    if (_texts.Active.TryGetValue(Group, out string? old) && old == format.Name)
                        _texts.Active[Group] = work.Name;
                    if (_texts.Automatic.TryGetValue(format.Group, out List<string>? list))
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] == format.Name) list[i] = work.Name;
                }
            }
            else
            {
                int n = 2;
                string name = work.Name;
                // A new format with a clashing name gets " (2)", " (3)"… on its base name until it
                // is unique in the group. A renamed edited format is handled the same way above.
                while (_texts.Find(Group, work.Name) != null)
                    work.Name = $"{name} ({n++})";
                _texts.Formats.Add(work);
            }
            Fill();
        }

        /// <summary>
        /// Reads formats from a .vmproj file or, for any other chosen file, from a drawing loaded
        /// through CadFileService.
        /// </summary>
        void Import()
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = "Vector MEP project or drawing (*.vmproj;*.dwg)|*.vmproj;*.dwg",
                Title = "Formats from another project"
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                MepProject source = dialog.FileName.EndsWith(".vmproj", StringComparison.OrdinalIgnoreCase)
                    ? MepProjectFile.Load(dialog.FileName)
                    : MepProject.Of(CadFileService.Load(dialog.FileName).Document);
                // ImportFormats gets a throwaway project wrapping _texts, so imported formats land
                // in the working copy and reach the project only on OK; its result is the count
                // shown.
                int added = MepCommands.ImportFormats(new MepProject { Texts = _texts }, source, Group);
                _status.Text = $"{added} format(s) imported from {System.IO.Path.GetFileName(dialog.FileName)}.";
                Fill();
            }
            catch (Exception exception) when (exception is System.IO.IOException
                or UnauthorizedAccessException or ArgumentException
                or System.Text.Json.JsonException or InvalidOperationException)
            {
                // Only the listed exception types end here; the status turns to the error colour
                // and any other exception propagates.
                _status.Text = "Not read: " + exception.Message;
                _status.Foreground = MepTheme.Error;
            }
        }

        /// <summary>The format's graphic: its sample text with baseline or frame, and, unless
        /// the text sits on its own section, the leader with its end symbol.</summary>
        internal static FrameworkElement Preview(MepTextFormat format, double width, double height)
        {
            // The canvas has a fixed size and clips, so a long sample is cut at its edge.
            Canvas canvas = new()
            {
                Width = width, Height = height, ClipToBounds = true,
                Background = Brushes.Transparent
            };
            List<string> lines = MepTextValues.Sample(format);
            // Row pitch is 1.35 times the font size: with height 64 and two lines, (64 − 14) / 2 /
            // 1.35 is about 18.5, capped at 16; three lines give about 12.3.
            double size = Math.Min(16, (height - 14) / Math.Max(lines.Count, 1) / 1.35);
            // Text starts at x 8 without a reference, or at 46 to leave room for the leader on the
            // left.
            double section = format.Reference == MepTextReference.None ? 8 : 46;
            double top = 6;
            Brush ink = MepTheme.Brush("Ui56.Text") as SolidColorBrush is { } brush
                ? brush : Brushes.Gainsboro;
            void Line(double x1, double y1, double x2, double y2)
            {
                canvas.Children.Add(new Line
                {
                    X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                    Stroke = ink, StrokeThickness = 1.0
                });
            }
            // The widest measured row sets the baseline length and the frame width.
            double width_ = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                TextBlock text = new() { Text = lines[i], FontSize = size, Foreground = ink };
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width_ = Math.Max(width_, text.DesiredSize.Width);
                Canvas.SetLeft(text, section);
                Canvas.SetTop(text, top + i * size * 1.35);
                canvas.Children.Add(text);
            }
            // line1 sits just under the first row (1.3 sizes below top, a bit less than the
            // pitch); line2 is the bottom of the last row.
            double line1 = top + size * 1.3;
            double line2 = top + lines.Count * size * 1.35;
            switch (format.Baseline)
            {
                case MepTextBaseline.FirstRow:
                    // Baselines reach 4 units past the text on both sides.
                    Line(section - 4, line1, section + width_ + 4, line1);
                    break;
                case MepTextBaseline.AllRows:
                    for (int i = 0; i < lines.Count; i++)
                        Line(section - 4, line1 + i * size * 1.35, section + width_ + 4, line1 + i * size * 1.35);
                    break;
                case MepTextBaseline.Rectangle:
                {
                    Rectangle rect = new()
                        { Width = width_ + 8, Height = line2 - top + 2, Stroke = ink, StrokeThickness = 1 };
                    Canvas.SetLeft(rect, section - 4);
                    Canvas.SetTop(rect, top - 1);
                    canvas.Children.Add(rect);
                    break;
                }
                case MepTextBaseline.Circle:
                {
                    // Diameter is the larger of the framed width and the text block height, plus
                    // 4: rows 40 wide with two 16-sized lines give line2 = 49.2, so d = max(48,
                    // 43.2) + 4 = 52, centred on the text block.
                    double d = Math.Max(width_ + 8, line2 - top) + 4;
                    Ellipse circle = new() { Width = d, Height = d, Stroke = ink, StrokeThickness = 1 };
                    Canvas.SetLeft(circle, section + width_ / 2 - d / 2);
                    Canvas.SetTop(circle, (top + line2) / 2 - d / 2);
                    canvas.Children.Add(circle);
                    break;
                }
            }
            if (format.Reference != MepTextReference.None)
            {
                // The leader runs from the left end of the first baseline, or from mid-height on
                // the rectangle's left side, to the end point (10, height − 6) near the
                // bottom-left corner.
                Line(section - 4, format.Baseline == MepTextBaseline.Rectangle
                    ? (top + line2) / 2 : line1, 10, height - 6);
                if (format.Symbol == MepTextSymbol.Dot)
                {
                    Ellipse dot = new() { Width = 5, Height = 5, Fill = ink };
                    // A 5 × 5 dot placed at 7.5 and height − 8.5 is centred on the leader's end
                    // point.
                    Canvas.SetLeft(dot, 7.5);
                    Canvas.SetTop(dot, height - 8.5);
                    canvas.Children.Add(dot);
                }
                if (format.Symbol == MepTextSymbol.Target)
                    Line(6, height - 10, 14, height - 2);
                if (format.Symbol == MepTextSymbol.Arrow)
                    canvas.Children.Add(new Polygon
                    {
                        Points = [new Point(10, height - 6), new Point(13, height - 15), new Point(18, height - 11)],
                        Fill = ink
                    });
            }
            // The frame and margin belong to the returned element, so callers place it like any
            // other control.
            return new Border
            {
                Child = canvas,
                BorderBrush = MepTheme.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(8, 1, 0, 1)
            };
        }
}
