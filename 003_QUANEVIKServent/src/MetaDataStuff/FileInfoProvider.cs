/*
 * Exposes basic file facts (local name, size, MIME type, extension and URN) as columns that the
 * ColumnProvider machinery can query. Init registers one instance through
 * ColumnProvider.AddFakeProvider under gFI and hiFI, and a static flag stops any later call from
 * registering again. GetColumnInfo hands out the Cols entries by index and returns colEmpty past
 * the end. GetItemData then picks a value by the column's pid. It reads the shared
 * ColumnProvider.tCurrent transfer and the file path in the column data, so that transfer must be
 * set before values are asked for.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
	using System;
    using System.Runtime.InteropServices;
    using QUANEVIK.ZALDETOR;
    using QUANEVIK.Servent;
    using QUANEVIK.Servent.TransferStuff;

	/// <summary>
    /// Summary description for FileInfoProvider.
	/// </summary>
	public class FileInfoProvider : ColumnProvider.IColumnProvider
	{
		/// <summary>
		/// Holds the initialization structure that Initialize receives.
		/// </summary>
		private ColumnProvider.SHCOLUMNINIT	init;

        // I'll double Init on an Extractor but only one column provider! 
        private static bool             Init_Called = false;
        /// <summary>
        /// Format id shared by every column in Cols; Init also registers the provider under it.
        /// </summary>
        public static readonly System.Guid	gFI							= new System.Guid(0x1e02388a, 0xe123, 0x415f, 0xa3, 0x39, 0x73, 0x52, 0xe7, 0x9, 0x23, 0x1a);
        /// <summary>
        /// Heading passed along with gFI when Init registers the provider.
        /// </summary>
        public static readonly ColumnProvider.HeaderInfo      hiFI      = new ColumnProvider.HeaderInfo("File Info", "MetaDataStuff");

		/// <summary>
		/// Property ids stored in each column's scid.pid; GetItemData casts the pid back to this
		/// enum to choose which value to produce.
		/// </summary>
		protected enum epid : uint
		{
			None		= 0,
			Name		= 1,
			Size		= 2,
            Mime        = 3,
            Extension   = 4,
			URN			= 5,
			Thumbnail	= 6,
		}

        /// <summary>
        /// Ordered by title, not by pid: index 0 is Extension and index 3 is Size. Size is declared
        /// as a 64-bit integer and the rest as strings. GetItemData leaves Thumbnail as null.
        /// </summary>
        private ColumnProvider.SHCOLUMNINFO[] Cols = new ColumnProvider.SHCOLUMNINFO[] 
            {
                CreateCol(gFI, epid.Extension, "Extension", "Name of the channel", VarEnum.VT_LPSTR),
                CreateCol(gFI, epid.Mime, "Mime", "Descriptive comment about the material in this catalog", VarEnum.VT_LPSTR),
                CreateCol(gFI, epid.Name, "Name", "Number of items in the catalog", VarEnum.VT_LPSTR),
                CreateCol(gFI, epid.Size, "Size", "The copyright message", VarEnum.VT_I8),
                CreateCol(gFI, epid.Thumbnail, "Thumbnail", "The urn of this objects thumbnail", VarEnum.VT_LPSTR),
                CreateCol(gFI, epid.URN, "URN", "The contents of this channel are encrypted", VarEnum.VT_LPSTR),
            };
        /// <summary>
        /// Returned for any out-of-range index: empty format id, pid None, empty title and
        /// description.
        /// </summary>
        private ColumnProvider.SHCOLUMNINFO colEmpty = CreateCol(Guid.Empty, epid.None, "", "", VarEnum.VT_LPSTR);

		/* *************************************************************************** *\
		 *
		 * Name:		FileInfoProvider
		 *
		 * Purpose:		CTOR
		 *
		 * Params:		none 
		 *
		 * Returns:		<constructor>
		 *
		\* *************************************************************************** */
        public FileInfoProvider()
        {
        }

		/* *************************************************************************** *\
		 *
		 * Name:		Initialize
		 *
		 * Purpose:		Called once to save the folder path, property store and property key information that the handler requires. 
		 *              This method is the preferred method of initialization because it allows the flexibility for more than one type of initializer.
		 *
		 * Params:		init	SHColumnInit structure that contains initialization information.
		 *
		 * Returns:		void 
		 *
		\* *************************************************************************** */
        public void Initialize(ref ColumnProvider.SHCOLUMNINIT init)
        {
            this.init = init;
		}

        /// <summary>
        /// Builds one column description, where g and pid form the column id and vt is the declared
        /// variant type. It is static so the field initializers of Cols and colEmpty can call it.
        /// </summary>
        protected static ColumnProvider.SHCOLUMNINFO CreateCol(System.Guid g, epid pid, string Title, string Description, VarEnum vt)
        {
            ColumnProvider.SHCOLUMNINFO colOrig = new ColumnProvider.SHCOLUMNINFO();
            colOrig.scid.fmtid          = g;
            colOrig.scid.pid            = (uint)pid;
            colOrig.Title               = Title;
            colOrig.Description         = Description;
            colOrig.vtOrig              = vt;

            return colOrig;
        }

        /* *************************************************************************** *\
		 *
		 * Name:		Init
		 *
		 * Purpose:		Initialize extractors exposed to other applications here
		 *
		 * Params:		none 
		 *
		 * Returns:		void 
		 *
		\* *************************************************************************** */
        static public void Init()
        {
            // Only the first call registers. The flag is set before AddFakeProvider runs, so even
            // if that call throws, later calls still return at once.
            if (Init_Called) 
                return;
            Init_Called = true;

            ColumnProvider.AddFakeProvider(new FileInfoProvider(), gFI, hiFI);
        }

        public void GetColumnInfo(uint Index, ref ColumnProvider.SHCOLUMNINFO sci)
        {
            // Index is unsigned, so only the upper bound needs checking; with six columns, index 6
            // or more yields colEmpty.
            if (Index >= Cols.Length)
            {
                sci = colEmpty;
                return;
            }
            sci = Cols[Index];
        }

        public void GetItemData(ref ColumnProvider.SHCOLUMNID scid, ref ColumnProvider.SHCOLUMNDATA scd, ref object data)
        {
            // Cleared first, so None, Thumbnail, or a transfer whose URN is null all leave data as
            // null.
            data = null;

            // Taken from shared state rather than passed in. Name, Size and URN dereference it,
            // while Mime and Extension only use scd.File.
            Transfer t = ColumnProvider.tCurrent;
            try
            {
                switch ((epid)scid.pid)
                {
                    case epid.Name:         data = t.FileNameLocal;                 break;                
                    case epid.Size:         data = t.Length;                        break;
                    case epid.Mime:         data = ContentTypeStuff.ContentTypeFromFileName(scd.File);  break;
                    case epid.URN:          if (t.URN != null)  data = t.URN.Persist();                 break;
                    case epid.Extension:    data = System.IO.Path.GetExtension(scd.File);               break;
                    case epid.None:
                    case epid.Thumbnail:    break;
                    // A pid outside epid throws, and the catch below logs it and rethrows to the
                    // caller.
                    default:
                        throw new Exception("Unrecognized pid");
                }
            } 
            catch (Exception ex)
            {
                // Each failure, including one from a null transfer, is logged before being thrown
                // again.
                DebugMessages.WriteException(ex);
                throw ex;
            }
        }

    }
}
