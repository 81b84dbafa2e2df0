/*
 * Converts between the editor's document model and ACadSharp documents. On the read side,
 * ReadNative parses DWG or DXF bytes and collects warnings, and AuditImported drops or repairs
 * entities that fail the geometry checks. On the save side, SaveWithReport validates the document,
 * settles the output version, and then writes JSON, R12 DXF or a native DWG/DXF to a unique
 * temporary file. That file is then moved over the target. WriteInsert39 and SyncAttributes39 turn
 * a block reference and its tagged text attachments into an ACadSharp Insert with attributes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using MitaNia.Core;
using CadDocument = MitaNia.Core.CadDocument;

namespace MitaNia.IO;

public static partial class CadFileService
{
                        /// <summary>
                        /// Combines the native world matrix with the block base point. When the
                        /// resulting axes stay parallel to the XY plane, it splits them into insert
                        /// point, rotation and scales; otherwise it falls back to InsertFromMatrix.
                        /// For example, a world matrix that rotates 90° and scales by 2 gives x =
                        /// (0,2,0), so Rotation = atan2(2,0) = π/2 and XScale = 2.
                        /// </summary>
                        private static Entity WriteInsert39(CadNativeObject native, WriteContext context, BlockRecord record)
                        {
                                // A record without a block entity is treated as having its base
                                // point at the origin.
                                CSMath.XYZ basePoint = record.BlockEntity?.BasePoint ?? CSMath.XYZ.Zero;
                                var world = native.WorldMatrix * CadMatrix3D.Translation(new(basePoint.X, basePoint.Y, basePoint.Z));
                                var x = world.TransformVector(CadVector.UnitX);
                                var y = world.TransformVector(CadVector.UnitY);
                                var z = world.TransformVector(CadVector.UnitZ);
                                Insert insert;
                                // The tolerance grows with the X-axis length, so heavily scaled
                                // blocks are not rejected by rounding noise; it never drops below
                                // 1e-9.
                                var tolerance = 1e-9 * Math.Max(1, x.Length3D);
                                // The axes are planar when x and y have no Z part and z has no X
                                // or Y part; only then do a rotation and three scale factors
                                // describe the transform.
                                if (Math.Abs(x.Z) <= tolerance && Math.Abs(y.Z) <= tolerance && Math.Abs(z.X) <= tolerance && Math.Abs(z.Y) <= tolerance)
                                {
                                        var origin = world.Transform(default(CadPoint));
                                        // This is the Z component of the cross product x × y. A
                                        // negative value means the block is mirrored, so YScale
                                        // takes a negative sign; zero counts as positive.
                                        var orientation = x.X * y.Y - x.Y * y.X;
                                        // ZScale falls back to 1 when z.Z is exactly zero, so the
                                        // insert never gets a zero depth scale.
                                        insert = new(record)
                                        {
                                                InsertPoint = new(origin.X, origin.Y, origin.Z), Rotation = Math.Atan2(x.Y, x.X),
                                                XScale = x.Length3D, YScale = Math.Sign(orientation == 0 ? 1 : orientation) * y.Length3D, ZScale = z.Z == 0 ? 1 : z.Z
                                        };
                                }
                                else
                                {
                                        // Skewed or tilted transforms cannot be split into
                                        // rotation and scales, so the full matrix is handed over
                                        // along with layer "0".
                                        insert = InsertFromMatrix(record, world, context.Layer("0"));
                                }
                                // Array fields are set only when there is more than one cell, so a
                                // 1×1 reference stays a plain insert.
                                if (native.Rows * native.Columns > 1)
                                {
                                        // Clamping to 1..short.MaxValue before the ushort cast
                                        // keeps each count between 1 and 32767.
                                        insert.RowCount = (ushort)Math.Clamp(native.Rows, 1, short.MaxValue);
                                        insert.ColumnCount = (ushort)Math.Clamp(native.Columns, 1, short.MaxValue);
                                        insert.RowSpacing = native.RowSpacing; insert.ColumnSpacing = native.ColumnSpacing;
                                }

                                // Any attributes already on the new insert are cleared, so only
                                // the ones built from native.Attached remain. ToArray copies the
                                // list first so removal does not alter the collection being
                                // iterated.
                                foreach (var attribute in insert.Attributes.ToArray()) insert.Attributes.Remove(attribute);
                                // Attachments are placed with native.Matrix, not the world matrix
                                // used for the insert itself.
                                var attachmentMatrix = native.Matrix;
                                // Only text attachments that carry an attribute tag become
                                // attributes; other attachments are ignored.
                                foreach (var attached in native.Attached.Where(p => p.AttributeTag != null && p.Kind == EntityKind.Text))
                                {
                                        var value = Geometry.TransformedCopy(attached, attachmentMatrix);
                                        // The first point is the text anchor; text without points
                                        // is placed at its center.
                                        var insertPoint = value.Points.Count > 0 ? value.Points[0] : value.Center;
                                        // A non-positive height becomes 2.5. The flags are masked
                                        // to their low four bits, so for example 0x13 becomes 3.
                                        insert.Attributes.Add(new()
                                        {
                                                Tag = attached.AttributeTag!, Value = NormalizePlainText(value.Text), InsertPoint = V(insertPoint),
                                                Height = value.Height > 0 ? value.Height : 2.5, Rotation = value.Rotation, Flags = (AttributeFlags)(attached.AttributeFlags & 15),
                                                Layer = context.Layer(attached.Layer), Color = ParseColor(attached.Color)
                                        });
                                }
                                return insert;
                        }

                        /// <summary>
                        /// Copies text from tagged attachments into an existing insert's
                        /// attributes. Tags match case-insensitively and the first match wins.
                        /// Attributes without a match keep their value, and values are written only
                        /// when they differ. A target that is not an Insert is left untouched.
                        /// </summary>
                        private static void SyncAttributes39(Entity target, CadNativeObject native)
                        {
                                if (target is not Insert insert) return;
                                foreach (var attribute in insert.Attributes)
                                {
                                        var value = native.Attached.FirstOrDefault(p => p.AttributeTag != null && p.AttributeTag.Equals(attribute.Tag, StringComparison.OrdinalIgnoreCase));
                                        if (value != null && attribute.Value != value.Text) attribute.Value = value.Text;
                                }
                        }
        /// <summary>
        /// Loads with the default options.
        /// </summary>
        public static ImportResult Load(string path) => Load(path, CadLoadOptions.Default);

        // Files may be open while being read: share reads and writes.
        private static FileStream OpenShared(string path) => new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

        /// <summary>
        /// Reads the whole file through the shared stream. Files longer than Array.MaxLength are
        /// refused, and ReadExactly throws if the stream ends early.
        /// </summary>
        private static byte[] ReadAllBytesShared(string path)
        {
                using var stream = OpenShared(path);
                var length = stream.Length;
                if (length > Array.MaxLength) throw new IOException("The file is too large to open.");
                var data = new byte[(int)length];
                stream.ReadExactly(data);
                return data;
        }

        /// <summary>
        /// Tries an exclusive read-write open that allows other readers. An IOException means the
        /// file is locked, unless the file does not exist: a missing file also raises an
        /// IOException, which File.Exists filters out. A denied access reports not in use.
        /// </summary>
        public static bool IsInUse(string path)
        {
                try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); return false; }
                catch (IOException) { return File.Exists(path); }
                catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Optional callbacks; both are null until something assigns them.
        /// </summary>
        public static Action<string>? ProfileStage { get; set; }
        public static Action? SourceRead { get; set; }

        /// <summary>
        /// DWG bytes go to DwgReader; every other extension is read as DXF. For DXF, hatch styles
        /// and plot flags are then restored by reparsing the same bytes. Warnings are capped at
        /// 500, and NotImplemented notices are tallied into counts, which ReportContent turns into
        /// warnings.
        /// </summary>
        internal static ACadSharp.CadDocument ReadNative(byte[] bytes, string extension, List<string> warnings)
        {
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                ACadSharp.CadDocument document;
                if (extension == ".dwg")
                {
                        using Stream reader = new MemoryStream(bytes, false);
                        // Proxy graphics and unknown entities are kept, so data the library cannot
                        // interpret is carried along rather than dropped.
                        document = DwgReader.Read(reader, new DwgReaderConfiguration { IgnoreProxyGraphics = false, KeepUnknownEntities = true }, OnNotification);
                        ReportContent(counts, warnings);
                }
                else
                {
                        using (var dxf = new DxfReader(new MemoryStream(bytes, false), OnNotification))
                        {
                                // The configuration must be set before Read; ClearCache = false
                                // and KeepUnknownEntities = true apply to this read.
                                dxf.Configuration = new DxfReaderConfiguration { ClearCache = false, KeepUnknownEntities = true };
                                document = dxf.Read();
                        }
                        ReportContent(counts, warnings);
                        // Each restore pass gets a stream factory, so it reads a fresh stream from
                        // the start of the bytes instead of sharing one stream.
                        RestoreDxfHatchStyles(() => new MemoryStream(bytes, false), document, warnings);
                        RestoreDxfPlotFlags(() => new MemoryStream(bytes, false), document, warnings);
                        return document;
                }
                return document;

                // Groups NotImplemented messages by the text before their first colon. For
                // example, "Entity X: handle 5" is counted under "Unsupported by the library:
                // Entity X".
                void OnNotification(object? sender, NotificationEventArgs e)
                {
                        if (e.Notification == NotificationType.Warning && warnings.Count < 500) warnings.Add(e.Message);
                        else if (e.Notification == NotificationType.NotImplemented)
                        {
                                var key = "Unsupported by the library: " + e.Message.Split(':', 2)[0];
                                counts[key] = counts.GetValueOrDefault(key) + 1;
                        }
                }
        }

        private static string DecodeDxfString(string value) => value.Replace("^J", "\n").Replace("^M", "\r")
                .Replace("^I", "\t").Replace("^ ", "^");

        /// <summary>
        /// Reads one DXF line of at most maximumLength characters and throws once a longer line is
        /// seen. CRLF counts as a single line break. A final line without a break is still
        /// returned, and null is returned only when nothing is left to read.
        /// </summary>
        private static string? ReadBoundedDxfLine(StreamReader reader, int maximumLength)
        {
                var builder = new StringBuilder();
                // Read returns -1 at the end of the stream, which ends the loop; any other value
                // is taken as the character.
                while (reader.Read() is >= 0 and var character)
                {
                        if (character is '\n' or '\r')
                        {
                                // Consumes the LF of a CRLF pair, so the next call does not return
                                // an empty line.
                                if (character == '\r' && reader.Peek() == '\n') reader.Read();
                                return builder.ToString();
                        }
                        if (builder.Length >= maximumLength) throw new InvalidDataException("DXF tag line too long.");
                        builder.Append((char)character);
                }
                return builder.Length == 0 ? null : builder.ToString();
        }

        /// <summary>
        /// Same as SaveWithReport, with the report discarded.
        /// </summary>
        public static void Save(CadDocument document, string path) => SaveWithReport(document, path);

        // Same as Save, but returns human-readable notes about data that was
        // dropped or simplified because a particular version or the library
        // can't represent it.
        public static IReadOnlyList<string> SaveWithReport(CadDocument document, string path, CadSaveFormat? format = null)
        {
                // Validation runs before any file is touched, so an invalid document leaves the
                // target unchanged.
                ArgumentNullException.ThrowIfNull(document);
                ArgumentException.ThrowIfNullOrWhiteSpace(path);
                Validate(document);
                // The extension is lowercased, so ".DXF" matches as well.
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension is not (".vfc" or ".dwg" or ".dwt" or ".dws" or ".dxf"))
                        throw new NotSupportedException("Supported formats: .dwg, .dwt, .dws, .dxf, .vfc.");
                ACadVersion target = default; ACadVersion? explicitTarget = null;
                if (format is not null)
                {
                        // An explicit format must name the same extension and a parseable version.
                        // For DXF the version may not be Unknown or AC1012; for DWG it must be one
                        // that WritableDwg allows.
                        if (!format.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase) ||
                                !Enum.TryParse<ACadVersion>(format.Version, out target) ||
                                (format.IsDxf ? target is ACadVersion.Unknown or ACadVersion.AC1012
                                        : !WritableDwg(target))) throw new NotSupportedException(
                                        $"\"{format.Label}\" cannot be written to {Path.GetFileName(path)}.");
                        explicitTarget = target;
                }
                // An R12 DXF source is saved back as R12 when no format was chosen.
                if (explicitTarget is null && extension == ".dxf" && document.NativeSource is CadNativeSource v9 &&
                        v9.Extension == ".dxf" && SourceVersion(v9) is ACadVersion.AC1009)
                {
                        explicitTarget = ACadVersion.AC1009;
                        // The matching format entry supplies the label used in the report; First
                        // throws if no such entry exists.
                        format = CadSaveFormats.All.First(item => item.IsDxf && item.Version == "AC1009");
                }
                // Template and standards files are written with the DWG writer.
                if (extension is ".dwt" or ".dws") extension = ".dwg";

                var source = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(source)!);
                // The temporary file sits beside the target with a unique name, so the final move
                // stays in the same directory and replaces the target in one step.
                var temporary = source + "." + Guid.NewGuid().ToString("N") + ".tmp";
                var report = new List<string>();
                try
                {
                        // .vfc is written as JSON and flushed to disk before the move.
                        if (extension == ".vfc")
                        {
                                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                                JsonSerializer.Serialize(stream, new NativeFile("MitaNiaCAD", 1, document), JsonOptions);
                                stream.Flush(true);
                        }
                        else if (explicitTarget is ACadSharp.ACadVersion legacyDxf1 && legacyDxf1 == ACadVersion.AC1009)
                        {
                                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                                CadDxfR12Writer.Write(document, stream, report);
                                stream.Flush(true);
                                report.Insert(0, "Format: " + format!.Label + ".");
                        }
                        else WriteNative(document.NativeSource is CadNativeSource source4
                                ? BuildFromSource(document, source4, report) : Export(document),
                                document.NativeSource is CadNativeSource, extension, explicitTarget, format, temporary, report);
                        File.Move(temporary, source, true);
                }
                finally
                {
                        // Runs whether the write succeeded or threw, so a failed save leaves no
                        // temporary file behind.
                        if (File.Exists(temporary)) File.Delete(temporary);
                }
                return report;
        }

        // Builds and finishes the native document for a later temp-path write
        // (DWG background save) instead of writing it directly.
        public static Action<string>? PrepareDwgSave(CadDocument document)
        {
                ArgumentNullException.ThrowIfNull(document);
                if (document.NativeSource is not CadNativeSource source) return null;
                Validate(document);
                var report = new List<string>();
                var native = BuildFromSource(document, source, report);
                return path =>
                {
                        var target = Path.GetFullPath(path);
                        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                                // No target version is passed, so WriteNative's default version
                                // rule decides the DWG version.
                                WriteNative(native, true, ".dwg", null, null, temporary, report);
                                File.Move(temporary, target, true);
                        }
                        finally
                        {
                                if (File.Exists(temporary)) File.Delete(temporary);
                        }
                };
        }

        // Applies the chosen target version through the document header version,
        // which the ACadSharp writers branch on, then writes DWG or DXF.
        private static void WriteNative(ACadSharp.CadDocument native, bool fromSource, string extension, ACadVersion? target, CadSaveFormat? format, string temporary, List<string> report)
        {
                // An explicit target always wins. Otherwise versions older than AC1015, and AC1021
                // when writing DWG, become AC1032. For example, an AC1009 source saved with no
                // format choice is written as AC1032, while an AC1021 DXF keeps its version.
                if (target is { } selected)
                {
                        native.Header.Version = selected;
                }
                else if (native.Header.Version < ACadVersion.AC1015 ||
                        (extension == ".dwg" && native.Header.Version == ACadVersion.AC1021)) native.Header.Version = ACadVersion.AC1032;
                if (target is not null) report.Add("Format: " + format!.Label + ".");
                // Dependent layers are promoted only when a source-based document is written as
                // DXF.
                if (fromSource && extension == ".dxf")
                        PromoteDependentLayers(native);
                var readWarnings = new List<string>();
                // Collects at most 500 writer warnings; other notification kinds are ignored.
                void OnNotification(object? sender, NotificationEventArgs e)
                {
                        if (e.Notification == NotificationType.Warning && readWarnings.Count < 500)
                                readWarnings.Add(e.Message);
                }
                if (extension == ".dwg") KeepableDynamicBlocks45(native, report);
                AddViewClasses98(native);
                // The check covers entities in every block record.
                if (native.Header.Version < ACadVersion.AC1021 && native.BlockRecords.Any(block =>
                        block.Entities.Any(entity => entity is CadLight)))
                        report.Add("Lights are not kept in this format (AutoCAD has them from 2007 on).");
                // Tables are converted to blocks only for DXF output.
                if (extension == ".dxf") TablesAsBlocks99(native, report);
                if (extension == ".dwg")
                {
                        DwgWriter.Write(temporary, native, new() { WriteShapes = true, WriteDynamicBlockData = true }, OnNotification);
                }
                else
                {
                        var configuration = new DxfWriterConfiguration { WriteShapes = true };
                        configuration.AddHeaderVariable("$EXTMIN"); configuration.AddHeaderVariable("$EXTMAX");
                        DxfWriter.Write(temporary, native, false, configuration, OnNotification);
                }
                // Only warnings that mention "not supported" or "not implemented" are kept.
                var unsupported = readWarnings.Where(message => message.Contains("not supported", StringComparison.OrdinalIgnoreCase) ||
                        message.Contains("not implemented", StringComparison.OrdinalIgnoreCase)).ToList();
                // Exported documents fail the save on such warnings, showing the first five. The
                // caller's finally block then deletes the temporary file. Source-based saves only
                // report them.
                if (unsupported.Count > 0 && !fromSource)
                        throw new InvalidDataException("The CAD writer reported unsupported data: " + string.Join("; ", unsupported.Take(5)));
                // The report gets at most 20 distinct writer messages.
                report.AddRange(unsupported.Distinct().Take(20).Select(message => "Writer: " + message));
                // Source-based documents may contain modeler geometry, so a warning about it is
                // put at the top of the report.
                if (fromSource && native.ModelSpace.Entities.Concat(native.BlockRecords.SelectMany(block => block.Entities)).OfType<ModelerGeometry>().Any())
                        report.Insert(0, "WARNING: 3D solids, regions and ACIS bodies could not be written; the saved file does not contain them. The original file still has them.");
        }

        // Version from the source's DXF header; null when it can't be read.
        private static ACadVersion? SourceVersion(CadNativeSource source)
        {
                // Reads only the DXF header of the stored bytes. Any failure except running out of
                // memory yields null, which counts as "not R12".
                try
                {
                        using var stream = new MemoryStream(source.Bytes, false);
                        using var reader = new DxfReader(stream);
                        return reader.ReadHeader().Version;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                        return null;
                }
        }

        /// <summary>
        /// The DWG versions this code allows for writing.
        /// </summary>
        private static bool WritableDwg(ACadSharp.ACadVersion version) => version is
                ACadVersion.AC1015 or ACadVersion.AC1018 or ACadVersion.AC1024 or ACadVersion.AC1027 or ACadVersion.AC1032;

        /// <summary>
        /// Throws InvalidDataException at the first rule broken. Lists must be present with at
        /// least one layer, with no more than MaxEntities objects. Layers need names, concrete
        /// colors, a linetype, a description and a valid lineweight. Entities need valid colors,
        /// finite geometry and, for hatches, a valid fill.
        /// </summary>
        private static void Validate(CadDocument document, bool includeLayouts = true)
        {
                if (document?.Entities == null || document.Layers == null || document.Layers.Count == 0)
                        throw new InvalidDataException("The drawing must contain valid object and layer lists.");
                if (document.Entities.Count > MaxEntities) throw new InvalidDataException("The drawing exceeds the limit of 1,000,000 objects.");
                if (document.Layers.Any(layer => layer == null! || string.IsNullOrWhiteSpace(layer.Name)))
                        throw new InvalidDataException("A layer has an invalid name.");
                foreach (var layer in document.Layers)
                {
                        // Layer colors must parse and may not be ByLayer or ByBlock.
                        if (!CadColors.TryParse(layer.Color, out var color) || color.Kind is CadColorKind.ByLayer or CadColorKind.ByBlock)
                                throw new InvalidDataException($"Layer \"{layer.Name}\" has an invalid color.");
                        if (layer.LineType == null! || layer.Description == null!)
                                throw new InvalidDataException($"Layer \"{layer.Name}\" is missing its linetype or description.");
                        // Values from -3 to -1 are accepted as they are; any other lineweight must
                        // be in the standard list.
                        if (layer.LineWeight is < -3 or > -1 && !CadLayers.StandardLineWeights.Contains(layer.LineWeight))
                                throw new InvalidDataException($"Layer \"{layer.Name}\" has a nonstandard lineweight.");
                }
                // Layouts are checked unless the caller passes includeLayouts = false.
                if (includeLayouts) ValidateLayouts(document);
                // A null isolation list is replaced with an empty one, so validation can change
                // the document.
                document.LayerIsolation ??= [];
                if (document.LayerIsolation.Any(state => state == null! || state.Layer == null!))
                        throw new InvalidDataException("The LAYISO state of the drawing is invalid.");
                if (document.Entities.Any(entity => entity != null && entity.Color != null && !CadColors.IsValid(entity.Color)))
                        throw new InvalidDataException("The drawing contains an invalid object color.");
                foreach (var entity in document.Entities)
                {
                        if (!ValidGeometry(entity)) throw new InvalidDataException("The drawing contains invalid geometry or non-finite coordinates.");
                        if (entity.Kind == EntityKind.Hatch && !CadHatch.TryValidate(entity, out var hatchFailure))
                                throw new InvalidDataException("The drawing contains an invalid HATCH fill: " + hatchFailure);
                }
        }

        /// <summary>
        /// Valid means InvalidGeometry found no reason.
        /// </summary>
        private static bool ValidGeometry(CadEntity entity) => InvalidGeometry(entity) == null;

        /// <summary>
        /// Returns the first reason found, checking presence, then finiteness, then linetype scale,
        /// then dimension data; null means valid.
        /// </summary>
        private static string? InvalidGeometry(CadEntity entity)
        {
                if (entity == null) return "missing object";
                if (entity.Points == null || entity.HatchLoops == null || entity.HatchLoops.Any(loop => loop == null)) return "missing point list";
                if (entity.Layer == null || entity.Text == null || !Enum.IsDefined(entity.Kind)) return "missing layer or text";
                if (!Finite(entity.Center) || entity.Points.Any(point => !Finite(point))) return "non-finite coordinates";
                if (!double.IsFinite(entity.Thickness)) return "thickness";
                // A linetype scale of zero or less is treated as invalid, just like a non-finite
                // one.
                if (!double.IsFinite(entity.LineTypeScale) || entity.LineTypeScale <= 0) return "linetype scale";
                if (!new[] { entity.Radius, entity.RadiusY, entity.Height, entity.Rotation, entity.StartAngle, entity.EndAngle }.All(double.IsFinite)) return "non-finite size or angle";
                if (entity.Kind == EntityKind.Dimension && (!Enum.IsDefined(entity.DimensionMode) || !double.IsFinite(entity.DimensionAngle))) return "dimension data";
                return null;
        }

        // Import audit: leave out what cannot be valid before it reaches the editor.
        private static void AuditImported(CadDocument document, List<string> warnings)
        {
                var removed = 0; var hatches = 0; var fixedScale = 0;
                var reasons = new Dictionary<string, int>();

                void Sweep(IList<CadEntity> entities)
                {
                        // Walking backwards means RemoveAt does not shift entries that are still
                        // to be checked.
                        for (var i = entities.Count - 1; i >= 0; i--)
                        {
                                var entity = entities[i];
                                var reason = InvalidGeometry(entity);
                                // The vertex limit replaces any earlier reason. Otherwise a failed
                                // hatch check overwrites the reason and is also counted in
                                // hatches.
                                if (entity.Points.Count > 1000000) reason = "more than 1,000,000 vertices";
                                else if (entity.Kind == EntityKind.Hatch && !CadHatch.TryValidate(entity, out var hatchFailure)) { reason = hatchFailure; hatches++; }
                                if (reason == null) continue;
                                // Only entities with no source handle, or handle 0, are removed
                                // from the list; every flagged entity is still counted in reasons
                                // and removed.
                                if (entity.Native?.SourceHandle is null or 0) entities.RemoveAt(i);
                                reasons[reason] = reasons.GetValueOrDefault(reason) + 1;
                                removed++;
                        }
                        // Entities left in the list may still have a non-positive scale, so it is
                        // reset to 1 here.
                        foreach (var entity in entities)
                                // A linetype scale must be positive.
                                if (entity.LineTypeScale <= 0) { entity.LineTypeScale = 1; fixedScale++; }
                }

                Sweep(document.Entities);
                foreach (var layout in document.Layouts)
                        if (layout.Entities != null) Sweep(layout.Entities);
                // The warning lists the four most common reasons with their counts.
                if (removed > 0) warnings.Add($"AUDIT: {removed} object(s) with invalid geometry or non-finite coordinates were left out ({string.Join(", ", reasons.OrderByDescending(r => r.Value).Take(4).Select(r => $"{r.Key} ×{r.Value}"))}).");
                if (hatches > 0) warnings.Add($"AUDIT: {hatches} hatch(es) with an invalid fill were left out.");
                if (fixedScale > 0) warnings.Add($"AUDIT: {fixedScale} object(s) with a zero linetype scale were set to 1.");
        }

        /// <summary>
        /// CRLF is replaced first, so it becomes one newline rather than two.
        /// </summary>
        private static string NormalizePlainText(string value) => value.Replace("\r\n", "\n").Replace('\r', '\n');

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for braces and \P are not
        /// doubled. For example, "{x}" followed by a newline becomes "\{x\}\P".
        /// </summary>
        private static string EncodeMText(string value) => value.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\n", "\\P");

        private static bool Finite(CadPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

        private static CSMath.XYZ V(CadPoint p) => new(p.X, p.Y, p.Z);

        /// <summary>
        /// Drops Z, placing the point on the XY plane.
        /// </summary>
        private static CSMath.XYZ V2(CadPoint p) => new(p.X, p.Y, 0);

        /// <summary>
        /// Strings that cannot be parsed throw. RGB colors are unpacked with red in bits 16–23,
        /// green in 8–15 and blue in 0–7, so 0xFF8000 gives (255,128,0).
        /// </summary>
        private static ACadSharp.Color ParseColor(string value) => CadColors.TryParse(value, out var color) ? color.Kind switch
        {
                CadColorKind.ByLayer => ACadSharp.Color.ByLayer, CadColorKind.ByBlock => ACadSharp.Color.ByBlock, CadColorKind.Index => new((short)color.Index),
                _ => new((byte)(color.Rgb >> 16), (byte)(color.Rgb >> 8), (byte)color.Rgb)
        } : throw new InvalidDataException($"Invalid color: {value}");

        // A layer has no color to inherit; ByLayer and ByBlock there become
        // color 7 (white).
        private static ACadSharp.Color ParseLayerColor(string value)
        {
                var color = ParseColor(value);
                return color.IsByLayer || color.IsByBlock ? new((short)7) : color;
        }
}
