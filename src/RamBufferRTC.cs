/*
 * Decompresses each part's frame images from the packed data file straight into one large
 * in-memory array, where frame n starts at n times buffersize and each part sits at its own byte
 * offset, and uploads regions of that array through the GPU buffer. InitCoroutine assigns the
 * offsets, marks every frame of every part as pending and grows the buffers when they are too
 * small. WriteFrame decodes the pending parts of a frame into place, and NeedUpdate re-queues
 * every frame of a changed part, so each part and frame is decoded only once until it is queued
 * again.
 */
using UnityEngine;
using System;
using Rallavio;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

// Manages the frames given to the AR system
// Reads and writes the frames in the RAM buffer, then it writes them in the gpu buffer
public class RamBufferRTC : MonoBehaviour {

	[SerializeField] GPUBuffer gpuBuffer;

	GameData gameData;
	FileStream fsRallavio;
	int numFrame;

	// These buffers will be reused continuously to decompress the full frame and the parts of the frame.
	byte[] inBufferDecompress, outBufferDecompress;

    List<int> gpuFrameIds = new List<int>();

    int size_tex;
	int ramReader = 0;
	/// <summary>
	/// Bytes in one frame record, all parts together, and the stride between frames in
	/// outBufferDecompress.
	/// </summary>
	int buffersize = 0;

	Part[] g_parts;

	/// <summary>
	/// Parts with a positive sortOrder, keyed by that value; Add throws if two parts share the same
	/// sortOrder.
	/// </summary>
	Dictionary<int, Part> sortOrderParts;
    bool initialized = false;
    // An event called when a frame is applied to a texture, used to do things not related with this class
    public Action<Texture2D[]> ApplyFrame;
	// A fixed version of LZ4 decompressBuffer
	public static Int32 decompressBufferFixed(byte[] inBuffer, Int32 inBufferLen, ref byte[] outBuffer, Int32 outBufferLen, Int32 outOffset = 0, Boolean safe = true, Boolean useFooter = true, Int32 customLength = 0) {

		GCHandle inGCHandle = GCHandle.Alloc(inBuffer, GCHandleType.Pinned);

		Int32 resultOutBufferLen = 0;
		Int32 inBufferLenZ = inBufferLen;

		if (useFooter == true) {
			inBufferLenZ -= 4; // 4 byte footer
			resultOutBufferLen = BitConverter.ToInt32(inBuffer, inBufferLenZ); // last 4 bytes is resulted size
		} else {
			resultOutBufferLen = customLength;
		}

        // outBufferLen is the part's own size, not the room left in outBuffer after outOffset.
        if (resultOutBufferLen > outBufferLen) { // fallback to unsafe type
            if (safe)
            {
                inGCHandle.Free();
                return -101;
            } else
            {
                resultOutBufferLen = outBufferLen;
            }
		}

		GCHandle outGCHandle = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
		// Callers pass the part's position inside the frame array as outOffset, and it is
		// forwarded to the native call.
		Int32 bytesDecompressed = LZ4.LZ4DecompressBuffer(inGCHandle, outGCHandle, resultOutBufferLen, outOffset);

		inGCHandle.Free();
		outGCHandle.Free();

		if (safe && bytesDecompressed != inBufferLenZ)
        {
            return -101; // corrupted data
        }
            
        return resultOutBufferLen;
        
    }

    bool readyToUse = false;
    public bool CanWrite()
    {
        // Writing needs both the GPU buffer's handoff flag and a completed initialization; Unload
        // clears the second.
        return gpuBuffer.gpuUpdated && readyToUse;
    }

    /// <summary>
    /// After Unload the data file stream is null, so Init must run again before any further writes.
    /// </summary>
    public void Unload(){        
        readyToUse = false;
        gpuBuffer.Unload();
        if (fsRallavio != null) 
        {
            fsRallavio.Dispose();
            fsRallavio = null;
        }
    }

    /// <summary>
    /// Initializes the buffers to write the data
    /// </summary>
    /// <param name="gd"></param>
    /// <param name="nbframe"></param>

    public void Init(GameData gd, int nbframe, int nbgpuframe, int texSize) {
        numFrame = nbframe;
		size_tex = texSize;
		gameData = gd;

        // InitCoroutine is a plain method, so initialization is finished before Init returns.
        InitCoroutine( gd, nbframe, nbgpuframe, texSize);
    }
    

