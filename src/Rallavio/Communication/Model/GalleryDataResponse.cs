/*
 * A JSON page of gallery uploads plus the total count, with helpers for the page count and
 * oldest-first sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using UnityEngine;

namespace Rallavio.Communication.Model
{
    public class GalleryDataResponse : IWebResponse
    {
      public GalleryDataResponse () { }

        /// <summary>
        /// A null JSON value leaves the property unset instead of overwriting it.
        /// </summary>
        [JsonProperty (PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public List<UploadData> Data { get; set; }

        [JsonProperty (PropertyName = "count", NullValueHandling = NullValueHandling.Ignore)]
        public int Count { get; set; }

        public override string ToString ()
        {
            var listStrings = new List<string> ();
            Data.ForEach ((obj) => listStrings.Add (obj.ToString ()));
            return string.Format ("[GalleryDataResponse: Count: {0}, Data=[\n\t{1}\n\t]]", Count, string.Join (",\n\t", listStrings.ToArray ()));
        }

        /// <summary>
        /// Rounds up: a Count of 25 with 10 items per page gives 3 pages, and a Count of 0 gives 0.
        /// The editor test flag forces 10.
        /// </summary>
        public int GetNumPages()
        {
          if (Application.isEditor && BuildConfig.TestGalleryPaging)
          return 10;
            return Mathf.CeilToInt((float) Count / BuildConfig.GalleryItemsPerPage);
        }

      /// <summary>
      /// Sorts Data in place, ascending by DateCreated through its CompareTo.
      /// </summary>
      internal void SortData () {
               Data.Sort (SortUploads);

           }
           private  int SortUploads(UploadData x, UploadData y)
           {
             return x.DateCreated.CompareTo(y.DateCreated);
           }
    }
}
