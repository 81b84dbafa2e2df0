/*
 * Converts lights, section planes, cameras, helices and tables between the core document model and
 * ACadSharp's native objects, and copies other applications' extended data into the core model on
 * read. Most writers read key/value settings from the entity's text through CadRender.Properties.
 * Where a native object can be found through a source handle, they clone or update it so settings
 * the model does not carry survive. Otherwise they build a new object with defaults. WriteCamera98
 * sets the header flag that RemoveErasedCameras98 needs, so camera pruning does nothing until a
 * camera has been written or the flag was already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MitaNia.Core;

namespace MitaNia.IO;

/// <summary>DWG/DXF reading and writing. Public content is the core <see cref="CadDocument"/>.</summary>
public static partial class CadFileService
{
    /// <summary>
    /// Maps the native light type to a name, refined by the integer under group code 76 in the
    /// photometric XRecord of the light's extension dictionary. Type 3 with code 0 gives
    /// "freespot", with code 1 or no record "spot". Any type other than 1, 3, 4 or 10 becomes
    /// "targetpoint" only when the code is 1.
    /// </summary>
    internal static string LightType99(ACadSharp.Entities.CadLight light)
    {
        // Null when there is no extension dictionary, no such record or no code-76 entry; null
        // then matches neither 0 nor 1, so the plain names are chosen.
        int? code =
            light.XDictionary is { } dictionary
            && dictionary.TryGetEntry<ACadSharp.Objects.XRecord>(PhotometricRecord99, out var xrecord)
            && xrecord.Entries.FirstOrDefault(e => e.Code == 76) is { } entry
                ? System.Convert.ToInt32(entry.Value, System.Globalization.CultureInfo.InvariantCulture)
                : null;
        return light.LightType switch
        {
            1 => "distant",
            3 => code == 0 ? "freespot" : "spot",
            4 or 10 => code == 0 ? "freeweb" : "web",
            _ => code == 1 ? "targetpoint" : "point",
        };
    }

    /// <summary>
    /// Builds a native section object from the entity's points and properties and returns it
    /// without adding it to any block. A source object found through the handle is cloned so unset
    /// settings are kept. A new one gets a top height of three times the entity height, with that
    /// height first floored at 1e-6.
    /// </summary>
    private static ACadSharp.Entities.Entity WriteSectionObject98(CadEntity entity, WriteContext context)
    {
        var values = CadRender.Properties(entity.Text);
        var native = entity.Source is { } source
            ? context.Native.GetCadObject<ACadSharp.Entities.CadSectionObject>(source.Handle)
            : null;
        var section = native is null
            ? new ACadSharp.Entities.CadSectionObject { TopHeight = System.Math.Max(entity.Height, 1e-6) * 3 }
            : (ACadSharp.Entities.CadSectionObject)native.Clone();
        // An explicit name wins; otherwise a non-empty existing name is kept, else "Section
        // Plane".
        section.Name = values.GetValueOrDefault("name", section.Name.Length > 0 ? section.Name : "Section Plane");
        section.Vertices.Clear();
        section.Vertices.AddRange(entity.Points.Select(X98));
        // A missing or unknown state falls back to 1, the plane state.
        section.State = values.GetValueOrDefault("state", "plane") switch
        {
            "boundary" => 2,
            "volume" => 4,
            _ => 1,
        };
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // Text that does not parse, or parses to infinity or NaN, leaves the existing height
        // unchanged.
        if (double.TryParse(values.GetValueOrDefault("top"),
            System.Globalization.NumberStyles.Float, culture, out var top) && double.IsFinite(top))
            section.TopHeight = top;
        if (double.TryParse(values.GetValueOrDefault("bottom"),
            System.Globalization.NumberStyles.Float, culture, out var bottom) && double.IsFinite(bottom))
            section.BottomHeight = bottom;
        // Only values that fit in a short are taken, then clamped into 0–100, so 150 becomes 100.
        if (short.TryParse(values.GetValueOrDefault("transparency"),
            System.Globalization.NumberStyles.Integer, culture, out var transparency))
            section.IndicatorTransparency = (short)System.Math.Clamp((int)transparency, 0, 100);
        if (values.GetValueOrDefault("indicator") is { Length: > 0 } indicator)
        {
            // A colour index of 1–255 is tried first; otherwise "#RRGGBB" hex is split into bytes,
            // so "#FF8000" gives 255, 128, 0. Any other text leaves the colour unchanged.
            if (short.TryParse(indicator, System.Globalization.NumberStyles.Integer, culture, out var aci) &&
                aci is > 0 and < 256)
                section.IndicatorColor = new ACadSharp.Color(aci);
            else if (indicator.StartsWith('#') &&
                     int.TryParse(indicator[1..], System.Globalization.NumberStyles.HexNumber, culture, out var rgb))
                section.IndicatorColor = new ACadSharp.Color(
                    (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        // The back line is only built for boundary or volume states with at least two points. It
        // is offset perpendicular to the first segment.
        if (section.State != 1 && entity.Points.Count >= 2)
        {
            var a = entity.Points[0];
            var b = entity.Points[1];
            // Floored at 1e-12 so coinciding first points do not divide by zero.
            var length = System.Math.Max(System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), 1e-12);
            double total = 0;
            for (var i = 1; i < entity.Points.Count; i++)
                total += Geometry.Distance(entity.Points[i - 1], entity.Points[i]);
            // Depth defaults to the total polyline length. Points (0,0), (10,0) give length 10,
            // unit normal (0,1), depth 10, and a back line at y = 10.
            var depth = double.TryParse(values.GetValueOrDefault("depth"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : total;
            // Rotates the first segment's direction 90° counterclockwise and scales it to the
            // depth.
            var side = new CadPoint(-(b.Y - a.Y) / length, (b.X - a.X) / length, 0) * depth;
            section.BackLineVertices.Clear();
            section.BackLineVertices.AddRange(entity.Points.Select(p => X98(p + side)));
        }
        return section;
    }

    /// <summary>
    /// Writes a camera as a named perspective view: the first point is the camera position and the
    /// second the target. With fewer than two points nothing is written. A view with the same name
    /// is updated in place; otherwise one is added with default size and a 50 lens.
    /// </summary>
    private static void WriteCamera98(CadEntity entity, WriteContext context)
    {
        // Number yields a finite parsed value or null, so absent or bad keys leave the view
        // unchanged.
        static double Square(CSMath.XYZ v) => v.X * v.X + v.Y * v.Y + v.Z * v.Z;
        static double? Number(System.Collections.Generic.Dictionary<string, string> values, string key) =>
            values.TryGetValue(key, out var text) &&
            double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                ? value : null;
        if (entity.Points.Count < 2)
            return;
        var values = CadRender.Properties(entity.Text);
        var name = values.GetValueOrDefault("name", "Camera1");
        var views = context.Native.Views;
        if (!views.TryGetValue(name, out var view))
        {
            view = new ACadSharp.Tables.View(name) { Height = 25, Width = 37.5, LensLength = 50 };
            views.Add(view);
        }
        view.ViewMode |= ACadSharp.Tables.ViewModeType.PerspectiveViewActive;
        // Axes shorter than 0.5 (squared length under 0.25) are reset to world X and Y.
        if (Square(view.UcsXAxis) < 0.25 || Square(view.UcsYAxis) < 0.25)
        {
            view.UcsXAxis = CSMath.XYZ.AxisX;
            view.UcsYAxis = CSMath.XYZ.AxisY;
        }
        view.Target = X98(entity.Points[1]);
        // The direction points from the target back to the camera.
        view.Direction = X98(entity.Points[0] - entity.Points[1]);
        // The lens is parsed directly, so unlike the keys read through Number it is not checked
        // for finiteness.
        if (values.TryGetValue("lens", out var lens) && double.TryParse(lens,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out var lensLength))
            view.LensLength = lensLength;
        // Roll is given in degrees and stored in radians: 90 becomes π/2.
        if (Number(values, "roll") is { } roll)
            view.Angle = roll * System.Math.PI / 180;
        if (Number(values, "front") is { } front)
            view.FrontClipping = front;
        if (Number(values, "back") is { } back)
            view.BackClipping = back;
        // Clip is a bit mask: bit 1 is front and bit 2 is back. Both flags are cleared first so
        // the mask replaces them; 3 turns both on and 0 turns both off.
        if (Number(values, "clip") is { } clip)
        {
            view.ViewMode &= ~(ACadSharp.Tables.ViewModeType.FrontClippingActive
                | ACadSharp.Tables.ViewModeType.BackClippingActive);
            if (((int)clip & 1) != 0)
                view.ViewMode |= ACadSharp.Tables.ViewModeType.FrontClippingActive;
            if (((int)clip & 2) != 0)
                view.ViewMode |= ACadSharp.Tables.ViewModeType.BackClippingActive;
        }
        // RemoveErasedCameras98 returns early while this flag is false.
        context.Native.Header.CameraDisplayObjects = true;
    }

    /// <summary>
    /// Deletes perspective views whose names match no CAMERA entity's name, compared
    /// case-insensitively, with "Camera1" used for an unnamed camera. Every perspective view is a
    /// candidate, not only those written here.
    /// </summary>
    private static void RemoveErasedCameras98(ACadSharp.CadDocument native, IEnumerable<CadEntity> entities)
    {
        if (!native.Header.CameraDisplayObjects)
            return;
        var kept = entities
            .Where(e => e.TextKind == "CAMERA")
            .Select(e => CadRender.Properties(e.Text).GetValueOrDefault("name", "Camera1"))
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // The matches are copied to a list first so the Views table is not changed while it is
        // enumerated.
        foreach (var view in native.Views.Where(v =>
                v.ViewMode.HasFlag(ACadSharp.Tables.ViewModeType.PerspectiveViewActive)
                && !kept.Contains(v.Name)).ToList())
            native.Views.Remove(view.Name);
    }

    // ObjectDBX class records for the native 98 entities this layer writes.
    private static void AddViewClasses98(ACadSharp.CadDocument native)
    {
        // One registry value is passed by reference through every EnsureClass call in the scan.
        var registry = new ClassRegistry { native = native };
        // Scans the entities of every block record, so entities in any block count, not only those
        // in model space.
        foreach (var block in native.BlockRecords)
            foreach (var entity in block.Entities)
            {
                switch (entity)
                {
                    case ACadSharp.Entities.CadSectionObject:
                        EnsureClass("SECTIONOBJECT", "AcDbSection",
                            "ObjectDBX Classes", 0x401, ACadSharp.ACadVersion.AC1021, 0, ref registry);
                        break;
                    // Only helices that carry helix data register the class.
                    case ACadSharp.Entities.CadHelix helix when helix.HasHelixData:
                        EnsureClass("HELIX", "AcDbHelix",
                            "ObjectDBX Classes", 0x0fff, ACadSharp.ACadVersion.AC1021, 0, ref registry);
                        break;
                    case ACadSharp.Entities.CadLight:
                        EnsureClass("LIGHT", "AcDbLight",
                            "SCENEOE", 0x0401, ACadSharp.ACadVersion.AC1032, 378, ref registry);
                        break;
                }
            }
    }

    /// <summary>AutoCAD does not open a Table entity written to DXF here; each table that
    /// refers to a block is written as the equivalent Insert.</summary>
    private static void TablesAsBlocks99(ACadSharp.CadDocument native, System.Collections.Generic.List<string> report)
    {
        // Counts replacements so the report line appears only when at least one table became an
        // Insert.
        var written = 0;
        // The tables are copied to a list before the loop because it removes entities from the
        // same collection.
        foreach (var layout in native.BlockRecords)
            foreach (var table in layout.Entities.OfType<ACadSharp.Entities.TableEntity>()
                         .Where(t => t.Block is not null).ToList())
            {
                var insert = new ACadSharp.Entities.Insert(table.Block!)
                {
                    InsertPoint = table.InsertPoint,
                    Rotation = table.Rotation,
                    XScale = table.XScale,
                    YScale = table.YScale,
                    ZScale = table.ZScale,
                    Normal = table.Normal,
                };
                // Copies the table's common entity properties onto the Insert that replaces it.
                insert.MatchProperties(table);
                layout.Entities.Remove(table);
                layout.Entities.Add(insert);
                written++;
            }
        if (written > 0)
            report.Add($"DXF: {written} table(s) written as their blocks " +
                       "(AutoCAD does not open a table written to DXF here).");
    }

    /// <summary>
    /// Returns early when base, start, radius, turns and signed height already match. The signed
    /// height is turns × turn height × sign of axis Z, within 1e-12. Otherwise it rebuilds the
    /// helix from the shape: height −6 with 3 turns gives a turn height of 2 and axis (0,0,−1).
    /// </summary>
    private static void UpdateHelix98(ACadSharp.Entities.CadHelix helix, CadHelixShape98 shape)
    {
        if (X98(shape.Base) == helix.AxisBasePoint &&
            X98(shape.Start) == helix.HelixStartPoint &&
            shape.TopRadius == helix.Radius &&
            shape.Turns == helix.Turns &&
            System.Math.Abs(shape.Height - helix.Turns * helix.TurnHeight * System.Math.Sign(helix.AxisVector.Z)) <
            1e-12)
            return;
        helix.AxisBasePoint = X98(shape.Base);
        helix.HelixStartPoint = X98(shape.Start);
        helix.Radius = shape.TopRadius;
        helix.Turns = shape.Turns;
        helix.TurnHeight = System.Math.Abs(shape.Height) / shape.Turns;
        helix.AxisVector = new CSMath.XYZ(0, 0, System.Math.Sign(shape.Height));
        // Control points and knots come from a spline through the shape's sampled curve. Weights
        // and fit points are cleared so they cannot conflict with the new control points.
        var curve = CadCurves.SplineThrough(shape.Curve(), closed: false);
        helix.Degree = curve.Degree;
        helix.ControlPoints.Clear();
        helix.ControlPoints.AddRange(curve.Points.Select(X98));
        helix.Knots.Clear();
        // A spline without knots leaves the knot list empty.
        helix.Knots.AddRange(curve.Knots ?? new System.Collections.Generic.List<double>());
        helix.Weights.Clear();
        helix.FitPoints.Clear();
    }

    /// <summary>Allocate a free anonymous-block name in the "*T1", "*T2", ... scheme.</summary>
    private static string AnonymousTableName98(ACadSharp.CadDocument native)
    {
        // Searches upward from 1, so with "*T1" and "*T2" taken it returns "*T3".
        for (var n = 1; ; n++)
        {
            var candidate = "*T" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!native.BlockRecords.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>Reuses the source table when its row and column counts and the text of
    /// every cell still match and no break height is set; otherwise returns null.</summary>
    private static ACadSharp.Entities.Entity? WriteNativeTable98(CadEntity entity, WriteContext context)
    {
        var table = entity.Table;
        if (table is null || table.SourceHandle98 == 0 ||
            context.Native.GetCadObject<ACadSharp.Entities.TableEntity>(table.SourceHandle98)
                is not { } source ||
            source.Columns.Count != table.Columns.Count ||
            source.Rows.Count != table.Rows.Count ||
            table.BreakHeight98 > 0)
            return null;
        for (var row = 0; row < table.Rows.Count; row++)
            for (var column = 0; column < table.Columns.Count; column++)
            {
                // Where the source row has fewer cells than the index, the cell reads as empty
                // text, so only an empty model cell matches it.
                var content = column < source.Rows[row].Cells.Count
                    ? source.Rows[row].Cells[column].Content
                    : null;
                // The formatted value is preferred, then the raw value's text, then empty text.
                var value = content?.CadValue?.FormattedValue
                            ?? content?.CadValue?.Value?.ToString()
                            ?? "";
                if (value != table.Cell(row, column).Text)
                    return null;
            }
        // The clone receives the model's column widths and row heights. The entity rotation
        // becomes the horizontal direction (cos, sin, 0).
        var native = (ACadSharp.Entities.TableEntity)source.Clone();
        for (var column = 0; column < table.Columns.Count; column++)
            native.Columns[column].Width = table.Columns[column];
        for (var row = 0; row < table.Rows.Count; row++)
            native.Rows[row].Height = table.Rows[row];
        native.InsertPoint = X98(entity.Points[0]);
        native.HorizontalDirection = new CSMath.XYZ(
            System.Math.Cos(entity.Rotation), System.Math.Sin(entity.Rotation), 0);
        // A new anonymous block holds the table's rendered graphics, built from the core document
        // and attached to the table through SetBlock98.
        var block = new ACadSharp.Tables.BlockRecord(AnonymousTableName98(context.Native))
        {
            IsAnonymous = true,
        };
        context.Native.BlockRecords.Add(block);
        foreach (var graphic in GraphicsEntities(CadAnnotationGraphics.Build(context.Document, entity), context))
            block.Entities.Add(graphic);
        native.SetBlock98(block);
        native.InsertPoint = CSMath.XYZ.Zero;
        native.Rotation = 0;
        return native;
    }

    /// <summary>
    /// Round-trip invariant formatting, so (1, 2.5, 0) becomes "1,2.5,0".
    /// </summary>
    private static string P44Text(CSMath.XYZ p) => System.FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}");

    /// <summary>Copy extended data of applications other than our own into CadXData under
    /// the application name: layers by name, handles and binary chunks as hex, points as
    /// "x,y,z" text.</summary>
    private static void ReadXData44(
        ACadSharp.CadDocument db, CadDocument document,
        IReadOnlyDictionary<ulong, Guid> entities)
    {
        // Handles with no native entity are skipped, as are applications listed in OwnApps and
        // applications that yield no records.
        foreach (var (handle, id) in entities)
            if (db.TryGetCadObject<ACadSharp.Entities.Entity>(handle, out var native) && native is not null)
                foreach (var (table, data) in native.ExtendedData)
                    if (table is not null && !OwnApps.Contains(table.Name))
                    {
                        var records = Records44(db, data);
                        if (records.Count > 0)
                            CadXData.Set(document, id, table.Name, records);
                    }
    }

    /// <summary>
    /// Turns each extended data record into its group code and a text form. Control strings become
    /// "{" or "}". Layer references become the layer's name, and handles become uppercase hex, so
    /// 42 gives "2A". Binary chunks become hex, and doubles use round-trip format.
    /// </summary>
    private static System.Collections.Generic.List<(int Code, string Text)> Records44(
        ACadSharp.CadDocument db, ACadSharp.XData.ExtendedData data)
    {
        var result = new System.Collections.Generic.List<(int Code, string Text)>();
        foreach (var record in data.Records)
        {
            var code = (int)record.Code;
            var text = record switch
            {
                ACadSharp.XData.ExtendedDataControlString control => control.IsClosing ? "}" : "{",
                ACadSharp.XData.ExtendedDataLayer layer =>
                    db.TryGetCadObject<ACadSharp.Tables.Layer>(System.Convert.ToUInt64(layer.RawValue), out var table) && table is not null
                        ? table.Name
                        : null,
                ACadSharp.XData.ExtendedDataHandle handle =>
                    System.Convert.ToUInt64(handle.RawValue).ToString("X", System.Globalization.CultureInfo.InvariantCulture),
                ACadSharp.XData.ExtendedDataBinaryChunk binary => System.Convert.ToHexString(((ACadSharp.XData.ExtendedDataRecord<byte[]>)binary).Value),
                ACadSharp.XData.ExtendedDataRecord<CSMath.XYZ> point => P44Text(point.Value),
                ACadSharp.XData.ExtendedDataRecord<double> number => number.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                _ => System.Convert.ToString(record.RawValue, System.Globalization.CultureInfo.InvariantCulture),
            };
            // Text is null only for a layer reference that does not resolve, and such records are
            // dropped.
            if (text is not null)
                result.Add((code, text));
        }
        return result;
    }
}
