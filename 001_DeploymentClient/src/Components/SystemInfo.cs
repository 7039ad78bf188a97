/*
 * Collects hardware, operating-system, disk and network details of the local Windows machine, plus
 * a machine UUID. The methods share no state and re-read WMI, the registry, the VisualBasic
 * ComputerInfo helper, DriveInfo or NetworkInterface on each call, so repeated calls can return
 * different values. Most failures end in an empty string or zero, sometimes with a log line. The
 * WMI and registry readers that have no try block let exceptions reach the caller.
 */
using DiskDetector;
using DiskDetector.Models;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using DriveType = System.IO.DriveType;

namespace Deployment_Client.Components
{
    class SystemInfo
    {

        /// <summary>
        /// Returns an empty string when ComputerInfo throws, without writing a log line.
        /// </summary>
        internal static string GetOsName()
        {
            try
            {
                return new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName;
            }
            catch
            {
                return "";
            }
        }

        internal static string GetCPUID()
        {
            try
            {
                // Returns the ProcessorID of the first processor object that has one, so any later
                // processors are ignored. Query or access errors are logged and yield an empty
                // string.
                ManagementObjectSearcher mosProcessor = new ManagementObjectSearcher("Select * From Win32_processor");
                ManagementObjectCollection moc = mosProcessor.Get();
                string cpuid = "";
                foreach (ManagementObject oManObject in moc)
                {
                    if (oManObject["ProcessorID"] != null)
                    {
                        cpuid = oManObject["ProcessorID"].ToString();
                        break;
                    }
                }
                return cpuid;
            }
            catch (Exception ex)
            {
                Log.Write("Could not get CPUID: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Each loop pass overwrites the result, so the SerialNumber of the last Win32_BaseBoard
        /// object is returned. The cast gives null when the property is null, and WMI errors are
        /// not caught here.
        /// </summary>
        internal static string GetMID()
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
            ManagementObjectCollection moc = mos.Get();
            string result = "";
            foreach (ManagementObject mo in moc)
            {
                result = (string)mo["SerialNumber"];
            }
            return result;
        }

        /// <summary>
        /// Returns the first non-null Version among the Win32_OperatingSystem objects, or an empty
        /// string if none has one.
        /// </summary>
        internal static string GetOsVersion()
        {
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            ManagementObjectCollection moc = mosOs.Get();

            foreach (ManagementObject managementObject in moc)
            {
                if (managementObject["Version"] != null)
                {
                    return managementObject["Version"].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// For each OS object, OSArchitecture is preferred, and CSDVersion is returned only when
        /// OSArchitecture is null, so the result is not always an architecture string.
        /// </summary>
        internal static string GetOsArch()
        {
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            ManagementObjectCollection moc = mosOs.Get();

            foreach (ManagementObject managementObject in moc)
            {
                if (managementObject["OSArchitecture"] != null)
                {
                    return managementObject["OSArchitecture"].ToString();
                }
                if (managementObject["CSDVersion"] != null)
                {
                    return managementObject["CSDVersion"].ToString();
                }
            }
            return "";
        }
         

        internal static double GetTotalRAM()
        {
            try
            {
                // TotalPhysicalMemory is in bytes, so dividing by 1024^3 gives GB, which is then
                // rounded to one decimal. For example, 8,482,324,480 bytes is 7.89978 GB and
                // returns 7.9. Any exception returns 0.
                double RamSizeInGB = (new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024d * 1024 * 1024));
                RamSizeInGB = Math.Round(RamSizeInGB, 1);
                return RamSizeInGB;
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Unlike its neighbours, this needs an instance. It returns the NumberOfCores of the first
        /// processor that reports it, as a string such as "8", or an empty string if none does.
        /// </summary>
        internal string GetProcessorInfo()
        {
            ManagementObjectSearcher mosProcessor = new ManagementObjectSearcher("select * from Win32_Processor");
            ManagementObjectCollection moc = mosProcessor.Get();

            foreach (ManagementObject managementObject in moc)
            {
                if (managementObject["NumberOfCores"] != null)
                {
                    return managementObject["NumberOfCores"].ToString();
                }
            }
            return "";
        }

        internal static string GetProcessorNameInfo()
        {
            // Reads only the key for processor 0 and returns an empty string when that key or its
            // ProcessorNameString value is missing.
            using (RegistryKey processor_name = Registry.LocalMachine.OpenSubKey(@"Hardware\Description\System\CentralProcessor\0", RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (processor_name != null)
                {
                    if (processor_name.GetValue("ProcessorNameString") != null)
                    {
                        return processor_name.GetValue("ProcessorNameString").ToString();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// An empty argument is replaced by the root of the system folder, such as "C:\". A drive
        /// matches when its name starts with the given text, ignoring case, so "c", "C:" and "C:\"
        /// all select "C:\", and the first ready match wins. TotalFreeSpace in bytes becomes GB
        /// rounded to two places, so 53,687,091,200 bytes gives 50.0. An unmatched or unready drive
        /// returns 0.
        /// </summary>
        internal static double GetFreeDiskSpace(string driveLetter = "")
        {
            if (driveLetter == "")
            {
                driveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            }
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.Name.ToLower().StartsWith(driveLetter.ToLower()) && drive.IsReady)
                {
                    double availableSpace = drive.TotalFreeSpace / (1024d * 1024 * 1024);
                    return Math.Round(availableSpace, 2);
                }
            }
            return 0;
        }

        /// <summary>
        /// The sequence is lazy, so the interfaces are read again each time it is enumerated. It
        /// includes interfaces that are up and not loopback. PhysicalAddress.ToString gives
        /// uppercase hex without separators, such as "001A2B3C4D5E".
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> GetMacAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString());
        }

        /// <summary>
        /// Joins the addresses with commas, and GetMacAddresesListString reverses this by splitting
        /// on the same character.
        /// </summary>
        internal static string GetMacAddresesString(System.Collections.Generic.IEnumerable<string> macAddresses)
        {
            return string.Join(",", macAddresses);
        }

        /// <summary>
        /// Splitting an empty string yields a list with one empty entry rather than an empty list,
        /// and a null argument throws.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<string> GetMacAddresesListString(string macAddresses)
        {
            return macAddresses.Split(',').ToList();
        }

        /// <summary>
        /// With no argument, the system drive root is passed through
        /// StringHelper.GetLettersFromString and lowercased. A caller-supplied value is used as
        /// given, so it must be lowercase to match the lowercased drive letters. The first fixed
        /// drive whose letter contains the text is taken, and its HardwareType name is returned in
        /// upper case. No match gives an empty string.
        /// </summary>
        internal static string GetDiskType(string driveLetter = "")
        {
            if (driveLetter == "")
            {
                driveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                driveLetter = StringHelper.GetLettersFromString(driveLetter).ToLower();
            }
            var fixedDrives = DiskDetector.Detector.DetectFixedDrives(QueryType.SeekPenalty, true);
            var currentdrive = fixedDrives.Where(x => x.DriveLetter.ToString().ToLower().Contains(driveLetter)).FirstOrDefault();
            if (currentdrive != null)
            {
                return currentdrive.HardwareType.ToString().ToUpper();
            }
            return "";
        }

        /// <summary>
        /// Gathers IPv4 unicast addresses in the Preferred duplicate-detection state from Ethernet
        /// and Wi-Fi interfaces, whatever their operational status. An enumeration error is logged,
        /// and the addresses collected up to that point are still used.
        /// </summary>
        internal static string GetLocalIPAddress()
        {
            var result = new System.Collections.Generic.List<UnicastIPAddressInformation>();
            try
            {                
                var activeEthernetOrWifiNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                             ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet);

                foreach (NetworkInterface n in activeEthernetOrWifiNetworkInterfaces)
                {
                    result.AddRange(n.GetIPProperties().UnicastAddresses
                        .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
                        .ToList());
                }
            }
            catch (Exception ex)
            {
                Log.Write("GetLocalIPAddress:" + ex.Message);
            }
            // An address whose preferred lifetime is not uint.MaxValue wins. Otherwise every
            // collected entry has the MaxValue lifetime, so the First call below cannot miss while
            // the list is non-empty.
            var normallyUsed = result.Where(x => x.AddressPreferredLifetime != uint.MaxValue).FirstOrDefault();
            if (normallyUsed != null)
            {
                return normallyUsed.Address.ToString();
            }
            else
            {
                if (result.Any())
                {
                    return result.First(x => x.AddressPreferredLifetime == uint.MaxValue).Address.ToString();
                }
            }           
            // An empty string is returned when no qualifying address was found.
            return "";
        }

        /// <summary>
        /// Returns the parsed UUID in Guid's default lowercase hyphenated form. The random fallback
        /// is different on every call, so a caller that needs a stable identifier must store the
        /// first result.
        /// </summary>
        internal static string GetSystemUUID()
        {
            try
            {
                // Query WMI for the system UUID
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // The null-conditional calls turn a missing UUID property into a failed parse
                    // rather than an exception.
                    if (Guid.TryParse(obj["UUID"]?.ToString()?.Trim(), out Guid parsedGuid))
                    {
                        // Check if the result is not the "zero" UUID
                        if (parsedGuid != Guid.Empty)
                        {
                            return parsedGuid.ToString();
                        }
                    }
                }

                Log.Write("UUID not found or is empty.");
            }
            catch (Exception ex)
            {
                Log.Write("Could not get UUID via WMI: " + ex.Message);
            }

            // Windows 2008 hosts do not always have a UUID available via WMI (Vultr)
            // In that case we generate a GUID ourselves and use that instead
            Guid newGuid = Guid.NewGuid();

            Log.Write(
                "Returning a new GUID instead: " + newGuid.ToString()
            );
            return newGuid.ToString();
        }
    }
}
