/*
 * Runs a drawing audit command and works out an axis from user input. AuditDrawing asks whether to
 * fix errors and runs Audit56 once without fixing. Only when fixing was requested and problems
 * were found does it call BeginChange and run Audit56 again in fix mode. It then prints the result
 * lines and can also write them to a report file. GetAxis takes an axis keyword, a picked entity
 * or two points and returns an origin with a direction vector, or null when input is cancelled or
 * the points coincide.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task AuditDrawing(CadCommandContext c)
    {
        CadInputResult answer = await c.GetKeyword("Fix any errors detected? [Yes/No]", "Yes No", "No", false);
        // Any answer other than a chosen keyword ends the command before any audit runs.
        if (answer.Status != CadInputStatus.Keyword)
        {
            return;
        }
        bool fix = answer.IsKeyword("Yes");
        // This first pass only counts problems; when no fix follows, its lines are the ones
        // reported.
        AuditResult56 check = Audit56(c.Editor, false);
        AuditResult56 result = check;
        if (fix && check.Found > 0)
        {
            // The change begins before the fixing pass, and the drawing is marked modified only
            // after that pass.
            c.BeginChange();
            result = Audit56(c.Editor, true);
            c.Editor.MarkModified();
        }
        foreach (string line in result.Lines)
        {
            c.Message(line);
        }
        // Reports are written only when AUDITCTL is 1 and the drawing has a non-empty path.
        if (c.Variables.GetInt("AUDITCTL") == 1)
        {
            string drawingPath = c.Editor.DrawingPath;
            if (drawingPath != null && drawingPath.Length > 0)
            {
                // For example, plans/site.dwg gives plans/site.adt beside it.
                string reportPath = System.IO.Path.ChangeExtension(drawingPath, ".adt");
                // Only IO and access errors are caught and shown as a message; other exceptions
                // propagate.
                try
                {
                    StringBuilder report = new StringBuilder();
                    report.AppendLine($"VectorCAD audit of {System.IO.Path.GetFileName(drawingPath)}, {DateTime.Now.ToString("F", CultureInfo.CurrentCulture)}");
                    report.AppendLine(fix ? "Fix any errors detected? Yes" : "Fix any errors detected? No");
                    foreach (string line in result.Lines)
                    {
                        report.AppendLine(line);
                    }
                    System.IO.File.WriteAllText(reportPath, report.ToString());
                    c.Message("Audit report written to " + reportPath + ".");
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    c.Message("The audit report could not be written: " + ex.Message);
                }
            }
        }
    }
    private static async Task<(CadPoint, CadPoint)?> GetAxis(CadCommandContext c, string prompt, System.Collections.Generic.IReadOnlyList<CadEntity> objects)
    {
        CadInputResult first = await c.GetPoint(prompt, default(CadPoint?), "Object Last View Xaxis Yaxis Zaxis 2points", false, null, null);
        if (first.IsKeyword("Xaxis") || first.IsKeyword("Yaxis") || first.IsKeyword("Zaxis") || first.IsKeyword("View"))
        {
            // The prompt uses the keyword's first letter, so Yaxis gives "Y"; a cancelled point
            // falls back to the default CadPoint.
            CadInputResult origin = await c.GetPoint("Specify a point on the " + (first.IsKeyword("View") ? "view direction" : first.Text.Substring(0, 1) + " ") + " axis", default(CadPoint), "", true, null, "0,0,0");
            CadPoint direction = first.IsKeyword("Xaxis") ? CadVector.UnitX : (first.IsKeyword("Yaxis") ? CadVector.UnitY : (first.IsKeyword("View") ? c.Variables.GetPoint("VIEWDIR") : CadVector.UnitZ));
            return (origin.Ok ? origin.Point : default(CadPoint), direction);
        }
        if (first.IsKeyword("Object"))
        {
            CadInputResult picked = await c.GetEntity("Select a line, circle, arc, or 2D-polyline segment", (CadEntity e) => e.Kind is EntityKind.Line or EntityKind.Polyline or EntityKind.Circle or EntityKind.Arc, "", false, false);
            if (!picked.Ok)
            {
                return null;
            }
            CadEntity entity = picked.Entity;
            bool centered = entity.Kind is EntityKind.Circle or EntityKind.Arc;
            // Circles and arcs give their center with a Z direction; lines and polylines use their
            // first two points, so (1,2,0) and (4,6,0) give direction (3,4,0).
            return centered ? (entity.Center, CadVector.UnitZ) : (entity.Points[0], entity.Points[1] - entity.Points[0]);
        }
        CadPoint start;
        // A typed point is used directly; the Last and 2points keywords, or a cancel, lead to a
        // prompt for the first point.
        if (first.Ok)
        {
            start = first.Point;
        }
        else
        {
            CadInputResult startInput = await c.GetPoint("Specify first point on axis", default(CadPoint?), "", false, null, null);
            if (!startInput.Ok)
            {
                return null;
            }
            start = startInput.Point;
        }
        CadInputResult end = await c.GetPoint("Specify second point on axis", start, "", false, null, null);
        if (!end.Ok)
        {
            return null;
        }
        // Points closer than 1E-12 define no direction, so no axis is returned.
        if ((end.Point - start).Length3D < 1E-12)
        {
            return null;
        }
        return (start, end.Point - start);
    }
}
