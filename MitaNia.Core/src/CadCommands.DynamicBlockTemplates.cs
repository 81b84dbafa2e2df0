/*
 * Block-editor commands that prompt step by step and then change dynamic block definitions,
 * references or editor variables. The template, grip-cycle, parameter and palette commands first
 * get the block being authored through Authoring. Each command returns quietly when a prompt is
 * cancelled. Edits happen only after the needed prompts succeed, with c.Touch or c.BeginChange
 * called just before the first change. Grip editing works on a selected reference through
 * CadDynamicBlocks and purges variants afterwards, while the settings commands read and write
 * named variables through c.Variables.
 */
using System.Globalization;
using System.Text.Json;

namespace MitaNia.Core;

/// <summary>Complete authoring, grip-editing and action workflow for native dynamic block templates.</summary>
public static partial class CadCommands
{
    public static async Task BeTemplateCommand(CadCommandContext c)
    {
        CadDynamicBlock? block = Authoring(c);
        if (block is null) return;
        CadInputResult constraint = await c.GetKeyword("Select constraint type", "Linear Horizontal Vertical Aligned Angular Radial Diameter", "Aligned");
        if (constraint.Status != CadInputStatus.Keyword) return;
        CadInputResult first = await c.GetPoint("Specify first constraint point");
        if (!first.Ok) return;
        CadInputResult second = await c.GetPoint("Specify second constraint point", first.Point);
        if (!second.Ok) return;
        // Horizontal keeps the first point's Y and Vertical keeps its X, so first (0,0) and second
        // (3,4) give end (3,0) or (0,4). Every other type uses the second point as picked.
        CadPoint end = constraint.IsKeyword("Horizontal") ? new CadPoint(second.Point.X, first.Point.Y, 0) : constraint.IsKeyword("Vertical") ? new CadPoint(first.Point.X, second.Point.Y, 0) : second.Point;
        bool angular = constraint.IsKeyword("Angular");
        // Angular becomes a Rotation parameter and every other type becomes Linear. The name
        // prefix follows the keyword, and block.UniqueName makes it distinct within the block.
        var parameter = new CadBlockParameter { Type = angular ? "Rotation" : "Linear", Name = block.UniqueName(angular ? "ang" : constraint.IsKeyword("Radial") ? "rad" : constraint.IsKeyword("Diameter") ? "dia" : "d"), Base = first.Point, End = end };
        // Angle is taken from the parameter's Direction, so the angle follows the two picked
        // points.
        if (angular) parameter.Angle = parameter.Direction;
        // This check comes before Add, so coincident points never leave a zero-length parameter on
        // the block.
        if (parameter.Length < 1e-12) { c.Message("The constraint points coincide."); return; }
        parameter.Label = parameter.Name;
        c.Touch(); block.Parameters.Add(parameter);
        // Angles are stored in radians but reported in degrees, so π/2 is shown as 90.
        c.Message($"Constraint parameter {parameter.Name} = {c.Number(angular ? parameter.Angle * 180 / Math.PI : parameter.Length)}. Associate actions with BACTION.");
    }

    public static async Task BGripCycleCommand(CadCommandContext c)
    {
        CadDynamicBlock? block = Authoring(c);
        if (block is null) return;
        CadBlockParameter? parameter = await PickParameter(c, block);
        if (parameter is null) return;
        // The default is the current position, and input is limited to 0–99.
        CadInputResult order = await c.GetInteger("Enter position in the grip cycle (0 removes it)", parameter.CycleOrder, minimum: 0, maximum: 99);
        if (!order.Ok) return;
        c.Touch(); parameter.CycleOrder = order.Integer;
        // Only parameters with a positive order are listed, in ascending order, so one set to 0
        // drops out of the cycle.
        c.Message("Grip cycle: " + string.Join(", ", block.Parameters.Where(x => x.CycleOrder > 0).OrderBy(x => x.CycleOrder).Select(x => x.Name)));
    }

    public static async Task BParameterCommand(CadCommandContext c)
    {
        CadDynamicBlock? block = Authoring(c);
        if (block is null) return;
        CadBlockParameter? parameter = await PickParameter(c, block);
        if (parameter is null) return;
        // The keyword list limits grip counts to 0, 1, 2 and 4, and the default is the current
        // count.
        CadInputResult grips = await c.GetKeyword("Enter number of grip objects for parameter or", "0 1 2 4 Reposition", parameter.Grips.ToString(CultureInfo.InvariantCulture));
        if (grips.Status != CadInputStatus.Keyword || grips.IsKeyword("Reposition")) return;
        // Once Reposition has returned above, only the numeric keywords can reach this line.
        int count = int.Parse(grips.Text, CultureInfo.InvariantCulture);
        if (count == 4 && parameter.Type != "XY") { c.Message("Four grips are available for XY parameters only."); return; }
        c.Touch(); parameter.Grips = count;
    }

