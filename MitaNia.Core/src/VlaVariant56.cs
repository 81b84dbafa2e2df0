/*
 * Wraps one lisp value as a variant, printed as a fixed tag.
 */
namespace MitaNia.Core;

internal sealed record VlaVariant56(CadLispValue Value)
{
	public override string ToString() => "#<variant>";
}
