/*
 * Builds a default electrical configuration of systems, cable types, protective devices, load
 * types and circuit types, and Settings returns a new object on each call. PowerCable finds the
 * cross-section in Sections and uses that index in the parallel resistance, reactance and ampacity
 * tables, then derives a diameter, a weight and a code string. Busbars, Signal, Breaker and Rcbo
 * build the other catalogue entries, and Rcbo starts from a Breaker result. Systems and circuit
 * types point to cables and protections by code text such as "CYY-F-3x2.5" or "MCB-C", so those
 * references match only while the generated codes keep that form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VectorMEP;

/// <summary>Default electrical service configuration of a typical commercial fit-out.</summary>
public static class MepElectricalDefaults
{
    // Section list shared by the power cable types (mm²).
    private static readonly double[] Sections = [ 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240 ];

    // Conductor resistance and reactance per section, Ω/km.
    private static readonly double[] Resistance = [ 12.1, 7.41, 4.61, 3.08, 1.83, 1.15, 0.727, 0.524, 0.387, 0.268, 0.193, 0.153, 0.124, 0.0991, 0.0754 ];
    /// <summary>
    /// Resistance and Reactance have one entry per Sections entry in the same order, so the index
    /// found for a section selects both values, e.g. 2.5 mm² at index 1 gives 7.41 and 0.110.
    /// </summary>
    private static readonly double[] Reactance  = [ 0.115, 0.110, 0.107, 0.100, 0.094, 0.090, 0.086, 0.083, 0.083, 0.082, 0.082, 0.080, 0.080, 0.080, 0.079 ];

    // IEC 60364-5-52 reference methods, in the order of the ampacity rows below.
    private static readonly MepInstallMethod[] Methods =
    [ MepInstallMethod.A1, MepInstallMethod.A2, MepInstallMethod.B1, MepInstallMethod.B2, MepInstallMethod.C, MepInstallMethod.D1, MepInstallMethod.E ];

    // PVC, copper, ampacity A, two loaded conductors. One row per method, one column per section.
    private static readonly double[][] Pvc2 =
    [
        [ 14.5, 19.5, 26, 34, 46, 61, 80, 99, 119, 151, 182, 210, 240, 273, 321 ],
        [ 14, 18.5, 25, 32, 43, 57, 75, 92, 110, 139, 167, 192, 219, 248, 291 ],
        [ 17.5, 24, 32, 41, 57, 76, 101, 125, 151, 192, 232, 269, 300, 341, 400 ],
        [ 16.5, 23, 30, 38, 52, 69, 90, 111, 133, 168, 201, 232, 258, 294, 344 ],
        [ 19.5, 27, 36, 46, 63, 85, 112, 138, 168, 213, 258, 299, 344, 392, 461 ],
        [ 22, 29, 37, 46, 60, 78, 99, 119, 140, 173, 204, 231, 261, 292, 336 ],
        [ 22, 30, 40, 51, 70, 94, 119, 148, 180, 232, 282, 328, 379, 434, 514 ]
    ];
    // PVC, copper, ampacity A, three loaded conductors.
    private static readonly double[][] Pvc3 =
    [
        [ 13.5, 18, 24, 31, 42, 56, 73, 89, 108, 136, 164, 188, 216, 245, 286 ],
        [ 13, 17.5, 23, 29, 39, 52, 68, 83, 99, 125, 150, 172, 196, 223, 261 ],
        [ 15.5, 21, 28, 36, 50, 68, 89, 110, 134, 171, 207, 239, 262, 296, 346 ],
        [ 15, 20, 27, 34, 46, 62, 80, 99, 118, 149, 179, 206, 225, 255, 297 ],
        [ 17.5, 24, 32, 41, 57, 76, 96, 119, 144, 184, 223, 259, 299, 341, 403 ],
        [ 18, 24, 30, 38, 50, 64, 82, 98, 116, 143, 169, 192, 217, 243, 280 ],
        [ 18.5, 25, 34, 43, 60, 80, 101, 126, 153, 196, 238, 276, 319, 364, 430 ]
    ];
    // XLPE, copper, ampacity A, two loaded conductors.
    private static readonly double[][] Xlpe2 =
    [
        [ 19, 26, 35, 45, 61, 81, 106, 131, 158, 200, 241, 278, 318, 362, 424 ],
        [ 18.5, 25, 33, 42, 57, 76, 99, 121, 145, 183, 220, 253, 290, 329, 386 ],
        [ 23, 31, 42, 54, 75, 100, 133, 164, 198, 253, 306, 354, 393, 449, 528 ],
        [ 22, 30, 40, 51, 69, 91, 119, 146, 175, 221, 265, 305, 334, 384, 459 ],
        [ 24, 33, 45, 58, 80, 107, 138, 171, 209, 269, 328, 382, 441, 506, 599 ],
        [ 25, 33, 43, 53, 71, 91, 116, 139, 164, 203, 239, 271, 306, 343, 395 ],
        [ 26, 36, 49, 63, 86, 115, 149, 185, 225, 289, 352, 410, 473, 542, 641 ]
    ];
    // XLPE, copper, ampacity A, three loaded conductors.
    private static readonly double[][] Xlpe3 =
    [
        [ 17, 23, 31, 40, 54, 73, 95, 117, 141, 179, 216, 249, 285, 324, 380 ],
        [ 16.5, 22, 30, 38, 51, 68, 89, 109, 130, 164, 197, 227, 259, 295, 346 ],
        [ 20, 28, 37, 48, 66, 88, 117, 144, 175, 222, 269, 312, 342, 384, 450 ],
        [ 19.5, 26, 35, 44, 60, 80, 105, 128, 154, 194, 233, 268, 300, 340, 398 ],
        [ 22, 30, 40, 52, 71, 96, 119, 147, 179, 229, 278, 322, 371, 424, 500 ],
        [ 21, 28, 36, 44, 58, 75, 96, 115, 135, 167, 197, 223, 251, 281, 324 ],
        [ 23, 32, 42, 54, 75, 100, 127, 158, 192, 246, 298, 346, 399, 456, 538 ]
    ];

    // gG fuse trip times by rated current.
    private static readonly (double In, double t5, double t04)[] FuseTimes =
    [
        (16, 65, 107), (20, 85, 145), (25, 110, 180), (32, 150, 265), (40, 190, 310),
        (50, 250, 460), (63, 320, 550), (80, 425, 820), (100, 580, 1050), (125, 715, 1450),
        (160, 950, 1900), (200, 1250, 2600), (250, 1650, 3500), (315, 2200, 4600), (400, 2840, 6000)
    ];

    /// <summary>
    /// Formats with at most two decimals and the invariant culture, so 2.5 becomes "2.5" whatever
    /// the locale and 4.0 becomes "4", which keeps generated codes like "CYY-F-5x6" stable.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>A copper power cable with its complete ampacity, resistance and reactance tables.</summary>
    public static MepCableType PowerCable(string type, MepCableInsulation insulation, int cores, double section, double pe = 0)
    {
        // Array.IndexOf compares doubles exactly, so section must equal a table entry; 2.5 gives
        // index 1, while a value like 2.4 gives -1.
        int sx = Array.IndexOf(Sections, section);
        if (sx < 0) throw new ArgumentOutOfRangeException(nameof(section), "Not a standard cross-section.");
        // A pe of 0, the default, means no separate PE conductor, and px falls back to the phase
        // index; a pe missing from Sections gives -1, and PeResistance below is then 0.
        int px = pe > 0 ? Array.IndexOf(Sections, pe) : sx;
        bool xlpe = insulation == MepCableInsulation.XLPE;
        // Any insulation other than XLPE selects the PVC tables; the choice also sets
        // MaxTemperature to 90 or 70 further down.
        var two = xlpe ? Xlpe2 : Pvc2;
        var three = xlpe ? Xlpe3 : Pvc3;

        // Round cable diameter from the conductor area and the insulation of the standard.
        double insert = section <= 6 ? 0.8 : section <= 35 ? 1.0 : section <= 95 ? 1.2 : 1.6;
        // Conductor diameter from area (2·√(A/π)), scaled by 1.08, plus insulation on both sides;
        // for 2.5 mm²: 2·0.892·1.08 ≈ 1.927, plus 1.6 gives about 3.527.
        double d = 2 * Math.Sqrt(section / Math.PI) * 1.08 + 2 * insert;
        // Bundle factor by core count; any count other than 2, 3 or 4, such as the 5-core cables
        // in Settings, uses 2.7.
        double k = cores switch { 2 => 2.0, 3 => 2.16, 4 => 2.42, _ => 2.7 };
        // Adds twice the 0.8 layer and a 1.8 or 2.2 sheath; for 3×2.5: 2.16·3.527 ≈ 7.618, plus
        // 2·2.6 = 5.2, gives 12.818, rounded to 12.8.
        double dia = Math.Round(k * d + 2 * (0.8 + (section <= 16 ? 1.8 : 2.2)), 1);
        // Copper mass 8.9 times total conductor area, plus 0.45·1.4 times the outer circle area,
        // rounded to tens; for 3×2.5: 66.75 + 81.07 ≈ 147.8, /10 rounds to 15, giving 150.
        // Math.Round sends midpoints to the even value.
        double weight = Math.Round((8.9 * (section * (pe > 0 ? cores - 1 : cores) + (pe > 0 ? pe : 0)) + 1.4 * Math.PI * dia * dia / 4 * 0.45) / 10) * 10;

        // With a PE section, one core counts as PE: 5 cores, 25 and 16 give "4×25+16"; without it,
        // 3 cores of 2.5 give "3×2.5".
        string cond = pe > 0 ? $"{cores - 1}×{N(section)}+{N(pe)}" : $"{cores}×{N(section)}";
        // The code swaps × for x ("N2XH-4x25+16", "CYY-F-3x2.5"), matching the DefaultCable and
        // Cable strings in Settings. In the ampacity list the Select index picks the row, so
        // Methods must stay in the row order of all four tables.
        return new()
        {
            Code = $"{type}-{cond.Replace('×', 'x')}",
            Name = $"{type} {cond} mm²",
            Kind = MepCableKind.Power,
            Conductor = MepConductor.Copper,
            Insulation = insulation,
            Cores = cores,
            Section = section,
            PeSection = pe,
            Resistance = Resistance[sx],
            PeResistance = pe > 0 && px >= 0 ? Resistance[px] : 0,
            Reactance = Reactance[sx],
            MaxTemperature = xlpe ? 90 : 70,
            Diameter = dia,
            Weight = weight,
            Ampacity = [.. Methods.Select((m, k) => new MepAmpacity { Method = m, TwoLoaded = two[k][sx], ThreeLoaded = three[k][sx] })]
        };
    }

    /// <summary>Preassembled busbar trunking types.</summary>
    public static IEnumerable<MepCableType> Busbars()
    {
        // Rated current, resistance and reactance Ω/km, outline mm, weight.
        var spec = new (int In, double R, double X, double dia, double w)[]
        {
            (160, 0.33, 0.100, 100, 4500),
            (250, 0.21, 0.090, 110, 5800),
            (400, 0.12, 0.080, 140, 8200),
            (630, 0.075, 0.060, 180, 11500)
        };
        // Select is lazy, so each enumeration builds new objects. Section is half the rated
        // current (400 A gives 200), PE resistance equals the phase resistance, and every install
        // method gets the rated current for both loading cases.
        return spec.Select(b => new MepCableType
        {
            Code = $"BUSBAR-{b.In}",
            Name = $"Busbar trunking {b.In} A, aluminium, 3L+N+PE",
            Kind = MepCableKind.Power,
            Conductor = MepConductor.Aluminium,
            Insulation = MepCableInsulation.XLPE,
            Cores = 5,
            Section = b.In / 2.0,
            Resistance = b.R,
            Reactance = b.X,
            PeResistance = b.R,
            MaxTemperature = 90,
            Diameter = b.dia,
            Weight = b.w,
            Busbar = true,
            Ampacity = [.. Enum.GetValues<MepInstallMethod>().Select(m => new MepAmpacity { Method = m, TwoLoaded = b.In, ThreeLoaded = b.In })]
        });
    }

    /// <summary>
    /// Cores is always twice the pair count, so the single-pair coaxial and DALI entries get 2
    /// cores; maxLength and the attenuation values are stored as passed, 0 where Settings gives
    /// none.
    /// </summary>
    private static MepCableType Signal(string code, string name, int pairs, double maxLength, double diameter, double weight, double low = 0, double high = 0)
        => new()
        {
            Code = code,
            Name = name,
            Kind = MepCableKind.Signal,
            Pairs = pairs,
            Cores = 2 * pairs,
            MaxLength = maxLength,
            Diameter = diameter,
            Weight = weight,
            AttenuationLow = low,
            AttenuationHigh = high,
            Reactance = 0
        };

    /// <summary>
    /// Makes ten sizes from 6 to 63 A, each with breaking capacity 10 and overload factor 1.45. The
    /// band is low·In to high·In, so curve C (5, 10) at 16 A spans 80 to 160 A, and Trip04 and
    /// Trip5 both take the upper band value.
    /// </summary>
    private static MepProtection Breaker(string curve, double low, double high)
    {
        // IEC 60898-1 curve band for the rated current In.
        return new()
        {
            Code = $"MCB-{curve}",
            Name = $"Circuit breaker, curve {curve} (IEC 60898-1)",
            Kind = MepProtectionKind.CircuitBreaker,
            Curve = curve,
            Format = curve != null ? curve + "{In}" : "{In}",
            Sizes = [.. new double[] { 6, 10, 13, 16, 20, 25, 32, 40, 50, 63 }.Select(i => new MepProtectionSize
            {
                Rated = i,
                BreakingCapacity = 10,
                OverloadFactor = 1.45,
                BandLow = low * i,
                BandHigh = high * i,
                Trip04 = high * i,
                Trip5 = high * i
            })]
        };
    }

    /// <summary>
    /// Reuses Breaker so the curve bands and per-size values match the plain breaker of the same
    /// curve, then overwrites the identity fields.
    /// </summary>
    private static MepProtection Rcbo(string curve, double low, double high)
    {
        // Breaker returns a new object on each call, so changing it here leaves the MCB entries in
        // Settings untouched.
        var b = Breaker(curve, low, high);
        // "RCBO-C" is the code that the socket-outlet circuit type refers to.
        b.Code = $"RCBO-{curve}";
        b.Name = $"RCBO, curve {curve}, 30 mA (IEC 61009-1)";
        b.Kind = MepProtectionKind.RCBO;
        // Doubled braces escape in the interpolated string, giving the literal placeholder, e.g.
        // "B{In}/30mA".
        b.Format = $"{curve}{{In}}/30mA";
        // 30 matches the 30 mA rating named in Name and Format.
        b.Residual = 30;
        // Keeps only ratings up to 40 A, so 8 of the 10 breaker sizes remain (6 through 40); 50
        // and 63 are dropped.
        b.Sizes = [.. b.Sizes.Where(s => s.Rated is <= 40)];
        // The same object from Breaker is returned with its fields replaced.
        return b;
    }

    /// <summary>The electrical service configuration of a typical commercial fit-out.</summary>
    public static MepElectricalSettings Settings() => new()
    {
        Systems =
        [
            new() { Code = "P", Name = "Power", Type = MepElectricalSystemType.Power, Color = "1", Voltage = 230, DefaultCable = "CYY-F-3x2.5" },
            new() { Code = "L", Name = "Lighting", Type = MepElectricalSystemType.Lighting, Color = "2", Voltage = 230, DefaultCable = "CYY-F-3x1.5" },
            new() { Code = "EL", Name = "Emergency lighting", Type = MepElectricalSystemType.EmergencyLighting, Color = "6", Voltage = 230, DefaultCable = "CYY-F-3x1.5" },
            new() { Code = "D", Name = "Data", Type = MepElectricalSystemType.Data, Color = "4", Voltage = 0, DefaultCable = "UTP6" },
            new() { Code = "TV", Name = "Television", Type = MepElectricalSystemType.Communication, Color = "140", Voltage = 0, DefaultCable = "COAX75" },
            new() { Code = "FA", Name = "Fire alarm", Type = MepElectricalSystemType.FireAlarm, Color = "10", Voltage = 24, DefaultCable = "FA-2x2x0.8" },
            new() { Code = "SEC", Name = "Security", Type = MepElectricalSystemType.Security, Color = "3", Voltage = 12, DefaultCable = "SIG-2x2x0.8" },
            new() { Code = "BA", Name = "Building automation", Type = MepElectricalSystemType.BuildingAutomation, Color = "30", Voltage = 24, DefaultCable = "BUS-2x2x0.8" },
            new() { Code = "CT", Name = "Cable routes", Type = MepElectricalSystemType.CableRoute, Color = "8", Voltage = 0 }
        ],
        Cables =
        [
            ..new[] { 1.5, 2.5, 4.0, 6.0 }.Select(s => PowerCable("CYY-F", MepCableInsulation.PVC, 3, s)),
            ..new[] { 1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0 }.Select(s => PowerCable("CYY-F", MepCableInsulation.PVC, 5, s)),
            PowerCable("N2XH", MepCableInsulation.XLPE, 5, 10),
            PowerCable("N2XH", MepCableInsulation.XLPE, 5, 16),
            ..new (double s, double pe)[] { (25, 16), (35, 16), (50, 25), (70, 35), (95, 50), (120, 70), (150, 70), (185, 95), (240, 120) }
                .Select(x => PowerCable("N2XH", MepCableInsulation.XLPE, 5, x.s, x.pe)),
            ..Busbars(),
            Signal("UTP6", "U/UTP Cat. 6, 4 pairs", 4, 90, 6.2, 40),
            Signal("FTP6A", "F/FTP Cat. 6A, 4 pairs", 4, 90, 7.6, 60),
            Signal("COAX75", "Coaxial 75 Ω, TV / SAT", 1, 0, 6.9, 55, low: 4.5, high: 21.5),
            Signal("FA-2x2x0.8", "Fire alarm, shielded, halogen free, 2×2×0.8", 2, 0, 6.6, 70),
            Signal("SIG-2x2x0.8", "Signal, shielded, 2×2×0.8", 2, 0, 5.4, 45),
            Signal("BUS-2x2x0.8", "Bus cable, twisted, shielded, 2×2×0.8", 2, 1000, 5.6, 45),
            Signal("DALI-2x1.5", "DALI bus, 2×1.5 mm²", 1, 300, 8.4, 75)
        ],
        Protections =
        [
            Breaker("B", 3, 5),
            Breaker("C", 5, 10),
            Breaker("D", 10, 20),
            Rcbo("B", 3, 5),
            Rcbo("C", 5, 10),
            new()
            {
                Code = "FUSE-gG",
                Name = "Fuse gG (IEC 60269)",
                Kind = MepProtectionKind.Fuse,
                Curve = "gG",
                Format = "gG {In}A",
                Sizes = [.. FuseTimes.Select(f => new MepProtectionSize { Rated = f.In, BreakingCapacity = 100, OverloadFactor = 1.6, Trip5 = f.t5, Trip04 = f.t04 })]
            }
        ],
        LoadTypes =
        [
            new() { Code = "LIGHT", Name = "Lighting", Case1 = 0.9, Case2 = 0.3, Case3 = 0.7, Case4 = 0.2 },
            new() { Code = "SOCKET", Name = "Socket outlets", Case1 = 0.3, Case2 = 0.1, Case3 = 0.3, Case4 = 0.1 },
            new() { Code = "HEAT", Name = "Electric heating", Case1 = 1.0, Case2 = 1.0, Case3 = 0.0, Case4 = 0.0 },
            new() { Code = "COOL", Name = "Cooling", Case1 = 0.0, Case2 = 0.0, Case3 = 1.0, Case4 = 0.5 },
            new() { Code = "HVAC", Name = "Fans and pumps", Case1 = 0.8, Case2 = 0.5, Case3 = 0.8, Case4 = 0.5 },
            new() { Code = "KITCHEN", Name = "Kitchen", Case1 = 0.6, Case2 = 0.1, Case3 = 0.6, Case4 = 0.1 },
            new() { Code = "LIFT", Name = "Lifts", Case1 = 0.4, Case2 = 0.1, Case3 = 0.4, Case4 = 0.1 },
            new() { Code = "CONT", Name = "Continuous", Case1 = 1, Case2 = 1, Case3 = 1, Case4 = 1 }
        ],
        CircuitTypes =
        [
            new() { Code = "LI", Name = "Lighting", LoadType = "LIGHT", Phases = 1, Protection = "MCB-B", Rated = 10, Cable = "CYY-F-3x1.5", Method = MepInstallMethod.B1, SortOrder = 10 },
            new() { Code = "SO", Name = "Socket outlets", LoadType = "SOCKET", Phases = 1, Protection = "RCBO-C", Rated = 16, Cable = "CYY-F-3x2.5", Method = MepInstallMethod.B1, SortOrder = 20 },
            new() { Code = "P3", Name = "Three-phase power", LoadType = "HVAC", Phases = 3, Protection = "MCB-C", Rated = 16, Cable = "CYY-F-5x2.5", Method = MepInstallMethod.B1, SortOrder = 30 },
            new() { Code = "P3-32", Name = "Three-phase power 32 A", LoadType = "HVAC", Phases = 3, Protection = "MCB-C", Rated = 32, Cable = "CYY-F-5x6", Method = MepInstallMethod.B1, SortOrder = 40 },
            new() { Code = "FEED", Name = "Feeder to a sub-board", LoadType = "", Phases = 3, Protection = "FUSE-gG", Rated = 63, Cable = "CYY-F-5x16", Method = MepInstallMethod.C, SortOrder = 90 }
        ]
    };
}
