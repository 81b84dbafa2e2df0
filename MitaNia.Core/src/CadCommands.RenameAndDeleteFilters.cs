/*
 * Predicates and edits over named constraints. CadConstraints.Split gives the name as Item1 and
 * the expression as Item2, and edits write Constraint back as name, "=", expression. Typed names
 * are trimmed and compared ignoring case.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private sealed class NameCollision
    {
        public CadInputResult name;
        public CadInputResult expression;
        public bool IsNamed(CadEntity p) => CadConstraints.Split(p.Constraint).Item1.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps the current name and replaces the expression: a name d1 with " 2*w " typed becomes
        /// "d1=2*w".
        /// </summary>
        public bool SetExpression(CadEntity e) { e.Constraint = CadConstraints.Split(e.Constraint).Item1 + "=" + expression.Text.Trim(); return true; }
    }

    private sealed class RenameTarget
    {
        public CadInputResult name;
        public CadInputResult newName;
        public bool IsNamed(CadEntity p) => CadConstraints.Split(p.Constraint).Item1.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps the expression part and puts the trimmed new name in front of it.
        /// </summary>
        public bool Rename(CadEntity e) { e.Constraint = newName.Text.Trim() + "=" + CadConstraints.Split(e.Constraint).Item2; return true; }
    }

    private sealed class WildcardFilter
    {
        public CadInputResult name;
        public bool Matches(CadEntity p) => CadCommands.Wildcard(CadConstraints.Split(p.Constraint).Item1, name.Text.Trim());
    }

    private sealed class GeometricDelete
    {
        public CadGeometricConstraints.Ref? reference;

        /// <summary>
        /// Accepts entities that pass Line2, except the referenced one.
        /// </summary>
        public bool IsOther(CadEntity e) => CadCommands.Line2(e) && e.Id != reference.Value.Id;
    }

    private sealed class GeometricShapeFilter
    {
        public CadGeometricConstraints.Ref? reference;
        public bool IsOther(CadEntity e) => CadCommands.Round(e) && e.Id != reference.Value.Id;
    }

    private sealed class NearestEntityDistance
    {
        public CadInputResult option;

        public (CadEntity Entity, double Distance) WithDistance(CadEntity e) => (e, Geometry.HitDistance(e, option.Point));
    }
}
