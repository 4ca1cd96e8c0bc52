/*
 * Holds an account as read from JSON, with derived values for display size and remaining uploads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Seldalix
{
	public class User
	{
		[JsonProperty("max_filesize")]
		public long MaxFileSize;

		[JsonProperty("plan")]
		public string Plan;

		[JsonProperty("email")]
		public string Email;

		[JsonProperty("id")]
		public string UserID;

		[JsonProperty("daily_upload_allowance")]
		public int? DailyUploadAllowance = null;

		[JsonProperty("uploads_today")]
		public int UploadsToday;

		[JsonProperty("file_count")]
		public int FileCount;

		/// <summary>
		/// Divides by 1024 while the size is at least 1024 and a larger unit remains. For example,
		/// 1536 gives "1.5Kb" and 500 gives "500b"; sizes beyond terabytes stay in Tb.
		/// </summary>
		public string FormattedMaxFileSize
		{
			get
			{
				double size = this.MaxFileSize;
				Queue<string> queue = new Queue<string>(new List<string>
				{
					"b",
					"Kb",
					"Mb",
					"Gb",
					"Tb"
				});
				string formatted = size + queue.Dequeue();
				while (size >= 1024.0 && queue.Count > 0)
				{
					size /= 1024.0;
					formatted = size + queue.Dequeue();
				}
				return formatted;
			}
		}

		/// <summary>
		/// With no daily allowance it returns 1; otherwise it returns the allowance minus today's
		/// uploads, floored at 0, so an allowance of 5 with 7 uploads gives 0.
		/// </summary>
		public int UploadsRemaining
		{
			get
			{
				if (!this.DailyUploadAllowance.HasValue)
				{
					return 1;
				}
				return Math.Max(0, this.DailyUploadAllowance.Value - this.UploadsToday);
			}
		}
	}
}
