// Stand-in for the device: a TP-Link smart plug (one outlet) or power strip (N outlets) on 127.0.0.1. It speaks
// the device's framing (a 4-byte big-endian length, then the JSON scrambled with a rolling XOR), answers
// get_sysinfo and set_relay_state, several requests per connection, and keeps each outlet's state.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TPLinkDevice
{
    public class SmartPlug : IDisposable
    {
        private const string DeviceId = "80061A2B3C4D5E6F708192A3B4C5D6E7F8091A2B";
        private readonly TcpListener _listener;
        private readonly bool _strip;
        private int _requests;

        /// <summary>Listens on 127.0.0.1 at that port (0 picks a free one) as a plug (1 outlet) or a strip.</summary>
        public SmartPlug(int port, int outlets)
        {
            _strip = outlets > 1;
            States = new bool[outlets];
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public int Port { get; }

        /// <summary>Each outlet's relay, true for on.</summary>
        public bool[] States { get; }

        /// <summary>How many requests have arrived.</summary>
        public int Requests => _requests;

        public void Dispose() => _listener.Stop();

        private string OutletId(int index) => _strip ? DeviceId + index.ToString("D2") : DeviceId;

        private async Task Accept()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var header = new byte[4];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(header);
                        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                        stream.ReadExactly(body);
                        var request = Encoding.UTF8.GetString(Unscramble(body));
                        Interlocked.Increment(ref _requests);
                        Console.WriteLine("Received: " + request);
                        stream.Write(Frame(Answer(JObject.Parse(request)).ToString(Formatting.None)));
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                }
            }
        }

        private JObject Answer(JObject request)
        {
            var system = new JObject();
            lock (States)
            {
                foreach (var method in (request["system"] as JObject ?? new JObject()).Properties())
                {
                    if (method.Name == "get_sysinfo")
                        system[method.Name] = SysInfo();
                    else if (method.Name == "set_relay_state")
                        system[method.Name] = SetRelayState((int)method.Value["state"], request["context"]?["child_ids"]);
                    else
                        system[method.Name] = new JObject { ["err_code"] = -2, ["err_msg"] = "method not support" };
                }
            }
            return new JObject { ["system"] = system };
        }

        private JObject SysInfo()
        {
            // A real device's get_sysinfo reply carries many more fields, such as model, sw_ver
            // and mac. This stub answers only with the alias, deviceId and the relay states.
            var info = new JObject { ["alias"] = _strip ? "Power strip" : "Smart plug", ["deviceId"] = DeviceId };
            if (_strip)
                info["children"] = new JArray(States.Select((on, i) =>
                    new JObject { ["id"] = OutletId(i), ["state"] = on ? 1 : 0, ["alias"] = "Outlet " + (i + 1) }));
            else
                info["relay_state"] = States[0] ? 1 : 0;
            return info;
        }

        /// <summary>Switches the outlets named in child_ids, or without them the plug's own relay.</summary>
        private JObject SetRelayState(int state, JToken childIds)
        {
            var ids = childIds?.Values<string>().ToList() ?? new[] { DeviceId }.ToList();
            var found = Enumerable.Range(0, States.Length).Where(i => ids.Contains(OutletId(i))).ToList();
            foreach (var i in found)
                States[i] = state == 1;
            return new JObject { ["err_code"] = found.Count == ids.Count ? 0 : -1 };
        }

        // The rolling XOR: the key starts at 0xAB, and each scrambled byte is the key for the next one.
        private static byte[] Unscramble(byte[] scrambled)
        {
            var plain = new byte[scrambled.Length];
            var key = 0xAB;
            for (var i = 0; i < scrambled.Length; i++)
            {
                plain[i] = (byte)(key ^ scrambled[i]);
                key = scrambled[i];
            }
            return plain;
        }

        private static byte[] Frame(string json)
        {
            var plain = Encoding.UTF8.GetBytes(json);
            var frame = new byte[4 + plain.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, plain.Length);
            var key = 0xAB;
            for (var i = 0; i < plain.Length; i++)
                frame[4 + i] = (byte)(key ^= plain[i]);
            return frame;
        }

        /// <summary>Arguments: port (0 picks a free one) and the number of outlets (1 is a plug).</summary>
        public static void Main(string[] args)
        {
            var outlets = args.Length > 1 ? int.Parse(args[1]) : 1;
            var plug = new SmartPlug(args.Length > 0 ? int.Parse(args[0]) : 9999, outlets);
            Console.WriteLine("Device stand-in with {0} outlet(s) on 127.0.0.1:{1}; 'on N' or 'off N' switches outlet N at the device", outlets, plug.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && (words[0] == "on" || words[0] == "off") && int.TryParse(words[1], out var n) && n >= 1 && n <= outlets)
                    lock (plug.States)
                        plug.States[n - 1] = words[0] == "on";
                else
                    Console.WriteLine("Type 'on N' or 'off N', N from 1 to {0}", outlets);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
