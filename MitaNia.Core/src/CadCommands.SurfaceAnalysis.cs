namespace MitaNia.Core;

public static partial class CadCommands
{
    sealed record SolView(string Name, CadPoint Direction, CadPoint Up, Guid Viewport, Guid Layout, double Scale, CadPoint Region, bool Section, CadPoint CutOrigin);

    public static async Task TECSURF(CadCommandContext c, string? mode = null)
    {
        if ((await c.GetKeyword("Select surfaces or solids to analyze or", "Off Select", "Select")).IsKeyword("Off"))
        {
            c.BeginChange();
            // The keys are copied with ToList first, because removing entries while enumerating
            // the live Keys collection would invalidate the enumeration. Every variable prefixed
            // TEC_ is cleared, in any letter case, and so is each object's analysis mode (ANALYSIS:).
            foreach (string key in c.Document.Variables.Keys.Where(k => k.StartsWith("TEC_", StringComparison.OrdinalIgnoreCase) || k.StartsWith("ANALYSIS:", StringComparison.OrdinalIgnoreCase)).ToList()) c.Document.Variables.Remove(key);
            c.Editor.MarkModified();
            return;
        }
        // Only entities whose native definition carries a mesh can be picked, so objects without a
        // mesh never receive an analysis setting.
        var entities = await c.SelectRequired("Select surfaces or solids to analyze", e => e.Native?.Definition.Mesh != null);
        c.BeginChange();
        foreach (CadEntity entity in entities) CadSurfaceAnalysis.Set(c.Document, entity.Id, mode!);
        c.Editor.MarkModified();
        c.Message($"{mode!.ToLowerInvariant()} analysis shown on {entities.Count} object(s) in shaded 3D views.");
    }
}
