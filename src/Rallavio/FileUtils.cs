using UnityEngine;
using System.IO;

namespace Rallavio
{
    public static class FileUtils
    {
        /// <summary>
        /// Every download URL starts with this, followed by OnlineBaseFolder.
        /// </summary>
        private const string BASE_URL = "https://models.example/";
        /// <summary>
        /// PlayerPrefs key prefixes. The model serial is appended, giving keys such as
        /// "FILES_VERSION_" + serial.
        /// </summary>
        private const string IAP_ITEM_VERSION = "IAP_ITEM_VERSION_";
        private const string FILES_VERSION = "FILES_VERSION_";

        public static string DataFile;

        /// <summary>
        /// For serial "A1" in preview mode the file name is "A1-2d-ui.unity3d", and otherwise
        /// "A1-ui.unity3d".
        /// </summary>
        public static string UIFileSuffix
        {
            get { return (Settings.IsPreview ? "-2d" : "") + "-ui.unity3d"; }
        }

        /// <summary>
        /// UseLD wins over IsHD. When neither is set, the folder is "/".
        /// </summary>
        public static string OnlineBaseFolder
        {
            get
            {
                string folder = "/";
                if (BuildConfig.UseLD)
                {
                    folder = "00LD/";
                }
                else if (Settings.IsHD)
                {
                    folder = "00HD/";
                }
                return folder;
            }
        }

        public static string JSONFileSuffix
        {
            get { return (Settings.IsPreview ? "-2d" : "") + ".json"; }
        }

        public static string RallavioFileSuffix
        {
            get { return (Settings.IsPreview ? "-2d" : "") + ".rallavio"; }
        }

        public static string SaveFileSuffix
        {
            get { return ".sav"; }
        }

        /// <summary>
        /// BGM names never carry "-2d", so preview and full models share one song file.
        /// </summary>
        public static string BGMFileSuffix
        {
            get { return "_Song.mp3"; }
        }

        public static string PersistentDataPathWWW
        {
            get
            {
                if (Application.isEditor)
                {
                    return "file://" + Application.persistentDataPath + "/";
                }

                if(Application.platform == RuntimePlatform.Android) {
                    return "file://" + Application.persistentDataPath + "/";
                }

                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return "file://" + Application.persistentDataPath + "/";
                }
                else
                {
                    return Application.persistentDataPath + "/";
                }
            }
        }

