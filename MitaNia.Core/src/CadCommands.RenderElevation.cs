/*
 * Elevation rendering commands that collect either a window or a selection, a zoom factor that
 * defaults to 1 and, for the 3D forms, a depth, then pass them to Render or RenderPoly. The
 * polygon forms read the side count as a number truncated to an integer, 32 when unanswered, and
 * size the polygon from the selection's bounding box.
 */
namespace MitaNia.Core;
public static partial class CadCommands
{
    public static Task RenderElevationAsync(CadCommandContext c)=>c.UiAsync(async u=>{CadPoint?a=(await u.PromptPointAsync("Specify first corner of window"))?.Value;CadPoint?b=(await u.PromptPointAsync("Specify other corner"))?.Value;if(a is null||b is null)return;double scale=(await u.PromptDoubleNumberAsync("Please specify zoom factor [<1>]:"))??1;Render(c,a.Value,b.Value,scale,_=>EntityKind.Line);});
    /// <summary>
    /// The radius grows with the box and the side count; e.g. width 4, height 2, 5 sides and scale
    /// 1 give sqrt(36 + 16 × 2) ≈ 8.25.
    /// </summary>
    public static Task RenderElevationPolygonAsync(CadCommandContext c)=>c.UiAsync(async u=>{int n=(int)((await u.PromptDoubleNumberAsync("Enter sides <numberOfSides>:"))??32);double scale=(await u.PromptDoubleNumberAsync("Please specify zoom factor [<1>]:"))??1;if((await u.PromptAndSelectAsync())!=PromptReply.Accepted)return;CadBoundingBox b=CadBoundingBox.FromPointAndSize(0,0,0,0).ExpandFrom(c.Scene.SelectedEntities());CadPoint center=new(b.MinX+b.Width/2,b.MinY+b.Height/2);double r=scale*Math.Sqrt((b.Width+b.Height)*(b.Width+b.Height)+b.Width*b.Width*(1+.5*(n-3)));RenderPoly(c,center,r,n,scale);});
    /// <summary>
    /// A depth of 0 or no answer makes Z and Z1 return their first and second arguments; any other
    /// depth makes both return that constant.
    /// </summary>
    public static Task RenderElevation3DAsync(CadCommandContext c)=>c.UiAsync(async u=>{CadPoint?a=(await u.PromptPointAsync("Specify first corner of window to mesh"))?.Value;CadPoint?b=(await u.PromptPointAsync("Specify other corner"))?.Value;if(a is null||b is null)return;double scale=(await u.PromptDoubleNumberAsync("Please specify zoom factor [<1>]:"))??1;double depth=(await u.PromptDoubleNumberAsync("Specify depth of 3D mesh <Same as XY>")??0);Render(c,a.Value,b.Value,scale,_=>EntityKind.Mesh3d,depth==0?x=>x with{Z=(double a,double b)=>a,Z1=(double a,double b)=>b}:x=>x with{Z=(_,__)=>depth,Z1=(_,__)=>depth});});
    /// <summary>
    /// Same radius and depth rules as above; here the selection is asked for only after all three
    /// number prompts.
    /// </summary>
    public static Task RenderElevationPolygon3DAsync(CadCommandContext c)=>c.UiAsync(async u=>{int n=(int)((await u.PromptDoubleNumberAsync("Enter sides <numberOfSides>:"))??32);double scale=(await u.PromptDoubleNumberAsync("Please specify zoom factor [<1>]:"))??1;double depth=(await u.PromptDoubleNumberAsync("Specify depth of 3D mesh <Same as XY>")??0);if((await u.PromptAndSelectAsync())!=PromptReply.Accepted)return;CadBoundingBox b=CadBoundingBox.FromPointAndSize(0,0,0,0).ExpandFrom(c.Scene.SelectedEntities());CadPoint center=new(b.MinX+b.Width/2,b.MinY+b.Height/2);double r=scale*Math.Sqrt((b.Width+b.Height)*(b.Width+b.Height)+b.Width*b.Width*(1+.5*(n-3)));RenderPoly(c,center,r,n,scale,depth:depth==0?x=>x with{Z=(double a,double b)=>a,Z1=(double a,double b)=>b}:x=>x with{Z=(_,__)=>depth,Z1=(_,__)=>depth});});
}
