/*
 * Private editor classes for the property grid. Each one holds the setting that makes it specific,
 * such as an axis, a dimension variable, a tag or a set of delegates. Its methods plug into
 * property rows as readers with the shape (Ctx, CadEntity) to string, and as writers with the
 * shape (Ctx, ref CadEntity, string) to string. A writer returns null on success, or a message the
 * grid can show without changing anything else. Small setter classes hold an entity or array and
 * serve as callbacks for Number and YesNo. Axis fields map 0 to X, 1 to Y and any other value to
 * Z.
 */
namespace MitaNia.Core;

using System.Globalization;

public static partial class CadPropertyGrid
{
    private sealed partial class HelixEditor
    {
        /// <summary>
        /// Parses the edit through set, starting from the current helix shape and the entity's
        /// uniform scale factor, and returns set's error unchanged before anything is touched.
        /// </summary>
        internal string ApplyHelix(Ctx c, ref CadEntity e, string value)
        {
            var (shape, error) = set(GetHelixShape(e), value, GetUniformScaleFactor(e));
            if (error != null) return error;
            // Only the sum of the radii has to be above 1e-12, so a cone with one zero radius
            // passes. For example, base 0 and top 5 is accepted, but base 0 and top 0 is rejected.
            // Height may have either sign, but turns must be strictly positive.
            if (shape.BaseRadius + shape.TopRadius <= 1e-12 || Math.Abs(shape.Height) <= 1e-12 || shape.Turns <= 0)
                return "The helix needs a radius, a height and turns.";
            // The first part is read before the definition is replaced, so its layer and color
            // carry over to the new curve. With no parts, the curve gets layer "0" and a null
            // color.
            var linked = e.Native.Definition.Parts.FirstOrDefault();
            e.Native.Helix98 = shape;
            // The whole definition is rebuilt as one polyline from shape.Curve(), keeping only the
            // name, so any other parts are dropped.
            e.Native.Definition = new CadNativeDefinition
            {
                Name = e.Native.Definition.Name,
                Parts = [new CadEntity { Kind = EntityKind.Polyline, Layer = linked?.Layer ?? "0", Color = linked?.Color, Points = shape.Curve() }]
            };
            return null;
        }
    }

    /// <summary>
    /// Reads or sets one world coordinate of the helix base point by moving the entire entity.
    /// </summary>
    private sealed class BasePointAxisEditor
    {
        public int axis;

        internal string ReadBaseAxis(Ctx c, CadEntity e)
        {
            var p = e.Native.WorldMatrix.Transform(GetHelixShape(e).Base);
            return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z);
        }

