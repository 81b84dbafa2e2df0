using Xunit;

namespace MitaNia.Tests.Start;

/// <summary>The console start, fed the README example on its standard input.</summary>
[Collection("Modules")]
public class ProgramTests
{
    [Fact]
    public void ReadmeExampleListsTheLineAndLoadsTheModule()
    {
        var input = Console.In;
        var output = Console.Out;
        var written = new StringWriter();
        try
        {
            Console.SetIn(new StringReader("LINE\n0,0\n10,0\n\nLIST\nALL\n\n"));
            Console.SetOut(written);
            Assert.Equal(0, MitaNia.Program.Main());
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
        }
        string text = written.ToString();
        Assert.Contains("Module Vector MEP loaded.", text);
        Assert.Contains("LINE      Layer: \"0\"", text);
        Assert.Matches(@"to point, X=\s+10\.0000", text);
    }
}
