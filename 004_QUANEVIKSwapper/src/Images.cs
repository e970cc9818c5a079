/*
 * Loads the shared toolbar and page-icon images once, the first time any member of Images is
 * touched. The static constructor reads several strip bitmaps from a resource manager and cuts
 * each into a tile array with Load. It then makes some of them transparent. The static properties
 * return single tiles by fixed index. Load either splits a bitmap resource directly or, when the
 * resource is not a Bitmap, writes it to a file, reads that file back, splits it and deletes the
 * file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Reflection.Emit;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;


namespace QUANEVIK.Swapper
{
	/// <summary>
	/// This is the class that contains the precreated bitmaps.
	/// </summary>
	internal class Images
	{
		/// <summary>
		/// Tile array filled from "imagesexamples.png"; the toolbar properties index into it from 0
		/// to 36, so the strip must hold at least 37 tiles.
		/// </summary>
		static private Image[] images = null;
		static private Image[] images24 = null;
		/// <summary>
		/// Tiles from "pageicons16b.png", despite the field name; TB_Options, TB_Help, Info, Pause
		/// and Clear read indexes 5 to 16 of it.
		/// </summary>
		static private Image[] imagesPages = null;
		static private Image[] imagesPageIcons = null;

		/// <summary>
		/// Not split into tiles: the whole "Caption.png" resource, made transparent at its top-left
		/// pixel color.
		/// </summary>
		public static Image TB_Logo = null;


		#region Loading

		#region Special Load Routines...
		// Split up a bitmap into all its parts.  These routines assume that
		// the bitmap is a collection of squares, in a horizontal line.
		protected static Image[] Load(Bitmap bitmap)
		{
			// The longer side is the strip direction and the shorter side is the tile edge; a
			// square bitmap counts as horizontal and yields one tile.
			bool IsHorizontal = bitmap.Width >= bitmap.Height;
			int Images = (IsHorizontal ? bitmap.Width / bitmap.Height : bitmap.Height / bitmap.Width);
			int W = (IsHorizontal ? bitmap.Height : bitmap.Width);
			Image[] i = new Image[Images];

			Rectangle r = new Rectangle(0, 0, W, W);
			// Any leftover length is spread evenly as a gap between tiles. For example, a 70x16
			// strip gives 4 tiles of 16, a margin of (70-64)/4 = 1, and a step of 17 pixels.
			int Margins = ((IsHorizontal ? bitmap.Width : bitmap.Height) - (Images * W)) / Images;
			for (int z = 0 ; z < Images ; z++)
			{
				// Each tile is a separate cloned Bitmap, so later MakeTransparent calls change
				// only that tile.
				Bitmap b = bitmap.Clone(r, bitmap.PixelFormat);
				i[z] = b;
				if (IsHorizontal)
					r.X += W + Margins;
				else
					r.Y += W + Margins;
			}
			return i;
		}

		// Split up a bitmap into all its parts.  This routine assumes that
		// the bitmap is a collection of the same width, composed of multiple rows, for a 
		// given width.
		protected static Image[] Load(Bitmap bitmap, int width)
		{
			// Tiles span the full bitmap height. For example, a width of 100 with width 16 gives 6
			// tiles, and the last 4 columns are dropped.
			int Images = bitmap.Width / width;
			Image[] i = new Image[Images];

			Rectangle r = new Rectangle(0, 0, width, bitmap.Height);
			for (int z = 0 ; z < Images ; z++)
			{
				Bitmap b = bitmap.Clone(r, bitmap.PixelFormat);
				i[z] = b;
				r.X += width;
			}
			return i;
		}
		#endregion

		// Load routines.
		public static Image[] Load(string FileName)
		{
			// Read into memory, so the file is not held open and can be deleted.
			Bitmap b = new Bitmap(new MemoryStream(File.ReadAllBytes(FileName)));
			return Load(b);
		}
		public static Image[] Load(string FileName, int width)
		{
			Bitmap b = new Bitmap(new MemoryStream(File.ReadAllBytes(FileName)));
			return Load(b, width);
		}
		public static Image[] Load(ResourceManager r, string name)
		{
			// A resource that is already a Bitmap is split in memory; anything else goes through a
			// file on disk.
			object o = r.GetObject(name);
			if (o is Bitmap)
				return Load((Bitmap)o);
			else
			{
				Image[] i = null;
				string FileName = Stuff.ResourceObjectOrFile2Filename(r, name);
				i = Images.Load(FileName);
				// The file can be deleted at once because Load(string) read it fully into memory
				// first.
				File.Delete(FileName);
				return i;
			}
		}
		public static Image[] Load(ResourceManager r, string name, int width)
		{
			object o = r.GetObject(name);
			if (o is Bitmap)
				return Load((Bitmap)o, width);
			else
			{
				Image[] i = null;
				string FileName = Stuff.ResourceObjectOrFile2Filename(r, name);
				i = Images.Load(FileName, width);
				File.Delete(FileName);
				return i;
			}
		}

		private static void MakeTransparent(Bitmap b, int X, int Y) 
		{ 
			// Uses the color found at (X, Y) as the transparent key for the whole bitmap.
			b.MakeTransparent(b.GetPixel(X, Y)); 
		}
		private static void MakeTransparent(Image[] images) 
		{ 
			foreach (Image i in images) 
			{ 
				// The cast holds for arrays built by Load, since every tile there comes from
				// Bitmap.Clone.
				Bitmap b = (Bitmap)i; 
				b.MakeTransparent(); 
			} 
		}
		private static void MakeTransparent(Image[] images, Color colorTransparent) 
		{ 
			foreach (Image i in images) 
			{ 
				Bitmap b = (Bitmap)i; 
				b.MakeTransparent(colorTransparent); 
			} 
		}
		#endregion


		#region Static-Init
		/// <summary>
		/// Manually loads custom resources for these icons.
		/// </summary>
		static Images()
		{
			ResourceManager rm;

			_ = App.InstanceCreated;

			// Uses the running application's general resources when an App instance exists.
			// Otherwise it opens the same-named resource set from this assembly, so the images can
			// load before App is created.
			if (App.InstanceCreated)
				rm = App.Instance().rGeneral;
			else
				rm = new ResourceManager("QUANEVIK.Swapper.general", Assembly.GetExecutingAssembly());

			Images.imagesPages = Images.Load(rm, "pageicons16b.png");
			Images.images = Images.Load(rm, "imagesexamples.png");
			Images.images24 = Images.Load(rm, "ImagesPages.png");
			Images.TB_Logo = (Image)rm.GetObject("Caption.png");
			Images.imagesPageIcons = Images.Load(rm, "ImagesPageIcons.png");

			// TB_Logo must already be assigned above, or this cast and GetPixel would fail.
			Images.MakeTransparent((Bitmap)Images.TB_Logo, 0, 0);
			// Uses the parameterless overload, which picks its own default color rather than a
			// fixed one.
			Images.MakeTransparent(Images.imagesPages);
			// Pure white becomes transparent in every tile of this strip.
			Images.MakeTransparent(Images.images24, Color.White);
		}

		// Converts a rectangle into a gradiant sort of thing.
		// c1 is a part of the image, and c2 is the rest of the image.
		// z is the point the two colors are split up on.
		// this routine was used to create the custom bar images.
		static private void MakeBar(int Width, int Height, Color c1, Color c2, int z, 
			string fn)
		{
			Bitmap b = new Bitmap(Width, Height);
			for (int x = 0 ; x < Width ; x++)
			{
				for (int y = 0 ; y < Height ; y++)
				{
					// Columns left of z get c1 and the rest get c2, so z is the pixel column where
					// the color changes.
					b.SetPixel(x, y, x < z ? c1 : c2);
				}
			}
			b.Save(fn, ImageFormat.Jpeg);
		}
		#endregion
		#region Toolbars

		public static Image TB_Options { get { return Images.imagesPages[5]; } }
		public static Image TB_Help { get { return Images.imagesPages[16]; } }
		public static Image Info { get { return Images.imagesPages[15]; } }
		/// <summary>
		/// The same tile as ReSearch, which is images[13].
		/// </summary>
		public static Image Browse { get { return Images.ReSearch; } }
		public static Image Pause { get { return Images.imagesPages[11]; } }
		public static Image Clear { get { return Images.imagesPages[14]; } }
		public static Image New { get { return images[0]; } }
		public static Image Open { get { return images[1]; } }
		public static Image Save { get { return images[2]; } }
		public static Image Cut { get { return images[3]; } }
		public static Image Copy { get { return images[4]; } }
		public static Image Paste { get { return images[5]; } }
		public static Image Delete { get { return images[6]; } }
		public static Image Properties { get { return images[7]; } }
		public static Image Undo { get { return images[8]; } }
		public static Image Redo { get { return images[9]; } }
		public static Image Preview { get { return images[10]; } }
		public static Image Print { get { return images[11]; } }
		public static Image Search { get { return images[12]; } }
		public static Image ReSearch { get { return images[13]; } }
		public static Image Help { get { return images[14]; } }
		public static Image ZoomIn { get { return images[15]; } }
		public static Image ZoomOut { get { return images[16]; } }
		public static Image Back { get { return images[17]; } }
		public static Image Forward { get { return images[18]; } }
		public static Image Favorites { get { return images[19]; } }
		public static Image AddToFavorites { get { return images[20]; } }
		public static Image Stop { get { return images[21]; } }
		public static Image Refresh { get { return images[22]; } }
		public static Image Home { get { return images[23]; } }
		public static Image Edit { get { return images[24]; } }
		public static Image Tools { get { return images[25]; } }
		public static Image Tiles { get { return images[26]; } }
		public static Image Icons { get { return images[27]; } }
		public static Image List { get { return images[28]; } }
		public static Image Details { get { return images[29]; } }
		public static Image Pane { get { return images[30]; } }
		public static Image Culture { get { return images[31]; } }
		public static Image Languages { get { return images[32]; } }
		public static Image History { get { return images[33]; } }
		public static Image Mail { get { return images[34]; } }
		public static Image Parent { get { return images[35]; } }
		public static Image FolderProperties { get { return images[36]; } }
		#endregion

		#region Page Icons
		/// <summary>
		/// These indexes need the "ImagesPageIcons.png" strip to split into at least 10 tiles.
		/// </summary>
		public static Image PAGE_Home { get { return imagesPageIcons[0]; } }
		public static Image PAGE_Search { get { return imagesPageIcons[1]; } }
		public static Image PAGE_Downloads { get { return imagesPageIcons[2]; } }
		public static Image PAGE_Connections { get { return imagesPageIcons[3]; } }
		public static Image PAGE_Shared { get { return imagesPageIcons[4]; } }

		public static Image PAGE_Monitor { get { return imagesPageIcons[5]; } }
		public static Image PAGE_Hosts { get { return imagesPageIcons[6]; } }
		public static Image PAGE_Stats { get { return imagesPageIcons[7]; } }
		public static Image PAGE_Trace { get { return imagesPageIcons[8]; } }
		public static Image PAGE_Debug { get { return imagesPageIcons[9]; } }
		#endregion
	}
}
