// Stand-in for the FODE photodiode on a COM port under the name Mint uses (the factory calls it BraneZaComDiode).
namespace PowerMeters
{
    public class LightConComDiode : BraneZaComDiode
    {
    }
}
