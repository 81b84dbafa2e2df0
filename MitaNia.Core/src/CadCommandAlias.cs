namespace MitaNia.Core;

/// <summary>One command of a helper's command table, looked up by its alias (the Assist commands).</summary>
public sealed class CadCommandAlias
{
}
