/*
 * An empty response type with no data, usable wherever an IWebResponse is expected.
 */
using UnityEngine;

namespace Rallavio.Communication.Model
{
  public class HighlightModelResponse : IWebResponse
  {
    public HighlightModelResponse () { }
  }
}
