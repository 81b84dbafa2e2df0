/*
 * Mixed commands for publish prompts, viewport overrides, viewport shapes, point moves, Kataba
 * polyline settings and the shadow plane. Viewport work looks only at layouts with TabOrder above
 * zero. AddShapeClick and Move both start from the current selection and apply snapped points.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static Task TableStylesManagerAsync(CadCommandContext c)=>Style(c);
    public static Task PublishSendToPublisherAsync(CadCommandContext c)=>Style(c,"Would you like to convert publish data to PDF, DWFx or DWPkg?",["PDF","DWFx","DWPkg"]);
    public static Task PublishCsvManagerAsync(CadCommandContext c)=>Style(c);
    public static Task ViewportSetOverridesShowAllAsync(CadCommandContext c)=>VpOverrides(c,true);
    public static Task ViewportSetOverridesHideAllAsync(CadCommandContext c)=>VpOverrides(c,false);
    public static Task CurvePathArrayAsync(CadCommandContext c)=>CustomPolylines.CurvePathAsync(c);
    public static Task WindowClickInBoundaryAsync(CadCommandContext c)=>AddShapeClick(c,false);
    public static Task PolylineMovePointAsync(CadCommandContext c)=>Move(c,false);
    public static Task PolylineMoveSegmentStartAsync(CadCommandContext c)=>Move(c,true);
    public static Task CurveMoveNextControlAsync(CadCommandContext c)=>Move(c,true);
    public static Task CurveMovePreviousControlAsync(CadCommandContext c)=>Move(c,true);
    public static Task Kataba35DegreePitchEditorAsync(CadCommandContext c)=>Mode(c);
    public static Task KatabaShowUncappedCreaseLinesAsync(CadCommandContext c)=>Mode(c);

    static Task Style(CadCommandContext c,string prompt="Enter a publish option:",string[]? opts=null)=>c.UiAsync(u=>u.PromptStringAsync(prompt));

    /// <summary>
    /// Every non-main viewport of those layouts gets the same setting and has its cache flagged
    /// dirty; no prompt is shown and no undo is recorded.
    /// </summary>
    static Task VpOverrides(CadCommandContext c,bool on)=>c.UiAsync(async _=>{foreach(CadPaperViewport vp in c.Scene.Layouts.Where(l=>l.TabOrder>0).SelectMany(l=>l.Viewports).Where(v=>!v.IsMainViewport)){vp.OverridesApplied=on;vp.ViewportCacheDirty=true;}c.Scene.IsDirty=true;});
    /// <summary>
    /// With no selected viewport, a delayed add or update runs, chosen by SelectionStarted. With
    /// exactly one selected, its boundary comes from the snapped prompted points, or it becomes a
    /// 32-sided circle, and Replace runs later on the first paper layout. Any other selection count
    /// returns without marking the scene dirty.
    /// </summary>
    static async Task AddShapeClick(CadCommandContext c,bool circle){if(await c.PromptAndSelectAsync()!=PromptReply.Accepted)return;var slots=c.Scene.Layouts.Where(l=>l.TabOrder>0).SelectMany(l=>l.Viewports).Where(v=>c.Selection.Contains(v.Id)).ToList();if(slots.Count==0)await c.Ui.RunDelayedOutputActionAsync(c.SelectionStarted?c.Scene.AddPaperViewport:c.Scene.UpdatePaperViewport);else if(c.Selection.Count!=1)return;else{var slot=slots[0]??c.Scene.NewViewportSlot();if(circle){slot.Boundary=null;slot.CircleSides=32;}else slot.Boundary=(await c.Ui.PromptPointsAsync("Specify boundary points:")??[]).Select(c.SnapPoint).ToList();await c.Ui.RunDelayedOutputActionAsync(()=>{var l=c.Scene.Layouts.First(x=>x.TabOrder>0);Replace(l.Viewports,slot);});}c.Scene.IsDirty=true;}
    /// <summary>
    /// Each viewport's MinX is raised to at least 0; e.g. -12 becomes 0 and 40 stays 40.
    /// </summary>
    static void Replace(List<CadPaperViewport> vs,CadPaperViewport slot){foreach(var s in vs){s.MinX=Math.Max(0,s.MinX);}}
    /// <summary>
    /// The second point defaults to the last original point when its prompt is cancelled. Each leaf
    /// entity's A is set to the snapped point; for polylines, gradient polylines and curves the
    /// first point follows, and for gradient polylines so does the first gradient stop. The lists
    /// are copied first, so other holders of the old lists see no change.
    /// </summary>
    static async Task Move(CadCommandContext c,bool start){if(await c.PromptAndSelectAsync()!=PromptReply.Accepted||await c.Ui.PromptPointsAsync(start?"Specify original start point:":"Specify original control point:")is not {Count:>0}a)return;CadPoint? p=(await c.Ui.PromptPointAsync(start?"Specify second start point:":"Specify second control point: "))?.Value??a.LastOrDefault();if(p==null)return;foreach(var e in c.Selection.ResolveLeaves(c.Scene)){e.A=c.SnapPoint(p.Value);switch(e.Kind){case EntityKind.Polyline when e.Points.Count>0:e.Points=[..e.Points];e.Points[0]=e.A.Value;break;case EntityKind.GradientPolyline when e.Points.Count>0&&e.Gradient.Length>0:e.Points=[..e.Points];e.Gradient=[..e.Gradient];e.Points[0]=e.A.Value;e.Gradient[0]=e.Gradient[0] with{Position=e.A.Value};break;case EntityKind.Curve when e.Points.Count>0:e.Points=[..e.Points];e.Points[0]=e.A.Value;break;}}c.Scene.IsDirty=true;} 
    /// <summary>
    /// A negative pitch is stored, while 0 or an empty reply keeps the current value. The Kataba
    /// branch stores the confirmation result and shows the fill as a percentage with two decimals,
    /// e.g. 0.1234 as 12.34%.
    /// </summary>
    static async Task Mode(CadCommandContext c){if(c.Scene.CustomPolylineMode is not CustomPolylineMode.Pitch35 and not CustomPolylineMode.Kataba){c.Ui.Alert("Select or start a Kataba polyline first.");return;}var(u1,u2,fill)=CadCommandRules.KatabaFillRatio(c.Scene.SelectedEntities().FirstOrDefault());if(c.Scene.CustomPolylineMode==CustomPolylineMode.Pitch35){var v=(await c.Ui.PromptDoubleNumberAsync($"Center pitch angle <{c.Scene.Kataba35Pitch}>:"))??c.Scene.Kataba35Pitch;c.Scene.Kataba35Pitch=v<0?v:v==0?c.Scene.Kataba35Pitch:v;}else{c.Scene.ShowKatabaUncappedCreaseLines=await c.UiAsync(u=>u.Confirmation("Show all crease lines?","Are you sure you want to show all crease lines?\nThis can greatly impact performance.",showButtons:true,defaultButton:ContentButtonResult.Yes));c.Ui.Alert($"Units:{u1:g}/{u2:g} {fill*100:N2}% - crossings:{u1*u2:g}");}}
    /// <summary>
    /// Only shadow-plane entities on visible layers are moved, by the Z offset Unit(d).
    /// </summary>
    public static Task ShadowPlaneZHeightEditorAsync(CadCommandContext c)=>c.UiAsync(async u=>{if(await u.PromptDoubleNumberAsync("Enter Z height to insert the Shadow Plane:")is not {} d)return;foreach(var e in c.Scene.Entities(l=>l.IsShadowPlane&&c.Scene.Layers.GetOrCreate(l.Layer).Visible))e.TransformForPlane(new(0,0,Unit(d))); c.Scene.ShowShadowPlane=true;c.Scene.IsDirty=true;});
}
