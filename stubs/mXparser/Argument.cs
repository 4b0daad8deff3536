// Stands in for mXparser's Argument (org.mariuszgromada.math.mxparser, not served for net48 here): a
// named variable of an expression.
namespace org.mariuszgromada.math.mxparser
{
    public class Argument
    {
        public Argument(string argumentName, double argumentValue)
        {
            Name = argumentName;
            Value = argumentValue;
        }

        public string Name { get; }

        public double Value { get; set; }
    }
}
