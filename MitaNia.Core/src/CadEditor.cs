/*
 * Editor operations that change the active document outside the command loop. Most of them refuse
 * while a command is active, call Capture so the change forms an undo step, replace edited objects
 * with copies, and then call MarkModified. Variables, materials, lights, blocks, dynamic block
 * parameters, point clouds, DGN import and export, and annotation scales are handled here. A
 * second group tracks path arrays: RememberArrayPaths stores a copy of each path and whether the
 * array lies on it. After an edit, FollowArrayPaths rebuilds attached arrays whose path changed
 * shape and then refreshes that cache. Array item selection and parameter edits go through
 * CadArrays and leave the array object itself untouched when selecting.
 */
using System.Globalization;

namespace MitaNia.Core;

public sealed partial class CadEditor
{
    /// <summary>
    /// Document that the _arrayPaths cache was filled for. PathArrays clears the cache when the
    /// active document differs, so entries are never compared against another document's objects.
    /// </summary>
    private CadDocument? _arrayPathDocument;
    /// <summary>
    /// True while FollowArrayPaths replaces arrays. It makes RememberArrayPaths and any nested
    /// FollowArrayPaths return at once.
    /// </summary>
    private bool _followingPaths;
    private bool _draining;
    private bool _playbackPaused;
    private string? _repeatCommand;
    private Action<string>? _logWriter;
    private CircleInputMode _circleMode;
    private CadSystemVariables _variables;
    private CadCommandContext _script;
    private Task? _scriptTask;
    private CadInputRequest _request;
    private Action? _continuation;
    private CadInputResult _scriptResult;
    private bool _scriptCanceled;
    private CadPoint? _distanceFrom;
    private CadPoint _cursor;
    private (CadDocument Parent, CadHistory History, bool Dirty, string Name)? _blockEdit;
    private (CadDocument Document, HashSet<Guid> Known)? _visibilityKnown79;
    private HashSet<Guid>? _isolatedObjects;
    private bool _restoringLayers;
    private CadEntity? _propertyTemplate;
    private string? _queuedCommand;
    private CadEntity? _pendingTemplate;
    private (bool, CadPoint?)? _typedWindow;
    /// <summary>
    /// Undo history. OnlyAppendedSince reads its LastSnapshot, and TryEditArray calls its Capture
    /// directly.
    /// </summary>
    private CadHistory _history;
    private int _stage;
    private Guid? _cornerFirstId;
    private CadPoint _cornerFirstPick;
    private double _cornerFirstDistance;
    private double _cornerSecondDistance;
    private double? _linearDimensionAngle;
    private bool _awaitingDimensionAngle;
    private long _commandStarted;
    private bool _allEdges;
    private CadDocument? _hatchLinkDocument;
    private bool _followingBoundaries;
    private int _timingDepth;

    private const string LayerOptionPrompt =
        "Enter an option [?/Make/Set/New/Rename/ON/OFF/Color/Ltype/LWeight/TRansparency/MATerial/Plot/PStyle/Freeze/Thaw/LOck/Unlock/stAte/Description/rEconcile/Xref]:";

    private int _layerUndoCount;

    public const string LispInputCommand56 = "LISP";

    private bool _polygonCircumscribed;
    private ReferenceEditState? _referenceEdit;

    private int _modelSpaceScope;

    private (CadDocument Source, long Revision, Guid Viewport,
             HashSet<string> Invisible) _viewportFrozen;

    private CadSelectionIndex? _stretchIndex;
    private Dictionary<Guid, (int Index, CadEntity Copy, int Scope)>? _stretchLookup;
    private int _stretchWindows;
    private bool _stretchWindowRequested;
    private CadPoint? _stretchFirstCorner;

    private (CadDocument Document, CadHistory History, bool Writable,
             CadDynamicBlock Session, string Name)? _testBlock56;

    /// <summary>
    /// Reason returned by TryOpenBlockEditor56 when BLOCKEDITLOCK is 1.
    /// </summary>
    public const string BlockEditLocked56 =
        "The Block Editor is locked (BLOCKEDITLOCK = 1); set BLOCKEDITLOCK to 0 to edit block definitions.";

