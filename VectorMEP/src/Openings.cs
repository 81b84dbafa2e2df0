using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MitaNia.Core;

namespace VectorMEP
{
    public sealed record MepOpeningsAnswer(Guid? ZoomTo, IReadOnlyList<Guid> Delete);

    /// <summary>One opening through a wall or slab. <see cref="Round"/> false is rectangular, with <see cref="Width"/> the span across and
    /// <see cref="Height"/> the span up. <see cref="Length"/> is the extent along <see cref="Axis"/>; <see cref="AdditionalLength"/> is added at both
    /// ends of a through-hole and at one end only for a <see cref="Recess"/>.</summary>
    public sealed class MepOpening
    {
        public const string App = "VECTORMEPOPENING";

        public bool Round { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Length { get; set; }
        public double AdditionalLength { get; set; }
        public bool Recess { get; set; }
        public bool FireRated { get; set; }
        public bool Existing { get; set; }
        public string Owners { get; set; } = "";
        public string Note { get; set; } = "";
        public MepOpeningStatus Status { get; set; }
        public string Feedback { get; set; } = "";

        /// <summary>The stable ID of the opening; <see cref="MepOpeningSettings.NextId"/> issues them.</summary>
        public string Id { get; set; } = "";

        public string Created { get; set; } = "";
        public string Edited { get; set; } = "";

        /// <summary>The layer qualifier: empty puts the block on the plain VM-OPENING layer, anything else on VM-OPENING-qualifier.</summary>
        public string LayerVariable { get; set; } = "";

        /// <summary>Free values stored after the fixed fields; at least three are kept when read back.</summary>
        public List<string> UserVariables { get; set; } = new();

        public CadPoint Centre { get; set; }
        public CadPoint Axis { get; set; }
        public CadPoint Up { get; set; }

        /// <summary><c>500×600</c> for a rectangular hole, <c>Ø380</c> for a round one.</summary>
        public string SizeText => Round ? $"Ø{Width:0}" : $"{Width:0}×{Height:0}";

        /// <summary>Vertical axis: a floor or slab hole.</summary>
        public bool Vertical => Math.Abs(Axis.Z) > 0.7;

        public MepOpening Clone()
        {
            // MemberwiseClone shares the list, so it is copied to keep edits to the clone away
            // from the original.
            var o = (MepOpening)MemberwiseClone();
            o.UserVariables = UserVariables.ToList();
            return o;
        }

        /// <summary>Version-tagged XData: the fixed fields, then the count of user variables and the variables themselves.</summary>
        public List<(int Code, string Value)> ToXData()
        {
            // Round-trip format with the invariant culture, so a comma-decimal locale writes and
            // reads the same number.
            string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            var values = new List<(int, string)> { (1000, "VMOPEN1") };
            values.Add((1070, Round ? "1" : "0"));
            values.Add((1040, N(Width)));
            values.Add((1040, N(Height)));
            values.Add((1040, N(Length)));
            values.Add((1040, N(AdditionalLength)));
            // The bit order here must match Read; reordering would swap the meaning of openings
            // already stored.
            values.Add((1070, ((Recess ? 1 : 0) | (FireRated ? 2 : 0) | (Existing ? 4 : 0)).ToString(CultureInfo.InvariantCulture)));
            values.Add((1000, Owners));
            values.Add((1000, Note));
            values.Add((1000, Status.ToString()));
            values.Add((1000, Feedback));
            values.Add((1000, Id));
            values.Add((1000, Created));
            values.Add((1000, Edited));
            values.Add((1000, LayerVariable));
            values.Add((1010, MepPart.Point(Centre)));
            values.Add((1010, MepPart.Point(Axis)));
            values.Add((1010, MepPart.Point(Up)));
            values.Add((1070, UserVariables.Count.ToString(CultureInfo.InvariantCulture)));
            values.AddRange(UserVariables.Select(u => (1000, u)));
            return values;
        }

        public static MepOpening? Read(CadDocument document, CadEntity entity)
        {
            var x = CadXData.Get(document, entity.Id, App);
            // The fixed fields fill indices 0 to 18, so fewer than 19 values cannot hold an
            // opening; a different version tag is treated as not an opening.
            if (x == null || x.Count < 19 || x[0].Value != "VMOPEN1") return null;
            double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            // The flags word packs Recess in bit 1, FireRated in bit 2 and Existing in bit 4,
            // matching ToXData; 5 reads back as a fire-free recess marked existing.
            int flags = (int)D(x[6].Value);
            var o = new MepOpening
            {
                Round = x[1].Value == "1", Width = D(x[2].Value), Height = D(x[3].Value), Length = D(x[4].Value),
                AdditionalLength = D(x[5].Value), Recess = (flags & 1) != 0, FireRated = (flags & 2) != 0, Existing = (flags & 4) != 0,
                Owners = x[7].Value, Note = x[8].Value,
                Status = Enum.TryParse<MepOpeningStatus>(x[9].Value, out var s) ? s : default,
                Feedback = x[10].Value, Id = x[11].Value, Created = x[12].Value, Edited = x[13].Value, LayerVariable = x[14].Value,
                Centre = CadSystemVariables.ParsePoint(x[15].Value) ?? default,
                Axis = CadSystemVariables.ParsePoint(x[16].Value) ?? CadVector.UnitX, Up = CadSystemVariables.ParsePoint(x[17].Value) ?? CadVector.UnitZ,
            };
            var count = (int)D(x[18].Value);
            // The stored count can disagree with the values present: Take stops at what exists,
            // and extra values past the count are ignored.
            o.UserVariables = x.Skip(19).Take(count).Select(v => v.Value).ToList();
            while (o.UserVariables.Count < 3) o.UserVariables.Add("");
            return o;
        }

        public static bool Is(CadDocument document, CadEntity entity) => CadXData.Get(document, entity.Id, App) != null;
    }

