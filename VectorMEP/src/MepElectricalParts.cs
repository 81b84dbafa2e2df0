namespace VectorMEP;

using MitaNia.Core;

/// <summary>Wiring that gives the electrical kinds layers, geometry and rebuilds, so the ordinary
/// MEP verbs apply unchanged. Electrical element kinds ride the same exact part model as the rest of
/// MEP; what changes is where the dimensions come from and which layers their parts are drawn on.</summary>
public static class MepElectricalParts
{
    /// <summary>The per-system layer classes, for a system's layer patterns.</summary>
    public static readonly string[] LayerClasses = { "DEVICE", "BOARD", "HOST", "AREA", "CABLE", "CIRCUIT", "BOARDAREA", "PACKET", "TEXT" };

    /// <summary>Make sure a layer exists in this project's pattern, returning its name. The layer starts
    /// on the MEP system's colour and line type, like any other MEP layer.</summary>
    public static string EnsureLayer(CadDocument document, MepProject project, string systemCode, string layerClass)
    {
        var system = project.Electrical.System(systemCode);
        var name = LayerName(project, systemCode, layerClass);
        // The check is case-insensitive to match LayerName and Refresh, so a layer differing only
        // in case is reused rather than added twice.
        if (document.Layers.All(l => !l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            var layer = new CadLayer
            {
                Name = name,
                Color = system?.Color ?? "7",
                Description = $"Vector MEP {system?.Name ?? systemCode} · {layerClass.ToLowerInvariant()}",
            };
            if (system is { LineType: { Length: > 0 } }) layer.LineType = system.LineType;
            document.Layers.Add(layer);
        }
        return name;
    }

    /// <summary>The layer name for a system and class under the project's naming template.</summary>
    public static string LayerName(MepProject project, string systemCode, string layerClass)
    {
        var system = project.Electrical.System(systemCode);
        // A blank or whitespace template falls back to "VM-{SYS}-{CLASS}", so system "L1" with
        // class "DEVICE" becomes "VM-L1-DEVICE".
        var template = project.LayerTemplate.Trim().Length > 0 ? project.LayerTemplate : "VM-{SYS}-{CLASS}";
        var name = template
            .Replace("{SYS}", systemCode, StringComparison.OrdinalIgnoreCase)
            .Replace("{CLASS}", layerClass, StringComparison.OrdinalIgnoreCase)
            .Replace("{TYPE}", system?.Type.ToString() ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{SV1}", "", StringComparison.OrdinalIgnoreCase)
            .Replace("{SV2}", "", StringComparison.OrdinalIgnoreCase)
            .Replace("{SV3}", "", StringComparison.OrdinalIgnoreCase);
        // These characters are swapped for underscores so a code or template containing them still
        // gives a usable layer name.
        foreach (var c in "<>/\\\":;?*|,=`")
            name = name.Replace(c, '_');
        // Once the SV placeholders are emptied, leftover separators at the ends are trimmed. If
        // nothing is left, the name falls back to "VM-" plus the system code.
        name = name.Trim().Trim('-', '_');
        return name.Length > 0 ? name : "VM-" + systemCode;
    }

    /// <summary>Re-apply colour, line type and symbols to every part after an edit to the systems, the
    /// symbol series or the cable catalogue, so a change not stored on a part still reaches what is drawn.</summary>
    public static (int Parts, int Cables) Refresh(CadDocument document, MepProject before, MepProject after)
    {
        foreach (var system in after.Electrical.Systems)
            foreach (var layerClass in LayerClasses)
            {
                // Only layers that already exist are recoloured; Refresh never creates layers. The
                // name is worked out again under the new project's template.
                var layer = document.Layers.FirstOrDefault(l => l.Name.Equals(LayerName(after, system.Code, layerClass), StringComparison.OrdinalIgnoreCase));
                if (layer is null) continue;
                layer.Color = system.Color;
                // An empty line type leaves the layer's current line type alone instead of
                // clearing it.
                if (system.LineType.Length > 0) layer.LineType = system.LineType;
            }
        // The tolerance keeps a symbol size that only differs by floating-point noise from
        // rebuilding every part.
        var seriesChanged = !before.SymbolSeries.Equals(after.SymbolSeries, StringComparison.OrdinalIgnoreCase)
            || Math.Abs(before.Electrical.SymbolSize - after.Electrical.SymbolSize) > 1e-9;
        var parts = 0;
        var cables = 0;
        // A copy is walked because rebuilding or changing cable types may change the entity list.
        foreach (var entity in document.Entities.ToList())
        {
            if (Of(document, entity) is { } found)
            {
                // A series change rebuilds every part; otherwise a part is rebuilt when the symbol of
                // its catalogue product has changed.
                var productId = MepProductTag.Read(document, entity)?.Item1;
                // A series change or symbol-size change already rebuilds everything, so the
                // per-product symbol comparison is only needed when neither has changed. A part
                // without a product tag, or whose product is missing from either catalogue, is
                // left as it is.
                var pushed = !seriesChanged
                    && productId is not null
                    && before.Product(productId) is { } oldProduct
                    && after.Product(productId) is { } newProduct
                    && !oldProduct.Symbol.Equals(newProduct.Symbol, StringComparison.OrdinalIgnoreCase);
                if (seriesChanged || pushed) { Rebuild(document, entity, found.part, found.data); parts++; }
            }
            else if (MepCableData.Read(document, entity) is { } dim
                && before.Electrical.Cable(dim.CableType) is { } was
                && after.Electrical.Cable(dim.CableType) is { } now
                && Math.Abs(was.Diameter - now.Diameter) > 1e-9)
            {
                MepCommands.SetCableType(document, after, entity, now.Code);
                cables++;
            }
        }
        return (parts, cables);
    }

    /// <summary>The layer class an instance is drawn on, by its product class.</summary>
    public static string LayerClass(MepProductClass c) => c switch
    {
        MepProductClass.Switchboard => "BOARD",
        MepProductClass.Host => "HOST",
        _ => "DEVICE",
    };

    /// <summary>The layer class of a part, by its subtype (which names the product class).</summary>
    public static string LayerClassOf(string subtype) => subtype switch
    {
        "Cable" => "CABLE",
        "Circuit" => "CIRCUIT",
        "BoardArea" => "BOARDAREA",
        "Packet" => "PACKET",
        _ => Enum.TryParse(subtype, out MepProductClass c) ? LayerClass(c) : "DEVICE",
    };

    /// <summary>The height a passive new device starts at, by class and its dimension mounting: a
    /// luminaire on the ceiling soffit, a detector near it, everything else at its fitting height.</summary>
    public static double DefaultHeight(MepProductClass c, MepMounting mounting, MepStorey storey)
    {
        // Ceiling and floor mounting override the class heights: a ceiling device starts at the
        // storey height, a floor device at zero.
        if (mounting == MepMounting.Ceiling) return storey.Height;
        if (mounting == MepMounting.Floor) return 0;
        return c switch
        {
            MepProductClass.Socket or MepProductClass.DataOutlet => 300,
            MepProductClass.Switch => 1100,
            MepProductClass.Switchboard or MepProductClass.Host => 1500,
            MepProductClass.Luminaire => Math.Max(storey.Height - 500, 2000),
            MepProductClass.Detector => Math.Max(storey.Height - 300, 2200),
            _ => 1200,
        };
    }

    /// <summary>The electrical system a new product is most likely part of, by what it is called.</summary>
    public static MepElectricalSystem? DefaultSystem(MepProject project, MepProduct product)
    {
        // Matching is by lower-case substring over name, description and id, so "tv" also matches
        // any word containing those letters.
        var text = (product.Name + " " + product.Description + " " + product.Id).ToLowerInvariant();
        var type = product.Class switch
        {
            MepProductClass.Luminaire => text.Contains("emergency") || text.Contains("exit") ? MepElectricalSystemType.EmergencyLighting : MepElectricalSystemType.Lighting,
            MepProductClass.Switch => MepElectricalSystemType.Lighting,
            MepProductClass.Detector => text.Contains("smoke") || text.Contains("heat") || text.Contains("fire") ? MepElectricalSystemType.FireAlarm
                : text.Contains("camera") ? MepElectricalSystemType.Security : MepElectricalSystemType.BuildingAutomation,
            MepProductClass.DataOutlet => text.Contains("tv") || text.Contains("sat") ? MepElectricalSystemType.Communication : MepElectricalSystemType.Data,
            MepProductClass.Host => text.Contains("fire") ? MepElectricalSystemType.FireAlarm
                : text.Contains("dali") || text.Contains("automation") || text.Contains("lighting control") ? MepElectricalSystemType.BuildingAutomation
                : text.Contains("tv") || text.Contains("amplifier") ? MepElectricalSystemType.Communication : MepElectricalSystemType.Data,
            _ => MepElectricalSystemType.Power,
        };
        var systems = project.Electrical.Systems.Where(s => s.InUse).ToList();
        // The order of preference is the guessed type, then Power, then the first system in use.
        // The result is null only when no system is in use.
        return systems.FirstOrDefault(s => s.Type == type)
            ?? systems.FirstOrDefault(s => s.Type == MepElectricalSystemType.Power)
            ?? systems.FirstOrDefault();
    }

    /// <summary>Whether a dimensioned device is round — a disc or cylinder rather than a box — so its
    /// footprint symbols are circles and the box top's corner connectors are omitted.</summary>
    public static bool IsRound(MepProduct product) => product.Class switch
    {
        MepProductClass.Detector => true,
        MepProductClass.Luminaire => (product.Name + " " + product.Id).ToLowerInvariant() is var t
            && (t.Contains("downlight") || t.Contains("high-bay") || t.Contains("highbay")),
        _ => false,
    };

    /// <summary>The symbol group for a product class drawn on the device layer (null for classes with no symbol).</summary>
    public static MepSymbolGroup? SymbolGroup(MepProductClass c) => c switch
    {
        MepProductClass.Switchboard => MepSymbolGroup.Switchboards,
        MepProductClass.Luminaire => MepSymbolGroup.Luminaires,
        MepProductClass.Socket => MepSymbolGroup.Sockets,
        MepProductClass.Switch => MepSymbolGroup.Switches,
        MepProductClass.PowerDevice => MepSymbolGroup.PowerDevices,
        MepProductClass.Detector => MepSymbolGroup.Detectors,
        MepProductClass.DataOutlet => MepSymbolGroup.DataOutlets,
        MepProductClass.Host => MepSymbolGroup.Hosts,
        _ => null,
    };

    /// <summary>The shape of an electrical element: its dimensions, its footprint symbols where the class
    /// takes them, and its coverage/supplies area on the given layer. Shared by new instances,
    /// renumbering and dimension refreshes, so they can never disagree.</summary>
    public static MepGeometry.Shape Shape(MepElectricalData d, MepSymbol? symbol, double symbolSize, string? areaLayer)
    {
        var definition = new CadNativeDefinition();
        var (sx, sy, sz) = d.Extents;
        var x = CadVector.Normalize(d.AxisX);
        var z = CadVector.Normalize(d.AxisZ);
        var y = CadVector.Cross(z, x);
        var kit = new MepDetailKit { Round = 24 };
        using (kit.At(CadMatrix3D.FromFrame(d.Origin, x, y, z)))
        {
            // Only ceiling devices hang below the soffit by their suspension; a negative
            // suspension is treated as zero.
            var baseHeight = d.Mounting == MepMounting.Ceiling ? Math.Max(d.Suspension, 0) : 0;
            if (d.Round)
                kit.Loft(new[]
                {
                    new MepDetailKit.Section(sx / 2, sy / 2, baseHeight, false, 0, true),
                    new MepDetailKit.Section(sx / 2, sy / 2, baseHeight + sz, false, 0, true),
                });
            else
                kit.Box(-sx / 2, -sy / 2, baseHeight, sx / 2, sy / 2, baseHeight + sz);
            // A cable-drop marker for hanging fittings: a thin vertical hairline from the top to the
            // ceiling, so the hanging length reads at plan scale instead of vanishing into the draw.
            if (baseHeight > 1)
            {
                kit.Round = 8;
                kit.Cylinder(3, 0, baseHeight);
            }
        }
        foreach (var (material, mesh) in kit.Meshes())
        {
            var entity = MitaNia.Core.CadMeshes.ToEntity(mesh);
            entity.Layer = "0";
            // Body meshes go on layer 0 with BYBLOCK colour so they take the insert's layer and
            // colour.
            entity.Color = "BYBLOCK";
            definition.Parts.Add(entity);
        }
        if (symbol is not null)
        {
            // The footprint marks the device's position: on its box top, under its drop, so what reads in
            // plan is the whole gesture rather than a lone symbol in open air.
            var top = d.Origin + z * (d.Mounting == MepMounting.Ceiling ? Math.Max(d.Suspension, 0) + sz
                : d.Mounting == MepMounting.Floor ? sz : 0);
            // A device larger than the configured model-scale size keeps its real footprint unless it is
            // on a wall; equipment best seen from above (boards, luminaires, host panels) always keeps it.
            var overhang = d.Class is MepProductClass.Switchboard or MepProductClass.Luminaire or MepProductClass.Host
                || (d.Mounting != MepMounting.Wall && Math.Max(sx, sy) > symbolSize);
            if (d.Mounting == MepMounting.Wall)
            {
                // On a wall, flush face first: plan reads the horizontal component of the wall normal,
                // and the symbol's height matches the device's own drawn height, not its depth.
                var project = new CadPoint(z.X, z.Y, 0);
                // A wall normal with no horizontal part falls back to +X.
                project = project.Length3D < 1e-9 ? CadVector.UnitX : CadVector.Normalize(project);
                var side = new CadPoint(-project.Y, project.X, 0);
                var width = overhang ? Math.Max(sx, symbolSize) / 2 : symbolSize / 2;
                // Without overhang, the symbol is symbolSize square. With overhang, the height is
                // at least 30% of symbolSize, so a thin device keeps a readable symbol.
                var height = overhang ? Math.Max(sz, symbolSize * 0.3) / 2 : symbolSize / 2;
                // The symbol centre is pushed off the wall by its own half-height, so it stands in
                // front of the face.
                definition.Parts.AddRange(MepSymbols.Draw(symbol, top + project * height, project, side, height, width));
            }
            else
            {
                var xy = new CadPoint(x.X, x.Y, 0);
                xy = xy.Length3D < 1e-9 ? CadVector.UnitX : CadVector.Normalize(xy);
                var sideXY = new CadPoint(-xy.Y, xy.X, 0);
                var halfX = overhang ? sx / 2 : symbolSize / 2;
                var halfY = overhang ? sy / 2 : symbolSize / 2;
                definition.Parts.AddRange(MepSymbols.Draw(symbol, top, xy, sideXY, halfX, halfY));
            }
        }
        if (areaLayer is not null) definition.Parts.AddRange(Area(d, areaLayer));
        // The connector list is empty, so electrical shapes carry no connectors.
        return new MepGeometry.Shape(definition, new List<MepConnector>());
    }

    /// <summary>The coverage/supplies area of an element, on the given layer (world coordinates):
    /// circles, sectors about the mounting direction, or diamonds, one per radius set.</summary>
    public static List<CadEntity> Area(MepElectricalData d, string layer)
    {
        static double Norm(double angle)
        {
            // The C# remainder keeps the sign of the angle, so a negative start angle needs the 2π
            // added back to land in [0, 2π).
            angle %= 2 * Math.PI;
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        var entities = new List<CadEntity>();
        if (d.AreaShape == MepAreaShape.None) return entities;
        var centre = d.Origin;
        // A wall device faces along its normal (AxisZ), while other devices face along their own X
        // axis. Either way only the horizontal part counts, so areas lie in plan.
        var plan = d.Mounting == MepMounting.Wall ? new CadPoint(d.AxisZ.X, d.AxisZ.Y, 0) : new CadPoint(d.AxisX.X, d.AxisX.Y, 0);
        // A direction with no horizontal part, such as a wall normal pointing straight up, falls
        // back to +X rather than dividing by zero.
        plan = plan.Length3D < 1e-9 ? CadVector.UnitX : CadVector.Normalize(plan);
        var direction = Math.Atan2(plan.Y, plan.X);
        foreach (var radius in new[] { d.AreaRadius1, d.AreaRadius2, d.AreaRadius3 })
        {
            // Each of the three radii is optional; zero or negative skips that ring, so a device
            // may draw from none up to three nested outlines.
            if (radius <= 0) continue;
            switch (d.AreaShape)
            {
                case MepAreaShape.Circle:
                    entities.Add(new CadEntity { Kind = EntityKind.Circle, Center = centre, Radius = radius });
                    break;
                case MepAreaShape.Sector:
                {
                    // AreaAngle is a full opening in degrees; dividing by 360 instead of 180 turns
                    // it into half the opening in radians. A zero or negative angle falls back to
                    // a 90° fan, and the clamp keeps the fan between 1° and 359°, so for example
                    // 120 becomes ±60° about the facing direction.
                    var half = Math.Clamp(d.AreaAngle > 0 ? d.AreaAngle : 90, 1, 359) * Math.PI / 360;
                    var start = direction - half;
                    var end = direction + half;
                    // The arc, plus the two radii — the wedge boundary reads as a fan.
                    entities.Add(new CadEntity { Kind = EntityKind.Arc, Center = centre, Radius = radius, StartAngle = Norm(start), EndAngle = Norm(end) });
                    entities.Add(new CadEntity { Kind = EntityKind.Polyline, Points = new List<CadPoint> { centre, centre + new CadPoint(Math.Cos(start), Math.Sin(start), 0) * radius } });
                    entities.Add(new CadEntity { Kind = EntityKind.Polyline, Points = new List<CadPoint> { centre, centre + new CadPoint(Math.Cos(end), Math.Sin(end), 0) * radius } });
                    break;
                }
                case MepAreaShape.Diamond:
                {
                    // The diamond's corners lie on the facing direction and at every quarter turn
                    // from it, each one radius from the centre, so it turns with the device.
                    var corners = Enumerable.Range(0, 4)
                        .Select(k => centre + new CadPoint(Math.Cos(direction + k * Math.PI / 2), Math.Sin(direction + k * Math.PI / 2), 0) * radius).ToList();
                    for (var k = 0; k < 4; k++)
                        entities.Add(new CadEntity { Kind = EntityKind.Polyline, Points = new List<CadPoint> { corners[k], corners[(k + 1) % 4] } });
                    break;
                }
            }
        }
        foreach (var entity in entities)
        {
            entity.Layer = layer;
            // Area entities take their colour from their layer, the system's layer colour, rather
            // than from the block.
            entity.Color = null;
        }
        return entities;
    }

    /// <summary>The distribution-board codes already in the document, in document order.</summary>
    public static List<string> BoardCodes(CadDocument document) =>
        document.Entities.Select(e => MepElectricalData.Read(document, e))
            .Where(d => d is { Class: MepProductClass.Switchboard, Code.Length: > 0 })
            .Select(d => d!.Code).ToList();

    /// <summary>The logical-host codes already in the document, in document order.</summary>
    public static List<string> HostCodes(CadDocument document) =>
        document.Entities.Select(e => MepElectricalData.Read(document, e))
            .Where(d => d is { Class: MepProductClass.Host, Code.Length: > 0 })
            .Select(d => d!.Code).ToList();

    /// <summary>The next free host code, H-n in an unused sequence.</summary>
    public static string NextHostCode(CadDocument document)
    {
        // Board codes are included so a new host never takes a code already used by a board. Codes
        // are compared case-insensitively.
        var used = HostCodes(document).Concat(BoardCodes(document)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (used.Contains("H-" + number)) number++;
        return "H-" + number;
    }

    /// <summary>The next free distribution-board code, TE-n in an unused sequence.</summary>
    public static string NextBoardCode(CadDocument document)
    {
        // Only board codes are checked here; host codes do not block a TE code.
        var used = BoardCodes(document).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (used.Contains("TE-" + number)) number++;
        return "TE-" + number;
    }

    /// <summary>The MEP part and electrical dimension of an entity, when it is an electrical part.</summary>
    public static (MepPart part, MepElectricalData data)? Of(CadDocument document, CadEntity entity)
    {
        var part = MepPart.Read(document, entity);
        // The electrical data is only read for parts of the electrical kind. Anything else returns
        // null.
        var data = part?.Kind == MepPartKind.Electrical ? MepElectricalData.Read(document, entity) : null;
        return part is not null && data is not null ? (part, data) : null;
    }

    /// <summary>Re-places an electrical part from its dimension and its product: its layer is kept,
    /// its shape, its symbol (the product's, read again, so a changed symbol or series follows) and
    /// its area are rebuilt.</summary>
    public static void Rebuild(CadDocument document, CadEntity entity, MepPart part, MepElectricalData data)
    {
        var project = MepProject.Of(document);
        var d = data.World(entity);
        // A missing tag, or a product no longer in the catalogue, leaves product null;
        // MepSymbols.For then decides the symbol.
        var product = MepProductTag.Read(document, entity) is var tag and not null ? project.Product(tag.Value.Item1) : null;
        MepSymbol? symbol = SymbolGroup(d.Class) is { } group ? MepSymbols.For(project, product, group) : null;
        // The area layer is created on demand, but only when there is an area to draw.
        var area = d.AreaShape == MepAreaShape.None ? null : EnsureLayer(document, project, part.System, "AREA");
        var shape = Shape(d, symbol, project.Electrical.SymbolSize, area);
        MepObjects.Rebuild(document, entity, part, shape);
        // The dimension is written back after the rebuild so it stays on the rebuilt entity.
        d.Write(document, entity);
    }
}
