namespace MitaNia.Core;

/// <summary>The uniform 256-gon approximation used for a curved HATCH contour.</summary>
/// <param name="CurvedContours">How many bounded curve sources were approximated.</param>
/// <param name="MaximumDeviation">The conservative Hausdorff upper bound in drawing units.</param>
public readonly record struct CadHatchApproximation(int CurvedContours, double MaximumDeviation);

/// <summary>Builds temporary solid-HATCH boundaries from ordinary modeled contours.</summary>
/// <remarks>Curved contours are sampled uniformly at exactly 256 counter-clockwise vertices.  The returned
/// deviation is a conservative upper bound on the distance between the exact starting curve and that sampled
/// PLINE.</remarks>
public static class CadHatchSources
{
    /// <summary>The exact number of vertices used for every circle or ellipse in a curved HATCH.</summary>
    public const int CurveSegmentCount = 256;

    /// <summary>The inclusive bound on candidate separation edge-pair checks.</summary>
    public const int MaxSeparationChecks = 1_000_000;

    /// <summary>The contour message for curved boundaries whose separation is not strict.</summary>
    public const string NearContoursMessage =
        "The boundaries are too close for the 256-segment curve approximation; increase the separation or use exact PLINE boundaries.";

    /// <summary>The contour message for curved separation checks that would exceed the bounded budget.</summary>
    public const string SeparationWorkLimitMessage =
        "Checking curved HATCH boundaries exceeds the budget of 1,000,000 edge pairs; simplify the boundaries.";

    /// <summary>
    /// Validates an ordered selection of closed PLINE, CIRCLE and ELLIPSE boundaries.
    /// </summary>
    /// <param name="sources">The boundaries in selection order.</param>
    /// <param name="layer">The temporary candidate's target layer.</param>
    /// <param name="candidate">The validated temporary HATCH candidate when the sources are valid.</param>
    /// <param name="approximation">The curved-approximation metadata when the sources are valid.</param>
    /// <param name="reason">A precise rejection reason when the sources are not representable.</param>
    /// <returns><see langword="true"/> when the candidate is valid.</returns>
    public static bool TryCreate(
        IReadOnlyList<CadEntity> sources,
        string layer,
        out CadEntity? candidate,
        out CadHatchApproximation approximation,
        out string reason)
    {
        candidate = null;
        approximation = default;
        // This reason is what the caller sees for a null or empty selection. Every later rejection
        // overwrites it.
        reason = "Select at least one closed PLINE, CIRCLE or ELLIPSE boundary.";
        if (sources is null || sources.Count == 0) return false;
        if (layer is null)
        {
            reason = "The HATCH layer is not valid.";
            return false;
        }
        // At most 256 boundaries are accepted, the same number as the per-curve vertex count. This
        // caps the array sizes below before any geometry is examined.
        if (sources.Count > CurveSegmentCount)
        {
            reason = $"HATCH accepts at most {CurveSegmentCount} boundaries.";
            return false;
        }

        var ringSizes = new int[sources.Count];
        int total = 0, curveCount = 0;
        for (int i = 0; i < sources.Count; i++)
        {
            CadEntity source = sources[i];
            if (source is null)
            {
                reason = "The HATCH selection contains a null boundary.";
                return false;
            }
            int vertexCount;
            if (source.Kind == EntityKind.Polyline && source.Closed && source.Points is not null)
            {
                vertexCount = source.Points.Count;
                // An explicitly repeated closing point is not counted as a distinct vertex.
                if (vertexCount > 1 && source.Points[0] == source.Points[^1]) vertexCount--;
                if (vertexCount < 3)
                {
                    reason = "A HATCH boundary needs at least three distinct vertices.";
                    return false;
                }
            }
            else if (source.Kind is EntityKind.Circle or EntityKind.Ellipse)
            {
                // A circle or ellipse always costs exactly 256 vertices against the 20,000 budget,
                // whatever its size, because that is the count sampled later.
                vertexCount = CurveSegmentCount;
                curveCount++;
            }
            else
            {
                reason = "Solid HATCH accepts closed PLINE, full CIRCLE and ELLIPSE boundaries; change the selection.";
                return false;
            }
            // The running total never exceeds 20,000, so this subtraction cannot overflow and stops a selection
            // from generating a mass of vertices across individual boundaries.
            if (vertexCount > 20000 - total)
            {
                reason = "HATCH exceeds the limit of 20000 vertices.";
                return false;
            }
            ringSizes[i] = vertexCount;
            total += vertexCount;
        }

        // Sampling occurs only after the 20,000-vertex bound above has been established.
        var rings = new List<List<CadPoint>>(sources.Count);
        var deviations = new double[sources.Count];
        var curves = new bool[sources.Count];
        double maximumDeviation = 0.0;
        for (int i = 0; i < sources.Count; i++)
        {
            CadEntity source = sources[i];
            if (source.Kind == EntityKind.Polyline)
            {
                // Taking only the counted size drops a repeated closing point, so a ring [A,B,C,A]
                // becomes [A,B,C] and no zero-length closing edge is produced.
                rings.Add(source.Points!.Take(ringSizes[i]).ToList());
                continue;
            }
            // On failure the sampler's own reason is passed through unchanged.
            if (!TrySampleCurve(source, out List<CadPoint>? sampled, out double deviation, out reason)) return false;
            rings.Add(sampled!);
            deviations[i] = deviation;
            curves[i] = true;
            maximumDeviation = Math.Max(maximumDeviation, deviation);
        }

        var hatch = new CadEntity { Kind = EntityKind.Hatch, Layer = layer, HatchLoops = rings };
        if (!CadValidation.TryValidateEntity(hatch, out reason)) return false;
        // Separation is checked only when at least one curve is present. A selection of only
        // polylines returns after entity validation.
        if (curveCount > 0 && !TryCheckSeparation(rings, deviations, curves, out reason)) return false;
        candidate = hatch;
        approximation = new CadHatchApproximation(curveCount, maximumDeviation);
        // A successful result always carries an empty reason.
        reason = "";
        return true;
    }

