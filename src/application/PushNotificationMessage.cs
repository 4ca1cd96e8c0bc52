/*
 * Pairs a message type string with its raw JSON data object, read from "type" and "data".
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace application
{
	[JsonObject(MemberSerialization.OptIn)]
	public class PushNotificationMessage
	{
        [JsonProperty("data")]
        public JObject Data
		{
			get;
			set;
		}

		[JsonProperty("type")]
		public string Type
		{
			get;
			set;
		}
	}
}
