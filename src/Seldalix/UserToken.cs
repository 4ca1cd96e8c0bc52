/*
 * Wraps a user token string read from the JSON "token" property.
 */
using Newtonsoft.Json;

namespace Seldalix
{
	[JsonObject(MemberSerialization.OptIn)]
	public class UserToken
	{
		[JsonProperty("token")]
		public string Token
		{
			get;
			set;
		}
	}
}
