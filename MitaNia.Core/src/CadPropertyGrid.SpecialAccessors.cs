/*
 * Supplies the property-grid accessors for hatches, dimensions, native blocks, images, tables,
 * multilines, leaders, helices and meshes, each turning an entity field into display text or
 * parsing typed text back into it. Getters format through the Ctx length and angle formatters.
 * Setters take the entity by ref and return an error message; those that finish on their own
 * return null on success. The small helper classes capture an axis, a choice array or a delegate
 * pair, so that their methods can be bound as accessors. The selected vertex lives in
 * c.State.Vertex: the vertex-number setters write it and the coordinate editors read it.
 */
using System.Globalization;

namespace MitaNia.Core;

public static partial class CadPropertyGrid
{
    private sealed partial class SetterCache
    {
        internal string GetTextFrame(Ctx a, CadEntity e) => YN(e.TextFrame);

        internal string SetTextFrame(Ctx a, ref CadEntity e, string v)
        {
            // A ref parameter cannot be captured by a lambda, so the entity is assigned to a local
            // before YesNo receives the callback; the other lambda-based setters do the same.
            var t = e;
            return YesNo(v, x => t.TextFrame = x);
        }

        internal IReadOnlyList<string> TextFrameChoices(Ctx a) => Yes;

        internal IReadOnlyList<string> YesNoChoices(Ctx a) => Yes;

        /// <summary>
        /// A gradient name takes precedence over any pattern. "_USER" or "USER" shows "User
        /// defined", and every other pattern, SOLID included, shows "Predefined".
        /// </summary>
        internal string GetFillKind(Ctx a, CadEntity e)
            => e.GradientName != null ? "Gradient" : (e.HatchPattern is "_USER" or "USER" ? "User defined" : e.HatchPattern == "SOLID" ? "Predefined" : "Predefined");

        /// <summary>
        /// The gradient name wins, then the pattern, and an entity with neither shows "SOLID".
        /// </summary>
        internal string GetFillName(Ctx a, CadEntity e) => e.GradientName ?? e.HatchPattern ?? "SOLID";

        internal string? SetHatchPattern(Ctx a, ref CadEntity e, string v)
        {
            // A gradient fill rejects a pattern change here. An empty name is also refused, and a
            // valid one is stored upper-cased, so "ansi31" becomes "ANSI31".
            if (e.GradientName != null) return "Gradient fills change with HATCHEDIT.";
            if (v.Length == 0) return "Requires a pattern name.";
            e.HatchPattern = v.ToUpperInvariant();
            return null;
        }

        /// <summary>
        /// Shows the gradient angle for gradient fills and the hatch angle otherwise. SetHatchAngle
        /// writes back to the same field by the same test.
        /// </summary>
        internal string GetAngleText(Ctx c, CadEntity e) => c.FormatAngle(e.GradientName != null ? e.GradientAngle : e.HatchAngle);

        internal string SetHatchAngle(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            return Degrees(v, x => { if (t.GradientName != null) t.GradientAngle = x; else t.HatchAngle = x; });
        }

        /// <summary>
        /// Angle, scale, double-hatch and origin edits are all enabled only for non-text hatches
        /// without a gradient.
        /// </summary>
        internal bool CanEditHatchAngle(CadEntity e) => IsNonTextHatch(e) && e.GradientName == null;

        /// <summary>
        /// A stored scale of 0 is displayed as 1.
        /// </summary>
        internal string GetScaleText(Ctx c, CadEntity e) => c.FormatLength(e.HatchScale == 0 ? 1 : e.HatchScale);

        internal string SetHatchScale(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            return Number(v, x => t.HatchScale = x, true, false);
        }

        internal bool CanEditHatchScale(CadEntity e) => IsNonTextHatch(e) && e.GradientName == null;

        internal string GetDoubleHatchText(Ctx a, CadEntity e) => YN(e.HatchDouble);

        internal string SetDoubleHatch(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            return YesNo(v, x => t.HatchDouble = x);
        }

        internal IReadOnlyList<string> DoubleHatchChoices(Ctx a) => Yes;

