/*
 * Turns an error reply into an Error, and uses reflection to turn an options object into a URL
 * query string.
 */
using System;
using System.Reflection;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seldalix
{
	public class Helpers
	{
		/// <summary>
		/// Expects a body like {"error":{"message":...,"code":...}}. Malformed JSON or a missing
		/// "error" key throws inside the try, and any such failure yields code 500 with a generic
		/// message.
		/// </summary>
		public static Error ParseErrorJSON(string json)
		{
			Error result;
			try
			{
				JObject errorObject = JObject.Parse(json);
				result = JsonConvert.DeserializeObject<Error>(errorObject["error"].ToString());
			}
			catch (Exception)
			{
				result = new Error
				{
					Code = 500,
					Message = "An unexpected error occurred"
				};
			}
			return result;
		}

		/// <summary>
		/// Skips null properties and joins the rest with "&amp;", using the QueryString attribute
		/// name when present. DateTime values go out as UTC ISO text and booleans in lower case;
		/// for example, Page 2 and All true give page=2&amp;all=true.
		/// </summary>
		public static string ToQueryString<T>(T o)
		{
			int pairsWritten = 0;
			StringBuilder stringBuilder = new StringBuilder();
			PropertyInfo[] properties = typeof(T).GetProperties();
			for (int i = 0; i < properties.Length; i++)
			{
				PropertyInfo propertyInfo = properties[i];
				object value = propertyInfo.GetValue(o, null);
				if (value != null)
				{
					if (pairsWritten != 0)
					{
						stringBuilder.Append("&");
					}
					string key = propertyInfo.Name;
					object[] customAttributes = propertyInfo.GetCustomAttributes(typeof(QueryStringAttribute), true);
					if (customAttributes.Length > 0 && customAttributes[0] is QueryStringAttribute)
					{
						key = (customAttributes[0] as QueryStringAttribute).Name;
					}
					string valueText = value.ToString();
					if (value is DateTime)
					{
						valueText = ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
					}
					else
					{
						if (value is bool)
						{
							valueText = valueText.ToLower();
						}
					}
					stringBuilder.AppendFormat("{0}={1}", key, HttpUtility.UrlEncode(valueText));
					pairsWritten++;
				}
			}
			return stringBuilder.ToString();
		}
	}
}
