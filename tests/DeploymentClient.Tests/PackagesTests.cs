using Deployment_Client.Components;
using Deployment_Client.Fluent;
using Deployment_Client.Models;
using System.Linq;
using Xunit;

namespace DeploymentClient.Tests
{
    public class PackagesTests
    {
        /// <summary>
        /// The hash is the name plus the version, so two Pkg calls with the same pair share a hash
        /// and are matched as the same package.
        /// </summary>
        private static ServerPackageExtended Pkg(string name, string version, string command = "install", string status = "done")
        {
            return new ServerPackageExtended(new ServerPackage
            {
                Package = new Package { Name = name },
                Version = new Version { version = version, PackageHash = name + version },
                Command = new Command { Name = command, Status = status }
            });
        }

        // Both lists start with an older entry of the same hash; "old", "item" or "none" is what each holds afterwards.
        [Theory]
        [InlineData("install", "done", "item", "none")]
        [InlineData("upgrade", "done", "item", "none")]
        [InlineData("uninstall", "done", "none", "none")]
        [InlineData("install", "failed", "old", "item")]
        [InlineData("uninstall", "failed", "old", "item")]
        [InlineData("install", "pending", "old", "old")]
        [InlineData("install", "working", "old", "old")]
        public void CheckAndSetItemFilesByCommandAndStatus(string command, string status, string remote, string failed)
        {
            var lists = new Packages();
            // old is placed in both lists, so each case shows whether item replaced it, removed it
            // or left it alone.
            var old = Pkg("git", "2.40.0", "install", "pending");
            lists.InstalledRemote.AddSync(old);
            lists.FailedLocal.AddSync(old);
            var item = Pkg("git", "2.40.0", command, status);

            lists.CheckAndSetItem(item);

            Assert.Equal(remote, Holds(lists.InstalledRemote, old, item));
            Assert.Equal(failed, Holds(lists.FailedLocal, old, item));
        }

        private static string Holds(PackageList list, ServerPackageExtended old, ServerPackageExtended item)
        {
            if (list.Count == 0) return "none";
            Assert.Single(list);
            // ReferenceEquals tells old and item apart, since they share a hash.
            return ReferenceEquals(list[0], item) ? "item" : ReferenceEquals(list[0], old) ? "old" : "other";
        }

        [Fact]
        public void PackageComparerOrdersByNameThenNumericVersion()
        {
            // Names in mixed case and versions 1.9 against 1.10 check a case-insensitive name
            // order and a numeric, not textual, version order.
            var list = new PackageList(new[] { Pkg("b", "1.10"), Pkg("A", "2.0"), Pkg("b", "1.9"), Pkg("a", "1.0.1") });

            // SetFromGeneric replaces the list's contents with the sorted sequence.
            list.SetFromGeneric(list.OrderBy(x => x, new StringHelper.VersionFunctions.PackageComparer()));

            Assert.Equal(new[] { "a 1.0.1", "A 2.0", "b 1.9", "b 1.10" }, list.Select(x => x.Package.Name + " " + x.Version.version));
        }
    }
}
