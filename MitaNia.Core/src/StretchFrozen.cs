namespace MitaNia.Core;

/// <summary>A STRETCH member held while the command runs: where the original sat in the space,
/// the original itself, and the target built on its copy.</summary>
internal sealed record StretchFrozen(int Index, CadEntity Original, CadStretchTarget Target);
