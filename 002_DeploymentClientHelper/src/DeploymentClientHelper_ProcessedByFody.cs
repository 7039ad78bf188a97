using System.Runtime.CompilerServices;

/// <summary>
/// Constants written by the build weaver; nothing in the program reads them.
/// </summary>
internal class DeploymentClientHelper_ProcessedByFody
{
    internal const string FodyVersion = "6.3.0.0";
    internal const string Costura = "4.1.0.0";
}
