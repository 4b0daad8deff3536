/*
 * Converts a Topas3 board INI file and the curve files it names into Topas4 hardware, optical and
 * separation configurations, then writes them as JSON settings files. ConvertFromTopas3IniFile
 * reads the INI and resolves the four curve paths. It builds the hardware configuration, then an
 * optical configuration from the curves. Motor curves that hold one or a few constant step
 * positions move into a separation configuration, and those positions get names. Ranges are then
 * tidied and the remaining curves simplified. The order matters: separation extraction needs motor
 * titles and grating fixes already in place, and naming runs before the ranges are reshaped.
 * WriteTopas4Configuration takes the returned ConversionResult and writes it to disk.
 */
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.Configuration;
using Mint.OpticalSystem;
using MoreLinq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Utils;
using WinTopas3Curves.Converters;

namespace Mint.Hardware.Topas3
{
    public static partial class Topas3ToTopas4ConfigurationConverter
    {
        /// <summary>
        /// Bundle handed from ConvertFromTopas3IniFile to WriteTopas4Configuration; each property
        /// becomes one settings file, except SerialNumber, which goes into the general file.
        /// </summary>
        public class ConversionResult
        {
            public HardwareConfiguration HardwareConfiguration { get; set; }
            public OpticalDevicesConfiguration OpticalDevicesConfiguration { get; set; }
            public SeparationDevicesConfiguration SeparationDevicesConfiguration { get; set; }
            /// <summary>
            /// Step positions per motor index, copied from the INI's actual positions.
            /// </summary>
            public SavedMotorPosition ActualMotorPositions { get; set; }
            /// <summary>
            /// Filled from the board configuration's Address read from the INI.
            /// </summary>
            public string SerialNumber { get; set; }
        }

        /// <summary>
        /// Serializes every part of the result as indented JSON and writes six files into
        /// configurationFolder\Settings. Existing files of the same names are overwritten by
        /// File.WriteAllText. If a write fails partway, the files written before it stay on disk.
        /// The optical and separation parts are each wrapped in a one-entry collection document.
        /// </summary>
        public static void WriteTopas4Configuration(ConversionResult conversionResult, bool asDemo, string configurationFolder, int restServicesPort)
        {
            string opticalStr = JsonConvert.SerializeObject(conversionResult.OpticalDevicesConfiguration, Formatting.Indented);
            string separationStr = JsonConvert.SerializeObject(conversionResult.SeparationDevicesConfiguration, Formatting.Indented);
            string motorsStr = JsonConvert.SerializeObject(conversionResult.HardwareConfiguration, Formatting.Indented);
            string generalStr = JsonConvert.SerializeObject(new GeneralConfiguration()
            {
                RestServicesPort = restServicesPort,
                SerialNumber = conversionResult.SerialNumber,
                IsDemo = asDemo,
            }, Formatting.Indented);
            string actualMotorPositionsStr = JsonConvert.SerializeObject(conversionResult.ActualMotorPositions, Formatting.Indented);

            string collectionFolder = Path.Combine(configurationFolder, "Settings");

            // Builds the collection document by hand: {"Configurations": [<config>],
            // "ActiveConfigurationGUID": "<GUID>"}, so the single configuration is also the active
            // one; the GUID is inserted as its string form between quotes.
            var opticalFileContents = "{\r\n  \"Configurations\": [" + opticalStr + "],\r\n" + "  \"ActiveConfigurationGUID\": \"" + conversionResult.OpticalDevicesConfiguration.GUID + "\"\r\n}";
            var separationFileContents = "{\r\n  \"Configurations\": [" + separationStr + "],\r\n" + "  \"ActiveConfigurationGUID\": \"" + conversionResult.SeparationDevicesConfiguration.GUID + "\"\r\n}";
            var motorsFileContents = motorsStr;
            var generalFilecontents = generalStr;
            var actualPositionsFilecontents = actualMotorPositionsStr;
            // Access control lists only the loopback address.
            var accessControlFileContents = "{ \"AllowedIPs\": [ \"127.0.0.1\" ] }";

            // CreateDirectory does nothing when the folder already exists; Settings\State is
            // created alongside Settings.
            Directory.CreateDirectory(collectionFolder);
            Directory.CreateDirectory(Path.Combine(configurationFolder, "Settings\\State"));

            var opticalCollectionPath = Path.Combine(collectionFolder, ConfigurationFileNames.Optical);
            var separationCollectionPath = Path.Combine(collectionFolder, ConfigurationFileNames.Separation);
            var motorCollectionPath = Path.Combine(collectionFolder, ConfigurationFileNames.Motors);
            var generalCollectionPath = Path.Combine(collectionFolder, ConfigurationFileNames.General);
            var actualPositionsGlobalPath = Path.Combine(collectionFolder, ConfigurationFileNames.MotorPositions);
            var accessControlGlobalPath = Path.Combine(collectionFolder, ConfigurationFileNames.AccessControl);

            // All six paths share the Settings folder; only the file names from
            // ConfigurationFileNames differ.
            File.WriteAllText(opticalCollectionPath, opticalFileContents);
            File.WriteAllText(separationCollectionPath, separationFileContents);
            File.WriteAllText(motorCollectionPath, motorsFileContents);
            File.WriteAllText(generalCollectionPath, generalFilecontents);
            File.WriteAllText(actualPositionsGlobalPath, actualPositionsFilecontents);
            File.WriteAllText(accessControlGlobalPath, accessControlFileContents);
        }

