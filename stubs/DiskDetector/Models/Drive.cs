// Part of the DiskDetector stand-in: one fixed drive.
namespace DiskDetector.Models
{
    public class Drive
    {
        // The drive's root as DriveInfo names it: "C:\" on Windows, the mount point here.
        public string DriveLetter { get; set; }
        public HardwareType HardwareType { get; set; }
    }
}
