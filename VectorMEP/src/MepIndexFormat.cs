namespace VectorMEP;

/// <summary>A named layout typed against the numbering tool. Writing with one
/// sets its prefix, suffix, first number and digit count at once, so the same
/// objects read differently on a design drawing and a works drawing, or between
/// the services it is plotted for.</summary>
public sealed class MepIndexFormat
{
	public string Name { get; set; } = "";
	public string Description { get; set; } = "";
	public string Prefix { get; set; } = "";
	public string Suffix { get; set; } = "";
	public int First { get; set; } = 1;
	/// <summary>
	/// Text clamps this to between 1 and 9. With prefix "AT-", 7 reads "AT-007", and a longer
	/// number such as 1234 is not cut, reading "AT-1234".
	/// </summary>
	public int Digits { get; set; } = 3;

	/// <summary>The group this format belongs to, empty for none.</summary>
	public string Group { get; set; } = "";

	/// <summary>The objects this format numbers, empty for any.</summary>
	public List<MepTextGroup> Validity { get; set; } = [];

	/// <summary>Whether the counter starts at <see cref="First"/> again for each
	/// system, so every system reads ...001 up on its own rather than all of
	/// them sharing one count across the project.</summary>
	public bool PerSystem { get; set; }

	/// <summary>The text this format produces for a number: its prefix, the
	/// number padded to the digit count, then its suffix.</summary>
	public string Text(int number) =>
		Prefix + number.ToString(new string('0', Math.Clamp(Digits, 1, 9)),
			System.Globalization.CultureInfo.InvariantCulture) + Suffix;

	/// <summary>Whether the format numbers the object that groups with <paramref name="group"/>.</summary>
	public bool Takes(MepTextGroup group) => Validity.Count == 0 || Validity.Contains(group);

	/// <summary>
	/// Validity is copied into a new list, so editing the clone's objects leaves the original's
	/// untouched.
	/// </summary>
	public MepIndexFormat Clone() => new()
	{
		Name = Name, Description = Description, Prefix = Prefix, Suffix = Suffix,
		First = First, Digits = Digits, Group = Group, PerSystem = PerSystem,
		Validity = Validity.ToList(),
	};

	/// <summary>The layouts a project starts with: one per common kind of object
	/// a label numbers.</summary>
	public static List<MepIndexFormat> Defaults() =>
	[
		new() { Name = "Air terminals", Description = "Supply and extract air devices", Prefix = "AT-", Group = "Ventilation", Validity = [MepTextGroup.AirTerminal] },
		new() { Name = "Dampers", Description = "Balancing and fire dampers", Prefix = "D-", Group = "Ventilation", Validity = [MepTextGroup.Damper, MepTextGroup.FireDamper] },
		new() { Name = "Radiators", Description = "Heating radiators", Prefix = "R-", Group = "Heating", Validity = [MepTextGroup.Radiator] },
		new() { Name = "Equipment", Description = "Air handling units, fans, pumps", Prefix = "EQ-", Digits = 2, Validity = [MepTextGroup.Equipment] },
	];
}
