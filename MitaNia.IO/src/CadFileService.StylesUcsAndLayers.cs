/*
 * Moves hyperlinks, text styles, shapes, coordinate frames, layer line types, layer descriptions
 * and layer states between the core CadDocument model and an ACadSharp native document. Read
 * methods copy native tables into the core model, and write methods update native tables in place.
 * Both sides reuse existing records matched by case-insensitive name and add new ones only when no
 * match exists. Angles are stored in degrees in the core model and in radians natively. Layer
 * descriptions and layer states travel in extension dictionaries rather than in the plain layer
 * records.
 */
using System;
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using MitaNia.Core;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using ACadSharp.Tables;
using CSMath;
using ACadSharp.Tables.Collections;
using ACadSharp.Objects;
using ACadSharp.Blocks;
using ACadSharp.XData;
using CadDocument = MitaNia.Core.CadDocument;

namespace MitaNia.IO;

public static partial class CadFileService {
    /// <summary>
    /// Rewrites the hyperlink extended data of every core entity that has a written native
    /// counterpart, leaving other applications' data in place. For example, "a.dwg#View1|Plan" is
    /// split into "a.dwg", "View1" and "Plan", which gives the records "a.dwg", open, "Plan", open,
    /// 1, close, "View1", close.
    /// </summary>
    private static void WriteHyperlinks44(ACadSharp.CadDocument db, CadDocument document, IReadOnlyDictionary<Guid, Entity> written) {
        AppId? app = null;
        foreach (var entity in document.Entities) {
            // Entities that produced no native entity have nothing to tag and are skipped.
            if (!written.TryGetValue(entity.Id, out var native)) continue;
            bool wasTagged = native.ExtendedData.ContainsKeyName(HyperlinkApp);
            var link = entity.Hyperlink;
            if (string.IsNullOrEmpty(link)) {
                // Untag only the hyperlink entry; leave other applications' records intact.
                if (wasTagged) {
                    var kept = native.ExtendedData.Where(
                        p => !p.Key.Name.Equals(HyperlinkApp, StringComparison.OrdinalIgnoreCase)).ToList();
                    native.ExtendedData.Clear();
                    foreach (var (key, value) in kept)
                        native.ExtendedData.Add(key, value);
                }
                continue;
            }
            // The application id is resolved at most once per call, and only when the first
            // non-empty link appears. It is registered in the table when missing so the records
            // refer to a known application.
            if (app is null && !db.AppIds.TryGetValue(HyperlinkApp, out app)) {
                app = new AppId(HyperlinkApp);
                db.AppIds.Add(app);
            }
            var (name, subLocation, description) = SplitHyperlink(link);
            // The address, then a group holding the description and the option bits,
            // followed by the sub-location when there is one.
            var records = new List<ExtendedDataRecord> {
                new ExtendedDataString(name),
                ExtendedDataControlString.Open,
                new ExtendedDataString(description),
                ExtendedDataControlString.Open,
                new ExtendedDataInteger32(1),
                ExtendedDataControlString.Close
            };
            if (subLocation.Length > 0) records.Add(new ExtendedDataString(subLocation));
            records.Add(ExtendedDataControlString.Close);
            // The old hyperlink entry is dropped first, by rebuilding the collection without it,
            // so only the new records remain under this application.
            if (wasTagged) {
                var kept = native.ExtendedData.Where(
                    p => !p.Key.Name.Equals(HyperlinkApp, StringComparison.OrdinalIgnoreCase)).ToList();
                native.ExtendedData.Clear();
                foreach (var (key, value) in kept) native.ExtendedData.Add(key, value);
            }
            native.ExtendedData.Add(app!, records);
        }
    }

