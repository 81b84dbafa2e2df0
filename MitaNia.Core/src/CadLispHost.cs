/*
 * Connects a LISP evaluator to a CadEditor through a set of host callbacks, so LISP calls such as
 * COMMAND, ENTMAKE, ENTMOD, GETVAR and SETVAR act on the open drawing. CreateForEditor builds one
 * host whose lambdas share captured state: an automation budget created on first use, a flag
 * recording that COMMAND ran, and a flag marking an open DCL dialog that entity edits receive.
 * BeginEvaluation clears the budget and flag before each evaluation, and AbortEvaluation uses the
 * flag to cancel a command that COMMAND left running. COMMAND formats its arguments to text,
 * submits them one at a time, and compares a snapshot of editor state before and after each
 * submission to detect a rejected argument. GETVAR and SETVAR send recognised session variables to
 * an optional provider and everything else through CLAYER and INSUNITS special cases or the
 * editor's system variables.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>
/// Callback bundle read by the LISP evaluator; any member left null is simply not supplied by this
/// host.
/// </summary>
public sealed class CadLispHost
{
    /// <summary>
    /// A non-null value is one of the two conditions ExecuteCommand checks before it uses the
    /// application argument rules (object arguments, pauses, 3D points).
    /// </summary>
    internal CadEditor? Editor56 { get; init; }
    public Action? Regen56 { get; set; }
    public Action<string>? Alert56 { get; set; }
    public Func<string, string, string, int, string>? GetFile56 { get; set; }
    public Func<CadLispSelectionPrompt56, CancellationToken, IReadOnlyList<Guid>>? SelectObjects56 { get; set; }
    public Func<string, IReadOnlyList<string>, CancellationToken, CadLispPick56>? PickEntity56 { get; set; }
    /// <summary>
    /// The editor-backed host replaces the whole editor selection with the given ids, in order.
    /// </summary>
    public Action<IReadOnlyList<Guid>>? SetPickfirst56 { get; set; }
    /// <summary>
    /// Used for a "\\" pause argument inside COMMAND; returning false cancels the running command
    /// and raises "Function cancelled".
    /// </summary>
    public Func<CancellationToken, bool>? PauseForUser56 { get; set; }
    /// <summary>
    /// In the editor-backed host this drops the shared budget and clears the COMMAND flag, so each
    /// evaluation gets its own budget.
    /// </summary>
    internal Action? BeginEvaluation { get; init; }
    internal Action? AbortEvaluation { get; init; }
    internal CadLispSelectionProvider? SelectionQueries { get; init; }
    public Action<string>? Output { get; init; }
    public Func<IReadOnlyList<CadLispValue>, CancellationToken, CadLispValue>? Command { get; init; }
    public Func<CadLispValue, CancellationToken, CadLispValue>? Entmake { get; init; }
    public Func<CadLispInputRequest, CancellationToken, CadLispValue>? RequestInput { get; init; }
    public Func<string, CadLispValue>? GetVariable { get; init; }
    public Func<string, CadLispValue, CancellationToken, CadLispValue>? SetVariable { get; init; }
    public Func<string, CancellationToken, string>? ReadLispSource { get; init; }
    public Func<string, CancellationToken, string>? ReadDclSource { get; init; }
    public Func<string, CancellationToken, string>? FindFile { get; init; }
    public Func<CadDclSession, CancellationToken, int>? ShowDclDialog { get; init; }
    // ENTMOD and ENTDEL share the COMMAND budget.
    public Func<CadLispValue, CancellationToken, CadLispValue>? Entmod { get; init; }
    public Func<CadLispValue, CancellationToken, CadLispValue>? Entdel { get; init; }
    public Func<CadLispValue, CancellationToken, CadLispValue>? Entupd { get; init; }
    /// <summary>
    /// These three do the same work as Entmod, Entdel and Entupd, but the caller passes the visit
    /// action instead of the default visitor built from the token.
    /// </summary>
    internal Func<CadLispValue, CancellationToken, Action, CadLispValue>? EntmodQuery38 { get; init; }
    internal Func<CadLispValue, CancellationToken, Action, CadLispValue>? EntdelQuery38 { get; init; }
    internal Func<CadLispValue, CancellationToken, Action, CadLispValue>? EntupdQuery38 { get; init; }
    /// <summary>
    /// Without a session-variable provider, GETVAR or SETVAR on a session variable name reaches
    /// SystemVariable or SetVariableValue and throws "needs the interface session".
    /// </summary>
    public static CadLispHost ForEditor(CadEditor editor, Action<string>? output = null, Func<CadLispInputRequest, CancellationToken, CadLispValue>? requestInput = null, Func<string, CancellationToken, string>? readDclSource = null, Func<CadDclSession, CancellationToken, int>? showDclDialog = null, Func<string, CancellationToken, string>? readLispSource = null, Func<string, CancellationToken, string>? findFile = null) =>
        CreateForEditor(editor, null, output, requestInput, readDclSource, showDclDialog, readLispSource, findFile);

    /// <summary>
    /// The provider must be non-null here, because a null provider would silently fall back to the
    /// editor path.
    /// </summary>
    public static CadLispHost ForEditorWithSessionVariables(CadEditor editor, ICadLispSessionVariables sessionVariables, Action<string>? output = null, Func<CadLispInputRequest, CancellationToken, CadLispValue>? requestInput = null, Func<string, CancellationToken, string>? readDclSource = null, Func<CadDclSession, CancellationToken, int>? showDclDialog = null, Func<string, CancellationToken, string>? readLispSource = null, Func<string, CancellationToken, string>? findFile = null)
    {
        ArgumentNullException.ThrowIfNull(sessionVariables);
        return CreateForEditor(editor, sessionVariables, output, requestInput, readDclSource, showDclDialog, readLispSource, findFile);
    }

    /// <summary>
    /// Every lambda closes over the locals declared below, so state set by one callback (budget,
    /// COMMAND flag, dialog flag) is seen by the others within one host.
    /// </summary>
    private static CadLispHost CreateForEditor(CadEditor editor, ICadLispSessionVariables? sessionVariables, Action<string>? output, Func<CadLispInputRequest, CancellationToken, CadLispValue>? requestInput, Func<string, CancellationToken, string>? readDclSource, Func<CadDclSession, CancellationToken, int>? showDclDialog, Func<string, CancellationToken, string>? readLispSource, Func<string, CancellationToken, string>? findFile)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // Stays null until COMMAND, ENTMAKE, ENTMOD or ENTDEL first needs it; each uses ??= so
        // they all draw on one budget per evaluation.
        CadAutomationBudget? budget = null;
        var commandTouched = false;
        var entityEditor38 = CadLispEntityEditHost38.ForEditor(editor);
        // The entity-edit lambdas read this variable when they are invoked, not when they are
        // built, so edits made while a DCL dialog is showing see true.
        var entityDialogOpen38 = false;
        // Null while the initializer runs; the Command lambda reads it at call time, after it is
        // set to the finished host, so ExecuteCommand receives this host.
        CadLispHost? created = null;
        var host = new CadLispHost
        {
            BeginEvaluation = () => { budget = null; commandTouched = false; },
            Editor56 = editor,
            SetPickfirst56 = ids => { editor.Selection.Clear(); foreach (var id in ids) editor.Selection.Add(id); },
            SelectionQueries = new CadLispSelectionProvider(editor),
            Entmod = (definition, token) => entityEditor38.Entmod(definition, token, CadLispEntityEditHost38.DefaultVisitor(token), () => budget ??= new CadAutomationBudget(editor), entityDialogOpen38),
            Entdel = (name, token) => entityEditor38.Entdel(name, token, CadLispEntityEditHost38.DefaultVisitor(token), () => budget ??= new CadAutomationBudget(editor), entityDialogOpen38),
            Entupd = (name, token) => entityEditor38.Entupd(name, token, CadLispEntityEditHost38.DefaultVisitor(token), entityDialogOpen38),
            EntmodQuery38 = (definition, token, visit) => entityEditor38.Entmod(definition, token, visit, () => budget ??= new CadAutomationBudget(editor), entityDialogOpen38),
            EntdelQuery38 = (name, token, visit) => entityEditor38.Entdel(name, token, visit, () => budget ??= new CadAutomationBudget(editor), entityDialogOpen38),
            EntupdQuery38 = (name, token, visit) => entityEditor38.Entupd(name, token, visit, entityDialogOpen38),
            // An aborted evaluation cancels the command that COMMAND left active.
            AbortEvaluation = () => { if (commandTouched) editor.Cancel(false); },
            Output = output,
            RequestInput = requestInput,
            ReadDclSource = readDclSource,
            ReadLispSource = readLispSource,
            FindFile = findFile,
            ShowDclDialog = showDclDialog == null ? null : (session, token) =>
            {
                // DCL dialogs refuse to open mid-command, and the entity editor is told a dialog
                // begins before the flag is raised.
                token.ThrowIfCancellationRequested();
                if (editor.ActiveCommand.Length > 0) throw new CadLispException("DCL needs the active command to finish first.");
                entityEditor38.BeginDialog();
                // The finally block lowers the flag and ends the dialog even when the dialog
                // callback throws or is cancelled.
                entityDialogOpen38 = true;
                try { return showDclDialog(session, token); }
                finally { entityDialogOpen38 = false; entityEditor38.EndDialog(); }
            },
            Command = (args, token) =>
            {
                // Set before ExecuteCommand runs, so a COMMAND that throws partway still lets
                // AbortEvaluation cancel the command it started.
                commandTouched = true;
                return ExecuteCommand(editor, args, token, budget ??= new CadAutomationBudget(editor), created);
            },
            Entmake = (definition, token) =>
            {
                token.ThrowIfCancellationRequested();
                if (editor.ActiveCommand.Length > 0) throw new CadLispException("ENTMAKE needs the active command to finish first.");
                // The entity is built with the current layer as the default; the definition may
                // name another layer, which is checked below.
                var entity = CadLispEntities.Create(definition, editor.Document.CurrentLayer);
                var layout = CadLispEntities.TargetLayout(definition, editor.Document);
                // A null target layout means the entity goes into the document's own entity list.
                var list = layout?.Entities ?? editor.Document.Entities;
                // Layer names match case-insensitively; ENTMAKE never creates a missing layer.
                if (!editor.Document.Layers.Any(layer => string.Equals(layer.Name, entity.Layer, StringComparison.OrdinalIgnoreCase))) throw new CadLispException("ENTMAKE needs an existing layer; create the layer first.");
                if (!editor.IsEditable(entity)) throw new CadLispException("The ENTMAKE layer is hidden or locked.");
                if (!CadValidation.TryValidateEntity(entity, out var entityError)) throw new CadLispException(entityError!);
                (budget ??= new CadAutomationBudget(editor)).CheckAdditional(editor, 1, CadAutomationBudget.PointCount([entity]));
                // Regenerates the id while it collides with an entity already in the target list;
                // after eight fresh ids (attempts 0 to 7) a ninth collision throws.
                for (var attempt = 0; list.Any(item => item.Id == entity.Id); attempt++)
                {
                    if (attempt == 8) throw new CadLispException("Cannot allocate an ENTMAKE handle.");
                    entity.Id = Guid.NewGuid();
                }
                // Cancellation is checked once more just before the drawing is touched, so a
                // cancelled call leaves the document unchanged.
                token.ThrowIfCancellationRequested();
                // Capture comes before the add, LastCreated and MarkModified, the same
                // capture-then-change-then-mark order SETVAR follows.
                editor.Capture();
                list.Add(entity);
                editor.LastCreated = entity.Id;
                editor.MarkModified();
                // Returns the definition as given, not a list rebuilt from the created entity.
                return definition;
            },
            GetVariable = name => sessionVariables is not null && CadLispSessionVariables.TryName(name, out var variable)
                ? GetSessionVariable(sessionVariables, variable) : GetVariableValue(editor, name),
            SetVariable = (name, value, token) => sessionVariables is not null && CadLispSessionVariables.TryName(name, out var variable)
                ? SetSessionVariable(editor, sessionVariables, variable, value, token) : SetVariableValue(editor, name, value, token)
        };
        created = host;
        return host;
    }

    /// <summary>
    /// Reads the provider value and runs it through CadLispSessionVariables.Validate before
    /// returning it as a LISP number.
    /// </summary>
    private static CadLispValue GetSessionVariable(ICadLispSessionVariables provider, CadLispSessionVariable variable)
    {
        var value = provider.Read(variable);
        CadLispSessionVariables.Validate(variable, value);
        return CadLispValue.Number(value);
    }

    private static CadLispValue SetSessionVariable(CadEditor editor, ICadLispSessionVariables provider, CadLispSessionVariable variable, CadLispValue value, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var raw = CadLisp.Number(value);
        // The value must be a whole number that fits in int: 2.0 becomes 2, while 2.5, infinity or
        // 3e9 are rejected.
        if (!double.IsFinite(raw) || raw != Math.Truncate(raw) || raw < int.MinValue || raw > int.MaxValue) throw new CadLispException("SETVAR needs a finite integer within the allowed range.");
        var requested = (int)raw;
        CadLispSessionVariables.Validate(variable, requested);
        // DYNMODE and MENUBAR cannot change while a command is active.
        if (editor.ActiveCommand.Length > 0 && variable is CadLispSessionVariable.DynamicMode or CadLispSessionVariable.MenuBar) throw new CadLispException("DYNMODE and MENUBAR need the active command to finish first.");
        token.ThrowIfCancellationRequested();
        // The current value is read and validated too, so a provider holding a value that fails
        // validation stops the write.
        var current = provider.Read(variable);
        CadLispSessionVariables.Validate(variable, current);
        token.ThrowIfCancellationRequested();
        // Writes only on change and returns the caller's original LISP value, not the converted
        // int.
        if (current != requested) provider.Write(variable, requested, token);
        return value;
    }
    /// <summary>
    /// Array index is the INSUNITS code, so the 25 labels cover codes 0 to 24 (for example 4 is
    /// "mm").
    /// </summary>
    private static readonly string[] InsertionUnitLabels = { "unitless", "in", "ft", "mi", "mm", "cm", "m", "km", "uin", "mil", "yd", "angstrom", "nm", "um", "dm", "dam", "hm", "Gm", "au", "ly", "pc", "usft", "usin", "usyd", "usmi" };
    /// <summary>
    /// Case-insensitive; a command outside this set can still run when editor.Commands reports it
    /// as scriptable.
    /// </summary>
    private static readonly HashSet<string> AllowedCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "LINE", "PLINE", "CIRCLE", "RECTANG", "POLYGON", "ARC", "ELLIPSE", "TEXT", "POINT", "DIMLINEAR", "DIMALIGNED", "HATCH", "DIST", "AREA", "MOVE", "COPY", "ROTATE", "SCALE", "MIRROR", "OFFSET", "ERASE", "EXPLODE", "TRIM", "EXTEND", "FILLET", "CHAMFER", "ARRAYRECT", "STRETCH", "UNDO", "REDO", "SELECTALL", "REGEN"
    };
    /// <summary>
    /// Processes COMMAND arguments left to right: nil cancels, a string with no command active
    /// starts one, and every later value is fed to the running command and must change editor
    /// state.
    /// </summary>
    private static CadLispValue ExecuteCommand(CadEditor editor, IReadOnlyList<CadLispValue> args, CancellationToken token, CadAutomationBudget budget, CadLispHost? host = null)
    {
        token.ThrowIfCancellationRequested();
        // Caps the argument list at 4096 entries before any formatting or submission.
        if (args.Count > 4096) throw new CadLispException("COMMAND exceeds the argument limit.");
        // (command) with no arguments just cancels the active command and returns nil.
        if (args.Count == 0)
        {
            editor.Cancel(false);
            return CadLispValue.Nil;
        }
        // Application rules need both a host that has Editor56 and CadLisp.InApplication56 set.
        var applications = host?.Editor56 is not null && CadLisp.InApplication56;
        // All arguments are formatted before any is submitted, so an unformattable value throws
        // before the editor changes; in application mode entity names and selection sets become
        // empty placeholders because they are submitted as objects below.
        var formatted = args.Select(value => applications && value.Kind is CadLispKind.Ename or CadLispKind.Pickset ? "" : FormatArgument(value, applications)).ToArray();
        for (var index = 0; index < args.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            // A nil argument cancels whatever is active and the loop continues, so a following
            // string can start a fresh command.
            if (args[index].IsNil)
            {
                editor.Cancel(false);
                continue;
            }
            if (applications && editor.ActiveCommand.Length > 0 && args[index].Kind is CadLispKind.Ename or CadLispKind.Pickset)
            {
                // Entity names and selection sets go to the running command as objects.
                var ids = args[index].Kind == CadLispKind.Ename
                    ? new List<Guid> { args[index].EntityNameValue.EntityId }
                    : args[index].PicksetValue.Members.Select(member => member.EntityId).ToList();
                // The command name is saved before submitting so the EXPLODE check below sees both
                // the command that received the objects and the one still running.
                var activeCommand = editor.ActiveCommand;
                if (!editor.SubmitObjects56(ids)) throw new CadLispException("The command rejected the objects given to it. " + editor.Prompt);
                // A trailing object argument ends EXPLODE's selection.
                if (activeCommand == "EXPLODE" && editor.ActiveCommand == "EXPLODE" && index == args.Count - 1) editor.Submit("");
                continue;
            }
            var argument = formatted[index];
            // A single backslash string is a pause, honoured only in application mode while a
            // command is running.
            if (argument == "\\" && args[index].Kind == CadLispKind.String && editor.ActiveCommand.Length > 0 && applications)
            {
                // A declined pause cancels the command.
                if (applications && host?.PauseForUser56 is { } pause)
                {
                    if (!pause(token))
                    {
                        editor.Cancel(false);
                        throw new CadLispException("Function cancelled");
                    }
                    continue;
                }
                // With no pause callback, input is requested from the user as a point when the
                // command accepts points, otherwise as text; no RequestInput callback counts as
                // nil.
                var input = host?.RequestInput?.Invoke(new CadLispInputRequest(editor.AcceptsPointInput ? CadLispInputKind.Point : CadLispInputKind.String, editor.Prompt), token) ?? CadLispValue.Nil;
                // A nil reply is sent as an empty submission; if that changes nothing the command
                // is cancelled rather than left waiting.
                if (input.IsNil)
                {
                    var beforeReturn = Fingerprint(editor);
                    editor.Submit("");
                    var afterReturn = Fingerprint(editor);
                    if (beforeReturn == afterReturn) editor.Cancel(false);
                    continue;
                }
                // Formatted with application rules so a three-element reply keeps its Z.
                argument = FormatArgument(input, true);
            }
            // Stays empty when the argument feeds an already running command, so the no-change
            // exemption below covers only the argument that started the command.
            var requestedCommand = "";
            if (editor.ActiveCommand.Length == 0)
            {
                // In application mode an empty string with no active command is skipped instead of
                // raising an error.
                if (applications && args[index].Kind == CadLispKind.String && argument.Length == 0) continue;
                if (args[index].Kind != CadLispKind.String || argument.Length == 0) throw new CadLispException("COMMAND needs a command name before its arguments.");
                if (argument.Any(char.IsWhiteSpace)) throw new CadLispException("COMMAND needs the command name separate from its arguments.");
                // Aliases are resolved first, so checks and submission use the resolved name.
                requestedCommand = editor.CommandAliases.Resolve(argument);
                // A name that is neither allowed nor scriptable is swapped for its dash form when
                // that form is scriptable: a name FOO becomes -FOO, and -FOO is what gets
                // submitted.
                if (!AllowedCommands.Contains(requestedCommand) && !editor.Commands.IsScriptable(requestedCommand) && editor.Commands.IsScriptable("-" + requestedCommand)) argument = requestedCommand = "-" + requestedCommand;
                if (!AllowedCommands.Contains(requestedCommand) && !editor.Commands.IsScriptable(requestedCommand)) throw new CadLispException("COMMAND cannot run the file/interface or unsupported command " + requestedCommand + ".");
            }
            else if (!AllowedCommands.Contains(editor.ActiveCommand) && !editor.Commands.IsScriptable(editor.ActiveCommand))
                throw new CadLispException("The active command is not allowed from LISP.");
            // The budget is checked before each submission, so a limit stops the command before
            // that argument reaches the editor.
            budget.CheckBefore(editor, argument);
            // Snapshots taken either side of Submit are compared as tuples; any difference in the
            // eight fields counts as the argument being accepted.
            var before = Fingerprint(editor);
            editor.Submit(argument);
            // DIMLINEAR takes H, V or A after its two points without a visible change.
            var keywordAccepted = before.Command == "DIMLINEAR" && before.PendingPoints == 2 && argument.ToUpperInvariant() is "H" or "V" or "A";
            var after = Fingerprint(editor);
            // SELECTALL, REGEN, UNDO and REDO may leave no visible change.
            if (after == before && requestedCommand is not ("SELECTALL" or "REGEN" or "UNDO" or "REDO") && !keywordAccepted)
                throw new CadLispException("The command rejected the COMMAND argument \"" + argument + "\". " + editor.Prompt);
        }
        return CadLispValue.Nil;
    }

    /// <summary>
    /// Converts one LISP value to command-line text; nil becomes an empty string, which submits
    /// like pressing Enter.
    /// </summary>
    private static string FormatArgument(CadLispValue value, bool applications = false)
    {
        if (value.IsNil) return "";
        if (value.Kind == CadLispKind.String)
        {
            // Strings pass through unchanged up to 65,536 characters.
            if (value.Text.Length > 65_536) throw new CadLispException("The COMMAND argument is too long.");
            return value.Text;
        }
        if (value.Kind == CadLispKind.Number)
        {
            if (!CadValidation.IsNumber(value.NumberValue)) throw new CadLispException("The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.");
            // Round-trip format in the invariant culture, so 2.5 becomes "2.5" whatever the
            // current locale.
            return value.NumberValue.ToString("R", CultureInfo.InvariantCulture);
        }
        if (value.Kind == CadLispKind.Cons)
        {
            // Inside applications a three-element point keeps its Z.
            if (applications)
            {
                // In application mode a list of exactly three elements is joined in full, so (1 2
                // 3) becomes "1,2,3".
                var coordinates = value.ToList(4);
                if (coordinates is { Count: 3 })
                {
                    return string.Join(",", coordinates.Select(coordinate => CadLisp.Number(coordinate).ToString("R", CultureInfo.InvariantCulture)));
                }
            }
            // Any other list goes through CadLispEntities.Point and only X and Y are written, for
            // example (1 2) becomes "1,2".
            var point = CadLispEntities.Point(value);
            return point.X.ToString("R", CultureInfo.InvariantCulture) + "," + point.Y.ToString("R", CultureInfo.InvariantCulture);
        }
        throw new CadLispException("COMMAND accepts strings, numbers, 2D/3D points with Z=0 and nil to cancel.");
    }

    /// <summary>
    /// Captures command, prompt, pending point count, last point, document revision, selection wait
    /// state, selection count and entity count, which ExecuteCommand compares to judge whether a
    /// submission had effect.
    /// </summary>
    private static (string Command, string Prompt, int PendingPoints, CadPoint LastPoint, long Revision, bool AwaitingSelection, int Selection, int Entities) Fingerprint(CadEditor editor) =>
        (editor.ActiveCommand, editor.Prompt, editor.PendingPoints.Count, editor.LastPoint, editor.DocumentRevision, editor.AwaitingSelection, editor.Selection.Count, editor.Document.Entities.Count);

    // GETVAR handles CLAYER and INSUNITS here; other names go to the system variables.
    private static CadLispValue GetVariableValue(CadEditor editor, string name) => name.Trim().ToUpperInvariant() switch
    {
        "CLAYER" => CadLispValue.String(editor.Document.CurrentLayer),
        "INSUNITS" => CadLispValue.Number(InsertionUnitCode(editor.Document.Units)),
        var system => SystemVariable(editor, system)
    };

    /// <summary>
    /// Converts a system variable's text to a LISP value, using its declared type when a definition
    /// exists and guessing from the text otherwise.
    /// </summary>
    private static CadLispValue SystemVariable(CadEditor editor, string name)
    {
        // Session variables are only available through the interface session.
        if (CadLispSessionVariables.TryName(name.Trim().ToUpperInvariant(), out _)) throw new CadLispException(name.Trim().ToUpperInvariant() + " needs the interface session.");
        string value;
        // Editor command exceptions are rethrown as LISP exceptions carrying the same message.
        try { value = editor.Variables.Get(name); }
        catch (CadCommandException exception) { throw new CadLispException(exception.Message); }
        if (CadSystemVariables.Definitions.TryGetValue(name, out var definition))
            switch (definition.Type)
            {
                case CadVariableType.Integer or CadVariableType.Real:
                    // Integer and Real variables become numbers when the text parses; otherwise
                    // the raw text is returned.
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scalar) ? CadLispValue.Number(scalar) : CadLispValue.String(value);
                case CadVariableType.Point2 or CadVariableType.Point3:
                    // Point text that does not parse yields the default point instead of an error;
                    // Point2 returns two numbers, Point3 three.
                    var parsed = CadSystemVariables.ParsePoint(value) ?? default;
                    IEnumerable<CadLispValue> parts = definition.Type == CadVariableType.Point2 ? new[] { CadLispValue.Number(parsed.X), CadLispValue.Number(parsed.Y) } : new[] { CadLispValue.Number(parsed.X), CadLispValue.Number(parsed.Y), CadLispValue.Number(parsed.Z) };
                    return CadLispValue.FromList(parts);
            }
        // USERS* values and DWGNAME stay text.
        if ((value.Count(character => character == ',') is 1 or 2) && !name.StartsWith("USERS", StringComparison.OrdinalIgnoreCase) && CadSystemVariables.ParsePoint(value) is { } point)
            return CadLispValue.FromList(value.Count(character => character == ',') != 1 ? new[] { CadLispValue.Number(point.X), CadLispValue.Number(point.Y), CadLispValue.Number(point.Z) } : new[] { CadLispValue.Number(point.X), CadLispValue.Number(point.Y) });
        // Names starting with USERS and the exact name DWGNAME stay text even when their value
        // looks numeric; other numeric text becomes a number.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !name.StartsWith("USERS", StringComparison.OrdinalIgnoreCase) && name != "DWGNAME"
            ? CadLispValue.Number(number)
            : CadLispValue.String(value);
    }

    /// <summary>
    /// Walks the list cell by cell, formatting each element as a round-trip number, and stops at
    /// the first cell that is not a cons.
    /// </summary>
    private static IEnumerable<string> CadLispPoints(CadLispValue list)
    {
        for (var item = list; item.Kind == CadLispKind.Cons; item = item.Cdr) yield return CadLisp.Number(item.Car).ToString("R", CultureInfo.InvariantCulture);
    }

    // SETVAR writes variables with validation.
    private static CadLispValue SetVariableValue(CadEditor editor, string name, CadLispValue value, CancellationToken token)
    {
        // Runs only for names not handled by the session provider, and every such write is refused
        // while a command is active.
        token.ThrowIfCancellationRequested();
        if (editor.ActiveCommand.Length > 0) throw new CadLispException("SETVAR needs the active command to finish first.");
        switch (name.Trim().ToUpperInvariant())
        {
            case "CLAYER":
                var layer = CadLisp.String(value);
                // Matching ignores case, and the stored layer name is what gets assigned, so
                // "wall" can set a layer named "Wall".
                var matches = editor.Document.Layers.Where(item => string.Equals(item.Name, layer, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Rejected when no layer matches or when any case-insensitive match is frozen.
                if (matches.Length == 0 || matches.Any(item => item.Frozen)) throw new CadLispException("CLAYER needs an existing, thawed layer.");
                if (!string.Equals(editor.Document.CurrentLayer, matches[0].Name, StringComparison.OrdinalIgnoreCase))
                {
                    editor.Capture();
                    editor.Document.CurrentLayer = matches[0].Name;
                    editor.MarkModified();
                }
                // Returns the current layer name in its stored casing, not the string that was
                // passed.
                return CadLispValue.String(editor.Document.CurrentLayer);
            case "INSUNITS":
                // 0-24 are the standard drawing-units codes; other codes are an explicit error.
                var numericCode = CadLisp.Number(value);
                // Whole codes from 0 through 24 are accepted, so 4 selects "mm" while 25 or 1.5
                // throw.
                if (!double.IsFinite(numericCode) || numericCode < 0 || numericCode >= InsertionUnitLabels.Length || numericCode != Math.Truncate(numericCode)) throw new CadLispException("INSUNITS needs an integer code between 0 and 24.");
                var units = InsertionUnitLabels[(int)numericCode];
                // The document is captured and marked modified only when the unit label actually
                // changes.
                if (editor.Document.Units != units)
                {
                    editor.Capture();
                    editor.Document.Units = units;
                    editor.MarkModified();
                }
                return value;
        }
        var system = name.Trim().ToUpperInvariant();
        if (CadLispSessionVariables.TryName(system, out _)) throw new CadLispException(system + " needs the interface session.");
        // Strings pass as they are, lists are joined with commas ((1 2 3) becomes "1,2,3"), and
        // anything else is formatted as a round-trip number.
        var text = value.Kind == CadLispKind.String ? CadLisp.String(value) : value.Kind == CadLispKind.Cons ? string.Join(",", CadLispPoints(value)) : CadLisp.Number(value).ToString("R", CultureInfo.InvariantCulture);
        // Only variables whose definition is marked Saved are bracketed by Capture and
        // MarkModified; a failed TrySet throws after Capture, before MarkModified.
        var saved = CadSystemVariables.Definitions.TryGetValue(system, out var definition) && definition.Saved;
        if (saved) editor.Capture();
        if (!editor.Variables.TrySet(system, text, out var error)) throw new CadLispException(error!);
        if (saved) editor.MarkModified();
        return value;
    }
    /// <summary>
    /// Maps a document unit label back to its INSUNITS code, ignoring case; "inch" also maps to 1
    /// alongside "in", and an unknown label throws.
    /// </summary>
    private static int InsertionUnitCode(string units)
    {
        if (string.Equals(units, "inch", StringComparison.OrdinalIgnoreCase)) return 1;
        for (var index = 0; index < InsertionUnitLabels.Length; index++)
            if (string.Equals(units, InsertionUnitLabels[index], StringComparison.OrdinalIgnoreCase)) return index;
        throw new CadLispException("The drawing unit \"" + units + "\" has no known INSUNITS code.");
    }
}
