/*
 * Base for a remote file hit: the file size, the remote name with cached lower-case and canonical
 * forms, and a list of content hashes. A URN is derived from that list once and then cached.
 * Hashes arrive through AddHashes or the serializable Hashes property. If no hash fits when URN is
 * read, it calls HashesGenerate once, which subclasses override, and scans again.
 */
using System;
using System.Collections;
using System.IO;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent.Extensions;

namespace QUANEVIK.Servent.TransferStuff
{
	[Serializable]
	public abstract class TransferHitBase
	{
		public long Length;
		public string FileNameRemote;
		[System.Xml.Serialization.XmlIgnore]
		protected string FileNameRemoteLower_p = null;
		[System.Xml.Serialization.XmlIgnore]
		public string FileNameRemoteLower
		{
			get
			{
				// Computed on first read; a later change to FileNameRemote doesn't update it.
				if (FileNameRemoteLower_p == null) FileNameRemoteLower_p = FileNameRemote.ToLower();
				return FileNameRemoteLower_p;
			}
		}
		[System.Xml.Serialization.XmlIgnore]
		protected string FileNameRemoteCanonical_p = null;
		/// <summary>
		/// Canonicalize the FileName by replacing each run of characters other than letters, digits and dots with a single space and converting everything to lower case
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string FileNameRemoteCanonical
		{
			get
			{
				if (FileNameRemoteCanonical_p == null)
				{
					// "My_Song - Live.mp3" gives "my song live.mp3": the underscore becomes a
					// space, and the run " - " collapses to one space.
					string t = FileNameRemoteLower;
					string s = "";
					bool HadWhite = false;
					for (int i = 0; i < t.Length; i++)
					{
						Char c = t[i];
						if (c == '.' || Char.IsLetterOrDigit(c))
						{
							HadWhite = false;
							s += c;
							continue;
						}
						if (!HadWhite) s += (c = ' ');
						HadWhite = true;
						continue;
					}
					FileNameRemoteCanonical_p = s;
				}
				return FileNameRemoteCanonical_p;
			}
		}
		[System.Xml.Serialization.XmlIgnore]
		public ArrayList HashList = new ArrayList();
		/// <summary>
		/// Array view of HashList, which itself is excluded from XML serialization.
		/// </summary>
		public ContentDistributionInformation.Hash[] Hashes
		{
			get
			{
				return (ContentDistributionInformation.Hash[])this.HashList.ToArray(typeof(ContentDistributionInformation.Hash));
			}
			set
			{
				Stuff.ArrayListSet(ref this.HashList, value);
			}
		}
		private bool URNCheck = false;
		private ExtensionDataURN URN_p = null;
		[System.Xml.Serialization.XmlIgnore]
		public ExtensionDataURN URN
		{
			get
			{
				// Runs once per instance; a null result is cached as well.
				if (!URNCheck)
				{
					bool HadOneGenerate = false;
					do
					{
						foreach (ContentDistributionInformation.Hash hash in this.HashList)
						{
							// A hash without data discards the whole list.
							if (hash.Data == null)
							{
								this.HashList.Clear();
								break;
							}
							// A whole-file hash (offset 0, and a length equal to the file's or -1)
							// gives the URN; if creating it throws, the list is cleared.
							if (0 == hash.Offset)
							{
								if (this.Length == hash.Length || hash.Length == -1)
								{
									try
									{
										this.URN_p = (ExtensionDataURN)(ExtensionDataURN.Create(hash.urn));
										break;
									}
									catch (Exception ex)
									{
										QUANEVIK.ZALDETOR.DebugMessages.WriteException(ex);
										this.HashList.Clear();
										break;
									}
								}
							}
						}
						if (this.URN_p != null) break;
						// Regeneration happens at most once; a second scan that finds nothing ends
						// with a null URN.
						if (HadOneGenerate) break;
						HashesGenerate();
						HadOneGenerate = true;
					} while (true);
					URNCheck = true;
				}
				return URN_p;
			}
		}
		public virtual void HashesGenerate()
		{
		}
		public void AddHashes(ICollection Extensions)
		{
			foreach (IExtension ied in Extensions)
			{
				if (ied.ID == ExtensionID.Vs.Bitzi.URN)
				{
					// Only URN extensions are read; each parsed hash is treated as covering the
					// whole file and added unless Contains finds it already.
					ContentDistributionInformation.Hash h = ContentDistributionInformation.Hash.Create(ied.DataAsString(null));
					if (null == h) continue;
					h.Length = this.Length;
					h.Offset = 0;
					if (!this.HashList.Contains(h))
					{
						this.HashList.Add(h);
					}
				}
			}
		}
	}
}
