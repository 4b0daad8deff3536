using System.Collections.Generic;
using System.Linq;
using Mint.OpticalSystem;
using Utils;

namespace Mint.Configuration
{
	public partial class OpticalConfigurationChecker
	{
		/// <summary>
		/// The input curve maps the stage's input to its output and is inverted to find the input,
		/// so it needs two points and no output wavelength twice.
		/// </summary>
		private List<SanityCheckItem> CheckInteractionInputPoints(Interaction interaction)
		{
			var ret = new List<SanityCheckItem>();
			if (interaction.InputPoints.Count < 2)
			{
				ret.Add(CreateItem("Interaction needs at least two input points.", interaction));
				return ret;
			}
			foreach (var repeatedWavelength in
				from x in interaction.InputPoints
				group x by x.Output into x
				where x.Count() > 1
				select x.Key)
				ret.Add(CreateItem(
					"Same output wavelength in multiple input points: " + repeatedWavelength.ToNiceString(6) + " nm.",
					interaction));
			return ret;
		}
	}
}
