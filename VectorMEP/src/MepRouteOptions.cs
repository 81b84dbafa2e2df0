using MitaNia.Core;

namespace VectorMEP;

/// <summary>The options drawing and editing one tool's routes. There is one for
/// ducts and one for pipes, and they stay apart so switching between the two
/// tabs loses nothing.</summary>
public sealed class MepRouteOptions
{
	/// <summary>The shared options for ducts.</summary>
	public static MepRouteOptions Ducts { get; } = new();

	/// <summary>The shared options for pipes.</summary>
	public static MepRouteOptions Pipes { get; } = new()
	{
		System = "HF", Diameter = 20, Elevation = 300,
	};

	/// <summary>The system each new run carries.</summary>
	public string System { get; set; } = "SA";
	/// <summary>The series the next run is built from, empty for the system's
	/// own series.</summary>
	public string Series { get; set; } = "";
	/// <summary>
	/// For pipes this holds a nominal size, which Section and FlowTable look up in the series' pipe
	/// table. For ducts it holds the round duct's own diameter. Take writes either kind back here.
	/// </summary>
	public double Diameter { get; set; } = 200;
	public double Width { get; set; } = 400;
	public double Depth { get; set; } = 200;
	/// <summary>
	/// Together with Reference, this sets where the axis sits. With Bottom, a 200 section drawn at
	/// 2700 puts its axis at 2800.
	/// </summary>
	public double Elevation { get; set; } = 2700;
	public MepHeightReference Reference { get; set; } = MepHeightReference.Axis;

	/// <summary>The two strings a run carries, kept here so the next run starts
	/// where the last one did.</summary>
	public string Status { get; set; } = "";
	public string InstallationCode { get; set; } = "";

	/// <summary>Which side the trunk rides the polyline: on it, or offset from
	/// it by half the width and the chosen extra.</summary>
	public MepSideAlignment Align { get; set; } = MepSideAlignment.Center;

	/// <summary>How far the trunk is pulled aside from the polyline beyond half
	/// its width. Zero keeps the usual spacing.</summary>
	public double ExtraOffset { get; set; }

	/// <summary>Whether a tee cuts a hole in the run it branches from when the
	/// product draws one.</summary>
	public bool TeeCuts { get; set; }

	/// <summary>Whether fittings draw from the supplier's real block rather than
	/// the generic picture of them.</summary>
	public bool RealProducts { get; set; }

	/// <summary>The angle a tee branches off its run, in degrees.</summary>
	public double BranchAngle { get; set; }

	/// <summary>One bend for a change of direction rather than two square ones.</summary>
	public bool Direct { get; set; }

	/// <summary>The name of a flange every new run starts with. Empty places none.</summary>
	public string Flange { get; set; } = "";

	/// <summary>Whether a run should start with a length of flexible connection.</summary>
	public bool FlexibleConnection { get; set; }

	/// <summary>The name of the flexible connection a new run brings when it is
	/// wanted.</summary>
	public string FlexibleSeries { get; set; } = "";

	/// <summary>The length that connection is drawn at.</summary>
	public double FlexibleLength { get; set; } = 500;

	/// <summary>The accessories a new cable-tray run is built from.</summary>
	public MepTrayFittings? Tray { get; set; }

	/// <summary>Designed fall along a pipe, in per cent.</summary>
	public double Slope { get; set; }

	/// <summary>Whether the run rises towards the route's end; off, it falls
	/// towards it.</summary>
	public bool SlopeUp { get; set; }

	/// <summary>Whether the fall option applies to runs of this type at all.
	/// Only the drainage systems are laid to a fall.</summary>
	public bool SlopesFor(MepSystemType type) => Slope > 0
		&& type is MepSystemType.Drainage;

	/// <summary>The height a run's end should carry to leave at this fall, where
	/// <paramref name="from"/> is already at its own height and the horizontal run
	/// between them is what the fall is measured against.</summary>
	public double SlopedZ(CadPoint from, CadPoint to) => from.Z
		+ (SlopeUp ? 1 : -1) * Slope / 100 * new CadPoint(to.X - from.X, to.Y - from.Y, 0).Length;

