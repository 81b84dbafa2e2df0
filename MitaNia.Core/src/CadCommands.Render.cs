/*
 * Interactive render, material and light commands that prompt through the command context and
 * record the answers as strings in the document's Variables dictionary, under keys with prefixes
 * such as RENDER:, MATLAYER:, MATMAP: and MATERIAL:. Each settings prompt offers the stored value,
 * or a fixed fallback, as its default, so running a command again shows the current setting. Most
 * writes are preceded by c.Touch(). Material names and properties come from CadRender, and light
 * creation is handed to CreateLight with a lowercase type name.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// Render, material and light commands. Settings are kept as document variables
/// (settings.Variables).
/// </summary>
public static partial class CadCommands
{
    // ----- render / presentation -------------------------------------------------------

    public static async Task Exposure(CadCommandContext c)
    {
        // The stored exposure is parsed with the invariant culture, matching how it is written
        // below; with no stored value the prompt defaults to 8.5.
        var ev = await c.GetReal("Exposure (EV)",
            c.Document.Variables.TryGetValue("RENDER:EXPOSURE", out var exposure) ? double.Parse(exposure, CultureInfo.InvariantCulture) : 8.5,
            "", true, true, true);
        // The round-trip "R" format with the invariant culture keeps the exact double, so 7.25 is
        // stored as "7.25" in any locale and parses back unchanged.
        if (ev.Ok) { c.Touch(); c.Document.Variables["RENDER:EXPOSURE"] = ev.Number.ToString("R", CultureInfo.InvariantCulture); }
        // Same read-default-then-store pattern as exposure, with 6500 as the fallback when
        // RENDER:WHITEBALANCE is absent.
        var kelvin = await c.GetReal("White balance (Kelvin)",
            c.Document.Variables.TryGetValue("RENDER:WHITEBALANCE", out var balance) ? double.Parse(balance, CultureInfo.InvariantCulture) : 6500d,
            "", false, false, true);
        if (kelvin.Ok) { c.Touch(); c.Document.Variables["RENDER:WHITEBALANCE"] = kelvin.Number.ToString("R", CultureInfo.InvariantCulture); }
    }

    public static async Task RenderSettings(CadCommandContext c)
    {
        var preset = await c.GetKeyword("Render preset", "Low Medium High Coffee Lunch Overnight",
            c.Document.Variables.GetValueOrDefault("RENDER:PRESET", "Medium"), false);
        // Only a chosen keyword is saved; any other input status leaves RENDER:PRESET as it was.
        if (preset.Status == CadInputStatus.Keyword) { c.Touch(); c.Document.Variables["RENDER:PRESET"] = preset.Text; }
    }

    public static async Task RenderOutput(CadCommandContext c)
    {
        var size = await c.GetString("Image size (width x height)",
            c.Document.Variables.GetValueOrDefault("RENDER:SIZE", "1920x1080"), true);
        // The size is stored trimmed but not parsed, so " 800x600 " becomes "800x600" and any
        // other text is accepted as typed.
        if (size.Ok) { c.Touch(); c.Document.Variables["RENDER:SIZE"] = size.Text.Trim(); }
        var level = await c.GetKeyword("Render level", "Time Levels Infinite", "Levels", false);
        // The level prompt always defaults to "Levels" rather than the stored RENDER:DURATION
        // value.
        if (level.Status == CadInputStatus.Keyword) c.Document.Variables["RENDER:DURATION"] = level.Text;
    }

    public static async Task RenderCrop(CadCommandContext c)
    {
        var first = await c.GetPoint("Pick crop window to render", null, "", false, null, null);
        if (!first.Ok) return;
        // The first corner is passed as the base point for the second pick.
        var second = await c.GetPoint("Specify opposite corner", first.Point, "", false, null, null);
        if (!second.Ok) return;
        // Neither corner is stored; the picks only decide whether the command goes on to switch to
        // the Realistic visual style.
        c.Ui("VIEW3D VSCURRENT R");
        c.Message("Region rendered in the Realistic visual style; SAVEIMG saves it.");
    }

    // ----- materials -------------------------------------------------------------------

    public static async Task MaterialAttach(CadCommandContext c)
    {
        var material = await c.GetString("Enter material name", null, true);
        // A cancelled prompt or a blank name ends the command before any layer prompt.
        if (!material.Ok || material.Text.Trim().Length == 0) return;
        if (!MaterialExists(c, material.Text.Trim()))
        {
            c.Message("Material \"" + material.Text.Trim() + "\" not found.");
            return;
        }
        var layers = await c.GetString("Enter layer name(s) to attach it to", null, true);
        if (!layers.Ok) return;
        c.Touch();
        // Entries are trimmed and blanks dropped, so "Walls, ,roof" yields Walls and roof;
        // matching is case-insensitive, and names with no layer are skipped without a message.
        var layerNames = layers.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int count = 0;
        foreach (var layer in c.Document.Layers.Where(l => layerNames.Contains(l.Name, StringComparer.OrdinalIgnoreCase)))
        {
            // The key uses the upper-cased layer name, while the value keeps the material name as
            // typed, trimmed.
            c.Document.Variables["MATLAYER:" + layer.Name.ToUpperInvariant()] = material.Text.Trim();
            count++;
        }
        c.Message($"Material attached to {count} layer(s).");
        c.Ui("REGEN");
    }

    public static async Task MaterialMap(CadCommandContext c)
    {
        var mapping = await c.GetKeyword("Select an option",
            "Box Planar Spherical Cylindrical copY_mapping_to Reset_mapping", "Box", false);
        if (mapping.Status != CadInputStatus.Keyword) return;
        var objects = await c.SelectRequired("Select faces or objects", null, false);
        c.Touch();
        foreach (var entity in objects)
            c.Document.Variables["MATMAP:" + entity.Id.ToString("N")] = mapping.Text;
        c.Message($"{mapping.Text} mapping applied to {objects.Count} object(s).");
    }

    public static async Task MaterialInfo(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select object", null, "", false, true);
        if (!pick.Ok) return;
        var material = CadRender.MaterialOf(c.Document, pick.Entity);
        // A MAT: entry for the entity's id counts as an explicit attachment; without one the
        // material is reported as coming from the layer.
        bool isExplicit = c.Document.Variables.ContainsKey("MAT:" + pick.Entity.Id.ToString("N"));
        c.Message(material + " is " + (isExplicit ? "explicitly attached" : "attached by layer") + ".");
    }

    public static async Task ImportMaterials(CadCommandContext c)
    {
        var host = c.Editor.FileHost;
        // Without a file host no library can be opened, so the command stops before asking for a
        // path.
        if (host == null)
        {
            c.Message("Opening files is not available.");
            return;
        }
        var path = await AskFile(c, false, "Select Material Library Drawing", "Drawing (*.dwg)|*.dwg", null);
        if (path == null) return;
        if (!File.Exists(path))
        {
            c.Message("File not found: " + path);
            return;
        }
        var library = host.Open(path);
        var materials = CadRender.Materials(library).ToList();
        // Each material is a (name, properties) pair; the names are listed so the user can pick
        // from them.
        c.Message("Materials: " + string.Join(", ", materials.Select(m => m.Item1)));
        var names = await c.GetString("Enter materials to import", "*", true);
        if (!names.Ok) return;
        c.Touch();
        var wanted = names.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int count = 0;
        // A "*" anywhere in the list, including the default answer, imports every material; an
        // existing MATERIAL: entry with the same upper-cased name is overwritten.
        foreach (var (name, properties) in materials.Where(m => wanted.Contains("*") || wanted.Contains(m.Item1, StringComparer.OrdinalIgnoreCase)))
        {
            c.Document.Variables["MATERIAL:" + name.ToUpperInvariant()] = CadRender.Format(properties);
            count++;
        }
        c.Message($"{count} material(s) imported.");
    }

    // ----- lights ----------------------------------------------------------------------

    public static async Task Light(CadCommandContext c)
    {
        var type = await c.GetKeyword("Enter light type",
            "Point Spot Web Targetpoint Freespot freeweB Distant", "Freespot", false);
        if (type.Status != CadInputStatus.Keyword) return;
        // "Point" has no arm of its own and reaches the default, as would any other text.
        await CreateLight(c, type.Text switch
        {
            "Spot" => "spot",
            "Web" => "web",
            "Targetpoint" => "targetpoint",
            "Freespot" => "freespot",
            "freeweB" => "freeweb",
            "Distant" => "distant",
            _ => "point",
        });
    }
}