    /// <summary>Samples exactly 256 counter-clockwise vertices from a full CIRCLE or ELLIPSE.</summary>
    /// <param name="source">The source expected to be a full CIRCLE or ELLIPSE.</param>
    /// <param name="ring">The 256-vertex approximation when successful.</param>
    /// <param name="deviation">A conservative Hausdorff upper bound in drawing units.</param>
    /// <param name="reason">A precise rejection reason when the geometry cannot be sampled.</param>
    /// <returns><see langword="true"/> when the ring and deviation were produced.</returns>
    internal static bool TrySampleCurve(CadEntity source, out List<CadPoint> ring, out double deviation,
        out string reason)
    {
        ring = [];
        deviation = 0.0;
        // This default reason covers every non-finite or out-of-range rejection below. Only the
        // zero-radius case replaces it.
        reason = "The value or geometry exceeds the editing limit of ±1,000,000,000,000 units; enter a smaller value.";
        double radiusX = Math.Abs(source.Radius);
        // A circle uses its single radius for both axes. Negative radii are treated by magnitude.
        double radiusY = source.Kind == EntityKind.Ellipse ? Math.Abs(source.RadiusY) : radiusX;
        if (!CadValidation.IsCoordinate(source.Center) || !CadValidation.IsNumber(radiusX) || !CadValidation.IsNumber(radiusY))
            return false;
        // A zero radius on either axis would collapse the ring onto a segment or a point, so it is
        // rejected before sampling.
        if (radiusX == 0.0 || radiusY == 0.0)
        {
            reason = "CIRCLE and ELLIPSE boundaries need nonzero radii.";
            return false;
        }
        if (source.Kind == EntityKind.Ellipse && !CadValidation.IsNumber(source.Rotation)) return false;
        CadPoint axisX = source.Kind == EntityKind.Ellipse ? UnitRotation(source.Rotation) : new CadPoint(1.0, 0.0);
        CadPoint semiMajor = source.Kind == EntityKind.Ellipse
            ? new CadPoint(Math.Cos(source.Rotation), Math.Sin(source.Rotation))
            : axisX;
        // These are the half-widths of the rotated ellipse's bounding box. Checking both corners
        // before sampling rejects a curve whose far side would leave the coordinate range, even if
        // its centre is in range.
        double derivedExtentX = double.Hypot(radiusX * semiMajor.X, radiusY * semiMajor.Y);
        double derivedExtentY = double.Hypot(radiusX * semiMajor.Y, radiusY * semiMajor.X);
        if (!CadValidation.IsCoordinate(source.Center - new CadPoint(derivedExtentX, derivedExtentY)) ||
            !CadValidation.IsCoordinate(source.Center + new CadPoint(derivedExtentX, derivedExtentY)))
        {
            return false;
        }

        ring = new List<CadPoint>(CurveSegmentCount);
        for (int i = 0; i < CurveSegmentCount; i++)
        {
            CadPoint unitPoint = UnitParameter(i);
            double x = radiusX * unitPoint.X;
            double y = radiusY * unitPoint.Y;
            CadPoint point = source.Center + new CadPoint(x * axisX.X - y * axisX.Y, x * axisX.Y + y * axisX.X);
            // Each sampled point is still range-checked, because rounding in the rotation can
            // differ from the box extents above.
            if (!CadValidation.IsCoordinate(point)) return false;
            ring.Add(point);
        }

        // Each of the 256 steps spans 2π/256.  The relative sagitta of such a chord is 1 - cos(π/256), computed
        // in the cancellation-free form 2 sin(π/512)^2 and rounded upward.  It is scaled by the larger axis radius
        // and the rotation vector lengths, and a ULP guard absorbs the rounding of the sampled coordinates.
        double sineHalfSplit = Math.Sin(Math.PI / (2.0 * CurveSegmentCount));
        // Two upward steps keep the rounded sagitta factor at or above the true value. The factor
        // is about 7.53e-5, so a radius of 100 gives a geometric bound of roughly 0.0075 units.
        double maximumRelativeRadiusError = NextUp(NextUp(2.0 * sineHalfSplit * sineHalfSplit));
        double rotationExpansion = Math.Max(double.Hypot(axisX.X, axisX.Y), double.Hypot(semiMajor.X, semiMajor.Y));
        double geometricDeviation = NextUp(NextUp(Math.Max(radiusX, radiusY) * maximumRelativeRadiusError) *
                                           NextUp(rotationExpansion));
        // A 32-ULP allowance of the largest input magnitude covers the error accumulated in the
        // cosine, sine, multiply and add steps of each sampled coordinate.
        double roundingDeviation = 32.0 * MaximumUlp(source.Center.X, source.Center.Y, radiusX, radiusY);
        deviation = NextUp(geometricDeviation + roundingDeviation);
        return true;
    }

