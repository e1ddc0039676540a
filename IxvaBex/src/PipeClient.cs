using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace IxvaBex
{
    /// <summary>
    /// The tray's end of the service's named pipe.
    ///
    /// Wire format: UTF-8 text, one JSON object a line, both ways; enums go by name.
    /// To the service: {"cmd": "&lt;command&gt;", "data": &lt;data or null&gt;}, the commands being the
    /// PIPE_CMD_ constants. SendFlagCommand sends its flag as data; PIPE_CMD_REPLY carries a
    /// HIPServiceRequestMessage {"kind", "provider", "username", "password"}.
    /// From the service: an object whose "type" names its kind, its other fields being the
    /// DataMember / JsonProperty names of the class it is read into:
    ///   "status"             HIPServiceStatusFeed ("details" is a JSON string holding a PeerData)
    ///   "map_status"         HIPMapStatusFeed {"data": {"connected": bool}}
    ///   "oidc_url"           HIPOIDCURLMessageMessage {"url"}
    ///   "uauth_status"       HIPOwnUAuthStatusMessage ("data" is a JSON string holding an OwnUAuthStatus)
    ///   "request"            ServiceRequestItem {"kind", "additionalData": {string: string}}
    ///   "reply_confirmation" HIPErrorMessage {"error_code", "error_message"}, with "kind" and
    ///                        "session_timeout" (seconds)
    /// A line that cannot be read is logged and skipped.
    /// </summary>
    public class PipeClient
    {
        public const string PIPE_CMD_OPEN = nameof(PipeCommand.Open);
        public const string PIPE_CMD_CLOSE = nameof(PipeCommand.Close);
        public const string PIPE_CMD_TOGGLE_FW_MODE = "ToggleFwMode";
        public const string PIPE_CMD_UAUTH_GET_STATUS = "UAuthGetStatus";
        public const string PIPE_CMD_UAUTH_LOGOUT = "UAuthLogout";
        public const string PIPE_CMD_PEER_FEED_SUBSCRIBE = "PeerFeedSubscribe";
        public const string PIPE_CMD_PEER_FEED_UNSUBSCRIBE = "PeerFeedUnsubscribe";
        public const string PIPE_CMD_REPLY = "Reply";

        const int ConnectTimeoutMs = 200;

        static readonly Dictionary<string, Type> incomingTypes = new Dictionary<string, Type>
        {
            { "status", typeof(HIPServiceStatusFeed) },
            { "map_status", typeof(HIPMapStatusFeed) },
            { "oidc_url", typeof(HIPOIDCURLMessageMessage) },
            { "uauth_status", typeof(HIPOwnUAuthStatusMessage) },
            { "request", typeof(ServiceRequestItem) },
        };

        readonly string pipeName;
        readonly object sync = new object();
        NamedPipeClientStream pipe;
        StreamWriter writer;

        readonly Lazy<RunningServiceInfo> info = new Lazy<RunningServiceInfo>(() => new RunningServiceInfo());
        public RunningServiceInfo runningServiceInfo => info.Value;

        public PipeClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// A pipe that cannot be opened in time leaves the client unconnected, to be tried again.
        /// </summary>
        public void Connect()
        {
            lock (sync)
            {
                if (isConnected())
                    return;
                var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(ConnectTimeoutMs);
                }
                catch (Exception e)
                {
                    TORVOTIADebug.Debug($"Pipe {pipeName} not connected: {e.Message}");
                    stream.Dispose();
                    return;
                }
                pipe = stream;
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                // One not made yet has no requests or errors to forget.
                if (info.IsValueCreated)
                    runningServiceInfo.OnConnecting();
                var reader = new StreamReader(stream, Encoding.UTF8);
                new Thread(() => { ReadLines(reader, Dispatch); Lost(stream); }) { IsBackground = true, Name = "PipeReader" }.Start();
            }
        }

        /// <summary>
        /// Closing the stream also ends the reader.
        /// </summary>
        public void Close()
        {
            lock (sync)
            {
                pipe?.Dispose();
                pipe = null;
                writer = null;
            }
        }

        /// <summary>
        /// The reader has ended: a pipe the service has ended is dropped and the status goes back
        /// to waiting for the service. One closed by Close, or already replaced, is left alone.
        /// </summary>
        void Lost(NamedPipeClientStream stream)
        {
            lock (sync)
            {
                stream.Dispose();
                if (pipe != stream)
                    return;
                pipe = null;
                writer = null;
            }
            // RunningServiceInfo is made on the UI thread; one not made yet has no status to reset.
            if (info.IsValueCreated)
                runningServiceInfo.SetStatus(HIPStatus.WaitingForService);
        }

        public bool isConnected()
        {
            lock (sync)
                return pipe != null && pipe.IsConnected;
        }

        /// <summary>
        /// Polled while the service runs: a lost pipe puts the status back to waiting for the
        /// service, and an unconnected client connects.
        /// </summary>
        public void CheckStatus()
        {
            if (pipe != null && !isConnected())
            {
                Close();
                runningServiceInfo.SetStatus(HIPStatus.WaitingForService);
            }
            if (!isConnected())
                Connect();
        }

        public void Send(string command, object data = null)
        {
            var message = new JObject { ["cmd"] = command, ["data"] = data == null ? null : JToken.FromObject(data, serializer) };
            string line = message.ToString(Formatting.None);
            if (!isConnected())
                Connect();
            lock (sync)
            {
                if (writer == null)
                    throw new IOException($"The service's pipe {pipeName} is not connected");
                writer.WriteLine(line);
            }
        }

        public void SendFlagCommand(string command, bool flag)
        {
            Send(command, flag);
        }

        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        /// <summary>
        /// Reads the lines until the stream ends, handing each message on; a line that cannot be
        /// read is logged and skipped.
        /// </summary>
        internal static void ReadLines(TextReader reader, Action<object> handle)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    object message;
                    try
                    {
                        message = Read(line);
                    }
                    catch (Exception e)
                    {
                        TORVOTIADebug.Error($"{HIPError.BadJson}: {e.Message} in {line}");
                        continue;
                    }
                    handle(message);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                TORVOTIADebug.Debug("Pipe reader ended: " + e.Message);
            }
        }

        /// <summary>
        /// One line into its class; a reply confirmation becomes (kind, message, session_timeout).
        /// </summary>
        internal static object Read(string line)
        {
            JObject json = JObject.Parse(line);
            string type = (string)json["type"];
            if (type == "reply_confirmation")
                return (json["kind"].ToObject<HIPServiceRequestKind>(), json.ToObject<HIPErrorMessage>(), (int?)json["session_timeout"] ?? 0);
            if (type == null || !incomingTypes.TryGetValue(type, out Type target))
                throw new InvalidDataException($"unknown message type '{type}'");
            return json.ToObject(target);
        }

        void Dispatch(object message)
        {
            Utils.NoTryInDebugger(() =>
            {
                switch (message)
                {
                    case IFeedObject feed:
                        feed.Handle(this);
                        break;
                    case ServiceRequestItem request:
                        runningServiceInfo.AddCurrentServiceRequestIfNeeded(request);
                        break;
                    case ValueTuple<HIPServiceRequestKind, HIPErrorMessage, int> confirmation:
                        runningServiceInfo.HandleServiceRequestReplyConfirmation(confirmation.Item1, confirmation.Item2, confirmation.Item3);
                        break;
                }
            }, $"Handling {message}");
        }
    }
}
