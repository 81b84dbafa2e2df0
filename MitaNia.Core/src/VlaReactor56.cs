/*
 * Holds a reactor's type, data and callbacks as lisp values. Only Data can be replaced, and every
 * reactor prints one fixed tag.
 */
namespace MitaNia.Core;

internal sealed class VlaReactor56(string type, CadLispValue data, CadLispValue callbacks) : VlaObject56
{
	public string Type { get; } = type;
	public CadLispValue Data { get; set; } = data;
	public CadLispValue Callbacks { get; } = callbacks;
	public override string Interface => "VLR-Miscellaneous-Reactor";
	public override string ToString() => "#<VLR-Miscellaneous-Reactor>";
}
