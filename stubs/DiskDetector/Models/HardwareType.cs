// Part of the DiskDetector stand-in: the kind of disk behind a drive.
namespace DiskDetector.Models
{
    public enum HardwareType
    {
        Unknown,
        Hdd,
        Ssd
    }
}
