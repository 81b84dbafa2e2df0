/*
 * Registers interface commands in the shared command registry and implements the longer ones.
 * These cover action-macro recording and playback, command-line logging, system-variable commands,
 * commands that forward to the UI, workspaces, importing definitions through DesignCenter, layer
 * reconciliation and standards checking. Each command is a lambda or method group given to r.Add,
 * and r.Alias maps extra names onto an existing command. Commands share state through
 * Editor.Recording, which ACTRECORD and ACTUSERINPUT both use, and through the drawing's
 * Variables, which hold LAYERS_RECONCILED and STANDARDSFILE. DesignCenter and CheckStandards open
 * a second drawing through the editor's FileHost and compare its tables with the current
 * drawing's.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Every registration is a single r.Add, r.Alias or AddVariableCommand call, and Alias names an
    /// existing command as its target, such as -ACTSTOP pointing to ACTSTOP.
    /// </summary>
    private static void RegisterInterface(CadCommandRegistry r)
    {
        // Macros: a recorded command line is an .SCR.

        r.Add("ACTRECORD", c =>
        {
            // A non-null Recording means a recording is in progress, so a second ACTRECORD is
            // refused rather than replacing the lines already collected.
            if (c.Editor.Recording != null) { c.Message("The Action Recorder is already recording."); return; }
            // Starting with an empty list is what switches recording on; ACTUSERINPUT checks for
            // this same non-null list.
            c.Editor.Recording = [];
            c.Message("Action Recorder: recording. Use ACTSTOP to save the action macro.");
        });
        r.Add("ACTSTOP", ActionRecordAsync);
        r.Alias("-ACTSTOP", "ACTSTOP");
        r.Add("ACTUSERMESSAGE", AddActionMessage);
        r.Alias("-ACTUSERMESSAGE", "ACTUSERMESSAGE");
        r.Add("ACTUSERINPUT", c =>
        {
            // The marker line ";PAUSE" is appended to the recorded lines only while recording;
            // otherwise nothing is stored and the user is told to start recording.
            if (c.Editor.Recording is { } recording) { recording.Add(";PAUSE"); c.Message("The next value will be requested from the user during playback."); }
            else c.Message("Start recording with ACTRECORD first.");
        });
        r.Add("ACTPLAY", PlayActionMacro);
        r.Alias("ALLPLAY", "ACTPLAY");
        r.Add("ACTMANAGER", ManageActionMacros);
        r.Add("COMMANDMACROS", c =>
        {
            // Lists the .scr files in the macro folder and shows only their names without
            // extension, so "Door.scr" appears as "Door".
            var macros = Directory.EnumerateFiles(MacroFolder(c), "*.scr").ToList();
            c.Message(macros.Count == 0 ? "No action macros." : "Action macros: " + string.Join(", ", macros.Select(Path.GetFileNameWithoutExtension)));
        }, excludeFromMacro: true);
        r.Add("COMMANDMACROSCLOSE", c => c.Message("Action Macros palette closed."), excludeFromMacro: true);
        // The other Action Recorder variables.
        r.Add("ACTRECPATH", c => VariableCommand(c, "ACTRECPATH", "Enter new value for ACTRECPATH"));
        AddVariableCommand(r, "GROUPDISPLAYMODE", "Enter new value for GROUPDISPLAYMODE");
        r.Add("MULTIPLE", Multiple);

        // Command-line logging: everything typed and echoed is written to a file.
        r.Add("LOGFILEON", c =>
        {
            var file = c.Variables.Get("LOGFILENAME");
            // An empty or whitespace LOGFILENAME falls back to a log named after the drawing under
            // the application-data folder, so DWGNAME "Plan.dwg" gives …\VectorCAD\Plan.log.
            if (string.IsNullOrWhiteSpace(file)) file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VectorCAD", Path.GetFileNameWithoutExtension(c.Variables.Get("DWGNAME")) + ".log");
            // The log's folder is created first so that StartLog can write to a path whose folder
            // may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            c.Editor.StartLog(file);
            // LOGFILEMODE records the logging state: "1" here and "0" in LOGFILEOFF.
            c.Variables.Set("LOGFILEMODE", "1");
            c.Message("Command line is being logged to " + file);
        }, excludeFromMacro: true);
        r.Add("LOGFILEOFF", c =>
        {
            c.Editor.StopLog();
            c.Variables.Set("LOGFILEMODE", "0");
            c.Message("Logging stopped.");
        }, excludeFromMacro: true);

        // Macro script control.
        r.Add("RSCRIPT", c => c.Ui("RSCRIPT"));
        r.Add("RESUME", c => c.Ui("RSCRIPT"));
        // The version comes from the entry assembly, or from the CadEditor assembly if that yields
        // null, and is shown with three parts such as 2.4.1; the command count is read from the
        // live registry.
        r.Add("ABOUT", c => c.Message($"VectorCAD {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? typeof(CadEditor).Assembly.GetName().Version?.ToString(3)} — offline CAD, DWG/DXF, {c.Editor.Commands.Count} commands."), excludeFromMacro: true);
        r.Add("SYSVDLG", SetVariableAsync, excludeFromMacro: true);
        r.Alias("SYSVARS", "SYSVDLG");
        r.Add("JULIAN", GregorianDateAsync, excludeFromMacro: true);

        // Each pair registers a command name that only forwards to c.Ui with the target name, so
        // TEXTSCR and GRAPHSCR forward to their own names.
        foreach (var (name, target) in new (string, string)[]
                 {
                     ("ALIASEDIT", "ALIASES"),
                     ("CONFIG", "OPTIONS"),
                     ("DDGRIPS", "OPTIONS"),
                     ("SHOWPALETTES", "PROPERTIES"),
                     ("HIDEPALETTES", "PROPERTIESCLOSE"),
                     ("CLASSICLAYER", "LAYER"),
                     ("TEXTSCR", "TEXTSCR"),
                     ("GRAPHSCR", "GRAPHSCR"),
                     ("TOOLPALETTES", "PROPERTIES"),
                     ("TOOLPALETTESCLOSE", "PROPERTIESCLOSE")
                 })
        {
            // Each lambda captures its own target, so CONFIG and DDGRIPS both open OPTIONS.
            var t = target; r.Add(name, c => c.Ui(t));
        }
        r.Alias("TP", "TOOLPALETTES");
        r.Add("LAYERCLOSE", c => c.Message("Layer Properties Manager closed."), excludeFromMacro: true);
        // ADJUST runs the body of IMAGEADJUST with the same context when that command is
        // registered, and does nothing when it is not.
        r.Add("ADJUST", async c => { if (c.Editor.Commands.TryGet("IMAGEADJUST", out var cmd)) await cmd.Body(c); }, excludeFromMacro: true);
        r.Add("BROWSER", WebBrowserAsync);
        r.Add("EXPRESSMENU", c => c.Message("Express Tools commands are built in (TXTEXP, ARCTEXT, TCASE, OVERKILL, REDIR, MKSHAPE, MKLTYPE, …)."), excludeFromMacro: true);
        r.Add("-INPUTSEARCHOPTIONS", InputSearchOptions, excludeFromMacro: true);
        r.Alias("INPUTSEARCHOPTIONS", "-INPUTSEARCHOPTIONS");

        // VectorCAD has one window, so there is nothing to arrange, cascade or tile.
        AddVariableCommand(r, "TASKBAR", "Enter new value for TASKBAR");
        // All three window-layout commands print the same single-window message.
        foreach (var name in new[] {"ARRANGE", "CASCADE", "SYSWINDOWS"})
            r.Add(name, c => c.Message("One drawing window is open; it already fills the application."), excludeFromMacro: true);
        r.Add("TRAYSETTINGS", TraySettings, excludeFromMacro: true);
        r.Add("PERFANALYZER", PerformanceAnalyzer, excludeFromMacro: true);
        r.Alias("PERFORMANCE", "PERFANALYZER");

        r.Add("WORKSPACE", Workspace, excludeFromMacro: true);
        r.Alias("-WORKSPACE", "WORKSPACE");
        r.Alias("WSSETTINGS", "WORKSPACE");
        r.Add("WSSAVE", SaveWorkspace, excludeFromMacro: true);
        // The command is named WORKSPACELABEL but reads and sets the variable WSLABEL.
        AddVariableCommand(r, "WORKSPACELABEL", "Enter new value for WSLABEL", variable: "WSLABEL");

        r.Add("ADCENTER", DesignCenter, excludeFromMacro: true);
        r.Alias("DC", "ADCENTER");
        r.Alias("DCENTER", "ADCENTER");
        r.Alias("ADCNAVIGATE", "ADCENTER");
        r.Add("ADCCLOSE", c => c.Message("DesignCenter closed."), excludeFromMacro: true);

        r.Add("LAYOUTMERGE", MergeLayouts, excludeFromMacro: true);
        r.Alias("-LAYOUTMERGE", "LAYOUTMERGE");

        r.Add("LAYOUTWIZARD", NewLayout, excludeFromMacro: true);

        // Reports the layers added since the last check and marks all current layers as reconciled.
        r.Add("ULAYERS", c =>
        {
            // The stored list is split on '|' into a case-insensitive set. If the variable has
            // never been written, known stays null and the first run reports no new layers and
            // only records a baseline.
            var known = c.Document.Variables.TryGetValue("LAYERS_RECONCILED", out var first)
                ? first.Split('|').ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
            // For example, with the stored value "0|Walls" and layers 0, Walls and Doors, only
            // Doors is reported.
            var uninspected = known == null ? [] : c.Document.Layers.Where(l => !known.Contains(l.Name)).Select(l => l.Name).ToList();
            c.Touch();
            // The stored list is overwritten with the current layer names, so layers deleted since
            // the last check drop out of it.
            c.Document.Variables["LAYERS_RECONCILED"] = string.Join("|", c.Document.Layers.Select(l => l.Name));
            c.Message(uninspected.Count == 0 ? "No unreconciled layers." : "New layers since the last check: " + string.Join(", ", uninspected) + " (now reconciled).");
        }, excludeFromMacro: true);

        // Associates a standards file with the drawing.
        r.Add("STANDARDS", async c =>
        {
            // The prompt starts from the currently associated standards file, if there is one.
            var file = await AskFile(c, false, "Select Standards File", "Drawing Standards (*.dws)|*.dws|Drawing (*.dwg)|*.dwg", c.Document.Variables.GetValueOrDefault("STANDARDSFILE"));
            // A null result means the selection was cancelled, and nothing changes.
            if (file == null) return;
            if (!File.Exists(file)) { c.Message("File not found: " + file); return; }
            // The full path is stored, so a relative selection is resolved against the current
            // directory when it is associated.
            c.Touch(); c.Document.Variables["STANDARDSFILE"] = Path.GetFullPath(file);
            c.Message("Standards file associated: " + file);
        }, excludeFromMacro: true);
        r.Alias("-STANDARDS", "STANDARDS");
        r.Add("CHECKSTANDARDS", CheckStandards, excludeFromMacro: true);
        r.Add("SHP2BLK", ShapeToBlock, excludeFromMacro: true);

        r.Add("BLOCKSPALETTE", c => c.Ui("BLOCKSPALETTE"), excludeFromMacro: true);
        r.Add("BLOCKSPALETTECLOSE", c => c.Message("Blocks palette closed."), excludeFromMacro: true);
    }


    /// <summary>
    /// Treats the first BuiltInWorkspaces.Length entries of Workspaces() as built-ins and writes
    /// only the remaining user names. A name is appended only if it matches neither a user name nor
    /// a built-in name, ignoring case, so saving "Drafting" twice leaves one entry.
    /// </summary>
    private static void SaveWorkspace(string name)
    {
        var list = Workspaces().Skip(BuiltInWorkspaces.Length).ToList();
        if (!list.Contains(name, StringComparer.OrdinalIgnoreCase) && !BuiltInWorkspaces.Contains(name, StringComparer.OrdinalIgnoreCase)) list.Add(name);
        Directory.CreateDirectory(Path.GetDirectoryName(WorkspaceFile)!);
        File.WriteAllLines(WorkspaceFile, list);
    }

    /// <summary>
    /// Opens another drawing, lists one kind of named definition from it and copies the names the
    /// user matches into the current drawing. When exactly one block is chosen, it then offers to
    /// insert that block.
    /// </summary>
    private static async Task DesignCenter(CadCommandContext c)
    {
        // Without a FileHost the source drawing cannot be opened, so the command stops with a
        // message.
        if (c.Editor.FileHost is not { } files) { c.Message("Opening files is not available."); return; }
        var path = await AskFile(c, false, "DesignCenter - Select Drawing", "Drawing (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf");
        if (path == null) return;
        if (!File.Exists(path)) { c.Message("File not found: " + path); return; }

        var source = files.Open(path);
        var kind = await c.GetKeyword("Content type", "Blocks Layers Linetypes Textstyles Dimstyles Mleaderstyles TAblestyles", "Blocks");
        // Any result other than a keyword, such as a cancel, ends the command before anything is
        // listed.
        if (kind.Status != CadInputStatus.Keyword) return;
        // Block names starting with '*' and external references are left out; the default branch
        // handles TAblestyles.
        IEnumerable<string> available = kind.Text switch
        {
            "Blocks" => source.Blocks.Where(b => !b.Name.StartsWith('*') && b.XrefPath == null).Select(b => b.Name),
            "Layers" => source.Layers.Select(l => l.Name),
            "Linetypes" => source.LineTypes.Select(t => t.Name),
            "Textstyles" => source.TextStyles.Where(s => !s.IsShapeFile).Select(s => s.Name),
            "Dimstyles" => source.DimStyles.Select(s => s.Name),
            "Mleaderstyles" => source.MLeaderStyles.Select(s => s.Name),
            _ => source.TableStyles.Select(s => s.Name)
        };
        var names = available.ToList();
        c.Message($"{Path.GetFileName(path)} — {kind.Text}: {string.Join(", ", names)}");
        // Empty input or input made only of spaces ends the command without changing the drawing.
        var sel = await c.GetString("Enter names to add to the drawing (* for all, Enter for none)", allowEmpty: true);
        if (!sel.Ok || sel.Text.Trim().Length == 0) return;
        // The trimmed input is matched against each listed name with Wildcard, so "*" selects
        // every name.
        var chosen = names.Where(n => Wildcard(n, sel.Text.Trim())).ToList();

        int added = 0;
        c.Touch();
        foreach (var name in chosen)
            switch (kind.Text)
            {
                // A block is added only if the drawing lacks that name and the source has it.
                // Layers, linetypes, text styles and dimension styles are added as Clone()
                // results, while blocks, multileader styles and table styles are added as the
                // source objects.
                case "Blocks" when CadBlocks.Find(c.Document, name) == null && CadBlocks.Find(source, name) is { } block: c.Document.Blocks.Add(block); added++; break;
                // Names already in the drawing are compared ignoring case, and are counted in the
                // "already existed" total.
                case "Layers" when !c.Document.Layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)): c.Document.Layers.Add(source.Layers.First(l => l.Name == name).Clone()); added++; break;
                case "Linetypes" when !c.Document.LineTypes.Any(lt => lt.Name.Equals(name, StringComparison.OrdinalIgnoreCase)): c.Document.LineTypes.Add(source.LineTypes.First(lt => lt.Name == name).Clone()); added++; break;
                case "Textstyles" when !c.Document.TextStyles.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)): c.Document.TextStyles.Add(source.TextStyles.First(s => s.Name == name).Clone()); added++; break;
                case "Dimstyles" when !c.Document.DimStyles.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)): c.Document.DimStyles.Add(source.DimStyles.First(s => s.Name == name).Clone()); added++; break;
                case "Mleaderstyles" when !c.Document.MLeaderStyles.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)): c.Document.MLeaderStyles.Add(source.MLeaderStyles.First(s => s.Name == name)); added++; break;
                case "TAblestyles" when !c.Document.TableStyles.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)): c.Document.TableStyles.Add(source.TableStyles.First(s => s.Name == name)); added++; break;
            }
        // Whatever was chosen but not added counts as already existing, so 3 chosen with 1 added
        // reports "2 already existed".
        c.Message($"{added} definition(s) added; {chosen.Count - added} already existed.");
        // The block is looked up in the current drawing, so a single chosen block can be inserted
        // even when it existed already.
        if (kind.Text == "Blocks" && chosen.Count == 1 && CadBlocks.Find(c.Document, chosen[0]) is { } placed)
        {
            // Skipping leaves at.Ok false, and then no reference is added.
            var at = await c.GetPoint("Specify insertion point or <skip>", skip: true);
            if (at.Ok) c.Add(CadBlocks.Reference(placed, at.Point), true);
        }
    }


    // Compares the drawing's layers, text styles, dimension styles and linetypes with the
    // associated standards file and offers to fix the differences that can be fixed.
    private static async Task CheckStandards(CadCommandContext c)
    {
        // The first standards file in the list that exists on disk is used.
        var file = CadTools56.StandardsFiles(c.Document).FirstOrDefault(File.Exists);
        if (file == null) { c.Message("No standards file is associated; use STANDARDS."); return; }
        // Without a FileHost the command ends without a message.
        if (c.Editor.FileHost is not { } files) return;
        var standards = files.Open(file);
        // Each problem carries its text and an optional fix; a null Fix marks a problem that is
        // only reported.
        var problems = new List<(string Text, Action? Fix)>();

        foreach (var layer in c.Document.Layers)
        {
            var s = standards.Layers.FirstOrDefault(l => l.Name.Equals(layer.Name, StringComparison.OrdinalIgnoreCase));
            // Layer 0 and Defpoints are never reported as missing from the standards file.
            if (s == null) { if (layer.Name != "0" && !layer.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) problems.Add(("Layer \"" + layer.Name + "\" is not in the standards file.", null)); continue; }
            // Color and linetype are compared ignoring case and lineweight exactly. A difference
            // in any of them adds a fix that copies all three from the standards layer.
            if (!string.Equals(s.Color, layer.Color, StringComparison.OrdinalIgnoreCase) || !string.Equals(s.LineType, layer.LineType, StringComparison.OrdinalIgnoreCase) || s.LineWeight != layer.LineWeight)
            {
                var target = layer;
                problems.Add(($"Layer \"{layer.Name}\": color {layer.Color}/{s.Color}, linetype {layer.LineType}/{s.LineType}, lineweight {layer.LineWeight}/{s.LineWeight}.",
                    () => { target.Color = s.Color; target.LineType = s.LineType; target.LineWeight = s.LineWeight; }));
            }
        }

        foreach (var style in c.Document.TextStyles.Where(t => !t.IsShapeFile))
        {
            var s = standards.TextStyles.FirstOrDefault(t => t.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase));
            if (s == null) { problems.Add(("Text style \"" + style.Name + "\" is not in the standards file.", null)); continue; }
            // Fonts are compared ignoring case and width factors within 1e-9, but the fix also
            // copies height and oblique angle.
            if (!string.Equals(s.Font, style.Font, StringComparison.OrdinalIgnoreCase) || Math.Abs(s.WidthFactor - style.WidthFactor) > 1e-9)
            {
                var target = style;
                problems.Add(($"Text style \"{style.Name}\": font {style.Font}/{s.Font}.", () => { target.Font = s.Font; target.WidthFactor = s.WidthFactor; target.Height = s.Height; target.Oblique = s.Oblique; }));
            }
        }

        // Dimension styles and linetypes are checked by name only, and their problems have no fix.
        foreach (var style in c.Document.DimStyles)
            if (!standards.DimStyles.Any(s => s.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase)))
                problems.Add(("Dimension style \"" + style.Name + "\" is not in the standards file.", null));

        foreach (var type in c.Document.LineTypes)
            if (!standards.LineTypes.Any(s => s.Name.Equals(type.Name, StringComparison.OrdinalIgnoreCase)))
                problems.Add(("Linetype \"" + type.Name + "\" is not in the standards file.", null));

        if (problems.Count == 0) { c.Message("Checking complete. No standards violations were found."); return; }
        foreach (var (text, _) in problems) c.Message("  " + text);
        var fixable = problems.Count(p => p.Fix != null);
        // When no problem can be fixed, only the total is reported and the user gets no prompt.
        if (fixable == 0) { c.Message(problems.Count + " problem(s) found."); return; }
        var answer = await c.GetKeyword($"{problems.Count} problem(s) found, {fixable} can be fixed. Fix them?", "Yes No", "Yes");
        // Any answer other than Yes, including a cancel, leaves the drawing unchanged.
        if (!answer.IsKeyword("Yes")) return;
        c.Touch();
        // Problems in list order run their fix, and those with a null Fix are skipped by the
        // null-conditional call.
        foreach (var (_, fix) in problems) fix?.Invoke();
        c.Message($"{fixable} problem(s) fixed.");
        // A REGEN is requested through the UI once the fixes have run.
        c.Ui("REGEN");
    }
}
