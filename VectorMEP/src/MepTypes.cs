using System.Globalization;
using System.Text.Json.Serialization;

namespace VectorMEP;

// ------------------------------------------------------ one storey
public sealed class MepStorey
{
    /// <summary>
    /// Elevation, height and X/Y offset are in mm; height is 3000 by default.
    /// </summary>
    public string Name { get; set; } = "";
    public double Elevation { get; set; }
    public double Height { get; set; } = 3000;
    public double X { get; set; }
    public double Y { get; set; }
}

// ------------------------------------------------------ one drawing file
public sealed class MepDrawing
{
    /// <summary>The drawn file name, with its extension exactly as written.</summary>
    public string File { get; set; } = "";
    /// <summary>Where in the model the drawing lives, "A-305-12-BC+7.000".</summary>
    public string Storey { get; set; } = "";
}

// ------------------------------------------------------- pipe sizes

/// <summary>
/// A pipe size, in the steps the manufacturer makes it in, never a continuous one.
/// </summary>
public sealed class MepPipeSize
{
    /// <summary>
    /// Nominal diameter. PipeSize matches it within 0.01, so 50 and 50.004 are the same size.
    /// </summary>
    public double Dn { get; set; }
    /// <summary>Inner diameter, mm.</summary>
    public double Inner { get; set; }
    /// <summary>Outer diameter, mm.</summary>
    public double Outer { get; set; }
}

/// <summary>
/// The "losses" settings sheet: what a bend, a tee or a reducer costs.
/// </summary>
public sealed class MepPipeLosses
{
    /// <summary>
    /// Loss coefficients per fitting on the losses sheet, separate from the duct local losses
    /// below.
    /// </summary>
    public double Bend { get; set; } = 0.3;
    public double TeeThrough { get; set; } = 0.5;
    public double TeeBranch { get; set; } = 1.5;
    public double Reduction { get; set; } = 0.1;
}

// --------------------------------------------------------------- ducts

