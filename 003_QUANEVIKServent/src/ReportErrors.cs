/*
 * Sends an error report by mail, optionally packing the message's attachments into one zip file
 * first. Begin fills a missing recipient and sender from the static Vs defaults, zips attachments
 * to a temporary file, converts the message and starts an asynchronous send; End completes it.
 * Each instance sends once, and the finalizer removes its temporary zip. GetViewState separately
 * downloads a page and pulls out its __VIEWSTATE value.
 */
namespace QUANEVIK.Servent
{
	using System;
	using System.IO;
	using QUANEVIK.ZALDETOR.com.callelix.www;
	using C1.C1Zip;
	using System.Web.Mail;
	using System.Text.RegularExpressions;
	using QUANEVIK.ZALDETOR;

	/// <summary>
	/// summary comment
	/// </summary>
	public class ReportErrors
	{
		/// <summary>
		/// summary comment
		/// </summary>
		public class Vs
		{
			/// <summary>
			/// summary comment
			/// </summary>
			public static string Url;
			/// <summary>
			/// summary comment
			/// </summary>
			public static string To;
			/// <summary>
			/// summary comment
			/// </summary>
			public static string From;
		}
		/// <summary>
		/// Captures, case-insensitively, the quoted value attribute that follows a "__VIEWSTATE"
		/// name.
		/// </summary>
		private static Regex rViewState = new Regex(@"""__VIEWSTATE""\s+value\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
		/// <summary>
		/// Path of the temporary zip; it is set only when attachments are zipped, and the finalizer
		/// deletes it.
		/// </summary>
		private string ZipFilename;
		/// <summary>
		/// summary comment
		/// </summary>
		protected bool Began = false;
		/// <summary>
		/// summary comment
		/// </summary>
		protected readonly Smtp s = new Smtp();

		/// <summary>
		/// summary comment
		/// </summary>
		public ReportErrors()
		{
			
		}
		/// <summary>
		/// summary comment
		/// </summary>
		~ReportErrors()
		{
			// Cleanup runs in the finalizer, so errors are logged rather than thrown.
			try
			{
				if (Stuff.StringHasData(this.ZipFilename))
					File.Delete(this.ZipFilename);
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}
		/// <summary>
		/// summary comment
		/// </summary>
		/// <param name="Url"></param>
		/// <returns></returns>
		public string GetViewState(string Url)
		{
			IAsyncResult iar;
			// Starts the download and blocks on its wait handle, so this method is synchronous.
			iar = DownloadURL.Begin(null, Url, 0);
			iar.AsyncWaitHandle.WaitOne();
			DownloadURL.Result r = DownloadURL.End(iar, true);
			string[] list = Stuff.RegexMatches(r.ContentsAsString, ReportErrors.rViewState, false);
			// Returns the captured value of the first match.
			return(list[0]);
		}
		/// <summary>
		/// summary comment
		/// </summary>
		/// <param name="mm"></param>
		/// <param name="Url"></param>
		/// <param name="ZippedAttachmentsName"></param>
		/// <param name="FetchViewState"></param>
		/// <returns></returns>
		public IAsyncResult Begin(MailMessage mm, string Url, string ZippedAttachmentsName, bool FetchViewState)
		{
			// The Began flag makes each instance single-use, since the Smtp client and the zip
			// path belong to one send.
			if (Began)
				throw new Exception("ReportError already started.  You cannot reuse this class.");
			if (!Stuff.StringHasData(Url))
				Url = Vs.Url;
			if (Stuff.StringHasNoData(mm.To))
				mm.To = Vs.To;
			if (Stuff.StringHasNoData(mm.From))
				mm.From = Vs.From;
			this.Began = true;
			Message m;
			// Zipping happens only when there are attachments and a name for the zip is given;
			// otherwise the message is converted unchanged.
			if (mm.Attachments.Count > 0 && Stuff.StringHasData(ZippedAttachmentsName))
			{
				string[] attachmentNames = new string[mm.Attachments.Count];
				int i;
				for(i=0; i<attachmentNames.Length; i++)
				{
					attachmentNames[i] = ((MailAttachment)mm.Attachments[i]).Filename;
				}

				C1ZipFile z = new C1ZipFile();
				// GetTempFileName creates a file, and its path is kept so the finalizer can remove
				// it.
				this.ZipFilename = Path.GetTempFileName();
				z.Create(this.ZipFilename);
				z.CompressionLevel = CompressionLevelEnum.BestCompression;
				z.Entries.Add(attachmentNames);
				z.Close();

				// The original attachments are cleared before conversion, so only the single
				// zipped attachment is sent.
				mm.Attachments.Clear();
				m = Stuff.MailMessage2Message(mm);
				Attachment a = new Attachment();
				a.Name = ZippedAttachmentsName;
				// The whole zip is read into memory as the attachment data.
				using (Stream st = File.OpenRead(this.ZipFilename))
					a.Data = Stuff.Stream2Buf(st);
				m.Attachments = new Attachment[1] {a};
			}
			else
			{
				m = Stuff.MailMessage2Message(mm);
			}
			// Returns the pending send; pass it to End to finish.
			return(s.BeginSendMessage(m, null, 0));
		}
		/// <summary>
		/// summary comment
		/// </summary>
		/// <param name="ar"></param>
		public void End(IAsyncResult ar)
		{
			s.EndSendMessage(ar);
		}
	}
}
