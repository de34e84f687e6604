/*
 * An IWebResponse with only a constructor, usable where no reply data is parsed.
 */
using UnityEngine;

namespace Rallavio.Communication.Model
{
  public class EmptyWebResponse : IWebResponse
  {
    public EmptyWebResponse () { }
  }
}
