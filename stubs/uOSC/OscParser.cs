// Replacement for the uOSC Unity package (not available): OSC 1.0 packet decoding.
// A packet is a message (address, ",tags", arguments; every part padded to 4 bytes, numbers
// big-endian) or a bundle ("#bundle", an 8-byte time tag, then int32-size-prefixed elements).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace uOSC
{
    internal static class OscParser
    {
        const int MaxBundleDepth = 16;

        // Appends every message in the packet (bundles flattened in order); throws FormatException on a
        // malformed packet.
        public static void Parse(byte[] data, int offset, int length, List<Message> output) => ParsePacket(data, offset, offset + length, output, 0);

        static void ParsePacket(byte[] data, int pos, int end, List<Message> output, int depth)
        {
            if (end - pos >= 8 && data[pos] == (byte)'#')
            {
                if (ReadString(data, ref pos, end) != "#bundle") throw new FormatException("Not an OSC bundle.");
                if (depth >= MaxBundleDepth) throw new FormatException("OSC bundles nested too deep.");
                Need(pos, 8, end);
                pos += 8; // time tag: messages are handed on at once
                while (pos < end)
                {
                    int size = ReadInt32(data, ref pos, end);
                    if (size < 0 || size > end - pos) throw new FormatException("Bad OSC bundle element size.");
                    ParsePacket(data, pos, pos + size, output, depth + 1);
                    pos += size;
                }
                return;
            }

            string address = ReadString(data, ref pos, end);
            if (!address.StartsWith("/")) throw new FormatException("OSC address must start with '/'.");
            var values = new List<object>();
            if (pos < end)
            {
                string tags = ReadString(data, ref pos, end);
                if (!tags.StartsWith(",")) throw new FormatException("OSC type tags must start with ','.");
                for (int i = 1; i < tags.Length; i++)
                    switch (tags[i])
                    {
                        case 'i': values.Add(ReadInt32(data, ref pos, end)); break;
                        case 'f': values.Add(BitConverter.Int32BitsToSingle(ReadInt32(data, ref pos, end))); break;
                        case 'h': values.Add(ReadInt64(data, ref pos, end)); break;
                        case 't': values.Add(ReadInt64(data, ref pos, end)); break;
                        case 'd': values.Add(BitConverter.Int64BitsToDouble(ReadInt64(data, ref pos, end))); break;
                        case 's':
                        case 'S': values.Add(ReadString(data, ref pos, end)); break;
                        case 'c': values.Add((char)ReadInt32(data, ref pos, end)); break;
                        case 'r':
                        case 'm': values.Add((uint)ReadInt32(data, ref pos, end)); break;
                        case 'b':
                            int n = ReadInt32(data, ref pos, end);
                            if (n < 0) throw new FormatException("Bad OSC blob size.");
                            Need(pos, n, end);
                            values.Add(data.AsSpan(pos, n).ToArray());
                            pos += Pad4(n);
                            break;
                        case 'T': values.Add(true); break;
                        case 'F': values.Add(false); break;
                        case 'N': values.Add(null); break;
                        case 'I':
                        case '[':
                        case ']': break; // impulse carries no value; arrays are read flat
                        default: throw new FormatException("Unknown OSC type tag '" + tags[i] + "'.");
                    }
            }
            output.Add(new Message(address, values.ToArray()));
        }

        static int Pad4(int n) => (n + 3) & ~3;

        static void Need(int pos, int count, int end)
        {
            if (count > end - pos) throw new FormatException("OSC packet is truncated.");
        }

        static int ReadInt32(byte[] data, ref int pos, int end)
        {
            Need(pos, 4, end);
            int v = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos, 4));
            pos += 4;
            return v;
        }

        static long ReadInt64(byte[] data, ref int pos, int end)
        {
            Need(pos, 8, end);
            long v = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(pos, 8));
            pos += 8;
            return v;
        }

        static string ReadString(byte[] data, ref int pos, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, pos, end - pos);
            if (zero < 0) throw new FormatException("OSC string is not terminated.");
            string s = Encoding.UTF8.GetString(data, pos, zero - pos);
            pos += Pad4(zero - pos + 1);
            if (pos > end) pos = end;
            return s;
        }
    }
}
