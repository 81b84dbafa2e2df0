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
    public void SheetSetOpenOpensTheDrawingOnTheSheetsLayout()
    {
        string drawing = Path.Combine(Path.GetTempPath(), $"mitania-sheet-{Guid.NewGuid():N}.vfc"), set = Path.ChangeExtension(drawing, ".dst");
        string[] lines = Main($"LAYOUTWIZARD\n\n\n\n\nSAVEAS\n{drawing}\nNEW\nNEWSHEETSET\nS\n{set}\n\n.\n-SHEETSET\nAdd\n{drawing}\nLayout2\n\n\n\nOpen\n01\n(getvar \"CTAB\")\n").Split('\n', StringSplitOptions.TrimEntries);
        File.Delete(drawing); File.Delete(set);
        Assert.Contains($"Opened {drawing}: 0 objects.", lines);
        Assert.Contains("\"Layout2\"", lines);
    }
}
