/*
 * Holds the service's shared settings and state behind one lazily created instance. Building it
 * registers the event log source, makes sure a profiles directory and an invalid-profiles
 * subdirectory exist under the process's current directory, and opens or creates the service
 * registry key. That key supplies a persistent service GUID, a source version counter and the
 * associated accounts, stored as a flat name/password string array. Public members that edit the
 * account list raise OnAccountNamesChanged with the old and new arrays, and the handler wired in
 * the constructor writes the new list back to the registry. The logging methods write to the event
 * log and to System.Diagnostics trace listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.ServiceProcess;

using PortablePersonality.Protocol;
using System.Diagnostics;
using Microsoft.Win32;


namespace PortablePersonality.Service
{
    /// <summary>
    /// Singleton Class providing the Service with needed Data.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first access to Instance runs the
        /// constructor.
        /// </summary>
        private static Config m_instance = null;

        #region statics with configurable values

        /// <summary>
        /// Fixed defaults that no code here reassigns; they are exposed only through the static
        /// read-only properties below.
        /// </summary>
        private static PpMergeMode s_defaultMergeMode = PpMergeMode.mergeModeReject;
        private static PpProfilingMode s_defaultProfilingMode = PpProfilingMode.profilingModeHigh;
        private static PpMergeMode s_mergeKeyMode = PpMergeMode.mergeModeMergeOnConflict;
        /// <summary>
        /// Captured once when the type is initialized, not on each read.
        /// </summary>
        private static PlatformID s_platformId = Environment.OSVersion.Platform;
        private static bool s_bAbortOnError = false;
        private static bool s_bMergeDuplicateKeys = true;
        private static byte s_bytePpProtocolHeaderVersion = 0x01;
        /// <summary>
        /// Taken from the machine name at type initialization, so a rename while the process runs
        /// is not seen.
        /// </summary>
        private static String s_serviceFriendlyName = Environment.MachineName;

        #endregion

        #region statics with custom values

        private const string c_eventLogSource = "P2_Service";
        private const string c_eventLogFolder = "PortablePersonality";
        private const string c_serviceNameInternal = "P2_Service";
        private const string c_serviceName = "Portable Personality";
        private const string c_serviceDescription = "Manages and distributes Portable Personality User Profiles.";
        
        #region registry

        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE; the constructor opens it through the RegistryKey
        /// property.
        /// </summary>
        private const string c_strRegKey = @"System\CurrentControlSet\Services\P2_Service";

        #endregion

        #endregion

        #region private members
        
        /// <summary>
        /// Holds Guid.Empty only until the constructor reads or creates the "p2guid" value.
        /// </summary>
        private Guid m_serviceGuid = Guid.Empty;

        private DirectoryInfo m_profilesDir;
        private DirectoryInfo m_invalidProfilesDir;
        private XmlWriterSettings m_xmlSettings;
        private EventLog m_eventLog;

        #endregion

        #region public dynamic members

        public event AccountNamesChangedHandler OnAccountNamesChanged;

        #region Registry

        /// <summary>
        /// Opened writable in the constructor and used by every registry read and write in this
        /// class.
        /// </summary>
        private RegistryKey m_serviceRegKey = null;
        /// <summary>
        /// Replaced by LoadAccounts in the constructor, so it is non-null by the time any public
        /// account member runs.
        /// </summary>
        private List<P2UserAccount> m_listAccountNames = null;
        private ulong m_ulSourceVersion = 0UL;

        #endregion
        #region Ambi.NET Admin
        /// <summary>
        /// Overwritten in the constructor with the current directory, which also becomes the parent
        /// of the profiles folder.
        /// </summary>
        private String m_ambiNetDllsDir = @".\";
        #endregion
        #region Logging
        private bool m_bIsEventLogging = true;
        #endregion 

        #endregion

        #region constructor, destructor

        /// <summary>
        /// The steps have side effects on the machine: event source registration, directory
        /// creation and registry writes all happen on the first access to Instance.
        /// </summary>
        private Config()
        {
            // The source is deleted and re-created so that it ends up registered under
            // EventLogFolder, whatever log it belonged to before.
            if ( EventLog.SourceExists ( EventLogSource ))
            {
                EventLog.DeleteEventSource ( EventLogSource );
            } 
            EventLog.CreateEventSource( EventLogSource, EventLogFolder );
            m_eventLog = new EventLog();
            m_eventLog.Source = EventLogSource;
            /* enables:
             *  - wrapping
             *  - no auto clear
             */
            try
            {
                // OverwriteAsNeeded lets the log wrap by replacing its oldest entries when full;
                // the retention days argument is not used with this action.
                m_eventLog.ModifyOverflowPolicy ( OverflowAction.OverwriteAsNeeded, 0 );
            }
            catch ( NotSupportedException ) { } // Mono's EventLog
            // All paths below depend on the working directory at the moment Instance is first
            // read.
            m_ambiNetDllsDir = Environment.CurrentDirectory;
            string strProfilesDir = m_ambiNetDllsDir + "\\profiles";
            if ( !Directory.Exists ( strProfilesDir ) )
            {
                m_profilesDir = Directory.CreateDirectory ( strProfilesDir );
                // Logged only when the folder is newly created; m_eventLog is already set, so Log
                // can write the entry.
                Log("Create Profile Directory: " + strProfilesDir);
            }
            else
            {
                m_profilesDir = new DirectoryInfo ( strProfilesDir );
            }
            // The invalid-profiles folder sits inside the profiles folder, for example
            // "<cwd>\profiles\invalid".
            string strInvalidDir = strProfilesDir + @"\invalid";
            if ( !Directory.Exists ( m_ambiNetDllsDir + strInvalidDir ) )
            {
                m_invalidProfilesDir = Directory.CreateDirectory ( strInvalidDir );
            }
            else
            {
                m_invalidProfilesDir = new DirectoryInfo ( strInvalidDir );
            }

            // One shared settings object, handed out through XmlSettings, so profile XML is
            // written with tab indentation.
            m_xmlSettings = new XmlWriterSettings ();
            m_xmlSettings.Indent = true;
            m_xmlSettings.IndentChars = "\t";

            // Opened with write access so later SetValue calls succeed; if the key is missing it
            // is created.
            m_serviceRegKey = Registry.LocalMachine.OpenSubKey ( RegistryKey, true );
            if ( m_serviceRegKey == null )
            {
                m_serviceRegKey = Registry.LocalMachine.CreateSubKey ( RegistryKey );
            }
            object obj = null;
            // The GUID is generated once and persisted, so the service keeps the same identity
            // across restarts.
            if ( null == ( obj = m_serviceRegKey.GetValue ( "p2guid" ) ) )
            {
                m_serviceGuid = Guid.NewGuid ();
                m_serviceRegKey.SetValue ( "p2guid" , m_serviceGuid.ToString () );
            }
            else
            {
                // The stored value must be a string in GUID format; otherwise the cast or the Guid
                // constructor throws out of the constructor.
                m_serviceGuid = new Guid ( (string)obj );
            }

            if ( null == ( obj = m_serviceRegKey.GetValue ( "srcversion" ) ) )
            {
                // A fresh install starts at version 1; the value is stored as a decimal string and
                // parsed back with ulong.Parse.
                m_ulSourceVersion = 1;
                m_serviceRegKey.SetValue ( "srcversion" , m_ulSourceVersion.ToString () );
            }
            else
            {
                m_ulSourceVersion = ulong.Parse(((string)obj));
            }

            // Subscribed before any other code can reach the instance, so this registry commit is
            // the first handler in the invocation list.
            OnAccountNamesChanged += CommitAccountNamesToRegistry;
            LoadAccounts ();
        }

        /// <summary>
        /// Closes the event log handle when the singleton is collected.
        /// </summary>
        ~Config ()
        {
            if ( m_eventLog != null ) m_eventLog.Close ();
        }

        /// <summary>
        /// Unlike the constructor's load, this overload raises OnAccountNamesChanged when the
        /// registry contents differ from the list in memory.
        /// </summary>
        public void ReloadAccounts ()
        {
            ReloadAccounts ( true );
        }

        public bool IsAccountAssociated ( String accountName )
        {
            return Tools.IndexOf ( m_listAccountNames.ToArray () , accountName ) != -1;
        }

        public void AddAssociatedAccount ( P2UserAccount account )
        {
            // Looks the account up by name; -1 means no entry with that name exists yet.
            int nIndex = Tools.IndexOf ( AssociatedAccounts, account.AccountName);
            bool bReload = false;
            if ( nIndex != -1 )
            {
                // account should be correct and no onAccountReloaded should take place
                if ( m_listAccountNames[nIndex] == account ) bReload = true;
                // An existing entry with the same name is removed and the new one is appended, so
                // it moves to the end: [a, b] plus b' gives [a, b'].
                m_listAccountNames.RemoveAt ( nIndex );
            }
            // The snapshot is taken after the removal, so the event's old array no longer contains
            // the replaced entry.
            P2UserAccount [] oldNames = m_listAccountNames.ToArray ();
            m_listAccountNames.Add ( account );
            // When bReload was set the list changes only in memory and the registry commit handler
            // does not run.
            if ( OnAccountNamesChanged != null && !bReload)
            {
                OnAccountNamesChanged ( oldNames , m_listAccountNames.ToArray () );
            }
        }

        /// <summary>
        /// Does nothing when no account has the given name, and then no event is raised.
        /// </summary>
        public void RemoveAssociatedAccount ( String accountName )
        {
                int nIndex = Tools.IndexOf ( m_listAccountNames.ToArray () , accountName );
                if ( nIndex != -1 )
                {
                    P2UserAccount []oldNames = m_listAccountNames.ToArray ();
                    m_listAccountNames.RemoveAt ( nIndex );
                    if ( OnAccountNamesChanged != null )
                    {
                        OnAccountNamesChanged ( oldNames , m_listAccountNames.ToArray () );
                    }
                }
        }

        #region registry

        /// <summary>
        /// Returns null both when the value does not exist and when reading fails; the failure is
        /// logged as an error.
        /// </summary>
        public object ReadServiceRegProperty ( string property )
        {
            try
            {
                object obj = m_serviceRegKey.GetValue(property);
                Trace ( "Reading from Reg: " + m_serviceRegKey + @"\" + property 
                    + " => " + (obj==null?"null":obj.ToString()));
                return obj;
            }
            catch ( Exception ex )
            {
                LogError ( "Value of " + property + " in registry key " + m_serviceRegKey.ToString ()
                    + " cannot be read:\n" + ex.ToString () );
                return null;
            }
        }

        /// <summary>
        /// A null value throws inside the try at value.ToString(), so the call logs an error and
        /// returns false. A string array is stored as a multi-string value.
        /// </summary>
        public bool SetServiceRegProperty ( string property , object value )
        {
            try
            {
                Trace ( "Writing to Reg: " + m_serviceRegKey + @"\" + property
                    + " <= " + value.ToString () );
                m_serviceRegKey.SetValue ( property , value );
                return true;
            }
            catch ( Exception )
            {
                LogError ( "Cannot write to Registry Key :\n" + m_serviceRegKey.ToString () );
                return false;
            }
        }

        #endregion
        #endregion

        #region private methods

        /// <summary>
        /// Loads without raising the event, because there is no previous list to compare against
        /// and no handler should rewrite the registry at startup.
        /// </summary>
        private void LoadAccounts ()
        {
            m_listAccountNames = new List<P2UserAccount> ();
            ReloadAccounts ( false );
        }

        /// <summary>
        /// The "accounts" value holds name, password pairs: ["alice", "pw1", "bob", "pw2"] yields
        /// two accounts. With an odd length, integer division drops the last element.
        /// </summary>
        private void ReloadAccounts ( bool bFireEvent )
        {
            object obj = ReadServiceRegProperty("accounts");
            P2UserAccount[] newArr = null;
            try
            {
                if ( obj != null )
                {
                    // If the value is not a string array the cast throws; the catch logs it and
                    // the list in memory stays unchanged, because Clear comes later.
                    String [] strArr = (String[])obj;
                    int numAccounts = strArr.Length / 2;
                    newArr = new P2UserAccount[numAccounts];
                    String [] storeArr = new String[numAccounts];
                    for ( int i = 0 ; i < numAccounts ; ++i )
                    {
                        newArr[i] = new P2UserAccount ( strArr[i * 2] , strArr[i * 2 + 1] );
                        storeArr[i] = (newArr[i]).ToString ();
                    }
                    Trace ( "Loaded new Accounts: " + string.Join ( ";" , storeArr ) );
                }
                else
                {
                    newArr = new P2UserAccount[0];
                    Trace ( "Loaded new Accounts: no accounts" );
                }
                // The event fires before the list is replaced, so handlers that read
                // AssociatedAccounts during the callback still see the old accounts.
                if ( bFireEvent )
                {
                    P2UserAccount[] oldArr = m_listAccountNames.ToArray ();
                    if ( !Tools.IsEqual ( oldArr , newArr , true ) )
                    {
                        if ( OnAccountNamesChanged != null )
                        {
                            OnAccountNamesChanged ( oldArr , newArr );
                        }
                    }
                }
                m_listAccountNames.Clear ();
                m_listAccountNames.InsertRange ( 0 , newArr );
            }
            catch ( Exception ex )
            {
                LogError ( "Reloading associated accounts from registry failed with exception : " + ex.ToString () );
            }
        }

        /// <summary>
        /// Writes the inverse of the layout ReloadAccounts reads, with each account taking two
        /// consecutive slots: name, then password.
        /// </summary>
        private void CommitAccountNamesToRegistry ( P2UserAccount[] oldAccounts , P2UserAccount[] newAccounts )
        {
            try
            {
                String [] strArr = new String[ newAccounts.Length * 2 ];
                for ( int i = 0 ; i < newAccounts.Length ; ++i )
                {
                    strArr[2 * i] = newAccounts[i].AccountName;
                    strArr[2 * i + 1] = newAccounts[i].Password;
                }
                SetServiceRegProperty ( "accounts" , strArr );
            }
            catch ( Exception ex )
            {
                TraceWarning ( "Cannot commit information to Registry.\n" + ex.Message );
            }
        }
        #endregion
        #region public static

        /// <summary>
        /// Singleton instance of the class Service.
        /// </summary>
        public static Config Instance
        {
            // Creates the instance on first access, which runs all of the constructor's
            // machine-level side effects.
            get
            {
                if ( m_instance == null )
                {
                    m_instance = new Config ();
                }
                return m_instance;
            }
        }

        #endregion

        #region public properties
        
        #region protocol
        public static PlatformID PlatformID
        {
            get
            {
                return s_platformId;
            }
        }
        #endregion
        #region registry read
        public DirectoryInfo AmbiNetDir
        {
            get
            {
                // Returns a new DirectoryInfo on each call, so callers never share or cache stale
                // state through it.
                return new DirectoryInfo ( m_ambiNetDllsDir );
            }
        }
        #endregion
        #region NamedPipe related

        public Guid ServiceGuid
        {
            get
            {
                return m_serviceGuid;
            }
        }

        #endregion

        #region PP path settings

        public DirectoryInfo ProfilesDirectory
        {
            get
            {
                return m_profilesDir; // must not have special chars at the end!
            }
        }

        public DirectoryInfo InvalidProfilesDirectory
        {
            get
            {
                return m_invalidProfilesDir; // must not have special chars at the end!
            }
        }

        #endregion

        #region Registry read :config

        public static PpMergeMode MergeKeyMode
        {
            get
            {
                return s_mergeKeyMode;
            }
        }

        public static PpMergeMode DefaultMergeMode
        {
            get
            {
                return s_defaultMergeMode;
            }
        }

        public static PpProfilingMode DefaultProfilingMode
        {
            get
            {
                return s_defaultProfilingMode;
            }
        }

        public static bool AbortOnError
        {
            get
            {
                return s_bAbortOnError;
            }
        }

        public static bool MergeDuplicateKeys
        {
            get
            {
                return s_bMergeDuplicateKeys;
            }
        }

        public static byte PpProtocolHeaderVersion
        {
            get
            {
                return s_bytePpProtocolHeaderVersion;
            }
        }

        #endregion

        #region Registry getrw : srcversion

        public ulong SourceVersion
        {
            set
            {
                // The version may only stay the same or grow. With a current value of 5, setting 4
                // throws, while setting 5 rewrites the same value.
                if ( value < m_ulSourceVersion ) throw new ArgumentOutOfRangeException ( "value" , "Version must be higher or equal to the old Version" );
                // The registry is written before the field, so if SetValue throws, the in-memory
                // version keeps its old value.
                m_serviceRegKey.SetValue ( "srcversion" , value.ToString () );
                m_ulSourceVersion = value;
            }
            get
            {
                return m_ulSourceVersion;
            }
        }

        #endregion
        #region Registry getrw : accounts
        /// <summary>
        /// gets/sets the names of the accounts associated with this service.
        /// Setting the array changes the registry entries.
        /// </summary>
        public P2UserAccount[] AssociatedAccounts
        {
            get
            {
                // Returns a copy, so callers cannot change the internal list by editing the array.
                return m_listAccountNames.ToArray ();
            }
            set
            {
                // Null is treated as an empty list, which clears all accounts and, through the
                // handler, the registry value.
                if ( value == null )  value = new P2UserAccount[] { };
                P2UserAccount[] oldarr = m_listAccountNames.ToArray ();
                // When the new array equals the current one nothing happens, so no event is raised
                // and nothing is written to the registry.
                if ( !Tools.IsEqual ( oldarr , value , true ) )
                {
                    if ( OnAccountNamesChanged != null )
                    {
                        OnAccountNamesChanged ( oldarr, value );
                    }
                    m_listAccountNames.Clear ();
                    m_listAccountNames.InsertRange ( 0, value );
                }
            }
        }
        #endregion

        public XmlWriterSettings XmlSettings
        {
            get
            {
                return m_xmlSettings;
            }
        }

        #region Winservice auto installer

        public static string EventLogSource
        {
            get
            {
                return c_eventLogSource;
            }
        }

        public static string EventLogFolder
        {
            get
            {
                return c_eventLogFolder;
            }
        }

        public static string ServiceNameInternal
        {
            get
            {
                return c_serviceNameInternal;
            }
        }
        public static string ServiceName
        {
            get
            {
                return c_serviceName;
            }
        }
        public static string ServiceDescription
        {
            get
            {
                return c_serviceDescription;
            }
        }
        public static string ServiceFriendlyName
        {
            get
            {
                return s_serviceFriendlyName;
            }
        }
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the constructor uses it to open or create the service
        /// key.
        /// </summary>
        public static string RegistryKey
        {
            get
            {
                return c_strRegKey;
            }
        }

        #endregion

        public EventLog EventLog
        {
            get
            {
                return m_eventLog;
            }
        }
        public bool IsEventLogging
        {
            get
            {
                return m_bIsEventLogging;
            }
        }

        #endregion
        
        #region logging methods

        /// <summary>
        /// Goes only to trace listeners, never to the event log; Trace, TraceInfo, TraceWarning and
        /// TraceError all work this way.
        /// </summary>
        public void Trace(string msg)
        {
            TraceInfo(msg);
        }

        public void TraceInfo(String msg)
        {
            System.Diagnostics.Trace.TraceInformation(msg);
        }

        public void TraceWarning(String msg)
        {
            System.Diagnostics.Trace.TraceWarning(msg);
        }

        public void TraceError(String msg)
        {
            System.Diagnostics.Trace.TraceError(msg);
        }

        public void Log ( string msg )
        {
            LogInfo ( msg );
        }

        /// <summary>
        /// This overload has no try block, so an exception from WriteEntry reaches the caller,
        /// while the LogInfo, LogError and LogWarning variants swallow it.
        /// </summary>
        public void Log ( string msg , EventLogEntryType eventLogEntryType )
        {
            if ( IsEventLogging ) EventLog.WriteEntry ( msg , eventLogEntryType );
            // Audit types are mapped onto trace levels: FailureAudit traces as an error and
            // SuccessAudit as information.
            switch ( eventLogEntryType )
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    System.Diagnostics.Trace.TraceError ( msg );
                    break;
                case EventLogEntryType.Information:
                case EventLogEntryType.SuccessAudit:
                    System.Diagnostics.Trace.TraceInformation ( msg );
                    break;
                case EventLogEntryType.Warning:
                    System.Diagnostics.Trace.TraceWarning ( msg );
                    break;
            }
        }

        /// <summary>
        /// Exceptions from the event log or the trace listeners are swallowed, so this method does
        /// not throw to its caller.
        /// </summary>
        public void LogInfo(String msg)
        {
            try
            {
                if ( IsEventLogging ) EventLog.WriteEntry ( msg , EventLogEntryType.Information );
                System.Diagnostics.Trace.TraceInformation(msg);
            }
            catch ( Exception ) { }
        }

        public void LogError(String msg)
        {
            try
            {
                // With event logging on, the entry goes to the event log first and then to trace;
                // if WriteEntry throws, the trace write is skipped too.
                if ( IsEventLogging ) EventLog.WriteEntry ( msg , EventLogEntryType.Error );
                System.Diagnostics.Trace.TraceError(msg);
            }
            catch ( Exception ) { }
        }
        
        public void LogWarning(String msg)
        {
            try
            {
                if ( IsEventLogging ) EventLog.WriteEntry ( msg , EventLogEntryType.Warning );
                System.Diagnostics.Trace.TraceWarning(msg);
            }
            catch ( Exception ) { }
        }

        #endregion
    }
}
