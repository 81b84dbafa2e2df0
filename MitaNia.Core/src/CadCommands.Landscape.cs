/*
 * Landscape commands that share a library of items, each with a name, a default height and a
 * crossing flag, read by LandscapeLibrary and written by SaveLandscapeLibrary. PlantSchedAsync
 * places a mesh at a point and records Item, Height, Crossing and Position under LandscapeApp on
 * the new entity. PlantUpdateAsync reads those values back to rebuild the mesh in place, and
 * DefinePostscriptAsync lists, adds or deletes library entries. Numbers are stored as invariant
 * round-trip strings, so they parse back exactly.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task PlantSchedAsync(CadCommandContext context)
    {
        List<(string Name, double Height, bool Crossing)> library = LandscapeLibrary();
        // The first library entry is offered as the default answer.
        CadInputResult input = await context.GetString("Enter landscape item or [?]", library[0].Name, true);
        if (!input.Ok)
        {
            return;
        }

        string name = input.Text.Trim();
        if (name == "?")
        {
            // After the list is shown the user is asked again, and the second answer is matched
            // below; a second "?" simply fails the lookup.
            foreach ((string item, double _, bool _) in library)
            {
                context.Message("  " + item);
            }

            input = await context.GetString("Enter landscape item", library[0].Name, true);
            if (!input.Ok)
            {
                return;
            }
        }

        // Matching ignores case; when nothing matches, the default tuple has a null Name, which
        // the next check catches.
        var entry = library.FirstOrDefault(item => string.Equals(item.Name, input.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (entry.Name is null)
        {
            context.Message("Unknown landscape item (LSLIB lists them).");
            return;
        }

        // The item's library height is the default, so pressing Enter keeps it.
        CadInputResult height = await context.GetDistance("Specify height", null, entry.Height);
        if (!height.Ok)
        {
            return;
        }

        CadInputResult position = await context.GetPoint("Specify position");
        if (!position.Ok)
        {
            return;
        }

        // The default geometry follows the item's crossing flag.
        CadInputResult mode = await context.GetKeyword("Geometry", "Single Crossing", entry.Crossing ? "Crossing" : "Single");
        CadEntity entity = CadMeshes.ToEntity(LandscapeMesh(position.Point, height.Number, mode.IsKeyword("Crossing")));
        entity.Color = "3";
        // Values are recorded only after Add succeeds, because they are attached to the new
        // entity's Id.
        if (!context.Add(entity, true))
        {
            return;
        }

        // The "R" format keeps the height exact, so PlantUpdateAsync parses back the same value.
        SetValues(context.Document, entity.Id, LandscapeApp, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Item"] = entry.Name,
            ["Height"] = height.Number.ToString("R", CultureInfo.InvariantCulture),
            ["Crossing"] = mode.IsKeyword("Crossing") ? "1" : "0",
            ["Position"] = FormattableString.Invariant($"{position.Point.X:R},{position.Point.Y:R},{position.Point.Z:R}"),
        });
    }

    // Rebuilds a landscape object from its recorded values with a new height and geometry.
    private static async Task PlantUpdateAsync(CadCommandContext context)
    {
        // Only entities that carry landscape values can be picked.
        CadInputResult picked = await context.GetEntity("Select landscape object", entity => Values(context.Document, entity, LandscapeApp).Count > 0);
        if (!picked.Ok)
        {
            return;
        }

        Dictionary<string, string> values = Values(context.Document, picked.Entity, LandscapeApp);
        // A missing Height falls back to 3 and a missing or unparsable Position falls back to the
        // origin; position is not prompted, so the rebuilt mesh stays where it was placed.
        double defaultHeight = double.Parse(values.GetValueOrDefault("Height", "3"), CultureInfo.InvariantCulture);
        CadPoint position = CadSystemVariables.ParsePoint(values.GetValueOrDefault("Position", "0,0,0")) ?? default;
        CadInputResult height = await context.GetDistance("Specify height", null, defaultHeight);
        if (!height.Ok)
        {
            return;
        }

        CadInputResult mode = await context.GetKeyword("Geometry", "Single Crossing", values.GetValueOrDefault("Crossing") == "1" ? "Crossing" : "Single");
        bool crossing = mode.IsKeyword("Crossing");
        // The old entity is replaced by the new mesh.
        context.Replace(picked.Entity, CadMeshes.ToEntity(LandscapeMesh(position, height.Number, crossing), picked.Entity));
        // Item and Position are kept; only Height and Crossing are rewritten, under the picked
        // entity's Id.
        values["Height"] = height.Number.ToString("R", CultureInfo.InvariantCulture);
        values["Crossing"] = crossing ? "1" : "0";
        SetValues(context.Document, picked.Entity.Id, LandscapeApp, values);
    }

    private static async Task DefinePostscriptAsync(CadCommandContext context)
    {
        List<(string Name, double Height, bool Crossing)> library = LandscapeLibrary();
        CadInputResult option = await context.GetKeyword("Landscape library - Enter an option", "List Add Delete eXit", "List");
        // A List answer or any non-keyword answer, such as a cancelled prompt, falls back to
        // listing the library.
        if (option.IsKeyword("List") || option.Status != CadInputStatus.Keyword)
        {
            foreach ((string item, double height, bool crossing) in library)
            {
                context.Message($"  {item,-20} height {context.Number(height)}  {(crossing ? "crossing faces" : "single face")}");
            }

            return;
        }

        if (option.IsKeyword("eXit"))
        {
            return;
        }

        CadInputResult name = await context.GetString("Enter item name", null, true);
        if (!name.Ok || name.Text.Trim().Length == 0)
        {
            return;
        }

        // Removing first makes Add with an existing name replace that entry and makes Delete just
        // remove it; if Add's height prompt is cancelled, the method returns before saving, so the
        // library file is unchanged.
        library.RemoveAll(item => item.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (option.IsKeyword("Add"))
        {
            CadInputResult height = await context.GetDistance("Default height", null, 3);
            if (!height.Ok)
            {
                return;
            }

            CadInputResult mode = await context.GetKeyword("Geometry", "Single Crossing", "Crossing");
            library.Add((name.Text.Trim(), height.Number, mode.IsKeyword("Crossing")));
        }

        // Reached after both Delete and a completed Add.
        SaveLandscapeLibrary(library);
    }
}
