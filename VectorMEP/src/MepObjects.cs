using System;
using System.Collections.Generic;
using System.Linq;
using MitaNia.Core;

namespace VectorMEP
{
    /// <summary>
    /// Builds Vector MEP parts as block references: the block each part
    /// draws in, the layer it goes on, its type code and the title shown
    /// for it.
    /// </summary>
    public static class MepObjects
    {
        public const string BlockPrefix = "VM$";

        /// <summary>
        /// Creates a part from its shape and puts it on its system's layer;
        /// electrical parts go on the layer of their electrical system.
        /// </summary>
        public static CadEntity Create(CadDocument document, MepPart part, MepGeometry.Shape shape)
        {
            var entity = new CadEntity { Kind = EntityKind.Native };
            var project = MepProject.Of(document);
            if (part.Kind == MepPartKind.Electrical)
            {
                var system = project.Electrical.System(part.System)
                    ?? project.Electrical.Systems.FirstOrDefault();
                // When the part's own system is unknown, it falls back to the project's first
                // electrical system. If the project has none, the stored code is kept.
                part.System = system?.Code ?? part.System;
                Fill(document, entity, part, shape);
                entity.Layer = MepElectricalParts.EnsureLayer(
                    document, project, part.System, MepElectricalParts.LayerClassOf(part.Subtype));
                // A null color leaves the display color to the layer.
                entity.Color = null;
                return entity;
            }
            var definition = MepSystems.Resolve(project, part.System);
            part.System = definition.Code;
            Fill(document, entity, part, shape);
            entity.Layer = MepSystems.EnsureLayer(document, project, definition, part);
            entity.Color = null;
            return entity;
        }

        /// <summary>Replaces an entity's geometry with a new shape (size changes).</summary>
        public static void Rebuild(CadDocument document, CadEntity entity, MepPart part, MepGeometry.Shape shape)
        {
            // This captures the old block name before Fill replaces the reference.
            var previous = entity.Native?.Definition.Name;
            Fill(document, entity, part, shape);
            // Garbage-collect the block when its last reference leaves.
            if (previous != null && previous.StartsWith(BlockPrefix, StringComparison.Ordinal)
                && !CadBlocks.AllEntities(document).Any(e => e.Native?.Definition.Name == previous))
            {
                document.Blocks.RemoveAll(block => block.Name == previous);
            }
        }

        private static void Fill(CadDocument document, CadEntity entity, MepPart part, MepGeometry.Shape shape)
        {
            // The part's ends are the shape's connectors.
            part.Connectors = shape.Connectors;
            var project = MepProject.Cached(document);
            // Block names have the form prefix, type code, "$", then 12 random hex digits.
            // TypeName splits on '$' to read the code back, so a type code must never contain '$'.
            var blockName = BlockPrefix + TypeCode(part, project) + "$"
                            + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            shape.Definition.Name = blockName;
            Annotate(document, part, shape);
            // Rectangular duct runs get the flanges of their subtype's
            // flange series.
            if (part.Kind == MepPartKind.Duct && part.Section.Rectangular && shape.Connectors.Count == 2
                && MepProject.Of(document).Flange(part.Subtype) is { } flangeSeries)
            {
                MepGeometry.AddFlanges(
                    shape.Definition, shape.Connectors, part.Section,
                    flangeSeries.Width, flangeSeries.Height);
            }
            var basePoint = shape.Connectors.Count > 0 ? shape.Connectors[0].Point : default;
            var definition = new CadBlock
            {
                Name = blockName,
                Description = "Vector MEP " + part.Kind.ToString().ToLowerInvariant(),
                Definition = shape.Definition,
                BasePoint = basePoint,
                Modified = true,
                Explodable = true,
            };
            document.Blocks.Add(definition);
            var reference = CadBlocks.Reference(definition, basePoint, 1, 1, 1, 0);
            // The description is built in the same format that TypeName parses back: title, size
            // and system separated by " · ".
            reference.Native!.Description = Describe(part, MepProject.Cached(document));
            entity.Native = reference.Native;
            entity.Source = null;
            // Part data is written to XDATA only after the new reference is attached to the
            // entity.
            CadXData.Set(document, entity.Id, "VECTORMEP", part.ToXData());
        }

