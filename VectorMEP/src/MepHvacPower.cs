using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// HVAC powered plant. A fire damper, air handling unit, fan, pump or boiler is
/// classified from its product tag or its name, and its power requirement becomes
/// a power supply point with its load, phase count and cos φ, placed at the
/// equipment.
/// </summary>
public static class MepHvacPower
{
    /// <summary>The registered application behind the link on a power point.</summary>
    public const string App = "VECTORMEPHVACLINK";

    /// <summary>
    /// The part's kind as the power catalogue knows it — set only for the classes
    /// that have a usual load.
    /// </summary>
    /// <remarks>
    /// Electrical parts are excluded outright. A tagged part whose product the
    /// project knows is classified by that product alone. Otherwise only a device
    /// is classified, by keywords in its name.
    /// </remarks>
    public static MepProductClass? KindOf(
        CadDocument document, MepProject project, CadEntity entity, MepPart part)
    {
        // Electrical parts are never given a supply of their own.
        if (part.Kind == MepPartKind.Electrical) return null;

        (string Designation, string Name, string Size)? tag
            = MepProductTag.Read(document, entity);
        // Once the product is known, its catalogue class decides alone; the name keywords are
        // never consulted for it, even when the class has no usual load.
        if (tag is { } tagged
            && project.Product(tagged.Designation) is { } product)
        {
            switch (product.Class)
            {
                case MepProductClass.FireDamper:
                case MepProductClass.AirHandlingUnit:
                case MepProductClass.Fan:
                case MepProductClass.Pump:
                case MepProductClass.Boiler:
                    return product.Class;
                case MepProductClass.Damper
                    when string.Concat(product.Name, " ", product.Description)
                        .Contains("motor", StringComparison.OrdinalIgnoreCase):
                    // A damper is passive, except the one the catalogue says has
                    // a motor behind it.
                    return product.Class;
            }

            // A known product of any other class has no usual load and gets no power point.
            return null;
        }

        // Untagged parts other than devices, such as ducts and fittings, are not classified by
        // name.
        if (part.Kind != MepPartKind.Device) return null;

        string name = part.Name.ToLowerInvariant();
        // The order of the tests settles a name with several keywords: "ahu" or "air handling"
        // wins over "fan", and "fan" over "boiler" and "pump". Matching is on substrings, so any
        // name containing "fan" counts.
        return name.Contains("air handling") || name.Contains("ahu")
            ? MepProductClass.AirHandlingUnit
            : name.Contains("fan")
                ? MepProductClass.Fan
                : name.Contains("boiler")
                    ? MepProductClass.Boiler
                    : name.Contains("pump")
                        ? MepProductClass.Pump
                        : null;
    }

    /// <summary>
    /// What a class of equipment is usually fed, as a `(watts, phases, cos φ)`
    /// triple — a placeholder load for equipment whose actual draw is not known.
    /// </summary>
    public static (double Watts, int Phases, double CosPhi) Usual(MepProductClass kind)
    {
        (int watts, int phases, double cosPhi) = kind switch
        {
            MepProductClass.AirHandlingUnit => (7500, 3, 0.85),
            MepProductClass.Fan => (750, 1, 0.80),
            MepProductClass.Pump => (250, 1, 0.90),
            MepProductClass.Boiler => (150, 1, 1.00),
            _ => (10, 1, 1.00),
        };
        return (watts, phases, cosPhi);
    }

    /// <summary>
    /// The power a tagged piece of equipment actually draws, from the catalogue
    /// variant its size names — falling back to the class's usual load for an
    /// untagged block, or one whose size the catalogue does not carry.
    /// </summary>
    /// <remarks>
    /// A variant with no power is read as *unspecified* rather than as a draw, and
    /// the usual load is used instead. A variant without phases is taken as
    /// three-phase from 3000 W up, and one without cos φ as 0.85.
    /// </remarks>
    public static (double Watts, int Phases, double CosPhi) PowerOf(
        CadDocument document, MepProject project, CadEntity entity, MepProductClass kind)
    {
        (string Designation, string Name, string Size)? tag
            = MepProductTag.Read(document, entity);
        // An untagged block, an unknown product, a size no variant carries, or a variant with zero
        // or negative power all fall through to the usual load.
        if (tag is { } tagged && project.Product(tagged.Designation) is { } product)
        {
            // The variant is matched on the size the tag names.
            if (product.Variants.FirstOrDefault(
                    v => v.Size.Equals(tagged.Size, StringComparison.OrdinalIgnoreCase))
                is { Power: > 0 } variant)
            {
                // A variant without phases at 3000 W or more is taken as three-phase, so 4000 W
                // gives 3 phases and 2200 W gives 1; a missing cos φ becomes 0.85.
                return (variant.Power,
                    variant.Phases > 0 ? variant.Phases : variant.Power >= 3000 ? 3 : 1,
                    variant.CosPhi > 0 ? variant.CosPhi : 0.85);
            }
        }

        // A class without its own entry in Usual gets 10 W, single-phase, cos φ 1.
        return Usual(kind);
    }

