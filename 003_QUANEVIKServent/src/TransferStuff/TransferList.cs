using System;
using System.IO;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Servent.TransferStuff
{
	/// <summary>
	/// When two servents negotiate a transfer, the information is kept
	///		in a shared Transfer object, called a Transfer.
	/// </summary>
	public class TransferList
	{
		public string PathTransfers;
		private static TransferList Instance_p;
		internal static TransferList Instance() { return Instance_p; }
		public string PathTransfersComplete { get {  return Stuff.ConcatPaths(PathTransfers,"Complete"); } }
		public string PathTransfersPending { get {  return Stuff.ConcatPaths(PathTransfers,"Pending"); } }
		public long bytesTransferred=0;
		public long tcTransfer=0;
		public SimpleEvent ChangeEvent=new SimpleEvent();
		public SimpleEvent DownloadCompletedEvent=new SimpleEvent();
		public void FireChangeEvent(Transfer t)
		{
			ChangeEvent.NotifySimpleEvent(this,t);
		}

		public readonly FileSystem fs;
		public void FireDownloadCompletedEvent(Transfer t)
		{	// NOTE: This has nothing to do with a completed file, only when a transfer is finished
			// Only finished non-browse transfers are shared; the URN-to-file entry is recorded
			// before the file is added.
			if(t.state==Transfer.State.Complete && t.purpose!=Transfer.Purpose.BrowseHost)
			{
				try
				{	// For the moment, this is the place that we hook in newly downloaded files as shared
					if(t.URN!=null)
						fs.nvcUrnFilnameCache.Set(t.URN.ToString(),t.localFileID.FullName);
					fs.AddFile(t.localFileID.FullName);
				}
				catch(Exception e)
				{
					DebugMessages.WriteException(e);
				}
			}
			DownloadCompletedEvent.NotifySimpleEvent(this,t);
		}
		private readonly ArrayList Transfers_p=new ArrayList();
		public ArrayList Transfers { get { return Transfers_p; } }
		protected readonly ServentDownloads sd;
		public TransferList(ServentDownloads sd, FileSystem fs, string PathTransfers)
		{
			if(sd==null)
				throw new ArgumentNullException("sd");
			if(fs==null)
				throw new ArgumentNullException("fs");
			// The most recently built list becomes the one returned by Instance().
			Instance_p=this;
			this.PathTransfers=PathTransfers;
			this.sd=sd;
			this.fs=fs;
		}
		public void Run()
		{
			Directory.CreateDirectory(PathTransfers);
			Directory.CreateDirectory(PathTransfersPending);
			// Loading runs on a background thread, so Transfers may still be empty just after Run
			// returns.
			new Thread(new ThreadStart(LoadThreadProc)).Start();
		}

		#region ConnectionConnectRequest processing methods
		internal class TodosComparer : IComparer
		{   // Find the best pending block by comparing priority (descending), fraction downloaded (ascending), hit count (ascending)
			internal static TransferList.TodosComparer Instance() { return Instance_p; }
			protected TodosComparer() {}
			public int Compare(object o1, object o2)
			{
				Item operand1=(Item) o1;
				Item operand2=(Item) o2;
				// Higher Priority sorts first; on a tie a lower downloaded fraction, then fewer
				// hits, comes first.
				int result=operand2.t.Priority-operand1.t.Priority;
				if(0==result)
				{
					// A Length of 0 makes the fraction a float division by zero giving NaN or
					// infinity, with no exception.
					result=Stuff.Compare((float)operand1.BytesDownloaded/operand1.t.Length, (float)operand2.BytesDownloaded/operand2.t.Length);
					if(0==result)
					{
						result=operand1.t.HitList.Count-operand2.t.HitList.Count;
					}
				}
				return result;
			}
			private static TransferList.TodosComparer Instance_p=new TodosComparer();
			public class Item
			{
				public Transfer t;
				public Hit hit;
				public long BytesDownloaded;
				public int ActiveSpans;
				public Item(Transfer t, Hit hit, long BytesDownloaded, int ActiveSpans)
				{
					this.t=t;
					this.hit=hit;
					this.BytesDownloaded=BytesDownloaded;
					this.ActiveSpans=ActiveSpans;
				}
				public override string ToString()
				{
					string fmt="Priority:{0} ActiveSpans:{1} PctComplete:{2:0.#%} Attempts:{3} Last:{4} Next:{5} URI:{6}";
					object[] rgo={t.Priority, ActiveSpans,(float)BytesDownloaded/t.Length, hit.Attempts, hit.tcLastConnectAttempt, hit.tcEarliestPossibleRetryAttempt, hit.uri_s};
					return String.Format(fmt,rgo);
				}
			};
		}
		public IList FindBestTodos(ConnectionList cl)
		{
			ArrayList al=null;
			Stats stats=new Stats();
			// TickCount wraps about every 24.9 days, which can flip the retry comparison.
			int now=Environment.TickCount;
			m.WaitOne();
			try
			{
			foreach(Transfer t in Transfers)
			{
				if(t.state==Transfer.State.Pending)
				{
					int ActiveSpans=t.SpansActive;
					if(ActiveSpans<ConnectionDownload.Swarm.MaxConnections) // Not too many on this file
					{
						long BytesDownloaded=t.BytesDownloaded;
						foreach(Hit h in t.HitList)
						{
							if((Hit.State.Valid==h.state)			// Only valid hits
								&& (h.tcEarliestPossibleRetryAttempt<now)	// and within retry interval
								)
							{
								// A hit already in use is listed again only if the size is known
								// and more than MinLength bytes remain, letting a file be split
								// among several spans.
								if(h.ActiveSpans==0 ||  (-1!=t.Length && (t.Length-BytesDownloaded)>ConnectionDownload.Swarm.MinLength) )
								{	// This hit is not already active, and there is some quantity left to download
									Stuff.ArrayListAdd(ref al,new TransferList.TodosComparer.Item(t,h,BytesDownloaded,ActiveSpans));
								}
							}
						}
					}
				}
			}
			}
			finally
			{
				m.ReleaseMutex();
			}
			if(null!=al)
			{
				// The best candidate comes first in the list.
				al.Sort(TransferList.TodosComparer.Instance());
				return al;
			}
			return Stuff.Ks.listEmpty;
		}
		#endregion
		#region Adding Operations Thread Safe
		public Transfer Add(Hit h)
		{
			return this.Add(h,false);
		}
		public Transfer Add(Hit h, bool OnlyAddIfInProgress)
		{
			Transfer t=null;
			m.WaitOne();
			try
			{
				foreach(Transfer tT in Transfers)
				{
					if(tT.Match(h))
					{
						t=tT;
						break;
					}
				}
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
			// When only in-progress transfers are wanted, nothing new is created and the mutex is
			// released on this early path.
			if(OnlyAddIfInProgress)
			{
				if(null==t || t.state != Transfer.State.Pending)
				{
					m.ReleaseMutex();
					return null;
				}
			}
			if(null==t)
			{
				t=new Transfer();
				t.state=Transfer.State.Pending;
				t.transferList=this;
				t.MetaDataVaultClear();
				// Hashes are copied without duplicates so later hits can match this transfer.
				foreach(ContentDistributionInformation.Hash h1 in h.HashList)
				{
					if(!t.HashList.Contains(h1)) t.HashList.Add(h1);
				}
				Transfers.Add(t);
			}
			t.FileNameRemote=h.FileNameRemote;
			t.Length=h.Length;
			t.AddHit(h);
			// The mutex is released before events fire, so handlers can call back into the list.
			m.ReleaseMutex();
			FireChangeEvent(t);
			sd.WatermarkTickle();
			return t;
		}
		// Another entry for being able to match source information and retrying with specific hosts
		public IList Find(byte[] ServentID)
		{
			ArrayList matched=null;
			m.WaitOne();
			foreach(Transfer t in Transfers)
			{
				int ActiveSpans=t.SpansActive;
				foreach(Hit h in t.HitList)
				{
					if(Hit.State.Valid==h.state && Raw.ArrayCmp(ServentID,h.ServentID))
					{
						Stuff.ArrayListAdd(ref matched,new TransferList.TodosComparer.Item(t,h,t.BytesDownloaded,ActiveSpans));
					}
				}
			}
			m.ReleaseMutex();
			if(null!=matched)
			{
				matched.Sort(TransferList.TodosComparer.Instance());
				return matched;
			}
			return Stuff.Ks.listEmpty;
		}
		#endregion

		#region Loading Methods
		private static DbgMutex m=new DbgMutex();

		/// <summary>
		/// TransferList Loader Thread Proc
		/// </summary>
		private void LoadThreadProc()
		{
			Thread.CurrentThread.Name="TransferList Loader";
			Thread.CurrentThread.IsBackground=true;
			// Start-up work is given three seconds before the load starts.
			Thread.Sleep(3*1000); // Push back load to a minimal load time after start.
			//	PREWORK
			//	WORK
			try
			{
				// Loaded transfers are added with the mutex held.
				ArrayList transfersNew=new ArrayList(LoadDir(PathTransfersPending));
				// Associate with the servlet
				foreach(Transfer t in transfersNew)
				{
					t.transferList=this;
				}
				m.WaitOne();
				try
				{
					Transfers_p.AddRange(transfersNew);
				}
				finally
				{
					m.ReleaseMutex();
				}
				FireChangeEvent(null);
				FinalizeIfComplete();
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}

		private static ICollection LoadDir(string Path)
		{
			string[] rgsP=Directory.GetFiles(Path,string.Format("*{0}",Transfer.Vs.Extension));
			// Create expected return array
			ArrayList rgt=new ArrayList(rgsP.Length);
			foreach(string s in rgsP)
			{
				Transfer t=Transfer.Load(s);
				if(null!=t)
				{
					rgt.Add(t);
				}
			}
			return rgt; // Return the whole pile if used by caller
		}

		/// <summary>
		/// For all transfers in the system, verify if 100% complete and correct the status
		/// </summary>
		protected void FinalizeIfComplete()
		{
			// Runs after loading, so at start-up it also sees the transfers loaded from disk.
			for(int iT=Transfers.Count-1;iT>=0;iT--)
			{
				Transfer t=(Transfer) Transfers[iT];
				switch(t.purpose)
				{
					case Transfer.Purpose.BrowseHost:
						t.Abort();
						break;

					case Transfer.Purpose.Download:
						t.FinalizeIfComplete();
						break;
				}
			}
			Save(null);
		}
		#endregion Loading Methods

		#region Writing Methods
		public void Save(Transfer tSingle)
		{
			m.WaitOne();
			try
			{
			//	PREWORK
			ArrayList removals=null;
			foreach(Transfer t in Transfers)
			{
				if(tSingle==null || t==tSingle)
				{
					//	WORK
					t.Save(); // Do all the saves first
					// Every transfer is saved first, then abort deletes its file and complete
					// moves it to the Complete folder.
					bool abort=Transfer.State.Abort==t.state;
					bool complete=Transfer.State.Complete==t.state;
					if(abort)
					{	// Task complete: go kill yourself.
						File.Delete(t.TransferFileNamePath);
						Stuff.ArrayListAdd(ref removals, t);
					}
					else if(complete)
					{
						string fn1=Transfer.CreateTInfoName(t.TransferFileNamePath,PathTransfersComplete);
						Stuff.FileMoveOverwrite(t.TransferFileNamePath, fn1);
						Stuff.ArrayListAdd(ref removals, t);
					}
				}
			}
			// Removal happens after the loop, as removing inside it would break the enumeration.
			Stuff.RemoveItems(Transfers,removals);
			}
			finally
			{
				m.ReleaseMutex();
			}
			FireChangeEvent(tSingle);
		}
		#endregion		

		}
	}