    /// <summary>Returns the 256-segment unit parameter using exact cardinal points every 64 steps.</summary>
    private static CadPoint UnitParameter(int index)
    {
        // Returning exact values at indices 0, 64, 128 and 192 avoids residues such as cos(π/2) ≈
        // 6e-17. This keeps the extreme points exactly on the axes.
        if (index % 64 == 0)
        {
            return (index / 64) switch
            {
                0 => new CadPoint(1.0, 0.0),
                1 => new CadPoint(0.0, 1.0),
                2 => new CadPoint(-1.0, 0.0),
                _ => new CadPoint(0.0, -1.0),
            };
        }
        double angle = 2.0 * Math.PI * index / CurveSegmentCount;
        return new CadPoint(Math.Cos(angle), Math.Sin(angle));
    }

    /// <summary>Returns exact cardinal axis vectors for exact quarter-turn ELLIPSE rotations.</summary>
    private static CadPoint UnitRotation(double angle)
    {
        // Only angles within one full turn are reduced and compared exactly. Larger magnitudes
        // fall back to cos and sin directly.
        if (Math.Abs(angle) > Math.Tau) return new CadPoint(Math.Cos(angle), Math.Sin(angle));
        // The % operator keeps the sign of the angle, so the negative equivalents of each quarter
        // turn are listed as well.
        double reduced = angle % Math.Tau;
        if (reduced == 0.0) return new CadPoint(1.0, 0.0);
        if (reduced == Math.PI / 2.0 || reduced == -3.0 * Math.PI / 2.0) return new CadPoint(0.0, 1.0);
        if (reduced == Math.PI || reduced == -Math.PI) return new CadPoint(-1.0, 0.0);
        if (reduced == 3.0 * Math.PI / 2.0 || reduced == -Math.PI / 2.0) return new CadPoint(0.0, -1.0);
        return new CadPoint(Math.Cos(angle), Math.Sin(angle));
    }

