/*
 * Builds an IFC4 STEP text file from the MEP design in one pass. Every entity line goes through a
 * private writer that numbers lines in the order they are added, so each reference points at a
 * line written earlier. The fixed header comes first: owner history, the geometry context and the
 * units. The spatial tree follows (project, site, building, storeys). Duct and carrier parts come
 * next with their ports and property sets, then electrical devices, cables and circuits, then
 * openings. Relations that need every product id come last: storey containment, port connections
 * and system grouping. The STEP header is prepended once all lines exist.
 */
namespace VectorMEP;

/// <summary>
/// Writes the design as IFC4 step text.
///
/// Ducts and their fittings, and cable carriers and their fittings, are written as distribution
/// elements with their ports, and the ports are connected where the network joins them. Building
/// storeys carry the levels' elevations, and every element is contained in the storey it sits on.
/// The geometry is the element's tessellated solid.
///
/// Electrical devices and cables are written as their IFC counterparts, circuits as distribution
/// circuits holding the elements they serve, and the elements are grouped into the distribution
/// systems they belong to. Openings are written as building element proxies that provide for a void.
/// </summary>
public static class MepIfc
{
    /// <summary>
    /// The 64 symbols that IFC GlobalIds are spelled in; a symbol's position is its 6-bit digit
    /// value, which IfcGuid uses when it turns the packed number into characters.
    /// </summary>
    private const string Base64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>The contents of an .ifc file for this document.
    /// If a space is given, only its contents are exported.</summary>
    public static string Export(MitaNia.Core.CadDocument document, IEnumerable<MitaNia.Core.CadEntity> space, string fileName = "vectormep.ifc")
    {
        // Each call makes a new random Guid, so every rooted entity and relation gets its own
        // quoted 22-character GlobalId.
        string Guid() => Text(IfcGuid(System.Guid.NewGuid()));

        // The project supplies storeys, systems and series; the network supplies the parts,
        // electrical elements, ends and joints, limited to the given space.
        var model = MepProject.Of(document);
        var network = MepNetwork.Of(document, space);
        // All entity lines pass through this one writer, so ids rise by one per Add and the
        // returned id is the only handle for referring to a line later.
        var w = new Writer();

        // The person, organisation, application and owner-history chain must exist before any
        // rooted entity, because every rooted entity's second attribute references the owner
        // history.
        var person = w.Add("IFCPERSON($,$,'',$,$,$,$,$)");
        var company = w.Add($"IFCORGANIZATION($,'Vector MEP',$,$,$)");
        var personOrg = w.Add($"IFCPERSONANDORGANIZATION({Ref(person)},{Ref(company)},$)");
        var application = w.Add($"IFCAPPLICATION({Ref(company)},'0.1','Vector MEP','VectorMEP')");
        // The owner history records the change action as ADDED and the creation date as Unix
        // seconds.
        int owner = w.Add($"IFCOWNERHISTORY({Ref(personOrg)},{Ref(application)},$,.ADDED.,$,$,$,{DateTimeOffset.UtcNow.ToUnixTimeSeconds()})");

        // A single world origin and axis anchor the 3D model context, which has a precision of
        // 1E-05.
        int origin = w.Add("IFCCARTESIANPOINT((0.,0.,0.))");
        var axis = w.Add($"IFCAXIS2PLACEMENT3D({Ref(origin)},$,$)");
        int context = w.Add($"IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,{Ref(axis)},$)");
        // Every tessellated shape is attached to this Body subcontext rather than to the main
        // context.
        int body = w.Add($"IFCGEOMETRICREPRESENTATIONSUBCONTEXT('Body','Model',*,*,*,*,{Ref(context)},$,.MODEL_VIEW.,$)");

        /// Places a child element over another placement (or the world when there is none) at an elevation.
        int Place(int? relativeTo, double z)
        {
            // Each call writes a fresh point, axis and placement; for example,
            // Place(buildingPlacement, 3000) offsets a storey 3000 mm above the building along Z
            // only, and a null parent writes $ so the placement is relative to the world.
            int point = w.Add("IFCCARTESIANPOINT((0.,0.," + Real(z) + "))");
            int placementAxis = w.Add("IFCAXIS2PLACEMENT3D(" + Ref(point) + ",$,$)");
            return w.Add($"IFCLOCALPLACEMENT({(relativeTo is int r ? Ref(r) : "$")},{Ref(placementAxis)})");
        }

        /// The tessellated body of an element, as a product-definition shape, or null when
        /// there is nothing to build a surface from.
        int? RepresentationFor(MitaNia.Core.CadEntity entity, double elevation)
        {
            // Uses the same steps as the inline geometry blocks below, and only the electrical
            // loop calls it: world vertices are shifted down by the storey elevation, because the
            // product's placement already sits at that height.
            var (origins, triangles) = Body(entity);
            if (triangles.Count == 0) return null;

            var points = string.Join(",", origins.Select(p => $"({Real(p.X)},{Real(p.Y)},{Real(p.Z - elevation)})"));
            int point = w.Add($"IFCCARTESIANPOINTLIST3D(({points}),$)");
            // IFCTRIANGULATEDFACESET indexes its point list from 1, so the zero-based triangle
            // indices from Body are each raised by one.
            var faces = string.Join(",", triangles.Select(t => $"({t.Item1 + 1},{t.Item2 + 1},{t.Item3 + 1})"));
            int tess = w.Add($"IFCTRIANGULATEDFACESET({Ref(point)},$,.T.,({faces}),$)");
            int repr = w.Add($"IFCSHAPEREPRESENTATION({Ref(body)},'Body','Tessellation',({Ref(tess)}))");
            return w.Add($"IFCPRODUCTDEFINITIONSHAPE($,$,({Ref(repr)}))");
        }

        // Lengths are in millimetres, so every coordinate and size written through Real is in
        // millimetres, while area and volume use plain SI units.
        var millimetre = w.Add("IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)");
        var squareMetre = w.Add("IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.)");
        var cubicMetre = w.Add("IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.)");
        var radian = w.Add("IFCSIUNIT(*,.PLANEANGLEUNIT.,$,.RADIAN.)");
        int units = w.Add($"IFCUNITASSIGNMENT({List([millimetre, squareMetre, cubicMetre, radian])})");

        // An empty project name falls back to a fixed default label.
        int project = w.Add($"IFCPROJECT({Guid()},{Ref(owner)},{Text(model.Name.Length > 0 ? model.Name : "Vector MEP project")},$,$,$,$,({Ref(context)}),{Ref(units)})");
        int sitePlacement = Place(null, 0);
        int site = w.Add($"IFCSITE({Guid()},{Ref(owner)},'Site',$,$,{Ref(sitePlacement)},$,$,.ELEMENT.,$,$,$,$,$)");
        int buildingPlacement = Place(sitePlacement, 0);
        int building = w.Add($"IFCBUILDING({Guid()},{Ref(owner)},'Building',$,$,{Ref(buildingPlacement)},$,$,.ELEMENT.,$,$,$)");

        // Each storey keeps both its building-storey id, used by the containment relations, and
        // its placement id, which every element on that storey is placed relative to.
        var storeyIds = new Dictionary<MepStorey, (int Id, int Placement)>();
        foreach (var storey in model.Storeys)
        {
            int placement = Place(buildingPlacement, storey.Elevation);
            // The storey's elevation is written twice: as the Z offset of its placement and as the
            // storey's Elevation attribute.
            storeyIds[storey] = (w.Add($"IFCBUILDINGSTOREY({Guid()},{Ref(owner)},{Text(storey.Name)},$,$,{Ref(placement)},$,$,.ELEMENT.,{Real(storey.Elevation)})"), placement);
        }

        w.Add($"IFCRELAGGREGATES({Guid()},{Ref(owner)},$,$,{Ref(project)},({Ref(site)}))");
        w.Add($"IFCRELAGGREGATES({Guid()},{Ref(owner)},$,$,{Ref(site)},({Ref(building)}))");
        // Links the tree as project, site, building, then all storeys in the order they were
        // added.
        w.Add($"IFCRELAGGREGATES({Guid()},{Ref(owner)},$,$,{Ref(building)},{List(storeyIds.Values.Select(s => s.Id))})");

        // Keyed by owning entity and end index, this maps to the port written for that end; the
        // parts loop fills it and the joints loop further down reads it, so ports must all exist
        // before any connection is written.
        var entityProxyIds = new Dictionary<(MitaNia.Core.CadEntity, int), int>();

        // Product ids per storey; all three element loops fill this, and one containment relation
        // per storey is written at the end.
        var contained = new Dictionary<MepStorey, List<int>>();
        // Duct and carrier product ids per system name, compared case-insensitively, so "SUP" and
        // "sup" form one group named by whichever spelling appeared first.
        var systemMembers = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (entity, part) in network.Parts)
        {
            // The part's own connection ends; their average point decides the storey.
            var entityEnds = part.Ends(entity).ToList();
            // For example, ends at Z 3000 and Z 3200 average to 3100, which selects the storey
            // containing that height. A part with no ends uses its block's base point, or the
            // origin when there is no block.
            var origin2 = entityEnds.Count > 0
                ? entityEnds.Aggregate(default(MitaNia.Core.CadPoint), (s, e) => s + e.Point) * (1.0 / entityEnds.Count)
                : entity.Native?.BasePoint ?? default;
            // When no storey contains the height, the first storey is used, so the model needs at
            // least one storey.
            var storey = model.StoreyAt(origin2.Z) ?? model.Storeys[0];
            int placement = storeyIds[storey].Placement;

            var (origins, triangles) = Body(entity);
            int? representation = null;
            if (triangles.Count > 0)
            {
                var points = string.Join(",", origins.Select(p => $"({Real(p.X)},{Real(p.Y)},{Real(p.Z - storey.Elevation)})"));
                var point = w.Add($"IFCCARTESIANPOINTLIST3D(({points}),$)");
                var faces = string.Join(",", triangles.Select(t => $"({t.Item1 + 1},{t.Item2 + 1},{t.Item3 + 1})"));
                int tess = w.Add($"IFCTRIANGULATEDFACESET({Ref(point)},$,.T.,({faces}),$)");
                int repr = w.Add($"IFCSHAPEREPRESENTATION({Ref(body)},'Body','Tessellation',({Ref(tess)}))");
                representation = w.Add($"IFCPRODUCTDEFINITIONSHAPE($,$,({Ref(repr)}))");
            }

            // The product's placement is a zero offset from the storey placement, because the
            // tessellated vertices already carry their own position relative to the storey.
            int productPlacement = w.Add($"IFCLOCALPLACEMENT({Ref(placement)},{Ref(w.Add($"IFCAXIS2PLACEMENT3D({Ref(w.Add("IFCCARTESIANPOINT((0.,0.,0.))"))},$,$)"))})");
            // A carrier name marks the part as a cable carrier; otherwise it is treated as
            // ductwork. The name or the kind name, followed by the section text, becomes the
            // element's Name.
            string? carrierName = MepCommonParts.CarrierName(model, part);
            string role = carrierName ?? MepCalc.KindName(part);
            string niceName = Text($"{role} {part.Section.Text}");
            // Holds the eight shared IfcProduct attributes (GlobalId, owner, Name, Description,
            // ObjectType, placement, representation, Tag); each branch below appends its
            // predefined type, and $ stands in for any absent shape.
            string header = $"{Guid()},{Ref(owner)},{niceName},$,$,{Ref(productPlacement)},{(representation is int rep ? Ref(rep) : "$")},$";
            var carrier = MepCommonParts.CarrierOf(model, part);
            // Only straight carrier segments use this type; any carrier other than ladder,
            // trunking or conduit is written as a cable tray.
            string segment = carrier switch
            {
                MepCarrier.Ladder => "CABLELADDERSEGMENT",
                MepCarrier.Trunking => "CABLETRUNKINGSEGMENT",
                MepCarrier.Conduit => "CONDUITSEGMENT",
                _ => "CABLETRAYSEGMENT"
            };
            // Carrier tees and outlets with four or more connectors become CROSS fittings, and
            // fewer become TEE. Ducts are flexible or rigid according to their series' Flexible
            // flag, and a missing series counts as rigid. Component subtypes are matched
            // case-insensitively, with any other subtype written as a balancing damper. Kinds not
            // listed fall through to a generic fitting for carriers and to an air handler for
            // ducts.
            string element = carrierName is not null
                ? part.Kind switch
                {
                    MepPartKind.Duct => $"IFCCABLECARRIERSEGMENT({header},.{segment}.)",
                    MepPartKind.Bend => $"IFCCABLECARRIERFITTING({header},.BEND.)",
                    MepPartKind.Reduction => $"IFCCABLECARRIERFITTING({header},.REDUCER.)",
                    MepPartKind.Tee or MepPartKind.Outlet => $"IFCCABLECARRIERFITTING({header},.{(part.Connectors.Count >= 4 ? "CROSS" : "TEE")}.)",
                    MepPartKind.Support => $"IFCDISCRETEACCESSORY({header},.BRACKET.)",
                    _ => $"IFCCABLECARRIERFITTING({header},.NOTDEFINED.)"
                }
                : part.Kind switch
                {
                    MepPartKind.Duct => $"IFCDUCTSEGMENT({header},.{(model.Series(part.Series)?.Flexible == true ? "FLEXIBLESEGMENT" : "RIGIDSEGMENT")}.)",
                    MepPartKind.Bend => $"IFCDUCTFITTING({header},.BEND.)",
                    MepPartKind.Reduction => $"IFCDUCTFITTING({header},.TRANSITION.)",
                    MepPartKind.Tee or MepPartKind.Outlet or MepPartKind.Plate or MepPartKind.Node => $"IFCDUCTFITTING({header},.JUNCTION.)",
                    MepPartKind.Cap => $"IFCDUCTFITTING({header},.EXIT.)",
                    MepPartKind.Cover => part.Connectors.Count > 0 ? $"IFCDUCTFITTING({header},.EXIT.)" : $"IFCDISCRETEACCESSORY({header},.NOTDEFINED.)",
                    MepPartKind.Support => $"IFCDISCRETEACCESSORY({header},.BRACKET.)",
                    MepPartKind.Terminal => $"IFCAIRTERMINAL({header},.{(part.Section.Rectangular ? "GRILLE" : "DIFFUSER")}.)",
                    MepPartKind.Component => (part.Subtype.ToUpperInvariant()) switch
                    {
                        "FIREDAMPER" => $"IFCDAMPER({header},.FIREDAMPER.)",
                        "SILENCER" => $"IFCDUCTSILENCER({header},.NOTDEFINED.)",
                        "FILTER" => $"IFCFILTER({header},.AIRPARTICLEFILTER.)",
                        _ => $"IFCDAMPER({header},.BALANCINGDAMPER.)"
                    },
                    _ => $"IFCUNITARYEQUIPMENT({header},.AIRHANDLER.)"
                };
            int productId = w.Add(element);
            // The storey and system lists are created on first use; every part joins its system
            // group, including an empty-named one when System is empty.
            if (!contained.TryGetValue(storey, out var inStorey)) contained[storey] = inStorey = [];
            inStorey.Add(productId);
            if (!systemMembers.TryGetValue(part.System, out var inSystem)) systemMembers[part.System] = inSystem = [];
            inSystem.Add(productId);

            var ports = new List<int>();
            // Ports come from the part's own ends, followed by any further network ends owned by
            // the same entity whose index lies past those ends, so no end is written twice.
            var portEnds = entityEnds.Concat(network.Ends.Where(e => ReferenceEquals(e.Owner, entity) && e.Index >= entityEnds.Count)).ToArray();
            for (int i = 0; i < portEnds.Length; i++)
            {
                var e = portEnds[i];
                // Each port is placed at its end point relative to the storey placement, with Z
                // reduced by the storey elevation.
                int localPoint = w.Add($"IFCCARTESIANPOINT(({Real(e.Point.X)},{Real(e.Point.Y)},{Real(e.Point.Z - storey.Elevation)}))");
                int localPlacement = w.Add($"IFCLOCALPLACEMENT({Ref(placement)},{Ref(w.Add($"IFCAXIS2PLACEMENT3D({Ref(localPoint)},$,$)"))})");
                // Ports are bidirectional. Carrier ports get the cable-carrier and electrical
                // types, and duct ports get the duct and air-conditioning types.
                int port = w.Add($"IFCDISTRIBUTIONPORT({Guid()},{Ref(owner)},{Text($"Port {i + 1}")},$,$,{Ref(localPlacement)},$,.SOURCEANDSINK.,.{(carrierName is not null ? "CABLECARRIER" : "DUCT")}.,.{(carrierName is not null ? "ELECTRICAL" : "AIRCONDITIONING")}.)");
                ports.Add(port);
                entityProxyIds[(entity, e.Index)] = port;
            }
            // Nests the ports under their product; a part with no ends gets no nesting relation.
            if (ports.Count > 0) w.Add($"IFCRELNESTS({Guid()},{Ref(owner)},$,$,{Ref(productId)},{List(ports)})");

            var properties = new List<int>
            {
                w.Add($"IFCPROPERTYSINGLEVALUE('Section',$,IFCLABEL({Text(part.Section.Text)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('System',$,IFCLABEL({Text(part.System)}),$)")
            };
            // Optional text fields are written only when they are non-empty, while Section and
            // System are always written.
            if (part.Series.Length > 0) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Series',$,IFCLABEL({Text(part.Series)}),$)"));
            if (part.Insulation.Length > 0) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Insulation',$,IFCLABEL({Text(part.Insulation)}),$)"));
            if (part.Status.Length > 0) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Status',$,IFCLABEL({Text(part.Status)}),$)"));
            if (part.InstallationCode.Length > 0) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('InstallationCode',$,IFCLABEL({Text(part.InstallationCode)}),$)"));
            if (part.Classification.Length > 0) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Classification',$,IFCLABEL({Text(part.Classification)}),$)"));
            var userData = MitaNia.Core.CadXData.Get(document, entity.Id, "VECTORMEPUSER");
            // The user extended data needs at least four entries, and the fourth holds the labels
            // text.
            if (userData is { Count: >= 4 } && userData[3].Item2.Length > 0)
                properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Labels',$,IFCLABEL({Text(userData[3].Item2)}),$)"));
            if (part.Kind == MepPartKind.Terminal) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('DesignFlow_m3h',$,IFCREAL({Real(part.Flow)}),$)"));

            var calc = MitaNia.Core.CadXData.Get(document, entity.Id, "VECTORMEPCALC");
            // Calculation data needs at least five entries. Entries 1 to 3 are inserted as stored
            // inside IFCREAL, without going through Real.
            if (calc is { Count: >= 5 })
            {
                properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Flow_m3h',$,IFCREAL({calc[1].Item2}),$)"));
                properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Velocity_ms',$,IFCREAL({calc[2].Item2}),$)"));
                properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('PressureDrop_Pa',$,IFCREAL({calc[3].Item2}),$)"));
            }

            // Each product gets its own property set named VectorMEP, linked by a single-object
            // relation.
            int set = w.Add($"IFCPROPERTYSET({Guid()},{Ref(owner)},'VectorMEP',$,{List(properties)})");
            w.Add($"IFCRELDEFINESBYPROPERTIES({Guid()},{Ref(owner)},$,$,({Ref(productId)}),{Ref(set)})");
        }

