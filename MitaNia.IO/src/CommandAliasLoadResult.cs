using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>The status and caller-specific notice produced when editable aliases load.</summary>
public sealed record CommandAliasLoadResult(CadCommandAliases Aliases, string Notice);
