/*
 * Pairs a double Parameter with a CadPoint as one immutable, value-compared intersection result.
 */
namespace MitaNia.Core
{
    public readonly record struct CadLineIntersection(double Parameter, CadPoint Point);
}
