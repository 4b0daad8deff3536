/*
 * Three modes, Normal, ListenOnly and Loopback, with implicit values 0, 1 and 2.
 */
namespace CanProviders.src.Titan
{
	public enum TitanMode
	{
		Normal,
		ListenOnly,
		Loopback
	}
}
