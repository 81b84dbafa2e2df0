/*
 * Interactive authoring commands for the dynamic block being edited: adding a parameter through a
 * chain of prompts, collecting lookup-table rows and hiding or showing objects per visibility
 * state. Each command starts from the block returned by Authoring and does nothing when that is
 * null. Prompts run first, and the context is touched only just before the block is changed, so a
 * cancelled prompt leaves the block unmodified.
 */
#pragma warning disable SA1402

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
	public static async Task<CadBlockParameter?> AuthorParameterAsync(this CadCommandContext c, string typed)
	{
		CadDynamicBlock? dynamicBlock = Authoring(c);
		if (dynamicBlock == null)
		{
			return null;
		}
		// Unknown input falls back to Linear, so "foo" or an empty string yields a Linear
		// parameter, while "polar" yields "Polar".
		string kind = typed.ToUpperInvariant() switch
		{
			"ALIGNMENT" => "Alignment",
			"BASEPOINT" => "BasePoint",
			"POINT" => "Point",
			"POLAR" => "Polar",
			"XY" => "XY",
			"ROTATION" => "Rotation",
			"FLIP" => "Flip",
			"VISIBILITY" => "Visibility",
			"LOOKUP" => "Lookup",
			_ => "Linear",
		};
		// Only Visibility and BasePoint are limited to one per block; other kinds may repeat.
		if ((kind == "Visibility" || kind == "BasePoint") && dynamicBlock.Parameters.Any(x => x.Type == kind))
		{
			c.Message("The block already has a " + kind + " parameter.");
			return null;
		}
		CadBlockParameter p = new CadBlockParameter
		{
			Type = kind,
			Name = kind == "BasePoint" ? "Base Point" : dynamicBlock.UniqueName(ParameterPrefix[kind]),
		};
		p.Label = p.Name;
		if (kind == "Linear")
		{
			p.Grips = 2;
		}
		bool hasEndPoint = kind == "Linear" || kind == "Polar" || kind == "XY" || kind == "Rotation" || kind == "Flip" || kind == "Alignment";
		string prompt = kind switch
		{
			"Rotation" => "Specify base point",
			"Flip" => "Specify base point of reflection line",
			"Alignment" => "Specify base point of alignment",
			"XY" => "Specify base point",
			"Polar" => "Specify base point",
			"Linear" => "Specify start point",
			_ => "Specify parameter location",
		};
		CadInputResult start;
		// Keyword answers edit the parameter's properties and re-prompt. A picked point or a
		// cancel leaves the loop, and the cancel is handled after it.
		while (true)
		{
			start = await c.GetPoint(prompt + " or", null, "Name Label Description Valueset", false, null, null);
			if (start.IsKeyword("Name"))
			{
				CadInputResult name = await c.GetString("Enter parameter name", p.Name, true);
				if (name.Ok && name.Text.Trim().Length > 0)
				{
					p.Name = name.Text.Trim();
				}
				continue;
			}
			if (start.IsKeyword("Label"))
			{
				CadInputResult label = await c.GetString("Enter parameter label", p.Label, true);
				if (label.Ok)
				{
					p.Label = label.Text;
				}
				continue;
			}
			if (start.IsKeyword("Description"))
			{
				CadInputResult description = await c.GetString("Enter parameter description", p.Description, true);
				if (description.Ok)
				{
					p.Description = description.Text;
				}
				continue;
			}
			if (start.IsKeyword("Valueset"))
			{
				await AskValueSet(c, p);
				continue;
			}
			break;
		}
		if (!start.Ok)
		{
			return null;
		}
		// Kinds with no second point keep End equal to Base.
		p.Base = p.End = start.Point;
		if (hasEndPoint)
		{
			string endPrompt = kind switch
			{
				"Rotation" => "Specify radius of parameter",
				"Flip" => "Specify end point of reflection line",
				"Alignment" => "Specify alignment direction",
				"XY" => "Specify opposite corner",
				_ => "Specify endpoint",
			};
			Func<CadPoint, IEnumerable<CadEntity>>? endPreview = null;
			if (kind == "Linear" || kind == "Polar")
			{
				// The preview writes the cursor into p.End while dragging. The final pick
				// overwrites it on success.
				endPreview = pt =>
				{
					p.End = pt;
					return [new CadEntity { Kind = EntityKind.Line, Points = [p.Base, p.End] }];
				};
			}
			CadInputResult end = await c.GetPoint(endPrompt, start.Point, "", false, endPreview, null);
			if (!end.Ok)
			{
				return null;
			}
			p.End = end.Point;
			if (kind == "Rotation")
			{
				CadInputResult angle = await c.GetAngle("Specify default rotation angle", start.Point, 0d, "", false);
				p.Angle = angle.Ok ? angle.Number : 0d;
				// The picked end supplies only the radius through p.Length. The direction is
				// replaced by the default angle, measured from Base.
				p.End = start.Point + new CadPoint(p.Length * Math.Cos(p.Angle), p.Length * Math.Sin(p.Angle), 0d);
			}
			// This check rejects every kind except XY when its points coincide. It also keeps the
			// divisions by p.Length below from dividing by zero.
			if (p.Length < 1e-12 && kind != "XY")
			{
				c.Message("The parameter points coincide.");
				return null;
			}
			if (kind == "Linear" || kind == "Polar")
			{
				// This is the left-hand unit normal of Base to End. For Base (0,0), End (2,0) and
				// Length 2, it is (0,1), and a pick at (1,3) gives Offset 3.
				CadPoint normal = new CadPoint(-(p.End.Y - p.Base.Y) / p.Length, (p.End.X - p.Base.X) / p.Length, 0d);
				double OffsetOf(CadPoint pt) => (pt.X - p.Base.X) * normal.X + (pt.Y - p.Base.Y) * normal.Y;
				CadInputResult location = await c.GetPoint("Specify label location", null, "", true, pt =>
				{
					p.Offset = OffsetOf(pt);
					return [new CadEntity { Kind = EntityKind.Line, Points = [p.Base, p.End] }];
				}, null);
				// If the label pick is cancelled, Offset keeps whatever the last preview wrote.
				if (location.Ok)
				{
					p.Offset = OffsetOf(location.Point);
				}
			}
		}
		c.Touch();
		dynamicBlock.Parameters.Add(p);
		// The first Visibility parameter seeds a default state when none exist, so later state
		// commands have a current state.
		if (kind == "Visibility" && dynamicBlock.States.Count == 0)
		{
			dynamicBlock.States.Add(new CadVisibilityState { Name = "VisibilityState0" });
			dynamicBlock.CurrentState = "VisibilityState0";
		}
		bool noActions = kind == "Visibility" || kind == "Alignment" || kind == "BasePoint";
		c.Message(kind + " parameter \"" + p.Name + "\" added." + (noActions ? "" : " Associate actions with BACTION."));
		return p;
	}
	/// <summary>
	/// Collects comma-separated rows until an empty entry or a cancel. Empty fields are kept, so
	/// with two columns "a," is accepted as ["a",""] and "a,b,c" is rejected and re-prompted.
	/// Returns null when no row was entered.
	/// </summary>
	private static async Task<CadBlockTable?> ConfigureTableAsync(CadCommandContext c, CadBlockTable table)
	{
		c.Message("Columns: " + string.Join(", ", table.Columns));
		while (true)
		{
			CadInputResult row = await c.GetString($"Enter row {table.Rows.Count + 1} values separated by commas (Enter to finish)", null, true);
			if (!row.Ok || row.Text.Trim().Length == 0)
			{
				break;
			}
			List<string> values = row.Text.Split(',', StringSplitOptions.None).Select(v => v.Trim()).ToList();
			if (values.Count != table.Columns.Count)
			{
				c.Message($"Enter {table.Columns.Count} values.");
				continue;
			}
			table.Rows.Add(values);
		}
		return table.Rows.Count == 0 ? null : table;
	}
	public static async Task ShowVisibilityObjectsAsync(this CadCommandContext c, bool hide)
	{
		CadDynamicBlock? dynamicBlock = Authoring(c);
		if (dynamicBlock == null)
		{
			return;
		}
		if (dynamicBlock.States.Count == 0)
		{
			c.Message("The block has no visibility states (BVSTATE).");
			return;
		}
		IReadOnlyList<CadEntity> objects = await c.SelectRequired("Select objects to " + (hide ? "hide" : "make visible"), null, true);
		CadInputResult scope = await c.GetKeyword("Hide for current state or all visibility states", "Current All", "Current", false);
		// Without "All", the states whose name equals CurrentState are used; this may match none.
		List<CadVisibilityState> states = scope.IsKeyword("All")
			? dynamicBlock.States
			: dynamicBlock.States.Where(s => s.Name == dynamicBlock.CurrentState).ToList();
		c.Touch();
		foreach (CadVisibilityState state in states)
		{
			if (hide)
			{
				// Union drops duplicates, so hiding an object twice lists its id once.
				state.Hidden = state.Hidden.Union(objects.Select(e => e.Id)).ToList();
			}
			else
			{
				// Ids that were not hidden are simply ignored.
				state.Hidden.RemoveAll(id => objects.Any(o => o.Id == id));
			}
		}
		c.Editor.ShowVisibilityState();
	}
}