    /// <summary>Checks the complete candidate with a bounded, conservative sweep-axis pair scan.</summary>
    private static bool TryCheckSeparation(IReadOnlyList<List<CadPoint>> rings, IReadOnlyList<double> deviations,
        IReadOnlyList<bool> isCurve, out string reason)
    {
        reason = "";
        // The capacity is the total vertex count, which is at most 20,000, since each ring
        // contributes one edge per vertex.
        var primitives = new List<SeparationEdge>(rings.Sum(ring => ring.Count));
        for (int loop = 0; loop < rings.Count; loop++)
        {
            for (int vertex = 0; vertex < rings[loop].Count; vertex++)
            {
                CadPoint first = rings[loop][vertex];
                // The modulo wraps the last vertex back to the first, closing the ring.
                CadPoint second = rings[loop][(vertex + 1) % rings[loop].Count];
                double endpointUlp = MaximumUlp(first.X, first.Y, second.X, second.Y);
                // The box guard covers the ring's sampling deviation plus a 64-ULP allowance for the endpoints.
                double errorGuard = NextUp(deviations[loop] + 64.0 * endpointUlp);
                // Expand every axis by one ULP so real pairs whose differences round to zero are never pruned.
                primitives.Add(new SeparationEdge(
                    first,
                    second,
                    loop,
                    isCurve[loop],
                    deviations[loop],
                    endpointUlp,
                    Math.BitDecrement(Math.Min(first.X, second.X) - errorGuard),
                    NextUp(Math.Max(first.X, second.X) + errorGuard),
                    Math.BitDecrement(Math.Min(first.Y, second.Y) - errorGuard),
                    NextUp(Math.Max(first.Y, second.Y) + errorGuard)));
            }
        }
        // Sorting by the widened left edge lets the sweep open each box in x order and retire it
        // once the sweep passes its right edge.
        primitives.Sort((left, right) => left.MinX.CompareTo(right.MinX));

        int checks = 0;
        var curveWindow = new HashSet<int>();
        var polylineWindow = new HashSet<int>();
        // The queue is keyed by MaxX, so the earliest-ending active box is always at the front.
        var expirations = new PriorityQueue<int, double>();
        for (int index = 0; index < primitives.Count; index++)
        {
            SeparationEdge current = primitives[index];
            // The strict < keeps boxes that merely touch the current one in x, so they are still
            // compared.
            while (expirations.TryPeek(out int expiredIndex, out double expirationX) && expirationX < current.MinX)
            {
                expirations.Dequeue();
                if (primitives[expiredIndex].Curve) curveWindow.Remove(expiredIndex);
                else polylineWindow.Remove(expiredIndex);
            }
            // A polyline candidate can require only comparison with already active curve vertices; only a curve
            // candidate can require both active curve and polyline contours.
            IEnumerable<int> candidates = current.Curve ? curveWindow.Concat(polylineWindow) : curveWindow;
            foreach (int candidateIndex in candidates)
            {
                // Every visited pair counts against the budget, even when its boxes turn out to be disjoint.
                if (++checks > MaxSeparationChecks)
                {
                    reason = SeparationWorkLimitMessage;
                    return false;
                }
                SeparationEdge candidate = primitives[candidateIndex];
                // Edges of the same loop are never compared with each other. Boxes that are
                // disjoint in y are skipped after already counting against the budget.
                if (current.Loop == candidate.Loop || current.MinY > candidate.MaxY ||
                    candidate.MinY > current.MaxY) continue;
                // The required clearance is the sum of both rings' sampling deviations plus 64
                // ULPs of the coarser endpoints. A polyline contributes zero deviation.
                double packageUlp = NextUp(NextUp(current.Deviation + candidate.Deviation) +
                                           64.0 * Math.Max(current.Ulp, candidate.Ulp));
                // For two segments that do not cross, the minimum of the four endpoint-to-segment
                // distances is their true distance.
                double separation = Math.Min(
                    Math.Min(
                        SegmentDistance(current.First, candidate.First, candidate.Second),
                        SegmentDistance(current.Second, candidate.First, candidate.Second)),
                    Math.Min(
                        SegmentDistance(candidate.First, current.First, current.Second),
                        SegmentDistance(candidate.Second, current.First, current.Second)));
                // Equality is rejected, so separation must be strictly greater than the clearance.
                // A NaN or infinite distance is also rejected.
                if (!double.IsFinite(separation) || separation <= packageUlp)
                {
                    reason = NearContoursMessage;
                    return false;
                }
            }
            // An edge joins its window only after it has been compared, so each pair is visited
            // once, from the later-starting edge.
            if (current.Curve) curveWindow.Add(index);
            else polylineWindow.Add(index);
            expirations.Enqueue(index, current.MaxX);
        }
        return true;
    }

