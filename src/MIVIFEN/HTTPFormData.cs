/*
 * Holds one multipart form field: its name, raw bytes, optional content type and parameters.
 */
using System.Collections.Generic;

namespace MIVIFEN
{
	public class HTTPFormData
	{
		public string ContentType;
		public Dictionary<string, string> ExtraParameters;
		public string Field = "";
		public byte[] Data = new byte[0];
	}
}
