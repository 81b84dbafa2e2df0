/*
 * Holds the per-import state of the nested importer, plus small static helpers that convert
 * between core geometry and ACadSharp types. The helpers snap values to grids, normalize angles,
 * turn mesh face corners and edge flags into native indices, and register DXF classes in a
 * document. Several helpers take a by-reference state struct: most read from it, while the
 * instance counter fills a cache stored in it on first use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        private ACadSharp.CadDocument _source;
        private List<string> _warnings;
        private CadNativeSource _nativeSource;
        private bool _explode;
        private readonly MitaNia.Core.CadDocument _document;
        private readonly Dictionary<string, int> _issues;
        private readonly HashSet<ulong> _blockPath;
        private List<CadEntity> _target;
        private int _visited;
        private int _hatchPoints;
        private readonly List<(CadEntity Entity, List<ulong> Handles, List<CadPoint> Boundary, Hatch Pattern)> _associativeHatches;
        private Dictionary<string, int>? _trialIssues;
        private const int MaxProxyParts106 = 200000;
        private readonly ConcurrentDictionary<ulong, CadEntity[]> _fastParts56;
        private const int FastBlockMinimumParts = 64;
        private bool _displayOnly;
        private List<CadPoint> _meshVertices;
        private List<int> _meshTriangles;
        private readonly Dictionary<ulong, CadNativeDefinition> _definitions;
        internal readonly Dictionary<string, (int Count, long Ticks, long Bytes)> TypeProfile;
        private readonly Dictionary<string, int> _profileActive;
        private const int FewestSolidsPrepared92 = 16;
        private readonly ConcurrentDictionary<ACadSharp.Entities.Entity, CadNativeDefinition?> _prepared92;
    }

    /// <summary>
    /// For axis kinds other than 1, gives the nearest step count from the origin. For example,
    /// origin 10, step 2.5 and value 17 give 2.8, which rounds to 3. Math.Round rounds halves to
    /// even. Kind 1 always yields 0.
    /// </summary>
    internal static int Grid((int Kind, double Step, double Origin) axis, double value)
    {
        return axis.Kind != 1
            ? (int)Math.Round((value - axis.Origin) / axis.Step)
            : 0;
    }

    internal static CadPoint Pt(Insert block)
    {
        return new CadPoint(block.InsertPoint.X, block.InsertPoint.Y, block.InsertPoint.Z);
    }

    /// <summary>
    /// The % operator keeps the dividend's sign, so negative remainders are shifted up by 2π. For
    /// example, -π/2 becomes 3π/2, and 7 becomes about 0.717.
    /// </summary>
    internal static double Norm(double angle)
    {
        angle %= Math.PI * 2d;
        return angle < 0d ? angle + Math.PI * 2d : angle;
    }

    /// <summary>
    /// Clamps the corner index to the face's last corner, so asking for corner 3 of a triangle
    /// repeats its third vertex.
    /// </summary>
    private static XYZ NativePosition(int i, ref MeshVertices a, ref MeshFace b)
    {
        return V(
            a.vertices[MitaNia.Core.CadMeshData.Vertex(b.face[Math.Min(i, b.face.Length - 1)])]);
    }

    /// <summary>
    /// Returns a 1-based vertex index that is negated when the edge is hidden: vertex 4 gives 5 if
    /// visible and -5 if not. Indices past the piece's end give 0.
    /// </summary>
    private static short ShadePolygon(int k, ref FaceEdges a)
    {
        return k >= a.piece.Length
            ? (short)0
            : (short)(MitaNia.Core.CadMeshData.EdgeVisible(a.piece[k])
                ? MitaNia.Core.CadMeshData.Vertex(a.piece[k]) + 1
                : -(MitaNia.Core.CadMeshData.Vertex(a.piece[k]) + 1));
    }

    /// <summary>
    /// Returns null both for a missing line type and for ByLayer in any letter case.
    /// </summary>
    internal static string? Name(MLineStyle.Element element)
    {
        string? name = element.LineType?.Name;
        return name is null || name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ? null : name;
    }

    /// <summary>
    /// Builds the per-handle count of native entities with a positive source handle once, then
    /// reuses it. Handles with no entries give 0.
    /// </summary>
    private static int PlottedInstances(ulong source, ref BlockOccurrences r)
    {
        r.occurrences ??= r.entities.Where(e => e.Kind == EntityKind.Native && e.Native?.SourceHandle is > 0)
                .GroupBy(e => e.Native!.SourceHandle)
                .ToDictionary(g => g.Key, g => g.Count());
        return r.occurrences.GetValueOrDefault(source);
    }

    private static void Entry(int code, object value, ref RecordWriter r)
    {
        r.record.CreateEntry(code, value);
    }
    /// <summary>
    /// An existing class with this name is left untouched, so repeated calls do not renumber it.
    /// </summary>
    private static void EnsureClass(string name, string cpp, string application, int flags, [Optional, DefaultParameterValue(ACadVersion.AC1021)] ACadVersion version, [Optional, DefaultParameterValue((short)0)] short maintenance, ref ClassRegistry a)
    {
        if (a.native.Classes.TryGetByName(name, out var existing))
            return;
        // Numbering starts at 500; otherwise it is one above the highest number in use, so classes
        // 500 and 503 lead to 504.
        short next = (short)(a.native.Classes.Count == 0 ? 500 : a.native.Classes.Max(c => c.ClassNumber) + 1);
        a.native.Classes.AddOrUpdate(new DxfClass
        {
            DxfName = name, CppClassName = cpp, ApplicationName = application,
            ClassNumber = next, DwgVersion = version, MaintenanceVersion = maintenance,
            ItemClassId = 0x1f2, ProxyFlags = (ACadSharp.Classes.ProxyFlags)flags
        });
    }
}
