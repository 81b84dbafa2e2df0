using Xunit;

namespace MitaNia.Tests.Start;

/// <summary>The console start, fed the README example on its standard input.</summary>
[Collection("Modules")]
public class ProgramTests
{
    static string Main(string input)
    {
        var stdin = Console.In;
        var output = Console.Out;
        var written = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(input));
            Console.SetOut(written);
            Assert.Equal(0, MitaNia.Program.Main());
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(output);
        }
        return written.ToString();
    }

    [Fact]
    public void ReadmeExampleListsTheLineAndLoadsTheModule()
    {
        string text = Main("LINE\n0,0\n10,0\n\nLIST\nALL\n\n");
        Assert.Contains("Module Vector MEP loaded.", text);
        Assert.Contains("LINE      Layer: \"0\"", text);
        Assert.Matches(@"to point, X=\s+10\.0000", text);
    }

    [Fact]
    public void LispLinesAreEvaluatedAndAFailedOpenIsReported()
    {
        string[] lines = Main("(+ 1 2)\nOPEN\nmissing-drawing.dxf\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("3", lines);
        Assert.Contains(lines, l => l.StartsWith("OPEN failed:"));
    }

    [Fact]
    public void PartialOpenLoadsOnlyTheChosenLayers()
    {
        string file = Path.Combine(Path.GetTempPath(), $"mitania-partial-{Guid.NewGuid():N}.dxf");
        string text = Main($"LINE\n0,0\n10,0\n\n-LAYER\nM\nA\n\nCIRCLE\n5,5\n2\nSAVEAS\n{file}\nPARTIALOPEN\n{file}\nA\n");
        File.Delete(file);
        Assert.Contains($"Opened {file}: 1 objects.", text);
    }

    [Fact]
    public void TilemodeAndModelSwitchTheLayoutWhenTheCommandEnds()
    {
        string[] lines = Main("TILEMODE\n0\n(getvar \"CTAB\")\nMODEL\n(getvar \"CTAB\")\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal(["\"Layout1\"", "\"Model\""], lines.Where(l => l.StartsWith('"')));
    }

    [Fact]
    public void LispReachesSessionVariablesTypedInputAndFilesBesideTheDrawing()
    {
        string dir = Directory.CreateTempSubdirectory("mitania-lisp-").FullName;
        File.WriteAllText(Path.Combine(dir, "t.lsp"), "(setq loaded 42)");
        string[] lines = Main($"SAVEAS\n{dir}/a.dxf\n(list (setvar \"OSMODE\" 5) (getvar \"OSMODE\"))\n(getpoint)\n3,4\n(load \"t.lsp\")\n").Split('\n', StringSplitOptions.TrimEntries);
        Directory.Delete(dir, true);
        Assert.Contains("(5 5)", lines);
        Assert.Contains("(3 4 0)", lines);
        Assert.Contains("42", lines);
    }

    [Fact]
    public void TheConsoleDialogRunsTileActionsAndStartDialogReturnsTheStatus()
    {
        string dir = Directory.CreateTempSubdirectory("mitania-dcl-").FullName;
        string dcl = Path.Combine(dir, "hello.dcl");
        File.WriteAllText(dcl, "hello : dialog { label = \"Hello\"; : edit_box { key = \"name\"; label = \"Name:\"; } ok_cancel; }");
        string[] lines = Main($"(progn (new_dialog \"hello\" (load_dialog \"{dcl}\")) (action_tile \"name\" \"(setq said $value)\") (list (start_dialog) said))\nname=Bob\naccept\n").Split('\n', StringSplitOptions.TrimEntries);
        Directory.Delete(dir, true);
        Assert.Contains("(1 \"Bob\")", lines);
    }

    [Fact]
    public void ACommandThatLispDefinesRunsWhenTyped()
    {
        string[] lines = Main("(defun c:MYCMD () (princ \"mycmd ran\") (princ))\nMYCMD\n").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Contains("mycmd ran", lines);
    }

    [Fact]
    public void AStoppedScriptIsReportedAndRscriptRunsItAgain()
    {
        string dir = Directory.CreateTempSubdirectory("mitania-scr-").FullName;
        string script = Path.Combine(dir, "stop.scr");
        File.WriteAllText(script, "LINE 0,0 abc\n");
        string[] lines = Main($"SCRIPT\n{script}\nRSCRIPT\nLINE\n0,0\n10,0\n\nLIST\nALL\n\n").Split('\n', StringSplitOptions.TrimEntries);
        Directory.Delete(dir, true);
        Assert.Equal(2, lines.Count(l => l.StartsWith("SCRIPT failed: SCRIPT stopped")));
        Assert.Contains("1 found", lines);
    }
}
