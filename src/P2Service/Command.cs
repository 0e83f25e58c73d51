/*
 * Turns a command type plus a raw byte payload into a list of decoded arguments. The constructor
 * copies the requested slice of the payload. ParseCommandArgs then picks the CommandDecoder
 * routine for the type, and that routine fills the argument list through a ref parameter, which
 * also sets the order and types of the arguments. Four marker types carry no arguments. ToString
 * renders the type name and, for some types, the arguments.
 */
using System;
using System.Collections.Generic;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    public class Command
    {
        PpCommand m_commandID = PpCommand.INVALID;
        /// <summary>
        /// Private copy of the payload slice, so later writes to the caller's buffer never reach
        /// the decoder.
        /// </summary>
        byte[] m_rawPayload = null;
        
        /// <summary>
        /// Filled once during construction by the decoder and stays empty for types that carry no
        /// arguments.
        /// </summary>
        List<object> m_commandArgs = null;

        /// <summary>
        /// Takes the whole buffer; a null payload throws here when Length is read, before the type
        /// check runs.
        /// </summary>
        public Command(PpCommand commandType, byte[] payload)
            : this(commandType, payload, 0, payload.Length)
        { }

        public Command(PpCommand commandType, byte[] payload, int length)
            : this(commandType, payload, 0, length)
        { }

        /// <summary>
        /// start and length must lie inside payload or Array.Copy throws; for example start 4 with
        /// length 10 needs a buffer of at least 14 bytes.
        /// </summary>
        public Command(PpCommand commandType, byte[] payload, int start, int length)
        {
            // Rejected before anything is copied or parsed, so no half-built command is returned.
            if (PpCommand.INVALID == commandType) throw new PpCommandParserException("Invalid Command Type");
            m_commandID = commandType;

            m_rawPayload = new byte[length];
            Array.Copy(payload, start, m_rawPayload, 0, length);

            this.m_commandArgs = new List<object>();
            // Must run after the copy and the list creation, since each decoder reads m_rawPayload
            // and appends to m_commandArgs.
            ParseCommandArgs();
        }

        private void ParseCommandArgs()
        {
            // Every type that can arrive needs a case here; a type not listed falls to default and
            // makes construction throw.
            switch (m_commandID)
            {
                case PpCommand.SEND_INITSESSION:
                    CommandDecoder.Dec_SEND_INITSESSION(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_ITEM:
                    CommandDecoder.Dec_SEND_ITEM(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_LIST:
                    CommandDecoder.Dec_SEND_LIST(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_INFO:
                    CommandDecoder.Dec_SEND_INFO(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_PROFILE_INFO:
                    CommandDecoder.Dec_SEND_PROFILE_INFO(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_PROFILE:
                    CommandDecoder.Dec_SEND_PROFILE(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_CLEAN_PROFILE:
                    CommandDecoder.Dec_SEND_CLEAN_PROFILE(ref m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.REQ_PROFILE:
                    CommandDecoder.Dec_REQ_PROFILE(ref this.m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.REQ_CLEAN_PROFILE:
                    CommandDecoder.Dec_REQ_CLEAN_PROFILE(ref m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_REG_PROFILE_LISTENER:
                    CommandDecoder.Dec_SEND_REG_PROFILE_LISTENER(ref m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.REQ_PROFILE_INFO:
                    CommandDecoder.Dec_REQ_PROFILE_INFO(ref this.m_commandArgs, m_rawPayload);
                    break;

                case PpCommand.SEND_URI:
                    CommandDecoder.Dec_SEND_URI(ref m_commandArgs, m_rawPayload);
                    break;

                case PpCommand.SEND_SERVICE_URI:
                    CommandDecoder.Dec_SEND_SERVICE_URI(ref m_commandArgs, m_rawPayload);
                    break;
                case PpCommand.SEND_MSG:
                    CommandDecoder.Dec_SEND_MSG(ref m_commandArgs, m_rawPayload);
                    break;

                case PpCommand.REQ_CLIENT_INFO:
                    CommandDecoder.Dec_REQ_CLIENT_INFO(ref m_commandArgs, m_rawPayload);
                    break;

                case PpCommand.SEND_CLIENT_INFO:
                    CommandDecoder.Dec_SEND_CLIENT_INFO(ref m_commandArgs, m_rawPayload);
                    break;

                case PpCommand.SEND_RELAY:
                    CommandDecoder.Dec_SEND_RELAY(ref m_commandArgs, m_rawPayload);
                    break;

                // These types need no payload decoding, so their argument list stays empty and
                // ArgCount is 0.
                case PpCommand.SEND_INITSESSION_ACK:
                case PpCommand.SEND_METADATA:
                case PpCommand.SEND_END_SESSION:
                case PpCommand.SEND_DONE:
                    break;

                case PpCommand.INVALID:
                    throw new PpCommandParserException("Command of type \"INVALID\" cannot be parsed.");
                default:
                    throw new PpCommandParserException("Command of type \"" + m_commandID.ToString() + "\" cannot be parsed.");

            }

        }

        public override string ToString()
        {
            // Two tabs separate the type name from the argument text.
            string str = PpConverter.PpCommand2String(m_commandID) + "\t\t";
            switch (m_commandID)
            {
                case PpCommand.SEND_INITSESSION:
                    // Arguments are formatted only when the decoder produced exactly three, in the
                    // order Guid, profiling mode, string; otherwise only the name is returned.
                    if (m_commandArgs.Count == 3)
                    {
                        str += ((Guid)m_commandArgs[0]).ToString() + "; " + ((PpProfilingMode)m_commandArgs[1]).ToString() + "; " + (string)m_commandArgs[2];
                        
                    }
                    break;

                case PpCommand.SEND_INITSESSION_ACK:
                case PpCommand.SEND_LIST:
                case PpCommand.SEND_ITEM:
                case PpCommand.SEND_INFO:
                    // Each argument is cast to string, so a non-string argument throws
                    // InvalidCastException; arguments "a" and "b" render as "a; b; " with a
                    // trailing separator.
                    for (int i = 0; (i < m_commandArgs.Count); )
                    {
                        str += ((string)m_commandArgs[i]) + "; ";
                        ++i;
                    }
                    break;

                case PpCommand.INVALID:
                    break;
            }

            return str;
        }

        public PpCommand CommandType
        {
            get
            {
                return this.m_commandID;
            }
        }
        /// <summary>
        /// Returns the live list, not a copy, so changes made by callers alter this command.
        /// </summary>
        public List<object> Args
        {
            get
            {
                return this.m_commandArgs;
            }
        }
        public int ArgCount
        {
            get
            {
                return this.m_commandArgs.Count;
            }
        }
    }
}
