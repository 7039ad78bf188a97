namespace Deployment_Client.Fluent
{
    /// <summary>
    /// Marks a package that carries the helpers of ServerPackageExtended
    /// </summary>
    internal interface IPackageExtension
    {
    }
}
