/*
 * Holds an array of textures used either as a ring of square frames written one at a time, or as
 * differently sized textures filled together from one contiguous pixel block. Init must run first:
 * it builds the textures, sets the default ten-per-second wait, starts the playback coroutine once
 * and marks the buffer ready. While playing, the coroutine waits the frame interval, waits for
 * gpuCanUpdate, disables the input module, clears that flag and passes the whole array to
 * ApplyFrame. Playback advances again only after something sets gpuCanUpdate back to true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rallavio;

public class GPUBuffer : MonoBehaviour
{
    private int numGpuFrame;
    private int size_tex;
    private Texture2D[] gpuFrames;
    private int[] frameIds;
    private int gpuWriter;
    private int gpuReader;
    private WaitForSeconds currentWaitForFrameRate;
    public System.Action<Texture2D[]> ApplyFrame;
    /// <summary>
    /// The id wraps modulo the texture count, so with 4 textures id 6 returns texture 2.
    /// </summary>
    public Texture2D this[int id] => gpuFrames[id % gpuFrames.Length];

    private bool isPlaying;

    private WaitForSeconds waitForFrameRate = new WaitForSeconds(1);
    private WaitForSeconds waitForFrameRate10 = new WaitForSeconds(1f/10f);
    private WaitForSeconds waitForFrameRate15 = new WaitForSeconds(1f / 15f);
    private WaitForSeconds waitForFrameRate24 = new WaitForSeconds(1f / 24f);
    private WaitForEndOfFrame waitForEndOfFrame = new WaitForEndOfFrame();

    public bool gpuUpdated;
    public StandaloneInputModule standaloneInputModule;

    public void Unload()
    {
        // Cleared before the textures shrink so the playback loop stops handing them out.
        readyToUse = false;
        UnloadGpuFrames();
    }

    public void UnloadGpuFrames()
    {
        if (gpuFrames != null) 
        {
            for (int f = 0; f < gpuFrames.Length; f++) 
            {
                // Shrinks each texture to zero size but keeps the objects and the array, so later
                // block loads skip them.
                gpuFrames[f].Resize(0, 0);
                gpuFrames[f].Apply();
            }
        }
    }

    public void Init(int nbgpuframe, int texSize, List<int> widths = null, List<int> heights = null)
    {
        currentWaitForFrameRate = waitForFrameRate10;
        numGpuFrame = nbgpuframe;
        // Without widths, builds nbgpuframe square textures of texSize plus a matching frameIds
        // array; otherwise one texture per widths entry, sized from widths and heights at the same
        // index, so heights needs at least as many entries. The textures of an earlier Init are
        // destroyed first.
        if (gpuFrames != null) foreach (Texture2D old in gpuFrames) Destroy(old);
        if (widths == null)
        {
            size_tex = texSize;
            gpuFrames = new Texture2D[numGpuFrame];
            
            frameIds = new int[numGpuFrame];
            for (int f = 0; f < numGpuFrame; f++)
            {
                if (gpuFrames[f] == null)
                {
                    gpuFrames[f] = new Texture2D(texSize, texSize, FileUtils.GetRallavioTextureFormat(), false, false);
                    gpuFrames[f].filterMode = App.itemData.TextureFilterMode;
                    gpuFrames[f].wrapMode = TextureWrapMode.Clamp;
                }
                else
                {
                    gpuFrames[f].Resize(texSize, texSize);
                    gpuFrames[f].Apply();
                }
            }
        }
        else
        {
            size_tex = texSize;
            gpuFrames = new Texture2D[widths.Count];
            for (int f = 0; f < widths.Count; f++)
            {
                if (gpuFrames[f] == null)
                {
                    gpuFrames[f] = new Texture2D(widths[f], heights[f], FileUtils.GetRallavioTextureFormat(), false, false);
                    gpuFrames[f].filterMode = App.itemData.TextureFilterMode;
                    gpuFrames[f].wrapMode = TextureWrapMode.Clamp;
                }
                else
                {
                    gpuFrames[f].Resize(widths[f], heights[f]);
                    gpuFrames[f].Apply();
                }
            }
        }
        // Keeps repeated Init calls from starting a second playback loop.
        if (!coroutineStarted)
        {
            coroutineStarted = true;
            StartCoroutine(FrameAnimation());
        }
        readyToUse = true;
    }

    /// <summary>
    /// Copies size bytes into the texture at gpuWriter, records its frame id, then advances the
    /// writer; with 3 textures it cycles 0, 1, 2, 0.
    /// </summary>
    public void UpdateGpuBuffer2(System.IntPtr data, int size, int frameId) 
    {
        gpuFrames[gpuWriter].LoadRawTextureData(data, size);
        gpuFrames[gpuWriter].Apply(false);
        gpuUpdated = true;
        frameIds[gpuWriter] = frameId;
        gpuWriter = (gpuWriter + 1) % gpuFrames.Length;
    }

    public void UpdateGpuBuffer2(byte[] data, int frameId, int offset)
    {
        if(data == null) Debug.Log("ERROR");
        // Pinning keeps the array's address fixed while the pointer walks through it; offset skips
        // leading bytes.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        IntPtr ptr = new IntPtr(dataHandle.AddrOfPinnedObject().ToInt64() + offset);
        try
        {
            for (int i = 0; i < gpuFrames.Length; i++)
            {
                // Four bytes per pixel, so a 256x128 texture takes 131072 bytes and the next
                // texture reads from right after them.
                int byteCount = gpuFrames[i].width * gpuFrames[i].height * 4;
                if (byteCount == 0) continue;

                gpuFrames[i].LoadRawTextureData(ptr, byteCount);
                ptr = new IntPtr(ptr.ToInt64() + byteCount);
                gpuFrames[i].Apply(false);
            }
        }
        catch (System.Exception ex)
        {
            // A failure is only logged; the handle is still freed below.
            Debug.Log(ex.Message);
        }

        gpuUpdated = true;
        dataHandle.Free();
    }

    public bool gpuCanUpdate = true;
    public IEnumerator UpdateGpuBuffer(byte[] data, int frameId)
    {
        // Bytes are loaded now but uploaded to the GPU only at the end of the frame.
        gpuFrames[gpuWriter].LoadRawTextureData(data);
        yield return waitForEndOfFrame;
        gpuFrames[gpuWriter].Apply(false);
        gpuUpdated = true;
        frameIds[gpuWriter] = frameId;
        gpuWriter = (gpuWriter + 1) % gpuFrames.Length;
    }

    public bool coroutineStarted;
    public bool readyToUse;
    IEnumerator FrameAnimation()
    {
        while (true)
        {
            if (isPlaying && readyToUse)
            {   
                if (ApplyFrame != null)
                {
                    // Input stays on during the wait and is turned off once a frame is handed
                    // over.
                    standaloneInputModule.enabled = true;
                    yield return currentWaitForFrameRate;
                    while (!gpuCanUpdate)
                    {
                        yield return waitForEndOfFrame;
                    }
                    standaloneInputModule.enabled = false;
                    gpuCanUpdate = false;
                    // The reader index advances, yet the callback always receives the full array.
                    gpuReader = (gpuReader + 1) % gpuFrames.Length;
                    ApplyFrame?.Invoke(gpuFrames);
                }
                else
                {
                    yield return waitForEndOfFrame;
                }
            }
            else
            {
                yield return waitForEndOfFrame;
            }
        }
    }

    public void Play()
    {
        // The loop polls this flag every frame, so playback starts within one frame.
        isPlaying = true;
    }

    public void Pause()
    {
        isPlaying = false;
    }
}
