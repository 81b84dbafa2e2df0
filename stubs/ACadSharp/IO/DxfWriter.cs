// Replaces the outside DWG/DXF library (ACadSharp.IO), which no registry here serves.
// Writes a drawing as ASCII DXF: header, classes, tables, blocks, entities and objects.
using System.Text;
using ACadSharp.Blocks;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;
using static ACadSharp.IO.DxfSpec;

namespace ACadSharp.IO;

public sealed class DxfWriter : IDisposable
{
    private readonly TextWriter writer;
    private readonly CadDocument document;
    private readonly DxfWriterConfiguration configuration;
    private readonly NotificationEventHandler? notification;
    private readonly bool unicode;

    /// <summary>
    /// The only constructor is private, so a caller cannot create a DxfWriter and call Write() on
    /// it, unlike ACadSharp, whose public constructors take a file path or stream and whose
    /// instance Write method is public; here the static Write methods are the only entry point.
    /// </summary>
    private DxfWriter(Stream stream, CadDocument document, DxfWriterConfiguration? configuration, NotificationEventHandler? notification)
    {
        this.document = document;
        this.configuration = configuration ?? new();
        this.notification = notification;
        unicode = document.Header.Version >= ACadVersion.AC1021;
        writer = new StreamWriter(stream, unicode ? new UTF8Encoding(false) : Encoding.Latin1, 1 << 16, !this.configuration.CloseStream);
    }

    public static void Write(string path, CadDocument document, bool binary, DxfWriterConfiguration? configuration = null, NotificationEventHandler? notification = null)
    {
        using var stream = File.Create(path);
        Write(stream, document, binary, configuration, notification);
    }

    internal static void Write(Stream stream, CadDocument document, bool binary, DxfWriterConfiguration? configuration = null, NotificationEventHandler? notification = null)
    {
        // Asking for binary output throws NotSupportedException in this stub, unlike ACadSharp,
        // which writes binary DXF when binary is true.
        if (binary) throw new NotSupportedException("Binary DXF is not supported by this build; write ASCII DXF.");
        using var dxf = new DxfWriter(stream, document, configuration, notification);
        dxf.Write();
    }

    public void Dispose() => writer.Dispose();

    private void Notify(string message, NotificationType type) => notification?.Invoke(this, new NotificationEventArgs(message, type));

    private void G(int code, object? value)
    {
        string text = value as string ?? Format(value);
        if (!unicode && text.Any(c => c > 126))
            text = string.Concat(text.Select(c => c > 126 ? $"\\U+{(int)c:X4}" : c.ToString()));
        writer.Write(code.ToString(Inv).PadLeft(3));
        writer.Write("\r\n");
        // control characters in caret form (^J for a line feed), as CAD programs write them
        if (text.Any(c => c < ' ')) text = string.Concat(text.Select(c => c < ' ' ? "^" + (char)(c + 64) : c.ToString()));
        writer.Write(text);
        writer.Write("\r\n");
    }

    private void P(int code, XYZ p) { G(code, p.X); G(code + 10, p.Y); G(code + 20, p.Z); }
    private void P(int code, XY p) { G(code, p.X); G(code + 10, p.Y); }
    /// <summary>True for an object of this document (references to removed objects are left out).</summary>
    private bool Live(CadObject? o) => o is { Handle: not 0 } && o.Document == document;

    private void Write()
    {
        document.CreateDefaults();
        WriteSummary();
        // References set after an entity joined the document are pointed at (or added to) its tables.
        foreach (var o in document.AllObjects.ToList())
        {
            if (o is Dimension { Block: null } dimension) dimension.UpdateBlock();
            if (o is Shape { ShapeName.Length: 0 } shape) shape.ShapeName = shape.ShapeIndex.ToString(Inv);
            o.Bind(document);
            foreach (var (app, _) in o.ExtendedData.Entries.ToList()) document.BindAppId(o.ExtendedData, app);
        }
        if (document.Header.Version < ACadVersion.AC1015) Notify($"DXF version {document.Header.Version} is written as AC1015 data.", NotificationType.Warning);
        Section("HEADER", WriteHeader);
        Section("CLASSES", WriteClasses);
        Section("TABLES", WriteTables);
        Section("BLOCKS", WriteBlocks);
        Section("ENTITIES", () =>
        {
            foreach (var e in document.ModelSpace.Entities) WriteEntity(e, document.ModelSpace, false);
            foreach (var e in document.PaperSpace.Entities) WriteEntity(e, document.PaperSpace, true);
        });
        Section("OBJECTS", WriteObjects);
        G(0, "EOF");
        writer.Flush();
    }

