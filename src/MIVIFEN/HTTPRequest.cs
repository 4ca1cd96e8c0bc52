/*
 * Wraps one HttpWebRequest so a caller can send a single JSON or multipart form body and read the
 * reply. The constructor turns keep-alive off, enables gzip decoding and sets a cached user agent.
 * A caller then either calls PostJSON, or queues fields with AppendFormData and calls Execute;
 * Execute runs once, and a second call throws. Execute writes the body, reports upload progress
 * through ProgressChanged, stores the response, and turns transport failures into plain
 * exceptions. GetResponseData, GetResponseText and GetResponseJSON then read that response; the
 * raw bytes are read once and cached, so repeated calls return the same data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace MIVIFEN
{
	public class HTTPRequest
	{
		/// <summary>
		/// Receives the bytes sent so far, the full body length, the bytes sent since the previous
		/// report, and the milliseconds that span took.
		/// </summary>
		public delegate void UploadProgressChangedEventHandler(int totalBytesWritten, int bytesTotal, int chunkSize, long timeTaken);

		private HTTPRequest.UploadProgressChangedEventHandler _progressChanged;

		/// <summary>
		/// Filled on the first read of UserAgent and returned as is on later reads.
		/// </summary>
		private static string _userAgent;

		/// <summary>
		/// Response body cached by GetResponseData; null until it has been read.
		/// </summary>
		private byte[] _lastResponseData;

		/// <summary>
		/// Multipart fields in the order they were appended; null until the first AppendFormData
		/// call, and Execute then sends no form body.
		/// </summary>
		private List<HTTPFormData> _formData;

		/// <summary>
		/// Used by both the Content-Type header and every part separator, so the header and the
		/// body always agree.
		/// </summary>
		private string _formDataBoundary;

		public static string UserAgent
		{
			// Builds a string shaped like "Name/major.minor.build (Windows NT major.minor; Win64;
			// x64; culture)". The name comes from the executing assembly, the numbers from its
			// file version, and the culture from the installed UI culture; Win64 and x64 appear
			// only in a 64-bit process.
			get
			{
				if (HTTPRequest._userAgent != null)
				{
					return HTTPRequest._userAgent;
				}
				StringBuilder stringBuilder = new StringBuilder();
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				AssemblyName name = executingAssembly.GetName();
				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
				stringBuilder.AppendFormat("{0}/{1}.{2}.{3}", name.Name, versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart);
				// Any platform other than Win32NT is reported as plain "Windows".
				string platform = (Environment.OSVersion.Platform == PlatformID.Win32NT) ? "Windows NT" : "Windows";
				List<string> comments = new List<string>
				{
					string.Format("{0} {1}.{2}", platform, Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor)
				};
				if (Environment.Is64BitProcess)
				{
					comments.Add("Win64");
					comments.Add("x64");
				}
				comments.Add(CultureInfo.InstalledUICulture.Name);
				if (comments.Count > 0)
				{
					stringBuilder.AppendFormat(" ({0})", string.Join("; ", comments));
				}
				return HTTPRequest._userAgent = stringBuilder.ToString();
			}
		}

		public HttpWebRequest Request
		{
			get;
			private set;
		}

		public event HTTPRequest.UploadProgressChangedEventHandler ProgressChanged
		{
			// Stores the combined delegate only if no other thread changed the field since it was
			// read, and retries otherwise, so concurrent subscriptions are not lost; remove
			// follows the same loop.
			add
			{
				HTTPRequest.UploadProgressChangedEventHandler current = this._progressChanged;
				HTTPRequest.UploadProgressChangedEventHandler previous;
				do
				{
					previous = current;
					HTTPRequest.UploadProgressChangedEventHandler combined = (HTTPRequest.UploadProgressChangedEventHandler)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange<HTTPRequest.UploadProgressChangedEventHandler>(ref this._progressChanged, combined, previous);
				}
				while (current != previous);
			}
			remove
			{
				HTTPRequest.UploadProgressChangedEventHandler current = this._progressChanged;
				HTTPRequest.UploadProgressChangedEventHandler previous;
				do
				{
					previous = current;
					HTTPRequest.UploadProgressChangedEventHandler remaining = (HTTPRequest.UploadProgressChangedEventHandler)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange<HTTPRequest.UploadProgressChangedEventHandler>(ref this._progressChanged, remaining, previous);
				}
				while (current != previous);
			}
		}

		public HTTPRequest(string url)
		{
			// The cast assumes an http or https URL, because other schemes give a different
			// WebRequest type and the cast throws.
			this.Request = (HttpWebRequest)WebRequest.Create(url);
			this.Request.KeepAlive = false;
			this.Request.AutomaticDecompression = DecompressionMethods.GZip;
			this.Request.UserAgent = HTTPRequest.UserAgent;
		}

		public HttpWebResponse Response
		{
			get;
			private set;
		}

		private void ProgressChangedCall(int totalBytesWritten, int bytesTotal, int chunkSize, long timeTaken)
		{
			// Does nothing when no handler is attached.
			if (this._progressChanged != null)
			{
				this._progressChanged(totalBytesWritten, bytesTotal, chunkSize, timeTaken);
			}
		}

		/// <summary>
		/// Sets the JSON content type and POST method, then passes the serialized text to Execute,
		/// which writes it as UTF-8.
		/// </summary>
		public HttpWebResponse PostJSON(object jsonObject)
		{
			this.Request.ContentType = "application/json";
			this.Request.Method = "POST";
			string bodyContent = JsonConvert.SerializeObject(jsonObject);
			return this.Execute(bodyContent);
		}

		/// <summary>
		/// A non-empty bodyContent is sent as UTF-8 and takes precedence over any appended form
		/// fields; an empty one sends the form fields if there are any, or no body at all.
		/// </summary>
		public HttpWebResponse Execute(string bodyContent = "")
		{
			if (this.Response != null)
			{
				throw new Exception("This request has already been executed.");
			}
			if (bodyContent != "")
			{
				byte[] bytes = Encoding.UTF8.GetBytes(bodyContent);
				this.Request.ContentLength = bytes.Length;
				using (Stream requestStream = this.Request.GetRequestStream())
				{
					requestStream.Write(bytes, 0, bytes.Length);
				}
			}
			else
			{
				if (this._formData != null && this._formData.Count > 0)
				{
					List<byte> body = new List<byte>();
					// The opening boundary is written once, and each part then ends with the next
					// boundary line, so no delimiter is doubled.
					body.AddRange(Encoding.UTF8.GetBytes(string.Format("--{0}\r\n", this._formDataBoundary)));
					HTTPFormData lastFormData = this._formData[this._formData.Count - 1];
					foreach (HTTPFormData formData in this._formData)
					{
						StringBuilder stringBuilder = new StringBuilder();
						if (formData.ExtraParameters != null && formData.ExtraParameters.Count > 0)
						{
							foreach (KeyValuePair<string, string> parameter in formData.ExtraParameters)
							{
								// Each extra parameter is appended to the Content-Disposition line
								// with double quotes removed, so it cannot close the quoted value
								// early; for example, filename a.txt gives name="file";
								// filename="a.txt".
								stringBuilder.AppendFormat("; {0}=\"{1}\"", parameter.Key, parameter.Value.Replace("\"", ""));
							}
						}
						body.AddRange(Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"{1}\r\n", formData.Field, stringBuilder)));
						if (formData.ContentType != null)
						{
							body.AddRange(Encoding.UTF8.GetBytes(string.Format("Content-Type: {0}\r\n", formData.ContentType)));
						}
						body.AddRange(Encoding.UTF8.GetBytes("\r\n"));
						body.AddRange(formData.Data);
						// After the last part the boundary gets a trailing "--", which ends the
						// multipart body. Parts are compared by reference, and each AppendFormData
						// call adds a new object.
						body.AddRange(Encoding.UTF8.GetBytes(string.Format("\r\n--{0}{1}\r\n", this._formDataBoundary, (lastFormData == formData) ? "--" : "")));
					}
					byte[] bodyBytes = body.ToArray();
					body.Clear();
					// ContentLength has to be set before GetRequestStream is called, since
					// HttpWebRequest rejects changes once the stream is open.
					this.Request.ContentLength = bodyBytes.Length;
					using (Stream requestStream = this.Request.GetRequestStream())
					{
						int bytesWritten = 0;
						DateTime? chunkStart = null;
						int bytesSinceReport = 0;
						int chunkSize;
						// Writes in 16384-byte chunks and stops after a short chunk or once every
						// byte is sent. For example, a 40000-byte body goes out as 16384, 16384
						// and 7232 bytes, while a 32768-byte body stops after two full chunks.
						do
						{
							chunkSize = Math.Min(16384, bodyBytes.Length - bytesWritten);
							if (chunkStart == null)
							{
								chunkStart = DateTime.Now;
							}
							requestStream.Write(bodyBytes, bytesWritten, chunkSize);
							bytesWritten += chunkSize;
							bytesSinceReport += chunkSize;
							TimeSpan timeSpan = DateTime.Now.Subtract(chunkStart.Value);
							// A timing window opens at the first chunk after each report. Once it
							// has lasted 500 ms, the event gets that window's bytes and
							// milliseconds, and both counters reset.
							if (timeSpan.TotalMilliseconds >= 500.0)
							{
								this.ProgressChangedCall(bytesWritten, bodyBytes.Length, bytesSinceReport, (long)timeSpan.TotalMilliseconds);
								chunkStart = null;
								bytesSinceReport = 0;
							}
						}
						while (chunkSize >= 16384 && bytesWritten < bodyBytes.Length);
					}
					// A final report with equal totals and zero chunk size and time marks
					// completion; it is sent even when no timed report fired.
					this.ProgressChangedCall(bodyBytes.Length, bodyBytes.Length, 0, 0L);
				}
			}
			try
			{
				this.Response = (HttpWebResponse)this.Request.GetResponse();
			}
			catch (WebException ex)
			{
				this.Response = null;
				switch (ex.Status)
				{
				// ProtocolError means the server answered with an error status, so its response is
				// kept and returned for the caller to read. Other statuses become an Exception
				// that names only the host.
				case WebExceptionStatus.Success:
				case WebExceptionStatus.ProtocolError:
					this.Response = (HttpWebResponse)ex.Response;
					break;
				case WebExceptionStatus.NameResolutionFailure:
					throw new Exception(string.Format("The host '{0}' could not be resolved.", this.Request.Host));
				case WebExceptionStatus.ConnectFailure:
				case WebExceptionStatus.Timeout:
					throw new Exception(string.Format("A connection could not be established to '{0}'", this.Request.Host));
				case WebExceptionStatus.SecureChannelFailure:
				case WebExceptionStatus.TrustFailure:
					throw new Exception(string.Format("A secure connection could not be established with '{0}'", this.Request.Host));
				default:
					throw new Exception(string.Format("There was an error communicating with '{0}'", this.Request.Host));
				}
			}
			return this.Response;
		}

		/// <summary>
		/// Reads the body once and caches it, and later calls return the same array.
		/// progressHandler receives the percentage of ContentLength read so far, and is not called
		/// when the reply gives no length, as a chunked or unpacked gzip reply does.
		/// </summary>
		public byte[] GetResponseData(Action<double> progressHandler = null)
		{
			if (this.Response == null)
			{
				throw new Exception("This request has not been executed yet.");
			}
			if (this._lastResponseData != null)
			{
				return this._lastResponseData;
			}
			MemoryStream memoryStream = new MemoryStream();
			Stream responseStream = this.Response.GetResponseStream();
			if (responseStream != null)
			{
				BinaryReader binaryReader = new BinaryReader(responseStream);
				byte[] chunk;
				do
				{
					// ReadBytes returns an empty array once the stream is exhausted, which ends
					// the loop, and that last read reports progress again. For example, with
					// ContentLength 8192 the handler receives 50 after the first 4096-byte chunk.
					chunk = binaryReader.ReadBytes(4096);
					memoryStream.Write(chunk, 0, chunk.Length);
					if (progressHandler != null && this.Response.ContentLength > 0)
					{
						progressHandler((double)memoryStream.Length / this.Response.ContentLength * 100.0);
					}
				}
				while (chunk.Length > 0);
				// Caching happens only when a stream exists; without one the method returns null
				// and nothing is cached.
				this._lastResponseData = memoryStream.ToArray();
				memoryStream.Dispose();
				responseStream.Close();
			}
			// The response is closed after the first read, so later calls are served from the
			// cache.
			this.Response.Close();
			return this._lastResponseData;
		}

		public string GetResponseText()
		{
			byte[] responseData = this.GetResponseData();
			// Decodes the bytes as UTF-8 whatever charset the response declares.
			return Encoding.UTF8.GetString(responseData);
		}

		public T GetResponseJSON<T>()
		{
			// Deserializes the cached text, so it can follow GetResponseText without another
			// network read.
			return JsonConvert.DeserializeObject<T>(this.GetResponseText());
		}

		public void AppendFormData(string fieldName, byte[] fieldData, string contentType = null, Dictionary<string, string> extraParameters = null)
		{
			// The first call creates the list, picks the boundary and sets the multipart
			// Content-Type; later calls only append, so every field shares one boundary. Fields
			// must be added before Execute builds the body.
			if (this._formData == null)
			{
				this._formData = new List<HTTPFormData>();
				// The boundary is ten dashes followed by the current tick count in lowercase hex.
				this._formDataBoundary = "----------" + DateTime.Now.Ticks.ToString("x");
				this.Request.ContentType = "multipart/form-data; boundary=" + this._formDataBoundary;
			}
			HTTPFormData item = new HTTPFormData
			{
				Field = fieldName,
				Data = fieldData,
				ContentType = contentType,
				ExtraParameters = extraParameters
			};
			this._formData.Add(item);
		}
	}
}
