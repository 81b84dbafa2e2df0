using System.Diagnostics;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;
using MitaNia.Core;

using Entity = ACadSharp.Entities.Entity;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        /// <summary>
        /// The state Convert's helpers share while one entity is converted: the
        /// entity, its frame, resolved layer and colour, nesting depth and inherited colour.
        /// Convert enters a new scope for each entity and restores the enclosing one when it
        /// returns, so a nested block or proxy conversion leaves its parent's state intact.
        /// </summary>
        private ConversionState current = null!;
        private Frame frame => current.frame;
        private string layer => current.layer;
        private string? color => current.color;
        private Entity entity => current.entity;
        private int depth => current.depth;
        private readonly Stopwatch stage = Stopwatch.StartNew();
        /// <summary>
        /// When set, only plain solid fills are imported as hatch blocks; pattern and gradient
        /// hatches keep their boundaries only. No load option sets it, so every filled style is
        /// tried as a block.
        /// </summary>
        private readonly bool _solidHatchesOnly;

        private Scope Enter(Entity entity, Frame frame, string layer, string? color, int depth, string? inheritedColor)
        {
            ConversionState previous = current;
            current = new ConversionState { importer = this, entity = entity, frame = frame, layer = layer, color = color, depth = depth, inheritedColor = inheritedColor };
            return new Scope(this, previous);
        }

        private readonly struct Scope(Importer owner, ConversionState previous) : IDisposable
        {
            public void Dispose() => owner.current = previous;
        }

        // The helpers Convert calls with its entity, frame, layer and colour: these are the values
        // its scope holds, so each one works through the current scope.
        private CadEntity Create(Entity entity, string layer, string? color, EntityKind kind) => Entity(kind);

        private static CadPoint ToPoint(Frame frame, XYZ point)
        {
            XYZ world = frame.Apply(point);
            return new CadPoint(world.X, world.Y, world.Z);
        }

        private void Add(CadEntity item) => Store(item);

        private void AddPath(Entity entity, Frame frame, string layer, string? color, IEnumerable<XYZ> points, bool closed, string? issue)
            => Line(points, closed, issue);

        private void Extrude(CadEntity item, XYZ extrusion) => DrawMesh(item, extrusion);

        private void AddArc(Entity entity, Frame frame, string layer, string? color, XYZ center, XYZ normal, double radius, double start, double end, bool circle, double thickness)
            => current.ImportArc(center, normal, radius, start, end, circle, thickness);

        private void AddText(Entity entity, Frame frame, string layer, string? color, XYZ location, double height, double rotation, string text, XYZ normal)
            => Text(location, height, rotation, text, normal);

        private void Text(XYZ at, double height, double rotation, string value, XYZ normal)
            => current.ImportText(at, height, rotation, value, normal);

        private void AddMText(Entity entity, Frame frame, string layer, string? color, MText text) => current.ImportMText(text);

        private void AddLabel(Entity entity, Frame frame, string layer, string? color, XYZ position, double height, double rotation, string text)
            => Text(position, height, rotation, text);

        private void AddHatch(Entity entity, Frame frame, string layer, string? color, Hatch hatch) => current.ImportHatch(hatch);

        private void AddAlignedDimension(Entity entity, Frame frame, string layer, string? color, DimensionAligned dimension, bool rotated)
            => Aligned(dimension, rotated);

        private void AddDimension(Entity entity, Frame frame, string layer, string? color, Dimension dimension, string? reason)
            => Immersive(dimension, reason!);

        private bool ProxyGeometryDisplay(Entity entity, Frame frame, string layer, string? color) => current.ReplayProxyGeometry();

        /// <summary>
        /// The base point of a native object without a readable one of its own: the first point
        /// of its parts placed in the world, or the origin when it has none.
        /// </summary>
        private static CadPoint BasePointFromWorldGeometry(CadNativeObject native)
            => native.WorldParts().SelectMany(part => part.Points.Count > 0 ? part.Points : [part.Center]).FirstOrDefault();

        /// <summary>
        /// A point in the coordinates of a plane frame: its components along the frame's axes.
        /// </summary>
        internal static XYZ ToOcs(XYZ point, Frame ocs) => new(Dot(point, ocs.X), Dot(point, ocs.Y), Dot(point, ocs.Z));

        /// <summary>Time and allocation at the last mark of a profiled stage.</summary>
        private struct Checkpoint
        {
            public long ticks;
            public long bytes;
        }

        /// <summary>The plane of a three-point arc while its angles are measured.</summary>
        internal struct ArcPlane
        {
            public Frame ocs;
        }

        internal sealed partial class ConversionState
        {
            public Importer importer = null!;
            public Entity entity = null!;
            public Frame frame;
            public string layer = "0";
            public string? color;
            public int depth;
            public string? inheritedColor;
        }
    }

    /// <summary>The point flattened to a 2D library point, as hatch seed points are stored.</summary>
    private static XY ToXY(this CadPoint point) => new(point.X, point.Y);

    /// <summary>The block-occurrence counts shared by the helpers of one pass.</summary>
    private struct BlockOccurrences
    {
        public IEnumerable<CadEntity> entities;
        public Dictionary<ulong, int>? occurrences;
    }

    /// <summary>The record an entry writer adds to.</summary>
    private struct RecordWriter
    {
        public XRecord record;
    }

    /// <summary>The document whose class table the class helpers fill.</summary>
    private struct ClassRegistry
    {
        public ACadSharp.CadDocument native;
    }

    /// <summary>The vertices of the mesh being written.</summary>
    private struct MeshVertices
    {
        public IReadOnlyList<CadPoint> vertices;
    }

    /// <summary>The face of the mesh being written: vertex entries with their edge visibility.</summary>
    private struct MeshFace
    {
        public int[] face;
    }

    /// <summary>The edge entries of the face being written.</summary>
    private struct FaceEdges
    {
        public int[] piece;
    }
}