    /// <summary>The drawing properties go into the DWGPROPS record of the root dictionary, where CAD programs keep them.</summary>
    private void WriteSummary()
    {
        if (document.SummaryInfo is not { } info) return;
        var root = document.RootDictionary;
        if (root.ContainsKey("DWGPROPS")) root.Remove("DWGPROPS");
        var record = new XRecord("DWGPROPS");
        record.CreateEntry(1, "DWGPROPS COOKIE");
        foreach (var (code, text) in new[] { (2, info.Title), (3, info.Subject), (4, info.Author), (6, info.Comments), (7, info.Keywords), (8, info.LastSavedBy), (9, info.RevisionNumber) })
            record.CreateEntry(code, text ?? "");
        int custom = 300;
        foreach (var (key, value) in info.Properties) record.CreateEntry(Math.Min(custom++, 309), key + "=" + value);
        record.CreateEntry(1, info.HyperlinkBase ?? "");
        root.Add(record);
    }

    private void Section(string name, Action body) { G(0, "SECTION"); G(2, name); body(); G(0, "ENDSEC"); }

    private void WriteHeader()
    {
        var header = document.Header;
        G(9, "$ACADVER"); G(1, (header.Version < ACadVersion.AC1015 ? ACadVersion.AC1015 : header.Version).ToString());
        G(9, "$DWGCODEPAGE"); G(3, header.CodePage);
        foreach (var (name, code, get, _) in Header.CadHeader.Variables)
        {
            if (name is "$EXTMIN" or "$EXTMAX" && !configuration.HeaderVariables.Contains(name)) continue;
            G(9, name);
            switch (get(header))
            {
                case XYZ p: P(code, p); break;
                case XY p: P(code, p); break;
                case var v: G(code, v); break;
            }
        }
        G(9, "$HANDSEED"); G(5, document.NextHandle);
    }

    private static readonly (string Dxf, string Cpp, bool Entity)[] StandardClasses =
    [
        ("ACDBDICTIONARYWDFLT", "AcDbDictionaryWithDefault", false), ("DICTIONARYVAR", "AcDbDictionaryVar", false), ("LAYOUT", "AcDbLayout", false),
        ("MATERIAL", "AcDbMaterial", false), ("SCALE", "AcDbScale", false), ("MLEADERSTYLE", "AcDbMLeaderStyle", false), ("TABLESTYLE", "AcDbTableStyle", false),
        ("IMAGEDEF", "AcDbRasterImageDef", false), ("SORTENTSTABLE", "AcDbSortentsTable", false), ("WIPEOUTVARIABLES", "AcDbWipeoutVariables", false),
        ("PDFDEFINITION", "AcDbPdfDefinition", false), ("VISUALSTYLE", "AcDbVisualStyle", false), ("IMAGE", "AcDbRasterImage", true), ("WIPEOUT", "AcDbWipeout", true),
        ("MULTILEADER", "AcDbMLeader", true), ("ACAD_TABLE", "AcDbTable", true), ("PDFUNDERLAY", "AcDbPdfReference", true), ("MESH", "AcDbSubDMesh", true),
        ("LIGHT", "AcDbLight", true), ("HELIX", "AcDbHelix", true), ("SECTIONOBJECT", "AcDbSection", true), ("ARC_DIMENSION", "AcDbArcDimension", true),
    ];

    private void WriteClasses()
    {
        var used = document.AllObjects.Select(o => o.ObjectName).ToHashSet();
        foreach (var (dxf, cpp, entity) in StandardClasses)
            if (used.Contains(dxf) && !document.Classes.TryGetByName(dxf, out _))
                document.Classes.AddOrUpdate(new DxfClass { DxfName = dxf, CppClassName = cpp, ApplicationName = "ObjectDBX Classes", ItemClassId = (short)(entity ? 0x1F2 : 0x1F3), ProxyFlags = ProxyFlags.None });
        foreach (var c in document.Classes)
        {
            G(0, "CLASS"); G(1, c.DxfName); G(2, c.CppClassName); G(3, c.ApplicationName); G(90, (int)c.ProxyFlags);
            G(91, document.AllObjects.Count(o => o.ObjectName == c.DxfName)); G(280, c.WasZombie); G(281, c.ItemClassId == 0x1F2);
        }
    }

