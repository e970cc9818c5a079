/*
 * Replaces a hashtable entry with a long parsed from its text, scaled by factor and floored; for
 * example, factor 0.001 turns "2500" into 2. A null entry throws, so the base class removes it.
 */
using System;
using System.Collections;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.MetaDataStuff
{
	internal class TranslateStringToNum : TranslateBase {
		private readonly double factor;
		public TranslateStringToNum(double factor, params string[] Fids) {
			this.factor=factor;
			foreach (string Fid in Fids) Stuff.HashTableAdd(htFids, Fid, true);
		}
		protected override void Translate2(object f, Hashtable ht) {
			object o=ht[f];
			string s=o.ToString( );
			long n=Stuff.ParseInt64(s, 0);
			if (1.0 != factor) n=(long)Math.Floor(factor*n);
			ht[f]=n;
		}
	}
}
