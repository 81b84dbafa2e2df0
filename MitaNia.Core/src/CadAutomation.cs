/*
 * Limits how much an automated run of editor commands can grow a drawing, and defines two
 * view-style records. A budget object records the lowest entity and point counts it has seen,
 * starting from the drawing at construction. CheckBefore turns the next command token into an
 * estimate of the entities and points it will add. CheckAdditional then compares current growth
 * plus that estimate against the two caps and throws if either would be exceeded.
 */
namespace MitaNia.Core;

/// <summary>Caps accumulated automation changes before another mutation can commit them.</summary>
public sealed class CadAutomationBudget
{
    /// <summary>
    /// Low-water marks that only ever decrease, so deleting objects and drawing new ones still
    /// counts as growth.
    /// </summary>
    int minimumEntities;
    long minimumPoints;
    readonly int maximumNewEntities;
    readonly long maximumAddedPoints;

    public CadAutomationBudget(CadEditor editor, int maximumNewEntities = 4096, long maximumAddedPoints = 250000)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (maximumNewEntities < 1 || maximumAddedPoints < 1) throw new ArgumentOutOfRangeException(nameof(maximumNewEntities));
        minimumEntities = editor.Document.Entities.Count;
        minimumPoints = PointCount(editor.Document.Entities);
        this.maximumNewEntities = maximumNewEntities;
        this.maximumAddedPoints = maximumAddedPoints;
    }

    // Estimates the scene after the next normal command token is applied. UNDO/REDO
    // use recorded size metadata, so they cannot restore work outside the cap.
    public void CheckBefore(CadEditor editor, string token)
    {
        // With a command already running, the token is an argument to that command rather than a
        // new command name, so it is not resolved as an alias.
        var command = editor.ActiveCommand.Length==0 ? editor.CommandAliases.Resolve(token) : editor.ActiveCommand;
        long entities = 0, points = 0;
        switch(command)
        {
            case "STRETCH":
                points=editor.EstimateStretchAddedPoints(token); break;
            case "COPY": case "MIRROR": case "OFFSET":
                // Once the command is running, the selection may already have been consumed, so
                // the ids saved from the previous selection are used instead.
                var members=editor.ActiveCommand==command ? new HashSet<Guid>(editor.PreviousSelectionIds) : editor.Selection;
                var copied=editor.Document.Entities.Where(entity=>members.Contains(entity.Id) && editor.IsEditable(entity)).ToArray();
                // OFFSET is charged at least one entity even when nothing editable is selected.
                entities=Math.Max(command=="OFFSET" ? 1 : 0, copied.Length); points=PointCount(copied); break;
            case "ARRAYRECT":
                var preview=editor.BuildPreview(default); entities=preview.Count; points=PointCount(preview); break;
            case "EXPLODE":
                foreach(var entity in editor.Document.Entities.Where(entity=>editor.Selection.Contains(entity.Id) && editor.IsEditable(entity)))
                {
                    // A polyline explodes into one line per segment, plus a closing segment if
                    // closed; 4 points closed gives 3+1=4 lines and 8 points.
                    if(entity.Kind==EntityKind.Polyline){var segments=Math.Max(0,entity.Points.Count-1)+(entity.Closed ? 1 : 0);entities+=segments;points+=segments*2L;}
                    else if(entity.Kind==EntityKind.Hatch){entities+=entity.HatchLoops.Count;points+=entity.HatchLoops.Sum(loop=>(long)loop.Count);}
                    else if(entity.Kind==EntityKind.Dimension){entities+=16;points+=32;}
                }
                break;
            case "HATCH":
                var hatch=editor.BuildPreview(default); entities=hatch.Count; points=PointCount(hatch); break;
            case "LINE":
                var option=token.Trim().TrimStart('_').ToUpperInvariant();
                // Undo, an empty token, or a close that cannot form a new segment adds nothing, so
                // no growth is charged.
                if(editor.ActiveCommand=="LINE" && (option is "U" or "UNDO" or "" || (option is "C" or "CLOSE" && (editor.PendingPoints.Count<3 || editor.PendingPoints[^1]==editor.PendingPoints[0])))) break;
                entities=1; points=2; break;
            case "PLINE":
                var pline=token.Trim().TrimStart('_').ToUpperInvariant();
                if(editor.ActiveCommand=="PLINE" && pline is "U" or "UNDO") break;
                if(editor.ActiveCommand=="PLINE" && pline is "" or "C" or "CLOSE")
                {
                    // Finishing with Enter needs 2 pending points and closing needs 3; below that
                    // no polyline is committed.
                    var needed=pline.Length == 0 ? 2 : 3;
                    if(editor.PendingPoints.Count<needed) break;
                    entities=1; points=editor.PendingPoints.Count; break;
                }
                // Any other token is taken as one more vertex for the polyline.
                entities=1; points=editor.PendingPoints.Count+1; break;
            case "RECTANG": entities=1; points=4; break;
            // The vertex count is unknown before the prompt is answered, so a fixed upper bound is
            // charged.
            case "POLYGON": entities=1; points=4096; break;
            case "ELLIPSE": case "TEXT": case "CIRCLE": case "POINT": case "ARC": entities=1;break;
            case "DIMLINEAR": case "DIMALIGNED": entities=1; points=3; break;
            case "FILLET": entities=1; break;
            case "CHAMFER": entities=1; points=2; break;
            // Charged as the largest editable line's point count, with a floor of 2 when there are
            // no lines.
            case "TRIM": entities=1; points=Math.Max(2,editor.Document.Entities.Where(entity=>entity.Kind==EntityKind.Line && editor.IsEditable(entity)).Select(entity=>PointCount([entity])).DefaultIfEmpty(0).Max()); break;
            case "REDO":
                if(!editor.TryGetRedoSize(out var redoEntities, out var redoPoints)) break;
                // Growth from redo is the recorded size minus the current size, floored at zero
                // when redo shrinks the drawing.
                entities=Math.Max(0, redoEntities-editor.Document.Entities.Count);
                points=Math.Max(0, redoPoints-PointCount(editor.Document.Entities));
                break;
            case "UNDO":
                if(editor.TryGetUndoSize(out var undoEntities, out var undoPoints))
                {
                    entities=Math.Max(0, undoEntities-editor.Document.Entities.Count);
                    points=Math.Max(0, undoPoints-PointCount(editor.Document.Entities));
                }
                break;
        }
        CheckAdditional(editor, entities, points);
    }

    public void CheckAdditional(CadEditor editor, long entities, long points)
    {
        // Lowering the baselines first makes growth relative to the smallest state seen: starting
        // at 10 entities, deleting down to 6, then adding 4 counts as 4 new, not 0.
        minimumEntities=Math.Min(minimumEntities, editor.Document.Entities.Count);
        var currentPoints=PointCount(editor.Document.Entities);
        minimumPoints=Math.Min(minimumPoints, currentPoints);
        // The subtraction is done in long to avoid int overflow when adding the estimate.
        if(editor.Document.Entities.Count-(long)minimumEntities+entities>maximumNewEntities)
            throw new InvalidOperationException($"The automation exceeds the budget of {maximumNewEntities} new objects; nothing was changed.");
        if(currentPoints-minimumPoints+points>maximumAddedPoints)
            throw new InvalidOperationException($"The automation exceeds the budget of {maximumAddedPoints} new stored points; nothing was changed.");
    }

    /// <summary>
    /// Stored points include every hatch loop vertex as well as the entity's own points, summed as
    /// long.
    /// </summary>
    public static long PointCount(IEnumerable<CadEntity> entities)=>entities.Sum(entity=>entity.Points.Count+entity.HatchLoops.Sum(loop=>(long)loop.Count));
}

/// <summary>
/// Display settings for a section view; ExcludeCharacters holds a comma-separated list of
/// characters in a single string.
/// </summary>
public sealed record CadSectionViewStyle56(
    string Name, double TextHeight = 5, string Prefix = "SECTION",
    string? TextColor = null, string LineType = "PHANTOM", string? LineColor = null, bool ShowLabel = true,
    bool ShowScale = true, bool ShowHatch = true, string Hatch = "ANSI31", double HatchScale = 1,
    string ExcludeCharacters = "I,O,Q,S,X,Z");

/// <summary>
/// Display settings for a detail view, with an optional line connecting it to its source.
/// </summary>
public sealed record CadDetailViewStyle56(
    string Name, double TextHeight = 5, string Prefix = "DETAIL",
    string? TextColor = null, string LineType = "CONTINUOUS", string? BoundaryColor = null,
    bool ShowLabel = true, bool ShowScale = true, bool ConnectionLine = false);
