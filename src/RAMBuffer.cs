/*
 * Decompresses each part's per-frame image data from the packed data file into a second file that
 * holds one fixed-size record per frame, with every part at its own byte offset inside the record.
 * Init sizes the shared decompression buffers, assigns the offsets, opens both files, starts a
 * FrameReader and launches the update coroutine. NeedUpdate queues every frame of a changed part,
 * and the coroutine then rewrites that part's region one frame at a time through EWriteFrame.
 * WriteFrame loads a finished record into the next slot of a ring of stream buffers, and
 * UpdateGpuFrame hands the slots to the GPU buffer in the same ring order.
 */
using UnityEngine;
using System;
using Rallavio;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

// Manages the frames given to the AR system
// Reads and writes the frames in the RAM buffer, then it writes them in the gpu buffer
public class RAMBuffer : MonoBehaviour {

	[SerializeField] GPUBuffer gpuBuffer;


	GameData gameData;
	FileStream fileStream, mainFramesFileStream, optionFramesFileStream;
	int numFrame;

	// These buffers will be reused continuously to decompress the full frame and the parts of the frame.
	public byte[] inBufferDecompress, outBufferDecompress;
	/// <summary>
	/// Bytes in one whole frame record, all parts together, and the stride between frames in the
	/// main frames file; it is static, so every instance shares it.
	/// </summary>
	public static int frame_Size = 0;

    /// <summary>
    /// Ring of byte arrays, one per GPU frame, each texSize*texSize*4 bytes; WriteFrame fills the
    /// slots and UpdateGpuFrame drains them, each with its own index.
    /// </summary>
    List<byte[]> gpuStreamBuffers = new List<byte[]>();
    List<int> gpuFrameIds = new List<int>();

    // Parts that should be updated in the next frame
    public Dictionary<Part, PartToUpdate> partsNeedUpdate = new Dictionary<Part, PartToUpdate>();

    // Reference list to avoid looping through the dictionary
    public List<Part> partsNeedUpdateKeys = new List<Part>();

    List<int> frameUpdated = new List<int>();

    Part partNeedUpdate;
	int size_tex;
	// An event called when a frame is applied to a texture, used to do things not related with this class
	public event Action<Texture2D> ApplyFrame;

	// A fixed version of LZ4 decompressBuffer
	public static Int32 decompressBufferFixed(byte[] inBuffer, Int32 inBufferLen, ref byte[] outBuffer, Int32 outBufferLen, Boolean safe = true, Boolean useFooter = true, Int32 customLength = 0) {

        GCHandle inGCHandle = GCHandle.Alloc(inBuffer, GCHandleType.Pinned);

		Int32 resultOutBufferLen = 0;
		Int32 inBufferLenZ = inBufferLen;

		// With a footer, the last 4 bytes hold the decompressed size and are left out of the
		// compressed length; a 1004-byte input gives 1000 compressed bytes and a size read from
		// offset 1000.
		if (useFooter == true) {
			inBufferLenZ -= 4; // 4 byte footer
			resultOutBufferLen = BitConverter.ToInt32(inBuffer, inBufferLenZ); // last 4 bytes is resulted size
		} else {
			resultOutBufferLen = customLength;
		}

		// When the stated size is larger than the output buffer, safe mode fails with -101 and
		// unsafe mode clamps the size to the buffer length.
		if (resultOutBufferLen > outBufferLen) { // fallback to unsafe type
			if (safe) {
				inGCHandle.Free();
				return -101;
			} else {
				resultOutBufferLen = outBufferLen;
			}
		}

        // Both arrays are pinned only for the native call, so the garbage collector cannot move
        // them while it runs.
        GCHandle outGCHandle = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
		Int32 bytesDecompressed = LZ4.LZ4DecompressBuffer(inGCHandle, outGCHandle, resultOutBufferLen, 0);

		inGCHandle.Free();
		outGCHandle.Free();

		// In safe mode the native result must equal the compressed length without the footer; any
		// other count returns -101, the code every caller tests for.
		if (safe && bytesDecompressed != inBufferLenZ) {
			return -101; // corrupted data
        }
            
        return resultOutBufferLen;

    }

    public bool CanWrite()
    {
        // WriteFrame clears this flag, so this stays false until the GPU buffer sets it again.
        return gpuBuffer.gpuUpdated;
    }

	// Takes the texture from the gpu buffer
	public Texture2D GetGpuBuffer(int id) {
		return gpuBuffer[id];
	}


