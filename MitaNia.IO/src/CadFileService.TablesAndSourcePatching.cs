/*
 * Moves document-wide tables between the ACadSharp model and the app's CadDocument, and rebuilds a
 * native file from its original bytes on save. ReadTables39 copies header overrides, styles,
 * groups and views into the document, dropping values that match built-in defaults. WriteTables39
 * mirrors it and also deletes native groups and views the document no longer holds.
 * BuildFromSource re-reads the source file, applies layers, blocks and entities, and then calls
 * WriteTables39 and the remaining writers, which resolve members through the entities written
 * earlier. PlainMText and TransformInsert are helpers for text flattening and block-reference
 * transforms.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using MitaNia.Core;
using System.Runtime.InteropServices;
using CadDocument = MitaNia.Core.CadDocument;
using View = ACadSharp.Tables.View;
namespace MitaNia.IO;
public static partial class CadFileService
{
    /// <summary>
    /// The entities map links native handles to document entity ids and is used to resolve group
    /// members and other per-entity data.
    /// </summary>
    private static void ReadTables39(ACadSharp.CadDocument db, CadDocument document, IReadOnlyDictionary<ulong, Guid> entities)
    {
        foreach (var (ident, reader, _) in HeaderVariables)
        {
            // Only values that differ from the registered default are stored, so the document
            // keeps overrides alone. A variable with no definition is never stored, and a reader
            // failing with one of the listed exceptions just skips that variable.
            try { var value = reader(db.Header); if (CadSystemVariables.Definitions.TryGetValue(ident, out var definition) && value != definition.Default) document.Variables[ident] = value; }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException) { }
        }
        ReadSummary44(db, document);
        ReadHyperlinks44(db, document, entities);
        ReadXData44(db, document, entities);
        ReadHatchBackgrounds47(db, document, entities);
        ReadMaterials44(db, document, entities);
        ReadTextStyles44(db, document);
        ReadUcs44(db, document);
        ReadSavedExtents107(db, document);
        ReadActiveView77(db, document); ReadActiveViews106(db, document);
        // ByLayer, ByBlock and Continuous are skipped in any letter case. The pattern keeps only
        // segment lengths.
        foreach (var type in db.LineTypes) if (!type.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) && !type.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) && !type.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) document.LineTypes.Add(new CadLineType { Name = type.Name, Description = type.Description ?? "", Pattern = type.Segments.Select(s => s.Length).ToList() });
        foreach (var style in db.MLineStyles)
        {
            var value = ReadMLineStyle56(style);
            // STANDARD is dropped only when every property matches the stock style: offsets 0.5
            // and -0.5, no caps, fill, joints, colors or line types, and both angles 90 within
            // 1e-9. A STANDARD with any change is kept.
            if (!(value.Name == "STANDARD" && value.Offsets.SequenceEqual([.5, -.5]) && value.Caps == 0 && value.Fill is null && !value.ShowJoints && value.Colors.All(c => c is null) && value.LineTypes.All(t => t is null) && Math.Abs(value.StartAngle - 90) < 1e-9 && Math.Abs(value.EndAngle - 90) < 1e-9)) document.MLineStyles.Add(value);
        }
        foreach (var group in db.Groups)
        {
            // Handles with no mapped id are dropped rather than kept as Guid.Empty, so a group can
            // come back with fewer members or none.
            var members = group.Entities.Select(e => entities.TryGetValue(e.Handle, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
            document.Groups.Add(new CadGroup { Name = group.Name ?? "", Description = group.Description ?? "", Selectable = group.Selectable, Unnamed = group.IsUnnamed, Members = members });
        }
        ReadLayerStates56(db, document);
        // The view center keeps X and Y only; Z is read as 0.
        foreach (var view in db.Views) document.Views.Add(new CadNamedView { Name = view.Name, Center = new CadPoint(view.Center.X, view.Center.Y, 0), Height = view.Height, Width = view.Width, Direction = new CadPoint(view.Direction.X, view.Direction.Y, view.Direction.Z), Target = new CadPoint(view.Target.X, view.Target.Y, view.Target.Z), Twist = view.Angle });
    }
    private static void WriteTables39(ACadSharp.CadDocument db, CadDocument document, IReadOnlyDictionary<Guid, ACadSharp.Entities.Entity> written)
    {
        foreach (var (ident, reader, writer) in HeaderVariables)
        {
            // The stored override wins, then the definition default, then an empty string. An
            // empty value skips the writer, so the native header keeps what it had.
            var value = document.Variables.TryGetValue(ident, out var stored) ? stored : CadSystemVariables.Definitions.TryGetValue(ident, out var d) ? d.Default : "";
            try { if (value.Length > 0) writer(db.Header, value); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException) { }
        }
        WriteSummary44(db, document);
        WriteHyperlinks44(db, document, written);
        WriteXData44(db, document, written);
        WriteArrays56(document, written);
        WriteHatches47(db, document, written);
        WriteMaterials44(db, document, written);
        WriteUcs44(db, document);
        WriteActiveView137(db, document);
        // Only the line type name is passed; the return value is not used.
        foreach (var type in document.LineTypes) ResolveLineType(db, document, type.Name);
        foreach (var styleDefinition in document.MLineStyles)
        {
            // Styles match by name, ignoring case; an existing style is updated in place,
            // otherwise a new one is added.
            var existing = db.MLineStyles.FirstOrDefault(s => s.Name.Equals(styleDefinition.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null) AddMLineStyle56(db, document, styleDefinition);
            else UpdateMLineStyle56(db, document, existing, styleDefinition);
        }
        var named = new HashSet<string>(document.Groups.Where(g => !g.Unnamed).Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
        // Unnamed native groups are never removed here. ToArray snapshots the table so removal
        // does not disturb the enumeration.
        foreach (var group in db.Groups.ToArray()) if (!group.IsUnnamed && !named.Contains(group.Name)) db.Groups.Remove(group.Name);
        foreach (var source in document.Groups)
        {
            var members = source.Members.Select(id => written.TryGetValue(id, out var e) ? e : null).OfType<ACadSharp.Entities.Entity>().ToList();
            // A group none of whose members were written is neither created nor updated.
            if (members.Count == 0) continue;
            // An unnamed group with an empty name cannot be matched, so a new group is always
            // created for it. Otherwise the match needs the same unnamed flag and the same name,
            // ignoring case.
            var group = source.Unnamed && source.Name.Length == 0 ? null : db.Groups.FirstOrDefault(g => g.IsUnnamed == source.Unnamed && string.Equals(g.Name, source.Name, StringComparison.OrdinalIgnoreCase));
            if (group is null) group = source.Unnamed ? db.Groups.CreateGroup(members) : db.Groups.CreateGroup(source.Name, members);
            else { group.Clear(); group.AddRange(members); }
            group.Description = source.Description; group.Selectable = source.Selectable;
        }
        WriteLayerStates56(db, document);
        // Camera names come from each CAMERA entity's "name" property, defaulting to "Camera1".
        // Views with those names are neither written nor removed below.
        var camera = document.Entities.Where(e => e.TextKind == "CAMERA").Select(e => { var p = CadRender.Properties(e.Text); return p.GetValueOrDefault("name", "Camera1"); }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var source in document.Views)
        {
            if (camera.Contains(source.Name)) continue;
            if (!db.Views.TryGetValue(source.Name, out var view)) { view = new View(source.Name); db.Views.Add(view); }
            // Only X and Y of the center are written, matching the read side.
            view.Center = new XY(source.Center.X, source.Center.Y); view.Height = source.Height; view.Width = source.Width; view.Direction = new XYZ(source.Direction.X, source.Direction.Y, source.Direction.Z); view.Target = new XYZ(source.Target.X, source.Target.Y, source.Target.Z); view.Angle = source.Twist;
        }
        // Native views absent from the document are deleted unless they belong to a camera.
        foreach (var view in db.Views.ToArray()) if (!camera.Contains(view.Name) && document.Views.All(v => !v.Name.Equals(view.Name, StringComparison.OrdinalIgnoreCase))) db.Views.Remove(view.Name);
    }
    private static void WriteNamedData108(CadDocument document, ACadSharp.CadDocument native)
    {
        // Records are bucketed by dictionary name, ignoring case, so "a" and "A" land in one
        // dictionary.
        var records = CadNamedData.All(document).GroupBy(e => e.Dictionary, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Every known dictionary gets a bucket even when empty, so a stale native dictionary with
        // no records is removed below.
        foreach (var dictionary in CadNamedData.Dictionaries) records.TryAdd(dictionary, []);
        foreach (var (name, values) in records)
        {
            native.RootDictionary.TryGetEntry(name, out ACadSharp.Objects.CadDictionary? dictionary);
            if (values.Count == 0) { if (dictionary is not null) native.RootDictionary.Remove(name); continue; }
            if (dictionary is null) { dictionary = new ACadSharp.Objects.CadDictionary(name); native.RootDictionary.Add(dictionary); }
            // All existing entries are cleared first, so keys missing from the document disappear
            // from the file.
            foreach (var old in dictionary.EntryNames.ToList()) dictionary.Remove(old);
            // Long text is split by CadNamedData.Chunks with a limit of 240, and each chunk
            // becomes one group-code 300 entry of the record.
            foreach (var (_, key, text) in values) { var record = new ACadSharp.Objects.XRecord(key) { CloningFlags = ACadSharp.Objects.DictionaryCloningFlags.KeepExisting }; foreach (var chunk in CadNamedData.Chunks(text, 240)) record.CreateEntry(300, chunk); dictionary.Add(record); }
        }
    }
    /// <summary>
    /// Braces are dropped and each backslash code is handled by its letter. Example:
    /// "{\Fx;Hi}\PThere" skips \Fx; up to its ';', keeps "Hi", turns \P into a space, and returns
    /// "Hi There".
    /// </summary>
    internal static string PlainMText(string value)
    {
        var output = new System.Text.StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            if (character is '{' or '}') continue;
            // A backslash at the very end of the string is kept literally.
            if (character != '\\' || i + 1 >= value.Length) { output.Append(character); continue; }
            char code = value[++i];
            switch (code)
            {
                case 'K' or 'L' or 'O' or 'k' or 'l' or 'o': continue;
                case 'P' or 'X': output.Append(' '); continue;
                case '\\' or '{' or '}': output.Append(code); continue;
                case '~': output.Append(' '); continue;
                case 'S':
                    int end = value.IndexOf(';', i);
                    // \S keeps the stacked text between the S and the next ';'. For example
                    // "\S1^2;" yields "1^2", which becomes "1 2" after the final replace. With no
                    // ';', the rest of the string is dropped.
                    if (end < 0) i = value.Length; else { output.Append(value, i + 1, end - i - 1); i = end; }
                    continue;
            }
            // Any other code is treated as taking a parameter and is skipped up to its ';'. With
            // no ';', everything after it is dropped.
            int ends = value.IndexOf(';', i);
            if (ends < 0) i = value.Length; else i = ends;
        }
        return output.ToString().Replace('^', ' ').Trim();
    }
    #region Native Save
    /// <summary>Save into the native container from which the document originated, preserving unmodified data.</summary>
    private static ACadSharp.CadDocument BuildFromSource(CadDocument document, CadNativeSource source, List<string> report)
    {
        // Starting from the original bytes keeps native data the document does not model.
        var db = ReadNative(source.Bytes, source.Extension, []);
        RepairStandardEntries(db);
        if (!string.Equals(document.Units, source.Units, StringComparison.Ordinal)) db.Header.InsUnits = Units(document.Units);
        EnsureLayerLineTypes37(db, document);
        // A layer is rewritten only when it had no recorded state at load, or its state has
        // changed since then.
        var layers = SyncLayers(db, document, layer => !source.LayerStates.TryGetValue(layer.Name, out var state) || state != LayerState(layer));
        // The current layer changes only if it differs from the loaded one and that layer exists
        // in the synced map.
        if (!string.Equals(document.CurrentLayer, source.CurrentLayer, StringComparison.Ordinal) && layers.TryGetValue(document.CurrentLayer, out var current)) db.Header.CurrentLayerName = current.Name;
        var context = new WriteContext(db, layers, document);
        WriteTextStyles44(db, document);
        WriteBlocks39(context, document);
        WriteDimStyles42(context, document);
        ApplyEntities(context, db.ModelSpace, document.Entities, source.Imported.GetValueOrDefault(db.ModelSpace.Handle) ?? [], report, 1);
        SyncLayouts(context, document, source, report);
        // Plot settings and page setups are rewritten only when their state signature differs from
        // the one captured at load.
        if (PlotState(document.ModelPlotSettings) != source.ModelPlotState) WritePlotSettings(document.ModelPlotSettings, db.Layouts.GetEntry("Model"), Guid.Empty, true);
        if (PageSetupsState(document) != source.PageSetupState) WritePageSetups(document, db, true);
        WriteWipeoutFrame56(document, db);
        // This runs after the entity passes because groups and per-entity data are resolved
        // through context.Written.
        WriteTables39(db, document, context.Written);
        WriteLightingUnits104(document, db);
        WriteExtents107(document, db);
        WriteNamedData108(document, db);
        return db;
    }
    private static void WriteExtents107(CadDocument document, ACadSharp.CadDocument native)
    {
        // Viewport entities and PDF underlays are left out of the bounds.
        var bounds = MitaNia.Core.Geometry.Bounds(document.Entities.Where(e => e.Native?.Type is not "VIEWPORT" && !(e.Kind == MitaNia.Core.EntityKind.Image && e.ImageKind == "PDF")));
        // With nothing to measure, min is set to 1e20 and max to -1e20, so min lies above max.
        // Otherwise Z is fixed at 0.
        if (bounds.IsEmpty) { native.Header.ModelSpaceExtMin = new(1e20, 1e20, 1e20); native.Header.ModelSpaceExtMax = new(-1e20, -1e20, -1e20); }
        else { native.Header.ModelSpaceExtMin = new(bounds.MinX, bounds.MinY, 0); native.Header.ModelSpaceExtMax = new(bounds.MaxX, bounds.MaxY, 0); }
    }
    private static void WriteLightingUnits104(CadDocument document, ACadSharp.CadDocument native)
    {
        if (!document.Variables.TryGetValue("LIGHTINGUNITS", out var raw) || raw is not ("0" or "1" or "2")) return;
        if (native.DictionaryVariables is not { } variables) return;
        // "0" and "1" are always written. "2" is written only if the native dictionary already has
        // the variable, so a file without it stays without it.
        if (raw != "2" || variables.TryGet("LIGHTINGUNITS", out _)) variables.AddOrUpdateVariable("LIGHTINGUNITS", raw);
    }
    private static void WriteWipeoutFrame56(CadDocument document, ACadSharp.CadDocument native)
    {
        // Any value other than "0" turns the frame on. Nothing is created when ACAD_WIPEOUT_VARS
        // is absent.
        if (document.Variables.TryGetValue("WIPEOUTFRAME", out var value) && native.RootDictionary.TryGetEntry<ACadSharp.Objects.WipeoutVariables>("ACAD_WIPEOUT_VARS", out var variables) && variables is not null) variables.DisplayImageFrame = value != "0";
    }
    private static MitaNia.Core.CadEntity ToFileUnits(MitaNia.Core.CadEntity entity, double paperFactor)
    {
        // A factor of 1 returns the same instance. Any other factor clones the entity and scales
        // it by the inverse, so 25.4 scales by 1/25.4 about the origin.
        if (paperFactor == 1) return entity;
        var clone = MitaNia.Core.Geometry.Clone(entity);
        if (clone.Native is { } native) native.ApplyTransform(MitaNia.Core.CadMatrix3D.Scaling(default, 1 / paperFactor));
        else ScalePaperEntity(clone, 1 / paperFactor, false);
        return clone;
    }
    private static void RemoveEntities(ACadSharp.CadDocument db, BlockRecord owner, List<ACadSharp.Entities.Entity> erased)
    {
        if (erased.Count == 0) return;
        // Reference equality matches the exact erased objects, whatever their Equals does.
        var removed = new HashSet<ACadSharp.Entities.Entity>(erased, ReferenceEqualityComparer.Instance);
        var sortTable = owner.SortEntitiesTable;
        if (sortTable is not null)
        {
            foreach (var entity in erased)
                sortTable.Remove(entity);
        }
        // References are cleared from the sort table, groups and reactors before the entities
        // leave their owner. ToArray snapshots each list before it is changed.
        foreach (var group in db.Groups)
            foreach (var entity in group.Entities.Where(removed.Contains).ToArray()) group.Remove(entity);
        foreach (var block in db.BlockRecords)
            foreach (var entity in block.Entities)
                foreach (var reactor in entity.Reactors.OfType<ACadSharp.Entities.Entity>().Where(removed.Contains).ToArray()) entity.RemoveReactor(reactor);
        foreach (var entity in erased) owner.Entities.Remove(entity);
    }
    private static void ApplyProperties(WriteContext context, ACadSharp.Entities.Entity target, MitaNia.Core.CadEntity entity)
    {
        // If the entity's stored property signature still matches its current properties, the
        // native entity keeps its values untouched.
        if (entity.Source is { } link && link.Properties == MitaNia.Core.CadSourceSignature.Properties(entity)) return;
        target.Layer = context.Layer(entity.Layer); target.Color = ParseColor(entity.Color); target.LineTypeScale = entity.LineTypeScale; WriteStyle(context, target, entity, context.Document);
    }
    private static void TransformNative(WriteContext context, BlockRecord owner, ACadSharp.Entities.Entity target, MitaNia.Core.CadMatrix3D matrix)
    {
        if (matrix.IsIdentity) return;
        // These entity kinds are not transformed directly. Each is moved into a new, uniquely
        // named block, and an insert carrying the matrix and the entity's layer takes its place.
        if (target is ModelerGeometry or ProxyEntity or UnknownEntity or CadLight)
        {
            owner.Entities.Remove(target);
            var block = new BlockRecord(UniqueBlockName(context.Native, "VC_TRANSFORM"));
            context.Native.BlockRecords.Add(block);
            block.Entities.Add(target);
            owner.Entities.Add(InsertFromMatrix(block, matrix, target.Layer));
        }
        else if (target is Insert insert) TransformInsert(insert, matrix);
        else target.ApplyTransform(new CSMath.Transform(ToMatrix4(matrix)));
    }
    internal static void TransformInsert(Insert insert, MitaNia.Core.CadMatrix3D matrix)
    {
        // The insertion point is stored in the object coordinate system of the insert's normal, so
        // it is first taken to world coordinates.
        var ocs = MitaNia.Core.CadVector.Ocs(new MitaNia.Core.CadPoint(insert.Normal.X, insert.Normal.Y, insert.Normal.Z));
        var origin = ocs.Transform(new MitaNia.Core.CadPoint(insert.InsertPoint.X, insert.InsertPoint.Y, insert.InsertPoint.Z));
        double scale = matrix.UniformScale;
        // Divides the uniform scale out of a transformed vector so only its direction change
        // remains.
        MitaNia.Core.CadPoint Unaffine(MitaNia.Core.CadPoint vector)
        {
            var v = matrix.TransformVector(vector);
            return new(v.X / scale, v.Y / scale, v.Z / scale);
        }
        bool mirrored = matrix.Determinant < 0;
        var x = Unaffine(ocs.TransformVector(MitaNia.Core.CadVector.UnitX));
        var z = MitaNia.Core.CadVector.Normalize(Unaffine(ocs.TransformVector(MitaNia.Core.CadVector.UnitZ)));
        var (axisX, axisY) = MitaNia.Core.CadVector.ArbitraryAxes(z);
        // Rotation is measured in the arbitrary axes of the new normal, then stored against those
        // axes along with the new normal and insertion point.
        double displayedRotation = Math.Atan2(MitaNia.Core.CadVector.Dot(x, axisY), MitaNia.Core.CadVector.Dot(x, axisX));
        var transformed = matrix.Transform(origin);
        insert.Normal = new XYZ(z.X, z.Y, z.Z);
        insert.InsertPoint = new XYZ(MitaNia.Core.CadVector.Dot(transformed, axisX), MitaNia.Core.CadVector.Dot(transformed, axisY), MitaNia.Core.CadVector.Dot(transformed, z));
        // A negative determinant means a mirror. For a mirror x to -x, the X axis maps to angle π,
        // so rotation r becomes π - r and Y scale is negated, which sends the block's Y axis to
        // its mirrored direction.
        insert.Rotation = mirrored ? displayedRotation - insert.Rotation : displayedRotation + insert.Rotation;
        insert.XScale *= scale; insert.YScale *= mirrored ? -scale : scale; insert.ZScale *= scale;
        var transform = new CSMath.Transform(ToMatrix4(matrix));
        // Attributes get the full matrix directly rather than the decomposed values.
        foreach (var attribute in insert.Attributes) attribute.ApplyTransform(transform);
    }
    #endregion
}
