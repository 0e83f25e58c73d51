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
}