	// Initializes the gpu buffer, and opens the file stream
	public void Init(GameData gd, int nbframe, int nbgpuframe, int texSize) {
		numFrame = nbframe;
		size_tex = texSize;
        
		gameData = gd;
		// The files of an earlier Init are closed first, as they are opened unshared.
		OnDestroy();
		fileStream = File.Open(FileUtils.PersistentDataPathFS + FileUtils.DataFile, FileMode.Open);

		// FileMode.Create empties any existing file, so the main frames file is rebuilt on every
		// Init.
		mainFramesFileStream = File.Open(FileUtils.PersistentDataPathFS + FileUtils.DataFile + ".main", FileMode.Create);
		optionFramesFileStream = File.Open(FileUtils.PersistentDataPathFS + FileUtils.DataFile + ".option", FileMode.Create);
		
        gpuBuffer.Init(nbgpuframe, texSize, null, null);

        for (int i = 0; i < nbgpuframe; i++) {

            byte[] buffer = new byte[texSize * texSize * 4];
            gpuStreamBuffers.Add(buffer);

            gpuFrameIds.Add(-1);
        }

        // Parts with at least one tab are packed one after another in pixel order, and qOffset and
        // rOffset are the row and column of a part's first pixel in a texture size_tex wide; with
        // size_tex 512, a first part of 100x50 takes pixels 0 to 4999, so the next part gets
        // qOffset 9 and rOffset 392.
        int countCurrentSize = 0, countMaxSize = 0;

        foreach (string key in gameData.parts.Keys) {
            Part p = gameData.parts[key];

            if (p.tabs.Count > 0)
            {
                p.qOffset = countCurrentSize / size_tex;
                p.rOffset = countCurrentSize % size_tex;
                countCurrentSize += p.imageHeight * p.imageWidth;

                // The largest single part in bytes sets the size of both decompression buffers, so
                // every compressed chunk must fit in it; a longer chunk makes the stream Read
                // throw.
                if (countMaxSize < p.imageHeight * p.imageWidth * 4)
                {
                    countMaxSize = p.imageHeight * p.imageWidth * 4;

                }
            }
        }
        // The pixel total times 4; parts of 100x50 and 200x100 give (5000+20000)*4 = 100000 bytes
        // per frame.
        frame_Size = countCurrentSize * 4;
		inBufferDecompress = new byte[countMaxSize];
		outBufferDecompress = new byte[countMaxSize];
       

        // The reader receives references to this object's streams, buffers and update collections,
        // not copies, so a change made on either side is seen by both.
        frameReader = new FrameReader();
        frameReader.gameData = gameData;
        frameReader.FileStream = fileStream;
        frameReader.mainFramesFileStream = mainFramesFileStream;
        frameReader.numFrame = numFrame;
        frameReader.memoryBuffers = memoryBuffers;
        frameReader.inBufferDecompress = inBufferDecompress;
        frameReader.outBufferDecompress = outBufferDecompress;
        frameReader.partsNeedUpdateKeys = partsNeedUpdateKeys;
        frameReader.partsNeedUpdate = partsNeedUpdate;
        frameReader.Start();

        // The guard stops a second Init from starting a second endless update coroutine.
        if (!coroutineStarted)
        {
            coroutineStarted = true;
            StartCoroutine(PartNeedUpdateFunction());
        }
    }


    /// <summary>
    /// Mark the parts that will be updated in future frames
    /// </summary>
    /// <param name="p"></param>
    public void NeedUpdate(Part p, int frameId)
    {
        // A part is registered only once, and partsNeedUpdateKeys mirrors the dictionary keys so
        // the coroutine can index the parts by position.
        if (!partsNeedUpdate.ContainsKey(p))
        {
            partsNeedUpdate.Add(p, new PartToUpdate());
            partsNeedUpdate[p].part = p;
            partsNeedUpdateKeys.Add(p);
        }

        PartToUpdate partToUpdate = partsNeedUpdate[p];
        // Any pending queue is replaced by every frame, starting at frameId and wrapping around;
        // with numFrame 5 and frameId 3 the queue becomes 3, 4, 0, 1, 2.
        partToUpdate.frameUpdated.Clear();
        for (int i = 0; i < numFrame; i++)
        {
            int frame = (i + frameId) % numFrame;
            partToUpdate.frameUpdated.Add(frame);
        }
    }

    void GpuBuffer_ApplyFrame(Texture2D texture)
    {
        if (ApplyFrame != null)
        {
            ApplyFrame(texture);
        }
        UpdateGpuFrame();
    }

    /// <summary>
    /// ramWriter is advanced before each write and ramReader after each upload, both wrapping at
    /// the ring size.
    /// </summary>
    int ramWriter = 0, ramReader = 0;

    public Dictionary<int, byte[]> memoryBuffers = new Dictionary<int, byte[]>();

   

    /// <summary>
    /// Read all frames to memory
    /// </summary>
    void ReadInitialFrames() {
    }

