/*
 * Supplies the single hardware configuration migration step, to version 1.147. That step adjusts
 * the SwapSwitches flag on Eth_V0 motors, and other motor types are left alone.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Utils;


namespace Mint.Configuration
{
    public class HardwareConfigurationMigrator : GenericConfigurationMigrator<HardwareConfiguration>
    {
        public override List<SingleVersionMigrator> GetMigrators() => new List<SingleVersionMigrator>
                {
                    new Migrate_1_147(),
                };



        class Migrate_1_147 : SingleVersionMigrator
        {
            public override Version Version => new Version(1, 147, 0, 0);

            public override void Migrate(HardwareConfiguration old)
            {
                bool wasVersionOneFourFive = old.Version == "1.145.0.0";
                foreach (var motor in old.Motors)
                {
                    if (motor.HardwareType == MotorsHardwareType.Eth_V0)
                    {
                        // From 1.145, SwapSwitches is toggled only on reversed motors. From any
                        // other older or missing version, SwapSwitches is cleared on every Eth_V0
                        // motor.
                        if (wasVersionOneFourFive)
                        {
                            if (motor.ReverseDirection)
                            {
                                motor.SwapSwitches = !motor.SwapSwitches;
                            }
                        }
                        else
                        {
                            motor.SwapSwitches = false;
                        }

                    }
                }

            }
        }

        
    }
}
