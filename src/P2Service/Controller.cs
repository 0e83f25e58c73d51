/*
 * Keeps profile synchronization between this service and its peers, each tracked as a Client under
 * an integer ID handed out by CreateNewClient. Incoming bytes arrive through
 * Callback_RecvDataFromClient and are buffered on the Client. RecvCmd drains the parsed commands
 * into one RecvCmd_* handler each, and the handlers reply through SendCmd_* encoders that all
 * funnel into SendCmd. Per-client state sits in parallel dictionaries keyed by ID (clients, role,
 * switched flag, sync session) that RemoveClient clears together, while account-to-client and
 * listener maps grow as SEND_PROFILE_INFO and listener registrations arrive. A session is a
 * two-phase handshake: each side in turn acts as INITIATOR, requests what it lacks and hands over
 * with SEND_DONE, and FinishSynchronizationSession then raises OnSynchronized so listeners are
 * notified.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ambiNET;
using System.Diagnostics;
using System.IO;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Singleton reached through Instance. The private constructor subscribes the class's own
    /// callbacks to its events, so raising OnProfileDistributed or OnSynchronized also sends the
    /// matching event commands to registered listener clients.
    /// </summary>
    public class Controller
    {
        #region INTERNAL TYPES

        /// <summary>
        /// Which side drives the current handshake phase with a client. INITIATOR asks for profile
        /// info and profiles, ACCEPTOR answers, and NONE means no phase is running yet or the
        /// session has ended.
        /// </summary>
        enum ConnectionRole
        {
            /// <summary>
            /// Set when this side requests profile info and missing profiles from the peer.
            /// </summary>
            INITIATOR,
            /// <summary>
            /// Set when this side waits for and answers the peer's requests.
            /// </summary>
            ACCEPTOR,
            /// <summary>
            /// Set before a session starts and again once it has finished.
            /// </summary>
            NONE
        };

        #endregion INTERNAL TYPES


        #region STATIC Members

        /// <summary>
        /// Created lazily by the Instance getter on first access and never reset by this class.
        /// </summary>
        private static Controller m_instance = null;

        #endregion STATIC Members


        #region PROPERTIES

        /// <summary>
        /// Last ID issued. Interlocked.Increment in CreateNewClient makes the first client ID 1,
        /// then 2, 3 and so on, so an ID is not handed out again after its client is removed.
        /// </summary>
        private int m_clientCount = 0;

        #endregion PROPERTIES


        #region CONSTRUCTOR / DESTRUCTOR

        /// <summary>
        /// Builds every map empty. Per-client entries are added later by CreateNewClient and
        /// Callback_ClientAvailable, and account and listener entries are added as commands arrive.
        /// </summary>
        private Controller()
        {
            // Keyed by Client.ID. It shares those keys with m_dictWhoSwitchedRoles,
            // m_dictConnectionRoles and m_dictSyncSession below.
            m_dictAvailableClients = new Dictionary<int, Client>();
            // Account name to every client that advertised that account in a SEND_PROFILE_INFO.
            m_dictAccountNames = new Dictionary<string, List<Client>>();

            // event listener
            m_dictEventListener_ProfileUpdated_Specific = new Dictionary<string, List<Client>>();
            // Per-account listener lists for distribution events. They are filled by
            // RegisterClientToEvents.
            m_dictEventListener_ProfileDistributed_Specific = new Dictionary<string, List<Client>>();
            // Per-account listener lists for synchronization events.
            m_dictEventListener_Synchronized_Specific = new Dictionary<string, List<Client>>();

            // conecction initiation
            m_dictWhoSwitchedRoles = new Dictionary<int, bool>();
            // Every client starts at NONE here; Callback_ClientAvailable may overwrite the role.
            m_dictConnectionRoles = new Dictionary<int, ConnectionRole>();
            // Filled only by Callback_ClientAvailable, not by CreateNewClient.
            m_dictSyncSession = new Dictionary<int, SyncSessionMetaData>();

            // event listener
            m_listEventListener_ProfileUpdated_All = new List<Client>();
            // Listeners for distribution events on any account.
            m_listEventListener_ProfileDistributed_All = new List<Client>();
            // Listeners for synchronization events on any account.
            m_listEventListener_Synchronized_All = new List<Client>();

            // Raising OnProfileDistributed runs Callback_OnProfileDistributed, which forwards
            // SEND_EVENT_PROFILE_DISTRIBUTED to listeners. The OnProfileReceived handler on the
            // next line has an empty body.
            OnProfileDistributed += new ProfileHandler(Callback_OnProfileDistributed);
            OnProfileReceived += new ProfileHandler(Callback_OnProfileReceived);
            // Raising OnSynchronized runs Callback_OnSynchronized, which sends
            // SEND_EVENT_SYNCHRONIZED to listeners.
            OnSynchronized += new SynchronizationHandler(Callback_OnSynchronized);
        }

        /// <summary>
        /// Runs when the singleton is finalized. It disconnects every client still present in
        /// m_dictAvailableClients but does none of RemoveClient's bookkeeping.
        /// </summary>
        ~Controller()
        {
            // Goes over the key/value pairs, so the Client in each Value is disconnected whatever
            // its ID.
            foreach (KeyValuePair<int, Client> item in m_dictAvailableClients)
            {
                item.Value.Disconnect();
            }
        }

        #endregion CONSTRUCTOR / DESTRUCTOR


        #region CONFIG

        /// <summary>
        /// Every caller shares this single controller. The first call constructs it, and that wires
        /// up the event callbacks.
        /// </summary>
        public static Controller Instance
        {
            get
            {
                // Lazy construction: the object is created on the first read of Instance.
                if (m_instance == null)
                    m_instance = new Controller();

                return m_instance;
            }
        }

        #endregion CONFIG


        #region ASYNC EVENTS

        /// <summary>Triggered when profile has been distributed</summary>
        public event ProfileHandler OnProfileDistributed;
        /// <summary>Triggered when profile has been received</summary>
        public event ProfileHandler OnProfileReceived;
        /// <summary>Triggered when we received a command</summary>
        public event CommandReceivedHandler OnCommandReceived;
        /// <summary>Triggered when  sent a command</summary>
        public event CommandSentHandler OnCommandSent;
        /// <summary>Triggered when a syhchronization session ended</summary>
        public event SynchronizationHandler OnSynchronized;

        #endregion ASYNC EVENTS


        #region METHODS

        #region INTERAL HELPER

        /// <summary>If command has been sent, trigger OnCommandSent</summary>
        /// <param name="clientTo"></param>
        /// <param name="commandStream"></param>
        /// <param name="commandType"></param>
        /// <returns></returns>
        private int SendCmd(Client clientTo, Stream commandStream, PpCommand commandType)
        {
            // Every outgoing command passes through here. OnCommandSent fires after each send
            // whatever byte count SendData returns. Callers use the returned count, for example
            // RecvCmd_ReqProfile raises OnProfileDistributed only when it is above zero.
            int sentbytes = clientTo.SendData(commandStream);

            if (OnCommandSent != null)
            {
                OnCommandSent(this, commandType, clientTo);
            }

            return sentbytes;
        }

        /// <summary>Returns a new Client object</summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private Client CreateNewClient(Device device)
        {
            // The new ID goes into three of the per-client maps. Dictionary.Add would throw on a
            // repeated key, but IDs only increase. The sync session entry is not created here;
            // Callback_ClientAvailable adds it.
            Client newClient = new Client(Interlocked.Increment(ref m_clientCount), device);
            // Commands the Client sends by itself, outside SendCmd, are re-raised as this
            // controller's OnCommandSent through Callback_CommandSent.
            newClient.OnCommandSent += new CommandSentHandler(Callback_CommandSent);
                        
            m_dictAvailableClients.Add(newClient.ID, newClient);
            m_dictWhoSwitchedRoles.Add(newClient.ID, false);
            m_dictConnectionRoles.Add(newClient.ID, ConnectionRole.NONE);

            return newClient;
        }

        /// <summary>Removes Client from memory</summary>
        /// <param name="client"></param>
        private void RemoveClient(Client client)
        {
            // Removal order matters: the client leaves m_dictAccountNames before the session block
            // below checks which accounts are still advertised.
            m_dictAvailableClients.Remove(client.ID);
            m_dictWhoSwitchedRoles.Remove(client.ID);
            m_dictConnectionRoles.Remove(client.ID);

            // Keys cannot be removed while m_dictAccountNames is being enumerated. Accounts left
            // with no client are therefore collected first and deleted in the second loop.
            List<string> accountNamesToRemove = new List<string>();

            foreach (KeyValuePair<string, List<Client>> item in m_dictAccountNames)
            {
                if (item.Value.Contains(client))
                    item.Value.Remove(client);

                if (item.Value.Count == 0)
                    accountNamesToRemove.Add(item.Key);
            }

            foreach (string accountname in accountNamesToRemove.ToArray())
            {
                m_dictAccountNames.Remove(accountname);
            }

            //remove account profiles
            SyncSessionMetaData dtSessionData = null;
            // Drops the in-memory copy of each profile received from this client unless some other
            // client still advertises the account. Example: account "x" held by this client and
            // one other stays; "x" held by this client alone has just been deleted from
            // m_dictAccountNames, so its profile is removed.
            if (m_dictSyncSession.TryGetValue(client.ID, out dtSessionData))
            {
                List<Client> clientslist = null;
                foreach (string item in dtSessionData.ReceivedProfiles)
                {
                    if (!m_dictAccountNames.TryGetValue(item, out clientslist))
                    {
                        ProfileManager.Instance.RemoveAccountMemoryProfile(item);
                    }
                }
                m_dictSyncSession.Remove(client.ID);
            }

            // remove the client from the event listeners
            m_listEventListener_ProfileUpdated_All.Remove(client);
            m_listEventListener_ProfileDistributed_All.Remove(client);
            m_listEventListener_Synchronized_All.Remove(client);
            foreach (List<Client> listeners in m_dictEventListener_ProfileUpdated_Specific.Values)
                listeners.Remove(client);
            foreach (List<Client> listeners in m_dictEventListener_ProfileDistributed_Specific.Values)
                listeners.Remove(client);
            foreach (List<Client> listeners in m_dictEventListener_Synchronized_Specific.Values)
                listeners.Remove(client);
        }

        /// <summary>Initializes Accountname Dictionary with profiles inforamation</summary>
        /// <param name="client"></param>
        /// <param name="arrProfileInfo"></param>
        private void UpdateAccountInfo(Client client, ProfileInfo[] arrProfileInfo)
        {
            // For each reported account, adds client to that account's list, creating the list on
            // first sight. Contains prevents duplicates, so a repeated SEND_PROFILE_INFO leaves
            // the maps unchanged. Accounts the client stops reporting are not removed here; only
            // RemoveClient does that.
            List<Client> clients = null;

            foreach (ProfileInfo item in arrProfileInfo)
            {
                if (m_dictAccountNames.TryGetValue(item.AccountName, out clients))
                {
                    if (!clients.Contains(client))
                    {
                        clients.Add(client);
                    }
                }
                else
                {
                    List<Client> newClientsPair = new List<Client>();
                    newClientsPair.Add(client);
                    m_dictAccountNames.Add(item.AccountName, newClientsPair);
                }
            }
        }

        /// <summary>Tries to retrieve a list of clients with a specified accountname</summary>
        /// <param name="accountname"></param>
        /// <param name="clients"></param>
        /// <returns></returns>
        private bool TryGetClients(string accountname, out Client[] clients)
        {
            // Hands back an array copy, so callers can iterate it while the underlying list
            // changes. Returns false with clients set to null when the account is unknown.
            List<Client> outclients = null;
            if (m_dictAccountNames.TryGetValue(accountname, out outclients))
            {
                if (null == (clients = outclients.ToArray()))
                    return false;

                return true;
            }

            clients = null;
            return false;
        }

        /// <summary>Tries to get a Client object by id</summary>
        /// <param name="id"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        private bool TryGetClient(int id, out Client client)
        {
            // Direct lookup by the internal ID that CreateNewClient assigned.
            return m_dictAvailableClients.TryGetValue(id, out client);
        }

        /// <summary>Tries to get a Client object by its device informatio</summary>
        /// <param name="device">Device object with connection information</param>
        /// <param name="client"></param>
        /// <returns></returns>
        private bool TryGetClient(Device device, out Client client)
        {
            // Linear scan over all clients comparing with Device.Equals. The first match wins, and
            // the result is null when there is none.
            client = null;

            foreach (Client item in m_dictAvailableClients.Values)
            {
                if (item.Device.Equals(device))
                {
                    client = item;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Tries to get a Client object by its GUID</summary>
        /// <param name="clientGuid">System.Guid object with client's GUID</param>
        /// <param name="client"></param>
        /// <returns></returns>
        private bool TryGetClient(Guid clientGuid, out Client client)
        {
            // Linear scan comparing GUIDs; CompareTo returns 0 on equality. GUIDs come from
            // ClientInfo, which RecvCmd_SendCleanProfile overwrites with the GUID the peer sends.
            client = null;

            foreach (Client item in m_dictAvailableClients.Values)
            {
                if (0 == item.ClientInfo.GUID.CompareTo(clientGuid))
                {
                    client = item;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Disconnect and remove client</summary>
        /// <param name="id">The clients internal id</param>
        private void DisconnectClient(int id)
        {
            // Convenience overload that disconnects without sending queued errors.
            DisconnectClient(id, false);
        }

        /// <summary>Disconnect and remove client</summary>
        /// <param name="id">The clients internal id</param>
        /// <param name="sendErrors">Defines if errors are to be sent to the client</param>
        private void DisconnectClient(int id, bool sendErrors)
        {
            // Unknown IDs are ignored. A connected client is only disconnected here, so its map
            // entries stay until RemoveClient runs elsewhere, for example from
            // Callback_ClientUnavailable. A client whose device is already disconnected is removed
            // at once.
            Client client = null;
            if (!TryGetClient(id, out client))
                return;

            
            if (client.Device.IsConnected)
            {
                if (sendErrors)
                {
                    // Queued error messages, such as a parser error added just before, go out
                    // before the link closes.
                    client.SendErrors();
                }

                Config.Instance.Log("Remove Client " + client.ToString());
                client.Disconnect();
            }
            else
            {
                RemoveClient(client);
            }
        }
                
        /// <summary>Registers client to a number of events triggered on specified accounts</summary>
        /// <param name="client"></param>
        /// <param name="eventTypes"></param>
        /// <param name="accountNames"></param>
        private void RegisterClientToEvents(Client client, int eventTypes, string[] accountNames)
        {
            // For every account name, each event bit set in eventTypes adds the client to that
            // account's listener list and drops it from the matching all-accounts list. Example:
            // ProfileUpdated|Synchronized with names {"a","b"} registers the client under "a" and
            // "b" in those two dictionaries and leaves the Distributed maps alone.
            Config.Instance.LogInfo("Register Client " + client.ToString() + 
                " to events from accounts \"" + string.Join("; ", accountNames) + "\"");

            List<Client> listClients;
            foreach (string accountName in accountNames)
            {
                // Bit test against the EventType flag. Any combination of the three bits can be
                // set in one request.
                if (0 != (eventTypes & (int)EventType.ProfileUpdated))
                {
                    if (m_dictEventListener_ProfileUpdated_Specific.TryGetValue(accountName, out listClients))
                    {
                        if (!listClients.Contains(client))
                            listClients.Add(client);
                    }
                    else
                    {
                        // First listener for this account: the indexer creates the list with the
                        // client as its single entry.
                        m_dictEventListener_ProfileUpdated_Specific[accountName] = new List<Client>(new Client[] { client });
                    }
                    // Moving to per-account listening cancels an earlier all-accounts registration
                    // for this event type.
                    m_listEventListener_ProfileUpdated_All.Remove(client);
                }

                if (0 != (eventTypes & (int)EventType.ProfileDistributed))
                {
                    if (m_dictEventListener_ProfileDistributed_Specific.TryGetValue(accountName, out listClients))
                    {
                        if (!listClients.Contains(client))
                            listClients.Add(client);
                    }
                    else
                    {
                        m_dictEventListener_ProfileDistributed_Specific[accountName] = new List<Client>(new Client[] { client });
                    }
                    m_listEventListener_ProfileDistributed_All.Remove(client);
                }

                if (0 != (eventTypes & (int)EventType.Synchronized))
                {
                    if (m_dictEventListener_Synchronized_Specific.TryGetValue(accountName, out listClients))
                    {
                        if (!listClients.Contains(client))
                            listClients.Add(client);
                    }
                    else
                    {
                        m_dictEventListener_Synchronized_Specific[accountName] = new List<Client>(new Client[] { client });
                    }
                    m_listEventListener_Synchronized_All.Remove(client);
                }
            }
        }

        /// <summary>Registers client on events triggered on all accountsprofiles</summary>
        /// <param name="client"></param>
        /// <param name="eventTypes"></param>
        private void RegisterClientToEvents(Client client, int eventTypes)
        {
            // Each event bit set moves the client into the all-accounts list and strips it from
            // every per-account list of that type, deleting accounts left without listeners. If
            // the client is already an all-accounts listener for that type, nothing changes.
            Config.Instance.LogInfo("Register Client " + client.ToString() +
                " to events from ALL accounts");

            if (0 != (eventTypes & (int)EventType.ProfileUpdated))
            {
                if (!m_listEventListener_ProfileUpdated_All.Contains(client))
                {
                    m_listEventListener_ProfileUpdated_All.Add(client);

                    // Enumerates a copy of the pairs, because removing empty keys from the
                    // dictionary during its own enumeration would throw.
                    foreach (KeyValuePair<string, List<Client>> item in new List<KeyValuePair<string, List<Client>>>(m_dictEventListener_ProfileUpdated_Specific))
                    {
                        item.Value.Remove(client);
                        if (item.Value.Count == 0)
                            m_dictEventListener_ProfileUpdated_Specific.Remove(item.Key);
                    }
                }
            }

            if (0 != (eventTypes & (int)EventType.ProfileDistributed))
            {
                if (!m_listEventListener_ProfileDistributed_All.Contains(client))
                {
                    m_listEventListener_ProfileDistributed_All.Add(client);

                    // Same move for distribution events, again enumerating a copy so keys can be
                    // deleted.
                    foreach (KeyValuePair<string, List<Client>> item in new List<KeyValuePair<string, List<Client>>>(m_dictEventListener_ProfileDistributed_Specific))
                    {
                        item.Value.Remove(client);
                        if (item.Value.Count == 0)
                            m_dictEventListener_ProfileDistributed_Specific.Remove(item.Key);
                    }
                }
            }

            if (0 != (eventTypes & (int)EventType.Synchronized))
            {
                if (!m_listEventListener_Synchronized_All.Contains(client))
                {
                    m_listEventListener_Synchronized_All.Add(client);

                    // Same move for synchronization events.
                    foreach (KeyValuePair<string, List<Client>> item in new List<KeyValuePair<string, List<Client>>>(m_dictEventListener_Synchronized_Specific))
                    {
                        item.Value.Remove(client);
                        if (item.Value.Count == 0)
                            m_dictEventListener_Synchronized_Specific.Remove(item.Key);
                    }
                }
            }
        }

        /// <summary>Finishes the synchronization session with a client</summary>
        /// <param name="client"></param>
        private void FinishSynchronizationSession(Client client)
        {
            // Ends a session with a client. It raises OnSynchronized only when profiles were
            // exchanged and the session has not yet been reported, then empties the four profile
            // lists. HasAlreadySynchronized stays set afterwards, so repeat calls for the same
            // session do nothing.
            SyncSessionMetaData dtSessionData = null;
            if (m_dictSyncSession.TryGetValue(client.ID, out dtSessionData))
            {
                if (dtSessionData.HaveExchangedProfiles && !dtSessionData.HasAlreadySynchronized)
                {
                    // raise event OnSynchronized
                    if (OnSynchronized != null)
                    {
                        // Handlers run before the lists are cleared, so Callback_OnSynchronized
                        // can still read ReceivedProfiles and SentProfiles to build
                        // SEND_EVENT_SYNCHRONIZED.
                        OnSynchronized(this, dtSessionData, client);
                    }
                    dtSessionData.ReceivedProfiles.Clear();
                    dtSessionData.RequestedProfiles.Clear();
                    dtSessionData.UnavailableProfiles.Clear();
                    dtSessionData.SentProfiles.Clear();
                    // Marks the session as reported so later calls for the same client return
                    // early.
                    dtSessionData.HasAlreadySynchronized = true;
                }
            }
        }

        #endregion INTERAL HELPER


        #region INTERNAL EVENT CALLBACK

        /// <summary>Called when command has been sent</summary>
        /// <param name="sender"></param>
        /// <param name="cmdType"></param>
        /// <param name="client"></param>
        public void Callback_CommandSent(object sender, PpCommand cmdType, Client clientTo)
        {
            // Re-raises a Client's own send notification with the controller as sender, so
            // subscribers see one source for all outgoing commands.
            if (OnCommandSent != null)
            {
                OnCommandSent(this, cmdType, clientTo);
            }
        }

        #endregion INTERNAL EVENT CALLBACK


        #region EXTERNAL EVENT CALLBACK
        // called from ServiceSystemTray

        /// <summary>Called when data has been received</summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        /// <param name="dataStream"></param>
        /// <param name="dataSize"></param>
        public void Callback_RecvDataFromClient(object sender, Device device, Stream dataStream, int dataSize)
        {
            // Entry point for raw bytes from a device. A device without a Client gets one on the
            // fly, but without a sync session entry. For such a client RecvCmd_SendProfile removes
            // it and RecvCmd_ReqProfile answers with an error.
            Client client = null;
            
            // read raw data into buffer
            byte[] recvBuffer = new byte[dataSize];
            dataStream.Read(recvBuffer, 0, dataSize);

            // get client object
            if (!TryGetClient(device, out client))
            {
                client = CreateNewClient(device);
            }

            try
            {
                // add recieved data to client buffer and parse
                if (0 < client.AddRawData(recvBuffer, 0, dataSize))
                {
                    RecvCmd(client);
                }
            }
            catch (PpCommandParserException pcpEx)
            {
                // A parser error is fatal for the connection: the message is queued and sent to
                // the client, and then the client is disconnected.
                client.AddError(pcpEx.Message);
                DisconnectClient(client.ID, true);
            }
        }

        /// <summary>Called when client becomes availavle</summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        public void Callback_ClientAvailable(object sender, Device device)
        {
            // Creates the Client and its sync session, then picks the role from the device's
            // connection mode. RANDOM or SEARCHABLE makes this side INITIATOR and sends
            // REQ_PROFILE_INFO at once. WAITING makes it ACCEPTOR. Any other mode stays NONE until
            // a SEND_PROFILE_INFO arrives.
            Client newClient = CreateNewClient(device);

            // This is where the session entry is created; the SEND_PROFILE, REQ_PROFILE and send
            // helpers require it.
            m_dictSyncSession[newClient.ID] = new SyncSessionMetaData(newClient);

            Config.Instance.LogInfo("New Client available " + newClient.ToString());

            // send REQ_PROFILE_INFO
            if (device.ConnectionMode == ConnectionMode.INITIATION_MODE_RANDOM || 
                device.ConnectionMode == ConnectionMode.INITIATION_MODE_SEARCHABLE)
            {
                m_dictConnectionRoles[newClient.ID] = ConnectionRole.INITIATOR;
                // Starts phase one: the peer answers with SEND_PROFILE_INFO, which
                // RecvCmd_SendProfileInfo handles.
                SendCmd_ReqProfileInfo(newClient);
            }
            else if (device.ConnectionMode == ConnectionMode.INITIATION_MODE_WAITING)
            {
                m_dictConnectionRoles[newClient.ID] = ConnectionRole.ACCEPTOR;
            }
            else
            {
                m_dictConnectionRoles[newClient.ID] = ConnectionRole.NONE;
            }
        }

        /// <summary>Called when client becomes unavailable</summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        public void Callback_ClientUnavailable(object sender, Device device)
        {
            // Closes the session, raising OnSynchronized if one is due. It then frees in-memory
            // profiles that only this client supplied, and finally RemoveClient deletes the rest
            // of its state. Devices with no Client are ignored.
            Client client = null;
            if (TryGetClient(device, out client))
            {
                Config.Instance.LogInfo("Client unavailable " + client.ToString());
                
                FinishSynchronizationSession(client);

                // If FinishSynchronizationSession has just raised OnSynchronized, it has emptied
                // ReceivedProfiles. This loop then frees only profiles from a session that had not
                // completed.
                SyncSessionMetaData dtSessionData = null;
                if (m_dictSyncSession.TryGetValue(client.ID, out dtSessionData))
                {
                    List<Client> clientslist = null;
                    foreach (string item in dtSessionData.ReceivedProfiles)
                    {
                        if (m_dictAccountNames.TryGetValue(item, out clientslist))
                        {
                            // A profile is freed only when this client is the sole advertiser of
                            // the account. Example: a list of [this] frees it, and [this, other]
                            // keeps it.
                            if (1 == clientslist.Count && clientslist[0] == client)
                            {
                                ProfileManager.Instance.RemoveAccountMemoryProfile(item);
                            }
                        }
                    }
                    // The session is removed here, so the session block in RemoveClient finds
                    // nothing further to do.
                    m_dictSyncSession.Remove(client.ID);
                }

                RemoveClient(client);
            }
        }

        /// <summary>Called when client connects</summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        public void Callback_ClientConnected(object sender, Device device)
        {
            // Logging only; client objects are created and removed in the available/unavailable
            // callbacks, not here.
            Config.Instance.LogInfo("Client connected" + device.ToString());
        }

        /// <summary>Called when client disconnects</summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        public void Callback_ClientDisconnected(object sender, Device device)
        {
            // Logging only; removal happens in Callback_ClientUnavailable or DisconnectClient.
            Config.Instance.LogInfo("Client disconnected: " + device.ToString());
        }

        /// <summary>Called when a profile within the ProfileManager is changed</summary>
        /// <param name="sender"></param>
        /// <param name="clientWhoUpdated"></param>
        /// <param name="profileInfo"></param>
        /// <param name="profile"></param>
        public void Callback_ProfileChanged(object sender, ClientInfo clientWhoUpdated, IProfileInfo profileInfo, IMemoryProfile profile)
        {
            //Send OnProfileUpdated event to respective clients

            SendCmd_Event_ProfileUpdated(clientWhoUpdated, profileInfo, profile);
        }

        /// <summary>Called when a profile is send to a client</summary>
        /// <param name="sender"></param>
        /// <param name="profileInfo"></param>
        public void Callback_OnProfileDistributed(object sender, IProfileInfo profileInfo, Client clientTo)
        {
            //Send OnProfileDistributed event to respective clients

            SendCmd_Event_ProfileDistributed(profileInfo, clientTo);
        }

        /// <summary>Called when a profile is received from a client</summary>
        /// <param name="sender"></param>
        /// <param name="profileInfo"></param>
        public void Callback_OnProfileReceived(object sender, IProfileInfo profileInfo, Client clientFrom)
        {
        }

        /// <summary>Called when a sync session has been finished</summary>
        /// <param name="sender"></param>
        /// <param name="sessionData"></param>
        /// <param name="clientWith"></param>
        public void Callback_OnSynchronized(object sender, SyncSessionMetaData sessionData, Client clientWith)
        {
            // Reports to Synchronized listeners only sessions in which profiles were exchanged.
            // FinishSynchronizationSession applies the same test before raising the event.
            if (sessionData.HaveExchangedProfiles)
            {
                SendCmd_Event_Synchronized(clientWith, sessionData);
            }
        }

        #endregion EXTERNAL EVENT CALLBACK


        #region COMMANDS

        #region RECEIVE Commands

        /// <summary>Gets the next received command the client and process it</summary>
        /// <param name="clientFrom">The client that sent the command</param>
        private void RecvCmd(Client clientFrom)
        {
            // Drains every complete command the client has buffered. OnCommandReceived is raised
            // before each dispatch, and a failure in one command does not stop the next one,
            // except for XML errors.
            Command cmd = null;

            while (null != (cmd = clientFrom.GetNextCommand()))
            {
                // Placeholder text; both catch blocks overwrite it before using it.
                string exceptionMsg = "UNINITIALIZED STRING";
                try
                {
                    // raise event OnCommandRecieved
                    if (OnCommandReceived != null)
                    {
                        OnCommandReceived(this, cmd, clientFrom);
                    }

                    // Each command type maps to one handler, and anything unlisted throws into the
                    // generic catch below.
                    switch (cmd.CommandType)
                    {
                        case PpCommand.START_PROFILING_SESSION:
                        case PpCommand.FINISH_PROFILING_SESSION:
                        case PpCommand.CANCEL_PROFILING_SESSION:
                        case PpCommand.SUCCEED_PROFILING_SESSION:
                        case PpCommand.FAIL_PROFILING_SESSION:
                        case PpCommand.SEND_LIST:
                        case PpCommand.SEND_ITEM:
                        case PpCommand.SEND_INFO:
                            // Profiling-session commands are handled by the Client itself. A false
                            // result is turned into an exception, and so into an error message for
                            // that client.
                            if (!clientFrom.ProcessProfilingSessionCommand(clientFrom, cmd))
                                throw new Exception("Cannot process " + PpConverter.PpCommand2String(cmd.CommandType) + " command. Reason unknown");
                            break;
                        case PpCommand.REQ_PROFILE:
                            RecvCmd_ReqProfile(clientFrom, cmd);
                            break;
                        case PpCommand.REQ_PROFILE_INFO:
                            RecvCmd_ReqProfileInfo(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_PROFILE:
                            RecvCmd_SendProfile(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_PROFILE_INFO:
                            RecvCmd_SendProfileInfo(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_REG_PROFILE_LISTENER:
                            RecvCmd_SendRegProfileListener(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_URI:
                            RecvCmd_SendUri(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_SERVICE_URI:
                            RecvCmd_SendServiceUri(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_MSG:
                            RecvCmd_SendMsg(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_DONE:
                            RecvCmd_SendDone(clientFrom, cmd);
                            break;
                        case PpCommand.REQ_CLIENT_INFO:
                            RecvCmd_ReqClientInfo(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_CLIENT_INFO:
                            RecvCmd_SendClientInfo(clientFrom, cmd);
                            break;
                        case PpCommand.SEND_RELAY:
                            RecvCmd_SendRelay(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_CLEAN_PROFILE:
                            RecvCmd_SendCleanProfile(clientFrom, cmd);
                            break;
                        case PpCommand.REQ_CLEAN_PROFILE:
                            RecvCmd_ReqCleanProfile(clientFrom, cmd);
                            break;

                        // Unknown command types throw. The catch below reports them as an internal
                        // error and moves on to the next command.
                        default:
                            throw new Exception();
                    }
                }
                catch (XmlException xmEx)
                {
                    // Invalid XML ist send -> fatal
                    exceptionMsg = xmEx.Message;
                    // Invalid XML ends processing for this client: queued errors are sent, the
                    // client is disconnected, and the break leaves any further buffered commands
                    // unread.
                    DisconnectClient(clientFrom.ID, true);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure only queues an error message for the client; the loop
                    // continues with the next command.
                    exceptionMsg = ex.Message;
                    clientFrom.AddError("An Internal error occured when processing " + PpConverter.PpCommand2String(cmd.CommandType) + " command. : " + exceptionMsg);
                }
            }
        }

        /// <summary>
        /// Handles the peer's profile catalogue. It requests every account or source that is newer
        /// on the peer. If nothing is needed, it ends the current phase with SEND_DONE, handing
        /// over the initiator role in phase one or finishing the session in phase two.
        /// </summary>
        private void RecvCmd_SendProfileInfo(Client client, Command cmd)
        {
            //decide role
            if (m_dictConnectionRoles[client.ID] == ConnectionRole.NONE)
            {
                m_dictConnectionRoles[client.ID] = ConnectionRole.INITIATOR;
                m_dictWhoSwitchedRoles[client.ID] = true;
            }

            // The catalogue is cast directly from the first argument and also recorded in the
            // account map.
            DirtyProfileInfo[] rgdtProfileInfo = (DirtyProfileInfo[])cmd.Args[0];
            //update available profil info
            UpdateAccountInfo(client, rgdtProfileInfo);

            Stack<IDirtyProfileInfo> requestSomeProfiles = new Stack<IDirtyProfileInfo>();
            Stack<ProfileSource> sourcesIWant = new Stack<ProfileSource>();
            foreach (DirtyProfileInfo infowant in rgdtProfileInfo)
            {
                DirtyMemoryProfile myPf = null;

                if (ProfileManager.Instance.TryGetAccountMemoryProfile(infowant.AccountName, out myPf))
                {
                    // For accounts held locally, keeps only sources that are missing here or older
                    // here. Example: peer offers A v3 and B v1, and we hold A v3. A is skipped
                    // because 3 >= 3, B is kept, and infowant.Sources becomes [B].
                    sourcesIWant.Clear();

                    int idx;
                    foreach (ProfileSource src in infowant.Sources)
                    {
                        // Tools.IndexOf returns -1 when the peer's source GUID is not among our
                        // sources, so that source is wanted.
                        if(-1 != (idx = Tools.IndexOf(myPf.Sources, src.Guid)))
                        {
                            if (myPf.Sources[idx].Version >= src.Version)
                                continue;
                        }
                        sourcesIWant.Push(src);
                    }
                    // The filtered list overwrites the peer's entry, so the REQ_PROFILE built
                    // below asks only for these sources.
                    infowant.Sources = sourcesIWant.ToArray();
                }

                // Accounts not held locally keep every offered source and are requested whole.
                // Accounts where nothing is newer are dropped.
                if (infowant.Sources.Length > 0)
                    requestSomeProfiles.Push(infowant);
            }

            if (requestSomeProfiles.Count != 0)
            {
                // Records the requests in the session. The phase continues in RecvCmd_SendProfile
                // once the profiles arrive.
                SendCmd_ReqProfile(client, requestSomeProfiles.ToArray());
            }
            else
            {
                // Nothing to fetch. In phase one an INITIATOR hands the role to the peer with
                // SEND_DONE and becomes ACCEPTOR. In phase two it resets to NONE, sends SEND_DONE
                // and finishes the session.
                if (!m_dictWhoSwitchedRoles[client.ID])
                {
                    if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                    {
                        m_dictConnectionRoles[client.ID] = ConnectionRole.ACCEPTOR;
                        m_dictWhoSwitchedRoles[client.ID] = true;
                        
                        SendCmd_SendDone(client); // I want no more, switch roles
                    }
                    else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                    {
                        // Trace.Assert(false) reports the inconsistent state through the trace
                        // listeners and leaves the roles unchanged.
                        Trace.Assert(false, "shouldn't get here. Role = ACCEPTOR, bSwitchedRoles = false");
                    }
                    else
                    {
                        Trace.Assert(false, "shouldn't get here. Role = NONE, bSwitchedRoles = false");
                    }
                }
                else // bSwitchedRoles == true
                {
                    if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                    {
                        m_dictConnectionRoles[client.ID] = ConnectionRole.NONE;
                        m_dictWhoSwitchedRoles[client.ID] = false;
                        
                        SendCmd_SendDone(client);
                        // SEND_DONE goes out before the session is finished, so the peer also
                        // learns that the session ended.
                        FinishSynchronizationSession(client);
                    }
                    else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                    {
                        Trace.Assert(false, "shouldn't get here. Role = ACCEPTOR, bSwitchedRoles = true");
                    }
                    else
                    {
                        Trace.Assert(false, "shouldn't get here. Role = NONE, bSwitchedRoles = true");
                    }
                }
            }
        }

        /// <summary>
        /// Handles one profile sent in answer to our REQ_PROFILE and advances the phase once every
        /// requested profile has arrived.
        /// </summary>
        private void RecvCmd_SendProfile(Client client, Command cmd)
        {
            try
            {
                SyncSessionMetaData dtSessionData = null;
                // A client without a session entry is removed entirely and the profile is
                // discarded.
                if(!m_dictSyncSession.TryGetValue(client.ID, out dtSessionData))
                {
                    RemoveClient(client);
                    return;
                }

                // Memory profiles are merged into the ProfileManager. Anything else is treated as
                // a provider profile and only recorded as unavailable.
                if (Tools.SupportsInterface(cmd.Args[0], "IMemoryProfile"))
                {
                    IMemoryProfile mp = (IMemoryProfile)cmd.Args[0];

                    List<string> errorMsgs = new List<string>();
                    // A failed merge marks the account unavailable for this session and logs the
                    // collected errors. OnProfileReceived is not raised.
                    if (!ProfileManager.Instance.UpdateAccountProfile(mp, client.ClientInfo, ref errorMsgs))
                    {
                        dtSessionData.UnavailableProfiles.Add(mp.AccountName);
                        string msg = "Update the account profile \"" + mp.AccountName + "\" failed. Errors: \n" +
                                                string.Join(".\n", errorMsgs.ToArray());
                        Config.Instance.LogWarning(msg);
                    }
                    else
                    {
                        // Recorded as received, so it appears in SEND_EVENT_SYNCHRONIZED and can
                        // be freed when this client leaves.
                        dtSessionData.ReceivedProfiles.Add(mp.AccountName);

                        if (OnProfileReceived != null)
                        {
                            OnProfileReceived(this, new ProfileInfo(mp.AccountName), client);
                        }
                    }
                }
                else // PROVIDER profile send, add to ignore list since we cant apply nor profiles have been received
                {
                    dtSessionData.UnavailableProfiles.Add(((IProviderProfile)cmd.Args[0]).AccountName);
                }

                // Role transitions here mirror the nothing-to-fetch branch of
                // RecvCmd_SendProfileInfo. Before the last requested profile arrives, nothing
                // changes.
                if (dtSessionData.HaveAllRequestedProfilesArrived)
                {
                    if (!m_dictWhoSwitchedRoles[client.ID])
                    {
                        if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                        {
                            m_dictConnectionRoles[client.ID] = ConnectionRole.ACCEPTOR;
                            m_dictWhoSwitchedRoles[client.ID] = true;
                            SendCmd_SendDone(client);
                        }
                        else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                        {
                            string dbgErrMsg = "Service has ConnectionRole ACCEPTOR, but should be INITIATOR";
                            Config.Instance.LogError(dbgErrMsg);
                            Trace.Assert(false, dbgErrMsg);
                        }
                        else // m_dictConnectionRoles[client.ID] == ConnectionRole.NONE
                        {
                            string dbgErrMsg = "Service has ConnectionRole NONE, but should be INITIATOR";
                            Config.Instance.LogError(dbgErrMsg);
                            Trace.Assert(false, "Service has ConnectionRole NONE, but should be INITIATOR");
                        }
                    }
                    else // bSwitchedRoles == true
                    {
                        if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                        {
                            m_dictConnectionRoles[client.ID] = ConnectionRole.NONE;
                            m_dictWhoSwitchedRoles[client.ID] = false;

                            SendCmd_SendDone(client);
                            FinishSynchronizationSession(client);
                        }
                        else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                        {
                            string dbgErrMsg = "Service has ConnectionRole ACCEPTOR, but should be INITIATOR";
                            Config.Instance.LogError(dbgErrMsg);
                            Trace.Assert(false, dbgErrMsg);
                        }
                        else // m_dictConnectionRoles[client.ID] == ConnectionRole.NONE
                        {
                            string dbgErrMsg = "Service has ConnectionRole NONE, but should be INITIATOR";
                            Config.Instance.LogError(dbgErrMsg);
                            Trace.Assert(false, dbgErrMsg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, including a missing session or a bad cast, become an error message
                // queued for the client.
                client.AddError("SEND_PROFILE command could not be processed due to an internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Answers REQ_PROFILE. Each wanted account is sent whole, trimmed to the requested
        /// sources, or reported unavailable. OnProfileDistributed follows each profile sent
        /// successfully.
        /// </summary>
        private void RecvCmd_ReqProfile(Client client, Command cmd)
        {
            try
            {
                DirtyProfileInfo[] rgdtProfilesWanted = (DirtyProfileInfo[])cmd.Args[0];
                Stack<IMemoryProfile> stackMemProfiles = new Stack<IMemoryProfile>();
                Stack<string> stackUnavProfiles = new Stack<string>();
                
                DirtyMemoryProfile memProfile = null;

                foreach (DirtyProfileInfo wantedProfile in rgdtProfilesWanted)
                {
                    // Accounts not held in memory are answered later with the unavailable form of
                    // SEND_PROFILE.
                    if (!ProfileManager.Instance.TryGetAccountMemoryProfile(wantedProfile.AccountName, out memProfile))
                    {
                        stackUnavProfiles.Push(wantedProfile.AccountName);
                        continue; // we do not have this profile
                    }
                    
                    // An empty source list means the whole profile is wanted, so memProfile is
                    // sent unchanged.
                    if (wantedProfile.Sources.Length > 0) // only part(s) of the profile are wanted
                    {
                        // Trimming works on a clone, so the profile held by the ProfileManager
                        // keeps all its sources.
                        XmlDocument docTmp = (XmlDocument)memProfile.Xml.Clone();
                        Guid[] rgAvailableSourceGuids = new Guid[memProfile.Sources.Length];
                        Guid[] rgWantedSourceGuids = new Guid[wantedProfile.Sources.Length];

                        for (int i = 0; i < memProfile.Sources.Length; i++)
                        {
                            rgAvailableSourceGuids[i] = memProfile.Sources[i].Guid;
                        }
                        for (int i = 0; i < wantedProfile.Sources.Length; i++)
                        {
                            rgWantedSourceGuids[i] = wantedProfile.Sources[i].Guid;
                        }

                        // The resulting GUIDs are stripped from the clone. If nothing needs
                        // stripping, the original profile is sent.
                        Guid[] rgUnwantedSourceGuids = Tools.BuildRelativeComplement<Guid>(rgAvailableSourceGuids, rgWantedSourceGuids);
                        if (rgUnwantedSourceGuids.Length > 0) // we have more sources than wanted, delete unwanted
                        {
                            ProfileSource[] rgPsNowSources = XmlTools.RemoveSources(ref docTmp, rgUnwantedSourceGuids);
                            if (rgPsNowSources.Length == 0)
                            {
                                // Stripping left no source, so the account is reported unavailable
                                // instead of sending an empty profile.
                                stackUnavProfiles.Push(memProfile.AccountName); // no source left
                                continue;
                            }

                            // The trimmed copy replaces memProfile only for this iteration; the
                            // next TryGetAccountMemoryProfile call overwrites the variable.
                            memProfile = new DirtyMemoryProfile(memProfile.AccountName, docTmp, rgPsNowSources);
                        }
                    }

                    stackMemProfiles.Push(memProfile);
                }
                
                // The session is checked after the reply has been built. Without a session nothing
                // is sent, and the exception becomes a client error.
                SyncSessionMetaData dtSessionData = null;
                if (!m_dictSyncSession.TryGetValue(client.ID, out dtSessionData))
                {
                    throw new PpException("SyncSessoinMetaData not inited properly");
                }

                foreach (IMemoryProfile item in stackMemProfiles)
                {
                    // OnProfileDistributed fires only when the send reports bytes written. Its
                    // handler notifies Distributed listeners.
                    if (0 < SendCmd_SendProfile(client, item))
                    {
                        if (OnProfileDistributed != null)
                        {
                            OnProfileDistributed(this, item, client);
                        }
                    }
                }
                foreach (string item in stackUnavProfiles)
                {
                    // Unavailable accounts use the string overload, which does not add them to the
                    // session's SentProfiles.
                    SendCmd_SendProfile(client, item);
                }
            }
            catch (Exception ex)
            {
                client.AddError("REQ_PROFILE command could not be processed due to an internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// An empty name list returns the catalogue of every in-memory profile. Requested names not
        /// held here are skipped, so the reply may be empty.
        /// </summary>
        private void RecvCmd_ReqProfileInfo(Client client, Command cmd)
        {
            try
            {
                Stack<IDirtyProfileInfo> stackProfInfo = new Stack<IDirtyProfileInfo>();

                string[] names = (string[])cmd.Args[0];
                if (0 < names.Length)
                {
                    DirtyMemoryProfile memProfile = null;
                    foreach (string accountName in names)
                    {
                        if (ProfileManager.Instance.TryGetAccountMemoryProfile(accountName, out memProfile))
                        {
                            stackProfInfo.Push(new DirtyProfileInfo(memProfile.AccountName, memProfile.Sources));
                        }
                    }
                }
                else
                {
                    foreach (DirtyMemoryProfile memProf in ProfileManager.Instance.MemoryAccountProfiles)
                    {
                        stackProfInfo.Push(new DirtyProfileInfo(memProf.AccountName, memProf.Sources));
                    }
                }

                // The reply goes through the SendProfileInfo encoder as account names with their
                // source lists.
                SendCmd_SendProfileInfo(client, stackProfInfo.ToArray());
            }
            catch (Exception ex)
            {
                client.AddError("REQ_PROFILE_INFO command could not be processed due to an internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Argument 0 carries the event bits and argument 1 the account names. An empty name array
        /// registers the client for all accounts.
        /// </summary>
        private void RecvCmd_SendRegProfileListener(Client client, Command cmd)
        {
            try
            {
                int eventTypes = (int)cmd.Args[0];
                string[] names = (string[])cmd.Args[1];

                if (names.Length > 0)
                {
                    RegisterClientToEvents(client, eventTypes, names);
                }
                else
                {
                    RegisterClientToEvents(client, eventTypes);
                }
            }
            catch (Exception ex)
            {
                client.AddError("SEND_REG_PROFILE_EVENT command could not be processed due to an internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs a URI and protocol sent by the client. A bad argument type becomes a client error.
        /// </summary>
        private void RecvCmd_SendUri(Client client, Command cmd)
        {
            // Debug output in log
            try
            {
                string uriMsg = (string)cmd.Args[0];
                string protocol = (string)cmd.Args[1];

                Config.Instance.Log("Received Uri \"" + protocol + "\" from Client " + client.ToString() + ": " + uriMsg);
            }
            catch (Exception ex)
            {
                client.AddError("SEND_URI command could not be processed due to an internal error: " + ex.Message);
            }
        }

        private void RecvCmd_SendServiceUri(Client client, Command cmd)
        {
            // Debug output in log
            try
            {
                string uriMsg = (string)cmd.Args[0];
                // Only arguments 0 and 3 are read for the log line.
                Uri uri = (Uri)cmd.Args[3];

                Config.Instance.Log("Received Service Uri \"" + uriMsg + "\" from Client " + client.ToString() + ": " + uri);
            }
            catch (Exception ex)
            {
                client.AddError("SEND_SERVICE_URI command could not be processed due to an internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs a free-text message from the client.
        /// </summary>
        private void RecvCmd_SendMsg(Client client, Command cmd)
        {
            // Debug output in log
            try
            {
                string msg = (string)cmd.Args[0];

                Config.Instance.Log("Received Message from Client " + client.ToString() + ": " + msg);
            }
            catch (Exception ex)
            {
                client.AddError("SEND_MSG command could not be processed due to an internal error: " + ex.Message);
            }
        }

        /// <summary>
        /// The peer hands over with SEND_DONE. Example: A is INITIATOR, fetches, sends SEND_DONE
        /// and becomes ACCEPTOR with the switch set. B is ACCEPTOR without the switch, so here it
        /// becomes INITIATOR and sends REQ_PROFILE_INFO. When B has nothing more it resets and
        /// finishes. A then gets B's SEND_DONE here with the switch set and finishes too.
        /// </summary>
        private void RecvCmd_SendDone(Client client, Command cmd)
        {
            if (!m_dictWhoSwitchedRoles[client.ID])
            {
                if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                {
                    Trace.Assert(false, "shouldn't get here. Role = INITIATOR, bSwitchedRoles = false");
                }
                else
                {
                    m_dictConnectionRoles[client.ID] = ConnectionRole.INITIATOR;
                    m_dictWhoSwitchedRoles[client.ID] = true;
                    // Starts this side's phase by asking for the peer's catalogue.
                    SendCmd_ReqProfileInfo(client); // handshake
                }
            }
            else // bSwitchedRoles == true
            {
                if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                {
                    Trace.Assert(false, "shouldn't get here. Role = INITIATOR, bSwitchedRoles = true");
                }
                else
                {
                    m_dictConnectionRoles[client.ID] = ConnectionRole.NONE;
                    m_dictWhoSwitchedRoles[client.ID] = false;
                    // Roles are reset before finishing, so a later session starts from NONE with
                    // no switch recorded.
                    FinishSynchronizationSession(client);
                }
            }
        }

        /// <summary>
        /// For each requested account, sends one SEND_CLIENT_INFO listing the clients that
        /// advertised it, plus this service if it holds the profile in memory. An unknown account
        /// still gets a reply with an empty list.
        /// </summary>
        private void RecvCmd_ReqClientInfo(Client client, Command cmd)
        {
            string[] names = (string[])cmd.Args[0];
            ClientInfo[] rgClientInfo = null;
            Stack<ClientInfo> stackClientInfo = new Stack<ClientInfo>();
            // Describes this service itself, added as a holder of any account whose profile it has
            // in memory.
            ClientInfo serviceInfo = new ClientInfo(Config.ServiceFriendlyName, Config.Instance.ServiceGuid);

            // Send Clients Info on specified profiles
            if (0 < names.Length)
            {
                Client[] clientsResults = null;
                foreach (string accname in names)
                {
                    if (TryGetClients(accname, out clientsResults))
                    {
                        foreach (Client client2tell in clientsResults)
                        {
                            stackClientInfo.Push(client2tell.ClientInfo);
                        }
                    }

                    DirtyMemoryProfile mp = null;
                    if (ProfileManager.Instance.TryGetAccountMemoryProfile(accname, out mp))
                    {
                        stackClientInfo.Push(serviceInfo);
                        mp = null;
                    }

                    rgClientInfo = stackClientInfo.ToArray();
                    SendCmd_SendClientInfo(client, accname, rgClientInfo);
                    // Cleared so the next account's reply lists only that account's holders.
                    stackClientInfo.Clear();
                }
            }
            else
            {
                // With no names, if no client has advertised anything, each stored account is
                // reported with this service as its sole holder. Otherwise only accounts
                // advertised by clients are reported, so accounts held here alone are left out.
                if (m_dictAccountNames.Count == 0)
                {
                    foreach (ProfileInfo item in ProfileManager.Instance.AccountProfiles)
                    {
                        SendCmd_SendClientInfo(client, item.AccountName, serviceInfo);
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, List<Client>> item in m_dictAccountNames)
                    {
                        foreach (Client clientv in item.Value)
                        {
                            stackClientInfo.Push(clientv.ClientInfo);
                        }

                        DirtyMemoryProfile mp = null;
                        if (ProfileManager.Instance.TryGetAccountMemoryProfile(item.Key, out mp))
                        {
                            stackClientInfo.Push(serviceInfo);
                            mp = null;
                        }

                        rgClientInfo = stackClientInfo.ToArray();
                        SendCmd_SendClientInfo(client, item.Key, rgClientInfo);
                        stackClientInfo.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Incoming client info is accepted and ignored.
        /// </summary>
        private void RecvCmd_SendClientInfo(Client client, Command cmd)
        {
        }

        /// <summary>
        /// Forwards raw command bytes unchanged to the client whose GUID matches argument 0;
        /// unknown GUIDs are dropped silently. The command type is decoded only so OnCommandSent
        /// can report it.
        /// </summary>
        private void RecvCmd_SendRelay(Client clientFrom, Command cmd)
        {
            Guid clientGuid = (Guid)cmd.Args[0];
            byte[] cmdBytes = (byte[])cmd.Args[1];

            Client clientTo = null;
            if (TryGetClient(clientGuid, out clientTo))
            {
                PpCommand cmdType = CommandDecoder.RetrieveCommandType(cmdBytes);
                MemoryStream ms = new MemoryStream(cmdBytes);
                SendCmd(clientTo, ms, cmdType);
            }
        }

        /// <summary>
        /// An empty name list means every stored account. Each account held in memory that
        /// ProfileMerger can clean gets a SEND_CLEAN_PROFILE with the cleaned XML; other accounts
        /// get no answer.
        /// </summary>
        private void RecvCmd_ReqCleanProfile(Client client, Command cmd)
        {
            string[] names = (string[])cmd.Args[0];
            if (names.Length == 0)
            {
                names = new string[ProfileManager.Instance.AccountProfiles.Length];
                for (int i = 0; i < ProfileManager.Instance.AccountProfiles.Length; i++)
                {
                    names[i] = ProfileManager.Instance.AccountProfiles[i].AccountName;
                }
            }

            XmlDocument xmlCleaned;
            DirtyMemoryProfile profile;
            Stream outstrm = null;
            foreach (string accountname in names)
            {
                if (ProfileManager.Instance.TryGetAccountMemoryProfile(accountname, out profile))
                {
                    if (ProfileMerger.CreateCleanProfile(profile.Xml, out xmlCleaned))
                    {
                        CommandEncoder.Enc_SEND_CLEAN_PROFILE(
                            ref outstrm,
                            new MemoryProfile( accountname, xmlCleaned ));
                        // One command per account, each sent as soon as it is encoded.
                        SendCmd(client, outstrm, PpCommand.SEND_CLEAN_PROFILE);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the GUID from argument 0 on the sender's ClientInfo. TryGetClient(Guid) then uses
        /// it to route SEND_RELAY commands to this client. Arguments 1 and 2 build a MemoryProfile.
        /// </summary>
        private void RecvCmd_SendCleanProfile(Client client, Command cmd)
        {
            Guid g = (Guid)cmd.Args[0];
            client.ClientInfo.GUID = g;
            string accountName = (string)cmd.Args[1];
            Stream stm = (Stream)cmd.Args[2];
            MemoryProfile mp = new MemoryProfile(accountName, stm);
        }

        #endregion RECEIVE Commands


        #region SEND Commands

        // SEND_CLIENT_INFO

        private int SendCmd_SendClientInfo(Client clientTo, string accountName)
        { return SendCmd_SendClientInfo(clientTo, accountName, new ClientInfo[0]); }
        /// <summary>
        /// Wraps a single holder in a one-element array for the main overload.
        /// </summary>
        private int SendCmd_SendClientInfo(Client clientTo, string accountName, ClientInfo clientInfo)
        { return SendCmd_SendClientInfo(clientTo, accountName, new ClientInfo[] { clientInfo }); }
        /// <summary>
        /// Encodes the account name with its holder list and sends it; every SEND_CLIENT_INFO goes
        /// through here.
        /// </summary>
        private int SendCmd_SendClientInfo(Client clientTo, string accountName, ClientInfo[] clientInfo)
        {
            Stream stream = null; // free later
            CommandEncoder.Enc_SEND_CLIENT_INFO(ref stream, accountName, clientInfo);
            return SendCmd(clientTo, stream, PpCommand.SEND_CLIENT_INFO);
        }

        // REQ_PROFILE_INFO

        private int SendCmd_ReqProfileInfo(Client clientTo)
        {
            // Starts a phase. The peer answers with SEND_PROFILE_INFO, which
            // RecvCmd_SendProfileInfo handles.
            Stream stream = null; // free later
            CommandEncoder.Enc_REQ_PROFILE_INFO(ref stream);
            int sentbytes = SendCmd(clientTo, stream, PpCommand.REQ_PROFILE_INFO);
            return sentbytes;
        }

        // SEND_PROFILE_INFO

        private int SendCmd_SendProfileInfo(Client clientTo)
        { return SendCmd_SendProfileInfo(clientTo, new DirtyProfileInfo[0]); }
        /// <summary>
        /// Wraps a single entry in a one-element array.
        /// </summary>
        private int SendCmd_SendProfileInfo(Client clientTo, IDirtyProfileInfo profileInfo)
        { return SendCmd_SendProfileInfo(clientTo, new IDirtyProfileInfo[]{profileInfo}); }
        /// <summary>
        /// Main overload for SEND_PROFILE_INFO; RecvCmd_ReqProfileInfo calls it with the catalogue
        /// it collected.
        /// </summary>
        private int SendCmd_SendProfileInfo(Client clientTo, IDirtyProfileInfo[] profileInfo)
        {
            Stream stream = null; // free later
            CommandEncoder.Enc_SEND_PROFILE_INFO(ref stream, profileInfo);
            int sentbytes = SendCmd(clientTo, stream, PpCommand.SEND_PROFILE_INFO);
            return sentbytes;
        }

        // SEND_PROFILE

        private int SendCmd_SendProfile(Client clientTo, IMemoryProfile profile)
        {
            // Records the account as sent in the session before encoding, so it appears in
            // SEND_EVENT_SYNCHRONIZED. Without a session it throws, and RecvCmd_ReqProfile turns
            // that into a client error.
            SyncSessionMetaData dtSessionData = null;
            if (!m_dictSyncSession.TryGetValue(clientTo.ID, out dtSessionData))
            {
                throw new PpException("SyncSessionMetaData has not been properly initialiyed");
            }
            dtSessionData.AddSentProfile(profile.AccountName);

            Stream stream = null; // free later
            CommandEncoder.Enc_SEND_PROFILE(ref stream, profile);
            int sentbytes = SendCmd(clientTo, stream, PpCommand.SEND_PROFILE);
            return sentbytes;
        }

        /// <summary>
        /// Tells the peer an account cannot be supplied. It needs no session and adds nothing to
        /// it.
        /// </summary>
        private int SendCmd_SendProfile(Client clientTo, string unavailableProfile)
        {
            Stream stream = null; // free later
            CommandEncoder.Enc_SEND_PROFILE(ref stream, unavailableProfile);
            int sentbytes = SendCmd(clientTo, stream, PpCommand.SEND_PROFILE);
            return sentbytes;
        }

        // SEND_DONE

        private int SendCmd_SendDone(Client clientTo)
        {
            // Ends the sender's phase. The receiver handles it in RecvCmd_SendDone.
            Stream stream = null; // free later
            CommandEncoder.Enc_SEND_DONE(ref stream);
            int sentbytes = SendCmd(clientTo, stream, PpCommand.SEND_DONE);
            return sentbytes;
        }

        // REQ_PROFILE
        private int SendCmd_ReqProfile(Client clientTo, IDirtyProfileInfo profile)
        { return SendCmd_ReqProfile(clientTo, new IDirtyProfileInfo[] { profile }); }
        /// <summary>
        /// Records the requested profiles in the session, which RecvCmd_SendProfile checks through
        /// HaveAllRequestedProfilesArrived. Without a session it throws before anything is sent.
        /// </summary>
        private int SendCmd_ReqProfile(Client clientTo, IDirtyProfileInfo[] profiles)
        {
            SyncSessionMetaData dtSessionData = null;
            if (!m_dictSyncSession.TryGetValue(clientTo.ID, out dtSessionData))
            {
                throw new PpException("SyncSessionMetaData has not been properly initialiyed");
            }
            dtSessionData.AddRequestedProfile(profiles);

            Stream stream = null; // free later
            CommandEncoder.Enc_REQ_PROFILE(ref stream, profiles);
            int sentbytes = SendCmd(clientTo, stream, PpCommand.REQ_PROFILE);
            return sentbytes;
        }
        
        // #### EVENTS #####
        private void SendCmd_Event_ProfileUpdated(ClientInfo clientWhoUpdated, IProfileInfo profileInfo, IMemoryProfile profile)
        {
            // Listeners registered for this account each get SEND_EVENT_PROFILE_UPDATED carrying a
            // cleaned copy of the profile. The cleaned copy is built once for the group and
            // encoded once per client.
            if (m_dictEventListener_ProfileUpdated_Specific.ContainsKey(profileInfo.AccountName))
            {
                List<Client> clientsList = null;
                if(m_dictEventListener_ProfileUpdated_Specific.TryGetValue(profileInfo.AccountName, out clientsList))
                {
                    if (clientsList.Count > 0)
                    {
                        Stream outstrm = null;
                        XmlDocument outprofile = null;
                        ProfileMerger.CreateCleanProfile(profile.Xml, out outprofile);
                        MemoryProfile outmemprofile = new MemoryProfile(profile.AccountName, outprofile);
                        foreach (Client client in clientsList)
                        {
                            CommandEncoder.Enc_SEND_EVENT_PROFILE_UPDATED(
                                ref outstrm,
                                profileInfo,
                                clientWhoUpdated,
                                outmemprofile);

                            SendCmd(client, outstrm, PpCommand.SEND_EVENT_PROFILE_UPDATED);
                        }
                    }
                }
            }

            // All-accounts listeners get the same event, with the cleaned profile built again for
            // this group.
            if (m_listEventListener_ProfileUpdated_All.Count > 0)
            {
                Stream outstrm = null;
                XmlDocument outprofile = null;
                MemoryProfile outmemprofile = null;
                ProfileMerger.CreateCleanProfile(profile.Xml, out outprofile);
                outmemprofile = new MemoryProfile(profile.AccountName, outprofile);

                foreach (Client client in m_listEventListener_ProfileUpdated_All)
                {
                    CommandEncoder.Enc_SEND_EVENT_PROFILE_UPDATED(
                        ref outstrm,
                        profileInfo,
                        clientWhoUpdated,
                        outmemprofile);

                    SendCmd(client, outstrm, PpCommand.SEND_EVENT_PROFILE_UPDATED);
                }
            }


        }

        private void SendCmd_Event_ProfileDistributed(IProfileInfo profileInfo, Client clientTo)
        {
            List<Client> list = null;
            // Notifies listeners of this account first, then all-accounts listeners. clientTo's
            // ClientInfo names the client that received the profile.
            if (m_dictEventListener_ProfileDistributed_Specific.TryGetValue(profileInfo.AccountName, out list))
            {
                Stream outstrm = null;
                foreach (Client client in list)
                {
                    CommandEncoder.Enc_SEND_EVENT_PROFILE_DISTRIBUTED(ref outstrm, clientTo.ClientInfo, profileInfo);
                    SendCmd(client, outstrm, PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED);
                }
            }
            
            Stream outstrm2 = null;
            foreach (Client client in m_listEventListener_ProfileDistributed_All)
            {
                CommandEncoder.Enc_SEND_EVENT_PROFILE_DISTRIBUTED(ref outstrm2, clientTo.ClientInfo, profileInfo);
                SendCmd(client, outstrm2, PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED);
            }
        }

        /// <summary>
        /// Encodes one event from the session's received and sent account lists and sends it to
        /// listeners of each account in their union, then to all-accounts listeners. It returns the
        /// summed byte count. A client listening on two accounts in the union receives the event
        /// once per account.
        /// </summary>
        private int SendCmd_Event_Synchronized(Client clientWith, SyncSessionMetaData sessionData)
        {
            Stream stream = null;
            int sentbytes = 0;

            CommandEncoder.Enc_SEND_EVENT_SYNCHRONIZED(ref stream, clientWith.ClientInfo,
                sessionData.ReceivedProfiles.ToArray(), sessionData.SentProfiles.ToArray());

            string[] union = Tools.Union<string>(sessionData.ReceivedProfiles.ToArray(), sessionData.SentProfiles.ToArray());

            List<Client> clientslist = null;
            foreach (string accname in union)
            {
                if (m_dictEventListener_Synchronized_Specific.TryGetValue(accname, out clientslist))
                {
                    foreach (Client client in clientslist)
                    {
                        sentbytes += SendCmd(client, stream, PpCommand.SEND_EVENT_SYNCHRONIZED);
                    }
                }
            }

            foreach (Client client in m_listEventListener_Synchronized_All)
            {
                sentbytes += SendCmd(client, stream, PpCommand.SEND_EVENT_SYNCHRONIZED);
            }

            return sentbytes;
        }

        #endregion SEND Commands

        #endregion COMMANDS

        #endregion METHODS

        #region GETTER / SETTER

        /// <summary>Returns an array of available clients</summary>
        private Client[] Clients
        {
            // Returns a snapshot copy of the clients, so the array is unaffected by later
            // additions or removals.
            get
            {
                Client[] clients = new Client[m_dictAvailableClients.Count];
                m_dictAvailableClients.Values.CopyTo(clients, 0);
                return clients;
            }
        }

        /// <summary>Returns a string representing all available clients</summary>
        private string AvailableClients
        {
            get 
            {
                // Builds a log string starting with the count, for example "2 active Clients:
                // Client ...; Client ...; ".
                string text = m_dictAvailableClients.Count + " active Clients: ";

                foreach (KeyValuePair<int, Client> item in m_dictAvailableClients)
                {
                    if (item.Value != null)
                        text += "Client " + item.Value.ToString() + "; ";
                }

                return text;
            }
        }

        /// <summary>Returns if a client is available within the network</summary>
        /// <returns>True if client is available, false otherwise</returns>
        private bool IsClientAvailable
        {
            // True when at least one Client object is tracked, whether or not its device is
            // connected.
            get { return ( m_dictAvailableClients.Count > 0 ); }
        }

        /// <summary>Returns the number of available clients</summary>
        /// <returns>The number of available clients</returns>
        private int AvailableClientsCount
        {
            get { return m_dictAvailableClients.Count; }
        }

        #endregion GETTER / SETTER
                
        #region INTERNAL

        // internal maps of available clients

        // holds all clients in the connection zone
        private Dictionary<int, Client> m_dictAvailableClients;
        // holds a list of all available accounts, one account can be associated with many devices
        private Dictionary<string, List<Client>> m_dictAccountNames;
        // holds all event listeners
        private Dictionary<string, List<Client>> m_dictEventListener_ProfileUpdated_Specific;
        /// <summary>
        /// Per-account lists of clients wanting distribution events. A client is kept out of here
        /// for a type while it is in the matching all-accounts list.
        /// </summary>
        private Dictionary<string, List<Client>> m_dictEventListener_ProfileDistributed_Specific;
        private Dictionary<string, List<Client>> m_dictEventListener_Synchronized_Specific;
        /// <summary>
        /// Clients wanting profile-updated events for every account; registering for specific
        /// accounts removes a client from this list.
        /// </summary>
        private List<Client> m_listEventListener_ProfileUpdated_All;
        private List<Client> m_listEventListener_ProfileDistributed_All;
        private List<Client> m_listEventListener_Synchronized_All;

        // persists who completed the initiation for future receive calls
        private Dictionary<int, SyncSessionMetaData> m_dictSyncSession;
        /// <summary>
        /// Per client ID, true once the initiator role has been handed over in the current session,
        /// meaning the second phase is running. It goes back to false when the session ends.
        /// </summary>
        private Dictionary<int, bool> m_dictWhoSwitchedRoles;
        /// <summary>
        /// Per client ID, this side's current role. Callback_ClientAvailable sets it, and the
        /// SEND_PROFILE_INFO, SEND_PROFILE and SEND_DONE handlers move it on.
        /// </summary>
        private Dictionary<int, ConnectionRole> m_dictConnectionRoles;

        #endregion INTERNAL
    }
}
