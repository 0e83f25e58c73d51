/*
 * Builds outgoing protocol frames: every Enc_X hands PpProtocolCodec.CreateFrame a command and a
 * lambda that writes the payload fields in the order the decoder reads them. The caller's stream
 * is only overwritten, never read, so callers may pass null. Composite values go through
 * WriteClientInfo, name then GUID, and WriteProfileInfos, nested counts, names, source GUIDs and
 * versions. Several methods reach into their arguments, such as profile.Xml or info.Sources, so
 * those must not be null.
 */
using System;
using System.IO;
using System.Text;
using PortablePersonality.Service;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Writes commands: each Enc_X sets the stream to a new one holding one whole frame, at position 0.
    /// </summary>
    public static class CommandEncoder
    {
        public static void Enc_REQ_PROFILE_INFO(ref Stream stream)
        {
            // Writes an empty string list, the single string array that Dec_REQ_PROFILE_INFO
            // reads.
            stream = PpProtocolCodec.CreateFrame(PpCommand.REQ_PROFILE_INFO, w => PpProtocolCodec.WriteStrings(w, new string[0]));
        }

        public static void Enc_SEND_PROFILE_INFO(ref Stream stream, IDirtyProfileInfo[] profileInfos)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_PROFILE_INFO, w => WriteProfileInfos(w, profileInfos));
        }

        public static void Enc_REQ_PROFILE(ref Stream stream, IDirtyProfileInfo[] profileInfos)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.REQ_PROFILE, w => WriteProfileInfos(w, profileInfos));
        }

        public static void Enc_SEND_PROFILE(ref Stream stream, IMemoryProfile profile)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_PROFILE, w =>
            {
                PpProtocolCodec.WriteString(w, profile.AccountName);
                // The document travels as one string that the decoder parses back with LoadXml.
                PpProtocolCodec.WriteString(w, profile.Xml.OuterXml);
            });
        }

        /// <summary>Answers a request for a profile that this side does not have.</summary>
        public static void Enc_SEND_PROFILE(ref Stream stream, string unavailableAccount)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_PROFILE, w =>
            {
                PpProtocolCodec.WriteString(w, unavailableAccount);
                // The null second string is what Dec_SEND_PROFILE tests to build a
                // ProviderProfileInfo instead of a MemoryProfile.
                PpProtocolCodec.WriteString(w, null);
            });
        }

        public static void Enc_SEND_DONE(ref Stream stream)
        {
            // The payload is empty, so the frame holds only its header.
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_DONE, w => { });
        }

        public static void Enc_SEND_CLEAN_PROFILE(ref Stream stream, MemoryProfile profile)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_CLEAN_PROFILE, w =>
            {
                // The first field is this service's GUID from Config, not a GUID belonging to the
                // profile.
                PpProtocolCodec.WriteGuid(w, Config.Instance.ServiceGuid);
                PpProtocolCodec.WriteString(w, profile.AccountName);
                // Unlike SEND_PROFILE, the XML goes as UTF-8 bytes, which the decoder returns as a
                // MemoryStream.
                PpProtocolCodec.WriteBytes(w, Encoding.UTF8.GetBytes(profile.Xml.OuterXml));
            });
        }

        public static void Enc_SEND_CLIENT_INFO(ref Stream stream, string accountName, ClientInfo[] clients)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_CLIENT_INFO, w =>
            {
                PpProtocolCodec.WriteString(w, accountName);
                // The client count is written by BinaryWriter as a 32-bit integer ahead of the
                // list.
                w.Write(clients.Length);
                foreach (ClientInfo client in clients)
                    WriteClientInfo(w, client);
            });
        }

        public static void Enc_SEND_MSG(ref Stream stream, string message)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_MSG, w => PpProtocolCodec.WriteString(w, message));
        }

        public static void Enc_SEND_EVENT_PROFILE_UPDATED(ref Stream stream, IProfileInfo profileInfo, ClientInfo clientWhoUpdated, IMemoryProfile profile)
        {
            // Order: account name, the updating client as name and GUID, then the profile XML as a
            // string.
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_EVENT_PROFILE_UPDATED, w =>
            {
                PpProtocolCodec.WriteString(w, profileInfo.AccountName);
                WriteClientInfo(w, clientWhoUpdated);
                PpProtocolCodec.WriteString(w, profile.Xml.OuterXml);
            });
        }

        public static void Enc_SEND_EVENT_PROFILE_DISTRIBUTED(ref Stream stream, ClientInfo clientTo, IProfileInfo profileInfo)
        {
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED, w =>
            {
                WriteClientInfo(w, clientTo);
                PpProtocolCodec.WriteString(w, profileInfo.AccountName);
            });
        }

        public static void Enc_SEND_EVENT_SYNCHRONIZED(ref Stream stream, ClientInfo clientWith, string[] receivedProfiles, string[] sentProfiles)
        {
            // Two string arrays follow the client: received profiles first, then sent ones.
            stream = PpProtocolCodec.CreateFrame(PpCommand.SEND_EVENT_SYNCHRONIZED, w =>
            {
                WriteClientInfo(w, clientWith);
                PpProtocolCodec.WriteStrings(w, receivedProfiles);
                PpProtocolCodec.WriteStrings(w, sentProfiles);
            });
        }

        private static void WriteClientInfo(BinaryWriter writer, ClientInfo client)
        {
            PpProtocolCodec.WriteString(writer, client.Name);
            PpProtocolCodec.WriteGuid(writer, client.GUID);
        }

        private static void WriteProfileInfos(BinaryWriter writer, IDirtyProfileInfo[] profileInfos)
        {
            // Profile count, then per profile its name, its source count, and for each source its
            // GUID and 64-bit version.
            writer.Write(profileInfos.Length);
            foreach (IDirtyProfileInfo info in profileInfos)
            {
                PpProtocolCodec.WriteString(writer, info.AccountName);
                writer.Write(info.Sources.Length);
                foreach (ProfileSource source in info.Sources)
                {
                    PpProtocolCodec.WriteGuid(writer, source.Guid);
                    writer.Write(source.Version);
                }
            }
        }
    }
}
