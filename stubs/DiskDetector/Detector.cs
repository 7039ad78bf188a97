// Stand-in for the DiskDetector library (not served here): only DetectFixedDrives, which SystemInfo.GetDiskType calls.
// It looks at this machine: the fixed drives, and SSD or HDD from the rotational flag of the block device behind each one.
using DiskDetector.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskDetector
{
    public static class Detector
    {
        // SeekPenalty asks the disk whether it rotates (/sys/block/<disk>/queue/rotational).
        // useFallbackQuery: when the mount's device number names no block device (btrfs, for one), ask the device the mount names instead.
        public static List<Drive> DetectFixedDrives(QueryType queryType, bool useFallbackQuery)
        {
            // Fields of /proc/self/mountinfo: 2 is major:minor, 4 the mount point, and after "-" come the file system type and the source.
            var mounts = File.ReadAllLines("/proc/self/mountinfo").Select(x => x.Split(' ')).ToList();

            return DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed).Select(drive =>
            {
                var mount = mounts.LastOrDefault(x => x[4].Replace("\\040", " ") == drive.Name);
                var hardwareType = HardwareType.Unknown;

                if (mount != null)
                {
                    hardwareType = GetHardwareType(DeviceName(mount[2]));

                    if (hardwareType == HardwareType.Unknown && useFallbackQuery)
                    {
                        var source = mount[System.Array.IndexOf(mount, "-") + 2];
                        if (source.StartsWith("/dev/"))
                            hardwareType = GetHardwareType(Path.GetFileName(source));
                    }
                }

                return new Drive { DriveLetter = drive.Name, HardwareType = hardwareType };
            }).ToList();
        }

        private static string DeviceName(string majorMinor)
        {
            var uevent = "/sys/dev/block/" + majorMinor + "/uevent";
            if (!File.Exists(uevent))
                return null;

            return File.ReadAllLines(uevent).Where(x => x.StartsWith("DEVNAME=")).Select(x => x.Substring(8)).FirstOrDefault();
        }

        private static HardwareType GetHardwareType(string device)
        {
            if (string.IsNullOrEmpty(device))
                return HardwareType.Unknown;

            // A partition has no queue of its own: it is a folder of its disk in /sys/block.
            var disk = Directory.Exists("/sys/block/" + device) ? device
                : Directory.GetDirectories("/sys/block").Select(Path.GetFileName).FirstOrDefault(x => Directory.Exists("/sys/block/" + x + "/" + device));
            var rotational = "/sys/block/" + disk + "/queue/rotational";

            if (disk == null || !File.Exists(rotational))
                return HardwareType.Unknown;

            switch (File.ReadAllText(rotational).Trim())
            {
                case "1": return HardwareType.Hdd;
                case "0": return HardwareType.Ssd;
                default: return HardwareType.Unknown;
            }
        }
    }
}
