/*
 * Tests drawing and editing commands by submitting lines as a user types them. Holds the Run and
 * Messages helpers that the other test classes import statically. Run builds an editor on an empty
 * document, sets FILEDIA to 0 and submits each line in order; an empty string stands for Enter.
 * Messages subscribes to an existing editor's Message event before submitting its lines, so it
 * collects what those lines report. Most tests use Run to set up a drawing and Messages to run the
 * command under test.
 */
using MitaNia.Core;
using Xunit;

namespace MitaNia.Tests.Core;

/// <summary>Drawing and editing jobs, typed into the editor as a user types them.</summary>
public class EditorTests
{
    internal static CadEditor Run(params string[] lines)
    {
        var editor = new CadEditor(CadCore.EmptyDocument());
        // Set before any line is submitted, so every command in the run sees it.
        editor.Variables.Set("FILEDIA", "0");
        foreach (string line in lines) editor.Submit(line);
        return editor;
    }

    /// <summary>Runs the lines and collects what the editor reports.</summary>
    internal static List<string> Messages(CadEditor editor, params string[] lines)
    {
        List<string> messages = [];
        // The handler is attached before the first submit, so prompts and results from these lines
        // are captured in order.
        editor.Message += messages.Add;
        foreach (string line in lines) editor.Submit(line);
        return messages;
    }

    /// <summary>
    /// A closed 10 by 10 polyline; C closes it back to 0,0.
    /// </summary>
    static readonly string[] Square = ["PLINE", "0,0", "10,0", "10,10", "0,10", "C"];