    /// <summary>
    /// Initializes the buffers and opens the file stream
    /// </summary>
    /// <param name="gd"></param>
    /// <param name="nbframe">The number of frames of the animation.</param>
    /// <param name="nbgpuframe">The maximum number of frames in the gpu buffer.</param>
    /// <param name="texSize">The size of the texture, usually gameData.l_width.</param>
    void InitCoroutine(GameData gd, int nbframe, int nbgpuframe, int texSize) {

        gpuFrameIds = new List<int>();

        fsRallavio = File.Open(App.rallavioPathFS, FileMode.Open, FileAccess.Read);

        if (fsRallavio == null)
        {
            Debug.LogError("FILESTREAM NULL");
        }

        List<int> imageWidths = new List<int>();
        List<int> imageHeights = new List<int>();
        g_parts = new Part[gameData.parts.Values.Count];
        gameData.parts.Values.CopyTo(g_parts, 0);
        int countCurrentSize = 0;
        int countMaxSize = 0;
        sortOrderParts = new Dictionary<int, Part>();

        for (int i = 0; i < g_parts.Length; i++) {
                Part p = g_parts[i];

				if (p.sortOrder > 0) {
					sortOrderParts.Add(p.sortOrder, p);
				}

			// Offsets are packed in pixel order as in a texture size_tex wide, and every frame
			// index goes into needUpdates, so the first WriteFrame for each frame decodes all
			// parts.
			if (p.tabs.Count > 0) {
				p.qOffset = countCurrentSize / size_tex;
				p.rOffset = countCurrentSize % size_tex;
				countCurrentSize += p.imageHeight * p.imageWidth;

				if (countMaxSize < p.imageHeight * p.imageWidth * 4) {
					countMaxSize = p.imageHeight * p.imageWidth * 4;
				}

				for (int j = 0; j < numFrame; j++) {
					p.needUpdates.Add(j);
				}

				// Only non-background parts add their sizes to the lists given to the GPU buffer.
				if (!p.IsBackground) {
					imageWidths.Add(p.imageWidth);
					imageHeights.Add(p.imageHeight);
				}
            }
        }

		buffersize = countCurrentSize * 4;

        if (!initialized)
        {
            gpuBuffer.Init(nbgpuframe, texSize, imageWidths, imageHeights);

            for (int i = 0; i < nbgpuframe; i++)
            {
                gpuFrameIds.Add(0);
            }

            // The compressed input buffer is made larger than the biggest decoded part by a fixed
            // extra margin.
            int addedExtraReservedSpace = 4194304;
            if(inBufferDecompress == null || inBufferDecompress.Length < countMaxSize)
            {
                inBufferDecompress = new byte[countMaxSize + addedExtraReservedSpace];
            }

            // Every frame record plus the gap between one full texture and one record; size_tex
            // 512 (1048576 bytes), buffersize 800000 and 10 frames give 8000000 + 248576 = 8248576
            // bytes.
            int targetSize = buffersize * numFrame + (size_tex * size_tex * 4 - buffersize);

            Debug.LogFormat("# Necessary memory to run this model: <b>{0}MB</b>", (targetSize / 1024 / 1024).ToString("0.00"));

            if (outBufferDecompress == null || outBufferDecompress.Length < targetSize)
            {

                // The array allocated has the size that FileUtils.GetReservedMemorySize returns,
                // or targetSize when the model needs more.
                int reservedSize = Math.Max(FileUtils.GetReservedMemorySize(), targetSize);

                Debug.LogFormat("# ALLOCATING <b>{0}MB</b>", (reservedSize / 1024 / 1024).ToString("0.00"));
                outBufferDecompress = new byte[reservedSize];
            }

            // The handler is attached only when none is set, so repeated initialization does not
            // attach it twice.
            if (gpuBuffer.ApplyFrame == null)
                gpuBuffer.ApplyFrame = GpuBuffer_ApplyFrame;

        }
        readyToUse = true;
    }
    
    /// <summary>
    /// Mark the parts that will be updated in future frames
    /// </summary>
    /// <param name="p"></param>
    public void NeedUpdate(Part p, int frameId)
    {
        // Replaces the pending set with every frame from frameId onward, wrapping (3, 4, 0, 1, 2
        // for numFrame 5), then decodes frame frameId for all parts right away.
        p.needUpdates.Clear();

        for (int i = 0; i < numFrame; i++)
        {
            int frame = (i + frameId) % numFrame;
            p.needUpdates.Add(frame);
        }
        WriteFrame(frameId);
    }
    

	/// <summary>
	/// UpdateGpuFrame runs only when ApplyFrame has a subscriber.
	/// </summary>
	void GpuBuffer_ApplyFrame(Texture2D[] frames) {
		if (ApplyFrame != null) {
			ApplyFrame(frames);
			UpdateGpuFrame();
		}
	}

    
	void UpdateGpuFrame()
    {
        // Uploads from the start of the record of the frame stored in slot ramReader.
        gpuBuffer.UpdateGpuBuffer2(outBufferDecompress, gpuFrameIds[ramReader], gpuFrameIds[ramReader] * buffersize);
    }

