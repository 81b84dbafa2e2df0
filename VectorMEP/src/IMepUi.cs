using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// The dialogs a command may open. Each default answers as a cancelled
/// dialog would, so a process without a window still runs the command.
/// </summary>
public interface IMepUi
{
    /// <summary>True while a window is open to answer the dialogs.</summary>
    bool Available { get; }

    /// <summary>
    /// This member has no default body, so every implementation must answer it, even one without a
    /// window. The bool result reports whether the options were accepted.
    /// </summary>
    bool EditRouteOptions(CadCommandContext c, MepProject project,
        MepRouteOptions options, bool pipe);

    /// <summary>
    /// This member has no default body either, so a windowless implementation must return its own
    /// answer. Null stands for a cancelled edit.
    /// </summary>
    MepProjectEdit? EditProject(CadCommandContext c, MepProject project);

    /// <summary>
    /// This member also needs an implementation in every class. Null means no product was chosen.
    /// </summary>
    MepInstallChoice? ChooseProduct(CadCommandContext c, MepProject project);

    /// <summary>
    /// Which way two pipes enter a chamber, and the gap between them (spec 25.2).
    /// The suggestion - from the direct one's orientation and the main's
    /// diameter - is pre-filled; a null here is a cancelled dialog.
    /// </summary>
    MepParallelChoice? EditParallelPipes(CadCommandContext c,
        MepProject project, MepParallelChoice suggested) => null;

    /// <summary>
    /// The window runs the calculation itself through run, once per request it builds. It calls
    /// report when the user asks for it. The false default leaves the command with nothing shown.
    /// </summary>
    bool ShowCalculation(CadCommandContext c, MepProject project,
        IReadOnlyList<string> systems,
        Func<MepCalcRequest, List<MepCalcSummary>> run, Action report)
        => false;

    /// <summary>
    /// The window edits the two lists in place, and true means the edits are kept.
    /// </summary>
    bool EditCircuitDesigner(CadCommandContext c, List<MepCdDeviceRow> devices,
        List<MepCdWireRow> wires)
        => false;

    /// <summary>
    /// save takes a string and returns one, and design produces a string on demand.
    /// </summary>
    bool ShowFloorHeating(CadCommandContext c, List<MepFhRow> rows, string summary,
        IReadOnlyList<string> notes, Func<string, string> save, Func<string> design)
        => false;

    /// <summary>
    /// save takes a string and returns one, as in the floor heating dialog.
    /// </summary>
    bool ShowDrainage(CadCommandContext c, List<MepDrainRow> rows, string summary,
        IReadOnlyList<string> fixtures, Func<string, string> save)
        => false;

    /// <summary>
    /// The window may call calculate with a null dictionary as well as with pending edits. It may
    /// get a null calculation back and must handle that.
    /// </summary>
    MepCircuitManagerAnswer? ManageCircuits(CadCommandContext c, MepProject project,
        string? board, Func<IReadOnlyDictionary<CadEntity, MepCircuitEdit>?, MepElectricalCalc?> calculate)
        => null;

    /// <summary>
    /// Null is a question left unanswered, as if cancelled.
    /// </summary>
    MepAnswer? Ask(CadCommandContext c, MepAsk ask) => null;

    /// <summary>
    /// link is called with a flag and returns fresh rows. disconnect and select are optional, so
    /// the window must cope with either being null.
    /// </summary>
    bool ShowNodes(CadCommandContext c,
        Func<bool, List<MepNodeRow>> link, Action? disconnect = null,
        Action<List<CadEntity>>? select = null)
        => false;

    /// <summary>
    /// The window returns the entities to select from the check. Null, the default, means nothing
    /// is selected.
    /// </summary>
    List<CadEntity>? ShowCheck(CadCommandContext c,
        IReadOnlyList<(string Label, string Count, bool Bad)> tiles,
        List<MepCheckItem> items)
        => null;

    (List<MepStorey> Storeys, string Elevation)? EditStoreys(
        CadCommandContext c, MepProject project)
        => null;

    /// <summary>
    /// The height of the selected part in the same editor as the pipe run
    /// (spec 33.13): the storey's default and which part of the selection it
    /// applies to - this pipe, this storey's part of a sectioned run, or
    /// only this run.
    /// </summary>
    MepHeightChoice? EditHeight(CadCommandContext c, MepProject project,
        MepHeightChoice? suggested, MepStorey? storey, MepSection section)
        => null;

    /// <summary>
    /// The window calls calculate for its rows, points and systems. It passes the labelled entities
    /// to apply, which returns a string for the window to show.
    /// </summary>
    bool ShowReport(CadCommandContext c,
        Func<(List<MepReportRow> Rows, List<MepReportTerminal> Points,
            List<string> Systems)> calculate,
        Func<IEnumerable<(CadEntity Entity, string Label)>, string> apply)
        => false;

    /// <summary>
    /// This edits the group in place, and true means the change is kept.
    /// </summary>
    bool EditTextFormats(CadCommandContext c, MepProject project, MepTextGroup group)
        => false;

    /// <summary>
    /// The window calls find to preview the matches before it returns the request. Null means it
    /// was cancelled.
    /// </summary>
    MepTextReplaceRequest? ReplaceText(CadCommandContext c, MepProject project,
        IReadOnlyList<string> systems, bool hasSelection,
        Func<MepTextReplaceRequest, List<string>> find)
        => null;

