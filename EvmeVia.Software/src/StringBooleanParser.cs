/*
 * Evaluates logical expressions built from TRUE and FALSE literals joined by AND, OR and NOT (or
 * !), with parentheses and without regard to case. Parse first checks that only known words
 * remain. It then evaluates the first bracketed group recursively, splices the result back as a
 * literal and repeats until no brackets remain. Next it applies negations, splits at the first OR
 * and evaluates both sides recursively, and finally folds the remaining AND chain left to right,
 * so AND binds tighter than OR. TryParse turns any exception into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeVia.Software
{
    public class StringBooleanParser
    {
        public bool ReturnOnEmptyString { get; set; } = true;
        public string OrSymbol { get; set; } = "OR";
        public string AndSymbol { get; set; } = "AND";
        public string NotSymbol { get; set; } = "NOT";
        private bool ParseBool(string variable)
        {
            // bool.Parse ignores case, so TRUE and FALSE parse; a leftover ! token throws
            // FormatException.
            return bool.Parse(variable);
        }
        public bool IsExpressionValid(string expression)
        {
            // Checks vocabulary only, not word order or bracket balance: TRUE TRUE passes here and
            // then fails in the AND loop.
            return expression.Trim().ToUpper() // format string
                .Replace(OrSymbol.ToUpper(), "") // clean from or symbol
                .Replace(AndSymbol.ToUpper(), "") // clean from and symbol
                .Replace(NotSymbol.ToUpper(), "") // clean from not symbol
                .Replace("TRUE", "") // clean from true symbol
                .Replace("FALSE", "") // clean from false symbol
                .Replace("!", "") // clean from ! symbols
                .Replace("(", "") // clean from "(" symbols
                .Replace(")", "") // clean from ")" symbols
                .Trim() == ""; // trim
        }
        public bool TryParse(string expression, out bool result)
        {
            try
            {
                result = Parse(expression);
                return true;
            }
            catch (Exception)
            {
                result = false;
                return false;
            }
        }
        public bool Parse(string expression)
        {
            if (IsExpressionValid(expression) == false)
            {
                throw new Exception("Invalid logical expression");
            }
            expression = expression.ToUpper();
            // NOT and a following space collapse into a ! prefix: NOT (TRUE) becomes !(TRUE), then
            // !TRUE after the bracket step, which negates to FALSE.
            expression = expression.Replace(NotSymbol, "!");
            expression = expression.Replace("! ", "!"); // process partial replace
            expression = expression.Replace("!  ", "!"); // process partial replace
            expression = expression.Replace("  ", " "); // replace multiple spaces

            // Only an exactly empty string returns the configured default. Whitespace-only input
            // continues and fails when the first token is read.
            if (expression == "")
            {
                return ReturnOnEmptyString;
            }

            int index = 0;
            while(index<expression.Length)
            {
                if (expression[index]== '(')
                {
                    int brackets = 1;
                    int begin = index + 1;
                    int end = begin;
                    // Counts nesting until the matching ')' is passed; an unmatched '(' runs end
                    // past the string and throws.
                    while (brackets != 0)
                    {
                        if (expression[end] == '(')
                            brackets++;
                        if (expression[end] == ')')
                            brackets--;
                        end++;
                    }
                    end--;
                    var newExp = expression.Substring(begin, end - begin);

                    // Replaces the whole group, both brackets included, then restarts the scan
                    // because the string length has changed.
                    expression = expression.Remove(begin - 1, end - begin + 2);
                    expression = expression.Insert(begin - 1, Parse(newExp).ToString().ToUpper());
                    index = 0;
                }
                else index++;
            }

            // List all variables
            var expressionVariables = expression.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Process not symbols
            for (int i = 0; i < expressionVariables.Count; i++)
            {
                // A leading ! flips only the literal it is attached to.
                if (expressionVariables[i].StartsWith("!"))
                {
                    if (expressionVariables[i].EndsWith("FALSE"))
                    {
                        expressionVariables[i] = "TRUE";
                    }
                    else if (expressionVariables[i].EndsWith("TRUE"))
                    {
                        expressionVariables[i] = "FALSE";
                    }
                }
            }
            // Split by or symbols
            for (int i = 0; i < expressionVariables.Count; i++)
            {
                if (expressionVariables[i] == OrSymbol.ToUpper())
                {
                    var left = string.Join(" ", expressionVariables.Take(i));
                    var right = string.Join(" ", expressionVariables.Skip(i + 1));
                    // Splitting at the first OR and recursing gives AND precedence: TRUE OR FALSE
                    // AND FALSE evaluates as TRUE || (FALSE AND FALSE). The right side is not
                    // parsed once the left side is TRUE, and an empty side yields
                    // ReturnOnEmptyString.
                    return Parse(left) || Parse(right);
                }
            }
            // At this step, OR equations are already solved. So now apply logical AND
            bool result = ParseBool(expressionVariables[0]);
            int j = 1;
            while (j < expressionVariables.Count)
            {
                if (expressionVariables[j] == AndSymbol.ToUpper())
                {
                    // Tokens must alternate literal, AND, literal; anything else throws, and a
                    // trailing AND makes the index run past the list.
                    result = result && ParseBool(expressionVariables[j + 1]);
                    j += 2;
                }
                else
                    throw new Exception("Invalid logical expression");
            }
            return result;
        }
    }
}
