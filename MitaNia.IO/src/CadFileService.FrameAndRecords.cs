/*
 * Holds the private record types that CadFileService passes around while reading and writing CAD
 * data, plus Frame, an affine transform stored as three axis vectors and an origin. A point maps
 * to X*p.X + Y*p.Y + Z*p.Z + Origin. Frames chain through Compose, and they are built either from
 * an angle with per-axis scales or from an extrusion normal. Two layer-related types add a layer
 * subclass that keeps its dependent flag through DXF validation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;
using MitaNia.Core;
using CSMath;

namespace MitaNia.IO;

public static partial class CadFileService {
    private sealed record NativeFile(string Format, int Version, MitaNia.Core.CadDocument Document);

    private sealed record DxfHatchStyle(ulong Handle, string? Block, bool PaperSpace, int? Style);
    private sealed record HatchBoundary(List<CSMath.XYZ> Points, bool Approximated, int Generated, string? Reason = null, bool Limited = false, bool Exact = false);

    private readonly record struct Frame(CSMath.XYZ X, CSMath.XYZ Y, CSMath.XYZ Z, CSMath.XYZ Origin) {
        public static CadFileService.Frame Identity => new CadFileService.Frame(CSMath.XYZ.AxisX, CSMath.XYZ.AxisY, CSMath.XYZ.AxisZ, CSMath.XYZ.Zero);

        public double Orientation2D => CadFileService.TryPlanarOrthogonalAxes(this.X, this.Y, out var _, out var _, out var angle) ? angle : double.NaN;

        public bool IsSimilarity {
            get {
                if (!CadFileService.TryPlanarOrthogonalAxes(this.X, this.Y, out var xScale, out var yScale, out var _)) {
                    return false;
                }
                var larger = Math.Max(xScale, yScale);
                // Both scales are divided by the larger one so the 1e-8 tolerance is relative.
                // Scales 2 and 2 give 1 - 1 = 0, so the frame is a similarity; 2 and 1 give 1 -
                // 0.5, so it is not. If both scales are zero, the division yields NaN and the
                // result is false.
                return Math.Abs(xScale / larger - yScale / larger) < 1e-8;
            }
        }

        /// <summary>
        /// Transforms a direction: only the linear part is applied and Origin is ignored, so
        /// translations do not affect vectors.
        /// </summary>
        public CSMath.XYZ Vector(CSMath.XYZ p) {
            return X * p.X + Y * p.Y + Z * p.Z;
        }

        public CSMath.XYZ Apply(CSMath.XYZ p) {
            return this.Vector(p) + Origin;
        }

        /// <summary>
        /// The result applies child first and then this frame: Apply(child.Apply(p)) expands to the
        /// same axes and the origin built here.
        /// </summary>
        public CadFileService.Frame Compose(CadFileService.Frame child) {
            return new CadFileService.Frame(Vector(child.X), Vector(child.Y), Vector(child.Z), this.Apply(child.Origin));
        }

        public static CadFileService.Frame RotationScale(double angle, double sx, double sy, double sz) {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            // With angle pi/2 and sx = 2, X becomes (0, 2, 0) and Y becomes (-sy, 0, 0). Z is
            // scaled by sz only and is never rotated.
            return new CadFileService.Frame(new CSMath.XYZ(cos * sx, sin * sx, 0.0), new CSMath.XYZ(0.0 - sin * sy, cos * sy, 0.0), new CSMath.XYZ(0.0, 0.0, sz), CSMath.XYZ.Zero);
        }

        public static CadFileService.Frame Ocs(CSMath.XYZ normal) {
            double length = CadFileService.Length(normal);
            // A zero, NaN or infinite normal has no direction to build axes from, so it is
            // rejected rather than divided by.
            if (!double.IsFinite(length) || length < 1E-12) {
                throw new InvalidDataException("Invalid CAD normal.");
            }
            CSMath.XYZ z = normal * (1.0 / length);
            // Uses the 1/64 threshold of the DXF arbitrary-axis rule. When the normal is close to
            // world Z, X is taken from world Y × N; otherwise from world Z × N. For N = (0, 0, 1),
            // Y × Z gives X = (1, 0, 0) and Y = (0, 1, 0), which is the identity axes.
            CSMath.XYZ x = ((!(Math.Abs(z.X) < 0.015625) || !(Math.Abs(z.Y) < 0.015625)) ? CadFileService.Cross(CSMath.XYZ.AxisZ, z) : CadFileService.Cross(CSMath.XYZ.AxisY, z));
            x *= 1.0 / CadFileService.Length(x);
            CSMath.XYZ y = CadFileService.Cross(z, x);
            return new CadFileService.Frame(x, y, z, CSMath.XYZ.Zero);
        }
    }

    private sealed record LayerExtras37(int Version, string? Description);
    private sealed class DependentLayer37 : Layer {
        public DependentLayer37(string name) : base(name) => Flags |= LayerFlags.XrefDependent;
        /// <summary>
        /// When writing DXF, a layer whose name IsDependentLayerName37 accepts is validated under
        /// DWG rules instead, so the xref-dependent flag set in the constructor does not cause it
        /// to fail DXF validation.
        /// </summary>
        public override bool IsValid(CadFileFormat format, ACadVersion version, out IList<string> errors) =>
            base.IsValid(format == CadFileFormat.Dxf && IsDependentLayerName37(Name) ? CadFileFormat.Dwg : format, version, out errors);
    }
    private sealed partial record PlotExtras36(int Version, int Copies, bool Transparency, CadPlotStyle Style, Guid Id);

    private sealed partial class Importer {
    }
}