        internal bool CanEditDoubleHatch(CadEntity e) => IsNonTextHatch(e) && e.GradientName == null;

        internal string GetOriginXText(Ctx c, CadEntity e) => c.FormatLength(e.HatchOrigin.X);

        internal string SetOriginX(Ctx a, ref CadEntity e, string v)
        {
            // The entity is handed to a HatchOriginXSetter, and its SetX method is the callback,
            // so no lambda has to capture the ref parameter; SetOriginY works the same way.
            var setter = new HatchOriginXSetter { Entity = e };
            return Number(v, setter.SetX, false, true);
        }

        internal bool CanEditOrigin(CadEntity e) => IsNonTextHatch(e) && e.GradientName == null;

        internal string GetOriginYText(Ctx c, CadEntity e) => c.FormatLength(e.HatchOrigin.Y);

        internal string SetOriginY(Ctx a, ref CadEntity e, string v)
        {
            var setter = new HatchOriginYSetter { Entity = e };
            return Number(v, setter.SetY, false, true);
        }

        internal string GetZText(Ctx c, CadEntity e)
        {
            // Z is taken from the first vertex of the first boundary loop, and an entity with no
            // loops shows 0.
            var loop = e.HatchLoops.FirstOrDefault();
            return c.FormatLength(loop == null ? 0 : loop.FirstOrDefault().Z);
        }

        internal string GetAssociationText(Ctx a, CadEntity e) => YN(e.Associations is { Count: > 0 });

        /// <summary>
        /// Style code 1 is Outer and 2 is Ignore; any other code shows Normal.
        /// </summary>
        internal string GetHatchStyleName(Ctx a, CadEntity e) => e.HatchStyle == 1 ? "Outer" : e.HatchStyle == 2 ? "Ignore" : "Normal";

        internal string? SetHatchStyle(Ctx a, ref CadEntity e, string v)
        {
            // Matching is case-insensitive, so "outer" stores 1. An unknown word maps to -1 and is
            // rejected before the entity changes.
            var style = v.ToUpperInvariant() switch { "NORMAL" => 0, "OUTER" => 1, "IGNORE" => 2, _ => -1 };
            if (style < 0) return "Requires Normal, Outer or Ignore.";
            e.HatchStyle = style;
            return null;
        }

        internal IReadOnlyList<string> HatchStyleChoices(Ctx a) => ["Normal", "Outer", "Ignore"];

        internal string GetDimensionStyleName(Ctx a, CadEntity e) => e.DimensionStyle ?? "ISO-25";

