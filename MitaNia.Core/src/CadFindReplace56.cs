/*
 * Searches drawing text with a regex built from the find string and options, and rewrites matched
 * text in copies of entities. Find walks the entities that Candidates yields, filters them by
 * selection and visibility, and records one match per text, dimension, leader, table cell or
 * attached attribute. Replace rebuilds the same pattern, groups the matches by entity id, edits a
 * copy of each editable entity, and swaps the copies into their lists only after editor.Capture,
 * then calls MarkModified. Replace needs the find string and options that Find used, because it
 * finds attributes again by tag and by their text at search time.
 */
using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>
/// Find & Replace across drawing text: model space plus every layout,
/// with whole word / Match case / wildcards scope, text + attribute results.
/// </summary>
public static class CadFindReplace56
{
    public static Regex Pattern(string find, CadFindOptions options)
    {
        // Wildcard characters become regex pieces and every other character is escaped, so "A?#"
        // becomes "A.[0-9]".
        string p = options.Wildcards
            ? string.Concat(find.Select(c => c switch { '*' => ".*", '?' => ".", '#' => "[0-9]", '@' => "[A-Za-z]", _ => Regex.Escape(c.ToString()) }))
            : Regex.Escape(find);
        // The lookarounds only demand that no word character touches the match, so a find string
        // that starts or ends with punctuation still matches, where \b would need a word boundary
        // there.
        if (options.WholeWords) p = @"(?<![\w])" + p + @"(?![\w])";
        // Matching that runs past one second throws RegexMatchTimeoutException.
        return new Regex(p, (options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase)
            | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    private static IEnumerable<(CadEntity E, string Scope)> Candidates(
        CadEditor editor, CadFindOptions options, IReadOnlySet<Guid>? selection)
    {
        CadDocument document = editor.Document;
        // CurrentSpace leaves out model space only when a layout is active; with no active layout,
        // model space is searched.
        bool currentOnly = options.Scope == CadFindScope.CurrentSpace && document.ActiveLayoutId != null;

        if (!currentOnly)
        {
            foreach (CadEntity entity in document.Entities)
                yield return (entity, "Model");
        }

        foreach (CadLayout layout in document.Layouts)
        {
            // Under the other scopes, only the active layout's entities get through.
            if (options.Scope != CadFindScope.EntireDrawing && options.Scope != CadFindScope.SelectedObjects
                && layout.Id != document.ActiveLayoutId) continue;
            foreach (CadEntity entity in layout.Entities)
                yield return (entity, layout.Name);
        }
    }

    public static List<CadFindMatch> Find(CadEditor editor, string find, CadFindOptions options,
        IReadOnlySet<Guid>? selection = null)
    {
        var matches = new List<CadFindMatch>();
        // An empty find string gives no matches rather than matching all text.
        if (string.IsNullOrEmpty(find)) return matches;
        var pattern = Pattern(find, options);

        foreach ((CadEntity entity, string scope) in Candidates(editor, options, selection))
        {
            // With SelectedObjects and a null selection, every entity is skipped.
            if (options.Scope == CadFindScope.SelectedObjects && selection?.Contains(entity.Id) != true) continue;
            if (options.IgnoreHidden && !editor.IsVisible(entity)) continue;

            switch (entity.Kind)
            {
                case EntityKind.Text:
                    // Attribute definitions are searched when Attributes is on, even if Text is
                    // off.
                    if (options.Text || (entity.IsAttributeDefinition && options.Attributes))
                    {
                        if (pattern.IsMatch(entity.Text))
                            matches.Add(new CadFindMatch(entity.Id, scope,
                                entity.IsAttributeDefinition ? "Attribute Definition"
                                    : entity.IsMText ? "Mtext" : "Text",
                                entity.Text, null, -1));
                    }
                    break;
                // If the guard fails, no case runs, but the attached-attribute check below still
                // does.
                case EntityKind.Dimension or EntityKind.Leader when options.Dimensions && pattern.IsMatch(entity.Text):
                    matches.Add(new CadFindMatch(entity.Id, scope,
                        entity.Kind == EntityKind.Dimension ? "Dimension" : "Leader", entity.Text, null, -1));
                    break;
                case EntityKind.Table when options.Tables:
                    CadTable? table = entity.Table;
                    // The cell index is stored so that Replace edits the same cell again.
                    if (table != null)
                        for (int i = 0; i < table.Cells.Count; i++)
                            if (pattern.IsMatch(table.Cells[i].Text))
                                matches.Add(new CadFindMatch(entity.Id, scope, "Table",
                                    table.Cells[i].Text, null, i));
                    break;
            }

            // Attached attributes are checked for any entity kind and reported under the owning
            // entity's id, with their tag.
            if (options.Attributes && entity.Native?.Attached is { Count: > 0 } attached)
            {
                foreach (CadEntity attr in attached.Where(a => a.AttributeTag != null && pattern.IsMatch(a.Text)))
                    matches.Add(new CadFindMatch(entity.Id, scope, $"Attribute ({attr.AttributeTag})",
                        attr.Text, attr.AttributeTag, -1));
            }
        }
        return matches;
    }

    /// <summary>
    /// Replace the given matches, each through the find pattern with the replacement taken
    /// literally. Entities that are not editable are skipped (reported).
    /// </summary>
    public static int Replace(CadEditor editor, IReadOnlyList<CadFindMatch> matches, string find,
        string replacement, CadFindOptions options, out int skipped)
    {
        skipped = 0;
        if (matches.Count == 0) return 0;
        Regex pattern = Pattern(find, options);
        // Each "$" is doubled, so a replacement such as "$1" goes in as written and not as a group
        // reference.
        string Apply(string text) => pattern.Replace(text, replacement.Replace("$", "$$")); // literal $ in replacement

        CadDocument document = editor.Document;
        // Each edit keeps its list and index, so the copy can later be put back in the same place.
        var spaces = new List<List<CadEntity>> { document.Entities };
        spaces.AddRange(document.Layouts.Select(l => l.Entities));

        var byEntity = matches.GroupBy(m => m.EntityId).ToDictionary(g => g.Key, g => g.ToList());
        var edits = new List<(List<CadEntity> Space, int Index, CadEntity New)>();
        int count = 0;

        foreach (List<CadEntity> space in spaces)
            for (int i = 0; i < space.Count; i++)
            {
                if (!byEntity.TryGetValue(space[i].Id, out List<CadFindMatch>? entityMatches)) continue;
                CadEntity entity = space[i];
                // The skipped count grows by the number of matches, not by one per entity.
                if (!editor.IsEditable(entity)) { skipped += entityMatches.Count; continue; }
                // Edits go into a copy, and the stored entity is not replaced until after Capture.
                CadEntity replaced = Geometry.Copy(entity, true);

                foreach (CadFindMatch match in entityMatches)
                {
                    if (match.AttributeTag != null && replaced.Native != null)
                    {
                        var attached = replaced.Native.Attached.ToList();
                        // If the attribute's text has changed since Find ran, no entry is found,
                        // and the match is passed over without being counted.
                        int ai = attached.FindIndex(a => a.AttributeTag == match.AttributeTag && a.Text == match.Text);
                        if (ai < 0) continue;
                        CadEntity attr = Geometry.Copy(attached[ai], true);
                        attr.Text = Apply(attr.Text);
                        attached[ai] = attr;
                        replaced.Native.Attached = attached;
                        count++;
                        continue;
                    }
                    if (match.Cell >= 0 && replaced.Table != null && match.Cell < replaced.Table.Cells.Count)
                    {
                        replaced.Table.Cells[match.Cell].Text = Apply(replaced.Table.Cells[match.Cell].Text);
                        count++;
                        continue;
                    }
                    // An attribute match on a copy without Native data falls through here and is
                    // not counted.
                    if (match.AttributeTag == null && match.Cell < 0)
                    {
                        replaced.Text = Apply(replaced.Text);
                        count++;
                    }
                }
                edits.Add((space, i, replaced));
            }

        // When nothing was changed, Capture is not called and no list is changed.
        if (count == 0) return 0;
        editor.Capture();
        // Each list slot now holds its edited copy, swapped in only after Capture has run.
        foreach ((List<CadEntity> Space, int Index, CadEntity New) in edits) Space[Index] = New;
        editor.MarkModified();
        // The count is the number of matches applied. One match whose text holds "a a" has both
        // occurrences replaced but still adds one.
        return count;
    }
}
