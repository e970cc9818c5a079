/*
 * Holds shared static helpers for Windows Forms code: cached brushes and fonts, setters that move
 * work onto a control's UI thread, tree and control-hierarchy utilities, and sizing arithmetic.
 * The static constructor creates a Graphics over a 1x1 bitmap for measuring outside painting, and
 * sizes two image lists from the system's large and small icon metrics. GetMimeIndex fills both
 * lists in step under a mutex, so one index works for both. GetMimeImageSmall and
 * GetMimeImageLarge read images through that index.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR.Forms {
	/// <summary>
	/// Summary description for GUIStuff.
	/// </summary>
	public class GUIStuff
	{
		public class Brushes {
			/// <summary>
			/// Brushes are keyed by Color and never removed, so callers share them and must not
			/// dispose them.
			/// </summary>
			static Hashtable htColor = new Hashtable();
			public static System.Drawing.Brush SolidFromColor(System.Drawing.Color c) {
				System.Drawing.Brush b = Stuff.HashTableFind(htColor, c, null) as System.Drawing.Brush;
				if(b==null) {
					b = new System.Drawing.SolidBrush(c);
					Stuff.HashTableAdd(htColor, c, b);
				}
				return b;
			}
			public static readonly Brush GrayText = new System.Drawing.SolidBrush(SystemColors.GrayText);
		}
		private static DbgMutex m = new DbgMutex();

		public const Border3DStyle BorderStyleNone = (Border3DStyle)0;

		/// <summary>
		/// This Graphics is only for measuring, not for drawing to the screen.
		/// </summary>
		public static readonly Graphics g;
		public static readonly Caching.ICache CacheImageById = Caching.Cache.Synchronized(new Caching.CacheRandom(32));
		private static Hashtable htFonts = new Hashtable();
		static GUIStuff() {
			System.Drawing.Image bmp = new System.Drawing.Bitmap(1, 1);
			g = System.Drawing.Graphics.FromImage(bmp);
			MimeImageListLarge_p = new ImageList();
			MimeImageListLarge_p.ColorDepth = ColorDepth.Depth32Bit;
			int cx = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXICON);
			int cy = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYICON);
			MimeImageListLarge_p.ImageSize = new Size(cx, cy);
			MimeImageListSmall_p = new ImageList();
			MimeImageListSmall_p.ColorDepth = ColorDepth.Depth32Bit;
			cx = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CXSMICON);
			cy = Win32.GetSystemMetrics(Win32.SystemMetricsEnum.CYSMICON);
			MimeImageListSmall_p.ImageSize = new Size(cx, cy);

		}

		public static void SetText(Control c, string val) {
			// When called off the UI thread, the method calls itself again on the control's thread
			// through Invoke, which waits for it to finish.
			if(c.InvokeRequired) {
				c.Invoke(new Stuff.DelegateControlString(SetText), new object[] { c, val });
			} else {
				c.Text = val;
			}
		}
		public static void SetVisible(Control c, bool val) {
			if(c.InvokeRequired) {
				c.Invoke(new Stuff.DelegateControlBool(SetVisible), new object[] { c, val });
			} else {
				c.Visible = val;
			}
		}

		public static Form GetForm(Control c) {
			// Walks up the parent chain and returns the first Form found, or null if there is
			// none.
			for(;c!=null;c=c.Parent) {
				if(c is Form) return c as Form;
			}
			return null;
		}
	
		public static void TakeOverPlaceHolder(Control cPlaceHolder, Control cNew) {
			System.Drawing.Size s = cPlaceHolder.Size;
			Point pt = cPlaceHolder.Location;
			DockStyle ds = cPlaceHolder.Dock;
			Control cTmp = cPlaceHolder.Parent;
			// The new control takes the placeholder's z-order index before the placeholder is
			// removed. Dock, size and location are copied afterwards. The placeholder must have a
			// parent.
			cTmp.Controls.Add(cNew);
			cTmp.Controls.SetChildIndex(cNew, cTmp.Controls.GetChildIndex(cPlaceHolder));
			cTmp.Controls.Remove(cPlaceHolder);
			cNew.Dock = ds;
			cNew.Size = s;
			cNew.Location = pt;
		}
		public static System.Drawing.Image ImageFromImageTreeNode(System.Windows.Forms.TreeNode tn) {
			// Returns null on any failure, such as a missing ImageList or an index past the end.
			if(tn.ImageIndex>-1) {
				try {
					return tn.TreeView.ImageList.Images[tn.ImageIndex];
				} catch(Exception) {}
			}
			return null;
		}
		public static TreeNode TreeViewInstallRoot(System.Windows.Forms.TreeView tv, string Text) {
			// The existing top-level nodes are copied, cleared and re-added under one new root
			// node.
			ArrayList lst = new ArrayList(tv.Nodes);
			tv.Nodes.Clear();
			TreeNode root = new TreeNode(Text);
			root.Nodes.AddRange((TreeNode[])lst.ToArray(typeof(TreeNode)));
			tv.Nodes.Add(root);
			return root;
		}
		public static void TreeViewRemoveNode(TreeNode tn) {
			System.Windows.Forms.TreeView tv = tn.TreeView;
			ArrayList lst = new ArrayList(tn.Nodes);
			tn.Nodes.Clear();
			if(tn.Parent!=null) {
				// Children are inserted at the removed node's own index, so each lands before it;
				// that keeps their order, in place of the node.
				foreach(TreeNode tn2 in lst) tn.Parent.Nodes.Insert(tn.Index, tn2);
				tn.Remove();
			} else {
				// A root node's children are appended at the end of the tree rather than at the
				// node's position. Selection is cleared first if it was on the removed node.
				if(tv.SelectedNode == tn) tv.SelectedNode = null;
				tv.Nodes.Remove(tn);
				tv.Nodes.AddRange((TreeNode[])lst.ToArray(typeof(TreeNode)));
			}
		}
		public static System.Drawing.Size ScaleProportionally(int WidthSrc, int HeightSrc, int side, bool UpScale) {
			// Fits the longer side to side, keeping the aspect ratio. For example, 800x600 with
			// side 200 gives 200x150. With UpScale false, 100x50 with side 200 is left unchanged;
			// with UpScale true it becomes 200x100. Square sources take the else branch.
			if(UpScale==true || WidthSrc>side || HeightSrc>side) {
				if(WidthSrc>HeightSrc) {
						HeightSrc = (int)((HeightSrc) * (((double)side) / ((double)WidthSrc)));
						WidthSrc = side;
				} else {
					WidthSrc = (int)((WidthSrc) * (((double)side) / ((double)HeightSrc)));
					HeightSrc = side;
				}
			}
			System.Drawing.Size s = new System.Drawing.Size(WidthSrc, HeightSrc);
			return s;
		}
		public static Font CreateFont(string familyName, float emSize) {
			// The key joins family and size, e.g. "Arial.9". Style is not part of the key, so
			// cached fonts are always regular style and are shared.
			string key = string.Format("{0}.{1}", familyName, emSize);
			Font f = Stuff.HashTableFind(htFonts, key, null) as Font;
			if(f==null) {
				f = new Font(familyName, emSize);
				Stuff.HashTableAdd(htFonts, key, f);
			}
			return f;
		}
		public static bool CanBeSeen(Control c) {
			for(;c!=null;c=c.Parent) 
				if(c.Visible == false) 
					return false;
			return true;
		}
		public static bool CanBeSeenOnAForm(Control c) {
			// Unlike CanBeSeen, this also requires the control or one of its ancestors to be a
			// Form.
			bool bForm = false;
			for(;c!=null;c=c.Parent) {
				bForm = bForm || c is Form;
				if(c.Visible == false) 
					return false;
			}
			return bForm;
		}
		public static void Adjust(ref Rectangle r, int dx, int dy) {
			// Shrinks the rectangle by dx on the left and right and by dy on the top and bottom.
			// For example, (0,0,100,50) with 5 and 2 becomes (5,2,90,46). Negative values grow it.
			r.X += dx;
			r.Width -= 2*dx;
			r.Y += dy;
			r.Height -= 2*dy;
		}
		static void IndexControlsByName(Control c, HashtableDuplicateIndex hdi) {
			hdi[c.Name] = c;
			foreach(Control c2 in c.Controls) {
				IndexControlsByName(c2, hdi);
			}
		}
		public static HashtableDuplicateIndex IndexControlsByName(Control c) {
			HashtableDuplicateIndex hdi = new HashtableDuplicateIndex();
			IndexControlsByName(c, hdi);
			return hdi;
		}
		public static System.Collections.ICollection FlattenHierarchy(Control c) {
			ArrayList al = new ArrayList();
			// Pre-order traversal: each child is followed by all of its descendants.
			foreach(Control c2 in c.Controls) {
				al.Add(c2);
				al.AddRange(FlattenHierarchy(c2));
			}
			return al;
		}
		public static void ResizeSubControls(Control cParent, System.Collections.IList SubControls, int top) {
			try {
				int h = cParent.Size.Height - top;
				// Each non-null control's height is set to the parent's height minus top, and its
				// width is kept. Exceptions are logged, not rethrown.
				foreach(Control c in SubControls) {
					if(c == null) continue;
					if(h != c.Size.Height) {
						c.Size = new Size(c.Size.Width, h);
					}
				}
			} catch(Exception e) {
				DebugMessages.WriteException(e);
			}
		}
		static readonly ImageList MimeImageListSmall_p;
		public static ImageList MimeImageListSmall {
			get { return MimeImageListSmall_p; }
		}
		static readonly ImageList MimeImageListLarge_p;
		public static ImageList MimeImageListLarge {
			get { return MimeImageListLarge_p; }
		}
		static readonly Hashtable htMimeImageIndex = new Hashtable();
		public static int GetMimeIndex(string MimeType) {
			int iRet = -1;
			if(MimeType == null) return iRet;
			// The first lookup runs without the lock. On a miss, the mutex is taken and the table
			// is checked again, because another thread may have added the type in the meantime.
			iRet = (int)Stuff.HashTableFind(htMimeImageIndex, MimeType, -1);
			if(-1==iRet) {
				m.WaitOne();
				try {
				if(htMimeImageIndex.Contains(MimeType)) {
					iRet = (int)htMimeImageIndex[MimeType];
				} else {
					string sIconPath = ContentTypeStuff.IconPathFromContentType(MimeType);
					Icon iIco; Icon iIcoL;
					// If neither icon is found, nothing is cached and -1 is returned, so a later
					// call tries again.
					Shell.ExtractIcon(sIconPath, out iIco, out iIcoL);
					// Both lists get an entry together so one index is valid for small and large
					// images; a null icon on one side is replaced by the other to keep them aligned.
					if(null!=iIco || null!= iIcoL) {
						MimeImageListSmall.Images.Add(null!=iIco ? iIco : iIcoL);
						MimeImageListLarge.Images.Add(null!=iIcoL ? iIcoL : iIco);
						// The index comes from the small list's count, which matches the large
						// list because both get one entry each time.
						htMimeImageIndex[MimeType] = iRet = MimeImageListSmall.Images.Count-1;
					}
				}
				} catch(Exception e) {
					DebugMessages.WriteException(e);
				}
				// The mutex is released after the try/catch, so an exception does not leave it
				// held.
				m.ReleaseMutex();
			}
			return iRet;
		}
		public static System.Drawing.Image GetMimeImageSmall(string MimeType) {
			int i = GetMimeIndex(MimeType);
			if(i<0) return null;
			return MimeImageListSmall.Images[i];
		}
		public static System.Drawing.Image GetMimeImageLarge(string MimeType) {
			int i = GetMimeIndex(MimeType);
			if(i<0) return null;
			return MimeImageListLarge.Images[i];
		}
	}
}
