/*
 * Implements part of a LISP interpreter for a CAD host: the list, string, math and plane-geometry
 * builtins, plus attribute access for wrapped block references. Static, mostly case-insensitive
 * name sets classify function names, and AdditionalBuiltin38 dispatches a name in its set to its
 * implementation. The list and string walkers call context.Tick per step, and results are reserved
 * through context.RequireNewValues or context.New, or checked against
 * limits.MaximumPersistentCharacters, so a script's work and allocation are metered through the
 * shared Context. Argument helpers enforce proper lists, BMP-only strings, positive integers and
 * finite coordinates, throwing CadLispException on failure. Attribute builtins wrap attached or
 * constant attribute definitions into a safe array inside a variant, and AttributeProperty56 then
 * resolves their properties through the owning insert's transform.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace MitaNia.Core;

public sealed partial class CadLisp
{
    /// <summary>
    /// Built once at type initialization; every name in it, including the generated CAR/CDR
    /// compositions, has a matching branch in AdditionalBuiltin38.
    /// </summary>
    private static readonly HashSet<string> AdditionalFunctions38 = CreateAdditionalNames38();
    private static readonly HashSet<string> AttributeFunctions56 = new(StringComparer.OrdinalIgnoreCase) { "VLA-GETATTRIBUTES", "VLA-GETCONSTANTATTRIBUTES" };
    private readonly CadLispHost host;
    private readonly CadLispLimits limits;
    private bool running;
    /// <summary>
    /// Unlike the other sets, this one uses the default case-sensitive comparer, so a lookup only
    /// matches upper-case names such as "SETQ", not "setq".
    /// </summary>
    private static readonly HashSet<string> Reserved = ["SETQ", "SETVAR", "IF", "PROGN", "COND", "AND", "OR", "WHILE", "FOREACH", "LAMBDA", "DEFUN", "QUOTE", "FUNCTION", "REPEAT", "GC", "INITGET", "GETVAR", "ENTGET", "DXF", "CONS", "CAR", "CDR", "LENGTH", "LIST", "APPEND", "REVERSE", "LAST", "MEMBER", "MAPCAR", "APPLY", "ERROR", "EXIT", "NIL", "T", "PI", "COMMAND", "VERSION", "BOOLE", "LOGAND", "LOGIOR", "LOGXOR"];
    private static readonly HashSet<string> DictionaryFunctions56 = new(StringComparer.OrdinalIgnoreCase) { "DICTADD", "DICTNEXT", "DICTRENAME", "VLA-ADDXRECORD", "VLA-SETXRECORDDATA", "VLA-GETXRECORDDATA" };
    private static readonly HashSet<string> EntityEditFunctions38 = new(StringComparer.OrdinalIgnoreCase) { "ENTDEL", "ENTMOD", "ENTUPD", "ENTREV", "SSNAME" };
    private CadEntity lastMade56;
    public const string ErrorHandled56 = "VectorCAD.LispErrorHandled";
    /// <summary>
    /// ThreadStatic gives each thread its own copy of this flag, and the copy starts false on every
    /// thread.
    /// </summary>
    [ThreadStatic] private static bool inApplication56;
    private static readonly HashSet<string> FunctionNames38 = new(StringComparer.OrdinalIgnoreCase) { "EVAL", "APPLY", "MAPCAR" };
    private static readonly HashSet<string> LazyForms38 = new(StringComparer.OrdinalIgnoreCase) { "SETQ", "IF", "COND", "AND", "OR", "WHILE", "FOREACH", "QUOTE" };
    private const int MaximumCallableArguments38 = 4096;
    private static readonly HashSet<string> LibraryFunctions56 = new(StringComparer.OrdinalIgnoreCase) { "VL-MEMBER-IF", "VL-MEMBER-IF-NOT", "VL-POSITION", "VL-SORT", "VL-SORT-I", "VL-CATCH-ALL-APPLY", "VL-FILE-SIZE", "MXUTILS:REG_EXPR_MATCH", "MXUTILS:REG_EXPR_PARSE" };
    private static readonly string[] NativeArx56 = ["AcGe20.arx", "AcGe22.arx", "AcGe25.arx", "AcDbEntities.arx", "acedodlg.arx", "acedxdlg.arx"];
    private int initgetFlags56;
    private Guid? previousSelection56;
    private static readonly HashSet<string> TransformFunctions56 = new(StringComparer.OrdinalIgnoreCase) { "VLAX-TMATRIX", "VLAX-VLA-OBJECT->OBJECT", "VLAX-OBJECT->VLA-OBJECT", "VLAX-MAKE-VARIANT", "VLAX-MAKE-SAFEARRAY", "VLAX-3D-POINT", "VLAX-2D-POINT", "VLAX-CURVE-GETENDPOINT", "VLAX-CURVE-GETENDPARAM", "VLAX-CURVE-GETPOINTATPARAM", "VLAX-CURVE-GETPARAMATPOINT", "VLAX-CURVE-GETSTARTPARAM", "VLAX-CURVE-GETDISTATPARAM", "VLAX-CURVE-GETDISTATPOINT", "VLAX-CURVE-GETPOINTATDIST", "VLAX-VARIANT-TYPE", "VLAX-VARIANT-VALUE", "VLAX-VARIANT-CHANGE-TYPE", "VLAX-IS-VARIANT", "VLAX-IS-NULL", "VLAX-IS-EMPTY", "VLAX-IS-OBJECT", "VLAX-IS-DISPATCH", "VLAX-SAFEARRAY-GET-DIM", "VLAX-SAFEARRAY-GET-LBOUND", "VLAX-SAFEARRAY-GET-UBOUND", "VLAX-SAFEARRAY-GET-ELEMENT", "VLAX-SAFEARRAY-PUT-ELEMENT", "VLAX-SAFEARRAY->LIST", "VLAX-LIST->SAFEARRAY", "VLAX-PTR-OBJECT?", "VLAX-PTR->VLA-OBJECT", "VLAX-VLA-OBJECT?", "VLAX-OBJECT?", "VLAX-TYPEINFO-AVAILABLE?", "VLAX-RELEASE-OBJECT", "VLAX-LDATA-GET", "VLAX-LDATA-PUT", "VLAX-LDATA-DELETE", "VLAX-LDATA-LIST" };
    private static readonly HashSet<string> VlaFunctions56 = new(StringComparer.OrdinalIgnoreCase) { "VLA-ADDPOINT", "VLA-ADDVERTEX", "VLA-DELETE", "VLA-ERASE", "VLA-APPENDVERTEX", "VLA-ATTACH", "VLA-AUDIT", "VLA-CLOSE", "VLA-COPY", "VLA-COPYTO", "VLA-DELETECONFIGURATION", "VLA-DELETEPOINT", "VLA-DELETEVERTEX", "VLA-DETACH", "VLA-DISPLAY", "VLA-DOCOMPRESS", "VLA-ENDUNDOMARK", "VLA-EXPLODE", "VLA-GET-ACTIVEDOCUMENT", "VLA-GET-ACTIVELAYER", "VLA-GET-ACTIVELAYOUT", "VLA-GET-ACTIVESPACE", "VLA-GET-ACTIVETOOLBAR", "VLA-GET-ACTIVETOOLBARST", "VLA-GET-ACTIVEVIEWPORT", "VLA-GET-ALIGNMENTPOINT", "VLA-GET-ATTRIBUTEMENUNAME", "VLA-GET-BITMAP", "VLA-GET-BLOCK", "VLA-GET-CANNONICALMEDIANAME", "VLA-GET-COLORBOOK", "VLA-GET-CURRENTBOOK", "VLA-GET-DOCUMENTELLIPSESUPPORTED", "VLA-GET-DOCUMENTLEADERSYMBOLSUPP", "VLA-GET-DOCUMENTLINEEDITINGSUPPO", "VLA-GET-EVALUATION", "VLA-GET-FLAG", "VLA-GET-FULLNAME", "VLA-GET-GETONLY", "VLA-GET-GLOBALUNITS", "VLA-GET-INSERTIONPOINT", "VLA-GET-INSERTUNITS", "VLA-GET-ISTEXTURE", "VLA-GET-LANGUAGESUPPORTED", "VLA-GET-LATITUDE", "VLA-GET-LEADERSPLINE", "VLA-GET-LEADERSPLINETAIL", "VLA-GET-LEADERSPLINETYPE", "VLA-GET-LOCALNAME", "VLA-GET-LONGITUDE", "VLA-GET-MATERIAL", "VLA-GET-MODELSPACE", "VLA-GET-MODELSPACEVIEWPORTS", "VLA-GET-NAME", "VLA-GET-NORTHSOUTH", "VLA-GET-ORDINATE", "VLA-GET-ORTHOGRAPHIC", "VLA-GET-OVERALLLENGTH", "VLA-GET-PAPERSPACE", "VLA-GET-PROFILE", "VLA-GET-READONLY", "VLA-GET-REPOSNAME", "VLA-GET-ROWS", "VLA-GET-SAVED", "VLA-GET-SCALE", "VLA-GET-SCALEENCODING", "VLA-GET-STANDALONE", "VLA-GET-STATUS", "VLA-GET-TEXTSTRING", "VLA-GET-TILEMODE", "VLA-GET-TXTVERSIONNAME", "VLA-GET-TYPE", "VLA-GET-UIPRENTNAME", "VLA-GET-UVVERSION", "VLA-INTINITOLEDITING", "VLA-ISARRAY", "VLA-ISXREF", "VLA-ITEM", "VLA-LOAD", "VLA-MERGE", "VLA-MODIFIED", "VLA-MOVE", "VLA-NEW", "VLA-OFFSET", "VLA-ONINIT", "VLA-ONINITIALIZATION", "VLA-OPEN", "VLA-PEEKCOORDINATE", "VLA-PEEKREAL", "VLA-PLOT", "VLA-PLOTTOFILE", "VLA-PLOTWITHOUTCHECKING", "VLA-PURGE", "VLA-QUIT", "VLA-REDO", "VLA-REFRESHPLOTDEVICEINFO", "VLA-REGEN", "VLA-RELOAD", "VLA-RELOADMENUFROMPOSSELECTION", "VLA-RELOADPARTIALMENU", "VLA-ROLLBACK", "VLA-ROTATE", "VLA-ROTATE3D", "VLA-SAVE", "VLA-SAVEAS", "VLA-SAVEASMENUFILE", "VLA-SCALEENTITY", "VLA-SENDCOMMAND", "VLA-SET-ACTIVE", "VLA-SET-BACKGROUNDCOLOR", "VLA-SET-COLOR", "VLA-SET-COLORBOOK", "VLA-SET-COMMANDSTRING", "VLA-SET-CTLALTAMBIENTLEVEL", "VLA-SET-CTLALTAMBIENTRAMP", "VLA-SET-CTLALTKEYBOARD", "VLA-SET-CTLALTROT", "VLA-SET-CTRLPOINTER", "VLA-SET-CURRENTSECTION", "VLA-SET-CURRENTTSITEM", "VLA-SET-DISPLAYLOCKED", "VLA-SET-DISPLAYSTATUSBAR", "VLA-SET-DISPLAYTITLEBAR", "VLA-SET-DOWNLEVELREPOS", "VLA-SET-EDGECUSTOMCOLOR", "VLA-SET-EVALUATION", "VLA-SET-FLAG", "VLA-SET-VALUE", "VLA-OBJECT-P", "VLA-STARTUNDOMARK", "VLA-HIGHLIGHT", "VLA-UPDATE", "VLA-GETBULGE", "VLA-GETWIDTH", "VLA-SETBULGE", "VLA-SETWIDTH", "VLA-GETBOUNDINGBOX", "VLA-ADD", "VLA-TRANSFORMBY", "VLA-MIRROR", "VLAX-GET-ACAD-OBJECT", "VLAX-ENAME->VLA-OBJECT", "VLAX-VLA-OBJECT->ENAME", "VLAX-GET-PROPERTY", "VLAX-GET", "VLAX-PUT-PROPERTY", "VLAX-PUT", "VLAX-PROPERTY-AVAILABLE-P", "VLAX-METHOD-APPLICABLE-P", "VLAX-INVOKE-METHOD", "VLAX-INVOKE", "VLAX-WRITE-ENABLED-P", "VLAX-READ-ENABLED-P", "VLAX-ERASED-P", "VLAX-OBJECT-RELEASED-P", "VLAX-SAFEARRAY-FILL", "VLAX-TYPEINFO-AVAILABLE-P", "VLAX-GET-OR-CREATE-OBJECT", "VLAX-CREATE-OBJECT", "VLAX-GET-OBJECT", "VLR-REACTORS", "VLR-DATA", "VLR-DATA-SET", "VLR-TYPE", "VLR-REMOVE", "VLR-ADD", "VLR-ADDED-P", "VLR-REMOVE-ALL" };
    private CadLisp.VlaSession56 vla56;
    private (CadDocument Document, long Revision, Dictionary<Guid, VlaEntity56> Index)? entityIndex56;
    private static readonly HashSet<string> EntityProperties56 = new(StringComparer.OrdinalIgnoreCase) { "START_X", "START_Y", "START_Z", "END_X", "END_Y", "END_Z", "CENTER_X", "CENTER_Y", "CENTER_Z", "APP_CENTER_X", "APP_CENTER_Y", "APP_CENTER_Z", "PT0_X", "PT0_Y", "PT0_Z", "PT1_X", "PT1_Y", "PT1_Z", "PT2_X", "PT2_Y", "PT2_Z", "PT3_X", "PT3_Y", "PT3_Z" };
    private static readonly HashSet<string> DclFunctions = new(StringComparer.OrdinalIgnoreCase) { "LOAD_DIALOG", "NEW_DIALOG", "START_DIALOG", "ACTION_TILE", "UNLOAD_DIALOG", "SET_TILE", "GET_TILE", "CLIENT_DATA_TILE", "DONE_DIALOG", "DIALOG_TILE", "END_IMAGE", "END_LIST", "GET_ATTR", "MODE_TILE", "START_LIST", "ADD_LIST", "DIMX_TILE", "DIMY_TILE", "START_IMAGE", "FILL_IMAGE", "VECTOR_IMAGE" };
    private static readonly HashSet<string> SourceFunctions = new(StringComparer.OrdinalIgnoreCase) { "LOAD", "ALOAD", "FINDFILE", "ATOI", "ATOF", "ITOA" };
    private int nextDclId;
    private int activeDclId;
    private CadDclSession dclSession;
    private bool dclModal;
    private CadLisp.DclAction defaultDclAction;
    private static readonly HashSet<string> EntityWalkFunctions = new(StringComparer.OrdinalIgnoreCase) { "ENTNEXT", "ENTLAST" };
    private static readonly HashSet<string> SelectionFunctions = new(StringComparer.OrdinalIgnoreCase) { "SSGET", "SSADD", "SSLENGTH", "SSMEMB", "SSNAMEX", "SSNAME", "ENTGET", "SSDEL", "SSSETFIRST", "SSGETFIRST" };
    /// <summary>
    /// Returns the fixed builtin names plus every C…R composition with 2 to 4 middle letters, 4 + 8
    /// + 16 = 28 generated names; the one-letter CAR and CDR are not generated here.
    /// </summary>
    private static HashSet<string> CreateAdditionalNames38()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TYPE", "ATOM", "LISTP", "NUMBERP", "SUBST", "MEMBER", "NTHCDR", "SUBSTR", "STRCASE", "ASCII", "CHR", "READ", "VL-STRING-SEARCH", "VL-STRING-SUBST", "VL-STRING-TRIM", "VL-STRING-LEFT-TRIM", "VL-STRING-RIGHT-TRIM", "VL-STRING->LIST", "VL-LIST->STRING", "EXPT", "EXP", "LOG", "TAN", "REM", "GCD", "DISTANCE", "ANGLE", "POLAR", "INTERS" };
        for (int length = 2; length <= 4; length++)
        {
            // Each bit pattern of the current length yields one distinct name, so the inner loop
            // covers every A/D combination exactly once.
            for (int bits = 0; bits < 1 << length; bits++)
            {
                var path = new char[length];
                for (int index = 0; index < length; index++)
                {
                    // Bit i of bits picks the letter at position i, 0 for A and 1 for D; for
                    // length 3 and bits 5 (binary 101) this gives D, A, D, so the name is "CDADR".
                    path[index] = (bits & (1 << index)) == 0 ? 'A' : 'D';
                }
                names.Add("C" + new string(path) + "R");
            }
        }
        return names;
    }

    private CadLispValue AdditionalBuiltin38(string name, CadLispValue[] args, CadLisp.Context context)
    {
        // Recognizes the generated compositions: a length of 4 to 6 means 2 to 4 middle letters,
        // and IndexOfAnyExcept returning -1 means every middle letter is A or D. Letters are
        // applied from the rightmost one inward, so (CADDR '(1 2 3)) goes D to (2 3), D to (3),
        // then A to 3. Once the value is nil it stays nil, but each remaining letter still ticks.
        if (name.Length is >= 4 and <= 6 && name[0] == 'C' && name[^1] == 'R' && name.AsSpan(1, name.Length - 2).IndexOfAnyExcept('A', 'D') < 0)
        {
            Arity(args, 1);
            var current = args[0];
            for (int index = name.Length - 2; index >= 1; index--)
            {
                context.Tick();
                if (!current.IsNil)
                {
                    current = name[index] == 'A' ? current.Car : current.Cdr;
                }
            }
            return current;
        }
        switch (name)
        {
            case "TYPE":
                Arity(args, 1);
                // Numbers count as INT only when they are integral and fit in a 32-bit int, so 3.0
                // gives INT, while 3.5 and 3e10 give REAL; nil has no type and returns nil.
                string? kind = args[0].Kind switch
                {
                    CadLispKind.Nil => null,
                    CadLispKind.Cons => "LIST",
                    CadLispKind.Number => args[0].NumberValue is >= -2147483648 and <= 2147483647 && args[0].NumberValue == Math.Truncate(args[0].NumberValue) ? "INT" : "REAL",
                    CadLispKind.String => "STR",
                    CadLispKind.Symbol => "SYM",
                    CadLispKind.Ename => "ENAME",
                    CadLispKind.Pickset => "PICKSET",
                    CadLispKind.Object => ObjectTypeName56(args[0]),
                    _ => throw new CadLispException("Unsupported LISP value type."),
                };
                // The type symbol is created through context.New so that it counts against the
                // allocation budget.
                return kind is null ? CadLispValue.Nil : context.New(CadLispValue.Symbol(kind));
            case "ATOM":
                Arity(args, 1);
                return Boolean(args[0].Kind != CadLispKind.Cons);
            case "LISTP":
                Arity(args, 1);
                // Nil counts as a list here, whereas ATOM above treats nil as an atom, because
                // only a cons fails the ATOM test.
                return Boolean(args[0].IsNil || args[0].Kind == CadLispKind.Cons);
            case "NUMBERP":
                Arity(args, 1);
                return Boolean(args[0].Kind == CadLispKind.Number);
            case "SUBST":
            {
                Arity(args, 3);
                // SUBST takes (new old list): the list is copied into a .NET list, which also
                // rejects dotted or over-long lists, and each element Equal to old is replaced by
                // new.
                var values = AdditionalList38(args[2], context);
                bool changed = false;
                for (int index = 0; index < values.Count; index++)
                {
                    if (Equal(values[index], args[1], 0, context))
                    {
                        values[index] = args[0];
                        changed = true;
                    }
                }
                // With no match, the original list object is returned unchanged, and no new values
                // are reserved or built.
                if (!changed)
                {
                    return args[2];
                }
                context.RequireNewValues(values.Count);
                return List(values, CadLispValue.Nil, context);
            }
            case "MEMBER":
            {
                Arity(args, 2);
                // The copy is discarded; the call only validates that the argument is a proper
                // list within the length limit. The walk below then runs over the original cells,
                // so the returned tail shares structure with the argument.
                AdditionalList38(args[1], context);
                var cursor = args[1];
                while (!cursor.IsNil)
                {
                    context.Tick();
                    if (Equal(cursor.Car, args[0], 0, context))
                    {
                        return cursor;
                    }
                    cursor = cursor.Cdr;
                }
                return CadLispValue.Nil;
            }
            case "NTHCDR":
            {
                Arity(args, 2);
                // A count past the end stops at nil and returns nil; a count of zero returns the
                // list itself.
                int count = Integer(args[0], int.MaxValue);
                AdditionalList38(args[1], context);
                var cursor = args[1];
                for (int index = 0; index < count && !cursor.IsNil; index++)
                {
                    context.Tick();
                    cursor = cursor.Cdr;
                }
                return cursor;
            }
            case "SUBSTR":
            {
                Arity(args, 2, 3);
                var text = AdditionalString38(args[0], context);
                // SUBSTR is 1-based: ("HELLO" 2 3) gives available = 5 - 1 = 4 and count = min(3,
                // 4) = 3, so Substring(1, 3) returns "ELL". Without a length argument, requested
                // is int.MaxValue and the rest of the string is taken.
                int start = AdditionalPositiveInteger38(args[1], int.MaxValue);
                int requested = args.Length == 3 ? AdditionalPositiveInteger38(args[2], int.MaxValue) : int.MaxValue;
                // A start one or more past the last character, such as 6 on "HELLO", yields the
                // empty string instead of an out-of-range error.
                if (start > text.Length)
                {
                    return AdditionalText38("", context);
                }
                int available = text.Length - (start - 1);
                int count = Math.Min(requested, available);
                AdditionalTextBudget38(count, context);
                return AdditionalText38(text.Substring(start - 1, count), context);
            }
            case "STRCASE":
            {
                Arity(args, 1, 2);
                var text = AdditionalString38(args[0], context);
                AdditionalTextBudget38(text.Length, context);
                // Any non-nil second argument selects lower case; both directions use the
                // invariant culture, so the result does not depend on the host's locale.
                return AdditionalText38(args.Length == 2 && !args[1].IsNil ? text.ToLowerInvariant() : text.ToUpperInvariant(), context);
            }
            case "ASCII":
            {
                Arity(args, 1);
                var first = AdditionalString38(args[0], context);
                if (first.Length == 0 || first[0] == '\0')
                {
                    throw new CadLispException("ASCII needs a non-null first character.");
                }
                // Returns the first UTF-16 code unit as a number; AdditionalString38 has already
                // rejected surrogates, so this is a whole BMP character.
                return context.Number(first[0]);
            }
            case "CHR":
                Arity(args, 1);
                // The code must lie between 1 and 65535 and must not be a surrogate, as
                // AdditionalCharacter38 enforces.
                return AdditionalText38(AdditionalCharacter38(args[0]).ToString(), context);
            case "READ":
                Arity(args, 0, 1);
                if (args.Length == 0)
                {
                    return CadLispValue.Nil;
                }
                // The text is parsed by AdditionalRead38, which requires exactly one expression
                // and charges every parsed node to the context.
                return AdditionalRead38(String(args[0]), context);
            case "EXPT":
                Arity(args, 2);
                return context.Number(Math.Pow(Number(args[0]), Number(args[1])));
            case "EXP":
                Arity(args, 1);
                return context.Number(Math.Exp(Number(args[0])));
            case "LOG":
            {
                Arity(args, 1);
                var value = Number(args[0]);
                // Zero and negative inputs throw instead of producing negative infinity or NaN.
                return value <= 0 ? throw new CadLispException("bad argument value: LOG needs a positive number.") : context.Number(Math.Log(value));
            }
            case "TAN":
            {
                Arity(args, 1);
                var value = Number(args[0]);
                // Angles whose cosine magnitude is at most 1e-15, such as values near π/2, are
                // rejected as undefined instead of returning a huge finite value.
                return Math.Abs(Math.Cos(value)) <= 1e-15 ? throw new CadLispException("TAN is undefined at π/2 + kπ.") : context.Number(Math.Tan(value));
            }
            case "REM":
            {
                // REM folds from the left: (REM 17 5 3) computes 17 % 5 = 2, then 2 % 3 = 2. No
                // arguments gives 0, and a single argument is returned as is. The C# % operator
                // keeps the dividend's sign, so (REM -7 3) is -1.
                double remainder = args.Length == 0 ? 0 : Number(args[0]);
                for (int index = 1; index < args.Length; index++)
                {
                    context.Tick();
                    double divisor = Number(args[index]);
                    if (divisor == 0) throw new CadLispException("divide by zero (REM)");
                    remainder %= divisor;
                }
                return context.Number(remainder);
            }
            case "GCD":
            {
                Arity(args, 2);
                // Both arguments must be positive. Euclid's loop on 12 and 18 goes (12,18) to
                // (18,12) to (12,6) to (6,0), giving 6.
                int left = AdditionalPositiveInteger38(args[0], int.MaxValue);
                int right = AdditionalPositiveInteger38(args[1], int.MaxValue);
                while (right != 0)
                {
                    context.Tick();
                    int remainder = left % right;
                    left = right;
                    right = remainder;
                }
                return context.Number(left);
            }
            case "VL-STRING-SEARCH":
            {
                Arity(args, 2, 3);
                var pattern = AdditionalString38(args[0], context);
                var text = AdditionalString38(args[1], context);
                // The optional start is a zero-based index into the text, and the result is
                // zero-based too; a start beyond the text length returns nil without searching.
                int start = args.Length == 3 ? Integer(args[2], int.MaxValue) : 0;
                // The single IndexOf call runs without per-character ticks, so Check is called on
                // both sides of it.
                context.Check();
                int found = start > text.Length ? -1 : text.IndexOf(pattern, start, StringComparison.Ordinal);
                context.Check();
                return found < 0 ? CadLispValue.Nil : context.Number(found);
            }
            case "VL-STRING-SUBST":
            {
                Arity(args, 3, 4);
                var replacement = AdditionalString38(args[0], context);
                var searched = AdditionalString38(args[1], context);
                var input = AdditionalString38(args[2], context);
                int start = args.Length == 4 ? Integer(args[3], int.MaxValue) : 0;
                context.Check();
                // Only the first occurrence at or after start is replaced: "a-b-c" with "-"
                // replaced by "+" gives "a+b-c". When nothing is found, the original string value
                // is returned without allocating.
                int found = start > input.Length ? -1 : input.IndexOf(searched, start, StringComparison.Ordinal);
                context.Check();
                if (found < 0)
                {
                    return args[2];
                }
                // The result length is computed in long, so adding a long replacement to a long
                // input cannot wrap before the budget check rejects it.
                AdditionalTextBudget38((long)input.Length - searched.Length + replacement.Length, context);
                return AdditionalText38(input[..found] + replacement + input[(found + searched.Length)..], context);
            }
            case "VL-STRING-TRIM":
            case "VL-STRING-LEFT-TRIM":
            case "VL-STRING-RIGHT-TRIM":
            {
                Arity(args, 2);
                var set = AdditionalString38(args[0], context);
                var text = AdditionalString38(args[1], context);
                // The first argument is a set of characters, not a substring. The left and right
                // scans skip leading and trailing members of the set, and the end > start guard
                // keeps the two scans from crossing, so an all-trimmed string yields "". For
                // example, trimming " " from "  ab " gives start 2 and end 4, so the result is
                // "ab".
                var chars = new HashSet<char>(set);
                int start = 0, end = text.Length;
                if (name != "VL-STRING-RIGHT-TRIM")
                {
                    for (; start < end && chars.Contains(text[start]); start++) context.Tick();
                }
                if (name != "VL-STRING-LEFT-TRIM")
                {
                    for (; end > start && chars.Contains(text[end - 1]); end--) context.Tick();
                }
                AdditionalTextBudget38(end - start, context);
                return AdditionalText38(text[start..end], context);
            }
            case "VL-STRING->LIST":
            {
                Arity(args, 1);
                var text = AdditionalString38(args[0], context);
                // Reserves two values per character, one number and one list cell, the same ratio
                // AdditionalPointResult38 uses per coordinate; checked turns an int overflow of
                // the doubled length into an OverflowException.
                context.RequireNewValues(checked(text.Length * 2));
                var result = new List<CadLispValue>(text.Length);
                foreach (char ch in text)
                {
                    if (ch == '\0')
                    {
                        throw new CadLispException("Character code conversion does not accept the null character.");
                    }
                    result.Add(context.Number(ch));
                }
                return List(result, CadLispValue.Nil, context);
            }
            case "VL-LIST->STRING":
            {
                Arity(args, 1);
                var values = AdditionalList38(args[0], context);
                // The length is checked against the text budget before any characters are
                // converted.
                AdditionalTextBudget38(values.Count, context);
                var text = new System.Text.StringBuilder(values.Count);
                foreach (var current in values)
                {
                    context.Tick();
                    // Each element must be a code from 1 to 65535 that is not a surrogate, so NUL
                    // and surrogate codes throw partway through the list.
                    text.Append(AdditionalCharacter38(current));
                }
                return AdditionalText38(text.ToString(), context);
            }
            case "DISTANCE":
            {
                Arity(args, 2);
                var first = AdditionalPoint38(args[0], context);
                var second = AdditionalPoint38(args[1], context);
                // Both points must lie in the XY plane, because AdditionalPoint38 rejects a
                // nonzero Z. Dividing by the larger delta before squaring keeps the squares from
                // overflowing: deltas 3 and 4 give scale 4 and 4 * sqrt(0.5625 + 1) = 5, and
                // deltas near 1e200 stay finite where squaring them directly would not.
                double deltaX = AdditionalFinite38(second.X - first.X), deltaY = AdditionalFinite38(second.Y - first.Y);
                double scale = Math.Max(Math.Abs(deltaX), Math.Abs(deltaY));
                return context.Number(scale == 0 ? 0 : scale * Math.Sqrt(deltaX / scale * (deltaX / scale) + deltaY / scale * (deltaY / scale)));
            }
            case "ANGLE":
            {
                Arity(args, 2);
                var from = AdditionalPoint38(args[0], context);
                var to = AdditionalPoint38(args[1], context);
                double result = Math.Atan2(AdditionalFinite38(to.Y - from.Y), AdditionalFinite38(to.X - from.X));
                // Atan2 returns values in (-π, π]; adding 2π to negative results maps the angle
                // into [0, 2π), so going from (0 0) to (0 -1) gives 3π/2 instead of -π/2.
                return context.Number(result < 0 ? result + Math.PI * 2 : result);
            }
            case "POLAR":
            {
                Arity(args, 3);
                var point = AdditionalPoint38(args[0], context);
                double angle = Number(args[1]), distance = Number(args[2]);
                // The result keeps the shape of the input point: a 3-element input yields (x y 0),
                // and a 2-element input yields (x y).
                return AdditionalPointResult38(AdditionalFinite38(point.X + distance * Math.Cos(angle)), AdditionalFinite38(point.Y + distance * Math.Sin(angle)), point.ThreeCoordinates, context);
            }
            case "INTERS":
                Arity(args, 4, 5);
                return AdditionalIntersection38(args, context);
            default:
                throw new CadLispException("no function definition: " + name);
        }
    }

    /// <summary>
    /// Copies a proper list into a .NET list, ticking once per cell. Nil gives an empty list; a
    /// non-cons cell, such as a dotted tail or an atom argument, throws. Adding more than maximum
    /// elements throws, so with maximum 3 a fourth element is rejected.
    /// </summary>
    private static List<CadLispValue> AdditionalList38(CadLispValue value, CadLisp.Context context, int maximum = 100000)
    {
        var result = new List<CadLispValue>();
        for (var cursor = value; !cursor.IsNil; cursor = cursor.Cdr)
        {
            context.Tick();
            if (cursor.Kind != CadLispKind.Cons)
            {
                throw new CadLispException("bad list: a proper list is required, without a dotted tail.");
            }
            if (result.Count >= maximum)
            {
                throw new CadLispException("The list exceeds the LISP function limit.");
            }
            result.Add(cursor.Car);
        }
        return result;
    }

    private static int AdditionalPositiveInteger38(CadLispValue value, int maximum)
    {
        // Zero and negative values are rejected here; the upper bound is passed through to
        // Integer.
        int result = Integer(value, maximum);
        return result <= 0 ? throw new CadLispException("bad argument value: a positive integer is required.") : result;
    }

    private static char AdditionalCharacter38(CadLispValue value)
    {
        // Bounds the code to 1 through 0xFFFF, so the cast to char cannot truncate, and then
        // rejects the surrogate range D800 to DFFF.
        int code = AdditionalPositiveInteger38(value, 0xFFFF);
        if (char.IsSurrogate((char)code))
        {
            throw new CadLispException("Surrogate or supplementary codes are not supported; use valid Unicode BMP characters.");
        }
        return (char)code;
    }

    private static string AdditionalString38(CadLispValue value, CadLisp.Context context)
    {
        // Ticks once per character and rejects surrogates, so string lengths and indexes in these
        // builtins always count whole BMP characters.
        var result = String(value);
        foreach (char character in result)
        {
            context.Tick();
            if (char.IsSurrogate(character)) throw new CadLispException("This function accepts Unicode BMP characters only.");
        }
        return result;
    }

    /// <summary>
    /// Called with a computed length before a string is built, so an oversized result is rejected
    /// before the .NET string is allocated. Each call also reserves one new value and accepts
    /// lengths from 0 to limits.MaximumPersistentCharacters.
    /// </summary>
    private void AdditionalTextBudget38(long length, CadLisp.Context context)
    {
        context.Check();
        context.RequireNewValues(1);
        if (length < 0 || length > limits.MaximumPersistentCharacters)
        {
            throw new CadLispException("The resulting text exceeds the LISP budget.");
        }
    }

    private CadLispValue AdditionalText38(string text, CadLisp.Context context)
    {
        AdditionalTextBudget38(text.Length, context);
        return context.New(CadLispValue.String(text));
    }

    private CadLispValue AdditionalRead38(string text, CadLisp.Context context)
    {
        // The `with` expression copies the limits record, so capping parse nodes at the new-value
        // budget affects only this parse and leaves the interpreter's limits unchanged.
        var expressionLimits = limits with { MaximumParseNodes = Math.Min(limits.MaximumParseNodes, limits.MaximumNewValues) };
        var parser = new CadLispParser(text, expressionLimits, context.Tick);
        var expressions = parser.Parse();
        if (expressions.Count != 1)
        {
            throw new CadLispException("READ needs exactly one complete expression.");
        }
        // An explicit stack walks the parsed tree instead of recursion, so deeply nested input
        // cannot exhaust the call stack. Every visited node, including nil cars, is passed to
        // context.New, so the whole parsed structure counts against the allocation budget.
        var stack = new Stack<CadLispValue>();
        stack.Push(expressions[0]);
        while (stack.Count != 0)
        {
            var current = stack.Pop();
            context.New(current);
            if (current.Kind == CadLispKind.Cons)
            {
                stack.Push(current.Car);
                if (!current.Cdr.IsNil) stack.Push(current.Cdr);
            }
        }
        return expressions[0];
    }

    private static AdditionalPointData38 AdditionalPoint38(CadLispValue value, CadLisp.Context context)
    {
        // The bound of 3 makes a four-element list fail inside AdditionalList38. A third
        // coordinate is accepted only when it is 0, and ThreeCoordinates records whether it was
        // given, so results can keep the same shape.
        var values = AdditionalList38(value, context, 3);
        if (values.Count is < 2 or > 3 || (values.Count == 3 && Number(values[2]) != 0))
        {
            throw new CadLispException("The geometric function accepts (x y) or (x y 0) in the XY plane.");
        }
        return new AdditionalPointData38(Number(values[0]), Number(values[1]), values.Count == 3);
    }

    private static double AdditionalFinite38(double value)
    {
        // Rejects NaN and both infinities, so geometric results are always finite numbers.
        return double.IsFinite(value) ? value : throw new CadLispException("The geometric result must be finite; the coordinates exceed the available precision.");
    }

    private static CadLispValue AdditionalPointResult38(double x, double y, bool third, CadLisp.Context context)
    {
        // Reserves two values per coordinate, one number and one list cell: 4 for (x y) and 6 for
        // (x y 0).
        context.RequireNewValues(third ? 6 : 4);
        return List(third ? [context.Number(x), context.Number(y), context.Number(0)] : [context.Number(x), context.Number(y)], CadLispValue.Nil, context);
    }

    /// <summary>
    /// Solves p1 + t(p2 - p1) = p3 + u(p4 - p3) using cross products. Each direction vector and the
    /// offset p3 - p1 is first divided by its larger component, so the products cannot overflow,
    /// and AdditionalRatio38 restores the scales. Example: (0 0)-(2 2) against (0 2)-(2 0) gives
    /// determinant -2 and t = u = 0.5, so the result is (1 1).
    /// </summary>
    private static CadLispValue AdditionalIntersection38(CadLispValue[] args, CadLisp.Context context)
    {
        var first = AdditionalPoint38(args[0], context);
        var second = AdditionalPoint38(args[1], context);
        var third = AdditionalPoint38(args[2], context);
        var fourth = AdditionalPoint38(args[3], context);
        double firstX = AdditionalFinite38(second.X - first.X), firstY = AdditionalFinite38(second.Y - first.Y);
        double secondX = AdditionalFinite38(fourth.X - third.X), secondY = AdditionalFinite38(fourth.Y - third.Y);
        double relativeX = AdditionalFinite38(third.X - first.X), relativeY = AdditionalFinite38(third.Y - first.Y);
        double firstScale = Math.Max(Math.Abs(firstX), Math.Abs(firstY)), secondScale = Math.Max(Math.Abs(secondX), Math.Abs(secondY));
        // A segment of zero length defines no direction, so nil is returned.
        if (firstScale == 0 || secondScale == 0)
        {
            return CadLispValue.Nil;
        }
        firstX /= firstScale;
        firstY /= firstScale;
        secondX /= secondScale;
        secondY /= secondScale;
        double determinant = firstX * secondY - firstY * secondX;
        // A zero determinant means the directions are parallel or collinear, and no single
        // intersection exists.
        if (determinant == 0)
        {
            return CadLispValue.Nil;
        }
        double relativeScale = Math.Max(Math.Abs(relativeX), Math.Abs(relativeY));
        if (relativeScale != 0) { relativeX /= relativeScale; relativeY /= relativeScale; }
        double scaledFirstParameter = AdditionalRatio38(relativeX * secondY - relativeY * secondX, relativeScale, determinant, firstScale);
        double secondParameter = AdditionalRatio38(relativeX * firstY - relativeY * firstX, relativeScale, determinant, secondScale);
        // With the fifth argument absent or non-nil, both parameters must lie in [0, 1], so the
        // intersection must fall on both segments. An explicit nil treats the inputs as infinite
        // lines.
        if (args.Length < 5 || !args[4].IsNil)
        {
            if (scaledFirstParameter < 0 || scaledFirstParameter > 1 || secondParameter < 0 || secondParameter > 1) return CadLispValue.Nil;
        }
        double x = AdditionalFinite38(first.X + scaledFirstParameter * firstX * firstScale);
        double y = AdditionalFinite38(first.Y + scaledFirstParameter * firstY * firstScale);
        // The result is 3-element only when all four inputs were given as 3-element points.
        return AdditionalPointResult38(x, y, first.ThreeCoordinates && second.ThreeCoordinates && third.ThreeCoordinates && fourth.ThreeCoordinates, context);
    }

    /// <summary>
    /// Computes numerator * multiplier / (denominator * divisor) by splitting each factor into a
    /// mantissa in [1, 2) and a binary exponent. The mantissas are combined, and the summed
    /// exponent is applied once, so intermediate products neither overflow nor underflow; for
    /// example, 3 becomes 1.5 with exponent 1. A zero numerator or multiplier returns 0 early,
    /// because ILogB of zero is not a usable exponent; the caller guarantees nonzero denominator
    /// and divisor.
    /// </summary>
    private static double AdditionalRatio38(double numerator, double multiplier, double denominator, double divisor)
    {
        if (numerator == 0 || multiplier == 0) return 0;
        int numeratorScale = Math.ILogB(numerator), multiplierScale = Math.ILogB(multiplier), denominatorScale = Math.ILogB(denominator), divisorScale = Math.ILogB(divisor);
        return AdditionalFinite38(Math.ScaleB(Math.ScaleB(numerator, -numeratorScale) * Math.ScaleB(multiplier, -multiplierScale) / (Math.ScaleB(denominator, -denominatorScale) * Math.ScaleB(divisor, -divisorScale)), numeratorScale + multiplierScale - denominatorScale - divisorScale));
    }

    private CadLispValue AttributeBuiltin56(string name, CadLispValue[] args, CadLisp.Context context)
    {
        // The single argument must unwrap to a VlaEntity56. An entity with no Native data yields
        // an empty array rather than an error.
        Arity(args, 1); var insert = Obj56<VlaEntity56>(args[0]); var values = new List<CadLispValue>();
        if (insert.Entity.Native is { } native)
        {
            if (name == "VLA-GETATTRIBUTES")
            {
                // Attached entries are returned only when they have a tag and flag bit 2 is clear;
                // each wrapper keeps the insert and the index, so its values are read from the
                // attached list later.
                for (int index = 0; index < native.Attached.Count; index++)
                    if (native.Attached[index].AttributeTag is not null && (native.Attached[index].AttributeFlags & 2) == 0) values.Add(Wrap56(new VlaAttribute56(insert, index), context));
            }
            else
            {
                // Constant attributes are not stored on the insert, so they are read from the
                // block definition found by name in the editor's document. A missing block yields
                // an empty list, and only definitions with bit 2 set are returned.
                var block = CadBlocks.Find(Vla56().Editor.Document, native.Definition.Name);
                foreach (var definition in block?.AttributeDefinitions ?? new List<CadEntity>())
                    if ((definition.AttributeFlags & 2) != 0) values.Add(Wrap56(new VlaConstantAttribute56(definition, native), context));
            }
        }
        // The wrapped attributes are returned as a safe array inside a variant, even when the
        // array is empty.
        return Variant56(Wrap56(new VlaSafeArray56(values), context), context);
    }

    private CadLispValue AttributeProperty56(object target, string property, CadLisp.Context context)
    {
        CadEntity definition; CadMatrix3D transform;
        // Returns null for any other target type. The two wrapper kinds use different transforms:
        // attached attributes use the insert's Matrix, and constant ones use the native
        // WorldMatrix.
        if (target is VlaAttribute56 attribute) { definition = attribute.Value; transform = attribute.Insert.Entity.Native!.Matrix; }
        else if (target is VlaConstantAttribute56 constant) { definition = constant.Definition; transform = constant.Native.WorldMatrix; }
        else return null;
        // The first definition point serves as the insertion point; a definition with no points
        // falls back to its Center.
        var point = definition.Points.Count > 0 ? definition.Points[0] : definition.Center;
        // HEIGHT scales by the length of the transformed Y axis, and ROTATION adds the angle of
        // the transformed X axis, so an insert scaled by 2 and rotated 90° turns a height of 2.5
        // into 5 and adds π/2. Flag bits 1, 2, 4, 8 and 16 map to INVISIBLE, CONSTANT, VERIFY,
        // PRESET and LOCKPOSITION. HANDLE is the first eight hex digits of the Id in upper case,
        // and OWNERID is always 0.
        return property switch
        {
            "TAGSTRING" => Str56(definition.AttributeTag ?? "", context), "TEXTSTRING" => Str56(definition.Text, context), "PROMPTSTRING" => Str56(definition.AttributePrompt ?? "", context),
            "HEIGHT" => context.Number(definition.Height * transform.TransformVector(CadVector.UnitY).Length), "ROTATION" => context.Number(definition.Rotation + Math.Atan2(transform.TransformVector(CadVector.UnitX).Y, transform.TransformVector(CadVector.UnitX).X)),
            "INSERTIONPOINT" or "TEXTALIGNMENTPOINT" => PointVariant56(transform.Transform(point), context), "LAYER" => Str56(definition.Layer, context), "STYLENAME" => Str56(definition.TextStyle ?? "Standard", context),
            "INVISIBLE" => VlaBool56((definition.AttributeFlags & 1) != 0), "CONSTANT" => VlaBool56((definition.AttributeFlags & 2) != 0), "VERIFY" => VlaBool56((definition.AttributeFlags & 4) != 0), "PRESET" => VlaBool56((definition.AttributeFlags & 8) != 0), "LOCKPOSITION" => VlaBool56((definition.AttributeFlags & 16) != 0), "MTEXTATTRIBUTE" => VlaBool56(definition.IsMText),
            "COLOR" => context.Number(ColorIndex56(definition.Color)), "OBJECTNAME" => Str56(target is VlaAttribute56 ? "AcDbAttribute" : "AcDbAttributeDefinition", context), "HANDLE" => Str56(definition.Id.ToString("N")[..8].ToUpperInvariant(), context), "OWNERID" => context.Number(0), _ => throw Unknown56(property)
        };
    }
}
