/*
 * Property bag for one NuGet package version: id and version, hash and algorithm, size, download
 * counts, latest and prerelease flags, dependency text and dates.
 */
using System;

namespace Deployment_Client.Models
{
    public class NugetPackage
    {
        public string PackageHashAlgorithm { get; set; }
        public string PackageHash { get; set; }
        public bool IsPrerelease { get; set; }
        public long PackageSize { get; set; }
        public bool IsLatestVersion { get; set; }
        public string Version { get; set; }
        public int VersionDownloadCount { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Dependencies { get; set; }
        public bool IsAbsoluteLatestVersion { get; set; }
        public DateTime Published { get; set; }
        public string Id { get; set; }
        public int DownloadCount { get; set; }
    }
}
