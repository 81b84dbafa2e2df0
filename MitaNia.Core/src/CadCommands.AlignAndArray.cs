/*
 * Runs three interactive commands that select objects, prompt for points and options, and turn the
 * answers into 3D transformation matrices. Align asks for source and destination points in
 * alternating pairs, while AlignSpace collects every source point before any destination. Both
 * apply a single matrix to the selection through Transform3D: a translation for one point pair, or
 * AlignFrames for two or three. Array builds a list of rotation or offset matrices and passes them
 * to CopyTransformed to create the copies.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task AlignAsync(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        List<CadPoint> source = new(), destination = new();
        string prompt;
        for (int index = 1; index <= 3; index++)
        {
            prompt = index == 1 ? "first" : index == 2 ? "second" : "third";
            // Empty input is accepted only from the second pair onward, so it ends collection;
            // rejecting the first source point leaves no points and ends the command.
            var first = await c.GetPoint($"Specify {prompt} source point" + (index > 1 ? " or <continue>" : ""), allowEmpty: index > 1);
            if (!first.Ok) break;
            var second = await c.GetPoint($"Specify {prompt} destination point", first.Point);
            // Cancelling a destination point abandons the whole command, whereas an empty source
            // point only stops collecting.
            if (!second.Ok) return;
            source.Add(first.Point); destination.Add(second.Point);
        }
        if (source.Count == 0) return;
        CadMatrix3D matrix;
        if (source.Count == 1)
            matrix = CadMatrix3D.Translation(destination[0] - source[0]);
        else
        {
            matrix = AlignFrames(source, destination);
            // The scaling option is offered only when exactly two pairs were given.
            if (source.Count == 2 && (await c.GetKeyword("Scale objects based on alignment points?", "Yes No", "No")).IsKeyword("Yes"))
            {
                // The scale is the ratio of destination spacing to source spacing, with Math.Max
                // avoiding division by zero for coincident source points. For example, source
                // points 2 apart and destination points 6 apart give a scale of 3 about the first
                // destination point.
                double scale = (destination[1] - destination[0]).Length3D / Math.Max(1e-12, (source[1] - source[0]).Length3D);
                matrix = CadMatrix3D.Scaling(destination[0], scale) * matrix;
            }
        }
        Transform3D(c, entities, matrix);
    }

    private static async Task AlignSpaceAsync(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        string[] prompts = ["Specify base point or [Copy]", "Specify second point or [Continue]", "Specify third point or [Continue]"];
        List<CadPoint> source = new();
        for (int index = 0; index < prompts.Length; index++)
        {
            // Starting with the second prompt, the previous point is passed as the base, Continue
            // is offered, and empty input is allowed.
            var result = await c.GetPoint(prompts[index], source.Count > 0 ? source[^1] : null, source.Count > 0 ? "Continue" : "", source.Count > 0);
            if (!result.Ok) break;
            source.Add(result.Point);
        }
        if (source.Count == 0) return;
        List<CadPoint> destination = [];
        for (int index = 0; index < source.Count; index++)
        {
            string prompt = index switch { 0 => "Specify first destination point", 1 => "Specify second destination point or [eXit]", _ => "Specify third destination point or [eXit]" };
            var result = await c.GetPoint(prompt, destination.Count > 0 ? destination[^1] : null, index > 0 ? "eXit" : "", index > 0);
            if (!result.Ok) break; destination.Add(result.Point);
        }
        if (destination.Count == 0) return;
        int count = destination.Count;
        // Stopping the destination prompts early leaves fewer destinations than sources, so the
        // sources are trimmed to match. For example, 3 sources and 2 destinations align only the
        // first 2 sources.
        var matrix = count == 1 ? CadMatrix3D.Translation(destination[0] - source[0]) : AlignFrames(source.Take(count).ToList(), destination);
        Transform3D(c, entities, matrix);
    }

    private static async Task ArrayAsync(CadCommandContext c)
    {
        var entities = await c.SelectRequired("Select objects");
        var type = await c.GetKeyword("Enter the type of array", "Rectangular Polar", "Rectangular");
        if (type.IsKeyword("Polar"))
        {
            var count = await c.GetInteger("Enter the number of items in the array", minimum: 2);
            if (!count.Ok) return;
            var fill = await c.GetReal("Specify the angle to fill (+=ccw, -=cw)", 360, allowNegative: true);
            if (!fill.Ok) return;
            var rotate = await c.GetKeyword("Rotate arrayed objects?", "Yes No", "Yes");
            var first = await c.GetPoint("Specify center point of array");
            if (!first.Ok) return;
            var second = await c.GetPoint("Specify second point on axis of rotation", first.Point);
            if (!second.Ok) return;
            var axis = second.Point - first.Point;
            if (axis.Length3D < 1e-12) return;
            double angle = fill.Number * Math.PI / 180;
            int n = count.Integer;
            // A full turn divides by n, because the last item would otherwise land on the
            // original. Any other fill divides by n - 1, so items sit at both ends. For example, 4
            // items over 360° step 90°, and over 180° step 60°.
            double step = Math.Abs(Math.Abs(angle) - FullTurn) < 1e-9 ? angle / n : angle / (n - 1);
            List<CadMatrix3D> matrices = [];
            var center = Geometry.Bounds(entities).Center;
            // The loop starts at 1 because index 0 is the original selection.
            for (int index = 1; index < n; index++)
            {
                var matrix = CadMatrix3D.Rotation(first.Point, axis, step * index);
                // Without rotation, each copy is translated by the distance the bounds center
                // would move, so it follows the circular path while keeping its orientation.
                matrices.Add(rotate.IsKeyword("No") ? CadMatrix3D.Translation(matrix.Transform(center) - center) : matrix);
            }
            CopyTransformed(c, entities, matrices);
            return;
        }
        // Any status other than Keyword ends the command here.
        if (type.Status != CadInputStatus.Keyword) return;
        var rows = await c.GetInteger("Enter the number of rows (---)", 1, minimum: 1);
        if (!rows.Ok) return;
        var columns = await c.GetInteger("Enter the number of columns (|||)", 1, minimum: 1);
        if (!columns.Ok) return;
        var levels = await c.GetInteger("Enter the number of levels (...)", 1, minimum: 1);
        if (!levels.Ok) return;
        double rowDistance = 0, columnDistance = 0, levelDistance = 0;
        // A distance is asked only for a dimension with more than one item; the others stay 0.
        if (rows.Integer > 1) { var r = await c.GetDistance("Specify the distance between rows (---)"); if (!r.Ok) return; rowDistance = r.Number; }
        if (columns.Integer > 1) { var r = await c.GetDistance("Specify the distance between columns (|||)"); if (!r.Ok) return; columnDistance = r.Number; }
        if (levels.Integer > 1) { var r = await c.GetDistance("Specify the distance between levels (...)"); if (!r.Ok) return; levelDistance = r.Number; }
        List<CadMatrix3D> matrices2 = [];
        for (int level = 0; level < levels.Integer; level++)
        for (int row = 0; row < rows.Integer; row++)
        for (int column = 0; column < columns.Integer; column++)
            if (row + column + level > 0)
                matrices2.Add(CadMatrix3D.Translation(new CadPoint(column * columnDistance, row * rowDistance, level * levelDistance)));
        CopyTransformed(c, entities, matrices2);
    }
}
