/*
 * Defines small private records and classes that carry per-session state for the interpreter: a
 * catch-all error value, an open file handle pair, a pending edit session for block definitions,
 * and a stored dialog action. VlaSession56 stages edits to block definitions as private copies and
 * applies them to the editor in one Flush call.
 */
namespace MitaNia.Core;

public sealed partial class CadLisp {
    private sealed partial record Callable38 {
        private Function lambda = Lambda;
        public Function Lambda {
            get => lambda;
            init => lambda = value;
        }
    }
    private sealed record CaughtError56(string Message) {
        /// <summary>
        /// The printed form is fixed whatever the Message; Message stays readable through the
        /// record property.
        /// </summary>
        public override string ToString() => "#<%catch-all-apply-error%>";
    }
    private sealed class LispFile56 {
        public LispFile56(string path, char mode) => (Path, Mode) = (path, mode);
        public string Path { get; }
        public char Mode { get; }
        /// <summary>
        /// Reader and Writer start null and are assigned after construction.
        /// </summary>
        public StreamReader? Reader { get; set; }
        public StreamWriter? Writer { get; set; }
        public override string ToString() => $"#<file \"{Path}\">";
    }
    private sealed class VlaSession56 {
        public VlaSession56(CadEditor editor) {
            Editor = editor;
            // Keys compare by reference, so two distinct definition objects that compare equal
            // still get separate pending lists.
            Pending = new Dictionary<CadNativeDefinition, List<CadEntity>>(ReferenceEqualityComparer.Instance);
            Reactors = new();
        }
        public CadEditor Editor { get; }
        public Dictionary<CadNativeDefinition, List<CadEntity>> Pending { get; }
        public List<VlaReactor56> Reactors { get; }
        public bool Captured;
        public bool Changed;
        /// <summary>
        /// The editor is captured at most once per Flush cycle, but every call marks the session
        /// changed.
        /// </summary>
        public void Capture() {
            if (!Captured) {
                Editor.Capture();
                Captured = true;
            }
            Changed = true;
        }
        public List<CadEntity> PartsOf(CadBlock block) =>
            Pending.TryGetValue(block.Definition, out var parts) ? parts : block.Definition.Parts;
        public List<CadEntity> PendingParts(CadBlock block) {
            if (!Pending.TryGetValue(block.Definition, out var parts)) {
                // Copy-on-write: the first request copies the parts with ToList, and later
                // requests return that same copy.
                Pending[block.Definition] = parts = block.Definition.Parts.ToList();
            }
            return parts;
        }
        public void Flush() {
            if (Pending.Count > 0) {
                if (!Captured) {
                    Editor.Capture();
                    Captured = true;
                }
                // Capture happens first, so the editor records its state before the definitions
                // are replaced.
                Editor.ReplaceDefinitions56(Pending);
                Pending.Clear();
                Changed = true;
            }
            if (Changed) {
                Editor.MarkModified();
                Changed = false;
            }
            // Reset even when nothing changed, so the next edit captures again.
            Captured = false;
        }
    }
    private sealed record DclAction(CadLispValue[] Forms, Scope Scope, int Characters);
}
