/*
 * Each test types a script of command lines into a fresh editor through Run from EditorTests, then
 * checks what the keyword's branch left behind: a named group in the document, or a parameter in
 * the block editor's session.
 */
using MitaNia.Core;
using Xunit;
using static MitaNia.Tests.Core.EditorTests;

namespace MitaNia.Tests.Core;

/// <summary>A typed keyword answer carries the command on rather than ending it as a cancel.</summary>
public class KeywordTests
{
    [Fact]
    public void GroupCreateTypedMakesANamedGroup()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "GROUP", "CR", "g1", "ALL", "");
        var group = Assert.Single(editor.Document.Groups);
        // The name was typed as g1, and the test expects it to be stored as G1.
        Assert.Equal("G1", group.Name);
        Assert.Equal([editor.Document.Entities[0].Id], group.Members);
    }

    [Fact]
    public void BparameterTypeKeywordGoesOnToTheParameterPoints()
    {
        var editor = Run("LINE", "0,0", "10,0", "", "-BLOCK", "B1", "0,0", "ALL", "");
        // BPARAMETER needs an open block editor, so the block is built and opened first; the
        // parameter then shows up in DynamicSession.
        Assert.True(editor.TryOpenBlockEditor56("B1", out string reason), reason);
        foreach (string line in new[] { "BPARAMETER", "L", "0,0", "10,0" }) editor.Submit(line);
        var parameter = Assert.Single(editor.DynamicSession!.Parameters);
        Assert.Equal(new CadPoint(10, 0), parameter.End);
    }
}
