/*
 * Registers and runs CONVERTCTB, which turns a color-dependent plot style table into a named one.
 * The command lists the .ctb tables it finds and asks which one to convert. It builds a new named
 * table that takes the source's description, scale and apply factors, lineweight units and
 * lineweight list. Each source style is cloned and renamed after its position. The table is then
 * saved into the plot style folder, unless the user gives a full path.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static void RegisterPlotStyleTables(CadCommandRegistry r) => r.Add("CONVERTCTB", ConvertCtb);

    /// <summary>
    /// CONVERTCTB: writes a named plot style table (.stb) from a color-dependent one (.ctb) of the
    /// plot style folder: "Normal", then one style per color ("Style 1" ... "Style 255") with that
    /// color's settings, so objects can keep plotting as their colors did.
    /// </summary>
    private static async Task ConvertCtb(CadCommandContext c)
    {
        var tables = CadPlotStyleTable.Names().Where(name => name.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase)).ToList();
        if (tables.Count > 0) c.Message("Color-dependent plot style tables: " + string.Join(", ", tables));
        var source = await c.GetString("Enter color-dependent plot style table to convert", tables.FirstOrDefault() ?? "");
        if (!source.Ok || source.Text.Trim().Length == 0) return;
        // A missing table fails this pattern as well, so both cases end with the same message.
        if (CadPlotStyleTable.Find(source.Text.Trim()) is not { ColorDependent: true } table)
        {
            c.Message($"\"{source.Text.Trim()}\" is not a color-dependent plot style table.");
            return;
        }
        // The suggested name keeps the source's name and swaps its extension, so "mono.ctb"
        // becomes "mono.stb".
        var target = await c.GetString("Enter named plot style table to create", Path.GetFileNameWithoutExtension(source.Text.Trim()) + ".stb");
        if (!target.Ok || target.Text.Trim().Length == 0) return;
        var named = CadPlotStyleTable.CreateNamed();
        named.Description = table.Description; named.ScaleFactor = table.ScaleFactor; named.ApplyFactor = table.ApplyFactor;
        named.LineweightUnits = table.LineweightUnits;
        named.Lineweights.Clear(); named.Lineweights.AddRange(table.Lineweights);
        for (var index = 0; index < table.Styles.Count; index++)
        {
            var style = table.Styles[index].Clone();
            // Names follow position, so the style at index 0 is named "Style 1". Both the name and
            // the localized name are set.
            style.Name = style.LocalizedName = "Style " + (index + 1);
            named.Styles.Add(style);
        }
        // A relative name is placed under the plot style folder, while a fully qualified path is
        // used as it stands.
        var path = Path.IsPathFullyQualified(target.Text.Trim()) ? target.Text.Trim() : Path.Combine(CadPlotStyleTable.Folder, target.Text.Trim());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        named.Save(path);
        c.Message($"Named plot style table written: {path} ({named.Styles.Count} styles).");
    }
}
