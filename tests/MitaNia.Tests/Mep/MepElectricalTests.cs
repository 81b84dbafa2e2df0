/*
 * Drives the Vector MEP electrical, schematic and control-diagram commands through a fresh editor,
 * then checks the messages raised and the entities left in the document. Each test builds its
 * drawing with Run from MepTests, often starting from one of the two shared input arrays, and
 * passes further lines to EditorTests.Messages, whose returned list the assertions read. Drawn
 * parses the object count out of the single schematic message in such a list. The class sits in
 * the Modules collection, so it never runs alongside the other module-loading or
 * console-redirecting tests.
 */
using MitaNia.Core;
using System.Text.RegularExpressions;
using MitaNia.Tests.Core;
using Xunit;
using static MitaNia.Tests.Mep.MepTests;

namespace MitaNia.Tests.Mep;

/// <summary>The Vector MEP electrical, schematic and Circuit Designer commands, typed as a user types them.</summary>
[Collection("Modules")]
public class MepElectricalTests
{
    /// <summary>A project with switchboard TE-1 at the origin and a circuit TE-1/1 to (3000,2000).</summary>
    static readonly string[] BoardWithACircuit =
        ["VMPROJECT", "", "VMBOARD", "0,0", "", "", "VMCABLE", "0,0", "3000,0", "3000,2000", "", ""];

    /// <summary>Two plain blocks at (3000,0) and (6000,0) made detectors on the security system.</summary>
    static readonly string[] TwoDetectors =
    [
        "CIRCLE", "0,0", "50", "BLOCK", "B1", "0,0", "ALL", "", "ERASE", "ALL", "",
        "INSERT", "B1", "3000,0", "", "", "", "INSERT", "B1", "6000,0", "", "", "",
        "VMPROJECT", "", "VMELBLOCK", "ALL", "", "Detector", "SEC", "",
    ];

    /// <summary>The object count in "schematic of TE-1 drawn (N object(s)...".</summary>
    static int Drawn(List<string> messages) =>
        int.Parse(Regex.Match(messages.Single(m => m.Contains("schematic of TE-1 drawn")), @"\((\d+) object").Groups[1].Value);

    /// <summary>
    /// The schematic is checked by entity counts: each drawing must add exactly the number of
    /// objects its own message reports.
    /// </summary>
    [Fact]
    public void SchematicOfTheBoardIsDrawnAndRedrawnInPlace()
    {
        var editor = Run(BoardWithACircuit);
        // The count taken before any schematic is the baseline for both comparisons below.
        int before = editor.Document.Entities.Count;
        // The empty line and the point answer VMSCHEMA's prompts; Drawn then reads the "(N object"
        // figure from the one matching message.
        int first = Drawn(EditorTests.Messages(editor, "VMSCHEMA", "", "20000,0"));
        Assert.Equal(before + first, editor.Document.Entities.Count);
        // Both the spare-circuit command and the redraw go into one batch, and Drawn uses Single,
        // so only one schematic message may appear in it.
        var messages = EditorTests.Messages(editor, "VMSCHEMASPARE", "", "2", "", "", "", "VMSCHEMA", "");
        Assert.Contains(messages, m => m.Contains("replacing the previous one"));
        // The spare circuits add rows, and the previous drawing is gone.
        Assert.True(Drawn(messages) > first);
        // Comparing against before plus the new count, not before plus both counts, proves the
        // first schematic was removed rather than kept beside the new one.
        Assert.Equal(before + Drawn(messages), editor.Document.Entities.Count);
    }

    /// <summary>
    /// A contactor at (100,100) and a PLC output at (100,130) are joined by one wire running from
    /// (100,125) to (100,110).
    /// </summary>
    [Fact]
    public void ControlPageWithAContactorAndAPlcOutputIsCheckedAndListed()
    {
        var editor = Run("VMPROJECT", "", "VMCDPAGE", "", "", "", "0,0",
            "VMCDCONTACTOR", "", "100,100", "",
            "VMCDPLC", "Output", "", "", "100,130", "",
            "VMCDWIRE", "100,125", "100,110", "", "");
        // The check and the I/O list run in one batch; the empty line answers VMCDIOLIST's prompt.
        var messages = EditorTests.Messages(editor, "VMCDCHECK", "VMCDIOLIST", "");
        Assert.Contains(messages, m => m.EndsWith("K1:A2 not connected"));
        Assert.Contains("Vector MEP: 1 problem(s) in the control diagram, marked on VM-CD-CHECK.", messages);
        // The I/O row ties output Q0.0 to K1:A1, so the wire joins the PLC output to A1, and the
        // single reported problem is the other coil terminal, A2.
        Assert.Contains(messages, m => m.StartsWith("  A1 | Q0.0 | Output | K1:A1"));
    }

    /// <summary>
    /// The tray path has two straight runs and one corner at (7000,1000), and the cable between the
    /// boards is laid onto it.
    /// </summary>
    [Fact]
    public void OverFilledTrayRunIsWidenedWithItsBend()
    {
        // A 20×10 tray along y = 1000 turning up at x = 7000; the cable between two boards is routed onto it.
        var editor = Run("VMPROJECT", "", "VMBOARD", "0,0", "", "", "VMBOARD", "6000,0", "", "",
            "VMTRAY", "", "20", "10", "2800", "-500,1000", "7000,1000", "7000,3000", "",
            "VMCABLE", "0,0", "6000,0", "", "", "VMCABLEROUTE", "", "1200");
        // The fill report runs before and after VMTRAYSIZE, so the pair of fill messages shows the
        // state both before and after widening.
        var messages = EditorTests.Messages(editor, "VMCABLEFILL", "VMTRAYSIZE", "VMCABLEFILL", "VMCHECK");
        Assert.Contains(messages, m => m.StartsWith("  20×10 TR: 1 cable(s)") && m.EndsWith("OVER"));
        Assert.Contains("Vector MEP: 2 cable route piece(s), 1 over their fill limit (selected).", messages);
        // Three pieces are widened while the fill counts two route pieces, which matches the bend
        // being widened along with the run.
        Assert.Contains("Vector MEP: 3 cable route piece(s) widened to their fill.", messages);
        Assert.Contains("Vector MEP: 2 cable route piece(s), 0 over their fill limit (selected).", messages);
        // VMCHECK's "Mismatch 0" confirms that the widened pieces still fit together after the
        // resize.
        Assert.Contains(messages, m => m.Contains("Mismatch 0"));
    }

