using MitaNia.Core;
using Xunit;

namespace MitaNia.Tests.Core;

public class EditorTests
{
    internal static CadEditor Run(params string[] lines)
    {
        var editor = new CadEditor(CadCore.EmptyDocument());
        editor.Variables.Set("FILEDIA", "0");
        foreach (string line in lines) editor.Submit(line);
        return editor;
    }

    [Fact]
    public void LineTypedIntoANewDrawingIsStored()
    {
        var editor = Run("LINE", "0,0", "10,0", "");
        var line = Assert.Single(editor.Document.Entities);
        Assert.Equal(EntityKind.Line, line.Kind);
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 0)], line.Points);
        Assert.Equal("0", line.Layer);
    }
}