    /// <summary>
    /// The first '|' separates the description, so later pipes stay inside it. The last '#' of what
    /// remains separates the sub-location. For example, "x/a#b#c|D|E" gives the address "x/a#b",
    /// the sub-location "c" and the description "D|E". A missing part comes back as "".
    /// </summary>
    public static (string address, string subLocation, string description) SplitHyperlink(string link) {
        string description = "";
        int pipe = link.IndexOf('|');
        if (pipe >= 0) {
            description = link[(pipe + 1)..];
            link = link[..pipe];
        }
        string subLocation = "";
        int hash = link.LastIndexOf('#');
        if (hash >= 0) {
            subLocation = link[(hash + 1)..];
            link = link[..hash];
        }
        return (link, subLocation, description);
    }

    /// <summary>
    /// Matches each native style to a core style by case-insensitive name, creating it when absent.
    /// Unnamed entries are read only when they are shape files. A width of zero or less becomes 1,
    /// an empty big font becomes null, and the oblique angle turns from radians into degrees, so
    /// 0.2618 becomes about 15.
    /// </summary>
    private static void ReadTextStyles44(ACadSharp.CadDocument db, CadDocument document) {
        foreach (var style in db.TextStyles) {
            if (style.Name.Length == 0 && !style.IsShapeFile) continue;
            var target = document.TextStyles.FirstOrDefault(
                s => s.Name.Equals(style.Name, StringComparison.OrdinalIgnoreCase));
            if (target is null) {
                target = new CadTextStyle { Name = style.Name };
                document.TextStyles.Add(target);
            }
            target.Font = style.Filename ?? "";
            target.BigFont = string.IsNullOrEmpty(style.BigFontFilename) ? null : style.BigFontFilename;
            target.IsShapeFile = style.IsShapeFile;
            target.Height = style.Height;
            target.WidthFactor = style.Width <= 0 ? 1 : style.Width;
            target.Oblique = style.ObliqueAngle * 180.0 / Math.PI;
            target.Backwards = style.MirrorFlag.HasFlag(TextMirrorFlag.Backward);
            target.UpsideDown = style.MirrorFlag.HasFlag(TextMirrorFlag.UpsideDown);
        }
    }

    /// <summary>
    /// Unnamed core styles are skipped. Only the shape bit of the flags is switched, so any other
    /// flag bits survive. The oblique angle goes from degrees back into radians, so 15 becomes
    /// about 0.2618. The mirror flag is rebuilt from the two booleans alone.
    /// </summary>
    private static void WriteTextStyles44(ACadSharp.CadDocument db, CadDocument document) {
        foreach (var textStyle in document.TextStyles) {
            if (textStyle.Name.Length == 0) continue;
            if (!db.TextStyles.TryGetValue(textStyle.Name, out var nativeStyle)) {
                nativeStyle = new TextStyle(textStyle.Name);
                db.TextStyles.Add(nativeStyle);
            }
            nativeStyle.Filename = textStyle.Font ?? "";
            nativeStyle.BigFontFilename = textStyle.BigFont ?? "";
            // A shape file is told apart from a font by the standard style flag 1.
            if (textStyle.IsShapeFile) nativeStyle.Flags |= StyleFlags.IsShape;
            else nativeStyle.Flags &= ~StyleFlags.IsShape;
            nativeStyle.Height = textStyle.Height;
            nativeStyle.Width = textStyle.WidthFactor <= 0 ? 1 : textStyle.WidthFactor;
            nativeStyle.ObliqueAngle = textStyle.Oblique * Math.PI / 180.0;
            nativeStyle.MirrorFlag = (textStyle.Backwards ? TextMirrorFlag.Backward : 0)
                                   | (textStyle.UpsideDown ? TextMirrorFlag.UpsideDown : 0);
        }
    }

