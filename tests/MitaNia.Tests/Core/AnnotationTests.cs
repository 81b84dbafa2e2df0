/*
 * Checks the editor's annotation, inquiry, view and output commands by replaying typed input
 * through the Run and Messages helpers from EditorTests. Each test then inspects the resulting
 * entities, variables, views, tiles or reported messages. A few tests skip the command line after
 * setup and call the text layout, rich MText, Lisp or text-edit helpers on entities that a command
 * built. Every test calls Run for its own editor, so no state is shared between them.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Annotation, inquiry, view and output commands, typed from the start.</summary>
public class AnnotationTests
{
    [Fact]
    public void JustifyTextCentresALeftText()
    {
        // JUSTIFYTEXT turns the left text into centred text; TextHAlign 1 is the value checked for
        // that, and the text must still hold a single point.
        var editor = Run("TEXT", "0,0", "2", "0", "Hi", "", "JUSTIFYTEXT", "ALL", "", "C");
        var text = Assert.Single(editor.Document.Entities);
        Assert.Equal(1, text.TextHAlign);
        Assert.Single(text.Points);
    }

    [Fact]
    public void ListShowsTheTextsStyle()
    {
        var editor = Run("-STYLE", "Mine", "arial.ttf", "0", "1", "0", "N", "N", "TEXT", "0,0", "2", "0", "Hi", "");
        Assert.Contains(Messages(editor, "LIST", "ALL", ""), m => m.Contains("Style = \"Mine\""));
    }

    [Fact]
    public void AlignedDimensionMeasuresThePointsAndLinearOneTheAxis()
    {
        // The aligned dimension spans (0,0) to (10,10), so it measures sqrt(10² + 10²) = sqrt(200)
        // ≈ 14.142. The linear one, with its line placed at y = 15, measures only the horizontal
        // span of 10.
        var editor = Run("DIMALIGNED", "0,0", "10,10", "5,8", "DIMLINEAR", "0,0", "10,10", "5,15");
        var dimensions = editor.Document.Entities;
        Assert.Equal([CadDimensionMode.Aligned, CadDimensionMode.Rotated], dimensions.Select(d => d.DimensionMode));
        Assert.Equal(Math.Sqrt(200), CadAnnotationGraphics.Measurement(dimensions[0]), 6);
        Assert.Equal(10, CadAnnotationGraphics.Measurement(dimensions[1]), 6);
        // The dimension style gives them a text height, which saving requires.
        Assert.All(dimensions, d => Assert.True(d.Height > 0));
    }

    [Fact]
    public void RadiusAndDiameterDimensionsArePlaced()
    {
        // The circle is also in the document, so only dimensions are kept: radius 5 and diameter
        // 10, rounded to absorb floating error.
        var editor = Run("CIRCLE", "0,0", "5", "DIMRADIUS", "5,0", "8,3", "DIMDIAMETER", "5,0", "8,-3");
        var dimensions = editor.Document.Entities.Where(e => e.Kind == EntityKind.Dimension).ToList();
        Assert.Equal([5.0, 10.0], dimensions.Select(d => Math.Round(CadAnnotationGraphics.Measurement(d), 6)));
    }

    [Fact]
    public void AngularDimensionOfALineDrawnTowardTheVertexTakesItsOwnSide()
    {
        // The first line runs toward the vertex and the second leaves it at 45°; extended, they
        // meet at the origin. The picks at 5,0 and 5,5, with the arc placed at 8,3 between them,
        // must report 45°, not the supplementary angle.
        var editor = Run("LINE", "10,0", "1,0", "", "LINE", "1,1", "10,10", "");
        Assert.Contains("Dimension text = 45°", Messages(editor, "DIMANGULAR", "5,0", "5,5", "8,3"));
    }

    [Fact]
    public void MinusViewWindowSavesANamedView()
    {
        var editor = Run("-VIEW", "W", "V1", "0,0", "10,10");
        Assert.Equal("V1", Assert.Single(editor.Document.Views).Name);
    }

    [Fact]
    public void PlanWorldIgnoresTheNamedUcs()
    {
        // The UCS is moved to 10,10 and saved as U1. The handler is attached before PLAN runs so
        // that its single UI action is captured.
        var editor = Run("UCS", "10,10", "", "UCS", "NA", "S", "U1");
        List<string> actions = [];
        editor.UiAction += actions.Add;
        editor.Submit("PLAN");
        editor.Submit("W");
        Assert.Equal(["PLAN World"], actions);
    }

    [Fact]
    public void TwoModelViewportsSplitTheScreen()
    {
        // A vertical split of two viewports gives the left and right halves of the unit width.
        var editor = Run("VPORTS", "2", "V");
        Assert.Equal([(0.0, 0.5), (0.5, 1.0)], editor.ModelTiles.Tiles.Select(t => (t.X0, t.X1)));
    }

    [Fact]
    public void LimitsOnSetsLimcheckAndStatusReportsIt()
    {
        var editor = Run("LIMITS", "ON");
        Assert.Equal(1, editor.Variables.GetInt("LIMCHECK"));
        Assert.Contains(Messages(editor, "STATUS"), m => m.Contains("(On)"));
    }

    [Fact]
    public void LispEntgetAndSsnameReadTheDrawing()
    {
        var editor = Run("LINE", "0,0", "10,5", "");
        var lisp = new CadLisp(CadLispHost.ForEditor(editor));
        // ssget "X" selects every entity and ssname 0 takes the first, the line. DXF group 11
        // holds its end point, and cdr drops the group code.
        Assert.True(lisp.TryEvaluate("(cdr (assoc 11 (entget (ssname (ssget \"X\") 0))))", out var end, out string reason), reason);
        Assert.Equal("(10 5 0)", end.ToString());
    }

    [Fact]
    public void ParametersListsEditsRenamesAndDeletesANewParameter()
    {
        // The parameter is created as w = 24, edited to 30 and renamed to width. Afterwards no
        // PARAM: variable may remain.
        var editor = Run("-PARAMETERS", "New", "w", "24", "-PARAMETERS", "Edit", "w", "30", "-PARAMETERS", "Rename", "w", "width");
        Assert.Contains(Messages(editor, "-PARAMETERS", "?"), m => m.Contains("width = 30"));
        Messages(editor, "-PARAMETERS", "Delete", "width");
        Assert.DoesNotContain(editor.Document.Variables.Keys, k => k.StartsWith("PARAM:"));
    }

    [Fact]
    public void ScaleListResetListsTheDefaultScale()
    {
        // The 1:50 scale is added and then the list is reset; the listing must show the default
        // 1:1.
        var editor = Run("-SCALELISTEDIT", "A", "1:50", "1:50", "R", "Y");
        Assert.Contains(Messages(editor, "?"), m => m.Contains("1:1"));
    }

    [Fact]
    public void JustifyTextMiddleKeepsALeftTextInPlace()
    {
        var editor = Run("TEXT", "0,0", "2", "0", "Hi", "");
        // The world X of the left edge, Insert.X + Left, must not move when the justification
        // changes.
        var before = CadTextLayout.Box(editor.Document.Entities[0], true);
        Messages(editor, "JUSTIFYTEXT", "ALL", "", "Middle");
        var after = CadTextLayout.Box(Assert.Single(editor.Document.Entities), true);
        Assert.Equal(before.Insert.X + before.Left, after.Insert.X + after.Left, 6);
    }

    [Fact]
    public void IdInFractionalUnitsKeepsTheMinusOfAHalf()
    {
        var editor = Run();
        // LUNITS 5 selects fractional units, so -0.5 must print as -1/2 and keep its sign, and 2.5
        // must print as 2 1/2.
        editor.Variables.Set("LUNITS", "5");
        Assert.Contains(Messages(editor, "ID", "-0.5,2.5"), m => m.Contains("X = -1/2  Y = 2 1/2"));
    }

    [Fact]
    public void MTextStackWithASemicolonSurvivesWriteParseAndLayout()
    {
        // The stack's upper part holds a semicolon, which must come back unchanged after writing
        // and parsing.
        var written = CadMTextRich56.Write([new(new CadMTextParagraph(-1, 0, 0, 0, 0, 0),
            [new CadMTextSpan56("", StackUpper: "1;2", StackLower: "3"), new CadMTextSpan56(" mm")])]);
        var spans = CadMTextRich56.Parse(written)[0].Spans;
        Assert.Equal(("1;2", "3", " mm"), (spans[0].StackUpper, spans[0].StackLower, spans[1].Text));
        // An MTEXT entity made by the command gets the written string, so that layout works on
        // real rich text.
        var mtext = Assert.Single(Run("MTEXT", "0,0", "50,20", "x", "").Document.Entities);
        mtext.Text = written;
        var runs = CadMTextLayout56.Layout(mtext).Runs.Select(r => r.Text).ToList();
        Assert.Contains("1;2", runs);
        Assert.Contains("3", runs);
    }

    [Fact]
    public void MatchPropertiesOntoATableKeepsTheTargetsCellText()
    {
        // Properties are matched from the table at 1,-1 onto the one at 1001,-1. The target's
        // title and cells must keep their own text.
        var editor = Run("TABLE", "2", "1", "0,0", "Src", "A", "B", "TABLE", "2", "1", "1000,0", "Dst", "X", "Y",
            "MATCHPROP", "1,-1", "1001,-1", "");
        Assert.Equal(["Dst", "", "X", "Y", "", ""], editor.Document.Entities[1].Table!.Cells.Select(cell => cell.Text));
    }

    [Fact]
    public void TextEditRequestAnchorsSingleLineTextAtItsBottomLeftForAttachmentSix()
    {
        // For single-line text the request uses attachment 6 and anchors at the insertion point
        // 3,4; rounding to nine places absorbs floating error.
        var editor = Run("TEXT", "3,4", "2", "0", "Hello", "");
        var request = CadTextEditRequest56.For(editor.Document, Assert.Single(editor.Document.Entities));
        Assert.Equal(6, request.Attachment);
        Assert.Equal((3.0, 4.0), (Math.Round(request.Anchor.X, 9), Math.Round(request.Anchor.Y, 9)));
    }
}
