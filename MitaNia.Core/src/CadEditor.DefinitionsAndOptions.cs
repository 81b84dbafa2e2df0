/*
 * Brings named definitions in from another drawing, sets and deletes user parameters, and holds
 * option tables, records and small helpers for the editor. AddDefinitions56, TrySetUserParameter56
 * and TryDeleteUserParameter56 each do nothing while ActiveCommand is non-empty, and call Capture
 * before changing the document and MarkModified after. User parameters are stored in
 * Document.Variables under a "PARAM:" prefix, so setting and deleting act on the same keys.
 * DrawingState56 carries init-only fields for a document together with its editor state.
 */
namespace MitaNia.Core;

public sealed partial class CadEditor
{
	/// <summary>Copies the named definitions of one kind from the given drawing into this one. Returns how many were added; anything already defined by the same name is left alone.</summary>
	public int AddDefinitions56(CadDocument source, string kind, IEnumerable<string> names)
	{
		// Refusal here returns 0 before Capture, so nothing is recorded.
		if(ActiveCommand.Length > 0)
			return 0;
		Capture();
		var added = 0;
		// A repeated name is added once: after the first clone is added, the "not already defined"
		// test fails for later copies. An unknown kind matches no case and adds nothing.
		foreach(var name in names)
			switch(kind)
			{
				// Blocks are found through CadBlocks.Find and cloned, so this drawing and the source
				// do not share the same block object.
				case "Blocks" when CadBlocks.Find(Document, name) == null && CadBlocks.Find(source, name)is { } block: Document.Blocks.Add(block.Clone()); added++; break;
				// Names are compared with ==, so "Walls" and "walls" count as different layers.
				case "Layers" when !Document.Layers.Any(l => l.Name == name) && source.Layers.FirstOrDefault(l => l.Name == name) is { } layer: Document.Layers.Add(layer.Clone()); added++; break;
				case "Linetypes" when !Document.LineTypes.Any(t => t.Name == name) && source.LineTypes.FirstOrDefault(t => t.Name == name) is { } linetype: Document.LineTypes.Add(linetype.Clone()); added++; break;
				case "Textstyles" when !Document.TextStyles.Any(s => s.Name == name) && source.TextStyles.FirstOrDefault(s => s.Name == name) is { } style: Document.TextStyles.Add(style.Clone()); added++; break;
				case "Dimstyles" when !Document.DimStyles.Any(s => s.Name == name) && source.DimStyles.FirstOrDefault(s => s.Name == name) is { } dimstyle: Document.DimStyles.Add(dimstyle.Clone()); added++; break;
				// Leader and table styles are cloned like layers, linetypes, text and dimension
				// styles, so later edits stay in this drawing.
				case "Mleaderstyles" when !Document.MLeaderStyles.Any(s => s.Name == name) && source.MLeaderStyles.FirstOrDefault(s => s.Name == name) is { } leaderStyle: Document.MLeaderStyles.Add(leaderStyle.Clone()); added++; break;
				case "Tablestyles" when !Document.TableStyles.Any(s => s.Name == name) && source.TableStyles.FirstOrDefault(s => s.Name == name) is { } tableStyle: Document.TableStyles.Add(tableStyle.Clone()); added++; break;
			}

		// Runs even when added is 0, for example for an unknown kind.
		MarkModified();
		return added;
	}

