/*
 * Replays an entity's proxy graphics into the importer. ReplayProxyGeometry walks the proxy items
 * in order and keeps a running colour, layer, line weight, fill flag and transform frame. Drawing
 * items are emitted through the importer's Line, Fill and Convert and through ImportProxyArc and
 * ImportProxyText, which turn world-space proxy data into OCS-relative calls to ImportArc and
 * ImportText. The small sealed classes below each hold a few captured values and expose one-line
 * helpers over them. DynamicGraphReader turns dynamic block evaluation data into entity ids,
 * labels, lookup tables and actions on a CadDynamicBlock.
 */
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed partial class Importer
    {
        internal sealed partial class ConversionState
        {
/// <summary>
/// Returns true when replay added at least one target part or one mesh vertex. The caller's frame,
/// layer and colour are changed only while replaying and are restored on exit. Line weight and the
/// fill flag are local to this call.
/// </summary>
internal bool ReplayProxyGeometry()
                    {
                        // Baselines for the part cap and for the final "did anything get added"
                        // test. A null mesh vertex list counts as zero.
                        int before106=importer._target.Count,
                        before2=importer._meshVertices?.Count??0;
                        // Holds the frames saved by push-transform items so that a later pop can
                        // return to them.
                        var stack=new Stack<CadFileService.Frame>();
                        // Saved so the finally block can undo every colour, layer and frame
                        // change, even when replay stops on bad data.
                        var savedFrame=frame;
                        var savedLayer=layer;
                        var savedColor=color;
                        // A null line weight is a real value here, so a separate flag records
                        // whether any line weight item has been seen at all.
                        int? lineWeight=null;
                        bool haveLineWeight=false;
                        // Proxy polygons are filled until a fill-on item turns filling off.
                        bool visible=true;
                        // An InvalidDataException thrown while reading the proxy items ends replay
                        // quietly. Parts already added are kept and still count toward the result.
                        try
                        {
                         foreach(ACadSharp.Entities.ProxyGraphics.IProxyGeometry g in entity.ProxyGeometries)
                        {
                            // The cap is checked before each item, so an item that starts under
                            // the cap may still add several parts past it before the loop stops.
                            if (importer._target.Count - before106 > MaxProxyParts106)
                            {
                                break;
                            }
                            // Marks where this item's parts begin, so the line weight can later be
                            // applied to just those parts.
                            int partsBefore = importer._target.Count;
                            var proxy = new CadFileService.Importer.ReplayedProxy();
                            switch(g)
                            {
                                case ACadSharp.Entities.ProxyGraphics.ProxySubentColor sc:
                                    {
                                        // Indices 1 to 255 give a concrete colour (index 7 becomes
                                        // ColorText of Color 7). 256 gives null, meaning by layer.
                                        // 0 gives the inherited colour, or "BYBLOCK" when there is
                                        // none. Any other index leaves the current colour
                                        // unchanged.
                                        color = sc.ColorIndex switch
                {
                    > 0 and < 256 => CadFileService.ColorText(new ACadSharp.Color((short)sc.ColorIndex)),
                    256 => null,
                    0 => inheritedColor??"BYBLOCK",
                    _ => color
                };
                }
                break;

                                case ACadSharp.Entities.ProxyGraphics.ProxySubentTrueColor tc:
                                    {
                                        // By-layer maps to null and by-block to the inherited
                                        // colour or "BYBLOCK", the same as the indexed case. Any
                                        // other true colour is formatted directly.
                                        color = tc.Color.IsByLayer ? null : tc.Color.IsByBlock ? inheritedColor ?? "BYBLOCK" : CadFileService.ColorText(tc.Color);
                                    }
                                    break;

                                case ACadSharp.Entities.ProxyGraphics.ProxySubentLayer ly:
                                // Out-of-range layer indices are ignored, so the current layer
                                // stays in effect.
                                if (ly.LayerIndex >= 0 && ly.LayerIndex < importer._source.Layers.Count)
                {
                    layer = importer._source.Layers.ElementAt(ly.LayerIndex).Name;
                }
                break;
                // The weight is not applied here. It is stamped onto the parts of this and every
                // later item at the end of each loop pass.
                case ACadSharp.Entities.ProxyGraphics.ProxySubentLineWeight lw:
                lineWeight=CadFileService.ReadLineWeight(lw.LineWeight);
                haveLineWeight=true;
                break;
                // Off makes later polygons draw as closed outlines instead of fills.
                case ACadSharp.Entities.ProxyGraphics.ProxySubentFillon fon:
                visible=fon.IsOn;
                break;
                                
                // The new frame composes the pushed matrix onto the current frame, so nested
                // pushes accumulate. A later pop restores the outer frame.
                case ACadSharp.Entities.ProxyGraphics.ProxyPushModelTransform pm:
                                    {
                                        stack.Push(frame);
                                        frame = frame.Compose(CadFileService.Importer.FrameOf106(pm.TransformationMatrix));
                                    }
                                    break;

                                // Handled exactly like the first push variant.
                                case ACadSharp.Entities.ProxyGraphics.ProxyPushModelTransform2 pm2:
                                    {
                                        stack.Push(frame);
                                        frame = frame.Compose(CadFileService.Importer.FrameOf106(pm2.TransformationMatrix));
                                    }
                                    break;

                                // A pop with nothing pushed is ignored instead of throwing.
                                case ACadSharp.Entities.ProxyGraphics.ProxyPopModelTransform:
                                   if(stack.Count>0) { frame=stack.Pop(); }
                                    break;

                                case ACadSharp.Entities.ProxyGraphics.ProxyPolygon poly:
                                    {
                                        List<CSMath.XYZ>?
                                        pts=poly.Points;
                                        // Fewer than three points cannot make an area, so the
                                        // polygon is skipped entirely.
                                        if (pts == null || pts.Count < 3)
                                        {
                                            break;
                                        }
                                        // Filling needs a mesh vertex list on the importer.
                                        // Without one, or with fill off, the polygon becomes a
                                        // closed line.
                                        if(visible&&importer._meshVertices!=null)
                                        {
                                            importer.Fill(frame,poly.Points);
                                        }
                                        else 
                                        { 
                                            importer.Line(poly.Points,true);
                                        }
                                        break;
                                }
                             
                                case ACadSharp.Entities.ProxyGraphics.ProxyPolyline pl:
                                // A single point makes no segment, so such polylines are skipped.
                                // Two or more points are drawn as an open line.
                                if (pl.Points.Count < 2) { break; }
                                importer.Line(pl.Points, false);
                                break;

                                // Only matches when the embedded polyline is non-null. It is
                                // converted with the current frame, layer and colour at one level
                                // deeper.
                                case ACadSharp.Entities.ProxyGraphics.ProxyLwPolyine { Entity: { } lw }:
                        importer.Convert(lw,frame,layer,color,depth+1);
                                    break;

                                case ACadSharp.Entities.ProxyGraphics.ProxyCircle c085:
                                // The negated test also rejects a NaN radius, not just zero and
                                // negative values.
                                if(!(c085.Radius>0))
                                {
                                    break;
                                }
                                {
                                    // A full turn starting on the OCS X axis. ImportProxyArc turns
                                    // this into a closed circle.
                                    var ocs=CadFileService.Frame.Ocs(c085.Normal);
                                    ImportProxyArc(c085.Center,c085.Normal,c085.Radius,ocs.X,2*Math.PI);
                                }
                                break;

                                case ACadSharp.Entities.ProxyGraphics.ProxyCirclePt3 c3:
                                // Skips the item when Circumcircle reports that no circle passes
                                // through the three points.
                                if(!CadFileService.Importer.Circumcircle(c3.Point1,c3.Point2,c3.Point3,out CSMath.XYZ ca,out CSMath.XYZ norm106,out double rr))
                                {
                                    break;
                                }
                                {
                                    var ocs=CadFileService.Frame.Ocs(norm106);
                                    ImportProxyArc(ca,norm106,rr,ocs.X,2*Math.PI);
                                }
                                break;
                                // As with circles, the negated test skips zero, negative and NaN
                                // radii.
                                case ACadSharp.Entities.ProxyGraphics.ProxyCircularArc ar:
                                if(!(ar.Radius>0))
                                {
                                    break;
                                }
                                ImportProxyArc(ar.Center,ar.Normal,ar.Radius,ar.StartVectorDirection,ar.SweepAngle);
                                break;
                                case ACadSharp.Entities.ProxyGraphics.ProxyCircularArc3Pt a3:
                                    // The fitted centre is stored in proxy.center because AngleAt
                                    // measures angles around it.
                                    if(!CadFileService.Importer.Circumcircle(a3.Point1,a3.Point2,a3.Point3,out proxy.center,out CSMath.XYZ arcNorm,out double arcRadius))
                                    {
                                        break;
                                    }
                                    // The plane's OCS is built from the fitted normal, so AngleAt
                                    // measures angles within the circle's own plane.
                                    var arcPlane=new CadFileService.Importer.ArcPlane { ocs=CadFileService.Frame.Ocs(arcNorm) };
                                    // The middle point only fixes the circle. The sweep comes from
                                    // CadFileService.Sweep applied to the angles of the first and
                                    // third points.
                                    double arcSweep=CadFileService.Sweep(proxy.AngleAt(a3.Point1,ref arcPlane),proxy.AngleAt(a3.Point3,ref arcPlane));
                                    ImportProxyArc(proxy.center,arcNorm,arcRadius,a3.Point1-proxy.center,arcSweep);
                                    break;

                                    case ACadSharp.Entities.ProxyGraphics.ProxyText t:
                                    
                            ImportProxyText(t.StartPoint,t.Normal,t.TextDirection,t.Height,t.Text);
                            break;
                                    case ACadSharp.Entities.ProxyGraphics.ProxyText2 t2:
                          ImportProxyText(t2.StartPoint,t2.Normal,t2.TextDirection,t2.Height,t2.Text);
                           break;
                            case ACadSharp.Entities.ProxyGraphics.ProxyUnicodeText ut:
              ImportProxyText(ut.StartPoint,ut.Normal,ut.TextDirection,ut.Height,ut.Text);
                                    break;

                                    case ACadSharp.Entities.ProxyGraphics.ProxyUnicodeText2 ut2:
                            ImportProxyText(ut2.StartPoint,ut2.Normal,ut2.TextDirection,ut2.Height,ut2.Text);
                                    break;
                                        // Each face becomes one line through its vertices, and
                                        // face indices outside the vertex list are dropped. For
                                        // example, face [0,1,5] with four vertices leaves two
                                        // points and gives an open line. Three or more points give
                                        // a closed line.
                                        case ACadSharp.Entities.ProxyGraphics.ProxyShell shell:

                    proxy.shell = shell;
                    foreach (var face in proxy.shell.Faces)
                    {
                        var loop = face.Where(i => i >= 0 && i < proxy.shell.Vertices.Count).Select(i => proxy.shell.Vertices[i]).ToList();
                        if (loop.Count >= 2) { importer.Line(loop, loop.Count >= 3); }
                    }

                    break;

                case ACadSharp.Entities.ProxyGraphics.ProxyMesh mesh:
                    proxy.mesh = mesh;
                    // Vertices are read in row-major order at row*ColumnCount+column. The grid is
                    // drawn only when enough vertices exist; a 2×3 mesh needs at least 6. It is
                    // drawn as one open line per row, then one per column.
                    if (proxy.mesh.RowCount * proxy.mesh.ColumnCount <= proxy.mesh.Vertices.Count)
                    {
                        for (int row = 0; row < proxy.mesh.RowCount; row++)
                        {
                            importer.Line(Enumerable.Range(0, proxy.mesh.ColumnCount).Select(column => proxy.mesh.Vertices[row * proxy.mesh.ColumnCount + column]), false);
                        }

                        for (int column = 0; column < proxy.mesh.ColumnCount; column++)
                        {
                            importer.Line(Enumerable.Range(0, proxy.mesh.RowCount).Select(row => proxy.mesh.Vertices[row * proxy.mesh.ColumnCount + column]), false);
                        }
                    }

                    break; 
                }
                // Once any line weight item has appeared, every part added by this and each later
                // item gets the most recent weight.
                if(haveLineWeight)
                {
                    for(int n=partsBefore;n<importer._target.Count;n++) { importer._target[n].LineWeight=lineWeight; }
                }
            }
                        }
                       catch(InvalidDataException) { }
                       finally { frame=savedFrame; layer=savedLayer; color=savedColor; }
                       // True when replay added target parts or mesh vertices, even when an
                       // exception cut it short.
                       return importer._target.Count>before106||(importer._meshVertices?.Count??0)>before2;
                    }        
                        
                        /// <summary>
                        /// Converts a world-space arc into OCS terms for ImportArc. The centre is
                        /// moved into the OCS of the normal, and the start angle is the direction
                        /// of the from vector measured in that OCS.
                        /// </summary>
                        internal void ImportProxyArc(CSMath.XYZ center, CSMath.XYZ normal, double radius, CSMath.XYZ from, double sweep)
                        {
                            var ocs = CadFileService.Frame.Ocs(normal);
                            CSMath.XYZ c2 = CadFileService.Importer.ToOcs(center, ocs);
                            double a0 = Math.Atan2(CadFileService.Importer.Dot(from, ocs.Y), CadFileService.Importer.Dot(from, ocs.X));
                            // Negative sweeps become positive ones running from the other end. For
                            // example, a0=π/2 and sweep=-π/2 become a0=0 and sweep=π/2, which
                            // covers the same arc.
                            if (sweep < 0)
                            {
                                a0 += sweep;
                                sweep = -sweep;
                            }

                            // Any sweep within 1e-12 of a full turn becomes a closed circle from 0
                            // to 2π, whatever the start angle was.
                            if (sweep >= 2 * Math.PI - 1e-12)
                            {
                                ImportArc(c2, normal, radius, 0, 2 * Math.PI, true, 0);
                            }
                            else
                            {
                                ImportArc(c2, normal, radius, a0, a0 + sweep, false, 0);
                            }
                        }

                        /// <summary>
                        /// Converts world-space proxy text into ImportText arguments. The insertion
                        /// point goes into the OCS of the normal, and the rotation is the angle of
                        /// the text direction in that OCS.
                        /// </summary>
                        internal void ImportProxyText(CSMath.XYZ point, CSMath.XYZ normal, CSMath.XYZ direction, double height, string text)
                        {
                            // Empty text is dropped. So is text whose height is zero, negative or
                            // NaN.
                            if (string.IsNullOrEmpty(text) || !(height > 0))
                            {
                                return;
                            }

                            var ocs = CadFileService.Frame.Ocs(normal);
                            ImportText(CadFileService.Importer.ToOcs(point, ocs), height, Math.Atan2(CadFileService.Importer.Dot(direction, ocs.Y), CadFileService.Importer.Dot(direction, ocs.X)), text, normal);
                        }
            }

            /// <summary>
            /// Holds one offset, lift. arj adds it to a point, and ari does the same and then
            /// passes the sum through CadFileService.V.
            /// </summary>
            internal sealed class fd
            {
                public MitaNia.Core.CadPoint lift;
                internal CSMath.XYZ ari(MitaNia.Core.CadPoint p)
                            {
                                return CadFileService.V(p + lift);
                            }

                            internal MitaNia.Core.CadPoint arj(MitaNia.Core.CadPoint p)
                            {
                                return p + lift;
                            }
            }

            /// <summary>
            /// Reads the mesh vertex at a given row in the fixed column, using the same row-major
            /// index as the mesh replay.
            /// </summary>
            internal sealed class fe
            {
                public int column;
                public CadFileService.Importer.ReplayedProxy proxy;
                internal CSMath.XYZ arl(int row)
                            {
                                return proxy.mesh.Vertices[row * proxy.mesh.ColumnCount + column];
                            }
            }

            /// <summary>
            /// Holds two polylines, a 2D polyline, an ellipse and two axis vectors, plus the
            /// conversion state used by arr for the importer's Transform.
            /// </summary>
            internal sealed class ff
            {
                public ACadSharp.Entities.LwPolyline arm;
                public ACadSharp.Entities.LwPolyline arn;
                public ACadSharp.Entities.Polyline2D aro;
                public ACadSharp.Entities.Ellipse arp;
                public CSMath.XYZ axis;
                public CSMath.XYZ minor;
                public CadFileService.Importer.ConversionState state;
                /// <summary>
                /// Lifts a vertex to 3D at arm's elevation, then passes it through the importer's
                /// Transform.
                /// </summary>
                internal MitaNia.Core.CadPoint arr(ACadSharp.Entities.LwPolyline.Vertex v)
                            {
                                return this.state.importer.Transform(new CSMath.XYZ(v.Location.X, v.Location.Y, this.arm.Elevation));
                            }

                            /// <summary>
                            /// Pairs the vertex at arn's elevation with its bulge. No transform is
                            /// applied here.
                            /// </summary>
                            internal ValueTuple<CSMath.XYZ, double> ars(ACadSharp.Entities.LwPolyline.Vertex v)
                            {
                                return new ValueTuple<CSMath.XYZ, double>(new CSMath.XYZ(v.Location.X, v.Location.Y, this.arn.Elevation), v.Bulge);
                            }

                            internal ValueTuple<CSMath.XYZ, double> art(ACadSharp.Entities.Vertex2D v)
                            {
                                return new ValueTuple<CSMath.XYZ, double>(new CSMath.XYZ(v.Location.X, v.Location.Y, this.aro.Elevation), v.Bulge);
                            }

                            /// <summary>
                            /// Evaluates the ellipse at parameter t. For example, t=0 gives
                            /// centre+axis and t=π/2 gives centre+minor.
                            /// </summary>
                            internal CSMath.XYZ aru(double t)
                            {
                                return this.arp.Center + this.axis * Math.Cos(t) + this.minor * Math.Sin(t);
                            }
            }

            /// <summary>
            /// Scales vertex values by captured factors. A flip of -1 negates each bulge, and
            /// widthScale multiplies the start and end widths.
            /// </summary>
            internal sealed class fg
            {
                public double flip;
                public double widthScale;
                internal double arv(ACadSharp.Entities.LwPolyline.Vertex v)
                            {
                                return v.Bulge * this.flip;
                            }

                            internal double arw(ACadSharp.Entities.LwPolyline.Vertex v)
                            {
                                return v.StartWidth * this.widthScale;
                            }

                            internal double arx(ACadSharp.Entities.LwPolyline.Vertex v)
                            {
                                return v.EndWidth * this.widthScale;
                            }
            }

            /// <summary>
            /// arz and asa both place a 2D value at the hatch elevation, map it through the
            /// captured OCS frame, then through the importer's Transform. They differ only in their
            /// input type.
            /// </summary>
            internal sealed class fh
            {
                public CadFileService.Frame ocs;
                public ACadSharp.Entities.Hatch hatch;
                public CadFileService.Importer.ConversionState state;
                internal MitaNia.Core.CadPoint arz(MitaNia.Core.CadPoint point)
                            {
                                return this.state.importer.Transform(this.ocs.Apply(new CSMath.XYZ(point.X, point.Y, this.hatch.Elevation)));
                            }

                            internal MitaNia.Core.CadPoint asa(CSMath.XY seed)
                            {
                                return this.state.importer.Transform(this.ocs.Apply(new CSMath.XYZ(seed.X, seed.Y, this.hatch.Elevation)));
                            }
            }

            /// <summary>
            /// asb ignores the point list. It returns true when the depth stored at the index is no
            /// greater than deepest.
            /// </summary>
            internal sealed class fi
            {
                public IReadOnlyList<int> depths;
                public int deepest;
                internal bool asb(List<MitaNia.Core.CadPoint> points, int index)
                            {
                                return this.depths[index] <= this.deepest;
                            }
            }

            /// <summary>
            /// Holds per-item data while replaying a proxy stream: the fitted arc centre, and the
            /// current shell or mesh.
            /// </summary>
            internal sealed class ReplayedProxy
            {
                public CSMath.XYZ center;
                public ACadSharp.Entities.ProxyGraphics.ProxyShell shell;
                public ACadSharp.Entities.ProxyGraphics.ProxyMesh mesh;
                public Func<int, bool> asg;
                public Func<int, CSMath.XYZ> ash;
                /// <summary>
                /// Angle of p around center, measured on the plane's OCS X and Y axes, in the range
                /// -π to π.
                /// </summary>
                internal double AngleAt(CSMath.XYZ p, ref CadFileService.Importer.ArcPlane plane)
                            {
                                return Math.Atan2(CadFileService.Importer.Dot(p - this.center, plane.ocs.Y), CadFileService.Importer.Dot(p - this.center, plane.ocs.X));
                            }

                            internal bool HasVertex(int i)
                            {
                                // HasVertex guards Vertex, which indexes without checking bounds.
                                return i >= 0 && i < this.shell.Vertices.Count;
                            }

                            internal CSMath.XYZ Vertex(int i)
                            {
                                return this.shell.Vertices[i];
                            }
            }

            /// <summary>
            /// Reads the mesh vertex in the fixed row at a given column, using the row-major index.
            /// </summary>
            internal sealed class fm
            {
                public int row;
                public CadFileService.Importer.ReplayedProxy proxy;
                internal CSMath.XYZ asm(int column)
                            {
                                return this.proxy.mesh.Vertices[this.row * this.proxy.mesh.ColumnCount + column];
                            }
            }

            /// <summary>
            /// Reads dynamic block evaluation data into a CadDynamicBlock. index maps entity
            /// handles to positions, byNode maps graph node indices to created parameters, and
            /// nodes is the graph's node list.
            /// </summary>
            internal sealed class DynamicGraphReader
            {
                public Dictionary<ulong, int> index;
                public MitaNia.Core.CadDynamicBlock dynamic;
                public Dictionary<int, MitaNia.Core.CadBlockParameter> byNode;
                public HashSet<EvaluationExpression> listed;
                public List<EvaluationGraph.Node> nodes;
                public Func<EvaluationGraph.Edge, MitaNia.Core.CadBlockParameter> asq;
                /// <summary>
                /// Skips null entities and handles missing from index. Each remaining entity maps
                /// to an id built from its position, and repeated ids are removed.
                /// </summary>
                internal List<Guid> Entities(IEnumerable<ACadSharp.Entities.Entity> entities)
                    {
                        return entities.Where(e => e != null && this.index.ContainsKey(e.Handle)).Select(e => MitaNia.Core.CadDynamicBlocks.IndexId(this.index[e.Handle]))
                           .Distinct().ToList();
                    }

                    /// <summary>
                    /// Keeps the element's own name unless it is blank or already used by a
                    /// parameter. In those cases it takes a fresh unique name from the prefix.
                    /// </summary>
                    internal string Label(BlockElement element, string prefix)
                    {
                        return string.IsNullOrWhiteSpace(element.ElementName) || this.dynamic.Parameter(element.ElementName) != null ? this.dynamic.UniqueName(prefix) : element.ElementName;
                    }

                /// <summary>
                /// The parameter created for the edge's source node, or null if that node has none.
                /// </summary>
                internal MitaNia.Core.CadBlockParameter SourceParameter(EvaluationGraph.Edge e)
                    {
                        return this.byNode.GetValueOrDefault(e.FromNodeIndex);
                    }

                    internal void Action(BlockLookupAction lookup)
                    {
                        // Maps each node's expression id to its parameter. If two nodes share an
                        // expression id, the first one found keeps it.
                        var defined = new Dictionary<int, MitaNia.Core.CadBlockParameter>();
                        foreach (var (nodeIndex, p) in this.byNode)
                        {
                            if (this.nodes[nodeIndex].Expression is { } expr)
                            {
                                _ = defined.TryAdd(expr.Id, p);
                            }
                        }

                        // Columns not flagged as the lookup property are inputs. The first flagged
                        // column is the key.
                        List<BlockLookupAction.ColumnData> inputs = lookup.Columns.Where(c => !c.IsLookupProperty).ToList();
                        BlockLookupAction.ColumnData? keyColumn = lookup.Columns.FirstOrDefault(c => c.IsLookupProperty);
                        // Nothing is added unless the key column exists and resolves to a
                        // parameter whose Type is "Lookup".
                        if (keyColumn == null || !defined.TryGetValue(keyColumn.NodeId, out MitaNia.Core.CadBlockParameter? key) || key.Type != "Lookup")
                        {
                            return;
                        }

                        var columnNames = new List<string>();
                        var sources = new List<BlockLookupAction.ColumnData>();
                        // Input columns with no known parameter are left out of the table, and
                        // sources stays aligned with columnNames.
                        foreach (BlockLookupAction.ColumnData column in inputs)
                        {
                            if (defined.TryGetValue(column.NodeId, out MitaNia.Core.CadBlockParameter? p))
                            {
                                columnNames.Add(CadFileService.Importer.stretchAxis(column, p));
                                sources.Add(column);
                            }
                        }

                        // The key column's row count sets the table size. Shorter input columns
                        // are padded with empty strings.
                        int rowCount = keyColumn.Rows.Count;
                        var table = new MitaNia.Core.CadBlockTable { Name = this.dynamic.UniqueName("Lookup table"), Kind = "Lookup" };
                        table.Columns = [.. columnNames, key.Name];
                        table.ReadOnly = keyColumn.IsReadOnly;
                        // Each row lists the input values in column order and ends with the key
                        // value. For example, with three key rows and a two-row input, row 2 gets
                        // "" for that input.
                        table.Rows = Enumerable.Range(0, rowCount)
                           .Select(r => sources.Select(s => r < s.Rows.Count ? s.Rows[r] : "").Append(keyColumn.Rows[r]).ToList()).ToList();
                        this.dynamic.Tables.Add(table);
                        this.dynamic.Actions.Add(new MitaNia.Core.CadBlockAction { Type = "Lookup", Parameter = key.Name, Name = this.Label(lookup, "Lookup") });
                    }
            }

            /// <summary>
            /// asx is true when a parameter has the same Type as the captured one.
            /// </summary>
            internal sealed class fq
            {
                public MitaNia.Core.CadBlockParameter p;
                internal bool asx(MitaNia.Core.CadBlockParameter x)
                            {
                                return x.Type == this.p.Type;
                            }
            }

            /// <summary>
            /// asy is true for ids that are not in the visible set.
            /// </summary>
            internal sealed class fr
            {
                public HashSet<Guid> visible;
                internal bool asy(Guid id)
                            {
                                return !this.visible.Contains(id);
                            }
            }

            /// <summary>
            /// Couples a target node index with an action, so edges and points can be tested
            /// against them.
            /// </summary>
            internal sealed class ActionFrame
            {
                public int target;
                public MitaNia.Core.CadBlockAction action;
                internal bool EndsAtTarget(EvaluationGraph.Edge e)
                            {
                                return e.ToNodeIndex == this.target;
                            }

                            /// <summary>
                            /// An inclusive box test with 1e-9 slack on each side. A point at
                            /// FrameMax.X+5e-10 still counts as inside.
                            /// </summary>
                            internal bool Contains(MitaNia.Core.CadPoint q)
                            {
                                return q.X >= this.action.FrameMin.X - 1e-09 && q.X <= this.action.FrameMax.X + 1e-09 && q.Y >= this.action.FrameMin.Y - 1e-09 && q.Y <= this.action.FrameMax.Y + 1e-09;
                            }
            }

            /// <summary>
            /// Contains is true for expressions the reader has listed that are not yet in shown.
            /// </summary>
            internal sealed class UnshownExpressions
            {
                public HashSet<EvaluationExpression> shown;
                public CadFileService.Importer.DynamicGraphReader reader;
                internal bool Contains(KeyValuePair<EvaluationExpression, string> e)
                            {
                                return this.reader.listed.Contains(e.Key) && !this.shown.Contains(e.Key);
                            }
            }
        }
    }
