/*
 * Builds the hash record of a local file: its name, its length and a list of hashes, the first
 * over the whole file and the rest over consecutive fixed-size chunks. The constructor opens the
 * file through GetStream and gets an incremental provider from GetProvider for each hash. It then
 * passes the stream to GetHash, which either hashes it in one call or reads and hashes it piece by
 * piece. On a low-priority thread, GetHash sleeps between pieces. Hash entries convert to and from
 * urn strings, and each can check a file on disk through Validate; Meta, Report and Mirror are
 * plain records for XML serialization.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Collections;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	[Serializable]
	public class ContentDistributionInformation
	{
		/// <summary>
		/// Settings read by the constructor and by GetHash; the friendly values apply only when the
		/// calling thread runs at BelowNormal or Lowest priority.
		/// </summary>
		public class Vs
		{
			public static int HashIncrements = 1024*1024;
			public static readonly string HashAlgorithmName = "sha1";
			
			public static int HashSleepFriendly = 200;
			public static int HashIncrementFriendly = 384*1024;
		}

		[XmlAttribute]
		public	string				Name;
		[XmlAttribute]
		public	long				Length;

		#region Test
		/// <summary>
		/// Times one ComputeHash call over the whole buffer and logs the elapsed ticks.
		/// </summary>
		static byte [] TimeA(string Type,byte [] buf)
			{
				IHashAlgorithmIncremental hai = GetProvider(Type);
				int tickcount = Environment.TickCount;
				byte [] b = hai.HA.ComputeHash(buf);
				tickcount = Environment.TickCount - tickcount;
				DebugMessages.WriteLine(string.Format("TimeA {0} - {1}",Type,tickcount));
				return b;
			}

		static byte [] TimeB(string Type,byte [] buf)
			{
				// Runs the same buffer through the chunked, friendly path of GetHash with the
				// sleep set to zero, so only the 384 KiB read-and-hash loop is timed; the sleep
				// setting is restored afterwards.
				int vs = Vs.HashSleepFriendly;
				Vs.HashSleepFriendly = 0;
				MemoryStream ms = new MemoryStream(buf,false);
				IHashAlgorithmIncremental hai = GetProvider(Type);
				int tickcount = Environment.TickCount;
				byte [] b = GetHash(hai,ms,-1,true);
				tickcount = Environment.TickCount - tickcount;
				ms.Close();
				DebugMessages.WriteLine(string.Format("TimeB {0} - {1}",Type,tickcount));
				Vs.HashSleepFriendly = vs;
				return b;
			}

		protected static byte [] TimeBoth(string Type,byte [] buf)
			{
				byte [] a = TimeA(Type,buf);
				byte [] b = TimeB(Type,buf);
				// Only the one-shot result is returned; the chunked result is computed just for
				// its timing.
				return a;
			}

		/// <summary>
		/// Because of the Conditional attribute, calls to Test are dropped unless the calling code
		/// is compiled with DEBUG defined.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Test()
			{
				byte [] buf = new byte[8 * 1024 * 1024];
				Stuff.random.NextBytes(buf);
				TimeBoth("sha1",buf);
				TimeBoth("md5",buf);
			}

		#endregion Test

		/// <summary>
		/// One hash over the byte range starting at Offset and running Length bytes; XML carries
		/// Type, Offset, Length and the Base32 form of Data, not the raw bytes.
		/// </summary>
		[Serializable]
		public class Hash
			{
				[XmlAttribute]
				public	string				Type;
				[XmlAttribute]
				public	long				Offset = 0,
												Length = 0;
				[XmlIgnore]
				public	byte []				Data;
				[XmlIgnore]
				public string urn
					{
						get
							{
								return string.Format("urn:{0}:{1}",Type,DataHuman);
							}
					}

				/// <summary>
				/// Uses only Offset and Length, which Equals also compares, so equal hashes always
				/// get equal codes.
				/// </summary>
				public override int GetHashCode()
					{
						return Length.GetHashCode() ^ Offset.GetHashCode();
					}


				public override bool Equals(object o)
					{
						if (o == null || !(o is Hash))
							return false;

						if (this == o)
							return true;

						Hash h1 = (Hash) o;

						// Type is compared case-sensitively here, even though GetProvider accepts
						// either case.
						if (		Type == h1.Type
								&&	Offset == h1.Offset
								&&	Length == h1.Length
								&&	Raw.ArrayCmp(Data,h1.Data)
							)
						{ return true; }

						return false;
					}

				[XmlAttribute("Data")]
				public	string						DataHuman
					{
						get
							{
								return Base32.Encode(Data);
							}
						set
							{
								Data = Base32.Decode(value);
							}
					}

				public	Hash()
					{}

				public	Hash(string Type,long Offset,long Length,byte [] Data)
					{
						this.Type = Type;
						this.Offset = Offset;
						this.Length = Length;
						this.Data = Data;
					}

				/// <summary>
				/// The first group is greedy, so the split falls at the last colon: "urn:sha1:ABC"
				/// gives "sha1" and "ABC", while "urn:a:b:c" gives "a:b" and "c".
				/// </summary>
				protected static Regex rUrn = new Regex(@"urn:(.*):(.*)",RegexOptions.Compiled | RegexOptions.IgnoreCase);
				
				/// <summary>
				/// Returns null when the string does not split into two parts or Base32 decoding
				/// throws. Offset and Length stay 0, so Validate on the result hashes the whole
				/// file.
				/// </summary>
				public static Hash Create(string urn)
					{
						Hash ret = null;
						string [] s = Stuff.RegexMatches(urn,rUrn,false);

						if (s.Length == 2)
						{
							ret = new Hash();

							try
							{
								ret.Type = s[0];
								ret.Data = Base32.Decode(s[1]);
							}
							catch (Exception)
							{ ret = null; }
						}

						return ret;
					}

				/// <summary>
				/// Yes or No when the file was read and hashed with a known algorithm; Maybe when
				/// Type has no provider or opening the file throws, with the exception logged.
				/// </summary>
				public Ternary Validate(string FileName)
					{
						Stream st = null;
						Ternary ret = Ternary.Maybe;

						try
						{
							st = GetStream(FileName,Offset);

							IHashAlgorithmIncremental hai = GetProvider(Type);
							
							if (hai != null)
							{
								// Hashes Length bytes from Offset; a zero or very large Length
								// hashes from Offset to end of file.
								int count = (Length > 0 && Length <= int.MaxValue) ? (int) Length : -1;
								byte [] ourhash = GetHash(hai,st,count,false);
								ret = Raw.ArrayCmp(ourhash,Data) ? Ternary.Yes : Ternary.No;
							}
						}
						catch (Exception e)
						{
							DebugMessages.WriteException(e);
						}

						if (st != null)
							st.Close();

						return ret;
					}
			};

		/// <summary>
		/// Name/value pair serialized as an attribute for the name and element text for the value;
		/// the object constructor stores the ToString of each argument.
		/// </summary>
		[Serializable]
		public class Meta
			{
				[XmlAttribute]
				public string				Name;
				[XmlText]
				public string				Val;

				public Meta() {}
				public Meta(object Name,object Val)
					: this(Name.ToString(),Val.ToString())
					{}
				public Meta(string Name,string Val)
					{
						this.Name = Name;
						this.Val = Val;
					}
			}

		[Serializable]
		public class Report
			{
				[XmlAttribute]
				public string				Name,
											Url;

				public					Report()
					{}
				public					Report(string Name,string Url)
					{
						this.Name = Name;
						this.Url = Url;
					}
			}

		/// <summary>
		/// A peer offering the file; ServentID travels in XML as hex in the ID attribute, and a
		/// null culture name is replaced by the current culture's name.
		/// </summary>
		[Serializable]
		public class Mirror
			{
				[XmlIgnore]
				public	byte []				ServentID;
				[XmlAttribute]
				public	int					Speed = 0;
				[XmlAttribute]
				public	string				CultureName;
				[XmlAttribute("Uri")]
				public	string				uri;
				[XmlAttribute("ID")]
				public	string				ServentIDHuman
					{
						get
							{
								return Raw.Buf2HexString(ServentID,false,false);
							}
						set
							{
								ServentID = Raw.HexString2Buf(value);
							}
					}

				public Mirror()
					{}

				public Mirror(Uri uri,byte [] ServentID,int Speed,string CultureName)
					: this(uri.ToString(),ServentID,Speed,CultureName)
					{}

				public Mirror(string uri,byte [] ServentID,int Speed,string CultureName)
					{
						this.uri = uri;
						this.Speed = Speed;
						this.CultureName = (CultureName == null)
												? System.Globalization.CultureInfo.CurrentCulture.Name
												: CultureName;
						this.ServentID = ServentID;
					}

			}

		public ContentDistributionInformation()
			{}

		/// <summary>
		/// Passing 0 increments skips the chunk hashes, so only the whole-file hash with the
		/// default algorithm is computed and its urn returned.
		/// </summary>
		public static string GetUrn(string Filename)
			{
				ContentDistributionInformation cdi1 = new ContentDistributionInformation(Filename,0,null);
				return ((Hash) cdi1.HashList[0]).urn;
			}

		/// <summary>
		/// HashIncrements of -1 takes Vs.HashIncrements and 0 yields no chunk hashes; a null
		/// algorithm name takes Vs.HashAlgorithmName. Errors are logged rather than thrown, so the
		/// list may be left short.
		/// </summary>
		public	ContentDistributionInformation(string path,int HashIncrements,string HashAlgorithmName)
			{
				bool Friendly = ( Thread.CurrentThread.Priority == ThreadPriority.BelowNormal
							   || Thread.CurrentThread.Priority == ThreadPriority.Lowest );

				FileInfo fi = new FileInfo(path);
				Name = fi.Name;
				Length = fi.Length;

				Stream	st = null;

				if (-1 == HashIncrements)
					HashIncrements = Vs.HashIncrements;

				if (HashAlgorithmName == null)
					HashAlgorithmName = Vs.HashAlgorithmName;

				try
				{
					// Hash Complete File
					st = GetStream(path,0);
					
					HashList.Add(new Hash(
								HashAlgorithmName,
								0,
								Length,
								GetHash(GetProvider(HashAlgorithmName),st,-1,Friendly)
							));

					st.Close();
					st = null;

					// Chunks are hashed from one stream opened at 0. Each GetHash call consumes
					// exactly its count, which leaves the stream at the next chunk's start. A file
					// no longer than one chunk gets no chunk entries, because the whole-file hash
					// already covers it. Example: 2.5 MiB with 1 MiB chunks adds entries at 0, 1
					// MiB and 2 MiB, the last 0.5 MiB long.
					if (HashIncrements > 0)
					{
						long offset = 0;
						st = GetStream(path,0);

						if (HashIncrements < Length)
						{
							while (offset < Length)
							{
								int count = (int) Math.Min(HashIncrements,Length - offset);
								// A fresh provider per chunk, since each one is finished after a
								// single hash.
								HashList.Add(new Hash(HashAlgorithmName,offset,count,GetHash(GetProvider(HashAlgorithmName),st,count,Friendly)));
								offset += count;
							}
						}
					}
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex);
				}

				if (st != null)
					st.Close();

				return;
			}

		#region Hash Algorithm Wrapper Classes

				/// <summary>
				/// Lets GetHash feed a hash in pieces and then finish it, or use HA for a one-shot
				/// ComputeHash.
				/// </summary>
				public	interface IHashAlgorithmIncremental
					{
						void HashChunk(byte [] rgb, int ibStart, int cbSize);
						byte [] HashFinish();
						HashAlgorithm HA { get; }
					}

				/// <summary>
				/// Exposes the protected HashCore and HashFinal of SHA1Managed as public calls.
				/// </summary>
				private class HAI_SHA1 : System.Security.Cryptography.SHA1Managed, IHashAlgorithmIncremental
					{
						public void HashChunk(byte [] rgb, int ibStart, int cbSize)
							{
								HashCore(rgb,ibStart,cbSize);
							}
		
						public byte [] HashFinish()
							{
								return HashFinal();
							}

						public HashAlgorithm HA { get { return this; } }
					}

				private class HAI_MD5 : IHashAlgorithmIncremental
					{
						private readonly MD5 md5 = MD5.Create();
						public void HashChunk(byte [] rgb, int ibStart, int cbSize)
							{
								md5.TransformBlock(rgb,ibStart,cbSize,null,0);
							}
		
						public byte [] HashFinish()
							{
								// An empty final block completes the transform so that md5.Hash
								// holds the result.
								md5.TransformFinalBlock(rgb0,0,0);
								return md5.Hash;
							}
						private static readonly byte [] rgb0 = new byte[0];

						public HashAlgorithm HA { get { return md5; } }
					}

		#endregion Hash Algorithm Wrapper Classes

		/// <summary>
		/// Matches case-insensitively and returns a new instance on each call; an unknown type
		/// gives null, and a null Type throws.
		/// </summary>
		public static IHashAlgorithmIncremental GetProvider(string Type)
			{
				switch (Type.ToLower())
				{
					case "md5" : 	return new HAI_MD5();
					case "sha1":	return new HAI_SHA1();
				}

				return null;
			}

		#region ArrayList Xml Stuff

		/// <summary>
		/// The Reports property serializes this list as an array; the ArrayList itself is skipped.
		/// </summary>
		[XmlIgnore]
		public	ArrayList			ReportList = new ArrayList();

		public	ArrayList			HashList = new ArrayList();
				
			public Report [] Reports
				{
					get { return (Report []) ReportList.ToArray(typeof(Report)); }
					set { ReportList = new ArrayList(value); }
				}

		#endregion ArrayList Xml Stuff

		#region Utility

		/// <summary>
		/// A count of -1 hashes to the end of the stream; otherwise up to count bytes are hashed
		/// from the current position. Returns null, after logging, when anything throws.
		/// </summary>
		protected static byte [] GetHash(IHashAlgorithmIncremental hai,Stream st,int count,bool Friendly)
			{
				byte [] hash = null;

				try
				{
					if (count == -1 && ! Friendly)
					{
						hash = hai.HA.ComputeHash(st);
					}
					else
					{
						// The buffer is 384 KiB in friendly mode and 1 MiB otherwise; the checked
						// cast makes a negative setting throw, which is caught below.
						byte [] buf = new byte[checked((uint) (Friendly
															? Vs.HashIncrementFriendly
															: Vs.HashIncrements))];
						int sofar;

						for(;;)
							{
								// Once count reaches 0, a zero-byte read is requested, which
								// returns 0 and ends the loop. With count 1 MiB and a 384 KiB
								// buffer, the reads are 384 KiB, 384 KiB, 256 KiB and then 0.
								int read = (count == -1) ? buf.Length : Math.Min(count,buf.Length);
								sofar = st.Read(buf,0,read);

								if (sofar == 0)
									break;

								hai.HashChunk(buf,0,sofar);

								if (-1 != count)
									count -= sofar;

								// By default sleeps 200 ms after each piece, spreading the work
								// out on low-priority threads.
								if (Friendly)
									Thread.Sleep(Vs.HashSleepFriendly);
							}

						hash = hai.HashFinish();
					}					
				}
				catch (Exception e)
				{ DebugMessages.WriteException(e); }

				return hash;
			}

		/// <summary>
		/// Opens the file read-only while allowing other readers and moves to offset; the caller
		/// must close the stream.
		/// </summary>
		internal static Stream GetStream(string path,long offset)
			{
				Stream	st = File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read);
						st.Seek(offset,SeekOrigin.Begin);

				return st;
			}

		#endregion Utility
	}
}
