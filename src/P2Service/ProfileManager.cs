/*
 * Keeps in-memory caches of the XML profiles stored in the configured profiles directory and keeps
 * them in step with the disk. There are two kinds of profile: account profiles, named
 * `accountName.xml`, whose XML is held in memory, and provider profiles, named
 * `accountName_GUID.xml`, of which only the file entry is cached and whose XML is re-read from
 * disk when needed. The constructor scans the directory, validates and loads the files it
 * recognises, and moves the rest to the invalid-profiles directory. It then starts a
 * FileSystemWatcher whose callbacks reload, drop or move files; they use the LastUpdateByService
 * timestamps to skip the service's own writes. The update methods merge incoming profiles through
 * ProfileMerger, save the results, bump version attributes and raise the events, holding the
 * per-profile RequestControl/ReleaseControl locks while they work.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using System.IO;

using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Reached through the lazily created Instance property. Each dictionary is locked on itself
    /// and only for the lookup or change. Editing a single profile is guarded by that profile's own
    /// RequestControl/ReleaseControl pair. When several are held, they are taken in this order:
    /// provider entry, then account memory profile, then account file entry.
    /// </summary>
    internal class ProfileManager
    {
        /// <summary>
        /// File entries for account profiles, keyed by account name. Each holds the path and the
        /// write time recorded when the service last loaded or saved the file.
        /// </summary>
        private Dictionary<string, LocalAccountProfile> m_accountProfileInfos;
        /// <summary>
        /// Provider profile file entries grouped by account name. Lookups by provider GUID return
        /// the first list entry whose Guid matches.
        /// </summary>
        private Dictionary<string, List<LocalProviderProfile>> m_providerProfileInfos;
        /// <summary>
        /// In-memory account profile documents keyed by account name. This is kept apart from
        /// m_accountProfileInfos: the update methods can change a profile here without a file entry
        /// existing, in which case nothing is saved to disk.
        /// </summary>
        private Dictionary<string, DirtyMemoryProfile> m_accountProfiles;

        /// <summary>
        /// Raised synchronously on the calling thread after a merge into an existing account
        /// profile has been applied.
        /// </summary>
        public event ProfileChangedHandler OnProfileUpdated;
        /// <summary>
        /// Raised from CreateAccountProfile once a new account profile has been built and saved.
        /// </summary>
        public event ProfileChangedHandler OnProfileCreated;

        /// <summary>
        /// The "dbg" subdirectory of the profiles directory. UpdateAccountProfile writes copies of
        /// session profiles and computed complements here, and the watcher callbacks skip events
        /// about the directory itself.
        /// </summary>
        private DirectoryInfo m_dbgDir = null;
        private FileSystemWatcher m_fileSystemWatcher = null;
        /// <summary>
        /// Counter used only to give watcher threads distinct names; it is incremented with
        /// Interlocked because callbacks can run on several threads at once.
        /// </summary>
        private int m_iFileSystemWatcherID = 0;
        /// <summary>
        /// The thread most recently named by the change callback.
        /// </summary>
        private Thread m_thrFSW = null;

        /// <summary>
        /// The caches are filled before EnableRaisingEvents is set, so the watcher callbacks start
        /// from a populated state.
        /// </summary>
        public ProfileManager()
        {
            m_accountProfileInfos = new Dictionary<string, LocalAccountProfile>();
            m_providerProfileInfos = new Dictionary<string, List<LocalProviderProfile>>();
            m_accountProfiles = new Dictionary<string, DirtyMemoryProfile>();

            // DirectoryInfo.Create does nothing when the directory already exists, so repeated
            // starts are harmless.
            m_dbgDir = new DirectoryInfo(Config.Instance.ProfilesDirectory + @"\dbg");
            m_dbgDir.Create();

            // GetFiles returns files only, from the top level only, so the dbg and
            // invalid-profiles subdirectories are not part of the scan.
            FileInfo[] allProfiles = Config.Instance.ProfilesDirectory.GetFiles("*.*");

            foreach (FileInfo profileFileInfo in allProfiles)
            {
                // The account-name check runs first, so a file name that passed both checks would
                // be treated as an account profile.
                if (IsValidAccountProfileFormat(profileFileInfo))
                {
                    // Account files are loaded only for accounts present in the configuration's
                    // associated accounts. Any other account file is moved away instead of being
                    // loaded.
                    if (Config.Instance.IsAccountAssociated(Tools.RemoveFileExtension(profileFileInfo)))
                    {
                        MemoryProfile memoryProfile = null;
                        LocalAccountProfile profileInfos = null;

                        // On failure, LoadAccountProfileInfo has already moved the file to the
                        // invalid-profiles directory, so nothing is cached for it.
                        if (LoadAccountProfileInfo(profileFileInfo, out profileInfos, out memoryProfile, true))
                        {                           
                            AddAccountProfileInfo(profileInfos);
                            AddAccountMemoryProfile(memoryProfile);
                        }
                    }
                    else
                    {
                        BackupInvalidProfile( profileFileInfo, "Account not associated");
                    }
                }
                else if (IsValidProviderProfileFormat(profileFileInfo))
                {
                    LocalProviderProfile profileInfos = null;

                    // Only the file entry is cached for a provider profile; its XML is loaded
                    // again from FileInfo whenever an update or profile creation needs it.
                    if (LoadProviderProfileInfo(profileFileInfo, out profileInfos, true))
                    {
                        AddProviderProfileInfo(profileInfos);
                    }
                }
                else
                {
                    // Any file that fits neither naming scheme is moved out of the profiles
                    // directory, whatever its content.
                    BackupInvalidProfile(profileFileInfo, "XML file name indicates that it is no P2 Profile");
                }
            }

            //INIT FSW -------------------------------------------------------------------------------------------------------------------------------
            //se tratarán los siguientes casos únicamente:
            //  -borrado (accountName.xml, accountNameGUID.xml)
            //  -modificado (accountName.xml, accountNameGUID.xml)
            //  -renombrado into (accountName.xml, accountNameGUID.xml)

            // FSW configuration
               m_fileSystemWatcher = new FileSystemWatcher(Config.Instance.ProfilesDirectory.FullName);
               // Only the profiles directory itself is watched; writes into dbg or the
               // invalid-profiles directory do not raise events.
               m_fileSystemWatcher.IncludeSubdirectories = false;
               // DirectoryName is included so that deleting or renaming the dbg or
               // invalid-profiles subdirectory is reported, which lets the handlers recreate it.
               m_fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

               // Created and Changed share one handler. A single save can raise several Changed
               // events, and the handler's timestamp comparison makes the repeats reload nothing.
               m_fileSystemWatcher.Created += new FileSystemEventHandler(Callback_fileSystemWatcher_ChangedOrCreated);
               m_fileSystemWatcher.Deleted += new FileSystemEventHandler(Callback_fileSystemWatcher_Deleted);
               m_fileSystemWatcher.Changed += new FileSystemEventHandler(Callback_fileSystemWatcher_ChangedOrCreated);

               // A rename is handled as a deletion of the old name followed by the creation of the
               // new one.
               m_fileSystemWatcher.Renamed += new RenamedEventHandler(Callback_fileSystemWatcher_Renamed);
               
               // FileSystemWatcher raises its events on thread-pool threads, so these callbacks
               // can run concurrently with each other and with the update methods.
               m_fileSystemWatcher.EnableRaisingEvents = true;

            //-----------------------------------------------------------------------------------------------------------------------------------
        }

        #region Watcher

            /// <summary>
            /// Reloads a profile only when the file's LastWriteTime differs from the time the
            /// service recorded after its own last save or load. For example, after the service
            /// saves at time T it stores T, and a Changed event showing T is ignored. An outside
            /// edit at T2 makes the handler drop the entry and reload the file.
            /// </summary>
            private void Callback_fileSystemWatcher_ChangedOrCreated(object sender, FileSystemEventArgs e) {

                // Any path whose last three characters are "tmp" is skipped, which covers
                // temporary files such as "*.tmp".
                if (e.FullPath.EndsWith("tmp")) return;

                // Names the pool thread the first time this handler runs on it, for log output. A
                // thread that already has a name is left alone.
                if (m_thrFSW != Thread.CurrentThread && Thread.CurrentThread.Name == null) {
                    Thread.CurrentThread.Name = "FSW #" + (Interlocked.Increment(ref m_iFileSystemWatcherID));
                    m_thrFSW = Thread.CurrentThread;
                }

                FileInfo profileFileInfo = new System.IO.FileInfo(e.FullPath);

                // The subdirectories are recognised by name only, so a file with exactly that name
                // is skipped as well.
                if (profileFileInfo.Name == Config.Instance.InvalidProfilesDirectory.Name) return;
                if (profileFileInfo.Name == m_dbgDir.Name) return;

                string Username = "";
                Guid providerGuid;

                if (IsValidAccountProfileFormat(profileFileInfo, out Username)) {

                    LocalAccountProfile localProfileInfo = null;
                    MemoryProfile memoryProfile = null;

                    // The entry's control is taken before the timestamps are compared.
                    // UpdateAccountProfile saves and sets LastUpdateByService while holding this
                    // same control, so the service's own save is not mistaken for an outside edit.
                    if(TryGetAccountProfileInfo(Username, out localProfileInfo)) {
                        try {
                            localProfileInfo.RequestControl();

                            if (DateTime.Compare(localProfileInfo.LastUpdateByService, profileFileInfo.LastWriteTime) != 0) {
                                LocalAccountProfile localProfileInfoAux = null;
                                MemoryProfile memoryProfileAux = null;
                                // The old entry is removed before reloading. If the reload fails,
                                // the file has been moved away, the account keeps no file entry,
                                // and its in-memory profile stays as it was.
                                RemoveAccountProfileInfo(Username);
                                // The new entry takes the file's current LastWriteTime, so further
                                // events for the same write compare equal and are ignored.
                                if (LoadAccountProfileInfo(profileFileInfo, out localProfileInfoAux, out memoryProfileAux, true)) {
                                        AddAccountProfileInfo(localProfileInfoAux);
                                        AddAccountMemoryProfile(memoryProfileAux);
                                }
                            }

                        } finally {
                            localProfileInfo.ReleaseControl();
                        }

                    } else {
                        // For an unknown account name, the file is loaded and both caches are
                        // filled.
                        if (LoadAccountProfileInfo(profileFileInfo, out localProfileInfo, out memoryProfile, true)) {
                            AddAccountProfileInfo(localProfileInfo);
                            AddAccountMemoryProfile(memoryProfile);
                        }
                    }
                } else if (IsValidProviderProfileFormat(profileFileInfo, out Username, out providerGuid)) {
                    LocalProviderProfile localProfileInfo = null;

                    if (TryGetProviderProfileInfo(Username, providerGuid, out localProfileInfo)) {
                        try {
                            localProfileInfo.RequestControl();
                            // This is the same comparison as the DateTime.Compare test above; the
                            // provider entry is reloaded when the times differ.
                            if (localProfileInfo.LastUpdateByService != profileFileInfo.LastWriteTime) {
                                RemoveProviderProfileInfo(Username, providerGuid);
                                LocalProviderProfile localProfileInfoAux = null;

                                if (LoadProviderProfileInfo(profileFileInfo, out localProfileInfoAux, true)) {
                                    AddProviderProfileInfo(localProfileInfoAux);                                        
                                }
                            }
                        } finally {
                            localProfileInfo.ReleaseControl();
                        }
                    } else {

                        if (LoadProviderProfileInfo(profileFileInfo, out localProfileInfo, true)) {
                            AddProviderProfileInfo(localProfileInfo);
                        }
                    }
                } else {
                    // Files in the profiles directory that match neither naming scheme are moved
                    // to the invalid-profiles directory.
                    BackupInvalidProfile(profileFileInfo, "XML file name indicates that it is no P2 Profile");
                }
            }

            /// <summary>
            /// Only the cached file entry is dropped. For an account, the in-memory profile in
            /// m_accountProfiles is kept, so later updates still merge into it.
            /// </summary>
            private void Callback_fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e) {

                FileInfo profileFileInfo = new FileInfo(e.FullPath);

                // If the invalid-profiles directory itself is deleted, it is recreated at once so
                // that later backups have a target.
                if (profileFileInfo.Name == Config.Instance.InvalidProfilesDirectory.Name)
                    Config.Instance.InvalidProfilesDirectory.Create();
                if (profileFileInfo.Name == m_dbgDir.Name) return;

                if (IsValidAccountProfileFormat(profileFileInfo)) {
                    Config.Instance.LogInfo("The Account Profile file " + profileFileInfo.Name + " was deleted.");

                    RemoveAccountProfileInfo(Tools.RemoveFileExtension(profileFileInfo));
                } else if (IsValidProviderProfileFormat(profileFileInfo)) {
                    Config.Instance.LogInfo("The Provider Profile file " + profileFileInfo.Name + " was deleted.");

                    string accountName;
                    Guid providerGuid;

                    // Parsed a second time only to get the account name and GUID that key the
                    // entry to remove.
                    if (IsValidProviderProfileFormat(profileFileInfo, out accountName, out providerGuid)) {
                        RemoveProviderProfileInfo(accountName, providerGuid);
                    }
                }
            }       
                    
            /// <summary>
            /// Old and new paths are both wrapped. Renaming one of the service's subdirectories
            /// away makes that subdirectory be recreated.
            /// </summary>
            private void Callback_fileSystemWatcher_Renamed(object sender, RenamedEventArgs e) {

                //borrado
                FileInfo profileFileInfoOLD = new FileInfo(e.OldFullPath);                    
                FileInfo profileFileInfoNEW = new FileInfo(e.FullPath);

                if (profileFileInfoOLD.Name == Config.Instance.InvalidProfilesDirectory.Name)
                    Config.Instance.InvalidProfilesDirectory.Create();
                if (profileFileInfoOLD.Name == m_dbgDir.Name)
                    m_dbgDir.Create();

                if (profileFileInfoOLD.Directory.FullName != Config.Instance.ProfilesDirectory.FullName)
                    Callback_fileSystemWatcher_Deleted(sender, e);
                //creado
                Callback_fileSystemWatcher_ChangedOrCreated(sender, e);
            }
        #endregion

        /// <summary>
        /// The dictionary lock covers only the lookup. Callers must take the returned profile's own
        /// control before editing it.
        /// </summary>
        public bool TryGetAccountMemoryProfile(string accountName, out DirtyMemoryProfile accountProfile)
        {
            accountProfile = null;
            lock (m_accountProfiles) return m_accountProfiles.TryGetValue(accountName, out accountProfile);
        }

        /// <summary>
        /// Provider profile types are rejected by comparing runtime type names, so only those two
        /// exact type names are refused. The profile is converted through XmlTools, and the result
        /// replaces any cached profile for the same account.
        /// </summary>
        public void AddAccountMemoryProfile(MemoryProfile profile)
        {
            if (profile.GetType().Name == "MemoryProviderProfile")
            {
                throw new ArgumentException("profile must not be a MemoryProviderProfile");
            }
            if (profile.GetType().Name == "DirtyMemoryProviderProfile")
            {
                throw new ArgumentException("profile must not be a DirtyMemoryProviderProfile");
            }

            lock (m_accountProfiles) m_accountProfiles[profile.AccountName] = XmlTools.CreateDirtyMemoryProfile(profile);
        }

        /// <summary>
        /// Stores the given object as it is, replacing any existing entry for the account.
        /// </summary>
        public void AddAccountMemoryProfile(DirtyMemoryProfile profile)
        {
            if (profile.GetType().Name == "DirtyMemoryProviderProfile")
            {
                throw new ArgumentException("profile must not be a MemoryProviderProfile");
            }
            
            lock (m_accountProfiles) m_accountProfiles[profile.AccountName] = profile;
        }

        /// <summary>
        /// Returns false when the account has no in-memory profile.
        /// </summary>
        public bool RemoveAccountMemoryProfile(string accountName)
        {
            lock (m_accountProfiles) return m_accountProfiles.Remove(accountName);
        }

        // Updates the Account Profile of the user of the session profile.
        public bool UpdateAccountProfile(MemoryProviderProfile sessionProfile, ClientInfo clientWhoUpdated, PpProfilingMode profilingMode, ref List<string> errorMsg) {

            // Builds three paths for the same account and provider. For account `abcdefgh` and
            // provider GUID `G`, these are `profiles\abcdefgh_G.xml` (the stored provider
            // profile), `profiles\dbg\abcdefgh_G_session.xml` and
            // `profiles\dbg\abcdefgh_G_subtract.xml`.
            FileInfo sessionProfileFileInfo = new FileInfo(Config.Instance.ProfilesDirectory.FullName + @"\" + sessionProfile.AccountName + "_" + sessionProfile.Provider.GUID + ".xml");
            FileInfo sessionProfileFileInfoNEW = new FileInfo(sessionProfileFileInfo.DirectoryName + @"\dbg\" + sessionProfile.AccountName + "_" + sessionProfile.Provider.GUID + "_session" + sessionProfileFileInfo.Extension);
            FileInfo sessionProfileFileInfoNEW2 = new FileInfo(sessionProfileFileInfo.DirectoryName + @"\dbg\" + sessionProfile.AccountName + "_" + sessionProfile.Provider.GUID + "_subtract" + sessionProfileFileInfo.Extension);
            
            // The incoming session profile is written to dbg before any merging, so what the
            // provider sent is kept even if a later step throws.
            Tools.SaveXml(sessionProfile.Xml, sessionProfileFileInfoNEW.FullName, true);

            MemoryProviderProfile updatedSessionProfile = null;
            MemoryProviderProfile oldProfile = null;

            LocalProviderProfile localProviderProfileInfo = null;
            DirtyMemoryProfile accountProfile = null;
            LocalAccountProfile localAccountProfileInfo = null;

            // Any exception below is added to errorMsg and turns into a false return. The outer
            // finally releases the provider entry on every path, including the early returns that
            // go through CreateAccountProfile.
            try {
                // Load the cached Provider Profile from the file system (or create a new one).
                // Merge it with the session profile.
                if (TryGetProviderProfileInfo(sessionProfile.AccountName, sessionProfile.Provider.GUID, out localProviderProfileInfo)) {

                    // The provider entry is locked before its file is read, so a watcher callback
                    // for this file waits until the new save and timestamp are both in place.
                    localProviderProfileInfo.RequestControl();

                    XmlDocument oldProviderProfileXml = new XmlDocument();
                    // In Normal mode, SubtractProfiles replaces oldProviderProfileXml with the
                    // part of the session profile not already in the stored provider profile. That
                    // complement is added to a copy of the stored profile, which is saved with a
                    // raised version. Only the complement goes on to be merged into the account
                    // profile.
                    if (profilingMode == PpProfilingMode.Normal) {
                        oldProviderProfileXml.Load(localProviderProfileInfo.FileInfo.FullName);
                        // A clone is taken because SubtractProfiles overwrites
                        // oldProviderProfileXml with the complement. The clone keeps the stored
                        // content, which then gets the complement added to it.
                        oldProfile = new MemoryProviderProfile(sessionProfile.AccountName, (XmlDocument)oldProviderProfileXml.Clone(), clientWhoUpdated);

                        if (!ProfileMerger.SubtractProfiles(sessionProfile.Xml, ref oldProviderProfileXml, ref errorMsg))
                            throw new XmlException("Creating Relative Complement " + sessionProfileFileInfoNEW.FullName + " \\ " + localProviderProfileInfo.FileInfo.Name + " failed.");

                        XmlDocument oldProfileXml = oldProfile.Xml;
                        if (!ProfileMerger.AddProfiles(oldProviderProfileXml, ref oldProfileXml, ref errorMsg))
                           throw new XmlException("Updating provider's old profile " + localProviderProfileInfo.FileInfo.Name + " with the relative complement of provider's old profile and new profile " + sessionProfileFileInfoNEW2.FullName + " to the provider's old profile failed.");

                        // The first child of the root's first child is treated as the AppData
                        // element that carries the "ver" attribute. If the attribute is missing,
                        // the access inside the try below throws, and the catch reports it as a
                        // PpException.
                        XmlNode appDataNode = oldProfile.Xml.DocumentElement.FirstChild.FirstChild;
                        XmlAttribute verAttribute = appDataNode.Attributes["ver"];

                        // Update the version number of the provider profile
                        try {

                            // Example: ver "7" is parsed, incremented and written back as "8". A
                            // value that does not parse as a non-negative integer ends in a
                            // PpException.
                            ulong version = ulong.Parse(verAttribute.Value);
                            verAttribute.Value = (++version).ToString();
                        } catch (Exception) {
                            throw new PpException("invalid version in provider profile " + localProviderProfileInfo.FileInfo.FullName + " : " + oldProfile.Xml.DocumentElement.FirstChild.FirstChild.ToString());
                        }


                        // The file is saved while the entry's control is held, and the timestamp
                        // is recorded right after. A watcher event for this write then finds a
                        // matching time and skips it.
                        Tools.SaveXml(oldProfile.Xml, localProviderProfileInfo.FileInfo.FullName, true);

                        // FileInfo caches file attributes. Without Refresh, LastWriteTime would
                        // still hold the time from before the save, and the watcher would reload
                        // the file that was just written.
                        localProviderProfileInfo.FileInfo.Refresh();
                        localProviderProfileInfo.LastUpdateByService = localProviderProfileInfo.FileInfo.LastWriteTime;

                        // The complement is also saved to dbg under the "_subtract" name.
                        Tools.SaveXml(oldProviderProfileXml, sessionProfileFileInfoNEW2.FullName, true);

                        // The complement, not the full session, is what gets merged into the
                        // account profile below.
                        updatedSessionProfile = new MemoryProviderProfile(sessionProfile.AccountName, oldProviderProfileXml, sessionProfile.Provider);
                    }

                    else if (profilingMode == PpProfilingMode.Append) {
                        // The clone is used later as the profile merged into the account, so the
                        // whole unchanged session content reaches the account profile.
                        XmlDocument sessionProfileXml = (XmlDocument)sessionProfile.Xml.Clone(); // AddProfiles may change its left operand
                        oldProviderProfileXml.Load(localProviderProfileInfo.FileInfo.FullName);
                        if (!ProfileMerger.AddProfiles(sessionProfile.Xml, ref oldProviderProfileXml, ref errorMsg))
                            throw new XmlException("Updating provider's old profile " + localProviderProfileInfo.FileInfo.Name + " by adding the session profile " + sessionProfile.ToString() + " failed.");


                        // The AppData element is taken from the merged stored document, which is
                        // the one saved below with the raised version.
                        XmlNode appDataNode = oldProviderProfileXml.DocumentElement.FirstChild.FirstChild;
                        XmlAttribute verAttribute = appDataNode.Attributes["ver"];

                        // Update the version number of the provider profile
                        try {

                            ulong version = ulong.Parse(verAttribute.Value);
                            verAttribute.Value = (++version).ToString();
                        } catch (Exception) {
                            throw new PpException("invalid version in provider profile " + localProviderProfileInfo.FileInfo.FullName + " : " + oldProviderProfileXml.DocumentElement.FirstChild.FirstChild.ToString());
                        }


                        Tools.SaveXml(oldProviderProfileXml, localProviderProfileInfo.FileInfo.FullName, true);

                        localProviderProfileInfo.FileInfo.Refresh();
                        localProviderProfileInfo.LastUpdateByService = localProviderProfileInfo.FileInfo.LastWriteTime;

                        // oldProfile wraps the same XmlDocument that was just saved, not a copy,
                        // so the AppData change on the next line is visible through it.
                        oldProfile = new MemoryProviderProfile(sessionProfile.AccountName, oldProviderProfileXml, sessionProfile.Provider);
                        appDataNode.FirstChild.Value = Config.Instance.ServiceGuid.ToString(); // already saved; an account profile created from it names this service as its source
                        updatedSessionProfile = new MemoryProviderProfile(sessionProfile.AccountName, sessionProfileXml, sessionProfile.Provider);
                    }

                } else {

                    // creating the lastknown Provider Profile
                    // Copy the session profile to the file system
                    string provProfileFilename = CreateProviderProfileFileName(sessionProfile.AccountName, sessionProfile.Provider.GUID);

                    // With no cached provider profile, a new entry is made for the path built from
                    // the account name and GUID. Its LastUpdateByService keeps its default until
                    // the file is saved.
                    localProviderProfileInfo = new LocalProviderProfile(sessionProfile.AccountName, provProfileFilename, sessionProfile.Provider.GUID);

                    // The entry is locked and registered before the file is written. A Created
                    // event for the new file therefore finds the entry, waits on its control, and
                    // then sees the recorded time.
                    localProviderProfileInfo.RequestControl();
                    AddProviderProfileInfo(localProviderProfileInfo);

                    // Assuming we have been the first creating a provider profile - we need to add
                    // a record attribute with version number 1 to preserve data integrity.
                    XmlNode appDataNode = sessionProfile.Xml.DocumentElement.FirstChild.FirstChild;
                    ((XmlElement)appDataNode).SetAttribute("ver", "1");

                    // The session XML, with "ver" set to "1" in place on the session profile's own
                    // document, becomes the stored provider profile.
                    Tools.SaveXml(sessionProfile.Xml, provProfileFilename, true);

                    localProviderProfileInfo.FileInfo.Refresh();
                    localProviderProfileInfo.LastUpdateByService = localProviderProfileInfo.FileInfo.LastWriteTime;
                    // With no earlier provider profile, the whole session profile serves both as
                    // the basis for a new account profile and as the content to merge.
                    oldProfile = sessionProfile;
                    updatedSessionProfile = sessionProfile;
                }



                // update the AppData element
                XmlNode updatedSessionProfileAppDataNode = updatedSessionProfile.Xml.DocumentElement.FirstChild.FirstChild;
                // Sets the first child of the updated profile's AppData element to this service's
                // GUID. Merged data is then attributed to this service's source record, which the
                // version loop below finds by this same value.
                updatedSessionProfileAppDataNode.FirstChild.Value = Config.Instance.ServiceGuid.ToString();

                // If no account profile is in memory, one is built from oldProfile, which is the
                // full provider profile rather than the complement. The method then returns that
                // result.
                if (!TryGetAccountMemoryProfile(updatedSessionProfile.AccountName, out accountProfile)) {
                    return CreateAccountProfile(oldProfile, clientWhoUpdated, out accountProfile, ref errorMsg);
                }

                try {
                    // The account profile's control is held across the merge, the version bump and
                    // the save.
                    accountProfile.RequestControl();

                    // If there is no file entry, one is made only when the account is associated,
                    // and it is not added to m_accountProfileInfos. For other accounts,
                    // localAccountProfileInfo stays null and the profile is changed in memory
                    // only.
                    if (!TryGetAccountProfileInfo(updatedSessionProfile.AccountName, out localAccountProfileInfo)) {
                        foreach (P2UserAccount associatedAccount in Config.Instance.AssociatedAccounts) {
                            if (associatedAccount.AccountName == updatedSessionProfile.AccountName) {
                                localAccountProfileInfo = new LocalAccountProfile(updatedSessionProfile.AccountName, CreateAccountProfileFileName(updatedSessionProfile.AccountName));
                                break;
                            }
                        }
                    }

                    if (localAccountProfileInfo != null) {
                        localAccountProfileInfo.RequestControl();


                        // An existing account file larger than 3,000,000 bytes is moved to the
                        // invalid-profiles directory. A fresh account profile is then built from
                        // oldProfile, and it replaces the cached one for the account.
                        if (localAccountProfileInfo.FileInfo.Exists && localAccountProfileInfo.FileInfo.Length > 3000000) {
                            BackupInvalidProfile(localAccountProfileInfo.FileInfo, "Account profile of account " + localAccountProfileInfo.AccountName + " is bigger than 3MB and will be backed up and cleared.");
                            DirtyMemoryProfile clearedProfile;
                            return CreateAccountProfile(oldProfile, clientWhoUpdated, out clearedProfile, ref errorMsg);
                        }
                    }

                    Config.Instance.LogInfo("Provider \"" + clientWhoUpdated.ToString() + "\" updates Account Profile \"" + updatedSessionProfile.AccountName + "\"");

                    XmlDocument accountProfileDocument = accountProfile.Xml;

                    // Merges the updated session content into the cached account profile document
                    // through the ref parameter.
                    if (!ProfileMerger.AddProfiles(updatedSessionProfile.Xml, ref accountProfileDocument, ref errorMsg))
                        throw new XmlException("Updating account profile " + accountProfile.AccountName + " with session profile from Provider " + clientWhoUpdated.ToString() + " failed.");

                    // The children of the root's first element are the source records. The first
                    // record whose first child text equals this service's GUID gets its "ver" set
                    // to the incremented global SourceVersion. For example, if SourceVersion is
                    // 41, the record gets "42" and SourceVersion becomes 42.
                    XmlNodeList childNodes = accountProfile.Xml.DocumentElement.FirstChild.ChildNodes;

                    for (int i = 0; i < childNodes.Count; ++i) {
                        if (childNodes[i].FirstChild.Value == Config.Instance.ServiceGuid.ToString()) {
                            childNodes[i].Attributes["ver"].Value = (++Config.Instance.SourceVersion).ToString();
                            break;
                        }
                    }
                    // Sources is rebuilt from the XML after the version change so that it matches
                    // the document.
                    accountProfile.Sources = XmlTools.RetrieveProfileSources(accountProfile.Xml);

                    if (localAccountProfileInfo != null) {
                        // Saved only when a file entry exists. As with provider profiles, the file
                        // is refreshed and its write time recorded so the watcher skips this save.
                        Tools.SaveXml(accountProfile.Xml, localAccountProfileInfo.FileInfo.FullName, true);

                        localAccountProfileInfo.FileInfo.Refresh();
                        localAccountProfileInfo.LastUpdateByService = localAccountProfileInfo.FileInfo.LastWriteTime;
                    }

                    // The event is raised inside the try, so its handlers run while the account
                    // profile and its file entry are still under control.
                    if (OnProfileUpdated != null) {
                        OnProfileUpdated(this, clientWhoUpdated, new ProfileInfo(accountProfile.AccountName), accountProfile);
                    }
                    return true;
                } finally {
                    // accountProfile is non-null here because the lookup above succeeded. The file
                    // entry is released only if one was found or made.
                    if (accountProfile != null) accountProfile.ReleaseControl();
                    if (localAccountProfileInfo != null) localAccountProfileInfo.ReleaseControl();
                }
            } catch (Exception e) {
                // The full exception text goes into errorMsg, which must be a non-null list.
                errorMsg.Add(e.ToString());
                return false;
            } finally {
                // Releases the provider entry taken in either branch above.
                if (localProviderProfileInfo != null) localProviderProfileInfo.ReleaseControl();
            }
        }

        // Updates the account profile with the new profile.
        public bool UpdateAccountProfile(IMemoryProfile newProfile, ClientInfo clientWhoUpdated, ref List<string> errorLogs)
        {
            // Unlike the provider overload, the whole incoming profile is merged with
            // ProfileMerger.UpdateProfile. There is no provider file, no version bump and no
            // source attribution.
            DirtyMemoryProfile modifiedProfile;
            LocalAccountProfile localProfileInfo;
            IMemoryProfile updatedProfile;

            try {
                modifiedProfile = null;
                // If there is no in-memory profile for the account, a new account profile is built
                // from newProfile and its result is returned.
                if (!TryGetAccountMemoryProfile(newProfile.AccountName, out modifiedProfile)) {
                    return CreateAccountProfile(newProfile, clientWhoUpdated, out modifiedProfile, ref errorLogs);
                }

                Config.Instance.LogInfo("Client \"" + clientWhoUpdated.ToString() + "\" updates Account Profile \"" + newProfile.AccountName + "\"");

                localProfileInfo = null;
                updatedProfile = null;

                try {

                    modifiedProfile.RequestControl();

                    if (!TryGetAccountProfileInfo(newProfile.AccountName, out localProfileInfo)) {
                        // A file entry is made only for associated accounts and is not added to
                        // the cache. Unassociated accounts are updated in memory only.
                        if (Tools.Contains(Config.Instance.AssociatedAccounts, newProfile.AccountName)) {
                            localProfileInfo = new LocalAccountProfile(newProfile.AccountName, CreateAccountProfileFileName(newProfile.AccountName));
                        }
                    }

                    if (localProfileInfo != null) {
                        localProfileInfo.RequestControl();

                        // As in the other overload, an oversized file is moved away and a new
                        // account profile built from the incoming profile replaces the cached one.
                        if (localProfileInfo.FileInfo.Exists && localProfileInfo.FileInfo.Length > 3000000) {
                            BackupInvalidProfile(localProfileInfo.FileInfo, "Account profile of account " + localProfileInfo.AccountName + " is bigger than 3MB and will be backed up and cleared.");
                            DirtyMemoryProfile clearedProfile;
                            return CreateAccountProfile(newProfile, clientWhoUpdated, out clearedProfile, ref errorLogs);
                        }
                    }

                    DirtyMemoryProfile dirtyProfile = null;

                    // Only the exact DirtyMemoryProfile type is passed through as it is; every
                    // other type, including subclasses, is converted by XmlTools.
                    if (newProfile.GetType() == typeof(DirtyMemoryProfile)) {
                        dirtyProfile = newProfile as DirtyMemoryProfile;
                    } else {
                        dirtyProfile = XmlTools.CreateDirtyMemoryProfile(newProfile);
                    }

                    // Merge problems reported by UpdateProfile land in errorLogs. The profile is
                    // still saved and the method still returns true; the problems are logged as a
                    // warning below.
                    ProfileMerger.UpdateProfile(dirtyProfile, ref modifiedProfile, ref errorLogs);

                    updatedProfile = modifiedProfile;

                    if (localProfileInfo != null) {
                        Tools.SaveXml(updatedProfile.Xml, localProfileInfo.FileInfo.FullName, true);

                        localProfileInfo.FileInfo.Refresh();
                        localProfileInfo.LastUpdateByService = localProfileInfo.FileInfo.LastWriteTime;
                    }
                } finally {
                    // modifiedProfile is non-null here because the lookup above succeeded.
                    modifiedProfile.ReleaseControl();
                    if (localProfileInfo != null) localProfileInfo.ReleaseControl();
                }

                // errorLogs may also hold entries the caller put there before the call; all of
                // them are joined with ";" and logged.
                if (errorLogs.Count > 0) {
                    string allErrors = string.Join(";", errorLogs.ToArray());
                    Config.Instance.LogWarning("Updating Profile \"" + newProfile.AccountName + " produced the following errors: " + allErrors);
                }

                // Unlike the provider overload, this event is raised after all controls have been
                // released.
                if (OnProfileUpdated != null) {
                    OnProfileUpdated(this, clientWhoUpdated, new ProfileInfo(updatedProfile.AccountName), updatedProfile);
                }

                return true;
            } catch (Exception e) {
                // On failure, the message is logged and also appended to errorLogs, and the caller
                // receives false.
                string logError = "Updating Profile \"" + newProfile.AccountName + " failed. Exception: " + e.ToString();

                if (errorLogs.Count > 0) {
                    string allErrors = string.Join(";", errorLogs.ToArray());
                    Config.Instance.LogError("Updating Profile \"" + newProfile.AccountName + " produced the following errors: " + allErrors + ". Exception: " + e.ToString());
                    Config.Instance.LogError(logError);
                } else {
                    Config.Instance.LogError(logError);
                }
                errorLogs.Add(logError);

                return false;
            }
        }

        private bool TryGetAccountProfileInfo(string accountName, out LocalProfileInfo accountProfileInfo)
        {
            LocalAccountProfile localAccountProfileInfo = null;
            accountProfileInfo = null;

            if (TryGetAccountProfileInfo(accountName, out localAccountProfileInfo))
            {
                accountProfileInfo = localAccountProfileInfo;
            }

            return false;
        }
        private bool TryGetProviderProfileInfo(string accountName, Guid providerGuid, out LocalProviderProfileInfo providerProfileInfo)
        {
            LocalProviderProfile localProviderProfileInfo = null;
            providerProfileInfo = null;

            if (TryGetProviderProfileInfo(accountName, providerGuid, out localProviderProfileInfo))
            {
                providerProfileInfo = localProviderProfileInfo;
            }

            return false;
        }
        /// <summary>
        /// Exposes the copied array from TryGetProviderProfiles typed as the base entry class.
        /// </summary>
        private bool TryGetProviderProfileInfo(string accountName, out LocalProviderProfileInfo[] providerProfiles)
        {
            providerProfiles = null;
            LocalProviderProfile[] localProviderProfileInfos = null;

            if (TryGetProviderProfiles(accountName, out localProviderProfileInfos))
            {
                providerProfiles = localProviderProfileInfos;
                return true;
            }

            return false;
        }
        /// <summary>
        /// The lock covers only the dictionary lookup.
        /// </summary>
        private bool TryGetAccountProfileInfo(string accountName, out LocalAccountProfile accountProfileInfo)
        {
            lock (m_accountProfileInfos) return m_accountProfileInfos.TryGetValue(accountName, out accountProfileInfo);
        }
        /// <summary>
        /// A linear scan of the account's list that returns the first entry whose GUID matches.
        /// </summary>
        private bool TryGetProviderProfileInfo(string accountName, Guid providerGuid, out LocalProviderProfile providerProfileInfo)
        {
            List<LocalProviderProfile> infos = null;

            providerProfileInfo = null;

            // The lock spans the whole scan; returning from inside the loop releases it.
            lock (m_providerProfileInfos)
            if (m_providerProfileInfos.TryGetValue(accountName, out infos))
            {
                foreach (LocalProviderProfile info in infos)
                {
                    if (info.Guid == providerGuid)
                    {
                        providerProfileInfo = info;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// ToArray copies the list under the lock, so callers can iterate without the lock while
        /// the cached list changes.
        /// </summary>
        private bool TryGetProviderProfiles(string accountName, out LocalProviderProfile[] providerProfiles)
        {
            providerProfiles = null;
            List<LocalProviderProfile> infos = null;

            lock (m_providerProfileInfos)
            if (m_providerProfileInfos.TryGetValue(accountName, out infos))
            {
                providerProfiles = infos.ToArray();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an account profile from the given profile plus every other cached provider
        /// profile of the account, then saves it. The empty profile and its file entry are
        /// registered and locked first, so concurrent callers find them and wait. On failure both
        /// are removed again.
        /// </summary>
        private bool CreateAccountProfile(IProfileInfo profile, ClientInfo clientWhoCreated, out DirtyMemoryProfile newProfile, ref List<string> errorLogs) {
            XmlDocument xmlNewProfile = null;
            Guid providerGuid = Guid.Empty;

            string accountProfileFileName = CreateAccountProfileFileName(profile.AccountName);
            LocalAccountProfile localProfileInfo = new LocalAccountProfile(profile.AccountName, accountProfileFileName);
            XmlWriter xmlWriter = null;
            newProfile = null;

            try {
                localProfileInfo.RequestControl();

                // Registering this empty profile replaces any in-memory profile already cached for
                // the account.
                newProfile = new DirtyMemoryProfile(localProfileInfo.AccountName, null, new ProfileSource[] { });
                newProfile.RequestControl();
                AddAccountMemoryProfile(newProfile);
                AddAccountProfileInfo(localProfileInfo);


                // The interface checks go by name. A provider profile supplies both its XML and
                // its GUID. A plain memory profile supplies only XML, and providerGuid stays
                // Guid.Empty.
                if (Tools.SupportsInterface(profile, "IProviderProfile", "IMemoryProfile")) {
                    xmlNewProfile = ((IMemoryProfile)profile).Xml;
                    providerGuid = ((IProviderProfile)profile).Guid;
                }
                else if (Tools.SupportsInterface(profile, "IMemoryProfile")) {
                    xmlNewProfile = ((IMemoryProfile)profile).Xml;
                }
                else {
                    // With no XML to start from, a skeleton `<root><sources/><list
                    // id="pp"/></root>` is built. The sources element comes first because the
                    // later code reads the source records from the root's first child.
                    xmlNewProfile = new XmlDocument();
                    XmlDeclaration xmlDeclaration = xmlNewProfile.CreateXmlDeclaration("1.0", Encoding.UTF8.WebName, null);
                    xmlNewProfile.AppendChild(xmlDeclaration);

                    XmlElement rootElement = xmlNewProfile.CreateElement("root");
                    XmlElement listElement = xmlNewProfile.CreateElement("list");

                    XmlElement sourcesElement = xmlNewProfile.CreateElement("sources");

                    listElement.SetAttribute("id", "pp");
                    rootElement.AppendChild(sourcesElement);
                    rootElement.AppendChild(listElement);

                    xmlNewProfile.AppendChild(rootElement);
                }

                XmlDocument mergedProfile = null;


                List<string> allErrors = null;
                LocalProviderProfile[] appDataList = null;
                // Load the local cached Provider Profiles of the account and merge them with the new one.
                if (TryGetProviderProfiles(profile.AccountName, out appDataList)) {
                    foreach (LocalProviderProfile appData in appDataList) {
                        // The source provider's own file is skipped because its content is already
                        // in xmlNewProfile.
                        if (appData.Guid == providerGuid) continue;

                        try {
                            mergedProfile = new XmlDocument();
                            // Each provider entry is locked only while its file is read and
                            // merged.
                            appData.RequestControl();
                            mergedProfile.Load(appData.FileInfo.FullName);
                            /* Update the AppData element of the new Provider Profile */
                            XmlNode appDataNode = mergedProfile.DocumentElement.FirstChild.FirstChild;

                            // Only the loaded copy is changed, not the file. All merged provider
                            // data is thus attributed to this service's source record.
                            appDataNode.FirstChild.Value = Config.Instance.ServiceGuid.ToString();

                            allErrors = new List<string>();
                            // Merges into xmlNewProfile in place. Errors for each file are
                            // collected and added to errorLogs, and creation carries on with the
                            // next file.
                            ProfileMerger.AddProfiles(mergedProfile, ref xmlNewProfile, ref allErrors);

                            if (allErrors.Count > 0) {
                                string errors = string.Join(";", allErrors.ToArray());
                                string logError = "Merging profile \"" + appData.FileInfo.Name + "\" with Account Profile \"" + profile.AccountName + "\" produced the following errors: " + errors;
                                errorLogs.Add(logError);
                                allErrors.Clear();
                            }
                        }
                        catch (Exception e) {
                            // A provider file that fails to load or merge is logged and deleted
                            // from disk. The resulting watcher Deleted event is what removes its
                            // cache entry.
                            Config.Instance.LogError(e.ToString());

                            mergedProfile = null;

                            if (appData.FileInfo.Exists)
                                appData.FileInfo.Delete();
                        }
                        finally {
                            if (appData != null) appData.ReleaseControl();
                        }
                    }
                }

                // Same version bump as in UpdateAccountProfile. In the empty skeleton, no record
                // carries this service's GUID, so SourceVersion is left unchanged.
                XmlNodeList childNodes = xmlNewProfile.DocumentElement.FirstChild.ChildNodes;
                for (int i = 0; i < childNodes.Count; ++i) {
                    if (childNodes[i].FirstChild.Value == Config.Instance.ServiceGuid.ToString()) {
                        childNodes[i].Attributes["ver"].Value = (++Config.Instance.SourceVersion).ToString();
                        break;
                    }
                }

                 // The result is set on newProfile, which is the object already registered in
                 // m_accountProfiles, so readers of the cache see the finished profile.
                 ProfileSource[] sources = XmlTools.RetrieveProfileSources(xmlNewProfile);
                
                newProfile.Sources = sources;
                newProfile.Xml = xmlNewProfile;
                
                Config.Instance.LogInfo("Creating new Account Profile \"" + localProfileInfo.AccountName + "\"");

                // The file is saved, then refreshed and its time recorded, so the watcher ignores
                // this write.
                Tools.SaveXml(xmlNewProfile, accountProfileFileName, true);

                localProfileInfo.FileInfo.Refresh();
                localProfileInfo.LastUpdateByService = localProfileInfo.FileInfo.LastWriteTime;

                if (OnProfileCreated != null) {
                    OnProfileCreated(this, clientWhoCreated, localProfileInfo, newProfile);
                }

                return true;
            }
            catch (Exception e) {
                if (xmlWriter != null) {
                    if (xmlWriter.WriteState != WriteState.Closed)
                        xmlWriter.Close();
                }

                // Removes both cache entries for the account. Because registration above replaced
                // any earlier profile, the account is left with neither a memory profile nor a
                // file entry.
                RemoveAccountMemoryProfile(profile.AccountName);
                RemoveAccountProfileInfo(profile.AccountName);
                string exceptionString = "Cannot create profile for user account \"" + profile.AccountName + "\" at location \"" + localProfileInfo.FileInfo.FullName + "\". Exception: " + e.ToString();
                errorLogs.Add(exceptionString);
                return false;
            }
            finally {
                // newProfile is null only if construction failed. The file entry, made before the
                // try, is released in every case.
                if (newProfile != null) newProfile.ReleaseControl();
                localProfileInfo.ReleaseControl();
            }
        }

        /// <summary>
        /// Parses the file and, when asked, validates and repairs it. An unrepairable or unparsable
        /// file is moved to the invalid-profiles directory and false is returned. A file that was
        /// repaired is saved back with the repairs before the profile is built.
        /// </summary>
        private bool LoadAccountProfileInfo(FileInfo fileInfo, out LocalAccountProfile profileInfo, out MemoryProfile profile, bool validateAndRepair)
        {
            profileInfo = null;
            profile = null;
            try
            {
                XmlDocument profileXml = new XmlDocument();
                // Parse or IO errors throw here and are handled by the catch below, which moves
                // the file away.
                profileXml.Load(fileInfo.FullName);

                List<string> validationErrors = new List<string>();
                string message = "";
                DateTime lastUpdate;

                if (validateAndRepair) {
                    
                    // Validation can succeed while still reporting entries in validationErrors;
                    // those entries mean repairs were made to profileXml.
                    if (!ProfileMerger.ValidateAndRepairProfile(ref profileXml, ref validationErrors)) {
                        message = "Could not validate existing Account Profile " + fileInfo.Name + ".";
                        if (validationErrors.Count > 0) {
                            message += "The following errors occurred: " + string.Join("\n", validationErrors.ToArray());
                        }

                        BackupInvalidProfile(fileInfo, message);
                        return false;
                    }
                }

                message = "Loaded existing Account Profile " + fileInfo.Name + ".";
                lastUpdate = fileInfo.LastWriteTime;

                if (validationErrors.Count > 0) {
                    message += "The following errors occurred: " + string.Join("\n", validationErrors.ToArray());

                    Tools.SaveXml(profileXml, fileInfo.FullName, true);
                }

                // The account name is the file name without its extension.
                string accountName = Tools.RemoveFileExtension(fileInfo);

                profile = new MemoryProfile(accountName, profileXml);

                // The entry takes the file's LastWriteTime, so watcher events for this same write
                // compare equal and are ignored.
                profileInfo = new LocalAccountProfile(accountName, fileInfo.FullName, fileInfo.LastWriteTime);

                Config.Instance.LogInfo(message);
                return true;
            }
            catch (Exception e)
            {
                BackupInvalidProfile(fileInfo, "Validating the profile " + fileInfo.FullName + " failed with the following Excecption: " + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// The same load, validate, repair and back-up flow as LoadAccountProfileInfo, but it
        /// returns only a file entry, keyed by the account name and GUID parsed from the file name.
        /// </summary>
        private bool LoadProviderProfileInfo(FileInfo fileInfo, out LocalProviderProfile validatedProfileInfo, bool validateAndRepair)
        {
            validatedProfileInfo = null;
            try
            {
                XmlDocument profileXml = new XmlDocument();
                profileXml.Load(fileInfo.FullName);

                List<string> validationErrors = new List<string>();
                string message = "";
                DateTime lastUpdate;
                Guid guid;

                if (validateAndRepair)
                {
                    if (!ProfileMerger.ValidateAndRepairProfile(ref profileXml, ref validationErrors))
                    {
                        message = "Could not verify existing Provider Profile " + fileInfo.Name + ".";
                        if (validationErrors.Count > 0)
                        {
                            message += "The following errors occurred: " + string.Join("\n", validationErrors.ToArray());
                        }

                        BackupInvalidProfile(fileInfo, message);
                        return false;
                    }
                }

                message = "Loaded existing Provider Profile " + fileInfo.Name + ".";
                lastUpdate = fileInfo.LastWriteTime;

                if (validationErrors.Count > 0)
                {
                    message += "The following errors occurred: " + string.Join("\n", validationErrors.ToArray());

                    Tools.SaveXml(profileXml, fileInfo.FullName, true);
                }

                string accountName;

                // The result is not checked. The constructor and the watcher handler check the
                // name format before calling this method.
                IsValidProviderProfileFormat(fileInfo, out accountName, out guid);

                validatedProfileInfo = new LocalProviderProfile(accountName, fileInfo.FullName, guid);


                Config.Instance.LogInfo(message);
                return true;
            }
            catch (Exception e)
            {
                BackupInvalidProfile(fileInfo, "Validating the profile " + fileInfo.FullName + " failed with the following Excecption: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Moves the file into the invalid-profiles directory under a free name. A missing file is
        /// a no-op, and any exception is logged instead of thrown. For example, if "abc.xml" is
        /// already there, the file becomes "abc (1).xml", then "abc (2).xml", and so on.
        /// </summary>
        private void BackupInvalidProfile(FileInfo invalidProfile, string reason)
        {
            try
            {
                if (!invalidProfile.Exists)
                    return;

                string profileName = Tools.RemoveFileExtension(invalidProfile);
                string invalidSuffix = "";
                int attempts = 0;

                string newProfileName = Config.Instance.InvalidProfilesDirectory.FullName + @"\" + profileName + invalidSuffix + invalidProfile.Extension;

                while (File.Exists(newProfileName))
                {
                    invalidSuffix = " (" + (++attempts) + ")";
                    newProfileName = Config.Instance.InvalidProfilesDirectory.FullName + @"\" + profileName + invalidSuffix + invalidProfile.Extension;
                }

                Config.Instance.LogWarning("Moving invalid profile " + invalidProfile.FullName + " to " + newProfileName + ". Reason: " + reason);

                invalidProfile.MoveTo(newProfileName);
            }
            catch (Exception e)
            {
                Config.Instance.LogWarning("Trying to back up the invalid profile " + invalidProfile.FullName + " the following Excecption occured: " + e.ToString());
            }
        }

        /// <summary>
        /// Replaces any existing entry for the same account.
        /// </summary>
        private void AddAccountProfileInfo(LocalAccountProfile profile)
        {
            lock (m_accountProfileInfos) m_accountProfileInfos[profile.AccountName] = profile;
        }
        private bool RemoveAccountProfileInfo(string accountName)
        {
            lock (m_accountProfileInfos) return m_accountProfileInfos.Remove(accountName);
        }

        /// <summary>
        /// The first profile of an account creates its list. Later profiles are added unless
        /// Contains finds an equal entry, which uses the Equals override below.
        /// </summary>
        private void AddProviderProfileInfo(LocalProviderProfile profile)
        {
            List<LocalProviderProfile> infos = null;

            lock (m_providerProfileInfos)
            if (!m_providerProfileInfos.TryGetValue(profile.AccountName, out infos))
            {
                m_providerProfileInfos.Add(profile.AccountName, new List<LocalProviderProfile>(new LocalProviderProfile[] { profile }));
            }
            else
            {
                if (!infos.Contains(profile))
                    infos.Add(profile);
            }
        }
        /// <summary>
        /// Removes only the first entry with the given GUID and reports whether one was found.
        /// </summary>
        private bool RemoveProviderProfileInfo(string accountName, Guid providerGuid)
        {
            List<LocalProviderProfile> infos = null;

            lock (m_providerProfileInfos)
            if (m_providerProfileInfos.TryGetValue(accountName, out infos))
            {
                for (int i = 0; i < infos.Count; ++i)
                {
                    if (infos[i].Guid == providerGuid)
                    {
                        infos.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsValidAccountProfileFormat(FileInfo profile)
        {
            string username;
            return IsValidAccountProfileFormat(profile, out username);
        }
        /// <summary>
        /// accountName is set even when the method returns false. The extension comparison is
        /// case-sensitive, so ".XML" is rejected.
        /// </summary>
        private bool IsValidAccountProfileFormat(FileInfo profile, out string accountName)
        {
            accountName = Tools.RemoveFileExtension(profile);
            if (profile.Extension != ".xml")
                return false;

            return PpConverter.IsValidUsernameFormat(accountName);
        }

        private bool IsValidProviderProfileFormat(FileInfo profile)
        {
            string accountName;
            Guid guid;

            return IsValidProviderProfileFormat(profile, out accountName, out guid);
        }
        /// <summary>
        /// Accepts names of the form "account_guid.xml". accountName and providerGuid stay empty
        /// unless every check passes.
        /// </summary>
        private bool IsValidProviderProfileFormat(FileInfo profile, out string accountName, out Guid providerGuid)
        {
            accountName = "";
            providerGuid = Guid.Empty;

            if (profile.Extension != ".xml")
                return false;

            string name = Tools.RemoveFileExtension(profile);
            // Guid.ToString() uses the hyphenated format of 36 characters.
            int guidStringLength = Guid.Empty.ToString().Length;
            int accountNameMaxLength = 16;
            int accountNameMinLength = 8;
            int underscoreLength = "_".Length;

            // With 8 to 16 account characters, one underscore and 36 GUID characters, names of 45
            // to 53 characters are accepted; a 44-character name fails.
            if (name.Length < accountNameMinLength + underscoreLength + guidStringLength || name.Length > accountNameMaxLength + underscoreLength + guidStringLength)
                return false;

            // Exactly one underscore is allowed, so an account part containing "_" is rejected.
            string[] contains = name.Split('_');

            if (contains.Length != 2)
                return false;

            accountName = contains[0];
            string guidString = contains[1];

            try
            {
                // The Guid constructor throws FormatException for text it cannot parse, which
                // rejects the name.
                providerGuid = new Guid(guidString);
            }
            catch (FormatException)
            {
                return false;
            }
            if (!PpConverter.IsValidUsernameFormat(accountName))
                return false;

            return true;
        }

        /// <summary>
        /// Builds the name part, without extension, of a provider profile file.
        /// </summary>
        private string CreateProviderProfileFormat(string accountName, Guid guid)
        {
            return accountName + "_" + guid.ToString();
        }

        /// <summary>
        /// Full path of a provider profile in the profiles directory, joined with a backslash.
        /// </summary>
        private string CreateProviderProfileFileName(string accountName, Guid guid)
        {
            return Config.Instance.ProfilesDirectory.FullName + @"\" + CreateProviderProfileFormat(accountName, guid) + ".xml";
        }
        /// <summary>
        /// Full path of an account profile: the account name plus ".xml" in the profiles directory.
        /// </summary>
        private string CreateAccountProfileFileName(string accountName)
        {
            return Config.Instance.ProfilesDirectory.FullName + @"\" + accountName + ".xml";
        }

        /// <summary>
        /// Created on first access to Instance. The constructor scans the directory and starts the
        /// watcher at that point.
        /// </summary>
        private static ProfileManager m_instance = null;
        public static ProfileManager Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new ProfileManager();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Returns a snapshot array copied under the lock, so later cache changes do not affect it.
        /// </summary>
        public LocalProfileInfo[] AccountProfiles
        {
            get
            {
                lock (m_accountProfileInfos)
                {
                    LocalAccountProfile[] result = new LocalAccountProfile[m_accountProfileInfos.Values.Count];
                    m_accountProfileInfos.Values.CopyTo(result, 0);
                    return result;
                }
            }
        }
        /// <summary>
        /// Snapshot of the in-memory account profiles, copied under the dictionary's lock.
        /// </summary>
        public DirtyMemoryProfile[] MemoryAccountProfiles
        {
            get
            {
                lock (m_accountProfiles)
                {
                    DirtyMemoryProfile[] result = new DirtyMemoryProfile[m_accountProfiles.Values.Count];
                    m_accountProfiles.Values.CopyTo(result, 0);
                    return result;
                }
            }
        }

        /// <summary>
        /// An account profile file entry plus LastUpdateByService: the write time the file had when
        /// the service last loaded or saved it. It defaults to DateTime.MinValue when none is
        /// given.
        /// </summary>
        private class LocalAccountProfile : LocalProfileInfo
        {
            DateTime m_lastUpdateByService;

            public LocalAccountProfile(ProfileInfo profileInfo, string fullPath)
                : this(profileInfo.AccountName, fullPath, DateTime.MinValue)
            {
            }

            public LocalAccountProfile(string accountName, string fullPath)
                : this(accountName, fullPath, DateTime.MinValue)
            {
            }

            public LocalAccountProfile(ProfileInfo profileInfo, string fullPath, DateTime lastUpdate)
                : this(profileInfo.AccountName, fullPath, lastUpdate)
            {
            }

            public LocalAccountProfile(string accountName, string fullPath, DateTime lastUpdate)
                : base(accountName, fullPath)
            {
                m_lastUpdateByService = lastUpdate;
            }
  
            /// <summary>
            /// Two entries of this type are equal when the base comparison matches and their
            /// timestamps are equal. A null argument makes GetType throw, and the catch turns that
            /// into false.
            /// </summary>
            public override bool Equals(object obj)
            {
                try
                {
                    if (obj.GetType().Name == this.GetType().Name)
                    {
                        LocalAccountProfile another = (LocalAccountProfile)obj;

                        return base.Equals(obj as LocalProfileInfo) && this.LastUpdateByService == another.LastUpdateByService;
                    }
                    if (obj.GetType().Name == base.AccountName.GetType().Name)
                    {
                        return base.AccountName == (string)obj;
                    }

                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            /// <summary>
            /// The hash comes from the base class only, so entries that differ only in timestamp
            /// share a hash, which is consistent with Equals for entries of this type.
            /// </summary>
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public DateTime LastUpdateByService
            {
                get { return m_lastUpdateByService; }
                set { m_lastUpdateByService = value; }
            }
            
        }

        /// <summary>
        /// A provider profile file entry with the same LastUpdateByService timestamp and equality
        /// rules as LocalAccountProfile.
        /// </summary>
        private class LocalProviderProfile : LocalProviderProfileInfo
        {
            DateTime m_lastUpdateByService;

            public LocalProviderProfile(ProfileInfo profileInfo, string fullPath, Guid guid)
                : this(profileInfo.AccountName, fullPath, guid, DateTime.MinValue)
            {
            }

            public LocalProviderProfile(string accountName, string fullPath, Guid guid)
                : this(accountName, fullPath, guid, DateTime.MinValue)
            {
            }

            public LocalProviderProfile(ProfileInfo profileInfo, string fullPath, Guid guid, DateTime lastUpdate)
                : this(profileInfo.AccountName, fullPath, guid, lastUpdate)
            {
            }

            public LocalProviderProfile(string accountName, string fullPath, Guid guid, DateTime lastUpdate)
                : base(accountName, fullPath, guid)
            {
                m_lastUpdateByService = lastUpdate;
            }

            /// <summary>
            /// Equal when the base comparison matches and the timestamps are equal. A null argument
            /// is caught and returns false.
            /// </summary>
            public override bool Equals(object obj)
            {
                try
                {
                    if (obj.GetType().Name == this.GetType().Name)
                    {
                        LocalProviderProfile another = (LocalProviderProfile)obj;

                        return base.Equals(obj as LocalProviderProfileInfo) && this.LastUpdateByService == another.LastUpdateByService;
                    }
                    if (obj.GetType().Name == base.AccountName.GetType().Name)
                    {
                        return base.AccountName == (string)obj;
                    }

                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public DateTime LastUpdateByService
            {
                get { return m_lastUpdateByService; }
                set { m_lastUpdateByService = value; }
            }
        }
    }
}
