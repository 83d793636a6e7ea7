/*
 * Parses a user-typed formula into a small tree of nodes, then either evaluates that tree to a
 * number or prints it as a spreadsheet formula. Parse trims the text and hands it to a
 * recursive-descent Parser whose methods nest by precedence: Compare calls Additive, then Term,
 * Unary, Power and Primary, all moving one shared cursor over the string. Each variable resolved
 * while parsing is recorded, and that set becomes the Variables list of the result. Errors are
 * raised as ExpressionException with a 1-based position, and TryParse turns them into a message
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Công thức tính khối lượng theo biến, đổi được sang công thức Excel.</summary>
    public sealed class VolumeExpression
    {
        /// <summary>Chữ ký hàm → số tham số (−1 = ít nhất 1).</summary>
        private static readonly Dictionary<string, int> Functions = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["sqrt"] = 1,
            ["abs"] = 1,
            ["min"] = -1,
            ["max"] = -1,
            ["if"] = 3,
        };

        /// <summary>
        /// Root of the parsed tree; both Evaluate overloads and ToExcel walk it recursively.
        /// </summary>
        private readonly Node _root;
        public string Text { get; }
        /// <summary>
        /// Names the formula actually references, each once, spelled as in the variables list or as
        /// an alias value rather than as typed.
        /// </summary>
        public IReadOnlyCollection<string> Variables { get; }

        private VolumeExpression(string text, Node root, IReadOnlyCollection<string> vars)
        {
            Text = text;
            _root = root;
            Variables = vars;
        }

        // ------------------------------------------------------------ factory

        /// <summary>Đọc nguyên công thức, mọi lỗi đều là Tiếng Việt + chỉ rõ vị trí.</summary>
        /// <param name="aliases">Tên thay thế → tên biến, dùng khi tên không trùng biến nào.</param>
        public static VolumeExpression Parse(string text,
            IReadOnlyCollection<string> variables,
            IReadOnlyDictionary<string, string> aliases = null)
        {
            // Null is treated as empty, and the trimmed text is what Text keeps.
            string src = (text ?? "").Trim();
            if (src.Length == 0)
                throw new ExpressionException("Biểu thức trống.", 0);
            var parser = new Parser(src, variables, aliases);
            Node root = parser.ParseAll();
            return new VolumeExpression(src, root, parser.Used.ToList());
        }

        public static bool TryParse(string text, IReadOnlyCollection<string> variables,
            out VolumeExpression expr, out string error,
            IReadOnlyDictionary<string, string> aliases = null)
        {
            // Only ExpressionException becomes a false return; any other exception type propagates
            // to the caller.
            try
            {
                expr = Parse(text, variables, aliases);
                error = "";
                return true;
            }
            catch (ExpressionException ex)
            {
                expr = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Tính với hàm trả về giá trị biến.</summary>
        public double Evaluate(Func<string, double> vars) => _root.Eval(vars);

        /// <summary>
        /// Lookups use the resolved variable spelling, so the dictionary keys must match it unless
        /// the dictionary's own comparer ignores case. A missing name throws ExpressionException
        /// with position 0, since no text position applies.
        /// </summary>
        public double Evaluate(IReadOnlyDictionary<string, double> vars)
        {
            return _root.Eval(n =>
            {
                if (!vars.TryGetValue(n, out double v))
                    throw new ExpressionException("Chưa có giá trị biến " + n + ".", 0);
                return v;
            });
        }

        /// <summary>Công thức Excel (vd (c2-$c$19)*$e$7).
        /// <paramref name="cell"/> trả về tên ô của biến.</summary>
        public string ToExcel(Func<string, string> cell) => _root.Excel(cell);

        /// <summary>Text gốc người dùng nhập.</summary>
        public override string ToString() => Text;

        /// <summary>Bỏ khoảng trắng, đổi dấu * và · thành ×.</summary>
        public static string Pretty(string text)
        {
            // The output is for display only, yet it still parses because Term accepts × as
            // multiplication, e.g. "a * 2" becomes "a×2".
            var sb = new StringBuilder();
            string s = text.Trim();
            foreach (char c in s)
                if (!char.IsWhiteSpace(c)) sb.Append(c == '*' || c == '·' ? '×' : c == '/' ? '/' : c);
            return sb.ToString();
        }

        // ---------------------------------------------------------------- AST

        private abstract class Node
        {
            /// <summary>
            /// Eval and Excel walk the same tree, and the callback supplies a value or a cell name
            /// for each Var node.
            /// </summary>
            public abstract double Eval(Func<string, double> vars);
            public abstract string Excel(Func<string, string> vars);
            public virtual int Prec => 9;
        }

        private sealed class Num : Node
        {
            private readonly double v;
            public Num(double v) { this.v = v; }
            public override double Eval(Func<string, double> vars) => v;

            /// <summary>
            /// Invariant culture keeps the dot as decimal separator, and at most 12 decimals are
            /// printed with trailing zeros dropped, so Math.PI becomes 3.14159265359.
            /// </summary>
            public override string Excel(Func<string, string> vars) =>
                v.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
        }

        private sealed class Var : Node
        {
            public Var(string name) { Name = name; }
            public string Name { get; }
            /// <summary>
            /// Name is the resolved name, not the typed one, so callbacks see one spelling per
            /// variable.
            /// </summary>
            public override double Eval(Func<string, double> vars) => vars(Name);
            public override string Excel(Func<string, string> vars) => vars(Name);
        }

        private sealed class Neg : Node
        {
            private readonly Node a;
            public Neg(Node a) { this.a = a; }
            public override double Eval(Func<string, double> vars) => -a.Eval(vars);
            /// <summary>
            /// The operand is always parenthesised, so -a^2, parsed as Neg(a^2), prints as
            /// -((A1^2)) and is never read as (-a)^2.
            /// </summary>
            public override string Excel(Func<string, string> vars) => "-(" + a.Excel(vars) + ")";
        }

        private sealed class Bin : Node
        {
            /// <summary>
            /// Operator code: + - * / ^ &lt; &gt; = as typed, plus l for &lt;=, g for &gt;= and n
            /// for not-equal, as chosen in Compare.
            /// </summary>
            private readonly char op;
            private readonly Node a, b;
            // < ≤ = ≠ ≥ > so sánh
            public Bin(char op, Node a, Node b) { this.op = op; this.a = a; this.b = b; }
            public override int Prec => op == '^' ? 4 : op == '*' || op == '/' ? 3 :
                op == '+' || op == '-' ? 2 : 1;
            public override double Eval(Func<string, double> vars)
            {
                // Both operands are evaluated before the operator is chosen; comparisons yield 1
                // or 0, so they can feed if() or arithmetic.
                double x = a.Eval(vars), y = b.Eval(vars);
                switch (op)
                {
                    case '+': return x + y;
                    case '-': return x - y;
                    case '*': return x * y;
                    case '/': return x / y;
                    case '^': return Math.Pow(x, y);
                    case '<': return x < y ? 1 : 0;
                    case 'l': return x <= y ? 1 : 0;
                    case '>': return x > y ? 1 : 0;
                    case 'g': return x >= y ? 1 : 0;
                    // Equality allows a relative tolerance of 1e-12 scaled by the larger
                    // magnitude, but never by less than 1: 0.1+0.2 and 0.3 differ by about 5.6e-17
                    // and compare equal.
                    case '=': return Math.Abs(x - y) <= 1e-12 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y))) ? 1 : 0;
                    // The default branch is the n code, the exact negation of the equality test
                    // above.
                    default:  return !(Math.Abs(x - y) <= 1e-12 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)))) ? 1 : 0;
                }
            }
            public override string Excel(Func<string, string> vars)
            {
                // l, g and n map back to the spreadsheet operators <=, >= and <>; every other code
                // is printed as its own character.
                string opS = op == 'l' ? "<=" : op == 'g' ? ">=" : op == '=' ? "=" :
                    op == 'n' ? "<>" : op.ToString();
                // Always parenthesised, so a-b*c with cells C2, C3, C4 becomes (C2-(C3*C4))
                // whatever the spreadsheet's precedence.
                return "(" + a.Excel(vars) + opS + b.Excel(vars) + ")";
            }
        }

        private sealed class Call : Node
        {
            private readonly string name;
            private readonly List<Node> args;
            public Call(string name, List<Node> args) { this.name = name; this.args = args; }
            public override double Eval(Func<string, double> vars)
            {
                // Argument counts were already checked in Ident, so min and max have at least one
                // argument and if has exactly three.
                switch (name)
                {
                    case "sqrt": return Math.Sqrt(args[0].Eval(vars));
                    case "abs": return Math.Abs(args[0].Eval(vars));
                    case "min": return args.Min(x => x.Eval(vars));
                    case "max": return args.Max(x => x.Eval(vars));
                    // The default case is if: the condition counts as true when nonzero and only
                    // the chosen branch is evaluated, so if(x>0, a/x, 0) with x=0 never divides.
                    default: return args[0].Eval(vars) != 0 ? args[1].Eval(vars) : args[2].Eval(vars);
                }
            }
            public override string Excel(Func<string, string> vars)
            {
                switch (name)
                {
                    case "sqrt": return "SQRT(" + args[0].Excel(vars) + ")";
                    case "abs": return "ABS(" + args[0].Excel(vars) + ")";
                    // min, max and if print as MIN, MAX and IF with comma-separated arguments,
                    // even when the user typed semicolons.
                    default: return name.ToUpperInvariant() + "(" +
                        string.Join(",", args.Select(x => x.Excel(vars))) + ")";
                }
            }
        }

        // ------------------------------------------------------------ parser

        private sealed class Parser
        {
            private readonly string _s;
            private readonly IReadOnlyCollection<string> _vars;
            private readonly IReadOnlyDictionary<string, string> _aliases;
            /// <summary>
            /// Shared cursor into _s that every parsing method advances; Err reports it as a
            /// 1-based position.
            /// </summary>
            private int _i;
            /// <summary>
            /// Holds the resolved name of each variable met; repeats collapse because stored names
            /// are already in one spelling.
            /// </summary>
            public readonly HashSet<string> Used = new HashSet<string>(StringComparer.Ordinal);

            public Parser(string s, IReadOnlyCollection<string> vars,
                IReadOnlyDictionary<string, string> aliases)
            { _s = s; _vars = vars; _aliases = aliases; }

            private string VarList => string.Join(", ", _vars);

            /// <summary>
            /// A whole formula is a single comparison-level expression, and anything left after it
            /// is an error. A stray ')' and a comma or semicolon get specific messages, e.g. "2,5"
            /// stops after 2 and hits the comma.
            /// </summary>
            public Node ParseAll()
            {
                Node n = Compare();
                Skip();
                if (_i < _s.Length)
                {
                    if (_s[_i] == ')')
                        throw Err("Thừa dấu ngoặc đóng \")\"");
                    if (_s[_i] == ',' || _s[_i] == ';')
                        throw Err("Dấu \"" + _s[_i] + "\" chỉ dùng để tách tham số trong hàm — " +
                            "số thập phân viết dấu chấm (vd 2.5)");
                    throw Err("Thừa \"" + Snip() + "\" sau biểu thức — thiếu dấu phép tính?");
                }
                return n;
            }

            /// <summary>
            /// Callers that rewind _i before calling this make the message point at the start of
            /// the bad token.
            /// </summary>
            private ExpressionException Err(string msg) =>
                new ExpressionException(msg + " (vị trí " + (_i + 1) + ").", _i + 1);

            /// <summary>
            /// Quotes at most 12 characters of the leftover text.
            /// </summary>
            private string Snip() =>
                _s.Substring(_i, Math.Min(12, _s.Length - _i));

            private void Skip()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
            }

            /// <summary>
            /// Skipping whitespace here means every peek also moves _i past spaces; '\0' stands for
            /// end of input.
            /// </summary>
            private char Peek()
            {
                Skip();
                return _i < _s.Length ? _s[_i] : '\0';
            }

            /// <summary>
            /// Parses at most one comparison a op b, each side an Additive, and returns a alone
            /// when no operator follows.
            /// </summary>
            private Node Compare()
            {
                Node a = Additive();
                char c = Peek();
                char op;
                Node b;
                // Two-character operators are tested before single ones so that <= is not read as
                // < followed by =.
                if (c == '<' && At("<=")) { op = 'l'; _i += 2; }
                else if (c == '<' && At("<>")) { op = 'n'; _i += 2; }
                else if (c == '>' && At(">=")) { op = 'g'; _i += 2; }
                else if (c == '=' && At("==")) { op = '='; _i += 2; }
                else if (c == '!' && At("!=")) { op = 'n'; _i += 2; }
                else if (c == '<' || c == '=' || c == '>' || c == '≠' || c == '≤' || c == '≥')
                {
                    // The signs ≤ ≥ ≠ map to the same codes as <=, >= and !=, while < = > keep
                    // their own character as the code.
                    op = c == '≤' ? 'l' : c == '≥' ? 'g' : c == '≠' ? 'n' : c;
                    _i++;
                }
                else return a;
                b = Additive();
                char nxt = Peek();
                // A second comparison operator after b is rejected, so 1<x<5 must be written with
                // nested if().
                if (nxt == '<' || nxt == '=' || nxt == '>' || nxt == '≠' || nxt == '≤' || nxt == '≥' || nxt == '!')
                    throw Err("Không viết liền 2 phép so sánh — dùng if(...) lồng nhau");
                return new Bin(op, a, b);
            }

            private bool At(string tok)
            {
                return string.CompareOrdinal(_s, _i, tok, 0, tok.Length) == 0;
            }

            /// <summary>
            /// Loops left to right so a-b-c becomes (a-b)-c; the Unicode minus sign also counts as
            /// -.
            /// </summary>
            private Node Additive()
            {
                Node n = Term();
                while (true)
                {
                    char c = Peek();
                    if (c == '+') { _i++; n = new Bin('+', n, Term()); }
                    else if (c == '-' || c == '−') { _i++; n = new Bin('-', n, Term()); }
                    else break;
                }
                return n;
            }

            /// <summary>
            /// Same left-to-right loop for * · × and / ÷, with operands read by Unary, so 2*-3 is
            /// accepted.
            /// </summary>
            private Node Term()
            {
                Node n = Unary();
                while (true)
                {
                    char c = Peek();
                    if (c == '*' || c == '·' || c == '×') { _i++; n = new Bin('*', n, Unary()); }
                    else if (c == '/' || c == '÷') { _i++; n = new Bin('/', n, Unary()); }
                    else break;
                }
                return n;
            }

            /// <summary>
            /// A leading minus wraps everything Power parses, so -2^2 gives -(2^2) = -4; a leading
            /// plus is dropped.
            /// </summary>
            private Node Unary()
            {
                char c = Peek();
                if (c == '-' || c == '−') { _i++; return new Neg(Unary()); }
                if (c == '+') { _i++; return Unary(); }
                return Power();
            }

            private Node Power()
            {
                Node b = Primary();
                // The exponent is read by Unary, which recurses back into Power, making ^
                // right-associative: 2^3^2 = 2^9 = 512, and 2^-1 = 0.5.
                if (Peek() == '^') { _i++; return new Bin('^', b, Unary()); }
                return b;
            }

            private Node Primary()
            {
                char c = Peek();
                // Reached when an operand is needed at end of input, e.g. "a+".
                if (c == '\0') throw Err("Biểu thức thiếu số / biến ở cuối");
                if (c == '(')
                {
                    int open = _i;
                    _i++;
                    Node n = Compare();
                    if (Peek() != ')')
                    {
                        // The error points where the closing parenthesis was expected.
                        _i = Math.Max(_i, open);
                        throw Err("Thiếu dấu ngoặc đóng \")\"");
                    }
                    _i++;
                    return n;
                }
                // The √ sign takes only the following Power as operand: √4^2 is sqrt(16) = 4, and
                // √a*b is sqrt(a)*b.
                if (c == '√')
                {
                    _i++;
                    return new Call("sqrt", new List<Node> { Power() });
                }
                // A leading dot is allowed, so .5 is a number.
                if (char.IsDigit(c) || c == '.') return Number();
                if (char.IsLetter(c) || c == '_') return Ident();
                if (c == ')') throw Err("Thiếu số / biến trước dấu \")\"");
                if (c == '*' || c == '/' || c == '^' || c == '·' || c == '×' || c == '÷')
                    throw Err("Thiếu số / biến trước dấu \"" + c + "\"");
                if (c == ',' || c == ';')
                    throw Err("Dấu \"" + c + "\" đặt sai chỗ — số thập phân viết dấu chấm (vd 2.5), " +
                        "dấu phẩy chỉ tách tham số hàm");
                throw Err("Ký tự lạ \"" + c + "\"");
            }

            /// <summary>
            /// Digits and dots are scanned greedily. An exponent is taken only when E or e is
            /// followed by a digit, or by a sign and then a digit, so 1e5 and 2.5E-3 are numbers.
            /// </summary>
            private Node Number()
            {
                int start = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                if (_i + 1 < _s.Length && (_s[_i] == 'E' || _s[_i] == 'e') &&
                    (char.IsDigit(_s[_i + 1]) ||
                     (_s[_i + 1] == '+' || _s[_i + 1] == '-') && _i + 2 < _s.Length && char.IsDigit(_s[_i + 2])))
                {
                    _i += 2;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                }
                string tok = _s.Substring(start, _i - start);
                // Strings such as 1.2.3 fail here, and the cursor is rewound so the error points
                // to the start of the number.
                if (!double.TryParse(tok, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                {
                    _i = start;
                    throw Err("Số \"" + tok + "\" không đúng");
                }
                // A letter or '(' right after a number would be implicit multiplication and is
                // rejected: 2x and 2(a) both fail, and a lone 2e also ends here because its e was
                // not taken as an exponent.
                if (_i < _s.Length && (char.IsLetter(_s[_i]) || _s[_i] == '('))
                    throw Err("Thiếu dấu nhân giữa \"" + tok + "\" và \"" + _s[_i] +
                        "\" (viết " + tok + "*" + _s[_i] + ")");
                return new Num(v);
            }

            /// <summary>
            /// Names are letters, digits and underscore. Whether a '(' follows, after optional
            /// spaces, makes it a function call; otherwise it is tried as pi, then as a variable,
            /// then as an alias.
            /// </summary>
            private Node Ident()
            {
                int start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                string name = _s.Substring(start, _i - start);

                if (Peek() == '(')
                {
                    // Function names match case-insensitively, so SQRT(x) works; the stored label
                    // is lowercase, which is what Call switches on.
                    if (!Functions.TryGetValue(name, out int arity))
                    {
                        _i = start;
                        throw Err("Hàm \"" + name + "\" không có — dùng sqrt, min, max, abs, if");
                    }
                    // Keeps the '(' position so an unclosed call is reported at its opening
                    // parenthesis.
                    int p = _i;
                    _i++;
                    var args = new List<Node>();
                    if (Peek() != ')')
                    {
                        char ch;
                        // Arguments are split by comma or semicolon, and each may be a full
                        // comparison, as if() needs.
                        while (true)
                        {
                            args.Add(Compare());
                            ch = Peek();
                            if (ch != ',' && ch != ';') break;
                            _i++;
                        }
                        // After the last argument, any character other than ')' means a separator
                        // is missing, e.g. min(a b) stops at b.
                        if (ch != ')')
                        {
                            if (ch == '\0')
                            { _i = p; throw Err("Thiếu dấu ngoặc đóng \")\" của hàm " + name.ToLowerInvariant()); }
                            throw Err("Thiếu dấu phẩy giữa các tham số của hàm " + name.ToLowerInvariant());
                        }
                    }
                    _i++;
                    string label = name.ToLowerInvariant();
                    // A fixed arity must match exactly (if needs 3), while -1 only demands one
                    // argument; both errors point to the function name.
                    if (arity > 0 && args.Count != arity)
                    { _i = start; throw Err("Hàm " + label + " cần " + arity + " tham số, đang có " + args.Count); }
                    if (arity < 0 && args.Count == 0)
                    { _i = start; throw Err("Hàm " + label + " cần ít nhất 1 tham số"); }
                    return new Call(label, args);
                }

                // pi is checked before the variable list, so it wins over a variable of the same
                // name.
                if (string.Equals(name, "pi", StringComparison.OrdinalIgnoreCase))
                    return new Num(Math.PI);

                // The first case-insensitive match wins, and its own spelling becomes the node
                // name.
                string matched = _vars.FirstOrDefault(v =>
                    string.Equals(v, name, StringComparison.OrdinalIgnoreCase));
                // Aliases are tried only when no variable matches, and the alias value is taken as
                // the name without checking it against the variable list.
                if (matched == null && _aliases != null)
                {
                    foreach (var alias in _aliases)
                        if (string.Equals(alias.Key, name, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = alias.Value;
                            break;
                        }
                }
                if (matched == null)
                {
                    _i = start;
                    // A function name used without parentheses, e.g. "sqrt x", gets a specific
                    // hint; other unknown names are answered with the list of valid variables.
                    throw Functions.ContainsKey(name)
                        ? Err("Hàm " + name.ToLowerInvariant() + " cần ngoặc: " + name.ToLowerInvariant() + "(...)")
                        : Err("Biến \"" + name + "\" không có — dùng " + VarList);
                }
                if (_i < _s.Length && _s[_i] == '(')
                    throw Err("Thiếu dấu nhân sau biến " + matched);
                Used.Add(matched);
                return new Var(matched);
            }
        }
    }
}