	/// <summary>
	/// This is the factor the bend radius is multiplied by. A regular radius of 300 becomes 180
	/// when short and 450 when long.
	/// </summary>
	public double BendScale => BendLength switch
	{
		MepBendLength.Short => 0.6,
		MepBendLength.Long => 1.5,
		_ => 1,
	};

	/// <summary>Bend radii scale, short and long relative to regular.</summary>
	public MepBendLength BendLength { get; set; }

	/// <summary>The shape of a bend, null for the catalogue's own.</summary>
	public MepBendType? Bend { get; set; }

	/// <summary>The shape of a transition's taper, null for the catalogue's own.</summary>
	public MepReducerType? Reducer { get; set; }

	/// <summary>The taper for a transition between two rectangular sections.</summary>
	public MepReducerType? ReducerRect { get; set; }

	/// <summary>The taper for the transition where round work meets rectangular
	/// on one run.</summary>
	public MepReducerType? ReducerMixed { get; set; }

	/// <summary>The shape of a tee, null for the catalogue's own.</summary>
	public MepTeeType? Tee { get; set; }

	/// <summary>Whether new sections come locked, never moved by a diameter change.</summary>
	public bool Locked { get; set; }

	/// <summary>The lining a new section gets, null for the system's own.</summary>
	public string? Insulation { get; set; }

	/// <summary>The flow a run is sized for. When above zero, drawing without a
	/// size fits the diameter or section from the sizing method of the system,
	/// and the whole range of options can be listed.</summary>
	public double PreliminaryFlow { get; set; }

	/// <summary>The shape of a tee between rectangular sections, null for the
	/// catalogue's own.</summary>
	public MepTeeType? TeeRect { get; set; }

	/// <summary>The shape a tee takes when a round branch leaves a rectangular run.</summary>
	public MepTeeType? TeeRoundOnRect { get; set; }

	/// <summary>The shape a tee takes when a rectangular branch leaves a round run.</summary>
	public MepTeeType? TeeRectOnRound { get; set; }

	/// <summary>
	/// The copy is a shallow one; the strings are immutable and the rest are values, so only the
	/// tray fittings need a copy of their own.
	/// </summary>
	public MepRouteOptions Clone()
	{
		// Any new reference-typed property must be copied below like Tray, or the copy and the
		// original will share it.
		var copy = (MepRouteOptions)MemberwiseClone();
		// The tray fittings are copied too, so the two stay apart.
		copy.Tray = Tray?.Clone();
		return copy;
	}

	/// <summary>Takes the values of another over this one in place, so something
	/// holding this reference sees them rather than a replacement object.</summary>
	public void CopyFrom(MepRouteOptions other)
	{
		// Every property must be listed here by hand. A property added to the class but left out
		// of this list keeps its old value after a copy.
		System = other.System;
		Series = other.Series;
		Diameter = other.Diameter;
		Width = other.Width;
		Depth = other.Depth;
		Elevation = other.Elevation;
		Reference = other.Reference;
		Insulation = other.Insulation;
		Locked = other.Locked;
		PreliminaryFlow = other.PreliminaryFlow;
		Status = other.Status;
		InstallationCode = other.InstallationCode;
		Bend = other.Bend;
		BendLength = other.BendLength;
		Reducer = other.Reducer;
		ReducerRect = other.ReducerRect;
		ReducerMixed = other.ReducerMixed;
		Tee = other.Tee;
		TeeRect = other.TeeRect;
		TeeRoundOnRect = other.TeeRoundOnRect;
		TeeRectOnRound = other.TeeRectOnRound;
		Align = other.Align;
		ExtraOffset = other.ExtraOffset;
		TeeCuts = other.TeeCuts;
		RealProducts = other.RealProducts;
		BranchAngle = other.BranchAngle;
		Direct = other.Direct;
		Flange = other.Flange;
		FlexibleConnection = other.FlexibleConnection;
		FlexibleSeries = other.FlexibleSeries;
		FlexibleLength = other.FlexibleLength;
		// The fittings are cloned so that later edits to either set of options never reach the
		// other.
		Tray = other.Tray?.Clone();
		Slope = other.Slope;
		SlopeUp = other.SlopeUp;
	}