    private void WriteTables()
    {
        WriteTable(document.VPorts); WriteTable(document.LineTypes); WriteTable(document.Layers); WriteTable(document.TextStyles);
        WriteTable(document.Views); WriteTable(document.UCSs); WriteTable(document.AppIds); WriteTable(document.DimensionStyles);
        WriteTable(document.BlockRecords);
    }

    private void WriteTable<T>(Table<T> table) where T : TableEntry
    {
        G(0, "TABLE"); G(2, ((ITable)table).TableName); G(5, table.Handle); Owned(table, 0); G(100, "AcDbSymbolTable"); G(70, table.Count);
        if (table is DimensionStylesTable) { G(100, "AcDbDimStyleTable"); G(71, 0); }
        foreach (var entry in table)
        {
            if (!entry.IsValid(CadFileFormat.Dxf, document.Header.Version, out var errors))
                foreach (var error in errors) Notify(error, NotificationType.Warning);
            G(0, entry.ObjectName);
            G(entry is DimensionStyle ? 105 : 5, entry.Handle);
            Owned(entry, table.Handle);
            G(100, "AcDbSymbolTableRecord");
            Fields(entry);
            XData(entry);
        }
        G(0, "ENDTAB");
    }

    private void Owned(CadObject o, ulong owner)
    {
        if (o.Reactors.Any(Live)) { G(102, "{ACAD_REACTORS"); foreach (var r in o.Reactors) if (Live(r)) G(330, r.Handle); G(102, "}"); }
        if (o.XDictionary is { } x) { G(102, "{ACAD_XDICTIONARY"); G(360, x.Handle); G(102, "}"); }
        G(330, owner);
    }

    private void WriteBlocks()
    {
        foreach (var record in document.BlockRecords)
        {
            bool paper = record.Name.StartsWith(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);
            var block = record.BlockEntity;
            G(0, "BLOCK"); G(5, block.Handle); G(330, record.Handle); G(100, "AcDbEntity");
            if (paper) G(67, 1);
            G(8, block.Layer.Name); G(100, "AcDbBlockBegin"); G(2, record.Name); G(70, (short)block.Flags); P(10, block.BasePoint); G(3, record.Name); G(1, block.XRefPath);
            if (block.Comments.Length > 0) G(4, block.Comments);
            bool layoutBlock = record.Name.Equals(BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase) || record.Name.Equals(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);
            if (!layoutBlock) foreach (var e in record.Entities) WriteEntity(e, record, paper);
            G(0, "ENDBLK"); G(5, record.BlockEnd.Handle); G(330, record.Handle); G(100, "AcDbEntity");
            if (paper) G(67, 1);
            G(8, block.Layer.Name); G(100, "AcDbBlockEnd");
        }
    }

    private void WriteEntity(Entity e, CadObject owner, bool paper)
    {
        if (e is Shape && !configuration.WriteShapes) return;
        if (e is ModelerGeometry body && (body.AcisLines.Count == 0 || document.Header.Version >= ACadVersion.AC1027))
        {
            // ACIS data is kept only as the SAT text of older files; newer versions keep it in a binary section.
            Notify($"{e.ObjectName}: ACIS bodies are not supported in this version and were left out", NotificationType.Warning);
            return;
        }
        G(0, e.ObjectName); G(5, e.Handle);
        Owned(e, owner.Handle);
        G(100, "AcDbEntity");
        if (paper) G(67, 1);
        G(8, e.Layer.Name);
        if (!e.LineType.Name.Equals(LineType.ByLayerName, StringComparison.OrdinalIgnoreCase)) G(6, e.LineType.Name);
        if (e.Material is { Handle: not 0 } material) G(347, material.Handle);
        if (!e.Color.IsByLayer || e.Color.IsTrueColor) G(62, e.Color.Index);
        if (e.Color.IsTrueColor) G(420, e.Color.TrueColor);
        if (e.LineWeight != LineWeightType.ByLayer) G(370, (short)e.LineWeight);
        if (e.LineTypeScale != 1) G(48, e.LineTypeScale);
        if (e.IsInvisible) G(60, 1);
        if (!e.Transparency.IsByLayer) G(440, e.Transparency.ToAlphaValue());
        if (e is UnknownEntity unknown) foreach (var (code, value) in unknown.Codes) G(code, value);
        else Fields(e);
        XData(e);
        switch (e)
        {
            case Polyline2D p: Children(p.Vertices, p.Seqend, p, paper); break;
            case Polyline3D p: Children(p.Vertices, p.Seqend, p, paper); break;
            case PolygonMesh p: Children(p.Vertices, p.Seqend, p, paper); break;
            case PolyfaceMesh p: Children(p.Vertices.Cast<Entity>().Concat(p.Faces), p.Seqend, p, paper); break;
            case Insert i when i.Attributes.Count > 0: Children(i.Attributes, i.Seqend, i, paper); break;
        }
    }

