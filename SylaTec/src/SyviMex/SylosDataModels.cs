/*
 * Defines time-stamped records (bookmarks, PNG files, measurement files and grid measurements)
 * that all implement IHaveTime, so compareByTime can order them together. MeasurementFile and
 * Measurement4D are MessagePack-serializable, with Measurement4D adding a 2-D data grid and axis
 * step sizes.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace SyviMex
{
    public class sylosBookmark : IHaveTime
    {
        public DateTime time { get; set; }
        public string message { get; set; }
        public string source { get; set; }
        public sylosBookmark(DateTime time, string source, string message)
        {
            this.time = time;
            this.message = message;
            this.source = source;
        }
    }

    public class sylosPngFile : IHaveTime
    {
        public sylosPngFile(DateTime time)
        {
            this.time = time;
        }
        public string filePath { get; set; }
        public DateTime time { get; set; }

    }

    [MessagePackObject]
    public class MeasurementFile : IHaveTime
    {
        public MeasurementFile() { }
        public MeasurementFile(DateTime time)
        {
            Time = time;
        }

        [Key(2)]
        public string FilePath { get; set; }
        [Key(1)]
        public DateTime Time { get; set; }

        /// <summary>
        /// Explicit implementation, so the lowercase time is reachable only through IHaveTime and
        /// is read-only there.
        /// </summary>
        DateTime IHaveTime.time { get => Time; }
    }

    [MessagePackObject]
    public class Measurement4D : MeasurementFile
    {
        /// <summary>
        /// Keys 10–13 stay clear of the base class keys 1 and 2, which serialize in the same
        /// object.
        /// </summary>
        [Key(10)]
        public Double[,] Data { get; set; } = new double[0, 0];
        [Key(11)]
        public double XStep { get; set; } = 1;
        [Key(12)]
        public double YStep { get; set; } = 1;
        [Key(13)]
        public bool IsXYAxisUniform { get; set; } = true;

        public Measurement4D(DateTime time) : base(time) { }
        public Measurement4D() : base() { }

        [IgnoreMember]
        public bool IsValid { get { return Data != null && Data.GetLength(0) > 0 && Data.GetLength(1) > 0; } }
    }

    public class compareByTime : IComparer<IHaveTime>
    {
        /// <summary>
        /// Orders by raw Ticks and ignores DateTimeKind. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public int Compare(IHaveTime a, IHaveTime b)
        {
            if (a.time.Ticks == b.time.Ticks)
            {
                return 0;
            }
            else
            {
                if (a.time.Ticks < b.time.Ticks)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }
    }

    public interface IHaveTime
    {
        DateTime time { get; }
    }

}
