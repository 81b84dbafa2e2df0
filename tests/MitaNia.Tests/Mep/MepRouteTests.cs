/*
 * Types Vector MEP commands into editors built by Run from MepTests and judges only what the
 * editor exposes. That means the entities' Native descriptions, the messages commands emit, and
 * the open ends VMCHECK reports. Corner is a shared start: a project with default answers, then an
 * L-shaped duct from 0,0 through 5000,0 to 5000,3000. Messages and OpenEnds submit commands of
 * their own into the same document, so they are called after the drawing steps. The Modules
 * collection keeps these tests from running in parallel with others in that collection.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Mep.MepTests;

namespace MitaNia.Tests.Mep;

/// <summary>The VM V&amp;P tab's routes, products, edits and calculations, typed into the editor with the
/// module loaded as the start loads it.</summary>
[Collection("Modules")]
public class MepRouteTests
{
    static readonly string[] Corner = ["VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "5000,3000", ""];

    static List<string> Messages(CadEditor editor, params string[] lines)
    {
        // The list is subscribed to Message only while the lines are submitted, then removed, so
        // later commands add nothing to it.
        List<string> messages = [];
        editor.Message += messages.Add;
        foreach (string line in lines) editor.Submit(line);
        editor.Message -= messages.Add;
        // Any message identical to one of the typed lines is left out, including a real message
        // that happens to match an input.
        return messages.Where(m => !lines.Contains(m)).ToList();
    }

    /// <summary>
    /// Entities without Native data give an empty string, so the list keeps one entry per entity
    /// and the prefix counts ignore them.
    /// </summary>
    static List<string> Descriptions(CadEditor editor) =>
        editor.Document.Entities.Select(e => e.Native?.Description ?? "").ToList();

    /// <summary>
    /// Matching is by prefix, so a kind such as "Duct" also counts any kind whose name begins with
    /// those letters.
    /// </summary>
    static int Count(CadEditor editor, string kind) => Descriptions(editor).Count(d => d.StartsWith("Vector MEP " + kind));

    // The open ends VMCHECK lists, as "x,y,z".
    static List<string> OpenEnds(CadEditor editor) =>
        Messages(editor, "VMCHECK").Where(m => m.Contains("open end at ")).Select(m => m[(m.IndexOf("open end at ") + 12)..]).ToList();

    [Fact]
    public void TerminalAtTheOpenEndIsCalculated()
    {
        // A terminal with the default product goes at the run's free end 5000,3000 with 150. The
        // pressure check below must not read 0 Pa, which shows the run was really calculated.
        var editor = Run([.. Corner, "VMINSTALL", "", "5000,3000", "150"]);
        Assert.Equal(1, Count(editor, "Air Terminal"));
        // Exactly one SA line must appear in the VMCALC output.
        var line = Assert.Single(Messages(editor, "VMCALC"), m => m.StartsWith("SA: "));
        Assert.StartsWith("SA: flow 150 m³/h, pressure ", line);
        Assert.DoesNotContain("pressure 0 Pa", line);
    }

    [Fact]
    public void SizesAreAppliedWithAReducerAtTheTerminal()
    {
        var editor = Run([.. Corner, "VMINSTALL", "", "5000,3000", "100"]);
        // With 100 instead of 150, the report names 3 parts resized. The counts show two ducts at
        // Ø125 and one reducer, and afterwards only the run's start 0,0 stays open.
        Assert.Contains(Messages(editor, "VMSIZE"), m => m.Contains("3 part(s) resized"));
        Assert.Equal(2, Descriptions(editor).Count(d => d.StartsWith("Vector MEP Duct · Ø125")));
        Assert.Equal(1, Count(editor, "Reducer"));
        Assert.Equal(["0,0,2700"], OpenEnds(editor));
    }

    [Fact]
    public void DrainFromAWashbasinFallsAndIsSized()
    {
        var editor = Run("VMPROJECT", "", "VMPIPEOPTIONS", "DR", "", "50", "300", "1", "VMINSTALL", "WASHBASIN", "0,0",
            "VMCONTINUE", "-100,0,520", "-600,0", "-600,-2000", "");
        // The first row counts the pipes, and every later row must carry a Branch 1 percentage.
        // The warning about a missing fall must not appear.
        var report = Messages(editor, "VMDRAINCALC");
        Assert.StartsWith("2 drain pipe(s)", report[0]);
        Assert.All(report.Skip(1), row => Assert.Contains("Branch 1 %", row));
        Assert.DoesNotContain(report, m => m.Contains("drains need a fall"));
    }

    [Fact]
    public void FloorHeatingZoneAndManifoldAreCalculated()
    {
        // The closed PLINE is a 5000 by 4000 rectangle, and 5000 × 4000 mm is 20 m², the area the
        // zone message reports. VMFHZONE picks it by its corner 500,500.
        var editor = Run("VMPROJECT", "", "VMFHMANIFOLD", "0,0", "", "", "", "",
            "PLINE", "500,500", "5500,500", "5500,4500", "500,4500", "C");
        Assert.Contains(Messages(editor, "VMFHZONE", "500,500", "", "", "", "", ""), m => m.StartsWith("Vector MEP: zone FH1, 20 m², spacing 250 mm, loop 85.98 m"));
        var report = Messages(editor, "VMFHCALC");
        Assert.StartsWith("1 zone(s), 1000 W of 1000 W", report[0]);
        Assert.Contains(report, m => m.Contains("FH1") && m.Contains("c/c 250") && m.Contains("85.98 m"));
    }

    [Fact]
    public void DraggingTheOpenEndGripContinuesTheRun()
    {
        var editor = Run(Corner);
        // The duct chosen is the one owning a grip with Y above 2999, the leg ending at 5000,3000.
        // The margin below 3000 lets a slightly rounded position still match.
        var last = editor.Document.Entities.First(e => e.Native?.Description.StartsWith("Vector MEP Duct") == true && CadModuleGrips.Get(editor.Document, e).Any(g => g.Position.Y > 2999));
        var grip = CadModuleGrips.Get(editor.Document, last).Single(g => g.Position.Y > 2999);
        // Command returns a nullable pair. The ! asserts it is present, and its input is typed
        // back exactly as given.
        var (command, input) = CadModuleGrips.Command(editor.Document, last, grip)!.Value;
        Assert.Equal("VMCONTINUE", command);
        // The run goes on straight to 5000,6000 and turns to 8000,6000. That adds two ducts and
        // one bend, giving 4 ducts and 2 bends, with the new free end at 8000,6000.
        foreach (string line in new[] { command, input, "5000,6000", "8000,6000", "" }) editor.Submit(line);
        Assert.Equal(4, Count(editor, "Duct"));
        Assert.Equal(2, Count(editor, "Bend"));
        Assert.Equal(["0,0,2700", "8000,6000,2700"], OpenEnds(editor));
    }

    [Fact]
    public void ARunTurningAtItsOpenEndKeepsTheDrawnDirection()
    {
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "", "VMCONTINUE", "5000,0,2700", "5000,3000", "");
        Assert.Equal(1, Count(editor, "Bend"));
        Assert.Equal(["0,0,2700", "5500,3000,2700"], OpenEnds(editor));
    }

    [Fact]
    public void ConnectJoinsEndsThatLieBehindEachOther()
    {
        // The two ducts end at 5000,0 and 3000,1000, which are offset in both X and Y. After
        // VMCONNECT only their far ends 0,0 and 3000,3000 stay open.
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "", "VMDUCT", "3000,3000", "3000,1000", "");
        Assert.Contains(Messages(editor, "VMCONNECT", "5000,0", "3000,1000"), m => m.Contains("part(s) connect the ends"));
        Assert.Equal(["0,0,2700", "3000,3000,2700"], OpenEnds(editor));
    }

    [Fact]
    public void DeviceConnectionPutsAReducerOnTheLargerEnd()
    {
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "", "VMINSTALL", "AHU-COMPACT", "-3000,0");
        // The device reports four open ends and just one is joined. The point checked below must
        // no longer be listed as open.
        Assert.Contains(Messages(editor, "VMDEVCONNECT", "-3000,0"), m => m.Contains("1 of 4 open end(s) of the device connected"));
        Assert.Equal(1, Count(editor, "Reducer"));
        Assert.DoesNotContain("-2100,-200,450", OpenEnds(editor));
    }

    [Fact]
    public void SplitAndGapCutAStraightPart()
    {
        // The split leaves two ducts but no new open end, since the halves stay joined.
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "", "VMSPLITSEG", "Point", "2500,0", "1000,0");
        Assert.Equal(2, Count(editor, "Duct"));
        Assert.Equal(["0,0,2700", "5000,0,2700"], OpenEnds(editor));
        foreach (string line in new[] { "VMGAP", "3000,0", "2500,0", "3500,0" }) editor.Submit(line);
        Assert.Equal(3, Count(editor, "Duct"));
        // Order sorts the strings, so the expected list is in text order rather than position
        // along the run.
        Assert.Equal(["0,0,2700", "2500,0,2700", "3500,0,2700", "5000,0,2700"], OpenEnds(editor).Order());
    }

    [Fact]
    public void MovingARunToANewHeightRisesToThePartsLeftInPlace()
    {
        // The checks show three bends and the free end at z 2000, while the start stays at 2700.
        var editor = Run([.. Corner, "VMMOVEZ", "5000,2000", "", "2000", "90"]);
        Assert.Equal(3, Count(editor, "Bend"));
        Assert.Equal(["0,0,2700", "5000,3000,2000"], OpenEnds(editor));
    }

    [Fact]
    public void CopiedBranchJoinsTheOpenEndAtItsHeight()
    {
        // The C window 1900,100 to 2100,2100 takes the first run's second leg. Base 1800,0 to
        // target 2000,5000 shifts it by 200,5000, so its end 2000,2000 lands at 2200,7000, and
        // 2000,5000 is no longer open.
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "2000,0", "2000,2000", "", "VMDUCT", "0,5000", "2000,5000", "",
            "VMCOPYBRANCH", "C", "1900,100", "2100,2100", "", "1800,0", "2000,5000", "");
        Assert.Equal(["0,0,2700", "0,5000,2700", "2000,2000,2700", "2200,7000,2700"], OpenEnds(editor).Order());
    }

    [Fact]
    public void DistributionBoxOutletsDoNotOverlap()
    {
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "", "VMDISTBOX", "5000,0", "2", "160");
        // Every open end except the duct start is an outlet. Y is parsed with the invariant
        // culture to match the dot-decimal text.
        var outlets = OpenEnds(editor).Where(p => p != "0,0,2700").Select(p => double.Parse(p.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.Equal(2, outlets.Count);
        // The outlets must be at least 210 apart in Y. On failure the message prints both values.
        Assert.True(Math.Abs(outlets[0] - outlets[1]) >= 160 + 50, string.Join(" ", outlets));
    }

    [Fact]
    public void NodesTakeFlowAndPressureFromTheLinkedDrawing()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mitania-nodes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string upperFile = Path.Combine(folder, "upper.dxf"), project = Path.Combine(folder, "p.vmproj");
        // The upper drawing: a riser down to node N1 feeding a terminal of 200 m³/h. The start saves
        // drawings through MitaNia.IO; the project file lists the drawing by its name.
        var upper = Run("VMPROJECT", "", "VMDUCT", "0,0", "3000,0", "", "VMINSTALL", "", "3000,0", "200", "VMRISER", "0,0", "0", "N1");
        // The document is named with the full path, and this drawing is saved before the project
        // is.
        upper.Document.Name = upperFile;
        MitaNia.IO.CadFileService.SaveWithReport(upper.Document, upperFile);
        foreach (string line in new[] { "VMPROJECT", "Save", project, "" }) upper.Submit(line);
        // The upper drawing has its node N1 but no link yet. The lower drawing, opening the same
        // project, has a riser named N1 that links to it.
        Assert.Equal("Vector MEP: 1 node(s), 0 linked.", Messages(upper, "VMNODES")[0]);
        var lower = Run("VMPROJECT", "Open", project, "", "VMDUCT", "0,0", "0,2000", "", "VMRISER", "0,2000", "3000", "N1");
        var nodes = Messages(lower, "VMNODES");
        Assert.Equal("Vector MEP: 1 node(s), 1 linked.", nodes[0]);
        Assert.Contains("upper.dxf 200 m³/h", nodes[1]);
        Assert.Contains(Messages(lower, "VMCALC"), m => m.StartsWith("SA: flow 200 m³/h") && m.Contains("index N1"));
        // The folder is only deleted if every assertion above passes.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ProductOnASystemTheProjectLacksIsStoredOnTheSystemOfItsLayer()
    {
        // VMDUCT keeps the typed code XYZ, which the project lacks, and a free fan takes it; the last VMDUCT puts SA back.
        var editor = Run("CIRCLE", "0,0", "300", "BLOCK", "FANB", "0,0", "ALL", "", "ERASE", "ALL", "",
            "INSERT", "FANB", "5000,5000", "", "", "", "VMPROJECT", "", "VMDUCT", "System", "XYZ", "",
            "VMPRODUCT", "5300,5000", "Fan", "Roof fan", "RF1", "RF1", "250", "400", "VMINSTALL", "RF1", "8000,5000",
            "VMDUCT", "System", "SA", "");
        var fan = Assert.Single(editor.Document.Entities, e => e.Native?.Description.StartsWith("Vector MEP RF1") == true);
        // Although the product was made while XYZ was current, the fan ends on system SA and layer
        // VM-SA-EQUIPMENT.
        Assert.Equal(("Vector MEP RF1 · Ø250 · SA", "VM-SA-EQUIPMENT"), (fan.Native!.Description, fan.Layer));
    }
}