    private void Children(IEnumerable<Entity> children, Seqend end, Entity owner, bool paper)
    {
        foreach (var child in children) WriteEntity(child, owner, paper);
        if (end.Handle == 0 && owner.Document is { } d) d.Register(end);
        WriteEntity(end, owner, paper);
    }

    private void WriteObjects()
    {
        var root = document.RootDictionary;
        foreach (var o in document.AllObjects.OfType<NonGraphicalObject>().OrderBy(o => o == root ? 0 : 1).ThenBy(o => o.Handle).ToList())
        {
            if (o is Objects.Evaluations.EvaluationExpression or Objects.Evaluations.EvaluationGraph && o.Raw is null) continue;
            G(0, o.ObjectName); G(5, o.Handle);
            Owned(o, o == root ? 0 : (o.Owner?.Handle ?? root.Handle));
            if (o.Raw is { } raw) foreach (var (code, value) in raw) G(code, value);
            else Fields(o);
            XData(o);
        }
    }

    private void XData(CadObject o)
    {
        foreach (var (app, data) in o.ExtendedData.Entries)
        {
            G(1001, app.Name);
            foreach (var record in data.Records)
            {
                int code = (int)record.Code;
                switch (record.RawValue)
                {
                    case XYZ p: P(code, p); break;
                    case ulong h when record is ExtendedDataLayer: G(code, document.GetCadObject<Layer>(h)?.Name ?? Layer.DefaultName); break;
                    case var v: G(code, v); break;
                }
            }
        }
    }

    /// <summary>Writes the fields of the object's layout in order, with the custom parts at their hooks.</summary>
    private void Fields(CadObject o)
    {
        string? marker = null; int hook = 0;
        foreach (var f in For(o.GetType()))
        {
            if (f.Code == 100) { G(100, f.Marker); marker = f.Marker; hook = 0; continue; }
            if (f.Code == -1) { Extra(o, marker + "#" + hook++); continue; }
            if (f.Constant is { } constant)
            {
                var parts = constant.Split(',');
                for (int i = 0; i < parts.Length; i++) G(f.Code + 10 * i, parts[i]);
                continue;
            }
            Value(f.Code, f.Get(o), f.Degrees);
        }
    }

    private void Value(int code, object? value, bool degrees = false)
    {
        bool handleCode = code is >= 320 and <= 369 or >= 390 and <= 399;
        switch (value)
        {
            case null: break;
            case XYZ p: P(code, p); break;
            case XY p: P(code, p); break;
            case double d: G(code, degrees ? d * 180 / Math.PI : d); break;
            case Color c when code is >= 90 and <= 99:
                G(code, unchecked(c.IsTrueColor ? (int)0xC2000000 | c.TrueColor : c.IsByLayer ? (int)0xC0000000 : c.IsByBlock ? (int)0xC1000000 : (int)0xC3000000 | (c.Index & 0xFF)));
                break;
            case Color c: G(code, c.Index); if (c.IsTrueColor) G(420 + code - 62, c.TrueColor); break;
            case PaperMargin m: G(code, m.Left); G(code + 1, m.Bottom); G(code + 2, m.Right); G(code + 3, m.Top); break;
            case TableEntry e when handleCode: if (Live(e)) G(code, e.Handle); break;
            case TableEntry e: G(code, e.Name); break;
            case CadObject o: if (Live(o)) G(code, o.Handle); break;
            case ulong h when code == 390 && h == 0: if (document.NormalPlotStyle is not 0 and var normal) G(code, normal); break;
            case ulong h: if (h != 0 || !handleCode) G(code, h); break;
            case char c: G(code, (int)c); break;
            case Transparency t: G(code, t.ToAlphaValue()); break;
            default: G(code, value); break;
        }
    }

