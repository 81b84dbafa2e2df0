/*
 * Commands for paper-space viewports and layouts, plus launchers for assist palettes. Several
 * viewport commands require exactly one selected viewport in a layout with TabOrder above zero,
 * record undo, change one property and mark the scene dirty. Layout commands choose a layout
 * through Pick's TabOrder-sorted dropdown and then rename it, delete one of its viewports or move
 * to the neighbouring tab. Assist keeps a PaletteState in the context, queues and runs the chosen
 * command, shows the palette, and then queues the anchor command again, so the launch order
 * matters.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    // ---- Viewports & layouts ----
    public static Task LayoutViewportDeleteAsync(CadCommandContext c) => Layout(c, viewportsOnly: true);
    public static Task LayoutViewportSetShapeAsync(CadCommandContext c) => Shapes(c, viewport: true);
    /// <summary>
    /// The first action runs on a yes answer and the second on No, so the selected viewports are
    /// switched on or off.
    /// </summary>
    public static Task LayoutViewportSetOnOffAsync(CadCommandContext c) => Flags(c, vp => vp.On = true, vp => vp.On = false, viewport: true);
    public static Task LayoutViewportSetLockAsync(CadCommandContext c) => VpLock(c, true);
    public static Task LayoutViewportSetNoLockAsync(CadCommandContext c) => VpLock(c, false);
    /// <summary>
    /// With def 1 the reply is used as is after the lower bound; e.g. 2.5 gives zoom 2.5, while 0
    /// or a negative value gives 0.0001.
    /// </summary>
    public static Task LayoutViewportFitToViewAsync(CadCommandContext c) => VpNum(c, "Zoom factor <1.0>:", (vp, v) => vp.Zoom = v, 1);
    public static Task LayoutViewportGlobalScaleAsync(CadCommandContext c) => VpScale(c,false);
    public static Task LayoutViewportNonRectangularSetAsync(CadCommandContext c) => Shapes(c, viewport: false);
    public static Task LayoutViewportScaleRatioAsync(CadCommandContext c) => VpScale(c,true);
    public static Task LayoutViewportClipAsync(CadCommandContext c) => c.UiAsync(async u =>
    {
        if (await c.PromptAndSelectAsync() != PromptReply.Accepted || c.Selection.Count != 1) return; CadPaperViewport vp = c.Scene.Layouts.Where(l => l.TabOrder > 0).SelectMany(l => l.Viewports).First(v => c.Selection.Contains(v.Id));
        // The clip list is cut down to this one clip before the corners are asked, so a cancelled
        // corner prompt still leaves a single clip.
        var clip = vp.Clips.FirstOrDefault() ?? new CadModelClip(); vp.Clips = [clip]; if (!((await u.PromptPointAsync("Specify model clip first corner:"))?.Value is { } a && (await u.PromptPointAsync("Specify model clip second corner:"))?.Value is { } b)) return;
        // Min and max make the corner order irrelevant; corners (5,1) and (2,4) give a box from
        // (2,1) to (5,4).
        clip.Name = "Clip 1"; clip.MinX = Math.Min(a.X, b.X); clip.MinY = Math.Min(a.Y, b.Y); clip.MaxX = Math.Max(a.X, b.X); clip.MaxY = Math.Max(a.Y, b.Y); clip.Enabled = true; c.Scene.IsDirty = c.Scene.IsModified = true;
    });
    public static Task LayoutViewportClipOnAsync(CadCommandContext c) => Clip(c, true);
    public static Task LayoutViewportClipOffAsync(CadCommandContext c) => Clip(c, false);
    public static Task LayoutViewportToggleClipAsync(CadCommandContext c) => Clip(c, null);
    public static Task LayoutSwitchToPreviousAsync(CadCommandContext c) => Layout(c, previous: true);
    public static Task LayoutSwitchToNextAsync(CadCommandContext c) => Layout(c);
    public static Task LayoutAssociateWithModelSpaceAsync(CadCommandContext c) => Layout(c);
    /// <summary>
    /// Nothing happens when either the dropdown or the name prompt is cancelled.
    /// </summary>
    public static Task LayoutRenameAsync(CadCommandContext c) => c.UiAsync(async u => { CadLayout? l = await Pick(c); if (l != null && await u.PromptStringAsync("New layout name:") is { } n) Rename(c, l, n); });

    static async Task<CadLayout?> Pick(CadCommandContext c)
    {
        List<CadLayout> l = c.Scene.Layouts.OrderBy(x => x.TabOrder).ToList();
        // Dropdown keys are positions in this sorted list, so the returned index maps straight
        // back into it; a negative index means no choice was made.
        int i = await c.UiAsync(u => u.SelectDropdown("Layouts", l.Select((x, j) => (j, x.Name)).ToArray()));
        return i < 0 ? null : l[i];
    }

    static void Rename(CadCommandContext c, CadLayout l, string n)
    {
        // Pick and Layout sort by TabOrder, so taking the layout out and adding it back leaves
        // their order alone, but code that reads Layouts by position, such as Shapes, can see it
        // moved.
        c.RecordUndo(); c.Scene.Layouts.Remove(l); l.Name = n; c.Scene.Layouts.Add(l); c.Scene.IsDirty = true;
    }

    static async Task Layout(CadCommandContext c, bool previous = false, bool viewportsOnly = false)
    {
        CadLayout? l = await Pick(c); if (l == null) return;
        // The picked layout is made active at once; the switch path then replaces it with the
        // neighbour, while the delete path removes the last viewport that is on and not the main
        // one.
        c.RecordUndo(); c.Scene.ActiveLayout = l.Name; CadPaperViewport? active = l.Viewports.LastOrDefault(v => v.On && !v.IsMainViewport);
        // Switching wraps around by TabOrder: with tabs 0, 1, 2, next from 2 goes to 0 and
        // previous from 0 goes to 2; with only one layout the picked one stays active.
        if (viewportsOnly) { if (active != null) l.Viewports.Remove(active); }
        else { CadLayout[] ordered = c.Scene.Layouts.OrderBy(x=>x.TabOrder).ToArray(); CadLayout? n = previous ? ordered.LastOrDefault(x=>x.TabOrder<l.TabOrder) ?? ordered.LastOrDefault() : ordered.FirstOrDefault(x=>x.TabOrder>l.TabOrder) ?? ordered.FirstOrDefault(); c.Scene.ActiveLayout = (n ?? l).Name; } c.Scene.IsDirty = true;
    }

    static Task Flags(CadCommandContext c, Action<CadPaperViewport> a, Action<CadPaperViewport>? b = null, bool viewport = false) => c.UiAsync(async u =>
    {
        if (await u.PromptStringAsync(viewport ? "Enter a viewport option [YES/No]:" : "Enter a paper layout entity option [yes/No]:") is not { } s) return;
        // Any reply other than No, in any letter case, counts as on, an empty reply included; a
        // cancelled prompt returns before undo is recorded.
        bool on = !s.Equals("No", StringComparison.OrdinalIgnoreCase);
        c.RecordUndo();
        // When no off action is given, the on action runs for both answers. Outside viewport mode
        // the answer sets Display on the active layout instead.
        if (viewport) foreach (CadPaperViewport v in c.Scene.Layouts.SelectMany(l => l.Viewports).Where(v => c.Selection.Contains(v.Id))) (on ? a : b ?? a)(v);
        else if (c.Scene.ActiveLayout is { } n && c.Scene.Layouts.FirstOrDefault(l => l.Name == n) is { } l) l.Display = on;
        c.Scene.IsDirty = true;
    });

    static Task VpLock(CadCommandContext c, bool on) => c.UiAsync(async _ =>
    {
        if (await c.PromptAndSelectAsync() != PromptReply.Accepted || c.Selection.Count != 1) return;
        // Undo is recorded before the main-viewport check, and the lock choice is stored as
        // CircleSides 1 for on and 0 for off.
        c.RecordUndo(); CadPaperViewport vp = c.Scene.Layouts.Where(l => l.TabOrder > 0).SelectMany(l => l.Viewports).First(v => c.Selection.Contains(v.Id)); if (vp.IsMainViewport) return; vp.CircleSides = on ? 1 : 0; c.Scene.IsDirty = true;
    });

    static Task VpNum(CadCommandContext c, string p, Action<CadPaperViewport, double> set, double def) => c.UiAsync(async u =>
    {
        if (await c.PromptAndSelectAsync() != PromptReply.Accepted || c.Selection.Count != 1 || await u.PromptDoubleNumberAsync(p) is not { } v) return;
        c.RecordUndo(); CadPaperViewport vp = c.Scene.Layouts.Where(l => l.TabOrder > 0).SelectMany(l => l.Viewports).First(x => c.Selection.Contains(x.Id)); set(vp, Math.Max(0.0001, v) * def); c.Scene.IsDirty = true;
    });

    static Task VpScale(CadCommandContext c, bool ratio) => c.UiAsync(async u =>
    {
        if (await c.PromptAndSelectAsync() != PromptReply.Accepted || c.Selection.Count != 1) return; CadPaperViewport vp = c.Scene.Layouts.Where(l => l.TabOrder > 0).SelectMany(l => l.Viewports).First(v => c.Selection.Contains(v.Id)); bool inverse = !ratio && await u.PromptStringAsync("Relative viewport scale is:") is { } rel && rel.Length > 0 && char.ToLowerInvariant(rel[0]) == 'i';
        // This reply is read only to tell a cancel from an answer.
        if (await u.PromptStringAsync("Enter viewport scale as [Paper units/Drawing units/myType nUmber]:") is not { } ) return;
        double a = 1, b = 1;
        if (ratio && await u.PromptDoubleNumberAsync("Numerator:") is { } n && await u.PromptDoubleNumberAsync("Denominator:") is { } d) { a = n; b = d; } else if (!ratio && await u.PromptDoubleNumberAsync("Paper space units:") is { } p && await u.PromptDoubleNumberAsync("Drawing units:") is { } dr) { a = p; b = dr; }
        else return;
        // Zoom is the second number over the first, or the reverse when inverse; e.g. 1 paper unit
        // and 50 drawing units give 50, or 0.02 inverse. A zero or negative number keeps the old
        // zoom.
        c.RecordUndo(); vp.Zoom = b <= 0 || a <= 0 ? vp.Zoom : inverse ? a / b : b / a; c.Scene.IsDirty = true;
    });

    static Task Shapes(CadCommandContext c, bool viewport) => c.UiAsync(async u =>
    {
        // The non-viewport form only runs the selection prompt, so everything below works with
        // viewport true.
        if (!viewport) { await c.PromptAndSelectAsync(); return; } if (await c.PromptAndSelectAsync() != PromptReply.Accepted) return;
        List<CadPaperViewport> all = c.Scene.Layouts.Where(l => viewport != (l.TabOrder <= 0)).SelectMany(l => l.Viewports).ToList(); List<CadPaperViewport> vs = viewport ? all.Where(v => c.Selection.Contains(v.Id)).ToList() : [];
        // On and Boundary are set through reflection by property name, so renaming either property
        // makes these lines fail at run time.
        c.RecordUndo(); foreach (CadPaperViewport v in vs) typeof(CadPaperViewport).GetProperty("On")!.SetValue(v, true);
        // With one selected non-main viewport and a last boundary of at least three points, that
        // viewport takes the boundary. With zero or several selected, a new default viewport goes
        // into the active layout, else the first paper layout, else Layouts[0]. It is inserted at
        // index 1 when that layout has a main viewport and at 0 otherwise.
        List<CadPoint> b = c.Scene.LastBoundary is { Count:>2 } lb ? lb : []; if(viewport&&vs.Count==1&&b.Count>2&&!vs[0].IsMainViewport) typeof(CadPaperViewport).GetProperty("Boundary")!.SetValue(vs[0],b); else if(!viewport||vs.Count!=1){CadLayout layout=c.Scene.ActiveLayoutDefinition??c.Scene.Layouts.FirstOrDefault(x=>x.TabOrder>0)??c.Scene.Layouts[0];CadPaperViewport vp=new() { MinX=400,MinY=300,Width=100000,Height=70000,Boundary=[new(300,200),new(1700,200),new(1700,1200),new(300,1200)] };layout.Viewports.Insert(layout.Viewports.Any(x=>x.IsMainViewport)?1:0,vp);} c.Scene.IsDirty = true;
    });

    // ---- Assist ----
    public static Task AssistIntersectHelperAsync(CadCommandContext c) => Assist(c, "INTERSECT", IntersectHelper.Commands, (doc,p) => CadCommands.RegisterIntersectHelperToolbar(doc,p));
    /// <summary>
    /// Only the two intersect-helper launchers pass a palette callback; for the others the
    /// registered panel does nothing.
    /// </summary>
    public static Task AssistIntersectHelpAsync(CadCommandContext c) => Assist(c, "INT_HELP", IntersectHelper.Commands, (doc,p) => CadCommands.RegisterIntersectHelperToolbar(doc,p));
    public static Task AssistIntersectOffsetAsync(CadCommandContext c) => Assist(c, "INT_OFFSET", IntersectHelper.Commands);
    public static Task AssistPolarArrayRowAsync(CadCommandContext c) => Assist(c, "POLARARRAY", PolarArray.Commands);
    public static Task AssistPolarArrayPolarAsync(CadCommandContext c) => Assist(c, "POLAR", PolarArray.Commands);
    public static Task AssistPolarArrayPolarHelpAsync(CadCommandContext c) => Assist(c, "POLAR_HELP", PolarArray.Commands);
    public static Task AssistPolarArrayPolarOffsetAsync(CadCommandContext c) => Assist(c, "POLAR_OFFSET", PolarArray.Commands);
    public static Task AssistRibbonGalleryToggleAsync(CadCommandContext c) => Assist(c, "RIBBON", RibbonGallery.Commands);
    public static Task AssistSheetsetLoadAsync(CadCommandContext c) => Assist(c, "SHEETSET", Sheetset.Commands);
    public static Task AssistSheetsetNewDrawingAsync(CadCommandContext c) => Assist(c, "SHT_NEW", Sheetset.Commands);
    public static Task AssistSheetsetDrawingRenameAsync(CadCommandContext c) => Assist(c, "SHT_REN", Sheetset.Commands);
    public static Task AssistSheetsetDrawingRemoveAsync(CadCommandContext c) => Assist(c, "SHT_REMOVE", Sheetset.Commands);
    public static Task AssistTemplateBrowserAsync(CadCommandContext c) => Assist(c, "TEMPLATE", TemplateLibrary.Commands);
    public static Task AssistTemplateBrowserDrawingTemplateFromSheetAsync(CadCommandContext c) => Assist(c, "TPL_FROM_SHEET", TemplateLibrary.Commands);
    public static Task AssistTemplateBrowserSheetSetTemplateFromSheetSetAsync(CadCommandContext c) => Assist(c, "TPL_SET_FROM_SETTING", TemplateLibrary.Commands);
    public static Task AssistSheetBrowserLockSheetAsync(CadCommandContext c) => Assist(c, "SHT_LOCK", Sheetset.Commands);
    public static Task AssistSheetBrowserUnlockSheetAsync(CadCommandContext c) => Assist(c, "SHT_UNLOCK", Sheetset.Commands);
    public static Task RibbonConvertAsync(CadCommandContext c) => Assist(c, "RIBBON_CONVERT", RibbonGallery.Commands);

    static async Task Assist(CadCommandContext c, string choice, ReadOnlyDictionary<string,CadCommandAlias> src, Action<CadDocument,CadUiPalette?>? pal = null)
    {
        // An existing PaletteState on the context is reused, so repeated launches share it; any
        // other state is replaced.
        PaletteState st = c.State as PaletteState ?? new(c.Settings); c.State = st;
        // TEMPLATE prunes the library before opening, and SHEETSET makes sure a sheet set exists
        // and marks the current file in it, both before the command runs.
        if (choice == "TEMPLATE") TemplateLibrary.PruneBeforeOpen(c.Settings); if (choice=="SHEETSET"){var(_,sel)=Sheetset.EnsureSheetset(c.Scene,c.Document.FilePath,TemplateLibrary.Integrated(c.Settings,null,c.Scene));Sheetset.MarkCurrent(sel,c.Document.FilePath,TemplateLibrary.Integrated(c.Settings,null,c.Scene),"");}
        int anchor = Math.Max(0, c.CurrentUiAnchor);
        // Falls back to the command at the anchor when no command has this name; a negative anchor
        // is raised to 0 first.
        int index = CadCommandTable.Commands.IndexOf(CadCommandTable.Commands.FirstOrDefault(x => x.CommandName == choice) ?? CadCommandTable.Commands[anchor]);
        // Order: store the index, queue the choice, register the palette panel, run the command,
        // show the palette, then queue the anchor command so the UI returns to it.
        st.State=index;c.Ui.QueueCommand(choice);c.Ui.RegisterSystemPanel("Palette",doc=>pal?.Invoke(doc,null));await RunShorterCommand(c,choice);await c.UiAsync(async u=> await u.ShowPaletteAsync());c.Ui.QueueCommand(CadCommandTable.Commands[anchor].CommandName,anchor);
    }
}