/// <summary>A manufacturer's size range for ducts, fittings and pipes.</summary>
public sealed class MepDuctSeries
{
    /// <summary>
    /// Pipe is derived from PipeSizes, not from this value, so the two can disagree.
    /// </summary>
    public MepCarrier Carrier { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Material { get; set; } = "";
    public MepSectionShape Shape { get; set; }
    public bool Flexible { get; set; }
    /// <summary>Roughness in mm. 0.15 galvanised sheet metal, 0.1 rigid plastic, 0.8 flexible.</summary>
    public double Roughness { get; set; } = 0.15;
    /// <summary>Per-class geometry limits.</summary>
    public MepTrayFittings Fittings { get; set; }
    /// <summary>
    /// Sizes the series comes in; Nearest picks from these and, when the list is empty, returns the
    /// wanted size unchanged.
    /// </summary>
    public List<double> Sizes { get; set; } = new();
    /// <summary>Pipe sizes with their own inner and outer diameters.</summary>
    public List<MepPipeSize> PipeSizes { get; set; } = new();
    /// <summary>Whether PipeSizes is a metal pipe system rather than HVAC duct.</summary>
    [JsonIgnore]
    public bool Pipe => PipeSizes.Count > 0;
    /// <summary>The size with that nominal diameter, if this series has it.</summary>
    public MepPipeSize PipeSize(double dn) =>
        this.PipeSizes.FirstOrDefault(s => Math.Abs(s.Dn - dn) < 0.01);
    /// <summary>Whether sizes are named by outer diameter and wall rather than by DN.</summary>
    public bool OuterSizes { get; set; }
    /// <summary>"DN50", or "60×2.5", the way the offer lists a pipe: outer × wall.</summary>
    public string SizeName(MepPipeSize size) => this.OuterSizes
        ? $"{size.Outer.ToString("0.#", CultureInfo.InvariantCulture)}×" +
          $"{((size.Outer - size.Inner) / 2).ToString("0.##", CultureInfo.InvariantCulture)}"
        : "DN" + size.Dn.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>A fitting adds this many times its own pressure loss as equivalent length. 1.5 by default.</summary>
    public double BendFactor { get; set; }
    /// <summary>
    /// Not saved; a zero or negative BendFactor reads as 1.5 here, so an unset value in old data
    /// still gives the default.
    /// </summary>
    [JsonIgnore]
    public double Bend => this.BendFactor <= 0 ? 1.5 : this.BendFactor;
    /// <summary>
    /// Fitting kinds and product codes are kept apart per series, so each range can have its own
    /// bends, reducers and tees.
    /// </summary>
    public MepBendType BendType { get; set; }
    public MepReducerType ReducerType { get; set; }
    public MepTeeType TeeType { get; set; }
    /// <summary>Device product codes for bends, reducers and tees, used when materializing fittings.</summary>
    public string BendProduct { get; set; } = "";
    public string ReducerProduct { get; set; } = "";
    public string TeeProduct { get; set; } = "";
    /// <summary>
    /// Piece length, mm. 0 picks the default for the series, negative means none,
    /// positive the exact length.
    /// </summary>
    public double CutLength { get; set; }
    /// <summary>
    /// Piece length actually used: the series default when <see cref="CutLength"/> is 0,
    /// the given length when it is positive, none for flexible series or a negative length.
    /// </summary>
    [JsonIgnore]
    public double Cut => !this.Flexible && this.CutLength >= 0
        ? CutLength > 0 ? CutLength : this.Pipe ? 6000 : this.Shape == MepSectionShape.Rectangular ? 1500 : 3000
        : 0;
    /// <summary>Minimum usable piece length after fittings are removed. Zero means unchecked.</summary>
    public double MinPiece { get; set; } = 100;

    /// <summary>The series size nearest to the wanted one, the bigger on a tie; the wanted size when the series has none.</summary>
    public double Nearest(double wanted) => Sizes.Count == 0 ? wanted :
        Sizes.OrderBy(s => Math.Round(Math.Abs(s - wanted), 6)).ThenByDescending(s => s).First();
}

/// <summary>One size of flange frame.</summary>
public sealed class MepFlangeSeries
{
    /// <summary>
    /// One frame size; the default is 30 mm wide by 12 mm high.
    /// </summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Width of the frame, mm.</summary>
    public double Width { get; set; } = 30;
    /// <summary>Height of the frame, mm.</summary>
    public double Height { get; set; } = 12;
}

/// <summary>A kind of duct insulation, by thickness and thermal conductivity.</summary>
public sealed class MepInsulationSeries
{
    /// <summary>
    /// Thickness in mm and conductivity in W/mK together give the thermal resistance of this
    /// insulation.
    /// </summary>
    public MepInsulationPurpose Purpose { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Material { get; set; } = "";
    /// <summary>Thickness, mm.</summary>
    public double Thickness { get; set; }
    /// <summary>W/mK.</summary>
    public double Conductivity { get; set; }
}

/// <summary>Criteria for automatic sizing: the maximum up to a given size, separately.</summary>
public sealed class MepSizingCriterion
{
    /// <summary>Criteria are compared by equivalent diameter.</summary>
    public double UpToDiameter { get; set; }
    /// <summary>
    /// Limits that apply up to UpToDiameter; a list of criteria sets different limits for each size
    /// band.
    /// </summary>
    public double MaxVelocity { get; set; }
    public double MaxPressureDrop { get; set; }
}

/// <summary>Sizing methods: a rule for which size is chosen and when, and for velocity and pressure loss.</summary>
public sealed class MepSizingMethod
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Rule for choosing the size that connects to a device; by default the device size or a bigger
    /// one.
    /// </summary>
    public MepConnectionRule ConnectionRule { get; set; } = MepConnectionRule.DeviceSizeOrBigger;
    /// <summary>
    /// Smallest allowed short-to-long side ratio for rectangular sections; 0.25 allows up to 4:1,
    /// so 800×200 passes and 1000×200 does not.
    /// </summary>
    public double MinAspectRatio { get; set; } = 0.25;
    public bool StaticRegain { get; set; }
    public double BoostVelocityFactor { get; set; } = 1.3;
    public List<MepSizingCriterion> Criteria { get; set; } = new();
    public double ReduceAtPercent { get; set; }
    public double TeeSpacing { get; set; } = 1000;
    /// <summary>
    /// Zero width or height here reads as no limit on that side.
    /// </summary>
    public double MaxWidth { get; set; }
    public double MaxHeight { get; set; }
    public bool KeepHeight { get; set; } = true;
}

/// <summary>Balancing methods: pressure and throttle limits for terminals and dampers.</summary>
public sealed class MepBalancingMethod
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Pressure limits in Pa and throttle limits in percent; the defaults are 20–150 Pa for
    /// terminals, 20–200 Pa for dampers and 10–80 % throttling.
    /// </summary>
    public double TerminalMinPressure { get; set; } = 20;
    public double TerminalMaxPressure { get; set; } = 150;
    public double DamperMinPressure { get; set; } = 20;
    public double DamperMaxPressure { get; set; } = 200;
    public double ThrottleMin { get; set; } = 10;
    public double ThrottleMax { get; set; } = 80;
    public double GivenPressure { get; set; }
}