        internal string? SetDimensionStyle(Ctx c, ref CadEntity e, string v)
        {
            // The lookup ignores case but stores the style's own spelling, so "iso-25" is saved
            // exactly as the document names it.
            var style = c.Document.DimStyles.FirstOrDefault(s => s.Name.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (style == null) return $"Dimension style {v} not found.";
            e.DimensionStyle = style.Name;
            return null;
        }

        internal IReadOnlyList<string> DimensionStyleChoices(Ctx c)
            => c.Document.DimStyles.Select(s => s.Name).DefaultIfEmpty("ISO-25").ToList();

        internal string GetHasAssociation(Ctx a, CadEntity e) => YN(e.Associations is { Count: > 0 });

        internal string GetText2(Ctx a, CadEntity e) => e.Text;

        /// <summary>
        /// Unlike SetTextContent, this setter accepts an empty string.
        /// </summary>
        internal string? SetText2(Ctx a, ref CadEntity e, string v)
        {
            e.Text = v;
            return null;
        }

        internal string GetDimTextRotationText(Ctx c, CadEntity e) => c.FormatAngle(e.DimensionTextRotation);

        internal string SetDimTextRotation(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            return Degrees(v, x => t.DimensionTextRotation = x);
        }

        internal string GetNativeDefinitionName(Ctx a, CadEntity e) => e.Native!.Definition.Name;

        /// <summary>
        /// The angle is Atan2(p[4], p[0]) normalized by CadCurves.Normalize; for example p[0]=0 and
        /// p[4]=1 give π/2. A placement with fewer than 12 values, or none, shows 0.
        /// </summary>
        internal string GetNativeRotationText(Ctx c, CadEntity e)
            => c.FormatAngle(e.Native!.Placement is { Length: >= 12 } p ? CadCurves.Normalize(Math.Atan2(p[4], p[0])) : 0);

        /// <summary>
        /// Editable only for Native entities that are not single inserts, not OLE frames, and for
        /// which OwnRows102 is false.
        /// </summary>
        internal bool CanEditNative(CadEntity e)
            => e.Kind == EntityKind.Native && !IsSingleInsert(e) && !IsOleFrame(e) && !OwnRows102(e);

        internal string GetNativeDescription(Ctx a, CadEntity e) => e.Native?.Description ?? "";

        internal double PointX(CadPoint p) => p.X;

        internal double PointY(CadPoint p) => p.Y;

        internal double PointZ(CadPoint p) => p.Z;

        internal string GetBoundsWidthText(Ctx c, CadEntity e) => c.FormatLength(GetBoundsOriginAndSize(e).Item2);

        internal string GetBoundsHeightText(Ctx c, CadEntity e) => c.FormatLength(GetBoundsOriginAndSize(e).Item3);

        internal string GetYes(Ctx a, CadEntity e) => "Yes";

        internal string GetEmbeddedText(Ctx a, CadEntity e) => "Embedded";

        /// <summary>
        /// Returns the text between the „ and ” quotes. For "Doc „Plan A” x", start is 4 and end is
        /// 11, and Substring(5, 6) gives "Plan A". A missing opening or closing quote, or a null
        /// description, gives "Unknown".
        /// </summary>
        internal string GetQuotedDescription(Ctx a, CadEntity e)
        {
            var name = e.Native!.Description;
            if (name != null)
            {
                var start = name.IndexOf('„');
                if (start >= 0)
                {
                    var end = name.IndexOf('”', start);
                    if (end > 0)
                        return name.Substring(start + 1, end - (start + 1));
                }
            }
            return "Unknown";
        }

        /// <summary>
        /// OLEQUALITY values 0 to 2 have their own names; any other value reads "Automatically
        /// select".
        /// </summary>
        internal string GetOleQualityText(Ctx c, CadEntity e)
            => c.Variables.GetInt("OLEQUALITY") switch
            {
                0 => "Monochrome",
                1 => "Low graphics",
                2 => "High graphics",
                _ => "Automatically select"
            };

        internal string GetDegreeText(Ctx a, CadEntity e) => e.Degree.ToString(CultureInfo.InvariantCulture);

        internal string GetPointCountText(Ctx a, CadEntity e) => e.Points.Count.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// A null fit-point list counts as 0.
        /// </summary>
        internal string GetFitPointCountText(Ctx a, CadEntity e) => (e.FitPoints?.Count ?? 0).ToString(CultureInfo.InvariantCulture);

        internal string GetClosedText(Ctx a, CadEntity e) => YN(e.Closed);

        internal CadPoint GetFirstPoint2(CadEntity e) => P(e, 0);

        /// <summary>
        /// Moves the whole entity by the offset from its current first point, so its shape is kept.
        /// A first point (1,1) set to (4,5) translates everything by (3,4).
        /// </summary>
        internal void SetFirstPoint2(CadEntity e, CadPoint p)
        {
            var delta = p - P(e, 0);
            Geometry.Translate(e, delta);
        }

        internal string GetMLineStyleName(Ctx a, CadEntity e) => e.MLineStyle ?? "STANDARD";

        /// <summary>
        /// Code 1 is Zero and 2 is Bottom; any other code shows Top.
        /// </summary>
        internal string GetMLineJustificationText(Ctx a, CadEntity e) => e.MLineJustification == 1 ? "Zero" : e.MLineJustification == 2 ? "Bottom" : "Top";

        /// <summary>
        /// A stored scale of 0 is displayed as 20.
        /// </summary>
        internal string GetMLineScaleText(Ctx c, CadEntity e) => c.FormatLength(e.MLineScale == 0 ? 20 : e.MLineScale);

        internal string GetTableStyleName(Ctx a, CadEntity e) => e.Table.Style;

        internal string GetTableRowCountText(Ctx a, CadEntity e) => e.Table.Rows.Count.ToString(CultureInfo.InvariantCulture);

        internal string GetTableColumnCountText(Ctx a, CadEntity e) => e.Table.Columns.Count.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Shows the total of all column widths, not each one; row heights below are summed the
        /// same way.
        /// </summary>
        internal string GetTableColumnWidthsText(Ctx c, CadEntity e) => c.FormatLength(e.Table.Columns.Sum());

        internal string GetTableRowHeightsText(Ctx c, CadEntity e) => c.FormatLength(e.Table.Rows.Sum());

        /// <summary>
        /// Null means the default, 50 here. The setter stores null whenever the value equals that
        /// default, so the default is never saved explicitly; contrast (50) and fade (0) follow the
        /// same rule.
        /// </summary>
        internal int GetImageBrightness(CadEntity e) => e.ImageBrightness ?? 50;

        internal void SetImageBrightness(CadEntity e, int? v) => e.ImageBrightness = v == 50 ? null : v;

        internal int GetImageContrast(CadEntity e) => e.ImageContrast ?? 50;

        internal void SetImageContrast(CadEntity e, int? v) => e.ImageContrast = v == 50 ? null : v;

        internal int GetImageFade(CadEntity e) => e.ImageFade ?? 0;

        internal void SetImageFade(CadEntity e, int? v) => e.ImageFade = v == 0 ? null : v;

        /// <summary>
        /// Both segment lengths are measured from point 0, to point 1 here and to point 2 in the
        /// next getter.
        /// </summary>
        internal string GetFirstSegmentLengthText(Ctx c, CadEntity e) => c.FormatLength((P(e, 1) - P(e, 0)).Length);

        internal string GetSecondSegmentLengthText(Ctx c, CadEntity e) => c.FormatLength((P(e, 2) - P(e, 0)).Length);

        /// <summary>
        /// Only the file name without extension is shown, so "img/site.png" gives "site"; a null
        /// path gives an empty name.
        /// </summary>
        internal string GetImageName(Ctx a, CadEntity e) => Path.GetFileNameWithoutExtension(e.ImagePath ?? "");

        internal string GetImagePath(Ctx a, CadEntity e) => e.ImagePath ?? "";

        /// <summary>
        /// Shows Yes only when a boundary exists and clipping is not disabled. SetClip stores the
        /// inverse of the answer in ClipDisabled and refuses when there is no boundary.
        /// </summary>
        internal string GetClipText(Ctx a, CadEntity e) => YN(e.ClipBoundary != null && !e.ClipDisabled);

        internal string SetClip(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            if (t.ClipBoundary != null)
                return YesNo(v, x => t.ClipDisabled = !x);
            return "The image has no clipping boundary.";
        }

        internal IReadOnlyList<string> ClipChoices(Ctx a) => Yes;

        internal string GetTransparentText(Ctx a, CadEntity e) => YN(e.ImageTransparent);

        internal string SetTransparent(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            return YesNo(v, x => t.ImageTransparent = x);
        }

        internal IReadOnlyList<string> TransparentChoices(Ctx a) => Yes;

        internal string? SetTextStyle2(Ctx c, ref CadEntity e, string v)
        {
            // Input is trimmed and matched without regard to case. "Standard" is accepted even
            // without a matching style, and the choice is written as a DIMTXSTY override rather
            // than onto the entity.
            var style = c.Document.TextStyles.FirstOrDefault(s => s.Name.Equals(v.Trim(), StringComparison.OrdinalIgnoreCase));
            if (style == null && !v.Trim().Equals("Standard", StringComparison.OrdinalIgnoreCase)) return $"Text style {v} not found.";
            SetDimensionOverride(c, e, "DIMTXSTY", style?.Name ?? "Standard");
            return null;
        }

        internal string? SetDecimalSeparator(Ctx c, ref CadEntity e, string v)
        {
            // After trimming, exactly one character must remain, so " , " stores ",".
            if (v.Trim().Length != 1) return "Enter one character.";
            SetDimensionOverride(c, e, "DIMDSEP", v.Trim());
            return null;
        }

        internal string? SetDimPostSuffix(Ctx c, ref CadEntity e, string v)
        {
            // DIMPOST is rebuilt around "<>". If SplitAtDelimiter yields ("A","B"), entering "X"
            // writes "X<>B", and an empty entry leaves just "B".
            var (_, after) = SplitAtDelimiter(ResolveDimensionValues(c, e).Text("DIMPOST"));
            SetDimensionOverride(c, e, "DIMPOST", v.Length == 0 ? after : v + "<>" + after);
            return null;
        }

        internal string? SetDimPostPrefix(Ctx c, ref CadEntity e, string v)
        {
            // Keeps the resolved part before the delimiter and replaces the part after it. With
            // ("A","B"), entering "Y" writes "A<>Y"; with an empty first part, just "Y".
            var (before, _) = SplitAtDelimiter(ResolveDimensionValues(c, e).Text("DIMPOST"));
            SetDimensionOverride(c, e, "DIMPOST", before.Length == 0 ? v : before + "<>" + v);
            return null;
        }

        internal string SetSuppressLeadingZeros(Ctx c, ref CadEntity e, string v)
        {
            var t = e;
            // Only bit 4 of the resolved DIMZIN is cleared and then set when on; other bits
            // survive. From 12, turning this off gives 12 & ~4 = 8.
            return YesNo(v, on => SetDimensionOverride(c, t, "DIMZIN", (ResolveDimensionValues(c, t).Int("DIMZIN") & ~4 | (on ? 4 : 0)).ToString(CultureInfo.InvariantCulture)));
        }

        internal string SetSuppressTrailingZeros(Ctx c, ref CadEntity e, string v)
        {
            var t = e;
            // Same pattern as the leading-zero setter, using bit 8. From 4, turning it on gives 4
            // | 8 = 12.
            return YesNo(v, on => SetDimensionOverride(c, t, "DIMZIN", (ResolveDimensionValues(c, t).Int("DIMZIN") & ~8 | (on ? 8 : 0)).ToString(CultureInfo.InvariantCulture)));
        }

        internal string? SetArrowPostfix(Ctx c, ref CadEntity e, string v)
        {
            SetDimensionOverride(c, e, "DIMAPOST", v);
            return null;
        }

        internal string? SetLeaderStyle(Ctx c, ref CadEntity e, string v)
        {
            // The trimmed name is matched without regard to case, and the style's own spelling is
            // stored. TextDefinedHeight then becomes LandingLength times MLeaderScale104, or 0 if
            // the style has no landing; for example 2 × 1.5 = 3.
            var name = MLeaderStyleNames104(c).FirstOrDefault(s => s.Equals(v.Trim(), StringComparison.OrdinalIgnoreCase));
            if (name == null) return $"Multileader style {v} not found.";
            e.LeaderStyle = name;
            var style = CadAnnotationGraphics.MLeaderStyle(c.Document, name);
            e.TextDefinedHeight = style.Landing ? style.LandingLength * MLeaderScale104(style) : 0;
            return null;
        }

        internal string? SetCurveType(Ctx a, ref CadEntity e, string v)
        {
            // Straight is stored as degree 0 and Spline as degree 3; any other word is refused.
            if (v.Equals("Straight", StringComparison.OrdinalIgnoreCase))
                e.Degree = 0;
            else if (v.Equals("Spline", StringComparison.OrdinalIgnoreCase))
                e.Degree = 3;
            else
                return "Requires Straight or Spline.";
            return null;
        }

        internal string SetHeight(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            return Number(v, x => t.Height = x, true, false);
        }

        internal string SetFrameEnabled(Ctx a, ref CadEntity e, string v)
        {
            var t = e;
            // Writes the same TextFrame flag as SetTextFrame.
            return YesNo(v, x => t.TextFrame = x);
        }

        internal string SetVertexNumber2(Ctx c, ref CadEntity e, string v)
        {
            var count = VertexCount102(e);
            // Input is 1-based and stored 0-based, so "3" on a five-vertex entity selects index 2.
            // The entity itself is untouched, and success returns an empty string rather than
            // null; SetVertexIndex behaves identically.
            if (!int.TryParse(v, out var number) || number < 1 || number > count)
                return $"Requires a vertex 1-{count}.";
            c.State.Vertex = number - 1;
            return "";
        }

        internal string? SetToleranceStyle(Ctx c, ref CadEntity e, string v)
        {
            var name = CadDimStyles.Names(c.Document).FirstOrDefault(n => n.Equals(v.Trim(), StringComparison.OrdinalIgnoreCase));
            if (name == null) return $"Dimension style {v} not found.";
            e.DimensionStyle = name;
            // For tolerance entities the height follows the style's text height. A height that is
            // not positive leaves the current one.
            if (IsTolerance104(e))
            {
                var height = new CadDimValues(CadDimStyles.Find(c.Document, name), null).TextHeight;
                e.Height = height > 0 ? height : e.Height;
            }
            return null;
        }

        internal string? SetTextContent(Ctx a, ref CadEntity e, string v)
        {
            if (v.Length == 0) return "Text cannot be empty.";
            e.Text = v;
            return null;
        }

        internal string SetVertexIndex(Ctx c, ref CadEntity e, string v)
        {
            var count = VertexCount102(e);
            if (!int.TryParse(v, out var number) || number < 1 || number > count)
                return $"Requires a vertex 1-{count}.";
            c.State.Vertex = number - 1;
            return "";
        }

        internal string? SetHelixDirection(Ctx a, ref CadEntity e, string v)
        {
            // Only "CW", in any case, means clockwise; "ccw" or any other text gives
            // counter-clockwise.
            var counterClockwise = !v.Equals("CW", StringComparison.OrdinalIgnoreCase);
            var shape = GetHelixShape(e) with { CounterClockwise = counterClockwise };
            var part = e.Native!.Definition.Parts.FirstOrDefault();
            e.Native.Helix98 = shape;
            // The block definition is rebuilt as a single polyline from shape.Curve(), keeping its
            // name and the first old part's layer and color, or layer "0" when there was no part.
            e.Native.Definition = new CadNativeDefinition
            {
                Name = e.Native.Definition.Name,
                Parts = [new CadEntity { Kind = EntityKind.Polyline, Layer = part?.Layer ?? "0", Color = part?.Color, Points = shape.Curve() }]
            };
            return null;
        }
    }

