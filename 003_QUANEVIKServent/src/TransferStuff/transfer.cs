#region using
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.MetaDataStuff;
using QUANEVIK.Servent.Extensions;
#endregion
namespace QUANEVIK.Servent.TransferStuff
{
	#region class Transfer
	[Serializable]
	public class Transfer: TransferHitBase
	{
	#region Vs subclass
	/// <summary>Dynamic preferences for this class.</summary>
	public class Vs
	{
		/// <summary>Version for MetaData compatibility checks</summary>
		internal const int MetaDataVersion = 28;

		/// <summary>Key name for storeing the metadata compatibility checking version number in the HT of MetaData name-result tuples.</summary>
		public const string MetaDataVersionString = "[METADATAVERSION]";

		/// <summary>Key name for storeing the one time metadata field creation / IO bit</summary>
		public const string MetaDataLocalCreatedString = "[LOCALCREATED]";

		/// <summary>How old a transfer has to be before it is worth Scrubbing.</summary>
		public  static TimeSpan tsScrub;

		/// <summary>Save() only if they haven't been saved in a while.</summary>
		public static int NonForceSaveTimeout;

		/// <summary>Transfer File extension</summary>
		public static readonly string Extension;

		/// <summary>Transfer File content type</summary>
		public static readonly string ContentType;

		/// <summary>The most keep alive upload spans a transfer should provide status on to the GUI.</summary>
		public static int MaxLoggedUploadSpans;

		/// <summary>How many status events per transfer to provide before moving onto the next transfer.</summary>
		public static int SLogEntries;

		static Vs()
		{
			tsScrub = TimeSpan.FromDays(1);
			NonForceSaveTimeout = 10000;
			Extension = ".tinfo";
			ContentType = "text/xml";
			MaxLoggedUploadSpans = 8;
			SLogEntries = 32;
		}
	}
	#endregion

	#region Fields
		public const long UnknownLength = -1;
		public Transfer.Purpose   purpose;
		public Transfer.SaveLocation saveLocation;
		public string   SaveLocationSpecific;
		protected static DbgMutex m = new  DbgMutex();
		internal string TransferFileNamePath = null;

		public static Stats stats = new Stats();

		public const string PartialFileExtension = ".tpart";
		public enum Purpose
		{
			Download,
			/// <summary>request file list, GET uri resource /</summary>
			BrowseHost
		}

		private State state_p;
		public enum SaveLocation
		{
			Default,
			/// <summary>normally used for browse.</summary>
			Thumbnails,
			Prompt,
			Specified
		};

		/// <summary>For statistics, normal users can ignore this.</summary>
		internal TransferList transferList;

		/// <summary>When this transfer is transferred into and thus created.</summary>
		public DateTime dtCreated;

		/// <summary>When this transfer was last scrubbed.</summary>
		public DateTime dtScrub;
		public enum State
		{
			NoInit, /// <summary>Set to pending to generate FileNameRemote_p.</summary>
				Pending, Abort,  Complete, Failed
		}
		private string FileNameLocal_p;
		private string FileNameLocalRemote_p;

		/// <summary>Which transfer to send a hit to if available.  NOT SERIALIZED.</summary>
		[XmlIgnore]
		public int Priority = 0;

		/// <summary>Originally appended extension based on webservers content type suggestions and/or data tag generation.  SERIALIZED</summary>
		public bool AppendWebserverSuppliedExtension = false;


		/// <summary>Maintains a list of all the potentially-good and tried Meshes to download from.  SERIALIZED</summary>
		[XmlIgnore]
		public ArrayList DownloadMeshList;

		/// <summary>A strong collection of all the Hits we know about.  SERIALIZED, possibly problematic.</summary>
		[XmlIgnore]
		public ArrayList HitList;

		/// <summary>SERIALIZED</summary>
		public LocalFileID localFileID;

		/// <summary>A list of Spans that we uploaded to someone that had this transfer as a download item?</summary>
		[XmlIgnore]
		public ArrayList UploadList;

		/// <summary>So if these aren't up to date they have not been renewed/altered with the current code.  It is usually a sign of what is wrong, once understood the data can be massaged (or converted) to be happy with the new code.  SERIALIZED.</summary>
		internal static XmlSerializer Serializer
		{
			get 
			{
				if (Serializer_p == null)
				{
					int t = Environment.TickCount;
					Type[] tSub = { typeof(Hit), typeof(Mesh), typeof(Span), typeof(Span.Header), typeof(ContentDistributionInformation.Hash), typeof(ContentDistributionInformation.Report), typeof(LocalFileID), typeof(DictionaryEntry)};
					Serializer_p = new XmlSerializer(typeof(Transfer), tSub);
					DebugMessages.WriteFormat("TRANSFER::Serializer() took  {0}ms", Environment.TickCount - t);
				}
				return Serializer_p;
			}
		}

		private static XmlSerializer Serializer_p = null;

		/// <summary>Tick count of the last save.</summary>
		int tcSaveLast = 0;
		#endregion

		public Transfer()
		{
			DownloadMeshList = new ArrayList();
			HitList = new ArrayList();
			UploadList = new ArrayList();
			htMetaData = new Hashtable();
			dtCreated = DateTime.Now;
			dtScrub = DateTime.Now;
		}
		[XmlIgnore]
		public Hashtable htMetaData;

