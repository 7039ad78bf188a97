namespace Deployment_Client.Models
{
    /// <summary>
    /// The parts that ServerPackage and ServerPackageExtended both carry, as callers read them
    /// </summary>
    public interface IServerPackage
    {
        string ComputerUID { get; }
        Schedule Schedule { get; }
        Package Package { get; }
        Source Source { get; }
        Version Version { get; }
        Command Command { get; }
        Temp Temp { get; }
    }
}