/// <summary>Component local-loss settings.</summary>
public sealed class MepLocalLosses
{
    /// <summary>
    /// Dimensionless coefficients for the loss of each fitting; SilencerPressure and FilterPressure
    /// are fixed drops in Pa, not coefficients.
    /// </summary>
    public double BendFactor { get; set; } = 0.21;
    public double TeeThrough { get; set; } = 0.1;
    public double TeeBranch { get; set; } = 1.0;
    public double Contraction { get; set; } = 0.05;
    public double ExpansionFactor { get; set; } = 0.30;
    public double DamperOpen { get; set; } = 0.30;
    public double FireDamperOpen { get; set; } = 0.50;
    public double SilencerPressure { get; set; } = 30;
    public double FilterPressure { get; set; } = 100;
}

/// <summary>Sound model settings.</summary>
public sealed class MepNoiseSettings
{
    /// <summary>
    /// Zero for Limit or NrLimit reads as no limit in the sound model.
    /// </summary>
    public double Limit { get; set; }
    public double NrLimit { get; set; }
    public double FanSoundPower { get; set; } = 80;
    public double RoundDuct { get; set; } = 0.15;
    public double RectDuct { get; set; } = 0.6;
    public double RoundBend { get; set; } = 0.5;
    public double RectBend { get; set; } = 2.0;
    public double Silencer { get; set; } = 15;
    public double EndReflection { get; set; } = 1.0;
    public double RoomConstant { get; set; } = 20;
    public double Distance { get; set; } = 1.5;
}

/// <summary>A code string and its display name.</summary>
public sealed class MepCodeValue
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>A selection set: group, systems, kinds and rules.</summary>
public sealed class MepSelectionSet
{
    public string Name { get; set; } = "";
    public List<string> Systems { get; set; } = new();
    public MepPartGroup Group { get; set; }
    public List<MepTextGroup> Kinds { get; set; } = new();
    public List<MepFilterRule> Rules { get; set; } = new();
    /// <summary>
    /// True to match any rule, false to require all of them.
    /// </summary>
    public bool Any { get; set; }
    /// <summary>
    /// Deep copy: the lists are copied and each rule is cloned, so editing the copy leaves the
    /// original set unchanged.
    /// </summary>
    public MepSelectionSet Clone() => new()
    {
        Name = Name, Systems = Systems.ToList(), Group = Group,
        Kinds = Kinds.ToList(), Rules = Rules.Select(r => r.Clone()).ToList(), Any = Any,
    };
}
