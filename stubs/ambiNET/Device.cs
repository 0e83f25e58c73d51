// Stand-in for the ambiNET middleware (not the real product): a device is one TCP connection on this machine.
using System.Net.Sockets;

namespace ambiNET
{
    /// <summary>How a connection came about: WAITING was accepted, SEARCHABLE was opened to a peer.</summary>
    public enum ConnectionMode
    {
        INITIATION_MODE_RANDOM,
        INITIATION_MODE_SEARCHABLE,
        INITIATION_MODE_WAITING,
    }

    public class Device
    {
        private TcpClient m_tcpClient;
        private string m_name;

        public Device(TcpClient tcpClient, ConnectionMode connectionMode)
        {
            m_tcpClient = tcpClient;
            m_name = tcpClient.Client.RemoteEndPoint.ToString();
            ConnectionMode = connectionMode;
        }

        public ConnectionMode ConnectionMode { get; private set; }

        public bool IsConnected
        {
            get { return m_tcpClient.Client != null && m_tcpClient.Connected; }
        }

        internal NetworkStream Stream
        {
            get { return m_tcpClient.GetStream(); }
        }

        /// <summary>Sends the bytes; returns how many were sent (0 when the connection is gone).</summary>
        public int Send(byte[] data)
        {
            try
            {
                lock (this)
                {
                    Stream.Write(data, 0, data.Length);
                }
                return data.Length;
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        public void Disconnect()
        {
            m_tcpClient.Close();
        }

        public override string ToString()
        {
            return m_name;
        }
    }
}
