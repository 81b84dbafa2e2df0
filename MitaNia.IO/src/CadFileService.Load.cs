using System.Globalization;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using MitaNia.Core;
using CadDocument = MitaNia.Core.CadDocument;
using Entity = ACadSharp.Entities.Entity;

namespace MitaNia.IO;

public static partial class CadFileService
{
    /// <summary>
    /// Opens a drawing. A .vfc file is the JSON that SaveWithReport writes. DWG, DWT and DWS (the
    /// DWG container) and DXF are read through the CAD library and converted by the importer,
    /// which keeps the original bytes as the document's native source so that saving back to CAD
    /// patches only what changed. The result carries the reader and import warnings and the
    /// source and imported object counts.
    /// </summary>
    public static ImportResult Load(string path, CadLoadOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".vfc" or ".dwg" or ".dwt" or ".dws" or ".dxf"))
            throw new NotSupportedException("Supported formats: .dwg, .dwt, .dws, .dxf, .vfc.");
        var bytes = ReadAllBytesShared(path);
        SourceRead?.Invoke();
        if (extension == ".vfc")
        {
            NativeFile? file;
            try { file = JsonSerializer.Deserialize<NativeFile>(bytes, JsonOptions); }
            catch (JsonException exception) { throw new InvalidDataException("The file is not a valid MitaNiaCAD drawing: " + exception.Message, exception); }
            if (file is not { Format: "MitaNiaCAD", Document: not null })
                throw new InvalidDataException("The file is not a MitaNiaCAD drawing.");
            if (file.Version != 1)
                throw new InvalidDataException($"The drawing was saved in format version {file.Version}, which this version cannot read.");
            Validate(file.Document);
            return new ImportResult
            {
                Document = file.Document, Warnings = [],
                SourceEntityCount = file.Document.Entities.Count, ImportedEntityCount = file.Document.Entities.Count
            };
        }
        // Template and standards files use the DWG container, so they are read as DWG.
        var nativeExtension = extension == ".dxf" ? ".dxf" : ".dwg";
        var warnings = new List<string>();
        var native = ReadNative(bytes, nativeExtension, warnings);
        var source = new CadNativeSource(nativeExtension, bytes);
        return new Importer(native, Path.GetFileNameWithoutExtension(path), warnings, source, options.ExplodeToEditable).Run();
    }

    /// <summary>
    /// Adds one line for each kind of content the library reported as unsupported, with how
    /// often it occurred.
    /// </summary>
    private static void ReportContent(Dictionary<string, int> counts, List<string> warnings)
    {
        foreach (var (kind, count) in counts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            warnings.Add($"{CadImportReport.ReaderNote}{kind} ({count} objects).");
    }

    /// <summary>
    /// Reads the group code and value pairs of an ASCII DXF. Files from AutoCAD 2007 (AC1021) on
    /// are UTF-8; older ones are read as Latin-1. Values are decoded from the DXF caret escapes.
    /// A code that is not a number, or a file that ends inside a pair, is invalid data.
    /// </summary>
    private static IEnumerable<(int code, string value)> DxfAppearanceTags(Func<Stream> open, ACadSharp.CadDocument source)
    {
        var encoding = source.Header.Version >= ACadVersion.AC1021 ? Encoding.UTF8 : Encoding.Latin1;
        using var stream = open();
        using var reader = new StreamReader(stream, encoding, true);
        while (ReadBoundedDxfLine(reader, 4096) is { } codeLine)
        {
            if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                throw new InvalidDataException("Invalid DXF group code.");
            var value = ReadBoundedDxfLine(reader, 65536) ?? throw new InvalidDataException("The DXF file ends inside a tag.");
            yield return (code, DecodeDxfString(value));
            if (code == 0 && value.Trim() == "EOF") yield break;
        }
    }

    /// <summary>
    /// Puts back the island style (group code 75) of each HATCH as the DXF file states it, found
    /// by handle among the hatches the library read.
    /// </summary>
    private static void RestoreDxfHatchStyles(Func<Stream> path, ACadSharp.CadDocument source, List<string> warnings)
    {
        try
        {
            var styles = new List<DxfHatchStyle>();
            string section = "", kind = "";
            string? block = null;
            ulong handle = 0; bool paperSpace = false; int? style = null; bool sec = false;
            void Finish() { if (kind == "HATCH" && section is "ENTITIES" or "BLOCKS") styles.Add(new(handle, section == "BLOCKS" ? block : null, paperSpace, style)); }
            foreach (var tag in DxfAppearanceTags(path, source))
            {
                if (tag.code == 0) { Finish(); kind = tag.value.Trim(); handle = 0; paperSpace = false; style = null; if (kind == "SECTION") sec = true; else if (kind == "ENDSEC") section = ""; continue; }
                if (tag.code == 2 && sec) { section = tag.value.Trim(); sec = false; continue; }
                if (kind == "BLOCK" && tag.code == 2) block = tag.value.Trim();
                if (kind != "HATCH") continue;
                if (tag.code == 5 && !ulong.TryParse(tag.value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle))
                    throw new InvalidDataException("Invalid DXF HATCH handle.");
                else if (tag.code == 67) paperSpace = tag.value.Trim() == "1";
                else if (tag.code == 75)
                    style = int.TryParse(tag.value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value is >= 0 and <= 2
                        ? value : throw new InvalidDataException("Invalid DXF HATCH island style.");
            }
            Finish();
            foreach (var item in styles)
                if (item.Style is { } value && item.Handle != 0 && source.GetCadObject<Hatch>(item.Handle) is { } hatch)
                    hatch.Style = (HatchStyleType)value;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or OverflowException)
        {
            warnings.Add("The DXF hatch island styles could not be recovered; hatches keep the styles the reader gave them. " + ex.Message);
        }
    }

    /// <summary>
    /// Writes one model object into a new native document: the entity it becomes goes into the
    /// target and is recorded for the tables, and the extra objects it produced (texts and
    /// branches of leaders) follow with the same properties.
    /// </summary>
    private static void WriteEntity(WriteContext context, CadEntity entity, CadObjectCollection<Entity> target)
    {
        var output = CreateEntity(entity, context);
        target.Add(output);
        context.Written[entity.Id] = output;
        context.Flush(target.Add, BaseProperties);
    }

    /// <summary>
    /// Brings one native owner (model space or a layout's block) in line with the model while
    /// keeping what the model does not hold. An imported object whose geometry is unchanged keeps
    /// its native entity, with only changed properties written; a native object is moved by its
    /// edit matrix and its attribute texts are synced; an object whose geometry changed, or a new
    /// one, is written afresh; and imported entities no longer in the model are erased.
    /// </summary>
    private static void ApplyEntities(WriteContext context, BlockRecord owner, List<CadEntity> entities, HashSet<ulong> imported, List<string> report, double paperFactor)
    {
        var native = context.Native;
        var kept = new HashSet<ulong>();
        var erased = new List<Entity>();
        foreach (var entity in entities)
        {
            var handle = entity.Kind == EntityKind.Native ? entity.Native?.SourceHandle ?? 0 : entity.Source?.Handle ?? 0;
            if (handle != 0 && imported.Contains(handle) && !kept.Contains(handle) && native.GetCadObject<Entity>(handle) is { } target)
            {
                kept.Add(handle);
                if (entity.Kind == EntityKind.Native && entity.Native is { } edited)
                {
                    // The edit matrix is in model units; in a layout drawn in other paper units it
                    // is carried into file units around the unit scaling.
                    var matrix = paperFactor == 1 ? edited.Matrix
                        : CadMatrix3D.Scaling(default, 1 / paperFactor) * edited.Matrix * CadMatrix3D.Scaling(default, paperFactor);
                    ApplyProperties(context, target, entity);
                    SyncAttributes39(target, edited);
                    TransformNative(context, owner, target, matrix);
                    context.Written[entity.Id] = target;
                    continue;
                }
                if (entity.Source!.Geometry == CadSourceSignature.Geometry(entity))
                {
                    ApplyProperties(context, target, entity);
                    context.Written[entity.Id] = target;
                    continue;
                }
                // Changed geometry is written as a new entity in place of the imported one.
                erased.Add(target);
            }
            var output = CreateEntityOrClone(ToFileUnits(entity, paperFactor), context);
            owner.Entities.Add(output);
            context.Written[entity.Id] = output;
            context.Flush(owner.Entities.Add, BaseProperties);
        }
        foreach (var handle in imported)
            if (!kept.Contains(handle) && native.GetCadObject<Entity>(handle) is { } removed && !erased.Contains(removed))
                erased.Add(removed);
        RemoveEntities(native, owner, erased);
    }
}
