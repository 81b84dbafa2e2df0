/*
 * Reads and writes named properties on the wrapped ActiveX-style objects that LISP code sees: the
 * application, document, collections, layers, blocks, colors and drawing entities. GetProperty56
 * upper-cases the name and tries the dictionary and attribute handlers first, then dispatches on
 * the wrapped object's runtime type, handing colors to ColorProperty56 and entities to
 * EntityProperty56. PutProperty56 follows the same order for writes: the attribute handler first,
 * then direct edits to layers or colors, or an entity mutation routed through Mutate56. In raw
 * mode, reads unwrap variants and safe arrays into plain LISP lists.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace MitaNia.Core;

/// <summary>
/// A small AutoLISP and Visual LISP interpreter for CAD macros.
/// </summary>
public sealed partial class CadLisp
{
    /// <summary>
    /// The name is upper-cased before lookup, so "layer" and "Layer" resolve the same way.
    /// Dictionary and attribute handlers run before the type switch, so a value they return wins
    /// over any built-in property of the same name.
    /// </summary>
    private CadLispValue GetProperty56(CadLispValue target, string property, Context context, bool raw = false)
  {
    // A non-object target is rejected, and the message includes the offending value's display
    // text.
    if (target.Kind != CadLispKind.Object) throw new CadLispException("bad argument type: VLA-OBJECT " + target.Display(true, 200));
    property = property.ToUpperInvariant();
    var dictionaryValue = DictionaryProperty56(target.ObjectValue, property, context);
    if (dictionaryValue != null) return dictionaryValue;
    var attributeValue = AttributeProperty56(target.ObjectValue, property, context);
    if (attributeValue != null)
    {
      // In raw mode, only the shape variant-holding-a-safe-array is flattened to a list here; any
      // other attribute result is returned unchanged, even in raw mode.
      if (raw && attributeValue.Kind == CadLispKind.Object && attributeValue.ObjectValue is VlaVariant56 variant && variant.Value is { Kind: CadLispKind.Object } variantValue && variantValue.ObjectValue is VlaSafeArray56 variantArray) return List(variantArray.Items, CadLispValue.Nil, context);
      return attributeValue;
    }
    // Application and document names outside their lists throw through Unknown56. ACTIVESPACE
    // gives 0 in paper space and 1 otherwise. PAPERSPACE uses the active layout, or else the
    // layout with the lowest TabOrder, which may be null when there are none. ACTIVELAYER gives
    // Nil when no layer matches the current layer name. Blocks, layers and layouts collections
    // answer only COUNT here, computed by enumerating CollectionItems56.
    var value = target.ObjectValue switch
    {
      VlaApplication56 application => property switch
      {
        "ACTIVEDOCUMENT" => Wrap56(new VlaDocument56(application.Editor), context),
        "APPLICATION" => target,
        "FULLNAME" => Str56(Path.Combine(AppContext.BaseDirectory, "VectorCAD.exe"), context),
        "NAME" => Str56("VectorCAD", context),
        "PATH" => Str56(AppContext.BaseDirectory.TrimEnd('\\', '/'), context),
        "VERSION" => Str56("25.0s (RALVONO Tech)", context),
        "DOCUMENTS" => Wrap56(new VlaDocument56(application.Editor), context),
        _ => throw Unknown56(property)
      },
      VlaDocument56 document => property switch
      {
        "BLOCKS" => Wrap56(new VlaBlocks56(document.Editor), context),
        "LAYERS" => Wrap56(new VlaLayers56(document.Editor), context),
        "LAYOUTS" => Wrap56(new VlaLayouts56(document.Editor), context),
        "DICTIONARIES" => Wrap56(new VlaDictionaries56(document.Editor), context),
        "MODELSPACE" => Wrap56(new VlaBlock56(document.Editor, VlaSpace56.Model, null, null), context),
        "PAPERSPACE" => Wrap56(new VlaBlock56(document.Editor, VlaSpace56.Paper, ActiveLayout56(document.Editor) ?? document.Editor.Document.Layouts.OrderBy(l => l.TabOrder).FirstOrDefault(), null), context),
        "ACTIVESPACE" => context.Number(document.Editor.IsPaperSpace ? 0 : 1),
        "ACTIVELAYER" => document.Editor.Document.Layers.FirstOrDefault(layer => layer.Name == document.Editor.Document.CurrentLayer) is { } activeLayer ? Wrap56(new VlaLayer56(activeLayer), context) : CadLispValue.Nil,
        "NAME" => Str56(document.Editor.Document.Name, context),
        "FULLNAME" => Str56(document.Editor.DrawingPath ?? "", context),
        "PATH" => Str56(document.Editor.DrawingFolder ?? "", context),
        "APPLICATION" => Wrap56(new VlaApplication56(document.Editor), context),
        "ACTIVEDOCUMENT" => target,
        _ => throw Unknown56(property)
      },
      VlaBlocks56 or VlaLayers56 or VlaLayouts56 when property == "COUNT" => context.Number(CollectionItems56(target.ObjectValue).Count()),
      VlaLayer56 layer => property switch
      {
        "NAME" => Str56(layer.Layer.Name, context),
        "LOCK" => VlaBool56(layer.Layer.Locked),
        "FREEZE" => VlaBool56(layer.Layer.Frozen),
        "LAYERON" => VlaBool56(layer.Layer.Visible),
        "PLOTTABLE" => VlaBool56(layer.Layer.Plot),
        "LINETYPE" => Str56(layer.Layer.LineType, context),
        "LINEWEIGHT" => context.Number(layer.Layer.LineWeight),
        "COLOR" => context.Number(ColorIndex56(layer.Layer.Color)),
        "TRUECOLOR" => Wrap56(new VlaColor56(layer.Layer.Color), context),
        "DESCRIPTION" => Str56(layer.Layer.Description, context),
        "OBJECTNAME" => Str56("AcDbLayerTableRecord", context),
        _ => throw Unknown56(property)
      },
      VlaBlock56 blockHost => property switch
      {
        "NAME" => Str56(blockHost.Name, context),
        "ISLAYOUT" => VlaBool56(blockHost.Space != VlaSpace56.Definition),
        "ISXREF" => VlaBool56(blockHost.Block?.XrefPath != null),
        "ISDYNAMICBLOCK" => VlaBool56(false),
        "COUNT" => context.Number(ItemsOf56(blockHost).Count),
        "OBJECTNAME" => Str56("AcDbBlockTableRecord", context),
        "ORIGIN" => PointVariant56(blockHost.Block?.BasePoint ?? default, context),
        "LAYOUT" => blockHost.Layout == null ? CadLispValue.Nil : Wrap56(blockHost, context),
        _ => throw Unknown56(property)
      },
      VlaColor56 color => ColorProperty56(color, property, context),
      VlaEntity56 entity => EntityProperty56(entity, property, context),
      _ => throw Unknown56(property)
    };
    // Unwrapping runs in this order, so a variant that holds a safe array becomes a list across
    // these two steps.
    if (raw && value.Kind == CadLispKind.Object && value.ObjectValue is VlaVariant56 unwrapped) value = unwrapped.Value;
    // A safe array of three numbers, for example, becomes a three-element LISP list ending in Nil.
    if (raw && value.Kind == CadLispKind.Object && value.ObjectValue is VlaSafeArray56 arrayValue) value = List(arrayValue.Items, CadLispValue.Nil, context);
    return value;
  }

  /// <summary>
  /// Returns the exception instead of throwing it, so callers can write "throw Unknown56(...)"
  /// inside switch expressions.
  /// </summary>
  private static CadLispException Unknown56(string property) => new("ActiveX Server returned the error: unknown name: " + property);

  /// <summary>
  /// Converts a color string to a color index number: null, empty or BYLAYER give 256, and BYBLOCK
  /// gives 0.
  /// </summary>
  private static int ColorIndex56(string color)
  {
    if (string.IsNullOrEmpty(color) || color.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return 256;
    if (color.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return 0;
    // A parsed index color returns its own index; true colors, other kinds and unparseable text
    // all fall back to 256.
    return CadColors.TryParse(color, out var parsed) ? parsed.Kind switch { CadColorKind.Index => parsed.Index, CadColorKind.ByLayer => 256, CadColorKind.ByBlock => 0, _ => 256 } : 256;
  }

  private CadLispValue ColorProperty56(VlaColor56 color, string property, Context context)
  {
    // A null color is parsed as BYLAYER; the success flag from TryParse is not checked.
    CadColors.TryParse(color.Color ?? "BYLAYER", out var parsed);
    // Color method codes: 192 for ByLayer or an empty color, 193 for ByBlock, 194 for true color,
    // and 195 for everything else.
    int method = string.IsNullOrEmpty(color.Color) ? 192 : parsed.Kind == CadColorKind.ByLayer ? 192 : parsed.Kind == CadColorKind.ByBlock ? 193 : parsed.Kind == CadColorKind.TrueColor ? 194 : 195;
    // Index colors are resolved to their display RGB, while ByLayer and ByBlock give 0. For
    // example, rgb 0x336699 yields RED 51, GREEN 102 and BLUE 153 through the shifts below.
    int rgb = parsed.Kind == CadColorKind.TrueColor ? parsed.Rgb : parsed.Kind == CadColorKind.Index ? CadColors.ResolveDisplayRgb(color.Color, null, 0) : 0;
    return property switch
    {
      "COLORMETHOD" => context.Number(method),
      "COLORINDEX" => context.Number(ColorIndex56(color.Color)),
      "RED" => context.Number((rgb >> 16) & 255),
      "GREEN" => context.Number((rgb >> 8) & 255),
      "BLUE" => context.Number(rgb & 255),
      "COLORNAME" or "BOOKNAME" => Str56("", context),
      _ => throw Unknown56(property)
    };
  }

  /// <summary>
  /// Expects an already upper-cased property name. A null context switches on check mode: point
  /// properties return True and object or boolean properties return Nil without building wrappers,
  /// while numbers and strings are computed as usual.
  /// </summary>
  private CadLispValue EntityProperty56(VlaEntity56 target, string property, Context? context)
  {
    // Erased entities fail before any property is looked at, including the common ones.
    if (target.Erased) throw new CadLispException("Automation Error. Object was erased");
    var entity = target.Entity;
    bool check = context == null;
    static CadLispValue Num(double number) => CadLispValue.Number(number);
    static CadLispValue Str(string? text) => CadLispValue.String(text ?? "");
    // In check mode, a point property reports True instead of building a point variant.
    CadLispValue Pt(CadPoint point) => check ? CadLispValue.True : PointVariant56(point, context!);
    // Properties shared by every entity kind are answered first; anything else falls through to
    // the kind-specific switch.
    switch (property)
    {
      case "OBJECTNAME": return Str(ObjectName56(entity));
      // Uses the source handle when there is one; otherwise it masks the Id hash to a non-negative
      // value. Both are formatted as upper-case hex, so 255 becomes "FF".
      case "HANDLE": return Str(((entity.Source?.Handle ?? (ulong)(entity.Id.GetHashCode() & int.MaxValue)).ToString("X", CultureInfo.InvariantCulture)));
      case "LAYER": return Str(entity.Layer);
      case "COLOR": return Num(ColorIndex56(entity.Color));
      case "TRUECOLOR": return check ? CadLispValue.Nil : Wrap56(new VlaColor56(entity.Color), context!);
      // Missing values fall back to defaults: an empty linetype reads as "ByLayer", a null
      // lineweight as -1, and a null transparency as "ByLayer".
      case "LINETYPE": return Str(string.IsNullOrEmpty(entity.LineType) ? "ByLayer" : entity.LineType);
      case "LINEWEIGHT": return Num(entity.LineWeight ?? -1);
      case "LINETYPESCALE": return Num(entity.LineTypeScale);
      case "THICKNESS": return Num(entity.Thickness);
      case "ENTITYTRANSPARENCY": return Str(entity.Transparency?.ToString(CultureInfo.InvariantCulture) ?? "ByLayer");
      // VISIBLE is always true outside check mode; no entity state is consulted.
      case "VISIBLE": return check ? CadLispValue.Nil : VlaBool56(true);
      case "DOCUMENT": return check ? CadLispValue.Nil : Wrap56(new VlaDocument56(target.Owner.Editor), context!);
      case "APPLICATION": return check ? CadLispValue.Nil : Wrap56(new VlaApplication56(target.Owner.Editor), context!);
    }
    // Each case is guarded by its own property list, so an unlisted name, or a kind without a
    // case, reaches the default arm.
    switch (entity.Kind)
    {
      // The line angle is normalized to the range 0 to 2π. For example, (0,0) to (0,-1) gives
      // atan2 = -π/2, which becomes 3π/2.
      case EntityKind.Line when property is "STARTPOINT" or "ENDPOINT" or "LENGTH" or "ANGLE" or "DELTA":
        // A line with fewer than two points is reported as an unknown property rather than an
        // index error.
        if (entity.Points.Count < 2) throw Unknown56(property);
        return property switch
        {
          "STARTPOINT" => Pt(entity.Points[0]),
          "ENDPOINT" => Pt(entity.Points[1]),
          "LENGTH" => Num((entity.Points[1] - entity.Points[0]).Length3D),
          "DELTA" => Pt(entity.Points[1] - entity.Points[0]),
          _ => Num(Math.Atan2(entity.Points[1].Y - entity.Points[0].Y, entity.Points[1].X - entity.Points[0].X) is var angle && angle < 0 ? angle + Math.PI * 2 : angle)
        };
      // COORDINATES flattens the vertices into X,Y,Z triples inside a variant-wrapped safe array,
      // so (1,2,0),(3,4,0) gives 1 2 0 3 4 0. ELEVATION is the first vertex's Z, or 0 when there
      // are no vertices. AREA takes the absolute value of Area56, and CONSTANTWIDTH is the default
      // arm.
      case EntityKind.Polyline when property is "COORDINATES" or "CLOSED" or "ELEVATION" or "LENGTH" or "AREA" or "CONSTANTWIDTH":
        return property switch
        {
          "COORDINATES" => check ? CadLispValue.Nil : Variant56(Wrap56(new VlaSafeArray56(entity.Points.SelectMany<CadPoint, CadLispValue>(p => new[] { Num(p.X), Num(p.Y), Num(p.Z) }).ToList()), context!), context!),
          "CLOSED" => check ? CadLispValue.Nil : VlaBool56(entity.Closed),
          "ELEVATION" => Num(entity.Points.Count > 0 ? entity.Points[0].Z : 0),
          "LENGTH" => Num(CadCurves.Length(entity)),
          "AREA" => Num(Math.Abs(Area56(entity))),
          _ => Num(entity.Width)
        };
      // AREA and CIRCUMFERENCE come from the full circle even for arcs. End points are the center
      // plus radius times (cos, sin) in XY with a zero Z offset: center (1,1,0), radius 2 and
      // start angle 0 give (3,1,0). ARCLENGTH is the default arm.
      case EntityKind.Circle or EntityKind.Arc when property is "CENTER" or "RADIUS" or "STARTANGLE" or "STARTPOINT" or "ENDANGLE" or "DIAMETER" or "ENDPOINT" or "AREA" or "CIRCUMFERENCE" or "ARCLENGTH":
        return property switch
        {
          "CENTER" => Pt(entity.Center),
          "RADIUS" => Num(entity.Radius),
          "DIAMETER" => Num(entity.Radius * 2),
          "STARTANGLE" => Num(entity.StartAngle),
          "ENDANGLE" => Num(entity.EndAngle),
          "AREA" => Num(Math.PI * entity.Radius * entity.Radius),
          "CIRCUMFERENCE" => Num(Math.PI * 2 * entity.Radius),
          "STARTPOINT" => Pt(entity.Center + new CadPoint(entity.Radius * Math.Cos(entity.StartAngle), entity.Radius * Math.Sin(entity.StartAngle), 0)),
          "ENDPOINT" => Pt(entity.Center + new CadPoint(entity.Radius * Math.Cos(entity.EndAngle), entity.Radius * Math.Sin(entity.EndAngle), 0)),
          _ => Num(CadCurves.Length(entity))
        };
      // Both insertion and alignment point read the first point, or the center when there are no
      // points. A zero width factor reads as 1, and OBLIQUEANGLE is the default arm.
      case EntityKind.Text when property is "TEXTSTRING" or "INSERTIONPOINT" or "HEIGHT" or "ROTATION" or "STYLENAME" or "TEXTALIGNMENTPOINT" or "WIDTH" or "SCALEFACTOR" or "OBLIQUEANGLE":
        return property switch
        {
          "TEXTSTRING" => Str(entity.Text ?? ""),
          "INSERTIONPOINT" or "TEXTALIGNMENTPOINT" => Pt(entity.Points.Count > 0 ? entity.Points[0] : entity.Center),
          "HEIGHT" => Num(entity.Height),
          "ROTATION" => Num(entity.Rotation),
          "STYLENAME" => Str(entity.TextStyle ?? "Standard"),
          "WIDTH" => Num(entity.TextWidth),
          "SCALEFACTOR" => Num(entity.TextWidthFactor == 0 ? 1 : entity.TextWidthFactor),
          _ => Num(entity.TextOblique)
        };
      // MEASUREMENT is the distance between the first two points, or 0 when there are fewer than
      // two.
      case EntityKind.Dimension when property is "TEXTOVERRIDE" or "MEASUREMENT" or "STYLENAME" or "TEXTSTRING":
        return property switch
        {
          "TEXTOVERRIDE" or "TEXTSTRING" => Str(entity.Text ?? ""),
          "STYLENAME" => Str(entity.DimensionStyle ?? "Standard"),
          _ => Num(entity.Points.Count >= 2 ? Geometry.Distance(entity.Points[0], entity.Points[1]) : 0)
        };
      // The hatch area treats each loop as a closed polyline and adds up their absolute areas, so
      // inner loops add to the total rather than subtract. PATTERNTYPE is always 1.
      case EntityKind.Hatch when property is "PATTERNNAME" or "PATTERNSCALE" or "PATTERNANGLE" or "AREA" or "NUMBEROFLOOPS" or "PATTERNTYPE":
        return property switch
        {
          "PATTERNNAME" => Str(entity.HatchPattern ?? "SOLID"),
          "PATTERNSCALE" => Num(entity.HatchScale),
          "PATTERNANGLE" => Num(entity.HatchAngle),
          "NUMBEROFLOOPS" => Num(entity.HatchLoops.Count),
          "PATTERNTYPE" => Num(1),
          _ => Num(entity.HatchLoops.Sum(l => Math.Abs(Area56(new CadEntity { Kind = EntityKind.Polyline, Points = l, Closed = true }))))
        };
      // Rotation and scales are read from the world matrix. Rotation is the angle of the
      // transformed unit X and, unlike the line angle, is not shifted into the positive range.
      // Each scale is the length of the transformed unit axis: a matrix mapping UnitX to (0,2,0)
      // gives rotation π/2 and XSCALEFACTOR 2. ISDYNAMICBLOCK is always false.
      case EntityKind.Native when entity.Native is { } native && property is "NAME" or "EFFECTIVENAME" or "HASATTRIBUTES" or "INSERTIONPOINT" or "ISDYNAMICBLOCK" or "ROTATION" or "XSCALEFACTOR" or "YSCALEFACTOR" or "ZSCALEFACTOR":
        var transform = native.WorldMatrix;
        return property switch
        {
          "NAME" or "EFFECTIVENAME" => Str(native.Definition.Name),
          "INSERTIONPOINT" => Pt(native.BasePoint),
          "ROTATION" => Num(Math.Atan2(transform.TransformVector(CadVector.UnitX).Y, transform.TransformVector(CadVector.UnitX).X)),
          "XSCALEFACTOR" => Num(transform.TransformVector(CadVector.UnitX).Length3D),
          "YSCALEFACTOR" => Num(transform.TransformVector(CadVector.UnitY).Length3D),
          "ZSCALEFACTOR" => Num(transform.TransformVector(CadVector.UnitZ).Length3D),
          "HASATTRIBUTES" => check ? CadLispValue.Nil : VlaBool56(native.Attached.Count > 0),
          _ => check ? CadLispValue.Nil : VlaBool56(false)
        };
      // A point's coordinates come from its first point, or from the center when it has no points.
      case EntityKind.Point when property == "COORDINATES":
        return Pt(entity.Points.Count > 0 ? entity.Points[0] : entity.Center);
      default:
        // Any kind not matched above can still answer STYLENAME when it carries a text style.
        if (property == "STYLENAME" && entity.TextStyle is { } t) return Str(t);
        throw Unknown56(property);
    }
  }

  /// <summary>
  /// Writes one property. The attribute handler gets the variant-unwrapped value first and ends the
  /// call when it returns true; otherwise layers, colors and entities are handled by type, and any
  /// other target throws.
  /// </summary>
  private void PutProperty56(CadLispValue target, string property, CadLispValue value, Context context)
  {
    if (target.Kind != CadLispKind.Object) throw new CadLispException("bad argument type: VLA-OBJECT " + target.Display(true, 200));
    property = property.ToUpperInvariant();
    if (PutAttributeProperty56(target.ObjectValue, property, Unvariant56(value))) return;
    switch (target.ObjectValue)
    {
      case VlaLayer56 layer:
        // Capture runs before the property name is checked, so it also happens when the name then
        // proves unknown and throws.
        Vla56().Capture();
        switch (property)
        {
          case "LOCK": layer.Layer.Locked = VlaTruth56(value); return;
          case "FREEZE": layer.Layer.Frozen = VlaTruth56(value); return;
          case "LAYERON": layer.Layer.Visible = VlaTruth56(value); return;
          case "PLOTTABLE": layer.Layer.Plot = VlaTruth56(value); return;
          case "COLOR": layer.Layer.Color = ColorText56(value); return;
          case "LINETYPE": layer.Layer.LineType = String(value); return;
          case "LINEWEIGHT": layer.Layer.LineWeight = (int)Number(value); return;
          case "DESCRIPTION": layer.Layer.Description = String(value); return;
          // A null color on the VlaColor56 argument is stored as "7".
          case "TRUECOLOR": layer.Layer.Color = Obj56<VlaColor56>(value).Color ?? "7"; return;
          default: throw Unknown56(property);
        }
      // Only the color wrapper's own text is changed; nothing here writes it back to a layer or
      // entity. COLORMETHOD 192 and 193 map to BYLAYER and BYBLOCK, and any other method keeps the
      // current text. COLORINDEX maps 0 to BYBLOCK and 256 to BYLAYER, and writes any other index
      // as decimal text, so 5 becomes "5".
      case VlaColor56 color when property is "COLORINDEX" or "COLORMETHOD":
        {
          int index = (int)Number(value);
          var current = color;
          string text = property == "COLORMETHOD" ? index switch { 192 => "BYLAYER", 193 => "BYBLOCK", _ => color.Color } : index == 0 ? "BYBLOCK" : index == 256 ? "BYLAYER" : index.ToString(CultureInfo.InvariantCulture);
          current.Color = text;
          return;
        }
      case VlaEntity56 entity:
        // Builds a delegate rather than editing the entity directly, so that Mutate56 applies it.
        // Value conversions run inside the delegate, so bad arguments fail when Mutate56 invokes
        // it. Kind-specific arms match only for their entity kinds. For COORDINATES, only existing
        // vertices are overwritten, and only while a full triple remains: 3 vertices and 7 values
        // update vertices 0 and 1, and vertex 2 stops because 8 is not less than 7.
        Action<CadEntity>? action = property switch
        {
          "LAYER" => c => c.Layer = String(value),
          "COLOR" => c => c.Color = ColorText56(value),
          "TRUECOLOR" => c => c.Color = ColorText56(value),
          "LINETYPE" => c => c.LineType = String(value),
          "LINEWEIGHT" => c => c.LineWeight = (int)Number(value),
          "LINETYPESCALE" => c => c.LineTypeScale = Number(value),
          "THICKNESS" => c => c.Thickness = Number(value),
          "STARTPOINT" when entity.Entity.Kind == EntityKind.Line => c => c.Points[0] = PointArg56(value),
          "ENDPOINT" when entity.Entity.Kind == EntityKind.Line => c => c.Points[1] = PointArg56(value),
          "CENTER" when entity.Entity.Kind is EntityKind.Circle or EntityKind.Arc => c => c.Center = PointArg56(value),
          "RADIUS" when entity.Entity.Kind is EntityKind.Circle or EntityKind.Arc => c => c.Radius = Number(value),
          "TEXTSTRING" or "TEXTOVERRIDE" when entity.Entity.Kind is EntityKind.Text or EntityKind.Dimension => c => c.Text = String(value),
          "HEIGHT" when entity.Entity.Kind == EntityKind.Text => c => c.Height = Number(value),
          "ROTATION" when entity.Entity.Kind == EntityKind.Text => c => c.Rotation = Number(value),
          "INSERTIONPOINT" when entity.Entity.Kind == EntityKind.Text => c => c.Points[0] = PointArg56(value),
          "CLOSED" when entity.Entity.Kind == EntityKind.Polyline => c => c.Closed = VlaTruth56(value),
          "ELEVATION" when entity.Entity.Kind == EntityKind.Polyline => c => { for (int i = 0; i < c.Points.Count; i++) c.Points[i] = new CadPoint(c.Points[i].X, c.Points[i].Y, Number(value)); },
          "COORDINATES" when entity.Entity.Kind == EntityKind.Polyline => c => { var values = ListArg56(value); for (int i = 0; i < c.Points.Count && i * 3 + 2 < values.Count; i++) c.Points[i] = new CadPoint(Number(values[i * 3]), Number(values[i * 3 + 1]), Number(values[i * 3 + 2])); },
          "COORDINATES" when entity.Entity.Kind == EntityKind.Point => c => c.Points[0] = PointArg56(value),
          "PATTERNSCALE" when entity.Entity.Kind == EntityKind.Hatch => c => c.HatchScale = Number(value),
          "PATTERNANGLE" when entity.Entity.Kind == EntityKind.Hatch => c => c.HatchAngle = Number(value),
          _ => null
        };
        // Unknown names and names that do not apply to this entity kind throw before any change is
        // made.
        if (action == null) throw Unknown56(property);
        Mutate56(entity, action);
        return;
      default:
        throw Unknown56(property);
    }
  }
}