		#region MetaData
		public static string Uri2Name(Uri uri)
		{
			string s;
			string[] sl = Stuff.RegexMatches(uri.LocalPath, rGetPath, false);
			// Paths of the form /get/<number>/<name> yield the URL-decoded name; any other uri is
			// made file-name friendly instead.
			if (1 == sl.Length)
			{
				s = sl[0];
				s = System.Web.HttpUtility.UrlDecode(s);
			}
			else
			{
				s = Stuff.StringRight(uri.ToString(), ":", true);
				s = s.TrimStart('/');
				s = s.TrimEnd('/');
				s = Stuff.RegexCommon.FileNameFriendly.Replace(s, "_");
			}
			return s;
		}

		protected static Regex rGetPath = new Regex(@"/get/[0-9]+/(.+)", RegexOptions.IgnoreCase);

		public override void HashesGenerate()
		{
			Refresh();
			if (localFileID == null) return;
			ContentDistributionInformation CDI = new  ContentDistributionInformation(localFileID.FullName, 0, null);
			HashList.Clear();
			HashList.AddRange(CDI.HashList);
			Save();
		}
		[XmlIgnore] public IList HashesComplete
		{
			get 
			{
				ArrayList ret = new ArrayList(4);
				foreach(ContentDistributionInformation.Hash h in HashList)
				{
					// Only hashes covering the whole file, offset 0 and the full Length, count as
					// complete.
					if (0 == h.Offset && h.Length == Length) ret.Add(h);
				}
				return ret;
			}
		}
		private SchemaInfoXmlTuple[] MetaDataTuples_p;

		/// <summary>Array of MetaData name value pairs all neatly schema and undl stripped.</summary>
		public DictionaryEntry[] MetaDataPairs
		{
			get 
			{
				ArrayList res = new ArrayList(htMetaData.Count);
				IDictionaryEnumerator ide = htMetaData.GetEnumerator();
				while (ide.MoveNext())
				{
					DictionaryEntry de = (DictionaryEntry) ide.Current;
					res.Add(de);
				}
				return (DictionaryEntry[]) res.ToArray(typeof(DictionaryEntry));
			}
			set 
			{
				htMetaData.Clear();
				foreach(DictionaryEntry de in value)
				{
					QUANEVIK.ZALDETOR.Stuff.HashTableAdd(htMetaData, de.Key, de.Value);
				}
			}
		}
		
		internal void MetaDataVaultClear()
		{
			htMetaData.Clear();
			QUANEVIK.ZALDETOR.Stuff.HashTableAdd(htMetaData, Transfer.Vs.MetaDataVersionString, Transfer.Vs.MetaDataVersion);
		}

		/// <summary>State of the name - friendly-what-it-is</summary>
		public State state 
		{ 
			get {return state_p;}
			set 
			{
				// Abort, Failed and Complete are terminal: once reached, every later assignment is
				// silently ignored. NoInit and Pending can still move to any state.
				if	(
						state_p != State.Abort
						&& state_p != State.Failed
						&& state_p != State.Complete
					) state_p = value; 
			}
		}

		private Stacky SLogs_p;
		[XmlIgnore] public Stacky SLogs
		{
			get 
			{
				if (SLogs_p == null) SLogs_p = new Stacky(Transfer.Vs.SLogEntries);
				return SLogs_p;
			}
		}

		/// <summary>Local file name derived from the remote file name.</summary>
		public string FileNameLocal
		{
			get 
			{
				// The cached name is reused only while FileNameRemote is the same one it was built
				// from.
				string s = this.FileNameLocal_p;
				if 
				(
					this.FileNameLocalRemote_p != this.FileNameRemote 
					|| Stuff.StringHasNoData(s)
				)
				{
					// Path separators and ".." are removed so a remote name cannot place the file
					// outside the target folder.
					s = FileNameRemote.Replace('/', '_');
					s = s.Replace('\\', '_');
					s = s.Replace("..", ".");
					s = Stuff.RegexCommon.InvalidPathChars.Replace(s, " ");
					s = Stuff.RegexCommon.Whitespace.Replace(s, " ");
					// Names over 127 characters are cut, keeping the extension; because the limit
					// is max(20, 255 minus the extension length), a 200-character name with ".mp3"
					// stays whole.
					if (s.Length > 127)
					{
						string ext = Path.GetExtension(s);
						s = Path.GetFileNameWithoutExtension(s);
						int min = Math.Min(s.Length, Math.Max(20, 255 - ext.Length));
						s = s.Substring(0, min) + ext;
					}
					FileNameLocalRemote_p = FileNameRemote;
					FileNameLocal_p = s;
				}
				return s;
			}
		}

		public string ContentType
		{
			get { return ContentTypeStuff.ContentTypeFromFileName(FileNameLocal); }
		}

		/// <summary>SERIALIZED</summary>
		public Mesh[] DownloadMesh
		{
			get {return (Mesh[]) DownloadMeshList.ToArray(typeof(Mesh));}
			set 
			{ 
				Stuff.ArrayListSet(ref DownloadMeshList, value);
			}
		}

		/// <summary>SERIALIZED</summary>
		public Hit[] Hits
		{
			get {return (Hit[]) HitList.ToArray(typeof(Hit));}
			set 
			{ 
				Stuff.ArrayListSet(ref HitList, value);
			}
		}