        /// <summary>
        /// The draughting representation: each run as its centre axis,
        /// plus the outer edges of the insulation wrap for insulated
        /// parts, each on its own system layer.
        /// </summary>
        private static void Annotate(CadDocument document, MepPart part, MepGeometry.Shape shape)
        {
            // Reducers and tees get no axis or wrap lines.
            if (shape.Runs.Count == 0 || part.Kind is MepPartKind.Reduction or MepPartKind.Tee) return;
            var project = MepProject.Of(document);
            var system = MepSystems.Resolve(project, part.System);
            string axisLayer = MepSystems.EnsureLayer(document, project, system, MepLayerClass.Axis);
            // Components are never drawn with a wrap, even when their series is insulated.
            double thickness = part.Kind == MepPartKind.Component ? 0 : InsulationThickness(project, part);
            // A wrap layer is created only when there is insulation to draw.
            string? wrapLayer = thickness > 0 ? MepSystems.EnsureLayer(document, project, system, MepLayerClass.Insulation) : null;
            foreach (var run in shape.Runs)
            {
                Emit(run, side: 0, axisLayer);
                if (wrapLayer != null) { Emit(run, side: 1, wrapLayer); Emit(run, side: -1, wrapLayer); }
            }

            // Draws one line of a run: the axis (side 0) or a wrap edge
            // offset to either side by half the section plus the wrap.
            void Emit(MepGeometry.Run run, int side, string layer)
            {
                var points = run.Points
                    .Select(p => p.Center + p.Side * (side * (p.Half + thickness * p.Scale)))
                    .ToList();
                if (run.ArcCenter is { } centre)
                {
                    double AngleOf(CadPoint p)
                    {
                        double angle = Math.Atan2(p.Y - centre.Y, p.X - centre.X);
                        if (angle < 0) angle += 2 * Math.PI;
                        // Angles come back in [0, 2π); a value within 1e-9 of a full turn folds to
                        // 0, so a point on the positive x side never reads as 2π.
                        return angle > 2 * Math.PI - 1e-9 ? 0 : angle;
                    }

                    double radius = new CadPoint(points[0].X - centre.X, points[0].Y - centre.Y, 0).Length;
                    double start = AngleOf(points[0]);
                    double end = AngleOf(points[^1]);
                    // The arc is stored counter-clockwise from start to end, so a clockwise run
                    // has its start and end swapped.
                    if (!run.CounterClockwise) (start, end) = (end, start);
                    // A degenerate radius falls through to the straight-segment path below instead
                    // of emitting a zero-size arc.
                    if (radius > 1e-6)
                    {
                        Add(new CadEntity
                        {
                            Kind = EntityKind.Arc,
                            Center = new CadPoint(centre.X, centre.Y, points[0].Z),
                            Radius = radius,
                            StartAngle = start,
                            EndAngle = end,
                        }, layer);
                        return;
                    }
                }
                for (int i = 0; i + 1 < points.Count; i++)
                    Add(new CadEntity { Kind = EntityKind.Line, Points = new List<CadPoint> { points[i], points[i + 1] } }, layer);
            }

            void Add(CadEntity entity, string layer)
            {
                entity.Layer = layer;
                entity.Color = null;
                entity.LineType = null;
                shape.Definition.Parts.Add(entity);
            }
        }

        /// <summary>
        /// Nominal wrap thickness for a part: the thickness of its
        /// insulation series, or 0 when it has none.
        /// </summary>
        public static double InsulationThickness(MepProject project, MepPart part)
        {
            if (part.Insulation.Length > 0)
                return project.Insulation.FirstOrDefault(s => s.Code.Equals(part.Insulation, StringComparison.OrdinalIgnoreCase))?.Thickness ?? 0;
            return 0;
        }

