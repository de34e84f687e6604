/*
 * Keeps a local JSON record of gallery items and daily upload logs, plus a small purchase receipt
 * type. A single scene GalleryDatabase is found on first use, and its data is read from
 * gallery.json on first access. The static AddImage and GetPortifolio calls and the internal
 * mutators all work on that one loaded GallerySaveData. Each change that is persisted rewrites the
 * whole file through SaveDataBase. UploadLogData decides whether an upload counts toward today,
 * either by a rolling 24-hour window or by calendar day.
 */
using Rallavio.Communication.Model;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace Rallavio.UI.Gallery.Data {

    /// <summary>
    /// Purchase record whose timestamp is taken from the local clock at construction, so it cannot
    /// be supplied by the caller.
    /// </summary>
    public class GallerySlotReceipt {

        public enum Currency {

            GEMS = 1,

            IAP = 2
        }

        public GallerySlotReceipt(Currency currency, string metadata) {
            this.PurchaseDateTicks = System.DateTime.Now.Ticks;
            // The currency is stored as its int value (GEMS 1, IAP 2), and CurrencyUsed casts it
            // back.
            this.PurchaseMethod = (int)currency;
            this.MetaData = metadata;
        }


        [JsonProperty(PropertyName = "purchase_date_ticks", Required = Required.AllowNull)]
        public long PurchaseDateTicks { get; set; }

        [JsonProperty(PropertyName = "currency_used", Required = Required.AllowNull)]
        public int PurchaseMethod { get; set; }

        /// <summary>
        /// use this to save extra data if needed. i.e. store user id that made the purchase, scene, iap sku etc...
        /// </summary>
        [JsonProperty(PropertyName = "metadata", Required = Required.AllowNull)]
        public string MetaData { get; set; }

        [JsonIgnore]
        internal System.DateTime PurchaseDate { get => new System.DateTime(PurchaseDateTicks); }

        [JsonIgnore]
        public Currency CurrencyUsed { get => (Currency)PurchaseMethod; }

        public override string ToString() {
            // The date part uses the current culture's short date format.
            return string.Format("[GallerySlotReceipt( {0} -> {1} >> {2})]", CurrencyUsed, PurchaseDate.ToShortDateString(), MetaData);
        }
    }

    /// <summary>
    /// Seria diferente se eu fosse carregar e salvar de uma fonte externa, como um Firebase por exemplo
    /// Apenas manter um registro único deveria ter a mesma lógica
    /// </summary>
    public class GalleryDatabase : MonoBehaviour {

        private static GalleryDatabase _instance;
        private GallerySaveData _dataBase;

        /// <summary>
        /// Found lazily with FindObjectOfType and cached; this is null when no GalleryDatabase
        /// exists in the loaded scenes, and every static entry point then fails on dereference.
        /// </summary>
        public static GalleryDatabase Instance {
            get {
                if(_instance == null) {
                    _instance = GameObject.FindObjectOfType<GalleryDatabase>();
                }
                return _instance;
            }
        }


        /// <summary>
        /// Loads from disk on the first read, so any member touching DataBase, including
        /// SaveDataBase, can trigger the file read.
        /// </summary>
        private GallerySaveData DataBase {
            get {
                if(_dataBase == null) {
                    LoadDataBase();
                }
                return _dataBase;
            }
        }
        
        private static string GetFilePath() {
            // Gives the single JSON file holding every item and log entry; the images sit in the
            // gallery subfolder instead.
            return FileUtils.PersistentDataPathFS + @"/gallery.json";
        }

        /// <summary>
        /// Check if the <see cref="FileUtils.PersistentDataPathFS"/>+"/gallery/" exists and creates it case it doesn't
        /// </summary>
        public static void CheckDirectories() {
            string path = string.Format("{0}/gallery/", FileUtils.PersistentDataPathFS);
            if (!System.IO.Directory.Exists(path)) {
                Debug.LogFormat("### Creating cache directory {0}", path);
                System.IO.Directory.CreateDirectory(path);
            }
        }

        public static string GetImagePathFS(string imgName) {
            // For example, imgName "abc" gives "<PersistentDataPathFS>/gallery/abc.jpg", the
            // folder that CheckDirectories creates.
            return string.Format("{0}/gallery/{1}.jpg", FileUtils.PersistentDataPathFS, imgName);
        }

        public static string GetImagePathWWW(string imgName) {
            return string.Format("{0}/gallery/{1}.jpg", FileUtils.PersistentDataPathWWW, imgName);
        }


        public void SaveDataBase() {
            // Serializes the whole data set and overwrites the file each time, so even a single
            // edit rewrites everything.
            System.IO.File.WriteAllText(GetFilePath(), JsonConvert.SerializeObject(this.DataBase));
        }

        private void LoadDataBase() {
            string path = GetFilePath();
            if (System.IO.File.Exists(path)) {
                _dataBase = JsonHelper.Deserialize<GallerySaveData>(System.IO.File.ReadAllText(path));            
            }else {
                // With no file yet, both collections start empty so later calls can add to them
                // directly.
                _dataBase = new GallerySaveData();
                _dataBase.portifolioDataList = new Dictionary<string, PortifolioData>();
                _dataBase.logDataList = new List<UploadLogData>();
            }
        }
        private PortifolioData AddData(string id, string imagePathFS, string imagePathWWW, string model, string category, string saveData) {
            
            bool alreadyRegistered = DataBase.portifolioDataList.ContainsKey(id);

            Debug.LogFormat("GalleryDatabase :: AddData(1) ID: {0}, Model: {1}, AlreadyRegistered: {2}", id, model, alreadyRegistered);
            // An existing id wins: the stored entry comes back unchanged, the new arguments are
            // ignored, and nothing is saved.
            if (alreadyRegistered) {
                return DataBase.portifolioDataList[id];
            }
            PortifolioData data = new PortifolioData(id, imagePathFS, imagePathWWW, model, category, saveData);
            DataBase.portifolioDataList.Add(id, data);

            SaveDataBase();

            return data;
        }

        private PortifolioData AddData(string id, string imagePathFS, string imagePathWWW, IAPItemData iapItemData, string saveData) {

            bool alreadyRegistered = DataBase.portifolioDataList.ContainsKey(id);

            // Same flow as the string overload, but model and category come from the IAP item,
            // which must not be null.
            Debug.LogFormat("GalleryDatabase :: AddData(2) ID: {0}, Model: {1}, AlreadyRegistered: {2}", id, iapItemData.model, alreadyRegistered);
            if (alreadyRegistered) {
                return DataBase.portifolioDataList[id];
            }
            PortifolioData data = new PortifolioData(id, imagePathFS, imagePathWWW, iapItemData.model, iapItemData.Category, saveData);
            DataBase.portifolioDataList.Add(id, data);

            SaveDataBase();

            return data;
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown id.
        /// </summary>
        private PortifolioData GetData(string id) {
            if(DataBase.portifolioDataList.ContainsKey(id)) {
                return DataBase.portifolioDataList[id];
            }
            return null;
        }


        public static PortifolioData AddImage(string id, string imagePathFS, string imagePathWWW, string model, string category,  string saveData) {
            return Instance.AddData(id, imagePathFS, imagePathWWW, model, category, saveData);            
        }

        public static PortifolioData AddImage(string id, string imagePathFS, string imagePathWWW, IAPItemData iapItemData, string saveData) {
            return Instance.AddData(id, imagePathFS, imagePathWWW, iapItemData, saveData);
        }

        public static List<PortifolioData> GetPortifolio() {
            // The loaded file may lack this dictionary, so an empty one is created before it is
            // counted.
            if(Instance.DataBase.portifolioDataList == null) {
                Instance.DataBase.portifolioDataList = new Dictionary<string, PortifolioData>();
            }
            int itemCount = Instance.DataBase.portifolioDataList.Count;
            PortifolioData[] dataArray = new PortifolioData[itemCount];
            Instance.DataBase.portifolioDataList.Values.CopyTo(dataArray,0);
            // The list is new, but its elements are the stored objects, so edits to them show in
            // the database and are written on the next save.
            return new List<PortifolioData>(dataArray);                      
        }

        internal bool RemoveItem(PortifolioData galleryData) {
            string key = string.Empty;
            // PortifolioData does not override Equals, so this matches by reference and finds only
            // an object taken from this database; the first match ends the search.
            foreach(string k in DataBase.portifolioDataList.Keys) {
                if (DataBase.portifolioDataList[k].Equals(galleryData)) {
                    key = k; break;
                }
            }

            if (!string.IsNullOrEmpty(key)) {
                DataBase.portifolioDataList.Remove(key);
                SaveDataBase();
                return true;
            }else {
                return false;
            }

        }

        internal void ClearUploads() {
            // Has effect only in the editor; in a player build it returns without changing
            // anything.
            if (!Application.isEditor) return;
            Debug.LogWarning("GalleryDataBase :: ClearUploads()");
            foreach(var g in DataBase.portifolioDataList.Values) {
                g.uploadData = null;
            }
            SaveDataBase();
        }

        internal void OnUploadModel(string model) {

            // The log list may be missing from an older file, so it is created before the first
            // append.
            if(DataBase.logDataList == null) {
                DataBase.logDataList = new List<UploadLogData>();
            }
            DataBase.logDataList.Add(new UploadLogData(model));
            SaveDataBase();
        }

        internal void RemoveUploadData(UploadData uploadData) {
            int count = DataBase.portifolioDataList.Count;
            string[] keys = new string[count];
            // Takes the keys into an array before the loop; every entry whose upload id matches is
            // cleared, not just the first one.
            DataBase.portifolioDataList.Keys.CopyTo(keys, 0);
            PortifolioData portData;
            for(int i = 0; i < count; i++) {
                portData = DataBase.portifolioDataList[keys[i]];
                if(portData.uploadData != null) {
                    if(portData.uploadData.UploadId ==  uploadData.UploadId ) {
                        Debug.LogFormat("Removing Upload Data: key: {0}, uploadId: {1} ", keys[i], uploadData.UploadId);
                        portData.uploadData = null;
                    }
                }
            }
            // Saves even when nothing matched. The argument must not be null, since its UploadId
            // is read for each entry that has upload data.
            this.SaveDataBase();
        }

        internal int GetUploadDailyCount() {
            int i;
            int value = 0;
            // Counts today's entries and prunes the rest in place. For example, [old, today, old,
            // today] returns 2 and leaves [today, today]. The pruning is only written to disk on
            // the next save.
            for(i = 0; i < DataBase.logDataList.Count; i++) {
                if(DataBase.logDataList[i].IsFromToday) {
                    value++;
                }else {
                    DataBase.logDataList.RemoveAt(i);
                    // Steps back after RemoveAt because the next entry has shifted into index i.
                    i--;
                }
            }
            return value;
        }

        internal int GetPortofolioModelsCount() {
            return DataBase.portifolioDataList.Count;
        }

        /// <summary>
        /// Returns true whatever the log holds; GetUploadDailyCount is not consulted here.
        /// </summary>
        internal bool CanUploadToday() {
            return true;
            
        }
    }

    /// <summary>
    /// Plain container serialized with Json.NET; either collection can be null after loading, which
    /// is why callers check.
    /// </summary>
    [System.Serializable]
    public class GallerySaveData {
        [SerializeField]
        public Dictionary<string, PortifolioData> portifolioDataList;

        [SerializeField]
        public List<UploadLogData> logDataList;

        public GallerySaveData() { }
    }

    [System.Serializable]
    public class PortifolioData {

        public string id;
        public string imagePathFS;
        public string imagePathWWW;
        public string model;
        public string category;
        public string saveData;
        /// <summary>
        /// Left unset by the constructor, so it is null until SetUploadData runs; ClearUploads and
        /// RemoveUploadData set it back to null.
        /// </summary>
        public UploadData uploadData;

        public PortifolioData(string id, string imagePathFS, string imagePathWWW, string model, string category, string saveData) {
            this.id = id;
            this.imagePathFS = imagePathFS;
            this.imagePathWWW = imagePathWWW;
            this.model = model;
            this.category = category;
            this.saveData = saveData;
        }

        public void SetUploadData(UploadData uploadData) {
            this.uploadData = uploadData;
        }

        public override string ToString() {
            return string.Format("[GalleryData(id: {0}, model: {1}, category: {2}, imagePath: {3})]",id, model, category, imagePathFS);
        }
    }

    public class UploadLogData {
        public string model;
        public long ticks;

        public UploadLogData(string model) {
            this.model = model;
            // Local time ticks; IsFromToday compares them against DateTime.Now again.
            this.ticks = System.DateTime.Now.Ticks;
        }
        internal System.DateTime Date { get => new System.DateTime(ticks); }
        internal System.TimeSpan ElapsedTime { get => System.DateTime.Now - Date; }
        /// <summary>
        /// The two modes can disagree. For an upload at 23:00 checked at 01:00 the next day, the
        /// 24-hour mode gives 2 hours elapsed, Days 0, so true. Calendar mode floors the OLE dates,
        /// whose whole part is the day number, to two different days, so false.
        /// </summary>
        internal bool IsFromToday {
            get {
                if (BuildConfig.UploadLimitMode24hWindow) {
                    return ElapsedTime.Days < 1;
                }else {
                    int thisDay = (int)System.Math.Floor(Date.ToOADate());
                    int today = (int)System.Math.Floor(System.DateTime.Now.ToOADate());
                    return thisDay == today;
                }
            }
        }
    }
}
