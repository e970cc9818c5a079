/*
 * Runs a web request's begin method, picked by name at run time, as a work item on one static
 * InvokeQueueAsyncCall built with IQACLimit, and passes its result to the caller's callback. Begin
 * queues RunBeginGetResponse. The begin method calls back BeginGetResponseCB, which runs the
 * caller's callback and then calls Finish on the queue. ConnectComplete records a connection
 * outcome under hc, then either queues the request again or reports failure. All steps bump
 * counters in the shared stats_s.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class BeginGetResponse
	{
		public static Stats stats_s=new Stats();

		public class Strings
		{
			public static readonly string SocketsCreated="BeginGetResponse::Sockets Created";
			public static readonly string SocketsClosed="BeginGetResponse::Sockets Closed";
			public static readonly string WRBGRQueue="BeginGetResponse::WebRequest BeginGetResponse Queues";
			public static readonly string WRBGRCalls="BeginGetResponse::WebRequest BeginGetResponse Calls";
			public static readonly string WRBGRReturns="BeginGetResponse::WebRequest BeginGetResponse Returns";
		}

		/// <summary>
		/// Read once, when the static queue below is initialized, so changing it afterwards does
		/// not alter that queue.
		/// </summary>
		public static int IQACLimit=10;

		protected WebRequest req;
		protected AsyncCallback callback;
		protected readonly object state;
		protected readonly string MethodName;

		protected SocketSleeve ss=null;
		/// <summary>
		/// Shared by every instance and keyed by hc; the write in ConnectComplete holds mutex m.
		/// </summary>
		protected static Hashtable htLastGood=new Hashtable();
		protected int hc=0;
		protected static DbgMutex m=new DbgMutex();

		protected static InvokeQueueAsyncCall iqacBeginGetResponse=new InvokeQueueAsyncCall(IQACLimit);
		protected static SocketSleeve.CompletionProc cp_s=new SocketSleeve.CompletionProc(ConnectComplete_s);

		public BeginGetResponse(WebRequest req,AsyncCallback callback,string MethodName,object state)
		{
			this.req=req;
			this.callback=callback;
			this.MethodName=MethodName;
			this.state=state;
		}

		~BeginGetResponse()
		{
			if(ss!=null)
			{
				stats_s.Increment(Strings.SocketsClosed);
				try
				{
					ss.Close();
					ss=null;
				}
				catch(ObjectDisposedException){}
			}
		}

		public void Begin()
		{
			QueueBeginGetResponse();
		}

		/// <summary>
		/// The instance travels in UserData, so the single static delegate cp_s can serve every
		/// request.
		/// </summary>
		private static void ConnectComplete_s(SocketSleeve.Return ssr)
		{
			BeginGetResponse bgr=(BeginGetResponse)ssr.UserData;
			bgr.ConnectComplete(ssr);
		}

		/// <summary>
		/// Closes and counts the socket first, then records ssr.Success for hc under the mutex. On
		/// success the request is queued again; otherwise the callback gets a failed result that
		/// carries state.
		/// </summary>
		private void ConnectComplete(SocketSleeve.Return ssr)
		{
			stats_s.Increment(Strings.SocketsClosed);
			ss.Close();
			ss=null;
			m.WaitOne();
			Stuff.HashTableSet(htLastGood,hc,ssr.Success);
				m.ReleaseMutex();
			if(ssr.Success)
				QueueBeginGetResponse();
			else
				callback(new QUANEVIK.ZALDETOR.Streams.AsyncResultFail(state));
		}

		protected void QueueBeginGetResponse()
		{
			stats_s.Increment(Strings.WRBGRQueue);
			// The caller's state object rides along, so the callback finds it in AsyncState.
			iqacBeginGetResponse.QueueUserWorkItem(new WaitCallback(RunBeginGetResponse),state,false);
		}

		protected void RunBeginGetResponse(object state)
		{
			// Calls the method named MethodName on req through reflection, passing
			// BeginGetResponseCB and state as its arguments.
			Invoke.RunWithParams(req,req.GetType(),this.MethodName,new AsyncCallback(BeginGetResponseCB),state);
		}

		protected void BeginGetResponseCB(IAsyncResult ar)
		{
			stats_s.Increment(Strings.WRBGRCalls);
			// Exceptions from the caller's callback are logged rather than rethrown, so Finish
			// below is still reached.
			try
			{
				callback(ar);
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
			stats_s.Increment(Strings.WRBGRReturns);
			iqacBeginGetResponse.Finish();
		}
	}
}
