// Stand-in for GifHelper.GifEncoder, an animated-GIF writer: the encoding is handed on to
// SixLabors.ImageSharp. AddFrame copies the texture's pixels at once (the game may destroy the
// texture after), frames of another size are scaled to the first one's, and Finish writes the
// whole GIF to the stream given to Start, leaving that stream open for its owner to close.
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using UnityEngine;

namespace GifHelper
{
    public class GifEncoder
    {
        Stream output;
        Image<Rgba32> gif;

        public void Start(Stream os)
        {
            output = os;
            gif?.Dispose();
            gif = null;
        }

        /// <summary>delay: how long the frame shows, in milliseconds (GIF keeps hundredths).</summary>
        public void AddFrame(Texture2D frame, int delay)
        {
            Image<Rgba32> img = frame.ToImage();
            if (gif == null) gif = img;
            else
            {
                if (img.Width != gif.Width || img.Height != gif.Height) img.Mutate(x => x.Resize(gif.Width, gif.Height));
                gif.Frames.AddFrame(img.Frames.RootFrame);
                img.Dispose();
            }
            gif.Frames[gif.Frames.Count - 1].Metadata.GetGifMetadata().FrameDelay = (delay + 5) / 10;
        }

        public void Finish()
        {
            if (gif == null || output == null) return;
            gif.SaveAsGif(output);
            output.Flush();
            gif.Dispose();
            gif = null;
        }
    }
}
