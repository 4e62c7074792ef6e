/*
 * Parses a formula string into a tree of nodes once, then evaluates it repeatedly against named
 * values. Parse tokenizes the whole text first. A recursive-descent Parser then walks the tokens
 * with a single cursor, building Number, Variable, Unary, Binary and Call nodes. It also records
 * each bare variable name, upper-cased, in Seen, which becomes Variables. Check runs Parse,
 * compares Variables with a caller's list and turns any FormulaException into its message.
 * Evaluate walks the tree, and comparisons yield 1 or 0 so they can feed IF or further arithmetic.
 */
using System.Globalization;

namespace Obtalix.Core.Estimate.Quantity;

/// <summary>A bad formula, with a message the contractor can act on.</summary>
public sealed class FormulaException(string message) : Exception(message);

/// <summary>
/// A ตัวแปร formula: "LENGTH*HEIGHT - OPENING_W*OPENING_H"; MIN, MAX, ROUND, IF.
/// Recursive descent.
/// * / bind harder than + -; unary minus is allowed.
/// </summary>
public sealed class Formula
{
    /// <summary>
    /// Only these names may be followed by "(", and any other name followed by "(" is rejected
    /// while parsing. A name not followed by "(" is a variable, even one spelled MIN.
    /// </summary>
    private static readonly string[] Functions = { "MIN", "MAX", "ROUND", "IF" };
    private readonly Node _root;
    private Formula(Node root, IReadOnlySet<string> variables) { _root = root; Variables = variables; }

    public IReadOnlySet<string> Variables { get; }

    /// <summary>
    /// A null text is treated as empty, so it fails with the empty-formula message from Whole
    /// instead of a NullReferenceException.
    /// </summary>
    public static Formula Parse(string text) { var parser = new Parser(text ?? string.Empty); return new Formula(parser.Whole(), parser.Seen); }

