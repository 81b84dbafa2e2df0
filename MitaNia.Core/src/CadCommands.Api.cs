/*
 * Maps the names that command groups register to the bodies that do the work. Each entry only
 * forwards its context, and sometimes a name or argument, to a body elsewhere in the partial
 * class. Nested static classes group the entries by the registration that uses them. Only two
 * entries choose between bodies: CadExtended.NotForRdp switches on the running command's name, and
 * DisplayChoice switches on a variable name. CadComparison.ArrayCommand is the only entry that
 * prompts before dispatching.
 */
namespace MitaNia.Core;

/// <summary>The names the command groups register under (<c>Api.Break</c>, <c>CadExtended.Zoom</c>, <c>Ray</c> ...),
/// joined to the bodies that do the work under another name.</summary>
public static partial class CadCommands
{
    /// <summary>The modify, multiline and setting commands of RegisterModify, RegisterMLine and RegisterMisc.</summary>
    private static class Api
    {
        public static Task Break(CadCommandContext c) => BreakObject(c);
        /// <summary>
        /// Qualified with CadCommands because, inside Api, a bare Break would resolve to Api.Break,
        /// and this entry would then call BreakObject rather than the point-break body.
        /// </summary>
        public static Task Breakatpoint(CadCommandContext c) => CadCommands.Break(c);
        public static Task Join(CadCommandContext c) => JoinObjects(c);
        public static Task Array(CadCommandContext c) => ArraySelection(c);
        public static Task Copym(CadCommandContext c) => CopyMultiple(c);
        public static Task Ncopy(CadCommandContext c) => NestedCopy(c);
        public static Task Xplode(CadCommandContext c) => ExplodeWithProperties(c);
        /// <summary>
        /// Qualified because an unqualified Flatten would resolve to this same method and recurse
        /// without end.
        /// </summary>
        public static Task Flatten(CadCommandContext c) => CadCommands.Flatten(c);
        public static Task Mocoro(CadCommandContext c) => Move(c);
        public static Task Extrim(CadCommandContext c) => Trim(c);
        public static Task Exoffset(CadCommandContext c) => Offset57(c);
        /// <summary>
        /// Qualified for the same reason as Flatten: a bare Blend would resolve to Api.Blend
        /// itself.
        /// </summary>
        public static Task Blend(CadCommandContext c) => CadCommands.Blend(c);
        public static Task Change(CadCommandContext c) => ModifyProperties(c);
        public static Task Draworder(CadCommandContext c) => ChangeOrder(c);
        public static Task Texttofront(CadCommandContext c) => BringToFront(c);
        public static Task Fastselect(CadCommandContext c) => SelectTouching(c);
        public static Task Mline(CadCommandContext c) => CommandMLINE(c);
        public static Task Mlstyle(CadCommandContext c) => MultilineStyle(c);
        public static Task Mledit(CadCommandContext c) => MultilineEdit(c);
        public static Task Tilemode(CadCommandContext c) => SetTileMode(c);
        public static Task Wscurrent(CadCommandContext c) => SetWorkspace(c);
        public static Task Vtoptions(CadCommandContext c) => ViewTransitions(c);
        public static Task Convert(CadCommandContext c) => ConvertObjects(c);
        public static Task Cdorder(CadCommandContext c) => ArrangeByColor(c);
        public static Task Filter(CadCommandContext c) => FilterAsync(c);
    }

    /// <summary>ZOOM and the reference commands of RegisterXrefs.</summary>
    private static class CadExtended
    {
        public static Task Zoom(CadCommandContext c) => ZoomMenu(c);
        public static Task XList(CadCommandContext c) => ListReference(c);

        /// <summary>XOPEN, REFEDIT, REFSET and QLATTACH share this entry; the command's own name picks the body.</summary>
        public static Task NotForRdp(CadCommandContext c) => c.Name switch
        {
            "XOPEN" => Xref(c),
            "REFEDIT" => RefEditDialog(c),
            "REFSET" => ReferenceSet(c),
            _ => MleaderAlign(c),
        };
    }

