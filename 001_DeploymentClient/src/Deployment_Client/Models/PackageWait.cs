/*
 * Describes a wait for a package by id, hash and version, with availability and abort flags and a
 * computer's Ip and name.
 */
namespace Deployment_Client.Models
{
    public class PackageWait
    {
        public string PackageId { get; set; }
        public string PackageHash { get; set; }
        public bool AbortWait { get; set; }
        public string PackageVersion { get; set; }
        public bool Available { get; set; }
        public string Ip { get; set; }
        public string ComputerName { get; set; }
    }
}
