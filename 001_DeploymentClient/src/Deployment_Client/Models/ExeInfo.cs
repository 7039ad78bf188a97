/*
 * Result of an external command run; it starts as unsuccessful with exit code 1, empty output
 * lists and an empty user.
 */
using System.Collections.Generic;

namespace Deployment_Client.Models
{
    public class ExeInfo
    {
        public bool successful = false;
        public List<string> infoOutput = new List<string>();
        public List<string> errorOutput = new List<string>();
        public int exitCode = 1;
        public string user = "";
    }
}
