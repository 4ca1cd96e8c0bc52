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
		/// chunkSize is the number of bytes written since the last report, and timeTaken is the
		/// milliseconds they took. The final report passes 0 for both.
		/// </summary>
		public delegate void UploadProgressChangedEventHandler(int totalBytesWritten, int bytesTotal, int chunkSize, long timeTaken);

		private HTTPRequest.UploadProgressChangedEventHandler _progressChanged;

		private static string _userAgent;

		private byte[] _lastResponseData;

		private List<HTTPFormData> _formData;

		private string _formDataBoundary;

		/// <summary>
		/// Built once and cached for the process, for example "Name/1.2.3 (Windows NT 6.1; Win64;
		/// x64; en-US)".
		/// </summary>
		public static string UserAgent
		{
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
				stringBuilder.AppendFormat("{0}/{1}.{2}.{3}", new object[]
				{
					name.Name,
					versionInfo.FileMajorPart,
					versionInfo.FileMinorPart,
					versionInfo.FileBuildPart
				});
				string text = (Environment.OSVersion.Platform == PlatformID.Win32NT) ? "Windows NT" : "Windows";
				List<string> list = new List<string>
				{
					string.Format("{0} {1}.{2}", text, Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor)
				};
				if (Environment.Is64BitProcess)
				{
					list.Add("Win64");
					list.Add("x64");
				}
				list.Add(CultureInfo.InstalledUICulture.Name);
				if (list.Count > 0)
				{
					stringBuilder.AppendFormat(" ({0})", string.Join("; ", list));
				}
				return HTTPRequest._userAgent = stringBuilder.ToString();
			}
		}

		public HttpWebRequest Request
		{
			get;
			private set;
		}

		/// <summary>
		/// Add and remove retry the CompareExchange until no other thread has changed the handler
		/// list in between, so no lock is needed.
		/// </summary>
		public event HTTPRequest.UploadProgressChangedEventHandler ProgressChanged
		{
			add
			{
				HTTPRequest.UploadProgressChangedEventHandler uploadProgressChangedEventHandler = this._progressChanged;
				HTTPRequest.UploadProgressChangedEventHandler uploadProgressChangedEventHandler2;
				do
				{
					uploadProgressChangedEventHandler2 = uploadProgressChangedEventHandler;
					HTTPRequest.UploadProgressChangedEventHandler value2 = (HTTPRequest.UploadProgressChangedEventHandler)Delegate.Combine(uploadProgressChangedEventHandler2, value);
					uploadProgressChangedEventHandler = Interlocked.CompareExchange<HTTPRequest.UploadProgressChangedEventHandler>(ref this._progressChanged, value2, uploadProgressChangedEventHandler2);
				}
				while (uploadProgressChangedEventHandler != uploadProgressChangedEventHandler2);
			}
			remove
			{
				HTTPRequest.UploadProgressChangedEventHandler uploadProgressChangedEventHandler = this._progressChanged;
				HTTPRequest.UploadProgressChangedEventHandler uploadProgressChangedEventHandler2;
				do
				{
					uploadProgressChangedEventHandler2 = uploadProgressChangedEventHandler;
					HTTPRequest.UploadProgressChangedEventHandler value2 = (HTTPRequest.UploadProgressChangedEventHandler)Delegate.Remove(uploadProgressChangedEventHandler2, value);
					uploadProgressChangedEventHandler = Interlocked.CompareExchange<HTTPRequest.UploadProgressChangedEventHandler>(ref this._progressChanged, value2, uploadProgressChangedEventHandler2);
				}
				while (uploadProgressChangedEventHandler != uploadProgressChangedEventHandler2);
			}
		}

		public HTTPRequest(string url)
		{
			this.Request = (HttpWebRequest)WebRequest.Create(url);
			// A new connection is used per request. Gzip replies are unpacked automatically.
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
			// Handlers run synchronously on the uploading thread, between chunk writes.
			if (this._progressChanged != null)
			{
				this._progressChanged(totalBytesWritten, bytesTotal, chunkSize, timeTaken);
			}
		}

		public HttpWebResponse PostJSON(object jsonObject)
		{
			this.Request.ContentType = "application/json";
			this.Request.Method = "POST";
			string bodyContent = JsonConvert.SerializeObject(jsonObject);
			return this.Execute(bodyContent);
		}

		/// <summary>
		/// Each instance runs only once; a second call throws. A non-empty body takes precedence,
		/// and any appended form data is then not sent.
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
				// ContentLength must be set before the request stream is opened.
				this.Request.ContentLength = (long)bytes.Length;
				using (Stream requestStream = this.Request.GetRequestStream())
				{
					requestStream.Write(bytes, 0, bytes.Length);
				}
			}
			else
			{
				if (this._formData != null && this._formData.Count > 0)
				{
					// The whole multipart body is built in memory first so that its exact length
					// is known up front.
					List<byte> list = new List<byte>();
					list.AddRange(Encoding.UTF8.GetBytes(string.Format("--{0}\r\n", this._formDataBoundary)));
					// Only the last part's closing boundary gets the trailing "--" terminator.
					HTTPFormData hTTPFormData = this._formData[this._formData.Count - 1];
					foreach (HTTPFormData current in this._formData)
					{
						StringBuilder stringBuilder = new StringBuilder();
						if (current.ExtraParameters != null && current.ExtraParameters.Count > 0)
						{
							foreach (KeyValuePair<string, string> current2 in current.ExtraParameters)
							{
								// Double quotes are stripped from values so they cannot end the
								// quoted parameter early.
								stringBuilder.AppendFormat("; {0}=\"{1}\"", current2.Key, current2.Value.Replace("\"", ""));
							}
						}
						list.AddRange(Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"{1}\r\n", current.Field, stringBuilder)));
						if (current.ContentType != null)
						{
							list.AddRange(Encoding.UTF8.GetBytes(string.Format("Content-Type: {0}\r\n", current.ContentType)));
						}
						list.AddRange(Encoding.UTF8.GetBytes("\r\n"));
						list.AddRange(current.Data);
						list.AddRange(Encoding.UTF8.GetBytes(string.Format("\r\n--{0}{1}\r\n", this._formDataBoundary, (hTTPFormData == current) ? "--" : "")));
					}
					byte[] array = list.ToArray();
					list.Clear();
					this.Request.ContentLength = (long)array.Length;
					using (Stream requestStream2 = this.Request.GetRequestStream())
					{
						int bytesWritten = 0;
						DateTime? chunkStart = null;
						int bytesSinceReport = 0;
						int chunkSize;
						do
						{
							// Writes in chunks of 16384 bytes. A chunk shorter than that is the last
							// one.
							chunkSize = Math.Min(16384, array.Length - bytesWritten);
							if (chunkStart == null)
							{
								chunkStart = new DateTime?(DateTime.Now);
							}
							requestStream2.Write(array, bytesWritten, chunkSize);
							bytesWritten += chunkSize;
							bytesSinceReport += chunkSize;
							TimeSpan timeSpan = DateTime.Now.Subtract(chunkStart.Value);
							// Reports at most about every 500 ms. For example, 40 chunks written in
							// 600 ms report chunkSize 655360 and timeTaken 600.
							if (timeSpan.TotalMilliseconds >= 500.0)
							{
								this.ProgressChangedCall(bytesWritten, array.Length, bytesSinceReport, (long)timeSpan.TotalMilliseconds);
								chunkStart = null;
								bytesSinceReport = 0;
							}
						}
						while (chunkSize >= 16384 && bytesWritten < array.Length);
					}
					// Always ends with a full-length report, even when the upload finished in
					// under 500 ms.
					this.ProgressChangedCall(array.Length, array.Length, 0, 0L);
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
				case WebExceptionStatus.Success:
				// HTTP error statuses keep the server's reply, so the caller can read its error
				// body, for example through Helpers.ParseErrorJSON.
				case WebExceptionStatus.ProtocolError:
					this.Response = (HttpWebResponse)ex.Response;
					break;
				// Other failures become plain Exceptions that name only the host. The WebException
				// is not attached.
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
				byte[] array;
				do
				{
					array = binaryReader.ReadBytes(4096);
					memoryStream.Write(array, 0, array.Length);
					if (progressHandler != null && this.Response.ContentLength > 0)
					{
						progressHandler((double)memoryStream.Length * 1.0 / (double)this.Response.ContentLength * 100.0);
					}
				}
				while (array.Length > 0);
				this._lastResponseData = memoryStream.ToArray();
				memoryStream.Dispose();
				responseStream.Close();
			}
			// The response is closed after reading, and the cached bytes stay usable. With no
			// response stream the result is null.
			this.Response.Close();
			return this._lastResponseData;
		}

		public string GetResponseText()
		{
			byte[] responseData = this.GetResponseData(null);
			// Decoded as UTF-8 whatever charset the reply declares.
			return Encoding.UTF8.GetString(responseData);
		}

		public T GetResponseJSON<T>()
		{
			return JsonConvert.DeserializeObject<T>(this.GetResponseText());
		}

		public void AppendFormData(string fieldName, byte[] fieldData, string contentType = null, Dictionary<string, string> extraParameters = null)
		{
			// The first call fixes the boundary from the current tick count and sets the multipart
			// Content-Type. Later calls only add parts.
			if (this._formData == null)
			{
				this._formData = new List<HTTPFormData>();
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