    /// <summary>
    /// Edits one key of the key/value set that CadRender.Properties parses from e.Text, through the
    /// get and set delegates. choices feeds the drop-down.
    /// </summary>
    private sealed class KeyedProperty
    {
        public Func<Ctx, Dictionary<string, string>, CadEntity, string> get = null!;
        public Func<Dictionary<string, string>, string, string?> set = null!;
        public IReadOnlyList<string> choices = null!;

        internal string GetProperty(Ctx c, CadEntity e) => get(c, CadRender.Properties(e.Text), e);

        internal string? SetProperty(Ctx a, ref CadEntity e, string v)
        {
            var properties = CadRender.Properties(e.Text);
            var error = set(properties, v);
            // When set reports an error, e.Text is left unchanged; only a successful edit is
            // reformatted back into it.
            if (error != null) return error;
            e.Text = CadRender.Format(properties);
            return null;
        }

        internal IReadOnlyList<string> PropertyChoices(Ctx a) => choices;
    }

    /// <summary>
    /// Clip values are indices into clipping, clamped to 0-3, so the array needs at least four
    /// names; smoothness is clamped to 0-4 and needs five.
    /// </summary>
    private sealed class ChoiceSource
    {
        public string[] clipping = null!;
        public string[] smoothness = null!;

        internal string GetClipName(Ctx a, Dictionary<string, string> p, CadEntity e)
            => clipping[Math.Clamp((int) Value102(p, "clip", 0), 0, 3)];

