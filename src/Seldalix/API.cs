using System;
using System.Collections.Generic;
using System.Net;
using MIVIFEN;

namespace Seldalix
{
	/// <summary>
	/// The service's client. Every call goes through an HTTPRequest that carries the token in the
	/// Authorization header, and an error reply becomes the exception that its code names.
	/// </summary>
	public class API
	{
		private readonly string _baseUrl;

		private Token _token;

		private HTTPRequest _uploadRequest;

		private bool _uploadCancelled;

		/// <summary>
		/// An empty baseUrl means the service's own host.
		/// </summary>
		public API(string baseUrl)
		{
			this._baseUrl = string.IsNullOrEmpty(baseUrl) ? "https://api.uploads.example/" : baseUrl;
		}

		public User AuthenticatedUser
		{
			get;
			private set;
		}

		public bool IsAuthenticated
		{
			get
			{
				return this._token != null && this.AuthenticatedUser != null;
			}
		}

		public void Authenticate(string username, string password)
		{
			this._token = null;
			this.AuthenticatedUser = null;
			HTTPRequest request = this.CreateRequest("POST", "token");
			request.PostJSON(new Dictionary<string, string>
			{
				{ "username", username },
				{ "password", password }
			});
			this._token = API.ReadResponse<Token>(request);
			this.RefreshUser();
		}

		public void RefreshUser()
		{
			HTTPRequest request = this.CreateRequest("GET", "user");
			request.Execute();
			this.AuthenticatedUser = API.ReadResponse<User>(request);
		}

		public List<File> GetUsersFiles(GetUsersFilesOptions options)
		{
			HTTPRequest request = this.CreateRequest("GET", "files?" + Helpers.ToQueryString(options));
			request.Execute();
			return API.ReadResponse<List<File>>(request);
		}

		public void DeleteFile(File file)
		{
			HTTPRequest request = this.CreateRequest("DELETE", "files/" + Uri.EscapeDataString(file.ID));
			request.Execute();
			API.ReadResponse<object>(request);
		}

		/// <summary>
		/// Blocks until the service answers. CancelUpload, from any thread or from progressHandler,
		/// aborts it, and this then throws.
		/// </summary>
		public File UploadFile(string path, string uploadFilename, HTTPRequest.UploadProgressChangedEventHandler progressHandler)
		{
			HTTPRequest request = this.CreateRequest("POST", "files");
			request.AppendFormData("file", System.IO.File.ReadAllBytes(path), "application/octet-stream", new Dictionary<string, string>
			{
				{ "filename", uploadFilename ?? System.IO.Path.GetFileName(path) }
			});
			if (progressHandler != null)
			{
				request.ProgressChanged += progressHandler;
			}
			// Runs after progressHandler between chunk writes, so a cancel made before the reply
			// is asked for stops the upload even where Abort alone would not.
			request.ProgressChanged += delegate
			{
				if (this._uploadCancelled)
				{
					throw new WebException("The upload was cancelled.", WebExceptionStatus.RequestCanceled);
				}
			};
			this._uploadCancelled = false;
			this._uploadRequest = request;
			try
			{
				request.Execute();
			}
			finally
			{
				this._uploadRequest = null;
			}
			return API.ReadResponse<File>(request);
		}

		public void CancelUpload()
		{
			HTTPRequest request = this._uploadRequest;
			if (request != null)
			{
				this._uploadCancelled = true;
				request.Request.Abort();
			}
		}

		/// <summary>
		/// A fresh one-time token for opening the service's web pages as this user.
		/// </summary>
		public UserToken GetUserToken()
		{
			HTTPRequest request = this.CreateRequest("POST", "user/token");
			request.Execute();
			return API.ReadResponse<UserToken>(request);
		}

		/// <summary>
		/// Null until signed in.
		/// </summary>
		public Token GetToken()
		{
			return this._token;
		}

		private HTTPRequest CreateRequest(string method, string path)
		{
			HTTPRequest request = new HTTPRequest(this._baseUrl + path);
			request.Request.Method = method;
			if (this._token != null)
			{
				request.Request.Headers[HttpRequestHeader.Authorization] = this._token.Value;
			}
			return request;
		}

		private static T ReadResponse<T>(HTTPRequest request)
		{
			if ((int)request.Response.StatusCode < 400)
			{
				return request.GetResponseJSON<T>();
			}
			Error error = Helpers.ParseErrorJSON(request.GetResponseText());
			switch (error.Code)
			{
			case 401:
				throw new UnauthorisedUserException(error.Message);
			case 403:
				throw new AccountNotActivatedException(error.Message);
			case 404:
				throw new InvalidFileException(error.Message);
			case 413:
				throw new FileTooLargeException(error.Message);
			case 429:
				throw new DailyUploadLimitExceededException(error.Message);
			default:
				throw new Exception(error.Message);
			}
		}
	}
}
