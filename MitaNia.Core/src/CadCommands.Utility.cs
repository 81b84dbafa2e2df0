/*
 * Puts a named block into a table cell picked by point. It finds the table and cell under the
 * point, then asks for a block name, where "?" lists the named blocks instead. For a valid block
 * it collects autofit or scale, rotation and cell alignment. It then hands these to a
 * TableCellBlock applied to the table through Modify.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    public static async Task tblcell(CadCommandContext c)
    {
        CadInputResult point = await c.GetPoint("Select table cell");

        if (point.Ok)
        {
            (CadEntity, int, int)? hit = TableCellAt(c, point.Point);

            if (hit is null)
            {
                c.Message("No table cell at that point.");
            }
            else
            {
                // Cancelling this prompt ends the command without a message.
                CadInputResult name = await c.GetString("Enter block name or [?]", null, true);

                if (name.Ok)
                {
                    if (name.Text.Trim() == "?")
                    {
                        foreach (CadBlock block in NamedBlocks(c.Document))
                        {
                            c.Message("  " + block.Name);
                        }
                    }
                    else
                    {
                        CadBlock? block = CadBlocks.Find(c.Document, name.Text.Trim());

                        if (block is null)
                        {
                            c.Message("Block \"" + name.Text.Trim() + "\" not found.");
                        }
                        else
                        {
                            CadInputResult fit = await c.GetKeyword("AutoFit block to cell?", "Yes No", "Yes");
                            // The scale stays 0.0 unless the user declines autofit and enters a
                            // factor.
                            double scale = 0.0;

                            if (fit.IsKeyword("No"))
                            {
                                CadInputResult factor = await c.GetReal("Specify scale factor", 1.0);

                                // Cancelling the factor prompt ends the command before the table
                                // is touched.
                                if (!factor.Ok)
                                {
                                    return;
                                }

                                scale = factor.Number;
                            }

                            CadInputResult angle = await c.GetAngle("Specify rotation angle", null, 0d);
                            CadInputResult align = await c.GetKeyword(
                                "Enter cell alignment",
                                "TL TC TR ML MC MR BL BC BR",
                                "MC");

                            string[] cells = ["TL", "TC", "TR", "ML", "MC", "MR", "BL", "BC", "BR"];
                            // Alignment is the 1-based position in the list, so TL gives 1, MC
                            // gives 5 and BR gives 9, and a non-keyword answer falls back to 5.
                            int alignment = align.Status == CadInputStatus.Keyword
                                ? Array.IndexOf(cells, align.Text.ToUpperInvariant()) + 1
                                : 5;

                            // The picked cell takes the block in place of its text.
                            c.Modify([hit.Value.Item1], entity =>
                            {
                                // The hit entity is checked again for the Table kind before the
                                // cell block is applied.
                                if (entity.Kind != EntityKind.Table)
                                {
                                    return false;
                                }

                                return new TableCellBlock { hit = hit.Value, block = block, scale = scale, rotation = angle, alignment = alignment }.Apply(entity);
                            });
                        }
                    }
                }
            }
        }
    }
}