    /// <summary>The per-project opening settings.</summary>
    public sealed class MepOpeningSettings
    {
        public double RectangularOffset { get; set; } = 50;
        public double RoundOffset { get; set; } = 50;
        public double MergeDistance { get; set; } = 100;
        public double ComponentOffset { get; set; } = 50;
        public double TopOffset { get; set; }
        public double AdditionalLength { get; set; } = 10;
        public List<MepOpeningRange> Ranges { get; set; } = new();
        public bool NoMergeRound { get; set; }
        public bool IgnoreInsulationDucts { get; set; }
        public bool IgnoreInsulationPipes { get; set; }
        public bool UseRanges { get; set; }
        public double RoundingStep { get; set; } = 10;

        /// <summary>A size at most this far above a step rounds down to it; otherwise it rounds up to the next step.</summary>
        public double RoundDownLimit { get; set; }

        public double MinDiameter { get; set; }
        public double MaxRoundDiameter { get; set; } = 400;
        public double InLineTolerance { get; set; } = 50;

        public string OwnerVentilation { get; set; } = "V";
        public string OwnerPiping { get; set; } = "HP";
        public string OwnerPlumbing { get; set; } = "PL";
        public string OwnerSprinkler { get; set; } = "SP";
        public string OwnerElectrical { get; set; } = "E";
        public string IdFormat { get; set; } = "BWO-{0:0000}";
        public int NextNumber { get; set; } = 1;

        /// <summary>Semicolon-separated <c>*</c>-wildcard patterns naming the fire rated layers (see <see cref="LayerMatches"/>).</summary>
        public string FireRatedLayers { get; set; } = "";

        public string NextId()
        {
            string id;
            // An IdFormat that string.Format rejects falls back to the fixed BWO pattern, and the
            // number still advances.
            try { id = string.Format(CultureInfo.InvariantCulture, IdFormat, NextNumber); }
            catch (FormatException) { id = "BWO-" + NextNumber.ToString("0000", CultureInfo.InvariantCulture); }

            // The counter advances on every call, so a requested but unused ID leaves a gap.
            NextNumber++;
            return id;
        }

