/*
 * Holds the Ip, Mac and Uid strings of a computer.
 */
namespace Deployment_Client.Models
{
    public class Computer
    {
        public string Ip { get; set; }
        public string Mac { get; set; }
        public string Uid { get; set; }
    }
}
