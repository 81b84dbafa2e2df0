/*
 * Models a dynamic block definition as plain serializable data: parameters with geometry and value
 * constraints, actions tied to parameters by name and to objects by id, visibility states, tables
 * and lookup rules, all gathered in CadDynamicBlock. Each parameter derives its length, direction
 * and default text from Base and End, and Snap pulls a value onto a list or an increment grid.
 * CadDynamicBlock finds parameters and actions by case-insensitive name and builds property lists
 * from them. It copies itself through a JSON round trip, so Remap can rewrite object ids on the
 * copy without touching the original.
 */
using System.Globalization;
using System.Text.Json;

namespace MitaNia.Core;

public sealed class CadBlockParameter {
 public string Name { get; set; } = "";
 public string Type { get; set; } = "Linear";
 public string Label { get; set; } = "";
 public string Description { get; set; } = "";
 public CadPoint Base { get; set; }
 public CadPoint End { get; set; }
 public double Angle { get; set; }
 public string ValueSet { get; set; } = "None";
 public double Increment { get; set; }
 public double Minimum { get; set; }
 public double Maximum { get; set; }
 public double Offset { get; set; }
 public int CycleOrder { get; set; }
 public List<double> Values { get; set; } = [];
 public int Grips { get; set; } = 1;
 public bool ShowProperties { get; set; } = true;
 public bool Chain { get; set; }
 public bool IsCounterclockwiseChain { get; set; }
 public bool Visible { get; set; } = true;
 public CadPoint? LabelPoint { get; set; }
 /// <summary>Grip points of the parameter set, at most four, in the block's plane.</summary>
 public List<CadPoint> Points { get; set; } = [];
 /// <summary>Setting the length keeps Base and the direction and moves End; a zero-length parameter points along X.</summary>
 [System.Text.Json.Serialization.JsonIgnore]
 public double Length {
  // Length is measured in the plane and ignores Z, so Base (0,0,0) and End (3,4,9) give 5.
  get => Math.Sqrt((End.X - Base.X) * (End.X - Base.X) + (End.Y - Base.Y) * (End.Y - Base.Y));
  // Direction is read from the current End before End is replaced. A negative value puts End on
  // the other side of Base, so a later Direction turns by pi.
  set => End = new CadPoint(Base.X + value * Math.Cos(Direction), Base.Y + value * Math.Sin(Direction), End.Z);
 }
 /// <summary>
 /// Unlike Length, the midpoint includes Z.
 /// </summary>
 public CadPoint CenterPoint => new((Base.X + End.X) / 2, (Base.Y + End.Y) / 2, (Base.Z + End.Z) / 2);
 public double Direction => Math.Atan2(End.Y - Base.Y, End.X - Base.X);
 /// <summary>
 /// An XY parameter reports only its X offset. Flip and Point always give "0", and any unknown type
 /// gives "".
 /// </summary>
 public string DefaultValue => Type switch {
  "Linear" or "Polar" => Number(Length),
  "Rotation" => Number(Angle),
  "XY" => Number(End.X - Base.X),
  "Flip" => "0",
  "Point" => "0",
  _ => ""
 };
 public double Snap(double value) {
  // Returns the nearest listed value; on a tie MinBy keeps the first in list order. For example,
  // Values [1, 3] and input 2 give 1.
  if (ValueSet == "List" && Values.Count > 0) return Values.MinBy(v => Math.Abs(v - value));
  if (ValueSet == "Increment" && Increment > 0) {
   var min = Minimum;
   // A Maximum that is not above Minimum leaves the range open upward.
   var max = Maximum > Minimum ? Maximum : double.MaxValue;
   value = Math.Clamp(value, min, max);
   // The value is clamped, rounded to a step from min, then capped again. With min 0, step 4 and
   // max 11, input 11 gives 11/4 = 2.75, which rounds to 3 and yields 12, so Math.Min returns 11.
   // Math.Round rounds halves to even: min 0, step 5 and input 12.5 give 2.5, which rounds to 2
   // and yields 10.
   return Math.Min(max, min + Math.Round((value - min) / Increment) * Increment);
  }
  // Any other value set, or a step of zero or less, leaves the value unchanged.
  return value;
 }
 /// <summary>
 /// The "R" format with the invariant culture always writes '.' as the decimal mark, whatever the
 /// current locale.
 /// </summary>
 internal static string Number(double v) => v.ToString("R", CultureInfo.InvariantCulture);
}

public sealed class CadBlockAction {
 public string Name { get; set; } = "";
 public string Type { get; set; } = "Move";
 public string Parameter { get; set; } = "";
 public List<Guid> Objects { get; set; } = [];
 public CadPoint FrameMin { get; set; }
 public CadPoint FrameMax { get; set; }
 public double AngleOffset { get; set; }
 public string Point { get; set; } = "End";
 public double Multiplier { get; set; } = 1;
 public double ColumnSpacing { get; set; }
 public double RowSpacing { get; set; }
 public CadPoint? Location { get; set; }
 /// <summary>"Selection" while the action still waits for its objects, "" once they are set.</summary>
 public string Status { get; set; } = "";
 /// <summary>A Scale action whose factor comes from the parameter's distance path.</summary>
 public bool FactorPath { get; set; }
}

/// <summary>A lookup parameter's rule: the header parameter whose values make the rows and the parameter they drive.</summary>
public sealed class CadLookupRule {
 public string Parameter { get; set; } = "";
 public string Header { get; set; } = "";
 public string Output { get; set; } = "";
}

