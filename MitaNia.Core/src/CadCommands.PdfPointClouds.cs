using System.Globalization;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// PDFSHXTEXT and the point-cloud commands of this file that no other group registers
    /// (POINTCLOUDCROP, POINTCLOUDCROPSTATE and POINTCLOUDDENSITY come from RegisterPointClouds).
    /// </summary>
    private static void RegisterPdfShxText(CadCommandRegistry r)
    {
        r.Add("PDFSHXTEXT", PdfShxText);
        r.Add("PDFSHXTEXTSETTINGS", PdfShxSettings);
        r.Add("POINTCLOUD", PointCloud);
        r.Add("POINTCLOUDSECTION", PointCloudSection);
        r.Add("POINTCLOUDPIPE", PointCloudPipe);
    }

    /// <summary>
    /// PDFSHXTEXTSETTINGS: the SHX fonts compared against, in order; whether every font is tried for
    /// the best match; and the stroke error allowed, in text heights.
    /// </summary>
    private static async Task PdfShxSettings(CadCommandContext c)
    {
        var fonts = await c.GetString("Enter SHX fonts to compare, in order", string.Join(",", CadPdfShxText.Fonts));
        if (!fonts.Ok) return;
        var names = fonts.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length > 0) { CadPdfShxText.Fonts.Clear(); CadPdfShxText.Fonts.AddRange(names); }
        var best = await c.GetKeyword("Try every font for the best match?", "Yes No", CadPdfShxText.BestMatch ? "Yes" : "No");
        if (best.Status == CadInputStatus.Keyword) CadPdfShxText.BestMatch = best.IsKeyword("Yes");
        var threshold = await c.GetReal("Enter recognition threshold (text heights)", CadPdfShxText.Threshold, allowZero: false, allowNegative: false);
        if (threshold.Ok) CadPdfShxText.Threshold = threshold.Number;
    }

    /// <summary>
    /// PDFSHXTEXT: recognise SHX text built out of vectors and group it back into ordinary text.
    /// </summary>
    private static async Task PdfShxText(CadCommandContext c)
    {
        var pick = await c.GetKeyword("Select objects to convert to text or", "Select SEttings", "Select");
        if (pick.IsKeyword("SEttings")) await PdfShxSettings(c);
        else
        {
            var sources = await c.SelectRequired("Select objects",
                e => e.Kind == EntityKind.Line || e.Kind == EntityKind.Polyline || e.Kind == EntityKind.Point);
            var groups = CadPdfShxText.Recognize(sources, c.Editor.DrawingFolder);
            if (groups.Count == 0)
            {
                c.Message("No SHX text was recognised (PDFSHXTEXTSETTINGS chooses the fonts to compare).");
                return;
            }

            c.BeginChange();
            foreach (var g in groups)
            {
                // A style per font, so the recognised fonts stay visible in the drawing.
                var style = "PDF_" + g.Font.ToUpperInvariant();
                // The check ignores case, so each font gets exactly one "PDF_" style no matter how
                // often it appears.
                if (!c.Document.TextStyles.Any(t => t.Name.Equals(style, StringComparison.OrdinalIgnoreCase)))
                    c.Document.TextStyles.Add(new CadTextStyle { Name = style, Font = g.Font + ".shx" });
                c.Add(new CadEntity
                {
                    Kind = EntityKind.Text,
                    Text = g.Text,
                    Points = new List<CadPoint> { g.Position },
                    Height = g.Height,
                    TextStyle = style,
                    Layer = g.Sources[0].Layer,
                    Color = g.Sources[0].Color
                }, false);
                // Source vectors are removed only after their text replacement has been added.
                c.Remove(g.Sources);
            }
            c.Message($"{groups.Count} text object(s) created from {groups.Sum(x => x.Sources.Count)} recognised object(s).");
        }
    }

    /// <summary>
    /// POINTCLOUD: insert a point-cloud file as a draw-only underlay.
    /// </summary>
    private static async Task PointCloud(CadCommandContext c)
    {
        var file = await AskFile(c, false, "Select Point Cloud File", "Point clouds (*.las;*.xyz;*.pts;*.txt;*.csv)|*.las;*.xyz;*.pts;*.txt;*.csv|All files (*.*)|*.*");
        if (file == null) return;
        if (!File.Exists(file)) { c.Message("File not found: " + file); return; }

        // The density in force at insertion is stored in the page string together with the entity.
        var page = $"d={c.Variables.GetInt("POINTCLOUDDENSITY")};s=scan";
        CadUnderlayContent? meta;
        try { meta = CadImages.Underlay(file, "POINTCLOUD", page); }
        catch (NotSupportedException ex) { c.Message(ex.Message); return; }
        if (meta == null) { c.Message("The file has no points."); return; }

        var at = await c.GetPoint("Specify insertion point", null, "", true, null, CadSystemVariables.FormatPoint(meta.Origin, true));
        // Declining a prompt keeps the file's own origin, a scale of 1 and no rotation.
        var origin = at.Ok ? at.Point : meta.Origin;
        var sc = await c.GetReal("Specify scale factor", 1, "", false, false, true);
        var scale = sc.Ok ? sc.Number : 1;
        var rot = await c.GetAngle("Specify rotation angle", origin, 0, "", true);
        var angle = rot.Ok ? rot.Number : 0;
        // The three points are the origin, the end of the scaled and rotated width edge, and the
        // end of the height edge.
        var e = new CadEntity
        {
            Kind = EntityKind.Image,
            ImageKind = "POINTCLOUD",
            ImagePath = Path.GetFullPath(file),
            ImagePage = page,
            Points =
            [
                origin,
                origin + CadTextLayout.Rotate(new CadPoint(meta.Width * scale, 0, 0), angle),
                origin + CadTextLayout.Rotate(new CadPoint(0, meta.Height * scale, 0), angle)
            ]
        };
        if (c.Add(e)) c.Message($"{meta.Parts.Count:N0} points displayed ({c.Variables.GetInt("POINTCLOUDDENSITY")}% density).");
    }

    /// <summary>
    /// POINTCLOUDSECTION: a strip of the cloud along a line you pick, drawn as a polyline at the
    /// ground it reveals - a vertical section you can then draw plan entities over.
    /// </summary>
    private static async Task PointCloudSection(CadCommandContext c)
    {
        var a = await c.GetPoint("Specify first point of section line");
        if (!a.Ok) return;
        var b = await c.GetPoint("Specify second point of section line", a.Point);
        if (!b.Ok) return;
        var thickness = await c.GetDistance("Specify section thickness", null, Extent(c) * 0.01);
        if (!thickness.Ok) return;

        // The section direction is horizontal. Z is dropped, so a sloped pick line still cuts a
        // vertical strip.
        var along = CadVector.Normalize(new CadPoint(b.Point.X - a.Point.X, b.Point.Y - a.Point.Y, 0));
        var normal = new CadPoint(-along.Y, along.X, 0);
        var inside = CloudPoints(c).Where(p =>
        {
            var d = (new CadPoint(p.X, p.Y, 0) - new CadPoint(a.Point.X, a.Point.Y, 0));
            var across = Math.Abs(d.X * normal.X + d.Y * normal.Y);
            var projected = d.X * along.X + d.Y * along.Y;
            // The distance is measured to either side of the line, so the strip is twice the
            // thickness wide. Points must also project between the first and second picks.
            return across <= thickness.Number
                && projected >= 0
                && projected <= new CadPoint(b.Point.X - a.Point.X, b.Point.Y - a.Point.Y, 0).Length3D;
        }).ToList();
        // A polyline needs at least two vertices.
        if (inside.Count < 2) { c.Message("No points near the section line."); return; }

        // Points are sorted by horizontal distance from the first pick, which puts the profile in
        // order along the section line.
        var ordered = inside.OrderBy(p => (new CadPoint(p.X, p.Y, 0) - new CadPoint(a.Point.X, a.Point.Y, 0)).Length3D
            * (p.X * along.X + p.Y * along.Y >= (a.Point.X * along.X + a.Point.Y * along.Y) ? 1 : -1)).ToList();
        var profile = new List<CadPoint> { ordered[0] };
        // This thins the profile by keeping a point only when it is more than one thickness from
        // the last kept point. For example, with thickness 0.5, points at 0, 0.3 and 0.7 along a
        // straight run keep 0 and 0.7.
        foreach (var next in ordered.Skip(1))
            if ((next - profile[^1]).Length3D > thickness.Number) profile.Add(next);
        c.Add(new CadEntity { Kind = EntityKind.Polyline, Points = profile });
        c.Message($"Section through {inside.Count} points.");
    }

    /// <summary>
    /// POINTCLOUDPIPE: fit a cylinder to the points around a picked spot, drawn as its axis - select
    /// each pipe segment of a drainage or water plan to get its line.
    /// </summary>
    private static async Task PointCloudPipe(CadCommandContext c)
    {
        var pick = await c.GetPoint("Select a point on the cylindrical segment");
        if (!pick.Ok) return;
        // The search radius is 5% of the drawing extent. Only plan (XY) distance counts, so points
        // at any height above the pick are included.
        var radius = Extent(c) * 0.05;
        var near = CloudPoints(c).Where(p =>
            new CadPoint(p.X - pick.Point.X, p.Y - pick.Point.Y, 0).Length3D <= radius).ToList();
        // Fewer than ten points give too little spread for a meaningful principal axis.
        if (near.Count < 10) { c.Message("Not enough points near the pick."); return; }

        // The centroid is the mean of the nearby points.
        var center = near.Aggregate(new CadPoint(0, 0, 0), (s, p) => s + p) * (1.0 / near.Count);
        // The dominant axis of the points about the centre is the pipe's long way.
        var axis = PrincipalAxis(near, center);
        // Each point's offset along the axis is taken. The drawn line runs from the lowest to the
        // highest of these, so it spans exactly the picked points' extent.
        var projections = near.Select(p => (p - center) * axis).ToList();
        c.Add(new CadEntity
        {
            Kind = EntityKind.Line,
            Points = [center + axis * projections.Min(), center + axis * projections.Max()]
        });
    }

    /// <summary>
    /// POINTCLOUDCROP: clip a cloud to a polygon you draw (or everything outside it).
    /// </summary>
    private static async Task PointCloudCrop(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select point cloud", IsCloud);
        if (!pick.Ok) return;
        await ClipEntity(c, pick.Entity, "point cloud");
    }

    /// <summary>
    /// POINTCLOUDCROPSTATE: save, restore or delete a named clip boundary.
    /// </summary>
    private static async Task PointCloudCropState(CadCommandContext c)
    {
        var pick = await c.GetEntity("Select point cloud", IsCloud);
        if (!pick.Ok) return;
        var what = await c.GetKeyword("Enter an option", "Save Restore Delete ?", "Save");
        // Crop states live in the document's variables, keyed per cloud by its id in "N" format
        // (32 hex digits, no hyphens). Each cloud therefore lists and restores only its own
        // states.
        var prefix = "PCCROP:" + pick.Entity.Id.ToString("N") + ":";
        if (what.IsKeyword("?"))
        {
            foreach (var stored in c.Document.Variables.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)))
                c.Message("  " + stored[prefix.Length..]);
            return;
        }
        var name = await c.GetString("Enter crop state name");
        // A blank or whitespace-only name ends the command without changing anything.
        if (!name.Ok || name.Text.Trim().Length == 0) return;
        var key = prefix + name.Text.Trim();
        if (what.IsKeyword("Save"))
        {
            c.Touch();
            // The format is "I|" for an inverted clip or "N|" for a normal one, then points joined
            // with ';'. The points are written invariant and round-trip ("R") so a restore
            // rebuilds the exact boundary under any culture.
            c.Document.Variables[key] = pick.Entity.ClipBoundary == null ? ""
                : (pick.Entity.ClipInverted ? "I|" : "N|") + string.Join(";", pick.Entity.ClipBoundary
                    .Select(p => FormattableString.Invariant($"{p.X:R},{p.Y:R}")));
        }
        else if (what.IsKeyword("Delete"))
        {
            c.Touch();
            c.Document.Variables.Remove(key);
        }
        else if (c.Document.Variables.TryGetValue(key, out var state))
        {
            // A saved empty string means the cloud had no clip, so it restores as no boundary.
            // Otherwise the first two characters are the "I|" or "N|" flag and the rest is
            // "x,y;x,y;...".
            var boundary = state.Length < 2 ? null
                : state[2..].Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => CadSystemVariables.ParsePoint(t) ?? default).ToList();
            c.Modify(new[] { pick.Entity }, e =>
            {
                e.ClipBoundary = boundary;
                e.ClipInverted = state.StartsWith("I|", StringComparison.Ordinal);
                return true;
            });
        }
        else c.Message("Crop state \"" + name.Text.Trim() + "\" not found.");
    }

    /// <summary>
    /// POINTCLOUDDENSITY: how many of the file's points are stored and drawn, as a percentage.
    /// </summary>
    private static async Task PointCloudDensity(CadCommandContext c)
    {
        var value = await c.GetInteger("Enter point cloud display density (1-100)",
            c.Variables.GetInt("POINTCLOUDDENSITY"), "", 1, 100);
        if (!value.Ok) return;
        c.Variables.Set("POINTCLOUDDENSITY", value.Integer.ToString(CultureInfo.InvariantCulture));
        // Existing clouds re-read their stored file - and re-draw at the new density.
        var clouds = c.Document.Entities.Where(IsCloud).ToList();
        // Returning true for every cloud marks it as changed so that it re-reads its file. REGEN
        // then redraws it at the new density.
        c.Modify(clouds, e =>
        {
            // The stored page string carries the density that the re-read uses.
            e.ImagePage = string.Join(";", (e.ImagePage ?? "").Split(';')
                .Select(p => p.StartsWith("d=", StringComparison.Ordinal)
                    ? "d=" + value.Integer.ToString(CultureInfo.InvariantCulture) : p));
            return e.ImageKind == "POINTCLOUD";
        });
        c.Ui("REGEN");
    }
}
