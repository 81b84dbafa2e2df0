/*
 * Runs an interactive loop over the current sheet set and returns at once if none is open. Each
 * pass asks for a keyword. List, Properties, Add, Subset and Publish act on the whole set. The
 * other options first need a sheet found by number or title. Every option that edits the set saves
 * it straight after the edit. The loop ends on eXit, on a non-keyword result, or after Open.
 */
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace MitaNia.Core
{

  public static partial class CadCommands
  {
    /// <summary>
    /// Work on the open sheet set from the command line: list its sheets, open, add,
    /// remove, rename or renumber one, add a subset, publish the set to PDF or edit
    /// its name and description. Asks again after each option until eXit.
    /// </summary>
    static async Task SheetSet(CadCommandContext c)
    {
      CadSheetSet set = CadSheetSet.Current;

      if (set == null)
      {
        c.Message("No sheet set is open. Use OPENSHEETSET or NEWSHEETSET.");

        return;
      }

      while (true)
      {
        CadInputResult option = await c.GetKeyword("Sheet set \"" + set.Name + "\" - Enter an option",
          "List Open Add Remove Rename Number Subset Publish Properties eXit", "List", true);

        // Any status other than Keyword ends the command the same way eXit does.
        if (option.Status != CadInputStatus.Keyword || option.IsKeyword("eXit"))
          return;

        if (option.IsKeyword("List"))
        {
          foreach (CadSheet listed in set.Sheets())
            c.Message($"  {(listed.Subset.Length > 0 ? listed.Subset + " / " : "")}{listed.Number,-6} {listed.Title,-32} {Path.GetFileName(listed.File)} [{listed.Layout}]");

          continue;
        }

        if (option.IsKeyword("Properties"))
        {
          CadInputResult name = await c.GetString("Sheet set name", set.Name, true);

          // A blank or whitespace-only name is ignored, so the set keeps its old name. The
          // description, by contrast, accepts empty text.
          if (name.Ok && name.Text.Trim().Length > 0)
            set.Name = name.Text.Trim();

          CadInputResult description = await c.GetString("Description", set.Description, true);

          if (description.Ok)
            set.Description = description.Text;

          // Saves even when both prompts were declined.
          set.Save(null);

          continue;
        }

        if (option.IsKeyword("Add"))
        {
          string file = await AskFile(c, false, "Select Drawing", "Drawing (*.dwg)|*.dwg", c.Editor.DrawingPath);

          if (file == null)
            continue;

          CadInputResult layout = await c.GetString("Enter layout name", "Layout1", true);

          if (!layout.Ok)
            continue;

          // Suggests the sheet count plus one in at least two digits. With 3 sheets it offers
          // "04". With 120 sheets it offers "121", because "00" only pads and never truncates.
          CadInputResult number = await c.GetString("Enter sheet number",
            (set.Sheets().Count + 1).ToString("00", CultureInfo.InvariantCulture), true);

          if (!number.Ok)
            continue;

          // The default title is the trimmed layout name just entered.
          CadInputResult title = await c.GetString("Enter sheet title", layout.Text.Trim(), true);

          if (!title.Ok)
            continue;

          // An empty answer leaves the subset empty, and the sheet then belongs to the set itself.
          // A prompt that is not Ok ends the add without a sheet.
          CadInputResult subset = await c.GetString("Enter subset (Enter for the sheet set)", "", true);

          if (!subset.Ok)
            continue;

          set.AddSheet(subset.Text.Trim(), number.Text.Trim(), title.Text.Trim(), file, layout.Text.Trim(), "");
          set.Save(null);

          continue;
        }

        if (option.IsKeyword("Subset"))
        {
          CadInputResult subsetName = await c.GetString("Enter new subset name", null, true);

          // A blank subset name creates nothing and skips the save.
          if (subsetName.Ok && subsetName.Text.Trim().Length > 0)
          {
            set.Subset(subsetName.Text.Trim(), true);
            set.Save(null);
          }

          continue;
        }

        if (option.IsKeyword("Publish"))
        {
          // The suggested output path is the set's own path with its extension changed to .pdf.
          string pdf = await AskFile(c, true, "Publish Sheet Set to PDF", "PDF (*.pdf)|*.pdf",
            Path.ChangeExtension(set.Path, ".pdf"));

          if (pdf != null)
            PublishSheetSet(c, set, EnsureExtension(pdf, ".pdf"));

          continue;
        }

        // Only Open, Remove, Rename and Number reach this point. Each needs a sheet that Find
        // matches against the trimmed text.
        CadInputResult which = await c.GetString("Enter sheet number or title", null, true);

        if (!which.Ok)
          continue;

        CadSheet sheet = set.Find(which.Text.Trim());

        if (sheet is null)
        {
          c.Message("No such sheet.");

          continue;
        }

        if (option.IsKeyword("Open"))
        {
          // Sends the sheet's file and layout, joined by a bar, to the UI. It then leaves the
          // command instead of asking again.
          c.Ui("OPENSHEET " + sheet.File + "|" + sheet.Layout);

          return;
        }

        if (option.IsKeyword("Remove"))
        {
          // Removes the sheet's element, then saves the set.
          sheet.Element.Remove();
          set.Save(null);

          continue;
        }

        if (option.IsKeyword("Rename"))
        {
          CadInputResult newTitle = await c.GetString("Enter new title", sheet.Title, true);

          if (newTitle.Ok)
          {
            // Passes null for the number here. The Number branch passes null for the title, so
            // each call carries only one new value.
            CadSheetSet.Rename(sheet, null, newTitle.Text.Trim());
            set.Save(null);
          }

          continue;
        }

        if (option.IsKeyword("Number"))
        {
          CadInputResult newNumber = await c.GetString("Enter new number", sheet.Number, true);

          if (newNumber.Ok)
          {
            CadSheetSet.Rename(sheet, newNumber.Text.Trim(), null);
            set.Save(null);
          }
        }
      }
    }
  }
}