        /// <summary>The offset for a size: the matching range's offset when ranges are on, else the rectangular <em>or</em> round one.</summary>
        public double OffsetFor(double size, bool round)
        {
            if (UseRanges)
            {
                // Ranges are sorted by UpTo so the smallest upper bound that covers the size wins;
                // a size above every range falls back to the plain offsets.
                var range = Ranges.OrderBy(r => r.UpTo).FirstOrDefault(r => size <= r.UpTo + 1e-6);
                if (range != null) return range.Offset;
            }

            return round ? RoundOffset : RectangularOffset;
        }

        /// <summary>Round to the step: down to the step below when within <see cref="RoundDownLimit"/> of it, else up to the next step.</summary>
        public double Rounded(double size)
        {
            // A zero or negative step turns rounding off rather than dividing by zero.
            if (RoundingStep <= 0) return size;
            // With step 10 and RoundDownLimit 2: 382 is 2 above 380 and stays 380, 383 rounds up
            // to 390.
            var below = Math.Floor(size / RoundingStep) * RoundingStep;
            // A size below the first step never rounds down to zero; 3 with step 10 becomes 10.
            if (size - below <= RoundDownLimit + 1e-9 && below > 0) return below;
            // The small epsilon keeps an exact multiple such as 380 from creeping up a step
            // through floating-point error.
            return Math.Ceiling(size / RoundingStep - 1e-9) * RoundingStep;
        }

        /// <summary>True when the layer matches any of the semicolon-separated <c>*</c>-wildcard patterns in <paramref name="patterns"/>.</summary>
        public static bool LayerMatches(string layer, string patterns)
        {
            // Empty and blank patterns are dropped, so an empty setting matches no layer.
            foreach (var pattern in patterns.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Each pattern is escaped so only * and ? act as wildcards; the anchors make the
                // whole layer name match, not a part of it.
                var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(layer, regex, RegexOptions.IgnoreCase)) return true;
            }

            return false;
        }
    }

    /// <summary>One size range: sizes up to <see cref="UpTo"/> take <see cref="Offset"/>.</summary>
    public sealed class MepOpeningRange
    {
        public double UpTo { get; set; }
        public double Offset { get; set; }
    }

    /// <summary>Builds and rebuilds the block that draws an opening.</summary>
    public static class MepOpeningObjects
    {
        public const string Layer = "VM-OPENING";

        public static CadEntity Create(CadDocument document, MepOpening opening)
        {
            var entity = new CadEntity { Kind = EntityKind.Native };
            Fill(document, entity, opening);
            entity.Layer = EnsureLayer(document, opening);
            return entity;
        }

        public static void Rebuild(CadDocument document, CadEntity entity, MepOpening opening)
        {
            // The name is taken before Fill replaces the native reference, since afterwards only
            // the new block is reachable.
            var previous = entity.Native?.Definition.Name;
            Fill(document, entity, opening);
            // The old per-opening block goes once nothing references it any more.
            if (previous != null && previous.StartsWith("VM$", StringComparison.Ordinal)
                && !CadBlocks.AllEntities(document).Any(e => e.Native?.Definition.Name == previous))
                document.Blocks.RemoveAll(b => b.Name == previous);
        }

