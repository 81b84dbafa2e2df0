using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>The VM Common and VM Annotate commands, the Openings and Text menus, and the helpers
/// the windows and the other files call.</summary>
internal static partial class MepCommands
{
    /// <summary>The Openings menu: the opening dialogs no ribbon button reaches.</summary>
    public static readonly CadRibbonMenu OpeningsMenu = new("Openings", [
        new("Openings", "New Opening", "VMOPENING"),
        new("Openings", "Edit Opening", "VMOPENINGEDIT"),
        new("Openings", "Opening List", "VMOPENINGS")]) { Split = true };

    /// <summary>The Text menu: free texts, dimension texts, text formats and text replacement.</summary>
    public static readonly CadRibbonMenu TextMenu = new("Text", [
        new("Text", "Free Text", "VMFREETEXT"),
        new("Text", "Dimension Text", "VMDIMTEXT"),
        new("Text", "Text Formats", "VMTEXTFORMATS"),
        new("Text", "Replace Text", "VMTEXTREPLACE")]) { Split = true };

    /// <summary>The rise angles offered for a sloping run, in degrees; 0 is a free angle and the fallback.</summary>
    public static readonly double[] RiseAngles = [0, 15, 30, 45, 60, 90];

    /// <summary>The properties VMCHPROP changes, each under its heading; the names are the cases of <see cref="MepProperties.Set"/>.</summary>
    public static readonly (string Label, string Property)[] ChangeableProperties =
    [
        ("Part", "System"), ("Part", "Size"), ("Part", "Insulation"), ("Part", "Size locked"),
        ("Codes", "Status"), ("Codes", "Installation code"), ("Codes", "Classification code"),
        ("Flow", "Design flow [m³/h]"), ("Flow", "Boost flow [m³/h]"), ("Flow", "Minimum flow [m³/h]"),
        ("Flow", "Heat output [W]"),
        ("Text", "Name"), ("Text", "Labels"), ("Text", "Tag"), ("Text", "Notes"),
    ];

    /// <summary>The fields Find and Replace Text may change, by group.</summary>
    public static readonly (string Group, string[] Fields)[] ReplaceGroups =
    [
        ("Parts", ["Name", "Tag", "Notes", "Labels", "Status", "Installation code", "Classification code"]),
        ("Texts", ["Free text", "Manual values"]),
        ("Openings", ["Opening ID", "Opening note", "Owner", "Feedback"]),
    ];

    /// <summary>A level in metres with its sign, e.g. +2.700.</summary>
    public static string LevelText(double mm) =>
        (mm >= 0 ? "+" : "-") + Math.Abs(mm / 1000).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>The IDs that follow the first: its trailing number counted on, its digits kept (N1 → N1, N2 …).</summary>
    public static IReadOnlyList<string> FollowingIds(string first, int count)
    {
        // This is the count of trailing digits. "N09" gives 2, with prefix "N" and number 9, so
        // the following IDs are N10 and N11. The format "00" keeps at least two digits and lets
        // N99 grow to N100. A count of 0 gives an empty list and a negative one throws; a digit
        // run beyond the range of long makes long.Parse throw.
        int digits = first.Length - first.TrimEnd("0123456789".ToCharArray()).Length;
        string prefix = first[..(first.Length - digits)];
        // A name without trailing digits counts on from 1: "A" gives A, A2, A3.
        long number = digits > 0 ? long.Parse(first[prefix.Length..], CultureInfo.InvariantCulture) : 1;
        return Enumerable.Range(0, count).Select(i => i == 0 ? first
            : prefix + (number + i).ToString(new string('0', Math.Max(1, digits)), CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>Point in polygon, in plan.</summary>
    public static bool InsidePlan(IReadOnlyList<CadPoint> polygon, CadPoint pick) => MepBoardAreaData.Inside(polygon, pick);

    /// <summary>Whether a part belongs to a part group: runs, fittings or products.</summary>
    public static bool InGroup(MepPart part, MepPartGroup group)
    {
        // Runs are ducts and conduits, and products are the four product kinds. Fittings are
        // everything else except supports, which fall in no group but All.
        bool run = part.Kind is MepPartKind.Duct or MepPartKind.Conduit;
        bool product = part.Kind is MepPartKind.Terminal or MepPartKind.Device or MepPartKind.Component or MepPartKind.Electrical;
        // Any other group value, All among them, takes every part.
        return group switch
        {
            MepPartGroup.Runs => run,
            MepPartGroup.Products => product,
            MepPartGroup.Fittings => !run && !product && part.Kind != MepPartKind.Support,
            _ => true,
        };
    }

    /// <summary>The consistency of a project: null when it holds together, else what is wrong.</summary>
    public static string? Validate(MepProject project)
    {
        // The rules are tried in this order, and only the first failure is reported. Codes are
        // compared ignoring case, so "SA" and "sa" count as one code twice.
        if (project.Systems.Count == 0) return "The project has no system.";
        if (project.Systems.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Code)) is { } blank)
            return $"The system {blank.Name} has no code.";
        if (project.Systems.GroupBy(s => s.Code, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } twice)
            return $"The system code {twice.Key} is used twice.";
        // An empty series name is allowed; a non-empty one must be held by the project.
        if (project.Systems.FirstOrDefault(s => !string.IsNullOrEmpty(s.Series) && project.Series(s.Series) == null) is { } noSeries)
            return $"The system {noSeries.Code} names the series {noSeries.Series}, which the project does not hold.";
        if (project.Storeys.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } storey)
            return $"The storey {storey.Key} is named twice.";
        return null;
    }

    /// <summary><see cref="Validate"/> plus the drawing: a system whose code the drawing uses must keep its code.</summary>
    public static string? CheckProject(CadCommandContext c, MepProject project)
    {
        if (Validate(project) is { } error) return error;
        var network = MepNetwork.Of(c.Document, c.Space);
        // Every system code carried by a part in the drawing must still be found in the project.
        // Codes are taken once each, ignoring case, and the first one not found is reported.
        var missing = network.Parts.Select(p => p.Part.System).Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(code => project.System(code) == null);
        return missing == null ? null
            : $"A system whose code the drawing uses must keep its code: {missing} is used by parts in the drawing.";
    }

    /// <summary>Copies the group's text formats of the source into the target, those it lacks; the number added.</summary>
    public static int ImportFormats(MepProject target, MepProject source, MepTextGroup group)
    {
        // ToList takes the source's formats before the target's list grows. This keeps the loop
        // valid when source and target are the same project; then every format is found and none
        // is added.
        int added = 0;
        foreach (var format in source.Texts.Of(group).ToList())
        {
            // Formats are matched by group and name. A target format of that name is kept, and the
            // source's one is skipped.
            if (target.Texts.Find(group, format.Name) != null) continue;
            // The JSON round trip adds a separate copy, so later edits in the target leave the
            // source's format unchanged.
            target.Texts.Formats.Add(JsonSerializer.Deserialize<MepTextFormat>(JsonSerializer.Serialize(format))!);
            added++;
        }
        return added;
    }