        internal string? SetClipping(Dictionary<string, string> p, string v)
        {
            var index = Array.FindIndex(clipping, x => x.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return "Requires Off, Front on, Back on or Front and Back on.";
            // Stores the matched position, not the name, so "Back on" at index 2 writes "2" under
            // "clip".
            p["clip"] = index.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        internal string GetSmoothnessName(Ctx a, CadEntity e)
            => smoothness[Math.Clamp(e.Native!.Definition.Mesh.Smoothing, 0, 4)];

        internal string? SetSmoothness(Ctx a, ref CadEntity e, string v)
        {
            var level = Array.FindIndex(smoothness, s => s.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (level < 0) return "Requires None or Level 1-4.";
            // The position in smoothness is the smoothing level, so index 0 means none.
            return EditMeshData(ref e, m => m.Smoothing = level);
        }

        internal IReadOnlyList<string> SmoothnessChoices(Ctx a) => smoothness;
    }

    /// <summary>
    /// axis 0 selects X, 1 selects Y and any other value Z.
    /// </summary>
    private sealed class AxisCapture
    {
        public int axis;

        internal string GetVertexCoordinate(Ctx c, CadEntity e)
        {
            // The selected vertex is clamped into the point list; a stored 7 with five points
            // reads index 4, and an empty list clamps to 0.
            var point = P(e, Math.Clamp(c.State.Vertex, 0, Math.Max(0, e.Points.Count - 1)));
            return c.FormatLength(axis == 0 ? point.X : axis == 1 ? point.Y : point.Z);
        }

        internal string? SetVertexCoordinate(Ctx c, ref CadEntity e, string v)
        {
            if (!Num(v, out var value)) return "Requires a number.";
            var index = Math.Clamp(c.State.Vertex, 0, Math.Max(0, e.Points.Count - 1));
            var point = P(e, index);
            if (axis == 0) point.X = value;
            else if (axis == 1) point.Y = value;
            else point.Z = value;
            // The changed point is written back at the same clamped index.
            SetP(e, index, point);
            return null;
        }
    }

    /// <summary>
    /// Reads coordinates from the world-space mesh given by CadMeshes.World, using the same axis
    /// convention as AxisCapture.
    /// </summary>
    private sealed class MeshVertexEditor
    {
        public int axis;

        internal string GetMeshVertexCoordinate(Ctx c, CadEntity e)
        {
            var mesh = CadMeshes.World(e);
            var point = mesh.Vertices[Math.Clamp(c.State.Vertex, 0, mesh.Vertices.Count - 1)];
            return c.FormatLength(axis == 0 ? point.X : axis == 1 ? point.Y : point.Z);
        }

        internal string? SetMeshVertexCoordinate(Ctx c, ref CadEntity e, string v)
        {
            // The parsed value, the selected index and the owner's axis are carried on a
            // MeshVertexUpdate, whose ApplyVertexValue is the callback for EditMeshData.
            var update = new MeshVertexUpdate { Owner = this };
            if (!Num(v, out update.value)) return "Requires a number.";
            update.VertexIndex = c.State.Vertex;
            return EditMeshData(ref e, update.ApplyVertexValue);
        }
    }

    private sealed class MeshVertexUpdate
    {
        public int VertexIndex;
        public double value;
        public MeshVertexEditor Owner = null!;

        internal void ApplyVertexValue(CadMeshData m)
        {
            // The index is clamped against the mesh that the callback receives, not the one read
            // earlier.
            var index = Math.Clamp(VertexIndex, 0, m.Vertices.Count - 1);
            var point = m.Vertices[index];
            if (Owner.axis == 0) point.X = value;
            else if (Owner.axis == 1) point.Y = value;
            else point.Z = value;
            m.Vertices[index] = point;
        }
    }

    private sealed partial class HelixEditor
    {
        /// <summary>
        /// get receives the context, the entity, its current helix shape and its uniform scale
        /// factor. set turns a shape, text and scale into a new shape and a message.
        /// </summary>
        public Func<Ctx, CadEntity, CadHelixShape98, double, string> get = null!;
        public Func<CadHelixShape98, string, double, (CadHelixShape98, string)> set = null!;

        internal string GetHelixPropertyValue(Ctx c, CadEntity e) => get(c, e, GetHelixShape(e), GetUniformScaleFactor(e));
    }
}
