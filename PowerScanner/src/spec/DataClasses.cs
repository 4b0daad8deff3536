/*
 * Plain data types for device model specifications and their power curves. ModelInfo,
 * ModelInfoMeta, PowerSpecInfo and InteractionInfo are filled by hand from parsed specification
 * JSON. The three internal Raw classes are targets for direct Newtonsoft.Json deserialization, and
 * their JsonProperty attributes map the JSON keys, including keys that contain spaces.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PowerScanner.src.spec
{
	/// <summary>
	/// One specification entry for a model; ParseModelsFromSpecJson builds one per array element
	/// under a model key, so the same ModelName can appear several times with different energy
	/// windows in Meta.
	/// </summary>
	public class ModelInfo
	{
		public string ModelName { get; set; }
		public ModelInfoMeta Meta { get; set; } = new ModelInfoMeta();
		public List<InteractionInfo> Interactions { get; set; } = new List<InteractionInfo>();
	}

	public class ModelInfoMeta
	{
		public double MinPulseEnergyUj { get; set; }
		public double MaxPulseEnergyUj { get; set; }
		public double MinPowerW { get; set; }
		public double MaxPowerW { get; set; }
		/// <summary>
		/// ExtractModelMetaData always overwrites this default with the parsed value, which is 0
		/// when the JSON has no "signal coefficient" key.
		/// </summary>
		public double SignalCoefficient { get; set; } = 1;

		/// <summary>
		/// Half-open window: with Min 10 and Max 100, 10 and 99.9 are applicable but 100 is not, so
		/// adjacent windows sharing an edge never both match.
		/// </summary>
		public bool IsApplicable(double pulseEnergyUj)
		{
			return pulseEnergyUj >= MinPulseEnergyUj && pulseEnergyUj < MaxPulseEnergyUj;
		}
	}

	public class PowerSpecInfo
	{
		public enum TypeEnum { Peak, Wavelength, FollowInteraction, Undefined }

		public double PartOfPump { get; set; }
		public TypeEnum SpecType { get; set; } = TypeEnum.Undefined;
		public double FixedWavelength { get; set; }
		public string InteractionToFollow { get; set; } = "";
	}

	public class InteractionInfo
	{
		public bool HideFromToolBox { get; set; }
		public double MinSpecificationRange { get; set; }
		public PowerSpecInfo PowerSpec { get; set; } = new PowerSpecInfo();
		/// <summary>
		/// Kept when "range, nm" is missing or cannot be split into two numbers.
		/// </summary>
		public double MaxSpecificationRange { get; set; } = 1000000000;
		public string Type { get; set; } = "";
	}

	#region Raw shit structures for JSON
	/// <summary>
	/// Power[i] belongs to Wavelength[i]; _GetSpecCurvesToolBox reads Power at every index of
	/// Wavelength, so Power must be at least as long.
	/// </summary>
	class InteractionPowerCurveRaw
	{
		[JsonProperty("givenName")]
		public string GivenName { get; set; }
		[JsonProperty("wavelength")]
		public List<double> Wavelength { get; set; }
		[JsonProperty("power")]
		public List<double> Power { get; set; }
	}

	/// <summary>
	/// _GetSpecCurvesToolBox picks one of these per model by Energy and scales every curve point by
	/// the actual power divided by Power.
	/// </summary>
	class ModelPowerDataRaw
	{
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("energy")]
		public double Energy { get; set; }
		[JsonProperty("rep_rate")]
		public double RepetitionRate { get; set; }
		[JsonProperty("power")]
		public double Power { get; set; }
		[JsonProperty("interactionsData")]
		public List<InteractionPowerCurveRaw> Interactions { get; set; } = new List<InteractionPowerCurveRaw>();
	}

	/// <summary>
	/// ExtractModelMetaData reads elements 0 and 1 of each range list as minimum and maximum.
	/// </summary>
	class SpecModelInfoRaw
	{
		[JsonProperty("signal coefficient")]
		public double Signalcoefficient { get; set; }
		[JsonProperty("energy range")]
		public List<double> Energyrange { get; set; }
		[JsonProperty("power range")]
		public List<double> Powerrange { get; set; }
	}
	#endregion
}
