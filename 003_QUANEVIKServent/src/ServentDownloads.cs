using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Sockets;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.TransferStuff;
namespace QUANEVIK.Servent {
	public class ServentDownloads : ServentBase {
		#region Limits
		public class Limits {
			/// <summary>
			/// Four connection attempts are allowed per download slot, so the default of 10 gives
			/// 40. DownloadHighWater never drops below 1.
			/// </summary>
			public static int DownloadHighWaterSimultaneousAttempts { get {return DownloadHighWater*4; } }
			public static int DownloadHighWater { get {return DownloadHighWater_p; } set {DownloadHighWater_p=Math.Max(1,value); } }
			static private int DownloadHighWater_p=10;
			public static int DownloadSingleAddress=2;
		}
		#endregion
		#region ConnectionsWithActiveData
		/// <summary>
		/// Return the number of connections that are currenlty serving data.  The Connection.span field is 
		/// interrogated to do so, so it will return the number of IP's getting data, not the number of
		/// TCP connections.  They're the same when DownloadSingleAddress=1
		/// </summary>
		public int ConnectionsWithActiveData
		{
			get
			{
				int i=0;
				try {
					// An exception from a single connection is ignored. An
					// InvalidOperationException while enumerating returns the count so far.
					foreach(ConnectionDownload cd in connections.ToList(typeof(ConnectionDownload),true)) {
						try {
							i+=cd.span.ActiveData ? 1:0;
						} catch (Exception) {
						}
					}
				} catch (InvalidOperationException) {
				}
				return i;
			}
		}
		#endregion

		public TransferList transfers;

		#region Watermark
		protected override void Watermark() {
			base.Watermark();
			int ConnectionCount=connections.Count;
			// Opens at most this many new attempts, such as 40 allowed minus 33 open giving 7. No
			// attempts are opened once DownloadHighWater connections already carry data.
			int wantminus=ServentDownloads.Limits.DownloadHighWaterSimultaneousAttempts-ConnectionCount;
			if(wantminus<1) { // too many connections already
				return; // not likely to happen since this is handled elsewhere
			}
			int ConnectionsWithData=ConnectionsWithActiveData;
			if(ConnectionsWithData>=Limits.DownloadHighWater) {
				return;
			}
			int Toadds=0;
			int actualadds=0;
			try {
				IList YouWant=transfers.FindBestTodos(connections);
				TransferList.TodosComparer.Item todo=null;
				for(int i=0;i<YouWant.Count && actualadds<wantminus;i++) {
					todo=(TransferList.TodosComparer.Item)YouWant[i];
					Toadds++;
					if(ConnectToDownload(todo.t,todo.hit,null)) {
						actualadds++;
					}
				}
			} catch(Exception e) {
				WriteException(e);
			}
			DebugMessages.WriteLine(string.Format("ServentDownloadWatermark {0}/{1}/{2} WWWW XXXX",actualadds,Toadds,wantminus));
		}
		#endregion
		public ServentDownloads(ServentManager serventManager, Stats statsParent) : base(serventManager,statsParent,true) {
			transfers=new TransferList(this,serventManager.fs,string.Format("{0}{1}Transfers",Environment.CurrentDirectory,Path.DirectorySeparatorChar));
			this.serventManager.LogEvent.OnSimpleEventHandler +=new SimpleEvent.SimpleEventHandler(NewLog);
		}
		private void NewLog(object sender, SimpleEvent.SimpleEventArgs e) {
			if(e.state is Connection.CLog) {
				Connection.CLog cl=(Connection.CLog)e.state;
				// Logs go to the transfer only while the weakly referenced connection is still
				// alive and is a download.
				if(cl.wrc.IsAlive && cl.wrc.Target is ConnectionDownload) {
					ConnectionDownload cd=(ConnectionDownload)cl.wrc.Target;
					cd.transfer.SLogs.Push(cl);
				}
			}
		}

		public override void Save(bool full) {
			if(transfers!=null) {
				transfers.Save(null);
			}
		}

		public override void Run() {
			try {
				base.Run();
				transfers.Run();
			} catch(Exception e) {
				WriteException(e);
				throw e;
			}
		}