	/// <summary>The name a reference is called by in a title blocks file, since
	/// the enum's own ToString would write the value out as a number.</summary>
	public static string ReferenceText(MepHeightReference reference) => reference switch
	{
		MepHeightReference.Bottom => "bottom",
		MepHeightReference.Top => "top",
		_ => "axis",
	};

	/// <summary>The height at which the polyline's points belong to the axis.</summary>
	public double AxisHeight(MepSection section) =>
		Reference switch
		{
			MepHeightReference.Bottom => Elevation + ((section.Rectangular ? section.Height : section.Diameter) / 2),
			MepHeightReference.Top => Elevation - ((section.Rectangular ? section.Height : section.Diameter) / 2),
			_ => Elevation,
		};

	/// <summary>How far an alignment carries the trunk off the polyline: aside by
	/// half its width over the chosen extra, negative for left as the drawing's
	/// X runs that way.</summary>
	public double AxisOffset(double half) => Align switch
	{
		MepSideAlignment.Left => -(half + ExtraOffset),
		MepSideAlignment.Right => half + ExtraOffset,
		_ => 0,
	};

	/// <summary>The options for the tool a route is edited through, since only
	/// the panel of that tool is on screen.</summary>
	public static MepRouteOptions For(bool pipe) => pipe ? Pipes : Ducts;

	/// <summary>The series an option names, falling back to the system's own
	/// series when that option names none or one of the wrong medium.</summary>
	public MepDuctSeries SeriesIn(MepProject project, MepSystemDefinition system, bool pipe)
	{
		// The chosen series is used only when it is named, the project has it and it is of the
		// same medium.
		if (Series.Length > 0
			&& project.Series(Series) is { } chosen && chosen.Pipe == pipe)
		{
			return chosen;
		}

		// This fallback uses the system's series, and failing that the first series of the medium.
		// First throws when the project holds no series of that medium at all.
		return project.Series(system.Series) is { } fallback && fallback.Pipe == pipe
			? fallback : project.DuctSeries.First(s => s.Pipe == pipe);
	}

	/// <summary>The section an option names, at the first size the series offers
	/// for a value typed before the series was known.</summary>
	public MepSection Section(MepDuctSeries series, bool pipe)
	{
		if (pipe)
		{
			// The typed value is snapped to the nearest nominal size. The pipe table's outer
			// diameter is used where the series has an entry for it, and otherwise the nominal
			// size itself.
			var dn = series.Nearest(Diameter);
			return MepSection.Round(series.PipeSize(dn)?.Outer ?? dn);
		}

		return series.Shape == MepSectionShape.Rectangular
			? MepSection.Rect(series.Nearest(Width), series.Nearest(Depth))
			: MepSection.Round(series.Nearest(Diameter));
	}

	/// <summary>The lining an option names, or the system's when it names none.</summary>
	public string? InsulationFor(MepSystemDefinition system) => Insulation ?? system.Insulation;

