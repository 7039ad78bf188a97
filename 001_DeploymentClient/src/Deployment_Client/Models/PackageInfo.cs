/*
 * Describes a computer and its package state: Ip, UID and name, free disk space, network speed,
 * version and existence, current downloads and whether its NuGet server is started.
 */
namespace Deployment_Client.Models
{
    internal class PackageInfo
    {
        public string Ip { get; set; }
        public string ComputerUID { get; set; }
        public long FreeDiskSpace { get; set; }
        public long NetworkSpeed { get; set; }
        public string Version { get; set; }
        public bool Exist { get; set; }
        public long CurrentlyDownloading { get; set; }
        public bool NugetServerStarted { get; set; }
        public string ComputerName { get; set; }
    }
}
