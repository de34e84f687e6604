/*
 * Holds the user's account record and the profile nested inside it. UserData holds the server
 * fields, and its DataString keeps the profile (UserDataExtra) as JSON text. Extra parses that
 * text once and caches the object; every method that changes Extra writes the JSON back into
 * DataString. That keeps both forms in step for upload. Before an upload, local gems and receipts
 * are merged in and payloads are stripped. Data from the server is merged so that the newer
 * profile name wins and receipts are combined. The class also controls device linking through
 * timestamps per device, and portfolio capacity through slot receipts.
 */
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gems;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace Rallavio.Communication.Model
{
    [Serializable]
    public class UserData
    {
        #region Serialized Data
        /// <summary>
        /// The fields below map directly to the server's JSON keys, and Json.NET leaves out any of
        /// them that are null when serializing.
        /// </summary>
        [JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }
        [JsonProperty(PropertyName = "user_id_related", NullValueHandling = NullValueHandling.Ignore)]
        public string UserIdRelated { get; set; }
        [JsonProperty(PropertyName = "phone_id", NullValueHandling = NullValueHandling.Ignore)]
        public string PhoneId { get; set; }
        [JsonProperty(PropertyName = "fb_id", NullValueHandling = NullValueHandling.Ignore)]
        public string FbId { get; set; }
        [JsonProperty(PropertyName = "google_id", NullValueHandling = NullValueHandling.Ignore)]
        public string GoogleId { get; set; }
        [JsonProperty(PropertyName = "user_data", NullValueHandling = NullValueHandling.Ignore)]
        public string DataString { get; set; }
        [JsonProperty(PropertyName = "position_ranking_related", NullValueHandling = NullValueHandling.Ignore)]
        public int Position { get; set; }
        [JsonProperty(PropertyName = "coins_related", NullValueHandling = NullValueHandling.Ignore)]
        public int Gems { get; set; }
        [JsonProperty(PropertyName = "date_created", NullValueHandling = NullValueHandling.Ignore)]
        public string DateCreated { get; set; }
        [JsonProperty(PropertyName = "user_id_related_liked", NullValueHandling = NullValueHandling.Ignore)]
        public int Liked { get; set; }
        #endregion Serialized Data
        public UserData() { }
        #region Auxiliary
        /// <summary>
        /// Holds the parsed profile after the first read of Extra and is never reset, so assigning
        /// DataString afterwards does not change what Extra returns.
        /// </summary>
        [JsonIgnore]
        private UserDataExtra _extra;
        [JsonIgnore]
        internal UserDataExtra Extra
        {
            get
            {
                if (_extra == null)
                {
                    // An empty DataString, or one that fails to parse, yields a new profile
                    // stamped with the current creation time, so Extra never returns null.
                    if (!string.IsNullOrEmpty(DataString))
                    {
                        try
                        {
                            _extra = JsonConvert.DeserializeObject<UserDataExtra>(DataString);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(ex.Message);
                            _extra = new UserDataExtra();
                            _extra.OnCreate();
                        }
                    }
                    else
                    {
                        _extra = new UserDataExtra();
                        _extra.OnCreate();
                    }
                }
                return _extra;
            }
        }
        [JsonIgnore]
        internal bool HasProfile { get { return (NameNoun != string.Empty && NameAdjective != string.Empty && NameNumber != 0 && Icon != string.Empty); } }
        [JsonIgnore]
        internal string Name { get { return Extra != null ? Extra.NameAdjective + Extra.NameNoun + Extra.NameNumber : string.Empty; } }
        [JsonIgnore]
        internal string NameAdjective { get { return Extra != null ? Extra.NameAdjective : string.Empty; } }
        [JsonIgnore]
        internal string NameNoun { get { return Extra != null ? Extra.NameNoun : string.Empty; } }
        [JsonIgnore]
        internal int NameNumber { get { return Extra != null ? Extra.NameNumber : 0; } }
        [JsonIgnore]
        internal string Icon { get { return Extra != null ? Extra.Icon : string.Empty; } }
        [JsonIgnore]
        internal long DateModified { get { return Extra != null ? Extra.DateModified : 0; } }
        [JsonIgnore]
        private long dateCreatedTicks = 0;
        [JsonIgnore]
        internal DateTime DateTimeCreated { get
        {
            // Expects "yyyy-MM-dd HH:mm:ss", split first on the space and then on '-' and ':';
            // when DateCreated is empty the result is new DateTime(0), the minimum date.
            if (!string.IsNullOrEmpty(DateCreated) && dateCreatedTicks == 0)
            {
                    //2015-10-01 13:12:35
                    string[] dateParts = DateCreated.Split(' ');
                string[] date = dateParts[0].Split('-');
                string[] time = dateParts[1].Split(':');
                DateTime dt = new DateTime(int.Parse(date[0]), int.Parse(date[1]), int.Parse(date[2]), int.Parse(time[0]), int.Parse(time[1]), int.Parse(time[2]));
                dateCreatedTicks = dt.Ticks;
                    Debug.LogFormat("Parsing Date Created >> Name: {0}, Date: <b>{1} | {2}</b> ", Name, dt.ToShortDateString(), dt.ToShortTimeString());
            }
            return new DateTime(dateCreatedTicks);
        }
        }
        [JsonIgnore]
        internal List<GemsManager.AdReceipt> AdsReceipts { get { return Extra != null ? Extra.AdsReceipts : new List<GemsManager.AdReceipt>(); } }
        [JsonIgnore]
        internal int NumPortifolioSlots
        {
            get
            {
                // Every user gets 5 base slots plus one per stored slot receipt, so two receipts
                // give 7 slots.
                int slots = 5;
                if (Extra.PortifolioSlots != null)
                    slots += Extra.PortifolioSlots.Count;
                return slots;
            }
        }
        internal void GetLocalData()
        {
            // The profile is filled first with local gems and receipts; then this device's ids are
            // copied in, with Google and Facebook ids only when set.
            Extra.GetLocalData();
            PhoneId = WebCommand.PhoneID;
            if (!string.IsNullOrEmpty(WebCommand.GoogleID))
            {
                GoogleId = WebCommand.GoogleID;
            }
            if (!string.IsNullOrEmpty(WebCommand.FacebookID))
            {
                FbId = WebCommand.FacebookID;
            }
            // Re-serializing keeps DataString matched to the updated Extra, which is what gets
            // sent.
            DataString = JsonConvert.SerializeObject(Extra);
        }
        internal void MergeData(UserData otherData)
        {
            // When the other record comes from this same phone, its creation date is adopted;
            // otherwise the two creation times are only compared and logged, and DateCreated stays
            // as it is.
            if (otherData.PhoneId == WebCommand.PhoneID)
            {
                DateCreated = otherData.DateCreated;
            }
            else
            {
                bool otherIsOlder = otherData.DateTimeCreated.Ticks < this.DateTimeCreated.Ticks;
                Debug.LogFormat("{0} otherIsOlder {1}? = {2}", Name, otherData.Name, otherIsOlder);
            }
            // The profile merge picks a name and icon and combines receipts, and the result is
            // then written back into DataString.
            Extra.MergeData(otherData.Extra);
            DataString = JsonConvert.SerializeObject(Extra);
        }
        public override string ToString()
        {
            return string.Format("[UserData: UserId: {0}, Name: {1}, Icon: {2}, Phone: {3}, Google: {4}, Facebook: {5}\n\t\tDate Created:{6}\n\t\tDate Modified:{7}\n\t\t{8}",
                UserId, Name, Icon, PhoneId, GoogleId, FbId, DateCreated, new DateTime(DateModified).ToString("dd-MM-yyyy"), Extra);
        }
        internal void UpdateDataBeforeUpload()
        {
            // Order matters: UpdateDataBeforeUpload stamps the time and pulls local receipts
            // first, so RemovePayloads also strips the receipts merged in just now, before the
            // JSON is rebuilt.
            if (Extra != null)
            {
                Extra.UpdateDataBeforeUpload();
                Extra.RemovePayloads();
                DataString = JsonConvert.SerializeObject(Extra);
            }
        }
        internal void OnLinkDevice()
        {
            // Registers this device with the time it was first seen; a device that is already
            // registered keeps its original timestamp.
            string deviceId = SystemInfo.deviceUniqueIdentifier;
            if (Extra.LinkedDevices == null)
            {
                Extra.LinkedDevices = new Dictionary<string, long>();
            }
            List<string> deviceIds = new List<string>(Extra.LinkedDevices.Keys);
            if (!deviceIds.Contains(deviceId))
            {
                Extra.LinkedDevices.Add(deviceId, DateTime.Now.Ticks);
            }
            Debug.LogFormat("UserData :: OnLinkDevice {0}", deviceId);
        }
        /// <summary>
        /// Reports whether this device may be linked to the account, based on the timestamps stored
        /// per device.
        /// </summary>
        internal bool CanLinkDevice()
        {
            Debug.Log("UserData :: CanLinkNewDevice()");
            if (Extra.LinkedDevices == null)
            {
                Extra.LinkedDevices = new Dictionary<string, long>();
            }
            List<string> deviceIds = new List<string>(Extra.LinkedDevices.Keys);
            // A device that is already registered is always allowed, and the period check is
            // skipped.
            if (deviceIds.Contains(SystemInfo.deviceUniqueIdentifier))
            {
                Debug.LogFormat("UserData :: CanLinkNewDevice() -> Already Linked: {0}", SystemInfo.deviceUniqueIdentifier);
                return true; //Can because it's already linked
            }
            int linkageCount = 0;
            // Each registered device whose stored time lies less than BuildConfig.FBAccountLinkingPeriod
            // days back counts; linking is allowed while that number stays at or below
            // FBAccountLinkingFrequency.
            deviceIds.ForEach(device =>
            {
                long otherDate = Extra.LinkedDevices[device];
                DateTime otherDateTime = new DateTime(otherDate);
                TimeSpan elapsed = DateTime.Now - otherDateTime;
                Debug.LogFormat("UserData :: CanLinkNewDevice() -> Device: {0}, TimeSpan: {1}d {2}h:{3}m", device, elapsed.Days, elapsed.Hours, elapsed.Minutes);
                if (elapsed.Days < BuildConfig.FBAccountLinkingPeriod)
                {
                    linkageCount++;
                }
            });
            Debug.LogFormat("UserData :: CanLinkNewDevice() -> LinkageCount: {0}", linkageCount);
            return linkageCount <= BuildConfig.FBAccountLinkingFrequency;
        }
        internal bool HasAvailablePortifolioSlots()
        {
            // With 7 slots and 6 portfolio models in the gallery database this is true; with 7
            // models it is false.
            return GalleryDatabase.Instance.GetPortofolioModelsCount() < NumPortifolioSlots;
        }
        /// <summary>
        /// Adds a slot bought with the given currency. It returns false for an empty receipt or for
        /// one whose exact text is already stored, so the same receipt cannot grant two slots.
        /// </summary>
        internal bool AddPortifolioReceipt(GallerySlotReceipt.Currency currency, string strReceipt)
        {
            if (string.IsNullOrEmpty(strReceipt))
                return false;
            if (Extra.PortifolioSlots == null)
            {
                Extra.PortifolioSlots = new List<GallerySlotReceipt>();
            }
            bool match = Extra.PortifolioSlots.TrueForAll(recepit => { return recepit.MetaData != strReceipt; });
            Debug.LogFormat("AddPortifolioReceipt() Valid: {2}, Currency: {0}, Receipt: {1}", currency, strReceipt, match);
            if (match)
            {
                Extra.PortifolioSlots.Add(new GallerySlotReceipt(currency, strReceipt));
            }
            return match;

        }
        /// <summary>
        /// Makes sure the slot list exists, so later code can read its Count without a null check.
        /// </summary>
        internal void CheckData()
        {
            if (Extra.PortifolioSlots == null)
            {
                Extra.PortifolioSlots = new List<GallerySlotReceipt>();
            }
        }
        #endregion Auxiliary
    }
    /// <summary>
    /// Holds the profile and receipts that travel as JSON text inside UserData.DataString; dates
    /// are stored as DateTime ticks.
    /// </summary>
    [Serializable]
    public class UserDataExtra
    {
        #region Serialized Data
        [JsonProperty(PropertyName = "local_gems", NullValueHandling = NullValueHandling.Ignore)]
        public int LocalGems { get; set; }
        [JsonProperty(PropertyName = "name_adjective", NullValueHandling = NullValueHandling.Ignore)]
        public string NameAdjective { get; set; }
        [JsonProperty(PropertyName = "name_noun", NullValueHandling = NullValueHandling.Ignore)]
        public string NameNoun { get; set; }
        [JsonProperty(PropertyName = "name_number", NullValueHandling = NullValueHandling.Ignore)]
        public int NameNumber { get; set; }
        [JsonProperty(PropertyName = "icon", NullValueHandling = NullValueHandling.Ignore)]
        public string Icon { get; set; }
        [JsonProperty(PropertyName = "date_modified", NullValueHandling = NullValueHandling.Ignore)]
        public long DateModified { get; set; }
        [JsonProperty(PropertyName = "date_created", NullValueHandling = NullValueHandling.Ignore)]
        public long DateCreated { get; set; }
        [JsonProperty(PropertyName = "ads_receipts", NullValueHandling = NullValueHandling.Ignore)]
        public List<GemsManager.AdReceipt> AdsReceipts { get; set; }
        [JsonProperty(PropertyName = "iap_receipts", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> PurchaseReceipts { get; set; }
        [JsonProperty(PropertyName = "linked_devices", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, long> LinkedDevices { get; set; }
        [JsonProperty(PropertyName = "portifolio_slots", NullValueHandling = NullValueHandling.Ignore)]
        public List<GallerySlotReceipt> PortifolioSlots { get; set; }
        [JsonProperty(PropertyName = "features_receipts", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> FeaturesReceipts { get; set; }
        #endregion Serialized Data
        public UserDataExtra() { }
        #region Auxiliary
        /// <summary>
        /// Called only when a new profile is built because none could be parsed; it records the
        /// creation time.
        /// </summary>
        internal void OnCreate()
        {
            DateCreated = DateTime.Now.Ticks;
        }
        internal void UpdateDataBeforeUpload()
        {
            DateModified = DateTime.Now.Ticks;
            GetLocalData();
        }
        /// <summary>
        /// Copies the local gem count and merges in the receipts held by GemsManager and
        /// IAPManager; both managers must already exist.
        /// </summary>
        internal void GetLocalData()
        {
            LocalGems = GemsManager.LocalGems;
            MergeAdsReceipts(GemsManager.Instance.Receipts);
            MergeIapReceipts(IAPManager.Instance.Receipts);
        }
        internal void MergeData(UserDataExtra other)
        {
            Debug.LogFormat("UserDataExtra :: MergeData\n\tThis : {0}\n\tOther : {1}\n\tNeeds update: {2}", this.ToString(), other.ToString(), other.DateModified > this.DateModified);
            // The other profile's name and icon are taken only when it was modified later and its
            // name is complete. With modified times 200 against 100 and a full name, the other
            // profile wins. With 100 against 200, or with number 0, this profile keeps its own.
            // The icon is copied together with the name.
            if (other.DateModified > this.DateModified && !string.IsNullOrEmpty(other.NameAdjective) && !string.IsNullOrEmpty(other.NameNoun) && other.NameNumber != 0)
            {
                this.NameNoun = other.NameNoun;
                this.NameAdjective = other.NameAdjective;
                this.NameNumber = other.NameNumber;
                this.Icon = other.Icon;
                this.DateModified = other.DateModified;
            }
            // Ad receipts are merged whichever profile is newer.
            if (other.AdsReceipts != null)
            {
                this.MergeAdsReceipts(other.AdsReceipts);
            }
        }
        internal void MergeAdsReceipts(List<GemsManager.AdReceipt> otherReceipts)
        {
            if (AdsReceipts == null)
            {
                AdsReceipts = new List<GemsManager.AdReceipt>();
            }
            // Receipts are matched by Model, so an incoming receipt is added only if no stored
            // receipt has the same Model, and stored receipts are never replaced.
            otherReceipts.ForEach(otherReceipt =>
            {
                bool contains = false;
                AdsReceipts.ForEach(receipt => { contains |= (receipt.Model == otherReceipt.Model); });
                if (!contains)
                {
                    AdsReceipts.Add(otherReceipt);
                }
            });
        }
        internal void MergeIapReceipts(Dictionary<string, string> otherReceitps)
        {
            if (PurchaseReceipts == null)
            {
                PurchaseReceipts = new Dictionary<string, string>();
            }
            // Incoming purchase receipts overwrite stored ones with the same product key; keys
            // found only in this profile are kept.
            foreach (string product in otherReceitps.Keys)
            {
                if (PurchaseReceipts.ContainsKey(product))
                {
                    PurchaseReceipts[product] = otherReceitps[product];
                }
                else
                {
                    PurchaseReceipts.Add(product, otherReceitps[product]);
                }
            }
        }
        /// <summary>
        /// Strips payload data from purchase receipts and from slot receipt text, and returns
        /// whether anything was removed.
        /// </summary>
        public bool RemovePayloads()
        {
            bool changed = false;
            try
            {
                changed |= Utils.RemovePayloadFromDictionary(PurchaseReceipts);
                // A null slot list makes this loop throw; the exception is logged and the flag
                // collected so far is still returned.
                for (int i = 0; i < PortifolioSlots.Count; i++)
                {
                    GallerySlotReceipt receipt = PortifolioSlots[i];
                    // Only slot receipts whose text contains "Payload" are rewritten.
                    if (receipt.MetaData.Contains("Payload"))
                    {
                        receipt.MetaData = Utils.RemovePayload(receipt.MetaData);
                        changed |= true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            Debug.LogFormat("<b>### RemovePayloads() ###</b> ---> RemovedAny: {0}", changed);
            return changed;
        }
        public override string ToString()
        {
            return string.Format("[UserDataExtra( <b>Name: {0}{1}{2}, Icon: {3}, Receipts: {4}</b> )", NameAdjective, NameNoun, NameNumber, Icon, AdsReceipts != null ? AdsReceipts.Count : 0);
        }
        internal void AddFeatureReceipt(string featureId, string receipt)
        {
            if (FeaturesReceipts == null)
            {
                FeaturesReceipts = new Dictionary<string, string>();
            }
            // A new receipt for a feature replaces any earlier one, so each feature id keeps
            // exactly one receipt.
            if (FeaturesReceipts.ContainsKey(featureId))
            {
                FeaturesReceipts[featureId] = receipt;
            }
            else
            {
                FeaturesReceipts.Add(featureId, receipt);
            }
        }
        internal bool HasFeature(string featId)
        {
            // A feature counts as owned whenever a receipt is stored under its id; the receipt
            // text is not checked.
            if (FeaturesReceipts == null)
                return false;
            return FeaturesReceipts.ContainsKey(featId);
        }
        #endregion Auxiliary
    }
}
