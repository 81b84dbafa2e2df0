using MitaNia.Core;

namespace VectorMEP;

// Everything that resolves a system to something concrete: the layer it draws on, and the defaults
// a system type brings with it
public static class MepSystems
{
    public const string DefaultTemplate = "VM-{SYS}-{CLASS}";

    /// <summary>
    /// An unknown code falls back to the first system, so the project must hold at least one
    /// system, or indexing throws
    /// </summary>
    public static MepSystemDefinition Resolve(MepProject project, string code) =>
        project.System(code) ?? project.Systems[0];

    public static MepLayerClass ClassOf(MepPart part, MepSystemType type) => part.Kind switch
    {
        MepPartKind.Terminal => MepLayerClass.Terminal,
        MepPartKind.Component => MepLayerClass.Component,
        MepPartKind.Device => MepLayerClass.Equipment,
        _ => type.IsWater() ? MepLayerClass.Pipe : MepLayerClass.Duct
    };

    public static string LayerName(MepProject project, MepSystemDefinition system, MepLayerClass layerClass)
    {
        // A missing variable substitutes as empty, so unused {SVn} placeholders drop out
        string Variable(int i) => i < system.Variables.Count ? system.Variables[i] : "";
        // A blank template falls back to the default, for example "VM-SUPPLY-TERMINAL"
        string template = project.LayerTemplate.Trim().Length > 0 ? project.LayerTemplate : DefaultTemplate;

        string name = template
            .Replace("{SYS}", system.Code, StringComparison.OrdinalIgnoreCase)
            .Replace("{CLASS}", layerClass.ToString().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)
            .Replace("{TYPE}", system.Type.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{SV1}", Variable(0), StringComparison.OrdinalIgnoreCase)
            .Replace("{SV2}", Variable(1), StringComparison.OrdinalIgnoreCase)
            .Replace("{SV3}", Variable(2), StringComparison.OrdinalIgnoreCase);

        // Characters that layer names may not hold become '_'
        foreach (char c in "<>/\\\":;?*|,=`") name = name.Replace(c, '_');

        // Empty placeholders can leave dangling separators, so those are trimmed. A name left
        // empty becomes "VM-" plus the code
        name = name.Trim().Trim('-', '_');
        return name.Length > 0 ? name : "VM-" + system.Code;
    }

    // Creates the system's layer when it is not there yet, in the system's own colour, and loads
    // the line type the layer class brings with it. Returns the layer's name
    public static string EnsureLayer(
        CadDocument document, MepProject project, MepSystemDefinition system, MepLayerClass layerClass)
    {
        string name = LayerName(project, system, layerClass);

        // An existing layer is left untouched here. Refresh is what updates its colour and line
        // type
        if (!document.Layers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            var layer = new CadLayer
            {
                Name = name,
                Color = system.Color,
                Description = "Vector MEP " + system.Name + " · " + layerClass.ToString().ToLowerInvariant()
            };

            if (OwnLineType(layerClass) is { } own)
            {
                // The class line type is loaded before the layer refers to it
                CadCommands.LoadLineType(document, own, true);
                layer.LineType = own;
            }
            else if (system.LineType.Length > 0) layer.LineType = system.LineType;

            document.Layers.Add(layer);
        }

        return name;
    }

    // The line type the layer class brings with it: axis lines stay on CENTER, insulation on
    // DASHED, whatever the system line type is
    public static string? OwnLineType(MepLayerClass layerClass) => layerClass switch
    {
        MepLayerClass.Axis => "CENTER",
        MepLayerClass.Insulation => "DASHED",
        _ => null
    };

    public static string EnsureLayer(
        CadDocument document, MepProject project, MepSystemDefinition system, MepPart part) =>
        EnsureLayer(document, project, system, ClassOf(part, system.Type));

    // A project rewrite: the colours and line types follow the project into every system's layers
    public static void Refresh(CadDocument document, MepProject project)
    {
        foreach (var system in project.Systems)
        foreach (MepLayerClass layerClass in Enum.GetValues<MepLayerClass>())
        {
            // The name is rebuilt from the current template, so layers named under an earlier
            // template are not found and stay as they are
            if (document.Layers.FirstOrDefault(l =>
                    l.Name.Equals(LayerName(project, system, layerClass), StringComparison.OrdinalIgnoreCase))
                is not { } layer) continue;

            layer.Color = system.Color;
            // An own line type of the class stays put; whatever else the layers hold takes the
            // project's pick
            if (OwnLineType(layerClass) is null && system.LineType.Length > 0)
                layer.LineType = system.LineType;
        }
    }
}
