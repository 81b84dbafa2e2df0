/*
 * Moves extended data and materials between the ACadSharp drawing and the MitaNia document.
 * WriteXData44 turns each entity's stored code and text pairs into typed extended-data records,
 * and rewrites a group only when the drawing's copy differs. ReadMaterials44 stores custom
 * materials and the layer and entity material assignments as document variables, keyed by drawing
 * handle. WriteMaterials44 creates or updates materials from the document and applies those
 * assignments again, finding entities by Guid through the written map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.XData;
using CSMath;
using MitaNia.Core;
using Entity = ACadSharp.Entities.Entity;
using CadDocument = MitaNia.Core.CadDocument;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private static void WriteXData44(ACadSharp.CadDocument db, CadDocument document, IReadOnlyDictionary<Guid, Entity> written)
    {
        foreach (var (entityId, appName, records) in CadXData.All(document))
        {
            // Records for entities that were not written to the drawing are skipped.
            if (!written.TryGetValue(entityId, out var entity)) continue;
            // The app name matches case-insensitively. With no match, FirstOrDefault returns a
            // default pair whose Key is null, and the null checks below rely on that.
            var existing = entity.ExtendedData.FirstOrDefault(p => p.Key.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
            // Rewrite the group whenever it doesn't already round-trip to this exact shape.
            if (existing.Key is not null && Records44(db, existing.Value).SequenceEqual(records)) continue;
            var rebuilt = new List<ExtendedDataRecord>();
            foreach (var (code, text) in records)
            {
                // Unlisted codes and text that fails to parse map to null and are dropped, so the
                // rebuilt group can be shorter than the stored one. For example, 1070 with "40000"
                // overflows a short and disappears. For 1002, any text except "}" opens a group.
                // 1003 needs an existing layer name.
                ExtendedDataRecord? record = code switch
                {
                    1000 => new ExtendedDataString(text),
                    1002 => text.Trim() == "}" ? ExtendedDataControlString.Close : ExtendedDataControlString.Open,
                    1003 => db.Layers.TryGetValue(text, out var layer) ? new ExtendedDataLayer(layer.Handle) : null,
                    1004 => TryHex(text) is { } bytes ? new ExtendedDataBinaryChunk(bytes) : null,
                    1005 => ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) ? new ExtendedDataHandle(h) : null,
                    >= 1010 and <= 1013 => CadSystemVariables.ParsePoint(text) is { } point
                        ? code switch
                        {
                            1010 => new ExtendedDataCoordinate(new XYZ(point.X, point.Y, point.Z)),
                            1011 => new ExtendedDataWorldCoordinate(new XYZ(point.X, point.Y, point.Z)),
                            1012 => new ExtendedDataDisplacement(new XYZ(point.X, point.Y, point.Z)),
                            _ => new ExtendedDataDirection(new XYZ(point.X, point.Y, point.Z))
                        }
                        : null,
                    >= 1040 and <= 1042 => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)
                        ? code switch
                        {
                            1040 => new ExtendedDataReal(real),
                            1041 => new ExtendedDataDistance(real),
                            _ => new ExtendedDataScale(real)
                        }
                        : null,
                    1070 => short.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var int16) ? new ExtendedDataInteger16(int16) : null,
                    1071 => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var int32) ? new ExtendedDataInteger32(int32) : null,
                    _ => null
                };
                if (record is not null) rebuilt.Add(record);
            }
            // An existing group is changed in place under its current AppId key. If nothing
            // survived parsing, it stays attached but empty.
            if (existing.Key is not null)
            {
                existing.Value.Records.Clear();
                existing.Value.Records.AddRange(rebuilt);
            }
            else
            {
                // A registered AppId is reused by case-insensitive name, otherwise one is added.
                // That happens even when the new group is empty and so is not attached.
                var appId = db.AppIds.FirstOrDefault(a => a.Name.Equals(appName, StringComparison.OrdinalIgnoreCase));
                if (appId is null) db.AppIds.Add(appId = new ACadSharp.Tables.AppId(appName));
                if (rebuilt.Count > 0) entity.ExtendedData.Add(appId, rebuilt);
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing for odd-length or non-hex text. For example, " 0A1b " gives
    /// bytes 0x0A and 0x1B.
    /// </summary>
    private static byte[]? TryHex(string text)
    {
        try { return Convert.FromHexString(text.Trim()); }
        catch (FormatException) { return null; }
    }

    // Named material properties travel in a MATERIAL: bag of document variables; layer and
    // entity assignments travel in MATLAYER: and MAT: entries.
    private static void ReadMaterials44(ACadSharp.CadDocument db, CadDocument document, IReadOnlyDictionary<ulong, Guid> entities)
    {
        if (db.Materials is null) return;
        foreach (var material in db.Materials)
        {
            // Built-in materials are never exported, so only custom ones reach the document.
            if (BuiltInMaterials.Contains(material.Name)) continue;
            var property = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (material.DiffuseColorMethod == ColorMethod.Override)
            {
                var c = material.DiffuseColor;
                // Only an overridden diffuse colour is stored. R=255, G=128, B=0 becomes
                // "#FF8000".
                property["diffuse"] = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }
            if (!string.IsNullOrEmpty(material.DiffuseMapFileName)) property["map"] = material.DiffuseMapFileName;
            // Semicolons in the description become commas, so "a;b" is stored as "a,b".
            if (!string.IsNullOrEmpty(material.Description)) property["description"] = material.Description.Replace(";", ",");
            property["name"] = material.Name;
            // The variable key upper-cases the name, while the "name" property keeps its original
            // casing.
            document.Variables["MATERIAL:" + material.Name.ToUpperInvariant()] = CadRender.Format(property);
        }

        foreach (var layer in db.Layers)
        {
            if (layer.Material is { } material && !BuiltInMaterials.Contains(material.Name))
                document.Variables["MATLAYER:" + layer.Name.ToUpperInvariant()] = material.Name;
        }

        foreach (var (handle, entityId) in entities)
        {
            // Handles with no matching drawing entity are skipped.
            if (!db.TryGetCadObject<Entity>(handle, out var entity)) continue;
            // ByLayer is not recorded, because the entity then takes its layer's material.
            if (entity?.Material is { } material && !material.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
                document.Variables["MAT:" + entityId.ToString("N")] = material.Name;
        }
    }

    private static void WriteMaterials44(ACadSharp.CadDocument db, CadDocument document, IReadOnlyDictionary<Guid, Entity> written)
    {
        if (db.Materials is null) return;
        // Lookups ignore case. If two materials differ only by case, the later one wins.
        var byName = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in db.Materials) byName[material.Name] = material;

        foreach (var (name, property) in CadRender.Materials(document))
        {
            if (!byName.TryGetValue(name, out var material))
            {
                // An unknown name creates a new material, which is registered so the assignment
                // loop can find it.
                material = new Material(name);
                db.Materials.Add(material);
                byName[name] = material;
            }
            // The hex after "#" is split into bytes by shifting. "#FF8000" gives 0xFF8000, so
            // R=0xFF, G=0x80 and B=0x00. Text that fails to parse leaves the colour unchanged.
            if (property.TryGetValue("diffuse", out var d) && d.StartsWith('#')
                && int.TryParse(d.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            {
                material.DiffuseColor = new ACadSharp.Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                material.DiffuseColorMethod = ColorMethod.Override;
            }
            if (property.TryGetValue("map", out var map)) material.DiffuseMapFileName = map;
        }

        foreach (var (key, value) in document.Variables)
        {
            // key[9..] drops "MATLAYER:" and key[4..] drops "MAT:". An assignment whose layer,
            // entity or material cannot be found is ignored. MATERIAL: keys match neither prefix.
            if (key.StartsWith("MATLAYER:", StringComparison.OrdinalIgnoreCase)
                && db.Layers.TryGetValue(key[9..], out var layer) && byName.TryGetValue(value, out var material))
                layer.Material = material;
            else if (key.StartsWith("MAT:", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(key[4..], out var entityId) && written.TryGetValue(entityId, out var entity)
                && byName.TryGetValue(value, out var materialValue))
                entity.Material = materialValue;
        }
    }
}
