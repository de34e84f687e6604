/*
 * One like record read from JSON: ids, a ranking position, a liked value stored as an int, a
 * creation string, and an embedded JSON string of profile data. The embedded string is parsed
 * lazily into UserDataExtra, which the name and icon properties read. The creation string is
 * parsed lazily into a DateTime that is cached as ticks.
 */
using System;

using Newtonsoft.Json;

using UnityEngine;

namespace Rallavio.Communication.Model
{
	[System.Serializable]
	public class ModelLikeData
	{
		public ModelLikeData() { }

		[JsonProperty(PropertyName = "upload_id", NullValueHandling = NullValueHandling.Ignore)]
		public string UploadId { get; set; }

		[JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
		public string UserId { get; set; }

		[JsonProperty(PropertyName = "phone_id", NullValueHandling = NullValueHandling.Ignore)]
		public string PhoneId { get; set; }

		[JsonProperty(PropertyName = "position_ranking_related", NullValueHandling = NullValueHandling.Ignore)]
		public int Position { get; set; }

		[JsonProperty(PropertyName = "user_data_related", NullValueHandling = NullValueHandling.Ignore)]
		public string UserData { get; set; }

		[JsonProperty(PropertyName = "user_id_related_liked", NullValueHandling = NullValueHandling.Ignore)]
		public int Liked { get; set; }

		[JsonProperty(PropertyName = "date_created", NullValueHandling = NullValueHandling.Ignore)]
		public string DateCreated { get; set; }

		[JsonIgnore]
		private UserDataExtra _extra;

		/// <summary>
		/// Parsed once and cached. A parse error is logged and gives a fresh UserDataExtra after
		/// OnCreate, the same as an empty string does. A literal "null" string deserializes to
		/// null, which leaves Extra null and retried on each access; the null checks below handle
		/// this.
		/// </summary>
		[JsonIgnore]
		internal UserDataExtra Extra
		{
			get
			{
				if (_extra == null)
				{
					if (!string.IsNullOrEmpty(this.UserData))
					{
						try
						{
							_extra = JsonConvert.DeserializeObject<UserDataExtra>(this.UserData);
						}
						catch(Exception e)
						{
							Debug.LogError(e.Message);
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

		/// <summary>
		/// True only when the adjective, the noun and the icon all differ from the empty string and
		/// the number is non-zero.
		/// </summary>
		[JsonIgnore]
		internal bool HasProfile {
			get {
				return NameNoun != string.Empty && NameAdjective != string.Empty && NameNumber != 0 && Icon != string.Empty;
			}
		}

		/// <summary>
		/// Joins the parts with no separator: "Happy", "Fox" and 7 give "HappyFox7".
		/// </summary>
		[JsonIgnore]
		internal string Name {
			get {
				return Extra != null ? Extra.NameAdjective + Extra.NameNoun + Extra.NameNumber : string.Empty;
			}
		}

		[JsonIgnore]
		internal string NameAdjective {
			get {
				return Extra != null ? Extra.NameAdjective : string.Empty;
			}
		}

		[JsonIgnore]
		internal string NameNoun {
			get {
				return Extra != null ? Extra.NameNoun : string.Empty;
			}
		}

		[JsonIgnore]
		internal int NameNumber {
			get {
				return Extra != null ? Extra.NameNumber : 0;
			}
		}

		[JsonIgnore]
		internal string Icon {
			get {
				return Extra != null ? Extra.Icon : string.Empty;
			}
		}
		
		/// <summary>
		/// Zero means the creation date has not been parsed yet.
		/// </summary>
		[JsonIgnore]
		private long dateCreatedTicks;
		
		/// <summary>
		/// Expects "year-month-day hour:minute:second" with a single space between the two halves.
		/// Missing parts or non-numeric text throw from the array index or int.Parse. An empty
		/// DateCreated returns the zero-tick DateTime, DateTime.MinValue.
		/// </summary>
		[JsonIgnore]
		internal System.DateTime  DateTimeCreated
		{
			get
			{
				if (!string.IsNullOrEmpty(DateCreated) && dateCreatedTicks == 0)
				{
					var  dateSplit = DateCreated.Split(' ');
					var date   = dateSplit[0].Split('-');
					var time   = dateSplit[1].Split(':');
					var   dateTime = new System.DateTime(int.Parse(date[0]), int.Parse(date[1]), int.Parse(date[2]), int.Parse(time[0]), int.Parse(time[1]), int.Parse(time[2]));
					dateCreatedTicks = dateTime.Ticks;
					
					Debug.LogFormat (  @"Parsing Date Created >> Name: {0}, Date: <b>{1} | {2}</b> ", UploadId, dateTime.ToShortDateString(), dateTime.ToShortTimeString ());
				}

				return new System.DateTime(dateCreatedTicks);
			}
		} 
	}
}
