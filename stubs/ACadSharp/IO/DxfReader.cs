// Replaces the outside DWG/DXF library (ACadSharp.IO), which no registry here serves.
// Reads ASCII DXF: header, classes, tables, blocks, entities and objects; keeps the file's handles.
using System.Text;
using ACadSharp.Blocks;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using static ACadSharp.IO.DxfSpec;

namespace ACadSharp.IO;

public sealed class DxfReader : CadReaderBase<DxfReaderConfiguration>
{
    private List<(int Code, string Value)> groups = [];
    private int position;
    private CadDocument document = null!;
    private readonly List<Action> fixups = [];
    private readonly List<(CadDictionary Dictionary, List<(string Name, ulong Handle)> Entries)> dictionaries = [];
    private readonly Dictionary<ulong, CadObject> read = [];

    public DxfReader(Stream stream, NotificationEventHandler? notification = null) : base(stream, notification) { }
    internal DxfReader(string path, NotificationEventHandler? notification = null) : this(File.OpenRead(path), notification) { }

    internal static CadDocument Read(Stream stream, NotificationEventHandler? notification = null)
    {
        using var reader = new DxfReader(stream, notification);
        return reader.Read();
    }
    internal static CadDocument Read(string path, NotificationEventHandler? notification = null) => Read(File.OpenRead(path), notification);

    /// <summary>Reads only the HEADER section.</summary>
    public CadHeader ReadHeader()
    {
        Tokenize();
        // A DXF without $ACADVER is the minimal R12 form.
        var header = new CadHeader { Version = ACadVersion.AC1009 };
        while (NextSection() is { } name)
        {
            if (name == "HEADER") { ReadHeader(header); return header; }
            SkipSection();
        }
        return header;
    }

    public override CadDocument Read()
    {
        Tokenize();
        document = new CadDocument(false);
        document.Header.Version = ACadVersion.AC1009;
        while (NextSection() is { } name)
        {
            switch (name)
            {
                case "HEADER": document.Header = ReadHeader(new CadHeader { Document = document, Version = ACadVersion.AC1009 }); break;
                case "CLASSES": ReadClasses(); break;
                case "TABLES": ReadTables(); break;
                case "BLOCKS": ReadEntities(true); break;
                case "ENTITIES": ReadEntities(false); break;
                case "OBJECTS": ReadObjects(); break;
                default: SkipSection(); break;
            }
        }
        foreach (var (dictionary, entries) in dictionaries)
            foreach (var (entry, handle) in entries)
                if (read.TryGetValue(handle, out var value) && value is NonGraphicalObject target && target.Owner is null && !dictionary.ContainsKey(entry) && target != dictionary)
                    dictionary.Add(entry, target);
        foreach (var fixup in fixups)
            try { fixup(); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or InvalidCastException) { Notify("A reference could not be restored: " + e.Message, NotificationType.Warning); }
        if (document.RootDictionary.TryGetEntry("DWGPROPS", out XRecord? properties)) ReadSummary(properties!);
        document.CreateDefaults();
        document.EndRead();
        return document;
    }

    /// <summary>The drawing properties kept in the DWGPROPS record of the root dictionary.</summary>
    private void ReadSummary(XRecord record)
    {
        var info = document.SummaryInfo ??= new CadSummaryInfo();
        foreach (var entry in record.Entries)
        {
            string text = entry.Value?.ToString() ?? "";
            switch (entry.Code)
            {
                case 2: info.Title = text; break; case 3: info.Subject = text; break; case 4: info.Author = text; break;
                case 6: info.Comments = text; break; case 7: info.Keywords = text; break; case 8: info.LastSavedBy = text; break;
                case 9: info.RevisionNumber = text; break; case 1 when text != "DWGPROPS COOKIE": info.HyperlinkBase = text; break;
                case >= 300 and <= 309 when text.IndexOf('=') is > 0 and var i: info.Properties[text[..i]] = text[(i + 1)..]; break;
            }
        }
    }

    // ---- groups ----

    private void Tokenize()
    {
        if (groups.Count > 0) { position = 0; return; }
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        // Binary DXF is refused here with NotSupportedException. ACadSharp's DxfReader reads
        // binary DXF as well as ASCII.
        if (bytes.Length >= 18 && Encoding.ASCII.GetString(bytes, 0, 18) == "AutoCAD Binary DXF")
            throw new NotSupportedException("Binary DXF is not supported by this build; save the drawing as ASCII DXF.");
        string text;
        // The bytes are decoded as UTF-8, or as Latin-1 when they are not valid UTF-8. The
        // $DWGCODEPAGE value read later is only stored and never used to decode. ACadSharp instead
        // decodes the text of older drawings by that code page.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        var lines = text.Split('\n');
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            string codeText = lines[i].Trim();
            if (codeText.Length == 0 && i + 2 >= lines.Length) break;
            if (!int.TryParse(codeText, out int code)) throw new InvalidDataException($"Invalid DXF group code \"{codeText}\" at line {i + 1}.");
            string value = lines[i + 1].TrimEnd('\r');
            if (value.Contains('^')) value = value.Replace("^J", "\n").Replace("^M", "\r").Replace("^I", "\t");
            if (value.Contains("\\U+")) value = System.Text.RegularExpressions.Regex.Replace(value, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            groups.Add((code, value));
            if (code == 0 && value.Trim() == "EOF") break;
        }
        position = 0;
    }

    private bool At(int code, string value) => position < groups.Count && groups[position].Code == code && groups[position].Value.Trim() == value;

    private string? NextSection()
    {
        while (position < groups.Count && !At(0, "SECTION")) { if (At(0, "EOF")) return null; position++; }
        if (position + 1 >= groups.Count) return null;
        position += 2;
        return groups[position - 1].Value.Trim();
    }

    private void SkipSection() { while (position < groups.Count && !At(0, "ENDSEC")) position++; position++; }

    /// <summary>The groups of the record at the current position (its 0 group included); moves past it.</summary>
    private List<(int Code, string Value)> Record()
    {
        int start = position++;
        while (position < groups.Count && groups[position].Code != 0) position++;
        return groups.GetRange(start, position - start);
    }

    // ---- header and classes ----