    /// <summary>A minimal .xlsx workbook of one sheet: the heading row then the rows; numbers as numbers.</summary>
    public static void WriteXlsx(string path, string[] head, IEnumerable<string[]> rows)
    {
        // Spreadsheet column letters in bijective base 26: 0 → A, 25 → Z, 26 → AA, 27 → AB, 701 →
        // ZZ, 702 → AAA.
        static string Column(int i) => i < 26 ? ((char)('A' + i)).ToString() : Column(i / 26 - 1) + (char)('A' + i % 26);
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        int r = 0;
        foreach (var row in new[] { head }.Concat(rows))
        {
            r++;
            sheet.Append($"<row r=\"{r}\">");
            for (int i = 0; i < row.Length; i++)
            {
                string cell = Column(i) + r;
                // The heading row is always text. Below it, a cell that parses as an
                // invariant-culture number is written as a number with its text unchanged, so
                // "2.5" is numeric while "2,5" stays text. Other cells are inline strings, which
                // need no shared-strings part. They are XML-escaped, null becomes empty, and
                // xml:space keeps leading and trailing spaces.
                sheet.Append(r > 1 && double.TryParse(row[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? $"<c r=\"{cell}\"><v>{row[i]}</v></c>"
                    : $"<c r=\"{cell}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(row[i] ?? "")}</t></is></c>");
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");
        const string head0 = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        // The package holds five parts: the content types, the root relationship to the workbook,
        // the workbook with its one sheet, the workbook's relationship rId1 to sheet1.xml, and the
        // sheet. The part names and ids must agree across them.
        var parts = new (string Name, string Text)[]
        {
            ("[Content_Types].xml", head0 + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>"),
            ("_rels/.rels", head0 + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
            ("xl/workbook.xml", head0 + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", head0 + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
            ("xl/worksheets/sheet1.xml", sheet.ToString()),
        };
        // File.Create replaces an existing file of that name.
        using var file = File.Create(path);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        foreach (var (name, text) in parts)
        {
            // Each entry's writer is closed by its using before the next entry is created, since a
            // ZipArchive in Create mode allows only one entry open for writing. The text is
            // written without a byte-order mark, as the XML declares UTF-8.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
    }

    private static void RegisterCommon(CadCommandRegistry commands) => CommonCommands.Register(commands);

    // The xdata of a part VMHIDE hid; it stays hidden while the part carries it, across save and open.
    private const string HideApp = "VECTORMEPHIDE";

    // The parts each editor hides for their flag.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadEditor, HashSet<Guid>> HiddenByFlag = new();

    /// <summary>Hides the parts that carry the hide flag and are shown (a drawing just opened), and
    /// shows those whose flag was cleared (a reshaped part).</summary>
    public static void HideFlagged(CadEditor editor)
    {
        // Only IDs this method recorded are ever shown again here, so objects hidden by other
        // means stay as they are. Parts whose flag is gone leave the record and are shown.
        var hidden = HiddenByFlag.GetOrCreateValue(editor);
        var cleared = hidden.Where(id => CadXData.Get(editor.Document, id, HideApp) == null).ToList();
        hidden.ExceptWith(cleared);
        if (cleared.Count > 0) editor.ShowObjects(cleared);
        var flagged = editor.Document.Entities.Where(e => CadXData.Get(editor.Document, e.Id, HideApp) != null).Select(e => e.Id).ToList();
        hidden.UnionWith(flagged);
        // Only flagged parts not already hidden are passed, and HideObjects is not called when all
        // of them are hidden already.
        if (flagged.Any(id => !editor.IsObjectHidden(id))) editor.HideObjects(flagged.Where(id => !editor.IsObjectHidden(id)).ToList());
    }

    /// <summary>The bodies of the VM Common and VM Annotate commands and their prompts, kept in a
    /// class of their own so that their names stay apart from the other tabs' commands.</summary>
    private static class CommonCommands
    {
        /// <summary>
        /// The names registered here are the ones the Openings and Text menus call, so a renamed
        /// command must be renamed there too.
        /// </summary>
        internal static void Register(CadCommandRegistry commands)
        {
            commands.Add("VMPROJECT", ProjectCommand, "Vector MEP: the project - systems, storeys, standards and the project file");
            commands.Add("VMSTOREY", StoreyCommand, "Vector MEP: the storeys and the active storey");
            commands.Add("VMCHECK", CheckCommand, "Vector MEP: checks the network - open ends, mismatched joints, electrical faults");
            commands.Add("VMSELECT", SelectCommand, "Vector MEP: selects the parts of a selection set");
            commands.Add("VMCHPROP", ChangePropertyCommand, "Vector MEP: changes a property of parts");
            commands.Add("VMREPLACE", ReplaceCommand, "Vector MEP: replaces a series or a product");
            commands.Add("VMLABELS", LabelsCommand, "Vector MEP: labels parts with their name");
            commands.Add("VMINDEX", IndexCommand, "Vector MEP: running index numbers of parts");
            // New and edit share one body, told apart by the flag.
            commands.Add("VMOPENING", c => OpeningCommand(c, false), "Vector MEP: a new opening through a wall or slab");
            commands.Add("VMOPENINGEDIT", c => OpeningCommand(c, true), "Vector MEP: edits an opening");
            commands.Add("VMOPENINGS", OpeningsCommand, "Vector MEP: the list of openings");
            commands.Add("VMBOM", BomCommand, "Vector MEP: bill of materials");
            commands.Add("VMREPORT", ReportCommand, "Vector MEP: the calculation report by segment and terminal");
            commands.Add("VMCLASH", ClashCommand, "Vector MEP: finds clashes between parts and other objects");
            commands.Add("VMIFC", IfcCommand, "Vector MEP: exports the parts to an IFC file");
            commands.Add("VMUPDATE", UpdateCommand, "Vector MEP: brings the changes of the project file into the drawing");
            commands.Add("VMFREETEXT", FreeTextCommand, "Vector MEP: a free text with a leader");
            commands.Add("VMDIMTEXT", DimensionTextCommand, "Vector MEP: edits the values of a dimension text");
            commands.Add("VMTEXTFORMATS", TextFormatsCommand, "Vector MEP: the text formats of a text group");
            commands.Add("VMTEXTREPLACE", TextReplaceCommand, "Vector MEP: finds and replaces text in parts, texts and openings");
            commands.Add("VMLEGEND", LegendCommand, "Vector MEP: draws a legend of the systems used");
            commands.Add("VMARROW", ArrowCommand, "Vector MEP: draws flow arrows on runs");
            commands.Add("VMCABLEMARK", CableMarkCommand, "Vector MEP: marks cables with their text format");
            commands.Add("VMMARK", MarkCommand, "Vector MEP: marks parts with their text format");
            commands.Add("VMNODENUM", NodeNumbersCommand, "Vector MEP: numbers the nodes of the systems and marks them");
            commands.Add("VMHIDE", HideCommand, "Vector MEP: hides parts");
            commands.Add("VMUNHIDE", UnhideCommand, "Vector MEP: shows the hidden parts again");
            commands.Add("VMDETAIL", MepDetail.Command, "Vector MEP: detailed 3D of products");
        }

        // ---------------------------------------------------------------- prompts

        // A typed text; Enter keeps the value given, cancel gives null.
        private static async Task<string?> AskText(CadCommandContext c, string prompt, string? value = "")
        {
            var r = await c.GetString(value is { Length: > 0 } ? $"{prompt} <{value}>" : prompt, value, true);
            // Enter, or an empty answer, keeps the value given, and cancel gives null. With the
            // default "" Enter therefore gives "", not null, which is why callers test
            // IsNullOrEmpty.
            return r.Ok ? (r.Text.Length > 0 ? r.Text : value) : r.None ? value : null;
        }

        // A keyword of a list; Enter gives the default (or null without one).
        private static async Task<string?> AskKeyword(CadCommandContext c, string prompt, string keywords, string? value = null)
        {
            var r = await c.GetKeyword($"{prompt} [{keywords.Replace(' ', '/')}]" + (value != null ? $" <{value}>" : ""), keywords, value, value == null);
            // A keyword answer counts as an answer, and an empty one keeps the default.
            return r.Ok || r.Status == CadInputStatus.Keyword ? (r.Text.Length > 0 ? r.Text : value) : r.None ? value : null;
        }

        private static async Task<double?> AskNumber(CadCommandContext c, string prompt, double value)
        {
            // Enter keeps the value, and cancel gives null.
            var r = await c.GetReal($"{prompt} <{Num(value)}>", value, allowNone: true);
            return r.Ok ? r.Number : r.None ? value : null;
        }

        private static async Task<CadPoint?> AskPoint(CadCommandContext c, string prompt, CadPoint? from = null, bool allowNone = false)
        {
            var r = await c.GetPoint(prompt, from, allowNone: allowNone);
            // Enter, where allowed, gives null just like a cancel. Callers that allow it treat
            // null as their default.
            return r.Ok ? r.Point : null;
        }

        /// <summary>
        /// Up to three decimals, invariant: 2.5 gives "2.5", and 1/3 gives "0.333".
        /// </summary>
        private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        // The MEP parts among the objects the user selects (the pickfirst set when there is one).
        private static async Task<List<(CadEntity Entity, MepPart Part)>> SelectParts(CadCommandContext c, string prompt = "Select Vector MEP parts")
        {
            // The filter lets through only objects that read as parts, so the second read is not
            // null.
            var chosen = await c.SelectRequired(prompt, e => MepPart.Read(c.Document, e) != null);
            return chosen.Select(e => (e, MepPart.Read(c.Document, e)!)).ToList();
        }

        // The parts of a scope, limited to systems (none = all) and a part group.
        private static List<(CadEntity Entity, MepPart Part)> ScopeParts(CadCommandContext c, MepScope scope, IReadOnlyList<string> systems, MepPartGroup group = MepPartGroup.All)
        {
            // The Project scope reads the current drawing here too. The other drawings are reached
            // through InOtherDrawings, which types the command into them with the Drawing scope.
            var space = scope == MepScope.Selection ? c.PickObjects() : (IReadOnlyList<CadEntity>)c.Space;
            // An empty systems list keeps every system, and codes match ignoring case.
            return MepNetwork.Of(c.Document, space).AllParts
                .Where(p => (systems.Count == 0 || systems.Contains(p.Part.System, StringComparer.OrdinalIgnoreCase)) && InGroup(p.Part, group))
                .ToList();
        }

        /// <summary>
        /// These are the codes in the drawing, each once ignoring case, sorted.
        /// </summary>
        private static List<string> SystemsUsed(CadCommandContext c) =>
            MepNetwork.Of(c.Document, c.Space).AllParts.Select(p => p.Part.System)
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

        // The scope typed on the command line: the selection, the whole drawing, or the project's drawings.
        private static async Task<MepScope?> AskScope(CadCommandContext c, bool project = true)
        {
            // Any keyword other than Selection or Project falls to Drawing. Project is offered
            // only when the caller allows it.
            var scope = await AskKeyword(c, "Scope", project ? "Selection Drawing Project" : "Selection Drawing", "Drawing");
            if (scope == null) return null;
            if (scope.Equals("Selection", StringComparison.OrdinalIgnoreCase))
            {
                // The Selection scope works on the current selection, so with nothing selected the
                // user is asked to select first.
                if (c.Selection.Count == 0) c.Select(await c.SelectRequired("Select objects"));
                return MepScope.Selection;
            }
            return scope.Equals("Project", StringComparison.OrdinalIgnoreCase) ? MepScope.Project : MepScope.Drawing;
        }

        // The project's other drawings (those the project file lists, beside it): each is opened, the
        // command typed into it for the whole drawing, and saved; its messages come back named.
        private static void InOtherDrawings(CadCommandContext c, params string[] lines)
        {
            if (MepProjectFile.PathOf(c.Document) is not { } projectFile || !File.Exists(projectFile))
            {
                c.Message("Vector MEP: the drawing is not connected to a project file, so no other drawing is changed.");
                return;
            }
            var folder = Path.GetDirectoryName(projectFile)!;
            // Path.Combine returns the drawing path itself when it is rooted, and resolves a
            // relative one against the project folder like the listed names. This lets the current
            // drawing be recognised and skipped, as it has taken the change already.
            var self = Path.GetFullPath(Path.Combine(folder, c.Editor.DrawingPath ?? c.Document.Name ?? ""));
            foreach (var drawing in MepProjectFile.Load(projectFile).Drawings)
            {
                // Drawing names are relative to the project file's folder.
                var file = Path.GetFullPath(Path.Combine(folder, drawing.File));
                // A listed drawing that does not exist is skipped without a message.
                if (!File.Exists(file) || file.Equals(self, StringComparison.OrdinalIgnoreCase)) continue;
                // Only I/O, invalid-data and not-supported failures are reported here, and the
                // loop then goes on with the next drawing; any other exception ends the loop. A
                // drawing whose save fails keeps its file as it was.
                try
                {
                    var other = new CadEditor(MitaNia.IO.CadFileService.Load(file).Document);
                    // The lines below answer command-line prompts, and CMDDIA is set to 0 in that
                    // editor before any of them is submitted. The handler passes a message on only
                    // when it is not a prompt (ending in a colon), not the echo of a typed line,
                    // and does not start with a digit. That last rule drops numbered choice lists
                    // such as VMCHPROP's "  1. System", and also any other message that starts
                    // with a digit.
                    other.Variables.Set("CMDDIA", "0");
                    // The prompts, the typed lines and numbered choice lists stay unshown.
                    other.Message += m => { if (!m.TrimEnd().EndsWith(':') && !lines.Contains(m.Trim()) && !char.IsDigit(m.TrimStart().FirstOrDefault())) c.Message($"{Path.GetFileName(file)}: {m}"); };
                    foreach (var line in lines) other.Submit(line);
                    MitaNia.IO.CadFileService.SaveWithReport(other.Document, file);
                }
                catch (Exception error) when (error is IOException or InvalidDataException or NotSupportedException) { c.Message($"Vector MEP: {file}: {error.Message}"); }
            }
        }

        /// <summary>
        /// Commas, semicolons and spaces all separate, so a system code cannot hold a space. Empty
        /// entries are dropped, and an empty text gives an empty list.
        /// </summary>
        private static List<string> SplitList(string text) =>
            text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // ---------------------------------------------------------------- VM Common › Project

        private static async Task ProjectCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            if (MepUi.Dialogs(c))
            {
                if (MepUi.Host.EditProject(c, project) is not { } edit) return;
                c.BeginChange();
                // When the check fails nothing is stored, and the project file is not written
                // either.
                if (!StoreProject(c, edit.Project)) return;
                if (edit.Disconnect) MepProjectFile.Disconnect(document);
                // A file chosen to connect to is always written. Otherwise a linked file is
                // written unless its state is Changed, in which case it is left as it is.
                if (edit.ConnectTo != null) MepProjectFile.Save(document, edit.Project, edit.ConnectTo);
                else if (!edit.Disconnect && MepProjectFile.PathOf(document) is { } linked && MepProjectFile.State(document) != MepProjectFileState.Changed)
                    MepProjectFile.Save(document, edit.Project, linked);
                return;
            }

            c.Message($"Vector MEP project \"{project.Name}\" {project.Number}: {project.Systems.Count} system(s), {project.Storeys.Count} storey(s)"
                      + (MepProjectFile.PathOf(document) is { } path ? $", file {path} ({MepProjectFile.State(document)})" : "") + ".");
            while (true)
            {
                var option = await AskKeyword(c, "Project", "Name Number Designer System Remove List Save Open Disconnect");
                // Cancel ends the loop, and the edits made so far are still stored below.
                if (option == null) break;
                switch (option.ToUpperInvariant())
                {
                    case "NAME": project.Name = await AskText(c, "Project name", project.Name) ?? project.Name; break;
                    case "NUMBER": project.Number = await AskText(c, "Project number", project.Number) ?? project.Number; break;
                    case "DESIGNER": project.Designer = await AskText(c, "Designer", project.Designer) ?? project.Designer; break;
                    case "SYSTEM":
                        if (await AskSystem(c, project) is { } message) c.Message(message);
                        break;
                    case "REMOVE":
                        var code = await AskText(c, "System code to remove");
                        if (code != null && project.System(code) is { } gone) project.Systems.Remove(gone);
                        break;
                    case "LIST":
                        foreach (var s in project.Systems)
                            c.Message($"  {s.Code,-6} {s.Name} ({s.Type}), colour {s.Color}, series {s.Series}");
                        break;
                    case "SAVE":
                        // The file offered is the linked one. Failing that, it is the drawing's
                        // name with the project extension, or "project" with it.
                        if (await AskText(c, "Project file", MepProjectFile.PathOf(document) ?? Path.ChangeExtension(document.Name is { Length: > 0 } n ? n : "project", MepProjectFile.Extension)) is { Length: > 0 } file)
                        {
                            // The file is written only when the project passes the check. The
                            // drawing's copy is stored after the loop.
                            if (CheckProject(c, project) is { } error) { c.Message(error); break; }
                            MepProjectFile.Save(document, project, file);
                            c.Message($"Saved to {Path.GetFullPath(file)}.");
                        }
                        break;
                    case "OPEN":
                        if (await AskText(c, "Project file to open") is { Length: > 0 } open)
                        {
                            // The loaded project replaces the one being edited. Options chosen
                            // after this change it, and it is stored into the drawing after the
                            // loop.
                            try { project = MepProjectFile.Load(open); MepProjectFile.Connect(document, open, project); c.Message($"Connected to {open}."); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or JsonException) { c.Message("Not opened: " + ex.Message); }
                        }
                        break;
                    case "DISCONNECT":
                        MepProjectFile.Disconnect(document);
                        c.Message("Disconnected; the drawing keeps its copy.");
                        break;
                }
            }
            // As from the window: a linked project file that has not moved on takes the changes too.
            if (StoreProject(c, project) && MepProjectFile.PathOf(document) is { } linkedFile && MepProjectFile.State(document) == MepProjectFileState.Current)
                MepProjectFile.Save(document, project, linkedFile);
        }

        // Adds a system or changes one, on the command line.
        private static async Task<string?> AskSystem(CadCommandContext c, MepProject project)
        {
            var code = (await AskText(c, "System code"))?.Trim();
            // Enter or cancel at the code adds nothing.
            if (string.IsNullOrEmpty(code)) return null;
            var system = project.System(code);
            var type = system?.Type ?? MepSystemType.SupplyAir;
            var typeText = await AskText(c, $"System type ({string.Join(", ", Enum.GetNames<MepSystemType>())})", type.ToString());
            if (typeText == null) return null;
            // The type is parsed ignoring case.
            if (!Enum.TryParse(typeText, true, out type)) return $"{typeText} is not a system type.";
            if (system == null)
            {
                // A new system starts as a copy of one of its type, so its series and methods exist.
                var like = project.Systems.Concat(MepProject.Default().Systems).FirstOrDefault(s => s.Type == type)
                           ?? project.Systems.FirstOrDefault() ?? MepProject.Default().Systems[0];
                // The template is the first system of the same type in the project, then in the
                // default project. Failing that, it is the project's first system, then the
                // default's first. The JSON round trip gives the new system its own copy, so
                // changing it leaves the template unchanged.
                system = JsonSerializer.Deserialize<MepSystemDefinition>(JsonSerializer.Serialize(like))!;
                system.Code = code;
                // The system is added before its name, colour and series are asked. A cancel at
                // those prompts therefore still keeps it, with the copied values.
                project.Systems.Add(system);
            }
            system.Type = type;
            system.Name = await AskText(c, "System name", system.Name ?? code) ?? system.Name;
            system.Color = await AskText(c, "Colour", system.Color ?? "7") ?? system.Color;
            var series = await AskText(c, $"Series ({string.Join(", ", project.DuctSeries.Select(s => s.Code))})", system.Series ?? "");
            // The series changes only to an empty name or to one the project holds. Any other
            // answer leaves the old series, without a message.
            if (series != null && (series.Length == 0 || project.Series(series) != null)) system.Series = series;
            return $"System {system.Code} {system.Name} ({system.Type}).";
        }

        // Checks and writes the project into the drawing; the system layers follow it.
        private static bool StoreProject(CadCommandContext c, MepProject project)
        {
            if (CheckProject(c, project) is { } error)
            {
                c.Message("Vector MEP: the project is not stored - " + error);
                return false;
            }
            c.BeginChange();
            // The stored project is read before Store so that the electrical refresh can compare
            // old with new; read after Store, it would be the new one.
            var before = MepProject.Of(c.Document);
            project.Store(c.Document);
            MepSystems.Refresh(c.Document, project);
            // Electrical parts and cables follow their systems, cable types and defaults.
            var (parts, cables) = MepElectricalParts.Refresh(c.Document, before, project);
            c.Touch();
            c.Message($"Vector MEP: project stored with {project.Systems.Count} system(s): {string.Join(", ", project.Systems.Select(s => s.Code))}"
                      + (parts + cables > 0 ? $"; {parts} electrical part(s) and {cables} cable(s) updated." : "."));
            return true;
        }

        private static async Task StoreyCommand(CadCommandContext c)
        {
            var project = MepProject.Of(c.Document);
            if (MepUi.Dialogs(c))
            {
                if (MepUi.Host.EditStoreys(c, project) is not var (storeys, active)) return;
                project.Storeys = storeys;
                // A null active storey from the window keeps the current one.
                project.ActiveStorey = active ?? project.ActiveStorey;
                StoreProject(c, project);
                return;
            }
            foreach (var s in project.Storeys.OrderBy(s => s.Elevation))
                c.Message($"  {(s == project.Storey ? "*" : " ")} {s.Name}: floor {LevelText(s.Elevation)}, height {Num(s.Height)}");
            while (true)
            {
                var option = await AskKeyword(c, "Storey", "Active New Delete");
                if (option == null) break;
                // Only Active offers the current storey's name. Enter on an empty name goes back
                // to the Storey prompt.
                var name = await AskText(c, "Storey name", option.Equals("Active", StringComparison.OrdinalIgnoreCase) ? project.Storey.Name : "");
                if (string.IsNullOrEmpty(name)) continue;
                var storey = project.Storeys.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                switch (option.ToUpperInvariant())
                {
                    case "ACTIVE":
                        if (storey == null) c.Message($"No storey {name}.");
                        else project.ActiveStorey = storey.Name;
                        break;
                    case "NEW":
                        var top = project.Storeys.MaxBy(s => s.Elevation);
                        // A new storey starts on top of the highest one: a top storey at 3000 with
                        // height 3000 gives a floor level of 6000. With no storey yet, it starts
                        // at 0. An existing name is edited instead of added.
                        storey ??= new MepStorey { Name = name, Elevation = top == null ? 0 : top.Elevation + top.Height };
                        // Both numbers are asked before either is set. A cancel therefore leaves
                        // the storey as it was, and a new one is not added.
                        if (await AskNumber(c, "Floor level [mm]", storey.Elevation) is not { } elevation) continue;
                        if (await AskNumber(c, "Storey height [mm]", storey.Height) is not { } height) continue;
                        storey.Elevation = elevation;
                        storey.Height = height;
                        if (!project.Storeys.Contains(storey)) project.Storeys.Add(storey);
                        break;
                    case "DELETE":
                        // The last storey cannot be deleted, and an unknown name does nothing.
                        if (storey != null && project.Storeys.Count > 1) project.Storeys.Remove(storey);
                        break;
                }
            }
            StoreProject(c, project);
        }

        private static void CheckCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var network = MepNetwork.Of(document, c.Space);
            var items = new List<MepCheckItem>();
            foreach (var end in network.OpenEnds)
                items.Add(new MepCheckItem("Open end", $"{MepCalc.KindName(end.Part)} {end.System} {end.Section.Text}: open end at {Point(end.Point)}", end.Owner, true));
            foreach (var (a, b, reason) in network.Mismatches)
                items.Add(new MepCheckItem("Mismatch", $"{MepCalc.KindName(a.Part)} and {MepCalc.KindName(b.Part)} at {Point(a.Point)}: {reason}", a.Owner, true));
            // Open ends, mismatches and electrical faults are severe; a system missing from the
            // project is not.
            foreach (var (entity, part) in network.Parts.Where(p => project.System(p.Part.System) == null))
                items.Add(new MepCheckItem("System", $"{MepCalc.KindName(part)}: the system {part.System} is not in the project", entity, false));
            // The electrical checks run only when the network holds electrical parts.
            if (network.Electrical.Count > 0)
                foreach (var problem in MepElectricalChecks.Find(document, c.Space))
                    items.Add(new MepCheckItem("Electrical", problem.Kind + ": " + problem.Text, problem.Entity, true));
            var tiles = new List<(string Label, string Count, bool Bad)>
            {
                ("Parts", network.AllParts.Count().ToString(CultureInfo.InvariantCulture), false),
            };
            // The tile labels must equal the items' Kind strings, as items are counted by that
            // text. A tile is bad when its count is above zero.
            tiles.AddRange(new[] { "Open end", "Mismatch", "System", "Electrical" }.Select(kind =>
            {
                int n = items.Count(i => i.Kind == kind);
                return (kind, n.ToString(CultureInfo.InvariantCulture), n > 0);
            }));
            if (MepUi.Dialogs(c))
            {
                if (MepUi.Host.ShowCheck(c, tiles, items) is { } chosen) c.Select(chosen);
                return;
            }
            c.Message("Vector MEP check: " + string.Join(", ", tiles.Select(t => $"{t.Label} {t.Count}")) + ".");
            foreach (var item in items) c.Message($"  {(item.Severe ? "!" : "-")} {item.Kind}: {item.Text}");
            // Otherwise the objects the items name are selected, each once, and items without an
            // entity are left out.
            if (items.Count == 0) c.Message("  No problems found.");
            else c.Select(items.Select(i => i.Entity).OfType<CadEntity>().Distinct());
        }

        private static string Point(CadPoint p) => $"{Num(p.X)},{Num(p.Y)},{Num(p.Z)}";

        private static async Task SelectCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            int Count(MepSelectionSet set) => MepSelectionFilters.Apply(document, set, c.Space).Count;
            string? name;
            if (MepUi.Dialogs(c))
            {
                name = MepUi.Host.EditFilters(c, project, Count, true);
                // The window edits the sets in place; they are kept either way.
                project.Store(document);
            }
            else
            {
                foreach (var s in project.SelectionSets) c.Message($"  {s.Name}: {Count(s)} part(s)");
                name = await AskText(c, "Selection set, or a system code");
            }
            if (string.IsNullOrEmpty(name)) return;
            // A name that matches no set is taken as a list of system codes, so "SA,EA" selects
            // the parts of systems SA and EA.
            var set = project.SelectionSets.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                      ?? new MepSelectionSet { Name = name, Systems = SplitList(name) };
            // Only visible objects are searched.
            var found = MepSelectionFilters.Apply(document, set, c.Space.Where(c.IsVisible));
            c.Select(found);
            c.Message($"Vector MEP: {found.Count} part(s) selected by {set.Name}.");
        }

        private static async Task ChangePropertyCommand(CadCommandContext c)
        {
            var project = MepProject.Of(c.Document);
            var systems = SystemsUsed(c);
            MepChangeRequest? request;
            if (MepUi.Dialogs(c))
                request = MepUi.Host.ChangeProperty(c, project, systems,
                    new MepChangeRequest("System", "", false, c.Selection.Count > 0 ? MepScope.Selection : MepScope.Drawing, [], MepPartGroup.All));
            else
            {
                if (await AskScope(c) is not { } scope) return;
                for (int i = 0; i < ChangeableProperties.Length; i++) c.Message($"  {i + 1}. {ChangeableProperties[i].Property}");
                var which = await AskText(c, "Property (number or name)");
                if (string.IsNullOrEmpty(which)) return;
                // A number picks from the list shown, counting from 1. Otherwise the first
                // property in list order that starts with the text is taken, ignoring case. So "S"
                // gives System, and "Size" gives Size rather than Size locked.
                var property = int.TryParse(which, out var n) && n >= 1 && n <= ChangeableProperties.Length ? ChangeableProperties[n - 1].Property
                    : ChangeableProperties.Select(p => p.Property).FirstOrDefault(p => p.StartsWith(which, StringComparison.OrdinalIgnoreCase));
                if (property == null) { c.Message($"No property {which}."); return; }
                var value = await AskText(c, $"New {property}");
                if (value == null) return;
                var only = await AskText(c, "Systems (Enter for all)");
                // A cancel at the systems prompt gives an empty list, which means all systems.
                request = new MepChangeRequest(property, value, false, scope, only == null ? [] : SplitList(only), MepPartGroup.All);
            }
            if (request == null) return;
            var parts = ScopeParts(c, request.Scope, request.Systems, request.Group).Select(p => p.Entity).ToList();
            if (parts.Count == 0) { c.Message("Vector MEP: no part to change."); return; }
            // A value taken from a part is read from the part picked now, as its property row shows it.
            var changes = new List<MepPropertyValue>();
            // A change taken from an object is resolved by a pick before anything is changed. A
            // cancelled pick ends the command with the drawing untouched. A property missing from
            // the picked part's rows gives an empty value.
            foreach (var change in request.Changes)
            {
                if (!change.FromObject) { changes.Add(change); continue; }
                var pick = await c.GetEntity($"Select the part to take {change.Property} from", e => MepPart.Read(c.Document, e) != null);
                if (!pick.Ok || pick.Entity == null) return;
                changes.Add(change with { Value = MepProperties.Rows(c.Document, [pick.Entity]).FirstOrDefault(r => r.Name == change.Property)?.Value ?? "", FromObject = false });
            }
            // The request is rebuilt from the resolved list. The first change becomes its value
            // and the rest its further changes, and none is still marked as taken from an object.
            request = request with { Value = changes[0].Value, FromObject = false, Also = changes.Skip(1).ToList() };
            c.BeginChange();
            foreach (var change in request.Changes)
            {
                // Each change is set and reported on its own, so a failed one does not stop the
                // rest.
                var error = MepProperties.Set(c, parts, change.Property, change.Value);
                c.Message(error ?? $"Vector MEP: {change.Property} set to {change.Value} on {parts.Count} part(s).");
            }
            c.Touch();
            // The lines answer VMCHPROP's command-line prompts in their order: scope, property,
            // value, systems. The scope is Drawing, not Project, so the other drawing does not
            // pass the change on again. The systems are joined with commas, which SplitList splits
            // back; an empty string means all systems. Each change goes out as a separate command.
            if (request.Scope == MepScope.Project)
                foreach (var change in request.Changes)
                    InOtherDrawings(c, "VMCHPROP", "Drawing", change.Property, change.Value, string.Join(",", request.Systems));
        }

        // Series: runs and fittings of series From take series To, reshaped; product: parts named after the user code From take To.
        private static async Task ReplaceCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var systems = SystemsUsed(c);
            List<MepReplaceRow> Test(MepReplaceRequest request)
            {
                var rows = new List<MepReplaceRow>();
                foreach (var (entity, part) in ScopeParts(c, request.Scope, request.Systems))
                {
                    // Series mode matches the part's series, and product mode the user code its
                    // name starts with; both ignore case.
                    if (request.Series ? !part.Series.Equals(request.From, StringComparison.OrdinalIgnoreCase)
                        : !ProductCode(part).Equals(request.From, StringComparison.OrdinalIgnoreCase)) continue;
                    if (request.Size is { Length: > 0 } size && !project.SizeText(part).Equals(size, StringComparison.OrdinalIgnoreCase)) continue;
                    // A product replace keeps the rest of the name: "AB12 400x200" with AB12
                    // replaced by CD3 becomes "CD3 400x200".
                    string before = request.Series ? part.Series : part.Name, after = request.Series ? request.To : request.To + part.Name[ProductCode(part).Length..];
                    // A series must exist in the project. A product is checked only when the
                    // project has a catalogue, so with none any user code is taken.
                    var (status, note) = request.Series && project.Series(request.To) == null ? ("Problem", $"No series {request.To} in the project")
                        : !request.Series && project.Products.Count > 0 && !project.Products.Any(p => p.UserCode.Equals(request.To, StringComparison.OrdinalIgnoreCase)) ? ("Problem", $"No product {request.To} in the project")
                        : ("Replaced", "");
                    rows.Add(new MepReplaceRow(entity.Id, MepCalc.KindName(part), before, after, status, note));
                }
                return rows;
            }
            MepReplaceRequest request;
            HashSet<Guid>? marked = null;
            if (MepUi.Dialogs(c))
            {
                if (MepUi.Host.Replace(c, project, systems, MepPlanPreview.Of(MepNetwork.Of(document, c.Space)), Test) is not var (asked, mark)) return;
                (request, marked) = (asked, mark);
            }
            else
            {
                var what = await AskKeyword(c, "Replace", "Series Product", "Series");
                if (what == null || await AskScope(c) is not { } scope) return;
                var from = await AskText(c, what + " to replace");
                // Replace with is asked only when something to replace was given. An empty answer
                // at either prompt ends the command.
                var to = string.IsNullOrEmpty(from) ? null : await AskText(c, "Replace with");
                if (string.IsNullOrEmpty(to)) return;
                var size = await AskText(c, "Only size (Enter for all)");
                request = new MepReplaceRequest(what.Equals("Series", StringComparison.OrdinalIgnoreCase), from!, to, size, scope, []);
            }
            // The rows are made again here, so they follow the drawing as it is now, not as it was
            // shown in the window.
            var result = Test(request);
            c.BeginChange();
            int done = 0;
            // Problem rows are never applied. With no marks, or none marked, every other row is
            // applied; otherwise only the marked rows are.
            foreach (var row in result.Where(r => r.Status != "Problem" && (marked == null || marked.Count == 0 || marked.Contains(r.Id))))
            {
                // A row whose object is gone, or is no longer a part, is skipped.
                if (c.Find(row.Id) is not { } entity || MepPart.Read(document, entity) is not { } part) continue;
                if (request.Series) part.Series = request.To;
                else
                {
                    // After the name, the part takes the catalogue variant whose connection is
                    // nearest its equivalent section. Without the product in the catalogue, only
                    // the name changes.
                    part.Name = row.After;
                    // The part takes the new product, in the size that fits its connection.
                    if (project.Products.FirstOrDefault(p => p.UserCode.Equals(request.To, StringComparison.OrdinalIgnoreCase)) is { } product
                        && product.Variants.MinBy(v => Math.Abs(v.Connection - part.Section.Equivalent)) is { } variant)
                        MepProductTag.Write(document, entity, product, variant);
                }
                // The part is written back to its xdata, and then its shape is rebuilt from the
                // changed part.
                CadXData.Set(document, entity.Id, MepPart.App, part.ToXData());
                MepObjects.Reshape(document, entity, part);
                done++;
            }
            foreach (var row in result.Where(r => r.Status == "Problem")) c.Message($"  {row.Part}: {row.Note}");
            c.Touch();
            c.Message($"Vector MEP: {done} of {result.Count} part(s) replaced.");
            // Answers in prompt order: what, scope, from, to, size. An empty size keeps all sizes.
            if (request.Scope == MepScope.Project)
                InOtherDrawings(c, "VMREPLACE", request.Series ? "Series" : "Product", "Drawing", request.From, request.To, request.Size ?? "");
        }

        // The user code a part's name starts with (the name up to its first space).
        private static string ProductCode(MepPart part) => part.Name.IndexOf(' ') is var space and > 0 ? part.Name[..space] : part.Name;

        private static async Task LabelsCommand(CadCommandContext c)
        {
            var parts = await SelectParts(c, "Select parts to label");
            if (parts.Count == 0) return;
            var project = MepProject.Of(c.Document);
            var height = await AskNumber(c, "Text height", project.Texts.Height);
            if (height == null) return;
            c.BeginChange();
            var labels = parts.Select(p => MepLabels.Create(c.Document, p.Entity, p.Part, height.Value)).OfType<CadEntity>().ToList();
            c.AddRange(labels, false);
            c.Message($"Vector MEP: {labels.Count} label(s) placed.");
        }

        private static async Task IndexCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var all = MepNetwork.Of(document, c.Space).AllParts.ToList();
            // These are numbers free across all systems, for the window's preview.
            int Next(MepIndexFormat format, int from) => MepRunningIndex.NextFree(MepRunningIndex.Used(document, all, format, null), from);
            MepIndexRequest? request;
            List<(CadEntity Entity, MepPart Part)> chosen;
            if (MepUi.Dialogs(c))
            {
                request = MepUi.Host.RunningIndex(c, project, MepRunningIndex.Rows(document, all), Next);
                if (request == null) return;
                var ids = request.Rows?.ToHashSet();
                // Rows chosen in the window win. Otherwise Place asks for parts, and the other
                // actions take every part.
                chosen = ids != null ? all.Where(p => ids.Contains(p.Entity.Id)).ToList()
                    : request.Action == MepIndexAction.Place ? await SelectParts(c) : all;
            }
            else
            {
                var action = await AskKeyword(c, "Running index", "Place Renumber Remove List", "Place");
                if (action == null) return;
                if (action.Equals("List", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var group in MepRunningIndex.Rows(document, all).GroupBy(r => r.Format))
                        c.Message($"  {group.Key}: {MepRunningIndex.Ranges(group.Select(r => r.Number))}");
                    return;
                }
                chosen = await SelectParts(c);
                if (chosen.Count == 0) return;
                var act = Enum.Parse<MepIndexAction>(action, true);
                var formatName = act == MepIndexAction.Place
                    ? await AskText(c, $"Format ({string.Join(", ", project.IndexFormats.Select(f => f.Name))})", project.IndexFormats.FirstOrDefault()?.Name ?? "")
                    : "";
                if (formatName == null) return;
                // Remove needs no number. Renumber offers 1, and Place offers 0 for the first free
                // number. A cancel gives -1 and ends the command, and a fraction is cut, so 2.7
                // gives 2. The number passed on is at least 1.
                var first = act == MepIndexAction.Remove ? 1 : (int)(await AskNumber(c, act == MepIndexAction.Renumber ? "First number" : "First number (0 for the first free)", act == MepIndexAction.Renumber ? 1 : 0) ?? -1);
                if (first < 0) return;
                request = new MepIndexRequest(act, project.IndexFormats, formatName, first > 0 ? MepIndexNumbering.Given : MepIndexNumbering.FirstFree, Math.Max(1, first), null, Math.Max(1, first));
            }
            c.BeginChange();
            switch (request.Action)
            {
                case MepIndexAction.Place:
                    var format = request.Formats.FirstOrDefault(f => f.Name.Equals(request.Format, StringComparison.OrdinalIgnoreCase));
                    if (format == null) { c.Message($"No index format {request.Format}."); return; }
                    int number = request.Numbering == MepIndexNumbering.FirstFree ? format.First : request.Number;
                    foreach (var (entity, part) in chosen)
                    {
                        // Used numbers are gathered per part's system, so a number can appear
                        // again in another system.
                        var used = MepRunningIndex.Used(document, all, format, part.System);
                        // The search goes on from the last number given, so the parts take rising
                        // free numbers. Same numbering gives every part one number.
                        if (request.Numbering != MepIndexNumbering.Same) number = MepRunningIndex.NextFree(used, number);
                        MepRunningIndex.Set(document, entity, new MepIndex(format.Name, number));
                    }
                    c.Message($"Vector MEP: {chosen.Count} part(s) indexed under {format.Name}.");
                    break;
                case MepIndexAction.Renumber:
                    var numbers = MepRunningIndex.Renumber(document, chosen, request.NewFirst, request.Compact);
                    foreach (var (entity, n) in numbers)
                        MepRunningIndex.Set(document, entity, MepRunningIndex.Of(document, entity)!.Value with { Number = n });
                    c.Message($"Vector MEP: {numbers.Count} index number(s) renumbered.");
                    break;
                case MepIndexAction.Remove:
                    foreach (var (entity, _) in chosen) MepRunningIndex.Set(document, entity, null);
                    c.Message($"Vector MEP: the index removed from {chosen.Count} part(s).");
                    break;
            }
            // The formats come back edited from the window (the Formats action only edits them).
            project.IndexFormats = request.Formats;
            project.Store(document);
            c.Touch();
        }

        // ---------------------------------------------------------------- VM Common › Openings

        private static async Task OpeningCommand(CadCommandContext c, bool editing)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            CadEntity? existing = null;
            MepOpening? suggested = null;
            if (editing)
            {
                var pick = await c.GetEntity("Select an opening", e => MepOpening.Is(document, e));
                if (!pick.Ok || pick.Entity == null) return;
                existing = pick.Entity;
                suggested = MepOpening.Read(document, existing);
                if (suggested == null) return;
            }
            MepOpening? opening;
            if (MepUi.Dialogs(c))
            {
                // The window gets a copy, so a cancel leaves the opening read from the drawing
                // unchanged.
                if (MepUi.Host.EditOpening(c, project, suggested?.Clone(), editing) is not { } request) return;
                opening = request.Opening;
                // A cancelled centre pick keeps the centre the window gave.
                if (request.OnScreen && await AskPoint(c, "Centre of the opening") is { } centre) opening.Centre = centre;
                if (request.FromPart && await OpeningAroundPart(c, project, opening) == null) return;
            }
            else opening = await AskOpening(c, project, suggested?.Clone());
            if (opening == null) return;
            // Dates are kept as yyyy-MM-dd text. Created is set only once, and the ID only when it
            // is empty.
            opening.Edited = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (opening.Created.Length == 0) opening.Created = opening.Edited;
            if (opening.Id.Length == 0) opening.Id = project.Openings.NextId();
            c.BeginChange();
            if (existing != null)
            {
                MepOpeningObjects.Rebuild(document, existing, opening);
                existing.Layer = MepOpeningObjects.EnsureLayer(document, opening);
            }
            else c.Add(MepOpeningObjects.Create(document, opening), false);
            project.Store(document);
            c.Touch();
            c.Message($"Vector MEP: opening {opening.Id} {opening.SizeText}, length {Num(opening.Length)} at {Point(opening.Centre)}.");
        }

        // The opening typed on the command line: around a part, or by its centre, shape, size and direction.
        private static async Task<MepOpening?> AskOpening(CadCommandContext c, MepProject project, MepOpening? opening)
        {
            // A new opening has a length of 200 along X, with up along Z and the project's
            // additional length.
            opening ??= new MepOpening { Length = 200, AdditionalLength = project.Openings.AdditionalLength, Axis = CadVector.UnitX, Up = CadVector.UnitZ };
            // A width of 0 or less marks an opening not yet sized, which is placed first. An
            // opening being edited keeps its centre.
            if (opening.Width <= 0)
            {
                var how = await AskKeyword(c, "Opening", "Part Manual", "Part");
                if (how == null) return null;
                // The Part way returns at once, with the typed thickness as its length; shape,
                // size and direction come from the part.
                if (how.Equals("Part", StringComparison.OrdinalIgnoreCase))
                    return await OpeningAroundPart(c, project, opening) is { } around
                           && await AskNumber(c, "Wall or slab thickness", opening.Length) is { } thick ? Set(around, o => o.Length = thick) : null;
                if (await AskPoint(c, "Centre of the opening") is not { } centre) return null;
                opening.Centre = centre;
            }
            var shape = await AskKeyword(c, "Shape", "Round Rectangular", opening.Round ? "Round" : "Rectangular");
            if (shape == null) return null;
            opening.Round = shape.Equals("Round", StringComparison.OrdinalIgnoreCase);
            if (await AskNumber(c, opening.Round ? "Diameter" : "Width", opening.Width > 0 ? opening.Width : 200) is not { } width) return null;
            opening.Width = width;
            // A round opening is as high as it is wide. A cancelled height gives a square.
            opening.Height = opening.Round ? width : await AskNumber(c, "Height", opening.Height > 0 ? opening.Height : 200) ?? width;
            if (await AskNumber(c, "Length (wall or slab thickness)", opening.Length) is not { } length) return null;
            opening.Length = length;
            // The default follows the axis: |Y| above 0.7, that is within about 45° of Y, offers
            // Y.
            var direction = await AskKeyword(c, "Direction", "X Y Vertical", opening.Vertical ? "Vertical" : Math.Abs(opening.Axis.Y) > 0.7 ? "Y" : "X");
            if (direction == null) return null;
            (opening.Axis, opening.Up) = direction.ToUpperInvariant() switch
            {
                "VERTICAL" => (CadVector.UnitZ, CadVector.UnitY),
                "Y" => (CadVector.UnitY, CadVector.UnitZ),
                _ => (CadVector.UnitX, CadVector.UnitZ),
            };
            opening.Note = await AskText(c, "Note", opening.Note) ?? opening.Note;
            return opening;
        }

        /// <summary>
        /// This applies a change to a value and returns it, so an object can be changed within an
        /// expression.
        /// </summary>
        private static T Set<T>(T value, Action<T> change) { change(value); return value; }

        // The opening around a picked part: along its axis, its section plus the project's offset, rounded.
        private static async Task<MepOpening?> OpeningAroundPart(CadCommandContext c, MepProject project, MepOpening opening)
        {
            var pick = await c.GetEntity("Select the duct or pipe through the wall", e => MepPart.Read(c.Document, e) != null);
            if (!pick.Ok || pick.Entity == null || MepPart.Read(c.Document, pick.Entity) is not { } part) return null;
            var ends = part.Ends(pick.Entity).ToList();
            if (ends.Count < 2) { c.Message("The part has no run to pass through a wall."); return null; }
            // The axis runs from the first end to the second.
            var axis = CadVector.Normalize(ends[1].Point - ends[0].Point);
            // Enter takes the middle of the part.
            var at = await AskPoint(c, "Point on the wall line <middle of the part>", ends[0].Point, true) ?? (ends[0].Point + ends[1].Point) * 0.5;
            // The picked point is projected onto the part's line, so a pick beside the run still
            // puts the centre on its axis. With ends at (0,0,0) and (1000,0,0), a pick at
            // (400,300,0) gives a centre at (400,0,0).
            var t = CadVector.Dot(at - ends[0].Point, axis);
            var settings = project.Openings;
            var section = part.Section;
            // This is twice the insulation thickness, one layer on each side.
            double insulation = 2 * MepObjects.InsulationThickness(project, part);
            // Rectangular parts, and round ones over the maximum round diameter, get rectangular
            // openings.
            opening.Round = !section.Rectangular && section.Diameter <= settings.MaxRoundDiameter;
            double offset = settings.OffsetFor(section.Largest, opening.Round);
            // The width is the section plus insulation plus the offset on both sides, then
            // rounded. A round part of 250 with insulation 50 and offset 25 gives 250 + 100 + 50 =
            // 400 before rounding.
            opening.Width = settings.Rounded((section.Rectangular ? section.Width : section.Diameter) + insulation + 2 * offset);
            opening.Height = opening.Round ? opening.Width : settings.Rounded((section.Rectangular ? section.Height : section.Diameter) + insulation + 2 * offset);
            opening.Centre = ends[0].Point + axis * t;
            opening.Axis = axis;
            // A rectangular end gives its own up direction. Otherwise Y is up for a near-vertical
            // axis (|Z| above 0.9), so that up is not taken along that axis; else Z is up.
            opening.Up = ends[0].Rectangular ? ends[0].Up : Math.Abs(axis.Z) > 0.9 ? CadVector.UnitY : CadVector.UnitZ;
            var type = project.System(part.System)?.Type;
            // Electrical parts go to the electrical owner, and the rest go by system type. A part
            // whose system is not in the project counts as ventilation.
            opening.Owners = part.Kind == MepPartKind.Electrical ? settings.OwnerElectrical
                : type is null or MepSystemType.SupplyAir or MepSystemType.ExtractAir or MepSystemType.OutdoorAir or MepSystemType.ExhaustAir or MepSystemType.SmokeExtract ? settings.OwnerVentilation
                : type is MepSystemType.Drainage or MepSystemType.ColdWater or MepSystemType.HotWater or MepSystemType.HotWaterCirculation ? settings.OwnerPlumbing
                : type is MepSystemType.Sprinkler ? settings.OwnerSprinkler : settings.OwnerPiping;
            return opening;
        }

        private static List<MepOpeningRow> OpeningRows(CadCommandContext c)
        {
            var project = MepProject.Of(c.Document);
            var drawing = Path.GetFileName(c.Document.Name ?? "");
            // The level is measured from the floor of the storey at the centre's height. Rows are
            // sorted by ID, ignoring case.
            return MepOpeningObjects.Of(c.Document, c.Space).Select(o => new MepOpeningRow(o.Entity.Id, drawing, o.Opening.Id,
                o.Opening.Round ? "Round" : "Rectangular", o.Opening.SizeText, o.Opening.Length, o.Opening.Centre.Z - project.StoreyAt(o.Opening.Centre.Z).Elevation,
                o.Opening.Owners, o.Opening.Status.ToString(), o.Opening.Feedback, o.Opening.Note, o.Opening.FireRated, o.Opening.Recess,
                o.Opening.Created, o.Opening.Edited)).OrderBy(r => r.Id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static readonly string[] OpeningColumns = ["Drawing", "ID", "Shape", "Size", "Length", "Level", "Owners", "Status", "Feedback", "Note", "Fire rated", "Recess", "Created", "Edited"];

        private static IEnumerable<string[]> OpeningTable(IEnumerable<MepOpeningRow> rows) => rows.Select(r => new[]
        {
            r.Drawing, r.Id, r.Shape, r.Size, Num(r.Length), Num(r.Level), r.Owners, r.Status, r.Feedback, r.Note, r.FireRatedText, r.RecessText, r.Created, r.Edited,
        });

        // Writes the rows to a .csv or .xlsx file; the message the window shows.
        private static string SaveOpenings(string path, IReadOnlyList<MepOpeningRow> rows)
        {
            // Any extension other than .xlsx gets CSV text, written with a byte-order mark.
            if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) WriteXlsx(path, OpeningColumns, OpeningTable(rows));
            else File.WriteAllText(path, MepSchedules.Csv(new[] { OpeningColumns }.Concat(OpeningTable(rows))), new UTF8Encoding(true));
            return $"{rows.Count} opening(s) written to {Path.GetFileName(path)}.";
        }

        private static async Task OpeningsCommand(CadCommandContext c)
        {
            var rows = OpeningRows(c);
            if (MepUi.Dialogs(c))
            {
                var marked = c.Selection.ToHashSet();
                if (MepUi.Host.ShowOpenings(c, rows, marked, SaveOpenings) is not { } answer) return;
                if (answer.Delete.Count > 0)
                {
                    c.BeginChange();
                    c.Remove(answer.Delete.Select(c.Find).OfType<CadEntity>().ToList());
                }
                // ZoomTo selects the opening; an entity that is gone is ignored.
                if (answer.ZoomTo is { } zoom && c.Find(zoom) is { } entity) c.Select([entity]);
                return;
            }
            // The Drawing column is left out, and only the columns from ID through Feedback are
            // listed.
            foreach (var r in OpeningTable(rows)) c.Message("  " + string.Join("  ", r.Skip(1).Take(8)));
            c.Message($"Vector MEP: {rows.Count} opening(s).");
            if (rows.Count > 0 && await AskText(c, "File to write (.csv or .xlsx, Enter for none)") is { Length: > 0 } path)
                c.Message(SaveOpenings(path, rows));
        }

        // ---------------------------------------------------------------- VM Common › Reports

        // The bill of materials of the parts in scope: runs by length, insulation by length, the rest by count.
        private static List<MepBomRow> BomRows(CadCommandContext c, MepBomTemplate template, MepScope scope, bool bySystem)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            // Unless the template itemizes, rows are grouped by key, and each sum keeps the first
            // row's other fields, its extra values among them.
            var rows = new List<MepBomRow>();
            // Circuit and board-area marks are no material; a cable counts by its route length and type.
            foreach (var (entity, part) in ScopeParts(c, scope, []).Where(p => !MepCommonParts.IsMark(p.Part)))
            {
                var ends = part.Ends(entity).ToList();
                // A cable counts as a run. It takes its length from its route, times the number of
                // parallel cables, which is at least one.
                var cable = MepCommonParts.IsCable(part) ? MepCableData.Read(document, entity) : null;
                bool run = part.Kind is MepPartKind.Duct or MepPartKind.Conduit || cable != null;
                bool pipe = project.Series(part.Series)?.Pipe == true;
                // Other runs take the straight distance between their first two ends, in metres,
                // so ends 2500 mm apart give 2.5. Anything that is not a run counts one piece.
                double length = cable != null ? MepCableData.Length(cable.World(entity)) * Math.Max(1, cable.Parallel)
                    : run && ends.Count >= 2 ? (ends[1].Point - ends[0].Point).Length3D / 1000 : 0;
                var extra = new Dictionary<string, string>
                {
                    ["Status"] = part.Status, ["Installation code"] = part.InstallationCode,
                    ["Tag"] = MepProperties.Tag(document, entity), ["Labels"] = CadXData.Get(document, entity.Id, MepProperties.UserApp) is { Count: >= 4 } user ? user[3].Value : "",
                    ["Storey"] = project.StoreyAt(ends.Count > 0 ? ends[0].Point.Z : 0).Name,
                };
                // A cable is a product. A run is a pipe when its series says so, and a duct
                // otherwise.
                string category = cable != null ? "Products" : run ? (pipe ? "Pipes" : "Ducts")
                    : part.Kind is MepPartKind.Terminal or MepPartKind.Device or MepPartKind.Component or MepPartKind.Electrical ? "Products"
                    : part.Kind is MepPartKind.Support or MepPartKind.Node or MepPartKind.Plate ? "Accessories" : "Fittings";
                string system = bySystem ? part.System : "";
                // A catalogue product is listed by its own name and user code, so different products stay apart.
                var item = MepProductTag.Read(document, entity) is var (id, userCode, _) && project.Product(id) is { } product
                    ? $"{product.Name} {userCode}" : cable != null ? "Cable " + cable.CableType : MepCalc.KindName(part);
                // Electrical parts have no size text.
                rows.Add(new MepBomRow(category, system, item, part.Series, part.Kind == MepPartKind.Electrical ? "" : project.SizeText(part), part.Insulation,
                    run ? length : 1, run ? "m" : "pcs", extra));
                // An insulated run adds an insulation row of the same length.
                if (run && part.Insulation.Length > 0)
                    rows.Add(new MepBomRow("Insulation", system, "Insulation " + part.Insulation, part.Series, project.SizeText(part), part.Insulation, length, "m", extra));
            }
            // Openings come from the selection or the drawing only.
            foreach (var (entity, opening) in MepOpeningObjects.Of(document, scope == MepScope.Selection ? c.PickObjects() : c.Space))
                rows.Add(new MepBomRow("Openings", "", "Opening " + opening.Id, "", opening.SizeText, "", 1, "pcs"));
            // Equal rows are summed unless the template lists every part.
            return template.Itemize ? rows : rows.GroupBy(r => r.Key).Select(g => g.First() with { Quantity = g.Sum(r => r.Quantity) }).ToList();
        }

        private static async Task BomCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var drawing = Path.GetFileNameWithoutExtension(document.Name ?? "");
            if (MepUi.Dialogs(c))
            {
                MepUi.Host.ShowSchedule(c, project, (t, scope, bySystem) => BomRows(c, t, scope, bySystem), c.Selection.Count > 0, drawing);
                return;
            }
            var name = await AskText(c, $"Template ({string.Join(", ", project.BomTemplates.Select(t => t.Name))})", project.BomTemplateName);
            if (name == null) return;
            var template = project.BomTemplate(name);
            // The bill of materials offers no Project scope.
            if (await AskScope(c, false) is not { } scope) return;
            var bySystem = await AskKeyword(c, "By system", "Yes No", "Yes");
            if (bySystem == null) return;
            var rows = BomRows(c, template, scope, bySystem.Equals("Yes", StringComparison.OrdinalIgnoreCase));
            var schedule = MepSchedules.Build(project, rows, template, bySystem.Equals("Yes", StringComparison.OrdinalIgnoreCase));
            var table = MepSchedules.Table(schedule, template, project.Name, drawing);
            foreach (var row in table) c.Message("  " + string.Join("  ", row));
            var path = await AskText(c, "File to write (.csv or .xlsx, Enter for none)");
            if (string.IsNullOrEmpty(path)) return;
            // The xlsx file takes the schedule's headings and rows, while the CSV file takes the
            // table as listed above.
            if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                WriteXlsx(path, schedule.Headings.ToArray(), schedule.Rows.Select(r => r.Cells.ToArray()));
            else File.WriteAllText(path, MepSchedules.Csv(table), new UTF8Encoding(true));
            c.Message($"Vector MEP: {schedule.Lines} line(s) written to {Path.GetFullPath(path)}.");
        }

        // The calculation as the report's rows: each segment from its parent node, and each terminal.
        private static (List<MepReportRow> Rows, List<MepReportTerminal> Points, List<string> Systems) ReportRows(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var results = MepCalc.Run(document, c.Space);
            var rows = new List<MepReportRow>();
            var points = new List<MepReportTerminal>();
            foreach (var result in results)
            {
                // This is the node number of a row's parent in the tree. It is empty when the part
                // has no parent or the parent has no number.
                string NodeOf(CadEntity e) => result.Tree.TryGetValue(e, out var up) && up.Parent != null && MepNodeNumbers.Of(document, up.Parent) is { } n ? n.ToString(CultureInfo.InvariantCulture) : "";
                foreach (var row in result.Rows)
                    rows.Add(new MepReportRow
                    {
                        Entity = row.Entity, Node = NodeOf(row.Entity), System = result.System, Part = MepCalc.KindName(row.Part),
                        Size = project.SizeText(row.Part), Flow = row.Flow, Velocity = row.Velocity, Friction = row.Friction,
                        PressureDrop = row.PressureDrop, Cumulative = row.Cumulative,
                        Resizable = !row.Part.Locked && row.Part.Kind is MepPartKind.Duct or MepPartKind.Bend or MepPartKind.Reduction,
                        Recommended = row.Recommended is { } size ? project.SizeText(row.Part.WithSection(size)) : "",
                    });
                foreach (var t in result.Terminals)
                    points.Add(new MepReportTerminal(result.System, MepCalc.KindName(t.Part), t.Flow, t.RoutePressure, t.Throttle, t.SoundPower, t.RoomLevel,
                        t == result.IndexTerminal ? "Index terminal" + (t.Note.Length > 0 ? "; " + t.Note : "") : t.Note, NodeOf(t.Entity)));
            }
            return (rows, points, results.Select(r => r.System).ToList());
        }

        // Gives the segments their new sizes; the message to show.
        private static string ApplySizes(CadCommandContext c, IEnumerable<(CadEntity Entity, string Label)> sizes)
        {
            c.BeginChange();
            int done = 0;
            var errors = new List<string>();
            // Each segment is set on its own, so one failure does not stop the others. Equal
            // errors are reported once.
            foreach (var (entity, size) in sizes)
                if (MepProperties.Set(c, [entity], "Size", size) is { } error) errors.Add(error);
                else done++;
            c.Touch();
            return $"{done} segment(s) resized." + (errors.Count > 0 ? " " + string.Join(" ", errors.Distinct()) : "");
        }

        private static async Task ReportCommand(CadCommandContext c)
        {
            // When the window reports it handled the report, the command ends; otherwise it goes
            // on at the command line.
            if (MepUi.Dialogs(c) && MepUi.Host.ShowReport(c, () => ReportRows(c), sizes => ApplySizes(c, sizes))) return;
            var (rows, points, systems) = ReportRows(c);
            if (systems.Count == 0) { c.Message("Vector MEP: no system to report (a system needs a terminal or a root)."); return; }
            foreach (var r in rows)
                c.Message($"  {r.System} {r.Node,4} {r.Part} {r.Size}: {Num(r.Flow)} m³/h, {r.Velocity:0.00} m/s, {r.PressureDrop:0.0} Pa, total {r.Cumulative:0.0} Pa{(r.Differs ? $", recommended {r.Recommended}" : "")}");
            foreach (var t in points)
                c.Message($"  {t.System} terminal {t.Terminal}: {Num(t.Flow)} m³/h, route {t.RoutePressure:0.0} Pa, throttle {t.Throttle:0.0} Pa {t.Note}");
            var differing = rows.Where(r => r.Differs).ToList();
            c.Message($"Vector MEP: {rows.Count} segment(s), {points.Count} terminal(s), {differing.Count} with another recommended size.");
            // The default is No, so Enter applies nothing.
            if (differing.Count > 0 && await AskKeyword(c, "Apply the recommended sizes", "Yes No", "No") is { } yes && yes.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                c.Message(ApplySizes(c, differing.Select(r => (r.Entity, r.Recommended))));
        }

        // ---------------------------------------------------------------- VM Common › Coordination

        private static async Task ClashCommand(CadCommandContext c)
        {
            var other = await AskKeyword(c, "Check against other objects too", "Yes No", "Yes");
            if (other == null) return;
            // Only visible objects are checked.
            var hits = MepClash.Find(c.Document, c.Space.Where(c.IsVisible), other.Equals("Yes", StringComparison.OrdinalIgnoreCase));
            foreach (var hit in hits) c.Message($"  {hit.Description} at {Point(hit.Point)}");
            c.Message($"Vector MEP: {hits.Count} clash(es).");
            c.Select(hits.SelectMany(h => new[] { h.A, h.B }).Distinct());
        }

        private static async Task IfcCommand(CadCommandContext c)
        {
            // A drawing without a name exports to vectormep.ifc.
            var name = Path.ChangeExtension(string.IsNullOrEmpty(c.Document.Name) ? "vectormep" : c.Document.Name, ".ifc");
            var path = await AskText(c, "IFC file", name);
            if (string.IsNullOrEmpty(path)) return;
            // The extension is added when missing, so "a" writes a.ifc.
            if (!path.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) path += ".ifc";
            // The file is written without a byte-order mark.
            File.WriteAllText(path, MepIfc.Export(c.Document, c.Space, Path.GetFileName(path)), new UTF8Encoding(false));
            c.Message($"Vector MEP: {MepNetwork.Of(c.Document, c.Space).AllParts.Count()} part(s) exported to {Path.GetFullPath(path)}.");
        }

        private static void UpdateCommand(CadCommandContext c)
        {
            var document = c.Document;
            var path = MepProjectFile.PathOf(document);
            var state = MepProjectFile.State(document);
            // Without a file, or when the file is missing, the hint is shown. A Current state
            // needs nothing.
            if (path == null || state is MepProjectFileState.None or MepProjectFileState.Missing)
            {
                c.Message(MepProjectFile.Hint(document) ?? "Vector MEP: the drawing is not connected to a project file (VMPROJECT connects it).");
                return;
            }
            if (state == MepProjectFileState.Current) { c.Message("Vector MEP: the drawing's project is up to date."); return; }
            var project = MepProjectFile.Load(path);
            // The drawing's own storey stays active.
            var active = MepProject.Of(document).ActiveStorey;
            // The active storey is kept only when the file's project has a storey of that name.
            if (project.Storeys.Any(s => s.Name.Equals(active, StringComparison.OrdinalIgnoreCase))) project.ActiveStorey = active;
            // The drawing is connected to the file again only after the project has passed the
            // check and been stored.
            if (!StoreProject(c, project)) return;
            MepProjectFile.Connect(document, path, project);
            c.Message($"Vector MEP: the project brought in from {Path.GetFileName(path)}.");
        }

        // ---------------------------------------------------------------- VM Annotate › Text

        private static async Task FreeTextCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            // Enter places a new text, and cancel ends the command.
            var pick = await c.GetEntity("Select a free text to edit or <place a new one>", e => MepFreeText.Read(document, e) != null, allowNone: true);
            if (pick.Status == CadInputStatus.Cancel) return;
            var existing = pick.Ok ? pick.Entity : null;
            var old = existing != null ? MepFreeText.Read(document, existing) : null;
            var oldPlaced = existing != null ? MepTextObjects.Read(document, existing) : null;
            MepFreeTextRequest? request;
            var suggested = new MepFreeTextRequest(old ?? new MepFreeText("", project.Texts.Height, 0, true, MepTextSymbol.Arrow, 1, MepTextBaseline.FirstRow),
                true, oldPlaced is { } p0 && (p0.Flags & MepTextObjects.Wipeout) != 0, oldPlaced is { } p1 && (p1.Flags & MepTextObjects.Underline) != 0,
                oldPlaced is { } p2 && (p2.Flags & MepTextObjects.Overline) != 0);
            if (MepUi.Dialogs(c)) request = MepUi.Host.EditFreeText(c, project, suggested, existing != null);
            else
            {
                var text = await AskText(c, @"Text (\n for a new row)", suggested.Text.Text);
                if (string.IsNullOrEmpty(text)) return;
                var height = await AskNumber(c, "Text height", suggested.Text.Height);
                if (height == null) return;
                request = suggested with { Text = suggested.Text with { Text = text, Height = height.Value } };
            }
            if (request == null) return;
            CadPoint anchor, at;
            // An edited text keeps its location and first anchor. The location serves as the
            // anchor when it has none.
            if (oldPlaced != null) (anchor, at) = (oldPlaced.Anchors.FirstOrDefault(oldPlaced.Location), oldPlaced.Location);
            else
            {
                if (await AskPoint(c, "Point the text refers to") is not { } a) return;
                if (await AskPoint(c, "Text location", a) is not { } b) return;
                (anchor, at) = (a, b);
            }
            int flags = (request.Wipeout ? MepTextObjects.Wipeout : 0) | (request.Underline ? MepTextObjects.Underline : 0) | (request.Overline ? MepTextObjects.Overline : 0);
            // The text takes the system (its layer) and the group of the part nearest the point it refers to.
            var near = MepNetwork.Of(document, c.Space).Parts.OrderBy(p => MepTextObjects.AnchorOf(p.Entity, p.Part).DistanceTo(anchor))
                .Select(p => ((CadEntity Entity, MepPart Part)?)p).FirstOrDefault();
            // The nearest part gives the layer only when the text asks for it. It always gives the
            // group, which is Component when the drawing has no part.
            var part = request.SystemFromPart ? near?.Part : null;
            var group = near is var (nearEntity, nearPart) ? MepTextValues.GroupOf(document, nearPart, nearEntity) : MepTextGroup.Component;
            // An edited text keeps its group and rotation.
            var placed = new MepTextObjects.Placed(oldPlaced?.Group ?? group, "Free text", flags, at, oldPlaced?.Rotation ?? 0, [anchor], [anchor], []);
            c.BeginChange();
            if (existing != null) MepTextObjects.Refill(document, existing, request.Text.Format(), placed, request.Text.Rows());
            else c.Add(existing = MepTextObjects.Create(document, request.Text.Format(), placed, request.Text.Rows(), MepTextObjects.LayerOf(document, part)), false);
            // The free text's own values are written once the object exists, on a new text as on
            // an edited one.
            CadXData.Set(document, existing.Id, MepFreeText.App, request.Text.ToXData());
            c.Touch();
            c.Message($"Vector MEP: free text \"{request.Text.Text}\" at {Point(at)}.");
        }

        private static async Task DimensionTextCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            // Free texts are excluded here, as VMFREETEXT edits them.
            var pick = await c.GetEntity("Select a Vector MEP text", e => MepTextObjects.Read(document, e) != null && MepFreeText.Read(document, e) == null);
            if (!pick.Ok || pick.Entity is not { } entity || MepTextObjects.Read(document, entity) is not { } placed) return;
            // A format no longer in the group falls back to the group's active one.
            var format = project.Texts.Find(placed.Group, placed.Format) ?? project.Texts.ActiveOf(placed.Group);
            if (format == null) { c.Message($"Vector MEP: no text format {placed.Format}."); return; }
            var network = MepNetwork.Of(document, c.Space);
            var current = new MepDimensionTextEdit(format.Name, placed.Flags, MepTextObjects.ManualOf(document, entity), placed.Rotation);
            List<string> Rows(MepDimensionTextEdit edit) =>
                MepTextObjects.RowsNow(document, network, project.Texts.Find(placed.Group, edit.Format) ?? format, placed, edit.Manual) ?? [];
            MepDimensionTextEdit? answer;
            if (MepUi.Dialogs(c)) answer = MepUi.Host.EditDimensionText(c, project, placed.Group, current, Rows);
            else
            {
                var manual = new Dictionary<string, string>(current.Manual);
                c.Message("  " + string.Join(" / ", Rows(current)));
                var name = await AskText(c, $"Format ({string.Join(", ", project.Texts.Of(placed.Group).Select(f => f.Name))})", format.Name);
                if (name == null) return;
                while (await AskText(c, $"Manual field ({string.Join(", ", MepTextValues.ManualFields)}; Enter to finish)") is { Length: > 0 } field)
                {
                    var known = MepTextValues.ManualFields.FirstOrDefault(f => f.StartsWith(field, StringComparison.OrdinalIgnoreCase));
                    if (known == null) { c.Message($"No manual field {field}."); continue; }
                    // A cancel at the value sets it to empty.
                    manual[known] = await AskText(c, known, manual.GetValueOrDefault(known, "")) ?? "";
                }
                answer = current with { Format = name, Manual = manual };
            }
            if (answer == null) return;
            // An unknown format name keeps the format found above.
            var chosen = project.Texts.Find(placed.Group, answer.Format) ?? format;
            var now = placed with { Format = chosen.Name, Flags = answer.Flags, Rotation = answer.Rotation };
            c.BeginChange();
            MepTextObjects.SetManual(document, entity, answer.Manual);
            MepTextObjects.Refill(document, entity, chosen, now, Rows(answer));
            c.Touch();
        }

        private static async Task TextFormatsCommand(CadCommandContext c)
        {
            var project = MepProject.Of(c.Document);
            // The group is asked before the window opens, in both ways of working.
            var groupText = await AskText(c, $"Text group ({string.Join(", ", Enum.GetNames<MepTextGroup>())})", MepTextGroup.Duct.ToString());
            if (groupText == null) return;
            if (!Enum.TryParse<MepTextGroup>(groupText, true, out var group)) { c.Message($"No text group {groupText}."); return; }
            if (MepUi.Dialogs(c))
            {
                if (MepUi.Host.EditTextFormats(c, project, group)) StoreProject(c, project);
                return;
            }
            // Variables are shown in braces, and a new row as a slash.
            foreach (var f in project.Texts.Of(group))
                c.Message($"  {(f == project.Texts.ActiveOf(group) ? "*" : " ")} {f.Name}: {string.Join(" ", f.Fields.Select(x => x.Kind == "Variable" ? "{" + x.Name + "}" : x.Kind == "NewLine" ? "/" : x.Name))}");
            var name = await AskText(c, "Format to make the usual one", project.Texts.ActiveOf(group)?.Name ?? "");
            if (string.IsNullOrEmpty(name)) return;
            if (project.Texts.Find(group, name) is not { } format) { c.Message($"No format {name} in {group}."); return; }
            project.Texts.Active[group] = format.Name;
            // Enter or cancel keeps the height.
            if (await AskNumber(c, "Text height", project.Texts.Height) is { } height) project.Texts.Height = height;
            StoreProject(c, project);
        }

        // Replaces text in the chosen fields of parts, free texts (and manual values) and openings.
        private static List<string> ReplaceTexts(CadCommandContext c, MepTextReplaceRequest request, bool apply)
        {
            var document = c.Document;
            var found = new List<string>();
            // With MatchCase off, comparison is ordinal and ignores case.
            var comparison = request.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string? Replace(string text)
            {
                // An empty find text matches nothing.
                if (request.Find.Length == 0) return null;
                // With Whole on, only a value equal to the find text is replaced, and all of it.
                // Otherwise every occurrence within a value is replaced.
                if (request.Whole)
                    return text.Equals(request.Find, comparison) ? request.Replace : null;
                return text.Contains(request.Find, comparison) ? text.Replace(request.Find, request.Replace, comparison) : null;
            }
            bool Wants(string field) => request.Fields.Contains(field, StringComparer.OrdinalIgnoreCase);
            // A filter name not found among the selection sets filters nothing.
            var filter = request.Filter.Length > 0 ? MepProject.Of(document).SelectionSets.FirstOrDefault(s => s.Name.Equals(request.Filter, StringComparison.OrdinalIgnoreCase)) : null;
            foreach (var (entity, part) in ScopeParts(c, request.Scope, request.Systems).Where(p => filter == null || MepSelectionFilters.Matches(document, filter, p.Entity, p.Part)))
            {
                // Group 0 is Parts and group 2 is Openings, so reordering ReplaceGroups changes
                // what these loops read.
                foreach (var field in ReplaceGroups[0].Fields.Where(Wants))
                {
                    // Tag and Notes reach the last arm. Tag has its own reader, Notes is the third
                    // value of the user xdata, and Labels the fourth.
                    var value = field switch
                    {
                        "Name" => part.Name, "Status" => part.Status, "Installation code" => part.InstallationCode, "Classification code" => part.Classification,
                        "Labels" => CadXData.Get(document, entity.Id, MepProperties.UserApp) is { Count: >= 4 } user ? user[3].Value : "",
                        _ => field == "Tag" ? MepProperties.Tag(document, entity) : CadXData.Get(document, entity.Id, MepProperties.UserApp) is { Count: >= 3 } u ? u[2].Value : "",
                    };
                    if (Replace(value) is not { } now) continue;
                    found.Add($"{MepCalc.KindName(part)} {field}: {value} → {now}");
                    // Without apply, the lines are only gathered; this is how the window previews.
                    if (apply) MepProperties.Set(c, [entity], field, now);
                }
            }
            var space = request.Scope == MepScope.Selection ? c.PickObjects() : (IReadOnlyList<CadEntity>)c.Space;
            // The network is the whole drawing's even for a selection, as the text rows are worked
            // out from it.
            var network = MepNetwork.Of(document, c.Space);
            foreach (var entity in space)
            {
                if (Wants("Free text") && MepFreeText.Read(document, entity) is { } free && Replace(free.Text) is { } text)
                {
                    found.Add($"Free text: {free.Text} → {text}");
                    if (apply && MepTextObjects.Read(document, entity) is { } placed)
                    {
                        var changed = free with { Text = text };
                        MepTextObjects.Refill(document, entity, changed.Format(), placed, changed.Rows());
                        CadXData.Set(document, entity.Id, MepFreeText.App, changed.ToXData());
                    }
                }
                if (Wants("Manual values") && MepTextObjects.Read(document, entity) is { } dimension && MepFreeText.Read(document, entity) == null)
                {
                    var manual = MepTextObjects.ManualOf(document, entity);
                    var changed = manual.ToDictionary(m => m.Key, m => Replace(m.Value) ?? m.Value);
                    // An unchanged manual text moves straight on to the next object.
                    if (changed.All(m => manual[m.Key] == m.Value)) continue;
                    found.Add($"Text values: {string.Join(", ", manual.Values)} → {string.Join(", ", changed.Values)}");
                    if (apply && MepProject.Of(document).Texts.Find(dimension.Group, dimension.Format) is { } format)
                    {
                        MepTextObjects.SetManual(document, entity, changed);
                        if (MepTextObjects.RowsNow(document, network, format, dimension, changed) is { } rows) MepTextObjects.Refill(document, entity, format, dimension, rows);
                    }
                }
                if (MepOpening.Read(document, entity) is { } opening)
                {
                    bool touched = false;
                    // The opening read here is changed in memory for each field. The object is
                    // rebuilt once, and only when applying.
                    foreach (var field in ReplaceGroups[2].Fields.Where(Wants))
                    {
                        var value = field switch { "Opening ID" => opening.Id, "Opening note" => opening.Note, "Owner" => opening.Owners, _ => opening.Feedback };
                        if (Replace(value) is not { } now) continue;
                        found.Add($"Opening {opening.Id} {field}: {value} → {now}");
                        switch (field)
                        {
                            case "Opening ID": opening.Id = now; break;
                            case "Opening note": opening.Note = now; break;
                            case "Owner": opening.Owners = now; break;
                            default: opening.Feedback = now; break;
                        }
                        touched = true;
                    }
                    if (apply && touched) MepOpeningObjects.Rebuild(document, entity, opening);
                }
            }
            return found;
        }

        private static async Task TextReplaceCommand(CadCommandContext c)
        {
            var project = MepProject.Of(c.Document);
            MepTextReplaceRequest? request;
            if (MepUi.Dialogs(c))
                request = MepUi.Host.ReplaceText(c, project, SystemsUsed(c), c.Selection.Count > 0, r => ReplaceTexts(c, r, false));
            else
            {
                var find = await AskText(c, "Find");
                if (string.IsNullOrEmpty(find)) return;
                var replace = await AskText(c, "Replace with");
                if (replace == null || await AskScope(c) is not { } scope) return;
                var whole = await AskKeyword(c, "Whole values only", "Yes No", "No");
                if (whole == null) return;
                // The command line always searches every field of every group.
                request = new MepTextReplaceRequest(find, replace, false, whole.Equals("Yes", StringComparison.OrdinalIgnoreCase),
                    ReplaceGroups.SelectMany(g => g.Fields).ToList(), scope, []);
            }
            if (request == null) return;
            c.BeginChange();
            var done = ReplaceTexts(c, request, true);
            foreach (var line in done) c.Message("  " + line);
            c.Touch();
            c.Message($"Vector MEP: {done.Count} value(s) replaced.");
            // Answers in prompt order: find, replace, scope, whole values. Match case is always
            // off on the command line.
            if (request.Scope == MepScope.Project)
                InOtherDrawings(c, "VMTEXTREPLACE", request.Find, request.Replace, "Drawing", request.Whole ? "Yes" : "No");
        }

        // ---------------------------------------------------------------- VM Annotate › Annotate

        // A table of the systems used (then of the products): a line in each system's colour on its
        // layer, and the template's columns Symbol, Code, Name and Note.
        private static async Task LegendCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var template = project.LegendTemplate;
            var network = MepNetwork.Of(document, c.Space);
            var lines = new List<(string? Layer, string[] Cells)>();
            // The rows are gathered as code, name and note, and laid out in the template's columns once it is settled.
            List<string> columns = ["Code", "Name", "Note"];
            // Cells reads the columns variable each time it is called, so reassigning that list
            // below changes the layout of every row built after that.
            string[] Cells(string code, string name, string note) =>
                columns.Select(col => col switch { "Code" => code, "Name" => name, _ => note }).ToArray();
            // Systems are grouped ignoring case and resolved through the project, and the first
            // part of each gives its layer.
            var systems = network.Parts.GroupBy(p => p.Part.System, StringComparer.OrdinalIgnoreCase)
                .Select(g => (System: MepSystems.Resolve(project, g.Key), Part: g.First().Part))
                .OrderBy(s => s.System.Code, StringComparer.OrdinalIgnoreCase).ToList();
            // The electrical systems the devices and cables use, each by its cable layer.
            var electrical = network.Electrical.Select(p => project.Electrical.System(p.Part.System)).OfType<MepElectricalSystem>().Distinct()
                .OrderBy(s => s.Code, StringComparer.OrdinalIgnoreCase).ToList();
            if (template.Systems)
            {
                foreach (var (system, part) in systems)
                    lines.Add((MepSystems.EnsureLayer(document, project, system, part), Cells(system.Code, system.Name ?? "", system.Classification ?? "")));
                foreach (var system in electrical)
                    lines.Add((MepElectricalParts.EnsureLayer(document, project, system.Code, "CABLE"), Cells(system.Code, system.Name, "")));
            }
            // Products are grouped by user code and name, and the note lists their systems.
            if (template.Products)
                // Each product by its user code and catalogue name (its kind when it has none).
                foreach (var product in network.Parts.Where(p => p.Part.Kind is MepPartKind.Terminal or MepPartKind.Device or MepPartKind.Component)
                             .GroupBy(p => (Code: ProductCode(p.Part), Name: MepProductTag.Read(document, p.Entity) is var (id, _, _) && project.Product(id) is { } known ? known.Name : MepCalc.KindName(p.Part)))
                             .OrderBy(g => g.Key.Code, StringComparer.OrdinalIgnoreCase))
                    lines.Add((null, Cells(product.Key.Code, product.Key.Name,
                        string.Join(", ", product.Select(p => p.Part.System).Distinct(StringComparer.OrdinalIgnoreCase)))));
            if (lines.Count == 0) { c.Message("Vector MEP: no system is used in the drawing."); return; }
            // The options change the project's legend template, kept for the next legend.
            CadPoint corner;
            while (true)
            {
                // Each option goes into the project's legend template at once, so it is kept even
                // when the corner pick is cancelled.
                var r = await c.GetPoint($"Upper left corner of the legend or [Title/Columns/Height] ({template.Title}; {string.Join(",", template.Columns)}; {Num(template.TextHeight)})", null, "Title Columns Height");
                if (r.IsKeyword("Title")) template.Title = await AskText(c, "Legend title", template.Title) ?? template.Title;
                else if (r.IsKeyword("Columns")) template.Columns = MepLegendTemplate.ParseColumns(await AskText(c, $"Columns ({string.Join(", ", MepLegendTemplate.AllColumns)})", string.Join(",", template.Columns)) ?? "") ?? template.Columns;
                else if (r.IsKeyword("Height")) template.TextHeight = await AskNumber(c, "Text height", template.TextHeight) ?? template.TextHeight;
                else if (!r.Ok) return;
                else { corner = r.Point; break; }
                // The template is stored after every option.
                project.Store(document);
            }
            // Symbol is not a text column. It is drawn as a line in the sample width, so it is
            // taken out of the cell columns.
            columns = template.Columns.Where(col => col != "Symbol").ToList();
            // The rows were built with their cells in Code, Name, Note order, so indices 0 to 2
            // read them back in that order and Cells lays them out in the columns just settled.
            // The starting column list must stay exactly Code, Name, Note for this to hold.
            lines = lines.Select(l => (l.Layer, Cells(l.Cells[0], l.Cells[1], l.Cells[2]))).ToList();
            // Rows are two text heights apart. The symbol sample is eight text heights wide when
            // the template has a Symbol column. A column is as wide as its longest text at 0.9 of
            // the height per character, plus two heights: 10 characters at height 2.5 give 22.5 +
            // 5 = 27.5.
            double h = template.TextHeight, row = h * 2, sample = template.Columns.Contains("Symbol") ? h * 8 : 0;
            // Texts go on the label layer of the first system, or on the layer of the first part
            // when no system row comes from the parts.
            var layer = systems.Count > 0 ? MepSystems.EnsureLayer(document, project, systems[0].System, MepLayerClass.Label) : MepTextObjects.LayerOf(document, network.AllParts.First().Part);
            // Each column is as wide as its longest text.
            var widths = columns.Select((_, i) => lines.Max(l => l.Cells[i].Length) * h * 0.9 + h * 2).ToList();
            var entities = new List<CadEntity>
            {
                new() { Kind = EntityKind.Text, Text = template.Title, Height = h * 1.4, Points = [corner], Layer = layer },
            };
            // The first row starts one and a half rows below the title.
            var y = corner.Y - row * 1.5;
            foreach (var (symbol, cells) in lines)
            {
                // Product rows have no layer, so they get no symbol line. The line sits at half
                // text height and is h shorter than the sample, leaving a gap before the text.
                if (symbol != null && sample > 0)
                    entities.Add(new CadEntity { Kind = EntityKind.Line, Points = [new(corner.X, y + h / 2, corner.Z), new(corner.X + sample - h, y + h / 2, corner.Z)], Layer = symbol });
                var x = corner.X + sample;
                // x moves on for empty cells too, so the columns stay aligned.
                for (int i = 0; i < cells.Length; x += widths[i], i++)
                    if (cells[i].Length > 0)
                        entities.Add(new CadEntity { Kind = EntityKind.Text, Text = cells[i], Height = h, Points = [new(x, y, corner.Z)], Layer = layer });
                y -= row;
            }
            c.BeginChange();
            c.AddRange(entities, false);
            c.Message($"Vector MEP: legend of {systems.Count + electrical.Count} system(s): {string.Join(", ", systems.Select(s => s.System.Code).Concat(electrical.Select(s => s.Code)))}.");
        }

