/*
 * Maps the message and code of an API error object; only these two marked properties take part in
 * JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seldalix
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Error
    {
        [JsonProperty("message")]
        public string Message
        {
            get;
            set;
        }

        [JsonProperty("code")]
        public int Code
        {
            get;
            set;
        }
    }
}
