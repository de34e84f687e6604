// Stand-in for the ImageAndVideoPicker plugin (the device's image picker). No gallery is here:
// BrowseImage "picks" the file named by the setting GAME_PICKER_IMAGE (AndroidPicker.ImagePath
// for tests) and raises onImageSelect with it on the next frame; with none set, nothing is picked
// and no event comes, as when the user backs out of the picker.
using System;
using UnityEngine;

namespace ImageAndVideoPicker
{
    /// <summary>Unknown: the file carries no orientation, so it is shown as stored.</summary>
    public enum ImageOrientation { Unknown, Portrait, PortraitUpsidedown, LandscapeLeft, LandscapeRight }

    public class PickerEventListener
    {
        public delegate void OnImageSelect(string imgPath, ImageOrientation imgOrientation);

        public static event OnImageSelect onImageSelect;

        internal static void Selected(string path) { onImageSelect?.Invoke(path, ImageOrientation.Unknown); }
    }

    public class AndroidPicker
    {
        /// <summary>The file the picker returns: the setting GAME_PICKER_IMAGE; none when empty.</summary>
        public static string ImagePath { get; set; } = Environment.GetEnvironmentVariable("GAME_PICKER_IMAGE");

        public static void BrowseImage(bool cropping, int outputX, int outputY)
        {
            string path = ImagePath;
            if (!string.IsNullOrEmpty(path)) EngineHost.Post(() => PickerEventListener.Selected(path));
        }
    }
}