    private static class CadComparison
    {
        /// <summary>ARRAY: the selection, then the array type, each type running its own command.</summary>
        public static async Task ArrayCommand(CadCommandContext c)
        {
            // The objects are chosen once, before the type prompt, and the same selection goes to
            // whichever array body runs.
            var objects = await c.SelectRequired("Select objects");
            // Rectangular is offered as the default, so pressing Enter is read as that choice.
            var type = await c.GetKeyword("Enter array type", "Rectangular PAth POlar", "Rectangular");
            // PAth and POlar each pick their own body. Any other keyword, or an empty reply, runs
            // the rectangular array. Any other status, such as a cancel, ends the command without
            // creating an array.
            if (type.IsKeyword("PAth")) await ArrayPath56(c, objects);
            else if (type.IsKeyword("POlar")) await ArrayPolar56(c, objects);
            else if (type.Status == CadInputStatus.Keyword || type.None) await ArrayRect56(c, objects);
        }
    }

    /// <summary>
    /// Holds only the TEXTFIT entry, which forwards to FitText.
    /// </summary>
    private static class CadDimensionTextFitCommand
    {
        public static Task Run(CadCommandContext c) => FitText(c);
    }

    /// <summary>
    /// Holds only the text-mask entry, which forwards to MaskText.
    /// </summary>
    private static class CadTextMaskCommand
    {
        public static Task Run(CadCommandContext c) => MaskText(c);
    }

    /// <summary>
    /// These class-level entries forward their arguments unchanged to the asynchronous bodies.
    /// </summary>
    private static Task Ray(CadCommandContext c) => RayAsync(c);
    private static Task Trace(CadCommandContext c) => TraceAsync(c);
    private static Task Solid(CadCommandContext c) => SolidAsync(c);
    private static Task Donut(CadCommandContext c) => DonutAsync(c);
    private static Task Divide(CadCommandContext c) => DivideAsync(c);
    private static Task Measure(CadCommandContext c) => MeasureAsync(c);
    private static Task Breakline(CadCommandContext c) => BreaklineAsync(c);
    private static Task MinusHatch(CadCommandContext c) => HatchCommand(c);
    private static Task SuperHatch(CadCommandContext c) => SuperHatchAsync(c);
    private static Task PasteBlock(CadCommandContext c) => BlockPaste(c);
    private static Task TableEdit(CadCommandContext c) => TableEditAsync(c);
    private static Task TableExport(CadCommandContext c) => TableExportAsync(c);
    private static Task CtableStyle(CadCommandContext c) => SetCurrentTableStyle(c);
    private static Task DataLinkUpdate(CadCommandContext c) => UpdateDataLinks(c);
    private static Task DimensionConstraint(CadCommandContext c) => ConstraintSettings(c);
    private static Task ConvertConstraints(CadCommandContext c) => ConstraintFromDimension(c);
    private static Task ConstraintDisplay(CadCommandContext c) => ConstraintBar(c);
    /// <summary>
    /// Only the exact, case-sensitive name IMAGEQUALITY runs ImageQuality. Every other variable
    /// name runs Frame.
    /// </summary>
    private static Task DisplayChoice(CadCommandContext c, string variable) => variable == "IMAGEQUALITY" ? ImageQuality(c) : Frame(c);
    private static Task ShapeText(CadCommandContext c) => Shape(c);
    private static Task PurgeShapes(CadCommandContext c) => Mkshape(c);
    private static Task MakeLineType(CadCommandContext c) => Mkltype(c);
    /// <summary>
    /// The block parameter, the preset and the end keyword are passed through to BAUTHOR as given,
    /// nulls included.
    /// </summary>
    private static Task BuildAction(CadCommandContext c, CadBlockParameter? given, string? preset, string? end) => BAUTHOR(c, given, preset, end);
    private static Task EditControlVertices(CadCommandContext c, CadEntity target) => VertexEdit(c, target);
    /// <summary>
    /// The hide flag goes straight to the context's visibility-objects call, which decides whether
    /// the objects are shown or hidden.
    /// </summary>
    private static Task ToggleVisibilitySelection(CadCommandContext c, bool hide) => c.ShowVisibilityObjectsAsync(hide);
}
