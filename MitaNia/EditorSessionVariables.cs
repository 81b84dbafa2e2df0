using MitaNia.Core;

namespace MitaNia;

/// <summary>The LISP session variables (GRIDMODE, SNAPMODE, ORTHOMODE, OSMODE, DYNMODE, MENUBAR) over
/// the editor's own system variables; DYNMODE's stored -3..3 reads as its sign, the -1, 0 or 1 LISP allows.</summary>
public sealed class EditorSessionVariables(CadEditor editor) : ICadLispSessionVariables
{
    public int Read(CadLispSessionVariable variable) =>
        variable == CadLispSessionVariable.DynamicMode ? Math.Sign(editor.Variables.GetInt("DYNMODE")) : editor.Variables.GetInt(Name(variable));
    public void Write(CadLispSessionVariable variable, int value, CancellationToken cancellationToken) => editor.Variables.Set(Name(variable), value);
    static string Name(CadLispSessionVariable variable) => variable == CadLispSessionVariable.DynamicMode ? "DYNMODE" : variable.ToString().ToUpperInvariant();
}
