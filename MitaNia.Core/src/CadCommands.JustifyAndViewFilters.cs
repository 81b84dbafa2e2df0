/*
 * Small classes that hold values a command has already gathered in public fields and expose one
 * method for each entity or view: an edit that changes the entity and returns true, a match test,
 * or a distance to a picked point. Fill in the fields before calling the method, because none of
 * the methods checks them.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
    private sealed class JustifySpec
    {
        public string choice;

        public bool Apply(CadEntity e)
        {
            // Align and Fit look up the Left justification point; every other choice is looked up
            // under its own name.
            var requested = choice switch { "Align" or "Fit" => "Left", var v => v };
            var baseline = CadCommands.JustificationPoint(e, requested);
            if (e.IsMText)
            {
                // For MText, the upper-cased choice is looked up in Attachments, and that index
                // sets both alignments below. An unmatched name falls back to a fixed index:
                // Center gives 7, so TextHAlign = 7 % 3 = 1 and TextVAlign = 3 - 7 / 3 = 1.
                var i = Array.IndexOf(CadCommands.Attachments, choice.ToUpperInvariant());
                if (i < 0)
                {
                    i = choice switch { "Center" => 7, "Middle" => 4, "Right" => 8, _ => 6 };
                }
                baseline = CadCommands.JustificationPoint(e, CadCommands.Attachments[i]);
                e.TextHAlign = i % 3;
                e.TextVAlign = 3 - i / 3;
                e.Points = new List<CadPoint> { baseline };
                return true;
            }

            var secondPoint = CadCommands.JustificationPoint(e, "Right");
            // Align sets TextHAlign 3 and Fit sets 5, and both keep two points, Left and Right.
            // Other choices keep one point and take a fixed pair from the switch, where any
            // unlisted string ends up as (2, 1).
            if (choice is "Align" or "Fit")
            {
                e.TextHAlign = choice == "Align" ? 3 : 5;
                e.TextVAlign = 0;
                e.Points = new List<CadPoint> { baseline, secondPoint };
            }
            else
            {
                (e.TextHAlign, e.TextVAlign) = choice switch
                {
                    "Left" => (0, 0),
                    "Center" => (1, 0),
                    "Right" => (2, 0),
                    "Middle" => (4, 2),
                    "TL" => (0, 3),
                    "TC" => (1, 3),
                    "TR" => (2, 3),
                    "ML" => (0, 2),
                    "MC" => (1, 2),
                    "MR" => (2, 2),
                    "BL" => (0, 1),
                    "BC" => (1, 1),
                    _ => (2, 1)
                };
                e.Points = new List<CadPoint> { baseline };
            }
            return true;
        }
    }

    private sealed class TableCellBlock
    {
        public (CadEntity, int, int) hit;
        public CadBlock block;
        public double scale;
        public CadInputResult rotation;
        public int alignment;

        public bool Apply(CadEntity e)
        {
            // Item2 and Item3 of hit select the cell. A rotation that was not entered is stored as
            // 0, and the cell's text is cleared.
            var cell = e.Table.Cell(hit.Item2, hit.Item3);
            cell.Block = block.Name;
            cell.BlockScale = scale;
            cell.BlockRotation = rotation.Ok ? rotation.Number : 0;
            cell.Align = alignment;
            cell.Text = "";
            return true;
        }
    }

    private sealed class ViewCategoryFilter
    {
        public string category;
        /// <summary>
        /// An asterisk or an empty category accepts every view; otherwise categories are compared
        /// ignoring case.
        /// </summary>
        public bool Matches(CadNamedView v) => category is "*" or "" || v.Category.Equals(category, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class OtherNamedView
    {
        public CadInputResult name;
        public bool IsOther(CadNamedView v) => !v.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class XrefReference
    {
        public CadCommandContext c;
        public bool IsXref(CadEntity e) => CadBlocks.IsReference(e) && CadCommands.XrefOf(c, e) != null;
    }

    private sealed partial class PickDistance
    {
        public CadInputResult pick;
        public double DistanceTo(CadEntity p) => Geometry.HitDistance(p, pick.Point);
    }

    private sealed class TextAssignment
    {
        public string text;
        public bool Apply(CadEntity e)
        {
            e.Text = text;
            return true;
        }
    }
}
