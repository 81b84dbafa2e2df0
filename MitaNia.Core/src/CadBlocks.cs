using System;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// Block definitions and references. A reference shares its block's definition
/// (<see cref="CadNativeObject.Definition"/>) and places it through a placement matrix, so redefining a
/// block is a single replacement of that definition for every reference of that name. Attribute values
/// are stored with the reference rather than inside the shared geometry.
/// </summary>
public static class CadBlocks
{
    /// <summary>
    /// Type tag that marks a native object as a block reference; IsReference and Count both test
    /// against it.
    /// </summary>
    public const string InsertType = "INSERT";

    public static CadBlock? Find(CadDocument document, string name)
    {
        // Block names compare without case, so "Door" and "DOOR" resolve to the same definition.
        return document.Blocks.FirstOrDefault(block => block.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsReference(CadEntity entity)
    {
        return entity.Kind == EntityKind.Native && entity.Native?.Type == InsertType;
    }

    public static bool IsReferenceTo(CadEntity entity, string name)
    {
        return IsReference(entity) && entity.Native!.Definition.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The block a dynamic reference resolves to: its "Block" value when that names a defined block.
    /// </summary>
    /// <remarks>The reference's own definition remains the fallback.</remarks>
    public static string EffectiveName56(CadDocument document, CadEntity reference)
    {
        // Without a "Block" value naming an existing block, the reference keeps its own definition
        // name.
        string current = reference.Native!.Definition.Name;
        return CadDynamicBlocks.Values(document, reference).TryGetValue("Block", out string? requested)
            && Find(document, requested) is not null
                ? requested
                : current;
    }

    public static bool IsValidName(string name, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255)
        {
            reason = "Invalid block name.";
            return false;
        }
        // Any one of these characters rejects the name; reason then lists the whole set.
        if (name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`']) >= 0)
        {
            reason = "Block names cannot contain < > / \\ \" : ; ? * | , = `.";
            return false;
        }
        return true;
    }

    public static CadBlock Create(string name, CadPoint basePoint, IEnumerable<CadEntity> objects, string description = "")
    {
        List<CadEntity> geometry = [];
        List<CadEntity> attributes = [];
        foreach (CadEntity source in objects)
        {
            // Copies are detached from their source so the definition does not follow later edits
            // to the picked objects.
            CadEntity copy = Geometry.Copy(source, false);
            copy.Source = null;
            // Only text flagged as an attribute definition becomes a template; every other entity,
            // including plain text, goes into the shared geometry.
            if (copy.Kind == EntityKind.Text && copy.IsAttributeDefinition)
            {
                attributes.Add(copy);
            }
            else
            {
                geometry.Add(copy);
            }
        }
        return new CadBlock
        {
            Name = name,
            Description = description,
            BasePoint = basePoint,
            Definition = new CadNativeDefinition { Name = name, Parts = geometry },
            AttributeDefinitions = attributes,
            Modified = true
        };
    }

    public static CadMatrix3D Placement(CadPoint insertion, double xScale, double yScale, double zScale, double rotation, CadPoint basePoint)
    {
        // Scale is folded into the rotated axes; with rotation 0 and xScale 2 the x axis is (2, 0,
        // 0).
        CadPoint xAxis = new(Math.Cos(rotation) * xScale, Math.Sin(rotation) * xScale, 0);
        CadPoint yAxis = new(-Math.Sin(rotation) * yScale, Math.Cos(rotation) * yScale, 0);
        // The translation applies first, moving the block's base point to the origin before
        // scaling, rotating and moving to the insertion point.
        return CadMatrix3D.FromFrame(insertion, xAxis, yAxis, new CadPoint(0, 0, zScale))
            * CadMatrix3D.Translation(new CadPoint(-basePoint.X, -basePoint.Y, -basePoint.Z));
    }

    public static CadEntity Reference(CadBlock block, CadPoint insertion, double xScale = 1, double yScale = 1, double zScale = 1, double rotation = 0,
        IReadOnlyDictionary<string, string>? values = null)
    {
        // The attributes are placed with the same matrix as the geometry, so they move with the
        // reference.
        CadMatrix3D matrix = Placement(insertion, xScale, yScale, zScale, rotation, block.BasePoint);
        CadNativeObject native = new()
        {
            Type = InsertType,
            Description = $"Block Reference \"{block.Name}\"",
            Definition = block.Definition,
            Placement = matrix.ToArray(),
            BasePoint = insertion,
            Attached = AttributeValues(block, matrix, values)
        };
        return new CadEntity { Kind = EntityKind.Native, Native = native };
    }

    /// <summary>Placed copies of the block's attribute definitions, filled with the given values by tag.</summary>
    public static List<CadEntity> AttributeValues(CadBlock block, CadMatrix3D placement,
        IReadOnlyDictionary<string, string>? values)
    {
        List<CadEntity> attributes = [];
        foreach (CadEntity definition in block.AttributeDefinitions)
        {
            CadEntity attribute = Geometry.TransformedCopy(definition, placement);
            // Each placed attribute gets a fresh Id, so two references of one block never share
            // attribute ids.
            attribute.Id = Guid.NewGuid();
            attribute.IsAttributeDefinition = false;
            attribute.AttributePrompt = null;
            // Tags missing from values keep the definition's default text.
            if (values is not null
                && definition.AttributeTag is { } tag
                && values.TryGetValue(tag, out string? value))
            {
                attribute.Text = value;
            }
            attributes.Add(attribute);
        }
        return attributes;
    }

    public static Dictionary<string, string> Values(CadEntity reference)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        if (reference.Native is { } native)
        {
            foreach (CadEntity attribute in native.Attached)
            {
                if (attribute.AttributeTag is { } tag)
                {
                    // On a duplicate tag the first attached attribute wins; later ones are
                    // ignored.
                    values.TryAdd(tag, attribute.Text);
                }
            }
        }
        return values;
    }

    /// <summary>Installs a definition, replacing by name; every reference of that name shares it.</summary>
    /// <returns>The number of references that now show the new definition.</returns>
    public static int Define(CadDocument document, CadBlock block)
    {
        CadBlock? existing = Find(document, block.Name);
        if (existing is not null)
        {
            // Replacing in place keeps the block's position in the list.
            document.Blocks[document.Blocks.IndexOf(existing)] = block;
        }
        else
        {
            document.Blocks.Add(block);
        }
        block.Modified = true;
        int updated = 0;
        foreach (CadEntity entity in AllEntities(document))
        {
            // Matching is by name, so every reference of a same-named block, whatever its case,
            // gets the new definition.
            if (IsReferenceTo(entity, block.Name))
            {
                // All matching references share one definition object rather than copies of it.
                entity.Native!.Definition = block.Definition;
                updated++;
            }
        }
        return updated;
    }

    public static IEnumerable<CadEntity> AllEntities(CadDocument document)
    {
        // Model-space entities come first, then each layout's entities in layout order.
        return document.Entities.Concat(document.Layouts.SelectMany(layout => layout.Entities));
    }

    /// <summary>Re-derives a reference's attribute parts after its definition (or base point) changed.</summary>
    /// <summary>Whether a name matches a wildcard specification (* ? # @ and comma lists).</summary>
    public static bool Matches(string specification, string? name) => name is not null && CadCommands.Wildcard(name, specification);

    /// <summary>Sets the text of a reference's attribute; answers whether it changed.</summary>
    public static bool SetValue(CadEntity reference, string tag, string value)
    {
        bool changed = false;
        foreach (CadEntity attribute in reference.Native?.Attached.Where(a => string.Equals(a.AttributeTag, tag, StringComparison.OrdinalIgnoreCase) && a.Text != value) ?? [])
        {
            attribute.Text = value;
            changed = true;
        }
        return changed;
    }

    /// <summary>In the attributes whose tag and value match the specifications, replaces
    /// <paramref name="old"/> by <paramref name="replacement"/>, or the whole value when
    /// <paramref name="old"/> is null; answers whether any changed.</summary>
    public static bool ReplaceText(CadEntity reference, string tagSpecification, string valueSpecification, string? old, string replacement)
    {
        bool changed = false;
        foreach (CadEntity attribute in reference.Native?.Attached.Where(a => Matches(tagSpecification, a.AttributeTag) && Matches(valueSpecification, a.Text)) ?? [])
        {
            string updated = old is null ? replacement : attribute.Text.Replace(old, replacement, StringComparison.Ordinal);
            if (updated == attribute.Text) continue;
            attribute.Text = updated;
            changed = true;
        }
        return changed;
    }

    public static void Synchronize(CadEntity reference, CadBlock block)
    {
        CadNativeObject? native = reference.Native;
        if (native is null)
        {
            return;
        }
        // Current values are read before Attached is replaced, so filled-in text survives the
        // rebuild.
        Dictionary<string, string> values = Values(reference);
        native.Attached = AttributeValues(block, native.WorldMatrix, values);
        // Parts built in world space are taken back through the inverse of the object's own
        // matrix; a singular matrix leaves them in world space.
        if (!native.Matrix.IsIdentity && native.Matrix.TryInvert(out CadMatrix3D inverse))
        {
            native.Attached = [.. native.Attached.Select(part => Geometry.TransformedCopy(part, inverse))];
        }
    }

    public static string UniqueName(CadDocument document, string prefix)
    {
        int counter = 1;
        // Counting starts at 1, so the first candidate is prefix + "1"; the loop ends at the first
        // unused name.
        while (true)
        {
            string candidate = prefix + counter;
            if (Find(document, candidate) is null)
            {
                return candidate;
            }
            counter++;
        }
    }

    /// <summary>How many times each named block is placed, counting array rows and columns and
    /// expanding nested definitions up to a depth cap.</summary>
    public static Dictionary<string, int> Count(CadDocument document)
    {
        Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
        void Visit(CadEntity entity, int depth, int multiplier)
        {
            // Nesting deeper than 32 stops counting, which keeps self-referencing definitions from
            // recursing without end.
            if (depth > 32 || entity.Native is not { } native)
            {
                return;
            }
            int copies = multiplier;
            if (native.Type == InsertType && native.Definition.Name.Length > 0)
            {
                copies *= Math.Max(1, native.Rows) * Math.Max(1, native.Columns);
                // An array reference counts rows times columns; zero or negative counts are
                // treated as 1, so 3 rows by 4 columns adds 12.
                counts[native.Definition.Name] = counts.GetValueOrDefault(native.Definition.Name) + copies;
            }
            foreach (CadEntity part in native.Definition.Parts)
            {
                Visit(part, depth + 1, copies);
            }
        }
        foreach (CadEntity entity in AllEntities(document))
        {
            Visit(entity, 0, 1);
        }
        return counts;
    }
}
