/*
 * Turns circuit-control diagrams into CAD blocks tagged with extended data, and reads them back.
 * The Make* methods draw pages, devices, wires, cables, areas and bridges, then write each
 * object's fields under its own application name; the readers parse those fields and return null
 * when the marker or field count is wrong. Of sorts a space's entities into a Drawing record. The
 * analysis methods work on that record: checks, potentials, wire labels, tag and pin numbering,
 * indexes and a CSV export. The only shared state is the CadDocument itself: its layers, line
 * types, blocks and extended data.
 */
using System.Globalization;
using System.Text;
using MitaNia.Core;
using MitaNia.IO;

namespace VectorMEP;

/// <summary>Drawn circuit-control diagrams (ladder logic): contactors, relays, breakers and wiring.</summary>
public static class MepCircuitDesigner
{
    /// <summary>
    /// Application names for the extended-data records. Each reader looks up only its own name and
    /// then checks a version marker in field 0, so two kinds of object never read each other's
    /// data.
    /// </summary>
    public const string DeviceApp = "VECTORMEPCD";
    public const string PageApp = "VECTORMEPCDPAGE";
    public const string WireApp = "VECTORMEPCDWIRE";
    public const string NumberApp = "VECTORMEPCDNUM";
    public const string XrefApp = "VECTORMEPCDXREF";
    public const string StripApp = "VECTORMEPCDSTRIP";
    public const string CableApp = "VECTORMEPCDCABLE";
    public const string BridgeApp = "VECTORMEPCDBRIDGE";
    public const string LinkApp = "VECTORMEPCDLINK";
    public const string AreaApp = "VECTORMEPCDAREA";
    public const string CheckApp = "VECTORMEPCDCHECK";
    public const string TableApp = "VECTORMEPCDTABLE";
    /// <summary>
    /// Layer names, created on first use by Layer together with the colour each Make* method
    /// passes.
    /// </summary>
    public const string CheckLayer = "VM-CD-CHECK";
    public const string AreaLayer = "VM-CD-AREA";
    public const string FrameLayer = "VM-CD-FRAME";
    public const string DeviceLayer = "VM-CD-DEVICE";
    public const string WireLayer = "VM-CD-WIRE";
    public const string TextLayer = "VM-CD-TEXT";
    /// <summary>
    /// Grid spacing in drawing units used by Snap; TextHeight is the default letter height for
    /// small labels.
    /// </summary>
    public const double Grid = 5;
    public const double TextHeight = 2.5;

    /// <summary>
    /// Rounds X and Y to the nearest multiple of Grid and keeps Z. Example: (12.4, 7.6) gives
    /// 12.4/5 = 2.48, rounded to 2, so 10; and 7.6/5 = 1.52, rounded to 2, so 10. Math.Round rounds
    /// halves to even, so 12.5 snaps to 10, not 15.
    /// </summary>
    public static CadPoint Snap(CadPoint p)
        => new(Math.Round(p.X / Grid) * Grid, Math.Round(p.Y / Grid) * Grid, p.Z);

