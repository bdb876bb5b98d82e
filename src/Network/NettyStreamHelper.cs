/*
 * Reads and writes the wire primitives IrcTcpClient uses: 7-bit variable-length integers and
 * strings or byte arrays prefixed with one. Readers throw on end of stream or an oversized length.
 */
using System;
using System.IO;
using System.Text;

namespace TorbeFen.Network;

public static class NettyStreamHelper
{
    /// <summary>
    /// Seven bits per byte, lowest first, with the high bit set when more follow; 300 becomes 0xAC
    /// 0x02. Negative values, cast to uint, always take five bytes.
    /// </summary>
    public static void WriteVarInt(Stream stream, int value)
    {
        uint v = (uint)value;
        while ((v & ~0x7Fu) != 0)
        {
            stream.WriteByte((byte)((v & 0x7F) | 0x80));
            v >>= 7;
        }
        stream.WriteByte((byte)v);
    }

    public static int ReadVarInt(Stream stream)
    {
        int result = 0;
        int shift = 0;
        // At most five bytes (shifts 0 to 28); a fifth byte that still has its high bit set
        // reaches shift 35 and throws.
        while (shift < 35)
        {
            int b = stream.ReadByte();
            if (b == -1) throw new EndOfStreamException();
            byte val = (byte)b;
            result |= (val & 0x7F) << shift;
            if ((val & 0x80) == 0) break;
            shift += 7;
        }
        if (shift >= 35) throw new Exception("VarInt too big");
        return result;
    }

    public static void WriteUtf(Stream stream, string str)
    {
        var bytes = Encoding.UTF8.GetBytes(str);
        WriteVarInt(stream, bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }

    public static string ReadUtf(Stream stream)
    {
        int len = ReadVarInt(stream);
        // Caps string length at 131,068 bytes; a negative length can come from a five-byte VarInt.
        if (len < 0 || len > 32767 * 4) throw new Exception("String too big");
        var bytes = new byte[len];
        int offset = 0;
        while (offset < len)
        {
            // Loops because Stream.Read may return fewer bytes than asked.
            int read = stream.Read(bytes, offset, len - offset);
            if (read <= 0) throw new EndOfStreamException();
            offset += read;
        }
        return Encoding.UTF8.GetString(bytes);
    }

    public static void WriteByteArray(Stream stream, byte[] array)
    {
        WriteVarInt(stream, array.Length);
        stream.Write(array, 0, array.Length);
    }

    public static byte[] ReadByteArray(Stream stream)
    {
        int len = ReadVarInt(stream);
        // Caps arrays at 1 MiB before allocating.
        if (len < 0 || len > 1024 * 1024) throw new Exception("Byte array too big");
        var bytes = new byte[len];
        int offset = 0;
        while (offset < len)
        {
            int read = stream.Read(bytes, offset, len - offset);
            if (read <= 0) throw new EndOfStreamException();
            offset += read;
        }
        return bytes;
    }
}
