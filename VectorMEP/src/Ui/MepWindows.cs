/*
 * Opens the MEP dialog windows modally through MepTheme.Modal on behalf of the commands. Every
 * method checks Available before building a window, which needs WPF to load, an application, a
 * call on its dispatcher thread and a loaded main window; most also require MepUi.Dialogs, and a
 * failed check returns null or false. Most answer-returning methods read the window's answer only
 * when Modal returned true, so null covers both an unavailable UI and a cancelled dialog. The Show
 * methods that return bool return true once the window has been shown, whatever the user chose.
 */
using System.IO;
using System.Windows;
using MitaNia.Core;

namespace VectorMEP.Ui;

/// <summary>
/// The MEP forms, shown only while the main window is loaded and on its own thread.
/// </summary>
internal sealed class MepWindows : IMepUi
{
    /// <summary>
    /// Loads is checked first and &amp;&amp; stops there, so Ready and its WPF types are never
    /// reached in a process without WPF.
    /// </summary>
    public bool Available => Loads && Ready();

    /// <summary>
    /// Whether WPF loads in this process at all; where it does not (Linux, a headless host), every
    /// dialog answers as cancelled and the commands take their command-line path.
    /// </summary>
    private static readonly bool Loads = CanLoad();

    /// <summary>
    /// Only a missing or unreadable assembly counts as no WPF; any other exception escapes, and as
    /// this runs in a static initializer it would surface on the class's first use.
    /// </summary>
    private static bool CanLoad()
    {
        try
        {
            // Loading by name tests for the assembly without touching any of its types.
            System.Reflection.Assembly.Load("PresentationFramework");
            return true;
        }
        catch (Exception error) when (error is IOException or BadImageFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The WPF calls live here, apart from <see cref="Available"/>, so they are compiled only once
    /// the assembly is known to load.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Ready()
    {
        var app = Application.Current;
        // CheckAccess is false off the UI thread, and a null main window makes the last test false
        // rather than throwing.
        return app is not null && app.Dispatcher.CheckAccess() && app.MainWindow?.IsLoaded == true;
    }

    public bool EditRouteOptions(CadCommandContext c, MepProject project, MepRouteOptions options, bool pipe)
    {
        // Unlike the other methods, this one tells the user why no window opened.
        if (!Available)
        {
            c.Message("Vector MEP: the Options window needs the VectorCAD window; answer the prompts instead.");
            return false;
        }

        // A carrier system gets its own options form instead of the shared one.
        if (!pipe && project.System(options.System) is { } carrier && MepSystemTypes.IsCarrier(carrier.Type))
            return MepTheme.Modal(new MepTrayOptionsWindow(project, options)) == true;

        // The shared form is told whether the route is a pipe.
        return MepTheme.Modal(new MepRouteOptionsWindow(project, options, pipe)) == true;
    }

    public MepCircuitManagerAnswer? ManageCircuits(CadCommandContext c, MepProject project, string board, Func<IReadOnlyDictionary<CadEntity, MepCircuitEdit>, MepElectricalCalc> calculate)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepCircuitManagerWindow(project, board, calculate);

        return MepTheme.Modal(window) == true ? window.Answer : null;
    }

    /// <summary>
    /// No window is built unless both checks pass, and false covers an unavailable UI as well as a
    /// cancelled dialog.
    /// </summary>
    public bool EditCircuitDesigner(CadCommandContext c, List<MepCdDeviceRow> devices, List<MepCdWireRow> wires) =>
        Available && MepUi.Dialogs(c) && MepTheme.Modal(new MepCircuitDesignerWindow(devices, wires)) == true;

    public bool ShowFloorHeating(CadCommandContext c, List<MepFhRow> rows, string summary, IReadOnlyList<string> notes, Func<string, string> save, Func<string> design)
    {
        if (!Available || !MepUi.Dialogs(c))
            return false;

        // Modal's result is ignored; the window takes save and notes in the opposite order from
        // this method's parameters.
        MepTheme.Modal(new MepFloorHeatingWindow(rows, summary, save, notes, design));
        return true;
    }

    public bool ShowDrainage(CadCommandContext c, List<MepDrainRow> rows, string summary, IReadOnlyList<string> fixtures, Func<string, string> save)
    {
        if (!Available || !MepUi.Dialogs(c))
            return false;

        MepTheme.Modal(new MepDrainageWindow(rows, summary, fixtures, save));
        return true;
    }

    public MepInstallChoice? ChooseProduct(CadCommandContext c, MepProject project)
    {
        if (!Available)
            return null;

        // Only Available is checked here, not MepUi.Dialogs; the window gets the list
        // MepLibrary.Available returns at the time of the call.
        var window = new MepInstallWindow(project, MepLibrary.Available());
        return MepTheme.Modal(window) == true ? window.Choice : null;
    }

    public bool ShowCalculation(CadCommandContext c, MepProject project, IReadOnlyList<string> systems, Func<MepCalcRequest, List<MepCalcSummary>> run, Action report)
    {
        if (!Available || !MepUi.Dialogs(c))
            return false;

        MepTheme.Modal(new MepCalcWindow(project, systems, run, report));
        return true;
    }

    public MepAnswer? Ask(CadCommandContext c, MepAsk ask)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepAskWindow(ask);
        return MepTheme.Modal(window) == true ? window.Answer : null;
    }

