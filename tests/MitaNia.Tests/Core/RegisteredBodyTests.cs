/*
 * Command bodies are reached through the names they now stand under, mostly one body per test and
 * sometimes a pair. Tests type input through Run and Messages or drive the editor directly with
 * Submit, StartHotGrip and Cancel. They then check the document, the variables, the written files
 * or the printed messages. Files are named by TempFile and removed in finally blocks, and the 3DS
 * and PNG inputs are built in memory from inline data.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>Command bodies that nothing registered, reached through the names they now stand under.</summary>
public class RegisteredBodyTests
{
    /// <summary>
    /// Joins the temp folder, the orphA- prefix, a GUID in N form (32 hex digits, no dashes) and
    /// the extension, so each call yields its own name.
    /// </summary>
    static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "orphA-" + Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void LayDelDeletesThePickedLayersWithTheirObjects()
    {
        // The lines sit on 0, L1 and L2 in turn. Layer 0 is made current again before LAYDEL picks
        // 5,5 and 5,8 and confirms with Y. Only the line on 0 survives.
        var editor = Run("LINE", "0,0", "10,0", "", "-LAYER", "M", "L1", "", "LINE", "0,5", "10,5", "", "-LAYER", "M", "L2", "",
            "LINE", "0,8", "10,8", "", "-LAYER", "S", "0", "", "LAYDEL", "5,5", "5,8", "", "Y");
        Assert.DoesNotContain(editor.Document.Layers, l => l.Name is "L1" or "L2");
        Assert.Equal([new CadPoint(0, 0), new CadPoint(10, 0)], Assert.Single(editor.Document.Entities).Points);
    }

    [Fact]
    public void SetByLayerAndCopyToLayerChangeAndCopyTheObjects()
    {
        // The colour is set to BYBLOCK, and SETBYLAYER with Y clears it, which shows as a null
        // Color. COPYTOLAYER copies the line onto NEWL, with Y answering the prompt after the
        // layer name, and moves the copy from base 0,0 to 0,5.
        var editor = Run("LINE", "0,0", "10,0", "", "CHPROP", "L", "", "C", "BYBLOCK", "", "SETBYLAYER", "L", "", "Y",
            "COPYTOLAYER", "L", "", "NEWL", "Y", "0,0", "0,5");
        Assert.Null(editor.Document.Entities[0].Color);
        var copy = editor.Document.Entities[1];
        Assert.Equal("NEWL", copy.Layer);
        Assert.Equal([new CadPoint(0, 5), new CadPoint(10, 5)], copy.Points);
    }

    [Fact]
    public void CopyToLayerDisplacementMovesTheCopies()
    {
        // The D option takes 0,5 as the displacement itself, giving the same 5-unit shift without
        // a base point.
        var editor = Run("LINE", "0,0", "10,0", "", "COPYTOLAYER", "L", "", "NEWL", "Y", "D", "0,5");
        Assert.Equal([new CadPoint(0, 5), new CadPoint(10, 5)], editor.Document.Entities[1].Points);
    }

    [Fact]
    public void DimExWritesStylesThatDimImReadsBack()
    {
        string path = TempFile(".dim"), renamed = TempFile(".dim");
        try
        {
            Run("DIMEX", "*", path);
            // The [Standard] heading is rewritten to [Imported], so the style can only be found
            // after DIMIM if the edited file was read.
            File.WriteAllText(renamed, File.ReadAllText(path).Replace("[Standard]", "[Imported]"));
            var editor = Run("DIMIM", renamed, "No");
            Assert.NotNull(CadDimStyles.Find(editor.Document, "Imported"));
        }
        finally { File.Delete(path); File.Delete(renamed); }
    }

    [Fact]
    public void GatteChangesTheTagInEveryInsert()
    {
        // TAG1 goes into block B1, which is inserted twice with the value old. GATTE picks one
        // insert at 5,5 and must set TAG1 to newval in both inserts.
        var editor = Run("ATTDEF", "", "TAG1", "Prompt", "v0", "0,0", "2.5", "0", "-BLOCK", "B1", "0,0", "ALL", "",
            "-INSERT", "B1", "5,5", "1", "1", "0", "old", "-INSERT", "B1", "15,5", "1", "1", "0", "old",
            "GATTE", "5,5", "TAG1", "newval");
        var inserts = editor.Document.Entities.Where(CadBlocks.IsReference).ToList();
        Assert.Equal(2, inserts.Count);
        Assert.All(inserts, e => Assert.Equal("newval", Assert.Single(e.Native!.Attached).Text));
    }

    [Fact]
    public void VsSaveStoresTheNameAndRtucsTurnsTheUcs()
    {
        // VSSAVE stores Mine under the document key VS:Mine. RTUCS 90 turns the UCS so that its X
        // axis points along +Y.
        var editor = Run("VSSAVE", "Mine", "RTUCS", "90");
        Assert.True(editor.Document.Variables.ContainsKey("VS:Mine"));
        var frame = CadUcs.Current(editor.Document);
        Assert.Equal(0, frame.XAxis.X, 9);
        Assert.Equal(1, frame.XAxis.Y, 9);
    }

    [Fact]
    public void StlOutWritesTheSolidAnd3dsInReadsAMesh()
    {
        string stl = TempFile(".stl"), threeDs = TempFile(".3ds");
        try
        {
            // The 10-unit box is written as text STL, and No answers the prompt before the path.
            Run("BOX", "0,0,0", "10,10,10", "STLOUT", "L", "", "No", stl);
            Assert.StartsWith("solid", File.ReadAllText(stl));

            // One object "TRI" holding one triangle.
            var vertices = new List<byte>();
            // A count of 3 followed by nine floats, which are the corners (0,0,0), (1,0,0) and
            // (0,1,0).
            vertices.AddRange(BitConverter.GetBytes((ushort)3));
            foreach (float f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) vertices.AddRange(BitConverter.GetBytes(f));
            var faces = new List<byte>();
            foreach (ushort u in new ushort[] { 1, 0, 1, 2, 0 }) faces.AddRange(BitConverter.GetBytes(u));
            // Each chunk is a two-byte id, then a four-byte length that counts those six header
            // bytes plus the body, then the body. Nested calls build the file from the inside out.
            byte[] Chunk(ushort id, IEnumerable<byte> body) { var b = body.ToArray(); return [.. BitConverter.GetBytes(id), .. BitConverter.GetBytes(b.Length + 6), .. b]; }
            var mesh = Chunk(0x4100, Chunk(0x4110, vertices).Concat(Chunk(0x4120, faces)));
            // The object name TRI is written with a trailing zero byte before its mesh chunk.
            File.WriteAllBytes(threeDs, Chunk(0x4D4D, Chunk(0x3D3D, Chunk(0x4000, "TRI\0"u8.ToArray().Concat(mesh)))));
            var editor = Run("3DSIN", threeDs, "Object");
            Assert.Equal("TRI", Assert.Single(editor.Document.Entities).Layer);
        }
        finally { File.Delete(stl); File.Delete(threeDs); }
    }

    [Fact]
    public void BlockEditorBodiesAddAndReorderWhatTheBlockHolds()
    {
        // A1 and A2 go into B1 in that order. In the block editor, BATTORDER moves A2 to the top,
        // and BCPARAMETER adds a linear constraint from 0,0 to 10,0 (length 10). BGRIPSET gives d1
        // two grips, and BAUTHORPALETTE adds a second linear parameter under another name.
        var editor = Run("ATTDEF", "", "A1", "p", "v", "0,0", "2.5", "0", "ATTDEF", "", "A2", "p", "v", "0,5", "2.5", "0",
            "-BLOCK", "B1", "0,0", "ALL", "", "BEDIT", "B1", "BATTORDER", "A2", "Top",
            "BCPARAMETER", "Linear", "0,0", "10,0", "BGRIPSET", "d1", "2", "BAUTHORPALETTE", "Linear Move", "0,0", "10,0", "0,-2");
        Assert.Equal(["A2", "A1"], editor.Document.Entities.Where(e => e.IsAttributeDefinition).Select(e => e.AttributeTag));
        var parameters = editor.DynamicSession!.Parameters;
        var constraint = Assert.Single(parameters, p => p.Name == "d1");
        Assert.Equal(10, constraint.Length, 9);
        Assert.Equal(2, constraint.Grips);
        Assert.Contains(parameters, p => p.Type == "Linear" && p.Name != "d1");
    }

    [Fact]
    public void DimJogLineTakesTheTypedLocationAndCenterReassociateMovesTheMark()
    {
        // The dimension is placed through 5,5. DIMJOGLINE picks it there and puts the jog at 3,5.
        var editor = Run("LINE", "0,0", "10,0", "", "DIMLINEAR", "0,0", "10,0", "5,5", "DIMJOGLINE", "5,5", "3,5");
        Assert.Equal(new CadPoint(3, 5), editor.Document.Entities.Single(e => e.Kind == EntityKind.Dimension).DimensionJog);

        // CENTERMARK picks the first circle at 20,23 on its edge. CENTERREASSOCIATE picks the mark
        // at 20,20 and then the second circle at 42,40 on its edge, so the mark's first point
        // moves to 40,40.
        editor = Run("CIRCLE", "20,20", "3", "CENTERMARK", "20,23", "", "CIRCLE", "40,40", "2", "CENTERREASSOCIATE", "20,20", "42,40");
        var mark = editor.Document.Entities.Single(e => e.DimensionMode == CadDimensionMode.CenterMark);
        Assert.Equal(new CadPoint(40, 40), mark.Points[0]);
    }

    [Fact]
    public void GripEditStretchesTheHotGrip()
    {
        var editor = Run("LINE", "0,0", "10,0", "");
        var line = editor.Document.Entities[0];
        // The line is put in the selection before its end grip at 10,0 is made hot. The typed 10,5
        // then stretches that end.
        editor.Selection.Add(line.Id);
        var grip = CadGrips.Get(line).First(g => g.Position == new CadPoint(10, 0));
        Assert.True(editor.StartHotGrip(grip));
        editor.Submit("10,5");
        Assert.Contains(new CadPoint(10, 5), editor.Document.Entities[0].Points);
    }
    [Fact]
    public void ClipItClipsTheImageToTheCircle()
    {
        string png = TempFile(".png");
        try
        {
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
            // The image is placed at 0,0 with 10 and 0 as the next answers. CLIPIT picks the
            // circle at 8,5, then 5,5, then 0.1. The clip must trace the circle with more than
            // eight points, each exactly 3 from 5,5.
            var editor = Run("IMAGEATTACH", png, "0,0", "10", "0", "CIRCLE", "5,5", "3", "CLIPIT", "8,5", "5,5", "0.1");
            var image = editor.Document.Entities.Single(e => e.Kind == EntityKind.Image);
            Assert.True(image.ClipBoundary!.Count > 8);
            Assert.All(image.ClipBoundary, p => Assert.Equal(3, p.DistanceTo(new CadPoint(5, 5)), 6));
        }
        finally { File.Delete(png); }
    }
    [Fact]
    public void PointCloudStylizeSetsTheStylization()
    {
        string cloud = TempFile(".xyz");
        try
        {
            // Three points, one x y z triple per line.
            File.WriteAllText(cloud, "0 0 0\n1 0 0\n0 1 0\n");
            var editor = Run("POINTCLOUDATTACH", cloud, "1", "5,5", "POINTCLOUDSTYLIZE", "L", "", "Intensity");
            // The answer Intensity is stored in lower case under key s of the entity's ImagePage
            // properties.
            Assert.Equal("intensity", CadRender.Properties(Assert.Single(editor.Document.Entities).ImagePage)["s"]);
        }
        finally { File.Delete(cloud); }
    }

    [Fact]
    public void PsetupInListsAndImportsTheFilesPageSetups()
    {
        string vfc = TempFile(".vfc");
        try
        {
            var source = CadCore.EmptyDocument();
            source.NamedPageSetups.Add(new CadNamedPageSetup { Name = "A3Setup", Settings = new CadPlotSettings() });
            // A document holding one named page setup is saved to the temp path, so PSETUPIN has a
            // file to read.
            new MitaNia.FileHost().Save(source, vfc);
            var editor = new CadEditor(CadCore.EmptyDocument()) { FileHost = new MitaNia.FileHost() };
            editor.Variables.Set("FILEDIA", "0");
            // The first PSETUPIN answers ? and only lists the setups. The second answers Enter,
            // after which exactly one setup must arrive.
            Assert.Contains("Page setups: A3Setup", Messages(editor, "PSETUPIN", vfc, "?", "PSETUPIN", vfc, ""));
            Assert.Equal("A3Setup", Assert.Single(editor.Document.NamedPageSetups).Name);
        }
        finally { File.Delete(vfc); }
    }

    [Fact]
    public void ConvertPStylesAndPlotStampSetTheirVariables()
    {
        var editor = Run("CONVERTPSTYLES", "Y", "PLOTSTAMP", "On");
        Assert.Equal(0, editor.Variables.GetInt("PSTYLEMODE"));
        Assert.True(editor.Variables.GetFlag("PLOTSTAMPON"));
    }

    [Theory]
    [InlineData("2")]
    [InlineData("Title")]
    public void VportsInALayoutSplitsItsViewport(string option)
    {
        var editor = Run("LAYOUTWIZARD", "", "", "", "");
        Assert.True(editor.TrySetActiveLayout(editor.Document.Layouts.Single(l => l.Name == "Layout2").Id, out _));
        // The lines are submitted one by one rather than through Run, because the active layout
        // has to be switched first. The result must be two paper viewports.
        foreach (string line in new[] { "-VPORTS", option, "H", "100,100", "410,287", "210,148.5", "" }) editor.Submit(line);
        Assert.Equal(2, editor.Document.PaperViewports.Count);
    }

    [Fact]
    public void MultipleRepeatsTheCommandAndDimCenterDrawsTheMark()
    {
        // MULTIPLE keeps restarting RECTANG, so the four points make two rectangles, and Cancel
        // stops the repetition.
        var editor = Run("MULTIPLE", "RECTANG", "0,0", "1,1", "2,2", "3,3");
        editor.Cancel();
        Assert.Equal(2, editor.Document.Entities.Count(e => e.Kind == EntityKind.Polyline));
        Messages(editor, "CIRCLE", "5,5", "2", "DIMCENTER", "7,5");
        // The mark on the radius-2 circle at 5,5 must contain two lines whose midpoint is the
        // centre.
        Assert.Equal(2, editor.Document.Entities.Count(e => e.Kind == EntityKind.Line && (e.Points[0] + e.Points[1]) * 0.5 == new CadPoint(5, 5)));
    }

    [Fact]
    public void ViewAndPlotStyleCommandsAnswerAndSetTheirValues()
    {
        // ANALYSISOPTIONS sets VSAZEBRASIZE to 30 and ends on Enter. 3DCLIP takes front 5 and back
        // -5 and keeps prompting, which is why its Prompt text is read before Cancel.
        var editor = Run("ANALYSISOPTIONS", "VSAZEBRASIZE", "30", "", "3DCLIP", "F", "5", "B", "-5");
        Assert.Equal(30, editor.Variables.GetInt("VSAZEBRASIZE"));
        Assert.Contains("front 5, back -5", editor.Prompt);
        editor.Cancel();
        // Without an active layout VPCLIP only prints its refusal, so PLOTSTYLE runs next and
        // reports color-dependent styles.
        var messages = Messages(editor, "VPCLIP", "PLOTSTYLE");
        Assert.Contains("This command works on a layout tab.", messages);
        Assert.Contains(messages, m => m.StartsWith("Plot styles are color-dependent"));
    }

    [Fact]
    public void PointCloudDensityAndCropStateReachTheirBodies()
    {
        string cloud = TempFile(".xyz");
        try
        {
            File.WriteAllText(cloud, "0 0 0\n1 0 0\n0 1 0\n");
            // The density is set to 50. The crop state S1 is stored under a document key that
            // starts with PCCROP: and ends with :S1, and the middle part is not checked.
            var editor = Run("POINTCLOUDATTACH", cloud, "1", "5,5", "POINTCLOUDDENSITY", "50", "POINTCLOUDCROPSTATE", "5,5", "Save", "S1");
            Assert.Equal(50, editor.Variables.GetInt("POINTCLOUDDENSITY"));
            Assert.Contains(editor.Document.Variables.Keys, k => k.StartsWith("PCCROP:") && k.EndsWith(":S1"));
        }
        finally { File.Delete(cloud); }
    }

    [Fact]
    public void BlockAuthoringSetsTheCycleAndTableAndDynPropMovesTheLine()
    {
        // The line becomes block BK. In the block editor a linear parameter DIST spans 0,0 to 4,0,
        // and the other answers take defaults plus sTart. Cancel drops whatever prompt is left.
        var editor = Run("LINE", "0,0", "4,0", "", "-BLOCK", "BK", "0,0", "ALL", "", "-BEDIT", "BK",
            "BPARAMETER", "Linear", "0,0", "4,0", "", "", "DIST", "sTart", "", "", "");
        editor.Cancel();
        // BACTION ties a Move action to DIST over everything, and BCYCLEORDER must report DIST in
        // the grip cycle.
        Assert.Contains("Grip cycle: DIST", Messages(editor, "BACTION", "DIST", "Move", "4,0", "ALL", "", "", "BCYCLEORDER", "DIST", "1"));
        Assert.Contains("Columns: DIST", Messages(editor, "BTABLE", "2,2", "DIST", "1", ""));
        // BK is inserted at 10,10, so the line starts there. DYNPROP raises DIST from 4 to 6, and
        // the Move action shifts the line by the difference of 2, so after EXPLODE its start is
        // 12,10.
        Messages(editor, "BCLOSE", "-INSERT", "BK", "10,10", "1", "1", "0", "DYNPROP", "12,10", "DIST", "6", "EXPLODE", "L", "");
        Assert.Equal(new CadPoint(12, 10), Assert.Single(editor.Document.Entities).Points[0]);
    }
}
