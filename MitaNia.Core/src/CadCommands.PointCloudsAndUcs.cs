/*
 * Registers the point cloud, sheet set, surface analysis, UCS and extended-data commands of the
 * static CadCommands class, and holds the geometry helpers they share. Point cloud commands keep
 * their settings on the cloud entity itself: the clip boundary, bit fields in Transparency,
 * ImageFade and Text. The extraction commands gather points from the visible clouds through
 * CloudPoints, fit planes near a pick with FitCloudPlane, and add lines, points, images or
 * polylines built from that geometry. UCS commands build a CadUcs.Frame from picks, objects, faces
 * or the view and hand it to CadUcs.SetCurrent, with named frames handled by NamedUcs. XDATA
 * commands read and write per-application value lists through ExtendedData and SetExtendedData,
 * and PublishSheetSet renders each sheet of a set from its own drawing into one PDF.
 */
namespace MitaNia.Core;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

public static partial class CadCommands
{
    /// <summary>
    /// Adds the point cloud commands: attaching, cropping, display settings, the manager listing,
    /// and the PCEXTRACT commands that derive edges, corners, sections and centerlines from cloud
    /// points.
    /// </summary>
    private static void RegisterPointClouds(CadCommandRegistry r)
    {
        r.Add("POINTCLOUDATTACH", async c =>
        {
            // A null file from the dialog ends the command before any other prompt.
            string? file = await AskFile(c, true, "Attach Point Cloud",
                "Las|*.las|Laz|*.laz|Xyz|*.xyz|Text|*.txt|All Files|*.*"); if (file == null) return;
            // The scale is limited to 1e-9..1e9 and defaults to 1. It scales the insertion offset
            // below and is also stored in ImageFade, truncated to an int.
            double scale = await c.Scale("Specify scale factor", 1, 1e-9, 1e9);
            CadInputResult at = await c.GetPoint("Specify insertion point", default, "", false, defaultPoint: c.Variables.Get("IMAGEBASEPOINT")); if (!at.Ok) return;
            // The location is measured from IMAGEBASEPOINT and then scaled. Picking (10,5) with
            // base point (2,1) and scale 2 gives (16,8).
            CadPoint loc = (at.Point - c.Variables.GetPoint("IMAGEBASEPOINT")) * scale;
            try
            {
                // The file is read before the entity is built, so a read failure caught below
                // leaves the document unchanged. The point count and colour mode stored on the
                // entity come from this read.
                CadPointCloudData cloud = CadPointClouds.Read(file, 512);
                // The cloud is stored as a Point entity that carries its file path, which is what
                // IsCloud recognizes. Transparency holds the point count, and Text holds the
                // colour mode, followed by " smooth" and the smoothing value when smoothing is
                // non-zero.
                c.Add(new CadEntity { Kind = EntityKind.Point, Points = new List<CadPoint> { loc }, Center = loc,
                    ImagePath = file, ImageFade = (int)scale, ImagePage = "d=15", Transparency = cloud.PointCount,
                    Text = cloud.Smoothing == 0 ? cloud.ColorMode.ToString() : cloud.ColorMode + " smooth" + cloud.Smoothing }, true);
                c.Message($"{cloud.PointCount} displayed points attached; intensity and color shown."); return;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or OverflowException or UnauthorizedAccessException) { c.Message(ex.Message); }
        });
        r.Alias("-POINTCLOUDATTACH", "POINTCLOUDATTACH");
        r.Alias("POINTCLOUDINDEX", "POINTCLOUDATTACH");
        r.Add("POINTCLOUDCROP", async c =>
        {
            // Only the first selected cloud is edited. Modify is still given the whole selection,
            // with a change function that makes no further edits.
            IReadOnlyList<CadEntity> clouds = await c.SelectRequired("Select point cloud", IsCloud, false); CadEntity cloud = clouds[0];
            // A reply of None ends the command.
            CadInputResult input = await c.GetKeyword("Specify clipping boundary type [Rectang/Polygonal]", "Rectang Polygonal ORientation Delete", ""); if (input.None) return;
            // Delete removes the boundary and resets the orientation flag.
            if (input.IsKeyword("Delete")) { cloud.ClipBoundary = null; cloud.ClipInverted = false; c.Modify(clouds, _ => true); return; }
            if (input.IsKeyword("ORientation"))
            {
                CadInputResult o = await c.GetKeyword("Set clip boundary to display Inside or Outside", "Outside Inside", "Outside"); if (o.None) return;
                // Outside sets ClipInverted to true and Inside sets it to false; the boundary
                // itself is kept.
                cloud.ClipInverted = o.IsKeyword("Outside"); c.Modify(clouds, _ => true); return;
            }
            if (input.IsKeyword("Rectang"))
            {
                CadInputResult f = await c.GetPoint("Specify first corner of clipping boundary", default, "", false); if (!f.Ok) return;
                CadInputResult nextPoint = await c.GetPoint("Specify opposite corner", f.Point); if (!nextPoint.Ok) return;
                // Min and Abs normalize the corners whichever way they were picked. Corners (5,8)
                // and (1,2) give X 1, Y 2, width 4 and height 6.
                Rect rect = new Rect(Math.Min(f.Point.X, nextPoint.Point.X), Math.Min(f.Point.Y, nextPoint.Point.Y), Math.Abs(nextPoint.Point.X - f.Point.X), Math.Abs(nextPoint.Point.Y - f.Point.Y));
                // The boundary is stored as four corner points going around the rectangle,
                // starting at its minimum corner.
                cloud.ClipBoundary = new List<CadPoint> { new CadPoint(rect.X, rect.Y), new CadPoint(rect.Right, rect.Y), new CadPoint(rect.Right, rect.Bottom), new CadPoint(rect.X, rect.Bottom) };
                // Associations are cleared whenever a new boundary is stored, here and for the
                // polygon below.
                cloud.Associations = null; c.Modify(clouds, _ => true); return;
            }
            CadInputResult first = await c.GetPoint("Specify start point of boundary", default, "", false); if (!first.Ok) return;
            System.Collections.ObjectModel.Collection<CadPoint> pts = new System.Collections.ObjectModel.Collection<CadPoint> { first.Point };
            while (true)
            {
                // Points accumulate until the reply is not Ok or is Close. Undo drops the latest
                // point but never the start point, and each prompt measures from the last point.
                CadInputResult enter = await c.GetPoint("Specify next point or [Close/Undo]", pts[^1], "", true, null, "Close");
                if (!enter.Ok) break; if (enter.IsKeyword("Undo")) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); continue; }
                if (enter.IsKeyword("Close")) break; pts.Add(enter.Point);
            }
            // A boundary needs at least three points; with fewer, the command ends without
            // changing the cloud. The collection is copied into a List for ClipBoundary.
            if (pts.Count < 3) return; cloud.ClipBoundary = pts.ToList(); cloud.Associations = null; c.Modify(clouds, _ => true);
        });
        r.Add("POINTCLOUDUNCROP", async c =>
        {
            IReadOnlyList<CadEntity> clouds = await c.SelectRequired("Select point cloud", IsCloud, false);
            // Unlike POINTCLOUDCROP, this clears every selected cloud, not only the first.
            c.Modify(clouds, e => { e.ClipBoundary = null; e.ClipInverted = false; return true; });
        });
        r.Add("POINTCLOUDCROPSTATE", async c =>
        {
            IReadOnlyList<CadEntity> clouds = await c.SelectRequired("Select point cloud", IsCloud);
            CadInputResult p = await c.GetKeyword("POINTCLOUDCROPSTATE [ON/OFF/FRAME] <ON>", "On Off Frame", "On");
            // The keyword maps to a two-bit state: On is 1, Off is 0 and Frame is 2.
            if (p.None) return; int v = p.IsKeyword("On") ? 1 : p.IsKeyword("Off") ? 0 : 2;
            // Only the two lowest bits of Transparency are replaced. A value of 14 becomes 12 with
            // Off, 13 with On and 14 with Frame.
            c.Modify(clouds, e => { e.Transparency = (e.Transparency & ~3) | v; return true; });
        });
        r.Add("POINTCLOUDCROPSTATE", PointCloudCropState);
        r.Add("POINTCLOUDDENSITY", async c =>
        {
            IReadOnlyList<CadEntity> clouds = await c.SelectRequired("Select point cloud", IsCloud);
            // The prompt shows the first cloud's ImageFade as the current value, and the entry is
            // limited to 1..100.
            double value = await c.Integer($"POINTCLOUDRTDENSITY [1-100] <{clouds[0].ImageFade:0}>:", 1, 100);
            // The whole number is written to ImageFade on every selected cloud.
            c.Modify(clouds, e => { e.ImageFade = (int)value; return true; });
        });
        r.Alias("POINTCLOUDRTDENSITY", "POINTCLOUDDENSITY");
        r.Add("POINTCLOUDDENSITY", PointCloudDensity);
        r.Add("POINTCLOUDSTYLIZE", async c =>
        {
            // The first cloud's file is read again only to take its smoothing value for the colour
            // spec.
            IReadOnlyList<CadEntity> clouds = await c.SelectRequired("Select point cloud", IsCloud); CadPointCloudData data = CadPointClouds.Read(clouds[0].ImagePath!, 0);
            // Transparency is split at bits 20 and 21. Palette is the value with those bits
            // cleared, and depth rebuilds them as 1, 2 or 3 times 1048576 (0x100000), with a
            // cleared pair treated as 1. For 0x200005, palette is 5 and depth is 0x200000.
            double palette = (clouds[0].Transparency ?? 0) & ~0x00300000, depth = (((clouds[0].Transparency ?? 0) & 0x00300000) == 0x00200000 ? 2 : ((clouds[0].Transparency ?? 0) & 0x00300000) == 0x00300000 ? 3 : 1) * 1048576;
            // The keywords are C0 to C47, and the current palette index is the default.
            CadInputResult input = await c.GetKeyword($"POINTCLOUDSTYLIZE {string.Join(" ", Enumerable.Range(0, 48).Select(i => "C" + i))}", string.Join(" ", Enumerable.Range(0, 48).Select(i => $"C{i}")), $"C{(int)palette}"); if (input.None) return;
            // The ramp is "C0_C1_…_C47", which CloudStylizeSpec splits on underscores to pick the
            // chosen entry.
            string ramp = string.Join("_", Enumerable.Range(0, 48).Select(index => "C" + index));
            // Takes the first run of digits in the reply, so "C7" gives 7.
            int indexValue = int.Parse(new Regex(@"\d+").Match(input.Text).Value);
            if (indexValue < 0 || indexValue > 47) return;
            // The new Transparency is the index combined with the depth bits, and all other bits
            // are dropped. For 0x200005 and C7 it becomes 0x200007, and Text becomes "C7", plus "
            // smooth" and the value when smoothing is non-zero.
            c.Modify(clouds, e => { e.Transparency = indexValue | (int)depth; e.Text = CadCommands.CloudStylizeSpec(ramp, indexValue, data.Smoothing); return true; });
        });
        r.Alias("POINTCLOUDCOLORMAP", "POINTCLOUDSTYLIZE");
        r.Add("POINTCLOUDSTYLIZE", Stylize);
        AddVariableCommand(r, "POINTCLOUDAUTOUPDATE", "Enter new value for POINTCLOUDAUTOUPDATE", false, false, false);
        r.Add("POINTCLOUDMANAGER", c =>
        {
            // Every cloud in the document is listed, visible or not, one message line each.
            List<CadEntity> clouds = c.Document.Entities.Where(IsCloud).ToList();
            if (clouds.Count == 0) { c.Message("No point clouds attached."); return; }
            foreach (CadEntity cloud in clouds)
            {
                (int density, string? mode) = CadPointClouds.Options(cloud.ImagePage);
                // Density and mode come from CadPointClouds.Options applied to ImagePage, and a
                // cloud with a clip boundary is tagged "cropped".
                c.Message($"  {System.IO.Path.GetFileName(cloud.ImagePath)}  density {density}%  {mode}  {(cloud.ClipBoundary == null ? "" : "cropped")}");
            }
        });
        r.Alias("-POINTCLOUDMANAGER", "POINTCLOUDMANAGER");
        r.Add("POINTCLOUDMANAGERCLOSE", c => c.Message("Point Cloud Manager closed."));
        r.Add("PCINWIZARD", c => c.Message("Point cloud files are read directly (LAS, XYZ, PTS); no indexing step is needed."));
        // Fits a plane near each of two picks and adds a line along their intersection, spanning
        // the cloud points lying near either plane.
        r.Add("PCEXTRACTEDGE", async c =>
        {
            (CadPoint origin, CadPoint normal)? first = await FitCloudPlane(c, "Select a point on the first planar surface");
            if (first == null) return;
            (CadPoint origin, CadPoint normal)? second = await FitCloudPlane(c, "Select a point on the second planar surface");
            if (second == null) return;
            // The intersection direction is perpendicular to both normals. A near-zero length
            // means the planes are parallel or the same, so they share no single line.
            CadPoint direction = CadVector.Cross(first.Value.normal, second.Value.normal);
            if (direction.Length3D < 1e-6) { c.Message("The surfaces are parallel."); return; }
            direction = CadVector.Normalize(direction);
            // PlanesPoint solves the two surface planes together with a third plane through the
            // midpoint of the fitted origins, normal to the direction. The result is the point on
            // the intersection line level with that midpoint.
            CadPoint origin = PlanesPoint(first.Value, second.Value, (first.Value.origin + second.Value.origin) * 0.5, direction);
            // Points whose offset from either plane is under 5% of the cloud extent are projected
            // onto the line. With an extent of 200, the band is 10 units.
            List<double> parameters = CloudPoints(c).Where(p => Distance(p, first.Value) < 0.05 * Extent(c) || Distance(p, second.Value) < 0.05 * Extent(c)).Select(p => CadVector.Dot(p - origin, direction)).ToList();
            // With no such points, the line runs one unit either side of the origin.
            double low = parameters.Count > 0 ? parameters.Min() : -1, high = parameters.Count > 0 ? parameters.Max() : 1;
            c.Add(new CadEntity { Kind = EntityKind.Line, Points = new List<CadPoint> { origin + direction * low, origin + direction * high } }, true);
        });
        r.Add("PCEXTRACTCORNER", async c =>
        {
            List<(CadPoint origin, CadPoint normal)> planes = new List<(CadPoint origin, CadPoint normal)>();
            // A cancelled pick or a failed fit on any of the three surfaces ends the command
            // before anything is added.
            for (int index = 1; index <= 3; index++) { (CadPoint origin, CadPoint normal)? plane = await FitCloudPlane(c, $"Select a point on planar surface {index}"); if (plane == null) return; planes.Add(plane.Value); }
            CadPoint normalA = planes[0].normal, normalB = planes[1].normal, normalC = planes[2].normal;
            // The triple product of the normals is zero when they lie in one plane. The planes
            // then meet in a line or not at all, instead of at a point.
            double denominator = CadVector.Dot(normalA, CadVector.Cross(normalB, normalC));
            if (Math.Abs(denominator) < 1e-9) { c.Message("The planes do not meet at a single corner."); return; }
            double distanceA = CadVector.Dot(normalA, planes[0].origin), distanceB = CadVector.Dot(normalB, planes[1].origin), distanceC = CadVector.Dot(normalC, planes[2].origin);
            // Solves n·p = d for all three planes at once: p = (dA(nB×nC) + dB(nC×nA) + dC(nA×nB))
            // / (nA·(nB×nC)). For the planes x=1, y=2 and z=3 with unit axis normals, this gives
            // (1,2,3).
            CadPoint corner = (CadVector.Cross(normalB, normalC) * distanceA + CadVector.Cross(normalC, normalA) * distanceB + CadVector.Cross(normalA, normalB) * distanceC) * (1 / denominator);
            c.Add(new CadEntity { Kind = EntityKind.Point, Points = new List<CadPoint> { corner }, Center = corner }, true);
        });
        r.Add("PCEXTRACTSECTION", async c =>
        {
            (CadPoint origin, CadPoint normal)? plane = await FitCloudPlane(c, "Select a point on the cutting plane"); if (plane == null) return;
            // The slab tolerance grows with the extent: an extent of 400 gives 400·0.0025 + 0.001
            // = 1.001. Extents under 1 count as 1.
            CadPoint origin = plane.Value.origin, normal = plane.Value.normal; double tolerance = Math.Max(Extent(c), 1) * 0.0025 + 1e-3;
            // The section is the set of cloud points whose offset along the plane normal is within
            // the tolerance.
            List<CadPoint> slice = CloudPoints(c).Where(p => Math.Abs(CadVector.Dot(p - origin, normal)) < tolerance).ToList(); if (slice.Count == 0) { c.Message("No cloud points lie on that plane."); return; }
            // The image's horizontal axis is the slice's direction of greatest spread
            // (PrincipalAxis). Its vertical axis is perpendicular to both the normal and that
            // axis.
            CadPoint center = new CadPoint(slice.Average(p => p.X), slice.Average(p => p.Y), slice.Average(p => p.Z)); CadPoint axis = PrincipalAxis(slice, center), up = CadVector.Normalize(CadVector.Cross(normal, axis));
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(512, 512); using System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap); g.Clear(System.Drawing.Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High; float scale = (float)(480 / Math.Max(Extent(c), 1));
            // Each point is drawn as a 1.6-pixel dot, with the slice centre at pixel (256,256).
            // Image Y runs downward, hence the subtraction. At 480 pixels per extent, an extent of
            // 480 gives one pixel per unit.
            foreach (CadPoint p in slice) { CadPoint v = p - center; float x = 256 + (float)(CadVector.Dot(v, axis) * scale), top = 256 - (float)(CadVector.Dot(v, up) * scale); g.FillEllipse(System.Drawing.Brushes.Black, x - 0.8f, top - 0.8f, 1.6f, 1.6f); }
            // A random eight-character suffix taken from a new GUID keeps section images in the
            // temp folder apart.
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mitania_pccut" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
            try
            {
                // The three points match the image's pixel corners (0,0), (512,0) and (0,512)
                // under the drawing mapping: 256/scale units from the centre along each axis. This
                // places the picture back on the cutting plane at drawing scale.
                bitmap.Save(temp, System.Drawing.Imaging.ImageFormat.Png); CadEntity section = new CadEntity { Kind = EntityKind.Image, ImagePath = temp,
                    Points = { center - axis * (256.0 / scale) + up * (256.0 / scale), center + axis * (256.0 / scale) + up * (256.0 / scale), center - axis * (256.0 / scale) - up * (256.0 / scale) } };
                // If saving fails, the handler below deletes the temp file and ends the command
                // without adding the image.
                c.Add(section, true);
            }
            catch (System.Runtime.InteropServices.ExternalException ex) { System.IO.File.Delete(temp); c.Message(ex.Message); return; }
            c.Message($"Cross-section of {slice.Count} points.");
        });
        r.Add("PCEXTRACTCENTERLINE", async c =>
        {
            CadInputResult first = await c.GetPoint("Select first point on the pipe surface", default, "", false); if (!first.Ok) return;
            CadInputResult second = await c.GetPoint("Select second point on the pipe surface", first.Point, "", false); if (!second.Ok) return;
            // Both the direction and its sideways perpendicular are horizontal, because the picks
            // are flattened to Z 0. Sections are therefore taken along the plan line between the
            // picks.
            CadPoint direction = CadVector.Normalize((second.Point - first.Point).WithZ(0)), spanPerp = CadVector.Normalize(CadVector.Cross(CadVector.UnitZ, direction));
            List<CadPoint> points = CloudPoints(c);
            // The search radius is three times the mean distance of all cloud points from the
            // horizontal line through the first pick's plan position at height zero. It is never
            // less than 2% of the extent.
            double radius = Math.Max(points.Average(p => Math.Sqrt(Math.Pow(CadVector.Dot(new CadPoint(p.X, p.Y, 0) - first.Point.WithZ(0), spanPerp), 2) + p.Z * p.Z)) * 3, Extent(c) * 0.02);
            List<(double t, CadPoint center)> bins = new List<(double t, CadPoint center)>();
            // Sections are sampled at fractions t stepping by 0.05 from 0.05, so the two picked
            // ends themselves are not sampled.
            for (double t = 0.05; t <= 0.95; t += 0.05)
            {
                // The first dot product is always zero, so the anchor lies t times the plan
                // distance from the first pick, at the first pick's height. For picks 10 apart,
                // anchors fall 0.5, 1, 1.5 … units along.
                CadPoint anchor = (first.Point.WithZ(0) + direction * (CadVector.Dot((first.Point - first.Point).WithZ(0), direction) * (1 - t) + CadVector.Dot((second.Point - first.Point).WithZ(0), direction) * t)) + CadVector.UnitZ * first.Point.Z;
                // Points are gathered by plan distance from the anchor, and a section with fewer
                // than 25 points is skipped.
                List<CadPoint> nearby = points.Where(p => new CadPoint(p.X, p.Y).DistanceTo(anchor.WithZ(0)) <= radius).ToList(); if (nearby.Count < 25) continue;
                double sumZ = 0, sumZZ = 0, sumRZ = 0, sumR = 0, sumRR = 0;
                // r is each point's sideways offset from the anchor along spanPerp.
                foreach (CadPoint p in nearby) { double r = CadVector.Dot(new CadPoint(p.X, p.Y) - anchor.WithZ(0), spanPerp); sumZ += p.Z; sumZZ += p.Z * p.Z; sumRZ += r * p.Z; sumR += r; sumRR += r * r; }
                // cy and cr are the intercept and slope of the least-squares line r = cy + cr·Z
                // over the section. The centre moves sideways from the anchor by cr and vertically
                // to cy. When all Z values are equal, det is zero and the centre is the anchor
                // itself.
                double det = nearby.Count * sumZZ - sumZ * sumZ, cy = Math.Abs(det) > 1e-9 ? (sumZZ * sumR - sumZ * sumRZ) / det : anchor.Z, cr = Math.Abs(det) > 1e-9 ? (nearby.Count * sumRZ - sumZ * sumR) / det : 0; bins.Add((t, anchor + spanPerp * cr + CadVector.UnitZ * (cy - anchor.Z)));
            }
            // With fewer than two sections nothing is drawn. Otherwise the section centres are
            // joined, in t order, into one polyline.
            if (bins.Count < 2) return; c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = bins.Select(b => b.center).ToList() }, true); c.Message($"Centerline through {bins.Count} sections.");
        });
    }

    /// <summary>
    /// Returns one world point per part of every visible cloud: the part's first point, or its
    /// centre when it has none. Hidden clouds are left out here, while Extent measures all clouds.
    /// </summary>
    private static List<CadPoint> CloudPoints(CadCommandContext c) => c.Document.Entities.Where(e => IsCloud(e) && c.IsVisible(e)).SelectMany(CadImages.WorldParts).Select(p => p.Points.Count > 0 ? p.Points[0] : p.Center).ToList();
    /// <summary>
    /// Returns the larger plan size of the bounds of all clouds, at least 1e-6, or 1 when there are
    /// none. The tolerances and radii above scale with it.
    /// </summary>
    private static double Extent(CadCommandContext c) { List<CadEntity> clouds = c.Document.Entities.Where(IsCloud).ToList(); if (clouds.Count == 0) return 1; CadBounds b = Geometry.Bounds(clouds); return Math.Max(1e-6, Math.Max(b.Width, b.Height)); }
    /// <summary>
    /// Returns the absolute offset along the plane normal, which equals the true distance when the
    /// normal has unit length.
    /// </summary>
    private static double Distance(CadPoint p, (CadPoint origin, CadPoint normal) plane) => Math.Abs(CadVector.Dot(p - plane.origin, plane.normal));
    /// <summary>
    /// Fits a plane to cloud points in a plan square of half-width 3% of the extent around the
    /// pick; an extent of 100 gives ±3 units. Returns null, with a message where shown, when the
    /// pick is cancelled, no cloud exists or no plane fits.
    /// </summary>
    private static async Task<(CadPoint origin, CadPoint normal)?> FitCloudPlane(CadCommandContext c, string prompt)
    { CadInputResult pick = await c.GetPoint(prompt); if (!pick.Ok) return null; List<CadPoint> all = CloudPoints(c); if (all.Count == 0) { c.Message("No point cloud is attached."); return null; }
      // With fewer than six points in the square, the 50 points nearest the pick in plan are
      // fitted instead.
      double radius = Extent(c) * 0.03; List<CadPoint> near = all.Where(p => Math.Abs(p.X - pick.Point.X) <= radius && Math.Abs(p.Y - pick.Point.Y) <= radius).ToList(); if (near.Count < 6) near = all.OrderBy(p => (new CadPoint(p.X, p.Y, 0) - new CadPoint(pick.Point.X, pick.Point.Y, 0)).Length).Take(50).ToList();
      (CadPoint origin, CadPoint normal)? plane = CadPointClouds.FitPlane(near); if (plane == null) c.Message("No planar surface found there."); return plane; }
    /// <summary>
    /// Intersects three planes with the same triple-product formula as PCEXTRACTCORNER, the third
    /// plane passing through near, normal to direction. Here the denominator equals the length of
    /// the two normals' cross product, which the caller has checked against 1e-6.
    /// </summary>
    private static CadPoint PlanesPoint((CadPoint origin, CadPoint normal) a, (CadPoint origin, CadPoint normal) b, CadPoint near, CadPoint direction)
    { CadPoint n1 = a.normal, n2 = b.normal, n3 = direction; double denominator = CadVector.Dot(n1, CadVector.Cross(n2, n3)), d1 = CadVector.Dot(n1, a.origin), d2 = CadVector.Dot(n2, b.origin), d3 = CadVector.Dot(n3, near);
      return (CadVector.Cross(n2, n3) * d1 + CadVector.Cross(n3, n1) * d2 + CadVector.Cross(n1, n2) * d3) * (1 / denominator); }
    /// <summary>
    /// Sums the scatter matrix of the points about the centre, then multiplies a start vector
    /// (1,1,1) by it 50 times, normalizing each time. This power iteration turns the vector toward
    /// the direction in which the points spread most.
    /// </summary>
    private static CadPoint PrincipalAxis(List<CadPoint> points, CadPoint center)
    { double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0; foreach (CadPoint p in points) { CadPoint d = p - center; xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z; } CadPoint v = new CadPoint(1, 1, 1);
      for (int i = 0; i < 50; i++) v = CadVector.Normalize(new CadPoint(xx * v.X + xy * v.Y + xz * v.Z, xy * v.X + yy * v.Y + yz * v.Z, xz * v.X + yz * v.Y + zz * v.Z)); return v; }

    private static void RegisterSheetSets(CadCommandRegistry r)
    {
        r.Add("NEWSHEETSET", async c =>
        {
            CadInputResult name = await c.GetString("Enter new sheet set name"); if (!name.Ok || string.IsNullOrWhiteSpace(name.Text)) return;
            // The default data file sits beside the current drawing, or in the working directory
            // when the drawing has no path.
            string dir = c.Editor.DrawingPath != null ? System.IO.Path.GetDirectoryName(c.Editor.DrawingPath)! : System.IO.Directory.GetCurrentDirectory();
            CadInputResult location = await c.GetString("Enter sheet set data file location", System.IO.Path.Combine(dir, name.Text + ".dst"), true); if (!location.Ok) return;
            CadInputResult description = await c.GetString("Enter new sheet set description", null, true); if (!description.Ok) return;
            CadInputResult template = await c.GetString("Enter default template for new sheets (or .)", null, true); if (!template.Ok) return;
            // A blank location falls back to the same default, built from the trimmed name.
            string path = location.Text.Trim().Length == 0 ? System.IO.Path.Combine(dir, name.Text.Trim() + ".dst") : location.Text.Trim();
            // Current is replaced before saving, so the new set stays current even when the save
            // below fails.
            CadSheetSet.Current = CadSheetSet.Create(path, name.Text.Trim(), description.Text.Trim());
            // A template of "." means no default template.
            CadSheetSet.Current.DefaultTemplate = template.Text.Trim() == "." ? null : template.Text.Trim();
            CadSheetSet.Current.ReferenceDrawing = c.Editor.DrawingPath;
            try { CadSheetSet.Current.Save(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { c.Message(ex.Message); return; }
            c.Message($"Sheet set \"{CadSheetSet.Current.Name}\" created at {path}.");
        });
        r.Add("OPENSHEETSET", async c =>
        {
            string? file = await AskFile(c, false, "Open Sheet Set", "Sheet Set (*.dst)|*.dst", null); if (file == null) return;
            // Current changes only when Load returns, so a failed load keeps the previous set.
            try { CadSheetSet.Current = CadSheetSet.Load(file); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or UnauthorizedAccessException) { c.Message(ex.Message); return; }
            c.Message($"Sheet set \"{CadSheetSet.Current.Name}\": {CadSheetSet.Current.Sheets().Count} sheet(s).");
        });
        r.Add("SHEETSET", c => c.Message(CadSheetSet.Current == null ? "No sheet set is open." : "Sheet Set Manager is not available in the batch editor; use SHEETSETHIDE when opening one to hide it."));
        r.Alias("SSM", "SHEETSET");
        r.Add("-SHEETSET", SheetSet);
        r.Add("SHEETSETHIDE", c => c.Message(CadSheetSet.Current == null ? "No sheet set is open." : "Sheet Set Manager hidden; \"" + CadSheetSet.Current.Name + "\" stays open."));
    }

    private static void PublishSheetSet(CadCommandContext c, CadSheetSet set, string path)
    {
        // Each sheet is rendered from its own drawing file, so the set composes
        // into one PDF regardless of which file holds the current document.
        List<CadExportWriters.PdfSheet> sheets = new List<CadExportWriters.PdfSheet>();
        // Drawings other than the current one are opened at most once per publish, keyed by the
        // sheet's file text, ignoring case.
        Dictionary<string, CadDocument> cache = new Dictionary<string, CadDocument>(System.StringComparer.OrdinalIgnoreCase);
        foreach (CadSheet sheet in set.Sheets())
        {
            CadDocument document;
            // When the sheet's file is the current drawing (full paths compared ignoring case),
            // the in-memory document is used, so unsaved edits are published.
            if (c.Editor.DrawingPath != null && System.IO.Path.GetFullPath(c.Editor.DrawingPath).Equals(System.IO.Path.GetFullPath(sheet.File), System.StringComparison.OrdinalIgnoreCase)) document = c.Document;
            else if (!cache.TryGetValue(sheet.File, out document))
            {
                // A sheet whose drawing cannot be found or opened is reported and skipped, and the
                // remaining sheets are still published.
                if (c.Editor.FileHost == null || !System.IO.File.Exists(sheet.File)) { c.Message($"Sheet {sheet.Number}: drawing not found ({sheet.File})."); continue; }
                try { document = c.Editor.FileHost.Open(sheet.File); cache[sheet.File] = document; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { c.Message("Sheet " + sheet.Number + ": " + ex.Message); continue; }
            }
            // The layout is matched by name ignoring case, and a sheet without it is reported and
            // skipped.
            CadLayout? layout = document.Layouts.FirstOrDefault(l => l.Name.Equals(sheet.Layout, System.StringComparison.OrdinalIgnoreCase));
            if (layout == null) { c.Message($"Sheet {sheet.Number}: layout \"{sheet.Layout}\" not found."); continue; }
            CadExportWriters.Primitives content = CadExportWriters.LayoutSheet(document, layout);
            // Paper size and content are converted from millimetres to PDF points at 72/25.4, so a
            // 210 mm width becomes about 595.3 points. The content is offset by the layout's sheet
            // origin.
            sheets.Add(new CadExportWriters.PdfSheet(layout.PlotSettings.EffectivePaperWidthMm * 2.834645669291339, layout.PlotSettings.EffectivePaperHeightMm * 2.834645669291339,
                CadExportWriters.PdfContent(content, 2.834645669291339, (layout.PlotSettings.SheetOrigin.X, layout.PlotSettings.SheetOrigin.Y))));
        }
        // When every sheet was skipped, no file is written.
        if (sheets.Count == 0) { c.Message("No sheets could be published."); return; }
        System.IO.File.WriteAllBytes(path, CadExportWriters.WritePdfDocument(sheets, set.Name));
        c.Message($"{sheets.Count} sheet(s) published to {path}.");
    }

    private static void RegisterAnalysis(CadCommandRegistry r)
    {
        // Each analysis command passes its mode name to TECSURF, and ANALYSISDRAFTANGLE passes the
        // same mode as ANALYSISDRAFT.
        r.Add("ANALYSISZEBRA", cxt => TECSURF(cxt, "ZEBRA"));
        r.Add("ANALYSISCURVATURE", cxt => TECSURF(cxt, "CURVATURE"));
        r.Add("ANALYSISDRAFT", cxt => TECSURF(cxt, "DRAFT"));
        r.Add("ANALYSISDRAFTANGLE", cxt => TECSURF(cxt, "DRAFT"));
        r.Add("ANALYSISOPTIONS", async c =>
        {
            IReadOnlyList<CadEntity> surfaces = await c.SelectRequired("Select surface", e => CadSurfaces.IsSurface(e) || CadMeshes.IsMesh(e));
            // Samples are limited to 4..2000 with default 37, and stripes to 1..500 with default
            // 10.
            double samples = await c.Number("Number of samples in U direction", 37, 4, 2000);
            double stripes = await c.Number("Number of stripes in U direction", 10, 1, 500);
            // Settings are stored per entity as document variables, keyed by a prefix plus the
            // entity id in "N" format. Values are written as invariant-culture whole numbers, so
            // 37.9 samples is stored as "37".
            c.Modify(surfaces, e => { c.Document.Variables["TEC_USAMPLES:" + e.Id.ToString("N")] = ((int)samples).ToString(System.Globalization.CultureInfo.InvariantCulture); c.Document.Variables["TEC_USTRIPES:" + e.Id.ToString("N")] = ((int)stripes).ToString(System.Globalization.CultureInfo.InvariantCulture); return true; });
        });
        r.Add("ANALYSISOPTIONS", AnalysisOptions);
    }

    private static void RegisterUcs(CadCommandRegistry r)
    {
        // UCS, -UCS and DDUCS run UcsCommand, and UC runs the same listing as UCSMAN.
        r.Add("UCS", UcsCommand); r.Alias("-UCS", "UCS"); r.Alias("DDUCS", "UCS");
        r.Add("UCSMAN", ListUcs);
        r.Alias("UC", "UCSMAN");
    }
    /// <summary>
    /// Builds at most one frame from the chosen option, relative to the frame current at the start
    /// (saved), and sets it once at the end. Previous and NAmed apply their own changes and return
    /// early, and a branch that yields no frame is reported instead.
    /// </summary>
    private static async Task UcsCommand(CadCommandContext c)
    {
        // The reported name is UCSNAME when that variable exists; otherwise it is *WORLD* or *NO
        // NAME*, depending on the current frame.
        CadUcs.Frame saved = CadUcs.Current(c.Document); string? name; c.Message("Current ucs name:  " + (c.Document.Variables.TryGetValue("UCSNAME", out name) ? name : (saved.IsWorld ? "*WORLD*" : "*NO NAME*")));
        CadInputResult input = await c.GetPoint("Specify origin of UCS or", default, "Face NAmed OBject Previous View World X Y Z ZAxis", true, null, "World");
        CadUcs.Frame? frame = null;
        // A reply with status None, like the World keyword, selects the world frame.
        if (input.Status == CadInputStatus.None || input.IsKeyword("World")) frame = CadUcs.Frame.World;
        else if (input.IsKeyword("Previous")) { c.TouchWithoutObjects(); if (!CadUcs.Previous(c.Document)) c.Message("No previous UCS."); return; }
        else if (input.IsKeyword("NAmed"))
        {
            // NamedUcs runs only when a keyword is chosen, and the command ends here either way.
            CadInputResult option = await c.GetKeyword("Enter an option", "Restore Save Delete ?", "Restore", false); if (option.Status == CadInputStatus.Keyword) await NamedUcs(c, option.Text); return;
        }
        else if (input.IsKeyword("X") || input.IsKeyword("Y") || input.IsKeyword("Z"))
        {
            // The rotation angle defaults to 90.
            CadInputResult angle = await c.GetAngle("Specify rotation angle about " + input.Text + " axis", default, 90); if (!angle.Ok) return;
            CadPoint axis = input.IsKeyword("X") ? saved.XAxis : input.IsKeyword("Y") ? saved.YAxis : saved.ZAxis;
            // The rotation turns the current frame's axes about the chosen axis. Only the axis
            // vectors are rotated, so the origin stays where it was.
            CadMatrix3D rotation = CadMatrix3D.Rotation(default, axis, angle.Number); frame = new CadUcs.Frame(saved.Origin, rotation.TransformVector(saved.XAxis), rotation.TransformVector(saved.YAxis));
        }
        else if (input.IsKeyword("ZAxis"))
        {
            // The new origin defaults to 0,0,0.
            CadInputResult origin = await c.GetPoint("Specify new origin point or [Object]", default, "Object", false, null, "0,0,0"); if (!origin.Ok) return;
            CadInputResult zPoint = await c.GetPoint("Specify point on positive portion of Z-axis", origin.Point); if (!zPoint.Ok) return;
            (CadPoint xAxis, CadPoint yAxis) axes = CadVector.ArbitraryAxes(CadVector.Normalize(zPoint.Point - origin.Point));
            // The X and Y axes come from CadVector.ArbitraryAxes, applied to the unit direction
            // from the origin toward the second point.
            frame = new CadUcs.Frame(origin.Point, axes.xAxis, axes.yAxis);
        }
        else if (input.IsKeyword("OBject"))
        {
            CadInputResult o = await c.GetEntity("Select object to align UCS"); if (!o.Ok) return;
            // Text uses its first point (or centre) and its rotation. Other entities with two or
            // more points use the first point, X toward the second, and Y as Z crossed with that
            // X. Otherwise the first face of the entity's world mesh is used; with none of these,
            // frame stays null.
            CadEntity entity = o.Entity!;
            // For circles, arcs and ellipses, the origin is the centre and X points along the
            // arc's start angle, or along Rotation for the others. Y is a quarter turn further in
            // the XY plane.
            if (entity.Kind == EntityKind.Circle || entity.Kind == EntityKind.Arc || entity.Kind == EntityKind.Ellipse)
                frame = new CadUcs.Frame(entity.Center, new CadPoint(Math.Cos(entity.Kind == EntityKind.Arc ? entity.StartAngle : entity.Rotation), Math.Sin(entity.Kind == EntityKind.Arc ? entity.StartAngle : entity.Rotation), 0), new CadPoint(-Math.Sin(entity.Kind == EntityKind.Arc ? entity.StartAngle : entity.Rotation), Math.Cos(entity.Kind == EntityKind.Arc ? entity.StartAngle : entity.Rotation), 0));
            else if (entity.Kind == EntityKind.Text) frame = new CadUcs.Frame(entity.Points.Count > 0 ? entity.Points[0] : entity.Center, new CadPoint(Math.Cos(entity.Rotation), Math.Sin(entity.Rotation), 0), new CadPoint(-Math.Sin(entity.Rotation), Math.Cos(entity.Rotation), 0));
            else if (entity.Points.Count >= 2) frame = CadUcs.Normalized(entity.Points[0], entity.Points[1] - entity.Points[0], CadVector.Cross(CadVector.UnitZ, entity.Points[1] - entity.Points[0]));
            else { CadMeshData? mesh = CadMeshes.World(entity); if (mesh != null && mesh.Faces.Count > 0) { List<CadPoint> p = mesh.Faces[0].Select(i => mesh.Vertices[CadMeshData.Vertex(i)]).ToList(); frame = CadUcs.Normalized(p[0], p[1] - p[0], p[^1] - p[0]); } }
        }
        else if (input.IsKeyword("Face"))
        {
            CadInputResult pick = await c.GetPoint("Select face of solid, surface, or mesh"); if (!pick.Ok) return;
            (CadEntity entity, CadMeshData mesh, int face)? hit = PickMeshFace(c, pick.Point);
            if (hit == null) { c.Message("No face found."); return; }
            List<CadPoint> p = hit.Value.mesh.Faces[hit.Value.face].Select(i => hit.Value.mesh.Vertices[CadMeshData.Vertex(i)]).ToList();
            // The face's first vertex is the origin, X points toward its second vertex and Y
            // toward its last.
            frame = CadUcs.Normalized(p[0], p[1] - p[0], p[^1] - p[0]);
            // Any other reply leaves the face frame as it is. Xflip reverses Y and Yflip reverses
            // X, keeping the origin.
            CadInputResult align = await c.GetKeyword("Enter an option", "Next Xflip Yflip", null, true);
            if (frame != null && align.IsKeyword("Xflip")) frame = new CadUcs.Frame(frame.Value.Origin, frame.Value.XAxis, frame.Value.YAxis * -1);
            if (frame != null && align.IsKeyword("Yflip")) frame = new CadUcs.Frame(frame.Value.Origin, frame.Value.XAxis * -1, frame.Value.YAxis);
        }
        else if (input.IsKeyword("View"))
        {
            // A zero VIEWDIR falls back to looking along Z.
            CadPoint viewDir = c.Variables.GetPoint("VIEWDIR"); viewDir = viewDir.Length3D > 1e-12 ? CadVector.Normalize(viewDir) : CadVector.UnitZ;
            // X is perpendicular to both the view direction and Z, or Y when viewing straight
            // along Z. Y is the view direction crossed with X, so X × Y lines up with the view.
            // VIEWDIR (0,0,1) gives X (1,0,0) and Y (0,1,0), with the origin kept.
            CadPoint xAxis = CadVector.Normalize(CadVector.Cross(Math.Abs(viewDir.Z) > 1 - 1e-9 ? CadVector.UnitY : CadVector.UnitZ, viewDir)); frame = new CadUcs.Frame(saved.Origin, xAxis, CadVector.Cross(viewDir, xAxis));
        }
        else if (input.Ok)
        {
            // A picked origin alone keeps the current axes. A point on X then sets the X
            // direction, and a third point sets the XY plane.
            CadPoint origin = input.Point; CadInputResult x = await c.GetPoint("Specify point on X-axis or <accept>", origin, "", true);
            if (!x.Ok) frame = new CadUcs.Frame(origin, saved.XAxis, saved.YAxis);
            else
            {
                CadInputResult xy = await c.GetPoint("Specify point on the XY plane or <accept>", origin, "", true);
                // Without a third point, Y is the current Z axis crossed with the new X direction.
                CadPoint xDir = x.Point - origin, yDir = xy.Ok ? xy.Point - origin : CadVector.Cross(saved.ZAxis, x.Point - origin);
                frame = CadUcs.Normalized(origin, xDir, yDir);
            }
        }
        // Reached with no frame when a branch found no usable geometry, or CadUcs.Normalized
        // returned none.
        if (!frame.HasValue) { c.Message("The UCS cannot be defined by these points."); return; }
        c.TouchWithoutObjects();
        // An empty name is passed here, whereas a restore passes the saved name.
        CadUcs.SetCurrent(c.Document, frame.Value, "");
    }
    private static async Task NamedUcs(CadCommandContext c, string option)
    {
        switch (option)
        {
            case "?":
                // Each line shows the name padded to 20 characters, the origin and the X axis.
                foreach ((string ucsName, CadUcs.Frame f) in CadUcs.Named(c.Document)) c.Message("  " + ucsName.PadRight(20) + " origin " + CadSystemVariables.FormatPoint(f.Origin, true) + " X " + CadSystemVariables.FormatPoint(f.XAxis, true));
                break;
            case "Save":
                CadInputResult name = await c.GetString("Enter name to save current UCS", null, true); if (!name.Ok || name.Text.Trim().Length == 0) break;
                // UCSNAME is set to the upper-case name, so the UCS command reports it as current.
                c.TouchWithoutObjects(); CadUcs.SaveNamed(c.Document, name.Text.Trim(), CadUcs.Current(c.Document)); c.Document.Variables["UCSNAME"] = name.Text.Trim().ToUpperInvariant();
                break;
            case "Delete":
                // The reply may hold several names separated by commas.
                CadInputResult doomed = await c.GetString("Enter UCS name(s) to delete", null, true); if (!doomed.Ok) break;
                c.TouchWithoutObjects(); int deleted = 0;
                // Named frames live under "UCS:<name>" keys. The comma-separated names are matched
                // case-insensitively. The key list is copied first so removal does not change the
                // collection being enumerated.
                foreach (string key in c.Document.Variables.Keys.Where(k => k.StartsWith("UCS:", StringComparison.OrdinalIgnoreCase) && doomed.Text.Split(',').Any(n => n.Trim().Equals(k.Substring(4), StringComparison.OrdinalIgnoreCase))).ToList()) { c.Document.Variables.Remove(key); deleted++; }
                c.Message($"Deleted {deleted} UCS(s).");
                break;
            default:
                // Any option other than ?, Save or Delete restores a named frame, and a cancelled
                // reply ends without a change.
                CadInputResult restore = await c.GetString("Enter name of UCS to restore or [?]", null, true); if (!restore.Ok) return;
                (string name, CadUcs.Frame frame) saved = CadUcs.Named(c.Document).FirstOrDefault(entry => entry.Item1.Equals(restore.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (saved.name == null) { c.Message("Could not find UCS \"" + restore.Text.Trim() + "\"."); break; }
                c.TouchWithoutObjects(); CadUcs.SetCurrent(c.Document, saved.frame, saved.name);
                break;
        }
    }
    private static CadEntity ClearText56(CadEntity entity) { entity.Text = ""; return entity; }

    private static void RegisterXData(CadCommandRegistry r)
    {
        r.Add("XDATA", async c =>
        {
            IReadOnlyList<CadEntity> entities = await c.SelectRequired("Select objects to attach extended data");
            CadInputResult mode = await c.GetKeyword("XDATA [Add/Modify/Remove/Clear]", "Add Modify Remove Clear", "Add");
            if (mode.None) return;
            // Clear removes every application's data on each selected entity. The keys come from
            // the dictionary copy built by ExtendedData, so removing entries from the store does
            // not disturb the loop.
            if (mode.IsKeyword("Clear")) { c.Modify(entities, e => { foreach (string app in ExtendedData(c, e).Keys) SetExtendedData(c, e, app, null); return true; }); return; }
            CadInputResult appName = await c.GetString("Application name");
            if (!appName.Ok || appName.Text.Trim().Length == 0) return;
            // Application names are written upper-case, and reads ignore case through
            // ExtendedData's comparer.
            string key = appName.Text.Trim().ToUpperInvariant();
            if (mode.IsKeyword("Remove")) { c.Modify(entities, e => { SetExtendedData(c, e, key, null); return true; }); return; }
            if (mode.IsKeyword("Modify"))
            {
                // Modify works on every document entity that holds data for this application, not
                // only on the selection.
                IReadOnlyList<CadEntity> xdataEntities = c.Document.Entities.Where(e => ExtendedData(c, e).ContainsKey(key)).ToList();
                if (xdataEntities.Count == 0) { c.Message("No entities have XDATA for application \"" + key + "\"."); return; }
                CadInputResult element = await c.GetNumber("Enter group code to modify"); if (!element.Ok) return;
                // The group code is truncated to an int.
                int code = (int)element.Number;
                CadInputResult value = await c.GetString("Enter new value for group code " + code); if (!value.Ok) return;
                c.Modify(xdataEntities, e =>
                {
                    if (ExtendedData(c, e).TryGetValue(key, out List<XdataValue>? values))
                    {
                        // Every value with the chosen group code is replaced by the converted
                        // text, and the whole list is then written back.
                        for (int i = 0; i < values.Count; i++)
                            if (values[i].Code == code) values[i] = XdataValue.Convert(code, value.Text);
                        SetExtendedData(c, e, key, values);
                    }
                    return true;
                });
                return;
            }
            CadInputResult first = await c.GetString("String value (\\n for newline; % for codes 1003, 1005; :: for character \":\")");
            if (!first.Ok) return;
            // The first value replaces any existing data for this application on each selected
            // entity with a single code-1000 string.
            c.Modify(entities, e => { SetExtendedData(c, e, key, new List<XdataValue> { XdataValue.Convert(1000, first.Text) }); return true; });
            while (true)
            {
                CadInputResult more = await c.GetString("String value (\\n for newline; % for codes 1003, 1005; :: for character \":\") or RETURN to finish");
                if (!more.Ok || more.Text.Trim().Length == 0) break;
                // Each further non-empty reply appends another code-1000 string to the list stored
                // for each entity from c.FindAll92(entities). An empty or cancelled reply ends the
                // loop.
                c.Modify(c.FindAll92(entities), e => { SetExtendedData(c, e, key, [.. ExtendedData(c, e).GetValueOrDefault(key) ?? [], XdataValue.Convert(1000, more.Text)]); return true; });
            }
        });
        r.Add("XDLIST", async c =>
        {
            IReadOnlyList<CadEntity> entities = await c.SelectRequired("Select object");
            // Only the first selected entity is listed.
            CadEntity entity = entities[0];
            Dictionary<string, List<XdataValue>> data = ExtendedData(c, entity);
            if (data.Count == 0) { c.Message("No extended data attached."); return; }
            c.Message("Entity: " + entity.Kind + "  handle " + entity.Id.ToString("N"));
            foreach ((string app, List<XdataValue> values) in data)
            {
                c.Message("  App: " + app);
                // Newlines in values are shown as \n, so each value stays on one message line.
                foreach (XdataValue value in values) c.Message("    " + value.Code + ":  " + value.Text.Replace("\n", "\\n"));
            }
        });
        r.Alias("XDLISTS", "XDLIST");
    }

    /// <summary>An entity's extended data by application, read from the document's XDATA store.</summary>
    private static Dictionary<string, List<XdataValue>> ExtendedData(CadCommandContext c, CadEntity e) =>
        CadXData.Get(c.Document, e.Id).ToDictionary(p => p.Key, p => p.Value.Select(r => new XdataValue(r.Code, r.Value)).ToList(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Writes one application's values back to the XDATA store; null or empty removes them.
    /// The restore point is taken first: the change lambdas write here before Modify takes it.</summary>
    private static void SetExtendedData(CadCommandContext c, CadEntity e, string app, List<XdataValue>? values)
    {
        c.BeginChange();
        CadXData.Set(c.Document, e.Id, app, values?.Select(v => (v.Code, v.Text)).ToList());
    }

    /// <summary>A point cloud: an attached cloud image, or a point that carries its cloud file.</summary>
    private static bool IsCloud(CadEntity e) =>
        e.Kind == EntityKind.Image && e.ImageKind == "POINTCLOUD" || e.Kind == EntityKind.Point && e.ImagePath != null;

    /// <summary>The colour spec POINTCLOUDSTYLIZE writes: the chosen entry of the ramp, then the smoothing as attach writes it.</summary>
    private static string CloudStylizeSpec(string ramp, int index, int smoothing) =>
        ramp.Split('_')[index] + (smoothing == 0 ? "" : " smooth" + smoothing);
}