        /// <summary>
        /// Re-runs the model shape for a part's current size, rewrites the
        /// entity and clears its hide flag. False when the shape cannot be
        /// rebuilt from the part.
        /// </summary>
        public static bool Reshape(CadDocument document, CadEntity entity, MepPart part)
        {
            var shape = ShapeOf(document, part, entity);
            if (shape == null) return false;
            Rebuild(document, entity, part, shape);
            // Setting the value to null clears the hide flag.
            CadXData.Set(document, entity.Id, "VECTORMEPHIDE", null);
            return true;
        }

        /// <summary>
        /// The real tee, drawn along its two main-run ends - a wye
        /// between them when its outlets are raked - with one more branch
        /// for the fourth mouth of a four-mouth tee.
        /// </summary>
        internal static MepGeometry.Shape? TeeShape(IReadOnlyList<MepConnector> k, string subtype)
        {
            // The mouth's own rotation where it has one, else the default
            // up for its axis.
            CadPoint up(MepConnector n, CadPoint along)
                => n.Rectangular && n.Up != default ? n.Up : MepGeometry.DefaultUp(along);
            var axis = CadVector.Normalize(k[1].Point - k[0].Point);
            var centre = (k[0].Point + k[1].Point) * 0.5;
            double turned = CadVector.Dot(k[2].Direction, axis);
            var type = MepGeometry.TeeKindOf(subtype, out int shoe);
            if (type != MepTeeType.Shoe)
                shoe = Math.Abs(turned) > 0.1 ? Math.Sign(turned) : 0;
            // A plain tee with a raked branch is drawn as the angled (wye) kind.
            if (type == MepTeeType.Square && shoe != 0) type = MepTeeType.Angled;

            // This is the branch direction with its component along the main run removed, so the
            // branch leaves square to the run.
            var radial = CadVector.Normalize(k[2].Direction - axis * turned);
            double branchLength = CadVector.Dot(k[2].Point - centre, radial);
            var shape = MepGeometry.Tee(
                k[0].Point, k[1].Point, k[0].Section, up(k[0], axis), radial, k[2].Section, shoe, type,
                branchLength > 1.0 ? branchLength : null);
            if (k.Count < 4) return shape;
            // The fourth mouth uses the same projection, so it also leaves square to the main run.
            var across = CadVector.Normalize(k[3].Direction - axis * CadVector.Dot(k[3].Direction, axis));
            double acrossLength = CadVector.Dot(k[3].Point - centre, across);
            return MepGeometry.WithBranch(
                shape, k[0].Point, k[1].Point, k[0].Section, up(k[0], axis), across, k[3].Section,
                MepGeometry.TeeFor(k[0].Section, k[3].Section),
                acrossLength > 1.0 ? acrossLength : null);
        }

