using MitaNia.Core;

namespace VectorMEP;

/// <summary>Records on an inserted product which catalog product and size it was placed with,
/// saved on the insertion itself.</summary>
public static class MepProductTag
{
    /// <summary>
    /// The registered application name that owns the tag's extended data on the insertion.
    /// </summary>
    public const string App = "VECTORMEPPRODUCT";

    /// <summary>
    /// The record layout is fixed: a version marker, then product id, user code and size, all as
    /// 1000 string records. Read depends on this order.
    /// </summary>
    public static void Write(CadDocument document, CadEntity entity, MepProduct product, MepProductVariant variant)
        => CadXData.Set(document, entity.Id, App,
        [
            (1000, "VMPROD1"),
            (1000, product.Id),
            (1000, product.UserCode),
            (1000, variant.Size),
        ]);

    /// <summary>
    /// Returns null when the entity carries no tag, fewer than four records, or a marker other than
    /// the current version.
    /// </summary>
    public static (string Code, string UserCode, string Size)? Read(CadDocument document, CadEntity entity)
    {
        var list = CadXData.Get(document, entity.Id, App);
        return list is { Count: >= 4 } && list[0].Item2 == "VMPROD1"
            ? (list[1].Item2, list[2].Item2, list[3].Item2)
            : null;
    }
}
