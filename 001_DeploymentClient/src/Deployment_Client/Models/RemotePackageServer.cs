/*
 * Groups a list of computer UIDs with a list of server packages.
 */
using System.Collections.Generic;

namespace Deployment_Client.Models
{
    internal class RemotePackageServer
    {
        public List<string> computerUIDs { get; set; }
        public List<ServerPackage> packages { get; set; }
    }
}