    public bool ShowRoute(CadCommandContext c, string title, List<MepRouteRow> rows, string summary, IReadOnlyList<double> bands, double level, double nr, Func<string, string> save)
    {
        if (!Available || !MepUi.Dialogs(c))
            return false;

        // The bands, level and nr values are handed to the window as given.
        MepTheme.Modal(new MepRouteWindow(title, rows, summary, bands, level, nr, save));
        return true;
    }

    public MepOpeningRequest? EditOpening(CadCommandContext c, MepProject project, MepOpening suggested, bool editing)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepOpeningWindow(project, suggested, editing);
        return MepTheme.Modal(window) == true ? window.Request : null;
    }

    public MepOpeningsAnswer? ShowOpenings(CadCommandContext c, List<MepOpeningRow> rows, HashSet<Guid> marked, Func<string, IReadOnlyList<MepOpeningRow>, string> save)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepOpeningsWindow(rows, marked, save);
        // Modal's result is ignored and the window's Answer taken either way; when it has none, an
        // answer with a null first value and no Guids comes back, so this method gives null only
        // when no window could open.
        MepTheme.Modal(window);

        return window.Answer ?? new MepOpeningsAnswer(null, Array.Empty<Guid>());
    }

    public MepRiserRequest? EditRiser(CadCommandContext c, MepProject project, MepRiserRequest suggested, IReadOnlyList<string> systems)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepRiserWindow(project, suggested, systems);
        return MepTheme.Modal(window) == true ? window.Request : null;
    }

    public MepIndexRequest? RunningIndex(CadCommandContext c, MepProject project, List<MepIndexRow> rows, Func<MepIndexFormat, int, int> next)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepIndexWindow(project, rows, next);
        return MepTheme.Modal(window) == true ? window.Request : null;
    }

    public MepFreeTextRequest? EditFreeText(CadCommandContext c, MepProject project, MepFreeTextRequest suggested, bool editing)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepFreeTextWindow(project, suggested, editing);
        if (MepTheme.Modal(window) != true)
            return null;

        // The project is stored in the document only on acceptance, and before the request is
        // returned.
        project.Store(c.Document);
        return window.Request;
    }

    public string? EditFilters(CadCommandContext c, MepProject project, Func<MepSelectionSet, int> count, bool choose)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepFiltersWindow(project, count, choose);
        // Chosen is the window's string answer, returned only on acceptance.
        return MepTheme.Modal(window) == true ? window.Chosen : null;
    }

    public bool ShowSchedule(CadCommandContext c, MepProject project, Func<MepBomTemplate, MepScope, bool, List<MepBomRow>> rows, bool hasSelection, string drawing)
    {
        if (!Available || !MepUi.Dialogs(c))
            return false;

        MepTheme.Modal(new MepScheduleWindow(project, rows, hasSelection, drawing));
        return true;
    }

    public MepDimensionTextEdit? EditDimensionText(CadCommandContext c, MepProject project, MepTextGroup group, MepDimensionTextEdit current, Func<MepDimensionTextEdit, List<string>> rows)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepDimensionTextWindow(project, group, current, rows);
        return MepTheme.Modal(window) == true ? window.Result : null;
    }

    public MepTextReplaceRequest? ReplaceText(CadCommandContext c, MepProject project, IReadOnlyList<string> systems, bool hasSelection, Func<MepTextReplaceRequest, List<string>> find)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepTextReplaceWindow(project, systems, hasSelection, find);
        return MepTheme.Modal(window) == true ? window.Request : null;
    }

    public bool EditTextFormats(CadCommandContext c, MepProject project, MepTextGroup group) =>
        Available && MepUi.Dialogs(c) && MepTheme.Modal(new MepTextFormatsWindow(project, group)) == true;

    public MepChangeRequest? ChangeProperty(CadCommandContext c, MepProject project, IReadOnlyList<string> systems, MepChangeRequest suggested)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepChangePropertyWindow(project, systems, suggested);
        return MepTheme.Modal(window) == true ? window.Request : null;
    }

    public (MepReplaceRequest Request, HashSet<Guid> Marked)? Replace(CadCommandContext c, MepProject project, IReadOnlyList<string> systems, Func<MepReplaceRequest, List<MepReplaceRow>> test) =>
        Replace(c, project, systems, new Dictionary<Guid, IReadOnlyList<MepPlanLine>>(), test);

    /// <summary>
    /// The current plan's runs beside the test grid.
    /// </summary>
    public (MepReplaceRequest Request, HashSet<Guid> Marked)? Replace(CadCommandContext c, MepProject project, IReadOnlyList<string> systems, IReadOnlyDictionary<Guid, IReadOnlyList<MepPlanLine>> plan, Func<MepReplaceRequest, List<MepReplaceRow>> test)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepReplaceWindow(project, systems, test, plan);
        // Answer pairs the request with the set of Guids marked in the window.
        return MepTheme.Modal(window) == true ? window.Answer : null;
    }

    public bool ShowNodes(CadCommandContext c, Func<bool, List<MepNodeRow>> link, Action? disconnect = null, Action<List<CadEntity>>? select = null)
    {
        if (!Available || !MepUi.Dialogs(c))
            return false;

        // The optional disconnect and select actions reach the window as given, null included.
        MepTheme.Modal(new MepNodesWindow(link, disconnect, select));
        return true;
    }

    /// <summary>
    /// The tiles are the checked systems with their categories.
    /// </summary>
    public List<CadEntity>? ShowCheck(CadCommandContext c, IReadOnlyList<(string Label, string Count, bool Bad)> tiles, List<MepCheckItem> items)
    {
        if (!Available || !MepUi.Dialogs(c))
            return null;

        var window = new MepCheckWindow(tiles, items);
        // The entities to select come back only on acceptance.
        return MepTheme.Modal(window) == true ? window.ToSelect : null;
    }

    public (List<MepStorey> Storeys, string Elevation)? EditStoreys(CadCommandContext c, MepProject project)
    {
        // Storeys, parallel pipes, height and project edits check only Available, not
        // MepUi.Dialogs.
        if (!Available)
            return null;

        var window = new MepStoreysWindow(project);
        // A result needs both acceptance and a non-null Storeys list; the window's Active value
        // becomes the elevation.
        return MepTheme.Modal(window) == true && window.Storeys is { } storeys ? (storeys, window.Active) : null;
    }

    public MepParallelChoice? EditParallelPipes(CadCommandContext c, MepProject project, MepParallelChoice suggested)
    {
        if (!Available)
            return null;

        var window = new MepParallelWindow(project, suggested);
        return MepTheme.Modal(window) == true ? window.Choice : null;
    }

    public MepHeightChoice? EditHeight(CadCommandContext c, MepProject project, MepHeightChoice suggested, MepStorey storey, MepSection section)
    {
        if (!Available)
            return null;

        var window = new MepHeightWindow(suggested, storey, section);
        return MepTheme.Modal(window) == true ? window.Choice : null;
    }

    public bool ShowReport(CadCommandContext c, Func<(List<MepReportRow> Rows, List<MepReportTerminal> Points, List<string> Systems)> calculate, Func<IEnumerable<(CadEntity Entity, string Label)>, string> apply)
    {
        // The report opens only while CMDDIA is on.
        if (!Available || !c.Variables.GetFlag("CMDDIA"))
            return false;

        MepTheme.Modal(new MepReportWindow(calculate, apply));
        return true;
    }

    public MepProjectEdit? EditProject(CadCommandContext c, MepProject project)
    {
        if (!Available)
            return null;

        // The window edits a copy made by a JSON round trip, so the caller's project object is
        // never handed to it; CheckProject gets the edited copy with this command's context, and
        // the window also gets the drawing's file name and the project file's path and state.
        var window = new MepProjectWindow(MepProject.FromJson(project.ToJson()), Path.GetFileName(c.Document.Name),
            edited => MepCommands.CheckProject(c, edited),
            MepProjectFile.PathOf(c.Document), MepProjectFile.State(c.Document));

        // On acceptance the edited project comes back with the window's ConnectTo and Disconnect
        // values; a cancel gives null.
        return MepTheme.Modal(window) == true ? new MepProjectEdit(window.Result, window.ConnectTo, window.Disconnect) : null;
    }
}
