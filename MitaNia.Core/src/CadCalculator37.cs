/*
 * Evaluates an arithmetic string to a finite double, or returns a message explaining the failure.
 * TryEvaluate rejects null or text over 512 characters and runs a fresh Parser from the start. It
 * then accepts only when the whole text was consumed and the result is finite. Each failure raised
 * here surfaces as a FormatException whose message becomes the reason. Precedence runs from
 * Expression (+ -) to Term (* /), then Power (right-associative ^), then Atom (signs, parentheses,
 * numbers).
 */
using System.Globalization;

namespace MitaNia.Core;

/// <summary>
/// A deliberately small recursive-descent arithmetic evaluator. Only <c>+ - * / ^</c> and
/// parentheses are accepted; it never invokes reflection, code generation or host APIs on
/// user text, so the result of any expression string is either a finite double or a reason.
/// </summary>
public static class CadCalculator37
{
    public static bool TryEvaluate(string expression, out double value, out string reason)
    {
        value = 0;
        reason = "";
        try
        {
            if (expression is null || expression.Length > 512)
            {
                throw new FormatException("Enter up to 512 characters.");
            }
            Parser parser = new(expression);
            value = parser.Expression();
            // This consumes trailing whitespace, so End fails only on unparsed characters: in "2
            // 3" parsing stops before the "3".
            parser.Skip();
            // Division by zero does not throw: "1/0" gives infinity and "0/0" gives NaN, and both
            // are refused here.
            if (!parser.End || !double.IsFinite(value))
            {
                throw new FormatException("Invalid expression or non-finite result.");
            }
            return true;
        }
        catch (FormatException exception)
        {
            reason = exception.Message;
            return false;
        }
    }

    private sealed class Parser(string text)
    {
        private int _position;
        /// <summary>
        /// This counts the Atom calls currently open; only unary signs and parentheses nest them.
        /// </summary>
        private int _depth;

        public bool End => _position == text.Length;

        public void Skip()
        {
            while (_position < text.Length && char.IsWhiteSpace(text[_position]))
            {
                _position++;
            }
        }

        private bool Take(char c)
        {
            Skip();
            if (_position < text.Length && text[_position] == c)
            {
                _position++;
                return true;
            }
            return false;
        }

        public double Expression()
        {
            double value = Term();
            while (true)
            {
                // The loop makes subtraction left-associative: "8-3-2" gives 3.
                if (Take('+')) { value += Term(); }
                else if (Take('-')) { value -= Term(); }
                else { return value; }
            }
        }

        private double Term()
        {
            double value = Power();
            while (true)
            {
                if (Take('*')) { value *= Power(); }
                else if (Take('/')) { value /= Power(); }
                else { return value; }
            }
        }

        private double Power()
        {
            double value = Atom();
            // Recursing into Power makes ^ right-associative: "2^3^2" is 2^9 = 512. A sign binds
            // tighter, because Atom applies it, so "-2^2" gives 4.
            return Take('^') ? Math.Pow(value, Power()) : value;
        }

        private double Atom()
        {
            // Sixty-four nested signs or parentheses are the limit. The finally block undoes the
            // increment on every exit, including a throw.
            if (++_depth > 64)
            {
                throw new FormatException("Expression nesting limit exceeded.");
            }
            try
            {
                if (Take('+')) { return Atom(); }
                if (Take('-')) { return -Atom(); }
                if (Take('('))
                {
                    double value = Expression();
                    if (!Take(')'))
                    {
                        throw new FormatException("Missing closing parenthesis.");
                    }
                    return value;
                }
                Skip();
                int start = _position;
                // Only digits and dots are taken, so "1e3" stops at "e" and then fails the End
                // check.
                while (_position < text.Length && (char.IsAsciiDigit(text[_position]) || text[_position] == '.'))
                {
                    _position++;
                }
                // An empty span, or one like "1.2.3", fails to parse and produces the usage
                // message.
                return double.TryParse(text[start.._position], NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out double number)
                    ? number
                    : throw new FormatException("Use numbers, parentheses and + - * / ^ operators.");
            }
            finally
            {
                _depth--;
            }
        }
    }
}