        internal string WriteBaseAxis(Ctx c, ref CadEntity e, string value)
        {
            if (!Num(value, out var n)) return "Requires a number.";
            var p = e.Native.WorldMatrix.Transform(GetHelixShape(e).Base);
            // Translates by the difference on the chosen axis only. For example, a world base X of
            // 3 and input 10 give a translation of (7, 0, 0), and the local base point itself is
            // left unchanged.
            e.Native.ApplyTransform(CadMatrix3D.Translation(axis == 0 ? new CadPoint(n - p.X, 0, 0) : axis == 1 ? new CadPoint(0, n - p.Y, 0) : new CadPoint(0, 0, n - p.Z)));
            return null;
        }
    }

    private sealed class CategorySorter
    {
        public string[] order;

        internal int IndexOfCategory(string category)
        {
            var index = Array.IndexOf(order, category);
            // A category not in order gets order.Length, so every unlisted category sorts after
            // all listed ones and ties with the other unlisted ones.
            return index >= 0 ? index : order.Length;
        }

        /// <summary>
        /// The int in the tuple is ignored, and only the row's category decides the key.
        /// </summary>
        internal int CompareCategory((CadPropertyRow, int) p) => IndexOfCategory(p.Item1.Category);
    }

    private sealed class AttributeTagSet
    {
        public List<List<string>> tags;
        public Func<string, bool> TagPredicate;

        /// <summary>
        /// Returns true only when t appears in every inner list, compared case-insensitively. An
        /// empty outer list gives true.
        /// </summary>
        internal bool MatchesAnyTag(string t) => tags.All(list => list.Contains(t, StringComparer.OrdinalIgnoreCase));
    }

    private sealed class AttributeBinding
    {
        public string tag;

        /// <summary>
        /// A missing attribute reads as an empty string.
        /// </summary>
        internal string ReadAttribute(Ctx c, CadEntity e) => Attribute(e, tag)?.Text ?? "";

        internal string WriteAttribute(Ctx c, ref CadEntity e, string value)
        {
            var attribute = Attribute(e, tag);
            // When no attribute carries the tag, the write does nothing and still reports success.
            if (attribute != null) attribute.Text = value;
            return null;
        }
    }

    private sealed class PositionMover
    {
        public Func<CadPoint, double, CadPoint> @with;

        internal string WriteOffset(Ctx c, ref CadEntity e, string value)
        {
            if (!Num(value, out var n)) return "Requires a number.";
            var p = Position(e);
            e = Geometry.Translate(e, @with(p, n) - p);
            return null;
        }
    }

    private sealed class ArrayEditor
    {
        public Func<Ctx, CadEntity, CadArray, double, string> get;
        public Func<CadArray, string, double, string> set;
        public IReadOnlyList<string> choices;

        internal string GetArrayText(Ctx c, CadEntity e) => get(c, e, e.Native.Array, ArrayScale98(e));

        internal string SetArrayValue(Ctx c, ref CadEntity e, string value)
        {
            // The edit works on a clone, so a parse error or a failed check leaves the entity's
            // array untouched.
            var array = e.Native.Array.Clone();
            var error = set(array, value, ArrayScale98(e));
            if (error != null) return error;
            // Validation runs after set, so set only has to parse, and any inconsistency it leaves
            // is reported through problem.
            if (!CadArrays.TryCheck(array, out var problem)) return problem;
            // The entity is replaced with one rebuilt from the new parameters, rather than having
            // its array edited in place.
            e = CadArrays.WithParameters(e, array);
            return null;
        }

        internal IReadOnlyList<string> GetChoices(Ctx c) => choices;
    }

    private sealed class BaseAxisBinder
    {
        public int axis;

        internal string ReadOffset(Ctx c, CadEntity e) =>
            c.FormatLength(axis == 0 ? GetWorldArrayBasePoint(e).X : axis == 1 ? GetWorldArrayBasePoint(e).Y : GetWorldArrayBasePoint(e).Z);

        internal string WriteOffsetAxis(Ctx c, ref CadEntity e, string value)
        {
            if (!Num(value, out var n)) return "Requires a number.";
            var p = GetWorldArrayBasePoint(e);
            // Only the chosen component differs from zero, so the other world coordinates of the
            // base point stay the same.
            var delta = axis == 0 ? new CadPoint(n - p.X, 0, 0) : axis == 1 ? new CadPoint(0, n - p.Y, 0) : new CadPoint(0, 0, n - p.Z);
            e.Native.ApplyTransform(CadMatrix3D.Translation(delta));
            return null;
        }
    }

    private sealed class ArrayCenterEditor
    {
        public int axis;

        /// <summary>
        /// The scale argument is not used here, because the displayed value comes from the world
        /// matrix applied to the array's center.
        /// </summary>
        internal string ReadCenter(Ctx c, CadEntity e, CadArray array, double scale)
        {
            var p = e.Native.WorldMatrix.Transform(array.Center);
            return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z);
        }

        /// <summary>
        /// Its signature matches ArrayEditor.set, so it writes into whichever array it is given,
        /// which there is the clone.
        /// </summary>
        internal string WriteCenterScaled(CadArray array, string value, double scale)
        {
            var setter = new CenterAxisSetter { Owner = this, Array = array, Scale = scale };
            // Number parses value and calls SetCenterComponent only when parsing succeeds.
            return Number(value, setter.SetCenterComponent, false, true);
        }
    }

    private sealed class CenterAxisSetter
    {
        public CadArray Array;
        public double Scale;
        public ArrayCenterEditor Owner;

        internal void SetCenterComponent(double v)
        {
            var center = Array.Center;
            // The typed value is divided by Scale to get the stored value. For example, an input
            // of 10 with a scale of 2 stores 5.
            Array.Center = Owner.axis == 0 ? center with { X = v / Scale }
                : Owner.axis == 1 ? center with { Y = v / Scale }
                : center with { Z = v / Scale };
        }
    }

    private sealed class CoordinateAccessor
    {
        public int axis;
        public Func<CadEntity, CadPoint> get;
        public Action<CadEntity, CadPoint> set;

        internal string ReadAxis(Ctx c, CadEntity e) =>
            c.FormatLength(axis == 0 ? get(e).X : axis == 1 ? get(e).Y : get(e).Z);

        /// <summary>
        /// Replaces only the chosen component of the point from get, then hands the whole point to
        /// set.
        /// </summary>
        internal string WriteAxis(Ctx c, ref CadEntity e, string value)
        {
            if (!Num(value, out var n)) return "Requires a number.";
            var p = get(e);
            set(e, axis == 0 ? p with { X = n } : axis == 1 ? p with { Y = n } : p with { Z = n });
            return null;
        }
    }

    private sealed class ConstantEditor
    {
        public double value;

        /// <summary>
        /// Shows the fixed value whatever the entity is.
        /// </summary>
        internal string ReadConstant(Ctx c, CadEntity e) => c.FormatLength(value);
    }

    private sealed class PointXSetter
    {
        public CadEntity Entity;
        public int Index;

        /// <summary>
        /// Rebuilds point Index with a new X and keeps its Y and Z.
        /// </summary>
        internal void SetX(double x) => SetP(Entity, Index, P(Entity, Index) with { X = x });
    }

    private sealed class PointYSetter
    {
        public CadEntity Entity;
        public int Index;

        /// <summary>
        /// Rebuilds point Index with a new Y and keeps its X and Z.
        /// </summary>
        internal void SetY(double y) => SetP(Entity, Index, P(Entity, Index) with { Y = y });
    }

    private sealed class ElevationSetter
    {
        public CadEntity Entity;

        /// <summary>
        /// Sets every point to the same Z, which flattens the entity onto that elevation. With no
        /// points it does nothing.
        /// </summary>
        internal void SetAllZ(double z)
        {
            for (var i = 0; i < Entity.Points.Count; i++)
                Entity.Points[i] = Entity.Points[i] with { Z = z };
        }
    }

    private sealed class PositionAxis
    {
        public int axis;

        internal string ReadPosition(Ctx c, CadEntity e) =>
            c.FormatLength(axis == 0 ? Position(e).X : axis == 1 ? Position(e).Y : Position(e).Z);

        /// <summary>
        /// Fits the shape of PositionMover.@with, so pairing the two moves an entity along one
        /// axis.
        /// </summary>
        internal CadPoint WithAxisValue(CadPoint p, double v) =>
            axis == 0 ? p with { X = v } : axis == 1 ? p with { Y = v } : p with { Z = v };
    }

    private sealed class DrawFlag
    {
        public int bit;

        /// <summary>
        /// Shows whether this bit of TextMirror is set.
        /// </summary>
        internal string ReadFlag(Ctx c, CadEntity e) => YN((e.TextMirror & bit) != 0);

        internal string WriteFlag(Ctx c, ref CadEntity e, string value)
        {
            // Copies e into a local because a lambda cannot capture a ref parameter. For example,
            // TextMirror 2 with bit 4 becomes 6 when on and stays 2 when off.
            var t = e;
            return YesNo(value, on => t.TextMirror = on ? t.TextMirror | bit : t.TextMirror & ~bit);
        }
    }

    private sealed class HatchOriginXSetter
    {
        public CadEntity Entity;

        internal void SetX(double x) => Entity.HatchOrigin = Entity.HatchOrigin with { X = x };
    }

    private sealed class HatchOriginYSetter
    {
        public CadEntity Entity;

        internal void SetY(double y) => Entity.HatchOrigin = Entity.HatchOrigin with { Y = y };
    }

    private sealed class PlacementScaleReader
    {
        public int index;

        internal string ReadScale(Ctx c, CadEntity e)
        {
            var m = e.Native.Placement;
            // Takes the length of the column index, index+4, index+8 in a row-major 4-wide matrix.
            // For example, index 0 with values 2, 0, 0 gives 2. A missing matrix or one shorter
            // than 12 reads as 1.
            return c.FormatLength(m != null && m.Length >= 12
                ? Math.Sqrt(m[index] * m[index] + m[index + 4] * m[index + 4] + m[index + 8] * m[index + 8])
                : 1);
        }
    }

    private sealed class PointValueReader
    {
        public Func<CadPoint, double> get;

        /// <summary>
        /// get picks one component of the bounds origin, which is Item1 of the tuple.
        /// </summary>
        internal string ReadSelected(Ctx c, CadEntity e) => c.FormatLength(get(GetBoundsOriginAndSize(e).Item1));
    }

    private sealed class IntegerEditor
    {
        public Func<CadEntity, int> get;
        public int min;
        public int max;
        public Action<CadEntity, int?> set;

        internal string ReadText(Ctx c, CadEntity e) => get(e).ToString(CultureInfo.InvariantCulture);

        internal string ParseInput(Ctx c, ref CadEntity e, string value)
        {
            // The range is inclusive, and int.TryParse here uses the current culture. For example,
            // with min 1 and max 10, "0" is rejected and "10" is accepted.
            if (!int.TryParse(value, out var n) || n < min || n > max) return $"Requires a value {min}-{max}.";
            set(e, n);
            return null;
        }
    }

    private sealed class DefinitionFactory
    {
        public Func<CadEntity, bool> Enabled;
        public string[] displays;

        /// <summary>
        /// Each definition gets a new editor of its own, and all of them share the factory's
        /// Enabled predicate.
        /// </summary>
        internal PropertyDefinition DistanceDef(string category, string name, string variable, bool positive = false, bool length = true)
        {
            var editor = new DimensionNumberEditor { length = length, variable = variable, positive = positive };
            // positive and its negation are passed together to Number through the editor.
            return new PropertyDefinition(category, name, Enabled, editor.ReadNumber, editor.WriteNumber, CadPropertyEditor.Number, null, null, null);
        }

        internal PropertyDefinition ChoiceDef(string category, string name, string variable, string[] names, int first = 0)
        {
            var editor = new DimensionChoiceEditor { variable = variable, first = first, names = names };
            return new PropertyDefinition(category, name, Enabled, editor.ReadChoice, editor.WriteChoice, CadPropertyEditor.Choice, editor.GetChoices, null, null);
        }

        internal PropertyDefinition FlagDef(string category, string name, string variable, bool inverted)
        {
            var editor = new FlagEditor { variable = variable, inverted = inverted };
            return new PropertyDefinition(category, name, Enabled, editor.ReadOnOff, editor.WriteOnOff, CadPropertyEditor.Choice,
                _ => ["On", "Off"], null, null);
        }

        internal PropertyDefinition ColorDef(string category, string name, string variable)
        {
            var editor = new ColorEditor { variable = variable };
            return new PropertyDefinition(category, name, Enabled, editor.ReadColor, editor.WriteColor, CadPropertyEditor.Choice,
                _ => ["ByBlock", "ByLayer", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White"], null, null);
        }

        internal PropertyDefinition LineTypeDef(string category, string name, string variable)
        {
            var editor = new LineTypeEditor { variable = variable };
            // ByBlock and ByLayer come first. Document line types with empty names, or with those
            // two names in any case, are left out so they are not listed twice.
            return new PropertyDefinition(category, name, Enabled, editor.ReadLineTypeName, editor.WriteLineTypeName, CadPropertyEditor.Choice,
                c => ["ByBlock", "ByLayer", .. c.Document.LineTypes.Select(l => l.Name).Where(n => n.Length > 0
                    && !n.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
                    && !n.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))], null, null);
        }

        internal PropertyDefinition LineWeightDef(string category, string name, string variable)
        {
            var editor = new LineweightEditor { variable = variable };
            return new PropertyDefinition(category, name, Enabled, editor.ReadLineweight, editor.WriteLineweight, CadPropertyEditor.Choice,
                _ => ["ByBlock", "ByLayer", "Default", .. Lineweights56.Select(Lineweight56)], null, null);
        }

        internal PropertyDefinition ArrowDef(string name, int end)
        {
            var editor = new ArrowheadEditor { end = end };
            // Every arrowhead row falls under "Lines & Arrows", and the choices are the display
            // names (Item1) from Arrows56.
            return new PropertyDefinition("Lines & Arrows", name, Enabled, editor.ReadArrowhead, editor.WriteArrowhead, CadPropertyEditor.Choice,
                _ => Arrows56.Select(a => a.Item1).ToList(), null, null);
        }

        internal string ApplyToleranceMode(Ctx c, ref CadEntity e, string value)
        {
            // The index into displays decides the flags: 1 and 2 set DIMTOL, 3 sets DIMLIM, and 0
            // clears both.
            var index = Array.FindIndex(displays, n => n.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0) return "Choose None, Symmetrical, Deviation or Limits.";
            SetDimensionOverride(c, e, "DIMTOL", index is 1 or 2 ? "1" : "0");
            SetDimensionOverride(c, e, "DIMLIM", index == 3 ? "1" : "0");
            // For index 1, DIMTM is set to the current DIMTP text, so the lower tolerance equals
            // the upper one.
            if (index == 1)
                SetDimensionOverride(c, e, "DIMTM", ResolveDimensionValues(c, e).Text("DIMTP"));
            return null;
        }

        internal IReadOnlyList<string> ToleranceModes(Ctx c) => displays;
    }

    private sealed class DimensionNumberEditor
    {
        public bool length;
        public string variable;
        public bool positive;

        internal string ReadNumber(Ctx c, CadEntity e)
        {
            // Non-length values are shown with up to four decimals in invariant culture, while
            // lengths go through the context's length format.
            if (!length)
                return ResolveDimensionValues(c, e).Real(variable).ToString("0.####", CultureInfo.InvariantCulture);
            return c.FormatLength(ResolveDimensionValues(c, e).Real(variable));
        }

        internal string WriteNumber(Ctx c, ref CadEntity e, string value)
        {
            var t = e;
            // The local t lets the lambda use the entity. The parsed number is stored as its
            // round-trip text.
            return Number(value, x => SetDimensionOverride(c, t, variable, FormatRoundTrip(x)), positive, !positive);
        }
    }

    private sealed class DimensionChoiceEditor
    {
        public string variable;
        public int first;
        public string[] names;

        internal string ReadChoice(Ctx c, CadEntity e)
        {
            // The stored integer minus first gives the list index. For example, with first 1, a
            // stored 3 shows names[2].
            var index = ResolveDimensionValues(c, e).Int(variable) - first;
            // Values outside the list are shown as their raw text instead of failing.
            if (index < 0 || index >= names.Length) return ResolveDimensionValues(c, e).Text(variable);
            return names[index];
        }

        internal string WriteChoice(Ctx c, ref CadEntity e, string value)
        {
            var index = Array.FindIndex(names, n => n.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0) return "Choose one of: " + string.Join(", ", names) + ".";
            // Adds first back, so the stored value matches the read side.
            SetDimensionOverride(c, e, variable, (index + first).ToString(CultureInfo.InvariantCulture));
            return null;
        }

        internal IReadOnlyList<string> GetChoices(Ctx c) => names;
    }

    private sealed class FlagEditor
    {
        public string variable;
        public bool inverted;

        /// <summary>
        /// inverted flips the shown state. For example, with inverted true, a stored flag that is
        /// set shows "Off".
        /// </summary>
        internal string ReadOnOff(Ctx c, CadEntity e) => ResolveDimensionValues(c, e).Flag(variable) ^ inverted ? "On" : "Off";

        internal string WriteOnOff(Ctx c, ref CadEntity e, string value)
        {
            // Only "On" or "Yes" count as on. Any other text turns the flag off, and this write
            // never returns an error.
            var on = value.Trim().Equals("On", StringComparison.OrdinalIgnoreCase)
                || value.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase);
            SetDimensionOverride(c, e, variable, on ^ inverted ? "1" : "0");
            return null;
        }
    }

    private sealed class ColorEditor
    {
        public string variable;

        internal string ReadColor(Ctx c, CadEntity e) => AciText56(ResolveDimensionValues(c, e).Int(variable));

        internal string WriteColor(Ctx c, ref CadEntity e, string value)
        {
            // AciValue56 gives no int for input it cannot read, and that becomes the error
            // message.
            if (AciValue56(value) is not int aci) return "Enter ByBlock, ByLayer, a color name or 1–255.";
            SetDimensionOverride(c, e, variable, aci.ToString(CultureInfo.InvariantCulture));
            return null;
        }
    }

    private sealed class LineTypeEditor
    {
        public string variable;

        internal string ReadLineTypeName(Ctx c, CadEntity e)
        {
            var name = ResolveDimensionValues(c, e).Text(variable);
            // An empty stored name is shown as ByBlock, and writing ByBlock stores an empty
            // string, so the pair round-trips.
            return string.IsNullOrEmpty(name) ? "ByBlock" : name;
        }

        internal string WriteLineTypeName(Ctx c, ref CadEntity e, string value)
        {
            // Any other text is stored trimmed, without checking it against the document's line
            // types.
            SetDimensionOverride(c, e, variable, value.Trim().Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ? "" : value.Trim());
            return null;
        }
    }

    private sealed class LineweightEditor
    {
        public string variable;

        internal string ReadLineweight(Ctx c, CadEntity e) => Lineweight56(ResolveDimensionValues(c, e).Int(variable));

        internal string WriteLineweight(Ctx c, ref CadEntity e, string value)
        {
            var text = value.Trim();
            // ByBlock, ByLayer and Default map to -2, -1 and -3. A number from 0 to 2.11, with an
            // optional "mm", is stored in hundredths, so "0.35mm" becomes 35.
            int? weight = text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ? -2
                : text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ? -1
                : text.Equals("Default", StringComparison.OrdinalIgnoreCase) ? -3
                : double.TryParse(text.Replace("mm", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm) && mm >= 0 && mm <= 2.11
                    ? (int)Math.Round(mm * 100)
                    : (int?)null;
            if (weight == null) return "Enter ByBlock, ByLayer, Default or a lineweight in mm.";
            SetDimensionOverride(c, e, variable, weight.Value.ToString(CultureInfo.InvariantCulture));
            return null;
        }
    }

    private sealed class ArrowheadEditor
    {
        public int end;

        internal string ReadArrowhead(Ctx c, CadEntity e)
        {
            var values = ResolveDimensionValues(c, e);
            // When DIMSAH is set, each end has its own block, and end 1 uses DIMBLK1. Otherwise
            // both ends share DIMBLK.
            var block = values.Flag("DIMSAH") ? values.Text(end == 1 ? "DIMBLK1" : "DIMBLK2") : values.Text("DIMBLK");
            // The block name is mapped to its display name, and an unknown block is shown as is.
            return Arrows56.FirstOrDefault(a => a.Item2.Equals(block.Trim(), StringComparison.OrdinalIgnoreCase)).Item1 ?? block;
        }

        internal string WriteArrowhead(Ctx c, ref CadEntity e, string value)
        {
            var arrow = Arrows56.FirstOrDefault(a => a.Item1.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (arrow.Item1 == null) return "Choose an arrowhead from the list.";
            var values = ResolveDimensionValues(c, e);
            // Before the ends are split, the shared block is copied to both ends and DIMSAH is
            // turned on, so the end not being edited keeps its arrow.
            if (!values.Flag("DIMSAH"))
            {
                var block = values.Text("DIMBLK");
                SetDimensionOverride(c, e, "DIMBLK1", block);
                SetDimensionOverride(c, e, "DIMBLK2", block);
                SetDimensionOverride(c, e, "DIMSAH", "1");
            }
            // end 1 writes DIMBLK1, and any other value writes DIMBLK2.
            SetDimensionOverride(c, e, end == 1 ? "DIMBLK1" : "DIMBLK2", arrow.Item2);
            return null;
        }
    }

    private sealed class AxisProperty
    {
        public int axis;

        internal string ReadVertexAxis(Ctx c, CadEntity e)
        {
            // The selected vertex in c.State is clamped into the valid index range, so a stale
            // selection reads the nearest end point.
            var p = P(e, Math.Clamp(c.State.Vertex, 0, e.Points.Count - 1));
            return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z);
        }

        internal string WriteVertexAxis(Ctx c, ref CadEntity e, string value)
        {
            if (!Num(value, out var n)) return "Requires a number.";
            var index = Math.Clamp(c.State.Vertex, 0, e.Points.Count - 1);
            var p = P(e, index);
            // Only the chosen component of that vertex changes, and the other vertices are left
            // alone.
            SetP(e, index, axis == 0 ? p with { X = n } : axis == 1 ? p with { Y = n } : p with { Z = n });
            return null;
        }
    }
}
