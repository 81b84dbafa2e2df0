/*
 * Converts layer states, layer transparency, hatch boundaries and layout plot settings between the
 * app's model and ACadSharp objects, and checks layouts before they are written. A layer state is
 * written as an XRecord in a fixed code order. When an older record exists, it is first split into
 * header entries and per-layer groups, so values the model does not hold survive a rewrite. Hatch
 * helpers sample spline edges into points and split multi-loop hatches by how their loops nest.
 * Layout plot flags are read again from raw DXF tags and applied only after every handle matches a
 * loaded layout.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using ACadSharp.IO;
using CSMath;
using System.Text.Json;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
        /// <summary>
        /// Without old, the carried-over values fall back to zero, false and a default plot style
        /// name.
        /// </summary>
        static XRecord CreateLayerState56(ACadSharp.CadDocument db, MitaNia.Core.CadDocument document, CadLayerState state, XRecord? old) {
            CadColor color=default;
            var rec=new XRecord(state.Name){CloningFlags=DictionaryCloningFlags.KeepExisting};
            // Bits of the saved code 91 that fall outside LayerStateMask56 are kept, and the known
            // bits are taken only from state.Properties.
            var parts=old==null?((List<XRecord.Entry>,List<(string,List<XRecord.Entry>)>)?)null:SplitLayerState56(old); var flags=parts?.Item1.Where(e=>e.Code==91).Select(e=>Integer56(e.Value)).FirstOrDefault()??0L; var mask=(int)flags & ~LayerStateMask56.Aggregate(0,(m,a)=>m|a.Acad); foreach(var item in LayerStateMask56) if(state.Properties.HasFlag(item.Json)) mask|=item.Acad; rec.CreateEntry(91,mask); rec.CreateEntry(301,state.Description); rec.CreateEntry(290,parts?.Item1.FirstOrDefault(e=>e.Code==290)?.Value is true);
            rec.CreateEntry(302,state.CurrentLayer);
            // Saved groups are matched by layer name, ignoring case. A true color is approximated
            // to an index, and any color outside index 1..255 becomes 7. Code 90 takes its low
            // four bits from the model (1 off, 2 frozen, 4 locked, 8 plot) and its higher bits
            // from the saved group. For example, a hidden, locked, plotting layer gives 13, and a
            // saved 0x30 makes it 0x3D.
            foreach(var layer in state.Layers){var saved=parts?.Item2.FirstOrDefault(l=>l.Item1.Equals(layer.Name,StringComparison.OrdinalIgnoreCase)).Item2;CadColors.TryParse(layer.Color,out color);int index=color.Kind==CadColorKind.TrueColor?Color.ApproxIndex((byte)(color.Rgb>>16),(byte)(color.Rgb>>8),(byte)color.Rgb):color.Kind==CadColorKind.Index&&color.Index>=1&&color.Index<=255?color.Index:7;if(index<1||index>255)index=7;int f=(layer.Visible?0:1)|(layer.Frozen?2:0)|(layer.Locked?4:0)|(layer.Plot?8:0);var xp=saved?.FirstOrDefault(e=>e.Code==90);if(xp!=null&&Integer56(xp.Value) is {} vp)f|=(int)(vp&~15L);
                rec.CreateEntry(330,db.Layers.TryGetValue(layer.Name,out var tableLayer)?tableLayer:null);rec.CreateEntry(90,f);rec.CreateEntry(62,(short)index);rec.CreateEntry(370,(short)layer.LineWeight);var lt=layer.LineType; var type=string.IsNullOrEmpty(lt) || lt.Equals("ByLayer",StringComparison.OrdinalIgnoreCase) || lt.Equals("ByBlock",StringComparison.OrdinalIgnoreCase) ? "Continuous" : lt;
                // With no saved name, the plot style is Normal when the header's plot style mode
                // is 0, and otherwise Color_ plus the index, such as Color_7. Code 92 packs 0xC2
                // over the RGB, the form TrueColor56 reads back.
                rec.CreateEntry(331,ResolveLineType(db,document,type)); rec.CreateEntry(1,saved?.FirstOrDefault(e=>e.Code==1)?.Value as string??(db.Header.PlotStyleMode==0?"Normal":"Color_"+index.ToString(System.Globalization.CultureInfo.InvariantCulture))); rec.CreateEntry(440,(int)(saved?.Where(e=>e.Code==440).Select(e=>Integer56(e.Value)).FirstOrDefault()??0)); if(color.Kind==CadColorKind.TrueColor)rec.CreateEntry(92,unchecked((int)0xC2000000) | (color.Rgb&0xFFFFFF)); }
            return rec; } static (List<XRecord.Entry> first,List<(string layer,List<XRecord.Entry> entries)> layers) SplitLayerState56(XRecord record) {
            var first=new List<XRecord.Entry>(); var layers=new List<(string,List<XRecord.Entry>)>(); List<XRecord.Entry>? current=null;
            // A group starts at code 8 or 330, or at a code 90 when no group is open or the open
            // one already has a 90. A starting 330 or 8 only names the group and is not kept in
            // it, while a starting 90 is kept. Entries before the first group go to the header
            // list. Integer56 returns null for null, strings, booleans and failed conversions.
            foreach(var entry in record.Entries){ if(entry.Code==8||entry.Code==330||(entry.Code==90&&(current==null||current.Any(e=>e.Code==90)))){ string layer=entry.Value is Layer tableLayer&&entry.Code==330?tableLayer.Name:entry.Value is string value&&entry.Code==8?value:""; current=new List<XRecord.Entry>(); layers.Add((layer,current)); if(entry.Code!=90)continue; }
                (current??first).Add(entry);} return (first,layers);} static long? Integer56(object? value){ try{ return value switch{null or string or bool=>null,IConvertible number=>Convert.ToInt64(number,System.Globalization.CultureInfo.InvariantCulture),_=>null}; }catch(Exception ex) when(ex is FormatException or InvalidCastException or OverflowException){return null;} }
        /// <summary>
        /// 0xC2FF8000 gives #FF8000; zero, or any top byte other than 0xC2 or 0, gives null.
        /// </summary>
        static string? TrueColor56(long value)=>((value>>24)&255) is 0xC2L or 0 && value!=0?$"#{value&0xFFFFFFL:X6}":null;
        /// <summary>
        /// Layer order is part of the JSON, so two states with reordered layers give different
        /// strings.
        /// </summary>
        static string LayerStateSignature56(CadLayerState state)=>JsonSerializer.Serialize(new{state.Name,state.Description,state.CurrentLayer,state.Properties,Layers=state.Layers.Select(l=>new{l.Name,l.Color,l.Visible,l.Frozen,l.Locked,l.Plot,l.LineType,l.LineWeight})},StateOptions);
        /// <summary>
        /// Only the first 32-bit integer counts, and only when bit 0x02000000 is set; its low byte
        /// is the opacity. For example, low 128 gives round(127 * 100 / 255) = 50, and the result
        /// is capped at 90.
        /// </summary>
        internal static int ReadLayerTransparency56(ACadSharp.Tables.Layer layer)
        { try { if(!layer.ExtendedData.TryGet(LayerTransparencyApp56,out var data)) return 0; var value=data.Records.OfType<ExtendedDataInteger32>().FirstOrDefault(); if(value==null)return 0; int raw=value.Value; if((raw&0x02000000)==0)return 0; int low=raw&0xFF; return Math.Clamp((int)Math.Round((255-low)*100.0/255),0,90); } catch(Exception ex) when(ex is InvalidOperationException or ArgumentException or InvalidCastException){return 0;} }
        /// <summary>
        /// The inverse of the read, with the percent capped at 90. For example, 50 gives
        /// Math.Round(127.5) = 128 under to-even rounding, which reads back as 50. A percent of 0
        /// or less only resets existing data to opaque (0xFF).
        /// </summary>
        internal static void WriteLayerTransparency56(ACadSharp.Tables.Layer layer,int percent)
        { bool has=layer.ExtendedData.TryGet(LayerTransparencyApp56,out var data); if(percent<=0){ if(has)data.Records.OfType<ExtendedDataInteger32>().FirstOrDefault()?.Value=0x02000000|0xFF; return; } int low=Math.Clamp((int)Math.Round(255*(100-Math.Clamp(percent,0,90))/100.0),0,255); int encoded=0x02000000|low; if(has){var existing=data.Records.OfType<ExtendedDataInteger32>().FirstOrDefault(); if(existing!=null){existing.Value=encoded;return;}} if(!has)layer.ExtendedData.Add(LayerTransparencyApp56,new ExtendedData(new ExtendedDataRecord[]{new ExtendedDataInteger32(encoded)})); }
    static double Gap56(CSMath.XYZ a, CSMath.XYZ b) => double.Hypot(a.X - b.X, a.Y - b.Y);
    /// <summary>
    /// The tolerance is one ten-thousandth of the bounding-box diagonal, never below 1e-6. A 100 by
    /// 0 box gives 0.01, and two empty lists give 1e-6.
    /// </summary>
    static double GapTolerance56(List<CSMath.XYZ> points, List<CSMath.XYZ> more)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in points.Concat(more))
        {
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        double diagonal = minX > maxX ? 0.0 : double.Hypot(maxX - minX, maxY - minY);
        return Math.Max(1e-6, diagonal * 1e-4);
    }

    /// <summary>
    /// Evaluates the spline itself with de Boor's algorithm in homogeneous coordinates. It returns
    /// null when no usable points exist, the knot domain is empty or a weight vanishes.
    /// </summary>
    static List<CSMath.XYZ>? HatchSpline56(Hatch.BoundaryPath.Spline spline, double elevation)
    {
        var control = spline.ControlPoints;
        if (control.Count < 2)
            return spline.FitPoints.Count >= 2
                ? spline.FitPoints.Select(p => new CSMath.XYZ(p.X, p.Y, elevation)).ToList()
                : null;

        int count = control.Count;
        int degree = Math.Clamp(spline.Degree, 1, count - 1);
        var knots = spline.Knots.ToList();
        // A knot list of the wrong length is replaced by a clamped uniform one. For example, 4
        // points of degree 2 give 0,0,0,1,2,2,2, so the curve starts and ends on its end control
        // points.
        if (knots.Count != count + degree + 1)
        {
            knots = new List<double>();
            for (int i = 0; i <= count + degree; i++)
                knots.Add(i <= degree ? 0.0 : (i >= count ? count - degree : i - degree));
        }

        // A rational spline keeps each weight in the control point's Z; missing or invalid weights
        // use 1.
        double[] w = control.Select(c => spline.IsRational && double.IsFinite(c.Z) && c.Z > 0 ? c.Z : 1.0).ToArray();
        double first = knots[degree], last = knots[count];
        if (!(last > first)) return null;
        // For example, 4 control points give 32 segments and 33 samples.
        int segments = Math.Clamp(count * 8, 16, 512);
        var result = new List<CSMath.XYZ>(segments + 1);
        for (int s = 0; s <= segments; s++)
        {
            double u = first + (last - first) * s / segments;
            // The search stops at count-1, so u equal to the last knot still lands on the curve's
            // end.
            int span = degree;
            while (span < count - 1 && u >= knots[span + 1]) span++;
            double[] bx = new double[degree + 1], by = new double[degree + 1], bw = new double[degree + 1];
            for (int j = 0; j <= degree; j++)
            {
                int index = Math.Clamp(span - degree + j, 0, count - 1);
                bw[j] = w[index]; bx[j] = control[index].X * bw[j]; by[j] = control[index].Y * bw[j];
            }
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--)
                {
                    int i = span - degree + j;
                    // A zero-length knot interval uses alpha 0 instead of dividing by zero.
                    double den = knots[Math.Min(i + degree - r + 1, knots.Count - 1)] - knots[Math.Clamp(i, 0, knots.Count - 1)];
                    double alpha = den <= 0 ? 0 : (u - knots[Math.Clamp(i, 0, knots.Count - 1)]) / den;
                    bx[j] = (1 - alpha) * bx[j - 1] + alpha * bx[j];
                    by[j] = (1 - alpha) * by[j - 1] + alpha * by[j];
                    bw[j] = (1 - alpha) * bw[j - 1] + alpha * bw[j];
                }
            if (!(Math.Abs(bw[degree]) > 1e-300)) return null;
            result.Add(new CSMath.XYZ(bx[degree] / bw[degree], by[degree] / bw[degree], elevation));
        }
        return result;
    }

    /// <summary>
    /// A loop's depth is the number of larger loops containing its vertex average, and its parent
    /// is the smallest of those. Even depths start parts, and odd depths become holes in their
    /// parent. For example, three nested squares yield the outer one with the middle as a hole,
    /// plus the inner one alone. crossing reports that holes were dropped.
    /// </summary>
    static List<CadEntity>? SplitTouchingHatch56(CadEntity hatch, out bool crossing)
    {
        CadPoint Inner(List<CadPoint> ring) => new(ring.Average(t => t.X), ring.Average(u => u.Y), ring[0].Z);
        CadEntity Part(List<List<CadPoint>> rings) { var e=MitaNia.Core.Geometry.Clone(hatch);e.Id=Guid.NewGuid();e.HatchLoops=rings;return e;}
        crossing = false; var loops=hatch.HatchLoops; if(loops.Count>MaxHatchPaths || loops.Count==0) return null; var depth=new int[loops.Count];var parent=new int[loops.Count];
        for(int i=0;i<loops.Count;i++){parent[i]=-1;double best=double.MaxValue;var p=Inner(loops[i]);for(int j=0;j<loops.Count;j++){if(i==j||loops[j].Count<3)continue;double ja=Math.Abs(CadRegions.SignedArea(loops[j]));if(ja<=Math.Abs(CadRegions.SignedArea(loops[i])))continue;if(!CadRegions.Inside(p,loops[j]))continue;depth[i]++;if(ja<best){best=ja;parent[i]=j;}}}
        var result=new List<CadEntity>(); for(int outer=0;outer<loops.Count;outer++){ if(depth[outer]%2!=0)continue; var island=new List<List<CadPoint>>{loops[outer]}; for(int i=0;i<loops.Count;i++)if(parent[i]==outer && depth[i]%2==1)island.Add(loops[i]); var candidate=Part(island); if(!CadHatch.TryValidate(candidate,out _)){
            // If even the bare outer loop fails validation, the whole split returns null rather
            // than a partial list.
            var alone=Part([loops[outer]]); if(!CadHatch.TryValidate(alone,out _))return null; crossing|=island.Count>1; candidate=alone;
        } result.Add(candidate);} return result.Count>0?result:null;
    }

    static void RestoreDxfPlotFlags(Func<Stream> path, ACadSharp.CadDocument source, List<string> warnings)
    {
        // Only data, I/O and overflow failures become a warning; other exceptions propagate.
        try { RestoreDxfPlotFlagsCore(path,source); }catch(Exception ex) when(ex is InvalidDataException or IOException or OverflowException){warnings.Add("The DXF plot flag metadata could not be recovered; the reported plot settings may be incomplete. "+ex.Message);}
    }

    static void RestoreDxfPlotFlagsCore(Func<Stream> path, ACadSharp.CadDocument source)
    {
        var recovered=new Dictionary<ulong,PlotFlags>();string kind="";string section="";
        ulong handle=0;int? flags=null;string subclass="";
        // Runs at each code 0 before the per-object state resets, so the finished LAYOUT is
        // stored; a LAYOUT without flags throws.
        void Finish(){if(section=="OBJECTS"&&kind=="LAYOUT"){if(flags==null)throw new InvalidDataException("A DXF LAYOUT object is missing its plot flags.");recovered[handle]=(PlotFlags)flags.Value;}}
        bool sec=false;
        foreach(var tag in DxfAppearanceTags(path,source))
        {
            if(tag.code==0){Finish();kind=tag.value.Trim();subclass="";handle=0;flags=null;if(kind=="SECTION")sec=true;else if(kind=="ENDSEC")section="";continue;}
            if(tag.code==2 && sec){section=tag.value.Trim();sec=false;continue;}
            if(section=="OBJECTS" && kind=="LAYOUT")
            {
                if(tag.code==5 && !ulong.TryParse(tag.value.Trim(),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out handle))throw new InvalidDataException("Invalid DXF LAYOUT handle.");
                // Plot flags count only after the AcDbPlotSettings marker; a second value, or a
                // value outside 0..65535, throws.
                if(tag.code==100)subclass=tag.value.Trim();
                else if(tag.code==70 && subclass=="AcDbPlotSettings"){if(flags!=null || !ushort.TryParse(tag.value.Trim(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var f))throw new InvalidDataException("Duplicate or invalid DXF LAYOUT plot flags.");flags=f;}
            }
        }
        Finish();
        // ToArray resolves every handle before any flag is set, so an unmatched handle throws with
        // no layout changed.
        foreach(var (layout,value) in recovered.Select(pair=>(source.GetCadObject<Layout>(pair.Key)??throw new InvalidDataException("A DXF LAYOUT handle does not match a loaded layout."),pair.Value)).ToArray()) layout.Flags=value;
    }

    static void ValidateLayouts(MitaNia.Core.CadDocument document)
    {
        if(document.Layouts==null || document.NamedPageSetups==null || document.ModelPlotSettings==null || document.Layouts.Count>128 || document.NamedPageSetups.Count>128)throw new InvalidDataException("The layout or page setup lists are missing or exceed the accepted limit.");
        if(!document.ModelPlotSettings.TryValidate(out var why))throw new InvalidDataException(why);
        // Layout and viewport ids share one set, so each id must be unique across both.
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var ids=new HashSet<Guid>();long total=document.Entities.Count;string? bad=null;
        foreach(var layout in document.Layouts)
        {
            if(layout==null||!CadLayouts.IsValidName(layout.Name)||!names.Add(layout.Name)||layout.Id==Guid.Empty||!ids.Add(layout.Id)||layout.TabOrder<0||layout.Entities==null||layout.Viewports==null||layout.Viewports.Count>256||layout.PlotSettings==null)throw new InvalidDataException("Layout with an invalid or duplicate name, identity or contents.");
            if(!layout.PlotSettings.TryValidate(out why))throw new InvalidDataException("Layout "+layout.Name+": "+why);
            total+=layout.Entities.Count;if(total>MaxEntities)throw new InvalidDataException("Model space and layouts together exceed the object limit.");
            Validate(new MitaNia.Core.CadDocument{Entities=layout.Entities,Layers=document.Layers},false);
            foreach(var vp in layout.Viewports)if(vp==null||!vp.TryValidate(out bad)||!ids.Add(vp.Id))throw new InvalidDataException("Layout "+layout.Name+": invalid viewport or duplicate identity.");
        }
        // Clearing the set first lets a page setup reuse a layout name while staying unique among
        // page setups.
        names.Clear();foreach(var page in document.NamedPageSetups){if(page==null||!CadLayouts.IsValidName(page.Name)||!names.Add(page.Name)||page.Settings==null||!page.Settings.TryValidate(out why))throw new InvalidDataException("Page setup with an invalid name or settings.");}
    }
}
