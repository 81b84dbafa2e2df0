/*
 * Registers the rendering commands (materials, lights, sun, environment, exposure, presets, crop)
 * and the section-plane commands, and implements material management and light creation. Materials
 * are stored as document variables keyed "MATERIAL:" plus the upper-cased name, and their values
 * are property strings written by CadRender.Format and read back by CadRender.Properties.
 * Per-object assignments are "MAT:" entries keyed by the object id. Lights are text entities with
 * TextKind "LIGHT" whose Text holds the same kind of property string, and they sit on the
 * "*ADSK_SYSTEM_LIGHTS" layer. Many close or legacy commands only print a message, and the rest
 * forward to other CadCommands methods.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Fills the registry with render commands. Several handlers are local functions that share
    /// their name with a static method of this class.
    /// </summary>
    private static void RegisterRender(CadCommandRegistry r)
    {
        // The body must qualify the call with CadCommands, because an unqualified MaterialManager
        // would bind to this local function and recurse forever.
        Task MaterialManager(CadCommandContext c) => CadCommands.MaterialManager(c);
        r.Add("MATERIALS", MaterialManager);
        // All four names resolve to MATERIALS, so they run the same keyword menu.
        foreach (string alias in new[] { "MATBROWSEROPEN", "MATEDITOROPEN", "RMAT", "MAT" })
            r.Alias(alias, "MATERIALS");

        r.Add("MATBROWSERCLOSE", c => c.Message("Materials Browser closed."));
        r.Add("MATEDITORCLOSE", c => c.Message("Materials Editor closed."));

        // Writes the current material (CMATERIAL) onto each selected object. BYLAYER deletes the
        // object's "MAT:" entry instead of storing a value. Any other value, BYBLOCK included, is
        // stored exactly as CMATERIAL holds it.
        async Task MaterialAssign(CadCommandContext c)
        {
            string current = c.Variables.Get("CMATERIAL");
            // Only the ByLayer and ByBlock cases print the current material before selection. A
            // named material gets no such prompt.
            if (current.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)
                || current.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
                c.Message("Current material: " + current + ".");
            var targets = await c.SelectRequired("Select objects");
            c.Touch();
            foreach (var e in targets)
            {
                // The entry key is "MAT:" plus the id formatted with "N". Both the removal and the
                // assignment use that same key, so the two branches stay in step.
                if (current.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
                    c.Document.Variables.Remove("MAT:" + e.Id.ToString("N"));
                else
                    c.Document.Variables["MAT:" + e.Id.ToString("N")] = current;
            }
            // The count is the number of selected objects, whether or not an entry actually
            // changed.
            c.Message($"Material \"{current}\" assigned to {targets.Count} object(s).");
            c.Ui("REGEN");
        }
        r.Add("MATERIALASSIGN", MaterialAssign);
        // MaterialAttach is passed as a method group. It needs no wrapper because no local
        // function shadows its name.
        r.Add("MATERIALATTACH", MaterialAttach);

        Task MaterialMap(CadCommandContext c) => CadCommands.MaterialMap(c);
        r.Add("MATERIALMAP", MaterialMap);
        r.Alias("SETUV", "MATERIALMAP");

        Task ShowMat(CadCommandContext c) => CadCommands.MaterialInfo(c);
        r.Add("SHOWMAT", ShowMat);
        r.Add("CONVERTOLDMATERIALS", c => c.Message("No legacy materials need converting."));

        Task MatLib(CadCommandContext c) => CadCommands.ImportMaterials(c);
        r.Add("MATLIB", MatLib);

        Task LightCommand(CadCommandContext c) => CadCommands.Light(c);
        r.Add("LIGHT", LightCommand);
        r.Add("POINTLIGHT", c => CreateLight(c, "point"));
        r.Add("SPOTLIGHT", c => CreateLight(c, "spot"));
        r.Add("FREESPOT", c => CreateLight(c, "freespot"));
        r.Add("WEBLIGHT", c => CreateLight(c, "web"));
        r.Add("FREEWEB", c => CreateLight(c, "freeweb"));
        r.Add("DISTANTLIGHT", c => CreateLight(c, "distant"));
        r.Add("TARGETPOINT", c => CreateLight(c, "targetpoint"));
        // Lists every entity that CadRender.IsLight accepts. Keys missing from a light's
        // properties print defaults: name "Light", type "point", intensity "1" and status "on".
        r.Add("LIGHTLIST", c =>
        {
            var lights = c.Document.Entities.Where(CadRender.IsLight).ToList();
            if (lights.Count == 0)
            {
                c.Message("No lights in the drawing.");
                return;
            }
            foreach (var light in lights)
            {
                var p = CadRender.Properties(light.Text);
                // Negative alignment widths left-pad the name to 16 columns and the type to 12,
                // which keeps the columns aligned.
                c.Message($"  {p.GetValueOrDefault("name", "Light"),-16} {p.GetValueOrDefault("type", "point"),-12} intensity {p.GetValueOrDefault("intensity", "1")}  {p.GetValueOrDefault("status", "on")}");
            }
        });
        r.Add("LIGHTLISTCLOSE", c => c.Message("Lights in Model palette closed."));
        AddVariableCommand(r, "LIGHTGLYPHDISPLAY", "Enter new value for LIGHTGLYPHDISPLAY", false, false, true);
        AddVariableCommand(r, "LIGHTINGUNITS", "Enter new value for LIGHTINGUNITS");
        r.Add("CONVERTOLDLIGHTS", c => c.Message("No legacy lights need converting."));

        Task SunProperties(CadCommandContext c) => CadCommands.Sunproperties(c);
        r.Add("SUNPROPERTIES", SunProperties);
        r.Add("SUNPROPERTIESCLOSE", c => c.Message("Sun Properties closed."));

        Task RenderEnvironment(CadCommandContext c) => CadCommands.Fog(c);
        r.Add("RENDERENVIRONMENT", RenderEnvironment);
        r.Alias("FOG", "RENDERENVIRONMENT");
        r.Add("RENDERENVIRONMENTCLOSE", c => c.Message("Render Environment closed."));

        Task RenderExposure(CadCommandContext c) => CadCommands.Exposure(c);
        r.Add("RENDEREXPOSURE", RenderExposure);
        r.Add("RENDEREXPOSURECLOSE", c => c.Message("Render Exposure closed."));

        Task RenderPresets(CadCommandContext c) => CadCommands.RenderSettings(c);
        r.Add("RENDERPRESETS", RenderPresets);
        // Both RENDERPRESETSCLOSE and RPREFCLOSE run the environment close handler, so they print
        // "Render Environment closed.".
        r.Alias("RENDERPRESETSCLOSE", "RENDERENVIRONMENTCLOSE");
        r.Add("RPREF", c => c.Message("Preferences are not a separate set in MitaNia."));
        r.Alias("RPREFCLOSE", "RENDERENVIRONMENTCLOSE");
        r.Add("RENDERCROP", RenderCrop);
        r.Alias("RC", "RENDERCROP");
        r.Add("SCENE", c => c.Message("Scenes are replaced by named views with lights: use -VIEW and LIGHT."));
    }

    /// <summary>
    /// "Global" always exists, whatever its case, and needs no stored variable. Any other name is
    /// looked up by upper-casing it, so "brick" checks the key "MATERIAL:BRICK".
    /// </summary>
    private static bool MaterialExists(CadCommandContext c, string name) =>
        name.Equals("Global", StringComparison.OrdinalIgnoreCase)
        || c.Document.Variables.ContainsKey("MATERIAL:" + name.ToUpperInvariant());

    private static async Task MaterialManager(CadCommandContext c)
    {
        // Defaults to List. Values of option.Text other than the five keywords fall through the
        // switch with no action.
        var option = await c.GetKeyword("Enter an option", "New Edit Delete setCurrent List", "List");
        switch (option.Text)
        {
            case "List":
                // Global is printed by hand because it has no variable for Materials to enumerate.
                c.Message("  Global");
                foreach (var (name, values) in CadRender.Materials(c.Document))
                    c.Message($"  {name,-20} diffuse {values.GetValueOrDefault("diffuse", "ByObject")}, opacity {values.GetValueOrDefault("opacity", "100")}");
                c.Message("Current material: " + c.Variables.Get("CMATERIAL"));
                break;
            case "New":
            // New and Edit share one path. New on an existing name overwrites its values, and Edit
            // on an unknown name creates it. Only the final message differs.
            case "Edit":
                {
                    var name = await c.GetString("Enter material name");
                    if (!name.Ok || name.Text.Trim().Length == 0) return;
                    // Upper-casing the key makes material names case-insensitive: "Brick" and
                    // "BRICK" address the same entry.
                    string key = "MATERIAL:" + name.Text.Trim().ToUpperInvariant();
                    var values = CadRender.Properties(c.Document.Variables.GetValueOrDefault(key));
                    var diffuse = await c.GetString("Diffuse color (ACI 1–255, #RRGGBB or ByObject)", values.GetValueOrDefault("diffuse", "ByObject"));
                    if (!diffuse.Ok) return;
                    // Input that does not parse, or parses to BYLAYER or BYBLOCK, removes the
                    // diffuse key, and List then shows it as ByObject. Any other color is resolved
                    // to display RGB and stored as hex.
                    if (CadColorText.TryParse(diffuse.Text, out var texturedColor) &&
                        !(texturedColor == "BYLAYER" || texturedColor == "BYBLOCK"))
                        values["diffuse"] = CadColors.ToHex(CadColors.ResolveDisplayRgb(texturedColor, null));
                    else
                        values.Remove("diffuse");
                    // The stored value is capped at 100 with Math.Min, so an entry of 150 is
                    // stored as "100". "R" with the invariant culture writes a round-trippable
                    // number that double.Parse reads back as the next default.
                    var opacity = await c.GetReal("Opacity (0–100)", double.Parse(values.GetValueOrDefault("opacity", "100"), CultureInfo.InvariantCulture), "", true, false, true);
                    if (opacity.Ok) values["opacity"] = Math.Min(100, opacity.Number).ToString("R", CultureInfo.InvariantCulture);
                    var reflect = await c.GetReal("Reflectivity (0–100)", double.Parse(values.GetValueOrDefault("reflect", "0"), CultureInfo.InvariantCulture), "", true, false, true);
                    if (reflect.Ok) values["reflect"] = Math.Min(100, reflect.Number).ToString("R", CultureInfo.InvariantCulture);
                    var map = await c.GetString("Diffuse image file (. for none)", values.GetValueOrDefault("map", "."));
                    if (map.Ok)
                    {
                        // A single "." or blank input clears the image map. Any other text is
                        // stored trimmed.
                        if (map.Text.Trim() is "." or "") values.Remove("map");
                        else values["map"] = map.Text.Trim();
                    }
                    // TryAdd keeps an existing name. Editing "brick" for a material created as
                    // "Brick" keeps "Brick" as its stored display name.
                    values.TryAdd("name", name.Text.Trim());
                    c.Touch();
                    c.Document.Variables[key] = CadRender.Format(values);
                    // The wording follows the chosen keyword, not whether the key existed before.
                    c.Message($"Material \"{name.Text.Trim()}\" {(option.Text == "New" ? "created" : "updated")}.");
                    c.Ui("REGEN");
                }
                break;
            case "Delete":
                var target = await c.GetString("Enter material name to delete");
                if (!target.Ok) return;
                string materialName = target.Text.Trim().ToUpperInvariant();
                // Deletion is refused if any document variable value contains "MATERIAL:<NAME>" as
                // text, if any object's "MAT:" entry holds the name, or if it is the current
                // material, all compared case-insensitively. A material is only removed after every
                // such value has been checked.
                if (c.Document.Variables.Any(v => v.Value.Contains("MATERIAL:" + materialName, StringComparison.OrdinalIgnoreCase)
                        || (v.Key.StartsWith("MAT:", StringComparison.Ordinal) && v.Value.Equals(materialName, StringComparison.OrdinalIgnoreCase)))
                    || c.Variables.Get("CMATERIAL").Equals(materialName, StringComparison.OrdinalIgnoreCase))
                {
                    c.Message("The material is in use and cannot be deleted.");
                    return;
                }
                c.Touch();
                // Deletion uses the same upper-cased key scheme as creation. A successful delete
                // prints no message.
                c.Document.Variables.Remove("MATERIAL:" + materialName);
                break;
            case "setCurrent":
                var current = await c.GetString("Enter material name to make current (ByLayer, ByBlock, Global or a name)", c.Variables.Get("CMATERIAL"));
                if (!current.Ok) return;
                string newCurrent = current.Text.Trim();
                // ByLayer and ByBlock are accepted without a lookup. Any other name must pass
                // MaterialExists.
                if (!newCurrent.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)
                    && !newCurrent.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)
                    && !MaterialExists(c, newCurrent))
                { c.Message("Material \"" + newCurrent + "\" not found."); return; }
                // ByLayer and ByBlock are normalised, so "bylayer" is stored as "BYLAYER". Names
                // are stored as typed, so "global" stays "global".
                c.Variables.Set("CMATERIAL", newCurrent.ToUpperInvariant() is "BYLAYER" or "BYBLOCK" ? newCurrent.ToUpperInvariant() : newCurrent);
                break;
        }
    }

    /// <summary>
    /// Builds a light's properties, asks for its position, runs an option loop that edits the
    /// property dictionary, and then adds a text entity that carries the formatted properties.
    /// </summary>
    private static async Task CreateLight(CadCommandContext c, string type)
    {
        // Any non-zero LIGHTINGUNITS counts as photometric. Web lights are refused when it is
        // zero.
        bool photometric = c.Variables.GetInt("LIGHTINGUNITS") != 0;
        if (type is "web" or "freeweb" && !photometric)
        {
            c.Message("Command not allowed when LIGHTINGUNITS = 0");
            return;
        }
        // The default name number is one more than the count of existing lights. With two lights
        // present, a new point or targetpoint light is named "Pointlight3" and a freespot
        // "Spotlight3".
        int number = c.Document.Entities.Count(CadRender.IsLight) + 1;
        string baseType = type switch
        {
            "freespot" => "spot",
            "freeweb" => "web",
            "targetpoint" => "point",
            _ => type
        };
        // The case-insensitive comparer lets later lookups such as p["name"] match keys whatever
        // their case.
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = type,
            ["name"] = char.ToUpperInvariant(baseType[0]) + baseType[1..] + "light" + number.ToString(CultureInfo.InvariantCulture),
            ["intensity"] = "1",
            ["status"] = "on",
            ["color"] = "#FFFFFF"
        };
        // Only the spot and web families get hotspot and falloff defaults, stored in degrees.
        if (type is "spot" or "freespot" or "web" or "freeweb")
        {
            p["hotspot"] = "45";
            p["falloff"] = "50";
        }
        CadPoint source, target;
        // A distant light stores a direction as two points, FROM and TO. Their default texts are
        // "0,0,0" and "1,1,1".
        if (type == "distant")
        {
            var from = await c.GetPoint("Specify light direction FROM", null, "", false, null, "0,0,0");
            if (!from.Ok) return;
            var to = await c.GetPoint("Specify light direction TO", from.Point, "", false, null, "1,1,1");
            if (!to.Ok) return;
            source = from.Point;
            target = to.Point;
        }
        else
        {
            var point = await c.GetPoint("Specify source location", null, "", false, null, "0,0,0");
            if (!point.Ok) return;
            source = point.Point;
            // The default target is 10 units below the source on Z. Freespot and freeweb keep it
            // because they are not asked for a target.
            target = source - new CadPoint(0, 0, 10);
            if (type is "spot" or "web" or "targetpoint")
            {
                var targetPoint = await c.GetPoint("Specify target location", source, "", false, null, "0,0,-10");
                if (!targetPoint.Ok) return;
                target = targetPoint.Point;
            }
        }
    bool spot = type is "spot" or "freespot";
    bool web = type is "web" or "freeweb";
    // Hotspot and falloff defaults are the stored degrees.
    double AngleValue(string key) => double.Parse(p[key], CultureInfo.InvariantCulture);
    // Distant and web lights get no Attenuation option, and photometric mode replaces the Color
    // keyword with filterColor. A photometric spot therefore offers "Name Intensity Status
    // Photometry Hotspot Falloff shadoW Attenuation filterColor eXit".
    string tail = (type == "distant" || web ? "" : "Attenuation ") + (photometric ? "filterColor" : "Color");
    string options = "Name " + (photometric ? "Intensity Status Photometry " : "Intensity Status ") + (spot ? "Hotspot Falloff " : "") + (web ? "weB " : "") + "shadoW " + tail + " eXit";
        while (true)
        {
            var option = await c.GetKeyword("Enter an option to change", options, "eXit");
            // The loop ends on eXit or on any status other than Keyword. The light is still
            // created with whatever values are set at that point.
            if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit")) break;
            switch (option.Text)
            {
                case "Name":
                    {
                        var name = await c.GetString("Enter light name", p["name"]);
                        if (!name.Ok || name.Text.Trim().Length == 0) break;
                        if (name.Text.Trim().Length > 0) p["name"] = name.Text.Trim();
                        break;
                    }
                case "Intensity":
                    {
                        var value = await c.GetReal("Enter intensity (0.00 - max float)", double.Parse(p["intensity"], CultureInfo.InvariantCulture));
                        if (!value.Ok) break;
                        p["intensity"] = Num(value.Number);
                        break;
                    }
                case "Status":
                    {
                        // The default keyword mirrors the stored status, so pressing Enter keeps
                        // it.
                        var value = await c.GetKeyword("Enter status", "On Off", p["status"] == "on" ? "On" : "Off");
                        if (value.Status != CadInputStatus.Keyword) break;
                        p["status"] = value.Text.ToLowerInvariant();
                        break;
                    }
                case "Hotspot":
                    {
                        var value = await c.GetAngle("Enter hotspot angle (0.00-160.00)", source, AngleValue("hotspot"));
                        if (!value.Ok) break;
                        // GetAngle's result is converted from radians to degrees with at most
                        // three decimals. π/4 is stored as "45".
                        p["hotspot"] = (value.Number * 180 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture);
                        break;
                    }
                case "Falloff":
                    {
                        var value = await c.GetAngle("Enter falloff angle (0.00-160.00)", source, AngleValue("falloff"));
                        if (!value.Ok) break;
                        p["falloff"] = (value.Number * 180 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture);
                        break;
                    }
                case "Photometry":
                    // A sub-menu that repeats until eXit. It edits candela (default 1500) and
                    // lampcolor (default D65White) without touching the main intensity.
                    while (true)
                    {
                        var sub = await c.GetKeyword("Enter a photometric option to change", "Intensity Color eXit", "Intensity");
                        if (sub.Status != CadInputStatus.Keyword || sub.IsKeyword("eXit")) break;
                        if (sub.IsKeyword("Intensity"))
                        {
                            var value = await c.GetReal("Enter intensity (Cd)", double.Parse(p.GetValueOrDefault("candela", "1500"), CultureInfo.InvariantCulture));
                            if (value.Ok) p["candela"] = Num(value.Number);
                        }
                        else
                        {
                            var value = await c.GetString("Enter color name or enter an option [?/Kelvin]", p.GetValueOrDefault("lampcolor", "D65White"));
                            if (value.Ok && value.Text.Trim().Length > 0) p["lampcolor"] = value.Text.Trim();
                        }
                    }
                    break;
                case "weB":
                    while (true)
                    {
                        var sub = await c.GetKeyword("Enter web option to change", "File X Y Z eXit", "eXit");
                        if (sub.Status != CadInputStatus.Keyword || sub.IsKeyword("eXit")) break;
                        if (sub.IsKeyword("File"))
                        {
                            var file = await c.GetString("Enter web file", p.GetValueOrDefault("webfile", ""));
                            if (file.Ok) p["webfile"] = file.Text.Trim();
                        }
                        else
                        {
                            // The X, Y and Z rotations are stored as webx, weby and webz. Each
                            // prompt defaults to 0, not to the stored value.
                            var value = await c.GetReal("Enter " + sub.Text + " rotation", 0, "", true, true);
                            if (value.Ok) p["web" + sub.Text.ToLowerInvariant()] = Num(value.Number);
                        }
                    }
                    break;
                case "shadoW":
                    {
                        var value = await c.GetKeyword("Enter", "Off Sharp soFtmapped softsAmpled", "Sharp");
                        if (value.Status != CadInputStatus.Keyword) break;
                        // The keyword is stored lower-cased, so "softsAmpled" becomes
                        // "softsampled".
                        p["shadow"] = value.Text.ToLowerInvariant();
                        break;
                    }
                case "Attenuation":
                    while (true)
                    {
                        var sub = await c.GetKeyword("Enter an option to change", "Type Use Limit End eXit", "eXit");
                        if (sub.Status != CadInputStatus.Keyword || sub.IsKeyword("eXit")) break;
                        switch (sub.Text)
                        {
                            case "Type":
                                var attenuationType = await c.GetKeyword("Enter attenuation type", "None Inverse Squared", "None");
                                if (attenuationType.Status != CadInputStatus.Keyword) break;
                                // Inverse is stored as "linear", Squared as "squared", and any
                                // other keyword as "none".
                                p["attenuation"] = attenuationType.Text switch { "Inverse" => "linear", "Squared" => "squared", _ => "none" };
                                break;
                            case "Use":
                                // The default keyword is oN only when limits is already "on". A
                                // missing key defaults to oFf.
                                var use = await c.GetKeyword("Limits", "oN oFf", p.GetValueOrDefault("limits") == "on" ? "oN" : "oFf");
                                if (use.Status != CadInputStatus.Keyword) break;
                                p["limits"] = use.IsKeyword("oN") ? "on" : "off";
                                break;
                            case "Limit":
                                // The start and end offsets default to 1 and 10 when they have not
                                // been set.
                                var start = await c.GetReal("Specify start limit offset", double.Parse(p.GetValueOrDefault("start", "1"), CultureInfo.InvariantCulture));
                                if (!start.Ok) break;
                                p["start"] = Num(start.Number);
                                break;
                            case "End":
                                var end = await c.GetReal("Specify end limit offset", double.Parse(p.GetValueOrDefault("end", "10"), CultureInfo.InvariantCulture));
                                if (end.Ok) p["end"] = Num(end.Number);
                                break;
                        }
                    }
                    break;
                case "filterColor":
                // filterColor and Color both write the same "color" key. The prompt always
                // defaults to white, not to the current color.
                case "Color":
                    var colorText = await c.GetString("Enter true color (R,G,B) or enter an option [Index color/Hsl/colorBook]", "255,255,255");
                    if (colorText.Ok && CadColorText.TryParse(colorText.Text, out var color))
                        p["color"] = CadColors.ToHex(CadColors.ResolveDisplayRgb(color, null));
                    else if (colorText.Ok)
                        c.Message("Invalid color. Type three comma separated values from 0 to 255.");
                    break;
            }
        }
        // The glyph height is twice TEXTSIZE, so TEXTSIZE 2.5 gives 5. The 1e-6 floor keeps the
        // height positive when TEXTSIZE is zero or negative.
        double size = Math.Max(c.Variables.GetReal("TEXTSIZE") * 2, 1e-6);
        // The lights layer is created on first use, so later lights reuse it.
        if (CadLayers.Find(c.Document, "*ADSK_SYSTEM_LIGHTS") == null)
            c.Document.Layers.Add(new CadLayer { Name = "*ADSK_SYSTEM_LIGHTS" });
        var entity = new CadEntity
        {
            Kind = EntityKind.Text,
            TextKind = "LIGHT",
            Text = CadRender.Format(p),
            Points = type == "point" ? [source] : [source, target],
            Height = size
        };
        // The layer is set only after a successful Add. A rejected entity leaves DEFAULTLIGHTING
        // unchanged.
        if (!c.Add(entity)) return;
        entity.Layer = "*ADSK_SYSTEM_LIGHTS";
        // Adding the first user light while DEFAULTLIGHTING is 1 switches default lighting off and
        // reports it.
        if (c.Variables.GetInt("DEFAULTLIGHTING") == 1)
        {
            c.Variables.Set("DEFAULTLIGHTING", "0");
            c.Message("Default lighting turned off (a user light is in the drawing).");
        }
    }

    // ---------- Section planes ----------

    private static bool IsSectionPlane(CadEntity e) =>
        e.Kind == EntityKind.Text && e.TextKind == "SECTIONPLANE";
    
    /// <summary>
    /// Maps the section-plane commands and their aliases to their handlers. SPLANE, JOGSECTION and
    /// GENERATESECTION run the same handlers as their targets.
    /// </summary>
    private static void RegisterSectionPlanes(CadCommandRegistry r)
    {
        r.Add("SECTIONPLANE", SectionPlane);
        r.Alias("SPLANE", "SECTIONPLANE");
        r.Add("SECTIONPLANEJOG", SectionLineEdit);
        r.Alias("JOGSECTION", "SECTIONPLANEJOG");
        r.Add("SECTIONPLANESETTINGS", SectionHatchSettings);
        r.Add("SECTIONSPINNERS", SectionOffsetSettings);
        r.Add("LIVESECTION", LiveSection);
        r.Add("SECTIONPLANETOBLOCK", SectionUpdate);
        r.Alias("GENERATESECTION", "SECTIONPLANETOBLOCK");
    }
}
