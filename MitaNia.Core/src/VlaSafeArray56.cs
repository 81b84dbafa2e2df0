/*
 * Record wrapping a read-only list of lisp values, printed as a fixed tag.
 */
namespace MitaNia.Core;

internal sealed record VlaSafeArray56(IReadOnlyList<CadLispValue> Items)
{
	public override string ToString() => "#<safearray...>";
}
