/*
 * Edits a MepProject in place through a WPF window: a tree on the left lists setting pages, and
 * each node's Tag holds the Action that fills the page on the right. Most pages go through Table,
 * which builds a DataGrid over an ObservableCollection from Mirror and stores the grid, the
 * collection, a row factory and an optional _changed callback in fields that the Add, Delete, Up
 * and Down buttons read; Page clears those fields for pages without a list. Changing the tree
 * selection commits the grid's pending edit before the next page replaces it, and list pages whose
 * rows name tree branches rebuild those branches through BuildTreeKeeping after each add, delete
 * or move. Export writes the project out, while Import and Connect… replace _project with a
 * loaded, checked one and rebuild the tree. OK commits, derives each pipe series' Sizes from its
 * DNs, runs the check delegate and closes with DialogResult true, leaving Result, ConnectTo and
 * Disconnect for the caller to read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;

namespace VectorMEP.Ui;

/// <summary>
/// The project settings: storeys, layers, ventilation, piping, electrical and cable route settings,
/// each a page of its own on a tree.
/// </summary>
internal sealed class MepProjectWindow : Window
{
    /// <summary>
    /// The project is edited in place; ConnectFile and Import swap in a loaded object, so Result
    /// returns whichever project is current when the window closes.
    /// </summary>
    private MepProject _project;
    /// <summary>
    /// Returns a problem text, or null when the project is acceptable; ConnectFile runs it on a
    /// loaded file and Accept on the edited project before closing.
    /// </summary>
    private readonly Func<MepProject, string?> _check;
    /// <summary>
    /// Each node's Tag is either the Action that shows its page or null for a group header, and the
    /// selection handler in BuildTree only acts on the first kind.
    /// </summary>
    private readonly TreeView _tree;
    /// <summary>
    /// Pages set its Content; ShowTrayFittings and ShowProducts take the grid Table put here out
    /// again and wrap it in a larger layout.
    /// </summary>
    private readonly ContentControl _page;
    private readonly TextBlock _title;
    private readonly TextBlock _hint;
    /// <summary>
    /// Holds the fixed Add, Delete, Up and Down buttons; buttons a single page adds are tagged
    /// PageButton so that Page can remove them.
    /// </summary>
    private readonly StackPanel _listButtons;
    /// <summary>
    /// Refilled from the project's storeys each time its drop-down opens, so storeys added on the
    /// Storeys page are offered without reopening the window.
    /// </summary>
    private readonly ComboBox _active;
    /// <summary>
    /// Shows the last error from export, import, connect or the OK check; each of these clears it
    /// when it succeeds.
    /// </summary>
    private readonly TextBlock _error;
    /// <summary>
    /// The grid of the list page now shown, or null; set by Table, cleared by Page, and read by
    /// Add, Delete, Move and Commit.
    /// </summary>
    private DataGrid? _grid;
    /// <summary>
    /// The Mirror collection behind _grid; adding, removing or moving through it rewrites the
    /// project's own list.
    /// </summary>
    private IList? _items;
    /// <summary>
    /// Makes a new row for Add; the typed factory given to Table, wrapped so it can be stored
    /// without knowing the row type.
    /// </summary>
    private Func<object>? _create;
    /// <summary>
    /// Runs after each Add, Delete or Move; pages whose rows are also tree branches set it after
    /// calling Table, because Table's Page resets it to null.
    /// </summary>
    private Action? _changed;

    /// <summary>
    /// Read by the caller after the window closes; it can be a different object from the one passed
    /// in if a file was imported or connected.
    /// </summary>
    public MepProject Result => _project;
    /// <summary>
    /// Read through _project on every use, so it follows a project swapped in by Import or
    /// ConnectFile.
    /// </summary>
    private MepElectricalSettings Electrical => _project.Electrical;

    /// <summary>
    /// linked is the path of the project file the drawing is connected to, or null; state describes
    /// that file's freshness and picks the text ShowFile shows.
    /// </summary>
    public MepProjectWindow(MepProject project, string drawing, Func<MepProject, string?> check,
        string? linked = null, MepProjectFileState state = MepProjectFileState.None)
    {
        _project = project;
        _check = check;
        _linked = linked;
        _state = state;
        // An empty drawing name leaves the title without the trailing dash and name.
        Title = "Vector MEP – Project" + (drawing.Length > 0 ? " – " + drawing : "");
        Width = 1040; Height = 660;
        MinWidth = 760; MinHeight = 480;
        MepTheme.Apply(this);

        _tree = new TreeView { BorderThickness = new Thickness(0) };
        _page = new ContentControl();
        _title = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };
        _hint = MepTheme.Hint("");
        _listButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        _active = new ComboBox { MinWidth = 150 };
        _error = new TextBlock
        {
            Foreground = MepTheme.Error,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };

        // Build calls ShowFile, which reads _linked and _state, so those are assigned above first;
        // BuildTree then fills the tree, marks the root selected and fills the storey box.
        Content = Build();
        BuildTree();
    }

    /// <summary>
    /// Serves as the header of the tree node, as the title of its table page and as the constant
    /// BuildTreeKeeping and Refill match headers against, so the three always agree.
    /// </summary>
    private const string CableSeriesNode = "Trays and conduits";

    /// <summary>
    /// Trays, ladders, trunking and conduits are its branches, not more duct series among the rest.
    /// </summary>
    private TreeViewItem CableRoutesNode()
    {
        // A header with no page of its own (null action); its children carry the pages.
        var node = Node("Cable routes", null, expanded: true);
        node.Items.Add(Node("Systems", ShowCableSystems));
        // The series node both shows the series table and holds one child per cable route series,
        // filled once here and again by Refill after the table's rows change.
        var series = Node(CableSeriesNode, ShowCableSeries, expanded: true);
        FillCableSeries(series);
        node.Items.Add(series);
        return node;
    }

    /// <summary>
    /// Adds one child per series whose Carrier is not None; Refill also calls it after clearing the
    /// node, so it only appends.
    /// </summary>
    private void FillCableSeries(TreeViewItem node)
    {
        // The foreach variable is a fresh capture on each pass, so each child's lambda opens the
        // fittings of its own series.
        foreach (var series in _project.DuctSeries.Where(s => s.Carrier != MepCarrier.None))
            node.Items.Add(Node(series.Code + ": fittings", () => ShowTrayFittings(series)));
    }

    private void ShowCableSystems()
    {
        // The series codes are read once when the page opens; a cable series added afterwards
        // appears in the Series drop-down only after the page is shown again.
        var series = _project.DuctSeries.Where(s => s.Carrier != MepCarrier.None).Select(s => s.Code).Cast<object>().ToList();
        // The new system's code skips every code already in use among all systems, so with TR1 and
        // TR2 taken it is TR3; its series is the first cable series code, or empty when there is
        // none.
        Table("Cable route systems",
            "The systems of trays, ladders, trunking and conduits: their layer is VM-<code> in the system colour; VMTRAY starts with the system's series. A system whose code the drawing uses must keep its code.",
            Mirror(() => _project.Systems, s => MepSystemTypes.IsCarrier(s.Type)),
            () => new MepSystemDefinition
            {
                Code = Unique("TR", _project.Systems.Select(s => s.Code)),
                Name = "New cable route system",
                Type = MepSystemType.CableTray,
                Color = "8",
                Series = series.FirstOrDefault() as string ?? "",
                SizingMethod = "Standard",
                BalancingMethod = "Standard",
            },
            Text("Code", "Code", 70), Text("Name", "Name", 190), Text("Colour (1-255)", "Color", 90),
            Choice("Series", "Series", series, 120),
            Text("Linetype", "LineType", 100), Text("Classification", "Classification", 110),
            Text("SV1", "Sv1", 60), Text("SV2", "Sv2", 60), Text("SV3", "Sv3", 60));
    }

    private void ShowCableSeries()
    {
        // None is left out so the Kind drop-down can't turn a row into a plain duct or pipe
        // series, which this page's filter would then no longer keep.
        var carriers = Enum.GetValues<MepCarrier>().Where(k => k != MepCarrier.None).Cast<object>().ToList();
        var shapes = Enum.GetValues<MepSectionShape>().Cast<object>().ToList();
        // The sizes column goes through SizesConverter, so the list of doubles is edited as one
        // comma-separated text and a bad entry shows as a validation error.
        Table(CableSeriesNode, "Cable trays (perforated), ladders, trunking with a lid and conduits. Rectangular: the side lengths used for widths and heights; a conduit (round): its diameters. Cut length: the length straight pieces come in (VMSPLITSEG, and the couplers of the bill of materials). Each series' bends, branches, reducers and accessories are in its Fittings below.",
            Mirror(() => _project.DuctSeries, s => s.Carrier != MepCarrier.None),
            NewCableSeries,
            Text("Code", "Code", 100), Text("Name", "Name", 240), Choice("Kind", "Carrier", carriers, 90),
            Choice("Shape", "Shape", shapes, 100), Text("Material", "Material", 130),
            Number("Bend radius × D", nameof(MepDuctSeries.BendFactor)),
            Number("Cut length [mm]", nameof(MepDuctSeries.CutLength)),
            Number("Min. piece [mm]", nameof(MepDuctSeries.MinPiece)),
            new Column("Sizes [mm]", nameof(MepDuctSeries.Sizes), ColumnKind.Text, 300, Converter: new SizesConverter()));
        // A series without a bill of items gets the one of its kind.
        _changed = () =>
        {
            // NewCableSeries already gives each new row a bill, so this only fills series that
            // reach this page without one; the tree is then rebuilt so the Fittings children match
            // the rows.
            foreach (var series in _project.DuctSeries.Where(s => s.Carrier != MepCarrier.None && s.Fittings == null))
                series.Fittings = MepTrayFittings.For(series.Carrier);
            // Keeps this table and its list state shown while the branch under the series node is
            // refilled.
            BuildTreeKeeping();
        };
    }

    /// <summary>
    /// Rows added on the cable series page come from here: a tray whose code is the next free CT-n,
    /// such as CT-3 when CT-1 and CT-2 exist.
    /// </summary>
    private MepDuctSeries NewCableSeries()
    {
        var series = new MepDuctSeries
        {
            Code = Unique("CT-", _project.DuctSeries.Select(s => s.Code)),
            Name = "New cable tray",
            Carrier = MepCarrier.Tray,
            Shape = MepSectionShape.Rectangular,
            Material = "Galvanised steel",
            CutLength = 3000,
            Sizes = new List<double> { 60, 100, 150, 200, 300, 400, 500, 600 },
        };
        // The bill of items is made for the series' carrier at once, so its Fittings page has
        // something to show before the kind is changed.
        series.Fittings = MepTrayFittings.For(series.Carrier);
        return series;
    }

    /// <summary>
    /// Builds the grid through Table, then reworks it: a picture column is put in front, the Item
    /// column is swapped for one with words, and a panel of bend, branch and reducer pickers is
    /// docked above it.
    /// </summary>
    private void ShowTrayFittings(MepDuctSeries series)
    {
        // A series without a bill gets its carrier's default here and keeps it, so edits made on
        // this page are stored on the series.
        var fittings = series.Fittings ?? (series.Fittings = MepTrayFittings.For(series.Carrier));
        var kinds = Enum.GetValues<MepTrayItem>().Cast<object>().ToList();
        // Table builds the grid with five columns and puts it in _page; the code below takes it
        // back out, which is why it checks the page's content is a DataGrid.
        Table($"{series.Code}: fittings and accessories",
            "Above: the bends, branches and reducers VMTRAY draws in this series (Cable Tray Options may choose others for a route). Below: what the series is bought as. Drawn fittings take the code and name of their line; couplers are counted at every joint (pieces of the cut length and fitting ends), supports and earth bonds one every Per m of straight run (at least one per run), covers and dividers Per m for every metre. Untick In use for what is not bought.",
            Mirror(() => fittings.Items, _ => true),
            () => new MepTrayAccessory { Item = MepTrayItem.Support, Name = MepTrayFittings.NameOf(MepTrayItem.Support, series.Carrier), Per = 1.5 },
            Choice("Item", "Item", kinds, 130), Text("Code", "Code", 120), Text("Name", "Name", 260),
            Number("Per [m]", nameof(MepTrayAccessory.Per)), Check("In use", nameof(MepTrayAccessory.InUse)));

        // Each row shows its item's picture.
        if (_page.Content is not DataGrid grid) return;
        // The picture is drawn per row from the Item value through ItemPicture, which also reads
        // the series' fittings, so a changed bend or branch style shows once the rows refresh.
        var pictures = new FrameworkElementFactory(typeof(ContentPresenter));
        pictures.SetBinding(ContentPresenter.ContentProperty,
            new Binding(nameof(MepTrayAccessory.Item)) { Converter = new ItemPicture(fittings) });
        // Inserted at index 0, which pushes the Item drop-down Table made from index 0 to index 1.
        grid.Columns.Insert(0, new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(76),
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = pictures },
        });
        // The Item column names each kind in words.
        var kindItems = Enum.GetValues<MepTrayItem>()
            .Select(k => new ItemKind(k, KindText(k))).ToList();
        // Replaces the plain Item drop-down, now at index 1, with one that shows ItemKind texts
        // but writes the enum value back through SelectedValuePath.
        grid.Columns[1] = new DataGridComboBoxColumn
        {
            Header = "Item",
            Width = new DataGridLength(170),
            ItemsSource = kindItems,
            SelectedValuePath = nameof(ItemKind.Value),
            DisplayMemberPath = nameof(ItemKind.Text),
            SelectedValueBinding = new Binding(nameof(MepTrayAccessory.Item)) { Mode = BindingMode.TwoWay },
        };
        // Rows are made tall enough for the 76-wide picture column.
        grid.RowHeight = 50;

        // The panel above the table: the bends, branches and reducers the series draws.
        var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Round sections are conduits; they get no bend pickers and no reducer picker below.
        var round = series.Shape == MepSectionShape.Round;
        // A conduit bends on its own radius (Bend radius × D), not on a set of elbows.
        if (!round) panel.Children.Add(BendGroup("Horizontal bends", false, fittings, grid));
        // Vertical bends keep their own style and radius, separate from the horizontal ones.
        if (!round) panel.Children.Add(BendGroup("Vertical bends", true, fittings, grid));
        // Only square and angled branches are offered; any other stored Branch value is shown as
        // square, because PictureBox requires the current value to be one of the kinds it lists.
        var tees = PictureBox(new[] { MepTeeType.Square, MepTeeType.Angled },
            k => MepTrayPictures.Branch(k, false), k => k == MepTeeType.Angled ? "Branch at 45°" : "Branch square (T)",
            fittings.Branch == MepTeeType.Angled ? MepTeeType.Angled : MepTeeType.Square,
            k => { fittings.Branch = k; Redraw(grid); });
        // Groups the branch picker and, for non-round series, the reducer picker side by side
        // under one section.
        var branches = new StackPanel { Orientation = Orientation.Horizontal };
        branches.Children.Add(Labelled("T and X", tees));
        if (!round)
        {
            // Every reducer kind is offered, so the series' current Reducer is always among the
            // pictures; each pick writes it and refreshes the grid's pictures.
            var reducer = PictureBox(Enum.GetValues<MepTrayReducer>(),
                MepTrayPictures.Reducer,
                r => r switch { MepTrayReducer.Left => "Left side straight", MepTrayReducer.Right => "Right side straight", _ => "Centred (both sides in)" },
                fittings.Reducer, r => { fittings.Reducer = r; Redraw(grid); });
            var reducerLabel = Labelled("Reducer", reducer);
            reducerLabel.Margin = new Thickness(10, 0, 0, 0);
            branches.Children.Add(reducerLabel);
        }
        // The section title drops "reducers" for conduits, which have no reducer picker.
        var branchPanel = MepTheme.Section(round ? "Branches" : "Branches and reducers", branches);
        branchPanel.Margin = new Thickness(0, 0, 8, 0);
        panel.Children.Add(branchPanel);
        // A conduit's bends follow its series' radius.
        if (round) panel.Children.Add(new TextBlock
        {
            Text = "A conduit bends on its series' radius (Trays and conduits, Bend radius × D).",
            Foreground = MepTheme.Muted, VerticalAlignment = VerticalAlignment.Center, Width = 220, TextWrapping = TextWrapping.Wrap,
        });
        _page.Content = null;   // the table the page holds moves into the panel below
        // A DockPanel's last child fills the rest, so the grid takes the space left under the
        // panel.
        var page = new DockPanel();
        DockPanel.SetDock(panel, Dock.Top);
        page.Children.Add(panel);
        page.Children.Add(grid);
        _page.Content = page;
    }

    /// <summary>
    /// One kind of bend: its pictures to pick from and the inner radius typed beside them.
    /// </summary>
    private UIElement BendGroup(string title, bool vertical, MepTrayFittings fittings, DataGrid grid)
    {
        // Shows the stored radius of this bend direction with up to two decimals in the invariant
        // culture, so 12.5 shows as "12.5" and 40 as "40".
        var radius = new TextBox
        {
            Width = 60, VerticalContentAlignment = VerticalAlignment.Center,
            Text = (vertical ? fittings.VerticalRadius : fittings.HorizontalRadius).ToString("0.##", CultureInfo.InvariantCulture),
        };
        // The value is only read when the box loses focus; a comma is taken as the decimal point,
        // so "12,5" stores 12.5.
        radius.LostFocus += (_, _) =>
        {
            // Text that does not parse, such as "1,234.5" after the comma becomes a point, or a
            // negative number puts the stored radius back in the box instead of writing it.
            if (!double.TryParse(radius.Text.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0)
                radius.Text = (vertical ? fittings.VerticalRadius : fittings.HorizontalRadius).ToString("0.##", CultureInfo.InvariantCulture);
            else if (vertical) fittings.VerticalRadius = value; else fittings.HorizontalRadius = value;
        };
        // The bend style of this direction; it picks the selected picture and whether the radius
        // box is enabled.
        var current = vertical ? fittings.VerticalBend : fittings.HorizontalBend;
        // The out row is the horizontal strip holding the picture box, so the radius column can be
        // added beside it.
        var row = PictureGroup(title, Enum.GetValues<MepTrayBend>(),
            k => MepTrayPictures.Bend(k, vertical), k => k == MepTrayBend.Mitred ? "Square corner (mitred)" : "Swept on the inner radius",
            current, k => { if (vertical) fittings.VerticalBend = k; else fittings.HorizontalBend = k;
                // Picking a style writes the matching direction, enables the radius box only for
                // swept bends, and redraws the grid so bend item pictures follow.
                radius.IsEnabled = k == MepTrayBend.Radius; Redraw(grid); }, out var pictures);
        // Sets the box's starting state to match the stored style, since the picker's handler only
        // runs on later picks.
        radius.IsEnabled = current == MepTrayBend.Radius;
        var sizeColumn = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Width = 76 };
        sizeColumn.Children.Add(MepTheme.Label("Inner R [mm]"));
        sizeColumn.Children.Add(radius);
        // The note ties the value 0 to a radius of half the size.
        sizeColumn.Children.Add(new TextBlock { Text = "0: half the size", Foreground = MepTheme.Muted, FontSize = 10.5, TextWrapping = TextWrapping.Wrap });
        // Appended to the same strip as the picture box, so the radius sits to the right of the
        // pictures inside the section.
        pictures.Children.Add(sizeColumn);
        return row;
    }

    /// <summary>
    /// Same as the overload below, for callers that have nothing to add beside the picture box.
    /// </summary>
    private UIElement PictureGroup<T>(string title, IEnumerable<T> kinds, Func<T, Canvas> draw, Func<T, string> name,
        T current, Action<T> chosen) where T : struct, Enum
        => PictureGroup(title, kinds, draw, name, current, chosen, out _);

    /// <summary>
    /// Wraps a PictureBox in a titled section and hands back the inner horizontal row, so a caller
    /// can put more controls next to the box.
    /// </summary>
    private UIElement PictureGroup<T>(string title, IEnumerable<T> kinds, Func<T, Canvas> draw, Func<T, string> name,
        T current, Action<T> chosen, out StackPanel row) where T : struct, Enum
    {
        // The selection and pick behaviour all come from PictureBox; this method only lays it out.
        var box = PictureBox(kinds, draw, name, current, chosen);
        row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        var panel = MepTheme.Section(title, row);
        panel.Margin = new Thickness(0, 0, 8, 0);
        return panel;
    }

    /// <summary>
    /// A small muted caption stacked above the content, used for the pickers inside the branches
    /// section.
    /// </summary>
    private static StackPanel Labelled(string label, UIElement content)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Foreground = MepTheme.Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>A drop-down of pictures, one per kind, with the kind's name as its tooltip; picking one calls chosen(kind).</summary>
    private static ComboBox PictureBox<T>(IEnumerable<T> kinds, Func<T, Canvas> draw, Func<T, string> name,
        T current, Action<T> chosen) where T : struct, Enum
    {
        // Sized to show one 64 by 44 picture at a time in the closed box.
        var box = new ComboBox
        {
            Width = 104, Height = 58,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Each item's Tag keeps its enum value, which the selection handler reads back.
        foreach (var kind in kinds)
        {
            var panel = new Grid { Width = 64, Height = 44 };
            // draw is called once per kind here, so each item holds its own Canvas.
            panel.Children.Add(draw(kind));
            box.Items.Add(new ComboBoxItem
            {
                Content = panel, Tag = kind, ToolTip = name(kind),
                Padding = new Thickness(4), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            });
        }
        // The current value must be one of the kinds, or First throws; the selection is set before
        // the handler is attached, so opening the page does not call chosen.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().First(i => EqualityComparer<T>.Default.Equals((T)i.Tag, current));
        box.SelectionChanged += (_, _) =>
        {
            // Skips selection changes that leave no item selected.
            if (box.SelectedItem is ComboBoxItem { Tag: T kind })
            {
                chosen(kind);
                // The closed box's tooltip follows the pick, so hovering shows the name of the
                // picture shown.
                box.ToolTip = name(kind);
            }
        };
        // Starts the box's own tooltip on the current kind's name; each item keeps its own tooltip
        // as well.
        box.ToolTip = name(current);
        return box;
    }

    /// <summary>
    /// One Item drop-down entry: the value written to the row and the words shown for it.
    /// </summary>
    private sealed record ItemKind(MepTrayItem Value, string Text);

    /// <summary>
    /// Holds the series' fittings, so an item's picture can follow the bend, branch and reducer
    /// styles chosen above the grid.
    /// </summary>
    private sealed class ItemPicture(MepTrayFittings fittings) : IValueConverter
    {
        /// <summary>
        /// Anything that is not a tray item yields null, leaving the cell empty.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is MepTrayItem kind ? MepTrayPictures.Item(kind, fittings) : null!;
        /// <summary>
        /// The picture column is read-only, so only one direction is needed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Every value not named in an arm falls to the last one and reads as an earth bond.
    /// </summary>
    private static string KindText(MepTrayItem item) => item switch
    {
        MepTrayItem.HorizontalBend => "Horizontal bend",
        MepTrayItem.VerticalBendUp => "Vertical bend, inside",
        MepTrayItem.VerticalBendDown => "Vertical bend, outside",
        MepTrayItem.Tee => "T-branch",
        MepTrayItem.Cross => "X-branch",
        MepTrayItem.Reducer => "Reducer",
        MepTrayItem.EndCap => "End plate / cap",
        MepTrayItem.Coupler => "Coupler (per joint)",
        MepTrayItem.Support => "Support (every Per m)",
        MepTrayItem.Cover => "Cover (m)",
        MepTrayItem.Divider => "Divider (m)",
        _ => "Earth bond (every Per m)",
    };

    /// <summary>Commits the edits and refreshes the grid's rows.</summary>
    private void Redraw(DataGrid grid)
    {
        // A cell still being edited is written first, so refreshing the rows does not throw it
        // away.
        Commit();
        // Refreshing re-runs the picture converter for each row, so bend and branch pictures
        // follow the styles just picked.
        grid.Items.Refresh();
    }

    /// <summary>
    /// Lays out the window: tree with storey and file controls on the left, page with title, hint
    /// and list buttons on the right, and the error line with OK and Cancel across the bottom.
    /// </summary>
    private FrameworkElement Build()
    {
        // Columns: 250 for the tree, a 14 gap, and the rest for the page; rows: the page area,
        // then the auto-sized bottom bar.
        var root = new Grid { Margin = new Thickness(14) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Left: the tree, and below it the active storey and the project file.
        var left = new DockPanel();
        // Docked at the bottom of the left side so the tree fills what remains above it.
        var below = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        below.Children.Add(MepTheme.Label("Active storey"));
        // Refilling on open picks up storeys added, renamed or removed on the Storeys page.
        _active.DropDownOpened += (_, _) => FillActive();
        // FillActive clears the items, which briefly leaves no selection; the string test skips
        // that case, so the project's active storey is not changed by it.
        _active.SelectionChanged += (_, _) =>
        {
            if (_active.SelectedItem is string name) _project.ActiveStorey = name;
        };
        below.Children.Add(_active);
        // Export and import of the whole project.
        var transfer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // Export writes a .vmproj.json copy and leaves the drawing's project and file link as they
        // are.
        var export = new Button { Content = "Export…" };
        export.Padding = new Thickness(10, 0, 10, 0);
        export.Height = 26;
        export.ToolTip = "Saves the project as a .vmproj.json file";
        export.Click += (_, _) => Export();
        var import = new Button { Content = "Import…" };
        import.Padding = new Thickness(10, 0, 10, 0);
        import.Height = 26;
        import.Margin = new Thickness(8, 0, 0, 0);
        import.ToolTip = "Replaces the settings with a .vmproj.json file (checked first)";
        import.Click += (_, _) => Import();
        // Export first, Import to its right.
        transfer.Children.Add(export);
        transfer.Children.Add(import);
        below.Children.Add(transfer);
        below.Children.Add(MepTheme.Label("Project file", 12));
        // _file is a field built at declaration, so it exists before Build runs; ShowFile sets its
        // text.
        below.Children.Add(_file);
        var links = new StackPanel { Orientation = Orientation.Horizontal };
        // New… only records a path; the comment in NewFile says when the file is written.
        var create = new Button { Content = "New…" };
        create.Padding = new Thickness(10, 0, 10, 0);
        create.Height = 26;
        create.ToolTip = "Saves this project as a new .vmproj file and connects the drawing to it";
        create.Click += (_, _) => NewFile();
        // Connect… loads and checks a file before it replaces the edited project.
        var connect = new Button { Content = "Connect…" };
        connect.Padding = new Thickness(10, 0, 10, 0);
        connect.Height = 26;
        connect.Margin = new Thickness(8, 0, 0, 0);
        connect.ToolTip = "Takes the project of a .vmproj file (checked first) and connects the drawing to it";
        connect.Click += (_, _) => ConnectFile();
        // Disconnect is only recorded here; it also drops a pending New… or Connect… choice, and
        // ShowFile reports the result.
        _disconnect.Click += (_, _) =>
        {
            Disconnect = true;
            ConnectTo = null;
            ShowFile();
        };
        links.Children.Add(create);
        links.Children.Add(connect);
        links.Children.Add(_disconnect);
        below.Children.Add(links);
        // Sets the starting status text and whether Disconnect is enabled.
        ShowFile();
        DockPanel.SetDock(below, Dock.Bottom);
        left.Children.Add(below);
        // Added last, so the bordered tree fills the space above the storey and file controls.
        left.Children.Add(new Border { BorderBrush = MepTheme.Line, BorderThickness = new Thickness(1), Child = _tree });
        root.Children.Add(left);

        // Right: the page and its buttons.
        var right = new DockPanel();
        // Title and hint share a stack at the top of the page.
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(_title);
        top.Children.Add(_hint);
        DockPanel.SetDock(top, Dock.Top);
        right.Children.Add(top);
        // The list button bar sits under the page; it is hidden on pages without a list.
        DockPanel.SetDock(_listButtons, Dock.Bottom);
        right.Children.Add(_listButtons);
        // The page host is added last, so it fills what is left between the title and the list
        // buttons.
        right.Children.Add(_page);
        Grid.SetColumn(right, 2);
        root.Children.Add(right);

        // The buttons of a table page.
        foreach (var (text, action) in new (string, Action)[] { ("Add", Add), ("Delete", Delete), ("Up", () => Move(-1)), ("Down", () => Move(1)) })
        {
            // These four carry no Tag, so Page never removes them; page buttons are inserted after
            // Add, at index 1.
            var button = new Button { Content = text, MinWidth = 72, Height = 26, Margin = new Thickness(0, 0, 8, 0) };
            // Each button runs its action from the tuple; Up passes -1 and Down +1 to Move.
            button.Click += (_, _) => action();
            _listButtons.Children.Add(button);
        }

        // Bottom: the error and OK / Cancel.
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        // OK does not close by itself: Accept only sets DialogResult when the check finds no
        // problem.
        var ok = MepTheme.Button("OK", 88, primary: true);
        ok.Click += (_, _) => Accept();
        var cancel = MepTheme.Button("Cancel", 88, cancel: true);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        bottom.Children.Add(buttons);
        // The error text fills the width left of the buttons and wraps.
        bottom.Children.Add(_error);
        Grid.SetRow(bottom, 1);
        Grid.SetColumnSpan(bottom, 3);
        root.Children.Add(bottom);

        return root;
    }

    /// <summary>
    /// Fills the tree from the current _project; ConnectFile and Import call it again after
    /// swapping the project, so node lambdas point at the new project's objects.
    /// </summary>
    private void BuildTree()
    {
        // Clearing first lets a second call replace every node instead of adding a second tree.
        _tree.Items.Clear();
        var root = Node("Project", ShowInfo, expanded: true);
        root.Items.Add(Node("Drawings", ShowDrawings));
        root.Items.Add(Node("Storeys", ShowStoreys));
        // Ventilation is built here but added after Variable sets, so the root reads Drawings,
        // Storeys, Layers, Variable sets, Ventilation, Piping, Electrical, Cable routes.
        var ventilation = Node("Ventilation", null, expanded: true);
        root.Items.Add(Node("Layers", ShowLayers));
        var vocabularies = Node("Variable sets", null, expanded: true);
        // The lambda reads _project when the node is selected, so it uses the project's list at
        // that time.
        vocabularies.Items.Add(Node("Installation codes", () => ShowCodes("Installation codes",
            "Where a part is mounted: Options and the Properties palette offer these codes; IFC exports them.",
            _project.InstallationCodes)));
        vocabularies.Items.Add(Node("Status", () => ShowCodes("Status",
            "What happens to a part: new, existing, to be removed… Options and the Properties palette offer these codes; IFC exports them.",
            _project.Statuses)));
        root.Items.Add(vocabularies);
        ventilation.Items.Add(Node("Systems", () => ShowSystems(false)));
        ventilation.Items.Add(Node("Duct series", () => ShowSeries(false)));
        ventilation.Items.Add(Node("Insulation series", ShowInsulation));
        var sizing = Node("Sizing methods", ShowSizing, expanded: true);
        // One child per sizing method, each opening its criteria; Refill rebuilds these after the
        // methods table changes.
        foreach (var method in _project.SizingMethods)
            sizing.Items.Add(Node(method.Name, () => ShowCriteria(method)));
        ventilation.Items.Add(sizing);
        ventilation.Items.Add(Node("Balancing methods", ShowBalancing));
        var parts = Node("Parts", null);
        // Ventilation parts are the product classes that are neither piping nor electrical.
        foreach (var info in MepProductClasses.All.Where(x => !x.Piping && !x.Electrical))
            parts.Items.Add(Node(info.Title, () => ShowProducts(info.Class)));
        ventilation.Items.Add(parts);
        // The losses object is shown as a form of its writable double properties by
        // ShowProperties.
        ventilation.Items.Add(Node("Pressure losses", () =>
            ShowProperties("Ventilation pressure losses",
                "Local loss coefficients ζ of the fittings and the default pressure drops of components without a product.",
                _project.LocalLosses)));
        root.Items.Add(ventilation);
        var piping = Node("Piping", null, expanded: true);
        piping.Items.Add(Node("Systems", () => ShowSystems(true)));
        var pipeParts = Node("Parts", null);
        foreach (var info in MepProductClasses.All.Where(x => x.Piping))
            pipeParts.Items.Add(Node(info.Title, () => ShowProducts(info.Class)));
        piping.Items.Add(pipeParts);
        // The pipe series node shows the series table and has one child per pipe series for its
        // sizes.
        var pipeSeries = Node("Pipe series", () => ShowSeries(true), expanded: true);
        foreach (var series in _project.DuctSeries.Where(s => s.Pipe))
            pipeSeries.Items.Add(Node(series.Code, () => ShowPipeSizes(series)));
        piping.Items.Add(pipeSeries);
        piping.Items.Add(Node("Pressure losses", () => ShowProperties("Piping pressure losses",
            "Local loss coefficients ζ of pipe fittings.", _project.PipeLosses)));
        root.Items.Add(piping);
        // Electrical and cable route branches are built by their own methods, which Refill partly
        // repeats later.
        root.Items.Add(ElectricalNode());
        root.Items.Add(CableRoutesNode());
        _tree.Items.Add(root);
        // Group headers have no Action in their Tag and are ignored; for a page node, the grid
        // being left is committed first so a cell in edit is not lost when the page is replaced.
        _tree.SelectedItemChanged += (_, _) =>
        {
            if (_tree.SelectedItem is TreeViewItem { Tag: Action show })
            {
                Commit();
                show();
            }
        };
        // The root's page is the project information, the starting page.
        root.IsSelected = true;
        // Fills the storey box so the active storey shows before the drop-down is first opened.
        FillActive();
    }

    /// <summary>
    /// Tag holds the page action, or null for a node that only groups others.
    /// </summary>
    private static TreeViewItem Node(string text, Action? show, bool expanded = false) =>
        new() { Header = text, Tag = show, IsExpanded = expanded };

    /// <summary>
    /// Lists storey names and reselects the project's current storey; a name not in the list leaves
    /// nothing selected.
    /// </summary>
    private void FillActive()
    {
        // Read before clearing, since clearing the items changes the selection.
        var current = _project.Storey.Name;
        _active.Items.Clear();
        foreach (var storey in _project.Storeys) _active.Items.Add(storey.Name);
        _active.SelectedItem = current;
    }

    /// <summary>
    /// The status line of the project file link, written by ShowFile.
    /// </summary>
    private readonly TextBlock _file = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// Enabled only while there is a link or pending connection to drop; ShowFile sets that.
    /// </summary>
    private readonly Button _disconnect = new()
    {
        Content = "Disconnect", Padding = new Thickness(10, 0, 10, 0), Height = 26, Margin = new Thickness(8, 0, 0, 0),
        ToolTip = "The drawing leaves the project file and keeps its own copy",
    };
    /// <summary>
    /// Path of the connected project file when the window opened, or null when the project lives in
    /// the drawing only.
    /// </summary>
    private readonly string? _linked;
    private readonly MepProjectFileState _state;
    /// <summary>
    /// Path picked with New… or Connect…, or null; Disconnect clears it.
    /// </summary>
    public string? ConnectTo { get; private set; }
    /// <summary>
    /// Set by the Disconnect button; New… and Connect… set it back to false.
    /// </summary>
    public bool Disconnect { get; private set; }

    /// <summary>The project's information and its plan symbol series.</summary>
    private void ShowInfo()
    {
        // Page clears the list state, so the list buttons are hidden on this form.
        Page("Project", "The project's information; the settings are in the branches below. They are kept in the drawing (dictionary VECTORMEP).");
        var panel = new Grid
        {
            MaxWidth = 520,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        var row = 0;
        // Each pair is a label and the property path on the project the box binds to.
        foreach (var (label, path) in new[] { ("Name", "Name"), ("Number", "Number"), ("Designer", "Designer") })
        {
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            var text = MepTheme.Label(label);
            Grid.SetRow(text, row);
            panel.Children.Add(text);
            var box = new TextBox { VerticalAlignment = VerticalAlignment.Center };
            // PropertyChanged updates the project on every keystroke, so the value is stored even
            // if the window closes straight from this box.
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Source = _project, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            panel.Children.Add(box);
            row++;
        }
        // A last row for the plan symbol series picker.
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        var symbolText = MepTheme.Label("Plan symbols");
        Grid.SetRow(symbolText, row);
        panel.Children.Add(symbolText);
        var series = new ComboBox { VerticalAlignment = VerticalAlignment.Center, Width = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The Tag keeps the raw series name; only the shown text of GEN gets the added word.
        foreach (var name in MepSymbols.Series)
            series.Items.Add(new ComboBoxItem { Content = name == "GEN" ? "GEN (generic)" : name, Tag = name });
        // The match ignores case; when the project names no listed series, nothing is selected and
        // the stored value stays until a pick is made.
        series.SelectedItem = series.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => ((string)i.Tag).Equals(_project.SymbolSeries, StringComparison.OrdinalIgnoreCase));
        // Writes the picked series' raw name to the project.
        series.SelectionChanged += (_, _) =>
        {
            if ((series.SelectedItem as ComboBoxItem)?.Tag is string name)
                _project.SymbolSeries = name;
        };
        Grid.SetRow(series, row);
        Grid.SetColumn(series, 1);
        panel.Children.Add(series);
        _page.Content = panel;
    }
    /// <summary>The project's storeys, one row each; the active one is picked beside the tree.</summary>
    private void ShowStoreys()
    {
        // A new storey sits on the top of the highest one: storeys at 0 with height 3000 and at
        // 3000 with height 3200 give a new floor level of 6200; the first storey starts at 0.
        Table("Storeys", "Each storey's floor level (mm) is where the heights typed in Vector MEP commands start from on that storey.",
            Mirror(() => _project.Storeys, _ => true),
            () => new MepStorey
            {
                Name = Unique("Level ", _project.Storeys.Select(s => s.Name)),
                Elevation = _project.Storeys.Count == 0 ? 0 : _project.Storeys.Max(s => s.Elevation + s.Height),
                Height = 3000,
            },
            Text("Name", "Name", 160),
            Number("Floor level [mm]", nameof(MepStorey.Elevation)),
            Number("Height [mm]", nameof(MepStorey.Height)),
            Number("Origin X [mm]", nameof(MepStorey.X)),
            Number("Origin Y [mm]", nameof(MepStorey.Y)));
    }

    /// <summary>
    /// The drawings connected to the project file, each with its active storey.
    /// </summary>
    private void ShowDrawings()
    {
        // The list here is read-only; the hint says how drawings get into it.
        Page("Drawings", "The drawings connected to the project file, each with its active storey. A drawing joins the list when it saves its project with the file connected (New… or Connect… below).");
        // A read-only grid over a copy of the drawings list, bound by the names File and Storey.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 26, ItemsSource = _project.Drawings.ToList(),
        };
        // The drawing column takes the width left after the fixed storey column.
        grid.Columns.Add(new DataGridTextColumn { Header = "Drawing", Binding = new Binding("File"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Active storey", Binding = new Binding("Storey"), Width = new DataGridLength(160) });
        MepTheme.CenterCells(grid);
        // With no drawings the page shows a hint instead of an empty grid.
        _page.Content = _project.Drawings.Count == 0
            ? MepTheme.Hint("No drawings yet: the project is not in a project file, or no drawing has saved to it.")
            : grid;
    }
    /// <summary>The air or the water systems; the ductwork layer is VM-&lt;Code&gt; in the system's colour and linetype.</summary>
    private void ShowSystems(bool water)
    {
        // Only the types of this page's domain; cable route types have their own page.
        var kinds = Enum.GetValues<MepSystemType>().Where(t => MepSystemTypes.IsWater(t) == water && !MepSystemTypes.IsCarrier(t)).Cast<object>().ToList();
        // Cable route series are offered on their own page.
        var series = _project.DuctSeries.Where(s => s.Pipe == water && s.Carrier == MepCarrier.None).Select(s => s.Code).Cast<object>().ToList();
        // An empty first choice lets a system have no insulation.
        var insulations = new[] { "" }.Cast<object>().Concat(_project.Insulation.Select(i => i.Code)).ToList();
        // Sizing and balancing methods are picked by name, so renaming a method leaves systems
        // that named it pointing at the old name.
        var methods = _project.SizingMethods.Select(m => m.Name).Cast<object>().ToList();
        var balancings = _project.BalancingMethods.Select(m => m.Name).Cast<object>().ToList();
        // Columns shared by both domains, in their shown order; domain-specific ones are appended
        // below.
        var columns = new List<Column>
        {
            Text("Code", "Code", 70), Text("Name", "Name", 150), Choice("Type", "Type", kinds, 120),
            Text("Colour (1-255)", "Color", 90), Choice("Series", "Series", series, 100),
            Choice("Insulation", "Insulation", insulations, 90), Choice("Sizing method", "SizingMethod", methods, 110),
            Choice("Balancing method", "BalancingMethod", balancings, 120),
        };
        // Water systems add their temperature and a pair partner; air systems add their density
        // instead.
        if (water)
        {
            columns.Add(Number("Temperature [°C]", nameof(MepSystemDefinition.Temperature)));
            // The pair choices are an empty entry and the codes of all water systems, read once
            // when the page opens.
            columns.Add(Choice("Pair", "Pair", new[] { "" }.Cast<object>()
                    .Concat(_project.Systems.Where(s => MepSystemTypes.IsWater(s.Type)).Select(s => s.Code)).ToList(),
                70));
        }
        else columns.Add(Number("Air density [kg/m³]", nameof(MepSystemDefinition.Density)));
        // The linetype, classification and the three system variables follow the domain columns.
        columns.Add(Text("Linetype", "LineType", 90));
        columns.Add(Text("Classification", "Classification", 100));
        columns.Add(Text("SV1", "Sv1", 60));
        columns.Add(Text("SV2", "Sv2", 60));
        columns.Add(Text("SV3", "Sv3", 60));
        columns.Add(Check("Sizing", nameof(MepSystemDefinition.AllowSizing)));
        columns.Add(Check("Balancing", nameof(MepSystemDefinition.AllowBalancing)));
        // The mirror keeps the systems of this domain that are not cable routes, so air, water and
        // cable route systems share one project list but show on separate pages.
        Table(water ? "Piping systems" : "Ventilation systems",
            water ? "Water systems: flow and return pairs give the temperature difference of the terminals. A system whose code the drawing uses must keep its code."
                  : "Air systems: their layer is VM-<code> in the system colour. A system whose code the drawing uses must keep its code.",
            Mirror(() => _project.Systems, s => MepSystemTypes.IsWater(s.Type) == water && !MepSystemTypes.IsCarrier(s.Type)),
            () => NewSystem(water), columns.ToArray());
    }
    /// <summary>
    /// New systems for the air and water pages; each default comes from an existing system of the
    /// domain, else the first matching list entry, else empty.
    /// </summary>
    private MepSystemDefinition NewSystem(bool water)
    {
        // A new system begins from an existing one of its domain, so its pickers mean something.
        var basis = _project.Systems.FirstOrDefault(s => MepSystemTypes.IsWater(s.Type) == water);
        // Codes are the next free A-n or W-n, checked against every system code, so with A1 taken
        // a new air system is A2.
        return new MepSystemDefinition
        {
            Code = Unique(water ? "W" : "A", _project.Systems.Select(s => s.Code)), Name = "New system",
            Type = water ? MepSystemType.HeatingFlow : MepSystemType.SupplyAir, Color = "4",
            Series = basis?.Series
                     ?? _project.DuctSeries.FirstOrDefault(s => s.Pipe == water)?.Code ?? "",
            Insulation = basis?.Insulation ?? "",
            SizingMethod = basis?.SizingMethod ?? _project.SizingMethods.FirstOrDefault()?.Name ?? "",
            BalancingMethod = basis?.BalancingMethod ?? _project.BalancingMethods.FirstOrDefault()?.Name ?? "",
            Temperature = water ? 70 : 0,
        };
    }
    /// <summary>Duct or pipe series; a pipe series keeps its sizes under its own branch.</summary>
    private void ShowSeries(bool pipe)
    {
        // Offered on the duct page only, as the section shape.
        var shapes = Enum.GetValues<MepSectionShape>().Cast<object>().ToList();
        // Columns both domains share; duct or pipe ones are added below.
        var columns = new List<Column>
        {
            Text("Code", "Code", 90), Text("Name", "Name", 170),
            Text("Material", "Material", 130), Number("Roughness k [mm]", nameof(MepDuctSeries.Roughness)),
        };
        // Shape goes in after Code and Name; the other duct columns follow Roughness.
        if (!pipe)
        {
            columns.Insert(2, Choice("Shape", "Shape", shapes, 100));
            columns.Add(Check("Flexible", nameof(MepDuctSeries.Flexible)));
            columns.Add(Choice("Bend", "BendType", Enum.GetValues<MepBendType>().Cast<object>().ToList(), 110));
            columns.Add(Number("Bend radius × size", nameof(MepDuctSeries.BendFactor)));
            columns.Add(Choice("Reducer", "ReducerType", Enum.GetValues<MepReducerType>().Cast<object>().ToList(), 110));
            columns.Add(Choice("Tee", "TeeType", Enum.GetValues<MepTeeType>().Cast<object>().ToList(), 90));
            columns.Add(Number("Cut length [mm]", nameof(MepDuctSeries.CutLength)));
            columns.Add(Number("Min. piece [mm]", nameof(MepDuctSeries.MinPiece)));
            // Duct sizes are typed as one list; pipe sizes live on each series' own branch
            // instead.
            columns.Add(new Column("Sizes [mm]", nameof(MepDuctSeries.Sizes), ColumnKind.Text, 320, Converter: new SizesConverter()));
        }
        else
        {
            // A pipe series has no shape column; its sizes are rows under its own tree node.
            columns.Add(Number("Bend radius × D", nameof(MepDuctSeries.BendFactor)));
            columns.Add(Check("Named by outside Ø", nameof(MepDuctSeries.OuterSizes)));
            columns.Add(Number("Cut length [mm]", nameof(MepDuctSeries.CutLength)));
            columns.Add(Number("Min. piece [mm]", nameof(MepDuctSeries.MinPiece)));
        }
        // The real products a route of the series takes at its fittings.
        columns.Add(Choice("Bend product", "BendProduct", Products(MepPartKind.Bend, pipe), 100));
        // Same as the bend choice, for reducers.
        columns.Add(Choice("Reducer product", "ReducerProduct", Products(MepPartKind.Reduction, pipe), 110));
        // Same as the bend choice, for tees.
        columns.Add(Choice("Tee product", "TeeProduct", Products(MepPartKind.Tee, pipe), 100));
        // Duct and pipe series share one project list with cable route series; the filter keeps
        // this domain's series and leaves out those with a carrier.
        Table(pipe ? "Pipe series" : "Duct series",
            pipe ? "Each pipe series lists its sizes (DN, inside and outside diameter) under its own branch. Bend radius × D: 0 is 1.5 (fittings), 5 for pipes bent in place. Plastic, copper and press pipes are named by outside diameter × wall. Bend / Reducer / Tee product: the real fittings (Pipe bends, reducers, tees in Parts) a route takes with Real products of the series."
                 : "Round: the diameters; rectangular: the side lengths used for widths and heights (SR EN 1506 / 1505 by default). Fittings: the bend (Mitred makes rectangular elbows with square corners), its radius × the size in the turn (0 is 1) and the reducer (eccentric ones keep the bottom or top level). Bend / Reducer / Tee product: the real round fittings (Parts) a route takes with Real products of the series.",
            Mirror(() => _project.DuctSeries, s => s.Pipe == pipe && s.Carrier == MepCarrier.None),
            () => NewSeries(pipe), columns.ToArray());
        // Set after Table, since Table clears it; adding, removing or moving a series rebuilds the
        // pipe series children.
        _changed = BuildTreeKeeping;
    }
    /// <summary>
    /// New duct or pipe series: a copy of the first series of the domain under a new name, or
    /// built-in defaults when the project has none.
    /// </summary>
    private MepDuctSeries NewSeries(bool pipe)
    {
        // The next free code, such as DUCT2 when DUCT1 is taken.
        var code = Unique(pipe ? "PIPE" : "DUCT", _project.DuctSeries.Select(s => s.Code));
        // The first series with the same Pipe value; its shape, material, roughness, sizes and
        // pipe sizes are copied.
        var basis = _project.DuctSeries.FirstOrDefault(s => s.Pipe == pipe);
        // The size lists and pipe size rows are new objects, so editing the new series' sizes does
        // not change the series it was copied from.
        return basis != null
            ? new MepDuctSeries
            {
                Code = code, Name = "New series", Shape = basis.Shape, Material = basis.Material,
                Roughness = basis.Roughness, Flexible = basis.Flexible, Sizes = basis.Sizes.ToList(),
                PipeSizes = basis.PipeSizes.Select(p => new MepPipeSize { Dn = p.Dn, Inner = p.Inner, Outer = p.Outer }).ToList(),
            }
            : !pipe ? new MepDuctSeries { Code = code, Name = "New series", Material = "Galvanised steel", Sizes = [100, 125, 160, 200, 250, 315, 400, 500, 630] }
              : new MepDuctSeries { Code = code, Name = "New series", Material = "Steel", Roughness = 0.045, Sizes = [20], PipeSizes = [new MepPipeSize { Dn = 20, Inner = 21.6, Outer = 26.9 }] };
    }
    /// <summary>One pipe series' sizes, under its own item on the tree.</summary>
    private void ShowPipeSizes(MepDuctSeries series)
    {
        // Accept later writes each pipe series' Sizes from these rows' DNs.
        Table($"Pipe series {series.Code}: sizes",
            "Joints match on the DN; the drawing uses the outside diameter, the calculation the inside one.",
            Mirror(() => series.PipeSizes, _ => true),
            () => new MepPipeSize { Dn = series.PipeSizes.Count == 0 ? 15 : series.PipeSizes.Max(p => p.Dn) + 5, Inner = 20, Outer = 25 },
            Number("DN", nameof(MepPipeSize.Dn)), Number("Inside Ø [mm]", nameof(MepPipeSize.Inner)), Number("Outside Ø [mm]", nameof(MepPipeSize.Outer)));
    }

    /// <summary>The layer naming of Vector MEP objects: one template, and the names it gives each system's classes.</summary>
    private void ShowLayers()
    {
        // The grid below is a preview computed from the template; only the template text is
        // stored.
        Page("Layers", "Every Vector MEP object goes on the layer this template names for its system and class, in the system's colour and linetype. Variables: {SYS} system code, {CLASS} class, {TYPE} system kind, {SV1}…{SV3} the system's variables. Existing objects keep their layers.");
        var panel = new DockPanel();
        var form = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        form.Children.Add(new TextBlock { Text = "Template", Width = 80, VerticalAlignment = VerticalAlignment.Center });
        // Starts with the project's template; every change is written back by Refresh.
        var template = new TextBox { Width = 320, Text = _project.LayerTemplate };
        form.Children.Add(template);
        var defaults = new Button { Content = "Default" };
        defaults.Padding = new Thickness(10, 0, 10, 0);
        defaults.Height = 26;
        defaults.Margin = new Thickness(8, 0, 0, 0);
        form.Children.Add(defaults);
        DockPanel.SetDock(form, Dock.Top);
        panel.Children.Add(form);
        // Read-only preview rows, one per system.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 24,
        };
        // A fixed column for the system code.
        grid.Columns.Add(new DataGridTextColumn { Header = "System", Binding = new Binding("System"), Width = new DataGridLength(80) });
        // Each class column binds to the LayerRow property named like the class value, so the two
        // must keep the same names.
        foreach (var layerClass in Enum.GetValues<MepLayerClass>())
            grid.Columns.Add(new DataGridTextColumn { Header = layerClass.ToString(), Binding = new Binding(layerClass.ToString()), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        MepTheme.CenterCells(grid);
        panel.Children.Add(grid);
        // Writes the template to the project first, since LayerName reads it from there.
        void Refresh()
        {
            _project.LayerTemplate = template.Text;
            // Water systems show a dash for duct layers and air systems a dash for pipe layers;
            // every other class gets the layer from the template.
            grid.ItemsSource = _project.Systems.Select(s => new LayerRow(s.Code,
                MepSystemTypes.IsWater(s.Type) ? "—" : MepSystems.LayerName(_project, s, MepLayerClass.Duct),
                MepSystemTypes.IsWater(s.Type) ? MepSystems.LayerName(_project, s, MepLayerClass.Pipe) : "—",
                MepSystems.LayerName(_project, s, MepLayerClass.Terminal), MepSystems.LayerName(_project, s, MepLayerClass.Component),
                MepSystems.LayerName(_project, s, MepLayerClass.Equipment), MepSystems.LayerName(_project, s, MepLayerClass.Label),
                MepSystems.LayerName(_project, s, MepLayerClass.Axis), MepSystems.LayerName(_project, s, MepLayerClass.Insulation),
                MepSystems.LayerName(_project, s, MepLayerClass.OpenEnd))).ToList();
        }
        // Each keystroke stores the template and rebuilds the preview.
        template.TextChanged += (_, _) => Refresh();
        // Setting the text raises TextChanged, which stores and previews the default template.
        defaults.Click += (_, _) => template.Text = "VM-{SYS}-{CLASS}";
        // Fills the preview once when the page opens.
        Refresh();
        _page.Content = panel;
    }
    /// <summary>A table of one variable set, opened from the Variable sets group.</summary>
    private void ShowCodes(string title, string hint, List<MepCodeValue> set) => Table(title, hint,
        Mirror(() => set, _ => true),
        () => new MepCodeValue { Code = Unique("X", set.Select(s => s.Code)), Name = "New" },
        Text("Code", "Code", 90), Text("Meaning", "Name", 300));

    /// <summary>A fitting kind's name in the product page's hint.</summary>
    private static string Fitting(MepPartKind kind) => kind switch
    {
        MepPartKind.Bend => "Bend",
        MepPartKind.Reduction => "Reducer",
        _ => "Tee",
    };

    /// <summary>The user codes of the products that are fittings of the kind, air or water, with an empty choice first.</summary>
    private List<object> Products(MepPartKind kind, bool pipe) =>
        new[] { "" }.Cast<object>().Concat(
            _project.Products.Where(p => p.Class == MepProductClasses.FittingOf(kind, pipe))
                .Select(p => p.UserCode)).ToList();

    /// <summary>
    /// Shows the products of one class in a table, adds Symbol… and From library… buttons, and
    /// below the table a second grid of the selected product's sizes with its own add and delete
    /// buttons.
    /// </summary>
    private void ShowProducts(MepProductClass productClass)
    {
        // The class info picks the hint, the size columns and whether this is a fitting, terminal
        // or electrical class.
        var info = MepProductClasses.Of(productClass);
        // An empty first entry lets a product have no installation code.
        var installationCodes = new[] { "" }.Cast<object>().Concat(_project.InstallationCodes.Select(c => c.Code)).ToList();
        // The hint tells how parts of the class are placed and what their sizes hold.
        var title = info.Title ?? "";
        // The hint follows the class's placement; for fittings it also names the fields each size
        // holds by fitting kind.
        var hint = info.Placement switch
        {
            MepPlacement.OnEnd => "Placed on an open end of the network. Install Product offers these with their sizes; the user code labels them.",
            MepPlacement.InRun => "Cut into a run of the network. Install Product offers these with their sizes; the user code labels them.",
            MepPlacement.Fitting =>
                $"Fittings a series takes (VMPROJECT, {(info.Piping ? "Pipe" : "Duct")} series: its {Fitting(info.Kind)} product) for a route drawn with Real products of the series; sizes the product lacks are drawn generic. Each size: {info.Kind switch
                {
                    MepPartKind.Bend => "the connection and the centreline radius.",
                    MepPartKind.Reduction => "the large and the small end and the length.",
                    _ => "the main and the branch and the length along the main.",
                }}{(info.Piping ? " Connections by DN." : " Round connections, mm.")}",
            MepPlacement.Device =>
                "Electrical products placed free on the ceiling, a wall or the floor. Each size: its body (length, width, height, mm), power, power factor, phases, load type, IP class, a luminaire's flux and the operation area of a detector or camera.",
            _ => "Placed free, with their own connections. Install Product offers these with their sizes; the user code labels them.",
        };
        // Columns every product class shows.
        var columns = new List<Column>
        {
            Text("User code", "UserCode", 80),
            Text("Name", "Name", 200), Text("Manufacturer", "Manufacturer", 110), Text("Code", "Code", 110), Text("Description", "Description", 220),
            Choice("Installation", "InstallationCode", installationCodes, 90),
        };
        // A plan symbol column only for classes with a symbol group.
        if (MepSymbols.GroupOf(productClass).HasValue) columns.Add(Text("Symbol", "Symbol", 170));
        // New products get the class's next user code and one Ø160 size, so the size grid has a
        // row to start from.
        Table(title, hint,
            Mirror(() => _project.Products, p => p.Class == productClass),
            () => new MepProduct
            {
                Class = productClass, UserCode = _project.NextUserCode(productClass), Name = "New product",
                Variants = [new MepProductVariant { Size = "Ø160", Connection = 160, Length = 200, Width = 200, Height = 200 }],
            },
            columns.ToArray());
        // Kept in a local because _grid changes when another page opens, while the handlers below
        // need this page's grid.
        var products = _grid;
        // Only when Table made no grid is there nothing more to build.
        if (products == null) return;
        // The symbol picker among the list buttons.
        if (MepSymbols.GroupOf(productClass) is { } symbolGroup)
        {
            // Tagged PageButton so the next Page call removes it.
            var symbol = new Button { Tag = PageButton, Content = "Symbol…" };
            symbol.MinWidth = 80;
            symbol.Height = 26;
            symbol.Margin = new Thickness(0, 0, 8, 0);
            symbol.Padding = new Thickness(10, 0, 10, 0);
            symbol.Click += (_, _) =>
            {
                // Does nothing without a selected product.
                if (products.SelectedItem is not MepProduct product) return;
                // Writes a pending edit of the row first, so the symbol dialog sees the current
                // values.
                products.CommitEdit(DataGridEditingUnit.Row, true);
                var window = new MepSymbolWindow(_project, symbolGroup, product.Symbol) { Owner = this };
                // The product's symbol changes only when the dialog returns true and names a
                // choice.
                if (MepTheme.Modal(window) == true && window.Chosen is { } chosen)
                {
                    product.Symbol = chosen;
                    // Refreshing the rows shows the new symbol in the Symbol column.
                    products.Items.Refresh();
                }
            };
            // Goes in after Add; the library button is inserted at the same index afterwards and
            // lands before it, so the bar reads Add, From library…, Symbol…, Delete, Up, Down.
            _listButtons.Children.Insert(1, symbol);
        }
        // Also tagged PageButton, so it leaves with the page.
        var library = new Button { Tag = PageButton, Content = "From library…" };
        library.MinWidth = 100;
        library.Height = 26;
        library.Margin = new Thickness(0, 0, 8, 0);
        library.Padding = new Thickness(10, 0, 10, 0);
        library.Click += (_, _) =>
        {
            // Nothing is added when the picker is cancelled or closed without a pick.
            var picked = PickFromLibrary(productClass);
            if (picked == null) return;
            // The library product is turned into a project product with the class's next user
            // code.
            var added = picked.ForProject(_project.NextUserCode(productClass));
            // A product whose id already exists in the project gets a fresh GUID in N form, 32 hex
            // digits without dashes, so two products never share an id.
            if (_project.Product(added.Id) != null) added.Id = Guid.NewGuid().ToString("N");
            // Added through the page's mirror collection, so the project's product list gets it
            // too.
            _items!.Add(added);
            products.SelectedItem = added;
            // Selecting the new product also shows its sizes underneath.
            products.ScrollIntoView(added);
        };
        _listButtons.Children.Insert(1, library);

        // Selecting a product shows its size rows underneath; the edited rows commit before the rows rebind.
        var sizes = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, CanUserSortColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 24,
        };
        // A small gap between the product table and the sizes grid.
        sizes.Margin = new Thickness(0, 6, 0, 0);
        // The default size columns for parts placed on ends, in runs or free; each entry is a
        // header, a bound property path and a width.
        var sizeColumns = new List<(string Header, string Path, double Width)>
        {
            ("Size", "Size", 110),
            ("Connection Ø / DN", "Connection", 120),
            ("Conn. width", "ConnectionWidth", 90),
            ("Conn. height", "ConnectionHeight", 90),
            ("Length", "Length", 80),
            ("Width", "Width", 80),
            ("Height", "Height", 80),
            (info.Piping ? "Duty [W]" : "Duty [m³/h]", "Duty", 90),
        };
        // Fittings replace the whole list with the fields their kind uses.
        if (info.Placement == MepPlacement.Fitting)
        {
            // A fitting's sizes by its kind: a bend's connection and radius, a reducer's or tee's two connections and length.
            var shortName = info.Piping ? "DN" : "Ø";
            // A bend's radius is stored in the Length property, while reducers and tees use Length
            // for their length and Connection2 for the second end.
            sizeColumns = info.Kind switch
            {
                MepPartKind.Bend => new List<(string Header, string Path, double Width)>
                {
                    ("Size", "Size", 110), (shortName, "Connection", 90),
                    ("Radius [mm]", "Length", 100),
                },
                MepPartKind.Reduction => new List<(string Header, string Path, double Width)>
                {
                    ("Size", "Size", 110), ("Large " + shortName, "Connection", 90),
                    ("Small " + shortName, "Connection2", 90), ("Length [mm]", "Length", 100),
                },
                _ => new List<(string Header, string Path, double Width)>
                {
                    ("Size", "Size", 110), ("Main " + shortName, "Connection", 90),
                    ("Branch " + shortName, "Connection2", 90), ("Length [mm]", "Length", 100),
                },
            };
        }
        else if (info.Kind == MepPartKind.Terminal && !info.Piping)
        {
            // Air terminals add a minimum and a boost duty to the nominal one.
            sizeColumns.Add(("Min [m³/h]", "DutyMin", 90));
            sizeColumns.Add(("Boost [m³/h]", "DutyBoost", 90));
        }
        // An electrical product's body: size, load, power factor, phases and class; its area a projector's or detector's.
        if (info.Electrical)
            sizeColumns = new List<(string Header, string Path, double Width)>
            {
                ("Size", "Size", 110), ("Length", "Length", 70), ("Width", "Width", 70), ("Height", "Height", 70),
                ("Power [W]", "Power", 80), ("cos φ", "CosPhi", 60), ("Phases", "Phases", 60),
                ("Load type", "LoadType", 80), ("IP", "IpClass", 60), ("Flux [lm]", "Flux", 80),
                ("Area", "AreaShape", 70), ("R1", "AreaRadius1", 60), ("R2", "AreaRadius2", 60), ("R3", "AreaRadius3", 60), ("Angle", "AreaAngle", 60),
            };
        else if (info.Placement != MepPlacement.Fitting) sizeColumns.Add(("Δp [Pa]", "PressureDrop", 80));
        // All size cells are text columns bound two-way in the invariant culture; a value that
        // fails to convert shows as a validation error and leaves the property as it was.
        foreach (var (header, path, width) in sizeColumns)
            sizes.Columns.Add(new DataGridTextColumn
            {
                Header = header, Width = new DataGridLength(width),
                Binding = new Binding(path) { Mode = BindingMode.TwoWay, ValidatesOnExceptions = true, ConverterCulture = CultureInfo.InvariantCulture },
            });
        // Centres the size grid's cells like the other tables.
        MepTheme.CenterCells(sizes);

        // Add size and Delete size work only on the sizes grid, separate from the list bar.
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var addSize = new Button { Content = "Add size" };
        addSize.MinWidth = 80;
        addSize.Height = 26;
        addSize.Margin = new Thickness(0, 0, 8, 0);
        var deleteSize = new Button { Content = "Delete size" };
        deleteSize.MinWidth = 80;
        deleteSize.Height = 26;
        bottom.Children.Add(addSize);
        bottom.Children.Add(deleteSize);

        // The bound list; rows edited live need a commit before the binding moves to another product's list.
        ObservableCollection<MepProductVariant>? variants = null;
        // Rebinds the sizes grid to the selected product's sizes, or to nothing when no product is
        // selected.
        void ShowSizes()
        {
            // Commits the row being edited before ItemsSource moves to another product, otherwise
            // that edit would be lost.
            sizes.CommitEdit(DataGridEditingUnit.Row, true);
            if (products.SelectedItem is MepProduct product)
            {
                // A mirror over all of the product's sizes, so adding or removing rows rewrites
                // its Variants list.
                variants = Mirror(() => product.Variants, _ => true);
                sizes.ItemsSource = variants;
                return;
            }
            variants = null;
            sizes.ItemsSource = null;
        }
        // Each change of product selection rebinds the sizes.
        products.SelectionChanged += (_, _) => ShowSizes();
        addSize.Click += (_, _) =>
        {
            // Without a selected product there is no size list to add to.
            if (variants == null) return;
            var list = variants;
            // A copy of the last row, or a plain Ø160 when there is none.
            var template = list.LastOrDefault()?.Copy() ?? new MepProductVariant { Size = "Ø160", Connection = 160 };
            list.Add(template);
        };
        deleteSize.Click += (_, _) =>
        {
            if (variants == null) return;
            var list = variants;
            // The last size of a product cannot be removed, so each product keeps at least one.
            if (sizes.SelectedItem is MepProductVariant row && list.Count > 1) list.Remove(row);
        };

        // Rows: product table, size label, sizes grid and size buttons, with the two grids sharing
        // the height 3 to 2.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _page.Content = null;   // the table the page holds moves into the panel below
        // The products grid, freed from _page above, becomes the first row.
        content.Children.Add(products);
        var sizeLabel = new TextBlock
        {
            Text = info.Placement == MepPlacement.Fitting ? "Sizes of the selected product" : "Sizes of the selected product (mm; duty and pressure drop at the nominal point)",
            Foreground = MepTheme.Muted, Margin = new Thickness(0, 10, 0, 0),
        };
        Grid.SetRow(sizeLabel, 1);
        content.Children.Add(sizeLabel);
        Grid.SetRow(sizes, 2);
        content.Children.Add(sizes);
        Grid.SetRow(bottom, 3);
        content.Children.Add(bottom);
        // The combined layout replaces the page content.
        _page.Content = content;
        // Selecting the first product raises SelectionChanged, so its sizes appear at once.
        if (products.Items.Count > 0) products.SelectedIndex = 0;
    }
    /// <summary>The products of the class in every available library, one to pick.</summary>
    private MepProduct? PickFromLibrary(MepProductClass productClass)
    {
        // Reads every library MepLibrary reports as available.
        var libraries = MepLibrary.Available();
        // Pairs each product of the class with its library's name, for the second line of its
        // entry.
        var candidates = libraries.SelectMany(l => l.Products.Where(p => p.Class == productClass)
            .Select(p => (Library: l.Name, Product: p))).ToList();
        // A separate modal window owned by the project window.
        var window = new Window { Title = "Vector MEP – " + MepProductClasses.Of(productClass).Title + " in the libraries", Width = 640, Height = 420, ResizeMode = ResizeMode.CanResize };
        MepTheme.Apply(window);
        window.Owner = this;
        // One entry per candidate; the Tag keeps the product for the Accept helper below.
        var list = new ListBox { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var (library, product) in candidates)
        {
            var panel = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            // Name on top, manufacturer and library on a second line.
            panel.Children.Add(MepTheme.Item(product.Name, $"{product.Manufacturer} · {library}"));
            // Description and sizes on a muted line, cut with an ellipsis when too long.
            panel.Children.Add(new TextBlock { Text = $"{product.Description} — {product.Sizes}", Foreground = MepTheme.Muted, TextTrimming = TextTrimming.CharacterEllipsis });
            list.Items.Add(new ListBoxItem { Content = panel, Tag = product });
        }
        // Stays null unless a product is accepted.
        MepProduct? chosen = null;
        // This local Accept hides the window's own Accept, so OK and double-click here close only
        // the picker.
        void Accept()
        {
            // Without a selected entry, OK and double-click do nothing.
            if ((list.SelectedItem as ListBoxItem)?.Tag is not MepProduct product) return;
            chosen = product;
            // Setting DialogResult closes the modal window with true.
            window.DialogResult = true;
        }
        var ok = MepTheme.Button("Add to project", 120, primary: true);
        ok.Click += (_, _) => Accept();
        // A double-click accepts the selected entry like OK.
        list.MouseDoubleClick += (_, _) => Accept();
        var cancel = MepTheme.Button("Cancel", 88, cancel: true);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var dock = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        // With no candidates a hint takes the list's place.
        dock.Children.Add(candidates.Count > 0 ? list : MepTheme.Hint("No library has products of this class."));
        window.Content = dock;
        // The first entry starts selected, so OK works without a click.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        // Returns the product only when the window closed with true.
        return MepTheme.Modal(window) == true ? chosen : null;
    }
    /// <summary>Insulation series: material, purpose, thickness and conductivity.</summary>
    private void ShowInsulation() => Table("Insulation series",
        "The insulation a system puts on its new ductwork and piping (the drawing does not draw it yet).",
        Mirror(() => _project.Insulation, _ => true),
        () => new MepInsulationSeries
        {
            Code = Unique("INS", _project.Insulation.Select(i => i.Code)), Name = "New insulation",
            Material = "Mineral wool", Thickness = 25, Conductivity = 0.037,
        },
        Text("Code", "Code", 80), Text("Name", "Name", 190), Text("Material", "Material", 130),
        Choice("Purpose", "Purpose", Enum.GetValues<MepInsulationPurpose>().Cast<object>().ToList(), 110),
        Number("Thickness [mm]", nameof(MepInsulationSeries.Thickness)),
        Number("λ [W/mK]", nameof(MepInsulationSeries.Conductivity)));

    /// <summary>Sizing methods: the list here; each method's diameter steps are its branch below.</summary>
    private void ShowSizing()
    {
        // A new method starts with one criterion up to 10000 mm, so it can size any duct at once.
        Table("Sizing methods",
            "Each method sizes by steps of equivalent diameter (its branch below): the first series size within the velocity and pressure drop limits.",
            Mirror(() => _project.SizingMethods, _ => true),
            () => new MepSizingMethod { Name = Unique("Method ", _project.SizingMethods.Select(m => m.Name)), Criteria = [new MepSizingCriterion { UpToDiameter = 10000, MaxVelocity = 5, MaxPressureDrop = 1.5 }] },
            Text("Name", "Name", 160), Text("Description", "Description", 260), Check("Static regain", nameof(MepSizingMethod.StaticRegain)),
            Choice("Connection to devices", "ConnectionRule", Enum.GetValues<MepConnectionRule>().Cast<object>().ToList(), 160),
            Number("Min. aspect ratio", nameof(MepSizingMethod.MinAspectRatio)),
            Number("Boost velocity ×", nameof(MepSizingMethod.BoostVelocityFactor)),
            Number("Reduce at flow drop %", nameof(MepSizingMethod.ReduceAtPercent)),
            Number("Tees closer than [mm]", nameof(MepSizingMethod.TeeSpacing)),
            Check("Keep height", nameof(MepSizingMethod.KeepHeight)),
            Number("Max. width [mm]", nameof(MepSizingMethod.MaxWidth)),
            Number("Max. height [mm]", nameof(MepSizingMethod.MaxHeight)));
        // Set after Table, since Table clears it; changing the method list rebuilds their criteria
        // children.
        _changed = BuildTreeKeeping;
    }
    /// <summary>
    /// The new step doubles the largest limit so far, so 400 gives 800; an empty list starts at
    /// 200.
    /// </summary>
    private void ShowCriteria(MepSizingMethod method) => Table($"Sizing method {method.Name}: criteria",
        "Up to each equivalent diameter, the largest velocity and pressure drop allowed; the last step covers every larger size.",
        Mirror(() => method.Criteria, _ => true),
        () => new MepSizingCriterion { UpToDiameter = method.Criteria.Count == 0 ? 200 : method.Criteria.Max(k => k.UpToDiameter) * 2, MaxVelocity = 5, MaxPressureDrop = 1.5 },
        Number("Up to Ø [mm]", nameof(MepSizingCriterion.UpToDiameter)), Number("Max. velocity [m/s]", nameof(MepSizingCriterion.MaxVelocity)),
        Number("Max. pressure drop [Pa/m]", nameof(MepSizingCriterion.MaxPressureDrop)));

    /// <summary>
    /// New balancing methods take a free name such as Balancing 2 and keep every limit at its
    /// type's default.
    /// </summary>
    private void ShowBalancing() => Table("Balancing methods",
        "Pressure limits of terminals and dampers and the throttling range allowed when a branch is balanced.",
        Mirror(() => _project.BalancingMethods, _ => true),
        () => new MepBalancingMethod { Name = Unique("Balancing ", _project.BalancingMethods.Select(m => m.Name)) },
        Text("Name", "Name", 150), Number("Terminal min. [Pa]", nameof(MepBalancingMethod.TerminalMinPressure)), Number("Terminal max. [Pa]", nameof(MepBalancingMethod.TerminalMaxPressure)),
        Number("Damper min. [Pa]", nameof(MepBalancingMethod.DamperMinPressure)), Number("Damper max. [Pa]", nameof(MepBalancingMethod.DamperMaxPressure)),
        Number("Throttle min. [%]", nameof(MepBalancingMethod.ThrottleMin)), Number("Throttle max. [%]", nameof(MepBalancingMethod.ThrottleMax)),
        Number("Given pressure [Pa] (0: minimum)", nameof(MepBalancingMethod.GivenPressure)));

    /// <summary>Every writable number of the target as a labelled field, named after its property.</summary>
    private void ShowProperties(string title, string hint, object target)
    {
        // The form has no list, so Page hides the list buttons.
        Page(title, hint);
        var panel = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Labels in a 220-wide column, number boxes in a 120-wide one.
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        var row = 0;
        // Every public writable double of the target gets a row, in the order reflection lists
        // them; other property types are left out.
        foreach (var property in target.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                     .Where(p => p.PropertyType == typeof(double) && p.CanWrite))
        {
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            // The label is made from the property name by Words, which also adds the unit.
            var label = MepTheme.Label(Words(property.Name));
            Grid.SetRow(label, row);
            panel.Children.Add(label);
            var box = new TextBox { VerticalAlignment = VerticalAlignment.Center };
            // Each box binds by the property's name to the target object, in the invariant
            // culture, so a decimal point is always the separator.
            box.SetBinding(TextBox.TextProperty, new Binding(property.Name)
            {
                Source = target, Mode = BindingMode.TwoWay, ValidatesOnExceptions = true, ConverterCulture = CultureInfo.InvariantCulture,
            });
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            panel.Children.Add(box);
            row++;
        }
        // Scrolls when the list of numbers is taller than the page.
        _page.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Builds the Electrical branch: its own settings page, then systems, cables, protective
    /// devices, load and circuit types, schematics and the electrical part classes.
    /// </summary>
    private TreeViewItem ElectricalNode()
    {
        // Unlike the ventilation and piping groups, this node shows a page of its own.
        var node = Node("Electrical", ShowElectricalSettings, expanded: true);
        node.Items.Add(Node("Systems", ShowElectricalSystems));
        var power = Node("Power cables", ShowPowerCables);
        // Only power cables get an ampacity child; signal cables have none.
        foreach (var cable in Electrical.Cables.Where(k => k.Kind == MepCableKind.Power))
            power.Items.Add(Node(cable.Code, () => ShowAmpacity(cable)));
        node.Items.Add(power);
        node.Items.Add(Node("Signal cables", ShowSignalCables));
        var protections = Node("Protective devices", ShowProtections);
        // Each protective device type gets a child for its ratings.
        foreach (var protection in Electrical.Protections)
            protections.Items.Add(Node(protection.Code, () => ShowRatings(protection)));
        node.Items.Add(protections);
        node.Items.Add(Node("Load types", ShowLoadTypes));
        node.Items.Add(Node("Circuit types", ShowCircuitTypes));
        node.Items.Add(Node("Switchboard schematics", ShowSchematicSettings));
        var parts = Node("Parts", null);
        // Electrical part classes get product pages like the others.
        foreach (var info in MepProductClasses.All.Where(x => x.Electrical))
            parts.Items.Add(Node(info.Title, () => ShowProducts(info.Class)));
        node.Items.Add(parts);
        return node;
    }

    /// <summary>The electrical part of the project: its arrangement, its voltages, the voltage factors of the short-circuit calculation,
    /// the drop limits, and the names of the four calculation cases.</summary>
    private void ShowElectricalSettings()
    {
        // The settings object is captured once; the bindings below all use it as their source.
        var s = Electrical;
        Page("Electrical", "The electrical part of the project: the earthing arrangement, the voltages, the voltage factors of the short-circuit calculation (c max for the largest currents, c min for the smallest), the voltage drop limits from the supply point, the ambient temperatures the current-carrying capacities assume, the earth resistance of a TT installation (R_A × IΔn ≤ 50 V), the socket outlet RCD check, and the names of the four cases of the power calculation.");
        var form = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        var row = 0;
        // Adds a labelled row to the two-column form, one 32-high row per call.
        void Add(string label, FrameworkElement editor)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            var text = MepTheme.Label(label);
            Grid.SetRow(text, row);
            form.Children.Add(text);
            editor.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            form.Children.Add(editor);
            row++;
        }
        // A drop-down bound to a property of the settings; the items are boxed enum values, which
        // compare equal to the bound value.
        ComboBox Pick(IEnumerable<object> items, string path)
        {
            var box = new ComboBox { ItemsSource = items.ToList() };
            box.SetBinding(Selector.SelectedItemProperty, new Binding(path) { Source = s, Mode = BindingMode.TwoWay });
            return box;
        }
        // A text box bound two-way in the invariant culture; a value that fails to convert shows
        // as an error and is not written.
        TextBox Box(object source, string path)
        {
            var box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Source = source, Mode = BindingMode.TwoWay, ValidatesOnExceptions = true, ConverterCulture = CultureInfo.InvariantCulture });
            return box;
        }
        Add("Earthing arrangement", Pick(Values<MepDistribution>(), nameof(MepElectricalSettings.Distribution)));
        Add("Line-to-line voltage [V]", Box(s, nameof(MepElectricalSettings.VoltageLL)));
        Add("Line-to-neutral voltage [V]", Box(s, nameof(MepElectricalSettings.VoltageLN)));
        Add("Voltage factor c max", Box(s, nameof(MepElectricalSettings.FactorMax)));
        Add("Voltage factor c min", Box(s, nameof(MepElectricalSettings.FactorMin)));
        Add("Voltage drop limit, lighting [%]", Box(s, nameof(MepElectricalSettings.DropLighting)));
        Add("Voltage drop limit, other uses [%]", Box(s, nameof(MepElectricalSettings.DropPower)));
        Add("Ambient air temperature [°C]", Box(s, nameof(MepElectricalSettings.AmbientAir)));
        Add("Ambient ground temperature [°C]", Box(s, nameof(MepElectricalSettings.AmbientGround)));
        Add("Default installation method", Pick(Values<MepInstallMethod>(), nameof(MepElectricalSettings.DefaultMethod)));
        Add("TT: earth resistance R_A [Ω] (0 unknown)", Box(s, nameof(MepElectricalSettings.EarthResistance)));
        var rcd = new CheckBox
        {
            Content = new TextBlock { Text = "Sockets up to 32 A need a 30 mA RCD", TextWrapping = TextWrapping.Wrap },
        };
        rcd.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MepElectricalSettings.SocketRcd)) { Source = s, Mode = BindingMode.TwoWay });
        Add("Socket outlet check", rcd);
        // The four case names are also the column headers of the Load types page.
        for (var i = 0; i < 4; i++)
        {
            // A copy of the loop variable, so each handler writes its own slot.
            var index = i;
            var name = new TextBox { Text = s.Cases[index] };
            // A blank name is stored as "Case n" with its number, so clearing the third box stores
            // "Case 3".
            name.LostFocus += (_, _) => s.Cases[index] = name.Text.Trim().Length > 0 ? name.Text.Trim() : "Case " + (index + 1);
            Add($"Calculation case {index + 1}", name);
        }
        _page.Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Electrical systems, their codes apart from the air and water systems' ones.</summary>
    private void ShowElectricalSystems()
    {
        // An empty first entry lets a system have no default cable; both power and signal cables
        // are offered.
        var cables = new[] { "" }.Cast<object>().Concat(Electrical.Cables.Select(k => k.Code)).ToList();
        // Codes are checked against the electrical systems and the air and water systems together,
        // so with E1 used by either the next is E2.
        Table("Electrical systems",
            "The systems of power, lighting and extra-low voltage objects and of cable routes: their layers take the colour and linetype; a route starts with the default cable. Codes differ from the air and water systems'.",
            Mirror(() => Electrical.Systems, _ => true),
            () => new MepElectricalSystem
            {
                Code = Unique("E", Electrical.Systems.Select(s => s.Code).Concat(_project.Systems.Select(s => s.Code))),
                Name = "New system", Color = "7",
            },
            Text("Code", "Code", 70), Text("Name", "Name", 170),
            Choice("Kind", "Type", Values<MepElectricalSystemType>(), 150),
            Text("Colour", "Color", 60), Text("Linetype", "LineType", 100), Number("Voltage [V]", nameof(MepElectricalSystem.Voltage)),
            Choice("Default cable", "DefaultCable", cables, 150), Check("In use", nameof(MepElectricalSystem.InUse)));
    }

    /// <summary>Power and lighting cable types; each cable's current-carrying capacities are its branch below.</summary>
    private void ShowPowerCables()
    {
        // Shares the cable list with signal cables; the filter keeps the power ones.
        Table("Power cables",
            "Cable types for power and lighting: cores and cross-section (and the PE's when smaller), conductor resistance at 20 °C and reactance per km, highest conductor temperature, outside diameter and weight. Each cable's current-carrying capacities per installation method are in its branch below.",
            Mirror(() => Electrical.Cables, k => k.Kind == MepCableKind.Power),
            NewPowerCable,
            Text("Code", "Code", 120), Text("Name", "Name", 160), Choice("Conductor", "Conductor", Values<MepConductor>(), 90),
            Choice("Insulation", "Insulation", Values<MepCableInsulation>(), 80),
            Number("Cores", nameof(MepCableType.Cores)), Number("Section [mm²]", nameof(MepCableType.Section)),
            Number("PE [mm²]", nameof(MepCableType.PeSection)), Number("R20 [Ω/km]", nameof(MepCableType.Resistance)),
            Number("X [Ω/km]", nameof(MepCableType.Reactance)), Number("PE R20 [Ω/km]", nameof(MepCableType.PeResistance)),
            Number("T max [°C]", nameof(MepCableType.MaxTemperature)), Number("Ø [mm]", nameof(MepCableType.Diameter)),
            Number("Weight [kg/km]", nameof(MepCableType.Weight)), Number("Fixed length [m]", nameof(MepCableType.FixedLength)),
            Check("In use", nameof(MepCableType.InUse)));
        // Set after Table, since Table clears it; adding, removing or moving cables rebuilds their
        // ampacity children.
        _changed = BuildTreeKeeping;
    }
    /// <summary>
    /// A new power cable starts from the default 3-core 2.5 mm² PVC cable, renamed with the next
    /// free CABLE-n code.
    /// </summary>
    private MepCableType NewPowerCable()
    {
        var cable = MepElectricalDefaults.PowerCable("CABLE", MepCableInsulation.PVC, 3, 2.5);
        cable.Code = Unique("CABLE-", Electrical.Cables.Select(k => k.Code));
        cable.Name = "New cable 3×2.5 mm²";
        return cable;
    }

    /// <summary>One cable's current-carrying capacities, one row per installation method.</summary>
    private void ShowAmpacity(MepCableType cable)
    {
        // One row per installation method; the factory below picks a method not yet listed.
        Table("Cable " + cable.Code + ": current-carrying capacities",
            "The current the cable carries continuously for each installation method of IEC 60364-5-52 (A1 / A2 in conduit in an insulated wall, B1 / B2 in conduit on a wall, C on a wall, D1 / D2 in the ground, E / F in free air), with two and with three loaded conductors; a circuit's correction factor multiplies it.",
            Mirror(() => cable.Ampacity, _ => true),
            () => new MepAmpacity
            {
                Method = Enum.GetValues<MepInstallMethod>().FirstOrDefault(m => cable.Ampacity.All(a => a.Method != m)),
            },
            Choice("Method", "Method", Values<MepInstallMethod>(), 90),
            Number("2 loaded [A]", nameof(MepAmpacity.TwoLoaded)),
            Number("3 loaded [A]", nameof(MepAmpacity.ThreeLoaded)));
    }

    /// <summary>Signal cable types: pairs and attenuation at the two frequencies the attenuation calculation reads, and a length cap.</summary>
    private void ShowSignalCables()
    {
        // Same cable list as the power cables; this page keeps and adds the signal kind only.
        Table("Signal cables",
            "Cable types for communication, data, alarms and automation: pairs, the longest length allowed (0 for no limit), attenuation at the low and the high frequency of the attenuation calculation, outside diameter and weight.",
            Mirror(() => Electrical.Cables, k => k.Kind == MepCableKind.Signal),
            () => new MepCableType
            {
                Code = Unique("SIG-", Electrical.Cables.Select(k => k.Code)), Name = "New signal cable",
                Kind = MepCableKind.Signal, Pairs = 2, Cores = 4, Reactance = 0, Diameter = 6,
            },
            Text("Code", "Code", 120), Text("Name", "Name", 240), Number("Pairs", nameof(MepCableType.Pairs)),
            Number("Max. length [m]", nameof(MepCableType.MaxLength)),
            Number("Att. low [dB/100 m]", nameof(MepCableType.AttenuationLow)), Number("Att. high [dB/100 m]", nameof(MepCableType.AttenuationHigh)),
            Number("Ø [mm]", nameof(MepCableType.Diameter)), Number("Weight [kg/km]", nameof(MepCableType.Weight)),
            Number("Fixed length [m]", nameof(MepCableType.FixedLength)), Check("In use", nameof(MepCableType.InUse)));
    }

    /// <summary>Protective devices by type: the ratings are the branch below.</summary>
    private void ShowProtections()
    {
        // A new type starts with one 16 A rating so its ratings branch has a row.
        Table("Protective devices",
            "Circuit breakers and fuses by type: the curve or class, the poles (0: as the circuit's phases) and the text a rating shows on circuits ({In} is its rated current: C{In} → C16). The ratings of each type are in its branch below.",
            Mirror(() => Electrical.Protections, _ => true),
            () => new MepProtection
            {
                Code = Unique("PROT-", Electrical.Protections.Select(p => p.Code)), Name = "New protective device", Curve = "C", Format = "C{In}",
                Sizes = [new MepProtectionSize { Rated = 16, BandLow = 80, BandHigh = 160, Trip04 = 160, Trip5 = 160 }],
            },
            Text("Code", "Code", 100), Text("Name", "Name", 240), Choice("Kind", "Kind", Values<MepProtectionKind>(), 120),
            Text("Curve / class", "Curve", 90), Number("Poles", nameof(MepProtection.Poles)), Text("Text", "Format", 110),
            Number("IΔn [mA]", nameof(MepProtection.Residual)), Check("In use", nameof(MepProtection.InUse)));
        // Set after Table, since Table clears it; changing the device list rebuilds the rating
        // children.
        _changed = BuildTreeKeeping;
    }
    /// <summary>One protective device's ratings, each with its currents of operation.</summary>
    private void ShowRatings(MepProtection protection)
    {
        // A new rating is a quarter above the largest one: 16 gives 20, 20 gives 25, 25 gives
        // 31.25.
        Table("Protective device " + protection.Code + ": ratings",
            "Each rating: its rated current, breaking capacity, the overload factor k (conventional tripping current k · In: 1.45 breakers, 1.6 gG fuses), the currents that trip it within 0.4 s and 5 s (automatic disconnection) and its instantaneous band, low and high (selectivity; 0 for none).",
            Mirror(() => protection.Sizes, _ => true),
            () => new MepProtectionSize
            {
                Rated = protection.Sizes.Count == 0 ? 16 : protection.Sizes.Max(s => s.Rated) * 1.25,
                OverloadFactor = protection.Sizes.LastOrDefault()?.OverloadFactor ?? 1.45,
            },
            Number("In [A]", nameof(MepProtectionSize.Rated)), Number("Breaking [kA]", nameof(MepProtectionSize.BreakingCapacity)),
            Number("k", nameof(MepProtectionSize.OverloadFactor)),
            Number("Trip 0.4 s [A]", nameof(MepProtectionSize.Trip04)), Number("Trip 5 s [A]", nameof(MepProtectionSize.Trip5)),
            Number("Band low [A]", nameof(MepProtectionSize.BandLow)), Number("Band high [A]", nameof(MepProtectionSize.BandHigh)));
    }

    /// <summary>How much of a kind of load is on at once in each case of the power calculation.</summary>
    private void ShowLoadTypes()
    {
        // The case names are read when the page opens, so renamed cases show as headers the next
        // time it is opened.
        var cases = Electrical.Cases;
        Table("Load types", "How much of a kind of load is on at once in each case of the power calculation (demand factors 0 … 1); each device takes a load type.",
            Mirror(() => Electrical.LoadTypes, _ => true),
            () => new MepLoadType { Code = Unique("LOAD", Electrical.LoadTypes.Select(l => l.Code)), Name = "New load type" },
            Text("Code", "Code", 90), Text("Name", "Name", 180), Number(cases[0], nameof(MepLoadType.Case1)),
            Number(cases[1], nameof(MepLoadType.Case2)), Number(cases[2], nameof(MepLoadType.Case3)),
            Number(cases[3], nameof(MepLoadType.Case4)));
    }

    /// <summary>The switchboard schematic settings: the layout and the circuit fields drawn, in their order.</summary>
    private void ShowSchematicSettings()
    {
        // A form bound to the schematic settings, with a field list whose order can be changed.
        Page("Switchboard schematics",
            "VMSCHEMA draws each switchboard's single-line diagram from its circuits and the electrical calculation. Vertical: the busbar across the top, a column per circuit; Horizontal: a row per circuit. The text height is on the sheet; the scale gives the drawing units per sheet mm (1 on a layout, 50 in a model drawn for 1:50). Circuits of a type with Sum equal (Circuit types) share a column when their protection and cable are the same.");
        // Every editor below binds to this settings object.
        var s = Electrical.Schematic;
        var form = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        var row = 0;
        // Unlike the electrical settings form, rows here size to their editor, which the field
        // list needs.
        void Add(string label, FrameworkElement editor)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = MepTheme.Label(label);
            text.Margin = new Thickness(0, 6, 0, 6);
            Grid.SetRow(text, row);
            form.Children.Add(text);
            editor.VerticalAlignment = VerticalAlignment.Center;
            editor.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            editor.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            form.Children.Add(editor);
            row++;
        }
        // The layout choices are boxed enum values bound to the settings' Layout.
        var layout = new ComboBox { ItemsSource = Values<MepSchematicLayout>(), Width = 160 };
        layout.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(MepSchematicSettings.Layout)) { Source = s, Mode = BindingMode.TwoWay });
        Add("Layout", layout);
        // Text boxes bound in the invariant culture, each with its own width.
        TextBox Box(string path, double width)
        {
            var box = new TextBox { Width = width };
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Source = s, Mode = BindingMode.TwoWay, ValidatesOnExceptions = true, ConverterCulture = CultureInfo.InvariantCulture });
            return box;
        }
        Add("Text height on the sheet [mm]", Box(nameof(MepSchematicSettings.TextHeight), 80));
        Add("Scale (units per sheet mm)", Box(nameof(MepSchematicSettings.Scale), 80));
        Add("Title ({Board}, {Parent})", Box(nameof(MepSchematicSettings.Title), 300));
        // The box binds to whether equal circuits of a type are summed into one.
        var sum = new CheckBox { Content = "Sum equal circuits of a type that asks for it" };
        sum.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MepSchematicSettings.SumSimilar)) { Source = s, Mode = BindingMode.TwoWay });
        Add("Equal circuits", sum);

        // The ticked fields in their order, the rest after them unticked: the order is the ticked list's, moved with Up/Down.
        var fields = new ListBox { Width = 300, Height = 300 };
        // Rebuilds the list: ticked fields in their stored order, then the rest of AllFields
        // unticked in their own order.
        void RefillFields()
        {
            var ordered = s.Fields.Concat(MepSchematicSettings.AllFields.Where(f => !s.Fields.Contains(f))).ToList();
            fields.Items.Clear();
            foreach (var field in ordered)
            {
                var check = new CheckBox
                {
                    Content = MepSchematicSettings.Heading(field).Replace("_", "__"), IsChecked = s.Fields.Contains(field), Tag = field,
                };
                // Ticking appends the field, so it goes to the end of the order.
                check.Checked += (_, _) => { if (!s.Fields.Contains(field)) s.Fields.Add(field); };
                // At least one field stays ticked: unticking the last one ticks it back, and the
                // Checked handler then finds it already listed and adds nothing.
                check.Unchecked += (_, _) => { if (s.Fields.Count > 1) s.Fields.Remove(field); else check.IsChecked = true; };
                fields.Items.Add(check);
            }
        }
        void MoveField(int step)
        {
            // Only a selected, ticked field can move; unticked ones have no place in the order.
            if (fields.SelectedItem is not CheckBox { Tag: string field } || !s.Fields.Contains(field)) return;
            // Positions are within the ticked list, so with ticked fields A, B, C and B selected,
            // Up swaps it with A.
            var index = s.Fields.IndexOf(field);
            var target = index + step;
            // Moves past either end of the ticked list are ignored.
            if (target < 0 || target >= s.Fields.Count) return;
            (s.Fields[index], s.Fields[target]) = (s.Fields[target], s.Fields[index]);
            // The list is rebuilt from the new order, and the moved field is selected again so
            // repeated clicks keep moving it.
            RefillFields();
            // The field is in the stored order, so the rebuilt list always has its check box.
            fields.SelectedItem = fields.Items.OfType<CheckBox>().First(x => (string)x.Tag == field);
        }
        // Fills the list once when the page opens.
        RefillFields();
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var up = MepTheme.Button("Up", 70);
        up.Margin = new Thickness(0, 0, 8, 0);
        up.Click += (_, _) => MoveField(-1);
        var down = MepTheme.Button("Down", 70);
        down.Margin = new Thickness(0);
        down.Click += (_, _) => MoveField(+1);
        controls.Children.Add(up);
        controls.Children.Add(down);
        var pickList = new StackPanel();
        pickList.Children.Add(fields);
        pickList.Children.Add(controls);
        // The list and its Up and Down buttons share one form row.
        Add("Fields (ticked, in order)", pickList);

        // Scrolls when the form is taller than the page.
        _page.Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Circuit types and the combinations they take.</summary>
    private void ShowCircuitTypes()
    {
        // An empty first entry lets a circuit type leave the load type unset.
        var loadTypes = new[] { "" }.Cast<object>().Concat(Electrical.LoadTypes.Select(l => l.Code)).ToList();
        // Same for the protective device.
        var protections = new[] { "" }.Cast<object>().Concat(Electrical.Protections.Select(p => p.Code)).ToList();
        // Only power cables are offered for circuits.
        var cables = new[] { "" }.Cast<object>().Concat(Electrical.Cables.Where(k => k.Kind == MepCableKind.Power).Select(k => k.Code)).ToList();
        // A new circuit type takes the project's default installation method.
        Table("Circuit types",
            "What a new circuit of the type takes: load type, phases (1 or 3), protective device and its rating, cable, the worst installation method on its route and the correction factor (grouping × temperature); its order in a switchboard schematic, and whether equal circuits share one row.",
            Mirror(() => Electrical.CircuitTypes, _ => true),
            () => new MepCircuitType { Code = Unique("CT", Electrical.CircuitTypes.Select(t => t.Code)), Name = "New circuit type", Method = Electrical.DefaultMethod },
            Text("Code", "Code", 70), Text("Name", "Name", 170), Choice("Load type", "LoadType", loadTypes, 100),
            Number("Phases", nameof(MepCircuitType.Phases)), Choice("Protection", "Protection", protections, 100),
            Number("In [A]", nameof(MepCircuitType.Rated)), Choice("Cable", "Cable", cables, 140),
            Choice("Method", "Method", Values<MepInstallMethod>(), 80),
            Number("Correction", nameof(MepCircuitType.Correction)), Number("Order", nameof(MepCircuitType.SortOrder)),
            Check("Sum equal", nameof(MepCircuitType.SumSimilar)),
            Check("Protection per cable", nameof(MepCircuitType.ProtectionPerCable)));
    }

    // ---- the page and its list ----

    private static Column Text(string header, string path, double width = 110) =>
        new(header, path, ColumnKind.Text, width);

    /// <summary>
    /// Width grows with the header at 7.5 per character, at least 90: "Max. pressure drop [Pa/m]"
    /// has 25 characters and gives 187.5.
    /// </summary>
    private static Column Number(string header, string path) =>
        new(header, path, ColumnKind.Number, Math.Max(90, header.Length * 7.5));

    /// <summary>
    /// The choices must hold the values the property takes, since the column binds the selected
    /// item to it.
    /// </summary>
    private static Column Choice(string header, string path, IList choices, double width) =>
        new(header, path, ColumnKind.Choice, width, choices);

    /// <summary>
    /// Same rule with at least 70: "Protection per cable" has 20 characters and gives 150.
    /// </summary>
    private static Column Check(string header, string path) =>
        new(header, path, ColumnKind.Check, Math.Max(70, header.Length * 7.5));

    /// <summary>Sets the title, the hint and an empty list button bar (no list on the page now).</summary>
    private void Page(string title, string hint)
    {
        // Every page begins here, Table included, so stale list state never carries over to the
        // next page.
        _title.Text = title;
        _hint.Text = hint;
        // With these null, Add, Delete and Move return at once on pages without a list.
        _grid = null;
        _items = null;
        _create = null;
        _changed = null;
        // Table shows the bar again; forms leave it hidden.
        _listButtons.Visibility = Visibility.Collapsed;
        // The matching buttons are copied to a list first, since removing while enumerating
        // Children is not allowed.
        foreach (var button in _listButtons.Children.OfType<FrameworkElement>()
                     .Where(b => Equals(b.Tag, PageButton)).ToList())
            _listButtons.Children.Remove(button);
    }

    /// <summary>
    /// The Tag that marks buttons a page adds to the list bar.
    /// </summary>
    private const string PageButton = "page";

    /// <summary>Shows one list as a table filling its page, with buttons placed in the bar below it.</summary>
    private void Table<T>(string title, string hint, ObservableCollection<T> items, Func<T> create, params Column[] columns) where T : class
    {
        // Calls Page first, so buttons of the previous page are gone before the caller adds its
        // own.
        Page(title, hint);
        // Users cannot add, delete or sort rows in the grid itself, so rows change only through
        // the buttons and the mirror collection keeps the project's list order.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserReorderColumns = false, CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            ItemsSource = items, RowHeight = 26,
        };
        // Each column binds two-way to its property; numbers are read and shown in the invariant culture.
        foreach (var column in columns)
        {
            // Values are written when the cell loses focus; the converter is null except where a
            // column sets one.
            var binding = new Binding(column.Path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, ValidatesOnExceptions = true, Converter = column.Converter, ConverterCulture = CultureInfo.InvariantCulture };
            // Choice and Check get their own column types; Text and Number both become text
            // columns and differ only in width.
            DataGridColumn built = column.Kind switch
            {
                ColumnKind.Choice => new DataGridComboBoxColumn { ItemsSource = (IEnumerable)column.Choices!, SelectedItemBinding = binding },
                ColumnKind.Check => new DataGridCheckBoxColumn { Binding = binding },
                _ => new DataGridTextColumn { Binding = binding },
            };
            built.Header = column.Header;
            built.Width = new DataGridLength(column.Width);
            grid.Columns.Add(built);
        }
        MepTheme.CenterCells(grid);
        // Stored so the list buttons and Commit act on this grid until the next Page call.
        _grid = grid;
        _items = items;
        // Wraps the typed factory so it fits the untyped field.
        _create = () => create()!;
        // Page hid the bar; a table shows it.
        _listButtons.Visibility = Visibility.Visible;
        // Some callers take the grid back out of _page to place it in a larger layout.
        _page.Content = grid;
    }

    /// <summary>
    /// Number and Text build the same column and differ only in the width rule of their helpers.
    /// </summary>
    private enum ColumnKind { Text, Number, Choice, Check }
    /// <summary>
    /// One table column: header, bound property path, kind, width, the choices of a drop-down and
    /// an optional converter.
    /// </summary>
    private sealed record Column(
        string Header,
        string Path,
        ColumnKind Kind,
        double Width = 110,
        IList? Choices = null,
        IValueConverter? Converter = null);

    /// <summary>
    /// One row of the layer preview; property names match the layer class values the columns bind
    /// by.
    /// </summary>
    private sealed record LayerRow(
        string System,
        string Duct,
        string Pipe,
        string Terminal,
        string Component,
        string Equipment,
        string Label,
        string Axis,
        string Insulation,
        string OpenEnd);

    /// <summary>Writes a series' sizes as a list and reads them back sorted, each size once.</summary>
    private sealed class SizesConverter : IValueConverter
    {
        /// <summary>
        /// Joins the sizes with a comma and a space, up to two decimals each, so 100 and 125.5 read
        /// "100, 125.5".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is IEnumerable<double> sizes
                ? string.Join(", ", sizes.Select(s => s.ToString("0.##", CultureInfo.InvariantCulture)))
                : "";

        /// <summary>
        /// Reads the text back; a thrown FormatException is shown by the binding as a validation
        /// error and leaves the sizes as they were.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sizes = new List<double>();
            // Commas, semicolons and spaces all separate sizes, so a comma cannot be a decimal
            // point here.
            foreach (var part in (value as string ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A part that does not parse, or is zero or negative, rejects the whole text.
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) || size <= 0)
                    throw new FormatException("\"" + part + "\" is not a size.");
                sizes.Add(size);
            }
            // An empty or blank text is rejected, so a series always keeps at least one size.
            if (sizes.Count == 0) throw new FormatException("A series needs at least one size.");
            // Duplicates go and the rest is sorted, so "200; 100, 100 150" becomes 100, 150, 200.
            return sizes.Distinct().OrderBy(s => s).ToList();
        }
    }

    /// <summary>
    /// The rows of a list that the filter keeps, for a page to edit; any change is written back to the list,
    /// the rows the page hides first.
    /// </summary>
    private static ObservableCollection<T> Mirror<T>(Func<List<T>> list, Func<T, bool> keep)
    {
        // The view is a filtered copy of the list taken now; the rows are the same objects, so
        // editing a row's properties changes the project directly.
        var view = new ObservableCollection<T>(list().Where(keep));
        // Any add, remove or move in the view rewrites the whole list: rows the filter does not
        // keep first, then the view's rows in their order.
        view.CollectionChanged += (_, _) =>
        {
            // The list is fetched through the delegate at each change.
            var all = list();
            // E.g. a list of duct D1, tray T1 and duct D2 on the duct page becomes T1, D1, D2, D3
            // after adding D3, with the tray moved to the front.
            var hidden = all.Where(x => !keep(x)).ToList();
            all.Clear();
            all.AddRange(hidden);
            all.AddRange(view);
        };
        return view;
    }

    /// <summary>
    /// Adds a new row to the shown list, selects it, and runs the page's change callback.
    /// </summary>
    private void Add()
    {
        // Pages without a list leave these null, so the button does nothing there.
        if (_items == null || _create == null) return;
        Commit();   // rows already typed must not be rebound away and lost
        var row = _create();
        // Adding to the mirror collection also writes the row into the project's list.
        _items.Add(row);
        _grid!.SelectedItem = row;
        _grid.ScrollIntoView(row);
        // Runs after the row is in the project, so a tree rebuild sees it.
        _changed?.Invoke();
    }

    /// <summary>
    /// Removes the selected row from the shown list and the project's list, without asking first.
    /// </summary>
    private void Delete()
    {
        // Needs both a list page and a selected row.
        if (_items is not IList items || _grid?.SelectedItem is not object row) return;
        Commit();   // rows already typed must not be rebound away and lost
        items.Remove(row);
        // The change callback lets the tree drop a branch for the removed row.
        _changed?.Invoke();
    }

    /// <summary>
    /// Moves the selected row one place up (-1) or down (+1) in the shown list and the project's
    /// list.
    /// </summary>
    private void Move(int step)
    {
        if (_items is not IList items || _grid?.SelectedItem is not object row) return;
        Commit();   // rows already typed must not be rebound away and lost
        var from = items.IndexOf(row);
        var to = from + step;
        // Moves past either end are ignored: with rows a, b, c and a selected, Up does nothing,
        // while Down gives b, a, c.
        if (from < 0 || to < 0 || to >= items.Count) return;
        // RemoveAt and Insert each raise a change, so the mirror rewrites the project's list twice
        // and ends with the new order.
        items.RemoveAt(from);
        items.Insert(to, row);
        // Keeps the moved row selected so repeated clicks keep moving it.
        _grid.SelectedItem = row;
        _changed?.Invoke();
    }

    /// <summary>
    /// Writes any edit still open in the current grid: the cell first, then the row.
    /// </summary>
    private void Commit()
    {
        // Safe to call on pages without a grid, where both calls are skipped.
        _grid?.CommitEdit(DataGridEditingUnit.Cell, true);
        _grid?.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>Refills the tree's list branches from the project and keeps the page shown.</summary>
    private void BuildTreeKeeping()
    {
        // The page content, title, hint and list state are saved here and put back after the
        // refill, so the table being edited stays shown with its buttons working.
        var page = _page.Content;
        var title = _title.Text;
        var hint = _hint.Text;
        var grid = _grid;
        var items = _items;
        var create = _create;
        var changed = _changed;
        // The nodes are copied to a list first, since Refill changes the tree's items while this
        // loops.
        foreach (var item in Descendants(_tree.Items).ToList())
            if (item.Header is "Sizing methods" or "Pipe series" or CableSeriesNode or "Power cables" or "Protective devices") Refill(item);
        // The saved state is restored in full, including the change callback.
        _page.Content = page;
        _title.Text = title;
        _hint.Text = hint;
        _grid = grid;
        _items = items;
        _create = create;
        _changed = changed;
        // A list page is the only caller, so the bar is shown again.
        _listButtons.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the children of one list branch from the current project; the header picks which
    /// list.
    /// </summary>
    private void Refill(TreeViewItem node)
    {
        // Children are cleared before refilling, so repeated calls do not duplicate them.
        node.Items.Clear();
        if (node.Header is "Sizing methods")
            foreach (var method in _project.SizingMethods)
                node.Items.Add(Node(method.Name, () => ShowCriteria(method)));
        else if (node.Header is CableSeriesNode)
        {
            // FillCableSeries adds the children itself, so nothing else runs for this node.
            FillCableSeries(node);
            return;
        }
        else if (node.Header is "Power cables")
            foreach (var cable in Electrical.Cables.Where(k => k.Kind == MepCableKind.Power))
                node.Items.Add(Node(cable.Code, () => ShowAmpacity(cable)));
        else if (node.Header is "Protective devices")
            foreach (var protection in Electrical.Protections)
                node.Items.Add(Node(protection.Code, () => ShowRatings(protection)));
        else
            foreach (var series in _project.DuctSeries.Where(s => s.Pipe))
                node.Items.Add(Node(series.Code, () => ShowPipeSizes(series)));
    }

    /// <summary>
    /// Every tree item below the given items, each parent before its children, depth first.
    /// </summary>
    private static IEnumerable<TreeViewItem> Descendants(ItemCollection items)
    {
        foreach (var item in items.OfType<TreeViewItem>())
        {
            yield return item;
            // Recursion walks the whole depth of the tree.
            foreach (var child in Descendants(item.Items)) yield return child;
        }
    }

    /// <summary>
    /// Writes the project as JSON to a file the user picks; the drawing's link to a project file is
    /// left alone.
    /// </summary>
    private void Export()
    {
        // A pending cell edit is committed first so it is in the file.
        Commit();
        var dialog = new SaveFileDialog
        {
            Filter = "Vector MEP project (*.vmproj.json)|*.vmproj.json",
            FileName = (_project.Name.Length > 0 ? _project.Name : "project") + ".vmproj.json",
        };
        // A cancelled dialog writes nothing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, _project.ToJson(), new UTF8Encoding(false));
            // Clears an older error after a good export.
            _error.Text = "";
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Only file and access errors are caught and shown; others are not caught here.
            _error.Text = "Not exported: " + exc.Message;
        }
    }

    /// <summary>
    /// Shows where the project is kept: a pending disconnect wins over a pending connection, that
    /// over no link, and a link shows its file state.
    /// </summary>
    private void ShowFile()
    {
        string text;
        var color = MepTheme.Muted;
        // The pending choice is what OK will do, so it is shown in place of the current link.
        if (Disconnect) text = "Disconnected on OK (the drawing keeps its copy).";
        else if (ConnectTo != null) text = Path.GetFileName(ConnectTo) + " — connected on OK.";
        else if (_linked == null) text = "None: the project lives in this drawing only.";
        else
        {
            // The state decides the text after the file name; Changed, Missing and every other
            // state each get their own wording.
            text = Path.GetFileName(_linked) + " " + _state switch
            {
                MepProjectFileState.Changed => "— changed since this drawing copied it: run VMUPDATE before saving changes.",
                MepProjectFileState.Missing => "— not found: changes stay in the drawing.",
                _ => "— up to date; OK saves it too.",
            };
            // Only a file changed since the drawing copied it is shown in the error colour.
            if (_state == MepProjectFileState.Changed) color = MepTheme.Error;
        }
        _file.Text = text;
        _file.Foreground = color;
        // && binds tighter than ||: enabled when a link exists and is not already dropped, or when
        // a connection is pending; after New… on an unlinked drawing it is enabled, and once
        // pressed it is disabled again.
        _disconnect.IsEnabled = _linked != null && !Disconnect || ConnectTo != null;
    }

    /// <summary>
    /// Asks for a new project file path and records it as the connection to make on OK.
    /// </summary>
    private void NewFile()
    {
        // Commits a pending cell edit before the dialog takes the focus.
        Commit();
        var dialog = new SaveFileDialog
        {
            Filter = "Vector MEP project file (*.vmproj)|*.vmproj",
            FileName = (_project.Name.Length > 0 ? _project.Name : "Project") + ".vmproj",
            OverwritePrompt = true,
        };
        // A cancelled dialog changes nothing.
        if (dialog.ShowDialog(this) != true) return;
        // The file is written on OK, when the drawing connects to it.
        ConnectTo = dialog.FileName;
        // A new connection replaces a pending disconnect.
        Disconnect = false;
        // The status line now names the chosen file.
        ShowFile();
    }

    /// <summary>
    /// Loads a project file, checks it, and on success makes it the edited project and the pending
    /// connection.
    /// </summary>
    private void ConnectFile()
    {
        // A cancelled dialog leaves everything as it was.
        var dialog = new OpenFileDialog { Filter = "Vector MEP project file (*.vmproj)|*.vmproj" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Loading can fail with the errors the catch below lists; any other error is not
            // caught here.
            var loaded = MepProjectFile.Load(dialog.FileName);
            // The drawing keeps its active storey when the file has it.
            var active = _project.Storey.Name;
            if (loaded.Storeys.Any(s => s.Name.Equals(active, StringComparison.OrdinalIgnoreCase)))
                loaded.ActiveStorey = active;
            // The check runs on the loaded project; a problem leaves the current project and
            // connection untouched.
            var problem = _check(loaded);
            if (problem != null)
            {
                _error.Text = Path.GetFileName(dialog.FileName) + " cannot be used here: " + problem;
                return;
            }
            // The loaded project replaces the edited one, so edits made so far in this window are
            // dropped.
            _project = loaded;
            ConnectTo = dialog.FileName;
            Disconnect = false;
            _error.Text = "";
            // The tree is rebuilt so every node points at the loaded project.
            BuildTree();
            ShowFile();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException)
        {
            // The message says why the file was not used.
            _error.Text = "Not connected: " + exc.Message;
        }
    }

    /// <summary>
    /// Replaces the settings with a JSON project file after validating it; the project file link is
    /// not changed.
    /// </summary>
    private void Import()
    {
        // Accepts both the export extension and plain JSON files.
        var dialog = new OpenFileDialog { Filter = "Vector MEP project (*.vmproj.json;*.json)|*.vmproj.json;*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A file that is not readable or not valid JSON ends in the catch below.
            var loaded = MepProject.FromJson(File.ReadAllText(dialog.FileName));
            // The loaded project is validated by MepCommands.Validate; a problem leaves the
            // current project as it was.
            var problem = MepCommands.Validate(loaded);
            if (problem != null)
            {
                _error.Text = "Not imported: " + problem;
                return;
            }
            // Edits made so far in the window are replaced by the imported settings.
            _project = loaded;
            _error.Text = "";
            // The tree is rebuilt so every node points at the imported project.
            BuildTree();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException)
        {
            _error.Text = "Not imported: " + exc.Message;
        }
    }

    // ---- OK ----

    private void Accept()
    {
        // A cell still being edited is written before the check.
        Commit();
        // A pipe series' Sizes become its DNs in ascending order, so DNs 25, 15, 20 give 15, 20,
        // 25.
        foreach (var series in _project.DuctSeries.Where(s => s.Pipe))
            series.Sizes = series.PipeSizes.Select(p => p.Dn).OrderBy(d => d).ToList();
        // A problem keeps the window open and shows the text.
        var problem = _check(_project);
        if (problem != null)
        {
            _error.Text = problem;
            return;
        }
        // Closes the window with true; the caller then reads Result.
        DialogResult = true;
    }

    // ---- small helpers ----

    private static string Unique(string stem, IEnumerable<string> taken)
    {
        // Names are compared without case, so "a1" blocks "A1".
        var set = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first free number wins: with A1 and A2 taken, stem A gives A3; the set is finite, so
        // the loop ends.
        for (var n = 1; ; n++)
            if (!set.Contains(stem + n)) return stem + n;
    }

    /// <summary>
    /// Turns a property name into label words and adds a unit: "FilterPressure" gives "Filter
    /// pressure [Pa]", while other names such as "DamperTee" give "Damper tee ζ".
    /// </summary>
    private static string Words(string name)
    {
        // The first character is kept as it is; only later capitals are split off.
        var output = new StringBuilder();
        foreach (var c in name)
        {
            // Each capital after the first starts a new lower-case word, so a run of capitals
            // becomes single letters.
            if (char.IsUpper(c) && output.Length > 0) output.Append(' ').Append(char.ToLowerInvariant(c));
            else output.Append(c);
        }
        // Names ending in Pressure are taken as pressure drops in pascals; every other name is a
        // loss coefficient.
        return name.EndsWith("Pressure", StringComparison.Ordinal) ? output + " [Pa]" : output + " ζ";
    }

    // ---- shared lookup lists for the grid rows ----

    private static List<object> Values<T>() where T : struct, Enum =>
        Enum.GetValues<T>().Cast<object>().ToList();

}