	/// <summary>
	/// Decodes one part of one frame into its place, but only while that frame is still pending for
	/// the part, and removes it from the pending set.
	/// </summary>
	void WriteFramePart(Part part, int frameId) {
		int offset = 0;

		if (part.tabs.Count == 0) {
			return;
		}
		Tab tab = part.tabs[part.activeTabIndex % part.tabs.Count];
		

		if (string.IsNullOrEmpty(tab.image.partBaseImage) || tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0) {
			return;
		}

		if (part.needUpdates.Contains(frameId)) {
			part.needUpdates.Remove(frameId);

			if (tab.image.partBaseImage == "tmp_Nada.") {
				
				offset = (part.qOffset * size_tex + part.rOffset) * 4;

				if (part.dbbzDataZero == null) {
					part.dbbzDataZero = new byte[part.imageHeight * part.imageWidth * 4];
				}
				
				System.Buffer.BlockCopy(part.dbbzDataZero, 0, outBufferDecompress, frameId * buffersize + offset, part.dbbzDataZero.Length);

			}
			else
			{
				int dataLength = tab.image.endDataFile[frameId] - tab.image.startDataFile[frameId];
				offset = (part.qOffset * size_tex + part.rOffset) * 4;

				byte[] inBuffer = inBufferDecompress;
                
				fsRallavio.Seek(tab.image.startDataFile[frameId], SeekOrigin.Begin);
				fsRallavio.Read(inBuffer, 0, dataLength);

				int outputLength = part.imageHeight * part.imageWidth * 4;

                
				// A failed decode only logs; the frame was already removed from needUpdates, so it
				// is not tried again until NeedUpdate re-queues the part.
				if (decompressBufferFixed(inBuffer, dataLength, ref outBufferDecompress, outputLength, frameId * buffersize + offset) != -101) {
					
				}
                else
                {
                    
					Debug.Log ("Could not decompress buffer");
                    
				}
                
			}

            
		}
	}

	/// <summary>
	/// Writes the frame in the ram buffer.
	/// </summary>
	/// <param name="frameId">Frame identifier.</param>
	public void WriteFrame(List<Part> parts, int frameId) {
		// Clears the handoff flag; this overload does not set gpuCanUpdate afterwards.
		gpuBuffer.gpuUpdated = false;
		for (int i = 0; i < parts.Count; i++) {
			Part part = parts[i];
			WriteFramePart(part, frameId);
			
		}
	}

	public void WriteFrame(int frameId) {
		gpuBuffer.gpuUpdated = false;
		int offset = 0;
		for (int i = 0; i < g_parts.Length; i++) {
			Part part = g_parts[i];
			if (part.tabs.Count > 0) {
				Tab tab = part.tabs[part.activeTabIndex % part.tabs.Count];

				if (string.IsNullOrEmpty(tab.image.partBaseImage) || tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0) {
					continue;
				}

                // Records which frame the current slot holds for UpdateGpuFrame, before any check
                // of whether work is pending.
                gpuFrameIds[ramReader] = frameId;

				if (part.needUpdates.Contains(frameId)) {
					part.needUpdates.Remove(frameId);

					if (tab.image.partBaseImage == "tmp_Nada.") {
						offset = (part.qOffset * size_tex + part.rOffset) * 4;

						if (part.dbbzDataZero == null) {
							part.dbbzDataZero = new byte[part.imageHeight * part.imageWidth * 4];
						}
						// A BlockCopy that reaches past the end of the frame array is caught and
						// logged, and the loop goes on to the next part.
						try
						{

							System.Buffer.BlockCopy(part.dbbzDataZero, 0, outBufferDecompress, frameId * buffersize + offset, part.dbbzDataZero.Length);
						}
						catch(Exception)
						{
							Debug.LogErrorFormat("ERROR READING TEXTURE: {0}", tab.image);
						}

					}
					else
					{
						int dataLength = tab.image.endDataFile[frameId] - tab.image.startDataFile[frameId];
						offset = (part.qOffset * size_tex + part.rOffset) * 4;

						byte[] inBuffer = inBufferDecompress;

						fsRallavio.Seek(tab.image.startDataFile[frameId], SeekOrigin.Begin);
						fsRallavio.Read(inBuffer, 0, dataLength);

						int outputLength = part.imageHeight * part.imageWidth * 4;

						if (decompressBufferFixed(inBuffer, dataLength, ref outBufferDecompress, outputLength, frameId * buffersize + offset) == -101) {
							Debug.LogWarning("Could not decompress buffer");
						}
					}
				}
			}
		}
		gpuBuffer.gpuCanUpdate = true;
	}

	/// <summary>
	/// Start this instance.
	/// </summary>
	public void Play() {
		gpuBuffer.Play();
	}

	/// <summary>
	/// Pause this instance.
	/// </summary>
	public void Pause() {
		gpuBuffer.Pause();
	}
}
