/*
 * Declares an empty public class with no fields, methods or behaviour.
 */
namespace MitaNia.Core;

public class Class1
{
}
