namespace Deployment_Client.Models
{
    /// <summary>
    /// The parts that ServerPackage and ServerPackageExtended both carry
    /// </summary>
    public interface IServerPackage
    {
        string ComputerUID { get; set; }
        Schedule Schedule { get; set; }
        Package Package { get; set; }
        Source Source { get; set; }
        Version Version { get; set; }
        Command Command { get; set; }
        Temp Temp { get; set; }
    }
}