    private CadHeader ReadHeader(CadHeader header)
    {
        while (position < groups.Count && !At(0, "ENDSEC"))
        {
            if (groups[position].Code != 9) { position++; continue; }
            string name = groups[position++].Value.Trim();
            var values = new List<(int Code, string Value)>();
            while (position < groups.Count && groups[position].Code is not (9 or 0)) values.Add(groups[position++]);
            if (values.Count == 0) continue;
            // This stub keeps only $ACADVER, $DWGCODEPAGE, $HANDSEED and the names listed in
            // CadHeader.Variables, and skips any other header variable. ACadSharp reads its full
            // set of header variables.
            if (name == "$ACADVER") header.Version = Enum.TryParse<ACadVersion>(values[0].Value.Trim(), out var v) ? v : ACadVersion.Unknown;
            else if (name == "$DWGCODEPAGE") header.CodePage = values[0].Value.Trim();
            else if (name == "$HANDSEED") header.HandleSeed = ToHandle(values[0].Value);
            else if (CadHeader.Variables.FirstOrDefault(x => x.Name == name) is { Name: not null } variable)
            {
                var g = new Groups(values);
                object current = variable.Get(header);
                object? value = current switch
                {
                    XYZ => g.Has(10) ? new XYZ(g.D(10), g.D(20), g.D(30)) : null,
                    XY => g.Has(10) ? new XY(g.D(10), g.D(20)) : null,
                    double => g.D(values[0].Code),
                    bool => g.L(values[0].Code) != 0,
                    short => (short)g.L(values[0].Code),
                    string => values[0].Value.Trim(),
                    _ => null,
                };
                if (value is not null) variable.Set(header, value);
            }
        }
        position++;
        return header;
    }

    private void ReadClasses()
    {
        while (position < groups.Count && !At(0, "ENDSEC"))
        {
            if (!At(0, "CLASS")) { position++; continue; }
            var g = new Groups(Record());
            document.Classes.AddOrUpdate(new DxfClass
            {
                DxfName = g.S(1), CppClassName = g.S(2), ApplicationName = g.S(3), ProxyFlags = (ProxyFlags)g.L(90),
                InstanceCount = (int)g.L(91), WasZombie = g.L(280) != 0, ItemClassId = (short)(g.L(281) != 0 ? 0x1F2 : 0x1F3),
                ClassNumber = (short)(500 + document.Classes.Count), DwgVersion = document.Header.Version,
            });
        }
        position++;
    }

    // ---- tables ----