    /// <summary>
    /// Field layout as written by MakeDevice: marker, kind name, tag, pins, insertion point, then
    /// an optional rotation in degrees. Returns null for fewer than five fields, a wrong marker or
    /// a kind name that does not parse.
    /// </summary>
    public static MepCdDevice? Device(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, DeviceApp);
        if (data == null || data.Count < 5 || data[0].Value != "VMCD1")
            return null;
        if (!Enum.TryParse<MepCdKind>(data[1].Value, out var kind))
            return null;
        // A point that fails to parse falls back to the default point rather than rejecting the
        // device.
        var at = CadSystemVariables.ParsePoint(data[4].Value) ?? default;
        // Rotation is parsed with the invariant culture; a missing sixth field or bad text gives
        // 0.
        var rotation = data.Count >= 6 && double.TryParse(data[5].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var r) ? r : 0;
        // a device dragged with its block reference is saved relative to it
        var native = entity.Native;
        if (native != null)
            at = native.WorldMatrix.Transform(at);
        return new MepCdDevice(kind, data[2].Value, data[3].Value, at, rotation);
    }

    /// <summary>
    /// Fields: marker, page number, origin, title, and an optional circuit. A number that fails to
    /// parse becomes 0, and a missing circuit becomes "".
    /// </summary>
    public static MepCdPage? Page(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, PageApp);
        if (data == null || data.Count < 4 || data[0].Value != "VMCDP1")
            return null;
        var origin = CadSystemVariables.ParsePoint(data[2].Value) ?? default;
        var native = entity.Native;
        if (native != null)
            origin = native.WorldMatrix.Transform(origin);
        return new MepCdPage(
            int.TryParse(data[1].Value, out var number) ? number : 0, data[3].Value, origin,
            data.Count >= 5 ? data[4].Value : "");
    }

    /// <summary>
    /// Fields: marker, tag, type, then any number of core points. Points that fail to parse are
    /// dropped by OfType, so the core list can be shorter than the record.
    /// </summary>
    public static MepCdCable? Cable(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, CableApp);
        if (data == null || data.Count < 3 || data[0].Value != "VMCDC1")
            return null;
        return new MepCdCable(data[1].Value, data[2].Value, data.Skip(3)
            .Select(r => CadSystemVariables.ParsePoint(r.Value)).OfType<CadPoint>().ToList());
    }

    /// <summary>
    /// Any polyline carrying a WireApp record counts as a wire; the marker value is not checked
    /// here.
    /// </summary>
    public static bool IsWire(CadDocument document, CadEntity entity)
        => entity.Kind == EntityKind.Polyline && CadXData.Get(document, entity.Id, WireApp) != null;

    /// <summary>
    /// Section and colour are fields 1 and 2. A record holding only the marker gives ("", "").
    /// </summary>
    public static (string Section, string Color) WireProps(CadDocument document, CadEntity wire)
    {
        var data = CadXData.Get(document, wire.Id, WireApp);
        return data != null && data.Count >= 3 ? (data[1].Value, data[2].Value) : ("", "");
    }

    /// <summary>
    /// Writes only the marker when both values are empty. That keeps WireProps returning ("", "")
    /// for such a wire.
    /// </summary>
    public static void SetWireProps(CadDocument document, CadEntity wire, string section, string color)
        => CadXData.Set(document, wire.Id, WireApp, section.Length == 0 && color.Length == 0
            ? [(1000, "VMCDW1")] : [(1000, "VMCDW1"), (1000, section), (1000, color)]);

    /// <summary>
    /// Fields: marker, name, and two corner points. Returns null when either corner fails to parse,
    /// unlike Device and Page, which fall back to the default point.
    /// </summary>
    public static MepCdArea? Area(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, AreaApp);
        if (data == null || data.Count < 4 || data[0].Value != "VMCDA1")
            return null;
        if (CadSystemVariables.ParsePoint(data[2].Value) is not { } p1 ||
            CadSystemVariables.ParsePoint(data[3].Value) is not { } p2)
            return null;
        // inside a selected block the corners were saved relative to it
        var native = entity.Native;
        if (native != null)
        {
            p1 = native.WorldMatrix.Transform(p1);
            p2 = native.WorldMatrix.Transform(p2);
        }
        // Corners are normalised to min and max with Z = 0. Example: corners (50,10) and (20,40)
        // give Min (20,10) and Max (50,40), so the area is the same whichever corner was picked
        // first.
        return new MepCdArea(data[1].Value,
            new CadPoint(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), 0),
            new CadPoint(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y), 0));
    }

    /// <summary>
    /// Fields: marker, strip tag, and the from and to terminal numbers, all kept as text.
    /// </summary>
    public static MepCdBridge? Bridge(CadDocument document, CadEntity entity)
    {
        var data = CadXData.Get(document, entity.Id, BridgeApp);
        return data != null && data.Count >= 4 && data[0].Value == "VMCDB1"
            ? new MepCdBridge(data[1].Value, data[2].Value, data[3].Value) : null;
    }

    /// <summary>Everything of the control drawing in a space, in page then reading order.</summary>
    public static Drawing Of(CadDocument document, IEnumerable<CadEntity> space)
    {
        // Each entity is tested once, in a fixed order: device, page, wire, cable, bridge, area.
        // The first reader that matches claims it, and entities matching none are skipped.
        var pages = new List<(CadEntity Entity, MepCdPage Page)>();
        var devices = new List<(CadEntity Entity, MepCdDevice Device)>();
        var wires = new List<CadEntity>();
        var cables = new List<(CadEntity Entity, MepCdCable Cable)>();
        var bridges = new List<(CadEntity Entity, MepCdBridge Bridge)>();
        var areas = new List<(CadEntity Entity, MepCdArea Area)>();
        foreach (var entity in space)
        {
            var device = Device(document, entity);
            if (device != null)
                devices.Add((entity, device));
            else
            {
                var page = Page(document, entity);
                if (page != null)
                    pages.Add((entity, page));
                else if (IsWire(document, entity))
                    wires.Add(entity);
                else
                {
                    var cable = Cable(document, entity);
                    if (cable != null)
                        cables.Add((entity, cable));
                    else
                    {
                        var bridge = Bridge(document, entity);
                        if (bridge != null)
                            bridges.Add((entity, bridge));
                        else
                        {
                            var area = Area(document, entity);
                            if (area != null)
                                areas.Add((entity, area));
                        }
                    }
                }
            }
        }

        // Only pages are sorted, and the sort is stable, so pages sharing a number stay in space
        // order. PageAt returns the first holding page, so overlapping pages resolve to the lowest
        // number. All other lists keep space order.
        return new Drawing([.. pages.OrderBy(p => p.Page.Number)], devices, wires, cables, bridges, areas);
    }

    /// <summary>
    /// Adds the layer only when no layer matches the name case-insensitively. An existing layer
    /// keeps its own colour.
    /// </summary>
    internal static void Layer(CadDocument document, string name, string color)
    {
        if (!document.Layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            document.Layers.Add(new CadLayer { Name = name, Color = color, Description = "Vector MEP Circuit Designer" });
    }

    /// <summary>
    /// Wraps finished parts into a new block definition and returns a reference to it on the given
    /// layer. The parts keep the world coordinates they were drawn in, and the base point equals
    /// the insertion point, so the geometry lands where it was drawn.
    /// </summary>
    private static CadEntity Block(CadDocument document, string kind, List<CadEntity> parts, CadPoint at, string layer)
    {
        foreach (var part in parts)
        {
            // The caller's part entities are changed in place: moved to layer 0 and given BYBLOCK
            // colour unless they already have one. By the usual CAD convention they then follow
            // the reference's layer and colour.
            part.Layer = "0";
            part.Color ??= "BYBLOCK";
        }
        // The definition name is "VM$CD", the kind, "$" and the first 12 hex digits of a new GUID
        // in upper case. Every call therefore makes a separate definition, even for identical
        // symbols.
        var definition = new CadNativeDefinition { Name = "VM$CD" + kind + "$" +
            Guid.NewGuid().ToString("N")[..12].ToUpperInvariant() };
        definition.Parts.AddRange(parts);
        var block = new CadBlock
        {
            Name = definition.Name, Description = $"Vector MEP Circuit Designer {kind}",
            Definition = definition, BasePoint = at, Modified = true, Explodable = true
        };
        document.Blocks.Add(block);
        var reference = CadBlocks.Reference(block, at, 1, 1, 1, 0);
        reference.Layer = layer;
        return reference;
    }

    /// <summary>
    /// Flat line at Z = 0, used for frames, cable marks and mirror strips.
    /// </summary>
    private static CadEntity Line(double x1, double y1, double x2, double y2)
        => new() { Kind = EntityKind.Line, Points = [new(x1, y1, 0), new(x2, y2, 0)] };

    /// <summary>
    /// The alignment codes are passed through unchanged; callers pick the pair per label.
    /// </summary>
    internal static CadEntity Text(string text, double x, double y, double h, int hAlign = 0, int vAlign = 2)
    {
        var entity = new CadEntity { Kind = EntityKind.Text, Text = text, Height = h, Points = [new CadPoint(x, y, 0)] };
        entity.TextHAlign = hAlign;
        entity.TextVAlign = vAlign;
        return entity;
    }

    /// <summary>
    /// Draws a page frame of Width by Height from the origin. The top strip is 8 units high and
    /// split into 10 numbered columns. The title block is 180 by 30 at the bottom right. The result
    /// is one block whose extended data the Page reader parses back.
    /// </summary>
    public static CadEntity MakePage(CadDocument document, MepCdPage page, string project)
    {
        Layer(document, FrameLayer, "8");
        double x = page.Origin.X, y = page.Origin.Y, w = MepCdPage.Width, h = MepCdPage.Height; // A3 landscape
        const int columns = 10;
        // Column width is the page width over 10. The label of column i sits at its centre, x + (i
        // + 0.5)·cw. Example: with cw = 42, column 3 (i = 2) is labelled at x + 105.
        double cw = w / columns;
        var parts = new List<CadEntity>
        {
            new()
            {
                Kind = EntityKind.Polyline, Closed = true,
                Points = [new(x, y, 0), new(x + w, y, 0), new(x + w, y + h, 0), new(x, y + h, 0)]
            },
            Line(x, y + h - 8, x + w, y + h - 8)
        };
        // column numbers along the top
        for (int i = 0; i < columns; i++)
        {
            // No divider before the first column, because the frame's left edge is already there.
            if (i > 0)
                parts.Add(Line(x + i * cw, y + h - 8, x + i * cw, y + h));
            parts.Add(Text((i + 1).ToString(CultureInfo.InvariantCulture),
                x + (i + .5) * cw, y + h - 4, 3, 1, 2));
        }

        // title block at the bottom right: title and project, the page number beside them
        double bx = x + w - 180, by = y;
        parts.Add(new CadEntity
        {
            Kind = EntityKind.Polyline, Closed = true,
            Points = [new(bx, by, 0), new(x + w, by, 0), new(x + w, by + 30, 0), new(bx, by + 30, 0)]
        });
        // The vertical line at bx + 140 leaves a 40-unit cell on the right for the page number.
        parts.Add(Line(bx + 140, by, bx + 140, by + 30));
        // The horizontal line splits the text cell: title in the upper half, project in the lower
        // half.
        parts.Add(Line(bx, by + 15, bx + 140, by + 15));
        parts.Add(Text(page.Title, bx + 4, by + 22.5, 4, 0, 2));
        // The circuit is appended only when it is non-empty.
        parts.Add(Text(project + (page.Circuit.Length > 0 ? "   Circuit " + page.Circuit : ""),
            bx + 4, by + 7.5, 3, 0, 2));
        parts.Add(Text("Page", bx + 144, by + 24, TextHeight, 0, 2));
        parts.Add(Text(page.Number.ToString(CultureInfo.InvariantCulture), bx + 160, by + 11, 8, 1, 2));
        var block = Block(document, "PAGE", parts, page.Origin, FrameLayer);
        // Same layout as the Page reader. The number is written as invariant text under group code
        // 1070. The circuit is always written, so the record has five fields.
        CadXData.Set(document, block.Id, PageApp,
        [
            (1000, "VMCDP1"), (1070, page.Number.ToString(CultureInfo.InvariantCulture)),
            (1010, MepPart.Point(page.Origin)), (1000, page.Title), (1000, page.Circuit)
        ]);
        return block;
    }

    /// <summary>
    /// Builds a device symbol in local coordinates. Each local point goes through d.Local, so
    /// position and rotation come from the device. Connection leads run to ±Reach on the local Y
    /// axis; the tag, pin codes and extended data are added after the symbol.
    /// </summary>
    public static CadEntity MakeDevice(CadDocument document, MepCdDevice d)
    {
        Layer(document, DeviceLayer, "7");
        double r = d.Reach;
        var parts = new List<CadEntity>();

        // Plain lines keep line-type scale 1; a named line type gets scale 0.2.
        void L(double x1, double y1, double x2, double y2, string? lineType = null) =>
            parts.Add(new CadEntity { Kind = EntityKind.Line, LineType = lineType, LineTypeScale = lineType == null ? 1 : 0.2,
                Points = [d.Local(x1, y1), d.Local(x2, y2)] });
        void Box(double x1, double y1, double x2, double y2) =>
            parts.Add(new CadEntity { Kind = EntityKind.Polyline, Closed = true,
                Points = [d.Local(x1, y1), d.Local(x2, y1), d.Local(x2, y2), d.Local(x1, y2)] });
        void Dot(double x, double y, double radius) =>
            parts.Add(new CadEntity { Kind = EntityKind.Circle, Center = d.Local(x, y), Radius = radius });
        // Normally-open contact: a lead from Reach down to 4, a lead from -4 to -Reach, and a
        // blade from (px,-4) slanted to (px-3.5, 3.5) that stops short of the upper lead.
        void NO(double px)
        {
            L(px, r, px, 4); L(px, -4, px, -r); L(px, -4, px - 3.5, 3.5);
        }
        // Normally-closed contact: a short stop from the upper lead end out to the right, and a
        // blade from (px,-4) up to (px+3, 4.6), which reaches past the stop.
        void NC(double px)
        {
            L(px, r, px, 4); L(px, 4, px + TextHeight, 4); L(px, -4, px, -r); L(px, -4, px + 3, 4.6);
        }
        // Loads the DASHED line type only when no case-insensitive match exists, so repeated
        // devices don't load it again.
        void CoilPath(double x1, double y1, double x2, double y2)
        {
            if (!document.LineTypes.Any(t => t.Name.Equals("DASHED", StringComparison.OrdinalIgnoreCase)))
                CadCommands.LoadLineType(document, "DASHED", true);
            L(x1, y1, x2, y2, "DASHED");
        }

        // Each kind draws its own symbol here. Kinds not listed add no geometry but still get text
        // and extended data below.
        switch (d.Kind)
        {
            case MepCdKind.Coil:
                Box(-4, -3, 4, 3); L(0, 3, 0, r); L(0, -3, 0, -r);
                break;
            case MepCdKind.TimerCoil:
                Box(-4, -3, 4, 3); Box(-4, -3, -1.5, 3);
                L(-4, -3, -1.5, 3); L(0, 3, 0, r); L(0, -3, 0, -r);
                break;
            case MepCdKind.ContactNO:
            case MepCdKind.Button:
                NO(0);
                break;
            case MepCdKind.ContactNC:
            case MepCdKind.ButtonNC:
                NC(0);
                break;
            case MepCdKind.TimedNO:
            case MepCdKind.TimedNC:
                if (d.Kind == MepCdKind.TimedNO) NO(0); else NC(0);
                L(-3.2, 1.6, -4.6, 0); L(-4.6, 0, -3.2, -1.6); L(-4.6, 0, -1.9, 0); // the time clock
                break;
            case MepCdKind.MainContact:
                // Three poles at the device's PoleX offsets share one dashed operating link.
                for (int i = 0; i < 3; i++) NO(d.PoleX(i));
                CoilPath(-11.75, 0, 8.25, 0);   // the operating link between the blades
                break;
            case MepCdKind.Breaker:
                for (int i = 0; i < 3; i++)
                {
                    double px = d.PoleX(i);
                    NO(px);
                    L(px - 1.0, 3.2, px + 1.0, 4.8); L(px - 1.0, 4.8, px + 1.0, 3.2); // thermal element
                }
                CoilPath(-11.75, 0, 8.25, 0);
                break;
            case MepCdKind.Overload:
                for (int i = 0; i < 3; i++)
                {
                    double px = d.PoleX(i);
                    L(px, r, px, 4); L(px, -4, px, -r);
                    Box(px - 2, -4, px + 2, 4);              // heating element
                    L(px, 4, px, 1); L(px, 1, px + 1.2, 1);  // the trip cam
                    L(px + 1.2, 1, px + 1.2, -1); L(px + 1.2, -1, px, -1); L(px, -1, px, -4);
                }
                // The overload relay's link is broken into three dashed pieces, one in each gap
                // between and beside the heating elements.
                CoilPath(-12, 0, -8, 0); CoilPath(-2, 0, 2, 0); CoilPath(8, 0, 12, 0);
                break;
            case MepCdKind.Fuse:
                Box(-2, -5, 2, 5); L(0, r, 0, -r);
                break;
            case MepCdKind.Motor:
                // Motor circle with radius 8, centred 5 units below the insertion point. The "M"
                // and "3~" text below is placed at the same centre.
                Dot(0, -5, 8);
                for (int i = 0; i < 3; i++)
                {
                    double px = d.PoleX(i);
                    // Each phase lead stops at y = 6 and angles inward to 0.45 of its pole offset
                    // at y = 2.6.
                    L(px, r, px, 6); L(px, 6, px * 0.45, 2.6); // the winding star
                }
                break;
            case MepCdKind.Lamp:
                Dot(0, 0, 4);
                // 2.83 is about 4/√2, so the cross ends lie on the lamp circle of radius 4:
                // √(2.83² + 2.83²) ≈ 4.0.
                L(-2.83, -2.83, 2.83, 2.83); L(-2.83, 2.83, 2.83, -2.83); // the cross
                L(0, 4, 0, r); L(0, -4, 0, -r);
                break;
            case MepCdKind.Terminal:
                Dot(0, 0, 1.5);
                L(0, 1.5, 0, r); L(0, -1.5, 0, -r);
                break;
            case MepCdKind.PlcInput:
            case MepCdKind.PlcOutput:
                Box(-5, -3, 5, 3);
                if (d.Kind == MepCdKind.PlcInput)
                {
                    L(0, 3, 0, r); // input: field wire from above
                    L(-1, 4.6, 0, 3.4); L(0, 3.4, 1, 4.6);
                }
                else
                {
                    L(0, -3, 0, -r); // output: field wire from below
                    L(-1, -3.4, 0, -4.6); L(0, -4.6, 1, -3.4);
                }
                break;
            case MepCdKind.PageArrow:
                L(0, 0, 0, -3); L(-2, -3, 0, -6); L(0, -6, 2, -3); L(2, -3, -2, -3);
                break;
        }
        // Buttons get a dashed actuator out to x = -8 with a short bar there. It starts at x =
        // -1.75 for NO and 1.5 for NC, close to where each blade crosses the axis.
        if (d.Kind is MepCdKind.Button or MepCdKind.ButtonNC)
        {
            CoilPath(d.Kind == MepCdKind.Button ? -1.75 : 1.5, 0, -8, 0); L(-8, -2, -8, 2);
        }

        // text beside the device, turned with it
        bool vertical = Math.Abs(Math.Sin(d.Rotation * Math.PI / 180)) > 0.5;
        // Horizontal tag offset: 16 for three-pole devices, 10 for buttons (clearing the actuator
        // at x = -8), and 6 otherwise. The device counts as vertical when |sin| of its rotation
        // exceeds 0.5: 90° is vertical, 0° and 180° are not.
        double textPad = d.Poles == 3 ? 16 : d.Kind is MepCdKind.Button or MepCdKind.ButtonNC ? 10 : 6;
        // Terminal labels sit 3 units to the right, or 3 above when vertical. Unlike the symbol,
        // text positions are computed from d.At in world axes, so the text stays upright.
        if (d.Kind == MepCdKind.Terminal)
        {
            double ox = vertical ? d.At.X : d.At.X + 3, oy = vertical ? d.At.Y + 3 : d.At.Y;
            parts.Add(Text(d.Label, ox, oy, TextHeight, vertical ? 1 : 0, vertical ? 0 : 2));
        }
        else if (d.IsPlc)
        {
            // PLC pins are centred on the box. The tag goes 7 units to the left, or 7 above when
            // vertical.
            parts.Add(Text(d.Pins, d.At.X, d.At.Y, 2, 1, 2));
            double ox = vertical ? d.At.X : d.At.X - 7, oy = vertical ? d.At.Y + 7 : d.At.Y;
            parts.Add(Text(d.Tag, ox, oy, TextHeight, vertical ? 1 : 2, vertical ? 0 : 2));
        }
        else if (d.Kind == MepCdKind.PageArrow)
        {
            // The page-arrow name goes below the arrow head, which ends at local y = -6.
            var at = d.Local(0, -9);
            parts.Add(Text(d.Tag, at.X, at.Y, 3, 1, 2));
        }
        else
        {
            // The tag goes textPad to the left, or textPad above when vertical.
            double ox = vertical ? d.At.X : d.At.X - textPad, oy = vertical ? d.At.Y + textPad : d.At.Y;
            parts.Add(Text(d.Tag, ox, oy, 3, vertical ? 1 : 2, vertical ? 0 : 2));
            if (d.Kind == MepCdKind.Motor)
            {
                var at = d.Local(0, -5);
                parts.Add(Text("M", at.X, at.Y + 1.5, 3.5, 1, 2));
                parts.Add(Text("3~", at.X, at.Y - TextHeight, TextHeight, 1, 2));
            }
            // the code beside each connection point, on its outer side
            foreach (var (point, pin, outward, _) in d.PinPoints)
            {
                // `outward ^ d.Rotation > 180` evaluates as outward XOR (Rotation > 180), because
                // the comparison binds tighter than ^. Horizontal devices use a 90° threshold
                // instead. A half turn therefore swaps the side each code sits on. Example:
                // vertical at 270° with outward false gives true, so the code goes 3 to the right.
                var p2 = vertical
                    ? new CadPoint(point.X + (outward ^ d.Rotation > 180 ? 3 : -3), point.Y + 1.5, 0)
                    : new CadPoint(point.X + 1.2, point.Y + (outward ^ d.Rotation > 90 ? -3 : 3), 0);
                parts.Add(Text(pin, p2.X, p2.Y, 2, vertical ? 1 : 0, 2));
            }
        }

        // Block names carry the upper-case kind. The rotation is written with the round-trip "R"
        // format, so the Device reader gets back the exact double.
        var block = Block(document, d.Kind.ToString().ToUpperInvariant(), parts, d.At, DeviceLayer);
        CadXData.Set(document, block.Id, DeviceApp,
        [
            (1000, "VMCD1"), (1000, d.Kind.ToString()), (1000, d.Tag), (1000, d.Pins),
            (1010, MepPart.Point(d.At)), (1040, d.Rotation.ToString("R", CultureInfo.InvariantCulture))
        ]);
        return block;
    }

    /// <summary>
    /// A plain polyline on the wire layer, using the caller's point list as its Points. It carries
    /// only the marker, so WireProps reports no section or colour.
    /// </summary>
    public static CadEntity MakeWire(CadDocument document, List<CadPoint> points)
    {
        Layer(document, WireLayer, "5");
        var wire = new CadEntity { Kind = EntityKind.Polyline, Points = points, Layer = WireLayer };
        CadXData.Set(document, wire.Id, WireApp, [(1000, "VMCDW1")]);
        return wire;
    }

    /// <summary>
    /// Cores[0] is read for the text and base point, so the cable needs at least one core.
    /// </summary>
    public static CadEntity MakeCable(CadDocument document, MepCdCable cable)
    {
        // a slash on each core, the slashes joined, tag and type beside the first
        Layer(document, TextLayer, "3");
        var parts = new List<CadEntity>();
        foreach (var core in cable.Cores)
            parts.Add(Line(core.X - 2, core.Y - 2, core.X + 2, core.Y + 2));
        for (int i = 0; i + 1 < cable.Cores.Count; i++)
            parts.Add(Line(cable.Cores[i].X + 2, cable.Cores[i].Y + 2,
                cable.Cores[i + 1].X + 2, cable.Cores[i + 1].Y + 2));
        var at = cable.Cores[0];
        parts.Add(Text((cable.Tag + " " + cable.Type).Trim(), at.X + 3, at.Y + 4, TextHeight, 0, 2));
        var block = Block(document, "CABLE", parts, at, TextLayer);
        // The core points follow the tag and type, matching Cable's Skip(3).
        CadXData.Set(document, block.Id, CableApp,
        [
            (1000, "VMCDC1"), (1000, cable.Tag), (1000, cable.Type),
            .. cable.Cores.Select(p => (1010, MepPart.Point(p)))
        ]);
        return block;
    }

    /// <summary>An area of the document - a horizontal zone or a cabinet, dash dot line, with its name.</summary>
    public static CadEntity MakeArea(CadDocument document, MepCdArea area)
    {
        // DASHDOT is loaded only when missing. The name is placed 2 in from the left and 4 below
        // the top edge.
        Layer(document, AreaLayer, "30");
        if (!document.LineTypes.Any(l => l.Name.Equals("DASHDOT", StringComparison.OrdinalIgnoreCase)))
            CadCommands.LoadLineType(document, "DASHDOT", true);
        var (p1, p2) = (area.Min, area.Max);
        var parts = new List<CadEntity>();
        parts.Add(new CadEntity
        {
            Kind = EntityKind.Polyline, Closed = true, LineType = "DASHDOT", LineTypeScale = 0.2,
            Points = [p1, new CadPoint(p2.X, p1.Y, 0), p2, new CadPoint(p1.X, p2.Y, 0)]
        });
        parts.Add(Text(area.Name, p1.X + 2, p2.Y - 4, 3, 0, 2));
        // The base point is the min corner. The record stores Min and Max, so reading it back
        // gives the same box.
        var block = Block(document, "AREA", parts, p1, AreaLayer);
        CadXData.Set(document, block.Id, AreaApp,
        [
            (1000, "VMCDA1"), (1000, area.Name),
            (1010, MepPart.Point(p1)), (1010, MepPart.Point(p2))
        ]);
        return block;
    }

    /// <summary>
    /// The mirror picture of the coil's contacts:
    /// a strip below the coil, one line per contact with its page and its pins.
    /// </summary>
    public static List<CadEntity> ContactMirror(MepCdDevice coil, IReadOnlyList<(MepCdDevice Device, string Page)> contacts)
    {
        // Returns loose entities, not a block; the caller decides where they go. With no contacts
        // the list is empty and no strip is drawn.
        var parts = new List<CadEntity>();
        void L(double x1, double y1, double x2, double y2) => parts.Add(Line(x1, y1, x2, y2));
        if (contacts.Count == 0)
            return parts;
        // the strip under the coil, its left end lined to the coil
        double stripX = coil.Rotation == 0 ? coil.At.X + 3 : coil.At.X - 6;
        // A coil with rotation exactly 0 gets the strip 3 right of its insertion point and 3 below
        // its bottom lead. Any other rotation puts it 6 left and 6 below the insertion point.
        double stripY = coil.Rotation == 0 ? coil.Bottom.Y - 3 : coil.At.Y - 6;
        L(stripX, stripY, stripX + 26, stripY);
        for (int i = 0; i < contacts.Count; i++)
        {
            var (device, page) = contacts[i];
            // Rows are 5 units apart, the first 3.5 below the 26-unit strip. Example: the third
            // contact (i = 2) sits at stripY - 13.5.
            double y = stripY - 3.5 - i * 5;
            // A small contact drawing at the row: leads above and below a gap. The closed variant
            // adds a stop and a blade crossing it; the open variant slants the blade away.
            void Blade(double sx, bool closed)
            {
                L(sx, y + 2, sx, y + 0.8); L(sx, y - 0.8, sx, y - 2);
                if (closed)
                {
                    L(sx, y + 0.8, sx + 1, y + 0.8);
                    L(sx, y - 0.8, sx + 1.2, y + 1);
                }
                else
                    L(sx, y - 0.8, sx - 1.4, y + 1.2);
            }
            double cx = stripX + 3;
            switch (device.Kind)
            {
                // Main contacts show three open blades 1.5 apart. NC and timed NC show a closed
                // blade; every other kind shows one open blade.
                case MepCdKind.MainContact:
                    Blade(cx - 1.5, false); Blade(cx, false); Blade(cx + 1.5, false);
                    break;
                case MepCdKind.ContactNC: case MepCdKind.TimedNC:
                    Blade(cx, true);
                    break;
                default:
                    Blade(cx, false);
                    break;
            }
            // Timed contacts get a small chevron 2.4 to 3 units left of the blade.
            if (device.Kind is MepCdKind.TimedNO or MepCdKind.TimedNC)
            {
                L(cx - 2.4, y + 0.6, cx - 3, y); L(cx - 3, y, cx - 2.4, y - 0.6);
            }
            // The page reference is prefixed with "/". The pins have commas replaced by spaces so
            // multi-pole codes fit on one row.
            parts.Add(Text("/" + page, stripX + 6, y, 1.8, 0, 2));
            parts.Add(Text(device.Pins.Replace(',', ' '), stripX + 14, y, 1.8, 0, 2));
        }
        return parts;
    }

    /// <summary>Sort key of a tag: its letters, then its trailing number, then the whole tag.</summary>
    private static (string Letters, int Number, string Tag) TagOrder(string tag)
    {
        // Strips trailing digits to split the tag. Example: "K12" gives ("K", 12, "K12"); "X"
        // gives ("X", 0, "X"); "10" gives ("", 10, "10"). A digit run too long for int fails
        // TryParse and sorts as 0.
        int end = tag.Length;
        while (end > 0 && char.IsDigit(tag[end - 1]))
            end--;
        return (tag[..end].ToUpperInvariant(),
            end < tag.Length && int.TryParse(tag[end..], out var number) ? number : 0,
            tag.ToUpperInvariant());
    }

    public static string DeviceName(IReadOnlyCollection<MepCdDevice> parts)
    {
        var kinds = parts.Select(p => p.Kind).ToHashSet();
        // The first match in this chain wins, so PLC parts override everything. Example: a tag
        // group with Coil and ContactNO is "Relay", Coil plus MainContact is "Contactor", and
        // Breaker plus ContactNO is "Circuit breaker 3P".
        return kinds.Contains(MepCdKind.PlcInput) || kinds.Contains(MepCdKind.PlcOutput) ? "PLC"
            : kinds.Contains(MepCdKind.Coil) ? kinds.Contains(MepCdKind.MainContact) ? "Contactor" : "Relay"
            : kinds.Contains(MepCdKind.TimerCoil) ? "Timer relay"
            : kinds.Contains(MepCdKind.Breaker) ? "Circuit breaker 3P"
            : kinds.Contains(MepCdKind.Overload) ? "Overload relay"
            : kinds.Contains(MepCdKind.Fuse) ? "Fuse"
            : kinds.Contains(MepCdKind.Motor) ? "Motor 3~"
            : kinds.Contains(MepCdKind.Lamp) ? "Signal lamp"
            : kinds.Contains(MepCdKind.Button) || kinds.Contains(MepCdKind.ButtonNC) ? "Push button"
            : "Contacts (no coil)";
    }

    public static string ContactsText(IReadOnlyCollection<MepCdDevice> parts)
    {
        // Each main contact counts as three poles. Example: one MainContact, two ContactNO and one
        // ContactNC give "3 main + 2 NO + 1 NC". With no contacts the result is "".
        int main = parts.Count(p => p.Kind == MepCdKind.MainContact) * 3;
        int no = parts.Count(p => p.Kind is MepCdKind.ContactNO or MepCdKind.Button or MepCdKind.TimedNO);
        int nc = parts.Count(p => p.Kind is MepCdKind.ContactNC or MepCdKind.ButtonNC or MepCdKind.TimedNC);
        int pi = parts.Count(p => p.Kind == MepCdKind.PlcInput);
        int po = parts.Count(p => p.Kind == MepCdKind.PlcOutput);
        return string.Join(" + ", new[] { main > 0 ? $"{main} main" : "", no > 0 ? $"{no} NO" : "",
            nc > 0 ? $"{nc} NC" : "", pi > 0 ? $"{pi} input(s)" : "", po > 0 ? $"{po} output(s)" : "" }
            .Where(t => t.Length > 0));
    }

    /// <summary>The device index: one line per relay or breaker, its coil and contacts beside it.</summary>
    public static List<string[]> DeviceList(Drawing drawing)
    {
        // Distinct non-empty area names of the parts, joined by ", ".
        string Where(IEnumerable<MepCdDevice> parts) => string.Join(", ", parts.Select(p => drawing.LocationOf(p.At)).Where(l => l.Length > 0).Distinct());
        var result = new List<string[]>();
        // Devices are grouped case-insensitively by tag, excluding terminals and page arrows, and
        // ordered by TagOrder. Each row holds: tag, name, contacts, locations, and the distinct
        // page.column places of the parts.
        foreach (var group in drawing.Devices.Select(d => d.Device)
            .Where(d => d.Kind != MepCdKind.Terminal && d.Kind != MepCdKind.PageArrow)
            .GroupBy(d => d.Tag, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => TagOrder(g.Key)))
        {
            var parts = group.ToList();
            result.Add([group.Key, DeviceName(parts), ContactsText(parts), Where(parts),
                string.Join(" ", parts.Select(p => drawing.Where(p.At)).Distinct())]);
        }

        // each strip on its own line: tag, type, terminal count, locations, pages
        foreach (var group in drawing.Devices.Select(d => d.Device)
            .Where(d => d.Kind == MepCdKind.Terminal)
            .GroupBy(d => d.Tag, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => TagOrder(g.Key)))
        {
            var strip = group.ToList();
            // Terminals off every page are dropped from the page column. The rest give sorted
            // distinct numbers like "p.2 p.5".
            var numbers = strip.Select(d => drawing.PageAt(d.At)?.Number).OfType<int>().Distinct().Order()
                .Select(n => "p." + n.ToString(CultureInfo.InvariantCulture));
            result.Add([group.Key, "Terminal strip", $"{strip.Count} terminal(s)", Where(strip), string.Join(" ", numbers)]);
        }

        return result;
    }

    /// <summary>The page index: one line per circuit page.</summary>
    public static List<string[]> PageList(Drawing drawing)
        => drawing.Pages.Select(p => new[]
        {
            p.Page.Number.ToString(CultureInfo.InvariantCulture), p.Page.Title, p.Page.Circuit,
            drawing.Devices.Count(d => d.Device.Kind is not (MepCdKind.Terminal or MepCdKind.PageArrow)
                && p.Page.Holds(d.Device.At)).ToString(CultureInfo.InvariantCulture)
        }).ToList();

    /// <summary>
    /// A starter circuit: its devices and conductors placed from an origin,
    /// the device tags given by the caller for each role.
    /// </summary>
    public static (List<MepCdDevice> Devices, List<List<CadPoint>> Wires) Template(
        string key, CadPoint o, Func<string, string> tag)
    {
        // The key "Dol" (any case) selects the motor starter; any other key gives the contactor
        // circuit. Positions are offsets from o, Z is taken from o, and device tags come from the
        // caller's role mapping. The page arrows are always named "L" and "N".
        var devices = new List<MepCdDevice>();
        var wires = new List<List<CadPoint>>();
        bool dol = key.Equals("Dol", StringComparison.OrdinalIgnoreCase);
        CadPoint At(double x, double y) => new(o.X + x, o.Y + y, o.Z);
        void Dev(MepCdKind kind, string role, string pins, double x, double y) =>
            devices.Add(new MepCdDevice(kind, tag(role), pins, At(x, y), 0));
        void Arrow(string name, double x, double y) =>
            devices.Add(new MepCdDevice(MepCdKind.PageArrow, name, "", At(x, y), 0));
        // Takes x,y pairs and builds one polyline path; a trailing odd value is ignored.
        void W(params double[] xy)
        {
            var path = new List<CadPoint>();
            for (int i = 0; i + 1 < xy.Length; i += 2)
                path.Add(At(xy[i], xy[i + 1]));
            wires.Add(path);
        }

        // the control supply rails, continued by page arrows
        Arrow("L", 190, 250); Arrow("N", 190, 40);
        // The control rails run from x 190 to 290 at y 250 and 40, their left ends on the L and N
        // arrows.
        W(190, 250, 290, 250); W(190, 40, 290, 40);

        if (dol)
        {
            // The power column at x 70 runs from y 230 down to 75: breaker, contactor poles,
            // overload relay, motor.
            Dev(MepCdKind.Breaker, "Q", "1-2,3-4,5-6", 70, 230);
            Dev(MepCdKind.MainContact, "K", "1-2,3-4,5-6", 70, 180);
            Dev(MepCdKind.Overload, "F", "1-2,3-4,5-6", 70, 130);
            Dev(MepCdKind.Motor, "M", "U1,V1,W1", 70, 75);
            // the three phases between the power devices
            foreach (double x in new[] { 60.0, 70, 80 })
            {
                // Wires for each phase x fill the gaps between consecutive power devices, such as
                // 220 to 190 between the breaker and the contactor.
                W(x, 220, x, 190); W(x, 170, x, 140); W(x, 120, x, 90);
            }

            // The control column at x 220 runs down: overload NC contact, stop button, start
            // button, coil.
            Dev(MepCdKind.ContactNC, "F", "95-96", 220, 225);
            Dev(MepCdKind.ButtonNC, "S1", "11-12", 220, 190);
            Dev(MepCdKind.Button, "S2", "13-14", 220, 155);
            Dev(MepCdKind.Coil, "K", "A1-A2", 220, 90);
            Dev(MepCdKind.ContactNO, "K", "13-14", 245, 155);
            // K 23-24 sits in the lamp column at x 290, switching the run lamp below it.
            Dev(MepCdKind.ContactNO, "K", "23-24", 290, 155);
            W(220, 250, 220, 235); W(220, 215, 220, 200); W(220, 180, 220, 165); W(220, 145, 220, 100); W(220, 80, 220, 40);
            // These two wires put the K 13-14 contact at x 245 across the start button, joining
            // column 220 at y 172 and 122.
            W(245, 165, 245, 172, 220, 172);
            W(245, 145, 245, 122, 220, 122);
        }
        else
        {
            // Terminals X1 to X3 above and X4 to X6 below the main contacts, wired to them on each
            // phase.
            foreach (var (x, n) in new[] { (60.0, 1), (70, 2), (80, 3) })
            {
                Dev(MepCdKind.Terminal, "X", n.ToString(CultureInfo.InvariantCulture), x, 230);
                Dev(MepCdKind.Terminal, "X", (n + 3).ToString(CultureInfo.InvariantCulture), x, 110);
                W(x, 225, x, 180);
                W(x, 160, x, 115);
            }

            Dev(MepCdKind.MainContact, "K", "1-2,3-4,5-6", 70, 170);
            Dev(MepCdKind.Button, "S1", "13-14", 220, 190);
            Dev(MepCdKind.Coil, "K", "A1-A2", 220, 90);
            Dev(MepCdKind.ContactNO, "K", "13-14", 290, 155);
            W(220, 250, 220, 200); W(220, 180, 220, 100); W(220, 80, 220, 40);
        }

        // Both circuits end with the lamp column at x 290, wired from rail to rail through the
        // contact at y 155.
        Dev(MepCdKind.Lamp, "H", "X1-X2", 290, 90); // the run lamp, its own column
        W(290, 250, 290, 165); W(290, 145, 290, 100); W(290, 80, 290, 40);
        return (devices, wires);
    }

    /// <summary>
    /// Design check: what a reviewer would note, each with the point where it is,
    /// in page then reading order.
    /// </summary>
    public static List<MepCdProblem> Check(Drawing drawing)
    {
        // Collects every finding as text plus a point. In order: duplicated tag and pin codes,
        // contacts without an owner device, open wire ends, unconnected pins, unpaired page
        // arrows, devices off the pages, repeated page numbers, bridges to missing terminals, and
        // cable marks on no wire.
        var devices = drawing.Devices.Select(d => d.Device).ToList();
        var found = new List<MepCdProblem>();

        // A pin counts as joined when any wire passes within 0.5 of it.
        bool Unjoined(CadPoint pin) => !drawing.Wires.Any(w => Touches(pin, w.Points));

        // two devices on the same code: likely drawn twice
        foreach (var group in devices.Where(d => d.Kind != MepCdKind.PageArrow)
            .GroupBy(d => (d.Tag.ToUpperInvariant(), d.Pins.ToUpperInvariant())).Where(g => g.Count() > 1))
            foreach (var extra in group.Skip(1))
                found.Add(new MepCdProblem((extra.Kind == MepCdKind.Terminal || extra.IsPlc ? extra.Label : extra.Tag + " " + extra.Pins)
                    + " drawn " + group.Count() + " times", extra.At));
        // a contact whose coil, timer, breaker or overload relay is not drawn
        foreach (var d in devices.Where(d => d.IsCoilContact))
        {
            // OwnerKind takes the first coil, breaker or overload relay with this tag.
            var owner = drawing.OwnerKind(d.Tag);
            bool timed = d.Kind is MepCdKind.TimedNO or MepCdKind.TimedNC;
            // Main contacts need a coil or timer coil, and timed contacts need a timer coil. Any
            // other coil contact is satisfied by any owner.
            bool fed = d.Kind == MepCdKind.MainContact ? owner is MepCdKind.Coil or MepCdKind.TimerCoil
                : timed ? owner == MepCdKind.TimerCoil : owner.HasValue;
            if (!fed)
                found.Add(new MepCdProblem($"{d.Tag} {d.Pins}: no " +
                    (timed ? "timer" : d.Kind == MepCdKind.MainContact ? "coil" : "coil, breaker or overload relay")
                    + $" {d.Tag} drawn", d.At));
        }
        // wires with an end hanging loose
        foreach (var w in drawing.Wires)
        {
            // Distinct keeps a wire whose two ends coincide from being reported twice. An end is
            // open when no pin lies within 0.6 and no other wire touches it.
            foreach (var end in new[] { w.Points[0], w.Points[^1] }.Distinct())
                if (PinAt(drawing, end, 0.6) == null && !drawing.Wires.Any(o => o != w && Touches(end, o.Points)))
                    found.Add(new MepCdProblem("conductor end open", end));
        }
        // connection points without a conductor
        foreach (var d in devices)
        {
            // Only pins with no wire within 0.5 are counted.
            var open = d.PinPoints.Where(p => Unjoined(p.Point)).ToList();
            if (open.Count == 0)
                continue;
            if (d.Kind == MepCdKind.Terminal)
            {
                // A terminal is reported only when two of its points are open, so a terminal wired
                // on one side passes.
                if (open.Count == 2)
                    found.Add(new MepCdProblem(d.Label + " not connected", d.At));
            }
            else if (d.Kind == MepCdKind.PageArrow)
                found.Add(new MepCdProblem("arrow " + d.Tag + " not connected", d.At));
            else if (open.Count == d.PinPoints.Count())
                found.Add(new MepCdProblem((d.IsPlc ? d.Label : d.Tag + " " + d.Pins) + " not connected", d.At));
            else
                foreach (var (point, pin, _, _) in open)
                    found.Add(new MepCdProblem(d.Tag + ":" + pin + " not connected", point));
        }
        // page arrows without a partner of the same name
        foreach (var group in devices.Where(d => d.Kind == MepCdKind.PageArrow)
            .GroupBy(d => d.Tag, StringComparer.OrdinalIgnoreCase) .Where(g => g.Count() == 1))
            found.Add(new MepCdProblem($"arrow {group.Key} has no other of its name",
                group.First().At));
        // devices outside every page
        if (drawing.Pages.Count > 0)
            foreach (var d in devices.Where(d => drawing.PageAt(d.At) == null))
                found.Add(new MepCdProblem(d.Label + " is off the pages", d.At));
        // two pages with the same number
        foreach (var group in drawing.Pages.GroupBy(p => p.Page.Number).Where(g => g.Count() > 1))
            foreach (var page in group.Skip(1))
                found.Add(new MepCdProblem($"page {group.Key} numbered twice", page.Page.Origin));
        // bridges naming a terminal that is not drawn
        foreach (var (_, b) in drawing.Bridges)
            if (drawing.Terminal(b.Strip, b.From) == null || drawing.Terminal(b.Strip, b.To) == null)
                found.Add(new MepCdProblem($"bridge {b.Strip}:{b.From}-{b.To}: terminal not drawn",
                    drawing.Terminal(b.Strip, b.From)?.At ?? drawing.Terminal(b.Strip, b.To)?.At ?? default));
        // a cable mark on no conductor
        foreach (var (_, cable) in drawing.Cables)
            foreach (var point in cable.Cores.Where(Unjoined))
                found.Add(new MepCdProblem($"cable {cable.Tag}: a core mark on no conductor", point));

        // Duplicates are removed by text and by the point rounded to 2 decimals. Findings then
        // sort by page number, with off-page ones last via int.MaxValue, then by X ascending, then
        // by Y descending.
        return found.DistinctBy(p => (p.Text, Math.Round(p.At.X, 2), Math.Round(p.At.Y, 2)))
            .OrderBy(p => drawing.PageAt(p.At)?.Number ?? int.MaxValue).ThenBy(p => Math.Round(p.At.X, 3))
            .ThenByDescending(p => Math.Round(p.At.Y, 3)).ToList();
    }

    /// <summary>Tag prefix for numbered devices, IEC 81346 letter by kind; "S" for the rest.</summary>
    public static string Prefix(MepCdKind kind) => kind switch
    {
        MepCdKind.Coil or MepCdKind.TimerCoil => "K",
        MepCdKind.Lamp => "H",
        MepCdKind.Terminal => "X",
        MepCdKind.Breaker => "Q",
        MepCdKind.Overload or MepCdKind.Fuse => "F",
        MepCdKind.Motor => "M",
        MepCdKind.PlcInput or MepCdKind.PlcOutput => "A",
        _ => "S"
    };

    /// <summary>The next free device designation of a prefix over the whole drawing.</summary>
    public static string NextTag(Drawing drawing, string prefix)
        => prefix + (drawing.Devices.Select(d => d.Device.Tag)
            .Where(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(t[prefix.Length..], out _))
            .Select(t => int.Parse(t[prefix.Length..], CultureInfo.InvariantCulture))
            .DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>The next free connection code of a tag (A1-A2, 13-14, 1-2, 3-4...).</summary>
    public static string NextPins(Drawing drawing, MepCdKind kind, string tag)
    {
        // Coils, lamps, power devices, fuses, motors and arrows get fixed codes. PLC points and
        // terminals count up per tag. Remaining contacts are numbered from the tag's existing
        // contacts.
        switch (kind)
        {
            case MepCdKind.Coil:
            case MepCdKind.TimerCoil:
                return "A1-A2";
            case MepCdKind.Lamp:
                return "X1-X2";
            case MepCdKind.MainContact or MepCdKind.Breaker or MepCdKind.Overload:
                return "1-2,3-4,5-6"; // current in 1,3,5, out 2,4,6
            case MepCdKind.Fuse:
                return "1-2";
            case MepCdKind.Motor:
                return "U1,V1,W1";
            case MepCdKind.PageArrow:
                return "";
            case MepCdKind.PlcInput or MepCdKind.PlcOutput:
                // The highest existing address of the same kind and tag plus one, with -1 when
                // none exists. Example: an existing Q0.7 (address 7) gives 8, returned as "Q1.0";
                // no existing inputs give "I0.0".
                int address = drawing.Devices
                    .Where(d => d.Device.Kind == kind && d.Device.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                    .Select(d => Address(d.Device.Pins)).DefaultIfEmpty(-1).Max() + 1;
                return (kind == MepCdKind.PlcInput ? "I" : "Q") + address / 8 + "." + address % 8;
            case MepCdKind.Terminal:
                // the next number on the strip in the running sequence of terminals
                int number = drawing.Devices
                    .Where(d => d.Device.Kind == MepCdKind.Terminal && d.Device.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                    .Select(d => int.TryParse(d.Device.Pins, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                return number.ToString(CultureInfo.InvariantCulture);
        }
        // auxiliary contacts: fixed codes on an overload relay, otherwise counted up per tag
        var owner = drawing.OwnerKind(tag);
        // An overload relay's auxiliary contacts use 95-96 for NC and 97-98 for everything else.
        if (owner == MepCdKind.Overload)
            return kind is MepCdKind.ContactNC or MepCdKind.TimedNC ? "95-96" : "97-98";
        // The new contact's ordinal n is the number of existing non-main contacts of the tag plus
        // one. Example: two existing give n = 3, so NO "33-34", NC "31-32", timed NO "37-38" and
        // timed NC "35-36".
        int n = drawing.Devices.Count(d => d.Device.IsContact && d.Device.Kind != MepCdKind.MainContact
            && d.Device.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) + 1;
        return kind switch
        {
            MepCdKind.ContactNO or MepCdKind.Button => $"{n}3-{n}4",
            MepCdKind.TimedNO => $"{n}7-{n}8",
            MepCdKind.TimedNC => $"{n}5-{n}6",
            _ => $"{n}1-{n}2"
        };
    }

    /// <summary>The PLC address of a "I0.4"/"Q3.1" code, flat bit number; -1 when it is none.</summary>
    public static int Address(string pins)
    {
        // Strips any leading run of the listed letters and '%', then expects byte.bit. Example:
        // "I0.4" gives 4 and "Q3.1" gives 3·8 + 1 = 25. "I12" has no dot, so it gives -1.
        var parts = pins.TrimStart('I', 'Q', 'i', 'q', 'E', 'A', '%').Split('.');
        return parts.Length == 2 && int.TryParse(parts[0], out int b) && int.TryParse(parts[1], out int bit)
            ? b * 8 + bit : -1;
    }

    /// <summary>The device connection point nearest a page point, with its device and its code.</summary>
    public static (MepCdDevice Device, string Pin, CadPoint At)? PinAt(Drawing drawing, CadPoint p, double reach = 2.5)
    {
        (MepCdDevice Device, string Pin, CadPoint At)? best = null;
        // Keeps the nearest pin within reach, inclusive; on a tie the first found stays.
        double bestD = double.MaxValue;
        foreach (var (_, d) in drawing.Devices)
        {
            foreach (var (point, pin, _, _) in d.PinPoints)
            {
                // The distance ignores Z.
                double dist = new CadPoint(point.X - p.X, point.Y - p.Y, 0).Length;
                if (dist <= reach && dist < bestD)
                {
                    // For page arrows the arrow name is returned instead of a pin code, so callers
                    // see which continuation was hit.
                    best = (d, d.Kind == MepCdKind.PageArrow ? d.Tag : pin, point);
                    bestD = dist;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Distance from p to segment ab. The projection parameter is clamped to [0,1], and a
    /// zero-length segment measures to a. Example: p (5,3), a (0,0), b (10,0) gives t = 0.5 and
    /// distance 3; p (12,0) clamps to t = 1, distance 2.
    /// </summary>
    private static double ToSegment(CadPoint p, CadPoint a, CadPoint b)
    {
        var v = new CadPoint(b.X - a.X, b.Y - a.Y, 0);
        double len = v.X * v.X + v.Y * v.Y;
        double t = len < 1e-12 ? 0 : Math.Clamp(((p.X - a.X) * v.X + (p.Y - a.Y) * v.Y) / len, 0, 1);
        return (new CadPoint(a.X + v.X * t - p.X, a.Y + v.Y * t - p.Y, 0)).Length;
    }

    /// <summary>
    /// A point touches a path within 0.5 of any segment. A one-point path compares in 3D, and an
    /// empty path never touches.
    /// </summary>
    internal static bool Touches(CadPoint p, List<CadPoint> path)
    {
        for (int i = 0; i + 1 < path.Count; i++)
            if (ToSegment(p, path[i], path[i + 1]) <= 0.5) return true;
        // Single-point paths have no segments, so they are only matched here.
        return path.Count == 1 && (path[0] - p).Length3D <= 0.5;
    }

    /// <summary>Groups conductors touching each other or joined through terminals, page arrows and bridges into potentials.</summary>
    public static List<List<CadEntity>> Potentials(Drawing drawing)
    {
        // Union-find over wire indices. Find compresses paths by assigning while it recurses, and
        // Union hangs b's root under a's.
        var wires = drawing.Wires;
        var parent = Enumerable.Range(0, wires.Count).ToArray();
        int Find(int i) => parent[i] != i ? parent[i] = Find(parent[i]) : i;
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[b] = a; }
        for (int i = 0; i < wires.Count; i++)
            for (int j = i + 1; j < wires.Count; j++)
            {
                var a = wires[i].Points; var b = wires[j].Points;
                // Only wire ends are tested against the other wire. A wire ending on another's
                // middle joins it, but two wires crossing mid-span stay apart.
                if (Touches(a[0], b) || Touches(a[^1], b) || Touches(b[0], a) || Touches(b[^1], a))
                    Union(i, j);
            }
        // terminals join every conductor of their two connection points
        List<int> WiresAt(CadPoint p) => Enumerable.Range(0, wires.Count).Where(i => Touches(p, wires[i].Points)).ToList();
        foreach (var (_, d) in drawing.Devices.Where(d => d.Device.Kind == MepCdKind.Terminal))
        {
            // Wires at a terminal's top point are joined with those at its bottom point.
            var a = WiresAt(d.Top); var b = WiresAt(d.Bottom);
            foreach (int x in a)
                foreach (int y in b) Union(x, y);
        }
        // equal page arrows are one continuation across the sheet
        foreach (var group in drawing.Devices.Where(d => d.Device.Kind == MepCdKind.PageArrow)
            .GroupBy(d => d.Device.Tag, StringComparer.OrdinalIgnoreCase))
        {
            // All wires touching the top of any arrow with the same name (case-insensitive) are
            // united through the first one found.
            var arrows = group.SelectMany(d => WiresAt(d.Device.Top)).ToList();
            for (int i = 1; i < arrows.Count; i++)
                Union(arrows[0], arrows[i]);
        }
        // bridges tie their two terminals together
        foreach (var (_, b) in drawing.Bridges)
        {
            var from = drawing.Terminal(b.Strip, b.From); var to = drawing.Terminal(b.Strip, b.To);
            // A bridge naming a missing terminal is skipped here; Check reports it.
            if (from == null || to == null) continue;
            // Every wire at either point of both terminals ends up in one potential.
            var points = new[] { from.Top, from.Bottom, to.Top, to.Bottom }.SelectMany(WiresAt).ToList();
            for (int i = 1; i < points.Count; i++)
                Union(points[0], points[i]);
        }
        // Wires keep index order inside each group. Each group is ranked by the smallest key over
        // its wires: page of the wire's leftmost then topmost point, that point's X, then minus
        // the wire's highest Y. Tuples compare field by field.
        return Enumerable.Range(0, wires.Count).GroupBy(Find)
            .Select(g => g.Select(i => wires[i]).ToList())
            .OrderBy(g => g.Min(w =>
            {
                var first = w.Points.OrderBy(p => p.X).ThenByDescending(p => p.Y).First();
                return (drawing.PageAt(first)?.Number ?? int.MaxValue, Math.Round(first.X, 3),
                    -Math.Round(w.Points.Max(p => p.Y), 3));
            }))
            .ToList();
    }

    /// <summary>The name of each conductor's potential: numbered in order, or per page.</summary>
    public static Dictionary<CadEntity, string> Labels(Drawing drawing, bool byPage)
    {
        // Keys compare by reference, so entities with equal contents stay separate.
        var result = new Dictionary<CadEntity, string>(ReferenceEqualityComparer.Instance);
        var pageCount = new Dictionary<int, int>();
        int unnamed = 0;
        foreach (var group in Potentials(drawing))
        {
            string label;
            if (byPage)
            {
                // A potential belongs to the lowest page holding any of its wires' leftmost
                // points; an off-page potential uses 0.
                int page = group.Select(w => drawing.PageAt(w.Points.OrderBy(p => p.X)
                        .ThenByDescending(p => p.Y).First())?.Number ?? 0).Min();
                pageCount[page] = pageCount.TryGetValue(page, out int c) ? c + 1 : 1;
                // Per-page counters give names like "3.1" and "3.2" for the first two potentials
                // on page 3, in Potentials order.
                label = page + "." + pageCount[page];
            }
            else
                label = (++unnamed).ToString(CultureInfo.InvariantCulture);
            foreach (var w in group)
                result[w] = label;
        }

        return result;
    }

    public static CadEntity MakeBridge(CadDocument document, MepCdBridge bridge, MepCdDevice from, MepCdDevice to)
    {
        Layer(document, DeviceLayer, "7");
        // a line out to the right of both terminals and between them, a dot at each corner
        var a = new CadPoint(from.At.X + 6, from.At.Y, 0);
        var b = new CadPoint(to.At.X + 6, to.At.Y, 0);
        var parts = new List<CadEntity>
        {
            new() { Kind = EntityKind.Line, Points = [new CadPoint(from.At.X + 1.5, from.At.Y, 0), a] },
            new() { Kind = EntityKind.Line, Points = [a, b] },
            new() { Kind = EntityKind.Line, Points = [b, new CadPoint(to.At.X + 1.5, to.At.Y, 0)] },
            new() { Kind = EntityKind.Circle, Center = a, Radius = .6 },
            new() { Kind = EntityKind.Circle, Center = b, Radius = .6 }
        };
        // The base point is the corner beside the from terminal. The record matches the Bridge
        // reader.
        var block = Block(document, "BRIDGE", parts, a, DeviceLayer);
        CadXData.Set(document, block.Id, BridgeApp,
            [(1000, "VMCDB1"), (1000, bridge.Strip), (1000, bridge.From), (1000, bridge.To)]);
        return block;
    }

    /// <summary>The terminals a given one is bridged to on its strip.</summary>
    public static string BridgedTo(Drawing drawing, MepCdDevice terminal)
        => string.Join(", ", drawing.Bridges.Select(x => x.Bridge).Where(b =>
            b.Strip.Equals(terminal.Tag, StringComparison.OrdinalIgnoreCase) && (b.From == terminal.Pins || b.To == terminal.Pins))
            .Select(b => b.From == terminal.Pins ? b.To : b.From));

    /// <summary>Where a potential's name goes: next to the longest piece of a conductor, kept off the wire.</summary>
    public static (CadPoint At, double Rotation) LabelPlace(List<CadPoint> path)
    {
        // Picks the longest segment; ties keep the earlier one. Example: path (0,0), (0,20),
        // (5,20) picks the first segment (20 > 5), which is vertical, so the label goes to (-1.2,
        // 10) turned π/2.
        int piece = 0;
        for (int i = 1; i + 1 < path.Count; i++)
            if ((path[i + 1] - path[i]).Length3D > (path[piece + 1] - path[piece]).Length3D) piece = i;
        var a = path[piece];
        // A one-point path uses that point twice and counts as horizontal.
        var b = path.Count > 1 ? path[piece + 1] : a;
        bool vertical = Math.Abs(b.X - a.X) < Math.Abs(b.Y - a.Y);
        var middle = (a + b) * 0.5;
        return vertical ? (new CadPoint(middle.X - 1.2, middle.Y, 0), Math.PI / 2) : (new CadPoint(middle.X, middle.Y + 1.2, 0), 0);
    }

    /// <summary>The name of a device pin beside its marking, as on a terminal strip.</summary>
    public static string PinLabel(MepCdDevice device, string pin) => device.Kind == MepCdKind.Terminal || device.IsPlc
        ? device.Label : device.Kind == MepCdKind.PageArrow ? "→" + device.Tag : device.Tag + ":" + pin;

    /// <summary>The device pins at the two ends of a conductor.</summary>
    public static (string Toward, string Beyond) Ends(Drawing drawing, CadEntity wire)
    {
        // A pin within 0.6 of the wire end, or "–" when there is none.
        string At(CadPoint p) => PinAt(drawing, p, 0.6) is { } pin ? PinLabel(pin.Device, pin.Pin) : "–";
        return (At(wire.Points[0]), At(wire.Points[^1]));
    }

    /// <summary>Potential of a terminal: that of the first named conductor at either connection point.</summary>
    public static string PotentialOf(Drawing drawing, MepCdDevice terminal,
        IReadOnlyDictionary<CadEntity, string> labels)
        => drawing.Wires.Where(w => (Touches(terminal.Top, w.Points) || Touches(terminal.Bottom, w.Points))
            && labels.ContainsKey(w)).Select(w => labels[w]).FirstOrDefault() ?? "";

    /// <summary>What the conductor leaving a terminal's upper or lower connection point runs to.</summary>
    public static string Beyond(Drawing drawing, MepCdDevice terminal, bool upper)
        => Far(drawing, upper ? terminal.Top : terminal.Bottom);

    /// <summary>What the conductor leaving a connection point beyond the point itself leads to.</summary>
    public static string Far(Drawing drawing, CadPoint pin)
    {
        // For each wire at the pin, the far end is the last point when the first lies within 0.6
        // of the pin, otherwise the first point.
        foreach (var w in drawing.Wires.Where(w => Touches(pin, w.Points)))
        {
            var end = (w.Points[0] - pin).Length3D <= 0.6 ? w.Points[^1] : w.Points[0];
            // The pin found must lie more than 0.6 from the starting pin, so a wire looping back
            // to it is passed over. The first wire that qualifies gives the answer.
            if (PinAt(drawing, end, 0.6) is { } e && (e.At - pin).Length3D > 0.6)
                return PinLabel(e.Device, e.Pin);
        }

        return "–";
    }

    /// <summary>The PLC inputs and outputs and what is wired to them, as an I/O list.</summary>
    public static List<string[]> IoList(Drawing drawing, IReadOnlyDictionary<CadEntity, string> labels)
        => drawing.Devices.Select(d => d.Device).Where(d => d.IsPlc)
            .OrderBy(d => TagOrder(d.Tag)).ThenBy(d => d.Kind).ThenBy(d => Address(d.Pins))
            .Select(d =>
            {
                // Only the device's first connection point is followed for the wired target and
                // the potential.
                var pin = d.PinPoints.First().Point;
                string potential = drawing.Wires.Where(w => Touches(pin, w.Points) && labels.ContainsKey(w))
                    .Select(w => labels[w]).FirstOrDefault() ?? "";
                // Each row holds: PLC tag, address, direction, what the wire leads to, potential
                // name, and page.column.
                return new[] { d.Tag, d.Pins, d.Kind == MepCdKind.PlcInput ? "Input" : "Output",
                    Far(drawing, pin), potential, drawing.Where(d.At) };
            }).ToList();

    /// <summary>The potential names of a cable's conductors in core order, "?" where none is marked.</summary>
    public static List<string> CoresOf(Drawing drawing, MepCdCable cable, IReadOnlyDictionary<CadEntity, string> labels)
        => cable.Cores.Select(p => drawing.Wires.FirstOrDefault(w => Touches(p, w.Points)) is { } w
            && labels.TryGetValue(w, out var l) ? l : "?").ToList();

    public static string Csv(Drawing drawing, IReadOnlyDictionary<CadEntity, string> labels, CadDocument? document = null)
    {
        // Each wire's position in the flattened Potentials order, so the conductor section lists
        // wires grouped by potential.
        var order = Potentials(drawing).SelectMany(p => p).Select((w, i) => (w, i))
            .ToDictionary(x => x.w, x => x.i, ReferenceEqualityComparer.Instance);
        // Semicolon-separated sections. Each section header names the section in its first cell,
        // and each data row starts with an empty cell.
        var sb = new StringBuilder();
        sb.AppendLine("Pages;Number;Title;Circuit");
        foreach (var (_, page) in drawing.Pages)
            sb.AppendLine($";{page.Number};{page.Title};{page.Circuit}");
        sb.AppendLine("Devices;Tag;Kind;Pins;Place;Location");
        foreach (var (_, d) in drawing.Devices.Where(x => x.Device.Kind != MepCdKind.Terminal
            && x.Device.Kind != MepCdKind.PageArrow).OrderBy(x => x.Device.Tag, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Device.Pins))
            sb.AppendLine($";{d.Tag};{d.Kind};{d.Pins};{drawing.Where(d.At)};{drawing.LocationOf(d.At)}");
        sb.AppendLine("Terminals;Terminal;Potential;Inside;Outside;Place;Bridged to;Location");
        foreach (var (_, d) in drawing.Devices.Where(x => x.Device.Kind == MepCdKind.Terminal)
            .OrderBy(x => x.Device.Tag).ThenBy(x => int.TryParse(x.Device.Pins, out var n) ? n : 0))
            sb.AppendLine($";{d.Label};{PotentialOf(drawing, d, labels)};{Beyond(drawing, d, false)};{Beyond(drawing, d, true)};{drawing.Where(d.At)};{BridgedTo(drawing, d)};{drawing.LocationOf(d.At)}");
        sb.AppendLine("PLC I/O;PLC;Address;Kind;Connected to;Potential;Place");
        foreach (var line in IoList(drawing, labels))
            sb.AppendLine(";" + string.Join(";", line));
        sb.AppendLine("Conductors;Number;From;To;Place;Section;Colour");
        foreach (var w in drawing.Wires.OrderBy(w => order.TryGetValue(w, out var i) ? i : int.MaxValue))
        {
            var (a, b) = Ends(drawing, w);
            string section = "", color = "";
            // Without a document, section and colour stay empty.
            if (document != null) (section, color) = WireProps(document, w);
            sb.AppendLine($";{(labels.TryGetValue(w, out var label) ? label : "")};{a};{b};{drawing.Where(w.Points[0])};{section};{color}");
        }
        sb.AppendLine("Cables;Tag;Type;Cores;Potentials");
        foreach (var (_, cable) in drawing.Cables.OrderBy(k => k.Cable.Tag, StringComparer.OrdinalIgnoreCase))
            sb.AppendLine($";{cable.Tag};{cable.Type};{cable.Cores.Count};{string.Join(" ", CoresOf(drawing, cable, labels))}");
        return sb.ToString();
    }

    /// <summary>
    /// Keys accepted by Template, with display names.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name)> Templates = new[]
    {
        ("Dol", "Motor starter"),
        ("Contactor", "Contactor"),
    };

    /// <summary>
    /// The classified contents of one space as produced by Of, with lookups shared by the analysis
    /// methods.
    /// </summary>
    public sealed record Drawing(List<(CadEntity Entity, MepCdPage Page)> Pages,
        List<(CadEntity Entity, MepCdDevice Device)> Devices, List<CadEntity> Wires,
        List<(CadEntity Entity, MepCdCable Cable)> Cables, List<(CadEntity Entity, MepCdBridge Bridge)> Bridges,
        List<(CadEntity Entity, MepCdArea Area)> Areas)
    {
        /// <summary>The name of the smallest area holding a point, "" outside every area.</summary>
        public string LocationOf(CadPoint p) => Areas.Select(a => a.Area)
            .Where(a => a.Holds(p)).OrderBy(a => a.Size).FirstOrDefault()?.Name ?? "";

        /// <summary>A terminal of a strip by its number: strip X5, number 3.</summary>
        public MepCdDevice? Terminal(string strip, string number) => Devices.Select(d => d.Device)
            .FirstOrDefault(d => d.Kind == MepCdKind.Terminal
                && d.Tag.Equals(strip, StringComparison.OrdinalIgnoreCase) && d.Pins == number);

        /// <summary>The device a contact tag lives on: coil, breaker or overload relay.</summary>
        public MepCdKind? OwnerKind(string tag) => Devices.Select(d => d.Device)
            .Where(d => d.IsCoil || d.Kind is MepCdKind.Breaker or MepCdKind.Overload)
            .FirstOrDefault(d => d.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))?.Kind;

        /// <summary>
        /// The first page in list order whose Holds accepts the point; Of's sort makes that the
        /// lowest number when pages overlap.
        /// </summary>
        public MepCdPage? PageAt(CadPoint p) => Pages.Select(x => x.Page).FirstOrDefault(page => page.Holds(p));

        public string Where(CadPoint p)
        {
            var page = PageAt(p);
            // "?" off every page; otherwise the page number and column, such as "3.7".
            return page == null ? "?" : $"{page.Number}.{page.Column(p)}";
        }
    }
}
