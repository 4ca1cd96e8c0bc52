/*
 * Wraps a single token string read from the JSON "token" property.
 */
using Newtonsoft.Json;

namespace Seldalix
{
	[JsonObject(MemberSerialization.OptIn)]
	public class Token
	{
		[JsonProperty("token")]
		public string Value
		{
			get;
			set;
		}
	}
}
