/*
 * Builds the property-grid rows for lights, cameras, section objects, subdivision meshes, solid
 * primitives, surfaces, regions, tables and helixes, yielding them lazily from one iterator. Each
 * row pairs a category and label with a predicate that picks the entities it applies to, a getter
 * that formats a value through the context, and an optional setter; the setter lambdas written
 * here return null on success or a message to show. Light, camera and section rows read and write
 * a string-keyed property dictionary as invariant-culture text, storing angles in degrees and
 * turning them into radians for display. Other rows compute read-only values from entity geometry.
 * A shared ChoiceSource and small per-axis helper objects carry state into getters and setters
 * bound as method groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace MitaNia.Core;
public static partial class CadPropertyGrid
{
    /// <summary>
    /// Because this is an iterator, each statement runs only when enumeration reaches it, so the
    /// choice arrays assigned further down are set just before the rows that bind to them.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<PropertyDefinition> SpecialEntityDefinitions()
    {
        // One instance per enumeration, shared by the clipping and smoothness rows so their
        // getters, setters and choice lists see the same arrays.
        var choices = new ChoiceSource();
        // Blank or whitespace-only input is rejected with a message, and anything else is stored
        // trimmed, so "  Lamp1 " is stored as "Lamp1".
        yield return Keyed102("General", "Name", IsLight102, (_, properties, _) => properties.GetValueOrDefault("name", ""), (properties, value) => { if (value.Trim().Length == 0) { return "Enter a name."; } properties["name"] = value.Trim(); return null; }, CadPropertyEditor.Text);
        // The when clause covers both "web" and "freeweb", so a web light shows as "Web" only when
        // Photometric104 holds for the drawing variables, and otherwise falls through to "Point".
        // The row is read-only because it has no setter.
        yield return Keyed102("General", "Type", IsLight102, (c, properties, _) => properties.GetValueOrDefault("type", "point") switch { "spot" or "freespot" => "Spotlight", "web" or "freeweb" when Photometric104(c.Variables) => "Web", "distant" => "Distant", _ => "Point" }, null, CadPropertyEditor.ReadOnly);
        // Only "Off", matched case-insensitively, turns the light off; any other text, including a
        // typo, stores "on".
        yield return Keyed102("General", "On/Off Status", IsLight102, (_, properties, _) => properties.GetValueOrDefault("status", "on") == "off" ? "Off" : "On", (properties, value) => { properties["status"] = value.Equals("Off", StringComparison.OrdinalIgnoreCase) ? "off" : "on"; return null; }, CadPropertyEditor.Choice, ["On", "Off"]);
        // Each tuple gives the stored key, the label and the default in degrees used when the key
        // is missing.
        foreach (var (key, label, fallback) in new[] { ("hotspot", "Hotspot angle", 45.0), ("falloff", "Falloff angle", 50.0) })
        {
            // The stored text is in degrees, and the getter multiplies by π/180 before
            // FormatAngle. The setter reverses this, so an input read as π/4 radians is stored as
            // "45". Each loop pass captures its own key.
            yield return Keyed102("General", label, IsSpot102, (c, properties, _) => c.FormatAngle(Value102(properties, key, fallback) * Math.PI / 180.0), (properties, value) => Degrees(value, x => properties[key] = (x * 180.0 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture)), CadPropertyEditor.Number);
        }
        // Defaults to 1 when missing. The same factor multiplies the lamp intensity in the
        // read-only "Resulting intensity" row.
        yield return Keyed102("General", "Intensity factor", IsLight102, (c, properties, _) => c.FormatLength(Value102(properties, "intensity", 1)), (properties, value) => Number(value, x => properties["intensity"] = Invariant102(x), true, true), CadPropertyEditor.Number);
        // Writes the same "color" key that the photometric "Resulting color" row shows read-only.
        yield return Keyed102("General", "Filter color", IsLight102, (_, properties, _) => Rgb102(properties.GetValueOrDefault("color")), (properties, value) => SetRgb102(properties, "color", value), CadPropertyEditor.Text);
        yield return Keyed102("General", "Plot glyph", IsNonDistantLight, (_, properties, _) => properties.GetValueOrDefault("plotglyph", "no") == "yes" ? "Yes" : "No", (properties, value) => YesNo(value, x => properties["plotglyph"] = x ? "yes" : "no"), CadPropertyEditor.Choice, Yes);
        // Input is matched case-insensitively and the canonical spelling is stored, so "off" is
        // saved as "Off"; anything outside the three names is rejected.
        yield return Keyed102("General", "Glyph display", IsNonDistantLight, (_, properties, _) => properties.GetValueOrDefault("glyph", "Auto"), (properties, value) => { var match = new[] { "Auto", "On", "Off" }.FirstOrDefault(x => x.Equals(value, StringComparison.OrdinalIgnoreCase)); if (match is null) { return "Requires Auto, On or Off."; } properties["glyph"] = match; return null; }, CadPropertyEditor.Choice, ["Auto", "On", "Off"]);
        // A trailing unit suffix is stripped before parsing. For example, "1500 cd" becomes "1500
        // c" after the 'd' trim and "1500 " after the 'c' trim, then "1500". The default is 1500
        // when the key is missing.
        yield return Photometric104(Keyed102("Photometric properties", "Lamp intensity", IsLight102, (_, properties, _) => FormatCandela(Value102(properties, "candela", 1500)), (properties, value) => Number(value.Trim().TrimEnd('d', 'D').TrimEnd('c', 'C').Trim(), x => properties["candela"] = Invariant102(x), true, true), CadPropertyEditor.Number));
        // The product of lamp intensity and intensity factor, for example 1500 × 2 = 3000,
        // formatted as candela.
        yield return Photometric104(Keyed102("Photometric properties", "Resulting intensity", IsLight102, (_, properties, _) => FormatCandela(Value102(properties, "candela", 1500) * Value102(properties, "intensity", 1)), null, CadPropertyEditor.ReadOnly));
        yield return Photometric104(Keyed102("Photometric properties", "Lamp color", IsLight102, (_, properties, _) => properties.GetValueOrDefault("lampcolor", "D65White"), (properties, value) => { if (value.Trim().Length == 0) { return "Enter a color name."; } properties["lampcolor"] = value.Trim(); return null; }, CadPropertyEditor.Text));
        yield return Photometric104(Keyed102("Photometric properties", "Resulting color", IsLight102, (_, properties, _) => Rgb102(properties.GetValueOrDefault("color")), null, CadPropertyEditor.ReadOnly));
        // No validation is done, so an empty name is accepted and stored as an empty string.
        yield return Photometric104(Keyed102("Photometric Web", "Web file", IsWeb104, (_, properties, _) => properties.GetValueOrDefault("webfile", ""), (properties, value) => { properties["webfile"] = value.Trim(); return null; }, CadPropertyEditor.Text));
        foreach (var axis in new[] { "X", "Y", "Z" })
        {
            // The key is built from the lower-cased axis, giving "webx", "weby" and "webz"; values
            // are stored in degrees like the hotspot angles.
            yield return Photometric104(Keyed102("Web offsets", "Rotate " + axis, IsWeb104, (c, properties, _) => c.FormatAngle(Value102(properties, "web" + axis.ToLowerInvariant(), 0) * Math.PI / 180.0), (properties, value) => Degrees(value, x => properties["web" + axis.ToLowerInvariant()] = Invariant102(x * 180.0 / Math.PI)), CadPropertyEditor.Number));
        }
        // Point3 yields several rows, which are flattened here. Point index 0 is the light
        // position and index 1 is the target.
        foreach (var definition in Point3("Geometry", "Position", IsNonDistantLightEntry, e => P(e, 0), (e, p) => SetP(e, 0, p))) yield return definition;
        // Target rows appear only when Targeted102 holds; the read-only "Targeted" row below
        // reports the same predicate.
        foreach (var definition in Point3("Geometry", "Target", Targeted102, e => P(e, 1), (e, p) => SetP(e, 1, p))) yield return definition;
        yield return ReadOnly("Geometry", "Targeted", IsNonDistantLightEntry, (_, e) => YN(Targeted102(e)));
        // Distant lights reuse points 0 and 1 as the from and to vectors instead of position and
        // target.
        foreach (var definition in Point3("Geometry", "From Vector", IsDistant104, e => P(e, 0), (e, p) => SetP(e, 0, p))) yield return definition;
        foreach (var definition in Point3("Geometry", "To Vector", IsDistant104, e => P(e, 1), (e, p) => SetP(e, 1, p))) yield return definition;
        // The source vector is To minus From. For example, from (0,0,10) to (0,0,0) gives
        // (0,0,-10), so Z shows -10.
        foreach (var (axis, label) in new[] { (0, "Source Vector X"), (1, "Source Vector Y"), (2, "Source Vector Z") }) yield return ReadOnly("Geometry", label, IsDistant104, (c, e) => { var v = P(e, 1) - P(e, 0); return c.FormatLength(axis == 0 ? v.X : axis == 1 ? v.Y : v.Z); });
        // Generic104 and Photometric104 wrap two versions of the same attenuation rows: an
        // editable one and a fixed or read-only one. The setter matches by prefix, so "inverse l…"
        // stores "linear", "inverse s…" stores "squared", and anything else stores "none".
        yield return Generic104(Keyed102("Attenuation", "Type", Attenuated102, (_, p, _) => p.GetValueOrDefault("attenuation", "none") switch { "linear" => "Inverse Linear", "squared" => "Inverse Squared", _ => "None" }, (p, v) => { p["attenuation"] = v.StartsWith("Inverse L", StringComparison.OrdinalIgnoreCase) ? "linear" : (v.StartsWith("Inverse S", StringComparison.OrdinalIgnoreCase) ? "squared" : "none"); return null; }, CadPropertyEditor.Choice, ["None", "Inverse Linear", "Inverse Squared"]));
        yield return Photometric104(ReadOnly("Attenuation", "Type", Attenuated102, (_, _) => "Inverse Square"));
        yield return Generic104(Keyed102("Attenuation", "Use limits", Attenuated102, (_, p, _) => p.GetValueOrDefault("limits", "off") == "on" ? "Yes" : "No", (p, v) => YesNo(v, x => p["limits"] = x ? "on" : "off"), CadPropertyEditor.Choice, Yes));
        // Same stored "limits" key as the row above, but with no setter, so it cannot be changed
        // through this version.
        yield return Photometric104(Keyed102("Attenuation", "Use limits", Attenuated102, (_, p, _) => p.GetValueOrDefault("limits", "off") == "on" ? "Yes" : "No", null, CadPropertyEditor.ReadOnly));
        // Start defaults to 1 and end to 10 when the keys are missing; the two are not checked
        // against each other.
        yield return Keyed102("Attenuation", "Start limit offset", Attenuated102, (c, p, _) => c.FormatLength(Value102(p, "start", 1)), (p, v) => Number(v, x => p["start"] = Invariant102(x), true, true), CadPropertyEditor.Number);
        yield return Keyed102("Attenuation", "End limit offset", Attenuated102, (c, p, _) => c.FormatLength(Value102(p, "end", 10)), (p, v) => Number(v, x => p["end"] = Invariant102(x), true, true), CadPropertyEditor.Number);

        yield return Keyed102("Camera", "Name", IsCamera102, (_, properties, _) => properties.GetValueOrDefault("name", ""), (properties, value) => { if (value.Trim().Length == 0) { return "Enter a name."; } properties["name"] = value.Trim(); return null; }, CadPropertyEditor.Text);
        foreach (var definition in Point3("Camera", "Camera", IsCamera102, e => P(e, 0), (e, p) => SetP(e, 0, p))) yield return definition;
        foreach (var definition in Point3("Camera", "Target", IsCamera102, e => P(e, 1), (e, p) => SetP(e, 1, p))) yield return definition;
        yield return Keyed102("Camera", "Lens length (mm)", IsCamera102, (c, p, _) => c.FormatLength(Value102(p, "lens", 50)), (p, v) => Number(v, x => p["lens"] = Invariant102(x), true, false), CadPropertyEditor.Number);
        // Field of view is derived from lens length as 2·atan(18/lens), and both rows share the
        // "lens" key. A 50 lens gives 2·atan(0.36) ≈ 39.6°. The setter inverts this, so 90° gives
        // 18 / tan(45°) = 18. Math.Max keeps a zero lens from dividing by zero, and the clamp
        // keeps the angle strictly between 0 and π so tan stays finite and nonzero.
        yield return Keyed102("Camera", "Field of view", IsCamera102, (c, p, _) => c.FormatAngle(2.0 * Math.Atan(18.0 / Math.Max(Value102(p, "lens", 50), 0.000000001))), (p, v) => Degrees(v, x => p["lens"] = Invariant102(18.0 / Math.Tan(Math.Clamp(x, 0.000001, Math.PI - 0.000001) / 2.0))), CadPropertyEditor.Number);
        // Roll is stored in degrees like the light angles and converted to radians only for
        // display and input.
        yield return Keyed102("Camera", "Roll angle", IsCamera102, (c, p, _) => c.FormatAngle(Value102(p, "roll", 0) * Math.PI / 180.0), (p, v) => Degrees(v, x => p["roll"] = Invariant102(x * 180.0 / Math.PI)), CadPropertyEditor.Number);
        yield return Keyed102("Camera", "Plot", IsCamera102, (_, p, _) => p.GetValueOrDefault("plot", "no") == "yes" ? "Yes" : "No", (p, v) => YesNo(v, x => p["plot"] = x ? "yes" : "no"), CadPropertyEditor.Choice, Yes);
        // Front and back planes default to 0 and are independent of the clipping mode row below.
        yield return Keyed102("Clipping", "Front plane", IsCamera102, (c, p, _) => c.FormatLength(Value102(p, "front", 0)), (p, v) => Number(v, x => p["front"] = Invariant102(x), false, true), CadPropertyEditor.Number);
        yield return Keyed102("Clipping", "Back Plane", IsCamera102, (c, p, _) => c.FormatLength(Value102(p, "back", 0)), (p, v) => Number(v, x => p["back"] = Invariant102(x), false, true), CadPropertyEditor.Number);
        // Must be assigned before the next row binds GetClipName, SetClipping and this array.
        choices.clipping = new[] { "Off", "Front on", "Back on", "Front and Back on" };
        yield return Keyed102("Clipping", "Clipping", IsCamera102, choices.GetClipName, choices.SetClipping, CadPropertyEditor.Choice, choices.clipping);

        // Unlike lights and cameras, a missing name shows as "Section Plane" rather than empty.
        yield return Keyed102("Section Object", "Name", IsSection102, (_, p, _) => p.GetValueOrDefault("name", "Section Plane"), (p, v) => { if (v.Trim().Length == 0) { return "Enter a name."; } p["name"] = v.Trim(); return null; }, CadPropertyEditor.Text);
        // Unknown text writes the current state (or "plane") back, so invalid input leaves the
        // type unchanged instead of producing an error message.
        yield return Keyed102("Section Object", "Type", IsSection102, (_, p, _) => p.GetValueOrDefault("state", "plane") switch { "boundary" => "Boundary", "volume" => "Volume", _ => "Plane" }, (p, v) => Do(() => p["state"] = v.ToLowerInvariant() switch { "boundary" => "boundary", "volume" => "volume", "plane" => "plane", _ => p.GetValueOrDefault("state", "plane") }), CadPropertyEditor.Choice, ["Plane", "Boundary", "Volume"]);
        yield return Keyed102("Section Object", "Live Section", IsSection102, (_, p, _) => p.GetValueOrDefault("live", "off") == "on" ? "Yes" : "No", (p, v) => YesNo(v, x => p["live"] = x ? "on" : "off"), CadPropertyEditor.Choice, Yes);
        // Shown truncated to a whole number with a default of 70. Input must parse as an integer
        // from 0 to 100; "50.5" or "101" is rejected with the message.
        yield return Keyed102("Section Object", "Plane Transparency", IsSection102, (_, p, _) => ((int)Value102(p, "transparency", 70)).ToString(CultureInfo.InvariantCulture), (p, v) => !int.TryParse(v, out var x) || x < 0 || x > 100 ? "Requires a whole number from 0 to 100." : Do(() => p["transparency"] = x.ToString(CultureInfo.InvariantCulture)), CadPropertyEditor.Number);
        // A stored value without a leading '#' is an index shown as "Color n", with a default of
        // 9. Input loses an optional "Color " prefix; 1 to 255 is stored as an index, so "Color
        // 12" stores "12". Anything else, including 0 or 256, goes to SetRgb102.
        yield return Keyed102("Section Object", "Plane Color", IsSection102, (_, p, _) => { var value = p.GetValueOrDefault("indicator", "9"); return !value.StartsWith('#') ? "Color " + value : Rgb102(value); }, (p, v) => { var text = v.Trim().StartsWith("Color ", StringComparison.OrdinalIgnoreCase) ? v.Trim()[6..] : v.Trim(); if (int.TryParse(text, out var c) && c > 0 && c < 256) { p["indicator"] = c.ToString(CultureInfo.InvariantCulture); return null; } return SetRgb102(p, "indicator", text); }, CadPropertyEditor.Text);
        // With no stored value, the top plane defaults to three times the entity height, with the
        // height floored at 0.000001 so a zero height still gives a positive default.
        yield return Keyed102("Geometry", "Top Plane", IsSection102, (c, p, e) => c.FormatLength(Value102(p, "top", Math.Max(e.Height, 0.000001) * 3)), (p, v) => Number(v, x => p["top"] = Invariant102(x), false, true), CadPropertyEditor.Number);
        yield return Keyed102("Geometry", "Bottom Plane", IsSection102, (c, p, _) => c.FormatLength(Value102(p, "bottom", 0)), (p, v) => Number(v, x => p["bottom"] = Invariant102(x), false, true), CadPropertyEditor.Number);
        yield return ReadOnly("Geometry", "Section Offset", IsSection102, (c, _) => c.FormatLength(0));
        // The shared vertex index is clamped to the entity's points and shown 1-based.
        // State.Vertex 7 with 3 points shows "3", and with no points it shows "1".
        yield return ReadOnly("Geometry", "Vertex", IsSection102, (c, e) => (Math.Clamp(c.State.Vertex, 0, Math.Max(0, e.Points.Count - 1)) + 1).ToString(CultureInfo.InvariantCulture));
        foreach (var (axis, label) in new[] { (0, "X"), (1, "Y"), (2, "Z") })
        {
            // Each axis gets its own capture object, so the bound getter and setter methods know
            // which coordinate to read or write.
            var capture = new AxisCapture { axis = axis };
            yield return new PropertyDefinition("Geometry", label, IsSection102, capture.GetVertexCoordinate, capture.SetVertexCoordinate, CadPropertyEditor.Number, null, null, null);
        }

        // Assigned before the smoothness row binds to these members of the shared choices
        // instance.
        choices.smoothness = new[] { "None", "Level 1", "Level 2", "Level 3", "Level 4" };
        yield return new PropertyDefinition("Geometry", "Smoothness", IsSubdivisionMeshEntity, choices.GetSmoothnessName, choices.SetSmoothness, CadPropertyEditor.Choice, choices.SmoothnessChoices, null, null);
        // Shows the shared vertex index 1-based without the clamp used by the section row; input
        // goes through the shared setter cache.
        yield return new PropertyDefinition("Geometry", "Current Vertex", IsSubdivisionMeshEntity, (c, _) => (c.State.Vertex + 1).ToString(CultureInfo.InvariantCulture), SetterCache.Instance.SetVertexIndex, CadPropertyEditor.Number, null, null, null);
        foreach (var (axis, label) in new[] { (0, "Vertex X"), (1, "Vertex Y"), (2, "Vertex Z") })
        {
            // A separate editor per axis carries the coordinate index into the bound methods, as
            // with the section vertex rows.
            var editor = new MeshVertexEditor { axis = axis };
            yield return new PropertyDefinition("Geometry", label, IsSubdivisionMeshEntity, editor.GetMeshVertexCoordinate, editor.SetMeshVertexCoordinate, CadPropertyEditor.Number, null, null, null);
        }
        // Counts come straight from the native mesh definition, not from the world-space mesh used
        // by the region rows below.
        yield return ReadOnly("Mesh", "Number of vertices", IsSubdivisionMeshEntity, (_, e) => e.Native.Definition.Mesh.Vertices.Count.ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Mesh", "Number of faces", IsSubdivisionMeshEntity, (_, e) => e.Native.Definition.Mesh.Faces.Count.ToString(CultureInfo.InvariantCulture));

        // The predicate checks GetSolidPrimitive for null, so the getters below can dereference it
        // without checking again.
        yield return ReadOnly("Geometry", "Solid type", e => IsSolid3DMesh(e) && GetSolidPrimitive(e) is not null, (_, e) => GetSolidPrimitive(e).Type.ToString());
        // The primitive origin is moved into world space with the entity's world matrix before the
        // chosen coordinate is formatted.
        foreach (var (axis, label) in new[] { (0, "Position X"), (1, "Position Y"), (2, "Position Z") }) yield return ReadOnly("Geometry", label, e => IsSolid3DMesh(e) && GetSolidPrimitive(e) is not null, (c, e) => { var p = e.Native.WorldMatrix.Transform(GetSolidPrimitive(e).Origin); return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z); });
        // Dimension rows multiply the stored size by GetUniformScaleOrOne, so a box length of 2
        // under a scale of 3 shows 6. HasPrimitiveType limits each row to the listed primitive
        // kinds.
        yield return ReadOnly("Geometry", "Length", e => HasPrimitiveType(e, [CadPrimitiveType.Box, CadPrimitiveType.Wedge]), (c, e) => c.FormatLength(GetSolidPrimitive(e).Length * GetUniformScaleOrOne(e)));
        yield return ReadOnly("Geometry", "Width", e => HasPrimitiveType(e, [CadPrimitiveType.Box, CadPrimitiveType.Wedge]), (c, e) => c.FormatLength(GetSolidPrimitive(e).Width * GetUniformScaleOrOne(e)));
        yield return ReadOnly("Geometry", "Base radius", e => HasPrimitiveType(e, [CadPrimitiveType.Cylinder, CadPrimitiveType.Cone, CadPrimitiveType.Pyramid]), (c, e) => c.FormatLength(GetSolidPrimitive(e).Radius * GetUniformScaleOrOne(e)));
        yield return ReadOnly("Geometry", "Top radius", e => HasPrimitiveType(e, [CadPrimitiveType.Cone, CadPrimitiveType.Pyramid]), (c, e) => c.FormatLength(GetSolidPrimitive(e).TopRadius * GetUniformScaleOrOne(e)));
        yield return ReadOnly("Geometry", "Radius", e => HasPrimitiveType(e, [CadPrimitiveType.Sphere, CadPrimitiveType.Torus]), (c, e) => c.FormatLength(GetSolidPrimitive(e).Radius * GetUniformScaleOrOne(e)));
        yield return ReadOnly("Geometry", "Tube radius", e => HasPrimitiveType(e, [CadPrimitiveType.Torus]), (c, e) => c.FormatLength(GetSolidPrimitive(e).TubeRadius * GetUniformScaleOrOne(e)));
        yield return ReadOnly("Geometry", "Sides", e => HasPrimitiveType(e, [CadPrimitiveType.Pyramid]), (_, e) => GetSolidPrimitive(e).Sides.ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Geometry", "Height", e => HasPrimitiveType(e, [CadPrimitiveType.Box, CadPrimitiveType.Wedge, CadPrimitiveType.Cylinder, CadPrimitiveType.Cone, CadPrimitiveType.Pyramid]), (c, e) => c.FormatLength(GetSolidPrimitive(e).Height * GetUniformScaleOrOne(e)));
        // The primitive's X axis is taken into world space and its plan angle is moved into [0,
        // 2π). A direction of (0,-1) gives atan2 = -π/2, shown as 3π/2.
        yield return ReadOnly("Geometry", "Rotation", e => HasPrimitiveType(e, [CadPrimitiveType.Box, CadPrimitiveType.Wedge]), (c, e) => { var d = e.Native.WorldMatrix.TransformVector(GetSolidPrimitive(e).XAxis); var a = Math.Atan2(d.Y, d.X); return c.FormatAngle(a < 0 ? a + Math.Tau : a); });
        yield return ReadOnly("Solid History", "History", IsSolid3DMesh, (_, _) => "None");
        yield return ReadOnly("Solid History", "Show History", IsSolid3DMesh, (_, _) => "No");

        yield return ReadOnly("Geometry", "Surface Type", HasSurfaceKind, (_, e) => GetSurfaceKind(e));
        // The kind string must match exactly, and network surfaces reuse CrossSections for U and
        // Guides for V.
        yield return ReadOnly("Geometry", "Number of Cross sections", e => GetSurfaceKind(e) == "Loft with cross sections only", (_, e) => e.Native.Surface104.CrossSections.ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Geometry", "Number of profile in U", e => GetSurfaceKind(e) == "Network", (_, e) => e.Native.Surface104.CrossSections.ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Geometry", "Number of profile in V", e => GetSurfaceKind(e) == "Network", (_, e) => e.Native.Surface104.Guides.ToString(CultureInfo.InvariantCulture));
        // Height is the 3D length of the world-space extrusion direction, and the direction rows
        // show its raw components.
        yield return ReadOnly("Geometry", "Height", HasExtrusionDirection, (c, e) => c.FormatLength(GetSurfaceDirectionWorld(e).Length3D));
        yield return ReadOnly("Geometry", "Taper angle", HasExtrusionDirection, (c, e) => c.FormatAngle(e.Native.Surface104.Taper));
        foreach (var (axis, label) in new[] { (0, "Direction X"), (1, "Direction Y"), (2, "Direction Z") }) yield return ReadOnly("Geometry", label, HasExtrusionDirection, (c, e) => { var p = GetSurfaceDirectionWorld(e); return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z); });
        yield return ReadOnly("Geometry", "Angle of revolution", HasRevolveAxis, (c, e) => c.FormatAngle(e.Native.Surface104.Angle));
        foreach (var (axis, label) in new[] { (0, "Axis position X"), (1, "Axis position Y"), (2, "Axis position Z") }) yield return ReadOnly("Geometry", label, HasRevolveAxis, (c, e) => { var p = e.Native.Matrix.Transform(e.Native.Surface104.AxisPoint); return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z); });
        // Components are divided by the vector length so a unit direction is shown. A zero-length
        // axis divides by 1 instead, giving zeros rather than NaN.
        foreach (var (axis, label) in new[] { (0, "Axis direction X"), (1, "Axis direction Y"), (2, "Axis direction Z") }) yield return ReadOnly("Geometry", label, HasRevolveAxis, (c, e) => { var p = e.Native.Matrix.TransformVector(e.Native.Surface104.AxisDirection); var length = p.Length3D; return c.FormatLength((axis == 0 ? p.X : axis == 1 ? p.Y : p.Z) / (length > 0 ? length : 1)); });
        yield return ReadOnly("Geometry", "Profile rotation", IsSweepSurface, (c, e) => c.FormatAngle(e.Native.Surface104.ProfileRotation));
        yield return ReadOnly("Geometry", "Scale along path", IsSweepSurface, (c, e) => c.FormatLength(e.Native.Surface104.Scale));
        yield return ReadOnly("Geometry", "Twist along path", IsSweepSurface, (c, e) => c.FormatAngle(e.Native.Surface104.Twist));
        yield return ReadOnly("Geometry", "Wireframe display", HasSurfaceKind, (_, _) => "Isolines");
        // Negative counts from GetIsolineCount are shown as 0.
        yield return ReadOnly("Geometry", "U isolines", HasSurfaceKind, (c, e) => Math.Max(0, GetIsolineCount(c, e, true)).ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Geometry", "V isolines", HasSurfaceKind, (c, e) => Math.Max(0, GetIsolineCount(c, e, false)).ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Geometry", "CV Hull", e => GetSurfaceKind(e) == "NURBS", (_, _) => "Hide");
        yield return ReadOnly("Surface Associativity", "Maintain associativity", HasSurfaceKind, (_, e) => IsSweptFamilySurface(e) ? "Yes" : "None");
        yield return ReadOnly("Surface Associativity", "Show associativity", IsSweptFamilySurface, (_, _) => "No");
        yield return ReadOnly("Trims", "Trimmed surface", HasSurfaceKind, (_, _) => "No");
        yield return ReadOnly("Trims", "Trimming edges", HasSurfaceKind, (_, _) => "0");
        // For each face, a fan of cross products from its first vertex is summed and half the
        // resulting length is taken. For the unit square (0,0),(1,0),(1,1),(0,1), the two cross
        // products have length 1 each, so the area is 2/2 = 1. Faces with fewer than three
        // vertices add nothing. Each face adds a magnitude, so faces with opposite winding do not
        // cancel.
        yield return ReadOnly("Geometry", "Area", IsRegionWithMesh, (c, e) => { var mesh = CadMeshes.World(e); var area = 0.0; foreach (var face in mesh.Faces) { var origin = mesh.Vertices[CadMeshData.Vertex(face[0])]; CadPoint normal = default; for (var i = 1; i + 1 < face.Length; i++) { normal += CadVector.Cross(mesh.Vertices[CadMeshData.Vertex(face[i])] - origin, mesh.Vertices[CadMeshData.Vertex(face[i + 1])] - origin); } area += normal.Length3D / 2; } return c.FormatLength(area); });
        // Each undirected edge is keyed by its ordered vertex pair and counted. Edges used by
        // exactly one face form the boundary, and their lengths are summed. For two triangles
        // sharing the diagonal of a unit square, the diagonal counts twice and is skipped, so the
        // perimeter is 4.
        yield return ReadOnly("Geometry", "Perimeter", IsRegionWithMesh, (c, e) => { var mesh = CadMeshes.World(e); var edges = new Dictionary<(int, int), int>(); foreach (var face in mesh.Faces) { for (var i = 0; i < face.Length; i++) { var a = CadMeshData.Vertex(face[i]); var b = CadMeshData.Vertex(face[(i + 1) % face.Length]); var key = a < b ? (a, b) : (b, a); edges[key] = edges.GetValueOrDefault(key) + 1; } } return c.FormatLength(edges.Where(u => u.Value == 1).Sum(u => (mesh.Vertices[u.Key.Item1] - mesh.Vertices[u.Key.Item2]).Length3D)); });

        yield return ReadOnly("Table", "Table style", HasTableGrid, (_, e) => e.Native.TableGrid98.Style);
        yield return ReadOnly("Table", "Rows", HasTableGrid, (_, e) => e.Native.TableGrid98.Rows.Count.ToString(CultureInfo.InvariantCulture));
        yield return ReadOnly("Table", "Columns", HasTableGrid, (_, e) => e.Native.TableGrid98.Columns.Count.ToString(CultureInfo.InvariantCulture));
        // Unlike the rows around it, this one also matches entities of Table kind that have a
        // non-null Table, not only those with a native table grid.
        yield return ReadOnly("Table", "Direction", e => HasTableGrid(e) || e.Kind == EntityKind.Table && e.Table != null, (_, _) => "Down");
        // Width and height are the sums of the column and row values of the native grid.
        yield return ReadOnly("Table", "Table width", HasTableGrid, (c, e) => c.FormatLength(e.Native.TableGrid98.Columns.Sum()));
        yield return ReadOnly("Table", "Table height", HasTableGrid, (c, e) => c.FormatLength(e.Native.TableGrid98.Rows.Sum()));
        foreach (var (axis, label) in new[] { (0, "Position X"), (1, "Position Y"), (2, "Position Z") }) yield return ReadOnly("Geometry", label, HasTableGrid, (c, e) => { var p = e.Native.BasePoint; return c.FormatLength(axis == 0 ? p.X : axis == 1 ? p.Y : p.Z); });
        // Enabled is derived only from whether the break height is positive; the remaining break
        // rows are fixed values.
        yield return ReadOnly("Table Breaks", "Enabled", HasTableGridOrTable, (_, e) => YN(GetBreakHeight(e) > 0));
        yield return ReadOnly("Table Breaks", "Direction", HasTableGridOrTable, (_, _) => "Right");
        yield return ReadOnly("Table Breaks", "Repeat top labels", HasTableGridOrTable, (_, _) => "No");
        yield return ReadOnly("Table Breaks", "Repeat bottom labels", HasTableGridOrTable, (_, _) => "No");
        yield return ReadOnly("Table Breaks", "Manual positions", HasTableGridOrTable, (_, _) => "No");
        yield return ReadOnly("Table Breaks", "Manual heights", HasTableGridOrTable, (_, _) => "No");
        yield return ReadOnly("Table Breaks", "Break height", HasTableGridOrTable, (c, e) => c.FormatLength(GetBreakHeight(e)));
        yield return ReadOnly("Table Breaks", "Spacing", HasTableGridOrTable, (c, _) => c.FormatLength(0.99));

        foreach (var (axis, label) in new[] { (0, "Position X"), (1, "Position Y"), (2, "Position Z") })
        {
            // A separate editor per axis carries the coordinate index into its read and write
            // methods for the helix base point.
            var baseAxis = new BasePointAxisEditor { axis = axis };
            yield return new PropertyDefinition("Geometry", label, IsHelix102, baseAxis.ReadBaseAxis, baseAxis.WriteBaseAxis, CadPropertyEditor.Number, null, null, null);
        }
        yield return ReadOnly("Geometry", "Constrain", IsHelix102, (_, _) => "Turns");
        // In MakeGeometryDefinition, h is the stored helix shape and s is a scale: getters
        // multiply by s and setters divide by it. A typed height of 20 with s = 2 stores 10.
        yield return MakeGeometryDefinition("Height", (c, _, h, s) => c.FormatLength(h.Height * s), (h, v, s) => ParseHelixValue(v, x => h with { Height = x / s }));
        yield return MakeGeometryDefinition("Turns", (c, _, h, _) => c.FormatLength(h.Turns), (h, v, _) => ParseHelixValue(v, x => h with { Turns = x }));
        // Turn height is Height / Turns × s, with Turns floored at 1e-12 against division by zero.
        // The setter keeps the turn count and rescales the height, so 5 per turn with 4 turns and
        // s = 1 stores a height of 20.
        yield return MakeGeometryDefinition("Turn Height", (c, _, h, s) => c.FormatLength(h.Height / Math.Max(h.Turns, 0.000000000001) * s), (h, v, s) => ParseHelixValue(v, x => h with { Height = x / s * h.Turns }));
        // Negative radius input is stored as its absolute value.
        yield return MakeGeometryDefinition("Base Radius", (c, _, h, s) => c.FormatLength(h.BaseRadius * s), (h, v, s) => ParseHelixValue(v, x => h with { BaseRadius = Math.Abs(x) / s }));
        yield return MakeGeometryDefinition("Top Radius", (c, _, h, s) => c.FormatLength(h.TopRadius * s), (h, v, s) => ParseHelixValue(v, x => h with { TopRadius = Math.Abs(x) / s }));
        yield return new PropertyDefinition("Geometry", "Twist", IsHelix102, (_, e) => GetHelixShape(e).CounterClockwise ? "CCW" : "CW", SetterCache.Instance.SetHelixDirection, CadPropertyEditor.Choice, _ => ["CCW", "CW"], null, null);
        // The angle comes from the radius change over the height, moved into [0, 2π). Equal radii
        // give 0, and a shrinking radius gives a negative atan2 result, which is shown plus 2π.
        yield return ReadOnly("Geometry", "Turn Slope", IsHelix102, (c, e) => { var helix = GetHelixShape(e); var angle = Math.Atan2(helix.TopRadius - helix.BaseRadius, helix.Height); return c.FormatAngle(angle < 0 ? angle + Math.Tau : angle); });
        // Length is approximated by a polyline of 7200 samples per turn, clamped between 64 and
        // 2,000,000 steps. 10 turns give 72,000 steps, and 0.005 turns give 36, raised to 64.
        // Angle and radius both move linearly with t, the sign of the angle follows the twist
        // direction, and the sum is scaled by the uniform scale factor.
        yield return ReadOnly("Geometry", "Total length", IsHelix102, (c, e) => { var helix = GetHelixShape(e); var steps = (int)Math.Clamp(helix.Turns * 7200, 64, 2000000); double length = 0; var previous = default(CadPoint); for (var i = 0; i <= steps; i++) { var t = (double)i / steps; var angle = helix.StartAngle + (helix.CounterClockwise ? 1 : -1) * helix.Turns * Math.Tau * t; var radius = helix.BaseRadius + (helix.TopRadius - helix.BaseRadius) * t; var point = new CadPoint(radius * Math.Cos(angle), radius * Math.Sin(angle), helix.Height * t); if (i > 0) { length += (point - previous).Length3D; } previous = point; } return c.FormatLength(length * GetUniformScaleFactor(e)); });
    }
}
