/*
 * Pins down the results of the numeric, statistics, parser, CRC and byte-conversion helpers with
 * small hand-checked inputs. Each assert fixes one binning rule, edge rule, normalisation or check
 * value, so a change in any helper's behaviour shows up here as a changed number.
 */
using System;
using System.Text;
using EvmeVia.Software;
using Xunit;

namespace Mint.Tests.EvmeViaSoftware
{
    public class SoftwareToolsTests
    {
        [Fact]
        public void HistogramAndInterpolationFollowTheirBinningRules()
        {
            // The decimal overload stops before the end value of 2.5, which gives the five edges
            // from 0 to 2.
            double[] edges = NumericTools.GenerateLinearSpace(0m, 0.5m, 2.5m);
            NumericTools.GenerateUniformHistogram(new[] { 0.2, 0.5, 1.9, 3.0 }, edges, out int[] upper);
            NumericTools.GenerateUniformHistogram(new[] { 0.2, 0.5, 1.9, 3.0 }, edges, out int[] lower, NumericTools.HistogramInclusion.Lower);

            Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2 }, edges);
            // With upper inclusion, 0.2 and 0.5 both fall in the bin ending at 0.5, and 1.9 falls
            // in the bin ending at 2. With lower inclusion, 0.5 moves up into the next bin and 1.9
            // lands in the bin starting at 1.5. The value 3.0 is counted in neither histogram.
            Assert.Equal(new[] { 0, 2, 0, 0, 1 }, upper);
            Assert.Equal(new[] { 1, 1, 0, 1, 0 }, lower);
            // In double arithmetic, a range of 0 to 0.3 in steps of 0.1 yields only two points.
            Assert.Equal(2, NumericTools.GenerateLinearSpace(0, 0.1, 0.3).Length);
            // 1.5 lies halfway between the points (1, 10) and (2, 40), so the result is 10 + 0.5 ×
            // 30 = 25. Any x past the last point, such as 2.5, gives NaN.
            Assert.Equal(25, NumericTools.InterpolateLinear(new double[] { 0, 1, 2 }, new double[] { 0, 10, 40 }, 1.5));
            Assert.True(double.IsNaN(NumericTools.InterpolateLinear(new double[] { 0, 1, 2 }, new double[] { 0, 10, 40 }, 2.5)));
        }

        [Fact]
        public void FiltersHandleTheEdges()
        {
            NumericTools.MedianFilter(new double[] { 1, 9, 2, 3, 4 }, out double[] median, 3);
            NumericTools.RuningAverageFilter(new double[] { 1, 2, 3, 4 }, out double[] average, 2);

            // The edge values 1 and 4 are kept as they are, and the middle values are the medians
            // of 1,9,2 then 9,2,3 then 2,3,4, which are 2, 3 and 3. Each running average takes a
            // value and the one after it, so the last value has only itself and stays 4.
            Assert.Equal(new double[] { 1, 2, 3, 3, 4 }, median);
            Assert.Equal(new[] { 1.5, 2.5, 3.5, 4 }, average);
            // The bounds may be given in either order. In strict mode an endpoint is not counted
            // as between them.
            Assert.True(NumericTools.IsBetween(5, 10, 0));
            Assert.False(NumericTools.IsBetween(10, 0, 10, strict: true));
        }

        [Fact]
        public void StatisticsSortPercentilesAndNrmsd()
        {
            double[] data = { 1, 2, 1, 3, 2, 1 };
            // The data sorts to 1,1,1,2,2,3, and the 0, 0.5 and 0.9 percentiles of that are 1, 2
            // and 3.
            Assert.Equal(new double[] { 1, 2, 3 }, StatisticsTools.GetPercentiles(new[] { 0, 0.5, 0.9 }, data));
            StatisticsTools.quickSort(data, 0, data.Length - 1);
            Assert.Equal(new double[] { 1, 1, 1, 2, 2, 3 }, data);

            // In both cases the RMSD is 2. Dividing by the mean of the first series (50) gives 4%,
            // and dividing by its range (4) gives 50%.
            Assert.Equal(4, StatisticsTools.GetNRMSD(new double[] { 50, 50 }, new double[] { 48, 52 }, StatisticsTools.NRMSDNormalizationMode.MeanFirst), 9);
            Assert.Equal(50, StatisticsTools.GetNRMSD(new double[] { 0, 4 }, new double[] { 2, 2 }, StatisticsTools.NRMSDNormalizationMode.GapFirst), 9);
            // The two series must have the same length, or an ArgumentException is thrown.
            Assert.Throws<ArgumentException>(() => StatisticsTools.GetNRMSD(new double[] { 1 }, new double[] { 1, 2 }, StatisticsTools.NRMSDNormalizationMode.None));
        }

        [Fact]
        public void BooleanParserEvaluatesNotBracketsAndPrecedence()
        {
            var parser = new StringBooleanParser();
            // Keywords are accepted in any letter case, and NOT applies to the operand that
            // follows it.
            Assert.True(parser.Parse("not false and (TRUE or FALSE)"));
            Assert.True(parser.Parse("TRUE AND FALSE OR TRUE"));
            Assert.False(parser.Parse("TRUE AND (FALSE OR NOT TRUE)"));
            // An empty expression returns ReturnOnEmptyString, which is true unless it is changed.
            Assert.True(parser.Parse(""));
            parser.ReturnOnEmptyString = false;
            Assert.False(parser.Parse(""));
        }

        [Fact]
        public void BooleanParserRejectsGarbageAndBadStructure()
        {
            var parser = new StringBooleanParser();
            Assert.False(parser.IsExpressionValid("TRUE AND MAYBE"));
            // Parse throws a plain Exception for an unknown word, while TryParse returns false and
            // leaves the result false.
            Assert.Throws<Exception>(() => parser.Parse("TRUE AND MAYBE"));
            foreach (var bad in new[] { "TRUE TRUE", "(TRUE AND FALSE", "TRUE AND" })
            {
                Assert.False(parser.TryParse(bad, out bool result), bad);
                Assert.False(result);
            }
        }

        [Fact]
        public void CrcOfKnownFramesAndCheckStrings()
        {
            byte[] frame = { 0x06, 0x01, 0x00, 0xAA, 0x11, 0x22, 0x33, 0x44 };
            // The check byte is written into frame[3], replacing the 0xAA that was there.
            BinaryTools.PrepareCyvotraCanFrame(frame);
            Assert.Equal(0x58, frame[3]);
            byte smbus = 0;
            foreach (byte b in Encoding.ASCII.GetBytes("123456789"))
            {
                smbus = BinaryTools.IterateCrc8Byte(smbus, b);
            }
            // 0xF4 is the CRC-8/SMBus check value for "123456789", built here one byte at a time.
            Assert.Equal(0xF4, smbus);

            Assert.Equal(0xF7, Converters.GetCrc8(Encoding.ASCII.GetBytes("123456789"), 9));
            // The length argument limits the CRC to the first two bytes, so the trailing 0x92 is
            // not included in the sum.
            Assert.Equal(0x92, Converters.GetCrc8(new byte[] { 0xBE, 0xEF, 0x92 }, 2));
            // The bytes are read little-endian: 1 + 2 × 256 = 513.
            Assert.Equal(513, Converters.BytesArrayToInt(new byte[] { 1, 2 }));
        }
    }
}
