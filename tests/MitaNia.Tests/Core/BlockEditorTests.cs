/*
 * Runs block-editor commands and the block, group, attribute and extended-data commands used
 * beside them, as typed lines through the Run and Messages helpers imported from EditorTests. Each
 * test then checks the document's definitions and groups, the editor's block-editor or dynamic
 * session state, or the text it reported.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>The block editor and the commands beside it, typed into the editor.</summary>
public class BlockEditorTests
{
    /// <summary>
    /// Draws one line and makes it block DOOR with base 0,0. ALL followed by Enter selects every
    /// object. Tests spread this array in front of their own lines.
    /// </summary>
    static readonly string[] Door = ["LINE", "0,0", "10,0", "", "-BLOCK", "DOOR", "0,0", "ALL", ""];

    [Fact]
    public void BeditDrawAndBcloseChangesTheDefinition()
    {
        // A second line drawn inside BEDIT and kept by BCLOSE gives DOOR two parts, and the editor
        // leaves block-editor mode.
        var editor = Run([.. Door, "BEDIT", "DOOR", "LINE", "0,0", "0,5", "", "BCLOSE"]);
        Assert.False(editor.InBlockEditor);
        Assert.Equal(2, CadBlocks.Find(editor.Document, "DOOR")!.Definition.Parts.Count);
    }

    [Fact]
    public void BvstateCreatesTheFirstVisibilityState()
    {
        // The two Enters take the offered name, which yields one state named New that is also
        // current.
        var editor = Run([.. Door, "BEDIT", "DOOR", "BVSTATE", "", ""]);
        Assert.Equal("New", Assert.Single(editor.DynamicSession!.States).Name);
        Assert.Equal("New", editor.DynamicSession.CurrentState);
    }

    [Fact]
    public void BvstateTakesATypedNameThatBcloseKeeps()
    {
        // The typed name VS1 must survive BCLOSE and reopening DOOR.
        var editor = Run([.. Door, "BEDIT", "DOOR", "BVSTATE", "VS1", "", "BCLOSE", "BEDIT", "DOOR"]);
        Assert.Equal("VS1", Assert.Single(editor.DynamicSession!.States).Name);
    }

    [Fact]
    public void AttsyncNameSynchronizesTheNamedBlock()
    {
        // The attribute TAG1 is defined at 1,1 and put into B1 with the line-free selection ALL.
        // B1 is then inserted once with the value VAL1.
        var editor = Run("-ATTDEF", "", "TAG1", "Enter tag", "DEF", "1,1", "", "", "-BLOCK", "B1", "0,0", "ALL", "",
            "-INSERT", "B1", "5,5", "1", "1", "0", "VAL1");
        // The command and its option arrive as one submitted line. The report counts the single
        // reference.
        Assert.Contains("ATTSYNC block B1: 1 reference(s) synchronized.", Messages(editor, "ATTSYNC Name", "B1"));
    }

    [Fact]
    public void ViewStyleAndPointCloudVariablesAreKnown()
    {
        string cloud = Path.Combine(Path.GetTempPath(), "blk-cloud.xyz");
        // The cloud file holds one point.
        File.WriteAllText(cloud, "1 2 3\n");
        var editor = Run("VIEWSECTIONSTYLE", "Metric50", "VIEWDETAILSTYLE", "Metric50");
        // The Enter takes the default at the second prompt, and 5,5 places the cloud, which
        // becomes the only entity with its centre there.
        var messages = Messages(editor, "POINTCLOUDATTACH", cloud, "", "5,5");
        Assert.DoesNotContain(messages, m => m.Contains("Unknown variable"));
        Assert.Equal("Metric50", editor.Variables.Get("CVIEWDETAILSTYLE"));
        Assert.Equal(new CadPoint(5, 5), Assert.Single(editor.Document.Entities).Center);
    }

    [Fact]
    public void XdataAddKeepsEveryString()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "XDATA", "ALL", "", "Add", "app", "first", "second", "");
        // Both typed strings are stored. The listing shows the second one under group 1000.
        Assert.Contains("    1000:  second", Messages(editor, "XDLIST", "ALL", ""));
    }

    [Fact]
    public void GroupAddCountsOnlyNewMembers()
    {
        // The created group G1 already holds the last line.
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "0,5", "10,5", "", "GROUP", "CR", "g1", "L", "");
        // Adding ALL to G1 reports one object, because the line already in the group is not
        // counted again.
        Assert.Contains("1 object(s) added to group \"G1\".", Messages(editor, "Group", "G1", "ALL", ""));
    }

    [Fact]
    public void RenameGroupOntoATakenNameIsRefused()
    {
        // Both groups are created around the same line. The final Enter ends GROUP.
        var editor = Run("LINE", "0,0", "10,0", "", "GROUP", "CR", "A", "L", "", "CR", "B", "L", "", "");
        Assert.Contains("Group \"B\" already exists.", Messages(editor, "RENAME", "Group", "A", "B"));
        Assert.Equal(["A", "B"], editor.Document.Groups.Select(g => g.Name));
    }

    [Fact]
    public void BparameterKeepsOneParameterOfAType()
    {
        var editor = Run([.. Door, "BEDIT", "DOOR", "BPARAMETER", "Linear", "0,0", "4,0"]);
        // Cancel ends the first BPARAMETER after its two points. A second Linear request is then
        // refused, leaving one parameter.
        editor.Cancel();
        Assert.Contains("A Linear parameter already exists; only one of that type is supported.", Messages(editor, "BPARAMETER", "Linear"));
        Assert.Single(editor.DynamicSession!.Parameters);
    }
}
