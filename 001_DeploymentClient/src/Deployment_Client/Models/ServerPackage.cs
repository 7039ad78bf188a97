/*
 * Data model of one package entry for a computer. It holds the package, version and source, a
 * schedule, and the command with its execution state. It also holds Temp bookkeeping, which the
 * ServerPackage constructor always creates.
 */
using System;
using System.Collections.Generic;

namespace Deployment_Client.Models
{
    public class ServerPackage : IServerPackage
    {
        /// <summary>
        /// Temp is created up front so callers can set its fields without a null check; the other
        /// parts stay null until they are assigned.
        /// </summary>
        public ServerPackage()
        {
            Temp = new Temp();
        }

        public string ComputerUID { get; set; }
        public Schedule Schedule { get; set; }
        public Package Package { get; set; }
        public Source Source { get; set; }
        public Version Version { get; set; }
        public Command Command { get; set; }
        public Temp Temp { get; set; }
    }

    /// <summary>
    /// Per-package working state: when it was added, which computers it applies to, the last run
    /// and last version-check times, an ignore flag, and CommandChanged, which stays null until it
    /// is set.
    /// </summary>
    public class Temp
    {
        public long? TimeAdded { get; set; }
        public List<string> ComputerUIDs { get; set; }
        public DateTime? LastRun { get; set; }
        public DateTime? LastVersionChecked { get; set; }
        public bool ignore { get; set; }
        public bool? CommandChanged { get; set; } = null;
    }

    /// <summary>
    /// Every field is nullable or text, so a schedule can leave any part unset; RepeatWeekDays is
    /// kept as plain text.
    /// </summary>
    public class Schedule
    {
        public string RepeatWeekDays { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? EndTime { get; set; }
        public int? Type { get; set; }
    }

    public class Package
    {
        public string Name { get; set; }
    }

    public class Source
    {
        public string Uid { get; set; }
        public bool? External { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? Version { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// The lower-case version holds the version text that PackageExecLog copies into its Version
    /// property.
    /// </summary>
    public class Version
    {
        public string version { get; set; }
        public string PackageHash { get; set; }
    }

    /// <summary>
    /// Nullable fields keep unset values apart from false or zero; for example, ExitCode stays null
    /// until a result is recorded, rather than reading 0.
    /// </summary>
    public class Command
    {
        public DateTime? Added { get; set; }
        public DateTime? ExecFailed { get; set; }
        public DateTime? ExecStart { get; set; }
        public DateTime? ExecDone { get; set; }
        public int? ExitCode { get; set; }
        public string ExecUser { get; set; }
        public bool? ExecAsUser { get; set; }
        public string ExecLog { get; set; }
        public string Name { get; set; }
        public bool? Locked { get; set; }
        public string Parameters { get; set; }
        public string Status { get; set; }
        public bool? StreamLog { get; set; }
        public bool? Override { get; set; }
    }
}
