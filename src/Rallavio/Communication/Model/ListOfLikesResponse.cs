/*
 * Wraps a list of like records. Without a JsonProperty, Newtonsoft matches the key by the property
 * name.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Rallavio.Communication.Model
{
  public  class ListOfLikesResponse : IWebResponse
  {
    public ListOfLikesResponse () { }

    public List<ModelLikeData> Data { get; set; }
  }
}
