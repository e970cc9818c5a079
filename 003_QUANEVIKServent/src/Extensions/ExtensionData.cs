/*
 * Holds parsed extension payloads built from or into raw bytes. ExtensionDataBase fixes the
 * raw-data accessor, the ID and the CreateProc factory signature that ExtensionBase's map stores,
 * and ExtensionDataBinary keeps the payload in a BufferOffset. AltQueryHitRequest is a single mode
 * byte. AltQueryHitResponse is a mode byte, a 4-byte hit count at offset 1 and, in SHA1 mode,
 * 20-byte hashes from offset 5, which Parse turns into urn:sha1 strings. Each class builds its
 * bytes in one constructor and reads them back in Create.
 */
using System;
using System.Text;

using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Servent.Extensions
{
	// Contain parsed extensions.
	// These are protocol-independent.
	public abstract class ExtensionDataBase : IExtensionData
	{
		public abstract BufferOffset GetRawData();
		public abstract ExtensionID ID_get();

		public ExtensionDataBase(){}

		public virtual bool Validate() { return true; }

		/// <summary>
		/// Factory signature that ExtensionMap entries use to turn raw bytes into parsed data.
		/// </summary>
		public delegate IExtensionData CreateProc(BufferOffset bo);
	}

	// Extension data that is stored in a BufferOffset.
	// These can make up the data in an IExtension.
	public abstract class ExtensionDataBinary : ExtensionDataBase
	{
		/// <summary>
		/// The encoded payload, set either by an encoding constructor or by Create from received
		/// bytes.
		/// </summary>
		protected BufferOffset boRawData;

		public ExtensionDataBinary(){}

		public override BufferOffset GetRawData()
		{
			return boRawData;
		}
	}

	public class AltQueryHitRequest : ExtensionDataBinary, IDataAsHuman
	{
		public enum Mode : byte
		{
			ReturnHitCount = 1,
			ReturnHitCountAndSha1 = 2
		}

		public Mode m;

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Swapper.AltQueryHitRequest; }

		public string DataAsHuman()
		{
			return ToString();
		}

		public override string ToString()
		{
			return string.Format("Mode={0}", m);
		}

		public AltQueryHitRequest(){}

		public AltQueryHitRequest(Mode m)
		{
			this.m = m;
			boRawData = new BufferOffset(new byte[1]);
			boRawData.SetByte(0, (byte)m);
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			AltQueryHitRequest eh = new AltQueryHitRequest();
			eh.Parse(bo);

			return eh;
		}

		protected void Parse(BufferOffset bo)
		{
			// Any byte value is accepted; values other than 1 and 2 become unnamed Mode values.
			m = (Mode)bo.GetByte(0);
		}
	}

	public class AltQueryHitResponse : ExtensionDataBinary, IDataAsHuman
	{
		public class Vs
		{
			// Return the SHA1 hash when returning this many or fewer hits.
			public static int MaxHitsWhenModeSha1Upgrade = 4;
		}

		const int Sha1Size = 20;

		protected enum Offsets : int
		{
			Mode = 0,
			Hits = 1,
			Urns = 5
		}

		public AltQueryHitRequest.Mode m;
		public int HitCount;
		public string[] Urns;

		public override ExtensionID ID_get()	{ return ExtensionID.Vs.Swapper.AltQueryHitResponse; }

		public AltQueryHitResponse(){}

		public AltQueryHitResponse(AltQueryHitRequest.Mode m,
			FileSystem.IItem[] rs,
			int offset, int len)
		{
			// The check uses rs.Length, the whole array, not len; a 3-item array requested with
			// ReturnHitCount is answered with hashes.
			if (rs.Length <= Vs.MaxHitsWhenModeSha1Upgrade
				&& AltQueryHitRequest.Mode.ReturnHitCount == m)
			{
				m = AltQueryHitRequest.Mode.ReturnHitCountAndSha1;
			}
			this.m = m;
			switch (m)
			{
				case AltQueryHitRequest.Mode.ReturnHitCount:
				{
					boRawData = new BufferOffset(new byte[5]);
					boRawData.SetByte((int)Offsets.Mode, (byte)m);
					boRawData.SetInt((int)Offsets.Hits, len);
					break;
				}
				case AltQueryHitRequest.Mode.ReturnHitCountAndSha1:
				{
					// 5 header bytes plus 20 per hit, so len 2 gives 45 bytes.
					boRawData = new BufferOffset(new byte[(int)Offsets.Urns + len * Sha1Size]);
					boRawData.SetByte((int)Offsets.Mode, (byte)m);
					boRawData.SetInt((int)Offsets.Hits, len);
					for (int i=0; i<len; i++)
					{
						FileSystem.IItem item = rs[offset+i];
						ExtensionDataURN urn = item.transfer.URN;
						// Copies the first 20 bytes of each item's URN into slot i, starting at
						// byte 5 + 20*i.
						Array.Copy(urn.Data, 0,
							boRawData.buffer, boRawData.offset + (int)Offsets.Urns + (i * Sha1Size),
							Sha1Size);
					}
					break;
				}
			}
			// Re-reading the freshly built bytes keeps m, HitCount and Urns consistent with the
			// encoding.
			Parse();
		}

		public string DataAsHuman()
		{
			return ToString();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Mode={0}; HitCount={1}", m, HitCount);
			if (null != Urns && Urns.Length > 0)
			{
				sb.Append("\n");
				sb.Append(Format.List(Urns, "\n"));
			}
			return sb.ToString();
		}

		public static IExtensionData Create(BufferOffset bo)
		{
			AltQueryHitResponse eh = new AltQueryHitResponse();
			eh.boRawData = bo;
			eh.Parse();

			return eh;
		}

		protected void Parse()
		{
			m = (AltQueryHitRequest.Mode)boRawData.GetByte((int)Offsets.Mode);
			HitCount = boRawData.GetInt((int)Offsets.Hits);
			if (AltQueryHitRequest.Mode.ReturnHitCountAndSha1 == m)
			{
				// Limits the hashes to those actually present: HitCount 5 with 45 bytes gives
				// (45-5)/20 = 2 URNs, and a negative HitCount gives 0.
				int available = (boRawData.size - (int)Offsets.Urns) / Sha1Size;
				int count = Math.Max(0, Math.Min(HitCount, available));
				Urns = new string[count];
				byte[] buf = new byte[Sha1Size];
				for (int i=0; i<count; i++)
				{
					Array.Copy(boRawData.buffer, boRawData.offset + (int)Offsets.Urns + (i * Sha1Size),
						buf, 0, Sha1Size);
					Urns[i] = string.Format("urn:sha1:{0}", Base32.Encode(buf));
				}
			}
		}
	}
}
