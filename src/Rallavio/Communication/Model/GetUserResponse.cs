/*
 * A JSON list of users read from the "data" key, with an in-place sort that orders them ascending
 * by DateCreated.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using UnityEngine;

namespace Rallavio.Communication.Model
{
    public class GetUserResponse : IWebResponse
    {
        public GetUserResponse() { }
        [JsonProperty (PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public List<UserData> Users { get; set; }

         /// <summary>
         /// Users must be set before this call, because List.Sort is called on it directly.
         /// </summary>
         internal void SortData () {
                Users.Sort (SortUsers);

            }
            private  int SortUsers(UserData x, UserData y)
            {
              return x.DateCreated.CompareTo(y.DateCreated);
            }
    }
}
