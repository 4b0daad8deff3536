/*
 * Plain interface, without WCF attributes, exposing one boolean setting.
 */
namespace EvmeVia.Hardware.Pharos.RestAPI
{
	public interface IExtraPharosFeatures
	{
		void UseShutterWhenControllingOutput(bool value);
	}
}
