/*
 * Sends text commands to a device over TCP one at a time. Each command is encoded with an autokey
 * XOR scheme behind a four-byte length prefix, and each decoded reply is passed to DataHandler.
 * SendMethod queues a command and starts sending only when the queue was empty. SendQueue connects
 * if needed, then ConnectCallback or SendQueue sends the head of the queue, and TCPCallback hands
 * on the reply and calls SendQueue again to send the next command or disconnect. Initialize must
 * run before Start, and Start before any command, because they create the queue and the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.CrestronIO;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.Display;

namespace Telmero.TPLink.PowerController
{
    class TPLinkTransport : ATransportDriver
    {
        string _host;
        int _port;
        TCPClient _tcpClient;
        /// <summary>
        /// Pending commands. A command leaves the queue just as it is sent, so the count tells
        /// SendMethod whether a send is already under way.
        /// </summary>
        Queue<string> _commands;
        PersistData _persistData;

        public TPLinkTransport()
        {
        }



        public void Initialize(string host, int port)
        {
            _host = host;
            _port = port;
            _commands = new Queue<string>();
            PrintLog("Transport > Connecting to {0}:{1}", _host, _port);
        }

        /// <summary>
        /// Formatting happens only when parameters are given, so braces in a plain message are left
        /// alone. A non-empty queue means a connect or send is already running, and the new command
        /// waits until TCPCallback reaches it.
        /// </summary>
        public override void SendMethod(string message, object[] paramaters)
        {
            if (paramaters.Length > 0)
                message = string.Format(message, paramaters);

            var count = _commands.Count;
            _commands.Enqueue(message);
            if (count == 0)
                SendQueue();
        }

        private void SendQueue()
        {
            // Closing after the last reply gives one connection per burst of commands. The next
            // command connects again through the branch below.
            if (_commands.Count == 0 && _tcpClient.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                PrintLog("Queue Empty > Disconnecting");
                _tcpClient.DisconnectFromServer();
                return;
            }
            // With nothing queued, a link the plug has closed is not opened again.
            if (_commands.Count == 0)
                return;
            if (_tcpClient.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                PrintLog("Connecting");
                // The dequeue happens in ConnectCallback only after a successful connect. If the
                // connect fails, the queue is dropped, so the next command connects again.
                var _res = _tcpClient.ConnectToServerAsync(ConnectCallback);
                if (_res != SocketErrorCodes.SOCKET_OK)
                {
                    PrintLog("Connect Error: {0}", _res);
                    _commands.Clear();
                    return;
                }

            }
            else
            {
                SendMethod(_commands.Dequeue());
            }
        }

        private void ConnectCallback(TCPClient tcpClient)
        {
            var _stat = tcpClient.ClientStatus;
            if (_stat != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                PrintLog("ConnectCallback Error: {0}", _stat);
                _commands.Clear();
                return;
            }
            SendMethod(_commands.Dequeue());
        }

        private void SendMethod(string message)
        {
            try
            {
                PrintLog("Sending Command: {0}", message);

                // For example, the two-byte message "{}" goes out as the length bytes 00 00 00 02
                // followed by two encoded bytes.
                var _data = Encrypt(Encoding.Default.GetBytes(message));
                var _err = _tcpClient.SendData(_data, _data.Length);
                PrintLog("Sending Resp: {0}", _err);
                // The reply arrives in TCPCallback, which moves the queue on. The command just
                // sent has already been dequeued.
                var _recvResp = _tcpClient.ReceiveDataAsync(TCPCallback);
                PrintLog("Recevie Resp: {0}", _recvResp);
            }
            catch (Exception e)
            {
                PrintLog("SEND_ERR: {0}", e.Message);
                // No reply follows a failed send, so the queue is dropped for the next command.
                _commands.Clear();
            }
        }

        private void TCPCallback(TCPClient tcpClient, int rxSize)
        {
            // A zero-byte read on a closed socket means the device dropped the link. Any remaining
            // commands reconnect through SendQueue, and an empty queue just stops.
            if (rxSize == 0 && tcpClient.ClientStatus == SocketStatus.SOCKET_STATUS_NO_CONNECT)
            {
                if (_commands.Count > 0)
                    SendQueue();
                return;
            }

            PrintLog("Received {0} bytes", rxSize);
            var _recv = new byte[rxSize];

            // Only the first rxSize bytes of the client's incoming buffer belong to this read.
            Array.Copy(tcpClient.IncomingDataBuffer, _recv, rxSize);
            var _data = Decrypt(_recv);
            var _payload = Encoding.Default.GetString(_data, 0, _data.Length);
            DataHandler?.Invoke(_payload.Trim());
            SendQueue();
        }

        public override void Start()
        {

            PrintLog("Transport Start");
            // Each Start replaces the client with a new one, because Stop disposes it. The 1024
            // sets its receive buffer size.
            _tcpClient?.Dispose();
            _tcpClient = new TCPClient(_host, _port, 1024);

            var _response = _tcpClient.ConnectToServer();
            // A failed connect is only logged here. SendQueue tries again when the next command
            // finds the client not connected.
            if (_response != SocketErrorCodes.SOCKET_OK)
            {
                PrintLog("Connect Error: {0}", _response);
            }

            ConnectionChanged?.Invoke(true);
        }

        public override void Stop()
        {
            PrintLog("Transport > Stop");
            try
            {
                // The disposed client stays until the next Start replaces it, so commands sent
                // meanwhile fail to connect.
                _tcpClient?.Dispose();

                if (_commands.Count > 0)
                    _commands.Clear();
                ConnectionChanged?.Invoke(false);
            }
            catch (Exception e)
            {
                ErrorLog.Exception("STOP_ERR: {0}", e);
            }
        }

        public void OnLicenceUpdate(object sender, LicenceEventArgs args)
        {
            Log($"TRANSPORT: Licence State is {args.State} ({args.Type})");
            try
            {
                if (_persistData == null)
                {
                    _persistData = new PersistData();
                }

                if (args.State)
                {
                    Start();
                }
                else
                {
                    Stop();
                }

                // IsConnected follows the licence state rather than the socket. ConnectionChanged
                // fires here as well as inside Start or Stop, so listeners hear about the change
                // twice.
                IsConnected = args.State;
                ConnectionChanged.Invoke(IsConnected);
            }
            catch (Exception e)
            {
                Log($"ERR: {e.Message}");
            }
        }

        /// <summary>
        /// Each output byte is the running key XOR the input byte, and that output becomes the key
        /// for the next byte. For example, '{' (0x7B) with the seed 0xAB gives 0xD0. The length is
        /// then prefixed as four big-endian bytes, so three encoded bytes get 00 00 00 03.
        /// </summary>
        byte[] Encrypt(byte[] input)
        {
            int key = 0xAB;
            List<byte> encrypted = new List<byte>();
            foreach (byte plainByte in input)
            {
                key ^= plainByte;
                encrypted.Add((byte)key);
            }

            int len = encrypted.Count;
            encrypted.Insert(0, (byte)(len & 0xFF));
            encrypted.Insert(0, (byte)((len >> 8) & 0xFF));
            encrypted.Insert(0, (byte)((len >> 16) & 0xFF));
            encrypted.Insert(0, (byte)((len >> 24) & 0xFF));

            return encrypted.ToArray();
        }

        /// <summary>
        /// Reverses Encrypt by skipping the four length bytes and XORing each byte with the
        /// previous encoded byte, using the seed 0xAB for the first. So 0xD0 yields 0x7B. Input
        /// shorter than four bytes gives an empty result.
        /// </summary>
        byte[] Decrypt(byte[] data)
        {
            byte[] bytes = data.Skip(4).ToArray();

            int key = 0xAB;
            List<byte> decrypted = new List<byte>();

            foreach (byte scrambledByte in bytes)
            {
                decrypted.Add((byte)(key ^ scrambledByte));
                key = scrambledByte;
            }

            return decrypted.ToArray();
        }

        private void PrintLog(string message, params object[] args)
        {
            try
            {
                // Prefixes the driver version. A bad format string or logging failure is caught
                // and sent to the error log instead of reaching the caller.
                var _log = "[" + TPLinkEpcDriver.VERSION + "] " + string.Format(message, args);

                Log(_log);
            }
            catch (Exception e)
            {
                ErrorLog.Exception("PrintLog", e);
            }
        }



    }
}
