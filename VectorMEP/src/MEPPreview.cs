/*
 * Builds a solid preview shape for one product variant and turns it into mesh triangles plus edge
 * lines. Shape picks a geometry builder from the class's placement mode and fills in minimum sizes
 * where the variant has zeros. Body walks the shape's parts, appending native meshes into one
 * shared vertex and index list and turning lines, circles and arcs into edge segments. Of chains
 * the two and returns null when Shape yields no shape.
 */
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Creates product previews as solid 3D geometry.
/// </summary>
public static class MepPreview
{
    /// <summary>
    /// Solid description of a product variant at its nominal size.
    /// </summary>
    public static MepGeometry.Shape? Shape(MepProject project, MepProduct product, MepProductVariant variant,
        MepSymbol? symbol = null)
    {
        MepSection PipeOf(double dn)
        {
            // A pipe series coded STEEL is preferred; if there is none, the first pipe series of
            // any code is used.
            var series = project.DuctSeries.FirstOrDefault(s => s.Pipe && s.Code == "STEEL") ??
                         project.DuctSeries.FirstOrDefault(s => s.Pipe);
            // The diameter is snapped to the series' nearest size and that size's outer diameter
            // is taken; with no pipe series or no matching size, the raw diameter is used instead.
            var pipe = series?.PipeSize(series.Nearest(dn))?.Outer;
            return MepSection.Round(pipe ?? dn);
        }

        var info = product.Info;
        // A symbol is looked up only when the caller did not pass one.
        symbol ??= MepSymbols.For(project, product, MepSymbols.GroupOf(product.Class));
        // Non-piping products without a connection size get a round section 80 smaller than their
        // width, but never below 100: width 300 gives Round(220), while width 150 or 0 gives
        // Round(100).
        var section = info.Piping
            ? PipeOf(variant.Connection)
            : variant.Section.Largest > 0
                ? variant.Section
                : MepSection.Round(Math.Max(variant.Width - 80, 100));

        switch (info.Placement)
        {
            case MepPlacement.OnEnd:
                if (product.Class == MepProductClass.Radiator)
                    return MepGeometry.Radiator(default, CadVector.UnitX, section,
                        Math.Max(variant.Length, 100), Math.Max(variant.Height, 100), Math.Max(variant.Width, 50), "");
                // Lengths of 20 or less count as missing, and the neck then defaults to 80.
                var neck = variant.Length > 20 ? variant.Length : 80;
                return MepGeometry.Terminal(new(0, 0, neck), -CadVector.UnitZ,
                    section, CadVector.UnitX, Math.Max(variant.Width, variant.Height), neck, default, symbol);
            case MepPlacement.Device:
                // For classes whose first allowed mounting is Wall, width and height swap roles: a
                // variant 80 wide and 10 high gives a device width of 20 (after the minimum) and a
                // height of 80.
                var device = new MepElectricalData
                {
                    Class = product.Class, Mounting = MepMounting.Floor, AxisX = CadVector.UnitX, AxisZ = CadVector.UnitZ,
                    Round = MepElectricalParts.IsRound(product),
                    Length = Math.Max(variant.Length, 20),
                    Width = Math.Max(info.Mountings[0] == MepMounting.Wall ? variant.Height : variant.Width, 20),
                    Height = Math.Max(info.Mountings[0] == MepMounting.Wall ? variant.Width : variant.Height, 10)
                };
                return MepElectricalParts.Shape(device, symbol, Math.Max(device.Length, device.Width), null);
            case MepPlacement.InRun:
                // The component is centred on the origin along X, so a length of 400 runs from
                // -200 to 200.
                var length = variant.Length > 0 ? variant.Length : MepGeometry.ComponentLength(info.Subtype);
                return MepGeometry.Component(new(-length / 2, 0, 0), new(length / 2, 0, 0),
                    section, CadVector.UnitZ, info.Subtype, symbol);
            default:
                // This is the only branch that returns null itself: it needs a positive diameter
                // or, failing that, a positive largest section dimension.
                var connection = variant.Connection > 0 ? variant.Connection : variant.Section.Largest;
                if (connection <= 0) return null;
                // Sanitary fixtures get smaller minimum box sizes (50, 50, 30) than other free
                // equipment (100 each).
                var sanitary = product.Class == MepProductClass.Sanitary;
                return MepCommands.EquipmentShape(project, product.Class, connection, default, CadVector.UnitX,
                    Math.Max(variant.Length, sanitary ? 50 : 100), Math.Max(variant.Width, sanitary ? 50 : 100),
                    Math.Max(variant.Height, sanitary ? 30 : 100),
                    product.Name + " " + product.Code).Item1;
        }
    }