    /// <summary>The parts of a type that repeat or nest (vertices, loops, entries).</summary>
    private void Extra(CadObject o, string hook)
    {
        switch (o, hook)
        {
            case (LwPolyline p, "AcDbPolyline#0"):
                G(90, p.Vertices.Count); G(70, p.IsClosed ? 1 : 0);
                if (p.ConstantWidth != 0) G(43, p.ConstantWidth);
                if (p.Elevation != 0) G(38, p.Elevation);
                if (p.Thickness != 0) G(39, p.Thickness);
                foreach (var v in p.Vertices)
                {
                    P(10, v.Location);
                    if (v.StartWidth != 0 || v.EndWidth != 0) { G(40, v.StartWidth); G(41, v.EndWidth); }
                    if (v.Bulge != 0) G(42, v.Bulge);
                }
                break;
            case (IOldPolyline p, "AcDb2dPolyline#0" or "AcDb3dPolyline#0" or "AcDbPolyFaceMesh#0" or "AcDbPolygonMesh#0"):
                P(10, new XYZ(0, 0, p is Polyline2D p2 ? p2.Elevation : 0));
                G(70, (short)p.Flags | p.TypeFlags);
                if (p is PolyfaceMesh) { G(71, p.VertexCount); G(72, p.FaceCount); }
                break;
            case (TextEntity t, "AcDbText#0") when t.GetType() == typeof(TextEntity):
                G(100, "AcDbText"); G(73, (short)t.VerticalAlignment);
                break;
            case (Spline s, "AcDbSpline#0"):
                G(72, s.Knots.Count); G(73, s.ControlPoints.Count); G(74, s.FitPoints.Count);
                G(42, s.KnotTolerance); G(43, s.ControlPointTolerance); G(44, s.FitTolerance);
                if (s.StartTangent != XYZ.Zero) P(12, s.StartTangent);
                if (s.EndTangent != XYZ.Zero) P(13, s.EndTangent);
                foreach (var k in s.Knots) G(40, k);
                if (s.Weights.Count == s.ControlPoints.Count) foreach (var w in s.Weights) G(41, w);
                foreach (var c in s.ControlPoints) P(10, c);
                foreach (var c in s.FitPoints) P(11, c);
                break;
            case (MText m, "AcDbMText#0"):
                string value = m.Value;
                for (; value.Length > 250; value = value[250..]) G(3, value[..250]);
                G(1, value);
                break;
            case (MText m, "AcDbMText#1"):
                if (m.BackgroundFillFlags != BackgroundFillFlags.None)
                {
                    G(90, (int)m.BackgroundFillFlags); Value(63, m.BackgroundColor); G(45, m.BackgroundScale); G(441, 0);
                }
                if (m.ColumnData.ColumnType != ColumnType.NoColumns)
                {
                    var c = m.ColumnData;
                    G(75, (short)c.ColumnType); G(76, c.ColumnCount); G(78, c.FlowReversed); G(79, c.AutoHeight); G(48, c.Width); G(49, c.Gutter);
                    foreach (var h in c.Heights) G(50, h);
                }
                break;
            case (TableEntity t, "AcDbBlockReference#0"):
                break;
            case (Insert i, "AcDbBlockReference#0"):
                if (i.Attributes.Count > 0) G(66, 1);
                break;
            case (TableEntity t, "AcDbTable#0"):
                G(90, 22); G(91, t.Rows.Count); G(92, t.Columns.Count); G(93, 0); G(94, 0); G(95, 0); G(96, 0);
                foreach (var r in t.Rows) G(141, r.Height);
                foreach (var c in t.Columns) G(142, c.Width);
                foreach (var r in t.Rows)
                    foreach (var c in r.Cells)
                    {
                        var range = t.MergedCellRanges.FirstOrDefault(m => m.TopRowIndex == t.Rows.IndexOf(r) && m.LeftColumnIndex == r.Cells.IndexOf(c));
                        G(171, c.Type); G(172, 0); G(173, range is not null);
                        G(174, 0); G(175, range is null ? 1 : range.RightColumnIndex - range.LeftColumnIndex + 1); G(176, range is null ? 1 : range.BottomRowIndex - range.TopRowIndex + 1);
                        G(91, 0); G(178, 0); G(145, 0.0);
                        G(1, c.Content.CadValue.FormattedValue ?? c.Content.CadValue.Value?.ToString() ?? "");
                    }
                break;
            case (Viewport v, "AcDbViewport#0"):
                foreach (var layer in v.FrozenLayers) if (Live(layer)) G(331, layer.Handle);
                break;
            case (MLine m, "AcDbMline#0"): G(2, m.Style?.Name ?? MLineStyle.DefaultName); break;
            case (MLine m, "AcDbMline#1"):
                G(72, m.Vertices.Count);
                G(73, m.Vertices.FirstOrDefault()?.Segments.Count ?? m.Style?.Elements.Count() ?? 0);
                break;
            case (MLine m, "AcDbMline#2"):
                foreach (var v in m.Vertices)
                {
                    P(11, v.Position); P(12, v.Direction); P(13, v.Miter);
                    foreach (var s in v.Segments)
                    {
                        G(74, s.Parameters.Count); foreach (var x in s.Parameters) G(41, x);
                        G(75, s.AreaFillParameters.Count); foreach (var x in s.AreaFillParameters) G(42, x);
                    }
                }
                break;
            case (Mesh m, "AcDbSubDMesh#0"):
                G(92, m.Vertices.Count); foreach (var v in m.Vertices) P(10, v);
                G(93, m.Faces.Sum(f => f.Length + 1)); foreach (var f in m.Faces) { G(90, f.Length); foreach (var i in f) G(90, i); }
                G(94, m.Edges.Count); foreach (var e in m.Edges) { G(90, e.Start); G(90, e.End); }
                G(95, m.Edges.Count); foreach (var e in m.Edges) G(140, e.Crease ?? 0);
                G(90, 0);
                break;
            case (Leader l, "AcDbLeader#0"):
                G(76, l.Vertices.Count); foreach (var v in l.Vertices) P(10, v);
                break;
            case (Hatch h, "AcDbHatch#0"): WriteHatch(h); break;
            case (Dimension d, "AcDbDimension#0"):
                G(70, d.DimensionType | 32 | (d.IsTextUserDefinedLocation ? 128 : 0));
                G(42, d.Measurement);
                break;
            case (CadWipeoutBase w, "AcDbRasterImage#1"):
                G(71, w.ClipBoundaryVertices.Count > 2 ? 2 : 1); G(91, w.ClipBoundaryVertices.Count);
                foreach (var v in w.ClipBoundaryVertices) P(14, v);
                break;
            case (PdfUnderlay u, "AcDbUnderlayReference#0"):
                foreach (var v in u.ClipBoundaryVertices) P(11, v);
                break;
            case (Ole2Frame f, "AcDbOle2Frame#0"):
                G(90, f.BinaryData.Length);
                for (int i = 0; i < f.BinaryData.Length; i += 127) G(310, f.BinaryData[i..Math.Min(f.BinaryData.Length, i + 127)]);
                G(1, "OLE");
                break;
            case (ModelerGeometry g, "AcDbModelerGeometry#0"):
                foreach (var line in g.AcisLines) G(1, line);
                break;
            case (CadSectionObject s, "AcDbSection#0"):
                G(92, s.Vertices.Count); foreach (var v in s.Vertices) P(11, v);
                G(93, s.BackLineVertices.Count); foreach (var v in s.BackLineVertices) P(12, v);
                break;
            case (MultiLeader m, "AcDbMLeader#0"): WriteContext(m); break;
            case (CadDictionary d, "AcDbDictionary#0"):
                foreach (var name in d.EntryNames) { G(3, name); G(d.HardOwnerFlag ? 360 : 350, d[name].Handle); }
                break;
            case (XRecord x, "AcDbXrecord#0"):
                foreach (var e in x.Entries) Value(e.Code, e.Value);
                break;
            case (Group g, "AcDbGroup#0"):
                foreach (var e in g.Entities) if (Live(e)) G(340, e.Handle);
                break;
            case (MLineStyle s, "AcDbMlineStyle#0"):
                G(71, s.Elements.Count());
                foreach (var e in s.Elements) { G(49, e.Offset); Value(62, e.Color); G(6, e.LineType?.Name ?? "BYLAYER"); }
                break;
            case (TableStyle t, "AcDbTableStyle#0"):
                foreach (var c in new[] { t.DataCellStyle, t.HeaderCellStyle, t.TitleCellStyle })
                {
                    G(7, c.TextStyle?.Name ?? TextStyle.DefaultName); G(140, c.TextHeight); G(170, (short)c.CellAlignment);
                    G(62, 0); G(63, 7); G(283, 0); G(90, 512); G(91, 0); G(1, "");
                    foreach (int code in new[] { 274, 275, 276, 277, 278, 279 }) { G(code, -2); G(284 + code - 274, 1); G(64 + code - 274, 0); }
                }
                break;
            case (SortEntitiesTable s, "AcDbSortentsTable#0"):
                foreach (var sorter in s) if (Live(sorter.Entity)) { G(331, sorter.Entity.Handle); G(5, sorter.SortHandle); }
                break;
            case (Layer l, "AcDbLayerTableRecord#0"):
                short index = l.Color.IsTrueColor ? l.Color.Index : (short)Math.Abs((int)l.Color.Index);
                G(62, l.IsOn ? index : (short)-index);
                if (l.Color.IsTrueColor) G(420, l.Color.TrueColor);
                break;
            case (LineType t, "AcDbLinetypeTableRecord#0"):
                G(73, t.Segments.Count()); G(40, t.PatternLength);
                foreach (var s in t.Segments) { G(49, s.Length); G(74, 0); }
                break;
        }
    }