		/// <summary>Adds a hit unless it conflicts with the known urn or a valid hit from the same host and servent is already known.</summary>
		public bool AddHit(Hit hit)
		{
			bool Add = true;
			string[] sl = Stuff.RegexMatches(hit.uri_s, rUriRes, false);
			// A hit whose uri-res link names a different urn than the known URN is rejected before
			// any duplicate check.
			if (URN != null && sl.Length > 0 && sl[0] != URN.ToString())
			{
				Stats.Vs.statsDebug.Increment("Mesh uri-res/N2R does not match known urn", 1);
				return false;
			}
			foreach(Hit h in HitList)
			{
				if (!Add) break;
				// Only a valid hit at the same address and port can block the new one: a matching
				// ServentID makes it a duplicate, a different one just tags the old hit.
				if (h.Addr == hit.Addr && h.Port == hit.Port && Hit.State.Valid == h.state)
				{
					if (Raw.ArrayCmp(h.ServentID, hit.ServentID))
					{
						Add = !(Hit.State.Valid == h.state);
					}
					else
					{
						h.ErrorMessage = "Newer ServentID found for this host.";
					}
				}
			}
			if (Add) HitList.Add(hit);
			return Add;
		}

		public bool Match(Hit h)
		{
			if	(
				QueryHit.Result.Equals
				(
					QueryHit.Result.compareMode,
					h.FileNameRemoteCanonical, 
					h.Length, 
					h.URN, 
		
					FileNameRemoteCanonical, 
					Length, 
					URN
				)
				)
			{
				// A hit of unknown length, -1, is accepted as matching any size.
				if (Length == h.Length || -1 == h.Length) return true;
			}
			return false;
		}
		/// <summary>
		/// Picking anything cleaver here to actually uniqeuly id a file
		/// will probably further neccessitate fixing the use of the
		/// public class Helpers.ObjectHash code
		/// </summary>
		public int ID
		{
			// Built from Length and the local name only, so two transfers of the same name and
			// size share an ID.
			get { return Math.Abs(this.Length.GetHashCode() ^ this.FileNameLocal.GetHashCode()); }
		}
		#endregion

		/// <summary>Creates a transfer from an existing file.  NOT SAVED, but the .tinfo path is determined and populated.</summary>
	    public static Transfer CreateComplete(string FullPath, string TInfoPath)
		{
			Transfer t = new Transfer();
			t.state = Transfer.State.Complete;
			t.TransferFileNamePath = CreateTInfoName(FullPath + Transfer.Vs.Extension, TInfoPath);
			t.localFileID = new LocalFileID(FullPath);
			t.Refresh();
			return t;
		}
    
		public void Refresh()
		{
			if (localFileID!=null)
			{
				this.localFileID = new LocalFileID(localFileID.FullName);
				Length = localFileID.Length;
				FileNameRemote = localFileID.Name;
			}
		}
		[XmlIgnore] public IList SpansSorted
		{
			get 
			{
				ArrayList sl = this.SpansGood;
				sl.Sort();
				return sl;
			}
		}

		[XmlIgnore] public ArrayList SpansGood
		{
			get 
			{
				int Exceptions = 0;
				ArrayList al;
				// HitList and span lists can be changed by other threads while this enumerates
				// them; an InvalidOperationException restarts the walk, and after five failures
				// the partial list built so far is returned.
				while (true)
				{
					al = new ArrayList();
					try
					{
						foreach(Hit h in this.HitList)
						{
							foreach(Span s in h.SpanList)
							{
								// Errored spans are excluded; a span counts if it is still running
								// or has written at least one byte.
								if (!s.Error) if (s.Active || s.bytesProcessed > 0) al.Add(s);
							}
						}
					}
					catch (InvalidOperationException ioe)
					{
						if (Exceptions++ < 4) continue;
						DebugMessages.WriteException(ioe, string.Format("SpansGood.  Too many {0} InvalidOperationException s", Exceptions));
					}
					break;
				}
				return al;
			}
		}
		public int SpansActive
		{
			get 
			{
				int i = 0;
				foreach(Span s in SpansGood) i += s.Active?1:0;
				return i;
			}
		}
		public int SpansActiveData
		{
			get 
			{
				int i = 0;
				foreach(Span s in SpansGood) i += s.ActiveData?1:0;
				return i;
			}
		}
		/// <summary>Return all chunks of completed transfer.</summary>
		public IList RegionsDone(bool actual, Span sExcluded) 
		{
			// A complete transfer reports one region 0..Length, because its spans may already be
			// deleted.
			if (Transfer.State.Complete == this.state) return new Region1D[]{new Region1D(0, Length)};

			IList aSGood = this.SpansGood;
			ArrayList R = new ArrayList(aSGood.Count);

			foreach(Span s in aSGood)
			{
				if (s == sExcluded) continue;
				// With actual false a started span is counted as covering its whole range up to
				// offsetRemoteNext, and an active span with no bytes yet its bytesDesired, so
				// CreateSpan does not hand the same range to a second source;
				// with actual true only bytes really received count.
				long l = actual 
					? s.bytesProcessed 
					: s.bytesProcessed > 0 
						? s.offsetRemoteNext - s.offsetRemoteStart
						: s.Active ? s.bytesDesired : 0;
				if (l > 0) R.Add(new Region1D(s.offsetRemoteStart,  l));
			}
			return R;
		}

		/// <summary>Return all chunks of uncompleted transfer.</summary>
		public IList RegionsUndone(bool actual, Span sExcluded)
		{
			return Region1D.Undone(RegionsDone(actual, sExcluded), Length);
		}

