/*
 * Turns LISP source text into a list of top-level values with a recursive descent that moves one
 * shared offset forward. Skip passes over whitespace, line comments and nested block comments
 * between tokens. Read then chooses quote, string, list or atom from the first character. Node
 * counts every value it is given against the node limit. The check callback runs on each Read and
 * every 256 characters inside the scanning loops, so long input can be interrupted. Every error
 * goes through Fail, which reports a 1-based character position.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

internal sealed class CadLispParser(string source, CadLispLimits limits, Action check)
{
    /// <summary>
    /// offset is the next unread character, and nodes is the running count of values built during
    /// the whole parse.
    /// </summary>
    private int offset, nodes;

    internal IReadOnlyList<CadLispValue> Parse()
    {
        if (source.Length > limits.MaximumSourceCharacters) Fail("The source exceeds the character limit.");
        List<CadLispValue> result = [];
        // Comments belong to the lexer boundary; they can split tokens but
        // never become CadLispValues, calls, or mutation authority.
        Skip();
        // Each top-level expression starts again at depth 0, so the source "1 (a)" yields two
        // values.
        while (offset < source.Length) { result.Add(Read(0)); Skip(); }
        return result;
    }

    private CadLispValue Node(CadLispValue value)
    {
        if (++nodes > limits.MaximumParseNodes) Fail("The source exceeds the node limit.");
        return value;
    }

    private CadLispValue Read(int depth)
    {
        check();
        Skip();
        if (depth > limits.MaximumParseDepth) Fail("The expression is nested too deeply.");
        if (offset >= source.Length) Fail("malformed list on input");
        char c = source[offset++];
        // 'x expands to (QUOTE x): a cons of the symbol and a one-element list, with each new cell
        // counted as a node.
        if (c == '\'') return Node(CadLispValue.Cons(Node(CadLispValue.Symbol("QUOTE")), Node(CadLispValue.Cons(Read(depth + 1), CadLispValue.Nil))));
        if (c == '"') return ReadString();
        if (c == ')') Fail("extra right paren on input");
        if (c == '(')
        {
            List<CadLispValue> items = [];
            CadLispValue tail = CadLispValue.Nil;
            Skip();
            while (offset < source.Length && source[offset] != ')')
            {
                // A dot only counts when a delimiter or the end follows it, so ".5" is read as a
                // number. For (a . b), items is [a] and tail is b, which gives Cons(a, b).
                if (IsDot()) {
                    if (items.Count == 0) Fail("A dotted pair needs an element before the dot.");
                    offset++; tail = Read(depth + 1); Skip();
                    // A dotted tail is syntax, not a proper-list constructor call.
                    if (offset < source.Length && source[offset] == ')') break;
                    Fail("A dotted tail must be followed by a closing paren."); break;
                }
                items.Add(Read(depth + 1)); Skip();
            }
            // Running out of input before ')' means the list was never closed.
            if (offset >= source.Length) Fail("malformed list on input");
            offset++;
            // Builds the list from the right. For (1 2), Nil becomes Cons(2, Nil) and then Cons(1,
            // Cons(2, Nil)), and each cell counts as a node.
            for (int i = items.Count - 1; i >= 0; i--) tail = Node(CadLispValue.Cons(items[i], tail));
            return tail;
        }
        int start = offset - 1;
        while (offset < source.Length && !Delimiter(source[offset])) {
            if ((offset & 255) == 0) check();
            offset++;
        }
        string token = source[start..offset];
        // A lone dot outside a list and any control character are always refused. Because && binds
        // tighter than ||, a vertical bar is refused only when the limits are not trusted.
        if (token == "." || token.Any(ch => char.IsControl(ch) || ch == '|' && !limits.Trusted)) Fail("Invalid symbol or unsupported symbol syntax.");
        // Any token that parses as a double is a number and never a symbol, so "1e3" becomes 1000.
        // Invariant-culture parsing also accepts Infinity and NaN, and those are refused by the
        // next check.
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) {
            if (!double.IsFinite(number)) Fail("The number must be finite.");
            return Node(CadLispValue.Number(number));
        }
        return Node(CadLispValue.Symbol(token));
    }

    private bool IsDot() => source[offset] == '.' && (offset + 1 == source.Length || Delimiter(source[offset + 1]));

    private CadLispValue ReadString()
    {
        StringBuilder sb = new();
        while (offset < source.Length) {
            if ((offset & 255) == 0) check();
            char c = source[offset++];
            if (c == '"') return Node(CadLispValue.String(sb.ToString()));
            if (c == '\\') {
                if (offset >= source.Length) Fail("Incomplete escape sequence.");
                // Trusted octal escapes take up to three digits. For example, \101 gives 1*64 +
                // 0*8 + 1 = 65, the character A.
                if (limits.Trusted && source[offset] is >= '0' and <= '7') {
                    int code = 0, count = 0;
                    while (count < 3 && offset < source.Length && source[offset] is >= '0' and <= '7') { code = code * 8 + (source[offset++] - '0'); count++; }
                    sb.Append((char)code); continue;
                }
                if (limits.Trusted && source[offset] == 'e') { offset++; sb.Append('\u001b'); continue; }
                // Other escapes are limited to n, r, t, quote and backslash, and anything else
                // fails.
                c = source[offset++] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '"' => '"', '\\' => '\\', _ => throw Error("Unsupported escape sequence.") };
            }
            sb.Append(c);
        }
        throw Error("malformed string on input");
    }

    private void Skip()
    {
        while (offset < source.Length)
        {
            if ((offset & 255) == 0) check();
            if (char.IsWhiteSpace(source[offset])) { offset++; continue; }
            if (source[offset] != ';') return;
            // Block comments run from ";|" to "|;" and may nest. Their depth is bounded by the
            // same limit as expression nesting.
            if (offset + 1 < source.Length && source[offset + 1] == '|') {
                offset += 2; int depth = 1;
                while (depth > 0) {
                    if ((offset & 255) == 0) check();
                    // Both characters of a closing pair must be readable, so fewer than two
                    // remaining characters means the comment is unclosed.
                    if (offset + 1 >= source.Length) Fail("Unclosed block comment.");
                    if (source[offset] == ';' && source[offset + 1] == '|') { if (++depth > limits.MaximumParseDepth) Fail("Block comment nested too deeply."); offset += 2; }
                    else if (source[offset] == '|' && source[offset + 1] == ';') { depth--; offset += 2; }
                    else offset++;
                }
            } else while (offset < source.Length && source[offset] is not '\n' and not '\r') {
                if ((offset & 255) == 0) check();
                offset++;
            }
        }
    }

    private static bool Delimiter(char character) => char.IsWhiteSpace(character) || character is '"' or '\'' or '(' or ')' or ';';
    private CadLispException Error(string message) => new($"LISP at character {offset + 1}: {message}");
    private void Fail(string message) => throw Error(message);
}
