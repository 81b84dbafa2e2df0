/*
 * Implements interactive commands for input-search and tray settings, the performance report,
 * named workspaces, and paper-space layouts. Each command prompts through the CadCommandContext
 * and stops quietly when a prompt is cancelled or returns nothing usable. Settings are stored as
 * system variables: the flags as "1" or "0" and the delay as invariant-culture text. Workspace
 * changes go to WorkspaceFile. Layout commands call c.Touch() before the first change they make to
 * c.Document.Layouts.
 */
using System.Numerics;

namespace MitaNia.Core;

/// <summary>Input and tray settings, performance report, workspaces and layout commands.</summary>
public static partial class CadCommands
{
    public static async Task InputSearchOptions(CadCommandContext c)
    {
        // The current flag value picks the default keyword, so pressing Enter keeps the present
        // setting.
        CadInputResult complete = await c.GetKeyword("Automatically complete command entry", "Yes No", c.Variables.GetFlag("INPUTSEARCHOPTIONFLAGS") ? "Yes" : "No");
        if (complete.Status == CadInputStatus.Keyword)
        {
            c.Variables.Set("INPUTSEARCHOPTIONFLAGS", complete.IsKeyword("Yes") ? "1" : "0");
        }

        // The delay has a lower bound of 100 ms. The value is only written when the prompt returns
        // Ok, so cancelling leaves INPUTSEARCHDELAY unchanged.
        CadInputResult delay = await c.GetInteger("Delay time (milliseconds)", c.Variables.GetInt("INPUTSEARCHDELAY"), "", 100, MaximumCloudArcs, true);
        if (delay.Ok)
        {
            // The invariant culture keeps the stored digits free of locale-specific formatting.
            c.Variables.Set("INPUTSEARCHDELAY", delay.Integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static async Task TraySettings(CadCommandContext c)
    {
        CadInputResult r = await c.GetKeyword("Display icons from services", "Yes No", c.Variables.GetFlag("TRAYICONS") ? "Yes" : "No");
        if (r.Status == CadInputStatus.Keyword)
        {
            c.Variables.Set("TRAYICONS", r.IsKeyword("Yes") ? "1" : "0");
        }
    }

    // ---- PERFANALYZER ----

    public static async Task PerformanceAnalyzer(CadCommandContext c)
    {
        // The report is printed before the option prompt. eXit is the Enter default, so a bare
        // Enter just shows the report and ends.
        foreach (string line in PerformanceReport(c.Document))
            c.Message(line);
        CadInputResult r = await c.GetKeyword("Enter an option [Dashboard/Reset/Export/eXit]", "Dashboard Reset Export eXit", "eXit", defaultOnEnter: true);
        if (r.IsKeyword("Dashboard"))
        {
            c.Ui("PERFANALYZER");
        }
        else if (r.IsKeyword("Reset"))
        {
            // Reset only clears the shared CadPerformanceLog. The lines already printed above stay
            // in the command history.
            CadPerformanceLog.Reset();
            c.Message("Timings cleared.");
        }
        else if (r.IsKeyword("Export"))
        {
            string? path = await AskFile(c, save: true, title: "Export Performance Report", filter: "Text file (*.txt)|*.txt", suggested: "performance.txt");
            if (path != null)
            {
                // The report is built again here rather than reused, so the file reflects timings
                // at the moment of export. Only IO and access errors are turned into a message;
                // any other exception propagates.
                try { File.WriteAllLines(path, PerformanceReport(c.Document)); c.Message("Report written to " + path + "."); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { c.Message("The report could not be written: " + ex.Message); }
            }
        }
    }

    // ---- WORKSPACE ----

    public static async Task Workspace(CadCommandContext c)
    {
        CadInputResult r = await c.GetKeyword("Enter workspace option", "setCurrent SAveas Rename Delete SEttings ?", "setCurrent");
        // The switch runs on the raw text, so a cancelled or unrecognised response matches no case
        // and the command ends without doing anything.
        switch (r.Text)
        {
            case "?":
                foreach (string name in Workspaces())
                    c.Message("  " + name);
                break;
            case "setCurrent":
                {
                    // The default offered is the current workspace, taken from WSCURRENT.
                    CadInputResult name = await c.GetString("Enter name of workspace to make current", c.Variables.Get("WSCURRENT"));
                    if (!name.Ok)
                    {
                        break;
                    }

                    // Matching ignores case. The stored WSCURRENT value uses the casing from the
                    // list, so typing "drafting" saves the name exactly as Workspaces() spells it.
                    string? match = Workspaces().FirstOrDefault(n => n.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (match == null)
                    {
                        c.Message("Workspace \"" + name.Text.Trim() + "\" not found.");
                        break;
                    }

                    c.Variables.Set("WSCURRENT", match);
                    // The UI is told to switch only after the variable is set, and only when a
                    // real match was found.
                    c.Ui("WORKSPACE " + match);
                    break;
                }

            case "SAveas":
                {
                    CadInputResult name = await c.GetString("Save workspace as", null);
                    if (!name.Ok || name.Text.Trim().Length == 0)
                    {
                        break;
                    }

                    // SaveWorkspace is passed the trimmed name, and that same trimmed text becomes
                    // WSCURRENT.
                    SaveWorkspace(name.Text.Trim());
                    c.Variables.Set("WSCURRENT", name.Text.Trim());
                    break;
                }

            case "Delete":
                {
                    CadInputResult name = await c.GetString("Enter name of workspace to delete", null);
                    if (!name.Ok)
                    {
                        break;
                    }

                    // Built-in names are rejected with a case-insensitive check before the file is
                    // rewritten.
                    if (((IEnumerable<string>)BuiltInWorkspaces).Contains(name.Text.Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        c.Message("Built-in workspaces cannot be deleted.");
                        break;
                    }

                    // The first BuiltInWorkspaces.Length names from Workspaces() are treated as
                    // built-ins and left out, so only user workspaces are written back. Deleting
                    // an unknown name rewrites the same list unchanged.
                    List<string> keep = Workspaces().Skip(BuiltInWorkspaces.Length).Where(n => !n.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    // The directory is created first so that File.WriteAllLines does not fail when
                    // no workspace file has been saved yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(WorkspaceFile)!);
                    File.WriteAllLines(WorkspaceFile, keep);
                    break;
                }

            case "Rename":
                {
                    CadInputResult from = await c.GetString("Enter name of workspace to rename", null);
                    if (!from.Ok)
                    {
                        break;
                    }

                    CadInputResult to = await c.GetString("Enter new name", null);
                    if (!to.Ok || to.Text.Trim().Length == 0)
                    {
                        break;
                    }

                    // Every user workspace whose name matches case-insensitively is replaced by
                    // the new name. A built-in name never appears in this skipped list, so asking
                    // to rename one changes nothing.
                    List<string> all = Workspaces().Skip(BuiltInWorkspaces.Length).Select(n => n.Equals(from.Text.Trim(), StringComparison.OrdinalIgnoreCase) ? to.Text.Trim() : n).ToList();
                    Directory.CreateDirectory(Path.GetDirectoryName(WorkspaceFile)!);
                    File.WriteAllLines(WorkspaceFile, all);
                    break;
                }

            case "SEttings":
                c.Message("Workspaces: " + string.Join(", ", Workspaces()));
                break;
        }
    }

    private static async Task SaveWorkspace(CadCommandContext c)
    {
        // Same flow as the SAveas branch, but the prompt is pre-filled with the current workspace
        // name.
        CadInputResult name = await c.GetString("Save workspace as", c.Variables.Get("WSCURRENT"));
        if (!name.Ok || name.Text.Trim().Length == 0)
        {
            return;
        }

        SaveWorkspace(name.Text.Trim());
        c.Variables.Set("WSCURRENT", name.Text.Trim());
    }

    // ---- LAYOUTS ----

    public static async Task MergeLayouts(CadCommandContext c)
    {
        CadInputResult names = await c.GetString("Enter layouts to merge (separate with commas)", null);
        if (!names.Ok)
        {
            return;
        }

        // The comma list is split with empty entries removed and each part trimmed. For example,
        // "Layout1, ,layout2" selects Layout1 and Layout2, matched case-insensitively.
        List<CadLayout> sources = c.Document.Layouts
            .Where(l => names.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(l.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();

        CadInputResult target = await c.GetString("Enter destination layout name", "Merged Layout");
        if (!target.Ok || target.Text.Trim().Length == 0)
        {
            return;
        }

        // The destination name is asked for before the empty-match check, so the user answers both
        // prompts even when nothing will merge.
        if (sources.Count < 1)
        {
            c.Message("No layouts match.");
            return;
        }

        c.Touch();
        // An existing layout with the destination name is reused. Otherwise a new one is added at
        // the end of the tab order, using a copy of the first source's plot settings.
        CadLayout? destination = c.Document.Layouts.FirstOrDefault(l => l.Name.Equals(target.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (destination == null)
        {
            destination = new CadLayout
            {
                Name = target.Text.Trim(),
                TabOrder = c.Document.Layouts.Count == 0 ? 1 : c.Document.Layouts.Max(l => l.TabOrder) + 1,
                PlotSettings = sources[0].PlotSettings.Clone()
            };
            c.Document.Layouts.Add(destination);
        }

        int merged = 0;
        // The destination is skipped if it is also one of the sources, so it is never merged into
        // itself or removed.
        foreach (CadLayout layout in sources.Where(l => l != destination))
        {
            destination.Entities.AddRange(layout.Entities);
            destination.Viewports.AddRange(layout.Viewports);
            // The count sums entities and viewports. A source with 5 entities and 2 viewports adds
            // 7.
            merged += layout.Entities.Count + layout.Viewports.Count;
            // Removing from the document list is safe here because the loop walks the separate
            // sources list.
            c.Document.Layouts.Remove(layout);
        }

        c.Message($"{merged} object(s) and viewport(s) merged into \"{destination.Name}\".");
    }

    public static async Task NewLayout(CadCommandContext c)
    {
        // The suggested name is based on the layout count. With 2 layouts the default is
        // "Layout3", which may clash with an existing name; that clash is caught later.
        CadInputResult name = await c.GetString("Enter a name for the new layout", "Layout" + (c.Document.Layouts.Count + 1).ToString());
        if (!name.Ok || name.Text.Trim().Length == 0)
        {
            return;
        }

        CadInputResult size = await c.GetKeyword("Select a paper size", "A4 A3 A2 A1 A0 Letter", "A3");
        if (size.Status != CadInputStatus.Keyword)
        {
            return;
        }

        CadInputResult orientation = await c.GetKeyword("Orientation", "Portrait Landscape", "Landscape");
        if (orientation.Status != CadInputStatus.Keyword)
        {
            return;
        }

        (double paperWidth, double paperHeight) = size.Text switch
        {
            "A4" => (210.0, 297.0),
            "A3" => (297.0, 420.0),
            "A2" => (420.0, 594.0),
            "A1" => (594.0, 841.0),
            "A0" => (841.0, 1189.0),
            _ => (215.9, 279.4)
        };

        CadInputResult viewport = await c.GetKeyword("Viewport", "None Single", "Single");
        if (viewport.Status != CadInputStatus.Keyword)
        {
            return;
        }

        // The duplicate-name check comes after every prompt, so a clash is reported only once all
        // answers are given.
        if (c.Document.Layouts.Any(l => l.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            c.Message("A layout with this name exists.");
            return;
        }

        CadLayout layout = new CadLayout
        {
            Name = name.Text.Trim(),
            TabOrder = c.Document.Layouts.Count == 0 ? 1 : c.Document.Layouts.Max(l => l.TabOrder) + 1,
            PlotSettings = new CadPlotSettings
            {
                PaperName = "ISO " + size.Text,
                PaperWidthMm = paperWidth,
                PaperHeightMm = paperHeight,
                Landscape = orientation.IsKeyword("Landscape"),
                Area = CadPlotArea.Layout,
                FitToPaper = false,
                CenterPlot = false
            }
        };
        // Viewport sizing uses the effective paper sizes from the plot settings rather than the
        // raw width and height above.
        double width = layout.PlotSettings.EffectivePaperWidthMm;
        double height = layout.PlotSettings.EffectivePaperHeightMm;

        if (viewport.IsKeyword("Single"))
        {
            // An empty drawing falls back to a 100 by 100 extent at the origin.
            CadBounds extents = c.Document.Entities.Count > 0 ? Geometry.Bounds(c.Document.Entities) : new CadBounds(0.0, 0.0, 100.0, 100.0);
            // Removing 20 mm from each dimension leaves a 10 mm margin on each side of a viewport
            // centred on the sheet.
            double viewportWidth = width - 20.0;
            double viewportHeight = height - 20.0;
            // The view height is chosen so the extents fit at the viewport's aspect ratio, plus 5%
            // padding. For a 400 by 277 viewport and 100 by 100 extents: max(100, 100 × 277 / 400
            // = 69.25) × 1.05 = 105.
            double viewHeight = Math.Max(extents.Height, extents.Width * viewportHeight / viewportWidth) * 1.05;
            layout.Viewports.Add(new CadPaperViewport
            {
                Center = new CadPoint(width / 2.0, height / 2.0, 0.0),
                Width = viewportWidth,
                Height = viewportHeight,
                ViewCenter = extents.Center,
                ViewHeight = Math.Max(viewHeight, 1e-06)
            });
        }

        c.Touch();
        c.Document.Layouts.Add(layout);
        // The paper size and lower-cased orientation keyword are echoed back, for example "(A3
        // landscape)".
        c.Message($"Layout \"{layout.Name}\" created ({size.Text} {orientation.Text.ToLowerInvariant()}).");
    }
}
