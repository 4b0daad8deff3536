// Stands in for mXparser's Expression (org.mariuszgromada.math.mxparser): a small recursive-descent
// evaluator of the formulas used for motor super units. It knows numbers, the given arguments,
// + - * / ^, parentheses, unary signs, the constants pi and e and the functions sin, cos, tan, asin,
// acos, atan, sinh, cosh, tanh, exp, ln, log10, sqrt, abs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace org.mariuszgromada.math.mxparser
{
    public class Expression
    {
        /// <summary>
        /// Only these fourteen one-argument functions are known here. mXparser itself has many more
        /// functions, operators and constants; here those end in an "unknown token" error, so
        /// checkSyntax gives false and calculate gives NaN.
        /// </summary>
        private static readonly Dictionary<string, Func<double, double>> Functions = new Dictionary<string, Func<double, double>>
        {
            ["sin"] = Math.Sin, ["cos"] = Math.Cos, ["tan"] = Math.Tan, ["asin"] = Math.Asin, ["acos"] = Math.Acos,
            ["atan"] = Math.Atan, ["sinh"] = Math.Sinh, ["cosh"] = Math.Cosh, ["tanh"] = Math.Tanh, ["exp"] = Math.Exp,
            ["ln"] = Math.Log, ["log10"] = Math.Log10, ["sqrt"] = Math.Sqrt, ["abs"] = Math.Abs,
        };

        private readonly string text;
        private readonly List<Argument> arguments;
        private string errorMessage = "";
        private int pos;

        public Expression(string expressionString, params Argument[] arguments)
        {
            text = expressionString ?? "";
            this.arguments = arguments.ToList();
        }

        public void setArgumentValue(string argumentName, double argumentValue)
        {
            arguments.First(a => a.Name == argumentName).Value = argumentValue;
        }

        /// <summary>
        /// True when the text parses; the message then says "[text] no errors.", else what is wrong.
        /// </summary>
        public bool checkSyntax()
        {
            try
            {
                Evaluate();
                errorMessage = "[" + text + "] no errors.\n";
                return true;
            }
            catch (FormatException ex)
            {
                // The error texts are this stub's own short messages naming a token or position.
                // They are not the wording of mXparser's own syntax report.
                errorMessage = "[" + text + "] " + ex.Message + "\n";
                return false;
            }
        }

        public string getErrorMessage()
        {
            return errorMessage;
        }

        /// <summary>
        /// The value of the expression, NaN when it does not parse.
        /// </summary>
        public double calculate()
        {
            try
            {
                return Evaluate();
            }
            catch (FormatException)
            {
                return double.NaN;
            }
        }

        private double Evaluate()
        {
            pos = 0;
            var value = ParseSum();
            SkipSpaces();
            if (pos < text.Length)
            {
                throw new FormatException("unexpected '" + text[pos] + "' at position " + pos);
            }
            return value;
        }

        private double ParseSum()
        {
            var value = ParseProduct();
            while (true)
            {
                if (Accept('+')) value += ParseProduct();
                else if (Accept('-')) value -= ParseProduct();
                else return value;
            }
        }

        private double ParseProduct()
        {
            var value = ParseUnary();
            while (true)
            {
                if (Accept('*')) value *= ParseUnary();
                else if (Accept('/')) value /= ParseUnary();
                else return value;
            }
        }

        private double ParseUnary()
        {
            if (Accept('-')) return -ParseUnary();
            if (Accept('+')) return ParseUnary();
            return ParsePower();
        }

        private double ParsePower()
        {
            var value = ParseAtom();
            return Accept('^') ? Math.Pow(value, ParseUnary()) : value;
        }

        private double ParseAtom()
        {
            SkipSpaces();
            if (Accept('('))
            {
                var inner = ParseSum();
                Expect(')');
                return inner;
            }
            int start = pos;
            if (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
            {
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                    pos++;
                if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E') && pos + 1 < text.Length && (char.IsDigit(text[pos + 1]) || text[pos + 1] == '-' || text[pos + 1] == '+'))
                {
                    pos += 2;
                    while (pos < text.Length && char.IsDigit(text[pos]))
                        pos++;
                }
                if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw new FormatException("bad number '" + text.Substring(start, pos - start) + "'");
                return number;
            }
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                pos++;
            var name = text.Substring(start, pos - start);
            if (name.Length == 0)
                throw new FormatException(pos < text.Length ? "unexpected '" + text[pos] + "' at position " + pos : "unexpected end of expression");
            if (Functions.TryGetValue(name, out var function))
            {
                Expect('(');
                var argument = ParseSum();
                Expect(')');
                return function(argument);
            }
            var variable = arguments.FirstOrDefault(a => a.Name == name);
            if (variable != null) return variable.Value;
            if (name == "pi") return Math.PI;
            if (name == "e") return Math.E;
            throw new FormatException("unknown token '" + name + "'");
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }

        private bool Accept(char c)
        {
            SkipSpaces();
            if (pos < text.Length && text[pos] == c)
            {
                pos++;
                return true;
            }
            return false;
        }

        private void Expect(char c)
        {
            if (!Accept(c))
                throw new FormatException("'" + c + "' expected at position " + pos);
        }
    }
}
