/*
 * Wrappers for attribute references, constant attribute definitions, the dictionaries collection,
 * single dictionaries and xrecords. Each keeps the objects it was built from and reports a fixed
 * interface name.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace MitaNia.Core;

internal sealed class VlaAttribute56(VlaEntity56 insert,int index) : VlaObject56
{
	public VlaEntity56 Insert { get; } = insert;
	public int Index { get; } = index;
	public CadEntity Value
	{
		get
		{
			CadNativeObject native=Insert.Entity.Native;
			// The attribute is looked up again on every read, by position in the insert's current
			// native attachment list. If the native object is null or the list no longer reaches
			// Index, it throws a lisp error; for example, Index 2 with two attached entries
			// throws.
			return native==null||Index>=native.Attached.Count?throw new CadLispException("Automation Error. The attribute is no longer in its block reference."):native.Attached[Index];
		}
	}
	public override string Interface => "IAcadAttributeReference";
}

internal sealed class VlaConstantAttribute56(CadEntity definition,CadNativeObject native) : VlaObject56
{
	public CadEntity Definition { get; } = definition;
	public CadNativeObject Native { get; } = native;
	public override string Interface => "IAcadAttribute";
}

internal sealed class VlaDictionaries56(CadEditor editor) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public override string Interface => "IAcadDictionaries";
}

internal sealed class VlaDictionary56(CadEditor editor,CadDictionary56 dictionary) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public CadDictionary56 Dictionary { get; } = dictionary;
	public override string Interface => "IAcadDictionary";
}

internal sealed class VlaXRecord56(CadEditor editor,CadDictionary56 owner,CadXRecord56 record) : VlaObject56
{
	public CadEditor Editor { get; } = editor;
	public CadDictionary56 Owner { get; } = owner;
	public CadXRecord56 Record { get; } = record;
	public override string Interface => "IAcadXRecord";
}
