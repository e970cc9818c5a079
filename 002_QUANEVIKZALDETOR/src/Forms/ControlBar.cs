using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Summary description for ControlBar.
	/// </summary>
	public class ControlBar : System.Windows.Forms.Panel
	{
		private readonly EventHandler ehVisibleChanged;
		private readonly EventHandler ehResize;
		private readonly EventHandler ehFocusChanged;

		/// <summary>
		/// The orientation of the controls in this control
		/// </summary>
		public enum ControlBarOrientation
		{
			Horizontal,
			Vertical,
		}
		private ControlBarOrientation Orientation_p = ControlBarOrientation.Horizontal;

		/// <summary>
		/// The alignment of controls in this control
		/// </summary>
		public enum ControlAlignment
		{
			TopOrLeft,
			Middle,
			BottomOrRight,
		}
		private ControlAlignment Alignment_p = ControlAlignment.Middle;

		// the number of pixels of space between controls
		public int Spacing = 5;
		
		// A mapping from control to whether it's visible or not.
		private Hashtable htVisibility = new Hashtable();

		/// <summary>
		/// Component to sort a list of controls by physical location
		/// </summary>
		private class ComparerControl : IComparer
		{
			private ControlBarOrientation Orientation;
			
			public ComparerControl(ControlBarOrientation Orientation)
			{
				this.Orientation = Orientation;
			}
			
			public int Compare(object o1, object o2)
			{
				Control c1 = (Control)o1;
				Control c2 = (Control)o2;
				// Sorts by X for a horizontal bar and by Y for a vertical one; controls at the
				// same position fall back to TabIndex order.
				int ret = (Orientation == ControlBarOrientation.Horizontal ? (c1.Location.X-c2.Location.X) : (c1.Location.Y-c2.Location.Y));
				if (ret == 0) {ret = c1.TabIndex - c2.TabIndex;}
				return ret;
			}
		}
		
		/// <summary>
		/// A way to sort a list of controls by physical location
		/// </summary>
		static ComparerControl icHoriz = new ComparerControl(ControlBarOrientation.Horizontal);
		static ComparerControl icVert = new ComparerControl(ControlBarOrientation.Vertical);
		
		/// <summary>
		/// Constructor
		/// </summary>
		public ControlBar()
		{
			// A panel that lays out its child controls in a single row or column, ordered by their
			// location, with Spacing pixels between them, and by default resizes itself to fit.
			SetStyle(ControlStyles.ContainerControl, true);
			SetStyle(ControlStyles.DoubleBuffer, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			Dock = DockStyle.Top;
			Size = new Size(10,10); // initial size

			// make the handlers
			ehVisibleChanged = new EventHandler(EVisibleChanged);
			ehFocusChanged = new EventHandler(EFocusChanged);
			ehResize = new EventHandler(EResize);

			// no need to add a handler for the parent because when the Dock changes it will call Realize()
		}

		/// <summary>
		/// Moves every child of cParent into a new bar, sizes cParent to the bar's height, fills
		/// cParent with it, then detaches the visibility and resize handlers so later changes no
		/// longer re-layout.
		/// </summary>
		public static ControlBar DoTheRightThing(System.Windows.Forms.Control cParent, ControlBarOrientation Orientation, ControlAlignment Alignment)
		{
			ControlBar cb = new ControlBar();
			cb.Orientation = Orientation;
			cb.Alignment = Alignment;
			cb.Assimilate(cParent.Controls);
			// Taken while the bar is still undocked, so it is the height computed from the
			// assimilated controls.
			cParent.Height = cb.Height;
			cb.Dock = DockStyle.Fill;
			cParent.Controls.Add(cb);
			cb.Stabilize();
			return cb;
		}
		public static ControlBar DoTheRightThing(System.Windows.Forms.Control cParent)
		{
			return DoTheRightThing(cParent, ControlBarOrientation.Horizontal, ControlAlignment.Middle);
		}
		
		[Browsable(true)]
		[Category("Layout")]
		[DefaultValue(ControlBarOrientation.Horizontal)]
		public ControlBarOrientation Orientation
		{
			get 
			{
				return Orientation_p; 
			}
			set 
			{
				if (Orientation_p != value)
				{
					Orientation_p = value;
					Realize();
				}
			}
		}
		
		[Browsable(true)]
		[Category("Layout")]
		[DefaultValue(ControlAlignment.Middle)]
		public ControlAlignment Alignment
		{
			get 
			{
				return Alignment_p; 
			}
			// Unlike Orientation, setting this does not re-layout; the new alignment takes effect
			// on the next Realize.
			set 
			{
				Alignment_p = value;
			}
		}
		
		// called when this control gets or losts focus
		private void EFocusChanged(object sender, EventArgs e)
		{
			Control c = (Control)sender;
			// Only gaining focus scrolls; the same handler receives LostFocus.
			if (!c.Focused) {return;}
			ScrollControlIntoView(c);
		}
		
		// called when this controls visibility changes
		private void EVisibleChanged(object sender, EventArgs e)
		{
			Control c = (Control)sender;
			// A control not yet seen counts as invisible, so the first change to visible triggers
			// a layout.
			Ternary old = (Ternary)Stuff.HashTableFind(htVisibility, c, Ternary.Invalid);
			Ternary current = (Ternary)(c.Visible ? Ternary.Valid : Ternary.Invalid);
			if (old == current) {return;}
			Stuff.HashTableSet(htVisibility, c, current);
			Realize();
		}
		
		// called when a control resizes
		private void EResize(object sender, EventArgs e)
		{
			Realize();
		}

		override protected void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			
			// clear cache of the relative locations of the controls
			m.WaitOne();
			relativeorder = null;
			m.ReleaseMutex();
			
			e.Control.VisibleChanged += ehVisibleChanged;
			e.Control.LostFocus += ehFocusChanged;
			e.Control.GotFocus += ehFocusChanged;
			e.Control.Resize += ehResize;

			// could position it
			Realize();
		}

		override protected void OnControlRemoved(ControlEventArgs e)
		{
			base.OnControlRemoved(e);

			// clear cache of the relative locations of the controls
			m.WaitOne();
			relativeorder = null;
			m.ReleaseMutex();
	
			e.Control.VisibleChanged -= ehVisibleChanged;
			e.Control.LostFocus -= ehFocusChanged;
			e.Control.GotFocus -= ehFocusChanged;
			e.Control.Resize -= ehResize;
			
			Realize();
		}

		// remove event handlers, usefule when you aren't going to mess with
		// this anymore, like controlbar.Stabalize() right before being sent
		// to the background
		public void Stabilize()
		{
			// Focus handlers stay attached, so focused controls are still scrolled into view.
			foreach (Control c in Controls)
			{
				c.VisibleChanged -= ehVisibleChanged;
				c.Resize -= ehResize;
			}
		}
		
		private bool AutoSize_p = true;
		[DefaultValue(true)]
		[Browsable(true)]
		[Category("Layout")]
		public bool AutoSize
		{
			get 
			{
				return AutoSize_p;
			}
			set 
			{
				AutoSize_p = value;
				if (value) {Realize();}
			}
		}
		
		// A mutex to ensure only one realize happens at once
		private DbgMutex m = new DbgMutex();
		
		// don't allow a realize to start if we're already realizing
		private bool realizing = false;
		
		// Do the actual realizing
		private void Realize()
		{
			// Guards against re-entry: moving and resizing children raises Resize events that call
			// back in here.
			if (realizing) {return;}
			// Zero timeout: if another thread holds the mutex, this layout request is dropped
			// rather than waiting.
			if (!m.WaitOne(0, false)) {return;}

			// we are the only realize at this time
			if (!realizing)
			{
				realizing = true;
				try
				{
					Realize2();
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex);
				}
				realizing = false;
			}
			m.ReleaseMutex();
		}

		// cache an relative order of the controls here
		private ArrayList relativeorder = null;

		// Do the actual realizing
		private void Realize2()
		{
			// Leaves designer-placed positions alone.
			if (DesignMode) {return;}

			bool SomethingChanged = false;
			
			// create a list of visible controls sorted by their location
			if (relativeorder == null)
			{
				// Built once and kept until a control is added or removed, so the order follows
				// the locations at that time, not later moves.
				relativeorder = new ArrayList(this.Controls);
				relativeorder.Sort(Orientation == ControlBarOrientation.Horizontal ? (IComparer)icHoriz : (IComparer)icVert);
			}
			
			// find out the maximum dimensions of controls
			Point Max = new Point(0,0);
			foreach (Control c in this.Controls) 
			{
				if (!c.Visible) {continue;}
				// Separators are excluded so they do not set the bar's cross size; below they are
				// stretched to it.
				if (c is XButton && ((XButton)c).Style == XButton.ButtonStyle.Separator) {continue;}
				Max.X = Math.Max(Max.X, c.Width);
				Max.Y = Math.Max(Max.Y, c.Height);
			}
			
			// Reposition and resize the separator buttons
			ArrayList separators = null;
			foreach (Control c in this.Controls) 
			{
				if (!c.Visible) {continue;}
				if (!(c is XButton) || ((XButton)c).Style != XButton.ButtonStyle.Separator) {continue;}
				Stuff.ArrayListAdd(ref separators, c);
			}
			if (separators != null)
			{
				foreach (Control c in separators)
				{
					c.Width = 3;
					c.Height = Max.Y;
				}
			}
			
			// layout the controls
			Size size = new Size(0,0);
			for (int i=0; i<relativeorder.Count; i++)
			{
				Control c = (Control)relativeorder[i];
				
				int y = 0; // where the Y position goes
				
				if (c.Visible) 
				{
					Point CurrentLocation = c.Location;
					if (Orientation == ControlBarOrientation.Horizontal) 
					{
						// Spacing is added whenever i > 0, including after a hidden control at
						// index 0, so a leading gap can appear.
						if (i > 0) {size.Width+=Spacing;}
						switch(Alignment)
						{
							case ControlAlignment.BottomOrRight:
								y = Max.Y - c.Height;
								break;
							case ControlAlignment.Middle:
								// Centres across the tallest control, e.g. Max.Y 24 and height 16
								// gives y = 4.
								y = (Max.Y - c.Height)/2;
								break;
							case ControlAlignment.TopOrLeft:
								y = 0;
								break;
						}
						Point p = new Point(size.Width, y);
						if (CurrentLocation != p) 
						{
							c.Location = p;
							SomethingChanged = true;
						}
						size.Width += c.Width;
						size.Height = Math.Max(size.Height, c.Height);
					}
					else 
					{
						if (i > 0) {size.Height+=Spacing;}
						switch(Alignment)
						{
							case ControlAlignment.BottomOrRight:
								// In a vertical bar the same variable holds the X offset, measured
								// against the widest control.
								y = Max.X - c.Width;
								break;
							case ControlAlignment.Middle:
								y = (Max.X - c.Width)/2;
								break;
							case ControlAlignment.TopOrLeft:
								y = 0;
								break;
						}
						Point p = new Point(y, size.Height);
						if (CurrentLocation != p) 
						{
							c.Location = p;
							SomethingChanged = true;
						}
						size.Height += c.Height;
						size.Width = Math.Max(size.Width, c.Width);
					}
				}
			} // layout the controls
			
			if (!AutoSize) {return;}
			
			// resize me to fit the controls
			Height = size.Height;
			Width = size.Width;
			if (Orientation == ControlBarOrientation.Horizontal) 
			{
				size = new Size(Width, Max.Y);
			}
			else
			{
				size = new Size(Max.X, Height);
			}
			// When docked, the bar takes the parent's full extent along the docked sides; Fill
			// takes both.
			if (Parent != null && Dock != System.Windows.Forms.DockStyle.None)
			{
				if 
				(
					Dock == DockStyle.Top 
					|| Dock == DockStyle.Bottom
					|| Dock == DockStyle.Fill
				) 
				{
					size = new Size(Parent.Width, size.Height);
				}
				if 
				(
					Dock == DockStyle.Left
					|| Dock == DockStyle.Right
					|| Dock == DockStyle.Fill
				) 
				{
					size = new Size(size.Width, Parent.Height);
				}
			}
			Size = size;

			if (SomethingChanged) {Invalidate(true);}
		}
		
		public void Assimilate(Control.ControlCollection controls)
		{
			// remove them all in order, then add them back in the correct order
			ArrayList al = new ArrayList(controls.Count);
			// Walks backwards so RemoveAt does not shift the indices still to visit; the bar
			// itself is skipped so it stays in the collection.
			for (int i = controls.Count-1; i>= 0; i--)
			{
				Control c = controls[i];
				if (c != this)
				{
					controls.RemoveAt(i);
					al.Add(c);
				}
			}
			al.Sort(Orientation == ControlBarOrientation.Horizontal ? (IComparer)icHoriz : (IComparer)icVert);
			AppendRange2((Control[])al.ToArray(typeof(Control)));
		}
		
		public void AppendRange(params Control[] cs)
		{
			AppendRange2(cs);
		}
		
		protected void AppendRange2(Control[] cs)
		{
			// the size of what we are already holding on to
			Point max = new Point(0,0);
			foreach (Control c in Controls)
			{
				max.X = Math.Max(max.X, c.Location.X);
				max.Y = Math.Max(max.Y, c.Location.Y);
			}
			// start them way off the right, and give it room to draw them
			for (int i = 0; i < cs.Length; i++)
			{
				Control c = cs[i];
				c.Dock = DockStyle.None;
				// New controls are placed beyond every existing one, one pixel apart, so the
				// location sort keeps them in append order after current children.
				c.Location = new Point(max.X + i + 1, max.Y + i + 1);
			}
			m.WaitOne();
			// Blocks the per-control Realize calls from OnControlAdded during AddRange; one layout
			// runs afterwards.
			realizing = true;
			// clear cache of realtive order of controls
			relativeorder = null;
			
			Controls.AddRange(cs);
			
			realizing = false;
			m.ReleaseMutex();
			Realize();
		}

		public class SpacerVert : Control
		{
			public SpacerVert(int space)
			{
				Size = new Size(1, space);
			}
		}

		public class SpacerHoriz : Control
		{
			public SpacerHoriz(int space)
			{
				Size = new Size(space, 1);
			}
		}
	}
}
