// Part of the DiskDetector stand-in: how the disk kind is asked.
namespace DiskDetector.Models
{
    public enum QueryType
    {
        SeekPenalty
    }
}
