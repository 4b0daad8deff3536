/*
 * Validates a hardware configuration of motors and motor boards and reports every problem it finds
 * as human-readable text rather than throwing. CheckSanity is the only public entry point: it
 * rejects an Invalid hardware type at once, then runs checks for duplicate motor addresses,
 * indexes and titles, then board consistency, then per-motor parameter ranges. Each check returns
 * an empty string or lines ending in Environment.NewLine, and the results are concatenated. An
 * empty result therefore means no check found a problem. Numeric limits depend on the
 * configuration-wide or per-motor MotorsHardwareType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mint.Hardware;
using MoreLinq;

namespace Mint.Configuration
{
    public class MotorConfigurationChecker
    {
        /// <summary>
        /// Virtual so a derived checker can replace the whole validation. The checks are not
        /// short-circuited, so one call reports all problems at once except for an Invalid hardware
        /// type.
        /// </summary>
        public virtual string CheckSanity(HardwareConfiguration conf)
        {
            var result = "";
            // An Invalid type returns only this message, because the per-motor limits below cannot
            // be chosen without a real hardware type.
            if (conf.HardwareType == MotorsHardwareType.Invalid)
            {
                return "Motor configuration is invalid. HardwareType == MotorsHardwareType.Invalid can't be used." +
                       Environment.NewLine;
            }

            result += CheckAddressDuplications(conf.Motors);
            result += CheckIndexDuplications(conf.Motors);
            result += CheckNameDuplications(conf.Motors);
            result += CheckMotorBoards(conf);
            result += CheckSingleMotorParams(conf.Motors, conf.HardwareType);
            return result;
        }

        private string CheckAddressDuplications(List<MotorConfiguration> motors)
        {
            var result = "";
            // Addresses are compared by the hash code of the MotorAddress built from board index,
            // section index and socket. Any motors whose addresses hash equally are reported
            // together.
            var duplications = motors.Select(x => GetMotorAddress(x).GetHashCode())
                .GroupBy(x => x)
                .Where(x => x.Count() > 1)
                .ToList();
            if (duplications.Count > 0)
            {
                result += "Some motors have same address (MotorBoardIndex, SectionIndex, Socket):" + Environment.NewLine;
                var sb = new StringBuilder();
                sb.Append(result);
                foreach (var item in duplications)
                {
                    // Every motor sharing the duplicated hash key is listed on one line, so a pair
                    // of clashing motors yields a single line naming both.
                    var sameAddressMotors = motors.Where(x => GetMotorAddress(x).GetHashCode() == item.Key).ToList();
                    sb.Append(string.Join(", ", sameAddressMotors.Select(x => x.Title + " , index: " + x.Index)) +
                              Environment.NewLine);
                }

                result = sb.ToString();
            }

            return result;
        }

        private string CheckIndexDuplications(List<MotorConfiguration> motors)
        {
            var result = "";
            // Only groups with more than one member are kept. For example, motors "X" and "Y" both
            // at index 3 produce the line "X, Y".
            var duplications = motors.GroupBy(x => x.Index)
                .Where(x => x.Count() > 1)
                .ToList();
            if (duplications.Count > 0)
            {
                result += "Some motors have same index:" + Environment.NewLine;
                var sb = new StringBuilder();
                sb.Append(result);
                foreach (var item in duplications)
                {
                    var sameIndexMotors = motors.Where(x => x.Index == item.Key).ToList();
                    sb.Append(string.Join(", ", sameIndexMotors.Select(x => x.Title)) + Environment.NewLine);
                }

                result = sb.ToString();
            }

            return result;
        }

        private string CheckNameDuplications(List<MotorConfiguration> motors)
        {
            var result = "";
            // Titles are grouped exactly, so the comparison is case-sensitive. Null titles form
            // one group of their own.
            var duplications = motors.GroupBy(x => x.Title)
                .Where(x => x.Count() > 1)
                .ToList();
            if (duplications.Count > 0)
            {
                result += "Some motors have same title. Indexes :" + Environment.NewLine;
                foreach (var item in duplications)
                {
                    var sameIndexMotors = motors.Where(x => x.Title == item.Key).ToList();
                    // Each line lists the indexes first and then the shared title. For example,
                    // two motors titled "Stage" at indexes 1 and 4 give "1, 4. Title : Stage".
                    result += string.Join(", ", sameIndexMotors.Select(x => x.Index)) + ". Title : " + item.Key + Environment.NewLine;
                }
            }

            return result;
        }

        private string CheckMotorBoards(HardwareConfiguration conf)
        {
            var result = "";
            var validIndexes = conf.MotorBoards.Select(x => x.Index).ToList();
            // Duplicate board indexes are reported once, without naming which boards clash.
            if (validIndexes.Distinct().Count() != validIndexes.Count)
            {
                result += "Motor board indexes are not unique" + Environment.NewLine;
            }

            // A motor is flagged when its MotorBoardIndex matches no board index. With no boards
            // at all, every motor is listed.
            var invalidIndexes = conf.Motors
                .Where(x => !validIndexes.Contains(x.MotorBoardIndex))
                .ToList();
            if (invalidIndexes.Count() > 0)
            {
                result += "Some motors have MotorBoardIndex that does not match any of the boards:" + Environment.NewLine;
                result += string.Join(", ", invalidIndexes.Select(x => x.Title + " , index: " + x.Index)) + Environment.NewLine;
            }

            // Boards whose address is "auto" in any letter case are left out of the uniqueness
            // check, so several auto boards may coexist. Null addresses stay in, and two null
            // addresses count as the same value.
            if (conf.MotorBoards
                    .Where(d => d.Address?.ToLowerInvariant() != AutoBoardName)
                    .DistinctBy(x => x.Address).Count() != conf.MotorBoards.Count(d => d.Address?.ToLowerInvariant() != AutoBoardName))
            {
                result += "Motor board addresses are not unique" + Environment.NewLine;
            }

            var sb = new StringBuilder();
            sb.Append(result);
            foreach (var conf1 in conf.MotorBoards)
            {
                // Each board is checked on its own, so one board can add up to three lines.
                if (conf1.Index < 0)
                {
                    sb.Append(NameBoard(conf1) + " has invalid Index value. Value can not be negative." + Environment.NewLine);
                }

                // The 255 upper limit applies only when the whole configuration is Topas3_V0.
                // Other hardware types accept any non-negative index.
                if (conf1.Index > 255 && conf.HardwareType == MotorsHardwareType.Topas3_V0)
                {
                    sb.Append(NameBoard(conf1) + " has invalid Index value. Value should be in range [0,255]." + Environment.NewLine);
                }

                // An "auto" address passes this check. Only null, empty or whitespace addresses
                // fail it.
                if (string.IsNullOrWhiteSpace(conf1.Address))
                {
                    sb.Append(NameBoard(conf1) + " has invalid Address value. Value can not be null, empty or whitespace." + Environment.NewLine);
                }
            }

            result = sb.ToString();
            return result;
        }

        /// <summary>
        /// Kept lowercase because it is compared against ToLowerInvariant() output. An uppercase
        /// value here would never match.
        /// </summary>
        static string AutoBoardName => "auto";

        private string CheckSingleMotorParams(List<MotorConfiguration> motors, MotorsHardwareType boardsHardwareType)
        {
            // Each motor's findings are gathered into one string and added only when non-blank, so
            // motors without problems add nothing.
            var errors = new List<string>();
            foreach (var m in motors)
            {
                string result = "";

                result += CheckMotorAddress(m);

                // A configuration of type Mixed_V0 accepts motors of any hardware type. Otherwise
                // each motor must match the configuration's type exactly.
                if (m.HardwareType != boardsHardwareType &&
                    boardsHardwareType != MotorsHardwareType.Mixed_V0)
                {
                    result += NameMotor(m) + " has invalid HardwareType. Value should be: " +
                              boardsHardwareType.ToString() +
                              "." + Environment.NewLine;
                }

                if (m.ZeroOffset < 0)
                {
                    result += NameMotor(m) + " has invalid ZeroOffset. Value should be >= 0." + Environment.NewLine;
                }

                // The range checks that follow use the motor's own HardwareType, not the
                // configuration's, to choose their limits.
                result += CheckMotorSpeedParameters(m);

                result += CheckMotorMaxSteps(m);

                result += CheckMotorCurrentParameters(m);

                result += CheckMotorDivisions(m);
                result += CheckMotorLimitSwitches(m);
                if (string.IsNullOrWhiteSpace(m.Title))
                {
                    result += NameMotor(m) + " has invalid name. Name should be not null or whitespace." +
                              Environment.NewLine;
                }

                if (!string.IsNullOrWhiteSpace(result))
                {
                    errors.Add(result);
                }
            }

            return string.Join("", errors);
        }

        private string CheckMotorSpeedParameters(MotorConfiguration m)
        {
            var result = "";
            // Harpia_V0 and Eth_V0 motors allow velocities up to 65000. Every other type is
            // limited to 4095.
            var maxVelocityAllowed = m.HardwareType == MotorsHardwareType.Harpia_V0 ||
                                     m.HardwareType == MotorsHardwareType.Eth_V0
                ? 65000
                : 4095;
            if (m.MinimalVelocity > m.MaximalVelocity)
            {
                result += NameMotor(m) + " has MinimalVelocity greater than MaximalVelocity." + Environment.NewLine;
            }

            // Zero counts as invalid as well as negative values, so Acceleration must be strictly
            // positive.
            if (m.Acceleration <= 0)
            {
                result += NameMotor(m) + " has Acceleration < 0." + Environment.NewLine;
            }

            if (m.MinimalVelocity > maxVelocityAllowed)
            {
                result += NameMotor(m) + " has MinimalVelocity greater than " + maxVelocityAllowed + "." +
                          Environment.NewLine;
            }

            if (m.MaximalVelocity > maxVelocityAllowed)
            {
                result += NameMotor(m) + " has MaximalVelocity greater than " + maxVelocityAllowed + "." +
                          Environment.NewLine;
            }

            return result;
        }

        private string CheckMotorMaxSteps(MotorConfiguration m)
        {
            var result = "";
            // Math.Pow returns a double, so the limit is 2097152 for Harpia_V0 and Eth_V0, and
            // 4294967296 for other types. MaximalPosition is compared against that double, and the
            // message prints the number in full.
            var maxStepsAllowed = m.HardwareType == MotorsHardwareType.Harpia_V0 ||
                                  m.HardwareType == MotorsHardwareType.Eth_V0
                ? Math.Pow(2, 21)
                : Math.Pow(2, 32);
            if (m.MaximalPosition > maxStepsAllowed)
            {
                result += NameMotor(m) + " has MaximalPosition greater than " + maxStepsAllowed + "." +
                          Environment.NewLine;
            }

            return result;
        }

        private string CheckMotorCurrentParameters(MotorConfiguration m)
        {
            var result = "";

            // Only Eth_V0 motors use the lower current limit of 255. For example, a Current of 300
            // fails on Eth_V0 but passes on Harpia_V0, whose limit is 4095.
            var maxCurrentAllowed = m.HardwareType == MotorsHardwareType.Eth_V0
                ? 255
                : 4095;
            if (m.Current > maxCurrentAllowed)
            {
                result += NameMotor(m) + " has Current greater than " + maxCurrentAllowed + "." + Environment.NewLine;
            }

            // Both ends of the range are inclusive, so 0 and 8 are accepted.
            if (m.CurrentDecreaseFactor < 0 || m.CurrentDecreaseFactor > 8)
            {
                result += NameMotor(m) + " has CurrentDecreaseFactor not in range 0-8." + Environment.NewLine;
            }

            return result;
        }

        private string CheckMotorAddress(MotorConfiguration m)
        {
            var result = "";
            if (m.Index < 0)
            {
                result += NameMotor(m) + " has invalid Index value. Value can not be negative." +
                          Environment.NewLine;
            }

            // None is rejected for every hardware type.
            if (m.Socket == MotorBoardSocket.None)
            {
                result += NameMotor(m) + " has invalid Socket value. Value can not be " + m.Socket.ToString() +
                          Environment.NewLine;
            }

            if (m.SectionIndex < 0)
            {
                result += NameMotor(m) + " has invalid SectionIndex value. Value can not be negative." +
                          Environment.NewLine;
            }

            // For Topas3_V0 motors, any socket whose underlying enum value is above 2 is rejected.
            if ((int)m.Socket > 2 && m.HardwareType == MotorsHardwareType.Topas3_V0)
            {
                result += NameMotor(m) + " has Socket > M3. Topas3 board supports only values M1-M3." +
                          Environment.NewLine;
            }

            // For Topas3_V0, section indexes up to and including 6 pass.
            if (m.SectionIndex > 6 && m.HardwareType == MotorsHardwareType.Topas3_V0)
            {
                result += NameMotor(m) + " has SectionIndex > 5. Topas3 board supports only values 0-4 for main board and 5-6 for extension board." +
                          Environment.NewLine;
            }

            return result;
        }

        private string CheckMotorDivisions(MotorConfiguration m)
        {
            var result = "";
            if (m.HardwareType == MotorsHardwareType.Topas3_V0)
            {
                // A Topas3_V0 motor must be the Topas3MotorConfiguration subtype to carry pulse
                // and ramp divisions. Otherwise the method returns at once, and its StepDivision
                // checks are skipped for that motor.
                if (!(m is Topas3MotorConfiguration conf))
                {
                    result += NameMotor(m) + " configuration cannot be resolved as Topas3MotorConfiguration" +
                              Environment.NewLine;
                    return result;
                }
                
                // PulseDivision and RampDivision must each lie in 0..5 inclusive. Each bound that
                // is broken adds its own line.
                if (conf.PulseDivision > 5)
                {
                    result += NameMotor(m) + " has PulseDivision > 5." + Environment.NewLine;
                }
                
                if (conf.RampDivision > 5)
                {
                    result += NameMotor(m) + " has RampDivision > 5." + Environment.NewLine;
                }
                
                if (conf.PulseDivision < 0)
                {
                    result += NameMotor(m) + " has PulseDivision < 0." + Environment.NewLine;
                }
                
                if (conf.RampDivision < 0)
                {
                    result += NameMotor(m) + " has RampDivision < 0." + Environment.NewLine;
                }

            }


            // StepDivision may go up to 7 on Harpia_V0 and Eth_V0, and up to 5 on all other types.
            // The lower bound of 0 below applies to every type.
            if (m.HardwareType == MotorsHardwareType.Harpia_V0 || m.HardwareType == MotorsHardwareType.Eth_V0)
            {
                if (m.StepDivision > 7)
                {
                    result += NameMotor(m) + " has StepDivision > 7." + Environment.NewLine;
                }
            }
            else
            {
                if (m.StepDivision > 5)
                {
                    result += NameMotor(m) + " has StepDivision > 5." + Environment.NewLine;
                }
            }

            if (m.StepDivision < 0)
            {
                result += NameMotor(m) + " has StepDivision < 0." + Environment.NewLine;
            }

            return result;
        }

        private string CheckMotorLimitSwitches(MotorConfiguration m)
        {
            var result = "";
            // SwapSwitches is accepted only on Eth_V0 motors. On Eth_V0, either value passes.
            if (m.HardwareType != MotorsHardwareType.Eth_V0 && m.SwapSwitches)
            {
                result += NameMotor(m) + " has SwapSwitches enabled. This option is supported only Eth_V0 motor boards." +
                          Environment.NewLine;
            }

            return result;
        }

        /// <summary>
        /// Builds the label that begins every per-motor message. A blank title falls back to a
        /// label with only the index, so messages stay readable.
        /// </summary>
        private string NameMotor(MotorConfiguration motor)
        {
            if (string.IsNullOrWhiteSpace(motor.Title))
            {
                return "Motor with empty name, index: " + motor.Index;
            }

            return motor.Title + " , index: " + motor.Index;
        }

        /// <summary>
        /// Boards are labelled by their address, because boards have no title. A blank address
        /// falls back to the index alone.
        /// </summary>
        private string NameBoard(MotorBoardConfiguration board)
        {
            if (string.IsNullOrWhiteSpace(board.Address))
            {
                return "Board with empty name, index: " + board.Index;
            }

            return board.Address + " , index: " + board.Index;
        }

        private static MotorAddress GetMotorAddress(MotorConfiguration configuration)
        {
            // Each field is narrowed to a byte before the MotorAddress is built. Duplicate
            // detection compares these narrowed values, not the original integers.
            return new MotorAddress((byte)configuration.MotorBoardIndex, (byte)configuration.SectionIndex,
                (byte)configuration.Socket);
        }
    }
}
