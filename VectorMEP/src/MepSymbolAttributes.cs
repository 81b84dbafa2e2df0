using System.Globalization;

using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// The attribute relationship: a device symbol block that carries attributes is bound to its
/// device by XData. The block holds the real ATTDEFs, and the tags below follow the device's
/// values.
/// App "VECTORMEPATTR": string "VMATT1", point = device position.
/// </summary>
internal static class MepSymbolAttributes
{
    public const string App = "VECTORMEPATTR";

    /// <summary>Attribute tag to the device's value name; "EP" is derived from Power [W].</summary>
    public static readonly IReadOnlyDictionary<string, string> Tags =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["GN"] = "Circuit number",
            ["BC"] = "Switchboard",
            ["EP"] = "Power [kW]",
            ["PH"] = "Phases",
            ["EC"] = "Power factor",
            ["IP"] = "IP class",
            ["DH"] = "Height [mm]",
            ["PP"] = "Product code",
            ["PC"] = "Product code",
            ["PD"] = "Product",
            ["SC"] = "System",
            ["ST"] = "Status",
            ["R2"] = "Running index",
            ["HO"] = "Host",
            ["AC"] = "Supply cable",
            ["CM"] = "Cable length [m]",
            ["NI"] = "Rated current [A]",
            ["GI"] = "Rated current [A]",
            ["TC"] = "Protection",
            ["GT"] = "Circuit type",
            ["VP"] = "Calc voltage drop [%]",
            ["EI"] = "Calc I_B [A]",
            ["CI"] = "Circuit",
            ["LS"] = "Flux [lm]",
        };

    /// <summary>
    /// This writes the marker string and then the device position, in the order that LinkOf reads
    /// them back.
    /// </summary>
    public static void Link(CadDocument document, CadEntity block, CadPoint device)
        => CadXData.Set(document, block.Id, App, new (int, string)[]
        {
            (1000, "VMATT1"), (1010, MepPart.Point(device)),
        });

    public static CadPoint? LinkOf(CadDocument document, CadEntity block)
    {
        List<(int Code, string Value)>? x = CadXData.Get(document, block.Id, App);
        // The link only counts when the first item is the "VMATT1" marker and a point follows it;
        // any other XData under this app yields null.
        return x is { Count: >= 2 } && x[0].Value == "VMATT1" ? CadSystemVariables.ParsePoint(x[1].Value) : null;
    }

    /// <summary>The tag's value from the device's own item (EP converts W to kW);
    /// null for a tag that is not one of the attribute tags.</summary>
    public static string? ValueOf(CadDocument document, CadEntity device, MepPart part, string tag)
    {
        if (!Tags.TryGetValue(tag, out string? name))
        {
            return null;                 // not one of the attribute tags
        }
        if (name == "Power [kW]")
        {
            double? w = MepTextValues.Value(document, device, part, "Power [W]")?.Item2;
            // A device with no Power [W] gives an empty string. 1500 W becomes "1.5" and 2000 W
            // becomes "2", with invariant culture so the decimal point does not depend on the
            // machine's locale.
            return w is null ? "" : (w.Value / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        }
        return MepTextValues.Value(document, device, part, name)?.Item1 ?? "";
    }

    /// <summary>Refresh the bound instances: one network build, then per bound instance its
    /// device's values pushed onto its own ATTRIB rows, only rows that changed.
    /// Returns (refreshed, orphaned): an orphan has its XData but no device at its point.</summary>
    public static (int Updated, int Orphaned) Update(CadDocument document, IReadOnlyList<CadEntity> space)
    {
        // The network is built once for the whole space and reused for every instance, instead of
        // once per symbol.
        MepNetwork net = MepNetwork.Of(document, space);
        int updated = 0, orphaned = 0;
        using IDisposable _ = MepTextValues.Batch(document);
        foreach (CadEntity entity in space)
        {
            if (entity.Native is not CadNativeObject block
                || LinkOf(document, entity) is not CadPoint link)
            {
                continue;                // not a bound instance
            }
            // A point that resolves to nothing, or to a part that is not a device, counts as an
            // orphan; its XData is left in place.
            if (MepTextObjects.ElectricalAt(document, net, link) is not (var device, var part, _)
                || !MepCommonParts.IsDevice(part))
            {
                orphaned++;
                continue;                // the device is gone: orphan for cleanup
            }
            bool changed = false;
            foreach (CadEntity a in block.Attached)
            {
                // Attributes with bit 2 set in their flags are skipped, as are rows whose text
                // already equals the device's value, so only rows that actually differ are
                // written.
                if (a.AttributeTag is not { } tag || (a.AttributeFlags & 2) != 0
                    || ValueOf(document, device, part, tag) is not { } v || v == (a.Text ?? ""))
                {
                    continue;
                }
                a.Text = v;
                changed = true;
            }
            if (changed)
            {
                // Assigning a fresh list is what marks the attribute rows as changed; editing the
                // Text of the rows in place alone is not counted as a change, so without this line
                // the new values would not be recomputed.
                block.Attached = block.Attached.ToList();   // reassign so the change is recomputed
                updated++;
            }
        }
        return (updated, orphaned);
    }
}
