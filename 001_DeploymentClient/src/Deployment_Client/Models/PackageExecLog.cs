/*
 * Execution log entry for one package run on one computer, serialized to JSON with camel-case
 * property names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Deployment_Client.Models
{
    public class PackageExecLog
    {
        public string ComputerUID { get; set; }
        public string ExecLog { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string SourceUID { get; set; }

        /// <summary>
        /// Properties are filled only when an item, a computer UID and non-empty log lines are all
        /// given; otherwise every property stays null. Id, Version and SourceUID come from the
        /// package name, the version text and the source UID.
        /// </summary>
        public PackageExecLog(IServerPackage item = null, string computerUID = null, string logLines = null)
        {
            if (!Equals(item, null) && !string.IsNullOrEmpty(logLines) && !string.IsNullOrEmpty(computerUID))
            {
                ComputerUID = computerUID;
                ExecLog = logLines;
                Id = item.Package.Name;
                Version = item.Version.version;
                SourceUID = item.Source.Uid;
            }
        }

        /// <summary>
        /// The resolver lower-cases the leading capital, so ComputerUID becomes "computerUID" and
        /// ExecLog becomes "execLog".
        /// </summary>
        public static JToken GetJObject(PackageExecLog item)
        {
            return JToken.FromObject(item, new JsonSerializer()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }
    }
}
