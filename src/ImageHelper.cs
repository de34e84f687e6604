/*
 * Scales an image file to a given width while keeping its aspect ratio, and writes the result as a
 * JPG. Two static textures are reused across calls and shrunk to 1x1 afterwards to release their
 * pixel memory. Images are never upscaled: a source no wider than the target is re-encoded at its
 * own size.
 */
using UnityEngine;
using System.IO;
using Rallavio;

public static class ImageHelper
{
    /// <summary>
    /// With a value of 1, Mathf.Pow leaves each coordinate unchanged, so sampling is a plain linear
    /// mapping.
    /// </summary>
    private static float warpFactor = 1;

    private static Texture2D sourceTex;
    private static Texture2D destTex;
    private static Color[] destPix;

    public static bool ResizeImage(string baseImage, int newWidth, string resultImage)
    {
        bool success = false;

        if (File.Exists(baseImage))
        {
            if (sourceTex == null)
            {
                sourceTex = new Texture2D(1, 1, FileUtils.GetScreenshotTextureFormat(), false);
            }

            // LoadImage replaces the 1x1 placeholder with the decoded image's real size and
            // pixels.
            sourceTex.LoadImage(File.ReadAllBytes(baseImage));
            // Example: a 1200x900 source with newWidth 600 gives ratio 0.5 and a 600x450 target.
            // The height is truncated by the int cast.
            float ratio = ((float)newWidth / sourceTex.width);

            Vector2 newSize = new Vector2(newWidth, sourceTex.height * ratio);

            if (destTex == null)
            {
                destTex = new Texture2D((int)newSize.x, (int)newSize.y);
            }
            else
            {
                destTex.Resize((int)newSize.x, (int)newSize.y);
            }

            // Only a true downscale samples pixels. Otherwise the source is written out unchanged
            // in size.
            if (sourceTex.width > destTex.width)
            {
                destPix = new Color[destTex.width * destTex.height];

                for (int y = 0; y < destTex.height; y++)
                {
                    for (int x = 0; x < destTex.width; x++)
                    {
                        // Dividing by width minus 1 maps the first column to 0 and the last to 1,
                        // so both edges of the source are sampled.
                        float u = x * 1f / (destTex.width - 1);
                        float v = y * 1f / (destTex.height - 1);

                        float wu = Mathf.Pow(u, warpFactor);
                        float wv = Mathf.Pow(v, warpFactor);

                        destPix[y * destTex.width + x] = sourceTex.GetPixelBilinear(wu, wv);
                    }
                }

                destTex.SetPixels(destPix);
                Debug.LogFormat("<b># RESIZE IMAGE</b> Source Image: {0} (width: {1}, height: {2})\nDest Image: {3} (width: {4}, height: {5})", baseImage, sourceTex.width, sourceTex.height, resultImage, destTex.width, destTex.height);
                File.WriteAllBytes(resultImage, destTex.EncodeToJPG());
            }
            else
            {
                Debug.LogFormat("<b># IT WONT'T UPSCALE IMAGE</b> Source Image: {0} (width: {1}, height: {2})", resultImage, sourceTex.width, sourceTex.height);
                File.WriteAllBytes(resultImage, sourceTex.EncodeToJPG());
            }

            // Runs on both branches, so the shared textures are always shrunk back to 1x1 before
            // the next call.
            destPix = null;
            destTex.Resize(1, 1);
            sourceTex.Resize(1, 1);
            success = true;
        }

        // False only when baseImage does not exist.
        return success;
    }
}
