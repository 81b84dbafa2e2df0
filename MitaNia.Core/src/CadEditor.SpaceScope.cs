namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>Ends one <see cref="ModelSpaceScope"/>: disposing it takes back its increment.</summary>
    private sealed class SpaceScope(CadEditor editor) : IDisposable
    {
        public void Dispose() => editor._modelSpaceScope--;
    }
}
