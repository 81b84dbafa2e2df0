namespace MitaNia.Core;

/// <summary>
/// A running REFEDIT session: the reference taken apart in place, the ids of the host objects
/// around it, and what the editor held before the session started so REFCLOSE can put it back.
/// </summary>
internal sealed class ReferenceEditState
{
    public CadEntity Reference { get; set; } = null!;
    public string Block { get; set; } = "";
    public int Index { get; set; }
    public HashSet<Guid> Host { get; set; } = [];
    public HashSet<Guid> OriginalHost { get; set; } = [];
    public HashSet<Guid> Reserved { get; set; } = [];
    public Dictionary<Guid, CadEntity> Added { get; set; } = [];
    public CadHistory History { get; set; } = null!;
    public bool Dirty { get; set; }
    public Guid? Layout { get; set; }
    public CadMatrix3D ToBlock { get; set; }
    public bool LockHost { get; set; }
    public bool Attributes { get; set; }
}
