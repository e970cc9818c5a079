/*
 * Runs a subclass conversion on one hashtable entry; if it throws, the exception is logged and the
 * entry for key f is removed.
 */
using System;
using System.Collections;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.MetaDataStuff
{
	internal abstract class TranslateBase
	{
		/// <summary>
		/// The set of field ids a translator applies to; subclasses fill it.
		/// </summary>
		public readonly Hashtable htFids=new System.Collections.Hashtable( );

		protected abstract void Translate2(object f, Hashtable ht);

		public void Translate(object f, Hashtable ht) {
			try {Translate2(f, ht);}
			catch (Exception ex) {
				DebugMessages.WriteException(ex);
				ht.Remove(f);
			}
		}
	}
}
