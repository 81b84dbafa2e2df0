/*
 * Runs the hatch command as an interactive prompt loop. Each pass asks for an internal point or a
 * keyword: a point goes to the HatchSession to find a boundary, and keywords either gather
 * boundaries (by selection, drawing or removal) or write hatch system variables through
 * c.Variables. Most branches that change a setting which can affect the session call
 * session.Touch. The loop ends on any reply that is neither a point nor a keyword, and then the
 * session is committed with the current hatch; the draw-boundary branch can instead commit and
 * return early.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Drives the whole hatch prompt, and its one HatchSession collects the picked, selected and
    /// drawn boundaries until a commit.
    /// </summary>
    static async Task HatchCommand(CadCommandContext c)
    {
        var variables = c.Variables;
        var session = new HatchSession(c);
        // The loop is left only by a response that is neither a point nor a keyword (checked
        // below), or by the early return in the draw-boundary branch.
        while (true)
        {
            var input = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Point,
                Prompt = "Specify internal point or",
                AllowNone = true,
                Preview = session.Preview,
                Keywords = ["Properties", "Select objects", "draW boundary", "remove Boundaries", "Advanced",
                            "DRaw order", "Origin", "ANnotative", "hatch COlor", "LAyer", "Transparency"]
            });
            if (input.Ok)
            {
                c.Message("Analyzing internal islands...");
                // The current hatch settings are read again on every pick, so option changes made
                // earlier in the loop apply to later picks; a failed pick only prints a message
                // and prompts again.
                if (!session.Pick(input.Point, CurrentHatch(c)))
                    c.Message("Valid hatch boundary not found.");
                // Skips keyword handling, since a point reply carries no keyword text.
                continue;
            }
            if (input.Status != CadInputStatus.Keyword) break;

            switch (input.Text)
            {
            case "Properties":
                await HatchProperties(c, CurrentHatch(c), true);
                session.Touch();
                break;
            case "Select objects":
                // The filter keeps hatch entities out of the selection, so only non-hatch objects
                // become boundaries.
                var choice = await c.GetSelection("Select objects", e => e.Kind != EntityKind.Hatch);
                session.Select(choice.Objects);
                break;
            case "draW boundary":
                // Asked once per use of this option, defaulting to No, and applied to every ring
                // drawn before returning to the main prompt.
                var retain = await YesNo(c, "Retain polyline boundary?", false);
                // Each pass of this outer loop collects one closed ring; declining a start point
                // ends the drawing.
                while (true)
                {
                    var ring = new List<CadPoint>();
                    // The prompt wording and allowRest depend on whether at least one ring has
                    // already been drawn in this session.
                    var first = await c.GetPoint(session.Drawn.Count == 0
                        ? "Specify start point"
                        : "Specify start point for new boundary or <apply hatch>",
                        allowRest: session.Drawn.Count > 0);
                    if (!first.Ok)
                    {
                        // A successful commit returns from the command, so the final commit after
                        // the main loop is not run twice; if it fails, control goes back to the
                        // main prompt.
                        if (session.Commit(CurrentHatch(c))) return;
                        break;
                    }
                    ring.Add(first.Point);
                    while (true)
                    {
                        // Close is only offered once the ring holds three points; the preview
                        // callback draws a guide from the ring to the cursor, and a null guide
                        // gives an empty array.
                        var next = await c.GetPoint("Specify next point or", ring[^1],
                            ring.Count >= 3 ? "Close Undo" : "Undo", true, cursor =>
                            {
                                var guide = HatchBoundaryGuide.Polyline(ring, cursor);
                                return guide == null ? [] : new[] { guide };
                            });

                        if (next.IsKeyword("Undo"))
                        {
                            // The start point is never removed, so the ring always keeps at least
                            // one point.
                            if (ring.Count > 1) ring.RemoveAt(ring.Count - 1);
                            continue;
                        }
                        // Any other reply (Close, Enter or cancel) ends the ring and moves on to
                        // validation.
                        if (next.Ok) { ring.Add(next.Point); continue; }
                        // Counts distinct points, so a ring such as A, B, A has only two and is
                        // rejected; break returns to the outer loop for a new start point.
                        if (ring.Distinct().Count() < 3) { c.Message("A boundary needs at least three points."); break; }

                        CadEntity? retained = null;
                        if (retain)
                        {
                            retained = new CadEntity
                            {
                                Kind = EntityKind.Polyline, Closed = true,
                                Points = new List<CadPoint>(ring)
                            };
                            // If adding the polyline fails, the session is given no retained
                            // entity rather than one missing from the drawing.
                            if (!c.Add(retained, true)) retained = null;
                        }
                        session.Draw(ring, retained);
                        break;
                    }
                }
                break;
            case "remove Boundaries":
                var removeSet = await c.GetSelection("Select Objects");
                // An empty selection prints nothing; otherwise the count returned by
                // RemoveBoundaries is reported.
                if (removeSet.Objects.Count > 0)
                    c.Message($"{session.RemoveBoundaries(removeSet.Objects)} boundary object(s) removed.");
                break;
            case "Advanced":
                // The Advanced submenu repeats until a reply is not a keyword, then falls back to
                // the main prompt.
                while (true)
                {
                    var advanced = await c.Request(new CadInputRequest
                    {
                        Kind = CadInputKind.Keyword, Prompt = "Enter an option", AllowNone = true,
                        Keywords = ["Boundary set", "Retain boundary", "Island detection", "Style",
                                    "Associativity", "Gap tolerance", "separate Hatches"]
                    });
                    if (advanced.Status != CadInputStatus.Keyword) break;
                    // Only the first word is matched, so "Boundary set" is handled as "Boundary"
                    // and "separate Hatches" as "separate".
                    switch (advanced.Text.Split(' ')[0])
                    {
                    case "Boundary":
                        var set = await c.GetKeyword("Specify candidate set for boundary", "New Everything", "Everything", false);
                        if (set.IsKeyword("New"))
                        {
                            var selected = await c.GetSelection("Select objects");
                            // Stores the chosen ids; a null set, used for "Everything", means no
                            // restriction.
                            session.BoundarySet = selected.Objects.Select(e => e.Id).ToHashSet();
                        }
                        else session.BoundarySet = null;
                        session.Touch();
                        break;
                    case "Retain":
                        var htRetain = variables;
                        // Yes/No answers are stored as 1 or 0; the current flag is the default
                        // shown.
                        htRetain.Set("HPBOUNDRETAIN", await YesNo(c, "Retain derived boundaries?", variables.GetFlag("HPBOUNDRETAIN")) ? 1 : 0);
                        break;
                    case "Island":
                        var htIsland = variables;
                        htIsland.Set("HPISLANDDETECTIONMODE", await YesNo(c, "Do you want island detection?",
                            variables.GetFlag("HPISLANDDETECTIONMODE")) ? 1 : 0);
                        session.Touch();
                        break;
                    case "Style":
                        // The default is mapped from the stored value (0 is Normal, 2 is Ignore,
                        // anything else Outer), and the answer is written back as 0, 2 or 1, so a
                        // stored 1 shows Outer and stays 1.
                        var style = await c.GetKeyword("Enter island detection style", opts: "Ignore Outer Normal",
                            fallback: variables.GetInt("HPISLANDDETECTION") switch { 0 => "Normal", 2 => "Ignore", _ => "Outer" });
                        variables.Set("HPISLANDDETECTION", style.IsKeyword("Normal") ? 0 : style.IsKeyword("Ignore") ? 2 : 1);
                        session.Touch();
                        break;
                    case "Associativity":
                        var htAssoc = variables;
                        htAssoc.Set("HPASSOC", await YesNo(c, "Do you want associativity?", variables.GetFlag("HPASSOC")) ? 1 : 0);
                        break;
                    case "Gap":
                        var gap = await c.GetDistance("Specify a boundary gap tolerance value", fallback: variables.GetReal("HPGAPTOL"));
                        if (gap.Ok)
                        {
                            // Values above 5000 are capped, so 7000 is stored as 5000; a cancelled
                            // distance leaves the variable and session untouched.
                            variables.Set("HPGAPTOL", Math.Min(gap.Number, 5000));
                            session.Touch();
                        }
                        break;
                    case "separate":
                        var htSeparate = variables;
                        htSeparate.Set("HPSEPARATE", await YesNo(c, "Create separate hatches?", variables.GetFlag("HPSEPARATE")) ? 1 : 0);
                        break;
                    }
                }
                break;
            case "DRaw order":
                // The stored HPDRAWORDER is the index into this array, so the order of entries is
                // significant.
                string[] orders = ["do Not assign", "send to Back", "bring to Front",
                                   "send beHind boundary", "bring in front of bounDary"];
                var order = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Keyword, Prompt = "Enter draw order", Keywords = orders,
                    Default = orders[Math.Clamp(variables.GetInt("HPDRAWORDER"), 0, 4)]
                });
                if (order.Status == CadInputStatus.Keyword) variables.Set("HPDRAWORDER", Array.IndexOf(orders, order.Text));
                break;
            case "Origin":
                var origin = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Keyword, Prompt = "",
                    Keywords = ["Use current origin", "Set new origin", "Default to boundary extents"],
                    Default = "Use current origin"
                });
                if (origin.IsKeyword("Set new origin"))
                {
                    var point = await c.GetPoint("Specify origin point");
                    // Cancelling the origin point leaves the switch early, so neither variable
                    // changes and Touch is skipped.
                    if (!point.Ok) break;
                    variables.Set("HPORIGIN", point.Point);
                    variables.Set("HPORIGINMODE", 0);
                }
                else if (origin.IsKeyword("Default to boundary extents"))
                {
                    var mode = await c.GetKeyword("Choose a point", opts: "bottomLeft bottomRight topRight topLeft Center", fallback: "bottomLeft");
                    // Unmatched text, including bottomLeft, maps to 1; mode 0 is set only with an
                    // explicit origin point.
                    variables.Set("HPORIGINMODE", mode.Text switch { "bottomRight" => 2, "topRight" => 3, "topLeft" => 4, "Center" => 5, _ => 1 });
                }
                // Also runs for "Use current origin", which changes no variable.
                session.Touch();
                break;
            case "ANnotative":
                var htAnno = variables;
                htAnno.Set("HPANNOTATIVE", await YesNo(c, "Create annotative hatch?", variables.GetFlag("HPANNOTATIVE")) ? 1 : 0);
                session.Touch();
                break;
            case "hatch COlor":
                // A null result leaves the variable unchanged; foreground and background are asked
                // and stored independently.
                var foreground = await HatchColor(c, "Enter new color for hatch", "Truecolor/COlorbook", "Use Current");
                if (foreground != null) variables.Set("HPCOLOR", foreground);
                var background = await HatchColor(c, "Enter new background color", "Truecolor/COlorbook/.", "None");
                if (background != null) variables.Set("HPBACKGROUNDCOLOR", background);
                session.Touch();
                break;
            case "LAyer":
                var layerInput = await c.GetString("Enter new layer name or [. (use current)]", "use current");
                var layerName = layerInput.Text.Trim();
                // Empty input, "use current" in any case, or "." all store "." as the use-current
                // marker.
                if (layerName.Length == 0 || layerName.Equals("use current", StringComparison.OrdinalIgnoreCase) || layerName == ".")
                    variables.Set("HPLAYER", ".");
                else
                {
                    CadLayer? layer = CadLayers.Find(c.Document, layerName);
                    // The name stored is the one on the found layer, not the typed text; an
                    // unknown name leaves HPLAYER unchanged.
                    if (layer != null) variables.Set("HPLAYER", layer.Name);
                    else c.Message($"Cannot find layer \"{layerName}\".");
                }
                session.Touch();
                break;
            case "Transparency":
                var transparency = await c.GetString(
                    "Enter transparency value or [ByLayer/ByBlock/. (use current)]", "use current");
                var transparencyText = transparency.Text.Trim();
                // Accepts ".", ByLayer/ByBlock in any case, or an integer from 0 to 90 stored as
                // the trimmed text; "45" is stored, while "95" or "4.5" only prints the message
                // and leaves HPTRANSPARENCY as it was.
                if (transparencyText.Length == 0 || transparencyText == "." ||
                    transparencyText.Equals("use current", StringComparison.OrdinalIgnoreCase))
                    variables.Set("HPTRANSPARENCY", ".");
                else if (transparencyText.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
                         transparencyText.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                    variables.Set("HPTRANSPARENCY", transparencyText);
                else if (int.TryParse(transparencyText, NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out int transparencyValue) && transparencyValue is >= 0 and <= 90)
                    variables.Set("HPTRANSPARENCY", transparencyText);
                else c.Message("Requires an integer between 0 and 90.");
                session.Touch();
                break;
            }
        }
        // Reached after the loop ends; the commit result is not checked here.
        session.Commit(CurrentHatch(c));
    }
}
