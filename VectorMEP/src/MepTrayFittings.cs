namespace VectorMEP;

/// <summary>The fittings a run needs, with the list the designer can trim. The carrier
/// decides which fittings are offered and what they are called.</summary>
public sealed class MepTrayFittings
{
    public MepTrayBend HorizontalBend { get; set; }
    public double HorizontalRadius { get; set; }
    public MepTrayBend VerticalBend { get; set; }
    public double VerticalRadius { get; set; } = 100;
    public MepTeeType Branch { get; set; }
    public MepTrayReducer Reducer { get; set; }
    /// <summary>The choices offered, each on or off.</summary>
    public List<MepTrayAccessory> Items { get; set; } = new();

    /// <summary>
    /// Each item is copied into a new accessory, so ticking or renaming in the clone leaves the
    /// source list unchanged.
    /// </summary>
    public MepTrayFittings Clone() => new()
    {
        HorizontalBend = HorizontalBend,
        HorizontalRadius = HorizontalRadius,
        VerticalBend = VerticalBend,
        VerticalRadius = VerticalRadius,
        Branch = Branch,
        Reducer = Reducer,
        Items = Items.Select(i => new MepTrayAccessory { Item = i.Item, Code = i.Code, Name = i.Name, Per = i.Per, InUse = i.InUse }).ToList(),
    };

    /// <summary>The line of a ticked item, for the material takeoff.</summary>
    public MepTrayAccessory? Line(MepTrayItem item) => Items.FirstOrDefault(i => i.Item == item && i.InUse);

    /// <summary>The name a fitting goes by, in the carrier's own words.</summary>
    public static string NameOf(MepTrayItem item, MepCarrier carrier)
    {
        // Any carrier not listed, wire included, is called a tray.
        var noun = carrier switch { MepCarrier.Ladder => "ladder", MepCarrier.Trunking => "trunking",
            MepCarrier.Conduit => "conduit", _ => "tray" };
        // Throws on an empty string, but it is only given the non-empty carrier nouns.
        string Capital(string s) => char.ToUpperInvariant(s[0]) + s[1..];
        return item switch
        {
            MepTrayItem.HorizontalBend => carrier == MepCarrier.Conduit ? "Conduit bend" : $"Horizontal {noun} bend",
            MepTrayItem.VerticalBendUp => $"Vertical {noun} bend, inside (up)",
            MepTrayItem.VerticalBendDown => $"Vertical {noun} bend, outside (down)",
            MepTrayItem.Tee => carrier == MepCarrier.Conduit ? "Conduit tee box" : $"{Capital(noun)} T-branch",
            MepTrayItem.Cross => carrier == MepCarrier.Conduit ? "Conduit cross box" : $"{Capital(noun)} X-branch (cross)",
            MepTrayItem.Reducer => carrier == MepCarrier.Conduit ? "Conduit reducer" : $"{Capital(noun)} reducer",
            MepTrayItem.EndCap => carrier == MepCarrier.Conduit ? "Conduit end cap" : $"{Capital(noun)} end plate",
            MepTrayItem.Coupler => carrier == MepCarrier.Conduit ? "Conduit coupler" : $"{Capital(noun)} coupler (joint set)",
            MepTrayItem.Support => carrier == MepCarrier.Conduit ? "Conduit saddle clip" : carrier == MepCarrier.Trunking ? "Trunking fixing" : $"{Capital(noun)} support / hanger",
            MepTrayItem.Cover => $"{Capital(noun)} cover",
            MepTrayItem.Divider => $"{Capital(noun)} divider",
            _ => "Earth bonding jumper",
        };
    }

    public static MepTrayFittings For(MepCarrier carrier)
    {
        bool conduit = carrier == MepCarrier.Conduit;
        // Ladder and wire carriers are the only ones whose earth bonding jumper starts ticked;
        // every other carrier that is offered one starts with it unticked.
        bool wire = carrier is MepCarrier.Ladder or MepCarrier.Wire;
        // Conduit takes no vertical bends, so its vertical radius starts at zero rather than the
        // default of 100.
        var f = new MepTrayFittings { VerticalRadius = conduit ? 0 : 100 };
        foreach (var item in Enum.GetValues<MepTrayItem>())
        {
            // Conduit takes no vertical bends, covers, dividers or earth jumpers; trunking
            // takes neither a cover nor an earth jumper.
            if (conduit && item is MepTrayItem.VerticalBendUp or MepTrayItem.VerticalBendDown
                or MepTrayItem.Cover or MepTrayItem.Divider or MepTrayItem.EarthBond) continue;
            // A pattern with "or" binds tighter than &&, so this skips both items only when the
            // carrier is trunking.
            if (carrier == MepCarrier.Trunking && item is MepTrayItem.Cover or MepTrayItem.EarthBond) continue;
            // Supports are spaced 0.5 on trunking, 0.8 on conduit and 1.5 otherwise; items not
            // counted per metre keep a factor of zero.
            double per = item switch
            {
                MepTrayItem.Support => carrier == MepCarrier.Trunking ? 0.5 : carrier == MepCarrier.Conduit ? 0.8 : 1.5,
                MepTrayItem.EarthBond => 3,
                MepTrayItem.Cover or MepTrayItem.Divider => 1,
                _ => 0,
            };
            // Covers and dividers are offered but start unticked.
            bool inUse = item switch
            {
                MepTrayItem.Cover or MepTrayItem.Divider => false,
                MepTrayItem.EarthBond => wire,
                _ => true,
            };
            // Code starts empty here, so each takeoff line has a name but no code until one is
            // set.
            f.Items.Add(new() { Item = item, Name = NameOf(item, carrier), Per = per, InUse = inUse });
        }
        return f;
    }
}

/// <summary>One selectable fitting with the code, name and quantity a materials takeoff
/// lists. <see cref="InUse"/> defaults on.</summary>
public sealed class MepTrayAccessory
{
    public MepTrayItem Item { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The quantity factor of the item.</summary>
    public double Per { get; set; }
    public bool InUse { get; set; } = true;

    /// <summary>Counted per metre rather than per run.</summary>
    public bool Counted => Item is MepTrayItem.Coupler or MepTrayItem.Support
        or MepTrayItem.Cover or MepTrayItem.Divider or MepTrayItem.EarthBond;
}
