/*
 * Models upload settings as a system → device → channel tree, where each node carries include,
 * date-filter and decimation transforms. GenerateDefault mirrors a SystemInfo inventory into that
 * tree. Only the root's include transform starts enabled. Patch copies transforms from a matching
 * node of another tree, then recurses into children matched by device string or channel name.
 * Nodes with no counterpart keep their own settings, and extra nodes in the patch are ignored. The
 * file also defines job records, the remote path builder and the storage interface used for
 * transfers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace SylaTec
{
    [MessagePackObject]
    public class ChannelInfo
    {
        [Key(1)]
        public string Name { get; set; }
        [Key(2)]
        public string Device { get; set; }

        [Key(3)]
        public int Dimensions { get; set; }

        [Key(4)]
        public double NativeLogPeriodMs { get; set; }
    }
    public class DeviceInfo
    {
        public string Device { get; set; }
        public double CommonNativeLogPeriodMs { get; set; }

        public List<ChannelInfo> Files { get; set; } = new List<ChannelInfo>();
        public DeviceInfo(string device)
        {
            Device = device;
        }
        public DeviceInfo()
        {
        }
    }
    public class SystemInfo
    {
        public string ID { get; set; } = "";
        public List<DeviceInfo> Devices { get; set; } = new List<DeviceInfo>();
    }
}
namespace SylaTec
{
    [MessagePackObject]
    public class ChannelSyncInfo : SyncInfoBase
    {
        [Key(100)]
        public ChannelInfo Target { get; set; } = new ChannelInfo();

        /// <summary>
        /// The given ChannelInfo becomes Target by reference, so later edits to d show through the
        /// sync info.
        /// </summary>
        internal static ChannelSyncInfo GenerateDefault(ChannelInfo d)
        {
            return new ChannelSyncInfo() { Target = d };
        }

        /// <summary>
        /// Applies only when name, device and dimensions all match. A mismatch returns silently
        /// with nothing changed.
        /// </summary>
        public void Patch(ChannelSyncInfo patch)
        {
            if (Target.Name != patch.Target.Name) { return; }
            if (Target.Device != patch.Target.Device) { return; }
            if (Target.Dimensions != patch.Target.Dimensions) { return; }
            base.Patch(patch);
        }
    }
    public class DeviceSyncInfo : SyncInfoBase
    {
        public string Target { get; set; }
        public List<ChannelSyncInfo> Files { get; set; } = new List<ChannelSyncInfo>();

        public static DeviceSyncInfo GenerateDefault(DeviceInfo target)
        {
            DeviceSyncInfo ret = new DeviceSyncInfo() { Target = target.Device };
            ret.Files.AddRange(target.Files.Select(d => ChannelSyncInfo.GenerateDefault(d)));
            return ret;
        }

        /// <summary>
        /// Patches this device's own transforms, then patches each local channel from the patch
        /// channel that has the same name. Channels present only in the patch are not added.
        /// </summary>
        public void Patch(DeviceSyncInfo patch)
        {
            if (Target != patch.Target) { return; }
            base.Patch(patch);
            foreach (ChannelSyncInfo f in Files)
            {
                // If the patch holds duplicate names, the first one wins. ChannelSyncInfo.Patch
                // then rechecks device and dimensions.
                ChannelSyncInfo other = patch.Files.FirstOrDefault(d => d.Target.Name == f.Target.Name);
                if (other != null)
                {
                    f.Patch(other);
                }
            }

        }
    }
    public class SystemSyncInfo : SyncInfoBase
    {
        public string Target { get; set; } = "";
        public List<DeviceSyncInfo> Devices { get; set; } = new List<DeviceSyncInfo>();
        public UploadJobInterval Interval { get; set; }

        public static SystemSyncInfo GenerateDefault(SystemInfo info)
        {
            SystemSyncInfo ret = new SystemSyncInfo() { Target = info.ID };
            ret.Devices.AddRange(info.Devices.Select(d => DeviceSyncInfo.GenerateDefault(d)));
            // Device and channel defaults keep IsEnabled and IsExplicit false. Resolve therefore
            // falls back to this root entry unless a lower level is made explicit.
            ret.IncludeTransform.IsEnabled = true;
            return ret;
        }

        public void Patch(SystemSyncInfo patch)
        {
            if (Target != patch.Target) { return; }
            base.Patch(patch);
            foreach (DeviceSyncInfo d in Devices)
            {
                DeviceSyncInfo other = patch.Devices.FirstOrDefault(s => s.Target == d.Target);
                if (other != null)
                {
                    d.Patch(other);
                }
            }
        }
    }
}
namespace SylaTec
{
    public class SyncNowRequest
    {
        public string ID { get; set; } = "";
        public DateTime CreateTimeUTC { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime FinishTimeUTC { get; set; }
        public bool Exists { get; set; } = true;
        public bool IsFinished { get; set; }
        public bool IsStarted { get; set; }
    }

    /// <summary>
    /// Inherits ChannelSyncInfo, so each job carries the channel target and its transforms
    /// alongside upload bookkeeping.
    /// </summary>
    public class FileUploadJob : ChannelSyncInfo
    {
        public bool LocalFileExists { get; set; }
        public string LocalFile { get; set; }
        public DateTime Day { get; set; }
        public string RemoteFile { get; set; }
        public string Fullfills { get; set; }
        public FileUploadResult UploadResult { get; set; } = new FileUploadResult();
        public UploadJobInterval Interval { get; set; }
    }

    public class SyncUpJob
    {
        public int SuccessTransfers { get; set; }
        public long BytesTransfered { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public List<FileUploadJob> Transfers { get; set; } = new List<FileUploadJob>();
    }

    [MessagePackObject]
    public abstract class SyncInfoBase
    {
        [IgnoreMember()]
        [JsonIgnore()]
        public List<SyncTransformBase> Transforms
        {
            get
            {
                // A new list is built on every read, so adding to or removing from it changes
                // nothing. Changing an element's properties still changes the transform it refers
                // to.
                return new List<SyncTransformBase>() { IncludeTransform, DateTransform, DecimateDataTransform };
            }
        }

        [Key(1)]
        public IncludeOrNotTransform IncludeTransform { get; set; } = new IncludeOrNotTransform();
        [Key(2)]
        public FilterByDateTransform DateTransform { get; set; } = new FilterByDateTransform();
        [Key(3)]
        public DecimateDataTransform DecimateDataTransform { get; set; } = new DecimateDataTransform();

        /// <summary>
        /// Assigns references, so afterwards this node and the patch share the same transform
        /// objects, and editing one edits the other.
        /// </summary>
        public void Patch(SyncInfoBase patch)
        {
            IncludeTransform = patch.IncludeTransform;
            DateTransform = patch.DateTransform;
            this.DecimateDataTransform = patch.DecimateDataTransform;
        }
    }

    [MessagePackObject]
    public class IncludeOrNotTransform : SyncTransformBase
    {

    }

    [MessagePackObject]
    public class FilterByDateTransform : SyncTransformBase
    {
        [Key(100)]
        public DateTime From { get; set; } = DateTime.MinValue;
        [Key(101)]
        public DateTime To { get; set; } = DateTime.MaxValue;

    }

    public static class DataPaths
    {
        private static string FileNameFormat
        {
            // Backslash-separated path template with placeholders. Each appears more than once
            // except $file$.
            get { return @"$device$\$year$-$month$\$day$\$year$-$month$-$day$^$device$^$file$"; }
        }

        /// <summary>
        /// The year is padded to four digits, and month and day to two. For example, month 3, day
        /// 7, device D and file F gives "D\yyyy-03\07\yyyy-03-07^D^F". With the Month interval the
        /// day becomes "MM", giving "D\yyyy-03\MM\yyyy-03-MM^D^F".
        /// </summary>
        public static string GetRemoteLogFileName(DateTime time, string device, string file, SylaTec.UploadJobInterval interval)
        {
            string year = time.Year.ToString("0000");
            string month = time.Month.ToString("00");
            string day = time.Day.ToString("00");
            if (interval == SylaTec.UploadJobInterval.Month)
            {
                day = "MM";
            }

            return FileNameFormat.Replace("$year$", year).Replace("$month$", month).Replace("$day$", day).Replace("$device$", device).Replace("$file$", file);
        }
    }


    [MessagePackObject]
    public class DecimateDataTransform : SyncTransformBase
    {
        [Key(100)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DataSparsingMode SparsingMode { get; set; }
        [Key(101)]
        public int SparsingRatio { get; set; }

        [IgnoreMember()]
        public bool IsEffectivelyEnabled
        {
            // A ratio of 1 or less means keeping every sample, so it counts as disabled.
            get { return this.IsEnabled && SparsingRatio > 1; }
        }

        [IgnoreMember()]
        public int EffectiveSparsingRatio
        {
            get { return IsEffectivelyEnabled ? SparsingRatio : 0; }
        }

        /// <summary>
        /// Compares only the effective ratio and ignores SparsingMode. A disabled transform with
        /// ratio 5 equals an enabled one with ratio 1, since both resolve to 0.
        /// </summary>
        public bool ResolvedIsSameAs(DecimateDataTransform target)
        {
            return EffectiveSparsingRatio == target.EffectiveSparsingRatio;
        }
    }
    public enum DataSparsingMode
    {
        Pick,
        Average
    }

    [MessagePackObject]
    public abstract class SyncTransformBase
    {
        [Key(1)]
        public bool IsExplicit { get; set; }
        [Key(2)]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Ignores the instance it is called on. It returns the last explicit entry in
        /// parent-to-child order, else the first entry. For example, root (not explicit), device
        /// (explicit), channel (not explicit) resolves to the device entry. An empty array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public SyncTransformBase Resolve(params SyncTransformBase[] transformsFromParentToChild)
        {
            SyncTransformBase ret = transformsFromParentToChild.LastOrDefault(d => d.IsExplicit);
            if (ret == null)
            {
                ret = transformsFromParentToChild[0];
            }
            return ret;
        }
    }

    public interface IStorageHelper
    {
        Task<FileUploadResult> UploadData(string uploadPath, byte[] data, Dictionary<string, string> metadata, CancellationToken cancel);
        Task<FileUploadResult> PutMessage(byte[] data);
        Task<FileDownloadResult> DownloadData(string location, CancellationToken cancel);
    }

    /// <summary>
    /// Only Day and Month are used by DataPaths, where Month replaces the day segment with "MM".
    /// </summary>
    public enum UploadJobInterval
    {
        Day,
        [Obsolete("not implemented")]
        Week,
        Month,
        [Obsolete("not implemented")]
        Year
    }
}
