/*
 * Implements IWebResponse with no fields, so no reply data is parsed into it.
 */
using UnityEngine;

namespace Rallavio.Communication.Model
{
  public class DeleteModelResponse : IWebResponse
  {
    public DeleteModelResponse () { }
  }
}