		public long BytesDownloaded
		{
			get 
			{
				long t = Length;
				foreach(Region1D r in RegionsUndone(true, null))
				{
					t -= r.len;
				}
				return t;
			}
		}
		public bool IsComplete
		{
			get 
			{
				// With an unknown Length of -1 only the Complete state can report done, since byte
				// counts cannot be compared.
				return state == Transfer.State.Complete || -1 != Length && this.Length == this.BytesDownloaded;
			}
		}

		/// <summary>SERIALIZED</summary>
		public Span[] Uploads 
		{
		
			get {return (Span[]) UploadList.ToArray(typeof(Span));}
			set 
			{ 
				Stuff.ArrayListSet(ref UploadList, value);
			}
		}

		/// <summary>Cleans old Hit and Span lists.  Should be checked out and called any time a sublist is modified.</summary>
		public void Clean()
		{
			ArrayList RemoveableHits = null;

			// Any state other than Pending means the download has ended: good direct sources are
			// kept as mesh entries by uri and the hit list is emptied.
			bool MovingOn = state != Transfer.State.Pending;
			
			if (MovingOn)
			{
				foreach(Hit h in HitList)
				{
					if (!h.Error && h.bytesProcessed > 0)
					{
						if (!h.Push)
						{
							{
								bool Add = true;
								Mesh m = new Mesh(h.uri_s, h.dtDiscovered);
								foreach(Mesh mNew in DownloadMeshList)
								{
									if (mNew.uri == m.uri) 
									{
										Add = false;
										break;
									}
								}
								if (Add) DownloadMeshList.Add(m);
							}
						}
					}
				}
				HitList.Clear();
			}
			
			foreach(Hit h in HitList)
			{
				h.Clean(MovingOn);
				// In the non-moving case this branch never fires; only ending transfers drop hits
				// left with no spans.
				if (MovingOn && 0 == h.SpanList.Count)
				{
					Stuff.ArrayListAdd(ref RemoveableHits, h);
				}
			}
			Stuff.RemoveItems(HitList, RemoveableHits);

			// span cleaning happens in Hit.Clean
			CleanUploadSpans();
			if (MovingOn)
			{
				this.dtScrub = DateTime.Now;
			}
		}

		/// <summary>Long running Spans that have had several keepalive transfers can produce a single leaky span.  Scrub the Span Upload List.  btw, I would prefer to access this through the property:Uploads.</summary>
		public void CleanUploadSpans()
		{
			// Only the newest MaxLoggedUploadSpans upload spans are kept; the list is sorted by
			// date and the oldest entries at the front are removed.
			if (UploadList.Count > Transfer.Vs.MaxLoggedUploadSpans)
			{
				UploadList.Sort(Span.DateComparer.Instance());
				UploadList.RemoveRange(0, UploadList.Count - Transfer.Vs.MaxLoggedUploadSpans);
			}
		}

		/// <summary>If a serious error has occured, the transfer is aborted.</summary>
		public static Transfer Load(string FileName)
		{
			Transfer t = null;
			Stream stThis = null;
			// The shared static mutex serialises Load, Save, Abort and FinalizeIfComplete across
			// all transfers.
			m.WaitOne();
			bool Error = false;
			try 
			{
				stThis = File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				try
				{
					t = (Transfer) Serializer.Deserialize(stThis);
					t.TransferFileNamePath = FileName;
					// Span back references to their hit are not serialised and must be restored
					// after loading.
					foreach(Hit h in t.HitList)
					{
						foreach (Span s in h.SpanList)
						{
							s.hit = h;
						}
					}
					// A transfer saved as Aborted is treated as a load error so its part files and
					// transfer file are removed and null is returned.
					Error = t.state == Transfer.State.Abort;
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e, string.Format("While loading file {0}", FileName));
					Error = true;
				}
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			if (null != stThis) 
			{
				stThis.Close();
				stThis = null;
			}

			if (Error)
			{
				try
				{
					if (t != null) t.DeleteParts();
					File.Delete(FileName);
					t = null;
				}
				catch {}
			}
			m.ReleaseMutex();
	
			// this is done without the mutex being held so that other threads
			// can check the queue for work while the scrubbing continues.
			if (t != null && State.Pending != t.state) 
				if (0 == Stuff.random.Next(3))
					if (DateTime.Now - t.dtScrub > Transfer.Vs.tsScrub)
					{
						t.Save();
						t = Load(FileName);
					}
			return t;
		}

		public void Abort()
		{
			m.WaitOne();
			try
			{
				state = Transfer.State.Abort;
				DeleteParts();
			}
			finally 
			{
				m.ReleaseMutex();
			}
			// Save is called after the mutex is released because Save takes the same mutex.
			this.Save(true);
		}


		/// <summary>Converts to XML and writes to specified file</summary>
		public void Save(Stream st)
		{
			Serializer.Serialize(st, this);
		}


		/// <summary>Converts to XML and writes to sharelocation directory.</summary>
		public void Save()
		{
			Save(true);
		}

