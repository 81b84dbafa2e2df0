namespace MitaNia.Core;


/// <summary>Muokkauskelvoton LISP-syötepyyntö.</summary>
public readonly record struct CadLispInputRequest(CadLispInputKind Kind, string Prompt, CadPoint? BasePoint = null, bool AllowSpaces = true, IReadOnlyList<string>? Keywords = null, int Flags = 0);
