/*
 * Builds a dataLogger that writes date-and-time-named files in the given folder and averages each
 * logged parameter over the given time window before each output row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using static Utils.FileSystemHelpers;

namespace DataLogViewer
{
    public class AveragingDataLogger: dataLogger
    {
		public AveragingDataLogger(string folder, string description, string deviceIdentification, TimeSpan averageFor, List<string> namesOfParametersToLog):base(new DateTimeFileNameGenerator() { RootFolder= folder, Description= description, ID= deviceIdentification}, new AveragingDataTransformer() { TransformationTimeWindow= averageFor}, namesOfParametersToLog)
        {

        }
    }
}