		/// <summary>Converts to XML and writes to sharelocation directory.</summary>
		public void Save(bool Force)
		{
			int t = System.Environment.TickCount;
			// Non-forced saves are skipped if the last save was within NonForceSaveTimeout ticks,
			// and are also skipped rather than waiting if another thread holds the mutex.
			if (!Force)
			{
				if (t - tcSaveLast < Transfer.Vs.NonForceSaveTimeout)
				{
					Transfer.stats.Increment("Transfer::Save Short Circuits A");
					return;
				}
			}
			Stream stOut = null;
			if (Force) m.WaitOne();
			else if (!m.WaitOne(0, false)) return;
			try 
			{
				// test a second time since OS context switches to loaded thread instantly, time changes.
				t = System.Environment.TickCount;
				if (!Force)
				{
					if (t - tcSaveLast < Transfer.Vs.NonForceSaveTimeout)
					{
						Transfer.stats.Increment("Transfer::Save Short Circuits B");
						return;
					}
				}
				t = System.Environment.TickCount;
				// Writing to a temp file first and then moving it means a failed serialisation
				// never truncates the existing transfer file.
				string FileNameTemp = Path.GetTempFileName();
				try
				{
					Clean();
					
					// The path is computed once, from the pending folder and the local file name,
					// and then kept so later saves overwrite the same file.
					if (null == this.TransferFileNamePath) 
						this.TransferFileNamePath = string.Format("{0}{1}{2}{3}",
							this.transferList.PathTransfersPending,
							Path.DirectorySeparatorChar, 
							Path.GetFileName(this.FileNameLocal),
							Transfer.Vs.Extension
							);

					stOut = File.OpenWrite(FileNameTemp);
						Save(stOut);
					stOut.Close();
					stOut = null;
					
					Directory.CreateDirectory(Stuff.GetDirectoryName(TransferFileNamePath));
					File.Delete(TransferFileNamePath);
					File.Move(FileNameTemp, TransferFileNamePath);
				}
				catch (Exception e)
				{
					DebugMessages.WriteException(e, string.Format("Trying to save to operate on {0}", TransferFileNamePath));
				}
				// tcSaveLast is updated even when the write failed, so a failing save is not
				// retried by the next non-forced call within the timeout.
				tcSaveLast = System.Environment.TickCount;
			}
			finally 
			{
				m.ReleaseMutex();
				if (stOut != null)
				{
					stOut.Close();
					stOut = null;
				}
			}
			Transfer.stats.Increment("Transfer::Saves");
			Transfer.stats.Increment("Transfer::Save Ticks", System.Environment.TickCount - t);
		}
		#region Span work
		public Span CreateSpan(Hit hit, bool InitialRequest)
		{
			Span sAdd = null;
			// With unknown length a single open-ended span from offset 0 is requested, marked by
			// bytesDesired -1.
			if (-1 == Length) 
			{
				sAdd = new Span(hit);
				sAdd.offsetRemoteStart = 0;
			    sAdd.bytesDesired = -1;
			}
			else
			{
				Region1D rsRunningMax = null;

				// Regions not yet claimed by any span come first, and the one with the lowest
				// start is chosen so the file fills from the front.
				IList ilUndone = this.RegionsUndone(false, null);
				if (ilUndone.Count > 0)
				{
					{
						
						foreach(Region1D rs in ilUndone)
						{
							if (rsRunningMax == null || rs.start < rsRunningMax.start)
							{
								rsRunningMax = rs;
							}
						}
					}
				}
				else 
				{
					// When every region is claimed, the largest region still really missing and
					// longer than Swarm.MinLength is shared with another source.
					ilUndone = this.RegionsUndone(true, null);
					if (ilUndone.Count > 0)
					{
						// swarming with rsRunningMax not unique
						foreach(Region1D rs in ilUndone)
						{
							if (rs.len > ConnectionDownload.Swarm.MinLength)
							{
								if (rsRunningMax == null || rsRunningMax.len < rs.len)
								{
									rsRunningMax = rs;
								}
							}
						}
						if (rsRunningMax != null)
						{
							// The split skips the first Bisector part, which the running span
							// keeps; for a 10 MB gap and a Bisector of 0.5 the new span starts 5
							// MB in and asks for the remaining 5 MB.
							long d1 = (long) (rsRunningMax.len * ConnectionDownload.Swarm.Bisector);
							rsRunningMax.len -= d1;
							rsRunningMax.start += d1;
						}
					}
				}
			
				// No region to request means the claimed regions already cover the file; null
				// tells the caller there is nothing to fetch from this hit.
				if (rsRunningMax == null)
				{
					DebugMessages.WriteBlock
					(
						string.Format("Done regions.  This *should* be dense. len={0}", Length),
						string.Format("undone:\n{0}\ndone:\n{1}", 
							Format.List(ilUndone, "\n"),
							Format.List(RegionsDone(true, null), "\n"))
					);
					return null;
				}

				sAdd = new Span(hit);
				{
					// Push sources and sources without keep-alive get the whole region in one
					// request; otherwise the request is capped, with a different cap for the first
					// request.
					bool BigSpanPossible = !hit.Push && hit.SupportsKeepAlive;
					if (InitialRequest && BigSpanPossible)
					{
						sAdd.offsetRemoteStart = rsRunningMax.start;
						sAdd.bytesDesired = Math.Min(rsRunningMax.len, ConnectionDownload.Swarm.MaxLengthIfKeepAliveFirst);
					}
					else
					{
						sAdd.offsetRemoteStart = rsRunningMax.start;
						sAdd.bytesDesired = BigSpanPossible 
							? Math.Min(rsRunningMax.len, ConnectionDownload.Swarm.MaxLengthIfKeepAliveSubsequent)
							: rsRunningMax.len;
					}
				}
			}
			sAdd.Active = true;
			hit.SpanList.Add(sAdd);
			return sAdd;
		}
#endregion
		public bool FinalizeIfComplete()
		{
			bool ret = false;
			string FileNameValid = null;
			m.WaitOne();
			try
			{
				// A completed transfer is terminal; returning early keeps the join and validation
				// from running twice.
				if (this.state == Transfer.State.Complete) return ret;
				Clean();
				if (Transfer.State.Pending == this.state)
					if (this.IsComplete)
						{
						
						#region join the last file parts together
					
						string FileNameOfJoined = Path.GetTempFileName();
						Stream stwPartJoined = null;
						Stream stOfSpan = null;
						stwPartJoined = File.Create(FileNameOfJoined);
						long offset = 0;
						foreach (Span s in this.SpansSorted)
						{
							// Only a span that starts at or before the joined length and still has
							// bytes past it is copied, so overlapping swarm spans are skipped past
							// rather than written twice. A gap leaves offset short of Length.
							if (s.offsetRemoteStart <= offset && s.offsetRemoteStart + s.bytesProcessed > offset)
							{
								stOfSpan = s.Read();
								stOfSpan.Seek(offset - s.offsetRemoteStart, SeekOrigin.Current);
								// Read leaves the stream at the span's local start, and the seek moves
								// on from there: a span 1000..3000 entered at offset 2400 copies its
								// last 600 bytes, from 1400 bytes past its local start, up to
								// offsetRemoteNext. The int cast limits one span's copy to
								// int.MaxValue bytes.
								Raw.WriteStream(stwPartJoined, stOfSpan, (int)(s.offsetRemoteNext - offset));
								offset = s.offsetRemoteNext;
								stOfSpan.Close();
								stOfSpan = null;
							}
						}
						if (stwPartJoined != null) stwPartJoined.Close();
						#endregion

						// Spans sorted by start must cover 0..Length with no gap; otherwise the
						// joined file is discarded and the transfer stays pending so more spans
						// can be requested.
						if (offset != this.Length) // file size mishap?
						{
							state = State.Pending;
							File.Delete(FileNameOfJoined);
						}
						else
						{
							#region start with the easy whole file validation and if this fails, try hashtree validation
						
							bool WholeFileOk = false;
							foreach (ContentDistributionInformation.Hash hWhole in HashList)
							{
								if (0 == hWhole.Offset && this.Length == hWhole.Length)
								{
									WholeFileOk = Ternary.True == hWhole.Validate(FileNameOfJoined);
									break;
								}
							}
							#endregion

							int cBad = 0;
							
							// hashtree validation, skipped when the whole file is already known good
							if (!WholeFileOk)
							{
								foreach (ContentDistributionInformation.Hash h in HashList)
								{
									if (0 != h.Offset || this.Length != h.Length)
									{
										Ternary t = h.Validate(FileNameOfJoined);
									
										// span level invalidation results
										foreach (Span s in this.SpansSorted)
										{
											// if one hash bad, all bad
											if (s.offsetLocalStart <= h.Offset && s.offsetLocalStart + s.bytesProcessed >= h.Offset + h.Length)
											{
												if (Ternary.False == t)
												{
													cBad++;
													s.hashValidationState = Span.HashValidationState.Bad;
													s.Delete();
												}
												else if (Ternary.True == t)
												{
													s.hashValidationState |= Span.HashValidationState.ProbableGood;
												}
											}
											// if partial overlap, bad is highlighted, good is dimmed
											else if (s.offsetLocalStart < h.Offset + h.Length&& s.offsetLocalStart + s.bytesProcessed > h.Offset) 
											{
												if (Ternary.True == t)
												{
													s.hashValidationState |= Span.HashValidationState.ProbableGood;
												}
												else if (Ternary.False == t) 
												{
													cBad++;
													s.hashValidationState |= Span.HashValidationState.ProbableBad;
												}
											}
										}
									}
								} // for each hash
							}

							// Any failed hash throws away the joined file; spans marked Bad were
							// deleted, so the next pass re-requests their regions.
							if (cBad > 0) 
							{
								File.Delete(FileNameOfJoined);
							}
							else 
							{
								FileNameValid = FileNameLocal;
								if (AppendWebserverSuppliedExtension)
								{
								string ext = ContentTypeStuff.ContentTypeFromFileName(FileNameValid);
								string extSaved = Path.GetExtension(FileNameValid);
									StringBuilder sbContentType = null;
									bool ExtensionMatches = false;
									foreach(Span s in SpansGood)
									{
										foreach(Span.Header h in s.HeaderListIncoming)
										{
										    if (h.name.ToLower() == "content-type") 
											{
												string extNew = ContentTypeStuff.ExtensionFromContentType(h.val);
												if ((extNew != null))
												{
													if (extSaved == extNew)
													{
														ExtensionMatches = true;
														break;
													}
													else if (sbContentType == null) sbContentType = new StringBuilder(extNew);
												}
											}
										}
										if (ExtensionMatches) break;
									}
									// The first server-suggested extension is appended only when
									// no span's Content-Type matches the saved extension, so a
									// name already ending in the matching extension is left alone.
									if (!ExtensionMatches && sbContentType != null) FileNameValid += sbContentType.ToString();
								}
						
								FileNameValid = this.transferList.fs.PlaceSharedFileInCorrectFolder(FileNameOfJoined, FileNameValid, this.saveLocation, this.SaveLocationSpecific);
								// Spans are deactivated before DeleteParts so no connection keeps
								// writing to a part file that is being removed.
								foreach(Span s in SpansGood)
								{
									s.Active = false;
								}
								DeleteParts();
								// Set to Complete only after the file is placed and the parts
								// deleted; after this the state setter ignores further changes.
								state = Transfer.State.Complete;
		
								localFileID = new LocalFileID(FileNameValid);
								Clean();
								ret = true;
							}
						}
					}
			}
			catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			finally 
			{
				m.ReleaseMutex();
			}
			// Saved and announced once the transfers' lock is released: TransferList.Save takes it
			// while it holds the list's lock.
			if (ret)
			{
				transferList.Save(this);
				transferList.FireDownloadCompletedEvent(this);
			}
			return ret;
		}
		public void DeleteParts()
		{
			foreach(Span s in SpansGood)
			{
			    s.Close();
				s.Delete();
				s.FileNameLocal = null;
			}
		}

