/*
 * Helpers for hatch and area commands that clean point lists, filter out hatches, pull ids,
 * measure area and read hatch seeds and boundaries. DropDuplicatePoints always keeps the first
 * point and drops any point within 1e-9 of the point just before it in the input.
 */
namespace MitaNia.Core;

/// <summary>
/// Generic, host-agnostic CAD command implementations. Everything here operates
/// on CadDocument and goes through CadCommandContext.
/// </summary>
public static partial class CadCommands
{
    [Serializable] private sealed partial class CommandLambdas
    {
        // ---------- geometry ----------

        internal List<CadPoint> DropDuplicatePoints(List<CadPoint> s)
            => s.Where((p, i) => i == 0 || Geometry.Distance(p, s[i - 1]) > 1e-9).ToList();

        /// <summary>
        /// True only for two or more points; an empty or single-point list has no segment.
        /// </summary>
        internal bool HasSegment(List<CadPoint> s) => s.Count > 1;

        // ---------- inspect ----------

        internal bool IsNotHatch(CadEntity e) => e.Kind != EntityKind.Hatch;

        internal Guid EntityId(CadEntity e) => e.Id;

        // ---------- hatch (object fill OR pick-the-gap) ----------

        internal bool HasObjects(CadHatchArea a) => a.Objects.Count > 0;
        internal IEnumerable<Guid> AreaObjects(CadHatchArea a) => a.Objects;
        internal Guid ObjectId(CadEntity o) => o.Id;
        /// <summary>
        /// Taking the absolute value makes either winding give a positive area: a signed area of -4
        /// yields 4.
        /// </summary>
        internal double AbsoluteArea(List<CadPoint> l) => Math.Abs(CadRegions.SignedArea(l));

        internal IEnumerable<Guid> HatchAreaObjects(CadHatchArea area) => area.Objects;
        /// <summary>
        /// Read this only when HasNoSeed is false.
        /// </summary>
        internal CadPoint HatchSeed(CadHatchArea area) => area.Seed.Value;
        internal bool HasNoSeed(CadHatchArea area) => !area.Seed.HasValue;
        internal List<CadPoint> LoopBoundary(
            (List<CadPoint> BoundaryPoints, List<CadEntity> Objects) loop) => loop.BoundaryPoints;
    }
}