    void ReadAllFrames()
    {
        StartCoroutine(EReadAllFrames());
    }

    IEnumerator EReadAllFrames() {
        
        yield return new WaitForSeconds(Time.deltaTime*2);

        // ReadFrame has no yield before its loop, so each StartCoroutine call runs a whole frame
        // at once, and the frames are appended in order 0 to numFrame-1.
        for (int i = 0; i < numFrame; i++)
        {
            StartCoroutine(ReadFrame(i));
        }

        yield return 1;
    }

    FrameReader frameReader;

    bool coroutineStarted = false;

    IEnumerator ReadFrame(int i)
    {
        // Appends each drawable part of frame i at the current file position, going through the
        // keys in the same order Init used to assign the offsets.
        foreach (string key in gameData.parts.Keys) {
                Part p = gameData.parts[key];

                if( p.tabs.Count == 0 ){
                    continue;
                }
                Tab tab = p.tabs[p.activeTabIndex % p.tabs.Count];
                // && binds tighter than ||, so a part is skipped when its base image name is null
                // or empty, or when the name is "tmp_Nada." and the part also has zero width and
                // height.
                if (string.IsNullOrEmpty(tab.image.partBaseImage) || tab.image.partBaseImage == "tmp_Nada." && p.imageWidth == 0 && p.imageHeight == 0) {
                    // Its place in the record is kept, as Init counted it.
                    mainFramesFileStream.Seek(p.imageHeight * p.imageWidth * 4, SeekOrigin.Current);
                    continue;
                }

                if (tab.image.partBaseImage == "tmp_Nada.") {

                    if (p.dbbzDataZero == null) {
                        p.dbbzDataZero = new byte[p.imageHeight * p.imageWidth * 4];
                    }
                    mainFramesFileStream.Write(p.dbbzDataZero, 0, p.dbbzDataZero.Length);
                
                }
                else {
                    int dataLength = tab.image.endDataFile[i] - tab.image.startDataFile[i];
                    byte[] inBuffer = inBufferDecompress;

                    fileStream.Seek(tab.image.startDataFile[i], SeekOrigin.Begin);
                    fileStream.Read(inBuffer, 0, dataLength);

                    int outBufferSize = p.imageHeight * p.imageWidth * 4;

                    if (decompressBufferFixed(inBuffer, dataLength, ref outBufferDecompress, outBufferSize) != -101) {
                        mainFramesFileStream.Write(outBufferDecompress, 0, outBufferSize);
                    }
                    else
                    {
                        Debug.Log("Could not decompress buffer");
                        mainFramesFileStream.Seek(outBufferSize, SeekOrigin.Current);
                    }
                }

		

        }
        yield return new WaitForSeconds(Time.fixedDeltaTime);
    }

    /// <summary>
    /// Writes every tab of one part for every frame, frame by frame, from the start of the option
    /// frames stream; here LZ4.decompressBuffer allocates a new output array on each call.
    /// </summary>
    public void ReadAllPartFrames(Part part)
    {
        optionFramesFileStream.Seek(0, SeekOrigin.Begin);

        for (int i = 0; i < numFrame; i++) {

                for (int j = 0; j < part.tabs.Count; j++)
                {
                Tab tab = part.tabs[j];
                if (string.IsNullOrEmpty(tab.image.partBaseImage) || tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0)
                {
                    continue;
                }

                if (tab.image.partBaseImage == "tmp_Nada.")
                {

           

                    byte[] zeroData = new byte[part.imageHeight * part.imageWidth * 4];
                    optionFramesFileStream.Write(zeroData, 0, zeroData.Length);



                }
                else
                {
                    int dataLength = tab.image.endDataFile[i] - tab.image.startDataFile[i];
                    byte[] outBuffer = new byte[0];
                    byte[] inBuffer = new byte[dataLength];


                    fileStream.Seek(tab.image.startDataFile[i], SeekOrigin.Begin);
                    fileStream.Read(inBuffer, 0, dataLength);


                    if (LZ4.decompressBuffer(inBuffer, ref outBuffer) == true)
                    {

                        if(outBuffer.Length != part.imageHeight * part.imageWidth * 4)
                        {
                            Debug.LogWarning("dbbzData.Length != part.imageHeight * part.imageWidth * 4");
                        }

                        optionFramesFileStream.Write(outBuffer, 0, outBuffer.Length);

                    }
                    else
                    {
                        Debug.Log("Could not decompress buffer");
                    }
                }
            }
        }
    }




