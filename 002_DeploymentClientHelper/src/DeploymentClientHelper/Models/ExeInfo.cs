using System.Collections.Generic;

namespace DeploymentClientHelper.Models
{
    /// <summary>
    /// Serialized to JSON as the data of the "exeInfo" reply; property names become the JSON keys.
    /// </summary>
    public class ExeInfo
    {
        public List<string> infoOutput { get; set; }
        public List<string> errorOutput { get; set; }
        public int exitCode { get; set; }
        public bool successful { get; set; }
        public string user { get; set; }
    }
}
