using Newtonsoft.Json;

namespace Rallavio.Communication.Model
{
    /// <summary>
    /// Base of every reply from the web API; the server marks each reply with "success".
    /// </summary>
    public class IWebResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
