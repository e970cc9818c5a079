/*
 * A picture box that shows an image given by URL, taken from a shared cache or downloaded in the
 * background. Each LoadImage call gets a rising call number that travels with its download. When a
 * result arrives it is cached and raised through LoadImageComplete, but only the result of the
 * latest call is displayed, so a slow earlier download cannot replace a newer image. Failed loads
 * show ImageError.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Runtime.CompilerServices;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class PictureBox2 : System.Windows.Forms.PictureBox
	{

		#region Members

		private System.ComponentModel.Container components = null;
		protected int LoadImageCallbackLastReceived = -1;
		protected readonly InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall( 1 );
		
		public event LoadImageCompleteEventHandler LoadImageComplete;
		/// <summary>
		/// When true, failed loads are cached as null, so later requests for that URL complete from
		/// the cache without downloading again.
		/// </summary>
		public bool CacheMisses = true;
		protected int LoadImageCall = 0;

		#endregion

		#region Construction

		public PictureBox2()
		{
			InitializeComponent();
		}

		#endregion

		#region Loading the image

		public void LoadImage( string url )
		{
			ImageUrl_p = url;

			// An empty URL is recorded but loads nothing, so the current image stays shown.
			if( Stuff.StringHasNoData( url ) )
				return;

			object o;
			int call = ++LoadImageCall;
			// A cache hit completes at once on the calling thread. The image is null if an earlier
			// failure was cached.
			if( GUIStuff.CacheImageById.Find( url, out o ) )
			{
				OnLoadImageComplete( new LoadImageCompleteEventArgs( (System.Drawing.Image)o, url, call ) );
                return;
			}else
			{
				// replace queued downloads since they're now obsolete
				iqac.FlushQueue();
				iqac.QueueUserWorkItem( new WaitCallback( LoadImageWc ), new Stuff.Pair( url, call ), false );
			}
		}

		private void LoadImageWc( object state )
		{
			Stuff.Pair p = (Stuff.Pair)state;
			DownloadURL.Begin(
				new AsyncCallback( DownloadComplete ),
				(string)p.a,
				p.b );
		}

		protected void DownloadComplete( IAsyncResult ar )
		{
			iqac.Finish();
			DownloadURL.Result r = DownloadURL.End( ar, false );
			System.Drawing.Image i = null;
			if (r.DownloadSuccessful)
			{
				try
				{
					// Any error while decoding the bytes is swallowed. This leaves a null image,
					// which is treated like a failed download.
					i = System.Drawing.Image.FromStream(new ChunkyStream(new ChunkyStream.ChunkBufferOffset(r.Contents)));
				}
				catch( Exception )
				{
				}
			}

			// The state passed to Begin comes back here, so Call is the number of the LoadImage
			// call that started this download.
			OnLoadImageComplete( new LoadImageCompleteEventArgs( i, r.Uri, (int)r.state ) );
		}

		protected virtual void OnLoadImageComplete( LoadImageCompleteEventArgs e )
		{
			if( e.Image != null || CacheMisses )
				GUIStuff.CacheImageById.Add( e.Url, e.Image );
			
			if( e.Call > LoadImageCallbackLastReceived )
				LoadImageCallbackLastReceived = e.Call;

			// Example: calls 1 and 2 are made and call 1 finishes last. Its image is still cached
			// and raised with MostRecentCall false, while the picture keeps the image from call 2.
			if( e.Call == LoadImageCall )
			{
				e.MostRecentCall = true;
				LoadImageCallbackLastReceived = e.Call;
				SetImage( e.Image == null ? ImageError : e.Image );
			}

			if( LoadImageComplete != null )
				LoadImageComplete( this, e );
		}

		public class LoadImageCompleteEventArgs : EventArgs
		{
			public LoadImageCompleteEventArgs( Image Image, string Url, int Call )
			{
				this.Image = Image;
				this.Url = Url;
				this.Call = Call;
			}
			public readonly Image Image;
			public readonly string Url;
			public bool MostRecentCall = false;
			public int Call;
		}
		public delegate void LoadImageCompleteEventHandler( object sender, LoadImageCompleteEventArgs e );
		#endregion
		#region ImageUrl
		string ImageUrl_p = "";

		public string ImageUrl
		{
			get
			{
				return ImageUrl_p;
			}
			set
			{
				LoadImage( value );
			}
		}
		#endregion
		#region Image Error
		System.Drawing.Image ImageError_p = null;

		public Image ImageError
		{
			get
			{
				return ImageError_p;
			}
			set
			{
				ImageError_p = value;
			}
		}
		#endregion

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
		#region Misc
		/// <summary>
		/// Completions can arrive on a download thread, so the Image property is set through Invoke
		/// on the control's UI thread.
		/// </summary>
		protected void SetImage( System.Drawing.Image i )
		{
			if( InvokeRequired )
			{
				Invoke( new Stuff.DelegateParams1( SetImage2 ), new object []{ i } );
				return;
			}
			SetImage2( i );
		}
		private void SetImage2( object o )
		{
			Image = (System.Drawing.Image)o;
		}
		#endregion
	}
}
