/*
 * Interactive commands that change object display settings and current-object defaults, and that
 * split, join or remove paper-space viewports. Each handler prompts through the CadCommandContext
 * and checks the answer's status or keyword before it changes the document or a system variable.
 * Selected entities are changed inside Modify callbacks, and variable changes end with Touch. Most
 * document edits are opened with BeginChange and closed with Editor.MarkModified. Viewport
 * division passes the picked viewport, sorted corners, split centre and arrangement to
 * CreateLayout, and the viewports it returns replace the divided one.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace MitaNia.Core;

/// <summary>Direct object and platform command handlers.</summary>
public static partial class CadCommands
{
    static async Task Stylize(CadCommandContext c)
    {
        // Only entities that pass IsCloud can be picked, and the stylization prompt defaults to
        // Scan.
        IReadOnlyList<CadEntity> targets = await c.SelectRequired("Select point clouds", IsCloud);
        CadInputResult option = await c.GetKeyword("Enter stylization", "Scan Object Normal Intensity Elevation Classification", "Scan");
        // A cancelled or non-keyword answer leaves every cloud unchanged.
        if (option.Status != CadInputStatus.Keyword)
            return;
        string mode = option.Text.ToLowerInvariant();
        // Normal and Classification are stored as elevation, so a cloud set to either is drawn the
        // same as Elevation.
        if (mode is "normal" or "classification") mode = "elevation";
        c.Modify(targets, entity =>
        {
            // A cloud keeps its display options in its page spec; "s" is the stylization it is drawn by.
            var properties = CadRender.Properties(entity.ImagePage);
            properties["s"] = mode;
            // Any saved classification code list is dropped on each restyle, whatever mode is
            // chosen.
            properties.Remove("classificationCodes");
            entity.ImagePage = CadRender.Format(properties);
            return true;
        });
        // REGEN is requested once, after all targets are modified, so the new stylization is
        // redrawn.
        c.Ui("REGEN");
    }

    static async Task CElColor(CadCommandContext c)
    {
        // The prompt's default is the current CECOLOR, and an empty reply leaves it as it is.
        CadInputResult value = await c.GetString("Enter default object color [Truecolor/COlorbook]", c.Variables.Get("CECOLOR"), true);
        if (value.Text.Length == 0)
            return;
        // Validation is left to TrySet; when it rejects the value, its error text is shown and the
        // drawing is not touched.
        if (!c.Variables.TrySet("CECOLOR", value.Text, out string error))
            c.Message(error);
        else
            c.Touch();
    }

    static async Task CElweight(CadCommandContext c)
    {
        int current = c.Variables.GetInt("CELWEIGHT");
        // The default is the current value as text from LineweightText, and the reply is trimmed
        // and upper-cased before matching.
        CadInputResult result = await c.GetString("Enter default lineweight for new objects or [BYLayer/BYBlock/Default/?]",
            LineweightText(current), true);
        string option = result.Text.Trim().ToUpperInvariant();
        if (option == "?")
        {
            // Standard weights are listed divided by 100 with two decimals, so 25 is shown as
            // 0.25.
            c.Message("Valid lineweights: " + string.Join(", ", CadLayers.StandardLineWeights.Select(
                value => (value / 100d).ToString("0.00", CultureInfo.InvariantCulture))));
            return;
        }
        // ParseLineweight gives null for text it cannot read, and CELWEIGHT then stays unchanged.
        int? parsed = ParseLineweight(option);
        if (parsed is null)
        {
            c.Message("Invalid lineweight.");
            return;
        }
        c.Variables.Set("CELWEIGHT", parsed.Value);
        c.Touch();
    }

    static async Task LineType(CadCommandContext c)
    {
        // The option prompt repeats after each action, and the loop ends only on an answer that is
        // not a keyword.
        while (true)
        {
            CadInputResult option = await c.GetKeyword("Enter an option", "? Create Load Set", null, true);
            if (option.Status != CadInputStatus.Keyword)
                break;
            if (option.IsKeyword("?"))
            {
                // The three built-in entries are printed first, then each linetype stored in the
                // document.
                c.Message("Linetypes defined in this drawing:\n  BYLAYER\n  BYBLOCK\n  CONTINUOUS   Solid line");
                foreach (var type in c.Document.LineTypes)
                    c.Message($"  {type.Name,-14}{type.Description}");
                continue;
            }
            if (option.IsKeyword("Load"))
            {
                // The default "*" loads every standard linetype; any other text loads only the
                // standard one whose name matches, ignoring case.
                var names = await c.GetString("Enter linetype(s) to load", "*");
                // MEASUREMENT 1 selects the metric definitions passed to LoadLineType.
                bool metric = c.Variables.GetInt("MEASUREMENT") == 1;
                int loaded = 0;
                c.BeginChange();
                // Names already in the document are skipped, and only loads that LoadLineType
                // reports as successful are counted.
                foreach (var type in StandardLineTypes.Where(type => names.Text == "*" || type.Name.Equals(names.Text, StringComparison.OrdinalIgnoreCase)))
                    if (!LineTypeExists(c.Document, type.Name) && LoadLineType(c.Document, type.Name, metric))
                        loaded++;
                // The drawing is marked modified even when nothing was loaded.
                c.Editor.MarkModified();
                c.Message($"{loaded} linetype(s) loaded.");
            }
            else if (option.IsKeyword("Set"))
            {
                var name = await c.GetString("Specify linetype name or [?]", c.Variables.Get("CELTYPE"));
                // An unknown name is first tried as a standard linetype, and it is refused only if
                // that load fails; the option prompt then returns.
                if (!LineTypeExists(c.Document, name.Text) && !LoadLineType(c.Document, name.Text, c.Variables.GetInt("MEASUREMENT") == 1))
                {
                    c.Message("Linetype " + name.Text + " not found.");
                    continue;
                }
                // BYLAYER and BYBLOCK are stored upper-case whatever spelling is typed, while
                // other names keep the case typed.
                c.Variables.Set("CELTYPE", string.Equals(name.Text, "BYLAYER", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name.Text, "BYBLOCK", StringComparison.OrdinalIgnoreCase)
                        ? name.Text.ToUpperInvariant() : name.Text);
                c.Touch();
            }
            else if (option.IsKeyword("Create"))
            {
                var name = await c.GetString("Enter name of linetype to create");
                // An empty name returns to the option prompt without asking for text or a pattern.
                if (name.Text.Length == 0)
                    continue;
                var text = await c.GetString("Descriptive text");
                var pattern = await c.GetString("Enter linetype pattern (on next line): A,");
                // Leading A, a and comma characters are trimmed, so "A,0.5,-0.25" yields 0.5 and
                // -0.25; any item that fails to parse becomes NaN.
                var values = pattern.Text.TrimStart('A', 'a', ',')
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : double.NaN)
                    .ToList();
                // An empty list, an unparsed item or an infinite value rejects the whole pattern.
                if (values.Count == 0 || values.Any(value => !double.IsFinite(value)))
                {
                    c.Message("Invalid linetype pattern.");
                    continue;
                }
                c.BeginChange();
                // A linetype with the same name in any case is removed first, so Create replaces
                // it rather than adding a duplicate.
                c.Document.LineTypes.RemoveAll(type => type.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase));
                c.Document.LineTypes.Add(new CadLineType { Name = name.Text, Description = text.Text, Pattern = values });
                c.Editor.MarkModified();
            }
        }
    }

    static async Task ChangeToLayer(CadCommandContext c)
    {
        var targets = await c.SelectRequired("Select objects or [Settings]");
        var option = await c.GetKeyword("Change ByBlock to ByLayer?", "Yes No", "Yes");
        bool byBlock = option.IsKeyword("Yes");
        // The callback returns true for every entity, whether or not anything on it changed, and
        // the count Modify returns is reported below.
        int changed = c.Modify(targets, entity =>
        {
            // ByLayer colour is stored as null, ByBlock as "BYBLOCK"; lineweight -2 is ByBlock, -1 ByLayer.
            if (string.Equals(entity.Color, CadColors.ByBlockText, StringComparison.OrdinalIgnoreCase))
                entity.Color = null;
            if (string.Equals(entity.LineType, "ByBlock", StringComparison.OrdinalIgnoreCase))
                entity.LineType = "ByLayer";
            if (entity.LineWeight == -2)
                entity.LineWeight = -1;
            // The model keeps no rotation property apart from the geometry's own angle, so a Yes
            // answer has nothing more to drop.
            return true;
        });
        c.Message($"{changed} object(s) changed to ByLayer.");
    }

    static async Task CopyToLayer(CadCommandContext c)
    {
        // The selection may be empty; the destination layer can still be created.
        var sources = await c.SelectRequired("Select objects to copy", allowEmpty: true);
        // The reply is trimmed, and it defaults to the current layer.
        string layer = (await c.GetString("Specify destination layer name or [?/Name]", c.Document.CurrentLayer)).Text.Trim();
        // Layer names compare ignoring case, and declining creation ends the command with nothing
        // copied.
        if (!c.Document.Layers.Any(item => item.Name.Equals(layer, StringComparison.OrdinalIgnoreCase)))
        {
            var create = await c.GetKeyword("Destination layer \"" + layer + "\" does not exist. Create it?", "Yes No", "Yes");
            if (!create.IsKeyword("Yes"))
                return;
            c.BeginChange();
            c.Document.Layers.Add(new CadLayer { Name = layer });
        }
        // Copies are made and put on the layer before any point is asked for, and the source
        // objects are left unchanged.
        var duplicates = sources.Select(entity =>
        {
            var clone = Geometry.Clone(entity);
            clone.Layer = layer;
            return clone;
        }).ToList();
        // With no point and no Displacement keyword, for example on eXit or a cancel, the copies
        // stay where the sources are.
        var basePoint = await c.GetPoint("Specify base point or", null, "Displacement eXit");
        if (basePoint.Ok)
        {
            var point = await c.GetPoint("Specify second point", basePoint.Point);
            if (point.Ok)
                foreach (var duplicate in duplicates)
                    Geometry.Translate(duplicate, point.Point - basePoint.Point);
        }
        else if (basePoint.IsKeyword("Displacement"))
        {
            // The displacement defaults to 0,0,0 and is applied to each copy as a vector.
            var displacement = await c.GetPoint("Specify displacement", null, "", false, null, "0,0,0");
            if (displacement.Ok)
                foreach (var duplicate in duplicates)
                    Geometry.Translate(duplicate, displacement.Point);
        }
        // The copies are added in one call whichever move was chosen, and the count it returns is
        // the one reported.
        int added = c.AddRange(duplicates, false);
        c.Message($"{added} object(s) copied and placed on layer \"{layer}\".");
    }

    static async Task Transparency(CadCommandContext c)
    {
        // The default keyword mirrors the current TRANSPARENCYDISPLAY flag.
        var value = await c.GetKeyword("Enter transparency display mode", "ON OFF",
            c.Variables.GetFlag("TRANSPARENCYDISPLAY") ? "ON" : "OFF");
        if (value.Status == CadInputStatus.Keyword)
        {
            // The variable is stored as 1 or 0, and REGEN runs only when a keyword was given.
            c.Variables.Set("TRANSPARENCYDISPLAY", value.IsKeyword("ON") ? 1 : 0);
            c.Ui("REGEN");
        }
    }

    static async Task Vports(CadCommandContext c)
    {
        var head = await c.GetKeyword("Enter number of viewports or optionTitled/Join/Single/?/2/3/4", "2 3 4 Title Join Single ?/List", "List");
        if (head.IsKeyword("?"))
        {
            // This lists saved view names from the document, not paper viewports.
            c.Message("Saved viewports: " + string.Join(", ", c.Document.Views.Select(view => view.Name)));
            return;
        }
        if (head.IsKeyword("Join"))
        {
            CadPaperViewport first = await SelectPaperViewport(c, "Specify first corner of viewport to join");
            CadPaperViewport second = await SelectPaperViewport(c);
            // Picking the same viewport twice changes nothing; otherwise the second one is removed
            // and the first is kept as it was.
            if (first.Id != second.Id)
            {
                c.BeginChange();
                c.Document.PaperViewports.Remove(second);
            }
            c.Editor.MarkModified();
            return;
        }

        // The 2 and Title options both ask for orientation but map Horizontal to opposite
        // row/column arrays.
        int[]? arrangement = head.IsKeyword("Single") ? [1] : head.IsKeyword("3") ? [3] : head.IsKeyword("4") ? [2, 2] :
            head.IsKeyword("Title") ? (await c.GetKeyword("Horizontal or Vertical", "Horizontal Vertical")).IsKeyword("Horizontal") ? [1, 2] : [2, 1] :
            head.IsKeyword("2") ? (await c.GetKeyword("Horizontal or Vertical", "Horizontal Vertical")).IsKeyword("Horizontal") ? [2, 1] : [1, 2] : null;
        // Only these five keywords build an arrangement, which CreateLayout reads as rows then
        // columns: 2 Horizontal gives [2,1], two stacked viewports, and 3 gives [3], three rows in
        // one column.
        if (arrangement is null || !head.IsKeyword("Single") && !head.IsKeyword("3") && !head.IsKeyword("4")
            && !head.IsKeyword("Title") && !head.IsKeyword("2"))
        {
            c.Message("Enter 2, 3, 4, Title, Join, Single, or ?.");
            return;
        }
        if (head.IsKeyword("Single"))
        {
            // Single removes the second viewport, so the first (the layout's own) is never removed here.
            var point = c.Document.PaperViewports.Skip(1).FirstOrDefault();
            if (point is null)
            {
                c.Message("Only one viewport is present.");
                return;
            }
            c.BeginChange();
            c.Document.PaperViewports.Remove(point);
            c.Editor.MarkModified();
            return;
        }
        CadPaperViewport area = await SelectPaperViewport(c, "Specify first corner of viewport to divide");
        // The first corner is fixed at the picked viewport's lower-left paper bound and serves as
        // the base point for the opposite-corner prompt.
        CadPoint firstPoint = new(area.PaperBounds.MinX, area.PaperBounds.MinY);
        CadPoint secondPoint = (await c.GetPoint("Specify opposite corner", firstPoint)).Point;
        // For 4 the split centre is the midpoint of the two corners at the first corner's Z; the
        // other arrangements ask for a centre point.
        CadViewportAxis axis = head.IsKeyword("4")
            ? new CadViewportAxis(new CadPoint((firstPoint.X + secondPoint.X) / 2,
                (firstPoint.Y + secondPoint.Y) / 2, firstPoint.Z), new CadPoint(0, 0, 0), 2, 2)
            : await c.GetPoint("Specify center point");
        // Yes keeps the divided viewport's view height in each new viewport; No derives the view
        // height from each piece's height and the scale.
        var fitted = await c.GetKeyword("Fit views to new viewports?", "Yes No", "Yes");
        // The corners are ordered per axis, so min and max hold the lower and upper bounds
        // whichever way the corners were picked.
        CadPaperViewport[] created = CreateLayout(c.Document, area, axis, arrangement,
            new CadPoint(Math.Min(firstPoint.X, secondPoint.X), Math.Min(firstPoint.Y, secondPoint.Y), Math.Min(firstPoint.Z, secondPoint.Z)),
            new CadPoint(Math.Max(firstPoint.X, secondPoint.X), Math.Max(firstPoint.Y, secondPoint.Y), Math.Max(firstPoint.Z, secondPoint.Z)), fitted.IsKeyword("Yes"));
        c.BeginChange();
        // The divided viewport is replaced by the new ones, which are appended after the remaining
        // viewports.
        if (!c.Document.PaperViewports.Contains(created[0]))
        {
            c.Document.PaperViewports.Remove(area);
            foreach (var viewport in created)
                c.Document.PaperViewports.Add(viewport);
        }
        c.Editor.MarkModified();
    }

    static async Task<CadPaperViewport> SelectPaperViewport(CadCommandContext c, string prompt = "Select a viewport")
    {
        while (true)
        {
            // Viewports are not drawing objects; the one under the picked point is taken.
            var pick = await c.GetPoint(prompt);
            // Cancelling the pick ends the whole command by throwing CadCommandException.
            if (!pick.Ok) throw new CadCommandException("Nothing selected.");
            // Where viewports overlap, the last listed one that contains the point is chosen.
            var selected = c.Document.PaperViewports.LastOrDefault(viewport => viewport.ContainsPaper(pick.Point));
            if (selected is not null)
                return selected;
            // A pick that hits no viewport prints a notice and asks again.
            c.Message("*Select a viewport*");
        }
    }

    /// <summary>
    /// Divides the rectangle from min to max into rows by columns of viewports (the arrangement
    /// holds the rows, then the columns); a split in two passes through the axis centre when it lies
    /// inside. Each new viewport takes the divided one's view centre, twist, layer and frozen layers;
    /// with fit it shows the same model height, otherwise it keeps the divided one's scale.
    /// </summary>
    static CadPaperViewport[] CreateLayout(CadDocument document, CadPaperViewport area, CadViewportAxis axis, int[] arrangement, CadPoint min, CadPoint max, bool fit)
    {
        // A single-entry arrangement means one column, so [3] gives three rows.
        int rows = arrangement[0], columns = arrangement.Length > 1 ? arrangement[1] : 1;
        // Cuts returns count+1 ascending bounds: with two parts and a centre strictly inside, 0 to
        // 90 at 20 gives [0,20,90]; otherwise they are even, so three parts give [0,30,60,90] and
        // a centre at 0 gives [0,45,90].
        static double[] Cuts(double from, double to, double center, int count) =>
            count == 2 && center > from && center < to ? [from, center, to] : [.. Enumerable.Range(0, count + 1).Select(i => from + (to - from) * i / count)];
        // Columns cut at the centre's X and rows at its Y, so [2,2] splits at the centre in both
        // directions.
        double[] xs = Cuts(min.X, max.X, axis.Center.X, columns), ys = Cuts(min.Y, max.Y, axis.Center.Y, rows);
        var created = new List<CadPaperViewport>();
        // Rows are listed from the top down, columns from left to right.
        for (int row = rows - 1; row >= 0; row--)
            for (int column = 0; column < columns; column++)
            {
                // ys ascends, so starting from the last row places the top row first in the
                // result.
                double height = ys[row + 1] - ys[row];
                // Without fit, the view height is the piece's paper height divided by the scale:
                // 40 at scale 0.5 gives 80. Each viewport gets its own copy of the frozen-layer
                // list.
                created.Add(new CadPaperViewport
                {
                    Center = new CadPoint((xs[column] + xs[column + 1]) / 2, (ys[row] + ys[row + 1]) / 2),
                    Width = xs[column + 1] - xs[column], Height = height, ViewCenter = area.ViewCenter,
                    ViewHeight = fit ? area.ViewHeight : height / area.Scale, TwistAngle = area.TwistAngle,
                    Layer = area.Layer, FrozenLayers = [.. area.FrozenLayers]
                });
            }
        // The array keeps top-down, left-to-right order, and the caller checks its first element.
        return [.. created];
    }
}
