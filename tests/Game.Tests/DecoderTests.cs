using System;
using System.IO;
using System.Linq;
using Host;
using K4os.Compression.LZ4;
using Rallavio;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The frame decoders of RAMBuffer and RamBufferRTC on chunks as the model archives hold them:
    /// a raw LZ4 block followed by its decoded size, 4 bytes little-endian.
    /// </summary>
    public class DecoderTests : TestScene
    {
        /// <summary>
        /// 4000 bytes in which each value repeats seven times in a row, so LZ4 finds matches
        /// without the data being one value. 4000 is also the decoded size written into the footers
        /// below.
        /// </summary>
        static readonly byte[] Pixels = Enumerable.Range(0, 4000).Select(i => (byte)(i / 7 % 251)).ToArray();

        /// <summary>The chunk in a buffer with room to spare after it, as the file reads leave it.</summary>
        static byte[] Chunk(byte[] data, int footerSize, out int length)
        {
            // The footer is taken as an argument rather than from data.Length, though every call
            // here passes the real size.
            byte[] block = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
            int blockLength = LZ4Codec.Encode(data, 0, data.Length, block, 0, block.Length);
            // The 64 spare bytes stand for whatever follows the chunk in a file read. The chunk's
            // end is the returned length, blockLength + 4, not buffer.Length.
            byte[] buffer = new byte[blockLength + 4 + 64];
            Array.Copy(block, buffer, blockLength);
            BitConverter.GetBytes(footerSize).CopyTo(buffer, blockLength);
            length = blockLength + 4;
            return buffer;
        }

        [Fact]
        public void RAMBufferDecodesAGoodChunkAndRejectsAnOversizedOrCorruptOne()
        {
            // The good chunk decodes to all 4000 bytes, and the returned count equals them.
            byte[] chunk = Chunk(Pixels, Pixels.Length, out int length);
            byte[] outBuffer = new byte[Pixels.Length];
            Assert.Equal(Pixels.Length, RAMBuffer.decompressBufferFixed(chunk, length, ref outBuffer, Pixels.Length));
            Assert.Equal(Pixels, outBuffer);

            // A buffer 100 bytes short of the decoded 4000: the call returns -101 and writes
            // nothing, so small stays all zero.
            byte[] small = new byte[Pixels.Length - 100];
            Assert.Equal(-101, RAMBuffer.decompressBufferFixed(chunk, length, ref small, small.Length));
            Assert.All(small, b => Assert.Equal(0, b));

            // Every LZ4 byte is set to 0xFF and the footer is left intact, so the block no longer
            // decodes and the call refuses it.
            for (int i = 0; i < length - 4; i++) chunk[i] = 0xFF;
            Assert.Equal(-101, RAMBuffer.decompressBufferFixed(chunk, length, ref outBuffer, Pixels.Length));
        }

        [Fact]
        public void RamBufferRTCDecodesIntoThePartRegionAndClampsAnOversizedChunkWhenUnsafe()
        {
            // The part fills frame[500..3500) of a 5000-byte frame. The bytes before and after
            // keep 0xAA, which shows that only the part's region is written.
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
            // Pixels decodes to 4000 bytes, 1000 more than the 3000-byte region. With the extra
            // false argument the call returns 3000 instead of -101, and frame[3500..] keeps its
            // 0xAA.
            chunk = Chunk(Pixels, Pixels.Length, out length);
            Assert.Equal(-101, RamBufferRTC.decompressBufferFixed(chunk, length, ref frame, region, offset));
            Assert.Equal(region, RamBufferRTC.decompressBufferFixed(chunk, length, ref frame, region, offset, false));
            Assert.All(frame.Skip(offset + region), b => Assert.Equal(0xAA, b));
        }

        /// <summary>A drawable part of one tab whose frames read these ranges of the data file.</summary>
        static Part Part(string name, int side, params (int start, int end)[] frames)
        {
            // The part gets one tab whose base image is name_0, with one startDataFile/endDataFile
            // pair per frame, in frame order.
            Part part = new Part { name = name, imageWidth = side, imageHeight = side };
            part.tabs.Add(new Tab());
            part.tabs[0].image.partBaseImage = name + "_0";
            foreach ((int start, int end) in frames)
            {
                part.tabs[0].image.startDataFile.Add(start);
                part.tabs[0].image.endDataFile.Add(end);
            }
            return part;
        }

        static T FrameBuffer<T>() where T : Component
        {
            // Sets App's static item and save data. It then adds the buffer type T and a GPUBuffer
            // to one new GameObject and stores that GPUBuffer in T's gpuBuffer field.
            App.itemData = new IAPItemData { model = "10-001" };
            App.CurrentSaveData = new SlotSaveData();
            GameObject go = new GameObject();
            return go.AddComponent<T>().Set("gpuBuffer", go.AddComponent<GPUBuffer>());
        }

        [Fact]
        public void RamBufferRTCHoldsEveryFrameOfAModelLargerThanItsReservedMemory()
        {
            // 1200x1200 pixels: the 15 frames take 86 MB, more than the 75 MB reserved for a model.
            byte[] pixels = Enumerable.Range(0, 1200 * 1200 * 4).Select(i => (byte)(i % 251)).ToArray();
            // Each frame is 1200 * 1200 * 4 = 5,760,000 bytes, so fifteen make 86,400,000. All
            // fifteen frames point at the same single chunk, 0 to length, so the file holds one
            // frame's data.
            App.rallavioPathFS = Path.Combine(DataDir, "model.rallavio");
            File.WriteAllBytes(App.rallavioPathFS, Chunk(pixels, pixels.Length, out int length));
            GameData model = new GameData();
            model.parts["Body"] = Part("Body", 1200, Enumerable.Repeat((0, length), 15).ToArray());
            RamBufferRTC ram = FrameBuffer<RamBufferRTC>();
            ram.Init(model, 15, 1, 2048);
            // Frame 14, the last, must sit at 14 * 5,760,000 = 80,640,000 in outBufferDecompress.
            // So the buffer has to hold all fifteen frames, not a share of them.
            ram.WriteFrame(14);
            byte[] frames = (byte[])ram.Get("outBufferDecompress");
            Assert.True(frames.Length >= 15 * pixels.Length && frames.AsSpan(14 * pixels.Length, pixels.Length).SequenceEqual(pixels));
        }

        [Fact]
        public void RAMBufferKeepsEachPartsPlaceInItsFramesFileAndOpensItAgain()
        {
            // Two parts of 10x10; the body's first frame is corrupt.
            byte[] body = Pixels.Take(400).ToArray(), head = Pixels.Skip(400).Take(400).ToArray();
            // Each 10x10 RGBA32 frame is 400 bytes. The file is laid out as the good body chunk,
            // then the same chunk with its LZ4 bytes set to 0xFF, then the head chunk. So the
            // second chunk starts at bodyLength and the third at 2 * bodyLength.
            byte[] good = Chunk(body, 400, out int bodyLength).Take(bodyLength).ToArray();
            byte[] bad = good.Select((b, i) => i < bodyLength - 4 ? (byte)0xFF : b).ToArray();
            byte[] data = good.Concat(bad).Concat(Chunk(head, 400, out int headLength).Take(headLength)).ToArray();
            FileUtils.DataFile = "model.rallavio";
            File.WriteAllBytes(FileUtils.PersistentDataPathFS + FileUtils.DataFile, data);
            GameData model = new GameData();
            // Body's frame 0 reads the corrupt chunk and its frame 1 the good one; both Head
            // frames read the head chunk.
            model.parts["Body"] = Part("Body", 10, (bodyLength, 2 * bodyLength), (0, bodyLength));
            model.parts["Head"] = Part("Head", 10, (2 * bodyLength, data.Length), (2 * bodyLength, data.Length));
            RAMBuffer ram = FrameBuffer<RAMBuffer>();
            // Init runs twice, and each time the frame reader must finish. The second run checks
            // that the frames file can be opened again after the first.
            for (int i = 0; i < 2; i++)
            {
                ram.Init(model, 2, 1, 16);
                Assert.True(RunUntil(() => ram.Get("frameReader") == null));
            }
            // Reading every frame of Head gives two 400-byte frames, so the option frames file is
            // 800 bytes long.
            ram.ReadAllPartFrames(model.parts["Head"]);
            Assert.Equal(800, ((FileStream)ram.Get("optionFramesFileStream")).Length);

            UnityEngine.Object.DestroyImmediate(ram.gameObject);
            // The .main file is read back after the buffer is destroyed. It holds frame 0 then
            // frame 1, each with Body then Head at 400 bytes apiece. Body's corrupt frame 0 is not
            // checked, hence the Skip(400); after it come Head 0, Body 1 and Head 1.
            byte[] frames = File.ReadAllBytes(FileUtils.PersistentDataPathFS + FileUtils.DataFile + ".main");
            Assert.Equal(head.Concat(body).Concat(head), frames.Skip(400));
        }
    }
}