    /// <summary>Computes the distance from a point to a segment, treating a zero-length segment as its start.</summary>
    private static double SegmentDistance(CadPoint point, CadPoint start, CadPoint end)
    {
        CadPoint difference = end - start;
        // Hypot avoids the intermediate overflow of squaring large coordinate differences.
        double length = double.Hypot(difference.X, difference.Y);
        // A zero-length segment degenerates to the distance from its start point.
        if (length == 0.0) return Geometry.Distance(point, start);
        var unit = new CadPoint(difference.X / length, difference.Y / length);
        CadPoint delta = point - start;
        double projection = delta.X * unit.X + delta.Y * unit.Y;
        // Projections outside the segment clamp to the nearer endpoint. Only interior projections
        // are interpolated below.
        if (projection <= 0.0) return Geometry.Distance(point, start);
        if (projection >= length) return Geometry.Distance(point, end);
        double parameter = projection / length;
        CadPoint closest = (start * (1.0 - parameter)) + (end * parameter);
        return Geometry.Distance(point, closest);
    }

    /// <summary>Returns the largest adjacent floating-point spacing among the participating coordinates.</summary>
    private static double MaximumUlp(double a, double b, double c, double d)
        => Math.Max(Math.Max(Ulp(a), Ulp(b)), Math.Max(Ulp(c), Ulp(d)));

    /// <summary>Returns the larger spacing from a value to its adjacent representable values.</summary>
    private static double Ulp(double value) => Math.Max(Math.Abs(NextUp(value) - value), Math.Abs(value - Math.BitDecrement(value)));

    /// <summary>Returns the next representable upward value.</summary>
    private static double NextUp(double value) => Math.BitIncrement(value);

    /// <summary>One edge of a ring together with its deviation and guarded bounding box.</summary>
    /// <param name="First">The first vertex of a ring edge.</param>
    /// <param name="Second">The next vertex of the same ring, wrapping to the first.</param>
    /// <param name="Loop">The index of the ring this edge belongs to.</param>
    /// <param name="Curve">Whether the edge came from 256-vertex circle/ellipse sampling.</param>
    /// <param name="Deviation">The sampler's upper bound from its exact input curve to the sampled loop.</param>
    /// <param name="Ulp">The measured ULP of this edge's endpoints.</param>
    /// <param name="MinX">The inclusive x lower bound after the error guard and a one-ULP widening.</param>
    /// <param name="MaxX">The inclusive x upper bound after the error guard and a one-ULP widening.</param>
    /// <param name="MinY">The inclusive y lower bound after the error guard and a one-ULP widening.</param>
    /// <param name="MaxY">The inclusive y upper bound after the error guard and a one-ULP widening.</param>
    private readonly record struct SeparationEdge(
        CadPoint First,
        CadPoint Second,
        int Loop,
        bool Curve,
        double Deviation,
        double Ulp,
        double MinX,
        double MaxX,
        double MinY,
        double MaxY);
}
