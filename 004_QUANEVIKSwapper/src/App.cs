using System;
using System.IO;
using System.Web;
using System.Text;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Resources;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using QUANEVIK.ZALDETOR;
using QUANEVIK.Servent;
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Swapper
{
  public class App : System.Windows.Forms.Form
  {
    #region Application data
    static public readonly ResourceManager rGeneral_s = new ResourceManager("QUANEVIK.Swapper.general", Assembly.GetExecutingAssembly());
    static public readonly string AppName = rGeneral_s.GetString("AppName");
    static public readonly string AppTitle = rGeneral_s.GetString("AppTitle");
    static public readonly string AppKey = rGeneral_s.GetString("AppKey");
    static public readonly string AppAgent = rGeneral_s.GetString("AppAgent");
    static public readonly string CommandLineArgRegistryKeyName = String.Format(@"Software\{0}\{1}\Command Line Args", rGeneral_s.GetString("CompanyName"), App.AppKey);
    public ResourceManager rGeneral = App.rGeneral_s;  //use the more-generic access attribute so it can be changed if needed.
    public readonly String UserAgent;
    public readonly DateTime dtCreated; //when was this instance created?
    public readonly Stats stats = new Stats();  //not static because we are also likely to have Stats in the context of an instance of something else
    public ServentManager serventManager;
    public ServentDownloads serventDownloads;
    public ServentWebserver serventWebserver;
    public ServentGnutella serventGnutella;

    public enum SettingsMode
    {
      Basic = 0
      , Advanced = 1
    } //enum
    public SettingsMode settingsMode = SettingsMode.Basic;
    public String SettingsViewPermissions = "";
    public String SettingsViewPermissionsString
    {
      get
      {
        String x = SettingsViewPermissions;
        if (SettingsMode.Advanced == this.settingsMode)
        {
          if (x.Length > 0)
            x += ';';
          x += "adv";
        } //if
        return x;
      } //get
    } //prop SVPS
    public Configuration config;

    public Point LocationStart;
    public Size SizeStart;
    public bool MinimizeToSystemTray;
    #endregion Application data

    #region Designer Start Menu
    private System.Windows.Forms.MainMenu mainMenu;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemFile;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemOptions;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItem4;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemExit;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemHelp;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemEULA;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemFeedback;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItem9;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemAbout;
    private System.Windows.Forms.NotifyIcon notifyIcon;
    private System.Windows.Forms.Panel panelPage;
    public System.Windows.Forms.StatusBar statusBar;
    public System.Windows.Forms.StatusBarPanel panelState;
    public System.Windows.Forms.StatusBarPanel panelType;
    public System.Windows.Forms.StatusBarPanel panelRate;
    private QUANEVIK.ZALDETOR.Forms.ControlBar controlBar;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemView;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItem1;
    private QUANEVIK.Swapper.Searchbar searchbar;
    private System.Windows.Forms.Panel panelControlBar;
    private System.Windows.Forms.Panel panelTop;
    private QUANEVIK.ZALDETOR.Forms.MenuItem2 menuItemTell;
    private QUANEVIK.ZALDETOR.Forms.XButton xButtonMenu;
    #endregion Designer Start Menu

    #region Components
    public ResearchManager rm;
    protected readonly QUANEVIK.ZALDETOR.Forms.PageManager pm;
    #endregion Components

    static public Starter Starter;
    static private App Instance_p = null;
    static public App Instance()
    {
      if (null == Instance_p)
        Instance_p = new App();
      return Instance_p;
    } //prop INSTANCE

    public static bool InstanceCreated { get { return null != Instance_p; } }

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
      Starter = new Starter();
      Starter.AppKey = "Swapper";
      Starter.args = args;
      return Starter.Main();
    } //main

    #region Save

    public void Save()
    {
      //force pages to update any changes to config before we save it, because we are birds
      foreach(TabPageBase tp in pm.Pages)
        tp.Save();
      config.Save(null);
    } //save

    #endregion Save

    #region Initialization

    /// <summary>
    /// The instance is known before anything is built, because the pages ask App.Instance() while
    /// they are constructed. Servents come before the pages, and both before the settings are
    /// loaded into them.
    /// </summary>
    public App()
    {
      Instance_p = this;
      this.dtCreated = DateTime.Now;
      this.mDC = new QUANEVIK.ZALDETOR.DbgMutex();
      this.UserAgent = String.Format("{0}/{1}", AppAgent, Application.ProductVersion);
      this.rRunAtWindowsStartup = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(Application.ExecutablePath), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      this.InitializeComponent();
      this.Text = AppTitle;
      this.InitializeEncryption();
      this.InitializeServent();
      this.pm = new QUANEVIK.ZALDETOR.Forms.PageManager(AppKey, this.panelPage, null);
      this.pm.BackgroundTaskExit += new QUANEVIK.ZALDETOR.Forms.PageManager.BackgroundTaskEventHandler(this.BackgroundTaskExit);
      this.InitializePages();
      this.InitializeConfiguration();
      this.InitializePageTitleControl();
      this.InitializeMenuBar();
      this.InitializeNotifyIcon();
      this.InitializeStatusBar();
      this.InitializeTitleBar();
      if (this.SizeStart != Size.Empty)
      {
        this.StartPosition = FormStartPosition.Manual;
        this.Location = this.LocationStart;
        this.Size = this.SizeStart;
      } //if
      this.Resize += new EventHandler(this.App_Resize);
    } //ctor

    private void App_Resize(object sender, EventArgs e)
    {
      //not while RestoreFromTray shows the window (WndProcTrace): Mono resizes it then while it still reads minimized
      if (this.MinimizeToSystemTray && FormWindowState.Minimized == this.WindowState && !this.WndProcTrace)
        this.Hide();
    } //fn

    private void Initialize2(object state)
    {
      DebugMessages.WriteLine("Initialize2 vvvvvvvvvvvvvvvvvvvvvvvvv");
      serventManager.Run();
      this.BeginInvoke(new QUANEVIK.ZALDETOR.Stuff.DelegateParams1(Initialize3), state);
      DebugMessages.WriteLine("Initialize2 ^^^^^^^^^^^^^^^^^^^^^^^^^");
    } //init2

    private void Initialize3(object state)
    {
      DebugMessages.WriteLine("Initialize3 vvvvvvvvvvvvvvvvvvvvvvvvv");
      PageDownloads.Init(serventDownloads.transfers);
      PageSearches.Init(serventDownloads.transfers);
      rm = new ResearchManager(serventManager,serventDownloads.transfers);

      if (this.serventManager.FirstRun)
      {
        if (!this.RunWizard()) //give them the option to quit while we have time to save
        {
          this.Quit();
          return;
        } //if
      }
      else
      {
        this.Save();
      } //if
      DebugMessages.WriteLine("Initialize3 ^^^^^^^^^^^^^^^^^^^^^^^^^");
    } //init3

    private void App_Load(object sender, System.EventArgs e)
    {
      this.InitializeProtocols();
      Starter.SplashScreen.Close();
      if ((PlatformID.Win32NT == Environment.OSVersion.Platform) && Starter.Switches.ContainsKey("/m"))
      {
        this.WindowState = FormWindowState.Minimized;
        this.Hide();
      }
      if (this.WindowState != FormWindowState.Minimized)
        Win32.SetForegroundWindow(this.Handle);
      ActivePage = PageHome;  //force management to activate a page
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(Initialize2));
      AppLoaded = true;
    } //load

    #region Pages

    protected void page_Click(Object sender, System.EventArgs e)
    {
      try
      {
        ZALDETOR.Forms.XButton b = (ZALDETOR.Forms.XButton)sender;
        TabPageBase tp = (TabPageBase)b.Tag;
        this.ActivePage = tp;
      } //try
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      } //catch
    } //page_click

    protected void page_HiddenChanged(Object sender, System.EventArgs e)
    {
      try
      {
        TabPageBase tp = (TabPageBase)sender;
        foreach (ZALDETOR.Forms.XButton b in this.PageButtons)
        {
          if (b.Tag == tp)
          {
            b.Visible = !tp.PageHidden;
            if ((tp.PageHidden) && (tp == this.ActivePage))
              this.ActivePage = PageHome;
            return;
          } //if the right button for the page
        } //foreach
      } //try
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      } //catch
    } //page_hc

    Boolean AppLoaded = false;
    private String PageSelectMouseoverSoundFilename = null;
    public Boolean PageSelectMouseoverSound
    {
      get { return PageSelectMouseoverSound_p; }
      set
      {
        if (null == PageSelectMouseoverSoundFilename)
        {
          byte[] buf = (byte[])rGeneral.GetObject("PageSelectMouseover.wav");
          this.PageSelectMouseoverSoundFilename = ZALDETOR.Stuff.ConcatPaths(Environment.CurrentDirectory, "PageSelectMouseover.wav");
          ZALDETOR.Stuff.FileReadOrCreate(this.PageSelectMouseoverSoundFilename, true, buf);
        } //if
        PageSelectMouseoverSound_p = value;
        foreach (ZALDETOR.Forms.XButton b in PageButtons)
          b.MouseOverSound = (PageSelectMouseoverSound_p ? PageSelectMouseoverSoundFilename : "");
      } //set
    } //prop
    private Boolean PageSelectMouseoverSound_p = false;

    private void CreatePageButton(QUANEVIK.ZALDETOR.Forms.ControlBar bar, TabPageBase tp, string Title, string ToolTipText, System.Drawing.Image i)
    {
      ZALDETOR.Forms.XButton b = new ZALDETOR.Forms.XButton();
      b.Name = Title;
      b.Text = Title;
      b.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
      b.ToolTipText = ToolTipText;
      b.Image = i;
      b.Click += new EventHandler(this.page_Click);
      b.Tag = tp;
      b.MakeTransparent();
      b.PerformMaxVisiblePressingEffects = true;
      this.PageButtons.Add(b);
      this.pm.Pages.Add(tp);
      bar.AppendRange(new Control[] { b });
      tp.PageHiddenChanged += new EventHandler(this.page_HiddenChanged);
      tp.Visible = false;
      tp.Dock = DockStyle.Fill;
    } //fn

    [Browsable(false)]
    public TabPageBase ActivePage
    {
      get
      {
        if (this.DesignMode)
          return null;
        else
          return (TabPageBase)this.pm.ActivePage;
      } //get
      set
      {
        if (!this.DesignMode)
        {
          TabPageBase tp = (TabPageBase)value;
          for (int i = 0; i < PageButtons.Count; i++)
          {
            ZALDETOR.Forms.XButton b = (ZALDETOR.Forms.XButton)PageButtons[i];
            b.Pressed = (b.Tag == tp);
            if ((b.Tag == tp) && (!b.Visible))
              b.Visible = true;
          } //for
          this.pm.ActivePage = (QUANEVIK.ZALDETOR.Forms.PageBase)value;
        } //if not designer
      } //set
    } //prop

    private void PageChanged(object sender, QUANEVIK.ZALDETOR.Forms.PageManager.PageChangedEventArgs e)
    {
      TitleControl tc = (((TabPageBase)e.current).titleControl == null) ? this.titleControl : ((TabPageBase)e.current).titleControl;
      this.SetTitleControl(e.current, tc);
    } //pagechanged

    private void SetTitleControl(QUANEVIK.ZALDETOR.Forms.PageBase tp, TitleControl tc)
    {
      this.titleControl.Hide();
      foreach (ZALDETOR.Forms.XButton b in this.PageButtons) 
        if (b.Tag == tp)
        {
          tc.Image = b.Image;
          tc.Title = b.Text;
          tc.Show();
          return;
        } //if
    } //fn

    private void InitializePageTitleControl()
    {
      this.pm.PageChanged += new QUANEVIK.ZALDETOR.Forms.PageManager.PageChangedEventHandler(this.PageChanged);
      this.titleControl.ImageClicked += new EventHandler(this.ShowTitleControlMenu);
    } //fn

    void ShowTitleControlMenu(object sender, EventArgs e)
    {
      System.Windows.Forms.ContextMenu cm = new ContextMenu(this.GetPageSelectionMenuItems());
      cm.Show(this.titleControl, new Point(16,16));
    } //fn

    public TabPageHtml PageHome = null;
    public DebugTabPage PageDebug = null;
    public TraceTabPage PageTrace = null;
    public MonitorTabPage PageMonitor = null;
    public ConnectionTabPage PageConnections = null;
    public DownloadsTabPage PageDownloads = null;
    public StatsTabPage PageStats = null;
    public DiscoveredHostsTabPage PageHosts = null;
    public SearchFrameTabPage PageSearches = null;
    public FileSystemTabPage PageFolders = null;

    private ArrayList PageButtons = new ArrayList();

    protected void InitializePages()
    {
      QUANEVIK.ZALDETOR.Forms.ControlBar bar = this.controlBar;
      bar.Spacing = 0;
      bar.AutoScroll = false;
      bar.Orientation = ZALDETOR.Forms.ControlBar.ControlBarOrientation.Vertical;
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Home";
      UriBuilder ub = new UriBuilder(rGeneral.GetString("HomeURL"));
      ub.Query += String.Format("ua={0}&ver={1}", HttpUtility.UrlEncode(UserAgent), HttpUtility.UrlEncode(Application.ProductVersion.ToString()));
      PageHome = new TabPageHtml(ub.Uri.ToString());
      this.CreatePageButton(bar, PageHome, "Home", "Home Page.", QUANEVIK.Swapper.Images.PAGE_Home);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Searches";
      this.PageSearches = new SearchFrameTabPage();
      this.searchbar.Init(this.PageSearches);
      this.CreatePageButton(bar, this.PageSearches, "Search", "Information about searches that are in progress.", QUANEVIK.Swapper.Images.PAGE_Search);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Downloads";
      PageDownloads = new DownloadsTabPage();
      this.CreatePageButton(bar, this.PageDownloads, "Downloads", "Status of files you have chosen to download.", QUANEVIK.Swapper.Images.PAGE_Downloads);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Connections";
      PageConnections = new ConnectionTabPage();
      this.CreatePageButton(bar, this.PageConnections, "Connections", "Information about the computer with which you are connected.", QUANEVIK.Swapper.Images.PAGE_Connections);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Shared Files";
      PageFolders = new FileSystemTabPage();
      PageFolders.Init(null);
      this.CreatePageButton(bar, this.PageFolders, "Shared Files", "Information about the files you are sharing.", QUANEVIK.Swapper.Images.PAGE_Shared);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Monitor";
      PageMonitor = new MonitorTabPage();
      this.CreatePageButton(bar, this.PageMonitor, "Monitor", "Shows the messages that travel through your computer.  (ADV)", QUANEVIK.Swapper.Images.PAGE_Monitor);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Hosts";
      PageHosts = new DiscoveredHostsTabPage();
      this.CreatePageButton(bar, this.PageHosts, "Hosts", "A recent list of other computer on the network we have seen. (ADV)", QUANEVIK.Swapper.Images.PAGE_Hosts);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Stats";
      PageStats = new StatsTabPage();
      this.CreatePageButton(bar, this.PageStats, "Stats", "Information and statistics about the system.  (ADV)", QUANEVIK.Swapper.Images.PAGE_Stats);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Trace";
      PageTrace = new TraceTabPage();
      this.CreatePageButton(bar, this.PageTrace, "Trace", "Shows a log of internal states.  (DEV)", QUANEVIK.Swapper.Images.PAGE_Trace);
      Starter.SplashScreen.LoadMessage = "App::InitializePages::Debug";
      PageDebug = new DebugTabPage();
      this.CreatePageButton(bar, this.PageDebug, "Debug", "Allows one to debug hex packets.  (DEV)", QUANEVIK.Swapper.Images.PAGE_Debug);
      foreach (QUANEVIK.ZALDETOR.Forms.XButton b in bar.Controls)
        b.AutoSize = false;
      PageSelectMouseoverSound = PageSelectMouseoverSound;
    } //fn

    #endregion Pages

    protected void InitializeTitleBar()
    {
    } //fn

    public bool CustomCaptionBar = false;
    protected ZALDETOR.Forms.WindowsCaption caption;

    #region Encryption Data
    protected readonly byte[] EncryptionKey = new byte[512 / 8];
    protected readonly byte[] EncryptionIV = new byte[512 / 8];
    #endregion Encryption Data

    public ZALDETOR.Crypto.CryptoInfo CreateCryptoInfo()
    {
      return new QUANEVIK.ZALDETOR.Crypto.CryptoInfo(null, this.EncryptionKey, this.EncryptionIV);
    } //fn

    public void InitializeEncryption()
    {
      Starter.SplashScreen.LoadMessage = "App::InitializeEncryption";
      byte[] buf;
      byte[] p = QUANEVIK.ZALDETOR.Raw.String2Buf(String.Format("=== The code for {0} is based off Swapper.NET ===", App.AppKey));
      SHA1Managed sha1 = new SHA1Managed();
      buf = sha1.ComputeHash(p);
      buf.CopyTo(EncryptionKey, 0);
      p = QUANEVIK.ZALDETOR.Raw.String2Buf("KEY_DERIVATION_SECRET_PLACEHOLDER");
      sha1 = new SHA1Managed();
      buf = sha1.ComputeHash(p);
      Array.Copy(buf, 0, this.EncryptionKey, buf.Length, Math.Min(buf.Length, this.EncryptionKey.Length - buf.Length));
      p = QUANEVIK.ZALDETOR.Raw.String2Buf("*** This was created by Alex Sample(http://www.alexsample.example) of Sample Works(http://www.sampleworks.example) ***");
      sha1 = new SHA1Managed();
      buf = sha1.ComputeHash(p);
      Array.Copy(buf, 0, this.EncryptionIV, 0, Math.Min(buf.Length, this.EncryptionIV.Length));

      QUANEVIK.ZALDETOR.Forms.UserPass.Vs.IV = this.EncryptionIV;
      QUANEVIK.ZALDETOR.Forms.UserPass.Vs.Key = this.EncryptionKey;
      QUANEVIK.ZALDETOR.Forms.UserPass.Vs.PasswordDatabaseFilename = QUANEVIK.ZALDETOR.Stuff.ConcatPaths(Environment.CurrentDirectory, "PasswordDatabase.dat");
    } //init crypto

    public bool HijackMagnetOnStartup = false;
    public bool HijackChannelOnStartup = false;
    protected void InitializeProtocols()
    {
      ThreadPool.QueueUserWorkItem(new WaitCallback(InitializeProtocols2));
    } //ip

    private void InitializeProtocols2(object state)
    {
      if (this.HijackChannelOnStartup)
      {
        try
        {
          QUANEVIK.ZALDETOR.Stuff.ShellProtocolHijack("dmchannel", "URL:DAVE Channel Protocol", null);
          QUANEVIK.ZALDETOR.Stuff.ShellVerbHijack("dmchannel", "open", string.Format("\"{0}\" \"%L%\"", Application.ExecutablePath), null, null, null);
        } //try
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        } //catch
      } //if
      if (this.HijackMagnetOnStartup)
      {
        try
        {
          QUANEVIK.ZALDETOR.Stuff.ShellProtocolHijack("magnet", "URL:Magnet Protocol", null);
          QUANEVIK.ZALDETOR.Stuff.ShellVerbHijack("magnet", "open", string.Format("\"{0}\" \"%L%\"", Application.ExecutablePath), null, null, null);
        } //try
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        } //catch
      } //if
    } //ip2

    private void ProcessCommandLineArgsFromRegistry()
    {
      Microsoft.Win32.RegistryKey rk = null;
      try
      {
        ArrayList al = new ArrayList();
        rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CommandLineArgRegistryKeyName);
        foreach (string s in rk.GetValueNames())
        {
          object x = rk.GetValue(s);
          if (x is string)
          {
            string s2 = (string)x;
            al.Add(s2);
          } //if
          rk.DeleteValue(s);
        }//foreach
        if (al.Count > 0)
          ProcessCommandLines((string[])al.ToArray(typeof(System.String)));
      } //try
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      } //catch
      finally
      {
        if (null != rk)
          rk.Close();
      } //finaly
    } //pclafr

    protected void ProcessCommandLines(object state)
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new QUANEVIK.ZALDETOR.Stuff.DelegateParams1(ProcessCommandLines), state);
        return;
      } //if we need to invoke
      string[] args = (string[])state;
      int i = 0;
      foreach (string s in args)
        i += ProcessCommandLineArg(s) ? 1 : 0;
      if (i > 0)
        RestoreFromTray();
    } //pcl

    protected Boolean ProcessCommandLineArg(string arg)
    {
      try
      {
        Uri u = new Uri(arg);
        stats.Increment(String.Format("Clickable URL Scheme({0})",u.Scheme),1);
        switch (u.Scheme)
        {
          case "magnet":
            this.HandleMagnetRequest(u);
            return true;
          default:
            break;
        } //switch
      } //try
      catch (UriFormatException) { } //catch
      catch (Exception ex) { DebugMessages.WriteException(ex); } //catch
      return false;
    } //pca

    protected void HandleMagnetRequest(Uri u)
    {
      DebugMessages.WriteFormat("Handling Magnet Request {0}", u);
      Hashtable ht = WebHelpers.ParseGetParams(u.Query);
      string val = (string)ZALDETOR.Stuff.HashTableFind(ht, "kt", null);
      if (val != null)
        this.PageSearches.Search(val);
      //urn search
      val = (string)ZALDETOR.Stuff.HashTableFind(ht, "xt", null);
      if (val != null)
      {
        string dn = (string)ZALDETOR.Stuff.HashTableFind(ht, "dn", val);
        this.PageSearches.SearchUrn(val,dn);
      } //if urn search
    } //fn

    protected void InitializeConfiguration()
    {
      Starter.SplashScreen.LoadMessage = "App::InitializeConfiguration";
      Hashtable ht = new Hashtable(10);
      ht.Add("serventManager", this.serventManager);
      ht.Add("serventDownloads", this.serventDownloads);
      ht.Add("serventWebserver", this.serventWebserver);
      ht.Add("serventGnutella", this.serventGnutella);
      ht.Add("gui", this);

      byte[] buf = (byte[])rGeneral.GetObject("settings.xml");
      string s = QUANEVIK.ZALDETOR.Raw.Buf2String(buf, null);
      s = QUANEVIK.ZALDETOR.Stuff.StringStartingWith(s, "<?xml ", s);
      this.config = new Configuration(ZALDETOR.Stuff.ConcatPaths(Environment.CurrentDirectory, String.Format("{0}.xml", App.AppKey)), s, ht, true);
      this.config.Key = this.EncryptionKey;
      this.config.IV = this.EncryptionIV;
      this.config.Load(null);
    } //fn

    protected void InitializeServent()
    {
      Starter.SplashScreen.LoadMessage = "App::InitializeServent";
      ServentBase.VendorCode_s = this.rGeneral.GetString("VendorCode");
      ServentBase.ProductVer_p = new Version(Application.ProductVersion);
      this.serventManager = new ServentManager(null, null);
      this.serventManager.UserAgent = this.UserAgent;
      this.serventManager.Auth = this.Auth;
      this.serventWebserver = new ServentWebserver(this.serventManager, this.serventManager.stats);
      this.serventDownloads = new ServentDownloads(this.serventManager, this.serventManager.stats);
      this.serventGnutella = new ServentGnutella(this.serventManager, this.serventWebserver, this.serventDownloads, this.serventManager.stats, null);
      this.serventManager.servents.Add(this.serventWebserver);
      this.serventManager.servents.Add(this.serventDownloads);
      this.serventManager.servents.Add(this.serventGnutella);
      //lets add the shared folders
      foreach(string s in SharedDirectories.Load())
        this.serventManager.fs.AddDirectory(s,true);
    } //fn

    protected void InitializeStatusBar()
    {
      Starter.SplashScreen.LoadMessage = "App::InitializeStatusBar";
    } //fn

    protected void ViewClicked(Object sender, System.EventArgs e)
    {
      //the Start button's merged menu hands over copies of the items (under Mono plain MenuItems without the Tag): the page is found by its title
      MenuItem mi = (MenuItem)sender;
      foreach (ZALDETOR.Forms.XButton b in this.PageButtons)
        if (b.Text == mi.Text)
          this.page_Click(b, e);
    } //vc

    private TitleControl titleControl;

    //kept apart from Control.Visible, which is false until the window shows (the settings take their defaults before that)
    public Boolean PageSelectionBarVisible { get { return this.PageSelectionBarVisible_p; } set { this.PageSelectionBarVisible_p = value; if (value) this.panelControlBar.Show(); else this.panelControlBar.Hide(); } }
    public Boolean StatusBarVisible { get { return this.StatusBarVisible_p; } set { this.StatusBarVisible_p = value; if (value) this.statusBar.Show(); else this.statusBar.Hide(); } }
    private Boolean PageSelectionBarVisible_p = true, StatusBarVisible_p = true;
    protected void ShowPageSelectionBarClicked(Object sender, System.EventArgs e)
    {
      this.PageSelectionBarVisible = !this.PageSelectionBarVisible;
      this.Save();
    } //spsbcl

    protected void ShowStatusBarClicked(Object sender, System.EventArgs e)
    {
      this.StatusBarVisible = !this.StatusBarVisible;
      this.Save();
    } //sstbcl

    private MenuItem[] GetPageSelectionMenuItems()
    {
      ArrayList al = new ArrayList();
      foreach (QUANEVIK.ZALDETOR.Forms.XButton b in this.PageButtons)
      {
        if (!((TabPageBase)b.Tag).PageHidden)
        {
          QUANEVIK.ZALDETOR.Forms.MenuItem2 mi = new QUANEVIK.ZALDETOR.Forms.MenuItem2(b.Text);
          mi.Click += new System.EventHandler(this.ViewClicked);
          mi.Tag = b;
          mi.Image = b.Image;
          mi.Checked = b.Tag == this.ActivePage;
          al.Add(mi);
        } //if
      } //foreach
      return (MenuItem[])al.ToArray(typeof(System.Windows.Forms.MenuItem));
    } //fn

    public bool RunAtWindowsStartup { get { return QUANEVIK.ZALDETOR.Stuff.RunAtWindowsStartup_get(App.AppKey, rRunAtWindowsStartup); } set { QUANEVIK.ZALDETOR.Stuff.RunAtWindowsStartup_set(App.AppKey, Application.ExecutablePath + " /m", value); } }
    private void menuItemView_Popup(object sender, System.EventArgs e)
    {
      this.menuItemView.MenuItems.Clear();
      this.menuItemView.MenuItems.AddRange(this.GetPageSelectionMenuItems());
      this.menuItemView.MenuItems.Add(new QUANEVIK.ZALDETOR.Forms.MenuItem2("-"));
      QUANEVIK.ZALDETOR.Forms.MenuItem2 mi = new QUANEVIK.ZALDETOR.Forms.MenuItem2("Show page selection bar");
      mi.Click += new EventHandler(this.ShowPageSelectionBarClicked);
      mi.Checked = PageSelectionBarVisible;
      this.menuItemView.MenuItems.Add(mi);
      mi = new QUANEVIK.ZALDETOR.Forms.MenuItem2("Show status bar");
      mi.Click += new EventHandler(this.ShowStatusBarClicked);
      mi.Checked = StatusBarVisible;
      this.menuItemView.MenuItems.Add(mi);
    } //fn

    private void InitializeMenuBar()
    {
      xButtonMenu.MakeTransparent();

      System.Drawing.Bitmap bm = new Bitmap(this.xButtonMenu.Height, this.xButtonMenu.Height);
      bm.MakeTransparent(SystemColors.InactiveCaption);
      System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bm);
      int ThicknessBar = 6;
      g.FillRectangle(SystemBrushes.InactiveCaption, new Rectangle(new Point(0, 0), bm.Size));
      g.FillEllipse(ZALDETOR.Forms.GUIStuff.Brushes.SolidFromColor(SystemColors.InactiveCaptionText), (bm.Width - ThicknessBar) / 2, 0, ThicknessBar, bm.Height);
      g.FillEllipse(ZALDETOR.Forms.GUIStuff.Brushes.SolidFromColor(SystemColors.InactiveCaptionText), 0, (bm.Height - ThicknessBar) / 2, bm.Width, ThicknessBar);
      this.xButtonMenu.Image = bm;
      this.xButtonMenu.ForeColor = System.Drawing.SystemColors.InactiveCaptionText;
      this.xButtonMenu.Font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold | FontStyle.Italic);
      this.xButtonMenu.Text = "Start";

      menuItemOptions.Image = Images.Properties;
      menuItemFeedback.Image = Images.Mail;
      menuItemTell.Image = Images.Mail;
      this.Menu = null;
    } //fn

    private void InitializeNotifyIcon()
    {
      Starter.SplashScreen.LoadMessage = "App::InitializeNotifyIcon";
      this.notifyIcon.Text = this.Text;

      MenuItem menuAbout = new MenuItem();
      menuAbout.Index = 0;
      menuAbout.Text = String.Format("&About {0}", AppTitle);
      menuAbout.Click += new System.EventHandler(this.menuItemAbout_Click);

      MenuItem menuOptions = new MenuItem();
      menuOptions.Index = 1;
      menuOptions.Text = String.Format("{0} &Options", AppTitle);
      menuOptions.Click += new System.EventHandler(this.menuItemOptions_Click);

      MenuItem menuDash = new MenuItem();
      menuDash.Index = 2;
      menuDash.Text = "-";

      MenuItem menuRestore = new MenuItem();
      menuRestore.Index = 3;
      menuRestore.Text = String.Format("&Restore {0}", AppTitle);
      menuRestore.Click += new System.EventHandler(this.notifyIcon_DoubleClick);

      MenuItem menuExit = new MenuItem();
      menuExit.Index = 4;
      menuExit.Text = String.Format("E&xit {0}", AppTitle);
      menuExit.Click += new System.EventHandler(this.menuItemExitFromContext_Click);

      MenuItem t = new MenuItem();
      t.MenuItems.AddRange(new MenuItem[] { menuAbout, menuOptions, menuDash, menuRestore, menuExit });

      this.notifyIcon.ContextMenu = new ContextMenu();
      this.notifyIcon.ContextMenu.MergeMenu(t);
      this.notifyIcon.Visible = true;
    } //fn
    #endregion Initialization

    #region Destruction
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (this.components != null)
        {
          this.components.Dispose();
        }
      }
      base.Dispose(disposing);
    }
    #endregion Destruction

    #region Designer

    private System.ComponentModel.IContainer components;

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(App));
      this.mainMenu = new System.Windows.Forms.MainMenu();
      this.menuItemFile = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemOptions = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItem4 = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemExit = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemView = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItem1 = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemHelp = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemEULA = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemFeedback = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemTell = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItem9 = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.menuItemAbout = new QUANEVIK.ZALDETOR.Forms.MenuItem2();
      this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
      this.panelPage = new System.Windows.Forms.Panel();
      this.statusBar = new System.Windows.Forms.StatusBar();
      this.panelState = new System.Windows.Forms.StatusBarPanel();
      this.panelType = new System.Windows.Forms.StatusBarPanel();
      this.panelRate = new System.Windows.Forms.StatusBarPanel();
      this.controlBar = new QUANEVIK.ZALDETOR.Forms.ControlBar();
      this.searchbar = new QUANEVIK.Swapper.Searchbar();
      this.panelControlBar = new System.Windows.Forms.Panel();
      this.panelTop = new System.Windows.Forms.Panel();
      this.xButtonMenu = new QUANEVIK.ZALDETOR.Forms.XButton();
      this.titleControl = new QUANEVIK.Swapper.TitleControl();
      ((System.ComponentModel.ISupportInitialize)(this.panelState)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.panelType)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.panelRate)).BeginInit();
      this.panelControlBar.SuspendLayout();
      this.panelTop.SuspendLayout();
      this.SuspendLayout();
      // 
      // mainMenu
      // 
      this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemFile,
            this.menuItemView,
            this.menuItemHelp});
      // 
      // menuItemFile
      // 
      this.menuItemFile.Index = 0;
      this.menuItemFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemOptions,
            this.menuItem4,
            this.menuItemExit});
      this.menuItemFile.OwnerDraw = true;
      this.menuItemFile.Text = "&File";
      // 
      // menuItemOptions
      // 
      this.menuItemOptions.Index = 0;
      this.menuItemOptions.OwnerDraw = true;
      this.menuItemOptions.Text = "&Options";
      this.menuItemOptions.Click += new System.EventHandler(this.menuItemOptions_Click);
      // 
      // menuItem4
      // 
      this.menuItem4.Index = 1;
      this.menuItem4.OwnerDraw = true;
      this.menuItem4.Text = "-";
      // 
      // menuItemExit
      // 
      this.menuItemExit.Index = 2;
      this.menuItemExit.OwnerDraw = true;
      this.menuItemExit.Text = "E&xit";
      this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
      // 
      // menuItemView
      // 
      this.menuItemView.Index = 1;
      this.menuItemView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1});
      this.menuItemView.OwnerDraw = true;
      this.menuItemView.Text = "&View";
      this.menuItemView.Popup += new System.EventHandler(this.menuItemView_Popup);
      // 
      // menuItem1
      // 
      this.menuItem1.Index = 0;
      this.menuItem1.OwnerDraw = true;
      this.menuItem1.Text = "-";
      // 
      // menuItemHelp
      // 
      this.menuItemHelp.Index = 2;
      this.menuItemHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemEULA,
            this.menuItemFeedback,
            this.menuItemTell,
            this.menuItem9,
            this.menuItemAbout});
      this.menuItemHelp.OwnerDraw = true;
      this.menuItemHelp.Text = "&Help";
      // 
      // menuItemEULA
      // 
      this.menuItemEULA.Index = 0;
      this.menuItemEULA.OwnerDraw = true;
      this.menuItemEULA.Text = "&End User License Agreement";
      this.menuItemEULA.Click += new System.EventHandler(this.menuItemEULA_Click);
      // 
      // menuItemFeedback
      // 
      this.menuItemFeedback.Index = 1;
      this.menuItemFeedback.OwnerDraw = true;
      this.menuItemFeedback.Text = "Send &Feedback";
      this.menuItemFeedback.Click += new System.EventHandler(this.menuItemFeedback_Click);
      // 
      // menuItemTell
      // 
      this.menuItemTell.Index = 2;
      this.menuItemTell.OwnerDraw = true;
      this.menuItemTell.Text = "&Tell a Friend";
      this.menuItemTell.Click += new System.EventHandler(this.menuItem2_Click);
      // 
      // menuItem9
      // 
      this.menuItem9.Index = 3;
      this.menuItem9.OwnerDraw = true;
      this.menuItem9.Text = "-";
      // 
      // menuItemAbout
      // 
      this.menuItemAbout.Index = 4;
      this.menuItemAbout.OwnerDraw = true;
      this.menuItemAbout.Text = "&About";
      this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
      // 
      // notifyIcon
      // 
      this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
      this.notifyIcon.Text = "notifyIcon1";
      this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
      // 
      // panelPage
      // 
      this.panelPage.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panelPage.DockPadding.Bottom = 8;
      this.panelPage.DockPadding.Left = 8;
      this.panelPage.DockPadding.Right = 8;
      this.panelPage.Location = new System.Drawing.Point(160, 80);
      this.panelPage.Name = "panelPage";
      this.panelPage.Size = new System.Drawing.Size(672, 337);
      this.panelPage.TabIndex = 3;
      // 
      // statusBar
      // 
      this.statusBar.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.statusBar.Location = new System.Drawing.Point(0, 417);
      this.statusBar.Name = "statusBar";
      this.statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.panelState,
            this.panelType,
            this.panelRate});
      this.statusBar.ShowPanels = true;
      this.statusBar.Size = new System.Drawing.Size(832, 32);
      this.statusBar.TabIndex = 0;
      this.statusBar.Text = "statusBar1";
      // 
      // panelState
      // 
      this.panelState.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
      this.panelState.Text = "State:";
      this.panelState.Width = 272;
      // 
      // panelType
      // 
      this.panelType.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
      this.panelType.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
      this.panelType.Text = "Types:";
      this.panelType.Width = 272;
      // 
      // panelRate
      // 
      this.panelRate.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
      this.panelRate.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
      this.panelRate.Text = "Rate:";
      this.panelRate.Width = 272;
      // 
      // controlBar
      // 
      this.controlBar.Dock = System.Windows.Forms.DockStyle.Fill;
      this.controlBar.Location = new System.Drawing.Point(8, 0);
      this.controlBar.Name = "controlBar";
      this.controlBar.Size = new System.Drawing.Size(152, 367);
      this.controlBar.TabIndex = 6;
      // 
      // searchbar
      // 
      this.searchbar.Dock = System.Windows.Forms.DockStyle.Fill;
      this.searchbar.Location = new System.Drawing.Point(8, 8);
      this.searchbar.Name = "searchbar";
      this.searchbar.Size = new System.Drawing.Size(816, 26);
      this.searchbar.TabIndex = 7;
      this.searchbar.SizeChanged += new System.EventHandler(this.searchbar_SizeChanged);
      // 
      // panelControlBar
      // 
      this.panelControlBar.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.controlBar});
      this.panelControlBar.Dock = System.Windows.Forms.DockStyle.Left;
      this.panelControlBar.DockPadding.Bottom = 8;
      this.panelControlBar.DockPadding.Left = 8;
      this.panelControlBar.Location = new System.Drawing.Point(0, 42);
      this.panelControlBar.Name = "panelControlBar";
      this.panelControlBar.Size = new System.Drawing.Size(160, 375);
      this.panelControlBar.TabIndex = 8;
      // 
      // panelTop
      // 
      this.panelTop.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.xButtonMenu,
            this.searchbar});
      this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelTop.DockPadding.All = 8;
      this.panelTop.Name = "panelTop";
      this.panelTop.Size = new System.Drawing.Size(832, 42);
      this.panelTop.TabIndex = 9;
      // 
      // xButtonMenu
      // 
      this.xButtonMenu.BackColor = System.Drawing.SystemColors.ActiveCaption;
      this.xButtonMenu.Cursor = System.Windows.Forms.Cursors.Hand;
      this.xButtonMenu.Dock = System.Windows.Forms.DockStyle.Left;
      this.xButtonMenu.ForeColor = System.Drawing.SystemColors.ControlText;
      this.xButtonMenu.Image = null;
      this.xButtonMenu.ImageM = null;
      this.xButtonMenu.ImageP = null;
      this.xButtonMenu.ImagePM = null;
      this.xButtonMenu.Location = new System.Drawing.Point(8, 8);
      this.xButtonMenu.Name = "xButtonMenu";
      this.xButtonMenu.Pressed = false;
      this.xButtonMenu.Size = new System.Drawing.Size(40, 26);
      this.xButtonMenu.TabIndex = 8;
      this.xButtonMenu.ToolTipText = null;
      this.xButtonMenu.MouseDown += new System.Windows.Forms.MouseEventHandler(this.xButtonMenu_MouseDown);
      // 
      // titleControl
      // 
      this.titleControl.Dock = System.Windows.Forms.DockStyle.Top;
      this.titleControl.DockPadding.Bottom = 8;
      this.titleControl.DockPadding.Left = 8;
      this.titleControl.DockPadding.Right = 8;
      this.titleControl.Image = null;
      this.titleControl.Location = new System.Drawing.Point(160, 42);
      this.titleControl.Name = "titleControl";
      this.titleControl.Size = new System.Drawing.Size(672, 38);
      this.titleControl.TabIndex = 10;
      this.titleControl.Title = "label1";
      // 
      // App
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.BackColor = System.Drawing.SystemColors.InactiveCaption;
      this.ClientSize = new System.Drawing.Size(832, 449);
      this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.panelPage,
            this.titleControl,
            this.panelControlBar,
            this.panelTop,
            this.statusBar});
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Menu = this.mainMenu;
      this.Name = "App";
      this.Text = "App";
      this.Load += new System.EventHandler(this.App_Load);
      ((System.ComponentModel.ISupportInitialize)(this.panelState)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.panelType)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.panelRate)).EndInit();
      this.panelControlBar.ResumeLayout(false);
      this.panelTop.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion Designer

    #region Utility
    public void menuItemOptions_Click(object sender, System.EventArgs e)
    {
      QUANEVIK.Swapper.ConfigPage.Create(this, "Options", config, this.SettingsViewPermissionsString, true);
    } //fn

    private void menuItemExitFromContext_Click(object sender, System.EventArgs e)
    {
      this.Quit();
    } //mix_click

    private void menuItemExit_Click(object sender, System.EventArgs e)
    {
      this.BeginInvoke(new QUANEVIK.ZALDETOR.Stuff.DelegateParams0(this.Hide));
    } //fn

    public String EULAHTML
    {
      get
      {
        if (null == EULAHTML_p)
        {
          byte[] buf = (byte[])rGeneral.GetObject("eula.html");
          string s = QUANEVIK.ZALDETOR.Raw.Buf2String(buf, null);
          this.EULAHTML_p = QUANEVIK.ZALDETOR.Stuff.StringStartingWith(s, "<", s);
        } //if
        return this.EULAHTML_p;
      } //get
    } //PROP EULA
    private string EULAHTML_p = null;

    private void menuItemEULA_Click(object sender, System.EventArgs e)
    {
      QUANEVIK.Swapper.BrowserPopup.Create(this, "End User License Agreement", this.EULAHTML);
    } //fn

    private void menuItemFeedback_Click(object sender, System.EventArgs e)
    {
      QUANEVIK.Swapper.SendFeedback f = new SendFeedback();
      f.ShowDialog(this);
    } //fn

    public void menuItemAbout_Click(object sender, System.EventArgs e)
    {
      string ver, buildtype;
#if DEBUG
      buildtype = "Debug";
#else //debug
      buildtype = "Release";
#endif //debug
      ver = String.Format("{0} ~ Build Type: {1}", Application.ProductVersion, buildtype);
      byte[] buf = (byte[])rGeneral.GetObject("about.html");
      string s = QUANEVIK.ZALDETOR.Raw.Buf2String(buf, null);
      s = QUANEVIK.ZALDETOR.Stuff.StringStartingWith(s, "<", s);
      s = s.Replace("#VERSION#", ver);
      s = s.Replace("#DOTNET#", Environment.Version.ToString());
      s = s.Replace("#OS#", Environment.OSVersion.ToString());
      QUANEVIK.Swapper.BrowserPopup.Create(this, String.Format("About {0}", App.AppName), s);
    } //fn

    private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
    {
      this.RestoreFromTray();
    } //fn

    #region Quitting
    public void Quit()
    {
      ThreadPool.QueueUserWorkItem(new WaitCallback(Quit2));
    } //q

    int Quitting = 0;
    private void Quit2(object sender)
    {
      if (1 != Interlocked.Increment(ref Quitting))
        return;
      DebugMessages.WriteLine("Quitting Swapper vvvvvvvvvvvvvvvvvv");
      try
      {
        try { Starter.SplashScreen.Close(); } catch (Exception) { }
        if (this.config != null)
          this.Save();
        if (this.serventDownloads != null)
          this.serventDownloads.Save(true);
        if (serventManager != null)
          this.serventManager.AppExit();
        if (this.notifyIcon != null) //on the UI thread: Mono's tray removal waits for a window message only that thread gets
          this.Invoke(new QUANEVIK.ZALDETOR.Stuff.DelegateParams0(this.notifyIcon.Dispose));
      } //try
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      } //catch
      DebugMessages.WriteLine("Quitting Swapper ^^^^^^^^^^^^^^^^^^");
      DebugMessages.log = null;
      try { Process.GetCurrentProcess().Kill(); }
      catch (Exception) { }
    } //fn
    #endregion Quitting

    #region Restore from tray
    System.Text.RegularExpressions.Regex rRunAtWindowsStartup = null;

    private bool WndProcTrace = false;
    int WndProcExceptions = 0;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct POINT
    {
      public int x;
      public int y;
    } //strc
    //See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/windowing/windows/windowreference/windowmessages/wm_getminmaxinfo.asp
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct MINMAXINFO
    {
      public POINT ptReserved;
      public POINT ptMaxSize;
      public POINT ptMaxPosition;
      public POINT ptMinTrackSize;
      public POINT ptMaxTrackSize;
    } //strc

    private QUANEVIK.ZALDETOR.DbgMutex mDC = null;
    private void RestoreFromTray()
    {
      if (!this.mDC.WaitOne(0, false))
        return;
      DebugMessages.WriteLine("RestoreFromTray vvvvvvvvvvvvvvvvvvvvvvvvv");
      WndProcTrace = true;
      try
      {
        DebugMessages.WriteLine("DC aaaaaaaaaaaaaaa");
        this.Show();
        if (this.WindowState != FormWindowState.Normal)
        {
          DebugMessages.WriteLine("DC BBBBBBBBBBBBBBB");
          this.WindowState = FormWindowState.Normal;
          DebugMessages.WriteLine("DC CCCCCCCCCCCCCCC");
        } //if
        DebugMessages.WriteLine("DC FFFFFFFFFFFFFFF");
        this.Activate();
        DebugMessages.WriteLine("DC ggggggggggggggg");
        if ((this.Location.Y <= -32000) || (this.Location.X <= -32000))
        {
          this.Location = new System.Drawing.Point(10, 10);
          this.Size = new System.Drawing.Size(800, 600);
        } //if
      } //try
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      } //catch
      WndProcTrace = false;
      this.mDC.ReleaseMutex();
      DebugMessages.WriteLine("RestoreFromTray ^^^^^^^^^^^^^^^^^^^^^^^^^");
    } //fn
    #endregion Restore from tray

    public bool RunWizard()
    {
      this.PageTrace.GUIPaused = true;
      this.PageTrace.PageHidden = true;
      this.PageDebug.PageHidden = true;
      this.PageMonitor.PageHidden = true;
      this.PageHosts.PageHidden = true;
      this.PageStats.PageHidden = true;

      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        this.RunAtWindowsStartup = true;

      this.Save();
      System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(Register));
      return true;
    } //fn

    void Register(object state)
    {
      try
      {
        QUANEVIK.ZALDETOR.com.callelix.www.Smtp smtp = new QUANEVIK.ZALDETOR.com.callelix.www.Smtp();
        QUANEVIK.ZALDETOR.com.callelix.www.Message msg = new QUANEVIK.ZALDETOR.com.callelix.www.Message();
        msg.Subject = String.Format("REGISTER: {0}", this.UserAgent);
        msg.Body = QUANEVIK.ZALDETOR.DebugMessages.AppInfo();
        msg.To = this.rGeneral.GetString("SmtpRegistrationTo");
        msg.From = msg.To;
        smtp.SendMessage(msg);
      } //try
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      } //catch
    } //register

    protected void BackgroundTaskExit(object sender, QUANEVIK.ZALDETOR.Forms.PageManager.BackgroundTaskEventArgs e)
    {
      this.RunStatusbar();
      if (0 == (e.BackgroundTaskCalls % 10))
      {
        if (null != this.rm)
          this.rm.Go();
        System.GC.Collect();
      }
      if (0 == (e.BackgroundTaskCalls % 30))
        ZALDETOR.MemoryManagement.Collect();
      if (this.AppLoaded) //the pages and the window the arguments go to exist from then on
        ProcessCommandLineArgsFromRegistry();
    } //fn

    protected void RunStatusbar()
    {
      try
      {
        if (!this.StatusBarVisible)
          return;
        int Now = Environment.TickCount;
        //update the status bar
        QUANEVIK.ZALDETOR.Stats hStates = new QUANEVIK.ZALDETOR.Stats(null), hTypes = new QUANEVIK.ZALDETOR.Stats(null);
        foreach (Connection c in this.serventManager.GetConnections(null))
        {
          Connection.State s = c.state;
          if (Connection.State.Finished != s)
          {
            hStates.Increment(c.state, 1, Now);
            hTypes.Increment(c.type, 1, Now);
          } //if
        } //foreach
        {
          System.Text.StringBuilder sb = new System.Text.StringBuilder();
          sb.Append("States: "); foreach (DictionaryEntry de in hStates) { ZALDETOR.Stats.Stat st = (ZALDETOR.Stats.Stat)de.Value; sb.AppendFormat("{0}:{1} ", de.Key, st.Val); }
          this.panelState.Text = sb.ToString();
          sb = new System.Text.StringBuilder();
          sb.Append("Types: "); foreach (DictionaryEntry de in hTypes) { ZALDETOR.Stats.Stat st = (ZALDETOR.Stats.Stat)de.Value; sb.AppendFormat("{0}:{1} ", de.Key, st.Val); }
          this.panelType.Text = sb.ToString();
          this.panelRate.Text = String.Format("Bandwidth: R: {0} W: {1}     ", ZALDETOR.Format.BytesPerSecond(SocketSleeve.Vs.datarateRead.Rate), ZALDETOR.Format.BytesPerSecond(SocketSleeve.Vs.datarateWrite.Rate));
        }
      }
      catch (Exception)
      {
      }
    } //fn

    public void PlayFiles(IList Filenames)
    {
      if ((null == Filenames) || (0 == Filenames.Count))
        return;
      foreach (String s in Filenames)
      {
        try
        {
          QUANEVIK.ZALDETOR.Shell.Execute(null, s, null, new System.IO.FileInfo(s).DirectoryName, QUANEVIK.ZALDETOR.Shell.ShowCommand.SW_NORMAL);
        } //try
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        } //catch
      } //foreach
    } //play

    private void xButtonMenu_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      ContextMenu cm = new ContextMenu();
      this.menuItemView_Popup(sender, e);
      cm.MergeMenu(this.mainMenu);
      cm.Show(this.xButtonMenu, new Point(e.X, e.Y));
    } //fn

    private void searchbar_SizeChanged(object sender, EventArgs e)
    {
      int h = this.searchbar.Height + this.panelTop.DockPadding.Top + this.panelTop.DockPadding.Bottom;
      if (this.panelTop.Height != h)
        this.panelTop.Height = h;
    } //fn

    private void menuItem2_Click(object sender, System.EventArgs e)
    {
      QUANEVIK.Swapper.TellAFriend taf = new TellAFriend();
      taf.ShowDialog(this);
    } //fn

    #endregion Utility

    #region Authentication
    public readonly AuthenticationServices2 Auth = new AuthenticationServices2();
    public class AuthenticationServices2 : QUANEVIK.ZALDETOR.AuthenticationServices
    {
      public Boolean LocalAuthentication { get { return LocalAuthentication_p; } set { this.LocalAuthentication_p = value; services_p = null; } }
      public String LocalRealm { get { return LocalRealm_p; } set { this.LocalRealm_p = value; services_p = null; } }
      public String LocalUser = "", LocalPass = "";

      private Boolean LocalAuthentication_p = false;
      private String LocalRealm_p = "";

      public AuthenticationServices2()
      {
      } //ctor

      private QUANEVIK.ZALDETOR.AuthenticationServices.Service[] services_p = null; 
      public override QUANEVIK.ZALDETOR.AuthenticationServices.Service[] GetServices(Object context)
      {
        if (null == this.services_p)
        {
          if (this.LocalAuthentication)
          {
            QUANEVIK.ZALDETOR.AuthenticationServices.Service s = new QUANEVIK.ZALDETOR.AuthenticationServices.Service();
            s.Realm = this.LocalRealm;
            s.BasicAllowed = true;
            this.services_p = new QUANEVIK.ZALDETOR.AuthenticationServices.Service[] { s };
          } //if
          else
            this.services_p = new QUANEVIK.ZALDETOR.AuthenticationServices.Service[] { };
        } //if
        return this.services_p;
      } //services

      public override bool ValidateUserPass(QUANEVIK.ZALDETOR.AuthenticationServices.Service service, string User, string Pass, string uri)
      {
        return this.LocalAuthentication && ((User == this.LocalUser) && (Pass == this.LocalPass));
      } //validate

      protected override void Go(QUANEVIK.ZALDETOR.AuthenticationServices.AuthAsyncResult aar)
      {
        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(Go2), aar);
      } //go
      private void Go2(object state)
      {
        QUANEVIK.ZALDETOR.AuthenticationServices.AuthAsyncResult aar = (QUANEVIK.ZALDETOR.AuthenticationServices.AuthAsyncResult)state;
        System.Uri u = new Uri(aar.uri);
        QUANEVIK.ZALDETOR.Forms.UserPass.Result r = QUANEVIK.ZALDETOR.Forms.UserPass.Go(App.Instance(),
              String.Format("connect to {0}", u.Host),
              aar.realm,
              u.Host,
              aar.realm);
        if (null == r)
          aar.result = null;
        else
        {
          aar.result = new QUANEVIK.ZALDETOR.AuthenticationServices.Credentials();
          aar.result.User = r.User;
          aar.result.Pass = r.Pass;
        } //if
        aar.Complete(false);
      } //go
    } //class
    #endregion Authentication
  } //class
} //ns