/// <summary>How BPARAMETERSET labels the value set of a block.</summary>
public enum CadDynamicValueSetKind { None, Default, DefaultX4, NoLabel, Increment }

public sealed class CadVisibilityState {
 public string Name { get; set; } = "";
 public List<Guid> Hidden { get; set; } = [];
 public List<string> HiddenElements { get; set; } = [];
}

public sealed class CadBlockTable {
 public string Name { get; set; } = "";
 public string Kind { get; set; } = "Lookup";
 public bool MustMatch { get; set; }
 public bool ReadOnly { get; set; }
 public List<string> Columns { get; set; } = [];
 public List<List<string>> Rows { get; set; } = [];
}

public sealed class CadDynamicBlock {
 public List<CadBlockParameter> Parameters { get; set; } = [];
 public List<CadBlockAction> Actions { get; set; } = [];
 public List<CadVisibilityState> States { get; set; } = [];
 public string CurrentState { get; set; } = "";
 public List<Guid> Construction { get; set; } = [];
 public List<CadBlockTable> Tables { get; set; } = [];
 public List<CadEntity> HiddenParts { get; set; } = [];
 public List<CadLookupRule> LookupRules { get; set; } = [];
 public CadPoint InsertionBasePoint { get; set; }
 public CadDynamicValueSetKind ValueSetKind { get; set; }
 public Guid? BaseObjectId { get; set; }
 public List<CadBlockConstraintRecord> ConstructionAttributes { get; set; } = [];
 /// <summary>Attribute tags in prompt order.</summary>
 public List<string> AttributeOrder { get; set; } = [];
 public List<CadDynamicProperty> LookupProperties { get; set; } = [];
 /// <summary>
 /// Stays null until LoadInstanceProperties fills it.
 /// </summary>
 public List<CadDynamicProperty>? InstanceProperties { get; set; }
 /// <summary>The first action driven by the named parameter.</summary>
 public CadBlockAction? Action(string parameter) => Actions.FirstOrDefault(a => a.Parameter.Equals(parameter, StringComparison.OrdinalIgnoreCase));
 /// <summary>One property per parameter with its current value; without all, only parameters that show their properties.</summary>
 public void LoadInstanceProperties(bool all) => InstanceProperties = Parameters.Where(p => all || p.ShowProperties)
  .Select(p => new CadDynamicProperty { Name = p.Name, Source = p.Name, Type = p.Type is "Linear" or "Polar" or "XY" ? CadDynamicPropertyType.Distance : CadDynamicPropertyType.String, Value = p.DefaultValue }).ToList();
 /// <summary>The properties the lookup rules drive, one per rule output for each of the given rows.</summary>
 public List<CadDynamicProperty> LookupDrivenProperties(int rows) => LookupRules.SelectMany(rule => Enumerable.Range(0, rows).Select(_ => new CadDynamicProperty
  { Name = rule.Output, Source = rule.Output, Type = CadDynamicPropertyType.Distance, Value = Parameter(rule.Output)?.DefaultValue ?? "" })).ToList();
 /// <summary>
 /// Lookup rules, hidden parts and attribute lists do not count toward emptiness.
 /// </summary>
 public bool IsEmpty => Parameters.Count == 0 && Actions.Count == 0 && States.Count == 0 && Construction.Count == 0 && Tables.Count == 0;
 /// <summary>
 /// The JSON round trip gives a copy that shares no lists or objects with this block. Length is
 /// skipped by JsonIgnore and rebuilt from Base and End.
 /// </summary>
 public CadDynamicBlock Clone() => JsonSerializer.Deserialize<CadDynamicBlock>(JsonSerializer.Serialize(this))!;
 public CadDynamicBlock Remap(Func<Guid, Guid?> map) {
  // Ids that map to null are dropped, so the lists can shrink; the order of the rest is kept.
  List<Guid> M(List<Guid> ids) => ids.Select(map).Where(g => g is not null).Select(g => g!.Value).ToList();
  var b = Clone();
  // Only action objects, state Hidden ids and Construction are passed through the map; other Guid
  // fields are copied as they are.
  foreach (var a in b.Actions) a.Objects = M(a.Objects);
  foreach (var s in b.States) s.Hidden = M(s.Hidden);
  b.Construction = M(b.Construction);
  return b;
 }
 /// <summary>
 /// Returns the first case-insensitive match, so a later parameter with the same name is never
 /// found here.
 /// </summary>
 public CadBlockParameter? Parameter(string name) => Parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// The type is compared case-sensitively, unlike names.
 /// </summary>
 public CadBlockParameter? Visibility => Parameters.FirstOrDefault(p => p.Type == "Visibility");
 public string UniqueStateName() {
  // Counting starts at 0 and returns the first free number. For example, with VisibilityState0 and
  // VisibilityState2 present it returns VisibilityState1.
  for (var i = 0; ; i++) if (States.All(s => !s.Name.Equals("VisibilityState" + i, StringComparison.OrdinalIgnoreCase))) return "VisibilityState" + i;
 }
 public string UniqueName(string prefix) {
  // Counting starts at 1 and checks parameters, actions and tables but not states. For example,
  // prefix "Distance" with "distance1" already present returns "Distance2".
  for (var i = 1; ; i++) {
   var n = prefix + i;
   if (Parameters.All(p => !p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) && Actions.All(a => !a.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) && Tables.All(t => !t.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) return n;
  }
 }
}