    /// <summary>Sets entries of the current document's variable
    /// dictionary.</summary>
    /// <param name="values">Variable to value; a null value deletes it.</param>
    public bool TrySetDocumentValues56(
        IReadOnlyDictionary<string, string> values, out string reason)
    {
        reason = "";
        // Refuses before Capture, so a refused call adds no undo step.
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        // One Capture before the loop makes all entries a single undo step. An empty dictionary
        // still captures, marks the document modified and returns true.
        Capture();
        foreach (var (key, value) in values)
        {
            if (value == null)
            {
                Document.Variables.Remove(key);
            }
            else
            {
                Document.Variables[key] = value;
            }
        }

        MarkModified();
        return true;
    }

    /// <summary>Sets system variables. Unknown names and real or angle
    /// values out of range are refused before anything changes and
    /// reported in <paramref name="reason"/>.</summary>
    public bool TrySetVariables56(
        IReadOnlyDictionary<string, string> values, out string reason)
    {
        reason = "";
        // The same active-command refusal as TrySetDocumentValues56, checked before any
        // validation.
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        // First pass: validates every entry before anything is captured or set, so an unknown name
        // or out-of-range number leaves the variables unchanged.
        foreach (var (name, text) in values)
        {
            if (!CadSystemVariables.Definitions.TryGetValue(
                    name, out var definition))
            {
                reason = $"Unknown variable {name}.";
                return false;
            }

            // Only Real and Angle variables are range-checked here. Other types are checked only
            // by Variables.TrySet in the second pass.
            if (definition.Type is CadVariableType.Real
                or CadVariableType.Angle)
            {
                // Parsing uses the invariant culture, so "2.5" is read as a number and "2,5"
                // fails. A failed parse gets the same "outside" message as a value beyond the
                // limits. Example: with limits 0 and 10, "12.5" gives "NAME: 12.5 is outside 0 –
                // 10."
                if (!double.TryParse(text, NumberStyles.Float,
                                     CultureInfo.InvariantCulture,
                                     out var number)
                    || number < definition.Minimum
                    || number > definition.Maximum)
                {
                    reason = $"{name}: {text} is outside " +
                             $"{definition.Minimum} – {definition.Maximum}.";
                    return false;
                }
            }
        }

        Capture();
        foreach (var (name, text) in values)
        {
            // The reason comes from TrySet. Entries set before a refused one stay set, and the
            // document is still marked modified.
            if (!Variables.TrySet(name, text, out reason))
            {
                MarkModified();
                return false;
            }
        }

        MarkModified();
        return true;
    }

    /// <summary>Saves a material as <c>MATERIAL:&lt;name in upper
    /// invariant&gt;</c>; the stored value carries the user-facing
    /// name.</summary>
    public bool TrySaveMaterial56(
        string name, IReadOnlyDictionary<string, string> properties,
        out string reason)
    {
        reason = "";
        // The name is trimmed first, so both the key and the stored name use the trimmed text.
        name = name.Trim();
        // Refuses an empty name, the name Global in any case, and any name containing '=', ';' or
        // '|'.
        if (name.Length == 0
            || name.Equals("Global", StringComparison.OrdinalIgnoreCase)
            || name.IndexOfAny(new[] { '=', ';', '|' }) >= 0)
        {
            reason = "Enter a material name (not Global, without = ; |).";
            return false;
        }

        // The properties are copied into a case-insensitive dictionary, so the "name" entry set
        // here replaces any "Name" or "NAME" key from the caller. Example: " Steel " is stored
        // under "MATERIAL:STEEL" with name "Steel".
        var normalized = new Dictionary<string, string>(
            properties, StringComparer.OrdinalIgnoreCase)
            {
                ["name"] = name
            };
        // Goes through TrySetDocumentValues56, so the active-command refusal and undo capture
        // apply. An existing material with the same upper-case key is overwritten.
        return TrySetDocumentValues56(
            new Dictionary<string, string>
            {
                ["MATERIAL:" + name.ToUpperInvariant()] =
                    CadRender.Format(normalized)
            },
            out reason);
    }

