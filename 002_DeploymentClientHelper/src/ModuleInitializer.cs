using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    // net48 has no ModuleInitializerAttribute; the compiler only needs one by this name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace DeploymentClientHelper
{
    static class ModuleInitializer
    {
        /// <summary>
        /// attach the loader of the embedded assemblies before anything needs them
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Costura.AssemblyLoader.Attach();
        }
    }
}
