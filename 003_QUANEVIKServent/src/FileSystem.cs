/*
 * Keeps an index of shared local files and answers lookups and queries against it. AddDirectory
 * watches a folder and queues it, and the background thread started by Run drains that queue into
 * a pending table (htItemsByLFID). That thread pairs each pending item with a saved transfer
 * record in TInfoPath, or creates a new one. It then maps the item's file fields, filename words
 * and metadata into the Engine and files the item in htIdObjectMap by ID. Engine.Select returns
 * IDs, which the Find* methods and Match turn back into items through htIdObjectMap, keeping only
 * items that are ready. A URN-to-path cache persisted as XML and a route table rebuilt lazily from
 * the indexed filename words are kept alongside, with rwl guarding the pending table and the
 * watched-folder list during changes.
 */
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.MetaBase;
using QUANEVIK.Servent.Extensions;
using QUANEVIK.Servent.MetaDataStuff;
using QUANEVIK.Servent.TransferStuff;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;

namespace QUANEVIK.Servent
{
  public class FileSystem : IFieldApplicatorListGetter
  {
    /// <summary>
    /// Folder that holds completed transfer records; set through TInfoPath so the folder exists
    /// before it is used.
    /// </summary>
    private static string TInfoPath_p = null;
    /// <summary>
    /// Writer lock taken when the pending table changes, when items are removed and when watched
    /// folders are dropped; reader lock taken while scanning watched folders and building the route
    /// table.
    /// </summary>
    protected ReaderWriterLock rwl = new ReaderWriterLock();
    private int NumSharedFiles_p = 0;
    private long NumSharedBytes_p = 0;
    protected readonly Engine MBE;
    protected readonly ExtensionFilter efIndexed;
    private string PathPartials_p = null;
    private string PathComplete_p = null;
    /// <summary>
    /// Items found on disk but not yet mapped, keyed by LocalFileID; its count is LeftToBeIndexed,
    /// and Walk removes each entry once handled.
    /// </summary>
    private Hashtable htItemsByLFID = new Hashtable();
    /// <summary>
    /// Pairs of (folder path, recurse flag) queued by AddDirectory and consumed once each by Walk.
    /// </summary>
    private Queue qDirs = new Queue();
    /// <summary>
    /// Folder path to its FileSystemWatcher, or to null when no watcher could be made; its keys
    /// decide whether an item is still shared.
    /// </summary>
    private Hashtable watchedDirectories = new Hashtable();
    public SimpleEvent contentsChangedEvent = new SimpleEvent();
    protected readonly string UrnFilenameCacheFilename;
    /// <summary>
    /// URN to full path, loaded from UrnFilenameCacheFilename at construction, filled by MapItem
    /// and pruned by RemoveItem; every access locks on the collection itself.
    /// </summary>
    internal readonly NameValueCollection nvcUrnFilnameCache;
    /// <summary>
    /// Mapped items keyed by ID. Removed items stay here marked dead, so readers filter on IsDead
    /// or IsReady.
    /// </summary>
    protected Hashtable htIdObjectMap;
    private EventHandler itemsChangedHandler;
    /// <summary>
    /// Tick count of the last batched notification from WalkChangesNotification, used for its 60
    /// second rule.
    /// </summary>
    private int tcWalkFireLast;
    private Thread tWalk;
    private RouteTable CurrentRouteTable_p;
    /// <summary>
    /// Non-blocking gate that lets only one thread rebuild the route table at a time.
    /// </summary>
    private DbgMutex mCRT;
    protected bool CurrentRouteTableStale;
    protected int CurrentRouteTableTicks;
    /// <summary>
    /// Counts items that Match dropped because they were not ready; it is only ever incremented.
    /// </summary>
    private int RemovedNotReady;
    private static readonly FileSystem.IItem[] emptyItemList;
    private FileSystem.IItem[] emptyMatchList;

    /// <summary>
    /// Defaults TInfoPath to Transfers/Complete under the working directory; the property setter
    /// creates that folder.
    /// </summary>
    static FileSystem()
    {
      FileSystem.emptyItemList = new FileSystem.IItem[0];
      FileSystem.TInfoPath = string.Format("{0}{1}Transfers{1}Complete", Environment.CurrentDirectory, Path.DirectorySeparatorChar);
    }

    public static string TInfoPath
    {
      get
      {
        return FileSystem.TInfoPath_p;
      }
      set
      {
        // If the folder cannot be created, the exception is logged and the previous path is kept.
        try
        {
          Directory.CreateDirectory(value);
          FileSystem.TInfoPath_p = value;
        }
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        }
      }
    }

    public int LeftToBeIndexed
    {
      get
      {
        return this.htItemsByLFID.Count;
      }
    }

    public string[] WatchedDirectories
    {
      get
      {
        // Returns a snapshot copy of the watched paths, so callers may hold it while folders are
        // added or removed.
        return (string[]) new ArrayList(this.watchedDirectories.Keys).ToArray(typeof (string));
      }
    }

    public int NumSharedFiles
    {
      get
      {
        return this.NumSharedFiles_p;
      }
    }

    public long NumSharedBytes
    {
      get
      {
        return this.NumSharedBytes_p;
      }
    }

    /// <summary>
    /// Notifies the ItemsChanged handlers and contentsChangedEvent; this overload passes null as
    /// the change set.
    /// </summary>
    public void FireContentsChangedEvent()
    {
      Stuff.InvokeEvent(this.itemsChangedHandler, this, null, false);
      this.contentsChangedEvent.NotifySimpleEvent(this, null);
    }

    /// <summary>
    /// An empty change set raises nothing. Otherwise ItemsChanged handlers still receive null, and
    /// only contentsChangedEvent receives the collection.
    /// </summary>
    public void FireContentsChangedEvent(ICollection changes)
    {
      if (changes.Count <= 0)
        return;
      Stuff.InvokeEvent(this.itemsChangedHandler, this, null, false);
      this.contentsChangedEvent.NotifySimpleEvent(this, changes);
    }

    public string PathPartials
    {
      get
      {
        return this.PathPartials_p;
      }
      set
      {
        Stuff.SetPathVariable(ref this.PathPartials_p, value, false);
      }
    }