    /// <summary>
    /// The window asks rows for each template, scope and flag combination it needs. Nothing is
    /// computed unless it does.
    /// </summary>
    bool ShowSchedule(CadCommandContext c, MepProject project,
        Func<MepBomTemplate, MepScope, bool, List<MepBomRow>> rows,
        bool hasSelection, string drawing)
        => false;

    /// <summary>
    /// The sets to keep (spec 12.6) - each with the count of what it would
    /// select (<paramref name="count"/>) - and whether one is being chosen.
    /// </summary>
    string? EditFilters(CadCommandContext c, MepProject project,
        Func<MepSelectionSet, int> count, bool choose)
        => null;

    /// <summary>
    /// When editing is true, suggested holds the existing opening.
    /// </summary>
    MepOpeningRequest? EditOpening(CadCommandContext c, MepProject project,
        MepOpening? suggested, bool editing)
        => null;

    /// <summary>
    /// The anchor, arrow side, margin and system of a free text (spec 35.3).
    /// </summary>
    MepFreeTextRequest? EditFreeText(CadCommandContext c, MepProject project,
        MepFreeTextRequest? suggested, bool editing) => null;

    /// <summary>
    /// suggested pre-fills the dialog, and systems limits the choices shown.
    /// </summary>
    MepRiserRequest? EditRiser(CadCommandContext c, MepProject project,
        MepRiserRequest? suggested, IReadOnlyList<string> systems)
        => null;

    /// <summary>
    /// The columns to include and how one region continues on the next
    /// (spec 36.3.2, 36.3.4); the next mark number comes from the schedules
    /// already on the sheet.
    /// </summary>
    MepIndexRequest? RunningIndex(CadCommandContext c, MepProject project,
        List<MepIndexRow> rows, Func<MepIndexFormat, int, int> next) => null;

    /// <summary>
    /// The description text of a selected dimension (spec 32.3): which value
    /// it shows, where it may move to, and the text itself. A null result is
    /// a captured dimension left at its recorded extent.
    /// </summary>
    MepDimensionTextEdit? EditDimensionText(CadCommandContext c,
        MepProject project, MepTextGroup group, MepDimensionTextEdit? current,
        Func<MepDimensionTextEdit, List<string>> rows)
        => null;

    /// <summary>
    /// marked is passed by reference, so the window can add to or clear it. save receives a string
    /// and the current rows.
    /// </summary>
    MepOpeningsAnswer? ShowOpenings(CadCommandContext c, List<MepOpeningRow> rows,
        HashSet<Guid> marked, Func<string, IReadOnlyList<MepOpeningRow>, string> save)
        => null;

    /// <summary>
    /// suggested pre-fills the dialog. A null answer means no property is changed.
    /// </summary>
    MepChangeRequest? ChangeProperty(CadCommandContext c, MepProject project,
        IReadOnlyList<string> systems, MepChangeRequest suggested)
        => null;

    (MepReplaceRequest Request, HashSet<Guid> Marked)? Replace(
        CadCommandContext c, MepProject project, IReadOnlyList<string> systems,
        Func<MepReplaceRequest, List<MepReplaceRow>> test)
        => null;

    (MepReplaceRequest Request, HashSet<Guid> Marked)? Replace(
        CadCommandContext c, MepProject project, IReadOnlyList<string> systems,
        IReadOnlyDictionary<Guid, IReadOnlyList<MepPlanLine>>? plan,
        Func<MepReplaceRequest, List<MepReplaceRow>> test)
        => Replace(c, project, systems, test);

    /// <summary>
    /// A null bands list is allowed. level and nr are shown with the rows, and save is called with
    /// a string and returns one.
    /// </summary>
    bool ShowRoute(CadCommandContext c, string title, List<MepRouteRow> rows,
        string summary, IReadOnlyList<double>? bands, double level, double nr,
        Func<string, string> save)
        => false;
}

/// <summary>One pipe on the route, as the window's trace lines it up.</summary>
public sealed record MepRouteRow(string Part, string Size, double Flow,
    double Velocity, double Drop, double Total);

/// <summary>
/// The command's answer to the change-property dialog (spec 19.9): the
/// property, its value and where it came from, plus the other properties the
/// dialog may change at the same time.
/// </summary>
public sealed record MepChangeRequest(string Property, string Value,
    bool FromObject, MepScope Scope, IReadOnlyList<string> Systems,
    MepPartGroup Group,
    IReadOnlyList<MepPropertyValue>? Also = null)
{
    /// <summary>Everything to change, the property asked for first.</summary>
    public IReadOnlyList<MepPropertyValue> Changes =>
        [new MepPropertyValue(Property, Value, FromObject),
            .. (Also ?? Array.Empty<MepPropertyValue>())];
}

/// <summary>One property and its value placed at an object's own or at the layer's.</summary>
public sealed record MepPropertyValue(string Property, string Value,
    bool FromObject);

/// <summary>
/// The command's answer to the Replace dialog (spec 19.5) - the model-level
/// data the dialog reads and returns; the window's labels and logos live with
/// the window.
/// </summary>
public sealed record MepReplaceRequest(bool Series, string From, string To,
    string? Size, MepScope Scope, IReadOnlyList<string> Systems);
