/*
 * Holds an ad receipt as three optional strings that Json.NET reads and writes under the keys
 * Store, TransactionID and Payload.
 */
using UnityEngine;
using Newtonsoft.Json;
namespace Rallavio.Communication.Model
{
    public class StrAdReceipt
    {
        #region Serialized Data
        [JsonProperty(PropertyName = "Store", NullValueHandling = NullValueHandling.Ignore)]
        public string UploadImageId { get; set; }
        [JsonProperty(PropertyName = "TransactionID", NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionID { get; set; }
        [JsonProperty(PropertyName = "Payload", NullValueHandling = NullValueHandling.Ignore)]
        public string Payload { get; set; }
        #endregion Serialized Data
    }
}