    /// <summary>null when the formula only uses variables listed in known; otherwise the message to show.</summary>
    public static string? Check(string text, IEnumerable<string> known)
    {
        try
        {
            var formula = Parse(text);
            // Both sides are upper-cased invariantly, so known names match case-insensitively.
            // Seen is an unordered set, so the message names one unknown variable, not necessarily
            // the first one in the text.
            var names = known.Select(k => k.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
            var extra = formula.Variables.FirstOrDefault(v => !names.Contains(v));
            return extra is null ? null : "ไม่รู้จักตัวแปร " + extra;
        }
        catch (FormulaException f) { return f.Message; }
    }

    /// <summary>
    /// Nodes hold no state, so one parsed Formula can be evaluated against many dictionaries.
    /// Lookups use the upper-cased names, so keys must match them under the dictionary's own
    /// comparer, and a missing key throws FormulaException.
    /// </summary>
    public double Evaluate(IReadOnlyDictionary<string, double> values) => _root.Eval(values);

    // --- the tree ---------------------------------------------------------

    private abstract class Node { public abstract double Eval(IReadOnlyDictionary<string, double> values); }
    private sealed class Number(double value) : Node { public override double Eval(IReadOnlyDictionary<string, double> values) => value; }
    private sealed class Variable(string name) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> values)
            => values.TryGetValue(name, out var value) ? value : throw new FormulaException("ไม่มีค่า " + name);
    }
    private sealed class Unary(Node inner) : Node { public override double Eval(IReadOnlyDictionary<string, double> values) => -inner.Eval(values); }
    private sealed class Binary(string op, Node left, Node right) : Node
    {
        public override double Eval(IReadOnlyDictionary<string, double> values)
        {
            // Both operands are evaluated, left first, before the operator is chosen.
            var a = left.Eval(values); var b = right.Eval(values);
            // Comparisons return 1 or 0, and "=" and "<>" allow a difference of 1e-9, so 0.1+0.2 =
            // 0.3 gives 1.
            return op switch
            {
                // Division by zero is 0, not infinity.
                "+" => a + b, "-" => a - b, "*" => a * b,
                "/" => b == 0 ? 0 : a / b,
                "<" => a < b ? 1 : 0, ">" => a > b ? 1 : 0, "<=" => a <= b ? 1 : 0,
                ">=" => a >= b ? 1 : 0, "=" => Math.Abs(a - b) < 1e-9 ? 1 : 0,
                _ => Math.Abs(a - b) >= 1e-9 ? 1 : 0, // <>
            };
        }
    }
    /// <summary>
    /// The parser has already checked the argument counts, so args[1] and args[2] exist whenever IF
    /// reaches them.
    /// </summary>
    private sealed class Call(string name, IReadOnlyList<Node> args) : Node
    {
        /// <summary>
        /// IF evaluates only the chosen branch, so IF(W&gt;0, A/W, 0) never evaluates A/W, and a
        /// missing variable in the untaken branch does not throw. MIN and MAX evaluate every
        /// argument. ROUND's digit count is clamped to 0..10 and truncated by the int cast, so
        /// ROUND(2.345, 2.7) rounds to 2 places and gives 2.35.
        /// </summary>
        public override double Eval(IReadOnlyDictionary<string, double> values)
            => name switch
            {
                "MIN" => args.Min(a => a.Eval(values)),
                "MAX" => args.Max(a => a.Eval(values)),
                // Contractors expect 0.5 to round to 1, not to banker's 0.
                "ROUND" => (double)Math.Round((decimal)args[0].Eval(values),
                    args.Count > 1 ? (int)Math.Clamp(args[1].Eval(values), 0, 10) : 0, MidpointRounding.AwayFromZero),
                _ => args[0].Eval(values) != 0 ? args[1].Eval(values) : args[2].Eval(values),
            };
    }

    // --- the parser -------------------------------------------------------

    private sealed class Parser
    {
        /// <summary>
        /// The whole text is tokenized in the constructor, and _at is the one cursor every rule
        /// advances, so each Parser handles a single text.
        /// </summary>
        private readonly List<string> _tokens;
        private int _at;

        public HashSet<string> Seen { get; } = new(StringComparer.Ordinal);

        public Parser(string text) => _tokens = Tokens(text);

        public Node Whole()
        {
            if (_tokens.Count == 0) throw new FormulaException("สูตรว่าง — ใส่สูตร เช่น LENGTH * HEIGHT");
            var node = Comparison();
            // Parsing stops at the first token no rule accepts, so "2 3" parses 2 and then reports
            // "3" as extra text.
            if (_at < _tokens.Count) throw new FormulaException(_tokens[_at] == ")" ? "มีวงเล็บปิด ) เกิน" : "มีส่วนเกินหลังสูตร: " + string.Join(" ", _tokens.Skip(_at)));
            return node;
        }

        /// <summary>
        /// Only one comparison is allowed per level: in A&lt;B&lt;C the second "&lt;" is left over
        /// and Whole reports it. Parentheses and function arguments recurse into this rule, so
        /// comparisons work there too.
        /// </summary>
        private Node Comparison()
        {
            var left = Additive();
            return Peek() is "<" or ">" or "<=" or ">=" or "=" or "<>" ? new Binary(Next(), left, Additive()) : left;
        }

        /// <summary>
        /// The loop makes + and - left-associative: 10-3-2 builds (10-3)-2, which is 5.
        /// </summary>
        private Node Additive()
        {
            var left = Term();
            while (Peek() is "+" or "-") left = new Binary(Next(), left, Term());
            return left;
        }

        /// <summary>
        /// Operands come from Signed, so unary minus binds tighter than * and /: -2*3 parses as
        /// (-2)*3. Likewise 2+3*4 reaches Additive as 2 plus the Term 3*4, giving 14.
        /// </summary>
        private Node Term()
        {
            var left = Signed();
            while (Peek() is "*" or "/") left = new Binary(Next(), left, Signed());
            return left;
        }

        private Node Signed()
        {
            // Recursion allows stacked signs, so "- -2" evaluates to 2, while a leading "+" adds
            // no node.
            if (Peek() == "-") { Next(); return new Unary(Signed()); }
            if (Peek() == "+") { Next(); return Signed(); }
            return Primary();
        }

        private Node Primary()
        {
            // Running out of tokens where a value is needed, as in "2*", ends here.
            var token = Peek() ?? throw new FormulaException("สูตรไม่ครบ — ขาดค่าท้ายสูตร");
            if (token == "(")
            {
                Next();
                var inner = Comparison();
                Expect(")");
                return inner;
            }
            // Only digits and dots reach this branch, so "1.2.3" is a single token that TryParse
            // rejects.
            if (char.IsDigit(token[0]) || token[0] == '.')
            {
                Next();
                return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    ? new Number(number)
                    : throw new FormulaException("อ่านตัวเลข " + token + " ไม่ได้");
            }
            if (char.IsLetter(token[0]) || token[0] == '_')
            {
                Next();
                var name = token.ToUpperInvariant();
                // A name is a function call only when the very next token is "(".
                if (Peek() != "(")
                {
                    Seen.Add(name);
                    return new Variable(name);
                }
                if (!Functions.Contains(name))
                    throw new FormulaException("ไม่รู้จักฟังก์ชัน " + name + " (ใช้ได้: MIN MAX ROUND IF)");
                Next();
                var args = new List<Node>();
                // "MIN()" yields an empty list, which the count check below rejects.
                if (Peek() != ")")
                {
                    args.Add(Comparison());
                    while (Peek() == ",") { Next(); args.Add(Comparison()); }
                }
                Expect(")");
                return name switch
                {
                    "IF" when args.Count != 3 => throw new FormulaException("IF ต้องมี 3 ค่า: IF(เงื่อนไข, ถ้าจริง, ถ้าไม่จริง)"),
                    "ROUND" when args.Count is < 1 or > 2 => throw new FormulaException("ROUND ต้องมี 1–2 ค่า: ROUND(ค่า, ทศนิยม)"),
                    ("MIN" or "MAX") when args.Count == 0 => throw new FormulaException(name + " ต้องมีอย่างน้อย 1 ค่า"),
                    _ => new Call(name, args),
                };
            }
            // Any other token here is an operator, comma or ")" standing where a value was
            // expected, as in "2*)".
            throw new FormulaException(token == ")" ? "สูตรไม่ครบ — ขาดค่าก่อนวงเล็บปิด" : "สูตรไม่ครบ — ขาดค่าก่อน " + token);
        }

        private void Expect(string token)
        {
            if (Peek() != token) throw new FormulaException(token == ")" ? "ขาดวงเล็บปิด )" : "ขาด " + token);
            Next();
        }

        private string? Peek() => _at < _tokens.Count ? _tokens[_at] : null;
        private string Next() => _tokens[_at++];

        private static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            // Every branch advances i by at least one character, so the loop always ends.
            for (var i = 0; i < text.Length;)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (char.IsDigit(c) || c == '.')
                {
                    var start = i;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
                    tokens.Add(text[start..i]);
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    var start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    tokens.Add(text[start..i]);
                    continue;
                }
                // Two-character operators must be written without a space: "< =" becomes "<" then
                // "=", and parsing then fails on the "=".
                var pair = i + 1 < text.Length ? text.Substring(i, 2) : null;
                if (pair is "<=" or ">=" or "<>") { tokens.Add(text.Substring(i, 2)); i += 2; continue; }
                // Typographic ×, ÷, en dash and minus sign are accepted as their ASCII operators.
                // Any other character stops tokenizing with an error naming it.
                var single = c switch
                {
                    '×' => "*", '÷' => "/", '–' or '−' => "-",
                    '(' or ')' or '+' or '-' or '*' or '/' or ',' or '=' or '<' or '>' => c.ToString(),
                    _ => throw new FormulaException($"ใช้ตัว \"{c}\" ในสูตรไม่ได้"),
                };
                tokens.Add(single);
                i++;
            }
            return tokens;
        }
    }
}
