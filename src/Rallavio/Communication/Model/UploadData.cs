/*
 * Models one gallery upload as the server sends it, along with the response that wraps a single
 * upload. Counters, ownership ids and the status text come from JSON. Two derived properties turn
 * that raw data into something the app can show. IsMine compares the upload's ids with the ids
 * WebCommand holds for this device. DateString turns the server's creation stamp into a short date
 * in the current culture and caches the text for later reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;
using Rallavio.UI.Gallery.Data;
namespace Rallavio.Communication.Model
{
    [Serializable]
    public class UploadData
    {
        public const string STATUS_PUBLIC = "Público";
        public const string STATUS_PRIVATE = "Privado";
        public const string STATUS_DEACTIVATED = "Desativado";
        #region Serialized Data
        [JsonProperty(PropertyName = "upload_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UploadId { get; set; }
        [JsonProperty(PropertyName = "phone_id", NullValueHandling = NullValueHandling.Ignore)]
        public string PhoneId { get; set; }
        [JsonProperty(PropertyName = "fb_id", NullValueHandling = NullValueHandling.Ignore)]
        public string FbId { get; set; }
        [JsonProperty(PropertyName = "google_id", NullValueHandling = NullValueHandling.Ignore)]
        public string GoogleId { get; set; }
        [JsonProperty(PropertyName = "category", NullValueHandling = NullValueHandling.Ignore)]
        public string Category { get; set; }
        [JsonProperty(PropertyName = "model_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ModelId { get; set; }
        [JsonProperty(PropertyName = "model_data", NullValueHandling = NullValueHandling.Ignore)]
        public string ModelData { get; set; }
        [JsonProperty(PropertyName = "ip", NullValueHandling = NullValueHandling.Ignore)]
        public string Ip { get; set; }
        [JsonProperty(PropertyName = "date_created", NullValueHandling = NullValueHandling.Ignore)]
        public string DateCreated { get; set; }
        [JsonProperty(PropertyName = "likes", NullValueHandling = NullValueHandling.Ignore)]
        public int Likes { get; set; }
        [JsonProperty(PropertyName = "highlight", NullValueHandling = NullValueHandling.Ignore)]
        public int Highlight { get; set; }
        [JsonProperty(PropertyName = "downloads", NullValueHandling = NullValueHandling.Ignore)]
        public int Downloads { get; set; }
        [JsonProperty(PropertyName = "images", NullValueHandling = NullValueHandling.Ignore)]
        public List<ImageData> Images { get; set; }
        [JsonProperty(PropertyName = "liked", NullValueHandling = NullValueHandling.Ignore)]
        public int Liked { get; set; }
        [JsonProperty(PropertyName = "downloaded", NullValueHandling = NullValueHandling.Ignore)]
        public int Downloaded { get; set; }
        [JsonProperty(PropertyName = "position_likes", NullValueHandling = NullValueHandling.Ignore)]
        public string PositionLikes { get; set; }
        [JsonProperty(PropertyName = "position_downloads", NullValueHandling = NullValueHandling.Ignore)]
        public string PositionDownloads { get; set; }
        [JsonProperty(PropertyName = "gallery_status_description", NullValueHandling = NullValueHandling.Ignore)]
        public string GalleryStatus { get; set; }
        #endregion Serialized Data
        #region Auxiliary
        /// <summary>
        /// Caches the formatted date; an empty value means DateString has not been computed yet.
        /// </summary>
        private string strDate = string.Empty;
        public override string ToString()
        {
            List<string> strImages = new List<string>();
            Images.ForEach(imgData => { strImages.Add(imgData.ToString()); });
            return string.Format("[UploadData: UploadId={0}, PhoneId={1}, FbId={2}, GoogleId={3}, Category={4}, " +
                "ModelData={5}..., Ip={6}, DateCreated={7}, Likes={8}, Highlight={9}, Downloads={10},\n\t\t" +
                "Images={11} ]",
                UploadId, PhoneId, FbId, GoogleId, Category,
                ModelData != null ? ModelData.Substring(0, Math.Min(15, ModelData.Length)) : null, Ip, DateCreated, Likes, Highlight, Downloads, string.Join(", ", strImages.ToArray()));
        }
        /// <summary>
        /// True when any one of the phone, Facebook or Google ids matches the current user's id of
        /// the same kind; ids that are null or empty never count as a match.
        /// </summary>
        internal bool IsMine
        {
            get
            {
                bool isMine = false;
                if (!string.IsNullOrEmpty(PhoneId))
                {
                    isMine = isMine || PhoneId == WebCommand.PhoneID;
                }
                if (!string.IsNullOrEmpty(FbId))
                {
                    isMine = isMine || FbId == WebCommand.FacebookID;
                }
                if (!string.IsNullOrEmpty(GoogleId))
                {
                    isMine = isMine || GoogleId == WebCommand.GoogleID;
                }
                return isMine;
            }
        }
        internal string DateString
        {
            get
            {
                if (string.IsNullOrEmpty(strDate))
                {
                    // Only the part of DateCreated before the first '-' is used, and it is split
                    // on '_' into year, month and day, so "2019_03_07-..." becomes 2019, 3 and 7.
                    string[] dateParts = DateCreated.Split('-')[0].Split('_');
                    int year, month, day;
                    // Today's date is the fallback and stays in place when the stamp does not
                    // split into exactly three parts.
                    year = DateTime.Now.Year;
                    month = DateTime.Now.Month;
                    day = DateTime.Now.Day;
                    if (dateParts.Length == 3)
                    {
                        int.TryParse(dateParts[0], out year);
                        int.TryParse(dateParts[1], out month);
                        int.TryParse(dateParts[2], out day);
                    }
                    DateTime dt = new DateTime(year, month, day);
                    System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
                    // The result follows the device culture's short date pattern, so the same
                    // upload can show as 07/03/2019 or 3/7/2019 depending on the device.
                    strDate = dt.ToString(ci.DateTimeFormat.ShortDatePattern);
                }
                return strDate;
            }
        }
        #endregion Auxiliary
    }
    /// <summary>
    /// Wraps the upload the server returns after a gallery upload under the key data.
    /// </summary>
    public class UploadToGalleryResponse : IWebResponse
    {
        #region Serialized Data
        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public UploadData Data { get; set; }
        #endregion Serialized Data
    }
}
