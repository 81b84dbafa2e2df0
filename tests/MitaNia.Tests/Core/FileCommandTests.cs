/*
 * Runs file, export, action-recording and interface commands as typed lines, checking written
 * files, variables or reported text. Tests that read or write real files give the editor a
 * MitaNia.FileHost. Output goes to temporary paths made unique with a GUID. Action names and
 * misspellings also get random suffixes, so entries left by other runs don't collide.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>File, export and interface jobs typed into the editor.</summary>
public class FileCommandTests
{
    [Fact]
    public void RecordedActionPlaysTheLineAgain()
    {
        // The random suffix gives each run a fresh action name.
        string name = "T" + Guid.NewGuid().ToString("N")[..8];
        // The recorded LINE is saved under name and played back, so two lines end at 5,5.
        var editor = Run("ACTRECORD", "LINE", "0,0", "5,5", "", "ACTSTOP", name, "ACTPLAY", name);
        Assert.Equal(2, editor.Document.Entities.Count(e => e.Kind == EntityKind.Line && e.Points[1] == new CadPoint(5, 5)));
    }

    [Fact]
    public void PsoutWritesThePostScriptOfTheDrawing()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".eps");
        // Built by hand so FileHost is set at construction. FILEDIA is then set to 0 as Run does.
        var editor = new CadEditor(CadCore.EmptyDocument()) { FileHost = new MitaNia.FileHost() };
        editor.Variables.Set("FILEDIA", "0");
        // The two Enters after the path take the defaults of the following prompts.
        Messages(editor, "LINE", "0,0", "10,0", "", "PSOUT", path, "", "");
        string eps = File.ReadAllText(path);
        // The file must begin with the PostScript header and contain a lineto for the line.
        Assert.StartsWith("%!PS", eps);
        Assert.Contains("lineto", eps);
    }

    [Fact]
    public void JulianConvertsADate()
    {
        // The Date option converts the typed date. The test only checks that the result contains
        // the expected Julian day number.
        var messages = Messages(Run(), "JULIAN", "Date", "2000-01-01 12:00");
        Assert.Contains(messages, m => m.Contains("2451545"));
    }

    [Fact]
    public void ConvertCtbWritesANamedTableThatReadsBack()
    {
        // Folder is static. Pointing it at a fresh temp folder keeps these tables apart, and
        // CONVERTCTB resolves the typed names inside it.
        CadPlotStyleTable.Folder = Path.Combine(Path.GetTempPath(), "mitania-plot-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(CadPlotStyleTable.Folder);
        CadPlotStyleTable.CreateColorDependent().Save(Path.Combine(CadPlotStyleTable.Folder, "mono.ctb"));
        Run("CONVERTCTB", "mono.ctb", "mono.stb");
        var named = CadPlotStyleTable.Load(Path.Combine(CadPlotStyleTable.Folder, "mono.stb"));
        Assert.False(named.ColorDependent);
        // The converted table is named, not colour-dependent. It starts with Normal and Style 1
        // and holds 256 styles.
        Assert.Equal(["Normal", "Style 1"], named.Styles.Take(2).Select(style => style.Name));
        Assert.Equal(256, named.Styles.Count);
    }

    [Fact]
    public void AutocorrectedMisspellingRunsItsCommand()
    {
        // Four GUID characters in upper case make a misspelling unique to this run.
        string wrong = "LNE" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();
        // Add maps the misspelling to LINE, and typing it draws a line. Delete then removes the
        // entry.
        var editor = Run("AUTOCORRECT", "Add", wrong, "LINE", wrong, "0,0", "3,0", "", "AUTOCORRECT", "Delete", wrong);
        Assert.Equal(EntityKind.Line, Assert.Single(editor.Document.Entities).Kind);
    }

    [Fact]
    public void TableIsBuiltAndExportedAsCsv()
    {
        string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        var editor = new CadEditor(CadCore.EmptyDocument()) { FileHost = new MitaNia.FileHost() };
        editor.Variables.Set("FILEDIA", "0");
        // TABLE gets its size, insertion point, the title Parts and the three cell texts A, B and
        // C. TABLEEXPORT picks the table at 0,0 and writes the CSV.
        Messages(editor, "TABLE", "3", "2", "0,0", "Parts", "A", "B", "C", "TABLEEXPORT", "0,0", csv);
        // The title row is padded with empty cells to the table's three columns.
        Assert.Equal(["Parts,,", "A,B,C"], File.ReadAllLines(csv).Take(2));
    }
    [Fact]
    public void ActionMessageIsShownAtPlaybackAndNotReplayedAsInput()
    {
        string name = "T" + Guid.NewGuid().ToString("N")[..8];
        // The message is recorded between the circle and ACTSTOP.
        var editor = Run("ACTRECORD", "CIRCLE", "0,0", "3", "ACTUSERMESSAGE", "check the circle", "ACTSTOP", name);
        var messages = Messages(editor, "ACTPLAY", name);
        Assert.Contains("check the circle", messages);
        // Playback shows the message text and does not submit it as a command; the circle is drawn
        // a second time.
        Assert.DoesNotContain(messages, m => m.StartsWith("Unknown command"));
        Assert.Equal(2, editor.Document.Entities.Count(e => e.Kind == EntityKind.Circle));
    }

    [Fact]
    public void UnitsSetsTheLinearAngularAndInsertionUnitsTyped()
    {
        // The answers are, in order, linear format, its precision, angular format, its precision
        // and insertion units.
        var editor = Run("-UNITS", "Fractional", "2", "Radians", "2", "Millimeters");
        Assert.Equal([5, 3, 4], new[] { "LUNITS", "AUNITS", "INSUNITS" }.Select(name => editor.Variables.GetInt(name)));
        // The second set of answers must move all three variables to 1.
        Messages(editor, "-UNITS", "Scientific", "2", "Deg", "2", "Inches");
        Assert.Equal([1, 1, 1], new[] { "LUNITS", "AUNITS", "INSUNITS" }.Select(name => editor.Variables.GetInt(name)));
    }

    [Fact]
    public void UnitsNanometersAndParsecsTakeTheirInsertionCodes()
    {
        var editor = Run("-UNITS", "Decimal", "4", "Radians", "2", "Nanometers");
        Assert.Equal(12, editor.Variables.GetInt("INSUNITS"));
        // Each insertion unit name maps to its own stored code; the test expects 12 and 20.
        Messages(editor, "-UNITS", "Decimal", "4", "Radians", "2", "Parsecs");
        Assert.Equal(20, editor.Variables.GetInt("INSUNITS"));
    }

    [Fact]
    public void SecondOopsRestoresNothing()
    {
        // The first OOPS brings back the erased line, and the second restores nothing more.
        var editor = Run("LINE", "0,0", "10,0", "", "ERASE", "L", "", "OOPS", "OOPS");
        Assert.Single(editor.Document.Entities);
    }

    [Fact]
    public void RefCloseOffersSaveOrDiscardReferenceChanges()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "-BLOCK", "B1", "0,0", "5,0", "", "INSERT", "B1", "20,0", "", "", "",
            "-REFEDIT", "25,0", "", "", "", "MOVE", "25,0", "", "0,0", "0,5");
        // D discards the edit, so the definition keeps its original line.
        var messages = Messages(editor, "REFCLOSE", "D");
        Assert.Contains(messages, m => m.Contains("[Save/Discard reference changes]"));
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 0)], Assert.Single(CadBlocks.Find(editor.Document, "B1")!.Definition.Parts).Points);
    }

    [Fact]
    public void PointCloudAttachEndsQuietlyOnEnterAtTheFilePrompt()
    {
        var editor = Run();
        // Enter at the file prompt ends the command without listing the file types.
        var messages = Messages(editor, "POINTCLOUDATTACH", "");
        Assert.DoesNotContain(messages, m => m.Contains("Las|"));
        Assert.Equal("", editor.ActiveCommand);
    }

    [Fact]
    public void ExportWritesTheWmf()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wmf");
        // The answers after -EXPORT pick WMF and the path, then ALL and Enter select every object.
        Run("LINE", "0,0", "10,0", "", "-EXPORT", "PDF", "WMF", path, "ALL", "");
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void MarkupOpenAndLoadAddOneMarkupLayer()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
        // Opening and then loading the same file must not add a second MARKUP layer.
        var editor = Run("MARKUP", "Open", path, "MARKUP", "Load", path);
        Assert.Single(editor.Document.Layers, l => l.Name == "MARKUP");
    }

    [Fact]
    public void ActRecPathStoresTheFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mitania-actions");
        // The typed folder is stored unchanged in the ACTRECPATH variable.
        Assert.Equal(folder, Run("ACTRECPATH", folder).Variables.Get("ACTRECPATH"));
    }

    [Fact]
    public void PropulateRewritesTheDocumentationFileBesideTheAssembly()
    {
        // The test checks only the reported confirmation line.
        Assert.Contains("Custom Properties Populated.", Messages(Run(), "PROPULATE"));
    }
}