        /// <summary>
        /// Every branch returns the same persistentDataPath with a trailing "/".
        /// </summary>
        public static string PersistentDataPathFS
        {
            get
            {
                if (Application.platform == RuntimePlatform.Android) {
                    return Application.persistentDataPath + "/";
                }

                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return Application.persistentDataPath + "/";
                }
                else
                {
                    return Application.persistentDataPath + "/";
                }
            }
        }

        public static string StreamingAssetsPathWWW
        {
            get
            {
                if (Application.isEditor)
                {
                    return "file://" + Application.dataPath + "/StreamingAssets/";
                }

                if (Application.platform == RuntimePlatform.Android) {
                  return Application.streamingAssetsPath + "/";
                }

                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return "file://" + Application.streamingAssetsPath + "/";
                }
                else
                {
                    return Application.streamingAssetsPath + "/";
                }
            }
        }

        public static string StreamingAssetsPathFS
        {
            get
            {
                if (Application.isEditor)
                {
                    return Application.streamingAssetsPath + "/";
                }

                if (Application.platform == RuntimePlatform.Android) {
                    return (Application.streamingAssetsPath + "/").Replace("file:/m", "file:///m");
                }

                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return Application.streamingAssetsPath + "/";
                }
                else
                {
                    return Application.streamingAssetsPath + "/";
                }
            }
        }

        static string IAPIconsFileName
        {
            get { return BuildConfig.UseLD ? "iap_icons" : "iap_icons"; }
        }

        public static string IAPIconsPathWWW
        {
            get { return GetFileLocationWWW(IAPIconsFileName); }
        }

        public static string IAPIconsPathFS
        {
            get { return GetFileLocationFS(IAPIconsFileName); }
        }

        /// <summary>
        /// False until CheckGalleryDirectory runs, and it decides which root GalleryPathFS uses.
        /// </summary>
        public static bool HasGalleryAccess { get; private set; }

        public static string VideoOutputPath { get; set; }

        /// <summary>
        /// Without gallery access, or in the editor or on iOS, the root is PersistentDataPathFS. On
        /// Android it is four levels above persistentDataPath:
        /// "/storage/emulated/0/Android/data/pkg/files" becomes "/storage/emulated/0", giving
        /// "/storage/emulated/0/Pictures/Rallavio/". With access on any other platform the root is
        /// empty, so only "/Pictures/Rallavio/" is returned.
        /// </summary>
        public static string GalleryPathFS
        {
            get
            {
                string folderPath = "/Pictures/Rallavio/";
                string fullPath = string.Empty;

                if (!HasGalleryAccess)
                {
                    fullPath = PersistentDataPathFS;
                }
                else if (Application.isEditor)
                {
                    fullPath = PersistentDataPathFS;
                }
                else if (Application.platform == RuntimePlatform.Android) {
                  fullPath = Directory.GetParent(Application.persistentDataPath).Parent.Parent.Parent.FullName;
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    fullPath = PersistentDataPathFS;
                }

                return fullPath + folderPath;
            }
        }

        /// <summary>
        /// Builds on persistentDataPath in the editor and on iOS, and on Android on the same root as
        /// GalleryPathFS. On other platforms only the folder part is returned.
        /// </summary>
        public static string GalleryPathWWW
        {
            get
            {
                string folderPath = "/Pictures/Rallavio/";
                string fullPath = string.Empty;

                if (Application.isEditor)
                {
                    fullPath = "file://" + Application.persistentDataPath;
                }
                else if (Application.platform == RuntimePlatform.Android) {
                    fullPath = "file://" + (HasGalleryAccess ? Directory.GetParent(Application.persistentDataPath).Parent.Parent.Parent.FullName : Application.persistentDataPath);
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    fullPath = "file://" + Application.persistentDataPath;
                }

                return fullPath + folderPath;
            }
        }

        /// <summary>
        /// Sets access to true first so that GalleryPathFS resolves to the platform gallery root.
        /// If checking or creating that directory throws, access drops to false, and later
        /// GalleryPathFS calls fall back to persistent data, where the folder is created.
        /// </summary>
        public static void CheckGalleryDirectory()
        {
            HasGalleryAccess = true;
            try
            {
                if (!Directory.Exists(GalleryPathFS))
                {
                    Directory.CreateDirectory(GalleryPathFS);
                }
            }
            catch (System.Exception)
            {
                HasGalleryAccess = false;
                Directory.CreateDirectory(GalleryPathFS);
            }
        }

        public static void UpdateGallery(string filePath)
        {
            Debug.LogWarningFormat("@@@@@ Update Gallery >> {0} ", filePath);

            if (Application.isEditor)
            {
                return;
            }
        }

        /// <summary>
        /// All three files must exist. The &amp;&amp; stops at the first missing one. Each file may
        /// sit in either persistent data or streaming assets.
        /// </summary>
        public static bool HasBasicFiles(string modelSerial)
        {
            return HasJsonFile(modelSerial) && HasVallevikFile(modelSerial) && HasUiFile(modelSerial);
        }

        /// <summary>
        /// Passing false restricts each check to the persistent-data copy.
        /// </summary>
        public static bool HasBasicFilesOnPdFolder(string modelSerial)
        {
            return HasJsonFile(modelSerial, false) && HasVallevikFile(modelSerial, false) && HasUiFile(modelSerial, false);
        }

        /// <summary>
        /// With checkSA true, the path tested is the persistent copy if it exists and the
        /// streaming-assets path otherwise. The result is true if either copy is found.
        /// </summary>
        public static bool HasJsonFile(string modelSerial, bool checkSA = true)
        {
            string file = JSONFilePathFS(modelSerial, checkSA);
            return File.Exists(file);
        }

        public static bool HasVallevikFile(string modelSerial, bool checkSA = true)
        {
            string file = RallavioFilePathFS(modelSerial, checkSA);
            return File.Exists(file);
        }

        public static bool HasUiFile(string modelSerial, bool checkSA = true)
        {
            string file = UIFilePathFS(modelSerial, checkSA);
            return File.Exists(file);
        }

        public static bool HasBGMFile(string modelSerial)
        {
            return File.Exists(BGMPathFS(modelSerial));
        }

        /// <summary>
        /// Example: serial "A1", HD, not preview, not LD gives BASE_URL + "00HD/" + "A1" + ".json".
        /// </summary>
        public static string JSONFileURL(string modelSerial)
        {
            return BASE_URL + OnlineBaseFolder + modelSerial + JSONFileSuffix;
        }

        public static string JSONFilePathFS(string modelSerial, bool checkSA = true)
        {
            return GetFileLocationFS(modelSerial + JSONFileSuffix, checkSA);
        }

        /// <summary>
        /// Downloads are written here, so GetFileLocationFS finds them ahead of any bundled
        /// streaming-assets copy.
        /// </summary>
        public static string JSONFileSavePath(string modelSerial)
        {
            return PersistentDataPathFS + modelSerial + JSONFileSuffix;
        }
        
        public static string RallavioFileURL(string modelSerial)
        {
            return BASE_URL + OnlineBaseFolder + modelSerial + RallavioFileSuffix;
        }

        public static string RallavioFilePathFS(string modelSerial, bool checkSA = true)
        {
            return GetFileLocationFS(modelSerial + RallavioFileSuffix, checkSA);
        }

        public static string RallavioFileSavePath(string modelSerial)
        {
            return PersistentDataPathFS + modelSerial + RallavioFileSuffix;
        }

        public static string UIFileURL(string modelSerial)
        {
            return BASE_URL + OnlineBaseFolder + modelSerial + UIFileSuffix;
        }

        public static string UIFilePathFS(string modelSerial, bool checkSA = true)
        {
            return GetFileLocationFS(modelSerial + UIFileSuffix, checkSA);
        }

        public static string UIFileSavePath(string modelSerial)
        {
            return PersistentDataPathFS + modelSerial + UIFileSuffix;
        }

        public static string BGMFileURL(string modelSerial)
        {
            // Strips "-2d" so that "A1-2d" and "A1" both map to "A1_Song.mp3".
            string modelName = modelSerial.Replace("-2d", "") + BGMFileSuffix;

            return BASE_URL + OnlineBaseFolder + modelName;
        }

        public static string BGMPathFS(string modelSerial)
        {
            return GetFileLocationFS(modelSerial.Replace("-2d", "") + BGMFileSuffix);
        }

        public static string BGMPathWWW(string modelSerial)
        {
            return GetFileLocationWWW(modelSerial.Replace("-2d", "") + BGMFileSuffix);
        }

        public static string BGMSavePath(string modelSerial)
        {
            string modelName = modelSerial.Replace("-2d", "") + BGMFileSuffix;
            return PersistentDataPathFS + modelName;
        }

        public static string SaveFileURL(string modelSerial)
        {
            return BASE_URL + OnlineBaseFolder + modelSerial + SaveFileSuffix;
        }

        public static string SaveFilePathFS(string modelSerial)
        {
            return GetFileLocationFS(modelSerial + SaveFileSuffix, true);
        }

        /// <summary>
        /// A persistent copy overrides the bundled one. When neither exists, the streaming path is
        /// returned anyway. With checkSA false, the persistent path is returned whether or not the
        /// file is there.
        /// </summary>
        public static string GetFileLocationFS(string fileName, bool checkSA = true)
        {
            string streamingPath = StreamingAssetsPathFS + fileName;
            string persistentPath = PersistentDataPathFS + fileName;

            if (checkSA)
            {
                return File.Exists(persistentPath) ? persistentPath : streamingPath;
            }
            else
            {
                return persistentPath;
            }
        }

        public static string GetFileLocationWWW(string fileName)
        {
            string streamingPath = StreamingAssetsPathWWW + fileName;
            string persistentPath = PersistentDataPathWWW + fileName;
            bool persistent = File.Exists(PersistentDataPathFS + fileName);

            return persistent ? persistentPath : streamingPath;
        }

        public static string SaveFileSavePath(string modelSerial)
        {
            return PersistentDataPathFS + modelSerial + SaveFileSuffix;
        }

        public static string GetIAPItemVersion(string modelSerial)
        {
            // Returns "1" when no version has been stored for the serial. This string value is
            // kept apart from the int model version, under a different key prefix.
            return PlayerPrefs.GetString(IAP_ITEM_VERSION + modelSerial, "1");
        }

        public static void SetIAPItemVersion(string modelSerial, string version)
        {
            Debug.LogFormat("@ Utils :: SetIAPItemVersion( modelSerial: {0}, version: {1})", modelSerial, version);
            PlayerPrefs.SetString(IAP_ITEM_VERSION + modelSerial, version);
            // Writes PlayerPrefs to disk now instead of waiting for the application to quit.
            PlayerPrefs.Save();
        }

        public static int GetModelVersion(string modelSerial)
        {
            return PlayerPrefs.GetInt(FILES_VERSION + modelSerial, 1);
        }

        public static void SetModelVersion(string modelSerial, int version)
        {
            Debug.LogFormat("@ Utils :: SetModelVersion( modelSerial: {0}, version: {1})", modelSerial, version);
            PlayerPrefs.SetInt(FILES_VERSION + modelSerial, version);
            PlayerPrefs.Save();
        }

        public static TextureFormat GetScreenshotTextureFormat()
        {
            return TextureFormat.ARGB32;
        }

        public static FilterMode GetUiSpriteFilterMode()
        {
            return FilterMode.Trilinear;
        }

        public static TextureFormat GetRallavioTextureFormat()
        {
            return TextureFormat.RGBA32;
        }

        public static FilterMode GetRallavioFilterMode(string modelSerial)
        {
            // Point filtering is used only in HD, outside preview, without ForceSDSettings, and
            // when the current App.itemData.model does not contain "10-004_SM". Every other case
            // gets Bilinear.
            return (Settings.IsHD && !Settings.IsPreview && !Settings.ForceSDSettings && !App.itemData.model.Contains("10-004_SM")) ? FilterMode.Point : FilterMode.Bilinear;
        }

        public static int GetAntialiasing(string modelSerial)
        {
            // Under the same HD conditions the result is 2; otherwise it is 0.
            return (Settings.IsHD && !Settings.IsPreview && !Settings.ForceSDSettings) ? 2 : 0;
        }

        /// <summary>
        /// 45 MB for LD, 230 MB for HD, 75 MB otherwise. For HD, 230 * 1024 * 1024 = 241,172,480
        /// bytes, well within int range.
        /// </summary>
        public static int GetReservedMemorySize()
        {
           int megas = 75;

            if (BuildConfig.UseLD)
            {
                megas = 45;
            }
            else if (Settings.IsHD)
            {
                megas = 230;
            }

            int bytes = megas * 1024 * 1024;

            return bytes;
        }

        public static string GetFileNameFromPath(string fullPath)
        {
            // Double backslashes are replaced first so that each pair becomes one "/" and not two.
            fullPath = fullPath.Replace("\\\\", "/").Replace("\\", "/");

            if (fullPath.Contains("/"))
            {
                // The substring starts at the last slash and keeps it, so "a/b/c.txt" returns
                // "/c.txt". A path with no slash comes back unchanged.
                return fullPath.Substring(fullPath.LastIndexOf("/"));
            }
            else
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Does nothing when the file is missing, but still logs the path and whether it exists.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            Debug.LogFormat("#DELETE FILE: Exists? {0} >>>>> path: {1}", File.Exists(filePath), filePath);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }

    /// <summary>
    /// A serializable pair of creation time and build ID. Clone copies both fields into a new
    /// instance.
    /// </summary>
    [System.Serializable]
    public class FileVersion
    {
        public long creationTime;
        public int buildID;

        public FileVersion(long t, int b)
        {
            creationTime = t;
            buildID = b;
        }

        internal FileVersion Clone()
        {
            return new FileVersion(creationTime, buildID);
        }
    }
}
