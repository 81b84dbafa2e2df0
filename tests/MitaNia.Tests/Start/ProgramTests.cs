/*
 * Runs the console Program.Main with scripted standard input and asserts on its captured standard
 * output. Main swaps Console.In, Console.Out and XDG_DATA_HOME to the per-test home folder and
 * restores them in finally; because these are process-wide, the class joins the Modules
 * collection. Each "\n" in an input string is one typed line, and the tests split the output on
 * "\n" with TrimEntries so that lines compare exactly. Several tests call Main more than once, so
 * state that one run leaves in the home folder (a recovery checkpoint, a stored OSMODE) is read by
 * the next.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace MitaNia.Tests.Start;

/// <summary>The console start, fed the README example on its standard input.</summary>
[Collection("Modules")]
public class ProgramTests : IDisposable
{
    /// <summary>Each test's settings folder (the stores' LocalApplicationData), so no run touches the real home.</summary>
    readonly string home = Directory.CreateTempSubdirectory("mitania-home-").FullName;

    /// <summary>
    /// The recursive delete also removes every drawing, script and settings file that tests wrote
    /// under the home folder.
    /// </summary>
    public void Dispose() => Directory.Delete(home, true);

    string Main(string input)
    {
        var stdin = Console.In;
        var output = Console.Out;
        string? data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var written = new StringWriter();
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Console.SetIn(new StringReader(input));
            Console.SetOut(written);
            // An exit code other than 0 fails the test inside the try block; the restoring steps
            // still run.
            Assert.Equal(0, MitaNia.Program.Main());
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
        // The captured text is read only after the real console is restored.
        return written.ToString();
    }

    [Fact]
    public void ReadmeExampleListsTheLineAndLoadsTheModule()
    {
        // The blank line ends LINE, and LIST with ALL and a blank line lists the one line just
        // drawn.
        string text = Main("LINE\n0,0\n10,0\n\nLIST\nALL\n\n");
        Assert.Contains("Module Vector MEP loaded.", text);
        Assert.Contains("LINE      Layer: \"0\"", text);
        Assert.Matches(@"to point, X=\s+10\.0000", text);
    }

    [Fact]
    public void LispLinesAreEvaluatedAndAFailedOpenOrApploadIsReported()
    {
        string broken = Path.Combine(home, "broken.lsp");
        // "(/ 1" is missing its closing parenthesis, so APPLOAD of this file fails.
        File.WriteAllText(broken, "(/ 1");
        // "3" comes from evaluating (+ 1 2); OPEN asks for a file that does not exist.
        string[] lines = Main($"(+ 1 2)\nOPEN\nmissing-drawing.dxf\nAPPLOAD\n{broken}\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("3", lines);
        Assert.Contains(lines, l => l.StartsWith("OPEN failed:"));
        Assert.Contains(lines, l => l.StartsWith("APPLOAD failed:"));
    }

    [Fact]
    public void PartialOpenLoadsOnlyTheChosenLayers()
    {
        string file = Path.Combine(Path.GetTempPath(), $"mitania-partial-{Guid.NewGuid():N}.dxf");
        // The line lands on layer 0 and the circle on layer A, made current by -LAYER M; a partial
        // open of layer A alone therefore gives 1 object.
        string text = Main($"LINE\n0,0\n10,0\n\n-LAYER\nM\nA\n\nCIRCLE\n5,5\n2\nSAVEAS\n{file}\nPARTIALOPEN\n{file}\nA\n");
        File.Delete(file);
        Assert.Contains($"Opened {file}: 1 objects.", text);
    }

    [Fact]
    public void TilemodeAndModelSwitchTheLayoutWhenTheCommandEnds()
    {
        // TILEMODE 0 switches CTAB to Layout1, and MODEL switches it back to Model.
        string[] lines = Main("TILEMODE\n0\n(getvar \"CTAB\")\nMODEL\n(getvar \"CTAB\")\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal(["\"Layout1\"", "\"Model\""], lines.Where(l => l.StartsWith('"')));
    }

    [Fact]
    public void LispReachesSessionVariablesTypedInputAndFilesBesideTheDrawing()
    {
        File.WriteAllText(Path.Combine(home, "t.lsp"), "(setq loaded 42)");
        string[] lines = Main($"SAVEAS\n{home}/a.dxf\n(list (setvar \"OSMODE\" 5) (getvar \"OSMODE\"))\n(getpoint)\n3,4\n(load \"t.lsp\")\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("(5 5)", lines);
        Assert.Contains("(3 4 0)", lines);
        Assert.Contains("42", lines);
    }

    [Fact]
    public void LispRunsAsATrustedApplicationScript()
    {
        // The entmakex circle of radius 1.5 is the last object, so LIST L shows it; QSELECT on
        // CIRCLE picks the two circles and leaves the line out, giving 2.
        string[] lines = Main("LINE\n0,0\n10,0\n\nCIRCLE\n5,5\n2\n(entmakex '((0 . \"CIRCLE\") (10 20.0 20.0 0.0) (40 . 1.5)))\nLIST\nL\n\nQSELECT\nCIRCLE\n*\n*\n(sslength (ssget \"I\"))\n")
            .Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("radius 1.5000", lines);
        Assert.Equal("2", lines[^2]);
    }

    [Fact]
    public void TheConsoleDialogRunsTileActionsAndStartDialogReturnsTheStatus()
    {
        string dcl = Path.Combine(home, "hello.dcl");
        File.WriteAllText(dcl, "hello : dialog { label = \"Hello\"; : edit_box { key = \"name\"; label = \"Name:\"; } ok_cancel; }");
        // The console dialog takes "name=Bob" as the edit box's value, which fires the tile
        // action, and "accept" closes it with status 1.
        string[] lines = Main($"(progn (new_dialog \"hello\" (load_dialog \"{dcl}\")) (action_tile \"name\" \"(setq said $value)\") (list (start_dialog) said))\nname=Bob\naccept\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("(1 \"Bob\")", lines);
    }

    [Fact]
    public void ACommandThatLispDefinesRunsWhenTyped()
    {
        // Defining c:MYCMD makes MYCMD a command that can be typed at the prompt.
        string[] lines = Main("(defun c:MYCMD () (princ \"mycmd ran\") (princ))\nMYCMD\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("mycmd ran", lines);
    }

    [Fact]
    public void AStoppedScriptIsReportedAndRscriptRunsItAgain()
    {
        string script = Path.Combine(home, "stop.scr");
        // "abc" is not a valid point, so the script stops on its first line; RSCRIPT runs it again
        // and stops the same way, giving two failure lines.
        File.WriteAllText(script, "LINE 0,0 abc\n");
        string[] lines = Main($"SCRIPT\n{script}\nRSCRIPT\nLINE\n0,0\n10,0\n\nLIST\nALL\n\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal(2, lines.Count(l => l.StartsWith("SCRIPT failed: SCRIPT stopped")));
        // After both failures, typed commands still work: the new line is the one object LIST
        // finds.
        Assert.Contains("1 found", lines);
    }

    [Fact]
    public void DxfinAddsTheFilesObjectsAsOneUndoStep()
    {
        string file = Path.Combine(home, "import.dxf");
        // The saved file holds one line; after NEW and a circle, DXFIN brings the count to 2, and
        // one UNDO takes the whole import back to 1.
        string[] lines = Main($"LINE\n0,0\n10,0\n\nSAVEAS\n{file}\nNEW\nCIRCLE\n5,5\n2\nDXFIN\n{file}\n(sslength (ssget \"X\"))\nUNDO\n(sslength (ssget \"X\"))\n")
            .Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal(["2", "1"], lines.Where(l => l is "1" or "2"));
    }

    [Fact]
    public void RecentListsTheFilesOpenedAndSavedNewestFirst()
    {
        string first = Path.Combine(home, "first.dxf"), second = Path.Combine(home, "second.vfc");
        // The order is: first saved, then second saved, then first opened again, so first is
        // newest; [^3..^1] takes the two entries before the final one.
        string[] lines = Main($"LINE\n0,0\n10,0\n\nSAVEAS\n{first}\nSAVEAS\n{second}\nOPEN\n{first}\nRECENT\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal([first, second], lines[^3..^1]);
    }

    [Fact]
    public void UnsavedChangesLeaveACheckpointThatTheNextRunOffers()
    {
        // The first run ends with an unsaved line and leaves a checkpoint; an empty second run
        // only reports its path; a third run opens it and finds 1 object.
        Main("LINE\n0,0\n10,0\n\n");
        string candidate = Regex.Match(Main(""), @"Recovery checkpoint found: (.+\.vfc)").Groups[1].Value;
        Assert.Contains(": 1 objects.", Main($"OPEN\n{candidate}\n"));
    }

    [Fact]
    public void OsmodeIsStoredAtQuitAndReadBackByTheNextRun()
    {
        // OSMODE 5 is set, then stored by QUIT; the next run's prompt shows 5 as the current
        // value.
        Main("OSMODE\n5\nQUIT\n");
        Assert.Contains("Enter new value for OSMODE <5>:", Main("OSMODE\n\n"));
    }

    [Fact]
    public void SaveOfAnOpenedDwgWritesACopyAndLeavesTheOriginal()
    {
        string source = Path.Combine(home, "plan.dwg");
        Main($"LINE\n0,0\n10,0\n\nSAVEAS\n{source}\n");
        byte[] original = File.ReadAllBytes(source);
        // Opening the DWG and saving writes plan-editat.dwg beside it; SAVEAS onto the source is
        // refused, so its bytes must match those first written.
        string text = Main($"OPEN\n{source}\nCIRCLE\n5,5\n2\nSAVE\nSAVEAS\n{source}\n");
        Assert.Contains($"Saved {Path.Combine(home, "plan-editat.dwg")}.", text);
        Assert.Contains("SAVEAS refused:", text);
        Assert.Equal(original, File.ReadAllBytes(source));
    }

    [Fact]
    public void SheetSetOpenOpensTheDrawingOnTheSheetsLayout()
    {
        string drawing = Path.Combine(home, "sheet.vfc"), set = Path.ChangeExtension(drawing, ".dst");
        // LAYOUTWIZARD with default answers gives the drawing a Layout2; that layout is added as
        // sheet 01 of a new set, and opening sheet 01 reopens the drawing with CTAB on Layout2.
        string[] lines = Main($"LAYOUTWIZARD\n\n\n\n\nSAVEAS\n{drawing}\nNEW\nNEWSHEETSET\nS\n{set}\n\n.\n-SHEETSET\nAdd\n{drawing}\nLayout2\n\n\n\nOpen\n01\n(getvar \"CTAB\")\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains($"Opened {drawing}: 0 objects.", lines);
        Assert.Contains("\"Layout2\"", lines);
    }

    [Fact]
    public void AnOpenedCheckpointIsAdoptedSoSaveAsksForANameAndItIsNotOfferedAgain()
    {
        Main("LINE\n0,0\n10,0\n\n");
        string candidate = Regex.Match(Main(""), @"Recovery checkpoint found: (.+\.vfc)").Groups[1].Value;
        string file = Path.Combine(home, "r.dxf");
        // The checkpoint, once opened, has no name, so SAVE takes the next line as the file name;
        // QUIT then ends the run.
        Assert.Contains($"Saved {file}.", Main($"OPEN\n{candidate}\nSAVE\n{file}\nQUIT\n"));
        // A later run offers no checkpoint, since the adopted one was saved.
        Assert.DoesNotContain("Recovery checkpoint found", Main(""));
    }

    [Fact]
    public void ALineHoldingTheEscCharacterCancelsTheCommand()
    {
        // A line holding only U+001B cancels RECTANG, and the LINE that follows still draws
        // normally.
        string text = Main("RECTANG\n\u001b\nLINE\n0,0\n10,0\n\nLIST\nALL\n\n");
        Assert.Contains("*Cancel*", text);
        Assert.Contains("LINE      Layer: \"0\"", text);
    }

    [Fact]
    public void PasteSpecEntitiesPastesTheCopiedObjectsAtThePointOnTheNextLine()
    {
        // Copying with base point 0,0 and pasting at 30,30 shifts by (30,30): the line starts at
        // (30,30) and the circle's centre moves from (5,5) to (35,35).
        string text = Main("LINE\n0,0\n10,0\n\nCIRCLE\n5,5\n2\nCOPYBASE\n0,0\nALL\n\nPASTESPEC\nE\n30,30\nLIST\n");
        Assert.Matches(@"from point, X=\s+30\.0000\s+Y=\s+30\.0000", text);
        Assert.Matches(@"center point, X=\s+35\.0000\s+Y=\s+35\.0000", text);
    }
}