		/// <summary>Given a destination path, find the most suitable .Transfer</summary>
		public static string CreateTInfoName(string FileName, string DestPath) 
		{
			FileName = Stuff.ConcatPaths(DestPath, Path.GetFileName(FileName));
			FileName = Stuff.FindOrigFileName(FileName);
			return FileName;
		}


		#region MetaData
		/// <summary>
		/// <p>Vault fields containing XML strings from metadata extractors:</p>
		/// <p>[Extractor:Audio]   1</p>
		/// <p>[Extractor:MPGSJam] 1</p>
		/// <p>[LOCALCREATED]      1</p>
		/// <p>[METADATAVERSION]   10</p>
		/// <p>audio.xml          <audio codec="MP3" bitrate="192" bits="16" freq="44100" duration="00:02:00" /></p>
		/// <p>genregss.xml       <genre user="Use this value" site="Rock" /></p>
		/// <p>songss.xml         <song typed="Take This Life" site="Kidz In The Hall -  Take This Life" /></p>
		/// <p>titlecomposites.xml<composite format="followsA">Take This Life (Frascogna Remix)</composite></p>
		/// </summary>
		[XmlIgnore] 
		public SchemaInfoXmlTuple[] MetaDataTuples
		{
			get 
			{
				// Built once and cached; later changes to htMetaData are not reflected in this
				// array.
				if (null == MetaDataTuples_p)
				{
					ArrayList al = new ArrayList();
					foreach(object o in this.htMetaData.Keys)
					{
						if (o is string)
						{
							string key = (string) o;
							object val = QUANEVIK.ZALDETOR.Stuff.HashTableFind(this.htMetaData, key, null);
							if (val is string)
							{
								string svalue = (string) val;
								if (svalue != null)
								{
									SchemaInfoXmlTuple s = new SchemaInfoXmlTuple(MetaDataExtractor.SchemaInfoFromName(key), svalue);
									al.Add(s);
								}
							}
						}
					}
					MetaDataTuples_p = (SchemaInfoXmlTuple[]) al.ToArray(typeof(SchemaInfoXmlTuple));
				}
				return MetaDataTuples_p;
			}
		}

