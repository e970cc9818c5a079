/*
 * Keeps an ordered list of waiting transfer tokens, guarded by a mutex, and carries queue state
 * between peers in one X-Queue header. Each Item holds a weak reference to its connection and
 * enforces a polling window: after the first poll, a client must poll no sooner than PollMin and
 * no later than PollMax seconds after its previous accepted poll. Count, Dequeue and FindPosition
 * first drop items whose connection is gone, closed or has broken the polling rules, so they only
 * see live entries. HeadersWrite turns the queue state into header text, and HeadersParse reads it
 * back into a download Item.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;

namespace QUANEVIK.Servent
{
	public class ActiveQueue
	{
		#region Nested Types
		/// <summary>
		/// Header name, field names and defaults shared by HeadersWrite and HeadersParse. Poll
		/// limits are in seconds, and the Item tick properties turn them into milliseconds.
		/// </summary>
		public class Vs
		{
			public const string HeaderName = "X-Queue";
			public const string HeaderValueVersion = "0.1";
			public const int StatusCode = 503;

			public const string ValueNamePosition = "position";
			public const string ValueNameLength = "length";
			public const string ValueNameLimit = "limit";
			public const string ValueNamePollMin = "pollMin";
			public const string ValueNamePollMax = "pollMax";

			public static uint QueueLength = 8;

			public static int PollMin = 45;

			/// <summary>
			/// Set once when the type initializes, so it starts at 90 and does not follow later
			/// changes to PollMin.
			/// </summary>
			public static int PollMax = PollMin * 2;
		}
		#endregion

		/// <summary>
		/// Upload items sit in a local queue and ask it for their position. Download items carry
		/// the position read from a header in Position_p.
		/// </summary>
		public class Item : IDisposable
		{
			#region Members
			public readonly bool Upload;
			public readonly ActiveQueue q;
			protected int TimesPolled_p = 0;
			public int PollMin;
			public int PollMax;
			/// <summary>
			/// Stays -1 until a position is read from a header; it is only reported for download
			/// items.
			/// </summary>
			internal int Position_p = -1;
			protected readonly WeakReference wrConnection;
			#endregion
			public int TimesPolled { get {return TimesPolled_p;} }
			public int PollMinTicks { get{return 1000*PollMin;} }
			public int PollMaxTicks { get{return 1000*PollMax;} }
			public int PollNextTicks 
			{
				get 
				{
					// Caps the slack above the minimum at ten seconds. With PollMin 45 and PollMax
					// 90 the gap is 45000 ms, so 10000 is used.
					int tickMax2 = Math.Min(10000, PollMaxTicks - PollMinTicks);

					// Milliseconds since the last accepted poll, or since creation before the
					// first poll.
					int PollMaxTicksUsed = Environment.TickCount - (0 == tcPoll ? tcCreated : tcPoll);

					// Example: 45000 + 10000 - 20000 elapsed = 35000 ms left. The result goes
					// negative once the client is overdue.
					int ret = (PollMinTicks + tickMax2 - PollMaxTicksUsed);

					return ret;
				}
			}
			public bool PollViolation { get{return PollViolation_p; } }

			public int Position 
			{
				get
				{
					// Upload positions are computed live from the queue, which cleans itself under
					// its lock first.
					if(Upload) return q.FindPosition(this);
					return Position_p;
				}
			}
			/// <summary>
			/// Copies a header-parsed token's position and poll limits onto this one. Both must be
			/// download tokens, otherwise it throws.
			/// </summary>
			public void Merge(Item i)
			{
				if(i.Upload) throw new Exception("Bad argument.  Merger item MUST be Download tokens");
				if(Upload)   throw new Exception("Bad argument.  Mergee item MUST be Download tokens");

				Position_p = i.Position_p;
				PollMax = i.PollMax;
				PollMin = i.PollMin;
			}

			public Connection Conn
			{
				get
				{
					// A violation disposes the item, which clears the weak target, so this call
					// and every later one return null and Clean drops the item.
					if(PollViolation) Dispose();
					if(wrConnection.IsAlive)
					{
						Connection conn = (Connection)wrConnection.Target;
						if(Connection.State.Closed != conn.state)
						{
							return conn;
						}
						Dispose();
					}
					return null;
				}
			}


			/// <summary>
			/// True when the time since the previous accepted poll is under PollMinTicks or over
			/// PollMaxTicks. The first poll is only checked against the maximum, counted from
			/// creation. With 45/90, a poll 30 s after the last one violates and one at 60 s
			/// passes.
			/// </summary>
			public bool PollInViolation
			{
				get	
				{
					// if already violated
						if(PollViolation_p) return true;

					int poll = Environment.TickCount;
					int pollInterval;
					if(0 == tcPoll)
					{
						pollInterval = poll - tcCreated;
					}
					else
					{
						pollInterval = poll - tcPoll;
						if(pollInterval < PollMinTicks) return true;
					}

					// if client waits too long for his next request
						if(pollInterval > PollMaxTicks)
						{
							return true;
						}

					return false;
				}
			}
			public void Poll() 
			{
				// A violation is recorded but neither restamps tcPoll nor counts as a poll. It
				// sticks, because PollInViolation returns true at once when the flag is set.
				PollViolation_p = PollInViolation;
				if(!PollViolation) 
				{
					tcPoll = Environment.TickCount;
					TimesPolled_p++;
				}
			}
			public readonly int tcCreated = Environment.TickCount;
			/// <summary>
			/// 0 means no poll has been accepted yet, so PollInViolation and PollNextTicks measure
			/// from tcCreated.
			/// </summary>
			public int tcPoll = 0;

			public bool PollViolation_p = false;

			public string Message
			{
				get
				{
					string ret = string.Format("Queue(Position={0}, TimesPolled={1}) ",
						Position, TimesPolled);
					return ret;
				}
			}

			public void Dispose()
			{
				// Only drops the connection reference; the item leaves the queue the next time
				// Clean runs.
				wrConnection.Target = null;
			}

			public Item(ActiveQueue q, Connection c, bool Upload, int PollMin, int PollMax)
			{
				this.Upload = Upload;
				this.q = q;
				this.PollMin = PollMin;
				this.PollMax = PollMax;
				this.wrConnection = new WeakReference(c);
			}

			public override string ToString()
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append("<ActiveQueueToken");
					sb.AppendFormat(" Upload=\"{0}\"", Upload);
					sb.AppendFormat(" Position=\"{0}\"", Position);
					sb.AppendFormat(" TimesPolled=\"{0}\"", TimesPolled);
					sb.AppendFormat(" PollMin=\"{0}\"", PollMin);
					sb.AppendFormat(" PollMax=\"{0}\"", PollMax);
				sb.Append("/>");

				return sb.ToString();
			}

		}

		/// <summary>
		/// The front of the list is position 1. Every access goes through m.
		/// </summary>
		protected ArrayList a = new ArrayList();
		protected DbgMutex m = new DbgMutex();

		public ActiveQueue()
		{
		}

		public void Enqueue(Item i)
		{
			m.WaitOne();
			a.Add(i);
			m.ReleaseMutex();
		}

		protected void Clean()
		{
			m.WaitOne();

				// Walks backwards so that RemoveAt does not shift entries still to be checked.
				for(int i=a.Count-1; i >= 0; i--)
				{
					Item q = (Item)a[i];
					if(null == q.Conn) a.RemoveAt(i);
				}
			m.ReleaseMutex();
		}

		public int Count
		{
			get
			{
				int ret;

				m.WaitOne();

				Clean();
				ret = a.Count;

				m.ReleaseMutex();

				return ret;
			}
		}

		/// <summary>
		/// Removes and returns the oldest live item, or null when none remain after cleaning.
		/// </summary>
		public Item Dequeue()
		{
			Item ret = null;

			m.WaitOne();

			Clean();
				if(a.Count > 0)
				{
					ret = (Item)a[0];
					a.RemoveAt(0);
				}
			m.ReleaseMutex();

			return ret;
		}

		public void Remove(Item i)
		{
			m.WaitOne();

			a.Remove(i);

			m.ReleaseMutex();
		}

		/// <summary>
		/// Returns the 1-based place of this exact instance, or -1 when it is absent or was cleaned
		/// away.
		/// </summary>
		public int FindPosition(Item i)
		{
			int position = -1;

			m.WaitOne();

			Clean();
			for(int x=0; x < a.Count; x++)
			{
				Item item = (Item)a[x];
				if(i == item)
				{
					position = x + 1;
					break;
				}
			}
			m.ReleaseMutex();

			return position;
		}

		public void HeadersWrite(NameValueCollection nvc, int QueuePos)
		{
			// Count cleans the queue first. With defaults and three waiting items at position 2,
			// the value is "limit=8, length=3, pollMax=90, pollMin=45, position=2".
			int Length = Count;
			string sValue = string.Format("{0}={1}, {2}={3}, {4}={5}, {6}={7}, {8}={9}",
				Vs.ValueNameLimit, Vs.QueueLength,
				Vs.ValueNameLength, Length,
				Vs.ValueNamePollMax, Vs.PollMax,
				Vs.ValueNamePollMin, Vs.PollMin,
				Vs.ValueNamePosition, QueuePos);
			nvc.Add(Vs.HeaderName, sValue);
		}

		/// <summary>
		/// Returns false and keeps the defaults when the header is absent or empty: -1 limit and
		/// length, the Vs poll limits and int.MaxValue position. Otherwise any field missing from
		/// the header keeps its default.
		/// </summary>
		public static bool HeadersParse(NameValueCollection nvc, out int Limit, out int Length, out int PollMax, out int PollMin, out int Position)
		{
			Limit = -1;
			Length = -1;
			PollMax = Vs.PollMax;
			PollMin = Vs.PollMin;
			Position = int.MaxValue;

			string sValue = nvc.Get(Vs.HeaderName);
			if(null == sValue || 0 == sValue.Length) return false;

			nvc = Stuff.ParseLineAEqB(sValue);
			Limit = (int)Stuff.NameValueCollectionFind(nvc, Vs.ValueNameLimit, Limit);
			Length = (int)Stuff.NameValueCollectionFind(nvc, Vs.ValueNameLength, Length);
			PollMax = (int)Stuff.NameValueCollectionFind(nvc, Vs.ValueNamePollMax, PollMax);
			PollMin = (int)Stuff.NameValueCollectionFind(nvc, Vs.ValueNamePollMin, PollMin);
			Position = (int)Stuff.NameValueCollectionFind(nvc, Vs.ValueNamePosition, Position);
				
			return true;
		}

		public static Item HeadersParse(NameValueCollection nvc)
		{
			int limit;
			int length;
			int pollMax;
			int pollMin;
			int position;

			if(HeadersParse(nvc, 
				out limit, 
				out length, 
				out pollMax, 
				out pollMin, 
				out position
				))
			{
				// A token with no queue and no connection, so Position reports the parsed
				// Position_p. Merge can copy these values into a local download token.
				Item q = new Item(null, null, false, pollMin, pollMax);
				q.Position_p = position;

				return q;
			}
			return null;
		}
	}
}