    public string PathComplete
    {
      get
      {
        return this.PathComplete_p;
      }
      set
      {
        Stuff.SetPathVariable(ref this.PathComplete_p, value, false);
      }
    }

    /// <summary>
    /// Loads the URN cache and builds the extension filter from Vs.IndexedExtensions split on ';'.
    /// Paths go through the property setters so Stuff.SetPathVariable handles them. No folders are
    /// created and no thread is started until Run.
    /// </summary>
    public FileSystem(Engine MBE, string PathPartials, string PathComplete)
    {
      this.UrnFilenameCacheFilename = Stuff.ConcatPaths(Environment.CurrentDirectory, "UrnFilenameCache.xml");
      this.nvcUrnFilnameCache = Stuff.NameValueCollectionLoad(this.UrnFilenameCacheFilename);
      this.htIdObjectMap = new Hashtable();
      this.tcWalkFireLast = Environment.TickCount;
      this.CurrentRouteTable_p = null;
      this.mCRT = new DbgMutex();
      this.CurrentRouteTableStale = false;
      this.CurrentRouteTableTicks = 0;
      this.RemovedNotReady = 0;
      this.emptyMatchList = new FileSystem.IItem[0];
      this.MBE = MBE;
      this.efIndexed = new ExtensionFilter();
      this.efIndexed.AddRange(FileSystem.Vs.IndexedExtensions.Split(new char[1]
      {
        ';'
      }));
      this.PathComplete = PathComplete;
      this.PathPartials = PathPartials;
    }

    /// <summary>
    /// Writes the URN cache file only when nothing is pending, so a half-built index never replaces
    /// it. The saved set is rebuilt from live indexed items, not copied from nvcUrnFilnameCache. If
    /// two items share a URN, the one enumerated last wins.
    /// </summary>
    public void Save()
    {
      if (this.LeftToBeIndexed != 0)
        return;
      NameValueCollection col = new NameValueCollection();
      foreach (FileSystem.IItem allItem in this.AllItems)
      {
        if (allItem.IsDead)
          continue;
        foreach (string urn in allItem.URNs)
          col.Set(urn, allItem.lfid.FullName);
      }
      Stuff.NameValueCollectionSave(this.UrnFilenameCacheFilename, col);
    }

    /// <summary>
    /// Creates both folders on every call but starts the walker thread only once. The thread is a
    /// background thread, so it does not keep the process alive, and Walk never returns.
    /// </summary>
    public void Run()
    {
      Directory.CreateDirectory(this.PathPartials);
      Directory.CreateDirectory(this.PathComplete);
      if (this.tWalk != null)
        return;
      this.tWalk = new Thread(new ThreadStart(this.Walk));
      this.tWalk.IsBackground = true;
      this.tWalk.ApartmentState = ApartmentState.STA;
      this.tWalk.Name = "File System Walker";
      this.tWalk.Start();
    }

    /// <summary>
    /// Resolves the target path from saveLocation. Thumbnails gives
    /// PathComplete/Thumbnails/Filename, Default gives PathComplete/Filename, and Specified uses
    /// SaveFolderSpecific as the whole target path and ignores Filename. The temp file is then
    /// moved to the path Stuff.FindOrigFileName chooses, and that path is returned.
    /// </summary>
    public string PlaceSharedFileInCorrectFolder(string TempFilepath, string Filename, Transfer.SaveLocation saveLocation, string SaveFolderSpecific)
    {
      switch (saveLocation)
      {
        case Transfer.SaveLocation.Thumbnails:
          Filename = Stuff.ConcatPaths(Stuff.ConcatPaths(this.PathComplete, "Thumbnails"), Filename);
          break;
        case Transfer.SaveLocation.Default:
          Filename = Stuff.ConcatPaths(this.PathComplete, Filename);
          break;
        case Transfer.SaveLocation.Specified:
          if (SaveFolderSpecific == null || SaveFolderSpecific.Length == 0)
            throw new ArgumentException("SaveFolderSpecific");
          Filename = SaveFolderSpecific;
          break;
        default:
          throw new ArgumentException(string.Format("Can not understand save location {0}", saveLocation), "saveLocation");
      }
      Directory.CreateDirectory(Stuff.GetDirectoryName(Filename));
      // A zero-length file already at the target is deleted before the final name is chosen.
      if (File.Exists(Filename) && 0L == new FileInfo(Filename).Length)
        File.Delete(Filename);
      string path = Stuff.FindOrigFileName(Filename);
      // File.Move throws if the destination exists, so the chosen path is cleared first;
      // File.Delete does not throw when the file is absent.
      File.Delete(path);
      File.Move(TempFilepath, path);
      return path;
    }

    public string PlaceSharedFileInCorrectFolder(string TempFilepath, string Filename)
    {
      return this.PlaceSharedFileInCorrectFolder(TempFilepath, Filename, Transfer.SaveLocation.Default, null);
    }

    /// <summary>
    /// Snapshot of mapped items, dead ones included; callers such as Save and Match filter them.
    /// </summary>
    public ICollection AllItems
    {
      get
      {
        return new ArrayList(this.htIdObjectMap.Values);
      }
    }

