/*
 * Builds, loads and saves product libraries of MEP products and their size variants, each library
 * stored as a zip archive holding one JSON entry written with shared serializer options. Load
 * reads and deserializes that entry. Save writes it through a temporary file that then replaces
 * the target. Available gathers the generic library, the manufacturer catalogue and the .vmlib
 * files in the library folder that load without error. Generic assembles its products from local
 * variant lists and the lazy ElectricalProducts and SanitaryProducts sequences, all passed through
 * one local Product factory that prefixes ids and sets the manufacturer. The static variant
 * factories fill MepProductVariant objects from positional arguments, and the With helpers set
 * extra data on an existing object and return it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VectorMEP;

/// <summary>
/// A product library in one .vmlib file (a zip with one library.json entry).
/// </summary>
public sealed class MepLibrary
{
    /// <summary>
    /// File name suffix that Available uses to pick library files out of Folder; Save does not
    /// append it, so callers pass the full path.
    /// </summary>
    public const string Extension = ".vmlib";
    /// <summary>
    /// Name of the single zip entry that Load looks up and Save creates; an archive without it
    /// makes Load throw FormatException.
    /// </summary>
    public const string Entry = "library.json";

    /// <summary>
    /// Shared by Load and Save so both sides agree on the format: enums are written and read as
    /// their names rather than numbers, and the output is indented. No naming policy is set, so
    /// JSON property names keep their C# spelling.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Starts empty rather than null, so JSON that omits the name still leaves a usable string.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Initialized so that a library read from JSON without a Products property still has an empty
    /// list instead of null.
    /// </summary>
    public List<MepProduct> Products { get; set; } = new();

    /// <summary>
    /// Opening a missing or non-zip file, and malformed JSON, raise exceptions that go to the
    /// caller; Available filters several of these types.
    /// </summary>
    public static MepLibrary Load(string path)
    {
        // The archive must stay open until the method returns, because the entry stream read below
        // depends on it.
        using var zip = ZipFile.OpenRead(path);
        // GetEntry matches the entry name exactly, so an archive that keeps its JSON under another
        // name or inside a folder is rejected here.
        var entry = zip.GetEntry(Entry)
            ?? throw new FormatException(Path.GetFileName(path) + " has no " + Entry + ".");
        // Disposing the reader also closes the entry stream; UTF-8 matches what Save writes, which
        // has no byte-order mark.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        // Deserialize returns null only when the JSON text is the literal null, and that case
        // becomes a FormatException, so a successful call returns an object.
        return JsonSerializer.Deserialize<MepLibrary>(reader.ReadToEnd(), Json)
            ?? throw new FormatException(Path.GetFileName(path) + " holds no library.");
    }

    /// <summary>
    /// Writes the library to path and replaces an existing file only after the new one is complete.
    /// </summary>
    public void Save(string path)
    {
        // Writing to a sibling temporary name first means a failure during the write leaves the
        // previous file at path as it was.
        var temp = path + ".tmp";
        // The three usings dispose in reverse order: the writer flushes into the entry, the
        // archive writes its central directory, and the file stream closes. All of this must
        // finish before the Move, or the moved file would be incomplete or still locked.
        using (var stream = File.Create(temp))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(Entry).Open(), new UTF8Encoding(false)))
            writer.Write(JsonSerializer.Serialize(this, Json));
        // overwrite lets an existing library at path be replaced in one move, and the temporary
        // name no longer exists afterwards.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The per-machine library folder; drop .vmlib files in it and they are offered next to
    /// the generic one and the manufacturer catalogue.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "VectorMEP", "Libraries");

    /// <summary>
    /// Everything selectable: the generic library, then the manufacturer catalogue, then the
    /// .vmlib files in the library folder. A broken file is skipped silently.
    /// </summary>
    public static List<MepLibrary> Available()
    {
        // Generic is rebuilt on every call, so its product objects are new each time.
        var result = new List<MepLibrary> { Generic(), MepManufacturers.Library() };
        // A missing folder is not an error; only the two built-in libraries are returned in that
        // case.
        if (Directory.Exists(Folder))
        {
            // The pattern selects files by their extension, and the files arrive in whatever order
            // the file system enumerates them, with no sorting here.
            foreach (var path in Directory.EnumerateFiles(Folder, "*" + Extension))
            {
                // Only the listed exception types are swallowed: unreadable or locked files, bad
                // zip data, a missing entry or null content, and bad JSON. Any other exception
                // still propagates and aborts the whole call.
                try { result.Add(Load(path)); }
                catch (Exception ex) when (ex is IOException or InvalidDataException
                    or FormatException or JsonException or UnauthorizedAccessException)
                {
                    // A broken file in the library folder never blocks the others.
                }
            }
        }
        // The list holds the generic library and the manufacturer catalogue, in that order, ahead
        // of any folder libraries.
        return result;
    }

    // ---- helpers --------------------------------------------------------------------

    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The sanitary appliances and floor drains.</summary>
    private static IEnumerable<MepProduct> SanitaryProducts(
        Func<string, MepProductClass, string, string, IEnumerable<MepProductVariant>, MepProduct> product)
    {
        // Each Fixture call passes a size label, a value stored as Connection, then length, width
        // and height, then a value stored as Duty. When Generic passes its factory in, id wc-wall
        // becomes Id generic-wc-wall.
        yield return product("wc-wall", MepProductClass.Sanitary, "Wall-hung WC, concealed cistern",
            "Wall-hung WC pan on a concealed cistern frame (6/3 l dual flush), flush plate", new[]
            {
                Fixture("Standard 540", 110, 540, 360, 420, 2.0),
                Fixture("Compact 490", 110, 490, 360, 420, 2.0),
                Fixture("Accessible 700", 110, 700, 380, 460, 2.0)
            });
        // Because this is an iterator, none of these products is built until the caller enumerates
        // the sequence, which Generic does through AddRange.
        yield return product("wc-floor", MepProductClass.Sanitary, "Floor-standing WC with cistern",
            "Close-coupled floor-standing WC, horizontal outlet, 6/3 l cistern", new[]
            {
                Fixture("Standard 650", 110, 650, 380, 780, 2.0),
                Fixture("Back to wall 560", 110, 560, 360, 800, 2.0)
            });
        // All washbasin variants share a height of 850; only the 650 size takes a Connection of 50
        // instead of 40.
        yield return product("washbasin", MepProductClass.Sanitary, "Washbasin",
            "Wall-hung ceramic washbasin with a mixer tap and bottle trap", new[]
            {
                Fixture("450", 40, 340, 450, 850, 0.5),
                Fixture("550", 40, 440, 550, 850, 0.5),
                Fixture("650", 50, 480, 650, 850, 0.5)
            });
        // Following Fixture's l, w order, the 1200×900 variant stores 900 as Length and 1200 as
        // Width.
        yield return product("shower-tray", MepProductClass.Sanitary, "Shower tray",
            "Low shower tray with its waste (no plug)", new[]
            {
                Fixture("800×800", 50, 800, 800, 60, 0.6),
                Fixture("900×900", 50, 900, 900, 60, 0.6),
                Fixture("1200×900", 50, 900, 1200, 60, 0.6)
            });
        // Bathtubs pass the shorter side as Length and the longer as Width, so 1700×750 gives
        // Length 750 and Width 1700.
        yield return product("bathtub", MepProductClass.Sanitary, "Bathtub",
            "Acrylic bathtub along the wall, waste and overflow, wall mixer", new[]
            {
                Fixture("1600×700", 50, 700, 1600, 560, 0.8),
                Fixture("1700×750", 50, 750, 1700, 560, 0.8),
                Fixture("1800×800", 50, 800, 1800, 580, 0.8)
            });
        // The Connection repeats the number in the size label, so DN75 gives Connection 75, with a
        // Duty of 1.5.
        yield return product("floor-drain", MepProductClass.Sanitary, "Floor drain, vertical outlet",
            "Floor drain with a vertical outlet, odour trap and stainless grating", new[]
            {
                Fixture("DN50", 50, 150, 150, 120, 0.8),
                Fixture("DN75", 75, 150, 150, 140, 1.5),
                Fixture("DN110", 110, 200, 200, 160, 2.0)
            });
        // The sizes match the vertical-outlet drain, and each height is 10 lower; for example,
        // DN110 is 150 high instead of 160.
        yield return product("floor-drain-side", MepProductClass.Sanitary, "Floor drain, side outlet",
            "Floor drain with a horizontal (side) outlet, odour trap, stainless grating", new[]
            {
                Fixture("DN50", 50, 150, 150, 110, 0.8),
                Fixture("DN75", 75, 150, 150, 130, 1.5),
                Fixture("DN110", 110, 200, 200, 150, 2.0)
            });
        // Linear drains differ only in the channel length, which goes into Width; every other
        // value is shared.
        yield return product("linear-drain", MepProductClass.Sanitary, "Linear shower drain",
            "Stainless linear shower channel along the wall, vertical outlet", new[]
            {
                Fixture("700", 50, 100, 700, 90, 0.8),
                Fixture("800", 50, 100, 800, 90, 0.8),
                Fixture("1000", 50, 100, 1000, 90, 0.8)
            });
        // This is the last sanitary item, and products enter the library in the order they are
        // yielded.
        yield return product("gully", MepProductClass.Sanitary, "Plant room gully",
            "Cast iron floor gully with a heavy grating, side outlet and backflow flap", new[]
            {
                Fixture("DN110", 110, 300, 300, 260, 2.0),
                Fixture("DN160", 160, 400, 400, 320, 2.0)
            });
    }

    /// <summary>
    /// The built-in generic library: air terminals and duct components, air handling, heating,
    /// round duct fittings, welded steel pipe fittings, then the electrical and sanitary products.
    /// </summary>
    public static MepLibrary Generic()
    {
        // Local factory, handed to ElectricalProducts and SanitaryProducts as a delegate, so every
        // generic product gets the generic- id prefix, Generic as manufacturer and an upper-cased
        // code; for example, wc-wall gets Code WC-WALL. ToList materializes lazy variant sequences
        // once, so later changes to a variant stay on the stored object and are not lost to a
        // fresh Select pass.
        MepProduct Product(string id, MepProductClass @class, string name, string description,
            IEnumerable<MepProductVariant> variants) => new()
        {
            Id = "generic-" + id,
            Class = @class,
            Name = name,
            Manufacturer = "Generic",
            Code = id.ToUpperInvariant(),
            Description = description,
            Variants = variants.ToList()
        };

        // VAV terminal units: DutyMin and DutyBoost are fractions of the design duty.
        static IEnumerable<MepProductVariant> Vav(IEnumerable<MepProductVariant> variants)
        {
            // Changes each variant as it passes through; since Round yields new objects on every
            // enumeration, the changes last only because Product copies the result into a list.
            foreach (var v in variants)
            {
                // Math.Round rounds halves to even. The Ø160 VAV supply diffuser has Duty 253,
                // which gives DutyMin round(101.2) = 101.
                v.DutyMin = Math.Round(v.Duty * 0.4);
                // The same variant gets DutyBoost round(328.9) = 329.
                v.DutyBoost = Math.Round(v.Duty * 1.3);
                yield return v;
            }
        }

        // Panel radiators type 22, heights 500 and 600, by length.
        var bends = new List<MepProductVariant>();
        // Two heights times seven lengths make 14 variants. Output scales with length: height 600
        // at length 1200 gives 1.2 × 1500 = 1800, and height 500 at length 1000 gives 1300. Any
        // height other than 500 takes the 1500 factor.
        foreach (var rect in new double[] { 500, 600 })
            foreach (var w in new double[] { 600, 800, 1000, 1200, 1400, 1600, 2000 })
                bends.Add(new MepProductVariant
                {
                    Size = "22-" + N(rect) + "×" + N(w),
                    Connection = 15,
                    Length = w,
                    Width = 100,
                    Height = rect,
                    Duty = Math.Round(w / 1000 * (rect == 500 ? 1300 : 1500)),
                    PressureDrop = 3000
                });

        // Round pressed bends, one per duct size.
        double[] diameters = { 80, 100, 125, 160, 200, 250, 315, 355, 400, 450, 500, 560, 630 };
        // Thirteen variants whose Length equals the diameter, with no body size or duty; for
        // example, Ø200 has Length 200. This list feeds bend-pressed.
        var reducers = diameters.Select(d => new MepProductVariant
        {
            Size = "Ø" + N(d),
            Connection = d,
            Length = d,
        }).ToList();

        // Concentric round reducers, up to three sizes down; the length follows a 15 degree wall.
        var tapers = new List<MepProductVariant>();
        // j covers at most the three next smaller diameters, so Ø80 pairs with none, Ø100 with
        // one, Ø125 with two and each larger size with three: 33 variants. For Ø200/125, (200 −
        // 125) / 2 = 37.5, divided by tan 15° gives about 139.95, and rounding up to the next 10
        // gives 140. Ø100/80 works out to 40 and is raised to the minimum of 100.
        for (var i = 1; i < diameters.Length; i++)
            for (var j = Math.Max(0, i - 3); j < i; j++)
                tapers.Add(new MepProductVariant
                {
                    Size = "Ø" + N(diameters[i]) + "/" + N(diameters[j]),
                    Connection = diameters[i], Connection2 = diameters[j],
                    Length = Math.Max(100, Math.Ceiling(
                        (diameters[i] - diameters[j]) / 2 / Math.Tan(15 * Math.PI / 180) / 10) * 10)
                });

        // Round pressed tees, equal and reduced, principal first; the length is the branch
        // bore plus the ends.
        var teeEnd = 160.0;
        // Each Length is the branch diameter plus teeEnd; for example, Ø315/200 gives 360.
        var tees = new List<MepProductVariant>();
        // b runs from the smallest size up to p inclusive, so each principal size gets an equal
        // tee plus one for every smaller branch: 13 × 14 / 2 = 91 variants.
        for (var p = 0; p < diameters.Length; p++)
            for (var b = 0; b <= p; b++)
                tees.Add(new MepProductVariant
                {
                    Size = "Ø" + N(diameters[p]) + "/" + N(diameters[b]),
                    Connection = diameters[p], Connection2 = diameters[b],
                    Length = diameters[b] + teeEnd
                });

        // Welded steel pipe: butt welding bends 90 degrees, concentric reducers one size down
        // and tees up to two sizes down.
        var steel = new (double dn, double end, double cell)[]
        {
            (15, 28, 25), (20, 29, 29), (25, 38, 38), (32, 48, 48), (40, 57, 57),
            (50, 76, 64), (65, 95, 76), (80, 114, 86), (100, 152, 105)
        };
        // The bend Length comes from the second tuple value; for example, DN50 gives 76.
        var elbows = steel.Select(s => new MepProductVariant
        {
            Size = "DN" + N(s.dn),
            Connection = s.dn,
            Length = s.end,
        }).ToList();

        // The Size names the larger size followed by the smaller; the lengths go by the larger size.
        var reducerLength = new[] { 0, 38, 51, 51, 64, 76, 89, 89, 102 };
        // i starts at 1 so each size pairs with the one just below it. reducerLength is indexed by
        // the larger size, its slot 0 is never read, and it must keep one entry per row of steel.
        // DN50/40 uses index 5 and gets Length 76.
        var stepDowns = Enumerable.Range(1, steel.Length - 1).Select(i => new MepProductVariant
        {
            Size = "DN" + N(steel[i].dn) + "/" + N(steel[i - 1].dn),
            Connection = steel[i].dn,
            Connection2 = steel[i - 1].dn,
            Length = reducerLength[i]
        }).ToList();

        // The tee Length is twice the third tuple value of the principal size, the same for every
        // branch; for example, DN100 gives 2 × 105 = 210.
        var steelTees = new List<MepProductVariant>();
        // b covers the principal size and up to two sizes below it: DN15 gets one tee, DN20 two
        // and each larger size three, 24 in all.
        for (var p = 0; p < steel.Length; p++)
            for (var b = Math.Max(0, p - 2); b <= p; b++)
                steelTees.Add(new MepProductVariant
                {
                    Size = "DN" + N(steel[p].dn) + "/" + N(steel[b].dn),
                    Connection = steel[p].dn,
                    Connection2 = steel[b].dn,
                    Length = 2 * steel[p].cell
                });

        // The product list set below is then extended in place by the electrical and sanitary
        // sequences.
        var library = new MepLibrary { Name = "Generic" };
        // Products keep the order written here. Round supplies the body length, a growth added to
        // the diameter for width and height, a duty function and a pressure drop; products without
        // a size list use RoundSizes. For disc-supply Ø100, the Duty is round(70.69) = 71 and the
        // body is 180 × 180.
        library.Products = new List<MepProduct>
        {
            Product("disc-supply", MepProductClass.SupplyTerminal, "Disc valve, supply",
                "Round supply valve with an adjustable disc",
                Round(60, 80, d => Airflow(d), 30, new[] { 100d, 125, 160, 200, 250 })),
            Product("diffuser-ceiling", MepProductClass.SupplyTerminal, "Ceiling diffuser 600×600",
                "Square ceiling diffuser with plenum box",
                Round(300, 400, d => Airflow(d) * 1.4, 25, new[] { 160d, 200, 250, 315 })),
            Product("vav-diffuser", MepProductClass.SupplyTerminal, "VAV ceiling diffuser",
                "Variable air volume ceiling diffuser with a flow controller (minimum 40 %, boost 130 % of the design flow)",
                Vav(Round(350, 400, d => Airflow(d) * 1.4, 35, new[] { 160d, 200, 250, 315 }))),
            Product("disc-extract", MepProductClass.ExtractTerminal, "Disc valve, extract",
                "Round extract valve with an adjustable disc",
                Round(60, 80, d => Airflow(d), 40, new[] { 100d, 125, 160, 200, 250 })),
            Product("grille-extract", MepProductClass.ExtractTerminal, "Extract grille",
                "Wall or duct grille with fixed blades",
                Round(50, 120, d => Airflow(d), 20, new[] { 160d, 200, 250, 315, 400 })),
            Product("vav-extract", MepProductClass.ExtractTerminal, "VAV extract grille",
                "Variable air volume extract grille with a flow controller (minimum 40 %, boost 130 % of the design flow)",
                Vav(Round(300, 120, d => Airflow(d) * 1.2, 30, new[] { 160d, 200, 250, 315 }))),
            Product("intake-wall", MepProductClass.OutdoorTerminal, "Outdoor air louvre",
                "Weather louvre with bird screen",
                Round(200, 200, d => Airflow(d) * 1.2, 30, new[] { 250d, 315, 400, 500, 630 })),
            Product("outlet-wall", MepProductClass.ExhaustTerminal, "Exhaust air louvre",
                "Weather louvre for exhaust air",
                Round(200, 200, d => Airflow(d) * 1.2, 30, new[] { 250d, 315, 400, 500, 630 })),
            Product("damper-round", MepProductClass.Damper, "Balancing damper",
                "Round damper with a single blade",
                Round(200, 40, d => 0, 0)),
            Product("firedamper-round", MepProductClass.FireDamper, "Fire damper EI 60",
                "Round fire damper with fusible link",
                Round(300, 40, d => 0, 0)),
            Product("silencer-round", MepProductClass.Silencer, "Circular silencer 900",
                "Circular silencer, 50 mm absorption",
                Round(900, 200, d => 0, 30)),
            Product("filter-box", MepProductClass.Filter, "Duct filter box ePM1",
                "Filter box with bag filter",
                Round(400, 160, d => 0, 100)),

            Product("ahu-compact", MepProductClass.AirHandlingUnit, "Compact AHU with heat recovery",
                "Supply and extract fans, plate heat exchanger",
                new[]
                {
                    new MepProductVariant { Size = "1000", Connection = 250, Length = 1600,
                        Width = 800, Height = 900, Duty = 1000, PressureDrop = 250 },
                    new MepProductVariant { Size = "2500", Connection = 400, Length = 2200,
                        Width = 1100, Height = 1200, Duty = 2500, PressureDrop = 300 },
                    new MepProductVariant { Size = "5000", Connection = 500, Length = 3000,
                        Width = 1400, Height = 1500, Duty = 5000, PressureDrop = 350 }
                }),
            Product("fan-roof", MepProductClass.Fan, "Roof fan",
                "Roof exhaust fan with vertical discharge",
                Round(500, 300, d => Airflow(d) * 1.6, 200, new[] { 200d, 250, 315, 400 })),

            Product("radiator-panel", MepProductClass.Radiator, "Panel radiator type 22",
                "Steel panel radiator, two panels two convectors (output at 70/50/20)",
                bends),
            Product("valve-balancing", MepProductClass.Valve, "Balancing valve",
                "Threaded balancing valve with measuring points",
                new[] { 15, 20, 25, 32, 40, 50 }.Select(dn => new MepProductVariant
                {
                    Size = "DN" + N(dn),
                    Connection = dn,
                    Length = 90 + dn,
                    Width = dn * 2,
                    Height = dn * 3,
                    PressureDrop = 3000
                })),
            Product("pump-circulator", MepProductClass.Pump, "Circulator pump",
                "Wet-rotor circulator for heating",
                new[] { 25, 32, 40 }.Select(dn => new MepProductVariant
                {
                    Size = "DN" + N(dn),
                    Connection = dn,
                    Length = 180,
                    Width = 160,
                    Height = 200
                })),
            Product("boiler-wall", MepProductClass.Boiler, "Wall-hung boiler",
                "Condensing gas boiler",
                new[] { 24, 35, 50 }.Select(kw => new MepProductVariant
                {
                    Size = N(kw) + " kW",
                    Connection = 20,
                    Length = 400,
                    Width = 350,
                    Height = 750,
                    Duty = kw * 1000
                })),
            Product("water-heater", MepProductClass.Boiler, "Hot water cylinder",
                "Indirect domestic hot water cylinder (water heater), floor-standing",
                new[] { 150, 200, 300, 500 }.Select(l => new MepProductVariant
                {
                    Size = N(l) + " l",
                    Connection = l >= 300 ? 28 : 22,
                    Length = l >= 300 ? 700 : 600,
                    Width = l >= 300 ? 700 : 600,
                    Height = 700 + l * 2.6,
                    Duty = l * 45
                })),
            Product("bend-pressed", MepProductClass.DuctBend, "Pressed bend R 1.0 D",
                "Round pressed bend, centreline radius equal to the diameter",
                reducers),
            Product("reducer-round", MepProductClass.DuctReducer, "Concentric reducer",
                "Round concentric reducer, up to three sizes down", tapers),
            Product("tee-round", MepProductClass.DuctTee, "Tee 90°",
                "Round tee with a straight branch, equal and reduced", tees),
            Product("bend-steel", MepProductClass.PipeBend, "Butt-weld bend 90° 3D",
                "Steel butt-welding bend, long radius", elbows),
            Product("reducer-steel", MepProductClass.PipeReducer, "Butt-weld concentric reducer",
                "Steel butt-welding concentric reducer, one size down", stepDowns),
            Product("tee-steel", MepProductClass.PipeTee, "Butt-weld tee",
                "Steel butt-welding tee, equal and reduced (up to two sizes)", steelTees)
        };
        // The local function Product converts to the delegate parameter, and AddRange enumerates
        // the iterator here, which is when those products are built.
        library.Products.AddRange(ElectricalProducts(Product));
        // Sanitary products come last, after the electrical ones.
        library.Products.AddRange(SanitaryProducts(Product));

        // The generic radiator is rated at 40 K mean excess temperature.
        library.Products.First(p => p.Id == "generic-radiator-panel").RatingDeltaT = 40;

        // Device graphics of the generic products, by block name.
        var symbols = new[]
        {
            ("lum-downlight", "GEN-LUM-ROUND"), ("lum-linear", "GEN-LUM-LINEAR"),
            ("lum-highbay", "GEN-LUM-ROUND"), ("lum-emergency", "GEN-LUM-EMERGENCY"),
            ("socket-double", "GEN-SOCKET-DOUBLE"), ("socket-3ph", "GEN-SOCKET-3PH"),
            ("switch-dimmer", "GEN-DIMMER"), ("pd-heater", "GEN-HEATER"),
            ("pd-motor", "GEN-MOTOR"), ("det-presence", "GEN-DET-PRESENCE"),
            ("det-camera", "GEN-CAMERA"), ("data-tv", "GEN-TV"),
            ("host-firepanel", "GEN-HOST-PANEL"), ("host-dali", "GEN-HOST-PANEL"),
            ("host-tvamp", "GEN-HOST-PANEL")
        };
        // Each id must match a product built above, because First throws InvalidOperationException
        // when none matches. One block name can serve several products, as the three host entries
        // show.
        foreach (var (id, symbol) in symbols)
            library.Products.First(p => p.Id == "generic-" + id).Symbol = symbol;

        return library;
    }

    /// <summary>The electrical catalogue: distribution, luminaires, outlets, controls, heat and motors.</summary>
    private static IEnumerable<MepProduct> ElectricalProducts(
        Func<string, MepProductClass, string, string, IEnumerable<MepProductVariant>, MepProduct> product)
    {
        // Electrical takes size, length, width and height, then power, load type, cos phi, phases,
        // IP class and flux. The boards leave power, load, cos phi and phases at zero or empty but
        // set their IP class.
        yield return product("board-wall", MepProductClass.Switchboard,
            "Distribution board, wall", "Wall-mounted distribution board with DIN rails and a door",
            new[]
            {
                Electrical("24 modules", 500, 120, 600, 0, "", 0, 0, "IP41"),
                Electrical("48 modules", 600, 120, 800, 0, "", 0, 0, "IP41"),
                Electrical("72 modules", 600, 160, 1000, 0, "", 0, 0, "IP41")
            });
        // The cabinet size labels list the three dimensions in the same order as the length, width
        // and height arguments.
        yield return product("board-floor", MepProductClass.Switchboard,
            "Distribution cabinet, floor", "Floor-standing distribution cabinet on a plinth",
            new[]
            {
                Electrical("800×400×2000", 800, 400, 2000, 0, "", 0, 0, "IP54"),
                Electrical("1200×400×2000", 1200, 400, 2000, 0, "", 0, 0, "IP54")
            });

        // Luminaires are the only variants in this method that set the last argument, flux.
        yield return product("lum-panel", MepProductClass.Luminaire, "LED panel 600×600",
            "Recessed or surface LED panel, opal diffuser", new[]
            {
                Electrical("30 W", 595, 595, 40, 30, "LIGHT", 0.95, 0, "IP20", 3600),
                Electrical("40 W", 595, 595, 40, 40, "LIGHT", 0.95, 0, "IP20", 4400)
            });
        yield return product("lum-downlight", MepProductClass.Luminaire, "LED downlight",
            "Round recessed LED downlight", new[]
            {
                Electrical("Ø150 12 W", 150, 150, 80, 12, "LIGHT", 0.90, 0, "IP20", 1100),
                Electrical("Ø200 20 W", 200, 200, 90, 20, "LIGHT", 0.90, 0, "IP20", 2000)
            });
        yield return product("lum-linear", MepProductClass.Luminaire, "Linear LED luminaire",
            "Surface or suspended linear luminaire with louvre", new[]
            {
                Electrical("1200 mm 35 W", 1200, 70, 80, 35, "LIGHT", 0.95, 0, "IP20", 4200),
                Electrical("1500 mm 50 W", 1500, 70, 80, 50, "LIGHT", 0.95, 0, "IP20", 6000)
            });
        // A single-variant product still passes an array, because the factory takes a sequence.
        yield return product("lum-highbay", MepProductClass.Luminaire, "LED high-bay",
            "Industrial high-bay luminaire with reflector",
            new[] { Electrical("150 W", 400, 400, 220, 150, "LIGHT", 0.95, 0, "IP65", 21000) });
        // The emergency sign uses load type CONT rather than LIGHT, unlike the other luminaires.
        yield return product("lum-emergency", MepProductClass.Luminaire, "Emergency exit sign",
            "Self-contained emergency luminaire with exit pictogram, 1 h",
            new[] { Electrical("3 W 1 h", 340, 60, 200, 3, "CONT", 0.9, 0, "IP42", 150) });

        yield return product("socket-single", MepProductClass.Socket, "Socket outlet 16 A",
            "Earthed socket outlet, 230 V", new[]
            {
                Electrical("1×16 A", 80, 40, 80, 200, "SOCKET", 1, 0, "IP20"),
                Electrical("1×16 A IP44", 80, 50, 80, 200, "SOCKET", 1, 0, "IP44")
            });
        yield return product("socket-double", MepProductClass.Socket, "Double socket outlet 16 A",
            "Two earthed socket outlets in one frame",
            new[] { Electrical("2×16 A", 150, 40, 80, 400, "SOCKET", 1, 0, "IP20") });
        // The three-phase sockets pass 3 for phases, while the single-phase items leave it at 0.
        yield return product("socket-3ph", MepProductClass.Socket, "Three-phase socket 16 A",
            "3P+N+E industrial socket, 400 V", new[]
            {
                Electrical("16 A 400 V", 100, 100, 120, 3000, "SOCKET", 0.9, 3, "IP44"),
                Electrical("32 A 400 V", 120, 120, 150, 6000, "SOCKET", 0.9, 3, "IP44")
            });

        // Switches pass only a size and dimensions, so power, load, cos phi and phases stay zero
        // or empty, and the IP class defaults to IP20.
        yield return product("switch-single", MepProductClass.Switch, "Switch, one way",
            "Rocker switch", new[]
            {
                Electrical("1 gang", 80, 40, 80), Electrical("2 gangs", 80, 40, 80), Electrical("2-way", 80, 40, 80)
            });
        yield return product("switch-dimmer", MepProductClass.Switch, "Dimmer",
            "Rotary dimmer", new[] { Electrical("400 W", 80, 45, 80) });

        // Heaters use load type HEAT with cos phi 1, and the power in watts matches the label, so
        // 1 kW is stored as 1000.
        yield return product("pd-heater", MepProductClass.PowerDevice, "Electric panel heater",
            "Wall-mounted convector heater", new[]
            {
                Electrical("1 kW", 600, 100, 450, 1000, "HEAT", 1, 0, "IP20"),
                Electrical("2 kW", 900, 100, 450, 2000, "HEAT", 1, 0, "IP20")
            });
        yield return product("pd-waterheater", MepProductClass.PowerDevice, "Electric water heater",
            "Wall-hung storage water heater", new[]
            {
                Electrical("80 l", 450, 450, 800, 2000, "CONT", 1, 0, "IP20"),
                Electrical("120 l", 500, 500, 1000, 2400, "CONT", 1, 0, "IP20")
            });
        // Motor points set phases to 3, with a cos phi of their own for each size.
        yield return product("pd-motor", MepProductClass.PowerDevice, "Motor connection",
            "Three-phase motor supply point with isolator", new[]
            {
                Electrical("4 kW", 300, 200, 300, 4000, "HVAC", 0.85, 3, "IP55"),
                Electrical("7.5 kW", 350, 220, 350, 7500, "HVAC", 0.86, 3, "IP55")
            });

        // WithArea adds a circular area with a single radius; the other radii and the angle stay
        // 0.
        yield return product("det-smoke", MepProductClass.Detector,
            "Optical smoke detector", "Addressable optical smoke detector on its base",
            new[] { WithArea(Electrical("Standard", 110, 110, 55, 0.1, "CONT", 1, 0, "IP20"),
                MepAreaShape.Circle, 4400) });
        // The presence detector passes three radii for its circle, and the angle stays 0.
        yield return product("det-presence", MepProductClass.Detector,
            "Presence detector", "Ceiling presence and daylight detector, 360°",
            new[] { WithArea(Electrical("360°", 100, 100, 45, 1, "CONT", 1, 0, "IP20"),
                MepAreaShape.Circle, 3000, 5000, 7000) });
        // The camera's area is a sector with three radii and an angle of 90.
        yield return product("det-camera", MepProductClass.Detector,
            "Security camera", "Dome camera, powered over the network",
            new[] { WithArea(Electrical("Dome", 120, 120, 100, 6, "CONT", 1, 0, "IP20"),
                MepAreaShape.Sector, 5000, 10000, 15000, 90) });

        // WithSignal attaches signal data; the two sizes differ only in Pairs, 4 and 8.
        yield return product("data-rj45", MepProductClass.DataOutlet, "Data outlet RJ45",
            "Data outlet, category 6", new[]
            {
                WithSignal(Electrical("1×RJ45", 80, 40, 80, 0, "", 0, 0, "IP20"),
                    new MepSignalData { Pairs = 4 }),
                WithSignal(Electrical("2×RJ45", 80, 40, 80, 0, "", 0, 0, "IP20"),
                    new MepSignalData { Pairs = 8 })
            });
        // This uses the four-argument Electrical call, so the variant carries no power or load
        // type; the ElvPower value sits in the signal data instead.
        yield return product("data-ap", MepProductClass.DataOutlet,
            "Wireless access point", "Ceiling wireless access point, powered over the network",
            new[] { WithSignal(Electrical("PoE 13 W", 200, 200, 40),
                new MepSignalData { Pairs = 4, ElvPower = 13 }) });
        // The TV outlet gets no signal data, unlike the other data outlets.
        yield return product("data-tv", MepProductClass.DataOutlet, "TV outlet",
            "TV / radio / satellite outlet",
            new[] { Electrical("TV-R-SAT", 80, 40, 80) });

        // Host variants set power, load type and cos phi but leave phases at 0 and the IP class at
        // its default.
        yield return product("host-rack", MepProductClass.Host, "Data rack 19\"",
            "Floor-standing 19\" rack with patch panels and switches", new[]
            {
                Electrical("42U 600×800", 600, 800, 2000, 1500, "CONT", 0.95),
                Electrical("24U 600×600", 600, 600, 1200, 800, "CONT", 0.95)
            });
        yield return product("host-firepanel", MepProductClass.Host, "Fire alarm control panel",
            "Addressable fire alarm control panel",
            new[] { Electrical("4 loops", 450, 150, 500, 100, "CONT", 1) });
        // Ports, bus supply and bus device count are stored in the signal data of the single
        // variant.
        yield return product("host-dali", MepProductClass.Host, "DALI lighting controller",
            "DALI bus controller with its bus power supplies, on a DIN rail enclosure",
            new[] { WithSignal(Electrical("4 lines", 300, 110, 400, 20, "CONT", 0.95),
                new MepSignalData { Ports = 4, BusSupply = 250, BusDevices = 64 }) });
        yield return product("host-tvamp", MepProductClass.Host, "TV amplifier and splitter",
            "Terrestrial and satellite TV amplifier with a passive splitter, wall box",
            new[] { WithSignal(Electrical("8 outputs", 400, 120, 300, 30, "CONT", 0.9),
                new MepSignalData { Ports = 8, MaxLoss = 30, MaxTilt = 15 }) });
    }

    // ---- variant factories ----------------------------------------------------------

    private static readonly double[] RoundSizes = { 100, 125, 160, 200, 250, 315, 400, 500, 630 };

    /// <summary>
    /// Maps positional values onto a variant: drain goes to Connection and du to Duty, and no
    /// pressure drop is set.
    /// </summary>
    internal static MepProductVariant Fixture(string size, double drain, double l, double w, double h, double du) =>
        new() { Size = size, Connection = drain, Length = l, Width = w, Height = h, Duty = du };

    /// <summary>
    /// Returns a lazy Select, so each enumeration creates new variant objects; callers that change
    /// them need a list, as Product makes. The size label is Ø plus the diameter formatted by N,
    /// for example Ø315. Airflow takes the diameter in millimetres: π × 160² / 4 mm² is 0.0201 m²,
    /// and times 2.5 m/s and 3600 s that is about 181 m³/h.
    /// </summary>
    internal static IEnumerable<MepProductVariant> Round(
        double length, double grow, Func<double, double> duty, double drop,
        IEnumerable<double>? sizes = null) =>
        (sizes ?? RoundSizes).Select(d => new MepProductVariant
        {
            Size = "Ø" + N(d),
            Connection = d,
            Length = length,
            Width = d + grow,
            Height = d + grow,
            Duty = Math.Round(duty(d)),
            PressureDrop = drop
        });

    /// <summary>The air flow in m³/h through a round duct of the given diameter at 2.5 m/s.</summary>
    internal static double Airflow(double d) => 2.5 * Math.PI * d * d / 4e6 * 3600;

    // ---- electrical variant factories ------------------------------------------------

    internal static MepProductVariant Electrical(string size, double l, double w, double h,
        double power = 0, string load = "", double cos = 0, int phases = 0, string ip = "IP20",
        double flux = 0) => new()
        {
            Size = size, Length = l, Width = w, Height = h,
            Power = power, LoadType = load, CosPhi = cos, Phases = phases, IpClass = ip,
            Flux = flux
        };

    /// <summary>Gives a product its device graphic, by block name from the generated graphic catalogue.</summary>
    internal static MepProduct WithSymbol(MepProduct p, string symbol) { p.Symbol = symbol; return p; }

    /// <summary>
    /// Sets Signal on the same instance and returns it, so the call can wrap an Electrical call
    /// inline.
    /// </summary>
    internal static MepProductVariant WithSignal(MepProductVariant v, MepSignalData signal)
    { v.Signal = signal; return v; }

    /// <summary>
    /// Radii and the angle that are not passed stay 0; the variant itself is changed and returned
    /// rather than copied.
    /// </summary>
    internal static MepProductVariant WithArea(MepProductVariant v, MepAreaShape shape,
        double r1, double r2 = 0, double r3 = 0, double angle = 0)
    { v.AreaShape = shape; v.AreaRadius1 = r1; v.AreaRadius2 = r2; v.AreaRadius3 = r3;
        v.AreaAngle = angle; return v; }
}
