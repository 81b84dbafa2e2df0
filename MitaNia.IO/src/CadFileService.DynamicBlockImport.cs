/*
 * Turns a block record's dynamic-block data into a CadDynamicBlock and offers a few related
 * helpers. ReadDynamicBlock45 uses the result of ReadDynamic45 when there is one; otherwise it
 * decodes the record's evaluation graph through ImportGraph45. In both cases the block's invisible
 * entities are converted by InvisibleParts45 and stored as hidden parts. ImportGraph45 makes three
 * passes: parameters from graph nodes, then actions tied to those parameters through graph edges,
 * then each visibility state's hidden element names. Hidden parts are numbered after the
 * definition's own parts, so the part positions used by visibility ids stay consistent. The
 * remaining helpers turn a matrix into a frame, look up a layer's colour and order entities by the
 * block's sort table.
 */
using System.Dynamic;

using System.Buffers.Binary;


using System.Numerics;


using System.Runtime.InteropServices;



using ACadSharp;

using ACadSharp.Attributes;

using ACadSharp.Entities;

using ACadSharp.Header;

using ACadSharp.IO;

using ACadSharp.Blocks;

using ACadSharp.Tables;

using ACadSharp.XData;

using CSUtilities.Text;

using CSMath;

using MitaNia.Core;



namespace MitaNia.IO;



public static partial class CadFileService

{

    private sealed partial class Importer

    {

        private Dictionary<ulong, int> index = null!;

        private Dictionary<int, CadBlockParameter> byNode = null!;

        private List<ACadSharp.Objects.Evaluations.EvaluationGraph.Node> nodes = null!;

        private CadDynamicBlock dynamic = null!;

        /// <summary>
        /// Matches the layer name case-insensitively and takes the first match; an unknown layer
        /// gives null.
        /// </summary>
        private string LayerColor(string layer) => _document.Layers.FirstOrDefault(l => l.Name.Equals(layer, StringComparison.OrdinalIgnoreCase))?.Color;

        /// <summary>
        /// Each axis is built by mapping the unit axis point and subtracting the mapped origin,
        /// which removes the translation. Rotation and scale stay in the axis. For a pure
        /// translation by (5,0,0), the origin maps to (5,0,0) and X to (6,0,0), so the X axis is
        /// (1,0,0).
        /// </summary>
        private static Frame FrameOf106(Matrix4 matrix)
        {
            XYZ origin = matrix * XYZ.Zero;
            return new Frame(matrix * XYZ.AxisX - origin, matrix * XYZ.AxisY - origin,
                matrix * XYZ.AxisZ - origin, origin);
        }

        /// <summary>
        /// Returns two parallel lists in the same order, so handles[i] is the source handle of
        /// parts[i]. ImportGraph45 relies on that pairing to give hidden parts their positions.
        /// </summary>
        private (List<CadEntity> Parts, List<ulong> Handles) InvisibleParts45(BlockRecord record)
        {
            List<CadEntity> parts = [];
            List<ulong> handles = [];
            foreach (var source in record.Entities)
            {
                // Attribute definitions and visible entities are skipped, so only invisible
                // geometry becomes a hidden part.
                if (source is AttributeDefinition || !source.IsInvisible)
                    continue;
                CadEntity part = null;
                // The invisible flag is cleared only while the entity is converted. The finally
                // block restores it on every exit, including the continue and any exception.
                source.IsInvisible = false;
                try
                {
                    if (NativeReason(source) is null)
                    {
                        // Conversion uses the identity frame and BYBLOCK colour. One captured
                        // result is used directly and zero results drop the entity. Any larger
                        // count falls through to a native entity below.
                        var captured = Capture(() => Convert(source, Frame.Identity, null, "BYBLOCK", 0), out _, out _);
                        if (captured.Count == 1)
                            part = captured[0];
                        else if (captured.Count == 0)
                            continue;
                    }
                    part ??= NativeEntity(source, source.Layer?.Name ?? "0",
                        ColorOf(source, "BYBLOCK"));
                }
                finally { source.IsInvisible = true; }
                // Converted parts that have no source link get one from the entity handle and
                // their geometry and property signatures. Native parts are left without one.
                if (part.Source is null && part.Kind != EntityKind.Native)
                    part.Source = new CadSourceLink(source.Handle,
                        CadSourceSignature.Geometry(part), CadSourceSignature.Properties(part), null);
                parts.Add(part);
                handles.Add(source.Handle);
            }
            return (parts, handles);
        }
        
