/*
 * Kinds that properties and list elements are sorted into; Unknown is the default.
 */
namespace VisualPropertyEditor.Abstractions.Enums
{
    public enum PossibleTypes
    {
        Unknown,
        Numeric,
        String,
        Bool,
        Enum,
        Class,
        List
    }
}
