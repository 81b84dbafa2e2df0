/*
 * Command handlers that prompt the user through the shared CadCommandContext, check the answers,
 * and then either change the document or its system variables or pass a VIEW3D or REGEN command
 * string to c.Ui. Each handler returns early when a prompt is cancelled or fails validation.
 * UcsAndViewpoint hands its Restore and Delete options to NamedUcs.
 */
namespace MitaNia.Core;

public static partial class CadCommands
{
	private static async Task SetCurrentTableStyle(CadCommandContext c)
	{
		CadInputResult name = await c.GetString("Enter new value for CTABLESTYLE <\"" + c.Variables.Get("CTABLESTYLE") + "\">", null, true);
		// A cancelled prompt or an empty answer leaves CTABLESTYLE unchanged.
		if (!name.Ok || name.Text.Length == 0)
			return;
		// "Standard" is accepted even when the document has no style of that name. Matching
		// ignores case, but the value is stored with the casing the user typed.
		if (!name.Text.Equals("Standard", StringComparison.OrdinalIgnoreCase)
			&& c.Document.TableStyles.All(style => !string.Equals(style.Name, name.Text, StringComparison.OrdinalIgnoreCase)))
		{
			c.Message("Table style " + name.Text + " not found.");
			return;
		}
		c.Variables.Set("CTABLESTYLE", name.Text);
		c.Touch();
	}

	private static async Task UpdateDataLinks(CadCommandContext c)
	{
		CadInputResult option = await c.GetKeyword("Select an option", "Update_data_link Write_data_link", "Update data link", false);
		if (option.Status != CadInputStatus.Keyword)
			return;
		// Only entities whose table has a non-null Link take part.
		List<CadEntity> linked = c.Document.Entities.Where(e => e.Table?.Link != null).ToList();
		if (linked.Count == 0)
		{
			c.Message("No data links in the drawing.");
			return;
		}
		var files = c.Editor.FileHost;
		if (files == null)
		{
			c.Message("File access is not available.");
			return;
		}
		int count = 0;
		foreach (CadEntity entity in linked)
		{
			try
			{
				// Writing exports each table as CSV to its Link path. Updating reads that file
				// back into the table through c.Modify.
				if (option.IsKeyword("Write data link"))
				{
					files.WriteText(entity.Table!.Link!, ToCsv(entity.Table));
					count++;
				}
				else
				{
					// The count grows by whatever c.Modify returns, not by a fixed one.
					count += c.Modify([entity], e => LoadCsv(e.Table!, files.ReadText(e.Table!.Link!)));
				}
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CadCommandException)
			{
				// An I/O, access or command failure is reported for that link and the loop goes
				// on. Other exceptions propagate.
				c.Message(entity.Table!.Link + ": " + exception.Message);
			}
		}
		c.Message($"{count} data link(s) {(option.IsKeyword("Write data link") ? "written" : "updated")}.");
	}

	private static async Task FitText(CadCommandContext c)
	{
		// Single-line text only, because MText is filtered out.
		CadInputResult picked = await c.GetEntity("Select Text to stretch or shrink", e => IsTextObject(e) && !e.IsMText, "", false, false);
		if (!picked.Ok)
			return;
		CadEntity text = picked.Entity;
		IReadOnlyList<CadPoint> vertices = Geometry.Vertices(text, MostNestedLevels133);
		// The fit starts at the text's first vertex, and the picked point becomes the other end.
		CadPoint start = vertices[0];
		// While the cursor moves, FittedTextPreview shows the result for each candidate end point.
		CadInputResult end = await c.GetPoint("Specify end point", start, "", false, point => FittedTextPreview(text, start, point), null);
		if (!end.Ok)
			return;
		c.Modify([text], e => FitTextBetween(e, start, end.Point));
	}

	private static async Task MaskText(CadCommandContext c)
	{
		// The chosen type only changes the wording of the final message. Every selected item just
		// gets TextMask set to true.
		CadInputResult type = await c.GetKeyword("Select mask type", "Wipeout 3dface Solid Hatch", "Wipeout", false);
		IReadOnlyList<CadEntity> texts = await c.SelectRequired("Select text or MText objects to mask", e => e.Kind == EntityKind.Text, false);
		int count = c.Modify(texts, e =>
		{
			e.TextMask = true;
			return true;
		});
		c.Message($"{count} text item(s) masked with a {(type.IsKeyword("Solid") ? "solid fill" : type.IsKeyword("Hatch") ? "hatch" : type.IsKeyword("3dface") ? "3D face" : "wipeout")}.");
	}