    private void WriteHatch(Hatch h)
    {
        P(10, new XYZ(0, 0, h.Elevation)); P(210, h.Normal);
        G(2, h.IsSolid ? "SOLID" : h.Pattern.Name); G(70, h.IsSolid); G(71, h.IsAssociative);
        G(91, h.Paths.Count);
        foreach (var path in h.Paths)
        {
            bool polyline = path.Edges.Count == 1 && path.Edges[0] is Hatch.BoundaryPath.Polyline;
            G(92, (int)path.Flags | (polyline ? 2 : 0));
            if (polyline && path.Edges[0] is Hatch.BoundaryPath.Polyline p)
            {
                G(72, p.HasBulge); G(73, p.IsClosed); G(93, p.Vertices.Count);
                foreach (var v in p.Vertices) { G(10, v.X); G(20, v.Y); if (p.HasBulge) G(42, v.Z); }
            }
            else
            {
                // a polyline among other edges is written as its straight segments
                var edges = path.Edges.SelectMany(e => e is Hatch.BoundaryPath.Polyline pl
                    ? pl.Vertices.Zip(pl.Vertices.Skip(1).Concat(pl.IsClosed ? pl.Vertices.Take(1) : []))
                        .Select(s => (Hatch.BoundaryPath.Edge)new Hatch.BoundaryPath.Line { Start = new XY(s.First.X, s.First.Y), End = new XY(s.Second.X, s.Second.Y) })
                    : [e]).ToList();
                G(93, edges.Count);
                foreach (var edge in edges)
                    switch (edge)
                    {
                        case Hatch.BoundaryPath.Line l: G(72, 1); P(10, l.Start); P(11, l.End); break;
                        case Hatch.BoundaryPath.Arc a:
                            G(72, 2); P(10, a.Center); G(40, a.Radius); G(50, a.StartAngle * 180 / Math.PI); G(51, a.EndAngle * 180 / Math.PI); G(73, a.CounterClockWise); break;
                        case Hatch.BoundaryPath.Ellipse e:
                            G(72, 3); P(10, e.Center); P(11, e.MajorAxisEndPoint); G(40, e.RadiusRatio); G(50, e.StartAngle * 180 / Math.PI); G(51, e.EndAngle * 180 / Math.PI); G(73, e.CounterClockWise); break;
                        case Hatch.BoundaryPath.Spline s:
                            G(72, 4); G(94, s.Degree); G(73, s.IsRational); G(74, s.IsPeriodic); G(95, s.Knots.Count); G(96, s.ControlPoints.Count);
                            foreach (var k in s.Knots) G(40, k);
                            foreach (var c in s.ControlPoints) { G(10, c.X); G(20, c.Y); if (s.IsRational) G(42, c.Z); }
                            G(97, s.FitPoints.Count); foreach (var f in s.FitPoints) P(11, f);
                            break;
                    }
            }
            G(97, path.Entities.Count(Live));
            foreach (var e in path.Entities) if (Live(e)) G(330, e.Handle);
        }
        G(75, (short)h.Style); G(76, (short)h.PatternType);
        if (!h.IsSolid)
        {
            G(52, h.PatternAngle * 180 / Math.PI); G(41, h.PatternScale); G(77, h.IsDouble); G(78, h.Pattern.Lines.Count);
            foreach (var l in h.Pattern.Lines)
            {
                G(53, l.Angle * 180 / Math.PI); G(43, l.BasePoint.X); G(44, l.BasePoint.Y); G(45, l.Offset.X); G(46, l.Offset.Y);
                G(79, l.DashLengths.Count); foreach (var d in l.DashLengths) G(49, d);
            }
        }
        if (h.PixelSize != 0) G(47, h.PixelSize);
        G(98, h.SeedPoints.Count); foreach (var s in h.SeedPoints) P(10, s);
        var gradient = h.GradientColor;
        if (gradient.Enabled)
        {
            G(450, 1); G(451, 0); G(452, gradient.IsSingleColorGradient); G(453, gradient.Colors.Count);
            foreach (var c in gradient.Colors) { G(463, c.Value); G(63, c.Color.Index); G(421, c.Color.IsTrueColor ? c.Color.TrueColor : BitConverter.ToInt32([.. c.Color.GetRgb().Reverse(), 0])); }
            G(460, gradient.Angle); G(461, gradient.Shift); G(462, gradient.ColorTint); G(470, gradient.Name);
        }
    }

