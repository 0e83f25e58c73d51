/*
 * Starts the service that the test classes in the "service" collection share, and provides a TCP
 * client that talks to it. The fixture creates a temporary working folder and points Mono's
 * registry and event log and the ambiNET listen address into it. It writes the account list and
 * several profile files, and only then starts the service. AppClient sends frames built with
 * PpProtocolCodec and buffers incoming bytes until whole frames can be cut out. It keeps frames of
 * any command until a caller asks for that command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using PortablePersonality.Protocol;
using PortablePersonality.Service;
using Xunit;

namespace P2Service.Tests
{
    /// <summary>
    /// xUnit creates one ServiceFixture for every class in this collection, disposes it after the
    /// last one, and does not run those classes in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>Runs the service as P2Service starts it, in its own working folder, registry and event log.</summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly Guid LoadedSource1 = Guid.NewGuid(), LoadedSource2 = Guid.NewGuid();
        /// <summary>
        /// The accounts written to the registry. strangeuser1 has a profile file but is not listed
        /// here.
        /// </summary>
        public static readonly string[] Accounts = { "loadeduser1", "sessionuser1", "infouser01", "syncuser01", "eventuser01", "cleanuser01", "clientuser1", "rulesuser01", "brokenuser1", "bigprofile1" };

        private TestService m_service = new TestService();

        public ServiceFixture()
        {
            // A new folder on every run keeps profiles from earlier runs out of the tests.
            WorkDir = Path.Combine(Path.GetTempPath(), "p2tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(WorkDir, "profiles"));
            // Mono reads these variables for its registry and event-log implementations. They are
            // set before the service starts.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(WorkDir, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(WorkDir, "eventlog"));
            Port = FreePort();
            // Set before m_service.Start, because the Communicator reads AMBINET_LISTEN when it is
            // constructed.
            Environment.SetEnvironmentVariable("AMBINET_LISTEN", "127.0.0.1:" + Port);
            Environment.CurrentDirectory = WorkDir;

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Config.RegistryKey))
                key.SetValue("accounts", AccountValues(Accounts));
            File.WriteAllText(ProfilePath("loadeduser1.xml"), ProfileXml(new[] { LoadedSource1, LoadedSource2 }, 4, "color", "3", "size", "5"));
            // The XML comment of about three million characters makes this file large without
            // adding nodes.
            File.WriteAllText(ProfilePath("bigprofile1.xml"), ProfileXml(new[] { LoadedSource1 }, 1, "color", "3") + "<!--" + new string('x', 3000000) + "-->");
            File.WriteAllText(ProfilePath("strangeuser1.xml"), ProfileXml(new[] { LoadedSource1 }, 1, "color", "3"));
            File.WriteAllText(ProfilePath("notaprofile.txt"), "nothing");

            m_service.Start();
        }

        public string WorkDir { get; private set; }
        public int Port { get; private set; }

        public string ProfilePath(string name)
        {
            return Path.Combine(WorkDir, "profiles", name);
        }

        public void Dispose()
        {
            m_service.Stop();
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. Stopping the listener releases
            // it again for the service.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string[] AccountValues(string[] accounts)
        {
            // For example, ["a", "b"] becomes ["a", "secret", "b", "secret"].
            List<string> values = new List<string>();
            foreach (string account in accounts)
            {
                values.Add(account);
                values.Add("secret");
            }
            return values.ToArray();
        }

        /// <summary>An account profile: one source each, item i from source i (key i+1); a list "prefs" keyed by "name".</summary>
        public static string ProfileXml(Guid[] sources, ulong version, params string[] itemsAndCounts)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><sources>";
            for (int i = 0; i < sources.Length; i++)
                xml += "<src key=\"" + (i + 1) + "\" ver=\"" + version + "\">" + sources[i] + "</src>";
            xml += "</sources><list id=\"profile\"><list id=\"prefs\" mergekeys=\"name\">";
            for (int i = 0; i < itemsAndCounts.Length; i += 2)
            {
                // Here i / 2 is the item's index, and the modulo wraps around the sources. With
                // two sources, color, 3, size, 5 puts color under key 1 and size under key 2.
                string src = (i / 2 % sources.Length + 1).ToString();
                xml += "<item id=\"" + itemsAndCounts[i] + "\"><info id=\"name\" mergemode=\"" + (int)PpMergeMode.MERGE_KEY + "\"><value src=\"" + src + "\">"
                    + itemsAndCounts[i] + "</value></info><info id=\"count\" mergemode=\"" + (int)PpMergeMode.PLUS_KEY + "\"><value src=\"" + src + "\">"
                    + itemsAndCounts[i + 1] + "</value></info></item>";
            }
            return xml + "</list></list></root>";
        }

        private class TestService : PortablePersonality.Service.P2Service
        {
            /// <summary>
            /// These members open the service's OnStart and OnStop to the fixture. The new keyword
            /// hides an inherited Stop.
            /// </summary>
            public void Start() { OnStart(new string[0]); }
            public new void Stop() { OnStop(); }
        }
    }

    /// <summary>Plays an application or another service: sends frames made by the protocol library, reads the answers.</summary>
    public class AppClient : IDisposable
    {
        private TcpClient m_tcpClient;
        /// <summary>
        /// Holds bytes that do not yet form a whole frame.
        /// </summary>
        private List<byte> m_received = new List<byte>();
        /// <summary>
        /// Holds whole frames that no caller has asked for yet, in the order they arrived.
        /// </summary>
        private List<KeyValuePair<PpCommand, byte[]>> m_frames = new List<KeyValuePair<PpCommand, byte[]>>();

        public AppClient(int port)
        {
            m_tcpClient = new TcpClient("127.0.0.1", port);
        }

        public void Send(PpCommand command, Action<BinaryWriter> payload)
        {
            PpProtocolCodec.CreateFrame(command, payload).WriteTo(m_tcpClient.GetStream());
        }

        public void SendRaw(byte[] bytes)
        {
            m_tcpClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>The next frame of that command, as the service's own Command parses it.</summary>
        public Command ReceiveCommand(PpCommand command)
        {
            return new Command(command, Receive(command));
        }

        /// <summary>The payload of the next frame of that command; frames of other commands wait for their turn.</summary>
        public byte[] Receive(PpCommand command, int timeoutMs = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                int index = m_frames.FindIndex(frame => frame.Key == command);
                if (index != -1)
                {
                    byte[] payload = m_frames[index].Value;
                    m_frames.RemoveAt(index);
                    return payload;
                }
                // Each read waits at most for the time that is left. The assertion fails on
                // timeout or when the connection closes.
                int timeLeft = (int)(end - DateTime.Now).TotalMilliseconds;
                Assert.True(timeLeft > 0 && ReadFrames(timeLeft), "no " + command + " received");
            }
        }

        /// <summary>True when the service closes the connection within the time.</summary>
        public bool IsClosedByService(int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                try
                {
                    // The cast truncates, and the +1 keeps the wait at least one millisecond.
                    // Frames that arrive meanwhile are kept for Receive.
                    if (!ReadFrames((int)(end - DateTime.Now).TotalMilliseconds + 1))
                        return true;
                }
                catch (IOException) { return true; }
            }
            return false;
        }

        /// <summary>Reads what arrives and cuts it into frames; false when the connection is closed.</summary>
        private bool ReadFrames(int timeoutMs)
        {
            // Poll takes microseconds. If nothing arrived in time, the connection is still counted
            // as open.
            if (!m_tcpClient.Client.Poll(timeoutMs * 1000, SelectMode.SelectRead))
                return true;
            byte[] buffer = new byte[65536];
            int read = m_tcpClient.GetStream().Read(buffer, 0, buffer.Length);
            // A socket that reports readable but returns 0 bytes has been closed by the other
            // side.
            if (read == 0)
                return false;
            for (int i = 0; i < read; i++)
                m_received.Add(buffer[i]);
            byte[] raw = m_received.ToArray();
            int offset = 0;
            PpCommand command;
            int length;
            // The loop stops at a partial header or a partial payload. For example, 10 bytes made
            // of one frame with a 3-byte payload (9 bytes) and 1 byte of the next give one frame,
            // and that byte is kept for the next call.
            while (PpProtocolCodec.ReadHeader(raw, offset, raw.Length - offset, out command, out length) && raw.Length - offset - PpProtocolCodec.HeaderLength >= length)
            {
                byte[] payload = new byte[length];
                Array.Copy(raw, offset + PpProtocolCodec.HeaderLength, payload, 0, length);
                m_frames.Add(new KeyValuePair<PpCommand, byte[]>(command, payload));
                offset += PpProtocolCodec.HeaderLength + length;
            }
            // Only the bytes of whole frames are dropped, so the rest stays in order.
            m_received.RemoveRange(0, offset);
            return true;
        }

        /// <summary>A profiling session: a list "prefs" keyed by "name" with one item per name and count.</summary>
        public void Session(string account, Guid provider, PpProfilingMode mode, params string[] itemsAndCounts)
        {
            StartSession(account, provider, mode);
            for (int i = 0; i < itemsAndCounts.Length; i += 2)
            {
                Item(itemsAndCounts[i], "prefs");
                Info("name", itemsAndCounts[i], PpMergeMode.MERGE_KEY, "prefs/" + itemsAndCounts[i]);
                Info("count", itemsAndCounts[i + 1], PpMergeMode.PLUS_KEY, "prefs/" + itemsAndCounts[i]);
            }
            EndSession();
        }

        public void StartSession(string account, Guid provider, PpProfilingMode mode)
        {
            // The payload order is provider Guid, profiling mode as Int32, then account.
            Send(PpCommand.SEND_INITSESSION, w => { PpProtocolCodec.WriteGuid(w, provider); w.Write((int)mode); PpProtocolCodec.WriteString(w, account); });
            // This declares the list "prefs", keyed by "name", under the empty parent path.
            Send(PpCommand.SEND_LIST, w => { PpProtocolCodec.WriteString(w, "prefs"); PpProtocolCodec.WriteStrings(w, new string[0]); PpProtocolCodec.WriteStrings(w, new[] { "name" }); PpProtocolCodec.WriteString(w, ""); });
        }

        public void Item(string id, string parent)
        {
            Send(PpCommand.SEND_ITEM, w => { PpProtocolCodec.WriteString(w, id); PpProtocolCodec.WriteString(w, parent); });
        }

        public void Info(string id, string value, PpMergeMode mergeMode, string parent)
        {
            Send(PpCommand.SEND_INFO, w => { PpProtocolCodec.WriteString(w, id); PpProtocolCodec.WriteString(w, value); w.Write((int)mergeMode); PpProtocolCodec.WriteString(w, parent); });
        }

        /// <summary>Ends the session and waits until the service has handled it.</summary>
        public void EndSession()
        {
            Send(PpCommand.SEND_END_SESSION, w => { });
            // No answer to END_SESSION is awaited. The answer to the following REQ_PROFILE_INFO is
            // awaited instead.
            ProfileInfos();
        }

        /// <summary>REQ_PROFILE_INFO → the SEND_PROFILE_INFO answer.</summary>
        public DirtyProfileInfo[] ProfileInfos(params string[] accounts)
        {
            // With no accounts given, an empty array is written.
            Send(PpCommand.REQ_PROFILE_INFO, w => PpProtocolCodec.WriteStrings(w, accounts));
            return (DirtyProfileInfo[])ReceiveCommand(PpCommand.SEND_PROFILE_INFO).Args[0];
        }

        public void Dispose()
        {
            m_tcpClient.Close();
        }
    }
}