		/// <summary>
		/// Sets a single metadata field, given as schema.field, and rewrites
		/// the XML stored for that schema.
		/// </summary>
		internal void FieldSet(string FieldName, object Val)
		{
			// Separate schemaname attribute (dublincore.ro:identifier -> dublincore.ro identifier)
			string sSchemaName, sFieldName;
			JBT.Stuff.StringSides(FieldName, ".", false, out sSchemaName, out sFieldName);

			// Make our data model
			Hashtable htNewPairs = new Hashtable();
			// The edited field goes in first; existing fields of the same schema are copied in
			// afterwards, except the one being replaced.
			JBT.Stuff.HashTableAdd(htNewPairs, sFieldName, Val.ToString());

			// keep existing values for all but the edited field
			foreach(DictionaryEntry de in this.MetaDataPairs)
			{
				if (de.Key.ToString() == sSchemaName)
				{
					foreach(MetaDataExtractor.ValueInfo vi in MetaDataExtractor.ExtractNameValuePairsFromXml(sSchemaName, de.Value.ToString()))
					{
						if (vi.Name != sFieldName) JBT.Stuff.HashTableAdd(htNewPairs, vi.Name, vi.Value);
					}
					break;
				}
			}

			// update the data in this instance of a Transfer Class
			{
				XmlTextWriter tw = JBT.Stuff.XmlTWCreate();

				tw.WriteStartElement(sSchemaName);
					{
						foreach(DictionaryEntry de in htNewPairs)
						{
							tw.WriteAttributeString(de.Key.ToString(), de.Value.ToString());
						}
						tw.WriteEndElement();
						string NewXML = JBT.Stuff.XmlTWClose(ref tw);
						JBT.Stuff.HashTableSet(htMetaData, sSchemaName, NewXML);
					}
					Save();
				}
		}

