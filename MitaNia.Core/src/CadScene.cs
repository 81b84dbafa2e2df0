using System.Numerics;

namespace MitaNia.Core;

/// <summary>
/// Position, Direction and Up place the label in world space; Rgb is a packed color value.
/// </summary>
public sealed record CadSceneText(
    CadPoint Position, CadPoint Direction, CadPoint Up, double Height, string Text, int Rgb);

/// <summary>
/// Holds one block's geometry once. Instances refer to it by index and supply their own world
/// matrix.
/// </summary>
public sealed record CadSceneBlock(
    object Key,
    IReadOnlyList<CadPoint> Segments,
    IReadOnlyList<int> Groups,
    CadPoint Center,
    double Radius,
    IReadOnlyList<float> Sizes)
{
    /// <summary>Exact solid faces and their body ordinals, in block coordinates.</summary>
    public IReadOnlyList<CadPoint> PartFaces { get; init; } = Array.Empty<CadPoint>();
    /// <summary>
    /// Holds one body ordinal per exact triangle, so PartFaces must hold three points per entry
    /// here.
    /// </summary>
    public IReadOnlyList<int> PartFaceGroups { get; init; } = Array.Empty<int>();
    /// <summary>Tessellated display faces and their body ordinal, in block coordinates.</summary>
    public IReadOnlyList<CadPoint> MeshVertices { get; init; } = Array.Empty<CadPoint>();
    /// <summary>
    /// Three vertex indices per triangle. A trailing partial triple is not counted by FaceCount.
    /// </summary>
    public IReadOnlyList<int> MeshFaces { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Every tessellated triangle shares this single body ordinal.
    /// </summary>
    public int MeshGroup { get; init; }

    /// <summary>Exact and tessellated triangle count in this block.</summary>
    public int FaceCount => PartFaceGroups.Count + MeshFaces.Count / 3;

    /// <summary>One triangle in shared block coordinates with its body ordinal.</summary>
    public (CadPoint A, CadPoint B, CadPoint C, int Group) Face(int index)
    {
        // Rejects NaN and infinity in any coordinate, so bad mesh data cannot reach display math.
        static bool Good(CadPoint p) =>
            double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
        // Exact faces come first in the index space and mesh triangles follow. For example, with 4
        // exact faces, index 5 is mesh triangle 1.
        if (index < PartFaceGroups.Count)
        {
            return (PartFaces[3 * index], PartFaces[3 * index + 1],
                PartFaces[3 * index + 2], PartFaceGroups[index]);
        }

        // Converts to a mesh-local triangle start. Index 5 with 4 exact faces gives first = 3.
        int first = 3 * (index - PartFaceGroups.Count);
        int count = MeshVertices.Count;
        int a = MeshFaces[first], b = MeshFaces[first + 1], c = MeshFaces[first + 2];
        // The unsigned cast also rejects negative indices, so one comparison covers both ends of
        // the range.
        if ((uint)a >= (uint)count || (uint)b >= (uint)count || (uint)c >= (uint)count)
            return (default, default, default, MeshGroup);
        CadPoint pa = MeshVertices[a], pb = MeshVertices[b], pc = MeshVertices[c];
        return !Good(pa) || !Good(pb) || !Good(pc)
            ? (default, default, default, MeshGroup) : (pa, pb, pc, MeshGroup);
    }
}

/// <summary>World matrix for one finite block instance.</summary>
public readonly record struct CadSceneInstance(
    int Block, CadMatrix3D Matrix, int ColorBase, CadPoint Center, double Radius);
