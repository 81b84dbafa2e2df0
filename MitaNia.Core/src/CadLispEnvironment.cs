/*
 * Entity names pair a document token with an entity id, and picksets keep an ordered list of such
 * names for one document token. A pickset also keeps a hash set of the same entity ids, which
 * stops duplicates and answers lookups. Names compare on both guids. Pickset membership checks
 * only the entity id, so a name with another document token but the same id counts as present.
 */
namespace MitaNia.Core;

/// <summary>Stable non-serializable document identity plus an immutable entity id witness.</summary>
public sealed class CadLispEntityName
{
    internal Guid DocumentToken { get; }
    internal Guid EntityId { get; }
    internal CadLispEntityName(Guid documentToken, Guid entityId) { DocumentToken = documentToken; EntityId = entityId; }
    internal bool SameName(CadLispEntityName other) => DocumentToken == other.DocumentToken && EntityId == other.EntityId;
}

/// <summary>Ordered identity set; never a live scene pointer.</summary>
public sealed class CadLispPickset
{
    private readonly List<CadLispEntityName> members;
    /// <summary>
    /// Mirrors the entity ids held in members so that Add, Remove and Contains are hash lookups.
    /// Every change must update both collections together.
    /// </summary>
    private readonly HashSet<Guid> ids;
    internal Guid DocumentToken { get; }
    internal Guid SetId { get; } = Guid.NewGuid();
    public IReadOnlyList<CadLispEntityName> Members => members.AsReadOnly();
    public int Count => members.Count;
    /// <summary>
    /// Callers pass names with distinct ids: the list copies every entry it is given, while the set
    /// keeps each id only once.
    /// </summary>
    internal CadLispPickset(Guid documentToken, IReadOnlyList<CadLispEntityName> names) {
        DocumentToken = documentToken; members = [.. names]; HashSet<Guid> set = [];
        foreach (Guid id in names.Select(n => n.EntityId)) set.Add(id);
        ids = set;
    }
    internal bool Add(CadLispEntityName name) { if (!ids.Add(name.EntityId)) return false; members.Add(name); return true; }
    /// <summary>
    /// RemoveAll clears every list entry with that id, so the list and the set stay in step.
    /// </summary>
    internal bool Remove(CadLispEntityName name) { if (!ids.Remove(name.EntityId)) return false; members.RemoveAll(m => m.EntityId == name.EntityId); return true; }
    internal bool Contains(CadLispEntityName name) => ids.Contains(name.EntityId);
}
