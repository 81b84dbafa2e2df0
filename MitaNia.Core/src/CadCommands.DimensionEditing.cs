/*
 * Dimension commands for the CAD command layer: building batches of dimensions from points or
 * arcs, an interactive smart-dimension loop, and editing of existing dimensions (text, rotation,
 * obliquing, spacing, breaks). The interactive commands prompt through CadCommandContext, show
 * previews through callbacks that rewrite a draft entity's Points, and commit changes with
 * c.Modify, whose returned count is reported to the user. Offsets and sizes come from the
 * dimension style via CadDimStyles, and the DIMLAYER variable can be changed from the
 * smart-dimension loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Radius and Diameter modes produce one dimension per arc. Other modes project the points onto
    /// one axis, chosen from where `at` lies relative to the points' bounds, and emit baseline,
    /// staggered, ordinate or chained linear dimensions.
    /// </summary>
    static List<CadEntity> QuickDimensions(CadCommandContext c,List<CadPoint> points,List<CadEntity> arcs,CadPoint at,string mode)
    {
        var result=new List<CadEntity>();
        if(mode=="Radius"||mode=="Diameter")
        {
            // The direction runs from the centre toward `at`, and the text point lies at 1.3 times
            // the radius. Example: centre (0,0), r=10, at=(0,20) gives a radial dimension from
            // (0,0) to (0,10) with text at (0,13), or a diameter from (0,-10) to (0,10).
            foreach(var arc in arcs){var u=Unit(at-arc.Center);var r=Math.Abs(arc.Radius);result.Add(mode=="Radius"?NewDimension(c,CadDimensionMode.Radial,arc.Center,arc.Center+u*r,arc.Center+u*(r*1.3)):NewDimension(c,CadDimensionMode.Diameter,arc.Center-u*r,arc.Center+u*r,arc.Center+u*(r*1.3)));}
            return result;
        }
        // Ordinate mode can still label a single point; every other mode needs at least two.
        if(points.Count<2&&mode!="Ordinate")return result;
        var bounds=Geometry.Bounds(points.Select(p=>new CadEntity{Kind=EntityKind.Point,Points=[p],Center=p}));
        // Since && binds tighter than ||, the layout is horizontal when `at` is above or below the
        // bounds or within their X span. It is vertical only when `at` lies left or right of the
        // bounds.
        var horizontal=at.Y>bounds.MaxY||at.Y<bounds.MinY||at.X>=bounds.MinX&&at.X<=bounds.MaxX;
        // Points whose measured coordinate matches after rounding to 9 decimals collapse to the
        // first one, then the rest are sorted ascending. Example: X values 5, 1, 5.0000000001, 3
        // become 1, 3, 5.
        var pts=points.Select(p=>(x:horizontal?p.X:p.Y,p)).GroupBy(x=>Math.Round(x.x,9)).Select(g=>g.First()).OrderBy(x=>x.x).Select(x=>x.p).ToList();
        if(pts.Count<2&&mode!="Ordinate")return result;
        var angle=horizontal?0:Math.PI/2;
        // gap is the style's DIMDLI scaled by the style scale and is used as the spacing between
        // stacked dimension lines.
        var style=CadDimStyles.CurrentValues(c.Document);var gap=style.Real("DIMDLI")*style.Scale;
        // lineAt(h) places a dimension line h back from `at` toward the geometry. Its other
        // coordinate is taken from the last sorted point.
        var side=horizontal?(at.Y>=bounds.Center.Y?1:-1):(at.X>=bounds.Center.X?1:-1);
        CadPoint lineAt(double h)=>horizontal?new CadPoint(pts[pts.Count-1].X,at.Y-side*h,0):new CadPoint(at.X-side*h,pts[pts.Count-1].Y,0);
        // Staggered pairs the outermost points inward (i with Count-1-i); with an odd count the
        // middle point gets no dimension.
        var order=mode switch{
            "Baseline"=>Enumerable.Range(1,pts.Count-1).Select(i=>(1,i)),
            "Staggered"=>Enumerable.Range(0,pts.Count/2).Select(i=>(2,i)),
            "Ordinate"=>Enumerable.Range(0,pts.Count).Select(i=>(3,i)),
            _=>Enumerable.Range(1,pts.Count-1).Select(i=>(4,i))};
        foreach(var(kind,i)in order)
        {
            CadEntity d;
            // All baseline dimensions start at pts[0]. With four points they sit at offsets 0, gap
            // and 2*gap from `at`.
            if(kind==1)d=NewDimension(c,CadDimensionMode.Rotated,pts[0],pts[i],lineAt(gap*(i-1)));
            else if(kind==2)d=NewDimension(c,CadDimensionMode.Rotated,pts[i],pts[pts.Count-1-i],lineAt(gap*(pts.Count/2-1-i)));
            else if(kind==3){var y=pts[i];var foot=horizontal?new CadPoint(y.X,at.Y,0):new CadPoint(at.X,y.Y,0);d=NewDimension(c,CadDimensionMode.Ordinate,y,foot,default);d.DimensionAngle=horizontal?0:Math.PI/2;result.Add(d);continue;}
            else d=NewDimension(c,CadDimensionMode.Rotated,pts[i-1],pts[i],at);
            // Ordinate dimensions skip this line via continue, because they set their own angle
            // above.
            d.DimensionAngle=angle;result.Add(d);
        }
        // Entities that fail CadValidation are dropped, so the result can be shorter than the
        // generated order.
        return result.Where(d=>CadValidation.TryValidateEntity(d,out _)).ToList();
    }

    /// <summary>
    /// The loop repeats until a prompt ends without a point. Each keyword runs its sub-command and
    /// then prompts again.
    /// </summary>
    static async Task SmartDimension(CadCommandContext c)
    {
        while(true)
        {
            var pick=await c.GetPoint("Select objects or specify first extension line origin or",
                null,"Angular Baseline Continue Ordinate aLign Distribute Layer Undo",true);
            if(pick.IsKeyword("Angular")){await DimAngular(c);continue;}
            if(pick.IsKeyword("Baseline")){await BaselineContinue(c,true);continue;}
            if(pick.IsKeyword("Continue")){await BaselineContinue(c,false);continue;}
            if(pick.IsKeyword("Ordinate")){await DimOrdinate(c);continue;}
            if(pick.IsKeyword("aLign")||pick.IsKeyword("Distribute")){await DimSpace(c);continue;}
            if(pick.IsKeyword("Layer"))
            {
                var l=await c.GetString("Enter layer name or select object <"+c.Variables.Get("DIMLAYER")+">",
                    null,true);
                // A cancelled or empty reply leaves DIMLAYER unchanged.
                if(l.Ok&&l.Text.Length>0)c.Variables.Set("DIMLAYER",l.Text);
                continue;
            }
            if(pick.IsKeyword("Undo")){c.Message("Use UNDO after the command to remove dimensions.");continue;}
            if(!pick.Ok)return;
            // When the point was snapped or typed (PointSnapped56 or PointTyped56), it is taken as
            // an extension line origin even if a curve lies under it.
            var placement=c.Editor.PointSnapped56||c.Editor.PointTyped56;
            // Among visible lines, polylines, arcs and circles within pick tolerance, the one with
            // the lowest PickRank is chosen.
            var hit=c.Space.Where(e=>c.IsVisible(e)&&e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Arc or EntityKind.Circle)
                .Select(e=>(e,d:Geometry.HitDistance(e,pick.Point))).Where(x=>x.d<=c.Editor.PickTolerance)
                .OrderBy(x=>c.Editor.PickRank(x.e,x.d)).Select(x=>x.e).FirstOrDefault();
            // A polyline with no arcs and fewer than two points cannot supply a segment, so it
            // falls back to the two-point prompt.
            if(hit==null||placement||(hit.Kind==EntityKind.Polyline&&!CadCurves.HasArcs(hit)&&hit.Points.Count<2))
            {
                var second=await c.GetPoint("Specify second extension line origin",pick.Point,"");
                if(!second.Ok)return;
                await SmartLinear(c,pick.Point,second.Point);
                continue;
            }
            switch(hit.Kind)
            {
                case EntityKind.Circle:
                {
                    // The initial horizontal diameter is only a starting draft; the callback
                    // re-aims it through the cursor.
                    var e=NewDimension(c,CadDimensionMode.Diameter,hit.Center-new CadPoint(hit.Radius,0,0),
                        hit.Center+new CadPoint(hit.Radius,0,0),hit.Center);
                    e.Associations=[hit.Id];
                    await PlaceDimension(c,e,"Specify diameter dimension location or",(e,cursor)=>
                    {
                        var u=Unit(cursor-hit.Center);
                        e.Points=[hit.Center-u*hit.Radius,hit.Center+u*hit.Radius,cursor];
                    });
                    break;
                }
                case EntityKind.Arc:
                {
                    var e=NewDimension(c,CadDimensionMode.Radial,hit.Center,hit.Center+new CadPoint(hit.Radius,0,0),hit.Center);
                    e.Associations=[hit.Id];
                    await PlaceDimension(c,e,"Specify radius dimension location or",(e,cursor)=>
                    {
                        var u=Unit(cursor-hit.Center);
                        e.Points=[hit.Center,hit.Center+u*hit.Radius,cursor];
                    });
                    break;
                }
                default:
                {
                    // For polylines, NearestSegment supplies the segment closest to the picked
                    // point. The resulting dimension stays associated with the whole entity.
                    var segment=hit.Kind==EntityKind.Line?hit.Points:NearestSegment(hit,pick.Point);
                    await SmartLinear(c,segment[0],segment[1],hit.Id);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Places a linear dimension between a and b, choosing aligned or rotated form from the cursor
    /// on each preview update.
    /// </summary>
    static async Task SmartLinear(CadCommandContext c,CadPoint a,CadPoint b,Guid? source=default)
    {
        var e=NewDimension(c,CadDimensionMode.Rotated,a,b,b);
        if(source!=null)e.Associations=[source.Value];
        var delta=b-a;var length=delta.Length;
        var oblique=Math.Abs(delta.X)>1e-9&&Math.Abs(delta.Y)>1e-9;
        await PlaceDimension(c,e,"Specify dimension line location or",(e,cursor)=>
        {
            e.Points=[a,b,cursor];e.Center=cursor;
            // t is the cursor's projection parameter along a→b: 0 at a and 1 at b. A zero-length
            // segment gives 0.
            var t=length>0?Dot(cursor-a,delta)/(length*length):0;
            // Example: a=(0,0), b=(10,10), cursor (8,2) gives t=100/200=0.5, so the result is
            // aligned. Cursor (20,5) gives t=1.25, so the dimension is rotated.
            if(oblique&&t>0&&t<1)
            {
                e.DimensionMode=CadDimensionMode.Aligned;e.DimensionAngle=0;return;
            }
            e.DimensionMode=CadDimensionMode.Rotated;
            var within=cursor.X>Math.Min(a.X,b.X)&&cursor.X<Math.Max(a.X,b.X);
            // Vertical segments measure at PI/2 and horizontal ones at 0. An oblique segment
            // measures horizontally only when the cursor's X lies strictly between the ends;
            // cursor (20,5) above therefore gives PI/2.
            e.DimensionAngle=Math.Abs(delta.X)<1e-9?Math.PI/2:Math.Abs(delta.Y)<1e-9?0:(within?0:Math.PI/2);
        });
    }

    static async Task DimEdit(CadCommandContext c)
    {
        var option=await c.GetKeyword("Enter type of dimension editing","Home New Rotate Oblique","Home");
        // Keyword input counts as valid here as well as Ok; anything else ends the command.
        if(!option.Ok&&option.Status!=CadInputStatus.Keyword)return;
        string? text=null;double angle=0;
        if(option.IsKeyword("New"))
        {
            var t=await c.GetString("Enter new dimension text <>",null,true);
            // A cancelled or empty reply stores an empty string.
            text=t.Ok&&t.Text.Length>0?t.Text:"";
        }
        else if(option.IsKeyword("Rotate")||option.IsKeyword("Oblique"))
        {
            var a=await c.GetAngle(option.IsKeyword("Rotate")?"Specify angle for dimension text":
                "Enter obliquing angle (press ENTER for none)",allowEmpty:true);
            // A cancelled or empty angle is treated as 0.
            angle=a.Ok?a.Number:0;
        }
        var selected=await c.SelectRequired("Select objects",IsDimension);
        var changed=c.Modify(selected,e=>
        {
            if(option.IsKeyword("New"))e.Text=text;
            else if(option.IsKeyword("Rotate"))e.DimensionTextRotation=angle==0?0:angle;
            else if(option.IsKeyword("Oblique"))
            {
                // Non-linear dimensions are left alone and excluded from the changed count.
                if(!IsLinearDimension(e))return false;
                e.DimensionOblique=angle;
            }
            else{e.DimensionTextPosition=null;e.DimensionTextRotation=0;}
            return true;
        });
        c.Message($"{changed} dimension(s) changed.");
    }

    static async Task DimTextEdit(CadCommandContext c)
    {
        var picked=await c.GetEntity("Select dimension",IsDimension);
        if(!picked.Ok)return;
        var d=picked.Entity!;
        var p=await c.GetPoint("Specify new location for dimension text or",null,
            "Left Right Center Home Angle",false,cursor=>
            {
                // The preview works on a clone, so dragging never touches the stored dimension.
                var p=Geometry.Clone(d);p.DimensionTextPosition=cursor;return[p];
            });
        // option keeps the first reply, because p is reassigned when the Angle prompt runs.
        var option=p;
        if(option.IsKeyword("Angle"))
        {
            p=await c.GetAngle("Specify angle for dimension text",allowEmpty:true);
            var a=p;if(!a.Ok)return;
            c.Modify([d],e=>{e.DimensionTextRotation=a.Number==0?0:a.Number;return true;});
            return;
        }
        if(option.IsKeyword("Home"))
        {
            c.Modify([d],e=>{e.DimensionTextPosition=null;e.DimensionTextRotation=0;return true;});
            return;
        }
        if(option.IsKeyword("Left")||option.IsKeyword("Right")||option.IsKeyword("Center"))
        {
            if(!CadDimension.TryLayout(d,out var layout))
            {
                c.Message("Left/Right/Center apply to linear dimensions.");return;
            }
            var graphics=CadAnnotationGraphics.Build(c.Document,d);
            var text=graphics.Texts.FirstOrDefault();
            if(text==null)return;
            var width=CadTextLayout.Width(text.Text,text.Height);
            var middle=(layout.FirstDimensionPoint+layout.SecondDimensionPoint)*0.5;
            var available=Geometry.Distance(layout.FirstDimensionPoint,layout.SecondDimensionPoint)/2-
                width/2-CadDimStyles.Resolve(c.Document,d).ArrowSize;
            var target=option.IsKeyword("Center")?text.Position
                :text.Position+layout.Direction*((option.IsKeyword("Left")?-1:1)*Math.Max(0,available));
            // The stored position is the text middle: the baseline position raised by half the
            // text height and turned by the text rotation.
            var textMiddle=target+CadTextLayout.Rotate(new CadPoint(0,text.Height/2,0),text.Rotation);
            c.Modify([d],e=>
            {
                // Center clears the override, so the text returns to its default placement.
                e.DimensionTextPosition=option.IsKeyword("Center")?null:textMiddle;
                return true;
            });
            return;
        }
        if(!option.Ok)return;
        // A picked point becomes the new text position directly.
        c.Modify([d],e=>{e.DimensionTextPosition=option.Point;return true;});
    }

    static async Task DimSpace(CadCommandContext c)
    {
        var basePick=await c.GetEntity("Select base dimension",IsLinearDimension);
        if(!basePick.Ok)return;
        var others=await c.SelectRequired("Select dimensions to space",e=>IsLinearDimension(e)&&
            e.Id!=basePick.Entity!.Id);
        // A reply other than a number (Auto or empty) makes the spacing twice the base dimension's
        // Height.
        var amount=await c.GetDistance("Enter value or",null,null,"Auto",true,false,true);
        // The base layout is checked only after all prompts, so a failure here ends the command
        // silently.
        if(!CadDimension.TryLayout(basePick.Entity!,out var baseLayout))return;
        var spacing=amount.Ok?amount.Number:basePick.Entity!.Height*2;
        // side is +1 when the base dimension line lies on the Normal side of its measured points;
        // stacking continues outward on that side.
        var side=Dot(baseLayout.FirstDimensionPoint-baseLayout.FirstPoint,baseLayout.Normal)>=0?1:-1;
        var baseOffset=Dot(baseLayout.FirstDimensionPoint,baseLayout.Normal);
        // Only dimensions parallel or anti-parallel to the base are kept (|cosine| within 1e-6 of
        // 1). They are ordered by their offset along the base normal, measured outward.
        var parallel=others.Where(e=>CadDimension.TryLayout(e,out var layout)&&
            Math.Abs(Math.Abs(Dot(layout.Direction,baseLayout.Direction))-1)<1e-6)
            .OrderBy(e=>{CadDimension.TryLayout(e,out var layout);return side*Dot(layout.FirstDimensionPoint,baseLayout.Normal);}).ToList();
        var index=0;
        var count=c.Modify(parallel,e=>
        {
            if(!CadDimension.TryLayout(e,out var layout))return false;
            // index is incremented before use, so the first dimension moved lands at one spacing
            // from the base, the next at two, and so on.
            var target=baseOffset+side*spacing*++index;
            var current=Dot(layout.FirstDimensionPoint,baseLayout.Normal);
            var delta=baseLayout.Normal*(target-current);
            // The two origin points stay fixed. Only the line-location point moves, and a custom
            // text position moves by the same delta.
            e.Points=[e.Points[0],e.Points[1],layout.SecondDimensionPoint+delta];
            e.Center=e.Points[2];
            if(e.DimensionTextPosition!=null)e.DimensionTextPosition+=delta;
            return true;
        });
        c.Message($"{count} dimension(s) spaced.");
    }

    static async Task DimBreak(CadCommandContext c)
    {
        var first=await c.GetEntity("Select dimension to add/remove break or",IsDimension,"Multiple");
        // None means the prompt ended without input, so the command stops.
        if(first.Status==CadInputStatus.None)return;
        List<CadEntity> dimensions;
        if(first.IsKeyword("Multiple"))
        {
            var many=await c.SelectRequired("Select dimensions",IsDimension);
            dimensions=many.ToList();
        }
        else if(first.Ok)dimensions=[first.Entity!];
        else return;
        var pick=await c.GetEntity("Select object to break dimension or",
            e=>!IsDimension(e)||dimensions.All(d=>d.Id!=e.Id),"Auto Manual Remove",true,true);
        if(pick.IsKeyword("Remove"))
        {
            var count=c.Modify(dimensions,e=>{e.DimensionBreaks=null;return true;});
            c.Message($"{count} dimension(s) updated.");
            return;
        }
        // Manual breaks apply only to a single dimension; with several, a Manual reply falls
        // through to automatic cutting.
        if(pick.IsKeyword("Manual")&&dimensions.Count==1)
        {
            var a=await c.GetPoint("Specify first break point");
            if(!a.Ok)return;
            var b=await c.GetPoint("Specify second break point",a.Point);
            if(!b.Ok)return;
            var size=Geometry.Distance(a.Point,b.Point);
            c.Modify(dimensions,e=>
            {
                var breaks=e.DimensionBreaks ?? [];
                // The break is recorded at the midpoint of the two picks and appended to existing
                // breaks.
                e.DimensionBreaks=[..breaks,(a.Point+b.Point)*0.5];
                // Existing overrides are copied into a new case-insensitive dictionary. DIMBREAK
                // stores the pick distance divided by the style scale, written in round-trip
                // invariant form; for example, a distance of 4 with scale 2 stores "2".
                e.DimensionOverrides=new(e.DimensionOverrides ?? new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase)
                {
                    ["DIMBREAK"]=(size/CadDimStyles.Resolve(c.Document,e).Scale).ToString("R",CultureInfo.InvariantCulture)
                };
                return true;
            });
            return;
        }
        // An explicitly picked object is the only cutter. Otherwise every visible trimmable entity
        // other than the chosen dimensions is used.
        var cutters=(pick.Ok&&pick.Entity!=null?[pick.Entity]:
            c.Space.Where(e=>c.IsVisible(e)&&CadCurveOps.IsTrimmable(e)&&
            dimensions.All(d=>d.Id!=e.Id)).ToList()).ToList();
        var count2=c.Modify(dimensions,e=>
        {
            var breaks=new List<CadPoint>();
            // Each rendered polyline of the dimension is split into segments. Only intersections
            // strictly inside a segment (beyond 1e-9 from either end) become breaks.
            foreach(var line in CadAnnotationGraphics.Build(c.Document,e).Lines)
                for(var i=1;i<line.Count;i++)
                {
                    var segment=new CadEntity{Kind=EntityKind.Line,Points=[line[i-1],line[i]]};
                    foreach(var cutter in cutters)
                        foreach(var h in CadCurveOps.Intersect(segment,cutter,false))
                            if(h.DistanceA>1e-9&&h.DistanceA<Geometry.Distance(line[i-1],line[i])-1e-9)
                                breaks.Add(h.Point);
                }
            // Dimensions with no intersections keep their breaks and are not counted. The others
            // have their breaks replaced, not appended.
            if(breaks.Count==0)return false;
            e.DimensionBreaks=breaks;
            return true;
        });
        c.Message($"{count2} object(s) modified.");
    }
}
