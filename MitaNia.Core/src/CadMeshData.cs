using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

/// <summary>A renderable mesh of polygon faces.
/// <para>
/// <see cref="Creases"/> assigns a crease value to edges of the same mesh. An edge is identified by the
/// two vertices it joins.
/// </para></summary>
public sealed class CadMeshData
{
   public string Kind { get; set; } = "MESH";
   public List<CadPoint> Vertices { get; set; } = new List<CadPoint>();
   public List<int[]> Faces { get; set; } = new List<int[]>();

   /// <summary>
   /// Vertex counts of a grid mesh in its two directions, with the closed flags marking which
   /// directions wrap.
   /// </summary>
   public int M { get; set; }
   public int N { get; set; }
   public bool ClosedM { get; set; }
   public bool ClosedN { get; set; }

   public int Smoothing { get; set; }

   public List<CadMeshCrease> Creases { get; set; } = new List<CadMeshCrease>();

   /// <summary>A colour per face, once any face has been given its own (SOLIDEDIT Face Color).</summary>
   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
   public List<string>? FaceColors { get; set; }

   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
   public CadSolidPrimitive Primitive { get; set; }

   /// <summary>The vertex index of an entry of <see cref="Faces"/>. A negative entry's two's-
   /// complement is the vertex index, and flags an edge that is not drawn.</summary>
   public static int Vertex(int entry) => entry >= 0 ? entry : ~entry;
   /// <summary>
   /// A negative entry is the complement of the vertex index, e.g. ~5 is -6 and marks an edge from
   /// vertex 5 that is not drawn.
   /// </summary>
   public static bool EdgeVisible(int entry) => entry >= 0;

   /// <summary>The mean of the vertices; a mesh without vertices is centred at the origin.</summary>
   [JsonIgnore]
   public CadPoint Centre => Vertices.Count == 0 ? new CadPoint() : Vertices.Aggregate(new CadPoint(), (s, p) => s + p) * (1.0 / Vertices.Count);

   /// <summary>
   /// Vertex and face lists are copied, so editing the clone's faces leaves this mesh unchanged;
   /// Primitive is shared.
   /// </summary>
   public CadMeshData Clone() => new CadMeshData
   {
      Kind = Kind,
      Vertices = Vertices.ToList(),
      Faces = Faces.Select(f => (int[])f.Clone()).ToList(),
      M = M, N = N, ClosedM = ClosedM, ClosedN = ClosedN,
      Smoothing = Smoothing,
      Creases = Creases.ToList(),
      FaceColors = FaceColors?.ToList(),
      Primitive = Primitive,
   };
}

/// <summary>One crease between two mesh vertices.</summary>
public sealed record CadMeshCrease(int A, int B, double Value);
