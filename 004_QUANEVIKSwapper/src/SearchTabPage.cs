/*
 * Shows one network search as a tab of results. A QueryFilter raises hits, GotHits only queues
 * them, and the periodic update drains that queue in chunks through Gather. Gather folds each
 * result into a ContentItem per distinct result and a Source per answering address, then tells the
 * list view which rows to insert or refresh. Counters and lookup tables live on the page and are
 * cleared together by Zero under the base class mutex; passing the file or hit limits in Vs resets
 * or pauses the search. Some Vs defaults are copied into each page when it is built, while limits,
 * chunk sizes and update frequencies are read live; name filtering, re-queries, DNS lookups, hit
 * logging, host browsing and downloads are driven from here and act on those items.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.Net;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using QUANEVIK.ZALDETOR.Filters;

using QUANEVIK.Servent;
using static QUANEVIK.Servent.FileSystem;
using QUANEVIK.Servent.Extensions;
using TransferStuff = QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Swapper
{
    /// <summary>
    /// A TabPageListing whose rows are ContentItems. Only the constructor taking a QueryFilter
    /// wires hit delivery; the parameterless one leaves qf null.
    /// </summary>
    public class SearchTabPage : TabPageListing
    {
        /// <summary>
        /// Process-wide defaults and limits shared by the search pages. Resolve, LogHits and
        /// RequeryTime are copied into each page at construction. The limits, chunk sizes and
        /// update frequencies are read live on each update.
        /// </summary>
        public class Vs
        {
            /// <summary>
            /// ignore F-F hits
            /// </summary>
            public static bool IgnoreFirewall2FirewallHits =true;
            
            /// <summary>
            /// ignore F-NR hits (at one time gnutella.net were doing this, lot of FP)
            /// </summary>
            public static bool IgnoreFirewall2NonRouteableHits=true;

            /// <summary>
            /// ignore hits from suspicious ports
            /// </summary>
            public static bool IgnoreSuspiciousPorts=true;
            /// <summary>ignore non-routable non-push hits</summary>
            public static bool IgnoreNonRouteableNonPushHits=false;
            /// <summary>these NR are marked as F in queryhit (since someone else can deliver)</summary>
            public static bool RewriteNonRouteableNonPushHits=true;

            /// <summary>ask Dns to resolve IP addresses</summary>
            public static bool Resolve = false;

            /// <summary>use adult content filter</summary>
            public static bool UseAdultFilter=true;
            /// <summary>
            /// AdultFilter_Created records that a build was attempted, so the getter builds at most
            /// once. AdultFilter_p stays null when that build failed.
            /// </summary>
            private static bool AdultFilter_Created=false;
            private static System.Text.RegularExpressions.Regex AdultFilter_p = null;
            /// <summary> adult filter </summary>
            public static System.Text.RegularExpressions.Regex AdultFilter
            {
                // Built lazily on first read from the Adult.csv object in rGeneral.
                get
                {
					if(!AdultFilter_Created)
					{
						try
						{
							string s = Raw.Buf2String((byte[])App.Instance().rGeneral.GetObject("Adult.csv"));
							ArrayList aliBadWords = new ArrayList();

							// Each CSV row contributes only its first cell, trimmed and
							// lowercased; the regex ignores case anyway.
							System.Collections.IList iltResults = CSV.ParseText(s);
							foreach(System.Collections.IList iltRow in iltResults)
							{
								string sBadWord = ((string)iltRow[0]).Trim().ToLower();
								// Words of one or two characters are dropped, so a row holding
								// "ab" adds nothing while "abc" is kept.
								if(sBadWord.Length > 2)
									aliBadWords.Add(sBadWord);
							}

							string sRegString = Stuff.RegexStringFromStringList(aliBadWords);

							// Compiled trades a slower first build for faster matching on every
							// hit the filter later checks.
							AdultFilter_p = new System.Text.RegularExpressions.Regex(sRegString
								,	System.Text.RegularExpressions.RegexOptions.IgnoreCase 
								|	System.Text.RegularExpressions.RegexOptions.Compiled
								);
						}
						catch(Exception e)
						{
							// A failure is only logged; AdultFilter_p stays null, and pages then
							// get a null RegexFilter.
							DebugMessages.WriteException(e);
						}

						// Set outside the try so a failed build is not retried on every read.
						AdultFilter_Created = true;
					}

                    return AdultFilter_p;
                }
            }

            /// <summary>minimum milliseconds since the last query before a manual re-search runs a new query</summary>
            public static int RefreshManualTimeout=60000;
            
            /// <summary>minutes between requeries</summary>
            public static int RequeryTime=0;

            /// <summary>max files before reset</summary>
            public static int MaxFiles=0;

            /// <summary>max hits allowed before reset</summary>
            public static int MaxHits=0;

            /// <summary>max wait for ui update</summary>
            public static int MaxHitsBeforeForcedWash=0;

            /// <summary>If True, then When a search reaches its MaxHits or MaxFiles, it is re-started</summary>
            public static bool RollOnMax = false;

            /// <summary>If True, then hits are logged to disk</summary>
            public static bool LogHits = false;

            /// <summary>if LogHits is True, then this is the max # of log files per search</summary>
            public static int LogMaxFiles = 8;

            /// <summary>for LogHits; length for each file</summary>
            public static int LogMaxLength = 128*1024;


            /// <summary>apply a filter?</summary>
            public static bool UseExtensionInclusionFilter = true;

            /// <summary> filter results; include these types</summary>
            public static string ExtensionInclusionFilter = JBT.ExtensionFilter.Vs.SafeInterestingFiles;

            /// <summary>
            /// Chooses platform-dependent chunk size, update frequencies and limits. Win32NT gets
            /// larger chunks, higher limits and a more frequent foreground update than other
            /// platforms. Static field initializers run before this body, so the values set here
            /// replace the zeros declared above.
            /// </summary>
            static Vs()
            {
                //Q: How do I determine the platform (operating system) my managed code is running on?
                //A: First determine the platform of the underlying OS using 
                //the Environment.OSVersion.Platform
                OperatingSystem os = Environment.OSVersion;
                if(os.Platform == PlatformID.Win32NT)	
                {
                    // http://msdn2.microsoft.com/en-us/library/aa289354(VS.71).aspx gives me a 
                    // ballpark idea of these params'-es

                    SearchResultsChunks = 60;
                    // These act as divisors of the base PeriodicUpdateCalls count: 1 means every
                    // call in the foreground, 5 means every fifth call in the background.
                    PeriodicUpdateSearchResultsFreqForeground=1;
                    PeriodicUpdateSearchResultsFreqBackground=5;

                    MaxFiles = 4000;
                    MaxHits = 8000;

                    MaxHitsBeforeForcedWash = 1000;

                }
                else
                {
                    // Other platforms get smaller chunks, rarer updates and lower limits; only
                    // MaxHitsBeforeForcedWash is the same.
                    SearchResultsChunks = 50;
                    PeriodicUpdateSearchResultsFreqForeground = 2;
                    PeriodicUpdateSearchResultsFreqBackground = 7;
                    MaxFiles = 3000;
                    MaxHits = 5000;
                    MaxHitsBeforeForcedWash = 1000;
                }
            }
            /// <summary>
            /// Target number of individual results collected by one drain of the hit queue. A
            /// single hit can carry several results, so a drain may overshoot this target.
            /// </summary>
            public static int SearchResultsChunks;

            /// <summary>
            /// How many PeriodicUpdate calls pass between drains, depending on whether the searches
            /// page can be seen or not.
            /// </summary>
            public static int PeriodicUpdateSearchResultsFreqForeground;
            public static int PeriodicUpdateSearchResultsFreqBackground;

            /// <summary>
            /// Initial sort handed to InitListing. It names fields that ContentItem.GetField
            /// answers itself or passes to its base.
            /// </summary>
            public static string DefaultSort = "FileInfo.Name ASC, FileInfo.Size ASC"; 
        }

        /// <summary>
        /// The query filter this page displays. The constructor overwrites its filter options with
        /// the Vs values and subscribes to its hit event.
        /// </summary>
        public QueryFilter qf;

        #region GUI
        private System.ComponentModel.Container components = null;
        private Panel panelMeta;
        #endregion

		public enum FieldNames
		{
			Name=0
			,Size=1
			,Type=2
			,Sources=3
			,BH=4
			,Visible=5
		}
        /// <summary>
        /// when was this Search created?
        /// </summary>
        public readonly DateTime dtCreated = DateTime.Now;
        private DateTime dtLastReQuery = DateTime.Now;

		/// <summary>
		/// tothits counts sources accepted into items and totfiles counts items created. Both
		/// change via Interlocked and are cleared by Zero; Gather and SetText2 compare them against
		/// Vs.MaxHits and Vs.MaxFiles.
		/// </summary>
		int tothits;
        int totfiles;
        /// <summary>
        /// Records of the endpoints, servent IDs and descriptor IDs that answered, each cleared by
        /// Zero. htAddrPorts is keyed on the hash of the address text XOR the port hash, so two
        /// different endpoints can share a key.
        /// </summary>
        readonly protected Hashtable htAddrPorts = new Hashtable();
		/// <summary>
		/// Maps each query result to its ContentItem. Gather looks results up here to decide
		/// between a new row and a new source on an existing row.
		/// </summary>
		readonly protected Hashtable htItemsAll = new Hashtable();
        readonly protected Hashtable htServentIDs = DescriptorId.CreateHashtable();
        readonly protected Hashtable htDescriptorIDs = DescriptorId.CreateHashtable();
        private MoreInfo moreInfo = new MoreInfo();
        /// <summary>
        /// Matches every name until a pattern is applied; ChangeNameFilter swaps it.
        /// </summary>
        internal IFilterString NameFilter = AlwaysNeverString.Always;
        /// <summary>
        /// Bumped on every filter change. Each ContentItem keeps its own copy starting at 0, and a
        /// mismatch tells it to recompute Filtered. Starting at 13 rather than 0 makes the first
        /// read of each item compute as well.
        /// </summary>
        internal int NameFilterNonce = 13;
        /// <summary>
        /// Number of Search calls so far; only calls after the first may close old connections.
        /// </summary>
        int SearchCount = 0;
        private bool Paused_p=false;
        /// <summary>
        /// Environment.TickCount of the last query sent. It is also set in the constructor, so
        /// AutoRequery and the Re-Search button measure from page creation until the first Search.
        /// </summary>
        int tcLastQuery;
        int nReQueries = 0;
        /// <summary>
        /// Per-page copies of the Vs defaults taken when the page is built; later changes to Vs do
        /// not reach existing pages.
        /// </summary>
        public int RequeryTime = Vs.RequeryTime;
        public bool Resolve = Vs.Resolve;
        public bool LogHits = Vs.LogHits;
        public Stats stats = new Stats();

        /// <summary>
        /// Synchronized wrapper, so GotHits can enqueue while PeriodicUpdate dequeues and
        /// re-enqueues without further locking.
        /// </summary>
        Queue qHits = Queue.Synchronized(new Queue());

        /// <summary>
        /// Designer-only constructor: listView gets its handler, but no QueryFilter is attached and
        /// qf stays null.
        /// </summary>
        public SearchTabPage()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

        }
        System.Windows.Forms.TextBox textboxFilter;
        protected readonly RotatingFile log;

        /// <summary>
        /// Order matters here. Zero needs the listView prepared by InitializeComponent. All
        /// QueryFilter options are set before GotHits is subscribed, so they are in place before
        /// any hit is queued.
        /// </summary>
        public SearchTabPage(QueryFilter qf, Panel p)
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Kept off screen. FilterResults hands it to a dialog, and its TextChanged only
            // records the pattern for PeriodicUpdate.
            textboxFilter = new TextBox();
            textboxFilter.TextChanged+=new EventHandler(textboxFilter_TextChanged);

            // setup
            ResolveRemoteHostCb = new AsyncCallback(ResolveRemoteHostCallback);
            Zero();
            tcLastQuery = Environment.TickCount;

            this.qf = qf;
            // A fresh inclusion filter is built from the semicolon-separated Vs list, replacing
            // any the filter already had.
            qf.efInclusion=new ExtensionFilter();
            qf.efInclusion.AddRange(Vs.ExtensionInclusionFilter.Split(';'));
            // If the friendly name ends in an extension with a known content type, that extension
            // is allowed too. For "song.mp3", Substring keeps the dot and gives ".mp3", which is
            // added when ContentTypeFromExtension returns text for it.
            int i = qf.FriendlyName.LastIndexOf(".");
            if(i > -1)
            {
                string ext = qf.FriendlyName.Substring(i);
                string type = ContentTypeStuff.ContentTypeFromExtension(ext);
                if(Stuff.StringHasData(type))
                    qf.efInclusion.Add(ext);
            }

            // Null when the adult filter is off or its build failed.
            qf.RegexFilter = Vs.UseAdultFilter? Vs.AdultFilter: null;
            qf.UseExtensionInclusionFilter = Vs.UseExtensionInclusionFilter;
            qf.IgnoreFirewall2FirewallHits = Vs.IgnoreFirewall2FirewallHits;
            qf.IgnoreFirewall2NonRouteableHits = Vs.IgnoreFirewall2NonRouteableHits;
            qf.IgnoreSuspiciousPorts = Vs.IgnoreSuspiciousPorts;
            qf.IgnoreNonRouteableNonPushHits = Vs.IgnoreNonRouteableNonPushHits;
            qf.RewriteNonRouteableNonPushHits = Vs.RewriteNonRouteableNonPushHits;
            // Treated as firewalled while no incoming connection has been accepted.
            qf.BehindFirewall = !App.Instance().serventManager.HasAcceptedIncomingConnections;

            if(LogHits)
            {
				try
				{
					// For a friendly name "x", builds CurrentDirectory/Logs/Hits/x/hits_{0}.csv.
					// The {0} survives because it arrives as an argument, leaving a placeholder in
					// the template handed to RotatingFile.
					log = new RotatingFile(string.Format("{0}{1}Logs{1}Hits{1}{2}{1}{3}"
						,	Environment.CurrentDirectory
						,	System.IO.Path.DirectorySeparatorChar
						,	qf.FriendlyName
						,	"hits_{0}.csv")
						,	Vs.LogMaxLength
						,	Vs.LogMaxFiles);
				}
				catch(Exception e)
				{
					// Only reported; the page is still built and log stays null.
					DebugMessages.WriteException(e, string.Format("Could not create a log files.  The friendly name of [{0}]" +
						"was not too friendly!", qf.FriendlyName));
				}
            }

            qf.Pause = false;
            // From here on, the filter's hit event feeds GotHits.
            qf.eventHit.OnSimpleEventHandler+=new JBT.SimpleEvent.SimpleEventHandler(this.GotHits);
            SetText();

            InitListing("SearchResults.xml", Vs.DefaultSort);
            ((System.Windows.Forms.ListView)listView).SmallImageList = GUIStuff.MimeImageListSmall;
            ((System.Windows.Forms.ListView)listView).LargeImageList = GUIStuff.MimeImageListLarge;

            // The metadata panel fills the more-info content and stays hidden until a selection
            // shows it.
            panelMeta = new Panel();
            panelMeta.AutoScroll = true;
            panelMeta.Dock = System.Windows.Forms.DockStyle.Fill;

            moreInfo.panelContent.Controls.Add(panelMeta);
            panelMeta.Visible = false;

            base.InfoPanel = p;
        
        }

        /// <summary> runs query</summary>
        public void  Search( )
        {
            // The filter is told about the coming search before any connection is closed or a new
            // query is sent.
            qf.ResearchComing();

            System.Collections.IList queries;
            // From the second search on, a leaf node that auto-connects closes active connections
            // created before the last query was TicksBeforeQueryTooOld old: each was sent that
            // query, directly or by ResearchManager as a new connection. The re-search then goes
            // out over different hosts.
            if(SearchCount++ > 0 && App.Instance().serventManager.AutoConnect && !App.Instance().serventGnutella.UltraPeer)
            {
                // Only connections still marked active are considered. The test keeps tcLastQuery
                // > tcCreated - TicksBeforeQueryTooOld: with the last query at tick 100000 and a
                // limit of 30000, a connection created at 120000 is closed while one created at
                // 140000 is kept.
                foreach(ConnectionGnutellaGnet cgg in App.Instance().serventGnutella.GetConnections(typeof(ConnectionGnutellaGnet)))
                {
                    if(cgg.ActiveConnection)
                        if(tcLastQuery > cgg.tcCreated - TransferStuff.ResearchManager.Vs.NewConnection.TicksBeforeQueryTooOld)
                            cgg.CloseBye(new Bye(Bye.Codes.UserRequest, "Wants different hosts for research"));
                }
            }
            // Stamped before sending, so the manual refresh window and AutoRequery both measure
            // from this attempt.
            tcLastQuery = Environment.TickCount;
            {
                // Each returned descriptor header is a query sent out; its ID is watched so the
                // filter recognises hits that answer it.
                queries = App.Instance().serventManager.Search(qf.q.MinSpeed, qf.q.Criteria, qf.q.Extensions);

                foreach(DescriptorHeader dh in queries)
                    qf.WatchDescriptorID(dh.DescriptorIDBasePtr);

                DebugMessages.WriteBlock("Initiating Search", qf);
            }
        }

        /// <summary>
        /// Called from PeriodicUpdate. Returns true only when a new query was actually sent; any
        /// exception just yields false.
        /// </summary>
        public bool AutoRequery()
        {
            try
            {
                if(RequeryTime > 0)
                    if(!Paused)
                    {
                        // Converts minutes to milliseconds: a RequeryTime of 5 gives 300000. A
                        // product that overflows to a negative value is clamped to 0.
                        int tcCrit = RequeryTime * 1000 * 60;
                        tcCrit = Math.Max(0, tcCrit);
                        // With the last query at tick 1000000 and 300000 ms, the requery fires
                        // once TickCount passes 1300000.
                        if(tcCrit + tcLastQuery < Environment.TickCount)
                        {
                            Search();
                            // Counted since the last Zero.
                            nReQueries++;
                            return true;
                        }
                    }
            }
            catch(Exception) {}
            return false;
        }

        #region Infos
        /// <summary>
        /// Raises TitleChanged on every assignment, even when the text is unchanged; SetText2 is
        /// what writes it here.
        /// </summary>
        public string Title
        {
            get {return Title_p;}
            set
            {
                Title_p = value;
                if(TitleChanged!=null)
                    TitleChanged(this, System.EventArgs.Empty);
            }
        }
        string Title_p="";
        public event EventHandler TitleChanged;

        /// <summary>
        /// Setting it refreshes the title, which shows " (P)" while paused. A paused page stops
        /// draining queued hits and skips requeries, though hits keep being queued.
        /// </summary>
        public bool Paused
        {
            get
            {
                return this.Paused_p;
            }
            set
            {
                this.Paused_p = value;
                SetText();
            }
        }
        #endregion Infos

        #region GUI Events
        /// <summary>
        /// Handler for the filter's hit event. It only queues the HitInfo, so list work happens
        /// later in PeriodicUpdate.
        /// </summary>
        protected void GotHits(object sender, JBT.SimpleEvent.SimpleEventArgs e)
        {
            qHits.Enqueue(e.state);
        }

        /// <summary>
        /// PatternNew is written on each keystroke and PatternLast is the pattern applied.
        /// Comparing them on the periodic update applies a burst of typing once.
        /// </summary>
        string PatternLast = "";
        string PatternNew = "";
        /// <summary>
        /// True when the previous drain-eligible call held hits back, so the next eligible call
        /// processes whatever it gathers.
        /// </summary>
        bool PeriodicUpdateLastCallWash = true;
        /// <summary>
        /// Driven repeatedly by the base listing. Each call may apply a pending name filter, fill
        /// the metadata view, and on every tenth call try a requery. Then, only when not paused and
        /// with hits queued, every n-th call drains one chunk of hits into RunHits, with n taken
        /// from the foreground or background setting.
        /// </summary>
        public override void PeriodicUpdate()
        {
            base.PeriodicUpdate();

            // PeriodicUpdateCalls comes from the base; a zero count skips all work.
            if(PeriodicUpdateCalls == 0) return;

            if(PatternLast != PatternNew)
            {
                PatternLast  = PatternNew;        
                ChangeNameFilter(PatternLast);
            }

            // iPopMeta is set by a selection change and cleared once PopulateMeta has run, so the
            // metadata view is built once per selection.
            if(null != iPopMeta)
                PopulateMeta();

            // Checked only every tenth call, whether or not hits are waiting; AutoRequery itself
            // skips a paused search.
            if(PeriodicUpdateCalls % 10 == 0)
                AutoRequery();

            if(Paused || qHits.Count == 0)
                return;

            // Whether the searches page can be seen picks the drain frequency.
            bool fForeground = GUIStuff.CanBeSeen(App.Instance().PageSearches);
            int cTicksThen =	fForeground?
                Vs.PeriodicUpdateSearchResultsFreqForeground:
                Vs.PeriodicUpdateSearchResultsFreqBackground;

            // With the background value 5, only calls 5, 10, 15 and so on continue past here.
            if(PeriodicUpdateCalls % cTicksThen != 0)
                return;

            // Gathering is skipped when tothits has reached MaxHitsBeforeForcedWash and the last
            // call was not a wash. Then nothing is collected, the check below requeues nothing and
            // flags a wash, so a busy search draws a chunk only on every second eligible call.
            ArrayList aliHits = new ArrayList();
            int cResults = 0;

            // gop until you can play hopscotch
            if(tothits<Vs.MaxHitsBeforeForcedWash || PeriodicUpdateLastCallWash)
                while(cResults<Vs.SearchResultsChunks && qHits.Count > 0)
                {
                    // Whole HitInfos are taken until their result counts reach the chunk size:
                    // with a chunk of 60, hits of 55 and 10 results both go in, giving 65.
                    QueryFilter.HitInfo hi = (QueryFilter.HitInfo)qHits.Dequeue();
                    aliHits.Add(hi);
                    cResults += hi.results.Count;
                }
            // Less than half a chunk is held back once. With a chunk of 60, a batch of 12 results
            // is requeued at the back, behind newer hits. The flag then lets the next eligible
            // call process them however few there are.
            if(cResults<Vs.SearchResultsChunks/2 && !PeriodicUpdateLastCallWash)
            {
                foreach(object oHit in aliHits)
                    qHits.Enqueue(oHit);
                PeriodicUpdateLastCallWash=true;
                return;
            }
            // A processed chunk clears the flag, so the next small batch may be held back again.
            PeriodicUpdateLastCallWash=false;

            RunHits(aliHits);
        }

        /// <summary>
        /// make fields visible or not according to Pattern
        /// </summary>
        /// <param name="Pattern">All * return all; otherwise a filter for filenames</param>
        protected void ChangeNameFilter(string Pattern)
        {
            // Surrounding spaces are ignored. An empty pattern restores the match-everything
            // filter; anything else becomes a SearchEngine matcher.
            Pattern = Pattern.Trim();
            if(Pattern.Length==0)
                NameFilter = AlwaysNeverString.Always;
            else
                NameFilter = new SearchEngine(Pattern, false);

            // Invalidates every item's cached Filtered, so the loop below recomputes each item
            // against the new filter.
            NameFilterNonce++;
            {
                // aliRemove collects the items that pass the filter. It goes to AddRemove as the
                // first list, with every row currently in the list view as the second.
                ArrayList aliRemove = new ArrayList(htItemsAll.Count);
                
                foreach(ContentItem ci in AllItems)
                    if(!ci.Filtered)
                        aliRemove.Add(ci);
                guicontainer.AddRemove(aliRemove, new ArrayList(((System.Windows.Forms.ListView)listView).Items));

                SetText();
            }
        }
        /// <summary>
        /// After the column choice changes, every item that passes the filter is marked Dirty, so
        /// ChangeFields rebuilds its row with SetRow. All such items are then handed to AddRemove
        /// again.
        /// </summary>
        protected override void ChooseColumnDetailsChange(EventArgs e)
        {
            base.ChooseColumnDetailsChange(e);
            ArrayList aliAdd = new ArrayList(htItemsAll.Count);
            foreach(ContentItem ci in AllItems)
            {
                if(!ci.Filtered)
                {
                    aliAdd.Add(ci);
                    ci.Dirty = true;
                }
            }
            guicontainer.AddRemove(aliAdd, null);
        }

        /// <summary>
        /// Only records the text; PeriodicUpdate applies it.
        /// </summary>
        private void textboxFilter_TextChanged(object sender, EventArgs e)
        {
            PatternNew = this.textboxFilter.Text;
        }

        #endregion GUI Events

        /// <summary>
        /// DataGrid source
        /// </summary>
        protected ICollection AllItems
        {
            // One value per distinct result in htItemsAll, filtered or not.
            get
            {
                return this.htItemsAll.Values;
            }
        }

        /// <summary>
        /// Runs Gather on one drained chunk. An exception there is logged, and whatever the lists
        /// already hold is still handed to guicontainer. When no row was inserted or changed,
        /// nothing is sent to the list and the title is not refreshed.
        /// </summary>
        protected void RunHits(ICollection his)
        {
            ArrayList aliInsert = new ArrayList();
            ArrayList aliChangeSource = new ArrayList();
            try
            {
                DebugMessages.WriteLine(string.Format("GotHits his.Count={0} ir={1}"
                    , his.Count
                    , ((Control)listView).InvokeRequired));

                Gather(his, aliInsert, aliChangeSource);

                DebugMessages.WriteLine(string.Format("GotHits aInsert.Count={0} aChange.Count={1}"
                    , aliInsert.Count 
                    , aliChangeSource.Count));

            }
            catch(Exception e)
            {
                DebugMessages.WriteException(e);
            }
            
            if(aliInsert.Count>0 || aliChangeSource.Count>0)
            {
                guicontainer.AddRemove(aliInsert, null, aliChangeSource);
                SetText();
            }
        }

        /// <summary>
        /// Folds each HitInfo into items. The first source for a result creates a row to insert, a
        /// later source from a new address marks the row changed, and a repeated address changes
        /// nothing.
        /// </summary>
        protected void Gather(ICollection his, ArrayList aliInsert, ArrayList aliChangeSource)
        {
            aliInsert.Clear();
            aliChangeSource.Clear();

            // Checked before the batch with strict greater-than, so a MaxFiles of 4000 trips at
            // 4001 items. RollOnMax empties everything through Zero; otherwise the page pauses.
            // Either way the current batch is still folded in.
            if(totfiles > Vs.MaxFiles || tothits > Vs.MaxHits)
            {
                if(Vs.RollOnMax)
                    Zero();
                else
                    Paused = true;
            }

            foreach(QueryFilter.HitInfo hi in his)
            {
                DescriptorHeader dh = hi.dh;
                QueryHit qh = hi.qh;
                ICollection results = hi.results;

                //remember
                Stuff.HashTableAdd(htDescriptorIDs, dh.DescriptorIDBasePtr, true);
                // Each HitInfo records its descriptor ID, servent ID and endpoint, whether or not
                // any of its results is new.
                Stuff.HashTableAdd(htServentIDs, qh.ServentId, true);
                Stuff.HashTableAdd(htAddrPorts, qh.Addr.ToString().GetHashCode()^qh.Port.GetHashCode(), true);

                // need to describe this host
                ArrayList aliLogThis = null;
                
                // add each entry
                foreach(QueryHit.Result res in results)
                {
                    // res
                    long Size = res.FileSize;
                    string key = res.FileName.ToLower();
                    // The lookup is keyed on the result object itself, so what counts as the same
                    // file is whatever equality QueryHit.Result defines.
                    ContentItem ci = (ContentItem)Stuff.HashTableFind(htItemsAll, res, null);
                    if(null == ci)
                    {
                        System.Threading.Interlocked.Increment(ref totfiles);

                        try
                        {
                            // lvc and its new row come from the base listing; the item belongs to
                            // this page and carries the result's size.
                            ci = new ContentItem(lvc, lvc.NewRow(), this, Size);

                            Stuff.HashTableAdd(htItemsAll, res, ci);
                        }
                        catch(Exception e)
                        {
                            DebugMessages.WriteException(e);
                        }
                    }

					Source srcnewer; 
					// AddSource returns false when a source with the same IP address is already
					// there, so a host repeating a result adds neither a hit nor a row change.
					if(ci.AddSource(dh, qh, res, out srcnewer))
					{
						if(!ci.Filtered)
						{
							// A Count of 1 means the source just added is the first, so the row is
							// new. Filtered items are still counted but never sent to the list.
							if(1 == ci.Count)
								aliInsert.Add(ci);
							else
								aliChangeSource.Add(ci);
						}

						System.Threading.Interlocked.Increment(ref tothits);

						// Only new sources are collected for lookup or logging, each into the list
						// for this QueryHit.
						if(Resolve || LogHits)
							Stuff.ArrayListAdd(ref aliLogThis, srcnewer);
					}
                }

                // All sources in the list share this QueryHit's address, so one DNS lookup covers
                // them. Resolve wins over LogHits: with both set, logging happens in the callback
                // once host names are filled in.
                if(null != aliLogThis)
                {
                    try
                    {
                        if(Resolve)
                            InvokeQueueAsyncCall.Vs.iqacDns.QueueCall(null, typeof(Dns), "BeginResolve"
                                , qh.Addr.ToString()
                                , ResolveRemoteHostCb, aliLogThis);
                        else if(LogHits)
                            LogEm(aliLogThis);
                    }
                    catch(Exception e)
                    {
                        DebugMessages.WriteException(e);
                    }
                }
            }
        }        
        /// <summary>
        /// Writes one CSV line per source in a fixed column order: remote name, length, index,
        /// speed, address, port, host name, push, vendor, server, discovery time, and the servent
        /// ID in hex. The host name is whatever a lookup filled in. Does nothing when LogHits is
        /// false.
        /// </summary>
        private void LogEm(IList qnrs)
        {
            if(LogHits)
            {
                StringBuilder sb = new StringBuilder();

                foreach(Source src in qnrs)
                {
                    TransferStuff.Hit hit = src.hit;
                    sb.Append(CSV.FormatLine(new object[]{
                        hit.FileNameRemote
                        ,hit.Length
                        ,hit.FileIndex
                        ,hit.Speed
                        ,hit.Addr
                        ,hit.Port
                        ,src.HostName
                        ,hit.Push
                        ,hit.VendorCode
                        ,hit.Server
                        ,hit.dtDiscovered
                        ,Raw.Buf2HexString(hit.ServentID, true, false)}));
                }
                
                // The whole batch is appended in one call.
                log.Append(sb.ToString());
            }
        }

        /// <summary>
        /// Created in the constructor and passed with each queued lookup.
        /// </summary>
        AsyncCallback ResolveRemoteHostCb = null;
        /// <summary>
        /// Completion of a queued Dns.BeginResolve. Each source in the state list gets the resolved
        /// name and refreshes its item row, then the batch is logged. Any error is swallowed, but
        /// Finish is still called so the lookup queue learns this call ended.
        /// </summary>
        private void ResolveRemoteHostCallback(IAsyncResult ar)
        {
            if(ar.IsCompleted) 
            {
                try
                {
         	        IPHostEntry iphe = Dns.EndResolve(ar);
                    
                    IList qnrs = (IList)ar.AsyncState;
             
                    foreach(Source src in qnrs)
                    {
                        src.HostName = iphe.HostName;
						src.c.ChangeFields();
                    }
                                        
                    LogEm(qnrs);
                }
                catch(Exception) {}
        
                InvokeQueueAsyncCall.Vs.iqacDns.Finish();
            }        
        }

        /// <summary>
        /// The title is left alone while the page has no parent.
        /// </summary>
        protected override void SetText2()
        {
            if(this.Parent == null)
                return;

			string sTitle = qf.FriendlyName;
			// Counts appear only after the first hit: "x(12)" when all 12 items show, "x(5/12)"
			// when the name filter lets 5 through. The limit marker " (E)" takes precedence over "
			// (P)".
			if(tothits > 0)
			{
                int total = htItemsAll.Count;
                int filtered = guicontainer.Items.Count;
				sTitle += string.Format(
                    filtered == total? "({0})":"({0}/{1})"
                    , filtered, total);
			}
            if(totfiles > Vs.MaxFiles || tothits > Vs.MaxHits)
                sTitle += " (E)";
            else if(Paused)
                sTitle += " (P)";

            Title = sTitle;

        }

        /// <summary>
        /// Holds the base mutex m while clearing rows, counters and all four tables together. qHits
        /// is not touched, so hits already queued are still added after a reset.
        /// </summary>
        private void Zero()
        {
            m.WaitOne();
            ((System.Windows.Forms.ListView)listView).Items.Clear();
            totfiles = 0;
            tothits = 0;
            nReQueries = 0;
            htItemsAll.Clear();
            htAddrPorts.Clear();
            htServentIDs.Clear();
            htDescriptorIDs.Clear();
            m.ReleaseMutex();
        }

        protected override ContextMenu CreateContextMenu()
        {
			// These flags decide which entries are enabled. Browse is enabled when any selected
			// item has a browseable host, Open when anything is selected; the other entries are
			// always on.
			bool fInternetSources = false, fLocalCopies = false, fBrowsable = false;

            ICollection c = ((System.Windows.Forms.ListView)listView).SelectedItems;
            int selected = c.Count;

            ArrayList aliLocalCopies = new ArrayList();
            if(selected > 0)
            {
                foreach(ContentItem ci in ((System.Windows.Forms.ListView)listView).SelectedItems)
                {
                    if(ci.LocalCopyExists)
                    {
                        fLocalCopies = true;
                        aliLocalCopies.Add(ci.LocalCachedUrn);
                    }
                    else
                        fInternetSources = true;
                    if(0 < ci.BrowseableHosts)
                        fBrowsable = true;
                }
            }

            ContextMenu cm = new ContextMenu();

            cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Browse Hosts", new System.EventHandler(buttonBrowse_Click), Images.Browse, fBrowsable));
            cm.MenuItems.Add(new MenuItem2("Filter results...", new EventHandler(this.FilterResults)));
            cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open/Download", new System.EventHandler(buttonOpen_Click), Images.Open, (fLocalCopies||fInternetSources)));
            cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Options", new System.EventHandler(buttonSettings_Click), Images.Properties, true));
            cm.MenuItems.Add(new MenuItem2("-"));
            cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Close", new System.EventHandler(this.buttonDelete_Click), Images.Delete, true));
            cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Re-Search", new System.EventHandler(this.buttonRefresh_Click), Images.Refresh, true));
            cm.MenuItems.Add(new MenuItem2("-"));
            cm.MenuItems.Add(CreateContextChooseDetails());
            cm.MenuItems.Add(CreateContextViewMenu());
            
            return cm;
        }

        /// <summary>
        /// The dialog edits textboxFilter directly. When it closes with Ternary.False, the earlier
        /// text is restored; any text change reaches the list only through PeriodicUpdate.
        /// </summary>
        private void FilterResults(object sender, EventArgs e)
        {
            SimpleTextboxDialog stbd = new SimpleTextboxDialog();
            string sFilter = this.textboxFilter.Text;
            stbd.Init("Filter Results...", "Type in the filname filter", this.textboxFilter);
            stbd.ShowDialog(App.Instance());
            if(Ternary.False == stbd.CloseState)
                this.textboxFilter.Text = sFilter;
        }

        /// <summary>
        /// Every metadata name known to MetaDataExtractor is offered as an extra column.
        /// </summary>
        protected override ICollection ListingExtraFieldNames()
        {
            return QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.htNameType.Keys;
        }

        /// <Summary>
        /// adds hosts with this content to download list, starts the experimental limewire browse feature
        /// </Summary>
        protected void buttonBrowse_Click(object sender, System.EventArgs e)
        {
            // Must run on the UI thread.
            DebugMessages.Assert(!InvokeRequired);
            int count = 0;
            try
            {
                // Shared across all selected items, so a host appearing under several items is
                // queued once.
                Hashtable htWasBrowsed = new Hashtable();
                foreach(ContentItem ci in ((System.Windows.Forms.ListView)listView).SelectedItems)
                    if(0 != ci.BrowseableHosts)
                        count += ci.Browse(htWasBrowsed);
            }
            catch(Exception ex)
            {
                DebugMessages.WriteException(ex);
            }
            if(count > 0)
            {
                // The downloads list is saved right after queuing, and the count is reported.
                App.Instance().serventDownloads.Save(true);

                const string sfmt = "{0} servers are queued to have their contents browsed.  When the content is available, each server will become it's own search result.";
                MessageBox.Show(App.Instance(), string.Format(sfmt, count),
                    "Browse in progress...", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                const string sfmt = "None of the servers you have chosen to browse support this feature at this given time.";
                MessageBox.Show(App.Instance(), string.Format(sfmt, count),
                    "Browse not available.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Download or Play content, playing takes precendence over downloading
        /// </summary>
        protected override void OpenDesired(ICollection colSelected)
        {
            // Returns at once when nothing is passed, but the items acted on are the list view's
            // current selection. Local copies are played by URN; the rest are marked for download
            // and the downloads page is shown.
            if(colSelected==null || colSelected.Count==0)
                return;

            DebugMessages.Assert(!InvokeRequired);
            ArrayList aliPlayThese = new ArrayList();
            ArrayList aliDownload = new ArrayList();
            bool fNeedDownload = false;

            // start all our chores
            foreach(ContentItem ci in ((System.Windows.Forms.ListView)listView).SelectedItems)
                if(ci.LocalCopyExists)
                    aliPlayThese.Add(ci.LocalCachedUrn);
                else
                {
                    fNeedDownload = true;
                    if(!ci.Download) // prevent from accidently stopping it
                        aliDownload.Add(ci);
                }

            if(fNeedDownload)
            {
                foreach(ContentItem ci in aliDownload)
                    ci.Download = true;
                App.Instance().ActivePage = App.Instance().PageDownloads;
            }

            // Called even when the play list is empty.
            App.Instance().PlayFiles(aliPlayThese);
        }   

        protected void  buttonOpen_Click(object sender, System.EventArgs e)
        {
            OpenDesired(((System.Windows.Forms.ListView)listView).SelectedItems);
        }   
        /// <summary>
        /// Makes two passes with the same test. The first counts items that are neither local nor
        /// already downloading, and switches to the downloads page only when that count is
        /// positive; the second marks those items. With 3 items of which one is local, the count is
        /// 2, which is below 3, so the message box appears.
        /// </summary>
        private void DownloadItems(ICollection Items)
        {
            int cNeedsDownload = 0;
            foreach(ContentItem ci in Items)
                if(!ci.LocalCopyExists)
                    if(!ci.Download)
                        ++cNeedsDownload;

            if(cNeedsDownload>0)
            {
                App.Instance().ActivePage = App.Instance().PageDownloads;

                int cDownload=0;
                foreach(ContentItem ci in Items)
                    if(!ci.LocalCopyExists)
                        if(!ci.Download)
                        {
                            ci.Download=true;
                            ++cDownload;
                        }
            }

            if(cNeedsDownload < Items.Count)
                MessageBox.Show( App.Instance(), string.Format("{0}/{1} already exist on the local drive", cNeedsDownload, Items.Count)
                    , "Some items already exist."
                    , MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// Joins the selected items' descriptions with a separator line, none after the last, while
        /// holding the base mutex.
        /// </summary>
        protected string InfoString()
        {
            m.WaitOne();
            StringBuilder sb = new StringBuilder();

            IList arrli2 = new ArrayList(((System.Windows.Forms.ListView)listView).SelectedItems);
            for(int i = 0; i < arrli2.Count; i++)
            {
                ContentItem ci = (ContentItem)arrli2[i];
                sb.Append(ci.ToString());
                if(i < arrli2.Count-1)
                    sb.Append("**********************************\n\n");
            }
            
            m.ReleaseMutex();

            return sb.ToString();
        }
        /// <summary>
        /// Empties the page and refreshes the title; errors are only logged.
        /// </summary>
        protected void buttonClear_Click(object sender, System.EventArgs e)
        {
            try
            {
                this.Zero();
                this.SetText();
            }
            catch(Exception ex)
            {
                DebugMessages.WriteException(ex);
            }
        }
        /// <Summary>
        /// close out a search
        /// </Summary>
        public void buttonDelete_Click(object sender, System.EventArgs e)
        {
            // The filter is cancelled first, so no further hits are raised while the page is
            // removed under the mutex.
            qf.Cancel();
            m.WaitOne();
            App.Instance().PageSearches.RemoveSearch(this);
            m.ReleaseMutex();
        }
        /// <Summary>
        /// re-run the search unless a query was sent recently
        /// </Summary>
        private void buttonRefresh_Click(object sender, System.EventArgs e)
        {
            // Always unpauses, but a new query goes out only after more than RefreshManualTimeout
            // ms. With 60000, a click 30 s after the last query just resumes the display.
            Paused = false;
            if(Environment.TickCount - tcLastQuery > Vs.RefreshManualTimeout)
                Search();
        }
        /// <Summary>
        /// everything needed to customize/maniuplate this search
        /// </Summary>
        protected void buttonSettings_Click(object sender, System.EventArgs e)
        {
            // The configuration reads SearchSettings.xml from rGeneral and gets this page under
            // the key "stp" in its environment table.
            Configuration conf = null;
            Hashtable htEnv = new Hashtable(1);
            htEnv.Add("stp", this);
            {
                byte[] baCfg = (byte[])App.Instance().rGeneral.GetObject("SearchSettings.xml");
                string sCompositeData = Raw.Buf2String(baCfg, null);
                sCompositeData = Stuff.StringStartingWith(sCompositeData, "<?xml ", sCompositeData);
                DebugMessages.WriteBlock("SearchSettings.xml", sCompositeData);
                conf = new Configuration(null, sCompositeData, htEnv, false);
            }
            // factory
            ConfigPage.Create(App.Instance()
                , string.Format("Search Settings for {0}", qf.FriendlyName)
                , conf, App.Instance().SettingsViewPermissionsString, true);
            // The title is refreshed after the configuration page is created.
            SetText();
        }
        /// <summary>
        /// must enable and disable buttons as selections are made/removed
        /// </summary>
        protected void dataGrid_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Any one selected item drives the meta view; with none selected, the text box shows
            // instead.
            ICollection dgc = ((System.Windows.Forms.ListView)listView).SelectedItems;

            ContentItem ciMeta = dgc.Count==0? null: (ContentItem)Stuff.GetAnyItem(dgc);

            // kill
            this.moreInfo.Data = null;

            // setup
            bool fMeta = null != ciMeta;
            this.moreInfo.textBoxInfo.Visible = !fMeta;
            if(fMeta)
            {
                this.panelMeta.Controls.Clear();

                if(!this.panelMeta.Visible)
                    this.panelMeta.Visible = true;
            }
            else
                this.panelMeta.Visible = false;

            // Only recorded here; the next PeriodicUpdate calls PopulateMeta.
            iPopMeta = ciMeta;
            if(null == (object)ciMeta)
                return;
        
        }
        ContentItem iPopMeta = null;
        /// <summary>
        /// When called off the UI thread, re-invokes itself there. It then renders an HTML table
        /// with one row per source plus the item's metadata, and clears iPopMeta so it runs once
        /// per selection.
        /// </summary>
        private void PopulateMeta()
        {
            if(null == (object)iPopMeta)
                return;

            if(App.Instance().InvokeRequired)
            {
                App.Instance().Invoke(new Stuff.DelegateParams0(this.PopulateMeta));
                return;
            }

            HtmlInfopane hip = new HtmlInfopane();
            hip.WriteTableStart(string.Format("Servers", iPopMeta.Sources.Count));
            hip.WriteTableColumnHeadings("Host", "Push?", "Vendor", "Speed");
            foreach(Source src in iPopMeta.Sources)
                hip.WriteTableRow(src.RemoteHostName, src.hit.Push, src.hit.VendorCode, Format.BytesPerSecond(1024*src.hit.Speed));
            hip.WriteTableStop();

            InfoSetHtml(MetaDataEditor.CreateMetaDataHtml(MetaFieldNames, iPopMeta, hip.ToString()));

            iPopMeta = null;

        }
        delegate void DPopulateMeta2(ContentItem c, ArrayList a);
        /// <summary>
        /// Lays metadata editors down the panel starting at (10,10). GenerateForm advances y by
        /// reference, and 10 more pixels separate each editor. Entries whose key has no schema are
        /// skipped; when called from another thread it re-invokes itself on the panel's thread.
        /// </summary>
        private void PopulateMeta2(ContentItem c, ArrayList a)
        {
            if(this.panelMeta.InvokeRequired)
            {
                this.panelMeta.Invoke(new DPopulateMeta2(this.PopulateMeta2), new object[]{c, a});
                return;
            }

            this.panelMeta.Controls.Clear();

            int x0=10, y=10;
            foreach(DictionaryEntry de in a)
            {
                string key = (string)de.Key;
                string val = (string)de.Value;
                QUANEVIK.Servent.MetaDataStuff.SchemaInfo sci = QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.SchemaInfoFromName(key);
                if(null == (object)sci)
                    continue;

                MetaDataEditor mde = new MetaDataEditor(sci);
                mde.GenerateForm(this.panelMeta, x0, ref y, false);

                mde.PopulateForm(val);

                y+=10;
            }

            
        }       
        #region Designer Assisted Only

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                    components.Dispose();
            }
            base.Dispose( disposing );
        }
        #region Designer

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // listView
            // 
            ((System.Windows.Forms.Control)listView).Size = new System.Drawing.Size(528, 484);
            ((System.Windows.Forms.ListView)listView).SelectedIndexChanged += new System.EventHandler(this.dataGrid_SelectedIndexChanged);
            // 
            // SearchTabPage
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          ((System.Windows.Forms.Control)listView)});
            this.Name = "SearchTabPage";
            this.ResumeLayout(false);

        }
        #endregion
        #endregion

    
        /// <summary>
        /// One row per distinct result. It keeps a Source for every answering address, caches its
        /// filter state and local-copy check, votes shared metadata out of all sources, and turns a
        /// download request into transfers for every source.
        /// </summary>
        class ContentItem : TabPageListing.DetailedViewItem, IFieldApplicator
        {
			protected SearchTabPage stp;
            protected int NameFilterNonce;
            public readonly long Size;
            bool Filtered_p = false;

            /// <summary>
            /// Stores the page for filter and row access, and sets the inherited ifa to this item
            /// itself.
            /// </summary>
            public ContentItem(ListViewContainer lvc, object[] dr, SearchTabPage stp, long Size)
                : base(lvc, dr, null, Size)
            {
                this.stp = stp;
                this.Size = Size;
                ifa = this;
            }

            #region IFieldApplicator Members

            /// <summary>
            /// Recomputed only when the page's nonce differs from the copy held here, by matching
            /// the first source's remote file name; true means the name fails the filter. The
            /// item's initial nonce of 0 differs from the page's starting 13, so the first read
            /// always computes.
            /// </summary>
            public bool Filtered
            {
                get
                {
                    if(this.NameFilterNonce != stp.NameFilterNonce)
                    {
                        NameFilterNonce = stp.NameFilterNonce;
                        Filtered_p = !stp.NameFilter.IsMatch(PrimarySource.hit.FileNameRemote);
                    }
                    return Filtered_p;
                }
            }
            #endregion
            
            /// <summary>
            /// Sources in arrival order; the first one supplies the name, the filter match and the
            /// icon.
            /// </summary>
            internal readonly ArrayList Sources = new ArrayList();

            /// <summary>
            /// Number of sources whose query hit carried the browse-host extension.
            /// </summary>
            public int BrowseableHosts
            {
                get{return BrowseableHosts_p;}
            }

            public int Count
            {
                get
                {
                    return Sources.Count;
                }
            }
        
            

			/// <summary>
			/// Size is returned as a NamedNum carrying both the formatted text and the raw byte
			/// count. Sources, BH, Filtered and IsLocal come from this item; everything else comes
			/// from the base.
			/// </summary>
			public override object GetField(string FieldName)
			{
				switch(FieldName)
				{
					case "FileInfo.Size":
						return new JBT.Comparers.NamedNum(Format.FileSize(Size), Size);
					case "Sources":
						return Count;
					case "BH":
						return BrowseableHosts;
					case "Filtered":
						return Filtered;
					case "IsLocal":
						return this.LocalCopyExists;
					default:
						return base.GetField(FieldName);
				}

			}

			/// <summary>
			/// Retrieve the value of a named field.
			/// </summary>
			/// <param name="FieldName">Field to sate. FieldName is case-sensitive.</param>
			/// <param name="Val">Return the value, if it has been set previous to this call.</param>
			/// <returns>True if value is set, otherwise false.</returns>
			public bool FieldGet(string FieldName, out object Val)
			{
				Val = null;
				// The file path field comes from the local file found by name and size; when there
				// is none, the lookup falls through to the voted fields.
				if(FieldName=="M.Internal.FilePath")
				{
					//%%%Note: this potentially conflicts with the virutal file.
					// More than one file (eg files from the Shared folder and from
					// the Incomplete folder) could potentially have the same name.
					IItem file = App.Instance().serventManager.fs.FindByName(Filename, Size);
					if(file!=null)
						return ((IFieldApplicator)file).FieldGet(FieldName, out Val);
				}
				// Reading htFields rebuilds the voted fields when the source count has changed
				// since the last build.
				if(htFields.Contains(FieldName))
				{
					Val = htFields[FieldName];
					return true;
				}
				return false;
			}

            public void FieldSet(string FieldName, object Val)
            {
                // Stored in the current voted table. A rebuild after another source arrives
                // replaces that table, so a value set here lasts only until then.
                Stuff.HashTableSet(htFields, FieldName, Val);
            }

            public string[] FieldNames
            {
                get{return (string[])new ArrayList(htFields.Keys).ToArray(typeof(string));}
            }

            /// <summary>
            /// Every read goes through ReconstitutedValues, so the table matches the present source
            /// count.
            /// </summary>
            protected Hashtable htFields
            {
                get
                {
                    ReconstitutedValues();
                    return htFields_p;
                }
            }
            
            /// <summary>
            /// Source count at the last rebuild. Because it starts at 0, an item with no sources
            /// builds nothing and both caches stay null.
            /// </summary>
            private int ReconstitutedValuesSources = 0;
            private Hashtable htFields_p = null;
            private ICollection ReconstitutedValues_p = null;
            /// <summary>
            /// For each source, name/value pairs are extracted from a FileInfo XML made of its
            /// name, the item's size and its URN, plus from each XML metadata extension on its
            /// result. Each pair is cast as a ballot, and the winners of ClosePolls become both the
            /// cached value list and the field table.
            /// </summary>
            protected ICollection ReconstitutedValues()
            {
                ICollection sources = Sources;
                if(sources.Count != ReconstitutedValuesSources)
                {
                    ArrayList ali = new ArrayList();
                    QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.ValueInfo[] rgvi;
                    foreach(Source src in Sources)
                    {
						// A URN that is not an ExtensionDataURN is left out of the FileInfo XML.
						ExtensionDataURN edURN = src.hit.URN as ExtensionDataURN;
						string sFileInfo = QUANEVIK.Servent.MetaDataStuff.HardCoded.FileInfoXml(
							src.Name, Size, edURN==null? null: edURN.Persist());
                        rgvi = QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor
							.ExtractNameValuePairsFromXml(null, sFileInfo);
                        ali.AddRange(rgvi);
                        foreach(IExtension ext in src.hit.res.Extensions2)
							if(ext.ID == QUANEVIK.Servent.Extensions.ExtensionID.Vs.Internal.XmlMetaData)
                            {
								ExtensionDataXmlMetaData ext2 = (ExtensionDataXmlMetaData)ext.ED;
								sFileInfo = ext2.xml;
								rgvi = QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor
								.ExtractNameValuePairsFromXml(null, sFileInfo);
								ali.AddRange(rgvi);
							}
					}

					Election e = new Election();
                    foreach(QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.ValueInfo vi 
                        in ali)
                        e.PunchChad(new JBT.Election.Ballot(vi.Name, vi.Value, vi));
                    
                    // The list is reused to hold the winners.
                    ali.Clear();

                    Hashtable htFields = new Hashtable();
                    foreach(Election.Ballot b in e.ClosePolls())
                    {
                        QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.ValueInfo vi 
                            = (QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.ValueInfo)b.Candidate;
                        ali.Add(vi);

                        Stuff.HashTableAdd(htFields, vi.Name, vi.Value);
                    }

                    htFields_p = htFields;
                    ReconstitutedValues_p = ali;
                }
                // Recorded after the rebuild, so the next call rebuilds only after the count
                // changes again.
                ReconstitutedValuesSources = sources.Count;
                return ReconstitutedValues_p;
            }
            /// <summary>
            /// The winning values turned into XML; callers enumerate the result as DictionaryEntry
            /// pairs.
            /// </summary>
            public ICollection ReconstitutedXml()
            {
                return QUANEVIK.Servent.MetaDataStuff.MetaDataExtractor.ValueInfo.Values2Xml(ReconstitutedValues());
            }

            /// <summary>
            /// The first source added; null while none exists.
            /// </summary>
            protected Source PrimarySource
            {
                get
                {
                    return Sources.Count==0? null: (Source)Sources[0];
                }
            }
            /// <summary>
            /// Returns "---" before any source exists.
            /// </summary>
            public string Filename
            {
                get
                {
                    Source src = PrimarySource;
                    return null==src? "---": src.Name;
                }
            }
			/// <summary>
			/// Checked only once. Invalid means not yet looked up; after that the cached answer is
			/// kept, so a copy appearing later is not noticed by this item.
			/// </summary>
			public bool LocalCopyExists
			{
				get
				{
					if(Ternary.Invalid == LocalCopyExists_p)
						LocalCopyExists_p = null==LocalCachedFilename? Ternary.False: Ternary.True;
					if(Ternary.True != LocalCopyExists_p)
						return false;
					return true;
				}
			}
            /// <summary>
            /// Tries the voted URN first. When that names no local file, a local item with the same
            /// name and size supplies its first URN, which is stored as a field before the lookup
            /// repeats by URN. Finding a file also sets LocalCachedUrn_p.
            /// </summary>
            public string LocalCachedFilename
            {
                get
                {
                    object obj;

                    if(this.FieldGet("FileInfo.URN", out obj))
                    {
                        string sFilename = App.Instance().serventManager.fs.GetFilenameFromUrn(obj.ToString());
                        if(null != sFilename)
                        {
                            LocalCachedUrn_p = obj.ToString();
                            return sFilename;
                        }
                    }



                    ItemLocal item = App.Instance().serventManager.fs.FindByName(Filename, Size) as ItemLocal;
                    if(null != item)
                    {
                        this.FieldSet("FileInfo.URN", item.URNs[0]);
                        return this.LocalCachedFilename;
                    }

                    return null;
                }
            }

            public string LocalCachedUrn
            {
                get
                {
                    // Read for its side effect of setting LocalCachedUrn_p.
                    string test = LocalCachedFilename; // force poll the issue
                    return LocalCachedUrn_p;
                }
            }
            string LocalCachedUrn_p = null;
            
            Ternary LocalCopyExists_p = Ternary.Invalid;
            /// <summary>
            /// Every assignment, whatever the value, hands all sources' hits to DownloadHit. It
            /// then copies the voted metadata, except the FileInfo entry, into each returned
            /// transfer before storing the flag and refreshing the row.
            /// </summary>
            public bool Download
            {
                get{return p_Download;}
                set
                {
                    ArrayList aliHits = new ArrayList();
                    foreach(Source src in this.Sources)
                        aliHits.Add(src.hit);
                    ICollection dls = App.Instance().PageDownloads.DownloadHit(aliHits, false, false);

                    foreach(TransferStuff.Transfer tran in dls)
                        foreach(DictionaryEntry de in this.ReconstitutedXml())
                            if("FileInfo" != (string)de.Key)
                                Stuff.HashTableAdd(tran.htMetaData, (string)de.Key, de.Value);

                    this.p_Download = value;

                    this.ChangeFields();
                }
            }

			/// <summary>
			/// Queues one browse transfer per browseable source whose host name is not yet in ht,
			/// and returns how many were queued; the caller shares ht across items.
			/// </summary>
			public int Browse(Hashtable ht)
			{
				int total = 0;
				foreach(Source src in this.Sources)
					if(src.Browseable)
						if(!ht.Contains(src.RemoteHostName))
						{
							Stuff.HashTableAdd(ht, src.RemoteHostName, true);
							// The browse request goes over http to the source's address on the
							// hit's port. The transfer is named after the URI with ".gp" appended
							// and has length -1.
							UriBuilder ub = new UriBuilder("http", src.Addr.ToString(), src.hit.Port);
							Uri uri = ub.Uri;
							string name = string.Format("{0}.gp", TransferStuff.Transfer.Uri2Name(uri));
							TransferStuff.Hit hitBrowse = new TransferStuff.Hit(uri, name, -1L);
							hitBrowse.Push = src.hit.Push;
							// A push names a file the host shares; the host answers it only then.
							hitBrowse.FileIndex = src.hit.FileIndex;
							hitBrowse.ServentID = src.hit.ServentID;
							hitBrowse.VendorCode = src.hit.VendorCode;
							// Held back until the transfer is marked as a browse, so its request asks for packets.
							hitBrowse.tcEarliestPossibleRetryAttempt = int.MaxValue;
							TransferStuff.Transfer t = App.Instance().PageDownloads.DownloadHit(hitBrowse, false, false);
							t.purpose = TransferStuff.Transfer.Purpose.BrowseHost;
							// Released for retry only after the purpose is set, as the comment
							// above requires.
							hitBrowse.tcEarliestPossibleRetryAttempt = 0;
							App.Instance().serventDownloads.WatermarkTickle();
							++total;
						}
				return total;
			}

            protected int BrowseableHosts_p = 0;
            bool p_Download = false;
            /// <summary>
            /// When a source with the same IP address is already listed, returns false with the
            /// existing source in s; ports are ignored. Otherwise it counts a browse-host
            /// extension, marks the row Dirty and appends the new Source. The first source's file
            /// name sets the icon, and a new source starts downloading when the item is already
            /// marked for download.
            /// </summary>
            public bool AddSource(DescriptorHeader dh, QueryHit qh, QueryHit.Result res, out Source s)
            {
                s = null;
                foreach(Source srcs in Sources)
                    if(qh.Addr.Address.Equals(srcs.Addr.Address))
                    {
                        s = srcs;
						return false;
                    }

                    ExtensionDataBrowseHost edBH = (ExtensionDataBrowseHost)ExtensionBase.FindData(qh.Trailer.Extensions, QUANEVIK.Servent.Extensions.ExtensionID.Vs.Limewire.BrowseHost);
                    this.BrowseableHosts_p += null==edBH? 0: 1;
                    this.Dirty = true;

                    TransferStuff.Hit hit = new TransferStuff.Hit(dh,qh,res);

                    s = new Source(this, hit, qh.Addr, edBH != null);
                    Sources.Add(s);

                    // content-type/mimeICON
                    if(1 == Sources.Count)
                    {
                        string sContentType = QUANEVIK.ZALDETOR.ContentTypeStuff.ContentTypeFromFileName(hit.FileNameRemote);
                        base.ImageIndex = GUIStuff.GetMimeIndex(sContentType);
                    }

                    if(this.Download)
                        s.Download();

                    return true;
            }

            /// <summary>
            /// The row is rebuilt before the base refresh only when marked Dirty; the flag is
            /// cleared afterwards.
            /// </summary>
            public override void ChangeFields()
            {
                if(this.Dirty)
                    SetRow(stp.ListingItems);
                base.ChangeFields ();
                this.Dirty = false;
            }

            /// <summary>
            /// Plain-text description used by InfoString: general data, extensions deduplicated by
            /// their text across all sources, the voted XML values, then each source. A failure
            /// while building the XML part is logged, and the rest is still returned.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("General Information\n");
                sb.Append("===================\n");
                sb.AppendFormat("Name: {0}\n", Filename);
                sb.AppendFormat("Size: {0}\n", Size);
                sb.AppendFormat("Content-Type: {0}\n", ContentTypeStuff.ContentTypeFromFileName(this.Filename));
                sb.AppendFormat("Sources: {0}\n", Sources.Count);
                sb.Append("Extensions:\n");
                Hashtable htExts = new Hashtable();
                foreach(Source src in Sources)
                    foreach(IExtension ext in src.hit.res.Extensions2)
                    {
                        IExtensionData ied = ext.ED;
                        string sExt = string.Format("{0}: {1}",  ext.ID.HumanName, (null==ied)? ext.DataAsHuman(): ied.ToString());
                        Stuff.HashTableAdd(htExts, sExt, true);
                    }
                sb.Append(Format.Indent(
                    Format.List(htExts.Keys, "\n")));
                sb.Append("\n");

                sb.Append("Reconstituted Xml:\n");
                {
                    try
                    {
                        foreach(DictionaryEntry de in ReconstitutedXml())
                        {
                            sb.Append(Format.Indent(de.Value));
                            sb.Append("\n");
                        }
                    }
                    catch(Exception e){DebugMessages.WriteException(e);}
                }


                sb.Append("\n\n");
                sb.Append("Sources\n");
                sb.Append("=======\n");
                {
                    for(int j = 0; j < Sources.Count; j++)
                    {
                        Source c = (Source)Sources[j];
                        sb.Append(c.ToString());
                        sb.Append("\n");
                    }
                }
                sb.Append("\n\n");
                return sb.ToString();                
            }
        }
        /// <summary>
        /// One answering host for a ContentItem, unique by IP address within that item.
        /// </summary>
        class Source
        {
            public readonly TransferStuff.Hit hit;
            public readonly IPAddress Addr;
			public readonly DateTime dtCreated = DateTime.Now;
            public readonly ContentItem c;
			// the host supports browsing
            public readonly bool Browseable;
            /// <summary>
            /// Derived from the remote file name when the source is made.
            /// </summary>
            readonly public string ContentType;

			public string Name
			{
				get{return hit.FileNameRemote;}
			}
            public Source(ContentItem c, TransferStuff.Hit hit, IPAddress Addr, bool Browseable)
            {
                this.Addr = Addr;
                this.c = c;
                this.hit = hit;
                this.Browseable = Browseable;
                ContentType = ContentTypeStuff.ContentTypeFromFileName(Name);
			}

			#region Remote Host Identification
			/// <summary>
			/// Null until the DNS callback fills it; Format.Host is given both this name and the
			/// hit's address and port.
			/// </summary>
			public string HostName;

			public string RemoteHostName
			{
				get
				{
                    return Format.Host(HostName, hit.Addr, hit.Port, false);
				}
			}
            #endregion
            /// <summary>
            /// Queues just this source's hit, passing true as the third argument where
            /// ContentItem.Download passes false.
            /// </summary>
            public void Download()
            {
                App.Instance().PageDownloads.DownloadHit(hit, false,true);
            }
			/// <summary>
			/// The Push line appears only when the hit is a push.
			/// </summary>
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("Host=\"{0}\"\n", Format.Host(HostName, hit.Addr, hit.Port, true));
				sb.AppendFormat("Name=\"{0}\"\n", Name);
				sb.AppendFormat("Speed=\"{0}\"\n", hit.Speed);
				if(hit.Push)
					sb.AppendFormat("Push=\"{0}\"\n", hit.Push);
				sb.AppendFormat("ServentId=\"{0}\"\n", Raw.Buf2HexString(hit.ServentID));
				return sb.ToString();
			}
        }

    }
}