        /// <summary>
        /// The shape a part's size calls for, rebuilt from its own stored
        /// ends and section: a run or component between its two ends, a
        /// reducer, a tee along its main-run ends plus its branches, an
        /// outlet from its mouth, a cap or cover from its end and a bend
        /// from its two ends. Null where the geometry cannot be rebuilt
        /// from the part alone, such as a bend whose ends point the same
        /// way.
        /// </summary>
        public static MepGeometry.Shape? ShapeOf(CadDocument document, MepPart part, CadEntity? entity)
        {
            CadPoint up(MepConnector d, CadPoint along)
                => d.Rectangular && d.Up != default ? d.Up : MepGeometry.DefaultUp(along);
            // The part's series sets the modes the shape is made in.
            using var _ = MepGeometry.ModeFor(MepProject.Of(document).Series(part.Series));
            var k = part.Connectors;
            MepGeometry.Shape? result = null;
            switch (part.Kind)
            {
                case MepPartKind.Duct:
                    if (k.Count == 2)
                    {
                        var axis = CadVector.Normalize(k[1].Point - k[0].Point);
                        result = MepGeometry.Duct(k[0].Point, k[1].Point, k[0].Section, up(k[0], axis));
                    }
                    break;
                case MepPartKind.Reduction:
                    if (k.Count == 2)
                    {
                        // The reducer runs away from its first end's mouth,
                        // or along its ends where that mouth has no direction.
                        var toward = k[0].Direction.Length3D > 0.5
                            ? -CadVector.Normalize(k[0].Direction)
                            : (k[1].Point - k[0].Point).Length3D > 1e-6
                                ? CadVector.Normalize(k[1].Point - k[0].Point)
                                : k[1].Direction;
                        // This projects the ends' gap onto the run direction. Any part of the gap
                        // off that line becomes the lateral offset passed below, and the offset is
                        // passed only when it exceeds 1e-6.
                        double length = CadVector.Dot(k[1].Point - k[0].Point, toward);
                        var apex = k[0].Point + toward * length;
                        var offset = k[1].Point - apex;
                        result = MepGeometry.Reduction(
                            k[0].Point, apex, k[0].Section, k[1].Section,
                            up(k[0], toward), 0, toward,
                            offset.Length3D > 1e-6 ? offset : null);
                    }
                    break;
                case MepPartKind.Component:
                    if (k.Count == 2)
                    {
                        var axis = CadVector.Normalize(k[1].Point - k[0].Point);
                        result = MepGeometry.Component(k[0].Point, k[1].Point, k[0].Section, up(k[0], axis), part.Subtype, MepSymbols.Resolve(document, entity, part));
                    }
                    break;
                case MepPartKind.Tee:
                    if (k.Count is 3 or 4)
                        result = TeeShape(k, part.Subtype);
                    break;
                case MepPartKind.Outlet:
                    if (k.Count == 2)
                    {
                        var plunge = k[1].Direction;
                        var jack = MepGeometry.TeeKindOf(part.Subtype, out int direction);
                        // A shoe outlet lines up with the run it sits on;
                        // the others keep the plan x axis.
                        var side = jack != MepTeeType.Shoe
                            ? CadVector.UnitX
                            : HostAxis(document, entity ?? new CadEntity(), k[0].Point, part.System)
                              ?? MepGeometry.PlanSideOf(plunge) ?? CadVector.UnitX;
                        result = MepGeometry.OutletFromMouth(k[0].Point, k[1].Point, plunge, k[1].Section, up(k[1], plunge), jack, side, direction);
                    }
                    break;
                case MepPartKind.Cap:
                case MepPartKind.Cover:
                    if (k.Count == 1)
                        result = MepGeometry.Cap(k[0].Point, -k[0].Direction, k[0].Section, up(k[0], -k[0].Direction));
                    break;
                case MepPartKind.Bend:
                    // The bend's apex lies where the axes of its two ends meet.
                    if (k.Count == 2)
                    {
                        var from = -k[0].Direction;
                        var to = k[1].Direction;
                        // The dot product is clamped so rounding just past ±1 can't make Acos
                        // return NaN.
                        double angle = Math.Acos(Math.Clamp(CadVector.Dot(from, to), -1, 1));
                        // A straight-through or fully reversed pair has no meeting point; the
                        // cosine above would be 0 or infinite, so no bend is built.
                        if (angle < 1e-6 || angle > Math.PI - 1e-6) break;
                        // The two ends form an isosceles triangle with the apex. The chord divided
                        // by 2·cos(angle/2) gives the distance from each end to the apex. For
                        // example, a 90° turn with a chord of 141.42 gives 141.42 / (2 · 0.7071) =
                        // 100.
                        double offset = (k[1].Point - k[0].Point).Length3D
                                         / (2 * Math.Cos(angle / 2));
                        var apex = k[0].Point + from * offset;
                        result = MepGeometry.Bend(apex, from, to, k[0].Section,
                            up(k[0], from), offset / Math.Tan(angle / 2));
                    }
                    break;
            }
            if (result == null) return null;
            // The new connectors keep the system each old end belonged to.
            for (int i = 0; i < result.Connectors.Count && i < k.Count; i++)
                result.Connectors[i] = result.Connectors[i] with { System = k[i].System };
            return result;
        }

