/*
 * Builds up a polyline while it is being drawn, keeping points, bulges and start and end widths in
 * four parallel lists. Add and RemoveLast grow and shrink all four together. EndTangent gives the
 * direction at the last vertex. Entity snapshots the draft into a polyline CadEntity, optionally
 * with one extra trailing vertex.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    sealed class PlineDraft56
    {
        public readonly List<CadPoint> Points = [];
        public readonly List<double> Bulges = [];
        public readonly List<double> StartWidths = [];
        public readonly List<double> EndWidths = [];
        public double Width;
        public double EndWidth;
        public bool Closed;
        public CadPoint Last => Points[^1];

        /// <summary>
        /// Each vertex starts straight, with zero bulge, and takes the current Width and EndWidth.
        /// </summary>
        public void Add(CadPoint point)
        {
            Points.Add(point);
            Bulges.Add(0);
            StartWidths.Add(Width);
            EndWidths.Add(EndWidth);
        }

        /// <summary>
        /// Keeps the four lists aligned; it throws on an empty draft.
        /// </summary>
        public void RemoveLast()
        {
            Points.RemoveAt(Points.Count - 1);
            Bulges.RemoveAt(Bulges.Count - 1);
            StartWidths.RemoveAt(
                StartWidths.Count - 1
            );
            EndWidths.RemoveAt(
                EndWidths.Count - 1
            );
        }

        /// <summary>
        /// Unit direction of travel at the last vertex; it falls back to +X for fewer than two
        /// points or coincident last points.
        /// </summary>
        public CadPoint EndTangent
        {
            get
            {
                if (Points.Count < 2)
                {
                    return new CadPoint(1, 0, 0);
                }

                var chord =
                    Points[^1] -
                    Points[^2];
                var length = chord.Length;
                if (length <= 1e-12)
                {
                    return new CadPoint(1, 0, 0);
                }

                // Bulges[^2] belongs to the segment ending at the last point. 4·atan(b) is its
                // included angle, and the end tangent turns half that from the chord: b = 1, a
                // semicircle, gives π/2, a quarter turn.
                var angle =
                    4 *
                    Math.Atan(
                        Bulges[^2]
                    ) /
                    2;
                var chordDirection =
                    new CadPoint(
                        chord.X / length,
                        chord.Y / length,
                        0
                    );

                return Geometry.RotatePoint(
                    chordDirection,
                    default,
                    angle
                );
            }
        }

        public CadEntity Entity(
            CadPoint? next = null,
            double bulge = 0)
        {
            var points =
                Points.ToList();
            var bulges =
                Bulges.ToList();
            var startWidths =
                StartWidths.ToList();
            var endWidths =
                EndWidths.ToList();
            // Copies are edited, leaving the draft unchanged. The last vertex always shows the
            // current widths, even if they changed after it was added.
            startWidths[^1] =
                Width;
            endWidths[^1] =
                EndWidth;
            // The given bulge shapes the segment into next, with a non-finite value treated as
            // straight. The appended vertex takes EndWidth at both ends, and the result is never
            // closed.
            if (next != null)
            {
                bulges[^1] =
                    double.IsFinite(bulge)
                        ? bulge
                        : 0;
                points.Add(
                    next.Value
                );
                bulges.Add(0);
                startWidths.Add(
                    EndWidth
                );
                endWidths.Add(
                    EndWidth
                );
            }

            var entity =
                new CadEntity
                {
                    Kind = EntityKind.Polyline,
                    Points = points,
                    Closed =
                        Closed &&
                        next == null
                };

            // Null bulges mark a polyline whose every bulge is within 1e-12 of zero.
            entity.Bulges =
                bulges.Any(b =>
                          Math.Abs(b) > 1e-12)
                    ? bulges
                    : null;

            CadPolylineWidths
                .Normalize(
                    entity,
                    startWidths,
                    endWidths
                );
            return entity;
        }
    }
}
