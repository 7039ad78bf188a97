/*
 * Lets deployment clients on one network fetch a package from a neighbour's local NuGet server
 * instead of the configured source, using short TCP exchanges. A listener loop accepts connections
 * and dispatches on a first line holding a command number. Outgoing calls open a fresh TcpClient,
 * write the command and usually an encrypted single-line JSON PackageWait, and read at most one
 * line back. Peers that pass a salted handshake in TestClient or HandleConnectionAsync are kept in
 * a shared BlockingCollection. CheckLocalNetworkSource queries every peer, then either picks a
 * holder, waits on a chosen downloader, or assigns this machine as downloader. PackageWaitingList
 * and AssignedPackageWait hold the state for both sides of that wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Web;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Deployment_Client;
using Deployment_Client.Fluent;
using Deployment_Client.Models;
using Newtonsoft.Json;
using System.IO;

namespace Deployment_Client.Components
{
    internal class LocalSocket
    {
        /// <summary>
        /// Commands travel as their integer value in decimal, so SendFile is "0" and ConnectionTest
        /// is "6". Reordering or inserting members changes the numbers that peers expect.
        /// </summary>
        public enum Commands
        {
            SendFile,
            ReceiveFile,
            Inventory,
            PackageInfo,
            PackageAvailability,
            PackageWait,
            ConnectionTest
        }

        internal bool firstOnlineScanDone = false;
        /// <summary>
        /// Used for the accepted sockets' send and receive buffers and for the copy buffer in
        /// ReceiveFile.
        /// </summary>
        private readonly int _bufferSize = 81920;
        /// <summary>
        /// Connect timeout TestClient uses for addresses not yet in the online collection; known
        /// peers get 5000 ms instead.
        /// </summary>
        private readonly int _waitOnConnectTime = 200; //ms
        internal bool listenerActive = false;
        /// <summary>
        /// Peers that passed the handshake. The listener, TestClient and the query code reach it
        /// from different threads. AddComputerToList skips an IP that is already present and never
        /// adds our own.
        /// </summary>
        readonly BlockingCollection<Computer> _computersOnline = new BlockingCollection<Computer>();
        /// <summary>
        /// The accept loop reads this once per pass. StopListnerTask also stops the listener so
        /// that a pending accept returns and the flag is seen.
        /// </summary>
        bool abortListner = false;
        /// <summary>
        /// Reported to peers as CurrentlyDownloading, where GetBestSource uses it to break speed
        /// ties.
        /// </summary>
        internal int downloadingClients = 0;
        /// <summary>
        /// Package waits this machine is polling, matched by PackageHash together with the
        /// downloader's Ip. Every access locks on the list itself, because pushes arrive on
        /// listener threads.
        /// </summary>
        internal readonly List<PackageWait> PackageWaitingList = new List<PackageWait>();

        private readonly Settings _settings;
        private readonly Security _security;
        internal readonly MulticastClient multicastClient;
        internal readonly MulticastServer multicastServer;
        private readonly Choco _choco;
        private TcpListener Listener { get; set; }
        /// <summary>
        /// Set when this machine is chosen as the downloader. SendPackageWaitInfo reads it to tell
        /// pollers to keep waiting, and CheckAssignedPackageWait resolves and clears it.
        /// </summary>
        internal PackageWait AssignedPackageWait { get; set; } = null;
        internal string InternalIp { get; set; } = "";

        /// <summary>
        /// Any exception is only logged, so fields assigned after the failing step, such as the
        /// multicast members, stay null.
        /// </summary>
        internal LocalSocket(Choco choco, Settings settings, Security security)
        {
            try
            {
                _settings = settings;
                _choco = choco;
                _security = security;
                InternalIp = SystemInfo.GetLocalIPAddress();
                multicastServer = new MulticastServer(this, settings, security);
                multicastClient = new MulticastClient(this, settings, security);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        /// <summary>
        /// Returns a Source that points at a peer's NuGet server, or null when no peer can serve
        /// the package or when any step throws.
        /// </summary>
        internal async Task<Source> CheckLocalNetworkSource(ServerPackageExtended pkg, List<string> computerUIDs)
        {
            try
            {
                string newSource = "";

                Log.Write("Checking local network source for package...");

                // Announces our address, then waits 7 seconds before snapshotting the online
                // collection, so peers added in that window are asked too.
                multicastClient.SendIp();

                await Task.Delay(7000);

                // Ip starts as our own address. GetAltenativeSource replaces it with the chosen
                // peer's address before any url is built.
                PackageWait packageWait = new PackageWait()
                {
                    Available = false,
                    AbortWait = false,
                    Ip = InternalIp,
                    PackageHash = pkg.Version.PackageHash,
                    PackageId = pkg.Package.Name,
                    PackageVersion = pkg.Version.version,
                    ComputerName = Environment.MachineName
                };

                // Works on a snapshot so that concurrent adds and removes do not disturb the loop
                // over peers.
                List<Computer> computersOnline = _computersOnline.ToList();

                List<PackageInfo> packageInfoList = new List<PackageInfo>();
                Log.Write("Getting packageInfoList...");
                packageInfoList = GetPackageInfoFromAllComputers(computersOnline, packageWait);
                Log.Write("Getting packageInfoList is done.");

                // Can block for a long time: if a peer is chosen to download, this waits in 30
                // second steps until that peer reports.
                newSource = await GetAltenativeSource(packageWait, computerUIDs, packageInfoList);

                // An empty string is the only "not found" signal from GetAltenativeSource.
                if (newSource == "")
                {
                    Log.Write("No local network source found.");
                    return null;
                }
                else
                {
                    Log.Write("New source: " + newSource);
                    // Starts from the package's source as returned by CloneObject, then overrides
                    // the url, the external flag and the display name.
                    Source src = _choco.CloneObject(pkg.Source);
                    src.Url = newSource;
                    src.External = true;
                    src.Name = "Local network ";
                    return src;
                }
            }
            catch (Exception e)
            {
                Log.Write("CheckInternalSource: " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Considers only peers that report both the package and a running NuGet server. Picks the
        /// highest NetworkSpeed and breaks ties with the fewest CurrentlyDownloading. Example: A (1
        /// Gbps, 3 downloads), B (1 Gbps, 1 download) and C (100 Mbps, 0) give B. Returns null for
        /// an empty list or when no peer qualifies.
        /// </summary>
        internal PackageInfo GetBestSource(List<PackageInfo> packageInfoList)
        {
            if (packageInfoList.Any())
            {
                IEnumerable<PackageInfo> packsHasPackage = packageInfoList.Where(x => x.Exist && x.NugetServerStarted);
                if (packsHasPackage.Any())
                {
                    return packsHasPackage
                      .OrderByDescending(x => x.NetworkSpeed)
                      .ThenBy(x => x.CurrentlyDownloading)
                      .First();
                }
            }
            return null;
        }

        /// <summary>
        /// Three outcomes: a peer already holding the package, waiting on a peer chosen to download
        /// it, or this machine becoming the downloader. Only the first two can return a url; every
        /// other path returns "".
        /// </summary>
        internal async Task<string> GetAltenativeSource(PackageWait packageWait, List<string> computerUIDs, List<PackageInfo> packageInfoList)
        {
            if (packageInfoList.Any())
            {
                PackageInfo source = GetBestSource(packageInfoList);

                packageInfoList.Where(x => x.Exist);

                if (source != null)
                {
                    // The url in GetAndVerifyPackageSource is built from this Ip, so it must be
                    // the holder's address.
                    packageWait.Ip = source.Ip;
                    Log.Write(packageWait.Ip + " has package.");
                    return GetAndVerifyPackageSource(packageWait);
                }
                else
                {
                    // No holder exists. Among the listed computers, pick the one better placed to
                    // download than we are.
                    source = GetSelectedDownloadSource(packageInfoList, computerUIDs);
                    if (source != null)
                    {
                        packageWait.Ip = source.Ip;
                        Log.Write(packageWait.Ip + " will download package.");
                        // Registered before waiting, so that a PackageAvailability push from the
                        // downloader finds the entry by hash and Ip through
                        // SetPackageWaitAvalibility.
                        AddPackageWaitToList(packageWait);
                        packageWait = await WaitForPackageAvalible(packageWait);

                        // A null result means the downloader stopped answering polls.
                        if (packageWait == null)
                        {
                            return "";
                        }

                        if (packageWait.AbortWait)
                        {
                            return "";
                        }
                        
                        if (packageWait.Available)
                        {
                            // Asks the downloader again before building the url. A null reply ends
                            // this path with "".
                            PackageInfo packInfo = AskForPackageInfo(packageWait.Ip, packageWait);
                            if (packInfo != null)
                            {
                                source = packInfo;
                                return GetAndVerifyPackageSource(packageWait);
                            }
                        }
                    }
                    else
                    {
                        // No listed peer beats us on speed or disk, so this machine downloads from
                        // the normal source. The record lets peers polling us keep waiting instead
                        // of aborting. Ip is reset to ours because peers compare it against the
                        // address they wait on.
                        Log.Write("We are selected to download " + packageWait.PackageId);
                        AssignedPackageWait = packageWait;
                        AssignedPackageWait.AbortWait = false;
                        AssignedPackageWait.Available = false;
                        AssignedPackageWait.Ip = InternalIp;
                    }
                }
            }
            else
            {
                Log.Write("Package does not exist in local network.");
            }

            return "";
        }

        /// <summary>
        /// Turns the peer address into an authenticated url on the internal NuGet port. Returns it
        /// only if GetLocalChocoPackage finds the exact id, version and hash there; otherwise
        /// returns "".
        /// </summary>
        internal string GetAndVerifyPackageSource(PackageWait packageWait)
        {
            string source = StringHelper.CheckAndAuthLocalSource($@"http://{packageWait.Ip}:{_settings.internalNugetServerPort}", _settings, _security);
            var nugetPackage = _choco.GetLocalChocoPackage(source, packageWait.PackageId, packageWait.PackageVersion, packageWait.PackageHash);
            if (nugetPackage != null)
            {
                return source;
            }
            else
            {
                Log.Write("New local network source url test failed, the package was not received. Id: " + packageWait.PackageId + " | Version: " + packageWait.PackageVersion + " | Hash: " + packageWait.PackageHash);
                return "";
            }
        }

        /// <summary>
        /// Tells every online peer the outcome of our download. Ip is overwritten with ours because
        /// waiters match entries by hash and the downloader's address. Each peer gets its own
        /// connection, and a failing peer is logged and skipped.
        /// </summary>
        internal async Task BroadcastPackageWait(PackageWait packageWait)
        {
            try
            {
                packageWait.Ip = InternalIp;
                foreach (Computer computer in _computersOnline)
                {
                    try
                    {
                        TcpClient sender = new TcpClient(computer.Ip, _settings.internalSocketPort);
                        await SendPackageWait(sender, packageWait, LocalSocket.Commands.PackageAvailability);
                    }
                    catch (Exception e)
                    {
                        Log.Write("BroadcastPackageWait " + computer.Ip + ": " + e.Message);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks peers one at a time. Each can take up to 7 s to connect and 7 s to read, so three
        /// silent peers can add about 21 to 42 seconds. Peers that reply with nothing are left out
        /// of the result.
        /// </summary>
        internal List<PackageInfo> GetPackageInfoFromAllComputers(List<Computer> computersOnline, PackageWait packageWait)
        {
            Log.Write(computersOnline.Count().ToString() + " computers online in local network.");

            var list = new List<PackageInfo>();
            try
            {
                // Skicka PackageInfo-kommando med vårat id, och hash som sökväg i taget till varje
                foreach (Computer computer in computersOnline)
                {
                    try
                    {
                        Log.Write("Asking " + computer.Ip + " about " + packageWait.PackageId + "...");
                        PackageInfo packageInfo = AskForPackageInfo(computer.Ip, packageWait);
                        if(packageInfo != null)
                        {
                            Log.Write("Asking " + computer.Ip + " about " + packageWait.PackageId + " was successful.");
                            list.Add(packageInfo);
                        }
                        else
                        {
                            Log.Write("Asking " + computer.Ip + " about " + packageWait.PackageId + " was not successful.");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("Asking " + computer.Ip + " about " + packageWait.PackageId + " failed: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("GetPackageInfoFromAllComputers: " + e.Message);
            }
            return list;
        }

        internal void AddPackageWaitToList(PackageWait packageWait)
        {
            Log.Write("Adding package wait...");
            lock (PackageWaitingList) PackageWaitingList.Add(packageWait);
            Log.Write("Adding package wait is done.");
        }

        /// <summary>
        /// Handler for a PackageAvailability push. It copies the flags into the first waiting entry
        /// with the same hash and Ip, and the polling loop sees them on its next pass. Pushes with
        /// no matching entry are dropped.
        /// </summary>
        internal void SetPackageWaitAvalibility(PackageWait packageWait)
        {
            Log.Write("Received package avalibility for " + packageWait.PackageId);
            PackageWait packWaitInList;
            lock (PackageWaitingList) packWaitInList = PackageWaitingList.Where(x => x.PackageHash == packageWait.PackageHash && x.Ip == packageWait.Ip).FirstOrDefault();
            if (packWaitInList != null)
            {
                Log.Write("Found package in waiting list, setting avalibility to " + packageWait.Available + " and abort to " + packageWait.AbortWait);
                packWaitInList.Available = packageWait.Available;
                packWaitInList.AbortWait = packageWait.AbortWait;
            }
            else
            {
                Log.Write(packageWait.PackageId + " did not exist in waiting list, ignoring.");
            }
        }

        /// <summary>
        /// Every 30 seconds it checks the waiting list for a pushed abort or availability and, if
        /// there is neither, polls the downloader directly. It stops on abort, on available, or on
        /// no answer, which returns null. On exit it removes all entries for this hash, whatever
        /// their Ip.
        /// </summary>
        internal async Task<PackageWait> WaitForPackageAvalible(PackageWait packageWait)
        {
            Log.Write("Sleeping until we get package available (asking in between).");
            PackageWait packageWaitToReturn = new PackageWait();
            try
            {
                do
                {
                    await Task.Delay(30000);

                    IEnumerable<PackageWait> packageWaitingListFromMem;
                    // The copy is taken under the lock; the filter then runs on the copy outside
                    // it.
                    lock (PackageWaitingList) packageWaitingListFromMem = PackageWaitingList.ToList().Where(x => x.PackageHash == packageWait.PackageHash && x.Ip == packageWait.Ip);

                    // Abort is checked before availability, so an entry with both flags set counts
                    // as an abort.
                    if (packageWaitingListFromMem.Where(x => x.AbortWait).Any())
                    {
                        packageWaitToReturn = packageWaitingListFromMem.FirstOrDefault();
                    }
                    else
                    {
                        if (packageWaitingListFromMem.Where(x => x.Available).Any())
                        {
                            packageWaitToReturn = packageWaitingListFromMem.FirstOrDefault();
                        }
                        else
                        {
                            Log.Write("Asking " + packageWait.Ip + " for packageWait on waiting package: " + packageWait.PackageId);
                            packageWaitToReturn = AskForPackageWait(packageWait);
                            if (packageWaitToReturn != null)
                            {
                                Log.Write("Result: available " + packageWaitToReturn.Available + " and abort " + packageWaitToReturn.AbortWait + " for " + packageWaitToReturn.PackageId);
                            }
                            else
                            {
                                Log.Write("No answer, breaking.");
                            }
                        }
                    }
                    
                } while (packageWaitToReturn != null && (packageWaitToReturn.AbortWait == false && packageWaitToReturn.Available == false));

                
            }
            catch{}

            lock (PackageWaitingList) PackageWaitingList.RemoveAll(x => x.PackageHash == packageWait.PackageHash);
            Log.Write("Breaking waiting loop for " + packageWait.PackageId);
            return packageWaitToReturn;
        }

        /// <summary>
        /// Keeps only peers whose ComputerUID is in computerUIDs and sorts them by speed, then free
        /// disk space. The top peer wins only if it is strictly faster than us, or equally fast
        /// with more free space. Example: we have 1 Gbps and 50 GB; a peer with 1 Gbps and 80 GB is
        /// returned, while a peer with 1 Gbps and 50 GB gives null, so we download ourselves.
        /// </summary>
        internal PackageInfo GetSelectedDownloadSource(List<PackageInfo> packageInfoList, List<string> computerUIDs)
        {
            List<PackageInfo> packs = new List<PackageInfo>();

            try
            {
                foreach (PackageInfo packageInfo in packageInfoList)
                {
                    if (computerUIDs.Where(x => Equals(x, packageInfo.ComputerUID)).Any())
                    {
                        packs.Add(packageInfo);
                    }
                }

                IOrderedEnumerable<PackageInfo> sorted = packs
                                             .OrderByDescending(x => x.NetworkSpeed)
                                             .ThenByDescending(x => x.FreeDiskSpace);

                if (sorted.Any())
                {
                    if (
                        sorted.First().NetworkSpeed > GetNetworkSpeed()
                        ||
                        (sorted.First().NetworkSpeed >= GetNetworkSpeed() &&
                        sorted.First().FreeDiskSpace > GetFreeDiskSpace())
                    )
                    {
                        return sorted.First();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("GetSelectedDownloadSource: " + e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it and all errors are only logged. A peer is
        /// added only when its reply's second part equals the salted "1". A known peer is removed
        /// only when the connect fails to finish in time, not when the handshake fails.
        /// </summary>
        internal async void TestClient(IPAddress address)
        {
            try
            {
                int waitTime = _waitOnConnectTime;
                var list = _computersOnline.ToList();
                var comp = list.FirstOrDefault(x => x.Ip == address.ToString());
                if (comp != null)
                {
                    // Allow a little bit more time for existing comps since
                    // this is more exact check than multicast (broadcast),
                    // and we don't want to remove comps unessesarily
                    waitTime = 5000;
                }
                using TcpClient client = new TcpClient();
                string statusResult = "";
                // Blocks this thread for up to waitTime while the connect runs.
                if (client.ConnectAsync(address, _settings.internalSocketPort).Wait(waitTime))
                {
                    if (client.Connected)
                    { 
                        statusResult = await SendConnectionTest(client);

                        string mac = "";
                        string result = "";
                        // The reply is "MAC|token". A rejection is a single salted "0" token,
                        // which ends up with result empty and is never added.
                        if (statusResult != "" && statusResult.Contains("|"))
                        {
                            mac = statusResult.Split('|')[0];
                            result = statusResult.Split('|')[1];
                        } 

                        if (result != "" && result == _security.SaltSecretWithTime("1"))
                        {
                            AddComputerToList(address.ToString(), mac);
                        }
                    }
                }
                else
                if (comp != null)
                {
                    Log.Write("Removing from online list: " + address.ToString());
                    RemoveComputerFromList(address.ToString());
                }
            }
            catch (Exception e)
            {
                Log.Write("TestClientError: " + e.ToString());
            }
        }

        

        /// <summary>
        /// BlockingCollection cannot remove a given item, so this rotates it. Each item taken that
        /// is not the target is added back, for at most Count takes. Each take waits up to 3
        /// seconds.
        /// </summary>
        private void RemoveComputerFromList(string ip)
        {
            //remove computer from list
            try
            {
                // Gives removed a value for the check below if the loop takes nothing.
                Computer removed = new Computer();
                _computersOnline.Where(x => x.Ip == ip).ToList().ForEach(x =>
                {
                    // TryTake takes the oldest entry: the others taken before this one go back in.
                    for (int i = _computersOnline.Count; i > 0 && _computersOnline.TryTake(out removed, 3000) && removed != x; i--)
                    {
                        _computersOnline.Add(removed);
                    }
                    // The loop ended without taking the target, for example after a timed-out
                    // take.
                    if (removed != x)
                    {
                        Log.Write("Could not remove computer " + ip);
                    }
                });
            }
            catch (Exception e)
            {
                Log.Write("Could not remove computer " + ip + ": " + e.Message.ToString());
            }
        }
        /// <summary>
        /// Skips our own address and any IP already listed. A MAC arriving through the listener
        /// handshake is empty.
        /// </summary>
        private void AddComputerToList(string ip, string mac)
        {
            if (ip != InternalIp)
            {
                try
                {

                    if (!_computersOnline.Any(x => x.Ip == ip))
                    {
                        Log.Write("Adding to online list: " + ip);
                        if (!_computersOnline.TryAdd(new Computer()
                        {
                            Ip = ip,
                            Mac = mac
                        }, 3000))
                        {
                            Log.Write("Could not add computer: " + ip);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write("Could not add computer " + ip + ": " + e.Message.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the command line and the salted domain key, then reads one reply line. Any
        /// exception yields "".
        /// </summary>
        private async Task<string> SendConnectionTest(TcpClient client)
        {
            string result = "";
            try
            {
                using (NetworkStream networkStream = client.GetStream())
                using (StreamWriter writer = new StreamWriter(networkStream))
                using (StreamReader reader = new StreamReader(networkStream))
                {
                    writer.AutoFlush = true;
                    await writer.WriteLineAsync(((int)Commands.ConnectionTest).ToString());
                    await writer.WriteLineAsync(_security.SaltSecretWithTime(_security.DomainKey));      
                    result = await reader.ReadLineAsync();
                }
                client?.Close();
            }
            catch{}
            return result;
        }

        /// <summary>
        /// Connects and reads with 7 second limits. It sends our PackageWait as encrypted JSON and
        /// decodes the peer's encrypted PackageInfo reply. Returns null on timeout, an empty reply,
        /// an empty decryption or any exception.
        /// </summary>
        private PackageInfo AskForPackageInfo(string ip, PackageWait packageWait)
        {
            try
            {
                // Connect to the client
                using (TcpClient tcpClient = new TcpClient())
                {
                    if (tcpClient.ConnectAsync(ip, _settings.internalSocketPort).Wait(7000))
                    {
                        // Send info to the client
                        using (NetworkStream networkStream = tcpClient.GetStream())
                        { 
                            networkStream.ReadTimeout = 7000;
                            networkStream.ReadTimeout = 7000;
                            using (StreamWriter writer = new StreamWriter(networkStream))
                            using (StreamReader reader = new StreamReader(networkStream))
                            {
                                writer.AutoFlush = true;
                                string packageWaitStr = JsonConvert.SerializeObject(packageWait);
                                writer.WriteLine(((int)Commands.PackageInfo).ToString());
                                // Newlines are stripped because the receiver reads exactly one
                                // line per message.
                                writer.WriteLine(_security.EncryptString(packageWaitStr.Replace(Environment.NewLine, "")));
                                string result = reader.ReadLine();
                                tcpClient?.Close();

                                if (!string.IsNullOrEmpty(result))
                                {
                                    result = _security.DecryptString(result);
                                    if (!string.IsNullOrEmpty(result))
                                    {
                                        return JsonConvert.DeserializeObject<PackageInfo>(result);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.Write("Connecting to " + ip + " failed/timed out.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error " + ip + ": " + e.Message);
            }

            return null;
        }
        /// <summary>
        /// Polls packageWait.Ip, the downloader, for its current state, with 7 second connect, read
        /// and write limits. Any failure, including a bad decryption, returns null, which ends the
        /// caller's wait loop.
        /// </summary>
        private PackageWait AskForPackageWait(PackageWait packageWait)
        {
            PackageWait result = null;
            try
            {
                // Connect to the client
                using (TcpClient tcpClient = new TcpClient())
                {
                    if (tcpClient.ConnectAsync(packageWait.Ip, _settings.internalSocketPort).Wait(7000))
                    {
                        // Send info to the client
                        using (NetworkStream networkStream = tcpClient.GetStream())
                        {
                            networkStream.ReadTimeout = 7000;
                            networkStream.WriteTimeout = 7000;
                            using (StreamWriter writer = new StreamWriter(networkStream))
                            using (StreamReader reader = new StreamReader(networkStream))
                            {
                                writer.AutoFlush = true;
                                string packageWaitStr = JsonConvert.SerializeObject(packageWait);
                                writer.WriteLine(((int)Commands.PackageWait).ToString());
                                writer.WriteLine(_security.EncryptString(packageWaitStr.Replace(Environment.NewLine, "")));
                                string resultStr = _security.DecryptString(reader.ReadLine());
                                
                                result = JsonConvert.DeserializeObject<PackageWait>(resultStr);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// One-way message: a command line, then the encrypted PackageWait, with no reply read.
        /// Errors are swallowed, and the client is closed in every non-throwing path.
        /// </summary>
        internal async Task SendPackageWait(TcpClient client, PackageWait packageWait, Commands command)
        {
            try
            {
                using (NetworkStream networkStream = client.GetStream())
                using (StreamWriter writer = new StreamWriter(networkStream))
                using (StreamReader reader = new StreamReader(networkStream))
                {
                    string clientIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    writer.AutoFlush = true;
                    string packageWaitStr = JsonConvert.SerializeObject(packageWait).Replace(Environment.NewLine, "");
                    await writer.WriteLineAsync(((int)command).ToString());
                    Log.Write("Sending packagewait with available " + packageWait.Available + " and abort " + packageWait.AbortWait + " for " + packageWait.PackageId + " to " + clientIP);
                    await writer.WriteLineAsync(_security.EncryptString(packageWaitStr));
                }
                client?.Close();
            }
            catch{}
        }   

        internal void StopListnerTask()
        {
            abortListner = true;
            // Ends the pending accept, so the loop sees the flag.
            Listener?.Stop();
        }

        /// <summary>
        /// Does nothing if a listener already exists. It binds on all interfaces and loops until
        /// abortListner is set. Exceptions from accepting are swallowed so the loop keeps running,
        /// including the one raised when Stop ends a pending accept.
        /// </summary>
        internal async void StartListnerTask()
        {
            try
            {
                if (Listener == null)
                {
                    Listener = new TcpListener(IPAddress.Any, _settings.internalSocketPort);
                    Listener.Start();
                    listenerActive = true;

                    Log.Write("Listening on port " + _settings.internalSocketPort);
                    while (abortListner == false)
                    {
                        try
                        {
                            TcpClient tcpClient = await Listener.AcceptTcpClientAsync();
                            tcpClient.ReceiveBufferSize = _bufferSize;
                            tcpClient.SendBufferSize = _bufferSize;
                            // Not awaited, so each connection is handled concurrently while the
                            // loop goes back to accepting.
                            HandleConnectionAsync(tcpClient);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    Log.Write("stopping listner...");
                    Listener.Server.Close();
                    Listener.Stop();
                    listenerActive = false;
                    Log.Write("stopping listner is done.");
                }
            }
            catch (Exception e)
            {
                Log.Write("StartListnerTask: " + e.ToString());
            }
        }


        /// <summary>
        /// Reads the command number from the first line and runs the matching exchange. The finally
        /// block closes the client on every path, including errors.
        /// </summary>
        private async Task HandleConnectionAsync(TcpClient tcpClient)
        {
            string clientIp = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();

            Log.Write("Client with ip " + clientIp + " connected.");

            try
            {
                using (NetworkStream networkStream = tcpClient.GetStream())
                using (StreamReader reader = new StreamReader(networkStream))
                using (StreamWriter writer = new StreamWriter(networkStream))
                {
                    writer.AutoFlush = true;
                    string strCommand = await reader.ReadLineAsync();

                    // Connection test, for fast check if this is a valid connection to first responding IP
                    if (strCommand == ((int)Commands.ConnectionTest).ToString())
                    {
                        string result = await reader.ReadLineAsync();
                        // Both sides compute SaltSecretWithTime over the shared domain key, so the
                        // line matches only when the two results agree.
                        if (result == _security.SaltSecretWithTime(_security.DomainKey))
                        {
                            // Adds the caller without delaying the reply. Its MAC is not known on
                            // this side.
                            _ = Task.Run(() => AddComputerToList(clientIp, ""));
                            await writer.WriteLineAsync(GetMacAddress() + "|" + _security.SaltSecretWithTime("1"));
                        }
                        else
                        {
                            await writer.WriteLineAsync(_security.SaltSecretWithTime("0"));
                        }
                        return;
                    }
                    else
                    // Check package availability for a specific package
                    if (strCommand == ((int)Commands.PackageInfo).ToString())
                    {
                        await SendPackageInfo(reader, writer);
                        return;
                    }
                    else
                    // Receive file
                    if (strCommand == ((int)Commands.SendFile).ToString())
                    {
                        // Raw file bytes are accepted only after the salted domain key line.
                        if (await reader.ReadLineAsync() == _security.SaltSecretWithTime(_security.DomainKey))
                        {
                            ReceiveFile(reader, writer, networkStream);
                        }
                        return;
                    }
                    else
                    // Send file
                    if (strCommand == ((int)Commands.ReceiveFile).ToString())
                    {
                        return;
                    }
                    else
                    if (strCommand == ((int)Commands.Inventory).ToString())
                    {
                    }
                    else
                    if (strCommand == ((int)Commands.PackageAvailability).ToString())
                    {
                        // Recevived answer from package question
                        string packWaitStr = await reader.ReadLineAsync();
                        // A push from a downloader. It is one encrypted line, and no reply is
                        // written.
                        PackageWait packageWait = JsonConvert.DeserializeObject<PackageWait>(_security.DecryptString(packWaitStr));
                        if (packageWait != null)
                        {
                            SetPackageWaitAvalibility(packageWait);
                        }
                    }
                    else
                    // Check if we've need for a package, requested by client
                    if (strCommand == ((int)Commands.PackageWait).ToString())
                    {
                        await SendPackageWaitInfo(reader, writer);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("HandleConnectionAsync: " + e.Message);
                return;
            }
            finally
            {
                tcpClient.Close();
            }
        }

        /// <summary>
        /// Copies the raw stream into a new GUID-named .txt file in the current directory until the
        /// sender closes the connection.
        /// </summary>
        internal void ReceiveFile(StreamReader reader, StreamWriter writer, NetworkStream networkStream)
        {
            Log.Write("Saving file to: ");
            var filepath = Environment.CurrentDirectory + @"\" + Guid.NewGuid().ToString() + ".txt";
            Log.Write(filepath);
            using (Stream output = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite))
            {
                byte[] buffer = new byte[_bufferSize];
                int read;
                while ((read = networkStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    output.Write(buffer, 0, read);
                }
            }
            Log.Write("Saving is done.");
        }

        /// <summary>
        /// Acts only when the assigned wait has this package's hash. true marks it available and
        /// false marks it aborted. The broadcast runs in the background so the install is not held
        /// up. AssignedPackageWait is cleared afterwards only if it still refers to the same
        /// object, so a newer assignment made meanwhile survives.
        /// </summary>
        internal void CheckAssignedPackageWait(IServerPackage pkg, bool avaliableAbort)
        {
            if (AssignedPackageWait != null && Equals(AssignedPackageWait.PackageHash, pkg.Version.PackageHash))
            {
                AssignedPackageWait.AbortWait = !avaliableAbort;
                AssignedPackageWait.Available = avaliableAbort;
                
                // We don't want to halt the install process to broadcast wait
                PackageWait assignedPackageWait = AssignedPackageWait;
                _ = Task.Run(async () =>
                {
                    await BroadcastPackageWait(assignedPackageWait);
                    if (AssignedPackageWait == assignedPackageWait)
                    {
                        AssignedPackageWait = null;
                    }
                });
            }
        }

        /// <summary>
        /// All three must hold: the hash is in the installed inventory, the NuGet server is
        /// started, and our own local NuGet url returns the exact package.
        /// </summary>
        internal bool DoesPackageExist(string id, string version, string hash)
        {
            bool inInventory = _choco._lists.InstalledLocal.Exists(hash);
            string internalSource = StringHelper.CheckAndAuthLocalSource($@"http://{InternalIp}:{_settings.internalNugetServerPort}", _settings, _security);
            var nugetOnFilesystem = _choco.GetLocalChocoPackage(internalSource, id, version, hash);
            bool isAvalible = (inInventory && _settings.nugetServerStarted && (nugetOnFilesystem != null));
            if (isAvalible == false)
            {
                Log.Write("Exist:", inInventory, "Nuget server started:", _settings.nugetServerStarted, "Local nuget package found:", nugetOnFilesystem == null ? "No" : "Yes");
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Answers a PackageInfo query with our address, UID, disk, speed, download count and
        /// whether we can serve the requested version and hash.
        /// </summary>
        internal async Task SendPackageInfo(StreamReader reader, StreamWriter writer)
        {
            string packageWaitStr = await reader.ReadLineAsync();
            PackageWait packageWait = JsonConvert.DeserializeObject<PackageWait>(_security.DecryptString(packageWaitStr));
            Log.Write("Client asking about: " + packageWait.PackageId);

            bool avaliable = DoesPackageExist(packageWait.PackageId, packageWait.PackageVersion, packageWait.PackageHash);

            PackageInfo pack = new PackageInfo()
            {
                Ip = InternalIp,
                ComputerUID = _settings.ComputerUID,
                FreeDiskSpace = GetFreeDiskSpace(),
                NetworkSpeed = GetNetworkSpeed(),
                Version = packageWait.PackageVersion,
                Exist = avaliable,
                CurrentlyDownloading = downloadingClients,
                ComputerName = Environment.MachineName,
                NugetServerStarted = _settings.nugetServerStarted
            };
            Log.Write("Sending package info for", packageWait.PackageId, "with Available:", avaliable);
            await writer.WriteLineAsync(_security.EncryptString(JsonConvert.SerializeObject(pack).Replace(Environment.NewLine, "")));
        }

        /// <summary>
        /// Answers a poll from a waiting peer. If the package exists it replies available with no
        /// abort. If it does not exist but we are assigned this hash, both flags are false so the
        /// peer keeps waiting. Otherwise the reply is an abort. Ip is set to ours because the
        /// poller matches by our address.
        /// </summary>
        internal async Task SendPackageWaitInfo(StreamReader reader, StreamWriter writer)
        {
            string packageWaitStr = await reader.ReadLineAsync();
            PackageWait packageWait = JsonConvert.DeserializeObject<PackageWait>(_security.DecryptString(packageWaitStr));
            Log.Write("Client asking " + packageWait.Ip + " packageWait for: " + packageWait.PackageId);

            bool avaliable = DoesPackageExist(packageWait.PackageId, packageWait.PackageVersion, packageWait.PackageHash);

            if (avaliable == false && (AssignedPackageWait == null || AssignedPackageWait.PackageHash != packageWait.PackageHash))
            {
                packageWait.AbortWait = true;
            }
            else
            {
                packageWait.AbortWait = false;
            }

            packageWait.Available = avaliable;

            packageWait.Ip = InternalIp;

            Log.Write("Sending packageWait: available " + packageWait.Available + " abort " + packageWait.AbortWait + " for " + packageWait.PackageId);
            await writer.WriteLineAsync(_security.EncryptString(JsonConvert.SerializeObject(packageWait).Replace(Environment.NewLine, "")));
        }

        /// <summary>
        /// Reports the C drive only, and returns 0 on any failure. That 0 makes this machine lose
        /// disk-space tie-breaks.
        /// </summary>
        internal long GetFreeDiskSpace()
        {
            try
            {
                DriveInfo cDrive = new DriveInfo("C");
                if (cDrive != null)
                {
                    return cDrive.AvailableFreeSpace;
                }
            }
            catch{}
            return 0;
        }

        /// <summary>
        /// Speed, in bits per second, of the interface that carries InternalIp. Returns 0 when no
        /// interface matches or an error occurs.
        /// </summary>
        internal long GetNetworkSpeed()
        {
            try
            {
                var card = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.GetIPProperties().UnicastAddresses.Where(y => y.Address.ToString() == InternalIp).Any());
                if (card.Any())
                {
                    return card.First().Speed;
                }
            }
            catch{}
            return 0;
        }


        /// <summary>
        /// Uses the first Ethernet interface that is up and joins its hex digits in pairs, so
        /// 001A2B3C4D5E becomes 00-1A-2B-3C-4D-5E. Returns an empty string when there is no such
        /// interface.
        /// </summary>
        private static string GetMacAddress()
        {
            string macAddresses = string.Empty;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    macAddresses = nic.GetPhysicalAddress().ToString();

                    macAddresses = string.Join("-", Regex.Matches(macAddresses, ".{2}").Cast<Match>());
                    break;
                }
            }

            return macAddresses;
        }
    }
}