        // An arrow in the middle of each run, pointing the way its medium flows: away from the root of
        // the calculated tree (towards it for systems that flow inward).
        private static async Task ArrowCommand(CadCommandContext c)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            var parts = (await SelectParts(c, "Select runs")).Where(p => p.Part.Kind is MepPartKind.Duct or MepPartKind.Conduit).ToList();
            if (parts.Count == 0) return;
            var results = MepCalc.Run(document, c.Space);
            var entities = new List<CadEntity>();
            foreach (var (entity, part) in parts)
            {
                var ends = part.Ends(entity).ToList();
                if (ends.Count < 2) continue;
                var (from, to) = (ends[0].Point, ends[1].Point);
                // The end nearer the parent is upstream in the tree.
                var parent = results.Select(r => r.Tree.TryGetValue(entity, out var up) ? up.Parent : null).OfType<CadEntity>().FirstOrDefault();
                // If the parent's ends lie nearer the second end, the run is turned so that from
                // is the end at the parent. A run outside every tree keeps its order.
                if (parent != null && MepPart.Read(document, parent) is { } up && up.Ends(parent).ToList() is { Count: > 0 } upEnds
                    && upEnds.Min(e => (e.Point - to).Length3D) < upEnds.Min(e => (e.Point - from).Length3D)) (from, to) = (to, from);
                var system = MepSystems.Resolve(project, part.System);
                // For systems that do not flow outward, the direction is turned round.
                if (!system.Type.Outward()) (from, to) = (to, from);
                var along = CadVector.Normalize(to - from);
                // This is the perpendicular in plan.
                var across = new CadPoint(-along.Y, along.X, 0);
                // The size is 0.6 of the largest section, but at least 50: a 400 duct gives 240.
                double size = Math.Max(part.Section.Largest * 0.6, 50);
                // The tip is half the size beyond the middle, so the arrow is centred on the run.
                var tip = (from + to) * 0.5 + along * (size / 2);
                var layer = MepSystems.EnsureLayer(document, project, system, MepLayerClass.Label);
                var back = tip - along * size;
                entities.Add(new CadEntity { Kind = EntityKind.Line, Points = [back, tip], Layer = layer });
                // Each barb ends 0.6 of the size back from the tip and 0.35 of it to the side.
                entities.Add(new CadEntity { Kind = EntityKind.Line, Points = [tip, back + across * (size * 0.35) + along * (size * 0.4)], Layer = layer });
                entities.Add(new CadEntity { Kind = EntityKind.Line, Points = [tip, back - across * (size * 0.35) + along * (size * 0.4)], Layer = layer });
            }
            c.BeginChange();
            c.AddRange(entities, false);
            // Each arrow is three lines.
            c.Message($"Vector MEP: {entities.Count / 3} flow arrow(s).");
        }

        // A text of the group's usual format placed for the parts (a leader from each anchor to the text).
        private static CadEntity? PlaceText(CadCommandContext c, MepTextGroup group, IReadOnlyList<(CadEntity, MepPart)> parts, IReadOnlyList<CadPoint> anchors, CadPoint at, MepPart? layerPart)
        {
            var document = c.Document;
            var project = MepProject.Of(document);
            if (project.Texts.ActiveOf(group) is not { } format) { c.Message($"Vector MEP: no text format for {group}."); return null; }
            // The anchors fill both anchor lists, and the flags start at 0.
            var placed = new MepTextObjects.Placed(group, format.Name, 0, at, 0, [.. anchors], [.. anchors], []);
            var rows = MepTextObjects.RowsFor(document, format, parts);
            return MepTextObjects.Create(document, format, placed, rows, MepTextObjects.LayerOf(document, layerPart));
        }

        private static async Task CableMarkCommand(CadCommandContext c)
        {
            var document = c.Document;
            int count = 0;
            // One change covers all the marks placed in the loop.
            c.BeginChange();
            while (await AskPoint(c, "Pick a cable to mark <Enter to finish>", null, true) is { } pick)
            {
                // The network is read again at each pick.
                var network = MepNetwork.Of(document, c.Space);
                if (MepCommonParts.CableAt(document, network, pick) is not var (part, _, _, point)
                    || MepTextObjects.ElectricalAt(document, network, point) is not var (entity, _, anchor))
                {
                    c.Message("No cable there.");
                    continue;
                }
                // A cancel at the text location ends the loop, and the marks already placed stay.
                if (await AskPoint(c, "Text location", anchor) is not { } at) break;
                if (PlaceText(c, MepTextGroup.Cable, [(entity, part)], [anchor], at, part) is { } text && c.Add(text, false)) count++;
            }
            c.Message($"Vector MEP: {count} cable mark(s).");
        }

        private static async Task MarkCommand(CadCommandContext c)
        {
            var document = c.Document;
            var parts = await SelectParts(c, "Select parts to mark");
            if (parts.Count == 0) return;
            // One part defaults to Together, several to Each.
            var one = await AskKeyword(c, "Texts", "Each Together", parts.Count == 1 ? "Together" : "Each");
            if (one == null) return;
            var texts = new List<CadEntity>();
            if (one.Equals("Together", StringComparison.OrdinalIgnoreCase))
            {
                var anchors = parts.Select(p => MepTextObjects.AnchorOf(document, p.Entity, p.Part)).ToList();
                if (await AskPoint(c, "Text location", anchors[0]) is not { } at) return;
                // A Together text takes the group and layer of the first part.
                if (PlaceText(c, MepTextValues.GroupOf(document, parts[0].Part, parts[0].Entity), parts.Select(p => (p.Entity, p.Part)).ToList(), anchors, at, parts[0].Part) is { } text) texts.Add(text);
            }
            else
            {
                // The default offset is three text heights.
                var offset = await AskNumber(c, "Offset of the texts from the parts", MepProject.Of(document).Texts.Height * 3);
                if (offset == null) return;
                foreach (var (entity, part) in parts)
                {
                    var anchor = MepTextObjects.AnchorOf(document, entity, part);
                    // The text goes out along the 45° diagonal. Each coordinate moves by offset ×
                    // 0.7071 plus half the largest size, so offset 7.5 and size 200 give about
                    // 105.3 on X and on Y.
                    var at = anchor + new CadPoint(1, 1, 0) * (offset.Value * 0.7071 + part.Section.Largest / 2);
                    if (PlaceText(c, MepTextValues.GroupOf(document, part, entity), [(entity, part)], [anchor], at, part) is { } text) texts.Add(text);
                }
            }
            c.BeginChange();
            c.AddRange(texts, false);
            c.Message($"Vector MEP: {texts.Count} mark(s).");
        }

        private static async Task NodeNumbersCommand(CadCommandContext c)
        {
            var document = c.Document;
            var option = await AskKeyword(c, "Node numbers", "Assign Renumber Marks", "Assign");
            if (option == null) return;
            c.BeginChange();
            // Renumber clears every node number first, so Assign starts from none. Marks assigns
            // nothing and only redraws.
            if (option.Equals("Renumber", StringComparison.OrdinalIgnoreCase))
                foreach (var entity in c.Space) if (MepNodeNumbers.Of(document, entity) != null) MepNodeNumbers.Set(document, entity, null);
            int assigned = option.Equals("Marks", StringComparison.OrdinalIgnoreCase) ? 0 : MepNodeNumbers.Assign(document, MepCalc.Run(document, c.Space));
            // The marks are drawn again for every numbered part.
            c.Remove(c.Space.Where(e => MepNodeNumbers.MarkAnchor(document, e) != null).ToList());
            var height = MepProject.Of(document).Texts.Height;
            var marks = new List<CadEntity>();
            foreach (var (entity, part) in MepNetwork.Of(document, c.Space).Parts)
                if (MepNodeNumbers.Of(document, entity) is { } number)
                    marks.AddRange(MepNodeNumbers.Mark(document, entity, part, number, height));
            c.AddRange(marks, false);
            // Each mark is two entities.
            c.Message($"Vector MEP: {assigned} node number(s) assigned, {marks.Count / 2} marked.");
        }

        // ---------------------------------------------------------------- VM Annotate › Display

        private static async Task HideCommand(CadCommandContext c)
        {
            var parts = await SelectParts(c, "Select parts to hide");
            if (parts.Count == 0) return;
            c.BeginChange();
            // The flag is xdata, so through HideFlagged the part stays hidden across save and
            // open.
            foreach (var (entity, _) in parts) CadXData.Set(c.Document, entity.Id, HideApp, [(1000, "VMH1")]);
            c.Editor.HideObjects(parts.Select(p => p.Entity.Id));
            c.Touch();
            c.Message($"Vector MEP: {parts.Count} part(s) hidden (VMUNHIDE shows them again).");
        }

        private static void UnhideCommand(CadCommandContext c)
        {
            // Every flagged part in the space is shown again, not only those of one VMHIDE.
            var hidden = c.Space.Where(e => CadXData.Get(c.Document, e.Id, HideApp) != null).ToList();
            c.BeginChange();
            // Clearing the flag lets HideFlagged drop the part from its record.
            foreach (var entity in hidden) CadXData.Set(c.Document, entity.Id, HideApp, null);
            c.Editor.ShowObjects(hidden.Select(e => e.Id));
            c.Touch();
            c.Message($"Vector MEP: {hidden.Count} part(s) shown again.");
        }
    }
}
