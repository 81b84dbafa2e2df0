using System.Collections;
using System.Globalization;

namespace MitaNia.Core;

/// One native command. <see cref="Body"/> is the whole command, read
/// top to bottom; any number of input points may be awaited inside it.
public sealed record CadCommandDefinition(
    string Name,
    Func<CadCommandContext, Task> Body,
    string Summary,
    bool Scriptable);

public sealed class CadCommandRegistry
{
    /// <summary>
    /// Lookups ignore case, so "line" and "LINE" are one command; adding a name again replaces it.
    /// </summary>
    private readonly Dictionary<string, CadCommandDefinition> _commands = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Names => _commands.Keys;
    public int Count => _commands.Count;
    public void Add(string name, Func<CadCommandContext, Task> body, string summary = "", bool scriptable = true,
        // Traits the registering code states for the shell and the macro/script tools; the registry keeps only scriptable.
        bool consumesScripts = false, bool undoable = false, bool alias = false, bool hidden = false, bool excludeFromMacro = false, bool transparent = false,
        bool blocking = false, bool targeted = false, bool scriptSafe = false, bool guarded = false, bool cancellable = false, bool ambient = true, bool browse = false, bool group = false)
        => _commands[name] = new CadCommandDefinition(name.ToUpperInvariant(), body, summary, scriptable);

    public void Add(string name, Action<CadCommandContext> body, string summary = "", bool scriptable = true,
        bool consumesScripts = false, bool undoable = false, bool alias = false, bool hidden = false, bool excludeFromMacro = false, bool transparent = false,
        bool blocking = false, bool targeted = false, bool scriptSafe = false, bool guarded = false, bool cancellable = false, bool ambient = true, bool browse = false, bool group = false)
        => Add(name, context =>
        {
            body(context);
            return Task.CompletedTask;
        }, summary, scriptable);
    /// <summary>
    /// An alias shares the target's definition, including its upper-cased name; a missing target
    /// throws KeyNotFoundException.
    /// </summary>
    public void Alias(string alias, string target) => _commands[alias] = _commands[target];
    public bool TryGet(string name, out CadCommandDefinition definition) => _commands.TryGetValue(name, out definition!);
    public bool Contains(string name) => _commands.ContainsKey(name);
    public bool IsScriptable(string name) => _commands.TryGetValue(name, out var d) && d.Scriptable;

    /// The native command repertoire.
    public static CadCommandRegistry CreateDefault()
    {
        var registry = new CadCommandRegistry();
        CadCommands.Register(registry);
        CadModules.RegisterAll(registry);
        return registry;
    }
}

public sealed class CadCommandContext
{
    internal CadCommandContext(CadEditor editor, string name) { Editor = editor; Name = name; }

    private bool _captured;

    public CadEditor Editor { get; }
    public string Name { get; }
    /// The rest of the line the command was typed on ("BSEARCH door" gives "door"); empty otherwise.
    public string Input => Editor.CommandInput;

    public CadDocument Document => Editor.Document;
    public CadSystemVariables Variables => Editor.Variables;
    public CadPoint LastPoint { get => Editor.LastPoint; set => Editor.SetLastPoint(value); }

    /// The single way a command asks for input: one awaitable result,
    /// whether from a typed value or from a click on the canvas.
    public CadInputAwaitable Request(CadInputRequest request) => Editor.RequestScriptInput(request);