        // Entities are compared by reference, so circuit membership below only matches the same
        // entity instances that were written here.
        var electricalIds = new Dictionary<MitaNia.Core.CadEntity, int>(ReferenceEqualityComparer.Instance);
        var systems = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (entity, part) in network.Electrical)
        {
            // Marks and packets are skipped entirely: they get no product, no storey and no system
            // membership.
            if (MepCommonParts.IsMark(part) || MepCommonParts.IsPacket(part)) continue;

            // Cable data takes precedence; device data is read only when the entity is not a
            // cable, so at most one of cable and data is non-null.
            var cable = MepCableData.Read(document, entity);
            var data = cable is null ? MepElectricalData.Read(document, entity)?.World(entity) : null;
            var path = cable?.World(entity);
            // The storey is chosen from the cable's first path point, or otherwise from the device
            // origin, then the block base point, then the origin.
            var location = path is { Count: > 0 } ? path[0] : data?.Origin ?? entity.Native?.BasePoint ?? default;
            var device = model.StoreyAt(location.Z) ?? model.Storeys[0];
            int storey = storeyIds[device].Placement;
            int? representation = RepresentationFor(entity, device.Elevation);
            int placement = w.Add($"IFCLOCALPLACEMENT({Ref(storey)},{Ref(w.Add($"IFCAXIS2PLACEMENT3D({Ref(w.Add("IFCCARTESIANPOINT((0.,0.,0.))"))},$,$)"))})");

            // The electrical system type refines some predefined types, for example emergency
            // lighting becomes SECURITYLIGHTING; it is null when the part's system is not defined.
            var kind = model.Electrical.System(part.System)?.Type;
            // The Tag is the switchboard code for a switchboard that has one, otherwise the cable
            // number; an empty result writes $.
            string tag = data is { Class: MepProductClass.Switchboard } && data.Code.Length > 0 ? data.Code : cable?.Number ?? "";
            string header = $"{Guid()},{Ref(owner)},{Text(MepCommonParts.Title(part))},$,$,{Ref(placement)},{(representation is int rep ? Ref(rep) : "$")},{(tag.Length > 0 ? Text(tag) : "$")}";

            // Cables always become cable segments. Devices map by product class, and a missing or
            // unlisted class becomes a generic electric appliance.
            string element = cable is not null
                ? $"IFCCABLESEGMENT({header},.CABLESEGMENT.)"
                : data?.Class switch
                {
                    MepProductClass.Switchboard => $"IFCELECTRICDISTRIBUTIONBOARD({header},.DISTRIBUTIONBOARD.)",
                    MepProductClass.Luminaire => $"IFCLIGHTFIXTURE({header},.{(kind == MepElectricalSystemType.EmergencyLighting ? "SECURITYLIGHTING" : "NOTDEFINED")}.)",
                    MepProductClass.Socket => $"IFCOUTLET({header},.POWEROUTLET.)",
                    MepProductClass.DataOutlet => $"IFCOUTLET({header},.{(kind == MepElectricalSystemType.Communication ? "COMMUNICATIONSOUTLET" : "DATAOUTLET")}.)",
                    MepProductClass.Switch => $"IFCSWITCHINGDEVICE({header},.TOGGLESWITCH.)",
                    MepProductClass.Detector => $"IFCSENSOR({header},.{(kind == MepElectricalSystemType.FireAlarm ? "SMOKESENSOR" : "NOTDEFINED")}.)",
                    MepProductClass.Host => $"IFCCOMMUNICATIONSAPPLIANCE({header},.NOTDEFINED.)",
                    _ => $"IFCELECTRICAPPLIANCE({header},.NOTDEFINED.)"
                };
            int productId = w.Add(element);
            electricalIds[entity] = productId;

            if (!contained.TryGetValue(device, out var inStorey)) contained[device] = inStorey = [];
            inStorey.Add(productId);

            // Electrical elements with no system name join no distribution system.
            if (part.System.Length > 0)
            {
                if (!systems.TryGetValue(part.System, out var inSystem)) systems[part.System] = inSystem = [];
                inSystem.Add(productId);
            }

            var properties = new List<int> { w.Add($"IFCPROPERTYSINGLEVALUE('System',$,IFCLABEL({Text(part.System)}),$)") };
            // text skips empty values, while number always writes its value, including zero.
            void text(string name, string value) { if (value.Length > 0) properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('{name}',$,IFCLABEL({Text(value)}),$)")); }
            void number(string name, double value) => properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('{name}',$,IFCREAL({Real(value)}),$)"));
            text("Status", part.Status);
            text("InstallationCode", part.InstallationCode);
            text("Classification", part.Classification);
            var userData = MitaNia.Core.CadXData.Get(document, entity.Id, "VECTORMEPUSER");
            if (userData is { Count: >= 4 }) text("Labels", userData[3].Item2);
            if (cable is not null)
            {
                text("CableType", cable.CableType);
                text("CableNumber", cable.Number);
                // The parallel count is written as at least 1, so a stored 0 appears as 1.
                number("Parallel", Math.Max(cable.Parallel, 1));
                // path was set from the cable above, so it is non-null whenever cable is.
                number("Length_m", MepCableData.Length(path!));
            }
            else if (data is not null)
            {
                text("ProductClass", data.Class.ToString());
                text("Description", data.Description);
                // Switchboards record their code instead of the load figures written for other
                // devices.
                if (data.Class == MepProductClass.Switchboard) text("SwitchboardCode", data.Code);
                else
                {
                    number("Power_W", data.Power);
                    number("PowerFactor", data.CosPhi);
                    number("Phases", data.Phases);
                    text("LoadType", data.LoadType);
                    text("Switchboard", data.Board);
                }
                text("IpClass", data.IpClass);
                // Luminous flux is written only for luminaires with a positive flux.
                if (data.Class == MepProductClass.Luminaire && data.Flux > 0) number("LuminousFlux_lm", data.Flux);
                text("Mounting", data.Mounting.ToString());
            }
            int set = w.Add($"IFCPROPERTYSET({Guid()},{Ref(owner)},'VectorMEP_Electrical',$,{List(properties)})");
            w.Add($"IFCRELDEFINESBYPROPERTIES({Guid()},{Ref(owner)},$,$,({Ref(productId)}),{Ref(set)})");
        }

        // Circuits are exported only when at least one electrical element was written, since
        // members are drawn from electricalIds.
        if (electricalIds.Count > 0)
        {
            // A circuit holds its cables, its devices and every element assigned to its
            // distribution board under its number or label.
            var circuits = MepCircuits.Of(document, space);
            foreach (var circuit in circuits.Circuits)
            {
                var d = circuit.Data;
                // Assigned entities count only when their board matches the circuit's board and
                // their non-empty circuit text equals the circuit number or label, all compared
                // case-insensitively. Only members that were written are kept, each entity once,
                // and then mapped to product ids.
                var members = circuit.Cables.Concat(circuit.Devices.Select(x => x.Entity))
                    .Concat(circuits.Assigned.Where(a => a.Value.Item1.Equals(d.Board, StringComparison.OrdinalIgnoreCase) && a.Value.Item2.Length > 0
                        && (a.Value.Item2.Equals(d.Number, StringComparison.OrdinalIgnoreCase) || a.Value.Item2.Equals(d.Label, StringComparison.OrdinalIgnoreCase))).Select(a => a.Key))
                    .Where(electricalIds.ContainsKey).Distinct()
                    .Select(entity => electricalIds[entity]).ToList();
                // The label fills both Name and LongName, and an empty description or type writes
                // $.
                int grouped = w.Add($"IFCDISTRIBUTIONCIRCUIT({Guid()},{Ref(owner)},{Text(d.Label)},{(d.Description.Length > 0 ? Text(d.Description) : "$")},{(d.Type.Length > 0 ? Text(d.Type) : "$")},{Text(d.Label)},.ELECTRICAL.)");
                // A circuit with no written members is still exported and carries its property
                // set, but it gets no group assignment.
                if (members.Count > 0) w.Add($"IFCRELASSIGNSTOGROUP({Guid()},{Ref(owner)},$,$,{List(members)},$,{Ref(grouped)})");

                var cset = new List<int>
                {
                    w.Add($"IFCPROPERTYSINGLEVALUE('Switchboard',$,IFCLABEL({Text(d.Board)}),$)"),
                    w.Add($"IFCPROPERTYSINGLEVALUE('CircuitNumber',$,IFCLABEL({Text(d.Number)}),$)"),
                    w.Add($"IFCPROPERTYSINGLEVALUE('InstalledPower_W',$,IFCREAL({Real(circuit.Power)}),$)"),
                    w.Add($"IFCPROPERTYSINGLEVALUE('CableLength_m',$,IFCREAL({Real(circuit.CableLength)}),$)")
                };
                if (d.Protection.Length > 0) cset.Add(w.Add($"IFCPROPERTYSINGLEVALUE('Protection',$,IFCLABEL({Text(d.Protection)}),$)"));
                // Rated current is written only when it is positive, while installed power and
                // cable length are always written.
                if (d.Rated > 0) cset.Add(w.Add($"IFCPROPERTYSINGLEVALUE('RatedCurrent_A',$,IFCREAL({Real(d.Rated)}),$)"));

                int cset2 = w.Add($"IFCPROPERTYSET({Guid()},{Ref(owner)},'VectorMEP_Circuit',$,{List(cset)})");
                w.Add($"IFCRELDEFINESBYPROPERTIES({Guid()},{Ref(owner)},$,$,({Ref(grouped)}),{Ref(cset2)})");
            }
        }

        // Openings are carried as proxies that provide for a void.
        var openings = MepOpeningObjects.Of(document, space);
        foreach (var (entity, opening) in openings)
        {
            // An opening's storey follows the height of its centre, with the same first-storey
            // fallback as the parts.
            var storey = model.StoreyAt(opening.Centre.Z) ?? model.Storeys[0];
            int placement = storeyIds[storey].Placement;
            var (origins, triangles) = Body(entity);
            int? representation = null;
            if (triangles.Count > 0)
            {
                var points = string.Join(",", origins.Select(p => $"({Real(p.X)},{Real(p.Y)},{Real(p.Z - storey.Elevation)})"));
                var point = w.Add($"IFCCARTESIANPOINTLIST3D(({points}),$)");
                var faces = string.Join(",", triangles.Select(t => $"({t.Item1 + 1},{t.Item2 + 1},{t.Item3 + 1})"));
                int tess = w.Add($"IFCTRIANGULATEDFACESET({Ref(point)},$,.T.,({faces}),$)");
                int repr = w.Add($"IFCSHAPEREPRESENTATION({Ref(body)},'Body','Tessellation',({Ref(tess)}))");
                representation = w.Add($"IFCPRODUCTDEFINITIONSHAPE($,$,({Ref(repr)}))");
            }
            int productPlacement = w.Add($"IFCLOCALPLACEMENT({Ref(placement)},{Ref(w.Add($"IFCAXIS2PLACEMENT3D({Ref(w.Add("IFCCARTESIANPOINT((0.,0.,0.))"))},$,$)"))})");
            // The proxy carries its id twice, in its Name as "Opening id" and as the Tag, and its
            // note becomes the Description.
            int productId = w.Add($"IFCBUILDINGELEMENTPROXY({Guid()},{Ref(owner)},{Text($"Opening {opening.Id}")},{Text(opening.Note)},'ProvisionForVoid',{Ref(productPlacement)},{(representation is int rep ? Ref(rep) : "$")},{Text(opening.Id)},.PROVISIONFORVOID.)");
            if (!contained.TryGetValue(storey, out var inStorey)) contained[storey] = inStorey = [];
            inStorey.Add(productId);

            var properties = new List<int>
            {
                w.Add($"IFCPROPERTYSINGLEVALUE('Shape',$,IFCLABEL({Text(opening.Round ? "Round" : "Rectangular")}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Size',$,IFCLABEL({Text(opening.SizeText)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Width_mm',$,IFCREAL({Real(opening.Width)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Height_mm',$,IFCREAL({Real(opening.Height)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Depth_mm',$,IFCREAL({Real(opening.Length)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Owners',$,IFCLABEL({Text(opening.Owners)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Status',$,IFCLABEL({Text(opening.Status.ToString())}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Feedback',$,IFCTEXT({Text(opening.Feedback)}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('FireRated',$,IFCBOOLEAN({(opening.FireRated ? ".T." : ".F.")}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Recess',$,IFCBOOLEAN({(opening.Recess ? ".T." : ".F.")}),$)"),
                w.Add($"IFCPROPERTYSINGLEVALUE('Existing',$,IFCBOOLEAN({(opening.Existing ? ".T." : ".F.")}),$)")
            };
            // UserVar numbers follow list position, so an empty first entry leaves a gap and the
            // second entry is still written as UserVar2.
            for (int i = 0; i < opening.UserVariables.Count; i++)
                if (opening.UserVariables[i].Length > 0)
                    properties.Add(w.Add($"IFCPROPERTYSINGLEVALUE('UserVar{i + 1}',$,IFCLABEL({Text(opening.UserVariables[i])}),$)"));
            int props = w.Add($"IFCPROPERTYSET({Guid()},{Ref(owner)},'VectorMEP_Opening',$,{List(properties)})");
            w.Add($"IFCRELDEFINESBYPROPERTIES({Guid()},{Ref(owner)},$,$,({Ref(productId)}),{Ref(props)})");
        }

        // Runs after all three element loops so that each storey gets a single relation; a storey
        // with no elements gets none.
        foreach (var (storey, ids) in contained)
            w.Add($"IFCRELCONTAINEDINSPATIALSTRUCTURE({Guid()},{Ref(owner)},$,$,{List(ids)},{Ref(storeyIds[storey].Id)})");

        // Each joint end must have received a port in the parts loop, because the lookup throws
        // for a pair that was never registered.
        foreach (var (a, b) in network.Joints)
            w.Add($"IFCRELCONNECTSPORTS({Guid()},{Ref(owner)},$,$,{Ref(entityProxyIds[(a.Owner, a.Index)])},{Ref(entityProxyIds[(b.Owner, b.Index)])},$)");

        foreach (var (system, members) in systemMembers)
        {
            var definition = model.System(system);
            // A duct system that is undefined, or whose type has no IFC mapping, is written as
            // NOTDEFINED.
            string type = (definition is null ? null : MepSystemTypes.Ifc(definition.Type)) ?? "NOTDEFINED";
            // The system name fills Name and ObjectType, and LongName uses the defined system's
            // display name when there is one.
            int distribution = w.Add($"IFCDISTRIBUTIONSYSTEM({Guid()},{Ref(owner)},{Text(system)},{Text(definition?.Name ?? system)},$,{Text(system)},.{type}.)");
            // Each system both groups its members and is declared to serve the single building.
            w.Add($"IFCRELASSIGNSTOGROUP({Guid()},{Ref(owner)},$,$,{List(members)},$,{Ref(distribution)})");
            w.Add($"IFCRELSERVICESBUILDINGS({Guid()},{Ref(owner)},$,$,{Ref(distribution)},({Ref(building)}))");
        }

        foreach (var (system, members) in systems)
        {
            var definition = model.Electrical.System(system);
            // Emergency lighting shares LIGHTING with ordinary lighting, an undefined system is
            // NOTDEFINED, and any other defined type becomes ELECTRICAL.
            string type = definition?.Type switch
            {
                MepElectricalSystemType.Lighting or MepElectricalSystemType.EmergencyLighting => "LIGHTING",
                MepElectricalSystemType.Communication => "COMMUNICATION",
                MepElectricalSystemType.Data => "DATA",
                MepElectricalSystemType.FireAlarm => "FIREPROTECTION",
                MepElectricalSystemType.Security => "SECURITY",
                MepElectricalSystemType.BuildingAutomation => "CONTROL",
                null => "NOTDEFINED",
                _ => "ELECTRICAL"
            };
            int distribution = w.Add($"IFCDISTRIBUTIONSYSTEM({Guid()},{Ref(owner)},{Text(system)},{Text(definition?.Name ?? system)},$,{Text(system)},.{type}.)");
            w.Add($"IFCRELASSIGNSTOGROUP({Guid()},{Ref(owner)},$,$,{List(members)},$,{Ref(distribution)})");
            w.Add($"IFCRELSERVICESBUILDINGS({Guid()},{Ref(owner)},$,$,{Ref(distribution)},({Ref(building)}))");
        }

        // The timestamp is formatted with the invariant culture, so the header date does not
        // depend on the machine's locale.
        string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // The header is assembled only after every Add, because w.Data is a snapshot of the lines
        // written so far.
        return "ISO-10303-21;\nHEADER;\n" +
               $"FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');\n" +
               $"FILE_NAME({Text(fileName)},'{timestamp}',(''),('Vector MEP'),'Vector MEP 0.1','Vector MEP','');\n" +
               "FILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
               w.Data + "ENDSEC;\nEND-ISO-10303-21;\n";
    }

    /// <summary>
    /// Collects one shared vertex list and zero-based triangles for an entity's block. The list is
    /// empty when the entity has no block or none of its parts carries a mesh.
    /// </summary>
    private static (List<MitaNia.Core.CadPoint> Origins, List<(int, int, int)> Triangles) Body(MitaNia.Core.CadEntity entity)
    {
        var origins = new List<MitaNia.Core.CadPoint>();
        var triangles = new List<(int, int, int)>();

        // Every part of the block that carries a mesh adds its vertices in world coordinates,
        // and its faces are split into triangles.
        var block = entity.Native;
        // An entity with no block produces empty lists, so callers write no representation for it.
        if (block is null) return (origins, triangles);
        var world = block.WorldMatrix;

        foreach (var part in block.Definition.Parts)
        {
            var mesh = part.Native?.Definition.Mesh;
            if (mesh is null) continue;
            // Combines the outer block's world matrix with the part's own matrix, so every vertex
            // ends up in world coordinates.
            var matrix = world * part.Native!.WorldMatrix;
            // Each mesh's indices are shifted by the vertex count gathered so far; for example, a
            // second mesh added after 8 vertices has its vertex 0 stored as index 8.
            int offset = origins.Count;
            origins.AddRange(mesh.Vertices.Select(matrix.Transform));
            // Faces are fan-split from their first vertex, so a face with n vertices gives n-2
            // triangles; a quad a,b,c,d becomes a,b,c and a,c,d, and a face with fewer than three
            // vertices adds none.
            foreach (var face in mesh.Faces)
                for (int i = 1; i + 1 < face.Length; i++)
                    triangles.Add((offset + MitaNia.Core.CadMeshData.Vertex(face[0]), offset + MitaNia.Core.CadMeshData.Vertex(face[i]), offset + MitaNia.Core.CadMeshData.Vertex(face[i + 1])));
        }

        return (origins, triangles);
    }

    /// <summary>
    /// Rounds to four decimals and always keeps a decimal point, as STEP reals require; 1 becomes
    /// "1.0" and 2.34567 becomes "2.3457", with a dot regardless of culture.
    /// </summary>
    private static string Real(double value) => Math.Round(value, 4).ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture);

    private static string Escape(string text)
    {
        var builder = new System.Text.StringBuilder();
        // Apostrophes are doubled and backslashes doubled. Each UTF-16 unit outside printable
        // ASCII becomes its own \X2\hhhh\X0\ group, so é (U+00E9) is written as \X2\00E9\X0\.
        foreach (char c in text)
            if (c == '\'') builder.Append("''");
            else if (c == '\\') builder.Append("\\\\");
            else if (c < 32 || c > 126) builder.Append("\\X2\\").Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture)).Append("\\X0\\");
            else builder.Append(c);
        return builder.ToString();
    }

    /// <summary>A 22-character IFC GlobalId, built from the base 64 alphabet IFC itself uses.</summary>
    public static string IfcGuid(Guid guid)
    {
        // The .NET byte order differs from the one in IFC's bit packing, so the groups are
        // swapped to put the most significant bits first.
        var bytes = guid.ToByteArray();
        // Guid.ToByteArray stores the first 4-byte group and the next two 2-byte groups
        // little-endian; for example, a first group 0x00112233 arrives as 33 22 11 00 and is
        // reordered to 00 11 22 33.
        var ordered = new byte[16];
        ordered[0] = bytes[3]; ordered[1] = bytes[2]; ordered[2] = bytes[1]; ordered[3] = bytes[0];
        ordered[4] = bytes[5]; ordered[5] = bytes[4];
        ordered[6] = bytes[7]; ordered[7] = bytes[6];
        // The last eight bytes are already in order and are copied unchanged.
        Array.Copy(bytes, 8, ordered, 8, 8);

        // Reads the 16 ordered bytes as one unsigned big-endian 128-bit number.
        var value = new System.Numerics.BigInteger(ordered, isUnsigned: true, isBigEndian: true);
        var chars = new char[22];
        // Base-64 digits are filled from the right by repeated remainder and division. Twenty-two
        // digits hold 132 bits, so the leading digit is always one of the first four symbols.
        for (int i = 21; i >= 0; i--)
        {
            chars[i] = Base64[(int)(value % 64)];
            value /= 64;
        }
        return new string(chars);
    }

    /// <summary>
    /// Number exposes Real's formatting to other classes of this assembly.
    /// </summary>
    internal static string Number(double v) => Real(v);
    /// <summary>
    /// Quotes an escaped string as a STEP string literal.
    /// </summary>
    internal static string Text(string text) => "'" + Escape(text) + "'";
    internal static string Ref(int id) => "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats ids as a parenthesised reference list; for example, ids 3 and 7 become "(#3,#7)",
    /// and no ids become "()".
    /// </summary>
    internal static string List(IEnumerable<int> ids) => "(" + string.Join(",", ids.Select(Ref)) + ")";
    /// <summary>
    /// Quoted, like the Guid helper inside Export, so the result can be placed straight into an
    /// attribute slot.
    /// </summary>
    internal static string NewGlobalId() => Text(IfcGuid(System.Guid.NewGuid()));

    /// <summary>
    /// Accumulates the DATA section as "#id=ENTITY;" lines.
    /// </summary>
    private sealed class Writer
    {
        private readonly System.Text.StringBuilder _data = new();
        /// <summary>
        /// Ids start at 1 and are never reused.
        /// </summary>
        private int _next = 1;

        public int Add(string entity)
        {
            // The id is taken before the line is appended, so the caller can reference it as soon
            // as Add returns.
            int id = _next++;
            _data.Append('#').Append(id).Append('=').Append(entity).Append(";\n");
            return id;
        }

        /// <summary>
        /// Each read builds a new string from all lines added so far.
        /// </summary>
        public string Data => _data.ToString();
    }
}