        /// <summary>
        /// Runs the whole conversion from an INI path. Throws ArgumentException for a blank path
        /// and FileNotFoundException when the file is missing.
        /// </summary>
        public static ConversionResult ConvertFromTopas3IniFile(string iniFile)
        {
            if (string.IsNullOrWhiteSpace(iniFile))
            {
                throw new ArgumentException("iniFile can't be null or empty or whitespace.");
            }
            if (!File.Exists(iniFile))
            {
                throw new FileNotFoundException("iniFile not found", iniFile);
            }

            var iniCreator = new Topas3BoardIniFileGenerator();
            string iniText = File.ReadAllText(iniFile);
            GenerateFromINIFileResult readInfo = iniCreator.GenerateConfigInfoFromIniFile(iniText);
            // The INI holds four curve paths that may not exist on this machine; the resolved list
            // replaces them in place, so every later step uses it. TryToLocateRealCurvePaths
            // throws unless exactly four paths were read.
            var curvesToResolve = TryToLocateRealCurvePaths(iniFile, readInfo.CurvesFromOpa);
            readInfo.CurvesFromOpa.Clear();
            readInfo.CurvesFromOpa.AddRange(curvesToResolve);
            // Hardware first: the optical step copies motor titles from it, and both converters
            // below look motors up in hardwareConfig.Motors.
            HardwareConfiguration hardwareConfig = ConvertHardwareConfiguration(readInfo);
            OpticalDevicesConfiguration opticalConf = ConvertOpticalConfiguration(hardwareConfig, readInfo.CurvesFromOpa);
            // The lambdas close over the motor list; ConvertFromUnitsToSteps throws
            // ArgumentException for an unknown motor index, and the extraction uses that to skip
            // such curves.
            SeparationDevicesConfiguration separationConf = MoveSomeStuffToSeparationConfiguration(opticalConf, (motorIndex, position) => ConvertFromUnitsToSteps(motorIndex, position, hardwareConfig.Motors));
            // Names are derived while separation points still carry their original wavelength
            // ranges and duplicates; ModifySeparationRanges runs afterwards.
            var gratingNamedPositions = ExtractNamedPositions(separationConf, opticalConf, (motorIndex, position) => ConvertFromUnitsToSteps(motorIndex, position, hardwareConfig.Motors),
                motorIndex => GetStandardMotorName(motorIndex, hardwareConfig.Motors));
            ModifySeparationRanges(separationConf);
            // Keys come only from separation curves, which hold only motors whose index passed the
            // converter check, so First finds a motor for each key.
            foreach (KeyValuePair<int, List<NamedMotorPosition>> kvp in gratingNamedPositions)
            {
                MotorConfiguration motor = hardwareConfig.Motors.First(x => x.Index == kvp.Key);
                motor.NamedPositions = kvp.Value;
            }

            // Only curves left in the optical configuration are simplified; the ones moved to
            // separation are already gone from it.
            foreach (var curve in opticalConf.AllInteractions.SelectMany(x => x.MotorPositionCurves))
            {
                curve.MaybeSimplifyPointsCurve(true);
            }

            var actualMotorPositions = new SavedMotorPosition();
            // Indexer assignment means a repeated motor index keeps its last value.
            foreach (KeyValuePair<int, int> kvp in readInfo.ActualPositions)
            {
                actualMotorPositions.MotorPositions[kvp.Key] = kvp.Value;
            }

            return new ConversionResult()
            {
                HardwareConfiguration = hardwareConfig,
                OpticalDevicesConfiguration = opticalConf,
                SeparationDevicesConfiguration = separationConf,
                SerialNumber = readInfo.BoardConfiguration.Address,
                ActualMotorPositions = actualMotorPositions
            };
        }

