/*
 * Converts a motor position into a user-defined quantity by evaluating a text formula in the
 * variable x with the mXparser library. CreateReturnError must run first: it stores the formula
 * and builds the parsed expression that CalculateValue reuses. A formula that is exactly x
 * bypasses the library in both calls and passes the position through unchanged.
 */
namespace Mint.Abstractions
{
    using org.mariuszgromada.math.mxparser;

    public static class ISuperUnitsParserCommon
    {
        /// <summary>
        /// Name of the single variable every formula is written in; a formula equal to it is
        /// treated as the identity.
        /// </summary>
        public static string UnitsArgumentString { get => "x"; }
    }
    class MxParserSuperUnitsParser : ISuperUnitsParser
    {
        private string Expression { get; set; }


        public string CurrentExpression => Expression;

        private Expression Exp;
        private Argument X;

        double ISuperUnitsParser.CalculateValue(double positionInUnits)
        {
            // Identity shortcut: for the formula x no Expression object is built, so Exp must not
            // be used here.
            if (Expression == ISuperUnitsParserCommon.UnitsArgumentString)
            {
                return positionInUnits;
            }

            Exp.setArgumentValue(ISuperUnitsParserCommon.UnitsArgumentString, positionInUnits);
            return Exp.calculate();
        }

        string ISuperUnitsParser.CreateReturnError(string expression)
        {
            Expression = expression;
            if (expression == ISuperUnitsParserCommon.UnitsArgumentString)
            {
                return "";
            }


            // The argument's value 1 only serves the syntax check; CalculateValue sets the real
            // position before each evaluation.
            X = new Argument(ISuperUnitsParserCommon.UnitsArgumentString, 1);
            Exp = new Expression(expression, X);

            Exp.checkSyntax();
            var msg = Exp.getErrorMessage();
            // mXparser reports success as text, so the message is searched for the "[formula] no
            // errors." line; any other message is returned as the error.
            if (msg.Contains("[" + expression + "] no errors.\n"))
            {
                return "";
            }
            return msg;
        }
    }
}
