/*
 * Reads meshes from a 3D Studio binary chunk tree and writes triangles out as STL. Read
 * recursively walks chunks from the whole buffer. Container chunks are descended into. An object
 * chunk sets a shared current name and walks its remaining bytes. A mesh chunk builds one
 * CadMeshData from its vertex and face sub-chunks, tagged with the most recent name. WriteStl
 * computes each triangle's normal with CadMeshes.Normal and emits either text or the fixed binary
 * layout.
 */
namespace MitaNia.Core;

/// <summary>Autodesk/Alias .3ds — 3D Studio 4.0 binary. Chunk
/// tree; the meshes are OBJECT/POLY-MESH chunks.</summary>
public static class CadThreeDs {
    /// <summary>.3ds bytes → named meshes. Every coordinate is checked
    /// against the chunk end; a file without meshes is InvalidDataException.</summary>
    public static List<(string Name, CadMeshData Mesh)> Read(byte[] data) {
        // The first two bytes must be the 0x4D4D root id, read little-endian.
        if (data.Length < 6 || BitConverter.ToUInt16(data, 0) != 0x4D4D) {
            throw new InvalidDataException("Not a 3D Studio file.");
        }
        var result = new List<(string Name, CadMeshData Mesh)>();
        string objectName = "";
        // Local recursive walker over [start, end). It captures data, result and objectName, so
        // the name seen last is the one attached to later meshes.
        void Walk(int start, int end) {
            int position = start;
            while (position + 6 <= end) {
                ushort id = BitConverter.ToUInt16(data, position);
                int length = BitConverter.ToInt32(data, position + 2);
                // A length under 6 or one running past the parent's end stops this level silently.
                // It also guarantees that position always advances.
                if (length < 6 || position + length > end) {
                    return;
                }
                int payload = position + 6, chunkEnd = position + length;
                switch (id) {
                    case 0x3D3D or 0x4D4D:
                        Walk(payload, chunkEnd);
                        break;
                    case 0x4000: {
                        // The name is NUL-terminated. Without a NUL inside the chunk, the whole
                        // object chunk, including its mesh, is skipped.
                        int nul = Array.IndexOf(data, (byte)0, payload, chunkEnd - payload);
                        if (nul >= 0) {
                            objectName = System.Text.Encoding.ASCII.GetString(
                                data, payload, nul - payload);
                            Walk(nul + 1, chunkEnd);
                        }
                        break;
                    }
                    case 0x4100: {
                        CadMeshData mesh = new() { Kind = "POLYFACE" };
                        int inner = payload;
                        while (inner + 6 <= chunkEnd) {
                            ushort innerId = BitConverter.ToUInt16(data, inner);
                            int innerLength = BitConverter.ToInt32(data, inner + 2);
                            if (innerLength < 6 || inner + innerLength > chunkEnd) {
                                break;
                            }
                            int sub = inner + 6;
                            if (innerId == 0x4110) {
                                // Counts are 16-bit, and each loop also stops at the sub-chunk's
                                // end, so a truncated list yields fewer entries instead of reading
                                // past it.
                                int count = BitConverter.ToUInt16(data, sub);
                                sub += 2;
                                for (int i = 0; i < count && sub + 12 <= inner + innerLength; i++, sub += 12) {
                                    mesh.Vertices.Add(new CadPoint(
                                        BitConverter.ToSingle(data, sub),
                                        BitConverter.ToSingle(data, sub + 4),
                                        BitConverter.ToSingle(data, sub + 8)));
                                }
                            } else if (innerId == 0x4120) {
                                int count = BitConverter.ToUInt16(data, sub);
                                sub += 2;
                                for (int i = 0; i < count && sub + 8 <= inner + innerLength; i++, sub += 8) {
                                    int a = BitConverter.ToUInt16(data, sub);
                                    int b = BitConverter.ToUInt16(data, sub + 2);
                                    int c = BitConverter.ToUInt16(data, sub + 4);
                                    int flags = BitConverter.ToUInt16(data, sub + 6);
                                    // A clear bit 0, 1 or 2 of flags stores the bitwise complement
                                    // of a, b or c. Example: a = 5 with bit 0 clear is stored as
                                    // ~5 = −6.
                                    mesh.Faces.Add(new[] {
                                        (flags & 1) != 0 ? a : ~a,
                                        (flags & 2) != 0 ? b : ~b,
                                        (flags & 4) != 0 ? c : ~c,
                                    });
                                }
                            }
                            inner += innerLength;
                        }
                        // A mesh needs at least three vertices, one face, and every face entry,
                        // passed through CadMeshData.Vertex, below the vertex count. Otherwise it
                        // is dropped without error.
                        if (mesh.Vertices.Count >= 3 && mesh.Faces.Count > 0
                            && mesh.Faces.All(f => f.All(v => CadMeshData.Vertex(v) < mesh.Vertices.Count))) {
                            result.Add((objectName, mesh));
                        }
                        break;
                    }
                }
                // Any unrecognised id is skipped whole by jumping to its end.
                position = chunkEnd;
            }
        }
        Walk(0, data.Length);
        return result.Count == 0
            ? throw new InvalidDataException("The 3D Studio file has no meshes.") : result;
    }

    /// <summary>Invariant: STL binary (and ASCII) export. Binary: the
    /// 80-byte header, a uint count, then 50 bytes per triangle
    /// (normal, three vertices, attribute). Takes triangles, not a
    /// solid — the model holds boundaries; the caller triangulates.</summary>
    public static byte[] WriteStl(
        IReadOnlyList<(CadPoint A, CadPoint B, CadPoint C)> triangles,
        bool binary, string name) {
        static CadPoint Norm(CadPoint p, CadPoint q, CadPoint r) =>
            CadMeshes.Normal([p, q, r]);
        if (!binary) {
            var sb = new System.Text.StringBuilder($"solid {name}\n");
            foreach (var (p, q, r) in triangles) {
                var n = Norm(p, q, r);
                // Invariant culture keeps '.' as the decimal separator whatever the machine
                // locale; E6 gives six-digit scientific notation.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"  facet normal {n.X:E6} {n.Y:E6} {n.Z:E6}\n    outer loop\n");
                foreach (var v in new[] { p, q, r }) {
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                        $"      vertex {v.X:E6} {v.Y:E6} {v.Z:E6}\n");
                }
                sb.Append("    endloop\n  endfacet\n");
            }
            sb.Append($"endsolid {name}\n");
            // With ASCII encoding, non-ASCII characters in name become '?'.
            return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        }
        using var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        var header = new byte[80];
        // Padding then slicing makes the tag exactly 80 characters, so long names are truncated.
        var tag = System.Text.Encoding.ASCII.GetBytes(
            ("VectorCAD STL " + name).PadRight(80)[..80]);
        tag.CopyTo(header, 0);
        writer.Write(header);
        writer.Write((uint)triangles.Count);
        foreach (var (p, q, r) in triangles) {
            var n = Norm(p, q, r);
            // Normal plus three vertices, each as three floats: 48 bytes. With the 2-byte zero
            // attribute below, that gives the 50 bytes per triangle.
            foreach (var value in new[] { n, p, q, r }) {
                writer.Write((float)value.X);
                writer.Write((float)value.Y);
                writer.Write((float)value.Z);
            }
            writer.Write((ushort)0);
        }
        return stream.ToArray();
    }
}