    /// The further named arguments are other spellings callers use for the same request fields: the base
    /// point the rubber band starts from, keyword lists, previews, the default and whether Enter is accepted.
    public CadInputAwaitable GetPoint(string prompt, CadPoint? basePoint = null, string keywords = "", bool allowNone = false,
        Func<CadPoint, IEnumerable<CadEntity>>? preview = null, string? defaultValue = null,
        CadPoint? rubberBand = null, CadPoint? base1 = null, CadPoint? start = null, string options = "", string extraKeywords = "", string extraKeywordChoices = "",
        string prefix = "", string keywordPrompt = "", Func<CadPoint, IEnumerable<CadEntity>>? rubber = null, Func<CadPoint, IEnumerable<CadEntity>>? overlay = null, Func<CadPoint, IEnumerable<CadEntity>>? boxPreview = null,
        string? defaultPoint = null, string? defaultText = null, bool allowNull = false, bool allowEmpty = false, bool allowFinish = false, bool allowRest = false,
        bool skip = false, bool allowKeywords = false, bool require = false, bool keywordEnabled = true, bool allowOrigin = false, bool allowZ = true, bool keywordPicks = false)
        => Request(new CadInputRequest
            {
                Kind = CadInputKind.Point, Prompt = prompt, BasePoint = basePoint ?? rubberBand ?? base1 ?? start,
                Keywords = keywordEnabled ? Split(string.Join(" ", keywords, options, extraKeywords, extraKeywordChoices, prefix, keywordPrompt)) : [],
                AllowNone = allowNone || allowNull || allowEmpty || allowFinish || allowRest || skip || allowKeywords,
                Preview = preview ?? rubber ?? overlay ?? boxPreview, Default = defaultValue ?? defaultPoint ?? defaultText
            });

    /// A point whose default (Enter) is the given point.
    public CadInputAwaitable GetPoint(string prompt, CadPoint? basePoint, string keywords, bool allowNone, CadPoint defaultPoint)
        => GetPoint(prompt, basePoint, keywords, allowNone, defaultValue: CadSystemVariables.FormatPoint(defaultPoint, true));

    /// A point with a rubber band from the base point, the preview given as extra (callers name every argument after keywords).
    public CadInputAwaitable GetPoint(string prompt, CadPoint? basePoint, string keywords, Func<CadPoint, IEnumerable<CadEntity>> extra, bool rubber, string? keywordPreview)
        => GetPoint(prompt, basePoint, keywords, true, preview: extra);

