// Stand-in for the Crestron SDK's TCP client (Crestron.SimplSharp.CrestronSockets), over real .NET sockets:
// each connect opens a new socket, and the callbacks run on the thread pool. A disposed client connects no more.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// This stub has three socket statuses. The SDK's SocketStatus has more, such as
    /// SOCKET_STATUS_BROKEN_REMOTELY, so here a connection the peer closed reads as NO_CONNECT.
    /// </summary>
    public enum SocketStatus { SOCKET_STATUS_NO_CONNECT, SOCKET_STATUS_CONNECTED, SOCKET_STATUS_CONNECT_FAILED }

    public enum SocketErrorCodes { SOCKET_OK, SOCKET_NOT_CONNECTED, SOCKET_CONNECT_FAILED }

    public delegate void TCPClientConnectCallback(TCPClient client);

    public delegate void TCPClientReceiveCallback(TCPClient client, int numberOfBytesReceived);

    public class TCPClient : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private volatile Socket _socket;
        private SocketStatus _status = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        private bool _disposed;

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
        {
            _host = addressToConnectTo;
            _port = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public byte[] IncomingDataBuffer { get; }

        public SocketStatus ClientStatus => _socket != null ? SocketStatus.SOCKET_STATUS_CONNECTED : _status;

        public SocketErrorCodes ConnectToServer()
        {
            Close();
            if (_disposed)
                return SocketErrorCodes.SOCKET_CONNECT_FAILED;
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(_host, _port);
            }
            catch (SocketException)
            {
                socket.Dispose();
                _status = SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                return SocketErrorCodes.SOCKET_CONNECT_FAILED;
            }
            _socket = socket;
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            Task.Run(() =>
            {
                ConnectToServer();
                callback(this);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] dataToSend, int lengthToSend)
        {
            var socket = _socket;
            if (socket == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                socket.Send(dataToSend, 0, lengthToSend, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        /// <summary>
        /// Receives once into IncomingDataBuffer and calls back with the byte count: 0, with the status
        /// NO_CONNECT, when the peer closed. A receive on a connection that this side has closed since
        /// ends without a callback.
        /// </summary>
        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            var socket = _socket;
            if (socket == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async () =>
            {
                int received;
                try
                {
                    received = await socket.ReceiveAsync(IncomingDataBuffer, SocketFlags.None);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    received = 0;
                }
                if (socket != _socket)
                    return;
                if (received == 0)
                    Close();
                callback(this, received);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Close();
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose()
        {
            _disposed = true;
            Close();
        }

        private void Close()
        {
            var socket = _socket;
            _socket = null;
            _status = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            socket?.Dispose();
        }
    }
}
