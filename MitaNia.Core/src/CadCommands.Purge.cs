/*
 * Prompts for the kind of unused object, a name pattern and whether to confirm each name. It then
 * removes matching candidates from PurgeCandidates, rescanning after every pass that removed
 * something, for at most eight passes. The total is reported, and the document is touched only
 * when something was removed.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private static async Task PurgeCommand(CadCommandContext c)
    {
        CadInputResult kindResult = await c.GetKeyword("Enter type of unused objects to purge",
            "Blocks DEtailviewstyles Dimstyles Groups LAyers LTypes MAterials MLeaderstyles Mlinestyles Plotstyles SHapes textSTyles SEctionviewstyles Tablestyles Visualstyles Regapps Zero-length Empty Orphaned All", "All");
        if (kindResult.Status != CadInputStatus.Keyword)
        {
            return;
        }
        string kind = kindResult.Text;
        string names = "*";
        // These kinds skip the name prompt and match every name through the "*" pattern.
        if (kind is not ("Zero-length" or "Empty" or "Orphaned" or "Regapps"))
        {
            CadInputResult nameResult = await c.GetString("Enter name(s) to purge", "*");
            if (!nameResult.Ok)
            {
                return;
            }
            names = nameResult.Text.Trim().Length == 0 ? "*" : nameResult.Text.Trim();
        }
        CadInputResult verify = await c.GetKeyword("Verify each name to be purged?", "Yes No", "No");
        // Any answer other than Yes, including a cancelled prompt, disables per-name confirmation.
        bool ask = verify.IsKeyword("Yes");

        int total = 0;
        for (int pass = 0; pass < 8; pass++)
        {
            int purged = 0;
            foreach (var (group, name, remove) in PurgeCandidates(c.Editor, kind))
            {
                if (!Wildcard(name, names))
                {
                    continue;
                }
                // When confirming, only an explicit Yes purges; No or cancel skips that name.
                if (ask && !(await c.GetKeyword($"Purge {group} \"{name}\"?", "Yes No", "No")).IsKeyword("Yes"))
                {
                    continue;
                }
                c.BeginChange();
                remove();
                purged++;
                c.Message($"Deleting {group} \"{name}\".");
            }
            total += purged;
            // Zero-length and Empty get a single pass. Other kinds stop at the first pass that
            // purges nothing.
            if (purged == 0 || kind is "Zero-length" or "Empty")
            {
                break;
            }
        }
        if (total > 0)
        {
            c.Touch();
        }
        c.Message(total == 0 ? "No unreferenced objects found." : $"{total} object(s) purged.");
    }
}
