namespace DeploymentClientHelper.Models
{
    /// <summary>
    /// One JSON line on the pipe: name selects the action and data carries its payload.
    /// </summary>
    public class PipeMessage
    {
        public string name { get; set; }

        public string data { get; set; }
    }
}
