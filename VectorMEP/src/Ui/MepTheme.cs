using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VectorMEP.Ui;

/// <summary>Shared dialog theming: palette brushes, DWM title bar colors, data grid polish and
/// small control factories.</summary>
internal static class MepTheme
{
  [DllImport("dwmapi.dll")]
  static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

  /// <summary>Resolves a named brush from the application palette, gray when it is missing.</summary>
  public static Brush Brush(string key) =>
    Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

  public static Brush Accent => Brush("Ui56.Accent");
  public static Brush Muted => Brush("Ui56.Muted");
  public static Brush Line => Brush("Ui56.Line");
  public static Brush Panel => Brush("Ui56.Panel");
  public static Brush Error => Brush("Ui56.Error");
  public static Brush Window => Brush("Ui56.Window");

  /// <summary>Shows the window as a dialog and returns its result.</summary>
  public static bool? Modal(Window window) => window.ShowDialog();

  /// <summary>Colors the window from the palette, sets Segoe UI, owns it to a loaded main
  /// window (kept out of the taskbar) and colors the title bar once the handle exists.</summary>
  public static void Apply(Window window)
  {
    window.SetResourceReference(Control.BackgroundProperty, "Ui56.Window");
    window.SetResourceReference(Control.ForegroundProperty, "Ui56.Text");
    window.FontFamily = new FontFamily("Segoe UI");
    window.FontSize = 12.5;
    // Owned dialogs stay out of the taskbar and move with their owner.
    window.ShowInTaskbar = false;
    // The window is owned only by a main window that is already loaded and is not this window, so
    // it never becomes its own owner or the owner of a window that has not been shown.
    if (Application.Current?.MainWindow is { IsLoaded: true } main && !ReferenceEquals(main, window))
    {
      window.Owner = main;
      window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }
    else
    {
      window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
    // The handle exists after SourceInitialized.
    window.SourceInitialized += (_, _) => TitleBar(window);
    bool pending = false;
    window.Loaded += (_, _) => Tidy(window);
    // LayoutUpdated fires often, so the pending flag allows only one queued Tidy at a time. Grids
    // and panels that appear later are still reached.
    window.LayoutUpdated += (_, _) =>
    {
      if (pending || !window.IsLoaded) return;
      pending = true;
      // Queuing at Loaded priority lets the current layout pass finish before the visual tree is
      // walked again.
      window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
      {
        pending = false;
        Tidy(window);
      });
    };
  }

  /// <summary>Polishes every data grid below the root and removes the left margin of a button
  /// that leads a horizontal stack. Runs on load and after layout updates.</summary>
  public static void Tidy(DependencyObject root)
  {
    foreach (var grid in Descendants<DataGrid>(root))
      Polish(grid);
    foreach (var panel in Descendants<StackPanel>(root))
    {
      if (panel.Orientation != Orientation.Horizontal
        || panel.Children.Count == 0) continue;
      if (panel.Children[0] is not Button clear) continue;
      // Only the 8-pixel left margin given by Button() is removed, so the first button lines up
      // with the panel edge. Other margins stay as they are.
      if (clear.Margin.Left == 8.0)
        clear.Margin = new Thickness(0, clear.Margin.Top, clear.Margin.Right, clear.Margin.Bottom);
    }
  }

  /// <summary>Right-aligns headers where the data is right-aligned and gives the last column the
  /// spare width, once (the grid is tagged "polished").</summary>
  public static void Polish(DataGrid grid)
  {
    // Polish runs on every layout update, so the tag check makes it one-time per grid. A grid with
    // no columns yet stays untagged and is tried again later.
    if (grid.Tag as string == "polished" || grid.Columns.Count == 0) return;
    CenterCells(grid);
    var polished = grid.ColumnHeaderStyle
      ?? Application.Current?.TryFindResource(typeof(DataGridColumnHeader)) as Style;
    foreach (var column in grid.Columns)
    {
      // A header style set by the caller always wins.
      if (column.HeaderStyle is not null) continue;
      var alignment = column is DataGridBoundColumn bound && bound.ElementStyle is { } style
        ? Alignment(style)
        : HorizontalAlignment.Left;
      if (alignment == HorizontalAlignment.Left) continue;
      // The new header style is based on the grid's or the application's header style, so themed
      // header visuals are kept and only the alignment changes.
      column.HeaderStyle = new Style(typeof(DataGridColumnHeader), polished)
      {
        Setters =
        {
          new Setter(Control.HorizontalContentAlignmentProperty, alignment),
        },
      };
    }
    // The final column takes the spare width, never shrinking below its current width.
    if (grid.Columns.Count > 0
      && grid.Columns.All(c => !c.Width.IsStar))
    {
      // Display order, not collection order, decides which column is shown last after reordering.
      var last = grid.Columns.OrderBy(c => c.DisplayIndex).Last();
      // An auto-sized column reports its width only through ActualWidth. Before measuring this is
      // 0, and the MinWidth floor is then skipped.
      var width = last.Width.IsAbsolute ? last.Width.Value : last.ActualWidth;
      // Pinning MinWidth to the current width lets the last column grow but never shrink under its
      // content.
      if (width > 0) last.MinWidth = Math.Max(last.MinWidth, width);
      last.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
    }
    // The tag is set only when Tag is null, so a grid that already has its own Tag is never marked
    // and is re-polished on later passes.
    grid.Tag ??= "polished";
  }