        /// <summary>
        /// Where the run passes beneath an outlet's mouth: the first
        /// other duct of the same system whose axis the mouth's centre
        /// lands on (within 1 unit), as its unit axis.
        /// </summary>
        internal static CadPoint? HostAxis(CadDocument document, CadEntity outlet, CadPoint point, string system)
        {
            // Document order decides the result, so the first matching duct wins.
            foreach (var entity in document.Entities)
            {
                if (ReferenceEquals(entity, outlet)) continue;
                var other = MepPart.Read(document, entity);
                if (other == null || other.Kind != MepPartKind.Duct) continue;
                if (!other.System.Equals(system, StringComparison.OrdinalIgnoreCase)) continue;
                var ends = other.Ends(entity).ToList();
                if (ends.Count != 2) continue;
                var axis = ends[1].Point - ends[0].Point;
                double length = CadVector.Dot(axis, axis);
                // Ducts shorter than 1 unit (squared length under 1) are skipped; this also avoids
                // dividing by zero below.
                if (length < 1) continue;
                double along = CadVector.Dot(point - ends[0].Point, axis) / length;
                // The foot of the perpendicular must lie strictly between the two ends, so a mouth
                // exactly on an end doesn't count.
                if (along <= 0 || along >= 1) continue;
                var foot = ends[0].Point + axis * along - point;
                if (foot.Length3D <= 1.0) return CadVector.Normalize(axis);
            }
            return null;
        }

        /// <summary>
        /// The text shown for a part: the type title, the size (for an
        /// electrical part its name or detail instead) and the system.
        /// </summary>
        public static string Describe(MepPart part, MepProject? project = null)
        {
            // Electrical parts have no section; they show their name.
            if (part.Kind == MepPartKind.Electrical)
                return $"Vector MEP {TypeTitle(TypeCode(part, project), part.Name)} · "
                       + $"{(part.Name.Length > 0 ? part.Name : part.Subtype)} · {part.System}";

            return $"Vector MEP {TypeTitle(TypeCode(part, project), part.Name)} · {part.Section.Text} · {part.System}";
        }

        /// <summary>Short catalogue code for XDATA/list ("DUCT", "PIPEBEND", "TRAYTEE").</summary>
        public static string TypeCode(MepPart part, MepProject? project = null)
        {
            string catalogue = BaseCode(part);
            // Only runs and their fittings take a carrier or pipe prefix,
            // and only when the project is known.
            if (project == null
                || part.Kind is not (MepPartKind.Duct or MepPartKind.Bend or MepPartKind.Reduction
                    or MepPartKind.Tee or MepPartKind.Outlet or MepPartKind.Cap))
                return catalogue;
            // A plain run is the prefix alone; fittings keep their own
            // word after it.
            string word = part.Kind == MepPartKind.Duct ? "" : catalogue;
            if (MepCommonParts.IsCarrier(project, part))
                return MepCommonParts.CarrierOf(project, part) switch
                {
                    MepCarrier.Ladder => "LADDER" + word,
                    MepCarrier.Trunking => "TRUNKING" + word,
                    MepCarrier.Conduit => "CONDUIT" + word,
                    _ => "TRAY" + word,
                };
            // Pipe series and anything on a water system carry the PIPE prefix.
            if (project.Series(part.Series)?.Pipe == true
                || (project.System(part.System) is { } system && MepSystemTypes.IsWater(system.Type)))
                return "PIPE" + word;
            return catalogue;
        }

        /// <summary>
        /// The bare catalogue code for a part's family and fitting, before
        /// the carrier or pipe prefix goes in front of it.
        /// </summary>
        private static string BaseCode(MepPart part) => part.Kind switch
        {
            MepPartKind.Reduction => "REDUCER",
            MepPartKind.Terminal => part.Subtype == "Radiator" ? "RADIATOR" : "TERMINAL",
            MepPartKind.Component => part.Subtype.Length > 0 ? part.Subtype.ToUpperInvariant() : "COMPONENT",
            MepPartKind.Plate when part.Subtype.StartsWith("Box", StringComparison.Ordinal) => "BOX",
            // The catalogue word is the detail itself ("DISTRIBUTIONBOARD");
            // only a part read back without its detail keeps the product.
            MepPartKind.Electrical => part.Subtype.Length > 0 ? part.Subtype.ToUpperInvariant() : "ELECTRICAL",
            _ => part.Kind.ToString().ToUpperInvariant(),
        };