    /// <summary>
    /// Converts a shape into preview triangles and edge lines. Parts with a native
    /// mesh contribute their triangles and the outlines of their own parts; other
    /// parts are kept as lines.
    /// </summary>
    public static MepPreviewBody? Body(MepGeometry.Shape shape)
    {
        var vertices = new List<CadPoint>();
        var indices = new List<int>();
        var edges = new List<(CadPoint a, CadPoint b)>();

        // Only two-point lines, circles and arcs become edges; every other entity kind adds
        // nothing.
        void Lines(CadEntity p)
        {
            switch (p.Kind)
            {
                case EntityKind.Line when p.Points.Count == 2:
                    edges.Add((p.Points[0], p.Points[1]));
                    break;
                case EntityKind.Circle:
                    // Circles are drawn as 24 chords in a plane parallel to XY around the centre.
                    for (var i = 0; i < 24; i++)
                    {
                        var a = 2 * Math.PI * i / 24;
                        var b = 2 * Math.PI * (i + 1) / 24;
                        edges.Add((p.Center + new CadPoint(Math.Cos(a), Math.Sin(a), 0) * p.Radius,
                            p.Center + new CadPoint(Math.Cos(b), Math.Sin(b), 0) * p.Radius));
                    }

                    break;
                case EntityKind.Arc:
                    var sweep = p.EndAngle - p.StartAngle;
                    // An end angle at or before the start wraps by a full turn, so start 3π/2 and
                    // end π/2 give a sweep of π, and equal angles give a full circle.
                    if (sweep <= 0) sweep += 2 * Math.PI;
                    // Arcs use 12 chords, however large the sweep.
                    for (var i = 0; i < 12; i++)
                    {
                        var a = p.StartAngle + sweep * i / 12;
                        var b = p.StartAngle + sweep * (i + 1) / 12;
                        edges.Add((p.Center + new CadPoint(Math.Cos(a), Math.Sin(a), 0) * p.Radius,
                            p.Center + new CadPoint(Math.Cos(b), Math.Sin(b), 0) * p.Radius));
                    }

                    break;
            }
        }

        foreach (var part in shape.Definition.Parts)
        {
            var definition = part.Native?.Definition;
            // Parts with a native definition that carries mesh vertices contribute triangles; all
            // other parts, including those without a native definition, are read as lines.
            if (definition is { MeshVertices.Count: > 0 })
            {
                // Triangle indices are local to each mesh, so they are shifted by the vertices
                // already collected: after an 8-vertex mesh, the next mesh's index 0 becomes 8.
                var offset = vertices.Count;
                vertices.AddRange(definition.MeshVertices);
                indices.AddRange(definition.MeshTriangles.Select(i => i + offset));
                // The edges come from the native definition's own parts, not from the outer part.
                foreach (var p in definition.Parts)
                    Lines(p);
            }
            else
                Lines(part);
        }

        return new(vertices, indices, edges);
    }

    /// <summary>
    /// Previews a library product directly: its shape and mesh.
    /// </summary>
    public static MepPreviewBody? Of(MepProject project, MepProduct product, MepProductVariant variant,
        MepSymbol? symbol = null)
    {
        var shape = Shape(project, product, variant, symbol);
        return shape == null ? null : Body(shape);
    }
}
