namespace Deployment_Client.Fluent
{
    /// <summary>
    /// The package lists the service keeps
    /// </summary>
    internal class Packages
    {
        // What choco has installed here
        internal readonly PackageList InstalledLocal = new PackageList();
        // What the server holds as installed
        internal readonly PackageList InstalledRemote = new PackageList();
        internal readonly PackageList FailedLocal = new PackageList();
        internal readonly PackageList Schedule = new PackageList();
        internal readonly PackageList Temp = new PackageList();
        internal readonly PackageList Inventory = new PackageList();

        /// <summary>
        /// Files the item by its command and status: install or upgrade "done" goes to InstalledRemote,
        /// uninstall "done" leaves InstalledRemote, "done" leaves FailedLocal and "failed" goes to FailedLocal.
        /// Other statuses change nothing.
        /// </summary>
        internal void CheckAndSetItem(ServerPackageExtended item)
        {
            if (item.HasStatus("done"))
            {
                if (item.HasCommand("install") || item.HasCommand("upgrade"))
                {
                    InstalledRemote.Replace(item);
                    FailedLocal.Remove(item);
                }
                else if (item.HasCommand("uninstall"))
                {
                    InstalledRemote.Remove(item);
                    FailedLocal.Remove(item);
                }
            }
            else if (item.HasStatus("failed"))
            {
                FailedLocal.Replace(item);
            }
        }
    }
}