    /// A point request that also accepts typed text.
    public CadInputAwaitable GetPointOrText(string prompt, string keywords = "", bool allowNone = false, CadPoint? basePoint = null,
        Func<CadPoint, IEnumerable<CadEntity>>? preview = null, bool allowEmpty = false, bool single = false)
        => Request(new CadInputRequest
            {
                Kind = CadInputKind.Point, Prompt = prompt, BasePoint = basePoint, Keywords = Split(keywords),
                AllowNone = allowNone || allowEmpty, Preview = preview, AcceptText = true
            });
    /// A dimension label: a point for its location or typed text for its value, the default text shown, the rubber band from the base point.
    public CadInputAwaitable GetDimensionValueText(string prompt, string keywords, string defaultValue, CadPoint basePoint)
        => Request(new CadInputRequest
            {
                Kind = CadInputKind.Point, Prompt = prompt, BasePoint = basePoint, Keywords = Split(keywords),
                Default = defaultValue, AllowNone = true, AcceptText = true
            });
    public CadInputAwaitable GetDistance(string prompt, CadPoint? basePoint = null, double? defaultValue = null, string keywords = "",
        bool allowZero = false, bool allowNegative = false, bool allowNone = false,
        Func<CadPoint, IEnumerable<CadEntity>>? preview = null, CadPoint? heightAxis = null,
        double? current = null, double? defaultNumber = null, double? fallback = null, CadPoint? rubberBand = null, string keyword = "", string options = "",
        bool allowPoints = true, bool allowEntity = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Distance, Prompt = prompt, BasePoint = basePoint ?? rubberBand, Default = Format(defaultValue ?? current ?? defaultNumber ?? fallback),
            Keywords = Split(string.Join(" ", keywords, keyword, options)), AllowZero = allowZero, AllowNegative = allowNegative, AllowNone = allowNone, Preview = preview, HeightAxis = heightAxis });

    /// The component of the cursor's offset along the axis when it exceeds
    /// the direct distance, otherwise the direct distance.
    public static double HeightOf(CadPoint basePoint, CadPoint cursor, CadPoint axis)
    {
        var along = CadVector.Dot(cursor - basePoint, axis);
        var direct = Geometry.Distance(basePoint, cursor);
        // With base (0,0), cursor (3,4) and axis (0,2), along is 8 and direct is 5, so 8 is
        // returned; a unit axis gives along 4, below 5, so the direct distance 5 is used.
        return Math.Abs(along) > direct ? along : direct;
    }
    public CadInputAwaitable GetAngle(string prompt, CadPoint? basePoint = null, double? defaultDegrees = null, string keywords = "", bool allowNone = false,
        double? defaultValue = null, double? defaultAngle = null, double? degrees = null, double? startDefault = null, double? baseAngle = null, double? base0 = null, double? number = null,
        CadPoint? rubberBand = null, string options = "", bool allowEmpty = false, bool optional = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Angle, Prompt = prompt, BasePoint = basePoint ?? rubberBand,
            Default = Format(defaultDegrees ?? defaultValue ?? defaultAngle ?? degrees ?? startDefault ?? baseAngle ?? base0 ?? number), Keywords = Split(keywords + " " + options), AllowNone = allowNone || allowEmpty || optional });
    /// The default angle given in second place, in degrees.
    public CadInputAwaitable GetAngle(string prompt, double defaultDegrees) => GetAngle(prompt, null, defaultDegrees);
    public CadInputAwaitable GetReal(string prompt, double? defaultValue = null, string keywords = "", bool allowZero = true, bool allowNegative = true, bool allowNone = false,
        string options = "", bool isPositive = false, bool signed = true, bool allowNoInput = false, bool allowEnter = false, bool optional = false, bool allowDefault = true, bool allowKeyword = false, bool allowKeywords = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Real, Prompt = prompt, Default = allowDefault ? Format(defaultValue) : null, Keywords = Split(keywords + " " + options),
            AllowZero = allowZero && !isPositive, AllowNegative = allowNegative && signed && !isPositive, AllowNone = allowNone || allowNoInput || allowEnter || optional });
    public CadInputAwaitable GetInteger(string prompt, int? defaultValue = null, string keywords = "", int? minimum = null, int? maximum = null, bool allowNone = false,
        int? min = null, int? max = null, int? lower = null, int? upper = null, int? Minimum = null, int? Maximum = null, string options = "", bool allowEmpty = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Integer, Prompt = prompt, Default = defaultValue?.ToString(CultureInfo.InvariantCulture), Keywords = Split(keywords + " " + options),
            Minimum = minimum ?? min ?? lower ?? Minimum, Maximum = maximum ?? max ?? upper ?? Maximum, AllowNone = allowNone || allowEmpty });
    public CadInputAwaitable GetString(string prompt, string? defaultValue = null, bool allowNone = true,
        bool allowEmpty = false, bool AllowEmpty = false, bool required = false, string? initial = null, string? OptionDefault = null)
        => Request(new CadInputRequest { Kind = CadInputKind.String, Prompt = prompt, Default = defaultValue ?? initial ?? OptionDefault, AllowNone = (allowNone || allowEmpty || AllowEmpty) && !required });
    public CadInputAwaitable GetKeyword(string prompt, string keywords = "", string? defaultValue = null, bool allowNone = false,
        string opts = "", string? defaultKeyword = null, string? fallback = null, bool allowEmpty = false, bool defaultOnEnter = false, bool noHistory = false, bool allowPending = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Keyword, Prompt = prompt, Keywords = Split(keywords + " " + opts), Default = defaultValue ?? defaultKeyword ?? fallback, AllowNone = allowNone || allowEmpty });
    public CadInputAwaitable GetSelection(string prompt = "Select objects", Func<CadEntity, bool>? filter = null,
        bool usePickfirst = true, bool includeLocked = false, string keywords = "",
        string options = "", string optionsKeyword = "", bool allowEmpty = true, bool allowImplicit = true, bool appendAll = false, bool includeNested = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Selection, Prompt = prompt, Filter = filter, UsePickfirst = usePickfirst, IncludeLocked = includeLocked, Keywords = Split(string.Join(" ", keywords, options, optionsKeyword)) });

    public CadInputAwaitable GetEntity(string prompt = "Select object", Func<CadEntity, bool>? filter = null, string keywords = "",
        bool allowNone = false, bool includeLocked = false, string options = "", bool required = true, bool allowPending = false, bool allowVertex = false)
        => Request(new CadInputRequest { Kind = CadInputKind.Entity, Prompt = prompt, Filter = filter, Keywords = Split(keywords + " " + options), AllowNone = allowNone || !required, IncludeLocked = includeLocked });

    public async Task<IReadOnlyList<CadEntity>> SelectRequired(string prompt = "Select objects", Func<CadEntity, bool>? filter = null, bool includeLocked = false,
        bool allowEmpty = false, bool allowPoint = true)
    {
        var result = await GetSelection(prompt, filter, includeLocked: includeLocked);
        // An empty selection aborts the command with a CadCommandException rather than returning
        // an empty list, unless the caller allows an empty one.
        if (result.Objects.Count == 0 && !allowEmpty) throw new CadCommandException("Nothing selected.");
        return result.Objects;
    }

    public void Message(string text) => Editor.Report(text);

    /// An action for the application shell, not part of the drawing.
    public void Ui(string action) => Editor.RaiseUiAction(action);
    public string Number(double value)
        => CadUnitsFormat.Linear(value, Variables);

    public string AngleText(double radians)
        => CadUnitsFormat.Angle(radians, Variables);

    public bool IsEditable(CadEntity entity) => Editor.IsEditable(entity);

    public bool IsVisible(CadEntity entity) => Editor.IsVisible(entity);

    public List<CadEntity> Space => Editor.Space;

    public IDisposable InModelSpace() => Editor.ModelSpaceScope();

    public CadEntity? Find(Guid id) => Space.FirstOrDefault(entity => entity.Id == id);

    /// The objects still in the space among those given, in the given order.
    public List<CadEntity> FindAll92(IEnumerable<CadEntity> objects)
    {
        var wanted = objects as IReadOnlyCollection<CadEntity> ?? objects.ToList();
        // Under 16 objects each is found by a linear scan of the space; for more, one Id table is
        // built so the cost stays linear in the space size.
        if (wanted.Count < 16) return wanted.Select(entity => Find(entity.Id)).OfType<CadEntity>().ToList();
        var byId = new Dictionary<Guid, CadEntity>(Space.Count);
        // TryAdd keeps the first entity when two share an Id, matching what Find returns.
        foreach (var entity in Space) byId.TryAdd(entity.Id, entity);
        return wanted.Select(entity => byId.GetValueOrDefault(entity.Id)).OfType<CadEntity>().ToList();
    }
    public void BeginChange()
    {
        // Only the first change in a command captures a restore point, so one command undoes as
        // one step however many edits it makes.
        if (_captured) return;
        Editor.Capture();
        _captured = true;
    }
    internal bool Changed => _captured;

    /// A hatch whose line count passes HPMAXLINES (never less than 100)
    /// is refused.
    private bool TooDense(IEnumerable<CadEntity> entities)
    {
        foreach (var entity in entities)
        {
            if (entity.Kind != EntityKind.Hatch) continue;
            // HPMAXLINES below 100 is raised to 100; a value of 40 still allows 100 lines.
            if (CadHatchPatterns.LineCount(entity) > Math.Max(100, Variables.GetInt("HPMAXLINES")))
            {
                Message("Hatch spacing too dense, or dash size too small for object.");
                return true;
            }
        }
        return false;
    }
    /// undoable/begin false: the add joins a change already begun (or none) without capturing a restore point.
    public bool Add(CadEntity entity, bool currentProperties = true, bool undoable = true, bool begin = true)
    {
        // Current properties are applied before the frozen check, so the layer checked is the one
        // the entity will actually have.
        if (currentProperties) Editor.ApplyCurrentProperties(entity);
        // Layer names compare case-insensitively; a layer that does not exist does not block the
        // add.
        if (Document.Layers.Any(layer => string.Equals(layer.Name, entity.Layer, StringComparison.OrdinalIgnoreCase) && layer.Frozen))
        {
            Message("The current layer is frozen.");
            return false;
        }
        if (!CadValidation.TryValidateEntity(entity, out var error))
        {
            Message(error!);
            return false;
        }
        // Every check runs before BeginChange, so a refused add leaves no restore point and no
        // modified flag.
        if (TooDense([entity])) return false;
        if (undoable && begin) BeginChange();
        Space.Add(entity);
        Editor.MarkModified();
        Editor.LastCreated = entity.Id;
        return true;
    }
    public int AddRange(IEnumerable<CadEntity> entities, bool currentProperties = true, bool undoable = true, bool record = true)
    {
        var list = entities.ToList();
        foreach (var entity in list) if (currentProperties) Editor.ApplyCurrentProperties(entity);
        if (!CadValidation.TryValidateEntities(list, out var error))
        {
            Message(error!);
            return 0;
        }
        // Validation runs before the empty check, so an empty list still goes through
        // TryValidateEntities and then returns 0 without capturing.
        if (list.Count == 0 || TooDense(list)) return 0;
        if (undoable && record) BeginChange();
        Space.AddRange(list);
        Editor.MarkModified();
        // The last entity in the list becomes the last created.
        Editor.LastCreated = list[^1].Id;
        return list.Count;
    }

    /// Places entities at a position in the drawing order: 0 or less is the
    /// bottom, Count or more is the top.
    public bool Insert(int index, IReadOnlyList<CadEntity> entities)
    {
        if (entities.Count == 0) return false;
        if (entities.Any(entity => Document.Layers.Any(layer => string.Equals(layer.Name, entity.Layer, StringComparison.OrdinalIgnoreCase) && layer.Frozen)))
        {
            Message("The current layer is frozen.");
            return false;
        }
        if (!CadValidation.TryValidateEntities(entities.ToArray(), out var error))
        {
            Message(error!);
            return false;
        }
        if (TooDense(entities)) return false;
        BeginChange();
        // An index below 0 goes to the bottom, above Count to the top; clamping keeps InsertRange
        // from throwing.
        Space.InsertRange(Math.Clamp(index, 0, Space.Count), entities);
        Editor.MarkModified();
        Editor.LastCreated = entities[^1].Id;
        return true;
    }

    public bool Replace(CadEntity original, CadEntity candidate)
    {
        if (!CadValidation.TryValidateEntity(candidate, out var error))
        {
            Message(error!);
            return false;
        }
        if (TooDense([candidate])) return false;
        // Validation comes first, so an invalid candidate is reported even when the original is no
        // longer in the space.
        var index = Space.IndexOf(original);
        if (index < 0) return false;
        BeginChange();
        candidate.Id = original.Id;
        Space[index] = candidate;
        Editor.MarkModified();
        return true;
    }

    /// A position table for a change touching many entities, or null when
    /// a linear scan is enough.
    private Dictionary<CadEntity, int>? PlacesInSpace(int changing)
    {
        if (changing < 16) return null;
        var places = new Dictionary<CadEntity, int>(Space.Count, ReferenceEqualityComparer.Instance);
        for (var i = 0; i < Space.Count; i++) places.TryAdd(Space[i], i);
        return places;
    }
    public bool ReplaceAll(IReadOnlyList<CadEntity> originals, IReadOnlyList<CadEntity> candidates)
    {
        if (originals.Count != candidates.Count) throw new ArgumentException("Every object needs one replacement.", nameof(candidates));
        var places = new int[originals.Count];
        var space = PlacesInSpace(originals.Count);
        for (var i = 0; i < originals.Count; i++)
        {
            if (!CadValidation.TryValidateEntity(candidates[i], out var error))
            {
                Message(error!);
                return false;
            }
            // With 16 or more originals the lookup uses a reference-keyed table built once, so a
            // copy with the same Id is not found; below 16 IndexOf uses the entity's Equals. A
            // missing original returns false before anything is captured or changed.
            places[i] = space is null ? Space.IndexOf(originals[i]) : space.GetValueOrDefault(originals[i], -1);
            if (places[i] < 0) return false;
        }
        if (TooDense(candidates)) return false;
        // Validation and density run even for empty lists, so an empty call still returns true
        // without capturing a restore point.
        if (originals.Count == 0) return true;
        // Every place is resolved before the first assignment, so the writes below never shift
        // positions and a failure above leaves the space untouched.
        BeginChange();
        for (var i = 0; i < originals.Count; i++)
        {
            // The replacement takes over the original's Id, so selection and other Id lookups keep
            // pointing at the same object.
            candidates[i].Id = originals[i].Id;
            Space[places[i]] = candidates[i];
        }
        Editor.MarkModified();
        return true;
    }
    /// Rewrites each entity's own fields (<see cref="CadEditor.ApplyCandidate"/>)
    /// instead of swapping the element in the list.
    public bool TransformInPlace(IReadOnlyList<CadEntity> originals, IReadOnlyList<CadEntity> candidates)
    {
        if (originals.Count != candidates.Count) throw new ArgumentException("Every object needs one candidate.", nameof(candidates));
        foreach (var candidate in candidates)
        {
            if (!CadValidation.TryValidateEntity(candidate, out var error)) { Message(error!); return false; }
        }
        // Candidates are validated but no density check is made here.
        if (originals.Count == 0) return true;
        BeginChange();
        for (var i = 0; i < originals.Count; i++)
            CadEditor.ApplyCandidate(originals[i], candidates[i]);
        Editor.MarkModified();
        return true;
    }
    public bool Exchange(IEnumerable<CadEntity> removed, IEnumerable<CadEntity> added, bool currentProperties = false)
    {
        var additions = added.ToList();
        foreach (var entity in additions) if (currentProperties) Editor.ApplyCurrentProperties(entity);
        if (!CadValidation.TryValidateEntities(additions, out var error))
        {
            Message(error!);
            return false;
        }
        if (TooDense(additions)) return false;
        // Removal matches by Id, not by reference, so a copy carrying an original's Id removes
        // that original; duplicate inputs collapse into one Id.
        var ids = removed.Select(entity => entity.Id).ToHashSet();
        BeginChange();
        // Collected before RemoveAll so the erased objects can be remembered; this must stay ahead
        // of the removal.
        var removedNow = Space.Where(entity => ids.Contains(entity.Id)).ToList();
        Space.RemoveAll(entity => ids.Contains(entity.Id));
        // Removed Ids leave the selection even when they were not found in the space.
        foreach (var id in ids) Editor.Selection.Remove(id);
        if (removedNow.Count > 0) Editor.RememberErased(removedNow);
        // Additions go to the top of the drawing order, after the removals, so an added object
        // sharing a removed Id survives.
        Space.AddRange(additions);
        if (additions.Count > 0) Editor.LastCreated = additions[^1].Id;
        Editor.MarkModified();
        return true;
    }

    /// Every loose entity in the document: the model space and the entity
    /// lists of every layout.
    public IEnumerable<CadEntity> Everywhere
        => Document.Entities.Concat(Document.Layouts.SelectMany(layout => layout.Entities));

    /// Changes entities in whatever loose list they live in (the document's
    /// own, or a layout's). Each candidate is validated before any
    /// assignment; one that fails is skipped.
    public int ModifyEverywhere(IEnumerable<CadEntity> entities, Func<CadEntity, bool> change)
    {
        // Entities are found by reference; TryAdd keeps the first home when the same instance sits
        // in two lists.
        var homes = new Dictionary<CadEntity, (List<CadEntity> list, int index)>(ReferenceEqualityComparer.Instance);
        foreach (var list in new[] { Document.Entities }.Concat(Document.Layouts.Select(layout => layout.Entities)))
        {
            for (var i = 0; i < list.Count; i++) homes.TryAdd(list[i], (list, i));
        }
        var pending = new List<(List<CadEntity> list, int index, CadEntity candidate)>();
        foreach (var source in entities)
        {
            if (!homes.TryGetValue(source, out var home)) continue;
            // The change runs on a copy keeping its membership and Id, so a rejected or failing
            // candidate leaves the stored entity untouched.
            var candidate = Geometry.Copy(source, preserveMembership: true);
            candidate.Id = source.Id;
            if (!change(candidate)) continue;
            if (!CadValidation.TryValidateEntity(candidate, out var error)) { Message(error!); continue; }
            if (TooDense([candidate])) continue;
            pending.Add((home.list, home.index, candidate));
        }
        if (pending.Count == 0) return 0;
        BeginChange();
        // All writes happen only after every candidate passed, and the restore point is captured
        // only when at least one will be written.
        foreach (var (list, index, candidate) in pending) list[index] = candidate;
        Editor.MarkModified();
        return pending.Count;
    }

    /// Candidates are validated before any replacement; one that fails is
    /// skipped.
    public int Modify(IEnumerable<CadEntity> entities, Func<CadEntity, bool> change)
    {
        var changed = 0;
        var pending = new List<(int index, CadEntity candidate)>();
        // Materialized once because the sequence is counted and then enumerated.
        var wanted = entities as IReadOnlyCollection<CadEntity> ?? entities.ToList();
        var space = PlacesInSpace(wanted.Count);
        foreach (var source in wanted)
        {
            // Found by reference when 16 or more are wanted, otherwise by IndexOf; an entity not
            // in the space is skipped silently.
            var index = space is null ? Space.IndexOf(source) : space.GetValueOrDefault(source, -1);
            if (index < 0) continue;
            var candidate = Geometry.Copy(source, preserveMembership: true);
            candidate.Id = source.Id;
            if (!change(candidate)) continue;
            if (!CadValidation.TryValidateEntity(candidate, out var error)) { Message(error!); continue; }
            if (TooDense([candidate])) continue;
            pending.Add((index, candidate));
        }
        if (pending.Count == 0) return 0;
        BeginChange();
        foreach (var (index, candidate) in pending) { Space[index] = candidate; changed++; }
        Editor.MarkModified();
        return changed;
    }
    public int Remove(IEnumerable<CadEntity> entities)
    {
        var ids = entities.Select(entity => entity.Id).ToHashSet();
        if (ids.Count == 0) return 0;
        BeginChange();
        var removed = Space.Where(entity => ids.Contains(entity.Id)).ToList();
        Space.RemoveAll(entity => ids.Contains(entity.Id));
        foreach (var id in ids) Editor.Selection.Remove(id);
        // An erase that removed nothing keeps the earlier remembered objects.
        if (removed.Count > 0) Editor.RememberErased(removed);
        Editor.MarkModified();
        return removed.Count;
    }
    public void Touch()
    {
        BeginChange();
        Editor.MarkModified();
    }
    /// A change the document model records without moving an object: styles,
    /// variables, layers, block definitions.  It still makes the document
    /// dirty and still captures a restore point.
    public void TouchWithoutObjects()
    {
        BeginChange();
        Editor.MarkModifiedWithoutObjects();
    }
    public void Select(IEnumerable<CadEntity> entities)
    {
        Editor.Selection.Clear();
        foreach (var entity in entities) Editor.Selection.Add(entity.Id);
    }

    /// The pickfirst selection: ids, a test, and the objects themselves.
    public HashSet<Guid> Selection => Editor.Selection;
    public bool IsSelected(CadEntity entity) => Editor.Selection.Contains(entity.Id);
    public IReadOnlyList<CadEntity> PickObjects() => Editor.SelectedEntities();

    public List<CadEntity> FindAll(IEnumerable<CadEntity> objects) => FindAll92(objects);
    public int Modify(CadEntity entity, Func<CadEntity, bool> change) => Modify([entity], change);
    public int Remove(CadEntity entity) => Remove([entity]);
    public int Erase(IEnumerable<CadEntity> entities) => Remove(entities);
    public int Add(IEnumerable<CadEntity> entities) => AddRange(entities);
    public bool Replace(IReadOnlyList<CadEntity> originals, IReadOnlyList<CadEntity> candidates) => ReplaceAll(originals, candidates);
    /// Replaces a mesh-bearing object by the same object carrying the edited mesh data.
    public bool Replace(CadEntity original, CadMeshData mesh) => Replace(original, CadMeshes.ToEntity(mesh, original));
    /// Adds an object built from others as it is, without the current properties.
    public bool AdoptEntity(CadEntity entity) => Add(entity, false);
    public void WriteLine(string text) => Message(text);
    /// The visible object nearest a picked point, within the pick tolerance; null when nothing was picked or hit.
    public CadEntity? HitEntity(CadInputResult hit)
        => hit.Ok ? Editor.Picked(Space.Where(IsVisible).ToList(), hit.Point).OrderBy(pick => Editor.PickRank(pick.Entity, pick.Distance)).Select(pick => pick.Entity).FirstOrDefault() : null;

    /// Runs another command's body inside this command.
    public async Task RunCommand(string name)
    {
        if (Editor.Commands.TryGet(name, out var command)) await command.Body(this);
    }

    /// A drawing variable that no table defines (DWGPROPS_ entries and the like); the change is recorded.
    public void Variable(string name, string value)
    {
        TouchWithoutObjects();
        Document.Variables[name] = value;
    }
    /// Sets a system variable; record false leaves no restore point and no modified flag.
    public Task SetVariable(string name, string value, bool record = true)
    {
        if (record) TouchWithoutObjects();
        Variables.Set(name, value);
        return Task.CompletedTask;
    }

    /// Undo steps a command keeps for its own Undo option: the newest runs first and is dropped only after it has run.
    private readonly Stack<Action> _undoSteps = new();
    public void RecordUndo(Action undo) => _undoSteps.Push(undo);
    public void Undo()
    {
        if (!_undoSteps.TryPeek(out var undo)) return;
        undo();
        _undoSteps.Pop();
    }

    public CadInputAwaitable GetNumber(string prompt, double? defaultValue = null, bool allowNone = false) => GetReal(prompt, defaultValue, allowNone: allowNone);
    public CadInputAwaitable GetInt(string prompt, int? defaultValue, int maximum, int minimum) => GetInteger(prompt, defaultValue, "", minimum, maximum);
    public CadInputAwaitable GetSingleSelection(string prompt, Func<CadEntity, bool>? edge = null) => GetEntity(prompt, edge);
    public CadInputAwaitable SelectObjectsKeyword(string prompt, string keywords, string? defaultValue = null)
        => Request(new CadInputRequest { Kind = CadInputKind.Selection, Prompt = prompt, Keywords = Split(keywords), Default = defaultValue });

    /// The value forms end the command (CadCommandCanceledException) when no value is given.
    public async Task<int> Integer(string prompt, int minimum, int maximum)
    {
        var result = await GetInteger(prompt, null, "", minimum, maximum);
        return result.Ok ? result.Integer : throw new CadCommandCanceledException();
    }
    public async Task<double> Scale(string prompt, double defaultValue, double minimum, double maximum)
    {
        var result = await GetReal(prompt, defaultValue, "", false, false);
        return result.Ok ? Math.Clamp(result.Number, minimum, maximum) : throw new CadCommandCanceledException();
    }
    public async Task<double> Number(string prompt, double defaultValue, double minimum, double maximum)
    {
        var result = await GetReal(prompt, defaultValue);
        return result.Ok ? Math.Clamp(result.Number, minimum, maximum) : throw new CadCommandCanceledException();
    }
    /// A line of text, or null when none was given.
    public async Task<string?> Read(string prompt)
    {
        var result = await GetString(prompt);
        return result.Ok ? result.Text : null;
    }

    /// Options offered by name, each with a short key typed instead; the answer is the option's name.
    public async Task<(bool Ok, string Option)> GetOption(string prompt, (string Name, string Key)[] options, string display, string defaultValue, bool allowNone)
    {
        // The keys are hidden keywords, so a name wins when a key could also be read as one.
        var result = await Request(new CadInputRequest
        {
            Kind = CadInputKind.Keyword, Prompt = $"{prompt} [{display}] <{defaultValue}>", Keywords = options.Select(option => option.Name).ToArray(),
            HiddenKeywords = options.Select(option => option.Key).ToArray(), Default = defaultValue, AllowNone = allowNone
        });
        var chosen = options.FirstOrDefault(option => result.Status == CadInputStatus.Keyword && (option.Name == result.Text || option.Key == result.Text));
        return (chosen.Name is not null, chosen.Name ?? "");
    }

    /// A 3DFACE corner: Invisible typed first hides the edge that starts at it; null on Enter or cancel.
    public async Task<(CadPoint Point, bool Hidden)?> GetPoint3DFaceVertex(string prompt, CadPoint? basePoint, bool allowNone)
    {
        var hidden = false;
        while (true)
        {
            var result = await GetPoint(prompt, basePoint, "Invisible", allowNone);
            if (result.IsKeyword("Invisible")) { hidden = true; continue; }
            return result.Ok ? (result.Point, hidden) : null;
        }
    }

    internal static IReadOnlyList<string> Split(string keywords)
        => keywords.Split([' ', '/'], StringSplitOptions.RemoveEmptyEntries).Select(k => k.Replace('_', ' ')).ToArray();
    internal static string? Format(double? value)
        => value?.ToString("0.####", CultureInfo.InvariantCulture);
}
