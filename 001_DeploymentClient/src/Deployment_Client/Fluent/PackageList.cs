/*
 * Keeps the client's package entries as a locked list of ServerPackageExtended wrappers and
 * answers lookups over it. Identity checks key on Version.PackageHash. Group, auto-update and
 * latest-version checks match Package.Name ignoring case. Input goes through SetFromGeneric, which
 * the constructor, Filter and Clone all reach, so derived lists hold new wrapper objects. Changes
 * use the inherited AddSync and RemoveAllSync under one lock, while the queries read without it.
 */
using static Deployment_Client.Components.StringHelper;
using Deployment_Client.Models;
using System.Collections.Generic;
using System.Linq;

namespace Deployment_Client.Fluent
{
    internal class PackageList : SyncedList<ServerPackageExtended>
    {
        /// <summary>
        /// A null argument leaves the list empty. Otherwise each item is rewrapped, so passing
        /// ServerPackageExtended items still yields new wrappers.
        /// </summary>
        public PackageList(IEnumerable<IServerPackage> items = null)
        {
            if (items != null)
            {
                this.SetFromGeneric(items);
            }
        }

        internal bool Exists(IServerPackage item)
        {
            if (item != null)
            {
                return this.Any(x => x.Version.PackageHash == item.Version.PackageHash);
            }
            return false;
        }

        internal bool Exists(string hash)
        {
            return this.Any(x => x.Version.PackageHash == hash);
        }

        /// <summary>
        /// Looks up by the item's hash and asks the first matching entry whether its nupkg on disk
        /// hashes to that value. Unlike Exists, item must not be null.
        /// </summary>
        internal bool ExistsPhysical(IServerPackage item)
        {
            return this.ExistsPhysicalFromHash(item.Version.PackageHash);
        }


        internal bool ExistsPhysicalFromHash(string hash)
        {
            // List.Find gives the first entry with this hash, or null, and null counts as absent
            // on disk.
            var item = this.Find(x => x.Version.PackageHash == hash);
            if (item != null)
            {
                return item.DoesPhysicalHashMatch();
            }
            return false;
        }

        internal IEnumerable<ServerPackageExtended> GetAllFromName(IServerPackage item)
        {
            return this.Where(x => x.Package.Name.ToLower() == item.Package.Name.ToLower());
        }

        internal IEnumerable<ServerPackageExtended> GetAll(IServerPackage item)
        {
            return this.Where(x => x.Version.PackageHash == item.Version.PackageHash);
        }

        internal IEnumerable<ServerPackageExtended> GetAll(string hash)
        {
            return this.Where(x => x.Version.PackageHash == hash);
        }

        internal bool HasGroup(IServerPackage item)
        {
            return this
                .Where(x => object.Equals(x.Package.Name.ToLower(), item.Package.Name.ToLower()))
                .Any(x => x.IsGroupPackage());
        }

        internal bool HasAutoUpdate(IServerPackage item)
        {
            return this
                .Where(x => object.Equals(x.Package.Name.ToLower(), item.Package.Name.ToLower()))
                .Any(x => x.IsAutoUpdate());
        }

        internal bool HasAutoUpdate(string name)
        {
            return this
                .Where(x => object.Equals(x.Package.Name.ToLower(), name.ToLower()))
                .Any(x => x.IsAutoUpdate());
        }

        internal void SetFromGeneric(IEnumerable<IServerPackage> packages)
        {
            // The input is materialized before clearing, so a lazy query over this same list still
            // yields its old entries rather than the emptied list.
            var list = packages.ToList<IServerPackage>();
            this.RemoveAllSync(x => true);
            list.ToList().ForEach(x => {
                this.AddSync(new ServerPackageExtended(x));
            });
        }

        internal PackageList GetFromGeneric(IEnumerable<ServerPackageExtended> packages)
        {
            return new PackageList(packages);
        }

        /// <summary>
        /// The hash acts as the key here. Every entry with the item's hash is dropped and then the
        /// item is appended, so one entry for that hash remains, at the end.
        /// </summary>
        internal void Replace(ServerPackageExtended item)
        {
            this.RemoveAllSync(x => x.Version.PackageHash == item.Version.PackageHash);
            this.AddSync(item);
        }

        internal void Remove(IServerPackage item)
        {
            this.RemoveAllSync(x => x.Version.PackageHash == item.Version.PackageHash);
        }

        /// <summary>
        /// Only same-named entries are compared. With acceptSameVersion, the item counts as latest
        /// unless some entry makes Compare return -1. Without it, a result of 0 also disqualifies
        /// the item.
        /// </summary>
        internal bool IsLatestVersion(IServerPackage item, bool acceptSameVersion = true)
        {
            var strVersion = item.Version.version;
            var strName = item.Package.Name.ToLower();
            if (acceptSameVersion)
            {
                return !this
                    .Where(x => x.Package.Name.ToLower() == strName && VersionFunctions.Compare(strVersion, x.Version.version) == -1)
                    .Any();
            }
            return !this
                .Where(x => x.Package.Name.ToLower() == strName && VersionFunctions.Compare(strVersion, x.Version.version) <= 0)
                .Any();
        }

        /// <summary>
        /// Returns true when item is null or has no TimeAdded. Otherwise it returns false only if
        /// an entry with the same hash has a strictly later TimeAdded, and entries with no
        /// TimeAdded are ignored.
        /// </summary>
        internal bool HasLatestTimestamp(IServerPackage item)
        {
            if (item != null)
            {
                if (item.Temp.TimeAdded.HasValue)
                {
                    return !this.Where(x =>
                    {
                        if (x.Version.PackageHash == item.Version.PackageHash)
                        {
                            if (x.Temp.TimeAdded.HasValue)
                            {
                                return x.Temp.TimeAdded.Value > item.Temp.TimeAdded.Value;
                            }
                        }
                        return false;
                    }).Any();
                }
            }
            return true;
        }

        internal PackageList Filter(System.Func<ServerPackageExtended, bool> predicate)
        {
            return this.GetFromGeneric(this.Where(predicate));
        }

        /// <summary>
        /// The name matches ignoring case and the version must match exactly. The first hit is
        /// returned, or null if none. When allowGroupPackage is false, locked entries are skipped.
        /// </summary>
        internal ServerPackageExtended Find(string name, string version, bool allowGroupPackage)
        {
            if (!allowGroupPackage) {
                return this.Where(x => x.Package.Name.ToString().ToLower() == name.ToString().ToLower() && x.Version.version.ToString() == version.ToString() && !x.IsGroupPackage()).FirstOrDefault();
            }
            return this.Where(x => x.Package.Name.ToString().ToLower() == name.ToString().ToLower() && x.Version.version.ToString() == version.ToString()).FirstOrDefault();
        }

        internal PackageList Clone()
        {
            return this.GetFromGeneric(this);
        }

        internal PackageList SetLastRun(IServerPackage item)
        {
            // One timestamp is taken up front, so every entry sharing the hash gets the same
            // LastRun.
            var date = System.DateTime.Now;
            this.GetAll(item).ToList().ForEach(x => x.SetLastRun(date));
            return this;
        }

        internal PackageList RemoveAllSync(IServerPackage item)
        {
            // The shared lock is held for the whole pass. Monitor locks are reentrant, so the
            // RemoveAllSync reached through Remove does not block. ToList copies the matches first
            // so that removing entries does not change the sequence being enumerated.
            this.RunSync(() =>
            {
                this.GetAll(item).ToList().ForEach(x =>
                {
                    this.Remove(item);
                });
                return null;
            });
            return this;
        }
    }
}