    /// <summary>
    /// Starts the GPU buffer's upload of the ramReader slot, then moves ramReader on, wrapping to 0
    /// after the last slot.
    /// </summary>
    void UpdateGpuFrame()
    {
        StartCoroutine( gpuBuffer.UpdateGpuBuffer(gpuStreamBuffers[ramReader], gpuFrameIds[ramReader]));


        ramReader = (ramReader + 1) % gpuStreamBuffers.Count;
    }

    


    /// <summary>
    /// Each pass of this endless loop takes the oldest pending frame of every queued part and
    /// rewrites it, yielding a fixed update after each part, so one part is handled per physics
    /// step.
    /// </summary>
    IEnumerator PartNeedUpdateFunction()
    {
        while (true)
        {

            for (int i = 0; i < partsNeedUpdateKeys.Count; i++)
            {
                Part p = partsNeedUpdateKeys[i];

                PartToUpdate partToUpdate = partsNeedUpdate[p];

                int frameId = -1;
                if (partToUpdate.frameUpdated.Count > 0)
                {
                        
                    frameId = partToUpdate.frameUpdated[0];

                    partToUpdate.frameUpdated.RemoveAt(0);
                }

                if (frameId != -1)
                {
                    EWriteFrame(frameId, p);
                }

                yield return new WaitForFixedUpdate();
            }
            gpuBuffer.gpuCanUpdate = true;


            yield return new WaitForSeconds(Time.fixedDeltaTime);



        }
    }

    /// <summary>
    /// Advances the writer slot first, then copies record frameId into it and records its id;
    /// frame_Size must not be larger than a slot's texSize*texSize*4 bytes, or the Read throws.
    /// </summary>
    public void WriteFrame(int frameId)
    {
        gpuBuffer.gpuUpdated = false;

        ramWriter = (ramWriter + 1) % gpuStreamBuffers.Count;
        gpuFrameIds[ramWriter] = frameId;

        mainFramesFileStream.Seek(frameId * frame_Size, SeekOrigin.Begin);
        mainFramesFileStream.Read(gpuStreamBuffers[ramWriter], 0, frame_Size);
    }

    public void EWriteFrame(int frameId, Part part) {
		// Byte offset of the part inside a record, equal to the number of pixels before it times
		// 4; qOffset 9 and rOffset 392 with size_tex 512 give (9*512+392)*4 = 20000.
		int offset = (part.qOffset * size_tex + part.rOffset) * 4;
		
		if (part.tabs.Count > 0) {
			int tabId = part.activeTabIndex % part.tabs.Count;
			Tab tab = part.tabs[tabId];

			if (string.IsNullOrEmpty(tab.image.partBaseImage) || tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0) {
			} else {

				if (tab.image.partBaseImage == "tmp_Nada.") {

					if (part.dbbzDataZero == null) {
						part.dbbzDataZero = new byte[part.imageHeight * part.imageWidth * 4];
					}
                    
                        // Only this part's region of frame frameId is overwritten, so the other
                        // parts in that record keep their bytes.
                        mainFramesFileStream.Seek(offset + (frameId * frame_Size), SeekOrigin.Begin);

                        mainFramesFileStream.Write(part.dbbzDataZero, 0, part.dbbzDataZero.Length);

                }
                else
                {
                        int dataLength = tab.image.endDataFile[frameId] - tab.image.startDataFile[frameId];
                        byte[] inBuffer = inBufferDecompress;


                        fileStream.Seek(tab.image.startDataFile[frameId], SeekOrigin.Begin);
                        fileStream.Read(inBuffer, 0, dataLength);

                        int outputLength = part.imageHeight * part.imageWidth * 4;

               

		

                    if (decompressBufferFixed(inBuffer, dataLength, ref outBufferDecompress, outputLength) != -101)
                    {

                        mainFramesFileStream.Seek(offset + (frameId * frame_Size), SeekOrigin.Begin);
                        mainFramesFileStream.Write(outBufferDecompress, 0, outputLength);
                    }
                    else
                    {

                        Debug.Log("Could not decompress buffer");
                    }

                }
			}
		}
            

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

    void Start()
    {

    }

    void Update()
    {

        // Polls the reader each frame; once its Update returns true, the reference is dropped and
        // polling stops.
        if (frameReader != null && frameReader.Update() == true)
        {
            frameReader = null;
        }
    }

    void OnDestroy()
    {
        if (fileStream != null) fileStream.Dispose();
        if (mainFramesFileStream != null) mainFramesFileStream.Dispose();
        if (optionFramesFileStream != null) optionFramesFileStream.Dispose();
    }

    /// <summary>
    /// Pending work for one part, holding the frames still to be rewritten, oldest first.
    /// </summary>
    public class PartToUpdate{
        public Part part;
        public List<int> frameUpdated = new List<int>();

       
    }
}
