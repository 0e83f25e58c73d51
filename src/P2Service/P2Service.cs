/*
 * Runs the program as a Windows service. Main hands a P2Service to ServiceBase.Run, and OnStart
 * creates a Communicator and routes its data and device events, plus the profile manager's update
 * and create events, to the shared Controller before starting it. OnStop stops that same
 * communicator. The delegates here set the callback signatures for command, account-name, profile,
 * data and synchronization events.
 */
using System.ServiceProcess;
using System.Net.Sockets;
using System.Security;
using Microsoft.Win32;
using ambiNET.ICommunicator;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    public delegate void CommandReceivedHandler(object sender, Command command, Client client);
    public delegate void CommandSentHandler(object sender, PpCommand commandType, Client client);
    public delegate void AccountNamesChangedHandler(P2UserAccount[] oldAccountNames, P2UserAccount[] newAccountNames);
    public delegate void ProfileHandler(object sender, IProfileInfo profileInfo, Client client);
    public delegate void ReceivedDataHandler(object sender, Client client, byte[] data, int dataSize);
    public delegate void ProfileChangedHandler(object sender, ClientInfo clientInfo, IProfileInfo profileInfo, IMemoryProfile profile);
    public delegate void SynchronizationHandler(object sender, SyncSessionMetaData sessionMetaData, Client client);

    /// <summary>
    /// The Windows service: joins the communicator, the Controller and the ProfileManager.
    /// </summary>
    public class P2Service : ServiceBase
    {
        /// <summary>
        /// Assigned only in OnStart, and OnStop relies on it having been assigned there.
        /// </summary>
        private Communicator m_communicator = null;

        public P2Service()
        {
            // ServiceBase uses this name when the service control manager dispatches to the
            // service, so it is set in the constructor, before Run.
            this.ServiceName = Config.ServiceNameInternal;
        }

        static void Main()
        {
            ServiceBase.Run(new P2Service());
        }

        protected override void OnStart(string[] args)
        {
            Controller controller = Controller.Instance;
            m_communicator = new Communicator();
            m_communicator.OnDataReceived += controller.Callback_RecvDataFromClient;
            m_communicator.OnDeviceAvailable += controller.Callback_ClientAvailable;
            m_communicator.OnDeviceUnavailable += controller.Callback_ClientUnavailable;
            m_communicator.OnDeviceConnected += controller.Callback_ClientConnected;
            m_communicator.OnDeviceDisconnected += controller.Callback_ClientDisconnected;
            // Updated and newly created profiles both reach the same controller handler.
            ProfileManager.Instance.OnProfileUpdated += controller.Callback_ProfileChanged;
            ProfileManager.Instance.OnProfileCreated += controller.Callback_ProfileChanged;
            // All handlers are attached before Start, so no event raised once the communicator
            // runs goes unhandled.
            m_communicator.Start();
            Config.Instance.LogInfo(Config.ServiceName + " started, service GUID " + Config.Instance.ServiceGuid);
        }

        protected override void OnStop()
        {
            m_communicator.Stop();
            Config.Instance.LogInfo(Config.ServiceName + " stopped");
        }
    }
}
