/*
 * Holds a path, an optional insertion point, a scale (default 1) and a layer mode (default 1).
 */
namespace MitaNia.Core;

public sealed record CadDgnImport56(string Path, CadPoint? Insertion = null, double Scale = 1, int LayerMode = 1);
