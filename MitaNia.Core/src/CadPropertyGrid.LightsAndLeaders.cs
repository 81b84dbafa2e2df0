/*
 * Builds property rows for the AutoCAD-style Properties grid: annotation rows for legacy leaders,
 * tolerances and wipeouts, plus predicates and converters used for lights, section planes,
 * helixes, meshes and surfaces. Predicates classify an entity by its Kind, TextKind, native type
 * or stored light "type" key. Each PropertyDefinition pairs a category and label with such a
 * predicate, a getter, an optional setter and an editor. Most leader and tolerance rows are
 * read-only and read dimension variables through GetDimensionValues. Keyed102 wraps getters and
 * setters that work on a string dictionary, and Value102, Rgb102 and SetRgb102 convert stored
 * strings with fallbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MitaNia.Core;

/// <summary>AutoCAD Properties “All” category registry.</summary>
public static partial class CadPropertyGrid
{
    /// <summary>
    /// "Standard" is prepended before a case-insensitive Distinct, so it always comes first and a
    /// document style spelled "STANDARD" is dropped; styles ["Arrow","standard"] give
    /// ["Standard","Arrow"].
    /// </summary>
    private static IReadOnlyList<string> MLeaderStyleNames104(Ctx c) => [.. c.Document.MLeaderStyles.Select(static s => s.Name).Prepend("Standard").Distinct(StringComparer.OrdinalIgnoreCase)];

    private static bool IsTolerance104(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind == "TOLERANCE";
    /// <summary>
    /// A wipeout is recognised as a hatch with TextMask set, not by a dedicated entity kind.
    /// </summary>
    private static bool IsWipeout104(CadEntity e) => e.Kind == EntityKind.Hatch && e.TextMask;
    private static IEnumerable<PropertyDefinition> AnnotationDefinitions104()
    {
        yield return ReadOnly("General", "Associative", IsLegacyLeader, (_, e) => YN(e.Associations is { Count: > 0 }));
        // The vertex index in state is zero-based but shown one-based, so a stored Vertex of 0
        // displays "1".
        yield return new PropertyDefinition("Geometry", "Current Vertex", IsLegacyLeader, (c, _) => (c.State.Vertex + 1).ToString(CultureInfo.InvariantCulture),
            SetterCache.Instance.SetVertexNumber2, CadPropertyEditor.Number);
        foreach (var (axis, label) in new[] {(0, "Vertex X"), (1, "Vertex Y"), (2, "Vertex Z")})
        {
            // A fresh AxisProperty per iteration gives each row delegates bound to their own axis;
            // one shared mutated instance would leave all three rows on the last axis.
            AxisProperty vertexAxis = new() { axis = axis };
            yield return new PropertyDefinition("Geometry", label, IsLegacyLeader, vertexAxis.ReadVertexAxis, vertexAxis.WriteVertexAxis, CadPropertyEditor.Number);
        }
        // An entity with no dimension style shows "ISO-25"; the choice list is rebuilt from the
        // document on each call.
        yield return new PropertyDefinition("Misc", "Dim style", IsToleranceOrLeader, (_, e) => e.DimensionStyle ?? "ISO-25",
            SetterCache.Instance.SetToleranceStyle, CadPropertyEditor.Choice, c2=>[.. CadDimStyles.Names(c2.Document)]);
        // Degree above zero reads as a spline, so Degree 0 with an arrow gives "Line with arrow".
        yield return ReadOnly("Misc", "Type", IsLegacyLeader, (c,e)=> ((e.Degree>0?"Spline":"Line")+(HasLeaderArrow(c,e)?" with arrow":" with no arrow")));
        yield return ReadOnly("Misc", "Annotative", IsToleranceOrLeader, (_,e)=>YN(e.AnnotationScales is {Count:>0}));
        // The DIMLDRBLK block name is mapped to a display name case-insensitively; with no match,
        // FirstOrDefault yields a default tuple whose null Item1 falls back to the raw block name.
        yield return ReadOnly("Lines & Arrows", "Arrow", IsLegacyLeader, (c,e)=>{string block=GetDimensionValues(c,e).Text("DIMLDRBLK");return Arrows56.FirstOrDefault(a=>a.Item2.Equals(block,StringComparison.OrdinalIgnoreCase)).Item1??block;});
        yield return ReadOnly("Lines & Arrows", "Arrow size", IsLegacyLeader, (c,e)=>c.FormatLength(GetDimensionValues(c,e).Real("DIMASZ")));
        yield return ReadOnly("Lines & Arrows", "Dim line lineweight", IsLegacyLeader, (c,e)=>Lineweight56(GetDimensionValues(c,e).Int("DIMLWD")));
        yield return ReadOnly("Lines & Arrows", "Dim line color", IsToleranceOrLeader, (c,e)=>AciText56(GetDimensionValues(c,e).Int("DIMCLRD")));
        yield return ReadOnly("Text", "Text offset", IsLegacyLeader, (c,e)=>c.FormatLength(GetDimensionValues(c,e).Real("DIMGAP")));
        // Any DIMTAD value other than 1 to 4, including 0, shows "Centered".
        yield return ReadOnly("Text", "Text pos vert", IsLegacyLeader, (c,e)=>GetDimensionValues(c,e).Int("DIMTAD") switch{1=>"Above",2=>"Outside",3=>"JIS",4=>"Below",_=>"Centered"});
        yield return ReadOnly("Text", "Text color", IsTolerance, (c,e)=>AciText56(GetDimensionValues(c,e).Int("DIMCLRT")));
        // Height is divided by the overall dimension scale, so an entity height of 5 with scale
        // 2.5 shows 2.
        yield return ReadOnly("Text", "Text height", IsTolerance, (c,e)=>c.FormatLength(e.Height/GetDimensionValues(c,e).Scale));
        // An empty DIMTXSTY shows "Standard".
        yield return ReadOnly("Text", "Text style", IsTolerance, (c,e)=>{string t=GetDimensionValues(c,e).Text("DIMTXSTY");return t is {Length:>0}?t:"Standard";});
        yield return new PropertyDefinition("Text", "Text override", IsTolerance, (_, e) => e.Text, SetterCache.Instance.SetTextContent, CadPropertyEditor.Text);
        yield return ReadOnly("Fit", "Dim scale overall", IsToleranceOrLeader, (c,e)=>c.FormatLength(GetDimensionValues(c,e).Scale));
        // Each lambda captures its own per-iteration value, so Brightness, Contrast and Fade keep
        // their own fixed text.
        foreach(var (name, value) in new[]{("Brightness","50"),("Contrast","50"),("Fade","0")})
            yield return ReadOnly("Image Adjust", name, IsWipeout, (_,_)=>value);
        // Position comes from the frame origin (Item1); axis picks X, Y or Z.
        foreach(var (axis, label) in new[]{(0,"Position X"),(1,"Position Y"),(2,"Position Z")})
            yield return ReadOnly("Geometry", label, IsWipeout, (c,e)=>{CadPoint a=CadCommands.WipeoutFrame(e).Item1;return c.FormatLength(axis==0?a.X:axis==1?a.Y:a.Z);});
        // Atan2 returns an angle in (-π, π], and negatives are shifted into [0, 2π): direction
        // (0,-1) gives -π/2, shown as 3π/2.
        yield return ReadOnly("Geometry", "Rotation", IsWipeout, (c,e)=>{CadPoint u=CadCommands.WipeoutFrame(e).Item2;double a=Math.Atan2(u.Y,u.X);return c.FormatAngle(a<0?a+2*Math.PI:a);});
        // Width and Height are the 3D lengths of the frame's two edge vectors, so they carry the
        // wipeout's size.
        yield return ReadOnly("Geometry", "Width", IsWipeout, (c,e)=>c.FormatLength(CadCommands.WipeoutFrame(e).Item2.Length3D));
        yield return ReadOnly("Geometry", "Height", IsWipeout, (c,e)=>c.FormatLength(CadCommands.WipeoutFrame(e).Item3.Length3D));
        yield return ReadOnly("Geometry", "Scale", IsWipeout, (c,_)=>c.FormatLength(1));
        yield return ReadOnly("Misc", "Show image", IsWipeout, (_,_)=>"Yes");
        yield return ReadOnly("Misc", "Show clipped", IsWipeout, (_,_)=>"Yes");
        yield return ReadOnly("Misc", "Background transparency", IsWipeout, (_,_)=>"No");
    }
    private static bool IsLight102(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind == "LIGHT";
    private static bool IsCamera102(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind == "CAMERA";
    private static bool IsSection102(CadEntity e) => e.Kind == EntityKind.Text && e.TextKind == "SECTIONPLANE";
    private static bool IsHelix102(CadEntity e) => e.Native is { Type: "HELIX", Helix98: not null };
    /// <summary>
    /// Polylines, section planes and old leaders count their Points; subdivision meshes count mesh
    /// vertices; every other entity reports 0.
    /// </summary>
    private static int VertexCount102(CadEntity e) => e.Kind==EntityKind.Polyline||IsSection102(e)||IsOldLeader104(e)?e.Points.Count:CadMeshes.IsSubdivisionMesh(e)?e.Native.Definition.Mesh!.Vertices.Count:0;
    private static bool OwnRows102(CadEntity e) => IsHelix102(e) || CadMeshes.IsSubdivisionMesh(e) || e.Native?.TableGrid98 != null || e.Native?.Type is "3DSOLID" or "REGION" or "EXTRUDEDSURFACE" or "REVOLVEDSURFACE" or "LOFTEDSURFACE" or "NURBSURFACE" or "PLANESURFACE" or "SWEPTSURFACE";
    /// <summary>
    /// The guarded LOFTEDSURFACE arm must precede the plain one, so a loft with both cross sections
    /// and guides reads "Network"; unlisted types give null.
    /// </summary>
    private static string SurfaceTitle104(CadEntity e) => e.Native?.Type switch{"EXTRUDEDSURFACE"=>"Surface (Extrusion)","NURBSURFACE"=>"Surface (NURBS)","PLANESURFACE"=>"Surface (Planar)","REVOLVEDSURFACE"=>"Surface (Revolve)","SWEPTSURFACE"=>"Surface (Sweep)","LOFTEDSURFACE" when e.Native.Surface104 is {CrossSections:>0,Guides:>0}=>"Surface (Network)","LOFTEDSURFACE"=>"Surface (Loft)",_=>null};
    /// <summary>
    /// A light with no "type" key is treated as "point".
    /// </summary>
    private static string LightKind102(CadEntity e) => CadRender.Properties(e.Text).GetValueOrDefault("type", "point");
    private static bool IsSpot102(CadEntity e) => IsLight102(e) && LightKind102(e) is "spot" or "freespot";
    /// <summary>
    /// "freespot" counts as a spot but not as targeted, and every light except "distant", including
    /// the default point, counts as attenuated.
    /// </summary>
    private static bool Targeted102(CadEntity e) => IsLight102(e) && LightKind102(e) is "spot" or "web" or "targetpoint";
    private static bool Attenuated102(CadEntity e) => IsLight102(e) && LightKind102(e) != "distant";
    private static bool IsDistant104(CadEntity e) => IsLight102(e) && LightKind102(e) == "distant";
    private static bool IsWeb104(CadEntity e) => IsLight102(e) && LightKind102(e) is "web" or "freeweb";
    /// <summary>
    /// A nonzero LIGHTINGUNITS means photometric; the two wrappers below gate a copied definition
    /// so exactly one of a generic/photometric pair applies.
    /// </summary>
    private static bool Photometric104(CadSystemVariables v) => v.GetInt("LIGHTINGUNITS") != 0;
    private static PropertyDefinition Generic104(PropertyDefinition d) => d with { When = v => !Photometric104(v) };
    private static PropertyDefinition Photometric104(PropertyDefinition d) => d with { When = Photometric104 };
    private static string Invariant102(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing key, unparsable text, NaN or infinity all return the fallback.
    /// </summary>
    private static double Value102(Dictionary<string,string> p,string key,double fallback)=>double.TryParse(p.GetValueOrDefault(key),NumberStyles.Float,CultureInfo.InvariantCulture,out double v)&&double.IsFinite(v)?v:fallback;
    /// <summary>
    /// A null setter forces the ReadOnly editor whatever editor is passed, and null choices leave
    /// the definition without a choices callback.
    /// </summary>
    private static PropertyDefinition Keyed102(string category,string name,Func<CadEntity,bool> applies,Func<Ctx,Dictionary<string,string>,CadEntity,string> get,Func<Dictionary<string,string>,string,string?> set,CadPropertyEditor editor,IReadOnlyList<string>? choices=null){KeyedProperty keyed=new(){get=get,set=set,choices=choices};return new(category,name,applies,keyed.GetProperty,set==null?null:new Setter(keyed.SetProperty),set==null?CadPropertyEditor.ReadOnly:editor,choices==null?null:new Func<Ctx,IReadOnlyList<string>>(keyed.PropertyChoices),null,null);}
    /// <summary>
    /// Expects a seven-character "#RRGGBB" string: "#FF8000" gives "255,128,0"; anything else gives
    /// "255,255,255".
    /// </summary>
    private static string Rgb102(string? hex)=>hex is {Length:7}&&int.TryParse(hex[1..],NumberStyles.HexNumber,CultureInfo.InvariantCulture,out int v)?$"{(v>>16)&255},{(v>>8)&255},{v&255}":"255,255,255";
    /// <summary>
    /// Returns null on success or an error message; "255, 128, 0" is trimmed and packed to
    /// 0xFF8000, otherwise a named color other than BYLAYER or BYBLOCK is resolved to its display
    /// RGB.
    /// </summary>
    private static string? SetRgb102(Dictionary<string,string> p,string key,string text){string[] parts=text.Split(',',StringSplitOptions.TrimEntries);if(parts.Length==3&&parts.All(t=>int.TryParse(t,out int n)&&n is>=0 and<=255)){p[key]=CadColors.ToHex((int.Parse(parts[0],CultureInfo.InvariantCulture)<<16)|(int.Parse(parts[1],CultureInfo.InvariantCulture)<<8)|int.Parse(parts[2],CultureInfo.InvariantCulture));return null;}bool color=CadColorText.TryParse(text,out string parsed)&&parsed is not ("BYLAYER" or "BYBLOCK");if(color){p[key]=CadColors.ToHex(CadColors.ResolveDisplayRgb(parsed,null));return null;}return "Requires R,G,B (0-255 each) or a color.";}
}
