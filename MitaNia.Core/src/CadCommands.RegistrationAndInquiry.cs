/*
 * Registers the CAD command set and implements the inquiry commands and an angular constraint
 * command. Register calls each group's registration in a fixed order, then scans attribute-marked
 * static methods of CadCommands and adds only names not yet in the registry, so a name any group
 * registers is never overridden by an attribute. The inquiry commands prompt through
 * CadCommandContext and report plain text through c.Message, formatting numbers with c.Number or
 * F. CAL keeps reading expressions, evaluated by the nested Calculator over CadCalculator37, until
 * the input is cancelled or blank.
 */
using System.Globalization;
using System.Numerics;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Builds an angular dimension between two picked lines and hands it to SetConstraintValue as
    /// an "ang" constraint. Its points are the lines' intersection as vertex, one endpoint of each
    /// line as arm points, and the picked dimension-line location, in that order.
    /// </summary>
    private static async Task AngularConstraint(CadCommandContext c)
    {
        var first = await c.GetEntity("Select first line", e => e.Kind == EntityKind.Line, "", false, false);
        if (!first.Ok) return;
        // The filter rejects the first line's id, so the two picks are always different entities.
        var second = await c.GetEntity("Select second line", e => e.Kind == EntityKind.Line && e.Id != first.Entity!.Id, "", false, false);
        if (!second.Ok) return;
        var firstPoints = first.Entity!.Points;
        var secondPoints = second.Entity!.Points;
        // When no intersection is found, the command ends without creating a dimension.
        if (!TryLineIntersection(firstPoints[0], firstPoints[1], secondPoints[0], secondPoints[1], out var vertex))
        {
            c.Message("Lines are parallel.");
            return;
        }

        // The endpoint farther from the vertex is taken, so an endpoint lying on the vertex never
        // gives a zero-length arm. For example, with the vertex at (0,0) and endpoints (1,0) and
        // (5,0), (5,0) is chosen. On a tie the strict comparison picks the second endpoint.
        var p1 = Geometry.Distance(vertex, firstPoints[0]) > Geometry.Distance(vertex, firstPoints[1]) ? firstPoints[0] : firstPoints[1];
        var p2 = Geometry.Distance(vertex, secondPoints[0]) > Geometry.Distance(vertex, secondPoints[1]) ? secondPoints[0] : secondPoints[1];
        // The fourth point starts as the midpoint of the two arm points until a location is
        // picked, e.g. p1 (4,0) and p2 (0,4) give (2,2).
        var dimension = NewDimension(c, CadDimensionMode.Angular, [vertex, p1, p2, (p1 + p2) * 0.5]);
        dimension.Associations = [first.Entity.Id, second.Entity.Id];
        // One entry per associated line, in the same order as Associations.
        dimension.ConstraintVertices = [0, 0];
        var location = await c.GetPoint("Specify dimension line location", default, "", false, cursor =>
        {
            // The preview works on a clone, so moving the cursor never changes the real dimension
            // before a point is confirmed.
            var preview = Geometry.Clone(dimension);
            preview.Points = [vertex, p1, p2, cursor];
            return [preview];
        }, null);
        // If the location prompt is cancelled, the command returns before any constraint value is
        // set.
        if (!location.Ok) return;
        dimension.Points = [vertex, p1, p2, location.Point];
        await SetConstraintValue(c, dimension, "ang");
    }

    public static void Register(CadCommandRegistry registry)
    {
        RegisterInquiry(registry);
        RegisterSettings(registry);
        RegisterDraw(registry);
        RegisterModify(registry);
        RegisterProperties(registry);
        RegisterLayers(registry);
        RegisterSelection(registry);
        RegisterBlocks(registry);
        RegisterHatch(registry);
        RegisterMLine(registry);
        RegisterDimensions(registry);
        RegisterAnnotation(registry);
        RegisterOverkill56(registry);
        RegisterDrawingCleanup133(registry);
        RegisterRemoveVertex133(registry);
        RegisterSplitLayouts133(registry);
        RegisterAudit56(registry);
        RegisterText(registry);
        RegisterTables(registry);
        RegisterConstraints(registry);
        RegisterImages(registry);
        RegisterXrefs(registry);
        RegisterExchange(registry);
        RegisterFiles(registry);
        RegisterShapes(registry);
        RegisterMeshes(registry);
        RegisterOps3D(registry);
        RegisterView3D(registry);
        RegisterUcs(registry);
        RegisterMisc(registry);
        RegisterPublish(registry);
        RegisterClipboard(registry);
        RegisterGeometricConstraints(registry);
        RegisterXData(registry);
        RegisterInterface(registry);
        RegisterMatch(registry);
        RegisterGeo(registry);
        RegisterRender(registry);
        RegisterSolids(registry);
        RegisterSolidEdges(registry);
        RegisterSectionPlanes(registry);
        RegisterDrawingViews(registry);
        RegisterPointClouds(registry);
        RegisterCustomization(registry);
        RegisterRegions(registry);
        RegisterPlotStyleTables(registry);
        RegisterBatch45(registry);
        RegisterSuperHatch(registry);
        RegisterDynamicBlocks(registry);
        RegisterSurfaces(registry);
        RegisterSolView(registry);
        RegisterAnalysis(registry);
        RegisterAcis(registry);
        RegisterSheetSets(registry);
        RegisterPdfShxText(registry);
        RegisterBatch46(registry);
        RegisterGeometryCleanup(registry);
        RegisterZoom(registry);
        RegisterGripEdit(registry);
        RegisterDraw47(registry);
        RegisterModify47(registry);
        RegisterExpress56(registry);
        RegisterModify56(registry);
        RegisterText56(registry);
        RegisterPline56(registry);
        RegisterShapes56(registry);
        RegisterDims56(registry);
        RegisterInquiry56(registry);
        RegisterArrays56(registry);
        RegisterDgn56(registry);
        RegisterViewStyles56(registry);
        // Methods marked only by [CadCommand]/[Command] run under each of their names that no group took.
        foreach (var method in typeof(CadCommands).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
        {
            // Only the first attribute that is a CadCommandAttribute or a CommandAttribute counts.
            // Methods with neither get an empty name list and are skipped.
            var marked = method.GetCustomAttributes(false).OfType<Attribute>().FirstOrDefault(a => a is CadCommandAttribute or CommandAttribute);
            // A CadCommandAttribute contributes its Names followed by its Aliases, with a null
            // Aliases treated as empty. A CommandAttribute contributes only its Names.
            string[] names = marked is CadCommandAttribute command ? [.. command.Names, .. command.Aliases ?? []] : (marked as CommandAttribute)?.Names ?? [];
            // Contains is checked lazily for each name, after earlier adds in this loop. So if two
            // marked methods share a name, the first one enumerated keeps it. CreateDelegate needs
            // a static method taking a CadCommandContext and returning Task; the .NET call throws
            // if the signature differs.
            foreach (string name in names.Where(name => !registry.Contains(name)))
                registry.Add(name, method.CreateDelegate<Func<CadCommandContext, Task>>(), (marked as CadCommandAttribute)?.Summary ?? "");
        }
    }

    /// <summary>
    /// Uses the invariant culture and at most four decimals, dropping trailing zeros: 3.14159 gives
    /// "3.1416" and 2.0 gives "2".
    /// </summary>
    internal static string F(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static void RegisterInquiry(CadCommandRegistry r)
    {
        r.Add("ID", async c =>
        {
            var result = await c.GetPoint("Specify point");
            if (result.Ok)
                c.Message($"X = {c.Number(result.Point.X)}  Y = {c.Number(result.Point.Y)}  Z = {c.Number(result.Point.Z)}");
        }, blocking: true);
        r.Add("LIST", async c =>
        {
            var entities = await c.SelectRequired("Select objects", null, true);
            var count = 0;
            foreach (var entity in entities)
            {
                // The check runs before the increment, so objects 1 to 2000 are listed and the
                // 2001st prints the truncation notice instead.
                if (count++ >= 2000) { c.Message("Listing truncated after 2000 objects."); break; }
                c.Message(Describe(c, entity));
            }
        }, blocking: true);
        r.Alias("LS", "LIST");
        r.Add("DBLIST", c =>
        {
            var count = 0;
            foreach (var entity in c.Document.Entities)
            {
                if (count++ >= 5000) { c.Message("Listing truncated after 5000 objects."); break; }
                c.Message(Describe(c, entity));
            }

            // Count stays zero only when the loop never ran; after truncation it is 5001.
            if (count == 0) c.Message("The drawing is empty.");
        }, blocking: true);
        r.Add("TIME", async c =>
        {
            void Display()
            {
                var now = DateTime.Now;
                c.Message($"Current time: {now:F}");
                // A null result from Date prints as an empty string here. TDINDWG is read in days,
                // so 1.5 prints as "1.12:00:00".
                c.Message($"Times for this drawing: created {Date(c, "TDCREATE")}, updated {Date(c, "TDUPDATE")}, edit time {TimeSpan.FromDays(c.Variables.GetReal("TDINDWG")):d\\.hh\\:mm\\:ss}.");
            }
            Display();
            // The current times are always shown once; if the option prompt is cancelled, nothing
            // else happens.
            if (await c.GetOption("ON/OFF", [("Display", "D"), ("OFF", "O"), ("ON", "N"), ("Reset", "R")], "Display/ON/OFF/Reset", "On", false) is not { Ok: true } timer) return;
            switch (timer.Option)
            {
                case "Display": Display(); break;
                // ON zeroes both TDINDWG and TDUSRTIMER, while Reset below zeroes only TDUSRTIMER.
                case "ON": await c.SetVariable("TDINDWG", "0"); c.Variables.Set("TDUSRTIMER", "0"); break;
                case "OFF": await c.SetVariable("TDINDWG", c.Variables.Get("TDINDWG"), record: false); break;
                case "Reset": c.Variables.Set("TDUSRTIMER", "0"); break;
            }
        }, blocking: true);
        r.Add("STATUS", c =>
        {
            var document = c.Document; var v = c.Variables;
            // Extents cover only visible entities, while the object count on the next line
            // includes all of them.
            var extents = Geometry.Bounds(document.Entities.Where(c.IsVisible));
            c.Message($"{document.Entities.Count} objects in {document.Name}");
            c.Message($"Model space limits are X: {c.Number(v.GetPoint("LIMMIN").X)}  Y: {c.Number(v.GetPoint("LIMMIN").Y)}  ({(v.GetInt("LIMCHECK") == 1 ? "On" : "Off")})");
            c.Message($"                       X: {c.Number(v.GetPoint("LIMMAX").X)}  Y: {c.Number(v.GetPoint("LIMMAX").Y)}");
            c.Message(extents.IsEmpty ? "Model space uses        *Nothing*" : $"Model space uses        X: {c.Number(extents.MinX)}  Y: {c.Number(extents.MinY)}\n                        X: {c.Number(extents.MaxX)}  Y: {c.Number(extents.MaxY)}");
            c.Message($"Insertion base is       X: {c.Number(v.GetPoint("INSBASE").X)}  Y: {c.Number(v.GetPoint("INSBASE").Y)}  Z: {c.Number(v.GetPoint("INSBASE").Z)}");
            c.Message($"Snap resolution is      X: {c.Number(v.GetPoint("SNAPUNIT").X)}  Y: {c.Number(v.GetPoint("SNAPUNIT").Y)}");
            c.Message($"Grid spacing is         X: {c.Number(v.GetPoint("GRIDUNIT").X)}  Y: {c.Number(v.GetPoint("GRIDUNIT").Y)}");
            c.Message($"Current space:          {(c.Editor.IsPaperSpace ? "Paper space" : "Model space")}");
            c.Message($"Current layer:          \"{document.CurrentLayer}\"");
            c.Message($"Current color:          {v.Get("CECOLOR")}");
            c.Message($"Current linetype:       {v.Get("CELTYPE")}");
            c.Message($"Current lineweight:     {LineweightText(v.GetInt("CELWEIGHT"))}");
            c.Message($"Current elevation:      {c.Number(v.GetReal("ELEVATION"))}  thickness: {c.Number(v.GetReal("THICKNESS"))}");
            c.Message($"Fill {(v.GetFlag("FILLMODE") ? "on" : "off")}  Grid {(v.GetFlag("GRIDMODE") ? "on" : "off")}  Ortho {(v.GetFlag("ORTHOMODE") ? "on" : "off")}  Qtext {(v.GetFlag("QTEXTMODE") ? "on" : "off")}  Snap {(v.GetFlag("SNAPMODE") ? "on" : "off")}");
            c.Message($"Object snap modes:      {v.GetInt("OSMODE")}");
            var info = GC.GetGCMemoryInfo();
            // Bytes are divided by 1048576 (2^20) and printed with one decimal, e.g. 8589934592
            // gives 8192.0.
            c.Message($"Free physical memory:   {info.TotalAvailableMemoryBytes / 1048576.0:0.0} Mbytes");
        }, blocking: true);
        r.Add("MEASUREGEOM", async c =>
        {
            CadEntity entity;
            // An existing selection is used without prompting, and only its first entry is
            // measured.
            if (c.Selection.Count > 0)
                entity = c.Find(c.Selection.First())!;
            else if (await c.GetEntity("Select an object to measure", null, "", false) is { Ok: true } picked)
                entity = picked.Entity!;
            else return;
            // Options repeat against the same entity until the prompt is cancelled.
            while (await c.GetOption("Measure", [("Distance", "D"), ("Radius", "R"), ("Angle", "A"), ("ARea", "E"), ("Location", "L")], "Distance/Radius/Angle/Area/Location", "Exit", true) is { Ok: true } selected)
            {
                switch (selected.Option)
                {
                    case "Distance": { var a = await c.GetPoint("First point"); if (!a.Ok) break; var b = await c.GetPoint("Second point", default, "", false, m => [Line(a.Point, m)]); if (b.Ok) c.Message($"Distance = {c.Number(Geometry.Distance(a.Point, b.Point))}, angle = {Degrees56(CadAnnotationGraphics.Angle(b.Point - a.Point) * 180 / Math.PI)}"); break; }
                    // Only arcs and circles have a radius. The diameter is twice it, e.g. radius
                    // 2.5 reports Diameter = 5.
                    case "Radius": { var r = radius(entity); Report(r, r != null, "Radius", "Diameter"); break; }
                    // For a line, the vertex and first endpoint are both its start point. For
                    // other objects they are picked. In both cases the reported angle is the
                    // direction from the first endpoint to the second endpoint, converted from
                    // radians; the vertex only anchors the rubber-band preview.
                    case "Angle": { CadPoint v, f, t; if (entity.Kind == EntityKind.Line) { f = entity.Points[0]; t = entity.Points[1]; v = f; } else { var a = await c.GetPoint("Angle vertex"); var b = a.Ok ? await c.GetPoint("First endpoint", default, "", false, m => [Line(a.Point, m)]) : new CadInputResult(CadInputStatus.None); if (!a.Ok || !b.Ok) break; v = a.Point; f = b.Point; } var s = await c.GetPoint("Second endpoint", default, "", false, m => [Line(v, m)]); if (s.Ok) Report(CadAnnotationGraphics.Angle(s.Point - f) * 180 / Math.PI, true, "Object angle"); break; }
                    // A line's area is its length times the absolute thickness, e.g. length 10 and
                    // thickness -2 give 20. For other objects with at least two points, the first
                    // point is appended to close the polygon before SignedArea, and the sign is
                    // dropped.
                    case "ARea": { var area = entity.Kind == EntityKind.Line ? Geometry.Distance(entity.Points[0], entity.Points[1]) * new CadPoint(entity.Thickness, 0, 0).Length : entity.Points.Count >= 2 ? SignedArea([.. entity.Points.Append(entity.Points[0])]) : (double?)null; if (area != null) c.Message($"Area = {c.Number(Math.Abs(area.Value))}"); else c.Message("The selected object has no area."); break; }
                    // A line reports its start point and a polyline its last vertex. Any other
                    // kind asks for a point, and cancelling that prompt prints nothing.
                    default: { var v = entity.Kind == EntityKind.Line ? entity.Points[0] as CadPoint? : entity.Kind == EntityKind.Polyline ? entity.Points[^1] as CadPoint? : (await c.GetPoint("Location") is { Ok: true } location ? location.Point : null); if (v != null) c.Message($"X = {c.Number(v.Value.X)}  Y = {c.Number(v.Value.Y)}  Z = {c.Number(v.Value.Z)}"); break; }
                }
            }

            // When ok is true, value is treated as non-null. The no-value message uses the
            // lower-cased label, e.g. "no radius".
            void Report(double? value, bool ok, string label, string? alt = null) => c.Message(ok ? (alt == null ? $"{label} = {c.Number((double)value!)}" : $"{label} = {c.Number((double)value!)}, {alt} = {c.Number((double)value * 2)}") : $"The selected object has no {label.ToLowerInvariant()}.");
            double? radius(CadEntity e) => e.Kind == EntityKind.Arc ? e.Radius : e.Kind == EntityKind.Circle ? e.Radius : null;
        }, blocking: true);
        r.Add("CAL", async c =>
        {
            // A parse error prints a message and asks again. Only a cancelled or blank entry ends
            // the command.
            while (true)
            {
                var first = await ReadCalculator(c);
                if (!first.Ok || string.IsNullOrWhiteSpace(first.Text)) return;
                var parsed = Calculator.TryParse(first.Text!);
                if (!parsed.Ok) { c.Message(parsed.Error ?? "The expression is not valid."); continue; }
                var value = parsed.Value!;
                // While the value is undetermined, more input is read with that value passed as
                // pending. A blank or cancelled entry abandons it without printing a result.
                while (Calculator.Type(value) == "Unknown")
                {
                    var next = await ReadCalculator(c);
                    if (!next.Ok || string.IsNullOrWhiteSpace(next.Text)) { c.Message("Cannot return the undetermined value."); break; }
                    parsed = Calculator.TryParse(next.Text!, value);
                    if (!parsed.Ok) c.Message(parsed.Error ?? "The expression is not valid."); else value = parsed.Value!;
                }
                if (Calculator.Type(value) != "Unknown") c.Message(Calculator.Print(value));
            }
        }, blocking: true);
        r.Add("TREESTAT", c =>
        {
            var count = c.Document.Entities.Count;
            // Unlike STATUS, these extents include every entity, visible or not.
            var extents = Geometry.Bounds(c.Document.Entities);
            c.Message($"Model-space branch, oct-tree depth limit {c.Variables.GetInt("TREEDEPTH")}: {count} objects.");
            c.Message(extents.IsEmpty ? "Extents: *Nothing*" : $"Extents: {F(extents.MinX)},{F(extents.MinY)} – {F(extents.MaxX)},{F(extents.MaxY)}");
            c.Message("Spatial index: uniform grid, rebuilt when the drawing changes.");
        }, blocking: true);
        r.Add("STATS", c =>
        {
            c.Message($"Rendering statistics: {c.Document.Entities.Count} objects in the scene; the last render is shown by the 3D view.");
        }, blocking: true);
    }

    /// <summary>
    /// Non-positive values, and values that DateTime.FromOADate rejects after the offset is
    /// subtracted, give null rather than an exception.
    /// </summary>
    private static DateTime? Date(CadCommandContext c, string variable) { var value = c.Variables.GetReal(variable); if (value <= 0) return null; try { return DateTime.FromOADate(value - 2415018.5); } catch (ArgumentException) { return null; } }

    /// <summary>
    /// Values are hundredths of a millimetre: 25 gives "0.25 mm" and 211 gives "2.11 mm". Only -1,
    /// -2 and -3 map to names.
    /// </summary>
    public static string LineweightText(int value) => value switch { -1 => "BYLAYER", -2 => "BYBLOCK", -3 => "DEFAULT", _ => (value / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm" };

    /// <summary>One line of CAL input.</summary>
    private static CadInputAwaitable ReadCalculator(CadCommandContext c) => c.GetString(">> Expression", "");

    /// <summary>
    /// CAL's evaluator, over <see cref="CadCalculator37"/>: every value it gives is a finite number,
    /// so none is left Unknown and a pending value is never needed.
    /// </summary>
    private static class Calculator
    {
        /// <summary>
        /// The pending argument is not used. Success returns the evaluated double; failure returns
        /// the evaluator's reason with a null value.
        /// </summary>
        public static (bool Ok, string? Error, double? Value) TryParse(string text, double? pending = null) =>
            CadCalculator37.TryEvaluate(text, out var value, out var reason) ? (true, null, value) : (false, reason, null);
        /// <summary>
        /// Only null counts as Unknown, and every successful parse returns a value.
        /// </summary>
        public static string Type(double? value) => value is null ? "Unknown" : "Number";
        /// <summary>
        /// Prints up to 15 significant digits in invariant culture, so 0.1 + 0.2 prints as "0.3".
        /// </summary>
        public static string Print(double? value) => value!.Value.ToString("G15", CultureInfo.InvariantCulture);
    }
}
