using MitaNia.Core;
using MitaNia.IO;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.IO;

/// <summary>Drawings saved as DXF and read back through MitaNia.IO.</summary>
public class RoundTripTests
{
    [Fact]
    public void MultileaderSavedAsDxfKeepsBothPoints()
    {
        // A unique file name per run, so concurrent runs don't overwrite each other.
        string path = Path.Combine(Path.GetTempPath(), "mitania-roundtrip-" + Guid.NewGuid().ToString("N") + ".dxf");
        var editor = Run("MLEADER", "0,0", "10,10", "Hello", "");
        CadFileService.SaveWithReport(editor.Document, path);

        var leader = Assert.Single(CadFileService.Load(path).Document.Entities);
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 10)], leader.Points);
        Assert.Equal("Hello", leader.Text);
    }

    [Fact]
    public void EditedMultilineStyleOffsetsAreSaved()
    {
        string path = Path.Combine(Path.GetTempPath(), "mitania-roundtrip-" + Guid.NewGuid().ToString("N") + ".dxf");
        var editor = Run();
        // Offsets of 1 and -1 replace those of the STANDARD style, so the reloaded style proves
        // they were written.
        editor.Document.MLineStyles.Add(new CadMLineStyle { Name = "STANDARD", Description = "", Offsets = [1, -1], Colors = [null!, null!], LineTypes = ["BYLAYER", "BYLAYER"] });
        CadFileService.SaveWithReport(editor.Document, path);

        var style = Assert.Single(CadFileService.Load(path).Document.MLineStyles, s => s.Name == "STANDARD");
        Assert.Equal([1.0, -1.0], style.Offsets);
    }
}