		#region Incoming Connection requests
		/// <summary>
		/// With check set, this only reports whether the socket would be claimed, without acting on
		/// it. A GIV is matched first to a known transfer by servent GUID. Failing that, it is
		/// matched to a web downloader waiting for a GIV with the same file index and servent id.
		/// </summary>
		public override bool IncomingConnection(bool check, Socket socket, byte []buf) {
			string HeaderStart=Raw.Buf2String(buf,0,Math.Min(buf.Length,4));
			if(0==HeaderStart.IndexOf("GIV ")) { // File acceptance packet
				// GIV 1:3C794ADC3235E6ACC1CE272865893D14/My%20wihfe.mpeg
				// 1.  Get Index from first byte to ':'
				// 2.  Get Servent GUID from ':' to next '/' blow this would get:
				// 3F0AE712EFEC11A78C0677FD11D39F13
				// Use it to find a waiting download, identified by shared file index and file GUID
				bool status=false;
				string Relige=Raw.Buf2String(buf);
				string []Matches=Stuff.RegexMatches(Relige,new Regex("GIV ([0-9]+):(.+)/(.+)"),false);
				if(3==Matches.Length) {
					int Index=Convert.ToInt32(Matches[0],Stuff.cultureUS);
					string ServentGuidHex=Matches[1];
					byte []ServentGuidBytes=Raw.HexString2Buf(ServentGuidHex);
					IList WithGuid=transfers.Find(ServentGuidBytes);
					if(WithGuid.Count>0) { // found it in the known transfers
						if(!check) {
							TransferList.TodosComparer.Item tci=(TransferList.TodosComparer.Item)WithGuid[0];
							ConnectToDownload(tci.t,tci.hit,new SocketSleeve(socket,null));
						}
						return true;
					} else { // maybe it's for a Web Downloader
						WithGuid=serventManager.GetConnections(typeof(ConnectionWebserver));
						foreach(ConnectionWebserver cw in WithGuid) {
							if(cw.downloadProxyInfo.WaitForGIV && Index==cw.downloadProxyInfo.push.FileIndex
								&& Raw.ArrayCmp(ServentGuidBytes,cw.downloadProxyInfo.push.ServentId)
								) {
								if(!check) {
									cw.DownloadProxyCircuitConnect(new SocketSleeve(socket,null));
								}
								status=true;
								break;
							}
						}
					}
				}
				return status;
			}
			return false; // false if not GIV, or not for a download we originiated (and we're a Push proxy)
		}
		#endregion

		/// <summary>
		/// Only a pending transfer is started. An outgoing attempt respects the retry time, the
		/// per-address limit and the total attempt limit. When connections to that machine already
		/// exist, it waits until all of them are active. A socket handed over by a GIV skips these
		/// checks.
		/// </summary>
		protected bool ConnectToDownload(Transfer transfer, Hit hit,SocketSleeve ss) {
			if(Transfer.State.Pending!=transfer.state) {
				return false;
			}
			if(ss==null) {
				int ConnectionsTotal, ConnectionsToRemoteMachine;
				connections.CountType(Connection.Type.Download, Connection.State.Any,hit.RemoteMachineID,out ConnectionsTotal,out ConnectionsToRemoteMachine);
				if(hit.tcEarliestPossibleRetryAttempt>System.Environment.TickCount ||
					ConnectionsToRemoteMachine>=ServentDownloads.Limits.DownloadSingleAddress ||
					ConnectionsTotal>=ServentDownloads.Limits.DownloadHighWaterSimultaneousAttempts) {
					return false;
				} else if(ConnectionsToRemoteMachine>0) {
					// more check, have to see if they're allocated yet
					int aa=0;
					foreach(ConnectionDownload cd in connections.ToList(true)) {
						if(cd.RemoteMachineID==hit.RemoteMachineID && cd.ActiveConnection) {
							aa++;
						}
					}
					if(aa<ConnectionsToRemoteMachine) {
						return false;
					}
				}
			}
			// The swarm limit applies to both outgoing and handed-over connections.
			if(transfer.SpansActiveData>=ConnectionDownload.Swarm.MaxConnections) {
				return false;
			}
			// A local file with the same name and length aborts the transfer instead of
			// downloading it again.
			if(serventManager.fs.FindByName(transfer.FileNameRemote,transfer.Length)==null) { // no duplicate
				ConnectionDownload cd=new ConnectionDownload(this,connections,transfers,transfer,hit);
				// While credentials for this URI are being obtained, the next attempt is postponed
				// by TimeoutRetryAuthenticationWait and the reason is logged.
				if(serventManager.Auth.cc.InProgress(hit.uri.ToString())) {
					hit.tcEarliestPossibleRetryAttempt=Environment.TickCount+ConnectionDownload.Vs.TimeoutRetryAuthenticationWait;
					Connection.CLog cl=new Connection.CLog(cd,"Credentials not available yet.  Connect not attempted.");
					serventManager.NewLog(cl);
					return false;
				}
				if(null==ss) { // active, not being passed as a GIV
					cd.Download();
				} else { // passive, being given the socket
					ss.itrace=cd;
					cd.Download(ss);
				}
				return true;
			} else {
				transfer.Abort();
				return false;
			}
		}
	}
}
