/*
 * Provides the shared Run helper, which loads modules from the test output folder into a fresh
 * editor and submits each given line in order. It also declares the Modules collection, which
 * serialises every test that loads modules or redirects the console. The tests here check that the
 * module adds its commands, builds duct and electrical parts with the expected counts and layers,
 * and that a file that is not an assembly is reported without stopping the scan.
 */
using MitaNia.Core;
using Xunit;

namespace MitaNia.Tests.Mep;

/// <summary>Tests that load modules or redirect the console run one at a time.</summary>
[CollectionDefinition("Modules", DisableParallelization = true)]
public class ModulesCollection;

/// <summary>The Vector MEP module, loaded from VectorMEP/VectorMEP.dll beside the tests as the start loads it.</summary>
[Collection("Modules")]
public class MepTests
{
    /// <summary>
    /// Lines go to Submit one by one, so a test's array is its exact input sequence; FILEDIA is set
    /// to 0 before the first line.
    /// </summary>
    internal static CadEditor Run(params string[] lines)
    {
        // The list of load failures that LoadFrom returns is ignored here; the broken-module test
        // reads it.
        CadModules.LoadFrom(AppContext.BaseDirectory);
        var editor = new CadEditor(CadCore.EmptyDocument());
        editor.Variables.Set("FILEDIA", "0");
        foreach (string line in lines) editor.Submit(line);
        return editor;
    }

    /// <summary>
    /// An entity with no native part maps to "", so it matches none of the prefix counts.
    /// </summary>
    static List<string> Descriptions(CadEditor editor) =>
        editor.Document.Entities.Select(e => e.Native?.Description ?? "").ToList();

    [Fact]
    public void ModuleLoadsAndAddsItsCommands()
    {
        // Even with no input lines, Run still loads the modules, so their commands must already be
        // registered.
        var editor = Run();
        Assert.All(new[] { "VMPROJECT", "VMDUCT", "VMBOARD", "VMCABLE", "VMELCALC" }, name => Assert.True(editor.Commands.Contains(name), name));
    }

    [Fact]
    public void DuctRouteWithACornerGetsABend()
    {
        // One corner at (5000,0) splits the route into two duct pieces joined by a bend, and every
        // part lands on a VM-SA- layer.
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "5000,3000", "");
        var parts = Descriptions(editor);
        Assert.Equal(2, parts.Count(d => d.StartsWith("Vector MEP Duct")));
        Assert.Equal(1, parts.Count(d => d.StartsWith("Vector MEP Bend")));
        Assert.All(editor.Document.Entities, e => Assert.StartsWith("VM-SA-", e.Layer));
    }

    [Fact]
    public void CheckFindsTheOpenEndsAndTheBillOfMaterialsListsTheParts()
    {
        // A GUID name keeps parallel or repeated runs from sharing a CSV file.
        string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        var editor = Run("VMPROJECT", "", "VMDUCT", "0,0", "5000,0", "5000,3000", "");
        List<string> messages = [];
        // The subscription is made after Run, so only the messages from the commands below are
        // collected.
        editor.Message += messages.Add;
        // VMBOM's three prompts take the default answer, and the fourth line gives the CSV path.
        foreach (string line in new[] { "VMCHECK", "VMBOM", "", "", "", csv }) editor.Submit(line);
        // The three parts are two ducts and the bend; the two open ends are the route's start and
        // end.
        Assert.Contains(messages, m => m.Contains("Parts 3, Open end 2"));
        string bom = File.ReadAllText(csv);
        Assert.Contains("Duct", bom);
        Assert.Contains("Bend", bom);
    }

    [Fact]
    public void BoardAndCableMakeACircuitThatIsCalculated()
    {
        var editor = Run("VMPROJECT", "", "VMBOARD", "0,0", "", "", "VMCABLE", "0,0", "3000,0", "3000,2000", "", "");
        List<string> messages = [];
        editor.Message += messages.Add;
        editor.Submit("VMELCALC");
        Assert.Contains(messages, m => m.Contains("1 board(s), 1 circuit(s)"));
        Assert.Contains(messages, m => m.Contains("TE-1/1 CYY-F-3x2.5"));
        Assert.Contains(messages, m => m.Contains("TE-1: ") && m.Contains("Ik3 10 kA"));
    }

    [Fact]
    public void AModuleThatCannotLoadIsReportedAndTheScanGoesOn()
    {
        // The folder has the module layout: a subfolder holding a file of the same name, here a
        // text file named Broken.dll.
        string folder = Path.Combine(Path.GetTempPath(), "mitania-modules-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "Broken"));
        File.WriteAllText(Path.Combine(folder, "Broken", "Broken.dll"), "not an assembly");
        // The scan returns exactly one failure message and does not throw.
        Assert.StartsWith("Module Broken.dll not loaded:", Assert.Single(CadModules.LoadFrom(folder)));
    }
}
