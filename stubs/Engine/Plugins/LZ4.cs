// Stand-in for the LZ4 plugin (class LZ4): chunks are raw LZ4 blocks followed by a 4-byte
// little-endian decoded size. decompressBuffer hands on to K4os.Compression.LZ4. The native form
// LZ4DecompressBuffer works as LZ4's "fast" decoder: it is told the decoded size, not the
// compressed one, so it decodes the block (the LZ4 block format: tokens, literals, matches)
// until exactly that many bytes are written and answers the count of compressed bytes it read,
// or a negative value, -(position of the fault) - 1, when the block is corrupt.
using System;
using System.Runtime.InteropServices;
using K4os.Compression.LZ4;

public static class LZ4
{
    /// <summary>
    /// Decodes a whole chunk into a new array of the decoded size: the footer's, else customLength.
    /// False when the block does not decode to exactly that size.
    /// </summary>
    public static bool decompressBuffer(byte[] inBuffer, ref byte[] outBuffer, bool useFooter = true, int customLength = 0)
    {
        int compressed = useFooter ? inBuffer.Length - 4 : inBuffer.Length;
        if (compressed < 0) return false;
        int size = useFooter ? BitConverter.ToInt32(inBuffer, compressed) : customLength;
        if (size < 0) return false;
        byte[] result = new byte[size];
        if (LZ4Codec.Decode(inBuffer, 0, compressed, result, 0, size) != size) return false;
        outBuffer = result;
        return true;
    }

    /// <summary>
    /// Decodes the block at the start of buffer into outbuffer from offset on, until bufferLength
    /// bytes are written; answers the compressed bytes read, or a negative value on a corrupt block
    /// (what fits of the output is written even then).
    /// </summary>
    public static int LZ4DecompressBuffer(GCHandle buffer, GCHandle outbuffer, int bufferLength, int offset)
    {
        byte[] src = (byte[])buffer.Target;
        byte[] dst = (byte[])outbuffer.Target;
        int ip = 0, op = offset, end = offset + bufferLength;
        if (bufferLength < 0 || offset < 0 || end > dst.Length) return -1;
        while (true)
        {
            if (ip >= src.Length) return -ip - 1;
            int token = src[ip++];
            int len = token >> 4;
            if (len == 15 && !MoreLength(src, ref ip, ref len)) return -ip - 1;
            if (len > src.Length - ip) return -ip - 1;
            if (len >= end - op)
            {
                int room = end - op;
                Buffer.BlockCopy(src, ip, dst, op, room);
                return len == room ? ip + len : -ip - 1;
            }
            Buffer.BlockCopy(src, ip, dst, op, len);
            ip += len;
            op += len;

            if (ip + 2 > src.Length) return -ip - 1;
            int distance = src[ip] | src[ip + 1] << 8;
            ip += 2;
            if (distance == 0 || op - distance < offset) return -ip - 1;
            int matchLength = token & 15;
            if (matchLength == 15 && !MoreLength(src, ref ip, ref matchLength)) return -ip - 1;
            matchLength += 4;
            bool fits = matchLength <= end - op;
            int stop = fits ? op + matchLength : end;
            for (; op < stop; op++) dst[op] = dst[op - distance];
            if (!fits) return -ip - 1;
        }
    }

    /// <summary>A length of 15 goes on in the following bytes, each added, until one is not 255.</summary>
    static bool MoreLength(byte[] src, ref int ip, ref int len)
    {
        int b;
        do
        {
            if (ip >= src.Length) return false;
            b = src[ip++];
            len += b;
        } while (b == 255);
        return true;
    }
}