    /// <summary>Removes a material. Fails while an object or a layer
    /// still references it.</summary>
    public bool TryDeleteMaterial56(string name, out string reason)
    {
        reason = "";
        // Built the same way as the key in TrySaveMaterial56, from the trimmed name upper-cased
        // with the invariant culture.
        string key = name.Trim().ToUpperInvariant();
        // A material counts as in use when any MAT: (per object) or MATLAYER: entry holds the
        // trimmed name, compared without case. This check runs even while a command is active,
        // before TrySetDocumentValues56 refuses.
        if (Document.Variables.Any(p =>
            (p.Key.StartsWith("MAT:", StringComparison.OrdinalIgnoreCase)
             || p.Key.StartsWith(
                 "MATLAYER:", StringComparison.OrdinalIgnoreCase))
            && p.Value.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            reason = "The material is in use and cannot be deleted.";
            return false;
        }

        // A null value makes TrySetDocumentValues56 delete the key.
        return TrySetDocumentValues56(
            new Dictionary<string, string?>
            {
                ["MATERIAL:" + key] = null
            },
            out reason);
    }

    /// <summary>Assigns a material to objects. BYLAYER removes the
    /// assignment; anything else replaces it.</summary>
    public bool TryAssignMaterial56(
        IEnumerable<Guid> ids, string? material, out string reason)
    {
        // One key per object: "MAT:" plus the id in "N" format (32 hex digits, no hyphens).
        // ToDictionary throws on a repeated id, so ids must be distinct. BYLAYER in any case
        // becomes null, and so does a null material, which deletes the assignment.
        var changes = ids.ToDictionary(
            id => "MAT:" + id.ToString("N"),
            id => string.Equals(material, "BYLAYER", StringComparison.OrdinalIgnoreCase)
                ? null
                : material);
        // An empty id sequence is refused before anything is captured.
        if (changes.Count == 0)
        {
            reason = "Select objects first.";
            return false;
        }

        return TrySetDocumentValues56(changes, out reason);
    }

    /// <summary>Updates a light's editable properties.</summary>
    public bool TryUpdateLight56(
        Guid id, IReadOnlyDictionary<string, string> changes,
        out string reason)
    {
        reason = "";
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        // Searches model-space entities only, and only those CadRender.IsLight accepts.
        int index = Document.Entities.FindIndex(
            e => e.Id == id && CadRender.IsLight(e));
        if (index < 0)
        {
            reason = "The light no longer exists.";
            return false;
        }

        Capture();
        // The light is edited on a copy that then replaces the list entry, so the original object
        // is not modified.
        var copy = Geometry.Copy(Document.Entities[index], true);
        var properties = CadRender.Properties(copy.Text);
        // Each change overwrites or adds one property. Properties not named in changes keep their
        // parsed values.
        foreach (var (key, value) in changes)
        {
            properties[key] = value;
        }

        // The merged properties are formatted back into the copy's Text, which is where they were
        // read from.
        copy.Text = CadRender.Format(properties);
        Document.Entities[index] = copy;
        MarkModified();
        return true;
    }

    /// <summary>Removes entities by ID; absent IDs are ignored.</summary>
    public int RemoveEntities56(IEnumerable<Guid> ids)
    {
        // Returns 0 while a command is active, without capturing.
        if (ActiveCommand.Length > 0)
        {
            return 0;
        }

        var set = ids.ToHashSet();
        Capture();
        // Removes from model-space entities only. The return value counts what was actually
        // removed.
        int removed = Document.Entities.RemoveAll(e => set.Contains(e.Id));
        // Every requested id is dropped from Selection, found or not.
        foreach (var id in set)
        {
            Selection.Remove(id);
        }

        // Capture and MarkModified run even when nothing was removed.
        MarkModified();
        return removed;
    }

    /// <summary>Replaces a block's definition parts and points every
    /// insert of the old definition at the new one.</summary>
    public bool TryReplaceBlockParts56(
        string name, CadPoint basePoint, List<CadEntity> parts,
        out string reason)
    {
        reason = "";
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        var block = CadBlocks.Find(Document, name);
        // External references are reported as not found.
        if (block == null || block.XrefPath != null)
        {
            reason = $"Block \"{name}\" not found.";
            return false;
        }

        Capture();
        var old = block.Definition;
        // The new definition keeps the stored block's own name and uses the given base point and
        // parts.
        var replacement = CadBlocks.Create(block.Name, basePoint, parts)
            .Definition;
        block.Definition = replacement;
        block.Modified = true;
        // Inserts are matched by reference to the old definition object, not by name. An insert
        // whose definition is a different object with the same name is left as it is.
        foreach (var list in EntityLists56())
        {
            for (int i = 0; i < list.Count; i++)
            {
                var native = list[i].Native;
                if (native?.Definition is { } candidate
                    && ReferenceEquals(candidate, old))
                {
                    // Each matching insert is replaced by a copy pointing at the new definition.
                    // Invalidate is called on the copy's native data after the definition changes.
                    var copy = Geometry.Copy(list[i], true);
                    copy.Native!.Definition = replacement;
                    copy.Native.Invalidate();
                    list[i] = copy;
                }
            }
        }

        MarkModified();
        return true;
    }
    /// <summary>
    /// Opens the block editor on a named block and creates an empty block first if none exists. The
    /// checks run in order: active command, editor already open, BLOCKEDITLOCK, name validity,
    /// external reference, anonymous block.
    /// </summary>
    public bool TryOpenBlockEditor56(string name, out string reason)
    {
        reason = "";
        name = name.Trim();
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        if (InBlockEditor)
        {
            reason = "The block editor is already open.";
            return false;
        }

        // Only the value 1 locks the editor. Any other value lets editing proceed.
        if (Variables.GetInt("BLOCKEDITLOCK") == 1)
        {
            reason = BlockEditLocked56;
            return false;
        }

        if (!CadBlocks.IsValidName(name, out reason))
        {
            return false;
        }

        var existing = CadBlocks.Find(Document, name);
        if (existing is { XrefPath: not null })
        {
            reason =
                $"\"{existing.Name}\" is an external reference; edit it with REFEDIT or open its drawing.";
            return false;
        }
        // A block counts as anonymous by its flag or by a name starting with '*'.
        if (existing != null
            && (existing.Anonymous || existing.Name.StartsWith('*')))
        {
            reason = $"\"{existing.Name}\" is an anonymous block and cannot be edited.";
            return false;
        }

        // Capture the new empty block separately before entering so it has its
        // own undo step.
        if (existing == null)
        {
            Capture();
            existing = new CadBlock { Name = name, Definition = new CadNativeDefinition { Name = name }, Modified = true };
            Document.Blocks.Add(existing);
            MarkModified();
        }

        // Whether the block was found or just created, editing begins with BeginBlockEdit. The
        // success text is both returned in reason and sent to Message.
        BeginBlockEdit(existing);
        reason = $"Block Editor: \"{existing.Name}\". BSAVE saves, BCLOSE closes.";
        Message?.Invoke(reason);
        return true;
    }

    /// <summary>
    /// Deletes a parameter (parameter true) or an action (parameter false) from the open dynamic
    /// block session, matching names without case.
    /// </summary>
    public bool TryRemoveDynamicItem56(bool parameter, string name,
        out string reason)
    {
        reason = "";
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        if (!InBlockEditor || DynamicSession is not { } session)
        {
            reason = "The block editor is not open.";
            return false;
        }

        if (parameter)
        {
            var parameterInstance = session.Parameters.FirstOrDefault(
                p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (parameterInstance == null)
            {
                reason = $"No parameter \"{name}\".";
                return false;
            }

            Capture();
            session.Parameters.Remove(parameterInstance);
            // Actions bound to the deleted parameter are removed with it, matched by parameter
            // name without case. The count goes into the reason, as in "Parameter "Len" deleted
            // with 2 action(s)."
            var removed = session.Actions.RemoveAll(
                a => a.Parameter.Equals(
                    parameterInstance.Name, StringComparison.OrdinalIgnoreCase));
            // Deleting a Visibility parameter shows every object hidden in any state, then clears
            // the states and the current state name, so no object stays hidden by a state that no
            // longer exists.
            if (parameterInstance.Type == "Visibility")
            {
                ShowObjects(
                    session.States.SelectMany(s => s.Hidden).ToList());
                session.States.Clear();
                session.CurrentState = "";
            }

            reason = $"Parameter \"{parameterInstance.Name}\" deleted" +
                     (removed > 0 ? $" with {removed} action(s)." : ".");
        }
        else
        {
            var action = session.Actions.FirstOrDefault(
                a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (action == null)
            {
                reason = $"No action \"{name}\".";
                return false;
            }

            Capture();
            session.Actions.Remove(action);
            reason = $"Action \"{action.Name}\" deleted.";
        }

        // On success, reason holds a confirmation rather than an error, and Changed is raised
        // after the document is marked modified.
        MarkModified();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Cloud density (1–100) and
    /// style (scan, object, intensity, elevation). Unknown
    /// styles mean scan.</summary>
    public bool TrySetCloudOptions56(
        IReadOnlyCollection<Guid> clouds, int density,
        string style, out string reason)
    {
        // The reason is set to the active-command message up front so the early return needs no
        // assignment. It is cleared to empty at the end.
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0)
        {
            return false;
        }

        // The style is lower-cased, and anything other than the four known styles becomes "scan".
        // Example: "Intensity" gives "intensity" and "grid" gives "scan".
        string styleText = style.ToLowerInvariant() is "scan" or "object"
            or "intensity" or "elevation"
                ? style.ToLowerInvariant()
                : "scan";
        bool changed = false;
        foreach (var list in EntityLists56())
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Only objects that are in the requested set and have ImageKind POINTCLOUD are
                // changed. Other ids are skipped silently.
                if (!clouds.Contains(list[i].Id)
                    || list[i].ImageKind != "POINTCLOUD")
                {
                    continue;
                }

                var copy = Geometry.Copy(list[i], true);
                // Density is clamped to 1–100. Example: density 250 with style "Object" gives
                // "d=100;s=object".
                copy.ImagePage = $"d={Math.Clamp(density, 1, 100)};s={styleText}";
                // An object is replaced only when its stored text actually changes.
                if (copy.ImagePage != list[i].ImagePage)
                {
                    // Capture happens once, at the first real change. A call that changes nothing
                    // adds no undo step, is not marked modified, and still returns true.
                    if (!changed)
                    {
                        Capture();
                        changed = true;
                    }

                    list[i] = copy;
                }
            }
        }

        if (changed)
        {
            MarkModified();
        }

        reason = "";
        return true;
    }

    /// <summary>Imports a DGN file's element geometry.</summary>
    public bool TryImportDgn56(
        CadDgnImport56 import, out int count, out string reason)
    {
        count = 0;
        reason = "";
        if (ActiveCommand.Length > 0)
        {
            reason = "Finish the active command first.";
            return false;
        }

        // Checks run before reading the file: the active command, the file's existence, then the
        // scale.
        if (!File.Exists(import.Path))
        {
            reason = $"File not found: {import.Path}";
            return false;
        }

        // Zero, negative, infinite and NaN scales are refused. NaN fails the IsFinite test.
        if (import.Scale <= 0 || !double.IsFinite(import.Scale))
        {
            reason = "The scale factor must be positive.";
            return false;
        }

        List<CadEntity> incoming;
        try
        {
            // Only InvalidDataException, NotSupportedException and IOException from the reader
            // become a false result with the exception message. Any other exception propagates.
            incoming = CadCommands.DgnObjects56(
                Document, import, Variables.GetInt("INSUNITS"),
                out _);
        }
        catch (Exception exception) when (exception
            is InvalidDataException or NotSupportedException or IOException)
        {
            reason = exception.Message;
            return false;
        }

        // An empty import is refused before Capture, so it adds no undo step.
        if (incoming.Count == 0)
        {
            reason = "The DGN file has no objects to import.";
            return false;
        }

        // Capture comes before the layer additions, so new layers and imported objects form one
        // undo step.
        Capture();
        // Objects without a layer count as layer "0". Layer names are compared without case, so a
        // layer is added only when no existing layer matches in any case.
        var layers = incoming.Select(p => p.Layer ?? "0")
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in layers)
        {
            if (!Document.Layers.Any(
                    existing => existing.Name.Equals(
                        layer, StringComparison.OrdinalIgnoreCase)))
            {
                Document.Layers.Add(new CadLayer { Name = layer });
            }
        }

        // Imported objects are appended to model space.
        Document.Entities.AddRange(incoming);
        count = incoming.Count;
        MarkModified();
        return true;
    }

