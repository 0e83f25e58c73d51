/*
 * Runs each protocol job of the service in the test process against the live service that
 * ServiceFixture starts and shares through the "service" collection. Tests talk to it over TCP
 * through AppClient on the fixture's port. They then check the effects where the service leaves
 * them: profile XML files under the fixture's profile folder, registry values, the event log, or
 * frames sent back. LoadXml and Count read profiles back. WaitFor polls for effects that the
 * service produces asynchronously, such as folder-watcher loads or synchronisation with a second
 * service process. Because the fixture and service state are shared, tests mostly use account
 * names of their own, and tests that change configuration or the event source restore it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using PortablePersonality.Protocol;
using PortablePersonality.Service;
using PortablePersonality.Service.Installation;
using Xunit;

namespace P2Service.Tests
{
    /// <summary>One test a job, through the running service.</summary>
    [Collection("service")]
    public class ServiceJobTests
    {
        /// <summary>
        /// Shared fixture, injected by xUnit for the "service" collection; it supplies the port,
        /// the work folder and the profile paths.
        /// </summary>
        private ServiceFixture m_fixture;

        public ServiceJobTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        private static XmlDocument LoadXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        /// <summary>
        /// Joins with ";" the text of every count value of the item with the given id, in document
        /// order. None found gives "", and two sources holding color 5 and 3 give "5;3". The item
        /// name is pasted into the XPath as it stands.
        /// </summary>
        private static string Count(XmlDocument doc, string item)
        {
            return string.Join(";", doc.SelectNodes("//item[@id='" + item + "']/info[@id='count']/value").Cast<XmlNode>().Select(n => n.InnerText));
        }

        /// <summary>
        /// Reads once, then rereads every 500 ms at most 60 times until done holds, so it waits
        /// about 30 seconds at most. It returns the last value even when done never held, so the
        /// caller's assert reports the timeout.
        /// </summary>
        private static T WaitFor<T>(Func<T> read, Func<T, bool> done)
        {
            T value = read();
            for (int i = 0; i < 60 && !done(value); i++)
            {
                Thread.Sleep(500);
                value = read();
            }
            return value;
        }

        [Fact]
        public void Start_MakesFolders_KeepsGuid_LoadsValidProfiles_MovesInvalidOnes()
        {
            // The invalid and dbg folders exist only because the service created them at start.
            Assert.True(Directory.Exists(m_fixture.ProfilePath("invalid")));
            Assert.True(Directory.Exists(m_fixture.ProfilePath("dbg")));
            // The service stores its guid under p2guid in its registry key, so the same guid is
            // kept from one start to the next.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.RegistryKey))
                Assert.Equal(Config.Instance.ServiceGuid.ToString(), key.GetValue("p2guid"));
            // At start, files that are not profiles, or that failed to load, were moved into the
            // invalid folder.
            Assert.True(File.Exists(m_fixture.ProfilePath("invalid/notaprofile.txt")));
            Assert.True(File.Exists(m_fixture.ProfilePath("invalid/strangeuser1.xml")));
            Assert.True(File.Exists(m_fixture.ProfilePath("loadeduser1.xml")));

            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // strangeuser1 was moved away, so the service holds no info for it.
                Assert.Empty(app.ProfileInfos("strangeuser1"));
                DirtyProfileInfo info = app.ProfileInfos("loadeduser1").Single();
                // The key is false for LoadedSource1 and true for LoadedSource2, and false sorts
                // first, so the comparison does not depend on the order in which the service lists
                // its two sources.
                Assert.Equal(new[] { ServiceFixture.LoadedSource1, ServiceFixture.LoadedSource2 }, info.Sources.Select(s => s.Guid).OrderBy(g => g == ServiceFixture.LoadedSource2));
            }
        }

        [Fact]
        public void ProfilingSession_WritesProviderAndAccountProfile_NormalReplacesAndAppendAdds()
        {
            // A new provider guid on each run makes the provider file name new, so earlier runs
            // cannot satisfy the asserts.
            Guid provider = Guid.NewGuid();
            string providerFile = m_fixture.ProfilePath("sessionuser1_" + provider + ".xml");
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // The trailing arguments pair an item with its count, as the asserts read them
                // back. The session writes both the account_provider file and the account profile.
                app.Session("sessionuser1", provider, PpProfilingMode.Normal, "color", "3", "shape", "2");
                Assert.Equal("3", Count(LoadXml(providerFile), "color"));
                Assert.Equal("3", Count(LoadXml(m_fixture.ProfilePath("sessionuser1.xml")), "color"));
                // Each session is also saved in the dbg folder under the account, the provider and
                // "_session".
                Assert.True(File.Exists(m_fixture.ProfilePath("dbg/sessionuser1_" + provider + "_session.xml")));

                // A second Normal session that sends only color replaces color's count with 5 and
                // leaves shape at 2, and the source version goes to 2.
                app.Session("sessionuser1", provider, PpProfilingMode.Normal, "color", "5");
                XmlDocument normal = LoadXml(providerFile);
                Assert.Equal("5", Count(normal, "color"));
                Assert.Equal("2", Count(normal, "shape"));
                Assert.Equal("2", normal.SelectSingleNode("/root/sources/src/@ver").Value);

                // Append adds size to the provider profile without dropping color; the account
                // profile then holds all three items.
                app.Session("sessionuser1", provider, PpProfilingMode.Append, "size", "7");
                XmlDocument append = LoadXml(providerFile);
                Assert.Equal("5", Count(append, "color"));
                Assert.Equal("7", Count(append, "size"));
                XmlDocument account = LoadXml(m_fixture.ProfilePath("sessionuser1.xml"));
                Assert.Equal("7", Count(account, "size"));
                Assert.Equal("5", Count(account, "color"));
                Assert.Equal("2", Count(account, "shape"));

                // an account profile that could not be created is created by the next session
                XmlDocument brokenXml = new XmlDocument();
                brokenXml.LoadXml("<root/>");
                Stream broken = null;
                CommandEncoder.Enc_SEND_PROFILE(ref broken, new MemoryProfile("brokenuser1", brokenXml));
                app.SendRaw(((MemoryStream)broken).ToArray());
                // The next session for brokenuser1 must still produce a proper account profile
                // with its count.
                app.Session("brokenuser1", provider, PpProfilingMode.Normal, "color", "4");
                Assert.Equal("4", Count(LoadXml(m_fixture.ProfilePath("brokenuser1.xml")), "color"));

                // an account profile bigger than 3MB is backed up and cleared
                app.Session("bigprofile1", provider, PpProfilingMode.Normal, "color", "4");
                Assert.True(File.Exists(m_fixture.ProfilePath("invalid/bigprofile1.xml")));
                // 3000000 bytes stands for the 3MB limit in the test name.
                Assert.True(new FileInfo(m_fixture.ProfilePath("bigprofile1.xml")).Length < 3000000);
                Assert.Equal("4", Count(LoadXml(m_fixture.ProfilePath("bigprofile1.xml")), "color"));
            }
        }

        [Fact]
        public void ReqProfileInfo_AnswersSourcesAndVersions()
        {
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                foreach (string item in new[] { "color", "size" })
                {
                    // Each pass uses a new provider. The account profile's only source is still
                    // the service's own guid, and its version matches the file's ver attribute
                    // after every session.
                    app.Session("infouser01", Guid.NewGuid(), PpProfilingMode.Normal, item, "3");
                    // Asking for nobodyuser1 as well must still give one info, so unknown accounts
                    // yield no entry.
                    ProfileSource source = app.ProfileInfos("infouser01", "nobodyuser1").Single().Sources.Single();
                    XmlNode src = LoadXml(m_fixture.ProfilePath("infouser01.xml")).SelectSingleNode("/root/sources/src");
                    Assert.Equal(Config.Instance.ServiceGuid, source.Guid);
                    Assert.Equal(src.Attributes["ver"].Value, source.Version.ToString());
                }
                // With no names, the service lists every account it holds.
                Assert.Contains(app.ProfileInfos(), info => info.AccountName == "infouser01");
            }
        }

        [Fact]
        public void ReqProfile_SendsWholeOrAskedSources_AndUnavailableAccounts()
        {
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // An empty source list asks for the whole profile, so loadeduser1's items from
                // both sources come back.
                app.Send(PpCommand.REQ_PROFILE, w => WriteProfileRequest(w, new DirtyProfileInfo("loadeduser1", new ProfileSource[0])));
                IMemoryProfile whole = (IMemoryProfile)app.ReceiveCommand(PpCommand.SEND_PROFILE).Args[0];
                Assert.Equal("3", Count(whole.Xml, "color"));
                Assert.Equal("5", Count(whole.Xml, "size"));

                // Asking for LoadedSource2 alone returns only that source's items and guid. A
                // second account in the same request gets a second SEND_PROFILE.
                app.Send(PpCommand.REQ_PROFILE, w => WriteProfileRequest(w, new DirtyProfileInfo("loadeduser1", new[] { new ProfileSource(ServiceFixture.LoadedSource2, 4) }),
                    new DirtyProfileInfo("nobodyuser1", new ProfileSource[0])));
                IMemoryProfile part = (IMemoryProfile)app.ReceiveCommand(PpCommand.SEND_PROFILE).Args[0];
                Assert.Equal("", Count(part.Xml, "color"));
                Assert.Equal("5", Count(part.Xml, "size"));
                Assert.Equal(ServiceFixture.LoadedSource2.ToString(), part.Xml.SelectSingleNode("/root/sources").InnerText);

                // The answer for an account the service lacks is a provider profile that is not a
                // memory profile and names only the account.
                object unavailable = app.ReceiveCommand(PpCommand.SEND_PROFILE).Args[0];
                Assert.False(unavailable is IMemoryProfile);
                Assert.Equal("nobodyuser1", ((IProviderProfile)unavailable).AccountName);
            }
        }

        /// <summary>Writes REQ_PROFILE's payload as the service's encoder does.</summary>
        private static void WriteProfileRequest(BinaryWriter writer, params IDirtyProfileInfo[] infos)
        {
            // The encoder returns a whole frame; moving past its header leaves only the payload
            // that the writer should carry.
            Stream stream = null;
            CommandEncoder.Enc_REQ_PROFILE(ref stream, infos);
            stream.Position = PpProtocolCodec.HeaderLength;
            stream.CopyTo(writer.BaseStream);
        }

        [Fact]
        public void Synchronisation_OfTwoServices_MergesTheAccountProfileOnBoth()
        {
            Guid otherSource = Guid.NewGuid();
            // Builds a second service's folder with a file registry in the layout
            // MONO_REGISTRY_PATH reads. It associates syncuser01 and gives it a profile from
            // otherSource at version 1.
            string other = Path.Combine(m_fixture.WorkDir, "other");
            string registry = Path.Combine(other, "registry", "LocalMachine", "system", "currentcontrolset", "services", "p2_service");
            Directory.CreateDirectory(registry);
            Directory.CreateDirectory(Path.Combine(other, "profiles"));
            File.WriteAllText(Path.Combine(registry, "values.xml"), "<values><value name=\"accounts\" type=\"string-array\"><string>syncuser01</string><string>secret</string></value></values>");
            File.WriteAllText(Path.Combine(other, "profiles", "syncuser01.xml"), ServiceFixture.ProfileXml(new[] { otherSource }, 1, "color", "5", "size", "2"));

            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // The local side gets its own color count of 3 before the other service starts.
                app.Session("syncuser01", Guid.NewGuid(), PpProfilingMode.Normal, "color", "3");

                // mono-service gets the working folder and a lock file and runs the same
                // P2Service.exe. WaitForExit waits only for the launcher; the service keeps
                // running, which is why StopOther reads its pid from the lock file.
                ProcessStartInfo start = new ProcessStartInfo("mono-service", "-d:" + other + " -l:" + Path.Combine(other, "lock") + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "P2Service.exe"));
                start.UseShellExecute = false;
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(other, "registry");
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(other, "eventlog");
                // The other service listens on a free port and has this fixture's service as its
                // only peer, so it synchronises with it.
                start.EnvironmentVariables["AMBINET_LISTEN"] = "127.0.0.1:" + ServiceFixture.FreePort();
                start.EnvironmentVariables["AMBINET_PEERS"] = "127.0.0.1:" + m_fixture.Port;
                string otherFile = Path.Combine(other, "profiles", "syncuser01.xml");
                Process.Start(start).WaitForExit();
                try
                {
                    // Merging is done on the other side once its file contains this service's guid
                    // as a source.
                    string merged = WaitFor(() => File.ReadAllText(otherFile), text => text.Contains(Config.Instance.ServiceGuid.ToString()));
                    XmlDocument onOther = new XmlDocument();
                    onOther.LoadXml(merged);
                    // Each side lists its own source's count first: "5;3" there and "3;5" here,
                    // while size comes only from the other side.
                    Assert.Equal(new[] { "5", "3" }, Count(onOther, "color").Split(';'));

                    XmlDocument here = WaitFor(() => LoadXml(m_fixture.ProfilePath("syncuser01.xml")), doc => doc.InnerXml.Contains(otherSource.ToString()));
                    Assert.Equal(new[] { "3", "5" }, Count(here, "color").Split(';'));
                    Assert.Equal("2", Count(here, "size"));
                }
                finally
                {
                    // Stopping in finally keeps a failed assert from leaving the second service
                    // running with its lock and port.
                    StopOther(other);
                }

                // changed here after the first synchronisation: the other service takes the change at the next one
                app.Session("syncuser01", Guid.NewGuid(), PpProfilingMode.Normal, "shape", "6");
                Process.Start(start).WaitForExit();
                try
                {
                    Assert.Equal("6", Count(WaitFor(() => LoadXml(otherFile), doc => Count(doc, "shape") != ""), "shape"));
                }
                finally
                {
                    StopOther(other);
                }
            }
        }

        /// <summary>Stops the other service as users stop one, and waits until it has ended.</summary>
        private static void StopOther(string other)
        {
            // The lock file holds the service's pid. kill sends the default termination signal,
            // and the /proc entry disappearing shows the process has ended, within WaitFor's
            // limit.
            string pid = File.ReadAllText(Path.Combine(other, "lock")).Trim();
            Process.Start("kill", pid).WaitForExit();
            WaitFor(() => Directory.Exists("/proc/" + pid), running => !running);
        }

        [Fact]
        public void RegisteredListener_GetsUpdatedDistributedAndSynchronizedEvents()
        {
            List<Client> updatedClients = new List<Client>();
            // Runs in the service's own Controller, which lives in this process, and records each
            // client sent SEND_EVENT_PROFILE_UPDATED.
            CommandSentHandler sent = (sender, command, client) => { if (command == PpCommand.SEND_EVENT_PROFILE_UPDATED) updatedClients.Add(client); };
            using (AppClient listener = new AppClient(m_fixture.Port))
            using (AppClient provider = new AppClient(m_fixture.Port))
            using (AppClient peer = new AppClient(m_fixture.Port))
            {
                // gone is not in a using block because it is disposed before the session, to show
                // that a departed listener gets nothing.
                AppClient gone = new AppClient(m_fixture.Port);
                foreach (AppClient client in new[] { gone, listener })
                {
                    // The event types are combined into one int, followed by the accounts to
                    // listen for. The ProfileInfos round trip ensures the registration has been
                    // handled before going on.
                    client.Send(PpCommand.SEND_REG_PROFILE_LISTENER, w => { w.Write((int)(EventType.ProfileUpdated | EventType.ProfileDistributed | EventType.Synchronized)); PpProtocolCodec.WriteStrings(w, new[] { "eventuser01" }); });
                    client.ProfileInfos();
                }
                gone.Dispose(); // a listener that leaves gets no more events
                // The pause gives the service time to notice that gone has disconnected.
                Thread.Sleep(1000);
                Controller.Instance.OnCommandSent += sent;
                Guid providerGuid = Guid.NewGuid();
                provider.Session("eventuser01", providerGuid, PpProfilingMode.Normal, "color", "3");
                Controller.Instance.OnCommandSent -= sent;
                // Exactly one update was sent, and to a connected client, so the departed listener
                // got none.
                Assert.True(updatedClients.Single().Device.IsConnected);

                // The update carries the account, the providing client's info, and the profile
                // text in its clean form.
                BinaryReader updated = Reader(listener.Receive(PpCommand.SEND_EVENT_PROFILE_UPDATED));
                Assert.Equal("eventuser01", PpProtocolCodec.ReadString(updated));
                Assert.Equal(providerGuid, CommandDecoder.ReadClientInfo(updated).GUID);
                Assert.Contains("<color><name>color</name><count>3</count></color>", PpProtocolCodec.ReadString(updated));

                // the peer asks for the profile, then hands over: the service asks back and finishes the synchronisation
                peer.Send(PpCommand.REQ_PROFILE, w => WriteProfileRequest(w, new DirtyProfileInfo("eventuser01", new ProfileSource[0])));
                peer.Receive(PpCommand.SEND_PROFILE);
                BinaryReader distributed = Reader(listener.Receive(PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED));
                CommandDecoder.ReadClientInfo(distributed);
                Assert.Equal("eventuser01", PpProtocolCodec.ReadString(distributed));

                // After peer's SEND_DONE, the service asks back for profile info. peer answers
                // with a count of zero, and the service closes with its own SEND_DONE and a
                // synchronized event.
                peer.Send(PpCommand.SEND_DONE, w => { });
                peer.Receive(PpCommand.REQ_PROFILE_INFO);
                peer.Send(PpCommand.SEND_PROFILE_INFO, w => w.Write(0));
                peer.Receive(PpCommand.SEND_DONE);
                BinaryReader synchronized = Reader(listener.Receive(PpCommand.SEND_EVENT_SYNCHRONIZED));
                CommandDecoder.ReadClientInfo(synchronized);
                // The synchronized event carries two string lists: the first empty here, the
                // second naming eventuser01.
                Assert.Empty(PpProtocolCodec.ReadStrings(synchronized));
                Assert.Equal(new[] { "eventuser01" }, PpProtocolCodec.ReadStrings(synchronized));
            }
        }

        /// <summary>
        /// Wraps a received payload so its fields can be read in order.
        /// </summary>
        private static BinaryReader Reader(byte[] payload)
        {
            return new BinaryReader(new MemoryStream(payload));
        }

        [Fact]
        public void ReqCleanProfile_SendsTheCleanForm()
        {
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                app.Session("cleanuser01", Guid.NewGuid(), PpProfilingMode.Normal, "color", "3", "size", "4");
                app.Send(PpCommand.REQ_CLEAN_PROFILE, w => PpProtocolCodec.WriteStrings(w, new[] { "cleanuser01" }));
                // The answer carries the service guid, the account and a stream of the clean XML,
                // where each item becomes /pp/prefs/<item> with name and count.
                Command clean = app.ReceiveCommand(PpCommand.SEND_CLEAN_PROFILE);
                Assert.Equal(Config.Instance.ServiceGuid, clean.Args[0]);
                Assert.Equal("cleanuser01", clean.Args[1]);
                XmlDocument doc = new XmlDocument();
                doc.Load((Stream)clean.Args[2]);
                Assert.Equal("color", doc.SelectSingleNode("/pp/prefs/color/name").InnerText);
                Assert.Equal("3", doc.SelectSingleNode("/pp/prefs/color/count").InnerText);
                Assert.Equal("4", doc.SelectSingleNode("/pp/prefs/size/count").InnerText);
            }
        }

        [Fact]
        public void ReqClientInfo_SendsTheClientsOfAnAccount()
        {
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                app.Session("clientuser1", Guid.NewGuid(), PpProfilingMode.Normal, "color", "3");
                // The service sends one SEND_CLIENT_INFO per asked account, in the order asked; an
                // unknown account gets an empty array.
                app.Send(PpCommand.REQ_CLIENT_INFO, w => PpProtocolCodec.WriteStrings(w, new[] { "clientuser1", "nobodyuser1" }));
                Command known = app.ReceiveCommand(PpCommand.SEND_CLIENT_INFO);
                Assert.Equal("clientuser1", known.Args[0]);
                Assert.Equal(Config.Instance.ServiceGuid, ((ClientInfo[])known.Args[1]).Single().GUID);
                Command unknown = app.ReceiveCommand(PpCommand.SEND_CLIENT_INFO);
                Assert.Equal("nobodyuser1", unknown.Args[0]);
                Assert.Empty((ClientInfo[])unknown.Args[1]);
            }
        }

        [Fact]
        public void SendRelay_ForwardsTheFrameToTheClientWithThatGuid()
        {
            Guid targetGuid = Guid.NewGuid();
            using (AppClient target = new AppClient(m_fixture.Port))
            using (AppClient sender = new AppClient(m_fixture.Port))
            {
                // target makes its guid known to the service by sending a clean profile with it.
                // The ProfileInfos round trip ensures the service has handled it before the relay.
                target.Send(PpCommand.SEND_CLEAN_PROFILE, w => { PpProtocolCodec.WriteGuid(w, targetGuid); PpProtocolCodec.WriteString(w, "relayuser1"); PpProtocolCodec.WriteBytes(w, System.Text.Encoding.UTF8.GetBytes("<pp/>")); });
                target.ProfileInfos();
                Stream frame = null;
                // A whole SEND_MSG frame, header included, is wrapped after the target guid, and
                // target must receive it as an ordinary message.
                CommandEncoder.Enc_SEND_MSG(ref frame, "relayed hello");
                sender.Send(PpCommand.SEND_RELAY, w => { PpProtocolCodec.WriteGuid(w, targetGuid); PpProtocolCodec.WriteBytes(w, ((MemoryStream)frame).ToArray()); });
                Assert.Equal("relayed hello", target.ReceiveCommand(PpCommand.SEND_MSG).Args[0]);
            }
        }

        [Fact]
        public void UriServiceUriAndMessage_AreWrittenToTheEventLog()
        {
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // None of these commands is answered, so the ProfileInfos round trip ensures all
                // three are handled before the log is read.
                app.Send(PpCommand.SEND_URI, w => { PpProtocolCodec.WriteString(w, "http://example.invalid/a"); PpProtocolCodec.WriteString(w, "http"); });
                app.Send(PpCommand.SEND_SERVICE_URI, w => { PpProtocolCodec.WriteString(w, "printer"); PpProtocolCodec.WriteString(w, ""); PpProtocolCodec.WriteString(w, ""); PpProtocolCodec.WriteString(w, "http://example.invalid/b"); });
                app.Send(PpCommand.SEND_MSG, w => PpProtocolCodec.WriteString(w, "hello log"));
                app.ProfileInfos();
            }
            // The log is read from Config.EventLogFolder. Each message is matched on its start and
            // end, so the text in between is left free.
            string[] messages = new EventLog(Config.EventLogFolder).Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
            Assert.Contains(messages, m => m.StartsWith("Received Uri \"http\"") && m.EndsWith("http://example.invalid/a"));
            Assert.Contains(messages, m => m.StartsWith("Received Service Uri \"printer\"") && m.EndsWith("http://example.invalid/b"));
            Assert.Contains(messages, m => m.StartsWith("Received Message") && m.EndsWith("hello log"));
        }

        [Fact]
        public void ProfileFolderWatcher_LoadsAddedAndChangedFiles_ForgetsDeletedOnes()
        {
            Guid source = Guid.NewGuid();
            string file = m_fixture.ProfilePath("watchuser1.xml"), tmp = m_fixture.ProfilePath("watchuser1.tmp");
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // Writing a .tmp file and then renaming it makes the watcher see the complete file
                // in one step.
                File.WriteAllText(tmp, ServiceFixture.ProfileXml(new[] { source }, 3, "color", "3"));
                File.Move(tmp, file);
                DirtyProfileInfo[] added = WaitFor(() => app.ProfileInfos("watchuser1"), infos => infos.Length == 1);
                Assert.Equal(3UL, added.Single().Sources.Single().Version);

                File.WriteAllText(tmp, ServiceFixture.ProfileXml(new[] { source }, 7, "color", "3"));
                // The replacement's write time is set later than that of the file it replaces, and
                // File.Replace swaps it in, so the watcher sees a changed file at version 7.
                File.SetLastWriteTime(tmp, DateTime.Now.AddMinutes(1));
                File.Replace(tmp, file, null);
                DirtyProfileInfo[] changed = WaitFor(() => app.ProfileInfos("watchuser1"), infos => infos.Single().Sources.Single().Version == 7);
                Assert.Equal(7UL, changed.Single().Sources.Single().Version);

                Assert.Contains("watchuser1", CleanProfiles(app));
                // After deletion the watcher must drop the account, which shows in the
                // clean-profile answers.
                File.Delete(file);
                Assert.DoesNotContain("watchuser1", WaitFor(() => CleanProfiles(app), accounts => !accounts.Contains("watchuser1")));
            }
        }

        /// <summary>The accounts whose clean profile REQ_CLEAN_PROFILE for all profile files sends.</summary>
        private static string[] CleanProfiles(AppClient app)
        {
            // An empty account list asks for the clean profile of every profile file.
            app.Send(PpCommand.REQ_CLEAN_PROFILE, w => PpProtocolCodec.WriteStrings(w, new string[0]));
            app.ProfileInfos(); // the answers to REQ_CLEAN_PROFILE came before it
            string[] accounts = new string[0];
            try
            {
                // Takes SEND_CLEAN_PROFILE answers until Receive fails with an xUnit assertion,
                // which ends the loop once no more are waiting; the 0 argument is passed as it
                // stands.
                while (true)
                    accounts = accounts.Concat(new[] { (string)new Command(PpCommand.SEND_CLEAN_PROFILE, app.Receive(PpCommand.SEND_CLEAN_PROFILE, 0)).Args[1] }).ToArray();
            }
            catch (Xunit.Sdk.XunitException) { }
            return accounts;
        }

        [Fact]
        public void MalformedFrame_GetsErrorsAsMessages_ThenDisconnect()
        {
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                // A six-byte frame whose first byte is 9, which the service rejects as a header
                // version, as its reply shows.
                app.SendRaw(new byte[] { 9, (byte)PpCommand.SEND_MSG, 0, 0, 0, 0 });
                Assert.Contains("header version", (string)app.ReceiveCommand(PpCommand.SEND_MSG).Args[0]);
                // After sending the error as a message, the service closes the connection.
                Assert.True(app.IsClosedByService());
            }
        }

        [Fact]
        public void AssociatedAccounts_AreKeptInTheRegistry()
        {
            Config config = Config.Instance;
            // Associated accounts are stored in the registry's accounts value as name and password
            // pairs.
            Func<string[]> stored = () => (string[])Registry.LocalMachine.OpenSubKey(Config.RegistryKey).GetValue("accounts");

            config.AddAssociatedAccount(new P2UserAccount("configuser1", "pw1"));
            Assert.True(config.IsAccountAssociated("configuser1"));
            // A new account is appended as its last two strings.
            Assert.Equal(new[] { "configuser1", "pw1" }, stored().Skip(stored().Length - 2));

            config.RemoveAssociatedAccount("configuser1");
            Assert.False(config.IsAccountAssociated("configuser1"));
            // Removing it must leave exactly the fixture's accounts again.
            Assert.Equal(ServiceFixture.AccountValues(ServiceFixture.Accounts), stored());

            // Editing the registry directly changes nothing until ReloadAccounts reads it again.
            // Removing reloaduser1 afterwards leaves the configuration as the other tests expect.
            Registry.LocalMachine.OpenSubKey(Config.RegistryKey, true).SetValue("accounts", ServiceFixture.AccountValues(ServiceFixture.Accounts.Concat(new[] { "reloaduser1" }).ToArray()));
            config.ReloadAccounts();
            Assert.True(config.IsAccountAssociated("reloaduser1"));
            config.RemoveAssociatedAccount("reloaduser1");
            Assert.Equal(ServiceFixture.Accounts, config.AssociatedAccounts.Select(a => a.AccountName));
        }

        [Fact]
        public void InstallerUninstall_RemovesTheEventSource()
        {
            Assert.True(EventLog.SourceExists(Config.EventLogSource));
            try
            {
                // Uninstall must remove the event source that the service logs under.
                new Installer().Uninstall(new Hashtable());
                Assert.False(EventLog.SourceExists(Config.EventLogSource));
            }
            finally
            {
                // Recreating the source in finally lets later tests that read the event log still
                // find it.
                if (!EventLog.SourceExists(Config.EventLogSource))
                    EventLog.CreateEventSource(Config.EventLogSource, Config.EventLogFolder);
            }
        }
    }
}