        /// <summary>
        /// Returns null when neither ReadDynamic45 nor the evaluation graph yields anything.
        /// </summary>
        internal CadDynamicBlock ReadDynamicBlock45(BlockRecord record, CadNativeDefinition definition)
        {
            CadDynamicBlock block = ReadDynamic45(record);
            ACadSharp.Objects.Evaluations.EvaluationGraph graph = null;
            try
            {
                // The graph is read only when ReadDynamic45 found nothing. Records whose graph
                // cannot be read throw these two exception types, which are caught so that graph
                // stays null.
                graph = block is null ? record.EvaluationGraph : null;
            }
            catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException)
            {
            }
            if (block is null && graph is null)
                return null;
            // Hidden variants cannot contribute geometry while dormant. Append them after
            // every visible/native definition part so existing visibility masks remain valid,
            // then install concrete per-variant masks once the evaluation graph is decoded.
            var (hidden, hiddenHandles) = InvisibleParts45(record);
            if (block is not null)
            {
                block.HiddenParts = hidden;
                return block;
            }
            return ImportGraph45(graph, definition, hidden, hiddenHandles);
        }

        private static CadDynamicBlock ImportGraph45(ACadSharp.Objects.Evaluations.EvaluationGraph graph,
            CadNativeDefinition definition, List<CadEntity> hiddenParts, List<ulong> hiddenHandles)
        {
            // Part positions in index give every visible definition part its own position i.
            // Hidden parts are numbered from Parts.Count on: with 3 definition parts and 2 hidden
            // ones, the hidden parts get positions 3 and 4.
            var reader = new DynamicGraphReader { dynamic = new() { HiddenParts = hiddenParts } };
            reader.index = [];
            for (int i = 0; i < definition.Parts.Count; i++)
            {
                var part = definition.Parts[i];
                // A zero handle means the part has no source, so it is left out of the lookup.
                var handle = part.Source?.Handle ?? part.Native?.SourceHandle ?? 0;
                // TryAdd lets the first part with a given handle win.
                if (handle != 0)
                    reader.index.TryAdd(handle, i);
            }
            for (int i = 0; i < hiddenHandles.Count; i++)
                reader.index.TryAdd(hiddenHandles[i], definition.Parts.Count + i);
            reader.nodes = graph.Nodes.ToList();
            reader.byNode = [];
            List<(CadVisibilityState State, HashSet<ACadSharp.Objects.Evaluations.EvaluationExpression> Expressions)> states = [];
            // Maps each parameter and action expression to its name. Expressions are compared by
            // reference, so distinct but equal objects stay separate.
            Dictionary<ACadSharp.Objects.Evaluations.EvaluationExpression, string> value = new(ReferenceEqualityComparer.Instance);
            static CadPoint P(XYZ avg) => new(avg.X, avg.Y, avg.Z);
            for (int index = 0; index < reader.nodes.Count; index++)
            {
                var expression = reader.nodes[index].Expression;
                if (expression is null) continue;
                CadBlockParameter parameter = null;
                switch (expression)
                {
                    case ACadSharp.Objects.Evaluations.BlockVisibilityParameter visibility:
                        parameter = new() { Type = "Visibility", Name = reader.Label(visibility, "Visibility"), Label = visibility.Label ?? "",
                            Description = visibility.Description ?? "", Base = P(visibility.Location), End = P(visibility.Location) };
                        IReadOnlyList<Guid> members = reader.Entities(visibility.Entities);
                        // These are the ids of the hidden-part positions, i.e. the members that
                        // are invisible in the stored definition.
                        HashSet<Guid> selected = Enumerable.Range(definition.Parts.Count, hiddenParts.Count).Select(CadDynamicBlocks.IndexId).ToHashSet();
                        foreach (var source in visibility.States.Values)
                        {
                            HashSet<Guid> shown = [.. reader.Entities(source.Entities)];
                            CadVisibilityState state = new()
                            {
                                Name = source.Name ?? reader.dynamic.UniqueStateName(),
                                Hidden = members.Where(id => !shown.Contains(id)).ToList()
                            };
                            reader.dynamic.States.Add(state);
                            // The state's own expression set is kept for the final pass, which
                            // works out the state's hidden parameters and actions.
                            states.Add((state, source.Expressions.Where(e => e is not null).ToHashSet<ACadSharp.Objects.Evaluations.EvaluationExpression>(ReferenceEqualityComparer.Instance)));
                            // Seed the current state from whichever hide-set matches the parts
                            // that are invisible in the definition.
                            if (reader.dynamic.CurrentState.Length == 0 &&
                                state.Hidden.ToHashSet().SetEquals(members.Intersect(selected)))
                                reader.dynamic.CurrentState = state.Name;
                        }
                        // When no state's hide-set matches the definition, the first state is
                        // used.
                        if (reader.dynamic.CurrentState.Length == 0 && reader.dynamic.States.Count > 0)
                            reader.dynamic.CurrentState = reader.dynamic.States[0].Name;
                        break;
                    case ACadSharp.Objects.Evaluations.BlockLinearParameter linear:
                        parameter = new() { Type = "Linear", Name = reader.Label(linear, "Distance"), Label = linear.Label ?? "",
                            Base = P(linear.FirstPoint), End = P(linear.SecondPoint),
                            Offset = double.IsFinite(linear.LabelOffset) ? linear.LabelOffset : 0 };
                        ApplyValueSet(parameter, linear.ValueSet);
                        break;
                    case ACadSharp.Objects.Evaluations.BlockPolarParameter polar:
                        parameter = new() { Type = "Polar", Name = reader.Label(polar, "Polar"), Label = polar.Label ?? "", Base = P(polar.FirstPoint), End = P(polar.SecondPoint) };
                        ApplyValueSet(parameter, polar.DistanceValueSet);
                        break;
                    case ACadSharp.Objects.Evaluations.BlockXYParameter xy:
                        parameter = new() { Type = "XY", Name = reader.Label(xy, "XY"), Label = xy.LabelX ?? "", Base = P(xy.FirstPoint), End = P(xy.SecondPoint) };
                        break;
                    case ACadSharp.Objects.Evaluations.BlockFlipParameter flip:
                        parameter = new() { Type = "Flip", Name = reader.Label(flip, "Flip state"), Label = flip.Label ?? "", Base = P(flip.FirstPoint), End = P(flip.SecondPoint) };
                        break;
                    case ACadSharp.Objects.Evaluations.BlockRotationParameter rotation:
                        parameter = new() { Type = "Rotation", Name = reader.Label(rotation, "Angle"), Label = rotation.Label ?? "", Base = P(rotation.FirstPoint), End = P(rotation.SecondPoint) };
                        parameter.Angle = parameter.Direction;
                        ApplyValueSet(parameter, rotation.ValueSet);
                        break;
                    case ACadSharp.Objects.Evaluations.BlockAlignmentParameter alignment:
                        parameter = new() { Type = "Alignment", Name = reader.Label(alignment, "Alignment"), Base = P(alignment.FirstPoint), End = P(alignment.SecondPoint) };
                        break;
                    case ACadSharp.Objects.Evaluations.BlockBasePointParameter basePoint:
                        parameter = new() { Type = "BasePoint", Name = "Base Point", Base = P(basePoint.Location), End = P(basePoint.Location) };
                        break;
                    case ACadSharp.Objects.Evaluations.BlockPointParameter point:
                        parameter = new() { Type = "Point", Name = reader.Label(point, "Position"), Label = point.Label ?? "", Base = P(point.Location), End = P(point.Location) };
                        break;
                    case ACadSharp.Objects.Evaluations.BlockLookupParameter lookup:
                        parameter = new() { Type = "Lookup", Name = reader.Label(lookup, "Lookup"), Base = P(lookup.Location), End = P(lookup.Location) };
                        break;
                }
                // Only the first Visibility and the first BasePoint parameter are registered.
                // Later ones get no node entry and no name mapping.
                if (parameter is null || (parameter.Type is "Visibility" or "BasePoint" &&
                    reader.dynamic.Parameters.Any(x => x.Type == parameter.Type)))
                    continue;
                reader.dynamic.Parameters.Add(parameter);
                // byNode is keyed by node position, which the edge lookup for actions uses to find
                // an action's parameter.
                reader.byNode[index] = parameter;
                value[expression] = parameter.Name;
            }
            for (int index = 0; index < reader.nodes.Count; index++)
            {
                if (reader.nodes[index].Expression is not ACadSharp.Objects.Evaluations.BlockAction action) continue;
                string kind = action switch
                {
                    ACadSharp.Objects.Evaluations.BlockStretchAction => "Stretch",
                    ACadSharp.Objects.Evaluations.BlockPolarStretchAction => "PolarStretch",
                    ACadSharp.Objects.Evaluations.BlockMoveAction => "Move",
                    ACadSharp.Objects.Evaluations.BlockScaleAction => "Scale",
                    ACadSharp.Objects.Evaluations.BlockRotationAction => "Rotate",
                    ACadSharp.Objects.Evaluations.BlockFlipAction => "Flip",
                    ACadSharp.Objects.Evaluations.BlockArrayAction => "Array",
                    _ => null
                };
                // Lookup actions go to reader.Action and skip the parameter and entity checks
                // below.
                if (action is ACadSharp.Objects.Evaluations.BlockLookupAction lookup)
                {
                    reader.Action(lookup);
                    continue;
                }
                if (kind is null) continue;
                int target = index;
                // The action's parameter is the first registered parameter among the nodes it
                // depends on, found by its incoming edges.
                var parameter = graph.Edges.Where(e => e.Target.Index == target)
                    .Select(e => reader.byNode.GetValueOrDefault(e.Dependency))
                    .FirstOrDefault(x => x is not null);
                // Actions without a parameter or without entities are dropped, and their
                // expression gets no name.
                if (parameter is null || action.Entities.Count == 0) continue;
                CadBlockAction next = new() { Type = kind, Parameter = parameter.Name, Name = reader.Label(action, kind), Objects = reader.Entities(action.Entities) };
                // A label position of (0,0) or one with non-finite coordinates counts as absent.
                if (double.IsFinite(action.LabelPosition.X) && double.IsFinite(action.LabelPosition.Y) &&
                    (action.LabelPosition.X != 0 || action.LabelPosition.Y != 0))
                    next.Location = P(action.LabelPosition);
                if (action is ACadSharp.Objects.Evaluations.StretchActionBase stretch && stretch.Boundary.Count > 0)
                {
                    // The stretch frame is the XY bounding box of the boundary points, with Z set
                    // to 0. For the points (0,0), (4,1) and (2,3) it runs from (0,0,0) to (4,3,0).
                    next.FrameMin = new(stretch.Boundary.Min(b => b.X), stretch.Boundary.Min(b => b.Y), 0);
                    next.FrameMax = new(stretch.Boundary.Max(b => b.X), stretch.Boundary.Max(b => b.Y), 0);
                    var frame = new ActionFrame { action = next };
                    // When only the parameter's base point is inside the frame, the base is the
                    // point being stretched.
                    if (frame.Contains(parameter.Base) && !frame.Contains(parameter.End)) next.Point = "Base";
                }
                if (action is ACadSharp.Objects.Evaluations.BlockArrayAction array)
                {
                    next.ColumnSpacing = array.ColumnOffset;
                    next.RowSpacing = array.RowOffset;
                }
                reader.dynamic.Actions.Add(next);
                value[action] = next.Name;
            }
            // Parameters and actions that no state lists are never hidden. An element listed by
            // some state is hidden in each state that does not list it. For example, if state A
            // lists a move action and state B does not, B hides that action's name.
            HashSet<ACadSharp.Objects.Evaluations.EvaluationExpression> listed = states.SelectMany(s => s.Expressions).ToHashSet<ACadSharp.Objects.Evaluations.EvaluationExpression>(ReferenceEqualityComparer.Instance);
            foreach (var (state, shown) in states)
            {
                state.HiddenElements = value.Where(e => listed.Contains(e.Key) && !shown.Contains(e.Key)).Select(e => e.Value).ToList();
            }
            // Returns null when the graph produced nothing and the record had no invisible
            // entities.
            return reader.dynamic.IsEmpty && hiddenParts.Count == 0 ? null : reader.dynamic;
        }

        /// <summary>
        /// Entities missing from the sort table sort by their own handle. Ties keep their original
        /// order. With A(10), B(20) and C(30) and a table giving C the sort handle 5, the result is
        /// C, A, B.
        /// </summary>
        internal static IReadOnlyList<ACadSharp.Entities.Entity> InDrawOrder56(BlockRecord block)
        {
            List<ACadSharp.Entities.Entity> input = block.Entities.ToList();
            var table = block.SortEntitiesTable;
            // Without a sort table the original order is kept.
            if (table is null) return input;
            Dictionary<ACadSharp.Entities.Entity, ulong> keys = new(ReferenceEqualityComparer.Instance);
            foreach (var sorter in table)
                if (sorter.Entity is { } entity)
                    keys[entity] = sorter.SortHandle;
            // A table that names no entities leaves the order unchanged.
            if (keys.Count == 0) return input;
            return input.Select((entity, index) => (entity, index, sort: keys.TryGetValue(entity, out var sort) ? sort : entity.Handle))
                .OrderBy(item => item.sort).ThenBy(item => item.index)
                .Select(item => item.entity).ToList();
        }
    }

}
