/*
 * Get and set accessors that turn CAD entity and array properties into text for a property grid,
 * and parse edited text back into them. All of them are reached through one shared SetterCache
 * instance. Getters read an entity, or a CadArray handed in with a scale factor, and format the
 * value through the Ctx length and angle formatters. Setters parse input with shared helpers such
 * as Number, Degrees, Whole98 and YesNo, write the value back, and return null on success or a
 * message string on failure. Vertex accessors share a current index in c.State.Vertex, which
 * SetVertexNumber changes and the vertex X and Y members read.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadPropertyGrid
{
    private sealed partial class SetterCache
    {
        /// <summary>
        /// Single shared instance through which these accessors are reached.
        /// </summary>
        public static readonly SetterCache Instance = new SetterCache();

        /// <summary>
        /// Distance from the array's center to its base point, multiplied by ArrayScale98 and then
        /// formatted. Native is dereferenced without a null check.
        /// </summary>
        internal string GetArrayBaseOffset(Ctx c, CadEntity e)
        {
            return c.FormatLength((e.Native!.Array.BasePoint - e.Native.Array.Center).Length * ArrayScale98(e));
        }

        /// <summary>
        /// Path length from CadArrays.PathLength, scaled by ArrayScale98 in the same way as the
        /// base offset.
        /// </summary>
        internal string GetArrayPathLength(Ctx c, CadEntity e)
        {
            return c.FormatLength(CadArrays.PathLength(e.Native!.Array) * ArrayScale98(e));
        }

        internal string? GetColumnCount(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return Count98(a.Columns);
        }

        internal string? SetColumnCount(CadArray a, string v, double scale)
        {
            return Whole98(v, n => a.Columns = n);
        }

        internal string GetColumnSpacing(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return c.FormatLength(a.ColumnSpacing * scale);
        }

        /// <summary>
        /// Divides by scale so the stored spacing stays unscaled. With scale 2, typing 10 stores 5,
        /// and GetColumnSpacing multiplies it back and shows 10. The row, elevation and level
        /// setters below follow the same rule.
        /// </summary>
        internal string? SetColumnSpacing(CadArray a, string v, double scale)
        {
            return Number(v, x => a.ColumnSpacing = x / scale, false, true);
        }

        /// <summary>
        /// Direction is carried only by the sign of FillAngle: negative reads as clockwise, and
        /// zero or positive reads as counter-clockwise.
        /// </summary>
        internal string GetFillDirection(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return a.FillAngle < 0 ? "Clockwise" : "Counter-clockwise";
        }

        internal string? SetFillDirection(CadArray a, string v, double scale)
        {
            // Keeps the magnitude and changes only the sign. Any text starting with "Clock", in
            // any case, makes it negative; "Counter-clockwise" starts with "Coun", so it makes it
            // positive. A zero FillAngle stays zero either way. Example: FillAngle 3.14 with input
            // "clockwise" becomes -3.14. Always returns null, so no input is rejected.
            a.FillAngle = Math.Abs(a.FillAngle) * (v.StartsWith("Clock", StringComparison.OrdinalIgnoreCase) ? -1 : 1);
            return null;
        }

        internal string? GetItemTotal(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return Count98(a.Items);
        }

        internal string? SetItemTotal(CadArray a, string v, double scale)
        {
            return Whole98(v, n => a.Items = n);
        }

        /// <summary>
        /// Uses the absolute value, so a clockwise (negative) fill still shows a positive angle
        /// between items.
        /// </summary>
        internal string GetAngleBetweenItems(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return c.FormatAngle(Math.Abs(CadArrays.AngleBetween(a)));
        }

        internal string? SetTotalFillAngle(CadArray a, string v, double scale)
        {
            // The entered angle is multiplied by a gap count. That count is Items when the current
            // fill is a full turn (within 1e-9 of 2π), otherwise Items - 1 with a floor of 1. The
            // current sign is kept, with zero treated as positive. Example: 6 items on a 150°
            // fill, entering 30° gives 5 × 30° = 150°. With 4 items on a full 360° fill, entering
            // 90° gives 4 × 90° = 360°.
            return Degrees(v, x => a.FillAngle = Math.Sign(a.FillAngle == 0 ? 1 : a.FillAngle) * Math.Abs(x) * (Math.Abs(Math.Abs(a.FillAngle) - Math.PI * 2) < 1e-9 ? a.Items : Math.Max(1, a.Items - 1)));
        }

        internal string GetFillAngle(Ctx c, CadEntity e, CadArray a, double scale)
        {
            // Any magnitude at or above a full turn, less a 1e-9 tolerance, is shown as exactly
            // 2π. Rounding noise and overshoot therefore both read as a full turn.
            return c.FormatAngle(Math.Abs(a.FillAngle) >= Math.PI * 2 - 1e-9 ? Math.PI * 2 : Math.Abs(a.FillAngle));
        }

        internal string? SetFillAngle(CadArray a, string v, double scale)
        {
            // Takes the magnitude from the input and keeps the current direction sign. A zero
            // FillAngle counts as positive, so the new value is positive.
            return Degrees(v, x => a.FillAngle = Math.Sign(a.FillAngle == 0 ? 1 : a.FillAngle) * Math.Abs(x));
        }

        internal string GetDivisionMode(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return a.Measure ? "Measure" : "Divide";
        }

        internal string? SetDivisionMode(CadArray a, string v, double scale)
        {
            // Only text starting with "Div" selects divide; every other input, including empty
            // text, selects measure.
            bool measure = !v.StartsWith("Div", StringComparison.OrdinalIgnoreCase);
            // When switching from divide to measure, ItemSpacing is seeded from
            // CadArrays.PathSpacing before the flag changes. Measure mode then starts from the
            // spacing reported for the current layout. A measure-to-measure call leaves
            // ItemSpacing untouched.
            if(measure && !a.Measure)
                a.ItemSpacing = CadArrays.PathSpacing(a);
            a.Measure = measure;
            return null;
        }

        /// <summary>
        /// Reads the array through Native directly, unlike the accessors that are handed a
        /// CadArray. Native is dereferenced without a null check.
        /// </summary>
        internal string GetIsDivided(Ctx c, CadEntity e)
        {
            return YN(!e.Native!.Array.Measure);
        }

        /// <summary>
        /// Uses the same backing value, Items, as GetItemTotal and SetItemTotal, so both pairs read
        /// and write one count.
        /// </summary>
        internal string? GetItemCountDisplay(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return Count98(a.Items);
        }

        internal string? SetItemCountDisplay(CadArray a, string v, double scale)
        {
            return Whole98(v, n => a.Items = n);
        }

        internal string GetPathItemSpacing(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return c.FormatLength(CadArrays.PathSpacing(a) * scale);
        }

        /// <summary>
        /// Writing a spacing also switches the array into measure mode, because both assignments
        /// happen in the same callback.
        /// </summary>
        internal string? SetMeasureItemSpacing(CadArray a, string v, double scale)
        {
            return Number(v, x => { a.Measure = true; a.ItemSpacing = x / scale; }, true, false);
        }

        /// <summary>
        /// Constant zero, formatted as a length in the context's units.
        /// </summary>
        internal string GetZeroValue(Ctx c, CadEntity e)
        {
            return c.FormatLength(0);
        }

        internal string? GetRowCount(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return Count98(a.Rows);
        }

        internal string? SetRowCount(CadArray a, string v, double scale)
        {
            return Whole98(v, n => a.Rows = n);
        }

        internal string GetRowSpacing(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return c.FormatLength(a.RowSpacing * scale);
        }

        internal string? SetRowSpacing(CadArray a, string v, double scale)
        {
            return Number(v, x => a.RowSpacing = x / scale, false, true);
        }

        internal string GetRowElevation(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return c.FormatLength(a.RowElevation * scale);
        }

        internal string? SetRowElevation(CadArray a, string v, double scale)
        {
            return Number(v, x => a.RowElevation = x / scale, false, true);
        }

        internal string? GetLevelCount(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return Count98(a.Levels);
        }

        internal string? SetLevelCount(CadArray a, string v, double scale)
        {
            return Whole98(v, n => a.Levels = n);
        }

        internal string GetLevelSpacing(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return c.FormatLength(a.LevelSpacing * scale);
        }

        internal string? SetLevelSpacing(CadArray a, string v, double scale)
        {
            return Number(v, x => a.LevelSpacing = x / scale, false, true);
        }

        /// <summary>
        /// Constant 90° (π/2 radians), formatted as an angle.
        /// </summary>
        internal string GetRightAngle(Ctx c, CadEntity e)
        {
            return c.FormatAngle(Math.PI / 2);
        }

        internal string GetRotateItems(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return YN(a.RotateItems);
        }

        internal string? SetRotateItems(CadArray a, string v, double scale)
        {
            return YesNo(v, x => a.RotateItems = x);
        }

        internal string GetAlignItems(Ctx c, CadEntity e, CadArray a, double scale)
        {
            return YN(a.AlignItems);
        }

        internal string? SetAlignItems(CadArray a, string v, double scale)
        {
            return YesNo(v, x => a.AlignItems = x);
        }

        /// <summary>
        /// A null Native makes the comparison false rather than throwing. The type string must
        /// match exactly, including case.
        /// </summary>
        internal bool IsInsertBlock(CadEntity e)
        {
            return e.Native?.Type == "INSERT";
        }

        internal List<string> GetAttributeTags(CadEntity e)
        {
            // Attached items without a tag are skipped; the remaining tags keep their order.
            return e.Native!.Attached.Where(a => a.AttributeTag != null).Select(a => a.AttributeTag!).ToList();
        }

        internal bool IsAlwaysEnabled(CadEntity e)
        {
            return true;
        }

        internal string GetColorName(Ctx c, CadEntity e)
        {
            return CadColors.DisplayName(e.Color);
        }

        internal string? SetColor2(Ctx c, ref CadEntity e, string v)
        {
            // Lambdas cannot capture a ref parameter, so the entity is copied to a local that the
            // callback captures. The other ref setters below that pass a callback use the same
            // pattern.
            CadEntity target = e;
            return SetColor(v, x => target.Color = x);
        }

        internal IReadOnlyList<string> GetColorChoices(Ctx c)
        {
            return ColorChoices;
        }

        internal string GetLayerName(Ctx c, CadEntity e)
        {
            return e.Layer;
        }

        internal string? SetLayer(Ctx c, ref CadEntity e, string v)
        {
            // On success the stored name is the found layer's Name, not the text as typed.
            CadLayer? layer = CadLayers.Find(c.Document, v);
            if(layer == null)
                return "Layer " + v + " not found.";
            e.Layer = layer.Name;
            return null;
        }

        internal string GetLineTypeName(Ctx c, CadEntity e)
        {
            // Null is shown as ByLayer, and "BYBLOCK" in any case is shown as "ByBlock". Any other
            // name is shown unchanged.
            return e.LineType == null ? "ByLayer" : e.LineType.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase) ? "ByBlock" : e.LineType;
        }

        internal string? SetLineType2(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return SetLineType(c, v, x => target.LineType = x);
        }

        internal string GetLineTypeScale(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.LineTypeScale);
        }

        internal string? SetLineTypeScale(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.LineTypeScale = x, true, false);
        }

        internal string GetDefaultLineWeightLabel(Ctx c, CadEntity e)
        {
            return "ByColor";
        }

        internal string GetLineWeight(Ctx c, CadEntity e)
        {
            return LineWeight(e.LineWeight);
        }

        internal string? SetLineWeight2(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return SetLineWeight(v, x => target.LineWeight = x);
        }

        internal string GetTransparency(Ctx c, CadEntity e)
        {
            return Transparency(e.Transparency);
        }

        internal string? SetTransparency2(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return SetTransparency(v, x => target.Transparency = x);
        }

        internal IReadOnlyList<string> GetLineWeightChoices(Ctx c)
        {
            // Builds a new list on each call. The entries after the two By choices are plain
            // numeric strings.
            return ["ByLayer", "ByBlock", "0", "10", "20", "30", "40", "50", "60", "70", "80", "90"];
        }

        internal string GetHyperlink(Ctx c, CadEntity e)
        {
            return e.Hyperlink ?? "";
        }

        internal string? SetHyperlink(Ctx c, ref CadEntity e, string v)
        {
            // Empty input clears the link to null. GetHyperlink maps null back to empty text, so
            // the two round-trip.
            e.Hyperlink = v.Length == 0 ? null : v;
            return null;
        }

        internal string GetThickness(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Thickness);
        }

        internal string? SetThickness(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.Thickness = x, false, true);
        }

        internal string GetMaterial(Ctx c, CadEntity e)
        {
            // Materials are kept in the document's Variables, not on the entity. The key is "MAT:"
            // plus the entity Id in "N" format, and an absent key reads as ByLayer.
            return c.Document.Variables.TryGetValue("MAT:" + e.Id.ToString("N"), out string? material) ? material : "ByLayer";
        }

        internal string? SetMaterial(Ctx c, ref CadEntity e, string v)
        {
            // Matches the input against MaterialChoices ignoring case, and keeps the spelling of
            // the list entry rather than the input.
            string? name = MaterialChoices(c).FirstOrDefault(n => n.Equals(v, StringComparison.OrdinalIgnoreCase));
            if(name == null) return "Material " + v + " is not defined in the drawing.";
            string key = "MAT:" + e.Id.ToString("N");
            // Choosing ByLayer removes the variable instead of storing it, which restores the
            // absent-key default. Any other choice overwrites the entry.
            if(name == "ByLayer") c.Document.Variables.Remove(key); else c.Document.Variables[key] = name;
            return null;
        }

        internal CadPoint GetStartPoint(CadEntity e)
        {
            return P(e, 0);
        }

        internal void SetStartPoint(CadEntity e, CadPoint p)
        {
            SetP(e, 0, p);
        }

        internal CadPoint GetEndPoint(CadEntity e)
        {
            return P(e, 1);
        }

        internal void SetEndPoint(CadEntity e, CadPoint p)
        {
            SetP(e, 1, p);
        }

        /// <summary>
        /// Signed difference of the X values P returns for indices 1 and 0. The Y and Z versions
        /// below subtract in the same order.
        /// </summary>
        internal string GetDeltaX(Ctx c, CadEntity e)
        {
            return c.FormatLength(P(e, 1).X - P(e, 0).X);
        }

        internal string GetDeltaY(Ctx c, CadEntity e)
        {
            return c.FormatLength(P(e, 1).Y - P(e, 0).Y);
        }

        internal string GetDeltaZ(Ctx c, CadEntity e)
        {
            return c.FormatLength(P(e, 1).Z - P(e, 0).Z);
        }

        internal bool IsLinearEntity(CadEntity e)
        {
            return e.Kind is EntityKind.Line or EntityKind.XLine or EntityKind.Spline;
        }

        /// <summary>
        /// Lines use the 3D distance between P(e, 1) and P(e, 0), so a sloped line includes its Z
        /// rise. Every other kind goes through Length(e).
        /// </summary>
        internal string GetLength(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Kind == EntityKind.Line ? (P(e, 1) - P(e, 0)).Length3D : Length(e));
        }

        internal string GetAngle(Ctx c, CadEntity e)
        {
            // Atan2 yields a value in -π..π, which is passed through CadCurves.Normalize before
            // formatting.
            return c.FormatAngle(CadCurves.Normalize(Math.Atan2(P(e, 1).Y - P(e, 0).Y, P(e, 1).X - P(e, 0).X)));
        }

        internal CadPoint GetCenter(CadEntity e)
        {
            return e.Center;
        }

        internal void SetCenter(CadEntity e, CadPoint p)
        {
            // Moves the whole entity by the offset from the old center to the new one. All of its
            // geometry shifts, not only the stored center.
            CadPoint offset = p - e.Center;
            Geometry.Translate(e, offset);
        }

        internal string GetRadius(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Radius);
        }

        internal string? SetRadius(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.Radius = x, true, false);
        }

        internal string GetDiameter(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Radius * 2);
        }

        internal string? SetDiameter(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // Diameter input is halved into Radius, so entering 20 stores 10.
            return Number(v, x => target.Radius = x / 2, true, false);
        }

        internal string GetCircumference(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Radius * 2 * Math.PI);
        }

        internal string? SetCircumference(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // A circumference C gives radius C / 2π, so entering 62.83 stores about 10.
            return Number(v, x => target.Radius = x / (Math.PI * 2), true, false);
        }

        internal string GetArea(Ctx c, CadEntity e)
        {
            // The area value goes through FormatLength, the same formatter used for lengths.
            return c.FormatLength(Area(e));
        }

        internal string? SetArea(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // Radius from an area A is √(A / π), so entering 314.16 stores about 10.
            return Number(v, x => target.Radius = Math.Sqrt(x / Math.PI), true, false);
        }

        internal bool HasRadiusKind(CadEntity e)
        {
            return e.Kind is EntityKind.Arc or EntityKind.Ellipse;
        }

        internal string GetStartAngle(Ctx c, CadEntity e)
        {
            return c.FormatAngle(e.StartAngle);
        }

        internal string? SetStartAngle(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Degrees(v, x => target.StartAngle = x);
        }

        internal bool HasAngleRange(CadEntity e)
        {
            return e.Kind is EntityKind.Arc or EntityKind.Ellipse;
        }

        internal string GetEndAngle(Ctx c, CadEntity e)
        {
            return c.FormatAngle(e.EndAngle);
        }

        internal string? SetEndAngle(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Degrees(v, x => target.EndAngle = x);
        }

        internal string GetSweepAngle(Ctx c, CadEntity e)
        {
            // Equal start and end angles give a zero sweep, which is shown as a full turn rather
            // than as zero.
            double swept = CadCurves.Normalize(e.EndAngle - e.StartAngle);
            return c.FormatAngle(swept == 0 ? Math.PI * 2 : swept);
        }

        internal string GetArcLength(Ctx c, CadEntity e)
        {
            double radius = e.Radius;
            double swept = CadCurves.Normalize(e.EndAngle - e.StartAngle);
            // Arc length is radius times the sweep in radians, with the same zero-as-full-turn
            // rule. Radius 2 and a sweep of π/2 give π, about 3.14.
            return c.FormatLength(radius * (swept == 0 ? Math.PI * 2 : swept));
        }

        internal bool IsBoundaryEntity(CadEntity e)
        {
            // Arcs, ellipses and polylines qualify whatever their flags; hatches qualify only when
            // TextMask is false.
            return e.Kind is EntityKind.Arc or EntityKind.Ellipse || (e.Kind == EntityKind.Hatch && !e.TextMask) || e.Kind == EntityKind.Polyline;
        }

        internal string GetAreaDisplay(Ctx c, CadEntity e)
        {
            return c.FormatLength(Area(e));
        }

        internal string GetRadiusDisplay(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Radius);
        }

        internal string? SetMajorRadius(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // A major radius below the current minor radius is rejected by throwing
            // ArgumentException inside the callback. Equal values are accepted.
            return Number(v, x => { if(x < target.RadiusY) throw new ArgumentException("The major radius cannot be smaller than the minor radius."); target.Radius = x; }, true, false);
        }

        internal string GetMinorRadius(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.RadiusY);
        }

        internal string? SetMinorRadius(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // Mirror of the major-radius check: a minor radius above the current major radius
            // throws, and equal values are accepted.
            return Number(v, x => { if(x > target.Radius) throw new ArgumentException("The minor radius cannot exceed the major radius."); target.RadiusY = x; }, true, false);
        }

        internal string GetRadiusRatio(Ctx c, CadEntity e)
        {
            // Minor radius divided by major radius. A zero major radius shows 0 instead of
            // dividing by zero.
            return c.FormatLength(e.Radius == 0 ? 0 : e.RadiusY / e.Radius);
        }

        internal string GetVertexNumber(Ctx c, CadEntity e)
        {
            // The stored index is zero-based and is shown one-based, so Vertex 0 reads as "1".
            return (c.State.Vertex + 1).ToString(CultureInfo.InvariantCulture);
        }

        internal string? SetVertexNumber(Ctx c, ref CadEntity e, string v)
        {
            // Input must be an integer in 1..Points.Count. With no points every value fails, and
            // the message reads "1-0".
            if(!int.TryParse(v, out int n) || n < 1 || n > e.Points.Count) return $"Requires a vertex 1-{e.Points.Count}.";
            c.State.Vertex = n - 1;
            // Success returns an empty string rather than the null returned by the other setters;
            // the two are distinct values.
            return "";
        }

        internal IReadOnlyList<string> GetVertexChoices(Ctx c)
        {
            // At least one choice, "1", is offered even when VertexCount is zero or negative.
            return Enumerable.Range(1, Math.Max(1, c.State.VertexCount)).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
        }

        internal CadPoint GetFirstPoint(CadEntity e)
        {
            return P(e, 0);
        }

        internal void SetFirstPoint(CadEntity e, CadPoint p)
        {
        }

        internal string GetVertexX(Ctx c, CadEntity e)
        {
            return c.FormatLength(P(e, c.State.Vertex).X);
        }

        internal string? SetVertexX(Ctx c, ref CadEntity e, string v)
        {
            // A setter object holds the entity and the vertex index read at this moment, in place
            // of a lambda over the ref parameter. Its SetX method serves as the parse callback.
            PointXSetter setter = new PointXSetter();
            setter.Entity = e;
            setter.Index = c.State.Vertex;
            return Number(v, setter.SetX, false, true);
        }

        internal CadPoint GetBasePoint(CadEntity e)
        {
            return P(e, 0);
        }

        internal void SetBasePoint(CadEntity e, CadPoint p)
        {
        }

        internal string GetVertexY(Ctx c, CadEntity e)
        {
            return c.FormatLength(P(e, c.State.Vertex).Y);
        }

        internal string? SetVertexY(Ctx c, ref CadEntity e, string v)
        {
            // Same arrangement as SetVertexX, using the current vertex index and the SetY
            // callback.
            PointYSetter setter = new PointYSetter();
            setter.Entity = e;
            setter.Index = c.State.Vertex;
            return Number(v, setter.SetY, false, true);
        }

        internal string GetWidth(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Width);
        }

        internal string? SetWidth(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // Setting one width also clears StartWidths and EndWidths, so the single Width takes
            // the place of any per-segment values.
            return Number(v, x => { target.Width = x; target.StartWidths = target.EndWidths = null; }, true, true);
        }

        internal string GetElevation(Ctx c, CadEntity e)
        {
            // Shows only the Z of P(e, 0).
            return c.FormatLength(P(e, 0).Z);
        }

        internal string? SetElevation(Ctx c, ref CadEntity e, string v)
        {
            // Hands the parsed value to SetAllZ on a setter object bound to this entity, instead
            // of capturing the ref parameter.
            ElevationSetter setter = new ElevationSetter();
            setter.Entity = e;
            return Number(v, setter.SetAllZ, false, true);
        }

        internal string GetClosed(Ctx c, CadEntity e)
        {
            return YN(e.Closed);
        }

        internal string? SetClosed(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return YesNo(v, x => target.Closed = x);
        }

        internal IReadOnlyList<string> GetYesNoChoices(Ctx c)
        {
            return Yes;
        }

        internal string GetDisabledLabel(Ctx c, CadEntity e)
        {
            return "Disabled";
        }

        internal bool HasTextContent(CadEntity e)
        {
            // && binds tighter than ||. Text entities always qualify; leaders qualify only with
            // non-empty text or when IsMLeader104 holds.
            return IsText(e) || e.Kind == EntityKind.Leader && (e.Text.Length > 0 || IsMLeader104(e));
        }

        internal string GetText(Ctx c, CadEntity e)
        {
            // CRLF is replaced before a bare LF, so a Windows line break becomes one \P instead of
            // leaving a stray CR. U+2028 is shown as the two characters \n. Example: "a\r\nb"
            // reads as "a\Pb".
            return e.Text.Replace("\r\n", "\\P").Replace("\n", "\\P").Replace('\u2028'.ToString(), "\\n");
        }

        internal string? SetText(Ctx c, ref CadEntity e, string v)
        {
            // Empty text is rejected with a message and the entity is left unchanged.
            if(v.Length == 0) return "Text cannot be empty.";
            // For MText and leaders, a typed \n becomes U+2028 again. Any other text, and any \P
            // sequence, is stored as typed.
            e.Text = (e.IsMText || e.Kind == EntityKind.Leader) ? v.Replace("\\n", '\u2028'.ToString()) : v;
            return null;
        }

        internal string GetTextStyle(Ctx c, CadEntity e)
        {
            // A null style is shown as Standard.
            return e.TextStyle ?? "Standard";
        }

        internal string? SetTextStyle(Ctx c, ref CadEntity e, string v)
        {
            string? style = TextStyleNames(c).FirstOrDefault(s => s.Equals(v, StringComparison.OrdinalIgnoreCase));
            if(style == null) return "Text style " + v + " not found.";
            // Picking Standard while the style is null keeps it null, so the implicit default
            // stays implicit. Picking Standard when another style is set stores "Standard"
            // explicitly. Either way, the list's spelling is stored, not the input's.
            e.TextStyle = style.Equals("Standard", StringComparison.OrdinalIgnoreCase) && e.TextStyle == null ? null : style;
            return null;
        }

        internal bool SupportsTextStyle(CadEntity e)
        {
            // Text and dimensions qualify; hatches qualify only when TextMask is false.
            return IsText(e) || e.Kind == EntityKind.Dimension || e.Kind == EntityKind.Hatch && !e.TextMask;
        }

        internal string GetAnnotationScaleEnabled(Ctx c, CadEntity e)
        {
            // Null or empty AnnotationScales reads as no.
            return YN(e.AnnotationScales is { Count: > 0 });
        }

        internal string GetJustify(Ctx c, CadEntity e)
        {
            return Justify(e);
        }

        internal string? SetJustify2(Ctx c, ref CadEntity e, string v)
        {
            return SetJustify(ref e, v);
        }

        internal IReadOnlyList<string> GetJustifyChoices(Ctx c)
        {
            // The choices are the first item of each TextJustify tuple, in list order.
            return TextJustify.Select(j => j.Item1).ToList();
        }

        internal string GetByStyleLabel(Ctx c, CadEntity e)
        {
            return "By style";
        }

        internal string GetCharHeight(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Height);
        }

        internal string? SetCharHeight(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.Height = x, true, false);
        }

        internal bool IsMultilineText(CadEntity e)
        {
            // MText qualifies; leaders qualify only with non-empty text and when IsMLeader104 does
            // not hold.
            return IsMText(e) || e.Kind == EntityKind.Leader && e.Text.Length > 0 && !IsMLeader104(e);
        }

        internal string GetTextHeight(Ctx c, CadEntity e)
        {
            return c.FormatLength(e.Height);
        }

        internal string? SetTextHeight(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.Height = x, true, false);
        }

        internal string GetRotation(Ctx c, CadEntity e)
        {
            return c.FormatAngle(e.Rotation);
        }

        internal string? SetRotation(Ctx c, ref CadEntity e, string v)
        {
            // Trailing d, D or ° marks are trimmed before parsing, so "45", "45d" and "45°" all
            // parse as 45 degrees.
            if(!Num(v.TrimEnd('d', 'D', '°'), out double d)) return "Requires an angle in degrees.";
            // Rotates about Position(e) by the difference between the new and the current
            // rotation. It then replaces e with the returned entity, which is why e is passed by
            // ref. Example: at a current π/2, input 45 turns by π/4 - π/2 = -π/4.
            e = Geometry.Rotate(e, Position(e), d * Math.PI / 180 - e.Rotation);
            return null;
        }

        internal string GetWidthFactor(Ctx c, CadEntity e)
        {
            // A stored factor of 0 is shown as 1.
            return c.FormatLength(e.TextWidthFactor == 0 ? 1 : e.TextWidthFactor);
        }

        internal string? SetWidthFactor(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.TextWidthFactor = x, true, false);
        }

        internal string GetObliqueAngle(Ctx c, CadEntity e)
        {
            return c.FormatAngle(e.TextOblique);
        }

        internal string? SetObliqueAngle(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // x is in radians here. The limit 85·π/180 keeps the angle within ±85°, with the ends
            // included.
            return Degrees(v, x => { if(Math.Abs(x) > 85 * Math.PI / 180) throw new ArgumentException("The obliquing angle must be between -85 and 85."); target.TextOblique = x; });
        }

        internal string GetLineSpacingFactor(Ctx c, CadEntity e)
        {
            // A stored factor of 0 is shown as 1, as with the width factor.
            return c.FormatLength(e.LineSpacing == 0 ? 1 : e.LineSpacing);
        }

        internal string? SetLineSpacingFactor(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            // Factors outside 0.25..4 are rejected by throwing inside the callback; both ends are
            // accepted.
            return Number(v, x => { if(x < 0.25 || x > 4) throw new ArgumentException("The line space factor must be between 0.25 and 4."); target.LineSpacing = x; }, false, true);
        }

        internal string GetLineSpacingDistance(Ctx c, CadEntity e)
        {
            // Distance is factor × height × 5/3, with a stored factor of 0 counted as 1. A height
            // of 2.5 at factor 1 gives about 4.1667.
            return c.FormatLength((e.LineSpacing == 0 ? 1 : e.LineSpacing) * e.Height * 5D / 3D);
        }

        internal string GetAtLeastLabel(Ctx c, CadEntity e)
        {
            return "At least";
        }

        internal string GetTextMask(Ctx c, CadEntity e)
        {
            return YN(e.TextMask);
        }

        internal string? SetTextMask(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return YesNo(v, x => target.TextMask = x);
        }

        internal IReadOnlyList<string> GetTextMaskChoices(Ctx c)
        {
            return Yes;
        }

        internal string GetTextWidth(Ctx c, CadEntity e)
        {
            // A negative stored width is shown as 0.
            return c.FormatLength(Math.Max(0, e.TextWidth));
        }

        internal string? SetTextWidth(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => target.TextWidth = x, true, true);
        }

        internal string GetDefinedTextHeight(Ctx c, CadEntity e)
        {
            // A negative stored height is shown as 0; the setter below rejects negative input.
            return c.FormatLength(Math.Max(0, e.TextDefinedHeight));
        }

        internal string? SetDefinedTextHeight(Ctx c, ref CadEntity e, string v)
        {
            CadEntity target = e;
            return Number(v, x => { if(x < 0) throw new ArgumentException("The defined height cannot be negative."); target.TextDefinedHeight = x; }, false, true);
        }

        internal string GetNoneLabel(Ctx c, CadEntity e)
        {
            return "None";
        }
    }
}
