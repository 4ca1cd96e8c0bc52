/*
 * Carries optional filters for a file listing; ToQueryString writes only the properties that are
 * set, keyed by each QueryString name.
 */
using System;
using System.Web;

namespace Seldalix
{
	public class GetUsersFilesOptions
	{
		[QueryString("page")]
		public int? Page
		{
			get;
			set;
		}

		[QueryString("perpage")]
		public int? PerPage
		{
			get;
			set;
		}

		[QueryString("all")]
		public bool? All
		{
			get;
			set;
		}

		[QueryString("trashed")]
		public bool? Trashed
		{
			get;
			set;
		}

		[QueryString("status")]
		public bool? Status
		{
			get;
			set;
		}

		[QueryString("before")]
		public DateTime? Before
		{
			get;
			set;
		}
	}
}