    private void WriteContext(MultiLeader m)
    {
        var c = m.ContextData;
        G(300, "CONTEXT_DATA{"); G(40, c.ScaleFactor); P(10, c.ContentBasePoint); G(41, c.TextHeight); G(140, c.ArrowheadSize); G(145, c.LandingGap);
        G(174, (short)c.TextLeftAttachment); G(175, (short)c.TextRightAttachment); G(176, (short)c.TextAlignment); G(177, (short)c.BlockContentConnection);
        foreach (var root in c.LeaderRoots)
        {
            G(302, "LEADER{"); G(290, 1); G(291, 1); P(10, root.ConnectionPoint); P(11, root.Direction); G(90, root.LeaderIndex); G(40, root.LandingDistance);
            foreach (var line in root.Lines)
            {
                G(304, "LEADER_LINE{"); foreach (var p in line.Points) P(10, p); G(91, line.Index);
                G(170, (short)line.PathType); Value(92, line.LineColor); G(171, (short)line.LineWeight); G(305, "}");
            }
            G(271, (short)root.TextAttachmentDirection); G(303, "}");
        }
        G(272, (short)c.TextBottomAttachment); G(273, (short)c.TextTopAttachment);
        G(290, c.HasTextContents);
        if (c.HasTextContents)
        {
            G(304, c.TextLabel); P(11, c.TextNormal); Value(340, c.TextStyle); P(12, c.TextLocation); P(13, c.Direction); G(42, c.TextRotation);
            G(43, c.TextWidth); G(44, c.TextHeightBox); G(45, c.LineSpacingFactor); G(170, (short)c.LineSpacing); Value(90, c.TextColor);
            G(171, (short)c.TextAttachmentPoint); G(172, (short)c.FlowDirection); Value(91, new Color(7)); G(141, 1.5); G(92, 0);
            G(291, 0); G(292, 0); G(173, 0); G(293, 0); G(142, c.ColumnWidth); G(143, c.ColumnGutter); G(294, 0); G(295, 0);
        }
        G(296, 0); P(110, c.BasePoint); P(111, c.BaseDirection); P(112, c.BaseVertical); G(297, 0);
        G(301, "}");
    }
}
