/*
 * Wrapper objects that stand in for automation interfaces. Each one holds a reference to an
 * editor, a layer, a colour string, a block or an entity, and reports a fixed interface name.
 * Blocks map model space, paper space and ordinary blocks to distinct names and interfaces.
 * Entities take their interface from their object name and keep an erased flag that is set from
 * outside.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

internal abstract class VlaObject56
{
	public abstract string Interface { get; }
	/// <summary>
	/// The hash comes from RuntimeHelpers.GetHashCode, so it reflects object identity and is
	/// printed as eight hex digits. Two wrappers around the same target therefore print
	/// differently.
	/// </summary>
	public override string ToString() => $"#<VLA-OBJECT {Interface} {RuntimeHelpers.GetHashCode(this):x8}>";
}

internal sealed class VlaApplication56(CadEditor editor) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public override string Interface => "IAcadApplication";
}

internal sealed class VlaDocument56(CadEditor editor) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public override string Interface => "IAcadDocument";
}

internal sealed class VlaBlocks56(CadEditor editor) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public override string Interface => "IAcadBlocks";
}

internal sealed class VlaLayers56(CadEditor editor) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public override string Interface => "IAcadLayers";
}

internal sealed class VlaLayouts56(CadEditor editor) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public override string Interface => "IAcadLayouts";
}

internal sealed class VlaLayer56(CadLayer layer) : VlaObject56
{
	public CadLayer Layer { get; } = layer;
	public override string Interface => "IAcadLayer";
}

internal sealed class VlaColor56(string color) : VlaObject56
{
	public string Color { get; set; } = color;
	public override string Interface => "IAcadAcCmColor";
}

internal sealed class VlaBlock56(CadEditor editor, VlaSpace56 space, CadLayout layout, CadBlock block) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public VlaSpace56 Space { get; } = space;
	public CadLayout Layout { get; } = layout;
	public CadBlock Block { get; } = block;
	public string Name => Space switch
	{
		VlaSpace56.Model => "*Model_Space",
		VlaSpace56.Paper => "*Paper_Space" + (Layout != null && Layout.TabOrder > 1 ? (Layout.TabOrder - 1).ToString(CultureInfo.InvariantCulture) : ""),
		_ => Block.Name,
	};
	/// <summary>
	/// Two distinct wrappers count as the same block when they share the space and hold the very
	/// same layout and block instances.
	/// </summary>
	public bool SameAs(VlaBlock56 other) => Space == other.Space && ReferenceEquals(Layout, other.Layout) && ReferenceEquals(Block, other.Block);
	public override string Interface => Space switch
	{
		VlaSpace56.Model => "IAcadModelSpace",
		VlaSpace56.Paper => "IAcadPaperSpace",
		_ => "IAcadBlock",
	};
}

internal sealed class VlaEntity56(CadEntity entity, VlaBlock56 owner) : VlaObject56
{
	public CadEntity Entity { get; set; } = entity;
	public VlaBlock56 Owner { get; } = owner;
	public bool Erased { get; set; }
	/// <summary>
	/// The first four characters of the object name are dropped. For a name like "AcDbLine" this
	/// yields "IAcadLine".
	/// </summary>
	public override string Interface => "IAcad" + CadLisp.ObjectName56(Entity).Substring(4);
}