        /// <summary>
        /// Works in two passes over every separation motor curve. The first pass closes gaps
        /// between ranges of the same interaction type. The second deletes points whose JSON form
        /// is identical, keeping the first of each set; the JSON form includes the range, position,
        /// interaction type and named position.
        /// </summary>
        private static void ModifySeparationRanges(SeparationDevicesConfiguration conf)
        {
            foreach (var device in conf.AllMotorCurves)
            {
                foreach (var grouping in device.Points.GroupBy(x => x.InteractionType))
                {
                    ModifyRangeEndpoints(grouping);
                }
            }

            //remove repeated positions
            foreach (var device in conf.AllMotorCurves)
            {
                // GroupBy buffers every point before the first group is yielded, so removing from
                // device.Points inside the loop does not disturb this enumeration.
                foreach (var group in device.Points.GroupBy(x => JsonConvert.SerializeObject(x)).Where(x => x.Count() > 1))
                {
                    foreach (var point in group.Skip(1))
                    {
                        device.Points.Remove(point);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the gaps between neighbouring wavelength ranges of one interaction: where one range ends
        /// before the next begins, both meet half way, so every wavelength between them has a position.
        /// </summary>
        private static void ModifyRangeEndpoints(IEnumerable<SeparationCurveMotorPoint> points)
        {
            // Sorted by range start. Example: 400–500 and 520–600 become 400–510 and 510–600,
            // while overlapping or touching ranges stay as they are.
            var sorted = points.OrderBy(x => x.Input.From).ToList();
            for (int i = 1; i < sorted.Count; i++)
            {
                DoubleRange previous = sorted[i - 1].Input, next = sorted[i].Input;
                if (previous.To < next.From)
                {
                    double middle = (previous.To + next.From) / 2;
                    previous.To = middle;
                    next.From = middle;
                }
            }
        }

        /// <summary>
        /// Returns a new list and never changes the given one. If the INI is missing, or any listed
        /// path exists, the original paths are returned. Otherwise each file name is looked up in
        /// the INI's folder. Those folder paths are returned as soon as one of them exists; if none
        /// does, the originals come back.
        /// </summary>
        private static List<string> TryToLocateRealCurvePaths(string iniFile, List<string> absolutePathCurves)
        {
            if (string.IsNullOrEmpty(iniFile))
            {
                throw new ArgumentException(nameof(iniFile) + " is null or empty.", nameof(iniFile));
            }

            // The conversion expects one curve slot per stage, four in total.
            if (absolutePathCurves == null || absolutePathCurves.Count != 4)
            {
                throw new ArgumentException(nameof(absolutePathCurves) + " is null or count !=4.", nameof(absolutePathCurves));
            }

            var paths = new List<string>();
            paths.AddRange(absolutePathCurves);
            if (!File.Exists(iniFile))
            {
                return paths;
            }

            bool areAllCurvesInIniFound = absolutePathCurves.Any(x => File.Exists(x));
            if (areAllCurvesInIniFound)
            {
                return paths;
            }

            // These sequences are lazy; ToList below produces the returned list.
            IEnumerable<string> filePaths = absolutePathCurves.Select(x => Path.GetFileName(x));
            var iniDir = Path.GetDirectoryName(iniFile);
            var newPaths = filePaths.Select(x => Path.Combine(iniDir, x));
            bool areAllRealCurvesFound = newPaths.Any(x => File.Exists(x));
            if (areAllRealCurvesFound)
            {
                return newPaths.ToList();
            }
            return paths;
        }

        /// <summary>
        /// Wraps the INI's motor list and its single board in a configuration tagged as Topas3_V0
        /// hardware.
        /// </summary>
        private static HardwareConfiguration ConvertHardwareConfiguration(GenerateFromINIFileResult topas3IniReadResult)
        {
            var iniCreator = new Topas3BoardIniFileGenerator();

            GenerateFromINIFileResult readInfo = topas3IniReadResult;
            var hardwareConfig = new HardwareConfiguration()
            {
                HardwareType = MotorsHardwareType.Topas3_V0,
            };

            hardwareConfig.Motors.AddRange(readInfo.MotorConfigurations);
            hardwareConfig.MotorBoards.Add(readInfo.BoardConfiguration);
            return hardwareConfig;
        }

        /// <summary>
        /// Parses the curve at each slot i, but keeps it only when 3 minus its stageIndex equals i.
        /// Example: slot 0 accepts only a curve with stageIndex 3. Blank or missing paths, and
        /// curves filed in the wrong slot, are skipped, so fewer than four devices can result.
        /// </summary>
        private static OpticalDevicesConfiguration ConvertOpticalConfiguration(HardwareConfiguration hardwareConfiguration, List<string> curveFilePaths)
        {
            var opticalConf = new OpticalDevicesConfiguration();
            for (int i = 0; i < curveFilePaths.Count; i++)
            {
                string filePath = curveFilePaths[i];
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    Topas3Curve oldCurve = Topas3Curve.Parse(filePath);
                    var index = 3 - oldCurve.stageIndex;
                    if (index != i)
                    {
                        continue;
                    }

                    OpticalDevice newCurve = ConvertTopas3Curve(oldCurve, i);
                    foreach (Interaction interaction in newCurve.Interactions)
                    {
                        foreach (var curve in interaction.MotorPositionCurves)
                        {
                            // Title stays null when no configured motor has the curve's index;
                            // FindStuffToRemoveFromOpticalConf treats a null title as not a delay
                            // motor.
                            curve.MotorTitle = hardwareConfiguration.Motors.FirstOrDefault(x => x.Index == curve.MotorIndex)?.Title;
                        }
                    }

                    opticalConf.OpticalDevices.Add(newCurve);
                }
            }

            // Neutral positions, converted from steps to units, are attached to the first device
            // only; ExtractNamedPositions reads them from the same place.
            var device = opticalConf.OpticalDevices.FirstOrDefault();
            //Add neutral positions;
            if (device != null)
            {
                // foreach casts each motor to Topas3MotorConfiguration, so the list is expected to
                // hold only that type.
                foreach (Topas3MotorConfiguration mConf in hardwareConfiguration.Motors)
                {
                    if (mConf.UseNeutralPosition)
                    {
                        var position = CommonMotorClientBase.ConvertStepsToUnitsNoRangeCheck(mConf.Affix, mConf.Factor, mConf.StepDivision, mConf.NeutralPosition);
                        device.NeutralPositions.Add(new NeutralPosition() { MotorIndex = mConf.Index, MotorTitle = mConf.Title, Position = position });
                    }
                }
            }

            // Grating steps are added before pruning; the points they add keep a grating curve
            // from looking proportional, so it survives RemoveMeaninglessPointsFromCurve.
            ModifyGratingPositionsInCurve(hardwareConfiguration, opticalConf);
            RemoveMeaninglessPoints(opticalConf);
            return opticalConf;
        }

        /// <summary>
        /// Converts one curve file on its own, placed by its stage index. Unlike the INI path, it
        /// adds no motor titles, neutral positions or grating steps. It only prunes proportional or
        /// single-input curves.
        /// </summary>
        public static OpticalDevice ConvertSingleCurve(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException(nameof(filePath) + " is null or empty.", nameof(filePath));
            }

            Topas3Curve oldCurve = Topas3Curve.Parse(filePath);
            OpticalDevice newCurve = ConvertTopas3Curve(oldCurve, 3 - oldCurve.stageIndex);
            foreach (Interaction interaction in newCurve.Interactions)
            {
                RemoveMeaninglessPointsFromCurve(interaction.InputPoints);
                interaction.MotorPositionCurves.ForEach(x => RemoveMeaninglessPointsFromCurve(x.Points));
            }

            return newCurve;
        }

        /// <summary>
        /// Casting to int truncates toward zero, so 12.9 steps becomes 12. Throws ArgumentException
        /// when the index is unknown, and the removal search relies on that.
        /// </summary>
        private static int ConvertFromUnitsToSteps(int motorIndex, double units, List<MotorConfiguration> motors)
        {
            var motor = motors.FirstOrDefault(x => x.Index == motorIndex);
            if (motor == null)
            {
                throw new ArgumentException("Motor with index " + motorIndex + " does not exist.");
            }

            return (int)CommonMotorClientBase.ConvertUnitsToStepsNoRangeCheck(motor.Affix, motor.Factor, motor.StepDivision, units);
        }

        /// <summary>
        /// Produces the motor name used for naming lookups: spaces, hyphens and underscores are
        /// dropped and the result is upper-cased. Example: "Grating - 1" becomes "GRATING1". Throws
        /// for an unknown index.
        /// </summary>
        private static string GetStandardMotorName(int motorIndex, List<MotorConfiguration> motors)
        {
            var motor = motors.FirstOrDefault(x => x.Index == motorIndex);
            if (motor == null)
            {
                throw new ArgumentException("Motor with index " + motorIndex + " does not exist.");
            }

            return motor.Title.Replace(" ", "").Replace("-", "").Replace("_", "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Runs only when exactly one motor title contains GRATING. Each grating curve with more
        /// than two points is judged rising when its rising steps, with outputs ordered by input,
        /// exceed half the point count. Each point that reverses that trend against its predecessor
        /// in stored order gets an extra point 0.001 before its input. That point extrapolates the
        /// line through the two points before it, which makes the jump a near-vertical step.
        /// </summary>
        private static void ModifyGratingPositionsInCurve(HardwareConfiguration hardwareConfiguration, OpticalDevicesConfiguration conf)
        {
            var gratingMotors = hardwareConfiguration.Motors.Where(x => x.Title.ToUpperInvariant().Contains("GRATING")).ToList();
            if (gratingMotors.Count != 1)
            {
                return;
            }

            int index = gratingMotors.Single().Index;
            var gratingMotorCurves = conf.AllInteractions.SelectMany(x => x.MotorPositionCurves.Where(y => y.MotorIndex == index && y.Points.Count > 2));
            foreach (var motorCurve in gratingMotorCurves)
            {
                // Example: outputs 10, 20, 30, 40, 5 at inputs 1–5 give 3 rising steps; 3 > 5/2
                // (integer division gives 2), so the curve grows.
                List<double> outputs = motorCurve.Points.OrderBy(y => y.Input).ThenBy(x => x.Output).Select(x => x.Output).ToList();
                int risingSteps = 0;
                for (int i = 1; i < outputs.Count; i++)
                {
                    if (outputs[i] - outputs[i - 1] > 0)
                    {
                        risingSteps++;
                    }
                }

                var grows = risingSteps > outputs.Count / 2;
                List<CurvePoint> addList = new List<CurvePoint>();
                // Starting from the first point's own output means the first point never counts as
                // a reversal.
                var lastOutput = motorCurve.Points.First().Output;
                foreach (var point in motorCurve.Points)
                {
                    if ((point.Output < lastOutput & grows) || (point.Output > lastOutput & !grows))
                    {
                        var ind = motorCurve.Points.IndexOf(point);
                        double newInput = point.Input - 0.001;
                        // Extrapolation needs two earlier points, so reversals at index 0 or 1 get
                        // no extra point.
                        if (ind < 2)
                        {
                            continue;
                        }

                        // In the example, the point at input 5 falls from 40 to 5, so the new
                        // input is 4.999 and the new output is 40 + (4.999 − 4) / (4 − 3) × (40 −
                        // 30) = 49.99.
                        var newOutput = motorCurve.Points[ind - 1].Output + (newInput - motorCurve.Points[ind - 1].Input) /
                            (motorCurve.Points[ind - 1].Input - motorCurve.Points[ind - 2].Input) *
                            (motorCurve.Points[ind - 1].Output - motorCurve.Points[ind - 2].Output);

                        var newPoint = new CurvePoint(newOutput, newInput, CurveFunction.Linear);
                        addList.Add(newPoint);
                    }

                    lastOutput = point.Output;
                }
                // New points are inserted only after the scan, so Points is not changed while it
                // is being enumerated.
                foreach (var point in addList)
                {
                    // The new point is inserted right after the last point with a smaller
                    // input. Last throws if no such point exists.
                    var insertID = motorCurve.Points.IndexOf(motorCurve.Points.Last(p => p.Input < point.Input));
                    motorCurve.Points.Insert(insertID + 1, point);
                }
            }
        }

        /// <summary>
        /// Prunes the input-wavelength curve and every motor curve of every interaction.
        /// </summary>
        private static void RemoveMeaninglessPoints(OpticalDevicesConfiguration conf)
        {
            foreach (Interaction interaction in conf.AllInteractions)
            {
                RemoveMeaninglessPointsFromCurve(interaction.InputPoints);
                interaction.MotorPositionCurves.ForEach(x => RemoveMeaninglessPointsFromCurve(x.Points));
            }
        }

        /// <summary>
        /// Keeps only the first and last points when all inputs are equal, or when every
        /// input/output ratio lies within 0.05 percent of the others (max/min in [1, 1.0005)).
        /// Example: inputs 400, 500, 600 with outputs 800, 1000, 1200 all give a ratio of 0.5, so
        /// the middle point goes. Curves with fewer than three points are left unchanged.
        /// </summary>
        private static void RemoveMeaninglessPointsFromCurve(FullyObservableCollection<CurvePoint> points)
        {
            if (points.Count < 3)
            {
                return;
            }

            bool removalByPositionsPerfomed = false;
            bool computedRemoval = points.DistinctBy(x => x.Input).Count() == 1;
            if (!computedRemoval)
            {
                List<double> scaleRanges = points.Select(x => x.Input / x.Output).ToList();
                double bigScale = scaleRanges.Max();
                double smallScale = scaleRanges.Min();
                removalByPositionsPerfomed = (bigScale / smallScale) < 1.0005 && bigScale / smallScale >= 1;
            }

            if (computedRemoval || removalByPositionsPerfomed)
            {
                // Removing from the end backwards keeps the remaining indexes valid and spares the
                // last point.
                for (int i = points.Count - 2; i >= 1; i--)
                {
                    points.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Finds constant or stepwise motor segments, merges positions that lie close together per
        /// motor, then moves those segments into a new separation configuration.
        /// </summary>
        private static SeparationDevicesConfiguration MoveSomeStuffToSeparationConfiguration(OpticalDevicesConfiguration conf, Func<int, double, int> positionConverter)
        {
            var toRemove = FindStuffToRemoveFromOpticalConf(conf, positionConverter);
            toRemove = RemovePositionDuplicates(toRemove);
            return RemoveFromOpticalAndCreateSeparation(conf, toRemove);
        }

        /// <summary>
        /// Per motor, entries within 32 steps of a group's first position merge, and each takes the
        /// group average truncated to int. Example: positions 0, 30, 60 give groups {0, 30} and
        /// {60}. GroupBy judges 60 against the first key 0, not against 30, so the members become
        /// 15, 15 and 60.
        /// </summary>
        private static List<MotorCurveRemovalInfo> RemovePositionDuplicates(List<MotorCurveRemovalInfo> input)
        {
            return input.GroupBy(x => x.MotorIndex).ToList().Select(x => x.ToList().GroupBy(y => y.Position, new IntComparer(32)))
                .ToList().Select(x => x.Select(y => y.Select(z => new MotorCurveRemovalInfo(
                    z.MotorIndex,
                    z.Interaction,
                    z.WavelengthRange.From,
                    z.WavelengthRange.To,
                    (int)y.Average(a => a.Position))))
            ).SelectMany(x => x).SelectMany(x => x.ToList()).ToList();
        }

        /// <summary>
        /// One piece of a motor curve to move: the motor, the interaction type, the wavelength span
        /// and the step position used for it.
        /// </summary>
        private class MotorCurveRemovalInfo
        {
            public int MotorIndex { get; }
            public string Interaction { get; }
            public DoubleRange WavelengthRange { get; set; } = new DoubleRange();
            public int Position { get; }

            public MotorCurveRemovalInfo(int motorIndex, string interaction, double fromWavelength, double toWavelength, int position)
            {
                this.MotorIndex = motorIndex;
                this.Interaction = interaction;
                this.WavelengthRange = new DoubleRange(fromWavelength, toWavelength);
                this.Position = position;
            }

            public override string ToString()
            {
                return this.Interaction + " " + this.MotorIndex + " " + this.WavelengthRange.ToString();
            }
        }

        /// <summary>
        /// Treats ints within MaxDiff of each other as equal. This is not transitive, and the
        /// constant hash code sends every value to one bucket, so grouping and distinct operations
        /// decide purely by Equals against the keys already kept.
        /// </summary>
        private class IntComparer : IEqualityComparer<int>
        {
            private int MaxDiff { get; }
            public IntComparer(int maxDiff)
            {
                this.MaxDiff = maxDiff;
            }

            public bool Equals(int x, int y)
            {
                return Math.Abs(x - y) <= this.MaxDiff;
            }

            public int GetHashCode(int obj)
            {
                return 0;
            }
        }

        /// <summary>
        /// Curves are moved whole or not at all. One constant position covers the curve's full
        /// input range. A curve can also split into at most five adjacent bands, each of at least
        /// two points, with no input gap over 1.1 between bands. Step positions count as equal
        /// within 8 steps after the curve offset is added.
        /// </summary>
        private static List<MotorCurveRemovalInfo> FindStuffToRemoveFromOpticalConf(OpticalDevicesConfiguration conf, Func<int, double, int> positionConverter)
        {
            var toRemove = new List<MotorCurveRemovalInfo>();
            foreach (Interaction inter in conf.AllInteractions)
            {
                foreach (MotorPositionCurve curve in inter.MotorPositionCurves)
                {
                    // Collected per curve and added at the end, so a curve rejected midway
                    // contributes nothing.
                    List<MotorCurveRemovalInfo> motorToRemove = new List<MotorCurveRemovalInfo>();
                    try
                    {
                        // Only the exception matters: the result is discarded, and an unknown
                        // motor index makes the curve skip.
                        var test = positionConverter(curve.MotorIndex, 0);
                    }
                    catch (ArgumentException)
                    {
                        continue; //non existing motor
                    }

                    if (curve.Points.Count == 0)
                    {
                        continue;
                    }

                    // Motors whose title contains DELAY always stay as optical curves.
                    if (!string.IsNullOrWhiteSpace(curve.MotorTitle) && curve.MotorTitle.ToUpperInvariant().Contains("DELAY"))
                    {
                        continue;
                    }

                    // Count 1 means every point's step position is within 8 steps of the first
                    // point's, so the first point's position stands for the whole curve.
                    if (curve.Points.DistinctBy(x => positionConverter(curve.MotorIndex, curve.Offset + x.Output), new IntComparer(8)).Count() == 1)
                    {
                        int newPosition = positionConverter(curve.MotorIndex, curve.Points.First().Output + curve.Offset);
                        MotorCurveRemovalInfo rem = new MotorCurveRemovalInfo(curve.MotorIndex, curve.ParentInteraction.Type,
                            curve.Points.Min(x => x.Input), curve.Points.Max(x => x.Input), newPosition);
                        motorToRemove.Add(rem);
                    }
                    else
                    {
                        // More than half the outputs being distinct means a smoothly varying
                        // curve, not a stepwise one. Example: outputs 1, 1, 1, 5, 5 give 2
                        // distinct, below 2.5, so the curve goes on to banding.
                        if (curve.Points.DistinctBy(x => x.Output).Count() > curve.Points.Count() / 2.0)
                        {
                            continue;
                        }

                        // Adjacent points with equal step positions under the 8-step tolerance
                        // form one band keyed by a step position.
                        var bands = curve.Points.GroupAdjacent(x => positionConverter(curve.MotorIndex, curve.Offset + x.Output), new IntComparer(8)).ToList();

                        if (bands.Count > 5)
                        {
                            continue;
                        }

                        if (bands.Any(x => x.Count() == 1))
                        {
                            continue; //do not remove if there is an outlier
                        }

                        for (int i = 0; i < bands.Count; i++)
                        {
                            var curBand = bands[i];
                            var fromInput = curBand.Min(x => x.Input);
                            // Each band reaches up to where the next band starts, and the last
                            // band ends at its own highest input. Example: outputs 1, 1, 1, 5, 5
                            // at inputs 600–604 give the spans 600–603 and 603–604.
                            double toInput = i + 1 == bands.Count ? bands[i].Max(x => x.Input) : bands[i + 1].Min(x => x.Input);
                            if (i + 1 != bands.Count)
                            {
                                // A gap wider than 1.1 between one band's last input and the next
                                // band's first input leaves the whole curve in the optical
                                // configuration.
                                if (bands[i + 1].Min(x => x.Input) - curBand.Max(x => x.Input) > 1.1)
                                {
                                    motorToRemove.Clear();
                                    break; //else do not remove anything
                                }
                            }

                            MotorCurveRemovalInfo rem = new MotorCurveRemovalInfo(curve.MotorIndex, curve.ParentInteraction.Type,
                                fromInput, toInput, curBand.Key);
                            motorToRemove.Add(rem);
                        }
                    }

                    toRemove.AddRange(motorToRemove);
                }
            }

            return toRemove;
        }

        /// <summary>
        /// Works in two passes so every entry is read before any curve is removed. First
        /// interaction of the matching type is used, searched across all devices. Single throws if
        /// that interaction has no curve, or several curves, for the motor. Separation devices take
        /// the optical device's index, and each entry becomes one point on the motor's separation
        /// curve.
        /// </summary>
        private static SeparationDevicesConfiguration RemoveFromOpticalAndCreateSeparation(OpticalDevicesConfiguration conf, List<MotorCurveRemovalInfo> toRemove)
        {
            var separationConf = new SeparationDevicesConfiguration();
            foreach (var item in toRemove)
            {
                Interaction interaction = conf.AllInteractions.First(x => x.Type == item.Interaction);
                MotorPositionCurve moved = interaction.MotorPositionCurves.Single(x => x.MotorIndex == item.MotorIndex);
                var sepDevice = separationConf.SeparationDevices.FirstOrDefault(x => x.Index == interaction.ParentOpticalDevice.Index);
                if (sepDevice == null)
                {
                    sepDevice = new SeparationDevice() { Index = interaction.ParentOpticalDevice.Index, Title = SeparationDevice.GenerateDefaultNameFromIndex(interaction.ParentOpticalDevice.Index) };
                    separationConf.SeparationDevices.Add(sepDevice);
                }

                var sepMotor = sepDevice.MotorPositionCurves.FirstOrDefault(x => x.Index == item.MotorIndex);
                if (sepMotor == null)
                {
                    sepMotor = new SeparationMotorPositionCurve() { Index = item.MotorIndex, MotorTitle = moved.MotorTitle };
                    sepDevice.MotorPositionCurves.Add(sepMotor);
                }

                var point = new SeparationCurveMotorPoint() { Input = item.WavelengthRange, Output = item.Position, InteractionType = item.Interaction };
                sepMotor.Points.Add(point);
            }

            //remove the stuff from optical config
            foreach (var item in toRemove)
            {
                var inter = conf.AllInteractions.First(x => x.Type == item.Interaction);
                // SingleOrDefault returns null once a curve has been removed for an earlier entry
                // of the same motor and interaction.
                var toRem = inter.MotorPositionCurves.SingleOrDefault(x => x.MotorIndex == item.MotorIndex);
                if (toRem != null)
                {
                    inter.MotorPositionCurves.Remove(toRem);
                }
            }

            foreach (var device in separationConf.SeparationDevices)
            {
                foreach (var curve in device.MotorPositionCurves)
                {
                    // Points are ordered by interaction type, then range start, and written back
                    // into the same collection instance instead of replacing it.
                    List<SeparationCurveMotorPoint> toSort = curve.Points.OrderBy(x => x.InteractionType).ThenBy(x => x.Input.From).ToList();
                    curve.Points.Clear();
                    toSort.ForEach(x => { curve.Points.Add(x); });
                }
            }

            return separationConf;
        }

        /// <summary>
        /// Names every distinct step position of each separation motor. The device type is Topas
        /// when the first Sig input point lies in 700–900, otherwise Orpheus. A resolver name is
        /// used when one exists and is not yet taken. The fallback is "P &lt;steps&gt;", or
        /// "Neutral" when within 3 steps of the motor's neutral position. Each point then gets its
        /// position's name, and one list per motor index is returned.
        /// </summary>
        private static Dictionary<int, List<NamedMotorPosition>> ExtractNamedPositions(SeparationDevicesConfiguration sepConf, OpticalDevicesConfiguration opticalConf, Func<int, double, int> positionConverter, Func<int, string> getMotorName)
        {
            string neutralName = "Neutral";
            var deviceType = DeviceType.Orpheus;
            var sigInteraction = opticalConf.AllInteractions.FirstOrDefault(x => x.Type == InteractionSH.Sig);
            if (sigInteraction != null)
            {
                if (sigInteraction.InputPoints.Count > 0 && new DoubleRange(700, 900).IsValueInRange(sigInteraction.InputPoints.First().Input))
                {
                    deviceType = DeviceType.Topas;
                }
            }

            Dictionary<int, List<NamedMotorPosition>> dict = new Dictionary<int, List<NamedMotorPosition>>();

            var motorIndexes = sepConf.AllMotorCurves.Select(x => x.Index).Distinct().ToList();
            List<NeutralPosition> neutralPositions = new List<NeutralPosition>();
            if (opticalConf.OpticalDevices.Count > 0)
            {
                // Neutral positions live on the first optical device only, matching where
                // ConvertOpticalConfiguration stores them.
                neutralPositions = opticalConf.OpticalDevices.First().NeutralPositions.ToList();
            }

            foreach (var motor in motorIndexes)
            {
                var allPoints = sepConf.AllMotorCurves.Where(x => x.Index == motor).SelectMany(x => x.Points).ToList();
                var groupedPoints = allPoints.GroupBy(x => x.Output);
                var sameMotorNeutralPos = neutralPositions.FirstOrDefault(x => x.MotorIndex == motor);
                List<NamedMotorPosition> resultingMotorNamedPositions = new List<NamedMotorPosition>();
                foreach (var grouping in groupedPoints)
                {
                    string name = "P " + grouping.Key;
                    WSNamingDataInput input = new WSNamingDataInput(grouping.ToList(), getMotorName(motor), deviceType);

                    WSNamingEntry namingResult = NamedMotorPositionResolver.ResolveName(input);
                    if (sameMotorNeutralPos != null)
                    {
                        // Neutral positions are in units and are converted to steps first;
                        // |difference| < 3 only changes the fallback name, so a free resolver name
                        // still wins.
                        if (Math.Abs(positionConverter(motor, sameMotorNeutralPos.Position) - grouping.Key) < 3)
                        {
                            name = neutralName;
                        }
                    }

                    if (resultingMotorNamedPositions.Any(x => x.Position == grouping.Key))
                    {
                        continue;
                    }

                    // A resolver long name already given to another position of this motor falls
                    // back to the generic name, keeping names unique.
                    if (namingResult == null || resultingMotorNamedPositions.Any(x => x.Name == namingResult.LongName))
                    {
                        resultingMotorNamedPositions.Add(new NamedMotorPosition()
                        {
                            Position = grouping.Key,
                            Name = name,
                            ShortName = name
                        });
                    }
                    else
                    {
                        resultingMotorNamedPositions.Add(new NamedMotorPosition()
                        {
                            Position = grouping.Key,
                            Name = namingResult.LongName,
                            ShortName = namingResult.ShortName
                        });
                    }
                }

                if (sameMotorNeutralPos != null)
                {
                    // The neutral position is appended when no entry is named Neutral and none
                    // sits exactly at its step position.
                    if (!resultingMotorNamedPositions.Any(x => x.Name == neutralName || positionConverter(motor, sameMotorNeutralPos.Position) == x.Position))
                    {
                        resultingMotorNamedPositions.Add(new NamedMotorPosition() { Position = positionConverter(motor, sameMotorNeutralPos.Position), Name = neutralName, ShortName = neutralName });
                    }
                }

                resultingMotorNamedPositions = resultingMotorNamedPositions.OrderBy(x => x.Name, new NamedMotorPositionResolver.WSNameOrderer()).ToList();
                foreach (var curve in sepConf.AllMotorCurves.Where(x => x.Index == motor))
                {
                    foreach (var point in curve.Points)
                    {
                        // Every point's output is one of the grouped keys, so exactly one named
                        // position matches it.
                        var found = resultingMotorNamedPositions.Single(x => x.Position == point.Output);
                        point.NamedPosition = found.Name;
                    }
                }

                // Each motor's names and positions are asserted unique.
                Trace.Assert(resultingMotorNamedPositions.GroupBy(x => x.Name).Any(x => x.Count() > 1) == false);
                Trace.Assert(resultingMotorNamedPositions.GroupBy(x => x.Position).Any(x => x.Count() > 1) == false);
                dict[motor] = resultingMotorNamedPositions;
            }

            return dict;
        }

        #region helper methods

        /// <summary>
        /// Shifts every motor index up by one, in place on the parsed curve's array, so converting
        /// the same Topas3Curve object twice shifts it twice. Only interactions whose name splits
        /// into exactly four parts are converted.
        /// </summary>
        private static OpticalDevice ConvertTopas3Curve(Topas3Curve oldCurve, int index)
        {
            for (int i = 0; i < oldCurve.MotorIndexes.Length; i++)
            {
                oldCurve.MotorIndexes[i]++;
            }
            OpticalDevice newDevice = new OpticalDevice()
            {
                Index = index,
                Title = OpticalDevice.GenerateDefaultNameFromIndex(index)
            };
            foreach (var oldInteraction in oldCurve.Interactions.Where(x => InteractionSH.SplitFullInteraction(x.InteractionName).Count == 4))
            {
                var newInteraction = ConvertTopas3Interaction(oldInteraction, oldCurve.MotorIndexes.ToList());
                newDevice.Interactions.Add(newInteraction);
            }
            return newDevice;
        }

        /// <summary>
        /// Creates one motor curve per motor index, with the offset at the same slot; Offsets and
        /// each point's Positions must not be longer than motorIndexes. The input curve maps output
        /// wavelength to input wavelength, and each motor curve maps output wavelength to position.
        /// </summary>
        private static Interaction ConvertTopas3Interaction(Topas3CurveInteraction oldInteraction, List<int> motorIndexes)
        {
            Interaction newInteraction = new Interaction();
            int deviceIndex = InteractionSH.CalculateDeviceIndex(oldInteraction.InteractionName);
            string shortName = InteractionSH.ShrinkOrExtendForSpecificDevice(oldInteraction.InteractionName, deviceIndex);
            newInteraction.Type = shortName;
            for (int i = 0; i < motorIndexes.Count; i++)
            {
                var newMotorCurve = new MotorPositionCurve()
                {
                    MotorIndex = motorIndexes[i],
                    ConflictOption = PositionConflictOption.Overwrite,
                    Offset = oldInteraction.Offsets[i]
                };
                newInteraction.MotorPositionCurves.Add(newMotorCurve);
            }

            double lastInput = double.NegativeInfinity;
            foreach (Topas3CurvePoint oldPoint in oldInteraction.Points)
            {
                // Keeps only points whose output wavelength strictly exceeds the last kept one.
                // Example: 500, 510, 505, 520 keeps 500, 510 and 520, so every curve is increasing
                // in its input.
                if (oldPoint.OutputWavelength > lastInput)
                {
                    lastInput = oldPoint.OutputWavelength;
                    newInteraction.InputPoints.Add(new CurvePoint(oldPoint.OutputWavelength, oldPoint.InputWavelength, CurveFunction.Linear));
                    var motorCurves = newInteraction.MotorPositionCurves;
                    for (int i = 0; i < oldPoint.Positions.Length; i++)
                    {
                        motorCurves[i].Points.Add(new CurvePoint(oldPoint.Positions[i], oldPoint.OutputWavelength, CurveFunction.Linear));
                    }
                }
            }

            return newInteraction;
        }
        #endregion
    }
}
