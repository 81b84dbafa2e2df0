/*
 * Each test types a whole command sequence through the shared Run and Messages helpers and then
 * checks the document, its variables or the printed messages. Run hands back an editor. Messages
 * types more lines into that same editor and returns what was printed, so later steps build on the
 * state the earlier ones left. The one test that needs a file on disk creates a temporary file and
 * deletes it in a finally block, so the file goes even when an assertion fails.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Command bodies that nothing registered, typed under the command names they were joined to.</summary>
public class JoinedBodyTests
{
    /// <summary>
    /// Two horizontal lines, from 0,0 to 10,0 and from 0,5 to 10,5, with each empty entry ending
    /// one LINE command. Tests spread this array into their own input so that a pick at 0,0 or 0,5
    /// hits exactly one line.
    /// </summary>
    static readonly string[] TwoLines = ["LINE", "0,0", "10,0", "", "LINE", "0,5", "10,5", ""];

    [Fact]
    public void AddSelectedDrawsAnotherObjectOfThePickedKind()
    {
        // ADDSELECTED picks the radius-3 circle at 20,3, a point on its edge 3 above its centre
        // 20,0. It then draws a new circle centred at 0,0 with radius 5, so the sorted radii are 3
        // and 5.
        var editor = Run("CIRCLE", "20,0", "3", "ADDSELECTED", "20,3", "0,0", "5");
        Assert.Equal([3d, 5d], editor.Document.Entities.Where(e => e.Kind == EntityKind.Circle).Select(e => e.Radius).Order());
    }

    [Fact]
    public void GroupEditAddsAndUngroupDissolves()
    {
        // G1 starts with the two lines picked at 0,0 and 0,5. GROUPEDIT then adds the circle
        // through 32,0, which lies on its edge (centre 30,0, radius 2), giving three members.
        var editor = Run([.. TwoLines, "CIRCLE", "30,0", "2", "-GROUP", "CReate", "G1", "0,0", "0,5", "", "",
            "GROUPEDIT", "N", "G1", "Add", "32,0", ""]);
        Assert.Equal(3, Assert.Single(editor.Document.Groups).Members.Count);
        // A pick at 5,0 lands on one grouped line, and that is enough for UNGROUP to dissolve the
        // whole group.
        Messages(editor, "UNGROUP", "5,0", "");
        Assert.Empty(editor.Document.Groups);
    }

    [Fact]
    public void LayerMatchMergeAndTranslateMoveObjects()
    {
        // CHPROP puts the first line on A and the second on B. LAYMCH then picks the circle at
        // 20,1, the top of its radius-1 edge, and matches it to the line picked at 0,5, which is
        // on B.
        var editor = Run([.. TwoLines, "-LAYER", "New", "A,B", "", "CHPROP", "0,0", "", "LAyer", "A", "", "CHPROP", "0,5", "", "LAyer", "B", "",
            "CIRCLE", "20,0", "1", "LAYMCH", "20,1", "", "0,5"]);
        Assert.Equal("B", editor.Document.Entities.Single(e => e.Kind == EntityKind.Circle).Layer);
        // LAYMRG merges the layer of the line at 0,0 (A) into the layer of the line at 0,5 (B). A
        // is gone afterwards, and every object, the circle included, sits on B.
        Messages(editor, "LAYMRG", "0,0", "", "0,5", "Yes");
        Assert.DoesNotContain(editor.Document.Layers, l => l.Name == "A");
        Assert.All(editor.Document.Entities, e => Assert.Equal("B", e.Layer));
        Messages(editor, "LAYTRANS", "B", "C", "");
        Assert.All(editor.Document.Entities, e => Assert.Equal("C", e.Layer));
    }

    [Fact]
    public void LayerStateSaveStoresTheTypedName()
    {
        var editor = Run("LAYERSTATESAVE", "S1");
        Assert.Equal("S1", Assert.Single(editor.Document.LayerStates).Name);
    }

    [Fact]
    public void MredoRedoesUndoneActions()
    {
        // Each U takes back one LINE, leaving no entities. MREDO All brings both back, so the
        // count returns to two.
        var editor = Run([.. TwoLines, "U", "U", "MREDO", "All"]);
        Assert.Equal(2, editor.Document.Entities.Count);
    }

    [Fact]
    public void RotateCopyKeepsTheOriginal()
    {
        // The C answer makes ROTATE keep the original. The original stays along +X, and the copy
        // turned 90 degrees about 0,0 runs from 0,0 to 0,10, so both first points are the origin
        // and one end has Y 10.
        var editor = Run("LINE", "0,0", "10,0", "", "ROTATE", "L", "", "0,0", "C", "90");
        Assert.Equal([new CadPoint(0, 0), new CadPoint(0, 0)], editor.Document.Entities.Select(e => e.Points[0]));
        Assert.Contains(editor.Document.Entities, e => Math.Abs(e.Points[1].Y - 10) < 1e-9);
    }

    [Fact]
    public void PsfillFillsTheCircleWithTheNamedPattern()
    {
        // The pick 5,0 lies on the edge of the radius-5 circle, and Brick answers the pattern
        // prompt.
        var editor = Run("CIRCLE", "0,0", "5", "PSFILL", "5,0", "Brick");
        Assert.Contains(editor.Document.Entities, e => e.Kind == EntityKind.Hatch);
    }

    [Fact]
    public void TinsertPutsTheBlockIntoTheTableCell()
    {
        // The circle becomes block B1, and a 2 by 2 table is placed at 0,0. TINSERT picks the
        // table at 1,-5 and names B1, and the remaining answers take the prompts that follow, so
        // some cell of the table must hold B1.
        var editor = Run("CIRCLE", "0,0", "1", "-BLOCK", "B1", "0,0", "L", "", "-TABLE", "2", "2", "0,0", "", "",
            "TINSERT", "1,-5", "B1", "Yes", "0", "MC");
        var table = editor.Document.Entities.Single(e => e.Kind == EntityKind.Table).Table!;
        Assert.Contains(table.Cells, cell => cell.Block == "B1");
    }

    [Fact]
    public void InsertObjLinksAFileThatOleLinksBreaksAndOleScaleResizes()
    {
        string file = Path.GetTempFileName();
        try
        {
            var editor = Run("INSERTOBJ", "File", file, "Yes", "0,0");
            var ole = Assert.Single(editor.Document.Entities);
            // Breaking link 1 makes the object embedded, which the listing that follows reports;
            // eXit leaves OLELINKS.
            Assert.Contains("embedded", string.Join("\n", Messages(editor, "OLELINKS", "Break", "1", "OLELINKS", "eXit")));
            // The width is measured between the object's first two points before OLESCALE, so a
            // factor of 2 must double it to six decimals.
            double width = (ole.Points[1] - ole.Points[0]).Magnitude;
            Messages(editor, "OLESCALE", "ALL", "", "2");
            Assert.Equal(2 * width, (editor.Document.Entities.Single().Points[1] - editor.Document.Entities.Single().Points[0]).Magnitude, 6);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LandscapeNewPlacesAnItemThatLandscapeEditRebuilds()
    {
        // LSNEW takes its defaults and is placed at 5,5, and LIST then reports 8 vertices and 2
        // faces. LSEDIT picks the item at 5,5, answers 6 and Single, and LIST must now report 4
        // vertices and 1 face.
        var editor = Run("LSNEW", "", "", "5,5", "");
        Assert.Contains(Messages(editor, "LIST", "ALL", ""), m => m.Contains("8 vertices, 2 faces"));
        Messages(editor, "LSEDIT", "5,5", "6", "Single");
        Assert.Contains(Messages(editor, "LIST", "ALL", ""), m => m.Contains("4 vertices, 1 faces"));
    }

    [Fact]
    public void PaperScaleCommandsResizeBlocksAndText()
    {
        // The circle becomes block B1, inserted at 0,0 at scale 1, and a text of height 2.5 sits
        // at 20,0. LAYOUTWIZARD makes layout L1, and PSTSCALE with 5 then resizes all text.
        var editor = Run("CIRCLE", "0,0", "1", "-BLOCK", "B1", "0,0", "L", "", "-INSERT", "B1", "0,0", "1", "1", "0",
            "TEXT", "20,0", "2.5", "0", "Hello", "", "LAYOUTWIZARD", "L1", "", "", "", "PSTSCALE", "5", "ALL", "");
        // The paper height is divided by the wizard viewport's scale (its height over the model height it shows).
        Assert.Equal(5 / editor.Document.Layouts.SelectMany(l => l.Viewports).First(v => v.On).Scale,
            editor.Document.Entities.Single(e => e.Kind == EntityKind.Text).Height, 9);
        // The only non-text entity is the B1 insert. Its placement's uniform scale is read before
        // PSBSCALE, and the test only requires that the scale changes.
        var reference = editor.Document.Entities.Single(e => e.Kind != EntityKind.Text);
        double before = CadMatrix3D.FromArray(reference.Native!.Placement).UniformScale;
        Messages(editor, "PSBSCALE", "ALL", "", "3");
        Assert.NotEqual(before, CadMatrix3D.FromArray(editor.Document.Entities.Single(e => e.Kind != EntityKind.Text).Native!.Placement).UniformScale);
    }

    [Fact]
    public void MaterialAttachTiesTheMaterialToTheLayer()
    {
        var editor = Run("MATERIALATTACH", "Global", "0");
        // Attaching ties material Global to layer 0 through the document variable keyed MATLAYER:
        // plus the layer name.
        Assert.Equal("Global", editor.Document.Variables["MATLAYER:0"]);
    }

    [Fact]
    public void MaterialsDeleteKeepsAnAssignedOrCurrentMaterial()
    {
        // Creates a material named Brick, with the empty answers taking the defaults.
        string[] brick = ["MATERIALS", "N", "Brick", "", "", "", ""];
        // In the first case Brick is made current and assigned to the line, and the current
        // material is then set to BYLAYER before the delete, so only the assignment can keep it.
        // The key is stored upper-cased as MATERIAL:BRICK.
        var assigned = Run([.. brick, "LINE", "0,0", "10,0", "", "MATERIALS", "C", "Brick", "MATERIALASSIGN", "L", "",
            "MATERIALS", "C", "BYLAYER", "MATERIALS", "D", "Brick"]);
        Assert.True(assigned.Document.Variables.ContainsKey("MATERIAL:BRICK"));
        // In the second case Brick is current but assigned to nothing, so being current alone has
        // to keep it through the delete.
        var current = Run([.. brick, "MATERIALS", "C", "Brick", "MATERIALS", "D", "Brick"]);
        Assert.True(current.Document.Variables.ContainsKey("MATERIAL:BRICK"));
    }
}
