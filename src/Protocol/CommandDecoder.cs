/*
 * Turns a command payload into its argument values, appending them to the caller's list in the
 * order the matching encoder writes them. Each Dec_X passes a reader lambda to Decode, which wraps
 * the payload in a UTF-8 BinaryReader and turns any other failure into a PpCommandParserException,
 * so callers handle one exception type for bad payloads. Strings, GUIDs, counts and byte blocks
 * are read through PpProtocolCodec; profile infos and client infos are rebuilt here from their
 * parts. RetrieveCommandType reads only the header of a whole frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Reads the arguments of a command from its payload, in the order that the encoder writes them.
    /// </summary>
    public static class CommandDecoder
    {
        /// <summary>
        /// All arguments are read before the single AddRange, so a payload that fails midway adds
        /// nothing to args.
        /// </summary>
        private static void Decode(List<object> args, byte[] payload, Func<BinaryReader, object[]> readArgs)
        {
            try
            {
                args.AddRange(readArgs(new BinaryReader(new MemoryStream(payload), Encoding.UTF8)));
            }
            catch (Exception ex) when (!(ex is PpCommandParserException))
            {
                // Keeps the original message text; parser exceptions thrown inside readArgs pass
                // through unchanged.
                throw new PpCommandParserException("Payload cannot be parsed: " + ex.Message);
            }
        }

        public static PpCommand RetrieveCommandType(byte[] frame)
        {
            PpCommand command;
            int payloadLength;
            // The frame must start at index 0; the payload length is read but not needed here.
            if (!PpProtocolCodec.ReadHeader(frame, 0, frame.Length, out command, out payloadLength))
                throw new PpCommandParserException("Frame is shorter than its header");
            return command;
        }

        public static void Dec_SEND_INITSESSION(ref List<object> args, byte[] payload)
        {
            // Order: GUID, a 32-bit integer cast to PpProfilingMode as it is, then a string.
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadGuid(r), (PpProfilingMode)r.ReadInt32(), PpProtocolCodec.ReadString(r) });
        }

        public static void Dec_SEND_LIST(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadString(r), PpProtocolCodec.ReadStrings(r), PpProtocolCodec.ReadStrings(r), PpProtocolCodec.ReadString(r) });
        }

        public static void Dec_SEND_ITEM(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadString(r), PpProtocolCodec.ReadString(r) });
        }

        public static void Dec_SEND_INFO(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadString(r), PpProtocolCodec.ReadString(r), r.ReadInt32(), PpProtocolCodec.ReadString(r) });
        }

        public static void Dec_SEND_PROFILE_INFO(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { ReadProfileInfos(r) });
        }

        public static void Dec_REQ_PROFILE(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { ReadProfileInfos(r) });
        }

        public static void Dec_SEND_PROFILE(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r =>
            {
                string accountName = PpProtocolCodec.ReadString(r);
                string xml = PpProtocolCodec.ReadString(r);
                // A null XML string is what the encoder's unavailable-account overload writes; it
                // yields a ProviderProfileInfo with an empty GUID instead of a MemoryProfile.
                if (xml == null)
                    return new object[] { new ProviderProfileInfo(accountName, Guid.Empty) };
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws here, and Decode reports it as a parser exception.
                doc.LoadXml(xml);
                return new object[] { new MemoryProfile(accountName, doc) };
            });
        }

        public static void Dec_SEND_CLEAN_PROFILE(ref List<object> args, byte[] payload)
        {
            // Order: GUID, account name, then the profile bytes, handed to the caller as a
            // MemoryStream rather than an array.
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadGuid(r), PpProtocolCodec.ReadString(r), new MemoryStream(PpProtocolCodec.ReadBytes(r, false)) });
        }

        public static void Dec_REQ_PROFILE_INFO(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadStrings(r) });
        }

        public static void Dec_REQ_CLEAN_PROFILE(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadStrings(r) });
        }

        public static void Dec_REQ_CLIENT_INFO(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadStrings(r) });
        }

        public static void Dec_SEND_REG_PROFILE_LISTENER(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { r.ReadInt32(), PpProtocolCodec.ReadStrings(r) });
        }

        public static void Dec_SEND_URI(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadString(r), PpProtocolCodec.ReadString(r) });
        }

        public static void Dec_SEND_SERVICE_URI(ref List<object> args, byte[] payload)
        {
            // The fourth string must be an absolute URI; new Uri throws on null or malformed text,
            // which Decode turns into a parser exception.
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadString(r), PpProtocolCodec.ReadString(r), PpProtocolCodec.ReadString(r), new Uri(PpProtocolCodec.ReadString(r)) });
        }

        public static void Dec_SEND_MSG(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadString(r) });
        }

        public static void Dec_SEND_CLIENT_INFO(ref List<object> args, byte[] payload)
        {
            Decode(args, payload, r =>
            {
                string accountName = PpProtocolCodec.ReadString(r);
                // The element count comes first, then each client as name followed by GUID, as
                // ReadClientInfo reads it.
                ClientInfo[] clients = new ClientInfo[PpProtocolCodec.ReadCount(r)];
                for (int i = 0; i < clients.Length; i++)
                    clients[i] = ReadClientInfo(r);
                return new object[] { accountName, clients };
            });
        }

        public static void Dec_SEND_RELAY(ref List<object> args, byte[] payload)
        {
            // Order: GUID, then a byte block returned as an array.
            Decode(args, payload, r => new object[] { PpProtocolCodec.ReadGuid(r), PpProtocolCodec.ReadBytes(r, false) });
        }

        public static ClientInfo ReadClientInfo(BinaryReader reader)
        {
            return new ClientInfo(PpProtocolCodec.ReadString(reader), PpProtocolCodec.ReadGuid(reader));
        }

        private static DirtyProfileInfo[] ReadProfileInfos(BinaryReader reader)
        {
            // Nested layout: profile count, then per profile an account name, a source count and
            // per source a GUID and an unsigned 64-bit version, the same shape that
            // WriteProfileInfos in the encoder writes.
            DirtyProfileInfo[] infos = new DirtyProfileInfo[PpProtocolCodec.ReadCount(reader)];
            for (int i = 0; i < infos.Length; i++)
            {
                string accountName = PpProtocolCodec.ReadString(reader);
                ProfileSource[] sources = new ProfileSource[PpProtocolCodec.ReadCount(reader)];
                for (int j = 0; j < sources.Length; j++)
                    sources[j] = new ProfileSource(PpProtocolCodec.ReadGuid(reader), reader.ReadUInt64());
                infos[i] = new DirtyProfileInfo(accountName, sources);
            }
            return infos;
        }
    }
}
