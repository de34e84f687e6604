/*
 * An IWebResponse with no fields; a reply body has nowhere to be stored.
 */
using UnityEngine;

namespace Rallavio.Communication.Model
{
  public  class DownloadModelResponse : IWebResponse
  {
    public DownloadModelResponse () { }
  }
}
