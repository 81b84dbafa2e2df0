/*
 * Drives the module's common and annotation commands through Run from MepTests, usually after the
 * shared Route prefix. Each test checks either the messages caught by Submit, the texts and
 * descriptions of entities, or files written to fresh temporary paths. Several tests use more than
 * one editor, or save and reload a DXF, to check that state set through one document or project
 * file reaches another. The Modules collection keeps these tests from running in parallel with the
 * other tests in that xUnit collection.
 */
using MitaNia.Core;
using MitaNia.IO;
using Xunit;
using static MitaNia.Tests.Mep.MepTests;

namespace MitaNia.Tests.Mep;

/// <summary>The VM Common and VM Annotate commands, typed into the editor with the module loaded.</summary>
[Collection("Modules")]
public class MepCommonTests
{
    // A project and a supply-air duct route (the system typed, as VMDUCT keeps the last one) of two ducts and a bend, open at both ends.
    static readonly string[] Route = ["VMPROJECT", "", "VMDUCT", "System", "SA", "0,0", "5000,0", "5000,3000", ""];

    /// <summary>
    /// Subscribes only while these lines run and unsubscribes afterwards. Messages from earlier
    /// commands are left out, and the list keeps the order in which messages were raised.
    /// </summary>
    static List<string> Submit(CadEditor editor, params string[] lines)
    {
        List<string> messages = [];
        editor.Message += messages.Add;
        foreach (string line in lines) editor.Submit(line);
        editor.Message -= messages.Add;
        return messages;
    }

