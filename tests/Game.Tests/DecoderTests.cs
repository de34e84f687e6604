using System;
using System.Linq;
using K4os.Compression.LZ4;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The frame decoders of RAMBuffer and RamBufferRTC on chunks as the model archives hold them:
    /// a raw LZ4 block followed by its decoded size, 4 bytes little-endian.
    /// </summary>
    public class DecoderTests
    {
        static readonly byte[] Pixels = Enumerable.Range(0, 4000).Select(i => (byte)(i / 7 % 251)).ToArray();

        /// <summary>The chunk in a buffer with room to spare after it, as the file reads leave it.</summary>
        static byte[] Chunk(byte[] data, int footerSize, out int length)
        {
            byte[] block = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
            int blockLength = LZ4Codec.Encode(data, 0, data.Length, block, 0, block.Length);
            byte[] buffer = new byte[blockLength + 4 + 64];
            Array.Copy(block, buffer, blockLength);
            BitConverter.GetBytes(footerSize).CopyTo(buffer, blockLength);
            length = blockLength + 4;
            return buffer;
        }

        [Fact]
        public void RAMBufferDecodesAGoodChunkAndRejectsAnOversizedOrCorruptOne()
        {
            byte[] chunk = Chunk(Pixels, Pixels.Length, out int length);
            byte[] outBuffer = new byte[Pixels.Length];
            Assert.Equal(Pixels.Length, RAMBuffer.decompressBufferFixed(chunk, length, ref outBuffer, Pixels.Length));
            Assert.Equal(Pixels, outBuffer);

            byte[] small = new byte[Pixels.Length - 100];
            Assert.Equal(-101, RAMBuffer.decompressBufferFixed(chunk, length, ref small, small.Length));
            Assert.All(small, b => Assert.Equal(0, b));

            for (int i = 0; i < length - 4; i++) chunk[i] = 0xFF;
            Assert.Equal(-101, RAMBuffer.decompressBufferFixed(chunk, length, ref outBuffer, Pixels.Length));
        }

        [Fact]
        public void RamBufferRTCDecodesIntoThePartRegionAndClampsAnOversizedChunkWhenUnsafe()
        {
            const int offset = 500, region = 3000;
            byte[] frame = Enumerable.Repeat((byte)0xAA, 5000).ToArray();
            byte[] part = Pixels.Take(region).ToArray();
            byte[] chunk = Chunk(part, region, out int length);
            Assert.Equal(region, RamBufferRTC.decompressBufferFixed(chunk, length, ref frame, region, offset));
            Assert.Equal(part, frame.Skip(offset).Take(region));
            Assert.All(frame.Take(offset).Concat(frame.Skip(offset + region)), b => Assert.Equal(0xAA, b));

            // A chunk that decodes to more than the part's region: refused when safe; when unsafe,
            // the size is cut to the region and nothing past it is written.
            frame = Enumerable.Repeat((byte)0xAA, 5000).ToArray();
            chunk = Chunk(Pixels, Pixels.Length, out length);
            Assert.Equal(-101, RamBufferRTC.decompressBufferFixed(chunk, length, ref frame, region, offset));
            Assert.Equal(region, RamBufferRTC.decompressBufferFixed(chunk, length, ref frame, region, offset, false));
            Assert.All(frame.Skip(offset + region), b => Assert.Equal(0xAA, b));
        }
    }
}
