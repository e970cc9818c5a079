/*
 * Obtains user credentials for a URI through a Begin/End pair and provides helpers for Basic
 * authentication tokens. The base class offers no services, rejects every user/password check, and
 * completes each request straight away in Go. BeginGetCredentials builds an AuthAsyncResult, marks
 * the URI's host as in progress in the shared CredentialsCache, and then calls the overridable Go,
 * which must complete the result. EndGetCredentials clears the in-progress mark, stores the
 * result, counts the attempt, and then rethrows any exception the request recorded. The cache keys
 * entries by host name and guards every change with a mutex.
 */
using System;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Specialized;

namespace QUANEVIK.ZALDETOR {
	public class AuthenticationServices {
		static readonly Service[] NoServices = new Service[0];
		public virtual Service[] GetServices(object context) {
			return NoServices;
		}
		public virtual bool ValidateUserPass(Service service, string User, string Pass, string uri) {
			return false;
		}
		
		public readonly CredentialsCache cc=new CredentialsCache();
		public IAsyncResult BeginGetCredentials(NameValueCollection[] nvcAuthentications, string uri,
			AsyncCallback callback, object state) {
			AuthAsyncResult aar=new AuthAsyncResult(nvcAuthentications, uri, callback, state);
			// Start must run before Go. A Go that completes inline can lead straight to
			// EndGetCredentials, and its Stop only updates an item that Start has already put in
			// the cache.
			cc.Start(uri, nvcAuthentications);
			Go(aar);
			return aar;
		}
		protected virtual void Go(AuthAsyncResult aar) {
			aar.Complete(true);
		}
		public Credentials EndGetCredentials(IAsyncResult asyncResult) {
			if (asyncResult==null) throw new ArgumentNullException("asyncResult");
			if (!(asyncResult is AuthAsyncResult)) throw new ArgumentException("asyncResult of the wrong type");
			AuthAsyncResult aar=(AuthAsyncResult)asyncResult;
			// Stop runs before the stored exception is rethrown, so a failed request still clears
			// InProgress and counts an attempt. In that case cred is set to whatever result holds.
			cc.Stop(aar.uri, aar.result);
			if (aar.ex!=null) throw aar.ex;
			return aar.result;
		}

		public class Service {
			public string Realm;
			public bool BasicAllowed=false;
		}
		public class CredentialsCache {
			public class Item {
				internal string uri;
				public int Attempts;
				public NameValueCollection[] nvcAuthentications;
				public Credentials cred;
				public bool InProgress;
				
				/// <summary>
				/// Only the host is kept, so two URIs that differ only in scheme, port or path
				/// share one item. new Uri throws on a relative or malformed string.
				/// </summary>
				public static string Key(string uri) {return new Uri(uri).Host;}
				public Item(string uri) {this.uri=uri;}
			}
			public bool InProgress(string uri) {
				m.WaitOne();
				try {
					Item item=Find(uri);
					return item!=null && item.InProgress;
				} finally {
					m.ReleaseMutex();
				}
			}
			public Item Find(string uri) {
				return (Item)Stuff.HashTableFind(ht, Item.Key(uri), null);
			}
			public void Start(string uri, NameValueCollection[] nvcAuthentications) {
				m.WaitOne();
				try {
					Item item=Find(uri);
					// An existing item keeps its Attempts and cred; only the in-progress flag and
					// the collections are replaced.
					if (item==null) item=new Item(uri);
					item.InProgress=true;
					item.nvcAuthentications=nvcAuthentications;
					Stuff.HashTableAdd(ht, Item.Key(uri), item);
				} finally {
					m.ReleaseMutex();
				}
			}
			public void Stop(string uri, Credentials cred) {
				m.WaitOne();
				try {
					Item item=Find(uri);
					if (item!=null) {
						item.InProgress=false;
						item.cred=cred;
						// Attempts grows by one for each Start/Stop round on this host, whether or
						// not it succeeded.
						item.Attempts++;
					}
				} finally {
					m.ReleaseMutex();
				}
			}

			DbgMutex m=new DbgMutex();
			readonly Hashtable ht=new Hashtable();
		}
		public class Credentials {
			public string User;
			public string Pass;
		}

		protected class AuthAsyncResult : QUANEVIK.ZALDETOR.Streams.ZAsyncResult {
			public string realm;
			public string uri;
			public Credentials result;
			public NameValueCollection[] nvcAuthentications;
			public AuthAsyncResult(NameValueCollection[] nvcAuthentications, string uri,
				AsyncCallback callback, object state) : 
							base(new QUANEVIK.ZALDETOR.Streams.AsyncData(null, 0, 0, callback, state), state) {
				// The realm comes from the first collection, so at least one is required.
				if (nvcAuthentications.Length==0) throw new ArgumentException("Must have at least 1 authentication nvc");
				this.nvcAuthentications=nvcAuthentications;
				realm=this.nvcAuthentications[0].Get("realm");
				this.uri=uri;
			}
		}

		public static string UserPass2BasicToken(string User, string Pass) {
			// The token is the base64 form of "user:pass". The text is first turned into bytes by
			// Raw.String2Buf.
			string s=string.Format("{0}:{1}", User, Pass);
			s=Base64.Encode(Raw.String2Buf(s));
			return s;
		}
		/// <summary>
		/// Any decoding failure is swallowed. Split with a count of 2 keeps later colons in the
		/// password, so "a:b:c" gives User "a" and Pass "b:c". A token with no colon sets User and
		/// then fails on ss[1], leaving Pass null.
		/// </summary>
		public static void BasicToken2UserPass(string token, out string User, out string Pass) {
			User=Pass=null;
			try {
				String s=Raw.Buf2String(Base64.Decode(token));
				string[] ss=s.Split(new char[] {':'}, 2);
				User=ss[0];
				Pass=ss[1];
			} catch (Exception) {
			}
		}
	}
}