    /// <summary>
    /// Builds a native shape whose style points at the entity's SHX file. A new style is named
    /// after the file, so "symbols.shx" becomes "SYMBOLS". When that name is empty or already
    /// taken, a random name of the form "SHAPE_" plus eight hex characters is used instead.
    /// </summary>
    private static Shape WriteShape44(CadEntity entity, WriteContext context) {
        // Reuse a shape style that already names this SHX file and add one only
        // when none does.
        var file = entity.TextStyle ?? "";
        var native = context.Native.TextStyles.FirstOrDefault(
            s => s.IsShapeFile && s.Filename.Equals(file, StringComparison.OrdinalIgnoreCase));
        if (native is null) {
            var name = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
            if (name.Length == 0 || context.Native.TextStyles.Contains(name))
                name = "SHAPE_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            native = new TextStyle(name) { Filename = file, Flags = StyleFlags.IsShape };
            context.Native.TextStyles.Add(native);
        }
        // Resolve the glyph through the SHX font, falling back to a numeric code.
        var font = CadShx.Find(file, CadShx.DrawingFolder);
        // When no SHX font is found, the text is parsed as a decimal code, and 0 is used if
        // parsing fails. The code is then clamped to 0..65535 so it fits the unsigned 16-bit shape
        // index.
        var code = font?.Number(entity.Text)
            ?? (int.TryParse(entity.Text, out var number) ? number : 0);
        // The first point is the insertion point; an entity without points falls back to the
        // default value. A width factor of zero or less becomes 1.
        var origin = entity.Points.Count > 0 ? entity.Points[0] : default;
        return new Shape(native) {
            InsertionPoint = new XYZ(origin.X, origin.Y, origin.Z),
            Size = entity.Height,
            Rotation = entity.Rotation,
            ShapeIndex = (ushort)Math.Clamp(code, 0, 65535),
            RelativeXScale = entity.TextWidthFactor > 0 ? entity.TextWidthFactor : 1,
            ObliqueAngle = entity.TextOblique
        };
    }

    /// <summary>
    /// Copies the header's model-space frame into the UCSORG, UCSXDIR and UCSYDIR variables only
    /// when it normalizes and is not the world frame. In every other case those variables keep
    /// their current values. UCSNAME is copied only when the header has one.
    /// </summary>
    private static void ReadUcs44(ACadSharp.CadDocument db, CadDocument document) {
        var header = db.Header;
        // The model-space UCS becomes the working frame unless it is the world frame.
        var current = CadUcs.Normalized(
            new CadPoint(header.ModelSpaceOrigin.X, header.ModelSpaceOrigin.Y, header.ModelSpaceOrigin.Z),
            new CadPoint(header.ModelSpaceXAxis.X, header.ModelSpaceXAxis.Y, header.ModelSpaceXAxis.Z),
            new CadPoint(header.ModelSpaceYAxis.X, header.ModelSpaceYAxis.Y, header.ModelSpaceYAxis.Z));
        if (current is { } frame && !frame.IsWorld) {
            document.Variables["UCSORG"] = CadSystemVariables.FormatPoint(frame.Origin, true);
            document.Variables["UCSXDIR"] = CadSystemVariables.FormatPoint(frame.XAxis, true);
            document.Variables["UCSYDIR"] = CadSystemVariables.FormatPoint(frame.YAxis, true);
        }
        if (!string.IsNullOrEmpty(header.UcsName))
            document.Variables["UCSNAME"] = header.UcsName;
        // Each UCS table record whose axes normalize becomes a named frame.
        foreach (var native in db.UCSs) {
            // Records whose axes do not normalize are dropped rather than saved as named frames.
            var saved = CadUcs.Normalized(
                new CadPoint(native.Origin.X, native.Origin.Y, native.Origin.Z),
                new CadPoint(native.XAxis.X, native.XAxis.Y, native.XAxis.Z),
                new CadPoint(native.YAxis.X, native.YAxis.Y, native.YAxis.Z));
            if (saved is { } saved2)
                CadUcs.SaveNamed(document, native.Name, saved2);
        }
    }

