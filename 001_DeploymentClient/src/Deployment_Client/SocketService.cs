using H.Socket.IO;
using H.Socket.IO.EventsArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deployment_Client.Components;

namespace Deployment_Client
{
    class SocketService
    {
        private Components.Settings _settings;
        private Components.Security _security;
        private Components.PSService _powerShell = new Components.PSService();
        private BlockingCollection<Tuple<string, object>> _eventQue = new BlockingCollection<Tuple<string, object>>();
        internal object toSendLock = new Object();
        internal List<Models.SocketAction> toSendList = new List<Models.SocketAction>();
        private Choco _choco;


        internal SocketService(Settings settings, Components.Security security, Choco choco)
        {
            _settings = settings;
            _security = security;
            _choco = choco;

            Task.Run(() =>
            {
                return StartEventQue();
            });
        }

        internal H.Socket.IO.SocketIoClient client;

        internal async Task<Boolean> ConnectToSocket(CancellationToken token)
        {
            try
            {
                _settings.socketConnecting = true;

                if (File.Exists(_security.AuthKeyFile) && _security.DomainKey != "" && _security.GetToken())
                {
                    Log.Write("Connecting to socket...");

                    if (client != null)
                        client.Dispose();

                    client = new H.Socket.IO.SocketIoClient();

                    if (_settings.proxy != null)
                        client.Proxy = _settings.proxy;

                    if (!token.IsCancellationRequested && InitSocketListners(_settings) && !token.IsCancellationRequested)
                    {
                        await client.ConnectAsync(new Uri(_settings.SocketBaseURL + "?computerUID=" + _settings.ComputerUID + "&token=" + _security.token + "&domainKey=" + _security.DomainKey));

                        if (await _choco.WaitForSocketConnection(true, 5))
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("ERROR:", "ConnectToSocket:", e.Message);
            }
            _settings.socketConnecting = false;
            return false;
        }

        internal async Task Reset()
        {
            try
            {
                if (client != null)
                {
                    try { await client.DisconnectAsync(); } catch { }
                    try { client.Dispose(); } catch { }
                    client = null;
                }

                _choco._lists.Schedule.RemoveAllSync(x => true);

                _settings.socketConnected = false;

                if (_settings.processingInventory)
                {
                    _settings.abortInventory = true;
                }
                else
                {
                    _settings.abortInventory = false;
                }
               
                _settings.inventoryPackageChangeDone = false;
                _settings.firstPackageChangeDone = false;
                _settings.firstGroupPackageChangeDone = false;
                _settings.firstSourceChangeDone = false;
                _settings.socketConnecting = false;
            }
            catch(Exception e)
            {
                Log.Write("Reset error:", e.Message);
            }
        }

        internal void SendComputerStatus()
        {
            if (_settings.socketConnected && !_settings.socketConnecting)
            {
                Log.Write("Emitting computer status...");
                JObject obj = _settings.GetComputerInfoObj();

                Send("computerChange", obj);

                Log.Write("Emitting computer status is done.");
            }
        }

        internal Boolean InitSocketListners(Settings settings)
        {
            try
            {
                Log.Write("Setting listners.");

                if (client != null)
                {
                    // On socket connection
                    client.Connected += (sender, args) => {
                        try
                        {
                            settings.socketConnected = true;
                            settings.socketConnecting = false;
                            Log.Write("Connecting to socket is done.");

                            SendComputerStatus();

                            SendSocketActions();
                        }
                        catch (Exception e)
                        {
                            Log.Write("ERROR: Socket connected event: " + e.Message);
                        }
                    };

                    // On error
                    client.ExceptionOccurred += (sender, args) =>
                    {
                        try
                        {
                            Log.Write("Socket: ExceptionOccurred:");

                            Reset();
                        }
                        catch (Exception e)
                        {
                            Log.Write(string.Format("ERROR: Socket: ExceptionOccurred: {0} {1}", args.Value, e.Message));
                        }
                    };

                    // On error
                    client.ErrorReceived += (sender, args) =>
                    {
                        try
                        {
                            Log.Write("Socket: ErrorReceived: Namespace: " + args.Namespace + ", Value: " + args.Value);

                            settings.socketConnected = false;
                        }
                        catch (Exception e)
                        {
                            Log.Write("ERROR: Socket: ErrorReceived: " + e.Message);
                        }
                    };

                    client.Disconnected += (sender, args) => {
                        Log.Write("Socket: Disconnected:");

                        if (args.Status != null)
                            Log.Write(string.Format("Status: {0}", args.Status.Value));

                        Log.Write("Reason: " + args.Reason);

                        Reset();
                    };

                    // Listen
                    client.On<dynamic>("inventoryChange", data => {
                        try
                        {
                            if (data.command.name.ToString() == "inventory" && data.command.status.ToString() == "pending" && !settings.processingInventory)
                                _choco.DoInventory();
                        }
                        catch (Exception e)
                        {
                            Log.Write("inventoryChange: " + e.Message);
                        }
                    });

                    client.On<dynamic>("sourceChange", data => {
                        try
                        {
                            if (data != null && data.sources != null)
                            {
                                Log.Write("Got sourceChange");

                                List<Models.Source> receivedSources = data.sources.ToObject<List<Models.Source>>();

                                foreach (Models.Source Source in receivedSources)
                                {
                                    if (!_choco.packageSources.ToList().Where(x => x.Uid == Source.Uid).Any())
                                    {
                                        Log.Write("New source added: " + Source.Name);
                                        _choco.packageSources.Add(Source);
                                    }
                                }

                                if (!settings.firstSourceChangeDone)
                                    settings.firstSourceChangeDone = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("sourceChange: " + e.Message);
                        }
                    });

                    client.On<dynamic>("logRequest", data => {
                        try
                        {
                            if (data != null)
                                if (data.computerUIDs != null && data.computerUIDs.ToString().Contains(settings.ComputerUID))
                                {
                                    Log.Write("Sending log...");

                                    JObject obj = _choco.GetBaseObj();
                                    obj.Add("dpLog", Log.GetLogText());
                                    obj.Add("dpLogSent", DateTime.UtcNow.ToString("o"));

                                    Send("systemInfoChange", obj);

                                    Log.Write("Sending log is done.");
                                }
                        }
                        catch (Exception e)
                        {
                            Log.Write("logRequest: " + e.Message);
                        }
                    });

                    client.On<dynamic>("WOLRequest", data => {
                        try
                        {
                            if (data != null)
                            {
                                _ = Task.Run(() =>
                                {
                                    if (data.data.macAddresses != null)
                                    {
                                        Log.Write("Got WOL-request.");

                                        List<String> macAddresses = JsonConvert.DeserializeObject<List<String>>(data.data.macAddresses.ToString());

                                        Log.Write(data.data.ToString());

                                        Log.Write("Waking computers...");

                                        Components.WOL.SendMultiple(macAddresses);

                                        Log.Write("Waking computers is done.");
                                    }
                                }).ContinueWith(t => Log.Write("WOLRequest: " + t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("WOLRequest: " + e.Message);
                        }
                    });

                    client.On<dynamic>("localInventoryChange", data => {
                        try
                        {
                            if (data != null && !_choco.remoteApps.Any())
                                _choco.remoteApps = JsonConvert.DeserializeObject<List<Models.Application>>(JsonConvert.SerializeObject(data.applications));
                        }
                        catch (Exception e)
                        {
                            Log.Write("localInventoryChange: " + e.Message);
                            Log.Write(string.Format("localInventoryChange: {0}", (object)data));
                        }

                        if (!settings.firstLocalInventoryChangeDone)
                            settings.firstLocalInventoryChangeDone = true;
                    });

                    client.On<dynamic>("packageChange", data => {
                        try
                        {
                            Task.Run(() => {
                                _choco.PackageChange(data);
                            });
                        }
                        catch (Exception e)
                        {
                            Log.Write("packageChange: " + e.Message);
                        }
                    });

                    client.On<string>("psCommand", data => {
                        try
                        {
                            _ = Task.Run(() => {

                                _powerShell.PSStream(data, psStream);    
                            });

                            void psStream(string status, string type,string message)
                            {
                                JObject jresp = new JObject
                                {
                                    new JProperty("type" , type),
                                    new JProperty("value" , message)
                                };

                                if(status != null)
                                {
                                    jresp.Add(new JProperty("status", status));
                                }

                                Send("psStream", jresp);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("psCommand: " + e.Message);
                        }
                    });

                    client.On<dynamic>("cancelPackageSchedule", data => {
                        _= Task.Run(() =>
                        {
                            try
                            {
                                if (data != null && data.computerUIDs != null && data.packages != null)
                                {
                                    string computerUID = settings.ComputerUID;

                                    if (((List<String>)data.computerUIDs.ToObject<List<String>>()).Any(x => x == computerUID))
                                    {
                                        foreach (Fluent.ServerPackageExtended package in new Fluent.PackageList(data.packages.ToObject<List<Models.ServerPackage>>()))
                                            _choco.RemoveMatchingFromScheduleQue(package);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write("cancelPackageSchedule: " + e.Message);
                            }                            
                        });
                    });

                    return true;
                }
                else
                {
                    Log.Write("Client instance is null.");
                }
            }
            catch (Exception e)
            {
                Log.Write("InitSocketListners: " + e.Message);
            }
           
            settings.socketConnecting = false;
            settings.socketConnected = false;

            return false;
        }

        internal Boolean Send(string eventName, object data)
        {
            try
            {
                if (client != null)
                {

                    if (_settings.socketConnected && !_settings.socketConnecting)
                    {
                        _eventQue.TryAdd(new Tuple<string, object>(eventName, data), -1);

                        return true;
                    }
                }   
            }
            catch (Exception e)
            {
                Log.Write("Send(): " + e.Message);
            }
            return false;
        }

        internal void RemoveFromSendList(Models.SocketAction action, object objLock, List<Models.SocketAction> list)
        {
            try
            {
                lock (objLock)
                {
                    list.RemoveAll(x => Equals(x, action));
                }
            }
            catch (Exception e)
            {
                Log.Write("Could not remove from list: " + e.Message);
            }
        }

        internal async Task SendSocketActions()
        {
            try
            {
                if (toSendList.Any())
                {
                    Log.Write("Sending socket actions: " + toSendList.Count().ToString());

                    foreach (Models.SocketAction action in toSendList.ToList())
                    {
                        if (Send(action.eventName, action.data))
                        {
                            RemoveFromSendList(action, toSendLock, toSendList);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("SendSocketActions: " + e.Message);
            }
        }

        private async Task StartEventQue()
        {
            Log.Write("EventQue is started.");
            foreach (var eventData in _eventQue.GetConsumingEnumerable())
            {
                var socketClient = client;
                try
                {
                    if (socketClient == null)
                        throw new InvalidOperationException("Client instance is null.");
                    await socketClient.Emit(eventData.Item1, (dynamic)eventData.Item2);
                }
                catch (Exception e)
                {
                    Log.Write("Could not emit: " + e.Message);
                    lock (toSendLock)
                        toSendList.Add(new Models.SocketAction { eventName = eventData.Item1, data = eventData.Item2 });
                }
            }
            Log.Write("EventQue has ended.");
        }
    }
}
