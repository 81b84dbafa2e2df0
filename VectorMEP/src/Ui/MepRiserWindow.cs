/*
 * A modal WPF dialog that collects the settings for a riser running from the storey being drawn on
 * to another storey: the destination, the end level, a connection node ID per system, a
 * description, and a riser symbol with its angle. The constructor fills the controls from a
 * suggested request and wires their events. Storey and level edits refresh a note, the two radio
 * buttons convert the typed level between floor-relative and absolute, and edits to the first ID
 * box regenerate the others while synchronizing is on. Finish checks the inputs and only then sets
 * Request and closes the dialog; otherwise it shows the problem in the status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VectorMEP.Ui;

internal sealed class MepRiserWindow : Window
{
  private readonly MepProject _project;
  private readonly ComboBox _storey = new() { Width=220 };
  private readonly TextBox _level = new() { Width=90 };
  private readonly RadioButton _fromFloor = new() { Content="Above that storey's floor",IsChecked=true,Margin=new Thickness(0,0,16,0) };
  private readonly RadioButton _absolute = new() { Content="Absolute" };
  private readonly TextBlock _levelNote = MepTheme.Hint("");
  private readonly CheckBox _sync = new() { Content="Synchronize ID numbers",IsChecked=true,Margin=new Thickness(0,0,0,8) };
  private readonly List<TextBox> _ids = new();
  private readonly TextBox _description = new() { Width=210 };
  private readonly ComboBox _symbol = new() { Width=220 };
  private readonly TextBox _angle = new() { Width=70 };
  private readonly TextBlock _status = MepTheme.Hint("");
  /// <summary>
  /// Set while Follow writes the derived IDs, so any Follow call raised during those writes returns
  /// at once.
  /// </summary>
  private bool _syncing;

  /// <summary>
  /// Stays null until Finish passes every check, so callers should read it only after the dialog
  /// returns true.
  /// </summary>
  public MepRiserRequest? Request { get; private set; }

  public MepRiserWindow(MepProject project,MepRiserRequest suggested,
    IReadOnlyList<string> systems)
  {
    _project=project;
    Title="Vector MEP – Riser";
    Width=840;
    SizeToContent=SizeToContent.Height;
    ResizeMode=ResizeMode.NoResize;
    MepTheme.Apply(this);

    // The storey being drawn on is left out, matched by name ignoring case, and the rest are
    // sorted by elevation so the lowest comes first.
    var others=project.Storeys.Where(s => !s.Name.Equals(project.Storey.Name,StringComparison.OrdinalIgnoreCase))
      .OrderBy(s => s.Elevation).ToList();
    foreach(var storey in others)
    {
      _storey.Items.Add(new ComboBoxItem
      {
        Content=storey.Name+"  ("+storey.Elevation.ToString("0",CultureInfo.InvariantCulture)+" mm)",
        Tag=storey
      });
      // If several storeys match the suggested name, the last match wins, because each match
      // overwrites SelectedIndex.
      if(storey.Name.Equals(suggested.Storey,StringComparison.OrdinalIgnoreCase))
        _storey.SelectedIndex=_storey.Items.Count-1;
    }
    // With no match, the lowest storey is chosen; if the project has no other storey, the box
    // stays empty and Note and Finish report it.
    if(_storey.SelectedIndex<0&&_storey.Items.Count>0) _storey.SelectedIndex=0;
    // The suggested level is shown rounded to whole millimetres and is read as measured from the
    // floor, which matches the radio button checked by default.
    _level.Text=suggested.Level.ToString("0",CultureInfo.InvariantCulture);
    _storey.SelectionChanged+=(_,_) => Note();
    _level.TextChanged+=(_,_) => Note();
    _fromFloor.Checked+=(_,_) => Swap(true);
    _absolute.Checked+=(_,_) => Swap(false);

    // Where it goes
    var where=new StackPanel();
    var destination=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,8) };
    destination.Children.Add(new TextBlock { Text="Destination  ",Width=90,VerticalAlignment=VerticalAlignment.Center });
    destination.Children.Add(_storey);
    where.Children.Add(destination);
    var level=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,6) };
    level.Children.Add(new TextBlock { Text="End level  ",Width=90,VerticalAlignment=VerticalAlignment.Center });
    level.Children.Add(_level);
    level.Children.Add(new TextBlock { Text=" mm",VerticalAlignment=VerticalAlignment.Center });
    where.Children.Add(level);
    var modes=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(90,0,0,0) };
    modes.Children.Add(_fromFloor);
    modes.Children.Add(_absolute);
    where.Children.Add(modes);
    where.Children.Add(_levelNote);

    // Connection nodes
    var nodes=new StackPanel();
    if(systems.Count>1) nodes.Children.Add(_sync);
    var grid=new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(90) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(160) });
    for(var i=0;i<systems.Count;++i)
    {
      grid.RowDefinitions.Add(new RowDefinition { Height=new GridLength(32) });
      var label=new TextBlock { Text=systems[i],VerticalAlignment=VerticalAlignment.Center };
      Grid.SetRow(label,i);
      grid.Children.Add(label);
      // A system without a suggested ID gets a blank box, which Finish rejects until it is filled.
      var box=new TextBox { Text=i<suggested.NodeIds.Count?suggested.NodeIds[i]:"",VerticalAlignment=VerticalAlignment.Center };
      var index=i;
      // The index is copied into a local so each handler keeps its own row rather than the shared
      // loop variable; only the first row drives synchronizing.
      box.TextChanged+=(_,_) => { if(index==0) Follow(); };
      Grid.SetRow(box,i);
      Grid.SetColumn(box,1);
      grid.Children.Add(box);
      _ids.Add(box);
    }
    nodes.Children.Add(grid);
    var desc=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,0) };
    desc.Children.Add(new TextBlock { Text="Description",Width=90,VerticalAlignment=VerticalAlignment.Center });
    desc.Children.Add(_description);
    nodes.Children.Add(desc);
    _description.Text=suggested.Description;
    nodes.Children.Add(MepTheme.Hint("The connection nodes go on the far ends: the drawing of that storey goes on from them (VMNODES links them)."));
    _sync.Checked+=(_,_) => Follow();
    // Unchecking makes the derived boxes editable again but keeps the IDs they already show.
    _sync.Unchecked+=(_,_) =>
    {
      foreach(var box in _ids.Skip(1)) box.IsReadOnly=false;
    };

    // Riser symbol
    foreach(var (name,value) in new (string, MepRiserSymbol)[]
      { ("None",MepRiserSymbol.None),("Circle with an arrow",MepRiserSymbol.Arrow),
        ("Circle with a cross",MepRiserSymbol.Cross) })
    {
      _symbol.Items.Add(new ComboBoxItem { Content=name,Tag=value });
      // If the suggested symbol matches no entry, nothing is selected and Finish falls back to
      // Arrow.
      if(value==suggested.Symbol) _symbol.SelectedIndex=_symbol.Items.Count-1;
    }
    _angle.Text=suggested.SymbolAngle.ToString("0",CultureInfo.InvariantCulture);
    var symbols=new StackPanel();
    var row1=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,8) };
    row1.Children.Add(new TextBlock { Text="Symbol",Width=90,VerticalAlignment=VerticalAlignment.Center });
    row1.Children.Add(_symbol);
    symbols.Children.Add(row1);
    var row2=new StackPanel { Orientation=Orientation.Horizontal };
    row2.Children.Add(new TextBlock { Text="Direction",Width=90,VerticalAlignment=VerticalAlignment.Center });
    row2.Children.Add(_angle);
    row2.Children.Add(new TextBlock { Text=" °  (out for up, in for down)",VerticalAlignment=VerticalAlignment.Center });
    symbols.Children.Add(row2);

    var left=new StackPanel { Width=420,Margin=new Thickness(0,0,14,0) };
    left.Children.Add(MepTheme.Section("Where it goes",where));
    left.Children.Add(MepTheme.Section("Riser symbol",symbols));
    var right=new StackPanel { Width=340 };
    right.Children.Add(MepTheme.Section(systems.Count>1?"Connection nodes":"Connection node",nodes));
    var columns=new StackPanel { Orientation=Orientation.Horizontal };
    columns.Children.Add(left);
    columns.Children.Add(right);

    var body=new StackPanel { Margin=new Thickness(16,14,16,14) };
    body.Children.Add(columns);
    var bar=new DockPanel { Margin=new Thickness(0,4,0,0) };
    var buttons=new StackPanel { Orientation=Orientation.Horizontal };
    var ok=MepTheme.Button("OK",88,accent:true);
    ok.Click+=(_,_) => Finish();
    buttons.Children.Add(ok);
    buttons.Children.Add(MepTheme.Button("Cancel",88,cancel:true));
    DockPanel.SetDock(buttons,Dock.Right);
    bar.Children.Add(buttons);
    bar.Children.Add(_status);
    body.Children.Add(bar);
    Content=body;
    // Running both once after layout makes the derived IDs and the level note match the initial
    // values before any edit.
    Follow();
    Note();
  }

  private MepStorey? Destination => (_storey.SelectedItem as ComboBoxItem)?.Tag as MepStorey;

  // Keep the same level when the starting point changes
  private void Swap(bool fromFloor)
  {
    var storey=Destination;
    if(storey==null||!double.TryParse(_level.Text.Replace(',','.'),NumberStyles.Float,
      CultureInfo.InvariantCulture,out var value)) return;
    _level.Text=(fromFloor?value-storey.Elevation:value+storey.Elevation).ToString("0",
      CultureInfo.InvariantCulture);
  }

  // The level measured from the destination storey's floor
  private double? LevelFromFloor()
  {
    var storey=Destination;
    // A comma is accepted as the decimal separator. Returns null when no destination is chosen or
    // the text is not a number.
    if(storey==null||!double.TryParse(_level.Text.Replace(',','.'),NumberStyles.Float,
      CultureInfo.InvariantCulture,out var value)) return null;
    // Example: with Absolute on, 3500 typed and the destination at 3000, the result is 500.
    return _absolute.IsChecked==true? value-storey.Elevation:value;
  }

  // Where the end comes out and whether it goes up or down from the storey it is drawn on
  private void Note()
  {
    var storey=Destination;
    var above=LevelFromFloor();
    // The direction depends only on the two storey elevations, not on the end level: a destination
    // at 3000 seen from a storey at 0 reads "up" even if the end is typed below 0.
    if(storey==null||above==null) {_levelNote.Text="Type the level.";return;}
    var end=storey.Elevation+above.Value;
    var drawing=_project.Storey.Elevation;
    _levelNote.Text=$"Its end at {end.ToString("0",CultureInfo.InvariantCulture)} mm "+
      $"({above.Value.ToString("0",CultureInfo.InvariantCulture)} above {storey.Name}); "+
      $"it goes {(storey.Elevation>drawing?"up":"down")} from {_project.Storey.Name}.";
  }

  private void Follow()
  {
    if(_syncing||!(_sync.IsChecked==true)||_ids.Count<2) return;
    _syncing=true;
    // An empty first box is treated as "N1"; the loop reads entries 1 to Count-1 of the result and
    // skips entry 0, which belongs to the first box.
    var following=MepCommands.FollowingIds(_ids[0].Text.Trim().Length>0?_ids[0].Text.Trim():"N1",_ids.Count);
    for(var i=1;i<_ids.Count;++i)
    {
      _ids[i].Text=following[i];
      // The derived boxes are locked so they stay in step with the first one.
      _ids[i].IsReadOnly=true;
    }
    _syncing=false;
  }

  private void Finish()
  {
    var storey=Destination;
    if(storey==null) {_status.Text="Choose the destination.";_status.Foreground=MepTheme.Error;return;}
    var above=LevelFromFloor();
    if(above==null) {_status.Text="Type the end level.";_status.Foreground=MepTheme.Error;return;}
    var ids=_ids.Select(b => b.Text.Trim()).ToList();
    // Rejects any blank ID and any two IDs that are equal ignoring case, such as "n1" and "N1".
    if(ids.Any(i => i.Length==0)||ids.Distinct(StringComparer.OrdinalIgnoreCase).Count()<ids.Count)
    {
      _status.Text="Every node needs its own ID.";
      _status.Foreground=MepTheme.Error;
      return;
    }
    // An angle that does not parse is replaced by 45 without any message.
    var angle=double.TryParse(_angle.Text.Replace(',','.'),NumberStyles.Float,
      CultureInfo.InvariantCulture,out var value)?value:45;
    // The destination is passed by name and the level relative to its floor; if no symbol is
    // selected, Arrow is used.
    Request=new MepRiserRequest(storey.Name,above.Value,ids,_description.Text.Trim(),
      (_symbol.SelectedItem as ComboBoxItem)?.Tag is MepRiserSymbol symbol?symbol:MepRiserSymbol.Arrow,angle);
    // Setting DialogResult on a window opened with ShowDialog closes it and returns true to the
    // caller.
    DialogResult=true;
  }
}
