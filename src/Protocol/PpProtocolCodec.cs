/*
 * Builds and parses the protocol's frames. CreateFrame writes a payload through a UTF-8
 * BinaryWriter and then prefixes the header version, the command byte and the payload length.
 * ReadHeader checks those six bytes on the receiving side. The string, string-array, Guid and
 * byte-array helpers come in write/read pairs, so a payload read back in the same order as it was
 * written gives the same values. Every length and count read is checked against the bytes left in
 * the stream, so a corrupt or cut-off payload ends in an exception rather than an oversized
 * allocation.
 */
using System;
using System.IO;
using System.Text;
using PortablePersonality.Service;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// The frame of the protocol and the read/write helpers that the encoder and decoder share.
    /// A frame: header version (1 byte), command (1 byte), payload length (Int32, little-endian), payload.
    /// </summary>
    public static class PpProtocolCodec
    {
        public const string SeperatorForList = ";";
        public const string SeperatorForParents = "/";
        /// <summary>
        /// One version byte, one command byte and a four-byte Int32 length give 6.
        /// </summary>
        public const int HeaderLength = 6;

        /// <summary>Returns a new stream at position 0 holding one whole frame.</summary>
        public static MemoryStream CreateFrame(PpCommand command, Action<BinaryWriter> writePayload)
        {
            MemoryStream payload = new MemoryStream();
            BinaryWriter payloadWriter = new BinaryWriter(payload, Encoding.UTF8);
            writePayload(payloadWriter);
            // The flush comes before payload.Length is read, so bytes still buffered in the writer
            // are counted.
            payloadWriter.Flush();

            MemoryStream frame = new MemoryStream();
            BinaryWriter frameWriter = new BinaryWriter(frame);
            frameWriter.Write(Config.PpProtocolHeaderVersion);
            frameWriter.Write((byte)command);
            // The length goes ahead of the payload so the receiver knows where this frame ends and
            // the next begins.
            frameWriter.Write((int)payload.Length);
            payload.WriteTo(frame);
            frame.Position = 0;
            return frame;
        }

        /// <summary>Reads the header at offset; false while fewer than HeaderLength bytes are there.</summary>
        public static bool ReadHeader(byte[] buffer, int offset, int count, out PpCommand command, out int payloadLength)
        {
            command = PpCommand.INVALID;
            payloadLength = 0;
            // A short buffer is not an error. The caller keeps the bytes and tries again once more
            // have arrived.
            if (count < HeaderLength)
                return false;
            if (buffer[offset] != Config.PpProtocolHeaderVersion)
                throw new PpCommandParserException("Unknown protocol header version " + buffer[offset]);
            command = (PpCommand)buffer[offset + 1];
            // A byte past the last defined command, such as 200, is rejected here.
            if (command == PpCommand.INVALID || !Enum.IsDefined(typeof(PpCommand), command))
                throw new PpCommandParserException("Unknown command " + buffer[offset + 1]);
            payloadLength = BitConverter.ToInt32(buffer, offset + 2);
            // The bytes 255,255,255,255 read as -1 and end here.
            if (payloadLength < 0)
                throw new PpCommandParserException("Negative payload length " + payloadLength);
            return true;
        }

        public static void WriteString(BinaryWriter writer, string value)
        {
            if (value == null)
            {
                // A length of -1 marks null, which keeps null apart from the empty string, written
                // with length 0.
                writer.Write(-1);
                return;
            }
            WriteBytes(writer, Encoding.UTF8.GetBytes(value));
        }

        public static string ReadString(BinaryReader reader)
        {
            byte[] bytes = ReadBytes(reader, true);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        public static void WriteStrings(BinaryWriter writer, string[] values)
        {
            writer.Write(values.Length);
            foreach (string value in values)
                WriteString(writer, value);
        }

        public static string[] ReadStrings(BinaryReader reader)
        {
            // ReadCount bounds the array size before it is allocated.
            string[] values = new string[ReadCount(reader)];
            for (int i = 0; i < values.Length; i++)
                values[i] = ReadString(reader);
            return values;
        }

        public static void WriteGuid(BinaryWriter writer, Guid guid)
        {
            writer.Write(guid.ToByteArray());
        }

        public static Guid ReadGuid(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(16);
            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of
            // throwing, so a short Guid has to be caught here.
            if (bytes.Length != 16)
                throw new EndOfStreamException();
            return new Guid(bytes);
        }

        public static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public static byte[] ReadBytes(BinaryReader reader, bool nullable)
        {
            int length = reader.ReadInt32();
            // -1 means null only when nullable is set. Otherwise it falls through to the
            // negative-length error.
            if (length == -1 && nullable)
                return null;
            if (length < 0)
                throw new PpCommandParserException("Negative length " + length);
            // The check runs before reading, so a claimed length larger than what remains fails
            // without allocating that much.
            if (length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new EndOfStreamException();
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>Reads the count of an array, which cannot be larger than the bytes left.</summary>
        public static int ReadCount(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // Each element takes at least one byte, so a count larger than the remaining bytes
            // cannot be genuine.
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new PpCommandParserException("Invalid count " + count);
            return count;
        }
    }
}