    /// <summary>
    /// Always writes the current core frame into the header, the world frame included. The header's
    /// UCS name changes only when UCSNAME holds a non-empty value; otherwise the native name is
    /// left as it was.
    /// </summary>
    private static void WriteUcs44(ACadSharp.CadDocument db, CadDocument document) {
        var frame = CadUcs.Current(document);
        var header = db.Header;
        header.ModelSpaceOrigin = new XYZ(frame.Origin.X, frame.Origin.Y, frame.Origin.Z);
        header.ModelSpaceXAxis = new XYZ(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z);
        header.ModelSpaceYAxis = new XYZ(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z);
        if (document.Variables.TryGetValue("UCSNAME", out var name) && name.Length > 0)
            header.UcsName = name;
        // Named frames map onto UCS table records; records without a matching
        // frame are removed.
        var named = CadUcs.Named(document).ToList();
        // The table is copied to a list before records are removed, so the loop does not enumerate
        // the collection it changes. Names are compared case-insensitively.
        foreach (var native in db.UCSs.ToList())
            if (!named.Any(n => n.Item1.Equals(native.Name, StringComparison.OrdinalIgnoreCase)))
                db.UCSs.Remove(native.Name);
        // Named frames update a matching record or add a new one, so after this loop the table
        // holds exactly the named frames.
        foreach (var (frameName, saved) in named) {
            if (!db.UCSs.TryGetValue(frameName, out var native)) {
                native = new UCS(frameName);
                db.UCSs.Add(native);
            }
            native.Origin = new XYZ(saved.Origin.X, saved.Origin.Y, saved.Origin.Z);
            native.XAxis = new XYZ(saved.XAxis.X, saved.XAxis.Y, saved.XAxis.Z);
            native.YAxis = new XYZ(saved.YAxis.X, saved.YAxis.Y, saved.YAxis.Z);
        }
    }

    // Adds a native line type for each built-in layer pattern the drawing lacks.
    private static void EnsureLayerLineTypes37(ACadSharp.CadDocument native, CadDocument source) {
        // Only layers whose line type is a built-in pattern are handled. The name is uppercased,
        // so "dashed" gives "DASHED" with the description "VectorCAD simple dashed pattern".
        // Because existing types are matched case-insensitively, several layers sharing a pattern
        // add it only once. Each pattern length becomes one segment.
        foreach (var layer in source.Layers) {
            if (!BuiltInLinePatterns37.TryGetValue(layer.LineType, out var pattern)) continue;
            var canonical = layer.LineType.ToUpperInvariant();
            if (native.LineTypes.Any(type => type.Name.Equals(canonical, StringComparison.OrdinalIgnoreCase)))
                continue;
            var lineType = new LineType(canonical) {
                Description = "VectorCAD simple " + canonical.ToLowerInvariant() + " pattern"
            };
            foreach (var length in pattern)
                lineType.AddSegment(new LineType.Segment { Length = length });
            native.LineTypes.Add(lineType);
        }
    }