  /// <summary>
  /// The first matching setter wins, searching from the style itself up through its BasedOn chain.
  /// A Stretch horizontal alignment is passed over, and a missing setter means Left.
  /// </summary>
  static HorizontalAlignment Alignment(Style style)
  {
    for (Style? current = style; current is not null; current = current.BasedOn)
      foreach (var setter in current.Setters.OfType<Setter>())
      {
        if (setter.Property == TextBlock.TextAlignmentProperty
          && setter.Value is TextAlignment text)
          return text switch
          {
            TextAlignment.Right => HorizontalAlignment.Right,
            TextAlignment.Center => HorizontalAlignment.Center,
            _ => HorizontalAlignment.Left,
          };
        if (setter.Property == FrameworkElement.HorizontalAlignmentProperty
          && setter.Value is HorizontalAlignment horizontal
          && horizontal != HorizontalAlignment.Stretch)
          return horizontal;
      }
    return HorizontalAlignment.Left;
  }

  /// <summary>Centers text cells vertically with side padding and centers check boxes, for
  /// columns that have no element style of their own.</summary>
  public static void CenterCells(DataGrid grid)
  {
    foreach (var column in grid.Columns)
    {
      if (column is DataGridTextColumn textColumn && textColumn.ElementStyle is null)
        textColumn.ElementStyle = new Style(typeof(TextBlock))
        {
          Setters =
          {
            new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)),
          },
        };
      else if (column is DataGridCheckBoxColumn checkColumn && checkColumn.ElementStyle is null)
        // DataGrid defaults to left cell alignment, pushing check boxes to the cell start.
        checkColumn.ElementStyle = new Style(
          typeof(CheckBox),
          Application.Current?.TryFindResource(typeof(CheckBox)) as Style)
        {
          // Hit testing is turned off so the check box only displays its value, and clicks go to
          // the cell.
          Setters =
          {
            new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(UIElement.IsHitTestVisibleProperty, false),
          },
        };
    }
  }

  /// <summary>Square glyph button shared by grids and forms.</summary>
  public static Button Glyph(string glyph, string tip) => new()
  {
    Content = glyph,
    Width = 26,
    Height = 26,
    Padding = new Thickness(0),
    ToolTip = tip,
    VerticalAlignment = VerticalAlignment.Center,
  };

  /// <summary>Dialog button. MinWidth alone means a long caption grows the button instead
  /// of truncating it.</summary>
  public static Button Button(
    string text, double width = 88, bool isDefault = false, bool isCancel = false,
    bool primary = false, bool cancel = false, bool accent = false, bool hero = false, bool ghost = false,
    bool @default = false)
  {
    var button = new Button
    {
      Content = text,
      MinWidth = width,
      Height = hero ? 30 : 26,
      Margin = new Thickness(8, 0, 0, 0),
      IsDefault = isDefault || primary || @default,
      IsCancel = isCancel || cancel,
      Padding = new Thickness(10, 0, 10, 0),
    };
    // Primary, accent and hero buttons are filled with the accent colour; a ghost button has no
    // fill and no border.
    if (primary || accent || hero)
    {
      button.Background = Accent;
      button.Foreground = Brushes.White;
      button.BorderBrush = Accent;
    }
    else if (ghost)
    {
      button.Background = Brushes.Transparent;
      button.BorderThickness = new Thickness(0);
    }
    if (hero) button.FontWeight = FontWeights.SemiBold;
    return button;
  }

  /// <summary>ACI swatch. Indexes outside 1..255 show color 7.</summary>
  public static System.Windows.Shapes.Rectangle Swatch(string aci)
  {
    // Text that is not a number, or a number outside 1..255, falls back to index 7. For example,
    // "0", "256" and "abc" all show color 7.
    var color = int.TryParse(aci, out var n) && n is >= 1 and <= 255 ? n : 7;
    var rgb = MitaNia.Core.CadColors.IndexRgb(color);
    return new System.Windows.Shapes.Rectangle
    {
      Width = 12,
      Height = 12,
      Stroke = Line,
      StrokeThickness = 1,
      Fill = new SolidColorBrush(Color.FromRgb(
        (byte)(rgb >> 16),
        (byte)(rgb >> 8),
        (byte)rgb)),
      Margin = new Thickness(0, 0, 8, 0),
    };
  }

  /// <summary>List row item: optional color swatch, semibold code with a minimum width, and a
  /// muted description.</summary>
  public static FrameworkElement Item(string code, string description, string? aci = null)
  {
    var panel = new StackPanel { Orientation = Orientation.Horizontal };
    if (aci is not null) panel.Children.Add(Swatch(aci));
    panel.Children.Add(new TextBlock { Text = code, MinWidth = 64, FontWeight = FontWeights.SemiBold });
    if (description.Length > 0)
      panel.Children.Add(new TextBlock
      {
        Text = description,
        Foreground = Muted,
        Margin = new Thickness(8, 0, 0, 0),
      });
    return panel;
  }

  /// <summary>Renders the window's content on its own background into a PNG in the folder,
  /// numbering the name when the file already exists.</summary>
  static void Picture(Window window, string folder, string name)
  {
    // A root that has not been laid out (width under 1) gives no picture, and no file is written.
    if (window.Content is not FrameworkElement root || root.ActualWidth < 1) return;
    var margin = root.Margin;
    // The bitmap includes the root's margin, painted with the window background, so the exported
    // picture matches the padding seen on screen.
    var width = root.ActualWidth + margin.Left + margin.Right;
    var height = root.ActualHeight + margin.Top + margin.Bottom;
    var bitmap = new RenderTargetBitmap(
      (int)Math.Ceiling(width), (int)Math.Ceiling(height),
      96.0, 96.0, PixelFormats.Pbgra32);
    var visual = new DrawingVisual();
    using (var context = visual.RenderOpen())
    {
      context.DrawRectangle(window.Background, null, new Rect(0, 0, width, height));
      context.DrawRectangle(
        new VisualBrush(root) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left,
          AlignmentY = AlignmentY.Top },
        null,
        new Rect(margin.Left, margin.Top, root.ActualWidth, root.ActualHeight));
    }
    bitmap.Render(visual);
    // The name is used exactly as given, so characters that are not valid in a path make Combine
    // or Create throw.
    var path = System.IO.Path.Combine(folder, name + ".png");
    // Existing files are never overwritten. A second export of "x" is saved as x-2.png, then
    // x-3.png, and so on.
    for (var n = 2; System.IO.File.Exists(path); n++) path = System.IO.Path.Combine(folder, $"{name}-{n}.png");
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(bitmap));
    using var stream = System.IO.File.Create(path);
    encoder.Save(stream);
  }

  /// <summary>Text block for a field label.</summary>
  public static System.Windows.Controls.TextBlock Label(
    string text, double top = 0) =>
    new()
    {
      Text = text,
      Margin = new Thickness(0, top, 0, 4),
      VerticalAlignment = VerticalAlignment.Center,
    };

  /// <summary>Muted, wrapping helper text beneath a section.</summary>
  public static TextBlock Hint(string text) => new()
  {
    Text = text,
    Foreground = Muted,
    FontSize = 11.5,
    TextWrapping = TextWrapping.Wrap,
    Margin = new Thickness(0, 6, 0, 0),
    LineHeight = 16,
  };

  /// <summary>Settings section: an accent bar and semibold title above the content, inside a
  /// rounded panel card.</summary>
  /// <summary>A two-column form: labels 170 wide, controls taking the rest.</summary>
  public static Grid Form()
  {
    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    return grid;
  }

  /// <summary>Adds a row to a form: the label, then the control beside it.</summary>
  public static void FormRow(Grid grid, string label, FrameworkElement control)
  {
    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    int row = grid.RowDefinitions.Count - 1;
    var text = Label(label);
    text.VerticalAlignment = VerticalAlignment.Center;
    Grid.SetRow(text, row);
    grid.Children.Add(text);
    control.Margin = new Thickness(0, 0, 0, 6);
    Grid.SetRow(control, row);
    Grid.SetColumn(control, 1);
    grid.Children.Add(control);
  }

  public static FrameworkElement Section(string title, UIElement content)
  {
    var stack = new DockPanel { LastChildFill = true };
    var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
    header.Children.Add(new Border
    {
      Width = 3,
      Height = 14,
      CornerRadius = new CornerRadius(1.5),
      Background = Accent,
      Margin = new Thickness(0, 0, 8, 0),
      VerticalAlignment = VerticalAlignment.Center,
    });
    header.Children.Add(new TextBlock
    {
      Text = title,
      FontWeight = FontWeights.SemiBold,
      FontSize = 13,
      VerticalAlignment = VerticalAlignment.Center,
    });
    DockPanel.SetDock(header, Dock.Top);
    stack.Children.Add(header);

    // Content with a fixed height sits at its natural height at the top of the card instead
    // of being stretched; content without one keeps the default Stretch.
    if (content is FrameworkElement element
      && !double.IsNaN(element.Height)
      && element.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty)
        == DependencyProperty.UnsetValue)
      element.VerticalAlignment = VerticalAlignment.Top;

    stack.Children.Add(content);
    return new Border
    {
      Child = stack,
      Background = Panel,
      BorderBrush = Line,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(6),
      Padding = new Thickness(14, 12, 14, 14),
      Margin = new Thickness(0, 0, 0, 12),
    };
  }

  /// <summary>Switches the title bar to dark mode unless the window background is light, and
  /// sets caption, text and border colors from the palette (Windows 11 only).</summary>
  static void TitleBar(Window window)
  {
    // DWM expects COLORREF order, red in the low byte and blue in bits 16 to 23, so pure red
    // becomes 0x0000FF. A brush that is not solid gives 0, which is black.
    int ColorRef(Brush brush) =>
      brush is SolidColorBrush solid
        ? solid.Color.R | (solid.Color.G << 8) | (solid.Color.B << 16)
        : 0;
    var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
    // With no native handle yet there is nothing to color, so the title bar keeps the system look.
    if (handle == IntPtr.Zero) return;
    var windowBrush = Brush("Ui56.Window");
    // A channel sum above 384 (an average above 128 per channel) counts as light and turns dark
    // mode off; a non-solid brush counts as dark.
    var dark = windowBrush is SolidColorBrush s && s.Color.R + s.Color.G + s.Color.B > 384 ? 0 : 1;
    try
    {
      DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
      var caption = ColorRef(windowBrush);
      var text = ColorRef(Brush("Ui56.Text"));
      var border = ColorRef(Line);
      DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
      DwmSetWindowAttribute(handle, 36, ref text, sizeof(int));
      DwmSetWindowAttribute(handle, 34, ref border, sizeof(int));
    }
    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
  }

  /// <summary>
  /// Every character that is not a letter or digit becomes a hyphen, and hyphens at the ends are
  /// trimmed. For example, "Pipe Sizes!" becomes "pipe-sizes".
  /// </summary>
  static string Slug(string text) =>
    new string(text.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-').ToArray()).Trim('-');

  static void Pump()
  {
    // Each pass pushes a nested frame that returns once the dispatcher reaches ApplicationIdle, so
    // queued layout and render work can run. Four passes allow work that queues more work.
    for (int p = 0; p < 4; p++)
    {
      var frame = new System.Windows.Threading.DispatcherFrame();
      System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.ApplicationIdle,
        (Func<bool>)(() => frame.Continue = false));
      System.Windows.Threading.Dispatcher.PushFrame(frame);
    }
  }

  /// <summary>Depth-first walk of the visual tree below the root.</summary>
  static System.Collections.Generic.IEnumerable<T> Descendants<T>(DependencyObject root)
    where T : DependencyObject
  {
    // The walk covers the visual tree only, so content that is not yet realised (closed tabs,
    // virtualised rows) is not reached until a later pass.
    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
    {
      var child = VisualTreeHelper.GetChild(root, i);
      if (child is T match) yield return match;
      foreach (var nested in Descendants<T>(child)) yield return nested;
    }
  }

  /// <summary>All tree view items below the given items, depth first.</summary>
  static System.Collections.Generic.IEnumerable<TreeViewItem> TreeItems(ItemCollection items)
  {
    // Only items that are themselves TreeViewItem are returned, so data-bound items are skipped.
    foreach (var item in items.OfType<TreeViewItem>())
    {
      yield return item;
      foreach (var child in TreeItems(item.Items))
        yield return child;
    }
  }
}
