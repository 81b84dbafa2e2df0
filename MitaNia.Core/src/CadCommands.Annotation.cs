/*
 * Registers the annotation commands on a command registry: leaders, multileaders, annotation-scale
 * edits and paper/model space helpers. Most handlers are async lambdas that prompt through the
 * command context and then add or modify entities. The leader commands share one flow. They
 * collect points while drawing a rubber-band preview, which is a clone of the leader in progress
 * with the cursor appended. They then gather text, encode each line as MText and join the lines
 * with \P, and only after that add the entity. AnnotationLines is the shared loop that gathers
 * text lines. FirstViewport picks the viewport whose scale the paper-space commands read.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Each Alias maps a short name onto a full command name registered with Add just above it.
    /// </summary>
    private static void RegisterAnnotation(CadCommandRegistry r)
    {
        r.Add("LEADER", LeaderCommand);
        r.Alias("LEAD", "LEADER");
        r.Add("QLEADER", QuickLeader);
        r.Alias("LE", "QLEADER");
        r.Add("MLEADER", MLeaderCommand);
        r.Alias("MLD", "MLEADER");
        r.Add("MLEADEREDIT", MLeaderEdit);
        r.Alias("MLE", "MLEADEREDIT");
        r.Add("MLEADERALIGN", MLeaderAlign);
        r.Alias("MLA", "MLEADERALIGN");
        r.Add("MLEADERCOLLECT", MLeaderCollect);
        r.Alias("MLC", "MLEADERCOLLECT");
        r.Add("MLEADERSTYLE", MLeaderStyleCommand);
        r.Alias("MLS", "MLEADERSTYLE");
        r.Add("REVCLOUD", RevisionCloud);
        r.Add("WIPEOUT", Wipeout);
        r.Add("OBJECTSCALE", ObjectScale);
        r.Alias("-OBJECTSCALE", "OBJECTSCALE");
        r.Add("AIOBJECTSCALEADD", async c =>
        {
            // Only entities whose AnnotationScales list is non-null can be picked, and the !
            // dereferences below rely on that filter.
            IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select annotative objects",
                    e => e.AnnotationScales != null)
                .ConfigureAwait(true);
            string scale = c.Variables.Get("CANNOSCALE");
            // Objects that already list the current scale (compared ignoring case) are filtered
            // out before Modify, so n counts only objects that gained the scale. Each updated
            // object gets a new list rather than having its old list changed in place.
            int n = c.Modify(objects.Where(e => !e.AnnotationScales!.Contains(scale, StringComparer.OrdinalIgnoreCase)),
                e => { e.AnnotationScales = e.AnnotationScales!.Append(scale).ToList(); return true; });
            c.Message($"{n} object(s) updated to support annotation scale {scale}.");
        });
        r.Add("AIOBJECTSCALEREMOVE", async c =>
        {
            IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select annotative objects",
                    e => e.AnnotationScales != null)
                .ConfigureAwait(true);
            string scale = c.Variables.Get("CANNOSCALE");
            // Objects with a single scale are skipped, so removal never leaves an object without a
            // scale. For example, with CANNOSCALE 1:50, the list [1:1, 1:50] becomes [1:1], while
            // [1:50] alone stays as it is and is not counted.
            int n = c.Modify(objects.Where(e => e.AnnotationScales!.Count > 1
                        && e.AnnotationScales.Contains(scale, StringComparer.OrdinalIgnoreCase)),
                e => { e.AnnotationScales = e.AnnotationScales!.Where(s => !s.Equals(scale, StringComparison.OrdinalIgnoreCase)).ToList(); return true; });
            c.Message($"Annotation scale {scale} removed from {n} object(s).");
        });
        r.Add("ANNORESET", async c =>
        {
            IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select annotative objects",
                    e => e.AnnotationScales != null)
                .ConfigureAwait(true);
            // Clears only the stored dimension text position. Every selected object is passed to
            // Modify, whether or not it had a position.
            int n = c.Modify(objects, e => { e.DimensionTextPosition = null; return true; });
            c.Message($"{n} object(s) reset.");
        });
        r.Add("ANNOUPDATE", async c =>
        {
            IReadOnlyList<CadEntity> objects = await c.SelectRequired(
                    "Select annotative objects",
                    e => e.Kind is EntityKind.Text or EntityKind.Dimension or EntityKind.Leader)
                .ConfigureAwait(true);
            // The new height depends on the kind. Dimensions take the text height of their
            // resolved dimension style. Leaders with a style take the style's text height times
            // its scale, with a scale of zero or less treated as 1, so 2.5 at scale 10 gives 25.
            // Text takes its style's height only when that height is above zero. Every object is
            // reported as modified because the lambda always returns true.
            int n = c.Modify(objects, e =>
            {
                if (e.Kind == EntityKind.Dimension)
                    e.Height = CadDimStyles.Resolve(c.Document, e).TextHeight;
                else if (e.Kind == EntityKind.Leader && e.LeaderStyle != null)
                {
                    CadMLeaderStyle style = CadAnnotationGraphics.MLeaderStyle(c.Document, e.LeaderStyle);
                    e.Height = style.TextHeight * (style.Scale <= 0 ? 1 : style.Scale);
                }
                else if (e.Kind == EntityKind.Text)
                {
                    CadTextStyle? style = FindTextStyle(c.Document, e.TextStyle);
                    if (style != null && style.Height > 0) e.Height = style.Height;
                }
                return true;
            });
            c.Message($"{n} object(s) updated.");
        });
        AddVariableCommand(r, "ANNOALLVISIBLE", "Enter new value for ANNOALLVISIBLE", false, false, false, null);

        // The dashed and undashed names are registered to the same handler.
        r.Add("SCALELISTEDIT", ScaleListEdit);
        r.Add("-SCALELISTEDIT", ScaleListEdit);
        r.Add("CHSPACE", ChangeSpace);
        r.Add("SPACETRANS", async c =>
        {
            CadInputResult first = await c.GetPoint("Specify first point"); if (!first.Ok) return;
            CadInputResult second = await c.GetPoint("Specify second point", first.Point); if (!second.Ok) return;
            CadPoint source = first.Point, target = second.Point;
            // The paper distance is the model distance times the scale of the first viewport that
            // is on, or times 1 when there is none. For example, points 100 apart with a viewport
            // scale of 0.02 report 2.
            c.Message($"Model-space distance {c.Number(source.DistanceTo(target))}; paper-space distance {c.Number(source.DistanceTo(target) * (FirstViewport(c)?.Scale ?? 1))}.");
        });
        r.Add("PSBSCALE", async c =>
        {
            // Only the first viewport that is on is affected, even though the prompt speaks of
            // selected viewports.
            CadPaperViewport? viewport = FirstViewport(c);
            if (viewport == null) { c.Message("No layout viewport is available."); return; }
            const string prompt = "Enter view scale for selected viewports";
            CadInputResult answer = await c.GetString(prompt, "0", true).ConfigureAwait(true);
            // Any answer other than "-1" or "0", or a cancelled prompt, ends the command without a
            // change.
            if (!answer.Ok || answer.Text is not "-1" and not "0") return;
            // The setting is stored per viewport under a name built from its Guid in "N" form (32
            // hex digits, no hyphens). An answer of 0 stores "1" and -1 stores "0".
            c.Variable("PSBSCALE:" + viewport.Id.ToString("N"), answer.Text == "0" ? "1" : "0");
        });
        r.Add("PSTSCALE", async c =>
        {
            // Reports PSLTSCALE and prompts with it as the default, but the answer is not stored.
            c.Message($"Paper scale factor: {c.Variables.Get("PSLTSCALE")}. Annotation Compliant mode is enabled.");
            await c.GetString("Enter paper scale factor or [Annotation Compliant/Non-annotative]", c.Variables.Get("PSLTSCALE")).ConfigureAwait(true);
        });
        r.Add("SPACETRANS", spacetrans);
        r.Add("PSBSCALE", psbscale);
        r.Add("PSTSCALE", pstscale);
    }

    /// <summary>
    /// With an active layout, only that layout's viewports are searched; otherwise all layouts are
    /// searched in tab order. Returns the first viewport whose On flag is set, or null.
    /// </summary>
    private static CadPaperViewport? FirstViewport(CadCommandContext c)
    {
        return (c.Document.ActiveLayoutId is Guid id
                ? c.Document.Layouts.Where(l => l.Id == id)
                : c.Document.Layouts.OrderBy(l => l.TabOrder))
            .SelectMany(l => l.Viewports)
            .FirstOrDefault(v => v.On);
    }
    // ============================================================
    // Section 46: multileaders, leaders and revision clouds
    // ============================================================
    private static string LeaderPrompt(CadCommandContext c) => "Enter first line of annotation text or <options>";

    /// <summary>
    /// Returns null if the first prompt is cancelled and an empty list if the first answer is
    /// empty. Otherwise it adds lines until an empty answer or a cancel, and a cancel after the
    /// first line keeps the lines already gathered instead of returning null.
    /// </summary>
    private static async Task<List<string>?> AnnotationLines(CadCommandContext c, string firstPrompt = "Enter first line of annotation text")
    {
        var lines = new List<string>();
        CadInputResult first = await c.GetString(firstPrompt, null, true).ConfigureAwait(true);
        if (!first.Ok) return null;
        if (first.Text.Length == 0) return lines;
        lines.Add(first.Text);
        while (true)
        {
            CadInputResult next = await c.GetString("Enter next line of annotation text", null, true).ConfigureAwait(true);
            if (!next.Ok || next.Text.Length == 0) break;
            lines.Add(next.Text);
        }
        return lines;
    }

    private static async Task LeaderCommand(CadCommandContext c)
    {
        CadInputResult start = await c.GetPoint("Specify leader start point").ConfigureAwait(true);
        if (!start.Ok) return;
        CadDimValues style = CadDimStyles.CurrentValues(c.Document);
        // The height is assigned again after Apply, so the leader ends with the current dimension
        // style's text height whatever Apply sets.
        var leader = new CadEntity { Kind = EntityKind.Leader, Points = new List<CadPoint> { start.Point }, Height = style.TextHeight };
        CadDimStyles.Apply(c.Document, leader);
        leader.Height = style.TextHeight;
        while (true)
        {
            CadInputResult p = await c.GetPoint("Specify next point or", leader.Points[^1],
                    leader.Points.Count >= 2 ? "Annotation Format Undo" : "Format Undo",
                    leader.Points.Count >= 2,
                    cursor =>
                    {
                        // The preview is a clone with the cursor appended, so the points of the
                        // leader itself are not touched. Its text is blanked so only the lines are
                        // drawn while points are picked.
                        CadEntity preview = Geometry.Clone(leader);
                        preview.Points = leader.Points.Concat(new[] { cursor }).ToList();
                        preview.Text = "";
                        return new[] { preview };
                    })
                .ConfigureAwait(true);
            if (p.IsKeyword("Format"))
            {
                CadInputResult f = await c.GetKeyword("Enter leader format option", "Spline STraight Arrow None Exit", "Exit").ConfigureAwait(true);
                // Spline sets degree 3 and STraight sets degree 0. None replaces all dimension
                // overrides with a single DIMLDRBLK of _NONE, and Arrow clears the overrides
                // entirely.
                if (f.IsKeyword("Spline")) leader.Degree = 3;
                else if (f.IsKeyword("STraight")) leader.Degree = 0;
                else if (f.IsKeyword("None"))
                    leader.DimensionOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["DIMLDRBLK"] = "_NONE" };
                else if (f.IsKeyword("Arrow"))
                    leader.DimensionOverrides = null;
            }
            else if (p.IsKeyword("Undo"))
            {
                // Undo never removes the start point, so the leader always keeps at least one
                // point.
                if (leader.Points.Count > 1) leader.Points.RemoveAt(leader.Points.Count - 1);
            }
            else if (p.Ok)
                leader.Points.Add(p.Point);
            else break;
        }
        // With fewer than two points nothing is added.
        if (leader.Points.Count < 2) return;
        CadInputResult first = await c.GetString(LeaderPrompt(c), null, true).ConfigureAwait(true);
        if (!first.Ok) return;
        if (first.Text.Length > 0)
        {
            var lines = new List<string> { first.Text };
            while (true)
            {
                CadInputResult n = await c.GetString("Enter next line of annotation text", null, true).ConfigureAwait(true);
                if (!n.Ok || n.Text.Length == 0) break;
                lines.Add(n.Text);
            }
            // Each line is MText-encoded before joining, so the \P separators are the only
            // paragraph breaks in the result.
            leader.Text = string.Join("\\P", lines.Select(CadTextCodes.EncodeMText));
        }
        else
        {
            // An empty first line leads to the annotation options instead of ending the text, and
            // Mtext is the default.
            CadInputResult option = await c.GetKeyword("Enter an annotation option", "Tolerance Copy Block None Mtext", "Mtext").ConfigureAwait(true);
            if (option.IsKeyword("Tolerance"))
            {
                CadInputResult tolerance = await c.GetString("Enter tolerance", @"{\Fgdt;j}%%v0.1%%vA", true).ConfigureAwait(true);
                if (tolerance.Ok && tolerance.Text.Length > 0)
                {
                    // The tolerance frame sits one text height above the leader's last point. Both
                    // entities are added here and the method returns, so the leader is not added a
                    // second time at the end.
                    var frame = new CadEntity { Kind = EntityKind.Text, TextKind = "TOLERANCE", Text = tolerance.Text, Height = leader.Height, Points = new List<CadPoint> { leader.Points[^1] + new CadPoint(0, leader.Height, 0) } };
                    c.Add(leader);
                    c.Add(frame);
                    return;
                }
            }
            else if (option.IsKeyword("Copy"))
            {
                CadInputResult source = await c.GetEntity("Select an object to copy",
                        e => e.Kind is EntityKind.Text or EntityKind.Leader)
                    .ConfigureAwait(true);
                // MText and leader text are copied as they are, while plain text is encoded first
                // so it reads the same as MText.
                if (source.Ok) leader.Text = source.Entity!.IsMText || source.Entity!.Kind == EntityKind.Leader ? source.Entity!.Text : CadTextCodes.EncodeMText(source.Entity!.Text);
            }
            else if (option.IsKeyword("Block"))
            {
                // Block only shows a message; the leader is still added, with no text.
                c.Message("Block annotation: insert the block at the leader end with INSERT.");
            }
            else if (option.IsKeyword("Mtext") || option.Status == CadInputStatus.None)
            {
                // When a text host exists and returns null, the text stays empty. Only when there
                // is no host does the command fall back to prompting for lines.
                string? contents = c.Editor.TextHost?.EditMText("", leader.Height,
                    c.Variables.Get("TEXTSTYLE"));
                if (contents == null && c.Editor.TextHost == null)
                {
                    List<string>? lines = await AnnotationLines(c, "Enter text").ConfigureAwait(true);
                    if (lines is { Count: > 0 })
                        contents = string.Join("\\P", lines.Select(CadTextCodes.EncodeMText));
                }
                leader.Text = contents ?? "";
            }
        }
        c.Add(leader);
    }

    private static async Task QuickLeader(CadCommandContext c)
    {
        int maxPoints = 3;
        CadInputResult start;
        while (true)
        {
            // Choosing Settings, or pressing Enter with no point, asks for the maximum point count
            // (2 to 99) and then asks for the first point again.
            start = await c.GetPoint("Specify first leader point, or", null, "Settings", true, null, "Settings").ConfigureAwait(true);
            if (!start.IsKeyword("Settings") && !start.None) break;
            CadInputResult count = await c.GetInteger("Maximum number of leader points", maxPoints, "", 2, 99).ConfigureAwait(true);
            if (count.Ok) maxPoints = count.Integer;
        }
        if (!start.Ok) return;
        CadDimValues style = CadDimStyles.CurrentValues(c.Document);
        var leader = new CadEntity { Kind = EntityKind.Leader, Points = new List<CadPoint> { start.Point } };
        CadDimStyles.Apply(c.Document, leader);
        leader.Height = style.TextHeight;
        // The start point counts toward the maximum. With the default of 3, that is the start
        // point plus two more.
        while (leader.Points.Count < maxPoints)
        {
            CadInputResult p = await c.GetPoint("Specify next point", leader.Points[^1], "", leader.Points.Count >= 2,
                cursor =>
                {
                    CadEntity preview = Geometry.Clone(leader);
                    preview.Points = leader.Points.Concat(new[] { cursor }).ToList();
                    return new[] { preview };
                }).ConfigureAwait(true);
            if (!p.Ok) break;
            leader.Points.Add(p.Point);
        }
        if (leader.Points.Count < 2) return;
        await c.GetDistance("Specify text width", null, 0, "", true).ConfigureAwait(true);
        List<string>? lines = await AnnotationLines(c, "Enter first line of annotation text <Mtext>").ConfigureAwait(true);
        // Cancelling the first text prompt drops the leader. An empty first line still adds the
        // leader, with empty text.
        if (lines == null) return;
        leader.Text = string.Join("\\P", lines.Select(CadTextCodes.EncodeMText));
        c.Add(leader);
    }

    /// <summary>
    /// Looks up the style named by CMLEADERSTYLE.
    /// </summary>
    private static CadMLeaderStyle CurrentMLeaderStyle(CadCommandContext c) =>
        CadAnnotationGraphics.MLeaderStyle(c.Document, c.Variables.Get("CMLEADERSTYLE"));

    private static async Task MLeaderCommand(CadCommandContext c)
    {
        CadMLeaderStyle style = CurrentMLeaderStyle(c);
        // A style scale of zero or less is treated as 1, and the leader height is the text height
        // times this scale.
        double scale = style.Scale <= 0 ? 1 : style.Scale;
        var leader = new CadEntity { Kind = EntityKind.Leader, LeaderStyle = style.Name, Height = style.TextHeight * scale };
        bool landingFirst = false;
        while (true)
        {
            CadInputResult p = await c.GetPoint("Specify leader arrowhead location or", null, "Landing Content Options", true, null, "Options").ConfigureAwait(true);
            if (p.IsKeyword("Landing"))
            {
                // Landing only sets a flag and asks again. The points are then picked landing
                // first and reversed later, so the arrowhead still comes first.
                landingFirst = true;
                continue;
            }
            if (p.IsKeyword("Content"))
            {
                CadInputResult corner = await c.GetPoint("Specify text location").ConfigureAwait(true);
                if (!corner.Ok) return;
                List<string>? lines = await AnnotationLines(c, "Enter text").ConfigureAwait(true);
                if (lines == null) return;
                leader.Text = string.Join("\\P", lines.Select(CadTextCodes.EncodeMText));
                CadInputResult tip = await c.GetPoint("Specify leader arrowhead location", corner.Point).ConfigureAwait(true);
                if (!tip.Ok) return;
                // Content-first builds a two-point leader. The landing end sits back from the text
                // corner toward the tip by (LandingLength + LandingGap) times the scale. For
                // example, with the corner at X 100, the tip at X 50, a landing of 8, a gap of 2
                // and a scale of 1, the landing point is at X 90.
                leader.Points = new List<CadPoint> { tip.Point, corner.Point - new CadPoint((corner.Point.X >= tip.Point.X ? 1 : -1) * (style.LandingLength + style.LandingGap) * scale, 0, 0) };
                c.Add(leader);
                return;
            }
            // Pressing Enter also opens the options. Only Leadertype changes the leader, and its
            // None choice gives degree 0, the same as Straight.
            if (p.IsKeyword("Options") || p.None)
            {
                CadInputResult option = await c.GetKeyword("Enter an option", "Leadertype lAnding Contenttype Maxpoints Firstangle Secondangle eXit", "eXit").ConfigureAwait(true);
                if (option.IsKeyword("Leadertype"))
                {
                    CadInputResult type = await c.GetKeyword("Select a leader type", "Straight sPline None", "Straight").ConfigureAwait(true);
                    leader.Degree = type.IsKeyword("sPline") ? 3 : 0;
                }
                continue;
            }
            if (!p.Ok) return;
            var points = new List<CadPoint> { p.Point };
            // Asks for at least two points and at most the style's MaxPoints, counting the first
            // point.
            while (points.Count < Math.Max(2, style.MaxPoints))
            {
                CadInputResult next = await c.GetPoint(landingFirst ? "Specify leader arrowhead location" : "Specify leader landing location",
                        points[^1], "", points.Count >= 2,
                        cursor =>
                        {
                            CadEntity preview = Geometry.Clone(leader);
                            preview.Points = points.Concat(new[] { cursor }).ToList();
                            return new[] { preview };
                        })
                    .ConfigureAwait(true);
                if (!next.Ok) break;
                points.Add(next.Point);
            }
            if (points.Count < 2) return;
            // Reversing puts the arrowhead first and the landing last, which is the order the
            // content-first path also produces.
            if (landingFirst) points.Reverse();
            leader.Points = points;
            // The side is taken from the direction of the last segment. The editor is placed half
            // a text height past the last point on that side and is given 3 for a rightward
            // landing and 5 for a leftward one.
            bool right = points[^1].X >= points[^2].X;
            // A style with non-zero Content skips the text editor, and the text is left empty.
            string? contents = style.Content != 0 ? ""
                : c.Editor.TextHost?.EditText56(new CadTextEditRequest56(
                    CadTextEditKind56.Leader, "", leader.Height, style.TextStyle,
                    points[^1] + new CadPoint(right ? leader.Height * .5 : -leader.Height * .5, 0, 0),
                    0, right ? 3 : 5))?.Item1;
            // Prompts for lines only when there is no text host; cancelling those prompts drops
            // the leader.
            if (contents == null && c.Editor.TextHost == null)
            {
                List<string>? lines = await AnnotationLines(c, "Enter text").ConfigureAwait(true);
                if (lines == null) return;
                contents = string.Join("\\P", lines.Select(CadTextCodes.EncodeMText));
            }
            leader.Text = contents ?? "";
            c.Add(leader);
            return;
        }
    }
}
