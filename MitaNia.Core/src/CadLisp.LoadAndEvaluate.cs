/*
 * Core evaluation entry points and control forms of a CAD-LISP interpreter. Load, Evaluate,
 * TryEvaluate and TryRunCommand all run through Execute. Execute holds the gate lock, refuses
 * reentry, and snapshots globals, functions, DCL documents and selection sets. If the evaluation
 * throws, it restores those snapshots, so a failed run leaves no definitions behind. The WHILE,
 * COND and FOREACH forms bound their work with Context.Tick and limits.MaximumRepeat.
 * PutAttributeProperty56 edits an attribute by copying its block reference's attached parts.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.IO.Compression;
namespace MitaNia.Core;

/// <summary>A deliberately small CAD-LISP interpreter for the VectorCAD document model.</summary>
public sealed partial class CadLisp
{
    /// <summary>
    /// Serializes every evaluation and every RegisteredCommands read.
    /// </summary>
    readonly object gate=new();
    /// <summary>
    /// Not readonly because Execute reassigns globals and functions to their snapshots when an
    /// evaluation fails.
    /// </summary>
    Dictionary<string,CadLispValue> globals=new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string,Function> functions=new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> initgetKeywords56=[];
    readonly List<LispFile56> openFiles56=[];
    readonly Dictionary<string,int> tableCursor56=new(StringComparer.OrdinalIgnoreCase);
    readonly List<VlaReactor56> reactors56=[];
    /// <summary>
    /// dclFiles is readonly, so rollback clears and refills it in place, while dclActions is a
    /// plain replaceable field.
    /// </summary>
    readonly Dictionary<int,CadDclDocument> dclFiles=[];Dictionary<string,DclAction> dclActions=new(StringComparer.Ordinal);
    readonly HashSet<CadLispEntityName> entityWalkNames=new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// selectionRollbackNames is rebuilt at the start of each evaluation and cleared in its finally
    /// block.
    /// </summary>
    Dictionary<Guid,CadLispPickset> selectionSets=[];HashSet<CadLispEntityName> selectionRollbackNames=new(ReferenceEqualityComparer.Instance);

    public CadLisp(CadLispHost? host=null,CadLispLimits? limits=null)
    {
        // Null arguments get default host and limits, and the limits are validated once here.
        this.host=host??new();this.limits=limits??new();this.limits.Validate();
    }
    public CadLispLimits Limits=>limits;
    public IReadOnlyList<string>RegisteredCommands
    { get { lock(gate)return functions.Keys.Where(static name=>name.StartsWith("C:",StringComparison.OrdinalIgnoreCase)).Select(static name=>name[2..]).OrderBy(static name=>name,StringComparer.Ordinal).ToArray(); } }
    public CadLispValue Load(string source,CancellationToken cancellationToken=default)=>Evaluate(source,cancellationToken);
    public CadLispValue Evaluate(string source,CancellationToken cancellationToken=default)
        { ArgumentNullException.ThrowIfNull(source);
            // Parsing runs inside Execute, so parse errors are also covered by rollback and
            // cancellation.
            return Execute(context=>{ var expressions=new CadLispParser(source,limits,context.Check).Parse();return Sequence(expressions,null,context,0); },cancellationToken); }
    public bool TryEvaluate(string source,out CadLispValue value,out string reason,CancellationToken cancellationToken=default)
    {
        // A null source, cancellation and LISP errors become false with a reason, and value stays
        // Nil.
        value=CadLispValue.Nil;try{value=Evaluate(source,cancellationToken);reason="";return true;}
        catch(CadLispException e){reason=e.Message;return false;}
        catch(OperationCanceledException){reason="LISP evaluation was cancelled.";return false;}
        catch(ArgumentException e){reason=e.Message;return false;}
    }
    public bool TryRunCommand(string name,out string reason,CancellationToken cancellationToken=default)
    {
        // For example " _.line " trims to "_.line", drops the leading '_' and '.' to "line", then
        // becomes "LINE" and finally "C:LINE".
        if(string.IsNullOrWhiteSpace(name)){reason="The LISP command name is empty.";return false;} var normalized=name.Trim().TrimStart('_','.').ToUpperInvariant();
        if(!normalized.StartsWith("C:",StringComparison.Ordinal))normalized="C:"+normalized;
        // The lookup happens inside Execute, so it runs under the lock, and the error message
        // quotes the caller's original name.
        try{Execute(context=>{if(!functions.ContainsKey(normalized))throw new CadLispException($"The LISP command {name} is undefined.");return CallUser(normalized,[],null,context,0);},cancellationToken);reason="";return true;}
        catch(CadLispException e){reason=e.Message;return false;}
        catch(OperationCanceledException){reason="LISP evaluation was cancelled.";return false;}
    }
    CadLispValue Execute(Func<Context,CadLispValue>action,CancellationToken token)
    {
        lock(gate)
        {
            // Monitor locks are reentrant on the same thread, so this flag is what blocks a nested
            // call from a host callback.
            if(running)throw new CadLispException("Reentrant LISP evaluation is not supported.");
            // These copies are the rollback state that the catch block restores.
            running=true;var oldGlobals=new Dictionary<string,CadLispValue>(globals,StringComparer.OrdinalIgnoreCase);var oldFunctions=new Dictionary<string,Function>(functions,StringComparer.OrdinalIgnoreCase);
            var oldDcl=new Dictionary<int,CadDclDocument>(dclFiles);var oldSelectionSets=new Dictionary<Guid,CadLispPickset>(selectionSets);
            var context=new Context(limits,token);bool oldApplication=inApplication56;
            // The previous flag is restored in finally, so a run never leaks its trust mode.
            inApplication56=limits.Trusted;
            LastErrorQuiet56=false;
            try{
                host.BeginEvaluation?.Invoke();context.Check();
                // Selection sets are pruned before the snapshot is taken, so a rollback returns to
                // the pruned state.
                PruneSelectionSets(context,null);oldSelectionSets=new Dictionary<Guid,CadLispPickset>(selectionSets);selectionRollbackNames=SelectionReferences(context);
                // VLA changes are flushed and persistent state is validated before success is
                // reported, with a cancellation check after each step.
                var result=action(context);FlushVla56();context.Check();ValidatePersistent(context);context.Check();
                PruneSelectionSets(context,result);return result;
            }
            catch(Exception exception)
            {
                // The user's *ERROR* handler runs only in trusted mode, only once per exception
                // because of the Data marker, and only if one is defined. Its own failures are
                // swallowed so the original exception is the one rethrown.
                if(exception is CadLispException handled&&limits.Trusted&&!handled.Data.Contains(ErrorHandled56)&&functions.ContainsKey("*ERROR*"))
                {
                    handled.Data[ErrorHandled56]=true;
                    try{CallUser("*ERROR*",[CadLispValue.String(handled.Message)],null,context,0);}catch(Exception){}
                }
                // An error counts as quiet when a handler has already seen it or when its message
                // is one of the two abort texts.
                LastErrorQuiet56=exception is CadLispException alreadyHandled&&(alreadyHandled.Data.Contains(ErrorHandled56)||alreadyHandled.Message is "quit / exit abort"or"Function cancelled");
                // Flush and host-abort failures are ignored during unwinding so that `throw` still
                // rethrows the original error.
                try{FlushVla56();}catch(CadLispException){}
                globals=oldGlobals;functions=oldFunctions;selectionSets=oldSelectionSets;dclFiles.Clear();foreach(var item in oldDcl)dclFiles.Add(item.Key,item.Value);
                try{host.AbortEvaluation?.Invoke();}catch{}
                throw;
            }
            finally{entityWalkNames.Clear();selectionRollbackNames.Clear();EndDclEvaluation();CloseFiles56();vla56=null;entityIndex56=null;running=false;inApplication56=oldApplication;}
        }
    }
    bool PutAttributeProperty56(object target,string property,CadLispValue value)
    {
        // A constant attribute throws, while any target that is not an attribute returns false so
        // the caller can handle it another way.
        if(target is VlaConstantAttribute56)throw new CadLispException("Automation Error. Constant attributes cannot be changed through the reference.");
        if(target is not VlaAttribute56 attribute)return false;
        // An unknown property throws while the switch is evaluated, before anything is mutated.
        Action<CadEntity>change=property switch
        {
            "TEXTSTRING"=>e=>{if(String(value).Length>65536)throw new CadLispException("Automation Error. Text too long");e.Text=String(value);},
            "TAGSTRING"=>e=>e.AttributeTag=String(value).ToUpperInvariant(),
            "HEIGHT"=>e=>{if(!(Number(value)>0))throw new CadLispException("Automation Error. Invalid height");e.Height=Number(value)/Math.Max(1e-12,attribute.Insert.Entity.Native.Matrix.TransformVector(CadVector.UnitY).Length);},
            "LAYER"=>e=>e.Layer=String(value),
            "INVISIBLE"=>e=>e.AttributeFlags=VlaTruth56(value)?e.AttributeFlags|1:e.AttributeFlags&~1,
            "COLOR"=>e=>e.Color=ColorText56(value),
            _=>throw Unknown56(property)
        };
        // Every attached part is copied, the part at index is changed, and the new list replaces
        // the old one. The bounds check guards against an attribute that has since been removed.
        int index=attribute.Index;Mutate56(attribute.Insert,insert=>{var native=insert.Native??throw new CadLispException("Automation Error. Not a block reference");var parts=native.Attached.Select(part=>Geometry.Copy(part,true)).ToList();
            if(index>=parts.Count)throw new CadLispException("Automation Error. The attribute is no longer in its block reference.");change(parts[index]);native.Attached=parts;});return true;
    }
    CadLispValue ControlWhile(CadLispValue[]raw,Scope scope,Context context,int depth)
    {
        if(raw.Length==0)throw new CadLispException("too few arguments: WHILE needs a test expression.");
        var result=CadLispValue.Nil;int count=0;
        // Each true test counts toward the limit before the body runs; with MaximumRepeat 3 the
        // body runs three times and a fourth true test throws. The result is Nil if the body never
        // runs.
        while(!Eval(raw[0],scope,context,depth+1).IsNil)
        {
            context.Tick();if(count++>=limits.MaximumRepeat)throw new CadLispException("WHILE exceeded the LISP iteration limit.");
            result=Sequence(raw.Skip(1),scope,context,depth+1);
        }
        return result;
    }
    CadLispValue ControlCond(CadLispValue[]raw,Scope scope,Context context,int depth)
    {
        // All clauses are checked before any test is evaluated, so a malformed later clause fails
        // even when an earlier one matches. A clause holding only a test returns that test's
        // value.
        var clauses=new List<IReadOnlyList<CadLispValue>>(raw.Length);
        foreach(var raw_clause in raw)
        {
            context.Tick();var clause=ControlList(raw_clause,context);
            if(clause.Count==0)throw new CadLispException("COND needs non-empty test/expression clauses.");
            clauses.Add(clause);
        }
        foreach(var clause in clauses)
        {
            context.Tick();var test=Eval(clause[0],scope,context,depth+1);
            if(!test.IsNil)return clause.Count==1?test:Sequence(clause.Skip(1),scope,context,depth+1);
        }
        return CadLispValue.Nil;
    }
    CadLispValue ControlForeach(CadLispValue[]raw,Scope scope,Context context,int depth)
    {
        if(raw.Length<2)throw new CadLispException("too few arguments: FOREACH needs a symbol and a list.");
        // The list is evaluated once and its length is checked against MaximumRepeat before the
        // first iteration.
        var name=Variable(raw[0]);var data=ControlList(Eval(raw[1],scope,context,depth+1),context);
        if(data.Count>limits.MaximumRepeat)throw new CadLispException("FOREACH exceeded the LISP iteration limit.");
        // One scope is reused for every iteration, and the loop symbol is rebound on each pass.
        var iterationScope=new Scope(scope);var result=CadLispValue.Nil;
        foreach(var value in data)
        {
            context.Tick();iterationScope.Values[name]=value;
            result=Sequence(raw.Skip(2),iterationScope,context,depth+1);
        }
        return result;
    }
    static IReadOnlyList<CadLispValue> ControlList(CadLispValue source,Context context)
    {
        var result=new List<CadLispValue>();
        // Nil gives an empty list, a dotted tail throws, and there is a fixed cap of 100000 items
        // regardless of the limits.
        for(var cursor=source;!cursor.IsNil;cursor=cursor.Cdr)
        {
            context.Tick();if(cursor.Kind!=CadLispKind.Cons)throw new CadLispException("The control form needs a proper list; a dotted tail is refused.");
            if(result.Count>=100_000)throw new CadLispException("The control list exceeds the item budget.");
            result.Add(cursor.Car);
        }
        return result;
    }
}