	private static async Task ListUcs(CadCommandContext c)
	{
		List<(string, CadUcs.Frame)> named = CadUcs.Named(c.Document).OrderBy(n => n.Item1).ToList();
		// The stored UCSNAME is shown when present. Otherwise the current frame is labelled
		// *WORLD* or *NO NAME*.
		c.Message("Current UCS: " + (c.Document.Variables.TryGetValue("UCSNAME", out string? current)
			? current
			: CadUcs.Current(c.Document).IsWorld ? "*WORLD*" : "*NO NAME*"));
		foreach ((string name, CadUcs.Frame frame) in named)
			c.Message($"  {name,-20} origin {CadSystemVariables.FormatPoint(frame.Origin, true)}");
		CadInputResult option = await c.GetKeyword("Enter an option", "World Previous Restore Delete", "World", true);
		if (option.IsKeyword("World"))
		{
			c.TouchWithoutObjects();
			CadUcs.SetCurrent(c.Document, CadUcs.Frame.World, "");
		}
		else if (option.IsKeyword("Previous"))
		{
			c.TouchWithoutObjects();
			if (!CadUcs.Previous(c.Document))
				c.Message("No previous UCS.");
		}
		else if (option.IsKeyword("Restore") || option.IsKeyword("Delete"))
		{
			// Restore and Delete are handled by NamedUcs, which receives the keyword text.
			await NamedUcs(c, option.Text);
		}
	}

	private static async Task PlanView(CadCommandContext c)
	{
		CadInputResult option = await c.GetKeyword("Enter an option", "Current World Ucs", "Current", false);
		// All three options send the same VIEW3D PLAN command.
		if (option.Status == CadInputStatus.Keyword)
			c.Ui("VIEW3D PLAN");
	}

	private static async Task UcsIcon(CadCommandContext c)
	{
		// Bit 1 switches the icon on or off, and bit 2 places it at the origin. For example, 3
		// with Noorigin gives 3 & ~2 = 1. All, Selectable and Properties leave the value as it
		// was.
		int icon = c.Variables.GetInt("UCSICON");
		CadInputResult option = await c.GetKeyword("Enter an option", "ON OFF All Noorigin ORigin Selectable Properties", (icon & 1) != 0 ? "ON" : "OFF", false);
		if (option.Status != CadInputStatus.Keyword)
			return;
		icon = option.Text switch
		{
			"ON" => icon | 1,
			"OFF" => icon & ~1,
			"Noorigin" => icon & ~2,
			"ORigin" => icon | 2,
			_ => icon,
		};
		c.Variables.Set("UCSICON", icon.ToString(System.Globalization.CultureInfo.InvariantCulture));
		c.Touch();
		c.Ui("REGEN");
	}

	private static async Task VisualStyle(CadCommandContext c)
	{
		CadInputResult option = await c.GetKeyword("Enter an option", "2dwireframe Wireframe Hidden Realistic Conceptual Shaded shadedEdges Gray SKetchy Xray", "2dwireframe", false);
		if (option.Status != CadInputStatus.Keyword)
			return;
		// SKetchy shares Hidden's code H, and Xray falls through to X.
		string code = option.Text switch
		{
			"2dwireframe" => "2",
			"Wireframe" => "W",
			"Hidden" or "SKetchy" => "H",
			"Realistic" => "R",
			"Conceptual" => "C",
			"Shaded" => "S",
			"shadedEdges" => "E",
			"Gray" => "G",
			_ => "X",
		};
		// VSCURRENTNAME stores the keyword itself, not the one-letter code.
		c.Variables.Set("VSCURRENTNAME", option.Text);
		c.Ui("VIEW3D VSCURRENT " + code);
	}

	private static async Task ViewPoint(CadCommandContext c)
	{
		CadInputResult input = await c.GetPoint("Specify a view point or [Rotate] <display compass and tripod>", null, "Rotate", true, null, null);
		CadPoint direction;
		if (input.IsKeyword("Rotate"))
		{
			// A null result from RotationDirection cancels the command.
			if (await RotationDirection(c) is not { } rotated)
				return;
			direction = rotated;
		}
		else if (input.Ok)
		{
			direction = input.Point;
		}
		else
		{
			return;
		}
		// A zero vector has no direction, so anything shorter than 1e-12 is rejected.
		if (direction.Length3D < 1e-12)
		{
			c.Message("The view point cannot be 0,0,0.");
			return;
		}
		// Invariant culture with the R format keeps the decimal point and full precision in the
		// command string.
		c.Ui(FormattableString.Invariant($"VIEW3D VPOINT {direction.X:R},{direction.Y:R},{direction.Z:R}"));
	}

	private static async Task CameraView(CadCommandContext c)
	{
		CadInputResult camera = await c.GetPoint("Specify camera location", null, "", false, null, null);
		if (!camera.Ok)
			return;
		CadInputResult target = await c.GetPoint("Specify target location", camera.Point, "", false, null, null);
		if (!target.Ok)
			return;
		// The vector points from target to camera. For example, camera (10,0,5) and target (0,0,0)
		// give VPOINT 10,0,5.
		CadPoint direction = camera.Point - target.Point;
		// Points that coincide end the command without a message.
		if (direction.Length3D < 1e-12)
			return;
		c.Ui(FormattableString.Invariant($"VIEW3D VPOINT {direction.X:R},{direction.Y:R},{direction.Z:R}"));
	}
}
