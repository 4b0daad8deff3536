namespace PowerScanner.src.MeasurementData
{
    /// <summary>
    /// How an interaction's data came about: measured, or worked out from the interactions named
    /// in CalculationSources.
    /// </summary>
    public enum CalculationType
    {
        None = 0,
        FromOtherInteractions = 1,
    }
}
