/*
 * Evaluates a rational tensor-product B-spline surface by reducing it to curve evaluations. Each
 * v-row of control points is premultiplied by its weight and evaluated along u with
 * AcisBSplineCurve, those results are evaluated along v, and the point is divided by the weight
 * interpolated the same way. Weights travel as the X coordinate of scalar curves. Eval and
 * EvalReference form the same quotient by slightly different routes; null Weights means every
 * weight is 1.
 */
using System;
using System.Linq;

namespace MitaNia.Core;

public sealed class AcisBSplineSurface
{
    public int DegreeU;
    public int DegreeV;
    public double[] KnotsU = Array.Empty<double>();
    public double[] KnotsV = Array.Empty<double>();
    /// <summary>
    /// Indexed [v, u]: the first dimension counts rows along v, the second counts points along u;
    /// Weights, when set, is read with the same indices.
    /// </summary>
    public CadPoint[,] Points = new CadPoint[0, 0];
    public double[,]? Weights;
    public bool PeriodicU;
    public bool PeriodicV;
    public double StartU => KnotsU[DegreeU];
    /// <summary>
    /// The valid range sits Degree knots in from each end: with DegreeU 2 and seven knots, StartU
    /// reads KnotsU[2] and EndU reads KnotsU[4].
    /// </summary>
    public double EndU => KnotsU[^(DegreeU + 1)];
    public double StartV => KnotsV[DegreeV];
    public double EndV => KnotsV[^(DegreeV + 1)];

    /// <summary>The point at (u, v): each row of control points (one v index) is evaluated at u in
    /// homogeneous form, then the column of results at v.</summary>
    public CadPoint Eval(double u, double v)
    {
        var vCount = Points.GetLength(0);
        var uCount = Points.GetLength(1);
        var column = new CadPoint[vCount];
        var columnWeights = new CadPoint[vCount];
        for (var vi = 0; vi < vCount; vi++)
        {
            var row = new AcisBSplineCurve { Degree = DegreeU, Knots = KnotsU, Points = new CadPoint[uCount] };
            var rowWeights = new AcisBSplineCurve { Degree = DegreeU, Knots = KnotsU, Points = new CadPoint[uCount] };
            for (var ui = 0; ui < uCount; ui++)
            {
                var weight = Weights?[vi, ui] ?? 1.0;
                // Premultiplying by the weight puts the point in homogeneous form, so the rational
                // result is this curve divided by the weight curve built alongside.
                row.Points[ui] = Points[vi, ui] * weight;
                rowWeights.Points[ui] = new CadPoint(weight, 0, 0);
            }
            column[vi] = row.Eval(u);
            columnWeights[vi] = rowWeights.Eval(u);
        }
        var sum = new AcisBSplineCurve { Degree = DegreeV, Knots = KnotsV, Points = column }.Eval(v);
        var total = new AcisBSplineCurve { Degree = DegreeV, Knots = KnotsV, Points = columnWeights }.Eval(v).X;
        // A zero interpolated weight would divide by zero, so the unscaled sum is returned
        // instead.
        return total == 0 ? sum : sum * (1 / total);
    }

    public CadPoint EvalReference(double u, double v)
    {
        var vCount = Points.GetLength(0);
        var uCount = Points.GetLength(1);
        var temp = new CadPoint[vCount];
        var weights = new double[vCount];
        for (var vi = 0; vi < vCount; vi++)
        {
            // Points here are already premultiplied, so each per-row weight is set to 1 and the
            // real weights are interpolated separately below.
            var row = new AcisBSplineCurve { Degree = DegreeU, Knots = KnotsU, Points = new CadPoint[uCount], Weights = Weights is null ? null : new double[uCount] };
            for (var ui = 0; ui < uCount; ui++)
            {
                var wRow = Weights?[vi, ui] ?? 1.0;
                row.Points[ui] = Points[vi, ui] * wRow;
                if (row.Weights is not null) row.Weights[ui] = 1.0;
            }
            temp[vi] = row.Eval(u);
            weights[vi] = 1.0;
            if (Weights is not null)
            {
                var wCurve = new AcisBSplineCurve { Degree = DegreeU, Knots = KnotsU, Points = new CadPoint[uCount] };
                for (var ui = 0; ui < uCount; ui++) wCurve.Points[ui] = new CadPoint(Weights[vi, ui], 0, 0);
                weights[vi] = wCurve.Eval(u).X;
            }
        }
        var final = new AcisBSplineCurve { Degree = DegreeV, Knots = KnotsV, Points = temp };
        // With no Weights every row weight stays 1, so the plain v evaluation is already the
        // result.
        if (Weights is null) return final.Eval(v);
        var w = new AcisBSplineCurve { Degree = DegreeV, Knots = KnotsV, Points = weights.Select(w => new CadPoint(w, 0, 0)).ToArray() }.Eval(v).X;
        // Same zero-weight guard as in Eval.
        return w == 0 ? final.Eval(v) : final.Eval(v) * (1 / w);
    }
}