        /// <summary>
        /// The readable type title for a code: a carrier-prefixed fitting
        /// splits as "Cable Tray Bend", "Cable Ladder Reducer"; the rest
        /// read as their plain name.
        /// </summary>
        public static string TypeTitle(string code, string name = "")
        {
            foreach ((string prefix, string carrier) in new[]
            {
                ("PIPE", "Pipe"),
                ("TRAY", "Cable Tray"), ("LADDER", "Cable Ladder"),
                ("TRUNKING", "Cable Trunking"), ("CONDUIT", "Conduit"),
            })
                if (code.StartsWith(prefix, StringComparison.Ordinal)
                    && (code.Length == prefix.Length || code[prefix.Length..] is "BEND"
                        or "REDUCER" or "TEE" or "OUTLET" or "CAP"))
                    return code.Length == prefix.Length ? carrier : carrier + " " + BaseTitle(code[prefix.Length..], name);
            return BaseTitle(code, name);
        }

        private static string BaseTitle(string code, string name = "") => code switch
        {
            "SUPPORT" => "Hanger",
            "DUCT" => "Duct",
            "BEND" => "Bend",
            "REDUCER" => "Reducer",
            "TEE" => "Tee",
            "OUTLET" => "Outlet",
            "PLATE" => "Fork Plate",
            "NODE" => "Connection Node",
            "TERMINAL" => "Air Terminal",
            "RADIATOR" => "Radiator",
            "DAMPER" => "Damper",
            "FIREDAMPER" => "Fire Damper",
            "SILENCER" => "Silencer",
            "FILTER" => "Filter",
            "OPENEND" => "Open End",
            // Equipment shows its own name where it has one.
            "DEVICE" => name.Length > 0 ? name : "Equipment",
            "CAP" => "End Cap",
            "COVER" => "Cleaning Cover",
            "BOX" => "Distribution Box",
            "COMPONENT" => "Damper",
            // Electrical parts title as their catalogue label.
            "SWITCHBOARD" => "Switchboard",
            "LUMINAIRE" => "Luminaire",
            "SOCKET" => "Socket Outlet",
            "SWITCH" => "Switch",
            "POWERDEVICE" => "Power Consumer",
            "DETECTOR" => "Detector",
            "DATAOUTLET" => "Data Outlet",
            "HOST" => "Rack",
            "ELECTRICAL" => "Electrical Device",
            "CABLE" => "Cable",
            "CIRCUIT" => "Circuit",
            "BOARDAREA" => "Switchboard Area",
            "PACKET" => "Cable Packet",
            _ => "Part",
        };

        /// <summary>
        /// Reads the type title back out of a placed Vector MEP part:
        /// from its block name ("VM$" prefix, type code, random suffix)
        /// as "Vector MEP" plus the title, else from the leading field of
        /// its description. Null for an entity that was never a Vector
        /// MEP part.
        /// </summary>
        public static string? TypeName(CadEntity entity)
        {
            var native = entity.Native;
            if (native == null) return null;
            string name = native.Definition.Name;
            if (name.StartsWith(BlockPrefix, StringComparison.Ordinal))
            {
                var parts = name.Split('$');
                // A name that starts with "VM$" but lacks a suffix falls through to the
                // description check.
                if (parts.Length >= 3)
                    return "Vector MEP " + TypeTitle(parts[1]);
            }
            if (native.Description.StartsWith("Vector MEP ", StringComparison.Ordinal))
            {
                // The description's first field is the type.
                int separator = native.Description.IndexOf(" · ", StringComparison.Ordinal);
                // A description with no separator is returned whole.
                return separator > 0 ? native.Description[..separator] : native.Description;
            }
            return null;
        }

        /// <summary>
        /// A connector's own up direction where it is rectangular and has
        /// one, else the default up for the given axis.
        /// </summary>
        internal static CadPoint UpOf(MepConnector connector, CadPoint along)
            => connector.Rectangular && connector.Up != default ? connector.Up : MepGeometry.DefaultUp(along);
    }
}
