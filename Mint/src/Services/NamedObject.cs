namespace Mint.Services
{
    /// <summary>
    /// A named value, such as one debug quantity of a power feedback.
    /// </summary>
    public class NamedObject
    {
        public NamedObject()
        {
        }

        public NamedObject(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }
}
