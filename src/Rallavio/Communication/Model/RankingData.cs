/*
 * Models one leaderboard row and the list response that carries the rows. Each row holds the
 * user's profile as a nested JSON string in UserData. The Extra property parses that string the
 * first time it is read and keeps the result. The name and icon accessors all read from Extra, so
 * none of them returns null because of a missing or malformed profile string.
 */
using Rallavio.UI.Login;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace Rallavio.Communication.Model
{
    [Serializable]
    public class RankingData
    {
        /// <summary>
        /// Holds the parsed profile after the first read of Extra; it is never cleared, so a later
        /// change to UserData is not parsed again.
        /// </summary>
        [JsonIgnore]
        private UserDataExtra _extra;
        public RankingData() { }
        #region Serialized Data
        [JsonProperty(PropertyName = "user_id_related", NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }
        [JsonProperty(PropertyName = "phone_ids", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> PhoneIds { get; set; }
        [JsonProperty(PropertyName = "user_data_related", NullValueHandling = NullValueHandling.Ignore)]
        public string UserData { get; set; }
        [JsonProperty(PropertyName = "user_id_related_liked", NullValueHandling = NullValueHandling.Ignore)]
        public int Liked { get; set; }
        [JsonProperty(PropertyName = "position_ranking_related", NullValueHandling = NullValueHandling.Ignore)]
        public int Position { get; set; }
        #endregion Serialized Data
        #region Auxiliary
        [JsonIgnore]
        internal UserDataExtra Extra
        {
            get
            {
                // Parsing happens only on the first read, and every later read returns the same
                // object.
                if (_extra == null)
                {
                    if (!string.IsNullOrEmpty(UserData))
                    {
                        try
                        {
                            _extra = JsonConvert.DeserializeObject<UserDataExtra>(UserData);
                        }
                        catch (Exception ex)
                        {
                            // Malformed profile JSON is logged and replaced by an empty profile
                            // stamped with the current time, so callers still get a usable object.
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
        internal string PhoneId { get { return PhoneIds != null && PhoneIds.Count > 0 ? PhoneIds[0] : string.Empty; } }
        [JsonIgnore]
        internal bool HasProfile { get { return (this.NameNoun != string.Empty && this.NameAdjective != string.Empty && this.NameNumber != 0 && this.Icon != string.Empty); } }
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
        #endregion Auxiliary
    }
    public class RankingResponse : IWebResponse
    {
        #region Serialized Data
        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public List<RankingData> Data { get; set; }
        #endregion Serialized Data
    }
}
