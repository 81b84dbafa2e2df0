/*
 * Interactive drafting commands for center marks, centerlines, rotated and jogged dimensions,
 * rays, donuts, filled solids and traces. Each command prompts through the command context and
 * returns as soon as an input is not Ok, so a cancelled prompt leaves the drawing unchanged.
 * Changes happen through Add, AddRange or Modify with callbacks that return true. The ray, donut
 * and solid commands loop and reuse earlier inputs until the user gives a null point. The methods
 * share no state of their own and read only document variables and the current dimension style.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MitaNia.Core
{
public static partial class CadCommands
{
    /// <summary>
    /// A center mark is rebuilt from the picked arc as its center plus a point offset along X by
    /// the arc tuple's second value. A centerline is rebuilt from two distinct lines, and the
    /// second prompt excludes the first pick.
    /// </summary>
    public static async Task CenterReassociateAsync(CadCommandContext c) { var picked=await c.GetEntity("Select center mark or centerline",e=>e.Kind==EntityKind.Dimension&&(e.DimensionMode is CadDimensionMode.CenterMark or CadDimensionMode.CenterLine),"",false,false); if(!picked.Ok)return; CadEntity target=picked.Entity; if(target.DimensionMode==CadDimensionMode.CenterMark){var circle=await c.GetEntity("Select circle or arc",IsArcLike,"",false,true);if(!circle.Ok)return;if(PickedArc(circle.Entity,circle.Point) is not { } arc)return;c.Modify([target],e=>{e.Points=new List<CadPoint>{arc.Item1,arc.Item1+new CadPoint(arc.Item2,0,0)};return true;});return;} var first=await c.GetEntity("Select first line",e=>e.Kind==EntityKind.Line,"",false,true); if(!first.Ok)return; var second=await c.GetEntity("Select second line",e=>e.Kind==EntityKind.Line&&e!=first.Entity,"",false,true); if(!second.Ok)return; var (a,b)=CenterLineBetween(first.Entity,second.Entity); c.Modify([target],e=>{e.Points=new List<CadPoint>{a,b};return true;}); }
    /// <summary>
    /// A DIMCEN of zero draws nothing, and its absolute value gives the cross arm length. A
    /// negative value also adds four axis lines from twice that length out to the arc's second
    /// value plus that length. For example, with -2.5 and 10, the cross spans ±2.5 and the
    /// extensions run from 5 to 12.5.
    /// </summary>
    public static async Task CenterMarkAsync(CadCommandContext c) { var picked=await c.GetEntity("Select arc or circle",IsArcLike,"",false,true); if(!picked.Ok)return; if(PickedArc(picked.Entity,picked.Point) is not { } arc)return; double size=CadDimStyles.CurrentValues(c.Document).CenterMark; if(size==0){c.Message("DIMCEN is 0: no center mark.");return;} var lines=new List<CadEntity>(); double half=Math.Abs(size); lines.Add(Line(arc.Item1-new CadPoint(half,0,0),arc.Item1+new CadPoint(half,0,0))); lines.Add(Line(arc.Item1-new CadPoint(0,half,0),arc.Item1+new CadPoint(0,half,0))); if(size<0)foreach(CadPoint dir in new[]{new CadPoint(1,0,0),new CadPoint(-1,0,0),new CadPoint(0,1,0),new CadPoint(0,-1,0)})lines.Add(Line(arc.Item1+dir*(2*half),arc.Item1+dir*(arc.Item2+half))); c.AddRange(lines,true); }
    /// <summary>
    /// The entered angle is passed to FixedLinear as the dimension line's angle.
    /// </summary>
    public static async Task DimRotatedAsync(CadCommandContext c) { var angle=await c.GetAngle("Specify angle of dimension line",null,0,"",false); if(!angle.Ok)return; await FixedLinear(c,angle.Number); }
    /// <summary>
    /// A None status ends the command before the keyword check. If Enter is pressed for the
    /// location, the jog goes at the midpoint of the layout's two dimension points.
    /// </summary>
    public static async Task DimJogAsync(CadCommandContext c) { CadInputResult d=await c.GetEntity("Select dimension to add jog or [Remove]",e=>IsLinearDimension(e),"Remove",false,false); if(d.Status==CadInputStatus.None)return; if(d.IsKeyword("Remove")){var rr=await c.GetEntity("Select jog to remove",e=>IsLinearDimension(e)&&e.DimensionJog is not null,"",false,false);if(rr.Ok)c.Modify([rr.Entity],e=>{e.DimensionJog=null;return true;});return;} if(!d.Ok)return; CadDimension.TryLayout(d.Entity,out CadDimensionLayout ll);var pick=await c.GetPoint("Specify jog location (or press ENTER)",allowNull:true); CadPoint location=pick.Ok?pick.Point:(ll.FirstDimensionPoint+ll.SecondDimensionPoint)*.5; c.Modify([d.Entity],e=>{e.DimensionJog=location;return true;}); }
    /// <summary>
    /// All rays share the first start point. A through point at zero distance is rejected and asked
    /// for again rather than ending the loop.
    /// </summary>
    public static async Task RayAsync(CadCommandContext c) { var start=await c.GetPoint("Specify start point"); if(!start.Ok)return; while(true){var through=await c.GetPoint("Specify through point",start.Point,allowNull:true,preview:p=>new[]{Construction(EntityKind.Ray,start.Point,p)});if(!through.Ok)return;if(Geometry.Distance(through.Point,start.Point)<=0){c.Message("Through point must differ from the start point.");continue;}c.Add(Construction(EntityKind.Ray,start.Point,through.Point),true);} }
    /// <summary>
    /// The diameters are stored only after the check passes. The ring is drawn at the mean radius
    /// with the ring width, so 2 and 6 give r=2 and w=2.
    /// </summary>
    public static async Task DonutAsync(CadCommandContext c) { var id=await c.GetDistance("Specify inside diameter of donut",default,c.Variables.GetReal("DONUTID"),"",true,false,false); if(!id.Ok)return; var od=await c.GetDistance("Specify outside diameter of donut",default,c.Variables.GetReal("DONUTOD"),"",false,false,false); if(!od.Ok)return; if(od.Number<=id.Number){c.Message("Outside diameter must be greater than the inside diameter.");return;} c.Variables.Set("DONUTID",id.Number);c.Variables.Set("DONUTOD",od.Number);double r=(id.Number+od.Number)/4,w=(od.Number-id.Number)/2; while(true){var p=await c.GetPoint("Specify center of donut or <exit>",allowNull:true,preview:e=>new[]{Donut(e,r,w)});if(!p.Ok)return;c.Add(Donut(p.Point,r,w),true);} }
    /// <summary>
    /// If the fourth point is declined, a triangle is added by repeating the third point and the
    /// command ends. Otherwise the third and fourth points become the first edge of the next piece.
    /// </summary>
    public static async Task SolidAsync(CadCommandContext c) { var first=await c.GetPoint("Specify first point"); if(!first.Ok)return; var second=await c.GetPoint("Specify second point",first.Point); if(!second.Ok)return; CadPoint a=first.Point,b=second.Point; while(true){var third=await c.GetPoint("Specify third point",allowNull:true,preview:p=>new[]{Solid2D(a,b,p,p)});if(!third.Ok)return;var fourth=await c.GetPoint("Specify fourth point or <exit>",allowNull:true,preview:p=>new[]{Solid2D(a,b,third.Point,p)});if(!fourth.Ok){c.Add(Solid2D(a,b,third.Point,third.Point),true);return;}c.Add(Solid2D(a,b,third.Point,fourth.Point),true);a=third.Point;b=fourth.Point;} }
    /// <summary>
    /// PLINEWID is only read, with 1 used when it is not positive. A single polyline is added only
    /// if at least two points were given.
    /// </summary>
    public static async Task TraceAsync(CadCommandContext c) { double current=c.Variables.GetReal("PLINEWID"); var width=await c.GetDistance("Specify trace width",default,current>0?current:1,"",false,false,false); if(!width.Ok)return; var start=await c.GetPoint("Specify start point"); if(!start.Ok)return; var points=new List<CadPoint>{start.Point}; while(true){var next=await c.GetPoint("Specify next point",points[^1],allowNull:true,preview:p=>new[]{Line(points[^1],p)});if(!next.Ok)break;points.Add(next.Point);} if(points.Count>1)c.Add(new CadEntity{Kind=EntityKind.Polyline,Width=width.Number,Points=points},true); }
}
}