        public static string EnsureLayer(CadDocument document, MepOpening opening)
        {
            var name = opening.LayerVariable.Length > 0 ? Layer + "-" + opening.LayerVariable : Layer;
            // Layer names compare without case, so an existing layer in another case is reused
            // rather than duplicated.
            if (!document.Layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                document.Layers.Add(new CadLayer { Name = name, Color = "6", Description = "Vector MEP openings" });
            return name;
        }

        private static void Fill(CadDocument document, CadEntity entity, MepOpening opening)
        {
            var geometry = Geometry(opening);
            // Each fill makes a fresh, uniquely named block, so editing one opening never changes
            // another that shared the old definition.
            geometry.Name = "VM$OPENING$" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            var block = new CadBlock
            {
                Name = geometry.Name, Description = "Vector MEP opening", Definition = geometry,
                BasePoint = opening.Centre, Modified = true, Explodable = true,
            };
            document.Blocks.Add(block);

            var reference = CadBlocks.Reference(block, opening.Centre, 1, 1, 1, 0, null);
            reference.Native!.Description = $"Vector MEP opening {opening.Id} {opening.SizeText} L{opening.Length:0}";
            entity.Native = reference.Native;
            // The source is cleared so the entity is drawn from the new native reference.
            entity.Source = null;
            CadXData.Set(document, entity.Id, MepOpening.App, opening.ToXData());
        }

        /// <summary>The opening's geometry in world coordinates: a mesh shell along the axis, plus the plan or elevation symbol.</summary>
        public static CadNativeDefinition Geometry(MepOpening o)
        {
            var (axis, across, up) = Frame(o);
            // A through-hole extends AdditionalLength past both faces, a recess only past its far
            // face: Length 200 with 10 extra gives 220, or 210 for a recess.
            var extra = o.Recess ? o.AdditionalLength : 2 * o.AdditionalLength;
            var length = o.Length + extra;
            var segments = o.Round ? 24 : 4;
            // The start steps back by the extra only for a through-hole, so a recess keeps its
            // open face at the wall surface.
            var start = o.Centre - axis * (o.Length / 2 + (o.Recess ? 0 : o.AdditionalLength));
            var end = start + axis * length;
            CadPoint Ring(CadPoint centre, int i)
            {
                // Round openings use Width as the diameter; Height is ignored.
                if (o.Round) { var a = 2 * Math.PI * i / segments; return centre + across * (Math.Cos(a) * o.Width / 2) + up * (Math.Sin(a) * o.Width / 2); }
                // Corners run counter-clockwise from bottom-left, so corners 0 and 2, and 1 and 3,
                // are diagonal pairs.
                var (sx, sy) = (i % 4) switch { 0 => (-1, -1), 1 => (1, -1), 2 => (1, 1), _ => (-1, 1) };
                return centre + across * (sx * o.Width / 2) + up * (sy * o.Height / 2);
            }
            CadEntity Line(CadPoint a, CadPoint b) => new()
            {
                Kind = EntityKind.Line, Points = new() { a with { Z = o.Centre.Z }, b with { Z = o.Centre.Z } },
                Layer = "0", Color = "BYBLOCK",
            };

            var definition = new CadNativeDefinition();
            var shell = new CadMeshData { Kind = "POLYFACE" };
            var vertices = shell.Vertices;
            for (int i = 0; i < segments; i++) vertices.Add(Ring(start, i));
            for (int i = 0; i < segments; i++) vertices.Add(Ring(end, i));
            for (int i = 0; i < segments; i++)
            {
                var j = (i + 1) % segments;
                // A complemented index marks an edge as hidden, so the round shell shows no seams
                // between its 24 facets while the square one keeps its four edges.
                shell.Faces.Add(new[] { i, ~j, segments + j, o.Round ? ~(segments + i) : segments + i });
            }
            var cap1 = new int[segments];
            var cap2 = new int[segments];
            // The first cap runs in reverse so both caps face outward, and all cap edges are
            // hidden.
            for (int i = 0; i < segments; i++) { cap1[i] = ~(segments - 1 - i); cap2[i] = ~(segments + i); }
            shell.Faces.Add(cap1);
            shell.Faces.Add(cap2);
            var part = CadMeshes.ToEntity(shell, null);
            part.Layer = "0";
            part.Color = "BYBLOCK";
            definition.Parts!.Add(part);

            if (o.Vertical)
            {
                // Plan: a circle or rectangle with an X through it; a recess gets only one diagonal.
                if (o.Round)
                {
                    definition.Parts.Add(new CadEntity { Kind = EntityKind.Circle, Center = o.Centre, Radius = o.Width / 2, Layer = "0", Color = "BYBLOCK" });
                    // 0.7071 is about 1/√2, putting the diagonal ends on the circle at 45 degrees.
                    var k = o.Width / 2 * 0.7071;
                    definition.Parts.Add(Line(o.Centre - across * k - up * k, o.Centre + across * k + up * k));
                    if (!o.Recess) definition.Parts.Add(Line(o.Centre - across * k + up * k, o.Centre + across * k - up * k));
                }
                else
                {
                    var corners = Enumerable.Range(0, 4).Select(i => Ring(o.Centre, i)).ToList();
                    for (int i = 0; i < 4; i++) definition.Parts.Add(Line(corners[i], corners[(i + 1) % 4])); // outline
                    definition.Parts.Add(Line(corners[0], corners[2]));                                        // X through the opening
                    if (!o.Recess) definition.Parts.Add(Line(corners[1], corners[3]));
                }
            }
            else
            {
                // Elevation: the outline along the axis with diagonal hatch lines, fewer for a recess.
                var half = o.Width / 2;
                var a = start - across * half; var b = end - across * half;
                var c = end + across * half; var d = start + across * half;
                definition.Parts.Add(Line(a, b));
                definition.Parts.Add(Line(b, c));
                definition.Parts.Add(Line(c, d));
                definition.Parts.Add(Line(d, a));
                // Four hatch lines for a through-hole, two for a recess; each spans k ± 0.15 along
                // the length, clamped to the outline.
                for (int i = o.Recess ? 2 : 4, step = 1; step <= i; step++)
                {
                    var k = (double)step / (i + 1);
                    definition.Parts.Add(Line(a + (b - a) * Math.Max(k - 0.15, 0), d + (c - d) * Math.Min(k + 0.15, 1)));
                }
            }

            return definition;
        }

        /// <summary>An orthonormal frame with the axis first: up made perpendicular to the axis, falling back to world Y or Z when it lies along it,
        /// and across perpendicular to both.</summary>
        public static (CadPoint Axis, CadPoint Across, CadPoint Up) Frame(MepOpening o)
        {
            var axis = CadVector.Normalize(o.Axis);
            // Up loses its part along the axis so the frame stays orthogonal even when the stored
            // Up is tilted.
            var up = o.Up - axis * CadVector.Dot(o.Up, axis);
            // When Up lies along the axis, world Z is used, or world Y for a near-vertical axis
            // where Z would be parallel again.
            if (up.Length3D < 1e-6) up = Math.Abs(axis.Z) > 0.9 ? CadVector.UnitY : CadVector.UnitZ;
            up = CadVector.Normalize(up);
            // Across is Up × Axis, so the frame keeps one handedness and rectangle corners stay in
            // order.
            return (axis, CadVector.Normalize(CadVector.Cross(up, axis)), up);
        }

        public static List<(CadEntity Entity, MepOpening Opening)> Of(CadDocument document, IEnumerable<CadEntity> entities)
            => entities.Select(e => (e, Data: MepOpening.Read(document, e))).Where(x => x.Data != null)
                .Select(x => (x.e, x.Data!)).ToList();
    }

