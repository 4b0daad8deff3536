/*
 * REST service over the optical device configuration manager that adds one step to switching the
 * active configuration: after the base switch, the callback given to the constructor is asked to
 * apply the new GUID, and a false result switches back to the previous one.
 */
using Serilog;
using System;
using System.Linq;
using System.ServiceModel;
using Mint.Abstractions.Generic;
using Mint.Configuration;
using Mint.OpticalSystem;
using System.Web;
using System.ServiceModel.Web;
using System.Security.Cryptography;

namespace Mint.Services
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
	public class OpticalConfigurationRESTService
		: ConfigurationManagerRESTServiceBase<OpticalDevicesConfiguration>, IOpticalConfigurationSystemService, IConfigurationSystemService
	{
		private Func<string, bool> OnSetActiveConfiguration { get; }


		public OpticalConfigurationRESTService(ConfigurationManager<OpticalDevicesConfiguration> configurationManager, Func<string, bool> onSetActiveConfiguration) : base(configurationManager)
		{
			OnSetActiveConfiguration = onSetActiveConfiguration;
		}

		public OpticalConfigurationRESTService() : base(null)
		{
		}

		public override void SetActiveConfiguration(string guid)
		{
			var oldConfig = GetActiveConfigurationGUID();
			base.SetActiveConfiguration(guid);
			// Only a real change runs the callback, so setting the GUID that is already active
			// does nothing more.
			if (GetActiveConfigurationGUID() != oldConfig)
			{
				if (!OnSetActiveConfiguration(guid))
				{
					// Restores the GUID read before the switch.
					base.SetActiveConfiguration(oldConfig);
				}
			}
		}
	}
}