    /// <summary>
    /// A random name on each call keeps tests from sharing files; the files are not deleted
    /// afterwards.
    /// </summary>
    static string Temp(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

    /// <summary>
    /// Gives one entry per entity, in document order: the native description, else the text, else
    /// an empty string.
    /// </summary>
    static List<string> Descriptions(CadEditor editor) =>
        editor.Document.Entities.Select(e => e.Native?.Description ?? e.Text ?? "").ToList();

    [Fact]
    public void IfcExportWritesEveryPart()
    {
        string ifc = Temp(".ifc");
        Run([.. Route, "VMIFC", ifc]);
        string text = File.ReadAllText(ifc);
        Assert.StartsWith("ISO-10303-21;", text);
        // Splitting on the marker and subtracting one counts how often it appears. The route's two
        // ducts should give exactly two segments, and its bend a fitting.
        Assert.Equal(2, text.Split("IFCDUCTSEGMENT(").Length - 1);
        Assert.Contains("IFCDUCTFITTING(", text);
    }

    [Fact]
    public void ReportListsTheSegmentsAndTheTerminal()
    {
        // VMINSTALL with an empty answer puts the default terminal at the route's open end,
        // 5000,3000.
        var editor = Run([.. Route, "VMINSTALL", "", "5000,3000", ""]);
        var messages = Submit(editor, "VMREPORT", "");
        Assert.Contains(messages, m => m.StartsWith("  SA terminal Air Terminal: 100 m³/h"));
        Assert.Contains("Vector MEP: 4 segment(s), 1 terminal(s), 2 with another recommended size.", messages);
    }

    [Fact]
    public void ReportSizesARunThatAlsoFeedsABranchWithoutFlow()
    {
        // A fork from 2500,0 to 2500,2000 gets no terminal. Two more segments are counted, but the
        // same two are resized, so a branch without flow leaves the run's sizing unchanged.
        var editor = Run([.. Route, "VMINSTALL", "", "5000,3000", "", "VMFORK", "2500,0", "2500,0", "2500,1000", "", "2500,2000", ""]);
        var messages = Submit(editor, "VMREPORT", "");
        Assert.Contains("Vector MEP: 6 segment(s), 1 terminal(s), 2 with another recommended size.", messages);
    }

    [Fact]
    public void LegendDrawsTheSystemsUsedOnly()
    {
        var editor = Run([.. Route, "VMDUCT", "System", "EA", "0,5000", "3000,5000", "", "VMLEGEND", "0,-2000"]);
        var texts = editor.Document.Entities.Where(e => e.Kind == EntityKind.Text).Select(e => e.Text).ToList();
        // EA is listed before SA although SA was drawn first. Each system gives its code and its
        // name as texts, plus one line on its duct layer.
        Assert.Equal(["LEGEND", "EA", "Extract air", "SA", "Supply air"], texts);
        Assert.Equal(["VM-EA-DUCT", "VM-SA-DUCT"], editor.Document.Entities.Where(e => e.Kind == EntityKind.Line).Select(e => e.Layer));
    }

    [Fact]
    public void LegendColumnsAndTitleAreTypedAndKept()
    {
        // The second VMLEGEND sets no options, yet it repeats the title SYSTEMS and the
        // Symbol,Name columns, which leave out the code text.
        var editor = Run([.. Route, "VMLEGEND", "Columns", "Symbol,Name", "Title", "SYSTEMS", "0,-2000", "VMLEGEND", "0,-5000"]);
        var texts = editor.Document.Entities.Where(e => e.Kind == EntityKind.Text).Select(e => e.Text).ToList();
        Assert.Equal(["SYSTEMS", "Supply air", "SYSTEMS", "Supply air"], texts);
    }

    [Fact]
    public void ProjectChangesReachTheLinkedProjectFile()
    {
        string file = Temp(".vmproj");
        // Only the first VMPROJECT saves the file. The later rename reaches the linked file
        // without another save.
        Run("VMPROJECT", "Save", file, "", "VMPROJECT", "Name", "Hospital", "");
        Assert.Contains("\"Name\": \"Hospital\"", File.ReadAllText(file));
    }

    [Fact]
    public void UpdateBringsInTheChangesOfTheProjectFile()
    {
        string file = Temp(".vmproj");
        // Two editors share one project file: the second renames the project in the file, and the
        // first picks up the change only when VMUPDATE runs.
        var drawing = Run("VMPROJECT", "Save", file, "");
        Run("VMPROJECT", "Open", file, "Name", "Hospital", "");
        Assert.Contains("Vector MEP: the project brought in from " + Path.GetFileName(file) + ".", Submit(drawing, "VMUPDATE"));
        Assert.Contains(Submit(drawing, "VMPROJECT", ""), m => m.StartsWith("Vector MEP project \"Hospital\""));
    }

    [Fact]
    public void FreeTextIsPlacedAndItsTextReplaced()
    {
        var editor = Run([.. Route, "VMFREETEXT", "", "Fire damper here", "", "2500,0", "2500,1000"]);
        Assert.Contains("Vector MEP text: Fire damper here", Descriptions(editor));
        // The text is changed in place, from "Fire damper here" to "Fire valve here".
        Submit(editor, "VMTEXTREPLACE", "damper", "valve", "Drawing", "No");
        Assert.Contains("Vector MEP text: Fire valve here", Descriptions(editor));
    }

    [Fact]
    public void MarkPlacesTheSizeTextOfAPart()
    {
        var editor = Run([.. Route, "VMMARK", "2500,0", "", "Together", "2500,-1000"]);
        // The mark for the duct at 2500,0 reads Ø200.
        Assert.Contains("Vector MEP text: Ø200", Descriptions(editor));
    }

    [Fact]
    public void HiddenPartsStayHiddenAfterSaveAndOpenUntilUnhiddenOrReshaped()
    {
        string dxf = Temp(".dxf");
        var editor = Run([.. Route, "VMHIDE", "2500,0", ""]);
        // The hidden flag is checked after a round trip through a DXF file, with VMUPDATE run
        // after loading.
        CadFileService.SaveWithReport(editor.Document, dxf);
        editor.ReplaceDocument(CadFileService.Load(dxf).Document);
        editor.Submit("VMUPDATE");
        Assert.Single(editor.Document.Entities, e => editor.IsObjectHidden(e.Id));
        editor.Submit("VMUNHIDE");
        Assert.DoesNotContain(editor.Document.Entities, e => editor.IsObjectHidden(e.Id));
        // A reshaped part loses its flag and shows again.
        Submit(editor, "VMHIDE", "2500,0", "");
        Assert.Single(editor.Document.Entities, e => editor.IsObjectHidden(e.Id));
        // Changing the insulation reshapes the part, and after VMUPDATE its hidden flag is gone.
        Submit(editor, "VMCHPROP", "Drawing", "Insulation", "None", "", "VMUPDATE");
        Assert.DoesNotContain(editor.Document.Entities, e => editor.IsObjectHidden(e.Id));
    }

    [Fact]
    public void OpeningAroundADuctIsListedAndWritten()
    {
        string csv = Temp(".csv");
        var editor = Run([.. Route, "VMOPENING", "Part", "2500,0", "2500,0", "250"]);
        Submit(editor, "VMOPENINGS", csv);
        // The opening is listed as Ø300 around a duct that VMMARK gives as Ø200, with the typed
        // 250 in the fourth field.
        Assert.Contains("BWO-0001;Round;Ø300;250;2700", File.ReadAllText(csv));
    }

    [Fact]
    public void SelectChangeAndReplaceWorkOnTheParts()
    {
        var editor = Run([.. Route, "VMDUCT", "System", "EA", "0,5000", "3000,5000", ""]);
        // Of the four parts in the drawing, the three that carry SA are the two ducts and the
        // bend.
        Assert.Contains("Vector MEP: 3 part(s) selected by SA.", Submit(editor, "VMSELECT", "SA"));
        Assert.Contains("Vector MEP: Status set to E on 3 part(s).", Submit(editor, "VMCHPROP", "Selection", "Status", "E", ""));
        // All four parts, SA and EA, start as R-GALV. Once they are all R-FLEX, a second replace
        // finds no R-GALV parts and reports 0 of 0.
        Assert.Contains("Vector MEP: 4 of 4 part(s) replaced.", Submit(editor, "VMREPLACE", "Series", "Drawing", "R-GALV", "R-FLEX", ""));
        Assert.Contains("Vector MEP: 0 of 0 part(s) replaced.", Submit(editor, "VMREPLACE", "Series", "Drawing", "R-GALV", "R-FLEX", ""));
    }

    [Fact]
    public void ProductsStayApartInLegendAndBillAndAreReplaced()
    {
        var editor = Run([.. Route, "VMINSTALL", "DISC-SUPPLY", "5000,3000", "VMINSTALL", "DIFFUSER-CEILING", "0,0", "VMLEGEND", "0,-3000"]);
        var texts = editor.Document.Entities.Where(e => e.Kind == EntityKind.Text).Select(e => e.Text).ToList();
        // Each product gets its own symbol, S1 and S2, followed by its name and system. The first
        // three texts are skipped.
        Assert.Equal(["S1", "Disc valve, supply", "SA", "S2", "Ceiling diffuser 600×600", "SA"], texts[3..]);
        Assert.Contains("  Products  SA  Disc valve, supply S1  R-GALV  Ø200    1  pcs", Submit(editor, "VMBOM", "", "", "", ""));
        Submit(editor, "VMREPLACE", "Product", "Drawing", "S1", "S2", "");
        // After S1 is replaced by S2, both terminals count together as 2 pcs.
        Assert.Contains("  Products  SA  Ceiling diffuser 600×600 S2  R-GALV  Ø200    2  pcs", Submit(editor, "VMBOM", "", "", "", ""));
    }

    [Fact]
    public void CablesCountByLengthInTheBillAndTheirSystemInTheLegend()
    {
        var editor = Run("VMPROJECT", "", "VMBOARD", "0,0", "", "", "VMCABLE", "0,0", "3000,0", "3000,2000", "", "");
        var bill = Submit(editor, "VMBOM", "", "", "", "");
        // The cable is billed by length in metres rather than by pieces, and no circuit line
        // appears in the bill.
        Assert.Contains("  Products  P  Cable CYY-F-3x2.5        5.40  m", bill);
        Assert.DoesNotContain(bill, m => m.Contains("Circuit"));
        Assert.Contains("Vector MEP: legend of 1 system(s): P.", Submit(editor, "VMLEGEND", "0,-3000"));
    }

    [Fact]
    public void ProjectScopeChangesTheProjectsOtherDrawings()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string a = Path.Combine(folder, "a.dxf"), project = Path.Combine(folder, "p.vmproj");
        CadFileService.SaveWithReport(Run(Route).Document, a);
        // Opened from its file (named by its path, as the start opens it), the drawing joins the project file's list.
        var first = Run();
        var opened = CadFileService.Load(a).Document;
        // The name is set to the file's path so the project file can record where the drawing
        // lives.
        opened.Name = a;
        first.ReplaceDocument(opened);
        Submit(first, "VMPROJECT", "Save", project, "");
        // The drawing is saved again after VMPROJECT Save, so its link to the project is written
        // into a.dxf.
        CadFileService.SaveWithReport(first.Document, a);

        var second = Run("VMPROJECT", "Open", project, "", "VMDUCT", "0,0", "1000,0", "");
        var messages = Submit(second, "VMCHPROP", "Project", "Name", "Foo", "");
        // The message carries a.dxf's name, which shows that the Project scope changed the other
        // drawing's three parts.
        Assert.Contains("a.dxf: Vector MEP: Name set to Foo on 3 part(s).", messages);
        var reopened = Run();
        reopened.ReplaceDocument(CadFileService.Load(a).Document);
        // Reloading a.dxf finds Foo in three values, so the change was written to the file.
        Assert.Contains("Vector MEP: 3 value(s) replaced.", Submit(reopened, "VMTEXTREPLACE", "Foo", "Bar", "Drawing", "Yes"));
    }
}
