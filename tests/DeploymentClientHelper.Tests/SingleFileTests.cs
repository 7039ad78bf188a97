using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace DeploymentClientHelper.Tests
{
    public class SingleFileTests
    {
        static readonly string[] cultures = { "de", "es", "fr", "it", "pl", "ru", "zh-CN" };

        /// <summary>
        /// runs in an AppDomain whose base folder holds only the copied exe
        /// </summary>
        public class Probe : MarshalByRefObject
        {
            public string[] Load(string exe)
            {
                Assembly helper = Assembly.LoadFrom(exe);
                // what the runtime does before the helper's first type is used
                RuntimeHelpers.RunModuleConstructor(helper.ManifestModule.ModuleHandle);

                Assembly json = Assembly.Load("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed");
                Assembly tasks = Assembly.Load(helper.GetReferencedAssemblies().First(a => a.Name == "Microsoft.Win32.TaskScheduler"));
                var loaded = new[] { json, tasks }.Concat(cultures.Select(c => tasks.GetSatelliteAssembly(new CultureInfo(c))));
                return helper.GetManifestResourceNames().Concat(loaded.Select(a => a.GetName().Name + "|" + a.GetName().CultureName + "|" + a.Location)).ToArray();
            }
        }

        [Fact]
        public void ExeCopiedAloneResolvesItsAssembliesFromEmbeddedResources()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "DeploymentClientHelper.exe");
            File.Copy(typeof(Components.Process).Assembly.Location, exe);
            // the probe comes from a folder of its own: Mono looks for assemblies next to the one that asks
            string probeFolder = folder + "-probe";
            Directory.CreateDirectory(probeFolder);
            string probeFile = Path.Combine(probeFolder, Path.GetFileName(typeof(Probe).Assembly.Location));
            File.Copy(typeof(Probe).Assembly.Location, probeFile);

            AppDomain domain = AppDomain.CreateDomain("copy", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                var probe = (Probe)domain.CreateInstanceFromAndUnwrap(probeFile, typeof(Probe).FullName);
                string[] result = probe.Load(exe);

                var expected = new[] { "costura.newtonsoft.json.dll.compressed", "costura.microsoft.win32.taskscheduler.dll.compressed" }
                    .Concat(cultures.Select(c => "costura." + c + ".microsoft.win32.taskscheduler.resources.dll.compressed"));
                Assert.Subset(result.ToHashSet(), expected.ToHashSet());
                // loaded from the resources' bytes, so without a file location
                var loadedExpected = new[] { "Newtonsoft.Json||", "Microsoft.Win32.TaskScheduler||" }
                    .Concat(cultures.Select(c => "Microsoft.Win32.TaskScheduler.resources|" + c + "|"));
                Assert.Equal(loadedExpected, result.Skip(result.Length - 2 - cultures.Length));
                Assert.Equal(new[] { "DeploymentClientHelper.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
                Directory.Delete(probeFolder, true);
            }
        }
    }
}