	/// <summary>The size an option's flow implies, with the velocity and loss it
	/// works out to, or null where the option names no flow or the project has
	/// no such system or method.</summary>
	public (MepSection Section, double Velocity, double Friction, double Dimension)? SizeForFlow(
		MepProject project, bool pipe)
	{
		// A flow of zero or below, an unknown system or an unknown sizing method all give null
		// rather than a size.
		if (PreliminaryFlow <= 0 || project.System(System) is not { } type
			|| project.Sizing(type.SizingMethod) is not { } method)
		{
			return null;
		}

		var series = SeriesIn(project, type, pipe);
		var (rho, mu) = type.Medium;

		// A pipe is sized from the heat it carries, so it needs the temperatures
		// of the flow and its return; where that return is missing, or the two
		// match, a drop of twenty degrees is assumed.
		double massFlow;
		if (pipe)
		{
			// Supply at 70 with a return at 50 gives a rise of 20. A missing pair also gives 20.
			var rise = project.System(type.Pair)?.Temperature is { } opposite
				? Math.Abs(type.Temperature - opposite) : 20;
			// Equal temperatures give zero, which would divide by zero below, so twenty is used in
			// its place.
			if (rise <= 0) rise = 20;

			// 4186 is the specific heat of water in J/(kg·K). A flow of 10000 with rho 1000 over
			// 20 degrees works out to about 0.00012.
			massFlow = PreliminaryFlow / (rho * MepWater.SpecificHeat * rise);
		}
		else
		{
			// The hourly flow is divided by 3600 to give a per-second figure.
			massFlow = PreliminaryFlow / 3600; // kg/s
		}
		var current = Section(series, pipe);
		var recommended = MepCalc.Recommend(massFlow, current, series, method, rho, mu / rho);

		var dn = 0.0;
		var inner = recommended.Equivalent;
		// The recommended outer diameter is matched to the pipe table within 0.01. When nothing
		// matches, dn stays 0 and the equivalent diameter stands in for the bore.
		if (pipe && series.PipeSizes.FirstOrDefault(s => Math.Abs(s.Outer - recommended.Diameter) < 0.01) is { } entry)
		{
			dn = entry.Dn;
			inner = entry.Inner;
		}

		// The bore in millimetres is turned into an area in m². A 20 mm bore gives about 3.14e-4
		// m².
		var velocity = massFlow / (pipe
			? Math.PI * inner * inner / 4e6 // m²
			: recommended.Area);

		// Bore and roughness are passed in metres, since both are held in millimetres.
		var friction = pipe
			? MepCalc.Friction(massFlow, inner / 1000, series.Roughness / 1000, rho, mu / rho)
			: MepCalc.Friction(massFlow, recommended, series.Roughness / 1000, rho, mu / rho);

		return (recommended, velocity, friction, dn);
	}

	/// <summary>Every size a series offers with the velocity and loss the flow
	/// gives in it, so the whole options table can be drawn rather than just
	/// the one the drawing tool fits. Empty where the option names no flow.</summary>
	public List<(MepSection Section, double Dn, double Velocity, double Friction)> FlowTable(
		MepProject project, bool pipe)
	{
		var rows = new List<(MepSection, double, double, double)>();
		if (PreliminaryFlow <= 0 || project.System(System) is not { } type)
		{
			return rows;
		}

		var series = SeriesIn(project, type, pipe);
		var (rho, mu) = type.Medium;
		// This repeats the heat-based flow of SizeForFlow inline, with the same twenty-degree
		// fallback. The two must be kept in step or the table and the fitted size will disagree.
		var massFlow = pipe
			? PreliminaryFlow / (rho * MepWater.SpecificHeat * (project.System(type.Pair) is { } opposite
				&& Math.Abs(type.Temperature - opposite.Temperature) > 0
				? Math.Abs(type.Temperature - opposite.Temperature) : 20))
			: PreliminaryFlow / 3600; // kg/s

		foreach (var size in series.Sizes)
		{
			MepSection section;
			double dn = 0, inner;
			if (pipe)
			{
				// Sizes with no pipe-table entry have no bore, so they get no row.
				if (series.PipeSize(size) is not { } entry)
				{
					continue;
				}

				section = MepSection.Round(entry.Outer);
				dn = size;
				inner = entry.Inner;
			}
			else
			{
				// A rectangular size varies only its width. The depth stays at the series size
				// nearest the option's Depth.
				section = series.Shape == MepSectionShape.Rectangular
					? MepSection.Rect(size, series.Nearest(Depth))
					: MepSection.Round(size);
				inner = section.Equivalent;
			}

			var area = pipe ? Math.PI * inner * inner / 4e6 : section.Area;

			rows.Add((section, dn, massFlow / area,
				pipe ? MepCalc.Friction(massFlow, inner / 1000, series.Roughness / 1000, rho, mu / rho)
					: MepCalc.Friction(massFlow, section, series.Roughness / 1000, rho, mu / rho)));
		}

		return rows;
	}

	/// <summary>Adopts a computed size into the options, so the runs drawn next
	/// come out the size the flow asked for.</summary>
	public void Take(MepSection section, double dn = 0)
	{
		// A nominal size takes precedence over the section, so a pipe keeps its nominal size
		// rather than its outer diameter. For ducts SizeForFlow hands back 0 here.
		if (dn > 0) { Diameter = dn; return; }
		if (section.Rectangular) { Width = section.Width; Depth = section.Height; return; }
		Diameter = section.Diameter;
	}
}