	public bool TrySetUserParameter56(string name, string expression, out string reason)
	{
		reason = "";
		// Only the set path trims the name; TryDeleteUserParameter56 uses the name as given.
		name = name.Trim();
		if(ActiveCommand.Length > 0)
		{
			reason = "Finish the active command first.";
			return false;
		}
		// "Len_1" passes, while "2nd", "_x" and "a b" fail on the first character or on the space.
		if(name.Length == 0 || !char.IsLetter(name[0]) || !name.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
		{
			reason = "A parameter name starts with a letter and has letters, digits and _.";
			return false;
		}
		// Only non-user parameters block the name, compared case-insensitively, so an existing
		// user parameter of the same name is overwritten below.
		if(CadTools56.Parameters(Document).Any(p => !p.IsUser && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
		{
			reason = $"\"{name}\" is a dimensional constraint.";
			return false;
		}
		// The evaluated value is discarded; only the trimmed expression text is stored.
		if(!CadConstraints.TryEvaluate(Document, expression, out _, name))
		{
			reason = "The expression is not valid.";
			return false;
		}
		Capture();
		Document.Variables["PARAM:" + name] = expression.Trim();
		MarkModified();
		return true;
	}

	public bool TryDeleteUserParameter56(string name, out string reason)
	{
		reason = "";
		if(ActiveCommand.Length > 0)
		{
			reason = "Finish the active command first.";
			return false;
		}
		// A null result matches no pattern and counts as unused.
		var users = CadParameterUse56.Parameters56Referencing(Document, name);
		if(users is { Count: > 0 })
		{
			reason = $"\"{name}\" is used by {string.Join(", ", users)}.";
			return false;
		}
		Capture();
		// Capture and MarkModified run even when the key was absent, and the method then returns
		// false with a reason.
		var removed = Document.Variables.Remove("PARAM:" + name);
		MarkModified();
		if(!removed)
			reason = $"User parameter \"{name}\" not found.";
		return removed;
	}

	/// <summary>
	/// Hands over the current list and clears the field, so a second call returns null until a new
	/// recording is set.
	/// </summary>
	public List<string> TakeRecording56()
	{
		var recording = Recording;
		Recording = null;
		return recording;
	}

	public static IReadOnlyList<string> ManagedLineTypes { get; } = ["Continuous", "Dashed", "Hidden", "Center", "Dot"];

	internal static readonly string[] LayerCommands = ["-LAYER", "LAYOFF", "LAYON", "LAYFRZ", "LAYTHW", "LAYLCK", "LAYULK", "LAYMCUR", "LAYCUR", "LAYISO", "LAYUNISO"];

	/// <summary>
	/// Each entry pairs an option keyword with its Minimum string, such as LWEIGHT with LW.
	/// </summary>
	private static readonly (string Name, string Minimum)[] LayerOptions =
	{ ("?", "?"), ("MAKE", "M"), ("SET", "S"), ("NEW", "N"), ("RENAME", "R"), ("ON", "ON"), ("OFF", "OFF"), ("COLOR", "C"), ("LTYPE", "L"), ("LWEIGHT", "LW"), ("TRANSPARENCY", "TR"), ("MATERIAL", "MAT"), ("PLOT", "P"), ("PSTYLE", "PS"), ("FREEZE", "F"), ("THAW", "T"), ("LOCK", "LO"), ("UNLOCK", "U"), ("STATE", "A"), ("DESCRIPTION", "D"), ("RECONCILE", "E"), ("XREF", "X") };

	public sealed record InsertOptions(string Name = "", double XScale = 1, double YScale = 1, double ZScale = 1, double Rotation = 0, bool PickScale = false, bool PickRotation = false, bool Explode = false, System.Nullable<CadPoint> At = null, bool Repeat = false);

	public sealed record BlockOptions(string Name = "", string Description = "", System.Nullable<CadPoint> BasePoint = null, int Objects = 0);

	public sealed partial class DrawingState56
	{
		/// <summary>
		/// The properties are init-only, so a state is filled once by an object initializer.
		/// </summary>
		internal CadDocument Document { get; init; }
		internal CadHistory History { get; init; }
		internal bool Dirty { get; init; }
		internal Guid LispToken { get; init; }
		internal CadPoint LastPoint { get; init; }

		internal ValueTuple<CadDocument, CadHistory, bool, string>? BlockEdit
		{
			get; init;
		}

		internal CadDynamicBlock DynamicSession
		{
			get; init;
		}

		internal ValueTuple<CadDocument, CadHistory, bool, CadDynamicBlock, string>? TestBlock
		{
			get; init;
		}

		internal object ReferenceEdit
		{
			get; init;
		}

		internal CadModelTiles ModelTiles { get; init; }
		internal List<Guid> HiddenObjects { get; init; }
		internal List<Guid>? IsolatedObjects { get; init; }
		internal string? DrawingPath { get; init; }
		internal string? DrawingFolder { get; init; }
		internal List<Guid> Selection { get; init; }
	}

	/// <summary>
	/// Not editable gives ReadOnly even when choices are given; editable with null choices gives
	/// Text, otherwise Choice. Null choices become an empty array.
	/// </summary>
	internal static CadPropertyRow PropertyRow(string category, string name, string value, bool editable = true, IReadOnlyList<string> choices = null) => new CadPropertyRow(category, name, value, editable ? choices == null ? CadPropertyEditor.Text : CadPropertyEditor.Choice : CadPropertyEditor.ReadOnly, choices ?? Array.Empty<string>());

	/// <summary>
	/// With no reference, LastPoint is used and the third argument is true. A dynamic point needs
	/// both the flag and the Point input.
	/// </summary>
	private CadCommandInputContext InputContext56(CadCommandInputs inputs, CadPoint? reference = null, bool dynamicPoint = true) => new(inputs, reference ?? LastPoint, reference is null, dynamicPoint && inputs.HasFlag(CadCommandInputs.Point));

	internal static CadEntity WithMLineStyle(CadEntity e, string style)
	{
		// Sets the style on a copy, so the entity passed in keeps its own MLineStyle.
		var x = Geometry.Copy(e, true);
		x.MLineStyle = style;
		return x;
	}

	/// <summary>
	/// Always returns false, so a caller can return this call directly after filling the message.
	/// </summary>
	internal static bool PrecisionRefused(out string message)
	{
		message = "Coordinate precision does not allow this transformation: a distinct edge or nonzero radius would become zero. Choose another base point, factor or displacement.";
		return false;
	}

	/// <summary>
	/// ToList finishes the filter before AddRange, so target is not changed while Any is
	/// enumerating it. All source items are checked against the original target only, so two source
	/// items both named "A" (neither in target) are both added.
	/// </summary>
	internal static void AddMissingByName<T>(List<T> target, List<T> source, Func<T, string> name) => target.AddRange(source.Where(item => !target.Any(t => name(t).Equals(name(item), StringComparison.OrdinalIgnoreCase))).ToList());

}
