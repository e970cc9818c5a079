/*
 * Holds the dotted field names for metadata values, each an element name and an attribute name
 * joined by a dot, the same form Grab builds. The FileInfo entries line up with attributes that
 * HardCoded.FileInfoXml writes, such as FileInfo.Size and FileInfo.Mime.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
    /// <summary>
	/// Summary description for Names.
	/// </summary>
	public class Names
	{
        // Try to inject meaningful order in the report
        public const string PathLocal           = "M.Internal.FilePath";
        public const string Filename            = "FileInfo.Name";
        /// <summary>
        /// The M names contain two dots, so ValueInfo.Values2Xml groups them under "M" and keeps
        /// "Gen.FilenameWord" as the attribute name.
        /// </summary>
        public const string FilenameWord        = "M.Gen.FilenameWord";
        public const string FilenameWordFull    = "M.Gen.FilenameWordFull";
        public const string FileIndex           = "FileInfo.Index";
        public const string Size                = "FileInfo.Size";
        public const string Mime                = "FileInfo.Mime";
        public const string Extension           = "FileInfo.Extension";
        public const string URN                 = "FileInfo.URN";
        public const string URL                 = "FileInfo.URL";
        public const string Thumbnail           = "FileInfo.Thumbnail";
        public const string LastModified        = "FileInfo.Last Modified";     
        public const string Created             = "FileInfo.Date Modified";
        public const string Hidden              = "FileInfo.Hidden";

        public Names()
        {
        }
	}
}
