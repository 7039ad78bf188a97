// Stand-in for the H.Socket.IO client library (not served here): only the members SocketService uses.
// The Socket.IO protocol itself is handled by the served SocketIOClient package; payloads are read and written with Newtonsoft.Json.
using H.Socket.IO.EventsArgs;
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace H.Socket.IO
{
    public class SocketIoClient : IDisposable
    {
        private SocketIO _socket;
        private readonly List<KeyValuePair<string, Action<SocketIOResponse>>> _handlers = new List<KeyValuePair<string, Action<SocketIOResponse>>>();

        public IWebProxy Proxy { get; set; }

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<ExceptionOccurredEventArgs> ExceptionOccurred;
        public event EventHandler<ErrorReceivedEventArgs> ErrorReceived;

        // Completes once connected, after the Connected handlers have run; throws when the connection fails.
        public async Task ConnectAsync(Uri uri)
        {
            var options = new SocketIOOptions
            {
                // The caller reconnects by itself with a new client.
                Reconnection = false,
                Query = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split(new[] { '=' }, 2))
                    .Select(x => new KeyValuePair<string, string>(x[0], x.Length > 1 ? x[1] : ""))
                    .ToList()
            };

            _socket = new SocketIO(new Uri(uri.GetLeftPart(UriPartial.Path)), options);

            if (Proxy != null)
            {
                // The web socket transport takes no proxy, so stay on HTTP long-polling through it.
                options.AutoUpgrade = false;
                _socket.HttpClient = new HttpClient(new HttpClientHandler { Proxy = Proxy, UseProxy = true });
            }

            var connected = new TaskCompletionSource<bool>();

            _socket.OnConnected += (sender, args) =>
            {
                Connected?.Invoke(this, EventArgs.Empty);
                connected.TrySetResult(true);
            };
            _socket.OnDisconnected += (sender, reason) =>
            {
                WebSocketCloseStatus? status = null;
                if (reason == DisconnectReason.IOServerDisconnect || reason == DisconnectReason.IOClientDisconnect)
                    status = WebSocketCloseStatus.NormalClosure;
                Disconnected?.Invoke(this, new DisconnectedEventArgs(reason, status));
                connected.TrySetException(new Exception("Disconnected: " + reason));
            };
            _socket.OnError += (sender, error) =>
            {
                ErrorReceived?.Invoke(this, new ErrorReceivedEventArgs(_socket.Namespace, error));
                connected.TrySetException(new Exception(error));
            };

            foreach (var handler in _handlers)
                _socket.On(handler.Key, handler.Value);

            try
            {
                await _socket.ConnectAsync();
            }
            catch (Exception e)
            {
                ExceptionOccurred?.Invoke(this, new ExceptionOccurredEventArgs(e));
                throw;
            }
            await connected.Task;
        }

        public async Task DisconnectAsync()
        {
            if (_socket != null)
                await _socket.DisconnectAsync();
        }

        // The first argument of the event, read with Newtonsoft: an object gives a JObject for dynamic, a JSON string a string.
        public void On<T>(string eventName, Action<T> action)
        {
            Action<SocketIOResponse> handler = response => action(JsonConvert.DeserializeObject<T>(response.GetValue(0).GetRawText()));

            _handlers.Add(new KeyValuePair<string, Action<SocketIOResponse>>(eventName, handler));
            _socket?.On(eventName, handler);
        }

        // The data goes out as its Newtonsoft JSON (a JObject or JArray as the JSON it holds).
        public Task Emit(string eventName, object data)
        {
            using (var document = JsonDocument.Parse(JsonConvert.SerializeObject(data)))
                return _socket.EmitAsync(eventName, document.RootElement.Clone());
        }

        public void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
