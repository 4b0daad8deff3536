namespace Mint.Abstractions;

/// <summary>
/// Turns a position in motor units into super units using CurrentExpression, as the summary below
/// describes.
/// </summary>
public interface ISuperUnitsParser
{
    /// <summary>
    /// Super is angular units defined by linear flexture equation y = p*x.
    /// p: radius of wheel
    /// x: motor translate units
    /// y: angle (rad)
    /// mm: angle * p = linear comp. in mm
    /// </summary>
    double CalculateValue(double positionInUnits);
	string CreateReturnError(string expression);
    string CurrentExpression { get; }
}

/// <summary>
/// Has a single member, so every parser choice resolves to mXParser.
/// </summary>
public enum MotorSuperUnitsParserEnum
{
    mXParser
}
