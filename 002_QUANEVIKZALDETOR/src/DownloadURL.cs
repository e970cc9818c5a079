/*
 * Downloads a URL asynchronously into memory, optionally sending a POST body first. Begin packs
 * every request setting into a Result, creates the WebRequest and applies POST, cookie, range and
 * extra headers, then starts either the request-stream step or the response step. The static
 * callbacks chain through the Result passed as AsyncState: get the request stream, write the body
 * in 4 KB chunks, get the response, then read it in 4096-byte blocks into a MemoryStream until a
 * zero-byte read. Result.Complete then signals the ZAsyncResult the caller got from Begin, and any
 * failure along the way is logged and handed to Result.Complete(ex). PostDataRfc1867Creator builds
 * multipart/form-data bodies for use as PostData.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;
using System.Web;
using System.Collections.Specialized;
using QUANEVIK.ZALDETOR.Streams;

namespace QUANEVIK.ZALDETOR
{
	public class DownloadURL
	{
		/// <summary>
		/// Copied into the Result and into the ZAsyncResult's AsyncData, so it is the caller's
		/// completion callback.
		/// </summary>
		public AsyncCallback callback;
		public string Uri;
		public string CookieHeader;
		public object state;
		/// <summary>
		/// Applied to WebRequest.Timeout only when greater than zero; 0 leaves the request's
		/// default.
		/// </summary>
		public int Timeout;

		/// <summary>
		/// GET shortcut: PostData is null, so the Result has IsPost false and Begin goes straight
		/// to the response.
		/// </summary>
		public static IAsyncResult Begin(AsyncCallback callback, string Uri, object state)
		{
			return DownloadURL.Begin(callback,Uri,null,0,state);
		}
		public static IAsyncResult Begin(AsyncCallback callback,string Uri, BufferOffset PostData, int Timeout,object state)
		{
			return DownloadURL.Begin(callback,Uri,PostData,"application/x-www-form-urlencoded",null,Timeout,state);
		}
		/// <summary>
		/// Fills a fresh instance from the arguments; OutgoingHeadersSimple and the range fields
		/// keep their defaults here.
		/// </summary>
		public static IAsyncResult Begin(AsyncCallback callback, string Uri, BufferOffset PostData, string PostDataContentType, string CookieHeader, int Timeout, object state)
		{
			DownloadURL du = new DownloadURL();
			du.callback = callback;
			du.Uri = Uri;
			du.PostData = PostData;
			du.PostDataContentType = PostDataContentType;
			du.CookieHeader= CookieHeader;
			du.state = state;
			du.Timeout = Timeout;
			return du.Begin();
		}

		/// <summary>
		/// Copied into the request headers by OnOutgoingHeaders; a key with several values is added
		/// once, with Get joining its values by commas.
		/// </summary>
		public readonly NameValueCollection OutgoingHeadersSimple = new NameValueCollection();

		public BufferOffset PostData =null;
		public string PostDataContentType = "application/x-www-form-urlencoded";

		/// <summary>
		/// -1 means unset; Begin writes the clamped RangeStart back into this field.
		/// </summary>
		public long RangeStart = -1;
		public long RangeStop = -1;

		/// <summary>
		/// Override point for adding request headers; it runs once per Begin, after the HTTP-only
		/// settings and before the request is started.
		/// </summary>
		protected virtual void OnOutgoingHeaders(NameValueCollection nvc)
		{
			foreach(string k in OutgoingHeadersSimple)
			{
				nvc.Add(k, OutgoingHeadersSimple.Get(k));
			}

		}

		public IAsyncResult Begin()
		{
			Result r = new Result(callback,Uri, PostData,PostDataContentType,CookieHeader,state);
			r.req_p = WebRequest.Create(Uri);
			if(Timeout>0) r.req.Timeout = Timeout;
			// POST, cookie and range settings apply only to HTTP requests; other schemes get just
			// the timeout and headers.
			if(r.req is HttpWebRequest)
			{
				HttpWebRequest hwr =(HttpWebRequest)r.req;

				if(r.IsPost)
				{
					r.req.Method ="POST";
					// Set before the request stream is fetched, from the full PostData.size, since
					// the write loop later advances PostData down to size 0.
					r.req.ContentLength = r.PostData.size;
					r.req.ContentType = r.PostDataContentType;
					hwr.Referer = Uri;
				}
				if(Stuff.StringHasData(r.CookieHeader)) 
				{
					hwr.CookieContainer = new CookieContainer();
					// Cookies are parsed against the request URI, so they apply to that host.
					hwr.CookieContainer.SetCookies(new Uri(Uri), r.CookieHeader);
				}

				// Example: RangeStart -1 and RangeStop 99 gives start 0 and AddRange(0,99);
				// RangeStart 500 and RangeStop -1 gives the open-ended AddRange(500).
				if(RangeStart >-1 || RangeStop>-1)
				{
					if(RangeStart <0) RangeStart =0;
					if(RangeStop>-1) hwr.AddRange((int)RangeStart,(int)RangeStop);
					else hwr.AddRange((int)RangeStart);
				}
			}
			OnOutgoingHeaders(r.req.Headers);
			// zar is assigned before any async call starts, so every callback can reach it through
			// r.Complete; its AsyncData state holds r, which is how End finds the Result.
			r.zar = new ZAsyncResult(new AsyncData(null,0,0,callback,r),r.state);
			// A POST starts by fetching the request stream, and a GET asks for the response at
			// once.
			r.zar.iarInner = r.IsPost?r.req.BeginGetRequestStream(cbGetRequestStream,r):r.req.BeginGetResponse(cbGetResponse,r);
			return r.zar;
		}


		public static Result End(IAsyncResult ar)
		{
			return DownloadURL.End(ar,true);
		}
		/// <summary>
		/// Returns the Result stored by Begin without waiting; Contents, StatusCode and ex are
		/// filled only as the callbacks progress and Complete runs.
		/// </summary>
		public static Result End(IAsyncResult ar, bool ThrowDownloadException)
		{
			if(ar ==null) throw new ArgumentNullException("ar");

			ZAsyncResult zar = ar as ZAsyncResult;
		
			Result dlr = (Result)zar.ad.state;
			if(zar ==null) 
			{
				dlr.ex= new DownloadURLException(dlr,"The matching ZAsyncResult from Begin was expected");
				if(ThrowDownloadException) throw dlr.ex;
			}
		
			return dlr;
		}
		/// <summary>
		/// Same lookup as End, for reading a Result mid-transfer, e.g. PostDataBytesWritten while a
		/// body uploads.
		/// </summary>
		public static Result IntermediateResult(IAsyncResult ar)
		{
			if(ar ==null) throw new ArgumentNullException("ar");

			ZAsyncResult zar = ar as ZAsyncResult;
		
			Result dlr = (Result)zar.ad.state;
			return dlr;
		}


		/// <summary>
		/// Created once and shared by every request, so each step of the chain reuses the same
		/// delegates.
		/// </summary>
		static AsyncCallback cbGetRequestStream = new AsyncCallback(GetRequestStreamCallback);
		static AsyncCallback cbWritePostData = new AsyncCallback(WritePostDataCallback);
		static AsyncCallback cbGetResponse = new AsyncCallback(GetResponseCallback);
		static AsyncCallback cbReadContents = new AsyncCallback(ReadContentsCallback);

		private static void GetRequestStreamCallback(IAsyncResult ar)
		{
			Result r = null;

			try
			{
				r = (Result)ar.AsyncState;
				r.stWrite = r.req.EndGetRequestStream(ar);
				WriteMorePostData(r);
			}
			catch(Exception ex)
			{

				DebugMessages.WriteException(ex);
				r.Complete(ex);
			}
		}
		/// <summary>
		/// Takes object so it can also run as a WaitCallback. It writes at most 4096 bytes from
		/// PostData's current offset and passes the chunk size in a Pair so the callback knows how
		/// far to advance; a 10000-byte body goes out as 4096, 4096 and 1808.
		/// </summary>
		private static void WriteMorePostData(object o)
		{
			Result r =(Result)o;
			try
			{
				int chunk = Math.Min(1024*4, r.PostData.size);
				r.stWrite.BeginWrite(r.PostData.buffer,r.PostData.offset,chunk,cbWritePostData ,new Stuff.Pair(r,chunk));
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
				r.Complete(ex);
			}
		}
		private static void WritePostDataCallback(IAsyncResult ar)
		{
			Result r =null;
			try
			{
				Stuff.Pair p = (Stuff.Pair)ar.AsyncState;
				r = (Result)p.a;
				r.stWrite.EndWrite(ar);
				int chunk = (int)p.b;
				r.PostDataBytesWritten +=chunk;


				r.PostData.Advance(chunk);
				
				// When bytes remain the next chunk is written; when none remain the response is
				// requested.
				if(r.PostData.size > 0)
				{
					// The counter is tested before it increments, so calls 9, 19, 29 and so on hop
					// to the thread pool, and synchronous completions nest at most about ten deep.
					if (r.WritePostDataCallbackCalls++ % 10 == 9)
						//Put this in to avoid stack overflow being caused by recursive scenario
						//where all data is being written but 0 bytes is returned by the RemoteStream
						System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(WriteMorePostData), r);
					else WriteMorePostData(r);
				}
                else r.req.BeginGetResponse(cbGetResponse, r);
            }
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
				r.Complete(ex);
			}
		}
		private static void GetResponseCallback(IAsyncResult ar)
		{
			Result r =null;
			try
			{
				r = (Result)ar.AsyncState;



				// An error status arrives as a WebException that still carries the response; it is
				// kept so the caller can read the status and body, e.g. of a 404, and rethrown
				// only when there is no response.
				try
				{
					r.resp_p= r.req.EndGetResponse(ar);
				}
				catch(WebException we)
				{
					r.resp_p= we.Response;
					if(r.resp ==null) throw we;
				}
				// Only HTTP responses set StatusCode; otherwise it stays 0, which
				// DownloadSuccessful treats as a failure.
				if(r.resp is HttpWebResponse)
				{
					HttpWebResponse hr = (HttpWebResponse)r.resp;
					r.StatusCode = hr.StatusCode ;
					r.StatusDescription = hr.StatusDescription;
				}
				// Preallocates when the server states a length; a length of 0 or -1 (unknown) uses
				// a growable stream.
				if(r.resp.ContentLength>0)
				{
					r.msContents = new MemoryStream((int) r.resp.ContentLength);
				}
				else
				{
					r.msContents = new MemoryStream();
				}
				r.stResponse = r.resp.GetResponseStream();
				// Every read reuses the Result's single 4096-byte Buffer, so only one read may be
				// outstanding at a time.
				r.stResponse.BeginRead(r.Buffer,0,r.Buffer.Length,cbReadContents,r);
			}
			catch(Exception ex)
			{

				DebugMessages.WriteException(ex);
				r.Complete(ex);
			}
		}
		private static void ReadContentsCallback(IAsyncResult ar)
		{
			Result r =null;
			try
			{
				r = (Result)ar.AsyncState;
				int read = r.stResponse.EndRead(ar);
				// A zero-byte read marks the end of the body: Contents is taken from the
				// MemoryStream, both streams are closed, and completion is signaled.
				if(read ==0) 
				{
					r.Contents = r.msContents.ToArray();
					r.stResponse.Close();
					r.resp.Close();
					r.Complete();
				}
				else 
				{
					r.msContents.Write(r.Buffer,0,read);
					r.stResponse.BeginRead(r.Buffer,0,r.Buffer.Length,cbReadContents,r);
				}
			}
			catch(Exception ex)
			{

				DebugMessages.WriteException(ex);
				r.Complete(ex);
			}
		}
		/// <summary>
		/// Builds a multipart/form-data body as ChunkyStream pieces; GetBuffer adds the closing
		/// boundary and reads everything into one byte array, to be sent with ContentType as the
		/// content type.
		/// </summary>
		public class PostDataRfc1867Creator
		{
			protected readonly string Boundary;
			public readonly string ContentType;

			ChunkyStream cs = new ChunkyStream();

			public PostDataRfc1867Creator()
			{
				// The boundary is 27 dashes plus Base64 of 40 random bytes, so it is unlikely to
				// occur inside any part.
				Boundary = String.Format("---------------------------{0}",ZALDETOR.Base64.Encode(ZALDETOR.Crypto.Salt.CreateRandomBuf(40)));
				ContentType = String.Format("multipart/form-data; boundary={0}",Boundary);
			}

			public void AddNameValue(string Name, string Value)
			{
				// Each field is the boundary line, a Content-Disposition header, a blank line,
				// then the value and CRLF.
				Add(String.Format("--{0}\r\n{1}: form-data; name=\"{2}\"\r\n\r\n{3}\r\n",Boundary,"Content-Disposition",Name,Value));
			}
			public void AddFile(string Name, string Filepath)
			{
				AddFile(Name,Filepath,Filepath);
			}
			public void AddFile(string Name, string Filepath, string FilenameHint)
			{
				Stream st = File.OpenRead(Filepath);
				// The file is opened here but read only when GetBuffer consumes the ChunkyStream.
				AddStream(Name,FilenameHint,st);
			}
			public void AddStream(string Name, string FilenameHint, Stream st)
			{
				// The part's content type comes from FilenameHint, not from the stream's bytes.
				string cT = ContentTypeStuff.ContentTypeFromFileName(FilenameHint);
				Add(String.Format("--{0}\r\n{1}: form-data; name=\"{2}\"; filename=\"{3}\"\r\n{4}: {5}\r\n\r\n",Boundary,"Content-Disposition",Name,FilenameHint,"Content-Type",cT));
				cs.Append(new ChunkyStream.ChunkStream(st));
				Add("\r\n");
			}

			protected void Add(string FormattedString)
			{
				cs.Append(new ChunkyStream.ChunkBufferOffset(QUANEVIK.ZALDETOR.Raw.String2Buf(FormattedString)));
			}

			/// <summary>
			/// GetBuffer appends the terminating boundary and consumes the stream, so a second call
			/// is refused.
			/// </summary>
			bool GetBufferCalled=false;
			public byte[] GetBuffer()
			{
				if(GetBufferCalled) throw new Exception("GetBuffer can only be called 1 time");
				GetBufferCalled=true;

				Add(String.Format("--{0}--\r\n",Boundary));
				return QUANEVIK.ZALDETOR.Stuff.Stream2Buf(cs);
			}
		}
		/// <summary>
		/// Holds one request's settings and its progressively filled outcome; it travels as
		/// AsyncState through every callback.
		/// </summary>
		public class Result
		{
			/// <summary>
			/// tcStop and tcCreated are Environment.TickCount milliseconds, so tcStop - tcCreated
			/// is the elapsed time.
			/// </summary>
			public int tcStop;
			public readonly object state;
			public readonly string Uri;
			public readonly bool IsPost;
			public readonly string CookieHeader;
			public readonly string PostDataContentType;
			public readonly AsyncCallback callback;
			public HttpStatusCode StatusCode;
			public string StatusDescription;
			internal Stream stWrite;
			internal Stream stResponse;
			public readonly BufferOffset PostData;
			public long PostDataBytesWritten=0;
			internal MemoryStream msContents;
			public byte[] Contents;

			internal WebRequest req_p = null;
			internal WebResponse resp_p = null;

			internal ZAsyncResult zar;
	

			public string ContentsAsString
			{
				get
				{
					return QUANEVIK.ZALDETOR.Raw.Buf2String(Contents);
				}
			}
			/// <summary>
			/// Needs both no exception and a 2xx status; a 404 read through WebException.Response
			/// has ex null but still returns false.
			/// </summary>
			public bool DownloadSuccessful
			{
				get
				{
					return ex==null && (int)StatusCode >=200 && (int)StatusCode <300;
				}
			}
	
			public WebRequest req
			{
				get
				{
					return req_p;
				}
			}
			public WebResponse resp
			{
				get
				{
					return resp_p;
				}
			}
			public WebHeaderCollection Headers
			{
				get
				{
					if(resp !=null) return resp.Headers;
					return null;
				}
			}

			public readonly int tcCreated = Environment.TickCount;
			internal readonly byte[] Buffer = new byte[4096];
			internal int WritePostDataCallbackCalls=0;
			

			public Exception ex= null;

			public Result(AsyncCallback callback, string Uri, BufferOffset PostData, string PostDataContentType, string CookieHeader, object state)
			{
				this.callback = callback;

				this.Uri = Uri;
				this.PostData = PostData;
				this.PostDataContentType = PostDataContentType;
				this.IsPost = (null != PostData);
				this.CookieHeader = CookieHeader;

				this.state = state;
				msContents= null;
			}
			
			/// <summary>
			/// Closes whichever streams are still open when the Result is collected, e.g. after a
			/// failure mid-transfer.
			/// </summary>
			~Result()
			{
				if(stWrite !=null) stWrite.Close();
				if(stResponse!=null) stResponse.Close();
			}

			internal void Complete()
			{
				tcStop =Environment.TickCount;
				zar.Complete();
			}
			/// <summary>
			/// Records ex before signaling, so DownloadSuccessful is already false when the
			/// caller's callback runs.
			/// </summary>
			internal void Complete(Exception ex)
			{
				this.ex = ex;
				tcStop =Environment.TickCount;
				zar.Complete(ex);
				
			}

			/// <summary>
			/// Headers is null when no response arrived, and Contents is null until a download
			/// finishes.
			/// </summary>
			public void Debug()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("State:{0}\n",state);
				sb.AppendFormat("Uri:{0}\n",Uri);
				sb.AppendFormat("StatusCode:{0}({1})\n",StatusCode,(int)StatusCode);
				sb.AppendFormat("StatusDescription:{0}\n",StatusDescription);

				sb.AppendFormat("IsPost:{0}\n",IsPost);

				sb.AppendFormat("PostDataContentType:{0}\n",PostDataContentType);

				sb.AppendFormat("Headers:\nvvvvvvvvvvvvvvvvvvvvvvvv\n{0}\n^^^^^^^^^^^^^^^^^^^^^^^^\n",Format.NameValueCollection(Headers));

				sb.AppendFormat("Contents:\nvvvvvvvvvvvvvvvvvvvvvvvv\n{0}\n^^^^^^^^^^^^^^^^^^^^^^^^\n",QUANEVIK.ZALDETOR.Raw.Buf2String(Contents));

				QUANEVIK.ZALDETOR.DebugMessages.WriteBlock("DownloadURL Result",sb);
			}
		}
		/// <summary>
		/// Carries the Result so a catcher can inspect the request that failed.
		/// </summary>
		public class DownloadURLException : Exception
		{
			public readonly Result res;
			public DownloadURLException(Result res, string message) : base(message)
			{
				this.res = res;
			}
		}
	}
}
