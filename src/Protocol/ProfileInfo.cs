/*
 * Profile types that travel through the protocol and the service. IProfileInfo carries an account
 * name, and its sub-interfaces add source versions, an XML document or the GUID of a providing
 * client. ProfileInfo is the common base and also offers a lock on the object itself; the derived
 * classes differ in what they hold: source lists, in-memory XML, a provider, or a file path.
 * ProfileSource and the local file infos override Equals, so Array.IndexOf and the set helpers in
 * Tools match them by content, while the other classes compare by reference.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace PortablePersonality.Protocol
{
    public interface IProfileInfo
    {
        string AccountName { get; }
    }

    public interface IDirtyProfileInfo : IProfileInfo
    {
        ProfileSource[] Sources { get; set; }
    }

    public interface IMemoryProfile : IProfileInfo
    {
        XmlDocument Xml { get; }
    }

    public interface IProviderProfile : IProfileInfo
    {
        Guid Guid { get; }
    }

    public class ProfileInfo : IProfileInfo
    {
        private string m_accountName;

        public ProfileInfo(string accountName)
        {
            m_accountName = accountName;
        }

        public string AccountName
        {
            get { return m_accountName; }
        }

        /// <summary>Exclusive, re-entrant control of the profile.</summary>
        public void RequestControl()
        {
            // Monitor locks are re-entrant, so one thread may call this several times but must
            // release as often; other threads block until then.
            Monitor.Enter(this);
        }

        public void ReleaseControl()
        {
            // IsEntered checks only the calling thread, so a release from a thread without the
            // lock does nothing instead of throwing; each call exits one level.
            if (Monitor.IsEntered(this))
                Monitor.Exit(this);
        }
    }

    /// <summary>The account name of a profile and the versions of its sources.</summary>
    public class DirtyProfileInfo : ProfileInfo, IDirtyProfileInfo
    {
        public DirtyProfileInfo(string accountName, ProfileSource[] sources)
            : base(accountName)
        {
            Sources = sources;
        }

        public ProfileSource[] Sources { get; set; }
    }

    /// <summary>A profile that the peer does not have: only its account name.</summary>
    public class ProviderProfileInfo : ProfileInfo, IProviderProfile
    {
        public ProviderProfileInfo(string accountName, Guid guid)
            : base(accountName)
        {
            Guid = guid;
        }

        public Guid Guid { get; private set; }
    }

    public class MemoryProfile : ProfileInfo, IMemoryProfile
    {
        public MemoryProfile(string accountName, XmlDocument xml)
            : base(accountName)
        {
            Xml = xml;
        }

        public MemoryProfile(string accountName, Stream xml)
            : base(accountName)
        {
            Xml = new XmlDocument();
            // Loads the whole document from the stream's current position; malformed XML throws
            // here.
            Xml.Load(xml);
        }

        public XmlDocument Xml { get; set; }
    }

    public class DirtyMemoryProfile : MemoryProfile, IDirtyProfileInfo
    {
        public DirtyMemoryProfile(string accountName, XmlDocument xml, ProfileSource[] sources)
            : base(accountName, xml)
        {
            Sources = sources;
        }

        public ProfileSource[] Sources { get; set; }
    }

    /// <summary>A profile made by one provider (client application).</summary>
    public class MemoryProviderProfile : MemoryProfile, IProviderProfile
    {
        public MemoryProviderProfile(string accountName, XmlDocument xml, ClientInfo provider)
            : base(accountName, xml)
        {
            Provider = provider;
        }

        public ClientInfo Provider { get; private set; }

        public Guid Guid
        {
            // Read from the provider on each access, so it follows later changes to
            // ClientInfo.GUID, which has a public setter.
            get { return Provider.GUID; }
        }
    }

    /// <summary>A profile file in the profiles folder.</summary>
    public class LocalProfileInfo : ProfileInfo
    {
        public LocalProfileInfo(string accountName, string fullPath)
            : base(accountName)
        {
            FileInfo = new FileInfo(fullPath);
        }

        public FileInfo FileInfo { get; private set; }

        public override bool Equals(object obj)
        {
            LocalProfileInfo other = obj as LocalProfileInfo;
            // Equal only with the same account name and the same full path.
            return other != null && other.AccountName == AccountName && other.FileInfo.FullName == FileInfo.FullName;
        }

        public override int GetHashCode()
        {
            // Hashes the path alone, which agrees with Equals since equal entries share the path.
            return FileInfo.FullName.GetHashCode();
        }
    }

    public class LocalProviderProfileInfo : LocalProfileInfo
    {
        public LocalProviderProfileInfo(string accountName, string fullPath, Guid guid)
            : base(accountName, fullPath)
        {
            Guid = guid;
        }

        public Guid Guid { get; private set; }

        public override bool Equals(object obj)
        {
            LocalProviderProfileInfo other = obj as LocalProviderProfileInfo;
            // Adds the GUID to the base test, so two entries for the same file differ when their
            // GUIDs differ.
            return other != null && base.Equals(obj) && other.Guid == Guid;
        }

        public override int GetHashCode()
        {
            // Keeps the base hash, so entries that differ only by GUID share a hash.
            return base.GetHashCode();
        }
    }

    /// <summary>A contributer of a profile and the version of its contribution.</summary>
    public class ProfileSource
    {
        public ProfileSource(Guid guid, ulong version)
        {
            Guid = guid;
            Version = version;
        }

        public Guid Guid { get; private set; }
        public ulong Version { get; private set; }

        public override bool Equals(object obj)
        {
            ProfileSource other = obj as ProfileSource;
            // Both GUID and version must agree, so one contributor at two versions counts as two
            // different sources.
            return other != null && other.Guid == Guid && other.Version == Version;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode() ^ Version.GetHashCode();
        }
    }

    public class ClientInfo
    {
        public ClientInfo(string name, Guid guid)
        {
            Name = name;
            GUID = guid;
        }

        public string Name { get; private set; }
        /// <summary>
        /// Unlike Name, the GUID can still be set after construction.
        /// </summary>
        public Guid GUID { get; set; }

        public override string ToString()
        {
            // Gives the name followed by the GUID in braces; Client.ToString puts "#" and the ID
            // in front of it.
            return Name + " {" + GUID + "}";
        }
    }
}
