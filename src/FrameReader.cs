/*
 * Fills a shared frame cache file with uncompressed per-part image data for a sequence of
 * animation frames, running as a ThreadedJob. For each frame, every part's active tab supplies a
 * compressed chunk whose byte range is read from FileStream into inBufferDecompress, inflated by
 * RAMBuffer.decompressBufferFixed into outBufferDecompress, and written to mainFramesFileStream.
 * ReadFrame appends parts in dictionary order at the stream's current position, while EWriteFrame
 * writes one part of one frame at an offset it computes itself. Both reuse the same two buffers,
 * so calls must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Assertions;
using UnityEngine;
using DG.Tweening;
public class FrameReader : ThreadedJob
{
    public GameData gameData;
    public FileStream FileStream;
    public FileStream mainFramesFileStream;
    public int numFrame;

    public System.Collections.Generic.Dictionary<int, byte[]> memoryBuffers;


    /// <summary>
    /// Scratch buffers shared by every read: the input must fit the largest compressed chunk and
    /// the output at least imageWidth*imageHeight*4 bytes of any part.
    /// </summary>
    public byte[] inBufferDecompress;
    public byte[] outBufferDecompress;



    public System.Collections.Generic.Dictionary<Part, RAMBuffer.PartToUpdate> partsNeedUpdate = new System.Collections.Generic.Dictionary<Part, RAMBuffer.PartToUpdate>();
    public List<Part> partsNeedUpdateKeys = new List<Part>();



    public Vector3[] InData;

    public Vector3[] OutData;

    protected override void ThreadFunction()
    {
        Debug.Assert(this.FileStream != null, "You need to set a file name!");
        // Frames are processed in order 0 to numFrame-1; each frame's data lands right after the
        // previous one because ReadFrame only moves the output stream forward.
        for (int i = 0; i < numFrame; i++)
        {
            // The m_Handle lock is held for one whole frame, so other code that locks the same
            // object cannot run in the middle of that frame's writes.
            lock (m_Handle)
            {
                ReadFrame(i);
            }
        }
    }

    protected override void OnFinished()
    {
        // This is executed by the Unity main thread when the job is finished
    }


    /// <summary>
    /// Returns 1 when the part was written or skipped, and 0 only when decompression reports -101,
    /// in which case nothing is written.
    /// </summary>
    int EWriteFrame(int frameId, Part part)
    {
        int framesize = 2048;
        // Offset of the part inside one frame: qOffset rows of 2048 entries plus rOffset entries,
        // at 4 bytes each; qOffset 1 and rOffset 10 give (2048+10)*4 = 8232.
        int partOffset = (part.qOffset * framesize + part.rOffset) * 4;
        long pos;
        if (part.tabs.Count > 0)
        {
            // Modulo keeps an out-of-range activeTabIndex inside the tab list, for example index 5
            // with 3 tabs selects tab 2.
            int tabIndex = part.activeTabIndex % part.tabs.Count;
            Tab tab = part.tabs[tabIndex];

            if (string.IsNullOrEmpty(tab.image.partBaseImage))
            {
            }
            else if (tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0)
            {
            }
            else
            {
                if (tab.image.partBaseImage == "tmp_Nada.")
                {
                    // The zero-filled buffer is allocated once per part and kept on the Part, so
                    // later frames reuse it without allocating again.
                    if (part.dbbzDataZero == null)
                    {
                        var bufferDataSize = part.imageHeight * part.imageWidth * 4;
                        part.dbbzDataZero = new byte[bufferDataSize];
                    }

                    pos = partOffset + (frameId) * RAMBuffer.frame_Size;
                    mainFramesFileStream.Seek(pos, SeekOrigin.Begin);
                    mainFramesFileStream.Write(part.dbbzDataZero, 0, part.dbbzDataZero.Length);
                }
                else
                {

                    // Chunk length comes from the tab's per-frame start and end offsets in the
                    // source file.
                    int size = tab.image.endDataFile[frameId] - tab.image.startDataFile[frameId];
                    byte[] chunkData = inBufferDecompress;
                    FileStream.Seek(tab.image.startDataFile[frameId], SeekOrigin.Begin);
                    FileStream.Read(chunkData, 0, size);

                    int incountData = part.imageHeight * part.imageWidth * 4;

                    // The expected output size is the part's full RGBA size, width*height*4 bytes.
                    int result = RAMBuffer.decompressBufferFixed(chunkData, size, ref outBufferDecompress, incountData);
                    if (result != -101)
                    {

                        long pos1 = partOffset + (frameId) * RAMBuffer.frame_Size;

                        mainFramesFileStream.Seek(pos1, SeekOrigin.Begin);
                        mainFramesFileStream.Write(outBufferDecompress, 0, incountData);

                    }
                    else
                    {
                        return 0;
                    }


                }
            }
        }
        return 1;

    }



    /// <summary>
    /// Writes every drawable part of frame i one after another at the current output position, so
    /// the cache layout follows the key order of gameData.parts.
    /// </summary>
    void ReadFrame(int i)
    {
        foreach (string keyPart in gameData.parts.Keys)
        {
            Part part = gameData.parts[keyPart];
            if (part.tabs.Count > 0)
            {
                Tab tab = part.tabs[(part.activeTabIndex % part.tabs.Count)];

                if (string.IsNullOrEmpty(tab.image.partBaseImage))
                {
                    // Parts with no base image write nothing but keep their place in the frame, and
                    // parts named "tmp_Nada." whose width and height are both zero have none.
                    mainFramesFileStream.Seek(part.imageHeight * part.imageWidth * 4, SeekOrigin.Current);
                    continue;
                }
                else if (tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0)
                {
                    continue;
                }
                else
                {
                    if (tab.image.partBaseImage == "tmp_Nada.")
                    {
                        if (part.dbbzDataZero == null)
                        {
                            var bufferDataSize = part.imageHeight * part.imageWidth * 4;
                            part.dbbzDataZero = new byte[bufferDataSize];

                        }
                        // A "tmp_Nada." part with a nonzero size writes zeros instead of reading
                        // the source file.
                        mainFramesFileStream.Write(part.dbbzDataZero, 0, part.dbbzDataZero.Length);
                    }
                    else
                    {

                        int size = tab.image.endDataFile[i] - tab.image.startDataFile[i];
                        byte[] chunkData = inBufferDecompress;
                        FileStream.Seek(tab.image.startDataFile[i], SeekOrigin.Begin);
                        FileStream.Read(chunkData, 0, size);

                        int incountData = part.imageHeight * part.imageWidth * 4;

                        int result = RAMBuffer.decompressBufferFixed(chunkData, size, ref outBufferDecompress, incountData);
                        if (result != -101)
                        {
                            mainFramesFileStream.Write(outBufferDecompress, 0, incountData);

                        }
                        else
                        {
                            // A failed chunk is logged and its place skipped, so every later part of
                            // the frame still lands at its usual position.
                            Debug.Log("Could not decompress buffer");
                            mainFramesFileStream.Seek(incountData, SeekOrigin.Current);
                        }
                    }
                }

            }
        }
    }
}
