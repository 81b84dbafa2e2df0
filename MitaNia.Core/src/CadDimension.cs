/*
 * Validates a dimension entity and computes its measured span and dimension-line endpoints, or
 * returns false without a partial layout. Aligned mode measures the distance between the first two
 * points. Every other defined mode projects their difference onto a unit axis at DimensionAngle.
 * An optional third point places the dimension line; otherwise it is offset 10 units perpendicular
 * to the measured axis. StableAngle and UnitAxis reduce large angles to exact axes where possible.
 */
namespace MitaNia.Core;
/// <summary>Resolved layout of an authored dimension.</summary>
public readonly record struct CadDimensionLayout(CadPoint FirstPoint,CadPoint SecondPoint,CadPoint FirstDimensionPoint,CadPoint SecondDimensionPoint,CadPoint Direction,CadPoint Normal,double Measurement);
/// <summary>Resolves the layout of dimension entities.</summary>
public static class CadDimension
{
    /// <summary>Smallest span that can be resolved.</summary>
    public const double MinimumMeasurement=1e-10;
    /// <summary>Resolve a dimension into its measurement and frames.</summary>
    public static bool TryLayout(CadEntity entity,out CadDimensionLayout layout)
    {
        layout=default;
        // Enum.IsDefined rejects out-of-range mode values; a third point is optional.
        if(entity is null||entity.Kind!=EntityKind.Dimension||entity.Points is null||entity.Points.Count<2||!Enum.IsDefined(entity.DimensionMode))return false;
        var first=entity.Points[0];var second=entity.Points[1];
        if(!Finite(first)||!Finite(second)||entity.Points.Count>2&&!Finite(entity.Points[2]))return false;
        var vector=second-first;var full=Geometry.Distance(first,second);
        // In Rotated mode a span exactly equal to the minimum passes here, but the projected
        // measurement check below still rejects it.
        if(!double.IsFinite(full)||(entity.DimensionMode==CadDimensionMode.Rotated?full<MinimumMeasurement:full<=MinimumMeasurement))return false;
        CadPoint normal,web,lineA,lineB;double measurement;
        if(entity.DimensionMode==CadDimensionMode.Aligned)
        {
            // Unit perpendicular: the point difference rotated 90° counterclockwise.
            web=new CadPoint(-vector.Y/full,vector.X/full,0);
            // Signed offset of the third point along the perpendicular; first (0,0), second
            // (10,0), third (3,4) gives rise 4, placing the line at y=4.
            double rise=10;if(entity.Points.Count>2){var delta=entity.Points[2]-first;rise=delta.X*web.X+delta.Y*web.Y;}
            lineA=first+web*rise;lineB=second+web*rise;normal=new(vector.X/full,vector.Y/full,0);measurement=full;
        }
        else
        {
            if(!double.IsFinite(entity.DimensionAngle))return false;
            var direction=UnitAxis(entity.DimensionAngle);
            web=new CadPoint(-direction.Y,direction.X,0);
            var lineReference=entity.Points.Count>2?entity.Points[2]:first+web*10;
            var dot=vector.X*direction.X+vector.Y*direction.Y;
            measurement=Math.Abs(dot);
            if(!double.IsFinite(measurement)||measurement<=MinimumMeasurement)return false;
            // Flipped so that it points the same way as second minus first along the axis.
            normal=dot<0?direction*-1:direction;
            // Exact axis directions set coordinates directly; the general case projects both
            // points onto the line through the reference point parallel to the axis.
            if(direction.Y==0){lineA=new CadPoint(first.X,lineReference.Y,0);lineB=new CadPoint(second.X,lineReference.Y,0);}
            else if(direction.X==0){lineA=new CadPoint(lineReference.X,first.Y,0);lineB=new CadPoint(lineReference.X,second.Y,0);}
            else
            {
                var oa=lineReference-first;var ob=lineReference-second;
                lineA=first+web*(oa.X*web.X+oa.Y*web.Y);lineB=second+web*(ob.X*web.X+ob.Y*web.Y);
            }
        }
        if(!Finite(normal)||!Finite(web)||!Finite(lineA)||!Finite(lineB))return false;
        // The Direction slot receives the axis and the Normal slot receives the perpendicular.
        layout=new CadDimensionLayout(first,second,lineA,lineB,normal,web,measurement);return true;
    }
    internal static double StableAngle(double angle)
    {
        // Angles within ±2π are returned as-is; larger ones map into (-π,π], e.g. 5π gives π.
        if(!double.IsFinite(angle)||Math.Abs(angle)<=Math.PI*2)return angle;
        var axis=UnitAxis(angle);return Math.Atan2(axis.Y,axis.X);
    }
    private static CadPoint UnitAxis(double angle)
    {
        // The remainder keeps the angle's sign; exact quarter turns return exact axes so that the
        // axis checks in TryLayout can match.
        double reduced=angle%(Math.PI*2);
        if(reduced==0)return new(1,0,0);
        if(reduced==Math.PI/2||reduced==-(Math.PI*1.5))return new(0,1,0);
        if(reduced==Math.PI||reduced==-Math.PI)return new(-1,0,0);
        if(reduced==Math.PI*1.5||reduced==-(Math.PI/2))return new(0,-1,0);
        return new(Math.Cos(angle),Math.Sin(angle),0);
    }
    /// <summary>
    /// Only X and Y are checked; Z is ignored.
    /// </summary>
    private static bool Finite(CadPoint point)=>double.IsFinite(point.X)&&double.IsFinite(point.Y);
}