    public event EventHandler ItemsChanged
    {
      // Synchronized accessors lock on this instance while the delegate is combined or removed.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        this.itemsChangedHandler += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        this.itemsChangedHandler -= value;
      }
    }

    public IFieldApplicator[] Items
    {
      get
      {
        // Same snapshot as AllItems, typed for IFieldApplicatorListGetter.
        return (IFieldApplicator[]) new ArrayList(this.htIdObjectMap.Values).ToArray(typeof (IFieldApplicator));
      }
    }

    /// <summary>
    /// Selects IDs whose FileInfo.URN equals urn and maps them to items. Any one match is taken,
    /// and null is returned when that item is not ready.
    /// </summary>
    public FileSystem.IItem FindByURN(string urn)
    {
      ArrayList arrayList = this.IDCollectionToItemCollection(this.MBE.Select("FileInfo.URN", new string[1]
      {
        urn
      }, Engine.Op.eq));
      FileSystem.IItem item = arrayList.Count <= 0 ? (FileSystem.IItem) null : (FileSystem.IItem) Stuff.GetAnyItem(arrayList);
      if (item != null && !item.IsReady)
        return null;
      return item;
    }

    /// <summary>
    /// Uses the live index only once nothing is pending, and falls back to the cache when the index
    /// has no ready match. A missing key yields null, and a stored empty string is also turned into
    /// null.
    /// </summary>
    public string GetFilenameFromUrn(string urn)
    {
      if (this.LeftToBeIndexed == 0)
      {
        FileSystem.IItem itemByUrn = this.FindByURN(urn);
        if (itemByUrn != null)
          return itemByUrn.lfid.FullName;
      }
      string str;
      lock (this.nvcUrnFilnameCache)
      {
        string Val = this.nvcUrnFilnameCache.Get(urn);
        str = Val == "" ? (string) null : Val;
      }
      return str;
    }

    /// <summary>
    /// URNs that resolve to nothing are skipped, so the result can be shorter than urns and
    /// positions need not line up.
    /// </summary>
    public string[] Urns2Filenames(ICollection urns)
    {
      ArrayList arrayList = new ArrayList();
      foreach (string urn in urns)
      {
        string filenameFromUrn = this.GetFilenameFromUrn(urn);
        if (Stuff.StringHasData(filenameFromUrn))
          arrayList.Add(filenameFromUrn);
      }
      return (string[]) arrayList.ToArray(typeof (string));
    }

    /// <summary>
    /// IDs the Engine returns without a matching item are dropped. MapFile adds Engine entries
    /// before MapItem files the item, so IDs of items mid-mapping or failed in MapMeta fall out
    /// here.
    /// </summary>
    protected ArrayList IDCollectionToItemCollection(ICollection colIDs)
    {
      ArrayList arrayList = new ArrayList();
      foreach (object colID in colIDs)
      {
        if (this.htIdObjectMap.Contains(colID))
          arrayList.Add(this.htIdObjectMap[colID]);
      }
      return arrayList;
    }

    /// <summary>
    /// Looks up FileInfo.Index. With no hit it falls back to FindByName with any length. With a hit
    /// whose name differs from a non-null name it returns null: for example, index 5 mapped to
    /// a.mp3 while asked for b.mp3 gives null with no fallback.
    /// </summary>
    public FileSystem.IItem FindByIndex(string name, int index)
    {
      ArrayList arrayList = this.IDCollectionToItemCollection(this.MBE.Select("FileInfo.Index", new string[1]
      {
        index.ToString()
      }, Engine.Op.eq));
      FileSystem.IItem item = arrayList.Count <= 0 ? (FileSystem.IItem) null : (FileSystem.IItem) Stuff.GetAnyItem(arrayList);
      if (item == null)
        return this.FindByName(name, -1L);
      if (name != null && item.Name != name)
        item = null;
      if (item != null && !item.IsReady)
        return null;
      return item;
    }

    /// <summary>
    /// Takes the first match in Engine order whose Length equals length, or the first match at all
    /// when length is -1. If that item is not ready the result is null; later matches are not
    /// tried.
    /// </summary>
    public FileSystem.IItem FindByName(string name, long length)
    {
      FileSystem.IItem itemByName = null;
      foreach (FileSystem.IItem item in this.IDCollectionToItemCollection(this.MBE.Select("FileInfo.Name", new string[1]
      {
        name
      }, Engine.Op.eq)))
      {
        if (length == -1L || item.Length == length)
        {
          itemByName = item;
          break;
        }
      }
      if (itemByName != null && !itemByName.IsReady)
        return null;
      return itemByName;
    }

    /// <summary>
    /// ItemLocal reads FileInfo and LocalFileID in its constructor, then the item joins the pending
    /// table for Walk.
    /// </summary>
    public void AddFile(string Filename)
    {
      this.AddItem((FileSystem.IItem) new FileSystem.ItemLocal(this, Filename));
    }

    /// <summary>
    /// Names outside the extension filter are rejected before locking, and empty files are skipped
    /// under the lock. Failures are logged and not rethrown.
    /// </summary>
    protected void AddItem(FileSystem.IItem i)
    {
      if (!this.efIndexed.IsFileMatch(i.Name))
        return;
      this.rwl.AcquireWriterLock(-1);
      try
      {
        if (i.Length <= 0L)
          return;
        Stuff.HashTableAdd(this.htItemsByLFID, i.lfid, i);
      }
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      }
      finally
      {
        this.rwl.ReleaseWriterLock();
      }
    }

    /// <summary>
    /// A watcher is made only on Win32NT. Elsewhere, or if creating it throws, null is recorded,
    /// and the folder is still registered and queued for the one-time scan in Walk.
    /// </summary>
    public void AddDirectory(string path, bool Recurse)
    {
      try
      {
        FileSystemWatcher watcher = null;
        switch (Environment.OSVersion.Platform)
        {
          case PlatformID.Win32NT:
            try
            {
              watcher = new FileSystemWatcher(path, "*.*");
              watcher.IncludeSubdirectories = Recurse;
              watcher.Changed += new FileSystemEventHandler(this.OnChanged);
              watcher.Deleted += new FileSystemEventHandler(this.OnDelete);
              watcher.Renamed += new RenamedEventHandler(this.OnRenamed);
              watcher.EnableRaisingEvents = true;
              break;
            }
            catch (Exception ex)
            {
              break;
            }
        }
        this.watchedDirectories[path] = watcher;
        this.qDirs.Enqueue(new Stuff.Pair(path, Recurse));
      }
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      }
    }

    /// <summary>
    /// Runs on a watcher thread; any exception is swallowed, so a failed removal leaves the item as
    /// it was.
    /// </summary>
    private void OnDelete(object source, FileSystemEventArgs e)
    {
      try
      {
        this.RemoveItemLocal(e.FullPath, e.Name);
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Removes the item under its old name and queues the new path as pending; Walk maps it on a
    /// later pass.
    /// </summary>
    private void OnRenamed(object source, RenamedEventArgs e)
    {
      try
      {
        this.RemoveItemLocal(e.OldFullPath, e.OldName);
        this.AddFile(e.FullPath);
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Remove then re-add, so the changed file gets a fresh FileInfo and is mapped again.
    /// </summary>
    private void OnChanged(object source, FileSystemEventArgs e)
    {
      try
      {
        this.RemoveItemLocal(e.FullPath, e.Name);
        this.AddFile(e.FullPath);
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Finds the item by file name alone with any length. FindByName returns null for items not
    /// ready, and RemoveItem ignores null.
    /// </summary>
    protected void RemoveItemLocal(string FullPath, string Name)
    {
      this.RemoveItem(this.FindByName(Name, -1L));
    }

    /// <summary>
    /// The dead check is repeated under the writer lock, so two threads cannot both decrement the
    /// counters. The item is only marked dead, not taken out of htIdObjectMap. Notifications fire
    /// while the lock is held, and URN cache entries are dropped only for items that were indexed.
    /// </summary>
    public void RemoveItem(FileSystem.IItem i)
    {
      if (i == null || i.IsDead)
        return;
      this.rwl.AcquireWriterLock(-1);
      try
      {
        if (i == null || i.IsDead)
          return;
        i.IsDead = true;
        --this.NumSharedFiles_p;
        this.NumSharedBytes_p -= i.Length;
        this.FireContentsChangedEvent();
        this.CurrentRouteTableReset(false);
        if (i.IsIndexed)
        {
          try
          {
            lock (this.nvcUrnFilnameCache)
            {
              foreach (string urn in i.URNs)
                this.nvcUrnFilnameCache.Remove(urn);
            }
          }
          catch (Exception ex)
          {
            DebugMessages.WriteException(ex);
          }
        }
      }
      finally
      {
        this.rwl.ReleaseWriterLock();
      }
    }

    /// <summary>
    /// An item counts as shared while a fresh LocalFileID for its path equals the stored one and
    /// the path lies under some watched folder. A throw while re-reading the file counts as not
    /// shared. Items found not shared are removed here.
    /// </summary>
    protected bool IsStillShared(FileSystem.IItem i)
    {
      bool flag = true;
      try
      {
        flag = i.lfid.Equals(new LocalFileID(i.lfid.FullName));
      }
      catch (Exception ex)
      {
        flag = false;
      }
      if (flag)
      {
        this.rwl.AcquireReaderLock(-1);
        try
        {
          bool inWatchedFolder = false;
          foreach (string path in this.watchedDirectories.Keys)
          {
            if (Stuff.IsFileInFolderPath(path, i.lfid.FullName))
            {
              inWatchedFolder = true;
              break;
            }
          }
          if (!inWatchedFolder)
            flag = false;
        }
        finally
        {
          this.rwl.ReleaseReaderLock();
        }
      }
      if (!flag)
        this.RemoveItem(i);
      return flag;
    }

    /// <summary>
    /// Disables and forgets the watchers for the given paths, then rechecks every mapped item,
    /// which removes those no longer under a watched folder. One notification fires after the lock
    /// is released if any item failed the check.
    /// </summary>
    public void RemoveDirectories(ICollection paths)
    {
      if (paths == null)
        return;
      int num = 0;
      this.rwl.AcquireWriterLock(-1);
      try
      {
        try
        {
          foreach (string path in paths)
          {
            if (this.watchedDirectories.ContainsKey(path))
            {
              FileSystemWatcher fileSystemWatcher = (FileSystemWatcher) this.watchedDirectories[path];
              if (fileSystemWatcher != null)
                fileSystemWatcher.EnableRaisingEvents = false;
              this.watchedDirectories.Remove(path);
            }
          }
          foreach (FileSystem.IItem allItem in this.AllItems)
            num += this.IsStillShared(allItem) ? 0 : 1;
        }
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        }
      }
      finally
      {
        this.rwl.ReleaseWriterLock();
      }
      if (num <= 0)
        return;
      this.FireContentsChangedEvent();
    }

    /// <summary>
    /// Loops once a second. It scans queued folders into the pending table, then matches saved
    /// transfer records to pending items, then builds new records for the pending items left over.
    /// Save runs only after the first pass (num == 0); exceptions are logged and the loop
    /// continues.
    /// </summary>
    protected virtual void Walk()
    {
      // Record paths already handled; kept across passes so each record is loaded once unless it
      // was deleted.
      Hashtable hashtable = new Hashtable();
      ArrayList aChanges = new ArrayList();
      int num = 0;
      while (true)
      {
        try
        {
          Thread.Sleep(1000);
          while (this.qDirs.Count > 0)
          {
            Stuff.Pair pair = (Stuff.Pair) this.qDirs.Dequeue();
            string path = (string) pair.a;
            foreach (string Filename in Stuff.GetMatchingFiles(path, "", (bool) pair.b))
              this.AddFile(Filename);
          }
          if (this.htItemsByLFID.Count > 0)
          {
            // Records are the files in TInfoPath with the transfer extension; they are visited
            // from the end of the list with a 20 ms pause each.
            string[] files = Directory.GetFiles(FileSystem.TInfoPath, string.Format("*{0}", Transfer.Vs.Extension));
            for (int index = files.Length - 1; index >= 0; --index)
            {
              Thread.Sleep(20);
              // The key from LocalFileID.PathKey serves as the seen-set key and as the path loaded
              // or deleted.
              string lower = LocalFileID.PathKey(files[index]);
              if (!hashtable.ContainsKey(lower))
              {
                Stuff.HashTableAdd(hashtable, lower, true);
                Transfer transfer = Transfer.Load(lower);
                if (transfer != null)
                {
                  try
                  {
                    FileSystem.IItem item = (FileSystem.IItem) Stuff.HashTableFind(this.htItemsByLFID, transfer.localFileID, null);
                    if (item != null)
                    {
                      item.transfer = transfer;
                      this.MapItem(item);
                      aChanges.Add(item);
                      // Not forced, so items are only collected until WalkChangesNotification's
                      // size, age or empty-queue rule fires.
                      this.WalkChangesNotification(aChanges, false);
                      this.rwl.AcquireWriterLock(-1);
                      try
                      {
                        Stuff.HashTableRemove(this.htItemsByLFID, transfer.localFileID);
                      }
                      finally
                      {
                        this.rwl.ReleaseWriterLock();
                      }
                    }
                    else if (!this.htIdObjectMap.Contains(transfer.localFileID.ID))
                    {
                      // A record whose file is neither pending nor indexed is deleted from disk and
                      // forgotten, so a later pass can see a new record under the same name.
                      DebugMessages.WriteBlock("BAD LFID", transfer.localFileID);
                      Stuff.HashTableRemove(hashtable, lower);
                      File.Delete(lower);
                    }
                  }
                  catch (Exception ex)
                  {
                    DebugMessages.WriteException(ex);
                  }
                }
              }
            }
            // Flushes whatever the record pass collected before new records are made.
            this.CurrentRouteTableReset(false);
            this.FireContentsChangedEvent(aChanges);
            aChanges.Clear();
            while (this.htItemsByLFID.Count > 0)
            {
              FileSystem.IItem item = null;
              this.rwl.AcquireWriterLock(-1);
              try
              {
                try
                {
                  // Takes any single pending entry under the writer lock. If the table was emptied
                  // by another thread meanwhile, item stays null and the next line throws,
                  // which the outer catch logs.
                  foreach (object obj in this.htItemsByLFID.Values)
                  {
                    item = (FileSystem.IItem) obj;
                    break;
                  }
                  Stuff.HashTableRemove(this.htItemsByLFID, item.lfid);
                }
                catch (Exception ex)
                {
                }
              }
              finally
              {
                this.rwl.ReleaseWriterLock();
              }
              // Builds a new transfer for the file under TInfoPath, so the next run finds a record
              // for it.
              item.transfer = Transfer.CreateComplete(item.lfid.FullName, FileSystem.TInfoPath);
              this.MapItem(item);
              aChanges.Add(item);
              // Forced when this was the last pending item, so the final partial batch is always
              // sent.
              this.WalkChangesNotification(aChanges, this.htItemsByLFID.Count == 0);
              // Pause of Vs.MapNewFileSleep ms between files.
              Thread.Sleep(FileSystem.Vs.MapNewFileSleep);
            }
            GC.Collect();
            DebugMessages.WriteLine("MapMeta done (at least this round of it)^^^^^^^^^^^^");
          }
          // Only on the first loop pass; Save itself returns early if items are still pending.
          if (num == 0)
            this.Save();
        }
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        }
        ++num;
      }
    }

    /// <summary>
    /// Fires when nothing is pending, when more than 49 changes are held, when over 60000 ms have
    /// passed since the last fire, or when forced. For example, 30 changes 10 s after the last fire
    /// with 100 still pending are held; the 50th change fires them. After firing it sleeps 2 s.
    /// </summary>
    protected void WalkChangesNotification(ArrayList aChanges, bool Force)
    {
      if (aChanges.Count == 0 && !Force)
        return;
      if (this.htItemsByLFID.Count == 0 || aChanges.Count > 49 || (Environment.TickCount - this.tcWalkFireLast > 60000 || Force))
      {
        this.tcWalkFireLast = Environment.TickCount;
        this.CurrentRouteTableReset(false);
        this.FireContentsChangedEvent(aChanges);
        aChanges.Clear();
        if (this.htItemsByLFID.Count == 0)
          DebugMessages.WriteBlock("FileSystem MapFileName", this);
        Thread.Sleep(2000);
      }
    }

    /// <summary>
    /// Force drops the cached table so the next read rebuilds at once; otherwise it is marked stale
    /// and rebuilt on a read at least 5000 ms after the last build.
    /// </summary>
    protected void CurrentRouteTableReset(bool Force)
    {
      if (Force)
        this.CurrentRouteTable_p = null;
      else
        this.CurrentRouteTableStale = true;
    }

    /// <summary>
    /// Only the thread that wins the zero-wait mutex rebuilds, from every FilenameWord key in the
    /// Engine. Other threads get the old table without waiting, which is null before the first
    /// build.
    /// </summary>
    public RouteTable CurrentRouteTable
    {
      get
      {
        RouteTable routeTable = this.CurrentRouteTable_p;
        if (routeTable == null || this.CurrentRouteTableStale && Environment.TickCount > this.CurrentRouteTableTicks + 5000)
        {
          if (this.mCRT.WaitOne(0, false))
          {
            this.rwl.AcquireReaderLock(-1);
            try
            {
              routeTable = new RouteTable(new JBT.Stats(), RouteTable.Vs.Infinity, RouteTable.Vs.TableLength);
              foreach (string word in this.MBE.GetKeys("M.Gen.FilenameWord"))
                routeTable.IncorporateWord(word, 0);
              routeTable.IsValid = true;
              this.CurrentRouteTable_p = routeTable;
              this.CurrentRouteTableTicks = Environment.TickCount;
              this.CurrentRouteTableStale = false;
            }
            catch (Exception ex)
            {
            }
            finally
            {
              this.rwl.ReleaseReaderLock();
            }
            this.mCRT.ReleaseMutex();
          }
        }
        return routeTable;
      }
    }

    /// <summary>
    /// Skips items already indexed, dead, or no longer shared. The counters rise before mapping. An
    /// IsError left by MapFile stops the item there. An exception in MapMeta or later marks it
    /// errored and keeps it out of htIdObjectMap if thrown before the add.
    /// </summary>
    protected virtual void MapItem(FileSystem.IItem i)
    {
      if (i.IsIndexed || i.IsDead || !this.IsStillShared(i))
        return;
      ++this.NumSharedFiles_p;
      this.NumSharedBytes_p += i.Length;
      i.MapFile(this.MBE);
      if (i.IsError)
        return;
      try
      {
        i.MapMeta(this.MBE);
        i.IsIndexed = true;
        Stuff.HashTableAdd(this.htIdObjectMap, i.ID, i);
        lock (this.nvcUrnFilnameCache)
        {
          foreach (string urn in i.URNs)
            this.nvcUrnFilnameCache.Set(urn, i.lfid.FullName);
        }
      }
      catch (Exception ex)
      {
        i.IsError = true;
        DebugMessages.WriteException(ex);
      }
    }

    /// <summary>
    /// A null query returns every mapped item. Otherwise the query XML goes to Engine.Select and
    /// the extension filters. Items not ready are dropped, Hits is raised on the rest, and the
    /// results go out as a change set. An empty result returns the shared emptyMatchList.
    /// </summary>
    public FileSystem.IItem[] Match(Query q)
    {
      ArrayList arrayList = Stuff.Ks.alEmpty;
      try
      {
        if (q == null)
        {
          arrayList = new ArrayList(this.AllItems);
        }
        else
        {
          arrayList = this.IDCollectionToItemCollection(this.MBE.Select(q.XmlQueryDoc.DocumentElement));
          arrayList = this.MatchExtensions(arrayList, q.Extensions);
        }
      }
      catch (Exception ex)
      {
        DebugMessages.WriteException(ex);
      }
      ArrayList al = null;
      foreach (FileSystem.IItem item in arrayList)
      {
        if (!item.IsReady)
        {
          Stuff.ArrayListAdd(ref al, item);
          ++this.RemovedNotReady;
        }
        else
          ++item.Hits;
      }
      Stuff.RemoveItems(arrayList, al);
      this.FireContentsChangedEvent(arrayList);
      if (arrayList.Count != 0)
        return (FileSystem.IItem[]) arrayList.ToArray(typeof (FileSystem.IItem));
      return this.emptyMatchList;
    }

    /// <summary>
    /// Only extensions with bit 0 of their ID flags act as filters, each through its ED cast to
    /// IItemFilter. Each filter removes the items it rejects from aHits in place, so a kept item
    /// must pass every filter.
    /// </summary>
    private ArrayList MatchExtensions(ArrayList aHits, ICollection Extensions)
    {
      if (aHits != null && aHits.Count > 0 && Extensions.Count > 0)
      {
        ArrayList aList = null;
        foreach (IExtension extension in Extensions)
        {
          if (1 == (1 & (int) extension.ID.flags))
          {
            FileSystem.IItemFilter iitemFilter = (FileSystem.IItemFilter) extension.ED;
            if (aList == null)
              aList = new ArrayList(aHits.Count);
            foreach (FileSystem.IItem i in aHits)
            {
              if (!iitemFilter.Match(i))
                aList.Add(i);
            }
            if (aList.Count > 0)
            {
              Stuff.RemoveItems(aHits, aList);
              aList.Clear();
            }
          }
        }
      }
      return aHits;
    }

    /// <summary>
    /// Debug XML with pending and queued counts and the watched folders.
    /// </summary>
    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendFormat("<FileSystem qItems=\"{0}\" qDirs=\"{1}\">\n", this.htItemsByLFID.Count, this.qDirs.Count);
      stringBuilder.Append("\t<WatchedDirs>\n");
      foreach (string dir in this.watchedDirectories.Keys)
        stringBuilder.AppendFormat("\t\t<dir name=\"{0}\"/>\n", dir);
      stringBuilder.Append("\t</WatchedDirs>\n");
      stringBuilder.Append("\t<Indicees>\n");
      stringBuilder.Append("\t</Indicees>\n");
      stringBuilder.Append("</FileSystem>");
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Item backed by a file on disk through fi; its whole-file hash is cached after the first
    /// success.
    /// </summary>
    public class ItemLocal : FileSystem.ItemBase
    {
      protected ContentDistributionInformation.Hash GetHash_p;

      public ItemLocal(FileSystem fs, string fullfilename)
        : base(fs, fullfilename)
      {
      }

      public override string Name
      {
        get
        {
          return this.fi.Name;
        }
      }

      public override DateTime LastModified
      {
        get
        {
          return this.fi.LastWriteTime;
        }
      }

      /// <summary>
      /// Opens for reading with read sharing at offset; the caller owns the stream and must close
      /// it.
      /// </summary>
      public Stream GetStream(long offset)
      {
        Stream stream = this.fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
        stream.Seek(offset, SeekOrigin.Begin);
        return stream;
      }

      public override long Length
      {
        get
        {
          return this.fi.Length;
        }
      }

      /// <summary>
      /// Looks among the transfer's complete hashes for one covering the whole file: offset 0 and
      /// length equal to Length. For example, a 1000-byte file with hashes (0,500), (500,500) and
      /// (0,1000) takes the third. On a miss it logs, refreshes, regenerates and saves the hashes
      /// once, then retries. A second miss returns null and is not cached. Needs transfer to be
      /// set.
      /// </summary>
      public override ContentDistributionInformation.Hash GetHash()
      {
        if (this.GetHash_p != null)
          return this.GetHash_p;
        int num = 0;
        while (true)
        {
          foreach (ContentDistributionInformation.Hash hash in this.transfer.HashesComplete)
          {
            if (0L == hash.Offset && this.Length == hash.Length)
            {
              this.GetHash_p = hash;
              return hash;
            }
          }
          if (num++ > 0)
            return null;
          DebugMessages.WriteLine(string.Format("Problem (HASH) File : {0}", this.fi.FullName));
          DebugMessages.WriteLine(string.Format("Problem (HASH) tinfo : {0}", this.transfer.TransferFileNamePath));
          this.Refresh();
          this.transfer.HashesGenerate();
          this.transfer.Save();
        }
      }
    }

    /// <summary>
    /// Shared item state: a field table mirrored into the Engine, hit and request counters, and the
    /// dead, error and indexed flags that make up IsReady.
    /// </summary>
    public abstract class ItemBase : MarshalByRefObject, FileSystem.IItem, IFieldApplicator
    {
      public const int FileIndexMin = 1;
      /// <summary>
      /// Upper bound used when folding the ID into FileIndex.
      /// </summary>
      public const int FileIndexMax = 1073741822;
      private LocalFileID lfid_p;
      public FileInfo fi;
      protected FileSystem fs;
      private string fullfilename;
      protected Hashtable htFields;
      protected uint Hits_p;
      protected uint Requests_p;
      private Transfer transfer_p;
      protected bool IsDead_p;
      protected bool IsError_p;
      protected bool IsIndexed_p;
      protected int FileIndex_p;

      public abstract string Name { get; }

      public abstract long Length { get; }

      public long ID
      {
        get
        {
          return this.lfid.ID;
        }
      }

      public void SetFieldAndMap(string FieldName, object Val, Engine MBE)
      {
        this.SetFieldAndMap(FieldName, Val, MBE, Val);
      }

      /// <summary>
      /// Always stores Val in the local field table. MapVal goes to the Engine under this item's ID
      /// unless it is a DateTime or MBE is null, so DateTime values stay local only.
      /// </summary>
      public void SetFieldAndMap(string FieldName, object Val, Engine MBE, object MapVal)
      {
        Stuff.HashTableSet(this.htFields, FieldName, Val);
        if (MapVal is DateTime || MBE == null)
          return;
        MBE.Add(FieldName, MapVal, this.ID);
      }

      /// <summary>
      /// Returns false for an absent field, which tells it apart from a field stored as null.
      /// </summary>
      public bool FieldGet(string FieldName, out object Val)
      {
        Val = null;
        if (!this.htFields.Contains(FieldName))
          return false;
        Val = this.htFields[FieldName];
        return true;
      }

      public string[] FieldNames
      {
        get
        {
          return (string[]) new ArrayList(this.htFields.Keys).ToArray(typeof (string));
        }
      }

      /// <summary>
      /// Writes to the local table and to the transfer but not to the Engine, so Engine queries do
      /// not see the change; transfer must be set.
      /// </summary>
      public void FieldSet(string FieldName, object Val)
      {
        Stuff.HashTableSet(this.htFields, FieldName, Val);
        this.transfer.FieldSet(FieldName, Val);
      }

      public LocalFileID lfid
      {
        get
        {
          return this.lfid_p;
        }
      }

      /// <summary>
      /// Re-reads FileInfo and recomputes lfid from the full path, and refreshes the transfer if
      /// one is attached.
      /// </summary>
      public virtual void Refresh()
      {
        this.fi = new FileInfo(this.fullfilename);
        this.lfid_p = new LocalFileID(this.fi.FullName);
        if (this.transfer == null)
          return;
        this.transfer.Refresh();
      }

      /// <summary>
      /// Refresh runs last, so lfid, fi and ID are ready as soon as construction ends.
      /// </summary>
      public ItemBase(FileSystem fs, string fullfilename)
      {
        this.htFields = new Hashtable();
        this.transfer_p = null;
        this.IsDead_p = false;
        this.IsError_p = false;
        this.IsIndexed_p = false;
        this.FileIndex_p = 0;
        this.fullfilename = fullfilename;
        this.fs = fs;
        this.Refresh();
      }

      public virtual Transfer transfer
      {
        get
        {
          return this.transfer_p;
        }
        set
        {
          this.transfer_p = value;
        }
      }

      public uint Hits
      {
        get
        {
          return this.Hits_p;
        }
        set
        {
          this.Hits_p = value;
        }
      }

      public uint Requests
      {
        get
        {
          return this.Requests_p;
        }
        set
        {
          this.Requests_p = value;
        }
      }

      public bool IsDead
      {
        get
        {
          return this.IsDead_p;
        }
        set
        {
          this.IsDead_p = value;
        }
      }

      public bool IsError
      {
        get
        {
          return this.IsError_p;
        }
        set
        {
          this.IsError_p = value;
        }
      }

      public bool IsIndexed
      {
        get
        {
          return this.IsIndexed_p;
        }
        set
        {
          this.IsIndexed_p = value;
        }
      }

      /// <summary>
      /// Only indexed, not dead and not errored items are ready; lookups and Match return nothing
      /// else.
      /// </summary>
      public bool IsReady
      {
        get
        {
          if (this.IsIndexed && !this.IsDead)
            return !this.IsError;
          return false;
        }
      }

      public virtual DateTime LastModified
      {
        get
        {
          return new DateTime(0L);
        }
      }

      /// <summary>
      /// Computed once, with zero meaning not yet computed. The 64-bit ID's upper and lower halves
      /// are XORed, the absolute value taken, halved if at least FileIndexMax, and 1 added. For
      /// example, ID 0x0000000100000003 gives 1 XOR 3 = 2, so FileIndex 3; a folded value of
      /// 2147483000 halves to 1073741500, giving 1073741501.
      /// </summary>
      public virtual int FileIndex
      {
        get
        {
          if (0 == this.FileIndex_p)
          {
            long num = this.ID;
            int folded = (int) ((long) ((ulong) num >> 32) & (long) uint.MaxValue) ^ (int) (num & (long) uint.MaxValue);
            int index = Math.Abs(folded);
            if (index >= FileIndexMax)
              index /= 2;
            this.FileIndex_p = index + 1;
          }
          return this.FileIndex_p;
        }
      }

      public virtual string ContentType
      {
        get
        {
          return ContentTypeStuff.ContentTypeFromFileName(this.Name);
        }
      }

      /// <summary>
      /// One URN of the form urn:type:Base32(hash data) when a whole-file hash exists, else the
      /// shared empty list; the base GetHash always returns null.
      /// </summary>
      public virtual IList URNs
      {
        get
        {
          ContentDistributionInformation.Hash hash = this.GetHash();
          if (hash != null)
            return new string[1]
            {
              string.Format("urn:{0}:{1}", hash.Type, Base32.Encode(hash.Data))
            };
          return Stuff.Ks.listEmpty;
        }
      }

      public virtual Uri URI
      {
        get
        {
          return null;
        }
      }

      public virtual ContentDistributionInformation.Hash GetHash()
      {
        return null;
      }

      /// <summary>
      /// Maps file properties as fields. It then splits the lowercased name without extension into
      /// words, adds their substrings of at least Vs.MinSubstring characters, and removes
      /// duplicates. Whole words go to FilenameWordFull and words plus substrings to FilenameWord,
      /// which the route table reads.
      /// </summary>
      public virtual void MapFile(Engine MBE)
      {
        string nameLower = this.Name.ToLower();
        if (this is FileSystem.ItemLocal)
          this.SetFieldAndMap("M.Internal.FilePath", ((FileSystem.ItemLocal) this).lfid.FullName, MBE);
        this.SetFieldAndMap("FileInfo.Date Modified", this.lfid.CreationTime, MBE);
        this.SetFieldAndMap("FileInfo.Last Modified", this.lfid.LastModified, MBE);
        // 6 masks the Hidden and System attribute bits, so either one sets this field.
        this.SetFieldAndMap("FileInfo.Hidden", (0L != (long)(6 & (int) this.fi.Attributes)), MBE);
        this.SetFieldAndMap("FileInfo.Index", this.FileIndex, MBE);
        this.SetFieldAndMap("FileInfo.Extension", Path.GetExtension(nameLower), MBE);
        this.SetFieldAndMap("FileInfo.Mime", ContentTypeStuff.ContentTypeFromFileName(nameLower), MBE);
        this.SetFieldAndMap("FileInfo.Size", this.Length, MBE);
        ArrayList col = new ArrayList(Stuff.TokenizeString(Path.GetFileNameWithoutExtension(nameLower)));
        ArrayList arrayList = new ArrayList(col);
        foreach (string theString in col)
          arrayList.AddRange(Stuff.SubStrings(theString, FileSystem.Vs.MinSubstring));
        ArrayList collection = Stuff.Uniqueify(arrayList);
        MBE.Add("M.Gen.FilenameWordFull", (string[]) col.ToArray(typeof (string)), this.ID);
        MBE.Add("M.Gen.FilenameWord", (string[]) collection.ToArray(typeof (string)), this.ID);
      }

      /// <summary>
      /// Strings are lowercased unless case-sensitive. Split-word values go straight to the Engine
      /// as word lists, with substrings when MinSubstring &gt; 0, and skip the local field table.
      /// Other values go through SetFieldAndMap.
      /// </summary>
      protected void MapValueInfo(Engine MBE, MetaDataExtractor.ValueInfo vi)
      {
        if (vi.Value is string)
        {
          string lower = (string) vi.Value;
          if (!vi.CaseSensitive)
            lower = lower.ToLower();
          if (vi.SplitWords)
          {
            ArrayList arrayList = new ArrayList(Stuff.TokenizeString(lower));
            if (vi.MinSubstring > 0)
            {
              ArrayList collection = new ArrayList(arrayList);
              foreach (string theString in arrayList)
                collection.AddRange(Stuff.SubStrings(theString, vi.MinSubstring));
              ArrayList arrayList2 = Stuff.Uniqueify(collection);
              MBE.Add(vi.Name, (string[]) arrayList2.ToArray(typeof (string)), this.ID);
            }
            else
              MBE.Add(vi.Name, (string[]) arrayList.ToArray(typeof (string)), this.ID);
          }
          else
            this.SetFieldAndMap(vi.Name, lower, MBE);
        }
        else
          this.SetFieldAndMap(vi.Name, vi.Value, MBE);
      }

      /// <summary>
      /// Needs a transfer; without one nothing is mapped, not even the URN. An exception while
      /// extracting metadata stops that loop but is logged, and FileInfo.URN is still recorded,
      /// which FindByURN selects on.
      /// </summary>
      public virtual void MapMeta(Engine MBE)
      {
        Transfer transfer = this.transfer;
        if (transfer == null)
          return;
        transfer.CreateLocalMetaData();
        try
        {
          foreach (SchemaInfoXmlTuple schemaInfoXmlTuple in transfer.MetaDataTuples)
          {
            if (schemaInfoXmlTuple.si != null)
            {
              foreach (MetaDataExtractor.ValueInfo vi in MetaDataExtractor.ExtractNameValuePairsFromXml(schemaInfoXmlTuple.si.Name, schemaInfoXmlTuple.Xml))
              {
                // A value is mapped when its schema is marked Index or the value is
                // FileInfo.Thumbnail.
                if (schemaInfoXmlTuple.si.sm.Index || !("FileInfo.Thumbnail" != vi.Name))
                  this.MapValueInfo(MBE, vi);
              }
            }
          }
        }
        catch (Exception ex)
        {
          DebugMessages.WriteException(ex);
        }
        this.SetFieldAndMap("FileInfo.URN", transfer.URN.Persist(), MBE);
      }

      /// <summary>
      /// Debug XML of the item's flags, its saved transfer and its string metadata.
      /// </summary>
      public override string ToString()
      {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendFormat("<{0} name=\"{1}\" length=\"{2}\" IsDead=\"{3}\" IsIndexed=\"{4}\" IsError=\"{5}\" IsReady=\"{6}\">\n", this.GetType().Name, this.Name, this.Length, this.IsDead, this.IsIndexed, this.IsError, this.IsReady);
        Transfer transfer = this.transfer;
        if (transfer != null)
        {
          MemoryStream memoryStream = new MemoryStream();
          transfer.Save(memoryStream);
          string Xml = Raw.Buf2String(Stuff.Stream2Buf(memoryStream));
          memoryStream.Close();
          string str = Stuff.XMLKillJunk(Xml);
          stringBuilder.Append(Format.Indent(str));
          stringBuilder.Append("\n");
          stringBuilder.Append("\t<MetaData>\n");
          foreach (object current in transfer.htMetaData.Keys)
          {
            if (current is string)
            {
              object obj = Stuff.HashTableFind(transfer.htMetaData, current, null);
              if (obj is string && (string) obj != null)
              {
                stringBuilder.Append(Format.Indent(Stuff.XMLKillJunk((string) obj), "\t\t"));
                stringBuilder.Append("\n");
              }
            }
          }
          stringBuilder.Append("\t</MetaData>\n");
        }
        stringBuilder.AppendFormat("</{0}>", this.GetType().Name);
        return stringBuilder.ToString();
      }
    }

    /// <summary>
    /// What lookups, queries and mapping use from an item; ItemBase provides it.
    /// </summary>
    public interface IItem : IFieldApplicator
    {
      long ID { get; }

      LocalFileID lfid { get; }

      Transfer transfer { get; set; }

      Uri URI { get; }

      IList URNs { get; }

      string Name { get; }

      string ContentType { get; }

      long Length { get; }

      DateTime LastModified { get; }

      int FileIndex { get; }

      uint Hits { get; set; }

      uint Requests { get; set; }

      bool IsDead { get; set; }

      bool IsError { get; set; }

      bool IsIndexed { get; set; }

      bool IsReady { get; }

      ContentDistributionInformation.Hash GetHash();

      void MapFile(Engine MBE);

      void MapMeta(Engine MBE);
    }

    /// <summary>
    /// Match returns false for items a query extension should remove.
    /// </summary>
    public interface IItemFilter
    {
      bool Match(FileSystem.IItem i);
    }

    /// <summary>
    /// Tunables: MinSubstring for filename substrings, MapNewFileSleep in ms between new files, and
    /// IndexedExtensions as a ';' list.
    /// </summary>
    public class Vs
    {
      public static int MinSubstring = 4;
      public static int MapNewFileSleep = 200;
      public static string IndexedExtensions = ExtensionFilter.Vs.SafeInterestingFiles;
    }
  }
}
