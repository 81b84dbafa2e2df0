/*
 * Holds small state classes for CAD editing commands: block editing, section and detail views,
 * visibility states, grip edits, hatch edits, purging and hyperlinks. A command fills an
 * instance's public fields first, then passes its methods on as callbacks. Those callbacks are
 * name predicates (usually trimmed input compared without case), preview builders that map a
 * cursor point to entities, and Apply methods whose bool says whether an entity changed. The grip
 * classes chain together: DimensionTextMove, LengthenPreview, VertexInsertPreview and BulgeEdit
 * reach the edited entity through edit.option, a GripOptionEdit, which makes each edited copy with
 * Geometry.Copy.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    // A per-dimension DIM-variable override; keys ignore case.
    private static void SetDimensionOverride(CadEntity e, string variable, string value) =>
        (e.DimensionOverrides ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))[variable] = value;

    private sealed partial class ForeignDefinitionScan
    {
        /// <summary>
        /// Definitions already visited; it must be non-null before Collect runs.
        /// </summary>
        public HashSet<CadNativeDefinition> foreign;
        public CleanupKinds133 kinds;

        /// <summary>
        /// Walks a definition and every native definition nested in its parts, depth first.
        /// HashSet.Add returns false for a definition already in the set, so each definition is
        /// entered once and a cycle of nested definitions cannot recurse forever.
        /// </summary>
        internal void Collect(CadNativeDefinition definition)
        {
            if (!foreign.Add(definition)) return;
            foreach (CadEntity part in definition.Parts)
            {
                CadNativeObject native = part.Native;
                if (native != null) Collect(native.Definition);
            }
        }

        /// <summary>
        /// A part is kept when Matches133 rejects it for the configured kinds.
        /// </summary>
        internal bool IsKept(CadEntity part) => !Matches133(part, kinds);
    }

    private sealed class SectionViewProjection
    {
        public CadPoint origin;
        public CadPoint center;
        public CadPoint right;
        public (CadEntity, CadDrawingViews.Definition) parent;
        public CadPoint up;
        public string name;

        /// <summary>
        /// Converts a paper-space point to model space by dividing the offset from origin by the
        /// parent view's scale, then laying it along the right and up axes from center. Example:
        /// scale 2 and paper offset (10, 4) give center + right*5 + up*2.
        /// </summary>
        internal CadPoint ToModel(CadPoint paper)
        {
            CadPoint offset = paper - origin;
            return center + right * (offset.X / parent.Item2.Scale) + up * (offset.Y / parent.Item2.Scale);
        }

        /// <summary>
        /// Finds other views whose description mentions "section". The prefix test ignores case,
        /// but excluding this view's own key is an exact, case-sensitive comparison.
        /// </summary>
        internal bool IsOtherSectionView(KeyValuePair<string, string> p) =>
            p.Key.StartsWith("DVIEW:", StringComparison.OrdinalIgnoreCase) && p.Key != "DVIEW:" + name
            && p.Value.Contains("section", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class DetailViewShift
    {
        public CadPoint offset;
        public string name;

        /// <summary>
        /// Undoes a shift by translating by the negated offset. It returns true so it can serve
        /// where an Apply-style callback is expected.
        /// </summary>
        internal bool ShiftBack(CadEntity e)
        {
            Geometry.Translate(e, offset * -1d);
            return true;
        }

        internal bool IsOtherDetailView(KeyValuePair<string, string> p) =>
            p.Key.StartsWith("DVIEW:", StringComparison.OrdinalIgnoreCase) && p.Key != "DVIEW:" + name
            && p.Value.Contains("detail", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ParameterDimensionPreview
    {
        public string kind;
        public CadInputResult start;
        public CadBlockParameter p;

        internal bool IsOfKind(CadBlockParameter p) => p.Type == kind;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // A cursor on the start point would give a zero-length dimension, so the preview stays
            // empty until the cursor moves more than 1e-9 away.
            if (Geometry.Distance(cursor, start.Point) < 1e-09) return Array.Empty<CadEntity>();
            // The label is shown when it is non-empty; otherwise the parameter name is used, so
            // Label must not be null.
            CadEntity dimension = new()
            {
                Kind = EntityKind.Dimension,
                DimensionMode = CadDimensionMode.Aligned,
                Points = [start.Point, cursor],
                Text = p.Label.Length > 0 ? p.Label : p.Name
            };
            return [dimension];
        }
    }

    private sealed class ParameterOffsetPreview
    {
        public CadPoint normal;
        public ParameterDimensionPreview outer;

        /// <summary>
        /// Dot product of the cursor's offset from the parameter base with normal. This is the
        /// signed distance along normal when normal has unit length. Example: base (0,0), normal
        /// (0,1) and cursor (5,3) give 3.
        /// </summary>
        internal double OffsetAlong(CadPoint at) =>
            (at.X - outer.p.Base.X) * normal.X + (at.Y - outer.p.Base.Y) * normal.Y;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor)
        {
            // The third point sets where the dimension line sits: the base moved along normal by
            // the cursor's offset. Only the cursor's perpendicular component matters.
            CadEntity dimension = new()
            {
                Kind = EntityKind.Dimension,
                DimensionMode = CadDimensionMode.Aligned,
                Points = [outer.p.Base, outer.p.End, outer.p.Base + normal * OffsetAlong(cursor)],
                Text = outer.p.Label.Length > 0 ? outer.p.Label : outer.p.Name
            };
            return [dimension];
        }
    }

    private sealed class VisibilityStateRename
    {
        public CadInputResult name;
        public CadVisibilityState state;
        public CadInputResult to;

        /// <summary>
        /// Compares the trimmed typed name with the state name, ignoring case.
        /// </summary>
        internal bool IsNamed(CadVisibilityState s) =>
            s.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reports a clash only with a different state object, compared by reference. Renaming a
        /// state to its own name with different casing therefore does not clash with itself.
        /// </summary>
        internal bool IsOtherWithTargetName(CadVisibilityState s) =>
            !ReferenceEquals(s, state) && s.Name.Equals(to.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class VisibilityStateName
    {
        public CadInputResult name;

        internal bool IsNamed(CadVisibilityState s) =>
            s.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class VisibilityStateObjects
    {
        public CadDynamicBlock dynamic;
        public IReadOnlyList<CadEntity> objects;

        internal bool IsCurrent(CadVisibilityState s) =>
            s.Name.Equals(dynamic.CurrentState, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Scans the selection linearly on every call.
        /// </summary>
        internal bool IsSelected(Guid id) => objects.Any(e => e.Id == id);
    }

    private sealed class SelectedObjects
    {
        public IReadOnlyList<CadEntity> objects;

        internal bool Contains(Guid id) => objects.Any(e => e.Id == id);
    }

    private sealed class AttributeTagMatch
    {
        public CadInputResult tag;

        internal bool Matches(CadEntity a) =>
            string.Equals(a.AttributeTag, tag.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class LookupParameterCheck
    {
        public CadDynamicBlock dynamic;
        public CadBlockParameter lookup;

        /// <summary>
        /// Only the text before the first dot names the parameter, so "Width.Value" is looked up as
        /// "Width".
        /// </summary>
        internal bool IsMissingParameter(string n) => dynamic.Parameter(n.Split('.')[0]) == null;

        /// <summary>
        /// A lookup table belongs to this parameter when its last column carries the parameter's
        /// name (case ignored). The Kind test is exact and case-sensitive, and a table without
        /// columns never matches.
        /// </summary>
        internal bool IsLookupTable(CadBlockTable t) =>
            t.Kind == "Lookup" && t.Columns.Count > 0
            && t.Columns[^1].Equals(lookup.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Applies the same test as IsLookupTable.
        /// </summary>
        internal bool IsLookupTableToRemove(CadBlockTable t) =>
            t.Kind == "Lookup" && t.Columns.Count > 0
            && t.Columns[^1].Equals(lookup.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Type must equal "Lookup" exactly; the parameter name is compared without case.
        /// </summary>
        internal bool IsLookupAction(CadBlockAction a) =>
            a.Type == "Lookup" && a.Parameter.Equals(lookup.Name, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MissingParameterCheck
    {
        public CadDynamicBlock dynamic;

        /// <summary>
        /// Splits at the first dot in the same way as LookupParameterCheck.
        /// </summary>
        internal bool IsMissingParameter(string n) => dynamic.Parameter(n.Split('.')[0]) == null;
    }

    private sealed class NamedEntryMatch
    {
        public CadInputResult name;

        /// <summary>
        /// Matches on the tuple's first item only.
        /// </summary>
        internal bool IsNamed((string, string, string) s) =>
            s.Item1.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class DynamicPropertyEdit
    {
        public CadCommandContext c;
        public CadInputResult property;
        public CadInputResult value;
        /// <summary>
        /// Overwritten by the out argument on every Apply call, so it holds the outcome of the most
        /// recent entity.
        /// </summary>
        public string reason;

        internal bool IsDynamic(CadEntity e) => CadDynamicBlocks.SourceBlock(c.Document, e) != null;

        /// <summary>
        /// Property and value are trimmed before they are passed on; the bool result comes straight
        /// from SetProperty.
        /// </summary>
        internal bool Apply(CadEntity e) =>
            CadDynamicBlocks.SetProperty(c.Document, e, property.Text.Trim(), value.Text.Trim(), out reason);
    }

    private sealed class StretchFramePreview
    {
        public CadInputResult corner;

        /// <summary>
        /// Rubber-band frame from the first picked corner to the cursor.
        /// </summary>
        internal IEnumerable<CadEntity> Preview(CadPoint cursor) => [StretchFrame79(corner.Point, cursor)];
    }

    private sealed class StretchActionName
    {
        public CadInputResult name;

        internal bool IsNamed(CadBlockAction a) =>
            a.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ActionFramePreview
    {
        public CadInputResult corner;

        internal IEnumerable<CadEntity> Preview(CadPoint cursor) => [StretchFrame79(corner.Point, cursor)];
    }

    private sealed class ActionName
    {
        public CadInputResult name;

        internal bool IsNamed(CadBlockAction a) =>
            a.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class CurrentVisibilityState
    {
        public CadDynamicBlock dynamic;

        internal bool IsCurrent(CadVisibilityState s) =>
            s.Name.Equals(dynamic.CurrentState, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class VisibilityStateToShow
    {
        public CadInputResult name;

        internal bool IsNamed(CadVisibilityState s) =>
            s.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class VisibilityStateToDelete
    {
        public CadInputResult name;

        internal bool IsNamed(CadVisibilityState s) =>
            s.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ExportModelSpaceCommand
    {
        public CadCommandRegistry r;

        internal async Task RunAsync(CadCommandContext c)
        {
            // Maps the stored setting to a default keyword: 1 is Extents, 2 is Window, and any
            // other value, including 0, shows as Display.
            string current = c.Variables.GetInt("EXPORTMODELSPACE") switch
            {
                1 => "Extents",
                2 => "Window",
                _ => "Display"
            };
            // Offers the current mode as the default answer.
            CadInputResult choice = await c.GetKeyword("What to export", "Display Extents Window Format", current, false);
            // Format runs another command and leaves EXPORTMODELSPACE untouched.
            if (choice.IsKeyword("Format"))
            {
                await TryGetAndRun(r, "EXPORTEPLOTFORMAT", c);
                return;
            }
            // Only a keyword answer is stored. Cancelled or other input keeps the old value.
            // Display writes "0", so a stored 5 reads as Display and is saved back as 0.
            if (choice.Status == CadInputStatus.Keyword)
                c.Variables.Set("EXPORTMODELSPACE", choice.IsKeyword("Extents") ? "1" : choice.IsKeyword("Window") ? "2" : "0");
        }
    }

    private sealed class BoxContainment
    {
        public CadBounds box;

        internal bool IsInside(CadEntity e)
        {
            CadBounds bounds = Geometry.Bounds([e]);
            // Containment is inclusive: an entity touching the box edge counts as inside.
            return bounds.MinX >= box.MinX && bounds.MaxX <= box.MaxX && bounds.MinY >= box.MinY && bounds.MaxY <= box.MaxY;
        }
    }

    private sealed class WildcardMatch
    {
        public string pattern;

        internal bool Matches(string n) => Wildcard(n, pattern);
    }

    private sealed class DimStyleExistence
    {
        public CadCommandContext c;

        internal bool Exists((string, Dictionary<string, string>) s) => CadDimStyles.Find(c.Document, s.Item1) != null;
    }

    private sealed class ImagePathRemap
    {
        public string from;
        public string to;

        internal string Remap(string path)
        {
            // The pattern "*" moves every image into the target folder while keeping its file
            // name, so "old/pics/a.png" becomes to combined with "a.png".
            if (from == "*") return Path.Combine(to, Path.GetFileName(path));
            // A path that does not start with the prefix is returned unchanged. Otherwise only the
            // prefix is swapped: from "old" and to "new" turn "old/a.png" into "new/a.png".
            if (!path.StartsWith(from, StringComparison.OrdinalIgnoreCase)) return path;
            return to + path.Substring(from.Length);
        }

        internal bool Apply(CadEntity e)
        {
            string remapped = Remap(e.ImagePath);
            // Returns false when remapping leaves the path as it was, so unchanged images are not
            // reported as edited.
            if (remapped == e.ImagePath) return false;
            e.ImagePath = remapped;
            return true;
        }
    }

    private sealed class PurgeReport
    {
        public CadCommandContext c;
        public int count;
        public List<CadEntity> placed;
        public List<(string Block, CadEntity Entity)> inBlocks;
        public CadDocument document;

        /// <summary>
        /// Prints one indented line per purge finding and counts it.
        /// </summary>
        internal void Report(string group, string name, string reason)
        {
            c.Message($"  {group} \"{name}\": {reason}");
            count++;
        }

        /// <summary>
        /// Builds a reason string from two sources: a count of placed objects and the distinct
        /// block names, case ignored, whose entities satisfy the predicate. Only five names are
        /// listed. Seven blocks give five names followed by "and 2 more". With no use at all the
        /// result is an empty string.
        /// </summary>
        internal string Usage(Func<CadEntity, bool> uses)
        {
            int inDrawing = placed.Count(uses);
            List<string> blocks = inBlocks.Where(p => uses(p.Entity)).Select(p => p.Block)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> parts = new();
            if (inDrawing > 0) parts.Add($"used by {inDrawing} object(s) in the drawing");
            if (blocks.Count > 0)
                parts.Add("used in block(s) " + string.Join(", ", blocks.Take(5)) + (blocks.Count > 5 ? $" and {blocks.Count - 5} more" : ""));
            return string.Join("; ", parts);
        }
    }

    private sealed class DimStyleUsage
    {
        public CadDimStyle style;
        public PurgeReport report;

        /// <summary>
        /// A dimension or leader with no style of its own counts as using the document's current
        /// style.
        /// </summary>
        internal bool Uses(CadEntity e) =>
            e.Kind is EntityKind.Dimension or EntityKind.Leader
            && string.Equals(e.DimensionStyle ?? CadDimStyles.CurrentName(report.document), style.Name, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class HyperlinkAttach
    {
        public string link;

        internal bool Apply(CadEntity e)
        {
            // Sets the link unconditionally and always reports a change.
            e.Hyperlink = link;
            return true;
        }
    }

    private sealed class HyperlinkValue
    {
        public string value;

        internal bool Apply(CadEntity e)
        {
            e.Hyperlink = value;
            return true;
        }
    }

    private sealed class HyperlinkReplace
    {
        public CadInputResult find;
        public CadInputResult replace;

        internal bool Apply(CadEntity e)
        {
            // Entities without a hyperlink, or whose link lacks the search text, are left alone
            // and reported as unchanged.
            if (e.Hyperlink == null || !e.Hyperlink.Contains(find.Text, StringComparison.OrdinalIgnoreCase)) return false;
            // Replaces every occurrence of the search text, ignoring case.
            e.Hyperlink = e.Hyperlink.Replace(find.Text, replace.Text, StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }

    private sealed class CleanupEligibility
    {
        public CadCommandContext c;

        internal bool IsEligible(CadEntity e) => CadGeometryCleanup.IsEligible(c.Document, e);
    }

    private sealed class GripEdit76
    {
        public CadCommandContext c;
        public List<CadEntity> selected;
        public CadGrip grip;
        public CadPoint basePoint;

        internal bool IsEditableSelection(CadEntity e) => c.Editor.Selection.Contains(e.Id) && c.IsEditable(e);

        /// <summary>
        /// Stretches the grip position by the cursor's displacement from the base point.
        /// </summary>
        internal List<CadEntity> Stretch(CadPoint p) => StretchGrips(selected, grip.Position, p - basePoint);

        internal List<CadEntity> Move(CadPoint p) =>
            Keep(selected, e => Geometry.Translate(e, p - basePoint)).ToList();

        /// <summary>
        /// The angle is absolute: the direction from the base point to the cursor measured from the
        /// X axis, not relative to any earlier pick.
        /// </summary>
        internal List<CadEntity> Rotate(CadPoint p) =>
            Keep(selected, e => Geometry.Rotate(e, basePoint, Math.Atan2(p.Y - basePoint.Y, p.X - basePoint.X))).ToList();

        /// <summary>
        /// The scale factor is the cursor's distance from the base point, so a cursor 2 units away
        /// doubles the size. The 1e-9 floor prevents a factor of zero when the cursor sits on the
        /// base point.
        /// </summary>
        internal List<CadEntity> Scale(CadPoint p) =>
            Keep(selected, e => Geometry.Scale(e, basePoint, Math.Max(1e-09, Geometry.Distance(basePoint, p)))).ToList();

        internal List<CadEntity> Mirror(CadPoint p)
        {
            // A cursor on the base point gives no mirror line, so nothing is produced.
            if (Geometry.Distance(p, basePoint) < 1e-12) return new List<CadEntity>();
            return Keep(selected, e => Geometry.Mirror(e, basePoint, p)).ToList();
        }
    }

    private sealed class GripModeInput
    {
        public Func<CadPoint, List<CadEntity>> result;
        public CadInputResult input;
        public double? number;
        public GripEdit76 edit;

        internal IEnumerable<CadEntity> Preview(CadPoint p) => result(p);

        /// <summary>
        /// A mode matches when it starts with the typed text in upper case, so "ro" selects
        /// "ROTATE". Empty text matches every mode.
        /// </summary>
        internal bool MatchesMode(string m) => m.StartsWith(input.Text.ToUpperInvariant(), StringComparison.Ordinal);

        /// <summary>
        /// A typed number is used as the angle directly; otherwise the angle comes from the base
        /// point to the picked point.
        /// </summary>
        internal CadEntity RotateBy(CadEntity e) =>
            Geometry.Rotate(e, edit.basePoint,
                number ?? Math.Atan2(input.Point.Y - edit.basePoint.Y, input.Point.X - edit.basePoint.X));

        /// <summary>
        /// Requires number to be set; a null value throws here.
        /// </summary>
        internal CadEntity ScaleBy(CadEntity e) => Geometry.Scale(e, edit.basePoint, number.Value);
    }

    private sealed class GripOptionEdit
    {
        public CadEntity owner;
        public string option;
        public CadGrip grip;

        /// <summary>
        /// Applies the change to the value Geometry.Copy returns, not to owner itself, and returns
        /// that entity.
        /// </summary>
        internal CadEntity Changed(Action<CadEntity> change)
        {
            CadEntity copy = Geometry.Copy(owner, true);
            change(copy);
            return copy;
        }

        /// <summary>
        /// Clears any manual text position and sets DIMTAD to 1 for the above-line option,
        /// otherwise to 0.
        /// </summary>
        internal void ResetTextPosition(CadEntity e)
        {
            e.DimensionTextPosition = null;
            SetDimensionOverride(e, "DIMTAD", option == "ABOVEDIMLINE" ? "1" : "0");
        }

        /// <summary>
        /// Used as an index filter that drops the grip's own point.
        /// </summary>
        internal bool IsOtherPoint(CadPoint point, int i) => i != grip.Index;

        /// <summary>
        /// Drops the bulge at the grip's index in the same way.
        /// </summary>
        internal bool IsOtherBulge(double bulge, int i) => i != grip.Index;
    }

    private sealed class HatchGripEdit
    {
        public (CadPoint Start, CadPoint End, int Loop, int Vertex, int) insert;
        public (CadPoint Start, CadPoint End, int Loop, int Vertex, int) remove;
        public (CadPoint Start, CadPoint End, int Loop, int Vertex, int) arc;
        public GripOptionEdit option;

        /// <summary>
        /// The new vertex goes right after the grip's vertex and takes its Z from the segment
        /// start, so the loop stays in one plane.
        /// </summary>
        internal CadEntity WithVertex(CadPoint at) =>
            option.Changed(e => e.HatchLoops[insert.Loop].Insert(insert.Vertex + 1, new CadPoint(at.X, at.Y, insert.Start.Z)));

        internal IEnumerable<CadEntity> PreviewVertex(CadPoint p) => [WithVertex(p)];

        /// <summary>
        /// Removes the vertex from the entity passed in; it makes no copy itself.
        /// </summary>
        internal void RemoveVertex(CadEntity e) => e.HatchLoops[remove.Loop].RemoveAt(remove.Vertex);

        /// <summary>
        /// Inserts the arc approximation points after the segment's start vertex, running from
        /// Start through the cursor to End.
        /// </summary>
        internal CadEntity WithArc(CadPoint through) =>
            option.Changed(e => e.HatchLoops[arc.Loop].InsertRange(arc.Vertex + 1, CadGrips.ArcPointsThrough(arc.Start, through, arc.End)));

        internal IEnumerable<CadEntity> PreviewArc(CadPoint p) => [WithArc(p)];
    }

    private sealed class DimensionTextMove
    {
        public string mode;
        public HatchGripEdit edit;

        /// <summary>
        /// Stores the picked text position together with the DIMTMOVE mode as overrides on the
        /// copy.
        /// </summary>
        internal CadEntity MovedTo(CadPoint at) =>
            edit.option.Changed(e =>
            {
                e.DimensionTextPosition = at;
                SetDimensionOverride(e, "DIMTMOVE", mode);
            });

        internal IEnumerable<CadEntity> Preview(CadPoint p) => [MovedTo(p)];
    }

    private sealed class LengthenPreview
    {
        public CadPoint end;
        public HatchGripEdit edit;

        internal IEnumerable<CadEntity> Preview(CadPoint p)
        {
            // LengthenTo returning null means no valid result, and the preview shows nothing.
            CadEntity lengthened = LengthenTo(edit.option.owner, end, p);
            if (lengthened == null) return Array.Empty<CadEntity>();
            return [lengthened];
        }
    }

    private sealed class VertexInsertPreview
    {
        public int after;
        public HatchGripEdit edit;

        internal IEnumerable<CadEntity> Preview(CadPoint p) => [InsertVertex(edit.option.owner, after, p)];
    }

    private sealed class BulgeEdit
    {
        public int i;
        public CadPoint a;
        public CadPoint b;
        public HatchGripEdit edit;

        internal CadEntity Through(CadPoint through)
        {
            CadEntity copy = Geometry.Copy(edit.option.owner, true);
            List<double> bulges = (edit.option.owner.Bulges ?? new List<double>()).ToList();
            while (bulges.Count < edit.option.owner.Points.Count) bulges.Add(0d);
            bulges[i] = CadCurves.BulgeThrough(a, through, b);
            // If every bulge is effectively zero the list is dropped. Example: three points, no
            // bulges, i = 1 gives [0, b, 0], which is kept only if b is nonzero.
            copy.Bulges = bulges.Any(x => Math.Abs(x) > 1e-12) ? bulges : null;
            return copy;
        }

        internal IEnumerable<CadEntity> Preview(CadPoint p) => [Through(p)];
    }

    private sealed class LayoutById
    {
        public Guid id;

        internal bool Matches(CadLayout l) => l.Id == id;
    }

    private sealed class HatchAreaUpdate
    {
        public List<HatchArea> areas;

        internal bool Apply(CadEntity e)
        {
            // Loops are flattened in area order, so loop indices follow the order of the areas.
            e.HatchLoops = areas.SelectMany(area => area.Loops).ToList();
            // Area records are rebuilt only when the entity already had them, each holding the
            // distinct ids of its source objects.
            if (e.HatchAreas != null)
                e.HatchAreas = areas.Select(area => new CadHatchArea
                {
                    Objects = area.Objects.Select(o => o.Id).Distinct().ToList()
                }).ToList();
            return true;
        }
    }

    private sealed partial class OriginInput
    {
        public CadInputResult origin;
        public CadCommandContext c;
    }
}
