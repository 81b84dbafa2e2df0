namespace MitaNia.Core;


/// <summary>AutoLISP-tyyppi-, argumentti- tai arviointirajavirhe.</summary>
public sealed class CadLispException(string message, Exception? inner = null)
    : Exception(message, inner);
