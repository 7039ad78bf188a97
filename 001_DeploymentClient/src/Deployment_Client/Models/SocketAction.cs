namespace Deployment_Client.Models
{
    /// <summary>
    /// data is typed object, so the receiver must cast or re-serialize it.
    /// </summary>
    public class SocketAction
    {
        public string eventName { get; set; }
        public object data { get; set; }
    }
}
