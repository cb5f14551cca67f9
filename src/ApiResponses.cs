/*
 * Property classes shaped for JSON answers. The JsonProperty attribute makes Newtonsoft.Json read
 * a token answer's "info" member into AccessToken.
 */
using Newtonsoft.Json;

namespace ManagedCSharp
{
    public class checkResponse
    {
        public bool valid { get; set; }
        public string ServiceOrderId { get; set; }
        public string errorMessage { get; set; }
        public checkResponse()
        {
        }
    }
    public class exportResponse
    {
        public bool success { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public exportResponse()
        {
        }
    }
    public class TokenResponseTemp
    {
        [JsonProperty("info")]
        public string AccessToken { get; set; }
    }

}
