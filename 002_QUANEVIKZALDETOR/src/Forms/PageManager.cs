/*
 * Shows one page control at a time inside a host panel and runs a periodic update over every
 * registered page on a background thread. Setting ActivePage moves to the panel's UI thread, takes
 * the shared mutex, swaps the panel's single child and raises PageChanged. The first addition to
 * Pages starts a loop that raises BackgroundTaskEnter, calls PeriodicUpdate on each page, raises
 * BackgroundTaskExit and then sleeps BackgroundTasksSleep milliseconds. Dispose ends that thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

namespace QUANEVIK.ZALDETOR.Forms
{
	public class PageManager : IDisposable
	{

		public event PageChangedEventHandler PageChanged;

		public PageBase ActivePage { get=> ActivePage_p; set=> ActivePageSet(value); }
		private PageBase ActivePage_p = null;
		public readonly ArrayListWithEvents Pages = new ArrayListWithEvents();
		public readonly string Name;
		/// <summary>
		/// Held for the whole page switch, so concurrent ActivePage writes apply one at a time. A
		/// null mutex passed to the constructor is replaced by a private one.
		/// </summary>
		protected readonly DbgMutex m;
		protected readonly Panel panelPage;
		protected int BackgroundTasksSleep = 1000;
		private Thread tBackground;

		public PageManager( string Name, Panel panelPage, DbgMutex m )
		{
			this.Name = Name;
			this.panelPage = panelPage;
			this.m = m == null ? new DbgMutex() : m;
			Pages.ItemsAdded += new EventHandler( PageAddedBackgroundCheck );
		}

		~PageManager()
		{
			Dispose();
		}

		public void Dispose()
		{
			try
			{
				if( tBackground != null && tBackground.IsAlive )
					tBackground.Abort();
			}
			catch( Exception ex )
			{
				DebugMessages.WriteException( ex );
			}
			// Cleared so that the next item added to Pages starts a new background thread.
			tBackground = null;
		}

		protected virtual void ActivePageSet( object page )
		{
			// When called from another thread, the set is run again on the panel's UI thread, and
			// this call returns only after that run finishes.
			if( panelPage.InvokeRequired )
			{
				panelPage.Invoke( new Stuff.DelegateParams1( ActivePageSet ), new object []{ page } );
				return;
			}
			m.WaitOne();
			try
			{
				PageBase p = (PageBase)page;
				// Setting the page that is already active does nothing: there is no Deactivate, no
				// Activate and no event.
				if( ActivePage == p )
					return;

				if( ActivePage != null )
					ActivePage.Deactivate();

				// Built before ActivePage_p changes, so last holds the old page (null on the first
				// switch) and current holds the new one.
				PageChangedEventArgs pe = new PageChangedEventArgs( this, ActivePage, p );
				panelPage.Controls.Clear();
				p.Dock = DockStyle.Fill;
				panelPage.Controls.Add( p );
				ActivePage_p = p;
				p.Activate();

				if( PageChanged != null )
					PageChanged( this, pe );
			}
			finally
			{
                m.ReleaseMutex();
			}
		}

		protected virtual void PageAddedBackgroundCheck( object sender, EventArgs e )
		{
			// Only the first addition starts the thread. IsBackground keeps it from holding the
			// process open at exit.
			if( tBackground == null )
			{
				tBackground = new Thread( new ThreadStart( BackgroundTasks ) );
				tBackground.Name = string.Format( "PageManager {0} Background Tasks", Name );
				tBackground.IsBackground = true;
				tBackground.Start();
			}
		}

		protected virtual void BackgroundTasks()
		{
			DebugMessages.WriteFormat( "PageManager {0} started", Name );
			int i = 0;
			while( true )
			{
				try
				{
					BackgroundTask();
				}
				catch( Exception ex )
				{
					DebugMessages.WriteException( ex );
				}
				Thread.Sleep( BackgroundTasksSleep );
				i++;
			}
		}

		public event BackgroundTaskEventHandler BackgroundTaskEnter;
		public event BackgroundTaskEventHandler BackgroundTaskExit;
		protected int BackgroundTaskCalls;

		protected virtual void BackgroundTask()
		{
			BackgroundTaskCalls++;

			if( BackgroundTaskEnter != null )
				BackgroundTaskEnter( this, new BackgroundTaskEventArgs( BackgroundTaskCalls ) );

			// Runs on the background thread, not the UI thread. Each page has its own try, so one
			// failing page does not stop the others from being updated.
			foreach( PageBase pb in Pages )
			{
				try
				{
					pb.PeriodicUpdate();
				}
				catch( Exception ex )
				{
					DebugMessages.WriteException( ex );
				}
			}

			if( BackgroundTaskExit != null )
				BackgroundTaskExit( this, new BackgroundTaskEventArgs( BackgroundTaskCalls ) );
		}

        public delegate void PageChangedEventHandler( object sender, PageChangedEventArgs e );
        public class PageChangedEventArgs : EventArgs
        {
            public readonly PageBase last;
            public readonly PageBase current;
            public readonly PageManager sender;
            public PageChangedEventArgs( PageManager sender, PageBase last, PageBase current )
            {
                this.sender = sender;
                this.last = last;
                this.current = current;
            }
        }

        public delegate void BackgroundTaskEventHandler( object sender, BackgroundTaskEventArgs args );
        public class BackgroundTaskEventArgs : EventArgs
        {
            public readonly int BackgroundTaskCalls;
            public BackgroundTaskEventArgs( int BackgroundTaskCalls )
            {
                this.BackgroundTaskCalls = BackgroundTaskCalls;
            }
        }
	}
}
