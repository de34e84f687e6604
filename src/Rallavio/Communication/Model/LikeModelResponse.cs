/*
 * An IWebResponse implementation with only an empty constructor.
 */
using UnityEngine;

namespace Rallavio.Communication.Model
{
  public  class LikeModelResponse : IWebResponse
  {
    public LikeModelResponse () { }
  }
}
