/*
 * Drives a CadEditor through the CadLisp interpreter, the CadScript runner and DCL dialog
 * sessions, then checks the editor's document, selection and messages. Each test builds its own
 * editor with the shared Run helper. LISP tests wrap that editor with CadLispHost.ForEditor, so
 * any command or entity call reaches the same document that typed lines would change. Some tests
 * pass callbacks for file lookup, input requests, DCL source reading or dialog display in place of
 * a user. Results are compared by their printed LISP form, such as "(1 nil 1)".
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>LISP and scripts drive the same editor as typed input.</summary>
public class AutomationTests
{
    [Fact]
    public void LispEvaluatesAndDrawsThroughCommand()
    {
        // Run with no lines gives an empty drawing with FILEDIA set to 0. The host is bound to
        // this same editor, so the LISP command call draws into its document.
        var editor = Run();
        var lisp = new CadLisp(CadLispHost.ForEditor(editor));
        // TryEvaluate returns success and gives the value and a failure reason through out
        // parameters. The reason is passed as the assertion message, so a failure shows why it
        // failed.
        Assert.True(lisp.TryEvaluate("(+ 1 2)", out var sum, out _));
        Assert.Equal("3", sum.ToString());
        // The final empty string in the command call acts as the Enter that ends LINE. The two
        // quoted lists are its points.
        Assert.True(lisp.TryEvaluate("(command \"LINE\" '(0 0) '(10 0) \"\")", out _, out string reason), reason);
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 0)], Assert.Single(editor.Document.Entities).Points);
    }

    [Fact]
    public void LispErrorIsAReasonNotAThrow()
    {
        var lisp = new CadLisp(CadLispHost.ForEditor(Run()));
        // The unbalanced parenthesis makes evaluation fail. The test expects false with a
        // non-empty reason, not an exception escaping TryEvaluate.
        Assert.False(lisp.TryEvaluate("(car 5", out _, out string reason));
        Assert.False(string.IsNullOrEmpty(reason));
    }

    [Fact]
    public void LispEntmakeAddsTheLastObject()
    {
        var editor = Run();
        var lisp = new CadLisp(CadLispHost.ForEditor(editor));
        // entmake gets an association list where group 0 is the type, 10 is the centre and 40 is
        // the radius. The printed result shows whole reals without a decimal point, so 50.0 prints
        // as 50 while 2.5 stays 2.5.
        Assert.True(lisp.TryEvaluate("(entmake '((0 . \"CIRCLE\") (10 50.0 50.0 0.0) (40 . 2.5)))", out var made, out string reason), reason);
        Assert.Equal("((0 . \"CIRCLE\") (10 50 50 0) (40 . 2.5))", made.ToString());
        // LIST with L picks the last object, so the circle made by entmake must be the last one.
        // Its radius is reported with four decimals.
        Assert.Contains(Messages(editor, "LIST", "L", ""), message => message.Contains("radius 2.5000"));
    }

    [Fact]
    public void LispSsdelAndSssetfirstEditTheSelection()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "LINE", "0,5", "10,5", "");
        var lisp = new CadLisp(CadLispHost.ForEditor(editor));
        // ssget "X" takes both lines and ssdel drops the last-made one. sssetfirst nil then makes
        // the rest the pick-first selection, so only the first line's id remains selected.
        Assert.True(lisp.TryEvaluate("(sssetfirst nil (ssdel (entlast) (ssget \"X\")))", out _, out string reason), reason);
        Assert.Equal([editor.Document.Entities[0].Id], editor.Selection);
    }

    [Fact]
    public void LispSsaddSsmembAndSsgetfirstReachTheirBodies()
    {
        var lisp = new CadLisp(CadLispHost.ForEditor(Run("LINE", "0,0", "10,0", "")));
        // An argumentless ssadd makes an empty set, and the outer ssadd puts the last line into
        // it. The expected (1 nil 1) traces as: one member; the not around a true ssmemb gives
        // nil; the second item of ssgetfirst is the set just made current, which also holds one
        // entity.
        Assert.True(lisp.TryEvaluate("(progn (setq s (ssadd (entlast) (ssadd))) (sssetfirst nil s) (list (sslength s) (not (ssmemb (entlast) s)) (sslength (cadr (ssgetfirst)))))", out var result, out string reason), reason);
        Assert.Equal("(1 nil 1)", result.ToString());
    }

    [Fact]
    public void LispSsgetTakesAPolygonOrFenceAsOnePointList()
    {
        // The two lines lie at y=0 and y=20. CadLispLimits.Applications is passed here, as in the
        // other tests that use the wider set of functions.
        var lisp = new CadLisp(CadLispHost.ForEditor(Run("LINE", "0,0", "10,0", "", "LINE", "0,20", "10,20", "")), CadLispLimits.Applications);
        // The window polygon spans x from -1 to 11 and y from -1 to 1, so it encloses only the
        // line at y=0. The fence from (5,-1) to (5,30) crosses both lines, and the group 0 "LINE"
        // filter keeps both. Together these give (1 2).
        Assert.True(lisp.TryEvaluate("(list (sslength (ssget \"_WP\" '((-1 -1) (11 -1) (11 1) (-1 1)))) (sslength (ssget \"_F\" '((5 -1) (5 30)) '((0 . \"LINE\")))))", out var result, out string reason), reason);
        Assert.Equal("(1 2)", result.ToString());
    }

    [Fact]
    public void LispConvertsStringsAndFindsFiles()
    {
        // The findFile callback resolves only a.lsp. Any other name returns null, which findfile
        // reports as nil.
        var lisp = new CadLisp(CadLispHost.ForEditor(Run(), findFile: (name, _) => name == "a.lsp" ? "/lisp/a.lsp" : null!));
        Assert.True(lisp.TryEvaluate("(list (atoi \"42\") (atof \"2.5\") (itoa 7) (findfile \"a.lsp\") (findfile \"b.lsp\"))", out var result, out string reason), reason);
        Assert.Equal("(42 2.5 \"7\" \"/lisp/a.lsp\" nil)", result.ToString());
    }

    [Fact]
    public void LispVlaFunctionsReachTheirBodies()
    {
        var editor = Run("CIRCLE", "5,5", "2");
        var lisp = new CadLisp(CadLispHost.ForEditor(editor), CadLispLimits.Applications);
        // vla-move shifts by the vector from the first point to the second, here (1,1), so the
        // centre goes from 5,5 to 6,6. vla-get-objectname returns the class name as a string.
        Assert.True(lisp.TryEvaluate("(progn (setq o (vlax-ename->vla-object (entlast))) (vla-move o (vlax-3d-point 0 0 0) (vlax-3d-point 1 1 0)) (vla-get-objectname o))", out var result, out string reason), reason);
        Assert.Equal("\"AcDbCircle\"", result.ToString());
        Assert.Equal(new CadPoint(6, 6), Assert.Single(editor.Document.Entities).Center);
    }

    [Fact]
    public void LispInitgetKeywordIsTheAnswerOfGetint()
    {
        // requestInput answers every prompt with the string Left, in place of what a user would
        // type.
        var lisp = new CadLisp(CadLispHost.ForEditor(Run(), requestInput: (_, _) => CadLispValue.String("Left")), CadLispLimits.Applications);
        // initget sets keywords for the next get call. Left matches one of them, so getint returns
        // the keyword string instead of rejecting it as a non-integer.
        Assert.True(lisp.TryEvaluate("(progn (initget \"Left Right\") (getint \"Side: \"))", out var result, out string reason), reason);
        Assert.Equal("\"Left\"", result.ToString());
    }

    [Fact]
    public void LispMenucmdAndVerReachTheSystemFunctions()
    {
        var lisp = new CadLisp(CadLispHost.ForEditor(Run()), CadLispLimits.Applications);
        // The M= expression reads the current layer through getvar, which is "0" in a new drawing.
        Assert.True(lisp.TryEvaluate("(list (menucmd \"M=$(getvar,clayer)\") (ver))", out var result, out string reason), reason);
        Assert.Equal("(\"0\" \"Visual LISP 2026 (en)\")", result.ToString());
    }

    [Fact]
    public void ScriptDrawsLineAndCircle()
    {
        var editor = Run();
        // The spaces and newlines separate the answers. The empty line gives the Enter that ends
        // LINE before CIRCLE takes its centre and radius.
        CadScript.Run(editor, "LINE 0,0 10,0\n\nCIRCLE 0,0 5\n");
        Assert.Equal([EntityKind.Line, EntityKind.Circle], editor.Document.Entities.Select(e => e.Kind));
    }

    [Fact]
    public void ScriptRefusesCommandsOutsideItsList()
    {
        var editor = Run();
        // A command not on the script's list throws NotSupportedException, and the next assertion
        // shows nothing was drawn.
        Assert.Throws<NotSupportedException>(() => CadScript.Run(editor, "BOX 0,0,0 10,10,10\n"));
        Assert.Empty(editor.Document.Entities);
        // Run("LINE") leaves the editor inside a command, and starting a script then throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => CadScript.Run(Run("LINE"), "CIRCLE 0,0 5\n"));
    }
    [Fact]
    public void DclDialogReturnsWhatTheUserTyped()
    {
        // A GUID in the name gives each run its own file. The finally block deletes it.
        var path = Path.Combine(Path.GetTempPath(), $"mitania-{Guid.NewGuid():N}.dcl");
        // The dialog has one edit_box keyed name. ok_cancel supplies the accept button that the
        // callback presses.
        File.WriteAllText(path, "ask : dialog { label = \"Ask\"; : edit_box { key = \"name\"; label = \"Name\"; } ok_cancel; }");
        try
        {
            string? seen = null;
            // showDclDialog plays the user. It reads the value set_tile put in before display,
            // changes name to "world", then raises accept, whose action runs done_dialog 1. Its
            // return value becomes what start_dialog gives back.
            var lisp = new CadLisp(CadLispHost.ForEditor(Run(), readDclSource: (file, _) => File.ReadAllText(file), showDclDialog: (session, _) =>
            {
                seen = session.Tile("name").Value;
                session.Raise("name", "world", 2);
                session.Raise("accept", "", 1);
                return session.Result;
            }));
            // Backslashes become slashes so a Windows path is not read as escapes inside the LISP
            // string.
            var code = $"(progn (setq id (load_dialog \"{path.Replace("\\", "/")}\")) (new_dialog \"ask\" id) (set_tile \"name\" \"hello\")"
                + " (action_tile \"accept\" \"(setq typed (get_tile \\\"name\\\")) (done_dialog 1)\") (setq status (start_dialog)) (unload_dialog id) (list status typed))";
            // Expected (1 "world"): status comes from done_dialog 1, and typed comes from get_tile
            // inside the accept action, which runs after the callback's edit.
            Assert.True(lisp.TryEvaluate(code, out var result, out string reason), reason);
            Assert.Equal("hello", seen);
            Assert.Equal("(1 \"world\")", result.ToString());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DclTileFunctionsFillTheDialog()
    {
        var path = Path.Combine(Path.GetTempPath(), $"mitania-{Guid.NewGuid():N}.dcl");
        File.WriteAllText(path, "pick : dialog { : list_box { key = \"items\"; label = \"Items\"; } : image { key = \"pic\"; width = 10; height = 2; } ok_cancel; }");
        try
        {
            CadDclSession? shown = null;
            // The callback only keeps the session for inspection after start_dialog and returns 1
            // without raising any action.
            var lisp = new CadLisp(CadLispHost.ForEditor(Run(), readDclSource: (file, _) => File.ReadAllText(file), showDclDialog: (session, _) => { shown = session; return 1; }));
            // start_list, add_list and end_list fill the list tile, and mode_tile with 1 disables
            // it. The image calls draw into pic using the size the tile reports. get_attr reads
            // the label written in the DCL text.
            var code = $"(progn (setq id (load_dialog \"{path.Replace("\\", "/")}\")) (new_dialog \"pick\" id) (start_list \"items\") (add_list \"a\") (end_list) (mode_tile \"items\" 1)"
                + " (start_image \"pic\") (fill_image 0 0 (dimx_tile \"pic\") (dimy_tile \"pic\") 1) (vector_image 0 0 9 9 2) (end_image) (setq label (get_attr \"items\" \"label\")) (start_dialog) label)";
            Assert.True(lisp.TryEvaluate(code, out var result, out string reason), reason);
            Assert.Equal("\"Items\"", result.ToString());
            Assert.Equal(["a"], shown!.Tile("items").Items);
            Assert.False(shown.Tile("items").Enabled);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DelayEndsSoTheNextCommandDraws()
    {
        // DELAY must finish and free the prompt so that the LINE after it draws.
        Assert.Single(Run("DELAY", "100", "LINE", "0,0", "3,4", "").Document.Entities);
    }

    [Fact]
    public void LispEqualComparesLongFlatLists()
    {
        var lisp = new CadLisp(CadLispHost.ForEditor(Run()));
        // repeat builds two equal 300-element lists. equal gives T for a against b, and nil for a
        // against b's tail, which is one element shorter.
        Assert.True(lisp.TryEvaluate("(progn (setq a nil b nil i 0) (repeat 300 (setq a (cons i a) b (cons i b) i (1+ i))) (list (equal a b) (equal a (cdr b))))", out var result, out string reason), reason);
        Assert.Equal("(T nil)", result.ToString());
    }

    [Fact]
    public void LispEntmodWithoutAColourGroupKeepsTheColour()
    {
        var editor = Run("LINE", "0,0", "10,0", "");
        // The colour is set on the entity directly, outside any command.
        editor.Document.Entities[0].Color = "1";
        var lisp = new CadLisp(CadLispHost.ForEditor(editor));
        // The list names the entity through group -1 and gives only the type and both endpoints,
        // with no colour group. The end moves to 20,0, and the colour set earlier must stay.
        Assert.True(lisp.TryEvaluate("(entmod (list (cons -1 (entlast)) '(0 . \"LINE\") '(10 0.0 0.0 0.0) '(11 20.0 0.0 0.0)))", out _, out string reason), reason);
        var line = Assert.Single(editor.Document.Entities);
        Assert.Equal(new CadPoint(20, 0), line.Points[1]);
        Assert.Equal("1", line.Color);
    }
}