		public void CreateLocalMetaData()
		{
			string FullPath = localFileID.FullName;
			bool NeedSave = false;
			{
				// A vault with no version key reads as 0, so it is always cleared and rebuilt with
				// the current version.
				int iVers = (int) JBT.Stuff.HashTableFind(htMetaData, Transfer.Vs.MetaDataVersionString, 0);
				if (iVers < Transfer.Vs.MetaDataVersion)
				{
					MetaDataVaultClear();
					NeedSave = true;
				}
			}
			int iDone = (int) JBT.Stuff.HashTableFind(htMetaData, Transfer.Vs.MetaDataLocalCreatedString, 0);
			if (0 == iDone)
			{
				foreach(IExtractor ie in MetaDataExtractor.Extractors)
				{
					try
					{
						string IsNewString = string.Format("[Extractor:{0}]", ie.Name);
						// Each extractor runs once per transfer; its marker key stops it running
						// again after a restart, and an extractor that throws gets no marker.
						if (!htMetaData.Contains(IsNewString))
						{
						
							foreach(DictionaryEntry de in ie.Extract(this, FullPath))
							{
								string schemaName = (string) de.Key;
								string XmlString = (string) de.Value;
								if (XmlString != null && XmlString.Length > 0)
								{
									XmlString = Stuff.XMLKillJunk(XmlString);
									JBT.Stuff.HashTableAdd(htMetaData, schemaName, XmlString);
								}
							}
							JBT.Stuff.HashTableAdd(htMetaData, IsNewString, 1);
						}
					}
					catch (Exception e)
					{
						DebugMessages.WriteException(e);
					}
				}
				// The created flag is set even if some extractors failed, so extraction is not
				// attempted again until the metadata version changes.
				JBT.Stuff.HashTableAdd(htMetaData, Transfer.Vs.MetaDataLocalCreatedString, 1);
				NeedSave = true;
			}
			if (NeedSave) Save();
		}
		#endregion
		#region Research Support
		[XmlIgnore] public System.Collections.Stack ResearchTimes
		{
			get 
			{
				if (ResearchTimes_p == null)
				{
					ResearchTimes_p = new Stack();
				}
				return ResearchTimes_p;
			}
		}
		private Stack ResearchTimes_p = null;
		[XmlIgnore] public bool ResearchGoodSources
		{
			get 
			{
				bool b = false;
				try
				{
					foreach(Hit h in HitList)
					{
						if (Hit.State.Valid == h.state && !h.Push)
						{
							b = true;
						}
					}
				}
				catch (Exception)
				{
				}
				return b;
			}
		}
		[XmlIgnore] public int ResearchHits
		{
			get {return ResearchHits_p;}
		}
		private int ResearchHits_p = 0;
		protected QueryFilter ResearchFilter = null;
		public void ResearchNow(ServentManager sm)
		{
			Query q;
			QueryFilter qf;
			// The query and filter are built on the first research and reused, so later calls
			// resend the same search and only watch the new descriptor IDs.
			if (null == ResearchFilter)
			{ 
				string s;
				s = Query.CleanForResearch(this.FileNameRemote, 3);
				if (URN == null)
				{
					ExtensionDataQueryStuff edqs = new ExtensionDataQueryStuff();
					// Without a URN the query is narrowed by the exact file length through GGEP;
					// with one, the URN itself is sent.
					edqs.Max = edqs.Min = this.Length;
					q = new Query(0, s, new object[] { ExtensionGGEP.Create(edqs, "Query") });
				}
				else
				{
					q = new Query(0, s, new object[] { ExtensionLegacy.Create(URN) });
				}
				q.WantXmlMetadata = false;
				q.IAmFirewalled = !sm.HasAcceptedIncomingConnections;
				qf = ResearchFilter = new QueryFilter(sm.queryFilters, q);
					qf.amBanned = sm.amBanned;
					qf.BehindFirewall = !sm.HasAcceptedIncomingConnections;
					qf.FileSizeMax = qf.FileSizeMin = this.Length;
					qf.Pause = false;
				qf.eventHit.OnSimpleEventHandler +=  new QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventHandler(ResearchHit);
			}
			else
			{
				qf = ResearchFilter;
				q = ResearchFilter.q;
			}
			ResearchTimes.Push(System.Environment.TickCount);
			foreach(DescriptorHeader dh in sm.Search(0, q.Criteria, q.Extensions))
			{
				qf.WatchDescriptorID(dh.DescriptorIDBasePtr);
			}
		}

		private void ResearchHit(object sender, QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventArgs e)
		{
			QueryFilter qf = ResearchFilter;
			// Results arriving after the transfer has left Pending cancel the filter instead of
			// adding sources.
			if (this.state != Transfer.State.Pending)
			{
				qf.Cancel();
				return;
			}
			ICollection ic = (ICollection) e.state;
			int cAdd = 0;
			foreach(QueryFilter.HitInfo hi in ic)
			{
				foreach(QueryHit.Result result in hi.results)
				{
					Hit uf = new Hit(hi.dh, hi.qh, result);
					if (this.Match(uf))
					{
						bool b = true;
						foreach(Hit h in HitList)
						{
							// Results are added only when no known hit has the same uri, and the
							// transfer is saved only when at least one was added.
							if (h.uri_s == uf.uri_s)
							{
								b = false;
								break;
							}
						}
						if (b) 
						{
							this.HitList.Add(uf);
							cAdd++;
						}
					}
				}
			}
			if (cAdd > 0)
			{
				this.ResearchHits_p += cAdd;
				Save();
			}
		}
		protected static readonly Regex rUriRes = new Regex(@"/uri-res/N2R\?(.+)", RegexOptions.IgnoreCase);
		#endregion
	}
	#endregion
}
