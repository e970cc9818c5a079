/*
 * Renders the shared files either as an HTML directory page or as a stream of Gnutella query-hit
 * packets. The page is built once with items sorted by name, size and content type. It stays
 * cached until the file system's change event clears it.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Web;
using System.Collections;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.Extensions;

namespace QUANEVIK.Servent
{
	public class DirectoryBrowser
		{
			public bool Thumbnails = true;

			FileSystem fs;

			ServentWebserver serventWebserver;

			private string	ContentsFormat_p = null;

			/// <summary>
			/// The cached page keeps the address and port of the call that built it, and later
			/// calls with other values get the same text. If sorting throws, items keep their
			/// original order. Items that are not ready, or whose row throws, are left out.
			/// </summary>
			protected string ContentsFormat(object addr,object port)
				{
					if (ContentsFormat_p == null)
						{
							StringBuilder sb = new StringBuilder();

							ArrayList srt = new ArrayList(fs.AllItems);

							try
								{
									srt.Sort(new ItemComparer());
								}
							catch (Exception)
								{}
							
							sb.AppendFormat(@"
<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.0 Transitional//EN"">
<html>
<head>
<title>Directory Listing for {0}</title>
<meta name=""GENERATOR"" content=""{2}"">
<meta name=""robots"" content=""noindex,nofollow"">
<LINK REL=""STYLESHEET"" TYPE=""text/css"" HREF=""{3}"">
<zbase href=""http://{0}:{1}/"">
</head>
<body>
<center><h1>Directory Listing for {0}</h1></center>
<center><hr size=4 noshade></center><br>
<center>
",addr,port,serventWebserver.serventManager.UserAgent,ServentBase.rGeneral.GetString("URLDirectoryBrowseCSS"));

							sb.AppendFormat(@"
<table border=""1"">
<tr>
{0}
<th>Name</th>
<th>Size</th>
<th>Type</th>
</tr>
",Thumbnails ? "<th>Preview</th>" : "");

							foreach (FileSystem.IItem fsi in srt)
								{
									if (fsi.IsReady)
									{
										try
											{
												string ct = fsi.ContentType;

												// A non-breaking space keeps an empty cell drawn in
												// the table.
												if (ct == null || ct.Length == 0)
													ct = "&nbsp;";
												else
													ct = HttpUtility.HtmlEncode(ct);

												sb.Append("<tr>");

												if (Thumbnails)
													sb.AppendFormat("<td><img src=\"/uri-res/N2Thumb?{0}&{1}={2}\"></td>",fsi.URNs[0],"NonBlacklist",HttpUtility.UrlEncode(serventWebserver.serventManager.dtCreated.ToString()));

												sb.AppendFormat(@"
<td><a href=""/uri-res/N2R?{3}"">{0}</a></td>
<td>{1}</td>
<td>{2}</a></td>
</tr>
",HttpUtility.HtmlEncode(fsi.Name),Format.FileSize(fsi.Length),ct,fsi.URNs[0]);
											}
										catch (Exception)
											{}
									}
								}

							sb.Append(@"
</table>
</center>
</BODY>
</HTML>
");

							ContentsFormat_p = sb.ToString();
						}

					return ContentsFormat_p;
				}

			public	string	Contents(IPAddress addr,int port)
				{
					string straddr = addr.ToString();

					// The loopback address is shown as "localhost".
					if ("127.0.0.1" == straddr)
						straddr = "localhost";

					return ContentsFormat(straddr,port);
				}

			/// <summary>
			/// With GnutellaPackets, every matching item is packed into query hits of at most
			/// QueryHit.MaxResults results each, written header first and then body. If MaxResults
			/// were 10, 25 items would give hits of 10, 10 and 5. With no Gnutella servent the
			/// result is empty. Otherwise the HTML page is returned as bytes.
			/// </summary>
			public 	byte []	Contentsb(IPAddress addr,int port,bool GnutellaPackets)
				{
					if (GnutellaPackets)
					{
						FileSystem.IItem [] iia = serventWebserver.serventManager.fs.Match(null);

						ChunkyStream cs = new ChunkyStream();

						ServentGnutella sg = (ServentGnutella) serventWebserver.serventManager.GetServent(typeof(ServentGnutella));
						
						if (sg != null)
						{
							for (int i = 0; i < iia.Length; i += QueryHit.MaxResults)
								{
									BufferOffset boGGEP = sg.boGGEPQHD;
									int cu = Math.Min(QueryHit.MaxResults,iia.Length - i);
									QueryHit qh = new QueryHit(iia,i,cu,addr,(ushort) port,sg.ServentId,boGGEP,null);

									sg.InitTrailer(qh);

									cs.Append(new ChunkyStream.ChunkBufferOffset(qh.GenerateHeader().GetRawData()));
									cs.Append(new ChunkyStream.ChunkBufferOffset(qh.GetRawData()));
								}
						}

						return Stuff.Stream2Buf(cs);
					}
					else
					{
						return Raw.String2Buf(Contents(addr,port));
					}
				}

			private void ContentsChangedEventHandler(object sender,QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventArgs e)
				{
					// Force regeneration Change happened
					ContentsFormat_p = null;
				}

			/// <summary>
			/// Orders items by name, then by length, then by content type.
			/// </summary>
			private class ItemComparer : IComparer
				{
					public ItemComparer()
						{}

					public int Compare(object o1,object o2)
						{
							FileSystem.IItem fsi1 = (FileSystem.IItem) o1;
							FileSystem.IItem fsi2 = (FileSystem.IItem) o2;

							int rc = Stuff.Compare(fsi1.Name,fsi2.Name);

							if (rc == 0)
							{
								rc = Stuff.Compare(fsi1.Length,fsi2.Length);

								if (rc == 0)
									rc = Stuff.Compare(fsi1.ContentType,fsi2.ContentType);
							}

							return rc;
						}
				}

			/// <summary>
			/// Subscribes to the file system's change event so the cached page is rebuilt after the
			/// shared files change.
			/// </summary>
			public 	DirectoryBrowser(ServentWebserver serventWebserver,FileSystem fs)
				{
					this.serventWebserver = serventWebserver;
					this.fs = fs;

					fs.contentsChangedEvent.OnSimpleEventHandler += 
							new QUANEVIK.ZALDETOR.SimpleEvent.SimpleEventHandler(
																ContentsChangedEventHandler);
				}
		}
}
