// GUIContainer.cs  -  This generalizes the effect of using a DataGridContainer
// on dissimilar things that do not use DataGrids.  All their populators can now
// expect the same paradigm with respect to the the collection of items that it manages.
using System;
using System.Collections;
using System.Windows.Forms;
using System.Threading;

using QUANEVIK.ZALDETOR;


namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Base for a control-backed list of items: AddRemove and Populate run on the control's thread
	/// through Invoke, then call the subclass's AddRemove2 or PopulateA and log any exception.
	/// </summary>
	public abstract class GUIContainer
	{
		public Control c;
		public PopulateAProc pap;

		public delegate void PopulateAProc(GUIContainer lvc, object UserData);

		public interface IItem
		{
			int tcTouch {get; set;}
			object UserData {get; set;}
		}

		public class TableColumn
		{
			public string Name;
			public string FriendlyName;
			public Type DataType;
			public int Width;
			public HorizontalAlignment Align = 0;
			public TableColumn(string Name, Type DataType, int Width)
			{
				this.Name = Name;
				this.DataType = DataType;
				this.Width = Width;
				// FriendlyName comes from Stuff.StringRight on '.', and the full Name is used when
				// that yields no data.
				this.FriendlyName = Stuff.StringRight(this.Name, ".", false);
				if (Stuff.StringHasNoData(this.FriendlyName))
					this.FriendlyName = this.Name;
			}
		}
		private TableColumn[] Cols_p=null;
		protected TableColumn[] Cols
		{get {return Cols_p;}
			set {
				Cols_p = value;
				// The name map is rebuilt on every assignment so ColNameToIndex always matches the
				// current columns.
				htColsNameIndex.Clear();
				for (int i=Cols.Length-1; i>=0; i--)
				{
					TableColumn Col = Cols_p[i];
					Stuff.HashTableAdd(htColsNameIndex, Col.Name, i);
				}
			} }
		protected readonly Hashtable htColsNameIndex = new Hashtable();
		public int ColNameToIndex(string Name)
		{
			// An unknown name gives null from the Hashtable, and unboxing that null to int throws
			// NullReferenceException.
			return (int)htColsNameIndex[Name];
		}
		public abstract void SetColumns(TableColumn[] Cols, int IDColumn);

		public GUIContainer(Control c):this(c, null)
		{
		}
		public GUIContainer(Control c, PopulateAProc pap)
		{
			this.c = c;
			this.pap = pap;
		}

		public DbgMutex m = new DbgMutex();

		public bool AddRemove(ArrayList arInsert, ArrayList arRemove)
		{
			return AddRemove(arInsert, arRemove, null);
		}
		private delegate void DAddRemoveEx(ArrayList arInsert, ArrayList arRemove, object UserData);
		public bool AddRemove(ArrayList arInsert, ArrayList arRemove, object UserData)
		{
			// Null lists become a shared empty list; with nothing to insert or remove and no
			// UserData, the call returns false without touching the control.
			if (arInsert == null) arInsert = Stuff.Ks.alEmpty;
			if (arRemove == null) arRemove = Stuff.Ks.alEmpty;
			if (arInsert.Count+arRemove.Count == 0 && UserData == null)
				return false;
			// Invoke blocks the caller until the UI thread has applied the change.
			if (c.InvokeRequired)
				c.Invoke(new DAddRemoveEx(AddRemoveEx), new object[] {arInsert, arRemove, UserData});
			else AddRemoveEx(arInsert, arRemove, UserData);
			return true;
		}
		private void AddRemoveEx(ArrayList arInsert, ArrayList arRemove, object UserData)
		{
			try {
				AddRemove2(arInsert, arRemove, UserData);
			} catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}
		protected abstract void AddRemove2(ArrayList arInsert, ArrayList arRemove, object UserData);

		public Hashtable ItemUserDataMap()
		{
			Hashtable ht = new Hashtable();
			try
			{
				// An exception ends the scan, and the map built so far is returned.
				foreach (IItem i in Items)
					Stuff.HashTableAdd(ht, i.UserData, i);
			} catch (Exception e) {
				DebugMessages.WriteException(e);
			}
			return ht;
		}

		public IItem FindByUserData(object UserData)
		{
			try
			{
				foreach (IItem i in Items)
					if (i.UserData.Equals(UserData))
						return i;
			} catch (Exception e)
			{
				DebugMessages.WriteException(e);
			}
			return null;
		}
		public ArrayList FindUntouchedItems(int tcTouch)
		{
			// ar starts null and is passed by reference to Stuff.ArrayListAdd, so it comes back
			// null when no item was touched before tcTouch; for example, an item touched at 900 is
			// returned for tcTouch 1000.
			ArrayList ar = null;
			foreach (IItem i in Items)
				if (i.tcTouch < tcTouch)
					Stuff.ArrayListAdd(ref ar, i);
			return ar;
		}
		public abstract int SelectedItemsCount{get;}
		public abstract ICollection Items{get;}
		protected int tcPopulateLast = 0;
		public void Populate()
		{
			Populate(false, null);
		}
		public void Populate(object UserData)
		{
			Populate(false, UserData);
		}
		private delegate void DelegatePopulateEx(bool Force, object UserData);
		public void Populate(bool Force, object UserData)
		{
			if (c.InvokeRequired)
				c.Invoke(new DelegatePopulateEx(PopulateEx), new object[]{Force, UserData});
			else PopulateEx(Force, UserData);
		}

		private int ReEntrantsDenied = 0;
		private int inPopulateA = 0;

		private void PopulateEx(bool Force, object UserData)
		{
			// Forced populates wait for the mutex, while unforced ones try it with a zero timeout
			// and return at once if another populate holds it.
			bool Proceed=Force;
			if (Force)
				m.WaitOne();
			else Proceed = m.WaitOne(0, false);
			if (Proceed)
			{
				// A Mutex is re-entrant for the thread that owns it, so a nested Populate from
				// inside PopulateA passes WaitOne; this flag refuses that nested call and counts
				// it in ReEntrantsDenied.
				if (Interlocked.CompareExchange(ref inPopulateA, 1, 0) == 0)
				{
					try {
						PopulateA(Force, UserData);
					} catch (Exception e)
					{
						DebugMessages.WriteException(e);
					}
					// tcPopulateLast is updated even when PopulateA threw.
					tcPopulateLast = Environment.TickCount;
					Interlocked.Exchange(ref inPopulateA, 0);
				} else ReEntrantsDenied++;
				m.ReleaseMutex();
			}
		}
		/// <summary>
		/// Subclasses may override this; by default it only runs the pap delegate when one was
		/// given.
		/// </summary>
		protected virtual void PopulateA(bool Force, object UserData)
		{
			if (pap == null)
				return;
			pap(this, UserData);
		}
	}
}