    /// <summary>
    /// Writes the document as DGN. The writer fills report, and an existing file at path is
    /// overwritten.
    /// </summary>
    public bool TryExportDgn56(
        string path, CadDgnExportOptions options,
        out List<string> report, out string reason)
    {
        report = [];
        reason = "";
        try
        {
            // Only IO and access errors become a false result with their message. Any other
            // exception propagates.
            File.WriteAllBytes(path,
                CadDgnWriter.Write(Document, options, report));
            return true;
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException)
        {
            reason = exception.Message;
            return false;
        }
    }

    /// <summary>Replaces the annotation scale list of objects in model
    /// space and all layouts; objects on locked or frozen layers are
    /// refused.</summary>
    public bool TrySetAnnotationScales56(
        IReadOnlySet<Guid> ids, IReadOnlyList<string> scales,
        out string reason)
    {
        reason = "Finish the active command first.";
        if (ActiveCommand.Length > 0)
        {
            return false;
        }

        // Model space plus each layout's entity list. Objects whose ids are in none of them are
        // ignored.
        var lists = new List<List<CadEntity>> { Document.Entities };
        lists.AddRange(Document.Layouts.Select(l => l.Entities));
        // First pass: only copies are built. The lists change only after every matched object
        // passes the editable check.
        var changes = new List<(List<CadEntity> List, int Index, CadEntity Copy)>();
        foreach (var list in lists)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (!ids.Contains(list[i].Id))
                {
                    continue;
                }

                // One object on a locked or frozen layer refuses the whole request before Capture,
                // leaving every object unchanged.
                if (!IsEditable(list[i]))
                {
                    reason = "An object is on a locked or frozen layer.";
                    return false;
                }

                var copy = Geometry.Copy(list[i], true);
                // An empty or null scale list clears the scales (null). Otherwise each copy gets
                // its own list.
                copy.AnnotationScales = scales is { Count: > 0 }
                    ? scales.ToList() : null;
                changes.Add((list, i, copy));
            }
        }

        // Refused when no id matched any object.
        if (changes.Count == 0)
        {
            reason = "No object to change.";
            return false;
        }

        Capture();
        foreach (var (list, index, copy) in changes)
        {
            list[index] = copy;
        }

        MarkModified();
        reason = "";
        return true;
    }

    /// <summary>
    /// Reports whether the only change since the undo capture at revision is that entities were
    /// appended to model space after the first count. It compares the last snapshot's entities and
    /// layers with the current document.
    /// </summary>
    public bool OnlyAppendedSince(long revision, int count)
    {
        // Any later capture, or no snapshot at all, gives false.
        if (CaptureRevision != revision
            || _history.LastSnapshot is not { } before)
        {
            return false;
        }

        var now = Document.Entities;
        // The snapshot must hold exactly count entities, and the document must still hold at least
        // that many. Example: snapshot 10, now 12, count 10 can pass; now 9 cannot.
        if (before.Entities.Count != count || now.Count < count)
        {
            return false;
        }

        if (before.Layers.Count != Document.Layers.Count)
        {
            return false;
        }

        // Layers are compared by position, so reordering counts as a change. Only name, color,
        // visibility, frozen, locked, line type, line weight and plot are compared.
        for (int i = 0; i < before.Layers.Count; i++)
        {
            var old = before.Layers[i];
            var layer = Document.Layers[i];
            if (old.Name != layer.Name || old.Color != layer.Color
                || old.Visible != layer.Visible || old.Frozen != layer.Frozen
                || old.Locked != layer.Locked || old.LineType != layer.LineType
                || old.LineWeight != layer.LineWeight || old.Plot != layer.Plot)
            {
                return false;
            }
        }

        int changed = 0;
        // Each of the first count entities must keep its id and compare Same with its snapshot
        // entity.
        CadPerformance.For(count, i =>
        {
            // The shared flag is read with Volatile and written with Interlocked, so the
            // iterations see a mismatch another one found and stop comparing early.
            if (Volatile.Read(ref changed) != 0)
            {
                return;
            }

            if (now[i].Id != before.Entities[i].Id
                || !CadEntityCompare.Same(now[i], before.Entities[i]))
            {
                Interlocked.Exchange(ref changed, 1);
            }
        });
        return changed == 0;
    }

    /// <summary>
    /// Collects the current space's path arrays and returns null when there are none.
    /// </summary>
    private List<CadEntity>? PathArrays()
    {
        // Switching documents discards cached path entries from the previous one.
        if (!ReferenceEquals(_arrayPathDocument, Document))
        {
            _arrayPaths.Clear();
            _arrayPathDocument = Document;
        }

        List<CadEntity>? arrays = null;
        foreach (var entity in Space)
        {
            if (entity.Kind != EntityKind.Native)
            {
                continue;
            }

            var array = entity.Native?.Array;
            if (array == null)
            {
                continue;
            }

            // A native array whose definition has an empty name is registered as it is found. The
            // scan therefore has this side effect on every array in the space, path-based or not.
            if (entity.Native!.Definition.Name.Length == 0)
            {
                CadArrays.Register(Document, entity);
            }

            // Only path arrays that have both a path id and a stored path are returned.
            if (array is { Type: CadArrayType.Path, PathId: { } } &&
                array.Path != null)
            {
                (arrays ??= []).Add(entity);
            }
        }

        // With no path arrays left, the cache is emptied as well.
        if (arrays == null)
        {
            _arrayPaths.Clear();
        }

        return arrays;
    }

    /// <summary>
    /// Maps each path id used by the given arrays to the object with that id in the current space.
    /// Ids with no such object have no entry.
    /// </summary>
    private Dictionary<Guid, CadEntity> ArrayPathObjects(
        List<CadEntity> arrays)
    {
        var ids = arrays.Select(a => a.Native!.Array!.PathId!.Value).ToHashSet();
        var paths = new Dictionary<Guid, CadEntity>(ids.Count);
        foreach (var entity in Space)
        {
            if (ids.Contains(entity.Id))
            {
                // TryAdd keeps the first object found for an id.
                paths.TryAdd(entity.Id, entity);
            }
        }

        return paths;
    }

    /// <summary>
    /// Tests whether the array's stored path, moved into world coordinates by its WorldMatrix,
    /// coincides with the path object.
    /// </summary>
    private static bool OnPath(CadEntity array, CadEntity path)
    {
        // Both curves are sampled by CadCurves.Path with the same argument, 72. Differing point
        // counts mean they do not coincide.
        var points = CadCurves.Path(
            Geometry.TransformedCopy(array.Native!.Array!.Path!,
                                     array.Native.WorldMatrix), 72);
        var shape = CadCurves.Path(path, 72);
        if (points.Count != shape.Count)
        {
            return false;
        }

        var bounds = Geometry.Bounds([path]);
        // Tolerance scales with the larger side of the path's bounds, but never drops below 1e-7.
        // Example: bounds 500 by 200 give 5e-5, and bounds 0.5 by 0.2 give 1e-7.
        double tolerance = 1e-7 * Math.Max(
            1, Math.Max(bounds.Width, bounds.Height));
        for (int i = 0; i < points.Count; i++)
        {
            // Every sample point must lie within the tolerance of its counterpart, measured in 3D.
            if ((points[i] - shape[i]).Length3D > tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Caches, for each path array whose path object exists, a copy of that path and whether the
    /// array lies on it now. FollowArrayPaths reads these entries after an edit.
    /// </summary>
    private void RememberArrayPaths()
    {
        if (_followingPaths || PathArrays() is not { } arrays)
        {
            return;
        }

        var paths = ArrayPathObjects(arrays);
        // The cache is rebuilt from scratch. Arrays whose path object is missing get no entry.
        _arrayPaths.Clear();
        foreach (var entity in arrays)
        {
            if (paths.TryGetValue(entity.Native!.Array!.PathId!.Value,
                                  out var path))
            {
                _arrayPaths[entity.Id] =
                    (Geometry.Copy(path, true),
                     OnPath(entity, path));
            }
        }
    }

    /// <summary>
    /// Rebuilds path arrays whose path object changed shape since the last RememberArrayPaths, so
    /// they follow the edited path.
    /// </summary>
    private void FollowArrayPaths()
    {
        if (_followingPaths || PathArrays() is not { } arrays)
        {
            return;
        }

        // Set inside try and reset in finally, so an exception does not leave path following
        // disabled.
        _followingPaths = true;
        try
        {
            var paths = ArrayPathObjects(arrays);
            foreach (var entity in arrays)
            {
                // An array is skipped if it has no cached entry, was not on its path when cached,
                // or its path object is gone. It is also skipped if the path still has the cached
                // shape, the array already lies on it, or CadArrays.TryToBlock gives no matrix.
                if (!_arrayPaths.TryGetValue(entity.Id, out var old) ||
                    !old.Attached ||
                    !paths.TryGetValue(
                        entity.Native!.Array!.PathId!.Value, out var path) ||
                    SameShape(old.Path, path) ||
                    OnPath(entity, path) ||
                    !CadArrays.TryToBlock(entity, out var matrix))
                {
                    continue;
                }

                var array = entity.Native.Array!.Clone();
                // The new path is the path object transformed by the matrix from TryToBlock,
                // applied to a clone of the parameters.
                array.Path = Geometry.TransformedCopy(path, matrix);
                // In measure mode, the item count is capped at what the new path can hold at
                // ItemSpacing. Example: Items 10 with a maximum of 7 becomes 7. A shorter path
                // never raises the count.
                if (array.Measure)
                {
                    array.Items = Math.Min(
                        array.Items,
                        CadArrays.MaximumPathItems(array, array.ItemSpacing));
                }

                // Parameters that fail validation leave that array unchanged.
                if (!CadArrays.TryCheck(array, out _))
                {
                    continue;
                }

                var replacement = CadArrays.WithParameters(entity, array);
                var index = Space.IndexOf(entity);
                if (index >= 0)
                {
                    // The old definition name is passed to Register along with the replacement.
                    var oldDefinition = entity.Native.Definition.Name;
                    Space[index] = replacement;
                    CadArrays.Register(
                        Document, replacement, oldDefinition);
                }
            }
        }
        finally
        {
            _followingPaths = false;
        }

        // Refreshes the cache so the next call compares against the shapes just applied.
        RememberArrayPaths();
    }

    // ---------------------------------------------------------------
    // Selection of individual array items; the array itself does not
    // change.
    public bool ToggleArrayItem(CadEntity array, CadPoint world)
    {
        // Arrays on a layer IsEditable rejects cannot have items selected.
        if (!CadArrays.IsArray(array) || !IsEditable(array))
        {
            return false;
        }

        // A negative index means no item lies under the picked point.
        int item = CadArrays.ItemAt(array, world);
        if (item < 0)
        {
            return false;
        }

        if (!ArrayItemSelection.TryGetValue(array.Id, out var set))
        {
            ArrayItemSelection[array.Id] = set = [];
        }

        // Add returns false for an item that is already selected, which then deselects it.
        if (!set.Add(item))
        {
            set.Remove(item);
        }

        // Arrays with no selected items are removed, so the dictionary holds no empty sets.
        if (set.Count == 0)
        {
            ArrayItemSelection.Remove(array.Id);
        }

        // Only Changed is raised. Nothing is captured or marked modified, because the document
        // does not change.
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Gathers the world-space objects of every selected array item and drops selections whose
    /// array is no longer in the current space.
    /// </summary>
    public List<CadEntity> SelectedArrayItemObjects()
    {
        var objects = new List<CadEntity>();
        // Iterates a copy of the entries because stale arrays are removed from the dictionary
        // inside the loop.
        foreach (var (id, items) in ArrayItemSelection.ToList())
        {
            var array = Space.FirstOrDefault(e => e.Id == id);
            if (!CadArrays.IsArray(array))
            {
                ArrayItemSelection.Remove(id);
                continue;
            }

            foreach (int item in items)
            {
                objects.AddRange(
                    CadArrays.ItemWorldObjects(array!, item));
            }
        }

        return objects;
    }

    /// <summary>Edits an array's parameters: they are validated and
    /// written back to the object.</summary>
    public bool TryEditArray(
        Guid id, Action<CadArray> change, out string reason)
    {
        reason = "";
        // Only the current space is searched.
        int index = Space.FindIndex(e => e.Id == id);
        if (index < 0 || !CadArrays.IsArray(Space[index]))
        {
            reason = "The array no longer exists.";
            return false;
        }

        var entity = Space[index];
        if (!IsEditable(entity))
        {
            reason = "The array is on a locked layer.";
            return false;
        }

        // The change is applied to a clone. If validation fails, the stored parameters are
        // untouched and nothing is captured.
        var array = entity.Native!.Array!.Clone();
        change(array);
        // reason is filled by CadArrays.TryCheck when the new parameters are refused.
        if (!CadArrays.TryCheck(array, out reason))
        {
            return false;
        }

        var replacement = CadArrays.WithParameters(entity, array);
        var oldDefinition = entity.Native.Definition.Name;
        // This goes to _history.Capture directly, and only after validation succeeds, so a refused
        // edit adds no undo step.
        _history.Capture();
        Space[index] = replacement;
        // The replacement is registered under the old definition name, as in FollowArrayPaths.
        CadArrays.Register(Document, replacement, oldDefinition);
        MarkModified();
        return true;
    }

    /// <summary>
    /// Present while an array's source objects are being edited. InArraySourceEdit is true exactly
    /// when it is set.
    /// </summary>
    internal ArraySourceEdit? EditingArraySource { get; set; }

    /// <summary>
    /// True only during such an edit, for an id listed in Existing but not in Objects.
    /// </summary>
    public bool IsOutsideArraySourceEdit(Guid id) =>
        EditingArraySource is { } edit && edit.Existing.Contains(id) &&
        !edit.Objects.Contains(id);

    public bool InArraySourceEdit => EditingArraySource != null;
}
