/*
 * Evaluates a short arithmetic string with a recursive-descent parser that keeps one read position
 * over the text. TryEvaluate builds a Parser, asks it for one expression at depth 0 and then
 * requires that only whitespace remains. TryParseExpression handles + and -, TryParseTerm handles
 * * and /, TryParseUnary strips leading signs, and TryParsePrimary reads either a parenthesised
 * expression one level deeper or a number. Each level returns false instead of throwing, and every
 * failure leaves the output at 0.
 */
namespace Cysator.Domain;

using System.Globalization;

/// <summary>
/// Evaluates a plain arithmetic expression (numbers, + - * /, unary signs,
/// parentheses) to a decimal. Returns false on any malformed input,
/// division by zero, overflow, excessive length or nesting depth.
/// </summary>
public static class CysatorSafeArithmeticExpression
{
    public const string DisplayStatus = "Wyrażenie";
    /// <summary>
    /// Inputs longer than 200 characters are rejected before parsing, which also bounds the
    /// recursion through chains of unary signs.
    /// </summary>
    private const int MaxLength = 200;
    /// <summary>
    /// Limits parenthesis nesting: depth rises by one per '(', and an expression at depth 17 fails,
    /// so at most 16 nested pairs are accepted.
    /// </summary>
    private const int MaxDepth = 16;

    public static bool TryEvaluate(string raw, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxLength)
            return false;

        try
        {
            var parser = new Parser(raw);
            // Both checks are needed: the parser stops at the first character it cannot use, so "1
            // 2" parses 1 successfully and only the AtEnd test rejects the leftover 2.
            if (!parser.TryParseExpression(0, out value)
                || !parser.AtEnd)
            {
                value = 0m;
                return false;
            }

            return true;
        }
        catch (OverflowException)
        {
            value = 0m;
            return false;
        }
    }

    private sealed class Parser
    {
        private readonly string _text;
        /// <summary>
        /// Shared cursor into _text: every Try method advances it past what it consumed, and a
        /// failed call may leave it anywhere because the whole parse is then abandoned.
        /// </summary>
        private int _i;

        public Parser(string text)
        {
            _text = text;
            SkipWhitespace();
        }

        public bool AtEnd
        {
            get
            {
                SkipWhitespace();
                return _i >= _text.Length;
            }
        }

        public bool TryParseExpression(
            int depth,
            out decimal value)
        {
            value = 0m;
            if (depth > MaxDepth || !TryParseTerm(depth, out value))
                return false;

            // Folds left to right, so "8 - 3 - 2" yields 3, not 7. The loop ends without error at
            // the end of the text or at any character that is not + or -, such as ')' for the
            // caller to consume.
            while (true)
            {
                SkipWhitespace();
                if (_i >= _text.Length)
                    return true;

                var op = _text[_i];
                if (op is not '+' and not '-')
                    return true;

                _i++;
                if (!TryParseTerm(depth, out var right))
                    return false;

                try
                {
                    value = op == '+'
                        ? value + right
                        : value - right;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
        }

        private bool TryParseTerm(int depth, out decimal value)
        {
            value = 0m;
            if (!TryParseUnary(depth, out value))
                return false;

            // Same left fold for * and /, one level below + and -, so "2 + 3 * 4" yields 14.
            while (true)
            {
                SkipWhitespace();
                if (_i >= _text.Length)
                    return true;

                var op = _text[_i];
                if (op is not '*' and not '/')
                    return true;

                _i++;
                if (!TryParseUnary(depth, out var right))
                    return false;

                try
                {
                    if (op == '/')
                    {
                        // A zero divisor is reported as failure instead of letting decimal
                        // division throw.
                        if (right == 0m)
                            return false;
                        value /= right;
                    }
                    else
                    {
                        value *= right;
                    }
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
        }

        private bool TryParseUnary(int depth, out decimal value)
        {
            SkipWhitespace();
            value = 0m;
            if (_i >= _text.Length)
                return false;

            if (_text[_i] == '+')
            {
                _i++;
                return TryParseUnary(depth, out value);
            }

            if (_text[_i] == '-')
            {
                _i++;
                if (!TryParseUnary(depth, out value))
                    return false;

                try
                {
                    value = -value;
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }

            return TryParsePrimary(depth, out value);
        }

        private bool TryParsePrimary(int depth, out decimal value)
        {
            SkipWhitespace();
            value = 0m;
            if (_i >= _text.Length)
                return false;

            if (_text[_i] == '(')
            {
                _i++;
                // Depth grows only here, so MaxDepth counts parentheses and not operators.
                if (!TryParseExpression(depth + 1, out value))
                    return false;

                SkipWhitespace();
                if (_i >= _text.Length || _text[_i] != ')')
                    return false;

                _i++;
                return true;
            }

            return TryParseNumber(out value);
        }

        private bool TryParseNumber(out decimal value)
        {
            value = 0m;
            var start = _i;
            var separatorIndex = -1;
            while (_i < _text.Length)
            {
                var ch = _text[_i];
                if (ch is >= '0' and <= '9')
                {
                    _i++;
                    continue;
                }

                if (ch is ',' or '.')
                {
                    if (separatorIndex >= 0)
                        return false;

                    separatorIndex = _i;
                    _i++;
                    continue;
                }

                break;
            }

            // Rejects an empty number or one whose single separator is first or last, such as ".5"
            // or "5."; a second separator has already returned false inside the loop.
            if (_i == start
                || separatorIndex == start
                || separatorIndex == _i - 1)
            {
                return false;
            }

            var raw = _text[start.._i];
            // A comma separator becomes a point so the invariant-culture parse reads "1,5" as 1.5.
            // No sign is allowed here because signs belong to TryParseUnary.
            if (separatorIndex >= 0
                && raw[separatorIndex - start] == ',')
            {
                raw = raw.Replace(',', '.');
            }

            return decimal.TryParse(
                raw,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);
        }

        private void SkipWhitespace()
        {
            while (_i < _text.Length && char.IsWhiteSpace(_text[_i]))
            {
                _i++;
            }
        }
    }
}