    public static async Task BesettingsCommand(CadCommandContext c)
    {
        string[] settings = new[] { "BPARAMETERCOLOR", "BPARAMETERSIZE", "BACTIONCOLOR", "BGRIPOBJCOLOR", "BGRIPOBJSIZE", "BDEPENDENCYHIGHLIGHT", "BTMARKDISPLAY", "BVMODE" };
        foreach (string name in settings) c.Message($"  {name,-22}{c.Variables.Get(name)}");
        CadInputResult setting = await c.GetString("Enter setting to change (Enter to finish)");
        if (!setting.Ok || setting.Text.Trim().Length == 0) return;
        // Upper-casing the input makes the match against the setting names case-insensitive.
        string key = setting.Text.Trim().ToUpperInvariant();
        if (!settings.Contains(key)) { c.Message("Unknown block editor setting."); return; }
        CadInputResult value = await c.GetString("Enter new value for " + key, c.Variables.Get(key));
        if (!value.Ok) return;
        // TrySet validates the value, and its error text is shown when the value is rejected.
        if (!c.Variables.TrySet(key, value.Text.Trim(), out string error)) c.Message(error);
        if (key == "BVMODE") c.Editor.ShowVisibilityState();
    }

    public static async Task BactionsetCommand(CadCommandContext c)
    {
        CadInputResult choice = await c.GetKeyword("Enter an option", "Showall Hideall Reset", "Showall");
        if (choice.Status == CadInputStatus.Keyword)
            c.Variables.Set("BACTIONBARMODE", choice.IsKeyword("Hideall") ? 0 : 1);
    }

    public static async Task BGripeditCommand(CadCommandContext c)
    {
        // The filter accepts only entities that resolve to a source dynamic block.
        CadInputResult selected = await c.GetEntity("Select dynamic block reference", e => CadDynamicBlocks.SourceBlock(c.Document, e) is not null);
        if (!selected.Ok) return;
        Dictionary<string, string>? properties = CadDynamicBlocks.Properties(c.Document, selected.Entity!);
        CadBlock source = CadDynamicBlocks.SourceBlock(c.Document, selected.Entity!);
        foreach (var (name, text) in properties) c.Message($"  {name,-20}{text}");
        if (source.Dynamic.Visibility is not null) c.Message("  Visibility states: " + string.Join(", ", source.Dynamic.States.Select(s => s.Name)));
        CadInputResult property = await c.GetString("Enter property to change (Enter to finish)");
        if (!property.Ok || property.Text.Trim().Length == 0) return;
        // The prompt offers the property's current value as the default, or null when the typed
        // name is not listed.
        CadInputResult value = await c.GetString("Enter new value for " + property.Text.Trim(), properties.GetValueOrDefault(property.Text.Trim()));
        if (!value.Ok) return;
        c.BeginChange();
        string reason = "";
        // The predicate limits the change to the selected entity and writes SetProperty's message
        // into reason.
        c.Modify([selected.Entity!], e => e.Id == selected.Entity!.Id && CadDynamicBlocks.SetProperty(c.Document, e, property.Text.Trim(), value.Text, out reason));
        // reason starts empty, so a message is shown only when SetProperty supplied one.
        if (reason.Length > 0) c.Message(reason);
        CadDynamicBlocks.PurgeVariants(c.Document);
    }

    public static async Task BParampalCommand(CadCommandContext c)
    {
        if (Authoring(c) is null) return;
        CadInputResult set = await c.GetString("Enter parameter set", CadBlockPalette56.ParameterSets[0].Item1);
        (string Name, string Category, string? Aliases) item = CadBlockPalette56.ParameterSets.FirstOrDefault(x =>
            string.Equals(x.Item1, set.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        // When no set matches, FirstOrDefault returns a default tuple whose Name is null.
        if (item.Name == null) { c.Message("Unknown parameter set \"" + set.Text.Trim() + "\"."); return; }
        CadBlockParameter? parameter = await c.AuthorParameterAsync(item.Category);
        // A set without Aliases keeps its authored parameter but builds no actions.
        if (parameter == null || item.Aliases == null) return;
        string[] sequence = item.Aliases.Split(' ');
        for (int i = 0; i < sequence.Length; i++)
        {
            // With exactly two aliases, the first action attaches to Base and the second to End,
            // so "Move Stretch" binds Move to Base and Stretch to End. Any other count passes
            // null.
            await BuildAction(c, parameter, sequence[i],
                sequence.Length == 2 ? (i == 0 ? "Base" : "End") : null);
        }
    }
}
