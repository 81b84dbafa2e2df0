/*
 * Implements interactive commands that edit annotation scales on selected objects and in the
 * document's scale list, and commands that build rectangular, polar and path arrays. Each array
 * command selects objects and seeds a CadArray with defaults taken from the selection's bounds. It
 * then hands the array to ArrayCreate56, which loops over preview, grip picks and options until
 * exit. It then either passes the originals to c.Exchange with one associative array entity, or
 * adds or exchanges individual item copies. Grip edits run on a temporary entity built from the
 * array, and ArrayAssign56 copies the edited values back into the same CadArray the loop holds.
 */
using System.Threading.Tasks;
namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>OBJECTSCALE - Lists the scales assigned to the selected
    /// annotative objects and adds or deletes scales on them.</summary>
    static async Task ObjectScale(CadCommandContext c)
    {
        // Only text, leader and block-reference entities pass the selection filter.
        IReadOnlyList<CadEntity> objects = await c.SelectRequired(
            "Select annotative objects",
            e => e.Kind is EntityKind.Text or EntityKind.Leader
                         or EntityKind.Leader || CadBlocks.IsReference(e));
        while (true)
        {
            // No input (ENTER) ends the command; the loop otherwise repeats so several adds and
            // deletes can be applied to the same selection.
            CadInputResult option = await c.GetKeyword("Enter an option (ENTER to end)", "Add Delete ?", null, true);
            if (option.None) return;
            if (option.IsKeyword("?"))
            {
                foreach (CadEntity entity in objects)
                    c.Message($"{KindName(entity)}: {string.Join(", ", entity.AnnotationScales ?? ["(not annotative)"])}");
                continue;
            }
            // The current CANNOSCALE value is both shown in the prompt and used as the default
            // reply.
            CadInputResult name = await c.GetString(
                $"Enter named scale to {(option.IsKeyword("Delete") ? "delete" : "add")} or [?] <{c.Variables.Get("CANNOSCALE")}>",
                c.Variables.Get("CANNOSCALE"));
            if (!name.Ok) return;
            // Entering "?" here lists the document's scale names and re-prompts for the option
            // rather than treating "?" as a scale name.
            if (name.Text == "?")
            {
                foreach (CadAnnotationScale scale in CadAnnotationScales.List(c.Document))
                    c.Message("  " + scale.Name);
                continue;
            }
            // The name must match an entry in the document's scale list; an unknown name reports
            // and returns to the option prompt without touching any entity.
            CadAnnotationScale? scaleValue = CadAnnotationScales.Find(c.Document, name.Text);
            if (scaleValue is null) { c.Message($"Scale {name.Text} not found in the scale list."); continue; }
            // The lambda returns false for entities it leaves unchanged, and changed is reported
            // to the user as the number of objects updated.
            int changed = c.Modify(
                c.FindAll92(objects),
                e =>
                {
                    // ToList builds a new list, so edits go to a fresh list that is then assigned
                    // back; a null scale list starts empty.
                    List<string> scales = e.AnnotationScales?.ToList() ?? [];
                    if (option.IsKeyword("Delete"))
                    {
                        // Removes the first case-insensitive match; when there is none,
                        // FirstOrDefault yields null, the "" fallback is removed instead, and the
                        // entity is reported as unchanged.
                        if (!scales.Remove(scales.FirstOrDefault(s => s.Equals(scaleValue.Name, StringComparison.OrdinalIgnoreCase)) ?? ""))
                            return false;
                        // Removing the last scale sets the property to null, which the "?" listing
                        // shows as not annotative.
                        e.AnnotationScales = scales.Count > 0 ? scales : null;
                    }
                    else
                    {
                        // Adding a scale already present, compared case-insensitively, leaves the
                        // entity unchanged so it is not counted.
                        if (scales.Contains(scaleValue.Name, StringComparer.OrdinalIgnoreCase)) return false;
                        scales.Add(scaleValue.Name);
                        e.AnnotationScales = scales;
                    }
                    return true;
                });
            c.Message($"{changed} object(s) updated.");
        }
    }

    /// <summary>SCALELISTEDIT - Adds, deletes, or resets annotation scales.</summary>
    static async Task ScaleListEdit(CadCommandContext c)
    {
        while (true)
        {
            // Add is the default option; the loop ends only on Exit or no input.
            CadInputResult option = await c.GetKeyword("Enter option", "? Add Delete Reset Exit", "Add", false);
            if (option.IsKeyword("Exit") || option.None) return;
            if (option.IsKeyword("?"))
            {
                // Names are left-aligned in a 12-character column before the paper and drawing
                // unit values.
                foreach (CadAnnotationScale scale in CadAnnotationScales.List(c.Document))
                    c.Message($"  {scale.Name,-12}{CadCommandContext.Format(scale.PaperUnits)} paper = {CadCommandContext.Format(scale.DrawingUnits)} drawing");
                continue;
            }
            if (option.IsKeyword("Reset"))
            {
                // Reset needs an explicit Yes; the confirmation defaults to No.
                if ((await c.GetKeyword("Reset scale list to default entries", "Yes No", "No", false)).IsKeyword("Yes"))
                {
                    c.Touch();
                    // Reset empties the document's Scales collection after Touch is called.
                    c.Document.Scales = [];
                }
                continue;
            }
            CadInputResult name = await c.GetString(option.IsKeyword("Delete")
                ? "Enter name of scale to delete" : "Enter name of scale to add");
            // An empty or blank name silently returns to the option prompt.
            if (!name.Ok || string.IsNullOrWhiteSpace(name.Text)) continue;
            if (option.IsKeyword("Delete"))
            {
                // The scale currently named by CANNOSCALE is protected; the typed name is trimmed
                // and compared case-insensitively.
                if (name.Text.Trim().Equals(c.Variables.Get("CANNOSCALE"), StringComparison.OrdinalIgnoreCase))
                { c.Message("The current annotation scale cannot be deleted."); continue; }
                c.Touch();
                // RemoveAll drops every entry with the trimmed name, so duplicates are removed
                // together and removed counts all of them.
                int removed = CadAnnotationScales.Editable(c.Document).RemoveAll(s => s.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                c.Message(removed > 0 ? "Scale deleted." : "Scale not found.");
                continue;
            }
            CadInputResult ratio = await c.GetString("Specify scale ratio (paper units:drawing units)", "1:1");
            if (!ratio.Ok) continue;
            // Either ':' or '=' separates the two numbers, so "1:50" and "1=50" both give paper 1
            // and drawing 50, while "1:2:3" yields three parts and is rejected.
            string[] parts = ratio.Text.Split(':', '=');
            // Invariant-culture parsing means a decimal point is always '.', and zero or negative
            // values on either side are rejected.
            if (parts.Length != 2 || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double paper)
                || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double drawing)
                || paper <= 0 || drawing <= 0) { c.Message("Requires a ratio such as 1:50."); continue; }
            c.Touch();
            var scales = CadAnnotationScales.Editable(c.Document);
            // Adding an existing name replaces it: old entries with that name are removed and the
            // new one is appended at the end of the list.
            scales.RemoveAll(s => s.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            scales.Add(new CadAnnotationScale { Name = name.Text.Trim(), PaperUnits = paper, DrawingUnits = drawing });
        }
    }

    /// <summary>
    /// Binds command names to handlers; each typed array command selects objects first, and the
    /// dashed names share the same handlers as the plain ones.
    /// </summary>
    static void RegisterArrays56(CadCommandRegistry r)
    {
        r.Add("ARRAY", CadComparison.ArrayCommand, "Creates copies of objects arranged in a pattern.");
        r.Add("ARRAYRECT", async c =>
        {
            var all = await c.SelectRequired("Select objects");
            await ArrayRect56(c, all);
        }, "Distributes object copies into any combination of rows, columns, and levels.");
        r.Add("ARRAYPOLAR", async c =>
        {
            var all = await c.SelectRequired("Select objects");
            await ArrayPolar56(c, all);
        }, "Evenly distributes object copies in a circular pattern around a center point or axis of rotation.");
        r.Add("ARRAYPATH", async c =>
        {
            var all = await c.SelectRequired("Select objects");
            await ArrayPath56(c, all);
        }, "Evenly distributes object copies along a path or a portion of a path.");
        r.Add("ARRAYEDIT", ArrayEdit56, "Edits associative array objects and their source objects.");
        r.Add("-ARRAYEDIT", ArrayEdit56, "Edits associative array objects and their source objects.");
        r.Add("ARRAYCLOSE", ArrayClose56, "Saves or discards changes made to the source objects of an array.");
        r.Add("-ARRAYCLOSE", ArrayClose56, "Saves or discards changes made to the source objects of an array.");
    }

    /// <summary>
    /// Any nonzero ARRAYASSOCIATIVITY value counts as associative.
    /// </summary>
    static bool Associative56(CadCommandContext c) => c.Variables.GetInt("ARRAYASSOCIATIVITY") != 0;

    /// <summary>
    /// Source items are Geometry.Copy results with their Source cleared, so the array holds its own
    /// entities instead of the selected ones.
    /// </summary>
    static List<CadEntity> ArraySource56(IReadOnlyList<CadEntity> objects) =>
        objects.Select(o => { var copy = Geometry.Copy(o, false); copy.Source = null; return copy; }).ToList();

    /// <summary>
    /// Returns the larger of width and height; a selection with size at most 1e-9, such as a single
    /// point, yields 1 so spacings derived from it stay nonzero.
    /// </summary>
    static double ArraySize56(IReadOnlyList<CadEntity> objects, out CadBounds bounds)
    {
        bounds = Geometry.Bounds(objects);
        double size = Math.Max(bounds.Width, bounds.Height);
        return size > 1e-9 ? size : 1;
    }

    internal static Task ArrayRectFor56(CadCommandContext c, IReadOnlyList<CadEntity> objects) => ArrayRect56(c, objects);

    static async Task ArrayRect56(CadCommandContext c, IReadOnlyList<CadEntity> objects)
    {
        ArraySize56(objects, out CadBounds bounds);
        double columnSpacing = bounds.Width > 1e-9 ? bounds.Width : bounds.Height > 1e-9 ? bounds.Height : 1;
        double rowSpacing = bounds.Height > 1e-9 ? bounds.Height : columnSpacing;
        // A 10 by 4 selection starts as 4 columns at spacing 15 and 3 rows at spacing 6, based at
        // the bounds center.
        var array = new CadArray
        {
            Type = CadArrayType.Rectangular,
            Source = ArraySource56(objects),
            BasePoint = bounds.Center,
            Columns = 4, Rows = 3,
            ColumnSpacing = columnSpacing * 1.5, RowSpacing = rowSpacing * 1.5, LevelSpacing = 1,
        };
        // No associativity argument is passed, so ArrayCreate56 reads ARRAYASSOCIATIVITY itself
        // and announces the type.
        await ArrayCreate56(c, objects, array, "ASsociative Base_point COUnt Spacing COLumns Rows Levels eXit");
    }

    static async Task ArrayPolar56(CadCommandContext c, IReadOnlyList<CadEntity> objects)
    {
        // Polar defaults are 6 items over a full turn with row spacing 1.5 times the selection
        // size.
        double size = ArraySize56(objects, out CadBounds bounds);
        var array = new CadArray
        {
            Type = CadArrayType.Polar, Source = ArraySource56(objects),
            BasePoint = bounds.Center, Items = 6, FillAngle = FullTurn,
            RowSpacing = size * 1.5, LevelSpacing = 1,
        };
        bool associative = Associative56(c);
        // The type line is printed before the center prompt, which is why announced is true when
        // ArrayCreate56 is called.
        c.Message($"Type = Polar  Associative = {(associative ? "Yes" : "No")}");
        while (true)
        {
            // The loop repeats until a center is fixed; Base point reprompts after editing, and
            // any other result ends the command without creating anything.
            CadInputResult center = await c.GetPoint("Specify center point of array or", null, "Base_point Axis_of_rotation");
            if (center.Ok) { array.Center = center.Point; c.LastPoint = center.Point; break; }
            if (center.IsKeyword("Base point"))
                await ArrayBasePoint56(c, array, objects, p => p);
            else if (center.IsKeyword("Axis of rotation"))
            {
                CadInputResult first = await c.GetPoint("Specify first point on axis of rotation");
                if (!first.Ok) return;
                CadInputResult second = await c.GetPoint("Specify second point on axis of rotation", first.Point);
                if (!second.Ok) return;
                CadPoint axis = second.Point - first.Point;
                // Only an axis along Z is accepted: a second pick 5 units above the first passes,
                // a pick offset by 1 in X fails, and coincident picks fail on the length test.
                if (Math.Abs(axis.X) > 1e-9 * axis.Length3D || Math.Abs(axis.Y) > 1e-9 * axis.Length3D || axis.Length3D < 1e-12)
                    c.Message("Only an axis perpendicular to the XY plane is supported; specify the center point instead.");
                else
                {
                    // The pattern is planar, so the axis runs through the first
                    // specified point parallel to Z, and its Z comes from the
                    // array's base point rather than from the raw pick.
                    array.Center = new CadPoint(first.Point.X, first.Point.Y, array.BasePoint.Z);
                    break;
                }
            }
            else return;
        }
        await ArrayCreate56(c, objects, array, "ASsociative Base_point Items Angle_between Fill_angle ROWs Levels ROTate_items eXit", associative, announced: true);
    }

    static async Task ArrayPath56(CadCommandContext c, IReadOnlyList<CadEntity> objects)
    {
        bool associative = Associative56(c);
        c.Message($"Type = Path  Associative = {(associative ? "Yes" : "No")}");
        // The path must be a curve and must not be one of the objects being arrayed, compared by
        // Id.
        CadInputResult picked = await c.GetEntity("Select path curve",
            e => CadCurves.IsCurve(e) && !objects.Any(o => o.Id == e.Id), "", false, true);
        if (!picked.Ok) return;
        double size = ArraySize56(objects, out _);
        // Path holds a copy while PathId keeps the Id of the picked entity.
        CadEntity path = Geometry.Copy(picked.Entity!, true);
        path.Source = null;
        var array = new CadArray
        {
            Type = CadArrayType.Path, Source = ArraySource56(objects), Path = path,
            PathId = picked.Entity!.Id, BasePoint = CadCurves.StartPoint(path),
            Measure = true, ItemSpacing = size * 1.5, RowSpacing = size * 1.5, LevelSpacing = 1,
        };
        // The item count starts at the most items that fit along the path at the default item
        // spacing.
        array.Items = CadArrays.MaximumPathItems(array, array.ItemSpacing);
        await ArrayCreate56(c, objects, array,
            "ASsociative Method Base_point Tangent_direction Items Rows Levels Align_items Z_direction eXit", associative, announced: true);
    }

    static async Task ArrayCreate56(CadCommandContext c, IReadOnlyList<CadEntity> objects, CadArray array,
        string keywords, bool? associativeSetting = null, bool announced = false)
    {
        // A null setting falls back to the ARRAYASSOCIATIVITY variable.
        bool associative = associativeSetting ?? Associative56(c);
        if (!announced) c.Message($"Type = {array.TypeName}  Associative = {(associative ? "Yes" : "No")}");
        while (true)
        {
            // Validation runs before each prompt; an invalid array is warned about and its counts
            // are cut back before the preview is built.
            if (!CadArrays.TryCheck(array, out string warning))
            {
                c.Message(warning);
                ArrayReduce56(array);
            }
            CadInputResult pick = await c.GetPoint("Select grip to edit array or", null, keywords, false,
                _ => CadArrays.BuildParts(array, true), "eXit");
            if (pick.Ok) { await ArrayGripPick56(c, array, pick.Point); continue; }
            // A point pick is a grip edit; any result that is neither a point nor a keyword, and
            // eXit, ends the loop and goes on to creation.
            if (pick.Status != CadInputStatus.Keyword || pick.IsKeyword("eXit")) break;
            if (pick.IsKeyword("ASsociative"))
            {
                // The answer changes only the local flag for this array, not the system variable.
                CadInputResult reply = await c.GetKeyword("Create associative array", "Yes No", associative ? "Yes" : "No", false);
                if (reply.IsKeyword("Yes")) associative = true;
                else if (reply.IsKeyword("No")) associative = false;
                continue;
            }
            await ArrayOption56(c, array, pick.Text!, objects, p => p, 1);
        }
        // If the final check still fails, the warning is shown and nothing is created.
        if (!CadArrays.TryCheck(array, out string finalWarning)) { c.Message(finalWarning); return; }
        if (!associative)
        {
            var items = CadArrays.BuildParts(array, true);
            var matrices = CadArrays.ItemMatrices(array);
            // The originals are exchanged for the items when the first item's matrix is not the
            // identity; otherwise the items are added with c.AddRange and the originals stay.
            bool rotated = matrices is not null && matrices.Count > 0 && !matrices[0].IsIdentity;
            if (rotated)
            {
                if (c.Exchange(objects, items, false)) c.Message($"{items.Count} object(s) created.");
            }
            else
            {
                int count = c.AddRange(items, false);
                c.Message($"{count} object(s) created.");
            }
            return;
        }
        CadEntity main = CadArrays.Create(array, "0");
        // Registration happens only after the exchange succeeds, so a failed exchange leaves no
        // registered array.
        if (!c.Exchange(objects, [main], true)) return;
        CadArrays.Register(c.Document, main);
    }

    /// <summary>
    /// Caps counts at the command defaults (3 rows, 1 level, 4 columns or 6 items); the caller
    /// revalidates on the next pass, since capping alone may not satisfy the check.
    /// </summary>
    static void ArrayReduce56(CadArray array)
    {
        array.Rows = Math.Min(array.Rows, 3);
        array.Levels = 1;
        if (array.Type == CadArrayType.Rectangular) array.Columns = Math.Min(array.Columns, 4);
        else array.Items = Math.Min(array.Items, 6);
    }

    static async Task ArrayGripPick56(CadCommandContext c, CadArray array, CadPoint at)
    {
        CadEntity temporary = CadArrays.Create(array, "0");
        // A non-finite or nonpositive editor pick tolerance is replaced by 2.
        double tolerance = double.IsFinite(c.Editor.PickTolerance) && c.Editor.PickTolerance > 0 ? c.Editor.PickTolerance : 2;
        // Chooses the nearest grip within tolerance: with grips at distances 1.5 and 0.5 and
        // tolerance 2, the one at 0.5 is picked.
        CadGrip? picked = CadArrays.Grips(temporary).Select(g => (g, d: g.Position.DistanceTo(at))).Where(g => g.d <= tolerance).OrderBy(g => g.d).Select(g => (CadGrip?)g.g).FirstOrDefault();
        if (picked is not CadGrip grip) { c.Message("Select a grip of the array, or an option."); return; }
        CadInputResult target = await c.GetPoint("** STRETCH **\nSpecify stretch point",
            grip.Position, "", false, _ => CadArrays.BuildParts(array, false));
        if (!target.Ok) return;
        // A null anywhere in the MoveGrip result chain is treated as a move that changes nothing.
        CadArray? moved = CadArrays.MoveGrip(temporary, grip, target.Point, out _)?.Native?.Array;
        if (moved is null) { c.Message("The move does not change the geometry."); return; }
        // Values are copied into the existing object because ArrayCreate56 keeps using the same
        // CadArray reference.
        ArrayAssign56(array, moved);
    }

    /// <summary>
    /// Returns a clone shifted by delta, moving source items, base point, center, path and
    /// replaced-item objects; Source and each item's Objects get new lists built from
    /// Geometry.Translate results.
    /// </summary>
    static CadArray ArrayTranslated56(CadArray array, CadPoint delta)
    {
        var copy = array.Clone();
        copy.Source = copy.Source.Select(o => Geometry.Translate(o, delta)).ToList();
        copy.BasePoint += delta; copy.Center += delta;
        if (copy.Path is CadEntity path) copy.Path = Geometry.Translate(path, delta);
        if (copy.Replaced is not null)
            foreach (var item in copy.Replaced)
            {
                item.BasePoint += delta;
                item.Objects = item.Objects.Select(o => Geometry.Translate(o, delta)).ToList();
            }
        return copy;
    }

    /// <summary>
    /// Copies each array property from from; Source, Path and Replaced are assigned by reference,
    /// so array and from afterwards share those objects.
    /// </summary>
    static void ArrayAssign56(CadArray array, CadArray from)
    {
        array.Type = from.Type; array.Source = from.Source; array.BasePoint = from.BasePoint;
        array.Columns = from.Columns; array.Rows = from.Rows; array.Levels = from.Levels;
        array.ColumnSpacing = from.ColumnSpacing; array.RowSpacing = from.RowSpacing;
        array.LevelSpacing = from.LevelSpacing; array.RowElevation = from.RowElevation;
        array.AxisAngle = from.AxisAngle;
        array.Center = from.Center; array.Items = from.Items; array.FillAngle = from.FillAngle;
        array.RotateItems = from.RotateItems; array.Path = from.Path; array.PathId = from.PathId;
        array.Measure = from.Measure; array.ItemSpacing = from.ItemSpacing;
        array.AlignItems = from.AlignItems; array.ZDirection = from.ZDirection;
        array.TangentAngle = from.TangentAngle;
        array.Replaced = from.Replaced;
    }
}
