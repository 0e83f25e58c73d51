/*
 * Buffers bytes arriving from one device, cuts them into framed commands and queues them, and
 * sends outgoing frames back over the same device. AddRawData appends to m_rawData and removes
 * every complete header-plus-payload frame, keeping a partial frame for the next call. Callers
 * then drain the queue with GetNextCommand. Errors and warnings collect in m_messages until
 * SendErrors encodes each one as a SEND_MSG frame, sends it and raises OnCommandSent.
 * Profiling-session commands go to the ClientProfileCreator built with this client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ambiNET;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// One connected device: cuts its bytes into commands, sends streams to it and collects its errors.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Bytes received but not yet turned into commands; a frame whose payload has not fully
        /// arrived stays here across calls.
        /// </summary>
        private List<byte> m_rawData = new List<byte>();
        private Queue<Command> m_commands = new Queue<Command>();
        private List<string> m_messages = new List<string>();
        private ClientProfileCreator m_profileCreator;

        public event CommandSentHandler OnCommandSent;

        public Client(int id, Device device)
        {
            ID = id;
            Device = device;
            // The name starts as the device's text and the GUID as empty.
            ClientInfo = new ClientInfo(device.ToString(), Guid.Empty);
            m_profileCreator = new ClientProfileCreator(this);
        }

        public int ID { get; private set; }
        public Device Device { get; private set; }
        public ClientInfo ClientInfo { get; private set; }

        /// <summary>Sends the whole stream from its start; returns the bytes sent.</summary>
        public int SendData(Stream stream)
        {
            byte[] data = new byte[stream.Length];
            // Rewinds first so the whole frame is sent even after the stream was written or read
            // to its end.
            stream.Position = 0;
            stream.Read(data, 0, data.Length);
            return Device.Send(data);
        }

        /// <summary>Buffers the bytes and cuts every whole frame into a command; returns how many commands wait.</summary>
        public int AddRawData(byte[] data, int start, int count)
        {
            for (int i = start; i < start + count; i++)
                m_rawData.Add(data[i]);
            try
            {
                // Works on an array copy so ReadHeader can index the buffer; offset marks the
                // start of the next unread frame.
                byte[] raw = m_rawData.ToArray();
                int offset = 0;
                PpCommand commandType;
                int payloadLength;
                // Stops at the first incomplete header or at a payload that has not fully arrived;
                // e.g. if a header announces 20 payload bytes but only 15 follow it, the loop ends
                // and those bytes wait.
                while (PpProtocolCodec.ReadHeader(raw, offset, raw.Length - offset, out commandType, out payloadLength)
                    && raw.Length - offset - PpProtocolCodec.HeaderLength >= payloadLength)
                {
                    m_commands.Enqueue(new Command(commandType, raw, offset + PpProtocolCodec.HeaderLength, payloadLength));
                    offset += PpProtocolCodec.HeaderLength + payloadLength;
                }
                // Drops only the consumed frames; what remains is the start of a frame that is not
                // yet complete.
                m_rawData.RemoveRange(0, offset);
            }
            catch (PpCommandParserException)
            {
                // Commands already queued in this call stay queued; the buffered bytes, which can
                // no longer be framed, are dropped before the exception goes to the caller.
                m_rawData.Clear();
                throw;
            }
            return m_commands.Count;
        }

        public Command GetNextCommand()
        {
            // Returns null instead of throwing when no command waits.
            return m_commands.Count > 0 ? m_commands.Dequeue() : null;
        }

        public void AddError(string error)
        {
            m_messages.Add("Error: " + error);
        }

        public void AddError(string[] errors)
        {
            foreach (string error in errors)
                AddError(error);
        }

        public void AddWarning(string warning)
        {
            m_messages.Add("Warning: " + warning);
        }

        public void AddWarning(string[] warnings)
        {
            foreach (string warning in warnings)
                AddWarning(warning);
        }

        /// <summary>Sends the collected errors and warnings as SEND_MSG commands and clears them.</summary>
        public void SendErrors()
        {
            // Enc_SEND_MSG replaces the stream with a new frame on each pass, so the null start
            // value is never sent.
            Stream stream = null;
            foreach (string message in m_messages)
            {
                CommandEncoder.Enc_SEND_MSG(ref stream, message);
                SendData(stream);
                if (OnCommandSent != null)
                    OnCommandSent(this, PpCommand.SEND_MSG, this);
            }
            // Cleared only after the loop, so if a send throws, the messages are kept for a later
            // call.
            m_messages.Clear();
        }

        public bool ProcessProfilingSessionCommand(Client client, Command command)
        {
            return m_profileCreator.ProcessCommand(client, command);
        }

        public void Disconnect()
        {
            Device.Disconnect();
        }

        public override string ToString()
        {
            return "#" + ID + " " + ClientInfo;
        }
    }
}
