/*
 * Defines an empty response type for ranking-update requests.
 */
using Rallavio.UI.Login;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
namespace Rallavio.Communication.Model
{
    public class UpdateRankingResponse : IWebResponse
    {
    }
}