    /// <summary>The values an opening gives to named text fields.</summary>
    internal static class MepOpeningText
    {
        public static (string Text, double? Number, string Unit)? Value(CadDocument document, CadEntity entity, string name)
        {
            var o = MepOpening.Read(document, entity);
            if (o == null) return null;
            var project = MepProject.Of(document);
            return name switch
            {
                "Opening size" => (o.SizeText, null, ""),
                "Opening shape" => (o.Round ? "Round" : "Rectangular", null, ""),
                "Opening length" => Unit(o.Length),
                "Opening level" => Unit(o.Centre.Z - project.Storey.Elevation),
                "Owner" => (o.Owners, null, ""),
                "Opening status" => (o.Status.ToString(), null, ""),
                "Fire rated" => (o.FireRated ? "EI" : "", null, ""),
                "Recess" => (o.Recess ? "Recess" : "", null, ""),
                "Opening note" => (o.Note, null, ""),
                "Opening ID" => (o.Id, null, ""),
                _ => null,
            };
        }

        /// <summary>The first opening whose centre lies within 1 unit of the given point.</summary>
        public static CadEntity? OpeningAt(CadDocument document, CadPoint centre)
            => document.Entities.FirstOrDefault(e => MepOpening.Read(document, e) is { } o && (o.Centre - centre).Length3D <= 1);

        internal static (string, double?, string) Unit(double v)
            => (v.ToString("0.###", CultureInfo.InvariantCulture), v, "mm");
    }
}