    /// <summary>
    /// Returns the first line type whose name matches case-insensitively, or null when none does.
    /// </summary>
    private static LineType? FindLayerLineType37(ACadSharp.CadDocument native, string name) =>
        native.LineTypes.FirstOrDefault(type => type.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static bool IsDependentLayerName37(string name) {
        // Every "|" segment of a dependent name must be a valid name of its own.
        if (name is not { Length: > 0 and <= 255 } || !name.Contains('|')) return false;
        // For example, "XREF|Walls" qualifies only if both "XREF" and "Walls" pass the layer name
        // check. Names without '|', empty names and names over 255 characters are not dependent.
        return name.Split('|').All(component => CadLayers.IsValidName(component, out _));
    }

    private static Layer CreateNativeLayer37(string name) =>
        IsDependentLayerName37(name) ? new DependentLayer37(name) : new Layer(name);

    // The description travels as VectorCAD metadata in the layer's own dictionary,
    // and an empty description removes any stale metadata.
    private static void WriteLayerDescription37(Layer target, CadLayer source) {
        // An overlong description throws before anything is changed, and so does serialized
        // metadata over its own budget. The description is serialized together with version 1.
        if (source.Description.Length > MaximumLayerDescriptionCharacters37)
            throw new InvalidDataException($"The description of layer {source.Name} exceeds 4096 characters.");
        var extras = source.Description.Length == 0
            ? null
            : JsonSerializer.Serialize(new LayerExtras37(1, source.Description));
        if (extras is not null && extras.Length > MaximumLayerMetadataCharacters37)
            throw new InvalidDataException("The layer description metadata exceeds the accepted budget.");

        // The old entry is removed before the early return, so an empty description clears stale
        // metadata without creating a dictionary.
        var dictionary = target.XDictionary;
        if (dictionary is not null && dictionary.ContainsKey(LayerMetadata37Key))
            dictionary.Remove(LayerMetadata37Key);
        if (extras is null) return;

        // Ensures the layer has an extension dictionary before the entry is added to it.
        target.CreateExtendedDictionary();
        target.XDictionary!.Add(new DictionaryVariable(LayerMetadata37Key, extras));
    }

    /// <summary>
    /// Returns "" when the layer has no dictionary or no metadata entry. Oversized, unparsable,
    /// wrongly versioned or overlong data all end up as a JsonException, which yields "" and one
    /// warning for that layer. Any other exception propagates.
    /// </summary>
    private static string ReadLayerDescription37(Layer source, List<string> warnings) {
        if (source.XDictionary is null || !source.XDictionary.TryGetEntry(LayerMetadata37Key, out DictionaryVariable variable))
            return "";
        try {
            // Size budget first; then the schema limits decide.
            if (variable.Value is null
                || variable.Value.Length > MaximumLayerMetadataCharacters37)
                throw new JsonException("Budget exceeded.");
            var extras = JsonSerializer.Deserialize<LayerExtras37>(variable.Value);
            if (extras is null
                || extras.Version != 1
                || extras.Description is null
                || extras.Description.Length > MaximumLayerDescriptionCharacters37)
                throw new JsonException("Invalid version or description.");
            // The general notice is added at most once per warnings list, however many layers
            // carry descriptions.
            if (extras.Description.Length > 0 && !warnings.Contains(LayerDescription37Notice))
                warnings.Add(LayerDescription37Notice);
            return extras.Description;
        }
        catch (JsonException) {
            // Corrupt metadata must not suppress the whole layer; report the one
            // skipped description instead.
            warnings.Add($"Layer {source.Name}: the VectorCAD description metadata is invalid and was skipped.");
            return "";
        }
    }

    // Layer states live in the layer table's extension dictionary under a fixed
    // key, one XRecord per named state.

    private static CadDictionary? LayerStates56(ACadSharp.CadDocument db) =>
        db.Layers.XDictionary is { } root
        && root.TryGetEntry(LayerStatesDictionary56, out CadDictionary? states)
            ? states : null;

    private static void ReadLayerStates56(ACadSharp.CadDocument db, CadDocument document) {
        // Without a layer-state dictionary nothing is read.
        if (LayerStates56(db) is not { } states) return;
        foreach (var name in states.EntryNames) {
            // Entries that are not XRecords, and entries with empty names, are ignored.
            if (!states.TryGetEntry(name, out XRecord? record) || name.Length == 0) continue;
            // A state already in the document with the same case-insensitive name wins, so
            // repeated names are read only once.
            if (document.LayerStates.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            document.LayerStates.Add(ReadLayerState56(name, record));
        }
    }

    private static void WriteLayerStates56(ACadSharp.CadDocument db, CadDocument document) {
        var states = LayerStates56(db);
        // A missing dictionary is created only when there are states to write, and it is attached
        // to the layer table's extension dictionary.
        if (states is null) {
            if (document.LayerStates.Count == 0) return;
            states = new CadDictionary(LayerStatesDictionary56) { ClonningFlags = DictionaryCloningFlags.KeepExisting };
            db.Layers.CreateExtendedDictionary().Add(states);
        }

        // A blind rewrite would lose what the decoded state does not carry; keep the
        // native record untouched when its decoded value is unchanged.
        foreach (var name in states.EntryNames) {
            if (!states.TryGetEntry(name, out XRecord? record)) continue;
            // Native states with no document state of the same name are removed; entries that are
            // not XRecords are left alone.
            if (document.LayerStates.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            states.Remove(name);
        }
        foreach (var state in document.LayerStates) {
            if (state.Name.Length == 0) continue;
            var existingName = states.EntryNames
                .FirstOrDefault(n => n.Equals(state.Name, StringComparison.OrdinalIgnoreCase));
            var existing = existingName is not null && states.TryGetEntry(existingName, out XRecord? value) ? value : null;
            // The comparison of names is case-sensitive. A state whose name differs only in case
            // is therefore rebuilt and stored under the document's spelling, so a native "Plan" is
            // replaced by "PLAN" when the document uses that name.
            if (existing is not null && existingName == state.Name
                && LayerStateSignature56(ReadLayerState56(existingName, existing)) == LayerStateSignature56(state))
                continue;
            // The existing record is passed along when rebuilding, and the old entry is removed
            // before the new one is added under the state's name.
            var record = CreateLayerState56(db, document, state, existing);
            if (existingName is not null) states.Remove(existingName);
            states.Add(state.Name, record);
        }
    }

    /// <summary>
    /// Splits the record into state-level members and per-layer record groups. Properties starts at
    /// 0 and gains a flag for each mask bit listed in the mapping table. Code 301 is the
    /// description, and code 302 sets the current layer only when it is non-empty.
    /// </summary>
    private static CadLayerState ReadLayerState56(string name, XRecord record) {
        var (members, layers) = SplitLayerState56(record);
        var state = new CadLayerState { Name = name, Properties = 0 };
        foreach (var member in members) {
            switch (member.Code) {
                case 91 when Integer56(member.Value) is { } mask:
                    foreach (var (flag, bit) in LayerStateMask56)
                        if ((mask & bit) != 0) state.Properties |= flag;
                    break;
                case 301:
                    state.Description = member.Value as string ?? "";
                    break;
                case 302:
                    if (member.Value is string current && current.Length > 0) state.CurrentLayer = current;
                    break;
            }
        }

        foreach (var (layerName, layerRecords) in layers) {
            // Unnamed layers are skipped, and a repeated layer name keeps its first entry. Each
            // layer starts with the "Continuous" line type.
            if (layerName.Length == 0 || state.Layers.Any(l => l.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase))) continue;
            var layer = new CadLayer { Name = layerName, LineType = "Continuous" };
            string? trueColorText = null;
            foreach (var member in layerRecords) {
                switch (member.Code) {
                    case 90 when Integer56(member.Value) is { } flags:
                        // A set bit 1 means the layer is off. For example, flags 6 give a visible,
                        // frozen and locked layer that is not plotted.
                        layer.Visible = (flags & 1) == 0;
                        layer.Frozen = (flags & 2) != 0;
                        layer.Locked = (flags & 4) != 0;
                        layer.Plot = (flags & 8) != 0;
                        break;
                    case 62 when Integer56(member.Value) is { } color:
                        // For example, a color of -5 makes the layer invisible with color "5".
                        // Values outside 1..255 after the sign flip leave the color unset.
                        if (color < 0) {
                            // A negative color means the layer was off.
                            layer.Visible = false;
                            color = -color;
                        }
                        if (color is >= 1 and <= 255) layer.Color = color.ToString(CultureInfo.InvariantCulture);
                        break;
                    // Codes 92 and 420 both carry a true color. It is held aside and applied after
                    // the loop, so it overrides the index color whatever their order in the
                    // record.
                    case 92 or 420 when Integer56(member.Value) is { } truecolor:
                        if (TrueColor56(truecolor) is { } text) trueColorText = text;
                        break;
                    // Line weights outside -3..211 are ignored.
                    case 370 when Integer56(member.Value) is { } weight:
                        if (weight is >= -3 and <= 211) layer.LineWeight = (int)weight;
                        break;
                    // A line type may come as an object reference (331) or as a name (6).
                    // Whichever appears later in the record wins.
                    case 331 when member.Value is LineType nativeType:
                        layer.LineType = nativeType.Name;
                        break;
                    case 6 when member.Value is string typeName && typeName.Length > 0:
                        layer.LineType = typeName;
                        break;
                }
            }
            if (trueColorText is not null) layer.Color = trueColorText;
            state.Layers.Add(layer);
        }

        return state;
    }
}
