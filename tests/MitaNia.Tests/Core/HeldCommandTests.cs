/*
 * Tests block and attribute commands, many on the shared Tagged drawing. Some typed lines hold a
 * command together with its option or block name. WithFiles builds Tagged on an editor that has a
 * MitaNia.FileHost attached, so extract and import commands can use real files. TempFile gives
 * each test its own .txt path in the temp folder.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Block and attribute commands whose typed names hold another command line, typed into the editor.</summary>
public class HeldCommandTests
{
    /// <summary>A block B1 with one attribute TAG1, inserted twice with the values VAL1 and VAL2.</summary>
    static readonly string[] Tagged = ["LINE", "0,0", "10,0", "", "-ATTDEF", "", "TAG1", "Enter tag", "DEF", "1,1", "", "",
        "-BLOCK", "B1", "0,0", "ALL", "", "-INSERT", "B1", "5,5", "1", "1", "0", "VAL1", "-INSERT", "B1", "20,5", "1", "1", "0", "VAL2"];

    static CadEditor WithFiles()
    {
        var editor = Run();
        // The host is attached before the Tagged lines run.
        editor.FileHost = new MitaNia.FileHost();
        Messages(editor, Tagged);
        return editor;
    }

    static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

    [Fact]
    public void BcountAndBsearchCountTheReferences()
    {
        var editor = Run(Tagged);
        // BCOUNT with Enter counts every block, BSEARCH matches B1 with the pattern B*, and
        // BLOCKICON with Enter covers the one block definition.
        var messages = Messages(editor, "BCOUNT", "", "BSEARCH", "B*", "BLOCKICON", "");
        Assert.Contains("B1...............................2", messages);
        Assert.Contains(messages, m => m.Contains("B1") && m.Contains("2 reference(s)"));
        Assert.Contains("1 block preview(s) are generated from their geometry when shown.", messages);
    }

    [Fact]
    public void UndefineHidesACommandAndRedefineRestoresIt()
    {
        // Once undefined, LINE does not start the command, so its answers draw nothing. After
        // REDEFINE the same lines draw one line, and Enter ends it.
        var editor = Run("UNDEFINE", "LINE", "LINE", "0,0", "1,1");
        Assert.Empty(editor.Document.Entities);
        Messages(editor, "REDEFINE", "LINE", "LINE", "0,0", "1,1", "");
        Assert.Single(editor.Document.Entities);
    }

    [Fact]
    public void BattmanListsTheAttributeDefinitions()
    {
        // The N option is followed by the block name.
        var messages = Messages(Run(Tagged), "BATTMAN", "N", "B1");
        Assert.Contains("Block: B1   Found in drawing: 2", messages);
        Assert.Contains(messages, m => m.Contains("Tag TAG1") && m.Contains("Default DEF"));
    }

    [Fact]
    public void AttextWritesARecordPerReference()
    {
        string path = TempFile();
        // Enter takes the default format. One record is written per reference, in insertion order.
        var messages = Messages(WithFiles(), "ATTEXT", "", path);
        Assert.Contains("2 records in extract file.", messages);
        Assert.Equal(["'B1','5','5','0','VAL1'", "'B1','20','5','0','VAL2'"], File.ReadAllLines(path));
    }

    [Fact]
    public void AttextDxfWritesTheReferencesAsDxfEntities()
    {
        string path = TempFile();
        Messages(WithFiles(), "ATTEXT", "Dxf", path);
        string[] lines = File.ReadAllLines(path);
        // The file opens with the ENTITIES section and the first INSERT. The slice from 16 to 6
        // lines before the end holds the last attribute, VAL2, and its SEQEND. The last line is
        // EOF.
        Assert.Equal(["0", "SECTION", "2", "ENTITIES", "0", "INSERT"], lines[..6]);
        Assert.Equal(["0", "ATTRIB", "8", "0", "1", "VAL2", "2", "TAG1", "0", "SEQEND"], lines[^16..^6]);
        Assert.Equal("EOF", lines[^1]);
    }

    [Fact]
    public void AttoutWritesTheValuesAndAttinReadsThemBack()
    {
        string path = TempFile();
        var editor = WithFiles();
        Messages(editor, "ATTOUT", path, "ALL", "");
        // Only VAL1 changes in the exported file, so ATTIN updates one reference.
        File.WriteAllText(path, File.ReadAllText(path).Replace("VAL1", "NEW1"));
        var messages = Messages(editor, "ATTIN", path);
        Assert.Contains("1 block(s) updated.", messages);
        Assert.Contains(editor.Document.Entities, e => CadBlocks.IsReference(e) && CadBlocks.Values(e)["TAG1"] == "NEW1");
    }

    [Fact]
    public void AttdispSetsTheAttributeMode()
    {
        var editor = Run("ATTDISP", "OFF");
        // OFF sets ATTMODE to 0.
        Assert.Equal(0, editor.Variables.GetInt("ATTMODE"));
    }

    [Fact]
    public void AttsyncAndAttredefReachTheBlock()
    {
        var editor = Run(Tagged);
        Assert.Contains("ATTSYNC block B1: 2 reference(s) synchronized.", Messages(editor, "ATTSYNC", "N", "B1"));
        // ATTREDEF and its block name are one line. L selects the new circle, and 0,0 is the base.
        // After this, B1's definition holds only the circle.
        Messages(editor, "CIRCLE", "0,0", "3", "ATTREDEF B1", "L", "", "0,0");
        Assert.Equal(EntityKind.Circle, Assert.Single(CadBlocks.Find(editor.Document, "B1")!.Definition.Parts).Kind);
    }

    [Fact]
    public void BlockreplacePointsTheReferencesAtTheOtherBlock()
    {
        var editor = Run([.. Tagged, "CIRCLE", "0,0", "3", "-BLOCK", "B2", "0,0", "L", ""]);
        // Y confirms removing B1 once every reference points at B2.
        Assert.Contains("2 blocks replaced.", Messages(editor, "BLOCKREPLACE", "B1", "B2", "Y"));
        Assert.Null(CadBlocks.Find(editor.Document, "B1"));
        Assert.All(editor.Document.Entities.Where(CadBlocks.IsReference), e => Assert.Equal("B2", e.Native.Definition.Name));
    }

    [Fact]
    public void BsaveasSavesTheEditedBlockUnderANewName()
    {
        // BSAVEAS stores the edited contents, including the new circle, as B3. BCLOSE then leaves
        // B1 without the circle.
        var editor = Run([.. Tagged, "BEDIT", "B1", "CIRCLE", "0,0", "2", "BSAVEAS", "B3", "BCLOSE"]);
        Assert.False(editor.InBlockEditor);
        Assert.Contains(CadBlocks.Find(editor.Document, "B3")!.Definition.Parts, p => p.Kind == EntityKind.Circle);
        Assert.DoesNotContain(CadBlocks.Find(editor.Document, "B1")!.Definition.Parts, p => p.Kind == EntityKind.Circle);
    }
}