    private void ReadTables()
    {
        while (position < groups.Count && !At(0, "ENDSEC"))
        {
            if (!At(0, "TABLE")) { position++; continue; }
            var head = new Groups(Record());
            ITable? table = head.S(2).Trim() switch
            {
                "VPORT" => document.VPorts, "LTYPE" => document.LineTypes, "LAYER" => document.Layers, "STYLE" => document.TextStyles,
                "VIEW" => document.Views, "UCS" => document.UCSs, "APPID" => document.AppIds, "DIMSTYLE" => document.DimensionStyles,
                "BLOCK_RECORD" => document.BlockRecords, _ => null,
            };
            if (table is CadObject tableObject) { document.SetHandle(tableObject, head.Handle); Common(tableObject, head); }
            while (position < groups.Count && !At(0, "ENDTAB"))
            {
                var record = Record();
                var g = new Groups(record);
                string name = g.S(2);
                TableEntry? entry = record[0].Value.Trim() switch
                {
                    "VPORT" => new VPort(name), "LTYPE" => new LineType(name), "LAYER" => new Layer(name), "STYLE" => new TextStyle(name),
                    "VIEW" => new View(name), "UCS" => new UCS(name), "APPID" => new AppId(name), "DIMSTYLE" => new DimensionStyle(name),
                    "BLOCK_RECORD" => new BlockRecord(name), _ => null,
                };
                if (entry is null || table is null || table.Entries.Any(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                entry.Handle = g.Handle;
                Common(entry, g);
                Fields(entry, g);
                Extra(entry, g);
                table.AddEntry(entry);
            }
            position++;
        }
        position++;
    }

    // ---- entities ----

    private void ReadEntities(bool blocks)
    {
        BlockRecord? block = null;
        Entity? parent = null;
        while (position < groups.Count && !At(0, "ENDSEC"))
        {
            var record = Record();
            string type = record[0].Value.Trim();
            var g = new Groups(record);
            if (type == "BLOCK")
            {
                string name = g.S(2);
                // R12 names the layout blocks $MODEL_SPACE and $PAPER_SPACE.
                if (name.StartsWith('$') && name.EndsWith("_SPACE", StringComparison.OrdinalIgnoreCase)) name = "*" + name[1..];
                if (!document.BlockRecords.TryGetValue(name, out block))
                {
                    block = new BlockRecord(name);
                    document.BlockRecords.Add(block);
                }
                var begin = block!.BlockEntity;
                document.SetHandle(begin, g.Handle);
                begin.Flags = (BlockTypeFlags)g.L(70);
                begin.BasePoint = g.P(10);
                begin.XRefPath = g.S(1);
                begin.Comments = g.S(4);
                if (document.Layers.TryGetValue(g.S(8), out var layer)) begin.Layer = layer;
                continue;
            }
            if (type == "ENDBLK") { if (block is not null) document.SetHandle(block.BlockEnd, g.Handle); block = null; parent = null; continue; }
            if (type == "SEQEND")
            {
                var seqend = parent switch { Insert i => i.Seqend, Polyline2D p => p.Seqend, Polyline3D p => p.Seqend, PolyfaceMesh p => p.Seqend, PolygonMesh p => p.Seqend, _ => null };
                if (seqend is not null) { seqend.Handle = g.Handle; Common(seqend, g); }
                parent = null;
                continue;
            }
            if (type is "VERTEX" or "ATTRIB" && parent is not null)
            {
                switch (parent)
                {
                    case Insert insert when type == "ATTRIB": insert.Attributes.Add(Entity(new AttributeEntity(), g)); break;
                    case Polyline2D p: p.Vertices.Add(Entity(new Vertex2D(), g)); break;
                    case Polyline3D p: p.Vertices.Add(Entity(new Vertex3D(), g)); break;
                    case PolygonMesh p: p.Vertices.Add(Entity(new PolygonMeshVertex(), g)); break;
                    case PolyfaceMesh p when (g.L(70) & 64) != 0 || (g.L(70) & 128) == 0: p.Vertices.Add(Entity(new VertexFaceMesh(), g)); break;
                    case PolyfaceMesh p: p.Faces.Add(Entity(new VertexFaceRecord(), g)); break;
                }
                continue;
            }
            var entity = Create(type, g);
            if (entity is null)
            {
                Notify($"Entity not supported: {type} skipped", NotificationType.NotImplemented);
                parent = null;
                continue;
            }
            Entity(entity, g);
            parent = entity is Insert { } ins && g.L(66) != 0 || entity is Polyline2D or Polyline3D or PolyfaceMesh or PolygonMesh ? entity : null;
            var owner = blocks ? block : read.TryGetValue(g.Owner, out var o) && o is BlockRecord b ? b
                : g.L(67) != 0 ? PaperSpace() : ModelSpace();
            owner?.Entities.Add(entity);
        }
        position++;
    }

    private BlockRecord ModelSpace() => Space(BlockRecord.ModelSpaceName);
    private BlockRecord PaperSpace() => Space(BlockRecord.PaperSpaceName);
    private BlockRecord Space(string name)
    {
        if (!document.BlockRecords.TryGetValue(name, out var record)) document.BlockRecords.Add(record = new BlockRecord(name));
        return record;
    }

    private Entity? Create(string type, Groups g) => type switch
    {
        "LINE" => new Line(), "POINT" => new Point(), "CIRCLE" => new Circle(), "ARC" => new Arc(), "ELLIPSE" => new Ellipse(),
        "LWPOLYLINE" => new LwPolyline(),
        "POLYLINE" => (g.L(70) & 8) != 0 ? new Polyline3D() : (g.L(70) & 16) != 0 ? new PolygonMesh() : (g.L(70) & 64) != 0 ? new PolyfaceMesh() : new Polyline2D(),
        "SPLINE" => new Spline(), "HELIX" => new CadHelix(), "TEXT" => new TextEntity(), "ATTDEF" => new AttributeDefinition(), "MTEXT" => new MText(),
        "INSERT" => new Insert(), "ACAD_TABLE" => new TableEntity(), "SOLID" => new Solid(), "3DFACE" => new Face3D(), "RAY" => new Ray(), "XLINE" => new XLine(),
        "SHAPE" => new Shape(), "TOLERANCE" => new Tolerance(), "VIEWPORT" => new Viewport(), "MLINE" => new MLine(), "MESH" => new Mesh(),
        "LEADER" => new Leader(), "HATCH" => new Hatch(), "MULTILEADER" or "MLEADER" => new MultiLeader(), "IMAGE" => new RasterImage(), "WIPEOUT" => new Wipeout(),
        "PDFUNDERLAY" => new PdfUnderlay(), "OLE2FRAME" => new Ole2Frame(), "3DSOLID" => new Solid3D(), "REGION" => new Region(), "BODY" => new Body(),
        "LIGHT" => new CadLight(), "SECTIONOBJECT" => new CadSectionObject(), "ARC_DIMENSION" => new DimensionArc(),
        "EXTRUDEDSURFACE" or "LOFTEDSURFACE" or "REVOLVEDSURFACE" or "SWEPTSURFACE" or "PLANESURFACE" or "NURBSURFACE" => new CadSurface { Name = type },
        "DIMENSION" => (g.L(70) & 7) switch
        {
            0 => new DimensionLinear(), 1 => new DimensionAligned(), 2 => new DimensionAngular2Line(), 3 => new DimensionDiameter(),
            4 => new DimensionRadius(), 5 => new DimensionAngular3Pt(), _ => new DimensionOrdinate(),
        },
        "ACAD_PROXY_ENTITY" => Configuration.KeepUnknownEntities ? new ProxyEntity() : null,
        _ => Configuration.KeepUnknownEntities ? new UnknownEntity { DxfName = type } : null,
    };

    private T Entity<T>(T entity, Groups g) where T : Entity
    {
        entity.Handle = g.Handle;
        Common(entity, g);
        var common = g.Segment("AcDbEntity");
        if (document.Layers.TryGetValue(common.S(8, Layer.DefaultName), out var layer)) entity.Layer = layer;
        else if (common.S(8).Length > 0) { entity.Layer = new Layer(common.S(8)); document.Layers.Add(entity.Layer); }
        if (common.Has(6) && document.LineTypes.TryGetValue(common.S(6), out var lineType)) entity.LineType = lineType;
        entity.Color = common.Has(420) ? Color.FromTrueColor((int)common.L(420)) : common.Has(62) ? new Color((short)common.L(62)) : Color.ByLayer;
        if (common.Has(370)) entity.LineWeight = (LineWeightType)common.L(370);
        if (common.Has(48)) entity.LineTypeScale = common.D(48);
        entity.IsInvisible = common.L(60) != 0;
        if (common.Has(440)) entity.Transparency = Transparency.FromAlphaValue((int)common.L(440));
        if (common.Has(347)) { ulong h = ToHandle(common.S(347)); fixups.Add(() => entity.Material = document.GetCadObject<Material>(h)); }
        if (entity is UnknownEntity unknown) unknown.Codes = g.Body.Where(x => !common.List.Contains(x)).ToList();
        else Fields(entity, g);
        Extra(entity, g);
        if (entity is Dimension d) d.IsTextUserDefinedLocation = (g.L(70) & 128) != 0;
        return entity;
    }

    // ---- objects ----

    private void ReadObjects()
    {
        bool first = true;
        while (position < groups.Count && !At(0, "ENDSEC"))
        {
            var record = Record();
            string type = record[0].Value.Trim();
            var g = new Groups(record);
            NonGraphicalObject o = type switch
            {
                "DICTIONARY" or "ACDBDICTIONARYWDFLT" when first => document.RootDictionary,
                "DICTIONARY" => new CadDictionary(), "ACDBDICTIONARYWDFLT" => new CadDictionaryWithDefault(), "ACDBPLACEHOLDER" => new PlaceHolder(), "XRECORD" => new XRecord(), "DICTIONARYVAR" => new DictionaryVariable(),
                "LAYOUT" => new Layout(), "PLOTSETTINGS" => new PlotSettings(), "GROUP" => new Group(), "MLINESTYLE" => new MLineStyle(""),
                "MLEADERSTYLE" => new MultiLeaderStyle(""), "MATERIAL" => new Material(""), "IMAGEDEF" => new ImageDefinition(),
                "PDFDEFINITION" => new PdfUnderlayDefinition(), "SCALE" => new Scale(), "TABLESTYLE" => new TableStyle(),
                "SORTENTSTABLE" => new SortEntitiesTable(), "WIPEOUTVARIABLES" => new WipeoutVariables(), "VISUALSTYLE" => new VisualStyle(),
                "SPATIAL_FILTER" => new SpatialFilter(), _ => new UnknownObject(type),
            };
            if (first) { document.SetHandle(o, g.Handle); first = false; }
            else o.Handle = g.Handle;
            Common(o, g);
            if (o is UnknownObject or VisualStyle or SpatialFilter) o.Raw = g.Body.Where(x => !g.Head.Contains(x)).ToList();
            else Fields(o, g);
            Extra(o, g);
        }
        position++;
    }

    // ---- shared parts ----

    /// <summary>Handle, reactors, extension dictionary, owner and extended data.</summary>
    private void Common(CadObject o, Groups g)
    {
        if (o.Handle != 0) read[o.Handle] = o;
        foreach (ulong reactor in g.Reactors) fixups.Add(() => { if (document.GetCadObject(reactor) is { } r) o.AddReactor(r); });
        if (g.XDictionary != 0)
        {
            ulong xd = g.XDictionary;
            fixups.Insert(0, () => { if (read.TryGetValue(xd, out var d) && d is CadDictionary dictionary && dictionary.Owner is null) o.SetXDictionary(dictionary); });
        }
        string? app = null; var records = new List<ExtendedDataRecord>();
        void Flush()
        {
            if (app is null) return;
            var appId = document.AppIds.TryGetValue(app, out var known) ? known : new AppId(app);
            if (!o.ExtendedData.ContainsKeyName(app)) o.ExtendedData.Add(appId, records.ToList());
            records.Clear();
        }
        var x = g.XData;
        for (int i = 0; i < x.Count; i++)
        {
            var (code, value) = x[i];
            XYZ Point() => new(ToDouble(value), Next(code + 10), Next(code + 20));
            double Next(int c) { if (i + 1 < x.Count && x[i + 1].Code == c) return ToDouble(x[++i].Value); return 0; }
            ExtendedDataRecord? r = code switch
            {
                1001 => null,
                1000 => new ExtendedDataString(value),
                1002 => value.Trim() == "}" ? ExtendedDataControlString.Close : ExtendedDataControlString.Open,
                1003 => new ExtendedDataLayer(document.Layers.TryGetValue(value, out var l) ? l.Handle : 0),
                1004 => new ExtendedDataBinaryChunk(Convert.FromHexString(value.Trim())),
                1005 => new ExtendedDataHandle(ToHandle(value)),
                1010 => new ExtendedDataCoordinate(Point()),
                1011 => new ExtendedDataWorldCoordinate(Point()),
                1012 => new ExtendedDataDisplacement(Point()),
                1013 => new ExtendedDataDirection(Point()),
                1040 => new ExtendedDataReal(ToDouble(value)),
                1041 => new ExtendedDataDistance(ToDouble(value)),
                1042 => new ExtendedDataScale(ToDouble(value)),
                1070 => new ExtendedDataInteger16((short)ToLong(value)),
                1071 => new ExtendedDataInteger32((int)ToLong(value)),
                _ => new ExtendedDataString(value),
            };
            if (code == 1001) { Flush(); app = value.Trim(); }
            else if (r is not null) records.Add(r);
        }
        Flush();
    }

    /// <summary>Reads the fields of the object's layout, each from its subclass.</summary>
    private void Fields(CadObject o, Groups all)
    {
        Groups g = all;
        foreach (var f in For(o.GetType()))
        {
            if (f.Code == 100) { g = all.Segment(f.Marker!); if (o is MultiLeader) g = g.WithoutContext(); continue; }
            if (f.Member is null || !g.Has(f.Code)) continue;
            var type = f.Type!;
            int code = f.Code;
            object? value;
            if (type == typeof(XYZ)) value = new XYZ(g.D(code), g.D(code + 10), g.D(code + 20));
            else if (type == typeof(XY)) value = new XY(g.D(code), g.D(code + 10));
            else if (type == typeof(double)) value = f.Degrees ? g.D(code) * Math.PI / 180 : g.D(code);
            else if (type == typeof(string)) value = g.S(code);
            else if (type == typeof(bool)) value = g.L(code) != 0;
            else if (type == typeof(char)) value = (char)g.L(code);
            else if (type == typeof(ulong)) value = ToHandle(g.S(code));
            else if (type.IsEnum) value = Enum.ToObject(type, g.L(code));
            else if (type.IsPrimitive) value = Convert.ChangeType(g.L(code), type, Inv);
            else if (type == typeof(Color)) value = code is >= 90 and <= 99 ? RawColor((int)g.L(code)) : g.Has(420 + code - 62) ? Color.FromTrueColor((int)g.L(420 + code - 62)) : new Color((short)g.L(code));
            else if (type == typeof(PaperMargin)) value = new PaperMargin(g.D(code), g.D(code + 1), g.D(code + 2), g.D(code + 3));
            else if (typeof(CadObject).IsAssignableFrom(type))
            {
                bool byHandle = code is >= 320 and <= 369 or >= 390 and <= 399;
                string text = g.S(code);
                fixups.Add(() =>
                {
                    object? target = byHandle ? document.GetCadObject(ToHandle(text)) : Named(type, text);
                    if (target is not null && type.IsInstanceOfType(target)) f.Set(o, target);
                });
                continue;
            }
            else continue;
            f.Set(o, value);
        }
    }

    private static Color RawColor(int raw) => (raw >> 24 & 0xFF) switch
    {
        0xC2 => Color.FromTrueColor(raw & 0xFFFFFF), 0xC3 => new Color((short)(raw & 0xFF)), 0xC1 => Color.ByBlock, _ => Color.ByLayer,
    };

    private object? Named(Type type, string name) =>
        type == typeof(TextStyle) ? Find(document.TextStyles, name) : type == typeof(Layer) ? Find(document.Layers, name)
        : type == typeof(LineType) ? Find(document.LineTypes, name) : type == typeof(DimensionStyle) ? Find(document.DimensionStyles, name)
        : type == typeof(BlockRecord) ? Find(document.BlockRecords, name) : null;
    private static T? Find<T>(Table<T> table, string name) where T : TableEntry => table.TryGetValue(name, out var e) ? e : null;

    private void Extra(CadObject o, Groups all)
    {
        switch (o)
        {
            case LwPolyline p:
            {
                var g = all.Segment("AcDbPolyline");
                p.IsClosed = (g.L(70) & 1) != 0;
                p.ConstantWidth = g.D(43); p.Elevation = g.D(38); p.Thickness = g.D(39);
                LwPolyline.Vertex? v = null;
                foreach (var (code, value) in g.List)
                    switch (code)
                    {
                        case 10: p.Vertices.Add(v = new LwPolyline.Vertex(new XY(ToDouble(value), 0))); break;
                        case 20 when v is not null: v.Location = new XY(v.Location.X, ToDouble(value)); break;
                        case 40 when v is not null: v.StartWidth = ToDouble(value); break;
                        case 41 when v is not null: v.EndWidth = ToDouble(value); break;
                        case 42 when v is not null: v.Bulge = ToDouble(value); break;
                    }
                break;
            }
            case IOldPolyline polyline:
            {
                polyline.Flags = (PolylineFlags)(all.L(70) & ~(8 | 16 | 64));
                if (o is Polyline2D p2) p2.Elevation = all.D(30);
                break;
            }
            case Spline s:
            {
                var g = all.Segment("AcDbSpline");
                if (g.Has(42)) s.KnotTolerance = g.D(42);
                if (g.Has(43)) s.ControlPointTolerance = g.D(43);
                if (g.Has(44)) s.FitTolerance = g.D(44);
                if (g.Has(12)) s.StartTangent = g.P(12);
                if (g.Has(13)) s.EndTangent = g.P(13);
                s.Knots = g.All(40).ToList();
                s.Weights = g.All(41).ToList();
                s.ControlPoints = g.Points(10);
                s.FitPoints = g.Points(11);
                break;
            }
            case MText m:
            {
                var g = all.Segment("AcDbMText");
                m.Value = string.Concat(g.List.Where(x => x.Code == 3).Select(x => x.Value)) + g.S(1);
                if (g.Has(90)) m.BackgroundFillFlags = (BackgroundFillFlags)g.L(90);
                if (g.Has(63)) m.BackgroundColor = g.Has(421) ? Color.FromTrueColor((int)g.L(421)) : new Color((short)g.L(63));
                if (g.Has(45)) m.BackgroundScale = g.D(45);
                if (g.Has(75))
                {
                    var c = m.ColumnData;
                    c.ColumnType = (ColumnType)g.L(75); c.ColumnCount = (int)g.L(76); c.FlowReversed = g.L(78) != 0; c.AutoHeight = g.L(79) != 0;
                    c.Width = g.D(48); c.Gutter = g.D(49); c.Heights.AddRange(g.All(50));
                }
                else if (g.Has(50) && !g.Has(11)) m.Rotation = g.D(50) * Math.PI / 180;
                break;
            }
            case TableEntity t:
            {
                var g = all.Segment("AcDbTable");
                var heights = g.All(141).ToList(); var widths = g.All(142).ToList();
                foreach (var w in widths) t.Columns.Add(new TableEntity.Column { Width = w });
                var cells = new List<TableEntity.Cell>();
                var spans = new List<(bool Merged, int Columns, int Rows)>();
                foreach (var (code, value) in g.List)
                {
                    if (code == 171) { cells.Add(new TableEntity.Cell { Type = (short)ToLong(value) }); spans.Add((false, 1, 1)); }
                    else if (cells.Count == 0) continue;
                    else if (code == 1) cells[^1].Content.CadValue.Value = cells[^1].Content.CadValue.FormattedValue = value;
                    else if (code == 173) spans[^1] = (ToLong(value) != 0, spans[^1].Columns, spans[^1].Rows);
                    else if (code == 175) spans[^1] = (spans[^1].Merged, (int)ToLong(value), spans[^1].Rows);
                    else if (code == 176) spans[^1] = (spans[^1].Merged, spans[^1].Columns, (int)ToLong(value));
                }
                for (int i = 0; i < spans.Count && widths.Count > 0; i++)
                    if (spans[i].Merged && (spans[i].Columns > 1 || spans[i].Rows > 1))
                        t.MergedCellRanges.Add(new TableEntity.CellRange
                        {
                            TopRowIndex = i / widths.Count, LeftColumnIndex = i % widths.Count,
                            BottomRowIndex = i / widths.Count + spans[i].Rows - 1, RightColumnIndex = i % widths.Count + spans[i].Columns - 1,
                        });
                for (int r = 0; r < heights.Count; r++)
                {
                    var row = new TableEntity.Row { Height = heights[r] };
                    row.Cells.AddRange(cells.Skip(r * widths.Count).Take(widths.Count));
                    t.Rows.Add(row);
                }
                break;
            }
            case Viewport v:
                foreach (var h in all.Segment("AcDbViewport").All331())
                    fixups.Add(() => { if (document.GetCadObject<Layer>(h) is { } layer) v.FrozenLayers.Add(layer); });
                break;
            case MLine m:
            {
                var g = all.Segment("AcDbMline");
                string styleName = g.S(2);
                fixups.Add(() => { if (m.Style is null && document.MLineStyles.TryGet(styleName, out var style)) m.Style = style; });
                MLine.Vertex? v = null; MLine.Vertex.Segment? s = null; int pending = 0; bool fill = false;
                var list = g.List;
                for (int i = 0; i < list.Count; i++)
                {
                    var (code, value) = list[i];
                    XYZ Pt() => new(ToDouble(value), ToDouble(list[i + 1].Value), i + 2 < list.Count && list[i + 2].Code == code + 20 ? ToDouble(list[i + 2].Value) : 0);
                    switch (code)
                    {
                        case 11: m.Vertices.Add(v = new MLine.Vertex { Position = Pt() }); break;
                        case 12 when v is not null: v.Direction = Pt(); break;
                        case 13 when v is not null: v.Miter = Pt(); break;
                        case 74 when v is not null: v.Segments.Add(s = new MLine.Vertex.Segment()); pending = (int)ToLong(value); fill = false; break;
                        case 75 when s is not null: pending = (int)ToLong(value); fill = true; break;
                        case 41 when s is not null && pending > 0 && !fill: s.Parameters.Add(ToDouble(value)); pending--; break;
                        case 42 when s is not null && pending > 0 && fill: s.AreaFillParameters.Add(ToDouble(value)); pending--; break;
                    }
                }
                break;
            }
            case Mesh m:
            {
                var list = all.Segment("AcDbSubDMesh").List;
                int i = list.FindIndex(x => x.Code == 92);
                if (i < 0) break;
                int count = (int)ToLong(list[i++].Value);
                for (int k = 0; k < count && i + 2 < list.Count; k++, i += 3) m.Vertices.Add(new XYZ(ToDouble(list[i].Value), ToDouble(list[i + 1].Value), ToDouble(list[i + 2].Value)));
                if (i < list.Count && list[i].Code == 93)
                {
                    int size = (int)ToLong(list[i++].Value), end = i + size;
                    while (i < end && i < list.Count)
                    {
                        int n = (int)ToLong(list[i++].Value);
                        m.Faces.Add([.. list.Skip(i).Take(n).Select(x => (int)ToLong(x.Value))]);
                        i += n;
                    }
                }
                if (i < list.Count && list[i].Code == 94)
                {
                    int edges = (int)ToLong(list[i++].Value);
                    for (int k = 0; k < edges && i + 1 < list.Count; k++, i += 2) m.Edges.Add(new Mesh.Edge((int)ToLong(list[i].Value), (int)ToLong(list[i + 1].Value)));
                }
                if (i < list.Count && list[i].Code == 95)
                {
                    int creases = (int)ToLong(list[i++].Value);
                    for (int k = 0; k < creases && k < m.Edges.Count && i < list.Count; k++, i++) m.Edges[k].Crease = ToDouble(list[i].Value);
                }
                break;
            }
            case Leader l: l.Vertices.AddRange(all.Segment("AcDbLeader").Points(10)); break;
            case Hatch h: ReadHatch(h, all.Segment("AcDbHatch")); break;
            case CadWipeoutBase w: w.ClipBoundaryVertices.AddRange(all.Segment("AcDbRasterImage").Points(14).Select(p => new XY(p.X, p.Y))); break;
            case PdfUnderlay u: u.ClipBoundaryVertices.AddRange(all.Segment("AcDbUnderlayReference").Points(11).Select(p => new XY(p.X, p.Y))); break;
            case Ole2Frame f: f.BinaryData = Convert.FromHexString(string.Concat(all.List.Where(x => x.Code == 310).Select(x => x.Value.Trim()))); break;
            case ModelerGeometry mg:
            {
                var g = all.Segment("AcDbModelerGeometry");
                mg.AcisLines = g.List.Where(x => x.Code is 1 or 3).Select(x => x.Value).ToList();
                // DXF keeps SAT text with each character c other than a space stored as 159 - c.
                mg.AcisData = Encoding.UTF8.GetBytes(string.Join("\n", mg.AcisLines.Select(l => string.Concat(l.Select(c => c == ' ' ? ' ' : (char)(159 - c))))));
                break;
            }
            case CadSectionObject s:
            {
                var g = all.Segment("AcDbSection");
                s.Vertices.AddRange(g.Points(11)); s.BackLineVertices.AddRange(g.Points(12)); s.DataRead = true;
                break;
            }
            case CadLight light: light.DataRead = true; break;
            case TextEntity text when text.GetType() == typeof(TextEntity):
                text.VerticalAlignment = (TextVerticalAlignmentType)all.Segment("AcDbText").L(73);
                break;
            case Shape shape:
                // SHAPE names its glyph only; the glyph is looked up in the shape files of the text styles.
                shape.ShapeStyle = document.TextStyles.FirstOrDefault(s => s.IsShapeFile);
                if (ushort.TryParse(shape.ShapeName, out var glyph)) shape.ShapeIndex = glyph;
                break;
            case MultiLeader m: ReadContext(m, all.Segment("AcDbMLeader")); break;
            case CadDictionary d:
            {
                var g = all.Segment("AcDbDictionary");
                var entries = new List<(string, ulong)>();
                string? name = null;
                foreach (var (code, value) in g.List)
                    if (code == 3) name = value;
                    else if (code is 350 or 360 && name is not null) { entries.Add((name, ToHandle(value))); name = null; }
                dictionaries.Add((d, entries));
                break;
            }
            case XRecord x:
            {
                var list = all.Segment("AcDbXrecord").List;
                int start = list.Count > 0 && list[0].Code == 280 ? 1 : 0;
                for (int i = start; i < list.Count; i++)
                {
                    var (code, value) = list[i];
                    if (code is >= 10 and <= 18 or >= 1010 and <= 1013 && i + 1 < list.Count && list[i + 1].Code == code + 10)
                    {
                        double z = i + 2 < list.Count && list[i + 2].Code == code + 20 ? ToDouble(list[i + 2].Value) : 0;
                        x.Entries.Add(new XRecord.Entry(code, new XYZ(ToDouble(value), ToDouble(list[i + 1].Value), z)));
                        i += list[Math.Min(i + 2, list.Count - 1)].Code == code + 20 ? 2 : 1;
                    }
                    else x.Entries.Add(new XRecord.Entry(code, Typed(code, value)));
                }
                break;
            }
            case Layout layout:
            {
                ulong h = ToHandle(all.Segment("AcDbLayout").S(330));
                fixups.Add(() => { if (document.GetCadObject<BlockRecord>(h) is { } b) { layout.AssociatedBlock = b; b.Layout = layout; } });
                break;
            }
            case Group group:
                foreach (var h in all.Segment("AcDbGroup").List.Where(x => x.Code == 340).Select(x => ToHandle(x.Value)).ToList())
                    fixups.Add(() => { if (document.GetCadObject<Entity>(h) is { } e) group.Add(e); });
                break;
            case MLineStyle s:
            {
                MLineStyle.Element? e = null;
                foreach (var (code, value) in all.Segment("AcDbMlineStyle").List.SkipWhile(x => x.Code != 71))
                    switch (code)
                    {
                        case 49: s.AddElement(e = new MLineStyle.Element { Offset = ToDouble(value) }); break;
                        case 62 when e is not null: e.Color = new Color((short)ToLong(value)); break;
                        case 420 when e is not null: e.Color = Color.FromTrueColor((int)ToLong(value)); break;
                        case 6 when e is not null: var element = e; fixups.Add(() => element.LineType = Find(document.LineTypes, value)); break;
                    }
                break;
            }
            case TableStyle t:
            {
                var styles = new[] { t.DataCellStyle, t.HeaderCellStyle, t.TitleCellStyle };
                int index = -1;
                foreach (var (code, value) in all.Segment("AcDbTableStyle").List)
                {
                    if (code == 7 && ++index < 3) { var style = styles[index]; fixups.Add(() => style.TextStyle = Find(document.TextStyles, value)); }
                    else if (code == 140 && index is >= 0 and < 3) styles[index].TextHeight = ToDouble(value);
                    else if (code == 170 && index is >= 0 and < 3) styles[index].CellAlignment = (TableStyle.CellAlignmentType)ToLong(value);
                }
                break;
            }
            case SortEntitiesTable s:
            {
                var list = all.Segment("AcDbSortentsTable").List;
                for (int i = 0; i + 1 < list.Count; i++)
                    if (list[i].Code == 331 && list[i + 1].Code == 5)
                    {
                        ulong e = ToHandle(list[i].Value), sort = ToHandle(list[i + 1].Value);
                        fixups.Add(() => { if (document.GetCadObject<Entity>(e) is { } entity) s.Add(entity, sort); });
                    }
                break;
            }
            case Layer l:
            {
                var g = all.Segment("AcDbLayerTableRecord");
                short color = (short)g.L(62, 7);
                l.IsOn = color >= 0;
                l.Color = g.Has(420) ? Color.FromTrueColor((int)g.L(420)) : new Color(Math.Abs(color));
                if (!g.Has(6) || !document.LineTypes.TryGetValue(g.S(6), out var lineType)) l.LineType = document.LineTypes.TryGetValue(LineType.ContinuousName, out var c) ? c : LineType.Continuous;
                else l.LineType = lineType;
                break;
            }
            case LineType t:
                foreach (var length in all.Segment("AcDbLinetypeTableRecord").All(49)) t.AddSegment(new LineType.Segment { Length = length });
                break;
        }
    }

    private void ReadHatch(Hatch h, Groups g)
    {
        var list = g.List;
        int i = 0;
        double D() => ToDouble(list[i++].Value);
        long L() => ToLong(list[i++].Value);
        bool Is(int code) => i < list.Count && list[i].Code == code;
        XY Pt() { double x = D(); double y = Is(20) || Is(21) ? D() : 0; return new XY(x, y); }
        h.IsSolid = g.L(70) != 0;
        h.IsAssociative = g.L(71) != 0;
        h.Elevation = g.D(30);
        if (g.Has(210)) h.Normal = g.P(210);
        string pattern = g.S(2);
        while (i < list.Count && list[i].Code != 91) i++;
        int paths = i < list.Count ? (int)L() : 0;
        for (int p = 0; p < paths && i < list.Count; p++)
        {
            while (i < list.Count && list[i].Code != 92) i++;
            if (i >= list.Count) break;
            int flags = (int)L();
            var path = new Hatch.BoundaryPath { Flags = (BoundaryPathFlags)(flags & ~2) };
            if ((flags & 2) != 0)
            {
                bool bulge = Is(72) && L() != 0;
                bool closed = Is(73) && L() != 0;
                int n = Is(93) ? (int)L() : 0;
                var vertices = new List<XYZ>();
                for (int k = 0; k < n && Is(10); k++)
                {
                    XY v = Pt();
                    vertices.Add(new XYZ(v.X, v.Y, Is(42) ? D() : 0));
                }
                path.Edges.Add(new Hatch.BoundaryPath.Polyline(vertices, closed));
            }
            else
            {
                int n = Is(93) ? (int)L() : 0;
                for (int k = 0; k < n && Is(72); k++)
                {
                    long type = L();
                    switch (type)
                    {
                        case 1: path.Edges.Add(new Hatch.BoundaryPath.Line { Start = Pt(), End = Pt() }); break;
                        case 2:
                            var arc = new Hatch.BoundaryPath.Arc { Center = Pt(), Radius = D(), StartAngle = D() * Math.PI / 180, EndAngle = D() * Math.PI / 180 };
                            arc.CounterClockWise = !Is(73) || L() != 0;
                            path.Edges.Add(arc); break;
                        case 3:
                            var ellipse = new Hatch.BoundaryPath.Ellipse { Center = Pt(), MajorAxisEndPoint = Pt(), RadiusRatio = D(), StartAngle = D() * Math.PI / 180, EndAngle = D() * Math.PI / 180 };
                            ellipse.CounterClockWise = !Is(73) || L() != 0;
                            path.Edges.Add(ellipse); break;
                        case 4:
                            var spline = new Hatch.BoundaryPath.Spline { Degree = (int)L() };
                            spline.IsRational = Is(73) && L() != 0;
                            spline.IsPeriodic = Is(74) && L() != 0;
                            int knots = Is(95) ? (int)L() : 0, controls = Is(96) ? (int)L() : 0;
                            for (int q = 0; q < knots && Is(40); q++) spline.Knots.Add(D());
                            for (int q = 0; q < controls && Is(10); q++) { var c = Pt(); spline.ControlPoints.Add(new XYZ(c.X, c.Y, Is(42) ? D() : 1)); }
                            if (Is(97)) { int fits = (int)L(); for (int q = 0; q < fits && Is(11); q++) spline.FitPoints.Add(Pt()); }
                            while (Is(12) || Is(22) || Is(13) || Is(23)) i++;
                            path.Edges.Add(spline); break;
                    }
                }
            }
            if (Is(97))
            {
                int links = (int)L();
                for (int k = 0; k < links && Is(330); k++)
                {
                    ulong handle = ToHandle(list[i++].Value);
                    fixups.Add(() => { if (document.GetCadObject<Entity>(handle) is { } e) path.Entities.Add(e); });
                }
            }
            h.Paths.Add(path);
        }
        var rest = new Groups(list.Skip(i).ToList());
        h.Style = (HatchStyleType)rest.L(75);
        h.PatternType = (HatchPatternType)rest.L(76, 1);
        h.PatternAngle = rest.D(52) * Math.PI / 180;
        h.PatternScale = rest.Has(41) ? rest.D(41) : 1;
        h.IsDouble = rest.L(77) != 0;
        h.PixelSize = rest.D(47);
        h.Pattern = new HatchPattern(pattern);
        var rl = rest.List;
        for (int k = 0; k < rl.Count; k++)
        {
            if (rl[k].Code == 53)
            {
                var line = new HatchPattern.Line { Angle = ToDouble(rl[k].Value) * Math.PI / 180 };
                double V(int code) => k + 1 < rl.Count && rl[k + 1].Code == code ? ToDouble(rl[++k].Value) : 0;
                double bx = V(43), by = V(44), ox = V(45), oy = V(46);
                line.BasePoint = new XY(bx, by); line.Offset = new XY(ox, oy);
                if (k + 1 < rl.Count && rl[k + 1].Code == 79) { int n = (int)ToLong(rl[++k].Value); for (int q = 0; q < n && k + 1 < rl.Count && rl[k + 1].Code == 49; q++) line.DashLengths.Add(ToDouble(rl[++k].Value)); }
                h.Pattern.Lines.Add(line);
            }
            else if (rl[k].Code == 98)
            {
                int n = (int)ToLong(rl[k].Value);
                for (int q = 0; q < n && k + 2 < rl.Count && rl[k + 1].Code == 10; q++, k += 2) h.SeedPoints.Add(new XY(ToDouble(rl[k + 1].Value), ToDouble(rl[k + 2].Value)));
            }
            else if (rl[k].Code == 450)
            {
                var gradient = new HatchGradientPattern(rest.S(470)) { Enabled = ToLong(rl[k].Value) != 0, IsSingleColorGradient = rest.L(452) != 0, Angle = rest.D(460), Shift = rest.D(461), ColorTint = rest.D(462) };
                for (int q = k; q < rl.Count; q++)
                    if (rl[q].Code == 463) gradient.Colors.Add(new GradientColor { Value = ToDouble(rl[q].Value) });
                    else if (rl[q].Code == 421 && gradient.Colors.Count > 0) gradient.Colors[^1].Color = Color.FromTrueColor((int)ToLong(rl[q].Value));
                    else if (rl[q].Code == 63 && gradient.Colors.Count > 0) gradient.Colors[^1].Color = new Color((short)ToLong(rl[q].Value));
                h.GradientColor = gradient;
                break;
            }
        }
    }

    private void ReadContext(MultiLeader m, Groups g)
    {
        var list = g.List;
        int start = list.FindIndex(x => x.Code == 300), end = list.FindLastIndex(x => x.Code == 301);
        if (start < 0 || end < start) return;
        var c = m.ContextData;
        var body = list.GetRange(start + 1, end - start - 1);
        MultiLeaderObjectContextData.LeaderRoot? root = null; MultiLeaderObjectContextData.LeaderLine? line = null;
        var top = new List<(int Code, string Value)>();
        for (int i = 0; i < body.Count; i++)
        {
            var (code, value) = body[i];
            XYZ Pt() { double x = ToDouble(value), y = i + 1 < body.Count && body[i + 1].Code == code + 10 ? ToDouble(body[++i].Value) : 0, z = i + 1 < body.Count && body[i + 1].Code == code + 20 ? ToDouble(body[++i].Value) : 0; return new(x, y, z); }
            if (code == 302) { c.LeaderRoots.Add(root = new MultiLeaderObjectContextData.LeaderRoot()); continue; }
            if (code == 304 && value.StartsWith("LEADER_LINE") && root is not null) { root.Lines.Add(line = new MultiLeaderObjectContextData.LeaderLine()); continue; }
            if (code == 305) { line = null; continue; }
            if (code == 303) { root = null; continue; }
            if (line is not null)
            {
                if (code == 10) line.Points.Add(Pt());
                else if (code == 91) line.Index = (int)ToLong(value);
                else if (code == 170) line.PathType = (MultiLeaderPathType)ToLong(value);
                else if (code == 92) line.LineColor = RawColor((int)ToLong(value));
                else if (code == 171) line.LineWeight = (LineWeightType)ToLong(value);
            }
            else if (root is not null)
            {
                if (code == 10) root.ConnectionPoint = Pt();
                else if (code == 11) root.Direction = Pt();
                else if (code == 90) root.LeaderIndex = (int)ToLong(value);
                else if (code == 40) root.LandingDistance = ToDouble(value);
                else if (code == 271) root.TextAttachmentDirection = (TextAttachmentDirectionType)ToLong(value);
            }
            else if (code is 10 or 11 or 12 or 13 or 110 or 111 or 112)
            {
                var p = Pt();
                switch (code)
                {
                    case 10: c.ContentBasePoint = p; break; case 11: c.TextNormal = p; break; case 12: c.TextLocation = p; break;
                    case 13: c.Direction = p; break; case 110: c.BasePoint = p; break; case 111: c.BaseDirection = p; break; case 112: c.BaseVertical = p; break;
                }
            }
            else top.Add((code, value));
        }
        var t = new Groups(top);
        c.ScaleFactor = t.D(40, 1); c.TextHeight = t.D(41, c.TextHeight); c.ArrowheadSize = t.D(140, c.ArrowheadSize); c.LandingGap = t.D(145, c.LandingGap);
        c.TextLeftAttachment = (TextAttachmentType)t.L(174); c.TextRightAttachment = (TextAttachmentType)t.L(175); c.TextAlignment = (TextAlignmentType)t.L(176);
        c.BlockContentConnection = (BlockContentConnectionType)t.L(177); c.HasTextContents = t.L(290) != 0; c.TextLabel = t.S(304);
        c.TextRotation = t.D(42); c.TextWidth = t.D(43); c.TextHeightBox = t.D(44); c.LineSpacingFactor = t.D(45, 1);
        c.LineSpacing = (LineSpacingStyle)t.L(170, 1); c.TextColor = t.Has(90) ? RawColor((int)t.L(90)) : Color.ByBlock;
        c.TextAttachmentPoint = (TextAttachmentPointType)t.L(171, 1); c.FlowDirection = (FlowDirectionType)t.L(172, 1);
        c.TextBottomAttachment = (TextAttachmentType)t.L(272); c.TextTopAttachment = (TextAttachmentType)t.L(273);
        c.ColumnWidth = t.D(142); c.ColumnGutter = t.D(143);
        if (t.Has(340)) { ulong h = ToHandle(t.S(340)); fixups.Add(() => c.TextStyle = document.GetCadObject<TextStyle>(h)); }
        // The entity-level codes come after the context block.
        var after = new Groups(list.Skip(end + 1).Concat(list.Take(start)).ToList());
        foreach (var f in For(typeof(MultiLeader)).Where(f => f.Member is not null && f.Member.DeclaringType == typeof(MultiLeader)))
            if (after.Has(f.Code) && f.Type == typeof(Color)) f.Set(m, RawColor((int)after.L(f.Code)));
    }

    /// <summary>The groups of one record, split into the common part, the subclasses and the extended data.</summary>
    private sealed class Groups
    {
        public readonly List<(int Code, string Value)> List;
        public List<(int Code, string Value)> Body = [], Head = [], XData = [];
        public readonly List<ulong> Reactors = [];
        public ulong XDictionary, Owner, Handle;
        private readonly Groups? parent;

        public Groups(List<(int Code, string Value)> list, Groups? parent = null)
        {
            List = list; this.parent = parent;
            if (parent is not null) return;
            int i = list.Count > 0 && list[0].Code == 0 ? 1 : 0;
            string? group = null;
            for (; i < list.Count; i++)
            {
                var (code, value) = list[i];
                if (code >= 1000) { XData.AddRange(list.Skip(i)); break; }
                if (code == 102) { group = value.Trim().StartsWith('{') ? value.Trim() : null; Head.Add(list[i]); continue; }
                if (group is not null)
                {
                    if (group == "{ACAD_REACTORS" && code == 330) Reactors.Add(ToHandle(value));
                    if (group == "{ACAD_XDICTIONARY" && code == 360) XDictionary = ToHandle(value);
                    Head.Add(list[i]); continue;
                }
                if (code is 5 or 105 && Handle == 0 && !Body.Any(x => x.Code == 100)) { Handle = ToHandle(value); Head.Add(list[i]); continue; }
                if (code == 330 && Owner == 0 && !Body.Any(x => x.Code == 100)) { Owner = ToHandle(value); Head.Add(list[i]); continue; }
                Body.Add(list[i]);
            }
            List = Body;
        }

        /// <summary>The groups after the subclass marker (several segments of the same marker are joined); all groups when the file has no such marker.</summary>
        public Groups Segment(string marker)
        {
            var result = new List<(int Code, string Value)>();
            bool inside = false, found = false;
            foreach (var g in List)
            {
                if (g.Code == 100) { inside = g.Value.Trim() == marker; found |= inside; continue; }
                if (inside) result.Add(g);
            }
            return new Groups(found ? result : List.Where(g => g.Code != 100).ToList(), this);
        }

        /// <summary>Without the CONTEXT_DATA{ } block of a multileader.</summary>
        public Groups WithoutContext()
        {
            int start = List.FindIndex(x => x.Code == 300), end = List.FindLastIndex(x => x.Code == 301);
            return start < 0 || end < start ? this : new Groups([.. List.Take(start), .. List.Skip(end + 1)], this);
        }

        public bool Has(int code) => List.Any(g => g.Code == code);
        public string S(int code, string fallback = "") { foreach (var g in List) if (g.Code == code) return g.Value; return fallback; }
        public double D(int code, double fallback = 0) => Has(code) ? ToDouble(S(code)) : fallback;
        public long L(int code, long fallback = 0) => Has(code) ? ToLong(S(code)) : fallback;
        public XYZ P(int code) => new(D(code), D(code + 10), D(code + 20));
        public IEnumerable<double> All(int code) => List.Where(g => g.Code == code).Select(g => ToDouble(g.Value));
        public IEnumerable<ulong> All331() => List.Where(g => g.Code == 331).Select(g => ToHandle(g.Value)).ToList();
        /// <summary>Every point of a code, in order (x, then y and z when they follow).</summary>
        public List<XYZ> Points(int code)
        {
            var result = new List<XYZ>();
            for (int i = 0; i < List.Count; i++)
            {
                if (List[i].Code != code) continue;
                double x = ToDouble(List[i].Value), y = 0, z = 0;
                if (i + 1 < List.Count && List[i + 1].Code == code + 10) y = ToDouble(List[++i].Value);
                if (i + 1 < List.Count && List[i + 1].Code == code + 20) z = ToDouble(List[++i].Value);
                result.Add(new XYZ(x, y, z));
            }
            return result;
        }
    }
}