    [Fact]
    public void LineTypedIntoANewDrawingIsStored()
    {
        var editor = Run("LINE", "0,0", "10,0", "");
        var line = Assert.Single(editor.Document.Entities);
        Assert.Equal(EntityKind.Line, line.Kind);
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 0)], line.Points);
        Assert.Equal("0", line.Layer);
    }

    [Fact]
    public void BreakAtOnePointLeavesTwoLines()
    {
        // After the pick at 5,0, F asks for the first point again, and both break points are 5,0.
        // This splits the line into two lines meeting there. Ordering by the first X makes the
        // comparison independent of entity order.
        var editor = Run("LINE", "0,0", "10,0", "", "BREAK", "5,0", "F", "5,0", "5,0");
        Assert.Equal([[new CadPoint(0, 0), new CadPoint(5, 0)], [new CadPoint(5, 0), new CadPoint(10, 0)]],
            editor.Document.Entities.Select(e => e.Points).OrderBy(p => p[0].X));
    }

    [Fact]
    public void BreakWithAtAsSecondPointBreaksAtThePick()
    {
        // @ takes the last point as the second break point, giving the same split at 5,0.
        var editor = Run("LINE", "0,0", "10,0", "", "BREAK", "5,0", "@");
        Assert.Equal([[new CadPoint(0, 0), new CadPoint(5, 0)], [new CadPoint(5, 0), new CadPoint(10, 0)]],
            editor.Document.Entities.Select(e => e.Points).OrderBy(p => p[0].X));
    }

    [Fact]
    public void TypedScaleFactorAndOffsetDistanceAreTaken()
    {
        // SCALE about 0,0 by 2 stretches the line to 0–20. OFFSET by 1 toward 5,5 puts the copy at
        // y=1. The last Enter ends OFFSET.
        var editor = Run("LINE", "0,0", "10,0", "", "SCALE", "ALL", "", "0,0", "2", "", "OFFSET", "1", "5,0", "5,5", "");
        Assert.Equal([[new CadPoint(0, 0), new CadPoint(20, 0)], [new CadPoint(0, 1), new CadPoint(20, 1)]],
            editor.Document.Entities.Select(e => e.Points).OrderBy(p => p[0].Y));
    }

    [Fact]
    public void JoinOfTwoTouchingLinesLeavesOneLine()
    {
        // The lines share 10,0, so JOIN leaves one line from 0 to 20. Ordering by X ignores which
        // end comes first.
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "10,0", "20,0", "", "JOIN", "ALL", "");
        var line = Assert.Single(editor.Document.Entities);
        Assert.Equal([new CadPoint(0, 0), new CadPoint(20, 0)], line.Points.OrderBy(p => p.X));
    }

    [Fact]
    public void MlineDrawsOneMultiline()
    {
        var editor = Run("MLINE", "0,0", "10,0", "10,10", "");
        var mline = Assert.Single(editor.Document.Entities);
        Assert.Equal(EntityKind.MLine, mline.Kind);
        // One entity keeps all three typed vertices.
        Assert.Equal(3, mline.Points.Count);
    }

    [Fact]
    public void HatchOfAClosedPolylineCoversItsArea()
    {
        // S chooses selecting objects; ALL and Enter pick the square, and the last Enter finishes.
        var editor = Run([.. Square, "HATCH", "S", "ALL", "", ""]);
        var hatch = Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Hatch);
        var loop = Assert.Single(hatch.HatchLoops!);
        // Distinct is used because a closed loop may repeat its start point; the square has four
        // corners.
        Assert.Equal(4, loop.Distinct().Count());
    }

    [Fact]
    public void HatchOfACircleInsideACircleKeepsTheIsland()
    {
        var editor = Run("CIRCLE", "0,0", "5", "CIRCLE", "0,0", "2", "HATCH", "S", "ALL", "", "");
        var hatch = Assert.Single(editor.Document.Entities, e => e.Kind == EntityKind.Hatch);
        // The inner circle becomes a second loop instead of being hatched over.
        Assert.Equal(2, hatch.HatchLoops!.Count);
    }

    [Fact]
    public void BlockDefinedThenInsertedGivesAReferenceAtThePoint()
    {
        // The two trailing Enters after 20,20 and the one after it accept the default scale and
        // rotation answers.
        var editor = Run("CIRCLE", "0,0", "5", "BLOCK", "B1", "0,0", "ALL", "",
            "INSERT", "B1", "20,20", "", "", "");
        Assert.Contains(editor.Document.Blocks, b => b.Name == "B1");
        var references = editor.Document.Entities.Where(e => e.Native?.Type == "INSERT").ToList();
        Assert.Equal(2, references.Count);
        // Two INSERT entities and no loose circle mean BLOCK turned the selected circle into a
        // reference, and INSERT added the second.
        Assert.DoesNotContain(editor.Document.Entities, e => e.Kind == EntityKind.Circle);
    }

    [Fact]
    public void TextAndMtextKeepTheirWords()
    {
        var editor = Run("MTEXT", "0,0", "50,20", "Hello world", "", "TEXT", "0,50", "2.5", "0", "Hi there", "");
        // MTEXT and TEXT both give entities of Kind Text, in drawing order.
        Assert.Equal(["Hello world", "Hi there"], editor.Document.Entities.Where(e => e.Kind == EntityKind.Text).Select(e => e.Text));
    }

    [Fact]
    public void LinearDimensionMeasuresTheDistance()
    {
        var editor = Run("DIMLINEAR", "0,0", "10,0", "5,5");
        var dimension = Assert.Single(editor.Document.Entities);
        Assert.Equal(EntityKind.Dimension, dimension.Kind);
        // Only the dimension's LIST line containing "measurement" is checked, and it shows the
        // length 10.
        Assert.Contains("10", Messages(editor, "LIST", "ALL", "").Single(m => m.Contains("measurement")));
    }

    [Fact]
    public void UndoRemovesTheLastCommandAndRedoBringsItBack()
    {
        // UNDO takes back only the last command, the circle.
        var editor = Run("LINE", "0,0", "10,0", "", "CIRCLE", "0,0", "5", "UNDO");
        Assert.Equal([EntityKind.Line], editor.Document.Entities.Select(e => e.Kind));
        editor.Submit("REDO");
        Assert.Equal([EntityKind.Line, EntityKind.Circle], editor.Document.Entities.Select(e => e.Kind));
    }

    [Fact]
    public void UnknownCommandIsReportedAndChangesNothing()
    {
        var editor = Run();
        Assert.Contains(Messages(editor, "NOSUCHCOMMAND"), m => m.StartsWith("Unknown command"));
        Assert.Empty(editor.Document.Entities);
        // An empty ActiveCommand shows the editor is back at the command prompt.
        Assert.Equal("", editor.ActiveCommand);
    }

    [Fact]
    public void AWrongAnswerRepeatsThePromptInsteadOfDrawing()
    {
        // The editor waits at the radius prompt. "abc" is rejected and the prompt is shown again.
        var editor = Run("CIRCLE", "0,0");
        Assert.Contains(Messages(editor, "abc"), m => m.StartsWith("Enter coordinates"));
        Assert.Empty(editor.Document.Entities);
        editor.Submit("5");
        // The next valid answer, 5, finishes the circle.
        Assert.Equal(5, Assert.Single(editor.Document.Entities).Radius);
    }

    [Fact]
    public void AutoconstrainKeepsAHorizontalLineHorizontal()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "AUTOCONSTRAIN", "ALL", "");
        // The line at y=0 yields exactly one constraint, of type Horizontal.
        var constraint = Assert.Single(CadGeometricConstraints.All(editor.Document));
        Assert.Equal("Horizontal", constraint.Type);
    }
    [Fact]
    public void RefEditSaveChangesTheBlockDefinition()
    {
        // The line runs from 20,0 to 30,0 once inserted at 20,0, so 25,0 picks the reference for
        // -REFEDIT. MOVE shifts by 0,5, and REFCLOSE S writes the change back. In block
        // coordinates the line becomes 0,5–10,5.
        var editor = Run("LINE", "0,0", "10,0", "", "-BLOCK", "B1", "0,0", "5,0", "", "INSERT", "B1", "20,0", "", "", "",
            "-REFEDIT", "25,0", "", "", "", "MOVE", "25,0", "", "0,0", "0,5", "REFCLOSE", "S");
        Assert.False(editor.InReferenceEdit);
        Assert.Equal([new CadPoint(0, 5), new CadPoint(10, 5)], Assert.Single(CadBlocks.Find(editor.Document, "B1")!.Definition.Parts).Points);
        Assert.True(CadBlocks.IsReferenceTo(Assert.Single(editor.Document.Entities), "B1"));
    }

    [Fact]
    public void SnapEnterAtBasePointKeepsTheOriginAndEnds()
    {
        // The Enters after 5 answer the later SNAP prompts. The snap base must stay at 0,0, and
        // the following LINE must still draw.
        var editor = Run("SNAP", "5", "", "", "LINE", "0,0", "10,0", "");
        Assert.Equal(new CadPoint(0, 0), editor.Variables.GetPoint("SNAPBASE"));
        Assert.Single(editor.Document.Entities);
    }

    [Fact]
    public void GridAspectSetsSeparateXAndYSpacing()
    {
        var editor = Run("GRID", "A", "5", "8");
        // The A option takes X then Y spacing, stored as "5,8".
        Assert.Equal("5,8", editor.Variables.Get("GRIDUNIT"));
    }

    [Fact]
    public void MeasureGeomDistanceAndAngleGiveTheAngleInDegrees()
    {
        var editor = Run("LINE", "0,0", "6,8", "");
        // The picked line runs from 0,0 to 6,8, so its angle is atan2(8,6), about 53.1301 degrees.
        // 3,4 lies on the line.
        Assert.Contains(Messages(editor, "MEASUREGEOM", "3,4", "D", "0,0", "6,8", ""), m => m.EndsWith("angle = 53.1301"));
        Assert.Contains("Object angle = 90.0000", Messages(editor, "MEASUREGEOM", "3,4", "A", "0,10", ""));
    }

    [Fact]
    public void AttributeEditAndSyncKeepTheReferenceIdAndGroup()
    {
        // The reference of B1 gets v1 for TAG1 and is put into group G1.
        var editor = Run("ATTDEF", "", "TAG1", "Prompt", "old", "0,0", "2.5", "0", "CIRCLE", "0,0", "5", "-BLOCK", "B1", "0,0", "ALL", "",
            "-INSERT", "B1", "20,20", "", "", "", "v1", "-GROUP", "CReate", "G1", "ALL", "", "");
        var id = Assert.Single(editor.Document.Entities).Id;
        // The edit and the redefinition with sync on both go through the editor's own methods. The
        // reference must keep the same id and its group membership throughout.
        Assert.True(editor.TryEditAttributes56(id, [new("TAG1", "new")], out _));
        Assert.Equal("new", Assert.Single(editor.Document.Entities, e => e.Id == id).Native!.Attached.Single().Text);
        Assert.True(editor.TryRedefineAttributes56("B1", CadBlocks.Find(editor.Document, "B1")!.AttributeDefinitions, true, out _, out _));
        Assert.Equal([id], Assert.Single(editor.Document.Groups).Members);
        Assert.Equal(id, Assert.Single(editor.Document.Entities).Id);
    }

    [Fact]
    public void BlockAddedFromAnotherDrawingIsEditedApart()
    {
        var source = Run("ATTDEF", "", "TAG1", "Prompt", "old", "0,0", "2.5", "0", "CIRCLE", "0,0", "5", "-BLOCK", "B1", "0,0", "ALL", "");
        var editor = Run();
        // AddDefinitions56 reports one copied definition. Emptying the copy's attributes must
        // leave the source block's single definition untouched.
        Assert.Equal(1, editor.AddDefinitions56(source.Document, "Blocks", ["B1"]));
        Assert.True(editor.TryRedefineAttributes56("B1", [], false, out _, out _));
        Assert.Single(CadBlocks.Find(source.Document, "B1")!.AttributeDefinitions);
    }

    [Fact]
    public void ArrayEditedTwiceThroughOneIdKeepsIt()
    {
        // ARRAYRECT with defaults makes one array entity whose id is reused below.
        var editor = Run("CIRCLE", "0,0", "1", "ARRAYRECT", "ALL", "", "");
        var id = Assert.Single(editor.Document.Entities).Id;
        // TryEditArray runs the action on the array found by id. The second call finds it by the
        // same id, and both edits are kept.
        Assert.True(editor.TryEditArray(id, a => a.Columns = 6, out _));
        Assert.True(editor.TryEditArray(id, a => a.Rows = 1, out _));
        var array = Assert.Single(editor.Document.Entities, e => e.Id == id).Native!.Array!;
        Assert.Equal((6, 1), (array.Columns, array.Rows));
    }

    [Fact]
    public void LayerStateRestoresABuiltInLineType()
    {
        var editor = Run("-LAYER", "New", "H", "");
        Assert.True(editor.TryUpdateLayers(["H"], l => l.LineType = "Hidden", out _));
        // State S records the layer with the Hidden linetype before it is switched to Continuous.
        Assert.True(editor.TrySaveLayerState56("S", "", CadLayerStateProperties56.All, out _));
        Assert.True(editor.TryUpdateLayers(["H"], l => l.LineType = "Continuous", out _));
        Assert.True(editor.TryRestoreLayerState56("S", CadLayerStateProperties56.All, false, out _));
        // Restoring S brings Hidden back.
        Assert.Equal("Hidden", Assert.Single(editor.Document.Layers, l => l.Name == "H").LineType);
    }

    [Fact]
    public void TimeDisplayShowsTheTimesAgainAndOnClearsTheUserTimer()
    {
        // D shows the current time again after the first listing, so two lines start with it.
        Assert.Equal(2, Messages(Run(), "TIME", "D").Count(m => m.StartsWith("Current time:")));
        // ON leaves the user timer variable at 0.
        Assert.Equal(0, Run("TIME", "ON").Variables.GetInt("TDUSRTIMER"));
    }

    [Fact]
    public void GetselEnterAtBothPromptsTakesTheirDefaultAndSelectsEveryObject()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "CIRCLE", "5,5", "2");
        // Both Enters take their defaults, which select both objects.
        Assert.Contains("2 object(s) have been added to the current selection set.", Messages(editor, "GETSEL", "", ""));
    }
}