    [Fact]
    public void CircuitManagerAnswerIsWrittenBackAndRenumberingCloses()
    {
        // VMCIRCMAN's answers pick circuit 1, renumber it 7, and set the "Office" text, a 16 A
        // rating and cable CYY-F-3x1.5.
        var editor = Run([.. BoardWithACircuit, "VMCIRCMAN", "1", "7", "", "Office", "", "16", "", "CYY-F-3x1.5", ""]);
        // The first listing shows TE-1/7; VMCIRCRENUM then closes the gap back to TE-1/1, and the
        // second listing confirms it.
        var messages = EditorTests.Messages(editor, "VMCIRCUITS", "VMCIRCRENUM", "", "", "VMCIRCUITS");
        Assert.Contains(messages, m => m.StartsWith("  TE-1/7 P:") && m.EndsWith("CYY-F-3x1.5"));
        Assert.Contains("Vector MEP: 1 circuit(s) renumbered, 0 device(s) updated.", messages);
        Assert.Contains(messages, m => m.StartsWith("  TE-1/1 P:"));
        // A fresh VMCIRCMAN listing shows that the answers were written to the circuit itself:
        // rating, cable and text all survive the renumbering.
        Assert.Contains("  TE-1/1 LI MCB-B 16 A CYY-F-3x1.5 L1 \"Office\" 0 device(s)", EditorTests.Messages(editor, "VMCIRCMAN", ""));
    }

    [Fact]
    public void FeederOfAnotherBoardReachesADeviceAndAnEmptyCircuitDoesNot()
    {
        // A second board at (0,6000) fed by a cable from TE-1 becomes circuit TE-1/2, the feeder
        // of TE-2.
        var editor = Run([.. BoardWithACircuit, "VMBOARD", "0,6000", "", "", "VMCABLE", "0,0", "0,6000", "", ""]);
        var messages = EditorTests.Messages(editor, "VMCIRCUITS");
        Assert.Contains(messages, m => m.StartsWith("  TE-1/2 P: 0 device(s) → TE-2,"));
        // Matching a one-element array proves that only TE-1/1 is flagged; the feeder lists 0
        // devices yet is not flagged, because it reaches board TE-2.
        Assert.Equal(new[] { "  ! Circuit: circuit TE-1/1 reaches no device" }, messages.Where(m => m.Contains("reaches no device")).ToArray());
    }

    [Fact]
    public void BusDevicesGetAddressesAlongTheRun()
    {
        // The host at (0,3000) and two BUS-2x2x0.8 cables form one chain: host, then the detector
        // at 3000, then the one at 6000.
        var editor = Run([.. TwoDetectors, "VMHOSTS", "0,3000", "", "SEC", "",
            "VMCABLE", "0,3000", "3000,0", "", "BUS-2x2x0.8", "VMCABLE", "3000,0", "6000,0", "", "BUS-2x2x0.8"]);
        var messages = EditorTests.Messages(editor, "VMBUSADDR", "");
        Assert.Contains("Vector MEP: 2 bus address(es) written.", messages);
        // Entities carrying VECTORMEPBUSADDR data are sorted by the X of their bounds centre, so
        // the detector at 3000 comes first; element [1] of the data holds the address.
        var addressed = editor.Document.Entities.Where(e => CadXData.Get(editor.Document, e.Id, "VECTORMEPBUSADDR") is not null)
            .OrderBy(e => Geometry.Bounds(e).Center.X).Select(e => CadXData.Get(editor.Document, e.Id, "VECTORMEPBUSADDR")![1].Value);
        // Along the run, the addresses step from 1.1.1 at the nearer detector to 1.1.2 at the
        // farther one.
        Assert.Equal(new[] { "1.1.1", "1.1.2" }, addressed.ToArray());
    }

    [Fact]
    public void HvacEquipmentGetsOnePowerPoint()
    {
        // The fan block is a circle of radius 300, inserted at (5000,5000), so VMPRODUCT's point
        // (5300,5000) lies on its edge.
        var editor = Run("CIRCLE", "0,0", "300", "BLOCK", "FANB", "0,0", "ALL", "", "ERASE", "ALL", "",
            "INSERT", "FANB", "5000,5000", "", "", "", "VMPROJECT", "", "VMPRODUCT", "5300,5000", "Fan", "Roof fan", "RF1", "RF1", "250", "400",
            "VMINSTALL", "RF1", "8000,5000");
        // VMHVACPOWER runs twice; the second run places nothing, since the equipment already has
        // its power point.
        var messages = EditorTests.Messages(editor, "VMHVACPOWER", "", "VMHVACPOWER", "");
        Assert.Equal(new[] { "Vector MEP: 1 power point(s) placed for HVAC equipment.", "Vector MEP: 0 power point(s) placed for HVAC equipment." },
            messages.Where(m => m.Contains("power point(s)")).ToArray());
        // Exactly one power-consumer entity exists after both runs, named for RF1's supply.
        Assert.Single(editor.Document.Entities, e => e.Native?.Description == "Vector MEP Power Consumer · Supply of RF1 · P");
    }
}
