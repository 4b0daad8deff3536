/*
 * Enums for the curve function and the interaction type, whose codes run 0–10 plus Other at 10000.
 * A third enum chooses whether a conflicting position overwrites or adds.
 */
namespace Mint.OpticalSystem
{
    public enum CurveFunction
    {
        None = 0,
        Linear = 1,
        Spline = 2,
    }

    public enum InteractionTypeEnum
    {
        NON = 0,
        SIG = 1,
        IDL = 2,
        SH = 3,
        TH = 4,
        SF = 5,
        DFG = 6,
        DFX = 7,
        DFP = 8,
        DFM = 9,
        ArbitraryOut = 10,
        Other = 10000,
    }

    public enum PositionConflictOption
    {
        Overwrite = 0,
        Additive = 1,
    }
}
