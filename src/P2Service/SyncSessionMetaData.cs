/*
 * Records, for one synchronisation with one client, the account names of the profiles it sent,
 * requested, received and found unavailable. From these lists it answers whether every request has
 * been settled and whether anything was exchanged. The lists start empty, and callers fill them
 * directly or through the two Add methods.
 */
using System.Collections.Generic;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>What one synchronisation with one client sent, asked, received and found unavailable.</summary>
    public class SyncSessionMetaData
    {
        public SyncSessionMetaData(Client client)
        {
            ReceivedProfiles = new List<string>();
            SentProfiles = new List<string>();
            UnavailableProfiles = new List<string>();
            RequestedProfiles = new List<string>();
        }

        public List<string> ReceivedProfiles { get; private set; }
        public List<string> SentProfiles { get; private set; }
        public List<string> UnavailableProfiles { get; private set; }
        public List<string> RequestedProfiles { get; private set; }
        public bool HasAlreadySynchronized { get; set; }

        /// <summary>
        /// This keeps SentProfiles free of duplicates, so an account sent twice is listed once.
        /// </summary>
        public void AddSentProfile(string accountName)
        {
            if (!SentProfiles.Contains(accountName))
                SentProfiles.Add(accountName);
        }

        /// <summary>
        /// Unlike AddSentProfile, this adds every name with no duplicate check. That does no harm,
        /// because the arrival check below only tests membership.
        /// </summary>
        public void AddRequestedProfile(IDirtyProfileInfo[] profiles)
        {
            foreach (IDirtyProfileInfo profile in profiles)
                RequestedProfiles.Add(profile.AccountName);
        }

        public bool HaveAllRequestedProfilesArrived
        {
            // A name counts as settled once it is either received or unavailable. With no requests
            // the result is true, because TrueForAll on an empty list returns true.
            get { return RequestedProfiles.TrueForAll(name => ReceivedProfiles.Contains(name) || UnavailableProfiles.Contains(name)); }
        }

        public bool HaveExchangedProfiles
        {
            get { return ReceivedProfiles.Count > 0 || SentProfiles.Count > 0; }
        }
    }
}
