/*
 * Moves alternate download locations for a transfer through X-Gnutella-Alternate-Location HTTP
 * headers. It writes a random sample of the known locations and reads received ones back as hits.
 * It then adds a random subset of those hits to the transfer.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Enumerables;
using static QUANEVIK.ZALDETOR.Stats;
using QUANEVIK.Servent.Extensions;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Servent
{
	public class DownloadMesh
		{
			public class Vs
				{
					public static int MaxToSend = 10;
					public static int MaxWillRead = 5;
					public static string VendorCode = "dmesh";
				}

			public static void AddHeaders(System.Collections.Specialized.NameValueCollection nvc,Transfer t)
				{
					try
					{
						// Sends at most MaxToSend locations, in random order; any error ends the
						// loop silently, keeping the headers already added.
						foreach (Mesh m in new RandomOrder(t.DownloadMeshList,Vs.MaxToSend))
							{
								string Value = WebHelpers.AlternateLocation(m.uri,m.dt);
								nvc.Add("X-Gnutella-Alternate-Location",Value);
							}
					}
					catch (Exception)
					{}
				}

			static Hit [] hitsNone = new Hit[0];

			/// <summary>
			/// Each parsable value becomes a hit with the transfer's remote file name and length,
			/// the advertised time and the "dmesh" vendor code. Counts of parsed and failed values
			/// go to debug stats. Returns a shared empty array when nothing parses.
			/// </summary>
			public static IList ReadHeaders(System.Collections.Specialized.NameValueCollection nvc,Transfer t)
				{
					string [] s = nvc.GetValues("X-Gnutella-Alternate-Location");
					ArrayList al = null;
					int ok = 0,
						errors = 0;

					if (s != null && s.Length > 0)
					{
						for (int i = 0; i < s.Length; i++)
							{
								string	url;
								DateTime dt;

								if (WebHelpers.AlternateLocation(s[i],out url,out dt))
								{
									Hit h = new Hit(new Uri(url),t.FileNameRemote,t.Length);

									h.dtDiscovered = dt;

									h.VendorCode = Vs.VendorCode;

									Stuff.ArrayListAdd(ref al,h);

									ok++;
								}
								else
									errors++;
							}
					}

					Stats.Vs.statsDebug.Increment("DownloadMesh OK",ok);
					Stats.Vs.statsDebug.Increment("DownloadMesh Parse Error",errors);

					return (al != null) ? al : hitsNone;
				}

			public static int AddHits(Transfer t,IList altHits,int Max)
				{
					if (Max < 1 || altHits.Count == 0)
						return 0;

					// Stops after the smaller of the list size and Max accepted hits, so 8 hits
					// with Max 5 add at most 5. Rejected hits do not count, so fewer may be added
					// once every hit has been tried.
					int UsefulMax = Math.Min(altHits.Count,Max);

					int Added = 0;

					foreach (Hit h in new RandomOrder(altHits))
						{
							Added += t.AddHit(h) ? 1 : 0;

							if (Added == UsefulMax)
								break;
						}

					return Added;
				}
		}
}
