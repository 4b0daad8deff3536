/*
 * Bus error states numbered 0 to 7, where -1 means the status could not be read.
 */
namespace CanProviders.src.Titan
{
	public enum TitanStatus
	{
		StatusRetrieveError = -1,
		NoError = 0,
		StuffError = 1,
		FormError = 2,
		AckError = 3,
		Bit1Error = 4,
		Bit0Error = 5,
		CrcError = 6,
		UnusedError = 7
	}
}
