/*
 * Wraps one server package record with helpers that compare it to the local package library and
 * edit its command in place. Disk checks use RemotePackageService to find a directory and a nupkg
 * file from Package.Name and Version.version. They then compare that file's SHA-512 hash with
 * Version.PackageHash. The Correct methods update Command from what is on disk and report whether
 * anything changed, and setters return this so calls can be chained. Command.Parameters holds a
 * pipe-separated string that GetExecutionParameters turns into a command line.
 */
using static Deployment_Client.Components.StringHelper;
using Deployment_Client.Helpers;
using Deployment_Client.Models;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Deployment_Client.Fluent
{
    class ServerPackageExtended : IServerPackage, IPackageExtension
    {
        public Command Command { get; set; }
        public string ComputerUID { get; set; }
        public Package Package { get; set; }
        public Schedule Schedule { get; set; }
        public Source Source { get; set; }
        public Models.Version Version { get; set; }
        public Temp Temp { get; set; }

        /// <summary>
        /// Copies each property from item, but a null Schedule becomes a new Schedule so later
        /// schedule checks have an object to read. With no item, all properties stay null for an
        /// object initializer to fill.
        /// </summary>
        public ServerPackageExtended(IServerPackage item = null)
        {
            if (item != null)
            {
                this.Command = item.Command;
                this.ComputerUID = item.ComputerUID;
                this.Package = item.Package;
                this.Schedule = item.Schedule ?? new Schedule();
                this.Source = item.Source;
                this.Version = item.Version;
                this.Temp = item.Temp;
            }
        }

        public ServerPackageExtended AddParameter(string param)
        {
            this.Command.Parameters = RemotePackageService.AddParameter(this.Command.Parameters, param);
            return this;
        }

        /// <summary>
        /// Deep-copies through a JSON round trip in CloneObject. With reset, Schedule and Temp are
        /// replaced by fresh objects.
        /// </summary>
        public ServerPackageExtended Clone(bool reset = false)
        {
            if (this != null)
            {
                var clonedItem = RemotePackageService.CloneObject(this);
                if (reset)
                {
                    clonedItem.Schedule = new Schedule();
                    clonedItem.Temp = new Temp();
                }
                return clonedItem;
            }
            return null;
        }

        /// <summary>
        /// Needs both a nupkg file in the package directory and that file's hash equal to
        /// Version.PackageHash.
        /// </summary>
        public bool DoesLocalPackageExist()
        {
            string nupkgPath = GetNupkgPath();
            return !string.IsNullOrEmpty(nupkgPath) && DoesPhysicalHashMatch();
        }

        public string GetNupkgPath()
        {
            return RemotePackageService.GetPackageNupkgDir(this.Package.Name, this.Version.version);
        }

        public string GetPackageDirectory()
        {
            return RemotePackageService.GetPackageDir(this.Package.Name, this.Version.version);
        }

        /// <summary>
        /// Returns null when no nupkg file is found. Otherwise it returns the base64 SHA-512 of the
        /// file from GetFileHash.
        /// </summary>
        public string GetPhysicalHash()
        {
            string nupkgPath = GetNupkgPath();
            if (!string.IsNullOrEmpty(nupkgPath))
            {
                return RemotePackageService.GetFileHash(nupkgPath);
            }
            return null;
        }

        public bool DoesPhysicalHashMatch()
        {
            return string.Equals(this.GetPhysicalHash(), this.Version.PackageHash);
        }

        public bool IsMultipleVersionPhysical()
        {
            return RemotePackageService.IsPackageMultipleVersion(this);
        }

        public bool HasParameter(string param)
        {
            return RemotePackageService.DoesPackageContainParameter(this, param);
        }

        public bool ShouldOverride()
        {
            if (this.Command.Override.HasValue)
            {
                return this.Command.Override.Value;
            }
            return false;
        }

        public bool IsGroupPackage()
        {
            return RemotePackageService.IsPackageLocked(this);
        }

        internal bool IsUserInstall()
        {
            if (this.Command.ExecAsUser.HasValue)
            {
                return this.Command.ExecAsUser.Value;
            }
            return false;
        }

        public bool IsScheduleValid()
        {
            return RemotePackageService.IsScheduleValid(this);
        }

        /// <summary>
        /// Makes the "-m" parameter follow whether a versioned directory such as name.1.2.0 exists.
        /// It returns true when the stored parameters had to change. Example: the directory exists
        /// and Parameters is "-y", so it becomes "-y|-m" and the method returns true.
        /// </summary>
        public bool CorrectMultipleVersions()
        {
            var isMultiple = this.IsMultipleVersionPhysical();
            var paramHasM = this.HasParameter("-m");
            if (isMultiple) { this.AddParameter("-m"); }
            else { this.RemoveParameter("-m"); }
            return !(isMultiple == paramHasM);
        }

        public DateTime? GetExecDonePhysical()
        {
            string packagePath = GetPackageDirectory();
            if (!string.IsNullOrEmpty(packagePath))
            {
                return IoHelper.GetDirChanged(packagePath);
            }
            return null;
        }

        /// <summary>
        /// Takes the package directory's last-change time as the real completion time. It
        /// overwrites Command.ExecDone when ExecDone is unset or more than 180 minutes off in
        /// either direction. Example: ExecDone 10:00 against a change at 14:00 is 240 minutes
        /// apart, so it is corrected and the method returns true.
        /// </summary>
        public bool CorrectExecDone()
        {
            var needCorrection = false;
            var execDone = GetExecDonePhysical();
            if (execDone.HasValue)
            {
                if (this.Command.ExecDone.HasValue)
                {
                    var minutes = DateHelper.GetMinutesBetweenDates(this.Command.ExecDone.Value, execDone.Value);
                    if (minutes > 180 || minutes < -180)
                    {
                        needCorrection = true;
                    }
                }
                else
                {
                    needCorrection = true;
                }
                if (needCorrection)
                {
                    this.Command.ExecDone = execDone;
                    return true;
                }
            }
            return false;
        }

        public bool IsAutoUpdate()
        {
            return RemotePackageService.IsAutoUpdateSchedule(this, true);
        }

        /// <summary>
        /// Turns stored pipe-separated parameters into a space-separated command line. For
        /// uninstall, "-n" is extended with "--skipautouninstaller". For upgrade, "-m" is dropped.
        /// Example: uninstall with "-y|-n" gives "-y -n --skipautouninstaller". Empty parameters
        /// give "".
        /// </summary>
        public string GetExecutionParameters()
        {
            if (!string.IsNullOrEmpty(this.Command.Parameters))
            {
                var param = this.Command.Parameters;
                if (this.Command.Name == "uninstall" && this.HasParameter("-n"))
                {
                    param = string.Join("|", param.Split('|').Select(p => p == "-n" ? "-n --skipautouninstaller" : p));
                }
                if (this.Command.Name == "upgrade" && this.HasParameter("-m"))
                {
                    param = RemotePackageService.RemoveParameter(param, "-m");
                }
                return param.Replace("|", " ").Trim();
            }
            return "";
        }

        public ServerPackageExtended RemoveParameter(string param)
        {
            this.Command.Parameters = RemotePackageService.RemoveParameter(this.Command.Parameters, param);
            return this;
        }

        /// <summary>
        /// Clears every execution-tracking field on Command and needs Command to be non-null.
        /// </summary>
        public ServerPackageExtended ClearExec()
        {
            this.Command.ExecStart = null;
            this.Command.ExecDone = null;
            this.Command.ExecFailed = null;
            this.Command.ExecLog = null;
            this.Command.ExecUser = null;
            return this;
        }

        public bool HasStatusWorking()
        {
            return this.HasStatus("working");
        }

        public bool HasStatusFailed()
        {
            return this.HasStatus("failed");
        }

        /// <summary>
        /// When Command is null the call does nothing, unlike HasStatus, which reads Command
        /// directly.
        /// </summary>
        public ServerPackageExtended SetStatus(string status)
        {
            if (this.Command != null)
            {
                this.Command.Status = status;
            }
            return this;
        }

        public bool HasStatus(string status)
        {
            return this.Command.Status == status;
        }

        public ServerPackageExtended SetCommand(string command)
        {
            if (this.Command != null)
            {
                this.Command.Name = command;
            }
            return this;
        }

        public bool HasCommand(string command)
        {
            return this.Command.Name == command;
        }

        public Choco.Schedule GetSchedule()
        {
            return Choco.GetSchedule(this);
        }

        public ServerPackageExtended ResetSchedule()
        {
            this.Schedule = new Schedule();
            return this;
        }

        /// <summary>
        /// Serializes a clone as {packages:[...]} with camelCase names. Temp is set to null rather
        /// than copied from the clone.
        /// </summary>
        public JObject GetStrippedJsonObject()
        {
            var clone = this.Clone();
            var localItem = new { packages = new[] { new ServerPackage()
                    {
                        Package = clone.Package,
                        Command = clone.Command,
                        Version = clone.Version,
                        Schedule = clone.Schedule,
                        Source = clone.Source,
                        ComputerUID = clone.ComputerUID,
                        Temp = null,
                    }
                }
            };
            return JObject.FromObject(localItem, new Newtonsoft.Json.JsonSerializer
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
        }

        /// <summary>
        /// With no date given, the current local time is used. Temp must be non-null.
        /// </summary>
        public ServerPackageExtended SetLastRun(DateTime? date = null)
        {
            this.Temp.LastRun = date ?? DateTime.Now;
            return this;
        }
    }
}