    /// <summary>
    /// The centre a piece of equipment is fed from, from the link its power point
    /// carries — or null for a point the extensions were never written onto.
    /// </summary>
    public static CadPoint? Supplied(CadDocument document, CadEntity powerPoint)
    {
        List<(int Code, string Value)>? link = CadXData.Get(document, powerPoint.Id, App);
        // The link is read only when its first value is the "VMHVAC2" marker and a second value
        // follows; any other shape, or a second value that does not parse as a point, gives null.
        return link is { Count: >= 2 } && link[0].Value == "VMHVAC2"
            && CadSystemVariables.ParsePoint(link[1].Value) is { } point
                ? point
                : null;
    }

    /// <summary>
    /// The equipment's centre on the plan, at zero height.
    /// </summary>
    public static CadPoint Centre(CadEntity entity)
    {
        CadBounds bounds = Geometry.Bounds([entity]);
        // Empty bounds give the default point, which a caller cannot tell apart from a real centre
        // at the origin.
        return bounds.IsEmpty
            ? default
            : new CadPoint(bounds.Center.X, bounds.Center.Y, 0);
    }

    /// <summary>
    /// True when a piece of equipment's centre on the plan lies within 50 units of
    /// the given centre.
    /// </summary>
    public static bool Supplies(CadPoint centre, CadEntity equipment)
    {
        CadPoint target = Centre(equipment);
        // Only the plan distance counts; heights are ignored, which matches Centre placing every
        // point at zero height.
        return new CadPoint(target.X - centre.X, target.Y - centre.Y, 0).Length <= 50;
    }

    /// <summary>
    /// A power supply point fed from a piece of equipment, and the symbol that
    /// marks it on the plan.
    /// </summary>
    /// <remarks>
    /// The point sits at the equipment's centre on the plan, ceiling-mounted and
    /// raised 300 above the highest of its connection ends.
    /// </remarks>
    public static (MepPart Part, MepElectricalData Data, MepGeometry.Shape Shape) PowerPoint(
        CadDocument document, MepProject project,
        CadEntity entity, MepPart part, MepProductClass kind)
    {
        var ends = part.Ends(entity).ToList();

        // The height is taken from the top of the highest connection end, or from
        // the storey at elevation zero when the part has none.
        CadBounds bounds = Geometry.Bounds([entity]);
        // Each end contributes its centre height plus half its section, so a round end at Z 2400
        // with diameter 300 gives 2550, and the point then sits at 2850.
        double bottom = ends.Count > 0
            ? ends.Max(e => e.Point.Z + (e.Rectangular ? e.Section.Height : e.Section.Diameter) / 2)
            : project.StoreyAt(0)?.Elevation ?? 0;
        // Without bounds the first connection end stands in for the centre, and with neither the
        // point falls back to the origin.
        CadPoint centre = !bounds.IsEmpty
            ? new CadPoint(bounds.Center.X, bounds.Center.Y, 0)
            : ends.Count > 0 ? ends[0].Point : default;

        (double watts, int phases, double cosPhi) = PowerOf(document, project, entity, kind);

        var data = new MepElectricalData
        {
            Class = MepProductClass.PowerDevice,

            // Overhead, where a plant supply conventionally lives.
            Mounting = MepMounting.Ceiling,

            Origin = centre with { Z = bottom + 300 },
            AxisX = CadVector.UnitX,
            AxisZ = CadVector.UnitZ,
            Length = 120,
            Width = 120,
            Height = 80,
            Power = watts,
            Phases = phases,
            CosPhi = cosPhi,

            // "HVAC" is used only when the project's register knows that load type.
            LoadType = project.Electrical.LoadType("HVAC") is not null ? "HVAC" : "",
            Description = "Supply of " + (part.Name.Length > 0
                ? part.Name
                : MepProductClasses.Of(kind).Title),
        };

        // A power system is preferred; failing that, the first system of any type is used, and
        // with no systems at all the part carries the code "P".
        MepElectricalSystem? system =
            project.Electrical.Systems.FirstOrDefault(s => s.Type == MepElectricalSystemType.Power)
            ?? project.Electrical.Systems.FirstOrDefault();
        var catalogue = MepProductClasses.Of(MepProductClass.PowerDevice);
        var registered = new MepPart
        {
            Kind = MepPartKind.Electrical,
            System = system?.Code ?? "P",
            Subtype = catalogue.Subtype,
            Name = data.Description,
        };
        return (registered, data, MepElectricalParts.Shape(data, null, project.Electrical.SymbolSize, null));
    }
}
