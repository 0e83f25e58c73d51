// Stand-in for the ambiNET middleware (not the real product): finds devices and carries their bytes over TCP
// on this machine. AMBINET_LISTEN (host:port, default 127.0.0.1:7411) is where it listens; AMBINET_PEERS
// (host:port, comma-separated, none by default) are the other services it reaches out to, again every few
// seconds while they cannot be reached. Events are raised one at a time, in the order they happened.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ambiNET.ICommunicator
{
    public delegate void DeviceHandler(object sender, Device device);
    public delegate void DataReceivedHandler(object sender, Device device, Stream dataStream, int dataSize);

    public class Communicator
    {
        private const int c_retryMilliseconds = 3000;

        private TcpListener m_listener;
        private string[] m_peers;
        private BlockingCollection<Action> m_events = new BlockingCollection<Action>();
        private List<Device> m_devices = new List<Device>();
        private volatile bool m_running;

        public event DeviceHandler OnDeviceAvailable;
        public event DeviceHandler OnDeviceUnavailable;
        public event DeviceHandler OnDeviceConnected;
        public event DeviceHandler OnDeviceDisconnected;
        public event DataReceivedHandler OnDataReceived;

        public Communicator()
        {
            IPEndPoint listen = ParseEndPoint(Environment.GetEnvironmentVariable("AMBINET_LISTEN") ?? "127.0.0.1:7411");
            m_listener = new TcpListener(listen);
            m_peers = (Environment.GetEnvironmentVariable("AMBINET_PEERS") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Start()
        {
            m_running = true;
            m_listener.Start();
            StartThread(Dispatch);
            StartThread(Accept);
            foreach (string peer in m_peers)
            {
                string address = peer.Trim();
                StartThread(() => Reach(address));
            }
        }

        public void Stop()
        {
            m_running = false;
            m_listener.Stop();
            lock (m_devices)
            {
                foreach (Device device in m_devices)
                    device.Disconnect();
            }
            m_events.CompleteAdding();
        }

        private static IPEndPoint ParseEndPoint(string hostAndPort)
        {
            int colon = hostAndPort.LastIndexOf(':');
            IPAddress[] addresses = Dns.GetHostAddresses(hostAndPort.Substring(0, colon));
            return new IPEndPoint(Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0],
                int.Parse(hostAndPort.Substring(colon + 1)));
        }

        private static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Raise(Action action)
        {
            try
            {
                m_events.Add(action);
            }
            catch (InvalidOperationException) { } // stopped
        }

        private void Dispatch()
        {
            foreach (Action action in m_events.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("ambiNET stand-in: event handler failed: " + ex);
                }
            }
        }

        private void Accept()
        {
            while (m_running)
            {
                try
                {
                    TcpClient tcpClient = m_listener.AcceptTcpClient();
                    StartThread(() => Serve(new Device(tcpClient, ConnectionMode.INITIATION_MODE_WAITING)));
                }
                catch (Exception) { } // listener stopped or connection gone
            }
        }

        private void Reach(string peer)
        {
            while (m_running)
            {
                try
                {
                    IPEndPoint endPoint = ParseEndPoint(peer);
                    TcpClient tcpClient = new TcpClient(endPoint.AddressFamily);
                    tcpClient.Connect(endPoint);
                    Serve(new Device(tcpClient, ConnectionMode.INITIATION_MODE_SEARCHABLE));
                }
                catch (Exception) { } // not reached
                Thread.Sleep(c_retryMilliseconds);
            }
        }

        /// <summary>Raises the device's events and carries its bytes until the connection ends.</summary>
        private void Serve(Device device)
        {
            lock (m_devices) m_devices.Add(device);
            Raise(() => { if (OnDeviceConnected != null) OnDeviceConnected(this, device); });
            Raise(() => { if (OnDeviceAvailable != null) OnDeviceAvailable(this, device); });
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                while (m_running && 0 < (read = device.Stream.Read(buffer, 0, buffer.Length)))
                {
                    byte[] data = new byte[read];
                    Array.Copy(buffer, data, read);
                    Raise(() => { if (OnDataReceived != null) OnDataReceived(this, device, new MemoryStream(data), data.Length); });
                }
            }
            catch (Exception) { } // connection gone
            device.Disconnect();
            lock (m_devices) m_devices.Remove(device);
            Raise(() => { if (OnDeviceDisconnected != null) OnDeviceDisconnected(this, device); });
            Raise(() => { if (OnDeviceUnavailable != null) OnDeviceUnavailable(this, device); });
        }
    }
}
