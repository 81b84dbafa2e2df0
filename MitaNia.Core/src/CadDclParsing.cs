namespace MitaNia.Core;

using System.Collections.ObjectModel;

/// <summary>
/// A parsed DCL dialog definition. Each dialog is a tree of
/// column/row/box layout tiles and content tiles, with
/// attributes (key/label/value/mnemonic/alignment/...).
/// </summary>
public sealed class CadDclDocument
{
    /// <summary>
    /// The dictionary passed in is wrapped, not copied, so the caller must not change it
    /// afterwards.
    /// </summary>
    internal CadDclDocument(Dictionary<string, CadDclTile> dialogs, int characters)
    {
        // Lookup rules, such as case sensitivity of dialog names, come from the comparer of the
        // dictionary passed in.
        Dialogs = new ReadOnlyDictionary<string, CadDclTile>(dialogs);
        SourceCharacters = characters;
    }

    /// <summary>
    /// The named dialogs. Each is the dialog's root
    /// tile (the column or box the dialog definition opens with).
    /// </summary>
    public IReadOnlyDictionary<string, CadDclTile> Dialogs { get; }

    /// <summary>
    /// This records the length of the parsed source and is visible only inside the assembly.
    /// </summary>
    internal int SourceCharacters { get; }
}

/// <summary>
/// One DCL tile in a dialog's layout tree: <see cref="Type"/> is the
/// tile kind (<c>dialog</c>, <c>column</c>, <c>row</c>, <c>button</c>,
/// <c>edit_box</c>, <c>spacer</c>, <c>errtile</c>, ...),
/// <see cref="Attributes"/> the tile's <c>key = value</c> pairs, and
/// <see cref="Children"/> any nested tiles.
/// </summary>
public sealed class CadDclTile
{
    /// <summary>
    /// The attributes and children are wrapped as read-only views over the caller's collections, so
    /// later changes to those collections still show through.
    /// </summary>
    internal CadDclTile(string type, Dictionary<string, string> attributes, List<CadDclTile> children)
    {
        Type = type;
        Attributes = new ReadOnlyDictionary<string, string>(attributes);
        Children = children.AsReadOnly();
    }

    /// <summary>The tile keyword.</summary>
    public string Type { get; }

    /// <summary>
    /// The tile's <c>key =</c> identifier when one is given — the
    /// symbol an LSP's <c>(action_tile "key" ...)</c> or
    /// <c>(set_tile "key" ...)</c> addresses.
    /// </summary>
    public string? Key => Attributes.GetValueOrDefault("key");

    /// <summary>Attribute name → value pairs.</summary>
    public IReadOnlyDictionary<string, string> Attributes { get; }

    /// <summary>Nested tiles, in source order.</summary>
    public IReadOnlyList<CadDclTile> Children { get; }
}
